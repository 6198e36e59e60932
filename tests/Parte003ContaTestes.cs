/*
 * Tests the game account, friends and game-search features on the menu by driving the example host
 * with scripted command lines against the account service fixture bound to port 443. Each test
 * first calls Carregar, which builds a fresh temporary folder, can register an account over HTTP
 * and store its key there, resets the account window's static fields and then loads the plug-ins.
 * Menu must come after Carregar, because it hands the Epic login the `_puid` that Carregar just
 * made. The tests read on-screen TextMeshPro text through Cena, and each one clears the current
 * key in `finally` so the next test does not inherit it. The last test calls the AmigosApi parsers
 * directly, with no host.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using GarroTo.Servidor;
using Xunit;

namespace Testes;

// A conta do BELREREN BR no menu (a janela da conta, as abas das estatísticas, a chave colada e a de outra
// conta), os amigos (painel, placa, convite, entrar no saguão do amigo) e os enfeites da busca de jogos,
// contra o stand-in do serviço na 443.
[Collection("cena")]
public class Parte003ContaTestes : IClassFixture<ServidorNa443>
{
    /// <summary>
    /// One client shared by every test, used only to register accounts before the plug-ins load;
    /// its calls block with `.Result`, so setup stays synchronous.
    /// </summary>
    static readonly HttpClient _http = new();

    // Cada teste com nicks seus: as contas de um teste ficam no serviço para o próximo.
    static string Nick(string nome) => nome + Guid.NewGuid().ToString("N")[..4];

    /// <summary>
    /// Carrega os plug-ins numa pasta nova. Com <paramref name="nick"/>, a conta do jogo já tem a chave
    /// guardada neste PC (como a que o site deu ou a ligação pelo jogo deixou); com <paramref name="visto"/>,
    /// a marca dos avisos vistos de uma vez anterior.
    /// </summary>
    static Anfitriao.Anfitriao Carregar(StringWriter saida, string nick = null, string visto = null)
    {
        // A new GUID per call keeps each load's files apart. The data folder sits beside the
        // BepInEx folder that is later passed to `a.Carregar`.
        var raiz = Path.Combine(Path.GetTempPath(), "parte003conta-" + Guid.NewGuid().ToString("N"));
        // A new id on every load: `teste-` plus 12 hex characters. The account registered below
        // uses the same id that Menu later sets on EOSManager, so the game's login and the service
        // account line up.
        _puid = "teste-" + Guid.NewGuid().ToString("N")[..12];
        var dados = Path.Combine(raiz, "dados", "BelreRen BR");
        Directory.CreateDirectory(dados);
        // Only with a nick is an account created. The `chave` property of the JSON response is
        // written as the stored key; if the response lacks it, `GetProperty` throws and the test
        // fails during setup.
        if (nick != null)
        {
            var r = _http.PostAsync("https://api.salas.example/api/anfitriao/contas",
                new StringContent(JsonSerializer.Serialize(new { nick, puid = _puid }), Encoding.UTF8, "application/json")).Result;
            File.WriteAllText(Path.Combine(dados, "chave-da-conta.txt"),
                JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement.GetProperty("chave").GetString());
        }
        // The marker is written as given, so `"0"` makes any notice on the service count as
        // unseen.
        if (visto != null) File.WriteAllText(Path.Combine(dados, "avisos-vistos.txt"), visto);
        var a = new Anfitriao.Anfitriao(saida);
        // Pulses left by earlier loads are removed before this load creates its own.
        Cena.TirarPulsos();
        // O que a janela da conta guarda por processo: a marca dos avisos vistos, os dados e as esperas da conta anterior.
        foreach (var (campo, valor) in new (string, object)[] { ("_avisoVisto", long.MinValue), ("_dados", null), ("_avisos", null), ("_avisosEm", -999f), ("_pedidoEm", -999f) })
            typeof(ContaBelrerenBr).GetField(campo, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, valor);
        // Loading comes last, after the files and the static resets are in place, so the plug-in
        // starts from this folder's key and marker rather than from values left in the process.
        a.Carregar(Path.Combine(raiz, "BepInEx"));
        return a;
    }

    /// <summary>
    /// Static because Carregar writes it and Menu reads it. Tests in the `cena` collection run one
    /// at a time, so one value at a time is enough.
    /// </summary>
    static string _puid;

    /// <summary>O menu do jogo, logado na conta Epic do teste, na região do servidor.</summary>
    static void Menu(Anfitriao.Anfitriao a)
    {
        // The user id is set only after the menu scene is loaded and before the 90 frames and the
        // region switch, so the account lookups that follow use this test's id.
        Rodar(a, "cena menu");
        EOSManager.Instance.ProductUserId = _puid;
        Rodar(a, "quadros 90", "regiao BelreRen BR");
    }

    /// <summary>
    /// Runs commands without echo, unlike the helper in the first-person tests.
    /// </summary>
    static void Rodar(Anfitriao.Anfitriao a, params string[] linhas) => Cena.Rodar(a, linhas);

    static TMPro.TextMeshPro[] Textos(string caminho) => Cena.Textos(caminho);

    /// <summary>
    /// A substring match over every text under the path, so the expected text may be only part of a
    /// longer label.
    /// </summary>
    static bool Escrito(string caminho, string texto) => Textos(caminho).Any(t => t.text.Contains(texto));

    [Fact]
    public void ChaveDaContaRecusaOQueNaoEChaveEGuardaAColada()
    {
        var a = Carregar(new StringWriter());
        Menu(a);
        try
        {
            string voce = Nick("Voce");
            // No key is stored in this folder, so the window opens on its missing-key message.
            Rodar(a, $"outra-conta {voce} minha", "clicar AccountButton", "clicar BelreRenBr_ContaBelrerenBr", "quadros 30");
            Assert.True(Escrito("BelreRenBr_JanelaDaConta", "Sem a chave da conta neste PC."));
            // Pasting `abc` is rejected, and `SalaApi.TemChave` stays false, so a bad paste never
            // replaces the key.
            Rodar(a, "tocar Chave da conta", "copiar abc", "tocar COLAR");
            Assert.True(Escrito("BelreRenBrContaPopup", "Isso não é uma chave da conta."));
            Assert.False(SalaApi.TemChave);
            Rodar(a, $"copiar chave-de {voce}", "tocar COLAR");
            Assert.True(Escrito("BelreRenBrContaPopup", "Chave guardada neste PC."));
            // The clipboard, the key in use and the key read back from PcCofre must all be the
            // same string, which shows the pasted key was both applied and saved.
            Assert.Equal(UnityEngine.GUIUtility.systemCopyBuffer, SalaApi.ChaveDeAgora);
            Assert.Equal(SalaApi.ChaveDeAgora, PcCofre.Ler());
        }
        finally { SalaApi.TrocarChave(null); }
    }

    [Fact]
    public void JanelaDaContaMostraAContaOsAvisosComAMarcaDeVistoEAsDuvidas()
    {
        string voce = Nick("Voce"), bia = Nick("Bia");
        // Da última vez, nenhum aviso tinha chegado; o pedido da Bia chega antes deste menu.
        var a = Carregar(new StringWriter(), voce, visto: "0");
        try
        {
            Rodar(a, $"outra-conta {bia}", $"como {bia} pedir {voce}");
            Menu(a);
            Rodar(a, "esperar 1", "clicar AccountButton");
            // The badge on the account button counts that single unseen request.
            Assert.Equal("1", Textos("BelreRenBr_Bolinha/Numero").Single().text);
            // Com aviso novo a janela abre nos avisos; ao desenhá-los, a marca de visto vai ao arquivo.
            Rodar(a, "clicar BelreRenBr_ContaBelrerenBr", "esperar 1");
            Assert.True(Escrito("BelreRenBr_JanelaDaConta", bia + " quer ser seu amigo."));
            var vistos = Path.Combine(UnityEngine.Application.persistentDataPath, "BelreRen BR", "avisos-vistos.txt");
            // Once the notices are drawn, the marker file no longer holds `"0"`.
            Assert.NotEqual("0", File.ReadAllText(vistos));
            Rodar(a, "tocar Conta", "esperar 1");
            Assert.True(Escrito("BelreRenBr_JanelaDaConta", voce));
            // The friend code is the nick in lower case followed by `#`.
            Assert.True(Escrito("BelreRenBr_JanelaDaConta", "Código de amigo: " + voce.ToLowerInvariant() + "#"));
            Rodar(a, "tocar Dúvidas", "esperar 1");
            Assert.True(Escrito("BelreRenBr_JanelaDaConta", "Como ligo a minha conta no jogo?"));
        }
        finally { SalaApi.TrocarChave(null); }
    }

    [Fact]
    public void SuporteSugereADuvidaAntesAbreOPedidoMostraARespostaDaEquipeResponderEFechar()
    {
        var a = Carregar(new StringWriter(), Nick("Voce"));
        Menu(a);
        try
        {
            // A whole support flow: open the third account tab, start a "Problema" request, type a
            // title and message into their boxes, then send.
            Rodar(a, "clicar AccountButton", "clicar BelreRenBr_ContaBelrerenBr", "esperar 1", "clicar BelreRenBr_AbaDaConta_2", "esperar 1",
                "tocar Novo pedido", "esperar 1", "tocar Problema", "quadros 2",
                "clicar BelreRenBr_CaixaDoTitulo/BelreRenBr_Toque", "digitar Minha conta sumiu",
                "clicar BelreRenBr_CaixaDaMensagem/BelreRenBr_Toque", "digitar Liguei minha conta no jogo e ela sumiu do menu.",
                "quadros 2", "tocar Enviar pedido", "esperar 1");
            // A dúvida que fala da mesma coisa vem antes do pedido.
            Assert.True(Escrito("BelreRenBr_JanelaDaConta", "RESPOSTA RÁPIDA"));
            Assert.True(Escrito("BelreRenBr_JanelaDaConta", "Como ligo a minha conta no jogo?"));
            // Turning down the suggested answer sends the request anyway.
            Rodar(a, "tocar Não, enviar", "esperar 1");
            Assert.True(Escrito("BelreRenBr_JanelaDaConta", "Pedido enviado!"));
            // A team reply is posted from outside, then the list is reopened so the request shows
            // as answered.
            Rodar(a, "equipe-br Ligue de novo pelo jogo num saguão.", "tocar Voltar", "esperar 1");
            Assert.True(Escrito("BelreRenBr_JanelaDaConta", "RESPONDIDO"));
            Rodar(a, "clicar BelreRenBr_JanelaDaConta/BelreRenBr_Toque", "esperar 1", "clicar BelreRenBr_CaixaDaResposta/BelreRenBr_Toque",
                "digitar Obrigado, deu certo.", "tocar Enviar", "esperar 1");
            Assert.True(Escrito("BelreRenBr_JanelaDaConta", "Ligue de novo pelo jogo num saguão."));
            Assert.True(Escrito("BelreRenBr_JanelaDaConta", "Obrigado, deu certo."));
            Rodar(a, "tocar Fechar pedido", "tocar Confirmar?", "esperar 1");
            // The service is checked directly with the current key as bearer token. The first
            // request must be closed and hold 3 messages: the user's opening message, the team
            // reply and the user's answer.
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new("Bearer", SalaApi.ChaveDeAgora);
            var pedido = JsonDocument.Parse(http.GetStringAsync("https://salas.example/api/mod/suporte").Result).RootElement.GetProperty("pedidos")[0];
            Assert.Equal("fechado", pedido.GetProperty("estado").GetString());
            Assert.Equal(3, pedido.GetProperty("mensagens").GetInt32());
        }
        finally { SalaApi.TrocarChave(null); }
    }

    [Fact]
    public void EstatisticasGanhamAsAbasBelrerenBrERankingComAsSubAbas()
    {
        string voce = Nick("Voce");
        var a = Carregar(new StringWriter(), voce);
        Menu(a);
        try
        {
            // The custom stats tab shows the account nick and the all-time ranking heading.
            Rodar(a, "clicar AccountButton", "clicar StatsButton", "quadros 30", "clicar BelreRenBr_AbaBelrerenBr", "esperar 1");
            Assert.True(Escrito("StatsPopup", voce));
            Assert.True(Escrito("StatsPopup", "Ranking de sempre"));
            // While the custom tab is shown, the game's own stats text object is inactive.
            Assert.False(Motor.Laco.Objetos().Single(g => g.name == "StatsText_TMP").activeSelf);
            Rodar(a, "clicar BelreRenBr_AbaRanking", "esperar 1", "clicar BelreRenBr_Ranking_raros", "esperar 1");
            // Duas colunas de dez e a linha própria: a conta está na lista de raros, com os seus pontos.
            Assert.True(Motor.Laco.Objetos().Single(g => g.name == "BelreRenBr_Ranking_semana").activeInHierarchy);
            Assert.True(Escrito("StatsPopup", voce));
            // A freshly created account appears in its own row with 0 points.
            Assert.True(Escrito("StatsPopup", "0 pts"));
            Rodar(a, "clicar RoleStatsButton", "quadros 30");
            Assert.True(Escrito("StatsPopup", "Vitórias com cada função"));
        }
        finally { SalaApi.TrocarChave(null); }
    }

    [Fact]
    public void PainelDeAmigosAceitaOPedidoEABuscaVaziaOuCurtaAvisa()
    {
        string voce = Nick("Voce"), bia = Nick("Bia");
        var a = Carregar(new StringWriter(), voce);
        Menu(a);
        try
        {
            // The second account is created with `criador`. Its request is then opened from the
            // requests tab, labelled with a count of 1.
            Rodar(a, $"outra-conta {bia} criador", $"como {bia} pedir {voce}", "esperar 1", "clicar FriendsListButton", "esperar 1", $"tocar Pedidos 1", "esperar 1");
            // A linha é uma barra de amigo do jogo, com o boneco, o nível e o selo de verificado.
            var linha = Motor.Laco.Objetos().Single(g => g.name == "BelreRenBrLinha0" && g.activeInHierarchy).transform;
            Assert.StartsWith(bia, linha.Find("SenderName").GetComponent<TMPro.TextMeshPro>().text);
            Assert.NotNull(linha.Find("BelreRenBrBoneco"));
            Assert.NotNull(linha.Find("BelreRenBrSelo"));
            // The row shows level `1` for the new account, along with the figure and the verified
            // seal checked above.
            Assert.Equal("1", linha.Find("BelreRenBrNivelTexto").GetComponent<TMPro.TextMeshPro>().text);
            Rodar(a, "tocar ACEITAR", "esperar 1");
            Assert.True(Escrito("BelreRenBrAmigos/BelreRenBrSub", bia + " agora é seu amigo."));
            Rodar(a, "tocar Amigos", "esperar 1");
            var nome = Textos("BelreRenBrLinha0/SenderName").Single().text;
            // After accepting, the friends list shows the name, a line break and an Online marker
            // inside rich-text tags.
            Assert.StartsWith(bia + "\n", nome);
            Assert.Contains(">Online<", nome);

            // A one-letter search is refused with the length rule before any lookup.
            Rodar(a, "tocar Buscar", "clicar BelreRenBrMoldura", "digitar x", "tocar BUSCAR");
            Assert.True(Escrito("BelreRenBrVazio", "Digite de 2 a 10 letras."));
            Rodar(a, "digitar zzzzzz", "tocar BUSCAR", "esperar 1");
            // A longer search that matches no account reports that nobody was found.
            Assert.True(Escrito("BelreRenBrVazio", "Ninguém encontrado."));
        }
        finally { SalaApi.TrocarChave(null); }
    }

    [Fact]
    public void PlacaContaPedidosEOnlineEOCliqueAbreEmPedidos()
    {
        string voce = Nick("Voce"), bia = Nick("Bia");
        var a = Carregar(new StringWriter(), voce);
        try
        {
            Rodar(a, $"outra-conta {bia}", $"como {bia} pedir {voce}");
            Menu(a);
            Rodar(a, "esperar 1");
            // With one pending request and no friend online, the banner reads `Pedidos: 1
            // Online: 0`.
            Assert.True(Escrito("NewRequestBanner", "Pedidos: 1   Online: 0"));
            Rodar(a, "clicar FriendsListButton", "esperar 1");
            Assert.True(Escrito("BelreRenBrAmigos/Title", "PEDIDOS"));
            // Fora da região do servidor a placa volta ao texto do jogo.
            Rodar(a, "regiao Europe", "quadros 30");
            // Leaving the server's region puts the game's own banner text back.
            Assert.True(Escrito("NewRequestBanner", "NEW REQUEST"));
        }
        finally { SalaApi.TrocarChave(null); }
    }

    [Fact]
    public void ConviteContaOsSegundosEEntrarLevaAoSaguaoDoAmigo()
    {
        string voce = Nick("Voce"), bia = Nick("Bia"), caio = Nick("Caio");
        var a = Carregar(new StringWriter());
        Menu(a);
        try
        {
            // A chave colada é a da conta que o mod deste PC usa também por fora (como).
            Rodar(a, $"outra-conta {bia}", $"outra-conta {caio}", $"outra-conta {voce} minha", "clicar AccountButton", "clicar BelreRenBr_ContaBelrerenBr",
                "quadros 30", "tocar Chave da conta", $"copiar chave-de {voce}", "tocar COLAR", "tocar FECHAR");
            Rodar(a, $"como {bia} pedir {voce}", $"como {voce} aceitar {bia}", $"como {caio} pedir {voce}", $"como {voce} aceitar {caio}");
            // Waiting 11 seconds gives the invite time to appear. Its last line must show a whole
            // number of seconds inside a size tag.
            Rodar(a, $"sala-de {bia} QWERTZ", $"sala-de {caio} ZXCVBN", $"como {bia} convidar {voce}", "esperar 11");
            var texto = Textos("BelreRenBrConvite/Text_TMP").Single().text;
            Assert.Matches(bia + @" chamou você para a sala\.\nQuer entrar\?\n<size=70%>\d+ s</size>", texto);
            Rodar(a, "tocar AGORA NÃO", "clicar FriendsListButton", "esperar 1", "tocar Amigos", "esperar 1");
            // ENTRAR na linha do Caio: o cliente entra no saguão dele pelo código.
            var linha = Motor.Laco.Objetos().Single(g => g.activeInHierarchy && g.name.StartsWith("BelreRenBrLinha")
                && g.transform.Find("SenderName").GetComponent<TMPro.TextMeshPro>().text.StartsWith(caio));
            Rodar(a, $"clicar {linha.name}/BelreRenBrENTRAR", "esperar 1");
            // Joining from the friend's row sets the client's game id to the room code converted
            // by GameNameToInt and moves to the online scene.
            Assert.Equal(InnerNet.GameCode.GameNameToInt("ZXCVBN"), AmongUsClient.Instance.GameId);
            Assert.Equal("OnlineGame", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }
        finally { SalaApi.TrocarChave(null); }
    }

    [Fact]
    public void ChaveDeOutraContaPerguntaENaoUsarTiraAChave()
    {
        string bia = Nick("Bia");
        var a = Carregar(new StringWriter());
        Menu(a);
        try
        {
            Rodar(a, $"outra-conta {bia}", "clicar AccountButton", "clicar BelreRenBr_ContaBelrerenBr", "quadros 30",
                "tocar Chave da conta", $"copiar chave-de {bia}", "tocar COLAR", "tocar FECHAR", "esperar 3");
            // A pasted key that belongs to another account triggers a question naming that
            // account.
            Assert.True(Escrito("BelreRenBrContaDiferente", $"Esta chave é da conta {bia}."));
            Rodar(a, "tocar NÃO USAR");
            // Choosing not to use it removes the key entirely, rather than keeping it unused.
            Assert.False(SalaApi.TemChave);
        }
        finally { SalaApi.TrocarChave(null); }
    }

    [Fact]
    public void ProcurarEnfeitaOsCartoesEODetalheEVoltaAoOriginalForaDaRegiao()
    {
        string voce = Nick("Voce"), bia = Nick("Bia");
        var a = Carregar(new StringWriter(), voce);
        Menu(a);
        try
        {
            // A public room from a creator account is listed, then the game search is opened.
            Rodar(a, $"outra-conta {bia} criador", $"sala-de {bia} PLMOKN publica", "procurar", "esperar 1");
            var cartao = Motor.Laco.Objetos().Single(g => g.GetComponent<GameContainer>() is GameContainer c
                && c.gameListing.GameId == InnerNet.GameCode.GameNameToInt("PLMOKN")).GetComponent<GameContainer>();
            // In the server's region the card's first tag shows the creator label, and a frame is
            // added to its container.
            Assert.Equal("1 Criador de Conteúdo", cartao.tag1.text);
            Assert.NotNull(cartao.transform.Find("Container/BelreRenBrMoldura"));
            Rodar(a, $"clicar {cartao.name}", "quadros 20");
            Assert.True(Escrito("FindGameMoreInfoPopup/BelreRenBrTitulo", "BELREREN BR"));
            Assert.True(Escrito("FindGameMoreInfoPopup/BelreRenBrItem0", "Braços"));
            Rodar(a, "regiao Europe", "esperar 6");
            // After switching region the same card object goes back to the game's player count,
            // and the added frame is removed.
            Assert.Equal("4/15", cartao.tag1.text);
            Assert.Null(cartao.transform.Find("Container/BelreRenBrMoldura"));
        }
        finally { SalaApi.TrocarChave(null); }
    }

    [Fact]
    public void RespostasDosAmigosLeemSoOQueValeEOsMotivosViramTexto()
    {
        // 205 valid entries, whose names are wrapped in bold tags, follow one entry whose id
        // contains a space.
        var pessoas = string.Join(",", Enumerable.Range(0, 205).Select(i => $"{{\"id\":\"p{i}\",\"nome\":\"<b>N{i}</b>\"}}"));
        var lista = AmigosApi.LerLista($"{{\"online\":2,\"pedidos\":1.5,\"amigos\":[{{\"id\":\"com espaço\"}},{pessoas}]}}", "amigos");
        // The list is capped at 200 people. The first one kept is `p0`, so the id with a space is
        // dropped, and the bold tags are stripped from the name.
        Assert.Equal(200, lista.Pessoas.Count);
        Assert.Equal("p0", lista.Pessoas[0].Id);
        Assert.Equal("N0", lista.Pessoas[0].Nome);
        // `online` is read as 2, but the fractional `pedidos` value 1.5 comes back as 0.
        Assert.Equal((2, 0), (lista.Online, lista.Pedidos));
        var convites = AmigosApi.LerConvites("{\"convites\":[{\"id\":\"a\",\"de\":\"X\",\"expiraEmSeg\":999},{\"id\":\"b\"},{\"id\":\"/\"}]}");
        // Three invites yield two: an expiry of 999 is capped to 120, and one entry without
        // `expiraEmSeg` gets 60.
        Assert.Equal(new[] { 120, 60 }, convites.Select(c => c.ExpiraEmSeg));
        Assert.Equal("Desbloqueie essa pessoa antes.", AmigosApi.AvisoDoMotivo(AmigosApi.LerMotivo("{\"motivo\":\"voce-bloqueou\"}")));
        // A body that is not JSON still maps to a generic notice instead of throwing.
        Assert.Equal("Não deu agora.", AmigosApi.AvisoDoMotivo(AmigosApi.LerMotivo("não é json")));
        // Status 404 maps to the code-not-found notice.
        Assert.Equal("Não achei esse código.", AmigosApi.Aviso(404));
    }
}
