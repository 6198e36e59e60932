// Os comandos e o mundo da conta, dos amigos e da busca de jogos do 003 no anfitrião de exemplo: o que o
// menu do jogo tem aberto (a caixinha da conta com as estatísticas, o botão de amigos com a placa de
// pedidos, a lista de amigos com as suas abas e barras, a conta Epic com o boneco dela), a tela de
// procurar jogo com os cartões das salas públicas, e o que acontece fora deste PC: outras contas do
// serviço e o que o mod delas faz (pedir amizade, convidar), os saguões que outros hospedam no servidor
// do jogo, a equipe que responde um pedido de suporte, a área de transferência e o teclado do jogador.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using InnerNet;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos003Conta
    {
        const string Servico = "https://api.salas.example/api/";
        static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

        // As contas de outros PCs (nick → id, chave, puid) e os saguões que outros hospedam no servidor do jogo.
        static readonly Dictionary<string, (string Id, string Chave, string Puid)> _contas = new(StringComparer.OrdinalIgnoreCase);
        static readonly List<(string Codigo, string Dono, int Jogadores, bool Publica)> _salas = new();

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Ligar()
        {
            // Depois do menu que o Comandos003 monta (os inicializadores rodam na ordem dos arquivos).
            Mundo.MontouMenu += () => { Conta(); Menu(); };
            Anfitriao.Detalhes.Add(c => c is TextBoxTMP t ? $"caixa=\"{t.text}\"{(t.hasFocus ? " (foco)" : "")}" : null);
            Anfitriao.Detalhes.Add(c => c is GameContainer g ? $"sala={GameCode.IntToGameName(g.gameListing.GameId)}" : null);
        }

        static string[] Args(string a) => a.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        static TMPro.TextMeshPro Texto(string nome, Transform pai, string texto, float y = 0f)
        {
            var t = new GameObject(nome).AddComponent<TMPro.TextMeshPro>();
            t.transform.SetParent(pai, false);
            t.transform.localPosition = new Vector3(0f, y, 0f);
            t.text = texto;
            // Como no jogo: o texto vem com a malha que o desenha e o material da fonte.
            t.gameObject.AddComponent<MeshRenderer>();
            t.fontSharedMaterial = new Material(Shader.Find("TextMeshPro/Distance Field"));
            return t;
        }

        static SpriteRenderer Figura(string nome, Transform pai, float largura, float altura)
        {
            var s = new GameObject(nome).AddComponent<SpriteRenderer>();
            s.transform.SetParent(pai, false);
            s.sprite = Mundo.SpriteEmBranco((int)(largura * 100), (int)(altura * 100));
            s.drawMode = SpriteDrawMode.Sliced;
            s.size = new Vector2(largura, altura);
            s.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            return s;
        }

        static PassiveButton Botao(string nome, Transform pai, string rotulo, float x, float y, Action clique = null)
        {
            var go = new GameObject(nome);
            go.transform.SetParent(pai, false);
            go.transform.localPosition = new Vector3(x, y, 0f);
            var b = go.AddComponent<PassiveButton>();
            var area = go.AddComponent<BoxCollider2D>();
            area.size = new Vector2(1.2f, 0.4f);
            b.Colliders = new Il2CppReferenceArray<Collider2D>(new Collider2D[] { area });
            Figura("Background", go.transform, 1.2f, 0.4f);
            if (rotulo != null) Texto("Text_TMP", go.transform, rotulo).gameObject.AddComponent<TextTranslatorTMP>();
            if (clique != null) b.OnClick.AddListener(clique);
            return b;
        }

        /// <summary>A conta Epic do jogo e a aba dela, com o boneco do jogador (o molde das figuras da lista de amigos).</summary>
        static void Conta()
        {
            if (AccountManager.InstanceExists) return;
            var go = new GameObject("AccountManager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var am = go.AddComponent<AccountManager>();
            var aba = new GameObject("AccountTab");
            aba.transform.SetParent(go.transform, false);
            am.accountTab = aba.AddComponent<AccountTab>();
            var boneco = new GameObject("PlayerImage");
            boneco.transform.SetParent(aba.transform, false);
            am.accountTab.playerImage = boneco.AddComponent<PoolablePlayer>();
            var cos = new GameObject("Cosmetics").AddComponent<CosmeticsLayer>();
            cos.transform.SetParent(boneco.transform, false);
            var corpo = Figura("BodyForms", cos.transform, 0.8f, 1f);
            cos.currentBodySprite.BodySprite = corpo;
            cos.nameText = Texto("Names", cos.transform, "", 0.7f);
            aba.SetActive(false);
        }

        /// <summary>
        /// O que o menu do jogo tem além da coluna de botões: a caixinha da conta abre pelo botão "A minha
        /// conta" e traz as estatísticas; a janela de estatísticas (fechada); o botão de amigos com a placa
        /// de pedidos; a lista de amigos (o painel fechado).
        /// </summary>
        static void Menu()
        {
            var m = UnityEngine.Object.FindObjectOfType<MainMenuManager>()
                    ?? throw new InvalidOperationException("o menu principal não foi montado");
            m.myAccountButton.OnClick.AddListener((Action)(() => m.accountButtons.SetActive(!m.accountButtons.activeSelf)));
            Texto("Account_CTA", m.accountButtons.transform, AmongUs.Data.DataManager.Player.Customization.Name, 0.69f);
            var stats = Estatisticas(m.transform);
            m.accountStatsButton.OnClick.AddListener((Action)(() => stats.SetActive(true)));

            var ui = ListaDeAmigos();
            var amigos = Botao("FriendsListButton", m.transform, "Amigos", 3.5f, 2.4f, ui.Alternar);
            var faixa = new GameObject("NewRequestBanner").AddComponent<NewRequestBanner>();
            faixa.transform.SetParent(amigos.transform, false);
            faixa.transform.localPosition = new Vector3(0f, -0.4f, 0f);
            faixa.activeBanner = new GameObject("NewRequestActive");
            faixa.inactiveBanner = new GameObject("NewRequestInactive");
            foreach (var (b, texto) in new[] { (faixa.activeBanner, "NEW REQUEST"), (faixa.inactiveBanner, "NEW REQUEST") })
            {
                b.transform.SetParent(faixa.transform, false);
                Figura("Banner", b.transform, 1.6f, 0.3f);
                Texto("Text_TMP", b.transform, texto);
            }
            faixa.text = faixa.inactiveBanner.GetComponentInChildren<TMPro.TextMeshPro>();
            faixa.activeBanner.SetActive(false);
        }

        /// <summary>A janela de estatísticas do jogo: fundo, título, texto, fechar e as abas Estatísticas e Funções.</summary>
        static GameObject Estatisticas(Transform menu)
        {
            var go = new GameObject("StatsPopup");
            go.transform.SetParent(menu, false);
            go.SetActive(false);
            var fundo = Figura("Background", go.transform, 6f, 4.2f);
            fundo.gameObject.AddComponent<BoxCollider2D>().size = new Vector2(6f, 4.2f);
            Texto("Title_TMP", go.transform, "Estatísticas", 2.2f).gameObject.AddComponent<TextTranslatorTMP>();
            var s = go.AddComponent<StatsPopup>();
            s.StatsText = Texto("StatsText_TMP", go.transform, "", 0.3f);
            Botao("CloseButton", go.transform, "X", -2.8f, 2.0f, () => go.SetActive(false));
            Botao("GameStatsButton", go.transform, "Estatísticas", -1f, -2.1f, () => s.MostrarAba(0));
            Botao("RoleStatsButton", go.transform, "Funções", 1f, -2.1f, () => s.MostrarAba(1));
            return go;
        }

        /// <summary>
        /// A lista de amigos do jogo: o objeto fica na cena e o painel "Menu" abre e fecha. As abas do jogo
        /// (amigos, recentes, bloqueados, saguão), o vidro do celular, as listas com título, máscara e
        /// rolagem, o botão "All Friends", a caixa de adicionar amigo e o molde da barra de amigo.
        /// </summary>
        static FriendsListUI ListaDeAmigos()
        {
            var go = new GameObject("FriendsListUI");
            var ui = go.AddComponent<FriendsListUI>();
            ui.YStart = -0.9f; ui.YOffset = 0.6f;
            var painel = new GameObject("Menu").transform;
            painel.SetParent(go.transform, false);
            var abas = new GameObject("Tabs").transform;
            abas.SetParent(painel, false);
            abas.localPosition = new Vector3(0f, 2.6f, 0f);
            var fone = new GameObject("PhoneUI").transform;
            fone.SetParent(painel, false);
            foreach (var n in new[] { "baseGlass", "White Grade", "Header Grade" }) Figura(n, fone, 6.5f, 6f);
            var conteudo = new GameObject("Tab Contents").transform;
            conteudo.SetParent(painel, false);
            Figura("FriendsListMask", conteudo, 6f, 4.5f);

            var botoes = new List<FriendsListUI.FriendsListTabButton>();
            string[] nomes = { "AUFriendsTab", "Recent Players", "BlockedPlayersTab", "Lobby Players", "Lobby Inactive" };
            string[] listas = { "AU Friends", "Recent", "Blocked" };
            for (int i = 0; i < nomes.Length; i++)
            {
                var b = Botao(nomes[i], abas, null, -2.2f + i * 1.3f, 0f);
                b.transform.Find("Background").name = "Tab Background";
                var brilho = Figura("Gradient", b.transform, 1.2f, 0.4f);
                var icone = Figura("Icon", b.transform, 0.3f, 0.3f);
                if (i >= listas.Length) { b.gameObject.SetActive(i == 4); continue; }
                var lista = Lista(listas[i], conteudo, i == 0);
                int aba = i;
                b.OnClick.AddListener((Action)(() => ui.OpenTab(aba)));
                botoes.Add(new FriendsListUI.FriendsListTabButton
                {
                    tabObject = lista, button = b,
                    selectedSprites = new Il2CppReferenceArray<SpriteRenderer>(new[] { icone, brilho }),
                });
                lista.SetActive(i == 0);
            }
            ui.Tabs = new Il2CppReferenceArray<FriendsListUI.FriendsListTabButton>(botoes.ToArray());
            ui.selectedTab = 0;
            for (int i = 0; i < botoes.Count; i++) botoes[i].selectedSprites[1].color = i == 0 ? Color.white : Color.gray;

            var caixa = new GameObject("AddFriendArea");
            caixa.transform.SetParent(painel, false);
            caixa.AddComponent<RectTransform>();
            caixa.transform.localPosition = new Vector3(0f, -2.6f, 0f);
            ui.AddFriendArea = caixa.AddComponent<TextBoxTMP>();
            ui.AddFriendArea.characterLimit = 10;
            ui.AddFriendArea.outputText = Texto("Text", caixa.transform, "");
            ui.AddFriendArea.placeholderText = Texto("Placeholder", caixa.transform, "Adicionar amigo");
            var foco = caixa.AddComponent<PassiveButton>();
            foco.OnClick.AddListener((Action)ui.AddFriendArea.GiveFocus);
            Figura("Background", caixa.transform, 3f, 0.45f);

            var barra = new GameObject("OnlineFriendBar");
            barra.transform.SetParent(go.transform, false);
            var o = ui.OnlineFriendBar = barra.AddComponent<OnlineFriendBar>();
            Figura("Background", barra.transform, 4.6f, 0.55f);
            foreach (var n in new[] { "PlatformBubbleProfileButton", "StatusSprite", "Inactive" }) Figura(n, barra.transform, 0.3f, 0.3f);
            o.SenderName = Texto("SenderName", barra.transform, "");
            o.text = o.SenderName;
            Botao("Remove", barra.transform, "-", 2.1f, 0f);
            Botao("Block", barra.transform, "x", 2.9f, 0f);
            o.LobbyInviteButton = Botao("LobbyInviteButton", barra.transform, "Convidar", 2.9f, 0f);
            barra.AddComponent<UIScrollbarHelper>();
            barra.SetActive(false);
            painel.gameObject.SetActive(false);
            return ui;
        }

        /// <summary>Uma lista do painel: título, máscara da área das linhas, rolagem e (na de amigos) o botão "All Friends".</summary>
        static GameObject Lista(string nome, Transform pai, bool comBotao)
        {
            var go = new GameObject(nome);
            go.transform.SetParent(pai, false);
            go.transform.localPosition = new Vector3(-1f, 1.8f, 0f);
            Texto("Title", go.transform, nome.ToUpperInvariant(), 0.5f).gameObject.AddComponent<TextTranslatorTMP>();
            var mascara = Figura("MaskArea", go.transform, 6f, 3.8f);
            mascara.transform.localPosition = new Vector3(0f, -2.4f, 0f);
            mascara.gameObject.AddComponent<BoxCollider2D>().size = new Vector2(6f, 3.8f);
            var rol = new GameObject("Scroller").AddComponent<Scroller>();
            rol.transform.SetParent(go.transform, false);
            rol.Inner = new GameObject("Inner").transform;
            rol.Inner.SetParent(rol.transform, false);
            new GameObject("Linha do jogo").transform.SetParent(rol.Inner, false);
            if (comBotao) Botao("All Friends", go.transform, "Todos", 2.6f, 0.5f);
            return go;
        }

        // ---------------------------------------------------------------- fora deste PC

        static JsonElement Mandar(HttpMethod metodo, string url, object corpo, string chave = null)
        {
            using var p = new HttpRequestMessage(metodo, url);
            if (chave != null) p.Headers.TryAddWithoutValidation("Authorization", "Bearer " + chave);
            if (corpo != null) p.Content = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json");
            using var r = _http.Send(p);
            var texto = new StreamReader(r.Content.ReadAsStream()).ReadToEnd();
            if (!r.IsSuccessStatusCode) throw new InvalidOperationException($"{url}: {(int)r.StatusCode} {texto}");
            return texto.Length > 0 ? JsonDocument.Parse(texto).RootElement.Clone() : default;
        }

        static (string Id, string Chave, string Puid) Outra(string nick) =>
            _contas.TryGetValue(nick, out var c) ? c : throw new ArgumentException($"não há conta {nick} (outra-conta)");

        [Comando("outra-conta", "NICK [criador] [minha]: uma conta no site do serviço, de outra pessoa (outro PC e outro id Epic) ou, com minha, do id Epic deste jogo; a chave fica no site (copiar chave-de NICK)")]
        static void OutraConta(Anfitriao a, string arg)
        {
            var p = Args(arg);
            string puid = p.Contains("minha") ? EOSManager.Instance.ProductUserId : "outro-" + p[0].ToLowerInvariant();
            var c = Mandar(HttpMethod.Post, Servico + "anfitriao/contas", new { nick = p[0], puid, criador = p.Contains("criador") });
            _contas[p[0]] = (c.GetProperty("id").GetString(), c.GetProperty("chave").GetString(), puid);
            a.Saida.WriteLine($"[anfitrião] conta de {p[0]}: {c.GetProperty("id").GetString()}, código de amigo {c.GetProperty("codigoDeAmigo").GetString()}");
        }

        [Comando("como", "NICK pedir|aceitar|convidar ALVO: o mod da outra conta acha ALVO pela busca e pede amizade, aceita o pedido dele ou o convida para o saguão")]
        static void Como(Anfitriao a, string arg)
        {
            var p = Args(arg);
            var quem = Outra(p[0]);
            var achado = Mandar(HttpMethod.Post, Servico + "mod/amigos/busca", new { termo = p[2] }, quem.Chave)
                .GetProperty("resultados").EnumerateArray().FirstOrDefault(x => x.GetProperty("nome").GetString() == p[2]);
            if (achado.ValueKind != JsonValueKind.Object) throw new ArgumentException($"{p[0]} não acha {p[2]} na busca");
            string id = achado.GetProperty("id").GetString();
            string rota = p[1] switch
            {
                "pedir" => $"amigos/{id}/pedir",
                "aceitar" => $"amigos/pedidos/{id}/aceitar",
                "convidar" => $"amigos/{id}/convite",
                _ => throw new ArgumentException($"não há ação {p[1]} (pedir, aceitar, convidar)"),
            };
            Mandar(HttpMethod.Post, Servico + "mod/" + rota, new { }, quem.Chave);
            a.Saida.WriteLine($"[anfitrião] {p[0]}: {p[1]} {p[2]}");
        }

        [Comando("sala-de", "NICK CODIGO [publica]: outra pessoa hospeda um saguão de 4 no servidor do jogo (público aparece em procurar)")]
        static void SalaDe(Anfitriao a, string arg)
        {
            var p = Args(arg);
            var dono = Outra(p[0]);
            string codigo = p[1].ToUpperInvariant();
            bool publica = p.Length > 2 && p[2] == "publica";
            var jogadores = Enumerable.Range(0, 4).Select(i => new
            {
                id = i, nome = i == 0 ? p[0] : "Jogador " + i, puid = i == 0 ? dono.Puid : null, host = i == 0, mod = i == 0, cor = i, vivo = true,
            });
            Mandar(HttpMethod.Put, Servico + "anfitriao/salas/" + codigo,
                new { gameId = GameCode.GameNameToInt(codigo), publica, emPartida = false, mapa = 0, jogadores });
            _salas.RemoveAll(s => s.Codigo == codigo);
            _salas.Add((codigo, p[0], 4, publica));
            a.Saida.WriteLine($"[anfitrião] servidor do jogo: {p[0]} hospeda {codigo}{(publica ? " (pública)" : "")}");
        }

        [Comando("procurar", ": abre a tela de procurar jogo, com um cartão por saguão público do servidor do jogo e o painel de detalhes (fechado)")]
        static void Procurar(Anfitriao a, string arg)
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene("FindGame");
            var go = new GameObject("FindAGameManager");
            var f = go.AddComponent<FindAGameManager>();
            var cartoes = new List<GameContainer>();
            foreach (var (s, i) in _salas.Where(s => s.Publica).Select((s, i) => (s, i)))
            {
                var c = new GameObject("GameContainer" + i).AddComponent<GameContainer>();
                c.transform.SetParent(go.transform, false);
                c.transform.localPosition = new Vector3(0f, 2f - i * 0.9f, 0f);
                var dentro = new GameObject("Container").transform;
                dentro.SetParent(c.transform, false);
                Figura("BorderBackground", dentro, 9.6f, 0.7f);
                TMPro.TextMeshPro Etiqueta(string nome, float x)
                {
                    var fundo = Figura(nome + "Background", c.transform, 1.5f, 0.3f);
                    fundo.transform.localPosition = new Vector3(x, 0f, 0f);
                    return Texto(nome, fundo.transform, "");
                }
                c.tag1 = Etiqueta("Tag1", 2f);
                c.tag2 = Etiqueta("Tag2", 3.7f);
                c.nameText = Texto("NameText", c.transform, "");
                c.gameListing = new GameListing { GameId = GameCode.GameNameToInt(s.Codigo), HostName = s.Dono, TrueHostName = s.Dono, PlayerCount = (byte)s.Jogadores };
                c.SetupGameInfo();
                var b = c.gameObject.AddComponent<PassiveButton>();
                c.gameObject.AddComponent<BoxCollider2D>().size = new Vector2(9.6f, 0.7f);
                var este = c;
                b.OnClick.AddListener((Action)(() => f.MostrarMais(este)));
                cartoes.Add(c);
            }
            f.gameContainers = new Il2CppReferenceArray<GameContainer>(cartoes.ToArray());

            var mais = new GameObject("FindGameMoreInfoPopup");
            mais.transform.SetParent(go.transform, false);
            var pm = f.findGameMoreInfoPopUp = mais.AddComponent<FindGameMoreInfoPopup>();
            var titulo = new GameObject("TitleSettings").transform;
            titulo.SetParent(mais.transform, false);
            titulo.localPosition = new Vector3(-2f, 1.5f, 0f);
            pm.titleText = Texto("Text", titulo, "");
            var filtros = new GameObject("ClassicFilters").transform;
            filtros.SetParent(mais.transform, false);
            filtros.localPosition = new Vector3(1f, 0.5f, 0f);
            var papeis = new GameObject("FiltersRoles").transform;
            papeis.SetParent(filtros, false);
            Texto("Text", papeis, "Funções", 0.2f);
            Texto("Text2", papeis, "Padrão", -0.2f);
            Botao("Join Game", mais.transform, "Entrar", 0f, -1.2f, () =>
            {
                var cliente = Mundo.Cliente();
                cliente.StartCoroutine(cliente.CoJoinOnlineGameFromCode(pm.gameListing.GameId, true));
            });
            Botao("CloseButton", mais.transform, "X", 3f, 1.5f, () => mais.SetActive(false));
            mais.SetActive(false);
        }

        [Comando("tocar", "ROTULO: clica onde está escrito ROTULO (o botão mais à frente naquele ponto; do último texto assim que está num botão)")]
        static void Tocar(Anfitriao a, string arg)
        {
            var textos = Motor.Laco.Objetos().Where(g => g.activeInHierarchy).Select(g => g.GetComponent<TMPro.TextMeshPro>())
                .Where(t => t != null && t.text == arg).Reverse().ToList();
            if (textos.Count == 0) throw new ArgumentException($"nada escrito {arg} na tela");
            var botoes = Motor.Laco.Objetos().Where(g => g.activeInHierarchy).Select(g => g.GetComponent<PassiveButton>())
                .Where(x => x != null && x.enabled).ToList();
            var b = textos.Select(t => (Vector2)t.transform.position)
                        .Select(p => botoes.Where(x => x.GetComponents<Collider2D>().Any(c => c.enabled && c.OverlapPoint(p)))
                            .OrderBy(x => x.transform.position.z).FirstOrDefault())
                        .FirstOrDefault(x => x != null)
                    ?? throw new ArgumentException($"{arg} não é botão");
            b.OnClick.Invoke();
        }

        [Comando("digitar", "TEXTO: o jogador digita na caixa de texto que tem o foco (o texto dela passa a ser esse)")]
        static void Digitar(Anfitriao a, string arg)
        {
            var caixa = UnityEngine.Object.FindObjectsOfType<TextBoxTMP>().LastOrDefault(t => t.hasFocus)
                        ?? throw new InvalidOperationException("nenhuma caixa de texto com o foco (clique nela antes)");
            caixa.SetText(arg);
        }

        [Comando("copiar", "TEXTO | chave-de NICK: põe o texto (ou a chave que o site deu à outra conta) na área de transferência do PC")]
        static void Copiar(Anfitriao a, string arg)
        {
            var p = Args(arg);
            GUIUtility.systemCopyBuffer = p.Length == 2 && p[0] == "chave-de" ? Outra(p[1]).Chave : arg;
        }

        [Comando("equipe-br", "TEXTO: a equipe do suporte responde o último pedido da conta deste PC")]
        static void Equipe(Anfitriao a, string arg)
        {
            var arquivo = Path.Combine(Application.persistentDataPath, "BelreRen BR", "chave-da-conta.txt");
            var chave = File.Exists(arquivo) ? File.ReadAllText(arquivo).Trim() : throw new InvalidOperationException("sem chave neste PC");
            var pedido = Mandar(HttpMethod.Get, Servico + "mod/suporte", null, chave).GetProperty("pedidos").EnumerateArray().FirstOrDefault();
            if (pedido.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("a conta não tem pedido de suporte");
            string id = pedido.GetProperty("id").GetString();
            Mandar(HttpMethod.Post, Servico + "anfitriao/suporte/" + id + "/equipe", new { texto = arg });
            a.Saida.WriteLine($"[anfitrião] equipe respondeu o pedido {id}");
        }
    }
}
