using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>Acha a cor do antebraço lendo o PRÓPRIO EXTENSOR: as mãos são retângulos opacos achatados sobre ele,
/// então a cor MAIS FREQUENTE dali de dentro é o braço; pega o lado do outro braço (sem usar o tom do jogador).
/// Fica só a cor achada, guardada por id de roupa: nada de texturas grandes na memória e a leitura
/// roda poucas vezes por roupa, não a cada braço feito.</summary>
internal static class Manga
{
    // A Compat.Blit não copia quadros compactados, e uma textura nova com a roupa aplicada a mais ainda pode
    // não estar lida no mesmo instante: até MaxAmostras quadros diferentes deixam ficar o maior suporte
    // (votos) já visto, para a roupa mais comum ganhar de um lance único e enganoso
    private const int MaxAmostras = 3;
    /// <summary>
    /// Channel sum of a packed 0xRRGGBB value, used as the brightness sort key. 0x804020 gives
    /// 128+64+32 = 224.
    /// </summary>
    internal static int SomaDosCanais(int c) => ((c >> 16) & 255) + ((c >> 8) & 255) + (c & 255);

    private sealed class Guardada
    {
        public Color32? Cor;
        public int Amostras;                              //quantos quadros já foram lidos para esta chave
        public int Suporte = -1;                          //votos (pixels) que dão sustentação à cor escolhida
        public readonly System.Collections.Generic.HashSet<nint> Quadros = new(); //quadros ponteiro-único (por sprite.Pointer, não GetInstanceID, que muda sozinho)
    }
    private static readonly System.Collections.Generic.Dictionary<string, Guardada> _cache = new();
    public static int Contas;                   //quantas vezes o histograma foi lido nesta vida do processo
    public static string Ultima = "";           //qual quadro foi o último a ser lido (inspeção e diagnóstico)
    private static int _suporte;                // votos do quadro que venceu em Dominante(); lido uma vez por amostra só para guardar o melhor suporte dela

    /// <summary>Quadro parado da roupa do personagem (o sprite que o jogo usa, sem Sprite.Create paralelo nem
    /// corte à mão), para ler a cor da roupa.</summary>
    internal static Sprite? Quadro(CosmeticsLayer? cos)
    {
        try
        {
            var sk = cos != null ? cos.skin : null;
            if (sk == null) return null;
            var sv = sk.skin;
            // Prefers the skin's idle frame, and otherwise takes whatever sprite the layer shows
            // at the moment.
            if (sv != null && sv.IdleFrame != null) return sv.IdleFrame;
            return sk.layer != null ? sk.layer.sprite : null;
        }
        catch { return null; }
    }

    /// <summary>Sem roupa de verdade (vazia ou "none") a cor sai errada, do tom de pele: nula.</summary>
    public static bool SemRoupa(string skinId) =>
        string.IsNullOrEmpty(skinId)
        || skinId.IndexOf("none", System.StringComparison.OrdinalIgnoreCase) >= 0;

    public static Color32? Cor(string skinId, Sprite? s, bool doOmbro = false)
    {
        if (SemRoupa(skinId) || s == null) return null;
        var tex0 = 0; try { tex0 = s.texture != null ? s.texture.GetInstanceID() : 0; } catch { }
        // tex0 stays 0 when the texture is missing or throws, so all such reads share one entry
        // per skin.
        var chave = (doOmbro ? skinId + "|ombro" : skinId) + "|" + tex0;          // ombro e braçadeira de um mesmo quadro tomam tons diferentes
        if (!_cache.TryGetValue(chave, out var g)) _cache[chave] = g = new Guardada();

        // Only a sprite not seen before for this key spends a sample. After MaxAmostras distinct
        // frames, or on a repeated frame, the stored colour is returned without reading any
        // pixels.
        if (g.Amostras >= MaxAmostras || !g.Quadros.Add(s.Pointer)) return g.Cor;   // já colheu quadros demais ou este quadro já passou
        g.Amostras++;
        Contas++;
        try { Ultima = s.name + " " + (int)s.textureRect.width + "x" + (int)s.textureRect.height; } catch { }
        // Reset before reading, because Dominante returns null early without writing _suporte, and
        // a count left over from another key must not be compared here.
        _suporte = 0;
        Color32? c = null;
        try
        {
            c = Dominante(s, doOmbro);
            // A shoulder request that finds no tone in the upper band falls back to the
            // whole-frame mode.
            if (doOmbro && c == null) c = Dominante(s, false);
        } catch (System.Exception e) { Plugin.Registro.LogWarning("[arms] cor da manga (" + skinId + "): " + e.Message); }
        // The stored colour is replaced only by strictly more votes, so on a tie the earlier
        // frame's colour stays.
        if (c != null && _suporte > g.Suporte) { g.Cor = c; g.Suporte = _suporte; }  //a mais votada fica: guarda o melhor quadro já visto
        return g.Cor;
    }

