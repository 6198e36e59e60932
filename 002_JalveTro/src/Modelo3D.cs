/*
 * Loads a gzip-compressed FP3D model that is embedded in the assembly and builds one child
 * GameObject per mesh batch under a root object. Carregar parses the header, the PNG textures and
 * the batches. While it reads, it gathers near-floor and eye-band triangles into shared static
 * lists and can cut floor triangles around the static Buracos rectangles (Furar). It then builds
 * the eye grid and the floor grid from those lists (MontarGrade, MontarChao) and clears them.
 * After loading, Recortar(Vector2) toggles batch objects by distance, and Ocupado, Livre and
 * TemChao read the grids. Recortar(Bounds) hands out world-space triangles from per-batch caches
 * that are filled on first use, and Destruir frees what the load created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace JalveTro
{
    // ---- O MAPA EM 3D ----------------------------------------------------------------------
    // O modelo do mapa é um arquivo .fp3d (GZip) num recurso embutido do plugin, montado de
    // uma vez sob o mundo 2D do jogo (y = -5000), em lotes de malha. Os pedaços longe do
    // jogador são desligados (Recortar); a faixa do olho e o chão viram grades (Ocupado,
    // Livre, TemChao), e os triângulos por perto servem ao colisor (Recortar com caixa).
    internal sealed class Modelo3D
    {
        /// <summary>
        /// RecursoPara picks among these manifest names. Carregar compares its argument against
        /// them to set Lobby, TetoProprio and Nome.
        /// </summary>
        public const string Recurso = "JalveTro.skeld.fp3d.gz";              // a Nave
        public const string RecursoLobby = "JalveTro.lobby.fp3d.gz";          // o Lobby
        public const string RecursoPolus = "JalveTro.polus.fp3d.gz";          // o Polus
        public const string RecursoMira = "JalveTro.mira.fp3d.gz";            // o Mira HQ
        public const string RecursoAirship = "JalveTro.airship.fp3d.gz";      // a Airship
        public const string RecursoFungle = "JalveTro.fungle.fp3d.gz";        // o The Fungle

        /// <summary>
        /// Carregar sets this for the Polus, Mira, Airship and Fungle resources. Nothing in this
        /// class reads it.
        /// </summary>
        public bool TetoProprio;   // o modelo traz teto próprio
        /// <summary>
        /// AlturaParede multiplies this by EscalaAltura. For example, 2.4 × 1.5 gives 3.6 units for
        /// the Lobby, and 0.88 × 1.5 gives 1.32 for the other models.
        /// </summary>
        public const float ParedeDoLobby = 2.4f;
        public const float ParedeDoModelo = 0.88f;
        /// <summary>
        /// This is the root created by Carregar. Every batch child hangs under it, and Destruir
        /// destroys it last.
        /// </summary>
        public GameObject Obj;
        /// <summary>
        /// The x/z box covers every vertex read from the file, in model coordinates, with the
        /// rect's y holding the model z. The grid origin and size are derived from it.
        /// </summary>
        public Rect Limites;          // a caixa dos pontos no plano x/z
        /// <summary>
        /// These are totals summed by Carregar for its log. Texturas is the count declared in the
        /// file, including textures that failed to decode.
        /// </summary>
        public int Lotes, Tris, Vertices, Texturas;
        public bool Lobby;            // este é o modelo do Lobby
        /// <summary>
        /// Recortar(Vector2) writes this on each pass that is not throttled.
        /// </summary>
        public int Desenhando;        // quantas peças o recorte deixou ligadas agora
        public int Detalhes;          // peças miúdas (alcance menor no recorte)
        public string Nome = "Skeld";
        public string Credito = "";
        /// <summary>
        /// Load problems are appended here as space-separated tags (tex:, shader:, furar:, grade:,
        /// tingir:). They are logged at the end of Carregar.
        /// </summary>
        public string Faltou = "";
        /// <summary>
        /// Recortar(Vector2) sets this to the unscaled time plus 0.2 s.
        /// </summary>
        float _proxCorte;             // recorta de novo só depois disto
        int _extrasAntes;             // quantos pontos extras havia no último corte
        /// <summary>
        /// This caches the vertex-color shader looked up by ShaderCor.
        /// </summary>
        static Shader _shCor;

        /// <summary>
        /// Every texture, material and mesh made for this model goes here so that Destruir can free
        /// them.
        /// </summary>
        readonly List<UnityEngine.Object> _criados = new List<UnityEngine.Object>();
        /// <summary>
        /// There is one entry per batch child: the object, its x/z rectangle taken from the mesh
        /// bounds, and whether it is a small-detail piece.
        /// </summary>
        readonly List<(GameObject, Rect, bool)> _pedacos = new List<(GameObject, Rect, bool)>();
        /// <summary>
        /// The entries are mesh, renderer, triangle count after Furar but before two-sided
        /// doubling, and batch type. The position in this list is the key used by _cacheMalha and
        /// _caixaLote.
        /// </summary>
        readonly List<(Mesh, MeshRenderer, int, int)> _lotesMalha = new List<(Mesh, MeshRenderer, int, int)>();
        /// <summary>
        /// This is keyed by position in _lotesMalha. It holds flat world-space xyz floats, the
        /// triangle indices, and the world box as minx, miny, minz, maxx, maxy, maxz.
        /// </summary>
        readonly Dictionary<int, (float[], int[], float[])> _cacheMalha = new Dictionary<int, (float[], int[], float[])>();
        /// <summary>
        /// This holds renderer bounds per batch in the same six-float layout. Each entry is
        /// computed once and kept until Destruir.
        /// </summary>
        readonly Dictionary<int, float[]> _caixaLote = new Dictionary<int, float[]>();

        /// <summary>
        /// These are static scratch arrays that only grow to the largest batch vertex count. They
        /// are reused for every batch and every load, holding x, scaled height and z of the current
        /// batch only.
        /// </summary>
        static float[] _px = new float[0];
        static float[] _ph = new float[0];
        static float[] _py = new float[0];
        /// <summary>
        /// Each eye-band triangle adds 9 floats here (x, scaled height, z per vertex), accumulated
        /// over all batches of one load. MontarGrade consumes them, and Carregar clears the list
        /// afterwards.
        /// </summary>
        static readonly List<float> _tris = new List<float>();
        /// <summary>
        /// Each floor triangle adds 6 floats here (x, z per vertex). The list is cleared at the end
        /// of MontarGrade.
        /// </summary>
        static readonly List<float> _trisChao = new List<float>();
        /// <summary>
        /// This is the byte offset from an Il2Cpp array pointer to its first element, taken as four
        /// pointer-sized words, or 32 bytes on a 64-bit process. CopiaRapida checks elements
        /// against it before trusting it.
        /// </summary>
        static readonly int CabecalhoArray = 4 * IntPtr.Size;

        // A faixa de altura do olho: acima do chão e abaixo do teto.
        const float FaixaOlho0 = 0.30f;
        /// <summary>
        /// Both band limits are compared with heights already multiplied by EscalaAltura, not with
        /// raw file heights.
        /// </summary>
        const float FaixaOlho1 = 0.95f;
        /// <summary>
        /// The grid dimension is ceil((size + 1) / Celula). For example, a Limites width of 48
        /// gives 49 / 0.08 = 612.5, which rounds up to 613 columns.
        /// </summary>
        const float Celula = 0.08f;          // uma célula por ~8 cm por 8 cm
        /// <summary>
        /// The grid is row-major with index iy * _gnx + ix. _chao uses the same origin and
        /// dimensions.
        /// </summary>
        byte[] _grade;               // 1 = pilar/parede na altura do olho
        /// <summary>
        /// The origin sits half a unit below the Limites minimum on each axis, so there is a margin
        /// around the model.
        /// </summary>
        float _gx0, _gy0;
        int _gnx, _gny;
        /// <summary>
        /// This counts distinct cells, because a cell is counted only the first time it turns from
        /// 0 to 1.
        /// </summary>
        public int CelulasCheias;
        /// <summary>
        /// A triangle counts as floor only when all three scaled heights lie strictly between -0.06
        /// and 0.06.
        /// </summary>
        const float ChaoTol = 0.06f;         // chão de verdade: triângulo deitado nesta faixa em volta de 0
        byte[] _chao;                 // 1 = chão do modelo
        /// <summary>
        /// TemChao trusts the floor grid only when this reaches 500.
        /// </summary>
        public int CelulasChao;

        public static float EscalaAltura
        {
            get
            {
                // The user setting is clamped to 0.8–2.5. If reading it throws, 1.5 is used
                // instead.
                try { return Mathf.Clamp(Ajustes.EscalaAltura.Value, 0.8f, 2.5f); }
                catch { return 1.5f; }
            }
        }
        // Altura das paredes: a do Lobby e a dos demais modelos.
        public float AlturaParede => (Lobby ? ParedeDoLobby : ParedeDoModelo) * EscalaAltura;
        // Buracos no chão (em coordenadas do modelo, plano x/z): o chão que cai num deles é
        // podado (Furar); sem buracos a malha sai intacta.
        public static List<Rect> Buracos = null;
        /// <summary>
        /// This is a running total across every load, and this class never resets it.
        /// </summary>
        public static int TrisCortados;
        // Quantas cópias de vértices saíram direto da memória e quantas elemento a elemento.
        public static int CopiasRapidas, CopiasLentas;

        // A distância do ponto ao retângulo é no máximo a?
        static bool Perto(Rect area, Vector2 pos, float a)
        {
            // dx is 0 when pos.x lies within the rect's x range; otherwise it is the gap to the
            // nearer side. For example, a rect spanning x 0..10 with pos.x 13 gives dx = 3, and
            // with dy = 0 and a = 3 the test returns true.
            float dx = Mathf.Max(0f, Mathf.Max(area.xMin - pos.x, pos.x - area.xMax));
            float dy = Mathf.Max(0f, Mathf.Max(area.yMin - pos.y, pos.y - area.yMax));
            return dx * dx + dy * dy <= a * a;
        }

        // Liga só os pedaços perto do jogador ou de algum ponto extra; os outros ficam fora
        // do render. Peças miúdas têm alcance menor.
        public void Recortar(Vector2 pos, float raio)
        {
            // Não corta de novo antes de 0,2 s, salvo quando os pontos extras mudam.
            if (Time.unscaledTime < _proxCorte && PontosExtras.Count == _extrasAntes) return;
            // The throttle time and the extra-point count are stored together, so the next call
            // skips work until 0.2 s pass or the list length changes.
            _proxCorte = Time.unscaledTime + 0.2f;
            _extrasAntes = PontosExtras.Count;
            bool celular = Application.isMobilePlatform;
            // The reach is the radius, at least 1, plus a platform margin. For example, raio 5 on
            // desktop gives 5 + 12 = 17, while small pieces use a flat 8, or 5 on mobile.
            float a = Mathf.Max(raio, 1f) + (celular ? 7f : 12f);
            float miudo = celular ? 5f : 8f;          // alcance das peças miúdas
            int ligados = 0;
            foreach (var pc in _pedacos)
            {
                var f = pc.Item1;
                var area = pc.Item2;
                bool miuda = pc.Item3;
                // Destroyed Unity objects compare equal to null, so children destroyed elsewhere
                // are skipped here rather than touched.
                if (f == null) continue;
                float alc = miuda ? miudo : a;
                bool p = Perto(area, pos, alc);
                // Extra points use fixed reaches of 7, or 4 for small pieces, and the loop stops
                // at the first point in range.
                for (int k = 0; !p && k < PontosExtras.Count; k++) p = Perto(area, PontosExtras[k], miuda ? 4f : 7f);
                // SetActive is called only when the state changes.
                if (f.activeSelf != p) f.SetActive(p);
                if (p) ligados++;
            }
            Desenhando = ligados;
        }
        /// <summary>
        /// Lookups are cached per resource name for the life of the process. A missing resource or
        /// a lookup that throws stays cached as false.
        /// </summary>
        static readonly Dictionary<string, bool> _existeRecurso = new Dictionary<string, bool>();
        static bool Existe(string recurso)
        {
            bool ok;
            if (!_existeRecurso.TryGetValue(recurso, out ok))
            {
                // Opening the stream just to test for null tells whether the resource exists. The
                // using statement disposes the stream right away.
                try { using (var f = typeof(Modelo3D).Assembly.GetManifestResourceStream(recurso)) ok = f != null; }
                catch { ok = false; }
                _existeRecurso[recurso] = ok;
            }
            return ok;
        }
        // há o modelo da nave
        public static bool ExisteRecurso => Existe(Recurso);

        // Qual modelo serve a raiz do mapa (pelo componente ou pelo nome); null = nenhum.
        public static string RecursoPara(Transform raiz)
        {
            try
            {
                // This returns null when the ModeloPronto setting is off or there is no root. The
                // checks run in order and the first match wins.
                if (!Ajustes.ModeloPronto.Value || raiz == null) return null;
                string nome = raiz.name;
                // Skeld is recognised only by the name prefix, and it is tested before any
                // component checks.
                if (nome.StartsWith("SkeldShip", StringComparison.Ordinal)) return Existe(Recurso) ? Recurso : null;
                // O Lobby tem modelo próprio, não a maquete da nave.
                if (raiz.GetComponent<LobbyBehaviour>() != null) return Existe(RecursoLobby) ? RecursoLobby : null;
                // Each later map matches either by its status component or by a name prefix. It
                // also needs its resource to exist, or null is returned.
                if (raiz.GetComponent<PolusShipStatus>() != null || nome.StartsWith("PolusShip", StringComparison.Ordinal))
                    return Existe(RecursoPolus) ? RecursoPolus : null;
                if (raiz.GetComponent<MiraShipStatus>() != null || nome.StartsWith("MiraShip", StringComparison.Ordinal))
                    return Existe(RecursoMira) ? RecursoMira : null;
                if (raiz.GetComponent<AirshipStatus>() != null || nome.StartsWith("Airship", StringComparison.Ordinal))
                    return Existe(RecursoAirship) ? RecursoAirship : null;
                if (raiz.GetComponent<FungleShipStatus>() != null || nome.StartsWith("FungleShip", StringComparison.Ordinal))
                    return Existe(RecursoFungle) ? RecursoFungle : null;
            }
            catch { }
            // This is reached when nothing matched or when any lookup threw, because the catch
            // swallows the exception.
            return null;
        }
        /// <summary>
        /// This is true exactly when RecursoPara finds a model for the root.
        /// </summary>
        public static bool ServePara(Transform raiz) => RecursoPara(raiz) != null;
        static Shader ShaderCor()
        {
            // A null lookup is not cached, so it is retried on the next call.
            if (_shCor == null) _shCor = Materiais.Achar("ProBuilder/UnlitVertexColor");
            return _shCor;
        }

        /// <summary>
        /// This overload always loads the ship resource.
        /// </summary>
        public static Modelo3D Carregar(Transform pai) => Carregar(pai, Recurso);

        // Lê e monta o modelo embutido (FP3D v2 ou v3, GZip). Gera um GameObject "JalveTro_Skeld3D"
        // sob o pai: um filho por lote de malha (cor por vértice, textura tingida pela tinta
        // de cada lote: uma textura por tinta).
        public static Modelo3D Carregar(Transform pai, string recurso)
        {
            // The flags and display name come only from matching the resource string. Any unknown
            // string is named "Skeld" and gets neither flag.
            var m = new Modelo3D { Lobby = recurso == RecursoLobby, TetoProprio = recurso == RecursoPolus || recurso == RecursoMira || recurso == RecursoAirship || recurso == RecursoFungle, Nome = recurso == RecursoMira ? "Mira" : recurso == RecursoPolus ? "Polus" : recurso == RecursoAirship ? "Airship" : recurso == RecursoFungle ? "Fungle" : recurso == RecursoLobby ? "Lobby" : "Skeld" };
            // The start time is used only for the elapsed milliseconds in the final log.
            DateTime t0 = DateTime.UtcNow;

            // ---- leitura do GZip ----
            byte[] bytes;
            // The whole resource is decompressed into memory before any parsing. GZipStream throws
            // on a null stream, so callers are expected to pass a resource that RecursoPara found.
            using (var fs = typeof(Modelo3D).Assembly.GetManifestResourceStream(recurso))
            using (var gs = new GZipStream(fs, CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            { gs.CopyTo(ms); bytes = ms.ToArray(); }

            // The header layout is a 4-char marker, an int32 version, a length-prefixed UTF-8
            // credit and three floats. A bad marker or version throws out of Carregar.
            var br = new BinaryReader(new MemoryStream(bytes));
            string marca = new string(br.ReadChars(4));
            if (marca != "FP3D") throw new Exception("arquivo do modelo 3D sem a marca FP3D");
            int versao = br.ReadInt32();
            if (versao != 2 && versao != 3) throw new Exception("versão do modelo 3D " + versao + " (esperava 2 ou 3)");
            m.Credito = Encoding.UTF8.GetString(br.ReadBytes(br.ReadInt32()));
            br.ReadSingle(); br.ReadSingle(); br.ReadSingle();   // três floats do cabeçalho, não usados

            // ---- texturas: PNG de dentro do arquivo ----
            int nt = br.ReadInt32();
            // nomes and texs are parallel arrays indexed by the texture number that batches refer
            // to. A slot stays null when decoding fails.
            var nomes = new string[nt];
            var texs = new Texture2D[nt];
            for (int i = 0; i < nt; i++)
            {
                // Each texture record is a length-prefixed UTF-8 name followed by length-prefixed
                // PNG bytes.
                nomes[i] = Encoding.UTF8.GetString(br.ReadBytes(br.ReadInt32()));
                byte[] png = br.ReadBytes(br.ReadInt32());
                try
                {
                    // The texture is created with mipmaps so trilinear filtering has levels.
                    // LoadImage is called with markNonReadable false, so Tingida can still read
                    // the pixels.
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    t.hideFlags = HideFlags.HideAndDontSave;
                    t.name = "JalveTro_" + nomes[i];
                    // When decoding fails, the texture is destroyed and the slot left null. Type-1
                    // batches using it are then skipped, and type-2 batches get an untextured
                    // sprite material.
                    if (!ImageConversion.LoadImage(t, (Il2CppStructArray<byte>)png, false))
                    {
                        m.Faltou += " tex:" + nomes[i];
                        Espaco.Destruir(t);
                        continue;
                    }
                    t.wrapMode = TextureWrapMode.Repeat;
                    t.filterMode = FilterMode.Trilinear;
                    // Anisotropic filtering is set to 2 on mobile and 8 elsewhere.
                    Compat12.Aniso(t, Application.isMobilePlatform ? 2 : 8);
                    texs[i] = t;
                    m._criados.Add(t);
                }
                catch (Exception e) { m.Faltou += " tex:" + nomes[i] + "(" + e.GetType().Name + ")"; }
            }
            // This stores the declared count, whether or not each texture loaded.
            m.Texturas = nt;

            m.Obj = Espaco.Objeto("JalveTro_Skeld3D", pai);
            var tr = m.Obj.transform;
            // The scale is read once, so every batch and both grids use the same height factor.
            float fator = EscalaAltura;
            var shader = ShaderCor();
            // Without this shader, every type-0 (vertex color) batch is skipped further down.
            if (shader == null) m.Faltou += " shader:ProBuilder/UnlitVertexColor";

            Material matCor = null;
            // Tinted materials are keyed by texture index and packed tint, and transparent ones by
            // texture index alone. Batches that share a key share one material.
            var porTinta = new Dictionary<(int, int), Material>();
            var porTex = new Dictionary<int, Material>();

            // A caixa dos vértices no plano x/z.
            float minx = float.MaxValue, miny = float.MaxValue, maxx = float.MinValue, maxy = float.MinValue;

            // Each batch record holds a type byte, a detail byte in v3 only, a texture int32
            // (negative means none), three tint floats, and vertex and index counts. These are
            // followed by positions, RGBA bytes, UVs only if textured, and uint16 indices.
            int nl = br.ReadInt32();
            for (int l = 0; l < nl; l++)
            {
                byte tipo = br.ReadByte();
                // The && short-circuits, so the detail byte is read only for version 3. A v2 file
                // has no such byte.
                bool miudo = versao >= 3 && br.ReadByte() != 0;
                int tex = br.ReadInt32();
                var tom = new Color(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), 1f);
                int nv = br.ReadInt32(), ni = br.ReadInt32();

                var vs = new Il2CppStructArray<Vector3>(nv);
                var cs = new Il2CppStructArray<Color32>(nv);
                // The scratch arrays are reallocated only when this batch has more vertices than
                // any earlier one.
                if (_px.Length < nv) { _px = new float[nv]; _ph = new float[nv]; _py = new float[nv]; }
                for (int j = 0; j < nv; j++)
                {
                    float x = br.ReadSingle(), y = br.ReadSingle(), z = br.ReadSingle();
                    // abaixo do mundo 2D (y = -5000), com a altura escalada
                    vs[j] = new Vector3(x, Espaco.BaseY + y * fator, z);
                    // para as grades: a altura sem o deslocamento
                    _px[j] = x; _ph[j] = y * fator; _py[j] = z;
                    // The box is updated for every vertex, including those of transparent batches
                    // and of batches skipped later for a missing shader or texture.
                    if (x < minx) minx = x;
                    if (x > maxx) maxx = x;
                    if (z < miny) miny = z;
                    if (z > maxy) maxy = z;
                }
                // The color block follows all positions: four bytes per vertex in r, g, b, a
                // order.
                for (int j = 0; j < nv; j++)
                    cs[j] = new Color32(br.ReadByte(), br.ReadByte(), br.ReadByte(), br.ReadByte());
                // UVs exist only when the batch names a texture. Otherwise the mesh gets none.
                Il2CppStructArray<Vector2> uvs = null;
                if (tex >= 0)
                {
                    uvs = new Il2CppStructArray<Vector2>(nv);
                    for (int j = 0; j < nv; j++) uvs[j] = new Vector2(br.ReadSingle(), br.ReadSingle());
                }
                var tri = new int[ni];
                // Indices are stored as uint16, so one batch can address at most 65536 vertices.
                for (int j = 0; j < ni; j++) tri[j] = br.ReadUInt16();

                // Fora da transparência: os triângulos deitados perto da altura 0 vão para a
                // grade do chão, os que tocam a faixa do olho para a grade do olho.
                if (tipo != 2)
                    for (int j = 0; j + 2 < ni; j += 3)
                    {
                        // The indices read here are the file's originals. The grids are filled
                        // before Furar, so they see the uncut triangles.
                        int a = tri[j], b = tri[j + 1], c3 = tri[j + 2];
                        float zmin = Math.Min(_ph[a], Math.Min(_ph[b], _ph[c3]));
                        float zmax = Math.Max(_ph[a], Math.Max(_ph[b], _ph[c3]));
                        // For example, scaled heights 0.01, -0.02 and 0.03 give zmin -0.02 and
                        // zmax 0.03, both inside ±0.06, so the triangle joins the floor list. It
                        // cannot also reach the eye band.
                        if (zmin > -ChaoTol && zmax < ChaoTol)
                        {
                            _trisChao.Add(_px[a]); _trisChao.Add(_py[a]);
                            _trisChao.Add(_px[b]); _trisChao.Add(_py[b]);
                            _trisChao.Add(_px[c3]); _trisChao.Add(_py[c3]);
                        }
                        // A triangle is kept when it overlaps the band at all. For example, a wall
                        // spanning heights 0 to 1.32 is kept even though it starts below 0.30.
                        if (zmax < FaixaOlho0 || zmin > FaixaOlho1) continue;   // fora da faixa do olho
                        _tris.Add(_px[a]); _tris.Add(_ph[a]); _tris.Add(_py[a]);
                        _tris.Add(_px[b]); _tris.Add(_ph[b]); _tris.Add(_py[b]);
                        _tris.Add(_px[c3]); _tris.Add(_ph[c3]); _tris.Add(_py[c3]);
                    }
                // Holes are applied only to non-transparent batches. A failure here is logged and
                // leaves the batch uncut.
                if (Buracos != null && Buracos.Count > 0 && tipo != 2)
                {
                    try
                    {
                        Furar(ref vs, ref cs, ref uvs, ref tri);
                        // The counts are refreshed so the mesh, statistics and collider entry all
                        // describe the cut geometry.
                        nv = (int)vs.Length;
                        ni = tri.Length;
                    }
                    catch (Exception e) { m.Faltou += " furar:" + e.GetType().Name; }
                }
                // Type 1 is drawn two-sided. The index list is doubled, and each copy swaps its
                // second and third indices to flip the winding, so (0, 1, 2) gains a back face (0,
                // 2, 1).
                bool duas = tipo == 1;
                var ints = new Il2CppStructArray<int>(duas ? ni * 2 : ni);
                for (int j = 0; j < ni; j++) ints[j] = tri[j];
                if (duas)
                    for (int j = 0; j < ni; j += 3)   // o avesso: as duas faces
                    {
                        ints[ni + j] = ints[j];
                        ints[ni + j + 1] = ints[j + 2];
                        ints[ni + j + 2] = ints[j + 1];
                    }

                // A nonzero order is applied to the renderer only for transparent batches.
                int ordem = 0;
                Material mat;
                // Type 0 uses one shared vertex-color material, type 1 a tinted texture, and any
                // other type the transparent sprite material.
                if (tipo == 0)
                {
                    if (shader == null) continue;
                    if (matCor == null)
                    {
                        matCor = new Material(shader) { name = "JalveTro_SkeldCor", hideFlags = HideFlags.HideAndDontSave };
                        // Queue 2000 is Unity's standard opaque geometry queue.
                        matCor.renderQueue = 2000;   // opaco
                        m._criados.Add(matCor);
                    }
                    mat = matCor;
                }
                else if (tipo == 1)
                {
                    var t2 = texs[tex];
                    // A batch whose texture failed to load is skipped entirely, with no child
                    // object and no collider entry.
                    if (t2 == null) continue;
                    // Each tint channel is rounded to thousandths and packed. For example, (0.5,
                    // 0.25, 1) gives 500·1,000,000 + 250·1000 + 1000 = 500,251,000.
                    var chave = (tex, Mathf.RoundToInt(tom.r * 1000f) * 1000000 + Mathf.RoundToInt(tom.g * 1000f) * 1000 + Mathf.RoundToInt(tom.b * 1000f));
                    if (!porTinta.TryGetValue(chave, out mat))
                    {
                        mat = Materiais.Opaco(Tingida(t2, tom, m), "JalveTro_Skeld_" + nomes[tex]);
                        m._criados.Add(mat);
                        porTinta[chave] = mat;
                    }
                }
                else
                {
                    // transparência: material de sprite, um por textura, desenhado com
                    // sortingOrder -32000.
                    if (!porTex.TryGetValue(tex, out mat))
                    {
                        // All transparent batches with the same texture index share one material.
                        // Batches with no texture (index -1) share a plain white one.
                        mat = Materiais.Sprite(Color.white, "JalveTro_SkeldTransp");
                        if (tex >= 0 && texs[tex] != null) mat.mainTexture = texs[tex];
                        m._criados.Add(mat);
                        porTex[tex] = mat;
                    }
                    // Transparent batches share the fixed sorting order -32000.
                    ordem = -32000;
                }

                // Names use the file batch index l, so skipped batches leave gaps in the
                // numbering.
                var mesh = new Mesh { name = "JalveTro_Skeld" + l, hideFlags = HideFlags.HideAndDontSave };
                // The switch to 32-bit indices depends on nv after Furar, which can add vertices
                // beyond the original count.
                if (nv > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.vertices = vs;
                mesh.colors32 = cs;
                if (uvs != null) mesh.uv = uvs;
                mesh.triangles = ints;
                mesh.RecalculateBounds();
                m._criados.Add(mesh);

                // Child objects are parented under the root transform tr.
                var filho = Espaco.Objeto("JalveTro_SkeldLote" + l, tr);
                var bd = mesh.bounds;   // a área do pedaço no plano x/z
                // The culling rectangle takes x and z from the mesh's own bounds, so the vertical
                // offset plays no part in it.
                m._pedacos.Add((filho, Rect.MinMaxRect(bd.min.x, bd.min.z, bd.max.x, bd.max.z), miudo));
                // Detalhes counts the small-detail batches, which Recortar(Vector2) gives a
                // shorter reach.
                if (miudo) m.Detalhes++;
                filho.AddComponent<MeshFilter>().sharedMesh = mesh;
                var rend = filho.AddComponent<MeshRenderer>();
                rend.sharedMaterial = mat;
                // ni / 3 is stored before doubling, so Recortar(Bounds) reads only the front-face
                // indices of two-sided batches.
                m._lotesMalha.Add((mesh, rend, ni / 3, tipo));
                // Shadow casting and receiving are both turned off for every batch renderer.
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
                if (ordem != 0) rend.sortingOrder = ordem;

                // These totals count each two-sided triangle once and reflect sizes after holes
                // were cut.
                m.Lotes++;
                m.Tris += ni / 3;
                m.Vertices += nv;
            }

            // When no vertex was read, min never falls below max, and a fixed rect is used that
            // spans x -26..22 and z -20..10.
            m.Limites = minx < maxx ? Rect.MinMaxRect(minx, miny, maxx, maxy) : new Rect(-26f, -20f, 48f, 30f);

            // As grades do olho (paredes e pilares) e do chão, dos triângulos guardados acima.
            try { m.MontarGrade(); }
            catch (Exception e) { m.Faltou += " grade:" + e.GetType().Name; }

            // The eye-band list is emptied and trimmed once the grid is built.
            _tris.Clear(); _tris.TrimExcess();

            // The summary line includes the hole statistics only when holes are configured, and
            // the missing items only when Faltou is not empty.
            Plugin.Registro.LogInfo(
                $"[fp] {m.Nome} 3D pronto: {m.Lotes} lotes ({m.Detalhes} de peças miúdas), " +
                $"{m.Tris} triângulos, {m.Vertices} vértices, {nt} texturas, altura x{fator:0.00}" +
                ((Buracos != null && Buracos.Count > 0) ? $", chão cortado em {Buracos.Count} buracos ({TrisCortados} triângulos)" : "") +
                $", em {(DateTime.UtcNow - t0).TotalMilliseconds:0} ms" +
                (m.Faltou.Length > 0 ? " | faltou:" + m.Faltou : ""));
            Plugin.Registro.LogInfo($"[fp] crédito do modelo: {m.Credito}");
            return m;
        }

        // ---- O CHÃO ----------------------------------------------------------------------
        // Há chão do modelo neste ponto? Sem grade de chão que preste, tudo conta como chão.
        public bool TemChao(float x, float y)
        {
            // With no floor grid, or with fewer than 500 floor cells, every point counts as floor.
            // Points outside the grid count as no floor.
            if (_chao == null || CelulasChao < 500) return true;
            int ix = (int)((x - _gx0) / Celula);
            int iy = (int)((y - _gy0) / Celula);
            if (ix < 0 || iy < 0 || ix >= _gnx || iy >= _gny) return false;
            return _chao[iy * _gnx + ix] != 0;
        }

        // Cada triângulo do modelo deitado na altura 0 marca as células cujo centro cai
        // dentro dele.
        void MontarChao()
        {
            // This reuses the origin and dimensions set by MontarGrade, so it must run after them.
            // It is called from there.
            _chao = new byte[_gnx * _gny];
            int n = _trisChao.Count / 6;
            for (int i = 0; i < n; i++)
            {
                int o = i * 6;
                float ax = _trisChao[o], ay = _trisChao[o + 1], bx = _trisChao[o + 2], by = _trisChao[o + 3], cx = _trisChao[o + 4], cy = _trisChao[o + 5];
                // den is twice the signed area of the triangle in x/z. Near-zero values mean a
                // degenerate triangle, which is skipped.
                float den = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
                if (Math.Abs(den) < 1e-8f) continue;
                // The cell range is the triangle's x/z bounding box, clamped to the grid.
                int x0 = Math.Max(0, (int)((Math.Min(ax, Math.Min(bx, cx)) - _gx0) / Celula));
                int x1 = Math.Min(_gnx - 1, (int)((Math.Max(ax, Math.Max(bx, cx)) - _gx0) / Celula));
                int y0 = Math.Max(0, (int)((Math.Min(ay, Math.Min(by, cy)) - _gy0) / Celula));
                int y1 = Math.Min(_gny - 1, (int)((Math.Max(ay, Math.Max(by, cy)) - _gy0) / Celula));
                for (int gy = y0; gy <= y1; gy++)
                    for (int gx = x0; gx <= x1; gx++)
                    {
                        float px = _gx0 + (gx + 0.5f) * Celula, py = _gy0 + (gy + 0.5f) * Celula;
                        // w1 and w2 are the barycentric weights of b and c for the cell centre.
                        // For example, with a = (0, 0), b = (1, 0), c = (0, 1) and centre (0.2,
                        // 0.3): den = 1, w1 = 0.2, w2 = 0.3, their sum is 0.5, so the cell is
                        // inside.
                        float w1 = ((px - ax) * (cy - ay) - (cx - ax) * (py - ay)) / den;
                        float w2 = ((bx - ax) * (py - ay) - (px - ax) * (by - ay)) / den;
                        // The 0.01 tolerance admits centres lying just outside an edge, so cells
                        // along shared edges are not missed.
                        if (w1 < -0.01f || w2 < -0.01f || w1 + w2 > 1.01f) continue;
                        int idx = gy * _gnx + gx;
                        if (_chao[idx] == 0) { _chao[idx] = 1; CelulasChao++; }
                    }
            }
            Plugin.Registro.LogInfo($"[fp] grade do chão: {CelulasChao} células com chão ({n} triângulos deitados na altura 0)");
        }

        void MontarGrade()
        {
            long t0 = Stopwatch.GetTimestamp();
            // Both grids use this origin and size. For example, a Limites height of 30 gives
            // ceil(31 / 0.08) = 388 rows.
            _gx0 = Limites.xMin - 0.5f;
            _gy0 = Limites.yMin - 0.5f;
            _gnx = (int)Math.Ceiling((Limites.width + 1f) / Celula);
            _gny = (int)Math.Ceiling((Limites.height + 1f) / Celula);
            _grade = new byte[_gnx * _gny];
            // Each stored triangle takes 9 floats in _tris.
            int n = _tris.Count / 9;
            for (int i = 0; i < n; i++)
            {
                int o = i * 9;
                float ax = _tris[o], ay = _tris[o + 1], az = _tris[o + 2];
                float bx = _tris[o + 3], by = _tris[o + 4], bz = _tris[o + 5];
                float cx = _tris[o + 6], cy = _tris[o + 7], cz = _tris[o + 8];
                float la = Dist(ax, ay, az, bx, by, bz), lb = Dist(ax, ay, az, cx, cy, cz), lc = Dist(bx, by, bz, cx, cy, cz);
                // Sampling steps are about half a cell along the longest edge, clamped to 1–96.
                // For example, a longest edge of 1.0 gives ceil(1.0 / 0.04) = 25 steps. Edges
                // longer than 3.84 hit the cap, so their samples are spaced wider than half a
                // cell.
                int passos = Math.Max(1, Math.Min(96, (int)Math.Ceiling(Math.Max(la, Math.Max(lb, lc)) / (Celula * 0.5f))));
                // Points with u + v ≤ passos/passos cover the triangle, giving (passos + 1)(passos
                // + 2) / 2 samples, or 351 for 25 steps.
                for (int i0 = 0; i0 <= passos; i0++)
                    for (int j0 = 0; i0 + j0 <= passos; j0++)
                    {
                        float u = (float)i0 / passos, v = (float)j0 / passos;
                        // The tuple order is x, height, z, so z here is the interpolated height
                        // and y is the model z.
                        float z = ay + (by - ay) * u + (cy - ay) * v;
                        // Only samples inside the band mark cells, so a tall wall marks just the
                        // part of its footprint that falls in the band.
                        if (z < FaixaOlho0 || z > FaixaOlho1) continue;
                        float x = ax + (bx - ax) * u + (cx - ax) * v;
                        float y = az + (bz - az) * u + (cz - az) * v;
                        int gx = (int)((x - _gx0) / Celula), gy = (int)((y - _gy0) / Celula);
                        if (gx < 0 || gy < 0 || gx >= _gnx || gy >= _gny) continue;
                        int idx = gy * _gnx + gx;
                        if (_grade[idx] == 0) { _grade[idx] = 1; CelulasCheias++; }
                    }
            }
            // The elapsed time is converted from Stopwatch ticks to milliseconds for the log.
            float ms = (Stopwatch.GetTimestamp() - t0) * 1000f / Stopwatch.Frequency;
            Plugin.Registro.LogInfo($"[fp] grade do olho: {_gnx}x{_gny} células de {Celula}, {CelulasCheias} cheias ({n} triângulos na altura do olho) em {ms:0} ms");
            // If the floor grid fails, _chao is left null, so TemChao treats every point as floor.
            try { MontarChao(); }
            catch (Exception e) { _chao = null; Plugin.Registro.LogWarning($"[fp] grade do chão: {e.Message}"); }
            _trisChao.Clear(); _trisChao.TrimExcess();
        }

        static float Dist(float ax, float ay, float az, float bx, float by, float bz)
        {
            float dx = bx - ax, dy = by - ay, dz = bz - az;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        // A célula deste ponto tem parede ou pilar na faixa do olho? Sem grade, não.
        public bool Ocupado(float x, float y)
        {
            // With no grid, or a point outside it, the cell counts as empty.
            if (_grade == null) return false;
            int ix = (int)((x - _gx0) / Celula), iy = (int)((y - _gy0) / Celula);
            if (ix < 0 || iy < 0 || ix >= _gnx || iy >= _gny) return false;
            return _grade[iy * _gnx + ix] != 0;
        }

        // Nenhuma célula ocupada no quadrado de lado 2r em volta do ponto?
        public bool Livre(float x, float y, float r)
        {
            if (_grade == null) return true;
            // The square is checked in whole cells. For example, r = 0.1 around a point spans
            // about 0.2 / 0.08, or three cells per side. Cells outside the grid are ignored and
            // count as free.
            int x0 = (int)((x - r - _gx0) / Celula), x1 = (int)((x + r - _gx0) / Celula);
            int y0 = (int)((y - r - _gy0) / Celula), y1 = (int)((y + r - _gy0) / Celula);
            for (int gy = y0; gy <= y1; gy++)
                if (gy >= 0 && gy < _gny)
                    for (int gx = x0; gx <= x1; gx++)
                        if (gx >= 0 && gx < _gnx && _grade[gy * _gnx + gx] != 0) return false;
            return true;
        }

        /// <summary>
        /// Vtx bundles position, color and UV so that clipping can interpolate all three together.
        /// Color32 values convert to Color when assigned.
        /// </summary>
        struct Vtx { public Vector3 P; public Color C; public Vector2 U; }
        /// <summary>
        /// Position, color and UV are each interpolated by the same t.
        /// </summary>
        static Vtx Lerp(Vtx a, Vtx b, float t) => new Vtx { P = Vector3.Lerp(a.P, b.P, t), C = Color.Lerp(a.C, b.C, t), U = Vector2.Lerp(a.U, b.U, t) };

        // Recorte do polígono pelo semiplano do eixo x (ou do z): corte de Sutherland-Hodgman
        static List<Vtx> Cortar(List<Vtx> poli, int eixo, float valor, bool menor)
        {
            // Each edge from atual to seguinte keeps its start when that start is inside. It adds
            // the crossing point when the edge changes side.
            var saida = new List<Vtx>(poli.Count + 2);
            int nPoli = poli.Count;
            for (int i = 0; i < nPoli; i++)
            {
                var atual = poli[i];
                var seguinte = poli[(i + 1) % nPoli];
                float va = eixo == 0 ? atual.P.x : atual.P.z;
                float vb = eixo == 0 ? seguinte.P.x : seguinte.P.z;
                // menor selects the half-plane at or below valor. Points exactly on the line count
                // as inside for both halves.
                bool dentroA() => menor ? (va <= valor) : (va >= valor);
                bool dentroB() => menor ? (vb <= valor) : (vb >= valor);
                if (dentroA()) saida.Add(atual);
                // The 1e-7 guard avoids dividing by a near-zero edge span along the clipping axis.
                if (dentroA() != dentroB() && Mathf.Abs(vb - va) > 1e-7f)
                    saida.Add(Lerp(atual, seguinte, (valor - va) / (vb - va)));
            }
            return saida;
        }

        // Os até quatro pedaços do polígono que ficam fora do retângulo
        static IEnumerable<List<Vtx>> Subtrair(List<Vtx> poli, Rect r)
        {
            // The pieces come from left of xMin, right of xMax, and the middle strip split below
            // yMin and above yMax, where the rect's y is model z. The part inside the rect is
            // never returned.
            var esq = Cortar(poli, 0, r.xMin, true);
            if (esq.Count >= 3) yield return esq;
            var resto = Cortar(poli, 0, r.xMin, false);
            // The method stops early when nothing remains to split further.
            if (resto.Count < 3) yield break;
            var dir = Cortar(resto, 0, r.xMax, false);
            if (dir.Count >= 3) yield return dir;
            var meio = Cortar(resto, 0, r.xMax, true);
            if (meio.Count < 3) yield break;
            var abaixo = Cortar(meio, 2, r.yMin, true);
            if (abaixo.Count >= 3) yield return abaixo;
            var acima = Cortar(meio, 2, r.yMax, false);
            if (acima.Count >= 3) yield return acima;
        }
        static float Area(List<Vtx> p)
        {
            // This is the shoelace formula in the x/z plane. Furar uses it to drop slivers with
            // area below 1e-6.
            float s = 0f;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i].P;
                var b = p[(i + 1) % p.Count].P;
                s += a.x * b.z - b.x * a.z;
            }
            return Mathf.Abs(s) * 0.5f;
        }

        // Poda os triângulos do chão da malha que caem em algum buraco (plano x/z): o
        // triângulo que toca um buraco vira os pedaços de fora, com cor e textura
        // interpoladas nas arestas cortadas.
        static void Furar(ref Il2CppStructArray<Vector3> vs, ref Il2CppStructArray<Color32> cs, ref Il2CppStructArray<Vector2> uvs, ref int[] ids)
        {
            // Only holes overlapping this batch's x/z box are kept, so batches far from every hole
            // return unchanged.
            int n = (int)vs.Length;
            float xmin = float.MaxValue, zmin = float.MaxValue, xmax = float.MinValue, zmax = float.MinValue;
            var P = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                var v = vs[i];
                P[i] = v;
                if (v.x < xmin) xmin = v.x;
                if (v.x > xmax) xmax = v.x;
                if (v.z < zmin) zmin = v.z;
                if (v.z > zmax) zmax = v.z;
            }
            var perto = new List<Rect>();
            foreach (var r in Buracos)
                if (r.xMax > xmin && r.xMin < xmax && r.yMax > zmin && r.yMin < zmax) perto.Add(r);
            if (perto.Count == 0) return;

            // A triangle counts as floor only when all three world heights lie below this value.
            // Raised geometry is never cut.
            const float chao = -4999.97f;   // o chão do modelo no mundo do jogo
            // The new lists start as copies of all original vertices. Cut pieces append fresh
            // vertices, and only the triangle list is rebuilt from scratch.
            var novosP = new List<Vector3>(P);
            var novosC = new List<Color32>(n);
            for (int i = 0; i < n; i++) novosC.Add(cs[i]);
            List<Vector2> novosU = null;
            if (uvs != null)
            {
                novosU = new List<Vector2>(n);
                for (int i = 0; i < n; i++) novosU.Add(uvs[i]);
            }
            var novosT = new List<int>(ids.Length);
            int cortados = 0;
            // The ref parameters are copied into locals because C# does not allow ref parameters
            // inside a local function such as V.
            Il2CppStructArray<Color32> csL = cs;
            Il2CppStructArray<Vector2> uvL = uvs;
            Vtx V(int k) => new Vtx { P = P[k], C = csL[k], U = uvL != null ? uvL[k] : Vector2.zero };
            for (int i = 0; i + 2 < ids.Length; i += 3)
            {
                int a = ids[i], b = ids[i + 1], c3 = ids[i + 2];
                var A = P[a]; var B = P[b]; var C = P[c3];
                bool noChao = A.y < chao && B.y < chao && C.y < chao;
                // o primeiro buraco que a caixa do triângulo toca
                Rect? encrava = null;
                // Only floor triangles whose bounding box overlaps some hole are cut. All others
                // are copied through with their original indices.
                if (noChao)
                {
                    float x0 = Mathf.Min(A.x, Mathf.Min(B.x, C.x)), x1 = Mathf.Max(A.x, Mathf.Max(B.x, C.x));
                    float z0 = Mathf.Min(A.z, Mathf.Min(B.z, C.z)), z1 = Mathf.Max(A.z, Mathf.Max(B.z, C.z));
                    foreach (var r in perto)
                        if (x0 < r.xMax && x1 > r.xMin && z0 < r.yMax && z1 > r.yMin) { encrava = r; break; }
                }
                if (encrava == null)
                {
                    novosT.Add(a); novosT.Add(b); novosT.Add(c3);
                    continue;
                }
                cortados++;
                // Once a triangle is marked, it is cut by every nearby hole in turn, not only the
                // first one found.
                var poli = new List<List<Vtx>> { new List<Vtx> { V(a), V(b), V(c3) } };
                foreach (var r in perto)
                {
                    var proximo = new List<List<Vtx>>();
                    foreach (var p in poli) proximo.AddRange(Subtrair(p, r));
                    poli = proximo;
                }
                foreach (var p in poli)
                {
                    // Polygons with fewer than three points, or with near-zero area, are dropped.
                    if (p.Count < 3 || Area(p) < 1e-6f) continue;
                    int baseIdx = novosP.Count;
                    foreach (var v in p)
                    {
                        novosP.Add(v.P);
                        novosC.Add(v.C);
                        if (novosU != null) novosU.Add(v.U);
                    }
                    // Each piece is an intersection of the triangle with half-planes, so it is
                    // convex. Fanning from its first vertex is therefore valid, and clipping keeps
                    // the vertex order.
                    for (int k = 1; k + 1 < p.Count; k++)   // triângulos em leque na mesma ordem de enrolamento
                    { novosT.Add(baseIdx); novosT.Add(baseIdx + k); novosT.Add(baseIdx + k + 1); }
                }
            }
            // When nothing was cut, the caller's arrays are left untouched.
            if (cortados == 0) return;
            TrisCortados += cortados;
            // The ref arrays are replaced with the rebuilt lists, and the counter gains the number
            // of triangles cut.
            vs = Espaco.Arr(novosP); cs = Espaco.Arr(novosC);
            if (uvs != null) uvs = Espaco.Arr(novosU);
            ids = novosT.ToArray();
        }

        // Cópia da textura multiplicada pela tinta; com tinta branca, a própria textura.
        static Texture2D Tingida(Texture2D t, Color tom, Modelo3D m)
        {
            // A near-white tint returns the shared source texture itself, so no copy is made or
            // freed.
            if (tom.r > 0.995f && tom.g > 0.995f && tom.b > 0.995f) return t;
            try
            {
                var px = t.GetPixels32();
                int n = px.Length;
                var nv = new Il2CppStructArray<Color32>((long)n);
                for (int i = 0; i < n; i++)
                {
                    var c = px[i];
                    // Each channel is scaled and truncated to a byte while alpha is kept. For
                    // example, red 200 with tint 0.5 becomes 100.
                    nv[i] = new Color32((byte)(c.r * tom.r), (byte)(c.g * tom.g), (byte)(c.b * tom.b), c.a);
                }
                var nova = new Texture2D(t.width, t.height, TextureFormat.RGBA32, true);
                nova.hideFlags = HideFlags.HideAndDontSave;
                nova.name = t.name + "_x" + tom.r.ToString("0.00");
                nova.SetPixels32(nv);
                // Apply rebuilds the mipmaps and keeps the texture readable.
                nova.Apply(true, false);
                nova.wrapMode = t.wrapMode;
                nova.filterMode = t.filterMode;
                // The copy takes its anisotropic level from the source texture.
                Compat12.Aniso(nova, Compat12.Aniso(t));
                m._criados.Add(nova);
                return nova;
            }
            catch (Exception e)
            {
                // On failure, the untinted source is used and the problem is noted in Faltou.
                m.Faltou += " tingir:" + t.name + "(" + e.GetType().Name + ")";
                return t;
            }
        }

        public void Destruir()
        {
            // Everything created by the load is freed first, then the caches are emptied and the
            // root destroyed. The static grids and lists are not touched.
            foreach (var o in _criados) Espaco.Destruir(o);
            _criados.Clear();
            _lotesMalha.Clear();
            _cacheMalha.Clear();
            _caixaLote.Clear();
            Espaco.Destruir(Obj);
        }

        // ---- o colisor fino do 3D -------------------------------------------------------
        // Cópia direta da memória do array Il2Cpp, conferida no primeiro e no último
        // elemento; se não bater, quem chama lê elemento a elemento.
        static bool CopiaRapida(Il2CppStructArray<Vector3> vs, float[] f)
        {
            // The copy reads raw memory at the array pointer plus the header offset. It trusts
            // that layout only if the first vector matches before the full copy and the last
            // vector matches after it.
            try
            {
                int n = vs.Length;
                if (n == 0) return true;
                var pri = vs[0];
                var ult = vs[n - 1];
                IntPtr c = IntPtr.Add(vs.Pointer, CabecalhoArray);
                var t = new float[3];
                System.Runtime.InteropServices.Marshal.Copy(c, t, 0, 3);
                if (t[0] != pri.x || t[1] != pri.y || t[2] != pri.z) { CopiasLentas++; return false; }
                // The destination must hold at least n × 3 floats.
                System.Runtime.InteropServices.Marshal.Copy(c, f, 0, n * 3);
                int o = (n - 1) * 3;
                if (f[o] != ult.x || f[o + 1] != ult.y || f[o + 2] != ult.z) { CopiasLentas++; return false; }
                CopiasRapidas++;
                return true;
            }
            catch { CopiasLentas++; return false; }
        }
        /// <summary>
        /// This integer version does the same checks for the first n indices. It does not touch the
        /// copy counters.
        /// </summary>
        static bool CopiaRapida(Il2CppStructArray<int> ts, int[] t, int n)
        {
            try
            {
                if (n == 0) return true;
                if (n > ts.Length) return false;
                int a = ts[0], b = ts[n - 1];
                IntPtr c = IntPtr.Add(ts.Pointer, CabecalhoArray);
                var t0 = new int[1];
                System.Runtime.InteropServices.Marshal.Copy(c, t0, 0, 1);
                if (t0[0] != a) return false;
                System.Runtime.InteropServices.Marshal.Copy(c, t, 0, n);
                return t[n - 1] == b;
            }
            catch { return false; }
        }

        // Os triângulos (em coordenadas do mundo) inteiros dentro da caixa, fora os da
        // transparência, os que ficam todos abaixo do chão e os mais altos que a parede.
        // Devolve quantos triângulos entraram em saida.
        public int Recortar(UnityEngine.Bounds caixa, List<Vector3> saida)
        {
            // The starting count lets the return value report only the triangles added by this
            // call.
            int naSaida = saida.Count;
            // Triangles whose highest vertex lies below this world height are treated as under the
            // floor and left out.
            float minH = -4999.965f;   // no mundo do jogo o chão do modelo fica em y -5000
            // Triangles taller than 85 % of the wall height are left out. For example, a non-Lobby
            // model at scale 1.5 gives 0.88 × 1.5 × 0.85 = 1.122.
            float altura = AlturaParede * 0.85f;
            Vector3 cmin = caixa.min, cmax = caixa.max;
            float minX = cmin.x, minY = cmin.y, minZ = cmin.z;
            float maxX = cmax.x, maxY = cmax.y, maxZ = cmax.z;
            for (int i = 0; i < _lotesMalha.Count; i++)
            {
                var (mesh, rend, ntri, tipo) = _lotesMalha[i];
                if (tipo == 2 || mesh == null || rend == null) continue;   // transparência: não pesa o colisor
                float[] cx;
                // Renderer bounds are computed once per batch and reused, even if the object moves
                // afterwards.
                if (!_caixaLote.TryGetValue(i, out cx))
                {
                    try
                    {
                        var b = rend.bounds;
                        cx = new[] { b.min.x, b.min.y, b.min.z, b.max.x, b.max.y, b.max.z };
                    }
                    catch { cx = new[] { 0f, 0f, 0f, -1f, -1f, -1f }; }   // caixa negativa: o lote nunca está perto
                    _caixaLote[i] = cx;
                }
                // This is a coarse rejection that uses the renderer bounds before any vertex data
                // is fetched.
                if (cx[3] < minX || cx[0] > maxX || cx[4] < minY || cx[1] > maxY || cx[5] < minZ || cx[2] > maxZ)
                    continue;
                if (!_cacheMalha.TryGetValue(i, out var c))
                {
                    // Unity returns copies of the vertex and index arrays, so they are fetched
                    // once per batch and cached below.
                    var vs = mesh.vertices;
                    var ids = mesh.triangles;
                    var matriz = rend.transform.localToWorldMatrix;
                    // When the local-to-world matrix is exactly the identity, the per-vertex
                    // transform is skipped.
                    bool ident = matriz.m00 == 1f && matriz.m11 == 1f && matriz.m22 == 1f && matriz.m01 == 0f && matriz.m02 == 0f && matriz.m10 == 0f && matriz.m12 == 0f && matriz.m20 == 0f && matriz.m21 == 0f && matriz.m03 == 0f && matriz.m13 == 0f && matriz.m23 == 0f;
                    int nv = vs.Length;
                    var mundo = new float[nv * 3];
                    // mundo first receives the raw local coordinates, which the loop then
                    // overwrites in place with world coordinates.
                    bool rapido = CopiaRapida(vs, mundo);
                    float bx0 = float.MaxValue, by0 = float.MaxValue, bz0 = float.MaxValue, bx1 = float.MinValue, by1 = float.MinValue, bz1 = float.MinValue;
                    for (int k = 0; k < nv; k++)
                    {
                        float x, y, z;
                        if (rapido)
                        {
                            x = mundo[k * 3]; y = mundo[k * 3 + 1]; z = mundo[k * 3 + 2];
                        }
                        else
                        {
                            var v = vs[k]; x = v.x; y = v.y; z = v.z;
                        }
                        if (!ident)   // leva o vértice ao mundo
                        {
                            float wx = matriz.m00 * x + matriz.m01 * y + matriz.m02 * z + matriz.m03;
                            float wy = matriz.m10 * x + matriz.m11 * y + matriz.m12 * z + matriz.m13;
                            float wz = matriz.m20 * x + matriz.m21 * y + matriz.m22 * z + matriz.m23;
                            x = wx; y = wy; z = wz;
                        }
                        mundo[k * 3] = x; mundo[k * 3 + 1] = y; mundo[k * 3 + 2] = z;
                        if (x < bx0) bx0 = x;
                        if (x > bx1) bx1 = x;
                        if (y < by0) by0 = y;
                        if (y > by1) by1 = y;
                        if (z < bz0) bz0 = z;
                        if (z > bz1) bz1 = z;
                    }
                    // Only the first ntri × 3 indices are used. This leaves out the reversed back
                    // faces of two-sided batches.
                    int qtde = Math.Min(ntri * 3, ids.Length);
                    var tri = new int[qtde];
                    if (!CopiaRapida(ids, tri, qtde))
                        for (int k = 0; k < qtde; k++) tri[k] = ids[k];
                    // The cache holds the transformed vertices, the indices and the exact world
                    // box. The mesh is not read again until Destruir.
                    c = (mundo, tri, new[] { bx0, by0, bz0, bx1, by1, bz1 });
                    _cacheMalha[i] = c;
                }
                var lc = c.Item3;
                // This is a second rejection that uses the exact world box of the transformed
                // vertices.
                if (lc[3] < minX || lc[0] > maxX || lc[4] < minY || lc[1] > maxY || lc[5] < minZ || lc[2] > maxZ)
                    continue;
                var mn = c.Item1;
                var ids2 = c.Item2;
                for (int j = 0; j + 2 < ids2.Length; j += 3)
                {
                    // Indices are multiplied by 3 to address the flat xyz array.
                    int a = ids2[j] * 3, b = ids2[j + 1] * 3, d = ids2[j + 2] * 3;
                    float ax = mn[a], ay = mn[a + 1], az = mn[a + 2];
                    // A triangle is output only when all three vertices lie inside the box. Each
                    // vertex is tested in turn, and the loop moves on at the first failure.
                    if (ax < minX || ax > maxX || ay < minY || ay > maxY || az < minZ || az > maxZ) continue;
                    float bx = mn[b], by = mn[b + 1], bz = mn[b + 2];
                    if (bx < minX || bx > maxX || by < minY || by > maxY || bz < minZ || bz > maxZ) continue;
                    float cx2 = mn[d], cy2 = mn[d + 1], cz2 = mn[d + 2];
                    if (cx2 < minX || cx2 > maxX || cy2 < minY || cy2 > maxY || cz2 < minZ || cz2 > maxZ) continue;
                    float yMin = Math.Min(ay, Math.Min(by, cy2));
                    float yMax = Math.Max(ay, Math.Max(by, cy2));
                    // This applies the floor and wall-height filters set at the start of the
                    // method.
                    if (yMax < minH || yMax - yMin > altura) continue;
                    saida.Add(new Vector3 { x = ax, y = ay, z = az });
                    saida.Add(new Vector3 { x = bx, y = by, z = bz });
                    saida.Add(new Vector3 { x = cx2, y = cy2, z = cz2 });
                }
            }
            // The result is the number of triangles appended, which is three vectors each.
            return (saida.Count - naSaida) / 3;
        }

        // Pontos extras (no mundo do jogo) que também ligam os pedaços por perto no recorte.
        public static readonly List<Vector2> PontosExtras = new List<Vector2>();
    }
}
