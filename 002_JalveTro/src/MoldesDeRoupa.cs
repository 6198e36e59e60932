/*
 * Loads clothing and hat mold data from a gzip-compressed JSON resource embedded in the assembly.
 * It serves that data as arrays of colored rows, hat rings, atlas rectangles and PNG textures.
 * Abrir parses the document once under a lock, and Aquecer can start that parse on a worker thread
 * ahead of time. The JSON queries Pele, Chapeu, AneisChapeu, Atlas and FaixaChapeu each call Abrir
 * before reading _doc. Textures are decoded from other embedded PNGs on first request and kept in
 * static caches. High-detail ones are keyed by "cat/id", and _semHd remembers the keys that could
 * not be loaded.
 */
using System.Linq;
using BepInEx;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

namespace JalveTro;

// Moldes de roupa e de chapéu lidos do json embutido, e as texturas em alta embutidas como PNG
internal static class MoldesDeRoupa
{
    /// <summary>
    /// Manifest resource name of the gzip JSON. If no resource has this exact name, AbrirSemTrava
    /// returns false without logging, and every JSON query then returns null or false.
    /// </summary>
    public const string Recurso = "JalveTro.roupas.json.gz";
    /// <summary>
    /// Parsed document, non-null once parsing succeeded; the JsonElements handed around by the
    /// query methods all come from it.
    /// </summary>
    private static System.Text.Json.JsonDocument _doc;
    /// <summary>
    /// Set on the first load attempt, so a missing or broken resource is tried only once per
    /// process.
    /// </summary>
    private static bool _tentou;
    /// <summary>
    /// Guards _doc and _tentou, so Aquecer's worker thread and a caller on the main thread don't
    /// both parse.
    /// </summary>
    private static readonly object _trava = new();
    /// <summary>
    /// One cached atlas per category; Textura fills _texPeles for "peles" and _texChapeus for any
    /// other category name.
    /// </summary>
    private static Texture2D _texPeles, _texChapeus;
    private static readonly System.Collections.Generic.Dictionary<string, Texture2D> _hd = new();
    private static readonly System.Collections.Generic.HashSet<string> _semHd = new();
    public static int CarregadasHD;
    /// <summary>
    /// Vertical offset, 0.02 until a successful load replaces it with the root "dy" value.
    /// </summary>
    public static float Dy = 0.02f;

    /// <summary>
    /// One row of a mold. Tem is false for a JSON entry that is not an array. ZF and ZT are
    /// positions 0 and 1 of the row, and the three colors are positions 2 to 4.
    /// </summary>
    public struct Linha
    {
        public bool Tem;
        public float ZF;
        public float ZT;
        public Color Beira;
        public Color Frente;
        public Color Tras;
    }

    public static void Aquecer()
    {
        // Exceptions are swallowed here; a later Abrir call returns the result stored by this
        // attempt.
        System.Threading.Tasks.Task.Run(() => { try { Abrir(); } catch { } });
    }
    private static bool Abrir() { lock (_trava) return AbrirSemTrava(); }
    private static bool AbrirSemTrava()
    {
        // Order matters: a cached success wins, and a previous failure returns false. _tentou is
        // set before the try, so an exception also counts as the one attempt.
        if (_doc != null) return true;
        if (_tentou) return false;
        _tentou = true;
        try
        {
            using var s = typeof(MoldesDeRoupa).Assembly.GetManifestResourceStream(Recurso);
            if (s == null) return false;
            // The whole gzip stream is decompressed into memory before parsing, because
            // JsonDocument.Parse takes the bytes at once.
            using var gz = new System.IO.Compression.GZipStream(s, System.IO.Compression.CompressionMode.Decompress);
            using var saida = new System.IO.MemoryStream();
            gz.CopyTo(saida);
            _doc = System.Text.Json.JsonDocument.Parse(saida.ToArray());
            Dy = (float)_doc.RootElement.GetProperty("dy").GetDouble();
            // Logs how many entries the "peles" and "chapeus" objects hold.
            Plugin.Registro.LogInfo($"[fp] moldes de roupa: {_doc.RootElement.GetProperty("peles").EnumerateObject().Count()} roupas, {_doc.RootElement.GetProperty("chapeus").EnumerateObject().Count()} chapéus");
            return true;
        }
        catch (System.Exception e) { Plugin.Registro.LogWarning($"[fp] moldes de roupa: {e.Message}"); return false; }
    }

