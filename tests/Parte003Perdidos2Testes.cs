using System;
using System.IO;
using System.Linq;
using GarroTo.Servidor;
using Xunit;
using static Testes.Parte003LiveTestes;

namespace Testes;

// A fila da live do 003 contra o serviço de exemplo na 443: a sala da live que recusa a entrada (duas
// tentativas, depois a espera), os perdidos no céu do menu, o perdido que fala com quem ele foi e a
// lembrança dos últimos momentos dele.
[Collection("cena")]
public class Parte003Perdidos2Testes : IClassFixture<ServidorNa443>
{
    public Parte003Perdidos2Testes(ServidorNa443 _) { }

    [Fact]
    public void ASalaDaLiveCheiaRecusaDuasVezesEOJogoEsperaParaPedirAVezDeNovo()
    {
        using var log = new Log();
        try
        {
            var a = Carregar(new StringWriter());
            Rodar(a, "live-br Gil QCHEIA", "cheia QCHEIA", "esperar 2", "clicar BelreRenFila_JogarNaLive", "quadros 15",
                "tocar ENTRAR NA FILA", "esperar 2", "quadros 760");
            Assert.Equal(InnerNet.InnerNetClient.GameStates.NotJoined, AmongUsClient.Instance.GameState);
            Assert.True(log.Tem("[fila] sua vez: a sala da live recusou 2 vezes; pergunto a vez de novo em 20 s"), string.Join("\n", log.Linhas.Where(l => l.Contains("fila"))));
            // Na espera não tenta mais: foram só as duas.
            Rodar(a, "quadros 600");
            Assert.Equal(2, log.Linhas.Count(l => l.Contains("[fila] sua vez: entrando na sala da live", StringComparison.Ordinal)));
        }
        finally { AmongUsClient.SalasCheias.Clear(); Fim(); }
    }

    [Fact]
    public void QuemSePerdeuPassaPelaJanelaDoMenuNoCeuDosTripulantes()
    {
        try
        {
            // Quem a fila chama não chega ao saguão: perdida; dois minutos depois a rota dela passa pela janela do menu.
            var saida = new StringWriter();
            var a = Carregar(saida);
            Rodar(a, "live-br Hugo QCEUA", "fila-br 1", "prazo-br 125", "prazo-br 120");
            var nome = System.Text.RegularExpressions.Regex.Match(saida.ToString(), @"fila de Hugo: (\S+) chamado").Groups[1].Value;
            Rodar(a, "esperar 3");
            var figura = Ativo("BelreRenFila_PerdidosDoMenu/BelreRenNave_Perdido");
            Assert.Contains(nome, Textos("BelreRenFila_PerdidosDoMenu"));
            // Na frente dos tripulantes do fundo, dentro da janela do menu.
            Assert.True(figura.transform.position.z < UnityEngine.Object.FindObjectOfType<PlayerParticles>().transform.position.z);
        }
        finally { Fim(); }
    }

    [Fact]
    public void OPerdidoFalaComQuemEleFoiNoSaguaoEMostraALembrancaDaEjecao()
    {
        using var log = new Log();
        try
        {
            // Este PC espera na fila atrás de quatro e vai jogar em outra sala; lá a reunião o ejeta, e a vez dele passa.
            var saida = new StringWriter();
            var a = Carregar(saida);
            Rodar(a, "live-br Ivo QLEMBA", "fila-br 4", "esperar 2", "clicar BelreRenFila_JogarNaLive", "quadros 15",
                "tocar ENTRAR NA FILA", "esperar 2", "sala 4 QJOGOA", "partida skeld", "quadros 60", "andar 0 2 1", "quadros 30",
                "prazo-br 125", "esperar 2", "reuniao", "votar 1 0", "votar 2 0", "votar 3 pular", "exilar 0", "esperar 1", "prazo-br 125",
                "exilar fim");
            Assert.Contains("lembrança da partida QJOGOA no serviço:", saida.ToString());
            Assert.Contains(", 3 votos", saida.ToString());
            // De volta ao menu (o céu do menu se renova a cada minuto), e depois ao saguão da live pelo código: o perdido
            // dele vem até ele e fala.
            Rodar(a, "cena menu", "quadros 3600", "esperar 2", "entrar QLEMBA", "quadros 2", "nome 0 Voce");
            for (int i = 0; i < 20 && !Textos("Fala").Any(); i++) Rodar(a, "esperar 0.5");
            Assert.Contains(Textos("Fala"), t => t.Length > 0);
            // O botão dele lembra os últimos momentos: o mapa da partida, a gente andando e a ejeção.
            AteVer(a, "SOU EU LÁ FORA: LEMBRAR");
            Rodar(a, "tocar SOU EU LÁ FORA: LEMBRAR", "esperar 3");
            Assert.NotNull(Ativo("MolduraDaLembranca"));
        }
        finally { Fim(); }
    }
}


