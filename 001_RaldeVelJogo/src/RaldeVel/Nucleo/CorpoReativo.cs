namespace RaldeVel.Nucleo;

/// <summary>
/// Corpo físico abstrato, independente de engine.
/// </summary>
public sealed class CorpoReativo
{
    public V2 Vel;                 // velocidade no chão
    public float Altura; private float _vAltura; // altura acima do chão
    public float Inclina; private float _vInclina; // graus
    public float Giro; private float _vGiro;     // giro em graus
    public float Amassa; private float _vAmassa; // compressão do centro: amassa até -0,35, soluço até +0,4
    public float AlturaSegurado;   // altura em que o corpo é segurado
    public bool Pousou;
    public bool Bateu;

    /// <summary>
    /// Upward speed counts as airborne, so a jump starting from the ground is already in the air on
    /// its first step.
    /// </summary>
    public bool NoAr => Altura > 0.001f || _vAltura > 0f;
    public bool Parado => Vel.Len2 < 0.0001f && !NoAr && System.Math.Abs(Inclina) < 0.3f
                       && System.Math.Abs(_vInclina) < 1f && Giro == 0f
                       && System.Math.Abs(Amassa) < 0.01f && System.Math.Abs(_vAmassa) < 0.05f
                       && AlturaSegurado <= 0f;

    public const float Gravidade = 9f;     // por s²
    public const float AtritoChao = 4.2f;  // 1/s
    public const float AtritoAr = 0.9f;

    /// <summary>
    /// Impulso: soma a velocidade (limitada a teto), inclinação, voltas e pulo.
    /// </summary>
    public void Impulso(V2 dv, float inclina, float voltas, float pulo, float teto)
    {
        if (!dv.Valido) return;
        Vel = (Vel + dv).Limita(teto);
        _vInclina += inclina;
        // Each turn adds 720 degrees per second of spin.
        if (voltas != 0f) _vGiro += voltas * 720f;
        if (pulo > 0f) _vAltura = System.Math.Max(_vAltura, pulo);
        // Every impulse compresses the center, even when dv is zero.
        _vAmassa -= 2.2f;
    }

    /// <summary>Passo do chão + queda + rotação amortecida. Devolve o deslocamento XZ para aplicar ao transform.</summary>
    public V2 Passo(float dt, float escala)
    {
        Pousou = false; Bateu = false;
        if (dt <= 0f) return V2.Zero;
        if (dt > 0.05f) dt = 0.05f;

        // Segurado: a altura segue suavemente a altura pedida.
        if (AlturaSegurado > 0f && _vAltura <= 0f)
        {
            Altura = M.Aproxima(Altura, AlturaSegurado, 10f, dt);
        }
        else if (Altura > 0f || _vAltura > 0f)
        {
            _vAltura -= Gravidade * dt; Altura += _vAltura * dt;
            if (Altura <= 0f)
            {
                Altura = 0f;
                // Pouso forte: amassa e tomba para trás do movimento.
                if (_vAltura < -0.6f)
                {
                    Pousou = true;
                    _vAmassa += System.Math.Min(6f, -_vAltura * 1.6f);
                    _vInclina += (Vel.X >= 0f ? -1f : 1f) * 60f;
                }
                _vAltura = 0f;
            }
        }

        // Atrito exponencial, estável para qualquer dt.
        float atrito = NoAr ? AtritoAr : AtritoChao;
        // The displacement uses the velocity from before this step's friction.
        V2 dv = Vel * dt;
        Vel *= (float)System.Math.Exp(-atrito * dt);
        if (Vel.Len < 0.02f * escala) Vel = V2.Zero;

        // Rotação: mola amortecida que devolve a inclinação a zero.
        const float K = 90f, C = 7f;
        float acel = -K * Inclina - C * _vInclina;
        _vInclina += acel * dt; Inclina = M.Clamp(Inclina + _vInclina * dt, -70f, 70f);
        if (_vGiro != 0f || Giro != 0f)
        {
            Giro += _vGiro * dt;
            _vGiro *= (float)System.Math.Exp(-1.6f * dt);
            // Under 180 degrees per second, spin stops and the angle eases to the nearest whole
            // turn. From 700 the target is 720; close to it, Giro resets to 0 so the value does
            // not grow turn after turn.
            if (System.Math.Abs(_vGiro) < 180f)
            {
                float alvo = (float)System.Math.Round(Giro / 360f) * 360f; // fecha na volta inteira mais próxima
                Giro = M.Aproxima(Giro, alvo, 8f, dt); _vGiro = 0f;
                if (System.Math.Abs(Giro - alvo) < 0.5f) Giro = 0f;
            }
        }

        // Amassão do centro: mola rígida e amortecida.
        const float K_AMASSA = 140f, C_AMASSA = 11f;
        _vAmassa += (-K_AMASSA * Amassa - C_AMASSA * _vAmassa) * dt;
        Amassa = M.Clamp(Amassa + _vAmassa * dt, -0.35f, 0.4f);
        return dv;
    }

    public void BaterNaParede(V2 normal)
    {
        float vel = V2.Dot(Vel, normal);
        // Removes 135% of the inward speed, so it bounces out at 35%, then everything is halved.
        // Inward -2 becomes 0.7, then 0.35.
        if (vel < 0f) Vel -= normal * (vel * 1.35f);
        Vel *= 0.5f;
        _vAmassa += 3f; Bateu = true;
    }

    public void Zerar()
    {
        Vel = V2.Zero; Altura = 0f; _vAltura = 0f;
        Inclina = 0f; _vInclina = 0f; Giro = 0f; _vGiro = 0f; Amassa = 0f; _vAmassa = 0f; AlturaSegurado = 0f;
    }
}
