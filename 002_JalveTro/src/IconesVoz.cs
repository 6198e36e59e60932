using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace JalveTro
{
    // Ícones do estado de voz de cada jogador:
    //   mic               — o microfone
    //   mic riscado       — o microfone cortado
    //   alto riscado      — o alto-falante cortado: quem não está ouvindo
    // Quem está falando recebe o ícone do microfone em verde
    internal static class IconesVoz
    {
        /// <summary>
        /// AppDomain data key. The value is expected to be an int[] indexed by player id, holding
        /// the bit flags below, which may be combined.
        /// </summary>
        public const string Chave = "belreren.voz.estado";
        public const int TemVoz = 1;      // o jogo marcou que este fala
        public const int Mudo = 2;        // o microfone do jogo está cortado
        public const int SemOuvir = 4;    // o alto-falante do jogo está cortado
        public const int Falando = 8;     // está falando agora

        /// <summary>
        /// Texture side and pixels-per-unit, so these icons are also one world unit wide despite
        /// using half the resolution.
        /// </summary>
        private const int L = 128;

        private static Sprite _mic, _micCortado, _altoCortado;

        // O estado de cada jogador, publicado no AppDomain sob a Chave; relido no
        // máximo a cada 0,1 s. Lê, nunca cria
        private static int[] _estado;
        private static float _proxLeitura;

        /// <summary>
        /// The voice flags for player id. A missing array, a wrong type, a failed read or an id
        /// past the end all give 0, which means no voice. Reads are throttled with unscaled time so
        /// they continue while the game is paused. _proxLeitura starts at 0, so the first call
        /// always reads.
        /// </summary>
        public static int Estado(byte id)
        {
            if (Time.unscaledTime >= _proxLeitura)
            {
                _proxLeitura = Time.unscaledTime + 0.1f;
                try { _estado = AppDomain.CurrentDomain.GetData(Chave) as int[]; }
                catch { _estado = null; }
            }
            // The array is copied to a local so the check and the index both use the same array.
            int[] e = _estado;
            return e != null && id < e.Length ? e[id] : 0;
        }

        // O ícone e a cor do estado; nulo se o jogador não tem voz
        public static Sprite Icone(int estado, out Color cor)
        {
            cor = Color.white;
            if ((estado & TemVoz) == 0) return null;
            if ((estado & SemOuvir) != 0) return AltoCortado();
            if ((estado & Mudo) != 0) return MicCortado();
            if ((estado & Falando) != 0) cor = new Color(0.55f, 1f, 0.55f, 1f);
            return Mic();
        }

        // --- primitivas (distância com sinal, em pixels) ---
        private static float Circulo(Vector2 p, Vector2 c, float r) { return (p - c).magnitude - r; }

        private static float Capsula(Vector2 p, Vector2 a, Vector2 b, float r)
        {
            Vector2 pa = p - a, ba = b - a;
            float h = Mathf.Clamp01(Vector2.Dot(pa, ba) / Mathf.Max(1e-5f, Vector2.Dot(ba, ba)));
            return (pa - ba * h).magnitude - r;
        }

        private static float Caixa(Vector2 p, Vector2 c, Vector2 meio, float raio)
        {
            Vector2 d = p - c;
            Vector2 q = new Vector2(Mathf.Abs(d.x), Mathf.Abs(d.y)) - meio + new Vector2(raio, raio);
            return new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude
                + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - raio;
        }

        // Quadrilátero por distância ao maior dos quatro semi-espaços
        private static float Quad(Vector2 p, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            // Same half-space test as Tri in Icones. Vertices run counterclockwise, and the horn
            // quad follows that order.
            float Lado(Vector2 x, Vector2 y)
            {
                Vector2 dir = y - x;
                Vector2 n = new Vector2(dir.y, -dir.x).normalized;
                return Vector2.Dot(p - x, n);
            }
            return Mathf.Max(Mathf.Max(Lado(a, b), Lado(b, c)), Mathf.Max(Lado(c, d), Lado(d, a)));
        }

        // Gradiente vertical de cinza claro a escuro, recorte antialias; com traço,
        // um risco diagonal vermelho por cima da forma
        private static Sprite Pintar(string nome, System.Func<Vector2, float> forma, bool traco)
        {
            var tex = new Texture2D(L, L, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
            tex.filterMode = FilterMode.Trilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "JalveTro_Voz_" + nome;
            var px = new Il2CppStructArray<Color32>((long)L * L);
            Color fundo = new Color(0.04f, 0.04f, 0.05f, 1f);    // o aro escuro, como nos outros ícones
            for (int linha = 0; linha < L; linha++)
            {
                for (int coluna = 0; coluna < L; coluna++)
                {
                    Vector2 p = new Vector2(coluna + 0.5f, linha + 0.5f);
                    // do cinza claro (em cima) ao escuro
                    float v = Mathf.Lerp(0.78f, 0.98f, linha / (float)L);
                    // Unlike Icones, every pixel is shaded here. The rim is 5 px wide rather than
                    // 9.
                    Color miolo = Color.Lerp(fundo, new Color(v, v, v, 1f), Mathf.Clamp01(-forma(p) + 0.5f));
                    miolo.a = Mathf.Clamp01(5f - forma(p) + 0.5f);
                    if (traco)
                    {
                        // The slash runs from the bottom-left corner to the top-right corner. It
                        // is 16 px thick with its own 5 px dark rim.
                        float d = Capsula(p, new Vector2(22f, 22f), new Vector2(106f, 106f), 8f);
                        if (d < 5f)
                        {
                            Color riscado = new Color(0.92f, 0.16f, 0.16f, 1f);
                            Color metade = Color.Lerp(fundo, riscado, Mathf.Clamp01(-d + 0.5f));
                            float cobre = Mathf.Clamp01(5f - d + 0.5f);
                            miolo = Color.Lerp(miolo, metade, cobre);
                            // Taking the max alpha keeps the slash visible where it passes outside
                            // the shape.
                            miolo.a = Mathf.Max(miolo.a, cobre);
                        }
                    }
                    px[linha * L + coluna] = (Color32)miolo;
                }
            }
            tex.SetPixels32(px);
            tex.Apply(true, true);
            return Sprite.Create(tex, new Rect(0, 0, L, L), new Vector2(0.5f, 0.5f), L);
        }

        // Microfone: a cápsula, o suporte em U (meia argola abaixo dela), a haste e o pé
        private static float FormaMic(Vector2 p)
        {
            // The capsule spans y 57 to 115. The ring, with radius 29 and 8 px thick, is kept only
            // below its centre, which makes a U from y 43 to 76.
            float corpo = Capsula(p, new Vector2(64f, 74f), new Vector2(64f, 98f), 17f);
            float suporte = Mathf.Abs(Circulo(p, new Vector2(64f, 76f), 29f)) - 4f;
            if (p.y > 76f) suporte = 1000f;
            float haste = Capsula(p, new Vector2(64f, 47f), new Vector2(64f, 32f), 4f);
            float pe = Capsula(p, new Vector2(46f, 28f), new Vector2(82f, 28f), 5f);
            return Mathf.Min(Mathf.Min(Mathf.Min(corpo, suporte), haste), pe);
        }

        // Alto-falante: a caixa, a corneta e as duas ondas de som
        private static float FormaAlto(Vector2 p)
        {
            float corneta = Mathf.Min(
                Caixa(p, new Vector2(38f, 64f), new Vector2(12f, 16f), 3f),
                Quad(p, new Vector2(48f, 50f), new Vector2(76f, 26f),
                        new Vector2(76f, 102f), new Vector2(48f, 78f)));
            // Arcs of radius 16 and 30 around (78, 64), cut on the left at x 84 and x 88 so they
            // do not touch the horn.
            float onda1 = Mathf.Abs(Circulo(p, new Vector2(78f, 64f), 16f)) - 3.5f;
            if (p.x < 84f) onda1 = 1000f;
            float onda2 = Mathf.Abs(Circulo(p, new Vector2(78f, 64f), 30f)) - 3.5f;
            if (p.x < 88f) onda2 = 1000f;
            return Mathf.Min(corneta, Mathf.Min(onda1, onda2));
        }

        /// <summary>
        /// The microphone and the muted microphone share one shape. Only the red slash differs.
        /// </summary>
        public static Sprite Mic() { return _mic ?? (_mic = Pintar("mic", FormaMic, false)); }
        public static Sprite MicCortado() { return _micCortado ?? (_micCortado = Pintar("mic_cortado", FormaMic, true)); }
        public static Sprite AltoCortado() { return _altoCortado ?? (_altoCortado = Pintar("alto_cortado", FormaAlto, true)); }
    }
}
