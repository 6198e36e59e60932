using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarroTo.Servidor;

// Ícones das "funções". Cada ícone fica guardado como pixels em RLE e é decodificado em runtime para uma
// Texture2D 128×128, cacheada por função e reaproveitada a cada pedido.
internal static class IconesDasFuncoes
{
    private static readonly Dictionary<string, Sprite> _feitos = new();

    internal static bool Tem(string id) => id == "espiao";

    internal static Sprite? De(string id)
    {
        if (string.IsNullOrEmpty(id) || !Tem(id)) return null;
        // Unity's overloaded == treats a destroyed sprite as null, so a destroyed cached entry is
        // rebuilt rather than returned.
        if (_feitos.TryGetValue(id, out var cacheado) && cacheado != null) return cacheado;
        Sprite? criado = null;
        try { criado = Montar(ImagemDoEspiao.Lado, ImagemDoEspiao.Dados); }
        catch (Exception e) { Plugin.Registro.LogWarning($"[funcoes] icone {id}: {e.GetType().Name}: {e.Message}"); }
        // Failures are not cached, so each later call retries the decode.
        if (criado != null) _feitos[id] = criado;
        return criado;
    }

    /// <summary>Decodifica pares `(u8 cor u8 run)` em Color32[lado*lado]: cor==0 pula `run` pixels
    /// transparentes; senão seguem `run` pixels de 4 bytes (rgba) cada.</summary>
    private static Color32[] Pixels(int lado, byte[] d)
    {
        var px = new Color32[lado * lado];
        int i = 0, oi = 0;
        while (i + 1 < d.Length && oi < px.Length)
        {
            byte cor = d[i]; int run = d[i + 1]; i += 2;
            if (cor == 0) { oi += run; continue; }            // transparência (já é 0,0,0,0 por padrão)
            for (int r = 0; r < run && oi < px.Length && i + 3 < d.Length; r++, i += 4)
                px[oi++] = new Color32(d[i], d[i + 1], d[i + 2], d[i + 3]);
        }
        return px;
    }

    private static Sprite Montar(int lado, byte[] dados)
    {
        var tex = new Texture2D(lado, lado, TextureFormat.RGBA32, mipChain: false);
        tex.hideFlags = HideFlags.HideAndDontSave; tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels32(Pixels(lado, dados));
        // The texture stops being CPU-readable here, so SetPixels32 must run before Apply.
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);      // só gráfico — libera a memória de leitura
        // pixelsPerUnit equal to the side makes the 128-pixel sprite one world unit wide, pivoted
        // at its centre.
        var sprite = Sprite.Create(tex, new Rect(0, 0, lado, lado), new Vector2(0.5f, 0.5f), pixelsPerUnit: lado);
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }
}
