using System;
using System.Collections.Generic;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>
/// Artes do submundo feitas em código: pixels gerados por função, CONTORNO ESCURO nas
/// silhuetas, sombreamento leve e cada sprite feito uma vez só e reaproveitado.
/// </summary>
internal static class PoraoArte
{
    private static Sprite _piso;
    private static Sprite _parede;
    private static Sprite _caixa;
    private static Sprite _osso;
    private static Sprite _cranio;
    private static Sprite _teia;
    private static Sprite _ovo;
    private static Sprite _brilho;
    private static Sprite _luz;
    private static Sprite _feixe;
    private static Sprite _poeira;
    private static Sprite _parasita;
    private static Sprite _perna;
    private static Sprite _teiaCorpo;
    private static Sprite _quadrado;
    private static Sprite _gigante;
    private static Sprite _gola;
    private static Sprite _bocaFundo;
    private static Sprite _bocaDentes;
    private static Sprite _corte;
    private static Sprite _feixeGiro;
    private static Sprite _sirene;
    private static Sprite _alca;
    private static Sprite _rachadura;
    private static Sprite _encaixe;
    private static Sprite _cratera;
    private static Sprite _ossoContorno;
    private static Sprite _seta;
    private static Sprite _alavBase;
    private static Sprite _alavCabo;
    private static Sprite _alavLuz;
    private static Sprite _pedra;
    private static Sprite _parasitaCorpo;
    private static Sprite _pata;
    private static Sprite _camVlog;
    private static Sprite _circuloSeguro;
    private static Sprite _lampiao;
    private static Sprite _argola;

    // valor-ruído determinístico pra textura sem grade rígida
    private static float H(int x, int y, int s)
    {
        // Hashes a lattice point to a value in [0, 1): the integer products wrap silently (C# is
        // unchecked by default), and the low 24 bits divided by 2^24 never reach 1.
        uint n = (uint)(x * 374761393 + y * 668265263 + s * 0x7fffffff);
        n = (n ^ (n >> 13)) * 1274126177u;
        n ^= n >> 16;
        return (n & 0xFFFFFF) / 16777216f;
    }
    /// <summary>
    /// Value noise: hashes the four surrounding integer corners and blends them with the smoothstep
    /// fade 3t² − 2t³, so the result stays in [0, 1) and has no visible grid creases. On integer
    /// inputs it returns H of that point exactly. The same (x, y, s) always gives the same value,
    /// so every sprite comes out the same on every build.
    /// </summary>
    internal static float R(float x, float y, int s)
    {
        // Math.Floor rather than a cast keeps negative coordinates on the correct cell, e.g. -0.5
        // goes to -1 and not 0.
        int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
        float fx = x - ix, fy = y - iy;
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
        float a = H(ix, iy, s), b = H(ix + 1, iy, s), c = H(ix, iy + 1, s), d = H(ix + 1, iy + 1, s);
        return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
    }
    /// <summary>
    /// Each channel is clamped before the byte cast, so the additive tints below saturate instead
    /// of wrapping. For example, 255 + 40 gives 255, not 39. Fractions are truncated.
    /// </summary>
    internal static Color32 C(float r, float g, float b, float a = 255)
        => new((byte)Mathf.Clamp(r, 0, 255), (byte)Mathf.Clamp(g, 0, 255), (byte)Mathf.Clamp(b, 0, 255), (byte)Mathf.Clamp(a, 0, 255));

