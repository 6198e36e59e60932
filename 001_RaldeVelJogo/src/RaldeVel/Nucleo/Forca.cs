namespace RaldeVel.Nucleo;

/// <summary>
/// Força (fôlego). O esforço a gasta; ela só volta depois de um instante sem gastar,
/// e volta mais depressa quanto mais tempo passa sem gasto.
/// </summary>
public sealed class Forca
{
    public float Valor = 1f;          // 1 forte, 0 exausto
    private float _semGastar = 10f;   // começa descansado

    public float GastoPorSegundo = 1f;
    public float RecuperaPorSegundo = 0.22f;

    public void Gastar(float quanto)
    {
        if (quanto <= 0f) return;
        Valor = System.Math.Max(0f, Valor - quanto * GastoPorSegundo); _semGastar = 0f;
    }

    public void Passo(float dt)
    {
        _semGastar += dt;
        // Recovery starts after 0.6 s without spending. The rate grows with idle time up to 2.5
        // times at 5 s, or 0.55 per second with the defaults.
        if (_semGastar > 0.6f) Valor = System.Math.Min(1f, Valor + dt * RecuperaPorSegundo * (1f + System.Math.Min(1.5f, _semGastar * 0.3f)));
    }

    public float Tremor => M.Clamp01((0.3f - Valor) / 0.3f);
    public float Fator => 0.35f + 0.65f * M.Suave(Valor / 0.5f);
    /// <summary>
    /// At Valor 0, this is 1.2 per second.
    /// </summary>
    public float ChanceDeSoltarPorSegundo => Valor < 0.15f ? (0.15f - Valor) * 8f : 0f;

    /// <summary>Verdadeiro quando a força não está cheia ou foi gasta há pouco.</summary>
    public bool Relevante => Valor < 0.97f || _semGastar < 0.8f;
}
