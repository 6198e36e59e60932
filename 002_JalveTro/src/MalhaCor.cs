/*
 * MalhaCor collects coloured boxes into vertex, colour and index lists and bakes them into a mesh.
 * Each mesh is drawn with one lazily made unlit vertex-colour material. Dutos3D uses it to build a
 * dark frame and a slatted lid for each vent, centred on the vent's sprite. Each frame it swings
 * every lid about a hinge, driven either by the vent sprite's animation or by recent Arms data.
 * Every mesh built is kept in a list so that Destruir can free it.
 */
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using System.Collections.Generic;
using Object = UnityEngine.Object;

namespace JalveTro
{
    /// <summary>Monta malhas com cor de vértice (Color32).</summary>
    internal sealed class MalhaCor
    {
        /// <summary>
        /// A fixed direction used only to bake per-face brightness into the vertex colours.
        /// </summary>
        private static readonly Vector3 Luz = new Vector3(0.5f, 0.8f, 0.35f).normalized;

        private readonly List<Vector3> _v = new List<Vector3>();
        private readonly List<Color32> _c = new List<Color32>();
        private readonly List<int> _t = new List<int>();

        /// <summary>
        /// c is the box centre and t its full size. Each face gets its own four vertices, so the
        /// box adds 24 vertices and 12 triangles, and each face keeps a flat colour.
        /// </summary>
        public void Caixa(Vector3 c, Vector3 t, Color cor)
        {
            Vector3 m = t * 0.5f;
            Vector3[] oc = new Vector3[8] {
                new Vector3(-1,-1,-1), new Vector3( 1,-1,-1), new Vector3( 1, 1,-1), new Vector3(-1, 1,-1),
                new Vector3(-1,-1, 1), new Vector3( 1,-1, 1), new Vector3( 1, 1, 1), new Vector3(-1, 1, 1)
            };
            int[][] faces = new int[6][] {
                new int[]{0,3,2,1},new int[]{4,5,6,7},new int[]{0,4,7,3},
                new int[]{1,2,6,5},new int[]{3,7,6,2},new int[]{0,1,5,4}
            };
            Vector3[] normais = new Vector3[6] { Vector3.back, Vector3.forward, Vector3.left, Vector3.right, Vector3.up, Vector3.down };
            for (int f = 0; f < 6; f++)
            {
                // Abs makes opposite faces equally lit. For the up face, the dot with the
                // normalized light is about 0.795, so brightness is 0.58 + 0.42 × 0.795 ≈ 0.91
                // times the colour.
                float lum = Mathf.Clamp01(0.58f + 0.42f * Mathf.Abs(Vector3.Dot(normais[f], Luz)));
                Color cf = cor * lum;
                // Multiplying by lum also scaled alpha, so it is forced back to opaque.
                cf.a = 1f;
                int b = _v.Count;
                for (int i = 0; i < 4; i++)
                {
                    _v.Add(c + Vector3.Scale(oc[faces[f][i]], m));
                    _c.Add(cf);
                }
                // Each quad is split into two triangles along its diagonal from vertex b to vertex
                // b+2.
                _t.Add(b); _t.Add(b + 1); _t.Add(b + 2);
                _t.Add(b); _t.Add(b + 2); _t.Add(b + 3);
            }
        }

        /// <summary>
        /// The lists are never cleared, so a second Fazer on the same builder also contains the
        /// earlier boxes. HideAndDontSave keeps the mesh alive across scene changes, so its owner
        /// must destroy it.
        /// </summary>
        public Mesh Fazer(string nome)
        {
            Mesh malha = new Mesh { name = nome, hideFlags = HideFlags.HideAndDontSave };
            malha.vertices = Espaco.Arr(_v);
            malha.colors32 = Espaco.Arr(_c);
            malha.triangles = Espaco.Arr(_t);
            malha.RecalculateBounds();
            return malha;
        }

        private static Material _mat;
        public static Material Material
        {
            get
            {
                // When the shader cannot be found, null is returned and creation is retried on the
                // next access. Callers like Dutos3D.Criar bail out on that null.
                if (_mat == null)
                {
                    Shader sh = Materiais.Achar("ProBuilder/UnlitVertexColor");
                    if (sh == null) return null;
                    _mat = new Material(sh) { name = "JalveTro_Cor", hideFlags = HideFlags.HideAndDontSave, renderQueue = 2000 };
                }
                return _mat;
            }
        }

        /// <summary>
        /// The new renderer shares the single material; shadows are turned off both ways.
        /// </summary>
        public static GameObject Objeto(string nome, Transform pai, Mesh m)
        {
            GameObject go = Espaco.Objeto(nome, pai);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }
    }

