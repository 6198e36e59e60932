using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace JalveTro
{
    /// <summary>
    /// Enquanto um minigame está aberto, monta em volta da área dele na tela uma moldura de monitor em 3-D.
    /// A moldura tem fundo, bordas, friso metálico, parafusos, LED, placa, alças, junta e braço. Ela é desenhada
    /// por uma câmera própria do mod, presa ao olho, na camada das mãos.
    /// </summary>
    internal static class MonitorTarefa3D
    {
        static bool Ligado
        {
            // TesteDesligado forces this off before the setting is read, and if reading the
            // setting throws, the monitor counts as on.
            get { if (TesteDesligado) return false; try { return Ajustes.Monitor3D.Value; } catch { return true; } }
        }

        /// <summary>
        /// Os minigames de vigilância (Surveillance e PlanetSurveillance) ficam de fora.
        /// </summary>
        static bool Pula(Minigame mg)
        {
            // A failing cast counts as "not surveillance", so the frame is still drawn.
            try { if (mg.TryCast<SurveillanceMinigame>() != null || mg.TryCast<PlanetSurveillanceMinigame>() != null) return true; } catch { }
            return false;
        }
        public static bool TesteDesligado;

        static readonly Transform[] _parafusos = new Transform[4];

        static float _w;
        static bool _temRect;
        static Rect _rect;
        static Vector3 _console;
        static bool _temConsole;
        static IntPtr _mgPtr;
        static SpriteRenderer _painel;
        static Camera _camUi;
        static float _proxBusca;
        public static string Diag = "fechado";

        static GameObject _raiz;
        static Camera _cam;
        static Transform _grupo, _fundo, _cima, _baixo, _esq, _dir;
        static Transform _lCima, _lBaixo, _lEsq, _lDir;
        static Transform _led, _placa, _braco, _junta, _alcaE, _alcaD;
        static Material _mat;

        /// <summary>
        /// A câmera ativa de maior profundidade que enxerga a camada. A câmera do mod e a da primeira
        /// pessoa não entram.
        /// </summary>
        static Camera CamDaCamada(int camada)
        {
            Camera melhor = null;
            try
            {
                foreach (var c in UnityEngine.Camera.allCameras)
                {
                    // The mod's own camera (depth eye + 0.2) and the first-person camera are
                    // skipped; otherwise they could win as the camera for the panel.
                    if (c == null || !c.enabled || c == _cam || c == PrimeiraPessoa.Cam) continue;
                    if ((c.cullingMask & (1 << camada)) == 0) continue;
                    // Highest depth wins; on a tie the camera listed first is kept.
                    if (melhor == null || c.depth > melhor.depth) melhor = c;
                }
            }
            catch { }
            return melhor;
        }

        /// <summary>
        /// Onde o sprite cai no viewport da câmera (Y de baixo pra cima, como no Rect).
        /// </summary>
        static bool Projetar(SpriteRenderer sr, Camera cu, out Rect r)
        {
            r = default;
            Bounds b = sr.bounds;
            // Both corners use the box's center depth, so only the x/y extent is projected.
            // Min/Max below handle a camera that flips either axis.
            Vector3 v1 = cu.WorldToViewportPoint(new Vector3(b.min.x, b.min.y, b.center.z));
            Vector3 v2 = cu.WorldToViewportPoint(new Vector3(b.max.x, b.max.y, b.center.z));
            float x0 = Mathf.Min(v1.x, v2.x), x1 = Mathf.Max(v1.x, v2.x);
            float y0 = Mathf.Min(v1.y, v2.y), y1 = Mathf.Max(v1.y, v2.y);
            // Anything under 2% of the viewport on either axis is treated as not visible.
            if (x1 - x0 < 0.02f || y1 - y0 < 0.02f) return false;
            r = Rect.MinMaxRect(x0, y0, x1, y1);
            return true;
        }

        /// <summary>
        /// Onde fica o painel do minigame na tela: o maior sprite do minigame visto pela câmera da sua camada.
        /// Pequenos (&lt;6% da área) e de tela cheia (&gt;92% da área) caem fora; entre os que sobram ganha a
        /// área. Reescaneia no começo e depois 4x por segundo.
        /// </summary>
        static void LerRect()
        {
            _temRect = false;
            Minigame mg = null;
            try { mg = Minigame.Instance; } catch { }
            if (mg == null) return;
            try
            {
                // A full rescan runs when the cached panel is gone or every 0.25 s. Between scans
                // the cached panel is only reprojected.
                if (_painel == null || Time.unscaledTime >= _proxBusca)
                {
                    _proxBusca = Time.unscaledTime + 0.25f;
                    SpriteRenderer best = null;
                    Camera cu = null;
                    float bestA = 0;
                    // Built fresh on each scan, so CamDaCamada runs once per layer per scan. A
                    // null result is cached too.
                    var camPorCamada = new Dictionary<int, Camera>();
                    foreach (var sr in mg.GetComponentsInChildren<SpriteRenderer>(false))
                    {
                        if (sr == null || !sr.enabled || sr.sprite == null) continue;
                        int camada = sr.gameObject.layer;
                        if (!camPorCamada.TryGetValue(camada, out Camera c))
                        {
                            c = CamDaCamada(camada);
                            camPorCamada[camada] = c;
                        }
                        if (c == null || !Projetar(sr, c, out Rect rr)) continue;
                        // Width and height are capped at one viewport each, so the area stays
                        // within 0..1.
                        float a = Mathf.Clamp01(rr.width) * Mathf.Clamp01(rr.height);
                        if (a < 0.06f || a > 0.92f) continue;
                        if (a > bestA) { bestA = a; best = sr; cu = c; }
                    }
                    _painel = best;
                    _camUi = cu;
                }
                if (_painel == null || _camUi == null) return;
                if (!Projetar(_painel, _camUi, out Rect final)) return;
                // Limits how far off screen the panel may reach (x -0.2..1.2, y -0.4..1.4), so the
                // frame cannot grow without bound.
                _rect = Rect.MinMaxRect(
                    Mathf.Max(-0.2f, final.xMin),
                    Mathf.Max(-0.4f, final.yMin),
                    Mathf.Min(1.2f, final.xMax),
                    Mathf.Min(1.4f, final.yMax));
                _temRect = true;
            }
            catch { _painel = null; }
        }

        static bool Preparar()
        {
            if (_raiz != null) return true;
            Shader sh = Materiais.Achar("ProBuilder/UnlitVertexColor");
            if (sh == null) return false;
            // Queue 2000 is Unity's opaque geometry queue. HideAndDontSave keeps these objects out
            // of the hierarchy and out of saved scenes.
            _mat = new Material(sh) { name = "JalveTro_Monitor", hideFlags = HideFlags.HideAndDontSave, renderQueue = 2000 };
            _raiz = new GameObject("JalveTro_Monitor") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_raiz);
            _raiz.layer = Espaco.CamadaMaos;

            _cam = _raiz.AddComponent<Camera>();
            // Only depth is cleared, so the eye's image stays underneath and the frame draws over
            // it.
            _cam.clearFlags = CameraClearFlags.Depth;
            _cam.nearClipPlane = 0.01f;
            // Everything sits within about 0.3 m of the eye, so a 3 m far plane is enough.
            _cam.farClipPlane = 3f;
            _cam.cullingMask = 1 << Espaco.CamadaMaos;
            _cam.allowHDR = false;
            _cam.useOcclusionCulling = false;

            var go = new GameObject("grupo") { layer = Espaco.CamadaMaos };
            go.transform.SetParent(_raiz.transform, false);
            _grupo = go.transform;

            Color escuro = new Color(0.34f, 0.37f, 0.42f);
            Color aro = new Color(0.10f, 0.11f, 0.13f);
            Color metal = new Color(0.62f, 0.66f, 0.72f);
            _fundo = P("fundo", new Color(0.03f, 0.05f, 0.06f));
            _cima = P("cima", escuro);
            _baixo = P("baixo", escuro * 0.92f);
            _esq = P("esq", escuro * 0.96f);
            _dir = P("dir", escuro * 0.88f);
            _lCima = P("lCima", metal);
            _lBaixo = P("lBaixo", metal * 0.8f);
            _lEsq = P("lEsq", metal * 0.9f);
            _lDir = P("lDir", metal * 0.75f);
            for (int i = 0; i < 4; i++) _parafusos[i] = P("parafuso" + i, metal * 1.1f);
            _led = P("led", new Color(0.35f, 1f, 0.5f));
            _placa = P("placa", aro);
            _braco = P("braco", escuro * 0.8f);
            _junta = P("junta", aro * 1.4f);
            _alcaE = P("alcaE", aro * 1.6f);
            _alcaD = P("alcaD", aro * 1.5f);
            // Começa desligada; acende em Quadro.
            _raiz.SetActive(false);
            return true;

            // Each part is a single colored box built at size one, so the scale that Caixa sets
            // equals the part's size in group units.
            Transform P(string n, Color c)
            {
                var cor = new MalhaCor();
                cor.Caixa(Vector3.zero, Vector3.one, c);
                var o = MalhaCor.Objeto(n, _grupo, cor.Fazer("JalveTro_Monitor_" + n));
                o.layer = Espaco.CamadaMaos;
                o.GetComponent<MeshRenderer>().sharedMaterial = _mat;
                return o.transform;
            }
        }

        static void Caixa(Transform t, float x, float y, float z, float w, float h, float d)
        {
            t.localPosition = new Vector3(x, y, z);
            // Sizes are floored at 0.0001 so that a transform never gets a zero scale.
            t.localScale = new Vector3(Mathf.Max(0.0001f, w), Mathf.Max(0.0001f, h), Mathf.Max(0.0001f, d));
        }

        /// <summary>
        /// Antes de a câmera ir pro lugar: com uma tarefa aberta (menos as câmeras de vigilância) o
        /// monitor abre em 0,3 s e o olhar vira pro console da tarefa, o mais perto do jogador; ao
        /// fechar, o olhar volta. Um minigame novo procura o console de novo.
        /// </summary>
        public static void Camera(Vector3 olho, ref Quaternion rot, float dt)
        {
            Minigame mg = null;
            try { mg = Minigame.Instance; } catch { }
            bool aberto = mg != null && Ligado && !Pula(mg);
            if (aberto && mg.Pointer != _mgPtr)
            {
                _mgPtr = mg.Pointer;
                _temConsole = false;
                try
                {
                    var eu = PlayerControl.LocalPlayer;
                    var nave = ShipStatus.Instance;
                    if (eu != null && nave != null)
                    {
                        Vector2 pe = eu.transform.position;
                        float melhor = float.MaxValue;
                        foreach (var c in nave.AllConsoles)
                        {
                            if (c == null) continue;
                            Vector2 p = c.transform.position;
                            try { if (c.Image != null) p = c.Image.bounds.center; } catch { }
                            float d = (p - pe).sqrMagnitude;
                            // a tampa da mesa do console fica na altura da cintura
                            if (d < melhor) { melhor = d; _console = Espaco.P(p, 0.45f); _temConsole = true; }
                        }
                    }
                }
                catch { _temConsole = false; }
            }
            if (!aberto && _w <= 0f) _mgPtr = IntPtr.Zero;
            _w = Mathf.MoveTowards(_w, aberto ? 1f : 0f, dt / 0.3f);
            if (_w <= 0f || !_temConsole) return;
            Vector3 pra = _console - olho;
            if (pra.sqrMagnitude < 1e-4f) return;
            rot = Compat12.Slerp(rot, Quaternion.LookRotation(pra), Mathf.SmoothStep(0f, 1f, _w));
        }

        public static void Quadro(Camera olho, float dt)
        {
            if (_w <= 0.001f || olho == null)
            {
                Esconder();
                return;
            }
            LerRect();
            if (!_temRect)
            {
                Esconder();
                Diag = "sem painel";
                return;
            }
            if (!Preparar()) return;
            if (!_raiz.activeSelf) _raiz.SetActive(true);

            // Mesma ótica do olho: posição, abertura, alvo e anti-aliasing.
            _raiz.transform.SetPositionAndRotation(olho.transform.position, olho.transform.rotation);
            _cam.fieldOfView = olho.fieldOfView;
            // Renders just after the eye camera.
            _cam.depth = olho.depth + 0.2f;
            if (_cam.targetTexture != olho.targetTexture) _cam.targetTexture = olho.targetTexture;
            _cam.allowMSAA = olho.allowMSAA;
            // Só renderiza quando a camada das mãos é separada da camada do jogo.
            bool outraCamada = Espaco.CamadaMaos != Espaco.Camada;
            if (_cam.enabled != outraCamada) _cam.enabled = outraCamada;

            // Full view height at 0.3 m from the eye, which is the group's depth. Example: fov 60°
            // gives tan 30° = 0.577, so h = 0.346; at 16:9, w = 0.616.
            float h = 0.6f * Mathf.Tan(olho.fieldOfView * 0.5f * Mathf.PI / 180f);
            float w = h * Mathf.Max(0.3f, olho.aspect);
            // Viewport 0..1 becomes -w/2..w/2 around the view center, so _rect maps straight onto
            // the plane at 0.3 m.
            float px0 = (_rect.xMin - 0.5f) * w, px1 = (_rect.xMax - 0.5f) * w;
            float py0 = (_rect.yMin - 0.5f) * h, py1 = (_rect.yMax - 0.5f) * h;
            float cx = 0.5f * (px0 + px1);
            float painelW = px1 - px0, painelH = py1 - py0;
            // Espessura da moldura: 7,5% do menor lado do painel, entre 0,006 e 0,03.
            float cano = Mathf.Clamp(Mathf.Min(painelW, painelH) * 0.075f, 0.006f, 0.03f);
            float alca = cano * 1.10f;
            // This comes to -alca/2, so each bar spans z -alca..0 and its back face touches the
            // group plane.
            float z = 0.30f - alca * 0.5f - 0.30f;     // profundidade da moldura, relativa ao grupo

            // Ao abrir, inclina de 38° até ficar de frente e cresce de 82% a 100%.
            float k = Mathf.SmoothStep(0, 1, _w);
            // The origin sits under the panel at the bottom edge of the lower bar, so the tilt
            // pivots on the base of the frame.
            _grupo.localPosition = new Vector3(cx, py0 - cano, 0.30f);
            _grupo.localRotation = Quaternion.Euler((1f - k) * 38f, 0f, 0f);
            _grupo.localScale = Vector3.one * Mathf.Lerp(0.82f, 1f, k);

            float cy = cano + painelH * 0.5f;          // centro da placa em coords do grupo (base em 0)
            float pw = painelW + 2f * cano;            // largura da caixa
            // Fundo atrás do painel + bordas de cima e de baixo.
            Caixa(_fundo, 0, cy, 0.004f, painelW + 2f * cano, painelH + 2f * cano, 0.004f);
            Caixa(_cima, 0, cy + painelH * 0.5f + cano * 0.5f, z, pw, cano, alca);
            Caixa(_baixo, 0, cy - painelH * 0.5f - cano * 0.5f, z, pw, cano, alca);
            // Bordas laterais.
            Caixa(_esq, -painelW * 0.5f - cano * 0.5f, cy, z, cano, painelH, alca);
            Caixa(_dir, painelW * 0.5f + cano * 0.5f, cy, z, cano, painelH, alca);
            // Friso metálico na frente + parafusos nos cantos.
            float ap = cano * 0.22f;
            // The trim's front face lines up with the front face of the bars.
            float zp = z - alca * 0.5f + ap * 0.5f;
            Caixa(_lCima, 0, cy + painelH * 0.5f + ap * 0.5f, zp, painelW + 2f * ap, ap, ap);
            Caixa(_lBaixo, 0, cy - painelH * 0.5f - ap * 0.5f, zp, painelW + 2f * ap, ap, ap);
            Caixa(_lEsq, -painelW * 0.5f - ap * 0.5f, cy, zp, ap, painelH, ap);
            Caixa(_lDir, painelW * 0.5f + ap * 0.5f, cy, zp, ap, painelH, ap);
            // Centers of the side bars and the top and bottom bars, so the screws land where the
            // bars meet at the corners.
            float bx = painelW * 0.5f + cano * 0.5f, by = painelH * 0.5f + cano * 0.5f;
            // With depth 0.16·cano, the screw's back face sits exactly on the bar's front face.
            float zr = z - alca * 0.5f - cano * 0.08f;
            Caixa(_parafusos[0], -bx, cy + by, zr, cano * 0.42f, cano * 0.42f, cano * 0.16f);
            Caixa(_parafusos[1], bx, cy + by, zr, cano * 0.42f, cano * 0.42f, cano * 0.16f);
            Caixa(_parafusos[2], -bx, cy - by, zr, cano * 0.42f, cano * 0.42f, cano * 0.16f);
            Caixa(_parafusos[3], bx, cy - by, zr, cano * 0.42f, cano * 0.42f, cano * 0.16f);
            // LED pulsante + placa.
            float pulso = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 6f);
            Caixa(_led, painelW * 0.30f, cy + by, zr, cano * 1.6f * pulso, cano * 0.34f, cano * 0.14f);
            // The plate's width is capped at seven frame thicknesses.
            Caixa(_placa, 0, cy - by, zr, Mathf.Min(painelW * 0.30f, cano * 7f), cano * 0.5f, cano * 0.12f);
            // Alças nas laterais + junta e braço na base.
            Caixa(_alcaE, -painelW * 0.5f - cano * 1.25f, cy, z, cano * 0.55f, painelH * 0.45f, alca * 0.8f);
            Caixa(_alcaD, painelW * 0.5f + cano * 1.25f, cy, z, cano * 0.55f, painelH * 0.45f, alca * 0.8f);
            Caixa(_junta, 0, -cano * 0.6f, z + alca * 0.2f, cano * 3.2f, cano * 1.2f, alca * 1.2f);
            // The arm hangs 0.7·h below the joint, with its top at -0.6·cano.
            Caixa(_braco, 0, -cano * 0.6f - h * 0.35f, z + alca * 0.6f, cano * 1.6f, h * 0.7f, alca * 0.7f);

            // The invariant culture keeps a dot as the decimal mark in every locale.
            Diag = "aberto " + _w.ToString("0.00", CultureInfo.InvariantCulture)
                + " painel=" + (_painel != null ? _painel.name : "-")
                + " rect=" + _rect.xMin.ToString("0.00", CultureInfo.InvariantCulture) + "," + _rect.yMin.ToString("0.00", CultureInfo.InvariantCulture)
                + "-" + _rect.xMax.ToString("0.00", CultureInfo.InvariantCulture) + "," + _rect.yMax.ToString("0.00", CultureInfo.InvariantCulture)
                + " camUi=" + (_camUi != null ? _camUi.name : "-")
                + " console=" + _temConsole;
        }

        public static void Esconder()
        {
            if (_raiz != null && _raiz.activeSelf) _raiz.SetActive(false);
            // Keeps an earlier message such as "sem painel" unless _w is at or below the
            // threshold.
            if (_w <= 0.001f) Diag = "fechado";
        }

        public static void Destruir()
        {
            if (_raiz != null) Espaco.Destruir(_raiz);
            // With _raiz null, the next Preparar rebuilds everything. _w = 0 makes Quadro hide
            // until _w is raised again.
            _raiz = null; _w = 0; _mgPtr = IntPtr.Zero;
        }
    }
}
