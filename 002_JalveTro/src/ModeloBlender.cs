// Importador de modelos do Blender embutidos como pacote .cfpm (gzip, formato
// CFPM v1): peças rígidas, armadura com ossos (pele skinned) e, quando pedido,
// a cena separada por estado (peça luz, pintada com a cor do estado).

using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace JalveTro;

/// <summary>
/// A loaded model, shared through the cache by every instance made from it. Pieces stay in file
/// order, and Instanciar requires each parent to come before its children.
/// </summary>
internal sealed class ModeloBlender
{
    private static readonly Dictionary<string, ModeloBlender> _cache =
        new Dictionary<string, ModeloBlender>();
    /// <summary>
    /// Names that failed to load. They are never retried, and Carregar returns null for them for
    /// the rest of the process.
    /// </summary>
    private static readonly HashSet<string> _falhou = new HashSet<string>();
    private static readonly object _trava = new object();
    /// <summary>
    /// Once set, every later skinned piece in any instance is built rigid. Nothing resets it.
    /// </summary>
    private static bool _semPele;
    public readonly List<Peca> Pecas = new List<Peca>();
    public string Nome;

    /// <summary>
    /// Tipo 0 is a joint with no mesh, 1 is a rigid mesh, 2 is a skinned mesh. V and N hold packed
    /// x,y,z triples, so NV is V.Length / 3.
    /// </summary>
    internal sealed class Peca
    {
        public string Nome;
        public int Pai;
        public Vector3 Pos, Esc;
        public Quaternion Rot;
        public byte Tipo;
        public float[] V, N;
        /// <summary>
        /// Tinta selects the painting rule in Cor. R also serves as the baked shading factor for
        /// tinted vertices.
        /// </summary>
        public byte[] Tinta, R, G, B, Ossos, Pesos;
        public int[] Tris;

        public int NV => V == null ? 0 : V.Length / 3;
        /// <summary>
        /// Stored on the piece, so every instance of the model and its outline shell share one
        /// array.
        /// </summary>
        public Il2CppStructArray<BoneWeight> PesosProntos; // materializados uma vez, com a malha
    }

    // Uma instância do modelo na cena, com suas malhas e o traje pintado nelas.
    internal sealed class Instancia
    {
        public readonly Dictionary<string, Transform> Juntas = new Dictionary<string, Transform>();
        public readonly List<GameObject> Objetos = new List<GameObject>();
        public Transform Raiz;
        // A malha da peça luz (a do estado) e o brilho de cada vértice dela.
        public Mesh MalhaEstado;
        public float[] BrilhoEstado;
        private readonly List<(Mesh m, Peca p, int[] vs)> _tingidas = new List<(Mesh, Peca, int[])>();
        // O objeto de cada peça, por nome, e a malha de luz de cada peça rígida
        // separada por estado, com o brilho dos vértices.
        public readonly Dictionary<string, GameObject> PecasGo = new Dictionary<string, GameObject>();
        public readonly Dictionary<string, (Mesh m, float[] b)> LuzDe = new Dictionary<string, (Mesh, float[])>();

        /// <summary>Registra uma malha pra ser pintada por <see cref="Colorir"/>;
        /// <paramref name="vs"/> mapeia a ordem da malha pra ordem dos vértices da peça
        /// (nulo: a mesma ordem).</summary>
        internal void Tingida(Mesh m, Peca p, int[] vs) => _tingidas.Add((m, p, vs));

        /// <summary>Manda todas as peças pra uma camada.</summary>
        public void PorCamada(int camada)
        {
            foreach (var g in Objetos)
            {
                g.layer = camada;
            }
        }

        /// <summary>
        /// The red of -1 never matches a real colour, so the first Colorir always paints.
        /// </summary>
        private Color _traje = new Color(-1, 0, 0);
        private Color _sombra, _estado;

        /// <summary>Repinta as cores por vértice de todas as malhas com o traje, a sombra
        /// e a cor do estado. Nada faz se as cores não mudaram.</summary>
        public void Colorir(Color traje, Color sombra, Color estado)
        {
            if (traje == _traje && sombra == _sombra && estado == _estado)
            {
                return;
            }
            _traje = traje;
            _sombra = sombra;
            _estado = estado;
            foreach (var (m, p, vs) in _tingidas)
            {
                var n = vs == null ? p.NV : vs.Length;
                var got = new Il2CppStructArray<Color32>(n);
                for (int i = 0; i < n; i++)
                {
                    got[i] = Cor(p, vs == null ? i : vs[i], traje, sombra, estado);
                }
                m.colors32 = got;
            }
        }

