/*
 * Shows a ship map under a root transform in three stages: a cached PNG snapshot drawn as a
 * sprite, outside art (hull, planet, tower or portal) that fades as the camera closes in, and a
 * live copy of the map's renderers loaded through Addressables. Passo is the per-frame driver. It
 * requests the prefab, waits for it, lists its renderers, then copies them PorQuadro per call into
 * an object at LugarDaFoto on layer CamadaDaFoto. If no snapshot exists, Fotografar renders that
 * copy once into the PNG cache before the copy is released or reparented under the root. Aspecto
 * blends the stages every frame and animates jets, while snapshots and outside sprites live in
 * static dictionaries keyed by map id and shared by all instances.
 */
using GarroTo;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace GarroTo.Servidor
{
    /// Uma foto do mapa chega primeiro, o desenho inteiro vai depois, quadro por quadro, e o
    /// mapa de verdade só aparece quando a última cópia passa
    internal sealed class MapaReal
    {
        /// <summary>
        /// Folder under Application.persistentDataPath that holds both PNG caches.
        /// </summary>
        private const string CasaDosDados = "GarroTo";
        /// <summary>
        /// The copy is built on this layer so the snapshot camera, whose culling mask is bit 31,
        /// sees only the copy.
        /// </summary>
        private const int CamadaDaFoto = 31;
        /// <summary>
        /// Sprites copied per Passo call; a 130-sprite map takes four calls (40, 40, 40, 10).
        /// </summary>
        private const int PorQuadro = 40;
        /// <summary>
        /// The copy is assembled around this point, and Fotografar places its camera relative to
        /// the same point.
        /// </summary>
        private static readonly Vector3 LugarDaFoto = new Vector3(6000f, 6000f, 0f);
        private readonly int _id;
        private readonly Rect _area;
        private readonly Transform _raiz;
        private readonly float _escala;
        /// <summary>
        /// Snapshot renderer, created in the constructor; its sprite stays null until a PNG is
        /// loaded or taken.
        /// </summary>
        private SpriteRenderer _foto;
        private GameObject _copia;
        /// <summary>
        /// Addressables handle, valid only while _pediu is true; Soltar releases it.
        /// </summary>
        private AsyncOperationHandle<GameObject> _pedido;
        /// <summary>
        /// Set by Pedir and cleared by Soltar; while true, Passo advances the load instead of
        /// starting one.
        /// </summary>
        private bool _pediu;
        /// <summary>
        /// Sticky: once set, Passo and PrepararFoto do nothing and Pronto reports true; Soltar does
        /// not clear it.
        /// </summary>
        private bool _falhou;
        private bool _copiando;
        private bool _pronto;
        /// <summary>
        /// True when the load was started only to take a snapshot, so the copy is dropped again if
        /// the map is still not visible.
        /// </summary>
        private bool _paraFoto;
        /// <summary>
        /// Index into _fila that persists across Passo calls while copying.
        /// </summary>
        private int _i;
        private readonly List<SpriteRenderer> _fila = new List<SpriteRenderer>();
        private readonly List<MeshRenderer> _malhas = new List<MeshRenderer>();
        private float _cheia;
        /// <summary>
        /// Label object, shown only while the camera is far (vai below 0.4).
        /// </summary>
        internal Transform Rotulo;
        /// <summary>
        /// Snapshot sprites by map id; an entry whose sprite was destroyed fails the Unity null
        /// check and is reloaded.
        /// </summary>
        private static readonly Dictionary<int, Sprite> _fotos = new Dictionary<int, Sprite>();
        private static readonly Dictionary<int, Sprite> _foras = new Dictionary<int, Sprite>();

        /// O PNG do lado de fora sai por mapa e versão: depois do primeiro corte o
        /// jogador não vê mais cálculo nenhum.
        private static readonly Dictionary<int, Task<(Color32[] px, int w, int h)>> _assando = new Dictionary<int, Task<(Color32[] px, int w, int h)>>();
        /// <summary>
        /// Ids whose outside art failed; nothing removes them, so they are not retried for the rest
        /// of the run.
        /// </summary>
        private static readonly HashSet<int> _foraFalhou = new HashSet<int>();
        /// <summary>
        /// Used both when baking planet pixels and for the planet's final scale in Aspecto, so the
        /// two stay in step.
        /// </summary>
        private const float ZoomDoPlaneta = 1.45f;
        private const float NoPlaneta = 14f;
        private SpriteRenderer _telhado;
        private SpriteRenderer _planeta;
        private SpriteRenderer _torre;
        private SpriteRenderer _portal;
        private SpriteRenderer _portalFrente;
        private SpriteRenderer _ceuDoPortal;
        private bool _foraFeito;
        private bool _planetaDeVerdade;

        /// <summary>
        /// The scale is clamped to 0.001 so a zero or negative size cannot collapse or mirror the
        /// map.
        /// </summary>
        internal void Mover(Vector3 onde, float tamanho = 1f)
        {
            if (_raiz == null) return;
            _raiz.localPosition = onde;
            _raiz.localScale = Vector3.one * Mathf.Max(0.001f, tamanho);
        }

        /// <summary>
        /// Checks the memory cache, then loads the PNG from Arquivo(id); any failure returns null
        /// without caching, so later calls try the disk again.
        /// </summary>
        internal static Sprite FotoDe(int id)
        {
            Sprite f;
            if (_fotos.TryGetValue(id, out f) && f != null) return f;
            try
            {
                if (!File.Exists(Arquivo(id))) return null;
                Texture2D tx = new Texture2D(2, 2, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
                if (ImageConversion.LoadImage(tx, File.ReadAllBytes(Arquivo(id)), true)) return _fotos[id] = Montar(tx);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Only these four ids have outside art; every other id skips that stage.
        /// </summary>
        private static bool TemFora(int id)
        {
            if (id == 0 || id == 2 || id == 4 || id == 5) return true;
            return false;
        }

        /// <summary>
        /// The game version is part of the name, so a new build misses the old file and bakes
        /// again.
        /// </summary>
        private static string ArquivoFora(int id)
        {
            return Path.Combine(Application.persistentDataPath, CasaDosDados, "nave-fora" + id + "-g-" + Application.version + ".png");
        }

        /// <summary>
        /// Ids 2 and 5 use the texture width as pixels per unit, making the sprite one unit wide at
        /// any resolution, so the planet renderer's localScale alone sets its size; a 720 px image
        /// is exactly 1 unit.
        /// </summary>
        private static Sprite SpriteFora(Texture2D tx, int id)
        {
            tx.wrapMode = TextureWrapMode.Clamp;
            Sprite s = Sprite.Create(tx, new Rect(0, 0, tx.width, tx.height), new Vector2(.5f, .5f), id == 2 || id == 5 ? tx.width : 100f, 0, SpriteMeshType.FullRect);
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }

        /// <summary>
        /// Non-blocking; callers poll it every frame. It checks, in order, the memory cache, a
        /// finished background bake, the PNG on disk, and finally starts a bake from the snapshot
        /// PNG. It returns null until a sprite exists.
        /// </summary>
        private static Sprite ForaDe(int id)
        {
            Sprite ja;
            if (_foras.TryGetValue(id, out ja) && ja != null) return ja;
            if (!TemFora(id) || _foraFalhou.Contains(id)) return null;
            try
            {
                Task<(Color32[] px, int w, int h)> pedido;
                Texture2D tx;
                if (_assando.TryGetValue(id, out pedido))
                {
                    // Bake still running; the caller tries again next frame.
                    if (!pedido.IsCompleted) return null;
                    _assando.Remove(id);
                    // IsFaulted is tested first, so Result is never read on a faulted task.
                    if (pedido.IsFaulted || pedido.Result.px == null) { _foraFalhou.Add(id); return null; }
                    var pr = pedido.Result;
                    // Building the texture has to happen here, on the calling thread, rather than
                    // inside the task.
                    tx = new Texture2D(pr.w, pr.h, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
                    tx.SetPixels32(pr.px);
                    tx.Apply();
                    // A failed write is ignored; the sprite is still cached and used for this
                    // session.
                    try { File.WriteAllBytes(ArquivoFora(id), ImageConversion.EncodeToPNG(tx)); } catch { }
                    return _foras[id] = SpriteFora(tx, id);
                }
                if (File.Exists(ArquivoFora(id)))
                {
                    Texture2D bx = new Texture2D(2, 2, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
                    if (ImageConversion.LoadImage(bx, File.ReadAllBytes(ArquivoFora(id)), true)) return _foras[id] = SpriteFora(bx, id);
                }
                // Without a snapshot there is nothing to bake from; this returns null without
                // marking failure, so it works once Fotografar has saved one.
                if (!File.Exists(Arquivo(id))) return null;
                Texture2D txx = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                if (!ImageConversion.LoadImage(txx, File.ReadAllBytes(Arquivo(id)), false)) { _foraFalhou.Add(id); return null; }
                // Pixels are copied into a managed array before the texture is destroyed, so the
                // task touches only arrays, sizes and colours.
                Color32[] px = txx.GetPixels32();
                int w = txx.width, h = txx.height;
                UnityEngine.Object.Destroy(txx);
                // c4 stays transparent except for id 2; ids 0 and 4 reuse c1 as c3.
                Color c1, c2, c3, c4 = new Color(0, 0, 0, 0);
                switch (id)
                {
                    case 0: c1 = new Color(.62f, .70f, .74f); c2 = new Color(.85f, .62f, .22f); c3 = c1; break;
                    case 4: c1 = new Color(.78f, .25f, .24f); c2 = new Color(.95f, .88f, .75f); c3 = c1; break;
                    case 2: c1 = new Color(.27f, .21f, .36f); c2 = new Color(.50f, .41f, .58f); c3 = new Color(.78f, .66f, 1.0f); c4 = new Color(1.0f, .42f, .14f, 1f); break;
                    default: c1 = new Color(.04f, .30f, .45f); c2 = new Color(.10f, .52f, .60f); c3 = new Color(.50f, .95f, 1.0f); break;
                }
                _assando[id] = Task.Run(() =>
                {
                    // 2×2 box downsample weighted by alpha, so transparent texels do not darken
                    // colour. Two opaque red texels and two clear ones give r = 255 and a = 510/4
                    // = 127. With odd sizes the last row or column is dropped.
                    int mw = w / 2, mh = h / 2;
                    Color32[] mn = new Color32[mw * mh];
                    for (int y = 0; y < mh; y++) for (int x = 0; x < mw; x++)
                    {
                        int r = 0, g = 0, b = 0, a = 0;
                        for (int k = 0; k < 4; k++)
                        {
                            var p = px[(y * 2 + k / 2) * w + x * 2 + k % 2];
                            // The largest sums are 4·255·255 = 260100, well inside int.
                            r += p.r * p.a; g += p.g * p.a; b += p.b * p.a; a += p.a;
                        }
                        var q = new Color32();
                        if (a > 0) { q.r = (byte)(r / a); q.g = (byte)(g / a); q.b = (byte)(b / a); }
                        q.a = (byte)(a / 4);
                        mn[y * mw + x] = q;
                    }
                    // Id 4's image is 1024×640 and built without the map pixels.
                    if (id == 4) return (ArteDoCeu.PxDirigivel(1024, 640), 1024, 640);
                    if (id == 0) return (ArteDoCeu.PxCasco(mn, mw, mh, c1, c2, 7 + id), mw, mh);
                    // Planet ids produce a square 720 px image, passing whether the id is 5 and
                    // the accent colour c4.
                    return (ArteDoCeu.PxPlanetaDoMapa(mn, mw, mh, 720, c1, c2, c3, 31 + id, ZoomDoPlaneta, id == 5, c4), 720, 720);
                });
            }
            catch (Exception e)
            {
                // Covers errors while setting up; errors inside the task show up later as
                // IsFaulted.
                _foraFalhou.Add(id);
                Plugin.Registro.LogWarning("[fila] lado de fora " + id + ": " + e.GetType().Name + ": " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns true while preparation is still pending. A missing snapshot is first looked for
        /// on disk, and if still absent Passo is driven with visto false, so a snapshot-only load
        /// proceeds. Otherwise it returns true while the outside art is still baking, and false
        /// once it is ready, failed or not needed.
        /// </summary>
        internal bool PrepararFoto()
        {
            if (_falhou) return false;
            if (_foto != null && _foto.sprite == null)
            {
                MostrarFoto();
                if (_foto.sprite == null) Passo(false, true);
                return true;
            }
            if (!TemFora(_id) || _foraFalhou.Contains(_id)) return false;
            return ForaDe(_id) == null;
        }

        /// <summary>
        /// A null sprite is allowed; the roof is created empty and filled later.
        /// </summary>
        private static SpriteRenderer Desenho(Transform pai, Sprite s, Vector3 pos, Vector3 escala, Color cor, int ordem)
        {
            GameObject o = new GameObject("BelreRenNave_Fora") { layer = 0 };
            o.transform.SetParent(pai, false);
            o.transform.localPosition = pos;
            o.transform.localScale = escala;
            SpriteRenderer sp = o.AddComponent<SpriteRenderer>();
            sp.sprite = s;
            sp.color = cor;
            sp.sortingOrder = ordem;
            return sp;
        }

        /// <summary>
        /// Runs once, from the first Aspecto call. Negative sorting orders keep planet, tower and
        /// portal glow behind the snapshot, which keeps order 0, and the portal rim at 12 sits in
        /// front. Ids 2 and 5 start with a generated planet that Aspecto swaps for the baked one.
        /// </summary>
        private void FazerFora()
        {
            _foraFeito = true;
            switch (_id)
            {
                case 1:
                    _planeta = Desenho(_raiz, ArteDoCeu.Planeta(1, 11, new Color(.08f, .30f, .75f), new Color(.20f, .58f, .28f)), new Vector3(0, -3f, 2f), Vector3.one * 13f, Color.white, -6);
                    _torre = Desenho(_raiz, ArteDoCeu.FazerSprite(ArteDoCeu.PxTorre(256), 256), new Vector3(0, 1.9f, 1.6f), new Vector3(4.4f, 6f, 1f), Color.white, -5);
                    break;
                case 2:
                    _planeta = Desenho(_raiz, ArteDoCeu.Planeta(2, 21, new Color(.36f, .24f, .62f), new Color(.95f, .92f, 1.0f)), new Vector3(0, 0, 2f), Vector3.one * NoPlaneta, Color.white, -6);
                    break;
                case 4:
                    _portal = Desenho(_raiz, ArteDaNave.Brilho(), new Vector3(0, 0, 3f), new Vector3(21f, 17f, 1f), new Color(1f, .55f, .20f, .75f), -8);
                    _ceuDoPortal = Desenho(_raiz, ArteDoCeu.Disco(), new Vector3(0, 0, 2.6f), new Vector3(15.5f, 12.4f, 1f), new Color(.35f, .68f, .95f), -7);
                    _portalFrente = Desenho(_raiz, ArteDoCeu.Aro(), new Vector3(0, 0, .2f), new Vector3(17f, 13.7f, 1f), new Color(1f, .72f, .35f), 12);
                    break;
                case 5:
                    _planeta = Desenho(_raiz, ArteDoCeu.Planeta(1, 51, new Color(.05f, .45f, .55f), new Color(.93f, .66f, .30f)), new Vector3(0, 0, 2f), Vector3.one * 13.5f, Color.white, -6);
                    break;
            }
            // The roof is a child of the snapshot, so it follows the snapshot's scale and offset.
            if (_id == 0 || _id == 4)
                _telhado = Desenho(_foto.transform, null, new Vector3(0, 0, -0.1f), Vector3.one, Color.white, 1);
        }

        /// <summary>
        /// Called every frame with the camera and an animation phase. vai is the product of two
        /// ramps: camera size from 13 down to 7, and planar distance from 15 down to 9. k is its
        /// smoothstep. Size 10 at distance 9 gives vai = 0.5 and k = 0.5·0.5·(3−1) = 0.5.
        /// </summary>
        internal void Aspecto(Camera cam, float fase)
        {
            if (_raiz == null || _foto == null || cam == null) return;
            if (!_foraFeito) FazerFora();
            // The Vector2 cast drops z, so only planar distance counts.
            float dist = ((Vector2)(cam.transform.position - _raiz.position)).magnitude;
            float vai = Mathf.InverseLerp(13f, 7f, cam.orthographicSize) * Mathf.InverseLerp(15f, 9f, dist);
            float k = vai * vai * (3f - 2f * vai);
            // Waits for the snapshot sprite, since the roof is scaled so its width matches the
            // snapshot's width.
            if (_telhado != null && _telhado.sprite == null && _foto.sprite != null)
            {
                Sprite fora = ForaDe(_id);
                if (fora != null) { _telhado.sprite = fora; _telhado.transform.localScale = Vector3.one * (_foto.sprite.bounds.size.x / fora.bounds.size.x); }
            }
            if (_planeta != null && (_id == 2 || _id == 5) && !_planetaDeVerdade)
            {
                Sprite planeta = ForaDe(_id);
                if (planeta != null) { _planeta.sprite = planeta; _planetaDeVerdade = true; }
            }
            float alfa = 1f, escala = 1f;
            Vector3 mv = Vector3.zero;
            switch (_id)
            {
                // The roof fades out as the camera closes in.
                case 0:
                    Alfa(_telhado, 1f - k);
                    break;
                case 1:
                    // The snapshot grows from half size and slides down from 6.3 units, while the
                    // planet sinks from −3 to −11 and the tower fades.
                    escala = Mathf.Lerp(.5f, 1f, k);
                    mv = new Vector3(0, Mathf.Lerp(6.3f, 0f, k), 0);
                    _planeta.transform.localPosition = new Vector3(0, Mathf.Lerp(-3f, -11f, k), 2f);
                    Alfa(_planeta, 1f);
                    Alfa(_torre, 1f - k);
                    break;
                case 4:
                    escala = Mathf.Lerp(.82f, 1f, k);
                    // Until the roof art exists alfa stays 1, so the snapshot stays visible. Once
                    // it exists the snapshot reaches full alpha at k = 0.5.
                    if (_telhado.sprite != null)
                        alfa = Mathf.Clamp01(k * 2f);
                    mv = new Vector3(0, Mathf.Sin(fase * .9f) * .15f * (1f - k), 0);
                    Alfa(_telhado, 1f - k);
                    Alfa(_portal, .75f * (1f - k));
                    Alfa(_portalFrente, 1f - k);
                    // The rim pulses 2% and, like the sky disc, grows to 2.2 times its size at k =
                    // 1.
                    _portalFrente.transform.localScale = new Vector3(17f, 13.7f, 1f) * (1f + .02f * Mathf.Sin(fase * 2.3f) + 1.2f * k);
                    _ceuDoPortal.transform.localScale = new Vector3(15.5f, 12.4f, 1f) * (1f + 1.2f * k);
                    break;
                default:
                    // O planeta assenta no tamanho do mapa de verdade
                    Alfa(_planeta, 1f);
                    // Width 40 at escala 0.25 ends at 40·0.25·1.14·1.45 ≈ 16.5.
                    _planeta.transform.localScale = Vector3.one * Mathf.Lerp(14f, _area.width * _escala * 1.14f * ZoomDoPlaneta, k);
                    alfa = k;
                    break;
            }
            _foto.color = new Color(1, 1, 1, alfa);
            _foto.enabled = alfa > 0.01f;
            // Refitted every frame so the snapshot spans the area width in world units, times the
            // zoom factor; the offset mv keeps z at 1.
            if (_foto.sprite != null)
            {
                float w = _area.width * _escala;
                float s = w / _foto.sprite.bounds.size.x * escala;
                _foto.transform.localScale = new Vector3(s, s, 1f);
                _foto.transform.localPosition = mv + new Vector3(0, 0, 1f);
            }
            if (_copia != null && _pronto)
            {
                // The live copy is shown only when nearly fully zoomed. Except for ids 0 and 1,
                // the camera size must also be under a third of the scaled map height: height 30
                // at escala 1 needs a size below 9.9.
                bool real = vai > .97f && (_id == 0 || _id == 1 || cam.orthographicSize < _area.height * _escala * .33f);
                if (_copia.activeSelf != real) _copia.SetActive(real);
            }
            // The extra flames show only while the live copy is hidden.
            Jatos(fase, k, _copia != null && _copia.activeSelf && _pronto);
            if (Rotulo != null && Rotulo.gameObject.activeSelf != (vai < 0.4f)) Rotulo.gameObject.SetActive(vai < 0.4f);
        }

        /// <summary>
        /// Null-safe; below 0.01 the renderer is disabled rather than drawn invisible.
        /// </summary>
        private static void Alfa(SpriteRenderer sr, float a)
        {
            if (sr == null) return;
            Color c = sr.color;
            c.a = a;
            sr.color = c;
            sr.enabled = a > 0.01f;
        }

        /// <summary>
        /// Failure counts as ready, so callers waiting on Pronto do not wait forever.
        /// </summary>
        internal bool Pronto => _pronto || _falhou;
        internal bool Ocupado => _pediu && !_pronto && !_falhou;
        /// <summary>
        /// Each copied jet keeps its base scale, so the jitter multiplies the original instead of
        /// compounding frame after frame.
        /// </summary>
        private readonly List<(Transform t, Vector3 escala)> _jatos = new List<(Transform t, Vector3 escala)>();
        private readonly List<Transform> _fogos = new List<Transform>();

        /// <summary>
        /// Creates the snapshot child at z 1 and shows a cached PNG if one exists; no prefab load
        /// starts until Passo.
        /// </summary>
        internal MapaReal(int id, Rect area, Transform raiz, float escala)
        {
            _id = id;
            _area = area;
            _raiz = raiz;
            _escala = escala;
            GameObject go = new GameObject("BelreRenNave_Foto") { layer = 0 };
            go.transform.SetParent(raiz, false);
            go.transform.localPosition = new Vector3(0, 0, 1f);
            _foto = go.AddComponent<SpriteRenderer>();
            MostrarFoto();
        }

        private static string Arquivo(int id)
        {
            return Path.Combine(Application.persistentDataPath, CasaDosDados, "nave-mapa" + id + "-d-" + Application.version + ".png");
        }

        /// <summary>
        /// Scales the sprite so its width equals area width × escala. A 1536 px snapshot at 100
        /// units is 15.36 wide; for width 40 and escala 0.5 the scale is 20/15.36 ≈ 1.30.
        /// </summary>
        private void MostrarFoto()
        {
            Sprite s = FotoDe(_id);
            if (s == null) return;
            _foto.sprite = s;
            float escala = _area.width * _escala / s.bounds.size.x;
            _foto.transform.localScale = new Vector3(escala, escala, 1f);
        }

        private static Sprite Montar(Texture2D tx)
        {
            tx.wrapMode = TextureWrapMode.Clamp;
            Sprite s = Sprite.Create(tx, new Rect(0, 0, tx.width, tx.height), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect);
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }

        /// <summary>
        /// State machine called each frame; visto means the map is visible, and podeCarregar
        /// permits starting a load. Steps: request, wait, list and create the copy, copy PorQuadro
        /// sprites per call, then copy meshes, take a missing snapshot, and reparent or release.
        /// eFoto is taken at entry and keeps a load alive while the snapshot is missing.
        /// </summary>
        internal void Passo(bool visto, bool podeCarregar)
        {
            if (_falhou) return;
            bool eFoto = _foto != null && _foto.sprite == null;
            if (!_pediu)
            {
                // A load started while not visible is marked snapshot-only.
                if ((visto || eFoto) && podeCarregar) Pedir(!visto);
                return;
            }
            // Nothing needs the copy any more, so it is released, even mid-copy.
            if (!visto && !_paraFoto && !eFoto)
            {
                Soltar();
                return;
            }
            if (!_copiando && !_pronto)
            {
                if (!_pedido.IsDone) return;
                if (_pedido.Status != AsyncOperationStatus.Succeeded || _pedido.Result == null)
                {
                    _falhou = true;
                    Plugin.Registro.LogWarning("[fila] o mapa " + _id + " não carregou");
                    return;
                }
                // Renderers are listed once, on the first call after the load finishes.
                Listar(_pedido.Result.transform);
                _copia = new GameObject("BelreRenNave_MapaDeVerdade") { layer = 0 };
                _copia.transform.position = LugarDaFoto;
                _copiando = true;
                _i = 0;
                return;
            }
            if (_copiando)
            {
                // Copied positions are made relative to the prefab root's position.
                Vector3 origem = _pedido.Result.transform.position;
                for (int k = 0; k < PorQuadro && _i < _fila.Count; k++, _i++)
                {
                    SpriteRenderer novo = FilaDaLiveNoJogo.CopiarDesenho(_fila[_i], _copia.transform, origem, CamadaDaFoto, Color.white);
                    // Jets are matched by name and registered for the flicker in Jatos.
                    if (EhJato(_fila[_i])) _jatos.Add((novo.transform, novo.transform.localScale));
                }
                if (_i < _fila.Count) return;
                // Meshes are few and are all copied in the final call.
                foreach (var mr in _malhas) CopiarMalha(mr, origem);
                _copiando = false;
                _pronto = true;
                Plugin.Registro.LogInfo("[fila] mapa " + _id + ": " + _fila.Count + " desenhos e " + _malhas.Count + " malhas");
                // Only when no snapshot existed at the start of this call.
                if (eFoto) Fotografar();
                // A snapshot-only load that is still not visible ends here.
                if (_paraFoto && !visto) { Soltar(); return; }
                // The copy leaves the snapshot layer, including inactive children.
                foreach (var t in _copia.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 0;
                _copia.transform.SetParent(_raiz, false);
                // Places the area centre on the root origin: centre (10, −5) at escala 0.5 gives
                // (−5, 2.5, 0.5).
                _copia.transform.localPosition = new Vector3(-_area.center.x * _escala, -_area.center.y * _escala, 0.5f);
                _copia.transform.localScale = new Vector3(_escala, _escala, _escala);
                _paraFoto = false;
            }
        }

        /// <summary>
        /// _pediu is set before anything can fail, and every failure sets _falhou, so Passo never
        /// retries a bad request.
        /// </summary>
        private void Pedir(bool paraFoto)
        {
            _pediu = true;
            _paraFoto = paraFoto;
            try
            {
                Il2CppSystem.Collections.Generic.List<AssetReference> refs = AmongUsClient.Instance.ShipPrefabs;
                // An id past the end of ShipPrefabs, or a null entry, fails at once.
                if (refs == null || _id >= refs.Count || refs[_id] == null) { _falhou = true; return; }
                _pedido = Addressables.LoadAssetAsync<GameObject>(refs[_id].RuntimeKey);
            }
            catch (Exception e)
            {
                _falhou = true;
                Plugin.Registro.LogWarning("[fila] mapa " + _id + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Sprites must be enabled, have a sprite, pass Serve, and be neither fog nor festive.
        /// Meshes must be enabled, have a material and a mesh, and carry no TextMeshPro. This
        /// guarantees the MeshFilter that CopiarMalha reads.
        /// </summary>
        private void Listar(Transform raiz)
        {
            _fila.Clear();
            _malhas.Clear();
            foreach (var sr in raiz.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sr == null || !sr.enabled || sr.sprite == null) continue;
                if (Serve(sr.transform, raiz) && !Nevoa(sr) && !DeFesta(sr.transform, raiz)) _fila.Add(sr);
            }
            foreach (var mr in raiz.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null || !mr.enabled || mr.sharedMaterial == null) continue;
                if (!Serve(mr.transform, raiz) || DeFesta(mr.transform, raiz) || mr.GetComponent<TMPro.TextMeshPro>() != null) continue;
                if (mr.GetComponent<MeshFilter>() is MeshFilter mf && mf != null && mf.sharedMesh != null) _malhas.Add(mr);
            }
        }

        /// <summary>
        /// Walks every ancestor to the scene root, not just up to the prefab root.
        /// </summary>
        private static bool DeCogumelo(Transform t)
        {
            while (t != null) { if (t.GetComponent<Mushroom>() != null) return true; t = t.parent; }
            return false;
        }

        /// <summary>
        /// Matches lowercase keywords in the renderer, sprite and parent names.
        /// </summary>
        private static bool EhJato(SpriteRenderer sr)
        {
            string n = (sr.name + " " + sr.sprite.name + " " + (sr.transform.parent != null ? sr.transform.parent.name : "")).ToLowerInvariant();
            return n.Contains("thruster") || n.Contains("jet") || n.Contains("flame") || n.Contains("exhaust")
                || n.Contains("enginefire") || n.Contains("engine-fire") || n.Contains("thrust") || n.Contains("propuls");
        }

        /// <summary>
        /// The per-index phase offsets keep jets out of sync: x varies about ±20% and y ±5%. For id
        /// 0, flame objects are created once at SaidasDoSkeld, converted like the copy offset;
        /// (−23.6, 1.0) with centre (0, 0) and escala 0.5 lands at (−11.8, 0.5, 1.4).
        /// </summary>
        private void Jatos(float fase, float k, bool real)
        {
            for (int i = 0; i < _jatos.Count; i++)
            {
                var (t, e) = _jatos[i];
                if (t == null) continue;
                t.localScale = new Vector3(e.x * (1f + .14f * Mathf.Sin(fase * 27f + i * 1.7f) + .06f * Mathf.Sin(fase * 61f + i)),
                                           e.y * (1f + .05f * Mathf.Sin(fase * 39f + i * 2.3f)), e.z);
            }
            if (_id != 0) return;
            if (_fogos.Count == 0)
            {
                foreach (var p in SaidasDoSkeld)
                {
                    Transform o = new GameObject("BelreRenNave_Fogo") { layer = 0 }.transform;
                    o.SetParent(_raiz, false);
                    o.localPosition = new Vector3((p.x - _area.center.x) * _escala, (p.y - _area.center.y) * _escala, 1.4f);
                    Transform tr = Desenho(o, ArteDaNave.De("fogo"), new Vector3(-.95f, 0, 0), new Vector3(.62f, .75f, 1f), Color.white, -3).transform;
                    tr.localRotation = Quaternion.identity;
                    Desenho(o, ArteDaNave.Brilho(), new Vector3(-.5f, 0, .1f), new Vector3(2.4f, 1.3f, 1f), new Color(.30f, .75f, 1f, .5f), -4);
                    _fogos.Add(o);
                }
            }
            for (int i = 0; i < _fogos.Count; i++)
            {
                if (_fogos[i] == null) continue;
                _fogos[i].localScale = new Vector3(1f + .22f * Mathf.Sin(fase * 23f + i * 2f) + .1f * Mathf.Sin(fase * 57f + i),
                                                   1f + .07f * Mathf.Sin(fase * 31f + i), 1f);
                // Flames show while the live copy is hidden, or always if no jets were found in
                // it.
                bool mostrar = !real || _jatos.Count == 0;
                if (_fogos[i].gameObject.activeSelf != mostrar) _fogos[i].gameObject.SetActive(mostrar);
            }
        }

        /// <summary>
        /// Any ancestor name with a festive keyword, up to but excluding raiz, excludes the
        /// renderer.
        /// </summary>
        private static bool DeFesta(Transform t, Transform raiz)
        {
            while (t != null && t != raiz)
            {
                string n = t.name.ToLowerInvariant();
                if (n.Contains("helloween") || n.Contains("halloween") || n.Contains("birthday") || n.Contains("party")
                    || n.Contains("holiday") || n.Contains("decor") || n.Contains("xmas") || n.Contains("christmas")
                    || n.Contains("anniversary") || n.Contains("confetti") || n.Contains("balloon")) return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Excluded by name keywords, or when under a Mushroom and wider than 2 units, judged by
        /// bounds or by sprite width times world scale.
        /// </summary>
        private static bool Nevoa(SpriteRenderer sr)
        {
            string n = (sr.name + " " + sr.sprite.name).ToLowerInvariant();
            if (n.Contains("spore") || n.Contains("mist") || n.Contains("cloudmask")) return true;
            return DeCogumelo(sr.transform) && (sr.bounds.size.x > 2f || sr.sprite.bounds.size.x * Mathf.Abs(sr.transform.lossyScale.x) > 2f);
        }

        /// <summary>
        /// The layer test looks at the object itself only. The ancestor walk drops inactive
        /// branches, which GetComponentsInChildren(true) includes, along with anything under a
        /// player component; raiz itself is not checked.
        /// </summary>
        private static bool Serve(Transform t, Transform raiz)
        {
            switch (t.gameObject.layer)
            {
                case 5: case 10: case 16: case 17: return false;
            }
            while (t != null && t != raiz)
            {
                if (!t.gameObject.activeSelf || t.GetComponent<PoolablePlayer>() != null || t.GetComponent<PlayerControl>() != null) return false;
                t = t.parent;
            }
            return true;
        }

        /// <summary>
        /// World position relative to origin becomes the local position under _copia, and world
        /// scale the local scale. The mesh and materials are shared, not duplicated.
        /// </summary>
        private void CopiarMalha(MeshRenderer mr, Vector3 origem)
        {
            GameObject g = new GameObject(mr.name) { layer = CamadaDaFoto };
            g.transform.SetParent(_copia.transform, false);
            g.transform.localPosition = mr.transform.position - origem;
            g.transform.localRotation = mr.transform.rotation;
            g.transform.localScale = mr.transform.lossyScale;
            g.AddComponent<MeshFilter>().sharedMesh = mr.GetComponent<MeshFilter>().sharedMesh;
            MeshRenderer novo = g.AddComponent<MeshRenderer>();
            novo.sharedMaterials = mr.sharedMaterials;
            novo.sortingOrder = mr.sortingOrder;
        }

        /// <summary>
        /// Renders the copy once with a disabled camera whose mask 0x80000000 is bit 31, matching
        /// CamadaDaFoto. The camera sits at LugarDaFoto plus the area centre, with orthographic
        /// size half the area height, so the area fills the texture. A 40×30 area gives 1536×1152.
        /// </summary>
        private void Fotografar()
        {
            RenderTexture rt = null;
            GameObject camObj = null;
            try
            {
                const int Largura = 1536;
                int w = Largura, h = Mathf.RoundToInt(Largura * _area.height / _area.width);
                rt = new RenderTexture(w, h, 24);
                camObj = new GameObject("BelreRenNave_CamDaFoto");
                camObj.transform.position = LugarDaFoto + new Vector3(_area.center.x, _area.center.y, -60f);
                Camera cam = camObj.AddComponent<Camera>();
                cam.enabled = false;
                cam.orthographic = true;
                cam.orthographicSize = _area.height / 2f;
                cam.cullingMask = unchecked((int)0x80000000);
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0, 0, 0, 0);
                cam.farClipPlane = 300f;
                cam.targetTexture = rt;
                cam.Render();
                // The active render target is restored after reading.
                RenderTexture ant = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D tx = new Texture2D(w, h, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
                tx.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                RenderTexture.active = ant;
                cam.targetTexture = null;
                Color32[] px = tx.GetPixels32();
                // Fades the border using a power-5 superellipse distance d. Alpha is multiplied by
                // (1−d)/0.1, clamped, so d = 0.95 halves it and d ≥ 1 clears it. Pixels with both
                // dx and dy under 0.77 have d at most about 0.884, so skipping them changes
                // nothing.
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        float dx = System.Math.Abs(x * 2f / w - 1f), dy = System.Math.Abs(y * 2f / h - 1f);
                        if (dx < 0.77f && dy < 0.77f) continue;
                        float d = (float)System.Math.Pow(dx * dx * dx * dx * dx + dy * dy * dy * dy * dy, 1.0 / 5);
                        if (d < 0.9f) continue;
                        int i = y * w + x;
                        Color32 p = px[i];
                        p.a = (byte)(p.a * System.Math.Max(0, System.Math.Min(1, (1f - d) / 0.1f)));
                        px[i] = p;
                    }
                if (_id == 2)
                {
                    // O chão é escuro de propósito e sobe até o horizonte: funde no céu
                    for (int y = (int)(h * 0.62f); y < h; y++)
                        for (int x = 0; x < w; x++)
                        {
                            Color32 p = px[y * w + x];
                            int m = System.Math.Max(p.r, System.Math.Max(p.g, p.b));
                            // Brightness 24 or less becomes transparent and 46 or more is
                            // untouched; m = 35 keeps 11/22, half the alpha.
                            if (m < 46) { p.a = (byte)(p.a * System.Math.Max(0, m - 24) / (46 - 24)); px[y * w + x] = p; }
                        }
                }
                tx.SetPixels32(px);
                // Mipmaps are rebuilt and the texture stays readable, which EncodeToPNG needs.
                tx.Apply(true, false);
                _fotos[_id] = Montar(tx);
                // A failed save is only logged; the sprite stays cached for this session.
                try { string caminho = Arquivo(_id); Directory.CreateDirectory(Path.GetDirectoryName(caminho)); File.WriteAllBytes(caminho, ImageConversion.EncodeToPNG(tx)); }
                catch (Exception e) { Plugin.Registro.LogWarning("[fila] guardar a foto do mapa: " + e.GetType().Name); }
                MostrarFoto();
            }
            catch (Exception e)
            {
                Plugin.Registro.LogWarning("[fila] fotografar o mapa: " + e.GetType().Name + ": " + e.Message);
                _falhou = true;
            }
            finally
            {
                if (camObj != null) UnityEngine.Object.Destroy(camObj);
                if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
            }
        }

        /// <summary>
        /// Destroys the copy and releases the Addressables handle, leaving the state so Passo can
        /// request again. _falhou and the flames under the root are kept.
        /// </summary>
        internal void Soltar()
        {
            if (_copia != null) UnityEngine.Object.Destroy(_copia);
            _copia = null;
            _jatos.Clear();
            _fila.Clear();
            _malhas.Clear();
            if (_pediu) { try { if (_pedido.IsValid()) Addressables.Release(_pedido); } catch { } }
            _pediu = _copiando = _pronto = _paraFoto = false;
        }

        /// <summary>
        /// Map-space points for the flames, converted to root space in Jatos.
        /// </summary>
        private static readonly Vector2[] SaidasDoSkeld =
        {
            new Vector2(-23.6f, 1.0f), new Vector2(-23.9f, -4.7f), new Vector2(-23.6f, -12.2f)
        };
    }
}
