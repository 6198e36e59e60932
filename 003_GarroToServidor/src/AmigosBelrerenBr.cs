/*
 * Builds a second friends panel inside the game's FriendsListUI for players on the "BelreRen BR"
 * region, and keeps it in step with a friends API through AmigosApi. The panel has four tabs and
 * is assembled from live copies of the game's own objects. Update runs the work each frame in a
 * fixed order: it refreshes the scene and region flags, then the room-invite popup, the key-owner
 * check and the account-linking flow, and finally the panel. LateUpdate rewrites the game's NEW
 * REQUEST sign to show the counts. API replies arrive later as callbacks that fill the cached
 * lists, ETags and counters held in fields, then call Desenhar, which rebuilds the rows lazily
 * through CortarLinhas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Innersloth.Assets;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Epic.OnlineServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GarroTo.Servidor;

/// Os amigos do BELREREN BR dentro da lista de amigos do jogo: quatro abas novas
/// (AMIGOS BELREREN BR, PEDIDOS, PESQUISA e BLOQUEADOS) numa cópia de uma lista
/// do jogo, com a moldura e o título dela. Cada linha é uma barra de amigo do jogo.
internal sealed class AmigosBelrerenBr : MonoBehaviour
{
    /// <summary>
    /// Tab indices. They index NomesDasAbas, Titulos, XDasAbas, _leu, _botoes, _brilhos and
    /// _rotulos, so every one of those arrays must stay four long and follow this order.
    /// </summary>
    private const int AMIGOS = 0, PEDIDOS = 1, BUSCAR = 2, BLOQUEADOS = 3;
    /// <summary>
    /// Labels drawn on the four cloned tab buttons. Any name longer than seven characters gets the
    /// smaller label scale in MontarAba.
    /// </summary>
    private static readonly string[] NomesDasAbas = { "Amigos", "Pedidos", "Buscar", "Bloqueados" };
    /// <summary>
    /// Heading written into the cloned list title for each tab, chosen by _aba in Desenhar.
    /// </summary>
    private static readonly string[] Titulos =
        { "AMIGOS BELREREN BR", "PEDIDOS", "PESQUISA", "BLOQUEADOS" };
    /// <summary>
    /// Local x of each cloned tab under Menu/Tabs. The spacing is about 1.42, a little more than
    /// LarguraDaAba, so the stretched highlights do not overlap.
    /// </summary>
    private static readonly float[] XDasAbas = { -1.45f, -0.03f, 1.39f, 2.81f };
    /// <summary>
    /// The game's own tab objects. EsconderAbasDoJogo hides them while our panel is shown, and
    /// Alternar re-enables them on hand-back, except "Lobby Players".
    /// </summary>
    private static readonly string[] AbasDoJogo =
        { "Lobby Inactive", "Lobby Players", "Recent Players", "AUFriendsTab", "BlockedPlayersTab" };
    /// <summary>
    /// Badge sprites generated by SpriteDoSelo, keyed by level name plus both colour strings. The
    /// dictionary is static, so it is shared by every instance and lives across scenes.
    /// </summary>
    private static readonly Dictionary<string, Sprite> _selos = new();
    /// <summary>
    /// Panel palette: Escuro paints baseGlass, Cartao paints cards and rows, Primaria and Neutra
    /// tint main and secondary buttons, and Claro is the muted text colour.
    /// </summary>
    private static readonly Color Escuro = new Color32(23, 27, 38, 255);
    private static readonly Color Cartao = new Color32(38, 44, 58, 255);
    private static readonly Color Primaria = new Color32(42, 190, 160, 255);
    private static readonly Color Neutra = new Color32(84, 94, 112, 255);
    private static readonly Color Claro = new Color32(190, 199, 210, 255);
    /// <summary>
    /// Exception texts already logged. The set is static and stops growing at 20 entries, so a
    /// failure that repeats every frame is written to the log only once.
    /// </summary>
    private static readonly HashSet<string> _errosVistos = new();
    /// <summary>
    /// Matches the chat message that carries the account-linking code. Group 1 captures 4 to 16
    /// uppercase letters, digits or hyphens, and OlharChat reads that group as the code.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex LinhaDoCodigo = new(
        "Código do BelreRen Mods: ([A-Z0-9\\-]{4,16})\\. Não passe",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The FriendsListUI instance this component built into. When the game replaces it, every
    /// transform stored below refers to the old one and is dropped by Esquecer.
    /// </summary>
    private FriendsListUI _ui;
    private Transform _abas, _interno;
    private GameObject _area, _popup, _editar, _busca, _moldura, _troca;
    /// <summary>
    /// Name of the last active scene. When it changes, Contexto restarts the sign search back-off
    /// from the start.
    /// </summary>
    private static string _ctxCena = "";
    /// <summary>
    /// One-shot flags, static, so the material diagnostics in Boneco and RecortarLinha are logged
    /// once per process.
    /// </summary>
    private static bool _mediuBoneco, _mediuRecorte;
    /// <summary>
    /// Flipped by the "DO JOGO" button. While it is true the game's own panel is shown even inside
    /// the region, and the count read and the sign rewrite stop.
    /// </summary>
    private static bool _doJogo;
    private Scroller _rol;
    /// <summary>
    /// Per-tab caches filled by Lido. They survive tab switches, so a 304 reply can redraw from
    /// them without a new body.
    /// </summary>
    private readonly List<AmigosApi.Pessoa> _amigos = new(), _pedidos = new(), _bloqueados = new(), _outros = new();
    /// <summary>
    /// Search results. They are replaced with a new list rather than cleared, because Desenhar may
    /// still be building rows from the old list.
    /// </summary>
    private List<AmigosApi.Pessoa> _resultados = new();
    private Collider2D _mascara;
    private TMPro.TextMeshPro _titulo, _sub, _vazio, _dica, _textoPopup;
    private TextBoxTMP _caixa;
    private readonly GameObject[] _botoes = new GameObject[4];
    private readonly SpriteRenderer[] _brilhos = new SpriteRenderer[4];
    private readonly List<GameObject> _linhas = new();
    private readonly List<AddressableAsset<NamePlateViewData>> _banners = new();
    private readonly TMPro.TextMeshPro[] _rotulos = new TMPro.TextMeshPro[4];
    private readonly Vector3[] _escalaDoRotulo = new Vector3[4];
    /// <summary>
    /// Original colour and enabled state of each themed background renderer. They are recorded on
    /// the first Tema call so the game's look can be restored.
    /// </summary>
    private readonly Dictionary<SpriteRenderer, KeyValuePair<Color, bool>> _pecasDoTema = new();
    /// <summary>
    /// Active and inactive highlight styles copied from the game's tabs in MontarPecas and applied
    /// by Pintar.
    /// </summary>
    private Estilo _sel, _normal;
    private int _aba = 0;
    /// <summary>
    /// _montado means the panel is built. _falhou blocks further Montar attempts until Esquecer
    /// resets it. _aqui means our panel is the one currently shown.
    /// </summary>
    private bool _montado, _falhou, _aqui;
    /// <summary>
    /// Open state of the panel on the previous frame, used to catch the frame on which the panel
    /// opens.
    /// </summary>
    private bool _painelEstava;
    private bool _editando;
    private const float LarguraDaAba = 1.3f;
    /// <summary>
    /// The list the current placeholders in _linhas were laid out from. CortarLinhas builds row i
    /// from element i of it.
    /// </summary>
    private List<AmigosApi.Pessoa> _listaDesenhada;
    /// <summary>
    /// The row currently being built, so a row that throws partway can still be destroyed.
    /// </summary>
    private GameObject _linhaEmMontagem;
    private string _aviso = "";
    /// <summary>
    /// While unscaled time is below this, Lido keeps _aviso on screen even after a successful
    /// reload.
    /// </summary>
    private float _avisoAte;
    /// <summary>
    /// Per tab, whether any reply has arrived yet. Until one does, the empty-list text reads
    /// "Carregando...".
    /// </summary>
    private readonly bool[] _leu = new bool[4];
    /// <summary>
    /// Online count from the latest friends or requests list. It is -1 until one arrives, and
    /// Desenhar then counts non-offline friends instead.
    /// </summary>
    private int _online = -1;
    // Quantos têm pedidos na aba Amigos: pra placinha NEW REQUEST.
    private int _nPedidos;
    /// <summary>
    /// Avatar mask layers start at CamadaDoBoneco, giving layers 60 to 67 across the eight clip
    /// classes. CamadaDaLista is returned when there is no MaskArea to copy.
    /// </summary>
    private const int CamadaDoBoneco = 60, CamadaDaLista = 51;
    private const int RecortesDiferentes = 8;
    private readonly Material[] _recortes = new Material[RecortesDiferentes];
    private const int MaximoDeSelos = 48;
    private const string CorDaBordaDoOuro = "#F5C518";
    /// <summary>
    /// Earliest unscaled time for the next list read. It is float.MaxValue while a request is in
    /// flight and 0 to force a read on the next Update.
    /// </summary>
    private float _proxLeitura;
    /// <summary>
    /// ETags of the last 200 replies, sent so that an unchanged list answers 304. Feito clears all
    /// three after any successful action.
    /// </summary>
    private string _etagAmigos, _etagPedidos, _etagBloqueados;

    // --- Convites de sala ---------------------------------------------------

    private float _conviteAte = -1f;
    private float _conviteEm = -1f;
    /// <summary>
    /// Seconds value last written into the popup, so its text is rebuilt only when the countdown
    /// ticks.
    /// </summary>
    private int _conviteSegundos = -1;
    private string _etagConvites, _conviteId;
    /// <summary>
    /// Next invite poll time. It is float.MaxValue while a poll is in flight.
    /// </summary>
    private float _proxConvites;

    // Pode mostrar o convite agora: na tela de início ou numa sala nossa.
    private static bool PodeMostrarConvite() => _ctxRegiao && (_ctxMenu || _ctxTemLobby);
    private string _conviteDe;
    /// <summary>
    /// Context flags written only by Contexto. They are static, so the static PodeMostrarConvite
    /// and RegiaoDeAgora readers see the same values.
    /// </summary>
    private static bool _ctxRegiao, _ctxMenu, _ctxOnline, _ctxTemLobby, _ctxPartida;
    private float _proxCtx;
    /// <summary>
    /// After an exception in Update, every tick is skipped until this time.
    /// </summary>
    private float _pausaAte;
    private float _proxUi;
    private bool _vistoAberto;
    // A placa NEW REQUEST do jogo, no Início: enquanto a região é a nossa, vira
    // "Pedidos: N   Online: X"; fora dela volta o texto do próprio jogo.
    private string _placaDoJogo, _placaEscrita, _etagContagem;
    /// <summary>
    /// _placaFalhou stops LateUpdate after its first exception. _abrirEmPedidos is set by a click
    /// on our sign so the panel next opens on PEDIDOS.
    /// </summary>
    private bool _placaNossa, _placaFalhou, _abrirEmPedidos;
    private float _proxContagem;
    private readonly List<TMPro.TextMeshPro> _textosDaPlaca = new();
    private NewRequestBanner _faixa;
    /// <summary>
    /// Next sign-search attempt, and the next allowed scan while no NewRequestBanner exists.
    /// </summary>
    private float _proxBuscaDaPlaca, _proxVarreduraSemFaixa;
    private int _varredurasSemFaixa;
    /// <summary>
    /// Delay before the next scan without a banner. It doubles after each scan, giving gaps of 1,
    /// 2, 4, 8 and 16 seconds over the five scans allowed.
    /// </summary>
    private float _esperaDaPlaca = 1f;
    /// <summary>
    /// Cached sign text and the counts it was built from. The string is rebuilt only when one of
    /// the counts changes.
    /// </summary>
    private string _placaQuero;
    private int _placaPedidos = -1, _placaOnline = -1;

    /// <summary>
    /// Pointer constructor that Il2CppInterop needs for a MonoBehaviour registered from managed
    /// code.
    /// </summary>
    public AmigosBelrerenBr(nint ptr) : base(ptr) { }

    private void Contexto(float agora)
    {
        // Throttled to four refreshes a second. Every tick reads the static flags instead of
        // querying the scene itself.
        if (agora < _proxCtx) return;
        _proxCtx = agora + 0.25f;
        string cena = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        if (cena != _ctxCena)
        {
            _ctxCena = cena;
            // A busca da placa recomeça do zero na cena nova.
            _esperaDaPlaca = 1f;
            _varredurasSemFaixa = 0;
            _proxVarreduraSemFaixa = 0;
            _proxBuscaDaPlaca = 0;
        }
        _ctxMenu = cena == "MainMenu";
        _ctxOnline = cena == "OnlineGame";
        // A ShipStatus means a match is running. The lobby flag is true only outside a match, even
        // if a LobbyBehaviour still exists.
        _ctxPartida = ShipStatus.Instance != null;
        _ctxTemLobby = !_ctxPartida && LobbyBehaviour.Instance != null;
        _ctxRegiao = RegiaoDeAgora();
    }

    private void Update()
    {
        // Unscaled time is used so that polling and countdowns keep running when the game's time
        // scale changes.
        float agora = Time.unscaledTime;
        if (agora < _pausaAte) return;
        try
        {
            // Contexto runs first because every tick after it reads the flags it sets.
            Contexto(agora);
            TiqueConvite();
            ConferirDono();
            // The three ticks run before the panel check, so invites, the owner check and linking
            // keep working while the friends panel is closed.
            TiqueLigar();
            // Numa partida com o painel fechado, só olha o painel a cada quarto de segundo.
            if (_ctxPartida && !_vistoAberto)
            {
                // This early return skips only the panel part. The ticks above already ran this
                // frame.
                if (agora < _proxUi) return;
                _proxUi = agora + 0.25f;
            }
            FriendsListUI ui = FriendsListUI.Instance;
            if (ui == null)
            {
                // The game's panel is gone, so every reference into it is dropped. The next panel
                // instance gets a fresh build.
                if (_ui != null || _montado) Esquecer();
                _vistoAberto = false;
                return;
            }
            // A different panel instance means all stored transforms belong to the old one, so
            // they are forgotten before the new instance is adopted.
            if (_ui != ui) { Esquecer(); _ui = ui; }
            bool naRegiao = _ctxRegiao;
            bool aberto = ui.IsOpen;
            _vistoAberto = aberto;
            // Sem a rota de amigos no ar, só sonda de vez em quando.
            if (!_rotaNoAr)
            {
                // The probe runs only with a key, inside the region, and when the result could be
                // shown: the panel is open or the sign is visible.
                if (naRegiao && !_sondando && agora >= _proxSonda && SalaApi.TemChave
                    && (aberto || PlacaNaTela()))
                    Sondar();
                return;
            }
            // `&` on bools evaluates both sides but gives the same result as `&&`. The count is
            // read only with the panel closed, because Carregar covers the open case.
            if (!aberto & naRegiao && !_doJogo) LerContagem();
            // Builds once per panel instance and only inside the region. After a failure, _falhou
            // keeps the game's panel until Esquecer.
            if (!_montado & aberto & naRegiao & !_falhou) Montar();
            if (!_montado) return;
            // The DO JOGO/BELREREN BR toggle is shown only inside the region.
            if (_troca != null && _troca.activeSelf != naRegiao) _troca.SetActive(naRegiao);
            bool aqui = naRegiao && !_doJogo;
            // Swaps panels when the region or the DO JOGO toggle changes. For example, clicking DO
            // JOGO sets _doJogo, aqui becomes false, and Alternar(false) hands the panel back.
            if (aqui != _aqui)
            {
                Alternar(aqui);
                if (aqui & aberto) Selecionar(AMIGOS);
            }
            // Recording the open state here means that coming back to our panel while it is open
            // still counts as an opening.
            if (!aqui) { _painelEstava = aberto; return; }
            // O painel abre sempre numa aba nossa.
            if (aberto && !_painelEstava)
            {
                // The flag set by a sign click is used once and then cleared.
                Selecionar(_abrirEmPedidos ? PEDIDOS : AMIGOS);
                _abrirEmPedidos = false;
            }
            _painelEstava = aberto;
            if (!aberto) return;
            // This runs every frame, so any game tab the game turns back on is hidden again.
            EsconderAbasDoJogo();
            // Builds and shows rows as they scroll into view.
            CortarLinhas();
            // Reads when due. Lido schedules the next read from the server's hint.
            if (Time.unscaledTime >= _proxLeitura) Carregar();
            if (_dica != null)
            {
                // The hint shows only on the search tab, with the box unfocused and empty.
                bool d = _aba == BUSCAR && !_caixa.hasFocus && string.IsNullOrEmpty(_caixa.text);
                if (_dica.enabled != d) _dica.enabled = d;
            }
        }
        catch (Exception e)
        {
            // Setting _falhou also stops Montar from retrying. Update then pauses for one second,
            // and each distinct message is logged once, up to 20 messages in total.
            _falhou = true;
            _pausaAte = agora + 1f;
            string chave = e.GetType().Name + ": " + e.Message;
            if (_errosVistos.Count < 20 && _errosVistos.Add(chave))
                Plugin.Registro.LogWarning($"[amigos] {chave}\n{e.StackTrace}");
        }
    }

    /// <summary>
    /// Runs after the frame's Update calls, so the sign text written here is what gets drawn that
    /// frame.
    /// </summary>
    private void LateUpdate()
    {
        // One failure turns the sign rewrite off for the life of this component.
        if (_placaFalhou) return;
        try { Placa(); }
        catch (Exception e)
        {
            _placaFalhou = true;
            Plugin.Registro.LogWarning($"[amigos] placa de pedidos: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// The Unity null check on the first text also treats a destroyed sign as not found.
    /// </summary>
    private bool PlacaAchada => _textosDaPlaca.Count > 0 && _textosDaPlaca[0] != null;

    /// <summary>
    /// True if any collected sign text is active in the hierarchy. Both the probe and LerContagem
    /// wait for this.
    /// </summary>
    private bool PlacaNaTela()
    {
        if (!PlacaAchada) return false;
        foreach (TMPro.TextMeshPro t in _textosDaPlaca)
            if (t != null && t.gameObject.activeInHierarchy) return true;
        return false;
    }

    private void AcharPlaca()
    {
        float agora = Time.unscaledTime;
        // No search happens during a match, and none once a sign is held.
        if (PlacaAchada || agora < _proxBuscaDaPlaca || _ctxPartida) return;
        // Com a faixa do jogo na cena, só procura quando um dos banners dela
        // está à vista; sem ela, varre poucas vezes e cada vez mais espaçado.
        if (_faixa == null)
            _faixa = Object.FindObjectOfType<NewRequestBanner>();
        if (_faixa != null)
        {
            // With the game's banner present, the scan waits until one of its two banners is
            // actually visible, and checks once a second.
            GameObject a = _faixa.activeBanner;
            GameObject i = _faixa.inactiveBanner;
            bool banners = (a != null && a.activeInHierarchy) || (i != null && i.activeInHierarchy);
            _proxBuscaDaPlaca = agora + 1f;
            if (!banners) return;
        }
        else
        {
            // Without a banner there are at most five scans. Each later scan waits twice as long
            // as the one before, with checks no closer than two seconds apart.
            _proxBuscaDaPlaca = agora + 2f;
            if (_varredurasSemFaixa >= 5 || agora < _proxVarreduraSemFaixa) return;
            _varredurasSemFaixa++;
            _proxVarreduraSemFaixa = agora + _esperaDaPlaca;
            _esperaDaPlaca *= 2f;
        }
        // The old sign state is reset before the scan, so Placa captures the game's text afresh.
        _textosDaPlaca.Clear();
        _placaEscrita = null;
        _placaNossa = false;
        // The first TextMeshPro whose parent name starts with "NewRequest" marks the sign. All
        // such texts under the same button, or under the grandparent, are collected, and the loop
        // ends at that first match.
        foreach (TMPro.TextMeshPro t in Object.FindObjectsOfType<TMPro.TextMeshPro>())
        {
            Transform p = t.transform.parent;
            // The grandparent check matters because it is the fallback container when no
            // PassiveButton is found.
            if (p == null || p.parent == null || !p.name.StartsWith("NewRequest")) continue;
            PassiveButton b = p.GetComponentInParent<PassiveButton>();
            Transform caixa = b != null ? b.transform : p.parent;
            foreach (TMPro.TextMeshPro x in caixa.GetComponentsInChildren<TMPro.TextMeshPro>(true))
                if (x.transform.parent != null && x.transform.parent.name.StartsWith("NewRequest"))
                    _textosDaPlaca.Add(x);
            // The listener only sets a flag, and only while the sign shows our text. Update opens
            // on PEDIDOS the next time the panel opens.
            if (b != null) b.OnClick.AddListener((System.Action)(() => { if (_placaNossa) _abrirEmPedidos = true; }));
            Plugin.Registro.LogInfo($"[amigos] placa achada: {_textosDaPlaca.Count} textos, em {p.parent.name}, botao={b != null}");
            return;
        }
    }

    private void Placa()
    {
        // Searches for the sign if none is held yet, then writes or restores its text.
        AcharPlaca();
        if (!PlacaAchada) return;
        // Our text is written only while the friends route answered, we are inside the region and
        // DO JOGO is off. Otherwise a sign we had written gets the game's text back.
        if (_rotaNoAr && _ctxRegiao && !_doJogo)
        {
            // The game's text is saved only while the sign still shows it. Once our text is on,
            // the saved copy is left alone.
            if (!_placaNossa) _placaDoJogo = _textosDaPlaca[0].text;
            int online = _online;
            // An unknown online count (-1) is shown as 0, for example "Pedidos: 2   Online: 0".
            if (online < 0) online = 0;
            if (_placaQuero == null || _placaPedidos != _nPedidos || _placaOnline != online)
            {
                _placaPedidos = _nPedidos;
                _placaOnline = online;
                _placaQuero = "Pedidos: " + _nPedidos + "   Online: " + online;
            }
            string quero = _placaQuero;
            foreach (TMPro.TextMeshPro t in _textosDaPlaca)
                if (t.text != quero) t.text = quero;
            _placaEscrita = quero;
            _placaNossa = true;
        }
        else if (_placaNossa)
        {
            _placaNossa = false;
            _placaEscrita = null;
            foreach (TMPro.TextMeshPro t in _textosDaPlaca) t.text = _placaDoJogo;
        }
    }

    // Com o painel fechado, a contagem da placa só é lida com a placa na tela.
    private void LerContagem()
    {
        // Setting float.MaxValue blocks overlapping requests until the reply schedules the next
        // read.
        if (Time.unscaledTime < _proxContagem || !PlacaNaTela()) return;
        _proxContagem = float.MaxValue;
        AmigosApi.Amigos(_etagContagem, (r) =>
        {
            // The next read waits the server's hint but never less than 30 seconds. A hint of 10
            // gives 30 seconds and a hint of 90 gives 90. Non-200 replies also follow this timing.
            _proxContagem = Time.unscaledTime + System.Math.Max(r.ProximaEmSeg, 30);
            if (r.Codigo != 200) return;
            AmigosApi.Lista lista = AmigosApi.LerLista(r.Corpo, "amigos");
            _nPedidos = lista.Pedidos;
            _online = lista.Online;
            _etagContagem = r.Etag;
        });
    }

    private void Esquecer()
    {
        // Only references and flags are reset, and nothing is destroyed. With _montado and _falhou
        // false, the next open panel inside the region triggers Montar again.
        _ui = null;
        _montado = false;
        _falhou = false;
        _aqui = false;
        _painelEstava = false;
        _editando = false;
        _abas = null;
        _interno = null;
        _area = null;
        _rol = null;
        _linhas.Clear();
        _pecasDoTema.Clear();
    }

    private static bool RegiaoDeAgora()
    {
        // Before ServerManager exists this is false. The region must be named exactly "BelreRen
        // BR".
        if (!DestroyableSingleton<ServerManager>.InstanceExists) return false;
        IRegionInfo r = DestroyableSingleton<ServerManager>.Instance.CurrentRegion;
        return r != null && r.Name == "BelreRen BR";
    }

    private static bool NaRegiao() => _ctxRegiao;

    /// <summary>
    /// Builds the panel. If any step throws, what was built is torn down and the failure is logged,
    /// so the game's panel stays as it was.
    /// </summary>
    private void Montar()
    {
        try
        {
            MontarPecas();
        }
        catch (Exception e)
        {
            DesfazerMontagem();
            Falhar($"o painel do BELREREN BR nao foi montado ({e.GetType().Name}: {e.Message}); fica o painel do jogo");
        }
    }

    // Uma montagem que quebra é desmontada, pra não ficar peça solta no painel.
    private void DesfazerMontagem()
    {
        // Theme colours are restored first, if they were recorded. Each cleanup step has its own
        // try, so one failure does not stop the rest.
        try { if (_pecasDoTema.Count > 0) Tema(false); } catch (Exception) { }
        try
        {
            if (_area != null) Object.Destroy(_area);
            if (_troca != null) Object.Destroy(_troca);
            for (int i = 0; i < _botoes.Length; i++)
            {
                if (_botoes[i] != null) Object.Destroy(_botoes[i]);
                _botoes[i] = null;
                _brilhos[i] = null;
                _rotulos[i] = null;
            }
        }
        catch (Exception) { }
        _area = null;
        _troca = null;
        _rol = null;
        _interno = null;
        _busca = null;
        _editar = null;
        _moldura = null;
        _montado = false;
        _aqui = false;
    }

    private void MontarPecas()
    {
        // The build order matters. The tab styles must be read before any tab is cloned, and _area
        // must exist before the title, text and button copies that are parented to it.
        FriendsListUI ui = _ui;
        _abas = ui.transform.Find("Menu/Tabs");
        Transform abaDoJogo = _abas != null ? _abas.Find("AUFriendsTab") : null;
        GameObject moldura = ui.Tabs[0].tabObject;
        if (abaDoJogo == null || moldura == null)
        {
            Falhar("painel sem as pecas esperadas");
            return;
        }
        // O estilo de aba ativa vem da aba selecionada do jogo, e o de inativa
        // de outra aba selecionável.
        int ativa = ui.selectedTab;
        int outra = -1;
        // Takes the last selectable tab other than the active one that has at least two selected
        // sprites. Element 1 of selectedSprites is the renderer whose state is copied.
        for (int i = 0; i < ui.Tabs.Length; i++)
            if (i != ativa && ui.Tabs[i].selectable && ui.Tabs[i].selectedSprites != null && ui.Tabs[i].selectedSprites.Count >= 2)
                outra = i;
        if (ativa < 0 || ativa >= ui.Tabs.Length || outra < 0
            || ui.Tabs[ativa].selectedSprites == null || ui.Tabs[ativa].selectedSprites.Count < 2)
        {
            Falhar("sem aba do jogo pra copiar o estilo");
            return;
        }
        // The game's active and inactive highlight states become the look of our selected and
        // unselected tabs in Selecionar.
        _sel = Ler(ui.Tabs[ativa].selectedSprites[1]);
        _normal = Ler(ui.Tabs[outra].selectedSprites[1]);

        // Cópia viva de uma lista do jogo: moldura e rolagem; as linhas dela
        // eu jogo fora e ponho as minhas.
        _area = Object.Instantiate(moldura, moldura.transform.parent);
        _area.name = "BelreRenBrAmigos";
        _area.SetActive(true);
        // The frame is assumed to contain a Scroller. Its Inner transform parents all our rows.
        _rol = _area.GetComponentInChildren<Scroller>(true);
        _interno = _rol.Inner;
        // Children are destroyed backwards with DestroyImmediate, so indices stay valid and Inner
        // is empty before the first row is built.
        for (int i = _interno.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(_interno.GetChild(i).gameObject);
        Transform mascara = _area.transform.Find("MaskArea");
        // Without this collider, CortarLinhas returns immediately and no rows are ever built.
        _mascara = mascara != null ? mascara.GetComponent<BoxCollider2D>() : null;

        // Título: sai a tradução do jogo e entra o nome da aba.
        Transform tituloObj = _area.transform.Find("Title");
        // The translator components are removed so they cannot rewrite the title we set in
        // Desenhar.
        foreach (TextTranslatorTMP l in tituloObj.GetComponents<TextTranslatorTMP>()) Object.DestroyImmediate(l);
        _titulo = tituloObj.GetComponent<TMPro.TextMeshPro>();

        for (int i = 0; i < NomesDasAbas.Length; i++) MontarAba(i, abaDoJogo.gameObject, tituloObj.gameObject);
        // The subtitle and empty-list text are copies of the title at half scale, at x 2.03 of the
        // area.
        _sub = TextoNovo(tituloObj.gameObject, "BelreRenBrSub", new Vector3(2.03f, 0.02f, -10f), 0.5f);
        _vazio = TextoNovo(tituloObj.gameObject, "BelreRenBrVazio", new Vector3(2.03f, -1.2f, -10f), 0.5f);
        _vazio.color = new Color32(70, 76, 84, 255);

        // Caixa de busca: a de adicionar amigo do próprio jogo, com moldura em
        // volta e o botão BUSCAR ao lado.
        Component caixaBase = ui.AddFriendArea;
        GameObject caixa = Instantiate(caixaBase.gameObject, _area.transform);
        caixa.name = "BelreRenBrCaixa";
        // The copy keeps the original's world size under a differently scaled parent. For example,
        // an original world scale of 0.8 under an area scale of 0.5 gives a local scale of 1.6.
        Vector3 e1 = caixaBase.transform.lossyScale, e2 = _area.transform.lossyScale;
        caixa.transform.localScale = new Vector3(e1.x / e2.x, e1.y / e2.y, 1f);
        caixa.transform.localPosition = new Vector3(1.36f, 0.02f, -31f);
        caixa.SetActive(true);
        _caixa = caixa.GetComponent<TextBoxTMP>();
        PosicionarCaixa(caixa);
        // New event objects drop every listener the copied box carried. Only Enter is wired, and
        // it runs AcaoDaCaixa.
        _caixa.OnEnter = new Button.ButtonClickedEvent();
        _caixa.OnChange = new Button.ButtonClickedEvent();
        _caixa.OnFocusLost = new Button.ButtonClickedEvent();
        _caixa.OnEnter.AddListener((System.Action)AcaoDaCaixa);
        // The box accepts up to 20 characters, so full codes fit. AcaoDaCaixa limits nick searches
        // to 10 and lets codes containing '#' through.
        _caixa.characterLimit = 20;
        _caixa.AllowSymbols = true;
        _caixa.allowAllCharacters = true;
        foreach (TextTranslatorTMP l in caixa.GetComponentsInChildren<TextTranslatorTMP>(true))
            Object.DestroyImmediate(l);

        // BUSCAR and EDITAR sit at the same spot. Selecionar shows BUSCAR only on the search tab
        // and EDITAR only on the friends tab.
        _busca = BotaoTexto(_area.transform, "BUSCAR", new Vector3(3.72f, 0.02f, -30f), 0.62f, 1.1f, AcaoDaCaixa, true);
        _editar = BotaoTexto(_area.transform, "EDITAR", new Vector3(3.72f, 0.02f, -30f), 0.62f, 1.1f, () =>
        {
            // Edit mode swaps the ENTRAR and invite buttons on friend rows for remove and block
            // buttons, and Desenhar rebuilds the rows to show that.
            _editando = !_editando;
            Desenhar();
        }, false);

        // The toggle is parented to Menu, not to the list. It flips _doJogo, which Update picks up
        // on the next frame.
        _troca = BotaoTexto(ui.transform.Find("Menu"), "DO JOGO", new Vector3(-2.95f, 3.42f, 45f), 0.5f, 0.8f, () => { _doJogo = !_doJogo; }, false);
        // O botão de troca fica fora da lista: sem a máscara de clique dela.
        if (_troca != null)
        {
            _troca.name = "BelreRenBrTroca";
            PassiveButton bt = _troca.GetComponent<PassiveButton>();
            if (bt != null) bt.ClickMask = null;
        }
        // _aqui is set false first so that Alternar(true) applies the theme and shows the tabs.
        _montado = true;
        _aqui = false;
        Alternar(true);
        Plugin.Registro.LogInfo($"[amigos] painel BELREREN BR montado; area da lista {(_mascara != null ? _mascara.bounds.ToString() : "?")}");
    }

    private void Falhar(string motivo)
    {
        // Blocks Montar until Esquecer resets the flag, leaving the game's panel in place.
        _falhou = true;
        Plugin.Registro.LogWarning($"[amigos] {motivo}");
    }

    /// <summary>
    /// Clones the game's friends tab button. Only its Gradient renderer is kept, as the highlight.
    /// Its click is rewired to Selecionar(i), and a text label cloned from the list title is added.
    /// </summary>
    private void MontarAba(int i, GameObject modelo, GameObject titulo)
    {
        GameObject aba = Instantiate(modelo, _abas);
        aba.name = "BelreRenBrTab" + i;
        aba.SetActive(true);
        Vector3 p = aba.transform.localPosition;
        p.x = XDasAbas[i];
        aba.transform.localPosition = p;
        foreach (SpriteRenderer s in aba.GetComponentsInChildren<SpriteRenderer>(true))
        {
            // The Gradient becomes the highlight Pintar repaints. The tab background is disabled,
            // and every other sprite object is switched off.
            if (s.name == "Gradient") _brilhos[i] = s;
            else if (s.name == "Tab Background") s.enabled = false;
            else s.gameObject.SetActive(false);
        }
        PassiveButton botao = aba.GetComponentInChildren<PassiveButton>(true);
        if (botao != null)
        {
            botao.OnClick = new Button.ButtonClickedEvent();
            // The lambda captures the parameter i, so each tab selects its own index.
            botao.OnClick.AddListener((System.Action)(() => Selecionar(i)));
        }
        // Rótulo com o nome da aba, copiado do título da lista.
        GameObject t = Object.Instantiate(titulo, aba.transform);
        t.name = "BelreRenBrRotulo";
        t.transform.localPosition = new Vector3(0f, 0f, -12f);
        // Longer names get a smaller scale. "Bloqueados" has 10 letters and takes 2.3, while
        // "Amigos" takes 3.
        t.transform.localScale *= NomesDasAbas[i].Length > 7 ? 2.3f : 3f;
        TMPro.TextMeshPro rotulo = t.GetComponent<TMPro.TextMeshPro>();
        rotulo.text = NomesDasAbas[i];
        rotulo.alignment = TMPro.TextAlignmentOptions.Center;
        rotulo.enableWordWrapping = false;
        rotulo.enableAutoSizing = false;
        _rotulos[i] = rotulo;
        Material mt = rotulo.fontMaterial;
        // A stencil comparison of 8 (Always) with reference 0 keeps the label from being clipped
        // by any stencil mask.
        if (mt.HasProperty("_StencilComp")) mt.SetFloat("_StencilComp", 8f);
        if (mt.HasProperty("_Stencil")) mt.SetFloat("_Stencil", 0f);
        if (_brilhos[i] != null)
        {
            MeshRenderer r = t.GetComponent<MeshRenderer>();
            r.sortingLayerID = _brilhos[i].sortingLayerID;
            // Drawn five sorting orders above the highlight, so the label sits on top of it.
            r.sortingOrder = _brilhos[i].sortingOrder + 5;
        }
        // The base scale is stored so CaberNaAba can always shrink from the original, never from
        // an already shrunk label.
        _escalaDoRotulo[i] = t.transform.localScale;
        // A faixa de destaque da aba é esticada até a largura das nossas abas.
        if (_brilhos[i] != null && _brilhos[i].sprite != null)
        {
            Transform brilho = _brilhos[i].transform;
            float atual = _brilhos[i].sprite.bounds.size.x * Mathf.Abs(brilho.lossyScale.x);
            float quero = LarguraDaAba * Mathf.Abs(_abas.lossyScale.x);
            // The highlight is only ever widened. For example, a 1.0-wide sprite under a 1.3
            // target is scaled by 1.3 in x.
            if (atual > 0.01f && quero > atual)
                brilho.localScale = new Vector3(brilho.localScale.x * quero / atual, brilho.localScale.y, brilho.localScale.z);
        }
        CaberNaAba(i);
        _botoes[i] = aba;
    }

    // Encolhe o rótulo que não cabe na aba, medindo sempre a partir da escala original.
    private void CaberNaAba(int i)
    {
        TMPro.TextMeshPro r = _rotulos[i];
        if (r == null || _abas == null) return;
        r.transform.localScale = _escalaDoRotulo[i];
        // Usable width is 1.16 tab units in world space. At a tab scale of 1, a label measuring
        // 1.45 is scaled by 1.16/1.45 = 0.8.
        float aba = 1.16f * System.Math.Abs(_abas.lossyScale.x);
        float letras = r.GetPreferredValues(r.text).x * System.Math.Abs(r.transform.lossyScale.x);
        if (letras > aba && letras > 0.01f) r.transform.localScale = _escalaDoRotulo[i] * (aba / letras);
    }

    private void PosicionarCaixa(GameObject caixa)
    {
        // The box and both of its texts are centred on local (1.36, 0.02) of the area, keeping
        // their own z.
        Vector3 centro = _area.transform.TransformPoint(1.36f, 0.02f, -12f);
        RectTransform rs = caixa.GetComponent<RectTransform>();
        rs.pivot = new Vector2(0.5f, 0.5f);
        // The box rect is set to 3.2 by 0.5 around a centre pivot.
        rs.sizeDelta = new Vector2(3.2f, 0.5f);
        caixa.transform.position = new Vector3(centro.x, centro.y, caixa.transform.position.z);
        foreach (TMPro.TextMeshPro t in new[] { _caixa.outputText, _caixa.placeholderText })
        {
            if (t == null) continue;
            t.transform.position = new Vector3(centro.x, centro.y, t.transform.position.z);
            t.alignment = TMPro.TextAlignmentOptions.Center;
            // The placeholder is grey and the typed text white. Both get the Always stencil so the
            // list mask does not hide them.
            t.color = t == _caixa.placeholderText ? (Color)new Color32(136, 147, 160, 255) : Color.white;
            Material mm = t.fontMaterial;
            if (mm.HasProperty("_StencilComp")) mm.SetFloat("_StencilComp", 8f);
            if (mm.HasProperty("_Stencil")) mm.SetFloat("_Stencil", 0f);
        }
        // A separate hint text is shown by Update only while the box is empty and unfocused.
        _dica = TextoNovo(_titulo.gameObject, "BelreRenBrDica", new Vector3(1.36f, 0.02f, -31.5f), 0.42f);
        _dica.text = "Nick ou nome#1234";
        _dica.color = new Color32(136, 147, 160, 255);
        // A moldura em volta da caixa é um botão que dá foco à caixa.
        GameObject molde = BotaoTexto(_area.transform, "", new Vector3(1.36f, 0.02f, -30f), 1.9f, 1.1f, FocarCaixa, true);
        if (molde != null)
        {
            molde.name = "BelreRenBrMoldura";
            foreach (SpriteRenderer s in molde.GetComponentsInChildren<SpriteRenderer>(true)) s.color = Cartao;
            BoxCollider2D bc2 = molde.GetComponent<BoxCollider2D>();
            // The frame's collider becomes the box's only click area, so a click on the frame
            // focuses the box. The copied box's own PassiveButton is disabled.
            var lista = new Il2CppReferenceArray<Collider2D>(1);
            lista[0] = bc2;
            _caixa.colliders = lista;
            PassiveButton antiga = caixa.GetComponent<PassiveButton>();
            if (antiga != null) antiga.enabled = false;
            _moldura = molde;
        }
    }

    private void FocarCaixa() { _caixa.GiveFocus(); }

    private static void Medir(string quem, Renderer r)
    {
        // Diagnostic only. It logs the shader, render queue, any stencil and mask properties the
        // material has, and the renderer type.
        if (r == null)
        {
            Plugin.Registro.LogInfo($"[amigos] material {quem}: sem");
            return;
        }
        Material m = r.material;
        string props = "";
        foreach (string p in new[] { "_Stencil", "_StencilComp", "_StencilOp", "_MaskLayer", "_MaskComp", "_MaskType", "_ColorMask" })
            if (m.HasProperty(p)) props += " " + p + "=" + m.GetFloat(p);
        Plugin.Registro.LogInfo($"[amigos] material {quem}: {m.shader.name} fila={m.renderQueue}{props} tipo={r.GetIl2CppType().Name}");
    }

    private TMPro.TextMeshPro TextoNovo(GameObject titulo, string nome, Vector3 pos, float escala)
    {
        // A clone of the title under the area, scaled by escala and emptied. Callers set its text
        // and colour.
        GameObject t = Instantiate(titulo, _area.transform);
        t.name = nome;
        t.transform.localPosition = pos;
        t.transform.localScale *= escala;
        TMPro.TextMeshPro r = t.GetComponent<TMPro.TextMeshPro>();
        r.text = "";
        return r;
    }

    /// Liga as peças nossas ou devolve o painel ao jogo, com as abas dele.
    private void Alternar(bool aqui)
    {
        _aqui = aqui;
        // Shows or hides our tab buttons, applies or removes the theme, and relabels the toggle
        // with the name of the panel it leads to.
        foreach (GameObject b in _botoes) if (b != null) b.SetActive(aqui);
        Tema(aqui);
        if (_troca != null)
        {
            foreach (TMPro.TextMeshPro r in _troca.GetComponentsInChildren<TMPro.TextMeshPro>(true))
                r.text = aqui ? "DO JOGO" : "BELREREN BR";
        }
        if (_area != null) _area.SetActive(aqui);
        // Leaving our panel re-shows the game's tab buttons, except "Lobby Players", and reopens
        // the game's selected tab so its content is drawn again.
        if (aqui) return;
        foreach (string nome in AbasDoJogo)
        {
            if (nome == "Lobby Players") continue;
            Transform t = _abas.Find(nome);
            if (t != null) t.gameObject.SetActive(true);
        }
        _ui.OpenTab(_ui.selectedTab);
    }

    private GameObject _popupDono;

    /// Repinta as peças do fundo do painel; a cor e o estado originais ficam
    /// guardados pra voltar ao tema do jogo.
    private void Tema(bool ligado)
    {
        // Recorded only on the first call, so every later restore uses the colours from before the
        // theme, however many times it is toggled.
        if (_pecasDoTema.Count == 0)
        {
            foreach (string caminho in new[] { "Menu/PhoneUI/baseGlass", "Menu/PhoneUI/White Grade", "Menu/PhoneUI/Header Grade" })
            {
                Transform t = _ui.transform.Find(caminho);
                SpriteRenderer p = t != null ? t.GetComponent<SpriteRenderer>() : null;
                if (p != null) _pecasDoTema[p] = new KeyValuePair<Color, bool>(p.color, p.enabled);
            }
        }
        foreach (var par in _pecasDoTema)
        {
            if (par.Key == null) continue;
            bool moldura = par.Key.name == "baseGlass";
            // When on, baseGlass becomes Escuro, the other pieces become Cartao, and White Grade
            // is disabled. When off, each piece gets its saved colour and enabled state back.
            par.Key.color = ligado ? (moldura ? Escuro : Cartao) : par.Value.Key;
            par.Key.enabled = ligado ? par.Key.name != "White Grade" : par.Value.Value;
        }
    }

    private void EsconderAbasDoJogo()
    {
        // Hides the game's tab buttons and every tab content. activeSelf is checked first so
        // objects already hidden are not touched.
        foreach (string nome in AbasDoJogo)
        {
            Transform t = _abas.Find(nome);
            if (t != null && t.gameObject.activeSelf) t.gameObject.SetActive(false);
        }
        foreach (FriendsListUI.FriendsListTabButton t in _ui.Tabs)
        {
            if (t.tabObject != null && t.tabObject.activeSelf) t.tabObject.SetActive(false);
        }
    }

    // --- Cores e textos -------------------------------------------------

    private static Estilo Ler(SpriteRenderer s)
        => new() { Ativo = s.gameObject.activeSelf, Ligado = s.enabled, Cor = s.color };

    private static void Pintar(SpriteRenderer s, Estilo e)
    {
        if (s == null) return;
        if (s.gameObject.activeSelf != e.Ativo) s.gameObject.SetActive(e.Ativo);
        s.enabled = e.Ligado;
        s.color = e.Cor;
    }

    private void Selecionar(int aba)
    {
        // Switching tabs leaves edit mode, clears any warning, repaints the highlights and label
        // colours, and shows only the controls that belong to the new tab.
        _aba = aba;
        _editando = false;
        _aviso = "";
        for (int i = 0; i < NomesDasAbas.Length; i++)
        {
            Pintar(_brilhos[i], i == aba ? _sel : _normal);
            if (_rotulos[i] != null) _rotulos[i].color = i == aba
                ? (Color)new Color32(32, 44, 52, 255) : Claro;
        }
        bool pesquisa = aba == BUSCAR;
        _caixa.gameObject.SetActive(pesquisa);
        if (_moldura != null) _moldura.SetActive(pesquisa);
        _busca.SetActive(pesquisa);
        _editar.SetActive(aba == AMIGOS);
        // The box is emptied and its placeholder restored on every switch, including one to a tab
        // where the box is hidden.
        _caixa.SetText("", "");
        if (_caixa.placeholderText != null)
            _caixa.placeholderText.text = "Nick ou nome#1234";
        if (aba == BUSCAR) _resultados = new List<AmigosApi.Pessoa>();
        // Zero forces Update to call Carregar for the new tab on the next frame.
        _proxLeitura = 0;
        Desenhar(doTopo: true);
    }

    /// Repinta a lista da aba atual a partir do guardado de cada uma.
    private void Desenhar(bool doTopo = false)
    {
        // Every row is destroyed and every banner asset loaded for the old rows is unloaded before
        // the new list is laid out.
        foreach (GameObject l in _linhas) if (l != null) Object.Destroy(l);
        _linhas.Clear();
        foreach (AddressableAsset<NamePlateViewData> a in _banners)
        {
            try { a.Unload(); } catch { }
        }
        _banners.Clear();

        _titulo.text = Titulos[_aba];
        if (_rotulos[PEDIDOS] != null)
        {
            // The PEDIDOS label shows the count: 3 gives "Pedidos 3", 12 gives "Pedidos 9+", and 0
            // gives plain "Pedidos". CaberNaAba refits it only when the text changed.
            string texto = _nPedidos > 0 ? "Pedidos " + (_nPedidos > 9 ? "9+" : _nPedidos.ToString()) : "Pedidos";
            if (_rotulos[PEDIDOS].text != texto)
            {
                _rotulos[PEDIDOS].text = texto;
                CaberNaAba(PEDIDOS);
            }
        }
        _titulo.color = Color.white;
        _sub.color = Claro;
        _vazio.color = Claro;
        foreach (TMPro.TextMeshPro r in _editar.GetComponentsInChildren<TMPro.TextMeshPro>(true))
            r.text = _editando ? "PRONTO" : "EDITAR";

        // Without a server count, this counts cached friends whose state is not "offline".
        int online = _online >= 0 ? _online : _amigos.Count(a => a.Estado != "offline");
        string sub = "", vazio = "";
        List<AmigosApi.Pessoa> lista;
        switch (_aba)
        {
            case AMIGOS: lista = _amigos; sub = online + " online"; vazio = "Você ainda não tem amigos aqui."; break;
            case PEDIDOS: lista = _pedidos; sub = online + " online - " + _pedidos.Count + (_pedidos.Count == 1 ? " pedido" : " pedidos"); vazio = "Nenhum pedido novo."; break;
            case BUSCAR: lista = _resultados; vazio = _aviso != "" ? _aviso : "Digite o nick ou o código da pessoa."; break;
            case BLOQUEADOS: lista = _bloqueados; vazio = "Ninguém bloqueado."; break;
            default: lista = new List<AmigosApi.Pessoa>(); break;
        }
        // On the list tabs a warning replaces the subtitle. On the search tab it replaces the
        // empty-list text instead.
        if (_aba != BUSCAR && _aviso != "") sub = _aviso;
        // Until the tab's first reply arrives, the empty text says "Carregando..." even if a
        // warning is set.
        if (_aba != BUSCAR && !_leu[_aba]) vazio = "Carregando...";
        _sub.text = sub;
        _vazio.text = lista.Count == 0 ? vazio : "";
        // As linhas nascem vazias e são montadas conforme entram na janela.
        _listaDesenhada = lista;
        // One null placeholder per person. CortarLinhas later builds each row as it nears the
        // window.
        for (int i = 0; i < lista.Count; i++) _linhas.Add(null);
        _rol.ContentYBounds.min = 0;
        // Scrolling covers every row past the first four. For example, 10 rows with a YOffset of
        // 0.6 give a maximum of 3.6, and 4 rows or fewer give 0.
        _rol.ContentYBounds.max = Mathf.Max(0f, (lista.Count - 4) * _ui.YOffset);
        if (doTopo) _rol.ScrollToTop();
        else
        {
            Vector3 c = _interno.localPosition;
            // When the list shrinks without doTopo, the current scroll is clamped back into the
            // new range.
            float yy = Mathf.Clamp(c.y, _rol.ContentYBounds.min, _rol.ContentYBounds.max);
            if (yy != c.y) _interno.localPosition = new Vector3(c.x, yy, c.z);
        }
        CortarLinhas(todasDaJanela: true);
    }

    private void Avisar(string texto, bool doTopo = false)
    {
        // The text is passed through TextoPuro.De with a limit of 120 before it is shown.
        texto = TextoPuro.De(texto, 120);
        // Sem o painel à frente, mostro no pop-up do jogo.
        if (!_montado || _area == null || !_area.activeInHierarchy)
        {
            if (DestroyableSingleton<DisconnectPopup>.InstanceExists)
                DestroyableSingleton<DisconnectPopup>.Instance.ShowCustom(texto);
            return;
        }
        _aviso = texto;
        // The warning survives list reloads for three seconds (see Lido).
        _avisoAte = Time.unscaledTime + 3;
        Desenhar(doTopo);
    }

    // --- Uma linha: a barra de amigo do jogo, limpa do comportamento dele ------

    private GameObject Linha(AmigosApi.Pessoa a, int i)
    {
        // Each row is a copy of the game's OnlineFriendBar. The name text and invite button are
        // grabbed before the bar component is destroyed, so the game's logic never drives the row.
        OnlineFriendBar o = Object.Instantiate(_ui.OnlineFriendBar, _interno);
        GameObject l = _linhaEmMontagem = o.gameObject;
        l.name = "BelreRenBrLinha" + i;
        TMPro.TextMeshPro nome = o.SenderName;
        PassiveButton convite = o.LobbyInviteButton;
        Object.DestroyImmediate(o);
        foreach (UIScrollbarHelper sc in l.GetComponents<UIScrollbarHelper>()) Object.DestroyImmediate(sc);
        l.SetActive(true);
        Vector3 p = l.transform.localPosition;
        // Rows sit at YStart - i * YOffset, like the game's list, shifted 0.63 to the right.
        l.transform.localPosition = new Vector3(p.x + 0.63f, _ui.YStart - i * _ui.YOffset, p.z);

        Ligar(l, "PlatformBubbleProfileButton", false);
        Ligar(l, "StatusSprite", false);
        SpriteRenderer fundo = l.transform.Find("Background").GetComponent<SpriteRenderer>();
        Ligar(l, "Inactive", false);
        fundo.color = Cartao;
        // An empty banner id, or one containing "NoPlate", leaves the plain card colour.
        if (a.Banner != "" && !a.Banner.Contains("NoPlate")) CarregarBanner(fundo, a.Banner);

        nome.color = Color.white;
        nome.outlineWidth = 0.18f;
        nome.outlineColor = new Color32(0, 0, 0, 255);
        Transform tirar = l.transform.Find("Remove"), bloquear = l.transform.Find("Block");
        tirar.gameObject.SetActive(false);
        bloquear.gameObject.SetActive(false);
        convite.gameObject.SetActive(false);
        // The state or search situation goes on a second line at 70% size, coloured by CorDoTexto.
        // Without one, the name stands alone.
        string contextual = LinhaDois(a);
        nome.text = TextoPuro.De(a.Nome, 40) + (contextual == ""
            ? ""
            : "\n<size=70%><color=#" + ColorUtility.ToHtmlStringRGB(CorDoTexto(a)) + ">"
                + contextual + "</color></size>");
        Vector3 nl = nome.transform.localPosition;
        nome.transform.localPosition = nl + new Vector3(0.1f, 0, 0);

        Boneco(l.transform, a, i);
        if (a.Selo != null) DesenharSelo(l.transform, nome, a);
        if (a.Nivel.HasValue) DesenharNivel(l.transform, nome, a.Nivel.Value);

        // Buttons depend on the tab. In AMIGOS, edit mode shows remove and block. Otherwise ENTRAR
        // appears when PodeEntrar is set and the invite button when PodeConvidar is set.
        switch (_aba)
        {
            case AMIGOS:
                if (_editando)
                {
                    Mostrar(tirar, 2.12f, () => AcaoRemover(a));
                    Mostrar(bloquear, 2.86f, () => AcaoBloquear(a));
                }
                else
                {
                    if (a.PodeEntrar)
                        BotaoTexto(l.transform, "ENTRAR", new Vector3(1.75f, 0f, -1f), 0.7f, 1.15f, () => Entrar(a));
                    if (a.PodeConvidar)
                        Mostrar(convite.transform, 2.86f, () => Convidar(a));
                }
                break;
            case PEDIDOS:
                BotaoTexto(l.transform, "ACEITAR", new Vector3(1.55f, 0f, -1f), 0.62f, 1.15f, () => AcaoAceitar(a));
                BotaoTexto(l.transform, "RECUSAR", new Vector3(2.62f, 0f, -1f), 0.62f, 1.15f, () => AcaoRecusar(a), false);
                break;
            case BUSCAR:
                // In search results, PEDIR shows when a request can be sent. If the person already
                // sent one, ACEITAR shows instead, in the same spot.
                if (a.PodePedir) BotaoTexto(l.transform, "PEDIR", new Vector3(2.4f, 0f, -1f), 0.7f, 1.15f, () => AcaoPedir(a));
                else if (a.Situacao == "recebido") BotaoTexto(l.transform, "ACEITAR", new Vector3(2.4f, 0f, -1f), 0.7f, 1.15f, () => AcaoAceitar(a));
                break;
            case BLOQUEADOS:
                BotaoTexto(l.transform, "DESBLOQUEAR", new Vector3(2.25f, 0f, -1f), 1f, 1.15f, () => AcaoDesbloquear(a), false);
                break;
        }
        return l;
    }

    // A segunda linha, menor, embaixo do nick: o estado em Amigos e a situação na busca.
    private string LinhaDois(AmigosApi.Pessoa a)
    {
        // On PEDIDOS and BLOQUEADOS there is no second line.
        if (_aba == AMIGOS) return TextoDoEstado(a.Estado);
        if (_aba == BUSCAR)
        {
            if (a.Situacao == "amigo") return "Já é seu amigo";
            if (a.Situacao == "enviado") return "Pedido enviado";
            if (a.Situacao == "recebido") return "Te mandou um pedido";
            return "";
        }
        return "";
    }

    private static void Ligar(GameObject linha, string nome, bool ligado)
    {
        // A missing child is ignored, so rows from bar layouts without it still build.
        Transform t = linha.transform.Find(nome);
        if (t != null) t.gameObject.SetActive(ligado);
    }

    private void Mostrar(Transform botao, float x, System.Action acao)
    {
        // The row's own remove, block and invite buttons are reused, moved to x, and given our
        // action.
        botao.gameObject.SetActive(true);
        Vector3 p = botao.localPosition;
        botao.localPosition = new Vector3(x, p.y, p.z);
        Ligar(botao.GetComponent<PassiveButton>(), acao);
    }

    private void Ligar(PassiveButton b, System.Action acao)
    {
        if (b == null) return;
        // Substitui o OnClick inteiro: nada do que o jogo ligou ali fica.
        b.OnClick = new Button.ButtonClickedEvent();
        b.OnClick.AddListener(acao);
        // When the list's MaskArea collider was found, it becomes the button's ClickMask.
        if (_mascara != null) b.ClickMask = _mascara;
    }

    // Botão de texto (ENTRAR, ACEITAR...): cópia do botão "All Friends" do
    // jogo, com o texto, o tamanho e a cor nossos.
    private GameObject BotaoTexto(Transform pai, string texto, Vector3 pos, float largura, float altura, System.Action acao, bool principal = true)
    {
        // Returns null when the game's "All Friends" button is missing, and no button is added.
        Transform modelo = _ui.transform.Find("Menu/Tab Contents/AU Friends/All Friends");
        if (modelo == null) return null;
        GameObject b = Object.Instantiate(modelo.gameObject, pai);
        b.name = "BelreRenBr" + texto;
        b.SetActive(true);
        b.transform.localPosition = pos;
        b.transform.localScale = new Vector3(largura, altura, 1f);
        foreach (TextTranslatorTMP l in b.GetComponentsInChildren<TextTranslatorTMP>(true))
            Object.DestroyImmediate(l);
        foreach (TMPro.TextMeshPro r in b.GetComponentsInChildren<TMPro.TextMeshPro>(true))
        {
            r.text = texto;
            // The text is scaled by the inverse of the button scale so it is not stretched. A
            // width of 0.7 gives an x text scale of 0.875/0.7 = 1.25.
            r.transform.localScale = new Vector3(0.875f / largura, 0.875f / altura, 1f);
            r.color = Color.white;
        }
        foreach (SpriteRenderer s in b.GetComponentsInChildren<SpriteRenderer>(true))
            s.color = principal ? Primaria : Neutra;
        PassiveButton botao = b.GetComponent<PassiveButton>();
        if (botao != null) Ligar(botao, acao);
        return b;
    }

    private void Boneco(Transform linha, AmigosApi.Pessoa a, int i)
    {
        // Without the account tab's player image there is nothing to clone, so the row gets no
        // avatar.
        if (!DestroyableSingleton<AccountManager>.InstanceExists) return;
        AccountTab conta = DestroyableSingleton<AccountManager>.Instance.accountTab;
        if (conta == null || conta.playerImage == null) return;
        // O mesmo boneco da aba de conta do jogo, vestido com o visual da pessoa.
        PoolablePlayer b = Object.Instantiate(conta.playerImage, linha);
        b.name = "BelreRenBrBoneco";
        b.gameObject.SetActive(true);
        b.transform.localPosition = new Vector3(-0.95f, -0.28f, -3f);
        b.transform.localScale = Vector3.one * 0.5f;
        NetworkedPlayerInfo.PlayerOutfit f = new NetworkedPlayerInfo.PlayerOutfit
        {
            ColorId = Mathf.Clamp(a.Cor, 0, Palette.PlayerColors.Length - 1),
            HatId = a.Chapeu != "" ? a.Chapeu : "hat_NoHat",
            SkinId = a.Roupa != "" ? a.Roupa : "skin_None",
            VisorId = a.Visor != "" ? a.Visor : "visor_EmptyVisor",
            PetId = "pet_EmptyPet",
            NamePlateId = "nameplate_NoPlate",
        };
        // Pet and nameplate are always empty. Empty hat, skin and visor ids fall back to the
        // game's "none" ids.
        b.UpdateFromPlayerOutfit(f, PlayerMaterial.MaskType.ComplexUI, false, false, null, false);
        // Sem a etiqueta de nome: o nick já fica na linha.
        b.SetName("");
        CosmeticsLayer c = b.GetComponentInChildren<CosmeticsLayer>(true);
        if (c != null)
        {
            c.SetPetVisible(false);
            c.SetMaskType(PlayerMaterial.MaskType.ComplexUI);
        }
        // The avatar's mask layer must match the clip material that RecortarLinha gave this row,
        // or the avatar would not show.
        b.SetMaskLayer(RecortarLinha(linha, i));
        SpriteRenderer fundo = linha.Find("Background").GetComponent<SpriteRenderer>();
        foreach (Renderer r in b.GetComponentsInChildren<Renderer>(true))
        {
            r.gameObject.layer = linha.gameObject.layer;
            r.sortingLayerID = fundo.sortingLayerID;
            // Avatar renderers take the row's layer and sort eleven above its background.
            r.sortingOrder = fundo.sortingOrder + 11;
        }
        if (!_mediuBoneco)
        {
            _mediuBoneco = true;
            Medir("fundo da linha", fundo);
            Transform mascaraJogo = _ui.transform.Find("Menu/Tab Contents/FriendsListMask");
            if (mascaraJogo != null) Medir("mascara do painel", mascaraJogo.GetComponent<Renderer>());
            foreach (Renderer r in b.GetComponentsInChildren<Renderer>(false))
                if (r.name == "Normal") Medir("corpo", r);
        }
    }

    /// Cada linha ganha um recorte próprio, cópia da MaskArea do tamanho do
    /// fundo da linha; o boneco só aparece dentro dele. As linhas se revezam
    /// em oito camadas, cada uma com um material guardado.
    private int RecortarLinha(Transform linha, int i)
    {
        // The row background's size decides the clip size.
        SpriteRenderer fundo = linha.Find("Background").GetComponent<SpriteRenderer>();
        Transform molde = _area.transform.Find("MaskArea");
        if (molde == null) return CamadaDaLista;
        GameObject m = Instantiate(molde.gameObject, linha);
        m.name = "BelreRenBrRecorte";
        // Colliders are removed from the copy so only the list's MaskArea handles clicks.
        foreach (BoxCollider2D c in m.GetComponents<BoxCollider2D>()) Object.DestroyImmediate(c);
        m.SetActive(true);
        Vector3 fp = fundo.transform.localPosition;
        m.transform.localPosition = new Vector3(fp.x, fp.y, fp.z - 0.02f);
        SpriteRenderer r = m.GetComponent<SpriteRenderer>();
        Vector3 fs = fundo.bounds.size, rs = r.bounds.size, es = m.transform.localScale;
        // Rescaled so the clip's bounds equal the background's. For example, a background 4 wide
        // under a mask 2 wide doubles the x scale.
        m.transform.localScale = new Vector3(es.x * fs.x / rs.x, es.y * fs.y / rs.y, es.z);
        // The modulo stays in 0..7 even for a negative i. Row 10 gets class 2 and layer 62.
        int classe = (((i) % RecortesDiferentes) + RecortesDiferentes) % RecortesDiferentes;
        int camadaDaLinha = CamadaDoBoneco + classe;
        Material material = _recortes[classe];
        // One material per class, made on first use and then shared by every row of that class.
        if (material == null)
        {
            material = r.material;
            PlayerMaterial.SetMaskLayer(material, camadaDaLinha);
            material.SetFloat("_MaskComp", 5);
            _recortes[classe] = material;
        }
        // Shared material assignment avoids creating a new material copy for each row.
        r.sharedMaterial = material;
        if (!_mediuRecorte)
        {
            _mediuRecorte = true;
            Medir("recorte da linha", r);
            Plugin.Registro.LogInfo($"[amigos] recorte em {r.bounds} fundo {fundo.bounds} ligado={r.enabled} ativo={m.activeInHierarchy} ordem={r.sortingOrder}");
        }
        r.sortingLayerID = fundo.sortingLayerID;
        r.sortingOrder = fundo.sortingOrder + 5;
        return camadaDaLinha;
    }

    // O banner (nameplate) da pessoa vira o fundo da linha, escurecido.
    private void CarregarBanner(SpriteRenderer fundo, string id)
    {
        // Looks up the nameplate by id. An unknown id leaves the row plain.
        NamePlateData d = DestroyableSingleton<HatManager>.Instance.GetNamePlateById(id);
        if (d == null) return;
        var a = d.CreateAddressableAsset();
        // The handle is kept so Desenhar can unload it when the rows are rebuilt.
        _banners.Add(a);
        a.LoadAsync((Il2CppSystem.Action)(System.Action)(() =>
        {
            // The row may already be gone when loading ends, so the callback checks the background
            // first.
            if (fundo == null) return;
            NamePlateViewData v = a.GetAsset();
            if (v == null || v.Image == null) return;
            fundo.sprite = v.Image;
            // The nameplate image replaces the card at half brightness, so the white name stays
            // readable.
            fundo.color = new Color(0.5f, 0.5f, 0.5f, 1f);
        }), null, null);
    }

    // Número do nível num disco verde, à esquerda do nick.
    private void DesenharNivel(Transform linha, TMPro.TextMeshPro nome, int nivel)
    {
        SpriteRenderer fundo = linha.Find("Background").GetComponent<SpriteRenderer>();
        GameObject m = new GameObject("BelreRenBrNivel") { layer = linha.gameObject.layer };
        m.transform.SetParent(linha, false);
        m.transform.localPosition = new Vector3(-1.36f, 0.23f, -4f);
        m.transform.localScale = Vector3.one * 0.36f;
        SpriteRenderer d = m.AddComponent<SpriteRenderer>();
        // The disc is the green "disco" badge with the same colour inside and out, so it draws as
        // a plain circle.
        d.sprite = SpriteDoSelo(new AmigosApi.Selo { Nivel = "disco", Bola = "#1F9D62", V = "#1F9D62" });
        d.sortingLayerID = fundo.sortingLayerID;
        d.sortingOrder = fundo.sortingOrder + 14;
        GameObject t = Object.Instantiate(nome.gameObject, linha);
        t.name = "BelreRenBrNivelTexto";
        t.transform.localPosition = new Vector3(-1.36f, 0.23f, -5f);
        TMPro.TextMeshPro r = t.GetComponent<TMPro.TextMeshPro>();
        r.text = nivel.ToString();
        r.alignment = TMPro.TextAlignmentOptions.Center;
        // The number uses the name's font at 62% of its size, sorted one above the disc.
        r.fontSize *= 0.62f;
        r.color = Color.white;
        MeshRenderer mr = t.GetComponent<MeshRenderer>();
        mr.sortingLayerID = fundo.sortingLayerID;
        mr.sortingOrder = fundo.sortingOrder + 15;
    }

    // O selo de verificado, à esquerda do nick e um pouco acima dele.
    private void DesenharSelo(Transform linha, TMPro.TextMeshPro nome, AmigosApi.Pessoa a)
    {
        // The unformatted name is measured so the badge sits just left of the text. A name 1.0
        // wide centred at x 0.1 puts the badge at 0.1 - 0.5 - 0.22 = -0.62.
        float largura = nome.GetPreferredValues(TextoPuro.De(a.Nome, 40)).x;
        Vector3 nl = nome.transform.localPosition;
        GameObject m = new GameObject("BelreRenBrSelo") { layer = linha.gameObject.layer };
        m.transform.SetParent(linha, false);
        m.transform.localPosition = new Vector3(nl.x - largura / 2 - 0.22f, nl.y + 0.14f, -2f);
        m.transform.localScale = Vector3.one * 0.3f;
        SpriteRenderer sr = m.AddComponent<SpriteRenderer>();
        sr.sprite = SpriteDoSelo(a.Selo);
        SpriteRenderer fundo = linha.Find("Background").GetComponent<SpriteRenderer>();
        sr.sortingLayerID = fundo.sortingLayerID;
        sr.sortingOrder = fundo.sortingOrder + 12;
    }

    private static bool CorValida(string c)
    {
        // Only "#RRGGBB" is accepted. "#fff", "red" and null are all rejected.
        if (c == null || c.Length != 7 || c[0] != '#') return false;
        for (int i = 1; i < 7; i++) if (!System.Uri.IsHexDigit(c[i])) return false;
        return true;
    }

    /// Desenha o selo (losango "ouro", disco ou círculo de verificado) numa
    /// textura própria, guardada por nível e cores.
    private static Sprite SpriteDoSelo(AmigosApi.Selo selo)
    {
        // Any level other than "ouro" or "disco" draws the verified circle.
        bool ouro = selo.Nivel == "ouro", disco = selo.Nivel == "disco";
        string nivel = ouro ? "ouro" : disco ? "disco" : "verificado";
        string chave = nivel + selo.Bola + selo.V;
        // A cached sprite is reused. The null check also skips a sprite Unity has destroyed.
        if (_selos.TryGetValue(chave, out Sprite s) && s != null) return s;
        // New colour combinations stop being accepted once the cache holds MaximoDeSelos entries,
        // and the level's default colours are used instead.
        if (!CorValida(selo.Bola) || !CorValida(selo.V) || _selos.Count >= MaximoDeSelos)
        {
            // Cor inválida, ou memória cheia: vale a cor padrão do nível.
            selo = new AmigosApi.Selo
            {
                Nivel = nivel,
                Bola = ouro ? "#2F80ED" : disco ? "#1F9D62" : "#AEB6C2",
                V = "#FFFFFF",
            };
            chave = nivel + selo.Bola + selo.V;
            if (_selos.TryGetValue(chave, out s) && s != null) return s;
        }
        ColorUtility.TryParseHtmlString(selo.Bola, out Color bola);
        ColorUtility.TryParseHtmlString(selo.V, out Color v);
        ColorUtility.TryParseHtmlString(CorDaBordaDoOuro, out Color folha);
        // A 96x96 texture drawn pixel by pixel. Each pixel's colour comes from its distance to the
        // shape's edge and to the check-mark strokes.
        var tex = new Texture2D(96, 96, TextureFormat.RGBA32, false)
            { hideFlags = HideFlags.HideAndDontSave };
        for (int y = 0; y < 96; y++)
        {
            for (int x = 0; x < 96; x++)
            {
                // Pixel centres are normalised to 0..1. dx and dy measure distance from the
                // middle.
                float px = (x + 0.5f) / 96f, py = (y + 0.5f) / 96f;
                float dx = Mathf.Abs(px - 0.5f), dy = Mathf.Abs(py - 0.5f);
                Color c;
                if (ouro)
                {
                    // The diamond uses the L1 distance. Multiplying by 0.7071 turns it into
                    // distance to the edge, and by 96 into pixels, so the outer alpha fades over
                    // about one pixel.
                    float losango = dx + dy;
                    float aro = Mathf.Clamp01((0.5f - losango) * 0.7071f * 96f);
                    // Between 0.36 and 0.5 the gold rim colour shows. Inside 0.36 the fill colour
                    // takes over.
                    float fundo = Mathf.Clamp01((0.36f - losango) * 0.7071f * 96f);
                    float tira = Mathf.Min(Segmento(px, py, 0.37f, 0.5f, 0.46f, 0.41f),
                                           Segmento(px, py, 0.46f, 0.41f, 0.63f, 0.6f));
                    // The check stroke is two segments. It is fully drawn within 0.045 of either
                    // segment and fades out over about one pixel.
                    float traco = Mathf.Clamp01((0.045f - tira) * 96f);
                    c = Color.Lerp(Color.Lerp(folha, bola, fundo), v, traco);
                    c.a = aro;
                }
                else
                {
                    // The circle has radius 0.5. The tick is 0.07 thick and blends the V colour
                    // over the fill.
                    float distancia = Mathf.Sqrt(dx * dx + dy * dy);
                    float borda = Mathf.Clamp01((0.5f - distancia) * 96f);
                    float tique = Mathf.Min(Segmento(px, py, 0.27f, 0.52f, 0.44f, 0.33f),
                                            Segmento(px, py, 0.44f, 0.33f, 0.74f, 0.68f));
                    float dentro = Mathf.Clamp01((0.07f - tique) * 96f);
                    c = Color.Lerp(bola, v, dentro);
                    c.a = borda;
                }
                tex.SetPixel(x, y, c);
            }
        }
        // Apply uploads the pixels. HideAndDontSave keeps the texture and sprite out of the
        // hierarchy and from being unloaded with a scene.
        tex.Apply();
        Sprite sp = Sprite.Create(tex, new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f), 100f);
        sp.hideFlags = HideFlags.HideAndDontSave;
        _selos[chave] = sp;
        return sp;
    }

    private static float Segmento(float x, float y, float ax, float ay, float bx, float by)
    {
        // Distance from point (x,y) to segment AB. The point is projected onto AB, and t is
        // clamped to 0..1 so the nearest end is used beyond it. For example, (0.5,0.5) against
        // (0,0)-(1,0) gives 0.5.
        float abx = bx - ax, aby = by - ay;
        float t = Mathf.Clamp01(((x - ax) * abx + (y - ay) * aby) / (abx * abx + aby * aby));
        float dx = ax + t * abx - x, dy = ay + t * aby - y;
        return Mathf.Sqrt(dx * dx + dy * dy);
    }

    /// Monta só as linhas que chegam perto da janela, poucas por quadro, e
    /// mostra apenas as que estão inteiras dentro dela.
    private void CortarLinhas(bool todasDaJanela = false)
    {
        if (_mascara == null || _area == null || _interno == null) return;
        // pulo is one row step in world units. Half of a row's height is taken as 0.42 of a step.
        float escala = _interno.lossyScale.y, pulo = _ui.YOffset * escala;
        float meio = pulo * 0.42f;
        // The window runs from 0.33 below the area's origin down to the bottom of the mask. topo
        // is the world y of row 0.
        float teto = _area.transform.TransformPoint(0f, -0.33f, 0f).y;
        float piso = _mascara.bounds.min.y;
        float topo = _interno.position.y + _ui.YStart * escala;
        if (Mathf.Abs(pulo) < 0.0001f) return;
        int montadas = 0;
        for (int i = 0; i < _linhas.Count; i++)
        {
            float y = topo - i * pulo;
            // A row is shown only when both its top and bottom fit inside the window.
            bool dentro = y + meio <= teto && y - meio >= piso;
            GameObject g = _linhas[i];
            // ReferenceEquals tells a never-built placeholder (a real null) apart from a destroyed
            // row. A destroyed row compares equal to null but is skipped further down.
            if (ReferenceEquals(g, null))
            {
                // Building starts one step before the window on each side, so rows are ready
                // before they scroll in.
                if (!(y + meio <= teto + pulo && y - meio >= piso - pulo)) continue;
                // Up to 2 rows are built per frame, or 8 when called from Desenhar. For example, a
                // fresh 20-row list builds the 8 nearest rows at once and the rest as the user
                // scrolls.
                if (montadas >= (todasDaJanela ? 8 : 2) || _listaDesenhada == null || i >= _listaDesenhada.Count) continue;
                montadas++;
                // Linha que quebra vira um objeto vazio, pra não tentar de novo a cada quadro.
                try { g = Linha(_listaDesenhada[i], i); _linhaEmMontagem = null; }
                catch (Exception e)
                {
                    if (_linhaEmMontagem != null)
                    {
                        try { UnityEngine.Object.Destroy(_linhaEmMontagem); } catch { }
                        _linhaEmMontagem = null;
                    }
                    g = new GameObject("BelreRenBrLinhaVazia");
                    g.transform.SetParent(_interno, false);
                    string chave = $"linha: {e.GetType().Name}: {e.Message}";
                    if (_errosVistos.Count < 20 && _errosVistos.Add(chave))
                        Plugin.Registro.LogWarning($"[amigos] {chave}\n{e.StackTrace}");
                }
                _linhas[i] = g;
            }
            else if (g == null) continue;
            // Built rows are only activated or deactivated here, never rebuilt.
            if (g.activeSelf != dentro) g.SetActive(dentro);
        }
    }

    /// <summary>
    /// Any other state, including null, reads "Offline".
    /// </summary>
    private static string TextoDoEstado(string e) => e switch
    {
        "partida" => "Em partida",
        "lobby" => "No lobby",
        "online" => "Online",
        _ => "Offline",
    };

    /// <summary>
    /// Colour of the second line, one per state. Unknown states get the grey used for offline.
    /// </summary>
    private static Color CorDoTexto(AmigosApi.Pessoa a) => a.Estado switch
    {
        "partida" => new Color32(255, 181, 74, 255),
        "lobby" => new Color32(111, 227, 160, 255),
        "online" => new Color32(125, 184, 255, 255),
        _ => new Color32(154, 163, 173, 255),
    };

    // --- A rota -------------------------------------------------------------

    private bool _rotaNoAr;
    private bool _sondando;
    private float _proxSonda;

    private void Sondar()
    {
        // Only one probe at a time, and only with a key. The next probe waits 60 seconds after the
        // previous reply.
        if (_sondando || Time.unscaledTime < _proxSonda || !SalaApi.TemChave) return;
        _sondando = true;
        AmigosApi.Amigos(null, (r) =>
        {
            _sondando = false;
            _proxSonda = Time.unscaledTime + 60f;
            // A single 200 turns the route on. Only NaoUsarChave turns it off again.
            if (r.Codigo == 200) _rotaNoAr = true;
        });
    }

    // --- Leitura das listas -------------------------------------------------

    private void Carregar()
    {
        // The read is blocked until the reply arrives. The tab is captured so the reply fills the
        // list that asked for it, even if the user switched tabs meanwhile.
        _proxLeitura = float.MaxValue;
        int aba = _aba;
        if (aba == BUSCAR)
        {
            // Search has no periodic read. The timer just rechecks in 30 seconds.
            _proxLeitura = Time.unscaledTime + 30f;
            return;
        }
        if (aba == AMIGOS)
        {
            AmigosApi.Amigos(_etagAmigos, (r) => Lido(r, aba, "amigos", _amigos, e => _etagAmigos = e));
            return;
        }
        if (aba == PEDIDOS)
        {
            AmigosApi.Pedidos(_etagPedidos, (r) => Lido(r, aba, "pedidos", _pedidos, e => _etagPedidos = e));
            return;
        }
        AmigosApi.Bloqueados(_etagBloqueados, (r) => Lido(r, aba, "bloqueados", _bloqueados, e => _etagBloqueados = e));
    }

    private void Lido(AmigosApi.Resposta r, int aba, string campo, List<AmigosApi.Pessoa> destino, System.Action<string> guardar)
    {
        // The next read follows the server's hint, whatever the status code.
        _proxLeitura = Time.unscaledTime + r.ProximaEmSeg;
        bool primeira = !_leu[aba];
        _leu[aba] = true;
        if (r.Codigo == 304)
        {
            // A 304 keeps the cached list. On a tab's first reply it still redraws, to replace
            // "Carregando...".
            if (primeira && _aba == aba) Desenhar();
            return;
        }
        if (r.Codigo != 200)
        {
            // Errors show as a warning only if the tab that asked is still shown. The cached list
            // is left as it was.
            if (_aba == aba)
            {
                _aviso = AmigosApi.Aviso(r);
                Desenhar();
            }
            return;
        }
        AmigosApi.Lista lista = AmigosApi.LerLista(r.Corpo, campo);
        destino.Clear();
        destino.AddRange(lista.Pessoas);
        // The pending count comes from the friends reply's field or from the size of the requests
        // list. The blocked list changes neither count.
        if (campo == "amigos") _nPedidos = lista.Pedidos;
        else if (campo == "pedidos") _nPedidos = lista.Pessoas.Count;
        if (campo != "bloqueados") _online = lista.Online;
        guardar(r.Etag);
        if (_aba == aba)
        {
            // A warning newer than three seconds stays on screen through the reload.
            if (Time.unscaledTime >= _avisoAte) _aviso = "";
            Desenhar();
        }
    }

    // --- Ações --------------------------------------------------------------

    private void Feito(AmigosApi.Resposta r, string certo)
    {
        // On 200 or 204 every ETag is dropped and a read is forced, so all three lists come back
        // full and in sync.
        bool ok = r.Codigo == 200 || r.Codigo == 204;
        if (ok)
        {
            _etagAmigos = null;
            _etagPedidos = null;
            _etagBloqueados = null;
            _proxLeitura = 0;
        }
        Avisar(ok ? certo : AmigosApi.Aviso(r));
    }

    private void AcaoRemover(AmigosApi.Pessoa a)
        => AmigosApi.Remover(a.Id, (r) => Feito(r, a.Nome + " removido."));

    private void AcaoBloquear(AmigosApi.Pessoa a)
        => AmigosApi.Bloquear(a.Id, (r) => Feito(r, a.Nome + " bloqueado."));

    private void AcaoDesbloquear(AmigosApi.Pessoa a)
        => AmigosApi.Desbloquear(a.Id, (r) => Feito(r, a.Nome + " desbloqueado."));

    private void AcaoRecusar(AmigosApi.Pessoa a)
        => AmigosApi.RecusarPedido(a.Id, (r) => Feito(r, "Pedido recusado."));

    private void AcaoAceitar(AmigosApi.Pessoa a)
        => AmigosApi.AceitarPedido(a.Id, (r) => Feito(r, a.Nome + " agora é seu amigo."));

    private void AcaoPedir(AmigosApi.Pessoa a)
    {
        // On success the search result is updated in place, with no new search. A 410 asks the
        // user to search again.
        AmigosApi.Pedir(a.Id, (r) =>
        {
            if (r.Codigo == 200 || r.Codigo == 204)
            {
                a.PodePedir = false;
                a.Situacao = "enviado";
                Desenhar();
                return;
            }
            Avisar(r.Codigo == 410 ? "Busque de novo." : AmigosApi.Aviso(r));
        });
    }

    // Com "#" é um código de amigo e vai direto um pedido; sem, é uma busca por nick.
    private void AcaoDaCaixa()
    {
        // A null box text is treated as empty.
        string texto = (_caixa.text ?? "").Trim();
        if (texto.Contains("#"))
        {
            _resultados = new List<AmigosApi.Pessoa>();
            AmigosApi.PedirPorCodigo(texto, (r) =>
                Avisar(r.Codigo == 200 || r.Codigo == 204 ? "Pedido enviado." : AmigosApi.Aviso(r)));
            return;
        }
        // Nicks must be 2 to 10 characters after trimming, so "a" is rejected.
        if (texto.Length < 2 || texto.Length > 10)
        {
            _resultados = new List<AmigosApi.Pessoa>();
            Avisar("Digite de 2 a 10 letras.");
            return;
        }
        AmigosApi.Buscar(texto, (r) =>
        {
            if (r.Codigo != 200)
            {
                _resultados = new List<AmigosApi.Pessoa>();
                Avisar(AmigosApi.Aviso(r));
                return;
            }
            // "Ninguém encontrado." is seen only when the results are empty, because Desenhar
            // blanks the empty-list text otherwise. doTopo scrolls back to the top.
            _resultados = AmigosApi.LerLista(r.Corpo, "resultados").Pessoas;
            Avisar("Ninguém encontrado.", true);
        });
    }

    private void Entrar(AmigosApi.Pessoa a)
    {
        Avisar("Entrando no lobby de " + a.Nome + "...");
        // Chegou handles the reply and joins the room.
        AmigosApi.Entrar(a.Id, Chegou);
    }

    private void Convidar(AmigosApi.Pessoa a)
    {
        AmigosApi.Convidar(a.Id, (r) =>
            Avisar(r.Codigo == 200 || r.Codigo == 204 ? "Convite enviado para " + a.Nome + "." : AmigosApi.Aviso(r)));
    }

    // A resposta de entrar (ou de aceitar um convite) traz o código da sala.
    private void Chegou(AmigosApi.Resposta r)
    {
        if (r.Codigo == 410)
        {
            Avisar("Esse convite não vale mais.");
            return;
        }
        if (r.Codigo != 200 || r.Corpo == null)
        {
            Avisar(AmigosApi.Aviso(r));
            return;
        }
        try
        {
            using var doc = JsonDocument.Parse(r.Corpo);
            // Acts only when "modo" is "entrar" and a "codigo" is present. Any other body is
            // ignored.
            if ((doc.RootElement.TryGetProperty("modo", out JsonElement modo) ? modo.GetString() : "") != "entrar"
                || !doc.RootElement.TryGetProperty("codigo", out JsonElement codigo))
                return;
            AmongUsClient cliente = AmongUsClient.Instance;
            if (cliente == null) return;
            // Converts the room code text into the game's numeric id, sets it on the client, and
            // starts the game's join coroutine with it.
            int sala = InnerNet.GameCode.GameNameToInt(codigo.GetString());
            cliente.GameId = sala;
            cliente.StartCoroutine(cliente.CoJoinOnlineGameFromCode(sala, true));
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning("[amigos] entrar: " + e.GetType().Name);
        }
    }

    // --- Convites -----------------------------------------------------------

    private void PerguntarConvites(float agora)
    {
        // Polls only when no invite is showing, a key exists and the menu or one of our lobbies is
        // active.
        if (agora < _proxConvites || _conviteAte >= 0f || !PodeMostrarConvite() || !SalaApi.TemChave) return;
        _proxConvites = float.MaxValue;
        AmigosApi.Convites(_etagConvites, (r) =>
        {
            // A 200 or 304 waits the server's hint. Any other reply waits 120 seconds.
            _proxConvites = Time.unscaledTime + (r.Codigo == 200 || r.Codigo == 304 ? r.ProximaEmSeg : 120f);
            if (r.Codigo != 200) return;
            _etagConvites = r.Etag;
            List<AmigosApi.Convite> convites = AmigosApi.LerConvites(r.Corpo);
            // Only the first invite is shown. The context is checked again because it may have
            // changed while the request was out.
            if (convites.Count == 0 || !PodeMostrarConvite()) return;
            _conviteId = convites[0].Id;
            _conviteDe = convites[0].De;
            MostrarConvite(convites[0].ExpiraEmSeg);
        });
    }

    private void TiqueConvite()
    {
        float agora = Time.unscaledTime;
        PerguntarConvites(agora);
        if (_conviteAte < 0f) return;
        // The popup closes on expiry, or as soon as the context no longer allows invites.
        if (agora >= _conviteAte || !PodeMostrarConvite())
        {
            FecharConvite();
            return;
        }
        // Rounds up, so 7.2 seconds left shows "8 s". The text is rebuilt only when that number
        // changes.
        int segundos = Mathf.CeilToInt(_conviteAte - agora);
        if (_textoPopup != null && segundos != _conviteSegundos)
        {
            _conviteSegundos = segundos;
            _textoPopup.text = TextoPuro.De(_conviteDe, 40) + " chamou você para a sala.\nQuer entrar?\n<size=70%>" + segundos + " s</size>";
        }
    }

    private void MostrarConvite(int segundos)
    {
        // The popup is built once, on the first invite, and reused after that.
        if (_popup == null && !MontarPopup())
        {
            Plugin.Registro.LogWarning("[amigos] sem o pop-up do jogo pra copiar");
            return;
        }
        _conviteAte = Time.unscaledTime + segundos;
        _conviteSegundos = -1;
        _popup.SetActive(true);
    }

    private void FecharConvite()
    {
        _conviteAte = -1f;
        if (_popup != null) _popup.SetActive(false);
    }

    private bool MontarPopup()
    {
        _popup = NovoPopup("BelreRenBrConvite", "ENTRAR", () =>
        {
            // Accepting sends the invite id and passes the reply to Chegou, which joins the room.
            // Both buttons close the popup right away.
            AmigosApi.AceitarConvite(_conviteId, Chegou);
            FecharConvite();
        }, "AGORA NÃO", () =>
        {
            AmigosApi.RecusarConvite(_conviteId, (r) => { });
            FecharConvite();
        }, out _textoPopup);
        return _popup != null;
    }

    // --- Ligar com código: uma conta por aparelho -------------------------

    private enum Ligando { Nada, Iniciando, EsperandoCodigo, Resgatando }
    private Ligando _ligando;
    private bool _perguntouLigar, _podeResgatar;
    private bool _avisouSemCodigo;
    /// <summary>
    /// _ligarAte ends the wait for a code. _proxChat throttles the chat scan. _proxPergunta delays
    /// the next attempt. _retentarEm retries a redeem.
    /// </summary>
    private float _ligarAte, _proxChat, _proxPergunta, _retentarEm;
    private string _ligarId, _ligarCodigo;
    private float _noLobbyDesde = -1f;
    private float _proxCodigoDeAmigo;
    private int _falhasLigar;
    // Códigos que a API recusou: não são tentados de novo.
    private readonly HashSet<string> _codigosRecusados = new();

    // Sem chave guardada, depois de alguns segundos num lobby do BELREREN BR,
    // começa a ligar a conta pelo jogo.
    private void TiqueLigar()
    {
        // While waiting for a code, only the chat is watched.
        if (_ligando == Ligando.EsperandoCodigo) { OlharChat(); return; }
        // Starts only when idle, without a key, and when no attempt is already under way.
        if (_perguntouLigar || _ligando != Ligando.Nada || SalaApi.TemChave) return;
        float agora = Time.unscaledTime;
        if (agora < _proxPergunta) return;
        // Leaving the lobby resets the timer, so it takes 4 s in a row inside a BELREREN BR lobby.
        if (!(_ctxRegiao && _ctxOnline && _ctxTemLobby)) { _noLobbyDesde = -1f; return; }
        // The first frame in the lobby starts the timer and nothing else.
        if (_noLobbyDesde < 0f) { _noLobbyDesde = agora; return; }
        if (agora - _noLobbyDesde < 4f || agora < _proxCodigoDeAmigo) return;
        // O código de amigo vem do login do EOS: confere a cada segundo.
        if (!DestroyableSingleton<EOSManager>.InstanceExists
            || string.IsNullOrEmpty(DestroyableSingleton<EOSManager>.Instance.FriendCode))
        {
            _proxCodigoDeAmigo = agora + 1f;
            if (!_avisouSemCodigo)
            {
                _avisouSemCodigo = true;
                Plugin.Registro.LogInfo("[ligar] esperando o jogo ter o codigo de amigo");
            }
            return;
        }
        // Marked as asked before the call, so later frames do not start a second attempt.
        _perguntouLigar = true;
        ComecarLigar();
    }

    // Registra a falha e tenta de novo mais tarde, até três vezes.
    private void NaoLigouAgora(string onde, int status)
    {
        Plugin.Registro.LogInfo($"[ligar] {onde}: {status}");
        // Retries wait 20 seconds after the first failure and 40 after the second. The third
        // failure leaves _perguntouLigar set, ending the attempts.
        if (++_falhasLigar < 3)
        {
            _perguntouLigar = false;
            _proxPergunta = Time.unscaledTime + 20f * _falhasLigar;
        }
        FimLigar(null);
    }

    private void AvisoLigar(string texto)
    {
        if (DestroyableSingleton<HudManager>.InstanceExists)
            DestroyableSingleton<HudManager>.Instance.Notifier.AddDisconnectMessage(texto);
    }

    /// Volta ao "nada", com o aviso que couber na hora.
    private void FimLigar(string aviso)
    {
        // Clears the attempt's id and code. The _perguntouLigar and _proxPergunta values set by
        // the caller are left alone.
        _ligando = Ligando.Nada;
        _ligarId = _ligarCodigo = null;
        if (aviso != null) AvisoLigar(aviso);
    }

    /// Faz o POST fora da thread do jogo e devolve a resposta pela fila da SalaApi.
    private static void Chamar(string rota, Func<string> json, Action<int, string> depois)
    {
        Task.Run(async () =>
        {
            int status = 0;
            string corpo = null;
            // Any exception leaves status 0 and a null body, which callers treat as "no reply".
            try { (status, corpo) = await LigarNaVerificacao.Postar(rota, json()).ConfigureAwait(false); }
            catch (Exception) { }
            SalaApi.Respostas.Enqueue(() => depois(status, corpo));
        });
    }

    private static bool LerJson(string corpo, string campo, out JsonElement raiz, out string valor)
    {
        raiz = default;
        valor = null;
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            raiz = doc.RootElement.Clone();
            if (raiz.TryGetProperty(campo, out JsonElement v) && v.ValueKind == JsonValueKind.String)
                valor = v.GetString();
        }
        catch (Exception) { }
        return !string.IsNullOrEmpty(valor);
    }

    private void ComecarLigar()
    {
        _ligando = Ligando.Iniciando;
        // First checks whether the server supports per-device keys. Any non-200 ends quietly with
        // no retry, since _perguntouLigar stays set.
        Chamar("/api/mod/ligar/aparelhos", () => "{}", (status, _) =>
        {
            if (status != 200)
            {
                Plugin.Registro.LogInfo($"[ligar] servidor ainda sem chave por aparelho: {status}");
                FimLigar(null);
                return;
            }
            IniciarLigar();
        });
    }

    private void IniciarLigar()
    {
        // Sends the current room code, this account's PUID (null before the EOS login finishes)
        // and the player's nick.
        string codigoDaSala = InnerNet.GameCode.IntToGameName(AmongUsClient.Instance.GameId);
        string puid = MeuPuid();
        string nick = AmongUs.Data.DataManager.Player.Customization.Name;
        Func<string> json = () => JsonSerializer.Serialize(new
        {
            codigoDaSala,
            puid,
            nick,
            aparelho = "pc",
        });
        Chamar("/api/mod/ligar/pelo-jogo/iniciar", json, (status, resposta) =>
        {
            // No reply or 429 retries after 60 seconds without counting as one of the three
            // failures.
            if (status == 0 || status == 429)
            {
                Plugin.Registro.LogInfo($"[ligar] pelo jogo: {status}");
                _perguntouLigar = false;
                _proxPergunta = Time.unscaledTime + 60f;
                FimLigar(null);
                return;
            }
            if (status != 200 || resposta == null)
            {
                NaoLigouAgora("pelo jogo", status);
                return;
            }
            if (!LerJson(resposta, "id", out JsonElement raiz, out _ligarId))
            {
                NaoLigouAgora("resposta sem id", status);
                return;
            }
            _ligarCodigo = null;
            // The code's lifetime defaults to 300 seconds and is clamped to 30..600. A reply of
            // 1000 gives 600.
            int segundos = raiz.TryGetProperty("expiraEmSeg", out JsonElement ex)
                && ex.ValueKind == JsonValueKind.Number && ex.TryGetInt32(out int v) ? v : 300;
            _ligarAte = Time.unscaledTime + Math.Clamp(segundos, 30, 600);
            _ligando = Ligando.EsperandoCodigo;
            // A fresh attempt forgets codes refused before and allows redeeming.
            _codigosRecusados.Clear();
            _podeResgatar = true;
        });
    }

    // O código chega por mensagem no chat da sala: o balão é recolhido e o
    // código resgatado.
    private void OlharChat()
    {
        // Once the code's lifetime ends, that counts as one failure.
        if (Time.unscaledTime >= _ligarAte)
        {
            NaoLigouAgora("o codigo nao chegou", 0);
            return;
        }
        if (_ligarCodigo != null)
        {
            // A code is already held. The only thing left is the scheduled retry after no reply or
            // a 429.
            if (_retentarEm > 0 && Time.unscaledTime >= _retentarEm) { _retentarEm = 0; Resgatar(); }
            return;
        }
        if (Time.unscaledTime < _proxChat || !DestroyableSingleton<HudManager>.InstanceExists) return;
        // The chat is scanned ten times a second, newest bubble first.
        _proxChat = Time.unscaledTime + 0.1f;
        ChatController chat = DestroyableSingleton<HudManager>.Instance.Chat;
        if (chat == null || chat.chatBubblePool == null) return;
        var bolinhas = chat.chatBubblePool.activeChildren;
        for (int i = bolinhas.Count - 1; i >= 0; i--)
        {
            ChatBubble balao = bolinhas[i].TryCast<ChatBubble>();
            if (balao == null || balao.TextArea == null) continue;
            var achado = LinhaDoCodigo.Match(balao.TextArea.text ?? "");
            // Codes the API already refused are passed over.
            if (!achado.Success || _codigosRecusados.Contains(achado.Groups[1].Value)) continue;
            _ligarCodigo = achado.Groups[1].Value;
            // The bubble with the code is returned to the pool, the rest realigned, and the chat
            // notification hidden.
            chat.chatBubblePool.Reclaim(balao);
            chat.AlignAllBubbles();
            if (chat.chatNotification != null) chat.chatNotification.gameObject.SetActive(false);
            Resgatar();
            return;
        }
    }

    private void Resgatar()
    {
        // Redeems only in the waiting state, with a code held. Setting Resgatando at once stops a
        // second redeem before the reply arrives.
        if (!_podeResgatar || _ligarCodigo == null || _ligando != Ligando.EsperandoCodigo) return;
        _ligando = Ligando.Resgatando;
        string id = _ligarId, codigo = _ligarCodigo;
        Chamar("/api/mod/ligar/pelo-jogo/resgatar",
            () => JsonSerializer.Serialize(new { id, codigo }),
            (status, resposta) =>
            {
                // No reply or 429 goes back to waiting with the same code, retried after 5 or 30
                // seconds.
                if (status == 0 || status == 429)
                {
                    _ligando = Ligando.EsperandoCodigo;
                    _retentarEm = Time.unscaledTime + (status == 0 ? 5f : 30f);
                    return;
                }
                // A 403 refuses the code and waits for another. From the fourth 403 on, the
                // refused set holds three codes and it counts as a failure instead.
                if (status == 403 && _codigosRecusados.Count < 3)
                {
                    _codigosRecusados.Add(_ligarCodigo);
                    _ligarCodigo = null;
                    _ligando = Ligando.EsperandoCodigo;
                    return;
                }
                if (status != 200 || resposta == null
                    || !LerJson(resposta, "chave", out _, out string chave) || !SalaApi.ChaveValida(chave))
                {
                    NaoLigouAgora("resgatar", status);
                    return;
                }
                // When Guardar returns false, the message says the key lasts only until the game
                // closes.
                bool salvo = LigarNaVerificacao.Guardar(chave);
                _proxLeitura = 0; // A aba já entra com a lista real.
                FimLigar(salvo ? "Conta do BELREREN BR ligada." : "Conta do BELREREN BR ligada até fechar o jogo.");
            });
    }

    // O PUID só existe depois que o login do EOS termina.
    private static string MeuPuid()
    {
        try
        {
            // Null until the EOS login flow finishes and a user id exists. Any exception also
            // gives null.
            if (!DestroyableSingleton<EOSManager>.InstanceExists) return null;
            EOSManager e = DestroyableSingleton<EOSManager>.Instance;
            return e != null && e.HasFinishedLoginFlow() && (Epic.OnlineServices.Handle)e.userId != null
                ? e.ProductUserId
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string Sha256DaConta(string puid)
    {
        using var sha = SHA256.Create();
        // Trims and lower-cases the PUID, hashes its UTF-8 bytes with SHA-256, and returns 64
        // lowercase hex characters.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(puid.Trim().ToLowerInvariant()))).ToLowerInvariant();
    }

    private bool _donoConferido;
    private string _chaveDoDono;
    private float _proxDono;

    /// Confere se a chave guardada é da conta com que o jogo está logado;
    /// se não for, pergunta se é pra usar mesmo assim.
    private void ConferirDono()
    {
        // Com chave nova, confere outra vez.
        if (_donoConferido && !string.Equals(_chaveDoDono, SalaApi.ChaveDeAgora, StringComparison.Ordinal))
            _donoConferido = false;
        // Checks at most every two seconds, only on the main menu inside the region, and once the
        // PUID is known.
        if (_donoConferido || !SalaApi.TemChave || Time.unscaledTime < _proxDono) return;
        _proxDono = Time.unscaledTime + 2f;
        if (!_ctxMenu || !_ctxRegiao) return;
        string meu = MeuPuid();
        if (string.IsNullOrEmpty(meu)) return;
        _donoConferido = true;
        // The checked key is remembered, so a different key later triggers a new check.
        _chaveDoDono = SalaApi.ChaveDeAgora;
        AmigosApi.Eu((r) =>
        {
            // Sem resposta da API: tenta de novo daqui a um minuto.
            if (r.Codigo == 0) { _donoConferido = false; _proxDono = Time.unscaledTime + 60f; return; }
            // Other failures leave the key marked as checked, so no popup appears for them.
            if (r.Codigo != 200 || string.IsNullOrEmpty(r.Corpo)) return;
            if (!LerJson(r.Corpo, "contaSha256", out JsonElement raiz, out _)) return;
            if (!raiz.TryGetProperty("contaSha256", out JsonElement v) || v.ValueKind != JsonValueKind.String) return;
            // Compared ignoring case, so an upper-case hex hash from the API matches too. A match
            // ends quietly.
            if (string.Equals(v.GetString(), Sha256DaConta(meu), StringComparison.OrdinalIgnoreCase)) return;
            string nick = raiz.TryGetProperty("nick", out JsonElement n) && n.ValueKind == JsonValueKind.String
                ? n.GetString() : "outra conta";
            _popupDono = NovoPopup("BelreRenBrContaDiferente", "USAR", () =>
            {
                // USAR only closes the popup, and the key stays in use.
                FecharDono();
            }, "NÃO USAR", () =>
            {
                FecharDono();
                NaoUsarChave();
            }, out TMPro.TextMeshPro texto);
            if (_popupDono == null) return;
            string eu = AmongUs.Data.DataManager.Player.Customization.Name ?? "";
            texto.text = $"Esta chave é da conta {TextoPuro.De(nick, 40)}.\nVocê entrou no jogo com {TextoPuro.De(eu, 40)}.\nUsar mesmo assim?";
            _popupDono.SetActive(true);
        });
    }

    private void FecharDono() { if (_popupDono != null) _popupDono.SetActive(false); }

    // Recusada a chave, volta pro painel do jogo.
    private void NaoUsarChave()
    {
        // The key is cleared and the route turned off, so Update goes back to probing, which needs
        // a key. The panel is handed back if ours was shown.
        SalaApi.TrocarChave(null);
        _rotaNoAr = false;
        if (_montado && _aqui) Alternar(false);
    }

    /// Monta um pop-up nosso: uma cópia do DisconnectPopup do jogo com dois
    /// botões e o texto. Devolve null se o pop-up do jogo não existir.
    internal static GameObject NovoPopup(string nome, string sim, System.Action acaoSim,
        string nao, System.Action acaoNao, out TMPro.TextMeshPro texto)
    {
        texto = null;
        if (!DestroyableSingleton<DisconnectPopup>.InstanceExists) return null;
        DisconnectPopup modelo = DestroyableSingleton<DisconnectPopup>.Instance;
        // A cópia nasce desativada, mesmo que o pop-up do jogo esteja aberto.
        bool aberto = modelo.gameObject.activeSelf;
        if (aberto) modelo.gameObject.SetActive(false);
        GameObject c = Object.Instantiate(modelo.gameObject, modelo.transform.parent);
        if (aberto) modelo.gameObject.SetActive(true);
        c.name = nome;
        c.transform.localScale = Vector3.one;
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "OnlineGame"
            && DestroyableSingleton<HudManager>.InstanceExists && Camera.main != null)
        {
            // Na sala, o pop-up vai pro HUD, no centro da câmera.
            HudManager hud = DestroyableSingleton<HudManager>.Instance;
            Vector3 centro = Camera.main.transform.position;
            c.transform.SetParent(hud.transform, true);
            c.transform.position = new Vector3(centro.x, centro.y, -290f);
            // Every child moves to the HUD's layer, so the HUD camera draws the copy.
            foreach (Transform f in c.GetComponentsInChildren<Transform>(true))
                f.gameObject.layer = hud.gameObject.layer;
        }
        // The copy loses the DisconnectPopup, controller-navigation and opening-transition
        // components. Its visuals and buttons remain.
        Object.DestroyImmediate(c.GetComponent<DisconnectPopup>());
        Object.DestroyImmediate(c.GetComponent<ControllerNavMenu>());
        Object.DestroyImmediate(c.GetComponent<TransitionOpen>());
        Transform xis = c.transform.Find("CloseButton");
        if (xis != null) xis.gameObject.SetActive(false);
        texto = c.transform.Find("Text_TMP").GetComponent<TMPro.TextMeshPro>();
        Transform ok = c.transform.Find("OkayButton");
        // The second button is a clone of OK. The two sit at -1.7 and 1.7 on x.
        Transform recusar = Object.Instantiate(ok.gameObject, ok.parent).transform;
        recusar.name = "RecusarButton";
        ConfigurarBotaoPopup(ok, sim, -1.7f, acaoSim);
        ConfigurarBotaoPopup(recusar, nao, 1.7f, acaoNao);
        return c;
    }

    /// Vira o botão do pop-up num botão qualquer: sai o comportamento de
    /// fechar e a tradução, e entram o texto e a ação nossos.
    private static void ConfigurarBotaoPopup(Transform b, string texto, float x, System.Action acao)
    {
        foreach (CloseButtonConsoleBehaviour cb in b.GetComponents<CloseButtonConsoleBehaviour>())
            Object.DestroyImmediate(cb);
        foreach (TextTranslatorTMP lt in b.GetComponentsInChildren<TextTranslatorTMP>(true))
            Object.DestroyImmediate(lt);
        foreach (TMPro.TextMeshPro r in b.GetComponentsInChildren<TMPro.TextMeshPro>(true))
            r.text = texto;
        Vector3 p = b.localPosition;
        b.localPosition = new Vector3(x, p.y, p.z);
        PassiveButton pb = b.GetComponent<PassiveButton>();
        // A new event object drops the close behaviour the button carried, so only our action
        // runs.
        pb.OnClick = new Button.ButtonClickedEvent();
        pb.OnClick.AddListener(acao);
    }

    private sealed class Visivel
    {
        public Transform T;
    }

    /// <summary>
    /// Highlight state read by Ler and applied by Pintar.
    /// </summary>
    private struct Estilo
    {
        public bool Ativo;
        public bool Ligado;
        public Color Cor;
    }
}
