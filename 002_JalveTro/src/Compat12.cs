/*
 * Gives Unity-style helpers for math and for engine calls that may be absent from the game's
 * IL2CPP build. The first part is pure float code: angle wrapping and stepping, ping-pong,
 * quaternion slerp, vector step, plane projection, rotate-towards and color arithmetic. The second
 * part wraps Physics2D, LayerMask, Cursor, Graphics, Renderer, MaterialPropertyBlock,
 * RenderTexture and Texture members. Each wrapper first tries the real call through a NoInlining
 * "Cru" method. On an exception it sets a static "_sem…" flag, logs one warning and from then on
 * uses a fallback value or computation. These flags are static and never reset, so one failure
 * disables that path for the rest of the process.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace JalveTro;

internal static class Compat12
{
    public static float DeltaAngle(float atual, float alvo)
    {
        // Repetir wraps the difference into [0, 360]; values above 180 then shift down, so the
        // result lies in (-180, 180]. Example: atual 350, alvo 10 gives -340, wrapped to 20,
        // returned as 20.
        float d = Repetir(alvo - atual, 360f);
        if (d > 180f) d -= 360f;
        return d;
    }
    /// <summary>
    /// Adds the clamped fraction of the shortest signed difference to a, so the result can leave
    /// 0..360, for example 350 toward 10 at t 0.5 gives 360.
    /// </summary>
    public static float LerpAngle(float a, float b, float t)
        => a + DeltaAngle(a, b) * System.Math.Clamp(t, 0f, 1f);

    // movimento: o MoveTowards de ângulo anda cruzando o 0/360
    public static float MoveTowards(float atual, float alvo, float passo)
        => System.Math.Abs(alvo - atual) <= passo ? alvo : atual + System.Math.Sign(alvo - atual) * passo;
    /// <summary>
    /// Inside one step it returns alvo itself; otherwise it steps toward atual + d, which can leave
    /// the 0..360 range. Example: 350 toward 10 with passo 5 has d 20 and returns 355.
    /// </summary>
    public static float MoveTowardsAngle(float atual, float alvo, float passo)
    {
        float d = DeltaAngle(atual, alvo);
        return (-passo < d && d < passo) ? alvo : MoveTowards(atual, atual + d, passo);
    }

    /// <summary>
    /// Floor-based modulo that stays non-negative for negative t; the clamp keeps float rounding
    /// from pushing the result outside [0, len].
    /// </summary>
    static float Repetir(float t, float len)
        => System.Math.Clamp(t - (float)System.Math.Floor(t / len) * len, 0f, len);

    /// <summary>
    /// Wraps t into a period of 2·len, then folds it back, so the result rises from 0 to len and
    /// falls again. Example: len 2, t 3 gives 2 - |3 - 2| = 1.
    /// </summary>
    public static float PingPong(float t, float len)
    {
        t = Repetir(t, len * 2f);
        return len - System.Math.Abs(t - len);
    }

    public static float Asin(float x) => (float)System.Math.Asin(x);

    public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
    {
        t = System.Math.Clamp(t, 0f, 1f);
        float bx = b.x, by = b.y, bz = b.z, bw = b.w;
        // The 4D dot product is the cosine of the angle between the quaternions; a negative value
        // means b's negation, which is the same rotation, is nearer, so b is flipped to take the
        // shorter arc.
        float cos = a.x * bx + a.y * by + a.z * bz + a.w * bw;
        if (cos < 0f) { cos = -cos; bx = -bx; by = -by; bz = -bz; bw = -bw; }

        float pa, pb;
        // When the quaternions are almost equal, sin(ang) is near zero and dividing by it would be
        // unstable, so plain linear weights are used and renormalized below.
        if (cos > 0.9995f)
        {
            pa = 1f - t; pb = t;
        }
        else
        {
            float ang = (float)System.Math.Acos(cos);
            float sen = (float)System.Math.Sin(ang);
            pa = (float)System.Math.Sin((1f - t) * ang) / sen;
            pb = (float)System.Math.Sin(t * ang) / sen;
        }
        float x = a.x * pa + bx * pb;
        float y = a.y * pa + by * pb;
        float z = a.z * pa + bz * pb;
        float w = a.w * pa + bw * pb;
        // Renormalizes the blend; a length near zero cannot be normalized, so a is returned
        // unchanged.
        float n = (float)System.Math.Sqrt(x * x + y * y + z * z + w * w);
        if (n < 1e-8f) return a;
        return new Quaternion { x = x / n, y = y / n, z = z / n, w = w / n };
    }

    // se a distância é 0 ou já cabe no passo, devolve o alvo; senão anda
    // passo unidades na direção normalizada
    public static Vector2 MoveTowards(Vector2 atual, Vector2 alvo, float passo)
    {
        float X = alvo.x - atual.x;
        float Y = alvo.y - atual.y;
        float d2 = X * X + Y * Y;
        // A negative passo fails the passo >= 0 test and reaches the step below, which then moves
        // away from alvo by |passo|.
        if (d2 == 0f || (passo >= 0f && d2 <= passo * passo)) return alvo;
        float n = (float)System.Math.Sqrt(d2);
        return new Vector2 { x = atual.x + X / n * passo, y = atual.y + Y / n * passo };
    }

    // ProjectOnPlane(v, n) = v - n * (v·n / n·n); com n·n quase zero devolve v
    public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n)
    {
        // Example: v (1,2,3) and n (0,2,0) give den 4, mul 1, result (1,0,3).
        float den = n.x * n.x + n.y * n.y + n.z * n.z;
        if (den < 1e-15f) return v;
        float mul = (v.x * n.x + v.y * n.y + v.z * n.z) / den;
        return new Vector3 { x = v.x - n.x * mul, y = v.y - n.y * mul, z = v.z - n.z * mul };
    }

    // algum dos dois vetores perto de zero: anda em linha reta até o alvo;
    // senão gira t = min(1, maxRad/ang) na direção e puxa o módulo pelo
    // MoveTowards
    public static Vector3 RotateTowards(Vector3 atual, Vector3 alvo, float maxRad, float maxMag)
    {
        float mA = (float)System.Math.Sqrt(atual.x * atual.x + atual.y * atual.y + atual.z * atual.z);
        float mB = (float)System.Math.Sqrt(alvo.x * alvo.x + alvo.y * alvo.y + alvo.z * alvo.z);
        if (mA < 1e-6f || mB < 1e-6f)
        {
            float dx = alvo.x - atual.x, dy = alvo.y - atual.y, dz = alvo.z - atual.z;
            float dn = (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (dn <= maxMag || dn < 1e-9f) return alvo;
            return new Vector3 { x = atual.x + dx / dn * maxMag, y = atual.y + dy / dn * maxMag, z = atual.z + dz / dn * maxMag };
        }
        float ax = atual.x / mA, ay = atual.y / mA, az = atual.z / mA;
        float bx = alvo.x / mB, by = alvo.y / mB, bz = alvo.z / mB;
        // The dot product is clamped to [-1, 1] because rounding on unit vectors can exceed 1 and
        // Acos would then return NaN.
        float ang = (float)System.Math.Acos(System.Math.Clamp(ax * bx + ay * by + az * bz, -1f, 1f));
        float outX, outY, outZ;
        if (ang < 1e-5f)
        {
            outX = bx; outY = by; outZ = bz;
        }
        else
        {
            // t is the fraction of the angle allowed this call. Example: ang π/2 with maxRad π/4
            // gives t 0.5, and both weights are sin(π/4)/1 ≈ 0.707, giving the bisecting unit
            // direction.
            float t = System.Math.Min(1f, maxRad / ang);
            float sen = (float)System.Math.Sin(ang);
            // A sine near zero with ang not near zero means the vectors point almost opposite
            // ways, where the slerp weights blow up, so the direction snaps to the target.
            if (sen < 1e-5f)
            {
                outX = bx; outY = by; outZ = bz;
            }
            else
            {
                float pax = (float)System.Math.Sin((1f - t) * ang) / sen;
                float pbx = (float)System.Math.Sin(t * ang) / sen;
                outX = ax * pax + bx * pbx;
                outY = ay * pax + by * pbx;
                outZ = az * pax + bz * pbx;
            }
        }
        // The length moves separately from the direction, by at most maxMag toward the target's
        // length.
        float mag = MoveTowards(mA, mB, maxMag);
        return new Vector3 { x = outX * mag, y = outY * mag, z = outZ * mag };
    }

    /// <summary>
    /// Both color operations work per channel, alpha included, with no clamping, so sums can exceed
    /// 1.
    /// </summary>
    public static Color Soma(Color a, Color b)
        => new Color { r = a.r + b.r, g = a.g + b.g, b = a.b + b.b, a = a.a + b.a };
    public static Color Div(Color c, float d)
        => new Color { r = c.r / d, g = c.g / d, b = c.b / d, a = c.a / d };

    // Physics2D — camadas, raios e colisores
    static bool _semMascara, _semRaycastAll, _semOverlapAll, _semLinecast, _semIgnorar, _semClosest;
    static Il2CppStructArray<RaycastHit2D> _bufRaio;
    static Il2CppReferenceArray<Collider2D> _bufPonto;

    /// <summary>
    /// Logs once per feature, because each caller sets its flag before calling; the catch keeps a
    /// logging failure from escaping the fallback path.
    /// </summary>
    static void Aviso(string o)
    {
        try { Plugin.Registro.LogWarning($"[compat] o jogo não tem {o}: usando a troca"); } catch { }
    }

    /// <summary>
    /// Falls back to Constants.ShipAndObjectsMask for every layer once the engine call has failed.
    /// </summary>
    public static int MascaraDe(int camada)
    {
        if (!_semMascara)
        {
            try { return MascaraCru(camada); }
            catch (Exception) { _semMascara = true; Aviso("Physics2D.GetLayerCollisionMask"); }
        }
        return Constants.ShipAndObjectsMask;
    }

    /// <summary>
    /// Every "Cru" method is NoInlining so that a missing engine member throws only when that small
    /// method is compiled or called, inside the caller's try, and not while compiling the caller
    /// itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int MascaraCru(int c) => Physics2D.GetLayerCollisionMask(c);

    public static Il2CppStructArray<RaycastHit2D> RaycastAll(Vector2 o, Vector2 d, float dist, int mascara)
    {
        if (!_semRaycastAll)
        {
            try { return RaycastAllCru(o, d, dist, mascara); }
            catch (Exception) { _semRaycastAll = true; Aviso("Physics2D.RaycastAll"); }
        }
        // The fallback has no flag of its own and is retried on every call; any failure yields an
        // empty array.
        try
        {
            // The 32-slot buffer is created lazily and shared by all calls; RaycastNonAlloc
            // returns at most its length, so hits past 32 are dropped.
            _bufRaio ??= new Il2CppStructArray<RaycastHit2D>(32);
            int n = RaycastNonAllocCru(o, d, _bufRaio, dist, mascara);
            // Hits are copied into an exact-size array so the caller's result is not overwritten
            // by the next call that refills the shared buffer.
            var r = new Il2CppStructArray<RaycastHit2D>(n);
            for (int i = 0; i < n; i++) r[i] = _bufRaio[i];
            return r;
        }
        catch (Exception)
        {
            return new Il2CppStructArray<RaycastHit2D>(0);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Il2CppStructArray<RaycastHit2D> RaycastAllCru(Vector2 o, Vector2 d, float dist, int m)
        => Physics2D.RaycastAll(o, d, dist, m);
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int RaycastNonAllocCru(Vector2 o, Vector2 d, Il2CppStructArray<RaycastHit2D> b, float dist, int m)
        => Physics2D.RaycastNonAlloc(o, d, b, dist, m);

    public static Il2CppReferenceArray<Collider2D> OverlapPointAll(Vector2 p, int mascara)
    {
        if (!_semOverlapAll)
        {
            try { return OverlapPointAllCru(p, mascara); }
            catch (Exception) { _semOverlapAll = true; Aviso("Physics2D.OverlapPointAll"); }
        }
        try
        {
            // Follows the same scheme as the ray buffer: shared 32-slot buffer, copy of the first
            // n colliders, empty array on failure.
            _bufPonto ??= new Il2CppReferenceArray<Collider2D>(32);
            int n = OverlapPointNonAllocCru(p, _bufPonto, mascara);
            var r = new Il2CppReferenceArray<Collider2D>(n);
            for (int i = 0; i < n; i++) r[i] = _bufPonto[i];
            return r;
        }
        catch (Exception)
        {
            return new Il2CppReferenceArray<Collider2D>(0);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Il2CppReferenceArray<Collider2D> OverlapPointAllCru(Vector2 p, int m) => Physics2D.OverlapPointAll(p, m);
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int OverlapPointNonAllocCru(Vector2 p, Il2CppReferenceArray<Collider2D> b, int m)
        => Physics2D.OverlapPointNonAlloc(p, b, m);

    // Linecast sai trocado por um Raycast com a distância do trecho
    public static RaycastHit2D Linecast(Vector2 a, Vector2 b, int mascara)
    {
        if (!_semLinecast)
        {
            try { return LinecastCru(a, b, mascara); }
            catch (Exception) { _semLinecast = true; Aviso("Physics2D.Linecast"); }
        }
        // Example: a (0,0) and b (3,4) give d 5 and direction (0.6, 0.8); a segment shorter than
        // 1e-6 returns the default hit, meaning no hit.
        float X = b.x - a.x, Y = b.y - a.y;
        float d = (float)System.Math.Sqrt(X * X + Y * Y);
        if (d < 1e-6f) return default;
        try { return RaycastCru(a, new Vector2 { x = X / d, y = Y / d }, d, mascara); }
        catch (Exception) { return default; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static RaycastHit2D LinecastCru(Vector2 a, Vector2 b, int m) => Physics2D.Linecast(a, b, m);
    [MethodImpl(MethodImplOptions.NoInlining)]
    static RaycastHit2D RaycastCru(Vector2 o, Vector2 d, float dist, int m)
        => Physics2D.Raycast(o, d, dist, m);

    /// <summary>
    /// Returns whether the call was applied; there is no substitute behavior, so after a failure
    /// every call returns false.
    /// </summary>
    public static bool IgnoreCollision(Collider2D a, Collider2D b, bool ignorar)
    {
        if (_semIgnorar) return false;
        try
        {
            IgnoreCru(a, b, ignorar);
            return true;
        }
        catch (Exception)
        {
            _semIgnorar = true;
            Aviso("Physics2D.IgnoreCollision");
            return false;
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void IgnoreCru(Collider2D a, Collider2D b, bool i) => Physics2D.IgnoreCollision(a, b, i);

    // Fallback no AABB do colisor (ponto preso dentro da caixa, não na superfície)
    public static Vector2 ClosestPoint(Collider2D c, Vector2 p)
    {
        if (!_semClosest)
        {
            try { return ClosestCru(c, p); }
            catch (Exception) { _semClosest = true; Aviso("Collider2D.ClosestPoint"); }
        }
        // The box fallback clamps each axis to the collider's bounds, so a point already inside
        // the box comes back unchanged; if bounds also throws, p itself is returned.
        try
        {
            Bounds b = c.bounds;
            Vector3 mn = b.min, mx = b.max;
            return new Vector2
            {
                x = System.Math.Clamp(p.x, mn.x, mx.x),
                y = System.Math.Clamp(p.y, mn.y, mx.y)
            };
        }
        catch (Exception)
        {
            return p;
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Vector2 ClosestCru(Collider2D c, Vector2 p) => c.ClosestPoint(p);

    static bool _semNomes;
    /// <summary>
    /// An empty string stands in for every layer name once the lookup has failed.
    /// </summary>
    public static string LayerToName(int c)
    {
        if (_semNomes) return "";
        try { return NomeCru(c); }
        catch (Exception) { _semNomes = true; Aviso("LayerMask.LayerToName"); return ""; }
    }
    /// <summary>
    /// Probes layer 0 first so the flag reflects a real attempt even if LayerToName was never
    /// called before.
    /// </summary>
    public static bool SemNomesDeCamada
    {
        get { LayerToName(0); return _semNomes; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static string NomeCru(int c) => LayerMask.LayerToName(c);

    static bool _semCursor;
    public static void TravarCursor(bool travar)
    {
        if (_semCursor) return;
        try { CursorCru(travar); }
        catch (Exception) { _semCursor = true; Aviso("Cursor.lockState"); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void CursorCru(bool t) => Cursor.lockState = t ? CursorLockMode.Locked : CursorLockMode.None;

    static bool _semBlit;
    public static bool Blit(Texture de, RenderTexture para, Material mat)
    {
        if (_semBlit) return false;
        try
        {
            // A null material selects the overload without a material.
            if (mat != null) BlitMatCru(de, para, mat); else BlitCru(de, para);
            return true;
        }
        catch (Exception)
        {
            _semBlit = true;
            Aviso("Graphics.Blit");
            return false;
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void BlitCru(Texture de, RenderTexture para) => Graphics.Blit(de, para);
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void BlitMatCru(Texture de, RenderTexture para, Material m) => Graphics.Blit(de, para, m);

    static bool _semBloco, _semCorBloco, _semFloatBloco;
    public static bool TemBloco(Renderer r)
    {
        if (_semBloco) return false;
        try { return TemBlocoCru(r); }
        catch (Exception) { _semBloco = true; Aviso("Renderer.HasPropertyBlock"); return false; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool TemBlocoCru(Renderer r) => r.HasPropertyBlock();
    public static bool CorDoBloco(MaterialPropertyBlock b, int id, out Color cor)
    {
        cor = default;
        if (_semCorBloco) return false;
        try { return CorBlocoCru(b, id, out cor); }
        catch (Exception) { _semCorBloco = true; Aviso("MaterialPropertyBlock.HasColor/GetColor"); return false; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool CorBlocoCru(MaterialPropertyBlock b, int id, out Color c)
    {
        c = b.GetColor(id);
        return b.HasColor(id);
    }
    public static bool FloatNoBloco(MaterialPropertyBlock b, int id, float v)
    {
        if (_semFloatBloco) return false;
        try { FloatBlocoCru(b, id, v); return true; }
        catch (Exception) { _semFloatBloco = true; Aviso("MaterialPropertyBlock.SetFloat"); return false; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void FloatBlocoCru(MaterialPropertyBlock b, int id, float v) => b.SetFloat(id, v);

    static bool _semAA, _semCriado, _semMips, _semAniso;
    /// <summary>
    /// The getter and setter share _semAA, so a failure in either disables both; the getter then
    /// reports 1.
    /// </summary>
    public static int AA(RenderTexture rt)
    {
        if (_semAA) return 1;
        try { return AACru(rt); }
        catch (Exception) { _semAA = true; Aviso("RenderTexture.antiAliasing"); return 1; }
    }
    public static void AA(RenderTexture rt, int v)
    {
        if (_semAA) return;
        try { AACru(rt, v); }
        catch (Exception) { _semAA = true; Aviso("RenderTexture.antiAliasing"); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int AACru(RenderTexture rt) => rt.antiAliasing;
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void AACru(RenderTexture rt, int v) => rt.antiAliasing = v;
    /// <summary>
    /// Reports true when unavailable, so callers treat the texture as already created.
    /// </summary>
    public static bool Criada(RenderTexture rt)
    {
        if (_semCriado) return true;
        try { return CriadaCru(rt); }
        catch (Exception) { _semCriado = true; Aviso("RenderTexture.IsCreated"); return true; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool CriadaCru(RenderTexture rt) => rt.IsCreated();

    public static void Mips(RenderTexture rt, bool usar, bool auto)
    {
        if (_semMips) return;
        try { MipsCru(rt, usar, auto); }
        catch (Exception) { _semMips = true; Aviso("RenderTexture.useMipMap/autoGenerateMips"); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void MipsCru(RenderTexture rt, bool u, bool a) { rt.useMipMap = u; rt.autoGenerateMips = a; }

    public static void Aniso(Texture t, int v)
    {
        // A null texture returns before the try, without touching the shared flag.
        if (_semAniso || t == null) return;
        try { AnisoCru(t, v); }
        catch (Exception) { _semAniso = true; Aviso("Texture.anisoLevel"); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void AnisoCru(Texture t, int v) => t.anisoLevel = v;
    /// <summary>
    /// Reads share the setter's flag and report 1 when the texture is null or the property is
    /// unavailable.
    /// </summary>
    public static int Aniso(Texture t)
    {
        if (_semAniso || t == null) return 1;
        try { return AnisoCru(t); }
        catch (Exception) { _semAniso = true; Aviso("Texture.anisoLevel"); return 1; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int AnisoCru(Texture t) => t.anisoLevel;
}
