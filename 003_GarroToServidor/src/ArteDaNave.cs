using System.Collections.Generic;
using UnityEngine;

namespace GarroTo.Servidor;

/// <summary>
/// Os sprites da vista da nave. A arte não está no repositório: cada um é um quadrado em branco
/// (o lugar da arte), guardado por nome e criado uma vez.
/// </summary>
internal static class ArteDaNave
{
    private static readonly Dictionary<string, Sprite> _feitas = new();

    /// <summary>Um quadrado branco de uma unidade: pintado pela cor do SpriteRenderer.</summary>
    internal static Sprite Branco() => De("branco");

    /// <summary>O brilho (estrelas, luzes, anéis).</summary>
    internal static Sprite Brilho() => De("brilho");

    /// <summary>A arte de nome dado ("fogo", "enfeite0".."enfeite5"...).</summary>
    internal static Sprite De(string nome)
    {
        if (_feitas.TryGetValue(nome, out var s) && s != null) return s;
        const int Lado = 32;
        var tex = new Texture2D(Lado, Lado, TextureFormat.RGBA32, false) { name = "BelreRenNave_" + nome, hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[Lado * Lado];
        for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
        tex.SetPixels32(px);
        tex.Apply(false, false);
        // Lado pixels por unidade: o sprite tem uma unidade de lado, com o pivô no meio.
        s = Sprite.Create(tex, new Rect(0, 0, Lado, Lado), new Vector2(0.5f, 0.5f), Lado);
        s.name = tex.name;
        s.hideFlags = HideFlags.HideAndDontSave;
        return _feitas[nome] = s;
    }
}
