using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarroTo.Servidor;
using RaldeVel.Jogo;
using RaldeVel.Nucleo;
using RaldeVel.Nucleo.Rede;
using Xunit;

namespace Testes;

/// <summary>
/// O 001 em rede pelo anfitrião, contra o serviço na 443: a ponte dos braços com a chave do 003, os
/// quadros de estado e de evento de ida e de volta (o outro jogador é um cliente que o anfitrião faz),
/// as regras do host e quem as segue, a aparência, o replay.
/// </summary>
[Collection("cena")]
public class Parte001RedeTestes : IClassFixture<ServidorNa443>
{
    internal static Anfitriao.Anfitriao Carregar(StringWriter saida)
    {
        var a = Cena.Carregar001(saida, "parte001rede-" + Guid.NewGuid().ToString("N"));
        Cena.SoltarEntrada(mouse: false);
        return a;
    }

    /// <summary>Do menu até um saguão do BELREREN BR com a conta ligada pelo jogo e os braços ligados na sala; o jogador 1 com o mod noutro PC.</summary>
    static void SalaComBracos(Anfitriao.Anfitriao a, string codigo)
    {
        Assert.True(a.Executar("cena menu"));
        EOSManager.Instance.ProductUserId = "rede-" + codigo.ToLowerInvariant();
        // Um pedido da ponte de um teste anterior ainda pode voltar "ativo" e ligar os braços por 6 s: no menu
        // ele acaba, e a licença some.
        Assert.True(a.Executar("esperar 4"));
        SalaBelrerenBr.DesligadoPeloServidor();
        // O 1 com um nome só dele: o serviço acha a conta do outro PC pelo nome no saguão (outros testes deixam saguões com os nomes de sempre).
        foreach (var l in new[] { "regiao BelreRen BR", "sala 4 " + codigo, "nome 1 Um" + codigo, "esperar 8", "opcao-br bracos on", "cliente-br 1" })
            Assert.True(a.Executar(l), l);
        Assert.True(SalaApi.TemChave);
        // As opções da sala chegam ao 003 em alguns segundos; a rede liga no quadro em que os braços valem.
        for (int i = 0; i < 40 && !RedeBracos.Online; i++) Assert.True(a.Executar("esperar 0.25"));
        Assert.True(RedeBracos.Online);
    }

    static BracosDoJogador Do(byte id) => Bracos.Todos.First(b => b.Pc.PlayerId == id);

    /// <summary>O último quadro desse tipo que o cliente do jogador 1 leu da ponte, no "mostrar".</summary>
    static byte[] UltimoLido(StringWriter saida, int tipo)
    {
        var s = saida.ToString();
        int i = s.LastIndexOf($"tipo{tipo}=");
        Assert.True(i >= 0, $"o cliente 1 não leu quadro do tipo {tipo}");
        var hex = s[(s.IndexOf("último=", i) + 7)..].Split(' ', ')')[0];
        return Convert.FromHexString(hex);
    }

    /// <summary>Um evento como o jogo o escreve, em hexadecimal para o quadro-br.</summary>
    static string Hex(Evento ev)
    {
        var b = new byte[12];
        ev.Escrever(b, 0);
        return Convert.ToHexString(b);
    }

