using System;
using UnityEngine;

namespace JalveTro;

// Lê quem empurra: teclado+mouse no PC, analógico+toque no celular.
// No PC o cursor fica preso (primeira pessoa); a tecla configurada solta.
internal static class Entrada
{
    static bool _travado;
    static bool _soltoPorTecla;

    public static Vector2? TesteAndar;
    public static float TesteGiroPorSegundo;
    public static bool SimularCelular;
    public static Vector2 AndarToque;
    public static Vector2 UltimaEntrada;
    static readonly System.Globalization.CultureInfo Ci = System.Globalization.CultureInfo.InvariantCulture;

    static bool Celular => Application.isMobilePlatform || SimularCelular;

    public static void Quadro(PlayerControl eu, bool ui, float dt)
    {
        if (Celular) Toque(ui); else Mouse(ui);
        if (TesteGiroPorSegundo != 0)
            PrimeiraPessoa.Yaw += TesteGiroPorSegundo * dt;
        // Pitch is clamped to ±70 and Yaw is wrapped to [0, 360) after every input source,
        // including the test spin. For example, a Yaw of -10 becomes 350.
        PrimeiraPessoa.Pitch = Mathf.Clamp(PrimeiraPessoa.Pitch, -70f, 70f);
        PrimeiraPessoa.Yaw = Mathf.Repeat(PrimeiraPessoa.Yaw, 360f);
        Andar(ui);
    }

    static int _eixos = -1;
    static Vector2 _ultimoMouse;
    static bool _arrastando;

    // Mouse X/Y primeiro (cursor preso); arrasto do botão direito só quando
    // não existem eixos.
    static void Mouse(bool ui)
    {
        if (Input.GetKeyDown(Ajustes.TeclaMouse.Value))
        {
            _soltoPorTecla = !_soltoPorTecla;
            Aviso.Mostrar(_soltoPorTecla ? $"Mouse solto ({Ajustes.TeclaMouse.Value} prende de novo)" : "Mouse preso");
        }
        // Mouse livre (segurando Alt) ou solto por tecla não empurra a camera.
        bool noDuto = DutoFP.Dentro;
        // Any one of these frees the cursor and stops camera look: a HUD over the view, being
        // inside the duct, a window without focus, the release key, or holding right Alt.
        bool livre = ui || noDuto || !Application.isFocused || _soltoPorTecla || Input.GetKey(KeyCode.RightAlt);
        // The mouse axes are probed only once. -1 means not tested yet, 1 means the axes exist,
        // and 0 means the read threw. With 0, looking falls back to right-button drag for the rest
        // of the session.
        if (_eixos < 0)
        {
            try { Input.GetAxisRaw("Mouse X"); Input.GetAxisRaw("Mouse Y"); _eixos = 1; }
            catch { _eixos = 0; }
            Plugin.Registro.LogInfo("[fp] mouse: " + (_eixos == 1 ? "eixos Mouse X/Y (cursor preso)" : "sem eixos: olha segurando o botão direito"));
        }
        float mult = Ajustes.Sensibilidade.Value;
        float inv = Ajustes.InverterY.Value ? -1f : 1f;
        if (_eixos == 1)
        {
            // Dentro do duto o cursor fica livre; fora dele (e sem UI), preso.
            Travar(!livre);
            // Inside the duct the cursor stays free. Holding the right button turns Yaw and tilts
            // Inclinacao, which is kept between 30 and 85.
            if (noDuto && !ui && Input.GetMouseButton(1))
            {
                float bx = 0, by = 0;
                // Dentro do duto, o botão direito gira e inclina a mira.
                try { bx = Input.GetAxisRaw("Mouse X"); by = Input.GetAxisRaw("Mouse Y"); }
                catch { }
                PrimeiraPessoa.Yaw += bx * 2.2f * mult;
                DutoFP.Inclinacao = Mathf.Clamp(DutoFP.Inclinacao - by * 2.2f * mult * inv, 30f, 85f);
            }
            if (!livre)
            {
                float dx = 0, dy = 0;
                try { dx = Input.GetAxisRaw("Mouse X"); dy = Input.GetAxisRaw("Mouse Y"); }
                catch { }
                // While the gesture wheel is open, it takes the mouse motion (scaled ×14) and the
                // camera stays still.
                if (RodaGestos.Aberta)
                {
                    RodaGestos.Mouse(new Vector2(dx, dy) * 14f);
                    return;
                }
                PrimeiraPessoa.Yaw += dx * 2.2f * mult;
                PrimeiraPessoa.Pitch += dy * 2.2f * mult * inv;
                return;
            }
        }
        else
        {
            // fallback: arrastar segurando botão direito
            Travar(false);
            if (!livre && Input.GetMouseButton(1))
            {
                Vector2 p = Input.mousePosition;
                // The first frame of a drag only records the position. Without this, the old
                // _ultimoMouse would make the view jump.
                if (_arrastando)
                {
                    Vector2 d = p - _ultimoMouse;
                    PrimeiraPessoa.Yaw += d.x * 0.25f * mult;
                    PrimeiraPessoa.Pitch += d.y * 0.25f * mult * inv;
                }
                _ultimoMouse = p;
                _arrastando = true;
                return;
            }
            _arrastando = false;
        }
    }

