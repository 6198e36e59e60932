using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using AmongUs.GameOptions;
using GarroTo.Servidor;
using UnityEngine;
using Xunit;

namespace Testes;

/// <summary>
/// 003: a linha da predefinição de regras do jogo e a coluna refeita no menu do dono; e as regras
/// debaixo da aba da sala: os limites dos valores, os grupos do criador e a recusa do servidor no aviso.
/// </summary>
[Collection("cena")]
public class Parte003RegrasTestes : IClassFixture<ServidorNa443>
{
    static Anfitriao.Anfitriao Carregar(StringWriter saida) => Cena.Carregar(saida, Cena.PastaNova("parte003regras-"));

    static void Rodar(Anfitriao.Anfitriao a, params string[] linhas) => Cena.Rodar(a, linhas);

    /// <summary>Do menu a um saguão da região do servidor, hospedado com o id Epic dado.</summary>
    static void Saguao(Anfitriao.Anfitriao a, string codigo, string puid)
    {
        Rodar(a, "cena menu");
        EOSManager.Instance.ProductUserId = puid;
        Rodar(a, "quadros 90", "regiao BelreRen BR", "sala 4 " + codigo);
    }

    static GameObject Ativo(string nome) => Motor.Laco.Objetos().Single(g => g.activeInHierarchy && g.name == nome);

    static string Texto(GameObject g, string filho) => g.transform.Find(filho).GetComponent<TMPro.TextMeshPro>().text;

    static string Frase(int id) => TranslationController.Instance.GetString((StringNames)id);

    // A linha desenhada pela aba cujo título é esse.
    static GameObject Linha(string titulo) => Motor.Laco.Objetos()
        .Where(g => g.activeInHierarchy && g.name.StartsWith("BelreRenBrLinha"))
        .First(g => g.GetComponentsInChildren<TMPro.TextMeshPro>().Any(t => t.text == titulo));

    static void AbrirAba(Anfitriao.Anfitriao a) =>
        Rodar(a, "abrir configuracoes", "quadros 2", "clicar GameSettingMenu/BelreRenBrAba", "esperar 1");

