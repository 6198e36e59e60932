using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace Testes;

/// <summary>
/// 002, as mãos de garra pelo carregador do anfitrião de exemplo: o F6 e os tiros (parede, alça e corda),
/// o corpo (a queda no buraco e a volta), a pista do jogo livre (alavanca, missões, barra, mapa e
/// sabotagem), e as regras debaixo delas (a corda, os buracos que seguram no chão).
/// </summary>
[Collection("cena")]
public class Parte002GarraTestes : IDisposable
{
    readonly StringWriter _saida = new();
    readonly Anfitriao.Anfitriao _a;
    readonly int _erros = Motor.Laco.Erros;
    readonly System.Text.StringBuilder _log = new();

    public Parte002GarraTestes() : this(null) { }

    Parte002GarraTestes(string cfg)
    {
        Sair();
        BepInEx.Logging.ManualLogSource.Linha += Anotar;
        _a = new Anfitriao.Anfitriao(_saida);
        _a.Carregar(Cena.PastaNova("parte002garra-", "com.belreren.primeirapessoa.cfg", cfg));
        E("cena menu");
    }

    static readonly Assembly Jt = typeof(JalveTro.Plugin).Assembly;
    static Type T(string nome) => Jt.GetType("JalveTro." + nome)!;

    /// <summary>
    /// O pulso do plug-in, as teclas e a vista são da cena e do processo: saem como num jogo aberto de
    /// novo (a escolha do F5 volta a ser lida do .cfg, a vista olha para a frente, o corpo no chão).
    /// </summary>
    static void Sair()
    {
        Cena.TirarPulsos();
        var pp = T("PrimeiraPessoa");
        pp.GetField("_ligadoIni", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        pp.GetField("Yaw")!.SetValue(null, 0f);
        pp.GetField("Pitch")!.SetValue(null, 0f);
        T("Corpo").GetMethod("Soltar")!.Invoke(null, null);
        T("Corpo").GetMethod("EsquecerFirme")!.Invoke(null, null);
        Cena.SoltarEntrada(mouse: false);
        UnityEngine.Application.platform = UnityEngine.RuntimePlatform.WindowsPlayer;
    }

    void Anotar(string linha) { lock (_log) _log.AppendLine(linha); }

    /// <summary>O registro dos plug-ins (o que o carregador escreve na saída padrão).</summary>
    string Registro { get { lock (_log) return _log.ToString(); } }

    public void Dispose()
    {
        BepInEx.Logging.ManualLogSource.Linha -= Anotar;
        Sair();
        Assert.Equal(_erros, Motor.Laco.Erros);
    }

    void E(params string[] linhas) => Cena.Rodar(_a, linhas);

    /// <summary>A última linha do "mostrar" para o caminho exato (ou a do quadro, se ele não está ativo).</summary>
    string Linha(string caminho) => Cena.Mostrado(_a, _saida, caminho);

    static float[] Nums(string linha, string campo) => Cena.Nums(linha, campo);

    /// <summary>Jogo livre no Skeld em primeira pessoa, com as mãos de lançar ligadas pelo F6.</summary>
    void Garras()
    {
        E("partida skeld 1", "quadros 30");
        if (!Linha("JalveTro_Camera").Contains("[Camera ligada")) E("tecla F5", "quadros 30");
        E("tecla F6", "quadros 30");
        Assert.Contains("Maos de lancar LIGADAS", Registro);
    }

    /// <summary>Na beira do buraco das alças (o corredor de cima), olhando a alça do meio.</summary>
    void NaBeiraDoBuraco() => E("andar 0 -10.9 1.31", "mexer -40.9091 9.0909", "quadros 5");

    // ── um teste por tarefa ──

    [Fact]
    public void F6LigaAsGarrasUmTiroBateNaParedeEVoltaOutroPrendeNaAlcaEPuxaPelaCorda()
    {
        Garras();
        // Olhando a parede de cima do Refeitório (y = 4): a mão voa, bate e volta ao punho.
        E("segurar Mouse0", "quadros 12");
        Assert.Contains("[fp] garra: E:superficie", Registro);
        Assert.Contains("JalveTro_GarraMundo/MaoE  pos=", Linha("JalveTro_GarraMundo/MaoE"));
        E("soltar Mouse0", "quadros 30");
        Assert.Contains("-- quadro", Linha("JalveTro_GarraMundo/MaoE"));
        Assert.Contains("GarraPunhoE/ponta/MaoE  pos=", Linha("JalveTro_GarraVista/GarraPunhoE/ponta/MaoE"));
        // A alça sobre o buraco: a mão prende, a corda encurta e leva a jogadora para cima do buraco.
        NaBeiraDoBuraco();
        E("segurar Mouse0", "quadros 45");
        Assert.Contains("[fp] garra: E:Alca:Meio", Registro);
        Assert.Contains("GarraCaboE  pos=", Linha("JalveTro_GarraMundo/GarraCaboE"));
        float x = Nums(Linha("Jogador Voce"), "pos")[0];
        Assert.True(x < -11.3f, x.ToString(CultureInfo.InvariantCulture)); // sobre o buraco (de -13,6 a -11,2)
        Assert.True(Nums(Linha("JalveTro_Camera"), "pos")[1] > -5000f + 0.52f + 0.1f); // pendurada, acima do chão
        E("segurar Mouse0", "quadros 20", "soltar Mouse0", "quadros 60");
    }

    [Fact]
    public void SoltarSobreOBuracoCaiEscureceEVoltaAoChaoFirme()
    {
        Garras();
        NaBeiraDoBuraco();
        E("segurar Mouse0", "quadros 20", "soltar Mouse0", "quadros 35");
        Assert.Contains("GarraEscuro  pos=", Linha("JalveTro_GarraVista/GarraEscuro"));
        E("quadros 25");
        Assert.Contains("[fp] garra: caiu no buraco", Registro);
        Assert.Contains("texto=\"Caiu no buraco! Voltou pro chao firme\"", Linha("Hud/JalveTro_Aviso"));
        Assert.Equal(new[] { 2f, 0f }, Nums(Linha("Jogador Voce"), "pos")[..2]); // o último chão firme: onde começou
    }

    [Fact]
    public void PistaDoJogoLivreAlavancaConcluiMissaoEnchendoABarraEOImpostorSabotaPeloMapa()
    {
        Garras();
        Assert.Contains("JalveTro_Pista/GeradorPrincipal  pos=", Linha("JalveTro_Mundo/JalveTro_Pista/GeradorPrincipal"));
        Assert.Contains("texto=\"ENERGIA DA NAVE (0/10)", Linha("Hud/TaskPanel/TaskText_TMP"));
        Assert.Contains("Moldura_Scanner1  pos=", Linha("JalveTro_ContornosPista/Moldura_Scanner1")); // a moldura do objetivo por fazer
        // A alavanca do gerador, na Elétrica: a mão segura a puxada até a rede ligar.
        E("andar 0 -9.87 -7", "mexer 81.8182 5.9", "quadros 5", "segurar Mouse0", "quadros 90", "soltar Mouse0", "quadros 10");
        Assert.Contains("[fp] missão concluída: Elétrica: puxar a ALAVANCA do gerador", Registro);
        Assert.Contains("texto=\"ENERGIA DA NAVE (1/10)", Linha("Hud/TaskPanel/TaskText_TMP"));
        Assert.Contains("tiras=1/10", Linha("Hud/ProgressTracker"));
        // O mapa mostra a pista; o impostor tem os botões de sabotagem e derruba a rede.
        E("mapa", "quadros 2");
        Assert.Contains("JalveTro_MapaMarca0  pos=", Linha("MapBehaviour/JalveTro_MapaPista/JalveTro_MapaMarca0"));
        E("mapa", "papel 0 Impostor", "sabotagem", "quadros 2");
        var botao = Nums(Linha("MapBehaviour/JalveTro_MapaPista/JalveTro_Sabotagem_rede"), "pos");
        var tela = UnityEngine.Object.FindObjectsOfType<HudManager>().First().UICamera.WorldToScreenPoint(new UnityEngine.Vector3(botao[0], botao[1], 0f));
        E(string.Create(CultureInfo.InvariantCulture, $"mouse {tela.x:0} {tela.y:0}"), "clique 0", "quadros 2", "sabotagem", "quadros 2");
        Assert.Contains("[fp] mapa: sabotagem rede pelo mapa", Registro);
        Assert.Contains("texto=\"ENERGIA DA NAVE (0/10)\\nSABOTAGEM: a rede caiu!", Linha("Hud/TaskPanel/TaskText_TMP"));
    }

    [Fact]
    public void ComOArmsNo3DOsBracosDeTodosAMiraPublicadaEOAnelNoAlvoDoAgarrao()
    {
        using var t = new Parte002GarraTestes("[Arms]\nBracosNo3D = true\n");
        t.E("partida skeld 3", "quadros 60");
        // Os braços de cada jogador, do estado que o 001 publica, na cor do traje dele.
        Assert.Contains("cor=(198, 17, 17)", t.Linha("JalveTro_Bracos/BracoMao0E/BracoMao0E_palma"));
        Assert.Contains("cor=(19, 46, 210)", t.Linha("JalveTro_Bracos/BracoMao1D/BracoMao1D_palma"));
        Assert.Contains("[fp] mundo do Arms: porão=não furos=0 tampas=3", t.Registro);
        // A mira em 3D vai ao 001: ligada, pronta, à frente do olho (olhando +y).
        var mira = (float[])AppDomain.CurrentDomain.GetData("belreren.fp.mira")!;
        Assert.Equal(new[] { 1f, 1f, 0f, 1f }, new[] { mira[2], mira[3], mira[4], mira[5] });
        Assert.True(mira[1] > 0.36f + 1f, string.Join(" ", mira));
        // O alvo do agarrão que o 001 escolhe (o jogador 1, à direita) ganha o anel no chão, que some ao agarrar.
        var anel = Nums(t.Linha("JalveTro_AlvoArms/anel"), "pos");
        Assert.Equal(2.8f, anel[0], 2);
        t.E("segurar Space", "quadros 20");
        Assert.Contains("-- quadro", t.Linha("JalveTro_AlvoArms/anel"));
        t.E("soltar Space", "quadros 5");
    }

    [Fact]
    public void NoReplayACameraSegueOJogadorGravadoDeDentroOuDeTrasEOOlharAoVivoLevaAPostura()
    {
        E("partida skeld 3", "quadros 30");
        if (!Linha("JalveTro_Camera").Contains("[Camera ligada")) E("tecla F5", "quadros 30");
        // Ao vivo: o olhar publicado leva as marcas da postura (2 agachado).
        E("segurar LeftControl", "quadros 30");
        Assert.Equal(new[] { 0f, 0f, 2f }, (float[])AppDomain.CurrentDomain.GetData("belreren.pp.olhar")!);
        E("soltar LeftControl", "quadros 30");
        // O pacote de replay toca: a câmera vai ao olho do jogador 1 e olha como o olhar gravado dele.
        E("replay primeira 1 1", "replay olhar 1 90 20", "quadros 30");
        var c = Linha("JalveTro_Camera");
        Assert.Equal(new[] { 2.8f, -0.36f }, new[] { Nums(c, "pos")[0], Nums(c, "pos")[2] });
        Assert.Equal(90f, Nums(c, "rot")[1], 1);
        Assert.Equal(340f, Nums(c, "rot")[0], 0);
        Assert.Null(AppDomain.CurrentDomain.GetData("belreren.pp.olhar")); // tocando, o olhar ao vivo sai
        Assert.Contains("-- quadro", Linha("JalveTro_Bonecos/JalveTro_Trip1")); // o seguido não aparece
        // De trás: 1,5 atrás do olhar e 0,3 acima.
        E("replay atras 1 1", "quadros 10");
        Assert.Equal(2.8f - 1.5f, Nums(Linha("JalveTro_Camera"), "pos")[0], 2);
        Assert.Contains("JalveTro_Trip1  pos=", Linha("JalveTro_Bonecos/JalveTro_Trip1"));
        E("replay fim", "quadros 10");
        Assert.Equal(2f, Nums(Linha("JalveTro_Camera"), "pos")[0], 2);
    }

    // ── as regras debaixo ──

    [Fact]
    public void NoChaoOBuracoSeguraComoParedeNoArAJogadoraPassa()
    {
        Garras();
        NaBeiraDoBuraco();
        E("segurar W", "quadros 40");
        float x = Nums(Linha("Jogador Voce"), "pos")[0];
        Assert.True(x > -11.2f - 0.05f, x.ToString(CultureInfo.InvariantCulture)); // parou na beira (o buraco começa em -11,2)
        // A mão de salto pula (a direita, com o tipo trocado por fora): no ar o buraco não segura.
        T("Garra").GetMethod("TrocarPara")!.Invoke(null, new[] { Enum.ToObject(T("TipoMao"), 1) });
        E("segurar Mouse1", "quadros 2", "soltar Mouse1", "quadros 30");
        Assert.Contains("[fp] corpo: pulo 0.90", Registro);
        Assert.True(Nums(Linha("Jogador Voce"), "pos")[0] < -11.3f);
        E("soltar W", "quadros 60");
    }

    [Fact]
    public void OQuadroDaRedeGuardaPosicaoEmCentimetrosSaturadaOOlharEmDezesseisBitsEAInclinacaoEmUmByte()
    {
        var rede = T("RedeGarra");
        var q = new byte[20];
        rede.GetMethod("PorPos")!.Invoke(null, new object[] { q, 2, new UnityEngine.Vector3(1.234f, -5000f + 0.5f, -400f) });
        Assert.Equal(new byte[] { 123, 0, 0x00, 0x80, 50, 0 }, q[2..8]); // x 123 cm, y do jogo -400 satura em -32768, altura 50 cm
        var p = (UnityEngine.Vector3)rede.GetMethod("LerPos")!.Invoke(null, new object[] { q, 2 })!;
        Assert.Equal(new[] { 1.23f, -5000f + 0.5f, -327.68f }, new[] { p.x, p.y, p.z });
        rede.GetMethod("PorOlhar")!.Invoke(null, new object[] { q, -90f });
        Assert.Equal(new byte[] { 0x00, 0xC0, 1 }, q[16..19]); // -90° = 270° = 49152
        var args = new object[] { q, 0f };
        Assert.True((bool)rede.GetMethod("LerOlhar")!.Invoke(null, args)!);
        Assert.Equal(270f, (float)args[1], 2);
        q[18] = 0; // sem a marca do olhar, não há olhar
        Assert.False((bool)rede.GetMethod("LerOlhar")!.Invoke(null, args)!);
        var replay = T("ReplayFP");
        Assert.Equal((byte)64, (byte)replay.GetMethod("PitchByte")!.Invoke(null, new object[] { 45f })!);
        Assert.Equal((byte)0x81, (byte)replay.GetMethod("PitchByte")!.Invoke(null, new object[] { -120f })!);
        Assert.Equal(-90f, (float)replay.GetMethod("PitchDe")!.Invoke(null, new object[] { (byte)0x81 })!, 3);
    }

    [Fact]
    public void ACordaNasceDoOmbroAteAAncoraNuncaMenorQueOOmbroEEncurtaRecolhendo()
    {
        var corpo = T("Corpo");
        corpo.GetMethod("Soltar")!.Invoke(null, null);
        float ombro = (float)corpo.GetField("Ombro")!.GetValue(null)!;
        // Sem jogadora, o ombro fica em (0, 0, Ombro): a âncora a 3 dele dá corda de 3; colada, a do ombro.
        var longe = corpo.GetMethod("Agarrar")!.Invoke(null, new object[] { new UnityEngine.Vector3(3f, 0f, ombro) })!;
        var perto = corpo.GetMethod("Agarrar")!.Invoke(null, new object[] { new UnityEngine.Vector3(0f, 0f, ombro + 0.1f) })!;
        float L(object c) => (float)c.GetType().GetField("L")!.GetValue(c)!;
        Assert.Equal(3f, L(longe), 3);
        Assert.Equal(ombro, L(perto), 3);
        Assert.Equal("Pendurado", corpo.GetField("Estado")!.GetValue(null)!.ToString());
        // Largar a penúltima deixa pendurada; a última, no ar.
        corpo.GetMethod("Largar")!.Invoke(null, new[] { longe });
        Assert.Equal("Pendurado", corpo.GetField("Estado")!.GetValue(null)!.ToString());
        corpo.GetMethod("Largar")!.Invoke(null, new[] { perto });
        Assert.Equal("Ar", corpo.GetField("Estado")!.GetValue(null)!.ToString());
        corpo.GetMethod("Soltar")!.Invoke(null, null);
    }
}

/// <summary>
/// 002, a rede das mãos contra o serviço de exemplo: numa sala do BELREREN BR com a primeira pessoa e a
/// garra, os quadros vão a /api/mod/garra com a chave da conta e os de outra conta da sala chegam e
/// desenham a mão dela.
/// </summary>
[Collection("cena")]
public class Parte002GarraRedeTestes : IClassFixture<ServidorNa443>, IDisposable
{
    public Parte002GarraRedeTestes(ServidorNa443 _) { }

