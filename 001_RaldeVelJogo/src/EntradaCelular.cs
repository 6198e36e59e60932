#nullable disable
using System.Collections.Generic;
using RaldeVel.Nucleo;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>
/// Controles de toque: dois analógicos (um por braço) e um triplo que move os
/// dois braços juntos. Conforme <see cref="Ajustes.ModoToque"/>, também (ou só)
/// arrastar na tela, parecido com o mouse.
/// </summary>
internal sealed class EntradaCelular : IEntradaBracos
{
    /// <summary>
    /// E and D steer one arm each; A steers both arms at once.
    /// </summary>
    public readonly Analogico E = new Analogico(), D = new Analogico(), A = new Analogico();
    /// <summary>
    /// Toques simulados (id, posição, fase 0/1/2), tratados no próximo
    /// <see cref="Ler"/> no lugar dos toques da tela.
    /// </summary>
    public readonly List<(int Id, V2 Pos, int Fase)> Simulados = new List<(int, V2, int)>();

    /// <summary>
    /// Cursor length per arm, kept between frames while a stick stays at its rim. It is cleared
    /// when the stick is released or eased off.
    /// </summary>
    private V2 _cursorE, _cursorD;
    private bool _temCursorE, _temCursorD;

    /// <summary>
    /// Alvo de um analógico. Pouco inclinado, o alvo fica a uma distância do
    /// ombro proporcional à inclinação. No fundo do stick, o cursor cresce no
    /// sentido do stick com velocidade limitada, até <paramref name="max"/>.
    /// </summary>
    private static V2 AlvoAnalogico(V2 ombro, V2 dir, ref V2 cursor, ref bool tem, float alc, float vel, float dt, float max)
    {
        V2 d = dir.Norm(V2.Zero);
        // Target distance runs from 35% of reach at rest to full reach at tilt 1. With reach 1, a
        // tilt of 0.5 gives 0.675.
        float alvo = alc * (0.35f + 0.65f * System.Math.Min(1f, dir.Len));
        // Below 0.9 tilt the cursor is rebuilt each frame, so no growth carries over.
        if (dir.Len < 0.9f)
        {
            // pouco inclinado: alvo proporcional à inclinação, sem acúmulo
            tem = false; cursor = d * alvo; return ombro + cursor;
        }
        float c = tem ? System.Math.Max(cursor.Len, alvo) : alvo; // o cursor não encolhe enquanto o stick está no fundo
        tem = true;
        // Grows at 1.6× speed per second and is capped at max, but never below the tilt target.
        // With vel 2.6 and dt 0.05 it adds 0.208 per frame.
        c = System.Math.Min(System.Math.Max(alvo, max),
                            c + vel * 1.6f * dt);
        cursor = d * c;
        return ombro + cursor;
    }

    /// <summary>Alcance máximo do cursor do analógico: a corda do braço (+margem), limitada — ver AlvoAnalogico.</summary>
    private static float MaxDoCursor(float alc, BracoFisica br)
    {
        // Never below 2.6× reach. A longer chord raises it to chord + 0.8, but that raise stops at
        // 40: reach 1 and chord 5 give 5.8.
        float max = alc * 2.6f;
        if (br != null && br.CordaMax > 0f)
            max = System.Math.Max(max, System.Math.Min(40f, br.CordaMax + 0.8f));
        return max;
    }

