/*
 * Spawns short-lived impact stars, rings and dust puffs from a pool of hidden sprite objects,
 * using two sprites rendered into textures on first use. Impacto and Poeira prepare the sprites
 * lazily, take free pool entries through Livre and start them with Lancar. Quadro must then be
 * called every frame to age, move and fade the particles, and it returns expired ones to the pool.
 * The pool only grows, up to 12 or 32 objects depending on quality, and Limpar hides every
 * particle without destroying any.
 */
using System;
using System.Collections.Generic;
using RaldeVel.Nucleo;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>Fagulhas pequenas no toque e o sopro de poeira.
/// Sprites gerados em codigo (estrela e anel).</summary>
internal static class Efeitos
{
    /// <summary>
    /// Pool entry: Viva marks it as in use, Tam0 and Tam1 are the start and end sizes, and Anel
    /// selects the ring's size and fade curves.
    /// </summary>
    private sealed class Particula
    {
        public GameObject Go; public Transform Tr; public SpriteRenderer Sr;
        public bool Viva;
        public float Idade, Vida;
        public V2 Pos, Vel;
        public float Rot, VelRot;
        public float Tam0, Tam1;
        public float Z;
        public bool Anel;
    }

    private delegate Color32 Pintor(float x, float y);

    private static readonly List<Particula> _reserva = new List<Particula>();
    private static Sprite _estrela, _anel;
    private static GameObject _raiz;
    /// <summary>
    /// The cap is checked only when a new entry is created, so entries made under the higher cap
    /// remain reusable.
    /// </summary>
    private static int Max => Desempenho.Qualidade == RaldeVel.Nucleo.Qualidade.Baixa ? 12 : 32;

    /// <summary>Estourozinho de impacto na mao (poucas estrelas e um anelzinho).</summary>
    public static void Impacto(Vector2 onde, float z, float forca, int camada, int ordem, bool giratorio = false)
    {
        if (!Pronto()) return;
        // Star count is 2 on low quality; otherwise it is 3 + round(forca*4), plus 2 when
        // spinning. For example, forca 0.5 while spinning gives 7.
        int n = Desempenho.Qualidade == RaldeVel.Nucleo.Qualidade.Baixa ? 2 : 3 + Mathf.RoundToInt(forca * 4f) + (giratorio ? 2 : 0);
        for (int i = 0; i < n; i++)
        {
            Particula p = Livre();
            // Stars stop early when the pool is full; a slot for the ring is still attempted
            // below.
            if (p == null) break;
            // The angle advances 2.39996 rad per star and is shifted by forca, which spreads
            // successive stars around the hand. Speed grows with forca, and the extra 0.6 pushes
            // upward.
            float ang = (float)(i * 2.39996 + forca * 3.1);
            float vel = 1.2f + 1.6f * forca;
            // Spin alternates direction per star; size grows from 0.06 to 0.14+0.06*forca, and
            // life is 0.45+0.15*forca seconds.
            Lancar(p, _estrela, onde, z, V2.Ang(ang) * vel + new V2(0, 0.6f),
                (i % 2 == 0 ? 1 : -1) * (300f + 300f * forca), 0.06f, 0.14f + 0.06f * forca,
                0.45f + 0.15f * forca, camada, ordem);
        }
        Particula anel = Livre();
        if (anel != null) Lancar(anel, _anel, onde, z, V2.Zero, 0, 0.05f, 0.32f + 0.25f * forca, 0.22f, camada, ordem, true);
    }

    /// <summary>So um sopro de poeira (alta qualidade apenas).</summary>
    public static void Poeira(Vector2 onde, float z, int camada, int ordem)
    {
        // Dust is skipped entirely on low quality.
        if (!Pronto() || Desempenho.Qualidade == RaldeVel.Nucleo.Qualidade.Baixa) return;
        Particula p = Livre();
        if (p != null) Lancar(p, _anel, onde, z, V2.Zero, 0, 0.1f, 0.45f, 0.25f, camada, ordem, true);
    }