    [Fact]
    public void OHostLigaARedeMandaOsBracosPelaPonteEOsDoOutroChegamNosBracosDele()
    {
        var saida = new StringWriter();
        var a = Carregar(saida);
        var log = new List<string>();
        Action<string> ouvir = l => { lock (log) log.Add(l); };
        BepInEx.Logging.ManualLogSource.Linha += ouvir;
        try
        {
            SalaComBracos(a, "BRACOS");
            // O Online vale assim que as opções da sala chegam (noutro fio); a linha sai no quadro seguinte.
            bool ligada() { lock (log) return log.Any(l => l.Contains("[arms] rede dos braços LIGADA (ponte do servidor)")); }
            for (int i = 0; i < 8 && !ligada(); i++) Assert.True(a.Executar("esperar 0.25"));
            Assert.True(ligada());
            // O aviso entra na fila das dicas (atrás do motivo de estar sem braços, se ele saiu antes).
            for (int i = 0; i < 24 && !Dicas.TextoAgora.Contains("Braços online LIGADOS"); i++) Assert.True(a.Executar("esperar 0.5"));
            Assert.True(a.Executar("mostrar RaldeVel_dicas"));
            Assert.Contains("Braços online LIGADOS", saida.ToString());
            int antes = RedeBracos.AplicadosEstado;
            // O jogador 1 devolve como seus os quadros do local: os braços dele vão aonde o mouse leva os do local.
            foreach (var l in new[] { "ecoar-br 1", "mirar -1 1", "segurar Mouse0", "esperar 3", "mostrar RaldeVel" })
                Assert.True(a.Executar(l), l);
            Assert.True(a.Executar("soltar Mouse0"));
            var estado = UltimoLido(saida, 1);
            Assert.Equal(8, estado.Length);
            Assert.Equal(0, estado[1]);
            Assert.True(RedeBracos.AplicadosEstado > antes);
            var eu = Do(0).E.Controlado ? Do(0).E : Do(0).D;
            var ele = Do(1).E.Controlado ? Do(1).E : Do(1).D;
            Assert.True(Math.Abs((eu.Mao - eu.Ombro).Angulo - (ele.Mao - ele.Ombro).Angulo) < 0.3f);
            // O serviço passa a dizer que a sala não tem braços: duas respostas assim e a rede cai (as opções da
            // sala ainda não chegaram ao 001; quem ligava era a ponte).
            Assert.True(a.Executar("opcao-br bracos off"));
            for (int i = 0; i < 24 && RedeBracos.Online; i++) Assert.True(a.Executar("esperar 0.5"));
            Assert.False(RedeBracos.Online);
            Assert.True(PonteCelular.NaosSeguidos >= 2);
        }
        finally
        {
            BepInEx.Logging.ManualLogSource.Linha -= ouvir;
            SalaApi.TrocarChave(null);
        }
    }

    [Fact]
    public void OHostMandaAsRegrasACada3sEQuemSegueOHostAdotaAsDele()
    {
        var saida = new StringWriter();
        var a = Carregar(saida);
        try
        {
            SalaComBracos(a, "REGRAS");
            int mandadas = RegrasDaSala.Mandadas;
            foreach (var l in new[] { "esperar 6.5", "mostrar RaldeVel" }) Assert.True(a.Executar(l), l);
            Assert.True(RegrasDaSala.Mandadas >= mandadas + 2);
            Assert.True(Evento.Ler(UltimoLido(saida, (int)TipoMensagem.Gigante), 0, 12, out var regras));
            Assert.Equal(25, regras.Detalhe);
            // O bit 10 (ParasitaNoDuto) ligado no .cfg do host; o preset (bits 8-9 do C) e a intensidade (A).
            Assert.NotEqual(0, regras.C & (1 << 2));
            Assert.Equal((int)RegrasDaSala.PresetAgora, (regras.C >> 8) & 3);
            Assert.Equal(1f, Evento.DQ(regras.A));

            // Quem hospeda agora é o 1: as regras dele (ParasitaNoDuto desligado, preset Leve, força 2, caos com
            // braços infinitos, câmeras presas e pegar tudo) valem aqui; antes de ele hospedar, as mesmas são recusadas.
            var dele = new Evento { Tipo = TipoMensagem.Gigante, Quem = 1, Alvo = 0xFF, Detalhe = 25, Seq = 1,
                                    A = Evento.Q(2f), B = Evento.Q(1.14f), C = (short)(0xFB & 0xFF) };
            int recusadas = RegrasDaSala.Recusadas, recebidas = RegrasDaSala.Recebidas;
            foreach (var l in new[] { "quadro-br 1 " + Hex(dele), "esperar 1.5" }) Assert.True(a.Executar(l), l);
            Assert.Equal(recusadas + 1, RegrasDaSala.Recusadas);
            foreach (var l in new[] { "dono 1", "quadro-br 1 " + Hex(dele), "esperar 1.5", "mostrar RaldeVel" }) Assert.True(a.Executar(l), l);
            Assert.Equal(recebidas + 1, RegrasDaSala.Recebidas);
            Assert.True(RegrasDaSala.SeguindoHost);
            Assert.False(Ajustes.ParasitaNoDuto.Value);
            Assert.True(Ajustes.PermitirAgarrar.Value);
            Assert.Equal(Preset.Leve, RegrasDaSala.PresetAgora);
            Assert.Equal(2f, RegrasDaSala.IntensidadeAgora);
            Assert.False(OpcoesDoAnfitriao.CamerasMexem);
            Assert.True(OpcoesDoAnfitriao.Infinitos);
            Assert.Equal(OpcoesDoAnfitriao.Pegar.Tudo, OpcoesDoAnfitriao.PegarAgora);
        }
        finally { SalaApi.TrocarChave(null); }
    }

