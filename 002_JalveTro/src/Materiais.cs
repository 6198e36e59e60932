/*
 * Finds shaders and makes hidden, unsaved materials for drawn content. Procurar resolves one
 * opaque and one sprite shader on first use and logs the result in Resumo. Opaco uses the sprite
 * shader when no opaque shader was found.
 */
using UnityEngine;

namespace JalveTro;

// Materiais opacos (com textura) e de sprite (cor) para o que desenhamos.
internal static class Materiais
{
    static Shader _opaco, _sprite;
    static bool _procurou;

    // Procura por Shader.Find e, se não achar, entre os shaders já carregados.
    public static Shader Achar(params string[] nomes)
    {
        // Names are tried in the order given, so earlier names are preferred.
        foreach (var n in nomes) { try { var s = Shader.Find(n); if (s != null) return s; } catch { } }
        // fallback: os shaders da engine carregados na cena
        try
        {
            // Some shaders are not returned by Shader.Find, so loaded Shader objects are matched
            // by exact name.
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Shader>()))
            {
                var s = o != null ? o.TryCast<Shader>() : null;
                if (s == null) continue;
                foreach (var n in nomes) if (s.name == n) return s;
            }
        }
        catch { }
        return null;
    }

    static void Procurar()
    {
        // The lookup runs again on each call while either shader is still missing, so a shader
        // loaded later can still be picked up.
        if (_procurou && _opaco != null && _sprite != null) return;
        _procurou = true;
        _opaco = Achar("Unlit/Texture", "Legacy Shaders/VertexLit", "Unlit/BakedLight", "Standard");
        _sprite = Achar("Sprites/Default", "Unlit/Transparent");
        Resumo = $"opaco={(_opaco != null ? _opaco.name : "NENHUM")} sprite={(_sprite != null ? _sprite.name : "NENHUM")}";
        Plugin.Registro.LogInfo($"[fp] shaders: {Resumo}");
    }

    public static Material Opaco(Texture t, string nome)
    {
        Procurar();
        var m = new Material(_opaco != null ? _opaco : _sprite) { hideFlags = HideFlags.HideAndDontSave, name = nome };
        if (t != null) m.mainTexture = t;
        return m;
    }

    public static Material Sprite(Color cor, string nome)
    {
        Procurar();
        return new Material(_sprite) { hideFlags = HideFlags.HideAndDontSave, name = nome, color = cor };
    }

    public static Shader ShaderSprite
    {
        get { Procurar(); return _sprite; }
    }

    public static string Resumo = "";
}
