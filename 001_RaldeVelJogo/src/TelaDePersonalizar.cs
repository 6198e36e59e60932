/*
 * Draws a settings window on the HUD camera (or the main camera in the menu), reads the pointer
 * and keyboard against it, and writes the chosen values into config entries. Abrir builds the root
 * object and freezes the game's own buttons and, in the lobby, the local player. Quadro must then
 * run every frame: it places the root, captures keys, rebuilds the layout when `_sujo` is set,
 * handles the pointer and animates the preview. There are two layouts. MontarDoJogo builds a
 * scrolling list out of copied game pieces, and Montar is the fallback, built from pooled boxes
 * and texts. Both fill `_cliques` with hit areas in root-local units, and both build their rows
 * from Linhas for the current tab. Fechar destroys the root and resets the shared state, so the
 * next Abrir starts clean.
 */
using System.Collections.Generic;
using AmongUs.Data;
using BepInEx.Configuration;
using RaldeVel.Nucleo;
using TMPro;
using UnityEngine;

namespace RaldeVel.Jogo;

// A janela de personalizar, desenhada por cima de tudo na câmera do HUD.
internal static class TelaDePersonalizar
{
    /// <summary>
    /// Text of the latest status or error, written by the actions and by every catch that reports;
    /// Resumo prints it.
    /// </summary>
    public static string Ultimo = "";
    /// <summary>
    /// Only Abrir sets this to true and only Fechar clears it; while it is false, Quadro does
    /// nothing except restore the game's buttons.
    /// </summary>
    public static bool Aberta { get; private set; }

    /// <summary>
    /// The numeric values matter: the tab buttons cast `(Aba)(i + 1)` and compare `(int)_aba == i +
    /// 1`, so button 0 is Controles and button 1 is Conforto.
    /// </summary>
    private enum Aba { Aparencia, Controles, Conforto }
    private static Aba _aba = Aba.Controles;

    /// <summary>
    /// One pooled box: its GameObject plus its SpriteRenderer, reused from one fallback rebuild to
    /// the next.
    /// </summary>
    private sealed class Peca
    {
        public GameObject Go;
        public SpriteRenderer Sr;
        public Peca() { }
    }

    /// <summary>
    /// One pooled label, with its MeshRenderer kept so that Escrever can set the sorting layer and
    /// order.
    /// </summary>
    private sealed class Texto
    {
        public GameObject Go;
        public TextMeshPro T;
        public MeshRenderer Mr;
        public Texto() { }
    }

    /// <summary>
    /// One hit area. X and Y are its center and W and H its full size, all in root-local units. Sr
    /// and Cor are used only for the fallback's hover tint. Sobre and the two sounds are used only
    /// by the game-piece layout. Rola marks list items whose Y is tested after the scroll offset is
    /// added.
    /// </summary>
    private struct Clique
    {
        public float X, Y, W, H;
        public System.Action A;
        public SpriteRenderer Sr;
        public Color Cor;
        public string Nome;
        public bool Rola;
        public System.Action<bool> Sobre;
        public AudioClip SomClique, SomSobre;
    }

    /// <summary>
    /// One settings row. Its kind is picked in this order: Especiais set makes a color row with
    /// dots (game layout only), Tecla set makes a key-capture box, Liga set makes a toggle, and
    /// otherwise it gets `&lt;` and `&gt;` arrows that call Mudar.
    /// </summary>
    private sealed class Linha
    {
        public string Nome;
        public System.Func<string> Valor;
        public System.Action<int> Mudar;      // -1 ou +1
        public ConfigEntry<KeyCode> Tecla;    // se for tecla, o botão vira "clique + aperta"
        public System.Func<bool?> Liga;       // se for ligar/desligar, o botão vira uma marca
        public System.Func<int> Le;           // se tiver bolinhas: lê a opção escolhida
        public System.Action<int> Poe;        // e grava a opção escolhida
        public string[] Especiais;            // os botões das opções especiais, antes das cores
        /// <summary>
        /// Returns the same instance so it can be chained right after Roda.
        /// </summary>
        public Linha ComBolinhas(System.Func<int> le, System.Action<int> poe, params string[] especiais)
        { Le = le; Poe = poe; Especiais = especiais; return this; }
    }

    /// <summary>
    /// Pools for the fallback layout; `_np` and `_nt` count how many boxes and texts the current
    /// build has used, and Montar hides the rest.
    /// </summary>
    private static readonly List<Peca> _pecas = new();
    private static readonly List<Texto> _textos = new();
    private static readonly List<Clique> _cliques = new();
    private static int _np, _nt;
    /// <summary>
    /// Index into `_cliques` of the area under the pointer, or -1. Every time `_cliques` is cleared
    /// or cut, this must be reset, because it would otherwise point at a different area.
    /// </summary>
    private static int _sobre = -1;

    /// <summary>
    /// Size of the fallback window in root-local units; Posicionar scales the root so that this box
    /// fills at most 98.5% of the view. SOBE lifts the copied frame slightly.
    /// </summary>
    private const float LARG = 10.4f, ALT = 5.7f, SOBE = 0.16f;
    /// <summary>
    /// Base sorting order: boxes and texts add 0 to 6, preview copies use 12020 and up, and the
    /// preview arms use 12060.
    /// </summary>
    private const int ORDEM = 12000;

    private static readonly Color CorJanela = new(0.09f, 0.11f, 0.16f, 0.98f);
    private static readonly Color CorBorda = new(0.62f, 0.70f, 0.80f, 1f);
    private static readonly Color CorLinha = new(0.16f, 0.19f, 0.26f, 1f);
    private static readonly Color CorBotao = new(0.27f, 0.33f, 0.44f, 1f);
    private static readonly Color CorLigado = new(0.22f, 0.55f, 0.34f, 1f);
    private static readonly Color CorSel = new(0.36f, 0.52f, 0.78f, 1f);
    private static readonly Color CorTexto = new(0.94f, 0.96f, 1f, 1f);
    private static readonly Color CorFraca = new(0.66f, 0.71f, 0.79f, 1f);
    private static readonly Color CorPerigo = new(0.60f, 0.25f, 0.25f, 1f);
    private static readonly Color CorEspera = new(0.72f, 0.56f, 0.16f, 1f);
    /// <summary>
    /// Name tables indexed by row values; the rows clamp their values into each table's range
    /// before indexing.
    /// </summary>
    private static readonly string[] NomesDaLuva = { "nenhuma", "clássica", "sem dedos", "comprida", "bandagem", "pulseira" };
    private static readonly string[] NomesDoContorno = { "normal", "fino", "grosso" };
    private static readonly string[] NomesDosBotoes = { "esquerdo", "direito", "do meio" };
    private static readonly string[] ProntosComuns = { "RECOMENDADO", "LEVE", "CANHOTO", "RESTAURAR" };

    // Contadores para diagnóstico.
    public static int Abriu, Cliques;

    /// <summary>
    /// The single object that every piece of the window is parented to; destroying it in Fechar
    /// takes everything else with it.
    /// </summary>
    private static GameObject _raiz;
    private static Camera _cam;
    private static int _objCamada;
    private static int _sortLayer;
    /// <summary>
    /// Rebuild request, consumed once per frame by Quadro; actions, tab changes and key capture set
    /// it.
    /// </summary>
    private static bool _sujo = true;
    /// <summary>
    /// Whether PassiveButtonManager counted as enabled when the window opened; Fechar copies it to
    /// `_religar`.
    /// </summary>
    private static bool _pbm;
    /// <summary>
    /// True only if Abrir itself froze the local player, so Fechar unfreezes only what it froze.
    /// </summary>
    private static bool _mexeuNoAndar;
    private static TMP_FontAsset _fonte;
    private static Material _fonteMat;
    private const bool EmQualquerLugar = false;

    /// <summary>
    /// While true, the pointer is ignored until mouse button 0 is up, so the press that opened the
    /// window or cancelled a capture does not click.
    /// </summary>
    private static bool _esperaSoltar;
    /// <summary>
    /// Asks Quadro to re-enable PassiveButtonManager once the pointer is released after closing.
    /// </summary>
    private static bool _religar;
    /// <summary>
    /// The row waiting for a new key; null when no capture is running.
    /// </summary>
    private static Linha _capturando;
    /// <summary>
    /// Unscaled time before which Capturar ignores input, so the press on the box does not become
    /// the new key.
    /// </summary>
    private static float _ignoraAte;
    /// <summary>
    /// Cached list of keyboard key codes, built on the first capture.
    /// </summary>
    private static KeyCode[] _todas;

    private static GameObject _painel;
    private static GameObject _lista;
    private static PecasDoJogo.Moldura _mold;
    /// <summary>
    /// Which layout is active: true for the game-piece layout, false for the fallback; Mouse and
    /// the preview coordinates branch on it.
    /// </summary>
    private static bool _doJogo;
    /// <summary>
    /// Set once the game-piece layout has thrown; from then until the next Abrir, only the fallback
    /// is built.
    /// </summary>
    private static bool _semPecas;
    /// <summary>
    /// Sounds learned from the first copied piece that had them, reused for pieces that have none.
    /// </summary>
    private static AudioClip _somClique, _somSobre;
    /// <summary>
    /// Index of the area under the pointer when mouse button 0 went down; a release counts only if
    /// it lands on this same index.
    /// </summary>
    private static int _apertado = -1;

    /// <summary>
    /// Z scale of the panel; it squeezes the depth offsets of the copied pieces and of the list's
    /// -6 offset to 1%.
    /// </summary>
    private const float ZP = 0.01f;

    // PRONTOS, canto inferior. Funciona em qualquer aba.

    /// Restaurar a página aberta, nunca a janela inteira.
    private static void ApertarPronto(int k)
    {
        // Values 0, 1 and 2 apply a preset through Pronto. Value 3 resets only the open tab, so
        // pressing it on Conforto calls only RestaurarConforto.
        if (k < 3) { Pronto(k); return; }
        if (_aba == Aba.Aparencia) RestaurarAparencia();
        else if (_aba == Aba.Controles) RestaurarControles();
        else RestaurarConforto();
        // Records the tab's enum name, for example "restaurou Conforto".
        Ultimo = "restaurou " + _aba;
    }

    public static void Alternar() { if (Aberta) Fechar(); else Abrir(); }

    public static void Abrir()
    {
        // Calling this a second time would read `_pbm` from the already-disabled manager and
        // create a second root.
        if (Aberta) return;
        // When Preparar fails, nothing has been frozen yet and the window stays closed.
        if (!Preparar()) { Ultimo = "sem câmera ou fonte"; return; }

        Aberta = true;
        Abriu++;
        // Starts clean: no pending capture, and game pieces may be tried again even if they failed
        // last time.
        _capturando = null;
        _semPecas = false;
        _sujo = true;

        // O aperto que abriu a página não vale como clique.
        _esperaSoltar = true;

        try
        {
            if (PassiveButtonManager.Instance != null)
            {
                // A close whose release is still pending leaves the manager disabled with
                // `_religar` set. Counting `_religar` as enabled here makes the next close restore
                // it anyway.
                _pbm = PassiveButtonManager.Instance.enabled || _religar;
                _religar = false;
                // Disabled so that game buttons under the panel cannot react to the pointer.
                PassiveButtonManager.Instance.enabled = false;
            }
        }
        catch { }

        // No lobby o seu personagem continuaria andando por trás do painel.
        try
        {
            var l = PlayerControl.LocalPlayer;
            _mexeuNoAndar = false;
            // Freezes movement only in the lobby and only if the player can currently move, and
            // remembers that it did.
            if (l != null && LobbyBehaviour.Instance != null && l.moveable)
            { l.moveable = false; _mexeuNoAndar = true; }
        }
        catch { }

        Ultimo = "aberta";
    }

    public static void Fechar()
    {
        // Closing twice would overwrite `_religar` and redo the teardown.
        if (!Aberta) return;
        Aberta = false;
        _capturando = null;

        // Os botões do jogo só voltam quando o aperto que fechou for solto.
        _religar = _pbm;
        // Unfreezes the player only if Abrir froze it.
        try
        { if (_mexeuNoAndar && PlayerControl.LocalPlayer != null) PlayerControl.LocalPlayer.moveable = true; }
        catch { }
        _mexeuNoAndar = false;

        // The preview goes first, so its arm drawings are destroyed through their own Destruir
        // while the root still exists.
        PreviaFechar();

        // The pooled boxes and texts are children of the root, so the pools and counters are
        // emptied along with it.
        try { if (_raiz != null) Object.Destroy(_raiz); } catch { }
        _raiz = null;
        _pecas.Clear(); _textos.Clear(); _cliques.Clear();
        _np = _nt = 0;
        _sobre = -1;
        // Drops the references to the panel, frame and list, which died with the root, and resets
        // scrolling and the drag state.
        DesenhoFechar();
        Ultimo = "fechada";
    }

