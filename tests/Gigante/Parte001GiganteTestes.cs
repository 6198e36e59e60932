using System.Globalization;
using System.IO;
using System.Linq;
using RaldeVel.Jogo;
using Xunit;

namespace Testes;

/// <summary>
/// O gigante do 001 na luta e o que anda com ela, pelo anfitrião com o "só braços" desligado no .cfg: as
/// rachaduras que viram crateras (e o tempo delas); a câmera do parasita (pegar, grudar, o botão CÂMERA);
/// o tripulante pego que se debate e se solta.
/// </summary>
[Collection("cena")]
public class Parte001GiganteTestes
{
    internal static string P(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Jogo livre com três jogadores, o local impostor, o porão e o gigante ligados.</summary>
    internal static Anfitriao.Anfitriao Partida(StringWriter saida, string pasta = "parte001-gigante-testes")
    {
        var a = Cena.Carregar001(saida, pasta);
        Cena.SoltarEntrada();
        Gigante.FingirDono = null;
        foreach (var l in new[] { "cena menu", "ajuste-bracos Ambiente SoBracos false", "partida skeld 3",
                                  "papel 0 Impostor", "andar 1 6 0", "andar 2 12 0", "quadros 30" })
            Assert.True(a.Executar(l));
        return a;
    }

    /// <summary>Solto pelo botão, passada a cena de 15 s, o gigante está na luta.</summary>
    internal static void Soltar(Anfitriao.Anfitriao a)
    {
        foreach (var l in new[] { "botao RaldeVel_arms_gigante", "quadros 910" }) Assert.True(a.Executar(l));
        Assert.True(Gigante.Lutando);
    }

    [Fact]
    public void NaLutaOChaoRachaPertoDeUmTripulanteEAos5sViraCratera()
    {
        var a = Partida(new StringWriter());
        int rachadas = Rachaduras.Rachadas, quebradas = Rachaduras.Quebradas;
        Soltar(a);
        // A primeira racha vem 7 s depois do começo da luta.
        for (int i = 0; i < 60 && Rachaduras.Rachadas == rachadas; i++) Assert.True(a.Executar("quadros 10"));
        Assert.Equal(rachadas + 1, Rachaduras.Rachadas);
        Assert.Empty(Rachaduras.Crateras);
        // Rachando por 5 s: antes disso ainda é risco, depois é cratera (e um buraco para o porão).
        Assert.True(a.Executar("quadros 280"));
        Assert.Equal(quebradas, Rachaduras.Quebradas);
        Assert.True(a.Executar("quadros 30"));
        Assert.Equal(quebradas + 1, Rachaduras.Quebradas);
        Assert.Single(Rachaduras.Crateras);
    }

    [Fact]
    public void NoPoraoAMaoPegaACameraGrudaNumParasitaEOBotaoCameraVePorEle()
    {
        var a = Partida(new StringWriter());
        foreach (var l in new[] { "duto 0", "quadros 5", "botao RaldeVel_arms_porao", "quadros 300" }) Assert.True(a.Executar(l));
        Assert.True(Porao.ContemLocal);
        int pegou = CameraDoParasita.Pegou, prendeu = CameraDoParasita.Prendeu;
        // Sem parasita grudado o botão não liga a visão.
        Assert.True(a.Executar("botao RaldeVel_arms_camera"));
        Assert.False(CameraDoParasita.Vendo);
        var cam = CameraDoParasita.PosNoChao;
        foreach (var l in new[] { $"andar 0 {P(cam.X - 1.5f)} {P(cam.Y + 0.7f)}", "quadros 10", $"mirar {P(cam.X)} {P(cam.Y)}", "segurar Mouse0", "quadros 180" }) Assert.True(a.Executar(l));
        Assert.Equal(pegou + 1, CameraDoParasita.Pegou);
        Assert.True(CameraDoParasita.NaMao);
        // Levada até um parasita, a câmera gruda nele e a mão abre.
        var bicho = Parasitas.PosDe(Parasitas.IdPerto(Bracos.Local.Pes(), 99f)).Value;
        foreach (var l in new[] { $"andar 0 {P(bicho.X - 1.5f)} {P(bicho.Y + 0.36f)}", "quadros 10", $"mirar {P(bicho.X)} {P(bicho.Y)}", "quadros 180", "soltar Mouse0" }) Assert.True(a.Executar(l));
        Assert.Equal(prendeu + 1, CameraDoParasita.Prendeu);
        Assert.True(CameraDoParasita.Presa);
        foreach (var l in new[] { "botao RaldeVel_arms_camera", "quadros 2" }) Assert.True(a.Executar(l));
        Assert.True(CameraDoParasita.Vendo);
        Assert.True(CameraDoParasita.Desloc(Bracos.Local.Pes()).HasValue);
        foreach (var l in new[] { "botao RaldeVel_arms_camera", "quadros 2" }) Assert.True(a.Executar(l));
        Assert.False(CameraDoParasita.Vendo);
    }

    [Fact]
    public void PegoPeloGiganteOTripulanteSeSoltaApertandoAgarrarRapido()
    {
        var a = Partida(new StringWriter());
        Soltar(a);
        // O local passa a tripulante: os braços do gigante o caçam e o levam pelo pescoço.
        foreach (var l in new[] { "papel 0 Crewmate", "andar 1 30 0", "andar 2 30 0" }) Assert.True(a.Executar(l));
        for (int i = 0; i < 900 && !Gigante.SendoLevado(0); i++) Assert.True(a.Executar("quadros 2"));
        Assert.True(Gigante.SendoLevado(0));
        // Levado pelo pescoço, cada toque de AGARRAR enche a barra (que drena); cheia, ele se solta.
        int soltaram = Gigante.Soltaram;
        // Com o botão do mouse seguro, a tecla de pegada abre e fecha a mão.
        Assert.True(a.Executar("segurar Mouse0"));
        for (int i = 0; i < 60 && Gigante.SendoLevado(0); i++)
            foreach (var l in new[] { "tecla Space", "quadros 3" }) Assert.True(a.Executar(l));
        Assert.True(a.Executar("soltar Mouse0"));
        Assert.False(Gigante.SendoLevado(0));
        Assert.Equal(soltaram + 1, Gigante.Soltaram);
    }
}
