/*
 * Exercises the ship environment of the arms plugin through the host's text commands. A vent lid
 * torn off by hand leaves a hole that vents, traps or spits out whoever walks in, depending on
 * role and settings; trapped players sink, fall, are pulled out or are freed by a network event.
 * Other tests cover doors held open by a closed hand, decorations and security cameras torn off,
 * thrown or placed and later restored, and the garbage task done or faked on the arm panel. Every
 * test loads the plugin from this class's folder, releases held input, and starts a free-play
 * Skeld match with three players before scripting frames.
 */
using System.IO;
using System.Linq;
using RaldeVel.Jogo;
using Xunit;

namespace Testes;

/// <summary>
/// O ambiente da nave do 001 pelo anfitrião: a tampa do duto arrancada com a mão e o buraco aberto (quem
/// pisa entra, usa a habilidade ou fica preso), o preso que afunda, é resgatado ou cai de vez.
/// </summary>
[Collection("cena")]
public class Parte001DutosTestes
{
    /// <summary>
    /// Every scenario helper and test of this class starts here, with limparPorao set and the same
    /// folder name each time.
    /// </summary>
    static Anfitriao.Anfitriao Carregar(StringWriter saida) => Cena.Carregar001(saida, "parte001-dutos-testes", limparPorao: true);

    /// <summary>
    /// Jogo livre no Skeld: o local impostor ao lado do duto 0 (em -3 -2) arranca a tampa com a mão esquerda e
    /// solta longe do encaixe (o buraco fica aberto); o 1 e o 2 longe. "Só braços" como pedido.
    /// </summary>
    static Anfitriao.Anfitriao TampaArrancada(StringWriter saida, bool soBracos)
    {
        var a = Carregar(saida);
        // Keys or buttons still held from an earlier test would otherwise keep a hand closed or
        // guided when this script starts.
        Cena.SoltarEntrada();
        // SoBracos is applied before the players move. Space closes the hands, Mouse0 guides the
        // left hand to the vent at -3 -2 for 30 frames, drags the lid to -1.5 -2.3 over 40 frames,
        // then the button is released and Space opens the hands, so the lid drops away from its
        // socket.
        foreach (var l in new[] { "cena menu", "partida skeld 3", "papel 0 Impostor", $"ajuste-bracos Ambiente SoBracos {(soBracos ? "true" : "false")}",
                                  "andar 0 -2 -1.3", "andar 1 6 0", "andar 2 6 2", "quadros 30",
                                  "tecla Space", "quadros 2", "mirar -3 -2", "segurar Mouse0", "quadros 30",
                                  "mirar -1.5 -2.3", "quadros 40", "soltar Mouse0", "tecla Space", "quadros 10" })
            Assert.True(a.Executar(l));
        // The helper fails here rather than inside a test if the lid stayed on; every caller
        // assumes an open hole at vent 0.
        Assert.True(Dutos.AbertoDoDuto(0));
        return a;
    }

    /// <summary>
    /// First throws when no arms exist for that player id.
    /// </summary>
    static BracosDoJogador Do(byte id) => Bracos.Todos.First(b => b.Pc.PlayerId == id);

    [Fact]
    public void OImpostorArrancaATampaEEntraNoDutoAoPassarPeloBuraco()
    {
        var saida = new StringWriter();
        var a = TampaArrancada(saida, soBracos: false);
        // Prints the objects whose names start with RaldeVel_, with their positions, into saida,
        // so the assertions below can match positions as text.
        Assert.True(a.Executar("mostrar RaldeVel_"));
        var cena = saida.ToString();
        // A tampa (a cópia solta) longe do encaixe e o buraco no lugar dela; a tampa do jogo escondida.
        Assert.Contains("RaldeVel_buraco  pos=(-3.00, -2.00", cena);
        Assert.DoesNotContain("RaldeVel_tampa  pos=(-3.00, -2.00", cena);
        Assert.False(ShipStatus.Instance.AllVents[0].myRend.enabled);

        // Walking the impostor from -2 -1.3 to -3 -1.64 over 120 frames crosses the hole. As
        // impostor he lands in the vent, and Presos records him as held in vent 0.
        foreach (var l in new[] { "caminhar 0 -3 -1.64 1", "quadros 120" }) Assert.True(a.Executar(l));
        Assert.True(PlayerControl.LocalPlayer.inVent);
        Assert.Equal("impostor caiu no buraco do duto 0 (fingindo)", Dutos.Ultimo);
        Assert.Contains("0 imp duto 0", Presos.Resumo());
    }

