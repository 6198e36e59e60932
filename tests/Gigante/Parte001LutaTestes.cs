using System.Globalization;
using System.IO;
using System.Linq;
using RaldeVel.Jogo;
using Xunit;

namespace Testes;

/// <summary>
/// A luta do 001 contra o gigante pelo anfitrião, com o "só braços" desligado no .cfg: a sirene e os alarmes,
/// a corrida mais rápida do tripulante; as argolas e a ponta da corda que puxam o corpo; o resgate de quem sai do
/// mapa; e, no porão, quem está lá embaixo some para quem está em cima.
/// </summary>
[Collection("cena")]
public class Parte001LutaTestes
{
    static string P(float v) => Parte001GiganteTestes.P(v);

    /// <summary>Jogo livre com três jogadores, o local impostor, o porão e o gigante ligados.</summary>
    static Anfitriao.Anfitriao Partida(StringWriter saida) => Parte001GiganteTestes.Partida(saida, "parte001-luta-testes");

    /// <summary>O impostor solta o gigante; passada a cena de 15 s, a luta, e o local passa a tripulante.</summary>
    static void Lutar(Anfitriao.Anfitriao a)
    {
        Parte001GiganteTestes.Soltar(a);
        foreach (var l in new[] { "papel 0 Crewmate", "quadros 2" }) Assert.True(a.Executar(l));
    }

    static UnityEngine.Vector3 Onde => PlayerControl.LocalPlayer.transform.position;

    [Fact]
    public void NaLutaASireneTocaOsAlarmesAcendemEOTripulanteCorreMaisRapido()
    {
        var a = Partida(new StringWriter());
        float base_ = PlayerControl.LocalPlayer.MyPhysics.Speed;
        Lutar(a);
        // Um alarme em cada uma das quatro salas e a sirene em laço.
        Assert.Equal(4, Luta.Alarmes);
        Assert.Contains(Motor.Laco.Objetos(), g => g.name == "RaldeVel_sirene"
            && g.GetComponent<UnityEngine.AudioSource>() is { isPlaying: true, loop: true });
        Assert.Equal(base_ * 1.35f, PlayerControl.LocalPlayer.MyPhysics.Speed, 3);
        // O impostor não corre mais: volta a velocidade de antes (sem somar o aumento de novo).
        foreach (var l in new[] { "papel 0 Impostor", "quadros 2" }) Assert.True(a.Executar(l));
        Assert.Equal(base_, PlayerControl.LocalPlayer.MyPhysics.Speed, 3);
    }

    [Fact]
    public void NaLutaAMaoPuxaOCorpoNaArgolaENaPontaDaCorda()
    {
        var a = Partida(new StringWriter());
        // Fora da luta os pontos das argolas vão sendo calculados aos poucos (1,5 ms de relógio por quadro; numa
        // máquina ocupada, mais quadros), mas nenhuma está no navio.
        Assert.True(a.Executar("quadros 90"));
        for (int i = 0; i < 60 && Ganchos.CandidatosProntos != 4; i++) Assert.True(a.Executar("quadros 5"));
        Assert.Equal(4, Ganchos.CandidatosProntos);
        Assert.Equal(0, Ganchos.Quantas);
        Lutar(a);
        // Três por sala.
        Assert.Equal(12, Ganchos.Quantas);
        int puxoes = Ganchos.Puxoes;
        var argola = Ganchos.PontoMaisPerto(new RaldeVel.Nucleo.V2(1.2f, 0f)).Value;
        foreach (var l in new[] { "andar 0 1.2 0", "quadros 5", $"mirar {P(argola.X)} {P(argola.Y)}", "segurar Mouse0", "quadros 30", "soltar Mouse0" })
            Assert.True(a.Executar(l));
        Assert.Equal(puxoes + 1, Ganchos.Puxoes);
        Assert.True(Onde.x < argola.X);
        // Com os braços infinitos (corda), a ponta que bate na parede de cima e fica lá puxa o corpo para ela.
        int ganchos = Luta.Ganchos;
        try
        {
            foreach (var l in new[] { "ajuste-bracos Sala ModoCaos true", "ajuste-bracos Sala BracosInfinitos true", "andar 0 34 0",
                                      "quadros 5", "mirar 34.5 7", "segurar Mouse0", "quadros 150" })
                Assert.True(a.Executar(l));
            Assert.Equal(ganchos + 1, Luta.Ganchos);
            Assert.True(Onde.y > 2f);
        }
        finally
        {
            foreach (var l in new[] { "soltar Mouse0", "ajuste-bracos Sala ModoCaos false", "ajuste-bracos Sala BracosInfinitos false" }) a.Executar(l);
        }
    }

    [Fact]
    public void NaLutaQuemFicaForaDoMapaVoltaAoUltimoPontoBom()
    {
        var a = Partida(new StringWriter());
        // Fora da luta ninguém é levado de volta.
        foreach (var l in new[] { "andar 0 6 8", "quadros 60" }) Assert.True(a.Executar(l));
        Assert.Equal(8f, Onde.y, 2);
        foreach (var l in new[] { "andar 0 2 0", "quadros 2" }) Assert.True(a.Executar(l));
        Lutar(a);
        int resgates = Luta.Resgates;
        foreach (var l in new[] { "quadros 30", "andar 0 6 8", "quadros 40" }) Assert.True(a.Executar(l));
        // Um instante fora é a borda: só depois de 0,8 s fora ele volta.
        Assert.Equal(resgates, Luta.Resgates);
        Assert.True(a.Executar("quadros 20"));
        Assert.Equal(resgates + 1, Luta.Resgates);
        Assert.Equal(new UnityEngine.Vector3(2f, 0f, 0f), Onde);
    }

    [Fact]
    public void QuemEstaNoPoraoSomeParaQuemEstaEmCimaEApareceParaQuemDesce()
    {
        var a = Partida(new StringWriter());
        var outro = PlayerControl.AllPlayerControls.First(p => p.PlayerId == 1);
        foreach (var l in new[] { "andar 1 16 -82", "quadros 2" }) Assert.True(a.Executar(l));
        Assert.False(outro.Visible);
        // O local desce pelo duto 0 e o botão PORÃO: lá embaixo ele o vê.
        foreach (var l in new[] { "duto 0", "quadros 5", "botao RaldeVel_arms_porao", "quadros 300" }) Assert.True(a.Executar(l));
        Assert.True(Porao.ContemLocal);
        Assert.True(outro.Visible);
    }
}
