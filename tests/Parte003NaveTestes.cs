using System;
using System.IO;
using System.Linq;
using GarroTo.Servidor;
using Xunit;
using static Testes.Parte003LiveTestes;

namespace Testes;

/// <summary>
/// A nave da fila (o "multiverso") do 003 contra o serviço de exemplo na 443: aberta pelo botão MULTIVERSO do
/// menu e pelo VER A FILA do painel da live, os tripulantes de quem está na fila, o que o dono faz com uma
/// pessoa, o mapa que o host escolhe, e a rota dos perdidos.
/// </summary>
[Collection("cena")]
public class Parte003NaveTestes : IClassFixture<ServidorNa443>
{
    /// <summary>O dono, com a fila dele aberta e n pessoas nela (a chave deste PC é a dele).</summary>
    static Anfitriao.Anfitriao DonoComFila(int n)
    {
        var a = Carregar(new StringWriter(), "\"canal\":\"voce\",\"criador\":true,\"aoVivo\":true");
        Rodar(a, "fila-br abrir eu", "fila-br " + n + " eu");
        return a;
    }

    static string[] NomesNaFila() => MinhaFila().GetProperty("linhas").EnumerateArray().Select(l => l.GetProperty("nome").GetString()).ToArray();

    /// <summary>Roda no ritmo do relógio até a barra da nave começar com o texto (os perdidos de outras filas também contam nela).</summary>
    static void AteComecar(Anfitriao.Anfitriao a, string texto)
    {
        for (int i = 0; i < 30 && !Textos("BelreRenNave_Barra").Any(t => t.StartsWith(texto, StringComparison.Ordinal)); i++) Rodar(a, "esperar 0.5");
        Assert.Contains(Textos("BelreRenNave_Barra"), t => t.StartsWith(texto, StringComparison.Ordinal));
    }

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
            AteComecar(a, "3 na fila · 0 no embarque");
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
            AteComecar(a, "3 na fila · 0 no embarque");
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

    [Fact]
    public void NoSaguaoOHostEscolheOMapaPelaNave()
    {
        using var log = new Log();
        try
        {
            var a = DonoComFila(2);
            Rodar(a, "quadros 90", "regiao BelreRen BR", "sala 4 QNAVEM", "esperar 2", "clicar BelreRenFila_BotaoNave", "esperar 9");
            var opcoes = GameOptionsManager.Instance;
            opcoes.CurrentGameOptions.SetByte(AmongUs.GameOptions.ByteOptionNames.MapId, 0);
            int sincronizou = GameManager.Instance.LogicOptions.Sincronizou;

            Rodar(a, "nave BelreRenNave_Mapa1", "esperar 3");
            Assert.Contains("VIAJAR PARA MIRA HQ", Textos("BelreRenNave_Cartao"));
            Rodar(a, "nave VIAJAR PARA MIRA HQ", "esperar 1");
            Assert.Equal(1, opcoes.CurrentGameOptions.MapId);
            Assert.Same(opcoes.CurrentGameOptions, opcoes.GameHostOptions);
            Assert.Equal(sincronizou + 1, GameManager.Instance.LogicOptions.Sincronizou);
            Assert.True(log.Tem("[fila] nave: mapa 1"));
        }
        finally { Fim(); }
    }

