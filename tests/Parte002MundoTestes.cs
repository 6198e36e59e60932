using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Testes;

/// <summary>002: o mundo 3D (mapa, céu, neblina, apagão, duto, câmeras, monitor da tarefa) pelo
/// carregador do anfitrião de exemplo, no jogo livre (a primeira pessoa começa ligada numa pasta nova).</summary>
[Collection("cena")]
public class Parte002MundoTestes
{
    static string Linha(StringWriter saida, string caminho)
        => saida.ToString().Split('\n').LastOrDefault(l => l.StartsWith(caminho + "  pos=")) ?? "";

    static string[] Linhas(StringWriter saida, string caminho, string desde)
    {
        var tudo = saida.ToString();
        return tudo[tudo.LastIndexOf(desde, StringComparison.Ordinal)..].Split('\n').Where(l => l.StartsWith(caminho) && l.Contains("  pos=")).ToArray();
    }

    static float Numero(string linha, string campo)
    {
        int i = linha.IndexOf(campo + "=", StringComparison.Ordinal) + campo.Length + 1;
        int f = i;
        while (f < linha.Length && (char.IsDigit(linha[f]) || linha[f] is '.' or '-')) f++;
        return float.Parse(linha[i..f], CultureInfo.InvariantCulture);
    }

    /// <summary>A posição do objeto da linha (x, y, z).</summary>
    static float[] Pos(string linha) => Tripla(linha, "pos=(");

    /// <summary>Para onde a câmera da linha olha (x, y, z).</summary>
    static float[] Olha(string linha) => Tripla(linha, "olha=(");