        internal static Color32 Cor(Peca p, int k, Color traje, Color sombra, Color estado)
        {
            var c = new Color32 { a = 255 };
            // R doubles as shading for tinta 1 and 2. For those vertices, G and B are not read.
            float b = p.R[k] / 255f; // sombreamento baked no Blender
            switch (p.Tinta[k])
            {
                case 1: // tecido: sombra → traje, pela intensidade do sombreamento
                    // Example: sombra.r 0.44, traje.r 0.8, b 0.5 gives 0.62, which B turns into
                    // 158.
                    c.r = B(sombra.r + (traje.r - sombra.r) * b);
                    c.g = B(sombra.g + (traje.g - sombra.g) * b);
                    c.b = B(sombra.b + (traje.b - sombra.b) * b);
                    break;
                case 2: // estado: a cor do estado, escurecida ou clareada pelo sombreamento
                    // dim runs from 0.45 at b=0 to 1.2 at b=1. Bright vertices can therefore
                    // exceed the state colour and clamp at 255.
                    float dim = 0.45f + (0.75f * b);
                    c.r = B(estado.r * dim);
                    c.g = B(estado.g * dim);
                    c.b = B(estado.b * dim);
                    break;
                default: // fixo: a cor do Blender, sem traje nem estado
                    c.r = p.R[k];
                    c.g = p.G[k];
                    c.b = p.B[k];
                    break;
            }
            return c;
        }

        /// <summary>
        /// Clamps to 0..1 and rounds to the nearest byte. 0.5 gives (int)(127.5 + 0.5) = 128.
        /// </summary>
        private static byte B(float v) => (byte)(v <= 0 ? 0 : v >= 1 ? 255 : (int)((v * 255f) + 0.5f));
    }

    /// <summary>Carrega os modelos em segundo plano, na ordem dada.</summary>
    public static void Aquecer(params string[] nomes) =>
        System.Threading.Tasks.Task.Run(() =>
        {
            foreach (var n in nomes)
            {
                // Carregar already logs and records its own failures. Anything else thrown here is
                // dropped so the remaining names still load.
                try { Carregar(n); } catch { }
            }
        });

    /// <summary>Carrega um modelo embutido, uma vez por nome. O aquecimento em
    /// segundo plano e a thread principal podem carregar ao mesmo tempo: a trava
    /// protege o cache.</summary>
    public static ModeloBlender Carregar(string nome)
    {
        lock (_trava)
        {
            // The whole load runs under the lock, so a name is decoded at most once. A caller
            // waits while the warm-up finishes the same name.
            return CarregarSemTrava(nome);
        }
    }

    private static ModeloBlender CarregarSemTrava(string nome)
    {
        if (_cache.TryGetValue(nome, out var cached))
        {
            return cached;
        }
        if (_falhou.Contains(nome))
        {
            return null;
        }

        try
        {
            var sw = System.DateTime.UtcNow;
            // The resource name is "JalveTro." + nome + ".cfpm.gz".
            using (var st = typeof(ModeloBlender).Assembly.GetManifestResourceStream(
                "JalveTro." + nome + ".cfpm.gz"))
            {
                if (st == null)
                {
                    _falhou.Add(nome);
                    Plugin.Registro.LogWarning($"[fp] modelo do Blender {nome}: não está no DLL");
                    return null;
                }

                using (var gz = new GZipStream(st, CompressionMode.Decompress))
                using (var ms = new MemoryStream())
                {
                    // Copia todo o stream descomprimido.
                    gz.CopyTo(ms);
                    // Rewinds after the copy so the reader starts at the header.
                    ms.Position = 0;
                    cached = Ler(new BinaryReader(ms));
                }
            }
            // Only a successful read reaches the cache. An exception in Ler lands in the catch and
            // marks the name as failed.
            cached.Nome = nome;
            _cache[nome] = cached;
            int nv = 0, tr = 0;
            foreach (var pc in cached.Pecas)
            {
                nv += pc.NV;
                tr += pc.Tris == null ? 0 : pc.Tris.Length / 3;
            }
            Plugin.Registro.LogInfo(
                $"[fp] modelo do Blender {nome}: {cached.Pecas.Count} peças, {nv} vértices, " +
                $"{tr} triângulos em {(System.DateTime.UtcNow - sw).TotalMilliseconds:0} ms");
            return cached;
        }
        catch (System.Exception e)
        {
            _falhou.Add(nome);
            Plugin.Registro.LogWarning($"[fp] modelo do Blender {nome}: {e.Message}");
            return null;
        }
    }