    private static void Lancar(Particula p, Sprite spr, Vector2 onde, float z, V2 vel,
        float velRot, float tam0, float tam1, float vida, int camada, int ordem, bool anel = false)
    {
        p.Viva = true;
        p.Idade = 0;
        p.Vida = vida;
        p.Pos = new V2(onde.x, onde.y);
        p.Vel = vel;
        p.Rot = 0;
        p.VelRot = velRot;
        p.Tam0 = tam0;
        p.Tam1 = tam1;
        p.Z = z;
        p.Anel = anel;
        p.Sr.sprite = spr;
        p.Sr.sortingLayerID = camada;
        p.Sr.sortingOrder = ordem;
        p.Go.SetActive(true);
        // Transform and alpha are applied at once, so the particle is correct on the frame it
        // appears, before Quadro first runs.
        Aplicar(p);
    }

    public static void Quadro(float dt)
    {
        for (int i = 0; i < _reserva.Count; i++)
        {
            Particula p = _reserva[i];
            if (!p.Viva) continue;
            p.Idade += dt;
            // Particles that have expired, or whose GameObject was destroyed, are marked free;
            // hiding is skipped when the object is gone.
            if (p.Idade >= p.Vida || p.Go == null)
            {
                p.Viva = false;
                if (p.Go != null) p.Go.SetActive(false);
                continue;
            }
            p.Pos += p.Vel * dt;
            // Position moves with the old velocity first. Velocity then decays by exp(-3.5*dt),
            // about 0.94 per frame at 60 fps, and gains 2.2 units/s² of downward pull.
            p.Vel = p.Vel * (float)Math.Exp(-3.5f * dt) + new V2(0, -2.2f * dt);
            p.Rot += p.VelRot * dt;
            Aplicar(p);
        }
    }

    private static void Aplicar(Particula p)
    {
        float k = Mathf.Clamp01(p.Idade / p.Vida);
        // Rings ease out from Tam0 to Tam1. Stars reach Tam1 within the first fifth of their life,
        // then shrink to half that size by the end.
        float s = p.Anel ? Mathf.Lerp(p.Tam0, p.Tam1, 1f - (1f - k) * (1f - k)) : Mathf.Lerp(p.Tam0, p.Tam1, Mathf.Min(1f, k * 5f)) * (1f - k * k * 0.5f);
        p.Tr.position = new Vector3(p.Pos.X, p.Pos.Y, p.Z);
        p.Tr.localScale = new Vector3(s, s, 1);
        p.Tr.localEulerAngles = new Vector3(0, 0, p.Rot);
        Color c = p.Sr.color;
        // Rings fade linearly from 0.8. Stars stay opaque until 60% of their life, then fade to 0;
        // for example, k 0.8 gives 0.5.
        c.a = p.Anel ? (1f - k) * 0.8f : (k < 0.6f ? 1f : (1f - k) / 0.4f);
        p.Sr.color = c;
    }

    /// <summary>
    /// Reuses the first free entry that still has its object. Otherwise it creates a new hidden
    /// object until the cap is reached, after which it returns null and callers skip that particle.
    /// </summary>
    private static Particula Livre()
    {
        for (int i = 0; i < _reserva.Count; i++)
            if (!_reserva[i].Viva && _reserva[i].Go != null) return _reserva[i];
        if (_reserva.Count >= Max) return null;
        GameObject go = new GameObject("RaldeVel_efeito");
        go.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(go);
        // New objects are parented under the root when it exists, keeping their world position.
        if (_raiz != null) go.transform.SetParent(_raiz.transform, true);
        Particula p = new Particula { Go = go, Tr = go.transform, Sr = go.AddComponent<SpriteRenderer>() };
        go.SetActive(false);
        _reserva.Add(p);
        return p;
    }

    public static bool Preparado => _estrela != null && _anel != null;

    /// <summary>
    /// Forces sprite creation before the first effect is needed.
    /// </summary>
    public static void Preparar() { Pronto(); }

    /// <summary>
    /// Creates the root and both sprites once. On an exception it logs and returns false, so the
    /// calling effect does nothing and the next call tries again.
    /// </summary>
    private static bool Pronto()
    {
        if (_estrela != null && _anel != null) return true;
        try
        {
            _raiz = new GameObject("RaldeVel_efeitos");
            _raiz.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(_raiz);
            _estrela = Desenhar(64, Estrela);
            _anel = Desenhar(64, Anel);
            return true;
        }
        catch (Exception e) { Plugin.Registro.LogWarning("[arms] efeitos: " + e.Message); return false; }
    }

    /// <summary>Apaga as particulas soltas (ao abandonar a partida); a reserva de objetos fica.</summary>
    public static void Limpar()
    {
        foreach (var p in _reserva) { p.Viva = false; if (p.Go != null) p.Go.SetActive(false); }
    }

