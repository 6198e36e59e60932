// Stand-in do motor (UnityEngine): o que desenha guarda os seus dados e não desenha nada. A malha guarda
// vértices e triângulos, a textura os pixels, o sprite o recorte; os limites saem desses dados.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Textures, sprites, shaders, materials, meshes and renderers keep their data and draw
    /// nothing. Nothing reaches a GPU, and renderer world bounds are worked out from sprite or mesh
    /// data through the transform.
    /// </summary>
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, BGRA32 = 14 }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }
    public enum SpriteMeshType { FullRect, Tight }

    public partial class Texture : Object
    {
        public Texture() { }
        public Texture(IntPtr p) : base(p) { }
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        Color32[] _px;
        public Texture2D(int largura, int altura) : this(largura, altura, TextureFormat.RGBA32, true) { }
        public Texture2D(int largura, int altura, TextureFormat formato, bool mipChain)
        {
            width = Math.Max(1, largura); height = Math.Max(1, altura); format = formato;
            _px = new Color32[width * height];
        }
        public Texture2D(int largura, int altura, TextureFormat formato, bool mip, bool linear) : this(largura, altura, formato, mip) { }
        public Texture2D(IntPtr p) : this(1, 1) { }
        public TextureFormat format { get; }
        /// <summary>
        /// Builds a new 4×4 white texture on every read, whereas Unity hands out one shared
        /// built-in texture.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); return t; } }

        public Color32[] GetPixels32() => (Color32[])_px.Clone();
        public Color[] GetPixels() => _px.Select(c => (Color)c).ToArray();
        public void SetPixels32(Color32[] px) { if (px.Length != _px.Length) throw new ArgumentException("tamanho errado"); Array.Copy(px, _px, px.Length); }
        public void SetPixels(Color[] px) => SetPixels32(px.Select(c => (Color32)c).ToArray());
        /// <summary>
        /// Out-of-range coordinates are always clamped here, whatever wrapMode says; Unity clamps
        /// or repeats them by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _px[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _px[y * width + x] = c; }
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y); float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
        }
        /// <summary>
        /// Apply does nothing, since the pixels already live in the array; Unity uploads them to
        /// the GPU here.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; _px = new Color32[w * h]; return true; }
        /// <summary>Lê da textura ativa (RenderTexture.active) para este retângulo.</summary>
        public void ReadPixels(Rect r, int dx, int dy)
        {
            // With no active RenderTexture the pixels read as black, while Unity reads from the
            // screen in that case.
            var fonte = RenderTexture.active;
            for (int y = 0; y < (int)r.height; y++)
                for (int x = 0; x < (int)r.width; x++)
                    SetPixel(dx + x, dy + y, fonte != null ? fonte.Pixel((int)r.x + x, (int)r.y + y) : Color.black);
        }
    }

    public partial class RenderTexture : Texture
    {
        internal Color32[] _px;
        public RenderTexture(int w, int h, int profundidade) { width = w; height = h; _px = new Color32[w * h]; }
        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        /// <summary>
        /// Each call makes a new texture and ReleaseTemporary drops nothing, unlike Unity, which
        /// pools and reuses temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h) => new(w, h, 0);
        public static RenderTexture GetTemporary(int w, int h, int d) => new(w, h, d);
        public static void ReleaseTemporary(RenderTexture t) { }
        public void Release() { }
        public bool Create() => true;
        internal Color32 Pixel(int x, int y) => _px[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
    }

    public partial class Sprite : Object
    {
        public Sprite() { }
        public Sprite(IntPtr p) : base(p) { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// Always false here; in Unity it is true for a sprite packed into an atlas.
        /// </summary>
        public bool packed => false;
        public Vector4 border { get; private set; }
        public Bounds bounds => new(new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));

        /// <summary>pivo em fração do retângulo, como na Unity.</summary>
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivo, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType tipo = SpriteMeshType.Tight, Vector4 borda = default)
            => new() { texture = t, rect = r, pivot = new Vector2(pivo.x * r.width, pivo.y * r.height), pixelsPerUnit = pixelsPerUnit, border = borda, name = t?.name ?? "" };
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivo, float ppu, uint extrude, SpriteMeshType tipo) => Create(t, r, pivo, ppu, extrude, tipo, default);
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> _porNome = new();
        static readonly Dictionary<string, int> _ids = new();
        public Shader() { }
        public Shader(IntPtr p) : base(p) { }
        /// <summary>Todo shader pedido existe (o stand-in não desenha).</summary>
        public static Shader Find(string nome) => _porNome.TryGetValue(nome, out var s) ? s : _porNome[nome] = new Shader { name = nome };
        public static int PropertyToID(string nome) => _ids.TryGetValue(nome, out var i) ? i : _ids[nome] = _ids.Count + 1;
        public static string NomeDoId(int id) => _ids.FirstOrDefault(p => p.Value == id).Key ?? id.ToString();
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> _props = new();
        public Material(Shader s) { shader = s; name = s?.name ?? ""; }
        public Material(Material m) { shader = m.shader; name = m.name; foreach (var p in m._props) _props[p.Key] = p.Value; renderQueue = m.renderQueue; }
        public Material(IntPtr p) : base(p) { }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        T Ler<T>(string n, T padrao) => _props.TryGetValue(n, out var v) && v is T t ? t : padrao;
        public bool HasProperty(string n) => _props.ContainsKey(n);
        public bool HasProperty(int id) => HasProperty(Shader.NomeDoId(id));
        public void SetColor(string n, Color c) => _props[n] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NomeDoId(id), c);
        public Color GetColor(string n) => Ler(n, Color.white);
        public Color GetColor(int id) => GetColor(Shader.NomeDoId(id));
        public void SetFloat(string n, float v) => _props[n] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.NomeDoId(id), v);
        public float GetFloat(string n) => Ler(n, 0f);
        public float GetFloat(int id) => GetFloat(Shader.NomeDoId(id));
        public void SetInt(string n, int v) => _props[n] = (float)v;
        public void SetInt(int id, int v) => SetInt(Shader.NomeDoId(id), v);
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.NomeDoId(id), t);
        public Texture GetTexture(string n) => Ler<Texture>(n, null);
        public void SetVector(string n, Vector4 v) => _props[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NomeDoId(id), v);
        public Vector4 GetVector(string n) => Ler(n, Vector4.zero);
        public void EnableKeyword(string k) => _props["#" + k] = true;
        public void DisableKeyword(string k) => _props.Remove("#" + k);
    }

    public partial class Mesh : Object
    {
        Vector3[] _v = new Vector3[0];
        public Mesh() { }
        public Mesh(IntPtr p) : base(p) { }
        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set { _v = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int vertexCount => _v.Length;
        public int[] triangles { get; set; } = new int[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public Color[] colors { get => colors32.Select(c => (Color)c).ToArray(); set => colors32 = value.Select(c => (Color32)c).ToArray(); }
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }
        public void MarkDynamic() { }
        public void Clear() { _v = new Vector3[0]; triangles = new int[0]; colors32 = new Color32[0]; uv = new Vector2[0]; normals = new Vector3[0]; bounds = default; }
        public void Clear(bool manterLayout) => Clear();
        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (var p in _v) b.Encapsulate(p);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(_v[t[i + 1]] - _v[t[i]], _v[t[i + 2]] - _v[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            normals = n.Select(x => x.normalized).ToArray();
        }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetTriangles(int[] t, int sub) => triangles = (int[])t.Clone();
        public void SetTriangles(List<int> t, int sub) => triangles = t.ToArray();
        public void SetColors(List<Color32> c) => colors32 = c.ToArray();
        public void SetUVs(int canal, List<Vector2> u) => uv = u.ToArray();
    }

    public partial class Renderer : Component
    {
        Material[] _materiais = new Material[0];
        public Renderer() { }
        public Renderer(IntPtr p) : base(p) { }
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Only checks enabled and active in hierarchy; Unity's isVisible is true when some camera
        /// actually renders the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Material sharedMaterial { get => _materiais.FirstOrDefault(); set => _materiais = value == null ? new Material[0] : new[] { value }; }
        /// <summary>
        /// Returns the shared material itself, while Unity's material getter makes and returns an
        /// instance for this renderer.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => _materiais; set => _materiais = value ?? new Material[0]; }
        public Material[] materials { get => _materiais; set => _materiais = value ?? new Material[0]; }
        /// <summary>Os limites no mundo, a partir dos dados locais de quem desenha.</summary>
        public virtual Bounds bounds => Mundo(LimitesLocais());
        protected virtual Bounds LimitesLocais() => default;
        protected Bounds Mundo(Bounds local)
        {
            var t = transform; var a = local.min; var b = local.max;
            var m = new Bounds(t.TransformPoint(a), Vector3.zero);
            foreach (var x in new[] { a.x, b.x }) foreach (var y in new[] { a.y, b.y }) foreach (var z in new[] { a.z, b.z })
                m.Encapsulate(t.TransformPoint(new Vector3(x, y, z)));
            return m;
        }
    }

    public partial class SpriteRenderer : Renderer
    {
        Sprite _sprite; Vector2 _tam;
        static Material _padrao;
        /// <summary>O motor dá a todo SpriteRenderer novo o mesmo material padrão (Sprites-Default).</summary>
        static Material Padrao => _padrao ??= new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
        public SpriteRenderer() { sharedMaterial = Padrao; }
        public SpriteRenderer(IntPtr p) : base(p) { sharedMaterial = Padrao; }
        public Sprite sprite { get => _sprite; set { _sprite = value; if (value != null) _tam = new Vector2(value.rect.width / value.pixelsPerUnit, value.rect.height / value.pixelsPerUnit); } }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
        /// <summary>O tamanho desenhado (em modo Sliced/Tiled, o que o código pôs).</summary>
        public Vector2 size { get => _tam; set => _tam = value; }
        protected override Bounds LimitesLocais()
        {
            if (_sprite == null) return default;
            if (drawMode != SpriteDrawMode.Simple) return new Bounds(Vector3.zero, new Vector3(_tam.x, _tam.y, 0));
            return _sprite.bounds;
        }
    }

    public partial class MeshFilter : Component
    {
        public MeshFilter() { }
        public MeshFilter(IntPtr p) : base(p) { }
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh, creating an empty one when there is none, while Unity's mesh
        /// getter gives this filter its own copy.
        /// </summary>
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
    }

    public partial class MeshRenderer : Renderer
    {
        public MeshRenderer() { }
        public MeshRenderer(IntPtr p) : base(p) { }
        protected override Bounds LimitesLocais() => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
    }
}