    static void Travar(bool t)
    {
        // The cursor is only changed when the state flips, not every frame.
        if (t == _travado) return;
        _travado = t;
        try { Compat12.TravarCursor(t); Cursor.visible = !t; } catch { }
    }

    /// <summary>
    /// True only while the cursor is locked, not released by the key, and the window has focus.
    /// </summary>
    public static bool MiraLivre => _travado && !_soltoPorTecla && Application.isFocused;

    public static string Resumo() =>
        $"{(Celular ? "toque" : _eixos == 1 ? "mouse" : "mouse-botao-direito")} travado={_travado} andarToque={AndarToque.ToString("0.00")}";

    static int _dedoAndar = -1, _dedoOlhar = -1, _dedoGesto = -1;
    static Vector2 _origemAndar, _posAndar;
    static void Toque(bool ui)
    {
        // Os nossos botões de toque são lidos primeiro.
        BotoesToque.Quadro(ui);
        if (ui)
        {
            // Mexeu no HUD (menu de gestos da ferramenta, por ex): o dedo no
            // analógico recomeça do zero quando fechar.
            _dedoAndar = _dedoOlhar = -1;
            AndarToque = Vector2.zero;
            Analogico.Esconder();
            return;
        }
        // This is the base radius of the stick, 11% of screen height. For example, a 1080 px
        // screen gives 118.8 px.
        float raio = Screen.height * 0.11f;
        // Look sensitivity is normalised to a 1080 px tall screen, with height floored at 320. On
        // a 2160 px screen each pixel of drag turns half as much.
        float mult = Ajustes.SensibilidadeToque.Value
                     * 1080f / Mathf.Max(320f, Screen.height);
        float inv = Ajustes.InverterY.Value ? -1f : 1f;
        int n = Input.touchCount;
        bool vistoA = false, vistoO = false;
        for (int i = 0; i < n; i++)
        {
            Touch t = Input.GetTouch(i);
            int id = t.fingerId;
            Vector2 pos = t.position;
            switch (t.phase)
            {
                case TouchPhase.Began:
                    // Os nossos botões têm prioridade sobre o resto da tela.
                    if (BotoesToque.Tocou(pos, out bool ehGesto))
                    {
                        if (ehGesto) _dedoGesto = id;
                        Diag(pos, "botao nosso"); break;
                    }
                    // Botão do jogo também manda no dedo que o apertou.
                    if (SobreBotao(pos, out string qual))
                    {
                        Diag(pos, "botao do jogo: " + qual);
                        break;
                    }
                    // O controle do Arms tem prioridade aqui também.
                    if (NoControleDoArms(pos)) { Diag(pos, "controle do Arms"); break; }
                    // The left 45% of the screen starts walking and the rest starts looking. Each
                    // role holds only one finger. Extra fingers are only logged.
                    if (pos.x < Screen.width * 0.45f && _dedoAndar < 0)
                    { _dedoAndar = id; _origemAndar = pos; _posAndar = pos; vistoA = true; Diag(pos, "anda"); break; }
                    if (_dedoOlhar < 0 && pos.x >= Screen.width * 0.45f)
                    { _dedoOlhar = id; _ultimoOlhar = pos; vistoO = true; Diag(pos, "olha"); break; }
                    Diag(pos, "sobrou (andar=" + _dedoAndar + " olhar=" + _dedoOlhar + ")");
                    break;
                case TouchPhase.Moved:
                case TouchPhase.Stationary:
                    if (id == _dedoGesto) RodaGestos.Dedo(pos);
                    else if (id == _dedoAndar)
                    {
                        _posAndar = pos; vistoA = true;
                        // Joystick flutuante: a origem segue o dedo quando ele sai do raio.
                        Vector2 dd = _posAndar - _origemAndar;
                        // The stick floats: once the finger passes 1.6× the radius, the origin is
                        // dragged along. With a 118.8 px radius that limit is about 190 px.
                        if (dd.magnitude > raio * 1.6f)
                            _origemAndar = _posAndar - dd.normalized * raio * 1.6f;
                    }
                    else if (id == _dedoOlhar)
                    {
                        Vector2 d = pos - _ultimoOlhar;
                        _ultimoOlhar = pos; vistoO = true;
                        PrimeiraPessoa.Yaw += d.x * 0.16f * mult;
                        PrimeiraPessoa.Pitch += d.y * 0.16f * mult * inv;
                    }
                    break;
                default: // Ended/Canceled
                    // The gesture finger gets its last position before the wheel is released.
                    if (id == _dedoGesto) { RodaGestos.Dedo(pos); RodaGestos.Soltar(); _dedoGesto = -1; }
                    if (id == _dedoAndar) _dedoAndar = -1;
                    if (id == _dedoOlhar) _dedoOlhar = -1;
                    break;
            }
        }
        // Dedo que não apareceu neste quadro perde o posto (eventos de fim
        // podem não chegar e deixariam o id preso).
        if (!vistoA) _dedoAndar = -1;
        if (!vistoO) _dedoOlhar = -1;
        if (_dedoAndar >= 0)
        {
            // Stick value is measured in radii. Above 1 it is normalised to length 1, and below
            // 0.12 it is a dead zone that gives zero. The drawn knob is clamped to one radius.
            Vector2 v = (_posAndar - _origemAndar) / raio;
            AndarToque = v.magnitude > 1f ? v.normalized : (v.magnitude < 0.12f ? Vector2.zero : v);
            // O joystick aparece enquanto se anda, flutuando onde o polegar tocou.
            Analogico.Mostrar(_origemAndar, _origemAndar + Vector2.ClampMagnitude(_posAndar - _origemAndar, raio), raio);
        }
        else { AndarToque = Vector2.zero; Analogico.Esconder(); }
    }

