/*
 * Unit tests for the engine-free core: arm mesh counts and assembly, arm physics against a target
 * and a wall, the rope snaking around a wall, the binary state and event frames with their
 * validation, the per-player rate limiter, the strength meter and the touch stick. Each test
 * builds its own objects, except the shared wall helper, and checks results after stepping them at
 * 1/60 s.
 */
using System;
using RaldeVel.Nucleo;
using RaldeVel.Nucleo.Rede;
using Xunit;

namespace Testes;

/// <summary>Uma parede vertical em x = X, entre Y0 e Y1 (só para os testes do núcleo).</summary>
sealed class ParedeVertical : IParedes
{
    /// <summary>
    /// The wall is the segment x = X from Y0 to Y1; the default ±10 covers any test that sets only
    /// X.
    /// </summary>
    public float X, Y0 = -10f, Y1 = 10f;
    /// <summary>
    /// Returns the fraction of the move from de to para that can be made before touching the wall,
    /// or 1 when the move does not cross it.
    /// </summary>
    public float Livre(V2 de, V2 para)
    {
        // A positive product means both ends lie on the same side. A vertical move never crosses,
        // even along the wall line. An end exactly on x = X gives 0 and counts as crossing.
        if ((de.X - X) * (para.X - X) > 0f || de.X == para.X) return 1f;
        // Fraction of the way where the segment meets x = X; for de.X = 0, para.X = 0.4 and X =
        // 0.25 it is 0.625.
        float t = (X - de.X) / (para.X - de.X);
        float y = de.Y + (para.Y - de.Y) * t;
        // A crossing outside Y0..Y1 passes freely; otherwise the move stops just short, so 0.625
        // becomes 0.624.
        return y < Y0 || y > Y1 ? 1f : Math.Clamp(t - 0.001f, 0f, 1f);
    }
}

public class MalhaDoBracoTestes
{
    /// <summary>
    /// In each row the point count exceeds the triangle count by 47.
    /// </summary>
    [Theory]
    [InlineData(Qualidade.Baixa, 503, 456)]
    [InlineData(Qualidade.Media, 733, 686)]   // o exemplo do comentário
    [InlineData(Qualidade.Alta, 1005, 958)]
    public void ContagensPorQualidadeEMontarPreencheTudo(Qualidade q, int pontos, int triangulos)
    {
        var m = new MalhaDoBraco(q);
        Assert.Equal(pontos, m.NumPontos);
        // Tri holds three point indices per triangle.
        Assert.Equal(triangulos * 3, m.Tri.Length);
        // Montar lança se a topologia não bater; com luva a malha é outra e também precisa fechar.
        foreach (var malha in new[] { m, new MalhaDoBraco(q, 0, comLuva: true) })
        {
            var pose = new PoseDesenho
            {
                Ombro = new V2(0, 0), C1 = new V2(0.1f, -0.1f), C2 = new V2(0.3f, -0.1f), Mao = new V2(0.4f, 0),
                DirMao = new V2(1, 0), SombraDir = new V2(0, -1), Escala = 1, Lado = 1, Fechamento = 0.5f,
                Manga = 0.2f, MangaMax = 0.9f, Luva = malha.ComLuva ? Aparencia.LuvaClassica : Aparencia.SemLuva,
                TemCorpo = true, CorpoCentro = new V2(-0.2f, 0), CorpoRx = 0.3f, CorpoRy = 0.4f,
            };
            // Each mesh, with and without glove, is assembled with a pose whose Luva matches it.
            malha.Montar(new PerfilDoBraco(), in pose);
            // Every triangle index must name an existing point.
            Assert.All(malha.Tri, i => Assert.InRange(i, 0, malha.NumPontos - 1));
            Assert.All(malha.X, x => Assert.True(float.IsFinite(x)));
        }
    }
}