    private static ModeloBlender Ler(BinaryReader r)
    {
        // Header: 4 characters, uint16 version, uint16 piece count.
        if (new string(r.ReadChars(4)) != "CFPM")
        {
            throw new InvalidDataException("não é um .cfpm");
        }
        int versao = r.ReadUInt16();
        if (versao != 1)
        {
            throw new InvalidDataException($"versão {versao}");
        }
        // Each piece record holds a uint16 name length, UTF-8 name, int16 parent, position (3
        // floats), rotation x,y,z,w, scale (3 floats), and type byte.
        int npecas = r.ReadUInt16();

        var cena = new ModeloBlender();
        for (int p = 0; p < npecas; p++)
        {
            var pc = new Peca();
            var len = r.ReadUInt16();
            pc.Nome = Encoding.UTF8.GetString(r.ReadBytes(len));
            // A negative parent means the piece hangs directly under the Transform given to
            // Instanciar.
            pc.Pai = r.ReadInt16();
            pc.Pos = V3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            pc.Rot = new Quaternion { x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle(), w = r.ReadSingle() };
            pc.Esc = V3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            pc.Tipo = r.ReadByte();
            // Tipo 0 pieces end here, with no vertices and no triangles.
            if (pc.Tipo != 0)
            {
                // Position and normal are interleaved per vertex: six floats each.
                int nv = (int)r.ReadUInt32();
                pc.V = new float[nv * 3];
                pc.N = new float[nv * 3];
                for (int i = 0; i < nv; i++)
                {
                    pc.V[i * 3] = r.ReadSingle();
                    pc.V[i * 3 + 1] = r.ReadSingle();
                    pc.V[i * 3 + 2] = r.ReadSingle();
                    pc.N[i * 3] = r.ReadSingle();
                    pc.N[i * 3 + 1] = r.ReadSingle();
                    pc.N[i * 3 + 2] = r.ReadSingle();
                }
                pc.Tinta = new byte[nv];
                pc.R = new byte[nv]; pc.G = new byte[nv]; pc.B = new byte[nv];
                // Then four bytes per vertex: tinta, r, g, b.
                for (int i = 0; i < nv; i++)
                {
                    pc.Tinta[i] = r.ReadByte(); pc.R[i] = r.ReadByte(); pc.G[i] = r.ReadByte(); pc.B[i] = r.ReadByte();
                }
                if (pc.Tipo == 2)
                {
                    // Skinned pieces only: four bone bytes, then four weight bytes, per vertex.
                    pc.Ossos = new byte[nv * 4]; pc.Pesos = new byte[nv * 4];
                    for (int i = 0; i < nv; i++)
                    {
                        for (int j = 0; j < 4; j++)
                        {
                            pc.Ossos[i * 4 + j] = r.ReadByte();
                        }
                        for (int j = 0; j < 4; j++)
                        {
                            pc.Pesos[i * 4 + j] = r.ReadByte();
                        }
                    }
                }
                // This counts indices, not triangles. Three indices make one triangle.
                int ntri = (int)r.ReadUInt32();
                pc.Tris = new int[ntri];
                for (int i = 0; i < ntri; i++)
                {
                    pc.Tris[i] = (int)r.ReadUInt32();
                }
            }
            cena.Pecas.Add(pc);
        }
        return cena;
    }

    private static Vector3 V3(float x, float y, float z) => new Vector3 { x = x, y = y, z = z };