    /// <summary>Duto no mundo: moldura escura + tampa azulada com ripas, presa por uma dobradiça.</summary>
    internal sealed class Dutos3D
    {
        /// <summary>
        /// Parado is the idle sprite used to detect animation. Ate is the time the lid stays open
        /// until, and Abre is the opening progress from 0 to 1. ArmsQuadro starts at -10 so that no
        /// Arms data counts before Arms is first called.
        /// </summary>
        private sealed class Duto
        {
            public Vent V;
            public SpriteRenderer R;
            public Sprite Parado;
            public Transform Tampa, Lado;
            public bool Virada;
            public float Abre, Ate;
            public GameObject Raiz;
            public float W, P;
            public Mesh Moldura;
            public bool ArmsAberta;
            public Vector2 ArmsDesloc;
            public Vector3 TampaBase;
            public bool BaseLida;
            public int ArmsQuadro = -10;
        }

        private readonly List<Duto> _dutos = new List<Duto>();
        private readonly List<Mesh> _malhas = new List<Mesh>();

        public int Quantos => _dutos.Count;

        /// <summary>
        /// With soAcesos set, only vents whose renderer is enabled are built. A missing material
        /// returns an empty set.
        /// </summary>
        public static Dutos3D Criar(Transform pai, bool soAcesos = false)
        {
            Dutos3D d = new Dutos3D();
            if (MalhaCor.Material == null) return d;
            try
            {
                ShipStatus ss = ShipStatus.Instance;
                if (ss == null || ss.AllVents == null) return d;
                foreach (Vent vent in ss.AllVents)
                {
                    if (vent == null) continue;
                    SpriteRenderer rend = null;
                    try { rend = vent.myRend; } catch { }
                    if (soAcesos)
                    {
                        bool aceso = false;
                        try { aceso = rend != null && rend.enabled; } catch { }
                        if (!aceso) continue;
                    }
                    Bounds b;
                    // Vents without a readable renderer get a default 0.6 × 0.36 footprint around
                    // their transform.
                    try { b = rend != null ? rend.bounds : new Bounds(vent.transform.position, new Vector3(0.6f, 0.36f, 0f)); }
                    catch { b = new Bounds(vent.transform.position, new Vector3(0.6f, 0.36f, 0f)); }
                    // The sprite size is shrunk to 92% and clamped: a 1.0-wide sprite gives 0.92,
                    // while a 2.0-wide one is capped at 1.1.
                    float w = Mathf.Clamp(b.size.x * 0.92f, 0.35f, 1.1f);
                    float h = Mathf.Clamp(b.size.y * 0.92f, 0.25f, 0.9f);
                    Vector2 ch = b.center;  // centro do sprite, não do transform

                    MalhaCor m = new MalhaCor();
                    Color mol = new Color(0.25f, 0.27f, 0.3f);
                    // Four bars 0.06 thick form the frame in the x–z plane, with y up. A dark
                    // floor inset 0.05 on each side fills the opening.
                    m.Caixa(new Vector3(0f, 0.012f, h * 0.5f - 0.03f), new Vector3(w, 0.024f, 0.06f), mol);
                    m.Caixa(new Vector3(0f, 0.012f, -h * 0.5f + 0.03f), new Vector3(w, 0.024f, 0.06f), mol);
                    m.Caixa(new Vector3(w * 0.5f - 0.03f, 0.012f, 0f), new Vector3(0.06f, 0.024f, h), mol);
                    m.Caixa(new Vector3(-w * 0.5f + 0.03f, 0.012f, 0f), new Vector3(0.06f, 0.024f, h), mol);
                    m.Caixa(new Vector3(0f, 0.004f, 0f), new Vector3(w - 0.1f, 0.008f, h - 0.1f),
                        new Color(0.03f, 0.03f, 0.04f));
                    Mesh malMol = m.Fazer("JalveTro_DutoMoldura");
                    d._malhas.Add(malMol);

                    GameObject raiz = Espaco.Objeto("JalveTro_Duto", pai);
                    raiz.transform.position = Espaco.P(ch, 0f);
                    MalhaCor.Objeto("moldura", raiz.transform, malMol);

                    // tampa
                    MalhaCor t = new MalhaCor();
                    float lb = w - 0.1f;
                    float ls = h - 0.1f;
                    Color azul = new Color(0.50f, 0.54f, 0.58f);
                    // The plate runs from z = 0 back to z = -ls, so its edge sits on the hinge
                    // origin. Placing the hinge at +ls/2 makes the closed lid span the whole
                    // opening.
                    t.Caixa(new Vector3(0f, 0.012f, -ls * 0.5f), new Vector3(lb, 0.018f, ls), azul * 0.9f);
                    // There is roughly one slat per 0.07 of depth, with at least 3; ls = 0.5 gives
                    // 0.5 / 0.07 ≈ 7.1, so 7 slats, each 45% of its band deep.
                    int n = Mathf.Max(3, Mathf.RoundToInt(ls / 0.07f));
                    for (int i = 0; i < n; i++)
                    {
                        float y = -ls * (i + 0.5f) / n;
                        t.Caixa(new Vector3(0f, 0.026f, y), new Vector3(lb * 0.92f, 0.012f, ls / n * 0.45f), azul * 1.08f);
                    }
                    Mesh malTampa = t.Fazer("JalveTro_DutoTampa");
                    d._malhas.Add(malTampa);

                    // Lado sits between the root and the hinge so that a 180° turn about y can
                    // move the hinge to the opposite edge when the sprite is flipped.
                    GameObject lado = Espaco.Objeto("lado", raiz.transform);
                    GameObject dob = Espaco.Objeto("dobradica", lado.transform);
                    dob.transform.localPosition = new Vector3(0f, 0.02f, ls * 0.5f);
                    MalhaCor.Objeto("tampa", dob.transform, malTampa);

                    Sprite parado = null;
                    try { parado = rend != null ? rend.sprite : null; } catch { }
                    d._dutos.Add(new Duto
                    {
                        V = vent, R = rend, Parado = parado,
                        Tampa = dob.transform, Lado = lado.transform, Raiz = raiz, W = w, P = h,
                        Moldura = malMol
                    });
                }
            }
            catch (System.Exception e)
            {
                Plugin.Registro.LogWarning("[fp] dutos: " + e.Message);
            }
            return d;
        }