public class BracoFisicaTestes
{
    /// <summary>
    /// Drives the arm at 60 Hz toward a fixed target with the shoulder at the origin, using default
    /// profile, model and tuning each frame.
    /// </summary>
    static void Andar(BracoFisica b, V2 alvo, int quadros)
    {
        var e = new EntradaDoBraco { Controlado = true, Alvo = alvo };
        for (int i = 0; i < quadros; i++)
            b.Passo(1f / 60f, new V2(0, 0), V2.Zero, 1f, e, new PerfilDoBraco(), new BracoDeBorracha(), new AjustesDeFisica());
    }

    [Fact]
    public void MaoChegaAoAlvoEParaNaParede()
    {
        var livre = new BracoFisica(1);
        Andar(livre, new V2(0.4f, 0.1f), 120);
        // 120 frames is two seconds, enough for the hand to settle within 0.03.
        Assert.True(V2.Dist(livre.Mao, new V2(0.4f, 0.1f)) < 0.03f, $"mão em {livre.Mao.X},{livre.Mao.Y}");

        // The wall at x = 0.25 lies between the shoulder and the target at x = 0.4.
        var barrado = new BracoFisica(1) { Paredes = new ParedeVertical { X = 0.25f } };
        Andar(barrado, new V2(0.4f, 0.1f), 120);
        // A mão pode entrar 0,04 (escala 1) na parede, não mais.
        Assert.InRange(barrado.Mao.X, 0.2f, 0.25f + 0.04f);
        Assert.True(barrado.BateuParede);
    }

    [Fact]
    public void AlvoLongeEsticaAteOTetoDoModelo()
    {
        var b = new BracoFisica(-1);
        Andar(b, new V2(-5f, 0f), 240);
        // AlcanceMax gives the model's longest stretch for these arguments; a target 5 away cannot
        // be reached.
        float teto = new BracoDeBorracha().AlcanceMax(new PerfilDoBraco(), 1f, 1f);
        Assert.InRange(V2.Dist(b.Mao, new V2(0, 0)), 0.52f, teto + 0.001f);
        // Pulling past the reach leaves measurable tension.
        Assert.True(b.Tensao > 0.3f);
    }
}

public class CordaTestes
{
    [Fact]
    public void CobraContornaAParedeSemAtravessar()
    {
        // The wall spans y from -1 to 1, so a path at y = 1.5 clears it.
        var parede = new ParedeVertical { X = 1f, Y0 = -1f, Y1 = 1f };
        var corda = new Corda();
        var ombro = new V2(0, 0);
        V2 mao = ombro;
        // O alvo sobe, passa por cima da parede e desce do outro lado.
        foreach (var alvo in new[] { new V2(0, 1.5f), new V2(2, 1.5f), new V2(2, 0) })
            for (int i = 0; i < 120; i++)
            {
                // The hand eases 10% of the remaining way each frame instead of jumping to the
                // target.
                var passo = V2.Lerp(mao, alvo, 0.1f);
                // While extension is requested, the rope must report itself active every frame.
                mao = corda.PassoCobra(1f / 60f, ombro, passo, true, 20f, 0.05f, 3f, 0.1f, parede, V2.Zero, out bool ativa);
                Assert.True(ativa);
            }
        Assert.True(V2.Dist(mao, new V2(2, 0)) < 0.1f, $"a mão ficou em {mao.X},{mao.Y}");
        // Livre returns exactly 1 only when a segment does not cross the wall span, so no link
        // between neighbouring nodes may pass through it.
        for (int i = 1; i < corda.Nos; i++)
            Assert.Equal(1f, parede.Livre(corda.P[i - 1], corda.P[i]));
        // Recolhida, a corda volta ao ombro e desliga.
        bool ainda = true;
        // Retracting, the loop runs up to 600 frames and stops as soon as the rope reports
        // inactive.
        for (int i = 0; i < 600 && ainda; i++) corda.PassoCobra(1f / 60f, ombro, mao, false, 20f, 0.05f, 3f, 0.1f, parede, V2.Zero, out ainda);
        Assert.False(ainda);
    }
}

