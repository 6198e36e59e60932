using System.IO;
using System.Linq;
using RaldeVel.Jogo;
using RaldeVel.Nucleo;
using Xunit;

namespace Testes;

/// <summary>
/// As mãos do 001 pelo anfitrião: paredes e portas fechadas param a mão, o braço-corda contorna a parede,
/// o escuro em volta do duto proibido, o tapa no braço de quem segura solta, a manga da roupa ou dos ajustes,
/// a faca dos outros e a de dentro do duto, o celular (arrastar, gesto de dois dedos, canhoto, editor do
/// HUD) e o agarrão longe demais recusado.
/// </summary>
[Collection("cena")]
public class Parte001MaosTestes
{
    static Anfitriao.Anfitriao Carregar(StringWriter saida)
    {
        var a = Cena.Carregar001(saida, "parte001-maos-testes");
        // Nenhuma tecla nem dedo de um teste anterior; o mouse no meio da tela.
        Cena.SoltarEntrada(toques: true);
        return a;
    }

    /// <summary>
    /// Partida livre com três tripulantes: eu no ponto dado, os outros longe. Uns quadros no menu antes, como
    /// no jogo: sem a nave, os braços (ainda na folga de 4 s) esquecem as tampas dos dutos da partida anterior.
    /// </summary>
    static Anfitriao.Anfitriao Partida(StringWriter saida, string ondeEu, string ondeO1 = "-3 2", params string[] antes)
    {
        var a = Carregar(saida);
        foreach (var l in antes.Concat(new[] { "cena menu", "quadros 5", "partida skeld 3", "papel 0 Crewmate", $"andar 0 {ondeEu}", $"andar 1 {ondeO1}",
                                               "andar 2 -3 -2", "quadros 30" }))
            Assert.True(a.Executar(l));
        return a;
    }

    static BracosDoJogador Do(byte id) => Bracos.Todos.First(b => b.Pc.PlayerId == id);

    [Fact]
    public void AParedeEAPortaFechadaParamAMao()
    {
        var a = Partida(new StringWriter(), "-4.8 2.5");
        // A parede da esquerda da sala está em x = -5, de y = 1 a 4; entre -1 e 1 fica o vão do corredor.
        foreach (var l in new[] { "mirar -7 2.5", "segurar Mouse0", "quadros 40" }) Assert.True(a.Executar(l));
        Assert.True(Do(0).E.Controlado);
        Assert.True(Do(0).E.Mao.X > -5.3f);
        foreach (var l in new[] { "andar 0 -4.8 0", "mirar -7 0", "quadros 40" }) Assert.True(a.Executar(l));
        Assert.True(Do(0).E.Mao.X < -5.5f);
        // A porta 0 fecha o corredor entre x = 5 e 7: fechada, a mão para antes; aberta, passa.
        foreach (var l in new[] { "soltar Mouse0", "andar 0 4.7 0", "porta 0 fechar", "quadros 10", "mirar 8 0", "segurar Mouse0", "quadros 40" })
            Assert.True(a.Executar(l));
        Assert.True(Do(0).E.Mao.X < 5f);
        foreach (var l in new[] { "porta 0 abrir", "quadros 40", "soltar Mouse0" }) Assert.True(a.Executar(l));
        Assert.True(Do(0).E.Mao.X > 5.05f);
    }

