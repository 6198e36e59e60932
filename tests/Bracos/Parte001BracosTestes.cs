using System.Collections.Generic;
using System.IO;
using System.Linq;
using RaldeVel.Jogo;
using Xunit;

namespace Testes;

/// <summary>
/// Os braços do 001 pelo anfitrião: o mouse guia a mão, o AGARRAR fecha, a mão fechada agarra um jogador
/// perto (e recusa um longe), a mão aberta rápida dá tapa, o mapa aberto bloqueia a entrada, e as regras
/// da sala sobre o duto do jogo.
/// </summary>
[Collection("cena")]
public class Parte001BracosTestes
{
    static Anfitriao.Anfitriao Carregar(StringWriter saida) => Cena.Carregar001(saida, "parte001-bracos-testes");

    /// <summary>Partida livre com três tripulantes: o 1 no ponto dado, o 2 longe.</summary>
    static Anfitriao.Anfitriao Partida(StringWriter saida, string ondeO1)
    {
        var a = Carregar(saida);
        // O jogo abre no menu: um saguão que um teste anterior deixou aberto não vira a partida deste; nenhuma
        // tecla fica segura de antes.
        Cena.SoltarEntrada();
        foreach (var l in new[] { "cena menu", "partida skeld 3", "papel 0 Crewmate", $"andar 1 {ondeO1}", "andar 2 6 0", "quadros 30" })
            Assert.True(a.Executar(l));
        return a;
    }

    static BracosDoJogador Do(byte id) => Bracos.Todos.First(b => b.Pc.PlayerId == id);

    [Fact]
    public void AMaoFechadaGuiadaPeloMouseAgarraOJogadorPertoComAsDuasMaos()
    {
        var saida = new StringWriter();
        var a = Partida(saida, "2.9 0");
        int antes = Interacoes.Agarroes;
        foreach (var l in new[] { "tecla Space", "quadros 2", "mirar 2.9 0", "segurar Mouse0", "quadros 30", "mostrar Jogador Voce" })
            Assert.True(a.Executar(l));
        Assert.Equal(antes + 2, Interacoes.Agarroes);
        Assert.Equal(2f, Interacoes.AgarrandoQuem(Do(0).E));
        Assert.Equal(2f, Interacoes.AgarrandoQuem(Do(0).D));
        Assert.Contains("segura 1", saida.ToString());
        Assert.True(a.Executar("soltar Mouse0"));
    }

    [Fact]
    public void AMaoAbertaQueChegaRapidoDaUmTapaQueEmpurraOOutro()
    {
        var saida = new StringWriter();
        var a = Partida(saida, "2.6 0");
        int antes = Interacoes.Tapas;
        float x0 = Do(1).Pc.transform.position.x;
        foreach (var l in new[] { "mirar 2.6 0", "segurar Mouse0", "quadros 8", "mostrar RaldeVel_efeitos/", "quadros 22", "soltar Mouse0" })
            Assert.True(a.Executar(l));
        Assert.True(Interacoes.Tapas > antes);
        Assert.True(Do(1).Pc.transform.position.x > x0 + 0.5f);
        // As faíscas do impacto.
        Assert.Contains("RaldeVel_efeitos/RaldeVel_efeito  pos=(2.", saida.ToString());
    }

    [Fact]
    public void ComOMapaAbertoOMouseNaoGuiaOBraco()
    {
        var a = Partida(new StringWriter(), "2.6 0");
        foreach (var l in new[] { "mapa", "mirar 2.6 0", "segurar Mouse0", "quadros 10" }) Assert.True(a.Executar(l));
        Assert.False(Do(0).E.Controlado);
        Assert.True(EntradaPc.Bloqueado());
        // Fechado o mapa, um novo clique guia (o que começou bloqueado fica ignorado até soltar).
        foreach (var l in new[] { "mapa", "soltar Mouse0", "quadros 1", "segurar Mouse0", "quadros 5", "soltar Mouse0" }) Assert.True(a.Executar(l));
        Assert.False(EntradaPc.Bloqueado());
    }

