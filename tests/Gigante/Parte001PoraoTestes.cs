using System.Globalization;
using System.IO;
using System.Linq;
using RaldeVel.Jogo;
using Xunit;

namespace Testes;

/// <summary>
/// O porão e o gigante do 001 pelo anfitrião, com o "só braços" desligado no .cfg: o impostor desce pelo
/// botão PORÃO, fica pendurado e cai; anda na reunião; sobe puxando o buraco; os ossos (pegar, fincar,
/// pendurar); o gigante solto pelo botão (cena, luta, caça); e as regras de quando cada um vale.
/// </summary>
[Collection("cena")]
public class Parte001PoraoTestes
{
    static string P(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    static Anfitriao.Anfitriao Carregar(StringWriter saida) => Cena.Carregar001(saida, "parte001-porao-testes");

    /// <summary>Jogo livre com três jogadores, o local impostor; com ou sem o "só braços" (o padrão é com).</summary>
    static Anfitriao.Anfitriao Partida(StringWriter saida, bool soBracos = false)
    {
        var a = Carregar(saida);
        Cena.SoltarEntrada();
        Gigante.FingirDono = null;
        foreach (var l in new[] { "cena menu", $"ajuste-bracos Ambiente SoBracos {(soBracos ? "true" : "false")}", "partida skeld 3",
                                  "papel 0 Impostor", "andar 1 6 0", "andar 2 12 0", "quadros 30" })
            Assert.True(a.Executar(l));
        return a;
    }

    /// <summary>O impostor entra no duto 0 e toca PORÃO: pendurado, cai, deita e levanta lá embaixo.</summary>
    static void Descer(Anfitriao.Anfitriao a)
    {
        foreach (var l in new[] { "duto 0", "quadros 5", "botao RaldeVel_arms_porao", "quadros 300" }) Assert.True(a.Executar(l));
        Assert.True(Porao.ContemLocal);
    }

    [Fact]
    public void OImpostorDescePeloBotaoAndaNaReuniaoESobePuxandoOBuraco()
    {
        var saida = new StringWriter();
        var a = Partida(saida);
        Assert.True(Porao.Pronto);
        int caidos = Porao.Caidos, subidas = Porao.Subidas, passos = Porao.PassosNaReuniao;
        Descer(a);
        Assert.Equal(caidos + 1, Porao.Caidos);
        Assert.Contains("caiu no porão pelo buraco", Porao.Ultimo + saida);
        var pes = Bracos.Local.Pes();
        Assert.True(Porao.Sala.Contains(new UnityEngine.Vector2(pes.X, pes.Y)));

        // Na reunião quem está no porão some da votação e anda lá embaixo.
        float x0 = Bracos.Local.Pc.transform.position.x;
        foreach (var l in new[] { "reuniao", "segurar D", "quadros 60", "soltar D" }) Assert.True(a.Executar(l));
        Assert.True(Porao.PassosNaReuniao > passos);
        Assert.True(Bracos.Local.Pc.transform.position.x > x0 + 1f);
        Assert.Equal(UnityEngine.Vector3.zero, MeetingHud.Instance.transform.localScale);
        foreach (var l in new[] { "reuniao fim", "quadros 10" }) Assert.True(a.Executar(l));

        // A mão agarra o buraco mais perto e, puxada para baixo, sobe o corpo até a nave.
        var furo = Porao.BuracoPerto(Bracos.Local.Pes()).Value;
        foreach (var l in new[] { $"mirar {P(furo.X)} {P(furo.Y)}", "segurar Mouse0", "quadros 180" }) Assert.True(a.Executar(l));
        Assert.True(Porao.Escalando);
        foreach (var l in new[] { $"mirar {P(furo.X)} {P(furo.Y - 2.5f)}", "quadros 240", "soltar Mouse0" }) Assert.True(a.Executar(l));
        Assert.Equal(subidas + 1, Porao.Subidas);
        Assert.False(Porao.ContemLocal);
        Assert.True(Bracos.Local.Pc.transform.position.y > -10f);
    }

    [Fact]
    public void ComOSoBracosNaoHaPoraoNemGigante()
    {
        var a = Partida(new StringWriter(), soBracos: true);
        foreach (var l in new[] { "duto 0", "quadros 5", "botao RaldeVel_arms_porao", "quadros 60" }) Assert.True(a.Executar(l));
        Assert.False(Porao.Pronto);
        Assert.False(Porao.ContemLocal);
        Assert.False(Gigante.PodeSoltar());
    }

    [Fact]
    public void NoPoraoOOssoSePegaFincaNaParedeESePenduraNele()
    {
        var a = Partida(new StringWriter());
        Descer(a);
        int pegos = Ossos.Pegos, fincados = Ossos.Fincados;
        Assert.True(Ossos.MaisPertoPraAgarrar(Bracos.Local.Pes(), 99f, out var osso) >= 0);
        // A mão guiada encosta no osso do chão e fecha nele.
        foreach (var l in new[] { $"mirar {P(osso.X)} {P(osso.Y)}", "segurar Mouse0", "quadros 180" }) Assert.True(a.Executar(l));
        Assert.Equal(pegos + 1, Ossos.Pegos);
        // Levado à parede, abrir a mão o crava nela.
        float naParede = Porao.Sala.yMax + 1.8f;
        foreach (var l in new[] { $"mirar {P(osso.X)} {P(naParede)}", "quadros 180", "tecla Space", "quadros 10" }) Assert.True(a.Executar(l));
        Assert.Equal(fincados + 1, Ossos.Fincados);
        Assert.Equal(1, Ossos.NaParede);
        // A outra mão agarra o osso fincado: o corpo fica pendurado nele.
        foreach (var l in new[] { "soltar Mouse0", "quadros 30", "segurar Mouse1", "quadros 180" }) Assert.True(a.Executar(l));
        Assert.True(Ossos.Pendurado(Bracos.Local));
        Assert.True(Bracos.Local.Pes().Y > Porao.Sala.yMax);
        Assert.True(a.Executar("soltar Mouse1"));
    }

    [Fact]
    public void OImpostorSoltaOGiganteQueSobeLutaECacaOsTripulantes()
    {
        var saida = new StringWriter();
        var a = Partida(saida);
        int pegos = Gigante.Pegos;
        Assert.True(Gigante.PodeSoltar());
        foreach (var l in new[] { "botao RaldeVel_arms_gigante", "quadros 60", "mostrar RaldeVel" }) Assert.True(a.Executar(l));
        Assert.Contains("gigante=Cena", saida.ToString());
        Assert.True(Musica.Tocando);
        Assert.False(Gigante.PodeSoltar());
        // Passada a cena de 15 s, ele está solto: alarmes e alças de balanço na nave.
        foreach (var l in new[] { "quadros 900" }) Assert.True(a.Executar(l));
        Assert.True(Gigante.Lutando);
        Assert.True(Luta.Alarmes > 0);
        Assert.True(Balanco.Quantas > 0);
        // Os braços dele caçam os tripulantes pelo caminho e os levam.
        for (int i = 0; i < 90 && Gigante.Pegos == pegos; i++) Assert.True(a.Executar("quadros 10"));
        Assert.True(Gigante.Pegos > pegos);
        // Na luta, o botão PORTA do impostor perto da porta puxa a alavanca dela: a porta fecha.
        var porta = (PlainDoor)ShipStatus.Instance.AllDoors[0];
        Assert.True(porta.IsOpen);
        foreach (var l in new[] { "andar 0 4.9 0.36", "quadros 5", "botao RaldeVel_arms_porta", "quadros 5" }) Assert.True(a.Executar(l));
        Assert.False(porta.IsOpen);
    }

    [Fact]
    public void AComidaDoGiganteSaoCorposNoPoraoEMortosEEleSoSaiUmaVezPorPartida()
    {
        var a = Partida(new StringWriter());
        try
        {
            // Fora do treino (aqui fingido), 65 % dos 3 jogadores em corpos no porão e 5 mortos.
            Gigante.FingirDono = true;
            Assert.False(Gigante.Liberado(out var falta));
            Assert.Equal("corpos 0/2, mortos 0/5", falta);
            Gigante.FingirDono = null;
            // No treino, sozinho, basta o porão.
            Assert.True(Gigante.Liberado(out _));
            Gigante.Soltar();
            Assert.False(Gigante.Liberado(out falta));
            Assert.Equal("já foi usada nesta partida", falta);
            // Ligado o "só braços" no meio da cena de entrada, o gigante sai com o porão.
            foreach (var l in new[] { "quadros 2", "ajuste-bracos Ambiente SoBracos true", "quadros 2" }) Assert.True(a.Executar(l));
            Assert.False(Gigante.Ativo);
        }
        finally { Gigante.FingirDono = null; }
    }
    [Fact]
    public void NaReuniaoOParasitaBuscaOCorpoDaNaveQueNoPoraoViraParasitaEOsso()
    {
        var a = Partida(new StringWriter());
        float antes = CorposDoPorao.TempoPraVirar;
        try
        {
            CorposDoPorao.TempoPraVirar = 2f;
            int viraram = CorposDoPorao.Viraram, nascidos = Parasitas.Nascidos;
            foreach (var l in new[] { "andar 1 2.6 0", "matar 0 1", "quadros 60", "reuniao", "quadros 60" }) Assert.True(a.Executar(l));
            Assert.Equal(0, CorposDoPorao.Quantos);
            foreach (var l in new[] { "reuniao fim", "quadros 5" }) Assert.True(a.Executar(l));
            // Acabada a reunião o corpo está no porão (conta para o gigante) e some da nave.
            Assert.Equal(1, CorposDoPorao.Quantos);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<DeadBody>(), c => c.ParentId == 1 && c.transform.position.y > -10f);
            Assert.True(a.Executar("quadros 180"));
            Assert.Equal(viraram + 1, CorposDoPorao.Viraram);
            Assert.Equal(nascidos + 1, Parasitas.Nascidos);
        }
        finally { CorposDoPorao.TempoPraVirar = antes; }
    }

    [Fact]
    public void OParasitaMataOTripulanteQueEncostaNoPorao()
    {
        var a = Partida(new StringWriter());
        Descer(a);
        int mortes = Parasitas.Mortes;
        Assert.True(a.Executar("papel 0 Crewmate"));
        var bicho = Parasitas.PosDe(Parasitas.IdPerto(Bracos.Local.Pes(), 99f)).Value;
        foreach (var l in new[] { $"andar 0 {P(bicho.X)} {P(bicho.Y + 0.36f)}", "quadros 30" }) Assert.True(a.Executar(l));
        Assert.Equal(mortes + 1, Parasitas.Mortes);
        Assert.True(PlayerControl.LocalPlayer.Data.IsDead);
    }
}
