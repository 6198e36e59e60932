/*
 * Keeps a pool of shaded sphere particles, capped at 170. Emitir, Respingo and Raios each take
 * pufs from Livre and set a start point, an offset, a lifetime, start and end sizes, a colour and
 * a mode. Quadro then moves every active puf along an eased curve, k = 1-(1-f)², where f is the
 * fraction of its life used. Each mode has its own path, size and fade. Esconder only hides the
 * pufs so they can be reused, while Destruir frees their materials and the root object. All pufs
 * share one cached mesh.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace JalveTro;

/// <summary>
/// FUMAÇA 3D (Unity): "pufs" esféricos sombreados (esfera de 0,5m de raio com o
/// material JalveTro_Puf), que se afastam com desaceleração, crescem e desvanecem.
/// </summary>
internal static class Fumaca3D
{
    private sealed class Puf
    {
        public GameObject Go;
        public Material M;
        public Vector3 P0, V;
        public float T, Vida, Tam0, Tam1, Chao;
        public Color Cor;
        public bool Ativo;
        /// <summary>
        /// Emitir always sets 0, Raios always sets 2, and Respingo sets whatever mode it is given.
        /// </summary>
        public int Modo; // 0 = sobe (local), 1 = sobe e cai (salto), 2 = raio radial
    }

    private static readonly List<Puf> _pufs = new();
    /// <summary>
    /// The fixed seed makes the random sequence the same on every run.
    /// </summary>
    private static readonly System.Random _rnd = new(7);
    // multiplicador do tempo da animação
    public static float TesteRitmo = 1f;
    private static Mesh _esfera;
    private static GameObject _raiz;
    /// <summary>
    /// Ativos is recounted on every Quadro call; Emitidos only ever grows.
    /// </summary>
    public static int Ativos, Emitidos;
    private const int Maximo = 170;

    private static float R(float a, float b) => a + (float)_rnd.NextDouble() * (b - a);

    public static void Emitir(Vector3 centro, Color cor, int n, float alcance, float tam0, float tam1, float vida, float espalhaY = 0.25f)
    {
        // The root is created on first use and kept across scene loads. Livre parents new pufs to
        // _raiz.transform, so the root must exist before Livre runs.
        if (_raiz == null) { _raiz = Espaco.Objeto("JalveTro_Fumaca"); UnityEngine.Object.DontDestroyOnLoad(_raiz); }
        for (int i = 0; i < n; i++)
        {
            var p = Livre();
            // When the pool is full, the rest of the n pufs are silently dropped.
            if (p == null) return;
            float ang = R(0f, (float)(Math.PI * 2));
            // At the default espalhaY of 0.25, the vertical part ranges from -0.09 to 0.6 before
            // normalizing. An espalhaY of 0 gives a flat horizontal spread.
            var dir = new Vector3(Mathf.Cos(ang), R(-0.15f, 1f) * espalhaY / 0.25f * 0.6f, Mathf.Sin(ang));
            p.P0 = centro + new Vector3(R(-0.06f, 0.06f), R(-0.12f, 0.12f), R(-0.06f, 0.06f));
            // V is the total offset reached when f hits 1, not a speed per second, because Quadro
            // places the puf at P0 + V·k.
            p.V = dir.normalized * alcance * R(0.6f, 1.15f);
            p.T = 0;
            p.Vida = vida * R(0.8f, 1.2f);
            p.Tam0 = tam0 * R(0.8f, 1.2f);
            p.Tam1 = tam1 * R(0.8f, 1.25f);
            var g = R(0.88f, 1.06f);
            // One brightness factor scales all three channels; alpha is kept as given.
            p.Cor = new Color(Mathf.Clamp01(cor.r * g), Mathf.Clamp01(cor.g * g), Mathf.Clamp01(cor.b * g), cor.a);
            p.Ativo = true;
            p.Modo = 0;
            p.Go.transform.rotation = Quaternion.identity;
            p.Go.transform.position = p.P0;
            p.Go.transform.localScale = Vector3.one * p.Tam0;
            p.M.color = p.Cor;
            if (!p.Go.activeSelf) p.Go.SetActive(true);
            Emitidos++;
        }
    }

    // espalha no disco horizontal com "subida" opcional (anel do impacto)
    public static void Respingo(Vector3 centro, Color[] cores, int n, float alcance, float tam0, float tam1, float vida, float chao, int modo = 1, bool anel = false, float subida = 0.5f, float raioIni = 0f)
    {
        if (_raiz == null) { _raiz = Espaco.Objeto("JalveTro_Fumaca"); UnityEngine.Object.DontDestroyOnLoad(_raiz); }
        for (int i = 0; i < n; i++)
        {
            var p = Livre();
            if (p == null) return;
            // In a ring, angles are spaced evenly with a jitter of ±0.15 slot. For n=8, each slot
            // is 45° and the jitter is about ±6.75°.
            float ang = anel ? ((i + R(-0.15f, 0.15f)) * Mathf.PI * 2f / n) : R(0f, (float)(Math.PI * 2));
            var dir = new Vector3(Mathf.Cos(ang), anel ? R(-0.05f, 0.05f) : R(-0.2f, 1f) * subida, Mathf.Sin(ang));
            // raioIni pushes the start point outward horizontally along the puf's own direction.
            p.P0 = centro + (anel ? Vector3.zero : new Vector3(R(-0.05f, 0.05f), R(-0.1f, 0.1f), R(-0.05f, 0.05f)))
                          + new Vector3(dir.x, 0, dir.z).normalized * raioIni;
            p.V = dir.normalized * alcance * R(0.65f, 1.15f);
            p.T = 0;
            p.Vida = vida * R(0.85f, 1.15f);
            p.Tam0 = tam0 * R(0.8f, 1.2f);
            p.Tam1 = tam1 * R(0.75f, 1.3f);
            // Colours cycle through cores, so the array must not be empty or i % 0 throws.
            var c2 = cores[i % cores.Length];
            var gg = R(0.92f, 1.06f);
            p.Cor = new Color(Mathf.Clamp01(c2.r * gg), Mathf.Clamp01(c2.g * gg), Mathf.Clamp01(c2.b * gg), 1f);
            p.Modo = modo;
            p.Chao = chao;
            p.Ativo = true;
            p.Go.transform.position = p.P0;
            // Mode 2 is turned to face along its offset so its stretch lines up with its motion. A
            // near-zero offset keeps the identity rotation.
            p.Go.transform.rotation = modo == 2 && p.V.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(p.V) : Quaternion.identity;
            p.Go.transform.localScale = Vector3.one * p.Tam0;
            p.M.color = p.Cor;
            if (!p.Go.activeSelf) p.Go.SetActive(true);
            Emitidos++;
        }
    }

    // raios radiais chapados de uma cor (esferas esticadas ao longo de +z),
    // partindo de um anel em volta do centro, no plano voltado para a câmera.
    public static void Raios(Vector3 centro, Vector3 paraCam, Color[] cores, int n, float raioIni,
                             float alcance, float larg, float comp, float vida)
    {
        if (_raiz == null) { _raiz = Espaco.Objeto("JalveTro_Fumaca"); UnityEngine.Object.DontDestroyOnLoad(_raiz); }
        // atenua a componente vertical da direção da câmera para o plano dos raios
        // ficar quase vertical mesmo olhando de cima.
        paraCam.y *= 0.3f;
        if (paraCam.sqrMagnitude < 1e-6f) paraCam = Vector3.forward;
        paraCam.Normalize();
        var u = Vector3.Cross(Vector3.up, paraCam).normalized;
        var v = Vector3.Cross(paraCam, u).normalized;
        for (int i = 0; i < n; i++)
        {
            var p = Livre();
            if (p == null) return;
            float ang = R(0f, (float)(Math.PI * 2));
            // The 1.3 factor on v stretches the spread along that axis, so rays fan out in an
            // ellipse.
            var dir = (u * Mathf.Cos(ang) + v * Mathf.Sin(ang) * 1.3f).normalized;
            p.P0 = centro + dir * raioIni * R(0.9f, 1.15f);
            p.V = dir * alcance * R(0.7f, 1.2f);
            p.T = 0;
            p.Vida = vida * R(0.8f, 1.2f);
            p.Tam0 = larg;
            p.Tam1 = comp * R(0.75f, 1.25f);
            var c = cores[i % cores.Length];
            p.Cor = new Color(c.r, c.g, c.b, 1f);
            p.Modo = 2;
            // Mode 2 never reads Chao.
            p.Chao = -999;
            p.Ativo = true;
            p.Go.transform.position = p.P0;
            p.Go.transform.rotation = Quaternion.LookRotation(dir);
            // Width goes on x and y, length on z, matching the LookRotation above.
            p.Go.transform.localScale = new Vector3(larg, larg, p.Tam1);
            p.M.color = p.Cor;
            if (!p.Go.activeSelf) p.Go.SetActive(true);
            Emitidos++;
        }
    }

    public static Mesh EsferaSombreada() => Esfera();

    private static Puf Livre()
    {
        // The first inactive puf in list order is reused before any new one is created.
        foreach (var q in _pufs) if (!q.Ativo) return q;
        if (_pufs.Count >= Maximo) return null;
        var go = Espaco.Objeto("puf", _raiz.transform);
        go.AddComponent<MeshFilter>().sharedMesh = Esfera();
        var mr = go.AddComponent<MeshRenderer>();
        // Each puf gets its own material so its colour can change on its own; Destruir frees these
        // one by one.
        var m = Materiais.Sprite(Color.white, "JalveTro_Puf");
        mr.sharedMaterial = m;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.sortingOrder = 20010;
        var p = new Puf { Go = go, M = m };
        _pufs.Add(p);
        return p;
    }

    public static void Quadro(float dt)
    {
        dt *= TesteRitmo;
        Ativos = 0;
        foreach (var p in _pufs)
        {
            if (!p.Ativo) continue;
            p.T += dt;
            // The 0.05 floor keeps a zero lifetime from dividing by zero.
            float f = p.T / Mathf.Max(0.05f, p.Vida);
            if (f >= 1) { p.Ativo = false; if (p.Go.activeSelf) p.Go.SetActive(false); continue; }
            // Ease-out: at f=0.5, k=0.75, so three quarters of the path is covered at half the
            // lifetime.
            float k = 1f - (1f - f) * (1f - f);
            if (p.Modo == 1)
            {
                // salto: subida com arrasto + queda dos restos
                var posS = p.P0 + p.V * k - UnityEngine.Vector3.up * (2.0f * f * f);
                bool noChao = posS.y <= p.Chao + 0.02f;
                // A puf that reaches the ground is held just above Chao.
                if (noChao) posS.y = p.Chao + 0.012f;
                // Size shrinks linearly after 68% of its life; at f=0.84 it is at half size, and
                // at f=1 it is zero.
                float hS = Mathf.Lerp(p.Tam0, p.Tam1, k) * (f > 0.68f ? Mathf.Max(0, 1f - (f - 0.68f) / 0.32f) : 1f);
                p.Go.transform.position = posS;
                // A puf on the ground is squashed into a wide, flat blob.
                p.Go.transform.localScale = noChao
                    ? new Vector3(hS * 1.35f, hS * 0.22f, hS * 1.35f)
                    : new Vector3(hS, hS * 0.9f, hS);
                // This mode never fades, so the colour is only written when it differs.
                if (p.M.color != p.Cor) p.M.color = p.Cor;
            }
            else if (p.Modo == 2)
            {
                // raio radial: afasta-se, encurta em +z e some
                p.Go.transform.position = p.P0 + p.V * k;
                // Length shrinks linearly from Tam1 to 0.01 over the lifetime.
                float lz = Mathf.Lerp(p.Tam1, 0.01f, f);
                p.Go.transform.localScale = new Vector3(p.Tam0, p.Tam0, lz);
                // Alpha stays clamped at 1 until about f=0.286, then falls to 0 at the end.
                var cr = p.Cor; cr.a = Mathf.Clamp01(1.4f * (1f - f));
                p.M.color = cr;
            }
            else
            {
                // local: sobe com arrasto, cresce e desvanece
                p.Go.transform.position = p.P0 + p.V * k + Vector3.up * (0.12f * f);
                p.Go.transform.localScale = Vector3.one * Mathf.Lerp(p.Tam0, p.Tam1, k);
                // The power curve makes the fade gentle at first and then quicker toward the end.
                var c = p.Cor; c.a = p.Cor.a * Mathf.Pow(1f - f, 1.4f);
                p.M.color = c;
            }
            Ativos++;
        }
    }

    public static void Esconder()
    {
        // The objects are kept, so later emissions reuse them without creating new ones.
        foreach (var p in _pufs) { p.Ativo = false; if (p.Go != null && p.Go.activeSelf) p.Go.SetActive(false); }
    }

    public static void Destruir()
    {
        // Only the materials are destroyed here; the cached mesh in _esfera is kept.
        foreach (var p in _pufs) if (p.M != null) Espaco.Destruir(p.M);
        _pufs.Clear();
        if (_raiz != null) Espaco.Destruir(_raiz);
        _raiz = null;
    }

    // esfera UV de raio 0,5m (diâmetro 1m) com sombreamento nas cores dos vértices
    private static Mesh Esfera()
    {
        if (_esfera != null) return _esfera;
        // 8 bands and 12 segments give 9×13 = 117 vertices, with the seam column repeated.
        const int L = 8, M = 12;
        var v = new System.Collections.Generic.List<Vector3>();
        var c32 = new System.Collections.Generic.List<Color32>();
        var t = new System.Collections.Generic.List<int>();
        for (int i = 0; i <= L; i++)
        {
            float a1 = Mathf.PI * i / L;
            for (int j = 0; j <= M; j++)
            {
                float a2 = 2 * Mathf.PI * j / M;
                var pos = new Vector3(Mathf.Sin(a1) * Mathf.Cos(a2), Mathf.Cos(a1), Mathf.Sin(a1) * Mathf.Sin(a2)) * 0.5f;
                v.Add(pos);
                // iluminação falsa: mais clara no topo e no lado +x, mais escura embaixo
                byte g32 = (byte)(Mathf.Clamp01(0.62f + 0.5f * (pos.y * 2f) * 0.75f + 0.12f * pos.x) * 255);
                c32.Add(new Color32(g32, g32, g32, 255));
            }
        }
        for (int i = 0; i < L; i++)
        {
            for (int j = 0; j < M; j++)
            {
                // a is on ring i and bI is the same column on ring i+1; the two triangles fill the
                // quad between them.
                int a = i * (M + 1) + j, bI = a + M + 1;
                t.Add(a);
                t.Add(a + 1);
                t.Add(bI);
                t.Add(a + 1);
                t.Add(bI + 1);
                t.Add(bI);
            }
        }
        // HideAndDontSave keeps the mesh out of the hierarchy and stops scene unloads from
        // destroying it.
        var mesh = new Mesh { name = "JalveTro_Puf", hideFlags = HideFlags.HideAndDontSave, vertices = Espaco.Arr(v), colors32 = Espaco.Arr(c32), triangles = Espaco.Arr(t) };
        mesh.RecalculateBounds();
        _esfera = mesh;
        return mesh;
    }
}
