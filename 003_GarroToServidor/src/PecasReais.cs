using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using System;
using System.Collections.Generic;
using System.IO;

namespace GarroTo.Servidor;

/// <summary>
/// As peças reais dos mapas oficiais: carrega o mapa pelo Addressables, fotografa o desenho da peça
/// num estudio escondido e guarda a imagem em cache (memoria e disco).
/// </summary>
internal static class PecasReais
{
    // Pixels por unidade do mundo na imagem da peça.
    internal const float Px = 50f;

    // Camada e lugar escondido pro desenho no estudio.
    private const int Camada = 31;
    /// <summary>
    /// Far from the map and on a layer of its own, so the studio camera sees only the copies.
    /// </summary>
    private static readonly Vector3 Estudio = new(6500f, 6000f, 0f);

    /// <summary>Uma peça a fotografar: id = nome do arquivo no cache (sem extensao) e o recorte do desenho no mapa.</summary>
    internal sealed class Peca
    {
        public string Id;
        public int Mapa;                 // indice em AmongUsClient.Instance.ShipPrefabs
        public string[] Desenhos;        // nomes dos sprites do desenho no mapa
        /// <summary>
        /// Recorte is in pixels from the image's top-left, and Montar flips y. In a 700x500 image,
        /// Recorte (0,0,641,464) becomes the sprite rect (0,36,641,464).
        /// </summary>
        public Rect Recorte;             // região do desenho na imagem; width 0 = a imagem toda
    }

    internal static readonly Peca[] Todas =
    {
        new Peca { Id = "polus-dropship", Mapa = 2, Desenhos = new[] { "Dropship", "ramp" } },
        new Peca { Id = "mira-plataforma", Mapa = 1, Desenhos = new[] { "launchPadWalls" }, Recorte = new Rect(0, 0, 641, 464) },
        new Peca { Id = "skeld-deposito", Mapa = 0, Desenhos = new[] { "room_storage" } },
        new Peca { Id = "airship-cofre", Mapa = 4, Desenhos = new[] { "vault_main" } },
        new Peca { Id = "airship-arquivo", Mapa = 4, Desenhos = new[] { "records_main" } },
    };

    // Cache de sprites em memoria.
    private static readonly Dictionary<string, Sprite> _prontas = new();
    /// <summary>
    /// Pieces that failed are not tried again this session.
    /// </summary>
    private static readonly HashSet<string> _falhou = new();

    // Mapa que esta sendo carregado (-1 = nenhum) e o pedido ao Addressables.
    private static AsyncOperationHandle<GameObject> _pedido;
    private static int _pedindo = -1;

    /// <summary>
    /// The game version in the name makes a game update render the pieces again.
    /// </summary>
    private static string Arquivo(string id) => Path.Combine(
        Application.persistentDataPath, "GarroTo", "nave-peca-" + id + "-a-" + Application.version + ".png");

