// Stand-in do motor (UnityEngine): o que o 003 usa além da base — mais contas de Mathf e Vector3, Random,
// ColorUtility, PNG de verdade (Texture2D.EncodeToPNG, ImageConversion), o textInfo e a transparência do
// TextMeshPro, o handle da cena e o tipo do Il2Cpp de cada objeto.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static partial class Mathf
    {

        public static float Floor(float v) => MathF.Floor(v);


        public static float Log(float v) => MathF.Log(v);
        public static float Log(float v, float b) => MathF.Log(v, b);


        public static float Asin(float v) => MathF.Asin(v);
        public static float Acos(float v) => MathF.Acos(v);
        public static float Atan(float v) => MathF.Atan(v);
        public static float PingPong(float t, float n) { t = Repeat(t, n * 2f); return n - MathF.Abs(t - n); }
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float DeltaAngle(float a, float b) { float d = Repeat(b - a, 360f); return d > 180f ? d - 360f : d; }
        public static float LerpAngle(float a, float b, float t) => a + DeltaAngle(a, b) * Clamp01(t);
        public static float SmoothDamp(float atual, float alvo, ref float vel, float tempo, float max, float dt)
        {
            tempo = Max(0.0001f, tempo);
            float o = 2f / tempo, x = o * dt, e = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float mudanca = Clamp(atual - alvo, -max * tempo, max * tempo);
            float alvo2 = atual - mudanca;
            float tmp = (vel + o * mudanca) * dt;
            vel = (vel - o * tmp) * e;
            float saida = alvo2 + (mudanca + tmp) * e;
            if (alvo - atual > 0f == saida > alvo) { saida = alvo; vel = (saida - alvo) / dt; }
            return saida;
        }
        public static float SmoothDamp(float atual, float alvo, ref float vel, float tempo) => SmoothDamp(atual, alvo, ref vel, tempo, float.PositiveInfinity, Time.deltaTime);
        /// <summary>
        /// Builds its own hash-based gradient noise, so values for the same coordinates differ from
        /// Unity's PerlinNoise. At every integer point xf and yf are 0, every Grad gives 0 and the
        /// result is exactly 0.5. The result is clamped to [0, 1].
        /// </summary>
        public static float PerlinNoise(float x, float y)
        {
            // Ruído de gradiente suave em [0, 1] (2D, grade inteira, interpolação quíntica).
            static float Grad(int h, float dx, float dy) { h = (int)((uint)(h * 374761393 + 668265263) >> 29); return ((h & 1) == 0 ? dx : -dx) + ((h & 2) == 0 ? dy : -dy); }
            static int H(int i, int j) => unchecked(i * 73856093 ^ j * 19349663);
            static float F(float t) => t * t * t * (t * (t * 6 - 15) + 10);
            int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
            float xf = x - xi, yf = y - yi, u = F(xf), v = F(yf);
            float a = LerpUnclamped(Grad(H(xi, yi), xf, yf), Grad(H(xi + 1, yi), xf - 1, yf), u);
            float b = LerpUnclamped(Grad(H(xi, yi + 1), xf, yf - 1), Grad(H(xi + 1, yi + 1), xf - 1, yf - 1), u);
            return Clamp01(LerpUnclamped(a, b, v) * 0.5f + 0.5f);
        }
    }

    public partial struct Vector3
    {
        public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public static Vector3 ClampMagnitude(Vector3 v, float max) { float m = v.magnitude; return m > max && m > 0 ? v * (max / m) : v; }
        public static Vector3 MoveTowards(Vector3 a, Vector3 b, float d) { var dif = b - a; float m = dif.magnitude; return m <= d || m == 0f ? b : a + dif / m * d; }
    }

    /// <summary>Sorteios da Unity: um gerador só, com semente trocável.</summary>
    public static partial class Random
    {
        static System.Random _g = new();
        /// <summary>
        /// A seed starts a new System.Random, so the numbers that follow a given seed are not the
        /// ones Unity's generator gives for that seed.
        /// </summary>
        public static void InitState(int semente) => _g = new System.Random(semente);

        public static float Range(float a, float b) => a + (b - a) * (float)_g.NextDouble();
        public static int Range(int a, int b) => b > a ? _g.Next(a, b) : a;
        public static Vector2 insideUnitCircle { get { float ang = Range(0f, 2f * MathF.PI), r = MathF.Sqrt(value); return new Vector2(MathF.Cos(ang) * r, MathF.Sin(ang) * r); } }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    public static partial class ColorUtility
    {
        static byte B(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
        public static string ToHtmlStringRGB(Color c) => $"{B(c.r):X2}{B(c.g):X2}{B(c.b):X2}";
        public static string ToHtmlStringRGBA(Color c) => $"{B(c.r):X2}{B(c.g):X2}{B(c.b):X2}{B(c.a):X2}";
        /// <summary>#RGB, #RGBA, #RRGGBB, #RRGGBBAA ou um nome (red, white, ...).</summary>
        public static bool TryParseHtmlString(string s, out Color cor)
        {
            cor = new Color(0, 0, 0, 1);
            if (string.IsNullOrEmpty(s)) return false;
            var nomes = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
            {
                ["red"] = Color.red, ["green"] = Color.green, ["blue"] = Color.blue, ["white"] = Color.white, ["black"] = Color.black,
                ["yellow"] = new Color(1, 0.92f, 0.016f, 1), ["cyan"] = new Color(0, 1, 1, 1), ["magenta"] = new Color(1, 0, 1, 1),
                ["grey"] = new Color(0.5f, 0.5f, 0.5f, 1), ["gray"] = new Color(0.5f, 0.5f, 0.5f, 1), ["clear"] = new Color(0, 0, 0, 0),
            };
            // Only the eleven names in the table above are known. Other names that Unity accepts,
            // such as orange or purple, return false here.
            if (s[0] != '#') return nomes.TryGetValue(s, out cor);
            var h = s.Substring(1);
            if (!Regex.IsMatch(h, "^[0-9A-Fa-f]+$")) return false;
            if (h.Length is 3 or 4) h = string.Concat(h.Select(ch => new string(ch, 2)));
            if (h.Length is not (6 or 8)) return false;
            float P(int i) => int.Parse(h.Substring(i, 2), NumberStyles.HexNumber) / 255f;
            cor = new Color(P(0), P(2), P(4), h.Length == 8 ? P(6) : 1f);
            return true;
        }
    }

    /// <summary>PNG de verdade: RGBA 8 bits, sem entrelaçamento; lê os cinco filtros.</summary>
    public static partial class ImageConversion
    {
        public static byte[] EncodeToPNG(Texture2D t)
        {
            int w = t.width, h = t.height;
            var px = t.GetPixels32();
            using var cru = new MemoryStream();
            using (var z = new ZLibStream(cru, CompressionLevel.Optimal, true))
                for (int y = h - 1; y >= 0; y--)   // a Unity guarda de baixo para cima; o PNG, de cima para baixo
                {
                    z.WriteByte(0);
                    for (int x = 0; x < w; x++) { var c = px[y * w + x]; z.WriteByte(c.r); z.WriteByte(c.g); z.WriteByte(c.b); z.WriteByte(c.a); }
                }
            using var saida = new MemoryStream();
            saida.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            Be(ihdr, 0, w); Be(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
            Pedaco(saida, "IHDR", ihdr);
            Pedaco(saida, "IDAT", cru.ToArray());
            Pedaco(saida, "IEND", new byte[0]);
            return saida.ToArray();
        }



        static int Paeth(int a, int b, int c) { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); return pa <= pb && pa <= pc ? a : pb <= pc ? b : c; }
        static void Be(byte[] b, int i, int v) { b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v; }
        static int BeLer(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
        static void Pedaco(Stream s, string nome, byte[] dados)
        {
            var tam = new byte[4]; Be(tam, 0, dados.Length); s.Write(tam);
            var tn = System.Text.Encoding.ASCII.GetBytes(nome);
            s.Write(tn); s.Write(dados);
            uint crc = Crc(Crc(0xFFFFFFFFu, tn), dados) ^ 0xFFFFFFFFu;
            var cb = new byte[4]; Be(cb, 0, (int)crc); s.Write(cb);
        }
        static uint Crc(uint c, byte[] d)
        {
            foreach (var x in d) { c ^= x; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; }
            return c;
        }
    }

    public partial class Transform
    {
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
    }

    public partial class Texture2D
    {
        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);
        public bool LoadImage(byte[] dados) => ImageConversion.LoadImage(this, dados);
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        /// <summary>Um número por cena carregada (muda a cada carga).</summary>
        public int handle => (name ?? "").GetHashCode() ^ buildIndex;
    }
}

namespace TMPro
{
    using UnityEngine;
    public partial class TMP_CharacterInfo : Il2CppSystem.Object
    {
        public char character;
        public bool isVisible;
        public Vector3 bottomLeft, topRight, topLeft, bottomRight;
        public int lineNumber;
    }

    /// <summary>Onde cada letra ficou: uma letra de 0,55·fontSize de largura, linhas de 1,2·fontSize, a partir da origem.</summary>
    public partial class TMP_TextInfo : Il2CppSystem.Object
    {
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public partial class TMP_Text
    {
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        /// <summary>
        /// Each read builds a new TMP_TextInfo, unlike TextMeshPro, which keeps one object and
        /// refills it when the mesh updates.
        /// </summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                // The layout uses fixed cell sizes instead of font glyphs: each character is
                // 0.55·fontSize wide and each line is 1.2·fontSize tall, scaled by 0.1 for the
                // world-space TextMeshPro. Only '\n' starts a new line, and nothing wraps. For
                // fontSize 10 in UI text, the second character of the first line spans x 5.5 to 11
                // and y -12 to 0.
                float escala = this is TextMeshPro ? 0.1f : 1f, lw = fontSize * 0.55f * escala, lh = fontSize * 1.2f * escala;
                var info = new TMP_TextInfo();
                var lista = new List<TMP_CharacterInfo>();
                int linha = 0, col = 0;
                foreach (var ch in TextoVisivel)
                {
                    if (ch == '\n') { linha++; col = 0; continue; }
                    var bl = new Vector3(col * lw, -(linha + 1) * lh, 0);
                    lista.Add(new TMP_CharacterInfo
                    {
                        character = ch, isVisible = !char.IsWhiteSpace(ch), lineNumber = linha,
                        bottomLeft = bl, topRight = bl + new Vector3(lw, lh, 0), topLeft = bl + new Vector3(0, lh, 0), bottomRight = bl + new Vector3(lw, 0, 0),
                    });
                    col++;
                }
                info.characterInfo = lista.ToArray();
                info.characterCount = lista.Count;
                info.lineCount = TextoVisivel.Length == 0 ? 0 : linha + 1;
                return info;
            }
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public partial class Il2CppObjectBase
    {
        /// <summary>O tipo do objeto como o Il2Cpp o vê.</summary>
        public Il2CppSystem.Type GetIl2CppType() => new(GetType());
    }
}

namespace UnityEngine
{
    /// <summary>A área de transferência do sistema (aqui, guardada no processo).</summary>
    public static partial class GUIUtility
    {
        /// <summary>
        /// The value is kept only in this process, so nothing is sent to or read from the operating
        /// system clipboard as it is in Unity.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
