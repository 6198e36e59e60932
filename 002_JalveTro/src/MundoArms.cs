/*
 * Reads a float array published through AppDomain data each frame and turns it into 3D objects: a
 * walled cellar with holes, duct covers handed to the world's duct system, slime creatures, bones,
 * a giant with tube arms and a crater, and knives attached to tracked hands. Quadro is the
 * per-frame entry point. It lazily creates one persistent root and the shared bone and knife
 * meshes, then passes the same array to each section inside its own try. Sections read fixed
 * offsets of the array, and the pooled creatures, bones, knives and arms are created on demand and
 * only deactivated when the count drops. Ponto is shared by all sections and lifts anything
 * standing on the cellar's top ledge onto the wall. Foco reads a second key on its own and places
 * a light over a published point.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalveTro
{
    /// Desenha no mundo 3D o estado que o mod de Arms publica: o porão com
    /// seus furos, as tampas dos dutos, os parasitas, os ossos, o gigante com
    /// seus braços e a cratera, e as facas nas mãos. Em espaço de mundo
    /// (<see cref="Espaco"/>).
    internal static class MundoArms
    {
        /// <summary>
        /// AppDomain key for the main array; Quadro, Detalhe and AlvoDeTeste all read it and
        /// require at least 1536 floats. The blocks read from it sit back to back: covers from 32
        /// (8 each, up to 32), holes from 288 (6 each, up to 16), creatures from 384 (10 each, up
        /// to 32), bones from 704 (6 each, up to 32), giant arms from 896 (26 each, up to 16),
        /// knives from 1312 (2 each, up to 16), then two colour tables of 4 each from 1344 and
        /// 1408.
        /// </summary>
        private const string Chave = "belreren.arms.mundo";
        /// <summary>
        /// Separate key read only by Foco; it needs at least three floats: a 2D point and an on
        /// flag.
        /// </summary>
        private const string ChaveFoco = "belreren.arms.foco";
        /// <summary>
        /// Wall height in world units. It also sets the depth of the band above the cellar's top
        /// edge that Ponto treats as standing on the wall, and caps how high Ponto lifts a point
        /// there.
        /// </summary>
        private const float AltParede = 6f;
        private static GameObject _raiz;

        /// Resumo do último quadro, pro log.
        public static string Diag = "";
        /// <summary>
        /// Last summary written to the log; Quadro logs only when Diag differs from it, so an
        /// unchanged scene produces one log line rather than one per frame.
        /// </summary>
        private static string _diagVisto = "";

        // ---- cores ----
        private static readonly Color ParBaixo = C(70, 28, 82), ParCima = C(110, 48, 128);
        private static readonly Color Pinta = C(110, 98, 138);
        private static readonly Color Tentaculo = C(66, 26, 78);
        private static readonly Color OlhoAmarelo = C(255, 214, 60);
        private static readonly Color Dente = C(235, 230, 215);
        private static readonly Color BocaFundo = C(30, 10, 25);
        private static readonly Color Contorno = C(18, 16, 20);
        private static readonly Color OssoCor = C(222, 212, 186);
        private static readonly Color GigBaixo = C(74, 26, 92), GigCima = C(132, 50, 154);
        private static readonly Color Pustula = C(125, 210, 70);
        private static readonly Color Palpebra = C(60, 20, 30);
        private static readonly Color GigBraco = C(112, 46, 132), GigBracoSombra = C(66, 24, 86);
        private static readonly Color GigBocaAberta = C(170, 46, 78);
        private static readonly Color GigDente = C(236, 230, 210);
        private static readonly Color VerdeOvo = C(140, 230, 80);

        /// <summary>
        /// When set, Quadro writes a fake second hand in front of the camera for the local player
        /// every frame, so the knife and held-bone code can run without real tracked hands.
        /// </summary>
        public static bool TesteFaca;

        /// <summary>
        /// Converts 0–255 channel values to Unity's 0–1 floats with alpha 1; for example, C(255,
        /// 214, 60) gives roughly (1, 0.839, 0.235).
        /// </summary>
        private static Color C(int r, int g, int b) { return new Color(r / 255f, g / 255f, b / 255f); }

        // ---------------- o quadro do mundo ----------------

        public static void Quadro(Mundo3D mundo, PlayerControl eu, Camera cam, float dt)
        {
            // Nothing is drawn unless BracosFP integration is on. Esconder keeps the root and
            // pools alive but inactive, so they are reused when drawing resumes.
            if (!BracosFP.Integrar) { Esconder(); return; }
            float[] m = null;
            // A failing GetData is swallowed and handled like a missing array.
            try { m = AppDomain.CurrentDomain.GetData(Chave) as float[]; } catch { }
            // Below 1536 floats the fixed offsets used by the sections could fall outside the
            // array; m[0] acts as the publisher's master on flag.
            if (m == null || m.Length < 1536 || m[0] < 0.5f) { Esconder(); return; }
            // The root is created once and marked DontDestroyOnLoad, so the pools and the cached
            // cellar survive scene loads. Malhas runs only here because the bone and knife meshes
            // it builds are shared by every pooled bone and knife.
            if (_raiz == null)
            {
                _raiz = Espaco.Objeto("JalveTro_MundoArms", null);
                UnityEngine.Object.DontDestroyOnLoad(_raiz);
                Malhas();
            }
            if (!_raiz.activeSelf) _raiz.SetActive(true);

            // The fake hand goes into slot PlayerId*2+1 and is stamped with the current frame, so
            // the freshness checks in MaoDe and Facas (at most 2 frames old) accept it.
            if (TesteFaca && cam != null && eu != null)
            {
                var tc = cam.transform;
                BracosFP.MaosNoMundo[eu.PlayerId * 2 + 1] =
                    (tc.position + tc.right * 0.2f - tc.up * 0.22f + tc.forward * 0.38f, tc.forward, Time.frameCount);
            }

            // cada coisa no seu próprio try — um bicho torto não derruba os outros
            try { Porao(m); } catch (Exception e) { Diag = "porão: " + e.Message; }
            try { Tampas(m, mundo); } catch { }
            try { Parasitas(m, cam, dt); } catch (Exception e) { Diag = "parasitas: " + e.Message; }
            try { Ossos(m); } catch { }
            try { Gigante(m, cam, dt); } catch (Exception e) { Diag = "gigante: " + e.Message; }
            try { Facas(m); } catch { }

            // The summary is built from the raw flags and counts. m[2] says whether the cellar
            // exists and m[4] picks between "eu dentro" and "pronto". The counts at 10 to 14 and
            // at 23 are truncated to integers as published, before any of the caps the sections
            // apply.
            Diag = "porão=" + (m[2] > 0.5f ? (m[4] > 0.5f ? "eu dentro" : "pronto") : "não") +
                   " furos=" + (int)m[10] + " tampas=" + (int)m[11] + " parasitas=" + (int)m[12] +
                   " ossos=" + (int)m[13] + " gigante=" + (int)m[14] + " facas=" + (int)m[23];
            if (Diag != _diagVisto)
            {
                _diagVisto = Diag;
                Plugin.Registro.LogInfo("[fp] mundo do Arms: " + Diag);
            }
        }

        /// <summary>
        /// Deactivates the root without destroying anything. It also clears the light's active
        /// state, so the next successful Foco jumps straight to its target instead of easing from a
        /// stale position.
        /// </summary>
        public static void Esconder()
        {
            if (_raiz != null && _raiz.activeSelf) _raiz.SetActive(false);
            _focoAtivo = false;
        }

        /// Ponto do mundo. Acima do topo do porão, quem está no parapeito fica
        /// ACIMA da parede (a câmera olha de cima) e não é arrastado pra dentro.
        private static Vector3 Ponto(float x, float y, float hChao, out bool naParede)
        {
            naParede = false;
            // The band spans the cellar's width plus 0.6 on each side, and from its top edge up to
            // AltParede + 1 beyond it. Inside the band the point is pinned just inside the top
            // wall (yMax − 0.14), the distance past the edge becomes the height capped at
            // AltParede, and hChao is ignored. Example: with yMax = 10, y = 12 gives height 2 and
            // y = 16.5 gives height 6. Outside the band the point is placed at height hChao.
            if (_temPorao && x > _poraoRect.xMin - 0.6f && x < _poraoRect.xMax + 0.6f
                && y > _poraoRect.yMax && y < _poraoRect.yMax + AltParede + 1f)
            {
                naParede = true;
                return Espaco.P(x, _poraoRect.yMax - 0.14f, Mathf.Min(AltParede, y - _poraoRect.yMax));
            }
            return Espaco.P(x, y, hChao);
        }

        // ---------------- malhas-modelo ----------------

        private static Mesh _gigMalha;
        /// <summary>
        /// Giant state: the whole object, the body that breathes, the dark mouth back that
        /// stretches and the lower teeth that drop. _gigMalha, _gigLuz and _gigVerts keep the body
        /// mesh with its per-vertex light and positions, so Degrade can recolour it later without
        /// rebuilding it.
        /// </summary>
        private static GameObject _gigante;
        private static Transform _giganteCorpo;
        private static Transform _bocaFundo, _dentesBaixo;
        private static float[] _gigLuz;
        private static Vector3[] _gigVerts;

        /// <summary>
        /// Builds the two shared meshes once. The bone is a thin shaft with four knobs, two at each
        /// end offset in z. The knife is a handle cylinder, a guard box and four stepped blade
        /// sections.
        /// </summary>
        private static void Malhas()
        {
            // osso: haste fina com duas bolotas em cada ponta
            var o = new Maos.MalhaDeGomos();
            // The shaft is 0.52 long (half-size 0.26 on x), and the knobs sit at x = ±0.29, just
            // past its ends.
            o.Gomo(Vector3.zero, new Vector3(0.26f, 0.045f, 0.045f), 14, 6);
            foreach (float lado in new[] { -0.29f, 0.29f })
                foreach (float z in new[] { -0.05f, 0.05f })
                    o.Gomo(new Vector3(lado, 0f, z), new Vector3(0.062f, 0.058f, 0.062f), 10, 6);
            _osso = o.Malha("JalveTro_Osso"); Garra.Tingir(_osso, o.L.ToArray(), OssoCor);

            // faca: cabo, guarda e lâmina em degraus
            var f = new Formas();
            f.Cilindro(new Vector3(0, 0, -0.040f), new Vector3(0, 0, 0.086f), 0.022f, C(120, 24, 30), 10);
            f.Caixa(new Vector3(0, 0, 0.100f), new Vector3(0.026f, 0.075f, 0.025f), C(70, 74, 84));
            // Each blade step is 0.068 long and its height shrinks by 20% of the first step:
            // 0.062, 0.0496, 0.0372, 0.0248, so the blade narrows toward the tip. Each step has a
            // light upper half and a darker lower half.
            for (int i = 0; i < 4; i++)
            {
                float z = 0.112f + i * 0.068f, h = 0.062f * (1f - i * 0.2f);
                f.Caixa(new Vector3(0, h * 0.25f, z + 0.034f), new Vector3(0.010f, h * 0.5f, 0.068f), C(236, 240, 246));
                f.Caixa(new Vector3(0, -h * 0.22f, z + 0.034f), new Vector3(0.0105f, h * 0.44f * (1f - i * 0.15f), 0.068f), C(178, 186, 198));
            }
            _faca = f.Fazer("JalveTro_Faca");
        }

        /// Degradê vertical de baixo pra cima, sombreado pela luz de cada
        /// vértice e gravado nas cores da malha.
        private static void Degrade(Mesh m, float[] luz, Vector3[] vs,
            Color baixo, Color cima, float y0, float y1, Color mult)
        {
            // Writes a fresh Color32 array for every vertex and assigns it whole, so callers can
            // run it again on the same mesh to retint it. luz and vs must be the light and vertex
            // arrays taken from the same builder as the mesh, in the same order.
            var cores = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(luz.Length);
            for (int i = 0; i < luz.Length; i++)
            {
                // u is 0 at or below y0 and 1 at or above y1, then the light value scales the
                // colour between 0.6 and 1.12 times. Example: light 0.5 gives 0.86 times the
                // gradient colour before mult. A mult above 1, as used for the creatures' glow,
                // can push channels past 1, which is why each channel is clamped.
                float u = Mathf.InverseLerp(y0, y1, vs[i].y);
                Color c = Color.Lerp(baixo, cima, u);
                c = Color.Lerp(c * 0.6f, c * 1.12f, luz[i]);
                cores[i] = new Color(
                    Mathf.Clamp01(c.r * mult.r), Mathf.Clamp01(c.g * mult.g), Mathf.Clamp01(c.b * mult.b), 1f);
            }
            m.colors32 = cores;
        }

        /// <summary>
        /// Builds a mesh from the builder, tints it with one colour using the builder's light
        /// values, wraps it in an object under pai and sets its local position. Each call makes a
        /// new mesh, so repeated parts do not share geometry.
        /// </summary>
        private static GameObject Peca(string nome, Transform pai, Maos.MalhaDeGomos b, Color cor, Vector3 pos)
        {
            var m = b.Malha("JalveTro_Arms_" + nome);
            Garra.Tingir(m, b.L.ToArray(), cor);
            var go = MalhaCor.Objeto(nome, pai, m);
            go.transform.localPosition = pos;
            return go;
        }

        /// <summary>
        /// Returns a builder holding one lobe at the origin with radii r; seg and an are passed
        /// through as the lobe's subdivisions.
        /// </summary>
        private static Maos.MalhaDeGomos Bola(Vector3 r, int seg = 12, int an = 8)
        {
            var b = new Maos.MalhaDeGomos();
            b.Gomo(Vector3.zero, r, seg, an);
            return b;
        }

        // ---------------- o porão ----------------

        private static Rect _poraoRect;
        private static bool _temPorao;
        /// <summary>
        /// The rect and hole count the current _porao was built for; -1 is never a valid count.
        /// _temPorao is also read by Ponto and AlvoDeTeste, so they see the state from the last
        /// Porao call.
        /// </summary>
        private static int _poraoFuros = -1;

        /// Chão de ladrilhos, paredes de tijolo, caixotes, musgos e os furos
        /// na parede. Refeito só quando a sala ou o número de furos muda.
        private static GameObject _porao;

        private static void Porao(float[] m)
        {
            // The cellar exists only when m[2] is set and both the width m[7] and the height m[8]
            // are above 0.5. Otherwise any built cellar is destroyed and Ponto stops lifting
            // points onto the wall.
            _temPorao = m[2] > 0.5f && m[7] > 0.5f && m[8] > 0.5f;
            if (!_temPorao)
            {
                if (_porao != null) { Espaco.Destruir(_porao); _porao = null; }
                return;
            }
            // The rect uses x m[5], y m[6], width m[7] and height m[8]. The hole count is capped
            // at 16, the size of the hole block.
            var r = new Rect(m[5], m[6], m[7], m[8]);
            int furos = Mathf.Min(16, (int)m[10]);
            // With the same rect and hole count the existing geometry is kept, so the cellar is
            // rebuilt on change rather than every frame. Hole positions are not compared, so holes
            // that move while their count stays the same keep their old geometry.
            if (_porao != null && r == _poraoRect && furos == _poraoFuros) return;
            if (_porao != null) Espaco.Destruir(_porao);
            // The cached rect is updated before the holes are placed further down, because Ponto
            // reads _poraoRect.
            _poraoRect = r; _poraoFuros = furos;

            _porao = Espaco.Objeto("JalveTro_Porao", _raiz.transform);
            // The parent sits at the room centre at height 0, and every shape is built relative to
            // it by subtracting centro.
            Vector3 centro = Espaco.P(r.center, 0f);
            _porao.transform.position = centro;
            var f = new Formas();
            // With a fixed seed, every rebuild of the same room gives the same tile shades, wall
            // shading, crate placement and moss placement. The draws happen in a fixed order
            // (tiles, walls, crates, moss), so adding a draw earlier shifts everything after it.
            var rnd = new System.Random(7);

            // chão de ladrilhos cinza
            f.Caixa(Espaco.P(r.center, -0.03f) - centro, new Vector3(r.width + 0.2f, 0.02f, r.height + 0.2f), new Color(0.16f, 0.15f, 0.14f));
            // One tile is laid per unit cell, and the last column and row are trimmed to what is
            // left. Example: a width of 3.5 gives tiles at x offsets 0, 1 and 2 with width 1, plus
            // one at 3 with width 0.5. Each tile is shrunk to 97% to leave grout lines, and the
            // 0.01 margin avoids a sliver tile from float error.
            for (float x = r.xMin; x < r.xMax - 0.01f; x++)
                for (float y = r.yMin; y < r.yMax - 0.01f; y++)
                {
                    float w = Mathf.Min(1f, r.xMax - x), h = Mathf.Min(1f, r.yMax - y);
                    float v = 0.30f + 0.08f * (float)rnd.NextDouble();
                    f.Caixa(Espaco.P(x + w * 0.5f, y + h * 0.5f, -0.012f) - centro,
                            new Vector3(w * 0.97f, 0.02f, h * 0.97f), new Color(v * 1.05f, v, v * 0.92f));
                }

            // parede de tijolo nos 4 lados
            void Parede(Vector2 a, Vector2 b)
            {
                // Splits a side from a to b into segments of about 1.5 units, at least one; a
                // 6-unit side gives 4 segments of 1.5. Each segment is a box AltParede high and
                // 0.2 thick, centred at half height, rotated so its forward axis is perpendicular
                // to the side, with a slightly random brown shade.
                float L = Vector2.Distance(a, b);
                var dir = (b - a) / L;
                int nTij = Mathf.Max(1, Mathf.RoundToInt(L / 1.5f));
                for (int i = 0; i < nTij; i++)
                {
                    var p = Espaco.P(a + dir * (L * (i + 0.5f) / nTij), AltParede * 0.5f) - centro;
                    float v = 0.9f + 0.12f * (float)rnd.NextDouble();
                    // The mortar strips sit at (j·0.25 − 0.38)·AltParede from the segment centre:
                    // −2.28, −0.78, 0.72 and 2.22 for a 6-high wall. They are 0.24 deep against
                    // the brick's 0.2, so they stand out on both faces.
                    f.Caixa(p, new Vector3(L / nTij * 0.98f, AltParede, 0.2f),
                            Quaternion.LookRotation(new Vector3(-dir.y, 0, dir.x), Vector3.up),
                            new Color(0.36f * v, 0.24f * v, 0.17f * v));
                    // uma fiada de cimento a cada quarto da altura
                    for (int j = 0; j < 4; j++)
                        f.Caixa(p + Vector3.up * (AltParede * (j * 0.25f - 0.38f)),
                                new Vector3(L / nTij * 0.98f, 0.07f, 0.24f),
                                Quaternion.LookRotation(new Vector3(-dir.y, 0, dir.x), Vector3.up),
                                new Color(0.22f, 0.14f, 0.1f));
                }
            }
            // These are the top, bottom, left and right sides. The direction each side is walked
            // only sets which way its segments are rotated.
            Parede(new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax));
            Parede(new Vector2(r.xMax, r.yMin), new Vector2(r.xMin, r.yMin));
            Parede(new Vector2(r.xMin, r.yMin), new Vector2(r.xMin, r.yMax));
            Parede(new Vector2(r.xMax, r.yMax), new Vector2(r.xMax, r.yMin));

            // caixotes espalhados pela parte de baixo da sala
            for (int i = 0; i < 6; i++)
            {
                // Six crates are placed with x across the room, inset by 0.8 from each side, and y
                // only in a band up to 1.4 above the inset bottom. Max(0.1, …) keeps the range
                // positive in rooms narrower than 1.6.
                float x = r.xMin + 0.8f + (float)rnd.NextDouble() * Mathf.Max(0.1f, r.width - 1.6f);
                float y = r.yMin + 0.8f + (float)rnd.NextDouble() * Mathf.Max(0.1f, Mathf.Min(1.4f, r.height - 1.6f));
                f.Caixa(Espaco.P(x, y, 0.22f) - centro, new Vector3(0.45f, 0.44f, 0.45f),
                        Quaternion.Euler(0, (float)rnd.NextDouble() * 40f, 0), new Color(0.45f, 0.30f, 0.16f));
            }

            // musgos dispersos no chão
            for (int i = 0; i < 10; i++)
            {
                // Ten moss tufts are placed near the top wall, within 1.2 below the inset top
                // edge, as short green cylinders 0.16 tall.
                float x = r.xMin + 0.5f + (float)rnd.NextDouble() * Mathf.Max(0.1f, r.width - 1f);
                float y = r.yMax - 0.5f - (float)rnd.NextDouble() * Mathf.Max(0.1f, Mathf.Min(1.2f, r.height - 1f));
                f.Cilindro(Espaco.P(x, y, 0.00f) - centro, Espaco.P(x, y, 0.16f) - centro, 0.07f, VerdeOvo, 10);
            }
            // All floor, wall, crate and moss shapes become one object; each hole below becomes an
            // object of its own.
            f.Objeto("porao", _porao.transform, Vector3.zero);

            for (int i = 0; i < furos; i++)
            {
                // Each hole uses 6 floats: st+1 and st+2 are the wall position, and st+3 and st+4
                // a floor mark. The remaining slots are not read here.
                int st = 288 + i * 6;
                var fz = new Formas();
                // o furo fica na parede de cima do porão
                bool nf;
                Vector3 bp = Ponto(m[st + 1], m[st + 2], 1f, out nf);
                // A hole whose point falls outside the ledge band is pinned to the top wall at 80%
                // of its height instead, keeping only its x.
                if (!nf) bp = Espaco.P(m[st + 1], r.yMax - 0.14f, AltParede * 0.8f);
                bp -= centro;
                // Each hole is a dark disc of radius 0.4 and depth 0.08 set just out from the
                // wall, plus a thin pale square on the floor at the floor mark.
                fz.Cilindro(bp + Vector3.back * 0.1f, bp + Vector3.back * 0.02f, 0.4f, new Color(0.02f, 0.02f, 0.03f), 18);
                fz.Caixa(Espaco.P(m[st + 3], m[st + 4], 0.002f) - centro, new Vector3(0.9f, 0.004f, 0.9f), new Color(0.55f, 0.66f, 0.78f));
                fz.Objeto("furo" + i, _porao.transform, Vector3.zero);
            }
        }

        private static void Tampas(float[] m, Mundo3D mundo)
        {
            if (mundo == null || mundo.Dutos == null) return;
            // Each cover is handed to the world's duct system instead of being drawn here: st is
            // the duct id, st+3 an on/off flag and st+4, st+5 a 2D position, while st+1 and st+2
            // are not read. Without a world or duct system nothing happens. At most 32 covers are
            // read, filling slots 32 to 287.
            int n = Mathf.Min(32, (int)m[11]);
            for (int i = 0; i < n; i++)
            {
                int st = 32 + i * 8;
                mundo.Dutos.Arms((int)m[st], m[st + 3] > 0.5f, new Vector2(m[st + 4], m[st + 5]));
            }
        }

        // ---------------- os parasitas ----------------

        private sealed class Parasita
        {
            /// <summary>
            /// Pooled state per creature. Ant is the last target position, used to compute speed,
            /// and stays zero until the first update. Q is the comido value the body was last
            /// coloured for; it starts at -1 so the first update always paints. Fase drives the
            /// crawl cycle.
            /// </summary>
            public Transform T, Corpo;
            public Mesh Malha;
            public float[] Luz;
            public Vector3[] Verts;
            public readonly Transform[] Tentaculos = new Transform[4];
            public Vector3 Ant;
            public float Fase;
            public float Q = -1f;
        }
        private static readonly List<Parasita> _parasitas = new List<Parasita>();

        private static Parasita NovoParasita(int i)
        {
            // Builds one creature under the root. It gets a body lobe with its own mesh, plus
            // saved light and vertex arrays for recolouring, then five spots, a yellow eye with
            // slit and highlight, and a mouth with five teeth. Its four tentacles hang from the
            // root rather than the body, so body scaling does not stretch them. The phase i*1.3
            // offsets each creature's crawl.
            var p = new Parasita();
            var raiz = Espaco.Objeto("Parasita" + i, _raiz.transform);
            p.T = raiz.transform;
            p.Corpo = Espaco.Objeto("corpo", p.T).transform;
            var b = new Maos.MalhaDeGomos();
            // The body lobe is centred 0.42 up with a half-height of 0.42, so its base sits at the
            // local origin and stays on the floor when the body is scaled.
            b.Gomo(new Vector3(0f, 0.42f, 0f), new Vector3(0.46f, 0.42f, 0.40f), 22, 14);
            p.Malha = b.Malha("JalveTro_Parasita"); p.Luz = b.L.ToArray(); p.Verts = b.V.ToArray();
            MalhaCor.Objeto("bolha", p.Corpo, p.Malha);
            for (int i2 = 0; i2 < 5; i2++) // pintinhas estufadas
            {
                // The spots fan across −0.9 to 0.9 radians on the front at alternating heights
                // 0.58 and 0.68, each turned to face outward.
                float ang = -0.9f + i2 * 0.45f;
                Peca("pinta", p.Corpo, Bola(new Vector3(0.06f, 0.035f, 0.02f), 12, 8), Pinta,
                     new Vector3(Mathf.Sin(ang) * 0.38f, 0.58f + 0.1f * (i2 % 2), Mathf.Cos(ang) * 0.30f))
                    .transform.localRotation = Quaternion.LookRotation(new Vector3(Mathf.Sin(ang), 0.3f, Mathf.Cos(ang)));
            }
            var olho = Peca("olho", p.Corpo, Bola(new Vector3(0.14f, 0.14f, 0.07f), 16, 10), OlhoAmarelo, new Vector3(0.08f, 0.55f, 0.36f));
            Peca("fenda", olho.transform, Bola(new Vector3(0.02f, 0.1f, 0.02f), 12, 8), Contorno, new Vector3(0f, 0f, 0.06f));
            Peca("brilho", olho.transform, Bola(new Vector3(0.025f, 0.025f, 0.01f), 12, 8), new Color(1f, 0.95f, 0.75f), new Vector3(-0.06f, 0.06f, 0.06f));
            var boca = Peca("boca", p.Corpo, Bola(new Vector3(0.17f, 0.05f, 0.03f), 12, 8), BocaFundo, new Vector3(0f, 0.30f, 0.39f));
            for (int i2 = 0; i2 < 5; i2++)
                Peca("dente", boca.transform, Bola(new Vector3(0.016f, 0.022f, 0.01f), 6, 4), Dente, new Vector3(-0.1f + i2 * 0.05f, 0.03f, 0.022f));
            // 4 tentáculos que se arrastam embaixo
            float[] angs = { -30f, -10f, 10f, 30f };
            for (int i2 = 0; i2 < 4; i2++)
            {
                var tg = Espaco.Objeto("tentaculo" + i2, p.T);
                tg.transform.localPosition = new Vector3(Mathf.Sin(angs[i2] * Mathf.Deg2Rad) * 0.30f, 0.08f, Mathf.Cos(angs[i2] * Mathf.Deg2Rad) * 0.24f);
                var tb = new Maos.MalhaDeGomos();
                // Each tentacle is two lobes, a thick root and a thinner tip, shaded dark to light
                // across a narrow y range.
                tb.Gomo(new Vector3(0f, 0f, 0.1f), new Vector3(0.05f, 0.04f, 0.13f), 10, 6);
                tb.Gomo(new Vector3(0f, -0.01f, 0.24f), new Vector3(0.035f, 0.03f, 0.09f), 10, 6);
                var tmesh = tb.Malha("JalveTro_Tentaculo");
                Degrade(tmesh, tb.L.ToArray(), tb.V.ToArray(), Tentaculo, C(118, 62, 132), -0.04f, 0.04f, Color.white);
                MalhaCor.Objeto("t", tg.transform, tmesh);
                p.Tentaculos[i2] = tg.transform;
            }
            p.Fase = i * 1.3f;
            return p;
        }

        private static void Parasitas(float[] m, Camera cam, float dt)
        {
            // The loop runs to the larger of the published count (capped at 32) and the pool size.
            // Indices past the count deactivate leftover creatures, and the pool grows with new
            // ones when the count exceeds it.
            int n = Mathf.Min(32, (int)m[12]);
            float t = Time.unscaledTime;
            Vector3 olhoCam = cam != null ? cam.transform.position : Vector3.zero;
            for (int i = 0; i < Mathf.Max(n, _parasitas.Count); i++)
            {
                if (i >= n) { if (_parasitas[i].T.gameObject.activeSelf) _parasitas[i].T.gameObject.SetActive(false); continue; }
                while (_parasitas.Count <= i) _parasitas.Add(NovoParasita(_parasitas.Count));
                var pz = _parasitas[i];
                // Ten floats per creature: st+1 and st+2 the position, st+3 the alive flag, st+4
                // the comido amount (clamped to 0–1), st+5 a climbing flag and st+7 the revirado
                // flag. Other slots are not read here.
                int st = 384 + i * 10;
                bool vivo = m[st + 3] > 0.5f;
                // Dead creatures are only deactivated, so their objects stay in the pool for
                // reuse.
                if (pz.T.gameObject.activeSelf != vivo) pz.T.gameObject.SetActive(vivo);
                if (!vivo) continue;

                float comido = Mathf.Clamp01(m[st + 4]);
                bool revirado = m[st + 7] > 0.5f;
                // no chão, ou subindo a parede do porão
                bool nf;
                Vector3 alvo = Ponto(m[st + 1], m[st + 2], 0f, out nf);
                // Camera facing is switched off only when Ponto itself placed the creature on the
                // ledge (nf). The published climbing flag on its own only widens the tentacles.
                bool naParede = nf || m[st + 5] > 0.5f;
                // Speed is how far the target moved this frame, divided by dt. A new creature's
                // zero Ant gives 0 instead of a huge first speed. Example: a move of 0.05 in a dt
                // of 0.02 gives 2.5 units per second.
                float vel = dt > 0.0001f && pz.Ant != Vector3.zero ? (alvo - pz.Ant).magnitude / dt : 0f;
                pz.Ant = alvo;
                // A jump of more than 2 units (squared distance 4) snaps into place, so a respawn
                // does not glide across the room. Otherwise the creature eases toward the target
                // by dt*14 each frame.
                pz.T.position = (pz.T.position - alvo).sqrMagnitude > 4f ? alvo : Vector3.Lerp(pz.T.position, alvo, Mathf.Clamp01(dt * 14f));
                // The creature turns only around the vertical axis toward the camera; the guard
                // skips the turn when the camera is straight above it.
                Vector3 de = olhoCam - pz.T.position; de.y = 0;
                if (nf) de = Vector3.back; // na parede: de frente pro porão
                if (de.sqrMagnitude > 1e-4f)
                    pz.T.rotation = Compat12.Slerp(pz.T.rotation,
                        Quaternion.LookRotation(de.normalized, Vector3.up), Mathf.Clamp01(dt * 8f));

                // andar de lesma: o corpo espicha e afina conforme o ritmo da marcha;
                // cada bicho no seu ritmo, por isso nunca lado a lado em sincronia
                pz.Fase += dt * (4.0f + vel * 3.0f);
                // The stretch reaches 0.08 at speeds of 1.5 and above and oscillates at twice the
                // phase. It lengthens height by (1 + along) and thins width by (1 − along/2).
                float along = Mathf.Clamp01(vel / 1.5f) * 0.08f * Mathf.Sin(pz.Fase * 2f);
                // A revirado creature is drawn 1.35 times bigger with a fast ±0.15 tremble, offset
                // per index.
                float trem = revirado ? 1.35f + 0.15f * Mathf.Sin(t * 16f + i) : 1f;
                float bojo = (1f + 0.9f * comido) * trem * (1f - along * 0.5f);
                // comido swells width and squashes height: at 0.5 the width is 1.45 and the height
                // 0.575, and at 1 they are 1.9 and 0.15. Above 0.05 a fast wobble adds up to 5% to
                // the width.
                float alt = Mathf.Max(0.12f, 1f - 0.85f * comido) * trem * (1f + along);
                if (comido > 0.05f) bojo *= 1f + 0.05f * Mathf.Sin(t * 22f + i);
                pz.Corpo.localScale = new Vector3(bojo, alt, bojo);

                // Recolouring rewrites every vertex colour, so it runs only when comido has moved
                // more than 0.04 since the last paint. The multiplier goes from white to (1.4,
                // 2.4, 1.3) at full comido, pushing the body toward bright green.
                if (Mathf.Abs(comido - pz.Q) > 0.04f)
                {
                    pz.Q = comido;
                    Color quente = Color.Lerp(Color.white, new Color(1.4f, 2.4f, 1.3f), comido);
                    Degrade(pz.Malha, pz.Luz, pz.Verts, ParBaixo, ParCima, 0f, 0.84f, quente);
                }
                // tentáculos abrem mais na parede e encolhem quando o bicho está comido
                float agitar = naParede ? 1.6f : 1.0f;
                for (int k = 0; k < 4; k++)
                {
                    var tg = pz.Tentaculos[k];
                    // Tentacles fan out at −30, −10, 10 and 30 degrees, widened 1.6 times to ±48
                    // on the wall, with small sine sways. Above a comido of 0.6 they shrink to
                    // 30%.
                    float ang = (-30f + k * 20f) * agitar;
                    tg.localRotation = Quaternion.Euler(10f * Mathf.Sin(t * 5f + k + i),
                                                        ang + 8f * Mathf.Sin(t * 3f + k * 1.7f), 0);
                    tg.localScale = Vector3.one * (comido > 0.6f ? 0.3f : 1f);
                }
            }
        }

        // ---------------- os ossos ----------------

        private static Mesh _osso;
        private static readonly List<Transform> _ossos = new List<Transform>();

        private static void Ossos(float[] m)
        {
            // Bones are pooled the same way as the creatures and share one mesh, with a cap of 32.
            // Each uses six floats from 704: st and st+1 the position, st+2 an angle in degrees,
            // st+3 a state, and st+4 the holding player's id plus one, so 0 means no holder.
            int n = Mathf.Min(32, (int)m[13]);
            for (int i = 0; i < Mathf.Max(n, _ossos.Count); i++)
            {
                if (i >= n) { if (_ossos[i].gameObject.activeSelf) _ossos[i].gameObject.SetActive(false); continue; }
                while (_ossos.Count <= i) _ossos.Add(MalhaCor.Objeto("Osso" + _ossos.Count, _raiz.transform, _osso).transform);
                var oss = _ossos[i];
                if (!oss.gameObject.activeSelf) oss.gameObject.SetActive(true);
                int st = 704 + i * 6;
                int estado = (int)m[st + 3];
                int braco = (int)m[st + 4] - 1;
                float ang = m[st + 2];
                // na mão de quem o segura; sem mão visível, cai nos casos de baixo
                if ((estado == 1 || estado == 3) && braco >= 0 && MaoDe(braco, out var maoP, out var maoF))
                {
                    // A held bone sits 0.06 forward of the freshest hand, yawed 90 degrees so it
                    // lies across the hand, at 60% size. States 1 and 3 are drawn the same way. If
                    // no hand was seen in the last 2 frames, they drop through to the other cases.
                    oss.SetPositionAndRotation(maoP + maoF * 0.06f, Quaternion.LookRotation(maoF, Vector3.up) * Quaternion.Euler(0f, 90f, 0f));
                    oss.localScale = Vector3.one * 0.6f;
                }
                else if (estado == 2) // espetado na pedra
                {
                    // A stuck bone is raised to 0.95. On the ledge it is turned sideways and
                    // tilted by 30% of the angle; elsewhere it is only yawed by the angle. Its
                    // scale is thinner on x.
                    var pt = Ponto(m[st], m[st + 1], 0.95f, out bool nf);
                    oss.SetPositionAndRotation(pt, nf ? Quaternion.Euler(0, 90, -ang * 0.3f) : Quaternion.Euler(0, -ang, 0));
                    oss.localScale = new Vector3(0.55f, 0.75f, 0.75f);
                }
                else // no chão
                {
                    // Any other state lies on the floor at height 0.04 and 75% size, placed
                    // without Ponto, so the ledge lift does not apply.
                    oss.SetPositionAndRotation(Espaco.P(m[st], m[st + 1], 0.04f), Quaternion.Euler(0, -ang, 0));
                    oss.localScale = Vector3.one * 0.75f;
                }
            }
        }

        /// Diagnóstico: o estado cru dos três primeiros parasitas e onde cada
        /// um está no mundo 3D.
        public static string Detalhe()
        {
            float[] m = null;
            try { m = AppDomain.CurrentDomain.GetData(Chave) as float[]; } catch { }
            // Only the length is checked, not the m[0] on flag, so data is printed even while
            // Quadro is hiding everything.
            if (m == null || m.Length < 1536) return "sem mundo";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < Mathf.Min(3, (int)m[12]); i++)
            {
                int st = 384 + i * 10;
                sb.Append("p" + i + "[");
                // All ten raw floats of each slot are printed; the 3D position, scale, active
                // state and layer are added only when a pooled creature exists for that index.
                for (int k = 0; k < 10; k++)
                    sb.Append(m[st + k].ToString("0.##")).Append(k < 9 ? "," : "]");
                if (i < _parasitas.Count)
                {
                    var t = _parasitas[i].T;
                    // altura contada a partir da base do mundo 3D (y = -5000)
                    sb.Append(" 3d=" + (t.position - new Vector3(0, Espaco.BaseY, 0)).ToString("0.00") +
                              " esc=" + _parasitas[i].Corpo.localScale.ToString("0.00") +
                              " ativo=" + t.gameObject.activeInHierarchy +
                              " camada=" + t.gameObject.layer);
                }
                sb.Append("  ");
            }
            return sb.ToString();
        }

        /// Ponto de teste de um tipo de coisa do mundo: o primeiro parasita
        /// vivo, um osso, o gigante ou a parede do porão.
        public static bool AlvoDeTeste(string tipo, out Vector3 alvo)
        {
            alvo = Vector3.zero;
            float[] m = null;
            try { m = AppDomain.CurrentDomain.GetData(Chave) as float[]; } catch { }
            if (m == null || m.Length < 1536) return false;
            switch (tipo)
            {
                case "parasita":
                    // The first alive creature in slot order is used, lifted 0.4.
                    int nP = Mathf.Min(32, (int)m[12]);
                    for (int i = 0; i < nP; i++)
                    {
                        int s = 384 + i * 10;
                        if (m[s + 3] > 0.5f) { alvo = Ponto(m[s + 1], m[s + 2], 0.4f, out _); return true; }
                    }
                    return false;
                case "osso":
                    // prefere um osso espetado; senão, o primeiro que houver
                    int nO = Mathf.Min(32, (int)m[13]), achado = -1;
                    for (int i = 0; i < nO; i++)
                    {
                        int s = 704 + i * 6;
                        if ((int)m[s + 3] == 2) { achado = i; break; } // espetado
                        // The loop stops at the first stuck bone; until then achado holds the
                        // first bone seen. Example: states 0, 1, 2 give index 2, and states 0, 1
                        // give index 0.
                        if (achado < 0) achado = i;                    // ou qualquer osso
                    }
                    if (achado < 0) return false;
                    int s2 = 704 + achado * 6;
                    alvo = Ponto(m[s2], m[s2 + 1], 0.1f, out _);
                    return true;
                case "gigante":
                    // The giant's point comes from m[16] and m[17] and needs m[14] to be at least
                    // 0.5.
                    if (m[14] < 0.5f) return false;
                    alvo = Ponto(m[16], m[17], 1.2f, out _);
                    return true;
                case "parede":
                    // um ponto na alvenaria do porão: centro do topo da sala
                    if (!_temPorao) return false;
                    alvo = Espaco.P(_poraoRect.center.x, _poraoRect.yMax, AltParede * 0.5f);
                    return true;
            }
            return false;
        }

        private static bool MaoDe(int pid, out Vector3 mao, out Vector3 dir)
        {
            // Each player has two hand slots, pid*2 and pid*2+1. Slot 1 is checked first, then
            // slot 0, and the one with the latest frame stamp is kept, accepting only stamps at
            // most 2 frames old. On equal stamps slot 1 wins because the comparison is strict.
            // With neither slot fresh it returns false and zero outputs.
            mao = dir = Vector3.zero; int melhor = -1;
            for (int m = 1; m >= 0; m--)
                if (BracosFP.MaosNoMundo.TryGetValue(pid * 2 + m, out var h)
                    && Time.frameCount - h.quadro <= 2 && h.quadro > melhor)
                { melhor = h.quadro; mao = h.mao; dir = h.dir; }
            return melhor >= 0;
        }

        private static Mesh _faca;
        private static readonly List<Transform> _facas = new List<Transform>();

        // ---------------- o gigante ----------------

        private static void MontarGigante()
        {
            // Runs on the giant's first visible frame only. The body is a big upper lobe centred
            // 1.1 up over a wide flat base lobe at 0.32. The 0–2.08 gradient range spans from the
            // base to the top of the upper lobe (1.1 + 0.98).
            _gigante = Espaco.Objeto("Gigante", _raiz.transform);
            _giganteCorpo = Espaco.Objeto("corpo", _gigante.transform).transform;
            var b = new Maos.MalhaDeGomos();
            b.Gomo(new Vector3(0, 1.1f, 0), new Vector3(1.2f, 0.98f, 1.0f), 28, 18);
            b.Gomo(new Vector3(0, 0.32f, 0), new Vector3(1.28f, 0.34f, 1.08f), 28, 8);
            _gigMalha = b.Malha("JalveTro_GiganteCorpo"); _gigLuz = b.L.ToArray(); _gigVerts = b.V.ToArray();
            Degrade(_gigMalha, _gigLuz, _gigVerts, GigBaixo, GigCima, 0f, 2.08f, Color.white);
            MalhaCor.Objeto("bolha", _giganteCorpo, _gigMalha);

            for (int i = 0; i < 10; i++)
            {
                // Ten pustules spread over −1.2 to 1.23 radians around the front. Their heights
                // step through (i*7)%10: i=0 gives 0.7, i=1 gives 1.33 and i=2 gives 1.06.
                float ang = -1.2f + i * 0.27f, alt = 0.7f + 0.9f * ((i * 7) % 10) / 10f;
                Peca("pustula", _giganteCorpo, Bola(new Vector3(0.09f, 0.09f, 0.07f), 12, 8), Pustula,
                     new Vector3(Mathf.Sin(ang) * 1.05f, alt, Mathf.Cos(ang) * 0.86f));
            }
            // o olho grande da frente
            var olho = Peca("olho", _giganteCorpo, Bola(new Vector3(0.30f, 0.28f, 0.14f), 18, 12), C(255, 190, 60), new Vector3(0f, 1.5f, 0.92f));
            Peca("fenda", olho.transform, Bola(new Vector3(0.045f, 0.22f, 0.04f), 12, 8), Contorno, new Vector3(0, 0, 0.12f));
            Peca("palpebra", olho.transform, Bola(new Vector3(0.33f, 0.12f, 0.15f), 12, 8), Palpebra, new Vector3(0, 0.2f, 0.02f));
            foreach (float lado in new[] { -0.6f, 0.6f })
            {
                var io = Peca("olhoPequeno", _giganteCorpo, Bola(new Vector3(0.12f, 0.11f, 0.06f), 12, 8), C(255, 200, 70), new Vector3(lado, 1.30f, 0.86f));
                Peca("fenda", io.transform, Bola(new Vector3(0.02f, 0.085f, 0.02f), 12, 8), Contorno, new Vector3(0, 0, 0.05f));
            }
            // a boca: painel frontal que o fundo escuro faz parecer se abrir
            var boca = Espaco.Objeto("boca", _giganteCorpo);
            boca.transform.localPosition = new Vector3(0, 0.68f, 1.0f);
            // _bocaFundo is the part Gigante stretches vertically, and the red inner lobe is its
            // child, so it stretches with it. The nine upper teeth are fixed on the mouth and
            // flipped upside down. The eight lower teeth hang under _dentesBaixo, which Gigante
            // moves down.
            _bocaFundo = Peca("fundo", boca.transform, Bola(new Vector3(0.8f, 0.20f, 0.08f), 20, 10), C(30, 6, 22), Vector3.zero).transform;
            Peca("dentro", _bocaFundo, Bola(new Vector3(0.6f, 0.14f, 0.05f), 16, 8), GigBocaAberta, new Vector3(0, -0.02f, 0.03f));
            for (int i = 0; i < 9; i++)
            {
                var d = Peca("denteCima", boca.transform, Bola(new Vector3(0.05f, 0.08f, 0.035f), 6, 4), GigDente, new Vector3(-0.64f + i * 0.16f, 0.12f, 0.04f));
                d.transform.localRotation = Quaternion.Euler(0, 0, 180);
            }
            _dentesBaixo = Espaco.Objeto("dentesBaixo", boca.transform).transform;
            for (int i = 0; i < 8; i++)
                Peca("denteBaixo", _dentesBaixo, Bola(new Vector3(0.045f, 0.07f, 0.03f), 6, 4), GigDente, new Vector3(-0.56f + i * 0.16f, -0.10f, 0.04f));
        }

        /// <summary>
        /// Pool of arm tubes, each with a dynamic mesh of its own that is rewritten every frame.
        /// </summary>
        private static readonly List<(GameObject go, Mesh mesh)> _bracosGig = new List<(GameObject, Mesh)>();

        private static void Gigante(float[] m, Camera cam, float dt)
        {
            int estado = (int)m[14];
            // The giant is hidden when the state m[14] is 0 or 3, or when the scale m[18] is under
            // 0.01. The arms are hidden with it, while the crater still shows for any non-zero
            // state, so state 3 leaves only the crater.
            if (estado == 0 || estado == 3 || m[18] < 0.01f)
            {
                if (_gigante != null && _gigante.activeSelf) _gigante.SetActive(false);
                foreach (var b in _bracosGig) { var go = b.go; if (go != null && go.activeSelf) go.SetActive(false); }
                Cratera(m, estado != 0);
                return;
            }
            if (_gigante == null) MontarGigante();
            if (!_gigante.activeSelf) _gigante.SetActive(true);

            // Scale is clamped to 0.2–5 and applied to the giant's object. The arms are separate
            // objects under the root, so esc is passed to them instead.
            float esc = Mathf.Clamp(m[18], 0.2f, 5f);
            _gigante.transform.position = Ponto(m[16], m[17], 0f, out _); // surgindo pelo buraco no chão
            _gigante.transform.localScale = Vector3.one * esc;
            if (cam != null)
            {
                // The giant yaws toward the camera more slowly than the creatures do (dt*3 against
                // dt*8).
                var de = cam.transform.position - _gigante.transform.position; de.y = 0;
                if (de.sqrMagnitude > 1e-4f)
                    _gigante.transform.rotation = Compat12.Slerp(_gigante.transform.rotation,
                        Quaternion.LookRotation(de.normalized, Vector3.up), Mathf.Clamp01(dt * 3f));
            }
            // boca abre conforme o pedido; o corpo respira
            float boca = Mathf.Clamp01(m[19]);
            // m[19], clamped to 0–1, opens the mouth: the dark back grows from 0.25 to 1.85 times
            // its height and the lower teeth drop by up to 0.24. Breathing adds ±3% to the body's
            // height at a fixed rate.
            _bocaFundo.localScale = new Vector3(1f, 0.25f + boca * 1.6f, 1f);
            _dentesBaixo.localPosition = new Vector3(0, -boca * 0.24f, 0);
            _giganteCorpo.localScale = new Vector3(1f, 1f + 0.03f * Mathf.Sin(Time.unscaledTime * 2f), 1f);
            // o corpo avermelha em degraus conforme o valor cai
            float tinta = Mathf.Clamp01(m[20]);
            // m[20] is reduced to three steps (above 0.66, above 0.33, the rest), so the whole
            // body is recoloured only when the step changes. _gigTinta starts at −1 to force the
            // first paint. The steps map to white, (1, 0.8, 0.8) and (1, 0.62, 0.62), which cut
            // green and blue.
            float q = tinta > 0.66f ? 0f : (tinta > 0.33f ? 0.5f : 1f);
            if (!Mathf.Approximately(q, _gigTinta))
            {
                _gigTinta = q;
                Color luz2 = q <= 0f ? Color.white : (q < 1f ? new Color(1f, 0.8f, 0.8f) : new Color(1f, 0.62f, 0.62f));
                Degrade(_gigMalha, _gigLuz, _gigVerts, GigBaixo, GigCima, 0f, 2.08f, luz2);
            }
            BracosDoGigante(m, esc);
            Cratera(m, true);
        }

        private static float _gigTinta = -1f;

        /// Os braços do gigante: um tubo por braço seguindo os pontos
        /// recebidos, afinando até a ponta. A topologia só é refeita quando
        /// o número de pontos muda.
        private static void BracosDoGigante(float[] m, float esc)
        {
            // The pool grows like the others. Arms past the count, or with fewer than two points,
            // are hidden.
            int n = Mathf.Min(16, (int)m[15]);
            for (int i = 0; i < Mathf.Max(n, _bracosGig.Count); i++)
            {
                if (i >= n) { if (_bracosGig[i].go.activeSelf) _bracosGig[i].go.SetActive(false); continue; }
                while (_bracosGig.Count <= i)
                {
                    var mesh = new Mesh { name = "JalveTro_GiganteBraco", hideFlags = HideFlags.HideAndDontSave };
                    mesh.MarkDynamic();
                    _bracosGig.Add((MalhaCor.Objeto("braco" + i, _raiz.transform, mesh), mesh));
                }
                var (go, mesh2) = _bracosGig[i];
                // Each arm uses 26 floats: st+1 is the point count (clamped to 12), followed by up
                // to 12 x,y pairs from st+2 to st+25. st itself is not read.
                int st = 896 + i * 26;
                int nv = Mathf.Clamp((int)m[st + 1], 0, 12);
                if (nv < 2) { if (go.activeSelf) go.SetActive(false); continue; }
                if (!go.activeSelf) go.SetActive(true);
                Color luz = GigBraco, sombra = GigBracoSombra;
                int sc = 1344 + i * 4;
                // Optional colour overrides come from a light table at 1344 + i*4 and a shadow
                // table at 1408 + i*4, each used only when its fourth float is set. A light
                // override without a shadow override darkens itself to 55% for the shadow.
                if (sc + 3 < m.Length && m[sc + 3] > 0.5f) { luz = new Color(m[sc], m[sc + 1], m[sc + 2]); sombra = luz * 0.55f; }
                int ss = 1408 + i * 4;
                if (ss + 3 < m.Length && m[ss + 3] > 0.5f) { sombra = new Color(m[ss], m[ss + 1], m[ss + 2]); }
                luz.a = sombra.a = 1f;
                // Heights taper from 1.2*esc at the root to 0.35 at the tip, linearly by point
                // index. Example: with nv = 3 and esc = 2, the heights are 2.4, 1.375 and 0.35.
                var pts = new Vector3[nv];
                for (int q = 0; q < nv; q++)
                {
                    float u = q / (float)(nv - 1);
                    pts[q] = Ponto(m[st + 2 + q * 2], m[st + 3 + q * 2],
                                   Mathf.Lerp(1.2f * esc, 0.35f, u), out _);
                }
                const int S = 8;
                var verts = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(nv * S);
                var cores = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(nv * S);
                for (int q = 0; q < nv; q++)
                {
                    // Each point gets a ring frame. Forward points to the next point, and the last
                    // point reuses the previous segment. u runs horizontally across the arm,
                    // falling back to world right when the arm points straight up, and v completes
                    // the frame.
                    var frente = (q < nv - 1 ? pts[q + 1] - pts[q] : pts[q] - pts[q - 1]).normalized;
                    var u = Vector3.Cross(frente, Vector3.up); if (u.sqrMagnitude < 1e-4f) u = Vector3.right;
                    u.Normalize(); var v = Vector3.Cross(frente, u).normalized;
                    // The radius tapers from 0.2*esc to 0.1. Around each ring the colour shades
                    // from shadow to light, brightest at 1.2 radians.
                    float raio = Mathf.Lerp(0.20f * esc, 0.10f, (float)q / (nv - 1));
                    for (int k = 0; k < S; k++)
                    {
                        float an = k * Mathf.PI * 2f / S;
                        verts[q * S + k] = pts[q] + (u * Mathf.Cos(an) + v * Mathf.Sin(an)) * raio;
                        var c = Color.Lerp(sombra, luz, 0.5f + 0.5f * Mathf.Cos(an - 1.2f));
                        c.a = 1f; cores[q * S + k] = c;
                    }
                }
                // Triangles are rebuilt only when the vertex count changes, that is, when the
                // point count changes. Each pair of rings makes S quads of two triangles; nv = 5
                // gives 40 vertices and 4*8*6 = 192 indices. Clear drops the old index list first,
                // so the new vertices never sit beside indices built for a different count.
                if (mesh2.vertexCount != verts.Length)
                {
                    // recria com a topologia nova
                    var tris = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>((nv - 1) * S * 6);
                    int t = 0;
                    for (int q = 0; q < nv - 1; q++)
                        for (int k = 0; k < S; k++)
                        {
                            int a = q * S + k, b2 = q * S + (k + 1) % S, c = a + S, d = b2 + S;
                            tris[t++] = a; tris[t++] = c; tris[t++] = b2;
                            tris[t++] = b2; tris[t++] = c; tris[t++] = d;
                        }
                    mesh2.Clear();
                    mesh2.vertices = verts; mesh2.colors32 = cores; mesh2.triangles = tris;
                }
                else { mesh2.vertices = verts; mesh2.colors32 = cores; }
                // Bounds are recomputed every frame because the vertices move; stale bounds could
                // get the tube culled while it is on screen.
                mesh2.RecalculateBounds();
            }
        }

        private static GameObject _cratera;

        /// A cratera no chão onde o gigante surgiu.
        private static void Cratera(float[] m, bool ver)
        {
            // The crater is hidden when not asked for, or when its position m[21], m[22] is within
            // 0.01 of the origin on both axes, so (0,0) means no crater. It is built once from a
            // dark disc and a wider grey ring, and after that it is only moved.
            if (!ver || (Mathf.Abs(m[21]) <= 0.01f && Mathf.Abs(m[22]) <= 0.01f))
            {
                if (_cratera != null && _cratera.activeSelf) _cratera.SetActive(false);
                return;
            }
            if (_cratera == null)
            {
                var f = new Formas();
                f.Cilindro(new Vector3(0, -0.02f, 0), new Vector3(0, 0.004f, 0), 1.3f, new Color(0.09f, 0.07f, 0.06f), 24);
                f.Cilindro(new Vector3(0, 0.004f, 0), new Vector3(0, 0.05f, 0), 1.45f, new Color(0.30f, 0.28f, 0.27f), 24, false);
                _cratera = f.Objeto("cratera", _raiz.transform, Vector3.zero);
            }
            if (!_cratera.activeSelf) _cratera.SetActive(true);
            _cratera.transform.position = Espaco.P(m[21], m[22], 0f);
        }

        private static void Facas(float[] m)
        {
            // Up to 16 knives are read, two floats each from 1312: a player id and a hand index,
            // clamped to 0 or 1 to pick the slot. A knife shows only while that exact hand was
            // updated in the last 2 frames, placed 0.02 along the hand's direction and pointing
            // along it. Unlike MaoDe, the other hand is not tried.
            int n = Mathf.Min(16, (int)m[23]);
            for (int i = 0; i < Mathf.Max(n, _facas.Count); i++)
            {
                if (i >= n) { if (_facas[i].gameObject.activeSelf) _facas[i].gameObject.SetActive(false); continue; }
                while (_facas.Count <= i) _facas.Add(MalhaCor.Objeto("Faca" + _facas.Count, _raiz.transform, _faca).transform);
                int st = 1312 + i * 2;
                int pid = (int)m[st], bra = (int)m[st + 1];
                var t = _facas[i];
                if (BracosFP.MaosNoMundo.TryGetValue(pid * 2 + Mathf.Clamp(bra, 0, 1), out var h) && Time.frameCount - h.quadro <= 2)
                {
                    if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                    t.SetPositionAndRotation(h.mao + h.dir * 0.02f, Quaternion.LookRotation(h.dir, Vector3.up));
                }
                else if (t.gameObject.activeSelf) t.gameObject.SetActive(false);
            }
        }

        // ---------------- a luz sobre a mina ----------------

        private static Vector3 _focoPos; private static bool _focoAtivo; private static Vector2 _focoAnt;

        /// Onde pôr a luz deste quadro, mirando a mina publicada pelo mod de
        /// Arms. Sem mina, ela apaga.
        public static bool Foco(float dt, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero; rot = Quaternion.identity;
            // Missing integration, a missing array or a cleared flag m[2] each clear _focoAtivo,
            // so the light jumps straight into place when it comes back.
            if (!BracosFP.Integrar) { _focoAtivo = false; return false; }
            float[] m = null;
            try { m = AppDomain.CurrentDomain.GetData(ChaveFoco) as float[]; } catch { }
            if (m == null || m.Length < 3 || m[2] < 0.5f) { _focoAtivo = false; return false; }
            var mina = new Vector2(m[0], m[1]);
            // A jump of more than 5 units in the published point also snaps the light; otherwise
            // it eases by dt*4 each frame.
            bool teleporte = !_focoAtivo || (mina - _focoAnt).magnitude > 5f; _focoAnt = mina;
            // a luz fica a 1.7 de altura, um pouco atrás da mina, e mira
            // perto do chão dela — o cone iluminando a sala.
            var aim = Espaco.P(mina.x, mina.y, 1.0f);
            // The light sits 3.4 back in y from the point at height 1.7 and aims at height 1.0
            // over the point. The guard below keeps LookRotation from getting a zero vector.
            var want = Espaco.P(mina.x, mina.y - 3.4f, 1.7f);
            _focoPos = teleporte ? want : Vector3.Lerp(_focoPos, want, Mathf.Clamp01(dt * 4f));
            _focoAtivo = true;
            pos = _focoPos;
            var dir = aim - pos; rot = Quaternion.LookRotation(dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward, Vector3.up);
            return true;
        }
    }
}