    /// <summary>Cria o modelo debaixo de <paramref name="pai"/>. espelha: espelha em X.
    /// contorno e casca: material e grossura da casca do contorno (nula ou zero: sem
    /// casca). separarEstado: divide as peças rígidas pela tinta, com a peça luz
    /// pintada na cor do estado.</summary>
    public Instancia Instanciar(string nome, Transform pai, bool espelha, Material mat, Material contorno,
        float casca, bool separarEstado = false)
    {
        var inst = new Instancia();
        var ossos = new Transform[Pecas.Count];
        var pelePecas = new List<Transform>();
        float mx = espelha ? -1 : 1;

        for (int i = 0; i < Pecas.Count; i++)
        {
            var p = Pecas[i];
            // ossos[p.Pai] must already be filled, so the parent index must be lower than i.
            var quem = p.Pai < 0 ? pai : ossos[p.Pai];
            var go = Espaco.Objeto(p.Pai < 0 ? nome : p.Nome, quem);
            var t = p.Pos;
            // Mirroring in X negates the x of the position and the y and z of the rotation.
            t.x *= mx;
            var q = p.Rot;
            if (espelha)
            {
                q.y = -q.y; q.z = -q.z; // espelho em X
            }
            go.transform.localPosition = t;
            go.transform.localRotation = q;
            go.transform.localScale = p.Esc;
            ossos[i] = go.transform;
            inst.Objetos.Add(go);
            // Keyed by name, so a later piece with the same name replaces the earlier one.
            inst.PecasGo[p.Nome] = go;

            // Joint pieces become the skeleton. A skinned piece's bone indices refer to the joints
            // in the order they appeared before it.
            if (p.Tipo == 0)
            {
                pelePecas.Add(go.transform);
                inst.Juntas[p.Nome] = go.transform;
                if (p.Pai < 0)
                {
                    inst.Raiz = go.transform;
                }
                continue;
            }
            // Without a root joint, the first mesh piece serves as the root.
            if (inst.Raiz == null)
            {
                inst.Raiz = go.transform;
            }

            // The state-split path never adds an outline shell.
            if (p.Tipo == 1 && separarEstado)
            {
                Rigida(inst, p, go, espelha, mat, separar: true);
            }
            else if (p.Tipo == 1)
            {
                // Sem estado: um pedaço só, com a casca do contorno quando houver material pra ela.
                Rigida(inst, p, go, espelha, mat, separar: false);
                if (contorno != null)
                {
                    Casca(inst, p, go, espelha, contorno, casca);
                }
            }
            else
            {
                // Pele skinned: os ossos são as juntas já criadas, na ordem do arquivo.
                // Se o jogo não tem a malha com pele, a peça vai rígida.
                if (_semPele)
                {
                    Rigida(inst, p, go, espelha, mat, separar: false);
                    if (contorno != null)
                    {
                        Casca(inst, p, go, espelha, contorno, casca);
                    }
                    continue;
                }
                try
                {

                    var malha = Malha(p, espelha);
                    // Weights go on before Pele assigns bindposes and the mesh to the renderer.
                    malha.boneWeights = PesosDe(p);
                    Pele(go.AddComponent<SkinnedMeshRenderer>(), malha, pelePecas, go.transform, mat);
                    inst.Tingida(malha, p, null);
                    // Casca do contorno animada pelo mesmo esqueleto.
                    if (contorno != null && casca > 0f)
                    {
                        // The shell child sits at the identity under the piece, so its bindposes
                        // match those of the skin it follows.
                        var contornoGo = Espaco.Objeto("contorno", go.transform);
                        inst.Objetos.Add(contornoGo);
                        var malhaCasca = Malha(p, espelha, casca, virar: true);
                        malhaCasca.boneWeights = PesosDe(p);
                        Pele(contornoGo.AddComponent<SkinnedMeshRenderer>(), malhaCasca, pelePecas,
                            contornoGo.transform, contorno);
                    }
                }
                catch (System.Exception e)
                    when (e is System.MissingMethodException || e is System.MissingFieldException
                          || e is System.TypeLoadException || e is System.EntryPointNotFoundException)
                {
                    // This is static, so it also affects later instances and other models.
                    _semPele = true; // o resto das peles vai rígido
                    try
                    {
                        Plugin.Registro.LogWarning($"[compat] o jogo não tem a malha com pele ({e.GetType().Name}): peças rígidas");
                    }
                    catch
                    {
                    }
                    Rigida(inst, p, go, espelha, mat, false);
                    if (contorno != null)
                    {
                        Casca(inst, p, go, espelha, contorno, casca);
                    }
                }
            }
        }

        // Initial paint of every registered mesh with the default suit, shadow and white state.
        inst.Colorir(new Color(0.8f, 0.4f, 0.1f), new Color(0.44f, 0.22f, 0.05f), Color.white);
        return inst;
    }

