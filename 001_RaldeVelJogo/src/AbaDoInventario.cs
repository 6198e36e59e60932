/*
 * Adds an arms tab to the wardrobe menu. On first open, MontarPagina clones the game's hats tab
 * page, strips its game scripts and fills it with sections of choice items laid out on the hats
 * grid, and MontarControles clones the equip button as a controls button. Entrada reads per-frame
 * mouse input (hover, wheel, drag, press and release edges) and sends clicks to AbrirAba,
 * ClicarControles or Escolher. Escolher writes the choice through the section's setter and resets
 * _assinatura, so Miniaturas redraws the thumbnails, which Pintar and Triangulo rasterise in
 * software. Previa draws two arms over the preview player, and Trocar drops everything built on a
 * previous menu, since all state is static and serves one menu at a time.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using TMPro;
using RaldeVel.Nucleo;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>
/// A aba dos BRAÇOS no inventário.
///
/// A página é uma cópia da aba de chapéus do jogo (janela de rolagem, barra e
/// título), com a nossa lista de escolhas dentro: estilo e cor da manga, luva,
/// tamanho da mão, grossura do braço, contorno e quando mostrar os braços no
/// inventário. O botão de equipar do jogo é copiado como "CONTROLES E CONFORTO".
/// Os braços também são desenhados em cima do boneco da prévia do inventário.
/// </summary>
internal static partial class AbaDoInventario
{
    /// <summary>
    /// True only while our page is shown; only AbrirAba, FecharAba and Trocar change it, and it
    /// makes the preview arms always visible and animated.
    /// </summary>
    public static bool Aberta { get; private set; }
    /// <summary>
    /// Counts clicks on the tab, on the controls button and on list items; it is only reported in
    /// Resumo.
    /// </summary>
    public static int  Cliques;
    /// <summary>
    /// Incremented each time AbrirAba actually opens the page, not on repeated clicks while it is
    /// already open.
    /// </summary>
    public static int  Abriu;
    public static bool MenuAberto { get; private set; }
    /// <summary>
    /// Human-readable status, overwritten by each build step, failure or tab change; Resumo
    /// includes it for diagnosis.
    /// </summary>
    public static string Estado = "";
    /// <summary>
    /// The last choice made, as "section title: item name", or the controls button label.
    /// </summary>
    public static string UltimoItem = "";

    // Componentes que ficam na cópia da página; todo o resto (scripts do jogo) sai.
    private static readonly HashSet<string> FicamNaPagina = new()
    {
        "Transform", "RectTransform", "SpriteRenderer", "MeshRenderer",
        "MeshFilter", "TextMeshPro", "SpriteMask", "CanvasRenderer",
        "AspectPosition",
    };

    /// <summary>
    /// The menu the page was built on. Trocar replaces it and its native pointer, and it destroys
    /// whatever was built on the previous one.
    /// </summary>
    private static PlayerCustomizationMenu? _menu;
    private static IntPtr _menuPtr = IntPtr.Zero;
    private static float  _prox;
    /// <summary>
    /// Camera used to turn the mouse position into world coordinates; CameraDe picks it once per
    /// menu in Trocar.
    /// </summary>
    private static Camera? _cam;
    private static int    _falhas;
    private static IntPtr _avisado = IntPtr.Zero;

    // a aba nova
    private static GameObject? _aba;
    /// <summary>
    /// _abaFundo is shown only while the page is open, _abaIcone gives a fallback hit area, and
    /// _abaAlvo receives the rollover colours.
    /// </summary>
    private static SpriteRenderer? _abaFundo, _abaIcone, _abaAlvo;
    private static bool _abaEmCima;
    /// <summary>
    /// When true, PintarAba tints _abaAlvo with _alvoSobre or _alvoFora, the colours taken from the
    /// game's rollover handler.
    /// </summary>
    private static bool _abaTemRolo;
    private static AudioClip? _abaClique;
    private static AudioClip? _abaPassa;
    internal static bool Encostou;
    /// <summary>
    /// The menu's item-name text from before opening. FecharAba restores it only if the title still
    /// shows what we last wrote.
    /// </summary>
    private static string? _nomeAntes;
    private static Color _alvoFora = Color.white, _alvoSobre = Color.white;

    // estado do clique e do arraste
    private static bool _apertou, _arrastou;
    /// <summary>
    /// World position of the press. _rolNoAperto is the scroll offset at that moment, so a drag
    /// scrolls by the total movement since the press and not frame by frame.
    /// </summary>
    private static Vector2 _apertoEm;
    private static float _rolNoAperto;
    /// <summary>
    /// Captured at press time; a release only acts if the pointer is still over the same target.
    /// </summary>
    private static int _apertoAlvo;     // 0 nada, 1 aba, 2 janela, 3 controles

    // página montada na cópia da aba de chapéus
    private static GameObject? _grupo;
    private static Transform?  _dentro;   // ScrollArea→Inner: o que rola
    private static Transform?  _trilho, _alca;
    /// <summary>
    /// Local position of Inner when the page was built. Rolar adds _rol to its y, so a scroll of 0
    /// is the untouched layout.
    /// </summary>
    private static Vector3     _dentroBase;
    private static Renderer?   _janela;   // ScrollArea→Hitbox: janela de rolagem
    private static TextMeshPro? _titulo;
    private static readonly List<Secao> _secoes = new();
    private static readonly List<Item> _itens = new();
    /// <summary>
    /// _rol is the current offset and is kept within [0, _rolMax]. AtualizarRolagem recomputes
    /// _rolMax from the window and the list height.
    /// </summary>
    private static float _rol, _rolMax;
    /// <summary>
    /// Default wheel speed. MontarPagina replaces it with the hats scroller's speed when that is
    /// above 0.01.
    /// </summary>
    private static float _velRoda = 0.3f;
    /// <summary>
    /// Grid taken from the hats tab: first row y, row step, leftmost and rightmost column x.
    /// </summary>
    private static float _yStart, _yPasso, _xMin, _xMax;
    /// <summary>
    /// Local y just below the last row, written by MontarItens and used to compute how far the list
    /// can scroll.
    /// </summary>
    private static float _fundoDaLista;
    private static int _porLinha;
    /// <summary>
    /// _sobre is the item under the pointer. _escolhido is the last item clicked since the page
    /// opened, and AbrirAba clears it.
    /// </summary>
    private static Item? _sobre, _escolhido;
    /// <summary>
    /// The text NomeDoItem last wrote into the menu title, compared by FecharAba before restoring
    /// _nomeAntes.
    /// </summary>
    private static string? _nomeMostrado;
    /// <summary>
    /// Signature of the inputs the thumbnails were last fully refreshed with. int.MinValue forces
    /// Miniaturas to re-check every item.
    /// </summary>
    private static int _assinatura = int.MinValue;
    /// <summary>
    /// Stencil compare value for the shared text material. It is read only when that material is
    /// first created in NovoTexto.
    /// </summary>
    internal static float StencilComp = 4f;
    /// <summary>
    /// Created once and reused for every page text, including pages built on later menus, because
    /// Trocar does not reset it.
    /// </summary>
    private static Material? _matTexto;   // material do texto com a máscara da janela

    // o botão "CONTROLES E CONFORTO"
    private static GameObject? _ctrl;
    private static SpriteRenderer? _ctrlFundo, _ctrlAlvo;
    private static bool _ctrlEmCima;
    private static bool _ctrlTemRolo;
    private static AudioClip? _ctrlClique;
    private static AudioClip? _ctrlPassa;
    private static Color _ctrlFora = Color.white, _ctrlSobre = Color.white;

    /// <summary>
    /// One choice cell of the list: its section, the value it writes, how it changes an Aparencia,
    /// and the objects drawn for it.
    /// </summary>
    private sealed class Item
    {
        public Secao S = null!;
        public int Valor;
        public string Nome = "";
        /// <summary>
        /// Unique per item (for example "LUVA:2" or "COR:5"). It names the cell object and keys the
        /// thumbnail texture and sprite caches.
        /// </summary>
        public string? Chave;
        public string? Texto;            // escolhido fixo (ignora o Perto)
        public int Tipo;                 // 0 peça, 1 cor, 2 texto comum
        public int Desenho;              // 0 braço inteiro, 1 só a mão
        public bool MangaSempre;         // a mais fina precisa de manga pra aparecer
        /// <summary>
        /// Returns the appearance with this choice applied. It is left null for the display-mode
        /// items, which get no thumbnail and no preview change.
        /// </summary>
        public Func<Aparencia, Aparencia>? Aplica;
        public GameObject? Go;           // peça montada
        public GameObject? Marca;        // borda de escolhida
        public SpriteRenderer? Fundo;    // fundo da peça
        public SpriteRenderer? Imagem;   // imagem do braço
        public SpriteRenderer? Destaque; // anel de quem está apontando
        public TextMeshPro? Rotulo;      // texto da peça
        public PecasDoJogo.Bolinha? Bol; // bolinha de cor
        public AudioClip? SomClique, SomSobre;
        public float X, Y;
        /// <summary>
        /// Signature of the inputs this thumbnail was last drawn with; Miniaturas skips the item
        /// while it matches.
        /// </summary>
        public int Assinatura = int.MinValue;
    }

    /// <summary>
    /// A titled group of items that share one stored setting, read through Le and written through
    /// Poe.
    /// </summary>
    private sealed class Secao
    {
        public string Titulo = "";
        public TextMeshPro? T;
        public float Y;
        /// <summary>
        /// Reads the stored value for the section; Marcado compares it with each item's Valor.
        /// </summary>
        public Func<int> Le = null!;
        public Action<int> Poe = null!;   // grava a escolha
        public bool Perto;                // marca o item de valor mais próximo
        public readonly List<Item> Itens = new();
    }

    /// <summary>
    /// Diz se a sala atual é online numa região que não é a do BELREREN BR.
    /// Menu principal, freeplay e partida local contam como fora de sala.
    /// </summary>
    internal static bool SalaForaDoBr(out string onde)
    {
        // Every early return yields false. Only a connected online game whose region name differs
        // from the one compared below yields true. An exception also gives false, with onde naming
        // the exception type.
        onde = "menu principal";
        try
        {
            var amc = AmongUsClient.Instance;
            if (amc == null) return false;
            if (amc.NetworkMode == NetworkModes.FreePlay) { onde = "freeplay"; return false; }
            // Counts as being in a room if connected, or if a lobby or ship object exists.
            var emSala = amc.AmConnected || LobbyBehaviour.Instance != null || ShipStatus.Instance != null;
            if (!emSala) return false;
            if (amc.NetworkMode != NetworkModes.OnlineGame) { onde = "partida local"; return false; }
            var regiao = RegiaoAgora();
            // Exact, case-sensitive comparison. A null region falls through to the true branch and
            // is shown as "?".
            if (regiao == "BelreRen BR") { onde = "sala do BELREREN BR"; return false; }
            onde = "sala online de outra região: " + (regiao ?? "?");
            return true;
        }
        catch (Exception e) { onde = "erro: " + e.GetType().Name; return false; }
    }

    internal static string? RegiaoAgora()
    {
        try
        {
            var sm = DestroyableSingleton<ServerManager>.Instance;
            // Null when there is no server manager or no current region.
            return sm != null && sm.CurrentRegion != null ? sm.CurrentRegion.Name : null;
        }
        catch { return null; }
    }

    /// <summary>Guarda-roupa novo: desfaz o que foi montado no anterior.</summary>
    private static void Trocar(PlayerCustomizationMenu m)
    {
        // The old objects are destroyed only when a previous menu existed; errors are swallowed
        // because they may already be gone with that menu.
        try {
            if (_menu != null) {
                if (_aba != null) UnityEngine.Object.Destroy(_aba);
                if (_grupo != null) UnityEngine.Object.Destroy(_grupo);
                if (_ctrl != null) UnityEngine.Object.Destroy(_ctrl);
            }
        } catch { }
        // All references are cleared even if destruction failed, so the next AbrirAba rebuilds the
        // page on the new menu through MontarPagina.
        _aba = null; _abaAlvo = null; _abaIcone = null; _abaFundo = null;
        _abaEmCima = false;
        _grupo = null; _dentro = null; _alca = null; _trilho = null;
        _janela = null; _titulo = null;
        _ctrl = null; _ctrlAlvo = null; _ctrlFundo = null; _ctrlEmCima = false;
        _secoes.Clear(); _itens.Clear();
        _sobre = null; _escolhido = null;
        _apertou = _arrastou = false;
        Aberta = false; _falhas = 0; _rol = 0;
        // The preview arms are hidden but kept: Previa reuses the same two drawings on the new
        // menu.
        EsconderPrevia();
        _menu = m;
        _menuPtr = m != null ? m.Pointer : IntPtr.Zero;
        // Camera and status are set from the new menu, or cleared when m is null.
        _cam = m != null ? CameraDe(m.transform) : null;
        Estado = m != null ? "inventário aberto" : "sem inventário";
    }

    /// <summary>
    /// A câmera do inventário: a de um pai do menu; senão uma câmera ativa que
    /// enxerga a camada do menu; senão a principal.
    /// </summary>
    private static Camera? CameraDe(Transform t)
    {
        try
        {
            // Walks up from the menu; the first ancestor with a Camera component wins.
            for (var p = t; p != null; p = p.parent)
            {
                var c = p.GetComponent<Camera>();
                if (c != null) return c;
            }
        }
        catch { }
        try
        {
            // Layer bit of the menu object; for layer 5 the mask is 1 << 5 = 32, and a camera
            // qualifies when its cullingMask has that bit.
            int camada = 1 << t.gameObject.layer;
            foreach (var c in Camera.allCameras)
                if (c != null && c.isActiveAndEnabled && (c.cullingMask & camada) != 0) return c;
        }
        catch { }
        // Last fallback; Camera.main can itself be null.
        return Camera.main;
    }

    /// <summary>Procura pelo nome em toda a hierarquia abaixo de raiz (incluindo ela).</summary>
    private static Transform? Achar(Transform raiz, string nome)
    {
        // Depth-first, pre-order search: the first match in child order wins, even if another
        // object deeper or later has the same name.
        if (raiz == null) return null;
        if (raiz.name == nome) return raiz;
        for (int i = 0; i < raiz.childCount; i++)
        {
            var t = Achar(raiz.GetChild(i), nome);
            if (t != null) return t;
        }
        return null;
    }

    private static void Tocar(AudioClip? som) => PecasDoJogo.Tocar(som);

    private static bool Dentro(Bounds b, Vector2 p, float folga)
    {
        // folga scales the half-extents around the centre. With extents.x 0.5 and folga 1.18,
        // points up to 0.59 from the centre count as inside.
        var c = b.center; var e = b.extents;
        return Math.Abs(p.x - c.x) <= e.x * folga && Math.Abs(p.y - c.y) <= e.y * folga;
    }

    /// <summary>
    /// Tira da cópia da página todo componente que não é de desenho, em algumas
    /// passadas (um componente pode depender de outro).
    /// </summary>
    private static void LimparPagina(GameObject go)
    {
        // Up to four passes, stopping early when a pass destroys nothing. A component that another
        // still requires can fail to go, so a later pass tries again once the dependent is gone.
        for (int passada = 0; passada < 4; passada++)
        {
            int n = 0;
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string nome;
                // The short IL2CPP type name, without namespace, is checked against FicamNaPagina;
                // components whose type cannot be read are left alone.
                try { nome = c.GetIl2CppType().Name; } catch { continue; }
                if (FicamNaPagina.Contains(nome)) continue;
                // DestroyImmediate, so the next pass's GetComponentsInChildren no longer returns
                // what was removed.
                try { UnityEngine.Object.DestroyImmediate(c); n++; } catch { }
            }
            if (n == 0) break;
        }
    }

    /// <summary>
    /// Borda esquerda dos botões do HUD que estão na faixa de altura y ± meia e
    /// começam à direita de x0 (os nossos ficam de fora).
    /// </summary>
    private static float BordaDoHud(float y, float meia, float x0)
    {
        // float.MaxValue is the answer when no button qualifies or the HUD is missing.
        float melhor = float.MaxValue;
        try
        {
            if (!DestroyableSingleton<HudManager>.InstanceExists) return melhor;
            foreach (var b in DestroyableSingleton<HudManager>.Instance
                     .GetComponentsInChildren<PassiveButton>(false))
            {
                if (b == null || !b.isActiveAndEnabled) continue;
                // Our own buttons, named with "RaldeVel_", never count.
                if (b.gameObject.name.StartsWith("RaldeVel_")) continue;
                foreach (var s in b.GetComponentsInChildren<SpriteRenderer>(false))
                {
                    if (s == null || !s.enabled || s.sprite == null) continue;
                    // Sprites that are almost fully transparent are not treated as visible
                    // buttons.
                    if (s.color.a < 0.05f) continue;
                    var bb = s.bounds;
                    // Skips sprites whose vertical span does not overlap [y - meia, y + meia].
                    if (bb.max.y < y - meia || bb.min.y > y + meia) continue;
                    // Only sprites that start strictly to the right of x0 count; the leftmost of
                    // those is kept.
                    if (bb.min.x <= x0) continue;
                    if (bb.min.x < melhor) melhor = bb.min.x;
                }
            }
        }
        catch { }
        return melhor;
    }

    private static Bounds RetDaAba()
    {
        // The area is built from the sprite's own size times the world scale, centred on the
        // transform, so it does not use the renderer bounds; Math.Abs keeps it positive under
        // mirrored scale.
        if (_abaFundo != null && _abaFundo.sprite != null)
        {
            var tr = _abaFundo.transform;
            var tam = _abaFundo.sprite.bounds.size;
            var esc = tr.lossyScale;
            return new Bounds(tr.position, new Vector3(Math.Abs(tam.x * esc.x),
                                                       Math.Abs(tam.y * esc.y), 1));
        }
        // Without a background sprite the icon's renderer bounds are used. Otherwise the bounds
        // are zero-sized at the origin, which Dentro matches only at that exact point.
        if (_abaIcone != null) return _abaIcone.bounds;
        return new Bounds(Vector3.zero, Vector3.zero);
    }

    private static void PintarAba()
    {
        // Properties are written only when they change, so calling this every hover change costs
        // little.
        if (_abaFundo != null && _abaFundo.enabled != Aberta)
            _abaFundo.enabled = Aberta;       // o fundo só aparece com a aba aberta
        if (_abaTemRolo && _abaAlvo != null)  // cores de fora/sobre vindas do jogo
            _abaAlvo.color = _abaEmCima ? _alvoSobre : _alvoFora;
    }

    /// <summary>Abre a página de braços.</summary>
    private static void AbrirAba()
    {
        // Opening an already open page does nothing, so repeated clicks only count in Cliques.
        if (Aberta) return;
        // The page is built lazily on first open. If building fails the page stays closed and
        // Estado says why.
        if (_grupo == null && !MontarPagina()) return;
        try
        {
            // When the menu reports cubeTabSelected, the tab that casts to PlayerTab is opened
            // first; the loop stops at the first such tab.
            if (_menu!.cubeTabSelected)
                foreach (var t in _menu.Tabs)
                    if (t != null && t.Tab != null && t.Tab.TryCast<PlayerTab>() != null)
                    { _menu.OpenTab(t.Tab); break; }
        }
        catch { }
        // Saved before NomeDoItem overwrites the title, so FecharAba can put it back.
        try { _nomeAntes = _menu!.itemName != null ? _menu.itemName.text : null; }
        catch { _nomeAntes = null; }
        Aberta = true;
        Abriu++;
        // Hides the game's tabs and disables their buttons. CuidarDaPagina later closes our page
        // if any game tab becomes active again.
        EsconderAbasDoJogo();
        _grupo!.SetActive(true);
        if (_ctrl != null) _ctrl.SetActive(true);
        _sobre = null;
        _escolhido = null;
        // primeira forces the scroll back to the top whatever the previous offset was.
        Rolar(0, true);
        // Forces Miniaturas to re-check every thumbnail on this opening.
        _assinatura = int.MinValue;
        RepintarItens();
        NomeDoItem();
        PintarAba();
        Estado = "aba BRAÇOS aberta";
    }

    private static void FecharAba()
    {
        if (!Aberta) return;
        Aberta = false;
        // Each teardown step is wrapped on its own, so a destroyed object does not stop the rest
        // of the close.
        try { if (_grupo != null) _grupo.SetActive(false); }
        catch { }
        try { if (_ctrl != null) _ctrl.SetActive(false); }
        catch { }
        try
        {
            // The old name is restored only if the title still shows our text; if the game already
            // wrote something else, that text is kept.
            if (_menu!.itemName != null && _menu.itemName.text == _nomeMostrado && _nomeAntes != null)
                _menu.itemName.text = _nomeAntes;
        }
        catch { }
        _sobre = null;
        PintarAba();
        Estado = "aba BRAÇOS fechada (aba do jogo)";
    }

    private static void EsconderAbasDoJogo()
    {
        // For each game tab, the tab object is deactivated and its button component disabled, each
        // in its own try, so one broken entry does not stop the others.
        foreach (var t in _menu!.Tabs)
        {
            if (t == null) continue;
            try
            {
                if (t.Tab != null && t.Tab.gameObject.activeSelf)
                    t.Tab.gameObject.SetActive(false);
            }
            catch { }
            try
            {
                if (t.Button != null && t.Button.enabled)
                    t.Button.enabled = false;
            }
            catch { }
        }
    }

    /// <summary>
    /// Com a nossa página aberta: se uma aba do jogo voltou, fecha a nossa; senão
    /// mantém desligados o botão de equipar e o texto de equipado do jogo.
    /// </summary>
    private static void CuidarDaPagina()
    {
        // A game tab becoming active again means the user left our page through the game's UI, so
        // our page closes and nothing else runs.
        bool abaDoJogo = false;
        foreach (var t in _menu!.Tabs)
        {
            try { if (t != null && t.Tab != null && t.Tab.gameObject.activeSelf) { abaDoJogo = true; break; } }
            catch { }
        }
        if (abaDoJogo) { FecharAba(); return; }
        // The equip button and equipped text are switched off on every call while our page is
        // open, since the game may turn them back on.
        try { if (_menu.equipButton != null && _menu.equipButton.activeSelf) _menu.equipButton.SetActive(false); }
        catch { }
        try { if (_menu.equippedText != null && _menu.equippedText.activeSelf) _menu.equippedText.SetActive(false); }
        catch { }
        // The scroll limit, label visibility and scrollbar are refreshed on each call.
        AtualizarRolagem();
    }

    private static void Entrada()
    {
        // No input is handled until a camera and the tab exist.
        if (_cam == null || _aba == null) return;
        // com a tela de personalizar por cima, o mouse fica com ela
        if (TelaDePersonalizar.Aberta) { _apertou = _arrastou = false; return; }
        // Button-down and button-up are one-frame edges, so presses and releases are only seen on
        // the call for that frame.
        var rato = (Vector2)Input.mousePosition;
        bool apertou = Input.GetMouseButtonDown(0);
        bool segurando = Input.GetMouseButton(0);
        bool soltou = Input.GetMouseButtonUp(0);
        // ScreenToWorldPoint needs a depth; only x and y of the result are used.
        var mundo = _cam.ScreenToWorldPoint(new Vector3(rato.x, rato.y, 10f));
        var pos = new Vector2(mundo.x, mundo.y);
        // With the mobile HUD on, item, tab and controls hit areas grow by 18% around their
        // centres; the scroll window keeps its exact size.
        float folga = HudCelular.Ligado ? 1.18f : 1f;
        bool naAba = _aba.activeInHierarchy && Dentro(RetDaAba(), pos, folga);
        // Colour and hover sound change only when the hover state flips, not on every call.
        if (naAba != _abaEmCima)   // cor da aba ao passar o mouse
        {
            _abaEmCima = naAba;
            PintarAba();
            if (naAba) Tocar(_abaPassa);
        }

        Item? naLista = null;
        bool naJanela = false, naCtrl = false;
        if (Aberta)
        {
            naJanela = _janela != null && Dentro(_janela.bounds, pos, 1f);
            // Items are not hit-tested during a drag, so nothing lights up while the list moves
            // under the pointer.
            if (naJanela && !_arrastou)
                foreach (var it in _itens)
                {
                    var b = RetDo(it);
                    if (b.HasValue && Dentro(b.Value, pos, folga)) { naLista = it; break; }
                }
            // The controls button is tested only while it is active and has a background to
            // measure.
            naCtrl = _ctrl != null && _ctrl.activeInHierarchy && _ctrlFundo != null
                     && Dentro(_ctrlFundo.bounds, pos, folga);
            if (naCtrl != _ctrlEmCima)   // cor do botão de controles
            {
                _ctrlEmCima = naCtrl;
                PintarCtrl();
                if (naCtrl) Tocar(_ctrlPassa);
            }
            float roda = Input.mouseScrollDelta.y;
            // Wheel up (positive delta) lowers _rol. With delta 1, _velRoda 0.3 and _rol 1.0 the
            // new offset is 0.7, then Rolar clamps it.
            if (naJanela && Math.Abs(roda) > 0.01f) Rolar(_rol - roda * _velRoda, false);
        }

        // A hover change plays the item's sound, repaints the highlight rings and updates the
        // title.
        if (naLista != _sobre)
        {
            _sobre = naLista;
            if (naLista != null) Tocar(naLista.SomSobre);
            RepintarItens();
            NomeDoItem();
        }

        if (apertou)
        {
            _apertou = true; _arrastou = false;
            _apertoEm = pos; _rolNoAperto = _rol;
            // The target is fixed at press time: tab first, then controls, then the scroll window,
            // else nothing.
            _apertoAlvo = naAba ? 1 : naCtrl ? 3 : naJanela ? 2 : 0;
        }
        // arraste na lista: rola junto com o mouse
        if (_apertou && segurando)
        {
            if (_apertoAlvo == 2 && Aberta)
            {
                float dy = pos.y - _apertoEm.y;
                // Becomes a drag only after moving more than 0.12 world units times the menu's
                // vertical scale; smaller movements still end as a click.
                if (!_arrastou && Math.Abs(dy) > 0.12f * Math.Abs(_menu!.transform.lossyScale.y))
                {
                    _arrastou = true;
                    _sobre = null;
                    RepintarItens();
                }
                // World dy is divided by Inner's parent scale because _rol is applied in that
                // parent's local units; with scale 0.5 a 0.2 drag scrolls 0.4. The 0.0001 floor
                // avoids division by zero.
                if (_arrastou) Rolar(_rolNoAperto + dy / Math.Max(0.0001f, Math.Abs(_dentro!.parent.lossyScale.y)), false);
            }
        }
        if (_apertou && soltou)
        {
            _apertou = false;
            if (!_arrastou)
            {
                // A click fires only when the release is over the same target as the press and no
                // drag happened.
                if (_apertoAlvo == 1 && naAba)
                {
                    Tocar(_abaClique); Cliques++; AbrirAba();
                }
                else if (_apertoAlvo == 3 && naCtrl)
                    ClicarControles();
                else if (_apertoAlvo == 2 && naLista != null)
                    Escolher(naLista);
            }
            // Reset on every release, so the next press starts fresh.
            _arrastou = false;
        }
    }

    /// <summary>O botão "CONTROLES E CONFORTO" abre a tela de personalizar na página 1.</summary>
    private static void ClicarControles()
    {
        // Hover is cleared here because Entrada returns early while the customise screen is open,
        // so no hover-out would repaint the button.
        Tocar(_ctrlClique); Cliques++;
        _ctrlEmCima = false;
        PintarCtrl();
        // The page index is set before the screen opens.
        TelaDePersonalizar.IrPara(1);
        TelaDePersonalizar.Abrir();
        UltimoItem = "CONTROLES E CONFORTO";
    }

    /// <summary>Os dois braços desenhados sobre o boneco da prévia.</summary>
    private static DesenhoDoBraco? _pe, _pd;
    /// <summary>
    /// _perfilP is the profile scaled for _perfilDe; Previa rebuilds it only when the appearance
    /// differs from the cached one.
    /// </summary>
    private static PerfilDoBraco _perfilP;
    private static Aparencia _perfilDe;
    private static bool _temPerfil;

    /// <summary>Esconde os braços da prévia.</summary>
    private static void EsconderPrevia()
    {
        // Before the first Previa the drawings do not exist, and nothing happens.
        _pe?.Esconder();
        _pd?.Esconder();
    }

    /// <summary>
    /// Se os braços aparecem na prévia do inventário. Com a aba aberta sempre;
    /// senão segue o ajuste: 1 sempre, 2 nunca, 0 automático (menu principal,
    /// braços ativos ou sala com braços ligados).
    /// </summary>
    internal static bool MostrarNaPrevia()
    {
        // An open page always shows the preview arms. Otherwise the setting decides, and an
        // unreadable setting counts as 0 (automatic).
        if (Aberta) return true;
        int modo = 0;
        try { modo = Ajustes.BracosNoInventario.Value; } catch { }
        if (modo == 1) return true;   // SEMPRE
        if (modo == 2) return false;  // NUNCA, fica só na nossa página
        // Automatic mode shows the arms in the main menu, while arms are active, or in a lobby
        // whose room has arms turned on.
        if (TelaDePersonalizar.NoMenu) return true;
        try { if (Bracos.Ativos) return true; } catch { }
        try { if (TelaDePersonalizar.NoLobby && SalaBelrerenBr.BracosLigadosNaSala) return true; } catch { }
        return false;
    }

    private static string RoupaDa(CosmeticsLayer cos)
    {
        try
        {
            // The skin id comes from the preview's cosmetics, then from the saved customisation,
            // and falls back to an empty string.
            var data = cos.skin != null ? cos.skin.data : null;
            if (data != null && !string.IsNullOrEmpty(data.ProdId)) return data.ProdId;
        }
        catch { }
        try { return AmongUs.Data.DataManager.Player.Customization.Skin; }
        catch { return ""; }
    }

    /// <summary>
    /// Cores do boneco: corpo e sombra pela cor do jogador, e a manga pela roupa
    /// (quando ela tem).
    /// </summary>
    private static bool CoresDoBoneco(CosmeticsLayer cos, bool doOmbro, out Color32 cor, out Color32 som,
                                      out bool temManga, out Color32 manga, out Color32 mangaS)
    {
        // Grey defaults are kept when the colour id is outside the palette. The method returns
        // false only when cos is null.
        cor = new Color32(200, 200, 200, 255);
        som = new Color32(120, 120, 120, 255);
        temManga = false;
        manga = default;
        mangaS = default;
        if (cos == null) return false;
        try
        {
            int cid = cos.ColorId;
            var pc = Palette.PlayerColors;
            // PlayerColors and ShadowColors share the same index.
            if (cid >= 0 && cid < pc.Length) { cor = pc[cid]; som = Palette.ShadowColors[cid]; }
        }
        catch { }
        try
        {
            // Sleeve colour comes from the outfit and its frame; callers pass doOmbro as Estilo !=
            // 0. Without a sleeve colour temManga stays false and the defaults are kept.
            var m = Manga.Cor(RoupaDa(cos), Manga.Quadro(cos), doOmbro);
            if (m != null) { temManga = true; manga = m.Value; mangaS = Manga.Escura(m.Value, 0.72f); }
        }
        catch { }
        return true;
    }

    private static void Previa()
    {
        // Each missing prerequisite (no menu, preview turned off, no player, no visible body
        // sprite) hides the arms and stops.
        if (_menu == null || !MostrarNaPrevia())
        {
            EsconderPrevia();
            return;
        }
        PoolablePlayer? pj = null;
        try { pj = _menu.PreviewArea; } catch { }
        if (pj == null || !pj.gameObject.activeInHierarchy)
        {
            EsconderPrevia();
            return;
        }
        var cos = pj.cosmetics;
        SpriteRenderer? body = null;
        try { body = cos.currentBodySprite.BodySprite; } catch { }
        if (body == null || !body.enabled || !body.gameObject.activeInHierarchy || body.sprite == null)
        {
            EsconderPrevia();
            return;
        }
        Bounds b = body.bounds;
        // A body under 0.05 units tall is treated as not yet laid out.
        if (b.size.y < 0.05f) { EsconderPrevia(); return; }

        Aparencia a = Aparencias.Minha;
        // While open, the hovered item's change is shown on top of the saved appearance, without
        // saving anything.
        if (Aberta && _sobre != null && _sobre.Aplica != null)
            a = _sobre.Aplica(a).Valida();

        // Created once and kept across menus; Trocar only hides them.
        if (_pe == null)
        {
            _pe = new DesenhoDoBraco("RaldeVel_inventarioE", Qualidade.Alta, 0);
            _pd = new DesenhoDoBraco("RaldeVel_inventarioD", Qualidade.Alta, 0);
        }
        // Arms go on the body's layer so the same camera renders them.
        int camada = body.gameObject.layer;
        _pe.CamadaDoObjeto(camada);
        _pd!.CamadaDoObjeto(camada);

        // Horizontal offsets are multiplied by flip, so a mirrored body swaps the arm sides.
        float flip = body.flipX ? -1f : 1f;   // o personagem pode estar espelhado
        float metW = b.extents.x, metH = b.extents.y, H = metH * 2f;
        V2 centro = new V2(b.center.x, b.center.y);
        // With metW 0.5 and no flip, one shoulder sits 0.36 right of centre and the other 0.24
        // left and 0.02·metH up.
        V2 ombroE = centro + new V2(flip * 0.72f * metW, 0);
        V2 ombroD = centro + new V2(-flip * 0.48f * metW, 0.02f * metH);
        // Without flip, ombro takes the right-hand point and omDaFrente the left one; flipped,
        // they swap.
        V2 ombro = flip > 0 ? ombroD : ombroE, omDaFrente = flip > 0 ? ombroE : ombroD;

        Color32 colBody, sombBody; bool temManga; Color32 mangaCor, mangaSom;
        // Colours come from the player first, then the appearance may override the sleeve, then
        // the final colour set is built.
        CoresDoBoneco(cos, a.Estilo != 0, out colBody, out sombBody, out temManga, out mangaCor, out mangaSom);
        Aparencias.MangaDe(a, ref temManga, ref mangaCor, ref mangaSom);
        var cores = Aparencias.Cores(a, colBody, sombBody, temManga, mangaCor, mangaSom);

        // The scaled profile is rebuilt only when the appearance changes, avoiding a profile copy
        // on every call.
        if (!_temPerfil || !a.Equals(_perfilDe))
        {
            float mOmbro, mPunho, mMao, mCont;
            Aparencias.Medidas(a, out mOmbro, out mPunho, out mMao, out mCont);
            _perfilP = Ajustes.Perfil.Copia();
            _perfilP.RaioOmbro     *= mOmbro;
            _perfilP.RaioPunho     *= mPunho;
            _perfilP.RaioPalma     *= mMao;
            _perfilP.RaioDedo      *= mMao;
            _perfilP.ComprimentoDedo *= mMao;
            _perfilP.Contorno      *= mCont;
            _perfilDe = a;
            _temPerfil = true;
        }

        // Unscaled time keeps the animation running even when the game's time scale is 0.
        float t = Time.unscaledTime;
        V2 maoE, maoD;
        float fechaE, fechaD, giraE;
        if (Aberta)
        {
            // com a aba aberta os braços acenam
            maoE = ombro + new V2(-0.36f, 0.22f + 0.05f * Mathf.Sin(t * 3.1f)) * H;
            // Hand targets are offsets from the shoulders in units of the body height H, so the
            // pose scales with the preview.
            maoD = omDaFrente + new V2(0.4f, -0.02f + 0.03f * Mathf.Sin(t * 1.9f)) * H;
            fechaE = 0f;
            giraE = Mathf.Sin(t * 3.1f) * 0.35f;
            // The closing amount follows a sine scaled by 1.6 and clamped to [0,1], so the hand
            // stays fully open or fully closed for part of each cycle.
            fechaD = Mathf.Clamp01(Mathf.Sin(t * 1.3f) * 1.6f);
        }
        else
        {
            // em repouso, um balanço leve
            float balanco = 0.012f * Mathf.Sin(t * 2.2f);
            // At rest both hands hang 0.22·H below their shoulders, swinging in opposite
            // directions by 0.012·H.
            maoE = ombro + new V2(-0.34f, -0.22f + balanco) * H;
            maoD = omDaFrente + new V2(0.34f, -0.22f - balanco) * H;
            fechaE = fechaD = 0.25f;
            giraE = 0f;
        }
        // When the camera looks toward -z the sign flips, so the arms stay on the camera's side of
        // the body either way.
        float sinal = _cam != null && _cam.transform.forward.z < 0f ? -1f : 1f;
        // With the body at z 0 and the camera looking along +z, the arms go to z = -0.06.
        float z = body.transform.position.z - 0.06f * sinal;   // um pouco à frente do corpo

        // Arms use the body's sorting layer and order.
        int sLayer = body.sortingLayerID, sOrd = body.sortingOrder;
        Braco(_pe!, ombro, maoE, -1, H, a, cores, temManga, centro, metW, metH, flip, z, fechaE, giraE, sLayer, sOrd);
        Braco(_pd!, omDaFrente, maoD, 1, H, a, cores, temManga, centro, metW, metH, flip, z, fechaD, 0f, sLayer, sOrd);
    }

    private static void Braco(DesenhoDoBraco des, V2 ombro, V2 mao, int lado, float H,
        in Aparencia a, in CoresDoBraco cores, bool temManga,
        V2 centro, float meiaL, float meiaA, float flip, float z, float fecha, float gira,
        int sl, int so)
    {
        // The model computes the curve's two control points from the shoulder and hand.
        Ajustes.Modelo.Curva(Ajustes.Perfil, H, ombro, mao, lado, out var c1, out var c2);
        // A long sleeve (style 2) covers 0.92 of the profile length times H; any other sleeve
        // covers 0.30·H; without a sleeve it is 0.
        var pose = new PoseDesenho
        {
            Ombro = ombro, C1 = c1, C2 = c2, Mao = mao,
            DirMao = (mao - c2).Norm(new V2(lado, 0)).Gira(gira),
            Escala = H, Lado = lado, Fechamento = fecha, Virada = 1f,
            SombraDir = new V2(-flip * 0.5f, -0.86f).Norm(new V2(0, -1)),
            TemCorpo = true,
            CorpoCentro = centro + new V2(flip * 0.15f * meiaL, -0.03f * meiaA),
            CorpoRx = 0.77f * meiaL, CorpoRy = 0.92f * meiaA,
            Manga = temManga ? (a.Estilo == 2 ? Ajustes.Perfil.Comprimento * H * 0.92f : 0.30f * H) : 0,
            MangaMax = a.Estilo == 2 ? 0.9f : 0f,
            Luva = a.Luva,
        };
        // Glove geometry is switched before drawing, using the profile cached by Previa.
        des.Luva(a.TemLuva);
        des.Desenhar(_perfilP, pose, z, cores, 1f, sl, so);
    }

    public static string Resumo()
    {
        // One-line diagnostic string. The region and menu-name parts sit in their own try blocks,
        // so a failing lookup just leaves its field out.
        string r = "inventario: menu=" + (_menu != null) + " aba=" + (_aba != null && _aba.activeInHierarchy)
            + " aberta=" + Aberta + " itens=" + _itens.Count + " secoes=" + _secoes.Count
            + " rol=" + _rol.ToString("0.00") + "/" + _rolMax.ToString("0.00")
            + " cliques=" + Cliques + " ultimo=[" + UltimoItem + "] previa=" + (_pe != null && _pe.Visivel)
            + " mostrar=" + (Ajustes.BracosNoInventario != null ? Ajustes.BracosNoInventario.Value : -1)
            + " estado=[" + Estado + "]";
        try
        {
            bool fora = SalaForaDoBr(out var onde);
            r += " foraDoBr=" + fora + " onde=[" + onde + "] bracosNaSala=" + SalaBelrerenBr.BracosLigadosNaSala;
        }
        catch { }
        try
        {
            if (_menu != null && _menu.itemName != null) r += " nome=[" + _menu.itemName.text + "]";
        }
        catch { }
        return r + " | " + Aparencias.Resumo();
    }

    // ---------------------------------------------------------------------
    // A página da aba: cópia da de chapéus do jogo, com a lista de braços
    // ---------------------------------------------------------------------

    private static bool MontarPagina()
    {
        GameObject? novo = null;
        try
        {
            HatsTab? doChapeu = null; InventoryTab? doJogador = null;
            // The first tab that casts to HatsTab is the one cloned.
            foreach (var t in _menu!.Tabs)
            {
                if (t == null || t.Tab == null) continue;
                if (doChapeu == null) doChapeu = t.Tab.TryCast<HatsTab>();
                if (doJogador == null) doJogador = t.Tab.TryCast<PlayerTab>();
            }
            // ColorTabPrefab is the chip template passed to MontarItens, so without it no page is
            // built.
            if (doChapeu == null || doChapeu.ColorTabPrefab == null)
            {
                Estado = "sem a aba de chapéus para copiar";
                return false;
            }
            // a grade da aba de chapéus (com valores de reserva)
            _xMin = doChapeu.XRange.min; _xMax = doChapeu.XRange.max;
            _yStart = doChapeu.YStart; _yPasso = doChapeu.YOffset;
            _porLinha = doChapeu.NumPerRow;
            // Fallbacks for an unusable grid: with 4 per row and a 0.6 step, a column range under
            // 0.3 becomes _xMin + 1.8.
            if (_porLinha < 2) _porLinha = 4;
            if (_yPasso < 0.1f) _yPasso = 0.6f;
            if (_xMax - _xMin < 0.3f) _xMax = _xMin + _yPasso * (_porLinha - 1);
            // a velocidade da roda vem do Scroller do jogo
            try
            {
                var sc = doChapeu.scroller;
                if (sc != null && sc.ScrollWheelSpeed > 0.01f) _velRoda = sc.ScrollWheelSpeed;
            }
            catch { }

            // copia o prefab da aba (fora de cena) se houver; senão a da cena
            GameObject? pai = null;
            // A HatsTab whose object is not in any valid scene is preferred as the source;
            // otherwise the live tab is cloned.
            foreach (var c in PecasDoJogo.Todos<HatsTab>())
            {
                try
                {
                    if (c != null && !c.gameObject.scene.IsValid()) { pai = c.gameObject; break; }
                }
                catch { }
            }
            if (pai == null) pai = doChapeu.gameObject;
            novo = PecasDoJogo.Nascer(pai);
            var copia = novo.GetComponent<HatsTab>();

            // --- peças da página
            Transform? dentro = null, alca = null;
            Renderer? janela = null;
            try
            {
                var scroller = copia.scroller;
                if (scroller != null)
                {
                    dentro = scroller.Inner;
                    if (scroller.Hitbox != null) janela = scroller.Hitbox.GetComponent<Renderer>();
                    if (scroller.ScrollbarY != null) alca = scroller.ScrollbarY.transform;
                }
            }
            catch { }
            // When the cloned scroller's fields are missing, its parts are found by name instead.
            if (dentro == null) dentro = Achar(novo.transform, "Inner");
            if (janela == null)
            {
                var h = Achar(novo.transform, "Hitbox");
                if (h != null) janela = h.GetComponent<Renderer>();
            }
            if (alca == null) alca = novo.transform.Find("UI_Scrollbar");
            var trilho = novo.transform.Find("UI_ScrollbarTrack");
            TextMeshPro? titulo = null;
            for (int i = 0; i < novo.transform.childCount && titulo == null; i++)
                titulo = novo.transform.GetChild(i).GetComponent<TextMeshPro>();
            // Inner, the hitbox renderer and a title are all required; without any of them the
            // clone is destroyed and the build fails.
            if (dentro == null || janela == null || titulo == null)
            {
                Estado = "página sem lista/título";
                UnityEngine.Object.Destroy(novo);
                return false;
            }

            // --- tira os itens da cópia e os scripts do jogo
            for (int i = dentro.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(dentro.GetChild(i).gameObject);
            // Game scripts are stripped only after the old items are gone, so only the page frame
            // is scanned.
            LimparPagina(novo);
            novo.name = "RaldeVel_paginaBracos";
            // Placed beside the original hats tab, keeping its local layout, and inactive until
            // the page opens.
            novo.transform.SetParent(doChapeu.transform.parent, false);
            novo.SetActive(false);              // só liga quando a aba abrir
            _grupo = novo; _dentro = dentro; _janela = janela; _trilho = trilho; _alca = alca; _titulo = titulo;
            // The base is recorded before any scrolling has touched Inner.
            _dentroBase = dentro.localPosition;
            _titulo.text = "BRAÇOS";

            // Items are built before the controls button; a failed controls clone leaves the page
            // usable.
            MontarItens(doChapeu.ColorTabPrefab);
            MontarControles();
            Estado = "página montada: " + _itens.Count + " itens";
            return true;
        }
        catch (Exception e)
        {
            Estado = "página: " + e.Message;
            try { if (novo != null) UnityEngine.Object.Destroy(novo); }
            catch { }
            _grupo = null; _secoes.Clear(); _itens.Clear();
            return false;
        }
    }

    private static string NomeDaCor(int i)
    {
        try
        {
            // Palette name in upper case, else a 1-based fallback such as "COR 3" for index 2.
            var n = Palette.GetColorName(i);
            if (!string.IsNullOrEmpty(n)) return n.ToUpperInvariant();
        }
        catch { }
        return "COR " + (i + 1);
    }

    /// <summary>As seções da página, cada uma com as suas escolhas.</summary>
    private static List<Secao> Definir()
    {
        // Adds a piece item whose key is "title:value", for example "LUVA:3".
        void Peca(Secao s, int v, string nome, int desenho, Func<Aparencia, Aparencia> ap)
            => s.Itens.Add(new Item { S = s, Valor = v, Nome = nome, Desenho = desenho, Aplica = ap,
                                      Chave = s.Titulo + ":" + v });

        var s = new List<Secao>();

        // Each new section is appended to s in creation order, which is also the order the page
        // draws them.
        Secao NovaSecao(string t, Func<int> le, Action<int> poe, bool perto = false)
        {
            var secao = new Secao { Titulo = t, Le = le, Poe = poe, Perto = perto };
            s.Add(secao);
            return secao;
        }

        // Stored as the strings "A", "B", "C" for 0, 1, 2; any other stored string reads as 2.
        var secMangas = NovaSecao("ESTILO DA MANGA", () => Ajustes.EstiloDoBraco.Value == "A" ? 0 : Ajustes.EstiloDoBraco.Value == "B" ? 1 : 2,
                                               v => Ajustes.EstiloDoBraco.Value = v == 1 ? "B" : (v == 0 ? "A" : "C"));
        string[] mangas = { "FINO", "MANGA CURTA", "MANGA COMPRIDA" };
        // e is a fresh local on each iteration, so every lambda captures its own style value.
        for (int i = 0; i < 3; i++) { byte e = (byte)i; Peca(secMangas, i, mangas[i], 0, a => { a.Estilo = e; return a; });
            secMangas.Itens[i].MangaSempre = true; }

        var cor = NovaSecao("COR DA MANGA", () => Ajustes.CorDaManga.Value, v => Ajustes.CorDaManga.Value = v);
        // Sleeve values: 0 follows the outfit, 1 means no sleeve, and 2 and up are palette colours
        // offset by 2.
        Peca(cor, 0, "MANGA DA ROUPA", 0, a => { a.Manga = 0; return a; });
        Peca(cor, 1, "SEM MANGA", 0, a => { a.Manga = 1; return a; });
        {
            int total = Aparencias.CoresDoJogo;   // as cores de jogador do jogo
            for (int i = 0; i < total; i++)
            {
                // Palette index 3 gives value 5; CriarBolinha subtracts 2 to find the colour
                // again.
                byte v = (byte)(2 + i);
                cor.Itens.Add(new Item { S = cor, Valor = v, Nome = "MANGA: " + NomeDaCor(i), Tipo = 1,
                                         Aplica = a => { a.Manga = v; return a; }, Chave = "COR:" + v });
            }
        }

        // The stored glove value is clamped to 0..5 on read, so an out-of-range value marks the
        // nearest end.
        var secLuvas = NovaSecao("LUVA", () => Mathf.Clamp(Ajustes.Luva.Value, 0, 5), v => Ajustes.Luva.Value = v);
        string[] luvas = { "SEM LUVA", "LUVA CLÁSSICA", "LUVA SEM DEDOS", "LUVA COMPRIDA", "BANDAGEM", "PULSEIRA" };
        for (int i = 0; i <= 5; i++) { byte v = (byte)i; Peca(secLuvas, i, luvas[i], 1, a => { a.Luva = v; return a; }); }

        // Perto is on because a stored percent can fall between steps. For 97, item 100 is at
        // distance 3 and is marked; for 85 the tie goes to 80, the first one found.
        var mao = NovaSecao("TAMANHO DA MÃO", () => Ajustes.TamanhoDaMao.Value, v => Ajustes.TamanhoDaMao.Value = v, true);
        // Six hand items (80 to 130 in steps of 10) and five thickness items (80 to 120); Valor
        // holds the percent and Aplica the byte from DoPorCento.
        for (int p = 80; p <= 130; p += 10)
        {
            byte v = Aparencia.DoPorCento(p, 80, 130);
            Peca(mao, p, "MÃO " + p + " %", 1, a => { a.Mao = v; return a; });
        }
        var gro = NovaSecao("GROSSURA DO BRAÇO", () => Ajustes.GrossuraDoBraco.Value, v => Ajustes.GrossuraDoBraco.Value = v, true);
        for (int p = 80; p <= 120; p += 10)
        {
            byte v = Aparencia.DoPorCento(p, 80, 120);
            Peca(gro, p, "GROSSURA " + p + " %", 0, a => { a.Grossura = v; return a; });
        }
        var con = NovaSecao("CONTORNO", () => Ajustes.ContornoDoBraco.Value, v => Ajustes.ContornoDoBraco.Value = v);
        string[] contornos = { "CONTORNO NORMAL", "CONTORNO FINO", "CONTORNO GROSSO" };
        for (int i = 0; i < 3; i++) { byte v = (byte)i; Peca(con, i, contornos[i], 0, a => { a.Contorno = v; return a; }); }

        // Display-mode items have no Aplica and Tipo 2, so they change neither thumbnails nor the
        // preview.
        var mos = NovaSecao("MOSTRAR BRAÇOS NO INVENTÁRIO", () => Ajustes.BracosNoInventario.Value, v => Ajustes.BracosNoInventario.Value = v);
        string[] mosN = { "AUTOMÁTICO: QUANDO A SALA TEM BRAÇOS", "SEMPRE", "NUNCA (SÓ NESTA ABA)" };
        string[] mosT = { "AUTO", "SEMPRE", "NUNCA" };
        for (int i = 0; i < 3; i++)
            mos.Itens.Add(new Item { S = mos, Valor = i, Nome = mosN[i], Texto = mosT[i], Tipo = 2, Chave = "MOS:" + i });

        return s;
    }

    /// <summary>Um texto da página, copiado do título.</summary>
    private static TextMeshPro NovoTexto(string texto, Transform pai, TextAlignmentOptions al,
                                         float max, Vector2 caixa)
    {
        // A clone of the page title, so page texts share its font and style.
        var go = UnityEngine.Object.Instantiate(_titulo!.gameObject, pai);
        go.name = "RaldeVel_texto";
        var t = go.GetComponent<TextMeshPro>();
        t.text = texto;
        t.alignment = al;
        // Only centred text wraps; left-aligned titles stay on one line and rely on auto-sizing.
        t.enableWordWrapping = al == TextAlignmentOptions.Center;
        t.enableAutoSizing = true;
        t.fontSizeMax = max;
        t.fontSizeMin = Mathf.Min(max, 1.2f);
        t.rectTransform.sizeDelta = caixa;
        go.transform.localScale = Vector3.one;
        go.transform.localRotation = Quaternion.identity;
        // um só material pra todos os textos da página, com o stencil da máscara da janela
        try
        {
            // Stencil reference 1 with StencilComp, so page texts are clipped by the scroll
            // window's mask.
            if (_matTexto == null)
            {
                _matTexto = new Material(t.fontSharedMaterial);
                _matTexto.hideFlags = HideFlags.HideAndDontSave;
                _matTexto.SetFloat("_Stencil", 1f);
                _matTexto.SetFloat("_StencilComp", StencilComp);
            }
            t.fontSharedMaterial = _matTexto;
        }
        catch { }
        return t;
    }

    private static void MontarItens(ColorChip modeloPeca)
    {
        _secoes.Clear();
        _itens.Clear();
        // cada seção: título e depois os itens em linhas de _porLinha
        _secoes.AddRange(Definir());
        // With _yPasso 0.6, half a row is 0.3 and a section title takes 0.372.
        float meio = 0.5f * _yPasso, titPasso = 0.62f * _yPasso;
        float y = _yStart + meio, largTitulo = _xMax - _xMin + _yPasso;
        foreach (var s in _secoes)
        {
            // Each title is centred vertically in its own strip before the rows that follow it.
            s.Y = y - titPasso * 0.5f;
            s.T = NovoTexto(s.Titulo, _dentro!, TextAlignmentOptions.MidlineLeft, 2.6f,
                            new Vector2(largTitulo, titPasso));
            s.T.transform.localPosition = new Vector3((_xMin + _xMax) * 0.5f, s.Y, -1);
            y -= titPasso;
            int c = 0;
            foreach (var it in s.Itens)
            {
                int col = c % _porLinha, lin = c / _porLinha;
                // Columns are spread evenly across the range: with 4 per row, column 2 sits two
                // thirds of the way from _xMin to _xMax.
                it.X = _xMin + (_xMax - _xMin) * col / Math.Max(1, _porLinha - 1);
                it.Y = y - meio - lin * _yPasso;
                // An item whose cell object is not created is not added to _itens, but it still
                // takes its grid slot because c is incremented anyway.
                if (it.Tipo == 1) CriarBolinha(it); else CriarPeca(it, modeloPeca);
                if (it.Go != null)
                {
                    it.Go.transform.SetParent(_dentro!, false);
                    it.Go.transform.localPosition = new Vector3(it.X, it.Y, -1);
                    it.Go.name = "RaldeVel_item " + it.Chave;
                    if (!it.Go.activeSelf) it.Go.SetActive(true);
                    _itens.Add(it);
                }
                c++;
            }
            // Rows are the item count divided by _porLinha, rounded up: 10 items at 4 per row give
            // 3 rows, plus a 0.15-step gap before the next title.
            y -= ((s.Itens.Count + _porLinha - 1) / _porLinha * _yPasso + 0.15f * _yPasso);
        }
        _fundoDaLista = y;
    }

    /// <summary>A bolinha da cor (cópia da bolinha da paleta do jogo).</summary>
    private static void CriarBolinha(Item it)
    {
        var cop = PecasDoJogo.CopiarBolinha();
        if (cop == null) return;
        // Colour items hold palette index plus 2, so this recovers the index.
        int valor = it.Valor - 2;
        try
        {
            var c = (Color)Palette.PlayerColors[valor];
            c.a = 1;
            if (cop.Cor != null) cop.Cor.color = c;
        }
        catch { }
        foreach (var s in cop.Go.GetComponentsInChildren<SpriteRenderer>(true))
        {
            // Every sprite of the circle is shown only inside the window's mask.
            try { s.maskInteraction = SpriteMaskInteraction.VisibleInsideMask; }
            catch { }
        }
        // Scaled so the copied circle is 0.46 units across; a circle of size 1.0 gets scale 0.46.
        // The 0.05 floor avoids a huge scale.
        float esc = 0.46f / Math.Max(0.05f, cop.Lado);   // a peça do jogo é grande: cabe na célula
        cop.Go.transform.localScale = new Vector3(esc, esc, 1);
        it.Bol = cop;
        it.Go = cop.Go;
        it.SomClique = cop.SomClique;
        it.SomSobre = cop.SomSobre;
    }

    private static void MontarControles()
    {
        // Without the game's equip button there is no controls button, and the page still works.
        GameObject? botao = null;
        try { botao = _menu!.equipButton; } catch { }
        if (botao == null) return;
        try
        {
            var pb = botao.GetComponent<PassiveButton>();
            if (pb != null)
            {
                _ctrlClique = pb.ClickSound;
                _ctrlPassa = pb.HoverSound;
            }
            string? alvo = null;
            // The rollover target's name is kept so the same child can be found in the clone.
            var rolo = botao.GetComponent<ButtonRolloverHandler>();
            _ctrlTemRolo = false;
            if (rolo != null && rolo.Target != null)
            {
                alvo = rolo.Target.gameObject.name;
                _ctrlFora = rolo.OutColor; _ctrlSobre = rolo.OverColor;
                _ctrlTemRolo = true;
            }
            var ctrl = PecasDoJogo.Nascer(botao);
            // The key hint copied from the equip button is removed before the rest is cleaned.
            var dica = Achar(ctrl.transform, "InputDisplayGlyph");   // dica de tecla do botão original
            if (dica != null) UnityEngine.Object.DestroyImmediate(dica.gameObject);
            PecasDoJogo.Limpar(ctrl);
            var fundoT = Achar(ctrl.transform, "Background");
            _ctrlFundo = fundoT != null ? fundoT.GetComponent<SpriteRenderer>() : ctrl.GetComponentInChildren<SpriteRenderer>(true);
            _ctrlAlvo = alvo != null ? Achar(ctrl.transform, alvo)?.GetComponent<SpriteRenderer>() : null;
            // The background widens by 45% only for sliced or tiled sprites, whose size can change
            // without stretching; the text box widens by the same factor.
            var txt = ctrl.GetComponentInChildren<TextMeshPro>(true);
            // o fundo fica mais largo pro texto maior caber
            if (_ctrlFundo != null && _ctrlFundo.drawMode != SpriteDrawMode.Simple)
                _ctrlFundo.size = new Vector2(_ctrlFundo.size.x * 1.45f, _ctrlFundo.size.y);
            if (txt != null)
            {
                txt.text = "CONTROLES E CONFORTO";
                txt.enableWordWrapping = true;
                // Uses the copied font size as the auto-size maximum, or 2.8 when it is near zero.
                float max = txt.fontSize > 0.5f ? txt.fontSize : 2.8f;
                txt.enableAutoSizing = true;
                txt.fontSizeMax = max;
                txt.fontSizeMin = Mathf.Min(max, 1.2f);
                var tam = txt.rectTransform.sizeDelta;
                txt.rectTransform.sizeDelta = new Vector2(tam.x * 1.45f, tam.y);
            }
            ctrl.name = "RaldeVel_controles";
            // Placed exactly over the equip button, which CuidarDaPagina keeps hidden while the
            // page is open.
            ctrl.transform.SetParent(botao.transform.parent, false);
            ctrl.transform.localPosition = botao.transform.localPosition;
            ctrl.transform.localScale = botao.transform.localScale;
            ctrl.SetActive(false);                       // só liga com a aba aberta
            _ctrl = ctrl;
            PintarCtrl();
        }
        catch (Exception e)
        {
            Estado = "controles: " + e.Message;
            _ctrl = null;
        }
    }

    /// <summary>
    /// Cor do botão de controles: as cores de fora/sobre do jogo quando há, senão
    /// um verde claro no fundo com o mouse em cima.
    /// </summary>
    private static void PintarCtrl()
    {
        // The game's rollover colours go on the rollover target when available.
        if (_ctrlTemRolo && _ctrlAlvo != null)
        {
            _ctrlAlvo.color = _ctrlEmCima ? _ctrlSobre : _ctrlFora;
            return;
        }
        // Otherwise the background is tinted light green under the pointer and white elsewhere.
        if (_ctrlFundo != null)
            _ctrlFundo.color = _ctrlEmCima ? new Color(0.85f, 1f, 0.85f, 1f) : Color.white;
    }

    private static bool Marcado(Item it)
    {
        int atual;
        // A failing read leaves the item unmarked.
        try { atual = it.S.Le(); }
        catch { return false; }
        // Sections without Perto mark only exact matches, so a value that matches no item marks
        // nothing.
        if (!it.S.Perto) return atual == it.Valor;
        Item? perto = null;
        int melhor = int.MaxValue;
        // The first item with the strictly smallest distance wins, so one item per section is
        // marked.
        foreach (var outro in it.S.Itens)
        {
            int d = Math.Abs(outro.Valor - atual);
            if (d < melhor) { melhor = d; perto = outro; }
        }
        return perto == it;
    }

    private static void RepintarItens()
    {
        foreach (var it in _itens)
        {
            bool esc = Marcado(it), sob = it == _sobre;
            // Colour circles carry their own chosen and hover painting, so the ring and border
            // logic is skipped for them.
            if (it.Bol != null)              // a bolinha da paleta do jogo
            {
                it.Bol.Escolhida = esc;
                it.Bol.Pintar(sob);
                continue;
            }
            if (it.Marca != null && it.Marca.activeSelf != esc) it.Marca.SetActive(esc);
            if (it.Destaque != null)
            {
                if (it.Destaque.gameObject.activeSelf != sob) it.Destaque.gameObject.SetActive(sob);
                it.Destaque.enabled = sob;
            }
        }
    }

    /// <summary>O nome do item apontado (ou escolhido) no título do inventário.</summary>
    private static void NomeDoItem()
    {
        if (!Aberta) return;
        // The hovered item wins over the chosen one; with neither, the title shows the tab name.
        var it = _sobre ?? _escolhido;
        string nome = it != null ? it.Nome : "BRAÇOS";
        _nomeMostrado = nome;
        try
        {
            if (_menu!.itemName != null && _menu.itemName.text != nome) _menu.itemName.text = nome;
        }
        catch { }
    }

    /// <summary>Grava a escolha e repinta a lista.</summary>
    private static void Escolher(Item it)
    {
        // A failing setter is recorded in Estado, but the click sound, counters and repaint still
        // happen.
        try { it.S.Poe(it.Valor); }
        catch (Exception e) { Estado = "escolher: " + e.Message; }
        Tocar(it.SomClique ?? _abaClique);
        Cliques++;
        _escolhido = it;
        UltimoItem = it.S.Titulo + ": " + it.Nome;
        // Thumbnails are shown with the saved appearance plus each item's change, so a new choice
        // changes all of them.
        _assinatura = int.MinValue;   // refaz as miniaturas (a escolha entrou na aparência)
        RepintarItens();
        NomeDoItem();
    }

    /// <summary>Área de um item da lista.</summary>
    private static Bounds? RetDo(Item it)
    {
        try
        {
            // The hit area is the colour circle's renderer or the piece background; an item with
            // neither cannot be hit.
            if (it.Bol != null && it.Bol.Cor != null) return it.Bol.Cor.bounds;
            if (it.Fundo != null) return it.Fundo.bounds;
        }
        catch { }
        return null;
    }

    /// <summary>Área da janela de rolagem (hitbox do Scroller da cópia).</summary>
    private static Bounds Janela()
    {
        var b = _janela!.bounds;
        // When the hitbox renderer reports near-zero bounds, a unit square scaled by the
        // transform's world scale is used instead.
        if (b.size.x > 0.05f && b.size.y > 0.05f) return b;
        var tr = _janela.transform;
        var e = tr.lossyScale;
        return new Bounds(tr.position, new Vector3(Math.Abs(e.x), Math.Abs(e.y), 1));
    }

    // ---- rolagem da lista ----

    private static void Rolar(float v, bool primeira)
    {
        if (_dentro == null) return;
        _rol = v;
        // The Math.Max guards against a negative maximum before clamping.
        _rol = Mathf.Clamp(_rol, 0, Math.Max(0, _rolMax));
        // First placement always resets to the top, whatever v was.
        if (primeira) _rol = 0;
        // A positive _rol moves Inner up, bringing lower rows into view.
        _dentro.localPosition = new Vector3(_dentroBase.x, _dentroBase.y + _rol, _dentroBase.z);
    }

    private static void AtualizarRolagem()
    {
        if (_dentro == null || _janela == null) return;
        // o máximo da rolagem: até o fim da lista chegar na borda de baixo da janela
        var dentro = _dentro.parent;
        // _rolMax is the window's bottom edge in Inner's parent space, minus the base y and the
        // list bottom, plus 0.05. With a bottom of -2, base 0 and list bottom -5 the maximum is
        // 3.05.
        var tela = Janela();
        float topo = dentro.InverseTransformPoint(new Vector3(tela.center.x, tela.min.y, 0)).y;
        _rolMax = Math.Max(0, topo - _dentroBase.y - _fundoDaLista + 0.05f);
        // If the list or window shrank, the current offset is pulled back inside the new limit.
        if (_rol > _rolMax) Rolar(_rolMax, false);

        float y0 = tela.min.y, y1 = tela.max.y;
        // Titles and labels outside the window's vertical span are deactivated.
        foreach (var s in _secoes) Mostrar(s.T, y0, y1);
        foreach (var it in _itens) if (it.Rotulo != null) Mostrar(it.Rotulo, y0, y1);

        // barra de rolagem só quando há o que rolar
        bool tem = _rolMax > 0.01f;
        // Track and handle are shown only when there is more than 0.01 to scroll.
        if (_trilho != null && _trilho.gameObject.activeSelf != tem) _trilho.gameObject.SetActive(tem);
        if (_alca   != null && _alca.gameObject.activeSelf   != tem) _alca.gameObject.SetActive(tem);
        if (!tem || _trilho == null || _alca == null) return;
        var t = _trilho.GetComponent<SpriteRenderer>();
        var h = _alca.GetComponent<SpriteRenderer>();
        if (t == null || h == null) return;
        var bt = t.bounds;
        var bh = h.bounds;
        float metadeDaAlca = bh.extents.y;   // a alça fica inteira dentro da trilha
        float prop = _rol / _rolMax;         // 0 no topo e 1 no fundo
        // The handle's centre moves between top and bottom inset by half its height, so it never
        // leaves the track. With a track from 0 to 4, a half-height of 0.5 and prop 0.5, y is 2.
        float y = Mathf.Lerp(bt.max.y - metadeDaAlca, bt.min.y + metadeDaAlca, prop);
        var p = _alca.position;
        _alca.position = new Vector3(p.x, y, p.z);
    }

    /// <summary>Mostra um texto da página só quando está dentro da janela de rolagem.</summary>
    private static void Mostrar(TextMeshPro? t, float y0, float y1)
    {
        if (t == null) return;
        float y = t.transform.position.y;
        // Strict comparison: a text exactly on the edge counts as outside.
        bool dentro = y > y0 && y < y1;
        if (t.gameObject.activeSelf != dentro) t.gameObject.SetActive(dentro);
    }

    // ---- braço do ícone e das miniaturas ----

    private const int LADO = 96;   // tamanho das miniaturas
    /// <summary>
    /// Each thumbnail pixel averages a 2×2 block of samples.
    /// </summary>
    private const int SS = 2;      // 2x2 amostras por pixel

    /// <summary>
    /// Texture and sprite caches keyed by item Chave; they persist across menus, so each key's
    /// texture is allocated once and then redrawn in place.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> _texs = new();
    private static readonly Dictionary<string, Sprite> _sprs = new();
    /// <summary>
    /// Pintar sets the current sample-grid size, and Triangulo clips against it.
    /// </summary>
    private static int _sw, _sh;                      // tamanho do mosaico atual
    /// <summary>
    /// The sample buffer and per-vertex colour buffer are reused between paints and grow only when
    /// a larger size is needed.
    /// </summary>
    private static Color32[] _ss = new Color32[0];
    private static Color32[] _vc = new Color32[0];
    private static readonly V2 SombraPadrao = new V2(-0.5f, -0.86f).Norm(new V2(0, -1));

    // enquadramento das miniaturas, medido uma vez no maior caso
    private static bool _medido;
    /// <summary>
    /// Offset and pixels per unit for framing whole-arm thumbnails; the next three are for
    /// hand-only thumbnails. Medir fills both once.
    /// </summary>
    private static float _bx, _by, _bk;   // braço inteiro
    private static float _hx, _hy, _hk;   // só a mão

    private static Sprite? _icone;

    /// <summary>
    /// Redesenha as miniaturas que mudaram, no máximo max por chamada; quando
    /// todas estão em dia guarda a assinatura da aparência atual.
    /// </summary>
    private static void Miniaturas(int max)
    {
        // The signature mixes the appearance code, colour id and outfit texture id as (code·397) ^
        // (corId·7919) ^ quadro; multiplication binds before XOR and overflow wraps.
        if (_menu == null || _itens.Count == 0) return;
        CosmeticsLayer? cos = null;
        try { cos = _menu.PreviewArea.cosmetics; } catch { }
        Aparencia minha = Aparencias.Minha;
        int corId = 0, quadro = 0;
        try { corId = cos!.ColorId; } catch { }
        try
        {
            var q = Manga.Quadro(cos);
            quadro = q != null && q.texture != null ? q.texture.GetInstanceID() : 0;
        }
        catch { }
        int assinatura = minha.Codigo() * 397 ^ corId * 7919 ^ quadro;
        if (assinatura == _assinatura) return;
        int feitas = 0;
        bool faltou = false;
        foreach (var it in _itens)
        {
            // Only piece items (Tipo 0) with an image and a change to apply get a thumbnail.
            if (it.Imagem == null || it.Aplica == null || it.Tipo != 0) continue;
            var a = it.Aplica(minha).Valida();
            int ai = a.Codigo() * 397 ^ corId * 7919 ^ quadro;
            if (ai == it.Assinatura) continue;
            // At most max thumbnails per call. When the budget runs out, _assinatura stays stale
            // so the next call continues, and items already done are skipped by their own
            // signature.
            if (feitas >= max) { faltou = true; break; }
            try { DesenharItem(it, a, cos!); }
            catch (Exception e) { Estado = "miniatura: " + e.Message; }
            // Stored even when drawing threw, so a failing item is not retried until its inputs
            // change.
            it.Assinatura = ai;
            feitas++;
        }
        if (!faltou) _assinatura = assinatura;
    }

    /// <summary>Desenha a miniatura de um item com a aparência dada.</summary>
    private static void DesenharItem(Item it, Aparencia a, CosmeticsLayer cos)
    {
        CoresDoBoneco(cos, a.Estilo != 0, out var cor, out var som, out var temManga, out var manga, out var mangaS);
        Aparencias.MangaDe(a, ref temManga, ref manga, ref mangaS);
        // Sleeve-style items get a light default sleeve when there is none, unless the appearance
        // asks for no sleeve (1).
        if (it.MangaSempre && !temManga && a.Manga != 1)
        {
            // sem manga o estilo não aparece: usa uma manga clara
            temManga = true;
            manga = new Color32(214, 218, 226, 255);
            mangaS = Manga.Escura(manga, 0.72f);
        }
        var cores = Aparencias.Cores(a, cor, som, temManga, manga, mangaS);
        // A 96×96 texture and sprite are created once per key; at 76.8 pixels per unit the sprite
        // is 1.25 units wide.
        if (!_texs.TryGetValue(it.Chave!, out var tex) || tex == null)
        {
            tex = NovaTextura(LADO, LADO);
            _texs[it.Chave!] = tex;
            var spr = Sprite.Create(tex, new Rect(0, 0, LADO, LADO), new Vector2(0.5f, 0.5f), 76.8f);
            spr.hideFlags = HideFlags.HideAndDontSave;
            _sprs[it.Chave!] = spr;
        }
        Medir();
        var perfil = Perfil(a);
        var m = Malha(a.TemLuva);
        if (it.Desenho == 1)
        {
            m.Montar(perfil, PoseMao(a));
            // Hand thumbnails fade out over the bottom 22% of the texture, using the hand frame.
            Pintar(tex, LADO, LADO, m, cores, _hx, _hy, _hk, 0.22f);
        }
        else
        {
            m.Montar(perfil, PoseBraco(a, temManga));
            Pintar(tex, LADO, LADO, m, cores, _bx, _by, _bk, 0f);
        }
        if (it.Imagem != null && _sprs.TryGetValue(it.Chave!, out var sprite))
            it.Imagem.sprite = sprite;
    }

    /// <summary>O ícone de braço da aba BRAÇOS.</summary>
    internal static Sprite IconeDoBraco()
    {
        // Built once and cached for the rest of the session.
        if (_icone != null) return _icone;
        const int W = 200, H = 128;
        var tex = NovaTextura(W, H);
        // perfil mais grosso pra ler bem em tamanho pequeno
        var perfil = Ajustes.Perfil.Copia();
        // The profile is thickened (shoulder ×1.7, contour ×2.2, and so on) so the arm stays
        // readable at icon size.
        perfil.RaioOmbro *= 1.7f;
        perfil.RaioPunho *= 1.45f;
        perfil.Contorno *= 2.2f;
        perfil.RaioPalma *= 1.25f;
        perfil.RaioDedo *= 1.2f;
        // A fixed pose with a fully closed, gloved hand and no sleeve.
        var pose = new PoseDesenho
        {
            Ombro = new V2(0.00f, 0.00f), C1 = new V2(0.34f, -0.13f),
            C2 = new V2(0.44f, 0.08f), Mao = new V2(0.36f, 0.30f),
            DirMao = new V2(-0.15f, 1f).Norm(new V2(0, 1)),
            Escala = 1f, Lado = 1, Fechamento = 1f, Virada = 1f,
            SombraDir = SombraPadrao, Manga = 0, Luva = 1,
        };
        var m = Malha(true);
        m.Montar(perfil, pose);
        // No lower cutoff (float.MinValue) and a 4-pixel margin on each side.
        Caixa(m, float.MinValue, out float ox, out float oy, out float k, W, H, 4f);
        var vermelho = new Color32(198, 17, 17, 255);
        var sombra = new Color32(122, 8, 56, 255);
        var branco = new Color32(246, 248, 252, 255);
        var cores = CoresDoBraco.Iguais(vermelho, sombra);
        cores.Mao = cores.Dedo = branco;
        cores.MaoSombra = new Color32(196, 202, 214, 255);
        cores.PunhoDaLuva = new Color32(222, 226, 234, 255);
        Pintar(tex, W, H, m, cores, ox, oy, k, 0);
        // At 80 pixels per unit the 200×128 icon is 2.5 by 1.6 units.
        _icone = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 80f);
        _icone.hideFlags = HideFlags.HideAndDontSave;
        return _icone;
    }

    private static Texture2D NovaTextura(int w, int h)
    {
        return new Texture2D(w, h, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        };
    }

    /// <summary>A malha do braço, uma com luva e uma sem, reaproveitadas.</summary>
    private static MalhaDoBraco? _mSem, _mCom;
    /// <summary>
    /// One mesh with glove and one without, each created on first use and rebuilt in place by every
    /// Montar call.
    /// </summary>
    private static MalhaDoBraco Malha(bool luva)
        => luva ? _mCom ??= new MalhaDoBraco(Qualidade.Alta, 0, true)
                : _mSem ??= new MalhaDoBraco(Qualidade.Alta, 0, false);

    /// <summary>O perfil do braço com as medidas da aparência.</summary>
    private static PerfilDoBraco Perfil(in Aparencia a)
    {
        // The same scaling as Previa, but it returns a fresh copy and caches nothing.
        Aparencias.Medidas(a, out float mOmbro, out float mPunho, out float mMao, out float mCont);
        var p = Ajustes.Perfil.Copia();
        p.RaioOmbro = p.RaioOmbro * mOmbro;
        p.RaioPunho = p.RaioPunho * mPunho;
        p.RaioPalma = p.RaioPalma * mMao;
        p.RaioDedo = p.RaioDedo * mMao;
        p.ComprimentoDedo = p.ComprimentoDedo * mMao;
        p.Contorno = p.Contorno * mCont;
        return p;
    }

    /// <summary>A pose do braço inteiro na miniatura.</summary>
    private static PoseDesenho PoseBraco(in Aparencia a, bool temManga)
    {
        var ombro = new V2(0, 0);
        // A fixed pose: the hand 0.4 right of and 0.3 below the shoulder, curved by the model like
        // the preview arms.
        var mao = new V2(0.4f, -0.3f);
        Ajustes.Modelo.Curva(Ajustes.Perfil, 1, ombro, mao, 1, out var c1, out var c2);
        return new PoseDesenho
        {
            Ombro = ombro, C1 = c1, C2 = c2, Mao = mao,
            DirMao = (mao - c2).Norm(new V2(1, 0)), Escala = 1, Lado = 1, Fechamento = 0.1f,
            Virada = 1, SombraDir = SombraPadrao, TemCorpo = false,
            Manga = temManga ? (a.Estilo == 2 ? Ajustes.Perfil.Comprimento * 1f * 0.92f : 0.30f) : 0,
            MangaMax = a.Estilo == 2 ? 0.9f : 0f,
            Luva = a.Luva,
        };
    }

    /// <summary>A pose da mão (em pé, aberta) na miniatura.</summary>
    private static PoseDesenho PoseMao(in Aparencia a)
    {
        var ombro = new V2(0, 0);
        // Escala = 0.32 / RaioPalma makes the palm radius 0.32 units whatever the base profile is.
        return new PoseDesenho
        {
            Ombro = ombro + new V2(0, -0.62f),
            C1 = ombro + new V2(0, -0.42f), C2 = ombro + new V2(0, -0.21f),
            Mao = ombro,
            DirMao = new V2(0, 1f),
            Escala = 0.32f / Ajustes.Perfil.RaioPalma, Lado = 1, Fechamento = 0f, Virada = 1f,
            SombraDir = new V2(0.5f, -0.86f).Norm(new V2(0, -1)), Luva = a.Luva,
        };
    }

    /// <summary>Mede o enquadramento das miniaturas, nos dois tipos de peça.</summary>
    private static void Medir()
    {
        // Measured once, on the largest combination, so every thumbnail shares a frame that fits
        // the biggest case.
        if (_medido) return;
        // o maior caso: manga comprida, luva comprida, contorno grosso, mão e grossura no máximo
        var pior = new Aparencia { Manga = 0, Estilo = 2, Luva = 3, Contorno = 2,
                                    Mao = Aparencia.DoPorCento(130, 80, 130),
                                    Grossura = Aparencia.DoPorCento(120, 80, 120) }.Valida();
        var perfil = Perfil(pior);
        var m = Malha(true);
        m.Montar(perfil, PoseBraco(pior, true));
        Caixa(m, float.MinValue, out _bx, out _by, out _bk, LADO, LADO, 3f);
        m.Montar(perfil, PoseMao(pior));
        // Points below y -0.36 are ignored when framing the hand, so the forearm below the frame
        // does not shrink it.
        Caixa(m, -0.36f, out _hx, out _hy, out _hk, LADO, LADO, 3f);
        _medido = true;
    }

    private static void Caixa(MalhaDoBraco m, float yMin, out float ox, out float oy, out float k,
                              int w, int h, float margem)
    {
        // Axis-aligned box of the mesh points at or above yMin.
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (int i = 0; i < m.NumPontos; i++)
        {
            float x = m.X[i], y = m.Y[i];
            if (y < yMin) continue;                 // abaixo do limite não conta
            if (x < minX) minX = x; if (x > maxX) maxX = x;
            if (y < minY) minY = y; if (y > maxY) maxY = y;
        }
        // With no qualifying points a default box from -1 to 1 is used.
        if (minX > maxX) { minX = -1; maxX = 1; minY = -1; maxY = 1; }
        // k is pixels per unit that fits both axes. With w 96 and margin 3 there are 90 pixels; a
        // box 1.8 wide and 1.2 tall gives 50 and 75, so k is 50.
        k = Math.Min((w - 2 * margem) / Math.Max(0.001f, maxX - minX),
                     (h - 2 * margem) / Math.Max(0.001f, maxY - minY));
        // Offsets that centre the box: pixel = (coordinate - ox)·k. A box centred at x 0 with w 96
        // and k 50 gives ox = -0.96.
        ox = (minX + maxX) * 0.5f - w * 0.5f / k;
        oy = (minY + maxY) * 0.5f - h * 0.5f / k;
    }

    /// <summary>Pinta a malha na textura, com 2x2 amostras por pixel.</summary>
    /// <param name="esmaeceBaixo">fração da textura que esmaece até quase sumir embaixo (ícone da mão)</param>
    private static void Pintar(Texture2D tex, int w, int h, MalhaDoBraco m, in CoresDoBraco c,
                               float ox, float oy, float k, float esmaeceBaixo)
    {
        // The sample grid is twice the texture size on each axis and is cleared before drawing.
        _sw = w * SS;
        _sh = h * SS;
        if (_ss.Length < _sw * _sh) _ss = new Color32[_sw * _sh];
        else Array.Clear(_ss, 0, _sw * _sh);

        int np = m.NumPontos;
        if (_vc.Length < np) _vc = new Color32[np];
        var mangaS = Manga.Escura(c.Manga, 0.62f);
        for (int i = 0; i < np; i++)
        {
            Color32 cor;
            // Each vertex's layer code picks a colour. Code 5 uses a darker sleeve computed here;
            // codes not listed (2 included) get the body shadow.
            switch (m.Camada[i])
            {
                case 0: cor = c.Contorno; break;
                case 1: cor = c.Cor; break;
                case 3: cor = c.Manga; break;
                case 4: cor = c.MangaSombra; break;
                case 5: cor = mangaS; break;
                case 6: cor = c.Mao; break;
                case 8: cor = c.MaoSombra; break;
                case 7: cor = c.Dedo; break;
                case 9: cor = c.PunhoDaLuva; break;
                default: cor = c.Sombra; break;
            }
            // Vertex colours are forced opaque; only empty samples are transparent.
            cor.a = 255;
            _vc[i] = cor;
        }

        float escX = k * SS;
        float[] mx = m.X, my = m.Y;
        int[] tri = m.Tri;
        // Triangles are drawn in mesh order and later ones overwrite earlier ones, so the mesh's
        // order decides what shows in front.
        for (int t = 0; t + 2 < tri.Length; t += 3)
        {
            int i0 = tri[t], i1 = tri[t + 1], i2 = tri[t + 2];
            Triangulo((mx[i0] - ox) * escX, (my[i0] - oy) * escX,
                      (mx[i1] - ox) * escX, (my[i1] - oy) * escX,
                      (mx[i2] - ox) * escX, (my[i2] - oy) * escX,
                      _vc[i0], _vc[i1], _vc[i2]);
        }

        // reduz o mosaico 2x2: a cor é a média ponderada pelo alfa das amostras,
        // e o alfa é a média das quatro
        var cores = new Color32[w * h];
        // With esmaeceBaixo 0.22 and h 96 the fade reaches up to row 21.12; row 10 keeps 10/21.12
        // ≈ 47% of its alpha.
        float esm = esmaeceBaixo * h;           // até esta altura a textura vai sumindo
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int rr = 0, gg = 0, bb = 0, somaA = 0;
                for (int sy = 0; sy < SS; sy++)
                    for (int sx = 0; sx < SS; sx++)
                    {
                        // Colour is weighted by sample alpha, so empty (0,0,0,0) samples do not
                        // darken edge pixels toward black.
                        var sc = _ss[(y * SS + sy) * _sw + x * SS + sx];
                        rr += sc.r * sc.a; gg += sc.g * sc.a; bb += sc.b * sc.a; somaA += sc.a;
                    }
                var px = new Color32();
                if (somaA > 0) { px.r = (byte)(rr / somaA); px.g = (byte)(gg / somaA); px.b = (byte)(bb / somaA); }
                float av = somaA / 4f;
                if (esm > 0 && y < esm) av *= y / esm;
                px.a = (byte)Mathf.Clamp(Mathf.RoundToInt(av), 0, 255);
                cores[y * w + x] = px;
            }
        }
        // Row 0 of the array is the bottom of the texture, which matches the sample grid's y.
        tex.SetPixels32(cores);
        tex.Apply(false, false);
    }

    /// <summary>Rasteriza um triângulo no mosaico, com a cor interpolada (baricêntricas).</summary>
    private static void Triangulo(float x0, float y0, float x1, float y1, float x2, float y2,
                                  Color32 c0, Color32 c1, Color32 c2)
    {
        // Twice the signed area. Degenerate triangles are skipped, and its sign cancels in the
        // barycentric weights below.
        float area = (x1 - x0) * (y2 - y0) - (x2 - x0) * (y1 - y0);
        if (Math.Abs(area) < 1e-6f) return;
        // The bounding box is clipped to the sample grid; a triangle wholly outside ends here.
        int minX = Math.Max(0, (int)Math.Floor(Math.Min(x0, Math.Min(x1, x2))));
        int maxX = Math.Min(_sw - 1, (int)Math.Ceiling(Math.Max(x0, Math.Max(x1, x2))));
        int minY = Math.Max(0, (int)Math.Floor(Math.Min(y0, Math.Min(y1, y2))));
        int maxY = Math.Min(_sh - 1, (int)Math.Ceiling(Math.Max(y0, Math.Max(y1, y2))));
        if (minX > maxX || minY > maxY) return;
        // When all three vertices share a colour, no interpolation is needed per sample.
        bool mesmaCor = c0.r == c1.r && c0.g == c1.g && c0.b == c1.b
                && c0.r == c2.r && c0.g == c2.g && c0.b == c2.b;
        float inv = 1f / area;
        for (int y = minY; y <= maxY; y++)
        {
            float py = y + 0.5f;
            int linha = y * _sw;
            for (int x = minX; x <= maxX; x++)
            {
                float px = x + 0.5f;
                // Barycentric weights at the sample centre; the -1e-4 tolerance lets samples
                // exactly on shared edges fill instead of leaving cracks.
                float a0 = ((x1 - px) * (y2 - py) - (x2 - px) * (y1 - py)) * inv;
                if (a0 < -1e-4f) continue;
                float a1 = ((x2 - px) * (y0 - py) - (x0 - px) * (y2 - py)) * inv;
                if (a1 < -1e-4f) continue;
                float a2 = 1f - a0 - a1;
                if (a2 < -1e-4f) continue;
                // Samples are overwritten without blending, with full alpha.
                if (mesmaCor) { _ss[linha + x] = c0; continue; }
                _ss[linha + x] = new Color32(
                    (byte)Mathf.Clamp(c0.r * a0 + c1.r * a1 + c2.r * a2, 0, 255),
                    (byte)Mathf.Clamp(c0.g * a0 + c1.g * a1 + c2.g * a2, 0, 255),
                    (byte)Mathf.Clamp(c0.b * a0 + c1.b * a1 + c2.b * a2, 0, 255),
                    255);
            }
        }
    }
}
