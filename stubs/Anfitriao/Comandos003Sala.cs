// O papel do servidor do jogo diante do serviço web do BELREREN BR (stubs/ServidorBr), pelas rotas
// próprias do stand-in (/api/anfitriao/): o saguão e a partida como o jogo os vê (PUT a cada mudança,
// DELETE ao sair) e as linhas que o serviço põe no chat daquele saguão, que aparecem como balões onde o
// jogo mostra o chat. Mais o tempo de verdade: as respostas da rede chegam em segundos, não em quadros.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using InnerNet;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos003Sala
    {
        /// <summary>Onde está o serviço (padrão o host do código; SERVIDOR_BR no ambiente ou o comando servidor trocam).</summary>
        public static string Servico = Environment.GetEnvironmentVariable("SERVIDOR_BR") ?? "https://salas.example";

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Ligar()
        {
            Mundo.MontouSala += ServidorDoJogo.Garantir;
            Mundo.MontouPartida += ServidorDoJogo.Garantir;
            Anfitriao.Detalhes.Add(c => c is NotificationPopper n && n.Mensagens.Count > 0
                ? $"avisos=[{string.Join(" | ", n.Mensagens)}]" : null);
        }

        [Comando("servidor", "URL: onde o anfitrião conta o saguão ao serviço do BELREREN BR (padrão https://salas.example)")]
        static void Servidor(Anfitriao a, string arg)
        {
            if (!Uri.TryCreate(arg, UriKind.Absolute, out var u)) throw new ArgumentException($"endereço inválido: {arg}");
            Servico = u.ToString().TrimEnd('/');
        }

        [Comando("abrir", "configuracoes | ver: o host abre o menu de configurações do saguão; quem não hospeda, o painel de ver as configurações")]
        static void Abrir(Anfitriao a, string arg)
        {
            var hud = HudManager.Instance ?? throw new InvalidOperationException("sem saguão aberto");
            if (arg == "configuracoes") MenuDoDono(hud.transform);
            else if (arg == "ver") PainelDeVer(hud.transform);
            else throw new ArgumentException($"não há tela {arg} (configuracoes, ver)");
        }

        [Comando("clicar", "CAMINHO: clica no botão ativo cujo caminho (como em mostrar) termina em CAMINHO")]
        static void Clicar(Anfitriao a, string arg)
        {
            var b = Motor.Laco.Objetos().Where(g => g.activeInHierarchy && Motor.Laco.Caminho(g).EndsWith(arg, StringComparison.Ordinal))
                        .Select(g => g.GetComponent<PassiveButton>()).LastOrDefault(x => x != null && x.enabled)
                    ?? throw new ArgumentException($"nenhum botão ativo em {arg}");
            if (b.GetComponents<Collider2D>().Length > 0 && !b.GetComponents<Collider2D>().Any(c => c.enabled))
                throw new InvalidOperationException($"{arg} não aceita clique");
            b.OnClick.Invoke();
        }

        static TMPro.TextMeshPro Texto(string nome, Transform pai, string texto)
        {
            var t = new GameObject(nome).AddComponent<TMPro.TextMeshPro>();
            t.transform.SetParent(pai, false);
            t.text = texto;
            return t;
        }

        static T Botao<T>(string nome, Transform pai, string rotulo, float x, float y) where T : PassiveButton
        {
            var go = new GameObject(nome);
            go.transform.SetParent(pai, false);
            go.transform.localPosition = new Vector3(x, y, 0f);
            var b = go.AddComponent<T>();
            go.AddComponent<BoxCollider2D>().size = new Vector2(2.76f, 0.45f);
            var fundo = new GameObject("Background").AddComponent<SpriteRenderer>();
            fundo.transform.SetParent(go.transform, false);
            fundo.sprite = Mundo.SpriteEmBranco(276, 45);
            fundo.drawMode = SpriteDrawMode.Sliced;
            fundo.size = new Vector2(2.76f, 0.45f);
            if (rotulo != null) Texto("Text_TMP", go.transform, rotulo);
            return b;
        }

        /// <summary>
        /// O menu de configurações que o host abre no saguão: os botões das abas (predefinições, jogo,
        /// funções) e a aba do jogo com a sua lista (um cabeçalho, uma opção de ligar e uma de valor, que
        /// servem de molde). Montado desligado e ligado no fim: o OnEnable roda como no jogo.
        /// </summary>
        internal static GameSettingMenu MenuDoDono(Transform hud)
        {
            var go = new GameObject("GameSettingMenu");
            go.transform.SetParent(hud, false);
            go.SetActive(false);
            var m = go.AddComponent<GameSettingMenu>();
            m.GamePresetsButton = Botao<PassiveButton>("GamePresetsButton", go.transform, "Predefinições", -3.4f, 0.5f);
            m.GameSettingsButton = Botao<PassiveButton>("GameSettingsButton", go.transform, "Configurações do jogo", -3.4f, 0f);
            m.RoleSettingsButton = Botao<PassiveButton>("RoleSettingsButton", go.transform, "Configurações de função", -3.4f, -0.5f);
            m.GamePresetsButton.OnClick.AddListener((Action)(() => m.ChangeTab(0, false)));
            m.GameSettingsButton.OnClick.AddListener((Action)(() => m.ChangeTab(1, false)));
            m.RoleSettingsButton.OnClick.AddListener((Action)(() => m.ChangeTab(2, false)));
            m.PresetsTab = new GameObject("PRESETS TAB");
            m.PresetsTab.transform.SetParent(go.transform, false);
            m.RoleSettingsTab = new GameObject("ROLES TAB");
            m.RoleSettingsTab.transform.SetParent(go.transform, false);
            m.RoleSettingsTab.AddComponent<RolesSettingsMenu>();
            var aba = new GameObject("GAME SETTINGS TAB");
            aba.transform.SetParent(go.transform, false);
            var tab = m.GameSettingsTab = aba.AddComponent<GameOptionsMenu>();
            tab.scrollBar = aba.AddComponent<Scroller>();
            tab.settingsContainer = new GameObject("SliderInner").transform;
            tab.settingsContainer.SetParent(aba.transform, false);
            var cab = new GameObject("CategoryHeaderMasked(Clone)").AddComponent<CategoryHeaderMasked>();
            cab.transform.SetParent(tab.settingsContainer, false);
            cab.transform.localPosition = new Vector3(-0.9f, 2.1f, -2f);
            cab.Title = Texto("Title", cab.transform, "Configurações do jogo");
            cab.Background = new GameObject("LabelSprite").AddComponent<SpriteRenderer>();
            cab.Background.transform.SetParent(cab.transform, false);
            cab.Divider = new GameObject("DividerImage").AddComponent<SpriteRenderer>();
            cab.Divider.transform.SetParent(cab.transform, false);
            var liga = new GameObject("ToggleOption(Clone)").AddComponent<ToggleOption>();
            liga.transform.SetParent(tab.settingsContainer, false);
            liga.transform.localPosition = new Vector3(0.95f, 0.7f, -2f);
            liga.TitleText = Texto("Title Text", liga.transform, "Confirmar expulsões");
            var caixa = Botao<PassiveButton>("Toggle", liga.transform, null, 1.6f, 0f);
            liga.CheckMark = new GameObject("CheckMark").AddComponent<SpriteRenderer>();
            liga.CheckMark.transform.SetParent(caixa.transform, false);
            var valor = new GameObject("StringOption(Clone)").AddComponent<StringOption>();
            valor.transform.SetParent(tab.settingsContainer, false);
            valor.transform.localPosition = new Vector3(0.95f, 0.25f, -2f);
            valor.TitleText = Texto("Title Text", valor.transform, "Impostores");
            valor.ValueText = Texto("Value_TMP", valor.transform, "1");
            valor.MinusBtn = Botao<GameOptionButton>("MinusButton", valor.transform, "-", 1.1f, 0f);
            valor.PlusBtn = Botao<GameOptionButton>("PlusButton", valor.transform, "+", 2.1f, 0f);
            tab.Children.Add(liga);
            tab.Children.Add(valor);
            go.SetActive(true);
            return m;
        }

        /// <summary>O painel de ver as configurações de quem não hospeda: as duas abas e a lista de células.</summary>
        static void PainelDeVer(Transform hud)
        {
            var go = new GameObject("LobbyViewSettingsPane");
            go.transform.SetParent(hud, false);
            go.SetActive(false);
            var v = go.AddComponent<LobbyViewSettingsPane>();
            v.taskTabButton = Botao<PassiveButton>("OverviewTab", go.transform, "Configurações do jogo", -2f, 2.2f);
            v.rolesTabButton = Botao<PassiveButton>("RolesTabs", go.transform, "Funções", 1f, 2.2f);
            v.scrollBar = go.AddComponent<Scroller>();
            v.settingsContainer = new GameObject("SettingsContainer").transform;
            v.settingsContainer.SetParent(go.transform, false);
            var celula = new GameObject("ViewSettingsInfoPanel").AddComponent<ViewSettingsInfoPanel>();
            celula.transform.SetParent(go.transform, false);
            celula.titleText = Texto("titleText", celula.transform, "");
            celula.settingText = Texto("settingText", celula.transform, "");
            celula.background = new GameObject("background").AddComponent<SpriteRenderer>();
            celula.background.transform.SetParent(celula.transform, false);
            celula.gameObject.SetActive(false);
            v.infoPanelOrigin = celula;
            go.SetActive(true);
        }

        [Comando("esperar", "SEG: roda quadros no ritmo do relógio por SEG segundos (as respostas da rede chegam nesse tempo)")]
        static void Esperar(Anfitriao a, string arg)
        {
            int n = (int)Math.Round(double.Parse(arg, CultureInfo.InvariantCulture) * 60);
            var relogio = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < n; i++)
            {
                Motor.Laco.Quadro();
                int falta = (int)((i + 1) * 1000L / 60 - relogio.ElapsedMilliseconds);
                if (falta > 0) System.Threading.Thread.Sleep(falta);
            }
        }
    }

    /// <summary>
    /// O servidor do jogo falando com o serviço: a cada quadro compara o saguão com o último contado e,
    /// se mudou, manda o novo; a cada segundo busca as linhas para o chat. Um pedido de cada vez; as
    /// respostas voltam para a thread do jogo.
    /// </summary>
    public sealed class ServidorDoJogo : MonoBehaviour
    {
        public ServidorDoJogo() { }
        public ServidorDoJogo(IntPtr p) : base(p) { }

        static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
        readonly ConcurrentQueue<Action> _voltas = new();
        string _contado, _codigo;
        bool _mandando, _avisou;
        float _proxMensagens;

        public static void Garantir()
        {
            if (FindObjectOfType<ServidorDoJogo>() != null) return;
            var go = new GameObject("ServidorDoJogo");
            DontDestroyOnLoad(go);
            go.AddComponent<ServidorDoJogo>();
        }

        void Update()
        {
            while (_voltas.TryDequeue(out var f)) f();
            if (_mandando) return;
            var c = AmongUsClient.Instance;
            bool online = c != null && c.NetworkMode == NetworkModes.OnlineGame && c.GameId != 0
                          && c.GameState is InnerNetClient.GameStates.Joined or InnerNetClient.GameStates.Started;
            if (!online)
            {
                // Saiu do saguão: o serviço fica sabendo que ele fechou para este jogador.
                if (_codigo != null) Mandar(HttpMethod.Delete, "salas/" + _codigo, null, null);
                _codigo = _contado = null;
                return;
            }
            string codigo = GameCode.IntToGameName(c.GameId);
            string saguao = Saguao(c);
            if (codigo != _codigo || saguao != _contado)
            {
                _codigo = codigo; _contado = saguao;
                Mandar(HttpMethod.Put, "salas/" + codigo, saguao, null);
                return;
            }
            if (Time.unscaledTime < _proxMensagens) return;
            _proxMensagens = Time.unscaledTime + 1f;
            Mandar(HttpMethod.Get, $"salas/{codigo}/mensagens", null, Postar);
        }

        /// <summary>O saguão no formato da rota: cada jogador, quem hospeda, a partida e o mapa.</summary>
        internal static string Saguao(AmongUsClient c)
        {
            var eu = DestroyableSingleton<EOSManager>.InstanceExists ? DestroyableSingleton<EOSManager>.Instance.ProductUserId : null;
            bool partida = c.GameState == InnerNetClient.GameStates.Started;
            return JsonSerializer.Serialize(new
            {
                gameId = c.GameId,
                publica = false,
                emPartida = partida,
                mapa = partida && GameOptionsManager.Instance != null ? GameOptionsManager.Instance.CurrentGameOptions.MapId : 0,
                jogadores = PlayerControl.AllPlayerControls.ToArray().Where(p => p != null && p.Data != null).Select(p => new
                {
                    id = (int)p.PlayerId,
                    nome = p.Data.PlayerName,
                    puid = p == PlayerControl.LocalPlayer ? eu : null,
                    host = p.OwnerId == c.HostId,
                    mod = p == PlayerControl.LocalPlayer,
                    cor = p.Data.DefaultOutfit.ColorId,
                    impostor = p.Data.Role != null && p.Data.Role.TeamType == RoleTeamTypes.Impostor,
                    vivo = !p.Data.IsDead,
                    tasks = p.myTasks.Count(t => t != null && t.IsComplete),
                }),
            });
        }

        /// <summary>As linhas do serviço entram no chat do saguão, ditas por quem hospeda.</summary>
        static void Postar(string corpo)
        {
            var chat = HudManager.Instance != null ? HudManager.Instance.Chat : null;
            if (chat == null) return;
            var c = AmongUsClient.Instance;
            var host = PlayerControl.AllPlayerControls.ToArray().FirstOrDefault(p => p != null && p.OwnerId == c.HostId)
                       ?? PlayerControl.LocalPlayer;
            using var doc = JsonDocument.Parse(corpo);
            foreach (var m in doc.RootElement.GetProperty("mensagens").EnumerateArray())
                chat.AddChat(host, m.GetString());
        }

        void Mandar(HttpMethod metodo, string rota, string json, Action<string> depois)
        {
            _mandando = true;
            var pedido = new HttpRequestMessage(metodo, Comandos003Sala.Servico + "/api/anfitriao/" + rota);
            if (json != null) pedido.Content = new StringContent(json, Encoding.UTF8, "application/json");
            Task.Run(async () =>
            {
                string corpo = null, erro = null;
                try
                {
                    using var r = await _http.SendAsync(pedido);
                    if (r.IsSuccessStatusCode) corpo = await r.Content.ReadAsStringAsync();
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { erro = e.Message; }
                _voltas.Enqueue(() =>
                {
                    _mandando = false;
                    // Sem o serviço, avisa uma vez (até ele responder de novo).
                    if (erro != null && !_avisou) Debug.Log($"[anfitrião] serviço do BELREREN BR em {Comandos003Sala.Servico} não respondeu: {erro}");
                    _avisou = erro != null;
                    if (corpo != null && depois != null) depois(corpo);
                });
            });
        }
    }
}
