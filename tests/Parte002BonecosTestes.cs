using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JalveTro;
using UnityEngine;
using Xunit;

namespace Testes;

/// <summary>002: os outros jogadores, pets, efeitos, peças e contornos em 3D, pelo anfitrião de exemplo.</summary>
[Collection("cena")]
public class Parte002BonecosTestes : IDisposable
{
    static readonly string[] Chaves = { "belreren.poses", "belreren.voz.estado", "belreren.pecas3d", "belreren.tremor", "belreren.bonecos3d" };

    readonly StringWriter _saida = new();
    readonly List<string> _log = new();
    readonly Action<string> _ouvir;
    readonly int _erros = Motor.Laco.Erros;

    public Parte002BonecosTestes()
    {
        _ouvir = l => _log.Add(l);
        BepInEx.Logging.ManualLogSource.Linha += _ouvir;
    }

    public void Dispose()
    {
        BepInEx.Logging.ManualLogSource.Linha -= _ouvir;
        foreach (var k in Chaves) AppDomain.CurrentDomain.SetData(k, null);
        Cena.TirarPulsos();
    }

    /// <summary>Carrega os plug-ins numa pasta nova (com um .cfg do 002, se dado) e roda o roteiro.</summary>
    Anfitriao.Anfitriao Rodar(string cfg, params string[] linhas)
    {
        var a = Cena.Carregar(_saida, Cena.PastaNova("parte002b-", Plugin.Id + ".cfg", cfg));
        foreach (var l in linhas) Assert.True(a.Executar(l), l + "\n" + _saida);
        return a;
    }

    string Saida => _saida.ToString();

    /// <summary>A última linha do mostrar para esse caminho exato.</summary>
    string Linha(string caminho) => Saida.Split('\n').LastOrDefault(l => l.StartsWith(caminho + "  pos=")) ?? "";

    static float Altura(string linha)
        => float.Parse(linha.Split("pos=(")[1].Split(',')[1], CultureInfo.InvariantCulture);

    void SemErros()
    {
        Assert.Equal(_erros, Motor.Laco.Erros);
        Assert.DoesNotContain(_log, l => l.Contains("[fp]") && (l.Contains("Exception") || l.Contains("roupa modelada:")));
    }

    const string Trip = "JalveTro_Bonecos/JalveTro_Trip";

    [Fact]
    public void TripulantesEm3DVestidosComPoseVozMorteEMetamorfose()
    {
        Rodar(null, "partida skeld 4",
            "roupa 1 hat_Balde skin_Macacao - -", "roupa 2 hat_Coroa skin_Jaleco - -",
            "andar 1 3 1", "andar 2 4 -1", "andar 3 1 -1.5",
            "poses 2:agachar:0", "voz 1 1",
            "quadros 125", "mostrar JalveTro_Bonecos", "caminhar 1 5 1 2", "quadros 5",
            "matar 1 2", "metamorfo 3 1", "quadros 15", "mostrar JalveTro_");
        // A roupa de cada um pelos moldes: macacão com calça e mochila; jaleco pelo atlas, sem calça.
        Assert.Contains("JalveTro_RoupaModelada", Linha(Trip + "1/quadril/corpo/roupa"));
        Assert.Contains("MeshFilter", Linha(Trip + "1/quadril/coxaE/calca"));
        Assert.Contains("MeshFilter", Linha(Trip + "1/quadril/corpo/mochila"));
        Assert.Contains("JalveTro_RoupaTextura", Linha(Trip + "2/quadril/corpo/roupa"));
        Assert.Contains("JalveTro_ChapeuTextura", Linha(Trip + "2/quadril/corpo/chapeu"));
        Assert.DoesNotContain(Trip + "2/quadril/coxaE/calca  pos", Saida);
        // Agachado, o quadril do 2 fica mais baixo que o do 1 (parado, no mesmo chão).
        var antes = Saida.Split("-- quadro ")[1].Split('\n');
        string Quadril(int id) => antes.Last(l => l.StartsWith(Trip + id + "/quadril  pos="));
        Assert.True(Altura(Quadril(2)) < Altura(Quadril(1)) - 0.05f, Quadril(2) + " / " + Quadril(1));
        // Parado, o joelho fica embaixo da coxa; andando, a perna balança.
        static float X(string linha) => float.Parse(linha.Split("pos=(")[1].Split(',')[0], CultureInfo.InvariantCulture);
        string Perna(IEnumerable<string> ls, string p) => ls.Last(l => l.StartsWith(Trip + "1/quadril/" + p + "  pos="));
        Assert.Equal(X(Perna(antes, "coxaE")), X(Perna(antes, "coxaE/joelhoE")));
        var depois = Saida.Split('\n');
        Assert.True(Math.Abs(X(Perna(depois, "coxaE")) - X(Perna(depois, "coxaE/joelhoE"))) > 0.01f, Perna(depois, "coxaE/joelhoE"));
        // O cartão do 1 tem o nome e o ícone de voz; o 3 não publicou voz.
        Assert.Contains("texto=\"Jogador1\"", Linha("JalveTro_Bonecos/JalveTro_Jogador1/nome"));
        Assert.Contains("sprite=", Linha("JalveTro_Bonecos/JalveTro_Jogador1/voz"));
        Assert.Equal("", Linha("JalveTro_Bonecos/JalveTro_Jogador3/voz"));
        // O 2 morreu: o corpo 3D no chão, a parte de cima voando (a cena de morte), e ele fantasma.
        Assert.Contains("MeshFilter", Linha("JalveTro_Bonecos/JalveTro_Morto/quadril/corpo"));
        Assert.Contains("MeshFilter", Linha("JalveTro_Bonecos/JalveTro_MortoCima"));
        Assert.Contains("JalveTro_TripFantasma", Linha(Trip + "2/quadril/corpo"));
        // O 3 virou o 1: o casulo fecha sobre ele, a fumaça sai e ele já veste a roupa do 1.
        Assert.Contains("MeshFilter", Linha("JalveTro_Bonecos/casulo/ovo"));
        Assert.Contains("JalveTro_Fumaca/puf  pos=", Saida);
        Assert.Contains("MeshFilter", Linha(Trip + "3/quadril/corpo/mochila"));
        SemErros();
    }

