using System.IO;
using System.Linq;
using Xunit;
using static Testes.Parte003LiveTestes;

namespace Testes;

/// <summary>
/// A nave da fila (o "multiverso") do 003 contra o serviço de exemplo na 443: aberta pelo botão MULTIVERSO do
/// menu e pelo VER A FILA do painel da live, os tripulantes de quem está na fila, o que o dono faz com uma
/// pessoa, o mapa que o host escolhe, e a rota dos perdidos.
/// </summary>
[Collection("cena")]
public class Parte003NaveTestes(ServidorNa443 _) : IClassFixture<ServidorNa443>
{
    /// <summary>O dono, com a fila dele aberta e n pessoas nela (a chave deste PC é a dele).</summary>
    static Anfitriao.Anfitriao DonoComFila(int n)
    {
        var a = Carregar(new StringWriter(), "\"canal\":\"voce\",\"criador\":true,\"aoVivo\":true");
        Rodar(a, "fila-br abrir eu", "fila-br " + n + " eu");
        return a;
    }

    static string[] NomesNaFila() => MinhaFila().GetProperty("linhas").EnumerateArray().Select(l => l.GetProperty("nome").GetString()).ToArray();

    /// <summary>Da nave no espaço, entra na nave da fila: os tripulantes aparecem.</summary>
    static void EntrarNaFila(Anfitriao.Anfitriao a, int pessoas)
    {
        Rodar(a, "esperar 9", "nave BelreRenNave_FilaFora", "esperar 3");
        Assert.Equal(pessoas, Textos("BelreRenNave_Tripulante/BelreRenNave_Etiqueta").Length);
    }

    [Fact]
    public void OMultiversoDoMenuEOVerAFilaAbremANaveComUmTripulantePorPessoaEOEscAFecha()
    {
        using var log = new Log();
        try
        {
            var a = DonoComFila(3);
            var nomes = NomesNaFila();
            AteVer(a, "MULTIVERSO");
            Rodar(a, "clicar BelreRenFila_Multiverso");
            Assert.True(log.Tem("[fila] nave aberta no menu"));
            AteVer(a, "3 na fila · 0 no embarque");
            EntrarNaFila(a, 3);
            Assert.Equal(nomes.Select((n, i) => $"{i + 1}º {n}"), Textos("BelreRenNave_Tripulante/BelreRenNave_Etiqueta"));

            // O ESC volta coisa por coisa, até descer da nave: o menu volta, com o MULTIVERSO.
            for (int i = 0; i < 5 && Ativo("BelreRenFila_Espaco") != null; i++) Rodar(a, "tecla Escape", "quadros 150");
            Assert.Null(Ativo("BelreRenFila_Espaco"));
            Assert.True(log.Tem("[fila] nave fechada"));
            AteVer(a, "MULTIVERSO");

            // O VER A FILA do painel da live também abre a nave.
            Rodar(a, "clicar BelreRenFila_JogarNaLive", "quadros 30", "tocar VER A FILA", "quadros 5");
            Assert.NotNull(Ativo("BelreRenFila_Espaco"));
            AteVer(a, "3 na fila · 0 no embarque");
        }
        finally { Fim(); }
    }

    [Fact]
    public void ODonoClicaNumTripulanteEODesceChamaETiraDaFila()
    {
        try
        {
            var a = DonoComFila(3);
            var nomes = NomesNaFila();
            AteVer(a, "MULTIVERSO");
            Rodar(a, "clicar BelreRenFila_Multiverso");
            EntrarNaFila(a, 3);

            // O cartão da pessoa, com as ações do dono.
            Rodar(a, $"nave 2º {nomes[1]}", "esperar 1");
            var cartao = Textos("BelreRenNave_Cartao");
            foreach (var t in new[] { nomes[1], "2º DA FILA", "CHAMAR AGORA", "SUBIR", "DESCER", "MOVER", "TIRAR DA FILA" }) Assert.Contains(t, cartao);

            Rodar(a, "nave DESCER", "esperar 2");
            Assert.Equal(new[] { nomes[0], nomes[2], nomes[1] }, NomesNaFila());
            AteVer(a, $"3º {nomes[1]}");

            // O primeiro é chamado agora.
            Rodar(a, $"nave 1º {nomes[0]}", "esperar 1", "nave CHAMAR AGORA", "esperar 2");
            Assert.Equal("chamado", MinhaFila().GetProperty("linhas")[0].GetProperty("estado").GetString());

            // Tirar pede dois toques: o primeiro só arma.
            Rodar(a, $"nave 3º {nomes[1]}", "esperar 1", "nave TIRAR DA FILA", "quadros 5");
            Assert.Contains(nomes[1], NomesNaFila());
            Rodar(a, "nave CLIQUE DE NOVO", "esperar 2");
            Assert.DoesNotContain(nomes[1], NomesNaFila());
        }
        finally { Fim(); }
    }
}
