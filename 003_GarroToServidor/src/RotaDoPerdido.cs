using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Logging;
using GarroTo;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace GarroTo.Servidor;

// A rota do perdido: uma sequência de destinos sorteados a partir do id e
// ligados por uma curva, o mapa de calor dela num intervalo de tempo e os
// pontos antes e depois do fim desse intervalo.

internal static class RotaDoPerdido
{
    // As chances de cada tipo de destino.
    private const float IrParaANave = 0.08f;
    private const float IrParaOMapa = 0.16f;
    private const float IrParaOMenu = 0.10f;

    // O tamanho do bitmap do mapa de calor, em células.
    internal const int Larg = 248;
    /// <summary>
    /// 248 × 160 cells of 0.55 world units cover x from −68.2 to 68.2 and y from −42 to 46.
    /// </summary>
    internal const int Alt = 160;

    internal sealed class Calor
    {
        /// <summary>
        /// Row-major, indexed py × Larg + px, with row 0 at Y0. Cells never reached stay fully
        /// transparent.
        /// </summary>
        public Color32[] Px = null!;
        public readonly List<(float x, float y)> Antes = new List<(float, float)>();   // os últimos
        public readonly List<(float x, float y)> Depois = new List<(float, float)>();  // os próximos
    }

    /// <summary>
    /// Per id, the segment length and phase, computed once.
    /// </summary>
    private static readonly Dictionary<string, (int dur, long fase)> _ritmos = new Dictionary<string, (int, long)>();
    /// <summary>
    /// Per id, the segment whose four control points q holds as x,y pairs.
    /// </summary>
    private static readonly Dictionary<string, (long grade, float[] q)> _agora = new Dictionary<string, (long grade, float[] q)>();

    /// <summary>Um número entre 0 e 1 tirado do hash do id, do trecho e do índice.</summary>
    private static float Sorte(SHA256 sha, string id, long n, int k)
    {
        // The same id, segment and index always give the same number, so the route is
        // deterministic.
        var h = sha.ComputeHash(Encoding.UTF8.GetBytes(id + "|" + n.ToString(CultureInfo.InvariantCulture) + "|" + k.ToString(CultureInfo.InvariantCulture)));
        // The first four hash bytes, read as a big-endian uint and divided by 2^32, give a value
        // in [0, 1).
        return (uint)(h[0] << 24 | h[1] << 16 | h[2] << 8 | h[3]) / 4294967296f;
    }

    /// <summary>A duração de cada trecho da rota, em ms, e a fase dela.</summary>
    private static (int dur, long fase) Ritmo(SHA256 sha, string id)
    {
        // Segments last 90,000 to 260,000 ms. The phase is the second draw × dur × 1000 ms: dur
        // 100,000 and a draw of 0.5 give 50,000,000 ms.
        var dur = (int)(90000f + 170000f * Sorte(sha, id, -1L, 0));
        return (dur, (long)(Sorte(sha, id, -1L, 1) * dur * 1000f));
    }

    /// <summary>O destino do trecho <paramref name="n"/>, em coordenadas do mundo.</summary>
    private static (float x, float y) Destino(SHA256 sha, string id, long n)
    {
        // Each k is an independent draw for the same segment.
        float Entre(float de, float ate, int k) => de + (ate - de) * Sorte(sha, id, n, k);

        var tipo = Sorte(sha, id, n, 0);
        // Bands of draw 0 are: below 0.08, then [0.08, 0.24) at 16%, then [0.24, 0.34) at 10%, and
        // the remaining 66% anywhere in the wide box. The later bounds are literals.
        if (tipo < IrParaANave)
        {
            var lado = Sorte(sha, id, n, 1) < 0.5f ? -1f : 1f;
            // A quarter of these go to a fixed point on either side.
            if (Sorte(sha, id, n, 2) < 0.25f) return (lado * 2f, 8.5f);
            return (lado * Entre(5.2f, 7.5f, 3), Entre(-1.5f, 4.5f, 4));
        }
        if (tipo >= 0.24f && tipo < 0.34f)
            return (10f + Entre(-5.4f, 5.4f, 1), -21f + Entre(-3f, 3f, 2));
        if (tipo < 0.24f)
            return (1f + Entre(-7.5f, 7.5f, 1), 34f + Entre(-4.8f, 4.8f, 2));
        return (Entre(-58f, 56f, 1), Entre(-26f, 34f, 2));
    }