    /// <summary>Constroi o sprite: pixels pela função pura, filtro bilinear.</summary>
    internal static Sprite Fazer(int w, int h, float ppu, Func<int, int, Color32> px, bool repete = false,
        float pivoX = 0.5f, float pivoY = 0.5f)
    {
        // HideAndDontSave keeps the texture out of the hierarchy and out of
        // Resources.UnloadUnusedAssets, which the static caches rely on. Texture2D and Sprite
        // creation must run on Unity's main thread.
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        tex.wrapMode = repete ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        // Under Il2CppInterop, SetPixels32 takes an Il2Cpp array rather than a managed Color32[].
        // The size is widened to long before the multiply.
        var arr = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>((long)w * h);
        // Row-major, with y = 0 as the bottom row as Unity lays textures out, so in every shape
        // below a larger y is higher on screen.
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) arr[y * w + x] = px(x, y);
        tex.SetPixels32(arr);
        // makeNoLongerReadable drops the CPU copy after upload, so these textures cannot be read
        // back. Changing a sprite means changing its pixel function.
        tex.Apply(false, makeNoLongerReadable: true);
        // The pivot is a fraction of the rect, and world size is pixels / ppu. For example, 64 px
        // at ppu 64 is one unit. FullRect gives a plain quad.
        var s = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(pivoX, pivoY), ppu, 0, SpriteMeshType.FullRect);
        s.hideFlags = HideFlags.HideAndDontSave;
        return s;
    }

    /// <summary>Wrapa: a função <paramref name="dentro"/> diz se o pixel faz parte da
    /// silhueta; os pixels da silhueta a até <paramref name="borda"/> da parte de fora
    /// viram CONTORNO ESCURO, sem expandir o array.</summary>
    internal static Func<int, int, Color32> ComContorno(int w, int h, Func<float, float, bool> dentro,
        Func<int, int, Color32> cor, int borda, Color32 corBorda)
    {
        // The outline is drawn inward: silhouette pixels within a circular radius `borda` of an
        // outside pixel or of the texture edge take corBorda, so the sprite size and shape never
        // grow. Each inside pixel costs up to (2·borda+1)² calls to `dentro`, which is 81 for
        // borda 4. With borda 0 only the pixel itself is tested, so no outline is drawn.
        return (x, y) =>
        {
            if (!dentro(x, y)) return Vazio;
            // pixel da forma com vizinho de fora num raio <= borda (ou fora da textura)
            // vira contorno: a silhueta NUNCA encosta na borda da arte sem contorno
            for (int dy = -borda; dy <= borda; dy++)
                for (int dx = -borda; dx <= borda; dx++)
                {
                    // Keeps the neighbourhood round. Without it, corners of the square would
                    // thicken the outline on diagonals.
                    if (dx * dx + dy * dy > borda * borda) continue;
                    int nx = x + dx, ny = y + dy;
                    if (nx < 0 || ny < 0 || nx >= w || ny >= h || !dentro(nx, ny)) return corBorda;
                }
            return cor(x, y);
        };
    }



    // pretos e vazios reaproveitados por toda arte
    internal static readonly Color32 Preto = C(18, 16, 20);
    private static readonly Color32 Vazio = new(0, 0, 0, 0);

    // ---------- partes do porão ----------
    // Laje de tijolos com junta escura, manchas de musgo e de ferrugem.
    public static Sprite Piso()
    {
        // Lazy cache: each sprite is built on first use and then reused. A caller that destroys it
        // gets a rebuilt one only if Unity reports it as null.
        if (_piso != null) return _piso;
        _piso = Fazer(64, 64, 64f, (x, y) =>
        {
            float n = R(x / 9f, y / 9f, 3) * 0.6f + R(x / 3f, y / 3f, 4) * 0.4f;
            float v = 40 + n * 16;
            // junta de tijolo deslocada por fiada, fina e escura
            int jx = (x + (y >= 32 ? 16 : 0)) % 32, jy = y % 32;
            if (jx == 0 || jy == 0) v -= 16;          // junta: mais fina e mais escura que a pedra
            else if (jx == 1 || jy == 1) v += 5;
            // veio fino e contínuo gravado na pedra
            if (Math.Abs(R(x / 6f + 11f, y / 14f, 9) - 0.5f) < 0.018f) v -= 14;
            float manchaQ = R(x / 13f + 40f, y / 13f, 5);
            float manchaF = R(x / 17f, y / 17f + 70f, 6);
            float r = v, g = v, b = v + 2;
            if (manchaQ > 0.68f) { g += 10; r += 9; b += 6; } // praga de musgo
            if (manchaF > 0.72f) { r += 7; g -= 3; }            // ferrugem escurecida
            return C(g, r, b);
        }, repete: true);
        return _piso;
    }

    // Muro de pedra com juntas, furinhos, manchas de argamassa, friso escuro embaixo e aba escura no alto.
    public static Sprite Parede()
    {
        if (_parede != null) return _parede;
        // A bottom pivot stands the wall on its placement point.
        _parede = Fazer(64, 96, 64f, (x, y) =>
        {
            float n = R(x / 7f, y / 7f, 21);
            float v = 46 + n * 12;
            float r = v, g = v + 2, b = v + 8;
            // pedras grandes com juntas: parede de cave, não de calçada
            if (x % 32 == 0 || y == 30 || y == 62) { r -= 18; g -= 18; b -= 18; }
            // furinhos claros em alvéolos de pedra
            int ox = x % 32, oy = y % 32;
            // Two light holes of radius 2 at (4, 4) and (27, 4) in every 32 px cell.
            if (((ox - 4) * (ox - 4) + (oy - 4) * (oy - 4)) <= 4 || ((ox - 27) * (ox - 27) + (oy - 4) * (oy - 4)) <= 4) { r += 22; g += 22; b += 22; }
            // manchinha clara de argamassa rara
            if (R(x / 4f, y / 22f, 23) > 0.7f) { r += 26; g += 8; b -= 10; }
            // These assignments come last, so the top frieze and bottom lip override all the tints
            // above.
            if (y < 6) { r = 22; g = 20; b = 24; } // friso escuro, bem fininho
            if (y > 91) { r = 14; g = 13; b = 16; } // aba da parede
            return C(r, g, b);
        }, repete: true, pivoY: 0f);
        return _parede;
    }

    /// <summary>
    /// One object is shared by every caller, so tint through the renderer, not the sprite.
    /// </summary>
    public static Sprite Quadrado() // pixel branco: cor, UI, flash
    {
        if (_quadrado != null) return _quadrado;
        // 4x4 branco e opaco
        _quadrado = Fazer(4, 4, 4f, (x, y) =>
        {
            return C(255, 255, 255, 255);
        }, pivoX: 0.5f, pivoY: 0.5f);
        return _quadrado;
    }

    // Caixote de madeira escura com tábuas e X de reforço, pivô perto da base.
    public static Sprite Caixa()
    {
        if (_caixa != null) return _caixa;
        _caixa = Fazer(56, 56, 64f, ComContorno(56, 56, (x, y) =>
        {
            // A 2 px transparent margin on every side.
            if (x < 2 || y < 2 || x > 53 || y > 53) return false;
            // canto um pouquinho cortado pra soar artesanal
            if (x > 42 && y > 44 && (x - 42) > (56 - y - 2)) return false;
            return true;
        }, (x, y) =>
        {
            float n = R(x / 3f, y / 11f, 31);
            float r = 112 + n * 30, g = 76 + n * 20, b = 44 + n * 12;
            if (y % 13 == 0) { r -= 40; g -= 30; b -= 20; }        // tábua
            if (Math.Abs(x - y) < 3 || Math.Abs(x - (55 - y)) < 3) { r -= 30; g -= 24; b -= 16; } // X de reforço
            if (y < 8) { r -= 25; g -= 20; b -= 14; }              // escuro embaixo
            return C(r, g, b);
        }, borda: 2, corBorda: C(18, 16, 20)), pivoX: 0.5f, pivoY: 0.05f);
        return _caixa;
    }

    // Osso branco.
    public static Sprite Osso()
    {
        if (_osso != null) return _osso;
        _osso = Fazer(44, 18, 64f, ComContorno(44, 18, (x, y) =>
        {
            float cy = 9;
            bool haste = x > 8 && x < 36 && Math.Abs(y - cy) < 3.2f;
            // Each end is two circles of radius √20 ≈ 4.5 px, 3 px above and below the shaft's
            // centre line.
            bool bE = (x - 6) * (x - 6) + (y - cy - 3) * (y - cy - 3) < 20 || (x - 6) * (x - 6) + (y - cy + 3) * (y - cy + 3) < 20;
            bool bD = (x - 38) * (x - 38) + (y - cy - 3) * (y - cy - 3) < 20 || (x - 38) * (x - 38) + (y - cy + 3) * (y - cy + 3) < 20;
            return haste || bE || bD;
        }, (x, y) =>
        {
            float n = R(x / 4f, y / 4f, 41);
            return C(222 - n * 30, 212 - n * 30, 186 - n * 34);
        }, 2, C(18, 16, 20)), pivoX: 0.5f, pivoY: 0.5f);
        return _osso;
    }

    // ---------- o gigante ----------
    // Bicho roxo com três olhos amarelos de pupila em fenda vertical, boca com dentes,
    // mancha clara no peito e contorno escuro em toda silhueta.
    public static Sprite Gigante()
    {
        if (_gigante != null) return _gigante;
        // Ellipse centred at (128, 112), 114 px wide on each side and 92 px tall, with an edge
        // wobble of ±5% from noise and ±2.5% over seven lobes. The y > 6 cut flattens the base,
        // where the 0.03 pivot (about 6 px) sits.
        Func<float, float, bool> formaG = (x, y) =>
        {
            float dxG = (x - 128f) / 114f, dyG = (y - 112f) / 92f;
            // mais largo embaixo
            if (dyG < 0) dxG *= 1f + 0.25f * -dyG;
            float borda = 1f + (R(x / 9f, y / 9f, 201) - 0.5f) * 0.1f
                         + (float)Math.Sin(Math.Atan2(dyG, dxG) * 7) * 0.025f;
            return dxG * dxG + dyG * dyG < borda && y > 6;
        };
        Func<float, float, float, float, float> dist2 = (x, y, cx, cy) =>
            (x - cx) * (x - cx) + (y - cy) * (y - cy);
        _gigante = Fazer(256, 208, 100f, ComContorno(256, 208, formaG,
        (x, y) =>
        {
            float[] cx = { 128, 70, 188 }, cy = { 128, 142, 138 }, rr = { 34, 15, 17 };
            // Eyes come before the mouth and body because each branch returns. The three eyes and
            // their 4 px halos are far enough apart not to overlap.
            for (int o = 0; o < 3; o++)
            {
                float d2 = dist2(x, y, cx[o], cy[o]);
                float r0 = rr[o];
                if (d2 < r0 * r0)
                {
                    float t = (float)Math.Sqrt(d2) / r0;
                    // pupila em fenda vertical, escura
                    bool fenda = Math.Abs(x - cx[o]) < r0 * 0.13f && Math.Abs(y - cy[o]) < r0 * 0.85f;
                    if (fenda) return C(25, 8, 8);
                    if (t > 0.88f) return C(60, 20, 30); // borda do olho
                    float ag = R(x / 2.5f + o * 9, y / 2.5f, 211) > 0.86f ? 1f : 0f;
                    return C(255 - 20 * t, 205 - 90 * t - 60 * ag, 50 - 30 * t);
                }
                if (d2 < (r0 + 4) * (r0 + 4)) return C(48, 16, 40); // halo escuro
            }
            // boca larga na linha média
            float ddx = (x - 128f) / 70f, ddy = (y - 70f) / 16f;
            if (ddx * ddx + ddy * ddy < 1f)
            {
                // Triangle wave from 0 to 1 with a period of 2 / 0.32 = 6.25 px. Upper teeth start
                // above 70 + 9·dentes and lower teeth below 58 + 9·(1 − dentes), so the two rows
                // interlock.
                float dentes = Math.Abs((x * 0.32f) % 2f - 1f);
                if (y > 70 + 9 * dentes || y < 58 + 9 * (1 - dentes))
                    return C(236, 230, 210); // dente
                return C(30, 6, 22);         // garganta
            }
            // corpo: roxo escuro, mais claro pra cima
            float n = R(x / 6f, y / 6f, 203);
            // 0 at y ≤ 40 and 1 at y ≥ 200, so the body brightens as it goes up.
            float gp = Mathf.Clamp01((y - 40f) / 160f);
            float pr = 74 + gp * 58 + n * 22, pg = 26 + gp * 24 + n * 12, pb = 92 + gp * 62 + n * 24;
            // mancha clara
            float pdx = (x - 92f) / 50f, pdy = (y - 176f) / 18f;
            if (pdx * pdx + pdy * pdy < 1f) { pr += 46; pg += 36; pb += 52; }
            // veios escuros
            if (Math.Abs(R(x / 14f, y / 14f, 207) - 0.5f) < 0.025f) { pr -= 30; pg -= 14; pb -= 24; }
            // pintas verdes
            if (R(x / 7f + 30f, y / 7f, 209) > 0.83f && y > 36) { pr = 110 + n * 30; pg = 190 + n * 40; pb = 70; }
            if (y < 30) { pr -= 22; pg -= 10; pb -= 18; } // base mais escura
            return C(pr, pg, pb);
        }, 4, Preto), pivoX: 0.5f, pivoY: 0.03f);
        return _gigante;
    }

    // Gola do gigante: leque ondulado com três rebolos pendurados, lombada clara e
    // contorno roxo escuro.
    public static Sprite Gola()
    {
        if (_gola != null) return _gola;
        // Centre x, tip y and radius of each of the three lobes. They are shared with the
        // highlight loop below.
        float[] gx = { 13, 37, 58 }, gy = { 31, 40, 27 }, gr = { 4.6f, 5.6f, 4.2f };
        Func<float, float, bool> forma = (x, y) =>
        {
            float lqX = (x - 36f) / 34.5f, lqY = (y - 14f) / (12.5f + 1.2f * (float)Math.Sin(x * 0.33f + 1f));
            bool leque = lqX * lqX + lqY * lqY < 1f;
            bool rebolo = false;
            for (int i = 0; i < 3; i++)
            {
                float ytopo = gy[i] - gr[i] * 1.1f, dx = x - gx[i]; bool faixa;
                if (y < 14 || y > ytopo) faixa = false;
                else { float t = (y - 14) / Math.Max(1f, ytopo - 14); faixa = Math.Abs(dx) < gr[i] * (1f - 0.35f * t); }
                if (faixa || (dx * dx + (y - ytopo) * (y - ytopo) < gr[i] * gr[i] * 1.25f)) rebolo = true;
            }
            return leque || rebolo;
        };
        _gola = Fazer(72, 44, 64f, ComContorno(72, 44, forma, (x, y) =>
        {
            float n = R(x / 5f, y / 5f, 231);
            float pr = 132 + n * 22, pg = 52 + n * 14, pb = 156 + n * 22;
            float lx = (x - 30f) / 26f, ly = (y - 19f) / 4.5f;
            if (lx * lx + ly * ly < 1f) { pr += 45; pg += 38; pb += 45; } // lombada central
            if (y < 8) { pr -= 30; pg -= 14; pb -= 30; }
            if ((x - 20) * (x - 20) + (y - 20) * (y - 20) < 6) return C(245, 225, 250); // pupilo
            for (int o = 0; o < 3; o++) // ponto claro em cada rebolo
            {
                float rdx = x - (gx[o] - gr[o] * 0.35f), rdy = y - (gy[o] - gr[o] * 0.8f);
                if (rdx * rdx + rdy * rdy < 2.2f) return C(240, 220, 248, 255);
            }
            // Alpha 245 leaves the collar slightly see-through.
            return C(Math.Min(255, pr), Math.Min(255, pg), Math.Min(255, pb), 245);
        }, 2, C(52, 14, 62)), pivoX: 0.5f, pivoY: 0.3181818f);
        return _gola;
    }

    // ---------- a boca do gigante ----------
    // Boca entre dois arcos que se encontram nos cantos: fundo de garganta e camada de dentes.
    private const int BocaW = 140, BocaH = 90;

    /// <summary>
    /// Upper and lower halves of an ellipse centred at (70, 45), 68 px wide on each side and 43 px
    /// tall. Past |t| &gt; 1 (x = 0 gives t ≈ -1.03) Max keeps the square root off negatives, and
    /// both curves collapse to 45, so the mouth closes at the ends.
    /// </summary>
    private static float BocaTopo(float x) { float t = (x - 70f) / 68f; return 45f + 43f * (float)Math.Sqrt(Math.Max(0f, 1f - t * t)); }
    private static float BocaBase(float x) { float t = (x - 70f) / 68f; return 45f - 43f * (float)Math.Sqrt(Math.Max(0f, 1f - t * t)); }

    public static Sprite BocaFundo()
    {
        if (_bocaFundo != null) return _bocaFundo;
        // Garganta em vinho com clarão âmbar embaixo, recuada 2 px dos arcos.
        Func<float, float, bool> dentroBoca = (x, y) => y < BocaTopo(x) - 2 && y > BocaBase(x) + 2;
        _bocaFundo = Fazer(BocaW, BocaH, 100f, ComContorno(BocaW, BocaH, dentroBoca, (x, y) =>
        {
            float tx = (x - 70f) / 68f, ty = (y - 45f) / 43f;
            float d = (float)Math.Sqrt(tx * tx + ty * ty); // 0 = centro da garganta
            float ex = (x - 74f) / 34f, ey = (y - 18f) / 14f;
            if (ex * ex + ey * ey < 1f) // clarão âmbar
            {
                float n = R(x / 4f, y / 4f, 251);
                float corda = (Math.Abs(x - 74) < 1.5f) ? 30 : 0;
                return C(170 + n * 30 - corda, 46 + n * 10 - corda * .5f, 78 + n * 14 - corda * .5f);
            }
            return C(14 + 60 * d, 3 + 8 * d, 8 + 18 * d); // escuro no centro, mais claro na borda
        }, 3, C(40, 8, 26)), pivoY: .5f);
        return _bocaFundo;
    }

    public static Sprite BocaDentes()
    {
        if (_bocaDentes != null) return _bocaDentes;
        _bocaDentes = Fazer(BocaW, BocaH, 100f, (x, y) =>
        {
            float top = BocaTopo(x), bot = BocaBase(x);
            if (top - bot < 3) return Vazio;
            // The rim band runs from top − 4 to top + 1. It is tested before the black line at top
            // + 2..3, so the two never overlap.
            if ((y <= top + 1 && y > top - 4) || (y >= bot - 1 && y < bot + 4))
                return C(70, 22, 64);            // a borda do arco: vinho pesado
            if ((y > top + 1 && y <= top + 3) || (y < bot - 1 && y >= bot - 3))
                return C(18, 16, 20);            // fio preto
            // dentes pontudos, um a cada 11 px, em cima e embaixo
            float ph = ((x - 2) % 11 + 11) % 11;
            // Triangular tooth profile, 0 at the gaps and highest mid-tooth. The phase is always
            // whole, so the peak is 1 − 0.5/5.5 ≈ 0.91, giving teeth about 11.8 px tall on top and
            // 85% of that below.
            float envP = 1f - Math.Abs(ph - 5.5f) / 5.5f;
            float alt = 13 * envP;
            bool sobeP = y <= top - 4 && y > top - 4 - alt;
            bool descP = y >= bot + 4 && y < bot + 4 + alt * .85f;
            if (sobeP || descP)
            {
                float distP = sobeP ? y - (top - 4 - alt) : bot + 4 + alt * .85f - y;
                // The tip pixel and the thin flanks of each tooth go dark.
                if (distP < 1.2f || envP < .12f) return C(40, 30, 30); // ponta escura
                // Max(1, alt) avoids a divide by zero at the gaps, where alt is 0.
                float t = sobeP ? (top - 4 - y) / Math.Max(1f, alt) : (y - bot - 4) / Math.Max(1f, alt);
                return C(240 - 40 * t, 234 - 44 * t, 214 - 50 * t);
            }
            return Vazio;
        });
        return _bocaDentes;
    }

    /// <summary>Lâmina em faixas horizontais: metal escuro, faixa clara com vinco, três
    /// faixas coloridas, linhas onduladas, faixa dourada, grade e ponta clara.</summary>
    public static Sprite Corte()
    {
        if (_corte != null) return _corte;
        // Bands are chosen by ascending y thresholds and each branch returns, so a band's range
        // ends where the next test begins. The 2 px dark separators are at 34–35, 48–49, 96–97,
        // 112–113 and 126–127.
        _corte = Fazer(128, 134, 32f, (x, y) =>
        {
            float n = R(x / 6f, y / 6f, 261);
            float nt = R(x / 2.5f, y / 2.5f, 263);
            if (y < 34)
            {
                // metal escuro com veio
                float r = 64 + n * 26, g = 58 + n * 22, b = 54 + n * 18;
                if (y < 6) { r -= 26; g -= 24; b -= 22; }
                if (Math.Abs(R(x / 9f, y / 3f, 265) - 0.5f) < 0.025f) { r -= 28; g -= 26; b -= 24; }
                return C(r, g, b);
            }
            if (y < 36) return C(20, 20, 24);                 // fita escura
            if (y < 48)
            {
                // faixa clara, mais clara em cima
                float r = 88 + n * 14, g = 94 + n * 14, b = 104 + n * 16;
                if (y > 44) { r += 24; g += 24; b += 26; }
                int t = x % 16;
                if (t >= 6 && t <= 9 && (y >= 40 && y <= 43)) return C(150, 154, 162); // vinco
                return C(r, g, b);
            }
            if (y < 50) return C(20, 20, 24);
            if (y < 96)
            {
                // três faixas coloridas
                float[] faixaY = { 58f, 73f, 87f };
                float[] faixaM = { 6.5f, 5f, 4f };
                var cor = new byte[,]{ { 140, 146, 152 }, { 156, 92, 50 }, { 72, 124, 84 } };
                // Bands at 58, 73 and 87 with half-widths 6.5, 5 and 4, covering 51.5–64.5, 68–78
                // and 83–91. They are tested before the wavy lines, so they cover those lines
                // where the two cross (66 ± 2.2, for example).
                for (int f = 0; f < 3; f++)
                {
                    float dy = Math.Abs(y - faixaY[f]);
                    if (dy <= faixaM[f])
                    {
                        float m = 1 - dy / faixaM[f];
                        if (dy > faixaM[f] - 1) return C(18, 18, 22); // contorno da faixa
                        // mix can reach about 1.55 with the highlight. C clamps the result.
                        float mix = 0.6f + 0.6f * m;
                        if (y > faixaY[f] + faixaM[f] * 0.3f && y < faixaY[f] + faixaM[f] * .6f) mix += .35f; // highlight
                        if (f == 1 && nt > 0.75f) return C(110 * mix, 56 * mix, 30 * mix); // notching
                        if (x % 42 < 3) mix *= .7f;
                        return C(cor[f, 0] * mix, cor[f, 1] * mix, cor[f, 2] * mix);
                    }
                }
                // três linhas onduladas
                var faixaX = new float[] { 66f, 80f, 92f };
                var corD = new byte[,]{ { 24, 24, 26 }, { 170, 40, 40 }, { 200, 170, 40 } };
                for (int d = 0; d < 3; d++)
                {
                    float fx = faixaX[d];
                    float t = fx + 2.2f * (float)Math.Sin(x * 0.11f + d * 2);
                    if (Math.Abs(y - t) < 1.1f) return C(corD[d, 0], corD[d, 1], corD[d, 2]);
                }
                return C(26 + n * 10, 28 + n * 10, 34 + n * 12);
            }
            if (y < 98) return C(20, 20, 24);
            if (y < 112) return C(186 + n * 30, 156 + n * 24, 58 + n * 20);      // faixa dourada
            if (y < 114) return C(20, 20, 24);
            if (y < 126)
            {
                // The +200 keeps x − y non-negative for every y in this band, so % never sees a
                // negative value.
                if (((x + y) % 10 < 2) || ((x - y + 200) % 10 < 2))
                    return C(96, 100, 110);                               // grade em losango
                return C(46 + n * 10, 48 + n * 10, 56 + n * 10);
            }
            if (y < 128) return C(20, 20, 24);
            if (y <= 131) return C(112 + n * 12, 118 + n * 12, 128 + n * 12);
            return C(170, 176, 186);
        }, repete: true, pivoX: .5f, pivoY: .5f);
        return _corte;
    }

    // Alça: barra xadrez amarela e escura com haste cinza no meio.
    public static Sprite Alca()
    {
        if (_alca != null) return _alca;
        _alca = Fazer(40, 22, 64f, ComContorno(40, 22, (x, y) =>
            (y >= 11 && y <= 18 && x >= 4 && x <= 35) || (x >= 17 && x <= 22 && y >= 2 && y <= 12),
        (x, y) =>
        {
            // The stem overlaps the bar at rows 11–12. It is tested first, so it stays grey there.
            if (y <= 12 && x >= 17 && x <= 22) return C(70, 72, 80); // haste
            // Integer division gives 4 px diagonal stripes.
            bool claro = (x + y) / 4 % 2 == 0;
            float luz = y > 15 ? 1.15f : 1f;
            if (!claro) return C(34, 32, 36);
            return C(230 * luz, 190 * luz, 40);
        }, 2, Preto), pivoX: .5f, pivoY: 0.65909094f);
        return _alca;
    }

    // Feixe de giroflex: cone branco que abre e some ao se afastar da origem.
    public static Sprite FeixeGiroflex()
    {
        if (_feixeGiro != null) return _feixeGiro;
        _feixeGiro = Fazer(128, 56, 32f, (x, y) =>
        {
            float t = x / 128f;
            // The half-width grows from 2 px at the source to about 28 px at the far end, which
            // fills the 56 px height.
            float larg = 2 + t * 26;
            float d = Math.Abs(y - 28f) / larg;
            if (d >= 1) return Vazio;
            // Alpha falls off across the beam and with the square of the distance. For example, at
            // the centre line halfway out it is 255·0.25 ≈ 64.
            float a = (1 - d * d) * (1 - t) * (1 - t) * 255;
            return C(255, 255, 255, a);
        }, pivoX: 0f, pivoY: .5f);
        return _feixeGiro;
    }

    // Sirene: lâmpada vermelha redonda com aro cinza e brilho.
    public static Sprite Sirene()
    {
        if (_sirene != null) return _sirene;
        _sirene = Fazer(28, 28, 56f, ComContorno(28, 28, (x, y) =>
        {
            float dx = x - 14f, dy = y - 14f;
            // 156.25 is 12.5², so the radius is 12.5 px.
            return dx * dx + dy * dy < 156.25f;
        }, (x, y) =>
        {
            float dx = x - 14f, dy = y - 14f;
            float d = (float)Math.Sqrt(dx * dx + dy * dy);
            if (d > 10) return C(48, 50, 58); // aro
            float bx = x - 10.5f, by = y - 17.5f;
            if (bx * bx + by * by < 7) return C(255, 210, 200); // brilho
            return C(230 - 6 * d, 30 + 2 * d, 30);
        }, 2, Preto), pivoX: .5f, pivoY: .5f);
        return _sirene;
    }

    /// <summary>Rachadura na pedra: fendas escuras com borda clara.</summary>
    public static Sprite Rachadura()
    {
        if (_rachadura != null) return _rachadura;
        // rachadura irregular saindo do centro: segmentos com desvio, bifurcações e
        // afinamento.
        var seg = new List<(float x0, float y0, float x1, float y1, float w)>();
        // Fixed seed, so the crack is the same every time the sprite is built.
        var rnd = new System.Random(77);
        // Seven arms spread evenly around the centre (48, 48), each with a random twist of up to
        // 0.5 rad. Each arm has 4–6 segments of 5–11 px, so an arm can reach the texture edge and
        // be cut there.
        for (int braco = 0; braco < 7; braco++)
        {
            double ang = braco * Math.PI * 2 / 7.0 + rnd.NextDouble() * .5;
            float x = 48, y = 48, wdt = 2.6f;
            int comp = 4 + rnd.Next(3);
            for (int i = 0; i < comp; i++)
            {
                ang += (rnd.NextDouble() - .5) * .9;
                float len = 5 + (float)rnd.NextDouble() * 6;
                float xn = x + (float)Math.Cos(ang) * len, yn = y + (float)Math.Sin(ang) * len;
                seg.Add((x, y, xn, yn, wdt));
                if (rnd.NextDouble() < .4) // bifurcação
                {
                    double ang2 = ang + (rnd.NextDouble() < .5 ? .9 : -.9);
                    seg.Add((xn, yn, xn + (float)Math.Cos(ang2) * 5, yn + (float)Math.Sin(ang2) * 5, wdt * .6f));
                }
                // Width shrinks by 20% per segment, with a floor of 0.8 px: 2.6, 2.08, 1.66, and
                // so on.
                x = xn; y = yn; wdt = Math.Max(.8f, wdt * .8f);
            }
        }
        _rachadura = Fazer(96, 96, 64f, (px, py) =>
        {
            float dmin = float.MaxValue;
            foreach (var s in seg)
            {
                float vx = s.x1 - s.x0, vy = s.y1 - s.y0, l2 = vx * vx + vy * vy;
                // Distance from the pixel to the nearest point of the segment, with t clamped to
                // the ends. The l2 > 0 guard handles zero-length segments.
                float t = l2 > 0 ? Math.Max(0, Math.Min(1, ((px - s.x0) * vx + (py - s.y0) * vy) / l2)) : 0;
                float dx = px - (s.x0 + vx * t), dy = py - (s.y0 + vy * t);
                // Negative inside the stroke. The 1.2 px band just outside becomes the light rim.
                float d = (float)Math.Sqrt(dx * dx + dy * dy) - s.w * .5f;
                if (d < dmin) dmin = d;
            }
            if (dmin < 0) return C(22, 20, 24, 240); // vinco na pedra (escuro)
            if (dmin < 1.2f) return C(150, 150, 158, 150); // borda clara
            return Vazio;
        });
        return _rachadura;
    }

    /// <summary>Encaixe roxo levemente ondulado, com anel rebaixado, brilho e pintas verdes.</summary>
    public static Sprite Encaixe()
    {
        if (_encaixe != null) return _encaixe;
        Func<float, float, bool> forma = (x, y) =>
        {
            float dxE = (x - 20f) / 18.5f, dyE = (y - 20f) / 17f; int sE = 5;
            float borda = 1f + 0.06f * (float)Math.Sin(Math.Atan2(dyE, dxE) * sE);
            return dxE * dxE + dyE * dyE < borda;
        };
        _encaixe = Fazer(40, 40, 64f, ComContorno(40, 40, forma, (x, y) =>
        {
            float n = R(x / 5f, y / 5f, 241);
            float pr = 92 + n * 22, pg = 34 + n * 12, pb = 118 + n * 24;
            float fx = x - 20f, ff = y - 27f;
            // Weighting the vertical offset by 1.8 flattens the ring into an oval centred at (20,
            // 27), drawn only above row 22.
            float rf = (float)Math.Sqrt(fx * fx + ff * ff * 1.8f);
            if (rf > 6.5f && rf < 9.5f && y > 22) { pr -= 34; pg -= 14; pb -= 34; }
            if (rf <= 6.5f && y > 22) { pr -= 12; pg -= 4; pb -= 10; } // rebaixamento
            // brilho
            float lx = (x - 14f) / 7f, ly = (y - 14f) / 4f;
            if (lx * lx + ly * ly < 1f) { pr += 40; pg += 30; pb += 44; }
            // Comes last, so the green spots override the ring and the highlight.
            if (R(x / 3f + 9f, y / 3f, 243) > 0.86f) { pr = 110 + n * 30; pg = 190 + n * 40; pb = 70; }
            return C(pr, pg, pb);
        }, 2, C(40, 12, 50)), pivoX: .5f, pivoY: .5f);
        return _encaixe;
    }

    /// <summary>Cratera: centro escuro + terra revolta na borda + brilho verde fraco.</summary>
    public static Sprite Cratera()
    {
        if (_cratera != null) return _cratera;
        Func<float, float, bool> formaC = (x, y) =>
        {
            float dxC = (x - 80f) / 76f, dyC = (y - 42f) / 38f;
            // The oval is centred at (80, 42), 76 px wide and 38 px tall on each side, with a ±11%
            // noise edge.
            float borda = 1f + (R(x / 7f, y / 7f, 91) - 0.5f) * 0.22f;
            return dxC * dxC + dyC * dyC < borda;
        };
        _cratera = Fazer(160, 84, 64f, ComContorno(160, 84, formaC, (x, y) =>
        {
            float dxC = (x - 80f) / 76f, dyC = (y - 42f) / 38f;
            float d = (float)Math.Sqrt(dxC * dxC + dyC * dyC);
            float n = R(x / 4f, y / 4f, 93);
            // Past 78% of the radius is the rim. Inside it, fundoC runs from 1 at the centre to 0
            // at the rim, so the centre is darkest.
            if (d > 0.78f) // borda/terra revolta: torrão escuro
            {
                float escuro = R(x / 3f + 5f, y / 3f, 95) > 0.8f ? 0.55f : 1f;
                return C((96 + n * 30) * escuro, (98 + n * 28) * escuro, (104 + n * 30) * escuro);
            }
            float fundoC = 1f - d / 0.78f;
            float brilho = R(x / 6f, y / 6f, 97) > 0.82f ? 1f : 0f; // brilho verde fraco
            return C(26 + 24 * (1 - fundoC) + brilho * 60, 10 + 8 * (1 - fundoC) + brilho * 90, 32 + 30 * (1 - fundoC) + brilho * 40);
        }, 3, Preto), pivoX: .5f, pivoY: .5f);
        return _cratera;
    }

    // Contorno branco do osso, pra destacar ele do fundo.
    public static Sprite OssoContorno()
    {
        if (_ossoContorno != null) return _ossoContorno;
        // Same shape as in Osso. Both must change together, or the white halo stops matching the
        // bone.
        Func<float, float, bool> osso = (x, y) =>
        {
            float cy = 9;
            bool haste = x > 8 && x < 36 && Math.Abs(y - cy) < 3.2f;
            bool bE = (x - 6) * (x - 6) + (y - cy - 3) * (y - cy - 3) < 20 || (x - 6) * (x - 6) + (y - cy + 3) * (y - cy + 3) < 20;
            bool bD = (x - 38) * (x - 38) + (y - cy - 3) * (y - cy - 3) < 20 || (x - 38) * (x - 38) + (y - cy + 3) * (y - cy + 3) < 20;
            return haste || bE || bD;
        };
        // 8 px larger than Osso in each direction, with the bone moved 4 px in. At the same ppu
        // and a centre pivot, texture (26, 13) here lands on Osso's (22, 9), so placing both at
        // one point frames the bone evenly.
        _ossoContorno = Fazer(52, 26, 64f, (x, y) =>
        {
            // Fills every pixel within a radius of 4 px of the bone, including the bone itself, so
            // this sprite has to sit behind Osso.
            for (int dy = -4; dy <= 4; dy++)
                for (int dx = -4; dx <= 4; dx++)
                    if (dx * dx + dy * dy <= 16 && osso(x - 4 + dx, y - 4 + dy))
                        return C(255, 255, 255);
            return Vazio;
        });
        return _ossoContorno;
    }

    // Crânio de osso amarelinho.
    public static Sprite Cranio()
    {
        if (_cranio != null) return _cranio;
        _cranio = Fazer(36, 34, 64f, ComContorno(36, 34, (x, y) =>
        {
            float dx = (x - 18) / 16f, dy = (y - 19) / 14f;
            bool crane = dx * dx + dy * dy < 1f;
            // The jaw is a block 9 px wide on each side, rows 3–11, under the skull oval.
            bool queixo = Math.Abs(x - 18) < 9 && y > 2 && y < 12;
            return crane || queixo;
        }, (x, y) =>
        {
            float n = R(x / 4f, y / 4f, 43);
            float olE = (x - 12) * (x - 12) + (y - 18) * (y - 18), olD = (x - 24) * (x - 24) + (y - 18) * (y - 18);
            if (olE < 16 || olD < 16) return C(30, 26, 30); // órbita
            if (y > 4 && y < 9 && x % 4 == 0 && Math.Abs(x - 18) < 8) return C(60, 54, 50); // dentes
            return C(226 - n * 28, 216 - n * 28, 190 - n * 30);
        }, 2, Preto), pivoX: .5f, pivoY: .5f);
        return _cranio;
    }

    // Teia de aranha de canto (alpha branca): raios saindo do canto + arcos,
    // mais fraca longe do canto.
    public static Sprite Teia()
    {
        if (_teia != null) return _teia;
        _teia = Fazer(96, 96, 64f, (x, y) =>
        {
            // The corner is the origin (0, 0), and the pivot matches it so the web can be placed
            // straight into a corner.
            float rDx = x, rDy = y;
            float r = (float)Math.Sqrt(rDx * rDx + rDy * rDy);
            float ang = (float)Math.Atan2(rDy, rDx);
            if (r > 94) return Vazio;
            // Divides the quarter turn into 7 steps, giving rays every π/14. The fractional
            // distance to the nearest ray is scaled by r, so the angular width of the rays narrows
            // with distance.
            float rayDx = Math.Abs(ang / (float)(Math.PI / 2) * 7 - (float)Math.Round(ang / (float)(Math.PI / 2) * 7)) * r;
            float rayDy = ang / (float)(Math.PI / 2) * 7;
            // arcos ondulados entre os raios, a cada 13 px
            float spiDx = (float)Math.Sin((rayDy - (float)Math.Floor(rayDy)) * (float)Math.PI) * 4f;
            float spiDy = Math.Abs(((r + spiDx) % 13) - 6.5f);
            float a = 0f;
            if (rayDx < 0.9f) a = 170; else if (spiDy > 5.8f && r > 6) a = 120;
            // Halves the alpha at r = 96.
            a *= (1f - r / 96f * .5f); // alpha cai com o raio
            if (a <= 0) return Vazio;
            return C(230, 232, 236, a);
        }, pivoX: 0f, pivoY: 0f);
        return _teia;
    }

    // Teia no corpo: elipse com 7 fios retos em ângulos pseudoaleatórios e anéis concêntricos.
    public static Sprite TeiaDoCorpo()
    {
        if (_teiaCorpo != null) return _teiaCorpo;
        _teiaCorpo = Fazer(96, 72, 64f, (x, y) =>
        {
            float xDx = (x - 48) / 48f, xDy = (y - 36) / 36f;
            float r2 = xDx * xDx + xDy * xDy;
            if (r2 > 1) return Vazio;
            float anel = 0;
            for (int p = 0; p < 7; p++)
            {
                // H is deterministic, so the seven threads always land at the same angles in [0,
                // π), offset up to ±20 px from the centre.
                float ang = H(p, 1, 77) * (float)Math.PI;
                float cosA = (float)Math.Cos(ang), sinA = (float)Math.Sin(ang);
                float perRet = (H(p, 2, 77) - 0.5f) * 40;
                if (Math.Abs((x - 48) * sinA - (y - 36) * cosA - perRet) < 0.8f) anel = Math.Max(anel, 1f);
            }
            // Rings fall near every multiple of 7 of 30·(normalized radius), at a width of about
            // 0.3 of that unit.
            if (Math.Abs((float)Math.Sqrt(r2) * 30 % 7 - 3.5f) > 3.2f) anel = Math.Max(anel, 0.6f);
            if (anel <= 0) return Vazio;
            return C(236, 238, 240, 150 * anel * (1f - r2 * 0.6f)); // mais fraca na borda
        });
        return _teiaCorpo;
    }

    // Ovo verde, mais claro no centro, com brilho.
    public static Sprite Ovo()
    {
        if (_ovo != null) return _ovo;
        _ovo = Fazer(30, 38, 64f, ComContorno(30, 38, (x, y) =>
        {
            // The shape is centred 2 px below the shading centre. Above the middle (dy > 0) it
            // narrows by up to 25%.
            float dx = (x - 15) / 13f, dy = (y - 19 + 2) / 17f;
            if (dy > 0) dx *= 1 + dy * 0.25f;
            return dx * dx + dy * dy < 1f;
        }, (x, y) =>
        {
            float dx = (x - 15) / 15f, dy = (y - 19) / 19f;
            float fundo = 1 - Mathf.Clamp01((float)Math.Sqrt(dx * dx + dy * dy));
            float sombra = R(x / 3f, y / 3f, 51) > 0.7f ? -30 : 0;
            if (x > 16.5f && y > 20.9f && y < 28.5f && x < 21) return C(220, 255, 200);
            return C(90 + fundo * 60 + sombra, 150 + fundo * 80 + sombra, 70 + fundo * 40 + sombra);
        }, 2, Preto), pivoX: .5f, pivoY: .1f);
        return _ovo;
    }

    public static Sprite Brilho() // círculo suave (gradiente radial)
    {
        if (_brilho != null) return _brilho;
        _brilho = Fazer(64, 64, 64f, (x, y) =>
        {
            float dx = (x - 32f) / 32f, dy = (y - 32f) / 32f;
            float k = Mathf.Clamp01(1f - (float)Math.Sqrt(dx * dx + dy * dy));
            return C(255, 255, 255, k * k * 255);
        }, pivoX: .5f, pivoY: .5f);
        return _brilho;
    }

    // Luz do buraco: oval difusa azulada com faixas verticais mais fracas a cada 9 px.
    public static Sprite LuzDoBuraco()
    {
        if (_luz != null) return _luz;
        _luz = Fazer(128, 72, 64f, (x, y) =>
        {
            float dx = (x - 64f) / 64f, dy = (y - 36f) / 36f;
            float k = Mathf.Clamp01(1f - (float)Math.Sqrt(dx * dx + dy * dy));
            // Alternating 9 px stripes at 75% alpha, only where k > 0.25, so the faint rim stays
            // smooth.
            float para = (x / 9) % 2 == 0 && k > 0.25f ? 0.75f : 1f;
            return C(200, 230, 255, k * k * 150 * para);
        });
        return _luz;
    }

    // Feixe de luz: coluna afunilada subindo do buraco, mais larga e forte em cima.
    public static Sprite Feixe()
    {
        if (_feixe != null) return _feixe;
        _feixe = Fazer(48, 128, 64f, (x, y) =>
        {
            // The half-width goes from 35% of the sprite at the bottom to 100% at the top. The
            // pivot is at the bottom edge, so the beam rises from the placement point.
            float t = y / 128f, meio = 0.35f + 0.65f * t;
            float borda = Math.Abs(x - 24f) / 24f;
            if (borda > meio) return Vazio;
            float k = 1 - borda / meio;
            float gra = R(x / 3f, y / 5f, 61) > 0.8f ? 1.4f : 1f; // leve brilho granulado
            // Alpha peaks at 60, or 84 on a grain pixel.
            return C(210, 235, 255, 60 * t * k * gra);
        }, pivoX: .5f, pivoY: 0);
        return _feixe;
    }

    public static Sprite Poeira()
    {
        if (_poeira != null) return _poeira;
        _poeira = Fazer(10, 10, 64f, (x, y) =>
        {
            float dx = (x - 5f) / 5f, dy = (y - 5f) / 5f;
            float k = Mathf.Clamp01(1f - (float)Math.Sqrt(dx * dx + dy * dy));
            return C(230, 225, 210, k * 160);
        });
        return _poeira;
    }

    // ---------- o parasita ----------
    // Corpo roxo maciço com olho amarelo de pupila em fenda, boca com dentes embaixo
    // e quatro tentáculos ondulados saindo pra baixo. Contorno escuro em toda silhueta.
    public static Sprite Parasita()
    {
        if (_parasita != null) return _parasita;
        Func<float, float, bool> forma = (x, y) =>
        {
            float cxP = 48, cyP = 50;
            // corpo: elipse sólida
            float dx = (x - cxP) / 34f, dy = (y - cyP) / 30f;
            float borda = 1f + (R(x / 6f, y / 6f, 71) - 0.5f) * 0.12f;
            if (dx * dx + dy * dy < borda) return true;
            // tentáculos ondulados, mais grossos perto do corpo
            for (int f = 0; f < 4; f++)
            {
                // Four tentacles start at x = 21, 39, 57 and 75. Their sway amplitude is 5 − 0.08y
                // and their width 2.5 + 0.13y, so they get thicker and steadier toward the body
                // above. The 0.02 pivot (about 1.8 px) sits at their lower tips.
                float feixeX = cxP - 27 + f * 18 + (float)Math.Sin(y * 0.28f + f * 1.7f) * (5 - y * 0.08f);
                float largura = 2.5f + y * 0.13f;
                if (y < 34 && y > 2 && Math.Abs(x - feixeX) < largura) return true;
            }
            return false;
        };
        _parasita = Fazer(96, 88, 64f, ComContorno(96, 88, forma, (x, y) =>
        {
            float cxV = 48;
            // olho
            float biX = x - cxV - 6, biY = y - 58;
            // Ellipse centred at (54, 58), about 12.6 px wide and 10.5 px tall on each side.
            float big = biX * biX / 160f + biY * biY / 110f;
            if (big < 1f)
            {
                if (Math.Abs(biX) < 2.2f && Math.Abs(biY) < 9) return C(20, 10, 10);
                if (big > 0.82f) return C(40, 20, 20);
                return C(255, 214 - Math.Abs(biY) * 4, 60);
            }
            // boca
            if (y > 34 && y < 41 && Math.Abs(x - cxV) < 16)
            {
                if (y > 37 && x % 5 < 2) return C(235, 230, 215); // dentes
                return C(30, 10, 25); // buraco entre os dentes
            }
            float ruido = R(x / 5f, y / 5f, 73);
            float fundoV = Mathf.Clamp01((y - 40) / 40f);
            float pr = 70 + fundoV * 40 + ruido * 18, pg = 28 + fundoV * 20 + ruido * 10, pb = 82 + fundoV * 46 + ruido * 18;
            // pintas claras
            if (R(x / 4f + 9f, y / 4f, 75) > 0.78f && y > 40) { pr += 40; pg += 50; pb += 10; }
            if (y < 34) { pr -= 18; pg -= 8; pb -= 14; } // parte de baixo escurecida
            return C(pr, pg, pb);
        }, 3, Preto), pivoX: .5f, pivoY: 0.02f);
        return _parasita;
    }

    // Seta de gosma verde: ponta em cone, caule ondulado e quatro goteiras.
    public static Sprite SetaGosma()
    {
        if (_seta != null) return _seta;
        _seta = Fazer(70, 110, 64f, (x, y) =>
        {
            float cx = 35;
            // The cone half-width is 0.75·(104 − y), which is 33 px at its base, and the tip is at
            // the top.
            bool cone = y > 60 && y < 104 && Math.Abs(x - cx) < (104 - y) * 0.75f;
            bool caule = y > 22 && y <= 62 && Math.Abs(x - cx + (float)Math.Sin(y * 0.15f) * 2) < 8;
            // goteiras finas com gota na ponta
            bool goteira = false;
            foreach (int t in new[] { 18, 30, 41, 52 })
            {
                // The drops end at 4 + (t·7 % 17), with * binding first: 11, 10, 19 and 11 for the
                // four drips. Drips at 30 and 41 stop under the stem (y 22), and the others reach
                // the cone base (y 62).
                float topo = t == 30 || t == 41 ? 22 : 62, fundo = 4 + t * 7 % 17;
                if (Math.Abs(x - t) < 2.2f && y < topo && y > fundo) goteira = true;
                if ((x - t) * (x - t) + (y - fundo) * (y - fundo) < 10) goteira = true;
            }
            if (!cone && !caule && !goteira) return Vazio;
            float n = R(x / 4f, y / 4f, 81);
            bool borda = false; // silhueta escura em volta
            // A square 2 px check against the cone and stem only. A drip pixel keeps its fill
            // because `goteira` refers to the pixel itself.
            for (int dy = -2; dy <= 2 && !borda; dy++) for (int dx = -2; dx <= 2 && !borda; dx++)
            {
                int px = x + dx, py = y + dy;
                bool c2 = py > 60 && py < 104 && Math.Abs(px - cx) < (104 - py) * 0.75f;
                bool ct = py > 22 && py <= 62 && Math.Abs(px - cx + (float)Math.Sin(py * 0.15f) * 2) < 8;
                if (!c2 && !ct && !goteira) borda = true;
            }
            if (borda && !goteira) return C(30, 70, 20, 230);
            return C(110 + n * 40, 230 + n * 20, 70 + n * 30, 235);
        }, pivoY: .5f);
        return _seta;
    }

    // Perna com pata arredondada embaixo: metade branca, metade cinza, pivô no topo.
    public static Sprite Perna()
    {
        if (_perna != null) return _perna;
        _perna = Fazer(22, 46, 64f, ComContorno(22, 46, (x, y) =>
        {
            if (x < 2 || x > 19 || y < 2 || y > 45) return false;
            // ponta arredondada pra virar pata
            if (y < 10) { float dpe = (x - 11) / 9f, dpe2 = (y - 10) / 8f; return dpe * dpe + dpe2 * dpe2 < 1f; }
            return true;
        }, (x, y) =>
        {
            return x > 13.64f ? C(170, 170, 175) : C(255, 255, 255);
        }, 2, Preto), pivoX: .5f, pivoY: 1f);
        return _perna;
    }

    // Base da alavanca: placa de cantos arredondados com fenda escura e parafusos nos cantos.
    public static Sprite AlavancaBase()
    {
        if (_alavBase != null) return _alavBase;
        _alavBase = Fazer(26, 40, 80f, ComContorno(26, 40, (x, y) =>
        {
            // cx and cy measure how far the pixel lies outside the box 5..20 × 5..34. A limit of
            // 16 rounds the corners with radius 4.
            float cx = Math.Max(0, Math.Max(5 - x, x - 20));
            float cy = Math.Max(0, Math.Max(5 - y, y - 34));
            return x >= 1 && y >= 1 && x <= 24 && y <= 38 && cx*cx + cy*cy <= 16;
        }, (x, y) =>
        {
            // fenda escura do cabo
            if (Math.Abs(x - 12.5f) <= 2f && y >= 7 && y <= 32) return C(22, 22, 26);
            // parafusos nos quatro cantos
            float hx = x < 13 ? 5 : 20, hy = y < 20 ? 5 : 34;
            if ((x - hx) * (x - hx) + (y - hy) * (y - hy) <= 2.3f) return C(190, 194, 205);
            // placa mais clara em cima e mais escura embaixo
            float m = y > 33 ? 1.25f : (y < 6 ? 0.8f : 1f);
            return C(72 * m, 77 * m, 90 * m);
        }, 2, Preto), pivoX: .5f, pivoY: .5f);
        return _alavBase;
    }

    // Cabo da alavanca: haste metálica com bola vermelha na ponta, pivô perto da base.
    public static Sprite AlavancaCabo()
    {
        if (_alavCabo != null) return _alavCabo;
        _alavCabo = Fazer(16, 36, 80f, ComContorno(16, 36, (x, y) =>
        {
            float dx = x - 7.5f, dy = y - 28;
            return (Math.Abs(x - 7.5f) <= 2.2f && y >= 1 && y <= 28) || (dx*dx + dy*dy <= 38);
        }, (x, y) =>
        {
            float dx = x - 7.5f, dy = y - 28;
            if (dx*dx + dy*dy <= 38)
            {
                float ldX = x - 5.5f, ldY = y - 30.5f;
                if (ldX*ldX + ldY*ldY <= 4.5f) return C(255, 190, 180);
                return C(215 - 4 * Math.Abs(dx), 40, 38);
            }
            if (x >= 7) return C(120, 124, 136);
            return C(200, 205, 215);
        }, 2, Preto), pivoX: .5f, pivoY: .0833333358f);
        return _alavCabo;
    }

    public static Sprite AlavancaLuz()
    {
        if (_alavLuz != null) return _alavLuz;
        _alavLuz = Fazer(14, 14, 80f, ComContorno(14, 14, (x, y) =>
        {
            float dx = x - 6.5f, dy = y - 6.5f;
            return dx*dx + dy*dy <= 30;
        }, (x, y) =>
        {
            float ldX = x - 5, ldY = y - 8.5f;
            if (ldX*ldX + ldY*ldY <= 3) return C(255, 255, 255);
            return C(225, 225, 225);
        }, 2, Preto), pivoX: .5f, pivoY: .5f);
        return _alavLuz;
    }

    public static Sprite Pedra()
    {
        if (_pedra != null) return _pedra;
        // 30x30 com borda irregular
        Func<float, float, float> raio = (dx, dy) =>
        {
            float ang = (float)Math.Atan2(dy, dx);
            // The radius ranges from about 8 to 15 px over 3 and 5 lobes. Near 15 it reaches the
            // texture edge, where ComContorno still outlines it.
            return 11.5f + 2.2f * (float)Math.Sin(3f * ang) + 1.4f * (float)Math.Cos(5f * ang + 1);
        };
        _pedra = Fazer(30, 30, 56f, ComContorno(30, 30, (x, y) =>
        {
            float dx = x - 14.5f, dy = y - 14.5f;
            float r = raio(dx, dy);
            return dx * dx + dy * dy <= r * r;
        }, (x, y) =>
        {
            float dx = x - 14.5f, dy = y - 14.5f;
            // sombreamento diagonal
            float luz = 1f + (dy - dx) * 0.022f;
            // Both terms are non-negative, so the hash stays in 0..16. Two of the 17 values, about
            // 12% of pixels, are darkened.
            int hash = (x * 73 + y * 151) % 17;
            if (hash == 0 || hash == 5) luz *= 0.72f; // pontinhos escuros
            return C(128 * luz, 126 * luz, 132 * luz);
        }, 2, Preto), pivoX: .5f, pivoY: .5f);
        return _pedra;
    }

    public static Sprite ParasitaCorpo()
    {
        if (_parasitaCorpo != null) return _parasitaCorpo;
        // Same body shape and noise seed as Parasita, without the tentacles. The size, ppu and
        // pivot also match, so the two line up when swapped and must change together.
        Func<float, float, bool> forma = (x, y) =>
        {
            float cx = 48, cy = 50;
            float dx = (x - cx) / 34f, dy = (y - cy) / 30f;
            float borda = 1f + (R(x / 6f, y / 6f, 71) - 0.5f) * 0.12f;
            return dx * dx + dy * dy < borda;
        };
        _parasitaCorpo = Fazer(96, 88, 64f, ComContorno(96, 88, forma, (x, y) =>
        {
            float cx = 48;
            float biX = x - cx - 6, biY = y - 58;
            float big = biX * biX / 160f + biY * biY / 110f;
            if (big < 1f)
            {
                if (Math.Abs(biX) < 2.2f && Math.Abs(biY) < 9) return C(20, 10, 10);
                if (big > 0.82f) return C(40, 20, 20);
                return C(255, 214 - Math.Abs(biY) * 4, 60);
            }
            if (y > 34 && y < 41 && Math.Abs(x - cx) < 16)
            {
                if (y > 37 && x % 5 < 2) return C(235, 230, 215);
                return C(30, 10, 25);
            }
            float ruido = R(x / 5f, y / 5f, 73);
            float fundo = Mathf.Clamp01((y - 40) / 40f);
            float cr = 70 + fundo * 40 + ruido * 18, cg = 28 + fundo * 20 + ruido * 10, cb = 82 + fundo * 46 + ruido * 18;
            if (R(x / 4f + 9f, y / 4f, 75) > 0.78f && y > 40) { cr += 40; cg += 50; cb += 10; }
            return C(cr, cg, cb);
        }, 3, Preto), pivoX: .5f, pivoY: 0.02f);
        return _parasitaCorpo;
    }

    // Pata do parasita em curva S, afinando pra baixo, com crista clara de um lado.
    public static Sprite PataParasita()
    {
        if (_pata != null) return _pata;
        // The width grows from 1.4 px at the bottom to 5 px at the top. The top pivot keeps the
        // thick end at the body.
        _pata = Fazer(16, 34, 64f, ComContorno(16, 34, (x, y) =>
        {
            float t = y / 34f;
            float curva = 8 + (float)Math.Sin(t * 3.2f) * 1.6f; // o S da pata
            float raio = 1.4f + 3.6f * t;
            return y >= 1 && y <= 33 && Math.Abs(x - curva) <= raio;
        }, (x, y) =>
        {
            float t = y / 34f;
            float curva = 8 + (float)Math.Sin(t * 3.2f) * 1.6f;
            // crista clara num lado
            if (x < curva - 0.5f && x > curva - 2.2f && y > 6) return C(118, 62, 132);
            return C(56 + 20 * t, 22 + 8 * t, 66 + 24 * t);
        }, 2, Preto), pivoX: .5f, pivoY: 1f);
        return _pata;
    }

    // ---------- o vloger ----------
    // Câmera escura: corpo com pegada + lente de vidro azulado + LED vermelho,
    // contorno escuro em toda silhueta.
    public static Sprite CameraDeVlog()
    {
        if (_camVlog != null) return _camVlog;
        _camVlog = Fazer(44, 30, 80f, ComContorno(44, 30, (x, y) =>
        {
            // corpo
            bool corpo = x >= 7 && x <= 30 && y >= 5 && y <= 23;
            // lente à direita, mordendo o corpo
            float ldx = x - 33, ldy = y - 14;
            bool lente = ldx * ldx + ldy * ldy <= 90;
            // pegada à esquerda
            bool pegada = x >= 1 && x <= 7 && y >= 9 && y <= 21;
            // flash em cima
            bool flash = x >= 12 && x <= 24 && y >= 23 && y <= 27;
            return corpo || lente || pegada || flash;
        }, (x, y) =>
        {
            // lente
            float ldx = x - 33, ldy = y - 14;
            float ld = ldx * ldx + ldy * ldy;
            // The lens is tested first, so it covers the grip and body where they overlap. The rim
            // is the ring with ld > 60, about 7.7–9.5 px out.
            if (ld <= 90)
            {
                if (ld > 60) return C(28, 28, 32);                                  // aro externo
                if ((x - 30.5f) * (x - 30.5f) + (y - 17) * (y - 17) < 6) return C(220, 235, 255); // brilho
                return C(40 + 3 * (9 - Math.Abs(ldy)), 70, 110);                     // vidro azulado
            }
            // pegada
            if (x <= 7) return C(150, 190, 220);
            // LED vermelho
            float cx = x - 11, cy = y - 19.5f;
            if (cx * cx + cy * cy < 5) return C(255, 40, 40);
            // flash
            if (y >= 23) return C(60, 60, 68);
            // corpo principal
            if (y <= 18) return C(48, 48, 56);
            return C(72, 72, 82);
        }, 2, Preto), pivoX: .5f, pivoY: .5f);
        return _camVlog;
    }

    // Círculo seguro: anel fino tracejado, pontos de brilho esparsos perto do anel e
    // miolo amarelado quase transparente.
    public static Sprite CirculoSeguro()
    {
        if (_circuloSeguro != null) return _circuloSeguro;
        _circuloSeguro = Fazer(128, 128, 64f, (x, y) =>
        {
            float cx = x - 63.5f, cy = y - 63.5f;
            float r = (float)Math.Sqrt(cx * cx + cy * cy);
            float ang = (float)Math.Atan2(cy, cx);
            // traço tracejado: 18 traços em volta do anel
            if (Math.Abs(r - 57) < 2.2f && (int)Math.Floor((ang + Math.PI) / (Math.PI * 2) * 36) % 2 == 0)
                return C(235, 235, 225, 215 + 30 * R(x / 3f, y / 3f, 91));
            // pontos de brilho esparsos perto do anel
            int hash = (x * 131 + y * 71) % 97;
            if (Math.Abs(r - 57) < 7 &&
            hash < 4) return
            C(250, 250, 245, 230);
            if (r < 55) return C(255, 225, 160, 22); // miolo amarelado quase transparente
            return Vazio;
        }, pivoX: .5f, pivoY: .5f);
        return _circuloSeguro;
    }

    // ---------- ambientação do porão ----------
    // Lampião: argola em cima, base afunilada, corpo de luz com caneluras e aba embaixo.
    public static Sprite Lampiao()
    {
        if (_lampiao != null) return _lampiao;
        _lampiao = Fazer(24, 38, 64f, ComContorno(24, 38, (x, y) =>
        {
            // argola de cima
            float dx = x - 11.5f, dy = y - 32;
            // The upper half of a ring with radius 4.5 centred at (11.5, 32).
            bool argola = Math.Abs(Math.Sqrt(dx * dx + dy * dy) - 4.5) < 1.3 && y >= 32;
            // base afunilada entre a argola e o corpo
            bool baseL = y >= 26 && y < 32 && Math.Abs(x - 11.5f) <= 3 + (32 - y) * 0.9f;
            // corpo de luz
            bool corpo = y >= 7 && y < 26 && Math.Abs(x - 11.5f) <= 7;
            // aba de baixo
            bool brim = y >= 2 && y < 7 && Math.Abs(x - 11.5f) <= 9;
            return argola || baseL || corpo || brim;
        }, (x, y) =>
        {
            if (y >= 26 || y < 7) return C(70, 66, 60); // partes escuras de metal
            // caneluras verticais
            if (Math.Abs(x - 11.5f) < 1 || x % 7 == 0) return C(80, 70, 50);
            // luz mais forte no centro
            float xn = Math.Abs(x - 11.5f) / 7f + Math.Abs(y - 15f) / 14f;
            return C(255, 240 - 50 * xn, 150 - 90 * xn);
        }, borda: 2, corBorda: Preto), pivoX: .5f, pivoY: .05f);
        return _lampiao;
    }

    // Argola: aro xadrez amarelo e escuro com haste cinza saindo por cima.
    public static Sprite Argola()
    {
        if (_argola != null) return _argola;
        _argola = Fazer(34, 34, 64f, ComContorno(34, 34, (x, y) =>
        {
            float dx = x - 16.5f, dy = y - 16.5f;
            float d = (float)Math.Sqrt(dx * dx + dy * dy);
            // aro + haste
            return (d <= 15 && d >= 8.5f) || (Math.Abs(dx) <= 2.5f && y >= 29);
        }, (x, y) =>
        {
            float dx = x - 16.5f, dy = y - 16.5f;
            if (y >= 29 && Math.Abs(dx) <= 2.5f) return C(70, 72, 80); // haste
            // xadrez em 12 setores
            bool sq = (int)Math.Floor(((float)Math.Atan2(dy, dx) + (float)Math.PI) / (Math.PI * 2) * 12) % 2 == 0;
            float luz = dy > 4 ? 1.18f : (dy < -6 ? 0.8f : 1f);
            if (!sq) return C(38 * luz, 36 * luz, 40 * luz);  // escuro
            return C(235 * luz, 195 * luz, 45); // brilho claro
        }, borda: 2, corBorda: C(18, 16, 20)), pivoX: .5f, pivoY: .5f);
        return _argola;
    }

    /// <summary>
    /// The position is set in world space after parenting, so `pos` is absolute whatever `pai` is.
    /// Scale and rotation are local, and `giro` is in degrees about Z. The renderer is returned so
    /// the caller can set sorting.
    /// </summary>
    public static SpriteRenderer Peca(Transform pai, string nome, Sprite s, Vector3 pos, float escala = 1f, float giro = 0f)
    {
        var go = new GameObject(nome);
        // Passing false keeps the new object's local values untouched by the parent. The world
        // position is assigned right after.
        go.transform.SetParent(pai, false);
        go.transform.position = pos;
        go.transform.localScale = new Vector3(escala, escala, 1);
        if (giro != 0) go.transform.localEulerAngles = new Vector3(0, 0, giro);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = s;
        return sr;
    }
}
