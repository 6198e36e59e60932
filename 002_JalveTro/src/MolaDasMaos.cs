// Inércia dos braços: duas molas amortecidas por lado (posição e giro em
// três eixos) que perseguem uma postura-alvo e recebem impulso da câmera e
// da aceleração do corpo. Giro de câmera para o lado joga o braço para o lado
// oposto, e o passo da caminhada oscila os dois braços em meio passo de defasagem.

using UnityEngine;

namespace JalveTro;

/// <summary>Inércia dos braços: molas amortecidas de posição e de giro, uma por lado.</summary>
internal static class MolaDasMaos
{
    /// <summary>Molas do lado esquerdo e do direito.</summary>
    private static readonly Mola _e = new Mola();
    private static readonly Mola _d = new Mola();
    /// <summary>
    /// NaN means no previous frame. The first frame takes the current angles, so its turn rate is
    /// zero.
    /// </summary>
    private static float _yawAntes = float.NaN, _pitchAntes;
    private static float _vfAntes, _vrAntes;
    private static float _t;
    private static float _fase;
    private static float _taxaYaw, _taxaPitch; // deg/s suavizados

    /// <summary>
    /// P and V are position offset and velocity. A and W are angles in degrees and their rates.
    /// Fase is the step phase used for the fingers.
    /// </summary>
    private sealed class Mola
    {
        public float Px, Py, Pz;
        public float Vx, Vy, Vz;
        public float Ax, Ay, Az;
        public float Wx, Wy, Wz;
        public float Fase;
    }

    /// <summary>
    /// sqrt(95) ≈ 9.75 rad/s and damping ratio 8.8/(2·9.75) ≈ 0.45, so the position settles with a
    /// small overshoot. The turn spring gives sqrt(80) ≈ 8.94 and about the same ratio.
    /// </summary>
    private const float K = 95f;
    private const float Amort = 8.8f;
    private const float KGiro = 80f, AmortGiro = 8f;   // os giros seguem amortecidos
    private static float _acF, _acR;                    // aceleração do movimento
    private static float _bob;                          // intensidade do passo

    public static void Quadro(PlayerControl eu, float fase, float bob, float dt)
    {
        if (dt <= 0f)
        {
            return;
        }
        if (dt > 0.5f)
        {
            dt = 0.5f; // travou: não deixa a mola dar um salto enorme
        }

        _t += dt;
        _fase = fase;
        _bob = bob;

        // Velocidade angular da câmera, em graus por segundo.
        float yaw = PrimeiraPessoa.Yaw, pitch = PrimeiraPessoa.Pitch;
        if (float.IsNaN(_yawAntes))
        {
            _yawAntes = yaw; _pitchAntes = pitch;
        }
        // DeltaAngle wraps yaw across 360. Pitch is subtracted directly.
        float dYaw = Compat12.DeltaAngle(_yawAntes, yaw);
        float dPitch = pitch - _pitchAntes;
        _yawAntes = yaw; _pitchAntes = pitch;

        // suaviza: cerca de 90% em cem milissegundos
        float a = 1f - (float)System.Math.Exp(-dt * 22f);
        _taxaYaw += (Lim(dYaw / dt, 720f) - _taxaYaw) * a;
        _taxaPitch += (Lim(dPitch / dt, 540f) - _taxaPitch) * a;

        // Velocidade do corpo no referencial da câmera: frente e lado.
        float vf = 0f, vr = 0f;
        // Any failure reading the body leaves the velocity at zero.
        try { var vv = eu.MyPhysics.body.velocity; vf = vv.x; vr = vv.y; }
        catch { }
        float yr = yaw * (float)(System.Math.PI / 180f);
        float s1 = (float)System.Math.Sin(yr), c1 = (float)System.Math.Cos(yr);
        // Rotates the body velocity by the camera yaw into forward and sideways components.
        float vfr = vf * s1 + vr * c1, vrt = vf * c1 - vr * s1;
        _acF += (Lim((vfr - _vfAntes) / dt, 40f) - _acF) * a;
        _acR += (Lim((vrt - _vrAntes) / dt, 40f) - _acR) * a;
        _vfAntes = vfr; _vrAntes = vrt;

        Passo(_e, -1f, dt);
        Passo(_d, +1f, dt);
    }

    private static float Lim(float v, float m) => v < -m ? -m : (v > m ? m : v);