    /// <summary>A curva que passa pelos pontos <paramref name="b"/> e <paramref name="c"/>.</summary>
    private static float Curva(float a, float b, float c, float d, float t)
        => 0.5f * (2f * b + (c - a) * t + (2f * a - 5f * b + 4f * c - d) * t * t + (3f * b - a - 3f * c + d) * t * t * t);

    /// <summary>Em que ponto da rota este instante cai — em coordenadas do
    /// mundo. O ritmo e a grade: os mesmos do <see cref="Fazer"/>.</summary>
    internal static Vector2 Lugar(string id, double segundos)
    {
        if (!_ritmos.TryGetValue(id, out var r))
        {
            using var sha = SHA256.Create();
            _ritmos[id] = r = Ritmo(sha, id);
        }
        // The phase is added before splitting into segments, as in Fazer, so both agree on the
        // point for a given time.
        var tempoMs = (long)(segundos * 1000) + r.fase;
        // Segment g runs from Destino(g) to Destino(g + 1). Destinations g − 1 and g + 2 only
        // shape the curve.
        var grade = tempoMs / r.dur;
        // The four destinations are recomputed only when the segment changes.
        if (!_agora.TryGetValue(id, out var c) || c.grade != grade)
        {
            using var sha = SHA256.Create();
            var q = new float[8];
            for (var k = 0; k < 4; k++)
            {
                var (qx, qy) = Destino(sha, id, grade - 1 + k);
                q[k * 2] = qx;
                q[k * 2 + 1] = qy;
            }
            _agora[id] = c = (grade, q);
        }
        var t = (float)(tempoMs - grade * r.dur) / r.dur;
        // Curva is a Catmull-Rom spline: t = 0 lands on the segment's start destination and t = 1
        // on the next one.
        return new Vector2(Curva(c.q[0], c.q[2], c.q[4], c.q[6], t),
                           Curva(c.q[1], c.q[3], c.q[5], c.q[7], t));
    }

    /// A grade do bitmap em coordenadas do mundo.
    internal const float Celula = 0.55f;
    /// <summary>
    /// −248 / 2 × 0.55 = −68.2, which centres the grid on x = 0.
    /// </summary>
    internal const float X0 = -Larg / 2f * Celula;
    internal const float Y0 = -42f;

