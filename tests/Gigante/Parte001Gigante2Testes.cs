using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RaldeVel.Jogo;
using RaldeVel.Nucleo;
using Xunit;

namespace Testes;

/// <summary>
/// O gigante do 001 apanhando, pelo anfitrião com o "só braços" desligado no .cfg: a mão do gigante que leva
/// um tapa rápido fica atordoada (e por quanto tempo); a pedra jogada nele tira vida; jogadas até a vida
/// acabar, ele morre e explode.
/// </summary>
[Collection("cena")]
public class Parte001Gigante2Testes
{
    static string P(float v) => Parte001GiganteTestes.P(v);

    /// <summary>Jogo livre com três jogadores, o local impostor, o porão e o gigante ligados, e o gigante já solto na luta.</summary>
    static Anfitriao.Anfitriao Partida(StringWriter saida)
    {
        var a = Parte001GiganteTestes.Partida(saida, "parte001-gigante2-testes");
        Parte001GiganteTestes.Soltar(a);
        return a;
    }

    /// <summary>Os braços do gigante como o 3D os recebe: o estado e a mão (a ponta da linha).</summary>
    static List<(int Estado, V2 Mao)> BracosDoGigante()
    {
        var m = new float[400];
        int n = Gigante.ParaO3D(m, 0, 32, 8, 16);
        var r = new List<(int, V2)>();
        for (int i = 0; i < n; i++)
        {
            int o = 32 + i * 34, c = (int)m[o + 1];
            if (c > 0) r.Add(((int)m[o], new V2(m[o + 2 + (c - 1) * 2], m[o + 3 + (c - 1) * 2])));
        }
        return r;
    }

    /// <summary>
    /// A mão esquerda do local pega a pedra solta mais perto (o jogador para ao lado dela, AGARRAR fecha a
    /// mão) e a joga no gigante: o mouse puxa a mão rumo a ele e AGARRAR de novo abre a mão no embalo.
    /// </summary>
    static void JogarPedra(Anfitriao.Anfitriao a)
    {
        Assert.NotNull(Gigante.ObjetoMaisPerto(Bracos.Local.Centro, 99f, out var pedra));
        var g = Gigante.CentroPub;
        foreach (var l in new[] { $"andar 0 {P(pedra.X + 0.32f)} {P(pedra.Y + 0.16f)}", "quadros 2", "tecla Space", "quadros 2",
                                  $"mirar {P(g.X)} {P(g.Y)}", "segurar Mouse0", "segurar Mouse1", "quadros 4", "tecla Space", "quadros 1",
                                  "soltar Mouse0", "soltar Mouse1", "quadros 60" })
            Assert.True(a.Executar(l));
    }

    [Fact]
    public void APedraJogadaNoGiganteTiraVidaEJogadasAteElaAcabarOMatamEExplodem()
    {
        var saida = new StringWriter();
        var a = Partida(saida);
        // Sem tripulantes, o gigante não engole ninguém (cada um lhe daria mais vida).
        foreach (var l in new[] { "papel 1 Impostor", "papel 2 Impostor" }) Assert.True(a.Executar(l));
        int acertos = Gigante.Acertos;
        JogarPedra(a);
        Assert.Equal(acertos + 1, Gigante.Acertos);
        Assert.True(Gigante.Vida01 < 1f);
        Assert.StartsWith("dano ", Gigante.Ultimo);
        for (int i = 0; i < 12 && !Gigante.Morreu; i++) JogarPedra(a);
        Assert.True(Gigante.Morreu);
        Assert.Equal(0f, Gigante.Vida01);
        Assert.Equal(0, Gigante.NumBracos);
        // Morto, não apanha mais.
        float dano = Gigante.DanoTotal;
        Gigante.Dano(50f, "teste");
        Assert.Equal(dano, Gigante.DanoTotal);
        // O branco da explosão dura 3 s e, por trás dele, o mundo volta ao normal.
        Assert.True(a.Executar("quadros 190"));
        Assert.Equal("O PARASITA GIGANTE EXPLODIU: tudo voltou ao normal", Gigante.Ultimo);
        Assert.False(Gigante.Lutando);
        // A música da luta sumiu aos poucos.
        Assert.False(Musica.Tocando);
    }

    [Fact]
    public void UmTapaRapidoNaMaoDoGiganteADeixaAtordoadaPor2ESeg()
    {
        var a = Partida(new StringWriter());
        // O tripulante na sala ao lado: o braço que vem buscá-lo passa pelo corredor, onde o impostor abana
        // as duas mãos abertas para cima e para baixo.
        foreach (var l in new[] { "andar 1 9 0", "andar 0 4 -0.6", "quadros 2", "segurar Mouse0", "segurar Mouse1" }) Assert.True(a.Executar(l));
        int atordoadas = Gigante.Atordoadas;
        for (int i = 0; i < 80 && Gigante.Atordoadas == atordoadas; i++)
            foreach (var l in new[] { "mirar 4.6 0.8", "quadros 4", "mirar 4.6 -1.6", "quadros 4" }) Assert.True(a.Executar(l));
        foreach (var l in new[] { "soltar Mouse0", "soltar Mouse1" }) Assert.True(a.Executar(l));
        Assert.Equal(atordoadas + 1, Gigante.Atordoadas);
        Assert.Contains(BracosDoGigante(), b => b.Estado == 5);
        // A mão fica parada 2,5 s e depois volta.
        Assert.True(a.Executar("quadros 140"));
        Assert.Contains(BracosDoGigante(), b => b.Estado == 5);
        Assert.True(a.Executar("quadros 20"));
        Assert.DoesNotContain(BracosDoGigante(), b => b.Estado == 5);
    }
}
