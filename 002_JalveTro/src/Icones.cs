using System;
using System.Diagnostics;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace JalveTro
{
    /// <summary>
    /// Builds the HUD icons at run time from signed distance functions: negative inside a shape,
    /// positive outside, in pixels, with y growing upward because row 0 is the texture's bottom
    /// row. Each icon is painted on its first request and then cached.
    /// </summary>
    internal static class Icones
    {
        /// <summary>
        /// This is the texture side, and it is also the pixels-per-unit passed to Sprite.Create, so
        /// every icon is one world unit wide.
        /// </summary>
        private const int L = 256;

        private static Sprite _correr, _pular, _gesto, _agachar;
        private static Sprite _joinha, _apontar, _palmas;

        internal struct V2
        {
            public float x, y;
            public V2(float x, float y) { this.x = x; this.y = y; }
            public static V2 operator +(V2 a, V2 b) => new V2(a.x + b.x, a.y + b.y);
            public static V2 operator -(V2 a, V2 b) => new V2(a.x - b.x, a.y - b.y);
            public static V2 operator *(V2 a, float k) => new V2(a.x * k, a.y * k);
            public float magnitude => (float)System.Math.Sqrt(x * x + y * y);
            public static float Dot(V2 a, V2 b) => a.x * b.x + a.y * b.y;
        }

        private static float Min(float a, float b) { return a < b ? a : b; }
        private static float Max(float a, float b) { return a > b ? a : b; }
        private static float Abs(float a) { return a < 0 ? -a : a; }
        private static float Clamp01(float a) { return a < 0 ? 0 : (a > 1 ? 1 : a); }
        private static float Lerp(float a, float b, float t) { return a + (b - a) * t; }

        // --- primitivas (distância com sinal, em pixels) ---
        private static float Circulo(V2 p, V2 c, float r) { return (p - c).magnitude - r; }

        /// <summary>
        /// Distance to segment ab, minus r. h clamps the projection to the segment. The 1e-5 floor
        /// keeps a == b from dividing by zero, and the shape then becomes a circle at a.
        /// </summary>
        private static float Capsula(V2 p, V2 a, V2 b, float r)
        {
            V2 pa = p - a, ba = b - a;
            float h = Clamp01(V2.Dot(pa, ba) / Max(1e-5f, V2.Dot(ba, ba)));
            return (pa - ba * h).magnitude - r;
        }

        /// <summary>
        /// Rounded box. meio is the half-size, and the corner radius is carved inside it, so the
        /// outer extent stays meio. For example, meio (46, 58) with raio 40 leaves straight edges
        /// only 12 and 36 px long. giro is in radians and rotates the box about its own centre c.
        /// </summary>
        private static float Caixa(V2 p, V2 c, V2 meio, float raio, float giro = 0f)
        {
            V2 d = p - c;
            if (giro != 0)
            {
                float cs = (float)System.Math.Cos(-giro), sn = (float)System.Math.Sin(-giro);
                d = new V2(d.x * cs - d.y * sn, d.x * sn + d.y * cs);
            }
            float dx = Abs(d.x) - meio.x + raio, dy = Abs(d.y) - meio.y + raio;
            V2 fora = new V2(Max(dx, 0), Max(dy, 0));
            // Outside, this is the Euclidean distance to the shrunken box. Inside, it is the
            // larger of dx and dy, both negative there.
            return fora.magnitude + Min(Max(dx, dy), 0) - raio;
        }

        // Triângulo por distância ao maior dos três semi-espaços
        private static float Tri(V2 p, V2 a, V2 b, V2 c)
        {
            // Signed distance to line xy, using the normal (n.y, -n.x). Vertices must run
            // counterclockwise, as in Pular and Agachar. Reversed order makes every Lado positive
            // somewhere, so the triangle draws nothing. The 1e-6 floor covers coincident vertices.
            float Lado(V2 x, V2 y)
            {
                V2 n = y - x;
                float m = n.magnitude; if (m < 1e-6f) m = 1e-6f;
                return V2.Dot(p - x, new V2(n.y / m, -n.x / m));
            }
            return Max(Lado(a, b), Max(Lado(b, c), Lado(c, a)));
        }

        // --- pintura ---
        // Gradiente vertical (escuro embaixo, claro em cima), recorte antialias de
        // 1 px, aro escuro de silhueta, zonas escuras opcionais e, opcional, a
        // lente numa cor própria
        private static Sprite Pintar(string nome, Func<V2, float> forma,
            Func<V2, float> escuro, Func<V2, float> visor)
        {
            // The finally block logs the time even if painting throws.
            long t0 = Stopwatch.GetTimestamp();
            try { return PintarJa(nome, forma, escuro, visor); }
            finally
            {
                float ms = (Stopwatch.GetTimestamp() - t0) * 1000f / Stopwatch.Frequency;
                Plugin.Registro.LogInfo("[fp] ícone " + nome + ": " + ms.ToString("0") + " ms");
            }
        }

        private static Sprite PintarJa(string nome, Func<V2, float> forma,
            Func<V2, float> escuro, Func<V2, float> visor)
        {
            // Mipmaps are on for trilinear filtering. HideAndDontSave keeps the texture through
            // scene changes and asset unloads, which the static caches depend on.
            Texture2D tex = new Texture2D(L, L, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
            tex.filterMode = FilterMode.Trilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "JalveTro_Icone_" + nome;

            Il2CppStructArray<Color32> px = new Il2CppStructArray<Color32>((long)L * L);
            for (int linha = 0; linha < L; linha++)
            {
                for (int coluna = 0; coluna < L; coluna++)
                {
                    // Samples the pixel centre.
                    V2 p = new V2(coluna + 0.5f, linha + 0.5f);
                    float d = forma(p);
                    float r = 0, g = 0, b = 0, a = 0;
                    // Pixels more than 9 px outside the shape stay fully transparent. That 9 px is
                    // the width of the silhouette rim.
                    if (d < 9f)
                    {
                        // v runs from 0 at the bottom row to almost 1 at the top, so the fill goes
                        // from 0.70 grey at the bottom to 0.93 at the top.
                        float v = linha / (float)L;
                        float fundo = Lerp(0.70f, 0.93f, v);
                        float fr = fundo, fg = fundo, fb = fundo;
                        // 1000 means "far outside" when there is no zone.
                        float ds = escuro != null ? escuro(p) : 1000f;
                        float dv = visor != null ? visor(p) : 1000f;
                        if (ds < 0f)
                        {
                            // zona escura
                            float fv = Lerp(0.85f, 1.10f, v);
                            fr = 0.360f * fv; fg = 0.370f * fv; fb = 0.400f * fv;
                        }
                        // The lens is applied after the dark zone, so it wins where the two
                        // overlap.
                        if (dv < 0f)
                        {
                            // a lente: um azul que clareia para cima
                            float fv = Clamp01((linha - 128f) / 64f);
                            fr = Lerp(0.55f, 0.88f, fv); fg = Lerp(0.75f, 0.96f, fv); fb = Lerp(0.82f, 1.0f, fv);
                        }
                        // contornos das zonas escuras e da lente: uma cor escura só
                        bool fenda = false;
                        // The outline band extends 2.2 px on each side of the zone edge and
                        // overrides both fills. The 2.2-radius knuckle slots in Joinha and Apontar
                        // therefore come out as dark lines about 8.8 px wide, drawn entirely by
                        // this band.
                        if (escuro != null && Abs(ds) < 2.2f) fenda = true;
                        if (visor != null && Abs(dv) < 2.6f) fenda = true;
                        if (fenda) { fr = 0.05f; fg = 0.05f; fb = 0.06f; }
                        // Blends across about one pixel of the edge, from full fill at d = -0.5 to
                        // the near-black rim at d = 0.5.
                        float cobertura = Clamp01(-d + 0.5f);   // recorte antialias
                        float aro = Clamp01(9f - d + 0.5f);     // aro preto de silhueta
                        r = Lerp(0.04f, fr, cobertura);
                        g = Lerp(0.04f, fg, cobertura);
                        b = Lerp(0.05f, fb, cobertura);
                        a = aro;
                    }
                    Color32 s = default(Color32);
                    // Adding 0.5 rounds to the nearest byte. The clamp keeps the value inside
                    // 0..255.
                    s.r = (byte)(Clamp01(r) * 255f + 0.5f);
                    s.g = (byte)(Clamp01(g) * 255f + 0.5f);
                    s.b = (byte)(Clamp01(b) * 255f + 0.5f);
                    s.a = (byte)(Clamp01(a) * 255f + 0.5f);
                    px[linha * L + coluna] = s;
                }
            }
            tex.SetPixels32(px);
            // Rebuilds the mipmaps and drops the CPU-side copy, so the pixels cannot be read back
            // afterwards.
            tex.Apply(true, true);
            return Sprite.Create(tex, new Rect(0, 0, L, L), new Vector2(0.5f, 0.5f), L);
        }

        // --- os símbolos ---

        // corrida: corpo inclinado com a lente, braços e traços ao lado
        public static Sprite Correr()
        {
            if (_correr != null) return _correr;
            // Body, leg and lens share this tilt of about -12.6°, but each box rotates about its
            // own centre.
            float giro = -0.22f;
            // Min of distances is the union of the shapes.
            return _correr = Pintar("correr", p =>
                Min(Min(Min(Min(Min(Min(
                    Caixa(p, new V2(140, 138), new V2(46, 58), 40, giro),   // corpo, inclinado
                    Caixa(p, new V2(90, 132), new V2(16, 34), 12, giro)),    // perna, inclinada junto
                    Capsula(p, new V2(122, 86), new V2(98, 52), 17f)),       // braço de trás
                    Capsula(p, new V2(158, 86), new V2(190, 62), 17f)),      // braço da frente
                    Capsula(p, new V2(22, 168), new V2(62, 168), 7f)),       // traço
                    Capsula(p, new V2(12, 132), new V2(56, 132), 7f)),       // traço
                    Capsula(p, new V2(26, 96), new V2(60, 96), 7f)),         // traço
                null,
                p => { return Caixa(p, new V2(166, 160), new V2(30, 17), 16f, giro); });   // lente
        }

        // pulo: corpo num triângulo, tronco, faixa larga e braços bem abertos
        public static Sprite Pular()
        {
            if (_pular != null) return _pular;
            return _pular = Pintar("pular", p =>
                Min(Min(Min(Min(
                    Tri(p, new V2(128, 230), new V2(56, 150), new V2(200, 150)),  // corpo num triângulo
                    Caixa(p, new V2(128, 120), new V2(30, 42), 6)),               // tronco
                    Caixa(p, new V2(128, 40), new V2(84, 11), 10)),               // faixa larga
                    Capsula(p, new V2(60, 74), new V2(78, 62), 7f)),              // braço da esquerda, bem aberto
                    Capsula(p, new V2(196, 74), new V2(178, 62), 7f)),            // braço da direita, bem aberto
                p =>
                    Caixa(p, new V2(128, 40), new V2(84, 11), 10),                // a faixa, escura
                null);
        }

        // agachado: corpo arredondado e baixo, com uma zona escura
        public static Sprite Agachar()
        {
            if (_agachar != null) return _agachar;
            return _agachar = Pintar("agachar", p =>
                Min(Min(Min(Min(Min(
                    Caixa(p, new V2(132, 104), new V2(52, 44), 38f),            // corpo agachado
                    Caixa(p, new V2(72, 104), new V2(16, 30), 10f)),           // perna de trás
                    Caixa(p, new V2(112, 50), new V2(17, 13), 8f)),            // pé de trás
                    Caixa(p, new V2(154, 50), new V2(17, 13), 8f)),            // pé da frente
                    Tri(p, new V2(128, 168), new V2(164, 210), new V2(92, 210))),  // o topo em triângulo
                Caixa(p, new V2(128, 226), new V2(10, 18), 4f)),               // a ponta de cima
                p => Caixa(p, new V2(156, 118), new V2(30, 14), 14f),          // zona escura
                null);
        }

        // gesto: tronco girado, braços e dedos, e dois arcos de movimento
        public static Sprite Gesto()
        {
            if (_gesto != null) return _gesto;
            float giro = 0.18f;
            // Each arc is a ring 12 px thick with radius 112. Adding 1000 cuts it to the part with
            // y ≥ 150, and x ≤ 70 for the left arc or x ≥ 190 for the right arc.
            return _gesto = Pintar("gesto", p =>
                Min(Min(Min(Min(Min(Min(Min(
                    Caixa(p, new V2(132, 96), new V2(42, 46), 22f, giro),   // tronco
                    Capsula(p, new V2(102, 128), new V2(84, 196), 14f)),     // dedo
                    Capsula(p, new V2(122, 136), new V2(114, 214), 14f)),    // dedo
                    Capsula(p, new V2(142, 136), new V2(146, 212), 14f)),    // dedo
                    Capsula(p, new V2(160, 128), new V2(176, 192), 13f)),    // dedo
                    Capsula(p, new V2(170, 80), new V2(212, 120), 15f)),     // polegar
                // arco de movimento, no alto à esquerda
                Abs(Circulo(p, new V2(130, 120), 112f)) - 6f + (p.y < 150 || p.x > 70 ? 1000f : 0f)),
                // o mesmo arco, espelhado, no alto à direita
                Abs(Circulo(p, new V2(130, 120), 112f)) - 6f + (p.y < 150 || p.x < 190 ? 1000f : 0f)),
                null, null);
        }

        // joinha: punho fechado, polegar no ar
        public static Sprite Joinha()
        {
            if (_joinha != null) return _joinha;
            return _joinha = Pintar("joinha", p =>
                Min(Caixa(p, new V2(140, 96), new V2(58, 46), 24f),         // o punho
                    Capsula(p, new V2(96, 120), new V2(92, 206), 19f)),     // o polegar
                p =>
                {   // três frestas nos nós dos dedos do punho
                    float v = 1000f;
                    for (int i = 0; i < 3; i++)
                        v = Min(v, Capsula(p, new V2(150, 70 + i * 22), new V2(190, 70 + i * 22), 2.2f));
                    return v;
                },
                null);
        }

        // apontar: o dedo reto para a frente e o punho por trás
        public static Sprite Apontar()
        {
            if (_apontar != null) return _apontar;
            return _apontar = Pintar("apontar", p =>
                Min(Min(
                    Caixa(p, new V2(96, 110), new V2(56, 48), 24f),         // o punho
                    Capsula(p, new V2(130, 142), new V2(226, 142), 16f)),   // o dedo para a frente
                    Capsula(p, new V2(78, 150), new V2(118, 176), 15f)),    // o polegar
                p =>
                {   // duas frestas nos nós dos dedos do punho
                    float v = 1000f;
                    for (int i = 0; i < 2; i++)
                        v = Min(v, Capsula(p, new V2(70, 84 + i * 24), new V2(132, 84 + i * 24), 2.2f));
                    return v;
                },
                null);
        }

        // palmas: as duas mãos inclinadas, uma contra a outra, e os traços do choque
        public static Sprite Palmas()
        {
            if (_palmas != null) return _palmas;
            return _palmas = Pintar("palmas", p =>
                Min(Min(Min(Min(
                    Caixa(p, new V2(100, 104), new V2(30, 52), 20f, -0.32f),   // mão da esquerda, inclinada
                    Caixa(p, new V2(156, 104), new V2(30, 52), 20f, 0.32f)),   // mão da direita, inclinada
                    Capsula(p, new V2(128, 214), new V2(128, 236), 6f)),       // traço do choque
                    Capsula(p, new V2(84, 200), new V2(70, 218), 6f)),         // traço do choque
                    Capsula(p, new V2(172, 200), new V2(186, 218), 6f)),       // e do outro lado
                p =>
                    Min(Capsula(p, new V2(128, 60), new V2(128, 158), 2.4f),   // a fresta do encontro
                        1000f),
                null);
        }
    }
}
