using System.Collections.Generic;
using UnityEngine;

namespace JalveTro;

/// <summary>
/// Malha única de sombra, em preto com alfa por vértice: escurece as duas
/// faces de cada parede e a faixa de chão junto dela.
/// </summary>
internal sealed class MalhaSombra
{
    public readonly List<Vector3> V = new();
    public readonly List<Color32> C = new();
    public readonly List<int> Tris = new();

    /// <summary>
    /// Alpha is clamped to 0 to 1 and then rounded. For example, 0.2 gives 51.
    /// </summary>
    static Color32 Preto(float a)
        => new(0, 0, 0, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f));

    // Afastamento da face da parede, para a sombra não dividir o lugar com ela.
    const float Fora = 0.006f;

    void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
              float aa, float ab, float ac, float ad)
    {
        int i = V.Count;
        V.Add(a); V.Add(b); V.Add(c); V.Add(d);
        C.Add(Preto(aa)); C.Add(Preto(ab)); C.Add(Preto(ac)); C.Add(Preto(ad));
        // Single winding only, unlike the world mesh.
        Tris.Add(i); Tris.Add(i + 1); Tris.Add(i + 2);
        Tris.Add(i); Tris.Add(i + 2); Tris.Add(i + 3);
    }

    /// <summary>Sombra dos dois lados de uma parede de "a" a "b" com altura
    /// "h": em cada lado, a face em duas partes (mais escura embaixo) e uma
    /// faixa de chão de largura "faixa", que vai de "canto" até zero.</summary>
    public void Lados(Vector2 a, Vector2 b, float h, float faixa, float canto)
    {
        Vector2 ab = (b - a).normalized;
        // If a equals b, both the direction and the normal are zero, and the two sides coincide on
        // the line.
        Vector2 n = new(-ab.y, ab.x);
        // s = −1 and s = 1 build the two sides of the wall.
        for (int s = -1; s <= 1; s += 2)
        {
            Vector2 dir = n * s;
            // O tom da face depende da direção para onde ela está virada.
            float t = -dir.y;
            // A face whose outward direction points to −y gets 0.05, one pointing to +y gets 0.35,
            // and faces along x get 0.2.
            float tom = 0.05f + 0.15f * (1f - t);
            Vector2 la = a + dir * Fora;
            Vector2 lb = b + dir * Fora;
            // The darker lower band. For example, h = 0.5 gives 0.3, and it is capped at 0.42.
            float ta = Mathf.Min(0.42f, h * 0.6f);
            Quad(Espaco.P(la, 0f), Espaco.P(lb, 0f),
                 Espaco.P(lb, ta), Espaco.P(la, ta),
                 tom + canto, tom + canto, tom, tom);
            Quad(Espaco.P(la, ta), Espaco.P(lb, ta),
                 Espaco.P(lb, h), Espaco.P(la, h),
                 tom, tom, tom * 0.7f, tom * 0.7f);
            Vector2 lai = a + dir * faixa;
            Vector2 lbi = b + dir * faixa;
            // Raised 0.004 above the floor. Alpha fades from canto at the wall to zero at distance
            // faixa.
            Quad(Espaco.P(a, 0.004f), Espaco.P(b, 0.004f),
                 Espaco.P(lbi, 0.004f), Espaco.P(lai, 0.004f),
                 canto, canto, 0f, 0f);
        }
    }

    public Mesh Fazer(string nome)
    {
        Mesh m = new() { name = nome, hideFlags = HideFlags.HideAndDontSave };
        if (V.Count > 65000)
            m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        m.vertices = Espaco.Arr(V);
        m.colors32 = Espaco.Arr(C);
        m.triangles = Espaco.Arr(Tris);
        m.RecalculateBounds();
        return m;
    }
}