    [Fact]
    public void OsBracosSaoSoDeQuemEstaNaPartidaEQuemSaiLevaOsSeus()
    {
        var saida = new StringWriter();
        var a = Partida(saida, "2.9 0");
        Assert.Equal(3, Bracos.Quantos);
        foreach (var l in new[] { "sair 2", "quadros 5", "mostrar RaldeVel_" }) Assert.True(a.Executar(l));
        Assert.Equal(2, Bracos.Quantos);
        var cena = saida.ToString();
        var depois = cena[cena.LastIndexOf("-- quadro")..];
        Assert.Contains("RaldeVel_E_1  ", depois);
        Assert.DoesNotContain("RaldeVel_E_2  ", depois);
    }

    [Fact]
    public void NumaSalaOnlineForaDoBelrerenBrNaoHaBracos()
    {
        var a = Carregar(new StringWriter());
        // 300 quadros: passa a folga de 4 s dos braços de um jogo livre anterior.
        foreach (var l in new[] { "sala 3", "partida skeld", "quadros 300" }) Assert.True(a.Executar(l));
        Assert.Equal(0, Bracos.Quantos);
        Assert.False(Bracos.Ativos);
    }

    [Fact]
    public void OImpostorArrastaOCorpoAndandoComAMaoFechadaNele()
    {
        var a = Partida(new StringWriter(), "2.6 0");
        foreach (var l in new[] { "papel 0 Impostor", "matar 0 1", "quadros 5", "tecla Space", "quadros 2", "mirar 2.6 0",
                                  "segurar Mouse0", "quadros 30" })
            Assert.True(a.Executar(l));
        Assert.Equal("pegou o corpo de 1", Corpos.Ultimo);
        foreach (var l in new[] { "caminhar 0 0.5 0 1", "quadros 100", "soltar Mouse0" }) Assert.True(a.Executar(l));
        var corpo = UnityEngine.Object.FindObjectsOfType<DeadBody>().Single(c => c.ParentId == 1);
        Assert.True(corpo.transform.position.x < 2.2f);
    }