    [Fact]
    public void NoDutoOTripulanteAfundaSomeEVolta()
    {
        Rodar(null, "partida skeld 2", "andar 1 3 0", "quadros 60", "mostrar " + Trip + "1/quadril/corpo",
            "animar-duto 1 entra", "quadros 40", "mostrar " + Trip + "1/quadril/corpo",
            "quadros 20", "mostrar " + Trip + "1", "animar-duto 1 sai", "quadros 10", "mostrar " + Trip + "1/quadril/corpo");
        var blocos = Saida.Split("-- quadro ");
        string Corpo(int i) => blocos[i].Split('\n').FirstOrDefault(l => l.StartsWith(Trip + "1/quadril/corpo  pos=")) ?? "";
        // Entrando: abaixo de onde estava de pé; lá dentro, some; saindo, volta a aparecer.
        Assert.True(Altura(Corpo(2)) < Altura(Corpo(1)) - 0.3f, Corpo(2) + " / " + Corpo(1));
        Assert.DoesNotContain(Trip + "1  pos=", blocos[3]);
        Assert.NotEqual("", Corpo(4));
        SemErros();
    }

    [Fact]
    public void PetEVisorEm3D()
    {
        Rodar(null, "partida skeld 2", "roupa 1 - - visor_Oculos pet_Cachorro", "andar 1 3 0", "quadros 60", "mostrar JalveTro_Bonecos");
        Assert.Contains("MeshFilter", Linha("JalveTro_Bonecos/JalveTro_Pet3D"));
        Assert.Contains("sprite=0.4x0.3", Linha(Trip + "1/quadril/corpo/visor"));
        // O pet 3D toma o lugar do cartão 2D do pet.
        Assert.DoesNotContain("sprite=", Linha("JalveTro_Bonecos/JalveTro_Pet/p"));
        SemErros();
    }

    [Fact]
    public void EfeitosDePapelNoMundo()
    {
        Rodar(null, "partida skeld 4", "andar 1 3 0", "andar 2 4 0", "andar 3 2 1", "quadros 60",
            "efeito 1 ProtectLoop", "escanear 2 sim", "metamorfo 3 1", "quadros 20", "mostrar JalveTro_Fumaca",
            "quadros 20", "mostrar JalveTro_");
        Assert.Contains("JalveTro_EscudoVidro", Linha("JalveTro_EfeitosExtras/escudo3d"));
        Assert.Contains("JalveTro_ScanLuz", Linha("JalveTro_EfeitosExtras/scan3d/disco"));
        Assert.Contains("JalveTro_Gosma", Linha("JalveTro_EfeitosExtras/rastro3d"));
        Assert.Contains("JalveTro_Puf", Linha("JalveTro_Fumaca/puf"));
        SemErros();
    }