    [Fact]
    public void ComBracosInfinitosOBracoViraCordaEContornaAParede()
    {
        var a = Partida(new StringWriter(), "1 -2");
        try
        {
            // O ponto (9, 3) fica na sala vizinha, atrás da parede x = 7: a ponta da corda só anda onde a linha
            // até o mouse está livre, então o mouse a leva pelo corredor e depois sobe.
            foreach (var l in new[] { "ajuste-bracos Sala ModoCaos true", "ajuste-bracos Sala BracosInfinitos true", "quadros 2",
                                      "mirar 9 3", "segurar Mouse0", "quadros 60" })
                Assert.True(a.Executar(l));
            var e = Do(0).E;
            Assert.True(float.IsPositiveInfinity(e.CordaMax));
            Assert.True(e.Mao.X < 7f);
            foreach (var l in new[] { "mirar 6 0", "quadros 60", "mirar 8.5 0", "quadros 60", "mirar 9 3", "quadros 60" }) Assert.True(a.Executar(l));
            Assert.True(V2.Dist(e.Mao, new V2(9f, 3f)) < 0.4f);
            Assert.True(Interacoes.Paredes.Livre(e.Ombro + e.Chao, e.Mao + e.Chao) < 1f);
            // Sem os braços infinitos a corda acaba e a mão volta para perto do corpo.
            foreach (var l in new[] { "ajuste-bracos Sala BracosInfinitos false", "quadros 60" }) Assert.True(a.Executar(l));
            Assert.Equal(0f, e.CordaMax);
            Assert.True(e.Mao.X < 4f);
        }
        finally
        {
            a.Executar("soltar Mouse0");
            a.Executar("ajuste-bracos Sala ModoCaos false");
            a.Executar("ajuste-bracos Sala BracosInfinitos false");
        }
    }

    [Fact]
    public void OTripulanteNoDutoFicaNoEscuroEOImpostorNao()
    {
        var saida = new StringWriter();
        var a = Partida(saida, "-3 -2");
        foreach (var l in new[] { "duto 0", "quadros 20", "mostrar RaldeVel_escuro" }) Assert.True(a.Executar(l));
        Assert.Contains("RaldeVel_escuro  pos=(-3.00, -2.00", saida.ToString());
        // no duto, o usar e o denunciar encolhem; fora dele, voltam ao tamanho
        Assert.Equal(UnityEngine.Vector3.zero, HudManager.Instance.UseButton.transform.localScale);
        foreach (var l in new[] { "duto sair", "quadros 5" }) Assert.True(a.Executar(l));
        Assert.Equal(UnityEngine.Vector3.one, HudManager.Instance.UseButton.transform.localScale);
        Assert.Equal(UnityEngine.Vector3.one, HudManager.Instance.ReportButton.transform.localScale);
        foreach (var l in new[] { "papel 0 Impostor", "duto 0", "quadros 20" }) Assert.True(a.Executar(l));
        Assert.False(UnityEngine.GameObject.Find("RaldeVel_escuro")?.activeInHierarchy ?? false);
    }

    [Fact]
    public void DoisTapasNoBracoDeQuemMeSeguraMeSoltam()
    {
        var a = Partida(new StringWriter(), "0 0", "1.1 0");
        var ele = Do(1);
        int escapes = Interacoes.Escapes;
        ele.E.PegadaFechada = true;
        Interacoes.AgarradoPorOutro(ele, ele.E, new V2(0.25f, 0f));
        Assert.True(a.Executar("quadros 10"));
        Assert.True(Interacoes.MeSegura(ele));
        // A mão direita (botão direito) passa rápido, de cima para baixo e de volta, pelo braço dele.
        foreach (var l in new[] { "mirar 0.6 0.7", "segurar Mouse1", "quadros 20", "mirar 0.6 -0.7", "quadros 20", "mirar 0.6 0.7", "quadros 20" })
            Assert.True(a.Executar(l));
        Assert.True(a.Executar("soltar Mouse1"));
        Assert.Equal(escapes + 1, Interacoes.Escapes);
        Assert.False(Interacoes.MeSegura(ele));
    }

    [Fact]
    public void AgarrarLongeDemaisERecusadoPelaDistancia()
    {
        var a = Partida(new StringWriter(), "0 0", "1.5 0");
        int antes = Interacoes.Agarroes;
        // A recusa é o último evento do quadro em que as mãos fecham (um tapa de depois o troca: na suíte inteira
        // já se viu um tapa no 1 à velocidade máxima logo depois, de origem não achada).
        foreach (var l in new[] { "tecla Space", "quadros 2" }) Assert.True(a.Executar(l));
        Assert.Equal(antes, Interacoes.Agarroes);
        Assert.StartsWith("agarrar recusado: ForaDeAlcance", Interacoes.UltimoEvento);
    }

