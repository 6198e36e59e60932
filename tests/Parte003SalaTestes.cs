using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using GarroTo.Servidor;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Testes;

// O stand-in do serviço web onde o código o chama: HTTPS na 443 de 127.0.0.1, com o certificado e os
// hosts da preparação da máquina (o script roda antes; não refaz o que já está feito).
public sealed class ServidorNa443 : IAsyncLifetime
{
    public WebApplication App;

    public async Task InitializeAsync()
    {
        var raiz = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(raiz, "Program.sln"))) raiz = Path.GetDirectoryName(raiz);
        using (var p = Process.Start("bash", Path.Combine(raiz, "stubs", "preparar-maquina.sh"))) p.WaitForExit();
        // A porta pode estar com outro stand-in que está acabando: tenta por um tempo.
        for (int i = 0; ; i++)
        {
            App = ServidorBr.Programa.Montar(Array.Empty<string>());
            try { await App.StartAsync(); return; }
            catch (IOException) when (i < 60) { await App.DisposeAsync(); await Task.Delay(1000); }
        }
    }

    public async Task DisposeAsync() { await App.StopAsync(); await App.DisposeAsync(); }
}

[Collection("cena")]
public class Parte003SalaTestes : IClassFixture<ServidorNa443>
{
    static Anfitriao.Anfitriao Carregar(StringWriter saida) => Cena.Carregar(saida, Cena.PastaNova("parte003sala-"));

    // Do começo do programa até a chave ligada pelo jogo, hospedando um saguão da região do servidor.
    // Cada teste no seu saguão (o servidor segura um segundo pedido de ligar no mesmo saguão por 10 s) e
    // com uma conta nova do jogo: as opções começam do padrão do servidor.
    static void Ligar(Anfitriao.Anfitriao a, string codigo)
    {
        Assert.True(a.Executar("cena menu"));
        EOSManager.Instance.ProductUserId = "teste-" + codigo.ToLowerInvariant();
        foreach (var l in new[] { "quadros 90", "regiao BelreRen BR", "sala 4 " + codigo, "esperar 8" })
            Assert.True(a.Executar(l), l);
        Assert.True(SalaApi.TemChave);
    }

