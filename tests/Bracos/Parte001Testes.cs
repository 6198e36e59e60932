using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Testes;

/// <summary>O 001 (RaldeVel) começando pelo carregador do anfitrião de exemplo, como o jogo o começa.</summary>
[Collection("cena")]
public class Parte001Testes
{
    static Anfitriao.Anfitriao Carregar(StringWriter saida, List<string> log)
    {
        BepInEx.Logging.ManualLogSource.Linha += log.Add;
        // O 002 carrega junto; Carregar001 deixa os braços do 001 em 2D.
        return Cena.Carregar001(saida, "parte001-testes");
    }

    [Fact]
    public void CarregaNaPartidaLivreOsBracosDeTodosAparecemEOsQuadrosRodamSemErro()
    {
        var saida = new StringWriter();
        var log = new List<string>();
        try
        {
            var a = Carregar(saida, log);
            Assert.Contains(log, l => l.Contains("[arms] ajustes carregados"));
            foreach (var m in new[] { "PlayerControl.CmdCheckMurder", "PlayerPhysics.RpcEnterVent", "KeyboardJoystick.HandleHud" })
                Assert.Contains(log, l => l.Contains("[arms] gancho: " + m));
            Assert.Contains("carregou RaldeVel Braços", saida.ToString());

            int erros = Motor.Laco.Erros;
            Assert.True(a.Executar("cena menu"));
            Assert.True(a.Executar("partida skeld 3"));
            // O jogo livre leva os papéis da partida anterior: aqui todos são tripulantes.
            Assert.True(a.Executar("papel 0 Crewmate"));
            Assert.True(a.Executar("quadros 120"));
            Assert.True(a.Executar("mostrar RaldeVel_"));
            var cena = saida.ToString();
            for (int id = 0; id < 3; id++)
            {
                Assert.Contains($"RaldeVel_E_{id}  ", cena);
                Assert.Contains($"RaldeVel_D_{id}  ", cena);
            }
            Assert.Equal(erros, Motor.Laco.Erros);
            Assert.DoesNotContain(log, l => l.Contains("[Warning:RaldeVel") && l.Contains("Exception"));
        }
        finally { BepInEx.Logging.ManualLogSource.Linha -= log.Add; }
    }

    [Fact]
    public void ComAFacaFisicaOMatarDoJogoEBarradoEAFacaMata()
    {
        var saida = new StringWriter();
        var log = new List<string>();
        try
        {
            var a = Carregar(saida, log);
            Assert.True(a.Executar("cena menu"));
            Assert.True(a.Executar("partida skeld 3"));
            Assert.True(a.Executar("papel 0 Impostor"));
            Assert.True(a.Executar("andar 1 2.4 0"));
            Assert.True(a.Executar("quadros 30"));
            var alvo = PlayerControl.AllPlayerControls.First(p => p.PlayerId == 1);

            // O botão MATAR do jogo (com o 1 por alvo) pede a kill: o gancho a barra.
            Assert.Same(alvo, HudManager.Instance.KillButton.currentTarget);
            int barradas = RaldeVel.Jogo.Bloqueios.KillsBloqueadas;
            Assert.True(a.Executar("botao KillButton"));
            Assert.Equal(barradas + 1, RaldeVel.Jogo.Bloqueios.KillsBloqueadas);
            Assert.False(alvo.Data.IsDead);

            // A faca: F saca, F de novo perto de alguém mata (o mesmo pedido, agora permitido).
            Assert.True(a.Executar("tecla F"));
            Assert.True(a.Executar("quadros 10"));
            Assert.True(a.Executar("tecla F"));
            Assert.True(a.Executar("quadros 10"));
            Assert.True(alvo.Data.IsDead);
        }
        finally { BepInEx.Logging.ManualLogSource.Linha -= log.Add; }
    }

    [Fact]
    public void ComOsDutosFisicosOJogoNaoEntraNoDutoDeTampaFechada()
    {
        var a = Carregar(new StringWriter(), new List<string>());
        Assert.True(a.Executar("partida skeld 2"));
        Assert.True(a.Executar("papel 0 Impostor"));
        Assert.True(a.Executar("quadros 30"));
        var eu = PlayerControl.LocalPlayer;
        // O botão de duto do jogo pede a entrada: a tampa está no lugar, o gancho barra.
        eu.MyPhysics.RpcEnterVent(0);
        Assert.False(eu.inVent);
    }
}