    [Fact]
    public void OTripulanteQuePisaNoBuracoFicaPresoAfundaECaiNoPorao()
    {
        var a = TampaArrancada(new StringWriter(), soBracos: false);
        // The fall counter is read first, because the tests of the collection share it and only
        // its growth by one is checked.
        int quedas = Presos.Quedas;
        // After the switch to Crewmate, the same walk into the hole traps the player instead of
        // venting him: he is hidden but not inside the vent, and has already started to sink.
        foreach (var l in new[] { "papel 0 Crewmate", "caminhar 0 -3 -1.64 1", "quadros 120" }) Assert.True(a.Executar(l));
        var eu = Do(0);
        Assert.True(Presos.EstaPreso(eu));
        Assert.False(eu.Pc.Visible);
        Assert.False(eu.Pc.inVent);
        Assert.True(Presos.Afundado(Presos.De(eu)) > 0f);

        // TempoParaCair is in seconds; multiplying by 60 and truncating gives the frames to run,
        // so a value of 2.5 would give 150 frames.
        Assert.True(a.Executar($"quadros {(int)(Presos.TempoParaCair * 60)}"));
        Assert.Equal(quedas + 1, Presos.Quedas);
        Assert.False(Presos.EstaPreso(eu));
        // With the Porao option at its default, the fall message ends with the basement arrow.
        Assert.EndsWith("caiu por completo no duto 0 → porão", Presos.Ultimo);
    }

    [Fact]
    public void SemPoraoQuemCaiuPorCompletoSaiDoDutoPeloBotaoEVoltaAAndar()
    {
        var a = TampaArrancada(new StringWriter(), soBracos: false);
        try
        {
            // Porao is switched off before the fall, so the player who falls stays held with Caiu
            // set instead of being sent on.
            foreach (var l in new[] { "ajuste-bracos Ambiente Porao false", "papel 0 Crewmate", "caminhar 0 -3 -1.64 1", "quadros 120",
                                      $"quadros {(int)(Presos.TempoParaCair * 60)}" })
                Assert.True(a.Executar(l));
            var eu = Do(0);
            Assert.True(Presos.De(eu).Caiu);
            // While held after the fall the player cannot move; only the RaldeVel_arms_sair button
            // releases him and restores movement and visibility.
            Assert.False(eu.Pc.moveable);
            Assert.True(a.Executar("botao RaldeVel_arms_sair"));
            Assert.False(Presos.EstaPreso(eu));
            Assert.True(eu.Pc.Visible);
            Assert.True(eu.Pc.moveable);
        }
        finally { a.Executar("ajuste-bracos Ambiente Porao true"); }
    }

