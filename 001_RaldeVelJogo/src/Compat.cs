/*
 * Wraps Unity calls that may be absent at run time. Each raw call sits in its own non-inlined
 * method, so a missing member fails only when that method is called and lands in the caller's
 * catch. Once a flag is set, the wrapper stops trying and uses a fallback: unscaled time for the
 * audio clock, CircleCastAll copied into the buffer, "?" for the sorting layer, and false for
 * Blit. Resumo reports which path each wrapper is on.
 */
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace RaldeVel.Jogo;

// Cada API que pode faltar nesta build fica num método próprio sem inline, pra que a falta caia no
// catch do chamador e tenha um caminho alternativo.
internal static class Compat
{
    /// <summary>
    /// These flags only ever go from false to true, and any exception, not just a missing API,
    /// switches a wrapper permanently to its fallback.
    /// </summary>
    private static bool _semDsp, _semNonAlloc, _semCamada, _semBlit;

    [MethodImpl(MethodImplOptions.NoInlining)] private static double DspCru() => AudioSettings.dspTime;

    public static bool TemRelogioDeAudio
    {
        get
        {
            if (_semDsp) return false;
            // Probes by reading the clock once and throwing the value away.
            try { DspCru(); return true; }
            catch { _semDsp = true; return false; }
        }
    }

    public static double RelogioDeAudio
    {
        get { if (!_semDsp) { try { return DspCru(); } catch { _semDsp = true; } } return Time.unscaledTime; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int CircleCastNonAllocCru(Vector2 o, float raio, Vector2 dir, Il2CppStructArray<RaycastHit2D> hits, float dist, int mascara)
        => Physics2D.CircleCastNonAlloc(o, raio, dir, hits, dist, mascara);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int CircleCastAllCru(Vector2 o, float raio, Vector2 dir, Il2CppStructArray<RaycastHit2D> hits, float dist, int mascara)
    {
        // Hits beyond the buffer's length are dropped, and the return value is how many were
        // copied.
        var all = Physics2D.CircleCastAll(o, raio, dir, dist, mascara);
        if (all == null) return 0;
        int n = Math.Min(all.Length, hits.Length);
        for (int i = 0; i < n; i++) hits[i] = all[i];
        return n;
    }

    // Tenta o `CircleCastNonAlloc`; se ele faltar, cai no `CircleCastAll` copiando pro buffer.
    public static int CircleCast(Vector2 o, float raio, Vector2 dir, Il2CppStructArray<RaycastHit2D> hits, float dist, int mascara)
    {
        if (!_semNonAlloc)
        {
            try { return CircleCastNonAllocCru(o, raio, dir, hits, dist, mascara); }
            catch { _semNonAlloc = true; }
        }
        // `CircleCastAll` vazio pode vir `null`, que conta como 0.
        return CircleCastAllCru(o, raio, dir, hits, dist, mascara);
    }


    [MethodImpl(MethodImplOptions.NoInlining)] private static string CamadaCru(Renderer r) => r.sortingLayerName;

    public static string NomeDaCamada(Renderer r)
    {
        if (r == null || _semCamada) return "?";
        // A null layer name becomes an empty string, which stays distinct from "?", the value
        // meaning the call is unavailable.
        try { return CamadaCru(r) ?? ""; }
        catch { _semCamada = true; return "?"; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)] private static void BlitCru(Texture de, RenderTexture para) => Graphics.Blit(de, para);

    public static bool Blit(Texture de, RenderTexture para)
    {
        if (_semBlit) return false;
        // A false return tells the caller that no copy took place.
        try { BlitCru(de, para); return true; }
        catch { _semBlit = true; return false; }
    }

    public static string Resumo() =>
        "compat: dsp=" + (_semDsp ? "falta" : "ok")
        + " circlecast=" + (_semNonAlloc ? "CircleCastAll" : "NonAlloc")
        + " camada=" + (_semCamada ? "falta" : "ok")
        + " blit=" + (_semBlit ? "falta" : "ok");
}
