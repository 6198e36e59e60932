// Stand-in do motor (UnityEngine) para o 002: o que faltava de matemática (Mathf, Quaternion, vetores,
// Matrix4x4, Random), do transform, das malhas, texturas, câmeras e quem desenha (dados guardados, nada
// desenhado), de Graphics/ImageConversion e das consultas de física.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class Mathf
    {

        public static float Pow(float a, float b) => MathF.Pow(a, b);
        public static float Tan(float v) => MathF.Tan(v);
        public static float Ceil(float v) => MathF.Ceiling(v);
        public static float MoveTowardsAngle(float a, float b, float d)
        {
            float x = Repeat(b - a, 360f); if (x > 180f) x -= 360f;
            return -d < x && x < d ? b : MoveTowards(a, a + x, d);
        }
    }

    public partial struct Quaternion
    {
        public static Quaternion LookRotation(Vector3 frente) => LookRotation(frente, Vector3.up);
        public static Quaternion LookRotation(Vector3 frente, Vector3 cima)
        {
            var f = frente.normalized;
            if (f.sqrMagnitude < 1e-10f) return identity;
            var r = Vector3.Cross(cima, f);
            if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(MathF.Abs(f.y) < 0.9f ? Vector3.up : Vector3.right, f);
            r = r.normalized;
            var u = Vector3.Cross(f, r);
            // Matriz de colunas (r, u, f) → quaternion.
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float tr = m00 + m11 + m22;
            Quaternion q;
            if (tr > 0) { float s = MathF.Sqrt(tr + 1f) * 2f; q = new((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
            else if (m00 > m11 && m00 > m22) { float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f; q = new(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            else if (m11 > m22) { float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f; q = new((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
            else { float s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f; q = new((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s); }
            return q.normalized;
        }
        public static Quaternion FromToRotation(Vector3 de, Vector3 para)
        {
            de = de.normalized; para = para.normalized;
            var eixo = Vector3.Cross(de, para);
            float ang = MathF.Atan2(eixo.magnitude, Vector3.Dot(de, para)) * Mathf.Rad2Deg;
            if (eixo.sqrMagnitude < 1e-12f)
            {
                if (ang < 90f) return identity;
                eixo = Vector3.Cross(de, MathF.Abs(de.x) < 0.9f ? Vector3.right : Vector3.up);
            }
            return AngleAxis(ang, eixo);
        }
        public Quaternion normalized { get { float n = MathF.Sqrt(x * x + y * y + z * z + w * w); return n > 1e-12f ? new(x / n, y / n, z / n, w / n) : identity; } }
    }

    public partial struct Vector2
    {
        public static Vector2 ClampMagnitude(Vector2 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;
        public static float Angle(Vector2 a, Vector2 b) => MathF.Abs(MathF.Atan2(a.x * b.y - a.y * b.x, a.x * b.x + a.y * b.y)) * Mathf.Rad2Deg;
        public string ToString(string f) => "(" + x.ToString(f, CultureInfo.InvariantCulture) + ", " + y.ToString(f, CultureInfo.InvariantCulture) + ")";
    }

    public partial struct Vector3
    {
        public static float Angle(Vector3 a, Vector3 b)
        {
            float d = MathF.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
            return d < 1e-15f ? 0f : MathF.Acos(Math.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }
        public string ToString(string f) => "(" + x.ToString(f, CultureInfo.InvariantCulture) + ", " + y.ToString(f, CultureInfo.InvariantCulture) + ", " + z.ToString(f, CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>Matriz 4x4 (linha, coluna), com a conta de verdade.</summary>
    public partial struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;
        public static Matrix4x4 identity => new() { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        public float this[int l, int c]
        {
            get => c switch { 0 => l switch { 0 => m00, 1 => m10, 2 => m20, _ => m30 }, 1 => l switch { 0 => m01, 1 => m11, 2 => m21, _ => m31 }, 2 => l switch { 0 => m02, 1 => m12, 2 => m22, _ => m32 }, _ => l switch { 0 => m03, 1 => m13, 2 => m23, _ => m33 } };
            set
            {
                switch (l * 4 + c)
                {
                    case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break;
                    case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break;
                    case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break;
                    case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; default: m33 = value; break;
                }
            }
        }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { float s = 0; for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j]; r[i, j] = s; }
            return r;
        }
        public static Matrix4x4 TRS(Vector3 pos, Quaternion rot, Vector3 esc)
        {
            var x = rot * new Vector3(esc.x, 0, 0); var y = rot * new Vector3(0, esc.y, 0); var z = rot * new Vector3(0, 0, esc.z);
            return new Matrix4x4 { m00 = x.x, m10 = x.y, m20 = x.z, m01 = y.x, m11 = y.y, m21 = y.z, m02 = z.x, m12 = z.y, m22 = z.z, m03 = pos.x, m13 = pos.y, m23 = pos.z, m33 = 1 };
        }
        public Matrix4x4 inverse
        {
            get
            {
                // Gauss-Jordan.
                var a = new float[4, 8];
                for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = this[i, j]; a[i, i + 4] = 1; }
                for (int c = 0; c < 4; c++)
                {
                    int p = c; for (int i = c + 1; i < 4; i++) if (MathF.Abs(a[i, c]) > MathF.Abs(a[p, c])) p = i;
                    if (MathF.Abs(a[p, c]) < 1e-12f) return new Matrix4x4();
                    for (int j = 0; j < 8; j++) (a[c, j], a[p, j]) = (a[p, j], a[c, j]);
                    float d = a[c, c]; for (int j = 0; j < 8; j++) a[c, j] /= d;
                    for (int i = 0; i < 4; i++) if (i != c) { float f = a[i, c]; for (int j = 0; j < 8; j++) a[i, j] -= f * a[c, j]; }
                }
                var r = new Matrix4x4(); for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i, j] = a[i, j + 4];
                return r;
            }
        }
    }

    public static partial class Random
    {
        /// <summary>
        /// The fixed seed gives the same sequence of values on every run, unlike Unity, which seeds
        /// its generator differently at each start; NextDouble also never yields 1, while Unity's
        /// Random.value can return 1.
        /// </summary>
        static readonly System.Random _r = new(12345);
        public static float value => (float)_r.NextDouble();
    }

    public partial struct Rect
    {
        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object o) => o is Rect r && r == this;
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
    }

    public partial class Transform
    {
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(localPosition, localRotation, localScale); return parent != null ? parent.localToWorldMatrix * m : m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }

    public partial class Renderer
    {
        MaterialPropertyBlock _bloco;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool HasPropertyBlock() => _bloco != null && !_bloco.isEmpty;
        public void SetPropertyBlock(MaterialPropertyBlock b)
        {
            if (b == null) { _bloco = null; return; }
            _bloco = new MaterialPropertyBlock(); _bloco.CopiarDe(b);
        }
        public void GetPropertyBlock(MaterialPropertyBlock b) { b.Clear(); if (_bloco != null) b.CopiarDe(_bloco); }
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal void CopiarDe(MaterialPropertyBlock o) { foreach (var p in o._v) _v[p.Key] = p.Value; }
    }

    public partial class Mesh
    {
        public IndexFormat indexFormat { get; set; }
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
    }

    public partial class Texture
    {
        public int anisoLevel { get; set; } = 1;
        /// <summary>
        /// Both wrapModeU and wrapModeV read and write the single wrapMode, so setting either one
        /// changes both axes, unlike Unity, where each axis keeps its own setting.
        /// </summary>
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
    }

    public partial class RenderTexture
    {
        public RenderTexture(int w, int h, int profundidade, RenderTextureFormat formato) : this(w, h, profundidade) { this.format = formato; }

        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        /// <summary>
        /// This stub always answers true, even before anything is created, unlike Unity, where
        /// IsCreated is false until the render texture is actually created on the GPU.
        /// </summary>
        public bool IsCreated() => true;

    }

    public partial class Camera
    {
        public bool useOcclusionCulling { get; set; } = true;
    }

    public partial class Collider2D
    {
        /// <summary>O ponto do colisor mais perto de p (o próprio p, se está dentro).</summary>
        public Vector2 ClosestPoint(Vector2 p)
        {
            if (Fisica.Distancia(this, p) <= 0f) return p;
            var cont = Contorno();
            if (cont.Count == 0) { var (o, r) = Circulo(); var d = p - o; return o + (d.sqrMagnitude > 0 ? d.normalized * r : Vector2.zero); }
            Vector2 melhor = cont[0]; float md = float.MaxValue;
            int n = Solido ? cont.Count : cont.Count - 1;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = cont[i], b = cont[(i + 1) % cont.Count], ab = b - a; float l = ab.sqrMagnitude;
                float t = l > 0 ? Math.Clamp(Vector2.Dot(p - a, ab) / l, 0f, 1f) : 0f;
                var q = a + ab * t; float dd = (p - q).sqrMagnitude;
                if (dd < md) { md = dd; melhor = q; }
            }
            return melhor;
        }
    }

    public static partial class Physics2D
    {
        public static int OverlapPointNonAlloc(Vector2 p, Collider2D[] res, int mascara = DefaultRaycastLayers)
        {
            int n = 0;
            foreach (var c in Fisica.Perto(p, 0f, mascara)) { if (n >= res.Length) break; res[n++] = c; }
            return n;
        }
        public static int RaycastNonAlloc(Vector2 origem, Vector2 dir, Il2CppStructArray<RaycastHit2D> res, float dist, int mascara)
            => Fisica.Copiar(Fisica.Raios(origem, dir, dist, mascara, 0f), res);
        public static int OverlapPointNonAlloc(Vector2 p, Il2CppReferenceArray<Collider2D> res, int mascara)
            => OverlapPointNonAlloc(p, (Collider2D[])res, mascara);
    }

    public partial class Object
    {
        public Il2CppSystem.Type GetIl2CppType() => new(GetType());
        public static Object[] FindObjectsOfType(Il2CppSystem.Type t) => Motor.Laco.Todos(true).Where(o => t.Tipo.IsInstanceOfType(o)).ToArray();
        public static Object[] FindObjectsOfType(Type t) => Motor.Laco.Todos(true).Where(o => t.IsInstanceOfType(o)).ToArray();
    }

    public static partial class Resources
    {

    }

    public static partial class Graphics
    {
        /// <summary>Copia os pixels (o material não é aplicado: o stand-in não tem shaders).</summary>

        public static void Blit(Texture de, RenderTexture para, Material mat)
        {
            if (para == null) return;
            for (int y = 0; y < para.height; y++)
                for (int x = 0; x < para.width; x++)
                {
                    float u = (x + 0.5f) / para.width, v = (y + 0.5f) / para.height;
                    Color c = de switch
                    {
                        Texture2D t => t.GetPixelBilinear(u, v),
                        RenderTexture r => r.Pixel((int)(u * r.width), (int)(v * r.height)),
                        _ => Color.clear,
                    };
                    para._px[y * para.width + x] = c;
                }
        }
    }

    public static partial class ImageConversion
    {
        /// <summary>Lê um PNG (8 bits, RGB/RGBA/cinza/paleta, sem entrelaçar) para a textura.</summary>
        public static bool LoadImage(Texture2D tex, byte[] dados, bool soLeitura) => Motor.Png.Ler(tex, dados);
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> dados, bool soLeitura) => LoadImage(tex, (byte[])dados, soLeitura);
        public static bool LoadImage(Texture2D tex, byte[] dados) => LoadImage(tex, dados, false);
    }

    public static partial class SortingLayer
    {
        /// <summary>As camadas de ordem do jogo têm o id igual ao valor.</summary>
        public static int GetLayerValueFromID(int id) => id;
    }

    public partial class AnimationClip : Object
    {
        public AnimationClip() { }
        public AnimationClip(IntPtr p) : base(p) { }
        public float length { get; set; }
    }
}