    private static void Pele(SkinnedMeshRenderer smr, Mesh malha, List<Transform> ossos, Transform dono, Material mat)
    {
        var bones = new Il2CppReferenceArray<Transform>(ossos.Count);
        var binds = new Il2CppStructArray<Matrix4x4>(ossos.Count);
        var lv = dono.localToWorldMatrix;
        for (int i = 0; i < ossos.Count; i++)
        {
            bones[i] = ossos[i];
            // The bindpose is taken from the current pose, so the mesh appears undeformed at
            // creation. Vertices are in the owner's local space.
            binds[i] = ossos[i].worldToLocalMatrix * lv;
        }
        malha.bindposes = binds;
        smr.sharedMesh = malha;
        smr.bones = bones;
        smr.rootBone = ossos[0];
        // Recomputes bounds from the animated bones so culling follows the moving skin.
        smr.updateWhenOffscreen = true;
        smr.sharedMaterial = mat;
        smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        smr.receiveShadows = false;
    }

    /// <summary>Peça rígida num MeshFilter: sem estado ela é um pedaço só; com estado
    /// divide os triângulos pela tinta do primeiro vértice: o resto da peça e a peça
    /// luz (tinta 2), num objeto filho com a cor do estado e o brilho de cada vértice
    /// guardado na instância.</summary>
    private static void Rigida(Instancia inst, Peca p, GameObject go, bool espelha, Material mat,
        bool separar)
    {
        if (!separar)
        {
            var unico = Malha(p, espelha);
            Renderizar(go, unico, mat);
            inst.Tingida(unico, p, null);
            return;
        }
        var sombra = new List<int>();
        var acesa = new List<int>();
        // Each triangle goes by the tinta of its first vertex. A mixed triangle goes wholly to one
        // side.
        for (int i = 0; i < p.Tris.Length; i += 3)
        {
            var l = p.Tinta[p.Tris[i]] == 2 ? acesa : sombra;
            l.Add(p.Tris[i]);
            l.Add(p.Tris[i + 1]);
            l.Add(p.Tris[i + 2]);
        }
        var malha = Malha(p, espelha, 0f, false, sombra);
        Renderizar(go, malha, mat);
        // _ultimosVertices is overwritten by the next Malha call, so it must be read right after
        // each call.
        inst.Tingida(malha, p, _ultimosVertices);
        // With no lit triangles, no luz child is made and MalhaEstado keeps its previous value.
        if (acesa.Count == 0)
        {
            return;
        }
        var malhaLuz = Malha(p, espelha, 0f, false, acesa);
        var vertsLuz = _ultimosVertices;
        var luz = Espaco.Objeto("luz", go.transform);
        inst.Objetos.Add(luz);
        Renderizar(luz, malhaLuz, mat);
        inst.Tingida(malhaLuz, p, vertsLuz);
        // MalhaEstado and BrilhoEstado end up holding the last split piece that had lit triangles.
        // LuzDe keeps each of them.
        inst.MalhaEstado = malhaLuz;
        inst.BrilhoEstado = new float[vertsLuz.Length];
        for (int i = 0; i < vertsLuz.Length; i++)
        {
            // Uses the same shading factor that Cor applies to tinta 2.
            inst.BrilhoEstado[i] = p.R[vertsLuz[i]] / 255f;
        }
        inst.LuzDe[p.Nome] = (malhaLuz, inst.BrilhoEstado);
    }

    /// <summary>Casca do contorno de uma peça rígida: a malha inflada ao longo das
    /// normais e com os triângulos virados, num MeshFilter próprio.</summary>
    private static void Casca(Instancia inst, Peca p, GameObject go, bool espelha, Material contorno, float casca,
        List<int> tris = null)
    {
        // A thickness of zero or less creates no shell object.
        if (casca <= 0f)
        {
            return;
        }
        var cascaGo = Espaco.Objeto("contorno", go.transform);
        inst.Objetos.Add(cascaGo);
        // The shell is never registered with Tingida, so Colorir never paints it.
        Renderizar(cascaGo, Malha(p, espelha, casca, virar: true, tris: tris), contorno);
    }

    private static void Renderizar(GameObject go, Mesh m, Material mat)
    {
        go.AddComponent<MeshFilter>().sharedMesh = m;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }

    /// <summary>Índices de vértice da última malha feita por <see cref="Malha"/>:
    /// mapa da ordem nova (a do <c>mesh.colors32</c>) pra ordem dos dados
    /// embutidos. Nulo quando a malha usa a ordem deles inteira. Lida logo depois.</summary>
    [System.ThreadStatic]
    private static int[] _ultimosVertices;