    static float[] Tripla(string linha, string campo)
    {
        var dentro = linha[(linha.IndexOf(campo, StringComparison.Ordinal) + campo.Length)..].Split(')')[0];
        return dentro.Split(", ").Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>Uma pasta nova (a primeira pessoa liga sozinha) e um jogo livre no mapa.</summary>
    static Anfitriao.Anfitriao Comecar(StringWriter saida, string partida = "partida skeld 3")
    {
        Sair();
        // O registro dos plug-ins entra na mesma saída, na ordem em que acontece.
        _ouvir = l => { lock (saida) saida.WriteLine(l); };
        BepInEx.Logging.ManualLogSource.Linha += _ouvir;
        var a = new Anfitriao.Anfitriao(saida);
        a.Carregar(Cena.PastaNova("mundo002-"));
        Rodar(a, "cena menu", partida, "quadros 30");
        return a;
    }

    /// <summary>O pulso de um carregamento anterior fica vivo (DontDestroyOnLoad): sai, senão roda duas vezes.</summary>
    static Action<string> _ouvir;

    static void Sair()
    {
        if (_ouvir != null) BepInEx.Logging.ManualLogSource.Linha -= _ouvir;
        _ouvir = null;
        Cena.TirarPulsos();
        // A vista é estática: um teste anterior que girou o olhar a deixa virada. Volta ao começo de um jogo novo.
        Tipo("PrimeiraPessoa").GetField("Yaw").SetValue(null, 0f);
        Tipo("PrimeiraPessoa").GetField("Pitch").SetValue(null, 0f);
    }

    static void Rodar(Anfitriao.Anfitriao a, params string[] linhas) => Cena.Rodar(a, linhas, eco: true);

    static Type Tipo(string nome) => Type.GetType("JalveTro." + nome + ", JalveTro", true);

    // ------------------------------------------------------------------ os trabalhos

    [Fact]
    public void OMundoDeCadaMapaSaiDasFotosEEMontadoDeNovoQuandoOMapaMuda()
    {
        var saida = new StringWriter();
        var a = Comecar(saida);
        try
        {
            Rodar(a, "dados belreren.fp.mundo", "mostrar JalveTro_Mundo");
            Assert.Contains("[fp] mundo 3D de skeldShip(Clone): fotos (6 ladrilhos), 24 paredes, altura 1.32, 3 dutos, 3 portas", saida.ToString());
            Assert.Contains("JalveTro_Mundo/teto  pos=", saida.ToString());
            // O contrato do mundo: ligada, base -5000, camada 20, parede 1,32, a versão do mundo, fora do duto.
            var contrato = new System.Text.RegularExpressions.Regex(@"belreren\.fp\.mundo = 1 -5000 20 [0-9.]+ 1\.32 0\.82 ([0-9]+) 0");
            int versao = int.Parse(contrato.Match(saida.ToString()).Groups[1].Value);
            // A porta fechada sobe do chão até a altura da parede.
            Rodar(a, "porta 0 fechar", "quadros 30", "mostrar JalveTro_Mundo/porta");
            Assert.StartsWith("JalveTro_Mundo/porta 0  pos=(6.00, -5000.00, 0.00)", Linha(saida, "JalveTro_Mundo/porta 0"));
            Rodar(a, "partida polus 2", "quadros 40", "dados belreren.fp.mundo", "mostrar JalveTro_Mundo");
            Assert.Contains("[fp] mundo 3D de polusShip(Clone): fotos", saida.ToString());
            Assert.Equal(versao + 1, int.Parse(contrato.Matches(saida.ToString()).Last().Groups[1].Value));
            // Um mundo só: o do Skeld saiu com o mapa.
            Assert.Single(Linhas(saida, "JalveTro_Mundo  pos=", "mostrar JalveTro_Mundo"));
        }
        finally { Sair(); }
    }

    /// <summary>
    /// No saguão online a primeira pessoa só liga pela opção da sala do BELREREN BR (o 003 a lê do
    /// servidor); aqui, pela chave de diagnóstico que o próprio 002 tem pra isso.
    /// </summary>
    [Fact]
    public void NoSaguaoOMundoGanhaODeckEOMapaDaPartidaEntraNoLugarDele()
    {
        var forcado = Tipo("SalaBelrerenBr").GetField("ForcadoPeloTeste");
        var saida = new StringWriter();
        var a = Comecar(saida, "sala 3");
        try
        {
            forcado.SetValue(null, true);
            Rodar(a, "quadros 30", "mostrar JalveTro_Mundo/JalveTro_Saguao");
            Assert.Contains("[fp] mundo 3D de Lobby(Clone)", saida.ToString());
            Assert.Contains("JalveTro_Mundo/JalveTro_Saguao/saguao  pos=", saida.ToString());
            // Fora do quadro do deck é o menu do saguão, em 2D.
            Rodar(a, "andar 0 5 0", "quadros 2");
            Assert.Contains("[fp] primeira pessoa pausada: menu do saguão (2D)", saida.ToString());
            Rodar(a, "partida skeld", "quadros 40", "mostrar JalveTro_Mundo");
            Assert.Contains("[fp] mundo 3D de skeldShip(Clone)", saida.ToString());
            Assert.Empty(Linhas(saida, "JalveTro_Mundo/JalveTro_Saguao", "partida skeld"));
        }
        finally { forcado.SetValue(null, false); Sair(); }
    }

    [Fact]
    public void ATampaDoDutoAbreComAAnimacaoDeleEFechaDepois()
    {
        var saida = new StringWriter();
        var a = Comecar(saida);
        try
        {
            Rodar(a, "papel 0 Impostor", "duto 0", "quadros 12", "mostrar JalveTro_Duto/lado/dobradica/tampa");
            var abertas = Linhas(saida, "JalveTro_Mundo/JalveTro_Duto/lado/dobradica/tampa", "quadros 12");
            Assert.Equal(3, abertas.Length);
            Assert.Contains("giro=", abertas[0]);
            Assert.DoesNotContain("giro=", abertas[1]);
            Rodar(a, "quadros 60", "mostrar JalveTro_Duto/lado/dobradica/tampa");
            Assert.All(Linhas(saida, "JalveTro_Mundo/JalveTro_Duto/lado/dobradica/tampa", "quadros 60"), l => Assert.DoesNotContain("giro=", l));
        }
        finally { Sair(); }
    }

    [Fact]
    public void OCeuPublicadoAparecEESomeSemEle()
    {
        var saida = new StringWriter();
        var a = Comecar(saida);
        try
        {
            Rodar(a, "ceu 1 14 40 0 0.5 -1 0 0", "quadros 10", "mostrar JalveTro_Ceu");
            Assert.Contains("JalveTro_Ceu/cupula  pos=", saida.ToString());
            // O sol a 40° de altura, do lado oposto ao azimute (x 0,5; y -1).
            Assert.Contains("JalveTro_Ceu/astro  pos=(-19.24, -4959.63, 42.12)", saida.ToString());
            Rodar(a, "ceu", "quadros 5", "mostrar JalveTro_Ceu");
            Assert.Empty(Linhas(saida, "JalveTro_Ceu", "> ceu\n"));
        }
        finally { Sair(); }
    }

    [Fact]
    public void ANeblinaFicaNoRaioDaLuzDoJogador()
    {
        var saida = new StringWriter();
        var a = Comecar(saida);
        try
        {
            Rodar(a, "luz 3", "quadros 5", "mostrar JalveTro_Neblina");
            // Sete cascas (qualidade Alta), de 1,1 a 0,8 do alcance do olho: √(3² + 0,52²).
            var cascas = Linhas(saida, "JalveTro_Neblina/JalveTro_Casca", "luz 3");
            Assert.Equal(7, cascas.Length);
            float alcance = MathF.Sqrt(9f + 0.2704f);
            Assert.Equal(alcance * 1.1f, Numero(cascas[0], "escala"), 2);
            Assert.Equal(alcance * 0.8f, Numero(cascas[6], "escala"), 2);
        }
        finally { Sair(); }
    }

    [Fact]
    public void ComAsLuzesSabotadasOApagaoMontaTorresECaixaEEscureceATela()
    {
        var saida = new StringWriter();
        var a = Comecar(saida);
        try
        {
            Rodar(a, "sabotar Electrical", "quadros 30", "mostrar JalveTro_Apagao");
            Assert.Contains("[apagao] LIGADO", saida.ToString());
            Assert.Contains("JalveTro_Apagao/JalveTro_Torre_eletrica  pos=", saida.ToString());
            Assert.Contains("JalveTro_Apagao/JalveTro_Torre_medbay  pos=", saida.ToString());
            Assert.Contains("JalveTro_Apagao/JalveTro_CaixaDeBateria  pos=", saida.ToString());
            Assert.Contains("JalveTro_Maos/direita/JalveTro_Lanterna", saida.ToString());
            // A folha do furo na frente da câmera, quase opaca fora do facho.
            Assert.True(Numero(Linha(saida, "JalveTro_Camera/JalveTro_Apagao_folhaFuro").Replace("cor=(1, 1, 1, ", "alfa="), "alfa") > 0.5f);
            Rodar(a, "consertar Electrical", "quadros 5", "mostrar JalveTro_Apagao");
            Assert.Contains("[apagao] desligado (tudo destruido)", saida.ToString());
            Assert.Empty(Linhas(saida, "JalveTro_Apagao", "consertar Electrical"));
        }
        finally { Sair(); }
    }

    [Fact]
    public void NoDutoAVistaSaiPraForaComSetasEATeclaLevaAoDutoVizinho()
    {
        var saida = new StringWriter();
        var a = Comecar(saida);
        try
        {
            Rodar(a, "papel 0 Impostor", "duto 0", "quadros 40", "mostrar JalveTro_DutoTela", "mostrar JalveTro_TampaDaSombra", "mostrar JalveTro_Mundo/teto");
            // Na vista de fora o teto some.
            Assert.Empty(Linhas(saida, "JalveTro_Mundo/teto", "duto 0"));
            var textos = Linhas(saida, "JalveTro_Camera/JalveTro_DutoTela/texto", "duto 0").Select(l => l[(l.IndexOf("texto=\"") + 7)..].Split('"')[0]).ToArray();
            Assert.Equal(new[] { "DENTRO DO DUTO - CAFETERIA", "[D]", "MedBay", "[W]", "Admin" }, textos);
            Assert.Contains("JalveTro_TampaDaSombra  pos=(-3.00, ", saida.ToString());
            // A câmera saiu do olho pra cima do duto, olhando pra baixo.
            Assert.True(Pos(Linha(saida, "JalveTro_Camera/JalveTro_DutoTela"))[1] > -4999f);
            // O clique na seta da MedBay (à direita do centro da tela) leva pro duto de lá.
            Rodar(a, "mouse 1176 540", "quadros 2", "clique 0", "quadros 30", "mostrar Jogador Voce");
            Assert.Contains("[fp] duto: 0 -> 1 [D] (foi)", saida.ToString());
            Assert.StartsWith("Jogador Voce  pos=(39.00, -2.00,", Linha(saida, "Jogador Voce"));
        }
        finally { Sair(); }
    }

    [Fact]
    public void AsCamerasDeSegurancaAcendemEATelaMostraOMundo3DEQuemElasVeem()
    {
        var saida = new StringWriter();
        var a = Comecar(saida);
        try
        {
            // Longe do jogador, na frente da câmera 0 (na parede de cima da Cafeteria).
            Rodar(a, "andar 2 0 0", "andar 0 24 -3", "quadros 10", "mostrar JalveTro_Bonecos/JalveTro_Trip2");
            Assert.Equal("", Linha(saida, "JalveTro_Bonecos/JalveTro_Trip2"));
            Rodar(a, "cameras", "quadros 10", "mostrar SurveillanceMinigame/Janela", "mostrar JalveTro_Cameras/camera/luz", "mostrar JalveTro_Bonecos/JalveTro_Trip2");
            Assert.Contains("Hud/SurveillanceMinigame/Janela 0  pos=(-1.20, 0.90, -40.10)  [MeshFilter, MeshRenderer textura=JalveTro_TelaCamera0]", saida.ToString());
            Assert.Contains("Hud/SurveillanceMinigame/Janela 1  pos=(1.20, 0.90, -40.10)  [MeshFilter, MeshRenderer textura=JalveTro_TelaCamera1]", saida.ToString());
            Assert.All(Linhas(saida, "JalveTro_Cameras/camera/luz", "> cameras"), l => Assert.Contains("vértices=(255, 31, 26)", l));
            Assert.StartsWith("JalveTro_Bonecos/JalveTro_Trip2  pos=(0.00, -5000.00,", Linha(saida, "JalveTro_Bonecos/JalveTro_Trip2"));
            Rodar(a, "fechar", "quadros 40", "mostrar JalveTro_Cameras/camera/luz", "mostrar JalveTro_Bonecos/JalveTro_Trip2");
            var depois = Linhas(saida, "JalveTro_Cameras/camera/luz", "> fechar");
            Assert.Equal(2, depois.Length);
            Assert.All(depois, l => Assert.Contains("vértices=(64, 13, 13)", l));
            Assert.Empty(Linhas(saida, "JalveTro_Bonecos/JalveTro_Trip2", "> fechar"));
        }
        finally { Sair(); }
    }

    [Fact]
    public void ATarefaAbertaGanhaOMonitor3DEAVistaViraProConsole()
    {
        var saida = new StringWriter();
        var a = Comecar(saida);
        try
        {
            // Abre a tarefa da Admin e dá um passo pro lado: o console fica à direita e à frente.
            Rodar(a, "tarefa Admin", "andar 0 9 0.4", "quadros 30", "mostrar JalveTro_Monitor/grupo/fundo", "mostrar JalveTro_Camera");
            Assert.Contains("JalveTro_Monitor/grupo/fundo  pos=", saida.ToString());
            var olha = Olha(Linha(saida, "JalveTro_Camera"));
            // Do olho em (9, 0,04) ao console em (12, 3): 45° à direita, quase na horizontal.
            Assert.True(olha[0] > 0.6f && olha[2] > 0.6f, string.Join(" ", olha));
            Assert.Equal(olha[0], olha[2], 1);
            Rodar(a, "fechar", "quadros 30", "mostrar JalveTro_Monitor");
            Assert.Empty(Linhas(saida, "JalveTro_Monitor", "> fechar"));
        }
        finally { Sair(); }
    }

    // ------------------------------------------------------------------ as regras

    static float Carga() => (float)Tipo("Apagao").GetField("Carga").GetValue(null);

    [Fact]
    public void ALanternaGastaNoEscuroSoLigadaEABateriaDaCaixaAcendeATorreQueRecarrega()
    {
        var saida = new StringWriter();
        var a = Comecar(saida, "partida skeld 1");
        try
        {
            // Na Cafeteria não há torre: escuro. A lanterna ligada dura 60 s.
            Rodar(a, "sabotar Electrical", "quadros 120");
            Assert.Equal(1f - 120f / 3600f, Carga(), 2);
            // Desligada (F), não gasta.
            float antes = Carga();
            Rodar(a, "tecla F", "quadros 120");
            Assert.Equal(antes, Carga(), 4);
            Rodar(a, "tecla F");
            // Longe de tudo, E não pega nada; na caixa, pega a bateria; na torre da Elétrica, liga a torre.
            Rodar(a, "tecla E", "quadros 2", "andar 0 -7.6 -15.26", "quadros 10", "tecla E", "quadros 2",
                  "andar 0 -7 -11.5", "quadros 10", "tecla E", "quadros 200");
            Assert.Contains("[apagao] torre eletrica LIGADA", saida.ToString());
            // Na sala da torre acesa a luz volta e a lanterna recarrega em 8 s, mesmo ligada.
            Rodar(a, "andar 0 24 0", "quadros 10");
            antes = Carga();
            Rodar(a, "quadros 12");
            Assert.True(antes < 0.95f);
            Assert.Equal(antes + 12f / 480f, Carga(), 3);
            Rodar(a, "consertar Electrical", "quadros 2");
        }
        finally { Sair(); }
    }

    [Fact]
    public void CadaSetaDoDutoGanhaATeclaDoLadoPraOndeApontaUmaTeclaPorSaida()
    {
        var saida = new StringWriter();
        var a = Comecar(saida);
        try
        {
            // Do duto 0 (Cafeteria) as duas saídas ficam à direita: a MedBay, bem na direção, leva o D;
            // a Admin, à direita e um pouco acima, fica com o W (o D já foi).
            Rodar(a, "papel 0 Impostor", "duto 0", "quadros 40", "tecla W", "quadros 30", "mostrar Jogador Voce");
            Assert.Contains("[fp] duto: 0 -> 2 [W] (foi)", saida.ToString());
            Assert.StartsWith("Jogador Voce  pos=(12.00, 2.00,", Linha(saida, "Jogador Voce"));
            // Da Admin: a Cafeteria à esquerda (A), a MedBay à direita (D); o S não é de ninguém.
            Rodar(a, "quadros 30", "tecla S", "quadros 30", "mostrar Jogador Voce");
            Assert.StartsWith("Jogador Voce  pos=(12.00, 2.00,", Linha(saida, "Jogador Voce"));
            Rodar(a, "tecla A", "quadros 30", "mostrar Jogador Voce");
            Assert.Contains("[fp] duto: 2 -> 0 [A] (foi)", saida.ToString());
            Assert.StartsWith("Jogador Voce  pos=(-3.00, -2.00,", Linha(saida, "Jogador Voce"));
        }
        finally { Sair(); }
    }

    const BindingFlags Tudo = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>Um modelo sem arquivo, montado das listas de triângulos que a leitura do FP3D enche.</summary>
    static object Modelo(float[] olho, float[] chao, UnityEngine.Rect limites)
    {
        var t = Tipo("Modelo3D");
        var m = Activator.CreateInstance(t, true);
        ((List<float>)t.GetField("_tris", Tudo).GetValue(null)).AddRange(olho);
        ((List<float>)t.GetField("_trisChao", Tudo).GetValue(null)).AddRange(chao);
        t.GetField("Limites").SetValue(m, limites);
        t.GetMethod("MontarGrade", Tudo).Invoke(m, null);
        ((List<float>)t.GetField("_tris", Tudo).GetValue(null)).Clear();
        return m;
    }

    static bool Chamar(object m, string metodo, params object[] args) => (bool)m.GetType().GetMethod(metodo).Invoke(m, args);

    [Fact]
    public void AGradeDoOlhoMarcaSoOQueCruzaAFaixaDoOlhoEOChaoSoValeComArea()
    {
        var saida = new StringWriter();
        Comecar(saida);
        try
        {
            // Triângulos (x, altura, z): uma parede em x = 0 (do chão a 1,3), uma viga acima do olho em
            // x = 1 (1,0 a 1,3) e um degrau baixo em x = -1 (0 a 0,2). Chão (x, z): o quadrado -2..2.
            var olho = new float[]
            {
                0, 0, -1, 0, 1.3f, -1, 0, 1.3f, 1, 0, 0, -1, 0, 1.3f, 1, 0, 0, 1,
                1, 1.0f, -1, 1, 1.3f, -1, 1, 1.3f, 1,
                -1, 0, -1, -1, 0.2f, -1, -1, 0.2f, 1,
            };
            var chao = new float[] { -2, -2, 2, -2, 2, 2, -2, -2, 2, 2, -2, 2 };
            var m = Modelo(olho, chao, UnityEngine.Rect.MinMaxRect(-2, -2, 2, 2));
            Assert.True(Chamar(m, "Ocupado", 0.01f, 0f));
            Assert.False(Chamar(m, "Ocupado", 0.01f, 1.5f));
            Assert.False(Chamar(m, "Ocupado", 1.01f, 0f));
            Assert.False(Chamar(m, "Ocupado", -0.99f, 0f));
            // Livre: nenhuma célula cheia no quadrado de lado 2r.
            Assert.False(Chamar(m, "Livre", 0.1f, 0f, 0.1f));
            Assert.True(Chamar(m, "Livre", 0.3f, 0f, 0.1f));
            // Chão: dentro do quadrado sim; na borda da grade (fora do quadrado) não; fora da grade não.
            Assert.True(Chamar(m, "TemChao", 1.5f, 1.5f));
            Assert.False(Chamar(m, "TemChao", 2.3f, 0f));
            Assert.False(Chamar(m, "TemChao", 9f, 0f));
            // Um chão de menos de 500 células não presta: tudo conta como chão.
            var pequeno = Modelo(new float[0], new float[] { 0, 0, 1, 0, 1, 1, 0, 0, 1, 1, 0, 1 }, UnityEngine.Rect.MinMaxRect(-2, -2, 2, 2));
            Assert.True(Chamar(pequeno, "TemChao", 9f, 0f));
            Assert.True(Chamar(pequeno, "Livre", 0f, 0f, 1f));
        }
        finally { Sair(); }
    }

    [Fact]
    public void ORecorteLigaSoOsPedacosAoAlcanceDoJogadorOuDeUmPontoExtra()
    {
        var saida = new StringWriter();
        var a = Comecar(saida);
        var t = Tipo("Modelo3D");
        var extras = (List<UnityEngine.Vector2>)t.GetField("PontosExtras").GetValue(null);
        try
        {
            var m = Modelo(new float[0], new float[0], UnityEngine.Rect.MinMaxRect(-2, -2, 2, 2));
            var pedacos = (IList)t.GetField("_pedacos", Tudo).GetValue(m);
            var gos = new List<UnityEngine.GameObject>();
            // (distância do pedaço ao jogador em x, miúdo): o alcance é o raio (3) + 12, e 8 pros miúdos.
            foreach (var (x, miudo) in new[] { (14f, false), (16f, false), (7.5f, true), (9f, true) })
            {
                var go = new UnityEngine.GameObject("pedaço " + x);
                gos.Add(go);
                pedacos.Add((go, UnityEngine.Rect.MinMaxRect(x, -1, x + 1, 1), miudo));
            }
            void Recortar(float x) => t.GetMethod("Recortar", new[] { typeof(UnityEngine.Vector2), typeof(float) }).Invoke(m, new object[] { new UnityEngine.Vector2(x, 0), 3f });
            Recortar(0f);
            Assert.Equal(new[] { true, false, true, false }, gos.Select(g => g.activeSelf));
            Assert.Equal(2, (int)t.GetField("Desenhando").GetValue(m));
            // Antes de 0,2 s não recorta de novo, mesmo com o jogador longe.
            Recortar(-30f);
            Assert.Equal(new[] { true, false, true, false }, gos.Select(g => g.activeSelf));
            // Um ponto extra (a vista de uma câmera de segurança) recorta na hora: alcance 7, e 4 pros miúdos.
            extras.Add(new UnityEngine.Vector2(22.5f, 0f));
            Recortar(-30f);
            Assert.Equal(new[] { false, true, false, false }, gos.Select(g => g.activeSelf));
            extras.Clear();
            Rodar(a, "quadros 13");
            Recortar(0f);
            Assert.Equal(new[] { true, false, true, false }, gos.Select(g => g.activeSelf));
            foreach (var g in gos) UnityEngine.Object.DestroyImmediate(g);
        }
        finally { extras.Clear(); Sair(); }
    }
}