    /// <summary>
    /// Arrasto estilo mouse: o alvo é o ombro, deslocado para o lado, mais o
    /// quanto o dedo andou desde onde tocou a tela (em unidades do mundo).
    /// Passando de 22% da altura da tela, um cursor extra cresce até 2,5×H no
    /// mesmo sentido; abaixo disso ele encolhe.
    /// </summary>
    private static V2 AlvoArrasto(Arrasto a, V2 ombro, float lado, float H, float vel, float dt)
    {
        // pixels de tela para unidades do mundo (pela câmera principal, se houver)
        float uPorPixel = 7.5f / System.Math.Max(1f, Screen.height);
        try
        {
            Camera cam = Camera.main;
            if (cam != null) uPorPixel = 2.5f * cam.orthographicSize / System.Math.Max(1f, Screen.height);
        }
        catch { }

        V2 d = a.Atual - a.Ini;
        V2 alvo = d * uPorPixel; // o eixo mostra o próprio acumulado
        // Drag length as a fraction of screen height.
        float empurrão = d.Len / System.Math.Max(1f, Screen.height);
        // Between 22% and 32% of the height, the growth rate ramps from zero to full speed, so 27%
        // grows at half speed. The 2.5×H cap uses H, which is the body scale passed in.
        if (empurrão > 0.22f)
            a.Cursor = alvo.Norm(V2.Zero) * System.Math.Min(H * 2.5f, a.Cursor.Len + vel * dt * M.Clamp01((empurrão - 0.22f) / 0.1f));
        else
            a.Cursor = alvo.Norm(V2.Zero) * System.Math.Max(0f, a.Cursor.Len - vel * 2f * dt);
        // The base point sits 0.22×H to the arm's side (lado −1 left, +1 right) and 0.04×H above
        // the shoulder.
        return ombro + new V2(lado * 0.22f * H, 0.04f * H) + alvo + a.Cursor;
    }

    /// <summary>Onde um toque começando agora entra no modo arrastar: fora do topo da tela, das faixas de baixo dos sticks e dos botões do HUD.</summary>
    private static bool ZonaDeArrasto(V2 p)
    {
        float W = Screen.width, H = Screen.height;
        // Screen Y counts from the bottom. This excludes the top 10%, then the lower-left and
        // lower-right stick bands.
        if (p.Y > H * 0.9f) return false;
        if (p.X < W * 0.45f && p.Y < H * 0.6f) return false;
        if (p.X > W * 0.58f && p.Y < H * 0.46f) return false;
        // If the HUD check throws, the touch still counts as a drag.
        try { if (HudManager.InstanceExists && Botoes.TocaEmBotao(HudManager.Instance.UICamera, p.X, p.Y)) return false; } catch { }
        return true;
    }

    private sealed class Arrasto
    {
        /// <summary>
        /// Id −1 marks a free slot.
        /// </summary>
        public bool Ativo { get { return Id >= 0; } }
        public int Id = -1;
        public V2 Ini, Atual, Cursor;
    }
    private readonly Arrasto _arrE = new Arrasto(), _arrD = new Arrasto();

    public string Nome { get { return "celular"; } }

    /// <summary>
    /// Any mode other than Arrastar and Analogicos enables both sticks and drag.
    /// </summary>
    private static bool ComAnalogicos { get { return Ajustes.ModoToque.Value != ModoDeToque.Arrastar; } }
    private static bool ComArrasto { get { return Ajustes.ModoToque.Value != ModoDeToque.Analogicos; } }

    /// <summary>Gesto com os dois dedos arrastando: subir os dois juntos alterna o agarrar.</summary>
    public float GestoProgresso; public bool GestoVisivel;
    public V2 GestoPosE, GestoPosD, GestoAlvoE, GestoAlvoD;
    private bool _gestoFeito;
    private const float GestoAltura = 0.16f; // fração da tela que os dois dedos precisam subir juntos