    [Fact]
    public void QuemFechaAMaoNaMaoLevantadaDoPresoEPuxaOTiraDoBuraco()
    {
        var a = TampaArrancada(new StringWriter(), soBracos: false);
        int resgates = Presos.Resgates;
        // The local crewmate stands at -2.2 -0.8, off the hole, while player 1 is walked from -1.5
        // -2.5 into it.
        foreach (var l in new[] { "papel 0 Crewmate", "andar 0 -2.2 -0.8", "andar 1 -1.5 -2.5", "caminhar 1 -3 -1.64 1", "quadros 120" })
            Assert.True(a.Executar(l));
        var preso = Presos.De(Do(1));
        Assert.NotNull(preso);
        // The trapped player's right hand is read after he falls, and the mouse is aimed straight
        // at it; InvariantCulture keeps a dot as the decimal sign in the command text.
        var mao = Do(1).D.Mao;
        foreach (var l in new[] { "tecla Space", "quadros 2", $"mirar {mao.X.ToString(System.Globalization.CultureInfo.InvariantCulture)} {mao.Y.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                                  "segurar Mouse0", "quadros 30" })
            Assert.True(a.Executar(l));
        // Closing the guided hand on that raised hand makes the local player the Salvador of the
        // trapped one.
        Assert.Same(Do(0), preso.Salvador);
        // Pulling the mouse up to -1 0.5 over 40 frames hauls player 1 out of the hole: the rescue
        // count grows by one and he ends visible above y -1.5.
        foreach (var l in new[] { "mirar -1 0.5", "quadros 40", "soltar Mouse0" }) Assert.True(a.Executar(l));
        Assert.Equal(resgates + 1, Presos.Resgates);
        Assert.False(Presos.EstaPreso(Do(1)));
        Assert.True(Do(1).Pc.Visible);
        Assert.True(Do(1).Pc.transform.position.y > -1.5f);
    }

    [Fact]
    public void OEngenheiroEntraPelaHabilidadeSoForaDaRecarga()
    {
        var a = TampaArrancada(new StringWriter(), soBracos: false);
        Assert.True(a.Executar("papel 0 Engineer"));
        // The cast works because the papel command has just given the local player the Engineer
        // role; a 30 s cooldown makes the first fall happen while the ability is recharging.
        var eng = (EngineerRole)PlayerControl.LocalPlayer.Data.Role;
        eng.cooldownSecondsRemaining = 30f;
        foreach (var l in new[] { "caminhar 0 -3 -1.64 1", "quadros 120" }) Assert.True(a.Executar(l));
        // In recharge the engineer is not put into the vent; Dutos.Ultimo records why.
        Assert.False(PlayerControl.LocalPlayer.inVent);
        Assert.StartsWith("engenheiro: duto em recarga", Dutos.Ultimo);

        // Recarregado, ainda em cima do buraco e andando: entra pela habilidade.
        eng.cooldownSecondsRemaining = 0f;
        foreach (var l in new[] { "caminhar 0 -2.9 -1.64 1", "quadros 20" }) Assert.True(a.Executar(l));
        Assert.True(PlayerControl.LocalPlayer.inVent);
        Assert.Equal("engenheiro caiu no buraco e entrou no duto 0", Dutos.Ultimo);
    }

    [Fact]
    public void SoBracosNinguemFicaPresoOBuracoCospeQuemCai()
    {
        var a = TampaArrancada(new StringWriter(), soBracos: true);
        // With SoBracos on, 150 frames let the hole catch and then spit out the crewmate.
        foreach (var l in new[] { "papel 0 Crewmate", "caminhar 0 -3 -1.64 1", "quadros 150" }) Assert.True(a.Executar(l));
        Assert.False(Presos.EstaPreso(Do(0)));
        Assert.Equal("boneco 0 foi cuspido pelo duto", Dutos.Ultimo);
        // A distance above 0.4 from the vent centre at -3 -2 shows he was pushed away from the
        // hole, not left standing on it.
        Assert.True(UnityEngine.Vector2.Distance(PlayerControl.LocalPlayer.GetTruePosition(), new UnityEngine.Vector2(-3, -2)) > 0.4f);
    }

    [Fact]
    public void SemDireitoADutoAMaoNaoArrancaATampaFechada()
    {
        var a = Carregar(new StringWriter());
        // Held inputs are released one by one through Motor.Entrada instead of through
        // Cena.SoltarEntrada.
        foreach (var k in Motor.Entrada.Seguradas.ToArray()) Motor.Entrada.Soltar(k);
        // This is the same tearing script as TampaArrancada, but the local player is a crewmate
        // with no right to vents, so the lid stays closed and the game's vent renderer stays on.
        foreach (var l in new[] { "cena menu", "partida skeld 3", "papel 0 Crewmate", "andar 0 -2 -1.3", "quadros 30",
                                  "tecla Space", "quadros 2", "mirar -3 -2", "segurar Mouse0", "quadros 30",
                                  "mirar -1.5 -2.3", "quadros 40", "soltar Mouse0", "tecla Space", "quadros 2" })
            Assert.True(a.Executar(l));
        Assert.False(Dutos.AbertoDoDuto(0));
        Assert.True(ShipStatus.Instance.AllVents[0].myRend.enabled);
    }

    [Fact]
    public void OAvisoDeLivreTiraDoBuracoQuemOMandou()
    {
        // Presos.cs:127 e :190: quem saiu do buraco avisa com Queda.Livre (Alvo = o duto); quem recebe solta o remetente.
        var a = TampaArrancada(new StringWriter(), soBracos: false);
        foreach (var l in new[] { "papel 0 Crewmate", "andar 1 -1.5 -2.5", "caminhar 1 -3 -1.64 1", "quadros 120" }) Assert.True(a.Executar(l));
        Assert.True(Presos.EstaPreso(Do(1)));
        // Player 1 is the one held in vent 0, so the event names him as Quem and the vent as Alvo.
        var ev = new RaldeVel.Nucleo.Rede.Evento
        {
            Tipo = RaldeVel.Nucleo.Rede.TipoMensagem.Queda, Quem = 1, Alvo = 0, Detalhe = (byte)RedeBracos.Queda.Livre, Seq = 1,
        };
        // The buffer is exactly Evento.Tamanho bytes and the event is written at offset 0, so
        // ReceberDe gets one whole message from player 1.
        var b = new byte[RaldeVel.Nucleo.Rede.Evento.Tamanho];
        ev.Escrever(b, 0);
        // FingirRecebida is on only for this one call and is cleared in finally even if ReceberDe
        // throws, so it does not leak into later tests.
        RedeBracos.FingirRecebida = true;
        try { RedeBracos.ReceberDe(1, b, b.Length); }
        finally { RedeBracos.FingirRecebida = false; }
        // Receiving the Livre notice frees the sender from the hole and shows him again.
        Assert.False(Presos.EstaPreso(Do(1)));
        Assert.True(Do(1).Pc.Visible);
    }

    /// <summary>Jogo livre com o local tripulante junto da porta 0 (em 6 0, aberta), os outros longe.</summary>
    static Anfitriao.Anfitriao NaPorta(StringWriter saida)
    {
        var a = Carregar(saida);
        Cena.SoltarEntrada(mouse: false);
        // The local player at 4.6 0 stands next to door 0 at 6 0 with PortasComResistencia on;
        // players 1 and 2 are moved away from the door.
        foreach (var l in new[] { "cena menu", "partida skeld 3", "papel 0 Crewmate", "ajuste-bracos Ambiente PortasComResistencia true",
                                  "andar 0 4.6 0", "andar 1 -1 0", "andar 2 -1 2", "quadros 30" })
            Assert.True(a.Executar(l));
        return a;
    }

    /// <summary>
    /// The cast to PlainDoor throws if door 0 is of another door type.
    /// </summary>
    static PlainDoor Porta0 => (PlainDoor)ShipStatus.Instance.AllDoors[0];

    [Fact]
    public void AMaoFechadaNaPortaQueFechaASeguraAbertaComORangido()
    {
        var saida = new StringWriter();
        var a = NaPorta(saida);
        // As duas mãos fecham; a direita, parada no vão da porta, a segura.
        foreach (var l in new[] { "tecla Space", "quadros 20", "porta 0 fechar", "quadros 60", "mostrar RaldeVel_sons" })
            Assert.True(a.Executar(l));
        Assert.True(Porta0.IsOpen);
        Assert.Equal("porta 0 segurada (1 mão(s))", Portas.Ultimo);
        Assert.Contains("clipe=RaldeVel_Esforco", saida.ToString());

        // Soltou: a porta fecha.
        foreach (var l in new[] { "tecla Space", "quadros 10" }) Assert.True(a.Executar(l));
        Assert.False(Porta0.IsOpen);
        Assert.Equal("porta 0: soltaram", Portas.Ultimo);
    }

    [Fact]
    public void SemResistenciaAPortaFechaNaMaoEUmaMaoSoCansaEAPortaVence()
    {
        var a = NaPorta(new StringWriter());
        // With resistance off, the closed hands do not hold the door: it closes within 10 frames
        // and Resumo shows no hand resisting.
        foreach (var l in new[] { "ajuste-bracos Ambiente PortasComResistencia false", "tecla Space", "quadros 20", "porta 0 fechar", "quadros 10" })
            Assert.True(a.Executar(l));
        Assert.False(Porta0.IsOpen);
        Assert.Contains("resistindo=0", Portas.Resumo());

        // The door is reopened and resistance turned back on, then 20 frames place the hand before
        // the door is closed again, so this time it is held.
        foreach (var l in new[] { "porta 0 abrir", "ajuste-bracos Ambiente PortasComResistencia true", "quadros 20", "porta 0 fechar", "quadros 10" })
            Assert.True(a.Executar(l));
        Assert.True(Porta0.IsOpen);
        // After 300 more frames the holding hand tires and the door closes.
        Assert.True(a.Executar("quadros 300"));
        Assert.False(Porta0.IsOpen);
        Assert.Equal("porta 0: a porta venceu", Portas.Ultimo);
        // A porta empurrou a mão para fora e a abriu.
        Assert.False(Bracos.Local.D.PegadaFechada);
    }

    /// <summary>Jogo livre com o local tripulante na Cafeteria, junto dos enfeites (a cadeira em 0.5 -1.5, o caixote em -1.5 1.5).</summary>
    static Anfitriao.Anfitriao NaCafeteria(StringWriter saida, string ondeEu)
    {
        var a = Carregar(saida);
        Cena.SoltarEntrada(mouse: false);
        // The local crewmate goes to the given spot in the Cafeteria; player 1 at -1.5 -1.5 is the
        // one the chair test throws at, and player 2 is far away.
        foreach (var l in new[] { "cena menu", "partida skeld 3", "papel 0 Crewmate", $"andar 0 {ondeEu}", "andar 1 -1.5 -1.5", "andar 2 6 2", "quadros 30" })
            Assert.True(a.Executar(l));
        return a;
    }

    /// <summary>
    /// Inactive renderers are included; Single throws unless exactly one renderer under the ship
    /// has that name.
    /// </summary>
    static UnityEngine.SpriteRenderer Enfeite(string nome) =>
        ShipStatus.Instance.GetComponentsInChildren<UnityEngine.SpriteRenderer>(true).Single(r => r.name == nome);

    [Fact]
    public void AMaoArrancaACadeiraEJogaNoOutroQueEmpurradoEElaVoltaOitoSegundosDepoisDeParar()
    {
        var saida = new StringWriter();
        // Standing at 1.2 -1 puts the chair at 0.5 -1.5 in reach and player 1 to the left in the
        // path of the throw.
        var a = NaCafeteria(saida, "1.2 -1");
        int acertos = Decoracoes.Acertos, voltaram = Decoracoes.Voltaram;
        var x1 = Do(1).Pc.transform.position.x;
        foreach (var l in new[] { "tecla Space", "quadros 2", "mirar 0.5 -1.5", "segurar Mouse0", "quadros 30", "mostrar RaldeVel_decoracao" })
            Assert.True(a.Executar(l));
        // The original chair is hidden while the loose copy, printed near x 0, stands in for it.
        Assert.False(Enfeite("cafeteria_chair").enabled);
        Assert.Contains("RaldeVel_decoracao  pos=(0.", saida.ToString());
        Assert.Equal("arrancou cafeteria_chair (peso 1.0)", Decoracoes.Ultimo);

        // Embalo para trás e a mão abre no meio da varrida para o 1.
        foreach (var l in new[] { "mirar 1.6 -0.6", "quadros 15", "mirar -0.6 -1.5", "quadros 4", "tecla Space", "quadros 30", "soltar Mouse0" })
            Assert.True(a.Executar(l));
        // The copy hits player 1 once and pushes him more than 0.2 to the left.
        Assert.Equal(acertos + 1, Decoracoes.Acertos);
        Assert.True(Do(1).Pc.transform.position.x < x1 - 0.2f);

        // 560 frames cover the eight seconds (480 frames at 60 per second) after the chair comes
        // to rest, plus the time it flies and slides.
        Assert.True(a.Executar("quadros 560"));
        Assert.Equal(voltaram + 1, Decoracoes.Voltaram);
        Assert.True(Enfeite("cafeteria_chair").enabled);
        // Once the chair is back, the loose copy is gone from the scene.
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<UnityEngine.SpriteRenderer>().Where(r => r.name == "RaldeVel_decoracao"));
    }

    [Fact]
    public void ComOConsertoNaReuniaoOCaixoteLargadoSoVoltaNaReuniaoESemOColisorAteLa()
    {
        var a = NaCafeteria(new StringWriter(), "-0.5 0.9");
        // Repair at the meeting replaces the eight-second return; the finally puts Oito back for
        // the other tests.
        OpcoesDoAnfitriao.CfgConserto.Value = (int)OpcoesDoAnfitriao.Conserto.Reuniao;
        try
        {
            // The collider is fetched before the crate is torn off, while the renderer can still
            // be found by name.
            var colisor = Enfeite("crate").GetComponent<UnityEngine.BoxCollider2D>();
            // The crate at -1.5 1.5 is grabbed, carried to -1.2 0.6 and dropped, then 600 frames
            // run, longer than the eight-second return, to show that it does not come back early.
            foreach (var l in new[] { "tecla Space", "quadros 2", "mirar -1.5 1.5", "segurar Mouse0", "quadros 30", "mirar -1.2 0.6", "quadros 40",
                                      "tecla Space", "quadros 10", "soltar Mouse0", "quadros 600" })
                Assert.True(a.Executar(l));
            Assert.False(Enfeite("crate").enabled);
            Assert.False(colisor.enabled);

            // Starting and ending a meeting puts the crate back and turns its renderer and
            // collider on again.
            foreach (var l in new[] { "reuniao", "quadros 2", "reuniao fim" }) Assert.True(a.Executar(l));
            Assert.Equal("reunião: os objetos voltaram pro lugar", Decoracoes.Ultimo);
            Assert.True(Enfeite("crate").enabled);
            Assert.True(colisor.enabled);
        }
        finally { OpcoesDoAnfitriao.CfgConserto.Value = (int)OpcoesDoAnfitriao.Conserto.Oito; }
    }

    [Fact]
    public void AMaoArrancaACameraDeSegurancaEAEncostaNaParedeEATelaAMostraLa()
    {
        var saida = new StringWriter();
        // At 0.4 3.1 the hand reaches camera 0 at 0 3.5.
        var a = NaCafeteria(saida, "0.4 3.1");
        var cam = ShipStatus.Instance.AllCameras[0];
        foreach (var l in new[] { "tecla Space", "quadros 2", "mirar 0 3.5", "segurar Mouse0", "quadros 30" }) Assert.True(a.Executar(l));
        Assert.Equal("arrancou a câmera 0 (Cafeteria)", CamerasDeSeguranca.Ultimo);
        // The camera is carried to -0.5 3.9 and released against the top wall.
        foreach (var l in new[] { "mirar -0.5 3.9", "quadros 40", "tecla Space", "quadros 10", "soltar Mouse0" }) Assert.True(a.Executar(l));
        // Encostada na parede de cima (em y 4), onde a mão a soltou.
        Assert.StartsWith("colocou a câmera 0 na parede", CamerasDeSeguranca.Ultimo);
        Assert.InRange(cam.transform.position.y, 3.8f, 3.95f);
        Assert.True(cam.transform.position.x < -0.1f);

        foreach (var l in new[] { "cameras", "quadros 2", "mostrar SurveillanceMinigame/Camera 0" }) Assert.True(a.Executar(l));
        // Formatted with InvariantCulture and two decimals to match the host's printed "pos=(x, y"
        // text, which ties the screen view to the camera's new place.
        Assert.Contains(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"SurveillanceMinigame/Camera 0  pos=({cam.transform.position.x:0.00}, {cam.transform.position.y:0.00}"), saida.ToString());
        // Closes the surveillance minigame, so no screen stays open for later tests.
        Assert.True(a.Executar("fechar"));
    }