    /// <summary>A peça pronta, ou null se ainda nao foi fotografada.</summary>
    internal static Sprite De(string id)
    {
        // A destroyed sprite compares equal to null, so it is loaded again from disk.
        if (_prontas.TryGetValue(id, out var s) && s != null) return s;
        try
        {
            var arq = Arquivo(id);
            if (!File.Exists(arq)) return null;
            var tx = new Texture2D(2, 2, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
            if (ImageConversion.LoadImage(tx, File.ReadAllBytes(arq), true)) return _prontas[id] = Montar(tx, id);
        }
        catch (Exception err) { Plugin.Registro.LogWarning("[fila] peça " + id + ": " + err.GetType().Name); }
        return null;
    }

    // Sprite com pivô no meio, da imagem toda ou só do recorte da peça.
    private static Sprite Montar(Texture2D tx, string id)
    {
        tx.wrapMode = TextureWrapMode.Clamp;
        var rect = new Rect(0, 0, tx.width, tx.height);
        var r = Array.Find(Todas, p => p.Id == id)?.Recorte ?? default;
        // A recorte is used only if it is wider than 1 and inside the image. An unknown id or
        // width 0 keeps the whole image.
        if (r.width > 1 && r.xMax <= tx.width && r.yMax <= tx.height) rect = new Rect(r.x, tx.height - r.yMax, r.width, r.height);
        var s = Sprite.Create(tx, rect, new Vector2(0.5f, 0.5f), Px, 0, SpriteMeshType.FullRect);
        s.hideFlags = HideFlags.HideAndDontSave;
        return s;
    }

    // ------------------------------------------------------------------------------
    // Carregar o mapa e fotografar as peças dele
    // ------------------------------------------------------------------------------

    /// <summary>Ainda falta fotografar esta peça (e ela nao falhou)?</summary>
    internal static bool Falta(string id) => !_falhou.Contains(id) && De(id) == null;

    /// <summary>
    /// Um passo da fila: pede o mapa de uma peça que falta, ou, quando ele chega, fotografa as peças dele e o solta.
    /// False = nada mais a fazer (ou deu erro).
    /// </summary>
    internal static bool Passo()
    {
        try
        {
            if (_pedindo < 0)
            {
                foreach (var p in Todas)
                {
                    if (!Falta(p.Id)) continue;
                    var nav = AmongUsClient.Instance != null ? AmongUsClient.Instance.ShipPrefabs : null;
                    // A missing map index marks the piece failed instead of stalling the queue.
                    if (nav == null || p.Mapa >= nav.Count || nav[p.Mapa] == null) { _falhou.Add(p.Id); continue; }
                    _pedindo = p.Mapa;
                    _pedido = Addressables.LoadAssetAsync<GameObject>(nav[p.Mapa].RuntimeKey);
                    return true;
                }
                return false;
            }
            // Returns true while the load runs, so the caller keeps stepping.
            if (!_pedido.IsDone) return true;

            var mapa = _pedindo;
            _pedindo = -1;
            var ok = _pedido.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded
                && _pedido.Result != null;
            foreach (var p in Todas)
            {
                // One load serves every missing piece of that map, so both airship pieces come
                // from a single load of map 4.
                if (p.Mapa != mapa || !Falta(p.Id)) continue;
                if (!ok || !Fotografar(p, _pedido.Result)) _falhou.Add(p.Id);
            }
            // The images were read back into new textures, so the loaded map is no longer needed.
            if (_pedido.IsValid()) Addressables.Release(_pedido);
            return true;
        }
        catch (Exception err)
        {
            Plugin.Registro.LogWarning("[fila] peças: " + err.GetType().Name + ": " + err.Message);
            _pedindo = -1;
            // Marks only the first missing piece failed, so a repeating error can't hit the same
            // piece forever.
            foreach (var p in Todas) if (Falta(p.Id)) { _falhou.Add(p.Id); break; }
            return false;
        }
    }

    /// <summary>
    /// Copia os desenhos da peça do mapa pro estudio na camada escondida, fotografa com uma camera
    /// ortografica de fundo transparente numa Texture2D RGBA32 com mipmaps e guarda a imagem.
    /// </summary>
    private static bool Fotografar(Peca p, GameObject nave)
    {
        var estudio = new GameObject("BelreRenNave_Estudio") { layer = Camada };
        estudio.transform.position = Estudio;
        RenderTexture rt = null;
        try
        {
            bool primeiro = false; Vector3 min = Vector3.zero, max = Vector3.zero;
            var ordem = 0;
            // Draw order follows Desenhos, then the map's child order. For polus-dropship the ramp
            // lands above the Dropship.
            foreach (var nome in p.Desenhos) foreach (var sr in nave.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sr == null || sr.sprite == null || sr.sprite.name != nome) continue;
                var copia = FilaDaLiveNoJogo.CopiarDesenho(sr, estudio.transform, nave.transform.position, Camada, Color.white);
                copia.sortingOrder = ordem++;                 // a ordem das camadas do mapa
                copia.color = Color.white;
                var b = copia.bounds;
                if (!primeiro) { min = b.min; max = b.max; primeiro = true; }
                else { min = Vector3.Min(min, b.min); max = Vector3.Max(max, b.max); }
            }
            if (!primeiro) { Plugin.Registro.LogWarning("[fila] peça " + p.Id + ": não achei o desenho no mapa"); return false; }

            var w = max.x - min.x; var h = max.y - min.y;
            // Tamanho da imagem limitado a 2048 pixels por lado.
            int pw = Mathf.Clamp(Mathf.RoundToInt(w * Px), 8, 2048);
            int ph = Mathf.Clamp(Mathf.RoundToInt(h * Px), 8, 2048);

            rt = new RenderTexture(pw, ph, 24);
            var camGo = new GameObject("Camera");
            camGo.transform.SetParent(estudio.transform, false);
            camGo.transform.position = new Vector3((min.x + max.x) / 2f, (min.y + max.y) / 2f, Estudio.z - 60f);
            var cam = camGo.AddComponent<Camera>();
            cam.enabled = false; cam.orthographic = true;
            // Half the height plus the bounds' aspect make the frame match the bounds exactly.
            cam.orthographicSize = h / 2f; cam.aspect = w / h;
            cam.cullingMask = 1 << Camada;                       // só a camada do estudio
            cam.clearFlags = CameraClearFlags.SolidColor; cam.backgroundColor = new Color(0, 0, 0, 0); // fundo transparente
            cam.farClipPlane = 300f;
            cam.targetTexture = rt; cam.Render(); cam.targetTexture = null;

            var ativa = RenderTexture.active; RenderTexture.active = rt;
            var tx = new Texture2D(pw, ph, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
            tx.ReadPixels(new Rect(0, 0, pw, ph), 0, 0); RenderTexture.active = ativa;
            // Builds the mipmaps and leaves the texture readable, which EncodeToPNG needs.
            tx.Apply(true, false);

            _prontas[p.Id] = Montar(tx, p.Id);
            // A failed write only loses the disk copy. The piece stays in memory this session.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Arquivo(p.Id)));
                File.WriteAllBytes(Arquivo(p.Id), tx.EncodeToPNG());  // a peça para as proximas voltas
            }
            catch (Exception err) { Plugin.Registro.LogWarning("[fila] guardar a peça: " + err.GetType().Name); }
            return true;
        }
        finally
        {
            // Removes the copies and the camera even when the photo fails.
            UnityEngine.Object.Destroy(estudio);
            if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
        }
    }
}