    static readonly System.Net.Http.HttpClient Http = new();
    readonly System.Text.StringBuilder _log = new();
    readonly StringWriter _saida = new();
    readonly int _erros = Motor.Laco.Erros;

    void Anotar(string linha) { lock (_log) _log.AppendLine(linha); }
    string Registro { get { lock (_log) return _log.ToString(); } }

    public void Dispose()
    {
        BepInEx.Logging.ManualLogSource.Linha -= Anotar;
        foreach (var k in Motor.Entrada.Seguradas.ToArray()) Motor.Entrada.Soltar(k);
        Assert.Equal(_erros, Motor.Laco.Erros);
    }

    [Fact]
    public void NaSalaComGarraOsQuadrosVaoAoServicoEAMaoDeOutraContaChegaEApareceNoMundo()
    {
        var pasta = Path.Combine(Path.GetTempPath(), "parte002garra-rede-" + Guid.NewGuid().ToString("N"), "BepInEx");
        BepInEx.Paths.BepInExRootPath = pasta;
        string puid = "g-" + Guid.NewGuid().ToString("N");
        using (var r = Http.PostAsync("https://sala-api.example/api/anfitriao/contas",
                   new System.Net.Http.StringContent("{\"nick\":\"Voce\",\"puid\":\"" + puid + "\"}", System.Text.Encoding.UTF8, "application/json")).Result)
            Assert.True(GarroTo.Servidor.PcCofre.Salvar(System.Text.Json.JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement.GetProperty("chave").GetString()));
        BepInEx.Logging.ManualLogSource.Linha += Anotar;
        var a = new Anfitriao.Anfitriao(_saida);
        Cena.TirarPulsos();
        a.Carregar(pasta);
        void E(params string[] linhas) { foreach (var l in linhas) Assert.True(a.Executar(l), l + "\n" + _saida); }
        E("cena menu", "quadros 90");
        EOSManager.Instance.ProductUserId = puid;
        // O outro jogador com um nome só dele, dado depois que a partida refaz os jogadores: o serviço acha a conta
        // dele pelo nome, na primeira sala com esse nome (com "Jogador1", a de um teste anterior). E um código de sala
        // só deste teste: o estado do serviço é um só no processo, e a porta é de quem chegar primeiro.
        string outro = "Outro" + puid[2..8], codigo = new(puid[2..8].Select(c => (char)('A' + c % 26)).ToArray());
        try
        {
            E("regiao BelreRen BR", "sala 2 " + codigo, "servico-sala", "opcao-br fp on", "opcao-br garra on", "partida skeld", "nome 1 " + outro, "servico-sala", "esperar 4");
            // O laço de ler é um só no processo (a rede pode ter ficado ligada desde a sala de outro teste, e ele
            // pode estar esperando até 10 s a próxima pergunta): espera o serviço aprovar a rede nesta sala.
            for (int i = 0; i < 30 && !JalveTro.RedeGarra.ServidorAtivo; i++) E("esperar 0.5");
            Assert.True(JalveTro.RedeGarra.ServidorAtivo);
            // O outro manda a mão esquerda presa em (3, 1) a 0,8 de altura; a nossa rede a traz e a desenha. A mão
            // recebida só vale 1 s: como o jogo dele (a cada 0,1 s), ele manda de novo até ela chegar.
            bool NoAlvo(float[] m) => new[] { 3f, -5000f + 0.8f, 1f }.Zip(m).All(z => Math.Abs(z.First - z.Second) < 0.06f);
            System.Collections.Generic.List<float[]> maos;
            int vezes = 0;
            do
            {
                E("garra-de 1 3 1 0.8 90 10 agachado", "esperar 0.3", "mostrar OutroMao");
                maos = _saida.ToString()[_saida.ToString().LastIndexOf("-- quadro", StringComparison.Ordinal)..].Split('\n')
                    .Where(l => l.Contains("/OutroMao  pos=")).Select(l => Regex.Match(l, @"pos=\(([^)]*)\)").Groups[1].Value.Split(',')
                        .Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray()).ToList();
            } while (!maos.Any(NoAlvo) && ++vezes < 20);
            Assert.Matches("leu os dos outros: 0×[1-9]", _saida.ToString()); // os nossos quadros estão no serviço
            Assert.Equal(2, maos.Count); // a esquerda no alvo recebido; a direita, guardada, pendurada ao lado do corpo
            Assert.Contains(maos, NoAlvo);
        }
        finally { GarroTo.Servidor.SalaApi.TrocarChave(null); GarroTo.Servidor.OpcoesDaSalaPublicas.Esquecer(); }
        E("cena menu", "quadros 2");
    }
}