    private static Color Cor(System.Text.Json.JsonElement rgb)
    {
        // Converts a JSON array of three 0–255 integers to an opaque color, e.g. [255,128,0] gives
        // (1, 0.502, 0, 1).
        return new Color(rgb[0].GetInt32() / 255f, rgb[1].GetInt32() / 255f, rgb[2].GetInt32() / 255f, 1f);
    }

    // um objeto traz uma lista por cor ("0" é a de reserva); cada linha é [zF, zT, beira, frente, trás] ou vazia
    private static Linha[] Linhas(System.Text.Json.JsonElement v, int cor)
    {
        // For an object, the list whose key is the color number is used, falling back to "0". E.g.
        // cor 3 with only keys "0" and "1" uses "0"; with neither key present, the result is null.
        if (v.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            if (!v.TryGetProperty(cor.ToString(), out var daCor) && !v.TryGetProperty("0", out daCor)) return null;
            v = daCor;
        }
        // A bare array, or the list picked above, is used as is; any other JSON kind gives null.
        if (v.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
        // The result has one slot per JSON entry. Non-array entries stay as default Linha with Tem
        // false, so indices match the JSON order.
        var linhas = new Linha[v.GetArrayLength()];
        int i = 0;
        foreach (var l in v.EnumerateArray())
        {
            if (l.ValueKind == System.Text.Json.JsonValueKind.Array)
                linhas[i] = new Linha
                {
                    Tem = true,
                    ZF = (float)l[0].GetDouble(),
                    ZT = (float)l[1].GetDouble(),
                    Beira = Cor(l[2]),
                    Frente = Cor(l[3]),
                    Tras = Cor(l[4]),
                };
            // Advances for empty entries too, keeping the slots aligned.
            i++;
        }
        return linhas;
    }

    /// <summary>
    /// Reads the four numbers at atlas.&lt;cat&gt;.&lt;id&gt; as the item's rectangle in the
    /// category atlas. Returns false with r zeroed if id is empty, the document won't load, or any
    /// of the three keys is missing.
    /// </summary>
    public static bool Atlas(string cat, string id, out UnityEngine.Vector4 r)
    {
        r = default;
        if (string.IsNullOrEmpty(id) || !Abrir()) return false;
        if (!_doc.RootElement.TryGetProperty("atlas", out var at)
            || !at.TryGetProperty(cat, out var cats) || !cats.TryGetProperty(id, out var q)) return false;
        r = new UnityEngine.Vector4((float)q[0].GetDouble(), (float)q[1].GetDouble(),
            (float)q[2].GetDouble(), (float)q[3].GetDouble());
        return true;
    }

    public static bool FaixaChapeu(string id, out int de, out int ate)
    {
        // Outputs are zeroed first, so a false return leaves de = ate = 0. On success they are the
        // two integers under atlas.faixaChapeu.<id>.
        de = ate = 0;
        if (!Abrir() || !_doc.RootElement.TryGetProperty("atlas", out var at)
            || !at.TryGetProperty("faixaChapeu", out var faixas) || !faixas.TryGetProperty(id, out var f)) return false;
        de = f[0].GetInt32();
        ate = f[1].GetInt32();
        return true;
    }

    /// <summary>
    /// A textura de atlas da categoria ("peles" ou "chapeus"), embutida como "JalveTro.&lt;cat&gt;.png";
    /// os retângulos de cada item saem de Atlas. Lida uma vez; sem ela, nula (quem chama pinta
    /// pelas cores dos vértices).
    /// </summary>
    public static Texture2D Textura(string cat)
    {
        // Any category other than "peles" shares the hat cache slot.
        bool peles = cat == "peles";
        var pronta = peles ? _texPeles : _texChapeus;
        if (pronta != null) return pronta;
        try
        {
            using var s = typeof(MoldesDeRoupa).Assembly.GetManifestResourceStream("JalveTro." + cat + ".png");
            if (s == null) return null;
            using var ms = new System.IO.MemoryStream();
            s.CopyTo(ms);
            // The 2x2 size is a placeholder that LoadImage replaces with the PNG's size. Mipmaps
            // are on, and HideAndDontSave keeps the texture out of the scene and alive across
            // scene loads.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                hideFlags = HideFlags.HideAndDontSave,
                name = "JalveTro_Atlas_" + cat,
            };
            if (!ImageConversion.LoadImage(tex, (Il2CppStructArray<byte>)ms.ToArray(), false))
            {
                Plugin.Registro.LogWarning($"[fp] atlas {cat}: o Unity não abriu o PNG");
                return null;
            }
            tex.filterMode = FilterMode.Bilinear;
            // Cached only on success, so a missing or unreadable PNG is looked up again on the
            // next call.
            if (peles) _texPeles = tex; else _texChapeus = tex;
            return tex;
        }
        catch (System.Exception e)
        {
            Plugin.Registro.LogWarning($"[fp] atlas {cat}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Loads the embedded high-detail PNG for one item, or null. Each "cat/id" key is tried at most
    /// once: successes go to _hd and failures to _semHd.
    /// </summary>
    public static Texture2D TexturaHD(string cat, string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        string chave = cat + "/" + id;
        // A cached entry counts only if the Unity object is still alive.
        if (_hd.TryGetValue(chave, out var pronta) && pronta != null) return pronta;
        if (_semHd.Contains(chave)) return null;
        try
        {
            // The resource name is "JalveTro.<cat>.<id>.png".
            using var s = typeof(MoldesDeRoupa).Assembly.GetManifestResourceStream("JalveTro." + cat + "." + id + ".png");
            if (s == null)
            {
                // A missing resource is remembered, so later calls skip the lookup.
                _semHd.Add(chave);
                return null;
            }
            using var ms = new System.IO.MemoryStream();
            s.CopyTo(ms);
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                hideFlags = HideFlags.HideAndDontSave,
                name = "JalveTro_" + cat + "_" + id,
            };
            var bytes = (Il2CppStructArray<byte>)ms.ToArray();
            if (!ImageConversion.LoadImage(tex, bytes, false))
            {
                _semHd.Add(chave);
                Plugin.Registro.LogWarning($"[fp] textura em alta {chave}: o Unity não abriu o PNG");
                return null;
            }
            // Only the first successful load is logged, with its size.
            if (CarregadasHD == 0)
                Plugin.Registro.LogInfo($"[fp] textura em alta: 1ª aberta {chave} {tex.width}x{tex.height}");
            // Repeats horizontally and clamps vertically. Trilinear filtering blends the mip
            // levels created with the texture, and anisotropic level 4 is applied through
            // Compat12.Aniso.
            tex.wrapModeU = TextureWrapMode.Repeat;
            tex.wrapModeV = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            Compat12.Aniso(tex, 4);
            _hd[chave] = tex;
            CarregadasHD++;
            return tex;
        }
        catch (System.Exception e)
        {
            // Any exception also marks the key as having no high-detail texture for the rest of
            // the run.
            _semHd.Add(chave);
            Plugin.Registro.LogWarning($"[fp] textura em alta {chave}: {e.Message}");
            return null;
        }
    }

    public static Linha[] Pele(string id, int cor)
    {
        // Returns the rows for the skin id under "peles", with the color list chosen by Linhas.
        if (string.IsNullOrEmpty(id) || !Abrir()) return null;
        if (!_doc.RootElement.GetProperty("peles").TryGetProperty(id, out var pele)) return null;
        return Linhas(pele, cor);
    }

    // os anéis do chapéu: cada um com quatro números; menos de dois anéis não serve
    public static float[][] AneisChapeu(string id)
    {
        if (string.IsNullOrEmpty(id) || !Abrir()) return null;
        if (!_doc.RootElement.GetProperty("chapeus").TryGetProperty(id, out var chapeu)
            || !chapeu.TryGetProperty("anel", out var anel)
            || anel.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
        // One four-float array per ring. A single malformed ring, meaning one that is not an array
        // or has fewer than four numbers, rejects the whole hat with null instead of being
        // skipped.
        var aneis = new float[anel.GetArrayLength()][];
        int i = 0;
        foreach (var a in anel.EnumerateArray())
        {
            if (a.ValueKind != System.Text.Json.JsonValueKind.Array || a.GetArrayLength() < 4) return null;
            aneis[i++] = new[]
            {
                (float)a[0].GetDouble(),
                (float)a[1].GetDouble(),
                (float)a[2].GetDouble(),
                (float)a[3].GetDouble(),
            };
        }
        // E.g. a hat with one ring returns null.
        if (aneis.Length < 2) return null;
        return aneis;
    }

    public static Linha[] Chapeu(string id, int cor, out float y0)
    {
        // y0 keeps 0.3 unless the hat has a "y0" field, and is set even when null is returned.
        y0 = 0.3f;
        if (string.IsNullOrEmpty(id) || !Abrir()) return null;
        if (!_doc.RootElement.GetProperty("chapeus").TryGetProperty(id, out var chapeu)) return null;
        if (chapeu.TryGetProperty("y0", out var altura)) y0 = (float)altura.GetDouble();
        // The hat's rows come from its "v" field, read in the same per-color format as skins.
        if (!chapeu.TryGetProperty("v", out var v)) return null;
        return Linhas(v, cor);
    }
}
