using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using GarroTo.Servidor;
using Xunit;

namespace Testes;

// A fila da live do 003 contra o serviço de exemplo na 443: o cartão e o painel do menu, a entrada
// sozinha quando a fila chama, o saguão da live, as ferramentas do dono, a nave, os perdidos e o exílio.
[Collection("cena")]
public class Parte003LiveTestes : IClassFixture<ServidorNa443>
{
    public Parte003LiveTestes(ServidorNa443 _) { }

    static readonly HttpClient Http = new();

    /// <summary>
    /// Do começo do programa: a conta deste PC no serviço (com a Twitch ligada, ou criador ao vivo), a
    /// chave guardada antes de carregar, e o menu com o id Epic da conta.
    /// </summary>
    internal static Anfitriao.Anfitriao Carregar(StringWriter saida, string extra = "\"canal\":\"voce\"")
    {
        string puid = "l-" + Guid.NewGuid().ToString("N");
        var a = Cena.CarregarComConta(Http, saida, "parte003-live-", "servidor.example", puid, extra);
        FilaApi.DiferencaDoServidorMs = 0;
        // O que a fila guarda da conta é estático: o de um teste anterior (outra conta) sai.
        foreach (var campo in new[] { "_eu", "_lista", "_dono", "_souDono" })
            typeof(FilaDaLiveNoJogo).GetField(campo, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        Rodar(a, "cena menu");
        EOSManager.Instance.ProductUserId = puid;
        return a;
    }

    /// <summary>As lives do teste (a do criador de live-br e a da conta deste PC) acabam: somem da lista dos outros testes (o jogo só guarda as quatro primeiras). A chave sai.</summary>
    internal static void Fim()
    {
        var a = new Anfitriao.Anfitriao(new StringWriter());
        a.Executar("fila-br fim");
        a.Executar("fila-br fim eu");
        SalaApi.TrocarChave(null);
    }

    internal static void Rodar(Anfitriao.Anfitriao a, params string[] linhas) => Cena.Rodar(a, linhas);

    /// <summary>Roda no ritmo do relógio até o texto aparecer na tela (as respostas da rede chegam em segundos).</summary>
    internal static void AteVer(Anfitriao.Anfitriao a, string texto, int segundos = 15)
    {
        for (int i = 0; i < segundos * 2 && !Textos("").Contains(texto); i++) Rodar(a, "esperar 0.5");
        Assert.Contains(texto, Textos(""));
    }

    internal static UnityEngine.GameObject Ativo(string caminho) => Motor.Laco.Objetos()
        .LastOrDefault(g => g.activeInHierarchy && Motor.Laco.Caminho(g).EndsWith(caminho, StringComparison.Ordinal));

    internal static string[] Textos(string sob) => Cena.Textos(sob).Select(t => t.text).ToArray();

    [Fact]
    public void NoMenuOBotaoJogarNaLiveLevaOSeloEAbreOPainelDaLive()
    {
        try
        {
            var a = Carregar(new StringWriter());
            Rodar(a, "live-br Cris", "fila-br 2");
            AteVer(a, "AO VIVO");
            Assert.NotNull(Ativo("BelreRenFila_JogarNaLive/BelreRenFila_AoVivo"));
            Rodar(a, "clicar BelreRenFila_JogarNaLive", "quadros 15");
            var painel = Textos("BelreRenFila_PainelLive");
            Assert.Contains("LIVE CRIS", painel);
            Assert.Contains("ENTRAR NA FILA", painel);
            Assert.Contains("VER LIVE", painel);
            Assert.Contains("2 NA FILA AGORA · ENTRE E ESPERE A SUA VEZ", painel);

            // A fila fecha antes do clique: o serviço recusa e o painel diz por quê.
            Rodar(a, "fila-br fechar", "tocar ENTRAR NA FILA", "esperar 1");
            Assert.Contains("A fila está fechada.", Textos("BelreRenFila_PainelLive"));
        }
        finally { Fim(); }
    }

    [Fact]
    public void ChamadoComAFilaFechadaOCartaoDizSuaVezComAContagemEOServicoRecusaSemSala()
    {
        try
        {
            var a = Carregar(new StringWriter());
            Rodar(a, "live-br Edu");
            AteVer(a, "AO VIVO");
            Rodar(a, "clicar BelreRenFila_JogarNaLive", "quadros 30", "tocar ENTRAR NA FILA", "esperar 1.5", "fila-br chamar Voce", "fila-br fechar");
            AteVer(a, "SUA VEZ!");
            var conta = Textos("BelreRenFila_Cartao").First(t => t.StartsWith("entra quem chegar primeiro · ", StringComparison.Ordinal));
            Assert.InRange(int.Parse(conta.Split('·')[1].Trim().Split(' ')[0]), 100, 120);
            // O criador não está num saguão: o pedido da vez volta recusado e o cartão diz por quê.
            AteVer(a, "O criador não está num saguão agora.");
            Assert.Equal(InnerNet.InnerNetClient.GameStates.NotJoined, AmongUsClient.Instance.GameState);
        }
        finally { Fim(); }
    }

    /// <summary>As linhas do log dos plug-ins enquanto o teste roda.</summary>
    internal sealed class Log : IDisposable
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Linhas = new();
        public Log() => BepInEx.Logging.ManualLogSource.Linha += Linhas.Enqueue;
        public void Dispose() => BepInEx.Logging.ManualLogSource.Linha -= Linhas.Enqueue;
        public bool Tem(string trecho) => Linhas.Any(l => l.Contains(trecho, StringComparison.Ordinal));
    }

