/*
 * Replaces a few click-and-drag task minigames with a panel built in the scene, where a physics
 * arm steered by the mouse does the dragging. Quadro receives a frame delta and decides what to
 * do. With the setting off, it closes any open panel. With no panel open, it replaces an open
 * supported Minigame through Trocar, or else lets a living impostor's closed grip near a console
 * open a pretend panel. With a panel open, it runs Passo. Abrir builds every piece under one root
 * object and hands the work to one of Lixo, Cartao or Fios through their Montar, Passo and Limpar.
 * Fechar tears everything down and, on success, advances the real task or counts a pretend one.
 * All state is static, so only one panel exists at a time.
 */
using RaldeVel.Nucleo;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace RaldeVel.Jogo;

// As tasks do tripulante têm mini-jogo de clicar e arrastar. Com a opção ligada, abrir a task
// fecha o mini-jogo e aparece um painel na cena onde o BRAÇO DO PRÓPRIO JOGADOR executa o arraste.
// Impostor vivo finge a task: com a pegada fechada sobre um console perto dos pés, abre o mesmo painel.
// Clique direito, Esc ou o X desistem; a task fica como estava.
// Concluído, o painel fecha e a task real avança um passo.
// Desligado é o mini-jogo normal, com cursor físico.
internal static class TarefasComBraco
{
    /// <summary>
    /// Nenhum means no panel is open, and Aberta is derived from this. Each other value selects one
    /// nested minigame class.
    /// </summary>
    private static Tipo _tipo = Tipo.Nenhum;
    /// <summary>
    /// True when the panel was opened from a console by an impostor. On success it counts toward
    /// Fingidas instead of calling NextStep, and it keeps the panel open if the player is dead.
    /// </summary>
    private static bool _fingindo;
    /// <summary>
    /// The task instance taken from the intercepted minigame, or null when pretending or when
    /// neither lookup in Trocar found one.
    /// </summary>
    private static NormalPlayerTask _tarefa;

    /// <summary>
    /// Counters read by Resumo. They are only incremented in Fechar and are not reset here.
    /// </summary>
    public static int Feitas, Fingidas;
    /// <summary>
    /// The last event or error text, shown by Resumo.
    /// </summary>
    public static string Ultimo = "";

    /// <summary>
    /// Parent of every sprite and the text, so destroying it in Fechar removes all panel pieces at
    /// once.
    /// </summary>
    private static GameObject _raiz;
    /// <summary>
    /// Both values are copied from the HUD use button. A piece's sortingOrder is _ordem plus
    /// dz*1000, the text uses _ordem+20 and the arm uses _ordem+25.
    /// </summary>
    private static int _camada, _ordem;
    private static float _z;
    /// <summary>
    /// Camera centre in world XY, refreshed every Passo. Rel and Mundo convert between world
    /// coordinates and panel-local coordinates with it.
    /// </summary>
    private static V2 _c;
    /// <summary>
    /// Created anew in each Abrir and dropped in Fechar.
    /// </summary>
    private static BracoFisica _braco;
    private static DesenhoDoBraco _des;
    /// <summary>
    /// _pegada is the grip this frame and _pegadaAntes the grip last frame, which gives the
    /// pegou/soltou edges. _gTrava is the latch flipped by the grip key.
    /// </summary>
    private static bool _pegada, _pegadaAntes, _gTrava;
    /// <summary>
    /// _t sums dt since opening. _fechaEm is the _t value at which a finished panel closes.
    /// </summary>
    private static float _t, _fechaEm;
    private static bool _feito;
    /// <summary>
    /// Created lazily by Texto and nulled in Fechar, so the next panel builds a new one under its
    /// own root.
    /// </summary>
    private static TMPro.TextMeshPro _texto;
    private static Color32 _cor, _sombra;

    // Meia largura e meia altura do painel.
    private const float MeiaL = 2.3f, MeiaA = 1.55f;

    private enum Tipo
    {
        Nenhum,
        Lixo,
        Cartao,
        Fios
    }

    /// <summary>
    /// True while a panel exists. Quadro, Limpar and Fechar branch on this.
    /// </summary>
    public static bool Aberta => _tipo != Tipo.Nenhum;

    /// <summary>
    /// Runs the setting check, then opening, then stepping. An exception inside Passo is recorded
    /// in Ultimo and closes the panel without completing the task.
    /// </summary>
    public static void Quadro(float dt)
    {
        // Kill switch do painel do servidor. Off com o painel aberto fecha na hora.
        if (!(SalaBelrerenBr.Liga("bracos_tarefas") ?? Ajustes.TarefasComBraco.Value))
        {
            if (Aberta) Fechar(false);
            return;
        }
        if (!Aberta)
        {
            // Abrir de verdade (mini-jogo interceptado) é o caminho principal.
            Minigame mg = null;
            // An exception while reading the instance is treated like having no minigame.
            try { mg = Minigame.Instance; } catch { }
            // Returns even when the minigame type is unsupported, so pretending at a console is
            // only tried while no minigame is showing.
            if (mg != null) { Trocar(mg); return; }
            FingirNoConsole();
            return;
        }
        // Ultimo keeps the exception message, prefixed with "painel: ".
        try { Passo(dt); } catch (System.Exception e) { Ultimo = "painel: " + e.Message; Fechar(false); }
    }

    // Quais mini-jogos têm um desenho aqui. Os demais seguem no mini-jogo clássico.
    private static Tipo TipoDe(Minigame mg)
    {
        // Each TryCast has its own try, so a failing cast does not stop the later checks. The
        // first match wins.
        try { if (mg.TryCast<EmptyGarbageMinigame>() != null) return Tipo.Lixo; } catch { }
        try { if (mg.TryCast<CardSlideGame>() != null) return Tipo.Cartao; } catch { }
        try { if (mg.TryCast<WireMinigame>() != null) return Tipo.Fios; } catch { }
        return Tipo.Nenhum;
    }

