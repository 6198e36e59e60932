/*
 * Accumulates vertex positions, colors and triangle indices for boxes, cylinders or cones, flat
 * quads and striped bands into three shared lists, then turns them into a Unity mesh. Every shape
 * adds equal numbers of entries to V and C, and T stores index triples into them. Shading is baked
 * into vertex colors by Acesa against a fixed light direction. Shape methods are called first,
 * then Fazer or Objeto builds the mesh; Recolorir later overwrites the colors of a finished mesh.
 */
using UnityEngine;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.InteropTypes;

namespace JalveTro;

/// Primitivas (caixa, cilindro, quadro) com coloração vertex-color + luz
/// direcional fixa (a cor inteira vem dos vértices).
internal sealed class Formas
{
    /// <summary>
    /// V, C and T are parallel: the vertex at index i in V has its color at index i in C, and T
    /// holds triangles as consecutive index triples into V.
    /// </summary>
    public readonly List<Vector3> V = new();
    public readonly List<Color32> C = new();
    public readonly List<int> T = new();

    private static readonly Vector3 Luz = new Vector3(0.45f, 0.8f, 0.35f).normalized;

    public static Color Acesa(Color c, Vector3 n, float amb = 0.55f)
    {
        // k runs from amb up to 1, and Abs gives faces turned away from Luz the same brightness as
        // faces turned toward it. With amb 0.55, a normal perpendicular to Luz gives k = 0.55 and
        // a parallel one gives k = 1.
        float k = Mathf.Clamp01(amb + (1f - amb) * Mathf.Abs(Vector3.Dot(n.normalized, Luz)));
        var o = c * k;
        // Multiplying the color also scaled alpha, so alpha is reset to fully opaque.
        o.a = 1f;
        return o;
    }

    public void Quadro(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                       Color ca, Color cb, Color cc, Color cd)
    {
        // i is the index of the first new vertex; the quad becomes triangles (a,b,c) and (a,c,d),
        // so corners must be passed in order around the edge.
        int i = V.Count;
        V.Add(a); V.Add(b); V.Add(c); V.Add(d);
        C.Add(ca); C.Add(cb); C.Add(cc); C.Add(cd);
        T.Add(i); T.Add(i + 1); T.Add(i + 2);
        T.Add(i); T.Add(i + 2); T.Add(i + 3);
    }

    public void Quadro(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color cor)
    {
        // The normal's sign depends on the winding, but Acesa takes the absolute dot product, so
        // either winding gets the same flat shade on all four corners.
        var n = Vector3.Cross(b - a, d - a);
        var k = Acesa(cor, n);
        Quadro(a, b, c, d, k, k, k, k);
    }

    public void Caixa(Vector3 centro, Vector3 tam, Color cor)
        => Caixa(centro, tam, Quaternion.identity, cor);

    public void Caixa(Vector3 centro, Vector3 tam, Quaternion rot, Color cor)
    {
        var h = tam * 0.5f;
        // P maps a corner given as signs (-1 or 1 per axis) to half the size, rotates it, then
        // offsets it by centro.
        Vector3 P(float x, float y, float z) => centro + rot * new Vector3(x * h.x, y * h.y, z * h.z);
        var c = new[] { P(-1,-1,-1), P(1,-1,-1), P(1,1,-1), P(-1,1,-1), P(-1,-1,1), P(1,-1,1), P(1,1,1), P(-1,1,1) };
        Quadro(c[0], c[3], c[2], c[1], cor);   // frente (-z)
        Quadro(c[4], c[5], c[6], c[7], cor);   // trás
        Quadro(c[0], c[4], c[7], c[3], cor);   // esquerda
        Quadro(c[1], c[2], c[6], c[5], cor);   // direita
        Quadro(c[3], c[7], c[6], c[2], cor);   // topo
        Quadro(c[0], c[1], c[5], c[4], cor);   // base
    }

    public void Cilindro(Vector3 a, Vector3 b, float r, Color cor, int lados = 10, bool tampas = true)
        => Cilindro(a, b, r, r, cor, lados, tampas);

