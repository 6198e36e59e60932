/*
 * Builds round, app-style icon sprites pixel by pixel from signed distance functions and caches
 * them by name. De is the entry point. It checks the cache and picks a body colour for the name.
 * It then walks a 192x192 grid, sorting each pixel into bands by its distance to a unit circle.
 * Inside, it either paints a small scene for "multiverso" or asks Glifo for a white pictogram.
 * Glifo builds its shapes from Cx, Disco and Seg, joining them with Math.Min for union and
 * Math.Max for intersection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarroTo.Servidor;

/// Ícones em estilo "app": uma pelinha redonda com a cor da função e o pictograma em
/// BRANCO. O pictograma é vetorial, em signed distance fields no próprio codigo.
internal static class ArteDosIcones
{
    /// <summary>
    /// Cache keyed by icon name. A sprite that Unity has destroyed compares equal to null, so De
    /// rebuilds it.
    /// </summary>
    private static readonly Dictionary<string, Sprite> _s = new();

    /// <summary>
    /// Signed distance to a rectangle centred at (cx, cy) with half-sizes w and h and corners
    /// rounded by r: negative inside, zero on the edge. For example, with w = h = 0.3 and r = 0,
    /// the centre gives a = b = -0.3, so the result is -0.3.
    /// </summary>
    private static float Cx(float x, float y, float cx, float cy, float w, float h, float r)
    {
        float a = Math.Abs(x - cx) - w + r, b = Math.Abs(y - cy) - h + r;
        return (float)Math.Sqrt(Math.Max(a, 0f) * Math.Max(a, 0f) + Math.Max(b, 0f) * Math.Max(b, 0f))
               + Math.Min(Math.Max(a, b), 0f) - r;
    }

    private static float Disco(float x, float y, float cx, float cy, float r)
        => (float)Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r;

    /// <summary>
    /// Capsule distance: it projects the point onto segment AB and clamps t to [0, 1], which rounds
    /// the ends, then subtracts thickness g. It divides by the squared length, so A and B must
    /// differ.
    /// </summary>
    private static float Seg(float x, float y, float ax, float ay, float bx, float by, float g)
    {
        float dx = bx - ax, dy = by - ay;
        float t = Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / (dx * dx + dy * dy)));
        return Disco(x, y, ax + dx * t, ay + dy * t, g);
    }

    /// Glifo em branco sobre a pelinha; valores maiores que zero valem o fundo.
    private static float Glifo(string qual, float x, float y)
    {
        // All glyphs share one frame where the pictogram sits within about 0.4 of the origin. y
        // grows upward because SetPixels32 fills rows from the bottom, so "voltar" points left.
        switch (qual)
        {
            case "voltar":
                return Math.Min(Seg(x, y, -0.32f, 0, 0.36f, 0, 0.085f),
                       Math.Min(Seg(x, y, -0.32f, 0, -0.04f, 0.28f, 0.085f),
                                Seg(x, y, -0.32f, 0, -0.04f, -0.28f, 0.085f)));
            case "pausar":
                return Math.Min(Cx(x, y, -0.15f, 0, 0.085f, 0.3f, 0.05f),
                                Cx(x, y, 0.15f, 0, 0.085f, 0.3f, 0.05f));
            // Intersects three half-planes: x > -0.2 and two slanted edges that meet on the x axis
            // near x = 0.34. This gives a right-pointing triangle, grown by 0.03.
            case "abrir":
                return Math.Max(Math.Max(-x - 0.2f, x * 0.64f + y * 0.77f - 0.22f),
                                x * 0.64f - y * 0.77f - 0.22f) - 0.03f;
            case "entrar":
                return Math.Min(Cx(x, y, 0, 0, 0.32f, 0.085f, 0.05f),
                                Cx(x, y, 0, 0, 0.085f, 0.32f, 0.05f));
            case "sair":
                return Math.Min(Seg(x, y, -0.23f, -0.23f, 0.23f, 0.23f, 0.085f),
                                Seg(x, y, -0.23f, 0.23f, 0.23f, -0.23f, 0.085f));
            case "confirmar":
                return Math.Min(Cx(x, y, 0, 0.1f, 0.08f, 0.24f, 0.06f),
                                Disco(x, y, 0, -0.28f, 0.095f));
            case "tudo":
            {
                float centro = Disco(x, y, 0, 0, 0.235f);
                // Rotates the frame by about 20 degrees. The ring is an ellipse with semi-axes
                // 0.46 and 0.13, and its distance is approximated by scaling the normalised radius
                // error by 0.14.
                float u = x * 0.94f + y * 0.34f, v = -x * 0.34f + y * 0.94f;
                float anel = Math.Abs((float)Math.Sqrt(u * u / 0.2116f + v * v / 0.0169f) - 1f) * 0.14f - 0.045f;
                // Hides the ring where it passes behind the centre disc by pushing the value far
                // outside.
                if (v > 0 && Math.Abs(u) < 0.235f) anel = 9f;
                return Math.Min(Math.Min(centro, anel),
                       Math.Min(Disco(x, y, 0.36f, 0.34f, 0.055f), Disco(x, y, -0.38f, -0.33f, 0.045f)));
            }
            default: // pontinho genérico
                return Disco(x, y, 0, 0, 0.25f);
        }
    }

    internal static Sprite De(string qual)
    {
        if (_s.TryGetValue(qual, out var ja) && ja != null) return ja;
        var cor = qual switch
        {
            "voltar" => (0.83f, 0.16f, 0.19f),
            "sair" => (0.83f, 0.16f, 0.19f),
            "confirmar" => (0.95f, 0.62f, 0.12f),
            "pausar" => (0.90f, 0.55f, 0.14f),
            "abrir" => (0.16f, 0.66f, 0.34f),
            "entrar" => (0.16f, 0.66f, 0.34f),
            "multiverso" => (0.17f, 0.12f, 0.40f),
            _ => (0.15f, 0.42f, 0.66f),
        };
        const int D = 192;
        var px = new Color32[D * D];
        for (int py = 0; py < D; py++)
            for (int x = 0; x < D; x++)
            {
                // Pixel centres map to about [-1.05, 1.05]; for x = 0, ((0.5 / 192) - 0.5) * 2.1 ≈
                // -1.044. This leaves a margin around the unit circle.
                float u = ((x + 0.5f) / D - 0.5f) * 2.1f, v = ((py + 0.5f) / D - 0.5f) * 2.1f;
                float fora = Disco(u, v, 0, 0, 1.0f);
                // Skipped pixels keep the array default of all zeros, which is fully transparent.
                if (fora > 0) continue;                            // de fora, transparente
                float R, G, B;
                // Bands by depth inside the circle: 0 to 0.055 dark border, up to 0.155 a light
                // rim darkened on the lower half, up to 0.2 a dark ring, and the coloured body
                // after that.
                if (fora > -0.055f) { R = G = B = 0.03f; }         // borda escura
                else if (fora > -0.155f) { float s = 0.97f - 0.12f * Math.Max(0f, -v); R = G = B = s; } // aro
                else if (fora > -0.200f) { R = G = B = 0.03f; }    // contorno do pictograma
                else
                {
                    // A pelinha é uma esfera com a cor da função, iluminada de cima
                    // e com um reflexo claro na parte de cima.
                    float shade = 0.86f + 0.30f * v;               // luz vem de cima-frente
                    R = cor.Item1 * shade; G = cor.Item2 * shade; B = cor.Item3 * shade;
                    // Brightens the top cap where the point lies inside a disc of radius 0.78
                    // centred at (0, 0.62) and above v = 0.12.
                    if (Disco(u, v, 0, 0.62f, 0.78f) < 0f && v > 0.12f) { R += 0.09f; G += 0.09f; B += 0.09f; }

                    if (qual == "multiverso")
                    {
                        // O portal em miniatura: brilho em espiral com núcleo claro,
                        // uma lua azul, uma nave com luzes e algumas estrelas.
                        float ang = (float)Math.Atan2(v, u), rd = (float)Math.Sqrt(u * u + v * v);
                        // raio oscillates between 0 and 1 along two spiral arms. a fades it
                        // linearly to zero at radius 0.82.
                        float raio = 0.5f + 0.5f * (float)Math.Sin(ang * 2 + rd * 7.5f);
                        float a = Math.Max(0f, 1 - rd / 0.82f) * raio;
                        R += 0.62f * a; G += 0.22f * a; B += 0.72f * a;
                        float b = Math.Max(0f, 1 - rd / 0.26f);
                        R += b; G += b * 0.85f; B += b * 0.60f;
                        float lc = Disco(u, v, 0.36f, 0.30f, 0.2f);
                        if (lc < 0f)
                        {
                            float dif = 0.70f - (u - 0.36f) * 1.4f + (v - 0.30f) * 1.2f;
                            R = 0.25f * dif + 0.1f; G = 0.72f * dif; B = 0.95f * dif;
                            if (lc > -0.035f) { R = G = B = 0.03f; }
                        }
                        // The ship is centred at (-0.3, -0.3). The hull ellipse has semi-axes 0.31
                        // and 0.12, and the dome is 0.15 by 0.14, raised 0.08. The hull is painted
                        // after the dome, so it covers the dome's lower part.
                        float x1 = u + 0.30f, y1 = v + 0.30f;
                        float casco = (float)Math.Sqrt(x1 * x1 / 0.0961f + y1 * y1 / 0.0144f) - 1f;
                        float cupula = (float)Math.Sqrt(x1 * x1 / 0.0225f + (y1 - 0.08f) * (y1 - 0.08f) / 0.0196f) - 1f;
                        if (cupula < 0f && y1 > 0.02f)
                        {
                            R = 0.6f; G = 1f; B = 0.85f;
                            if (cupula > -0.18f) { R = G = B = 0.03f; }
                        }
                        if (casco < 0f)
                        {
                            R = 0.72f; G = 0.78f; B = 0.82f;
                            if (casco > -0.16f) { R = G = B = 0.03f; }
                            else if (Math.Abs(y1 + 0.010f) < 0.03f && (int)Math.Floor((x1 + 1f) * 12) % 2 == 0)
                            { R = 0.4f; G = 1f; B = 0.5f; }
                        }
                        foreach (var (sx, sy) in new[] { (-0.42f, 0.44f), (0.10f, 0.62f), (0.50f, -0.35f), (0.05f, -0.60f) })
                            if (Disco(u, v, sx, sy, 0.035f) < 0f) { R = G = B = 1f; }
                    }
                    else
                    {
                        var g = Glifo(qual, u, v);
                        // Sampling at (u - 0.015, v + 0.055) draws the glyph shifted right and
                        // down. This shifted copy adds a dark drop outline under the white shape.
                        var g2 = Glifo(qual, u - 0.015f, v + 0.055f); // contorno preto desenhado em cima
                        if (g < 0f) { R = G = B = 1f; }
                        else if (g < 0.055f || g2 < 0.030f) { R *= 0.16f; G *= 0.16f; B *= 0.16f; }
                    }
                }
                // Alpha = -fora * 70, capped at 1. This antialiases the outer edge, which becomes
                // fully opaque about 0.014 inside the circle.
                px[py * D + x] = new Color32(
                    (byte)(255 * Math.Max(0, Math.Min(1, R))),
                    (byte)(255 * Math.Max(0, Math.Min(1, G))),
                    (byte)(255 * Math.Max(0, Math.Min(1, B))),
                    (byte)(255 * Math.Min(1, -fora * 70)));
            }
        // The texture has mipmaps. Apply(true, true) builds them and frees the CPU copy. With
        // pixelsPerUnit D, the sprite is one world unit wide.
        var tx = new Texture2D(D, D, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
        tx.SetPixels32(px);
        tx.Apply(true, true);
        var sp = Sprite.Create(tx, new Rect(0, 0, D, D), new Vector2(0.5f, 0.5f), D);
        sp.hideFlags = HideFlags.HideAndDontSave;
        // Stores the sprite under the name, replacing any destroyed entry.
        return _s[qual] = sp;
    }
}