    [Fact]
    public void SemTripulantes3DOsCartoes2DCopiamOJogadorEOEfeito()
    {
        Rodar("[Tela]\nTripulantesEm3D = false\n", "partida skeld 2", "roupa 1 hat_Balde - - -", "andar 1 3 0",
            "quadros 60", "efeito 1 Vanish", "quadros 10", "mostrar JalveTro_");
        Assert.DoesNotContain(Trip + "1  pos=", Saida);
        // O cartão copia as partes desenhadas do jogador (corpo e chapéu) e o nome.
        var partes = Saida.Split('\n').Where(l => l.StartsWith("JalveTro_Bonecos/JalveTro_Jogador1/p  pos=") && l.Contains("sprite=")).ToList();
        Assert.True(partes.Count >= 2, string.Join("\n", partes));
        Assert.Contains("texto=\"Jogador1\"", Linha("JalveTro_Bonecos/JalveTro_Jogador1/nome"));
        // O efeito do jogo, copiado de pé no mundo 3D.
        Assert.Contains("sprite=0.9x1.1", Linha("JalveTro_Efeitos/JalveTro_Efeito"));
        SemErros();
    }

    [Fact]
    public void PecasDeOutroAddOnETremorDaCamera()
    {
        Rodar(null, "partida skeld 1", "quadros 60", "mostrar JalveTro_Camera",
            "peca chao 2.5 0 deitada", "peca pe 3 0.5", "peca longe 30 0", "boneco b1 2 0.8 girar", "tremor 0.1 -0.05",
            "quadros 3", "mostrar JalveTro_");
        Assert.Contains("sprite=0.5x0.5", Linha("JalveTro_PecasDaRoleta/JalveTro_Peca_chao"));
        // Deitada no chão; em pé, a base no chão e o centro acima; fora da luz, apagada.
        Assert.True(Altura(Linha("JalveTro_PecasDaRoleta/JalveTro_Peca_chao")) < -4999.95f);
        Assert.True(Altura(Linha("JalveTro_PecasDaRoleta/JalveTro_Peca_pe")) > -4999.9f);
        string longe = Linha("JalveTro_PecasDaRoleta/JalveTro_Peca_longe");
        Assert.NotEqual("", longe);
        Assert.True(!longe.Contains("sprite=") || longe.Contains("(desligado)"), longe);
        Assert.Contains("MeshFilter", Linha("JalveTro_Bonecos/JalveTro_Roleta_b1/quadril/corpo"));
        // O tremor gira a câmera (até 4°): -0,1 × meio campo de visão no giro.
        string antes = Saida.Split('\n').First(l => l.StartsWith("JalveTro_Camera  pos="));
        Assert.NotEqual(antes.Split("rot=")[1], Linha("JalveTro_Camera").Split("rot=")[1]);
        SemErros();
    }

    [Fact]
    public void ContornoNosConsolesPendentesENoDutoAceso()
    {
        // O jogo livre leva o papel da partida anterior: aqui o local é tripulante (o impostor só contorna sabotagens).
        Rodar(null, "partida skeld 1", "papel 0 Crewmate", "dar-tarefa 0 Admin", "dar-tarefa 0 MedBay", "dar-tarefa 0 Electrical feita",
            "quadros 30", "contorno-duto 0 sim", "quadros 150", "mostrar Contorno_");
        Assert.Contains(_log, l => l.Contains("[fp] contorno: consoles=2 refiz 2 ladrilho(s)"));
        Assert.Contains("JalveTro_ContornoAnel", Linha("JalveTro_Mundo/JalveTro_Duto/Contorno_duto 0/anel"));
        SemErros();
    }

    // ------------------------------------------------------------ as regras por baixo

    static bool Pose(byte id, out string pose, out float t)
    {
        Motor.Laco.Quadro();   // as poses são relidas uma vez por quadro
        return PosesDaRoleta.De(id, out pose, out t);
    }