    static async Task<System.Text.Json.JsonElement> SalaNoServidor()
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", SalaApi.ChaveDeAgora);
        return System.Text.Json.JsonDocument.Parse(await http.GetStringAsync(SalaApi.Site + "/api/mod/sala/atual")).RootElement;
    }

    // O caminho da linha desenhada pela aba cujo título é esse.
    static string Linha(string titulo) => Motor.Laco.Objetos()
        .Where(g => g.activeInHierarchy && g.name.StartsWith("BelreRenBrLinha"))
        .First(g => g.GetComponentsInChildren<TMPro.TextMeshPro>().Any(t => t.text == titulo)).name;

    [Fact]
    public async Task AbaDoHostDesenhaAsOpcoesPorGrupoEGravaOsCliquesJuntos()
    {
        var saida = new StringWriter();
        var a = Carregar(saida);
        try
        {
            Ligar(a, "QWERTY");
            AbrirAba(a);
            var titulos = Motor.Laco.Objetos().Where(g => g.activeInHierarchy && g.name.StartsWith("BelreRenBrLinha"))
                .Select(g => g.GetComponent<CategoryHeaderMasked>()).Where(c => c != null).Select(c => c.Title.text).ToList();
            // Preset (com a descrição dele embaixo), SALA, depois os outros grupos na ordem do servidor.
            Assert.Equal(new[] { "PRESET", "O jogo como ele é.", "SALA", "BRAÇOS" }, titulos.Take(4));
            // As linhas do jogo saíram para as da aba.
            Assert.False(Motor.Laco.Objetos().First(g => g.name == "ToggleOption(Clone)").activeInHierarchy);

            Assert.True(a.Executar($"clicar {Linha("Conserto")}/PlusButton"));
            Assert.True(a.Executar($"clicar {Linha("Força")}/PlusButton"));
            Assert.True(a.Executar($"clicar {Linha("Força")}/PlusButton"));
            Assert.True(a.Executar("quadros 30"));
            // Antes dos 0,6 s nada saiu.
            var antes = (await SalaNoServidor()).GetProperty("valores");
            Assert.Equal("30", antes.GetProperty("bracos_conserto").GetString());
            Assert.True(a.Executar("esperar 1.5"));
            var depois = (await SalaNoServidor()).GetProperty("valores");
            Assert.Equal("8", depois.GetProperty("bracos_conserto").GetString());
            Assert.Equal(1.0, depois.GetProperty("bracos_forca").GetDouble());

            Assert.True(a.Executar($"clicar {Linha("Salvar como padrão")}/PlusButton"));
            Assert.True(a.Executar("esperar 1"));
            Assert.True(a.Executar("mostrar Notifier"));
            Assert.Contains("Salvo como padrão das suas salas.", saida.ToString());
        }
        finally { SalaApi.TrocarChave(null); }
    }

    static void AbrirAba(Anfitriao.Anfitriao a)
    {
        foreach (var l in new[] { "abrir configuracoes", "quadros 2", "clicar GameSettingMenu/BelreRenBrAba", "esperar 1" })
            Assert.True(a.Executar(l), l);
    }

    [Fact]
    public async Task OpcaoSoModPerguntaComQuantosSaemGravaEPublicaParaOsOutros()
    {
        var saida = new StringWriter();
        var a = Carregar(saida);
        var linhas = new System.Collections.Generic.List<string>();
        Action<string> ouvir = l => { lock (linhas) linhas.Add(l); };
        BepInEx.Logging.ManualLogSource.Linha += ouvir;
        try
        {
            Ligar(a, "ZXCVBN");
            AbrirAba(a);
            Assert.True(a.Executar($"clicar {Linha("Primeira pessoa  <size=70%><color=#FF5A5A><b>SÓ MOD</b></color></size>")}/Toggle"));
            Assert.True(a.Executar("esperar 1"));
            // Antes de ligar, o pop-up diz quantos sem o mod seriam expulsos; nada mudou ainda.
            var janela = Motor.Laco.Objetos().Single(g => g.name == "BelreRenBrSoModPopup" && g.activeInHierarchy);
            Assert.Contains("3", janela.transform.Find("Text_TMP").GetComponent<TMPro.TextMeshPro>().text);
            Assert.False((await SalaNoServidor()).GetProperty("valores").GetProperty("fp").GetBoolean());
            Assert.True(a.Executar("clicar BelreRenBrSoModPopup/OkayButton"));
            Assert.True(a.Executar("esperar 2"));
            Assert.True((await SalaNoServidor()).GetProperty("valores").GetProperty("fp").GetBoolean());
            // Publicado para o 001 e o 002: o 002 lê e liga a primeira pessoa forçada.
            Assert.True(OpcoesDaSalaPublicas.TemSala);
            Assert.Equal("on", OpcoesDaSalaPublicas.Valor("fp"));
            Assert.Contains(linhas, l => l.Contains("[fp] sala do BELREREN BR: fp=on"));
        }
        finally { BepInEx.Logging.ManualLogSource.Linha -= ouvir; SalaApi.TrocarChave(null); }
    }

    [Fact]
    public async Task PresetMostraAPreviaComOAvisoDeExpulsaoEAplicaDepoisDeConfirmar()
    {
        var saida = new StringWriter();
        var a = Carregar(saida);
        try
        {
            Ligar(a, "PLMOKN");
            AbrirAba(a);
            Assert.True(a.Executar($"clicar {Linha("Preset")}/PlusButton"));
            Assert.True(a.Executar("esperar 1"));
            var janela = Motor.Laco.Objetos().Single(g => g.name == "BelreRenBrPresetPopup" && g.activeInHierarchy);
            var texto = janela.transform.Find("Text_TMP").GetComponent<TMPro.TextMeshPro>().text;
            Assert.Contains("BRAÇOS", texto);
            Assert.Contains("3 pessoas serão expulsas", texto);
            Assert.Equal("classico", (await SalaNoServidor()).GetProperty("preset").GetString());
            Assert.True(a.Executar("clicar BelreRenBrPresetPopup/OkayButton"));
            Assert.True(a.Executar("esperar 2"));
            Assert.True(a.Executar("mostrar Notifier"));
            Assert.Contains("Preset Braços aplicado.", saida.ToString());
            Assert.Equal("bracos", (await SalaNoServidor()).GetProperty("preset").GetString());
        }
        finally { SalaApi.TrocarChave(null); }
    }

    [Fact]
    public void PainelDeVerMostraOsValoresEONomeDoPreset()
    {
        var a = Carregar(new StringWriter());
        try
        {
            Ligar(a, "IJNUHB");
            foreach (var l in new[] { "abrir ver", "quadros 2", "clicar LobbyViewSettingsPane/BelreRenBrAbaVer", "esperar 1" })
                Assert.True(a.Executar(l), l);
            var celulas = Motor.Laco.Objetos().Where(g => g.activeInHierarchy && g.name.StartsWith("BelreRenBrLinha"))
                .Select(g => g.GetComponent<ViewSettingsInfoPanel>()).Where(c => c != null)
                .ToDictionary(c => c.titleText.text, c => c.settingText.text);
            Assert.Equal("Clássico", celulas["Preset"]);
            Assert.Equal("Não", celulas["Fantasma atravessa paredes"]);
            Assert.Equal("30", celulas["Conserto"]);
        }
        finally { SalaApi.TrocarChave(null); }
    }

    [Fact]
    public async Task LigaAContaPeloCodigoQueOServidorPoeNoChatDoSaguao()
    {
        var saida = new StringWriter();
        var a = Carregar(saida);
        try
        {
            Ligar(a, "ASDFGH");
            Assert.True(a.Executar("mostrar Notifier"));
            Assert.Contains("avisos=[Conta do BELREREN BR ligada.]", saida.ToString());
            // A chave veio do resgate, ficou guardada e vale no serviço para a sala que o jogador hospeda.
            Assert.True(SalaApi.TemChave);
            Assert.Equal(SalaApi.ChaveDeAgora, PcCofre.Ler());
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new("Bearer", SalaApi.ChaveDeAgora);
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(SalaApi.Site + "/api/mod/sala/atual")).StatusCode);
            // O balão do código saiu do chat.
            Assert.DoesNotContain(HudManager.Instance.Chat.chatBubblePool.activeChildren.ToArray(),
                b => b.TryCast<ChatBubble>().TextArea.text.Contains("Código do BelreRen Mods"));
        }
        finally { SalaApi.TrocarChave(null); }
    }
}