    /// Tronco de cone ou cilindro entre dois pontos, raios podendo diferir.
    public void Cilindro(Vector3 a, Vector3 b, float ra, float rb, Color cor, int lados, bool tampas)
    {
        var eixo = b - a;
        // An axis of near-zero length adds nothing, which avoids normalizing a zero vector.
        if (eixo.sqrMagnitude < 1e-8f) return;
        // Crossing the axis with up would give almost zero for a nearly vertical axis, so right is
        // used instead to get a stable perpendicular basis u, v.
        var ref2 = Mathf.Abs(eixo.normalized.y) > 0.9f ? Vector3.right : Vector3.up;
        var u = Vector3.Cross(eixo, ref2).normalized;
        var v = Vector3.Cross(eixo.normalized, u).normalized;
        for (int i = 0; i < lados; i++)
        {
            float t0 = i * Mathf.PI * 2f / lados, t1 = ((i + 1) * Mathf.PI * 2f) / lados;
            var o0 = u * Mathf.Cos(t0) + v * Mathf.Sin(t0);
            var o1 = u * Mathf.Cos(t1) + v * Mathf.Sin(t1);
            // Each side corner is shaded by its own radial direction, so neighbouring side quads
            // share colors along their common edge.
            var c0 = Acesa(cor, o0);
            var c1 = Acesa(cor, o1);
            Quadro(a + o0 * ra, a + o1 * ra, b + o1 * rb, b + o0 * rb, c0, c1, c1, c0);
            if (tampas)
            {
                // Each side also adds one cap triangle at each end, center plus two rim points,
                // with opposite winding at a and b; both caps share one color shaded by the axis
                // direction.
                var corTampa = Acesa(cor, eixo, 0.55f);
                // tampa em a (raio ra)
                int i0 = V.Count;
                V.Add(a); V.Add(a + o1 * ra); V.Add(a + o0 * ra);
                C.Add(corTampa); C.Add(corTampa); C.Add(corTampa);
                T.Add(i0); T.Add(i0 + 1); T.Add(i0 + 2);
                // tampa em b (raio rb)
                i0 = V.Count;
                V.Add(b); V.Add(b + o0 * rb); V.Add(b + o1 * rb);
                C.Add(corTampa); C.Add(corTampa); C.Add(corTampa);
                T.Add(i0); T.Add(i0 + 1); T.Add(i0 + 2);
            }
        }
    }

    /// Faixas alternadas num retângulo conhecidas só por (minx,minz,maxx,maxz).
    /// Faixas de largura ~`passo` ao longo de um eixo; alterna amarelo e preto.
    public void Listras(Vector2 a, Vector2 b, float h, bool aoLongoDeX, float passo = 0.12f)
    {
        float minx = Mathf.Min(a.x, b.x), maxx = Mathf.Max(a.x, b.x);
        float minz = Mathf.Min(a.y, b.y), maxz = Mathf.Max(a.y, b.y);
        var amarelo = new Color(0.95f, 0.78f, 0.12f, 1);
        var preto = new Color(0.08f, 0.08f, 0.09f, 1);
        float comp = aoLongoDeX ? maxx - minx : maxz - minz;
        // Band count is the length over passo, rounded, with at least one band. Length 1.0 with
        // passo 0.12 gives 8 bands of 0.125; even-numbered bands are yellow.
        int n = Mathf.Max(1, Mathf.RoundToInt(comp / passo));
        for (int i = 0; i < n; i++)
        {
            float u0 = i * comp / n, u1 = (i + 1) * comp / n;
            var cor = (i % 2 == 0) ? amarelo : preto;
            Vector3 p0, p1, p2, p3;
            if (aoLongoDeX)
            {
                p0 = new Vector3(minx + u0, h, minz); p1 = new Vector3(minx + u0, h, maxz);
                p2 = new Vector3(minx + u1, h, maxz); p3 = new Vector3(minx + u1, h, minz);
            }
            else
            {
                p0 = new Vector3(minx, h, minz + u0); p1 = new Vector3(maxx, h, minz + u0);
                p2 = new Vector3(maxx, h, minz + u1); p3 = new Vector3(minx, h, minz + u1);
            }
            Quadro(p0, p1, p2, p3, cor, cor, cor, cor);
        }
    }

    public bool Vazia => V.Count == 0;

    public Mesh Fazer(string nome)
    {
        var m = new Mesh { name = nome, hideFlags = HideFlags.HideAndDontSave };
        // A 16-bit index buffer can only address 65536 vertices, so larger meshes switch to 32-bit
        // indices.
        if (V.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        m.vertices = Espaco.Arr(V);
        m.colors32 = Espaco.Arr(C);
        m.triangles = Espaco.Arr(T);
        // Bounds are recalculated for the new vertices; no normals are computed because the
        // shading already lives in the colors.
        m.RecalculateBounds();
        return m;
    }

    public GameObject Objeto(string nome, Transform pai, Vector3 local)
    {
        var go = MalhaCor.Objeto(nome, pai, Fazer("JalveTro_" + nome));
        go.transform.localPosition = local;
        return go;
    }

    /// Reaplica uma cor flat per-vértice numa malha já feita.
    public static void Recolorir(Mesh m, Color cor)
    {
        if (m == null) return;
        int n = m.vertexCount;
        // One color is written per existing vertex, replacing the baked shading with a flat color
        // while the geometry stays unchanged; a null mesh is ignored.
        var cs = new Il2CppStructArray<Color32>(n);
        var k = (Color32)cor;
        for (int i = 0; i < n; i++) cs[i] = k;
        m.colors32 = cs;
    }
}