    [Fact]
    public void ATelaAbertaAcompanhaACameraQueOutroMudaEAReuniaoDevolveTodas()
    {
        var a = NaCafeteria(new StringWriter(), "2 0");
        foreach (var l in new[] { "cameras", "quadros 2" }) Assert.True(a.Executar(l));
        // The test follows the second Camera component under the open minigame, inactive ones
        // included.
        var vista = Minigame.Instance.GetComponentsInChildren<UnityEngine.Camera>(true)[1];
        var antes = vista.transform.position;
        int telas = CamerasDeSeguranca.TelasAtualizadas;
        // O 1 põe a câmera 1 (em 24 3.5) noutro ponto: o evento que o cliente dele manda.
        var ev = new RaldeVel.Nucleo.Rede.Evento
        {
            Tipo = RaldeVel.Nucleo.Rede.TipoMensagem.CameraDeSeguranca, Quem = 1, Alvo = 1, Detalhe = 2, Seq = 1,
            A = RaldeVel.Nucleo.Rede.Evento.Q(23f), B = RaldeVel.Nucleo.Rede.Evento.Q(2.5f),
        };
        // Sent as player 1's client would send it, behind FingirRecebida, which is reset in
        // finally.
        var b = new byte[RaldeVel.Nucleo.Rede.Evento.Tamanho];
        ev.Escrever(b, 0);
        RedeBracos.FingirRecebida = true;
        try { RedeBracos.ReceberDe(1, b, b.Length); }
        finally { RedeBracos.FingirRecebida = false; }
        Assert.True(a.Executar("quadros 2"));
        Assert.Equal(telas + 1, CamerasDeSeguranca.TelasAtualizadas);
        // The camera moves from 24 3.5 to 23 2.5, so the open screen's view shifts by -1 on each
        // axis, checked to two decimals.
        Assert.Equal(antes.x - 1f, vista.transform.position.x, 2);
        Assert.Equal(antes.y - 1f, vista.transform.position.y, 2);

        // The screen is closed first; the meeting then puts every camera back, and camera 1
        // returns to 24 3.5.
        foreach (var l in new[] { "fechar", "reuniao", "quadros 2", "reuniao fim" }) Assert.True(a.Executar(l));
        Assert.Equal("reunião: as câmeras voltaram", CamerasDeSeguranca.Ultimo);
        Assert.Equal(new UnityEngine.Vector3(24f, 3.5f, 0f), ShipStatus.Instance.AllCameras[1].transform.position);
    }