    /// <summary>Cada pixel e a media de 4x4 amostras da funcao (borda suave).</summary>
    private static Sprite Desenhar(int tam, Pintor f)
    {
        var tex = new Texture2D(tam, tam, TextureFormat.RGBA32, false);
        tex.hideFlags = HideFlags.HideAndDontSave;
        tex.wrapMode = TextureWrapMode.Clamp;
        var px = new Color32[tam * tam];
        for (int y = 0; y < tam; y++)
            for (int x = 0; x < tam; x++)
            {
                int r = 0, g = 0, b = 0, a = 0;
                for (int sy = 0; sy < 4; sy++)
                    for (int sx = 0; sx < 4; sx++)
                    {
                        // Each sample sits at the centre of a 4x4 subcell, with u and v spanning
                        // -1 to 1 across the texture.
                        float u = (x + (sx + 0.5f) / 4f) / tam * 2f - 1f;
                        float v = (y + (sy + 0.5f) / 4f) / tam * 2f - 1f;
                        Color32 c = f(u, v);
                        // Colour is weighted by each sample's alpha, so transparent samples add no
                        // dark fringe. Alpha is the plain mean; for example, 8 opaque samples out
                        // of 16 give 127.
                        r += c.r * c.a; g += c.g * c.a; b += c.b * c.a; a += c.a;
                    }
                Color32 o = new Color32();
                if (a > 0) { o.r = (byte)(r / a); o.g = (byte)(g / a); o.b = (byte)(b / a); }
                o.a = (byte)(a / 16);
                px[y * tam + x] = o;
            }
        tex.SetPixels32(px);
        // Uploads without mipmaps and drops the CPU-side copy, so the pixels can no longer be read
        // back.
        tex.Apply(false, true);
        // Pixels per unit equals the size, so the sprite is one world unit wide at scale 1 and the
        // Tam values are world sizes.
        var spr = Sprite.Create(tex, new Rect(0, 0, tam, tam), new Vector2(0.5f, 0.5f), tam);
        spr.hideFlags = HideFlags.HideAndDontSave;
        return spr;
    }

    private static Color32 Cor(byte r, byte g, byte b, byte a)
    {
        Color32 c = new Color32();
        c.r = r; c.g = g; c.b = b; c.a = a;
        return c;
    }

    /// <summary>Estrela de 5 pontas com contorno preto, recortada por teste de ponto em poligono.</summary>
    private static Color32 Estrela(float x, float y)
    {
        // Dividing the coordinates tests against a scaled star. Points inside the 98% star but
        // outside the 74% star form the black outline, and points inside the 74% star are yellow.
        if (!DentroDaEstrela(x / 0.98f, y / 0.98f)) return Cor(0, 0, 0, 0);
        return DentroDaEstrela(x / 0.74f, y / 0.74f) ? Cor(255, 222, 64, 255) : Cor(0, 0, 0, 255);
    }

    private static bool DentroDaEstrela(float x, float y)
    {
        bool dentro = false;
        float px = 0, py = 0;
        // Eleven vertices alternate between outer radius 1 and inner radius 0.45, starting at the
        // top; the eleventh repeats the first to close the polygon.
        for (int i = 0; i <= 10; i++)
        {
            float ang = (float)(Math.PI / 2 + i * Math.PI / 5);
            float raio = (i % 2 == 0) ? 1f : 0.45f;
            float qx = Mathf.Cos(ang) * raio, qy = Mathf.Sin(ang) * raio;
            // Even-odd ray test: each edge that crosses the horizontal through y to the right of x
            // flips the result, and the 1e-9 keeps the division finite.
            if (i > 0 && ((qy > y) != (py > y)) && x < (qx - px) * (y - py) / (qy - py + 1e-9f) + px) dentro = !dentro;
            px = qx; py = qy;
        }
        return dentro;
    }

    /// <summary>Anelzinho branco.</summary>
    private static Color32 Anel(float x, float y)
    {
        float d = Mathf.Sqrt(x * x + y * y);
        // Transparent pixels keep white RGB, and the alpha-weighted average ignores them anyway.
        return (d > 0.78f && d < 0.97f) ? Cor(255, 255, 255, 255) : Cor(255, 255, 255, 0);
    }
}
