/*
 * Draws a pulsing ring and a spinning, bobbing arrow that mark a target described by a float array
 * that any code can store in the AppDomain under Chave. Quadro is meant to run once per frame: it
 * hides both objects when BracosFP.Integrar is off or the data is missing, otherwise builds the
 * meshes once through Montar, then places, scales and recolors them through Pintar. Esconder can
 * run at any time, even before anything is built, and Diag keeps a short status text from the last
 * call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalveTro
{
    internal static class AlvoArms3D
    {
        public const string Chave = "belreren.arms.alvo";

        private static GameObject _go;
        private static GameObject _seta;
        private static Mesh _anel;
        private static Mesh _setaMalha;
        /// <summary>
        /// Sum of every dt passed to Quadro; it drives the blinking, bobbing and spinning.
        /// </summary>
        private static float _relogio;

        public static void Quadro(float dt)
        {
            _relogio += dt;

            if (!BracosFP.Integrar)
            {
                Esconder();
                Diag = "fora do 3D";
                return;
            }

            float[] dado = null;
            try
            {
                // Any error while reading is swallowed and handled like missing data.
                dado = System.AppDomain.CurrentDomain.GetData(Chave) as float[];
            }
            catch
            {
            }
            // The array needs at least eight entries and a first entry of 0.5 or more; a first
            // entry above 1.5 sets the indo state, which stops the blinking.
            if (dado == null || dado.Length < 8 || dado[0] < 0.5f)
            {
                Esconder();
                Diag = "nada";
                return;
            }

            Montar();

            int tipo = (int)dado[1];
            float xMundo = dado[3];
            float y = dado[4];
            float raio = Mathf.Clamp(dado[5], 0.15f, 1.2f);
            // Types 1 and 2 lower the target below y: with y = 1.0 and tipo 2, zAlvo = 0.802.
            float zAlvo = y - (tipo == 2 ? 0.198f : tipo == 1 ? 0.36f : 0f);
            bool indo = dado[0] > 1.5f;
            // piscar swings between 0.1 and 1, so ring alpha stays within 0.41 to 0.95 and arrow
            // alpha within 0.55 to 1, never zero, which Pintar depends on.
            float piscar = indo ? 1f : 0.55f + 0.45f * Mathf.Sin(_relogio * 6.5f);

            if (!_go.activeSelf) _go.SetActive(true);
            if (!_seta.activeSelf) _seta.SetActive(true);

            _go.transform.position = Espaco.P(xMundo, zAlvo, 0.025f);
            _go.transform.localScale = new Vector3(raio, 1f, raio);
            Pintar(_anel, new Color(1f, 0.86f, 0.25f, 0.35f + 0.6f * piscar));

            // The arrow floats higher for types 6 and 8, then bobs by 0.06 either way and turns 90
            // degrees per second.
            float folga = tipo == 6 || tipo == 8 ? 1.35f : tipo == 1 ? 1.15f : 0.75f;
            _seta.transform.position = Espaco.P(xMundo, zAlvo, folga + 0.06f * Mathf.Sin(_relogio * 4f));
            _seta.transform.rotation = Quaternion.Euler(0f, _relogio * 90f, 0f);
            Pintar(_setaMalha, new Color(1f, 0.9f, 0.35f, 0.5f + 0.5f * piscar));

            Diag = "tipo " + tipo + " id " + (int)dado[2] + " em (" + xMundo.ToString("0.00") + ", " + y.ToString("0.00")
                + ") r " + raio.ToString("0.00") + (indo ? " indo" : "");
        }

        private static void Montar()
        {
            // Built only once; later frames reuse the objects, which also survive scene loads.
            if (_go != null) return;

            _go = Espaco.Objeto("JalveTro_AlvoArms", null);
            Object.DontDestroyOnLoad(_go);
            var mat = Materiais.Sprite(Color.white, "JalveTro_AlvoArms");
            mat.renderQueue = 3100;

            const int passos = 48;
            var vs = new List<Vector3>();
            var cs = new List<Color32>();
            var tris = new List<int>();
            // 49 spokes, the last repeating the first to close the loop, each with vertices at
            // radius 0.82, 1 and 1.08; only the middle one is opaque, so the band fades toward
            // both edges, and radius 1 becomes raio after scaling.
            for (int i = 0; i <= passos; i++)
            {
                float a = i * Mathf.PI * 2f / passos;
                float cx = Mathf.Cos(a), cz = Mathf.Sin(a);
                vs.Add(new Vector3(cx * 0.82f, 0f, cz * 0.82f));
                vs.Add(new Vector3(cx * 1f, 0f, cz * 1f));
                vs.Add(new Vector3(cx * 1.08f, 0f, cz * 1.08f));
                cs.Add(new Color32(255, 255, 255, 0));
                cs.Add(new Color32(255, 255, 255, 255));
                cs.Add(new Color32(255, 255, 255, 0));
                if (i < passos)
                {
                    int b = i * 3;
                    for (int k = 0; k < 2; k++)
                    {
                        // Each spoke is joined to the next one three vertices later: two bands
                        // times two triangles per segment, 192 triangles in all.
                        tris.Add(b + k); tris.Add(b + k + 3); tris.Add(b + k + 1);
                        tris.Add(b + k + 1); tris.Add(b + k + 3); tris.Add(b + k + 4);
                    }
                }
            }
            _anel = new Mesh { name = "JalveTro_AlvoAnel", hideFlags = HideFlags.HideAndDontSave };
            _anel.vertices = Espaco.Arr(vs);
            _anel.colors32 = Espaco.Arr(cs);
            _anel.triangles = Espaco.Arr(tris);
            _anel.RecalculateBounds();
            var anelGo = Espaco.Objeto("anel", _go.transform);
            anelGo.AddComponent<MeshFilter>().sharedMesh = _anel;
            var mr = anelGo.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.sortingOrder = 21000;

            var setaVs = new List<Vector3>();
            var setaCs = new List<Color32>();
            var setaTris = new List<int>();
            // Two identical arrows in crossed vertical planes, so the shape reads from any side: a
            // shaft quad from height 0.06 to 0.16 and a head triangle whose tip sits at the
            // origin.
            for (int t = 0; t < 2; t++)
            {
                var ao = t == 0 ? Vector3.right : Vector3.forward;
                int b0 = setaVs.Count;
                setaVs.Add(-ao * 0.05f + Vector3.up * 0.16f);
                setaVs.Add(ao * 0.05f + Vector3.up * 0.16f);
                setaVs.Add(ao * 0.05f + Vector3.up * 0.06f);
                setaVs.Add(-ao * 0.05f + Vector3.up * 0.06f);
                setaVs.Add(-ao * 0.11f + Vector3.up * 0.06f);
                setaVs.Add(ao * 0.11f + Vector3.up * 0.06f);
                setaVs.Add(Vector3.zero);
                for (int k = 0; k < 7; k++) setaCs.Add(new Color32(255, 255, 255, 255));
                setaTris.Add(b0); setaTris.Add(b0 + 1); setaTris.Add(b0 + 2);
                setaTris.Add(b0); setaTris.Add(b0 + 2); setaTris.Add(b0 + 3);
                setaTris.Add(b0 + 4); setaTris.Add(b0 + 5); setaTris.Add(b0 + 6);
            }
            _setaMalha = new Mesh { name = "JalveTro_AlvoSeta", hideFlags = HideFlags.HideAndDontSave };
            _setaMalha.vertices = Espaco.Arr(setaVs);
            _setaMalha.colors32 = Espaco.Arr(setaCs);
            _setaMalha.triangles = Espaco.Arr(setaTris);
            _setaMalha.RecalculateBounds();

            _seta = Espaco.Objeto("JalveTro_AlvoArmsSeta", null);
            Object.DontDestroyOnLoad(_seta);
            _seta.AddComponent<MeshFilter>().sharedMesh = _setaMalha;
            var mr2 = _seta.AddComponent<MeshRenderer>();
            mr2.sharedMaterial = mat;
            // One above the ring, so the arrow sorts in front of it.
            mr2.sortingOrder = 21001;
        }

        // Repinta a malha mantendo transparentes os vértices de alfa 0 (as beiradas).
        private static void Pintar(Mesh m, Color cor)
        {
            var cs = m.colors32;
            for (int i = 0; i < cs.Length; i++)
            {
                // Because the mesh's current colors are read back on every call, an interior alpha
                // that reached zero would become a permanent edge; the minimum alphas set in
                // Quadro prevent that.
                byte a = cs[i].a == 0 ? (byte)0 : (byte)(Mathf.Clamp01(cor.a) * 255f);
                cs[i] = new Color32((byte)(cor.r * 255f), (byte)(cor.g * 255f), (byte)(cor.b * 255f), a);
            }
            m.colors32 = cs;
        }

        public static void Esconder()
        {
            // The null checks let this run before Montar has built anything.
            if (_go != null && _go.activeSelf) _go.SetActive(false);
            if (_seta != null && _seta.activeSelf) _seta.SetActive(false);
        }

        /// <summary>
        /// Overwritten on every call to Quadro.
        /// </summary>
        public static string Diag = "";
    }
}