    [Fact]
    public void OArquivoDoOtimizacaoUltraLowPoeOsBracosNoRapidoESoOsDePerto()
    {
        string pasta = Path.Combine(Path.GetTempPath(), "parte001-bracos-testes", "BepInEx", "config");
        Directory.CreateDirectory(pasta);
        string arq = Path.Combine(pasta, "belreren-mods-otimizacoes.json");
        var proximo = typeof(Desempenho).GetField("_proxArquivo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        File.WriteAllText(arq, "{\"Ligada\": true, \"Perfil\": \"ultra low\"}");
        try
        {
            proximo.SetValue(null, 0f);
            var a = Partida(new StringWriter(), "2.9 0");
            Assert.Equal(RaldeVel.Nucleo.Qualidade.Baixa, Desempenho.Qualidade);
            Assert.True(Desempenho.LimitarOutros);
        }
        finally
        {
            File.Delete(arq);
            // O arquivo é relido de 10 em 10 s: os outros testes voltam ao automático já no próximo quadro.
            proximo.SetValue(null, 0f);
            Motor.Laco.Quadros(1);
        }
        Assert.False(Desempenho.LimitarOutros);
    }

    [Fact]
    public void NoCelularOAnalogicoDaEsquerdaGuiaOBracoEsquerdoEOCanhotoEspelha()
    {
        var saida = new StringWriter();
        var a = Carregar(saida);
        try
        {
            foreach (var l in new[] { "celular", "partida skeld 3", "papel 0 Crewmate", "andar 1 2.9 0", "quadros 30" }) Assert.True(a.Executar(l));
            // O HUD de toque pôs a entrada dele no lugar da do PC.
            Assert.Same(HudCelular.Entrada, Bracos.EntradaForcada);
            var e = HudCelular.Entrada.E.Centro;
            Assert.True(e.X < 960f);
            float x0 = Do(0).E.Mao.X;
            foreach (var l in new[] { $"dedo 1 {e.X:0} {e.Y:0}", $"dedo 1 {e.X + 50:0} {e.Y:0}", $"dedo 1 {e.X + 100:0} {e.Y:0}", "quadros 20" })
                Assert.True(a.Executar(l));
            Assert.True(Do(0).E.Controlado);
            Assert.True(Do(0).E.Mao.X > x0 + 0.5f);
            Assert.True(a.Executar("tirar 1"));

            // Canhoto: o analógico do braço esquerdo vai para o lado direito da tela.
            Ajustes.Canhoto.Value = true;
            Assert.True(a.Executar("quadros 1"));
            Assert.True(HudCelular.Entrada.E.Centro.X > 960f);
        }
        finally
        {
            Ajustes.Canhoto.Value = false;
            a.Executar("celular nao");
        }
    }

    [Fact]
    public void OImpostorVeADicaDaFacaEOsBotoesRedondosFacaEAgarrarFazemOQueDizem()
    {
        var saida = new StringWriter();
        var a = Partida(saida, "4.5 0");
        foreach (var l in new[] { "papel 0 Impostor", "quadros 30", "mostrar RaldeVel_dicas" }) Assert.True(a.Executar(l));
        Assert.Contains("RaldeVel_dicas/texto", saida.ToString());
        Assert.Contains("FACA (F)", saida.ToString());
        Assert.True(a.Executar("botao RaldeVel_arms_faca"));
        Assert.True(Faca.Sacada);
        // Um clique por quadro: o segundo toque no mesmo quadro não conta.
        Assert.True(a.Executar("botao RaldeVel_arms_faca"));
        Assert.True(Faca.Sacada);
        Assert.True(a.Executar("quadros 1"));
        Assert.True(a.Executar("botao RaldeVel_arms_faca"));
        Assert.False(Faca.Sacada);
        // O AGARRAR é dos tripulantes (o impostor não o tem): fecha as duas mãos.
        Assert.False(a.Executar("botao RaldeVel_arms_agarrar"));
        foreach (var l in new[] { "papel 0 Crewmate", "quadros 1", "botao RaldeVel_arms_agarrar" }) Assert.True(a.Executar(l));
        Assert.True(Do(0).E.PegadaFechada && Do(0).D.PegadaFechada);
    }

    [Fact]
    public void QuemMeSeguraAlemDoTempoDaSalaMeSoltaEFicoImuneAUmNovoAgarrao()
    {
        var a = Partida(new StringWriter(), "2.9 0");
        var eu = Do(0); var ele = Do(1);
        int soltos = Interacoes.SoltosPeloTempo, recusados = Interacoes.AgarroesRecusados;
        ele.E.PegadaFechada = true;
        Interacoes.AgarradoPorOutro(ele, ele.E, new RaldeVel.Nucleo.V2(0.2f, 0f));
        Assert.True(Interacoes.MeSegura(ele));
        // Sem opção da sala: 3 s segurado, 5 s imune.
        Assert.Equal(3f, Interacoes.MaxAgarrado);
        Assert.True(a.Executar("quadros 150"));
        Assert.True(Interacoes.MeSegura(ele));
        Assert.True(a.Executar("quadros 40"));
        Assert.False(Interacoes.MeSegura(ele));
        Assert.Equal(soltos + 1, Interacoes.SoltosPeloTempo);
        Interacoes.AgarradoPorOutro(ele, ele.D, new RaldeVel.Nucleo.V2(0.2f, 0f));
        Assert.Equal(recusados + 1, Interacoes.AgarroesRecusados);
        Assert.False(Interacoes.MeSegura(ele));
    }

    [Fact]
    public void AMaoQueSoltaNoMeioDoEmbaloArremessaOJogador()
    {
        var a = Partida(new StringWriter(), "2.9 0");
        int antes = Interacoes.Arremessos;
        // Com o botão esquerdo seguro, o espaço fecha só a mão esquerda; ela vai até o 1 e o agarra.
        foreach (var l in new[] { "mirar 2.3 0", "segurar Mouse0", "quadros 5", "tecla Space", "quadros 2", "mirar 2.9 0", "quadros 30" })
            Assert.True(a.Executar(l));
        Assert.Equal(2f, Interacoes.AgarrandoQuem(Do(0).E));
        // A mão varre para cima e abre no meio do movimento.
        foreach (var l in new[] { "mirar 2.2 2", "quadros 3", "tecla Space", "quadros 30", "soltar Mouse0" }) Assert.True(a.Executar(l));
        Assert.Equal(antes + 1, Interacoes.Arremessos);
        Assert.True(Do(1).Pc.transform.position.y > 0.5f);
    }

    [Fact]
    public void ComOsDutosFisicosOTecladoDoJogoPerdeOAlvoDoDuto()
    {
        var a = Partida(new StringWriter(), "2.9 0");
        // O impostor em cima do duto 0: o jogo põe o duto no botão de duto a cada passo; o V do teclado o usaria.
        foreach (var l in new[] { "papel 0 Impostor", "andar 0 -3 -1.64", "quadros 5", "tecla V", "quadros 2" }) Assert.True(a.Executar(l));
        Assert.Null(HudManager.Instance.ImpostorVentButton.currentTarget);
        Assert.False(PlayerControl.LocalPlayer.inVent);
    }

    [Fact]
    public void OMortoGuardaOsBracosNoCorpo()
    {
        var saida = new StringWriter();
        var a = Partida(saida, "2.9 0");
        foreach (var l in new[] { "papel 0 Impostor", "matar 0 2", "quadros 10", "mostrar RaldeVel_" }) Assert.True(a.Executar(l));
        var cena = saida.ToString();
        Assert.DoesNotContain("RaldeVel_E_2  ", cena);
        Assert.Contains("RaldeVel_mortoE_2  ", cena);
        Assert.Contains("RaldeVel_mortoD_2  ", cena);
    }

    [Fact]
    public void AFacaSacadaMataQuemElaEncosta()
    {
        var a = Partida(new StringWriter(), "2.6 0");
        int antes = Faca.Kills;
        foreach (var l in new[] { "papel 0 Impostor", "quadros 5", "botao RaldeVel_arms_faca", "quadros 30" }) Assert.True(a.Executar(l));
        Assert.True(PlayerControl.AllPlayerControls.First(p => p.PlayerId == 1).Data.IsDead);
        Assert.Equal(antes + 1, Faca.Kills);
        Assert.False(PlayerControl.AllPlayerControls.First(p => p.PlayerId == 2).Data.IsDead);
    }

    [Fact]
    public void SemSoBracosNemSoFacaEDutoAKillEODutoDoJogoNaoSaoBarrados()
    {
        var a = Carregar(new StringWriter());
        try
        {
            Ajustes.SoBracos.Cfg.Value = false;
            Ajustes.SoFacaEDuto.Cfg.Value = false;
            foreach (var l in new[] { "partida skeld 2", "papel 0 Impostor", "andar 1 2.4 0", "quadros 30" }) Assert.True(a.Executar(l));
            Assert.False(Ajustes.SoBracos.Value);
            var eu = PlayerControl.LocalPlayer;
            var alvo = PlayerControl.AllPlayerControls.First(p => p.PlayerId == 1);
            eu.CmdCheckMurder(alvo);
            Assert.True(alvo.Data.IsDead);
            eu.MyPhysics.RpcEnterVent(0);
            Assert.True(eu.inVent);
        }
        finally
        {
            Ajustes.SoBracos.Cfg.Value = true;
            Ajustes.SoFacaEDuto.Cfg.Value = true;
        }
    }
}