    [Fact]
    public void AMangaVemDaRoupaOuDaCorEscolhidaNosAjustes()
    {
        var saida = new StringWriter();
        var a = Partida(saida, "0 0");
        string Cores()
        {
            saida.GetStringBuilder().Clear();
            Assert.True(a.Executar("mostrar RaldeVel_E_0"));
            return saida.ToString();
        }
        try
        {
            // Sem roupa, sem manga: só a cor do boneco (vermelho) e a sombra.
            Assert.DoesNotContain("ffffff", Cores());
            // A roupa (figura branca): a manga sai branca.
            foreach (var l in new[] { "roupa 0 - skin_Police - -", "quadros 120" }) Assert.True(a.Executar(l));
            Assert.Contains("ffffff", Cores());
            // Nos ajustes, a manga na segunda cor do jogo.
            foreach (var l in new[] { "ajuste-bracos Aparencia CorDaManga 3", "quadros 10" }) Assert.True(a.Executar(l));
            var c = Palette.PlayerColors[1];
            string cor = $"{c.r:x2}{c.g:x2}{c.b:x2}";
            var cena = Cores();
            Assert.Contains(cor, cena);
            Assert.DoesNotContain("ffffff", cena);
            // Sem manga.
            foreach (var l in new[] { "ajuste-bracos Aparencia CorDaManga 1", "quadros 10" }) Assert.True(a.Executar(l));
            cena = Cores();
            Assert.DoesNotContain(cor, cena);
            Assert.DoesNotContain("ffffff", cena);
        }
        finally { a.Executar("ajuste-bracos Aparencia CorDaManga 0"); }
    }

    [Fact]
    public void AFacaSacadaDeOutroJogadorChegaPelaRedeEEDesenhadaNaMaoDele()
    {
        var saida = new StringWriter();
        var a = Partida(saida, "0 0", "1.5 0");
        foreach (var l in new[] { "estado-bracos 1 ControlaE,PegadaE,Faca,FacaE", "quadros 5", "mostrar RaldeVel_faca_1" }) Assert.True(a.Executar(l));
        Assert.True(Do(1).FacaRemota);
        var faca = Motor.Laco.Objetos().First(g => g.name == "RaldeVel_faca_1");
        Assert.True(faca.activeSelf);
        Assert.True(V2.Dist(new V2(faca.transform.position.x, faca.transform.position.y), Do(1).E.Mao) < 0.3f);
        // Sem estado novo por 2 s, a faca some.
        Assert.True(a.Executar("quadros 150"));
        Assert.False(faca.activeSelf);
    }

    [Fact]
    public void DeDentroDoDutoAFacaMataQuemEstaPresoNoMesmoBuraco()
    {
        var a = Partida(new StringWriter(), "-3 -2", "-2 -2", "ajuste-bracos Ambiente SoBracos false");
        try
        {
            int kills = Faca.Kills;
            foreach (var l in new[] { "papel 0 Impostor", "duto 0", "quadros 20", "tecla F", "quadros 30" }) Assert.True(a.Executar(l));
            Assert.True(Faca.Sacada);
            Assert.False(Faca.NaEsquerda);
            // Antes, o 2, impostor, caiu como boneco no mesmo buraco (o que o boneco de outro PC faz); depois o 1
            // (o que a queda do tripulante faz). A faca não mata o outro impostor.
            Assert.True(a.Executar("papel 2 Impostor"));
            var duto = Dutos.VentPorId(0, out var lugar);
            Presos.Prender(Do(2), duto, lugar, false);
            Presos.Prender(Do(1), duto, lugar, false);
            Assert.True(Presos.EstaPreso(Do(1)));
            // A mão da faca (a direita, botão direito) sacode dentro do duto.
            foreach (var l in new[] { "mirar -3.5 -2", "segurar Mouse1", "quadros 10", "mirar -2.5 -2", "quadros 10", "soltar Mouse1" })
                Assert.True(a.Executar(l));
            Assert.Equal(kills + 1, Faca.Kills);
            Assert.True(Do(1).Pc.Data.IsDead);
            Assert.False(Do(2).Pc.Data.IsDead);
        }
        finally { a.Executar("ajuste-bracos Ambiente SoBracos true"); }
    }

