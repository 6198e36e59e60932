/*
 * Adds an account entry to the game's main menu and runs two screens from it: a copy of the stats
 * popup with four tabs (account, notices, support, FAQ), and two extra tabs inside the game's own
 * stats popup. Update calls Passo, which at most five times a second finds the menu, creates the
 * button, polls notices, refreshes the badge, watches the game popup, and redraws the open window
 * when the summed version counter changes. Site data arrives through SalaApi.LerRota and
 * MandarRota callbacks into static caches with ETags, and each callback bumps a version counter.
 * Every draw destroys its previous pieces and rebuilds them from box, text and touch helpers
 * cloned from game objects. Leaving the main menu scene drops every object reference, so the
 * objects are built again on return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using AmongUs.Data;
using AmongUs.Data.Player;
using Assets.CoreScripts;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace GarroTo.Servidor;

// O site do BELREREN BR publica a conta de quem tem chave. Aqui mostramos: o selo, o canal,
// os números e os rankings (de sempre e da semana), os avisos, o suporte e as dúvidas.
// O nome no jogo continua do computador: esta conta é do site.
internal sealed class ContaBelrerenBr : MonoBehaviour
{
    /// <summary>
    /// Main menu manager, looked up lazily by Passo and set to null whenever the active scene is
    /// not the main menu; the button, the window and the stats hooks all need it.
    /// </summary>
    private MainMenuManager? _menu;
    /// <summary>
    /// Cloned account button that opens our window; it is also the parent of the new-notices badge.
    /// </summary>
    private GameObject? _botao;
    /// <summary>
    /// Copied popup that serves as our window, built once per menu visit by MontarJanela; while it
    /// is null, AbrirJanela builds it again.
    /// </summary>
    private GameObject? _janela;
    /// <summary>
    /// The game's own StatsPopup component, found under the menu and extended with two tabs by
    /// MontarEstatisticas.
    /// </summary>
    private StatsPopup? _stats;
    /// <summary>
    /// Azul, Laranja and Apagado colour notice types, support states and disabled buttons.
    /// </summary>
    private static readonly Color Azul = new(0.42f, 0.69f, 1.00f, 1f);
    private static readonly Color Laranja = new(0.98f, 0.45f, 0.09f, 1f);
    private static readonly Color Apagado = new(0.30f, 0.31f, 0.35f, 1f);

    /// <summary>
    /// Unscaled time before which Passo returns at once, which holds the work to one pass per 0.2
    /// seconds.
    /// </summary>
    private float _prox;
    /// <summary>
    /// Set after the first exception from Passo is logged, so an error that repeats every frame
    /// writes only one warning.
    /// </summary>
    private bool _avisou;

    /// <summary>
    /// Panel and card colours shared by all drawing helpers; Cartao and CartaoForte also alternate
    /// the ranking rows.
    /// </summary>
    private static readonly Color Cartao = new(0.13f, 0.14f, 0.17f, 1f);
    private static readonly Color CartaoForte = new(0.17f, 0.18f, 0.22f, 1f);
    private static readonly Color Cinza = new(0.68f, 0.71f, 0.76f, 1f);
    private static readonly Color Ciano = new(0.36f, 0.86f, 0.94f, 1f);
    private static readonly Color Vermelho = new(0.85f, 0.14f, 0.16f, 1f);
    private static readonly Color Ouro = new(0.96f, 0.77f, 0.09f, 1f);
    private static readonly Color Verde = new(0.30f, 0.82f, 0.45f, 1f);
    private static readonly Color Escuro = new(0.07f, 0.08f, 0.10f, 1f);
    private static readonly Color LetraEscura = new(0.04f, 0.10f, 0.05f, 1f);
    private static readonly Color Prata = new(0.68f, 0.71f, 0.76f, 1f);
    /// <summary>
    /// Tab indexes into NomesDasAbas and _abasDaJanela; AbaDuvidas + 1 is the tab count that
    /// MontarAbasDaJanela fills up to.
    /// </summary>
    const int AbaConta = 0, AbaAvisos = 1, AbaSuporte = 2, AbaDuvidas = 3;
    /// <summary>
    /// Character limit given to the message and reply boxes.
    /// </summary>
    private const int MaxMensagemNoJogo = 600;
    private const string Rotulo = "CONTA BELREREN BR";
    static readonly string[] NomesDasAbas = { "Conta", "Avisos", "Suporte", "Dúvidas" };
    /// <summary>
    /// Time of the last notices request. It starts at -999 so the first call passes the 90 second
    /// throttle at once.
    /// </summary>
    private static float _avisosEm = -999f;
    /// <summary>
    /// Last HTTP code for notices. -1 means never asked and draws as loading; 0 means the request
    /// could not start.
    /// </summary>
    private static int _codigoDosAvisos = -1;
    /// <summary>
    /// long.MinValue marks that the seen value has not been read from disk yet; -1 means nothing
    /// stored.
    /// </summary>
    static long _avisoVisto = long.MinValue;   // o maior aviso que esta pessoa já leu
    /// <summary>
    /// The sum of the five version counters is the single value Passo compares with _desenhadaEm.
    /// Each counter only goes up, so bumping any of them makes the sum differ and the open window
    /// redraws on the next step. A new data source needs its own counter added here.
    /// </summary>
    private static int VersaoDaTela => _versaoDosDados + _versaoDosAvisos + _versaoDoSuporte + _versaoDasDuvidas + _versaoDaUi;
    /// <summary>
    /// Support, conversation and FAQ use the same scheme: a -999 request time and a -1 code that
    /// draws as loading.
    /// </summary>
    private static float _suporteEm = -999f;
    private static int _codigoDoSuporte = -1;
    private static int _codigoDaConversa = -1;
    private static float _duvidasEm = -999f;
    private static int _codigoDasDuvidas = -1;
    /// <summary>
    /// Support request ids are exactly eight uppercase letters or digits. Ids from the server are
    /// uppercased and checked before they go into a "suporte/{id}" route.
    /// </summary>
    static readonly Regex IdDoPedido = new("^[A-Z0-9]{8}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only site-relative paths pass: a leading slash followed by up to 60 characters from a small
    /// set. For example "/suporte" matches, while a full address with a scheme does not.
    /// </summary>
    static readonly Regex EnderecoDoSite = new("^/[a-z0-9/_#?=&-]{0,60}$", RegexOptions.CultureInvariant);

    // Estado da janela da conta.
    private int _abaDaJanela;
    /// <summary>
    /// Inactive clone of the stats tab button, used as the source for every Toque area; while it is
    /// null, Toque draws no click area.
    /// </summary>
    private GameObject? _moldeDoBotao;
    /// <summary>
    /// Title text of the copied window. Every text piece in our window is cloned from it, and
    /// DesenharJanela draws nothing while it is null.
    /// </summary>
    private TextMeshPro? _moldeDoTexto;
    /// <summary>
    /// Counter bumped by Redesenhar for purely local UI changes (page, view, selection), so the
    /// summed version moves even when no data arrived.
    /// </summary>
    private static int _versaoDaUi;
    /// <summary>
    /// True once the player chooses to reveal private content while recording mode is on;
    /// FecharJanela clears it, so it lasts one opening.
    /// </summary>
    private bool _mostrarParticular;

    /// <summary>
    /// Last parsed notices payload. It is static, so it outlives scene changes and feeds the badge
    /// count.
    /// </summary>
    private static Avisos? _avisos;
    /// <summary>
    /// ETag of _avisos; it is sent only while _avisos exists, so a 304 always has data left to
    /// show.
    /// </summary>
    private static string? _etagDosAvisos;
    /// <summary>
    /// True while a notices GET is in flight; PedirAvisos returns at once while it is set.
    /// </summary>
    private static bool _pedindoAvisos;
    /// <summary>
    /// Allows only one notice-type toggle request at a time.
    /// </summary>
    private static bool _mudandoTipo;
    private static int _versaoDosAvisos;
    /// <summary>
    /// Error from the last toggle, drawn in red under the toggles and cleared when the next toggle
    /// starts.
    /// </summary>
    private static string? _problemaDosAvisos;
    /// <summary>
    /// Current notices page. It can be out of range after the list shrinks and is clamped at draw
    /// time.
    /// </summary>
    private int _paginaDosAvisos;

    /// <summary>
    /// Red badge object on the account button and its number text, built once by AtualizarBolinha.
    /// </summary>
    private GameObject? _bolinha;
    private TextMeshPro? _numeroDaBolinha;

    private static Suporte? _suporte;
    private static string? _etagDoSuporte;
    private static bool _pedindoSuporte;
    private static int _versaoDoSuporte;
    private static Conversa? _conversa;
    private static string? _etagDaConversa;
    private static bool _pedindoConversa;
    /// <summary>
    /// Id of the request whose conversation the "pedido" view shows; a cached conversation with
    /// another id is treated as missing.
    /// </summary>
    private string? _pedidoAberto;
    /// <summary>
    /// Category id chosen in the new-request form; null means none chosen and blocks sending.
    /// </summary>
    private string? _categoria;
    /// <summary>
    /// Red error line for the support views. Recados prefers it over _recado when both are set.
    /// </summary>
    private string? _problema;
    /// <summary>
    /// Green confirmation line shown in the support views when there is no error.
    /// </summary>
    private string? _recado;
    /// <summary>
    /// FAQ id the server suggested for the draft. While it is set and found in _duvidas, the
    /// new-request view shows the quick answer instead of the form.
    /// </summary>
    private string? _sugestao;
    private int _paginaDosPedidos;
    /// <summary>
    /// How many of the newest messages the conversation view skips, stepped by the older and newer
    /// buttons.
    /// </summary>
    private int _voltaDaConversa;
    /// <summary>
    /// Index into Suporte.Contestaveis for an appeal. It is clamped when read, because the list can
    /// change between fetches.
    /// </summary>
    private int _contestaIndice;
    /// <summary>
    /// True while a support POST is in flight; send buttons show "Enviando…" and have no action.
    /// </summary>
    private bool _enviando;
    /// <summary>
    /// First tap on "Fechar pedido" only sets this; the second tap sends the close. Changing tab,
    /// view or window resets it.
    /// </summary>
    private bool _confirmarFechar;
    /// <summary>
    /// Only DesenharSuporte reads it, and any value other than "novo" or "pedido" draws the list.
    /// </summary>
    private string _vista = "lista"; // lista | pedido | novo
    /// <summary>
    /// FAQ ids the player already rejected in this draft. They are sent comma-joined to the
    /// suggestion route and cleared by AbrirNovo.
    /// </summary>
    private readonly List<string> _descartadas = new();

    /// <summary>
    /// FAQ entries flattened from all groups; FAQ ids from suggestions and links are looked up in
    /// this list.
    /// </summary>
    static List<Duvida>? _duvidas;
    static string? _etagDasDuvidas;
    static bool _pedindoDuvidas;
    static int _versaoDasDuvidas;
    /// <summary>
    /// Id of the FAQ shown on the right of the FAQ tab; it falls back to the first entry when not
    /// found.
    /// </summary>
    private string? _duvidaAberta;
    /// <summary>
    /// Text boxes created lazily by UsarCaixas and kept for the life of the window; leaving the
    /// menu drops them.
    /// </summary>
    private Caixinha? _caixaAssunto, _caixaMensagem, _caixaResposta;
    /// <summary>
    /// Set when a text box cannot be cloned; the new-request view then sends the player to the site
    /// instead.
    /// </summary>
    private bool _semCaixas;

    /// <summary>
    /// Parsed account payload; null shows a loading or error message on both account screens.
    /// </summary>
    private static Dados? _dados;
    private static int _versaoDosDados;
    /// <summary>
    /// ETag of _dados; it is sent only while _dados exists.
    /// </summary>
    private static string? _etag;
    private static bool _pedindo;
    /// <summary>
    /// Bumped on every PedirRanking call and callback. With the list name it forms the key that
    /// tells OlharEstatisticas to redraw the ranking tab.
    /// </summary>
    private static int _versaoDoRanking;
    /// <summary>
    /// One in-flight flag shared by all three ranking lists.
    /// </summary>
    private static bool _pedindoRanking;

    /// <summary>
    /// Bumps the UI counter before drawing, so DesenharJanela records the new sum and Passo does
    /// not draw the same state a second time.
    /// </summary>
    private void Redesenhar() { _versaoDaUi++; if (_janela != null && _janela.activeSelf) DesenharJanela(); }
    /// <summary>
    /// Makes the four bottom tabs of our window from the copied popup's two game tabs, cloning the
    /// stats tab until there are four. It first clones the stats tab as the hidden button mold for
    /// touch areas. Translator components are removed so our labels are not overwritten. X
    /// positions step by 1.8 from -2.7: -2.7, -0.9, 0.9, 2.7.
    /// </summary>
    private void MontarAbasDaJanela(Transform copia)
    {
        var abaEstatisticas = copia.Find("GameStatsButton");
        var abaFuncoes = copia.Find("RoleStatsButton");
        // Without the stats tab there is nothing to clone: no tabs are made and _moldeDoBotao
        // stays null, so Toque adds no click areas.
        if (abaEstatisticas == null) return;
        // The source is deactivated while it is cloned, so the mold is born inactive; the original
        // is turned back on right after.
        abaEstatisticas.gameObject.SetActive(false);
        _moldeDoBotao = Object.Instantiate(abaEstatisticas.gameObject, copia);
        _moldeDoBotao.name = "BelreRenBr_MoldeDoBotao";
        abaEstatisticas.gameObject.SetActive(true);
        List<Transform> sobra = new() { abaEstatisticas };
        if (abaFuncoes != null) sobra.Add(abaFuncoes);
        while (sobra.Count < AbaDuvidas + 1) sobra.Add(Object.Instantiate(abaEstatisticas.gameObject, copia).transform);
        foreach (var aba in sobra)
            foreach (var texto in aba.GetComponentsInChildren<TextTranslatorTMP>(true)) Object.DestroyImmediate(texto);
        foreach (var texto in _moldeDoBotao.GetComponentsInChildren<TextTranslatorTMP>(true)) Object.DestroyImmediate(texto);
        for (int i = 0; i <= AbaDuvidas; i++)
        {
            // Copy of the loop index, so each click closure gets its own tab number.
            var a = i;
            var aba = sobra[i];
            aba.gameObject.name = "BelreRenBr_AbaDaConta_" + i;
            aba.gameObject.SetActive(true);
            Botao(aba, NomesDasAbas[i], () => TrocarAba(a), -2.7f + i * 1.8f);
            // Botao sets its own scale; this line overrides it for the window tabs.
            aba.localScale = new Vector3(1.10f, 1.10f, 1f);
            _abasDaJanela.Add(aba.gameObject);
        }
    }
    /// <summary>
    /// Switches tabs and starts the fetches the tab needs; each is throttled, so quick switching
    /// does not flood the site. It clears the error line and the pending close confirmation but
    /// leaves _vista alone, so the Support tab reopens in the view it had.
    /// </summary>
    private void TrocarAba(int aba)
    {
        _abaDaJanela = aba;
        _problema = null;
        _confirmarFechar = false;
        if (aba == AbaAvisos) PedirAvisos(false);
        else if (aba == AbaSuporte) { PedirSuporte(false); PedirDuvidas(); }  // o Suporte sugere dúvidas antes de abrir um pedido
        else if (aba == AbaDuvidas) PedirDuvidas();
        Redesenhar();
    }
    private readonly List<GameObject> _abasDaJanela = new();

    private int _desenhadaEm = -1;
    private int _bolinhaDesenhada = -1;
    /// <summary>
    /// Renames each tab with its unread count and colours the selected one gold. For example, with
    /// 3 notices above the seen mark the label reads "Avisos (3)", and with 2 answered support
    /// requests "Suporte (2)".
    /// </summary>
    private void PintarAbas()
    {
        for (int i = 0; i < _abasDaJanela.Count; i++)
        {
            var texto = _abasDaJanela[i] != null ? _abasDaJanela[i].GetComponentInChildren<TextMeshPro>() : null;
            if (texto == null) continue;
            // o número de não lidos anda junto com o nome da aba
            string nome = NomesDasAbas[i];
            if (i == AbaAvisos && NovosAvisos > 0) nome += " (" + NovosAvisos + ")";
            if (i == AbaSuporte && _avisos != null && _avisos.Respondidos > 0) nome += " (" + _avisos.Respondidos + ")";
            texto.text = nome;
            texto.color = i == _abaDaJanela ? Ouro : Color.white;
        }
    }
    /// <summary>
    /// Only hides the window; its pieces stay until the next draw clears them.
    /// </summary>
    private void FecharJanela()
    {
        if (_janela != null) _janela.SetActive(false);
        _mostrarParticular = false;
        _confirmarFechar = false;  // fechar a janela apaga o modo particular e a confirmação pendente
    }
    private int _abaDesenhada = -1;
    private int _versaoDesenhada = -1;
    private readonly List<GameObject> _pecasDaJanela = new();

    private readonly List<GameObject> _subAbas = new();
    private readonly List<GameObject> _pecasDasEstatisticas = new();
    static TMP_FontAsset? _fonte;

    // Área de toque invisível dentro da nossa janela, feita a partir do molde do botão:
    // um toque em qualquer lugar dela chama a ação.
    private GameObject? Toque(Transform raiz, List<GameObject> p, Vector3 pos, Vector2 tam, System.Action? acao)
    {
        // Disabled buttons pass a null action, so they get a box and text but no clickable area.
        if (_moldeDoBotao == null || acao == null) return null;
        var botao = Object.Instantiate(_moldeDoBotao, raiz);
        botao.name = "BelreRenBr_Toque";
        // Touch areas sit at z -2.6, in front of the boxes (-1.6) and texts (-2.2) that
        // BotaoNaJanela draws at the same spot.
        botao.transform.localPosition = new Vector3(pos.x, pos.y, -2.6f);
        botao.transform.localScale = Vector3.one;
        // Renderers are turned off, so the cloned button only receives input and draws nothing.
        foreach (var r in botao.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        var area = botao.GetComponent<BoxCollider2D>();
        if (area == null) area = botao.AddComponent<BoxCollider2D>();
        area.size = tam;
        area.offset = Vector2.zero;
        // Only the resized collider stays enabled, so the clickable area matches tam exactly.
        foreach (var colisor in botao.GetComponents<Collider2D>()) if (colisor != area) colisor.enabled = false;
        var passivo = botao.GetComponent<PassiveButton>();
        if (passivo != null)
        {
            passivo.Colliders = new Il2CppReferenceArray<Collider2D>(new Collider2D[] { area });
            // A new click event replaces the one copied from the mold, so only our action runs.
            passivo.OnClick = new Button.ButtonClickedEvent();
            passivo.OnClick.AddListener(acao);
        }
        botao.SetActive(true);
        p.Add(botao);
        return botao;
    }
    // Botão por cima de uma Caixa própria, com o texto centralizado.
    private void BotaoNaJanela(Transform raiz, List<GameObject> p, string texto, Vector3 pos, Vector2 tam, Color fundo, Color letra, System.Action? acao, float letraTam = 1.4f)
    {
        // Box, text and touch area are stacked at the same x,y with growing depth, so the text
        // draws over the box and the touch area catches the click.
        Caixa(raiz, p, new Vector3(pos.x, pos.y, -1.6f), tam, fundo);
        Texto(raiz, _moldeDoTexto!, p, new Vector3(pos.x, pos.y, -2.2f), texto, letraTam, letra, TextAlignmentOptions.Center, new Vector2(tam.x - 0.12f, tam.y), true);
        Toque(raiz, p, pos, tam, acao);
    }
    /// <summary>
    /// Same as Texto, but always wraps; Texto turns wrapping on only for boxes taller than 0.45.
    /// </summary>
    private TextMeshPro Paragrafo(Transform raiz, List<GameObject> p, Vector3 pos, string texto, float tam, Color cor, TextAlignmentOptions alin, Vector2 caixa, bool forte = false)
    {
        var t = Texto(raiz, _moldeDoTexto!, p, pos, texto, tam, cor, alin, caixa, forte);
        t.enableWordWrapping = true;
        return t;
    }
    // Endereço relativo do site, com cricribr.com.br na frente; se a Unity não abrir, a janela segue.
    private static void AbrirNoSite(string? endereco)
    {
        // Any path that is null or fails the relative-path pattern is ignored, so nothing else can
        // be opened.
        if (endereco == null || !EnderecoDoSite.IsMatch(endereco)) return;
        try { Application.OpenURL("https://cricribr.com.br" + endereco); } catch { }
    }
    /// <summary>
    /// Picks a font for all our texts and caches it statically. First choice is a scene font whose
    /// name starts with "Barlow-SemiBold", then any "Barlow" font; if neither is found, the mold's
    /// own font is returned without caching, so the search runs again next time.
    /// </summary>
    private static TMP_FontAsset? Fonte(TextMeshPro molde)
    {
        if (_fonte != null) return _fonte;
        foreach (var texto in Object.FindObjectsOfType<TextMeshPro>())
            if (texto != null && texto.font != null && texto.font.name.StartsWith("Barlow-SemiBold", StringComparison.Ordinal)) { _fonte = texto.font; break; }
        if (_fonte == null)
            foreach (var texto in Object.FindObjectsOfType<TextMeshPro>())
                if (texto != null && texto.font != null && texto.font.name.StartsWith("Barlow", StringComparison.Ordinal)) { _fonte = texto.font; break; }
        return _fonte != null ? _fonte : molde.font;
    }

    /// <summary>
    /// Il2CppInterop creates the managed wrapper through this pointer constructor.
    /// </summary>
    public ContaBelrerenBr(IntPtr ptr) : base(ptr) { }

    private static ManualLogSource Log => Plugin.Registro;

    /// <summary>
    /// Each frame runs Passo. After the first logged exception, later ones are swallowed silently,
    /// but Passo keeps being called.
    /// </summary>
    private void Update()
    {
        try { Passo(); }
        catch (Exception e) { if (_avisou) return; _avisou = true; Log.LogWarning($"[conta] {e.GetType().Name}: {e.Message}"); }
    }
    private void Passo()
    {
        // Fora do menu tudo o que foi copiado some junto com a cena: zera as referências.
        if (SceneManager.GetActiveScene().name != "MainMenu")
        { _menu = null; _botao = null; _janela = null; _stats = null; _statsMontado = false; _subAbas.Clear(); _pecasDaJanela.Clear(); _pecasDasEstatisticas.Clear(); _abasDaJanela.Clear(); _moldeDoBotao = null; _moldeDoTexto = null; _semCaixas = false; _caixaAssunto = null; _caixaMensagem = null; _caixaResposta = null; _bolinha = null; _numeroDaBolinha = null; _bolinhaDesenhada = -1; return; }
        // The scene check above runs every frame; everything below runs at most every 0.2 seconds.
        if (Time.unscaledTime < _prox) return;
        _prox = Time.unscaledTime + 0.2f;
        if (_menu == null) _menu = FindObjectOfType<MainMenuManager>();
        if (_menu == null) return;
        // CriarBotao can leave _botao null when the menu parts are missing; it is retried on the
        // next pass.
        if (_botao == null) CriarBotao();
        // Called every pass, but PedirAvisos holds itself to one request per 90 seconds, which
        // keeps the badge current while the player is in the menu.
        if (SalaApi.TemChave) PedirAvisos(false);
        AtualizarBolinha();
        OlharEstatisticas();
        // Enquanto a nossa janela está aberta ela vai junto com os dados: quem
        // fica olhando um aviso não precisa fechar e abrir para ver o que chegou.
        if (_janela != null && _janela.activeSelf)
        {
            // Redraws only when one of the five version counters changed since the last draw.
            if (_desenhadaEm != VersaoDaTela) DesenharJanela();
            // Runs each pass so the hint text hides as soon as a box gets focus or text.
            OlharDicas();
        }
    }

    /// <summary>
    /// Fetches the "conta" route into _dados, at most every 30 seconds unless forced. _pedidoEm is
    /// stamped before the request starts, so a failed attempt also waits out the 30 seconds.
    /// </summary>
    private static void Pedir(bool forcar)
    {
        if (_pedindo) return;
        if (!forcar && Time.unscaledTime - _pedidoEm < 30f) return;
        _pedidoEm = Time.unscaledTime;
        // An ETag is sent only while cached data exist; otherwise a 304 would leave nothing to
        // draw.
        _pedindo = SalaApi.LerRota("conta", _dados == null ? null : _etag, l =>
        {
            _pedindo = false;
            _ultimoCodigo = l.Codigo;
            // 304 só vem quando o ETag bateu: o que está em tela continua válido.
            // Sem corpo e sem 304 apaga, para não mostrar números de uma chave antiga.
            if (l.Corpo != null) { using (l.Corpo) _dados = Ler(l.Corpo.RootElement); _etag = l.Etag; }
            else if (l.Codigo != 304) _dados = null;
            _versaoDosDados++;
        });
        // If the request could not start, code 0 makes the screens show SalaApi.Aviso(0) instead
        // of a loading text, and the version bump redraws them.
        if (!_pedindo) { _ultimoCodigo = 0; _versaoDosDados++; }
    }

    /// <summary>
    /// Builds Dados from the account JSON. Every string goes through Texto with a length cap, and
    /// every number through Inteiro with a default when it is missing. Level is at least 1, and
    /// "selo" is kept only as "ouro" or "verificado". Rare codes stop at 8 or at the first
    /// non-object entry. Draw codes stop at 5, and entries that are not strings are skipped.
    /// </summary>
    private static Dados Ler(JsonElement r)
    {
        var d = new Dados { Nick = Texto(r, "nick", 24), Codigo = Texto(r, "codigoDeAmigo", 30), Canal = Texto(r, "canal", 40), Tag = Texto(r, "tag", 16), Nivel = Math.Max(1, Inteiro(r, "nivel") ?? 1) };
        d.Xp = Inteiro(r, "xp") ?? 0; d.XpDoNivel = Inteiro(r, "xpDoNivel") ?? 0; d.XpDoProximo = Inteiro(r, "xpDoProximo") ?? 0;
        d.NomeNoRanking = r.TryGetProperty("nomeNoRanking", out var noRanking) && noRanking.ValueKind == JsonValueKind.True;
        var selo = Texto(r, "selo", 12);
        // Any other badge value becomes null, so DesenharJanela draws no badge label.
        d.Selo = selo is "ouro" or "verificado" ? selo : null;
        if (r.TryGetProperty("numeros", out var n) && n.ValueKind == JsonValueKind.Object)
        {
            // TemNumeros is true only when a "numeros" object exists; without it AbaBelrerenBr
            // shows the play-a-match message instead of zeros.
            d.TemNumeros = true;
            d.Partidas = Inteiro(n, "partidas") ?? 0;
            d.Vitorias = Inteiro(n, "vitorias") ?? 0;
            d.Abates = Inteiro(n, "abates") ?? 0;
            d.Tarefas = Inteiro(n, "tarefas") ?? 0;
            d.Mortes = Inteiro(n, "mortes") ?? 0;
            d.Expulsoes = Inteiro(n, "expulsoes") ?? 0;
            d.PartidasImp = Inteiro(n, "partidasDeImpostor") ?? 0;
            d.VitoriasImp = Inteiro(n, "vitoriasDeImpostor") ?? 0;
            d.Taxa = Texto(n, "taxa", 10);
        }
        if (r.TryGetProperty("ranking", out var rk) && rk.ValueKind == JsonValueKind.Object)
        {
            d.Sempre = Inteiro(rk, "deSempre");
            d.Semana = Inteiro(rk, "daSemana");
            d.FaltaSempre = Texto(rk, "faltaDeSempre", 60);
        }
        if (r.TryGetProperty("raros", out var rr) && rr.ValueKind == JsonValueKind.Object)
        {
            d.PontosRaros = Inteiro(rr, "pontos") ?? 0;
            d.VezesRaros = Inteiro(rr, "vezes") ?? 0;
            d.PosicaoRaros = Inteiro(rr, "posicao");
            d.Ultimo = Texto(rr, "ultimo", 6);
            if (rr.TryGetProperty("codigos", out var cs) && cs.ValueKind == JsonValueKind.Array)
                foreach (var c in cs.EnumerateArray())
                {
                    // A non-object entry ends the read instead of being skipped.
                    if (d.Raros.Count >= 8) break;
                    if (c.ValueKind != JsonValueKind.Object) break;
                    var codigo = Texto(c, "codigo", 6).ToUpperInvariant();
                    // Codes are uppercased and kept only when not empty; a missing or zero count
                    // becomes 1, so "×1" is never drawn.
                    if (codigo.Length > 0) d.Raros.Add(new KeyValuePair<string, int>(codigo, Math.Max(1, Inteiro(c, "vezes") ?? 1)));
                }
        }
        if (r.TryGetProperty("sorteio", out var so) && so.ValueKind == JsonValueKind.Object)
        {
            d.Chance = Texto(so, "chance", 10);
            if (so.TryGetProperty("codigos", out var cs2) && cs2.ValueKind == JsonValueKind.Array)
                foreach (var c in cs2.EnumerateArray())
                    if (d.Sorteio.Count < 5 && c.ValueKind == JsonValueKind.String)
                        d.Sorteio.Add(TextoPuro.De(c.GetString(), 6).ToUpperInvariant());
        }
        return d;
    }

    /// <summary>
    /// Returns null when the field is missing, is not a number, or does not fit an Int32. For
    /// example, 3000000000 or 1.5 both give null, and the caller's default applies.
    /// </summary>
    private static int? Inteiro(JsonElement o, string nome)
    {
        if (!o.TryGetProperty(nome, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var n))
            return null;
        return n;
    }
    // Texto do site, limpo antes de virar texto do jogo.
    private static string Texto(JsonElement o, string nome, int max)
    {
        if (!o.TryGetProperty(nome, out var v) || v.ValueKind != JsonValueKind.String) return "";
        return TextoPuro.De(v.GetString(), max);
    }

    /// <summary>
    /// Clones the game's account stats button as our entry and places it below the account box. If
    /// a clone with our name already exists under the same parent, that one is reused. The y is the
    /// lower of the stats button and the code field, minus the gap between the account field and
    /// the stats button. For example, stats at 0 and account field at 0.8 give a gap of 0.8; with
    /// the code field active at -0.3 the button goes to -1.1.
    /// </summary>
    private void CriarBotao()
    {
        var caixa = _menu!.accountButtons;       // a caixinha da conta:
        var abaStats = _menu.accountStatsButton; // as abas Estatísticas e Funções
        if (caixa == null || abaStats == null) return;

        var pai = abaStats.transform.parent;
        var jaExiste = pai.Find("BelreRenBr_ContaBelrerenBr");
        if (jaExiste != null) { _botao = jaExiste.gameObject; return; }

        // Fallback gap when the account field is missing; a measured gap is raised to at least
        // 0.5.
        var alturaDoCodigo = 0.69f;                                     // o espaço entre o código e o botão de estatísticas
        var codigoCampo = caixa.transform.Find("Account_CTA");
        if (codigoCampo != null)
            alturaDoCodigo = Mathf.Max(0.5f, codigoCampo.localPosition.y - abaStats.transform.localPosition.y);
        var yDoTopoDaCaixa = abaStats.transform.localPosition.y;
        var acesso = caixa.transform.Find("Code_CTA_Parent/Code_CTA");
        if (acesso != null && acesso.gameObject.activeSelf)
            yDoTopoDaCaixa = Mathf.Min(yDoTopoDaCaixa, acesso.parent.localPosition.y + acesso.localPosition.y);

        var caixinha = Object.Instantiate(abaStats.gameObject, abaStats.transform.parent);
        caixinha.name = "BelreRenBr_ContaBelrerenBr";
        caixinha.transform.localPosition = new Vector3(abaStats.transform.localPosition.x, yDoTopoDaCaixa - alturaDoCodigo, abaStats.transform.localPosition.z);
        foreach (var texto in caixinha.GetComponentsInChildren<TextTranslatorTMP>(true)) Object.Destroy(texto); // senão o tradutor troca o texto de volta
        foreach (var texto in caixinha.GetComponentsInChildren<TextMeshPro>(true))
        { texto.text = Rotulo; texto.fontSize = 4.7f; }

        var botao = caixinha.GetComponent<PassiveButton>();
        if (botao != null)
        {
            // A new click event drops the stats button's original listener, so the clone only
            // opens our window.
            botao.OnClick = new Button.ButtonClickedEvent();
            botao.OnClick.AddListener((System.Action)AbrirJanela);
        }
        _botao = caixinha;
    }

    // A janela de estatísticas do jogo, com as abas a mais do BELREREN BR.
    private bool _statsMontado;
    /// <summary>
    /// Tab listeners added in MontarEstatisticas set it; OlharEstatisticas compares it with the
    /// last drawn tab.
    /// </summary>
    private int _aba; // 0 Estatísticas, 1 Funções, 2 BELREREN BR, 3 Ranking
    /// <summary>
    /// Widens a stats popup to 8.8 by 5.4 so our layouts fit; it is used both on the game's popup
    /// and on our copy. Sprite size only takes effect outside Simple draw mode, which is why that
    /// mode is left alone. The close button goes to the new top-left corner.
    /// </summary>
    private static void Alargar(Transform popup)
    {
        var fundo = popup.Find("Background");
        if (fundo != null)
        {
            var desenho = fundo.GetComponent<SpriteRenderer>();
            if (desenho != null && desenho.drawMode != SpriteDrawMode.Simple) desenho.size = new Vector2(8.8f, 5.4f);
            var area = fundo.GetComponent<BoxCollider2D>();
            if (area != null) area.size = new Vector2(8.8f, 5.4f);
        }
        var xis = popup.Find("CloseButton");
        if (xis != null) xis.localPosition = new Vector3(-4.05f, 2.38f, xis.localPosition.z);
    }

    // Reaproveita um botão de aba do jogo com outro texto e outra ação.
    private static void Botao(Transform? b, string texto, System.Action acao, float x)
    {
        if (b == null) return;
        // Game tabs get a fixed row at y -2.12 and a wider scale; callers may override the scale
        // afterwards.
        b.localScale = new Vector3(1.25f, 1.15f, 1f);
        b.localPosition = new Vector3(x, -2.12f, b.localPosition.z);
        var rotulo = b.GetComponentInChildren<TextMeshPro>();
        if (rotulo != null) rotulo.text = texto;
        var clique = b.GetComponent<PassiveButton>();
        if (clique == null) return;
        // A new click event replaces the tab's original behaviour instead of adding to it.
        clique.OnClick = new Button.ButtonClickedEvent();
        clique.OnClick.AddListener(acao);
    }

    /// <summary>
    /// Builds the window on first use, starts the account and notices fetches, and draws right away
    /// with cached data. Errors are logged on every attempt, unlike Update's log-once rule.
    /// </summary>
    private void AbrirJanela()
    {
        try
        {
            if (_janela == null && !MontarJanela())
            { Log.LogWarning("[conta] sem a janela de estatísticas do jogo pra copiar"); return; }
            _janela!.SetActive(true);
            Pedir(false);
            PedirAvisos(false);
            // quem tem aviso novo abre a janela já na aba dos avisos
            if (NovosAvisos > 0) _abaDaJanela = AbaAvisos;
            if (_abaDaJanela == AbaSuporte) PedirSuporte(false);
            DesenharJanela();
        }
        catch (Exception e) { Log.LogWarning($"[conta] janela: {e.GetType().Name}: {e.Message}"); }
    }

    // A janela da aba Estatísticas copiada: de lá vem pronto o fundo, o título e o
    // botão de fechar. O StatsPopup da cópia sai, para o jogo não reescrever o texto.
    private bool MontarJanela()
    {
        var o = _menu!.transform.Find("StatsPopup");
        if (o == null) return false;
        // The source popup is switched off while it is copied, so the copy is born inactive and
        // its StatsPopup can be removed before it ever runs; the original gets its old state back.
        var estavaAberto = o.gameObject.activeSelf;
        o.gameObject.SetActive(false);
        var copia = Object.Instantiate(o.gameObject, o.parent);
        o.gameObject.SetActive(estavaAberto);
        copia.name = "BelreRenBr_JanelaDaConta";
        // DestroyImmediate removes the component before AbrirJanela activates the copy in the same
        // call.
        Object.DestroyImmediate(copia.GetComponent<StatsPopup>());
        // The game's popup may already carry our extra tabs and drawn pieces; the copy drops them.
        for (int i = copia.transform.childCount - 1; i >= 0; i--)
            if (copia.transform.GetChild(i).name.StartsWith("BelreRenBr_", StringComparison.Ordinal)) Object.DestroyImmediate(copia.transform.GetChild(i).gameObject);
        foreach (var t in copia.GetComponentsInChildren<TextTranslatorTMP>(true)) Object.Destroy(t);
        Alargar(copia.transform);
        var titulo = copia.transform.Find("Title_TMP")?.GetComponent<TextMeshPro>();
        if (titulo != null) titulo.text = "Conta BELREREN BR";
        _moldeDoTexto = titulo;  // o molde de texto é o título da própria janela
        var letreiro = copia.transform.Find("StatsText_TMP");
        if (letreiro != null) letreiro.gameObject.SetActive(false);  // o jogo põe os números dele aqui: a nossa janela não usa
        var fechar = copia.transform.Find("CloseButton")?.GetComponent<PassiveButton>();
        if (fechar != null) { fechar.OnClick = new Button.ButtonClickedEvent(); fechar.OnClick.AddListener((System.Action)FecharJanela); }
        _janela = copia;
        // Tabs are built last, after the title mold is set and the copy is widened.
        MontarAbasDaJanela(copia.transform);
        return true;
    }

    /// <summary>
    /// Records the version first and clears the previous pieces, then paints tab labels and draws
    /// the selected tab. The account tab has a left column with name, labels, channel, friend code,
    /// level bar and two rank cards, and a right panel with rare codes and the draw chance. Each
    /// tab branch calls UsarCaixas, so text boxes from another view are hidden.
    /// </summary>
    private void DesenharJanela()
    {
        _desenhadaEm = VersaoDaTela;
        Limpar(_pecasDaJanela);
        var raiz = _janela!.transform;
        var molde = _moldeDoTexto;
        if (molde == null) return;      // sem o molde de texto não há nada a desenhar
        PintarAbas();
        if (_abaDaJanela == AbaAvisos) { DesenharAvisos(raiz); return; }
        if (_abaDaJanela == AbaSuporte) { DesenharSuporte(raiz); return; }
        if (_abaDaJanela == AbaDuvidas) { DesenharDuvidas(raiz); return; }
        UsarCaixas(false, false, false);
        var d = _dados;
        // Without a key, the tab shows the key notice and a button that closes this window and
        // opens the key screen through PcTelaConta.Instancia, when one exists.
        if (!SalaApi.TemChave) { Mensagem(raiz, molde, _pecasDaJanela, SemChave());
            BotaoNaJanela(raiz, _pecasDaJanela, "Chave da conta", new Vector3(0f, -1f, -2f), new Vector2(2.2f, 0.42f), Verde, LetraEscura, () => { FecharJanela(); PcTelaConta.Instancia?.AbrirDeFora(); }, 1.5f); return; }
        // Shows loading when the account was never requested (-1) or a request is in flight;
        // otherwise the message SalaApi.Aviso gives for the last code.
        if (d == null) { Mensagem(raiz, molde, _pecasDaJanela, _ultimoCodigo < 0 || _pedindo ? "Carregando a sua conta…" : SalaApi.Aviso(_ultimoCodigo)); return; }

        Texto(raiz, molde, _pecasDaJanela, new Vector3(-2.15f, 1.72f, -2f), d.Nick, 4.2f, Color.white, TextAlignmentOptions.Center, new Vector2(4.0f, 0.6f), true);
        var x = -2.15f;
        var etiquetas = new List<(string texto, Color fundo, Color letra)>();
        if (d.Selo == "ouro") etiquetas.Add(("◆ VERIFICADO OURO", Ouro, new Color(0.10f, 0.08f, 0f)));
        else if (d.Selo == "verificado") etiquetas.Add(("● VERIFICADO", Prata, new Color(0.08f, 0.09f, 0.10f)));
        if (d.Tag.Length > 0) etiquetas.Add((d.Tag, Vermelho, Color.white));
        var larguraDaEtiqueta = 1.7f;
        // Centres the labels around x: with two labels 1.7 wide and 0.1 apart, the first sits at
        // -3.05 and the second at -1.25.
        var inicioDasEtiquetas = x - ((etiquetas.Count - 1) * (larguraDaEtiqueta + 0.10f)) / 2f;
        for (int i = 0; i < etiquetas.Count; i++)
            Etiqueta(raiz, molde, _pecasDaJanela, new Vector3(inicioDasEtiquetas + i * (larguraDaEtiqueta + 0.10f), 1.22f, -1.5f), new Vector2(larguraDaEtiqueta, 0.3f), etiquetas[i].texto, etiquetas[i].fundo, etiquetas[i].letra);

        if (d.Canal.Length > 0)
            Texto(raiz, molde, _pecasDaJanela, new Vector3(x, 0.88f, -2f), "Criador de conteúdo: " + d.Canal, 1.5f, Cinza, TextAlignmentOptions.Center, new Vector2(4.0f, 0.3f), false);
        if (d.Codigo.Length > 0)
            Texto(raiz, molde, _pecasDaJanela, new Vector3(x, 0.58f, -2f), "Código de amigo: " + d.Codigo, 1.5f, Cinza, TextAlignmentOptions.Center, new Vector2(4.0f, 0.3f), false);
        BarraDeNivel(raiz, molde, _pecasDaJanela, new Vector3(x, 0.10f, -1.5f), 3.6f, d.Nivel, d.Xp, d.XpDoNivel, d.XpDoProximo);
        // Dois contadores lado a lado.
        Cartaozinho(raiz, molde, _pecasDaJanela, new Vector3(x - 0.90f, -0.75f, -1.5f), new Vector2(1.7f, 0.85f),
            Posicao(d.Sempre), "Ranking de sempre", Ouro);
        Cartaozinho(raiz, molde, _pecasDaJanela, new Vector3(x + 0.90f, -0.75f, -1.5f), new Vector2(1.7f, 0.85f),
            Posicao(d.Semana), "Ranking da semana", Ciano);
        // The rank hint shows only when the name is in the ranking but the all-time position is
        // null and the site sent what is missing.
        if (!d.NomeNoRanking)
            Texto(raiz, molde, _pecasDaJanela, new Vector3(x, -1.38f, -2f), "Seu nome está fora do ranking (muda no site, em Minha conta).", 1.25f, Cinza, TextAlignmentOptions.Center, new Vector2(4.2f, 0.3f), false);
        else if (d.Sempre == null && d.FaltaSempre.Length > 0)
            Texto(raiz, molde, _pecasDaJanela, new Vector3(x, -1.38f, -2f), "Para entrar no ranking: " + d.FaltaSempre + ".", 1.25f, Cinza, TextAlignmentOptions.Center, new Vector2(4.2f, 0.3f), false);

        // direita: os códigos raros
        Painel(raiz, _pecasDaJanela, new Vector3(2.15f, 0.25f, -1f), new Vector2(4.1f, 3.4f));
        Texto(raiz, molde, _pecasDaJanela, new Vector3(2.15f, 1.70f, -2f), "Códigos raros", 2.4f, Ouro, TextAlignmentOptions.Center, new Vector2(3.8f, 0.4f), true);
        if (d.Raros.Count > 0)
        {
            for (int i = 0; i < d.Raros.Count; i++)
            {
                var c = d.Raros[i];
                // Rare codes fill a two-column grid 2.0 apart and 0.42 between rows. For example,
                // the fourth code (i = 3) lands at x 3.15, y 0.78.
                Etiqueta(raiz, molde, _pecasDaJanela, new Vector3(1.15f + (i % 2) * 2.0f, 1.20f - (i / 2) * 0.42f, -1.5f), new Vector2(1.85f, 0.32f),
                    c.Key + (c.Value > 1 ? " ×" + c.Value : ""),
                    c.Key == "CRIMIM" ? new Color(0.49f, 0.23f, 0.93f) : Ouro,
                    c.Key == "CRIMIM" ? Color.white : new Color(0.10f, 0.08f, 0f));
            }
            // y sits just under the last row: 3 codes use 2 rows, so y = 1.20 - 0.84 - 0.10 =
            // 0.26.
            var y = 1.20f - ((d.Raros.Count + 1) / 2) * 0.42f - 0.10f;
            Texto(raiz, molde, _pecasDaJanela, new Vector3(2.15f, y, -2f), Mil(d.PontosRaros) + " pontos de raridade" + (d.PosicaoRaros is int rp ? " · " + rp + "º no ranking" : ""), 1.6f, Color.white, TextAlignmentOptions.Center, new Vector2(3.9f, 0.30f), true);
            if (d.Ultimo.Length > 0) Texto(raiz, molde, _pecasDaJanela, new Vector3(2.15f, y - 0.32f, -2f), "Último: " + d.Ultimo, 1.4f, Cinza, TextAlignmentOptions.Center, new Vector2(3.9f, 0.30f), false);
        }
        else Texto(raiz, molde, _pecasDaJanela, new Vector3(2.15f, 0.90f, -2f), "Nenhum ainda. Crie salas no BELREREN BR: o código raro sai no sorteio.", 1.5f, Cinza, TextAlignmentOptions.Center, new Vector2(3.7f, 0.8f), false);
        // For example, a chance "1%" and codes A, B, C read "1% das salas nasce com A, B ou C.".
        if (d.Sorteio.Count > 0) Texto(raiz, molde, _pecasDaJanela, new Vector3(2.15f, -1.05f, -2f), d.Chance + " das salas nasce com " + Lista(d.Sorteio) + ".", 1.3f, Cinza, TextAlignmentOptions.Center, new Vector2(3.9f, 0.50f), false);
        BotaoNaJanela(raiz, _pecasDaJanela, "Estatísticas", new Vector3(-1.1f, -1.76f, -2f), new Vector2(2.0f, 0.34f), CartaoForte, Color.white, AbrirEstatisticas, 1.4f);
        BotaoNaJanela(raiz, _pecasDaJanela, "Chave da conta", new Vector3(1.1f, -1.76f, -2f), new Vector2(2.0f, 0.34f), CartaoForte, Color.white, () => { FecharJanela(); PcTelaConta.Instancia?.AbrirDeFora(); }, 1.4f);
    }

    /// <summary>
    /// Set by AbrirEstatisticas and consumed by OlharEstatisticas the first time it sees the game
    /// popup open.
    /// </summary>
    private bool _abrirNaAbaBelreren;
    // Da janela da conta para as estatísticas do jogo, já na aba BELREREN BR.
    private void AbrirEstatisticas()
    {
        FecharJanela();
        _abrirNaAbaBelreren = true;
        _menu!.accountStatsButton.OnClick.Invoke();
    }

    /// <summary>
    /// True while the game popup is seen open; its false-to-true edge picks the starting tab.
    /// </summary>
    private bool _statsAberto;
    /// <summary>
    /// The game's stats text at the last draw; a change means the game rewrote it and the tab must
    /// be redrawn.
    /// </summary>
    private string? _textoDesenhado;
    /// <summary>
    /// List name plus ranking version at the last draw, for example "sempre7".
    /// </summary>
    private string? _rankingDesenhado;
    private static string SemChave() => "Sem a chave da conta neste PC. Gere a chave em cricribr.com.br (Minha conta) e toque em \"Chave da conta\".";

    // Monta as abas uma vez; depois checa abertura, troca de aba e o desenho.
    private void OlharEstatisticas()
    {
        // The popup and its component are looked up once and then kept until the scene changes.
        if (_stats == null)
        {
            var popup = _menu!.transform.Find("StatsPopup");
            if (popup == null) return;
            _stats = popup.GetComponent<StatsPopup>();
            if (_stats == null) return;
        }
        if (!_stats.gameObject.activeInHierarchy) { _abaDesenhada = -1; _statsAberto = false; return; } // fechou: na próxima vez redesenha
        // On the opening edge the tab starts on the game stats, or on BELREREN when that was
        // requested.
        if (!_statsAberto) { _statsAberto = true; _aba = _abrirNaAbaBelreren ? 2 : 0; _abrirNaAbaBelreren = false; }
        if (!_statsMontado) MontarEstatisticas();
        // Entering tab 2 after another tab asks for account data, still bound by the 30 second
        // throttle.
        if (_aba == 2 && _abaDesenhada != 2) Pedir(false); // abriu a aba: dado fresco
        var visivel = _stats.StatsText != null ? _stats.StatsText.text : "";
        // Redraw is skipped when the tab, the game text and the version that tab depends on all
        // match the last draw; tabs 0 and 1 only depend on the game text.
        if (_aba == _abaDesenhada && visivel == _textoDesenhado
            && (_aba != 2 || _versaoDesenhada == _versaoDosDados)
            && (_aba != 3 || _rankingDesenhado == _abaDoRanking + _versaoDoRanking)) return;
        DesenharEstatisticas(visivel);
    }

    /// <summary>
    /// Reads one local stat and gives 0 on any exception, so a missing stats store shows zeros
    /// instead of breaking the draw.
    /// </summary>
    private static uint E(StatID s) { try { return DataManager.Player.Stats.GetStat(s); } catch { return 0; } }

    /// <summary>
    /// Runs once per menu visit and prepares the game popup. The two game tabs move left and gain a
    /// listener that only sets _aba, keeping their own behaviour. Two clones of the functions tab
    /// become the BELREREN and Ranking tabs, with their listeners replaced. Three more clones
    /// become hidden ranking sub-tabs along the top. Tabs sit at x -2.4, -0.8, 0.8 and 2.4.
    /// </summary>
    private void MontarEstatisticas()
    {
        // The flag is set before the lookups, so a popup without the expected tabs is not searched
        // again every pass.
        _statsMontado = true;
        var raiz = _stats!.transform;
        Alargar(raiz);
        var abaStats = raiz.Find("GameStatsButton");
        var abaFuncoes = raiz.Find("RoleStatsButton");
        if (abaStats == null || abaFuncoes == null) return;
        abaStats.localPosition = new Vector3(-2.4f, -2.15f, abaStats.localPosition.z);
        abaFuncoes.localPosition = new Vector3(-0.8f, -2.15f, abaFuncoes.localPosition.z);
        abaStats.GetComponent<PassiveButton>()?.OnClick.AddListener((System.Action)(() => { _aba = 0; }));
        abaFuncoes.GetComponent<PassiveButton>()?.OnClick.AddListener((System.Action)(() => { _aba = 1; }));
        // A terceira aba: clone do botão do jogo, com o tradutor removido.
        var abaBelreren = Object.Instantiate(abaFuncoes.gameObject, raiz);
        abaBelreren.name = "BelreRenBr_AbaBelrerenBr";
        abaBelreren.transform.localPosition = new Vector3(0.8f, -2.15f, abaFuncoes.localPosition.z);
        foreach (var t in abaBelreren.GetComponentsInChildren<TextTranslatorTMP>(true)) Object.Destroy(t);
        var rotulo = abaBelreren.GetComponentInChildren<TextMeshPro>();
        if (rotulo != null) rotulo.text = "BELREREN BR";
        var clique = abaBelreren.GetComponent<PassiveButton>();
        if (clique != null)
        {
            clique.OnClick = new Button.ButtonClickedEvent();
            // Clicking the tab forces a fresh account fetch, skipping the 30 second throttle.
            clique.OnClick.AddListener((System.Action)(() => { _aba = 2; Pedir(true); }));
        }
        // A quarta aba: o ranking do BELREREN BR.
        var abaRanking = Object.Instantiate(abaFuncoes.gameObject, raiz);
        abaRanking.name = "BelreRenBr_AbaRanking";
        abaRanking.transform.localPosition = new Vector3(2.4f, -2.15f, abaFuncoes.localPosition.z);
        foreach (var t in abaRanking.GetComponentsInChildren<TextTranslatorTMP>(true)) Object.Destroy(t);
        var rotuloRanking = abaRanking.GetComponentInChildren<TextMeshPro>();
        if (rotuloRanking != null) rotuloRanking.text = "Ranking";
        var cliqueRanking = abaRanking.GetComponent<PassiveButton>();
        if (cliqueRanking != null)
        {
            cliqueRanking.OnClick = new Button.ButtonClickedEvent();
            // Clicking the Ranking tab forces a fetch of the list currently selected.
            cliqueRanking.OnClick.AddListener((System.Action)(() => { _aba = 3; PedirRanking(_abaDoRanking, true); }));
        }
        // Três listas de ranking, escolhidas por sub-abas no topo.
        var rankings = new[] { ("sempre", "De sempre"), ("semana", "Da semana"), ("raros", "Códigos raros") };
        for (int i = 0; i < rankings.Length; i++)
        {
            var botao = Object.Instantiate(abaFuncoes.gameObject, raiz);
            botao.name = "BelreRenBr_Ranking_" + rankings[i].Item1;
            botao.transform.localPosition = new Vector3(-1.6f + i * 1.6f, 1.98f, abaFuncoes.localPosition.z);
            botao.transform.localScale = new Vector3(1.05f, 0.85f, 1f);
            foreach (var t in botao.GetComponentsInChildren<TextTranslatorTMP>(true)) Object.Destroy(t);
            var rotulo2 = botao.GetComponentInChildren<TextMeshPro>();
            if (rotulo2 != null) rotulo2.text = rankings[i].Item2;
            // Copied per iteration, so each sub-tab's closure keeps its own list name.
            var id = rankings[i].Item1;
            var clique2 = botao.GetComponent<PassiveButton>();
            if (clique2 != null)
            {
                clique2.OnClick = new Button.ButtonClickedEvent();
                // Sub-tab clicks are not forced: a list younger than 60 seconds is drawn from
                // cache.
                clique2.OnClick.AddListener((System.Action)(() => { _abaDoRanking = id; PedirRanking(id, false); }));
            }
            botao.SetActive(false); // só aparecem na aba do ranking
            _subAbas.Add(botao);
        }
    }

    /// <summary>
    /// Records the state being drawn before drawing, so an exception inside a tab does not make
    /// OlharEstatisticas retry every pass. The game's text is hidden because our pieces replace it,
    /// but the text is still read as input for tab 1.
    /// </summary>
    private void DesenharEstatisticas(string texto)
    {
        _abaDesenhada = _aba; _textoDesenhado = texto; _versaoDesenhada = _versaoDosDados; _rankingDesenhado = _abaDoRanking + _versaoDoRanking;
        Limpar(_pecasDasEstatisticas);
        var raiz = _stats!.transform;
        var molde = raiz.Find("Title_TMP")?.GetComponent<TextMeshPro>();
        if (molde == null || _stats.StatsText == null) return;
        _stats.StatsText.gameObject.SetActive(false);
        var p = _pecasDasEstatisticas;
        foreach (var b in _subAbas) if (b != null) b.SetActive(_aba == 3); // as sub-abas do ranking só aparecem na sua aba
        if (_aba == 0) { AbaJogo(raiz, molde, p); return; }
        if (_aba == 1) { AbaFuncoes(raiz, molde, p, texto); return; }
        if (_aba == 2) { AbaBelrerenBr(raiz, molde, p); return; }
        AbaRanking(raiz, molde, p);
    }

    /// <summary>
    /// Draws the local stats kept by the game. Level is shown as stored level + 1. Wins add up the
    /// impostor, crewmate and hide-and-seek win stats. The rate uses finished games in pt-BR
    /// format, for example 37 wins out of 120 gives "30,8%"; no finished games gives "—". The games
    /// card counts started games, not finished ones.
    /// </summary>
    private static void AbaJogo(Transform raiz, TextMeshPro molde, List<GameObject> p)
    {
        var st = DataManager.Player.Stats;
        Texto(raiz, molde, p, new Vector3(0f, 2.0f, -2f), "Nível " + (st.Level + 1u) + " · " + st.Xp + " / " + st.XpForNextLevel + " XP", 1.4f, Cinza, TextAlignmentOptions.Center, new Vector2(5f, 0.3f), false);

        var venceuDeImpostor = E(StatID.ImpostorGamesWonByVote) + E(StatID.ImpostorGamesWonByKill) + E(StatID.ImpostorGamesWonBySabotage);
        var venceuDeTripulante = E(StatID.CrewmateGamesWonByVote) + E(StatID.CrewmateGamesWonByTasks);
        var venceuDeSeEsconder = E(StatID.TaggableGamesWon) + E(StatID.TaggableGamesWonByCrewmate);
        var vitorias = venceuDeImpostor + venceuDeTripulante + venceuDeSeEsconder;
        var partidas = E(StatID.GamesFinished);
        var taxa = partidas == 0 ? "—" : (100.0 * vitorias / partidas).ToString("0.#", CultureInfo.GetCultureInfo("pt-BR")) + "%";
        Grandes(raiz, molde, p, 1.42f, (Mil(E(StatID.GamesStarted)), "Partidas", Color.white), (Mil(vitorias), "Vitórias", Verde), (taxa, "Taxa de vitória", Ouro), (Mil(E(StatID.Kills)), "Abates", Vermelho));

        Coluna(raiz, molde, p, -2.85f, "Tripulante", Ciano, new[] {
            ("Partidas", Mil(E(StatID.TimesCrewmate))),
            ("Vitórias por voto", Mil(E(StatID.CrewmateGamesWonByVote))),
            ("Vitórias por tarefas", Mil(E(StatID.CrewmateGamesWonByTasks))),
            ("Tarefas feitas", Mil(E(StatID.TasksCompleted))),
            ("Todas as tarefas", Mil(E(StatID.AllTasksCompleted))),
            ("Sabotagens consertadas", Mil(E(StatID.SabotagesFixed))),
            ("Corpos reportados", Mil(E(StatID.BodiesReported))),
            ("Reuniões chamadas", Mil(E(StatID.EmergenciesCalled))) }, 2.7f, 9, 0.85f);
        Coluna(raiz, molde, p, 0.00f, "Impostor", Vermelho, new[] {
            ("Partidas", Mil(E(StatID.TimesImpostor))),
            ("Vitórias", Mil(venceuDeImpostor)),
            ("Por voto", Mil(E(StatID.ImpostorGamesWonByVote))),
            ("Por abates", Mil(E(StatID.ImpostorGamesWonByKill))),
            ("Por sabotagem", Mil(E(StatID.ImpostorGamesWonBySabotage))),
            ("Abates", Mil(E(StatID.Kills))) }, 2.7f, 9, 0.85f);
        Coluna(raiz, molde, p, 2.85f, "Outros", Cinza, new[] {
            ("Partidas até o fim", Mil(partidas)),
            ("Vezes morto", Mil(E(StatID.TimesMurdered))),
            ("Vezes expulso", Mil(E(StatID.TimesExiled))),
            ("Série de tripulante", Mil(E(StatID.StreakCrewmateGamesWon))),
            ("Esconde: sobreviveu", Mil(E(StatID.TaggableGames))),
            ("Esconde: abates", Mil(E(StatID.TaggableGamesWonByTag))),
            ("Esconde: vitórias", Mil(venceuDeSeEsconder)),
            ("Carinhos no pet", Mil(E(StatID.PetPatted))) }, 2.7f, 9, 0.85f);
    }

    private static void AbaFuncoes(Transform raiz, TextMeshPro molde, List<GameObject> p, string texto)
    {
        // O texto do jogo vem em pares <align=left>rótulo<line-height=0><align=right>valor:
        // as vitórias por função vão para uma coluna, o resto para a outra.
        var ganhas = new List<(string, string)>();
        var feitas = new List<(string, string)>();
        // For example, "<align=left>A Função X
        // ganha:<line-height=0><align=right>12<line-height=1em>" gives the label "A Função X
        // ganha" once tags and the colon are removed; that label matches FuncaoGanha, so ("X",
        // "12") goes to the wins column.
        foreach (Match m in Par.Matches(texto))
        {
            var rotulo = Etiquetas.Replace(m.Groups[1].Value, "").Trim().TrimEnd(':').Trim();
            var valor = Valor(Etiquetas.Replace(m.Groups[2].Value, "").Trim());
            var f = FuncaoGanha.Match(rotulo);
            if (f.Success) ganhas.Add((f.Groups[1].Value, valor));
            else feitas.Add((rotulo, valor));
        }
        // Zero pairs, for example when the game text has another format, shows one message instead
        // of two empty panels.
        if (ganhas.Count + feitas.Count == 0) { Mensagem(raiz, molde, p, "Sem números de funções ainda."); return; }
        // Coluna draws at most 14 rows per column; further pairs are dropped.
        Coluna(raiz, molde, p, -2.15f, "Vitórias com cada função", Verde, ganhas.ToArray(), 4.1f, 14, 1.95f);
        Coluna(raiz, molde, p, 2.15f, "O que você fez com elas", Ciano, feitas.ToArray(), 4.1f, 14, 1.95f);
    }
    // Números acima de um milhão vindos do jogo não são confiáveis: não mostra.
    private static string Valor(string v)
    {
        // Dots are dropped as thousands separators and the comma becomes the decimal point, so
        // "1.234,5" reads as 1234.5 and "2.000.001" as 2000001, which is above the limit and shows
        // "—". Text that does not parse is returned unchanged.
        if (double.TryParse(v.Replace(".", "").Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n > 1e6) return "—";
        return v;
    }
    /// <summary>
    /// Draws the site numbers inside the game popup, with the same key and loading rules as the
    /// account tab of our window. Name and level bar share the top row. Two rows of four cards
    /// follow, then up to four rare codes on one line and a line with deaths, exiles and tag.
    /// </summary>
    private void AbaBelrerenBr(Transform raiz, TextMeshPro molde, List<GameObject> p)
    {
        if (!SalaApi.TemChave) { Mensagem(raiz, molde, p, SemChave()); return; }
        var d = _dados;
        if (d == null) { Mensagem(raiz, molde, p, _ultimoCodigo < 0 || _pedindo ? "Carregando seus números do BELREREN BR…" : SalaApi.Aviso(_ultimoCodigo)); return; }

        Texto(raiz, molde, p, new Vector3(-2.2f, 2.0f, -2f), d.Nick, 2.4f, Color.white, TextAlignmentOptions.Center, new Vector2(3.6f, 0.4f), true);
        BarraDeNivel(raiz, molde, p, new Vector3(1.8f, 2.0f, -1.5f), 3.6f, d.Nivel, d.Xp, d.XpDoNivel, d.XpDoProximo);
        if (!d.TemNumeros)
        { Mensagem(raiz, molde, p, "Jogue uma partida no BELREREN BR com a conta ligada: os números aparecem aqui."); return; }

        Grandes(raiz, molde, p, 1.22f,
            (Mil(d.Partidas), "Partidas", Color.white),
            (Mil(d.Vitorias), "Vitórias · " + d.Taxa, Verde),
            (Mil(d.Abates), "Abates", Vermelho),
            (Mil(d.Tarefas), "Tarefas", Ciano));
        Grandes(raiz, molde, p, 0.22f,
            (Posicao(d.Sempre), "Ranking de sempre", Ouro),
            (Posicao(d.Semana), "Ranking da semana", Ciano),
            (Mil(d.PontosRaros), "Pontos de raridade", Ouro),
            (Mil(d.VitoriasImp) + "/" + Mil(d.PartidasImp), "Vitórias de impostor", Vermelho));
        Texto(raiz, molde, p, new Vector3(-3.2f, -0.62f, -2f), "Códigos raros:", 1.5f, Cinza, TextAlignmentOptions.Left, new Vector2(1.6f, 0.3f), false);
        if (d.Raros.Count == 0) Texto(raiz, molde, p, new Vector3(-0.85f, -0.62f, -2f), "nenhum ainda: crie salas no BELREREN BR", 1.5f, Cinza, TextAlignmentOptions.Left, new Vector2(3.6f, 0.3f), false);
        // Only the first four rare codes fit this row, while the account window shows up to eight.
        for (int i = 0; i < d.Raros.Count && i < 4; i++)
        {
            var c = d.Raros[i];
            Etiqueta(raiz, molde, p, new Vector3(-1.85f + i * 1.75f, -0.62f, -1.5f), new Vector2(1.6f, 0.3f), c.Key + (c.Value > 1 ? " ×" + c.Value : ""),
                c.Key == "CRIMIM" ? new Color(0.49f, 0.23f, 0.93f) : Ouro, c.Key == "CRIMIM" ? Color.white : new Color(0.10f, 0.08f, 0f));
        }
        Texto(raiz, molde, p, new Vector3(0f, -1.12f, -2f), "Mortes " + Mil(d.Mortes) + " · Expulsões " + Mil(d.Expulsoes) + (d.Tag.Length > 0 ? " · " + d.Tag : ""), 1.4f, Cinza, TextAlignmentOptions.Center, new Vector2(7.6f, 0.3f), false);
        Texto(raiz, molde, p, new Vector3(0f, -1.6f, -2f), "Números das partidas no BELREREN BR com a conta ligada · mais em cricribr.com.br", 1.2f, Cinza, TextAlignmentOptions.Center, new Vector2(7.6f, 0.3f), false);
    }

    // O ranking de uma lista da aba Ranking.
    private static void PedirRanking(string aba, bool forcar)
    {
        Ranking? antes;
        // The version moves on every call, even when no request is sent, so picking a sub-tab
        // redraws the highlight from cache right away.
        _versaoDoRanking++;
        if (_pedindoRanking) return;
        // Each list is cached for 60 seconds unless forced.
        if (!forcar && _rankings.TryGetValue(aba, out var antigo) && Time.unscaledTime - antigo.Em < 60f) return;
        // The cached entry, if any, supplies the ETag and is the object a 304 refreshes.
        _rankings.TryGetValue(aba, out antes);  // reenvia o ETag
        _pedindoRanking = SalaApi.LerRota("ranking/" + aba, antes?.Etag, l =>
        {
            _pedindoRanking = false;
            _codigoDoRanking[aba] = l.Codigo;
            // Igual à conta: 304 confirma o que está guardado; sem corpo (erro) apaga a lista antiga.
            if (l.Corpo != null) { using (l.Corpo) _rankings[aba] = LerRanking(l.Corpo.RootElement, l.Etag); }
            else if (l.Codigo == 304 && antes != null) antes.Em = Time.unscaledTime;
            else if (l.Codigo != 304) _rankings.Remove(aba);
            _versaoDoRanking++;
        });
        // Code 0 marks that the request could not start, so AbaRanking shows SalaApi.Aviso(0)
        // instead of loading.
        if (!_pedindoRanking) _codigoDoRanking[aba] = 0;
    }
    // Lê o quadro de um ranking: no máximo 20 linhas e, à parte, a linha de quem pediu.
    private static Ranking LerRanking(JsonElement r, string? etag)
    {
        // Em is stamped at parse time; PedirRanking measures the 60 second cache age from it.
        var ranking = new Ranking { Etag = etag, Em = Time.unscaledTime };
        if (r.TryGetProperty("itens", out var itens) && itens.ValueKind == JsonValueKind.Array)
            foreach (var i in itens.EnumerateArray())
            {
                if (ranking.Itens.Count >= 20) break;
                if (i.ValueKind == JsonValueKind.Object) ranking.Itens.Add(LerLinha(i));
            }
        if (r.TryGetProperty("voce", out var voce) && voce.ValueKind == JsonValueKind.Object)
            ranking.Voce = LerLinha(voce);
        return ranking;
    }
    /// <summary>
    /// Parses one ranking row. Position is at least 1, strings are capped, and both flags are true
    /// only for a JSON true.
    /// </summary>
    private static Linha LerLinha(JsonElement i) => new()
    {
        Pos = Math.Max(1, Inteiro(i, "pos") ?? 1),
        Nivel = Inteiro(i, "nivel") ?? 0,
        Nome = Texto(i, "nome", 20),
        Valor = Texto(i, "valor", 20),
        Extra = Texto(i, "extra", 40),
        Tag = Texto(i, "tag", 12),
        Criador = i.TryGetProperty("criador", out var cr) && cr.ValueKind == JsonValueKind.True,
        Voce = i.TryGetProperty("voce", out var vo) && vo.ValueKind == JsonValueKind.True,
    };

    /// <summary>
    /// Highlights the chosen sub-tab, matching the end of its object name
    /// ("BelreRenBr_Ranking_sempre" ends with "sempre"), then draws the cached list. With no cache,
    /// it shows loading while a request runs or before any code was recorded; otherwise
    /// SalaApi.Aviso of the last code.
    /// </summary>
    private void AbaRanking(Transform raiz, TextMeshPro molde, List<GameObject> p)
    {
        // A sub-aba escolhida fica dourada.
        foreach (var b in _subAbas)
        {
            if (b == null) continue;
            var t = b.GetComponentInChildren<TextMeshPro>();
            if (t != null) t.color = b.name.EndsWith(_abaDoRanking, StringComparison.Ordinal) ? Ouro : Color.white;
        }
        if (!SalaApi.TemChave) { Mensagem(raiz, molde, p, SemChave()); return; }
        if (!_rankings.TryGetValue(_abaDoRanking, out var ranking))
        {
            var temCodigo = _codigoDoRanking.TryGetValue(_abaDoRanking, out var ultimo);
            Mensagem(raiz, molde, p, _pedindoRanking || !temCodigo ? "Carregando o ranking…" : SalaApi.Aviso(ultimo));
            return;
        }
        if (ranking.Itens.Count == 0) { Mensagem(raiz, molde, p, "Ninguém no ranking ainda."); return; }
        // Duas colunas de dez.
        for (int i = 0; i < ranking.Itens.Count; i++)
            LinhaDoRanking(raiz, molde, p, new Vector3(i < 10 ? -2.15f : 2.15f, 1.48f - i % 10 * 0.29f, -1.2f), ranking.Itens[i]);
        // The player's own row is added only when its position is past the listed rows; when it is
        // inside them, the row in the list already carries the Voce highlight.
        if (ranking.Voce != null && ranking.Voce.Pos > ranking.Itens.Count)
            LinhaDoRanking(raiz, molde, p, new Vector3(0, -1.62f, -1.2f), ranking.Voce, 8.2f);  // o seu lugar, abaixo das duas colunas
        else if (ranking.Voce == null)
            Texto(raiz, molde, p, new Vector3(0, -1.62f, -2f), _abaDoRanking == "raros" ? "Você ainda não está no ranking dos raros: crie salas no BELREREN BR." : "Você não está neste ranking (nome desligado no site ou sem partidas que contam).", 1.3f, Cinza, TextAlignmentOptions.Center, new Vector2(7.6f, 0.3f), false);
    }

    /// <summary>
    /// Draws one ranking row: an odd or even background (green for the player), then position, name
    /// with creator mark and tag, extra text and value. Ranks 1 to 3 get gold, silver and bronze
    /// numbers. Columns are placed from the row's left and right edges, so the same layout works
    /// for the wide own-row.
    /// </summary>
    private static void LinhaDoRanking(Transform raiz, TextMeshPro molde, List<GameObject> p, Vector3 pos, Linha l, float largura = 4.1f)
    {
        var fundo = l.Pos % 2 == 1 ? CartaoForte : Cartao;
        if (l.Voce) fundo = new Color(0.30f, 0.82f, 0.45f, 0.22f);
        Caixa(raiz, p, pos, new Vector2(largura, 0.26f), fundo);
        var inicio = pos.x - largura / 2f;
        var cor = l.Pos == 1 ? Ouro : l.Pos == 2 ? Prata : l.Pos == 3 ? new Color(0.80f, 0.50f, 0.25f) : Cinza;
        var meio = pos.x + largura / 2f;
        Texto(raiz, molde, p, new Vector3(inicio + 0.28f, pos.y, -2f), l.Pos + "º", 1.5f, cor, TextAlignmentOptions.Center, new Vector2(0.45f, 0.25f), true);
        Texto(raiz, molde, p, new Vector3(inicio + 0.55f + 0.78f, pos.y, -2f), l.Nome + (l.Criador ? " [CC]" : "") + (l.Tag.Length > 0 ? " · " + l.Tag : ""), 1.35f, l.Criador ? new Color(1f, 0.45f, 0.45f) : Color.white, TextAlignmentOptions.Left, new Vector2(1.55f, 0.25f), true);
        Texto(raiz, molde, p, new Vector3(meio - 1.02f - 0.57f, pos.y, -2f), l.Extra, 1.0f, Cinza, TextAlignmentOptions.Right, new Vector2(1.14f, 0.25f), false);
        Texto(raiz, molde, p, new Vector3(meio - 0.10f - 0.43f, pos.y, -2f), l.Valor.Replace(" pts", " pts"), 1.35f, Verde, TextAlignmentOptions.Right, new Vector2(0.86f, 0.25f), true);
    }

    /// <summary>
    /// Centres the cards 2.05 apart around x 0. Four cards give x0 = -3.075 and centres at -3.075,
    /// -1.025, 1.025 and 3.075.
    /// </summary>
    private static void Grandes(Transform raiz, TextMeshPro molde, List<GameObject> p, float y, params (string valor, string nome, Color cor)[] itens)
    {
        var x0 = -(itens.Length - 1) * 2.05f / 2f;
        for (int i = 0; i < itens.Length; i++)
            Cartaozinho(raiz, molde, p, new Vector3(x0 + i * 2.05f, y, -1.5f), new Vector2(1.95f, 0.82f), itens[i].valor, itens[i].nome, itens[i].cor);
    }
    private static void Cartaozinho(Transform raiz, TextMeshPro molde, List<GameObject> p, Vector3 pos, Vector2 tam, string valor, string nome, Color cor)
    {
        Caixa(raiz, p, pos, tam, CartaoForte);
        // A thin coloured stripe sits just inside the top edge of the card and slightly in front
        // of it.
        Caixa(raiz, p, new Vector3(pos.x, pos.y + tam.y / 2f - 0.035f, pos.z - 0.05f), new Vector2(tam.x - 0.20f, 0.05f), cor);  // a listra de cima
        Texto(raiz, molde, p, new Vector3(pos.x, pos.y + 0.08f, -2f), valor, 3.4f, cor, TextAlignmentOptions.Center, new Vector2(tam.x - 0.1f, 0.42f), true);
        Texto(raiz, molde, p, new Vector3(pos.x, pos.y - 0.25f, -2f), nome, 1.25f, Cinza, TextAlignmentOptions.Center, new Vector2(tam.x - 0.1f, 0.24f), false);
    }
    /// <summary>
    /// Draws a titled panel whose height follows the row count, capped at max rows. For example, 8
    /// rows give 0.42 + 8 × 0.235 + 0.12 = 2.42, and the panel is centred so its top stays about
    /// 0.21 above the title.
    /// </summary>
    private static void Coluna(Transform raiz, TextMeshPro molde, List<GameObject> p, float x, string titulo, Color cor, (string, string)[] linhas, float largura = 2.7f, int max = 9, float topo = 0.85f)
    {
        // linhas alternadas: o olho segue de uma para a outra.
        int n = Math.Min(linhas.Length, max);
        float altura = 0.42f + n * 0.235f + 0.12f;      // o painel cresce junto com o número de linhas
        Painel(raiz, p, new Vector3(x, topo - altura / 2f + 0.21f, -1f), new Vector2(largura, altura));
        Texto(raiz, molde, p, new Vector3(x, topo, -2f), titulo, 1.7f, cor, TextAlignmentOptions.Center, new Vector2(largura - 0.2f, 0.3f), true);
        for (int i = 0; i < n; i++)
        {
            var y = topo - 0.36f - i * 0.235f;
            if (i % 2 == 0) Caixa(raiz, p, new Vector3(x, y, -1.2f), new Vector2(largura - 0.16f, 0.215f), new Color(1, 1, 1, 0.04f));
            Texto(raiz, molde, p, new Vector3(x - 0.04f, y, -2f), linhas[i].Item1, 1.3f, Cinza, TextAlignmentOptions.Left, new Vector2(largura - 0.3f, 0.235f), false);
            Texto(raiz, molde, p, new Vector3(x + 0.04f, y, -2f), linhas[i].Item2, 1.4f, Color.white, TextAlignmentOptions.Right, new Vector2(largura - 0.3f, 0.235f), true);
        }
    }

    /// <summary>
    /// Fills the bar by progress inside the current level: xp 1500 with level start 1000 and next
    /// level 2000 gives 0.5. The fill is left-aligned by centring it at left edge + half its width
    /// and is at least 0.14 wide. Below 1% it is not drawn, and a zero or reversed range counts as
    /// 0.
    /// </summary>
    private static void BarraDeNivel(Transform raiz, TextMeshPro molde, List<GameObject> p, Vector3 pos, float largura, int nivel, int xp, int doNivel, int doProximo)
    {
        float frac = doProximo > doNivel ? Mathf.Clamp01((xp - doNivel) / (float)(doProximo - doNivel)) : 0f;
        Texto(raiz, molde, p, new Vector3(pos.x, pos.y + 0.2f, -2f), "Nível " + nivel + " · " + Mil(xp) + " XP", 1.6f, Color.white, TextAlignmentOptions.Center, new Vector2(largura, 0.3f), true);
        Caixa(raiz, p, new Vector3(pos.x, pos.y - 0.08f, pos.z), new Vector2(largura, 0.14f), new Color(1, 1, 1, 0.12f));
        if (frac > 0.01f) Caixa(raiz, p, new Vector3(pos.x - largura / 2f + largura * frac / 2f, pos.y - 0.08f, pos.z - 0.05f), new Vector2(Mathf.Max(0.14f, largura * frac), 0.14f), Verde);
    }

    private static void Painel(Transform raiz, List<GameObject> p, Vector3 pos, Vector2 tam)
        => Caixa(raiz, p, pos, tam, Cartao);

    private static void Etiqueta(Transform raiz, TextMeshPro molde, List<GameObject> p, Vector3 pos, Vector2 tam, string texto, Color fundo, Color letra)
    {
        Caixa(raiz, p, pos, tam, fundo);
        Texto(raiz, molde, p, new Vector3(pos.x, pos.y, -2f), texto, 1.4f, letra, TextAlignmentOptions.Center, new Vector2(tam.x - 0.1f, tam.y), true);
    }

    /// <summary>
    /// Centred grey text in a large box, used for loading, error and empty states.
    /// </summary>
    private static void Mensagem(Transform raiz, TextMeshPro molde, List<GameObject> p, string texto)
        => Texto(raiz, molde, p, new Vector3(0f, 0.2f, -2f), texto, 1.9f, Cinza, TextAlignmentOptions.Center, new Vector2(6.5f, 1.4f), false);

    // caixa colorida: a pílula esticada em 9-slice
    private static void Caixa(Transform raiz, List<GameObject> p, Vector3 pos, Vector2 tam, Color cor)
    {
        // A plain object with a sliced sprite from ProcurarBelrerenBr.Pilula; the parent's layer
        // is copied so the same camera draws it.
        var g = new GameObject("BelreRenBr_Caixa");
        g.layer = raiz.gameObject.layer;
        g.transform.SetParent(raiz, false);
        g.transform.localPosition = pos;
        var sr = g.AddComponent<SpriteRenderer>();
        sr.sprite = ProcurarBelrerenBr.Pilula();
        sr.drawMode = SpriteDrawMode.Sliced;
        sr.size = tam;
        sr.color = cor;
        p.Add(g);
    }

    /// <summary>
    /// Clones the mold text under raiz and styles it. The game's translator is removed, our font is
    /// applied, and auto-sizing keeps the text between half and full size. Boxes up to 0.45 high
    /// stay single-line. The piece is added to p, so the next Limpar removes it.
    /// </summary>
    private static TextMeshPro Texto(Transform raiz, TextMeshPro molde, List<GameObject> p, Vector3 pos, string texto, float tam, Color cor, TextAlignmentOptions alin, Vector2 caixa, bool forte)
    {
        var g = Object.Instantiate(molde.gameObject, raiz);
        g.name = "BelreRenBr_Texto";
        foreach (var t in g.GetComponentsInChildren<TextTranslatorTMP>(true)) Object.Destroy(t); // senão o tradutor do jogo troca o texto
        g.transform.localPosition = pos;
        g.transform.localScale = Vector3.one;
        var rotulo = g.GetComponent<TextMeshPro>();
        var fonte = Fonte(molde);
        if (fonte != null && rotulo.font != fonte) { rotulo.font = fonte; rotulo.fontSharedMaterial = fonte.material; }
        rotulo.text = texto;
        rotulo.fontSize = tam;
        rotulo.enableAutoSizing = true;  // encolhe se for maior que a caixa
        rotulo.fontSizeMax = tam;        // mas nunca passa do tamanho pedido
        rotulo.fontSizeMin = tam * 0.5f;
        rotulo.color = cor;
        rotulo.alignment = alin;
        rotulo.fontStyle = forte ? FontStyles.Bold : FontStyles.Normal;
        rotulo.enableWordWrapping = caixa.y > 0.45f;   // texto em caixa baixa é uma linha só
        rotulo.rectTransform.sizeDelta = caixa;
        p.Add(g);
        return rotulo;
    }

    /// <summary>
    /// Destroy takes effect at the end of the frame, while the list is cleared at once so the new
    /// draw can start filling it.
    /// </summary>
    private static void Limpar(List<GameObject> p)
    {
        foreach (var g in p) if (g != null) Object.Destroy(g);
        p.Clear();
    }

    /// <summary>
    /// pt-BR grouping: 12345 becomes "12.345".
    /// </summary>
    private static string Mil(long n) => n.ToString("#,0", CultureInfo.GetCultureInfo("pt-BR"));
    /// <summary>
    /// 3 becomes "3º"; null (not ranked) becomes "—".
    /// </summary>
    private static string Posicao(int? p) => p == null ? "—" : p + "º";
    /// <summary>
    /// ["A", "B", "C"] becomes "A, B ou C"; one item stays as it is, and an empty list gives "".
    /// </summary>
    private static string Lista(List<string> itens)
        => itens.Count > 1 ? string.Join(", ", itens.GetRange(0, itens.Count - 1)) + " ou " + itens[^1] : string.Concat(itens);
    private static int _ultimoCodigo = -1;   // 0 sem tentativa, >0 resposta HTTP
    private static float _pedidoEm = -999f;
    /// <summary>
    /// Lazy groups with Singleline let each pair span line breaks without swallowing the next pair.
    /// </summary>
    static readonly Regex Par = new("<align=left>(.*?)<line-height=0>\\s*<align=right>(.*?)<line-height=1em>", RegexOptions.Singleline);
    static readonly Regex Etiquetas = new("<[^>]*>");
    static readonly Regex FuncaoGanha = new("^A Função (.+) ganha$");

    // a lista de ranking mostrada
    private static string _abaDoRanking = "sempre";

    /// <summary>
    /// Cached lists by name and the last HTTP code per name; a code of 0 means the request could
    /// not start.
    /// </summary>
    private static readonly Dictionary<string, Ranking> _rankings = new();
    private static readonly Dictionary<string, int> _codigoDoRanking = new();

    // ---------------------------------------------------------------- Avisos

    private static void PedirAvisos(bool forcar)
    {
        if (_pedindoAvisos) return;
        if (!forcar && Time.unscaledTime - _avisosEm < 90f) return;
        _avisosEm = Time.unscaledTime;
        _pedindoAvisos = SalaApi.LerRota("avisos", _avisos == null ? null : _etagDosAvisos, l =>
        {
            _pedindoAvisos = false;
            _codigoDosAvisos = l.Codigo;
            // 304: o que está em tela continua valendo, mesmo padrão da conta
            if (l.Corpo != null) { using (l.Corpo) _avisos = LerAvisos(l.Corpo.RootElement); _etagDosAvisos = l.Etag; ConferirPrimeiraVez(); }
            else if (l.Codigo != 304) _avisos = null;
            _versaoDosAvisos++;
        });
        if (!_pedindoAvisos) { _codigoDosAvisos = 0; _versaoDosAvisos++; }
    }
    /// <summary>
    /// Parses notices: up to 20 items and up to 10 types, each stopping at the first non-object
    /// entry. A missing or non-integer "n" becomes 0, and types without a name are skipped. The
    /// support counters are clamped at zero and feed the Support tab label.
    /// </summary>
    private static Avisos LerAvisos(JsonElement r)
    {
        var a = new Avisos { Gravando = r.TryGetProperty("gravando", out var gr) && gr.ValueKind == JsonValueKind.True };
        if (r.TryGetProperty("avisos", out var lista) && lista.ValueKind == JsonValueKind.Array)
            foreach (var i in lista.EnumerateArray())
            {
                if (a.Itens.Count >= 20) break;
                if (i.ValueKind != JsonValueKind.Object) break;
                a.Itens.Add(new Aviso
                {
                    N = i.TryGetProperty("n", out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt64(out var numero) ? numero : 0,
                    Tipo = Texto(i, "tipo", 16),
                    Rotulo = Texto(i, "rotulo", 50),
                    Texto = Texto(i, "texto", 240),
                    Hora = Texto(i, "hora", 16),
                    Onde = Texto(i, "onde", 70),
                    Particular = i.TryGetProperty("particular", out var pa) && pa.ValueKind == JsonValueKind.True,
                });
            }
        if (r.TryGetProperty("tipos", out var tipos) && tipos.ValueKind == JsonValueKind.Array)
            foreach (var i in tipos.EnumerateArray())
            {
                if (a.Tipos.Count >= 10) break;
                if (i.ValueKind != JsonValueKind.Object) break;
                var nome = Texto(i, "nome", 16);
                if (nome.Length > 0) a.Tipos.Add(new TipoDeAviso
                {
                    Nome = nome,
                    Rotulo = Texto(i, "rotulo", 50),
                    Ligado = i.TryGetProperty("ligado", out var li) && li.ValueKind == JsonValueKind.True,
                    Sempre = i.TryGetProperty("sempre", out var se) && se.ValueKind == JsonValueKind.True,
                });
            }
        if (r.TryGetProperty("suporte", out var su) && su.ValueKind == JsonValueKind.Object)
        {
            a.Respondidos = Math.Max(0, Inteiro(su, "respondidos") ?? 0);
            a.Abertos = Math.Max(0, Inteiro(su, "abertos") ?? 0);
        }
        return a;
    }
    // Até que número de aviso esta pessoa já viu, guardado num arquivo próprio.
    private static string ArquivoDosVistos => Path.Combine(Application.persistentDataPath, "BelreRen BR", "avisos-vistos.txt");
    /// <summary>
    /// Reads the seen mark once per session: long.MinValue means not loaded yet. A missing file, or
    /// one that cannot be read or parsed, gives -1.
    /// </summary>
    private static long AvisoVisto
    {
        get
        {
            if (_avisoVisto != long.MinValue) return _avisoVisto;
            try { _avisoVisto = File.Exists(ArquivoDosVistos) ? long.Parse(File.ReadAllText(ArquivoDosVistos).Trim(), CultureInfo.InvariantCulture) : -1; }
            catch { _avisoVisto = -1; }
            return _avisoVisto;
        }
    }
    /// <summary>
    /// The mark only moves forward. Memory is updated before the write, so a failed write still
    /// counts for this session.
    /// </summary>
    private static void GuardarVisto(long n)
    {
        if (n <= AvisoVisto) return;
        _avisoVisto = n;
        try { Directory.CreateDirectory(Path.GetDirectoryName(ArquivoDosVistos)!); File.WriteAllText(ArquivoDosVistos, n.ToString(CultureInfo.InvariantCulture)); }
        catch { }
    }
    // Na primeira vez o que já estava guardado no servidor não conta como novidade.
    private static void ConferirPrimeiraVez()
    {
        // Runs only while nothing is stored (-1). It stores the highest N now on the server, or 0
        // for an empty list. For example, first notices 5, 7 and 9 store 9, so the badge starts at
        // zero.
        if (AvisoVisto >= 0 || _avisos == null) return;
        GuardarVisto(_avisos.Itens.Count == 0 ? 0 : _avisos.Itens.Max(x => x.N));
    }
    /// <summary>
    /// Counts items with N above the mark; while the mark is -1 the count stays 0. For example,
    /// with mark 9 and items 8, 10 and 11, the count is 2.
    /// </summary>
    private static int NovosAvisos => _avisos != null && AvisoVisto >= 0 ? _avisos.Itens.Count(x => x.N > AvisoVisto) : 0;
    /// <summary>
    /// Flips a type at once and bumps the version so the button changes before the reply. Types
    /// marked Sempre cannot change. A reply with a body replaces all notices and drops the ETag, so
    /// the next GET gets a full copy. A failed reply flips the button back and stores the error. If
    /// the POST cannot start, the flip is undone right away.
    /// </summary>
    private static void MudarTipo(string nome, bool ligar)
    {
        if (_mudandoTipo || _avisos == null) return;
        var tipo = _avisos.Tipos.Find(x => x.Nome == nome);
        if (tipo == null || tipo.Sempre) return;
        _problemaDosAvisos = null;
        tipo.Ligado = ligar;
        _versaoDosAvisos++;
        _mudandoTipo = true;
        if (!SalaApi.MandarRota("avisos/tipo", () => JsonSerializer.Serialize(new Dictionary<string, object?> { ["tipo"] = nome, ["ligado"] = ligar }), l =>
        {
            _mudandoTipo = false;
            if (l.Corpo != null) { using (l.Corpo) _avisos = LerAvisos(l.Corpo.RootElement); _etagDosAvisos = null; }
            else
            {   // não deu: volta o botão como estava
                var t = _avisos?.Tipos.Find(x => x.Nome == nome);
                if (t != null) t.Ligado = !ligar;
                _problemaDosAvisos = l.Problema ?? SalaApi.Aviso(l.Codigo);
            }
            _versaoDosAvisos++;
        }))
        { _mudandoTipo = false; tipo.Ligado = !ligar; _problemaDosAvisos = SalaApi.Aviso(SalaApi.TemChave ? 429 : 0); _versaoDosAvisos++; }
    }
    /// <summary>
    /// Accent colour per notice type; unknown types are grey.
    /// </summary>
    private static Color CorDoTipo(string tipo) => tipo switch
    {
        "suporte" => Azul,
        "denuncia" => Laranja,
        "punicao" => Vermelho,
        "rank" or "codigo" => Ouro,
        "boost" or "amigo" => Verde,
        "recorde" => Ciano,
        "live" => Vermelho,
        _ => Cinza,
    };
    /// <summary>
    /// Uppercases the first letter with pt-BR rules; null and empty strings are returned as they
    /// are.
    /// </summary>
    private static string Primeira(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], CultureInfo.GetCultureInfo("pt-BR")) + s.Substring(1);

    /// <summary>
    /// Draws the notices list on the left and the chat-toggle panel on the right. Every draw stores
    /// the highest N shown as seen, so the badge and the tab count clear on the next pass. Items
    /// come four per page.
    /// </summary>
    private void DesenharAvisos(Transform raiz)
    {
        var p = _pecasDaJanela;
        UsarCaixas(false, false, false);
        if (!SalaApi.TemChave) { Mensagem(raiz, _moldeDoTexto!, p, SemChave()); return; }
        var a = _avisos;
        if (a == null) { Mensagem(raiz, _moldeDoTexto!, p, _pedindoAvisos || _codigoDosAvisos < 0 ? "Carregando seus avisos…" : SalaApi.Aviso(_codigoDosAvisos)); return; }
        // Only a non-empty list moves the mark; GuardarVisto ignores lower values.
        if (a.Itens.Count > 0) GuardarVisto(a.Itens.Max(x => x.N));
        // esquerda: as notificações
        Painel(raiz, p, new Vector3(-1.75f, 0.03f, -1f), new Vector2(4.9f, 3.85f));
        Texto(raiz, _moldeDoTexto!, p, new Vector3(-1.75f, 1.75f, -2f), "Notificações dos últimos 7 dias", 1.8f, Color.white, TextAlignmentOptions.Center, new Vector2(4.6f, 0.32f), true);
        // Private items are hidden only in recording mode, while not revealed, and when at least
        // one item is private.
        bool esconder = a.Gravando && !_mostrarParticular && a.Itens.Exists(x => x.Particular);
        var y = 1.22f;
        if (esconder)
        {   // modo gravação: o particular só aparece depois de um toque
            Texto(raiz, _moldeDoTexto!, p, new Vector3(-2.45f, 1.42f, -2f), "Modo gravação: o particular fica escondido.", 1.2f, Cinza, TextAlignmentOptions.Left, new Vector2(3.2f, 0.26f), false);
            BotaoNaJanela(raiz, p, "Mostrar", new Vector3(-0.05f, 1.42f, -2f), new Vector2(1.1f, 0.28f), CartaoForte, Ouro, () => { _mostrarParticular = true; Redesenhar(); }, 1.2f);
            // The list starts lower to leave room for the recording line.
            y = 1f;
        }
        if (a.Itens.Count == 0)
            Paragrafo(raiz, p, new Vector3(-1.75f, 0.3f, -2f), "Nenhuma notificação nos últimos 7 dias.\nQuando a equipe responder o seu suporte, decidir uma denúncia sua ou um amigo aceitar o seu pedido, aparece aqui.", 1.4f, Cinza, TextAlignmentOptions.Center, new Vector2(4.3f, 1.4f));
        else
        {
            const int porPagina = 4;
            // Rounds the page count up: 9 items give 3 pages. The clamp brings the page back in
            // range after the list shrinks.
            int paginas = (a.Itens.Count + porPagina - 1) / porPagina;
            _paginaDosAvisos = Mathf.Clamp(_paginaDosAvisos, 0, paginas - 1);
            for (int i = 0; i < porPagina; i++)
            {
                int j = _paginaDosAvisos * porPagina + i;
                if (j >= a.Itens.Count) break;  // a última página pode ter menos que quatro
                LinhaDoAviso(raiz, p, new Vector3(-1.75f, y - i * 0.68f, -1.2f), a.Itens[j], esconder);
            }
            // The callback gets -1 or +1 from Paginas.
            if (paginas > 1) Paginas(raiz, p, -1.75f, -1.6f, _paginaDosAvisos, paginas, d => { _paginaDosAvisos += d; Redesenhar(); }, "Mais novas", "Mais antigas");
        }
        // direita: quais avisos chegam no chat do jogo
        Painel(raiz, p, new Vector3(2.55f, 0.03f, -1f), new Vector2(3.3f, 3.85f));
        Texto(raiz, _moldeDoTexto!, p, new Vector3(2.55f, 1.75f, -2f), "Chegam no chat do jogo", 1.7f, Ouro, TextAlignmentOptions.Center, new Vector2(3.1f, 0.32f), true);
        if (a.Tipos.Count == 0) Paragrafo(raiz, p, new Vector3(2.55f, 0.6f, -2f), "As notificações no chat estão desligadas no servidor agora.", 1.3f, Cinza, TextAlignmentOptions.Center, new Vector2(3.0f, 0.8f));
        // Up to eight toggle rows fit the panel, 0.38 apart.
        for (int i = 0; i < a.Tipos.Count && i < 8; i++)
        {
            var tipo = a.Tipos[i];
            var linhaY = 1.36f - i * 0.38f;
            Texto(raiz, _moldeDoTexto!, p, new Vector3(1.95f, linhaY, -2f), Primeira(tipo.Rotulo), 1.2f, Color.white, TextAlignmentOptions.Left, new Vector2(1.95f, 0.34f), false);
            string rotulo = tipo.Sempre ? "SEMPRE" : tipo.Ligado ? "LIGADO" : "DESLIGADO";
            Color fundo = tipo.Sempre ? CartaoForte : tipo.Ligado ? Verde : Apagado;
            // Name and target state are captured per row, so each button sends its own type with
            // the opposite of its current state.
            string nome = tipo.Nome; bool ligar = !tipo.Ligado;
            // Sempre types get no action, so they draw without a click area.
            BotaoNaJanela(raiz, p, rotulo, new Vector3(3.6f, linhaY, -2f), new Vector2(1.05f, 0.28f), fundo, tipo.Ligado && !tipo.Sempre ? LetraEscura : tipo.Sempre ? Cinza : Color.white, tipo.Sempre ? null : () => MudarTipo(nome, ligar), 1.1f);
        }
        var nota = _problemaDosAvisos ?? "Toque para ligar ou desligar.";
        Paragrafo(raiz, p, new Vector3(2.55f, -1.62f, -2f), nota, 1.1f, _problemaDosAvisos != null ? new Color(1f, 0.45f, 0.45f) : Cinza, TextAlignmentOptions.Center, new Vector2(3.1f, 0.46f));
    }
    /// <summary>
    /// Draws one notice card 4.7 wide with a type-coloured strip on its left edge. Title and time
    /// share the top line, the text or private placeholder is in the middle, and the place line is
    /// at the bottom.
    /// </summary>
    private void LinhaDoAviso(Transform raiz, List<GameObject> p, Vector3 pos, Aviso a, bool esconder)
    {
        var cor = CorDoTipo(a.Tipo);
        Caixa(raiz, p, pos, new Vector2(4.7f, 0.62f), CartaoForte);
        Caixa(raiz, p, new Vector3(pos.x - 2.35f + 0.05f, pos.y, pos.z - 0.05f), new Vector2(0.07f, 0.52f), cor);
        float x = pos.x - 2.35f + 0.15f;
        Texto(raiz, _moldeDoTexto!, p, new Vector3(x + 1.6f, pos.y + 0.19f, -2f), Primeira(a.Rotulo), 1.2f, cor, TextAlignmentOptions.Left, new Vector2(3.2f, 0.22f), true);
        Texto(raiz, _moldeDoTexto!, p, new Vector3(pos.x + 2.35f - 0.65f, pos.y + 0.19f, -2f), a.Hora, 1.1f, Cinza, TextAlignmentOptions.Right, new Vector2(1.1f, 0.22f), false);
        bool escondido = esconder && a.Particular;
        Paragrafo(raiz, p, new Vector3(pos.x + 0.05f, pos.y - 0.03f, -2f), escondido ? "Particular: toque em Mostrar para ler." : a.Texto, 1.2f, escondido ? Cinza : Color.white, TextAlignmentOptions.Left, new Vector2(4.4f, 0.26f));
        Texto(raiz, _moldeDoTexto!, p, new Vector3(pos.x + 0.05f, pos.y - 0.23f, -2f), a.Onde, 0.95f, Cinza, TextAlignmentOptions.Left, new Vector2(4.4f, 0.16f), false);
    }
    /// <summary>
    /// Shows the back button only after the first page and the forward button only before the last;
    /// the label is one-based, for example "2 de 3".
    /// </summary>
    private void Paginas(Transform raiz, List<GameObject> p, float x, float y, int pagina, int paginas, System.Action<int> mudar, string antes, string depois)
    {
        if (pagina > 0) BotaoNaJanela(raiz, p, antes, new Vector3(x - 1.55f, y, -2f), new Vector2(1.3f, 0.28f), CartaoForte, Color.white, () => mudar(-1), 1.1f);
        Texto(raiz, _moldeDoTexto!, p, new Vector3(x, y, -2f), (pagina + 1) + " de " + paginas, 1.1f, Cinza, TextAlignmentOptions.Center, new Vector2(1.2f, 0.26f), false);
        if (pagina < paginas - 1) BotaoNaJanela(raiz, p, depois, new Vector3(x + 1.55f, y, -2f), new Vector2(1.3f, 0.28f), CartaoForte, Color.white, () => mudar(1), 1.1f);
    }

    // Bolinha vermelha com o número de avisos novos no canto do botão da conta,
    // escondida quando não há nada novo.
    private void AtualizarBolinha()
    {
        // The badge lives on the account button, so there is nothing to do until the button
        // exists.
        if (_botao == null) return;
        int novos = NovosAvisos;
        // Work is skipped when the count is unchanged and the badge exists.
        if (novos == _bolinhaDesenhada && _bolinha != null) return;
        _bolinhaDesenhada = novos;
        if (_bolinha == null)
        {
            var texto = _botao.GetComponentInChildren<TextMeshPro>(true);
            var area = _botao.GetComponent<BoxCollider2D>();
            if (texto == null) return;
            // The badge goes to the button's top-right corner, taken from its collider's half
            // size, with fixed fallbacks when there is no collider.
            float meio = area != null ? area.size.x / 2f : 1.6f;
            float meioY = area != null ? area.size.y / 2f : 0.30f;
            _bolinha = new GameObject("BelreRenBr_Bolinha");
            _bolinha.layer = _botao.layer;
            _bolinha.transform.SetParent(_botao.transform, false);
            _bolinha.transform.localPosition = new Vector3(meio - 0.06f, meioY - 0.04f, -1f); // no canto de cima à direita
            int ordem = 0;
            // The highest sorting order among the button's renderers; the badge draws 5 above it
            // and its number 6 above.
            foreach (var r in _botao.GetComponentsInChildren<Renderer>(true)) ordem = Math.Max(ordem, r.sortingOrder);
            var fundo = _bolinha.AddComponent<SpriteRenderer>();
            fundo.sprite = ProcurarBelrerenBr.Pilula();
            fundo.drawMode = SpriteDrawMode.Sliced;
            fundo.size = new Vector2(0.34f, 0.34f);
            fundo.color = Vermelho;
            fundo.sortingOrder = ordem + 5;          // na frente de tudo o que o botão desenha
            // o número é uma cópia do texto do próprio botão, para manter a mesma fonte
            var numero = Object.Instantiate(texto.gameObject, _bolinha.transform);
            numero.name = "Numero";
            // Every component except the TextMeshPro itself is removed, and so are all children,
            // leaving a bare text that uses the button's font.
            foreach (var c in numero.GetComponents<MonoBehaviour>())
                if (c != null && c.TryCast<TextMeshPro>() == null) Object.DestroyImmediate(c);  // tira o tradutor e o resto que o molde carrega
            for (int i = numero.transform.childCount - 1; i >= 0; i--) Object.DestroyImmediate(numero.transform.GetChild(i).gameObject);
            numero.transform.localPosition = new Vector3(0f, 0f, -0.1f);
            numero.transform.localScale = Vector3.one;
            _numeroDaBolinha = numero.GetComponent<TextMeshPro>();
            _numeroDaBolinha.enableAutoSizing = false;
            _numeroDaBolinha.fontSize = 2.2f;
            _numeroDaBolinha.alignment = TextAlignmentOptions.Center;
            _numeroDaBolinha.margin = Vector4.zero;
            _numeroDaBolinha.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _numeroDaBolinha.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            _numeroDaBolinha.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _numeroDaBolinha.rectTransform.sizeDelta = new Vector2(0.34f, 0.34f);
            numero.transform.localPosition = new Vector3(0f, 0f, -0.1f);
            _numeroDaBolinha.color = Color.white;
            _numeroDaBolinha.fontStyle = FontStyles.Bold;
            var r2 = numero.GetComponent<MeshRenderer>();
            if (r2 != null) r2.sortingOrder = ordem + 6;
        }
        _bolinha.SetActive(novos > 0);
        // Counts above nine show as "9+" to fit the badge.
        if (_numeroDaBolinha != null) _numeroDaBolinha.text = novos > 9 ? "9+" : novos.ToString(CultureInfo.InvariantCulture);
    }

    // ---------------------------------------------------------------- Suporte

    private static void PedirSuporte(bool forcar)
    {
        if (_pedindoSuporte) return;
        if (!forcar && Time.unscaledTime - _suporteEm < 30f) return;
        _suporteEm = Time.unscaledTime;
        _pedindoSuporte = SalaApi.LerRota("suporte", _suporte == null ? null : _etagDoSuporte, l =>  // o 304 mantém o que está em tela
        {
            _pedindoSuporte = false;
            _codigoDoSuporte = l.Codigo;
            if (l.Corpo != null) { using (l.Corpo) _suporte = LerSuporte(l.Corpo.RootElement); _etagDoSuporte = l.Etag; }
            else if (l.Codigo != 304) _suporte = null;
            _versaoDoSuporte++;
        });
        if (!_pedindoSuporte) { _codigoDoSuporte = 0; _versaoDoSuporte++; }
    }
    /// <summary>
    /// Loads one request's conversation; there is no time throttle, only the in-flight flag and the
    /// id check. The ETag is reused only when the cached conversation has the same id. Updates
    /// count on the support version.
    /// </summary>
    private static void PedirConversa(string id)
    {
        if (_pedindoConversa || id == null || !IdDoPedido.IsMatch(id)) return;
        var antiga = _conversa != null && _conversa.Id == id ? _etagDaConversa : null;
        _pedindoConversa = SalaApi.LerRota("suporte/" + id, antiga, l =>
        {
            _pedindoConversa = false;
            _codigoDaConversa = l.Codigo;
            if (l.Corpo != null) { using (l.Corpo) _conversa = LerConversa(l.Corpo.RootElement); _etagDaConversa = l.Etag; }
            else if (l.Codigo != 304) _conversa = null;
            _versaoDoSuporte++;
        });
        if (!_pedindoConversa) { _codigoDaConversa = 0; _versaoDoSuporte++; }
    }
    /// <summary>
    /// Parses the support state. New requests are allowed unless "podeAbrir" is explicitly false.
    /// The open limit is at least 1 and defaults to 3. Up to 10 requests are read; ids are
    /// uppercased, and entries whose id fails the pattern are skipped, not stopping the read.
    /// Categories are capped at 8 and appealable items at 21.
    /// </summary>
    private static Suporte LerSuporte(JsonElement r)
    {
        var s = new Suporte
        {
            Gravando = r.TryGetProperty("gravando", out var gr) && gr.ValueKind == JsonValueKind.True,
            PodeAbrir = !r.TryGetProperty("podeAbrir", out var po) || po.ValueKind != JsonValueKind.False,
        };
        if (r.TryGetProperty("limites", out var li) && li.ValueKind == JsonValueKind.Object)
            s.MaxAbertos = Math.Max(1, Inteiro(li, "abertos") ?? 3);
        if (r.TryGetProperty("pedidos", out var pedidos) && pedidos.ValueKind == JsonValueKind.Array)
            foreach (var i in pedidos.EnumerateArray())
            {
                if (s.Pedidos.Count >= 10) break;
                if (i.ValueKind != JsonValueKind.Object) break;
                var id = Texto(i, "id", 8).ToUpperInvariant();
                if (!IdDoPedido.IsMatch(id)) continue;
                s.Pedidos.Add(new PedidoDoSuporte
                {
                    Id = id,
                    Assunto = Texto(i, "assunto", 80),
                    Categoria = Texto(i, "categoria", 16),
                    Rotulo = Texto(i, "rotulo", 60),
                    Estado = Texto(i, "estado", 12),
                    Hora = Texto(i, "hora", 16),
                    Mensagens = Math.Max(0, Inteiro(i, "mensagens") ?? 0),
                });
            }
        LerEscolhas(r, "categorias", s.Categorias, 8, 60);
        LerEscolhas(r, "contestaveis", s.Contestaveis, 21, 140);
        return s;
    }
    // Uma lista de escolhas (id e o texto dela), com limite de itens e de tamanho.
    private static void LerEscolhas(JsonElement r, string nome, List<Escolha> lista, int max, int tamanho)
    {
        if (!r.TryGetProperty(nome, out var itens) || itens.ValueKind != JsonValueKind.Array) return;
        foreach (var i in itens.EnumerateArray())
        {
            if (lista.Count >= max) break;
            if (i.ValueKind != JsonValueKind.Object) return;
            var id = Texto(i, "id", 60);
            if (id.Length > 0) lista.Add(new Escolha { Id = id, Rotulo = Texto(i, "rotulo", tamanho) });
        }
    }
    /// <summary>
    /// Parses a conversation with up to 30 messages. Message text goes through TextoPuro.ComLinhas
    /// with a 2000 limit instead of Texto, and a negative total is clamped to 0.
    /// </summary>
    private static Conversa LerConversa(JsonElement r)
    {
        var c = new Conversa
        {
            Id = Texto(r, "id", 8).ToUpperInvariant(),
            Assunto = Texto(r, "assunto", 80),
            Rotulo = Texto(r, "rotulo", 60),
            Estado = Texto(r, "estado", 12),
            Hora = Texto(r, "hora", 16),
            Contesta = Texto(r, "contesta", 140),
            Total = Math.Max(0, Inteiro(r, "total") ?? 0),
        };
        if (r.TryGetProperty("mensagens", out var ms) && ms.ValueKind == JsonValueKind.Array)
            foreach (var i in ms.EnumerateArray())
            {
                if (c.Mensagens.Count >= 30) break;
                if (i.ValueKind != JsonValueKind.Object) break;
                c.Mensagens.Add(new MensagemDoSuporte
                {
                    Equipe = i.TryGetProperty("equipe", out var ee) && ee.ValueKind == JsonValueKind.True,
                    Texto = i.TryGetProperty("texto", out var te) && te.ValueKind == JsonValueKind.String ? TextoPuro.ComLinhas(te.GetString(), 2000) : "",
                    Hora = Texto(i, "hora", 16),
                });
            }
        return c;
    }

    /// <summary>
    /// Known category ids get fixed short labels for the narrow buttons; any other id uses the
    /// first 14 characters of its label.
    /// </summary>
    private static string Curto(Escolha c) => c.Id switch
    {
        "punicao" => "Apelo",
        "criador" => "Ser criador",
        "problema" => "Problema",
        "denuncia" => "Denunciar",
        "conta" => "Minha conta",
        "outro" => "Outro",
        _ => c.Rotulo.Length <= 14 ? c.Rotulo : c.Rotulo[..14],
    };

    /// <summary>
    /// Checks, in order: key, loaded data, then recording mode, which hides the whole tab until the
    /// player reveals it. Only then does it draw the form, the conversation or the list.
    /// </summary>
    private void DesenharSuporte(Transform raiz)
    {
        var p = _pecasDaJanela;
        if (!SalaApi.TemChave) { UsarCaixas(false, false, false); Mensagem(raiz, _moldeDoTexto!, p, SemChave()); return; }
        var s = _suporte;
        if (s == null) { UsarCaixas(false, false, false); Mensagem(raiz, _moldeDoTexto!, p, _pedindoSuporte || _codigoDoSuporte < 0 ? "Carregando o seu suporte…" : SalaApi.Aviso(_codigoDoSuporte)); return; }
        if (s.Gravando && !_mostrarParticular)
        {
            UsarCaixas(false, false, false);
            Texto(raiz, _moldeDoTexto!, p, new Vector3(0f, 0.75f, -2f), "Modo gravação ligado", 2.6f, Ouro, TextAlignmentOptions.Center, new Vector2(6f, 0.45f), true);
            Paragrafo(raiz, p, new Vector3(0f, 0.15f, -2f), "O suporte é particular: fica escondido para não aparecer na live ou no vídeo.", 1.6f, Cinza, TextAlignmentOptions.Center, new Vector2(6.4f, 0.6f));
            BotaoNaJanela(raiz, p, "Mostrar mesmo assim", new Vector3(0f, -0.6f, -2f), new Vector2(2.6f, 0.42f), CartaoForte, Ouro, () => { _mostrarParticular = true; Redesenhar(); }, 1.5f);
            return;
        }
        if (_vista == "novo") { DesenharNovo(raiz, s); return; }
        if (_vista == "pedido") { DesenharConversa(raiz); return; }
        DesenharLista(raiz, s);
    }
    /// <summary>
    /// Lists the player's requests five per page, under a title and a new-request button. When new
    /// requests are blocked, the button still reacts, but only shows the limit as an error. With no
    /// requests it points to the FAQ tab.
    /// </summary>
    private void DesenharLista(Transform raiz, Suporte s)
    {
        var p = _pecasDaJanela;
        UsarCaixas(false, false, false);
        Texto(raiz, _moldeDoTexto!, p, new Vector3(-1.6f, 1.78f, -2f), "Seus pedidos de suporte", 2.1f, Color.white, TextAlignmentOptions.Left, new Vector2(5f, 0.36f), true);
        if (s.PodeAbrir) BotaoNaJanela(raiz, p, "Novo pedido", new Vector3(3.3f, 1.78f, -2f), new Vector2(1.7f, 0.38f), Verde, LetraEscura, AbrirNovo, 1.5f);
        else BotaoNaJanela(raiz, p, "Novo pedido", new Vector3(3.3f, 1.78f, -2f), new Vector2(1.7f, 0.38f), Apagado, Cinza, () => { _problema = "Você já tem " + s.MaxAbertos + " pedidos abertos. Espere a resposta ou feche um deles."; Redesenhar(); }, 1.5f);
        Recados(raiz, p, 1.4f, 0f, 7.8f);
        if (s.Pedidos.Count == 0)
        {
            Paragrafo(raiz, p, new Vector3(0f, 0.35f, -2f), "Nenhum pedido ainda.\nAntes de abrir, veja se a resposta já está em Dúvidas.", 1.6f, Cinza, TextAlignmentOptions.Center, new Vector2(6.4f, 0.9f));
            BotaoNaJanela(raiz, p, "Ver Dúvidas", new Vector3(0f, -0.6f, -2f), new Vector2(2f, 0.4f), CartaoForte, Color.white, () => TrocarAba(AbaDuvidas), 1.5f);
            return;
        }
        const int porPagina = 5;
        int paginas = (s.Pedidos.Count + porPagina - 1) / porPagina;
        _paginaDosPedidos = Mathf.Clamp(_paginaDosPedidos, 0, paginas - 1);
        for (int i = 0; i < porPagina; i++)
        {
            int j = _paginaDosPedidos * porPagina + i;
            if (j >= s.Pedidos.Count) break;
            LinhaDoPedido(raiz, p, new Vector3(0f, 1f - i * 0.56f, -1.2f), s.Pedidos[j]);
        }
        if (paginas > 1) { Paginas(raiz, p, 0f, -1.68f, _paginaDosPedidos, paginas, d => { _paginaDosPedidos += d; Redesenhar(); }, "Mais novos", "Mais antigos"); }
        else Texto(raiz, _moldeDoTexto!, p, new Vector3(0f, -1.68f, -2f), "A resposta da equipe aparece aqui e chega no chat do jogo.", 1.15f, Cinza, TextAlignmentOptions.Center, new Vector2(7.6f, 0.26f), false);
    }
    /// <summary>
    /// Label and colours for a request state; any state other than answered or open is drawn as
    /// closed.
    /// </summary>
    private static (string rotulo, Color fundo, Color letra) Estado(string estado) => estado switch
    {
        "respondido" => ("RESPONDIDO", Verde, LetraEscura),
        "aberto" => ("COM A EQUIPE", Azul, Escuro),
        _ => ("FECHADO", Apagado, Cinza),
    };
    /// <summary>
    /// Draws one request row; answered rows get a green tint, and the whole row is one touch area
    /// that opens the conversation.
    /// </summary>
    private void LinhaDoPedido(Transform raiz, List<GameObject> p, Vector3 pos, PedidoDoSuporte x)
    {
        Caixa(raiz, p, pos, new Vector2(8.2f, 0.50f), x.Estado == "respondido" ? new Color(0.30f, 0.82f, 0.45f, 0.16f) : CartaoForte);
        var (rotulo, fundo, letra) = Estado(x.Estado);
        Etiqueta(raiz, _moldeDoTexto!, p, new Vector3(-3.38f, pos.y, -1.5f), new Vector2(1.3f, 0.28f), rotulo, fundo, letra);
        Texto(raiz, _moldeDoTexto!, p, new Vector3(-0.35f, pos.y + 0.1f, -2f), x.Assunto, 1.45f, Color.white, TextAlignmentOptions.Left, new Vector2(4.4f, 0.24f), true);
        Texto(raiz, _moldeDoTexto!, p, new Vector3(-0.35f, pos.y - 0.13f, -2f), x.Rotulo + " · " + x.Hora + " · " + x.Mensagens + (x.Mensagens == 1 ? " mensagem" : " mensagens"), 1.05f, Cinza, TextAlignmentOptions.Left, new Vector2(4.4f, 0.20f), false);
        Texto(raiz, _moldeDoTexto!, p, new Vector3(3.3f, pos.y, -2f), "#" + x.Id + "  Abrir", 1.15f, Ciano, TextAlignmentOptions.Right, new Vector2(1.5f, 0.24f), true);
        var id = x.Id;
        Toque(raiz, p, pos, new Vector2(8.2f, 0.50f), () => AbrirPedido(id));
    }
    /// <summary>
    /// The error wins over the green message; with neither set, nothing is drawn.
    /// </summary>
    private void Recados(Transform raiz, List<GameObject> p, float y, float x = 0f, float largura = 7.8f)
    {
        if (_problema != null) Paragrafo(raiz, p, new Vector3(x, y, -2f), _problema, 1.25f, new Color(1f, 0.45f, 0.45f), TextAlignmentOptions.Center, new Vector2(largura, 0.28f));
        else if (_recado != null) Paragrafo(raiz, p, new Vector3(x, y, -2f), _recado, 1.25f, Verde, TextAlignmentOptions.Center, new Vector2(largura, 0.28f));
    }
    /// <summary>
    /// Switches to the conversation view. A cached conversation with the same id stays on screen
    /// while it is fetched again; another id clears the cache and resets the scroll.
    /// </summary>
    private void AbrirPedido(string id)
    {
        _vista = "pedido";
        _problema = null;
        _recado = null;
        _confirmarFechar = false;
        if (_conversa == null || _conversa.Id != id)
        {
            _conversa = null;
            _voltaDaConversa = 0;
        }
        _pedidoAberto = id;
        PedirConversa(id);
        Redesenhar();
    }
    /// <summary>
    /// Forces a list refresh, so state changes made in the conversation show up.
    /// </summary>
    private void VoltarALista()
    {
        _vista = "lista";
        _problema = null;
        _confirmarFechar = false;
        _sugestao = null;
        PedirSuporte(true);
        Redesenhar();
    }

    /// <summary>
    /// Opens the form without clearing the chosen category or the box contents, so a draft survives
    /// going back. FAQs are fetched so that a suggested id can be found.
    /// </summary>
    private void AbrirNovo()
    {
        _vista = "novo";
        _problema = null;
        _recado = null;
        _sugestao = null;
        _descartadas.Clear();
        PedirDuvidas();
        Redesenhar();
    }

    /// <summary>
    /// Draws one conversation: header, state label, close button, the message strip, and either the
    /// reply box or the closed notice. Messages are taken backward from the newest not skipped,
    /// adding each while the total stays within 2.19. The first is always added. For example,
    /// heights 1.0, 0.63 and 0.63 from the newest fit two: 1.06 used, then 1.75, and a third would
    /// reach 2.38.
    /// </summary>
    private void DesenharConversa(Transform raiz)
    {
        var p = _pecasDaJanela;
        BotaoNaJanela(raiz, p, "Voltar", new Vector3(-3.55f, 1.8f, -2f), new Vector2(1.1f, 0.34f), CartaoForte, Color.white, VoltarALista, 1.3f);
        var c = _conversa;
        if (c == null || c.Id != _pedidoAberto) { UsarCaixas(false, false, false); Mensagem(raiz, _moldeDoTexto!, p, _pedindoConversa || _codigoDaConversa < 0 ? "Carregando a conversa…" : SalaApi.Aviso(_codigoDaConversa)); return; }
        var fechado = c.Estado == "fechado";
        Texto(raiz, _moldeDoTexto!, p, new Vector3(-0.55f, 1.85f, -2f), c.Assunto, 1.8f, Color.white, TextAlignmentOptions.Left, new Vector2(4.6f, 0.3f), true);
        Texto(raiz, _moldeDoTexto!, p, new Vector3(-0.55f, 1.6f, -2f), c.Rotulo + " · #" + c.Id + (c.Contesta.Length > 0 ? " · contesta: " + c.Contesta : ""), 1.05f, Cinza, TextAlignmentOptions.Left, new Vector2(4.6f, 0.2f), false);
        var (rotulo, fundo, letra) = Estado(c.Estado);
        Etiqueta(raiz, _moldeDoTexto!, p, new Vector3(2.4f, 1.8f, -1.5f), new Vector2(1.3f, 0.28f), rotulo, fundo, letra);
        if (!fechado)
            BotaoNaJanela(raiz, p, _confirmarFechar ? "Confirmar?" : "Fechar pedido", new Vector3(3.6f, 1.8f, -2f), new Vector2(1.05f, 0.30f), _confirmarFechar ? Vermelho : Apagado, Color.white, () => { if (_confirmarFechar) MexerNoPedido("fechar", null); else { _confirmarFechar = true; Redesenhar(); } }, 1.05f);

        // As mensagens mais novas que cabem na faixa; "Mais antigas" volta uma de cada vez.
        float altura = 2.19f;
        // With 10 messages and 2 skipped, the walk starts at index 7.
        var inicio = c.Mensagens.Count - _voltaDaConversa;
        var visiveis = new List<int>();
        float usada = 0f;
        for (int i = inicio - 1; i >= 0; i--)
        {
            float h = AlturaDaMensagem(c.Mensagens[i].Texto);
            if (visiveis.Count > 0 && usada + h > altura) break;
            visiveis.Insert(0, i);
            usada += h + 0.06f;
        }
        float topo = 1.33f;
        foreach (int i in visiveis)
        {
            // A single message taller than the strip is drawn at the strip's height.
            float h = Math.Min(AlturaDaMensagem(c.Mensagens[i].Texto), altura);
            Bolha(raiz, p, topo - h / 2f, h, c.Mensagens[i]);
            topo -= h + 0.06f;
        }
        // Older messages exist locally when the oldest one shown is not the first.
        bool atras = visiveis.Count > 0 && visiveis[0] > 0;
        if (atras)
            BotaoNaJanela(raiz, p, "Mais antigas", new Vector3(3.55f, 1.52f, -2.4f), new Vector2(1.1f, 0.24f), Apagado, Color.white, () => { _voltaDaConversa++; Redesenhar(); }, 1.0f);
        if (_voltaDaConversa > 0)
            BotaoNaJanela(raiz, p, "Mais novas", new Vector3(-3.55f, -1.0f, -2.4f), new Vector2(1.1f, 0.24f), Apagado, Color.white, () => { _voltaDaConversa = Math.Max(0, _voltaDaConversa - 1); Redesenhar(); }, 1.0f);
        // When everything held here is shown but the server counts more, the rest is only on the
        // site.
        if (!atras && c.Total > c.Mensagens.Count)
            Texto(raiz, _moldeDoTexto!, p, new Vector3(2.9f, 1.52f, -2f), "As mais antigas estão no site.", 1.0f, Cinza, TextAlignmentOptions.Center, new Vector2(5f, 0.2f), false);

        // A closed request gets no reply box, and the new-request button shows while new requests
        // are allowed or support data is missing.
        if (fechado)
        {
            UsarCaixas(false, false, false);
            Paragrafo(raiz, p, new Vector3(-1.2f, -1.38f, -2f), "Pedido fechado. Precisa de mais alguma coisa? Abra um novo.", 1.3f, Cinza, TextAlignmentOptions.Center, new Vector2(5.4f, 0.4f));
            if (_suporte == null || _suporte.PodeAbrir) BotaoNaJanela(raiz, p, "Novo pedido", new Vector3(3.1f, -1.38f, -2f), new Vector2(1.7f, 0.4f), Verde, LetraEscura, AbrirNovo, 1.4f);
            Recados(raiz, p, -1f, 0.4f, 5.5f);
            return;
        }
        UsarCaixas(false, false, true);
        BotaoNaJanela(raiz, p, _enviando ? "Enviando…" : "Enviar", new Vector3(3.45f, -1.38f, -2f), new Vector2(1.3f, 0.46f), _enviando ? Apagado : Verde, _enviando ? Cinza : LetraEscura, _enviando ? null : EnviarResposta, 1.5f);
        Recados(raiz, p, -1f, 0.4f, 5.5f);
    }
    /// <summary>
    /// Estimates height from line count: each paragraph takes ceil(length / 86) lines, at least
    /// one. For example, a single 200-character paragraph gives 3 lines and 0.26 + 3 × 0.185 =
    /// 0.815; empty text gives one line and 0.445.
    /// </summary>
    private static float AlturaDaMensagem(string texto)
    {
        int linhas = 0;
        foreach (var linha in (texto ?? "").Split('\n'))
            linhas += Math.Max(1, (int)Math.Ceiling(linha.Length / 86f));
        return 0.26f + Math.Min(linhas, 12) * 0.185f;  // cresce com o texto, limitada para uma mensagem enorme não encostar nos botões
    }
    /// <summary>
    /// Team messages sit left with a blue strip, and the player's messages sit right with a green
    /// tint; the header line names the sender and time.
    /// </summary>
    private void Bolha(Transform raiz, List<GameObject> p, float y, float h, MensagemDoSuporte m)
    {
        float x = m.Equipe ? -0.95f : 0.95f;
        Caixa(raiz, p, new Vector3(x, y, -1.2f), new Vector2(6.4f, h), m.Equipe ? CartaoForte : new Color(0.30f, 0.82f, 0.45f, 0.18f));
        if (m.Equipe) Caixa(raiz, p, new Vector3(x - 3.20f + 0.05f, y, -1.25f), new Vector2(0.07f, h - 0.08f), Azul);
        Texto(raiz, _moldeDoTexto!, p, new Vector3(x, y + h / 2f - 0.13f, -2f), (m.Equipe ? "Equipe BELREREN BR" : "Você") + " · " + m.Hora, 1.05f, m.Equipe ? Azul : Verde, TextAlignmentOptions.Left, new Vector2(6.1f, 0.18f), true);
        Paragrafo(raiz, p, new Vector3(x, y - 0.10f, -2f), m.Texto, 1.25f, Color.white, TextAlignmentOptions.TopLeft, new Vector2(6.1f, h - 0.30f));
    }
    private void EnviarResposta()
    {
        if (_enviando || _caixaResposta == null) return;
        // The box's Caixa is set whenever NovaCaixa returns an object.
        var texto = (_caixaResposta.Caixa!.text ?? "").Trim();
        _problema = null;
        _recado = null;
        // At least two characters after trimming.
        if (texto.Length < 2) { _problema = "Escreva a sua resposta na caixa."; Redesenhar(); return; }
        MexerNoPedido("responder", texto);
    }
    /// <summary>
    /// Sends "responder" or "fechar" for the open request to "suporte/{id}/{acao}", with a text
    /// body or "{}". On success the returned conversation replaces the cache, the ETag is dropped
    /// and the scroll resets. A reply also empties the box, and the list is refreshed. A failure or
    /// a request that cannot start shows an error line.
    /// </summary>
    private void MexerNoPedido(string acao, string? texto)
    {
        var id = _pedidoAberto;
        if (_enviando || id == null || !IdDoPedido.IsMatch(id)) return;
        _problema = null;
        _recado = null;
        _confirmarFechar = false;
        _enviando = true;
        // Redraws at once, so the buttons show "Enviando…" and lose their action.
        Redesenhar();
        if (!SalaApi.MandarRota("suporte/" + id + "/" + acao, () => texto != null
            ? JsonSerializer.Serialize(new Dictionary<string, string?> { ["texto"] = texto }) : "{}", l =>
        {
            _enviando = false;
            if (l.Corpo != null)
            {
                using (l.Corpo) _conversa = LerConversa(l.Corpo.RootElement);
                _etagDaConversa = null;
                _voltaDaConversa = 0;
                if (acao == "responder") _caixaResposta?.Caixa?.SetText("", "");
                _recado = acao == "fechar" ? "Pedido fechado." : "Mensagem enviada. A resposta da equipe aparece aqui.";
                PedirSuporte(true);
            }
            else _problema = l.Problema ?? SalaApi.Aviso(l.Codigo);
            _versaoDoSuporte++;
        }))
        { _enviando = false; _problema = SalaApi.Aviso(SalaApi.TemChave ? 429 : 0); _versaoDoSuporte++; }
    }

    /// <summary>
    /// Draws the new-request form. A pending suggestion found in the FAQs replaces the whole form.
    /// Otherwise it shows a row of categories, a selector for the item being appealed when the
    /// category is "punicao", the title and message boxes, and the send buttons. When text boxes
    /// cannot be made, it points to the site.
    /// </summary>
    private void DesenharNovo(Transform raiz, Suporte s)
    {
        var p = _pecasDaJanela;
        BotaoNaJanela(raiz, p, "Voltar", new Vector3(-3.55f, 1.8f, -2f), new Vector2(1.1f, 0.34f), CartaoForte, Color.white, VoltarALista, 1.3f);
        Texto(raiz, _moldeDoTexto!, p, new Vector3(0.4f, 1.8f, -2f), "Novo pedido de suporte", 2.1f, Color.white, TextAlignmentOptions.Center, new Vector2(5f, 0.36f), true);
        if (_sugestao != null)
        {
            var d = AcharDuvida(_sugestao);
            if (d != null) { UsarCaixas(false, false, false); RespostaRapida(raiz, d); return; }
        }
        // Categoria: uma fileira de botões de largura fixa.
        var categorias = s.Categorias;
        float largura = 1.28f, espaco = 1.36f;
        // Centres the category row: 6 buttons 1.36 apart start at -3.4 and end at 3.4.
        float inicio = -((categorias.Count - 1) * espaco) / 2f;
        for (int i = 0; i < categorias.Count; i++)
        {
            var c = categorias[i];
            bool ativo = c.Id == _categoria;
            var id = c.Id;
            // Picking a category resets the appeal index and the error line.
            BotaoNaJanela(raiz, p, Curto(c), new Vector3(inicio + i * espaco, 1.36f, -2f), new Vector2(largura, 0.34f), ativo ? Ouro : CartaoForte, ativo ? Escuro : Color.white, () => { _categoria = id; _contestaIndice = 0; _problema = null; Redesenhar(); }, 1.25f);
        }
        var escolhida = categorias.Find(x => x.Id == _categoria);
        var y = 1.0f;
        if (escolhida == null) Texto(raiz, _moldeDoTexto!, p, new Vector3(0f, y, -2f), "Escolha o assunto do pedido.", 1.25f, Cinza, TextAlignmentOptions.Center, new Vector2(7.8f, 0.24f), false);
        else if (escolhida.Id == "punicao" && s.Contestaveis.Count > 0)
        {
            _contestaIndice = Mathf.Clamp(_contestaIndice, 0, s.Contestaveis.Count - 1);
            var c = s.Contestaveis[_contestaIndice];
            Texto(raiz, _moldeDoTexto!, p, new Vector3(0f, y, -2f), "Contesto: " + c.Rotulo, 1.15f, Ouro, TextAlignmentOptions.Center, new Vector2(6.3f, 0.26f), true);
            if (s.Contestaveis.Count > 1)
            {
                // Wraps backward: from index 0 of 3 it goes to (0 + 3 - 1) % 3 = 2.
                BotaoNaJanela(raiz, p, "<", new Vector3(-3.75f, y, -2f), new Vector2(0.5f, 0.28f), CartaoForte, Color.white, () => { _contestaIndice = (_contestaIndice + s.Contestaveis.Count - 1) % s.Contestaveis.Count; Redesenhar(); }, 1.3f);
                BotaoNaJanela(raiz, p, ">", new Vector3(3.75f, y, -2f), new Vector2(0.5f, 0.28f), CartaoForte, Color.white, () => { _contestaIndice = (_contestaIndice + 1) % s.Contestaveis.Count; Redesenhar(); }, 1.3f);
            }
        }
        else Texto(raiz, _moldeDoTexto!, p, new Vector3(0f, y, -2f), escolhida.Rotulo, 1.25f, Cinza, TextAlignmentOptions.Center, new Vector2(7.8f, 0.24f), false);
        if (_semCaixas)
        {
            UsarCaixas(false, false, false);
            Paragrafo(raiz, p, new Vector3(0f, 0f, -2f), "Não deu para abrir a caixa de escrever neste aparelho. Abra o pedido pelo site: cricribr.com.br/suporte", 1.5f, Cinza, TextAlignmentOptions.Center, new Vector2(6.6f, 0.8f));
            BotaoNaJanela(raiz, p, "Abrir o site", new Vector3(0f, -1f, -2f), new Vector2(2f, 0.4f), CartaoForte, Color.white, () => AbrirNoSite("/suporte"), 1.4f);
            return;
        }
        UsarCaixas(true, true, false);
        Texto(raiz, _moldeDoTexto!, p, new Vector3(-3.65f, 0.6f, -2f), "Título", 1.3f, Cinza, TextAlignmentOptions.Left, new Vector2(1.0f, 0.24f), true);
        Texto(raiz, _moldeDoTexto!, p, new Vector3(-3.65f, 0.2f, -2f), "Mensagem", 1.3f, Cinza, TextAlignmentOptions.Left, new Vector2(1.0f, 0.24f), true);
        Recados(raiz, p, -0.98f, 0f, 7.8f);
        BotaoNaJanela(raiz, p, "Ver Dúvidas", new Vector3(-2.9f, -1.42f, -2f), new Vector2(1.9f, 0.42f), CartaoForte, Color.white, () => TrocarAba(AbaDuvidas), 1.35f);
        BotaoNaJanela(raiz, p, _enviando ? "Enviando…" : "Enviar pedido", new Vector3(2.9f, -1.42f, -2f), new Vector2(2.2f, 0.46f), _enviando ? Apagado : Verde, _enviando ? Cinza : LetraEscura, _enviando ? null : () => EnviarNovo(false), 1.5f);
        Texto(raiz, _moldeDoTexto!, p, new Vector3(0f, -1.76f, -2f), "Até " + s.MaxAbertos + " pedidos abertos · a resposta aparece aqui e chega no chat do jogo", 1.05f, Cinza, TextAlignmentOptions.Center, new Vector2(7.8f, 0.2f), false);
    }
    /// <summary>
    /// Shows the suggested FAQ over the form: its question, then answer lines until y passes -0.70,
    /// each line's height estimated at 95 characters per line. "Sim" empties the boxes and returns
    /// to the list without sending. "Não" adds the FAQ to the rejected list and sends without
    /// asking for another suggestion.
    /// </summary>
    private void RespostaRapida(Transform raiz, Duvida d)
    {
        var p = _pecasDaJanela;
        Painel(raiz, p, new Vector3(0f, -0.05f, -1f), new Vector2(8f, 3.10f));
        Etiqueta(raiz, _moldeDoTexto!, p, new Vector3(-3f, 1.25f, -1.5f), new Vector2(1.7f, 0.3f), "RESPOSTA RÁPIDA", Ciano, Escuro);
        Paragrafo(raiz, p, new Vector3(0.6f, 1.25f, -2f), d.Pergunta, 1.55f, Color.white, TextAlignmentOptions.Left, new Vector2(5.4f, 0.46f), true);
        float y = 0.82f;
        foreach (var linha in d.Resposta)
        {
            if (y < -0.70f) break;
            float h = 0.12f + Math.Max(1, (int)Math.Ceiling(linha.Length / 95f)) * 0.25f;
            Paragrafo(raiz, p, new Vector3(0f, y - h / 2f + 0.12f, -2f), "· " + linha, 1.45f, new Color(0.85f, 0.87f, 0.9f), TextAlignmentOptions.TopLeft, new Vector2(7.5f, h));
            y -= h + 0.02f;
        }
        Texto(raiz, _moldeDoTexto!, p, new Vector3(-1.2f, -1.42f, -2f), "Isso resolveu?", 1.6f, Color.white, TextAlignmentOptions.Right, new Vector2(2.4f, 0.3f), true);
        BotaoNaJanela(raiz, p, "Sim, resolveu", new Vector3(0.9f, -1.42f, -2f), new Vector2(1.8f, 0.42f), Verde, LetraEscura, () => { _sugestao = null; _caixaAssunto?.Caixa?.SetText("", ""); _caixaMensagem?.Caixa?.SetText("", ""); _vista = "lista"; _recado = "Que bom! Nada foi enviado."; Redesenhar(); }, 1.35f);
        BotaoNaJanela(raiz, p, "Não, enviar", new Vector3(2.95f, -1.42f, -2f), new Vector2(1.8f, 0.42f), Apagado, Color.white, () => { _descartadas.Add(d.Id); _sugestao = null; EnviarNovo(true); }, 1.35f);
    }
    /// <summary>
    /// Checks the draft: a category, a title of at least 3 characters and a message of at least 10.
    /// An appeal carries the id of the selected appealable item. Unless told to skip, it first asks
    /// the suggestion route. A known FAQ id stops the send and shows that answer; anything else,
    /// including a failed reply, sends the request. If the suggestion request cannot start, the
    /// request is sent directly.
    /// </summary>
    private void EnviarNovo(bool semSugestao)
    {
        if (_enviando || _suporte == null) return;
        var assunto = (_caixaAssunto?.Caixa?.text ?? "").Trim();
        var texto = (_caixaMensagem?.Caixa?.text ?? "").Trim();
        _problema = null;
        _recado = null;
        if (_categoria == null) { _problema = "Escolha o assunto do pedido."; Redesenhar(); return; }
        if (assunto.Length < 3) { _problema = "Escreva um título para o pedido."; Redesenhar(); return; }
        if (texto.Length < 10) { _problema = "Conte um pouco mais (pelo menos 10 letras)."; Redesenhar(); return; }
        var categoria = _categoria;
        var contesta = categoria == "punicao" && _suporte!.Contestaveis.Count > 0 ? _suporte.Contestaveis[Mathf.Clamp(_contestaIndice, 0, _suporte.Contestaveis.Count - 1)].Id : null;
        _enviando = true;
        Redesenhar();
        if (!semSugestao)
        {
            // antes de abrir, o servidor pode sugerir uma dúvida que já responde
            var descartadas = string.Join(",", _descartadas);
            if (!SalaApi.MandarRota("suporte/sugestao", () => JsonSerializer.Serialize(new Dictionary<string, string?> { ["categoria"] = categoria, ["assunto"] = assunto, ["texto"] = texto, ["descartadas"] = descartadas }), l =>
            {
                string id = "";
                if (l.Corpo != null) using (l.Corpo) id = Texto(l.Corpo.RootElement, "duvida", 60);
                // Only an id found in the loaded FAQs counts as a suggestion; an unknown id goes
                // on to sending.
                if (id.Length > 0 && AcharDuvida(id) != null) { _enviando = false; _sugestao = id; _versaoDoSuporte++; return; }
                Mandar(categoria, assunto, texto, contesta);
            })) Mandar(categoria, assunto, texto, contesta);
            return;
        }
        Mandar(categoria, assunto, texto, contesta);
    }
    /// <summary>
    /// Posts the new request. A reply with a body opens its conversation through Aberto and
    /// refreshes the list, while a failure shows the reason. "contesta" is added only for appeals.
    /// </summary>
    private void Mandar(string categoria, string assunto, string texto, string? contesta)
    {
        _enviando = true;
        var corpo = new Dictionary<string, string?> { ["categoria"] = categoria, ["assunto"] = assunto, ["texto"] = texto };
        if (contesta != null) corpo["contesta"] = contesta;
        if (!SalaApi.MandarRota("suporte", () => JsonSerializer.Serialize(corpo), l =>
        {
            _enviando = false;
            if (l.Corpo != null)
            {
                Conversa c; using (l.Corpo) c = LerConversa(l.Corpo.RootElement);
                Aberto(c);
                PedirSuporte(true);
            }
            else _problema = l.Problema ?? SalaApi.Aviso(l.Codigo);
            _versaoDoSuporte++;
        }))
        { _enviando = false; _problema = SalaApi.Aviso(SalaApi.TemChave ? 429 : 0); _versaoDoSuporte++; }
    }

    /// <summary>
    /// Switches to the new conversation and resets the draft: category, both boxes and scroll.
    /// </summary>
    private void Aberto(Conversa c)
    {
        _conversa = c;
        _etagDaConversa = null;
        _pedidoAberto = c.Id;
        _vista = "pedido";
        _voltaDaConversa = 0;
        _categoria = null;
        _caixaAssunto?.Caixa?.SetText("", "");
        _caixaMensagem?.Caixa?.SetText("", "");
        _recado = "Pedido enviado! A resposta da equipe aparece aqui e chega no chat do jogo.";
        _versaoDoSuporte++;
    }

    // ---------------------------------------------------------------- Dúvidas

    private static Duvida? AcharDuvida(string? id) => _duvidas?.Find(x => x.Id == id);
    /// <summary>
    /// Fetches the FAQ list. A loaded list is reused for 10 minutes, while a missing one is retried
    /// on each call. Unlike the other fetches, a reply without a body keeps the old list.
    /// </summary>
    private static void PedirDuvidas()
    {
        if (_pedindoDuvidas) return;
        if (_duvidas != null && Time.unscaledTime - _duvidasEm < 600f) return;  // 10 minutos: o conjunto quase não muda
        _duvidasEm = Time.unscaledTime;
        _pedindoDuvidas = SalaApi.LerRota("duvidas", _duvidas == null ? null : _etagDasDuvidas, l =>
        {
            _pedindoDuvidas = false;
            _codigoDasDuvidas = l.Codigo;
            if (l.Corpo != null) { using (l.Corpo) _duvidas = LerDuvidas(l.Corpo.RootElement); _etagDasDuvidas = l.Etag; }
            _versaoDasDuvidas++;
        });
        if (!_pedindoDuvidas) { _codigoDasDuvidas = 0; _versaoDasDuvidas++; }
    }
    // No máximo 16 perguntas, 6 linhas de resposta e 3 links em cada.
    private static List<Duvida> LerDuvidas(JsonElement r)
    {
        // Groups are flattened and every question keeps its group name, so the list can print a
        // header whenever the group changes. The cap of 16 counts across all groups. Questions
        // without an id are dropped, and a non-object question ends only its own group.
        var lista = new List<Duvida>();
        if (!r.TryGetProperty("grupos", out var grupos) || grupos.ValueKind != JsonValueKind.Array) return lista;
        foreach (var grupo in grupos.EnumerateArray())
        {
            if (grupo.ValueKind != JsonValueKind.Object) continue;
            var nome = Texto(grupo, "nome", 40);
            if (!grupo.TryGetProperty("perguntas", out var perguntas) || perguntas.ValueKind != JsonValueKind.Array) continue;
            foreach (var i in perguntas.EnumerateArray())
            {
                if (lista.Count >= 16) break;
                if (i.ValueKind != JsonValueKind.Object) break;
                var d = new Duvida { Id = Texto(i, "id", 60), Pergunta = Texto(i, "pergunta", 120), Grupo = nome };
                if (i.TryGetProperty("resposta", out var resposta) && resposta.ValueKind == JsonValueKind.Array)
                    foreach (var linha in resposta.EnumerateArray())
                    {
                        if (d.Resposta.Count >= 6) break;
                        if (linha.ValueKind == JsonValueKind.String) d.Resposta.Add(TextoPuro.De(linha.GetString(), 240));
                    }
                // só endereços relativos do próprio site
                if (i.TryGetProperty("links", out var ls) && ls.ValueKind == JsonValueKind.Array)
                    foreach (var l in ls.EnumerateArray())
                    {
                        if (d.Links.Count >= 3) break;
                        if (l.ValueKind != JsonValueKind.Object) break;
                        var endereco = Texto(l, "endereco", 60);
                        if (EnderecoDoSite.IsMatch(endereco)) d.Links.Add(new KeyValuePair<string, string>(Texto(l, "texto", 30), endereco));
                    }
                if (d.Id.Length > 0) lista.Add(d);
            }
        }
        return lista;
    }
    /// <summary>
    /// Lists the questions on the left under group headers and shows the open answer on the right.
    /// If the open id is gone, the first question is opened. Rows stop once y drops below -1.8.
    /// </summary>
    private void DesenharDuvidas(Transform raiz)
    {
        var p = _pecasDaJanela;
        UsarCaixas(false, false, false);
        if (!SalaApi.TemChave) { Mensagem(raiz, _moldeDoTexto!, p, SemChave()); return; }
        var lista = _duvidas;
        // An empty but loaded list shows "no FAQs"; a missing list shows loading or the error for
        // the last code.
        if (lista == null || lista.Count == 0) { Mensagem(raiz, _moldeDoTexto!, p, _pedindoDuvidas || _codigoDasDuvidas < 0 ? "Carregando as dúvidas…" : lista != null ? "Sem dúvidas por enquanto." : SalaApi.Aviso(_codigoDasDuvidas)); return; }
        if (AcharDuvida(_duvidaAberta) == null) _duvidaAberta = lista[0].Id;
        // esquerda: as perguntas, por grupo
        Painel(raiz, p, new Vector3(-2.1f, 0.03f, -1f), new Vector2(4.2f, 3.85f));
        float y = 1.78f;
        string? grupo = null;
        foreach (var d in lista)
        {
            if (y < -1.8f) break;
            if (d.Grupo != grupo) { grupo = d.Grupo; Texto(raiz, _moldeDoTexto!, p, new Vector3(-2.1f, y, -2f), grupo.ToUpperInvariant(), 1.15f, Ouro, TextAlignmentOptions.Left, new Vector2(3.9f, 0.22f), true); y -= 0.27f; }
            bool ativa = d.Id == _duvidaAberta;
            if (ativa) Caixa(raiz, p, new Vector3(-2.1f, y, -1.2f), new Vector2(4.05f, 0.27f), new Color(0.36f, 0.86f, 0.94f, 0.18f));
            Texto(raiz, _moldeDoTexto!, p, new Vector3(-2.05f, y, -2f), d.Pergunta, 1.15f, ativa ? Ciano : Color.white, TextAlignmentOptions.Left, new Vector2(3.85f, 0.25f), ativa);
            var id = d.Id;
            Toque(raiz, p, new Vector3(-2.1f, y, 0f), new Vector2(4.05f, 0.27f), () => { _duvidaAberta = id; Redesenhar(); });
            y -= 0.29f;
        }
        // direita: a resposta da pergunta aberta
        var aberta = AcharDuvida(_duvidaAberta)!;
        Painel(raiz, p, new Vector3(2.2f, 0.03f, -1f), new Vector2(4.0f, 3.85f));
        Paragrafo(raiz, p, new Vector3(2.2f, 1.62f, -2f), aberta.Pergunta, 1.6f, Color.white, TextAlignmentOptions.TopLeft, new Vector2(3.7f, 0.5f), true);
        float k = 1.25f;
        foreach (var linha in aberta.Resposta)
        {
            if (k < -0.9f) break;
            // Answer lines are estimated at 40 characters per line in this narrower panel and stop
            // below -0.9.
            float h = 0.10f + Math.Max(1, (int)Math.Ceiling(linha.Length / 40f)) * 0.23f;
            Paragrafo(raiz, p, new Vector3(2.2f, k - h / 2f + 0.12f, -2f), "· " + linha, 1.35f, new Color(0.85f, 0.87f, 0.9f), TextAlignmentOptions.TopLeft, new Vector2(3.7f, h));
            k -= h + 0.02f;
        }
        float g = -1.05f;
        foreach (var l in aberta.Links)  // um link para o suporte abre a nossa aba; os outros abrem o site
        {
            // Links start at -1.05, 0.34 apart; the second would be at -1.39, past the -1.35
            // limit, so with these numbers only one link button is drawn.
            if (g < -1.35f) break;
            var endereco = l.Value;
            // A link into the support path opens our own Support form instead of the site.
            bool suporte = endereco.StartsWith("/suporte", StringComparison.Ordinal);
            BotaoNaJanela(raiz, p, suporte ? "Abrir o Suporte" : "Abrir no site: " + l.Key, new Vector3(2.2f, g, -2f), new Vector2(3.4f, 0.3f), CartaoForte, Ciano, suporte ? () => { TrocarAba(AbaSuporte); AbrirNovo(); } : () => AbrirNoSite(endereco), 1.15f);
            g -= 0.34f;
        }
        BotaoNaJanela(raiz, p, "Não achou? Falar com a equipe", new Vector3(2.2f, -1.66f, -2f), new Vector2(3.4f, 0.34f), Verde, LetraEscura, () => { TrocarAba(AbaSuporte); AbrirNovo(); }, 1.25f);
    }

    // ---------------------------------------------------------------- Caixas de escrever

    private void UsarCaixas(bool assunto, bool mensagem, bool resposta)
    {
        // Each box is created only on its first request and then only shown or hidden; the
        // positions fit the new-request form and the conversation view.
        if (assunto && _caixaAssunto == null) _caixaAssunto = NovaCaixa("CaixaDoTitulo", new Vector3(0.45f, 0.6f, 0f), new Vector2(7.3f, 0.42f), 80, "Ex.: A sala fecha quando eu entro", false);
        if (mensagem && _caixaMensagem == null) _caixaMensagem = NovaCaixa("CaixaDaMensagem", new Vector3(0.45f, -0.15f, 0f), new Vector2(7.3f, 0.95f), MaxMensagemNoJogo, "Conte o que aconteceu: quando, em qual sala, o que apareceu na tela…", true);
        if (resposta && _caixaResposta == null) _caixaResposta = NovaCaixa("CaixaDaResposta", new Vector3(-0.85f, -1.38f, 0f), new Vector2(6.5f, 0.46f), MaxMensagemNoJogo, "Escreva a sua resposta…", true);
        Mostrar(_caixaAssunto, assunto);
        Mostrar(_caixaMensagem, mensagem);
        Mostrar(_caixaResposta, resposta);
        // Hints are checked right after the boxes change visibility.
        OlharDicas();
    }

    // A dica aparece por cima da caixa vazia e sem foco; escreveu ou deu foco, ela some.
    private void OlharDicas()
    {
        foreach (var c in new[] { _caixaAssunto, _caixaMensagem, _caixaResposta })
        {
            // Boxes that are missing, hidden or without a hint are skipped.
            if (c == null || c.Raiz == null || c.Dica == null || !c.Raiz.activeSelf) continue;
            bool mostrar = string.IsNullOrEmpty(c.Caixa!.text) && !c.Caixa.hasFocus;
            if (c.Dica.activeSelf != mostrar) c.Dica.SetActive(mostrar);
        }
    }
    // Esconder a caixa tira o foco dela antes.
    private static void Mostrar(Caixinha? c, bool ver)
    {
        // Does nothing when the box is already in the requested state.
        if (c == null || c.Raiz == null) return;
        if (c.Raiz.activeSelf == ver) return;
        if (!ver && c.Caixa != null && c.Caixa.hasFocus)
            try { c.Caixa.LoseFocus(); } catch { }
        c.Raiz.SetActive(ver);
    }
    // Uma caixa de escrever copiada do campo de adicionar amigo do jogo.
    private Caixinha? NovaCaixa(string nome, Vector3 pos, Vector2 tam, int limite, string dica, bool linhas)
    {
        try
        {
            var amigos = FriendsListUI.Instance;
            // Without the friend list field or the window there is nothing to copy, and the form
            // falls back to the site.
            if (amigos == null || amigos.AddFriendArea == null || _janela == null) { _semCaixas = true; return null; }
            var raiz = new GameObject("BelreRenBr_" + nome);
            raiz.layer = _janela.layer;
            raiz.transform.SetParent(_janela.transform, false);
            raiz.transform.localPosition = new Vector3(pos.x, pos.y, -3f);
            var p = new List<GameObject>();
            Caixa(raiz.transform, p, new Vector3(0f, 0f, 0.2f), tam + new Vector2(0.05f, 0.05f), new Color(0.36f, 0.86f, 0.94f, 0.35f));  // a borda
            Caixa(raiz.transform, p, new Vector3(0f, 0f, 0.1f), tam, Escuro);
            var origem = amigos.AddFriendArea;
            var origemEstava = origem.gameObject.activeSelf;
            var copia = Object.Instantiate(origem.gameObject, raiz.transform);
            copia.name = "Caixa";
            foreach (var t in copia.GetComponentsInChildren<TextTranslatorTMP>(true)) Object.DestroyImmediate(t);
            var escala = origem.transform.lossyScale;  // mantém o tamanho de tela do original
            var escalaDaRaiz = raiz.transform.lossyScale;
            // For example, an original with world scale 0.5 under a root at 0.25 gets local scale
            // 2, which keeps the same size on screen.
            copia.transform.localScale = new Vector3(escala.x / escalaDaRaiz.x, escala.y / escalaDaRaiz.y, 1f);
            copia.transform.localPosition = new Vector3(0f, 0f, -0.2f);
            var caixa = copia.GetComponent<TextBoxTMP>();
            if (caixa == null)
            {
                Object.Destroy(raiz);
                _semCaixas = true;
                return null;
            }
            foreach (var plano in copia.GetComponentsInChildren<SpriteRenderer>(true)) plano.enabled = false;
            foreach (var passivo in copia.GetComponentsInChildren<PassiveButton>(true))
                if (passivo.gameObject != copia) passivo.gameObject.SetActive(false);
                else passivo.enabled = false;
            var rt = copia.GetComponent<RectTransform>();
            if (rt != null)
            {
                rt.pivot = new Vector2(0.5f, 0.5f);
                // The rect size is divided by the local scale, so the field covers tam in the
                // root's space.
                rt.sizeDelta = new Vector2(tam.x / copia.transform.localScale.x, tam.y / copia.transform.localScale.y);
            }
            var centro = raiz.transform.TransformPoint(Vector3.zero);
            // Multi-line boxes anchor text at the top-left corner, single-line boxes at the left
            // middle; both are inset 0.12 from the left edge.
            var inicioDoTexto = raiz.transform.TransformPoint(new Vector3(-tam.x / 2f + 0.12f, linhas ? tam.y / 2f - 0.06f : 0f, 0f));
            var areaDoTexto = raiz.transform.TransformVector(new Vector3(tam.x - 0.24f, tam.y - 0.10f, 0f));
            foreach (var texto in new[] { caixa.outputText, caixa.placeholderText })
            {
                if (texto == null) continue;
                var escalaDoTexto = texto.transform.lossyScale;
                texto.rectTransform.pivot = linhas ? new Vector2(0f, 1f) : new Vector2(0f, 0.5f);
                texto.rectTransform.sizeDelta = new Vector2(Mathf.Abs(areaDoTexto.x / escalaDoTexto.x), Mathf.Abs(areaDoTexto.y / escalaDoTexto.y));
                texto.transform.position = new Vector3(inicioDoTexto.x, inicioDoTexto.y, centro.z - 0.05f);
                texto.alignment = linhas ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Left;
                texto.enableWordWrapping = linhas;
                texto.enableAutoSizing = false;
                // Font size is divided by the text's own world scale, so it reads like 1.45 in the
                // root's space.
                texto.fontSize = 1.45f * raiz.transform.lossyScale.y / escalaDoTexto.y;
                texto.color = texto == caixa.placeholderText ? new Color32(136, 147, 160, 255) : Color.white;
                var material = texto.fontMaterial;
                // Stencil compare is set to Always and the reference to 0, so a stencil on the
                // copied material does not hide the text.
                if (material.HasProperty("_StencilComp")) material.SetFloat("_StencilComp", (float)CompareFunction.Always);
                if (material.HasProperty("_Stencil")) material.SetFloat("_Stencil", 0f);
            }
            if (caixa.placeholderText != null) caixa.placeholderText.text = dica;
            // New events replace the copied ones, so typing or pressing Enter does not run the
            // friend list's actions.
            caixa.OnEnter = new Button.ButtonClickedEvent();
            caixa.OnChange = new Button.ButtonClickedEvent();
            caixa.OnFocusLost = new Button.ButtonClickedEvent();
            caixa.characterLimit = limite;
            caixa.AllowSymbols = true;
            caixa.allowAllCharacters = true;
            caixa.AllowEmail = true;
            caixa.AllowPaste = true;
            caixa.ClearOnFocus = false;
            caixa.ForceUppercase = false;
            copia.SetActive(true);
            caixa.SetText("", "");
            // A touch anywhere on the box gives it focus, and the box's colliders are set to that
            // one area.
            var botao = Toque(raiz.transform, p, Vector3.zero, tam, () => { try { caixa.GiveFocus(); } catch { } });
            // o toque em qualquer lugar da caixa dá o foco
            var area = botao != null ? botao.GetComponent<BoxCollider2D>() : null;
            if (area != null) caixa.colliders = new Il2CppReferenceArray<Collider2D>(new Collider2D[] { area });
            // Restores the original field's active state in case cloning changed it.
            origem.gameObject.SetActive(origemEstava);
            // A separate hint text from our own mold is drawn over the empty box; OlharDicas shows
            // or hides it.
            var textoDaDica = _moldeDoTexto != null ? Texto(raiz.transform, _moldeDoTexto, p, new Vector3(0f, linhas ? tam.y / 2f - 0.18f : 0f, -0.3f), dica, 1.35f, new Color32(136, 147, 160, 255), TextAlignmentOptions.Left, new Vector2(tam.x - 0.24f, 0.26f), false) : null;
            raiz.SetActive(false);  // quem mostra é o UsarCaixas
            return new Caixinha { Raiz = raiz, Caixa = caixa, Dica = textoDaDica != null ? textoDaDica.gameObject : null };
        }
        catch (Exception e)
        {
            Log.LogWarning($"[conta] caixa de escrever: {e.GetType().Name}: {e.Message}");
            _semCaixas = true;
            return null;
        }
    }

    // ---------------------------------------------------------------- Dados

    private sealed class Aviso
    {
        /// <summary>
        /// Number used to track what was seen; NovosAvisos counts items above the stored mark.
        /// </summary>
        public long N;
        /// <summary>
        /// Private items are masked in recording mode until the player reveals them.
        /// </summary>
        public bool Particular;
        public string Tipo = "";
        public string Rotulo = "";
        public string Texto = "";
        public string Hora = "";
        public string Onde = "";
    }
    private sealed class TipoDeAviso
    {
        /// <summary>
        /// Ligado is the shown toggle state; Sempre types are fixed on and draw without a click
        /// area.
        /// </summary>
        public bool Ligado;
        public bool Sempre;
        public string Nome = "";
        public string Rotulo = "";
    }
    private sealed class Avisos
    {
        /// <summary>
        /// Recording mode flag from the server; it hides private items.
        /// </summary>
        public bool Gravando;
        /// <summary>
        /// Answered support requests, shown next to the Support tab name.
        /// </summary>
        public int Respondidos;
        public int Abertos;
        public readonly List<Aviso> Itens = new();
        public readonly List<TipoDeAviso> Tipos = new();
    }
    private sealed class PedidoDoSuporte
    {
        public int Mensagens;
        public string Id = "";
        public string Assunto = "";
        public string Categoria = "";
        public string Rotulo = "";
        public string Estado = "";
        public string Hora = "";
    }
    private sealed class Escolha
    {
        public string Id = "";
        public string Rotulo = "";
    }
    private sealed class Suporte
    {
        public bool Gravando;
        /// <summary>
        /// Stays true unless the server sends "podeAbrir": false.
        /// </summary>
        public bool PodeAbrir = true;
        /// <summary>
        /// Open-request limit shown in the form footer and in the limit error.
        /// </summary>
        public int MaxAbertos = 3;
        public readonly List<PedidoDoSuporte> Pedidos = new();
        public readonly List<Escolha> Categorias = new();
        public readonly List<Escolha> Contestaveis = new();
    }
    private sealed class MensagemDoSuporte
    {
        /// <summary>
        /// True for staff messages, which are drawn on the left with a blue strip.
        /// </summary>
        public bool Equipe;
        public string Texto = "";
        public string Hora = "";
    }
    private sealed class Conversa
    {
        /// <summary>
        /// Message count on the server; when it exceeds the messages held, the view notes that
        /// older ones are on the site.
        /// </summary>
        public int Total;
        public string Id = "";
        public string Assunto = "";
        public string Rotulo = "";
        public string Estado = "";
        public string Hora = "";
        public string Contesta = "";
        public readonly List<MensagemDoSuporte> Mensagens = new();
    }
    private sealed class Duvida
    {
        public string Id = "";
        public string Pergunta = "";
        public string Grupo = "";
        public readonly List<string> Resposta = new();
        public readonly List<KeyValuePair<string, string>> Links = new();
    }
    private sealed class Caixinha
    {
        /// <summary>
        /// Root object shown and hidden by Mostrar, the copied text box inside it, and the hint
        /// drawn over it when empty.
        /// </summary>
        public GameObject? Raiz;
        public TextBoxTMP? Caixa;
        public GameObject? Dica;
    }
    private sealed class Dados
    {
        /// <summary>
        /// Only "ouro", "verificado" or null after Ler.
        /// </summary>
        public string? Selo;
        public int Xp;
        public int XpDoNivel;
        public int XpDoProximo;
        public bool TemNumeros;
        public bool NomeNoRanking;
        public int Partidas;
        public int Vitorias;
        public int Abates;
        public int Tarefas;
        public int Mortes;
        public int Expulsoes;
        public int PartidasImp;
        public int VitoriasImp;
        /// <summary>
        /// Null means not ranked and draws as "—".
        /// </summary>
        public int? Sempre;
        public int? Semana;
        public int? PosicaoRaros;
        public int PontosRaros;
        public int VezesRaros;
        public string Nick = "";
        public string Codigo = "";
        public string Canal = "";
        public string Tag = "";
        public string Taxa = "";
        public string Chance = "";
        public string FaltaSempre = "";
        public string Ultimo = "";
        public int Nivel = 1;
        public readonly List<KeyValuePair<string, int>> Raros = new();
        public readonly List<string> Sorteio = new();
    }
    private sealed class Linha
    {
        /// <summary>
        /// Position, at least 1; it chooses the row colour, the medal colour and whether the own
        /// row is drawn separately.
        /// </summary>
        public int Pos;
        public int Nivel;
        public bool Criador;
        public bool Voce;
        public string Nome = "";
        public string Valor = "";
        public string Extra = "";
        public string Tag = "";
    }
    private sealed class Ranking
    {
        /// <summary>
        /// The player's own row, drawn below the columns when its position is past the listed rows.
        /// </summary>
        public Linha? Voce;
        public string? Etag;
        /// <summary>
        /// Unscaled time of the last parse or 304, used for the 60 second cache.
        /// </summary>
        public float Em;
        public readonly List<Linha> Itens = new();
    }
}
