/*
 * Draws an outline around each object the game lights up by copying that object's geometry into
 * two meshes per target. Quadro runs each frame. It calls Refazer when the world or its ducts
 * change, reads each target's game material with Ler, and builds at most one missing piece per
 * frame with Montar. It then refreshes the lit pieces with Atualizar. Montar takes either the
 * target's own mesh or world-model triangles clipped around its box and filtered by Escolher;
 * Fazer welds them and creates the renderers. The three stencil materials are created lazily and
 * shared by every piece, Limpar destroys the pieces, and the static counters and timings feed
 * Resumo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace JalveTro;

// Contorno exato dos objetos que o jogo acende. Cada alvo aceso ganha uma cópia
// da própria malha. A base grava o stencil, e a casca, afastada conforme a
// distância à câmera, desenha o anel só fora dela. Um véu cobre o objeto quando
// ele é o alvo atual.
internal static partial class ContornoExato
{
    /// <summary>
    /// Stencil value that the mask writes and the ring compares against.
    /// </summary>
    private const int Ref = 3;
    private const float Largura = 2.4f;
    /// <summary>
    /// Largest X or Z extent, in meters, allowed for a single piece and for the merged envelope in
    /// Escolher.
    /// </summary>
    private const float Maior = 1.6f;
    /// <summary>
    /// Property ids looked up once; Ler uses them to read the game's outline flag, outline colour
    /// and added colour.
    /// </summary>
    private static readonly int _idOutline = Shader.PropertyToID("_Outline");
    private static readonly int _idCor = Shader.PropertyToID("_OutlineColor");
    private static readonly int _idAdd = Shader.PropertyToID("_AddColor");

    /// <summary>
    /// Materiais3 creates all three together, so a non-null _mascara means the veil and ring exist
    /// too.
    /// </summary>
    private static Material _mascara, _anel, _veu;
    /// <summary>
    /// One built outline: a root object holding three renderers, the Base mesh shared by the mask
    /// and the veil, and the Casca shell that Atualizar pushes outward.
    /// </summary>
    private sealed class Peca
    {
        public string Nome;
        public GameObject Raiz;
        public Mesh Base, Casca;
        /// <summary>
        /// Both arrays hold one entry per welded vertex, in the same order as the Base and Casca
        /// vertices; Dir entries are unit length.
        /// </summary>
        public Vector3[] Pos, Dir;     // posição e direção, para afastar por distância
        public Color32[] Cores;
        /// <summary>
        /// The negative start value makes the first Atualizar always write the shell vertices.
        /// </summary>
        public float Esp = -1f;        // último afastamento aplicado
        /// <summary>
        /// Alpha 0 marks a piece that was never painted; after the first paint the stored alpha
        /// comes from an opaque colour, so it is no longer 0.
        /// </summary>
        public Color32 Cor = new(0, 0, 0, 0);
        public bool Veu;
        public MeshRenderer RVeu;
        public int Tris;
    }
    /// <summary>
    /// One object that can light up. Fonte is the game material polled every frame; Caixa, Ancora
    /// and the X/Y band guide clipping and selection when there is no own mesh.
    /// </summary>
    private sealed class Alvo
    {
        public string Nome;
        public Material Fonte;
        public Bounds Caixa;
        /// <summary>
        /// Escolher compares x with envelope X and y with envelope Z.
        /// </summary>
        public Vector2 Ancora;
        /// <summary>
        /// Band passed to Escolher, where Y0/Y1 are checked against Z; the band test only applies
        /// when X1 &gt; X0.
        /// </summary>
        public float X0, X1, Y0, Y1;
        // O pai da peça quando ela vem da malha própria do alvo.
        public Transform Pai;
        public Mesh Malha;     // malha própria do alvo, se houver
        public Peca P;
        /// <summary>
        /// Set at the start of Montar, so a target whose build failed or came out empty is not
        /// attempted again.
        /// </summary>
        public bool Tentou;
    }
    /// <summary>
    /// Remembers a failed shader lookup so Materiais3 stops searching every frame.
    /// </summary>
    private static bool _semShader;
    public static float Ms, MsPior;
    public static int Acesos, Alvos, Montados, SemMalha;
    /// <summary>
    /// When non-null, any target whose name contains this text (case-insensitive) is drawn as lit,
    /// in yellow.
    /// </summary>
    public static string Forcar;
    public static float MsMontarPior;
    public static string Diag = "";
    public static string PorQue = "";
    /// <summary>
    /// Per-build log entries; Montar drops the oldest once there are more than 80.
    /// </summary>
    public static readonly List<string> Lista = new();
    private static Mundo3D _mundo;
    private static Dutos3D _dutos;
    private static GameObject _raiz;
    private static readonly List<Alvo> _alvos = new();
    /// <summary>
    /// Flat triangle list reused across builds: each three consecutive entries form one triangle.
    /// </summary>
    private static readonly List<Vector3> _tris = new();
    private static readonly List<(Vent, SpriteRenderer, Transform, Mesh)> _dutosLista = new();
    private static readonly Stopwatch _rel = new();
    private static readonly Stopwatch _relM = new();
    private static readonly List<Vector3> _escolhidos = new();
    /// <summary>
    /// Union-find parent array for Escolher's welded vertex ids; Raiz walks it.
    /// </summary>
    private static readonly List<int> _pai = new();

    /// <summary>
    /// Builds a UI material with the given depth test, stencil compare and operation, colour mask
    /// and render queue; the read and write masks are always 255.
    /// </summary>
    private static Material Mat(Shader sh, string nome, int zTest, int comp,
        int op, int mascaraCor, int fila)
    {
        Material m = new(sh)
        {
            name = nome,
            hideFlags = HideFlags.HideAndDontSave,
            renderQueue = fila,
        };
        m.SetFloat("unity_GUIZTestMode", zTest);
        m.SetFloat("_Stencil", Ref);
        m.SetFloat("_StencilComp", comp);
        m.SetFloat("_StencilOp", op);
        m.SetFloat("_StencilReadMask", 255);
        m.SetFloat("_StencilWriteMask", 255);
        m.SetFloat("_ColorMask", mascaraCor);
        return m;
    }

    // Três materiais de UI com stencil: o véu, a máscara (grava o stencil) e o anel (só fora dela).
    private static bool Materiais3()
    {
        if (_mascara != null) return true;
        if (_semShader) return false;
        Shader sh = Materiais.Achar(new[] { "UI/Default" });
        if (sh == null)
        {
            _semShader = true; Diag = "sem o shader UI/Default";
            Plugin.Registro.LogWarning("[fp] contorno exato: " + Diag);
            return false;
        }
        // Queue order is veil 3985, mask 3990, ring 3991. The mask ignores depth, writes Ref over
        // the base with colour mask 0, and stays invisible; the ring then draws only where the
        // stencil is not Ref, which leaves just the shell's rim outside the base. The veil is
        // depth-tested and leaves the stencil unchanged.
        _veu = Mat(sh, "JalveTro_ContornoVeu", (int)CompareFunction.LessEqual,
            (int)CompareFunction.Always, (int)StencilOp.Keep, 0xF, 3985);
        _mascara = Mat(sh, "JalveTro_ContornoMascara", (int)CompareFunction.Always,
            (int)CompareFunction.Always, (int)StencilOp.Replace, 0x0, 3990);
        _anel = Mat(sh, "JalveTro_ContornoAnel", (int)CompareFunction.Always,
            (int)CompareFunction.NotEqual, (int)StencilOp.Keep, 0xF, 3991);
        Plugin.Registro.LogInfo("[fp] contorno exato: shader " + sh.name);
        return true;
    }

    /// <summary>
    /// Per-frame entry point; every return path goes through Medir so Ms covers the whole call.
    /// </summary>
    public static void Quadro(Mundo3D m, Camera cam, bool consoles, bool esconder)
    {
        _rel.Restart();
        // Rebuilds the target list when the world instance or its ducts object is replaced.
        if (!ReferenceEquals(m, _mundo) || (m != null && !ReferenceEquals(m.Dutos, _dutos)))
            Refazer(m, consoles);
        if (_raiz == null || cam == null) { Medir(); return; }
        // Hiding deactivates the pieces without destroying them, so they reappear with no rebuild
        // once esconder is false.
        if (esconder)
        {
            foreach (Alvo a in _alvos)
                if (a.P != null && a.P.Raiz != null && a.P.Raiz.activeSelf) a.P.Raiz.SetActive(false);
            Acesos = Alvos = 0; Medir(); return;
        }
        if (!Materiais3()) { Medir(); return; }
        int n = 0, na = 0;
        bool montou = false;
        Vector3 olho = cam.transform.position;
        foreach (Alvo a in _alvos)
        {
            bool acesa = Ler(a.Fonte, out bool alvo, out Color cor);
            if (!acesa && Forcar != null && a.Nome.IndexOf(Forcar, StringComparison.OrdinalIgnoreCase) >= 0)
            { acesa = true; cor = Color.yellow; }       // teste à mão, sem esperar o jogo acender
            // Targets that still lack a piece are built in list order, one per later frame.
            if (acesa && a.P == null && !a.Tentou && !montou)
            { montou = true; Montar(a); }               // só uma por quadro
            Peca p = a.P;
            if (p == null) continue;
            // A root that has been destroyed drops the piece, and since Tentou is already true it
            // is not rebuilt.
            if (p.Raiz == null) { a.P = null; continue; }
            if (p.Raiz.activeSelf != acesa) p.Raiz.SetActive(acesa);
            if (!acesa) continue;
            n++; if (alvo) na++;
            Atualizar(p, olho, alvo, cor);
        }
        Acesos = n; Alvos = na;
        Medir();
    }

    /// <summary>
    /// Stops the frame stopwatch and keeps the worst value in MsPior.
    /// </summary>
    private static void Medir()
    {
        _rel.Stop();
        Ms = (float)_rel.Elapsed.TotalMilliseconds;
        if (Ms > MsPior) MsPior = Ms;
    }

    // Lê o silhueta do próprio material do jogo.
    private static bool Ler(Material m, out bool alvo, out Color cor)
    {
        alvo = false; cor = Color.yellow;
        if (m == null) return false;
        try
        {
            if (m.GetFloat(_idOutline) < 0.5f) return false;
            cor = m.GetColor(_idCor); cor.a = 1;
            if (cor.r + cor.g + cor.b < 0.05f) cor = Color.yellow;
            Color add = m.GetColor(_idAdd);
            alvo = add.a > 0.05f && (add.r + add.g + add.b) > 0.05f;
            return true;
        }
        catch { return false; }
    }

    // Afasta a casca conforme a distância à câmera (maior no alvo atual) e repinta se a cor mudou.
    private static void Atualizar(Peca p, Vector3 olho, bool alvo, Color cor)
    {
        // Variação menor que 8% não reenvia a malha inteira.
        float e = Mathf.Clamp(Vector3.Distance(olho, p.Raiz.transform.TransformPoint(p.Pos.Length > 0 ? p.Pos[0] : Vector3.zero)) * 0.0075f, 0.009f, 0.05f)
            * (alvo ? 1.35f : 1f);
        // With Esp = 0.03, the shell is rewritten only when the new offset differs by more than
        // 0.0024.
        if (p.Esp < 0 || Mathf.Abs(e - p.Esp) > p.Esp * 0.08f)
        {
            p.Esp = e;
            Il2CppStructArray<Vector3> v = new(p.Pos.Length);
            for (int i = 0; i < p.Pos.Length; i++)
            {
                Vector3 q = p.Pos[i], d = p.Dir[i];
                v[i] = new Vector3(q.x + d.x * e, q.y + d.y * e, q.z + d.z * e);
            }
            p.Casca.vertices = v; p.Casca.RecalculateBounds();
        }
        // Only RGB is compared; the stored alpha is 0 only before the first paint.
        Color32 c = cor;
        if (c.r != p.Cor.r || c.g != p.Cor.g || c.b != p.Cor.b || p.Cor.a == 0)
        {
            p.Cor = c;
            // The shell is opaque, while the base gets alpha 80, which the veil shows as a tint;
            // the mask writes no colour.
            c.a = 255; Pintar(p.Casca, p.Pos.Length, c);
            Color32 f = c; f.a = 80; Pintar(p.Base, p.Pos.Length, f);
        }
        if (p.Veu != alvo) { p.Veu = alvo; p.RVeu.enabled = alvo; }
    }

    /// <summary>
    /// n must match the mesh vertex count, since every vertex gets the same colour.
    /// </summary>
    private static void Pintar(Mesh m, int n, Color32 c)
    {
        Il2CppStructArray<Color32> k = new(n);
        for (int i = 0; i < n; i++) k[i] = c;
        m.colors32 = k;
    }

    /// <summary>
    /// Finds a set's root and halves the path on the way, so later lookups are shorter.
    /// </summary>
    private static int Raiz(int x)
    {
        while (_pai[x] != x)
        {
            _pai[x] = _pai[_pai[x]];
            x = _pai[x];
        }
        return x;
    }

    // Escolhe, entre os triângulos recortados em volta da caixa do alvo, as peças
    // (conjuntos de faces ligadas) que formam o objeto. Descarta as que passam da
    // caixa, as grandes demais, as altas demais e as fora da faixa do alvo; fica com
    // a mais perto da âncora e junta a ela as vizinhas.
    private static int Escolher(Vector2 ancora, Bounds caixa, float sx0, float sx1, float sy0, float sy1, float alta,
        List<Vector3> tris)
    {
        int total = tris.Count / 3;
        PorQue = "nada em volta";
        if (total == 0) return 0;
        float ax = ancora.x, ay = ancora.y;
        Vector3 cn = caixa.min, cm = caixa.max;
        float bx0 = cn.x, bz0 = cn.z, bx1 = cm.x, bz1 = cm.z;
        float[] x = new float[total * 3], y = new float[total * 3], z = new float[total * 3];
        for (int i = 0; i < total * 3; i++) { Vector3 v = tris[i]; x[i] = v.x; y[i] = v.y; z[i] = v.z; }

        // Funde os vértices iguais (chave com 0,0002 m de arredondamento).
        Dictionary<long, int> mapa = new(total * 2);
        // Each distinct rounded position becomes one union-find node, which starts as its own
        // parent.
        _pai.Clear();
        int[] id = new int[total * 3];
        for (int t = 0; t < total * 3; t++)
        {
            long k = Chave(x[t], y[t], z[t]);
            if (!mapa.TryGetValue(k, out int v)) { v = _pai.Count; mapa[k] = v; _pai.Add(v); }
            id[t] = v;
        }
        // Joins the three corners of every triangle, so faces that share a welded vertex end up in
        // the same set.
        for (int t = 0; t < total; t++)
        {
            int a = Raiz(id[t * 3]), b2 = Raiz(id[t * 3 + 1]);
            if (a != b2) _pai[b2] = a;
            int c = Raiz(id[t * 3 + 2]), ra = Raiz(a);
            if (ra != c) _pai[c] = ra;
        }

        // Envelope de cada conjunto de faces.
        Dictionary<int, float[]> env = new();
        int[] quem = new int[total];
        for (int t = 0; t < total; t++)
        {
            int r = Raiz(id[t * 3]);
            quem[t] = r;
            if (!env.TryGetValue(r, out float[] e))
            {
                e = new[] { float.MaxValue, float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, float.MinValue };
                env[r] = e;
            }
            for (int i = t * 3; i < t * 3 + 3; i++)
            {
                if (x[i] < e[0]) e[0] = x[i]; if (y[i] < e[1]) e[1] = y[i]; if (z[i] < e[2]) e[2] = z[i];
                if (x[i] > e[3]) e[3] = x[i]; if (y[i] > e[4]) e[4] = y[i]; if (z[i] > e[5]) e[5] = z[i];
            }
        }

        // Pieces whose top Y is below this value are counted as floor.
        float plano = -4999.95f;
        // Folga de 0,12 m em cada lado da faixa do alvo.
        float lx0 = sx0 - 0.12f, lx1 = sx1 + 0.12f;

        var lista = new List<(int peca, float[] e, float meio)>();
        int nCorte = 0, nGrande = 0, nChao = 0, nAltoHi = 0, nForaX = 0, nForaY = 0;

        foreach (var kv in env)
        {
            float[] e = kv.Value;
            // Peça que passa da caixa do alvo (em XZ) é outro objeto.
            if (e[0] < bx0 + 0.03f || e[3] > bx1 - 0.03f || e[2] < bz0 + 0.03f || e[5] > bz1 - 0.03f) { nCorte++; continue; }
            if (e[3] - e[0] > Maior || e[5] - e[2] > Maior) { nGrande++; continue; }   // (X ou Z)
            if (e[4] < plano) { nChao++; continue; }
            // alta comes from Montar as 0.8 of the wall height.
            if (e[4] - e[1] > alta) { nAltoHi++; continue; }
            // Com faixa do alvo conhecida, a peça precisa cair dentro dela.
            if (sx1 > sx0)
            {
                // X overlap with the widened band must cover at least 60% of the piece width.
                // Example: piece 1.0–2.0 and band 1.5–3.0 widen to 1.38–3.12; the overlap is 0.62
                // ≥ 0.6, so the piece stays.
                float rx = Mathf.Min(e[3], lx1) - Mathf.Max(e[0], lx0);
                if (rx <= 0f || rx < 0.6f * (e[3] - e[0])) { nForaX++; continue; }
                // In Z the piece must reach past 0.7 below sy0 and start no further than 0.15
                // above sy1.
                if (e[5] < sy0 - 0.7f || e[2] > sy1 + 0.15f) { nForaY++; continue; }
            }

            // Distância do envelope da peça à âncora do alvo.
            float d = Mathf.Max(0f, Mathf.Max(e[0] - ax, ax - e[3]));
            float dv = Mathf.Max(0f, Mathf.Max(e[2] - ay, ay - e[5]));
            lista.Add((kv.Key, e, Mathf.Sqrt(d * d + dv * dv)));
        }
        PorQue = "peças=" + env.Count + " cortadas=" + nCorte + " grandes=" + nGrande
            + " chão=" + nChao + " chão-ao-teto=" + nAltoHi + " fora-x=" + nForaX + " fora-y=" + nForaY
            + " candidatas=" + lista.Count;
        if (lista.Count == 0) { tris.Clear(); return 0; }
        lista.Sort((a, b) => a.meio.CompareTo(b.meio));
        // The nearest piece must be within 0.9 of the anchor; otherwise nothing is chosen.
        if (lista[0].meio > 0.9f) { PorQue += " mais-perto=" + lista[0].meio.ToString("0.00"); tris.Clear(); return 0; }

        // Junta à mais perto as peças que encostam no envelope, em até 4 passos.
        HashSet<int> esc = new() { lista[0].peca };
        float[] env2 = (float[])lista[0].e.Clone();
        for (int passo = 0; passo < 4; passo++)
        {
            bool cresceu = false;
            foreach (var c in lista)
            {
                if (esc.Contains(c.peca)) continue;
                float[] e = c.e;
                if (e[0] > env2[3] + 0.06f || e[3] < env2[0] - 0.06f ||
                    e[1] > env2[4] + 0.06f || e[4] < env2[1] - 0.06f ||
                    e[2] > env2[5] + 0.06f || e[5] < env2[2] - 0.06f) continue;
                float nx0 = Mathf.Min(env2[0], e[0]), nx1 = Mathf.Max(env2[3], e[3]);
                float nz0 = Mathf.Min(env2[2], e[2]), nz1 = Mathf.Max(env2[5], e[5]);
                if (nx1 - nx0 > Maior || nz1 - nz0 > Maior) continue;
                esc.Add(c.peca); cresceu = true;
                env2[0] = nx0; env2[3] = nx1; env2[2] = nz0; env2[5] = nz1;
                env2[1] = Mathf.Min(env2[1], e[1]); env2[4] = Mathf.Max(env2[4], e[4]);
            }
            if (!cresceu) break;
        }

        // Mantém só as faces das peças escolhidas.
        _escolhidos.Clear();
        // Copies the chosen faces in their original order, keeping triangle corners together.
        for (int t = 0; t < total; t++)
            if (esc.Contains(quem[t]))
            {
                _escolhidos.Add(tris[t * 3]); _escolhidos.Add(tris[t * 3 + 1]); _escolhidos.Add(tris[t * 3 + 2]);
            }
        tris.Clear(); tris.AddRange(_escolhidos);

        return esc.Count;
    }

    /// <summary>
    /// Rounds each coordinate to a 0.0002 m grid, e.g. x = 1.23456 gives floor(6172.8 + 0.5) =
    /// 6173. It then packs the low 21 bits of each axis into one long.
    /// </summary>
    private static long Chave(float x, float y, float z)
    {
        long kx = (long)Math.Floor(x * 5000f + 0.5f);
        long ky = (long)Math.Floor(y * 5000f + 0.5f);
        long kz = (long)Math.Floor(z * 5000f + 0.5f);
        return (kx & 0x1FFFFF) | ((ky & 0x1FFFFF) << 21) | ((kz & 0x1FFFFF) << 42);
    }

    // Monta a peça de um alvo (uma por quadro): a malha própria dele ou, sem ela,
    // os triângulos do modelo recortados em volta da caixa e escolhidos.
    private static void Montar(Alvo a)
    {
        // Marked before any work, so an exception also counts as an attempt.
        a.Tentou = true;
        _relM.Restart();
        try
        {
            _tris.Clear();
            int pecas = 0, pedacos = 0;
            float recorteMs = 0f, pecasMs = 0f;
            Transform pai;
            if (a.Malha != null)
            {
                pai = a.Pai;
                Il2CppStructArray<Vector3> v = a.Malha.vertices;
                Il2CppStructArray<int> t = a.Malha.triangles;
                // Expands the indexed mesh into the flat corner list in the mesh's own space; the
                // piece is later parented to a.Pai so it follows that transform.
                for (int i = 0; i < t.Length; i++) _tris.Add(v[t[i]]);
            }
            else
            {
                // World-model triangles are parented to the shared root instead.
                pai = _raiz.transform;
                _mundo.Modelo.Recortar(a.Caixa, _tris);     // triângulos em volta da caixa
                pedacos = _tris.Count / 3;
                recorteMs = (float)_relM.Elapsed.TotalMilliseconds;
                pecas = Escolher(a.Ancora, a.Caixa, a.X0, a.X1, a.Y0, a.Y1, _mundo.Modelo.AlturaParede * 0.8f, _tris);
                pecasMs = (float)_relM.Elapsed.TotalMilliseconds - recorteMs;
            }
            int feitos = _tris.Count / 3;
            // The entry is name=triangles, plus (pieces p/clipped triangles) when the geometry
            // came from the world model.
            Lista.Add(a.Nome + "=" + feitos + ((a.Malha != null) ? "" : "(" + pecas + "p/" + pedacos + ")"));
            if (Lista.Count > 80) Lista.RemoveAt(0);
            // An empty result only counts in SemMalha and leaves no piece; Tentou keeps it from
            // being retried.
            if (feitos == 0)
            { SemMalha++; Plugin.Registro.LogInfo("[fp] contorno exato: " + a.Nome + " sem malha separada (" + PorQue + "; " + pedacos + " triângulos em volta)"); return; }
            a.P = Fazer(a.Nome, pai, _tris);
            if (a.P != null) Montados++;
            float totalMs = (float)_relM.Elapsed.TotalMilliseconds;
            if (totalMs > MsMontarPior) MsMontarPior = totalMs;
            Plugin.Registro.LogInfo("[fp] contorno exato: " + a.Nome + " " + feitos + " triângulos em "
                + pecas + " peça(s) (de " + pedacos + " em volta) · " + totalMs.ToString("0.0")
                + " ms (recorte " + recorteMs.ToString("0.0") + ", peças " + pecasMs.ToString("0.0") + ")");
        }
        catch (Exception e) { Plugin.Registro.LogWarning("[fp] contorno exato " + a.Nome + ": " + e.Message); }
    }

    // Funde os vértices iguais, soma em cada vértice as normais das faces viradas para
    // fora do centro e cria a base (máscara e véu) e a casca (anel).
    private static Peca Fazer(string nome, Transform pai, List<Vector3> tris)
    {
        int n = tris.Count - tris.Count % 3;
        if (n < 3) return null;
        float cx = 0f, cy = 0f, cz = 0f;
        float[] x = new float[n], y = new float[n], z = new float[n];
        for (int i = 0; i < n; i++)
        {
            Vector3 v = tris[i];
            x[i] = v.x; y[i] = v.y; z[i] = v.z;
            cx += v.x; cy += v.y; cz += v.z;
        }
        // Centroid of all corners, repeated ones included; it decides which way each face counts
        // as outward.
        cx /= n; cy /= n; cz /= n;

        Dictionary<long, int> mapa = new();
        int[] id = new int[n];
        List<float> px = new(), py = new(), pz = new();
        for (int i = 0; i < n; i++)
        {
            long k = Chave(x[i], y[i], z[i]);
            if (!mapa.TryGetValue(k, out int w))
            {
                w = px.Count; mapa[k] = w;
                px.Add(x[i]); py.Add(y[i]); pz.Add(z[i]);
            }
            id[i] = w;
        }
        int nv = px.Count;
        float[] nx = new float[nv], ny = new float[nv], nz = new float[nv];
        for (int t = 0; t + 2 < n; t += 3)
        {
            int a = id[t], b = id[t + 1], c = id[t + 2];
            float ux = px[b] - px[a], uy = py[b] - py[a], uz = pz[b] - pz[a];
            float wx = px[c] - px[a], wy = py[c] - py[a], wz = pz[c] - pz[a];
            float fx = uy * wz - uz * wy, fy = uz * wx - ux * wz, fz = ux * wy - uy * wx;
            float mx = (px[a] + px[b] + px[c]) / 3f - cx;
            float my = (py[a] + py[b] + py[c]) / 3f - cy;
            float mz = (pz[a] + pz[b] + pz[c]) / 3f - cz;
            // A face normal pointing back toward the centroid is flipped, so winding order does
            // not matter.
            if (fx * mx + fy * my + fz * mz < 0f) { fx = -fx; fy = -fy; fz = -fz; }
            nx[a] += fx; ny[a] += fy; nz[a] += fz;
            nx[b] += fx; ny[b] += fy; nz[b] += fz;
            nx[c] += fx; ny[c] += fy; nz[c] += fz;
        }

        Peca p = new() { Nome = nome, Pos = new Vector3[nv], Dir = new Vector3[nv], Tris = n / 3 };
        Il2CppStructArray<Vector3> vs = new(nv);
        for (int i = 0; i < nv; i++)
        {
            p.Pos[i] = new Vector3(px[i], py[i], pz[i]);
            vs[i] = p.Pos[i];
            float q = nx[i] * nx[i] + ny[i] * ny[i] + nz[i] * nz[i];
            float dx = nx[i], dy = ny[i], dz = nz[i];
            // If the summed normals cancel, the vertex moves away from the centroid instead, or
            // straight up when it sits on the centroid.
            if (q <= 1e-12f)
            {
                dx = px[i] - cx; dy = py[i] - cy; dz = pz[i] - cz;
                q = dx * dx + dy * dy + dz * dz;
                if (q <= 1e-10f) { dx = 0f; dy = 1f; dz = 0f; q = 1f; }
            }
            float s = 1f / Mathf.Sqrt(q);
            p.Dir[i] = new Vector3(dx * s, dy * s, dz * s);
        }
        Il2CppStructArray<int> ts = new(n);
        for (int i = 0; i < n; i++) ts[i] = id[i];

        Mesh Nova(string nm)
        {
            Mesh m = new() { name = nm, hideFlags = HideFlags.HideAndDontSave };
            // Above 65000 vertices the index buffer switches to 32 bits, since 16-bit indices
            // cannot address them all.
            if (nv > 65000) m.indexFormat = IndexFormat.UInt32;
            m.vertices = vs;
            m.triangles = ts;
            m.RecalculateBounds();
            return m;
        }

        // Both meshes start identical; only Casca's vertices are later moved by Atualizar.
        p.Base = Nova("JalveTro_ContornoBase");
        p.Casca = Nova("JalveTro_ContornoCasca");
        // The base starts fully transparent, and Atualizar gives it its tint on the first update.
        Pintar(p.Base, nv, new Color32(255, 255, 255, 0));
        p.Raiz = Espaco.Objeto("Contorno_" + nome, pai);
        // Sorting order matches the queue order: veil 29990, mask 30000, ring 30001.
        Rend("mascara", p.Raiz.transform, p.Base, _mascara, 30000);
        Rend("anel", p.Raiz.transform, p.Casca, _anel, 30001);
        p.RVeu = Rend("veu", p.Raiz.transform, p.Base, _veu, 29990);
        p.RVeu.enabled = false;
        // Pieces start hidden; Quadro activates them when the game lights the target.
        p.Raiz.SetActive(false);
        return p;
    }

    private static MeshRenderer Rend(string nome, Transform pai, Mesh m, Material mat, int ordem)
    {
        GameObject o = Espaco.Objeto(nome, pai);
        o.AddComponent<MeshFilter>().sharedMesh = m;
        MeshRenderer r = o.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.sortingOrder = ordem;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        return r;
    }

    /// <summary>
    /// Destroys every piece, its meshes and the shared root, and forces the next Quadro to rebuild.
    /// The materials and the cumulative counters are kept.
    /// </summary>
    public static void Limpar()
    {
        foreach (Alvo a in _alvos)
        {
            if (a.P == null) continue;
            if (a.P.Raiz != null) Espaco.Destruir(a.P.Raiz);
            Espaco.Destruir(a.P.Base);
            Espaco.Destruir(a.P.Casca);
        }
        _alvos.Clear();
        if (_raiz != null) Espaco.Destruir(_raiz);
        _raiz = null;
        _mundo = null;
        _dutos = null;
        Acesos = Alvos = 0;
    }

    /// <summary>
    /// One-line status: the global counters, then each active piece with its triangle count and
    /// colour, marked ALVO when its veil is on.
    /// </summary>
    public static string Resumo()
    {
        StringBuilder sb = new();
        sb.Append(Diag).Append(" acesos=").Append(Acesos).Append(" alvos=").Append(Alvos)
            .Append(" montados=").Append(Montados).Append(" semMalha=").Append(SemMalha)
            .Append(" ms=").Append(Ms.ToString("0.000")).Append(" pior=").Append(MsPior.ToString("0.000"))
            .Append(" montarPior=").Append(MsMontarPior.ToString("0.0"))
            .Append(" copias=").Append(Modelo3D.CopiasRapidas).Append("r/").Append(Modelo3D.CopiasLentas).Append("l");
        foreach (Alvo a in _alvos)
            if (a.P != null && a.P.Raiz != null && a.P.Raiz.activeSelf)
                sb.Append(" | ").Append(a.Nome).Append(" tris=").Append(a.P.Tris)
                    .Append(" cor=").Append(a.P.Cor.r).Append(',').Append(a.P.Cor.g).Append(',').Append(a.P.Cor.b)
                    .Append(a.P.Veu ? " ALVO" : "");
        return sb.ToString();
    }
}