    // === Diagnóstico dos botões: onde bate o toque ===
    // Só os primeiros 30 toques.
    static int _diags;
    static void Diag(Vector2 pos, string o)
    {
        // Only the first 30 classified touches of the session are logged.
        if (_diags >= 30) return;
        _diags++;
        Plugin.Registro.LogInfo($"[fp] toque {_diags} em {pos.ToString("0")} de {Screen.width}x{Screen.height}: {o}");
    }
    static int _camadaUi = -1;

    // Um toque que começa sobre um botão do jogo (colisor pequeno na camada
    // UI) não vira analógico nem olhar. Colisores grandes e os do analógico
    // do jogo ficam de fora.
    static bool SobreBotao(Vector2 tela, out string qual)
    {
        // When the result is false, qual stays empty.
        qual = "";
        try
        {
            if (!DestroyableSingleton<HudManager>.InstanceExists) return false;
            Camera cam = DestroyableSingleton<HudManager>.Instance.UICamera;
            if (cam == null) return false;
            if (_camadaUi < 0) _camadaUi = LayerMask.NameToLayer("UI");
            var hits = Compat12.OverlapPointAll(cam.ScreenToWorldPoint(new Vector3(tela.x, tela.y, 0)),
                                                1 << _camadaUi);
            // This is the world size of the UI camera view. Colliders wider or taller than 35% of
            // it are treated as panels, not buttons.
            float h = cam.orthographicSize * 2f;
            float w = h * Screen.width / Mathf.Max(1, Screen.height);
            foreach (var c in hits)
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                // Parts of the game's own stick never count as buttons.
                if (_joyDoJogo != null && c.transform.IsChildOf(_joyDoJogo.transform)) continue;
                var sz = c.bounds.size;
                if (sz.x > w * 0.35f || sz.y > h * 0.35f) continue;
                qual = c.gameObject.name;
                return true;
            }
        }
        catch { }
        return false;
    }

    // Pontos de toque do controle do Arms: contagem seguida de trincas (x, y, raio).
    static bool NoControleDoArms(Vector2 pos)
    {
        try
        {
            // Expected layout is [count, x, y, r, x, y, r, ...], in the same units as the touch
            // position.
            var vals = AppDomain.CurrentDomain.GetData("belreren.arms.toque") as float[];
            if (vals == null || vals.Length < 1) return false;
            // The count is capped by the array length. For example, a length of 7 allows at most 2
            // circles even if vals[0] is larger.
            int n = Math.Min((int)vals[0], (vals.Length - 1) / 3); // sanidade
            for (int i = 0; i < n; i++)
            {
                float dx = pos.x - vals[1 + i * 3], dy = pos.y - vals[2 + i * 3];
                float r = vals[3 + i * 3];
                if (dx * dx + dy * dy <= r * r) return true;
            }
        }
        catch { }
        return false;
    }
    // O jogo tem um analógico na cena que compete pelo toque quando a gente
    // anda no celular: desliga enquanto a primeira pessoa manda.
    static UnityEngine.MonoBehaviour _joyDoJogo;
    static bool _joyDesligado;
    static Vector2 _ultimoOlhar;

    static void DesligarJoy(UnityEngine.MonoBehaviour j)
    {
        // Native pointers are compared, not wrapper references. If the same stick is already
        // handled, it is only disabled again if something re-enabled it.
        if (_joyDesligado && _joyDoJogo != null && _joyDoJogo.Pointer == j.Pointer)
        {
            if (j.enabled) j.enabled = false;
            return;
        }
        _joyDoJogo = j; _joyDesligado = true;
        j.enabled = false;
        try { j.TryCast<VirtualJoystick>()?.ToggleVisuals(false); } catch { }
        try { j.TryCast<ScreenJoystick>()?.ToggleVisuals(false); } catch { }
        // The log and visual hiding run only once per stick.
        Plugin.Registro.LogInfo($"[fp] analógico do jogo desligado enquanto a primeira pessoa está ligada ({j.GetIl2CppType().Name})");
    }

    // Devolve o cursor e o analógico do jogo ao estado normal.
    public static void Soltar()
    {
        Travar(false);
        _dedoAndar = _dedoOlhar = -1;
        AndarToque = Vector2.zero;
        Analogico.Esconder();
        // DeltaL is zeroed first so a stale push does not keep moving the player after control is
        // returned.
        if (_joyDesligado && _joyDoJogo != null)
        {
            try
            {
                var vj = _joyDoJogo.TryCast<VirtualJoystick>();
                if (vj != null) { vj.DeltaL = Vector2.zero; vj.ToggleVisuals(true); }
                var sj = _joyDoJogo.TryCast<ScreenJoystick>();
                if (sj != null) { sj.DeltaL = Vector2.zero; sj.ToggleVisuals(true); }
                _joyDoJogo.enabled = true;
            }
            catch { }
        }
        _joyDesligado = false;
        _joyDoJogo = null;
    }

    static void Andar(bool ui)
    {
        if (!DestroyableSingleton<HudManager>.InstanceExists) return;
        var joy = DestroyableSingleton<HudManager>.Instance.joystick;
        if (joy == null) return;
        var k = joy.TryCast<KeyboardJoystick>();
        // On PC the keyboard vector is recorded before any override. Corpo.Del, then DelDeslize,
        // replace it unrotated. Near-zero input is left unrotated.
        if (k != null && !Celular)
        {
            var del = k.del;
            if (TesteAndar.HasValue) del = TesteAndar.Value;
            UltimaEntrada = ui ? Vector2.zero : del;
            if (Corpo.Del.HasValue && !ui) { k.del = Corpo.Del.Value; return; }
            if (Acoes.DelDeslize.HasValue && !ui) { k.del = Acoes.DelDeslize.Value; return; }
            if (del.sqrMagnitude > 1e-6f)
                k.del = PrimeiraPessoa.Girar(del) * Acoes.MultAndar;
            return;
        }
        if (!Celular) return;
        // A test direction takes priority over the touch stick.
        Vector2 direcao = ui ? Vector2.zero : (TesteAndar ?? AndarToque);
        Vector2 via = direcao.sqrMagnitude > 1e-6f ? PrimeiraPessoa.Girar(direcao) * Acoes.MultAndar : Vector2.zero;
        if (Acoes.DelDeslize.HasValue && !ui) via = Acoes.DelDeslize.Value;
        // Preferência: empurrar pelo analógico da cena (VirtualJoystick ou
        // ScreenJoystick); sem eles, pelo teclado.
        var vj = joy.TryCast<VirtualJoystick>();
        // Order is VirtualJoystick, then ScreenJoystick, then the keyboard joystick.
        if (vj != null) { DesligarJoy(vj); vj.DeltaL = via; return; }
        var sj = joy.TryCast<ScreenJoystick>();
        if (sj != null) { DesligarJoy(sj); sj.DeltaL = via; return; }
        if (k != null) k.del = via;
    }
}
