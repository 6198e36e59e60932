using System;

namespace RaldeVel.Nucleo
{
    /// Medidas do braço, em unidades da Cyvirel; o mod escala esses valores pelo tamanho dela.
    public sealed class PerfilDoBraco
    {
        public float Comprimento      = 0.52f;
        public float EsticaMax        = 1.6f;    // alcance máximo = Comprimento*EsticaMax
        public float Minimo           = 0.12f;   // distância mínima entre ombro e mão
        public float RaioOmbro        = 0.086f;
        public float RaioPunho        = 0.07f;
        public float Contorno         = 0.026f;
        public float RaioPalma        = 0.094f;
        public float RaioDedo         = 0.034f;
        public float ComprimentoDedo  = 0.058f;
        public float RepousoFora      = 0.13f;
        public float RepousoBaixo     = -0.17f;  // um pouco abaixo do ombro: solto é braço pendido


        /// <summary>
        /// Every field is a float, so the copy shares nothing with the original.
        /// </summary>
        public PerfilDoBraco Copia() => (PerfilDoBraco)MemberwiseClone();
    }

    /// Curva cúbica entre ombro e mão, arqueada para o lado do braço.
    public sealed class BracoDeBorracha : IModeloDeBraco
    {
        public string Nome => "borracha";

        /// Cresce do Comprimento até Comprimento*EsticaMax conforme o puxão. EsticaMax=1 desliga.
        public float AlcanceMax(PerfilDoBraco p, float escala, float puxao)
            => p.Comprimento * escala * (1f + (p.EsticaMax - 1f) * M.Clamp01(puxao));

        /// Ombro→mão. Cada lado curva para o seu lado do corpo.
        public void Curva(PerfilDoBraco p, float escala, V2 ombro, V2 mao,
                          int lado, out V2 c1, out V2 c2)
        {
            V2 segmento = mao - ombro;
            float comp  = segmento.Len;
            // When the hand sits on the shoulder, the axis falls back to straight down.
            V2 axial    = segmento.Norm(new V2(0f, -1f));
            V2 flecha   = axial.Perp * (lado < 0 ? -1f : 1f);

            float r = p.Comprimento * escala * 0.5f;
            float a = 0f;
            // The arm is kept at length 2r as two straight halves, so a closer hand bows it out by
            // Pythagoras. With r 0.26 and comp 0.26, a is about 0.225. At comp ≥ 2r the arm is
            // straight.
            if (comp < r * 2f) a = (float)Math.Sqrt(Math.Max(0f, r * r - comp * comp * 0.25f));
            V2 meio = ombro + segmento * 0.5f + flecha * a;

            const float M = 0.75f;   // comprimento da tangente no ombro e na mão
            c1 = V2.Lerp(ombro, meio, M) + flecha * (a * 0.12f);
            c2 = V2.Lerp(mao,   meio, M) + flecha * (a * 0.12f);
        }

        /// <summary>
        /// Cubic Bezier: t = 0 gives a and t = 1 gives d.
        /// </summary>
        public static V2 Bezier(V2 a, V2 b, V2 c, V2 d, float t)
        {
            float u = 1f - t, u2 = u * u, t2 = t * t;
            return a * (u2 * u) + b * (3f * u2 * t) + c * (3f * u * t2) + d * (t2 * t);
        }

        public static V2 Tangente(V2 a, V2 b, V2 c, V2 d, float t)
        {
            float u = 1f - t;
            // This is the curve's derivative and is not normalized.
            return (b - a) * (3f * u * u) + (c - b) * (6f * u * t) + (d - c) * (3f * t * t);
        }
    }

}