    /// <summary>O mapa de calor da rota entre <paramref name="deMs"/> e
    /// <paramref name="ateMs"/>, os pontos dos últimos 15 minutos e os dos
    /// próximos 5.</summary>
    internal static Calor Fazer(string id, long deMs, long ateMs)
    {
        using var sha = SHA256.Create();
        var (dur, fase) = Ritmo(sha, id);

        // Um ponto a cada 7 s.
        void Linha(long de, long ate, List<(float x, float y)> onde)
        {
            for (var em = de; em < ate; em += 7000L)
            {
                var tempo = em + fase;
                var g = tempo / dur;
                var t = (float)(tempo - g * dur) / dur;
                var p0 = Destino(sha, id, g - 1);
                var p1 = Destino(sha, id, g);
                var p2 = Destino(sha, id, g + 1);
                var p3 = Destino(sha, id, g + 2);
                onde.Add((Curva(p0.x, p1.x, p2.x, p3.x, t), Curva(p0.y, p1.y, p2.y, p3.y, t)));
            }
        }

        // These are the segments touching the interval, using the same phase shift as Lugar.
        var g0 = (deMs + fase) / dur;
        var g1 = (ateMs + fase) / dur;
        var n = Math.Max(1L, g1 - g0 + 1);
        // Past 5000 segments the step becomes fractional. For example, 12,000 segments give a step
        // of 2.4 and about 5000 sampled.
        var passo = Math.Max(1, n / 5000.0);          // até 5000 trechos

        var rateio = new float[Larg * Alt];
        for (var j = 0.0; j < n; j += passo)
        {
            var g = g0 + (long)j;
            var p0 = Destino(sha, id, g - 1);
            var p1 = Destino(sha, id, g);
            var p2 = Destino(sha, id, g + 1);
            var p3 = Destino(sha, id, g + 2);
            for (var s = 0; s < 40; s++)
            {
                var t = s / 40f;
                // Maps route time back to caller time. Samples outside the interval are skipped,
                // so end segments count only their inside part.
                var quando = g * dur + (long)(t * dur) - fase;
                if (quando < deMs || quando > ateMs) continue;
                var px = (int)((Curva(p0.x, p1.x, p2.x, p3.x, t) - X0) / Celula);
                var py = (int)((Curva(p0.y, p1.y, p2.y, p3.y, t) - Y0) / Celula);
                // Points off the grid are dropped.
                if (px >= 0 && py >= 0 && px < Larg && py < Alt)
                    rateio[py * Larg + px]++;
            }
        }
        for (var v = 0; v < 3; v++) rateio = Borrar(rateio);

        float max = 0;
        foreach (var valor in rateio) if (valor > max) max = valor;

        var resposta = new Calor { Px = new Color32[Larg * Alt] };
        // Values are scaled by the peak. With no hits at all, every cell stays transparent.
        if (max > 0) for (var i = 0; i < rateio.Length; i++)
                {
                    // For example, v = 0.5 gives r 0, g 1, b 0.2 and alpha about 131, so mid
                    // values are green, while v = 1 is red. Alpha fades in between 0.09 and about
                    // 0.2.
                    var v = (float)Math.Pow(rateio[i] / max, 0.62);          // contraste
                    if (v < 0.09f) continue;                                  // fraco de mais: transparente
                    var r = Lim(v * 4f - 2.1f);
                    var g = v < 0.75f ? Lim(v * 3.2f - 0.35f) : Lim((1 - v) * 4f);
                    var b = Lim(2f - v * 3.6f);
                    resposta.Px[i] = new Color32((byte)(255f * r), (byte)(255f * g), (byte)(255f * Math.Max(b, 0.1f)),
                        (byte)(255f * Lim(0.04f + v * 0.95f) * Lim((v - 0.09f) * 9f)));
                }

        // Antes gets up to 129 points from the last 15 minutes, never before deMs. Depois gets 43
        // points over the next 5 minutes, whatever deMs is. All points are in world coordinates.
        Linha(Math.Max(deMs, ateMs - 15 * 60 * 1000L), ateMs, resposta.Antes);
        Linha(ateMs, ateMs + 5 * 60 * 1000L, resposta.Depois);
        return resposta;
    }

    private static float Lim(float v) => v < 0 ? 0 : v > 1 ? 1 : v;

    // Borra o bitmap com um núcleo 3x3: o centro tem peso 4, os vizinhos em
    // linha ou coluna peso 2 e os das diagonais peso 1, tudo dividido por 16.
    private static float[] Borrar(float[] g)
    {
        // The weights sum to 16, so interior totals are kept. Neighbours outside the grid add
        // nothing while the divisor stays 16, so edge cells lose weight.
        var r = new float[g.Length];
        for (var linha = 0; linha < Alt; linha++)
            for (var coluna = 0; coluna < Larg; coluna++)
            {
                float soma = 0;
                for (var dlinha = -1; dlinha <= 1; dlinha++)
                    for (var dcoluna = -1; dcoluna <= 1; dcoluna++)
                    {
                        var c = coluna + dcoluna;
                        var l = linha + dlinha;
                        if (c >= 0 && l >= 0 && c < Larg && l < Alt)
                            soma += g[l * Larg + c] * (dcoluna == 0 && dlinha == 0 ? 4 : dcoluna == 0 || dlinha == 0 ? 2 : 1);
                    }
                r[linha * Larg + coluna] = soma / 16;
            }
        return r;
    }
}
