/*
 * Builds the add-on's extra round buttons and refreshes them each time Garantir runs. Criar clones
 * the HUD's kill button, removes its ActionButton and extra artwork, and wires its click to an
 * action. Garantir then works out, from other components' state, each button's icon, position,
 * visibility and tint. The buttons are cached per HUD, identified by its native pointer, so a new
 * HUD causes them to be rebuilt. LugarLivre places buttons by collecting every visible button
 * position and stepping through a grid until it finds an empty cell. Icons are 128x128 sprites
 * drawn per pixel with four samples each, cached in static fields and sized through _ppu.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RaldeVel.Nucleo;

namespace RaldeVel.Jogo;

/// Os botões das armas. A faca e o agarrar APARECEM de verdade na tela de jogo: eu copio o botão
/// de matar do jogo, tiro os desenhos e pinto o meu, e no clique chamo a ação de cada arma.
internal static class Botoes
{
    /// <summary>
    /// Frame number of the last accepted click. It is shared by every button, so only one action
    /// can run per frame across all of them.
    /// </summary>
    static int _ultimoClique = -1;
    /// <summary>
    /// Null until Criar builds them, and set back to null when the HUD changes.
    /// </summary>
    static Botao _faca, _agarrar, _sair, _porao, _gigante, _porta, _camera;

    /// <summary>
    /// Holds one cloned button: its GameObject, the kill button's own graphic reused as the icon
    /// surface, the label and cooldown texts, and the scale worked out at creation.
    /// </summary>
    sealed class Botao
    {
        public GameObject Go;
        public SpriteRenderer G;
        public TextMeshPro Rotulo, Tempo;
        /// <summary>
        /// Local scale relative to the HUD, from Criar. Garantir reapplies it on later calls to
        /// every button except the grab button.
        /// </summary>
        public Vector3 Escala;
    }
    /// Último aviso de diagnóstico (o que falhou, quando dá).
    public static string Ultimo = "";

    /// Quantos desenhos da cópia do botão foram tirados.
    public static int DesenhosTirados;

    /// <summary>
    /// Native pointer of the HUD the current buttons belong to. Comparing pointers is how a new HUD
    /// instance is detected.
    /// </summary>
    static nint _hud;

    /// <summary>
    /// Safe to call repeatedly. It creates any missing buttons, then sets icons, positions,
    /// visibility and tints. The vent branch returns early, so the rest of the layout only runs
    /// outside a vent.
    /// </summary>
    public static void Garantir()
    {
        // With no HUD it does nothing, and buttons created earlier stay as they are.
        if (!HudManager.InstanceExists || HudManager.Instance == null) return;
        var hud = HudManager.Instance;
        var nova = hud.Pointer != _hud;
        _hud = hud.Pointer;
        // HUD novo (outra partida): os botões antigos foram destruídos junto com o HUD de antes
        if (nova) _faca = _agarrar = _sair = _porao = _gigante = _porta = _camera = null;
        // A missing button is created hidden; an existing one gets its saved scale restored.
        if (_faca == null) _faca = Criar(hud, "arms_faca", Faca.Alternar);
        else _faca.Go.transform.localScale = _faca.Escala;
        if (_agarrar == null) _agarrar = Criar(hud, "arms_agarrar", AlternarAgarrar);
        // a escala guardada é do botão do impostor (maior); o de voltar leva a do botão comum
        if (_sair == null) _sair = Criar(hud, "arms_sair", Dutos.SairTripulante);
        else _sair.Go.transform.localScale = _sair.Escala;
        if (_porao == null) _porao = Criar(hud, "arms_porao", Porao.CairDoDuto);
        else _porao.Go.transform.localScale = _porao.Escala;
        if (_gigante == null) _gigante = Criar(hud, "arms_gigante", Gigante.Soltar);
        else _gigante.Go.transform.localScale = _gigante.Escala;
        if (_porta == null) _porta = Criar(hud, "arms_porta", Gigante.Trancar);
        else _porta.Go.transform.localScale = _porta.Escala;
        if (_camera == null) _camera = Criar(hud, "arms_camera", CameraDoParasita.Alternar);
        else _camera.Go.transform.localScale = _camera.Escala;
        // Chooses between the two layouts below: inside a vent or outside.
        var dentroDoDuto = PlayerControl.LocalPlayer != null && PlayerControl.LocalPlayer.inVent;
        // The knife icon is cached, so assigning it on every call only redraws it the first time.
        _faca.Go.GetComponentInChildren<SpriteRenderer>(true).sprite = IconeFaca();
        // The size is tied to _ppu, which Criar sets from the width of the kill button's sprite.
        _faca.G.gameObject.transform.localScale = new Vector3(1.35f, 1.35f, 1f);
        // A faca não é arremessada: ela fica "cheia" quando a recarga da kill (a mesma do MATAR) acabou.
        var cheia = PlayerControl.LocalPlayer == null || PlayerControl.LocalPlayer.killTimer <= 0f;
        // With no local player, both role checks come out false.
        var imp = PlayerControl.LocalPlayer != null
            && PlayerControl.LocalPlayer.Data.Role.TeamType == RoleTeamTypes.Impostor;
        var engenheiro = PlayerControl.LocalPlayer != null
            && PlayerControl.LocalPlayer.Data.Role.Role == RoleTypes.Engineer;
        // The hand is drawn closed when a hand of the local player holds something.
        var fechada = AgarrarAlvo.Segurando(Bracos.Local);
        // The glowing hand is drawn only when it is not also closed; IconeMao ignores the glow
        // when closed.
        var acesa = AgarrarAlvo.Atual.T != AgarrarAlvo.Tipo.Nada;
        _agarrar.G.sprite = IconeMao(fechada, acesa);
        _agarrar.G.gameObject.transform.localScale = new Vector3(1.05f, 1.05f, 1f);
        // a faca fica sobre o matar; a mão, num lugar livre perto do que cada papel usa
        _faca.Go.transform.position = hud.KillButton.transform.position;
        // Without the mobile HUD, or with the left-handed setting on, the anchor depends on vent
        // state and role. In a vent, impostors anchor above the kill button and others above Use.
        // Outside, impostors anchor on the vent button and others above Report. The anchor itself
        // is tried first, and the vent or engineer ability button is reserved. Otherwise the
        // button goes to a fixed point near the movement control.
        _agarrar.Go.transform.position = !HudCelular.Ligado || Ajustes.Canhoto.Value
            ? LugarLivre(hud, dentroDoDuto ? (imp ? Acima(hud.KillButton) : AcimaDoUsar(hud))
                : (imp ? hud.ImpostorVentButton.transform.position : AcimaDoDenunciar(hud)),
                _agarrar, true, imp ? (ActionButton)hud.ImpostorVentButton : (engenheiro ? hud.AbilityButton : null))
            : NoLadoDeAndar(hud);
        // Always one step above the vent button, whether or not it is shown.
        _sair.Go.transform.position = Acima(hud.ImpostorVentButton);
        if (dentroDoDuto)
        {
            // dentro do duto: a faca e o porão (nos impostores) e o "sair do duto"
            Esconder(hud.UseButton, true);
            Esconder(hud.ReportButton, true);
            _faca.Go.SetActive(imp);
            _porao.Go.SetActive(imp);
            _sair.Go.SetActive(true);
            _agarrar.Go.SetActive(engenheiro);
            _camera.Go.SetActive(false);
            _gigante.Go.SetActive(imp);
            _porta.Go.SetActive(imp);
            if (imp)
            {
                // While the knife is away, its icon drops to 35% opacity.
                _faca.G.color = cheia ? Color.white : new Color(1f, 1f, 1f, 0.35f);
            }
            // Returning here skips the outside layout, so the cellar, giant, door and camera
            // buttons keep their last positions and tints.
            return;
        }
        // fora do duto, o usar e o denunciar voltam ao tamanho guardado
        Esconder(hud.UseButton, false);
        Esconder(hud.ReportButton, false);
        // Shown to impostors one step above Report. It is grey once the basement is
        // closed.
        _porao.Go.SetActive(imp);
        _porao.Go.transform.position = AcimaDoDenunciar(hud);
        _porao.G.color = Porao.Fechado ? new Color(0.45f, 0.45f, 0.45f, 1f) : Color.white;
        // Shown only while the local player is stuck in a vent hole.
        _sair.Go.SetActive(Presos.EstaPreso(Bracos.Local));
        _faca.Go.SetActive(imp);
        if (imp)
        {
            // enquanto a faca voa, ela fica apagada
            _faca.G.color = cheia ? Color.white : new Color(1f, 1f, 1f, 0.35f);
        }
        // Hidden from impostors unless the player is also an engineer.
        _agarrar.Go.SetActive(!imp || engenheiro);
        _gigante.Go.SetActive(imp);
        // Placed in the first free spot around the sabotage button. It is gold while the giant can
        // be released, and dark blue otherwise.
        _gigante.Go.transform.position = LugarLivre(hud, hud.SabotageButton.transform.position, _gigante);
        _gigante.G.color = Gigante.PodeSoltar()
            ? new Color(1f, 0.78f, 0.2f, 1f)
            : new Color(0.3f, 0.34f, 0.55f, 1f);
        _porta.Go.SetActive(imp);
        // perto do "Usar", num lugar livre
        _porta.Go.transform.position = LugarLivre(hud, hud.UseButton.transform.position, _porta);
        // Dimmed to grey while no door is near enough to lock or unlock.
        _porta.G.color = !Gigante.PortaPerto()
            ? new Color(0.4f, 0.45f, 0.55f, 1f)
            : new Color(0.2f, 0.55f, 0.95f, 1f);
        _camera.Go.SetActive(imp);
        // Anchored 1.25 units below the settings button, or on Use when there is no settings
        // button. It is red while the parasite camera view is on.
        _camera.Go.transform.position = LugarLivre(hud, hud.SettingsButton != null
            ? hud.SettingsButton.transform.position + new Vector3(0f, -1.25f, 0f)
            : hud.UseButton.transform.position, _camera);
        _camera.G.color = CameraDoParasita.Vendo ? new Color(1f, 0.25f, 0.25f, 1f) : new Color(0.42f, 0.44f, 0.5f, 1f);
    }

    /// Esconde o botão do jogo encolhendo-o (nunca desativa: aí o jogo quebra, principalmente na
    /// ventilação). A escala original fica guardada para devolver depois.
    static readonly Dictionary<nint, Vector3> _escalaOrig = new();

    /// <summary>
    /// Hiding records the original scale only the first time and only if it is not zero, so hiding
    /// twice never records zero as the original. Showing restores and forgets the scale only if one
    /// was recorded. A null button is ignored.
    /// </summary>
    static void Esconder(ActionButton b, bool esconde)
    {
        if (b == null) return;
        var t = b.transform;
        var chave = b.Pointer;
        if (esconde)
        {
            var e = t.localScale;
            if (!_escalaOrig.ContainsKey(chave) && e.x != 0f) _escalaOrig[chave] = e;
            // a escala já zerada: não piscar
            if (e.x != 0f || e.y != 0f) t.localScale = Vector3.zero;
        }
        else if (_escalaOrig.TryGetValue(chave, out var orig))
        {
            t.localScale = orig;
            _escalaOrig.Remove(chave);
        }
    }

    /// Um passo acima de onde o botão de denunciar está de verdade.
    static Vector3 AcimaDoDenunciar(HudManager hud)
    {
        // Step = 1.12 times the Report graphic's rendered height, or 1.1 units if the graphic is
        // missing or throws. Example: a height of 1.0 gives a point 1.12 units above Report.
        var denunciar = hud.ReportButton;
        var w = 1.1f;
        try { if (denunciar.graphic != null) w = denunciar.graphic.bounds.size.y * 1.12f; }
        catch { }
        var p = denunciar.transform.position;
        p.y += w;
        return p;
    }

    /// <summary>
    /// Moves the given button's position up by one step. The step is based on the Use button, not
    /// the given button. Example: a Use height of 1.0 gives 1.22 units; a height of 0.1 or less
    /// keeps 1.1.
    /// </summary>
    static Vector3 Acima(ActionButton b)
    {
        // o passo sai da altura do botão de usar; sem ela, mantém a altura fixa
        var h = 1.1f;
        try
        {
            var usar = DestroyableSingleton<HudManager>.Instance.UseButton;
            if (usar != null && usar.graphic != null)
            {
                var hh = usar.graphic.bounds.size.y;
                if (hh > 0.1f) h = hh * 1.22f;
            }
        }
        catch { }
        var p = b.transform.position;
        p.y += h;
        return p;
    }

    /// O ícone do supergigante: uma silhueta roxa com gavetas abertas e uma marca amarela.
    static Sprite IconeGigante()
    {
        // Each icon is drawn once and then returned from its static field. Sample coordinates run
        // from 0 to 128, with y growing upward from the texture's bottom row.
        if (_icGigante != null) return _icGigante;
        _icGigante = Desenhar((x, y) =>
        {
            Color32 o = default;
            // Normalised ellipse centred at (64,70): q up to 1 is inside, and the band from 1 to
            // 1.18 becomes a black outline.
            var (dx, dy) = ((x - 64f) / 46f, (y - 70f) / 40f);
            var q = dx * dx + dy * dy;
            // gavetas abertas na frente: faixas inclinadas
            var gaveta = false;
            for (var i = 0; i < 4; i++)
            {
                // Four stripe centres 20 pixels apart, swaying sideways with y. The stripes are
                // drawn even outside the ellipse.
                var gx = 34f + i * 20f + (float)Math.Sin(y * 0.2f + i) * 5f;
                if (y < 50f && y > 8f && Math.Abs(x - gx) < 4f + y * 0.06f) gaveta = true;
            }
            if (q > 1.18f && !gaveta) return o; // fora da silhueta
            // Alpha is set but the colour is still zero, so this pixel comes out opaque black.
            o.a = 255;
            if (q > 1f && !gaveta) return o;    // a borda da silhueta
            // a marca amarela, com um risco escuro no meio
            var (qx, qy) = ((x - 70f) / 20f, (y - 76f) / 14f);
            if (qx * qx + qy * qy < 1f)
            {
                if (Math.Abs(x - 70f) < 3f) { o.r = 20; o.g = 10; o.b = 10; }
                else { o.r = 255; o.g = 214; o.b = 60; }
                return o;
            }
            o.r = 130; o.g = 52; o.b = 150; // roxo escuro
            return o;
        });
        return _icGigante;
    }

    /// O ícone da porta: um quadro com moldura e uma chave dourada na frente.
    static Sprite IconePorta()
    {
        if (_icPorta != null) return _icPorta;
        _icPorta = Desenhar((x, y) =>
        {
            Color32 o = default;
            // The door rectangle has a 6-pixel black frame and a 4-pixel black gap at x=64. The
            // key is tested first, so it covers the door.
            var lado = x > 30f && x < 98f && y > 14f && y < 114f;
            var borda = lado && (x < 36f || x > 92f || y < 20f || y > 108f);
            var vao = lado && Math.Abs(x - 64f) < 2f; // a fresta entre as duas folhas
            var (dx, dy) = (x - 64f, y - 58f);
            // chave dourada: o corpo e o aro
            var corpo = Math.Abs(dx) < 16f && dy > -18f && dy < 6f;
            // Ring of radius 10 and thickness 6 around (64,64), kept only above the key body.
            var cabeca = dy >= 6f && dy < 22f && Math.Abs(Math.Sqrt(dx * dx + (dy - 6f) * (dy - 6f)) - 10f) < 3f;
            if (corpo || cabeca)
            {
                o.a = 255; o.r = 255; o.g = 205; o.b = 40;
                // Dark slot down the middle of the key body.
                if (Math.Abs(dx) < 3f && dy < -2f && dy > -12f) { o.r = 40; o.g = 30; o.b = 10; }
                return o;
            }
            if (!lado) return o;
            o.a = 255;
            if (borda || vao) return o;
            o.r = 150; o.g = 160; o.b = 175;
            return o;
        });
        return _icPorta;
    }

    /// O ícone da câmera: um retângulo com uma lente do lado, um visor e um botão vermelho de
    /// clique.
    static Sprite IconeCamera()
    {
        if (_icCamera != null) return _icCamera;
        _icCamera = Desenhar((x, y) =>
        {
            Color32 o = default;
            // The lens is a circle of radius 30 at (86,64), tested first so it covers the body.
            // Beyond radius 24 it is drawn as the dark rim.
            var (dx, dy) = (x - 86f, y - 64f);
            var r2 = dx * dx + dy * dy;
            var corpo = x > 22f && x < 82f && y > 38f && y < 92f;
            var lente = r2 < 900f;
            var visor = x > 6f && x <= 22f && y > 50f && y < 84f;
            if (!corpo && !lente && !visor) return o;
            o.a = 255;
            if (lente)
            {
                if (r2 > 576f) { o.r = 30; o.g = 30; o.b = 36; return o; } // o aro de metal
                var (tx, ty) = (x - 78f, y - 74f);
                if (tx * tx + ty * ty < 60f) { o.r = 230; o.g = 240; o.b = 255; return o; } // o reflexo da lente
                o.r = 60; o.g = 95; o.b = 140;
                return o;
            }
            if (visor) { o.r = 150; o.g = 195; o.b = 225; return o; }
            var (cx, cy) = (x - 34f, y - 80f);
            if (cx * cx + cy * cy < 36f) { o.r = 255; o.g = 45; o.b = 45; return o; } // o botão de clicar
            o.r = 70; o.g = 72; o.b = 82;
            return o;
        });
        return _icCamera;
    }

    /// A seta de descer: uma haste com um triângulo de ponta para baixo, verde.
    static Sprite IconeDescer()
    {
        if (_icDescer != null) return _icDescer;
        _icDescer = Desenhar((x, y0) =>
        {
            // Flipping y turns the same arrow shape used by IconeSair so that it points down.
            var y = 127f - y0;
            // ponta para baixo: um triângulo que estreita até a ponta
            var dentro = Math.Max(Math.Abs(x - 64f) - 13f, Math.Abs(y - 44f) - 28f);
            var topo = y - 66f;
            // The triangle is 38 wide at its base (topo 0, y=66) and narrows to nothing at topo 46
            // (y=112).
            var larg = 38f * (1f - topo / 46f);
            var ponta = topo < 0f || topo > 46f ? 999f : Math.Abs(x - 64f) - larg;
            if (topo < 0f) ponta = Math.Max(ponta, -topo);
            var sd = Math.Min(dentro, ponta);
            Color32 o = default;
            if (sd > 6f) return o;
            o.a = 255;
            if (sd > 0f) return o;
            o.r = 150; o.g = 235; o.b = 110;
            return o;
        });
        return _icDescer;
    }

    /// Um ponto fixo no lado esquerdo da tela, perto do controle de andar.
    static Vector3 NoLadoDeAndar(HudManager hud)
    {
        // Converts viewport point (0.085, 0.40) through the UI camera, keeping the Use button's
        // depth. Without a camera, or on error, it returns the Use button's position.
        var p = hud.UseButton.transform.position;
        try
        {
            var cam = hud.UICamera;
            if (cam != null)
            {
                var v = cam.ViewportToWorldPoint(new Vector3(0.085f, 0.40f, 0f));
                v.z = p.z;
                return v;
            }
        }
        catch { }
        return p;
    }

    /// <summary>
    /// Last scan of the HUD's buttons, reused between refreshes.
    /// </summary>
    static ActionButton[] _extras = Array.Empty<ActionButton>();
    /// <summary>
    /// Reused by every LugarLivre call and cleared at the start of each one.
    /// </summary>
    static readonly List<Vector3> _ocupados = new();

    // A procura dos extras dos outros mods varre o HUD todo. Olha no máximo uma vez por segundo
    // (ou quando o HUD muda).
    static float _proxExtras;
    static nint _extrasDe;

    /// <summary>
    /// Rescans only when the HUD pointer changed or a second of unscaled time has passed. Only
    /// active children are collected, and a failed scan leaves the list empty.
    /// </summary>
    static ActionButton[] Extras(HudManager hud)
    {
        if (hud.Pointer == _extrasDe && Time.unscaledTime < _proxExtras) return _extras;
        _extrasDe = hud.Pointer;
        _proxExtras = Time.unscaledTime + 1f;
        try
        {
            var lista = new List<ActionButton>();
            var todos = hud.GetComponentsInChildren<ActionButton>(false);
            if (todos != null) foreach (var x in todos) if (x != null) lista.Add(x);
            _extras = lista.ToArray();
        }
        catch { _extras = Array.Empty<ActionButton>(); }
        return _extras;
    }

    /// O primeiro lugar desocupado: a âncora, depois os degraus ao redor. Só conta o que está
    /// na tela.
    static Vector3 LugarLivre(HudManager hud, Vector3 ancora, Botao eu, bool noLugar = false, ActionButton reservado = null)
    {
        // Grid step w = 1.15 times the Use graphic's height, or 1.1 if it is missing or too small.
        float w;
        try { w = hud.UseButton.graphic != null && hud.UseButton.graphic.bounds.size.y > 0.1f ? hud.UseButton.graphic.bounds.size.y * 1.15f : 1.1f; }
        catch { w = 1.1f; }
        _ocupados.Clear();
        try
        {
            // Counts a button only when it is active and not shrunk to near zero, so buttons
            // hidden by Esconder never block a spot.
            void Junta(Component r)
            {
                try { if (r != null && r.gameObject.activeInHierarchy
                        && Math.Abs(r.transform.lossyScale.x) >= 0.01f) _ocupados.Add(r.transform.position); }
                catch { }
            }
            Junta(hud.UseButton);
            Junta(hud.ReportButton);
            Junta(hud.KillButton);
            Junta(hud.SabotageButton);
            Junta(hud.ImpostorVentButton);
            Junta(hud.AbilityButton);
            Junta(hud.SecondaryAbilityButton);
            Junta(hud.PetButton);
            Junta(hud.AdminButton);
            // só contam os botões visíveis dos outros mods; os meus entram logo abaixo
            foreach (var x in Extras(hud))
                if (x != null && !x.gameObject.name.StartsWith("RaldeVel_")) Junta(x);
        }
        catch { }
        // The reserved button counts as taken while it is active, even if it is shrunk.
        try { if (reservado != null && reservado.gameObject.activeInHierarchy) _ocupados.Add(reservado.transform.position); }
        catch { }
        // os meus entram na conta também: um pode chegar antes do outro e os dois empilharem
        foreach (var o in new[] { _faca, _agarrar, _porao, _sair, _gigante, _porta })
            if (o != null && o != eu && o.Go != null && o.Go.activeInHierarchy) _ocupados.Add(o.Go.transform.position);
        // Offsets in units of w, tried in this order: upward first, then to the left.
        var passos = new[] { (0f, 1f), (-1f, 1f), (0f, 2f), (-1f, 2f), (-2f, 1f), (-2f, 2f), (-2f, 0f), (-1f, 0f), (-3f, 1f), (-3f, 0f) };
        // With noLugar the anchor itself (index -1) is tried before the grid.
        for (var i = noLugar ? -1 : 0; i < passos.Length; i++)
        {
            var p = i < 0 ? ancora : ancora + new Vector3(passos[i].Item1 * w, passos[i].Item2 * w, 0f);
            var livre = true;
            foreach (var o in _ocupados)
                if (Math.Abs(o.x - p.x) < w * 0.8f && Math.Abs(o.y - p.y) < w * 0.8f) { livre = false; break; }
            if (livre) return p;
        }
        // If every candidate is taken, it falls back to one step above the anchor even if that
        // spot is occupied.
        return ancora + new Vector3(0f, w, 0f);
    }

    /// Um passo acima do botão de usar.
    static Vector3 AcimaDoUsar(HudManager hud)
    {
        // Same as AcimaDoDenunciar, measured from the Use button.
        var usar = hud.UseButton;
        var w = 1.1f;
        try { if (usar.graphic != null) w = usar.graphic.bounds.size.y * 1.12f; }
        catch { }
        var p = usar.transform.position;
        p.y += w;
        return p;
    }

    /// <summary>
    /// The clone is parented to the HUD, so it is destroyed along with it. The name prefix lets
    /// LugarLivre recognise these clones.
    /// </summary>
    static Botao Criar(HudManager hud, string rotulo, Action acao)
    {
        var kill = hud.KillButton;
        // Instantiating makes a new object each time. Garantir only calls this when its field is
        // null, so buttons are not duplicated.
        var go = UnityEngine.Object.Instantiate(kill.gameObject, hud.transform);
        go.name = "RaldeVel_" + rotulo;

        var botao = new Botao { Go = go };
        // The graphic and text references are taken before the ActionButton is destroyed, so the
        // clone's visuals stay while the game's button logic is removed.
        var ab = go.GetComponent<ActionButton>();
        if (ab != null)
        {
            botao.G = ab.graphic;           // o gráfico original do matar: borda e escurecimento dele
            botao.Rotulo = ab.buttonLabelText;
            botao.Tempo = ab.cooldownTimerText;
            UnityEngine.Object.DestroyImmediate(ab);
        }
        // tira os tradutores de texto e o ajuste de posição da cópia; o indicador de tecla fica
        // desligado
        foreach (var t in go.GetComponentsInChildren<Component>(true))
        {
            if (t == null) continue;
            // Components are matched by their Il2Cpp type name.
            var nt = t.GetIl2CppType().Name;
            if (nt.Contains("TextTranslator") || nt == "AspectPosition")
                UnityEngine.Object.DestroyImmediate(t);
            else if (nt == "ActionMapGlyphDisplay")
                t.gameObject.SetActive(false);
        }
        // os outros desenhos da cópia saem: o que está na raiz ou tem o meu desenho ou texto
        // embaixo só deixa de aparecer; o resto é desligado
        try
        {
            var meus = new List<Transform>();
            if (botao.G != null) meus.Add(botao.G.transform);
            if (botao.Rotulo != null) meus.Add(botao.Rotulo.transform);
            if (botao.Tempo != null) meus.Add(botao.Tempo.transform);
            // Every other sprite renderer is removed from view. If it sits on the root, or above a
            // kept part, only the renderer is disabled, because deactivating its object would also
            // hide the kept children. Otherwise its object is deactivated.
            foreach (var sr in go.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sr == null) continue;
                // The kept graphic is matched by native pointer.
                if (botao.G != null && sr.Pointer == botao.G.Pointer) continue;
                var p = sr.transform;
                var segura = p == go.transform;
                foreach (var m in meus)
                    if (m != null && m.IsChildOf(p)) { segura = true; break; }
                if (segura) sr.enabled = false;
                else sr.gameObject.SetActive(false);
                DesenhosTirados++;
            }
        }
        catch (Exception e) { Ultimo = "limpar a cópia: " + e.Message; }

        var pb = go.GetComponent<PassiveButton>();
        if (pb != null)
        {
            // Fresh events replace the kill button's click and hover handlers. The click is
            // ignored if another button already fired this frame, and any exception from the
            // action is stored in Ultimo with the button's label.
            pb.OnClick = new Button.ButtonClickedEvent();
            pb.OnClick.AddListener((Action)(() =>
            {
                if (_ultimoClique == Time.frameCount) return;
                _ultimoClique = Time.frameCount;
                try { acao(); } catch (Exception e) { Ultimo = rotulo + ": " + e.Message; }
            }));
            pb.OnMouseOver = new UnityEvent();
            pb.OnMouseOut = new UnityEvent();
        }

        // a escala sai do próprio botão do matar dividida pela do HUD; com o matar escondido,
        // vale a escala guardada dele
        var escala = kill.transform.lossyScale;
        var hudS = hud.transform.lossyScale;
        if (escala.x == 0 && _escalaOrig.TryGetValue(kill.Pointer, out var orig))
            escala = Vector3.Scale(orig, kill.transform.parent != null ? kill.transform.parent.lossyScale : Vector3.one);
        botao.Escala = new Vector3(escala.x / (hudS.x != 0 ? hudS.x : 1f), escala.y / (hudS.y != 0 ? hudS.y : 1f), 1f);

        // os ícones saem em pixels da textura deles; o botão do matar é maior que isso, então o
        // desenho redimensiona até ficar do mesmo tamanho dos colegas
        try { if (botao.G != null && botao.G.sprite != null) _ppu = 128f / Mathf.Max(0.01f, botao.G.sprite.bounds.size.x); }
        catch { }
        if (botao.Rotulo != null) botao.Rotulo.text = rotulo;
        // sem o tempo de espera
        if (botao.Tempo != null) botao.Tempo.text = "";
        // começa escondido; quem mostra é quem arruma os botões
        go.SetActive(false);
        Ultimo = "botão " + rotulo + " criado";
        return botao;
    }

    /// O objeto do botão pela chave, só quando ele está na tela.
    internal static GameObject ObjetoDe(string chave)
    {
        // Only these three keys resolve; any other key returns null.
        var b = chave == "arms_faca" ? _faca : chave == "arms_agarrar" ? _agarrar : chave == "arms_porao" ? _porao : null;
        if (b == null || b.Go == null || !b.Go.activeInHierarchy) return null;
        return b.Go;
    }

    /// Alguém tocou na tela: os meus botões tomam o toque antes do mapa. Responde se o toque cai
    /// num deles.
    internal static bool TocaEmBotao(UnityEngine.Camera cam, float x, float y)
    {
        // The hit radius in pixels is the larger of 40 and 8.5% of screen height. Example: 1080
        // pixels gives 91.8. Only these four buttons are tested.
        if (cam == null) return false;
        var r = UnityEngine.Mathf.Max(40f, Screen.height * 0.085f);
        foreach (var o in new[] { _faca, _agarrar, _porao, _sair })
        {
            if (o == null || o.Go == null || !o.Go.activeInHierarchy) continue;
            var sp = cam.WorldToScreenPoint(o.Go.transform.position);
            var dx = sp.x - x; var dy = sp.y - y;
            if (dx * dx + dy * dy < r * r) return true;
        }
        return false;
    }

    /// A posição e o tamanho na tela dos meus botões, para quem desenha um círculo em volta deles.
    internal static void CirculosNaTela(List<(V2 centro, float raio)> lista)
    {
        // Returns without adding anything when there is no HUD or UI camera.
        var hudAtual = HudManager.InstanceExists ? HudManager.Instance : null;
        var cam = hudAtual != null ? hudAtual.UICamera : null;
        if (cam == null) return;
        foreach (var b in new[] { _agarrar, _faca, _porao, _sair, _gigante, _porta, _camera })
        {
            try
            {
                if (b == null || b.Go == null || !b.Go.activeInHierarchy) continue;
                var tela = cam.WorldToScreenPoint(b.Go.transform.position);
                var raio = Screen.height * 0.07f;
                if (b.G != null)
                {
                    var bounds = b.G.bounds;
                    // The radius is the larger half-extent of the graphic, projected to the
                    // screen, times 1.15, with a minimum of 8. Without a graphic it uses 7% of
                    // screen height and the object's position. A button that throws is skipped.
                    var lado = cam.WorldToScreenPoint(bounds.center + new Vector3(Math.Max(bounds.extents.x, bounds.extents.y), 0, 0));
                    var centro = cam.WorldToScreenPoint(bounds.center);
                    raio = Math.Max(8f, Math.Abs(lado.x - centro.x) * 1.15f);
                    tela = centro;
                }
                lista.Add((new V2(tela.x, tela.y), raio));
            }
            catch { }
        }
    }

    /// A mão: aperta o agarrar e guarda o aviso dele.
    internal static void AlternarAgarrar() { AgarrarAlvo.Apertar(); Ultimo = AgarrarAlvo.Ultimo; }

    // pixels por unidade dos ícones, acertado pelo tamanho do botão do matar
    static float _ppu = 100f;

    /// <summary>
    /// Returns the colour for one sample point in pixel coordinates from 0 to 128.
    /// </summary>
    delegate Color32 Pintor(float x, float y);

    /// Monta um desenho 128x128 a partir de um cálculo por pixel.
    static Sprite Desenhar(Pintor f)
    {
        // The texture has no mipmaps and clamps at its edges. It is hidden and kept out of scene
        // saving.
        var t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
        var px = new Il2CppStructArray<Color32>(128 * 128);
        for (var y = 0; y < 128; y++)
            for (var x = 0; x < 128; x++)
            {
                // 4 amostras por pixel, para suavizar as bordas
                int rr = 0, gg = 0, bb = 0, aa = 0;
                for (var j = 0; j < 4; j++)
                {
                    // Four samples at offsets 0.25 and 0.75 in each axis. Colour is averaged
                    // weighted by alpha, and alpha by plain mean. Example: two opaque white
                    // samples and two transparent ones give RGB 255 and alpha 127.
                    var c = f(x + (j % 2 + 0.5f) / 2f, y + (j / 2 + 0.5f) / 2f);
                    rr += c.r * c.a; gg += c.g * c.a; bb += c.b * c.a; aa += c.a;
                }
                var o = new Color32();
                if (aa > 0) { o.r = (byte)(rr / aa); o.g = (byte)(gg / aa); o.b = (byte)(bb / aa); }
                o.a = (byte)(aa / 4);
                // Rows are stored from the bottom up, at index y*128+x.
                px[y * 128 + x] = o;
            }
        t.SetPixels32(px);
        // The second argument makes the texture no longer readable from script once it is
        // uploaded.
        t.Apply(false, true);
        // Pivot at the centre, using whatever _ppu is at draw time.
        var s = Sprite.Create(t, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), _ppu);
        s.hideFlags = HideFlags.HideAndDontSave;
        return s;
    }

    static Sprite _icSair;

    /// O ícone de sair: uma haste com um triângulo de ponta para cima, branco.
    static Sprite IconeSair()
    {
        // Same arrow as IconeDescer without the flip, so it points up, in white.
        if (_icSair != null) return _icSair;
        _icSair = Desenhar((x, y) =>
        {
            // ponta para cima: um triângulo que estreita até a ponta
            var dentro = Math.Max(Math.Abs(x - 64f) - 13f, Math.Abs(y - 44f) - 28f);
            var topo = y - 66f;
            var larg = 38f * (1f - topo / 46f);
            var ponta = topo < 0f || topo > 46f ? 999f : Math.Abs(x - 64f) - larg;
            if (topo < 0f) ponta = Math.Max(ponta, -topo);
            var sd = Math.Min(dentro, ponta);
            Color32 o = default;
            if (sd > 6f) return o;
            o.a = 255;
            if (sd > 0f) return o;
            o.r = 246; o.g = 248; o.b = 252;
            return o;
        });
        return _icSair;
    }

    static Sprite _icFaca;

    /// A faca: a mesma lâmina da arma, inclinada e do tamanho do botão.
    static Sprite IconeFaca()
    {
        if (_icFaca != null) return _icFaca;
        // The blade runs at 45 degrees. comp spans 150 pixels along it, centred at 0.5, and larg
        // is the sideways offset in units of 25 pixels; Faca.Pinta turns these into the colour.
        var dir = new V2(0.7071f, 0.7071f);
        _icFaca = Desenhar((x, y) =>
        {
            var p = new V2(x - 64f, y - 64f);
            var comp = V2.Dot(p, dir) / 150f + 0.5f; // 0 na base do punho, 1 na ponta
            var larg = V2.Dot(p, dir.Perp) / 25f;
            return Faca.Pinta(comp, larg);
        });
        return _icFaca;
    }

    static Sprite _icAberta, _icFechada, _icGigante, _icPorta, _icCamera, _icDescer, _icAcesa;

    /// Mão com contorno preto: palma arredondada + quatro dedos, aberta. Fechada ela recolhe os
    /// dedos e a palma cresce um pouco, como uma mão segurando algo.
    static Sprite IconeMao(bool fechada, bool acesa = false)
    {
        // Three cached variants: open, closed and glowing. The glowing one exists only when open.
        if (acesa && !fechada)
        {
            if (_icAcesa == null) _icAcesa = Desenhar((x, y) => Mao(x, y, false, true));
            return _icAcesa;
        }
        if (fechada && _icFechada != null) return _icFechada;
        if (!fechada && _icAberta != null) return _icAberta;
        var spr = Desenhar((x, y) => Mao(x, y, fechada));
        if (fechada) _icFechada = spr; else _icAberta = spr;
        return spr;
    }

    static Color32 Mao(float x, float y, bool fechada, bool acesa = false)
    {
        // Signed distance: a palm circle at (64,54) of radius 30 open or 34 closed, joined with
        // four finger capsules of radius 11.
        var palma = new V2(64f, 54f);
        var corpo = fechada ? 34f : 30f;
        var p = new V2(x, y);
        var sd = (p - palma).Len - corpo;
        // quatro dedos em cima, com a ponta arredondada; aberta, eles esticados e fechada,
        // recolhidos.
        var angs = new float[] { 132f, 100f, 78f, 56f };
        var compDedos = fechada ? new[] { 14f, 10f, 10f, 9f } : new[] { 30f, 40f, 44f, 38f };
        for (var i = 0; i < 4; i++)
        {
            // Degrees are converted to radians. Each finger starts at 0.62 of the palm radius, and
            // the finger lengths are shorter when closed.
            var ang = angs[i] * 0.017453292f;
            var dir = new V2(Mathf.Cos(ang), Mathf.Sin(ang));
            var raiz = palma + dir * (corpo * 0.62f);
            var ponta = raiz + dir * compDedos[i];
            var sdd = DistSegmento(p, raiz, ponta) - 11f;
            sd = Math.Min(sd, sdd);
        }
        Color32 o = default;
        // With the glow on, the band from 6 to 13 outside the shape is gold, just beyond the black
        // outline from 0 to 6.
        if (acesa && sd > 6f && sd <= 13f)
        {
            o.r = 255; o.g = 217; o.b = 64; o.a = 255; // a auréola dourada
            return o;
        }
        if (sd > 6f) return o;
        o.a = 255;
        if (sd > 0f) return o;
        // a parte de baixo da palma mais escura
        if (y < palma.Y - corpo * 0.35f) { o.r = 196; o.g = 202; o.b = 214; }
        else { o.r = 246; o.g = 248; o.b = 252; }
        return o;
    }

    static float DistSegmento(V2 p, V2 a, V2 b)
    {
        var ab = b - a;
        // Projection onto the segment, clamped to its ends. The 1e-6 floor avoids dividing by zero
        // when a and b coincide.
        var t = M.Clamp01(V2.Dot(p - a, ab) / Math.Max(1e-6f, ab.Len2));
        return (p - (a + ab * t)).Len;
    }

    /// <summary>
    /// One-line diagnostic. It reports activeSelf, so a button can read true while a parent hides
    /// it.
    /// </summary>
    public static string Resumo()
        => "faca=" + (_faca != null && _faca.Go != null && _faca.Go.activeSelf)
           + " agarrar=" + (_agarrar != null && _agarrar.Go != null && _agarrar.Go.activeSelf)
           + " escondidos=" + _escalaOrig.Count
           + " killsBloqueadas=" + Bloqueios.KillsBloqueadas
           + " dutosBloqueados=" + Bloqueios.DutosBloqueados
           + " ultimo=[" + Ultimo + "]"
           + Posicoes();

    /// Onde cada coisa está de fato na tela.
    static string Posicoes()
    {
        // Positions use invariant culture with two decimals. Each game button is marked as shown
        // only if it is active and its scale is above 0.01. An exception stops the listing but
        // keeps what was already added.
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        string P(Vector3 v) => v.x.ToString("0.00", ci) + "," + v.y.ToString("0.00", ci);
        var r = "";
        try
        {
            var hud = HudManager.Instance;
            if (_agarrar != null && _agarrar.Go != null) r += " agarrarEm=" + P(_agarrar.Go.transform.position);
            void B(string n, ActionButton b)
            {
                if (b == null) return;
                var no = b.gameObject.activeInHierarchy && Math.Abs(b.transform.lossyScale.x) > 0.01f;
                r += " " + n + "Em=" + P(b.transform.position) + (no ? "(aparece)" : "(escondido)");
            }
            B("dutar", hud.ImpostorVentButton);
            B("habilidade", hud.AbilityButton);
            B("matar", hud.KillButton);
            B("usar", hud.UseButton);
            B("denunciar", hud.ReportButton);
        }
        catch { }
        return r;
    }
}