    [Fact]
    public void AMinhaAparenciaVaiPelaPonteQuandoMudaEADoOutroPintaOsBracosDele()
    {
        var saida = new StringWriter();
        var a = Carregar(saida);
        try
        {
            SalaComBracos(a, "ROUPAS");
            Ajustes.TamanhoDaMao.Value = 125;
            foreach (var l in new[] { "esperar 1.5", "mostrar RaldeVel" }) Assert.True(a.Executar(l), l);
            Assert.True(Evento.Ler(UltimoLido(saida, (int)TipoMensagem.Maromba), 0, 12, out var minha));
            Assert.Equal(Aparencia.Versao, minha.Detalhe);
            Assert.Equal(Aparencias.Minha.Codigo(), Aparencia.Desempacotar(minha.A, minha.B));
            Assert.Equal(9, Aparencia.DoCodigo(Aparencia.Desempacotar(minha.A, minha.B)).Mao);

            var dele = Aparencia.Padrao;
            dele.Manga = 5; dele.Luva = 2; dele.Grossura = 8;
            Aparencia.Empacotar(dele.Codigo(), out short pa, out short pb);
            var ev = new Evento { Tipo = TipoMensagem.Maromba, Quem = 1, Alvo = 255, Detalhe = Aparencia.Versao, Seq = 7, A = pa, B = pb };
            foreach (var l in new[] { "quadro-br 1 " + Hex(ev), "esperar 1.5" }) Assert.True(a.Executar(l), l);
            Assert.Equal(dele.Codigo(), Aparencias.De(Do(1).Pc).Codigo());
            Assert.Equal(Aparencia.Padrao.Codigo(), Aparencias.De(Do(2).Pc).Codigo());
        }
        finally { SalaApi.TrocarChave(null); }
    }

    [Fact]
    public void AsOpcoesDaSalaQueOHostGravaNaAbaDo003ValemNosBracos()
    {
        var saida = new StringWriter();
        var a = Carregar(saida);
        try
        {
            SalaComBracos(a, "OPCOES");
            foreach (var l in new[] { "abrir configuracoes", "quadros 2", "clicar GameSettingMenu/BelreRenBrAba", "esperar 1" })
                Assert.True(a.Executar(l), l);
            // Alcance: normal → curto; força: 0,5 → 0,75.
            string Linha(string titulo) => Motor.Laco.Objetos()
                .Where(g => g.activeInHierarchy && g.name.StartsWith("BelreRenBrLinha"))
                .First(g => g.GetComponentsInChildren<TMPro.TextMeshPro>().Any(t => t.text == titulo)).name;
            Assert.True(a.Executar($"clicar {Linha("Alcance")}/PlusButton"));
            Assert.True(a.Executar($"clicar {Linha("Força")}/PlusButton"));
            for (int i = 0; i < 20 && SalaBelrerenBr.Alcance != AlcanceBraco.Curto; i++) Assert.True(a.Executar("esperar 0.5"));
            Assert.Equal(AlcanceBraco.Curto, SalaBelrerenBr.Alcance);
            Assert.Equal(0.4f, Ajustes.Perfil.Comprimento);
            Assert.Equal(0.75f, SalaBelrerenBr.ForcaDaSala);
            Assert.Contains("bracos_forca=0.75;", SalaBelrerenBr.ResumoDasOpcoes());
        }
        finally { SalaApi.TrocarChave(null); }
    }