    /// <summary>A mão do painel agarra a alavanca do lixo (em 1.35 0.95 do painel, no meio da tela) e a puxa até embaixo, aos poucos.</summary>
    static readonly string[] PuxarAAlavanca =
    {
        "mirar 1.35 0.95", "quadros 40", "segurar Mouse0", "quadros 5", "mirar 1.35 0.6", "quadros 10", "mirar 1.35 0.2", "quadros 10",
        "mirar 1.35 -0.2", "quadros 10", "mirar 1.35 -0.6", "quadros 10", "mirar 1.35 -1.0", "quadros 10", "mirar 1.35 -1.4", "quadros 80", "soltar Mouse0",
    };

    [Fact]
    public void OMinijogoDoLixoViraOPainelEOBracoPuxaAAlavancaEConcluiATarefa()
    {
        // At 0 2.4 the local player is next to the garbage console at 0 3.
        var a = NaCafeteria(new StringWriter(), "0 2.4");
        int feitas = TarefasComBraco.Feitas;
        foreach (var l in new[] { "minijogo lixo", "quadros 3" }) Assert.True(a.Executar(l));
        // O minijogo do jogo fechou; o painel dos braços abriu no lugar.
        Assert.Null(Minigame.Instance);
        Assert.Equal("abriu Lixo com o braço", TarefasComBraco.Ultimo);
        var tarefa = PlayerControl.LocalPlayer.GetComponentsInChildren<NormalPlayerTask>().Single(t => t.TaskType == TaskTypes.EmptyGarbage);
        Assert.False(tarefa.IsComplete);

        // The lever is pulled down step by step, then 60 more frames let the task complete, the
        // panel close and movement return.
        foreach (var l in PuxarAAlavanca.Concat(new[] { "quadros 60" })) Assert.True(a.Executar(l));
        Assert.Equal(feitas + 1, TarefasComBraco.Feitas);
        Assert.True(tarefa.IsComplete);
        Assert.False(TarefasComBraco.Aberta);
        Assert.True(PlayerControl.LocalPlayer.moveable);
    }