    [Fact]
    public void QuandoAFilaChamaOJogoTrocaDeRegiaoEEntraNaSalaDaLive()
    {
        using var log = new Log();
        try
        {
            var a = Carregar(new StringWriter());
            Rodar(a, "live-br Bia QLIVEA", "fila-br 1", "esperar 2", "clicar BelreRenFila_JogarNaLive", "quadros 15",
                "tocar ENTRAR NA FILA", "esperar 3");
            Assert.Equal("BelreRen BR", ServerManager.Instance.CurrentRegion.Name);
            Assert.Equal(InnerNet.GameCode.GameNameToInt("QLIVEA"), AmongUsClient.Instance.GameId);
            Assert.Equal(InnerNet.InnerNetClient.GameStates.Joined, AmongUsClient.Instance.GameState);
            Assert.True(log.Tem("[fila] sua vez: entrando na sala da live"));
            Assert.True(log.Tem("-> nasala"));
        }
        finally { Fim(); }
    }

    [Fact]
    public void NoSaguaoDaLiveAFaixaOBotaoDaFilaACapsulaEAsCadeiras()
    {
        try
        {
            var a = Carregar(new StringWriter());
            Rodar(a, "live-br Caio QLIVEB", "fila-br 1", "esperar 2", "clicar BelreRenFila_JogarNaLive", "quadros 15",
                "tocar ENTRAR NA FILA", "quadros 40");
            // Quem foi chamado chega de cápsula, com o raio.
            Assert.NotNull(Ativo("BelreRenFila_Capsula"));
            AteVer(a, "FECHE A LIVE antes da partida: quem assiste vivo é expulso (morto pode)");
            Assert.Contains(Textos("Hud/BelreRenFila_BotaoNave"), t => t.StartsWith("FILA", StringComparison.Ordinal));

            // Perto de uma cadeira do saguão, SENTAR; sentado, LEVANTAR.
            Rodar(a, "andar 0 2.4 0", "quadros 10");
            Assert.Contains("SENTAR", Textos("Hud/BelreRenFila_Sentar"));
            Rodar(a, "clicar BelreRenFila_Sentar", "quadros 30");
            Assert.Equal(LobbyBehaviour.Instance.SpawnPositions[14], (UnityEngine.Vector2)PlayerControl.LocalPlayer.transform.position);
            Assert.Contains("LEVANTAR", Textos("Hud/BelreRenFila_Sentar"));
        }
        finally { Fim(); }
    }

    internal static JsonElement MinhaFila()
    {
        using var p = new HttpRequestMessage(HttpMethod.Get, FilaApi.Servidor + "/api/mod/fila/dono");
        p.Headers.Authorization = new("Bearer", SalaApi.ChaveDeAgora);
        using var r = Http.Send(p);
        return JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement.Clone();
    }