    private static Color32? Dominante(Sprite s, bool doOmbro = false)
    {
        var tex = s.texture; if (tex == null) return null;
        var r = s.textureRect;
        int w = System.Math.Max(1, (int)r.width), h = System.Math.Max(1, (int)r.height);
        // The whole texture is copied because the sprite may sit inside a larger atlas. Only
        // textureRect is read back.
        var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
        var prev = RenderTexture.active;
        Texture2D? dst = null;
        try
        {
            if (!Compat.Blit(tex, rt)) return null;
            RenderTexture.active = rt;
            dst = new Texture2D(w, h, TextureFormat.RGBA32, false);
            dst.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
            dst.Apply();
        }
        finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
        var px = dst.GetPixels32();
        Object.Destroy(dst);

        // ombro: domina o tom que cobre a PARTE DE CIMA do corpo
        // lateral: domina a cor mais frequente do quadro inteiro
        if (doOmbro) return PorTom(px, w, h);
        var cont = new System.Collections.Generic.Dictionary<int, (int n, long sr, long sg, long sb)>();
        for (int i = 0; i < px.Length; i++)
        {
            var c = px[i];
            if (c.a < 200 || c.r + c.g + c.b < 90) continue;      // linha/sombra: não é tom de roupa
            // Three bits per channel gives 512 bins. (200,100,50) falls in bin 6<<6 | 3<<3 | 1 =
            // 409.
            int k = ((c.r >> 5) << 6) | ((c.g >> 5) << 3) | (c.b >> 5);
            cont.TryGetValue(k, out var o);
            cont[k] = (o.n + 1, o.sr + c.r, o.sg + c.g, o.sb + c.b);
        }
        int best = -1, bn = 0;
        foreach (var kv in cont) if (kv.Value.n > bn) { bn = kv.Value.n; best = kv.Key; }
        // Fewer than 20 counted pixels is too little evidence and yields no colour.
        if (best < 0 || bn < 20) return null;
        _suporte = bn;
        var b = cont[best];
        // The result is the mean of the real pixels in the winning bin, not the bin's corner
        // value.
        return new Color32((byte)(b.sr / b.n), (byte)(b.sg / b.n), (byte)(b.sb / b.n), 255);
    }

    /// <summary>Cor da região de cima do quadro (entre 40% e 85% da altura, fora da coluna central). Escolhe o
    /// TIPO de cor mais frequente ali (matiz em 12 fatias) e tira a média da metade do meio deste tipo, ordenada
    /// por brilho: sombras e reflexos somem. Sem tom vivo ali (roupa só cinza/preta): a mesma coisa por BRILHO.</summary>
    private static Color32? PorTom(Color32[] px, int w, int h)
    {
        var grupos = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>>();
        for (int p = 0; p < px.Length; p++)
        {
            // GetPixels32 returns the bottom row first, so fy counts up from the bottom of the
            // frame.
            int x = p % w, y = p / w;
            float fx = (float)x / w, fy = (float)y / h;
            if (fy < 0.40f || fy > 0.85f) continue;               // só a região de cima (ombro)
            if (fx > 0.36f && fx < 0.64f) continue;               // e SÓ aos lados: no peito central a gola e os botões
                                                                  // ficam na mesma faixa de altura e ganhariam a votação
            var c = px[p];
            if (c.a < 200 || c.r + c.g + c.b < 90) continue;
            int r = c.r, gg = c.g, b = c.b;
            int mx = System.Math.Max(r, System.Math.Max(gg, b)), mn = System.Math.Min(r, System.Math.Min(gg, b));
            float sat = mx > 0 ? (float)(mx - mn) / mx : 0f, val = mx / 255f;
            int tipo;
            if (sat >= 0.22f && val >= 0.12f)
            { // tom de roupa (matiz em 12 fatias)
                float d = mx - mn, hue;
                if (mx == r) hue = ((gg - b) / d) % 6f;
                else if (mx == gg) hue = (b - r) / d + 2f;
                else hue = (r - gg) / d + 4f;
                if (hue < 0) hue += 6f;
                // There are two slices per hue unit, so each is 30 degrees wide. Hue 5.9 gives
                // slice 11, and the clamp catches a hue that lands at 6 after the wrap.
                tipo = (int)(hue * 2f); if (tipo > 11) tipo = 11;   // 0..11
            }
            else
            { // sem cor viva (cinza/preto/branco): agrupa por BRILHO, para a roupa acinzentada ainda ganhar a votação
                // Greys are grouped by value into groups 12 to 14, kept apart from the 12 hue
                // slices.
                tipo = 12 + (val < 0.35f ? 0 : val < 0.7f ? 1 : 2);
            }
            if (!grupos.TryGetValue(tipo, out var lst)) grupos[tipo] = lst = new System.Collections.Generic.List<int>();
            lst.Add((r << 16) | (gg << 8) | b);
        }
        System.Collections.Generic.List<int>? best = null;
        foreach (var lst in grupos.Values) if (best == null || lst.Count > best.Count) best = lst;
        if (best == null || best.Count < 20) return null;
        _suporte = best.Count;
        best.Sort((a, b) => SomaDosCanais(a).CompareTo(SomaDosCanais(b)));
        long ar = 0, ag = 0, ab = 0; int n = 0;
        // This takes the middle half of the brightness-sorted list. With 20 pixels it averages
        // indices 5 to 14, which is ten pixels.
        int i0 = best.Count / 4, i1 = System.Math.Max(i0 + 1, best.Count * 3 / 4);
        for (int i = i0; i < i1; i++)
        {
            int c = best[i]; ar += (c >> 16) & 255; ag += (c >> 8) & 255; ab += c & 255; n++;
        }
        return new Color32((byte)(ar / n), (byte)(ag / n), (byte)(ab / n), 255);
    }

    public static Color32 Escura(Color32 c, float k) { var e = c; e.r = (byte)(c.r * k); e.g = (byte)(c.g * k); e.b = (byte)(c.b * k); return e; }
}