    /// <summary>
    /// Maps console task types to panels. EmptyChute and EmptyGarbage both use the Lixo panel.
    /// </summary>
    private static Tipo TipoDe(TaskTypes t)
    {
        switch (t)
        {
            case TaskTypes.EmptyChute:
            case TaskTypes.EmptyGarbage: return Tipo.Lixo;
            case TaskTypes.SwipeCard: return Tipo.Cartao;
            case TaskTypes.FixWiring: return Tipo.Fios;
            default: return Tipo.Nenhum;
        }
    }

    /// <summary>
    /// Unsupported minigames are left untouched. The game's minigame is closed only after Abrir has
    /// built the panel, so a failed Abrir leaves the original minigame on screen.
    /// </summary>
    private static void Trocar(Minigame mg)
    {
        var tipo = TipoDe(mg);
        if (tipo == Tipo.Nenhum) return;
        NormalPlayerTask tarefa = null;
        // MyNormTask is tried first and a cast of MyTask second. Both can fail and leave tarefa
        // null.
        try { tarefa = mg.MyNormTask; } catch { }
        if (tarefa == null)
            try { tarefa = mg.MyTask != null ? mg.MyTask.TryCast<NormalPlayerTask>() : null; } catch { }
        if (!Abrir(tipo, false, tarefa)) return;
        // A failing Close is only recorded. The panel stays open either way.
        try { mg.Close(); } catch (System.Exception e) { Ultimo = "fechar a tela do jogo: " + e.Message; }
    }