    [Fact]
    public void QuemFoiChamadoENaoChegouFicaPerdidoEANaveMostraARotaDele()
    {
        try
        {
            var a = DonoComFila(2);
            var perdido = NomesNaFila()[0];
            Rodar(a, $"fila-br chamar {perdido} eu", "prazo-br 130 eu", "esperar 3", "clicar BelreRenFila_Multiverso", "esperar 9");
            AteComecar(a, "1 na fila · 0 no embarque · ");
            Rodar(a, "nave VER TUDO", "esperar 3");
            Rodar(a, "nave BelreRenNave_Perdido", "esperar 3");
            Assert.Contains("PERDIDO NO ESPAÇO HÁ 1 MINUTO", Textos("BelreRenNave_Cartao"));
            Rodar(a, "nave VER ROTA", "esperar 4");
            Assert.Contains(Textos("BelreRenNave_Barra"), t => t.StartsWith($"A rota de {perdido}: ", StringComparison.Ordinal));
            // O calor cobre a grade inteira; os pontos: dourados por onde andou, os 43 brancos dos próximos 5 minutos.
            var pecas = Motor.Laco.Objetos().Where(g => g.activeInHierarchy && Motor.Laco.Caminho(g) == "BelreRenFila_Espaco/Peca")
                .Select(g => g.GetComponent<UnityEngine.SpriteRenderer>()).ToArray();
            Assert.Single(pecas, p => Math.Abs(p.sprite.bounds.size.x - 136.4f) < 0.01f && Math.Abs(p.sprite.bounds.size.y - 88f) < 0.01f);
            Assert.Equal(43, pecas.Count(p => p.color.r == 1f && p.color.g == 1f && p.color.b == 1f && p.sprite.bounds.size.x == 1f));
            Assert.NotEmpty(pecas.Where(p => p.color.g == 0.82f));
        }
        finally { Fim(); }
    }

    // ---- as regras ----

    [Fact]
    public void ARotaDoPerdidoEUmaSoNoLugarENoCalor()
    {
        const long hora = 3_600_000L, agora = 1_800_000_000_000L;
        var c = RotaDoPerdido.Fazer("perdido-a", agora - hora, agora);
        // Os pontos dos últimos 15 minutos e dos próximos 5, um a cada 7 s, na mesma curva que Lugar dá.
        Assert.Equal(129, c.Antes.Count);
        Assert.Equal(43, c.Depois.Count);
        foreach (var (p, ms) in new[] { (c.Antes[0], agora - 15 * 60_000L), (c.Antes[^1], agora - 4000L), (c.Depois[0], agora), (c.Depois[42], agora + 42 * 7000L) })
        {
            var l = RotaDoPerdido.Lugar("perdido-a", ms / 1000d);
            Assert.True(Math.Abs(l.x - p.x) < 0.01f && Math.Abs(l.y - p.y) < 0.01f, $"{ms}: {l} ≠ {p}");
        }
        // A mesma rota para o mesmo id; outra para outro id.
        Assert.Equal(c.Depois, RotaDoPerdido.Fazer("perdido-a", agora - hora, agora).Depois);
        Assert.NotEqual(c.Depois, RotaDoPerdido.Fazer("perdido-b", agora - hora, agora).Depois);
        // Com menos de 15 minutos, os pontos de antes começam no começo do intervalo.
        Assert.Equal(10, RotaDoPerdido.Fazer("perdido-a", agora - 70_000L, agora).Antes.Count);

        // O calor: a grade de 248 × 160; perto de onde a rota passou no meio da hora, uma célula acesa.
        Assert.Equal(RotaDoPerdido.Larg * RotaDoPerdido.Alt, c.Px.Length);
        var meio = RotaDoPerdido.Lugar("perdido-a", (agora - hora / 2) / 1000d);
        int px = (int)((meio.x - RotaDoPerdido.X0) / RotaDoPerdido.Celula), py = (int)((meio.y - RotaDoPerdido.Y0) / RotaDoPerdido.Celula);
        Assert.Contains(Enumerable.Range(-2, 5).SelectMany(dy => Enumerable.Range(-2, 5).Select(dx => (px + dx, py + dy))),
            v => v.Item1 >= 0 && v.Item2 >= 0 && v.Item1 < RotaDoPerdido.Larg && v.Item2 < RotaDoPerdido.Alt && c.Px[v.Item2 * RotaDoPerdido.Larg + v.Item1].a > 0);
        Assert.Contains(c.Px, p => p.a == 0);
    }
}
