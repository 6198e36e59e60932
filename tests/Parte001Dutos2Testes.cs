using System.IO;
using System.Linq;
using RaldeVel.Jogo;
using Xunit;

namespace Testes;

/// <summary>
/// O impostor no buraco do duto (001) do lado dele: a mão de quem o segura chega pela rede dos braços
/// (AgarrarInicio com detalhe 2 ou 3, como o Presos.Segurar do outro manda), e a disputa de puxão
/// (Presos.Disputar) corre só aqui. E a tarefa do cartão feita com o braço (TarefasComBraco.Cartao).
/// </summary>
[Collection("cena")]
public class Parte001ArrastarTestes
{
    static Anfitriao.Anfitriao Carregar(StringWriter saida) => Cena.Carregar001(saida, "parte001-arrastar-testes", limparPorao: true);

    /// <summary>
    /// Jogo livre no Skeld: o local impostor arranca a tampa do duto 0 (em -3 -2), passa pelo buraco e fica
    /// nele fingindo; fecha as mãos (Space) e leva a direita (botão 1) para o fundo do buraco. O 1 chega
    /// perto com a mão direita fechada (o estado dos braços dele pela rede) e a segura (o evento). Sem puxar,
    /// o impostor fica com as mãos soltas e o 1 chega pelo outro lado, junto da mão direita dele.
    /// </summary>
    static Anfitriao.Anfitriao ImpostorSegurado(StringWriter saida, bool puxando)
    {
        var a = Carregar(saida);
        Cena.SoltarEntrada();
        foreach (var l in new[] { "cena menu", "partida skeld 3", "papel 0 Impostor", "ajuste-bracos Ambiente SoBracos false",
                                  "andar 0 -2 -1.3", "andar 1 6 0", "andar 2 6 2", "quadros 30",
                                  "tecla Space", "quadros 2", "mirar -3 -2", "segurar Mouse0", "quadros 30",
                                  "mirar -1.5 -2.3", "quadros 40", "soltar Mouse0", "tecla Space", "quadros 10",
                                  "andar 0 -2 -1.3", "quadros 10", "caminhar 0 -3 -1.64 1", "quadros 120" })
            Assert.True(a.Executar(l));
        Assert.Contains("0 imp duto 0", Presos.Resumo());
        if (puxando)
            foreach (var l in new[] { "tecla Space", "quadros 2", "mirar -3 -2.1", "segurar Mouse1", "quadros 30" }) Assert.True(a.Executar(l));
        foreach (var l in new[] { puxando ? "andar 1 -2.55 -2.0" : "andar 1 -2.6 -1.5", "quadros 10", "estado-bracos 1 ControlaD,PegadaD 128 100 128 150", "quadros 5",
                                  "evento-bracos 1 AgarrarInicio 0 3", "quadros 2" })
            Assert.True(a.Executar(l));
        return a;
    }

    static BracosDoJogador Do(byte id) => Bracos.Todos.First(b => b.Pc.PlayerId == id);

    [Fact]
    public void OImpostorNoBuracoArrastaQuemOSeguraPelaRede()
    {
        var a = ImpostorSegurado(new StringWriter(), puxando: true);
        var meu = Presos.De(Do(0));
        Assert.Same(Do(1), meu.Salvador);
        Assert.Same(Do(1).D, meu.MaoSalvador);
        float forca = Do(0).Forca.Valor;

        Assert.True(a.Executar("quadros 90"));
        // O 1 desceu para o mesmo duto; o impostor segue nele, sem ninguém na mão, e gastou força.
        Assert.True(Presos.EstaPreso(Do(1)));
        Assert.Equal(0, Presos.De(Do(1)).Duto);
        Assert.False(Do(1).Pc.Visible);
        Assert.Null(meu.Salvador);
        Assert.Same(meu, Presos.De(Do(0)));
        Assert.True(Do(0).Forca.Valor < forca);
    }

    [Fact]
    public void SemAMaoDoImpostorPuxandoQuemOSeguraOArrancaDoBuraco()
    {
        // As mãos do impostor abertas; a do 1, fechada na dele, estica para longe do buraco.
        var a = ImpostorSegurado(new StringWriter(), puxando: false);
        Assert.Same(Do(1), Presos.De(Do(0)).Salvador);
        foreach (var l in new[] { "estado-bracos 1 ControlaD,PegadaD 128 100 0 200", "quadros 90" }) Assert.True(a.Executar(l));
        Assert.False(Presos.EstaPreso(Do(0)));
        Assert.False(Presos.EstaPreso(Do(1)));
        Assert.False(PlayerControl.LocalPlayer.inVent);
        Assert.Equal("1 arrancou o impostor do buraco", Presos.Ultimo);
    }

    /// <summary>
    /// Jogo livre, o local tripulante com o minijogo do cartão aberto (o painel dos braços no lugar): a mão
    /// fecha embaixo do cartão na carteira, leva-o à ponta esquerda da fenda, espera ESPERA quadros lá e o
    /// passa até a direita.
    /// </summary>
    static Anfitriao.Anfitriao PassarOCartao(StringWriter saida, int espera)
    {
        var a = Carregar(saida);
        Cena.SoltarEntrada(mouse: false);
        foreach (var l in new[] { "cena menu", "partida skeld 3", "papel 0 Crewmate", "andar 0 0 2.4", "andar 1 -1.5 -1.5", "andar 2 6 2", "quadros 30",
                                  "minijogo cartao", "quadros 3", "mirar -1.2 -1.3", "quadros 40", "segurar Mouse0", "quadros 5",
                                  "mirar -2.0 0.1", $"quadros {espera}", "mirar -1.0 0.25", "quadros 6", "mirar -0.3 0.25", "quadros 6",
                                  "mirar 0.4 0.25", "quadros 6", "mirar 1.1 0.25", "quadros 6", "mirar 2.2 0.25", "quadros 20", "soltar Mouse0" })
            Assert.True(a.Executar(l), l);
        return a;
    }

    static NormalPlayerTask Tarefa(TaskTypes t) => PlayerControl.LocalPlayer.GetComponentsInChildren<NormalPlayerTask>().Single(x => x.TaskType == t);

    [Fact]
    public void OBracoPassaOCartaoNaFendaNoTempoEConcluiATarefa()
    {
        int feitas = TarefasComBraco.Feitas;
        var a = PassarOCartao(new StringWriter(), espera: 30);
        Assert.True(a.Executar("quadros 60"));
        Assert.Equal(feitas + 1, TarefasComBraco.Feitas);
        Assert.True(Tarefa(TaskTypes.SwipeCard).IsComplete);
        Assert.False(TarefasComBraco.Aberta);
    }

    [Fact]
    public void OCartaoPassadoDevagarNaoVale()
    {
        // Parado na ponta esquerda da fenda o tempo já corre: mais de 1,4 s até a direita é devagar demais.
        int feitas = TarefasComBraco.Feitas;
        var saida = new StringWriter();
        var a = PassarOCartao(saida, espera: 90);
        Assert.True(a.Executar("mostrar RaldeVel_task/texto"));
        Assert.Contains("Muito devagar. Tente de novo", saida.ToString());
        Assert.Equal(feitas, TarefasComBraco.Feitas);
        Assert.False(Tarefa(TaskTypes.SwipeCard).IsComplete);
        Assert.True(TarefasComBraco.Aberta);
        foreach (var l in new[] { "tecla Escape", "quadros 2" }) Assert.True(a.Executar(l));
        Assert.False(TarefasComBraco.Aberta);
    }
}