    // Índices em 16 bits; 32 bits quando a malha passa de 65000 vértices.
    private static Mesh Malha(Peca p, bool espelha, float inflar = 0f, bool virar = false,
        List<int> tris = null)
    {
        // Com uma lista de triângulos, a malha usa só os vértices que eles
        // indexam, compactados na ordem em que aparecem.
        int[] mapa = null, paOrig = null;
        // Example: tris 5,2,5,7 gives origens [5,2,7], with mapa[5]=0, mapa[2]=1 and mapa[7]=2.
        int n = p.NV;
        if (tris != null)
        {
            mapa = new int[p.NV];
            for (int i = 0; i < mapa.Length; i++)
            {
                mapa[i] = -1;
            }
            var origens = new List<int>();
            foreach (var t in tris)
            {
                if (mapa[t] < 0)
                {
                    mapa[t] = origens.Count;
                    origens.Add(t);
                }
            }
            paOrig = origens.ToArray();
            n = paOrig.Length;
        }
        // Null when no triangle list was given, meaning the mesh keeps the file's full vertex
        // order.
        _ultimosVertices = paOrig;
        float mx = espelha ? -1 : 1;
        var verts = new Il2CppStructArray<Vector3>(n);
        var normais = new Il2CppStructArray<Vector3>(n);
        for (int j = 0; j < n; j++)
        {
            int i = paOrig == null ? j : paOrig[j];
            // Infla ao longo da normal (só na casca do contorno).
            float nx = p.N[i * 3] * mx, ny = p.N[i * 3 + 1], nz = p.N[i * 3 + 2];
            verts[j] = new Vector3
            {
                x = (p.V[i * 3] * mx) + (nx * inflar),
                y = p.V[i * 3 + 1] + (ny * inflar),
                z = p.V[i * 3 + 2] + (nz * inflar)
            };
            // Normais exportadas do Blender.
            normais[j] = new Vector3 { x = nx, y = ny, z = nz };
        }
        var trisAtivos = (System.Collections.Generic.IList<int>)tris ?? p.Tris;
        int ntri = trisAtivos.Count;
        var indices = new Il2CppStructArray<int>(ntri);
        // A mirror reverses handedness and the shell shows its back faces. Each one inverts the
        // winding, and both together cancel out.
        bool virado = espelha ^ virar;
        for (int i = 0; i < ntri; i += 3)
        {
            int a = trisAtivos[i], b = trisAtivos[i + 1], c = trisAtivos[i + 2];
            if (mapa != null)
            {
                a = mapa[a]; b = mapa[b]; c = mapa[c];
            }
            indices[i] = a;
            if (virado) // com espelho, ordem invertida; na casca, o inverso
            {
                indices[i + 1] = c; indices[i + 2] = b;
            }
            else
            {
                indices[i + 1] = b; indices[i + 2] = c;
            }
        }
        var m = new Mesh
        {
            name = "JalveTro_Blender_" + p.Nome + (inflar > 0f ? "_contorno" : ""),
            hideFlags = UnityEngine.HideFlags.HideAndDontSave
        };
        // 16-bit indices reach only 65535, and 65000 keeps a margin below that.
        if (n > 65000)
        {
            m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }
        // Vértices e normais por atribuição em bloco.
        m.vertices = verts;
        m.normals = normais;
        // Set after the vertices, since Unity checks indices against the current vertex count.
        m.triangles = indices;
        m.RecalculateBounds();
        return m;
    }

    /// <summary>BoneWeights da peça pele, na ordem dos vértices da malha: quatro ossos
    /// e quatro pesos por vértice. Materializados uma vez por peça.</summary>
    private static Il2CppStructArray<BoneWeight> PesosDe(Peca p)
    {
        if (p.PesosProntos != null)
        {
            return p.PesosProntos;
        }
        int n = p.NV;
        var pesos = new Il2CppStructArray<BoneWeight>(n);
        for (int i = 0; i < n; i++)
        {
            var w = new BoneWeight();
            w.boneIndex0 = p.Ossos[i * 4];
            w.boneIndex1 = p.Ossos[i * 4 + 1];
            w.boneIndex2 = p.Ossos[i * 4 + 2];
            w.boneIndex3 = p.Ossos[i * 4 + 3];
            // Byte weights map to 0..1. Bytes summing to 255 give a total of 1, for example 128
            // and 127 give 0.502 and 0.498.
            w.weight0 = p.Pesos[i * 4] / 255f;
            w.weight1 = p.Pesos[i * 4 + 1] / 255f;
            w.weight2 = p.Pesos[i * 4 + 2] / 255f;
            w.weight3 = p.Pesos[i * 4 + 3] / 255f;
            pesos[i] = w;
        }
        p.PesosProntos = pesos;
        return pesos;
    }
}
