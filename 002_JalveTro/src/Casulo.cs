using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalveTro
{
    /// <summary>
    /// O casulo que tapa o fim da transformacao: corpo pintado na cor da
    /// transformacao, contorno preto, garras, rachadura em serra e brilho em
    /// cima. Toda a geometria e montada em malha no proprio codigo.
    /// </summary>
    internal sealed class Casulo
    {
        // Direcao fixa da luz usada para sombrear os vertices.
        private static readonly Vector3 Luz = new Vector3(-0.45f, 0.8f, 0.55f).normalized;

        private static Mesh _ovo, _casca, _garras, _garrasCasca, _racha,
            _metadeCima, _metadeBaixo, _brilho;
        private static Material _preto, _branco, _vert;

        private const float Lim = 0.08f; // altura media da rachadura

        private GameObject _raiz, _goOvo, _goCasca, _goGarras, _goGarrasCasca,
            _goRacha, _goCima, _goBaixo, _goBrilho;
        private Mesh _iOvo, _iCima, _iBaixo, _iDentroCima, _iDentroBaixo;
        private Color _cor = new Color(-1, 0, 0, 0); // impossivel, para pintar ja
        // claridade por vertice do ovo inteiro, usada ao pintar as copias
        private static float[] _luzOvo;

        /// <summary>
        /// Call once per frame. f runs 0..1: below 0.8 the closed cocoon forms, pulses and shakes;
        /// from 0.8 to 1 the two halves fly apart and shrink away. t is time and drives the
        /// wobbles.
        /// </summary>
        public void Quadro(Transform pai, Vector3 centro, float yaw,
                           float f, float t, Color cor, Vector3 cam)
        {
            // o casulo so e montado na primeira vez que aparece
            if (_raiz == null) Criar(pai);
            if (!_raiz.activeSelf) _raiz.SetActive(true);

            // a cor e baked por vertice — so repinta quando a transformacao troca
            if (_cor != cor)
            {
                _cor = cor;
                Pintar(_iOvo, cor, 1f);
                Pintar(_iCima, cor, 1f);
                Pintar(_iBaixo, cor, 1f);
                // dentro das metades: um pouco mais escuro, para dar volume
                Pintar(_iDentroCima, cor, 0.32f);
                Pintar(_iDentroBaixo, cor, 0.32f);
            }

            // ov is the body size at full scale. Every piece below is scaled from it, so the parts
            // stay aligned.
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            Vector3 ov = new Vector3(0.31f, 0.42f, 0.29f);

            if (f < 0.8f)
            {
                // embale ramps from 0 to 1 as f goes from 0.03 to 0.20. boca ramps from 0 to 1 as
                // f goes from 0.6 to 0.8. For example, f = 0.7 gives boca = 0.5, an extra swell of
                // 0.035 and a shake of 0.0175.
                float embale = Mathf.SmoothStep(0f, 1f, (f - 0.03f) / 0.17f);
                float boca = Mathf.Clamp01((f - 0.6f) / 0.2f);

                // pulsa depois de formado e incha perto de abrir
                float inch = 1f + 0.035f * Mathf.Sin(t * 14f) * Mathf.Clamp01((f - 0.2f) * 6f)
                             + 0.07f * boca;
                // tremida antes de abrir
                float treme = boca * 0.035f;
                Vector3 pos = centro + new Vector3(Mathf.Sin(t * 47f) * treme, 0f,
                                                   Mathf.Cos(t * 39f) * treme);
                // The floor of 0.001 keeps the scale from reaching zero while embale is still 0.
                Vector3 corpo = Vector3.Scale(ov, Vector3.one * Mathf.Max(0.001f, embale * inch));

                Liga(_goOvo, true);
                Liga(_goCasca, true);
                Liga(_goGarras, embale > 0.05f);
                Liga(_goGarrasCasca, embale > 0.05f);
                Liga(_goRacha, boca > 0.01f);
                Liga(_goCima, false);
                Liga(_goBaixo, false);

                // The crack gets the body scale here and is then re-scaled in height below, so
                // this loop has to run first.
                foreach (GameObject g in new[] { _goOvo, _goCasca, _goRacha })
                {
                    g.transform.SetPositionAndRotation(pos, rot);
                    g.transform.localScale = corpo;
                }

                // as garras sobem de baixo do casulo e balancam um pouco
                float sobe = Mathf.SmoothStep(0f, 1f, (f - 0.05f) / 0.22f)
                             * (1f - 0.04f * Mathf.Sin(t * 9f));
                // While sobe is 0 the claws are flattened and sit one body height lower, so they
                // appear to rise from beneath.
                Vector3 corpoG = new Vector3(corpo.x, corpo.y * Mathf.Max(0.001f, sobe), corpo.z);
                _goGarras.transform.SetPositionAndRotation(
                    pos - Vector3.up * (corpo.y * (1f - sobe)),
                    rot * Quaternion.Euler(0f, 10f * Mathf.Sin(t * 3f), 0f));
                _goGarras.transform.localScale = corpoG;
                _goGarrasCasca.transform.SetPositionAndRotation(_goGarras.transform.position,
                    _goGarras.transform.rotation);
                _goGarrasCasca.transform.localScale = corpoG;

                // a rachadura se abre em altura conforme a boca abre
                if (boca > 0.01f)
                    _goRacha.transform.localScale = new Vector3(
                        corpo.x, corpo.y * (0.4f + 0.6f * boca), corpo.z);

                // brilho na quina de cima, virado para a camera
                Vector3 aCam = cam - pos;
                // The highlight offset is kept horizontal. A camera right above the centre would
                // give a zero vector, so forward is used instead of normalizing it.
                aCam.y = 0f;
                if (aCam.sqrMagnitude < 1e-6f) aCam = Vector3.forward;
                aCam.Normalize();
                Vector3 lado = Vector3.Cross(Vector3.up, aCam);
                Liga(_goBrilho, embale > 0.3f);
                _goBrilho.transform.SetPositionAndRotation(
                    pos + aCam * corpo.x * 0.93f + Vector3.up * corpo.y * 0.48f
                        + lado * corpo.x * 0.36f,
                    Quaternion.LookRotation(-aCam) * Quaternion.Euler(0, 0, 28f));
                _goBrilho.transform.localScale = new Vector3(
                    corpo.x * 0.42f, corpo.y * 0.3f, 1f);
            }
            else
            {
                // aberto ramps from 0 to 1 as f goes from 0.8 to 1.0. The shrink factor is 1 -
                // aberto², so aberto = 0.5 gives 0.75, the top half raised 0.2 and tilted -35°. At
                // the end the halves are switched off rather than left at a near-zero scale.
                float aberto = Mathf.Clamp01((f - 0.8f) / 0.2f);

                Liga(_goOvo, false);
                Liga(_goCasca, false);
                Liga(_goGarras, false);
                Liga(_goGarrasCasca, false);
                Liga(_goRacha, false);
                Liga(_goBrilho, false);
                bool ao = aberto < 0.999f;
                Liga(_goCima, ao);
                Liga(_goBaixo, ao);

                // The 0.001 floor avoids a zero scale, as in the closed phase.
                float some = Mathf.Max(0.001f, 1f - aberto * aberto);
                Vector3 frente = rot * Vector3.right;
                _goCima.transform.SetPositionAndRotation(
                    centro + Vector3.up * (0.4f * aberto) + frente * (0.12f * aberto),
                    rot * Quaternion.Euler(0f, 0f, -70f * aberto));
                _goCima.transform.localScale = ov * some;

                _goBaixo.transform.SetPositionAndRotation(
                    centro - Vector3.up * (0.1f * aberto) - frente * (0.1f * aberto),
                    rot * Quaternion.Euler(0f, 0f, 40f * aberto));
                _goBaixo.transform.localScale = ov * some;
            }
        }

        public void Esconder()
        {
            if (_raiz != null && _raiz.activeSelf) _raiz.SetActive(false);
        }

        /// <summary>
        /// Only this cocoon's painted copies are destroyed. The static base meshes and materials
        /// are shared and stay alive. Clearing _raiz makes the next Quadro build everything again.
        /// </summary>
        public void Destruir()
        {
            if (_raiz != null) Espaco.Destruir(_raiz);
            foreach (Mesh m in new[] { _iOvo, _iCima, _iBaixo, _iDentroCima, _iDentroBaixo })
                Espaco.Destruir(m);
            _raiz = null;
            _cor = new Color(-1, 0, 0, 0);
        }

        private static void Liga(GameObject g, bool v)
        {
            if (g != null && g.activeSelf != v) g.SetActive(v);
        }

        // ---------------- construcao -----------------------------------

        private void Criar(Transform pai)
        {
            // The base meshes must exist before they are copied. _raiz must exist before Peca,
            // which parents every piece to it.
            Malhas();
            _raiz = Espaco.Objeto("casulo", pai);

            // malhas de instancia: cada casulo pinta as suas sem mexer nas
            // malhas-base compartilhadas
            _iOvo = Copia(_ovo);
            _iCima = Copia(_metadeCima);
            _iBaixo = Copia(_metadeBaixo);
            // The inner halves need their own copies because they are painted darker than the
            // outer halves.
            _iDentroCima = Copia(_metadeCima);
            _iDentroBaixo = Copia(_metadeBaixo);

            _goOvo = Peca("ovo", _iOvo, _vert, 0);
            _goCasca = Peca("ovo_contorno", _casca, _preto, 0);
            _goGarras = Peca("garras", _garras, _vert, 0);
            _goGarrasCasca = Peca("garras_contorno", _garrasCasca, _preto, 0);
            _goRacha = Peca("racha", _racha, _preto, 0);
            _goCima = Peca("metade_cima", _iCima, _vert, 0);
            _goBaixo = Peca("metade_baixo", _iBaixo, _vert, 0);
            _goBrilho = Peca("brilho", _brilho, _branco, 20009);

            // o dentro das metades: um pouco menor para aparecer como parede
            GameObject di = Peca("dentro_cima", _iDentroCima, _vert, 0);
            // The inner pieces follow their parent half, so they can stay active. The 0.96 scale
            // keeps them just inside the outer surface.
            di.transform.SetParent(_goCima.transform, false);
            di.transform.localScale = Vector3.one * 0.96f;
            di.SetActive(true);
            GameObject db = Peca("dentro_baixo", _iDentroBaixo, _vert, 0);
            db.transform.SetParent(_goBaixo.transform, false);
            db.transform.localScale = Vector3.one * 0.96f;
            db.SetActive(true);
        }

        private GameObject Peca(string nome, Mesh m, Material mat, int ordem)
        {
            GameObject go = Espaco.Objeto(nome, _raiz.transform);
            MeshFilter f = go.AddComponent<MeshFilter>();
            f.sharedMesh = m;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Only the highlight gets a sorting order. Pieces start inactive, and Liga turns them
            // on per phase.
            if (ordem != 0) r.sortingOrder = ordem;
            go.SetActive(false);
            return go;
        }

        // ---------------- geometria do ovo ----------------------------

        /// <summary>
        /// Raio do ovo em cada altura. Mais gordo embaixo, fino em cima.
        /// </summary>
        private static float RaioOvo(float y)
        {
            float gordo = 1f - 0.16f * y;
            // The Max keeps the square root real for |y| ≥ 1, where the radius is 0. For example,
            // y = 0.5 gives 0.866 × 0.92 ≈ 0.80, and y = -0.5 gives 0.866 × 1.08 ≈ 0.94.
            return MathF.Sqrt(Math.Max(0f, 1f - y * y)) * gordo;
        }

        /// <summary>
        /// Linha da rachadura, em altura normalizada (-1..1), a cada angulo:
        /// serra de dezoito dentes com uma ondulacao lenta por cima.
        /// </summary>
        private static float LinhaRacha(float a)
        {
            // baixa is a triangle wave from 0 to 1 with 18 periods per turn. The line therefore
            // stays within Lim ± 0.08, and a = 0 gives 0.03. Both terms repeat every 2π, so the
            // ends at 0 and 2π meet.
            float fase = a / (MathF.PI * 2f) * 18f;
            float baixa = 2f * MathF.Abs(fase - MathF.Floor(fase + 0.5f));
            return Lim + 0.10f * (baixa - 0.5f) + 0.03f * MathF.Sin(a * 3f);
        }

        private static void Malhas()
        {
            // The base meshes and materials are built once and shared by every cocoon.
            if (_ovo != null) return;

            // Preto opaco para contornos e rachadura; a cor do corpo vem dos
            // vertices.
            Shader su = Materiais.Achar("Unlit/Color");
            // If a shader is not found, a sprite material is used instead. Name and hide flags are
            // set only on the materials built here.
            _preto = su != null ? new Material(su) : Materiais.Sprite(Color.black, "JalveTro_CasuloPreto");
            if (su != null) { _preto.name = "JalveTro_CasuloPreto"; _preto.hideFlags = HideFlags.HideAndDontSave; }
            _preto.color = new Color(0.03f, 0.03f, 0.04f, 1f);
            _branco = Materiais.Sprite(Color.white, "JalveTro_CasuloBranco"); // o brilho fica transparente
            Shader sv = Materiais.Achar("ProBuilder/UnlitVertexColor");
            _vert = sv != null ? new Material(sv) : Materiais.Sprite(Color.white, "JalveTro_CasuloCor");
            if (sv != null) { _vert.name = "JalveTro_CasuloCor"; _vert.hideFlags = HideFlags.HideAndDontSave; _vert.renderQueue = 2000; }

            // The whole egg must be built before any painting: it alone fills _luzOvo. The
            // inverted shell and the halves leave it untouched.
            _ovo = Ovo(1f, false, 0, 1f);
            _casca = Ovo(1.07f, true, 0, 1f);            // preto: contorno
            _metadeCima = Ovo(1f, false, 1, 1f);
            _metadeBaixo = Ovo(1f, false, -1, 1f);
            _racha = Racha();
            _garras = Garras(1f, false);
            _garrasCasca = Garras(1f, true);
            _brilho = Brilho();
        }

        /// <summary>
        /// invertido = false: cada triangulo no sentido de fora; true: no de
        /// dentro (a casca preta, maior, so aparece como contorno).
        /// metade: 0 = inteiro, 1 = so a de cima (acima da rachadura), -1 = de baixo.
        /// </summary>
        private static Mesh Ovo(float s, bool invertido, int metade, float a)
        {
            List<Vector3> v = new List<Vector3>();
            List<Color32> c = new List<Color32>();
            List<int> t = new List<int>();
            List<float> luz = new List<float>();

            // 18 aneis x 28 segmentos
            const int Aneis = 18, Segs = 28;
            // Each ring repeats its first vertex at 2π, so it holds Segs + 1 vertices. The grid is
            // 19 × 29 = 551 vertices.
            int linhas = Segs + 1;

            for (int i = 0; i <= Aneis; i++)
            {
                // aneis mais juntos perto dos polos
                float ri = -MathF.Cos(MathF.PI * i / Aneis);

                for (int j = 0; j <= Segs; j++)
                {
                    float aa = 6.2831855f * j / Segs;
                    float e = ri;

                    if (metade != 0)
                    {
                        // as metades param na linha da rachadura
                        float linha = LinhaRacha(aa);
                        // Rings on the other side of the crack collapse onto the crack line. A
                        // half therefore keeps the same vertex count and order as the whole egg,
                        // which Pintar relies on.
                        e = metade > 0 ? Math.Max(ri, linha) : Math.Min(ri, linha);
                    }

                    float r = RaioOvo(e);
                    Vector3 p = new Vector3(r * MathF.Sin(aa), e, r * MathF.Cos(aa)) * s;
                    v.Add(p);

                    Vector3 normal = new Vector3(p.x, p.y * 0.6f, p.z).normalized;
                    float claro = Mathf.Clamp01(0.58f + 0.5f * Vector3.Dot(normal, Luz));
                    // Up to 14% darker toward the bottom.
                    claro *= 0.86f + 0.14f * Mathf.Clamp01(e * 0.5f + 0.5f);
                    byte k = (byte)(Mathf.Clamp01(claro) * 255f);
                    c.Add(new Color32(k, k, k, 255));
                    if (metade == 0 && !invertido) luz.Add(Mathf.Clamp01(claro));
                }
            }
            if (metade == 0 && !invertido) _luzOvo = luz.ToArray();

            for (int i = 0; i < Aneis; i++)
            {
                for (int j = 0; j < Segs; j++)
                {
                    int i0 = i * linhas + j, i1 = i0 + linhas;
                    // The inverted shell swaps the winding order of each triangle.
                    if (invertido)
                    { t.Add(i0); t.Add(i1); t.Add(i0 + 1); t.Add(i0 + 1); t.Add(i1); t.Add(i1 + 1); }
                    else
                    { t.Add(i0); t.Add(i0 + 1); t.Add(i1); t.Add(i0 + 1); t.Add(i1 + 1); t.Add(i1); }
                }
            }

            return Fazer("JalveTro_Ovo", v, c, t);
        }

        /// <summary>
        /// A rachadura: faixa fina ao longo da mesma LinhaRacha do ovo, um
        /// pouco para fora da superficie para nao brigar com o corpo.
        /// </summary>
        private static Mesh Racha()
        {
            List<Vector3> v = new List<Vector3>();
            List<Color32> c = new List<Color32>();
            List<int> t = new List<int>();

            const int Segs = 72;
            // Two vertices per step, one on each side of the line: 73 × 2 = 146 vertices, stitched
            // two by two.
            float[] offs = { -0.035f, 0.035f };   // meia grossura, para cada lado

            for (int j = 0; j <= Segs; j++)
            {
                float a = 6.2831855f * j / Segs;
                float linha = LinhaRacha(a);

                foreach (float off in offs)
                {
                    float e = linha + off;
                    float r = RaioOvo(e) * 1.012f;      // empurra um pouco para fora
                    v.Add(new Vector3(r * MathF.Sin(a), e, r * MathF.Cos(a)));
                    c.Add(new Color32(255, 255, 255, 255));
                }
            }

            for (int j = 0; j < Segs; j++)
            {
                int a = j * offs.Length;
                t.Add(a); t.Add(a + 1); t.Add(a + 2);
                t.Add(a + 1); t.Add(a + 3); t.Add(a + 2);
            }
            return Fazer("JalveTro_Racha", v, c, t);
        }

        /// <summary>
        /// As quatro garras: tubos conicos que sobem por fora do ovo, de baixo
        /// para cima, torcendo um pouco e afinando na ponta.
        /// </summary>
        private static Mesh Garras(float s, bool invertido)
        {
            List<Vector3> v = new List<Vector3>();
            List<Color32> c = new List<Color32>();
            List<int> t = new List<int>();

            const int Comp = 14, Anel = 7;
            float[] angulos = { 0.35f, 1.95f, 3.55f, 5.05f }; // angulo de cada garra

            foreach (float angulo in angulos)
            {
                int inicio = v.Count;
                for (int i = 0; i <= Comp; i++)
                {
                    float u = i / (float)Comp;
                    float y = -1.05f + 1.55f * u;
                    float anguloY = angulo + 0.35f * u;
                    // The clamp keeps the base radius above zero when y goes below -1. The 0.06
                    // added lifts the claw off the body.
                    float r = RaioOvo(Math.Clamp(y, -0.999f, 0.999f)) + 0.06f;
                    r -= u > 0.82f ? (u - 0.82f) * 0.9f : 0f;     // afina no fim
                    Vector3 centro = new Vector3(r * MathF.Sin(anguloY), y, r * MathF.Cos(anguloY));
                    // The tube radius narrows from 0.132 at the base to 0.036 at the tip.
                    float raio = 0.12f * (1f - 0.8f * u) + 0.012f;
                    if (invertido) raio *= 1.35f;               // contorno mais grosso

                    Vector3 x = new Vector3(MathF.Sin(anguloY), 0f, MathF.Cos(anguloY));
                    Vector3 z = new Vector3(MathF.Cos(anguloY), 0f, -MathF.Sin(anguloY));
                    for (int j = 0; j <= Anel; j++)
                    {
                        float a = 6.2831855f * j / Anel;
                        Vector3 dir = x * MathF.Cos(a) + Vector3.up * 0f + z * MathF.Sin(a);
                        v.Add((centro + dir * raio) * s);
                        float claro = Mathf.Clamp01(0.62f + 0.45f * Vector3.Dot(dir.normalized, Luz) + 0.15f * (1f - u));
                        // gradiente ao longo da garra, mais escuro na ponta
                        Color cor = Color.Lerp(new Color(0.7f, 0.9f, 1f),
                                               new Color(0.38f, 0.58f, 0.80f),
                                               Mathf.Clamp01((u - 0.7f) / 0.3f)) * claro;
                        c.Add(new Color(cor.r, cor.g, cor.b, 1f));
                    }
                }
                for (int i = 0; i < Comp; i++)
                    for (int j = 0; j < Anel; j++)
                    {
                        // inicio offsets each claw into the shared buffers. Each ring holds Anel +
                        // 1 vertices, so the seam is duplicated.
                        int a = inicio + (i * (Anel + 1)) + j, b = a + (Anel + 1);
                        if (invertido) { t.Add(a); t.Add(b); t.Add(a + 1); t.Add(a + 1); t.Add(b); t.Add(b + 1); }
                        else { t.Add(a); t.Add(a + 1); t.Add(b); t.Add(a + 1); t.Add(b + 1); t.Add(b); }
                    }
            }
            return Fazer("JalveTro_Garras", v, c, t);
        }

        /// <summary>Disco de brilho: centro quase opaco, borda transparente.</summary>
        private static Mesh Brilho()
        {
            List<Vector3> v = new List<Vector3> { Vector3.zero };
            List<Color32> c = new List<Color32> { new Color32(255, 255, 255, 230) };
            List<int> t = new List<int>();
            const int Pontas = 20;
            // The rim repeats its first point at j = Pontas, so the last triangle, using j + 1 =
            // 21, closes the disc: 22 vertices in all.
            for (int j = 0; j <= Pontas; j++)
            {
                float a = 6.2831855f * j / Pontas;
                v.Add(new Vector3(MathF.Cos(a) * 0.5f, MathF.Sin(a) * 0.5f, 0f));
                c.Add(new Color32(255, 255, 255, 0));
            }
            for (int j = 1; j <= Pontas; j++)
            { t.Add(0); t.Add(j); t.Add(j + 1); }
            return Fazer("JalveTro_Brilho", v, c, t);
        }

        private static Mesh Copia(Mesh m)
        {
            Mesh copia = UnityEngine.Object.Instantiate(m);
            copia.hideFlags = HideFlags.HideAndDontSave;
            return copia;
        }

        // pinta a malha com a cor dada, usando a claridade fixa do ovo
        private static void Pintar(Mesh m, Color cor, float k)
        {
            if (m == null || _luzOvo == null) return;
            int n = m.vertexCount;
            Color32[] outro = new Color32[n];
            for (int i = 0; i < n; i++)
            {
                // The halves reuse the whole egg's brightness by index, which works because their
                // grid is the same. Indices past the table get 0.8. For example, red 1 with l =
                // 0.9 and k = 1 gives 229.
                float l = (i < _luzOvo.Length ? _luzOvo[i] : 0.8f) * k;
                outro[i] = new Color32(
                    (byte)(Mathf.Clamp01(cor.r * l) * 255f),
                    (byte)(Mathf.Clamp01(cor.g * l) * 255f),
                    (byte)(Mathf.Clamp01(cor.b * l) * 255f), 255);
            }
            m.colors32 = Espaco.Arr(new List<Color32>(outro));
        }

        private static Mesh Fazer(string nome, List<Vector3> v, List<Color32> c, List<int> t)
        {
            // Vertices are assigned before triangles, so the indices are in range when the
            // triangles are set.
            Mesh m = new Mesh { name = nome, hideFlags = HideFlags.HideAndDontSave,
                                vertices = Espaco.Arr(v), colors32 = Espaco.Arr(c),
                                triangles = Espaco.Arr(t) };
            m.RecalculateBounds();
            return m;
        }
    }
}