    [Fact]
    public void ODonoAbreAFilaCopiaOTelaoEncerraALiveComDoisToquesEGuardaAsCadeirasDaSala()
    {
        try
        {
            var a = Carregar(new StringWriter(), "\"canal\":\"voce\",\"criador\":true,\"aoVivo\":true");
            // A fila do dono começa fechada: o cartão do menu a abre com dois toques.
            AteVer(a, "ABRIR MINHA FILA");
            Rodar(a, "tocar ABRIR MINHA FILA", "quadros 30", "tocar TOQUE DE NOVO: ABRIR", "esperar 1.5");
            Assert.True(MinhaFila().GetProperty("aberta").GetBoolean());
            Rodar(a, "clicar BelreRenFila_JogarNaLive", "quadros 30");
            var painel = Textos("BelreRenFila_PainelLive");
            foreach (var t in new[] { "VER A FILA", "FECHAR A FILA", "TELÃO OBS", "ENCERRAR A LIVE" }) Assert.Contains(t, painel);

            Rodar(a, "tocar TELÃO OBS", "quadros 30");
            Assert.Equal(MinhaFila().GetProperty("telao").GetString(), UnityEngine.GUIUtility.systemCopyBuffer);
            Assert.Contains("TELÃO COPIADO: COLE NO OBS (FONTE NAVEGADOR)", Textos("BelreRenFila_PainelLive"));

            // Um toque só arma; o segundo, dentro de 4 s, encerra: a fila fecha e esvazia.
            Rodar(a, "tocar ENCERRAR A LIVE", "quadros 30");
            Assert.True(MinhaFila().GetProperty("aberta").GetBoolean());
            Rodar(a, "tocar TOQUE DE NOVO", "esperar 1");
            Assert.False(MinhaFila().GetProperty("aberta").GetBoolean());
            Assert.Equal(new[] { "SUA FILA", "FECHADA" }, Textos("BelreRenFila_Cartao").Skip(1).Take(2));

            // Na tela de criar sala, o editor: uma cadeira da fila vira sorteada e SALVAR a manda ao serviço.
            Rodar(a, "criar-sala", "esperar 1", "tocar CADEIRAS", "quadros 30", "tocar FILA", "quadros 30", "tocar SALVAR", "esperar 1");
            var tipos = MinhaFila().GetProperty("cadeirasDaSala").EnumerateArray().Select(c => c.GetProperty("tipo").GetString()).ToArray();
            Assert.Equal(new[] { "dono", "normal", "normal", "normal", "sorteada" }, tipos);
            Assert.Contains("3 da fila + 1 sorteadas + a sua", Textos("BelreRenFila_Criar"));
        }
        finally { Fim(); }
    }

    [Fact]
    public void ANaveDaFilaAbreNoSaguaoComAFilaDoDonoEOEscDesceDela()
    {
        try
        {
            var a = Carregar(new StringWriter(), "\"canal\":\"voce\",\"criador\":true,\"aoVivo\":true");
            using (var p = new HttpRequestMessage(HttpMethod.Post, FilaApi.Servidor + "/api/mod/fila/dono/abrir") { Content = new StringContent("{\"aberta\":true}") })
            {
                p.Headers.Authorization = new("Bearer", SalaApi.ChaveDeAgora);
                Http.Send(p).Dispose();
            }
            Rodar(a, "fila-br 3 eu", "quadros 90", "regiao BelreRen BR", "sala 4 QNAVE", "esperar 2", "clicar BelreRenFila_BotaoNave");
            AteVer(a, "FILA  ·  3 PESSOAS");

            // O ESC volta coisa por coisa, até descer da nave.
            for (int i = 0; i < 5 && Ativo("BelreRenFila_Espaco") != null; i++) Rodar(a, "tecla Escape", "quadros 150");
            Assert.Null(Ativo("BelreRenFila_Espaco"));
        }
        finally { Fim(); }
    }

    // ---- as regras ----

    [Fact]
    public void AContagemDaVezSegueORelogioDoServidor()
    {
        var falta = typeof(FilaDaLiveNoJogo).GetMethod("FaltaDaVez", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        long agora = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        try
        {
            // O servidor está 60 s adiantado: um prazo 90 s à frente no relógio dele deixa 30 s.
            FilaApi.DiferencaDoServidorMs = 60_000;
            Assert.InRange((long)falta.Invoke(null, new object[] { new FilaApi.Vez { PrazoMs = agora + 90_000 } }), 29, 30);
            // Prazo vencido não fica negativo; sem prazo, zero.
            Assert.Equal(0L, falta.Invoke(null, new object[] { new FilaApi.Vez { PrazoMs = agora + 30_000 } }));
            Assert.Equal(0L, falta.Invoke(null, new object[] { new FilaApi.Vez() }));
        }
        finally { FilaApi.DiferencaDoServidorMs = 0; }
    }

    [Fact]
    public void AListaDeLivesGuardaQuatroESoEnderecoDaTwitch()
    {
        var corpo = "{\"lives\":[" + string.Join(",", Enumerable.Range(1, 6).Select(i =>
            $"{{\"id\":\"c{i}\",\"nick\":\"N{i}\",\"url\":\"{(i == 2 ? "https://outro.example/x" : "https://www.twitch.tv/n" + i)}\",\"aoVivo\":true,\"filaAberta\":{(i % 2 == 1 ? "true" : "false")},\"naFila\":{i}}}")) + "]}";
        var lives = FilaApi.LerLives(corpo);
        Assert.Equal(new[] { "c1", "c2", "c3", "c4" }, lives.Select(l => l.Id));
        Assert.Null(lives[1].Url);
        Assert.Equal(new[] { true, false, true, false }, lives.Select(l => l.Aberta));
        Assert.Empty(FilaApi.LerLives("não é json"));
    }
}
