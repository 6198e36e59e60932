using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RaldeVel.Jogo;
using Xunit;

namespace Testes;

/// <summary>
/// O que o 001 e o 002 trocam a cada quadro pelo AppDomain, os dois carregados pelo anfitrião: o alvo do agarrão e
/// os círculos de toque que o 001 publica (belreren.arms.alvo, .toque) e o 002 lê; a mira, o gesto e o "sem arms"
/// que o 002 publica (belreren.fp.mira, .gesto, .semarms) e o 001 segue.
/// </summary>
[Collection("cena")]
public class Parte001ContratoTestes
{
    const string Com3D = "[Arms]\nBracosNo3D = true\n";
    static readonly Type Pp = typeof(JalveTro.Plugin).Assembly.GetType("JalveTro.PrimeiraPessoa")!;

    /// <summary>Pasta nova (o 002 começa em 1ª pessoa) com o .cfg do 002 dado; jogo livre com três tripulantes, o 1
    /// logo à direita do local, o 2 longe.</summary>
    static Anfitriao.Anfitriao Partida(string cfg002, params string[] antes)
    {
        Cena.TirarPulsos();
        var pasta = Path.Combine(Path.GetTempPath(), "parte001-contrato-" + Guid.NewGuid().ToString("N"), "BepInEx");
        Directory.CreateDirectory(Path.Combine(pasta, "config"));
        File.WriteAllText(Path.Combine(pasta, "config", "com.belreren.primeirapessoa.cfg"), cfg002);
        // A escolha do F5 e o olhar do 002 são estáticos: voltam a ser lidos do .cfg, olhando para a frente.
        Pp.GetField("_ligadoIni", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        Pp.GetField("Yaw")!.SetValue(null, 0f);
        Pp.GetField("Pitch")!.SetValue(null, 0f);
        foreach (var k in Motor.Entrada.Seguradas.ToArray()) Motor.Entrada.Soltar(k);
        UnityEngine.Application.platform = UnityEngine.RuntimePlatform.WindowsPlayer;
        var a = new Anfitriao.Anfitriao(new StringWriter());
        a.Carregar(pasta);
        foreach (var l in new[] { "cena menu" }.Concat(antes).Concat(new[] { "partida skeld 3", "papel 0 Crewmate", "andar 1 2.8 0", "andar 2 6 0", "quadros 60" }))
            Assert.True(a.Executar(l), l);
        return a;
    }

    static BracosDoJogador Do(byte id) => Bracos.Todos.First(b => b.Pc.PlayerId == id);
    static float[] Dados(string chave) => (float[])AppDomain.CurrentDomain.GetData(chave)!;
    static float Yaw => (float)Pp.GetField("Yaw")!.GetValue(null)!;

    [Fact]
    public void O001PublicaOAlvoDoAgarraoEOsCirculosDeToqueEO002DeixaParaEleODedoNoControle()
    {
        var a = Partida(Com3D, "celular");
        try
        {
            // O alvo: o jogador 1, no ponto dele, pela mão direita; ainda ninguém seguro.
            var alvo = Dados("belreren.arms.alvo");
            var p1 = Do(1).Pc.transform.position;
            Assert.Equal(new[] { 1f, (float)AgarrarAlvo.Tipo.Jogador, 1f, p1.x, p1.y, 1f, 0f },
                         new[] { alvo[0], alvo[1], alvo[2], alvo[3], alvo[4], alvo[6], alvo[7] });
            Assert.True(alvo[5] > 0f);
            // AGARRAR: a mão fecha no 1, o alvo sai e fica "segurando".
            foreach (var l in new[] { "botao RaldeVel_arms_agarrar", "quadros 20" }) Assert.True(a.Executar(l), l);
            Assert.Equal(2f, Interacoes.AgarrandoQuem(Do(0).D));
            Assert.Equal(new[] { 0f, -1f, 1f }, new[] { alvo[0], alvo[2], alvo[7] });

            // Os círculos: os três analógicos do celular e o botão AGARRAR, no ponto da tela dele.
            var toque = Dados("belreren.arms.toque");
            Assert.Equal(4f, toque[0]);
            var botao = Motor.Laco.Objetos().First(g => g.name == "RaldeVel_arms_agarrar" && g.activeInHierarchy);
            var tela = UnityEngine.Object.FindObjectsOfType<HudManager>().First().UICamera.WorldToScreenPoint(botao.transform.position);
            Assert.Contains(Enumerable.Range(0, 4), i => Math.Abs(toque[1 + 3 * i] - tela.x) < 2f && Math.Abs(toque[2 + 3 * i] - tela.y) < 2f);

            // O dedo no analógico da direita (o segundo círculo) é do 001: guia a mão e a câmera do 002 não gira.
            float x = toque[4], y = toque[5], yaw = Yaw;
            Assert.True(x > UnityEngine.Screen.width * 0.45f); // na metade em que o 002 olharia
            foreach (var l in new[] { $"dedo 3 {x:0} {y:0}", $"dedo 3 {x - 100:0} {y - 40:0}", "quadros 2" }) Assert.True(a.Executar(l), l);
            Assert.True(Do(0).D.Controlado);
            Assert.Equal(yaw, Yaw);
            Assert.True(a.Executar("tirar 3"));
        }
        finally { UnityEngine.Application.platform = UnityEngine.RuntimePlatform.WindowsPlayer; }
    }

    [Fact]
    public void AMaoVaiAMiraDo002EOGestoDeleASolta()
    {
        var a = Partida(Com3D);
        try
        {
            // A mira que o 002 publica (olhando +y, à frente do olho) guia a mão do mouse.
            foreach (var l in new[] { "segurar Mouse0", "quadros 30" }) Assert.True(a.Executar(l), l);
            var mira = Dados("belreren.fp.mira");
            var eu = Do(0);
            var guiada = eu.E.Controlado ? eu.E : eu.D;
            Assert.True(guiada.Controlado);
            Assert.True(guiada.Mao.Y > eu.Pc.transform.position.y + 0.4f && mira[1] > guiada.Mao.Y, $"{guiada.Mao.Y} {mira[1]}");

            // O tchau do 002 (tecla 1) publica o gesto: o 001 larga o comando e a mão volta ao descanso.
            int gestos = ContratoPrimeiraPessoa.QuadrosDeGesto;
            foreach (var l in new[] { "tecla Alpha1", "quadros 10" }) Assert.True(a.Executar(l), l);
            Assert.Equal(1f, Dados("belreren.fp.gesto")[0]);
            Assert.False(guiada.Controlado);
            Assert.True(ContratoPrimeiraPessoa.QuadrosDeGesto > gestos);
            Assert.True(guiada.Mao.Y < eu.Pc.transform.position.y + 0.2f);

            // Acabado o gesto (1,8 s), o mouse volta a guiar.
            Assert.True(a.Executar("quadros 120"));
            Assert.Equal(0f, Dados("belreren.fp.gesto")[0]);
            Assert.True(guiada.Controlado);
        }
        finally { a.Executar("soltar Mouse0"); }
    }

    [Fact]
    public void NaPrimeiraPessoaSemOsBracosNo3DO002DesligaOsBracosDo001EOF5OsDevolve()
    {
        var a = Partida("");
        // O 001 procura a chave no máximo uma vez por segundo até o 002 publicá-la.
        Assert.True(a.Executar("quadros 60"));
        Assert.Equal(1f, Dados("belreren.fp.semarms")[0]);
        Assert.False(Bracos.Ativos);
        Assert.Equal(0, Bracos.Quantos);
        foreach (var l in new[] { "tecla F5", "quadros 30" }) Assert.True(a.Executar(l), l);
        Assert.Equal(0f, Dados("belreren.fp.semarms")[0]);
        Assert.Equal(3, Bracos.Quantos);
    }
}