// A regra da lembrança de um perdido (fila/lembranca): os quadros em base64, dois shorts por jogador em
// centésimos, o que sobra de um quadro incompleto cai, a duração vai só até o último quadro, e o pacote que
// não serve é recusado.
public class Parte003LembrancaRegrasTestes
{
    static object Ler(string corpo) => typeof(FilaDaLiveNoJogo).GetMethod("LerLembranca", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
        .Invoke(null, new object[] { corpo, "p1" });

    static T Campo<T>(object l, string nome) => (T)l.GetType().GetField(nome).GetValue(l);

    static string Quadros(params short[] pos)
    {
        var b = new byte[pos.Length * 2];
        Buffer.BlockCopy(pos, 0, b, 0, b.Length);
        return Convert.ToBase64String(b.Concat(new byte[] { 1, 2, 3 }).ToArray());
    }

    static string Pacote(int ejetado, string quadros, int duracao = 5000, int passo = 200) =>
        "{\"mapa\":1,\"duracaoMs\":" + duracao + ",\"passoMs\":" + passo + ",\"ejetado\":" + ejetado +
        ",\"jogadores\":[{\"nome\":\"Ana\",\"cor\":3},{\"nome\":\"Bia\",\"impostor\":true,\"morto\":true}]," +
        "\"quadros\":\"" + quadros + "\",\"mortes\":[{\"ms\":100,\"vitima\":1,\"assassino\":0},{\"ms\":100,\"vitima\":5}]," +
        "\"votos\":[{\"de\":0,\"em\":1},{\"de\":1,\"em\":-1},{\"de\":4,\"em\":0},{\"de\":0,\"em\":2}],\"falas\":[\"oi\",\" \",\"a\",\"b\",\"c\"]}";

    [Fact]
    public void OsQuadrosSaoDoisCentesimosPorJogadorEAsSobrasCaem()
    {
        var l = Ler(Pacote(1, Quadros(100, -250, -32768, -32768, 150, -250, 300, 40)));
        Assert.Equal(2, Campo<int>(l, "Quadros"));
        Assert.Equal(new short[] { 100, -250, -32768, -32768, 150, -250, 300, 40 }, Campo<short[]>(l, "Pos"));
        // A duração pedida (5 s) vai só até o último quadro; o passo tem um mínimo de 50 ms.
        Assert.Equal(200, Campo<int>(l, "DuracaoMs"));
        Assert.Equal(50, Campo<int>(Ler(Pacote(1, Quadros(0, 0, 0, 0, 0, 0, 0, 0), passo: 10)), "DuracaoMs"));
        Assert.Equal(new[] { false, true }, Campo<System.Collections.Generic.List<bool>>(l, "MortoAntes"));
    }

    [Fact]
    public void OPacoteSemQuadroOuComEjetadoForaDaGenteERecusadoEAsListasFiltram()
    {
        Assert.Null(Ler(Pacote(2, Quadros(1, 2, 3, 4))));
        Assert.Null(Ler(Pacote(0, Convert.ToBase64String(new byte[7]))));
        var l = Ler(Pacote(0, Quadros(1, 2, 3, 4)));
        // A morte com vítima fora da gente cai; o voto de quem não está cai, o pulo (-1) fica, o voto em alguém fora cai.
        Assert.Single(Campo<System.Collections.Generic.List<(int, int, int)>>(l, "Mortes"));
        Assert.Equal(new[] { (0, 1), (1, -1) }, Campo<System.Collections.Generic.List<(int, int)>>(l, "Votos"));
        Assert.Equal(new[] { "oi", "a", "b" }, Campo<System.Collections.Generic.List<string>>(l, "Falas"));
    }
}