    [Fact]
    public void LinhasDePoseIdPosePeso()
    {
        AppDomain.CurrentDomain.SetData(PosesDaRoleta.Chave, new[] { "7:Sentado:0.8", "8:dancar", "9:girar:x", "300:pular:1", "a:pular", "5", "", "8: Girar :2.5" });
        Assert.True(Pose(7, out var p, out var t)); Assert.Equal(("sentado", 0.8f), (p, t));
        // A linha seguinte do mesmo dono vale; sem peso (ou peso ruim), 0.
        Assert.True(Pose(8, out p, out t)); Assert.Equal(("girar", 2.5f), (p, t));
        Assert.True(Pose(9, out p, out t)); Assert.Equal(("girar", 0f), (p, t));
        Assert.False(Pose(5, out _, out _));
        Assert.Equal(3, PosesDaRoleta.Quantas);
        AppDomain.CurrentDomain.SetData(PosesDaRoleta.Chave, "7:sentado:1");
        Assert.False(Pose(7, out _, out _));
    }

    [Fact]
    public void MoldesDeRoupaPorIdECor()
    {
        Rodar(null);
        var macacao = MoldesDeRoupa.Pele("skin_Macacao", 3);
        Assert.Equal(28, macacao.Length);
        Assert.All(macacao, l => Assert.True(l.Tem));
        Assert.Equal(new Color(96 / 255f, 120 / 255f, 60 / 255f, 1f), macacao[0].Frente);
        // Por cor: a cor que não tem lista usa a "0"; as linhas vazias ficam no lugar, sem nada.
        var jaleco = MoldesDeRoupa.Pele("skin_Jaleco", 5);
        Assert.False(jaleco[0].Tem);
        Assert.True(jaleco[9].Tem);
        Assert.Null(MoldesDeRoupa.Pele("skin_Nenhuma", 0));
        Assert.Null(MoldesDeRoupa.Pele("", 0));
        Assert.Equal(3, MoldesDeRoupa.Chapeu("hat_Balde", 0, out float y0).Length);
        Assert.Equal(0.76f, y0);
        Assert.Equal(3, MoldesDeRoupa.AneisChapeu("hat_Balde").Length);
        Assert.Null(MoldesDeRoupa.AneisChapeu("hat_Coroa"));
        Assert.True(MoldesDeRoupa.Atlas("chapeus", "hat_Coroa", out var r));
        Assert.Equal(new Vector4(0, 0, 1, 1), r);
        Assert.False(MoldesDeRoupa.Atlas("chapeus", "hat_Balde", out _));
        Assert.True(MoldesDeRoupa.FaixaChapeu("hat_Coroa", out int de, out int ate));
        Assert.Equal((0, 1), (de, ate));
        Assert.Equal(4, MoldesDeRoupa.Textura("peles").width);
    }

    [Fact]
    public void TipoDoEfeitoPeloTipoEPeloNome()
    {
        var go = new GameObject("efeito");
        try
        {
            var ra = go.AddComponent<RoleEffectAnimation>();
            string Tipo(RoleEffectAnimation.EffectType t) { ra.effectType = t; return Tripulante3D.TipoDoEfeito(ra); }
            Assert.Equal("metamorfo", Tipo(RoleEffectAnimation.EffectType.ShapeshiftCloud));
            Assert.Equal("aparece", Tipo(RoleEffectAnimation.EffectType.Reappear));
            Assert.Equal("carga", Tipo(RoleEffectAnimation.EffectType.Vanish_Charge));
            Assert.Equal("sumico", Tipo(RoleEffectAnimation.EffectType.Vanish));
            Assert.Null(Tipo(RoleEffectAnimation.EffectType.ProtectLoop));
            Assert.True(EfeitosExtras3D.EhEscudo(ra));
            ra.effectType = RoleEffectAnimation.EffectType.ProtectStart;
            Assert.True(EfeitosExtras3D.EhEscudo(ra));
            // O nome também conta para "aparece".
            go.name = "PhantomAppear";
            Assert.Equal("aparece", Tripulante3D.TipoDoEfeito(ra));
            Assert.Null(Tripulante3D.TipoDoEfeito(null));
        }
        finally { UnityEngine.Object.DestroyImmediate(go); }
    }
}
