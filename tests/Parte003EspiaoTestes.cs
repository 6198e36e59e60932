using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using GarroTo.Servidor;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Testes;


[Collection("cena")]
public class Parte003EspiaoTestes : IClassFixture<ServidorNa443>
{
    public Parte003EspiaoTestes(ServidorNa443 _) { }

    static readonly HttpClient Http = new();

    /// <summary>
    /// Do começo do programa: a conta nova no serviço (a chave guardada neste PC antes de carregar), o
    /// menu, a região do servidor, o saguão contado ao serviço com as opções pedidas, e a partida do Skeld
    /// com os jogadores 1 e 2 impostores.
    /// </summary>
    static Anfitriao.Anfitriao Partida(params string[] opcoes)
    {
        string puid = "t-" + Guid.NewGuid().ToString("N");
        var a = Cena.CarregarComConta(Http, new StringWriter(), "parte003-espiao-", "sala-api.example", puid);
        Rodar(a, "cena menu", "quadros 90");
        EOSManager.Instance.ProductUserId = puid;
        Rodar(a, "regiao BelreRen BR", "sala 4", "servico-sala");
        foreach (var o in opcoes) Rodar(a, $"opcao-br {o} on");
        Rodar(a, "papel 1 Impostor", "papel 2 Impostor", "partida skeld", "servico-sala");
        return a;
    }

    static void Rodar(Anfitriao.Anfitriao a, params string[] linhas) => Cena.Rodar(a, linhas);

    static T Achar<T>(string nome) where T : UnityEngine.Component =>
        Motor.Laco.Objetos().Where(g => g.name == nome && g.activeInHierarchy).Select(g => g.GetComponent<T>()).LastOrDefault(c => c != null);

    [Fact]
    public void NaAberturaDaPartidaOPapelDoEspiaoApareceComAFraseEOIcone()
    {
        try
        {
            var a = Partida("espiao");
            Rodar(a, "intro", "quadros 120");
            Assert.Equal("Espião", Achar<TMPro.TextMeshPro>("RoleText").text);
            Assert.Equal(RevelacaoDoEspiao.Frase, Achar<TMPro.TextMeshPro>("RoleBlurb").text);
            var icone = Achar<UnityEngine.SpriteRenderer>("BelreRenIconeDoEspiao");
            Assert.Equal("RoleText", icone.transform.parent.name);
            Assert.True(icone.sprite != null && icone.color.a > 0.99f);
        }
        finally { SalaApi.TrocarChave(null); }
    }

    [Fact]
    public void OEspiaoLeAsFalasCensuradasAnalisaUmaEOServicoRecusaQuandoEleMorre()
    {
        try
        {
            var a = Partida("espiao");
            Rodar(a, "chat 1 vamos no eletrico", "chat 2 eu pego o admin", "chat 3 alguem viu o azul",
                "dar-tarefa 0 Admin feita", "dar-tarefa 0 MedBay feita", "servico-sala", "quadros 240");
            var titulos = Motor.Laco.Objetos().Where(g => g.name == "NameText" && g.activeInHierarchy)
                .Select(g => g.GetComponent<TMPro.TextMeshPro>().TextoVisivel).ToList();
            Assert.Contains("[IMPOSTOR 1] #1", titulos);
            Assert.Contains("[IMPOSTOR 2] #2", titulos);
            Assert.Equal("Espião: 1 análise · +1 em 2 tasks", Achar<TMPro.TextMeshPro>("BelreRenEspiaoNoChat").TextoVisivel);

            Rodar(a, "analisar 2", "quadros 60");
            var bolhas = Achar<ChatController>("ChatUi").chatBubblePool.activeChildren.ToArray().Select(b => b.TryCast<ChatBubble>())
                .ToDictionary(b => b.NameText.TextoVisivel, b => b.TextArea.text);
            Assert.Equal("eu pego o admin", bolhas["[IMPOSTOR 2] #2"]);
            Assert.Equal("v**** n* e*******", bolhas["[IMPOSTOR 1] #1"]);
            Assert.Null(Achar<PassiveButton>("BelreRenAnalisar2"));
            Assert.Equal("Espião: sem análises · faça 2 tasks para ganhar 1", Achar<TMPro.TextMeshPro>("BelreRenEspiaoNoChat").TextoVisivel);

            // O cartão da reunião segue a etiqueta que o servidor do jogo pôs no nome.
            Rodar(a, "nome 0 Voce (Espião: 0)", "reuniao", "nome 0 Voce (Espião: 1)", "quadros 10");
            Assert.Equal("Voce (Espião: 1)", UnityEngine.Object.FindObjectOfType<MeetingHud>().playerStates[0].NameText.text);
            Rodar(a, "reuniao fim");

            // Outra análise ganha; o Espião morre no clique e o serviço recusa.
            Rodar(a, "dar-tarefa 0 Electrical feita", "dar-tarefa 0 Cafeteria feita", "servico-sala", "quadros 240",
                "matar 1 0", "servico-sala", "analisar 1", "quadros 30");
            Assert.Equal("Espião: você morreu", Achar<TMPro.TextMeshPro>("BelreRenEspiaoNoChat").TextoVisivel);
        }
        finally { SalaApi.TrocarChave(null); }
    }

