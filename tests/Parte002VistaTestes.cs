using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Testes;

/// <summary>
/// 002, a vista em primeira pessoa pelo carregador do anfitrião de exemplo: a tecla e o aviso, a
/// câmera, o mouse e o andar, correr/pular/agachar com o fôlego, as mãos e os gestos, as setas e o
/// marcador, os ajustes do arquivo e a sala.
/// </summary>
[Collection("cena")]
public class Parte002VistaTestes : IDisposable
{
    readonly StringWriter _saida = new();
    readonly Anfitriao.Anfitriao _a;
    readonly int _erros = Motor.Laco.Erros;

    public Parte002VistaTestes() : this(null) { }

    Parte002VistaTestes(string cfg)
    {
        Sair();
        _a = new Anfitriao.Anfitriao(_saida);
        _a.Carregar(Cena.PastaNova("parte002vista-", "com.belreren.primeirapessoa.cfg", cfg));
        E("cena menu"); // o jogo abre no menu, não no saguão online que outro teste deixou
    }

    /// <summary>
    /// O pulso do plug-in vive entre as cenas; teclas, dedos e a plataforma são da cena global. A escolha
    /// do F5 e o rumo da vista ficam no processo: a escolha volta a ser lida do .cfg e a vista a olhar
    /// para a frente, como num jogo aberto de novo.
    /// </summary>
    static void Sair()
    {
        Cena.TirarPulsos();
        var pp = typeof(JalveTro.Plugin).Assembly.GetType("JalveTro.PrimeiraPessoa")!;
        pp.GetField("_ligadoIni", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, false);
        pp.GetField("Yaw")!.SetValue(null, 0f);
        Cena.SoltarEntrada(toques: true, mouse: false);
        UnityEngine.Application.platform = UnityEngine.RuntimePlatform.WindowsPlayer;
    }

    public void Dispose()
    {
        Sair();
        Assert.Equal(_erros, Motor.Laco.Erros);
    }

    void E(params string[] linhas) => Cena.Rodar(_a, linhas);

    /// <summary>A última linha do "mostrar" para o caminho exato.</summary>
    string Linha(string caminho) => Cena.Mostrado(_a, _saida, caminho);

    static float[] Nums(string linha, string campo) => Cena.Nums(linha, campo);

