/*
 * Builds a 3D version of the player's outfit around a 3D body by rendering each visible outfit
 * sprite to a small texture and wrapping that picture onto shells offset from body and leg meshes.
 * Atualizar runs every update: it picks the skin, visor and hat sprites, gets a cached or new Foto
 * through FotoDe and Fotografar, then hands it to Pintar for each Casca and to Chapeu for the hat.
 * Photos are shared statically across instances in a dictionary, and shells only recompute UVs and
 * colours when the photo object or alpha changes. Esconder hides everything without freeing it;
 * Destruir frees the meshes and materials this instance owns.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace JalveTro
{
    /// <summary>
    /// A roupa que o jogador usa, vestindo o corpo de 3D. Cada peça do figurino é
    /// FOTOGRAFADA do jeito que o jogo a desenha e colada numa casca de malha em
    /// volta do corpo: a arte pela textura e os tons de frente e de costas pela
    /// cor dos vértices.
    /// </summary>
    internal sealed class Roupa3D
    {
        /// <summary>Uma foto do figurino, com onde está cada desenho no mundo.</summary>
        private sealed class Foto
        {
            /// <summary>
            /// Render of the sprite; null when the capture threw.
            /// </summary>
            public Texture2D Tex;
            /// <summary>
            /// World rectangle the render covers, used by Uv to map world points into texture
            /// space.
            /// </summary>
            public Rect Mundo;
            /// <summary>
            /// Render size in pixels, each between 8 and 256.
            /// </summary>
            public int W, H;
            /// <summary>
            /// Managed copy of the pixels, row 0 at the bottom, indexed as y * W + x.
            /// </summary>
            public Color32[] Px;
            /// <summary>
            /// Per-row averaged tones for the front and back of the outfit; fully transparent for
            /// rows with no opaque pixel.
            /// </summary>
            public Color[] Frente, Tras;
            /// <summary>
            /// True when no row had an opaque pixel or the capture failed; Pintar and Chapeu then
            /// hide their meshes.
            /// </summary>
            public bool Vazia;
        }

        /// <summary>A câmera que fotografa os desenhos da roupa.</summary>
        private static Camera _camFoto;
        /// <summary>
        /// Photos keyed by sprite pointer, flip and colour key (see FotoDe); cleared wholesale once
        /// it passes 400 entries.
        /// </summary>
        private static readonly Dictionary<long, Foto> _fotos = new Dictionary<long, Foto>();

        /// <summary>O material de cor por vértice das cascas e do chapéu.</summary>
        private static Material MatCor
        {
            get
            {
                // Created lazily on first use; if the shader lookup fails this stays null and
                // Pintar and Chapeu hide all shells and the hat.
                if (_matCor == null)
                {
                    var s = Materiais.Achar("ProBuilder/UnlitVertexColor");
                    if (s != null)
                        _matCor = new Material(s) { name = "JalveTro_RoupaCor", hideFlags = HideFlags.HideAndDontSave, renderQueue = 2450 };
                }
                return _matCor;
            }
        }
        private static Material _matCor;

        /// <summary>
        /// Fotografa um desenho da roupa como o jogo o desenha (tamanho próprio, não o da tela),
        /// e mede, linha por linha, o tom das duas pontas opacas.
        /// </summary>
        private static Foto Fotografar(SpriteRenderer r, bool frenteDireita)
        {
            var f = new Foto();
            try
            {
                var bounds = r.bounds;
                // 170 pixels per world unit, clamped: a sprite 0.5 by 0.8 units gives 85 by 136
                // pixels; one 3 units wide is capped at 256.
                f.W = Mathf.Clamp(Mathf.CeilToInt(bounds.size.x * 170f), 8, 256);
                f.H = Mathf.Clamp(Mathf.CeilToInt(bounds.size.y * 170f), 8, 256);
                // Kept so later lookups know which world point each pixel came from.
                f.Mundo = Rect.MinMaxRect(bounds.min.x, bounds.min.y, bounds.max.x, bounds.max.y);

                // The capture camera is made once and kept across scene loads; it is reused by
                // every Fotografar call.
                if (_camFoto == null)
                {
                    var go = new GameObject("JalveTro_FotoDaRoupa") { hideFlags = HideFlags.HideAndDontSave };
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _camFoto = go.AddComponent<Camera>();
                    // Desligada: só renderiza quando chamada.
                    _camFoto.enabled = false;
                    _camFoto.orthographic = true;
                    // Fundo totalmente transparente.
                    _camFoto.clearFlags = CameraClearFlags.SolidColor;
                    _camFoto.backgroundColor = new Color(0, 0, 0, 0);
                    _camFoto.nearClipPlane = 0.01f;
                    _camFoto.farClipPlane = 200f;
                    _camFoto.allowHDR = false;
                    _camFoto.allowMSAA = false;
                }

                // The 16-bit depth buffer lets the camera clear and depth-test; the temporary
                // texture is released after the pixels are read.
                var rt = RenderTexture.GetTemporary(f.W, f.H, 16, RenderTextureFormat.ARGB32);
                // Layer and mask are saved so the finally block can put the sprite back exactly as
                // the game had it.
                int camadaOriginal = r.gameObject.layer;
                var mascOriginal = r.maskInteraction;
                try
                {
                    // O desenho vai, só nesta renderização, para uma camada própria.
                    r.gameObject.layer = Espaco.CamadaMaos == Espaco.Camada ? Espaco.Camada : Espaco.CamadaMaos;
                    // Sem a máscara do sprite, só nesta renderização (o desenho do jogo segue o mesmo).
                    r.maskInteraction = SpriteMaskInteraction.None;
                    // Only the layer the sprite was just moved to is rendered, so nothing else in
                    // the scene lands in the photo.
                    _camFoto.cullingMask = 1 << r.gameObject.layer;
                    // The camera sits 50 units behind the sprite along -z and, with identity
                    // rotation, looks toward +z at it; the far plane of 200 covers that distance.
                    _camFoto.transform.SetPositionAndRotation(new Vector3(bounds.center.x, bounds.center.y, r.transform.position.z - 50f),
                        Quaternion.identity);
                    // Half the bounds height fills the view vertically, and the aspect from W/H
                    // stretches the width to match, so the sprite fills the render edge to edge.
                    _camFoto.orthographicSize = bounds.size.y * 0.5f;
                    _camFoto.aspect = f.W / (float)f.H;
                    _camFoto.targetTexture = rt;
                    _camFoto.Render();
                }
                finally
                {
                    // Runs even if Render throws, so the sprite never stays on the capture layer
                    // or loses its mask.
                    _camFoto.targetTexture = null;
                    r.gameObject.layer = camadaOriginal;
                    r.maskInteraction = mascOriginal;
                }

                // ReadPixels reads from whatever render texture is active, so rt is made active
                // for the read and the previous one is restored after.
                var antes = RenderTexture.active;
                RenderTexture.active = rt;
                var tex = new Texture2D(f.W, f.H, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.ReadPixels(new Rect(0, 0, f.W, f.H), 0, 0);
                // Regenerates the mipmaps that were requested in the constructor and leaves the
                // texture readable.
                tex.Apply(true, false);
                RenderTexture.active = antes;
                RenderTexture.ReleaseTemporary(rt);

                f.Tex = tex;
                // The copy into Px gives the row scans below and AlfaEm a plain array to index.
                var px = tex.GetPixels32();
                f.Px = new Color32[px.Length];
                for (int i = 0; i < px.Length; i++) f.Px[i] = px[i];

                f.Frente = new Color[f.H];
                f.Tras = new Color[f.H];
                int opacas = 0;
                // For each row, find the first and last pixel with alpha above 128; those bound
                // the opaque span of the drawing on that row.
                for (int y = 0; y < f.H; y++)
                {
                    int x0 = -1, x1 = -1;
                    for (int x = 0; x < f.W; x++)
                        if (f.Px[y * f.W + x].a > 128) { if (x0 < 0) x0 = x; x1 = x; }
                    if (x0 < 0)
                    {
                        f.Frente[y] = f.Tras[y] = new Color(0, 0, 0, 0);
                        continue;
                    }
                    opacas++;

                    int largura = x1 - x0 + 1;
                    // One third of the span, at least 1: a span of 30 pixels gives strips of 10 at
                    // each end, a span of 2 gives strips of 1.
                    int tira = Mathf.Max(1, largura / 3);
                    // Local function that averages the opaque, non-dark pixels of row y between a0
                    // and a1 inclusive, returning an opaque colour.
                    Color Media(int a0, int a1)
                    {
                        var c = Color.black;
                        int n = 0;
                        for (int x = a0; x <= a1; x++)
                        {
                            var p = f.Px[y * f.W + x];
                            if (p.a < 128) continue;
                            // A tira escura (contorno) não conta. Se sobrar nada além do
                            // contorno, fica cinza escuro.
                            if ((p.r + p.g + p.b) / 765f < 0.13f) continue;
                            c = c + (Color)p; n++;
                        }
                        // A strip made only of outline or transparent pixels falls back to dark
                        // gray.
                        if (n == 0) return new Color(0.10f, 0.10f, 0.10f, 1f);
                        c = c / n;
                        c.a = 1f;
                        return c;
                    }
                    // direita averages the rightmost strip and esquerda the leftmost. frenteDireita
                    // decides which of them becomes the front tone.
                    var direita = Media(x1 - tira + 1, x1);
                    var esquerda = Media(x0, x0 + tira - 1);
                    if (frenteDireita)  { f.Frente[y] = direita; f.Tras[y] = esquerda; }
                    else                { f.Frente[y] = esquerda; f.Tras[y] = direita; }
                }
                // An image with no opaque row is marked empty so it is never shown.
                f.Vazia = opacas == 0;
                string diag = r.name + " sprite=" + (r.sprite != null ? r.sprite.name : "-") + " " + f.W + "x" + f.H + " linhas opacas=" + opacas
                    + " shader=" + (r.sharedMaterial != null ? r.sharedMaterial.shader.name : "-") + " mascara=" + mascOriginal;
                // Only the first 40 captures are logged and, when a SalvarTeste callback is set,
                // only the first 24 textures are handed to it.
                if (_nFotos < 40) Plugin.Registro.LogInfo("[fp] foto da roupa " + (_nFotos + 1) + ": " + diag);
                if (SalvarTeste != null && _nFotos < 24)
                    SalvarTeste("roupa" + (_nFotos + 1).ToString("00") + "_" + r.name, tex);
                _nFotos++;
            }
            catch (Exception e)
            {
                Plugin.Registro.LogWarning("[fp] foto da roupa: " + e.Message);
                // Any failure leaves the photo marked empty rather than propagating, so one bad
                // sprite hides only its own shell.
                f.Vazia = true;
            }
            return f;
        }
        /// <summary>
        /// Optional callback that receives a name and each of the first 24 photo textures; when
        /// null nothing is passed on.
        /// </summary>
        public static Action<string, Texture2D> SalvarTeste;
        /// <summary>Quantas fotos já foram tiradas (limita o registro e os arquivos de teste).</summary>
        private static int _nFotos;

        /// <summary>
        /// A foto guardada de um desenho (por sprite, espelhamento e cor); se ainda não
        /// existe, é tirada agora.
        /// </summary>
        private static Foto FotoDe(SpriteRenderer r, bool frenteDireita, int corChave)
        {
            // Mixes the sprite's native pointer, the flip flag (7 or 3) and the colour key into
            // one long, so the same sprite flipped or recoloured gets its own photo.
            long chave = r.sprite.Pointer.ToInt64() * 31 + (r.flipX ? 7 : 3) + corChave * 1000003L;
            // Entries whose capture failed have no texture and are retaken on every call.
            if (_fotos.TryGetValue(chave, out var f) && f.Tex != null)
            {
                var b = r.bounds;
                // On a hit only the world rectangle is refreshed to where the sprite is now; the
                // pixels and tones are reused.
                f.Mundo = Rect.MinMaxRect(b.min.x, b.min.y, b.max.x, b.max.y);
                return f;
            }
            if (_fotos.Count > 400)
            {
                // All cached textures are destroyed before clearing, so any Foto still held by a
                // shell keeps its fields but its texture is gone.
                foreach (var v in _fotos.Values) Espaco.Destruir(v.Tex);
                _fotos.Clear();
            }
            f = Fotografar(r, frenteDireita);
            _fotos[chave] = f;
            return f;
        }

        /// <summary>
        /// Number of horizontal bands the hat drawing is cut into by FazerChapeu.
        /// </summary>
        private const int Linhas = 28;
        /// <summary>
        /// Shells for the body skin, the visor, and the left and right legs; the leg shells are
        /// null when no left leg was given.
        /// </summary>
        private readonly Casca _pele, _visor, _peleE, _peleD;
        private readonly Transform _corpoT;
        private GameObject _chapeuGo, _chapeuArteGo;
        private Mesh _chapeuMalha, _chapeuArte;
        private MeshRenderer _chapeuR;
        private Material _chapeuMat;
        private Vector3[] _chapeuBase;
        /// <summary>
        /// Per-vertex side weight for the hat art and the z centre of the ring each vertex belongs
        /// to.
        /// </summary>
        private float[] _chapeuLado, _chapeuCentroZ;
        /// <summary>
        /// _chapeuFoto is the photo the hat colours were last filled from; _chapeuFeitoDe is the
        /// photo the hat geometry was built from.
        /// </summary>
        private Foto _chapeuFoto, _chapeuFeitoDe;
        /// <summary>
        /// Starts at -1 so the first Chapeu call always fills the colours.
        /// </summary>
        private float _chapeuAlfa = -1f;

        public Roupa3D(Transform corpoT, Transform pernaE, Transform pernaD)
        {
            _corpoT = corpoT;
            // A pele da roupa fica um pouco afastada do corpo; o visor, um pouco mais.
            _pele = NovaCasca(corpoT, MoldeTripulante.Corpo, Vector3.zero, "pele", 0.003f, 0.006f);
            // The visor shell is pushed further out than the skin so it draws over it.
            _visor = NovaCasca(corpoT, MoldeTripulante.Corpo, Vector3.zero, "visor", 0.008f, 0.010f);
            // Do visor só a frente aparece.
            _visor.SoFrente = true;
            // Both leg shells are made only when the left leg exists; the right leg is not checked
            // separately.
            if (pernaE != null)
            {
                // The leg's local position is added to its base vertices so leg vertices are
                // expressed in the same frame as the body when mapped onto the photo.
                _peleE = NovaCasca(pernaE, MoldeTripulante.Perna, pernaE.localPosition, "peleE", 0.003f, 0.006f);
                _peleD = NovaCasca(pernaD, MoldeTripulante.Perna, pernaD.localPosition, "peleD", 0.003f, 0.006f);
            }
        }

        /// <summary>O molde afastado ao longo das normais: a pele corre por cima do corpo do jogador.</summary>
        private static Mesh Copia(Mesh molde, float grossura, string nome)
        {
            // Each vertex is moved along its normal by grossura, so the copy is the molde inflated
            // by that thickness.
            var v0 = molde.vertices;
            var n0 = molde.normals;
            int n = v0.Length;
            var v = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(n);
            for (int i = 0; i < n; i++) v[i] = v0[i] + n0[i] * grossura;
            // The copy shares the molde's triangles and starts with zeroed UVs and colours, which
            // Pintar fills later.
            var m = new Mesh
            {
                name = nome,
                hideFlags = HideFlags.HideAndDontSave,
                vertices = v,
                triangles = molde.triangles,
                uv = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(n),
                colors32 = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(n),
            };
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Uma casca da roupa: a malha de cor e a malha da arte.</summary>
        private static Casca NovaCasca(Transform pai, Mesh molde, Vector3 desloca, string nome, float gCor, float gArte)
        {
            var c = new Casca();
            var v0 = molde.vertices;
            var n0 = molde.normals;
            int n = v0.Length;
            c.Base = new Vector3[n];
            c.Lado = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Base keeps the unoffset molde position (plus any leg displacement); Pintar uses
                // it, not the inflated vertices, to find UVs.
                c.Base[i] = v0[i] + desloca;
                // Barriga e lombo da malha (|n.x| < 0,25) ficam sem arte; a borda entra macia.
                c.Lado[i] = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 0.62f, Mathf.Abs(n0[i].x)));
            }
            // Two inflated copies: the colour layer at gCor and the art layer slightly further out
            // at gArte, so the art draws over the colour.
            c.Cor = Copia(molde, gCor, "JalveTro_RoupaCor_" + nome);
            c.Arte = Copia(molde, gArte, "JalveTro_RoupaArte_" + nome);

            // A malha da cor usa o material compartilhado; a da arte leva um material próprio.
            c.GoCor = Espaco.Objeto(nome + "_cor", pai);
            c.GoCor.AddComponent<MeshFilter>().sharedMesh = c.Cor;
            var rc = c.GoCor.AddComponent<MeshRenderer>();
            rc.sharedMaterial = MatCor;
            rc.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rc.receiveShadows = false;

            c.GoArte = Espaco.Objeto(nome + "_arte", pai);
            c.GoArte.AddComponent<MeshFilter>().sharedMesh = c.Arte;
            c.RArte = c.GoArte.AddComponent<MeshRenderer>();
            c.MatArte = Materiais.Sprite(Color.white, "JalveTro_RoupaArte_" + nome);
            c.RArte.sharedMaterial = c.MatArte;
            c.RArte.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            c.RArte.receiveShadows = false;
            // Sorting order of the art layer; the hat art uses -30490.
            c.RArte.sortingOrder = -30500;
            // Both objects start hidden; Pintar turns them on only once a usable photo is applied.
            c.GoCor.SetActive(false);
            c.GoArte.SetActive(false);
            return c;
        }

        /// <summary>
        /// O maior desenho ligado e visível entre os renderizadores de uma peça.
        /// Se existir um com o nome preferido, vence.
        /// </summary>
        private static SpriteRenderer Achar(Component c, string preferido)
        {
            if (c == null) return null;
            SpriteRenderer melhor = null;
            float melhorArea = -1f;
            // Inactive children are included in the search but Ligado then drops any that are not
            // enabled, active in the hierarchy, with a sprite and visible alpha.
            foreach (var sr in c.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sr == null || !Ligado(sr)) continue;
                // The first visible renderer with the preferred name wins at once, regardless of
                // size.
                if (preferido != null && sr.name == preferido) return sr;
                float area = 0f;
                try
                {
                    var s = sr.bounds.size;
                    area = s.x * s.y;
                }
                catch { }
                if (area > melhorArea) { melhorArea = area; melhor = sr; }
            }
            return melhor;
        }

        private static bool Ligado(SpriteRenderer r)
        {
            // Alpha at or below 0.02 counts as hidden; any exception while reading the renderer
            // also counts as hidden.
            try { return r != null && r.enabled && r.gameObject.activeInHierarchy && r.sprite != null && r.color.a > 0.02f; }
            catch { return false; }
        }

        /// <summary>Diagnóstico: quais sprites da roupa o jogo está mostrando agora.</summary>
        public string Diag(CosmeticsLayer cos)
        {
            // Lists every sprite renderer under the slot with '+' for visible or '-' for hidden,
            // followed by its sprite name or ∅.
            string D(Component c, string nome)
            {
                if (c == null) return nome + "=nulo";
                var sb = new System.Text.StringBuilder(nome + "[");
                foreach (var sr in c.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (sr == null) continue;
                    sb.Append(sr.name).Append(Ligado(sr) ? '+' : '-')
                        .Append(sr.sprite != null ? sr.sprite.name : "∅").Append(' ');
                }
                return sb.Append(']').ToString();
            }
            try
            {
                return D(cos.skin, "pele") + " " + D(cos.visor, "visor") + " " + D(cos.hat, "chapeu")
                    + " fotos=" + _fotos.Count + " volume=" + (_chapeuGo != null && _chapeuGo.activeSelf)
                    + (_chapeuBase != null ? "(" + _chapeuBase.Length + "v)" : "");
            }
            catch (Exception e) { return "diag roupa: " + e.Message; }
        }

        public void Atualizar(CosmeticsLayer cos, Vector2 ref2D, bool esquerda, float alfa,
                              bool aparece, int corChave)
        {
            // Called with aparece false or no cosmetics layer, every shell and the hat are hidden
            // and nothing else is touched.
            if (!aparece || cos == null) { Esconder(); return; }
            SpriteRenderer pele = null, visor = null, chapeu = null;
            // Each slot is looked up in its own try, so a failure in one leaves the others
            // working.
            try { pele = Achar(cos.skin, "layer"); } catch { }
            try { visor = Achar(cos.visor, "Image"); } catch { }
            try { chapeu = Achar(cos.hat, "FrontLayer"); } catch { }

            // Virado para a esquerda, o desenho entra espelhado.
            float s = esquerda ? -1f : 1f;
            // The leg shells reuse the skin photo; frenteDireita is true when facing right, so the
            // right strip of the drawing becomes the front tone.
            var fPele = Ligado(pele) ? FotoDe(pele, !esquerda, corChave) : null;
            Pintar(_pele, fPele, ref2D, s, alfa);
            Pintar(_peleE, fPele, ref2D, s, alfa);
            Pintar(_peleD, fPele, ref2D, s, alfa);
            Pintar(_visor, Ligado(visor) ? FotoDe(visor, !esquerda, corChave) : null, ref2D, s, alfa);
            Chapeu(Ligado(chapeu) ? FotoDe(chapeu, !esquerda, corChave) : null, ref2D, s, alfa);
        }

        /// <summary>Onde um ponto do mundo cai na textura.</summary>
        private static Vector2 Uv(Foto f, float x, float y)
        {
            // Linear map from the photo's world rectangle to 0..1: with xMin 1 and width 0.5, x =
            // 1.25 gives u = 0.5; points outside give values outside 0..1.
            return new Vector2((x - f.Mundo.xMin) / f.Mundo.width, (y - f.Mundo.yMin) / f.Mundo.height);
        }

        private static byte AlfaEm(Foto f, Vector2 uv)
        {
            // UVs outside the picture read as transparent.
            int px = Mathf.FloorToInt(uv.x * f.W), py = Mathf.FloorToInt(uv.y * f.H);
            if (px < 0 || py < 0 || px >= f.W || py >= f.H) return 0;
            return f.Px[py * f.W + px].a;
        }

        /// <summary>
        /// Cola a foto da roupa na casca: a arte pela textura, nos lados da malha; a cor
        /// pelos vértices, misturando o tom de costas e o de frente pela profundidade,
        /// só onde o desenho é opaco.
        /// </summary>
        private static void Pintar(Casca c, Foto f, Vector2 ref2D, float s, float alfa)
        {
            // Null shells are the leg shells of a body without legs.
            if (c == null) return;
            if (f == null || f.Vazia || f.Tex == null || MatCor == null)
            {
                if (c.GoCor.activeSelf) c.GoCor.SetActive(false);
                if (c.GoArte.activeSelf) c.GoArte.SetActive(false);
                return;
            }

            // The mesh data is rebuilt only when a different photo object arrives or alpha moves
            // by more than 0.01; otherwise the current UVs and colours stay.
            if (f != c.Ultima || Mathf.Abs(alfa - c.Alfa) > 0.01f)
            {
                c.Ultima = f;
                c.Alfa = alfa;
                int n = c.Base.Length;
                var uvs = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(n);
                var cores = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(n);
                var corCor = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(n);
                for (int i = 0; i < n; i++)
                {
                    var v = c.Base[i];
                    // The body's depth axis (z) maps to screen x, flipped by s when facing left,
                    // and the body's y maps to screen y, both relative to ref2D.
                    var uv = Uv(f, ref2D.x + s * v.z, ref2D.y + v.y);
                    uvs[i] = uv;

                    // Art alpha follows the side weight, so the art shows on the flanks and fades
                    // out toward belly and back.
                    byte ca = (byte)Mathf.RoundToInt(255 * c.Lado[i] * alfa);
                    cores[i] = new Color32(255, 255, 255, ca);

                    // A cor só aparece onde o desenho é opaco (um pouco para dentro da linha);
                    // no visor, só na frente.
                    bool frente = AlfaEm(f, new Vector2(Mathf.Lerp(uv.x, 0.5f, 0.18f), uv.y)) > 120;
                    // For the visor, vertices with z below 0.08 never get colour, leaving only the
                    // front.
                    if (c.SoFrente && v.z < 0.08f) frente = false;

                    // The row of tones is chosen by the vertex's V, clamped to the picture's rows.
                    int linha = Mathf.Clamp(Mathf.FloorToInt(uv.y * f.H), 0, f.H - 1);
                    // z from -0.25 to 0.25 blends from the back tone to the front tone; beyond
                    // that range it stays at one of them.
                    float prof = Mathf.InverseLerp(-0.25f, 0.25f, v.z);
                    var cor = Color.Lerp(f.Tras[linha], f.Frente[linha], prof);
                    // Mais escuro embaixo e para trás.
                    float sombra = Mathf.Lerp(0.78f, 1f, Mathf.Clamp01(v.y / 0.6f))
                                 * Mathf.Lerp(0.85f, 1f, prof);
                    cor *= sombra;
                    cor.a = frente ? alfa : 0f;
                    corCor[i] = cor;
                }
                // Art mesh gets UVs and the side-weighted white; the colour mesh gets the shaded
                // tones.
                c.Arte.uv = uvs;
                c.Arte.colors32 = cores;
                c.Cor.colors32 = corCor;
                c.MatArte.mainTexture = f.Tex;
            }
            // Shells are shown after the data is in place, and only toggled when their state
            // differs.
            if (!c.GoCor.activeSelf) c.GoCor.SetActive(true);
            if (!c.GoArte.activeSelf) c.GoArte.SetActive(true);
        }

        private void Chapeu(Foto f, Vector2 ref2D, float s, float alfa)
        {
            if (f == null || f.Vazia || f.Tex == null || MatCor == null)
            {
                if (_chapeuGo != null && _chapeuGo.activeSelf) _chapeuGo.SetActive(false);
                return;
            }
            // The hat geometry is rebuilt on first use or when the photo's world size differs from
            // the one it was built from by more than 0.02 in width or height.
            if (_chapeuGo == null || _chapeuFeitoDe == null
                || Mathf.Abs(_chapeuFeitoDe.Mundo.width - f.Mundo.width) > 0.02f
                || Mathf.Abs(_chapeuFeitoDe.Mundo.height - f.Mundo.height) > 0.02f)
                FazerChapeu(f, ref2D, s);
            // Still null when the build found no opaque band or failed.
            if (_chapeuGo == null) return;

            // UVs and colours are refreshed only when a different photo object arrives or alpha
            // changes by more than 0.01.
            if (f != _chapeuFoto || Mathf.Abs(alfa - _chapeuAlfa) > 0.01f)
            {
                _chapeuFoto = f;
                _chapeuAlfa = alfa;
                int n = _chapeuBase.Length;
                var uvs = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(n);
                var cor = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(n);
                var corArte = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(n);
                for (int i = 0; i < n; i++)
                {
                    var v = _chapeuBase[i];
                    var uv = Uv(f, ref2D.x + s * v.z, ref2D.y + v.y);
                    uvs[i] = uv;
                    cor[i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255 * _chapeuLado[i] * alfa));
                    int linha = Mathf.Clamp(Mathf.FloorToInt(uv.y * f.H), 0, f.H - 1);
                    // Depth is measured from the centre of the vertex's own ring, over ±0.2, so
                    // each band blends its own front and back.
                    float prof = Mathf.InverseLerp(-0.2f, 0.2f, v.z - _chapeuCentroZ[i]);
                    var c = Color.Lerp(f.Tras[linha], f.Frente[linha], prof);
                    // Rows without opaque pixels carry a transparent tone, which is replaced here
                    // by dark gray.
                    if (c.a < 0.5f) c = new Color(0.12f, 0.12f, 0.12f, 1f);
                    c *= Mathf.Lerp(0.85f, 1f, prof);
                    c.a = alfa;
                    corArte[i] = c;
                }
                // The colour mesh gets the opaque tones and the art mesh white with the side
                // weight as alpha, matching the body shells.
                _chapeuMalha.colors32 = corArte;
                _chapeuArte.uv = uvs;
                _chapeuArte.colors32 = cor;
                _chapeuMat.mainTexture = f.Tex;
            }
            if (!_chapeuGo.activeSelf) _chapeuGo.SetActive(true);
        }

        /// <summary>
        /// O volume do chapéu: um anel por faixa de linhas opacas do desenho, do
        /// tamanho que a faixa ocupa, fechado nas pontas. A arte vai numa cópia um
        /// pouco maior.
        /// </summary>
        private void FazerChapeu(Foto f, Vector2 ref2D, float s)
        {
            try
            {
                // Hat sideways thickness is 92% of its width along the drawing.
                const float GhostScale = 0.92f;
                const int Segmentos = 20;
                var v = new List<Vector3>();
                var t = new List<int>();
                var lado = new List<float>();
                var centroZ = new List<float>();
                int aAnterior = -1;
                float[] xE = new float[Linhas], xD = new float[Linhas];
                bool[] opaca = new bool[Linhas];
                for (int i = 0; i < Linhas; i++)
                {
                    // Band i covers rows i·H/28 up to (i+1)·H/28, at least one row: with H = 56
                    // each band is two rows; with H below 28 some bands repeat a row.
                    int y0 = i * f.H / Linhas, y1 = Mathf.Max(y0 + 1, (i + 1) * f.H / Linhas);
                    int xe = int.MaxValue, xdd = -1;
                    for (int y = y0; y < y1; y++)
                        for (int x = 0; x < f.W; x++)
                            if (f.Px[y * f.W + x].a > 110) { if (x < xe) xe = x; if (x > xdd) xdd = x; }
                    opaca[i] = xdd >= 0;
                    if (opaca[i])
                    {
                        // Edges are stored as pixel centres normalized to 0..1 of the picture
                        // width.
                        xE[i] = (xe + 0.5f) / f.W;
                        xD[i] = (xdd + 0.5f) / f.W;
                    }
                    else
                    {
                        xE[i] = 0f;
                        xD[i] = 0f;
                    }
                }
                // A média de três linhas, ponderada para o centro, suaviza o perfil.
                for (int i = 1; i + 1 < Linhas; i++)
                {
                    // Only bands with opaque neighbours on both sides are smoothed; the update is
                    // in place, so band i-1 is already smoothed when band i is computed.
                    if (!opaca[i] || !opaca[i - 1] || !opaca[i + 1]) continue;
                    xE[i] = (xE[i - 1] + 2 * xE[i] + xE[i + 1]) / 4f;
                    xD[i] = (xD[i - 1] + 2 * xD[i] + xD[i + 1]) / 4f;
                }
                for (int i = 0; i < Linhas; i++)
                {
                    // A transparent band ends the current piece, so the next opaque band starts a
                    // new one with its own cap.
                    if (!opaca[i]) { aAnterior = -1; continue; }
                    float vCentro = (i + 0.5f) / Linhas;
                    float wE = f.Mundo.xMin + xE[i] * f.Mundo.width;
                    float wD = f.Mundo.xMin + xD[i] * f.Mundo.width;
                    // Band height in world space, made relative to the body reference point.
                    float yMundo = f.Mundo.yMin + vCentro * f.Mundo.height - ref2D.y;
                    // Edges moved to the body frame and mirrored by s, so cx and r lie along the
                    // body's z axis.
                    float x0 = s * (wE - ref2D.x), x1 = s * (wD - ref2D.x);
                    float cx = (x0 + x1) * 0.5f;
                    // Half the band width, at least 0.01; rCil is that scaled by 0.92 and kept
                    // between 0.02 and 0.30.
                    float r = Mathf.Max(0.010f, Mathf.Abs(x1 - x0) * 0.5f);
                    // A largura do volume para os lados, um pouco menor que o perfil.
                    float rCil = Mathf.Clamp(r * GhostScale, 0.02f, 0.30f);
                    int baseI = v.Count;
                    // Segmentos + 1 vertices per ring, the last one repeating the first at 2π: 21
                    // vertices for 20 segments.
                    for (int k = 0; k <= Segmentos; k++)
                    {
                        float a = k * Mathf.PI * 2f / Segmentos;
                        // The ellipse spans r along z (the drawing's width) and rCil along x (the
                        // body's sides).
                        v.Add(new Vector3(rCil * Mathf.Sin(a), yMundo, cx + r * Mathf.Cos(a)));
                        // Side weight from |sin a|: 0 below 0.30, 1 above 0.75, so the art sits on
                        // the left and right of the hat.
                        lado.Add(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.30f, 0.75f, Mathf.Abs(Mathf.Sin(a)))));
                        centroZ.Add(cx);
                    }
                    // Joins this ring to the previous one with two triangles per segment.
                    if (aAnterior >= 0)
                        for (int k = 0; k < Segmentos; k++)
                        {
                            int a = aAnterior + k, b = a + 1, c = baseI + k, d2 = c + 1;
                            t.Add(a); t.Add(b); t.Add(c);
                            t.Add(b); t.Add(d2); t.Add(c);
                        }
                    else
                    {
                        // A piece's first ring gets a fan cap around a centre vertex with zero
                        // side weight.
                        int centro = v.Count;
                        v.Add(new Vector3(0f, yMundo, cx));
                        lado.Add(0f);
                        centroZ.Add(cx);
                        for (int k = 0; k < Segmentos; k++)
                        { t.Add(centro); t.Add(baseI + k + 1); t.Add(baseI + k); }
                    }
                    // The last ring of a piece gets its own cap, wound the other way so it faces
                    // outward at the other end.
                    if (i == Linhas - 1 || !opaca[i + 1])
                    {
                        int ponta = v.Count;
                        v.Add(new Vector3(0f, yMundo, cx));
                        lado.Add(0f);
                        centroZ.Add(cx);
                        for (int k = 0; k < Segmentos; k++)
                        { t.Add(ponta); t.Add(baseI + k); t.Add(baseI + k + 1); }
                    }
                    aAnterior = baseI;
                }
                // With no opaque band the previous hat, if any, is left as it was.
                if (v.Count == 0) return;

                // The hat objects and their material are made once; later builds only replace the
                // meshes.
                if (_chapeuGo == null)
                {
                    _chapeuGo = Espaco.Objeto("chapeu", _corpoT);
                    _chapeuGo.AddComponent<MeshFilter>();
                    _chapeuR = _chapeuGo.AddComponent<MeshRenderer>();
                    _chapeuR.sharedMaterial = MatCor;
                    _chapeuR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    _chapeuR.receiveShadows = false;
                    _chapeuArteGo = Espaco.Objeto("chapeu_arte", _chapeuGo.transform);
                    _chapeuArteGo.AddComponent<MeshFilter>();
                    var ra = _chapeuArteGo.AddComponent<MeshRenderer>();
                    // Material da arte é dono deste objeto e de mais ninguém.
                    _chapeuMat = Materiais.Sprite(Color.white, "JalveTro_ChapeuArte");
                    ra.sharedMaterial = _chapeuMat;
                    ra.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    ra.receiveShadows = false;
                    ra.sortingOrder = -30490;
                }
                // Old meshes are destroyed before being replaced so rebuilds do not accumulate
                // meshes.
                Espaco.Destruir(_chapeuMalha);
                Espaco.Destruir(_chapeuArte);
                _chapeuMalha = new Mesh { name = "JalveTro_Chapeu", hideFlags = HideFlags.HideAndDontSave };
                _chapeuMalha.vertices = Espaco.Arr(v);
                _chapeuMalha.triangles = Espaco.Arr(t);
                _chapeuMalha.colors32 = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(v.Count);
                _chapeuMalha.RecalculateBounds();
                // A arte fica 3 % maior que a malha, esticada a partir do centro de cada anel.
                var va = new List<Vector3>(v.Count);
                for (int i = 0; i < v.Count; i++)
                {
                    var p = v[i];
                    float zc = centroZ[i];
                    // Art vertices are pushed 3% outward from each ring's centre, x around 0 and z
                    // around cx, so the art draws just outside the colour mesh.
                    va.Add(new Vector3(p.x * 1.03f, p.y, zc + (p.z - zc) * 1.03f));
                }
                _chapeuArte = new Mesh { name = "JalveTro_ChapeuArte", hideFlags = HideFlags.HideAndDontSave };
                _chapeuArte.vertices = Espaco.Arr(va);
                _chapeuArte.triangles = Espaco.Arr(t);
                _chapeuArte.uv = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(v.Count);
                _chapeuArte.colors32 = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(v.Count);
                _chapeuArte.RecalculateBounds();
                _chapeuGo.GetComponent<MeshFilter>().sharedMesh = _chapeuMalha;
                _chapeuArteGo.GetComponent<MeshFilter>().sharedMesh = _chapeuArte;
                // Base positions, side weights and ring centres are kept for Chapeu to compute UVs
                // and colours.
                _chapeuBase = v.ToArray();
                _chapeuLado = lado.ToArray();
                _chapeuCentroZ = centroZ.ToArray();
                _chapeuFeitoDe = f;
                // Cleared so the next Chapeu call refills UVs and colours for the new meshes.
                _chapeuFoto = null;
            }
            catch (Exception e) { Plugin.Registro.LogWarning("[fp] chapéu 3D: " + e.Message); }
        }

        /// <summary>
        /// Only deactivates objects; meshes, materials and cached photos are kept for the next
        /// Atualizar.
        /// </summary>
        public void Esconder()
        {
            foreach (var c in new[] { _pele, _visor, _peleE, _peleD })
                if (c != null) { if (c.GoCor.activeSelf) c.GoCor.SetActive(false); if (c.GoArte.activeSelf) c.GoArte.SetActive(false); }
            if (_chapeuGo != null && _chapeuGo.activeSelf) _chapeuGo.SetActive(false);
        }

        /// <summary>
        /// Frees the meshes and materials this instance made; the GameObjects, the shared MatCor
        /// and the static photo cache are left alone.
        /// </summary>
        public void Destruir()
        {
            foreach (var c in new[] { _pele, _visor, _peleE, _peleD })
                if (c != null) { Espaco.Destruir(c.Cor); Espaco.Destruir(c.Arte); Espaco.Destruir(c.MatArte); }
            Espaco.Destruir(_chapeuMalha);
            Espaco.Destruir(_chapeuArte);
            Espaco.Destruir(_chapeuMat);
        }

        /// <summary>
        /// One shell around a body part: an inflated colour mesh and a further-inflated art mesh,
        /// with the data Pintar needs to map them.
        /// </summary>
        private sealed class Casca
        {
            public GameObject GoArte, GoCor;
            public Mesh Arte, Cor;
            /// <summary>
            /// Unoffset molde vertices (plus any leg displacement) used for photo lookups.
            /// </summary>
            public Vector3[] Base;
            /// <summary>
            /// Per-vertex weight of the art, from the normal's |x|.
            /// </summary>
            public float[] Lado;
            public MeshRenderer RArte;
            public Material MatArte;
            /// <summary>
            /// Last photo applied; starting null, any real photo triggers the first fill.
            /// </summary>
            public Foto Ultima;
            public bool SoFrente;
            /// <summary>
            /// Starts at -1 so the first alpha always differs by more than 0.01.
            /// </summary>
            public float Alfa = -1f;
        }
    }
}