    /// <summary>
    /// Numa partida online o local impostor fica no buraco do duto 0 (a tampa arrancada, como no jogo livre) com
    /// a mão direita fechada no fundo; o 1, de outro PC, segura a mão dele pela ponte (o estado e o evento do
    /// cliente dele). Quem ganha a disputa não move o 1 daqui: manda o puxão ao dono dele (Queda.PuxadoProBuraco,
    /// o duto no C), e o que o dono manda de volta (Queda.Preso) o põe no duto.
    /// </summary>
    [Fact]
    public void OImpostorNoBuracoPuxaOJogadorDeOutroPcPelaPonteEODonoDeleOPoeNoDuto()
    {
        var saida = new StringWriter();
        var a = Carregar(saida);
        try
        {
            SalaComBracos(a, "BURACO");
            // As tampas dos dutos e o agarrar, ligados nas opções da sala; na partida o 1 volta ao nome pelo qual o
            // serviço acha a conta do PC dele.
            foreach (var l in new[] { "opcao-br bracos_dutos on", "opcao-br bracos_agarrar on", "esperar 4", "partida skeld", "nome 1 UmBURACO", "papel 0 Impostor", "ajuste-bracos Ambiente SoBracos false",
                                      "andar 0 -2 -1.3", "andar 1 6 0", "andar 2 6 2", "andar 3 6 -2", "quadros 30",
                                      "tecla Space", "quadros 2", "mirar -3 -2", "segurar Mouse0", "quadros 30",
                                      "mirar -1.5 -2.3", "quadros 40", "soltar Mouse0", "tecla Space", "quadros 10",
                                      "andar 0 -2 -1.3", "quadros 10", "caminhar 0 -3 -1.64 1", "quadros 120",
                                      "tecla Space", "quadros 2", "mirar -3 -2.1", "segurar Mouse1", "quadros 30", "andar 1 -2.55 -2.0",
                                      "quadro-br 1 0101010A80648096", "esperar 0.5",
                                      "quadro-br 1 " + Hex(new Evento { Tipo = TipoMensagem.AgarrarInicio, Quem = 1, Alvo = 0, Detalhe = 3, Seq = 1 }), "esperar 0.5" })
                Assert.True(a.Executar(l), l);
            Assert.True(RedeBracos.Online);
            Assert.Same(Do(1), Presos.De(Do(0)).Salvador);

            foreach (var l in new[] { "quadros 90", "esperar 1.5", "mostrar RaldeVel" }) Assert.True(a.Executar(l), l);
            Assert.Equal("impostor puxou 1 pro buraco", Presos.Ultimo);
            Assert.False(Presos.EstaPreso(Do(1)));
            Assert.True(Evento.Ler(UltimoLido(saida, (int)TipoMensagem.Queda), 0, 12, out var puxao));
            Assert.Equal((0, 1, (byte)RedeBracos.Queda.PuxadoProBuraco, 0), (puxao.Quem, puxao.Alvo, puxao.Detalhe, (int)puxao.C));

            var preso = new Evento { Tipo = TipoMensagem.Queda, Quem = 1, Alvo = 0, Detalhe = (byte)RedeBracos.Queda.Preso, Seq = 2 };
            foreach (var l in new[] { "quadro-br 1 " + Hex(preso), "esperar 1" }) Assert.True(a.Executar(l), l);
            Assert.Equal(0, Presos.De(Do(1)).Duto);
            Assert.False(Do(1).Pc.Visible);
        }
        finally
        {
            foreach (var k in Motor.Entrada.Seguradas.ToArray()) Motor.Entrada.Soltar(k);
            SalaApi.TrocarChave(null);
        }
    }
}