    static float Num(string linha, string campo)
        => float.Parse(Regex.Match(linha, Regex.Escape(campo) + @"=([-0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

    /// <summary>Jogo livre no Skeld com a primeira pessoa ligada (a escolha fica entre os carregamentos).</summary>
    void Ligada(int jogadores = 1)
    {
        E($"partida skeld {jogadores}", "quadros 30");
        if (!Linha("JalveTro_Camera").Contains("[Camera ligada")) E("tecla F5", "quadros 30");
        Assert.True(Linha("JalveTro_Camera").Contains("[Camera ligada"), _saida.ToString());
    }

    static UnityEngine.KeyCode TeclaDoPulo
        => AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "RaldeVel") ? UnityEngine.KeyCode.C : UnityEngine.KeyCode.Space;

    // ── um teste por tarefa ──

    [Fact]
    public void F5MostraOAvisoQueSomeDepoisDoTempo()
    {
        Ligada();
        E("tecla F5", "quadros 2");
        Assert.Contains("texto=\"Primeira pessoa desligada (F5 liga)\"", Linha("Hud/JalveTro_Aviso"));
        E("quadros 570");
        Assert.StartsWith("-- quadro", Linha("Hud/JalveTro_Aviso"));
    }

    [Fact]
    public void CameraNoOlhoSobreOsPesBalancaAndandoEAsCamadasFogemDasDoJogo()
    {
        Ligada();
        var pe = Nums(Linha("Jogador Voce"), "pos");
        var olho = Nums(Linha("JalveTro_Camera"), "pos");
        Assert.Equal(new[] { pe[0], -5000f + 0.52f, pe[1] - 0.36f }, olho, (x, y) => Math.Abs(x - y) < 0.01f);
        // Andando, a cabeça sobe e desce acima da altura do olho.
        E("segurar W");
        var alturas = new List<float>();
        for (int i = 0; i < 20; i++) { E("quadros 1"); alturas.Add(Nums(Linha("JalveTro_Camera"), "pos")[1]); }
        E("soltar W");
        Assert.True(alturas.Max() - (-5000f + 0.52f) > 0.01f, string.Join(" ", alturas));
        // A câmera 3D e a das mãos em camadas que nenhuma câmera do jogo desenha.
        Assert.Contains("máscara=100000 ", Linha("JalveTro_Camera"));
        Assert.Contains("máscara=200000 ", Linha("JalveTro_Maos"));
    }

    [Fact]
    public void MouseGiraAVistaEOWAndaParaOndeElaOlha()
    {
        Ligada();
        float yaw0 = Nums(Linha("JalveTro_Camera"), "rot")[1];
        E("mexer 10 0");
        float yaw = Nums(Linha("JalveTro_Camera"), "rot")[1];
        MesmoAngulo(yaw0 + 22f, yaw);
        var de = Nums(Linha("Jogador Voce"), "pos");
        E("segurar W", "quadros 20");
        var del = Nums(Linha("Hud/KeyboardJoystick"), "del");
        var ate = Nums(Linha("Jogador Voce"), "pos");
        E("soltar W");
        float r = yaw * MathF.PI / 180f;
        Assert.Equal(MathF.Sin(r), del[0], 1);
        Assert.Equal(MathF.Cos(r), del[1], 1);
        Assert.Equal(MathF.Atan2(MathF.Sin(r), MathF.Cos(r)), MathF.Atan2(ate[0] - de[0], ate[1] - de[1]), 1);
        // O cursor fica preso; o Alt esquerdo solta.
        Assert.Contains("cursor=Locked", Linha("Hud"));
        E("tecla LeftAlt", "quadros 1");
        Assert.Contains("cursor=None", Linha("Hud"));
        Assert.Contains("texto=\"Mouse solto (LeftAlt prende de novo)\"", Linha("Hud/JalveTro_Aviso"));
        E("tecla LeftAlt", "quadros 1");
        Assert.Contains("cursor=Locked", Linha("Hud"));
    }

    [Fact]
    public void NoCelularODedoDaEsquerdaAndaEODaDireitaOlha()
    {
        E("celular");
        Ligada();
        Assert.Contains("(desligado)", Linha("Hud/VirtualJoystick"));
        float yaw0 = Nums(Linha("JalveTro_Camera"), "rot")[1];
        var de = Nums(Linha("Jogador Voce"), "pos");
        E("dedo 1 300 300", "dedo 1 300 450", "quadros 20");
        Assert.Contains("Hud/JalveTro_Analogico/bola  pos=", Linha("Hud/JalveTro_Analogico/bola"));
        E("dedo 2 1500 500", "dedo 2 1600 500");
        float yaw = Nums(Linha("JalveTro_Camera"), "rot")[1];
        var ate = Nums(Linha("Jogador Voce"), "pos");
        MesmoAngulo(yaw0 + 16f, yaw);
        Assert.True(Distancia(de, ate) > 0.5f);
        E("tirar 1", "tirar 2", "quadros 1");
        Assert.Equal(new[] { 0f, 0f }, Nums(Linha("Hud/VirtualJoystick"), "DeltaL"));
    }

    static void MesmoAngulo(float esperado, float real)
        => Assert.True(Math.Abs(((real - esperado) % 360f + 540f) % 360f - 180f) < 0.2f, $"{esperado} ≠ {real}");

    static float Distancia(float[] a, float[] b) => MathF.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]));

    [Fact]
    public void CorrerPularAgacharEDeslizarMudamVelocidadeCampoEAltura()
    {
        Ligada();
        E("quadros 300"); // o fôlego enche
        float olho = -5000f + 0.52f;
        E("segurar LeftShift", "segurar W", "quadros 30");
        Assert.Contains("Speed=3.75", Linha("Jogador Voce"));
        Assert.Contains("fov=83", Linha("JalveTro_Camera"));
        Assert.Contains("Hud/JalveTro_Folego/cheio", Linha("Hud/JalveTro_Folego/cheio"));
        // Agachar correndo desliza: a câmera desce e inclina; depois levanta sozinha.
        E("segurar LeftControl", "quadros 12");
        var c = Linha("JalveTro_Camera");
        Assert.True(Nums(c, "pos")[1] < olho - 0.1f, c);
        Assert.True(Nums(c, "rot")[2] > 1f, c);
        E("soltar LeftShift", "soltar W", "quadros 60");
        Assert.Equal(olho - 0.2f, Nums(Linha("JalveTro_Camera"), "pos")[1], 2); // agachado
        E("soltar LeftControl", "quadros 30", "tecla " + TeclaDoPulo, "quadros 16");
        Assert.Equal(olho + 0.42f, Nums(Linha("JalveTro_Camera"), "pos")[1], 1); // no alto do pulo
    }

    [Fact]
    public void MaosNaCorDoTrajeComGestosPelaTeclaEPelaRoda()
    {
        Ligada();
        Assert.Contains("cor=(198, 17, 17)", Linha("JalveTro_Maos/direita/direita_palma"));
        float descanso = Nums(Linha("JalveTro_Maos/direita"), "pos")[1];
        E("tecla Alpha1", "quadros 20");
        Assert.True(Nums(Linha("JalveTro_Maos/direita"), "pos")[1] > descanso + 0.1f); // tchau: a mão sobe
        var gesto = (float[])AppDomain.CurrentDomain.GetData("belreren.fp.gesto");
        Assert.Equal(1f, gesto[1]);
        E("quadros 120", "segurar X", "quadros 1", "mexer 8 0");
        Assert.Contains("cor=(0.30, 0.83, 0.46, 0.95)", Linha("Hud/JalveTro_RodaGestos/pad1")); // JOINHA escolhido
        E("soltar X", "quadros 1");
        Assert.Equal(2f, gesto[1]);
        Assert.StartsWith("-- quadro", Linha("Hud/JalveTro_RodaGestos"));
    }

    [Fact]
    public void SetasVaoAoLadoDoAlvoEOMarcadorSobreOAlvoDoUsar()
    {
        Ligada();
        float yaw0 = Nums(Linha("JalveTro_Camera"), "rot")[1];
        E($"mexer {(-yaw0 / 2.2f).ToString(CultureInfo.InvariantCulture)} 0", "andar 0 12 2.56", "quadros 3");
        // Olhando para o console da tarefa: a seta fica logo acima dele, no meio da tela.
        var seta = Nums(Linha("Jogador Voce/Tarefa Admin/Arrow"), "tela");
        Assert.InRange(seta[0], 950f, 970f);
        Assert.True(seta[1] > 540f, string.Join(" ", seta));
        Assert.Contains("alvo=Console Admin", Linha("Hud/UseButton"));
        var m = Nums(Linha("JalveTro_Marcador"), "pos");
        Assert.Equal(12f, m[0], 1);
        Assert.Equal(3f, m[2], 1);
        // De costas para ele, a seta vai para a borda da área segura (9% da altura).
        E("mexer 81.8 0");
        Assert.Equal(1080f - 97.2f, Nums(Linha("Jogador Voce/Tarefa Admin/Arrow"), "tela")[1], 0);
    }

    [Fact]
    public void AjustesDoArquivoValemNaTeclaNoCampoDeVisaoENoMedidorDeQuadros()
    {
        using var t = new Parte002VistaTestes("[Geral]\nTeclaLiga = F7\n[Tela]\nCampoDeVisao = 95\nMostrarFps = true\n");
        t.E("partida skeld 1", "quadros 30");
        if (!t.Linha("JalveTro_Camera").Contains("[Camera ligada")) t.E("tecla F7", "quadros 30");
        Assert.Contains("fov=95", t.Linha("JalveTro_Camera"));
        Assert.Matches("texto=\"FPS [0-9]+\"", t.Linha("Hud/JalveTro_Fps"));
        t.E("tecla F5", "quadros 2");
        Assert.Contains("[Camera ligada", t.Linha("JalveTro_Camera"));
        t.E("tecla F7", "quadros 2");
        Assert.Contains("texto=\"Primeira pessoa desligada (F7 liga)\"", t.Linha("Hud/JalveTro_Aviso"));
        Assert.StartsWith("-- quadro", t.Linha("Hud/JalveTro_Fps"));
    }

    // ── as regras ──

    [Fact]
    public void PitchParaEmSetentaGrausEOYawDaAVolta()
    {
        Ligada();
        E("mexer 0 50");
        Assert.Equal(290f, Nums(Linha("JalveTro_Camera"), "rot")[0], 1);
        E("mexer 0 -100");
        Assert.Equal(70f, Nums(Linha("JalveTro_Camera"), "rot")[0], 1);
        float yaw0 = Nums(Linha("JalveTro_Camera"), "rot")[1];
        E($"mexer {(-(yaw0 + 11f) / 2.2f).ToString(CultureInfo.InvariantCulture)} 0");
        var olhar = (float[])AppDomain.CurrentDomain.GetData("belreren.pp.olhar");
        Assert.InRange(olhar[0], 348.8f, 349.2f); // -11 dá a volta
        Assert.Equal(-70f, olhar[1], 1);
    }

    [Fact]
    public void OFolegoAcabaEmSeisSegundosDeCorridaEVoltaDescansando()
    {
        Ligada();
        E("quadros 300", "segurar LeftShift", "segurar W");
        int quadros = 0;
        while (Linha("Jogador Voce").Contains("Speed=3.75") || quadros == 0) { E("quadros 10"); quadros += 10; Assert.True(quadros < 600); }
        Assert.InRange(quadros, 340, 380);
        Assert.Contains("cor=(0.95, 0.30, 0.25", Linha("Hud/JalveTro_Folego/cheio")); // cansado
        // Cansado não corre até o fôlego voltar a 35%: 0,8 s parado e mais 1,4 s.
        E("soltar LeftShift", "soltar W", "quadros 60", "segurar LeftShift", "segurar W", "quadros 10");
        Assert.Contains("Speed=2.5", Linha("Jogador Voce"));
        E("soltar LeftShift", "soltar W", "quadros 140", "segurar LeftShift", "segurar W", "quadros 10");
        Assert.Contains("Speed=3.75", Linha("Jogador Voce"));
        E("soltar LeftShift", "soltar W");
    }

    [Fact]
    public void NaSalaQueForcaAPrimeiraPessoaATeclaRecusaECorrerNao()
    {
        var forcado = typeof(JalveTro.Plugin).Assembly.GetType("JalveTro.SalaBelrerenBr")!.GetField("ForcadoPeloTeste")!;
        forcado.SetValue(null, true);
        try
        {
            E("sala 3", "quadros 10", "partida skeld", "quadros 30");
            Assert.Contains("[Camera ligada", Linha("JalveTro_Camera"));
            E("tecla F5", "quadros 2");
            Assert.Contains("texto=\"A sala está em primeira pessoa (opção do dono da sala).\"", Linha("Hud/JalveTro_Aviso"));
            Assert.Contains("[Camera ligada", Linha("JalveTro_Camera"));
            E("segurar LeftShift", "segurar W", "quadros 20");
            Assert.Contains("texto=\"Correr: só no Freeplay ou na sala com a corrida ligada\"", Linha("Hud/JalveTro_Aviso"));
            Assert.Contains("Speed=2.5", Linha("Jogador Voce"));
        }
        finally { forcado.SetValue(null, false); }
    }
}
