/*
 * Drives the queue overlay once per frame: Update first turns a short finger tap into a press on a
 * registered 2D collider, then runs Passo. Passo polls the server through FilaApi, and each poll
 * has an in-flight flag and a next-allowed time. It drops cached scene objects when the active
 * scene changes, then runs a chain of UI and animation steps, each guarded by its own try/catch.
 * It redraws through Desenhar at most every 0.2 seconds. Poll callbacks fill shared fields (_eu,
 * _lives, _dono, _lista, _souDono) that the later steps and the next frames read.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace GarroTo.Servidor;

internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    /// <summary>
    /// Constructor that takes a native object pointer and passes it straight to the MonoBehaviour
    /// base.
    /// </summary>
    public FilaDaLiveNoJogo(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Shortcut to the plugin's logger, read again on each use.
    /// </summary>
    private static BepInEx.Logging.ManualLogSource Log => Plugin.Registro;

    // todo clique passa por aqui e marca a hora; outro que chegue antes de 0,4s é ignorado
    private System.Action UmDisparo(System.Action acao) => () =>
    {
        // Every wrapped action shares the single _ultimoDisparo, so a press on one button also
        // blocks a different button for the next 0.4 s. unscaledTime keeps this window independent
        // of Time.timeScale.
        if (Time.unscaledTime - _ultimoDisparo < 0.4f) return;
        _ultimoDisparo = Time.unscaledTime;
        acao();
    };

    private void ToqueDireto()
    {
        // Telas refeitas deixam colisores destruídos na lista: saem aqui, senão ela só cresce.
        _toques.RemoveAll(t => t.colisor == null);
        // Only the first touch is tracked; _dedoNaTela holds last frame's state, so the frame the
        // finger lands and the frame it lifts can both be detected.
        bool dedo = Input.touchCount > 0;
        if (dedo)
        {
            Vector2 p = Input.GetTouch(0).position;
            // The start point is taken only on the landing frame, while _ultimaTela follows the
            // finger every frame, so the release uses the last position seen.
            if (!_dedoNaTela) { _inicioDoToque = p; _temInicio = true; }
            _ultimaTela = p;
        }
        else if (_dedoNaTela && _temInicio)
        {
            // Um toque (o dedo subiu sem arrastar) aperta o botão que está embaixo dele; o
            // UmDisparo de cada botão segura o clique que o jogo também mandar.
            _temInicio = false;
            // Up to 20 screen pixels of movement still counts as a tap: a start of (100,200) and
            // an end of (112,216) give sqrt(144+256) = 20 and fire, while anything further is a
            // drag.
            if ((_ultimaTela - _inicioDoToque).magnitude <= 20f)
                foreach (var (colisor, acao) in _toques.ToArray())
                {
                    // Iterates a copy made with ToArray, because the action it calls may change
                    // _toques; destroyed or disabled colliders are skipped.
                    if (colisor == null || !colisor.isActiveAndEnabled) continue;
                    Camera cam = CameraDaCamada(colisor.gameObject.layer);
                    if (cam == null) continue;
                    // The z passed is the camera's distance to the z=0 plane (10 for a camera at
                    // z=-10), so the screen point lands on that plane before the overlap test.
                    Vector2 mundo = cam.ScreenToWorldPoint(new Vector3(_ultimaTela.x, _ultimaTela.y, -cam.transform.position.z));
                    if (!colisor.OverlapPoint(mundo)) continue;
                    // Only the first matching collider in registration order fires; the break
                    // keeps overlapping colliders later in the list from firing too.
                    _diagToques++;
                    acao();
                    break;
                }
        }
        _dedoNaTela = dedo;
    }

    /// <summary>
    /// A câmera ativa que enxerga aquela camada; com várias, a de maior profundidade.
    /// </summary>
    private Camera CameraDaCamada(int camada)
    {
        Camera melhor = null;
        foreach (Camera c in Camera.allCameras)
        {
            // 1 << camada builds that layer's bit in the culling mask; for example, layer 5 tests
            // the bit worth 32.
            if (c == null || !c.isActiveAndEnabled || (c.cullingMask & (1 << camada)) == 0) continue;
            if (melhor == null || c.depth > melhor.depth) melhor = c;
        }
        // When no active camera renders the layer this falls back to Camera.main, which can itself
        // be null; ToqueDireto then skips that collider.
        return melhor ?? Camera.main;
    }

    private void Update()
    {
        // A failure in touch handling empties _toques, discarding every registered tap target,
        // while Passo still runs this frame.
        try { ToqueDireto(); }
        catch (Exception e) { Log.LogWarning($"[fila] toque: {e.GetType().Name}: {e.Message}"); _toques.Clear(); }
        try { Passo(); }
        catch (Exception e)
        {
            // isto roda todo quadro: um erro sem cuidado se repetiria sem fim e afogaria o
            // log. Registra uma vez, depois fica mudo
            if (_avisouErro) return;
            _avisouErro = true;
            Log.LogWarning($"[fila] {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
        }
    }

    private void Passo()
    {
        // Without a key the overlay is hidden, and polling and every later step are skipped for
        // this frame.
        if (!SalaApi.TemChave)
        {
            Esconder();
            return;
        }

        float agora = Time.unscaledTime;
        int cena = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        // A new scene handle means objects cached from the old scene may be destroyed. So the
        // button template, the code button, its original click handler and the menu reference are
        // dropped, the window flag is cleared, and the ship view is closed.
        if (cena != _cenaAtual)
        {
            _cenaAtual = cena;
            _modeloDoBotao = null;
            _botaoDoCodigo = null;
            _cliqueOriginalDoCodigo = null;
            _janelaAberta = false;
            if (NaveAberta) NaveFechar();
            _menu = null;
        }
        // Requests go out before the steps that read their results, so those steps see whatever
        // responses have already arrived.
        Pedir(agora);
        EntrarNaVez(agora);
        PulsarBotaoLive();
        try
        {
            Adiantar(agora);
            TelaDoOvni();
        }
        catch (Exception e)
        {
            // Adiantar and TelaDoOvni share one guard. On failure the UFO screen object is
            // destroyed and its timer is zeroed, so no half-built screen is kept.
            if (!_avisouNave) { _avisouNave = true; Log.LogWarning($"[fila] tela do ovni: {e.GetType().Name}: {e.Message} | {e.StackTrace}"); }
            if (_telaOvni != null) UnityEngine.Object.Destroy(_telaOvni);
            _telaOvni = null; _telaSai = 0;
        }
        // Each remaining step has its own try, so one failing step does not stop the rest. They
        // share _avisouNave, so only the first of their failures is logged.
        try { DesenharBotaoMultiverso(); }
        catch (Exception e) { if (!_avisouNave) { _avisouNave = true; Log.LogWarning($"[fila] multiverso: {e.Message}"); } }
        NavePasso();
        try { PassoDoSentar(); }
        catch (Exception e) { if (!_avisouNave) { _avisouNave = true; Log.LogWarning($"[fila] cadeira: {e.GetType().Name}: {e.Message}"); } }
        try { Preparar(); }
        catch (Exception e)
        {
            if (!_avisouNave) { _avisouNave = true; Log.LogWarning($"[fila] preparar: {e.GetType().Name}: {e.Message}\n{e.StackTrace}"); }
            // A failing Preparar sets _prepararEm to 30 seconds from now.
            _prepararEm = Time.unscaledTime + 30f;
        }
        try { PassoDoExilio(); }
        catch (Exception e)
        {
            if (!_avisouNave) { _avisouNave = true; Log.LogWarning($"[fila] exílio: {e.GetType().Name}: {e.Message}"); }
        }
        try { PerdidosDoMenu(); }
        catch (Exception e) { if (!_avisouNave) { _avisouNave = true; Log.LogWarning($"[fila] menu dos perdidos: {e.GetType().Name}: {e.Message}\n{e.StackTrace}"); } }
        try { Perdidos(); }
        catch (Exception e) { if (!_avisouNave) { _avisouNave = true; Log.LogWarning($"[fila] perdido: {e.GetType().Name}: {e.Message}"); } }
        Chegadas(agora);
        MoverCapsulas();
        // The ship scene animates only while it is closed and a ship exists, and only if there is
        // something moving. That means capsules in flight, the UFO in the playing phase, or the
        // UFO more than about 0.22 units from home (0.05 is a squared distance).
        if (!NaveAberta && _nave != null && (_capsulas.Count > 0
                || _faseDoOvni == FaseDoOvni.Jogando
                || (_ovniOnde - CasaDoOvni).sqrMagnitude > 0.05f))
        {
            _faseDaNave += Time.unscaledDeltaTime;
            // The UFO step is capped at 0.05 s, so a long frame hitch moves it no further than one
            // frame at 20 fps would.
            MoverOvni(Mathf.Min(0.05f, Time.unscaledDeltaTime));
            AbrirNaves(Time.unscaledDeltaTime);
            SoOQueSeVe();
        }
        LobbyDoMapa();
        // A failed trip step also clears the queue-room flag and closes any open trip screen.
        try { ViagemDaPartida(); }
        catch (Exception e)
        {
            Log.LogWarning($"[fila] viagem: {e.GetType().Name}: {e.Message}");
            _eraSalaDaFila = false;
            if (_viagemTela != null) FecharViagem();
        }
        // Everything above runs every frame, but Desenhar runs at most 5 times a second. Setting
        // _olhar to 0, as the explanation buttons do, makes the next frame redraw.
        if (agora < _olhar) return;
        _olhar = agora + 0.2f;
        Desenhar(agora);
    }

    /// <summary>
    /// Every poll here follows one pattern. A _ped flag blocks a second request while one is
    /// outstanding, and the callback clears it and sets the _prox time from the response.
    /// </summary>
    private void Pedir(float agora)
    {
        bool noLobby = NoLobby(), vendoAFila = VendoAFila;

        // as lives só interessam no menu e no lobby
        if (!_pedLives && agora >= _proxLives && (NoMenu() || noLobby))
        {
            // The flag is set before the call, so a request already in flight is never duplicated
            // on the next frame.
            _pedLives = true;
            FilaApi.AoVivo(r =>
            {
                _pedLives = false;
                // With a minimum of 10, a 200 reply asking for 3 s still waits 10 s.
                _proxLives = Time.unscaledTime + Espera(r, 10);
                if (r.Codigo == 200) _lives = FilaApi.LerLives(r.Corpo);
            });
        }
        // a vez pisca na tela, por isso anda rápido — um segundo já basta
        bool interessa = _eu?.Vez != null || _lives.Exists(l => l.Aberta) || vendoAFila;
        if (!_pedEu && agora >= _proxEu && (interessa || _eu == null))
        {
            _pedEu = true;
            FilaApi.Minha(r =>
            {
                _pedEu = false;
                _proxEu = Time.unscaledTime + Espera(r, 1);
                if (r.Codigo != 200) return;
                var novo = FilaApi.LerEu(r.Corpo);
                // Mudou runs before _eu is replaced, because it needs the previous value to
                // compare against.
                Mudou(_eu, novo);
                _eu = novo;
            });
        }

        // 404 diz de vez que não sou host, então pergunta uma vez só
        if (_souDono != false && !_pedDono && agora >= _proxDono
            && (!_souDono.HasValue || NoMenu() || noLobby || vendoAFila || _eraSalaDaFila))
        {
            // _souDono has three states: null means not yet known, true means host, false means a
            // 404 already answered. Only while it is unknown is the question asked outside the
            // menu, lobby, queue view or queue room.
            _pedDono = true;
            FilaApi.Dono(r =>
            {
                _pedDono = false;
                if (r.Codigo == 404) { _souDono = false; return; }
                // Next host check comes after 4 s while hosting in the lobby or viewing the queue,
                // after 60 s when in the queue's room outside lobby and menu, and after 20 s
                // otherwise. Non-404 errors use this spacing too.
                _proxDono = Time.unscaledTime + (SouHostNoLobby() || VendoAFila ? 4f :
                    _eraSalaDaFila && !NoLobby() && !NoMenu() ? 60f : 20f);
                if (r.Codigo != 200) return;
                _souDono = true;
                _dono = FilaApi.LerLista(r.Corpo);
            });
        }

        // quem não é host acompanha a lista quando ela interessa; o 400 da ponte é fila fechada
        if (vendoAFila || noLobby && _lives.Exists(l => l.Aberta) || _eraSalaDaFila)
        {
            // Hosts skip this, since the host poll already fills _dono; an unknown _souDono counts
            // as not host.
            if (!_souDono.GetValueOrDefault() && !_pedLista && agora >= _proxLista)
            {
                _pedLista = true;
                FilaApi.VerLista(r =>
                {
                    _pedLista = false;
                    // Any code other than 200 or 400 leaves both _lista and _filaFechada as they
                    // were.
                    _proxLista = Time.unscaledTime + (VendoAFila ? 5f : NoLobby() ? 8f : 60f);
                    if (r.Codigo == 200) { _lista = FilaApi.LerLista(r.Corpo); _filaFechada = false; }
                    else if (r.Codigo == 400) { _lista = null; _filaFechada = true; }
                });
            }
        }
    }

    /// <summary>
    /// Replies 401, 403 and 404 back off for 5 minutes and code 0 for 30 s. Anything else follows
    /// the server's ProximaEmSeg hint but never waits less than minimo.
    /// </summary>
    private static float Espera(FilaApi.Resposta r, int minimo) =>
        r.Codigo == 404 || r.Codigo == 401 || r.Codigo == 403 ? 300f
        : r.Codigo == 0 ? 30f
        : Math.Max(minimo, r.ProximaEmSeg);

    // o que mudou na minha vez vira a frase do cartão
    private void Mudou(FilaApi.Eu antes, FilaApi.Eu agora)
    {
        var vez = agora?.Vez;
        // Runs only when the turn carries both De and Para, and a smaller number is a better
        // place. Going from 7 to 5 gives "▲ subiu 2: reason", staying at 7 gives "▲ reason", and a
        // larger number gives "▼ reason". The line shows for 10 s.
        if (vez is { De: { } de, Para: { } para })
        {
            _mudanca = para < de ? $"▲ subiu {de - para}: {vez.Motivo}" :
                       para == de ? $"▲ {vez.Motivo}" :
                       $"▼ {vez.Motivo}";
            _mudancaAte = Time.unscaledTime + 10f;
        }
        // A null Eu or turn counts as the empty state, so losing the turn is logged as a change to
        // "-".
        string e = vez?.Estado ?? "";
        if (e != _estadoAntes)
        {
            // Only the embarque and chamado states call Piscar; every state change is logged.
            if (e == "embarque" || e == "chamado") Piscar();
            Log.LogInfo($"[fila] vez: {(_estadoAntes.Length == 0 ? "-" : _estadoAntes)} -> {(e.Length == 0 ? "-" : e)}");
            _estadoAntes = e;
        }
    }

    private readonly Tela _criar = new(), _editor = new();
    private int _escolhendo = -1;

    private readonly List<SpriteRenderer> _pontosDaRota = [];
    private readonly List<(Transform boneco, float desde)> _bonecosDaEstacao = [];
    private readonly List<SpriteRenderer> _luzesDaEstacao = [];
    private readonly Tela _carregando = new();
    private readonly List<Astro> _astros = [];
    private float _ceuT = 1f;
    private int _ceuDe = -99;
    private readonly List<(SpriteRenderer rend, Vector3 de, float depoisDe)> _riscos = [];
    private readonly Dictionary<string, PerdidoNaTela> _perdidos = [];
    private readonly List<(PoolablePlayer fic, float desde)> _vestindo = [];
    private string _estadoAntes = "";
    private readonly Tela _cartao = new(), _faixa = new(), _janela = new(), _explicacao = new();
    private int _cenaAtual = -1;
    private float _lobbyDesde = -1f;
    /// <summary>
    /// Tap targets pair a collider with its action. ToqueDireto reads them in order and prunes
    /// destroyed colliders from this list.
    /// </summary>
    private readonly List<(BoxCollider2D colisor, Action acao)> _toques = [];
    /// <summary>
    /// Starts at -10 so the first press can never fall inside the 0.4 s window.
    /// </summary>
    private float _ultimoDisparo = -10f;
    private float _larguraDoCartao = 3.7f;
    private readonly Dictionary<string, Encontro> _encontros = [];
    private readonly Tela _botaoLembrar = new();
    private readonly List<Ator> _atores = [];
    private readonly List<Transform> _votosNaTela = [];
    private float _cenaVel = 1f;
    private readonly Dictionary<int, Transform> _cartaoDe = [];
    private readonly Dictionary<int, int> _votosEm = [];

    private readonly List<Transform> _baloes = [];
    private readonly Tela _painelLiveTela = new();
    private float _painelAbertoEm = -10f;
    private readonly Tela _botaoFila = new();
    /// <summary>
    /// Keys are compared ignoring case.
    /// </summary>
    private readonly Dictionary<string, float> _chamadosVistos = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<byte> _noLobbyJa = [];
    private readonly List<Capsula> _capsulas = [];
    private int _foraMapa = -2;
    private readonly List<(SpriteRenderer rend, Color cor)> _pintados = [];

    private readonly List<Transform> _fogos = [];

    private readonly List<(SpriteRenderer rend, Vector3 de, float depoisDe)> _flocos = [];
    private readonly Dictionary<string, PerdidoNaTela> _noMenu = [];
    private readonly List<(string nome, Vector2 lugar)> _lugaresNoMenu = [];
    private float _prepararEm = -1f;
    /// <summary>
    /// Per-map arrays are sized from MapasDaFila, giving every queue map index its own slot.
    /// </summary>
    private readonly MapaReal[] _mapas = new MapaReal[MapasDaFila.Length];
    private int _mapaVisto = -1;
    private float _alturaAntes = 3f, _viagem = 1f, _duracao = 1f;
    private readonly Vector3[] _ondeMapa = new Vector3[MapasDaFila.Length],
                               _deMapa = new Vector3[MapasDaFila.Length],
                               _paraMapa = new Vector3[MapasDaFila.Length];
    private float _voo = 1f;
    private readonly List<float> _ceuTam = [];
    private int _mapaPerto = -99;

    private readonly List<Transform> _ceus = [], _motores = [];

    private readonly Dictionary<string, Tripulante> _tripulantes = [];
    private readonly List<string> _tirar = [];
    private readonly List<AlvoDoClique> _alvos = [];
    private readonly List<GameObject> _cantosEscondidos = [];
    private readonly List<PlayerControl> _bonecosEscondidos = [];
    private int _dentro = -1;
    private int _navesFeitas = -1;
    private readonly List<(Transform raiz, string texto, int lado)> _titulos = [];

    private readonly Transform[] _raizDoMapa = new Transform[5];
    private readonly List<SpriteRenderer> _riscosDaDobra = [];
    private readonly float[] _tamMapa = { 1f, 1f, 1f, 1f, 1f };
    private int _entrandoEm = -1;

    private float _tetoVisivel = 1f;
    private readonly HashSet<string> _vistosNaLista = [];
    private readonly List<Renderer> _desenhosDoMenu = [];
    private readonly List<Collider2D> _cliquesDoMenu = [];
    private readonly Tela _botaoMultiverso = new();
    private readonly List<SpriteRenderer> _luzesDoOvni = [];

    private readonly List<(SpriteRenderer rend, float depoisDe, Vector3 de)> _faiscas = [];
    private readonly List<SpriteRenderer> _tetoDaFila = [];
    /// <summary>
    /// Starts at home, so the distance test in Passo is false until the UFO moves.
    /// </summary>
    private Vector3 _ovniOnde = CasaDoOvni;
    private float _chamadoEm = -1f;
    private int _mapaAdiantado = -1;
    private readonly List<(SpriteRenderer rend, float fase)> _estrelasDaTela = [];
    private float _telaSai = -1f;
    private readonly Tela _botaoSentar = new();
    private int _cadeira = -1;
    private readonly Dictionary<byte, float> _naCadeiraDesde = [];
    private readonly HashSet<byte> _sentadosNaTela = [];
    private readonly List<byte> _saiuDaCadeira = [];
    private int _cadeiraMarcada = -1;
    private readonly List<Transform> _estrelasViagem = [];
    private readonly List<Transform> _fogosViagem = [];
    private float _viagemFim = -1f;
    private readonly List<Transform> _nuvensViagem = [];

    private void DesenharExplicacao(Transform pai)
    {
        // Refazer decides whether to rebuild; when it returns false, the existing screen is left
        // untouched.
        if (!Refazer(_explicacao, pai, "BelreRenFila_Explicacao", "2")) return;

        // _ordem is raised to 300 for this screen's pieces, and the finally block restores 200
        // even if drawing throws.
        _ordem = 300;
        try
        {
        var raiz = _explicacao.Raiz.transform;
        Moldura(raiz, Vector3.zero, new Vector2(7.8f, 4.9f));
        Texto(raiz, new Vector3(0, 2f, 0), "SUA VEZ FORA DO JOGO", 3.6f, Branco,
            TextAlignmentOptions.Center, new Vector2(7.2f, 0.55f), true, true);
        Texto(raiz, new Vector3(0, 1.5f, 0), "Veja a sua posição na fila por cima de outros apps.", 2f, Cinza,
            TextAlignmentOptions.Center, new Vector2(7, 0.36f), false, false);

        // tres momentos: a permissao, a chave ligada e a posição por cima dos apps
        string[] passos = ["TOQUE EM PERMITIR", "LIGUE A CHAVE", "PRONTO!"];
        for (int i = 0; i < 3; i++)
        {
            // Three panels centered on the middle one: i = 0, 1 and 2 give x = -2.45, 0 and 2.45.
            float x = (i - 1) * 2.45f;
            Vector3 p = new(x, 0.05f, 0);

            // uma maquete de celular por passo
            Placa(raiz, "Celular", p + new Vector3(0, 0, -0.004f), new Vector2(1.5f, 2f),
                new Color(0.62f, 0.65f, 0.7f));
            // Each part gets a slightly different z (phone -0.004, screen -0.007, contents -0.01
            // to -0.05), so the parts stack in that fixed depth order.
            Placa(raiz, "Tela", p + new Vector3(0, 0, -0.007f), new Vector2(1.36f, 1.86f),
                new Color(0.05f, 0.06f, 0.08f));

            if (i == 0) // a permissao
            {
                Placa(raiz, "Permitir", p + new Vector3(0, -0.2f, -0.01f), new Vector2(1.1f, 0.36f), BotaoForte);
                Texto(raiz, p + new Vector3(0, -0.2f, -0.02f), "PERMITIR", 1.7f, Branco,
                    TextAlignmentOptions.Center, new Vector2(1, 0.3f), true, true);
                Texto(raiz, p + new Vector3(0.3f, -0.62f, -0.02f), "▲", 3f, Ouro,
                    TextAlignmentOptions.Center, new Vector2(0.5f, 0.4f), true, false);
                Texto(raiz, p + new Vector3(0, 0.45f, -0.02f), "SUA VEZ FORA DO JOGO", 1f, Cinza,
                    TextAlignmentOptions.Center, new Vector2(1.2f, 0.2f), true, true);
            }
            else if (i == 1) // a chave de sobrepor a outros apps
            {
                Texto(raiz, p + new Vector3(0, 0.62f, -0.02f), "Sobrepor a outros apps", 1.1f, Cinza,
                    TextAlignmentOptions.Center, new Vector2(1.3f, 0.22f), false, false);
                Placa(raiz, "Linha", p + new Vector3(0, 0.05f, -0.01f), new Vector2(1.26f, 0.5f), FundoClaro);
                Texto(raiz, p + new Vector3(-0.22f, 0.05f, -0.02f), "BelreRen Mods", 1.2f, Branco,
                    TextAlignmentOptions.Left, new Vector2(0.75f, 0.24f), true, false);
                Placa(raiz, "Chave", p + new Vector3(0.38f, 0.05f, -0.02f), new Vector2(0.44f, 0.24f), Verde);
                Placa(raiz, "Bolinha", p + new Vector3(0.48f, 0.05f, -0.03f), new Vector2(0.2f, 0.2f), Branco);
                Texto(raiz, p + new Vector3(0.38f, -0.34f, -0.02f), "▲", 3f, Ouro,
                    TextAlignmentOptions.Center, new Vector2(0.5f, 0.4f), true, false);
            }
            else // a posição por cima dos outros apps
            {
                for (int k = 0; k < 3; k++)
                    Placa(raiz, "App", p + new Vector3(0, 0.55f - k * 0.38f, -0.01f), new Vector2(1.2f, 0.28f),
                        new Color(0.16f, 0.18f, 0.23f));
                Placa(raiz, "Bolha", p + new Vector3(0.05f, -0.5f, -0.02f), new Vector2(1.16f, 0.5f),
                    new Color(0.1f, 0.11f, 0.15f, 1));
                // An empty FilaApi.Linha is passed, so the mockup's figure is drawn from a default
                // line.
                Boneco(raiz, p + new Vector3(-0.32f, -0.53f, -0.03f), new FilaApi.Linha(), 0.14f, true);
                Texto(raiz, p + new Vector3(0.2f, -0.5f, -0.03f), "7º ▲2", 2f, Verde, TextAlignmentOptions.Center,
                    new Vector2(0.7f, 0.36f), true, true);
            }

            Placa(raiz, "Numero", p + new Vector3(-0.68f, 0.92f, -0.04f), new Vector2(0.42f, 0.42f), Ouro);
            Texto(raiz, p + new Vector3(-0.68f, 0.92f, -0.05f), (i + 1).ToString(), 2.2f,
                new Color(0.1f, 0.08f, 0), TextAlignmentOptions.Center, new Vector2(0.4f, 0.36f), true, true);
            Texto(raiz, p + new Vector3(0, -1.28f, 0), passos[i], 2.3f, i == 2 ? Verde : Branco,
                TextAlignmentOptions.Center, new Vector2(2.3f, 0.4f), true, true);
        }

        // The two buttons call FecharExplicacao and PermitirJanelinha below.
        Botao(raiz, "AGORA NÃO", new Vector3(-1.6f, -1.95f, -0.01f), new Vector2(2.2f, 0.55f), BotaoNeutro,
            FecharExplicacao, 1.5f);
        Botao(raiz, "PERMITIR", new Vector3(1.4f, -1.95f, -0.01f), new Vector2(2.8f, 0.55f), BotaoForte,
            PermitirJanelinha, 1.5f);

        Ancorar(_explicacao.Raiz, AspectPosition.EdgeAlignments.Center, new Vector3(0, 0, -70));
        }
        finally { _ordem = 200; }
    }

    private void FecharExplicacao()
    {
        // Clears the explanation flag and zeroes _olhar, so Passo redraws on the very next frame;
        // it also shows a hint on where to find the option later.
        _explicandoJanelinha = false;
        Log.LogInfo("[fila] janelinha: agora não");
        Avisar("Quando quiser, toque em JANELINHA no cartão da fila.");
        _olhar = 0;
    }

    private void PermitirJanelinha()
    {
        // Same as FecharExplicacao (flag cleared, redraw forced), but logs the choice and shows no
        // hint.
        _explicandoJanelinha = false;
        Log.LogInfo("[fila] janelinha: permitir");
        _olhar = 0;
    }
}