        /// <summary>Devolve o duto, o sprite, a raiz e a moldura de cada duto montado.</summary>
        public void ParaContorno(List<(Vent v, SpriteRenderer qual, Transform raiz, Mesh malha)> saida)
        {
            // The output list is reused; vents whose root or frame mesh is gone are left out.
            saida.Clear();
            foreach (Duto u in _dutos)
                if (u.Raiz != null && u.Moldura != null)
                    saida.Add((u.V, u.R, u.Raiz.transform, u.Moldura));
        }

        /// <summary>Guarda, para o duto com esse id, se está aberto, o deslocamento e o quadro atual.</summary>
        public void Arms(int id, bool aberta, Vector2 desloc)
        {
            // Only the first vent with a matching id is updated; a vent that throws while being
            // read counts as a non-match.
            for (int i = 0; i < _dutos.Count; i++)
            {
                Duto u = _dutos[i];
                try { if (u.V == null || u.V.Id != id) continue; } catch { continue; }
                u.ArmsAberta = aberta;
                u.ArmsDesloc = desloc;
                u.ArmsQuadro = Time.frameCount;
                return;
            }
        }

        /// <summary>
        /// Todo quadro: a tampa abre enquanto o desenho do duto anima (alguém entrando ou saindo: o
        /// jogo troca o sprite parado pelos quadros da animação) e fica aberta mais 0,3 s; enquanto
        /// o Arms manda as tampas dele (quadro recente), vale o que ele diz: aberta ou fechada, e
        /// arrastada pelo deslocamento. O desenho espelhado vira a dobradiça pro outro lado.
        /// </summary>
        public void Quadro()
        {
            float dt = Time.deltaTime;
            foreach (Duto u in _dutos)
            {
                if (u.Raiz == null || u.Tampa == null) continue;
                // The hinge's rest position is read once, so later offsets are always applied from
                // it and do not accumulate.
                if (!u.BaseLida) { u.TampaBase = u.Tampa.localPosition; u.BaseLida = true; }
                Sprite agora = null;
                bool virada = false;
                try { if (u.R != null) { agora = u.R.sprite; virada = u.R.flipX; } } catch { }
                // Any sprite other than the idle one counts as animation and keeps the lid open
                // until 0.3 s after the last such frame.
                if (agora != null && u.Parado != null && agora != u.Parado) u.Ate = Time.time + 0.3f;
                // The Arms data counts while it is at most 2 frames old.
                bool arms = Time.frameCount - u.ArmsQuadro <= 2;
                bool aberta = arms ? u.ArmsAberta : Time.time < u.Ate;
                // Opening or closing takes 0.2 s; the lid swings up to 105 degrees over its hinge.
                u.Abre = Mathf.MoveTowards(u.Abre, aberta ? 1f : 0f, dt / 0.2f);
                if (virada != u.Virada)
                {
                    u.Virada = virada;
                    u.Lado.localRotation = Quaternion.Euler(0f, virada ? 180f : 0f, 0f);
                }
                // SmoothStep eases the swing so it starts and ends slowly, with a linear Abre.
                u.Tampa.localRotation = Quaternion.Euler(105f * Mathf.SmoothStep(0f, 1f, u.Abre), 0f, 0f);
                // The offset is in the game's plane (x, y), which is world x, z under the vent root.
                Vector2 d = arms ? u.ArmsDesloc : Vector2.zero;
                // The offset is converted into Lado's space, so a lid flipped by 180° still moves
                // in the same world direction.
                u.Tampa.localPosition = u.TampaBase + u.Lado.InverseTransformVector(new Vector3(d.x, 0f, d.y));
            }
        }

        public void Destruir()
        {
            // Only meshes are freed here; the objects created under the parent passed to Criar are
            // not destroyed by this method.
            foreach (Mesh m in _malhas) Espaco.Destruir(m);
            _malhas.Clear();
            _dutos.Clear();
        }
    }
}