    [Fact]
    public void OImpostorFingeATarefaNoConsoleSemTarefaDeVerdadeEOEscDesisteDaTarefa()
    {
        var a = NaCafeteria(new StringWriter(), "0 2.4");
        // Both counters are read first, because the faked run may raise only Fingidas and leave
        // Feitas unchanged.
        int fingidas = TarefasComBraco.Fingidas, feitas = TarefasComBraco.Feitas;
        // A mão fechada no console do lixo da Cafeteria (em 0 3).
        foreach (var l in new[] { "papel 0 Impostor", "quadros 2", "tecla Space", "quadros 2", "mirar 0 3", "segurar Mouse0", "quadros 30", "soltar Mouse0", "quadros 2" })
            Assert.True(a.Executar(l));
        // As impostor, closing the hand on the console opens the panel in faking mode, since there
        // is no real task behind it.
        Assert.Equal("fingindo Lixo com o braço", TarefasComBraco.Ultimo);
        foreach (var l in PuxarAAlavanca.Concat(new[] { "quadros 60" })) Assert.True(a.Executar(l));
        Assert.Equal(fingidas + 1, TarefasComBraco.Fingidas);
        Assert.Equal(feitas, TarefasComBraco.Feitas);

        // O tripulante que desiste com Esc: o painel fecha e a tarefa fica como estava.
        foreach (var l in new[] { "papel 0 Crewmate", "minijogo lixo", "quadros 3", "tecla Escape", "quadros 2" }) Assert.True(a.Executar(l));
        Assert.False(TarefasComBraco.Aberta);
        Assert.Equal(feitas, TarefasComBraco.Feitas);
        // After Esc the real garbage task is still incomplete.
        Assert.False(PlayerControl.LocalPlayer.GetComponentsInChildren<NormalPlayerTask>().Single(t => t.TaskType == TaskTypes.EmptyGarbage).IsComplete);
    }
}