public class QuadrosTestes
{
    [Fact]
    public void EstadoCompactoIdaEVolta()
    {
        var e = new EstadoCompacto
        {
            Jogador = 7, Seq = 200, Bits = BitsDoEstado.ControlaE | BitsDoEstado.FacaE,
            AnguloE = EstadoCompacto.QuantAngulo(-MathF.PI / 2), AlcanceE = EstadoCompacto.QuantAlcance(3f),
            AnguloD = EstadoCompacto.QuantAngulo(0.5f), AlcanceD = EstadoCompacto.QuantAlcance(0.75f),
        };
        // The angle byte treats 256 as a full turn: -π/2 is a quarter turn back, 256 - 64 = 192.
        Assert.Equal(192, e.AnguloE);
        Assert.Equal(212, e.AlcanceE);
        Assert.Equal(100, e.AlcanceD);
        // One type byte precedes the state, so the state is written and read at offset 1.
        var b = new byte[1 + EstadoCompacto.Tamanho];
        b[0] = (byte)TipoMensagem.Estado;
        e.Escrever(b, 1);
        Assert.True(EstadoCompacto.Ler(b, 1, b.Length, out var lido));
        Assert.Equal(e, lido);
        // Reach quantization loses a little, so 3 comes back just under 3.
        Assert.InRange(EstadoCompacto.Alcance(lido.AlcanceE), 2.9f, 3.0f);
        Assert.False(EstadoCompacto.Ler(b, 2, b.Length, out _));   // não cabe
        Assert.True(Validacao.EstadoValido(in lido, 7, 3f));
        Assert.False(Validacao.EstadoValido(in lido, 8, 3f));      // remetente não é o dono
        Assert.False(Validacao.EstadoValido(in lido, 7, 2f));      // alcance acima do teto
    }

    [Fact]
    public void EventoIdaEVoltaERecusaTipoDesconhecido()
    {
        var ev = new Evento { Tipo = TipoMensagem.Impulso, Quem = 3, Alvo = 9, Detalhe = 1, Seq = 0x1234, A = Evento.Q(-2.5f), B = Evento.Q(327.67f), C = -1 };
        var b = new byte[Evento.Tamanho];
        ev.Escrever(b, 0);
        // Seq is stored little-endian in bytes 4 and 5.
        Assert.Equal(new byte[] { 0x34, 0x12 }, b[4..6]);
        Assert.True(Evento.Ler(b, 0, b.Length, out var lido));
        Assert.Equal(ev, lido);
        Assert.Equal(-2.5f, Evento.DQ(lido.A));
        // The type byte alone decides the read; a valid body under a non-event type is refused.
        b[0] = (byte)TipoMensagem.Estado;          // o estado não é evento
        Assert.False(Evento.Ler(b, 0, b.Length, out _));
        b[0] = (byte)TipoMensagem.Comeco + 1;
        Assert.False(Evento.Ler(b, 0, b.Length, out _));
        b[0] = (byte)TipoMensagem.Comeco;
        // A known type with one byte missing is still refused.
        Assert.False(Evento.Ler(b, 0, b.Length - 1, out _));
    }

    [Fact]
    public void ValidacaoDoAgarraoDaSequenciaEDoImpulso()
    {
        // Each call changes one flag from the previous, fixing which refusal wins when several
        // apply.
        Assert.Equal(Validacao.Recusa.AlvoInvalido, Validacao.Agarrao(0.1f, 0.2f, true, false, true, false));
        Assert.Equal(Validacao.Recusa.Reuniao, Validacao.Agarrao(0.1f, 0.2f, true, true, true, false));
        Assert.Equal(Validacao.Recusa.Parede, Validacao.Agarrao(0.1f, 0.2f, true, true, true, true));
        // A NaN first argument counts as out of reach.
        Assert.Equal(Validacao.Recusa.ForaDeAlcance, Validacao.Agarrao(float.NaN, 0.2f, false, true, false, false));
        Assert.Equal(Validacao.Recusa.Nenhuma, Validacao.Agarrao(0.2f, 0.2f, false, true, false, false));
        // Byte sequences wrap, so 2 is newer than 250 and not the reverse.
        Assert.True(Validacao.SeqMaisNova((byte)2, (byte)250));
        Assert.False(Validacao.SeqMaisNova((byte)250, (byte)2));
        Assert.False(Validacao.SeqMaisNova((ushort)5, (ushort)5));
        // A speed slightly over the limit still passes; 10.6 does not.
        Assert.Equal(Validacao.Recusa.Nenhuma, Validacao.Impulso(new V2(10.5f, 0), 10f));
        Assert.Equal(Validacao.Recusa.Velocidade, Validacao.Impulso(new V2(10.6f, 0), 10f));
        Assert.Equal(Validacao.Recusa.Velocidade, Validacao.Impulso(new V2(float.NaN, 0), 10f));
    }