/// <summary>
/// O 001 sem o serviço: o replay de outro pacote, o que vai ao 3D do 002 e vem dele, os limites do
/// transporte e de quem recebe.
/// </summary>
[Collection("cena")]
public class Parte001RedeSemServicoTestes
{
    static BracosDoJogador Do(byte id) => Bracos.Todos.First(b => b.Pc.PlayerId == id);

    /// <summary>Jogo livre com três jogadores, o 1 perto do local e o 2 longe.</summary>
    static Anfitriao.Anfitriao Partida(StringWriter saida)
    {
        var a = Parte001RedeTestes.Carregar(saida);
        Motor.Entrada.Mouse = new UnityEngine.Vector3(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f, 0f);
        foreach (var l in new[] { "cena menu", "partida skeld 3", "papel 0 Crewmate", "andar 1 2.9 0", "andar 2 6 0", "quadros 30" })
            Assert.True(a.Executar(l), l);
        return a;
    }

    [Fact]
    public void NoReplayDeOutroPacoteSoOsGravadosTemBracosComAPoseGravadaEDepoisVoltamOsAoVivo()
    {
        var a = Partida(new StringWriter());
        try
        {
            // A partida grava; o 1 com a mão esquerda estendida (o estado dele como chegaria da rede).
            var estendida = new EstadoCompacto { Jogador = 1, Bits = BitsDoEstado.ControlaE, AnguloE = 64, AlcanceE = 150, AnguloD = 192, AlcanceD = 40 };
            Do(1).AplicarRemoto(in estendida, true);
            // O replay anda no tempo da gravação: em 1,5 s chega à mão estendida.
            foreach (var l in new[] { "quadros 60", "replay", "quadros 90" }) Assert.True(a.Executar(l), l);
            Assert.True(TocarReplay.Ativo);
            Assert.Null(Bracos.Local);
            Assert.Equal(new byte[] { 1, 2 }, Bracos.Todos.Select(b => b.Pc.PlayerId).OrderBy(x => x).ToArray());
            var e = Do(1).E;
            Assert.True(e.Mao.Y - e.Ombro.Y > 0.3f);
            foreach (var l in new[] { "replay fim", "quadros 30" }) Assert.True(a.Executar(l), l);
            Assert.False(TocarReplay.Ativo);
            Assert.Equal(3, Bracos.Quantos);
            Assert.NotNull(Bracos.Local);
        }
        finally { AppDomain.CurrentDomain.SetData("belreren.replay.tocando", null); }
    }

    [Fact]
    public void OsBracosDeTodosVaoAo3DACadaQuadroEAMiraDo3DGuiaAMao()
    {
        var a = Partida(new StringWriter());
        var antes = AppDomain.CurrentDomain.GetData("belreren.fp.mira");
        try
        {
            foreach (var l in new[] { "mirar 3 1.2", "segurar Mouse0", "quadros 20" }) Assert.True(a.Executar(l), l);
            var estado = (float[])AppDomain.CurrentDomain.GetData("belreren.arms.estado");
            var mundo = (float[])AppDomain.CurrentDomain.GetData("belreren.arms.mundo");
            var eu = Do(0);
            Assert.Equal(eu.E.Mao.X, estado[0]);
            Assert.Equal(eu.D.Mao.Y, estado[3]);
            Assert.Equal(new[] { 1f, 1f, 1f, 0f }, new[] { estado[15], estado[16 + 15], estado[32 + 15], estado[48 + 15] });
            float quadro = mundo[1];
            Assert.True(a.Executar("quadros 1"));
            Assert.Equal(quadro + 1, mundo[1]);
            // Guiada pelo mouse, a mão vai para a direita; com a mira do 3D ligada (x, y, ligada), vai aonde ela diz.
            var guiada = eu.E.Controlado ? eu.E : eu.D;
            Assert.True(guiada.Mao.X > eu.Pc.transform.position.x);
            AppDomain.CurrentDomain.SetData("belreren.fp.mira", new float[] { 0.5f, 1f, 1f, 0f, 0f, 0f });
            Assert.True(a.Executar("quadros 30"));
            Assert.True(guiada.Mao.X < eu.Pc.transform.position.x - 0.2f);
        }
        finally
        {
            AppDomain.CurrentDomain.SetData("belreren.fp.mira", antes);
            a.Executar("soltar Mouse0");
        }
    }