    /// <summary>
    /// True only when the lobby, the local player and the HUD all exist; any exception counts as
    /// false.
    /// </summary>
    internal static bool NoLobby
    {
        get
        {
            try
            {
                return LobbyBehaviour.Instance != null && PlayerControl.LocalPlayer != null
                    && DestroyableSingleton<HudManager>.InstanceExists;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Decided by the name of the active scene; any exception counts as false.
    /// </summary>
    internal static bool NoMenu
    {
        get
        {
            try
            {
                var s = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                return s.name == "MainMenu";
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Picks the HUD's UI camera and the HUD's layer when the HUD exists, and otherwise the main
    /// camera and the layer of the menu's Play button. Returns false when there is no camera; on
    /// success, the root exists and is already placed.
    /// </summary>
    private static bool Preparar()
    {
        try
        {
            var hud = DestroyableSingleton<HudManager>.InstanceExists ? DestroyableSingleton<HudManager>.Instance : null;

            if (hud != null && hud.UICamera != null)
            {
                _cam = hud.UICamera;
                _objCamada = hud.gameObject.layer;
            }
            else
            {
                _cam = Camera.main;
                _objCamada = _cam != null ? CamadaDoMenu() : 0;
            }

            if (_cam == null) return false;
            _sortLayer = 0;
            AcharFonte();

            // Hidden and not saved with the scene, so only Fechar removes it.
            _raiz = new GameObject("RaldeVel_personalizar") { hideFlags = HideFlags.HideAndDontSave };
            _raiz.layer = _objCamada;
            Posicionar();
            return true;
        }
        catch (System.Exception e) { Ultimo = "preparar: " + e.Message; return false; }
    }

    /// A camada usada pelo PlayButton do menu.
    private static int CamadaDoMenu()
    {
        try
        {
            // Prefers a SpriteRenderer child's layer over the button's own layer; falls back to 0
            // when there is no menu manager.
            var m = Object.FindObjectOfType<MainMenuManager>();
            if (m != null && m.playButton != null)
            {
                var sr = m.playButton.GetComponentInChildren<SpriteRenderer>();
                return sr != null ? sr.gameObject.layer : m.playButton.gameObject.layer;
            }
        }
        catch { }
        return 0;
    }

    /// Mesma fonte do jogo: a do nome do jogador ou, no menu, a do PlayButton.
    private static void AcharFonte()
    {
        // Cleared first, so a font from an earlier open is never reused after the player is gone.
        _fonte = null;
        _fonteMat = null;

        try
        {
            // A fonte do nome do jogador.
            if (PlayerControl.LocalPlayer != null)
            {
                // The player's name text gives both the font and its shared material.
                var n = PlayerControl.LocalPlayer.cosmetics.nameText;
                _fonte = n.font;
                _fonteMat = n.fontSharedMaterial;
            }
        }
        catch { }

        if (_fonte != null) return;

        // Sem jogador, a fonte do PlayButton.
        try
        {
            var m = Object.FindObjectOfType<MainMenuManager>();
            // Without a player, the Play button's text is tried, then any TextMeshPro in the
            // scene; this path uses the font asset's default material.
            var t = m != null && m.playButton != null ? m.playButton.GetComponentInChildren<TextMeshPro>(true) : null;
            if (t == null) t = Object.FindObjectOfType<TextMeshPro>();
            if (t != null)
            {
                _fonte = t.font;
                _fonteMat = t.font != null ? t.font.material : null;
            }
        }
        catch { }
    }

    private static void Posicionar()
    {
        // Scales the root uniformly so the window fits. Example: orthographicSize 3 and aspect
        // 16/9 give a view of 10.667 by 6, and escala = min(10.667*0.985/10.4, 6*0.985/5.7) =
        // min(1.010, 1.037) = 1.010, so width is the limit.
        float viewH = 2f * _cam.orthographicSize;
        float escala = System.Math.Min(viewH * _cam.aspect * 0.985f / LARG, viewH * 0.985f / ALT);

        var p = _cam.transform.position;
        // Places the root 1.2 units beyond the near clip plane, on whichever z side the camera
        // faces.
        float frente = _cam.transform.forward.z >= 0 ? 1f : -1f;
        _raiz.transform.position = new Vector3(p.x, p.y, p.z + frente * (_cam.nearClipPlane + 1.2f));
        _raiz.transform.localScale = new Vector3(escala, escala, escala);
        _raiz.transform.rotation = Quaternion.identity;
    }

    /// <summary>
    /// The per-frame entry point. The order is: restore buttons when closed, auto-close when out of
    /// place, reposition, capture or Esc, rebuild, pointer, and preview.
    /// </summary>
    public static void Quadro()
    {
        // Fechada: religa os botões do jogo depois que o aperto for solto.
        if (!Aberta)
        {
            // Re-enables only once mouse button 0 is up and no finger touches the screen, so the
            // press that closed the window does not hit a game button.
            if (_religar && !Input.GetMouseButton(0) && Input.touchCount == 0)
            {
                _religar = false;
                try { if (PassiveButtonManager.Instance != null) PassiveButtonManager.Instance.enabled = true; }
                catch { }
            }
            return;
        }

        bool ok = NoLobby || NoMenu;
        // A meeting forces the window shut even in the lobby.
        try { if (MeetingHud.Instance != null) ok = false; } catch { }

        // Fora do lobby e do menu, numa reunião ou sem câmera, a página fecha.
        if (!ok || _cam == null || _raiz == null) { Fechar(); return; }

        // Runs every frame, so a resize or camera change is followed at once.
        Posicionar();

        // During a capture, Esc is handled in Capturar and cancels only the capture; otherwise Esc
        // closes the window.
        if (_capturando != null) Capturar();
        else if (Input.GetKeyDown(KeyCode.Escape)) { Fechar(); return; }

        if (_sujo)
        {
            _sujo = false;
            // Tries the game-piece layout unless it already failed during this open; when it
            // returns false, the fallback is built in the same frame.
            if (_semPecas || !MontarDoJogo()) Montar();
        }

        Mouse();

        // A prévia só aparece na aba de aparência.
        if (Aberta && _aba == Aba.Aparencia) Previa();
        else PreviaEsconder();
    }

    private static bool Ponto(out float x, out float y)
    {
        // Converts the pointer to root-local units by subtracting the root position and dividing
        // by its scale. Rotation is not considered, which matches Posicionar keeping it at
        // identity. With an orthographic camera, the depth of 10 does not change x or y.
        x = y = 0;
        try
        {
            var m = Input.mousePosition;
            var p = _cam.ScreenToWorldPoint(new Vector3(m.x, m.y, 10f));
            var o = _raiz.transform.position;
            var s = _raiz.transform.localScale;
            x = (p.x - o.x) / s.x;
            y = (p.y - o.y) / s.y;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// 0 and 1 both go to Controles; 2 or more goes to Conforto.
    /// </summary>
    internal static void IrPara(int aba)
    {
        _aba = aba >= 2 ? Aba.Conforto : Aba.Controles;
        _sujo = true;
    }

    /// <summary>
    /// Hit testing for the fallback layout. It scans from last to first, so areas added later,
    /// which are drawn on top, win.
    /// </summary>
    private static void Mouse()
    {
        if (!Ponto(out float mx, out float my)) return;
        if (_doJogo) { MouseDoJogo(mx, my); return; }

        int sob = -1;
        for (int i = _cliques.Count - 1; i >= 0; i--)
        {
            var c = _cliques[i];
            // On mobile every area is 8% larger: a 2.3-wide tab accepts x up to 1.242 from its
            // center instead of 1.15.
            float folga = HudCelular.Ligado ? 1.08f : 1.0f; // no celular, o que cabe quase toca no vizinho
            if (System.Math.Abs(mx - c.X) <= c.W * 0.5f * folga && System.Math.Abs(my - c.Y) <= c.H * 0.5f * folga)
            { sob = i; break; }
        }

        if (sob != _sobre)
        {
            // Restores the previous area's own color, then lightens the new one 22% toward white.
            // Fully transparent areas (alpha up to 0.01) are not tinted.
            if (_sobre >= 0 && _sobre < _cliques.Count && _cliques[_sobre].Sr != null)
                _cliques[_sobre].Sr.color = _cliques[_sobre].Cor;
            _sobre = sob;
            if (sob >= 0 && _cliques[sob].Sr != null && _cliques[sob].Cor.a > 0.01f)
                _cliques[sob].Sr.color = Color.Lerp(_cliques[sob].Cor, Color.white, 0.22f);
        }

        if (_esperaSoltar) { if (!Input.GetMouseButton(0)) _esperaSoltar = false; return; }
        if (!Input.GetMouseButtonDown(0)) return;

        // Any click while waiting for a key cancels the capture and is consumed, even over a
        // button.
        if (_capturando != null) { _capturando = null; _sujo = true; return; }
        if (sob < 0) return;

        Cliques++;

        var a = _cliques[sob].A;
        // Hover restarts because the rebuild on the next frame reassigns every box color and can
        // change the indexes.
        _sobre = -1;
        // A failing action is recorded in Ultimo and never leaves Quadro.
        try { a(); } catch (System.Exception e) { Ultimo = "clique: " + e.Message; }
        _sujo = true;

        try { Sons.Tocar(Som.Pop, PosDoJogador(), 0.5f, 1.2f); } catch { }
    }

    private static Vector2 PosDoJogador()
    { try { return PlayerControl.LocalPlayer != null ? (Vector2)PlayerControl.LocalPlayer.transform.position : Vector2.zero; } catch { return Vector2.zero; } }

    // | Linhas |

    private static string NomeDaCor(int i)
    {
        // Uses the palette's color name in lower case, or a 1-based fallback: index 3 becomes "cor
        // 4".
        try { var s = Palette.GetColorName(i); if (!string.IsNullOrEmpty(s)) return s.ToLowerInvariant(); } catch { }
        return "cor " + (i + 1);
    }

    /// <summary>
    /// Integer row clamped to [min, max]. Example: hand size 130 plus one step of 5 stays at 130.
    /// </summary>
    private static Linha Num(string nome, ConfigEntry<int> e, int min, int max, int passo, System.Func<int, string> mostra)
        => new() { Nome = nome, Valor = () => mostra(e.Value), Mudar = d => e.Value = Mathf.Clamp(e.Value + d * passo, min, max) };

    /// <summary>
    /// After each step, the value is rounded to a whole multiple of passo, so float drift does not
    /// build up. Example: 0.7 + 0.1 rounds back to 8 steps, which is 0.8, and is then clamped.
    /// </summary>
    private static Linha NumF(string nome, ConfigEntry<float> e, float min, float max, float passo, System.Func<float, string> mostra)
        => new() { Nome = nome, Valor = () => mostra(e.Value), Mudar = d => e.Value = Mathf.Clamp(Mathf.Round((e.Value + d * passo) / passo) * passo, min, max) };

    /// <summary>
    /// A toggle; either direction flips it.
    /// </summary>
    private static Linha Sim(string nome, ConfigEntry<bool> e)
        => new() { Nome = nome, Valor = () => e.Value ? "LIGADO" : "DESLIGADO", Mudar = d => e.Value = !e.Value,
            Liga = () => e.Value };

    /// <summary>
    /// Cycles through n options with wrap-around in both directions. The double modulo turns 0 - 1
    /// with n = 3 into ((-1 % 3) + 3) % 3 = 2.
    /// </summary>
    private static Linha Roda(string nome, System.Func<int> le, System.Action<int> poe, int n, System.Func<int, string> mostra)
        => new() { Nome = nome, Valor = () => mostra(le()), Mudar = d => poe(((le() + d) % n + n) % n) };

    /// <summary>
    /// Arrows do nothing here; the value changes only through capture and PorTecla.
    /// </summary>
    private static Linha Tecla(string nome, ConfigEntry<KeyCode> e)
        => new() { Nome = nome, Tecla = e, Valor = () => NomeDaTecla(e.Value), Mudar = d => { } };

    /// <summary>
    /// Builds new rows on every call. The closures read the config live, so values are always
    /// current. MontarDoJogo compares the row names to decide whether the list has to be rebuilt.
    /// </summary>
    private static List<Linha> Linhas()
    {
        var l = new List<Linha>();
        switch (_aba)
        {
            case Aba.Aparencia:
                {
                    // Sleeve values 0 and 1 are the two special options; value v from 2 upward is
                    // palette color v - 2, which is the same encoding Bolinhas writes.
                    int cores = 2 + Aparencias.CoresDoJogo;
                    // The stored string maps "A" to 0 and "B" to 1; any other string reads as 2.
                    l.Add(Roda("Estilo", () => Ajustes.EstiloDoBraco.Value switch { "A" => 0, "B" => 1, _ => 2 },
                        v => Ajustes.EstiloDoBraco.Value = v switch { 0 => "A", 1 => "B", _ => "C" }, 3,
                        v => v switch { 0 => "fino", 1 => "curta", _ => "comprida" }));
                    l.Add(Roda("Cor da manga", () => Ajustes.CorDaManga.Value,
                        v => Ajustes.CorDaManga.Value = v, cores,
                        v => v switch { 0 => "a da roupa", 1 => "sem manga", _ => NomeDaCor(v - 2) })
                            .ComBolinhas(() => Ajustes.CorDaManga.Value, v => Ajustes.CorDaManga.Value = v,
                                "DA ROUPA", "SEM MANGA"));
                    // Clamped so a stored value out of range still indexes the six glove names.
                    l.Add(Roda("Luva", () => Mathf.Clamp(Ajustes.Luva.Value, 0, 5),
                        v => Ajustes.Luva.Value = v, 6, v => NomesDaLuva[v]));

                    l.Add(Num("Tamanho da mão", Ajustes.TamanhoDaMao, 80, 130, 5, v => v + " %"));
                    l.Add(Num("Grossura do braço", Ajustes.GrossuraDoBraco, 80, 120, 5, v => v + " %"));
                    // A stored contour outside 0 to 2 shows and cycles as 0.
                    l.Add(Roda("Contorno", () => Ajustes.ContornoDoBraco.Value is < 0 or > 2 ? 0 : Ajustes.ContornoDoBraco.Value,
                        v => Ajustes.ContornoDoBraco.Value = v, 3, v => NomesDoContorno[v]));
                    break;
                }
            case Aba.Controles:
                // Touch HUD rows replace the key and mouse rows; the three rows after this branch
                // are shared.
                if (HudCelular.Ligado)
                {
                    l.Add(Roda("Mexer o braço",
                        () => (int)Ajustes.ModoToque.Value,
                        v => Ajustes.ModoToque.Value = (ModoDeToque)v, 3,
                        v => v switch { 1 => "arrastar na tela", 0 => "analógicos", _ => "os dois" }));
                    l.Add(NumF("Tamanho dos analógicos", Ajustes.TamanhoCelular, 0.6f, 1.8f, 0.1f, v => Pct(v)));
                    l.Add(NumF("Opacidade", Ajustes.TransparenciaCelular, 0.15f, 1f, 0.05f, v => Pct(v)));
                    l.Add(NumF("Posição: lados", Ajustes.DeslocCelularX, -0.20f, 0.20f, 0.02f, v => Pct(v)));
                    l.Add(NumF("Posição: altura", Ajustes.DeslocCelularY, -0.20f, 0.20f, 0.02f, v => Pct(v)));
                    l.Add(Sim("Canhoto", Ajustes.Canhoto));
                }
                else
                {
                    l.Add(Tecla("Agarrar / soltar", Ajustes.TeclaAgarrar));
                    l.Add(Tecla("Agarrar (outra tecla)", Ajustes.TeclaPegada));
                    l.Add(Tecla("Só soltar", Ajustes.TeclaSoltar));
                    l.Add(Tecla("Faca (impostor)", Ajustes.TeclaFaca));
                    // Each arm's button goes through TrocarMouse, so choosing the other arm's
                    // button swaps the two.
                    l.Add(Roda("Braço esquerdo: mouse", () => Mathf.Clamp(Ajustes.BotaoEsquerdo.Value, 0, 2),
                        v => TrocarMouse(Ajustes.BotaoEsquerdo, Ajustes.BotaoDireito, v), 3,
                        v => NomesDosBotoes[v]));
                    l.Add(Roda("Braço direito: mouse",
                        () => Mathf.Clamp(Ajustes.BotaoDireito.Value, 0, 2),
                        v => TrocarMouse(Ajustes.BotaoDireito, Ajustes.BotaoEsquerdo, v), 3,
                        v => NomesDosBotoes[v]));
                    l.Add(Roda("A tecla de agarrar", () => (int)Ajustes.Pegada.Value,
                        v => Ajustes.Pegada.Value = (ModoPegada)v, 2,
                        v => v == 0 ? "um toque fecha" : "segurar apertada"));
                }
                l.Add(NumF("Sensibilidade", Ajustes.Sensibilidade, 0.5f, 2.0f, 0.1f, v => Pct(v)));
                l.Add(Sim("Agarrar ao encostar", Ajustes.AgarrarAoEncostar));
                l.Add(Sim("Soltar ao largar o braço", Ajustes.SoltarAoLargarBraco));
                break;
            default:
                // Level 0 shows Desempenho.Texto(), and the other levels show Desempenho.Nome(v).
                l.Add(Roda("Desempenho dos braços", () => Mathf.Clamp(Ajustes.NivelDosBracos.Value, 0, 3),
                    v => Ajustes.NivelDosBracos.Value = v, 4,
                    v => v == 0 ? Desempenho.Texto() : Desempenho.Nome(v)));
                l.Add(Num("Volume dos sons", Ajustes.VolumeDosSons, 0, 100, 10, v => v + " %"));
                l.Add(Sim("Dicas", Ajustes.DicasLigadas));
                // The displayed names follow the enum values: 0 is all, 1 is near only, and 2 is
                // none.
                l.Add(Roda("Braços dos outros", () => (int)Ajustes.BracosDosOutros.Value,
                    v => Ajustes.BracosDosOutros.Value = (QuemDesenha)v, 3,
                    v => v switch { 1 => "só de perto", 0 => "todos", _ => "nenhum" }));
                l.Add(Sim("Tremor da mão", Ajustes.TremorLigado));
                break;
        }
        return l;
    }

    /// <summary>
    /// Example: 1.25 becomes "125 %".
    /// </summary>
    private static string Pct(float v) => Mathf.RoundToInt(v * 100f) + " %";

    /// <summary>
    /// If the other arm already uses v, it takes this arm's old value. Example: left 0 and right 1,
    /// then left set to 1, gives right 0.
    /// </summary>
    private static void TrocarMouse(ConfigEntry<int> este, ConfigEntry<int> outro, int v)
    { int antes = este.Value; este.Value = v; if (outro.Value == v) outro.Value = antes; }

    /// <summary>
    /// Writes the entry's own default value back.
    /// </summary>
    private static void Padrao<T>(ConfigEntry<T> e) => e.Value = (T)e.DefaultValue;

    private static void RestaurarControles()
    {
        Padrao(Ajustes.TeclaAgarrar); Padrao(Ajustes.TeclaPegada); Padrao(Ajustes.TeclaSoltar); Padrao(Ajustes.TeclaFaca);
        Padrao(Ajustes.BotaoEsquerdo); Padrao(Ajustes.BotaoDireito); Padrao(Ajustes.Pegada);
        Padrao(Ajustes.Sensibilidade); Padrao(Ajustes.AgarrarAoEncostar); Padrao(Ajustes.SoltarAoLargarBraco);
        Padrao(Ajustes.ModoToque);
        Padrao(Ajustes.TamanhoCelular); Padrao(Ajustes.TransparenciaCelular);
        Padrao(Ajustes.DeslocCelularX); Padrao(Ajustes.DeslocCelularY); Padrao(Ajustes.Canhoto);
    }

    private static void RestaurarConforto()
    {
        Padrao(Ajustes.NivelDosBracos); Padrao(Ajustes.VolumeDosSons); Padrao(Ajustes.DicasLigadas);
        Padrao(Ajustes.BracosDosOutros); Padrao(Ajustes.TremorLigado);
    }

    private static void RestaurarAparencia()
    {
        Padrao(Ajustes.CorDaManga); Padrao(Ajustes.EstiloDoBraco); Padrao(Ajustes.Luva);
        Padrao(Ajustes.TamanhoDaMao); Padrao(Ajustes.GrossuraDoBraco); Padrao(Ajustes.ContornoDoBraco);
    }

    /// <summary>
    /// Always resets controls and comfort first, then applies changes on top. 0 stays plain
    /// defaults, 1 is the light preset, and 2 is left-handed. Appearance is never touched.
    /// </summary>
    internal static void Pronto(int qual)
    {
        RestaurarControles();
        RestaurarConforto();

        if (qual == 1)
        {
            // Leve: menos braços dos outros e sem tremor da mão.
            Ajustes.NivelDosBracos.Value = 3;
            Ajustes.BracosDosOutros.Value = QuemDesenha.Perto;
            Ajustes.TremorLigado.Value = false;
            Ajustes.TransparenciaCelular.Value = 0.6f;
            Ajustes.TamanhoCelular.Value = 0.9f;
        }
        else if (qual == 2)
        {
            Ajustes.Canhoto.Value = true;
            Ajustes.TeclaAgarrar.Value = KeyCode.RightControl;
            Ajustes.TeclaPegada.Value = KeyCode.Keypad0;
            Ajustes.TeclaFaca.Value = KeyCode.RightShift;
        }
        Ultimo = "pronto " + qual;
    }

    // | Peças do desenho antigo |

    private static SpriteRenderer Caixa(float cx, float cy, float w, float h, Color c, int ordem)
    {
        // Grows the pool only when this build needs more boxes than ever before; later builds
        // reuse the objects in order.
        while (_pecas.Count <= _np)
        {
            var go = new GameObject("caixa");
            go.transform.SetParent(_raiz.transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.drawMode = SpriteDrawMode.Sliced;
            _pecas.Add(new Peca { Go = go, Sr = sr });
        }
        var p = _pecas[_np++];
        if (!p.Go.activeSelf) p.Go.SetActive(true);
        p.Go.layer = _objCamada;
        p.Sr.sprite = BarrasNaTela.Caixa();
        p.Sr.drawMode = SpriteDrawMode.Sliced;
        p.Sr.size = new Vector2(w, h);
        p.Sr.color = c;
        p.Sr.sortingLayerID = _sortLayer;
        p.Sr.sortingOrder = ORDEM + ordem;
        // Higher ordem moves a box 0.001 per step toward the camera, along with its sorting order.
        p.Go.transform.localPosition = new Vector3(cx, cy, -0.001f * ordem);
        p.Go.transform.localScale = Vector3.one;
        return p.Sr;
    }

    private static TextMeshPro Escrever(string s, float cx, float cy, float w, float h, float tam, Color c,
                                        TextAlignmentOptions al, int ordem)
    {
        // Same pooling as Caixa, for labels.
        while (_textos.Count <= _nt)
        {
            var go = new GameObject("texto");
            go.transform.SetParent(_raiz.transform, false);
            var tmp = go.AddComponent<TextMeshPro>();
            _textos.Add(new Texto { Go = go, T = tmp, Mr = go.GetComponent<MeshRenderer>() });
        }
        var t = _textos[_nt++];
        if (!t.Go.activeSelf) t.Go.SetActive(true);
        t.Go.layer = _objCamada;
        try
        {
            // The font is assigned only when it differs, and the material only when one was found.
            if (_fonte != null && t.T.font != _fonte)
            {
                t.T.font = _fonte;
                if (_fonteMat != null) t.T.fontSharedMaterial = _fonteMat;
            }
        }
        catch { }
        t.T.alignment = al;
        t.T.enableWordWrapping = false;
        t.T.enableAutoSizing = true;
        t.T.fontSizeMax = tam;
        // Shrink limit for auto-size: tam 2.4 gives min(2.4, max(1.2, 1.32)) = 1.32, and tam 1.9
        // gives 1.2.
        t.T.fontSizeMin = Mathf.Min(tam, Mathf.Max(1.2f, tam * 0.55f));
        t.T.rectTransform.sizeDelta = new Vector2(w, h);
        t.T.color = c;
        // Assigning identical text is skipped, so TextMeshPro is not asked to regenerate every
        // rebuild.
        if (t.T.text != s) t.T.text = s;
        if (t.Mr != null)
        {
            t.Mr.sortingLayerID = _sortLayer;
            t.Mr.sortingOrder = ORDEM + ordem;
        }
        // An extra 0.0005 toward the camera keeps the text in front of a box with the same ordem.
        t.Go.transform.localPosition = new Vector3(cx, cy, -0.001f * ordem - 0.0005f);
        t.Go.transform.localScale = Vector3.one;
        return t.T;
    }

    private static void Botao(string s, float cx, float cy, float w, float h, Color c, System.Action a, float tam = 2.4f)
    {
        // Box at order 4 and label at order 6, with the label 0.12 narrower. An empty label draws
        // no text, but the area is still clickable.
        var sr = Caixa(cx, cy, w, h, c, 4);
        if (s.Length > 0)
            Escrever(s, cx, cy, w - 0.12f, h, tam, CorTexto, TextAlignmentOptions.Center, 6);
        _cliques.Add(new Clique { Nome = s, X = cx, Y = cy, W = w, H = h, A = a, Sr = sr, Cor = c });
    }

    /// <summary>
    /// Full fallback rebuild, run on every dirty frame: counters and hit areas restart from zero,
    /// and the pooled objects are reassigned in order.
    /// </summary>
    private static void Montar()
    {
        _doJogo = false;
        _np = 0; _nt = 0;
        _cliques.Clear();
        _sobre = -1;

        // A 60 by 60 translucent black box dims everything behind the window; it is drawn before
        // the border and the window.
        Caixa(0, 0, 60f, 60f, new Color(0, 0, 0, 0.72f), 0);
        Caixa(0, 0, LARG, ALT, CorBorda, 1);
        Caixa(0, 0, LARG - 0.07f, ALT - 0.07f, CorJanela, 2);

        Escrever("CONTROLES E CONFORTO", -2.2f, 2.45f, 5.6f, 0.5f, 3.6f, CorTexto, TextAlignmentOptions.Left, 6);
        Botao("X", 4.78f, 2.45f, 0.56f, 0.5f, CorPerigo, Fechar, 3f);

        // | Abas |
        string[] nomes = { "CONTROLES", "CONFORTO" };
        // The tab's value is copied into `a` on each pass, so each click closure keeps its own
        // tab.
        for (int i = 0; i < 2; i++)
        {
            var a = (Aba)(i + 1);
            Botao(nomes[i], -3.85f + i * 2.45f, 1.83f, 2.3f, 0.56f,
                _aba == a ? CorSel : CorBotao, () => { _aba = a; }, 2.4f);
        }

        var linhas = Linhas();

        // | Cada página cabe inteira: a altura da linha encolhe quando há muitas. |
        bool ap = _aba == Aba.Aparencia;
        // Row heights shrink so the whole page fits. Example: 10 desktop control rows in a height
        // of 1.46 + 1.98 = 3.44 give rowH 0.344; 5 comfort rows would give 0.688, which is capped
        // at 0.5.
        float lOut = ap ? -1.75f : -5.00f, rOut = 5.00f;   // com a prévia, as linhas ficam à direita
        float pTop = 1.46f, pBot = ap ? -1.86f : -1.98f;
        float rowH = System.Math.Min(0.50f, (pTop - pBot) / System.Math.Max(1, linhas.Count));
        float gH = rowH - 0.06f;

        if (ap) Caixa(-3.42f, -0.20f, 3.2f, 3.32f, CorLinha, 3);   // a cena onde a cor aparece

        for (int i = 0; i < linhas.Count; i++)
        {
            var l = linhas[i];
            // Center of row i, counted down from pTop.
            float yy = pTop - rowH * (i + 0.5f) + 0.02f;
            Caixa((lOut + rOut) * 0.5f, yy, rOut - lOut, gH, CorLinha, 3);

            // x where the label ends and the value cell begins; it moves right when the preview
            // takes the left side.
            float lv = ap ? 0.95f : -0.20f;
            Escrever(l.Nome, (lOut + lv) * 0.5f + 0.08f, yy, lv - lOut - 0.1f, gH, 2.5f, CorTexto,
                TextAlignmentOptions.Left, 6);

            float w = rOut - lv;
            if (l.Tecla != null)
            {
                // The row being captured is found by comparing its config entry, because the rows
                // are new objects on every build.
                bool pedindo = _capturando != null && _capturando.Tecla == l.Tecla;
                Botao(pedindo ? "aperte uma tecla" : l.Valor(), lv + w * 0.5f, yy, w - 0.2f, gH - 0.04f,
                    pedindo ? CorEspera : CorBotao,
                    () => { _capturando = l; _ignoraAte = Time.unscaledTime + 0.15f; }, 2.4f);
            }
            else if (l.Liga != null)
            {
                bool on = l.Liga() == true;
                Botao(l.Valor(), lv + w * 0.5f, yy, w - 0.2f, gH - 0.04f, on ? CorLigado : CorBotao,
                    () => l.Mudar(1), 2.4f);
            }
            else
            {
                // < valor >
                float seta = 0.72f;
                Botao("<", lv + seta * 0.5f + 0.1f, yy, seta, gH - 0.04f, CorBotao,
                    () => l.Mudar(-1), 3.4f);
                Botao(">", rOut - seta * 0.5f - 0.1f, yy, seta, gH - 0.04f, CorBotao,
                    () => l.Mudar(1), 3.4f);
                float meio = (lv + rOut) * 0.5f;
                Escrever(l.Valor(), meio, yy, w - 2f * seta - 0.35f, gH, 2.4f, CorTexto, TextAlignmentOptions.Center, 6);
            }
        }

        // Aparência é de todos: os outros veem esta cor e ninguém ganha alcance por escolher nenhuma.
        string rodape = ap
            ? "Os outros veem a sua aparência. Alcance e força são iguais para todos."
            : _aba == Aba.Controles && HudCelular.Ligado
                ? "O lugar de cada botão também muda no Personalizar HUD."
                : "";
        if (rodape.Length > 0)
            Escrever(rodape, 0, -2.06f, 9.8f, 0.30f, 1.9f, CorFraca, TextAlignmentOptions.Center, 6);

        // | Prontos sempre visíveis no fim; restaurar é um perfil limpo |
        float by = -2.50f;
        // The fourth button gets its own label and resets only the current page.
        Escrever("Prontos:", -4.45f, by, 1.1f, 0.4f, 2.2f, CorFraca, TextAlignmentOptions.Left, 6);
        string[] ns = ProntosComuns;
        Botao(ns[0], -2.95f, by, 1.95f, 0.56f, CorBotao, () => ApertarPronto(0), 2.3f);
        Botao(ns[1], -1.20f, by, 1.35f, 0.56f, CorBotao, () => ApertarPronto(1), 2.3f);
        Botao(ns[2],  0.35f, by, 1.55f, 0.56f, CorBotao, () => ApertarPronto(2), 2.3f);
        Botao("RESTAURAR ESTA PÁGINA", 3.50f, by, 3.0f, 0.56f, CorPerigo, () => ApertarPronto(3), 2.2f);

        // Hides pooled objects that this build did not use, without destroying them.
        for (int i = _np; i < _pecas.Count; i++) if (_pecas[i].Go.activeSelf) _pecas[i].Go.SetActive(false);
        for (int i = _nt; i < _textos.Count; i++) if (_textos[i].Go.activeSelf) _textos[i].Go.SetActive(false);
    }

    // | Tecla |

    private static void Capturar()
    {
        // Escape cancels; Backspace or Delete clears the key to None; otherwise, on any key-down
        // frame, the code list is scanned.
        if (Time.unscaledTime < _ignoraAte) return; // o aperto do próprio botão não escolhe tecla.

        if (Input.GetKeyDown(KeyCode.Escape)) { _capturando = null; _sujo = true; return; }
        if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Delete))
        { PorTecla(KeyCode.None); return; }
        if (!Input.anyKeyDown) return;

        // Varre todas as teclas, menos os botões do mouse (esses ficam no seletor de cada braço).
        if (_todas == null)
        {
            var lista = new List<KeyCode>();
            // Keeps only codes numerically below Mouse0 (None excluded), which leaves out the
            // mouse and joystick buttons.
            foreach (KeyCode c in System.Enum.GetValues(typeof(KeyCode)))
                if (c != KeyCode.None && c < KeyCode.Mouse0) lista.Add(c);
            _todas = lista.ToArray();
        }

        foreach (var k in _todas)
        {
            bool d;
            // A code that makes GetKeyDown throw is skipped instead of ending the scan.
            try { d = Input.GetKeyDown(k); } catch { continue; }
            // When several keys go down in the same frame, the first in enum order wins.
            if (d) { PorTecla(k); return; }
        }
    }

    /// Caminho de teste e uso. Se outra tecla do mod já usar esta, ela fica com a antiga deste botão.
    internal static void PorTecla(KeyCode k)
    {
        // The capture is cleared before anything is checked, so even a row without a key entry
        // ends the capture.
        var l = _capturando;
        _capturando = null;
        _sujo = true;
        if (l == null || l.Tecla == null) return;

        // Example: Agarrar is Space and Faca is F; capturing Faca and pressing Space gives Agarrar
        // F and Faca Space. Clearing to None swaps nothing.
        var antes = l.Tecla.Value;
        if (k != KeyCode.None)
        {
            // A tecla velha deste botão é a própria referência para a troca.
            foreach (var c in new[] { Ajustes.TeclaAgarrar, Ajustes.TeclaPegada, Ajustes.TeclaSoltar, Ajustes.TeclaFaca })
                if (!ReferenceEquals(c, l.Tecla) && c.Value == k) c.Value = antes;
        }
        l.Tecla.Value = k;
        Ultimo = l.Nome + " = " + k;
    }

    /// <summary>
    /// Readable names for common keys; every other key goes through Trata.
    /// </summary>
    internal static string NomeDaTecla(KeyCode k) => k switch
    {
        KeyCode.None => "nenhuma",
        KeyCode.Space => "Espaço",
        KeyCode.LeftControl => "Ctrl esquerdo",
        KeyCode.RightControl => "Ctrl direito",
        KeyCode.LeftShift => "Shift esquerdo",
        KeyCode.RightShift => "Shift direito",
        KeyCode.LeftAlt => "Alt esquerdo",
        KeyCode.RightAlt => "Alt direito",
        KeyCode.Return => "Enter",
        KeyCode.CapsLock => "Caps Lock",
        KeyCode.UpArrow => "seta para cima",
        KeyCode.DownArrow => "seta para baixo",
        KeyCode.LeftArrow => "seta esquerda",
        KeyCode.RightArrow => "seta direita",
        _ => Trata(k.ToString()),
    };

    private static string Trata(string s)
    {
        // "Alpha5" becomes "5", and "Keypad7" becomes "teclado 7".
        if (s.StartsWith("Alpha")) return s.Substring(5);
        if (s.StartsWith("Keypad")) return "teclado " + s.Substring(6);
        return s;
    }

    // | Prévia ao vivo: o boneco de verdade, mexendo |

    /// A cor do meu personagem.
    private static int CorDoMeuBoneco()
    {
        // Tried in order: the local player's color, the menu copy's color, the saved
        // customization; 0 if all three fail.
        try { if (PlayerControl.LocalPlayer != null) return PlayerControl.LocalPlayer.cosmetics.ColorId; } catch { }
        try { if (_poolable != null) return _poolable.cosmetics.ColorId; } catch { }
        try { return DataManager.Player.Customization.Color; } catch { return 0; }
    }

    // | Estado da prévia |

    private static GameObject _boneco;        // o boneco da prévia, filho do painel
    private static PoolablePlayer _poolable;  // ou o poolable copiado do menu
    /// <summary>
    /// The two preview arm drawings: `_pe` draws the back arm and `_pd` the front arm.
    /// </summary>
    private static DesenhoDoBraco _pe, _pd;
    /// <summary>
    /// Unscaled time before which MontarBoneco does not retry; `_tentou` counts the attempts.
    /// </summary>
    private static float _proxBoneco;
    private static int _tentou;

    /// <summary>
    /// Arm profile scaled for the current appearance, kept until the appearance changes;
    /// `_perfilDe` is the appearance it came from.
    /// </summary>
    private static PerfilDoBraco _perfilP;
    private static Aparencia _perfilDe;
    private static bool _temPerfil;
    private static Qualidade _qualidadeP;

    private static void PreviaEsconder()
    {
        // Only hides, so switching back to Aparencia shows the same preview without rebuilding it.
        try { if (_boneco != null && _boneco.activeSelf) _boneco.SetActive(false); } catch { }
        _pe?.Esconder(); _pd?.Esconder();
    }

    private static void PreviaFechar()
    {
        try { _pe?.Destruir(); } catch { }
        try { _pd?.Destruir(); } catch { }
        _pd = _pe = null;
        try { if (_boneco != null) Object.Destroy(_boneco); } catch { }  // é da raiz, some junto de todo modo
        _boneco = null; _poolable = null;
        // Resets the attempt counter, so the next open can try building the preview again.
        _copias.Clear(); _tentou = 0; _proxBoneco = 0; _temPerfil = false;
    }

    /// Monta o boneco da prévia: no jogo, um objeto que recebe as cópias das camadas do jogador;
    /// no menu, uma cópia do PoolablePlayer da conta.
    private static bool MontarBoneco()
    {
        // At most 7 attempts per open, 0.5 s apart: `_tentou` runs from 1 to 7, after which the
        // check on 7 refuses.
        if (_boneco != null) return true;   // já montado
        if (_tentou > 6 || Time.unscaledTime < _proxBoneco) return false;
        _proxBoneco = Time.unscaledTime + 0.5f;
        _tentou++;

        try
        {
            // (1) Com jogador: um objeto vazio; as camadas do corpo são copiadas a cada quadro.
            var l = PlayerControl.LocalPlayer;
            if (l != null && l.cosmetics != null)
            {
                // In-game path: an empty holder that Copiar fills each frame with copies of the
                // player's sprites.
                _boneco = new GameObject("RaldeVel_previa");
                _boneco.transform.SetParent(_raiz.transform, false);
                _boneco.layer = _objCamada;
                return true;
            }

            // (2) No menu, antes da partida: o jogo põe o boneco da conta, já vestido.
            PoolablePlayer modelo = null;
            try
            {
                if (DestroyableSingleton<AccountManager>.InstanceExists)
                {
                    var at = DestroyableSingleton<AccountManager>.Instance.accountTab;
                    if (at != null) modelo = at.playerImage;
                }
            }
            catch { }

            // Without the account tab, the first PoolablePlayer found, inactive ones included,
            // whose name lacks that prefix.
            if (modelo == null)
                foreach (var p in Object.FindObjectsOfType<PoolablePlayer>(true))
                    if (p != null && !p.name.StartsWith("BelreRen")) { modelo = p; break; }
            if (modelo == null) return false;

            // The clone gets no AspectPosition (removed immediately, so it cannot move the clone
            // this frame), disabled colliders, the window's layer on every child, and an identity
            // local transform.
            _boneco = Object.Instantiate(modelo.gameObject, _raiz.transform);
            _boneco.name = "RaldeVel_previa";
            foreach (var ap in _boneco.GetComponentsInChildren<AspectPosition>(true)) Object.DestroyImmediate(ap);
            foreach (var c in _boneco.GetComponentsInChildren<Collider2D>(true)) c.enabled = false;
            foreach (var t in _boneco.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = _objCamada;
            _boneco.transform.localRotation = Quaternion.identity;
            _boneco.transform.localScale = Vector3.one;
            if (!_boneco.activeSelf) _boneco.SetActive(true);

            _poolable = _boneco.GetComponent<PoolablePlayer>();
            try { _poolable.UpdateFromDataManager(PlayerMaterial.MaskType.None); } catch { } // a roupa e a skin escolhidas
            try { _poolable.ToggleName(false); } catch { }
            try { _poolable.TogglePet(false); } catch { }
            // Turns off mask interaction, so the clone is not clipped by a scene mask.
            foreach (var sr in _boneco.GetComponentsInChildren<SpriteRenderer>(true))
                try { sr.maskInteraction = SpriteMaskInteraction.None; } catch { }

            return true;
        }
        catch (System.Exception e) { Ultimo = "boneco: " + e.Message; return false; }
    }

    /// A lista de recursos do boneco: na prévia do menu é a do PoolablePlayer; no jogo, a do jogador.
    private static CosmeticsLayer Cosmeticos()
    {
        // The menu copy's cosmetics come first; otherwise the local player's; null if neither can
        // be read.
        try { if (_poolable != null) return _poolable.cosmetics; } catch { }
        try { return PlayerControl.LocalPlayer != null ? PlayerControl.LocalPlayer.cosmetics : null; }
        catch { return null; }
    }

    /// <summary>
    /// Pooled copy renderers under the preview holder, reused by index on every Copiar call.
    /// </summary>
    private static readonly List<(SpriteRenderer orig, SpriteRenderer cop, Transform t)> _copias = new();

    /// Copia as camadas visíveis do jogador (corpo, roupa e o que estiver perto) para o boneco da prévia.
    private static Bounds? Copiar(float cx, float cy, float altura)
    {
        // Example of the scale: a body sprite 1.2 high with lossyScale 0.5 measures 0.6, so altura
        // 1.72 gives esc 2.87. Every copy keeps its offset from the player root times esc.
        var alvo = PlayerControl.LocalPlayer;
        var corpo = alvo.cosmetics.currentBodySprite != null ? alvo.cosmetics.currentBodySprite.BodySprite : null;
        if (corpo == null || corpo.sprite == null) return null;

        float corpoAltura = corpo.sprite.bounds.size.y * System.Math.Abs(corpo.transform.lossyScale.y);
        var origem = alvo.transform;
        float esc = altura / System.Math.Max(0.1f, corpoAltura);
        int k = 0;

        // Camadas maiores que o corpo ou longe dele ficam de fora.
        foreach (var sr in alvo.GetComponentsInChildren<SpriteRenderer>(false))
        {
            if (sr == null || !sr.enabled || sr.sprite == null) continue;
            string nome = sr.gameObject.name ?? "";
            var pb = sr.bounds;
            // Skips layers larger than 2.2 in either direction, layers farther than 1.10 from the
            // body, and any whose name starts with "BelreRen".
            if (pb.size.x > 2.2f || pb.size.y > 2.2f || nome.StartsWith("BelreRen")) continue;
            var pos = sr.transform.position;
            // Layers more than 1.10 world units from the body center are skipped as well.
            if (Vector2.Distance(pos, corpo.transform.position) > 1.10f) continue;

            while (_copias.Count <= k)
            {
                var go = new GameObject("RaldeVel_copia");
                go.transform.SetParent(_boneco.transform, false);
                go.layer = _objCamada;
                _copias.Add((null, go.AddComponent<SpriteRenderer>(), go.transform));
            }
            var cop = _copias[k].cop;
            if (!cop.gameObject.activeSelf) cop.gameObject.SetActive(true);
            cop.sprite = sr.sprite;
            cop.sharedMaterial = sr.sharedMaterial;   // cor do corpo e do sombreamento do jogo
            cop.color = sr.color;
            cop.flipX = sr.flipX; cop.flipY = sr.flipY;
            cop.maskInteraction = SpriteMaskInteraction.None; // a prévia fica fora da máscara da partida
            cop.sortingLayerID = _sortLayer;
            // Keeps the original order modulo 8 on top of 12020, so the copies stay above the
            // panel and keep their relative layering.
            cop.sortingOrder = 12020 + (sr.sortingOrder % 8);

            var rel = pos - origem.position;
            var es = sr.transform.lossyScale;
            // The body's own height above the root is subtracted, so the body copy lands exactly
            // at height cy. Depth differences are kept at 20%.
            cop.transform.localPosition = new Vector3(
                cx + rel.x * esc,
                cy + (rel.y - (corpo.transform.position.y - origem.position.y)) * esc,
                PreviaZ + rel.z * 0.20f);
            cop.transform.localScale = new Vector3(es.x * esc, es.y * esc, 1f);
            cop.transform.localRotation = Quaternion.identity;
            k++;
        }
        // Hides copies left over from a frame that had more layers.
        for (int i = k; i < _copias.Count; i++) if (_copias[i].cop.gameObject.activeSelf) _copias[i].cop.gameObject.SetActive(false);

        // A prévia do braço usa a área da cópia do corpo.
        for (int i = 0; i < k; i++)
            if (_copias[i].cop.sprite != null && corpo.sprite != null && _copias[i].cop.sprite.Pointer == corpo.sprite.Pointer)
                return _copias[i].cop.bounds;
        return null;
    }

    /// O PoolablePlayer do menu: encaixado na altura e no lugar do desenho.
    private static Bounds? Poolable(float cx, float cy, float altura)
    {
        SpriteRenderer corpo = null;
        try { corpo = _poolable.cosmetics.currentBodySprite.BodySprite; } catch { }
        if (corpo == null || corpo.sprite == null) return null;

        var t = _boneco.transform;
        var b0 = corpo.bounds;
        float atual = b0.size.y / System.Math.Max(0.0001f, _raiz.transform.localScale.y);
        if (atual < 0.01f) return null;
        float fator = altura / atual;
        if (Mathf.Abs(fator - 1f) > 0.01f)
            t.localScale = new Vector3(t.localScale.x * fator, t.localScale.y * fator, 1f);

        var alvo = _raiz.transform.TransformPoint(new Vector3(cx, cy, PreviaZ));
        // Moves the clone so the body's bounds center lands on the target point, with z taken from
        // the target.
        var b = corpo.bounds; var c0 = b.center;
        t.position += new Vector3(alvo.x - c0.x, alvo.y - c0.y, alvo.z - t.position.z);

        // Todo o boneco vai para a frente do painel.
        int topo = int.MaxValue;
        foreach (var r1 in _boneco.GetComponentsInChildren<Renderer>(true))
            if (r1 != null && r1.sortingOrder < topo) topo = r1.sortingOrder;
        foreach (var r2 in _boneco.GetComponentsInChildren<Renderer>(true))
        {
            if (r2 == null) continue;
            if (r2.sortingLayerID != _sortLayer) r2.sortingLayerID = _sortLayer;
            if (topo < ORDEM) r2.sortingOrder = r2.sortingOrder - topo + ORDEM + 20;
        }
        return corpo.bounds;
    }

    /// Momento a momento: monta o boneco, reencaixa, e desenha os braços em cima.
    private static void Previa()
    {
        try
        {
            if (!MontarBoneco()) return;
            if (!_boneco.activeSelf) _boneco.SetActive(true);

            float bx = PreviaX, by = PreviaY, alt = PreviaAltura;
            // The menu clone is placed by Poolable, and the in-game holder is filled by Copiar;
            // without body bounds the arms are hidden.
            Bounds? b = _poolable != null ? Poolable(bx, by, alt) : Copiar(bx, by, alt);
            if (b == null) { _pe?.Esconder(); _pd?.Esconder(); return; }
            var bb = b.Value;

            var a = Aparencias.Minha;
            // Quality is set to Alta right after creation, so this runs only when the drawings are
            // missing.
            if (_pe == null || _qualidadeP != Qualidade.Alta)
            {
                _pe = new DesenhoDoBraco("RaldeVel_previaE", Qualidade.Alta, 0);
                _pd = new DesenhoDoBraco("RaldeVel_previaD", Qualidade.Alta, 0);
                _qualidadeP = Qualidade.Alta;
            }
            _pe.CamadaDoObjeto(_objCamada);
            _pd.CamadaDoObjeto(_objCamada);

            // O lado para onde o corpo olha decide qual ombro é o de trás.
            var cosInfo = Cosmeticos();
            bool fx = false;
            try { if (cosInfo.currentBodySprite != null && cosInfo.currentBodySprite.BodySprite != null) fx = cosInfo.currentBodySprite.BodySprite.flipX; } catch { }
            float dir = fx ? -1f : 1f;
            // Shoulders from the body bounds: one at +0.72 half-widths and one at -0.48
            // half-widths, on sides chosen by dir. When not flipped, ombroD is the back shoulder
            // and ombroE the front one.
            float hw = bb.extents.x, hh = bb.extents.y, h = hh * 2f;
            var cl = new V2(bb.center.x, bb.center.y);                    // o centro do torso
            var ombroE = cl + new V2(dir * 0.72f * hw, 0);
            var ombroD = cl + new V2(-dir * 0.48f * hw, 0.02f * hh);
            var ombro = dir > 0 ? ombroD : ombroE;                            // o ombro de trás
            var omDaFrente = dir > 0 ? ombroE : ombroD;                            // o ombro da frente

            // O braço de trás sobe atrás do corpo; o da frente balança.
            float tSeg = Time.unscaledTime;
            // Hand offsets are in body heights and sway with sine waves of 3.1 and 1.9 rad/s.
            var maoT = ombro + new V2(-0.36f, 0.22f + 0.05f * Mathf.Sin(tSeg * 3.1f)) * h;
            var maoF = omDaFrente + new V2(0.40f, -0.02f + 0.03f * Mathf.Sin(tSeg * 1.9f)) * h;
            float zR = _raiz.transform.position.z
                     + (PreviaZ - 0.10f) * System.Math.Sign(_cam.transform.forward.z == 0 ? 1 : _cam.transform.forward.z);

            // Gray skin and shadow remain if the palette lookup fails.
            var corDaPele = new Color32(200, 200, 200, 255);
            var corDaSombra = new Color32(120, 120, 120, 255);
            try
            {
                int cor = CorDoMeuBoneco();
                corDaPele = Palette.PlayerColors[cor];
                corDaSombra = Palette.ShadowColors[cor];
            }
            catch { }

            bool temManga = false;
            var mangaCor = new Color32(0, 0, 0, 0);
            var mangaSombra = new Color32(0, 0, 0, 0);
            try
            {
                // Sleeve color from the current skin: a null result means no sleeve, and the shade
                // is Manga.Escura at 0.72.
                var m = Manga.Cor(
                    PlayerControl.LocalPlayer != null ? PlayerControl.LocalPlayer.Data.DefaultOutfit.SkinId : DataManager.Player.Customization.Skin,
                    Manga.Quadro(cosInfo), a.Estilo != 0);
                if (m != null) { temManga = true; mangaCor = m.Value; mangaSombra = Manga.Escura(m.Value, 0.72f); }
            }
            catch { }

            // The chosen appearance may then change whether there is a sleeve and its colors.
            Aparencias.MangaDe(in a, ref temManga, ref mangaCor, ref mangaSombra);

            var cores = Aparencias.Cores(in a, corDaPele, corDaSombra, temManga, mangaCor, mangaSombra);

            // O perfil só é recalculado quando a aparência muda, para a prévia não tremer.
            if (!_temPerfil || !a.Equals(_perfilDe))
            {
                // The base profile is copied and then multiplied, so the shared Ajustes.Perfil
                // itself never changes.
                Aparencias.Medidas(in a, out float mOmbro, out float mPunho, out float mMao, out float mCont);
                _perfilP = Ajustes.Perfil.Copia();
                _perfilP.RaioOmbro *= mOmbro;
                _perfilP.RaioPunho *= mPunho;
                _perfilP.RaioPalma *= mMao;
                _perfilP.RaioDedo *= mMao;
                _perfilP.ComprimentoDedo *= mMao;
                _perfilP.Contorno *= mCont;
                _perfilDe = a;
                _temPerfil = true;
            }

            float t = Time.unscaledTime;
            // Back arm: side -1, never closed, hand direction wobbling by ±0.35. Front arm: side
            // 1, closing = clamp01(1.6·sin), which is fully closed whenever sin is 0.625 or more.
            Braco(_pe, ombro, maoT, -1, h, in a, in cores, temManga, cl, hw, hh, dir, zR, 0f, Mathf.Sin(t * 3.1f) * 0.35f);
            Braco(_pd, omDaFrente, maoF, 1, h, in a, in cores, temManga, cl, hw, hh, dir, zR,
                Mathf.Clamp01(Mathf.Sin(t * 1.3f) * 1.6f), 0);
        }
        catch (System.Exception e) { Ultimo = "prévia: " + e.Message; }
    }

    private static void Braco(DesenhoDoBraco des, V2 ombro, V2 mao, int lado, float H, in Aparencia a,
                              in CoresDoBraco cores, bool temManga, V2 centro, float meiaL, float meiaA, float f,
                              float z = 0f, float fecha = 0f, float gira = 0f)
    {
        // The curve's control points come from the base profile, while the drawing uses the scaled
        // `_perfilP`.
        Ajustes.Modelo.Curva(Ajustes.Perfil, H, ombro, mao, lado, out var c1, out var c2);
        var p = new PoseDesenho
        {
            Ombro = ombro, C1 = c1, C2 = c2, Mao = mao,
            DirMao = (mao - c2).Norm(new V2(lado, 0)).Gira(gira),
            Escala = H, Lado = lado, Fechamento = fecha, Virada = 1f,
            SombraDir = new V2(-f * 0.5f, -0.86f).Norm(new V2(0, -1)),
            TemCorpo = true, CorpoCentro = centro + new V2(f * 0.15f * meiaL, -0.03f * meiaA),
            CorpoRx = 0.77f * meiaL, CorpoRy = 0.92f * meiaA,
            Manga = temManga ? (a.Estilo == 2 ? Ajustes.Perfil.Comprimento * H * 0.92f : 0.30f * H) : 0f,
            MangaMax = a.Estilo == 2 ? 0.9f : 0f,
            Luva = a.Luva,
        };
        des.Luva(a.TemLuva);
        des.Desenhar(_perfilP, in p, z, in cores, 1f, _sortLayer, 12060);
    }

    /// <summary>
    /// One-line diagnostic; while the window is open it also lists every row with its current
    /// value.
    /// </summary>
    public static string Resumo()
    {
        string s = "personalizar: aberta=" + Aberta + " aba=" + _aba + " pecas=" + _np + " textos=" + _nt
            + " desenho=" + (_doJogo ? "jogo" : "antigo") + " cliques=" + Cliques
            + " ultimo=[" + Ultimo + "] boneco=" + (_boneco != null)
            + (_poolable != null ? " (menu)" : "");
        if (Aberta)
            foreach (var l in Linhas())
                s += " | " + l.Nome + " = " + l.Valor();
        return s;
    }

    // | Desenho no mesmo formato dos outros menus, do jeito que o jogo desenha |
    //
    // Os botões, as caixas de valor, as marcas e as bolinhas são cópias das peças do próprio jogo
    // (PecasDoJogo). Se elas faltarem, o desenho antigo fica como alternativa.

    internal static bool DoJogo => _doJogo;

    // A prévia fica dentro da janela, ao lado das linhas.
    private static float PreviaX => _doJogo ? 3.24f : -3.42f;
    private static float PreviaY => _doJogo ? -0.35f : -0.30f;
    private static float PreviaAltura => _doJogo ? 1.42f : 1.72f;
    private static float PreviaZ => _doJogo ? -0.35f : -0.03f;

    /// <summary>
    /// Closures that repaint the values on the existing pieces; MontarDoJogo runs them all on every
    /// rebuild.
    /// </summary>
    private static readonly List<System.Action> _atualiza = new();
    private static readonly PecasDoJogo.Botao[] _prontos = new PecasDoJogo.Botao[4];
    /// <summary>
    /// Tab name plus row names of the last built list; when the computed signature differs, the
    /// list is rebuilt.
    /// </summary>
    private static string _assinatura = "";

    private static void DesenhoFechar()
    {
        // Clears the game-layout references; the objects themselves die with the root or the
        // panel.
        _painel = null; _lista = null; _mold = null; _assinatura = "";
        _atualiza.Clear();
        _prontos[0] = _prontos[1] = _prontos[2] = _prontos[3] = null;
        _rolagem = _rolMax = 0f;
        _fixos = 0;
        _doJogo = false;
        _arrasta = 0; _apertado = -1;
    }

    /// Põe a peça copiada na camada e na ordem de desenho do painel.
    private static void Vestir(GameObject go, Transform pai)
    {
        PecasDoJogo.Vestir(go, pai, _objCamada, _sortLayer, ORDEM);
    }

    /// <summary>
    /// Game-piece layout. It returns false without `_semPecas` when the room is missing, so a later
    /// dirty frame tries again. An exception destroys the panel and sets `_semPecas`, so only the
    /// fallback is used until the next Abrir.
    /// </summary>
    private static bool MontarDoJogo()
    {
        try
        {
            if (_painel == null)
            {
                _doJogo = false;
                if (PecasDoJogo.Sala() == null) return false;
                // The fixed areas (tabs, presets, X) are registered in MontarMoldura, so the list
                // starts empty here.
                _cliques.Clear();
                _sobre = -1;
                if (!MontarMoldura()) return false;
                _doJogo = true;
            }

            // Monta a lista de novo quando troca de aba ou muda o conjunto de linhas.
            var linhas = Linhas();
            string forma = _aba.ToString();
            foreach (var l in linhas) forma += "|" + l.Nome;
            if (forma != _assinatura)
            {
                // A new tab resets the scroll. The same tab with a different row set, for example
                // after the touch HUD toggles, keeps it.
                if (!_assinatura.StartsWith(_aba.ToString())) _rolagem = 0f;
                _assinatura = forma;
                MontarLista(linhas);
            }

            // Highlights the tab button whose number matches the open tab.
            for (int i = 0; i < 2; i++)
                if (_mold.Abas[i] != null) { _mold.Abas[i].EhEscolhido = (int)_aba == i + 1; _mold.Abas[i].Pintar(); }
            if (_mold.Nota != null)
                _mold.Nota.text = _aba == Aba.Aparencia
                    ? "O braço é da cor do boneco. Alcance e força são iguais para todos."
                    : _aba == Aba.Controles
                        ? HudCelular.Ligado ? "O lugar de cada botão também muda no Personalizar HUD."
                                            : "Clique numa tecla e aperte a nova. Esc desiste, Delete tira."
                        : "Volume, qualidade e dicas. Só mudam no seu jogo.";
            foreach (var f in _atualiza) f();
            // A zero step re-clamps the scroll to a `_rolMax` that may have shrunk, and re-places
            // the list and the handle.
            Rolar(0f);
            return true;
        }
        catch (System.Exception e)
        {
            Ultimo = "desenho do jogo: " + e.Message;
            try { if (_painel != null) Object.Destroy(_painel); } catch { }
            DesenhoFechar();
            _cliques.Clear();
            _sobre = -1;
            _semPecas = true; // daqui em diante, o desenho antigo
            return false;
        }
    }

    /// <summary>
    /// Builds the panel and the copied frame, then adds the fixed click areas. `_fixos` remembers
    /// their count for MontarLista.
    /// </summary>
    private static bool MontarMoldura()
    {
        _painel = new GameObject("painel") { layer = _objCamada };
        _painel.transform.SetParent(_raiz.transform, false);
        _painel.transform.localScale = new Vector3(1f, 1f, ZP);

        _mold = PecasDoJogo.CopiarMoldura();
        if (_mold == null) return false;

        var raiz = _mold.Go;
        raiz.name = "moldura";
        raiz.transform.localPosition = new Vector3(0, SOBE, 0);
        raiz.transform.localRotation = Quaternion.identity;
        raiz.transform.localScale = Vector3.one;
        Vestir(raiz, _painel.transform);
        // The position is set again after Vestir, so the SOBE lift holds no matter what Vestir did
        // to it.
        raiz.transform.localPosition = new Vector3(0, SOBE, 0);

        // Enlarges the frame's background to 40 by 30, so it covers the screen behind the window.
        if (_mold.Fundo != null) _mold.Fundo.localScale = new Vector3(40f, 30f, 1f);
        if (_mold.Titulo != null)
        {
            _mold.Titulo.text = "CONTROLES E CONFORTO";
            _mold.Titulo.enableWordWrapping = false;
            Por(_mold.Titulo.transform, -3.33f, 1.8f);
        }
        if (_mold.Quadro != null) _mold.Quadro.localPosition = new Vector3(0, 0.22f, _mold.Quadro.localPosition.z);

        // As abas viram CONTROLES e CONFORTO; a terceira some.
        string[] nomes = { "CONTROLES", "CONFORTO" };
        for (int i = 0; i < 2; i++)
        {
            var aba = (Aba)(i + 1);
            var b = _mold.Abas[i];
            if (b == null || b.Go == null) continue;
            b.Tamanho(3.29f, 0.6f, TextAlignmentOptions.Center, 4.2f);
            if (b.Texto != null) b.Texto.text = nomes[i];
            b.Go.transform.localScale = new Vector3(0.84f, 0.84f, 1f);
            // Both tabs go in a column on the left, 0.53 apart, with hit areas the same size as
            // the scaled buttons.
            Por(b.Go.transform, -3.36f, -0.01f - 0.53f * i);
            Clicavel(nomes[i], -3.36f, -0.01f - 0.53f * i, 2.76f, 0.51f,
                      () => _aba = aba, b);
        }
        // The copied frame's third tab is hidden.
        if (_mold.Abas[2] != null && _mold.Abas[2].Go != null) _mold.Abas[2].Go.SetActive(false);

        // Os prontos embaixo, em tamanho de rodapé.
        var prontos = new[] { "RECOMENDADO", "LEVE", "CANHOTO", "RESTAURAR" };
        for (int i = 0; i < 4; i++)
        {
            int k = i;
            // A 2 by 2 grid: i = 3 gives bx = -4.06 + 1.4 = -2.66 and by = -1.52 - 0.40 = -1.92.
            float bx = -4.06f + 1.4f * (i % 2), by = -1.52f - 0.40f * (i / 2);
            var b = PecasDoJogo.CopiarBotao(PecasDoJogo.Sala().GameSettingsButton);
            b.Tamanho(2.72f, 0.7f, TextAlignmentOptions.Center, 5.4f);
            if (b.Texto != null) b.Texto.text = prontos[i];
            Vestir(b.Go, _mold.Go.transform);   // dentro da moldura, não só no painel
            b.Go.transform.localScale = new Vector3(0.50f, 0.50f, 1f);
            Por(b.Go.transform, bx, by);
            b.Pintar();
            _prontos[i] = b;
            Clicavel(prontos[i], bx, by, 1.38f, 0.38f, () => ApertarPronto(k), b);
        }

        if (_mold.X != null)
        {
            // The close area is measured from the X's visible sprites, with at least 0.62 per
            // side. Hover shows the over object and hides the normal one when both exist.
            CaixaDe(_mold.X, out float cx, out float cy, out float cw, out float ch);
            var m = _mold;
            if (cw > 0.05f)
                Clicavel("X", cx, cy, System.Math.Max(0.62f, cw), System.Math.Max(0.62f, ch), Fechar,
                    sobre =>
                    {
                        if (m.XNormal != null) m.XNormal.SetActive(!sobre || m.XSobre == null);
                        if (m.XSobre != null) m.XSobre.SetActive(sobre);
                    }, m.XClique, m.XPassa);
        }

        if (_mold.Sombra != null) _mold.Sombra.gameObject.SetActive(false);
        // Track and handle of the scrollbar; MontarLista shows them only when the list can scroll.
        if (_mold.Trilho != null) { Por(_mold.Trilho, XBARRA, BARRAY); _mold.Trilho.localScale = new Vector3(0.02f, BARRAH, 1f); }
        if (_mold.Alca != null) _mold.Alca.localScale = new Vector3(0.14f, 0.6f, 1f);

        _lista = new GameObject("lista") { layer = _objCamada };
        _lista.transform.SetParent(_painel.transform, false);
        // The list sits at z -6 inside the panel, which with the panel's ZP z scale is only 0.06
        // in front.
        _lista.transform.localPosition = new Vector3(0, 0, -6f);
        // Every area up to this count is fixed; MontarLista removes only the ones after it.
        _fixos = _cliques.Count;
        return true;
    }

    private static void Por(Transform t, float x, float y)
    {
        // Moves a transform to a root-local x, y and keeps its current world z.
        var w = _raiz.transform.TransformPoint(new Vector3(x, y, 0f));
        t.position = new Vector3(w.x, w.y, t.position.z);
    }

    /// <summary>
    /// Union of the bounds of the enabled sprites, converted to root-local units; all zeros when
    /// there is none.
    /// </summary>
    private static void CaixaDe(GameObject go, out float cx, out float cy, out float w, out float h)
    {
        cx = cy = w = h = 0f;
        bool primeiro = false;
        Bounds b = default;
        foreach (var sr in go.GetComponentsInChildren<SpriteRenderer>(false))
        {
            if (sr == null || sr.sprite == null || !sr.enabled) continue;
            if (!primeiro) { b = sr.bounds; primeiro = true; }
            else b.Encapsulate(sr.bounds);
        }
        if (!primeiro) return;

        var o = _raiz.transform.position;
        var s = _raiz.transform.localScale;
        cx = (b.center.x - o.x) / s.x;
        cy = (b.center.y - o.y) / s.y;
        w = b.size.x / s.x;
        h = b.size.y / s.y;
    }

    // | Rolagem |
    // A lista pode ser maior que a área visível. Ela rola com a rodinha, arrastando o miolo ou
    // arrastando a barra; a lista guarda o próprio deslocamento.
    private const float VX0 = -1.72f, VX1 = 4.42f, VY0 = -2.12f, VY1 = 2.12f;
    // A barra é só um retângulo fino, sem região clicável própria.
    private const float XBARRA = 4.66f, BARRAY = -0.16f, BARRAH = 3.70f;

    /// <summary>
    /// Scroll offset, from 0 up to `_rolMax`; Rolar keeps it in that range.
    /// </summary>
    private static float _rolagem, _rolMax;
    private static int _fixos;

    private static void Clicavel(string nome, float x, float y, float w, float h, System.Action a,
                                 PecasDoJogo.Botao b, bool rola = false)
    {
        // Button overload: hover repaints the piece, and its sounds are passed through.
        Clicavel(nome, x, y, w, h, a, b != null ? new System.Action<bool>(s => b.Pintar(s)) : null,
                 b?.SomClique, b?.SomSobre, rola);
    }

    private static void Clicavel(string nome, float x, float y, float w, float h, System.Action a,
                                 System.Action<bool> sobre, AudioClip clique, AudioClip passa, bool rola = false)
    {
        // Cada componente já tem o seu som; se este passar só um ou nenhum, o que for conhecido
        // serve nos outros.
        if (clique == null) clique = _somClique; else if (_somClique == null) _somClique = clique;
        if (passa == null) passa = _somSobre; else if (_somSobre == null) _somSobre = passa;
        _cliques.Add(new Clique { Nome = nome, X = x, Y = y, W = w, H = h, A = a,
            Sobre = sobre, SomClique = clique, SomSobre = passa, Rola = rola });
    }

    private static void MontarLista(List<Linha> linhas)
    {
        // The hovered index is forgotten only if it points into the part being removed.
        if (_sobre >= _fixos) _sobre = -1;
        _cliques.RemoveRange(_fixos, _cliques.Count - _fixos);
        _atualiza.Clear();
        // Destroy takes effect at the end of the frame, so the old rows stay visible for this
        // frame while the new ones are added.
        for (int i = _lista.transform.childCount - 1; i >= 0; i--)
            Object.Destroy(_lista.transform.GetChild(i).gameObject);

        bool ap = _aba == Aba.Aparencia;
        float lOut = VX0 + (ap ? 0f : 0.12f);
        float rOut = ap ? 2.06f : 4.40f;
        float h = ap ? 0.60f : 0.64f;
        float passoLinha = ap ? 0.45f : 0.47f;

        // As máscaras cobrem a área da lista.
        foreach (var camada in new[] { _mold.Mascara, _mold.MascaraFundo })
            if (camada != null)
            {
                float ea = -1.82f, ed = ap ? rOut + 0.06f : 4.52f;
                camada.localScale = new Vector3(ed - ea, 4.24f, 1f);
                Por(camada, (ea + ed) * 0.5f, 0f);
            }

        // Walks y down from the top. Example: 10 desktop control rows at 0.47 end at 2.06 - 4.7 =
        // -2.64, giving `_rolMax` = -2.12 + 2.64 + 0.08 = 0.60.
        float y = 2.06f;
        foreach (var l in linhas)
        {
            // Each row takes one passoLinha. The color row takes half a step, and the dots below it
            // take as much height as their rows need.
            y -= passoLinha * 0.5f;
            if (l.Especiais != null)
            {
                LinhaDeCor(l, lOut, rOut, y, h);
                y -= passoLinha * 0.5f;
                Bolinhas(l, lOut, rOut, ref y);
            }
            else
            {
                if (l.Liga != null) LinhaDeMarca(l, lOut, rOut, y, h);
                else LinhaDeValor(l, lOut, rOut, y, h);
                y -= passoLinha * 0.5f;
            }
        }
        _rolMax = System.Math.Max(0f, VY0 - y + 0.08f);

        // Track and handle show only when at least 0.02 of scrolling exists.
        if (_mold.Trilho != null) _mold.Trilho.gameObject.SetActive(_rolMax > 0.02f);
        if (_mold.Alca != null) _mold.Alca.gameObject.SetActive(_rolMax > 0.02f);
    }

    private static float LarguraDoValor(float L)
    {
        // Os botões do mouse têm de caber junto da linha inteira, senão passam do contorno branco.
        return System.Math.Min(3.9f, System.Math.Max(2.86f, L * 0.42f));
    }

    // Rótulo na esquerda, com o fundo dele ocupando o espaço até a caixa de valor.
    private static void Rotulo(TMP_Text t, SpriteRenderer fundo, string nome, float L, float lv)
    {
        // Example: L 10 and lv 3.9 give rotW 5.98 centered at -2.01.
        float rotW = L - lv - 0.12f;                 // até as caixas da direita
        float rotX = -L * 0.5f + rotW * 0.5f;        // centrado dentro do lugar dele
        if (fundo != null)
        {
            fundo.transform.localPosition = new Vector3(rotX, -OTexto, 0f);
            fundo.size = new Vector2(rotW, fundo.size.y);
        }
        if (t == null) return;
        t.text = nome;
        t.transform.localPosition = new Vector3(rotX - 0.06f, -OTexto, -3f);
        t.rectTransform.sizeDelta = new Vector2(rotW - 0.42f, 0.5f);
        t.enableWordWrapping = false;
        t.enableAutoSizing = true;
        t.fontSizeMax = 2.9f;
        t.fontSizeMin = 1.4f;
    }

    // Descida do rótulo e do fundo dele dentro da linha.
    private const float OTexto = 0.06f;

    /// <summary>
    /// Masks the piece, attaches it to the list, scales it, and lifts it 0.05 row scales.
    /// </summary>
    private static void PorLinha(GameObject go, float x, float y, float esc)
    {
        PecasDoJogo.Mascarar(go);
        Vestir(go, _lista.transform);
        go.transform.localScale = new Vector3(esc, esc, 1f);
        go.transform.localPosition = new Vector3(x, y + 0.05f * esc, 0f);
    }

    // Linha que mexe em alguma coisa: rótulo, caixa de valor e < >.
    private static void LinhaDeValor(Linha l, float xe, float xd, float y, float esc)
    {
        var p = PecasDoJogo.CopiarValor();
        // Row width in the piece's own units. Example from Controles: (4.40 + 1.60) / 0.64 =
        // 9.375, so lv = 3.9, lado = 4.6875, and the value cell center cxv = 2.7375.
        float L = (xd - xe) / esc;            // largura da linha, em unidades do menu
        float lv = LarguraDoValor(L);         // caixa de valor
        float lado = L * 0.5f;                // do centro do menu até a borda
        float cx = (xe + xd) * 0.5f;          // o centro da lista

        Rotulo(p.Titulo, p.Fundo, l.Nome, L, lv);

        // < valor >: a caixa do centro, setinha de cada lado. A caixa da tecla ocupa a célula toda.
        bool caixaUnica = l.Tecla != null;
        float botao = 0.45f;          // largura de cada setinha (a da tecla some)
        float passo = 0.1f;           // respiro entre caixas e bordas
        // Key rows use the whole cell; other rows lose two arrows and gaps: 3.9 - 2·0.55 = 2.8.
        float L2 = caixaUnica ? lv : lv - 2 * (botao + passo);
        float cxv = lado - lv * 0.5f; // o centro da célula de valor
        if (p.Caixa != null)
        {
            p.Caixa.transform.localPosition = new Vector3(cxv, -0.05f, 0f);
            // The width is given as L2 / 0.5, that is, twice L2 in the sprite's size units.
            p.Caixa.size = new Vector2(L2 / 0.5f, p.Caixa.size.y);
        }
        if (p.Valor != null)
        {
            p.Valor.transform.localPosition = new Vector3(cxv, -0.05f, -1f);
            p.Valor.rectTransform.sizeDelta = new Vector2(L2 - 0.16f, 0.44f);
            p.Valor.enableWordWrapping = false;
            p.Valor.enableAutoSizing = true;
            p.Valor.fontSizeMax = 2.8f;
            p.Valor.fontSizeMin = 1.2f;
        }
        if (p.Menos.Go != null)
        {
            p.Menos.Go.SetActive(!caixaUnica);
            p.Menos.Go.transform.localPosition = new Vector3(lado - lv + botao * 0.5f, -0.05f, 0f);
            p.Menos.Pintar(false);
        }
        if (p.Mais.Go != null)
        {
            p.Mais.Go.SetActive(!caixaUnica);
            p.Mais.Go.transform.localPosition = new Vector3(lado - botao * 0.5f, -0.05f, 0f);
            p.Mais.Pintar(false);
        }
        PorLinha(p.Go, cx, y, esc);

        // Altura clicável da linha.
        float altClique = 0.45f * System.Math.Max(1f, esc / 0.6f);
        if (caixaUnica)
        {
            System.Action<bool> sobreCaixa = s =>
            {
                if (p.Caixa != null && p.CaixaSobre != null)
                    p.Caixa.sprite = s || Capturando(l) ? p.CaixaSobre : p.CaixaNormal;
            };
            // Hit area in list units: the cell center and width are multiplied back by esc.
            Clicavel(l.Nome + ":tecla", cx + cxv * esc, y, lv * esc, altClique,
                     () => { _capturando = l; _ignoraAte = Time.unscaledTime + 0.15f; },
                     sobreCaixa, p.Mais.SomClique, p.Mais.SomSobre, true);
            // Shows the prompt in yellow while this row's key is being captured, and keeps the
            // over sprite on during the capture.
            _atualiza.Add(() =>
            {
                bool pedindo = Capturando(l);
                if (p.Valor != null) { p.Valor.text = pedindo ? "aperte uma tecla" : l.Valor(); p.Valor.color = pedindo ? new Color(1f, .92f, .2f) : Color.white; }
                sobreCaixa(false);
            });
            return;
        }
        // Each arrow's area spans the arrow plus its gap, widened by 0.08.
        float w = (botao + passo) * esc;   // a área clicável do < e do >
        Clicavel(l.Nome + ":-", cx + (lado - lv + botao * 0.5f) * esc, y, w + 0.08f, altClique,
                 () => l.Mudar(-1), p.Menos.Pintar, p.Menos.SomClique, p.Menos.SomSobre, true);
        Clicavel(l.Nome + ":+", cx + (lado - botao * 0.5f) * esc, y, w + 0.08f, altClique,
                 () => l.Mudar(1), p.Mais.Pintar, p.Mais.SomClique, p.Mais.SomSobre, true);
        _atualiza.Add(() => { if (p.Valor != null) p.Valor.text = l.Valor(); });
    }

    /// <summary>
    /// Compares config entries, because the row objects are rebuilt.
    /// </summary>
    private static bool Capturando(Linha l)
        => _capturando != null && _capturando.Tecla == l.Tecla;

    // Linha de marca: ligar e desligar, como as opções do jogo.
    private static void LinhaDeMarca(Linha l, float xe, float xd, float y, float esc)
    {
        var p = PecasDoJogo.CopiarMarca();
        float L = (xd - xe) / esc, cx = (xe + xd) * 0.5f, lado = L * 0.5f;
        float lv = LarguraDoValor(L), botao = lv;

        Rotulo(p.Titulo, p.Fundo, l.Nome, L, lv);

        // Places the check box inside the value cell, and the whole row width becomes the toggle's
        // hit area.
        float col = lado - botao + 0.27f;              // a célula da marca, dentro da linha
        if (p.Caixa != null) p.Caixa.localPosition = new Vector3(col - 0.98f, -0.04f, 0f);
        p.Pintar(false);
        PorLinha(p.Go, cx, y, esc);
        // A linha inteira liga e desliga.
        Clicavel(l.Nome + ":+", (xe + xd) * 0.5f, y, xd - xe, 0.45f, () => l.Mudar(1),
                 p.Pintar, p.SomClique, p.SomSobre, true);
        _atualiza.Add(() => { if (p.Marca != null) p.Marca.enabled = l.Liga() == true; });
    }

    // Cor da manga: os botões das opções especiais na linha; as cores vão nas bolinhas abaixo.
    private static void LinhaDeCor(Linha l, float xe, float xd, float y, float esc)
    {
        var p = PecasDoJogo.CopiarValor();
        float L = (xd - xe) / esc;
        float lv = LarguraDoValor(L);
        float lado = L * 0.5f;
        float cx = (xe + xd) * 0.5f;                 // o centro da lista
        Rotulo(p.Titulo, p.Fundo, l.Nome, L, lv);

        // The copied value piece keeps only its label; the box, the value and the arrows are
        // hidden.
        foreach (var c in new[] { p.Caixa != null ? p.Caixa.gameObject : null,
                                   p.Valor != null ? p.Valor.gameObject : null, p.Menos.Go, p.Mais.Go })
            if (c != null) c.SetActive(false);
        PorLinha(p.Go, cx, y, esc);

        // The special buttons split the value cell. Example on Aparencia: L = 3.78 / 0.6 = 6.3, lv
        // = 2.86, so larg = 2.86·0.6·0.5 - 0.03 = 0.828.
        float larg = lv * esc * 0.5f - 0.03f;         // os botões dividem a célula de valor
        for (int k = 0; k < l.Especiais.Length; k++)
        {
            int v = k;
            var b = PecasDoJogo.CopiarBotao(PecasDoJogo.Sala().GameSettingsButton);
            b.Tamanho(larg / 0.4f, 0.84f, TextAlignmentOptions.Center, 6f);
            if (b.Texto != null) b.Texto.text = l.Especiais[k];
            PecasDoJogo.Mascarar(b.Go);
            Vestir(b.Go, _lista.transform);
            b.Go.transform.localScale = new Vector3(0.40f, 0.40f, 1f);
            float bx = cx + ((lado - lv) * esc + (larg + 0.06f) * (k + 0.5f));
            b.Go.transform.localPosition = new Vector3(bx, y, 0f);
            Clicavel(l.Nome + ":" + l.Especiais[k], bx, y, larg, 0.4f, () => l.Poe(v),
                     b, true);
            // A special button stays highlighted while the stored value equals its index.
            _atualiza.Add(() => { b.EhEscolhido = l.Le() == v; b.Pintar(); });
        }
    }

    // Uma bolinha por cor do jogo, em fileiras; y desce até depois da última fileira.
    private static void Bolinhas(Linha l, float xe, float xd, ref float y)
    {
        int n = Aparencias.CoresDoJogo;
        // Fewer columns on mobile, so each dot is larger. Dot size is 80% of the column pitch: a
        // 3.78-wide row with 9 columns gives a pitch of 0.42 and dots of 0.336.
        int cols = HudCelular.Ligado ? 7 : 9;
        float passo = (xd - xe) / cols;
        float d = passo * 0.8f;
        for (int k = 0; k < n; k++)
        {
            var b = PecasDoJogo.CopiarBolinha();
            if (b == null) return;
            // Dots start at 2, after the two special values, which matches the sleeve row's
            // encoding.
            int v = 2 + k;
            float bx = xe + passo * (k % cols + 0.5f);
            float by = y - passo * (k / cols + 0.5f);
            try
            {
                Color c = Palette.PlayerColors[k];
                c.a = 1f;
                if (b.Cor != null) b.Cor.color = c;
            }
            catch { }
            PecasDoJogo.Mascarar(b.Go);
            Vestir(b.Go, _lista.transform);
            float esc2 = d / System.Math.Max(0.05f, b.Lado);
            b.Go.transform.localScale = new Vector3(esc2, esc2, 1f);
            b.Go.transform.localPosition = new Vector3(bx, by, 0f);
            Clicavel(l.Nome + ":" + (k + 1), bx, by, passo, passo, () => l.Poe(v), b.Pintar,
                     b.SomClique, b.SomSobre, true);
            _atualiza.Add(() => { b.Escolhida = l.Le() == v; b.Pintar(); });
        }
        // Moves y below ceil(n / cols) rows of dots: 18 colors in 9 columns take 2 × 0.42 + 0.04 =
        // 0.88.
        y = y - (passo * ((n + cols - 1) / cols) + 0.04f);
    }

    // Arrasto em curso.
    private static int _arrasta;          // 1 miolo da lista, 2 barra
    private static float _yAperto, _rolAperto;
    private static bool _moveu;

    /// <summary>
    /// Fixed areas use the mobile margin. List items ignore it, count only inside the visible band,
    /// and compare against Y plus the current scroll.
    /// </summary>
    private static bool Dentro(in Clique c, float x, float y, float folga)
    {
        // O que rola com a lista soma a rolagem ao y e só vale dentro da faixa visível.
        if (!c.Rola) return System.Math.Abs(x - c.X) <= c.W * 0.5f * folga && System.Math.Abs(y - c.Y) <= c.H * 0.5f * folga;
        if (y > VY1 || y < VY0) return false;
        return System.Math.Abs(x - c.X) <= c.W * 0.5f
            && System.Math.Abs(y - (c.Y + _rolagem)) <= c.H * 0.5f;
    }

    private static void Rolar(float delta)
    {
        // The list moves up by the scroll. The handle goes from +1.55 above BARRAY at the top to
        // -1.55 at the end, so half of `_rolMax` puts it at BARRAY.
        _rolagem = Mathf.Clamp(_rolagem + delta, 0f, _rolMax);
        if (_lista != null) _lista.transform.localPosition = new Vector3(0, _rolagem, -6f);
        // A alça desce junto com a rolagem.
        if (_mold != null && _mold.Alca != null && _rolMax > 0.02f)
        {
            float fo = 1.55f; // curso da alça a partir do centro da barra
            var w2 = _raiz.transform.TransformPoint(new Vector3(XBARRA, BARRAY + Mathf.Lerp(fo, -fo, _rolagem / _rolMax), 0f));
            _mold.Alca.position = new Vector3(w2.x, w2.y, _mold.Alca.position.z);
        }
    }

    /// <summary>
    /// Ignores indexes that are out of range, and swallows errors from a piece's repaint.
    /// </summary>
    private static void Sobre(int i, bool s)
    {
        if (i < 0 || i >= _cliques.Count) return;
        try { _cliques[i].Sobre?.Invoke(s); } catch { }
    }

    /// <summary>
    /// Game-layout pointer handling. Each frame: hover, wheel, release wait, then press, hold or
    /// release. A click fires on release, only over the same area it was pressed on and only when
    /// nothing was dragged.
    /// </summary>
    private static void MouseDoJogo(float x, float y)
    {
        int sob = -1;
        for (int i = _cliques.Count - 1; i >= 0; i--)
        {
            var c = _cliques[i];
            if (Dentro(c, x, y, HudCelular.Ligado ? 1.08f : 1.0f)) { sob = i; break; }
        }
        // Enquanto a lista é arrastada, nada do miolo fica aceso.
        if (_arrasta == 1 && _moveu) sob = -1;
        // No celular, sem dedo na tela nada fica aceso.
        if (HudCelular.Ligado && !Input.GetMouseButton(0) && !Input.GetMouseButtonUp(0))
            sob = -1;
        if (sob != _sobre)
        {
            Sobre(_sobre, false);
            _sobre = sob;
            if (sob >= 0)
            {
                Sobre(sob, true);
                // No celular o som de passar tocaria a cada deslize do dedo.
                if (!HudCelular.Ligado) PecasDoJogo.Tocar(_cliques[sob].SomSobre);
            }
        }

        // A rodinha do mouse.
        float giro = 0f;
        try { giro = Input.mouseScrollDelta.y; } catch { }
        // One wheel notch upward (+1) scrolls 0.35 toward the top.
        if (System.Math.Abs(giro) > 0.01f && _rolMax > 0f) Rolar(-giro * 0.35f);

        if (_esperaSoltar) { if (!Input.GetMouseButton(0)) _esperaSoltar = false; return; }
        if (Input.GetMouseButtonDown(0))
        {
            // A press during a capture only cancels the capture, and then waits for the release.
            if (_capturando != null) { _capturando = null; _sujo = true; _esperaSoltar = true; return; }
            _apertado = sob; _yAperto = y; _rolAperto = _rolagem; _moveu = false;
            // A press within 0.22 of the bar (when the list can scroll) drags the bar; inside the
            // list rectangle it may drag the list; anywhere else it can only click.
            _arrasta = _rolMax > 0.02f && System.Math.Abs(x - XBARRA) < 0.22f && y <= VY1 && y >= VY0 ? 2
                     : x >= VX0 && x <= VX1 && y <= VY1 && y >= VY0 ? 1 : 0;
            return;
        }
        if (Input.GetMouseButton(0))
        {
            // Arrastando a barra, a posição dela define a rolagem.
            if (_arrasta == 2)
            {
                float fo = 1.55f;
                _moveu = true; // mexeu com a barra: não vale mais soltar uma caixa
                // The pointer's height on the bar sets the scroll: BARRAY + 1.55 gives 0, BARRAY
                // gives half, and BARRAY - 1.55 gives `_rolMax`.
                Rolar(Mathf.Clamp01((fo - (y - BARRAY)) / (2 * fo)) * _rolMax - _rolagem);
            }
            else if (_arrasta == 1 && _rolMax > 0.02f)
            {
                // Moving more than 0.16 units from the press turns the press into a list drag.
                if (!_moveu && System.Math.Abs(y - _yAperto) > 0.16f) _moveu = true; // passou de clique: é de arrastar
                // Moving the pointer up by d raises the scroll by d from its value at the press.
                if (_moveu) Rolar(_rolAperto + (y - _yAperto) - _rolagem);           // anda com o dedo
            }
            return;
        }
        if (!Input.GetMouseButtonUp(0)) return;
        int idx = _apertado;
        bool moveu = _moveu;
        _apertado = -1; _arrasta = 0; _moveu = false;
        // Soltou fora de onde apertou (ou rolando) não é clique nenhum.
        if (moveu || idx < 0 || idx != sob) return;
        Executar(idx);
    }

    /// <summary>
    /// Plays the area's click sound before running the action; a failure goes to Ultimo, and the
    /// layout is rebuilt next frame.
    /// </summary>
    private static void Executar(int i)
    {
        Cliques++;
        var c = _cliques[i];
        PecasDoJogo.Tocar(c.SomClique);
        try { c.A(); } catch (System.Exception e) { Ultimo = "clique: " + e.Message; }
        _sujo = true;
    }
}