    public void Ler(ref ComandosDosBracos c, in CorpoParaEntrada corpo)
    {
        // Unscaled time, so pauses and time scale don't affect touch timing.
        float agora = UnityEngine.Time.unscaledTime;
        // Layout is refreshed before touches are hit-tested, so they use this frame's stick
        // positions.
        Posicionar();
        // While the HUD editor is open, every touch is dropped and no arm is steered.
        if (Jogo.PersonalizarHud.EditorAberto)
        {
            Simulados.Clear();
            foreach (Analogico a in new[] { E, D, A }) a.Cancelar();
            _arrE.Id = -1; _arrD.Id = -1; GestoVisivel = false;
            _temCursorE = _temCursorD = false;
            return;
        }
        // limiar de arrasto dos analógicos, vindo dos ajustes
        foreach (Analogico an in new[] { E, D, A }) an.LimiarArrasto = UnityEngine.Mathf.Clamp(Ajustes.LimiarArrasto.Value, 0.05f, 0.6f);
        if (Simulados.Count > 0)
        {
            // toques simulados: nunca misturados com toques de tela no mesmo quadro
            foreach (var (Id, Pos, Fase) in Simulados) Toque(Id, Pos, Fase, agora);
            Simulados.Clear();
        }
        else
        {
            try
            {
                int n = Input.touchCount;
                for (int i = 0; i < n; i++)
                {
                    Touch t = Input.GetTouch(i);
                    Vector2 p = t.position;
                    // Began maps to 0, Ended/Canceled to 2, and Moved/Stationary to 1.
                    int f = t.phase == TouchPhase.Began ? 0 : (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) ? 2 : 1;
                    Toque(t.fingerId, new V2(p.x, p.y), f, agora);
                }
            }
            catch { }
        }
        // Touches are handled before this check, so releases still reach the sticks while input is
        // blocked.
        if (EntradaPc.Bloqueado()) { GestoVisivel = false; return; } // entrada bloqueada: nem braço nem gesto

        // Capped at 0.05 s so a hitch can't make a cursor jump.
        float dt = UnityEngine.Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.05f);
        float corpoEscala = System.Math.Max(0.05f, corpo.Escala);
        float alcance = Ajustes.Perfil.Comprimento * corpoEscala * 1.05f * UnityEngine.Mathf.Clamp(Ajustes.Sensibilidade.Value, 0.5f, 2f); // alcance: comprimento do braço na escala do corpo
        float velocidade = 2.6f * corpoEscala * UnityEngine.Mathf.Clamp(Ajustes.Sensibilidade.Value, 0.5f, 2f);
        if (ComAnalogicos)
        {
            BracosDoJogador donoCelular = Bracos.Local;
            float maxE = MaxDoCursor(alcance, donoCelular != null ? donoCelular.E : null);
            float maxD = MaxDoCursor(alcance, donoCelular != null ? donoCelular.D : null);
            // The triple stick overrides both single sticks while dragging. Each arm keeps its own
            // cursor and cap.
            if (A.Arrastando)
            {
                // triplo: os dois braços juntos
                c.CtrlE = c.CtrlD = true;
                c.AlvoE = AlvoAnalogico(corpo.OmbroE, A.Direcao, ref _cursorE, ref _temCursorE, alcance, velocidade, dt, maxE);
                c.AlvoD = AlvoAnalogico(corpo.OmbroD, A.Direcao, ref _cursorD, ref _temCursorD, alcance, velocidade, dt, maxD);
            }
            else
            {
                if (E.Arrastando) { c.CtrlE = true; c.AlvoE = AlvoAnalogico(corpo.OmbroE, E.Direcao, ref _cursorE, ref _temCursorE, alcance, velocidade, dt, maxE); }
                else _temCursorE = false;
                if (D.Arrastando) { c.CtrlD = true; c.AlvoD = AlvoAnalogico(corpo.OmbroD, D.Direcao, ref _cursorD, ref _temCursorD, alcance, velocidade, dt, maxD); }
                else _temCursorD = false;
            }
            if (E.PegarToque()) c.TrocarE = true;
            if (D.PegarToque()) c.TrocarD = true;
            if (A.PegarToque()) { c.TrocarE = true; c.TrocarD = true; }
        }
        // Runs after the sticks, so an active drag replaces the stick target for the same arm.
        if (ComArrasto)
        {
            if (_arrE.Ativo) { c.CtrlE = true; c.AlvoE = AlvoArrasto(_arrE, corpo.OmbroE, -1, corpoEscala, velocidade, dt); }
            if (_arrD.Ativo) { c.CtrlD = true; c.AlvoD = AlvoArrasto(_arrD, corpo.OmbroD, 1, corpoEscala, velocidade, dt); }

            GestoVisivel = _arrE.Ativo && _arrD.Ativo;
            if (GestoVisivel)
            {
                float h = System.Math.Max(1f, Screen.height);
                float subiuE = (_arrE.Atual.Y - _arrE.Ini.Y) / h, subiuD = (_arrD.Atual.Y - _arrD.Ini.Y) / h;
                // Uses the lower rise, so both fingers must climb. One at 16% and the other at 8%
                // gives 0.5.
                GestoProgresso = M.Clamp01(System.Math.Min(subiuE, subiuD) / GestoAltura);
                GestoPosE = _arrE.Atual; GestoPosD = _arrD.Atual;
                GestoAlvoE = new V2(_arrE.Atual.X, _arrE.Ini.Y + GestoAltura * h);
                GestoAlvoD = new V2(_arrD.Atual.X, _arrD.Ini.Y + GestoAltura * h);
                // Toggles once per gesture. It is rearmed only when both fingers are lifted, not
                // when one is.
                if (GestoProgresso >= 1f && !_gestoFeito)
                {
                    _gestoFeito = true;
                    Botoes.AlternarAgarrar(); Vibrar();
                }
            }
            else { GestoProgresso = 0f; if (!_arrE.Ativo && !_arrD.Ativo) _gestoFeito = false; }
        }
        else
        {
            GestoVisivel = false;
        }
        if (c.TrocarE || c.TrocarD) Vibrar();
    }

    private void Toque(int id, V2 p, int fase, float agora)
    {
        if (fase == 0)
        {
            // primeiro os analógicos; fora deles, vira arrasto (se a zona permitir)
            if (ComAnalogicos && (A.Tocar(id, p, agora) || E.Tocar(id, p, agora) || D.Tocar(id, p, agora))) return;
            if (ComArrasto && ZonaDeArrasto(p))
            {
                bool dir = p.X >= Screen.width * 0.5f;
                // The screen half picks the arm; sides are swapped when Canhoto is on.
                Arrasto a = dir != Ajustes.Canhoto.Value ? _arrD : _arrE;
                // A new finger on a side that already has a drag is ignored.
                if (!a.Ativo) { a.Id = id; a.Ini = p; a.Atual = p; a.Cursor = V2.Zero; }
            }
        }
        else if (fase == 1)
        {
            // Every stick and both drags receive the move; drags match by finger id.
            E.Mover(id, p); D.Mover(id, p); A.Mover(id, p);
            if (_arrE.Id == id) _arrE.Atual = p;
            if (_arrD.Id == id) _arrD.Atual = p;
        }
        else
        {
            E.Soltar(id, agora); D.Soltar(id, agora); A.Soltar(id, agora);
            if (_arrE.Id == id) _arrE.Id = -1;
            if (_arrD.Id == id) _arrD.Id = -1;
        }
    }

    /// <summary>Posiciona os analógicos pela tela (área segura, tamanho, deslocamento) e aplica o que o editor do HUD gravou para cada um.</summary>
    public void Posicionar()
    {
        float W = Screen.width, H = Screen.height;
        float m = 0f, tm = 0f;
        // Right and bottom insets come from the safe area; both stay zero if it can't be read.
        try { Rect s = Screen.safeArea; m = W - (s.x + s.width); tm = s.y; } catch { }
        // Offsets are fractions of screen width and height.
        LayoutDosAnalogicos.Calcular(W, H, m, tm, Ajustes.TamanhoCelular.Value, new V2(Ajustes.DeslocCelularX.Value * W, Ajustes.DeslocCelularY.Value * H), out V2 e, out V2 d, out V2 t, out float rb, out float rt, Ajustes.Canhoto.Value);
        E.Centro = e; D.Centro = d; A.Centro = t;
        E.Raio = D.Raio = rb; A.Raio = rt;
        Aplicar("arms_analogico_e", E);
        Aplicar("arms_analogico_d", D);
        Aplicar("arms_analogico_a", A);
    }

    private static void Aplicar(string chave, Analogico an)
    {
        // Reset on every call. Posicionar recomputes Raio before this, so the saved scale never
        // compounds across frames.
        an.Opacidade = 1f;
        if (!PersonalizarHud.Ler(chave, out bool temPosicao, out UnityEngine.Vector2 pos, out float escala, out float opacidade)) return;
        an.Raio *= escala;
        an.Opacidade = opacidade;
        if (!temPosicao) return;
        try
        {
            Camera cam = HudManager.InstanceExists ? HudManager.Instance.UICamera : null;
            if (cam == null) return;
            // The saved position is in UI camera world space and is converted to screen pixels.
            Vector3 psn = cam.WorldToScreenPoint(new Vector3(pos.x, pos.y, 0f));
            an.Centro = new V2(psn.x, psn.y);
        }
        catch { }
    }

    private static void Vibrar()
    {
    }
}