    static async Task<JsonElement> Valores()
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", SalaApi.ChaveDeAgora);
        return JsonDocument.Parse(await http.GetStringAsync(SalaApi.Site + "/api/mod/sala/atual")).RootElement;
    }

    [Fact]
    public void APredefinicaoDoJogoEntraNoTopoDaAbaDoJogoEGiraComConfirmacao()
    {
        var a = Carregar(new StringWriter());
        Saguao(a, "RGRPRE", "regras-predefinicao");
        GameOptionsManager.Instance.CurrentGameOptions.RulesPreset = RulesPresets.Standard;
        Rodar(a, "abrir configuracoes", "quadros 30");
        var menu = UnityEngine.Object.FindObjectOfType<GameSettingMenu>();
        // Sem a aba de Presets: o jogo sobe para o lugar dela, as funções para o do jogo, o BELREREN BR para o das funções.
        Assert.False(menu.GamePresetsButton.gameObject.activeSelf);
        Assert.Equal(0.5f, menu.GameSettingsButton.transform.localPosition.y, 3);
        Assert.Equal(0f, menu.RoleSettingsButton.transform.localPosition.y, 3);
        Assert.Equal(-0.5f, Ativo("BelreRenBrAba").transform.localPosition.y, 3);
        // A linha fica onde estava o primeiro cabeçalho, que desce uma linha; a rolagem cresce o mesmo tanto.
        var linha = Ativo("BelreRenBrPredefinicao");
        var cabecalho = menu.GameSettingsTab.settingsContainer.GetComponentInChildren<CategoryHeaderMasked>();
        Assert.Equal(2.1f, linha.transform.localPosition.y, 3);
        Assert.Equal(2.1f - GameOptionsMenu.SPACING_Y, cabecalho.transform.localPosition.y, 3);
        Assert.Equal(GameOptionsMenu.SPACING_Y, menu.GameSettingsTab.scrollBar.ContentYBounds.max, 3);
        Assert.Equal(Frase(3288), Texto(linha, "Title Text"));
        Assert.Equal(Frase(3291), Texto(linha, "Value_TMP"));

        // + pergunta pela seguinte; recusar não muda nada.
        Rodar(a, "clicar BelreRenBrPredefinicao/PlusButton", "quadros 2");
        Assert.Equal(Frase(3292) + "\n" + Frase(3377), Texto(Ativo("BelreRenBrPredefinicaoPopup"), "Text_TMP"));
        Rodar(a, "clicar BelreRenBrPredefinicaoPopup/RecusarButton", "quadros 20");
        Assert.Equal(RulesPresets.Standard, GameOptionsManager.Instance.CurrentGameOptions.RulesPreset);
        // - da primeira dá a volta para a última; confirmar aplica pelo próprio menu do jogo.
        Rodar(a, "clicar BelreRenBrPredefinicao/MinusButton", "quadros 2", "clicar BelreRenBrPredefinicaoPopup/OkayButton", "quadros 20");
        Assert.Equal((RulesPresets)2, GameOptionsManager.Instance.CurrentGameOptions.RulesPreset);
        Assert.Equal(Frase(3295), Texto(linha, "Value_TMP"));
        Assert.DoesNotContain(Motor.Laco.Objetos(), g => g.name == "BelreRenBrPredefinicaoPopup");
        GameOptionsManager.Instance.CurrentGameOptions.RulesPreset = RulesPresets.Standard;
    }

    [Fact]
    public async Task OsNumerosParamNosLimitesAsEscolhasDaoAVoltaEOsValoresSaemPublicados()
    {
        var a = Carregar(new StringWriter());
        try
        {
            Saguao(a, "RGRLIM", "regras-limites");
            Rodar(a, "esperar 8");
            Assert.True(SalaApi.TemChave);
            AbrirAba(a);
            int versao = (await Valores()).GetProperty("versao").GetInt32();
            // No mínimo (0,5), o - não muda nada e nada vai ao servidor.
            Rodar(a, $"clicar {Linha("Força").name}/MinusButton", "esperar 1.5");
            Assert.Equal("0,5", Texto(Linha("Força"), "Value_TMP"));
            Assert.Equal(versao, (await Valores()).GetProperty("versao").GetInt32());
            // Passo 0,25 até o máximo 4, e para lá; a escolha do começo com - vai para a última.
            for (int i = 0; i < 16; i++) Rodar(a, $"clicar {Linha("Força").name}/PlusButton");
            Rodar(a, $"clicar {Linha("Conserto").name}/MinusButton");
            Assert.Equal("4", Texto(Linha("Força"), "Value_TMP"));
            Assert.Equal("nunca", Texto(Linha("Conserto"), "Value_TMP"));
            Rodar(a, "esperar 1.5");
            var valores = (await Valores()).GetProperty("valores");
            Assert.Equal(4.0, valores.GetProperty("bracos_forca").GetDouble());
            Assert.Equal("nunca", valores.GetProperty("bracos_conserto").GetString());
            // Publicado para o 001 e o 002 depois da releitura: número na cultura invariante, escolha como
            // veio, liga como on/off; fp_pre segue a cricrilive.
            Rodar(a, "esperar 1");
            Assert.Equal("4", OpcoesDaSalaPublicas.Valor("bracos_forca"));
            Assert.Equal("nunca", OpcoesDaSalaPublicas.Valor("bracos_conserto"));
            Assert.Equal("off", OpcoesDaSalaPublicas.Valor("cricrilive"));
            Assert.Equal("off", OpcoesDaSalaPublicas.Valor("fp_pre"));
            // Na partida o que foi lido no saguão não vale até uma leitura na própria partida.
            Rodar(a, "partida skeld", "quadros 1");
            Assert.False(OpcoesDaSalaPublicas.TemSala);
            Rodar(a, "esperar 2");
            Assert.True(OpcoesDaSalaPublicas.TemSala);
            Assert.Equal("4", OpcoesDaSalaPublicas.Valor("bracos_forca"));
        }
        finally { SalaApi.TrocarChave(null); OpcoesDaSalaPublicas.Esquecer(); }
    }

    [Fact]
    public async Task OCriadorGanhaOsGruposDeleEOQueOServidorRecusaApareceNoAviso()
    {
        var saida = new StringWriter();
        var a = Carregar(saida);
        // A conta de criador feita no site, com a chave colada neste PC.
        using var http = new HttpClient();
        var conta = await (await http.PostAsJsonAsync(SalaApi.Site + "/api/anfitriao/contas",
            new { nick = "Criadora", puid = "regras-criador", criador = true })).Content.ReadFromJsonAsync<JsonElement>();
        try
        {
            SalaApi.TrocarChave(conta.GetProperty("chave").GetString());
            Saguao(a, "RGRCRI", "regras-criador");
            Rodar(a, "esperar 2");
            AbrirAba(a);
            var titulos = Motor.Laco.Objetos().Where(g => g.activeInHierarchy && g.name.StartsWith("BelreRenBrLinha"))
                .Select(g => g.GetComponent<CategoryHeaderMasked>()).Where(c => c != null).Select(c => c.Title.text).ToList();
            Assert.Equal(new[] { "SALA", "BRAÇOS", "LOBBY", "QUEM ENTRA", "LIVE" }, titulos.Skip(2));

            // O site tira o criador antes da gravação: o servidor grava o resto e recusa "live".
            (await http.PutAsJsonAsync(SalaApi.Site + "/api/anfitriao/contas/" + conta.GetProperty("id").GetString(), new { criador = false }))
                .EnsureSuccessStatusCode();
            Rodar(a, $"clicar {Linha("live").name}/Toggle", $"clicar {Linha("Fantasma atravessa paredes").name}/Toggle", "esperar 2", "mostrar Notifier");
            Assert.Contains("Salvo, menos: live.", saida.ToString());
            var valores = (await Valores()).GetProperty("valores");
            Assert.True(valores.GetProperty("espectro").GetBoolean());
            Assert.False(valores.GetProperty("live").GetBoolean());
        }
        finally { SalaApi.TrocarChave(null); }
    }
}
