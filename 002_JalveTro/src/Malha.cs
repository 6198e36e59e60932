using System.Collections.Generic;
using UnityEngine;

namespace JalveTro;

/// <summary>Constrói a malha do mundo: pisos por sala, paredes por divisa.</summary>
internal sealed class Malha
{
    /// <summary>
    /// Parallel lists: every vertex added to V gets exactly one UV in Uv, and Tris holds indices
    /// into V, three per triangle.
    /// </summary>
    public readonly List<Vector3> V = new();
    public readonly List<Vector2> Uv = new();
    public readonly List<int> Tris = new();

    void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
              Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, bool dosDoisLados)
    {
        // The base index is read before the adds so the triangles point at the four new vertices.
        int i = V.Count;
        V.Add(a); V.Add(b); V.Add(c); V.Add(d);
        Uv.Add(ua); Uv.Add(ub); Uv.Add(uc); Uv.Add(ud);
        Tris.Add(i); Tris.Add(i + 2); Tris.Add(i + 1);
        Tris.Add(i); Tris.Add(i + 3); Tris.Add(i + 2);
        // The same triangles with the opposite winding, so the quad shows from both sides under
        // back-face culling.
        if (dosDoisLados)
        {
            Tris.Add(i); Tris.Add(i + 1); Tris.Add(i + 2);
            Tris.Add(i); Tris.Add(i + 2); Tris.Add(i + 3);
        }
    }

    /// <summary>Um quad entre 4 pontos com as UVs pedidas (dos dois lados).</summary>
    public void QuadUv(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                       Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
        => Quad(a, b, c, d, ua, ub, uc, ud, true);

    /// <summary>Quad com UV 0 a 1 na altura e "u1" ao longo do comprimento.</summary>
    public void QuadSimples(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u1)
        => Quad(a, b, c, d, new Vector2(0, 0), new Vector2(u1, 0),
                   new Vector2(u1, 1), new Vector2(0, 1), true);

    /// <summary>Chão de uma faixa ou quarto. A malha não tem espessura — é
    /// só a superfície por onde andamos.</summary>
    public void Chao(Ladrilho l, Rect r)
    {
        Vector2 o = new(r.xMin, r.yMin), p = new(r.xMax, r.yMin),
                q = new(r.xMax, r.yMax), t = new(r.xMin, r.yMax);
        // Corners go in the order o, t, q, p. The first pair of triangles faces up and the second
        // pair is the same with reversed winding.
        int i = V.Count;
        V.Add(Espaco.P(o, 0f)); V.Add(Espaco.P(t, 0f));
        V.Add(Espaco.P(q, 0f)); V.Add(Espaco.P(p, 0f));
        Uv.Add(l.Uv(o)); Uv.Add(l.Uv(t)); Uv.Add(l.Uv(q)); Uv.Add(l.Uv(p));
        Tris.Add(i); Tris.Add(i + 1); Tris.Add(i + 2);
        Tris.Add(i); Tris.Add(i + 2); Tris.Add(i + 3);   // para cima
        Tris.Add(i); Tris.Add(i + 2); Tris.Add(i + 1);   // para baixo
        Tris.Add(i); Tris.Add(i + 3); Tris.Add(i + 2);
    }

    /// <summary>Parede de uma divisa, dos dois lados. As UVs vêm do ladrilho:
    /// numa divisa larga, da faixa entre a linha e o fundo; numa fina, de
    /// meia banda para cada lado da linha.</summary>
    public void Parede(Ladrilho l, Vector2 a, Vector2 b, Vector2 fundo,
                       float banda, bool fina, float H)
    {
        Vector3 a0 = Espaco.P(a, 0f), b0 = Espaco.P(b, 0f);
        Vector3 b3 = Espaco.P(b, H), a3 = Espaco.P(a, H);
        Vector2 ua, ub, uf, ug;
        if (!fina)
        {
            ua = l.Uv(a); ub = l.Uv(b);
            uf = l.Uv(a + fundo * banda); ug = l.Uv(b + fundo * banda);
        }
        else
        {
            // Divisa fina: meia banda para cada lado do corte.
            Vector2 um = (b - a).normalized;
            // Left-hand perpendicular of the wall line. UVs come from the band edges at a−a2 and
            // a+a2.
            Vector2 d2 = new(-um.y, um.x);
            Vector2 a2 = d2 * (banda * 0.5f);
            ua = l.Uv(a - a2); ub = l.Uv(b - a2);
            uf = l.Uv(a + a2); ug = l.Uv(b + a2);
        }
        Quad(a0, b0, b3, a3, ua, ub, ug, uf, true);
    }

    /// <summary>Tampo de uma parede: o polígono triangulado na altura "h",
    /// dos dois lados. Devolve false se não deu para triangular.</summary>
    public bool Tampo(Ladrilho l, List<Vector2> pts, float h)
    {
        List<int> tri = Triangular(pts);
        // On failure it returns before touching V, Uv or Tris, so a rejected top leaves the mesh
        // unchanged.
        if (tri == null || tri.Count < 3)
            return false;
        int i = V.Count;
        // Tops above 0.7 sample the tile shifted by h along y. Lower tops sample it at the point
        // itself.
        float c = h > 0.7f ? h : 0f;
        foreach (Vector2 p in pts)
        {
            V.Add(Espaco.P(p, h));
            Uv.Add(l.Uv(p + new Vector2(0, c)));
        }
        for (int k = 0; k < tri.Count; k += 3)
        {
            Tris.Add(i + tri[k]); Tris.Add(i + tri[k + 1]); Tris.Add(i + tri[k + 2]);
            // Every triangle is added a second time with reversed winding, so the top shows from
            // both sides.
            Tris.Add(i + tri[k]); Tris.Add(i + tri[k + 2]); Tris.Add(i + tri[k + 1]);
        }
        return true;
    }

    /// <summary>Triangula um polígono simples, ear clipping. Devolve os
    /// índices dos vértices, três em sequência, para cada triângulo.</summary>
    private static List<int> Triangular(List<Vector2> p)
    {
        int n = p.Count;
        if (n < 3)
            return null;
        // Twice the signed (shoelace) area. For (0,0),(1,0),(1,1),(0,1) the sum is 2, which is
        // positive.
        float area = 0f;
        for (int i = 0; i < n; i++)
        {
            Vector2 a = p[i], b = p[(i + 1) % n];
            area += a.x * b.y - b.x * a.y;
        }
        bool horario = area > 0f;
        var idx = new List<int>();
        for (int i = 0; i < n; i++)
            idx.Add(i);
        var tri = new List<int>();
        int seguranca = 0;
        // At most 4n passes. Each pass either removes one ear or stops the loop.
        while (idx.Count > 3 && seguranca++ < 4 * n)
        {
            bool achou = false;
            for (int k = 0; k < idx.Count; k++)
            {
                int i0 = idx[(k + idx.Count - 1) % idx.Count], i1 = idx[k], i2 = idx[(k + 1) % idx.Count];
                Vector2 a = p[i0], b = p[i1], c = p[i2];
                float cruz = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
                // Skips corners whose turn goes against the polygon's winding, and near-collinear
                // ones within 1e-7.
                if (horario ? cruz <= 1e-7f : cruz >= -1e-7f)
                    continue;
                bool dentro = false;
                foreach (int j in idx)
                {
                    if (j == i0 || j == i1 || j == i2) continue;
                    if (NoTriangulo(p[j], a, b, c)) { dentro = true; break; }
                }
                if (dentro) continue;
                tri.Add(i0); tri.Add(i1); tri.Add(i2);
                idx.RemoveAt(k);
                achou = true;
                break;
            }
            // No ear found, for example in a self-intersecting polygon. The triangles so far are
            // returned and may not cover the whole polygon.
            if (!achou)
                break;
        }
        // The last three remaining vertices form the final triangle. A square yields one ear and
        // then this triangle, six indices in all.
        if (idx.Count == 3)
        {
            tri.Add(idx[0]); tri.Add(idx[1]); tri.Add(idx[2]);
        }
        return tri;
    }

    private static bool NoTriangulo(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
        float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
        float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
        // Points exactly on an edge count as inside, so a touching or duplicate vertex blocks the
        // ear.
        bool temNeg = d1 < 0 || d2 < 0 || d3 < 0;
        bool temPos = d1 > 0 || d2 > 0 || d3 > 0;
        return !(temNeg && temPos);
    }

    public Mesh Fazer(string nome)
    {
        Mesh m = new() { name = nome, hideFlags = HideFlags.HideAndDontSave };
        // 16-bit indices cannot address more than 65535 vertices. The format is set before
        // vertices are assigned.
        if (V.Count > 65000)
            m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        m.vertices = Espaco.Arr(V);
        m.uv = Espaco.Arr(Uv);
        m.triangles = Espaco.Arr(Tris);
        m.RecalculateBounds();
        return m;
    }
}