    /// <summary>Partida livre no celular, com o local no meio e o 1 perto.</summary>
    static Anfitriao.Anfitriao NoCelular(StringWriter saida)
    {
        var a = Carregar(saida);
        foreach (var l in new[] { "cena menu", "quadros 5", "celular", "partida skeld 3", "papel 0 Crewmate", "andar 0 0 0", "andar 1 -3 2", "andar 2 -3 -2",
                                  "quadros 30" })
            Assert.True(a.Executar(l));
        return a;
    }

    [Fact]
    public void NoCelularArrastarNaTelaGuiaOBracoDaquelaMetadeEOCanhotoTroca()
    {
        var a = NoCelular(new StringWriter());
        try
        {
            // Um dedo na metade esquerda, acima dos analógicos, arrasta para a esquerda: o braço esquerdo vai junto.
            float x0 = Do(0).E.Mao.X;
            foreach (var l in new[] { "dedo 1 700 700", "dedo 1 600 700", "dedo 1 500 700", "quadros 20" }) Assert.True(a.Executar(l));
            Assert.True(Do(0).E.Controlado);
            Assert.False(Do(0).D.Controlado);
            Assert.True(Do(0).E.Mao.X < x0 - 0.3f);
            Assert.True(a.Executar("tirar 1"));
            // Canhoto: a mesma metade da tela guia o braço direito.
            Ajustes.Canhoto.Value = true;
            foreach (var l in new[] { "quadros 20", "dedo 1 700 700", "dedo 1 600 700", "quadros 5" }) Assert.True(a.Executar(l));
            Assert.True(Do(0).D.Controlado);
            Assert.False(Do(0).E.Controlado);
            Assert.True(a.Executar("tirar 1"));
        }
        finally
        {
            Ajustes.Canhoto.Value = false;
            a.Executar("celular nao");
        }
    }

    [Fact]
    public void NoCelularOsDoisDedosSubindoJuntosFechamAsMaos()
    {
        var a = NoCelular(new StringWriter());
        try
        {
            foreach (var l in new[] { "dedo 1 700 650", "dedo 2 1300 650", "dedo 1 700 750", "dedo 2 1300 750" }) Assert.True(a.Executar(l));
            // Subiram só 9% da tela: ainda não.
            Assert.False(Do(0).E.PegadaFechada);
            foreach (var l in new[] { "dedo 1 700 850", "dedo 2 1300 850" }) Assert.True(a.Executar(l));
            Assert.True(Do(0).E.PegadaFechada && Do(0).D.PegadaFechada);
            Assert.Equal("AGARRAR: fechou as mãos", AgarrarAlvo.Ultimo);
            foreach (var l in new[] { "tirar 1", "tirar 2" }) Assert.True(a.Executar(l));
        }
        finally { a.Executar("celular nao"); }
    }

    [Fact]
    public void NoCelularOEditorDoHudMudaOAnalogicoEAbertoIgnoraOsDedos()
    {
        var a = NoCelular(new StringWriter());
        try
        {
            float raio = HudCelular.Entrada.E.Raio;
            foreach (var l in new[] { "editor-hud fechado arms_analogico_e:-3:1:1.5:0.5", "quadros 2" }) Assert.True(a.Executar(l));
            var onde = HudManager.Instance.UICamera.WorldToScreenPoint(new UnityEngine.Vector3(-3f, 1f, 0f));
            var e = HudCelular.Entrada.E;
            Assert.Equal(onde.x, e.Centro.X, 1f);
            Assert.Equal(onde.y, e.Centro.Y, 1f);
            Assert.Equal(raio * 1.5f, e.Raio, 0.01f);
            Assert.Equal(0.5f, e.Opacidade);
            // Com o editor aberto o dedo no analógico não guia o braço.
            foreach (var l in new[] { "editor-hud aberto", $"dedo 1 {e.Centro.X:0} {e.Centro.Y:0}", $"dedo 1 {e.Centro.X + 80:0} {e.Centro.Y:0}", "quadros 5" })
                Assert.True(a.Executar(l));
            Assert.False(Do(0).E.Controlado);
            Assert.True(a.Executar("tirar 1"));
        }
        finally
        {
            a.Executar("editor-hud fechado");
            a.Executar("celular nao");
        }
    }
}
