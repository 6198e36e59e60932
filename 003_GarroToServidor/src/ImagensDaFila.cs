/*
 * Builds Unity sprites from run-length byte tables held in source and caches them by id. Each
 * public accessor passes a fixed id, size and optional border to De, which returns the cached
 * sprite if it still exists, or otherwise decodes the bytes with Pixels, uploads them to a texture
 * and stores the result. Failures are logged and return null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarroTo.Servidor;

/// <summary>Os desenhos da fila, feitos a partir de dados na fonte, sem arquivos ao lado.</summary>
internal static class ImagensDaFila
{
    /// <summary>
    /// Keyed by id only, so each id must always be paired with the same size and data.
    /// </summary>
    private static readonly Dictionary<string, Sprite> _feitas = new();

    /// <summary>O desenho do cartao do id dado. Com um id desconhecido, nenhum.</summary>
    internal static Sprite? DoCartao(string desenho) => desenho switch
    {
        "entrar" => De(
            "entrar", 160, 160, ImagensDaFilaDados.CartaoEntrarNaFila),
        "fila" => De(
            "fila", 160, 160, ImagensDaFilaDados.CartaoVerAFila),
        "live" => De(
            "live", 160, 160, ImagensDaFilaDados.CartaoVerLive),
        "janelinha" => De(
            "janelinha", 160, 160, ImagensDaFilaDados.CartaoJanelinha),
        "fechar" => De(
            "fechar", 160, 160, ImagensDaFilaDados.CartaoFecharAFila),
        "telao" => De(
            "telao", 160, 160, ImagensDaFilaDados.CartaoTelaoObs),
        "twitch" => De("twitch", 160, 160, ImagensDaFilaDados.CartaoLigarConta),
        _ => null,
    };

    internal static Sprite? IconeDoBotao() =>
        De("icone", 128, 128, ImagensDaFilaDados.IconeJogarNaLive);

    internal static Sprite? Moldura() =>
        De(
            "moldura",
            128,
            154,
            ImagensDaFilaDados.MolduraCartao,
            new Vector4(18, 18, 18, 34));

    internal static Sprite? Bolinha() => De(
        "bolinha", 128, 40, ImagensDaFilaDados.BolinhaAoVivo,
        new Vector4(48, 0, 20, 0));

    private static Sprite? De(
        string id, int largura, int altura, byte[] dados, Vector4 borda = default)
    {
        // Unity's null check also treats a destroyed sprite as null, so a destroyed entry gets
        // rebuilt here.
        if (_feitas.TryGetValue(id, out var pronta) && pronta != null)
        {
            return pronta;
        }
        Sprite? sprite = null;
        try
        {
            var textura = new Texture2D(largura, altura, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            textura.SetPixels32(Pixels(largura, altura, dados));
            // Drops the CPU copy of the pixels, so the texture cannot be read back afterwards.
            textura.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            sprite = Sprite.Create(
                textura,
                new Rect(0, 0, largura, altura),
                new Vector2(0.5f, 0.5f),
                100f,
                0,
                SpriteMeshType.FullRect,
                borda);
            sprite.hideFlags = HideFlags.HideAndDontSave;
        }
        catch (System.Exception erro)
        {
            Plugin.Registro.LogWarning(
                $"[fila] imagem {id}: {erro.GetType().Name}: {erro.Message}");
        }
        if (sprite != null)
        {
            // Only successes are cached, so after a failure the next call tries again.
            _feitas[id] = sprite;
        }
        return sprite;
    }

    /// <summary>Blocos de (tipo, quantos): tipo 0 pula tantos pixels transparentes; outro tipo traz tantas cores RGBA em seguida.</summary>
    internal static Color32[] Pixels(int largura, int altura, byte[] d)
    {
        var pixels = new Color32[largura * altura];
        var lido = 0;
        var escrito = 0;
        // Each count is one byte, so a block covers at most 255 pixels. For example, 0,3 then 1,2
        // followed by eight color bytes gives three transparent pixels, then colors at indices 3
        // and 4.
        while (lido + 1 < d.Length && escrito < pixels.Length)
        {
            byte tipo = d[lido];
            int quantos = d[lido + 1];
            lido += 2;
            if (tipo == 0)
            {
                // Unwritten pixels keep the default all-zero transparent color, and a skip past
                // the end simply ends the loop.
                escrito += quantos;
                continue;
            }
            // A trailing color with fewer than four bytes is dropped.
            for (var i = 0; i < quantos && escrito < pixels.Length && lido + 3 < d.Length;
                i++, lido += 4)
            {
                pixels[escrito++] = new Color32(d[lido], d[lido + 1], d[lido + 2], d[lido + 3]);
            }
        }
        return pixels;
    }
}