    [Fact]
    public void OFantasmaAtravessaAParedePresoA2DoChaoEApareceDeVoltaNoChao()
    {
        try
        {
            var a = Partida("espectro");
            Rodar(a, "chao-br", "matar 1 0", "quadros 60", "caminhar 0 2 10", "quadros 300");
            var eu = PlayerControl.LocalPlayer;
            Assert.False(eu.Collider.enabled);
            // A parede de cima da Cafeteria fica em y = 4: passou dela, e a coleira o segura a 2 u do chão.
            Assert.InRange(eu.transform.position.y, 5.5f, 6.3f);

            Rodar(a, "reviver 0", "quadros 2");
            Assert.True(eu.Collider.enabled);
            Assert.InRange(eu.transform.position.y, 3f, 4f);
        }
        finally { SalaApi.TrocarChave(null); }
    }

    // ---- as regras ----

    // Uma sala 4x4 u de chão (células de 0,5 u) numa grade de 20x20 a partir de (-5, -5).
    const string Sala = "p 0.5\nm 0 0 -5 -5 20 20\nl 6 6 8\nl 7 6 8\nl 8 6 8\nl 9 6 8\nl 10 6 8\nl 11 6 8\nl 12 6 8\nl 13 6 8\n";

    [Theory]
    [InlineData(Sala, true)]
    [InlineData("m 0 0 -5 -5 20 20\nl 6 6 8\n", false)]                    // sem o tamanho da célula
    [InlineData("p 0.5\nl 6 6 8\n", false)]                                // sem o m
    [InlineData("p 0.5\nm 0 0 0 0 1001 1000\n", false)]                    // mais de um milhão de células
    [InlineData("p 0.5\nm 0 0 0 0 20 20\nl 6 15 6\n", false)]              // corrida além da linha
    [InlineData("p 0.5\nm 0 0 0 0 20 20\nl 20 0 1\n", false)]              // linha fora da grade
    [InlineData("p 0.5\nm 0 0 0 0 20 20\nl 6 3 0\n", false)]               // corrida vazia
    [InlineData("p 0\nm 0 0 0 0 20 20\nl 6 3 2\n", false)]                 // célula de tamanho zero
    [InlineData("", false)]
    public void GradeDoChaoSoValeInteira(string texto, bool vale) =>
        Assert.Equal(vale, EspectroAtravessa.Grade.Ler(texto, 0) != null);

    [Fact]
    public void GradeComCampoQueNaoENumeroNaoSaiDaLeitura() =>
        Assert.Throws<FormatException>(() => EspectroAtravessa.Grade.Ler("p 0.5\nm 0 0 0 0 vinte 20\n", 0));

    [Fact]
    public void SegundoMRecomecaAGradeELAntesDoMNaoConta()
    {
        var g = EspectroAtravessa.Grade.Ler("p 0.5\nl 0 0 4\nm 0 0 0 0 20 20\nl 0 0 20\nm 0 0 0 0 20 20\nl 19 0 20\n", 0)!;
        Assert.False(g.Alcancavel(1f, 0.2f));
        Assert.True(g.Alcancavel(1f, 9.7f));
    }

    [Fact]
    public void ColeiraDeixaAte2DoChaoEAVoltaVaiAoChaoDeDentroMaisPerto()
    {
        var g = EspectroAtravessa.Grade.Ler(Sala, 0)!;
        // O chão vai de (-2, -2) a (2, 2).
        Assert.True(g.Alcancavel(0f, 0f));
        Assert.False(g.Alcancavel(0f, 3f));
        Assert.True(g.Permitido(0f, 3.9f));     // 1,9 u acima do chão
        Assert.False(g.Permitido(0f, 4.1f));    // 2,1 u
        Assert.False(g.Permitido(2f + 1.5f, 2f + 1.5f)); // na diagonal passa de 2 u
        Assert.True(g.ChaoMaisPerto(0.1f, 4f, 80f, out var chao));
        // A célula de dentro (com chão em volta) mais perto: uma abaixo da borda.
        Assert.Equal(0.25f, chao.x, 3);
        Assert.Equal(1.25f, chao.y, 3);
        Assert.False(g.ChaoMaisPerto(0f, 40f, 5f, out _));
    }