    /// <summary>
    /// Lets a living impostor open a pretend panel by closing a grip near a supported console while
    /// standing near it.
    /// </summary>
    private static void FingirNoConsole()
    {
        var l = Bracos.Local;
        // Gives up when there are no local arms, they are not visible, or either the Porao or the
        // Presos check holds for them.
        if (l == null || !l.Visivel || Porao.Contem(l) || Presos.EstaPreso(l)) return;
        // Só impostor vivo finge.
        var impostor = false;
        // Requires a non-null role with IsImpostor set and a player that is not dead. Any
        // exception leaves this false.
        try { impostor = l.Pc.Data.Role != null && l.Pc.Data.Role.IsImpostor && !l.Pc.Data.IsDead; } catch { }
        if (!impostor) return;
        if (EntradaPc.Bloqueado()) return;

        // Checks l.E first, then l.D. The first hand that qualifies opens the panel.
        foreach (var b in new[] { l.E, l.D })
        {
            // Skips hands whose grip is open, the hand Faca.EhMaoDaFaca picks out, and hands with
            // an Ancora.
            if (!b.PegadaFechada || Faca.EhMaoDaFaca(l, b) || b.Ancora != null) continue;
            try
            {
                foreach (var c in ShipStatus.Instance.AllConsoles)
                {
                    if (c == null || c.TaskTypes == null) continue;
                    var tipo = Tipo.Nenhum;
                    // The console's first task type that maps to a panel decides the panel type.
                    foreach (var t in c.TaskTypes) { tipo = TipoDe(t); if (tipo != Tipo.Nenhum) break; }
                    if (tipo == Tipo.Nenhum) continue;
                    Vector3 p = c.transform.position;
                    var alvo = new V2(p.x, p.y);
                    // V2.Dist from the hand to the console must be at most 0.5, and from l.Pes()
                    // to the console at most 1.6.
                    if (V2.Dist(b.Mao, alvo) > 0.5f || V2.Dist(l.Pes(), alvo) > 1.6f) continue;
                    // Destranca a pegada pra tarefa abrir já comandando o braço.
                    b.PegadaFechada = false;
                    // The null task means completion only adds to Fingidas. The method returns
                    // after the first matching console, even if Abrir failed.
                    Abrir(tipo, true, null);
                    return;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Returns false without building anything when there is no main camera or HUD. If an exception
    /// is thrown partway, Fechar(false) destroys whatever was built.
    /// </summary>
    private static bool Abrir(Tipo tipo, bool fingindo, NormalPlayerTask tarefa)
    {
        try
        {
            var cam = Camera.main;
            var hud = DestroyableSingleton<HudManager>.Instance;
            if (cam == null || hud == null) return false;
            var use = hud.UseButton != null ? hud.UseButton.graphic : null;
            _camada = use != null ? use.sortingLayerID : 0;
            // Sorts 30 below the use button. For example, a button order of 100 gives a background
            // at 70, the X at 72, the text at 90 and the arm at 95.
            _ordem = (use != null ? use.sortingOrder : 0) - 30;
            // Places the panel 0.4 beyond the use button's z. Without the button, it goes 2.4 from
            // the camera's z.
            _z = use != null ? use.transform.position.z + 0.4f : cam.transform.position.z + 2.4f;
            Vector3 cp = cam.transform.position;
            _c = new V2(cp.x, cp.y);

            // _raiz must exist before Fundo and Montar, because Peca and Texto parent their
            // objects to it.
            _raiz = new GameObject("RaldeVel_task");
            _raiz.transform.position = new Vector3(_c.X, _c.Y, _z);
            _tipo = tipo;
            _fingindo = fingindo;
            _tarefa = tarefa;
            // These statics survive between panels, so each opening resets the timers and the grip
            // state.
            _t = 0f; _feito = false; _fechaEm = 0f;
            _pegada = _pegadaAntes = false;
            _gTrava = false;
            CoresDoJogador();
            // Fundo creates the text object with an empty string, and the Montar of each minigame
            // then fills in its instruction.
            Fundo();

            switch (tipo)
            {
                case Tipo.Lixo: Lixo.Montar(); break;
                case Tipo.Cartao: Cartao.Montar(); break;
                case Tipo.Fios: Fios.Montar(); break;
            }

            _braco = new BracoFisica(1);
            // Desenho próprio do braço do painel.
            _des = new DesenhoDoBraco("RaldeVel_braco_task", Desempenho.Qualidade, 40);
            // Freezes player movement while the panel is open. Fechar restores it.
            try { PlayerControl.LocalPlayer.moveable = false; } catch { }
            Ultimo = (fingindo ? "fingindo " : "abriu ") + tipo + " com o braço";
            return true;
        }
        catch (System.Exception e)
        {
            Ultimo = "abrir painel: " + e.Message;
            Fechar(false);
            return false;
        }
    }

    /// <summary>
    /// Can be called at any time. A second call only clears again, and movement is restored only if
    /// a panel was actually open.
    /// </summary>
    private static void Fechar(bool concluiu)
    {
        try { if (_raiz != null) Object.Destroy(_raiz); } catch { }
        try { _des?.Destruir(); } catch { }
        _raiz = null; _des = null; _braco = null; _texto = null;
        // All three minigame states are cleared whatever the type. Their sprites were already
        // destroyed with _raiz.
        Lixo.Limpar(); Cartao.Limpar(); Fios.Limpar();
        bool eraAberta = _tipo != Tipo.Nenhum;
        _tipo = Tipo.Nenhum;
        // If Abrir failed before setting _tipo, movement was never frozen, so it is not touched
        // here.
        if (eraAberta) { try { PlayerControl.LocalPlayer.moveable = true; } catch { } }

        if (concluiu)
        {
            if (_fingindo)
            {
                Fingidas++;
                Ultimo = "fingiu a task inteira";
            }
            else
            {
                // Conclui pela própria instância da task.
                try
                {
                    // Advances the real task by one step if it exists and is not complete. Feitas
                    // is still incremented when _tarefa is null or already complete.
                    if (_tarefa != null && !_tarefa.IsComplete) _tarefa.NextStep();
                    Feitas++;
                    Ultimo = "task feita com o braço";
                }
                catch (System.Exception e) { Ultimo = "concluir task: " + e.Message; }
            }
        }
        // _fingindo is not reset here. Abrir sets it again on the next opening.
        _tarefa = null;
    }

    /// <summary>
    /// Per-frame order: exit checks, follow the camera, read the grip, simulate the arm, check the
    /// X, step the minigame or run the delayed close, then draw.
    /// </summary>
    private static void Passo(float dt)
    {
        var cam = Camera.main;
        bool sai = false;
        try { sai = Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1); } catch { }
        bool morreu = false;
        try { morreu = PlayerControl.LocalPlayer == null || PlayerControl.LocalPlayer.Data.IsDead; } catch { }
        bool reuniao = false;
        try { reuniao = MeetingHud.Instance != null || ExileController.Instance != null; } catch { }
        // Escape, right click, a meeting or exile, or a missing camera closes the panel without
        // completing. Death closes it only for a real task.
        if (cam == null || sai || reuniao || (morreu && !_fingindo)) { Fechar(false); return; }

        // Acompanha a câmera.
        Vector3 cp = cam.transform.position;
        _c = new V2(cp.x, cp.y);
        // The root follows the camera, so the panel stays fixed on screen while the pieces keep
        // their local positions.
        _raiz.transform.position = new Vector3(_c.X, _c.Y, _z);
        _t += dt;

        Vector3 mp = cam.ScreenToWorldPoint(Input.mousePosition);
        // Tecla pressiona-e-destrava = pega/solta. Mouse segurando também pega.
        try { if (Input.GetKeyDown(Ajustes.TeclaPegada.Value)) _gTrava = !_gTrava; } catch { }
        _pegadaAntes = _pegada;
        _pegada = Input.GetMouseButton(0) || _gTrava;

        // A mão vai até o cursor. Ombro na posição do corpo do painel.
        const float esc = 5.6f;
        // The shoulder sits 2.65 below the camera centre, under the panel's bottom edge (MeiaA
        // 1.55), so the arm reaches up into the panel.
        var ombro = _c + new V2(0.9f, -2.65f);
        _braco.PegadaFechada = _pegada;
        _braco.Vigor = 1f;
        _braco.Passo(dt, ombro, V2.Zero, esc,
            new EntradaDoBraco { Controlado = true, Alvo = new V2(mp.x, mp.y) },
            Ajustes.Perfil, Ajustes.Modelo, Ajustes.Fisica);

        // Pegada no X = sair.
        var mao = _braco.Mao;
        // pegou is true only on the frame the grip closes, and soltou only on the frame it opens.
        bool pegou = _pegada && !_pegadaAntes;
        bool soltou = !_pegada && _pegadaAntes;
        // The X point is (-1.95, 1.2), the same spot where Fundo draws the X. A grip closing
        // within V2.Dist 0.32 of it abandons the panel.
        if (pegou && V2.Dist(Rel(mao), new V2(-MeiaL + 0.35f, MeiaA - 0.35f)) < 0.32f) { Fechar(false); return; }

        // O painel só avança quando a task está de fato benfeita.
        if (!_feito)
        {
            bool ok = false;
            switch (_tipo)
            {
                // Each minigame receives the hand in world coordinates and converts it with Rel
                // itself.
                case Tipo.Lixo: ok = Lixo.Passo(dt, mao, _pegada, pegou, soltou); break;
                case Tipo.Cartao: ok = Cartao.Passo(dt, mao, _pegada, pegou, soltou); break;
                case Tipo.Fios: ok = Fios.Passo(dt, mao, _pegada, pegou, soltou); break;
            }
            if (ok)
            {
                _feito = true;
                // Success stops the minigame from being stepped and schedules the close 0.8 s
                // later. For example, success at _t=3.1 closes on the first frame with _t at or
                // above 3.9.
                _fechaEm = _t + 0.8f;
                // A pretend panel shows "..." instead of announcing success.
                Texto(_fingindo ? "..." : "FEITO!", new Color(0.4f, 1f, 0.45f, 1f));
                Sons.Tocar(Som.Boing, new Vector2(_c.X, _c.Y), 0.8f, 1.3f);
            }
        }
        else if (_t >= _fechaEm) { Fechar(true); return; }

        // Desenho do braço.
        var pose = new PoseDesenho
        {
            Ombro = _braco.Ombro, C1 = _braco.C1, C2 = _braco.C2, Mao = _braco.Mao, DirMao = _braco.DirMao,
            Linha = _braco.Corda.Nos >= 2 ? _braco.Corda.P : null,
            Escala = esc, Lado = 1, Fechamento = _braco.Fechamento, Aponta = 0f, Virada = _braco.Virada, Tensao = _braco.Tensao,
            SombraDir = new V2(0.5f, -0.86f).Norm(new V2(0f, -1f)), TemCorpo = false
        };
        // Drawn 0.05 off the panel's z and sorted at _ordem+25, above the pieces and the text.
        _des.Desenhar(Ajustes.Perfil, in pose, _z - 0.05f, _cor, _sombra, 1f, _camada, _ordem + 25);
    }

    // Cores do próprio tripulante; sem cor válida fica cinza.
    private static void CoresDoJogador()
    {
        // Gray is the fallback when the ColorId is out of range or reading it throws.
        _cor = PoraoArte.C(200, 200, 200, 255);
        _sombra = PoraoArte.C(120, 120, 120, 255);
        try
        {
            var id = PlayerControl.LocalPlayer.cosmetics.ColorId;
            var cores = Palette.PlayerColors;
            var sombras = Palette.ShadowColors;
            // Each palette's bounds are checked separately, so the body colour and the shadow
            // colour can fall back independently.
            if (id >= 0 && id < cores.Length) _cor = cores[id];
            if (id >= 0 && id < sombras.Length) _sombra = sombras[id];
        }
        catch { }
    }

    // ---------------- peças do painel -----------------

    private static Sprite _caixa;

    /// <summary>
    /// The background sprite is built once and cached in _caixa for later panels. The size 230x155
    /// against 50 matches 2*MeiaL by 2*MeiaA (4.6 by 3.1).
    /// </summary>
    private static void Fundo()
    {
        if (_caixa == null)
            _caixa = PoraoArte.Fazer(230, 155, 50f, PoraoArte.ComContorno(230, 155, (float x, float y) =>
            {
                const float r = 14;
                // Rounded-corner mask: dx and dy measure how far a pixel lies past the corner
                // inset r=14. For example, (0,0) gives 14²+14²=392>196 and is cut, while (14,0)
                // gives 196 and is kept.
                float dx = System.Math.Max(0, System.Math.Max(r - x, x - (229 - r)));
                float dy = System.Math.Max(0, System.Math.Max(r - y, y - (154 - r)));
                return dx * dx + dy * dy <= r * r;
            }, (int x, int y) =>
            {
                // chapa escura granulada, borda clara
                bool borda = x < 9 || y < 9 || x > 220 || y > 145;
                // The PoraoArte.R value is scaled by 10 and added to each channel, with blue
                // getting 1.2 times as much.
                float grao = PoraoArte.R(x / 6f, y / 6f, 91) * 10;
                return borda ? PoraoArte.C(140, 150, 160, 255) : PoraoArte.C(52 + grao, 58 + grao, 66 + grao * 1.2f, 255);
            }, 3, PoraoArte.Preto), false, 0.5f, 0.5f);
        // Fundo do painel.
        var f = Peca("fundo", _caixa, V2.Zero, 0f, 1f);
        f.transform.localScale = new Vector3(1f, 1f, 1f);

        // Botão de sair (estilo fechar).
        var x0 = Peca("x", PoraoArte.Quadrado(), new V2(-MeiaL + 0.35f, MeiaA - 0.35f), 0.002f);
        x0.transform.localScale = new Vector3(0.36f, 0.08f, 1f);
        x0.transform.localEulerAngles = new Vector3(0, 0, 45);
        x0.color = new Color(0.9f, 0.3f, 0.3f, 1f);
        var x1 = Peca("x", PoraoArte.Quadrado(), new V2(-MeiaL + 0.35f, MeiaA - 0.35f), 0.002f);
        x1.transform.localScale = new Vector3(0.36f, 0.08f, 1f);
        x1.transform.localEulerAngles = new Vector3(0, 0, -45);
        x1.color = new Color(0.9f, 0.3f, 0.3f, 1f);

        Texto("", Color.white);
    }

    /// <summary>
    /// Every piece is a child of _raiz, so this can only be called while a panel is being built or
    /// is open. Local z is -dz, and the sorting order rises by 1 per 0.001 of dz, so dz 0.003 sorts
    /// at _ordem+3.
    /// </summary>
    internal static SpriteRenderer Peca(string nome, Sprite s, V2 rel, float dz, float escala = 1f)
    {
        var o = new GameObject(nome);
        o.transform.SetParent(_raiz.transform, false);
        o.transform.localPosition = new Vector3(rel.X, rel.Y, -dz);
        o.transform.localScale = new Vector3(escala, escala, 1f);
        var sr = o.AddComponent<SpriteRenderer>();
        sr.sprite = s;
        sr.sortingLayerID = _camada;
        sr.sortingOrder = _ordem + (int)(dz * 1000);
        return sr;
    }

    /// <summary>
    /// Rel and Mundo are inverses around the current camera centre _c.
    /// </summary>
    internal static V2 Rel(V2 mundo) => mundo - _c;
    internal static V2 Mundo(V2 rel) => _c + rel;

    /// <summary>
    /// Creates the text on first use and afterwards only updates its string and colour. The whole
    /// body is in a try, so a failure leaves the panel without text.
    /// </summary>
    internal static void Texto(string t, Color cor)
    {
        try
        {
            if (_texto == null)
            {
                TMPro.TMP_FontAsset font = null;
                Material mat = null;
                try
                {
                    // Borrows the font and material of the local player's name text. If that
                    // fails, TextMeshPro's defaults stay.
                    var nome = PlayerControl.LocalPlayer.cosmetics.nameText;
                    font = nome.font;
                    mat = nome.fontSharedMaterial;
                }
                catch { }
                var o = new GameObject("texto");
                o.transform.SetParent(_raiz.transform, false);
                // Placed at y 1.23, just inside the top edge at MeiaA 1.55, and sorted at
                // _ordem+20.
                o.transform.localPosition = new Vector3(0f, 1.23f, -0.010f);
                _texto = o.AddComponent<TMPro.TextMeshPro>();
                if (font != null) _texto.font = font;
                if (mat != null) _texto.fontSharedMaterial = mat;
                _texto.fontSize = 3.0f;
                _texto.alignment = TMPro.TextAlignmentOptions.Center;
                _texto.rectTransform.sizeDelta = new Vector2(4f, 0.6f);
                var mr = _texto.GetComponent<MeshRenderer>();
                if (mr != null) { mr.sortingLayerID = _camada; mr.sortingOrder = _ordem + 20; }
            }
            _texto.text = t;
            _texto.color = cor;
        }
        catch { }
    }

    // Reposiciona/redimensiona um sprite que representa uma linha entre dois pontos.
    internal static void Linha(SpriteRenderer sr, V2 a, V2 b, float grossura)
    {
        var d = b - a;
        float len = System.Math.Max(0.0001f, d.Len);
        sr.transform.localPosition = new Vector3((a.X + b.X) * 0.5f, (a.Y + b.Y) * 0.5f, sr.transform.localPosition.z);
        sr.transform.localScale = new Vector3(len, grossura, 1f);
        sr.transform.localEulerAngles = new Vector3(0, 0, d.Angulo * 180f / (float)System.Math.PI);
    }

    /// <summary>
    /// Public way to close an open panel without completing the task.
    /// </summary>
    public static void Limpar()
    {
        if (Aberta) Fechar(false);
    }

    /// <summary>
    /// One-line status for diagnostics: the open type, pretend mode, both counters and Ultimo.
    /// </summary>
    public static string Resumo()
        => "tasksComBraco aberta=" + _tipo + (_fingindo ? " (fingindo)" : "")
         + " feitas=" + Feitas + " fingidas=" + Fingidas + " ultimo=[" + Ultimo + "]";

    /// <summary>
    /// Converts to Unity's Vector2 for Sons.Tocar.
    /// </summary>
    private static Vector2 P(V2 v) => new Vector2(v.X, v.Y);

    // ====================== minigames ======================

    private static class Lixo
    {
        // A alavanca do lixo: segure e puxe pra baixo. Com ela embaixo, o lixo cai.
        private const float Topo = 0.95f, Fundo = -0.95f, X = 1.35f;
        /// <summary>
        /// The manopla and trilho references are only cleared in Limpar, because their objects die
        /// with _raiz.
        /// </summary>
        private static SpriteRenderer _manopla, _trilho;
        /// <summary>
        /// Each item keeps its sprite and its own position and velocity in panel coordinates.
        /// </summary>
        private static readonly System.Collections.Generic.List<(SpriteRenderer s, V2 pos, V2 vel)> _lixo = new();
        private static bool _segura;
        /// <summary>
        /// _y is the knob height, kept between Fundo and Topo. _offset is the gap between hand and
        /// knob at the moment of grabbing. _embaixo sums the seconds spent with the lever down.
        /// </summary>
        private static float _y, _offset, _embaixo;

        /// <summary>
        /// Inside Lixo, Fundo is the -0.95 constant, not the outer background method.
        /// </summary>
        public static void Limpar()
        {
            _lixo.Clear();
            _trilho = _manopla = null;
            _segura = false;
        }

        public static void Montar()
        {
            _y = Topo;
            _embaixo = 0;
            _segura = false;
            // Lixeira.
            var fundo = Peca("vidro", PoraoArte.Quadrado(), new V2(-0.55f, -0.10f), 0.001f);
            fundo.transform.localScale = new Vector3(2.6f, 2.4f, 1f);
            fundo.color = new Color(0.12f, 0.16f, 0.20f, 1f);
            // Seeded from TickCount, so the rubbish layout differs at each opening.
            var rnd = new System.Random(System.Environment.TickCount);
            // Places 14 items with x in [-1.6, 0.5) and y in [-1.0, 0.6). Every third item (i = 0,
            // 3, 6, 9, 12) uses the Osso sprite at 0.5 scale, and the rest use Brilho at 0.35.
            for (int i = 0; i < 14; i++)
            {
                var pos = new V2(-1.6f + (float)rnd.NextDouble() * 2.1f, -1.0f + (float)rnd.NextDouble() * 1.6f);
                var osso = i % 3 == 0;
                var sr = Peca("lixo", osso ? PoraoArte.Osso() : PoraoArte.Brilho(), pos, 0.003f, osso ? 0.5f : 0.35f);
                sr.color = osso ? new Color(0.85f, 0.80f, 0.70f, 1f)
                                : new Color(0.25f + (float)rnd.NextDouble() * 0.6f, 0.45f + (float)rnd.NextDouble() * 0.4f, 0.20f, 1f);
                sr.transform.localEulerAngles = new Vector3(0, 0, (float)rnd.NextDouble() * 360f);
                _lixo.Add((sr, pos, V2.Zero));
            }
            // Trilho do pino e a manopla.
            _trilho = Peca("trilho", PoraoArte.Quadrado(), new V2(X, 0f), 0.002f);
            _trilho.transform.localScale = new Vector3(0.16f, 2.2f, 1f);
            _trilho.color = new Color(0.08f, 0.08f, 0.10f, 1f);
            _manopla = Peca("manopla", PoraoArte.Brilho(), new V2(X, _y), 0.004f, 0.9f);
            _manopla.color = new Color(0.90f, 0.15f, 0.15f, 1f);
            Texto("Puxe a alavanca", new Color(0.9f, 0.9f, 0.9f, 1f));
        }

        // true quando o lixo some.
        public static bool Passo(float dt, V2 mao, bool pegada, bool pegou, bool soltou)
        {
            var mrel = Rel(mao);
            // Grabs only on the grip's closing edge within 0.45 of the knob. The stored offset
            // stops the knob from jumping to the hand.
            if (pegou && V2.Dist(mrel, new V2(X, _y)) < 0.45f)
            {
                _segura = true;
                _offset = _y - mrel.Y;
                Sons.Tocar(Som.Pop, P(mao), 0.7f, 0.9f);
            }
            // Opening the grip releases the lever at once.
            if (!pegada) _segura = false;

            if (_segura)
            {
                // The target is clamped to the rail, and the knob moves toward it through
                // M.Aproxima with 8.
                float alvo = Mathf.Clamp(mrel.Y + _offset, Fundo, Topo);
                _y = M.Aproxima(_y, alvo, 8f, dt);
                // Se a mão sai do trilho, solta sozinho (aí sobe sem nada pra empurrar pra baixo).
                if (System.Math.Abs(mrel.X - X) > 0.8f || System.Math.Abs(mrel.Y + _offset - _y) > 0.9f) _segura = false;
            }
            else _y = M.Aproxima(_y, Topo, 5f, dt);
            _manopla.transform.localPosition = new Vector3(X, _y, _manopla.transform.localPosition.z);

            // Counts as down only within 0.12 of the bottom stop, below -0.83.
            bool embaixo = _y < -0.83f;
            if (embaixo) _embaixo += dt;

            int restam = 0;
            for (int i = 0; i < _lixo.Count; i++)
            {
                var it = _lixo[i];
                if (it.s == null) continue;
                var vel = it.vel;
                var pos = it.pos;
                // Falling speed grows by 9 per second. An item at y 0.6 needs about sqrt(2*2.05/9)
                // ≈ 0.67 s of lever-down time to pass -1.45. Raising the lever zeroes the speed,
                // so the items freeze mid-fall.
                if (embaixo) vel += new V2(0f, -9f * dt);      // o funil leva: aumenta com o tempo
                else vel = V2.Zero;                       // com a alavanca pra cima ele fica parado
                pos += vel * dt;
                // Some quando passa do fundo.
                if (pos.Y < -1.45f) it.s.gameObject.SetActive(false);
                else restam++;
                it.s.transform.localPosition = new Vector3(pos.X, pos.Y, it.s.transform.localPosition.z);
                _lixo[i] = (it.s, pos, vel);
            }
            // Plays the sound whenever the integer part of _embaixo*8 changes, about eight times a
            // second. For example, going from 0.24 to 0.26 crosses 1.92→2.08 and plays once.
            if (embaixo && restam > 0 && (int)(_embaixo * 8) != (int)((_embaixo - dt) * 8))
                Sons.Tocar(Som.Escapa, P(mao), 0.4f, 0.5f);
            return restam == 0;
        }
    }

    private static class Cartao
    {
        // O cartão do tripulante no leitor: arraste até o outro lado com o tempo certo.
        private static readonly V2 Carteira = new(-1.2f, -0.9f);
        private const float YLeitor = 0.55f, XIni = -1.55f, XFim = 1.55f;
        private static SpriteRenderer _cartao, _luzV, _luzG;
        /// <summary>
        /// _noLeitor is true while the card rides the slot. _passando is true while a timed swipe
        /// is running.
        /// </summary>
        private static bool _segura, _noLeitor, _passando;
        private static V2 _pos, _offset;
        /// <summary>
        /// Start time of the swipe, taken from Time.unscaledTime.
        /// </summary>
        private static float _inicio;

        public static void Limpar()
        {
            _luzG = _luzV = _cartao = null;
            _segura = _noLeitor = _passando = false;
        }

        public static void Montar()
        {
            _pos = Carteira;
            _passando = _noLeitor = _segura = false;
            // Leitor e fenda.
            var leitor = Peca("leitor", PoraoArte.Quadrado(), new V2(0f, YLeitor), 0.001f);
            leitor.transform.localScale = new Vector3(4f, 0.5f, 1f);
            leitor.color = new Color(0.10f, 0.10f, 0.12f, 1f);
            var fenda = Peca("fenda", PoraoArte.Quadrado(), new V2(0f, YLeitor), 0.002f);
            fenda.transform.localScale = new Vector3(3.6f, 0.08f, 1f);
            fenda.color = new Color(0f, 0f, 0f, 1f);
            // The lights start dim. Nega brightens the red one and Aceita the green one.
            _luzV = Peca("luzV", PoraoArte.Brilho(), new V2(1.6f, 1f), 0.002f, 0.35f);
            _luzV.color = new Color(0.40f, 0.10f, 0.10f, 1f);
            _luzG = Peca("luzG", PoraoArte.Brilho(), new V2(1.9f, 1f), 0.002f, 0.35f);
            _luzG.color = new Color(0.10f, 0.35f, 0.10f, 1f);
            // Carteira (onde pegar o cartão).
            var carteira = Peca("carteira", PoraoArte.Quadrado(), Carteira + new V2(0f, -0.15f), 0.001f);
            carteira.transform.localScale = new Vector3(1.7f, 0.9f, 1f);
            carteira.color = new Color(0.45f, 0.28f, 0.15f, 1f);
            _cartao = Peca("cartao", SpriteDoCartao(), _pos, 0.004f);
            Texto("Passe o cartão", new Color(0.9f, 0.9f, 0.9f, 1f));
        }

        private static Sprite _spr;
        /// <summary>
        /// Built once and reused by every later Cartao panel.
        /// </summary>
        private static Sprite SpriteDoCartao()
        {
            if (_spr != null) return _spr;
            // Cartão horizontal 72x46 pixels.
            _spr = PoraoArte.Fazer(72, 46, 60f, PoraoArte.ComContorno(72, 46, (float x, float y) =>
            {
                // The same rounded-corner test as the background, with a radius of 6 on a 72x46
                // image.
                const float r = 6;
                float dx = System.Math.Max(0, System.Math.Max(r - x, x - (71 - r)));
                float dy = System.Math.Max(0, System.Math.Max(r - y, y - (45 - r)));
                return dx * dx + dy * dy <= r * r;
            }, (int x, int y) =>
            {
                // Checked in order: stripe, then text, then chip, then the plain card colour.
                bool tarja = y > 10 && y < 34 && x > 6 && x < 26;          // faixa magnética
                bool chip = x > 30 && x < 58 && y > 18 && y < 22;          // chip
                bool texto = y > 30 && y < 36 && x > 30 && x < 64;
                if (tarja) return PoraoArte.C(120, 170, 220, 255);
                if (texto) return PoraoArte.C(90, 90, 100, 255);
                return chip ? PoraoArte.C(140, 140, 150, 255) : PoraoArte.C(236, 238, 242, 255);
            }, 2, PoraoArte.Preto), false, 0.5f, 0.5f);
            return _spr;
        }

        /// <summary>
        /// Returns true only on the frame a left-to-right swipe finishes with an accepted duration.
        /// </summary>
        public static bool Passo(float dt, V2 mao, bool pegada, bool pegou, bool soltou)
        {
            var mrel = Rel(mao);
            // Agarra o cartão se a mão estiver em cima dele.
            if (pegou && System.Math.Abs(mrel.X - _pos.X) < 0.75f && System.Math.Abs(mrel.Y - _pos.Y) < 0.5f)
            {
                _segura = true;
                _offset = _pos - mrel;
                Sons.Tocar(Som.Pop, P(mao), 0.7f, 1.1f);
            }
            // Letting go cancels any swipe in progress, and the else branch below pulls the card
            // back to Carteira.
            if (!pegada && _segura)
            {
                // Soltou: o cartão volta pra carteira.
                _segura = false;
                _noLeitor = _passando = false;
            }

            if (_segura)
            {
                // Alvo: a mão; perto da fenda o cartão encaixa na guia e anda em linha reta.
                var alvo = mrel + _offset;
                // A target within 0.40 of the slot height snaps onto the slot line, with x clamped
                // to [-1.85, 1.85].
                if (System.Math.Abs(alvo.Y - YLeitor) < 0.40f) { _noLeitor = true; alvo = new V2(Mathf.Clamp(alvo.X, XIni - 0.3f, XFim + 0.3f), YLeitor); }
                else _noLeitor = false;
                _pos = M.Aproxima(_pos, alvo, 14f, dt);

                if (_noLeitor)
                {
                    // Passando pela fenda (cruza da esquerda para a direita).
                    if (!_passando && _pos.X < XIni + 0.15f) { _passando = true; _inicio = Time.unscaledTime; }
                    // Ends past 1.40. Durations from 0.45 to 1.4 s are accepted. For example,
                    // starting at 10.0 and ending at 10.3 is too fast, while ending at 10.9
                    // passes.
                    if (_passando && _pos.X > XFim - 0.15f)
                    {
                        float dur = Time.unscaledTime - _inicio;
                        _passando = false;
                        if (dur < 0.45f) Nega("Muito rápido. Tente de novo");
                        else if (dur > 1.4f) Nega("Muito devagar. Tente de novo");
                        else { Aceita(); return true; }
                    }
                    // Dropping below -1.75 cancels the swipe. The next frame restarts it, because
                    // the card is still left of -1.40.
                    if (_passando && _pos.X < XIni - 0.2f) _passando = false; // voltou e desistiu
                }
            }
            else _pos = M.Aproxima(_pos, Carteira, 6f, dt);

            _cartao.transform.localPosition = new Vector3(_pos.X, _pos.Y, _cartao.transform.localPosition.z);
            return false;
        }

        /// <summary>
        /// Shows the retry message, lights red, resets the green light and plays the Bonk sound.
        /// The card then has to go back left before it can be swiped again.
        /// </summary>
        private static void Nega(string t)
        {
            Texto(t, new Color(1f, 0.45f, 0.40f, 1f));
            _luzV.color = new Color(1f, 0.15f, 0.15f, 1f);
            _luzG.color = new Color(0.10f, 0.35f, 0.10f, 1f);
            Sons.Tocar(Som.Bonk, new Vector2(_c.X, _c.Y), 0.6f, 1.4f);
        }

        private static void Aceita()
        {
            Texto("ACEITO. Obrigado.", new Color(0.4f, 1f, 0.45f, 1f));
            _luzV.color = new Color(0.40f, 0.10f, 0.10f, 1f);
            _luzG.color = new Color(0.2f, 1f, 0.3f, 1f);
        }
    }

    private static class Fios
    {
        // Liga cada ponta da esquerda na mesma cor da direita. Basta ligar os quatro.
        private static readonly Color[] Cores = {
            new Color(0.95f, 0.15f, 0.15f, 1f), new Color(0.20f, 0.35f, 1.00f, 1f),
            new Color(1.00f, 0.90f, 0.10f, 1f), new Color(1.00f, 0.30f, 0.90f, 1f)
        };
        private static readonly float[] Ys = { 0.85f, 0.30f, -0.25f, -0.80f };
        /// <summary>
        /// _direita[j] is the left wire whose colour sits on right-hand row j. It is a shuffled
        /// permutation of 0 to 3.
        /// </summary>
        private static readonly int[] _direita = new int[4];
        /// <summary>
        /// Indexed by left wire, like _fio. _luz is indexed by right-hand row.
        /// </summary>
        private static readonly bool[] _ligado = new bool[4];
        private static readonly SpriteRenderer[] _fio = new SpriteRenderer[4];
        private static readonly SpriteRenderer[] _luz = new SpriteRenderer[4];
        /// <summary>
        /// The left wire currently held, or -1.
        /// </summary>
        private static int _pegado = -1;
        private const float XE = -1.75f, XD = 1.75f;

        public static void Limpar()
        {
            _pegado = -1;
            for (int i = 0; i < 4; i++) { _fio[i] = _luz[i] = null; }
        }

        public static void Montar()
        {
            _pegado = -1;
            var embaralhado = new System.Collections.Generic.List<int> { 0, 1, 2, 3 };
            var rnd = new System.Random(System.Environment.TickCount);
            // A Fisher–Yates shuffle of the four indices.
            for (int i = 3; i > 0; i--) { int j = rnd.Next(i + 1); (embaralhado[i], embaralhado[j]) = (embaralhado[j], embaralhado[i]); }
            for (int i = 0; i < 4; i++)
            {
                _direita[i] = embaralhado[i];
                _ligado[i] = false;
                var a = Peca("pontaE", PoraoArte.Quadrado(), new V2(-2.0f, Ys[i]), 0.002f);
                a.transform.localScale = new Vector3(0.5f, 0.18f, 1f);
                a.color = Cores[i];
                var b = Peca("tomada", PoraoArte.Quadrado(), new V2(1.95f, Ys[i]), 0.002f);
                b.transform.localScale = new Vector3(0.4f, 0.24f, 1f);
                b.color = Cores[_direita[i]];
                _luz[i] = Peca("luz", PoraoArte.Brilho(), new V2(MeiaL, Ys[i]), 0.002f, 0.3f);
                _luz[i].color = new Color(0.2f, 0.2f, 0.2f, 1f);
                _fio[i] = Peca("fio", PoraoArte.Quadrado(), new V2(XE, Ys[i]), 0.003f);
                _fio[i].color = Cores[i];
                // Each wire starts as a short stub from XE-0.05 to XE+0.12.
                Linha(_fio[i], new V2(XE - 0.05f, Ys[i]), new V2(XE + 0.12f, Ys[i]), 0.14f);
            }
            Texto("Ligue os fios", new Color(0.9f, 0.9f, 0.9f, 1f));
        }

        public static bool Passo(float dt, V2 mao, bool pegada, bool pegou, bool soltou)
        {
            var mrel = Rel(mao);

            // Agarra a ponta da esquerda que estiver perto.
            if (pegou && _pegado < 0)
            {
                for (int i = 0; i < 4; i++)
                    if (!_ligado[i] && V2.Dist(mrel, new V2(XE + 0.1f, Ys[i])) < 0.35f)
                    { _pegado = i; Sons.Tocar(Som.Pop, P(mao), 0.6f, 1.2f); break; }
            }

            if (_pegado >= 0)
            {
                int i = _pegado;
                // While held, the wire is stretched from its left anchor to the hand and can cross
                // the other wires freely.
                if (pegada)
                {
                    // Segura o fio da ponta até a mão. Cruza as outras sem ligar.
                    Linha(_fio[i], new V2(XE - 0.05f, Ys[i]), mrel, 0.14f);
                }
                else
                {
                    bool ligou = false;
                    // Only the row j with _direita[j]==i can connect, within 0.42 of (XD, Ys[j]).
                    // For example, with the order [2,0,3,1], left wire 0 connects at right-hand
                    // row 1, height 0.30.
                    for (int j = 0; j < 4; j++)
                        if (_direita[j] == i && V2.Dist(mrel, new V2(XD, Ys[j])) < 0.42f)
                        {
                            _ligado[i] = true;
                            ligou = true;
                            Linha(_fio[i], new V2(XE - 0.05f, Ys[i]), new V2(XD, Ys[j]), 0.14f);
                            _luz[j].color = new Color(1f, 0.95f, 0.4f, 1f);
                            Sons.Tocar(Som.Plop, P(mao), 0.8f, 1.4f);
                        }
                    // A release anywhere else snaps the wire back to its stub, and the wire can be
                    // grabbed again.
                    if (!ligou) Linha(_fio[i], new V2(XE - 0.05f, Ys[i]), new V2(XE + 0.12f, Ys[i]), 0.14f);
                    _pegado = -1;
                }
            }
            // Checked every frame, so the frame that connects the last wire returns true.
            for (int i = 0; i < 4; i++) if (!_ligado[i]) return false;
            return true;
        }
    }
}
