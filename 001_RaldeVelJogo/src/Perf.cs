using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace RaldeVel.Jogo;

/// <summary>
/// Relógio das partes do nosso código — soma quanto cada parte levou, o maior tempo e
/// quantas vezes rodou, pra dizer de onde vem a demora.
/// </summary>
internal static class Perf
{
    /// <summary>
    /// Ini, Ms and Fim all read this one stopwatch, started when the type is first used.
    /// </summary>
    private static readonly Stopwatch _sw = Stopwatch.StartNew();
    private static readonly Dictionary<string, Conta> _c = new();
    private static long _desde = Stopwatch.GetTimestamp();

    public static int Lentos;
    private static readonly Dictionary<string, double> _noQuadro = new();

    private static float _ultimoLento = -10f;

    /// <summary>Uma conta por parte do nosso código — é a soma dela que diz quem levou mais tempo.</summary>
    private sealed class Conta { public double Total; public double Max; public int N; }

    /// <summary>Marca o começo de uma medida — devolve o momento de agora, em ticks do relógio.</summary>
    public static long Ini() { return _sw.ElapsedTicks; }

    /// <summary>Quanto leva uma medida, em milissegundos — pra usar numa condição no meio do código.</summary>
    public static double Ms(long ini) { return (_sw.ElapsedTicks - ini) * 1000.0 / Stopwatch.Frequency; }

    /// <summary>Fecha uma medida e soma na conta da parte e na do quadro.</summary>
    public static void Fim(string nome, long ini)
    {
        // Ticks are in Stopwatch.Frequency units: 25,000 ticks at 10,000,000 per second is 2.5 ms.
        double ms = (_sw.ElapsedTicks - ini) * 1000.0 / Stopwatch.Frequency;
        if (!_c.TryGetValue(nome, out var cont)) _c[nome] = cont = new Conta();
        cont.Total += ms; cont.N++; if (ms > cont.Max) cont.Max = ms;
        // A missing key leaves soma at 0.
        _noQuadro.TryGetValue(nome, out double soma); _noQuadro[nome] = soma + ms;
    }

    /// <summary>Zera as contas do quadro.</summary>
    public static void FimDoQuadro(float dt, string contexto)
    {
        // Only the per-frame sums are cleared; the running totals stay.
        _noQuadro.Clear();
    }

    /// <summary>Relatório da vez — as 14 partes que mais levaram, e depois delas só as que passaram de 15 ms numa vez.</summary>
    public static string Resumo(bool zerar)
    {
        // Seconds since the last reset.
        double seg = (double)(Stopwatch.GetTimestamp() - _desde) / Stopwatch.Frequency;
        var lista = new List<KeyValuePair<string, Conta>>(_c);
        lista.Sort((a, b) => b.Value.Total.CompareTo(a.Value.Total));
        var sb = new StringBuilder("perf " + seg.ToString("0.0") + "s:");
        int mostrados = 0;
        foreach (var kv in lista)
        {
            // The first 14 entries by total always print; later ones need a maximum of at least 15
            // ms.
            if (mostrados ++ >= 14 && kv.Value.Max < 15) continue;
            // Rate is total over elapsed time, e.g. 30 ms over 10 s gives 3.0 ms/s. The 0.001
            // floor avoids dividing by zero.
            sb.Append(' ').Append(kv.Key).Append('=').Append((kv.Value.Total / System.Math.Max(0.001, seg)).ToString("0.0")).Append("ms/s max=").Append(kv.Value.Max.ToString("0.0")).Append(" n=").Append(kv.Value.N);
        }
        sb.Append(" | nav " + Navegacao.Resumo());
        // Only a resetting call restarts the window; the per-frame sums are not touched here.
        if (zerar) { _c.Clear(); _desde = Stopwatch.GetTimestamp(); }
        return sb.ToString();
    }
}