    [Fact]
    public void ParteDeChaoPequenaNaoRecebeQuemAparece()
    {
        // Uma ilha de 5x5 células ao lado da sala: a volta pula a ilha e vai à sala.
        var g = EspectroAtravessa.Grade.Ler("p 0.5\nm 0 0 0 0 60 20\n" + string.Concat(Enumerable.Range(0, 5).Select(j => $"l {j} 0 10 40 5\n"))
            + string.Concat(Enumerable.Range(5, 5).Select(j => $"l {j} 0 10\n")), 0)!;
        Assert.True(g.Alcancavel(21f, 1f));
        Assert.True(g.ChaoMaisPerto(21f, 1f, 80f, out var chao));
        Assert.True(chao.x < 5f);
    }

    static nint NaveDoEstado() => (nint)typeof(EstadoDoEspiao).GetField("_nave", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    [Theory]
    [InlineData(409, "{\"motivo\":\"sem-analises\"}", "sem-analises")]
    [InlineData(409, "{\"motivo\":\"morto\"}", "morto")]
    [InlineData(409, "{\"motivo\":\"nao-existe\"}", "nao-existe")]
    [InlineData(409, "{\"motivo\":3}", null)]
    [InlineData(409, "nao e json", null)]
    [InlineData(409, null, null)]
    [InlineData(403, "{\"motivo\":\"morto\"}", null)]
    [InlineData(0, null, null)]
    public void RecusaDaAnaliseDizOMotivo(int codigo, string corpo, string motivo) =>
        Assert.Equal(motivo, EstadoDoEspiao.Respondeu(NaveDoEstado(), codigo, corpo));

    [Fact]
    public void RespostaDeOutraPartidaNaoConta() =>
        Assert.Null(EstadoDoEspiao.Respondeu(NaveDoEstado() + 1, 409, "{\"motivo\":\"morto\"}"));

    [Fact]
    public void AnaliseAceitaTrazAsMensagensEmOrdemSemAsDeNumeroRuim()
    {
        Plugin.Registro ??= new BepInEx.Logging.ManualLogSource("teste");
        Assert.Null(EstadoDoEspiao.Respondeu(NaveDoEstado(), 200,
            "{\"espiao\":true,\"vivo\":false,\"analises\":1,\"faltamTasks\":-3,\"mensagens\":["
            + "{\"numero\":3,\"impostor\":2,\"censurada\":\"c** a\",\"texto\":\"cai aqui\"},"
            + "{\"numero\":0,\"impostor\":1,\"censurada\":\"x\"},7,"
            + "{\"numero\":1,\"impostor\":1,\"censurada\":\"v**** n*\"}]}"));
        Assert.True(EstadoDoEspiao.Sou);
        Assert.False(EstadoDoEspiao.Vivo);
        Assert.Equal(0, EstadoDoEspiao.FaltamTasks);
        Assert.Equal(new[] { 1, 3 }, EstadoDoEspiao.Mensagens.Select(m => m.Numero));
        Assert.Null(EstadoDoEspiao.Mensagens[0].Texto);
        Assert.Equal("cai aqui", EstadoDoEspiao.Mensagens[1].Texto);
        Assert.Equal("<color=#FF4040>[IMPOSTOR 2]</color> #3", PainelDoEspiao.Titulo(EstadoDoEspiao.Mensagens[1]));

        // Só um true literal faz o Espião: o resto limpa as mensagens.
        EstadoDoEspiao.Respondeu(NaveDoEstado(), 200, "{\"espiao\":\"true\",\"mensagens\":[{\"numero\":1}]}");
        Assert.False(EstadoDoEspiao.Sou);
        Assert.Empty(EstadoDoEspiao.Mensagens);
    }

    [Theory]
    [InlineData("Ana (Espião: 2) x", "(Espião: 2)")]
    [InlineData("Ana (Espião: 2", null)]
    [InlineData("Ana", null)]
    [InlineData(null, null)]
    public void EtiquetaDoEspiaoNoNome(string nome, string etiqueta) =>
        Assert.Equal(etiqueta, PainelDoEspiao.EtiquetaDoEspiao(nome));
}
