using System.IO;
using System.Linq;
using RaldeVel.Jogo;
using Xunit;

namespace Testes;

/// <summary>
/// O impostor no buraco do duto (001) do lado dele: a mão de quem o segura chega pela rede dos braços
/// (AgarrarInicio com detalhe 2 ou 3, como o Presos.Segurar do outro manda), e a disputa de puxão
/// (Presos.Disputar) corre só aqui. E as tarefas do cartão e dos fios feitas com o braço (TarefasComBraco.Cartao, .Fios).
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

    /// <summary>
    /// Onde pôr o mouse para a mão do painel chegar a cada fileira (0.85, 0.30, -0.25, -0.80) das pontas da
    /// esquerda (em -1.65 do painel): o ombro fica em 0.9 -2.65, e esticado o braço fica aquém do mouse; as duas
    /// de cima só se alcançam com o mouse além delas. As tomadas da direita (em 1.75), com o mouse em cima.
    /// </summary>
    static readonly float[] Fileiras = { 0.85f, 0.30f, -0.25f, -0.80f };
    static readonly string[] MouseNaPonta = { "mirar -2.76 2.37", "mirar -2.15 0.88", "mirar -1.65 -0.25", "mirar -1.65 -0.8" };
    static readonly string[] MouseNaTomada = { "mirar 1.75 0.85", "mirar 1.75 0.3", "mirar 1.75 -0.25", "mirar 1.75 -0.8" };

    [Fact]
    public void OBracoLigaOsQuatroFiosNasTomadasDaMesmaCorEConcluiATarefa()
    {
        var a = Carregar(new StringWriter());
        int feitas = TarefasComBraco.Feitas;
        foreach (var k in Motor.Entrada.Seguradas.ToArray()) Motor.Entrada.Soltar(k);
        foreach (var l in new[] { "cena menu", "partida skeld 3", "papel 0 Crewmate", "andar 0 0 2.4", "andar 1 -1.5 -1.5", "andar 2 6 2", "quadros 30",
                                  "minijogo fios", "quadros 3" })
            Assert.True(a.Executar(l), l);
        Assert.Equal("abriu Fios com o braço", TarefasComBraco.Ultimo);
        // As tomadas vêm embaralhadas: cada ponta vai à tomada da cor dela.
        var pecas = Motor.Laco.Objetos().Where(g => g.transform.parent?.name == "RaldeVel_task").ToArray();
        UnityEngine.Color Cor(UnityEngine.GameObject g) => g.GetComponent<UnityEngine.SpriteRenderer>().color;
        foreach (var ponta in pecas.Where(g => g.name == "pontaE"))
        {
            var tomada = pecas.Single(g => g.name == "tomada" && Cor(g) == Cor(ponta));
            int i = System.Array.IndexOf(Fileiras, ponta.transform.localPosition.y), j = System.Array.IndexOf(Fileiras, tomada.transform.localPosition.y);
            foreach (var l in new[] { MouseNaPonta[i], "quadros 60", "segurar Mouse0", "quadros 3", MouseNaTomada[j], "quadros 60", "soltar Mouse0", "quadros 3" })
                Assert.True(a.Executar(l), l);
        }
        Assert.True(a.Executar("quadros 60"));
        Assert.Equal(feitas + 1, TarefasComBraco.Feitas);
        Assert.True(Tarefa(TaskTypes.FixWiring).IsComplete);
        Assert.False(TarefasComBraco.Aberta);
    }
}