    [Fact]
    public void OTransporteSeguraOComumAcimaDoTetoEOConfiavelEsperaNaFilaAteAJanelaSeguinte()
    {
        var t = new TransporteBelrerenBr();
        var estado = new byte[8]; estado[0] = (byte)TipoMensagem.Estado;
        var evento = new byte[12]; evento[0] = (byte)TipoMensagem.Impulso;
        int segurados = TransporteBelrerenBr.Segurados, adiados = TransporteBelrerenBr.Adiados;
        Motor.Laco.Quadro();
        // Numa janela de 1 s: 24 comuns, depois só o estado (até 30), depois só o confiável (até 34).
        for (int i = 0; i < 24; i++) t.Enviar(evento, 12, false);
        t.Enviar(evento, 12, false);
        Assert.Equal(segurados + 1, TransporteBelrerenBr.Segurados);
        for (int i = 0; i < 6; i++) t.Enviar(estado, 8, false);
        t.Enviar(estado, 8, false);
        Assert.Equal(segurados + 2, TransporteBelrerenBr.Segurados);
        for (int i = 0; i < 4; i++) t.Enviar(evento, 12, true);
        Assert.Equal(adiados, TransporteBelrerenBr.Adiados);
        t.Enviar(evento, 12, true);
        Assert.Equal(adiados + 1, TransporteBelrerenBr.Adiados);
        // Passado o segundo, a fila sai antes do confiável novo, que já não espera.
        for (int i = 0; i < 61; i++) Motor.Laco.Quadro();
        t.Enviar(evento, 12, true);
        Assert.Equal(adiados + 1, TransporteBelrerenBr.Adiados);
    }

    [Fact]
    public void QuemRecebeLimitaOsEstadosPorJogadorERecusaQuemFalaPorOutro()
    {
        RedeBracos.FingirRecebida = true;
        try
        {
            Motor.Laco.Quadro();
            var b = new byte[12];
            int recusados = RedeBracos.Recusados, recebidos = RedeBracos.Recebidos;
            new EstadoCompacto { Jogador = 7, Seq = 1 }.Escrever(b, 1);
            b[0] = (byte)TipoMensagem.Estado;
            for (int i = 0; i < 60; i++) RedeBracos.ReceberDe(7, b, 8);
            Assert.Equal(recusados, RedeBracos.Recusados);
            RedeBracos.ReceberDe(7, b, 8);
            Assert.Equal(recusados + 1, RedeBracos.Recusados);
            // O estado diz que é do 7, mas veio do 8; o evento diz que é do 9, mas veio do 8.
            RedeBracos.ReceberDe(8, b, 8);
            Assert.Equal("estado de 7 vindo de 8", RedeBracos.Ultimo);
            new Evento { Tipo = TipoMensagem.Impulso, Quem = 9, Alvo = 1 }.Escrever(b, 0);
            RedeBracos.ReceberDe(8, b, 12);
            Assert.Equal("evento de 9 vindo de 8", RedeBracos.Ultimo);
            Assert.Equal(recusados + 3, RedeBracos.Recusados);
            // Mais de 32 bytes nem conta.
            RedeBracos.ReceberDe(8, new byte[33], 33);
            Assert.Equal(recebidos + 62, RedeBracos.Recebidos);
        }
        finally { RedeBracos.FingirRecebida = false; }
    }
}