    /// <summary>Um lado: calcula o alvo e integra mola + amortecimento em passos de
    /// até 1/120 s (no máximo 60 por quadro).</summary>
    private static void Passo(Mola m, float s, float dt)
    {
        // Os dois braços oscilam em meio passo de defasagem.
        float faseB = _fase + (s > 0 ? 0f : (float)System.Math.PI);
        float sinB = (float)System.Math.Sin(faseB), cosB = (float)System.Math.Cos(faseB);

        // Alvo de posição: o giro da câmera joga o braço pro lado oposto, mais o
        // balanço do passo e uma respiração lenta.
        float alvoX = Lim(-_taxaYaw * 0.00028f, 0.055f)
            + cosB * 0.007f * _bob * s + (float)System.Math.Sin(_t * 0.9f + s * 2f) * 0.0015f;
        float alvoY = Lim(-_taxaPitch * 0.00024f, 0.045f)
            + sinB * 0.011f * _bob - 0.006f * _bob + (float)System.Math.Sin(_t * 1.7f + s) * 0.0035f;
        float alvoZ = sinB * 0.02f * _bob;

        // Giros: seguem a câmera no sentido contrário e balançam com o passo.
        float alvoPitch = Lim(_taxaPitch * 0.02f, 8f) + cosB * 4f * _bob;
        float alvoYaw = Lim(-_taxaYaw * 0.012f, 8f);
        float arco = sinB * 5f * _bob * s + (float)System.Math.Sin(_t * 1.1f + s) * 1.1f;
        float alvoRoll = Lim(_taxaYaw * 0.018f, 12f) + arco;

        float impV = -_acR * 0.0035f;     // aceleração lateral
        float impH = -_acF * 0.0035f;     // aceleração pra frente
        // At 60 fps: n=2 and h=1/120. The 0.5 s cap on dt makes 60 the maximum.
        int n = Mathf.Max(1, Mathf.Min(60, (int)Mathf.Ceil(dt * 120f)));
        float h = dt / n;
        for (int i = 0; i < n; i++)
        {
            // Velocity updates before position, and the position uses the new velocity.
            m.Vx += (K * (alvoX - m.Px) - Amort * m.Vx + impV) * h;
            m.Px += m.Vx * h;
            m.Vy += (K * (alvoY - m.Py) - Amort * m.Vy) * h;
            m.Py += m.Vy * h;
            m.Vz += (K * (alvoZ - m.Pz) - Amort * m.Vz + impH) * h;
            m.Pz += m.Vz * h;
            m.Wx += (KGiro * (alvoPitch - m.Ax) - AmortGiro * m.Wx) * h;
            m.Ax += m.Wx * h;
            m.Wy += (KGiro * (alvoYaw - m.Ay) - AmortGiro * m.Wy) * h;
            m.Ay += m.Wy * h;
            m.Wz += (KGiro * (alvoRoll - m.Az) - AmortGiro * m.Wz) * h;
            m.Az += m.Wz * h;
        }
        // The clamps apply only to position and angle. Velocity keeps its value into the next
        // frame.
        m.Px = Lim(m.Px, 0.09f);
        m.Py = Lim(m.Py, 0.08f);
        m.Pz = Lim(m.Pz, 0.07f);
        m.Ax = Lim(m.Ax, 18f);
        m.Ay = Lim(m.Ay, 18f);
        m.Az = Lim(m.Az, 24f);
        m.Fase = faseB; // os dedos seguem o mesmo passo
    }

    public static Vector3 Pos(bool esquerda)
    {
        var m = esquerda ? _e : _d;
        return new Vector3(m.Px, m.Py, m.Pz);
    }

    public static Quaternion Rot(bool esquerda)
    {
        var m = esquerda ? _e : _d;
        // The angles go in as pitch, yaw, roll in Unity's Euler order.
        return Quaternion.Euler(m.Ax, m.Ay, m.Az); // pitch, yaw, roll
    }

    /// <summary>Curvatura extra do dedo <paramref name="i"/>: balanço do passo, uma
    /// respiração lenta e um acréscimo com o giro da câmera (até 7 graus).</summary>
    public static float Dedo(bool esquerda, int i)
    {
        float fase = (esquerda ? _e : _d).Fase;
        // Each finger lags the previous one by 0.55 rad of phase, so the curl ripples across the
        // hand.
        float passo = (float)System.Math.Sin(fase - (i * 0.55f)) * 6f * _bob
                      + (float)System.Math.Sin((_t * 1.3f) + (i * 0.7f) + (esquerda ? 0f : 2f))
                        * 1.8f;
        // The 7-degree cap is reached at about 583 deg/s of turn.
        float giro = Mathf.Min(7f, Mathf.Abs(_taxaYaw) * 0.012f);
        return passo + giro;
    }

    public static string Diag =>
        "taxaYaw=" + _taxaYaw.ToString("0") + " acF=" + _acF.ToString("0.0")
        + " e=(" + _e.Px.ToString("0.000") + "," + _e.Py.ToString("0.000") + "," + _e.Pz.ToString("0.000")
        + ") giroE=(" + _e.Ax.ToString("0.0") + "," + _e.Ay.ToString("0.0") + "," + _e.Az.ToString("0.0") + ")";
}