    [Fact]
    public void LimitadorGastaARajadaEReabastece()
    {
        // Tokens refill at 2 per second up to a burst of 3, counted per player and per message
        // type.
        var l = new Limitador(porSegundo: 2f, rajada: 3f);
        Assert.True(l.Pode(1, TipoMensagem.Impulso, 0));
        Assert.True(l.Pode(1, TipoMensagem.Impulso, 0));
        Assert.True(l.Pode(1, TipoMensagem.Impulso, 0));
        Assert.False(l.Pode(1, TipoMensagem.Impulso, 0));
        Assert.True(l.Pode(1, TipoMensagem.Queda, 0));      // outro tipo, outra conta
        Assert.True(l.Pode(2, TipoMensagem.Impulso, 0));    // outro jogador
        // 0.25 s refills only half a token.
        Assert.False(l.Pode(1, TipoMensagem.Impulso, 0.25));
        // 0.5 s × 2 per second gives one whole token.
        Assert.True(l.Pode(1, TipoMensagem.Impulso, 0.5));  // 0,5 s repõe uma ficha
        l.Esquecer(1);
        Assert.True(l.Pode(1, TipoMensagem.Impulso, 0.5));  // esquecido, volta com a rajada cheia
    }
}

public class ForcaEAnalogicoTestes
{
    [Fact]
    public void ForcaGastaEVoltaSoDepoisDeDescansar()
    {
        var f = new Forca();
        // Strength starts full at 1, so spending 0.8 leaves 0.2.
        f.Gastar(0.8f);
        Assert.Equal(0.2f, f.Valor, 3);
        Assert.True(f.Tremor > 0f);
        f.Passo(0.5f);
        Assert.Equal(0.2f, f.Valor, 3);               // ainda sem descanso
        // 600 frames is ten seconds of rest.
        for (int i = 0; i < 600; i++) f.Passo(1f / 60f);
        Assert.Equal(1f, f.Valor);
        Assert.Equal(0f, f.Tremor);
        // Overspending clamps at zero rather than going negative.
        f.Gastar(5f);
        Assert.Equal(0f, f.Valor);
        Assert.Equal(1.2f, f.ChanceDeSoltarPorSegundo, 3);
    }

    [Fact]
    public void AnalogicoDistingueToqueDeArrasto()
    {
        var a = new Analogico { Centro = new V2(100, 100), Raio = 50 };
        // (300, 300) lies outside the radius-50 disc around (100, 100).
        Assert.False(a.Tocar(0, new V2(300, 300), 0f));    // fora do disco
        Assert.True(a.Tocar(0, new V2(100, 100), 0f));
        Assert.False(a.Tocar(1, new V2(100, 100), 0f));    // já tem dedo
        // A release 0.1 s after touching, without dragging, is a tap that PegarToque yields only
        // once.
        a.Soltar(0, 0.1f);
        Assert.True(a.PegarToque());
        Assert.False(a.PegarToque());

        a.Tocar(0, new V2(100, 100), 1f);
        // A 5-pixel move stays under the drag threshold, so direction remains zero.
        a.Mover(0, new V2(105, 100));                      // dentro do limiar: não é arrasto
        Assert.Equal(V2.Zero.X, a.Direcao.X);
        a.Mover(0, new V2(200, 100));
        Assert.True(a.Arrastando);
        // 100 pixels is twice the radius, yet direction is capped at length 1.
        Assert.Equal(1f, a.Direcao.X, 3);                  // limitado a 1
        a.Soltar(0, 1.1f);
        // Having dragged, the release is not a tap.
        Assert.False(a.PegarToque());
        Assert.False(a.Ativo);
    }
}
