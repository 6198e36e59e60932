/*
 * Draws a pair of first-person hands on their own layer, with a separate camera that copies the
 * player's view camera each frame and draws after it, clearing only depth. Quadro is the per-frame
 * entry: it hides the rig or builds it once through Preparar, repaints it from the character's
 * body colors, then blends the rest pose toward the current speech gesture by that gesture's
 * weight and eases each hand there through Aplicar. Gesto starts a timed gesture, AvancarGesto
 * advances and ends it, and Publicar writes its state into a shared float array kept in AppDomain
 * data under ChaveGesto. MalhaDeGomos builds rounded ellipsoid meshes and their outline shells.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalveTro;

// mãozinhas no canto da tela: câmera própria que segue a câmera do jogador, com a
// mesma cor do personagem. Os gestos de fala entram por cima do descanso pelo peso.
internal static class Maos
{
    /// <summary>
    /// Pairs a hand model with its smoothed target; Aplicar reads a Pos of exactly zero as "not
    /// placed yet" and snaps instead of easing.
    /// </summary>
    private sealed class Mao
    {
        public MaoModelo M;
        public Transform Raiz => M.Raiz;
        public Quaternion Rot = Quaternion.identity;
        public Vector3 Pos;
    }

    private static GameObject _raiz;
    private static Camera _cam;
    private static Mao _d, _e;
    private static Material _mat, _matContorno;
    /// <summary>
    /// Last colors applied; Quadro compares against these so the hands are repainted only when the
    /// body colors change.
    /// </summary>
    private static Color _cor = new Color(0.2f, 0.2f, 0.2f), _sombra;

    // gesto de fala: uma pose por vez, com tempo, e descansa sozinho quando a duração
    // acaba. Palmas usa as duas mãos.
    private static Gesto _gesto = JalveTro.Gesto.Nenhum;
    /// <summary>
    /// Seconds elapsed in the current gesture and its total length, both set by Gesto.
    /// </summary>
    private static float _tGesto, _durGesto;

    // número da pose: o projeto integrado toca junto
    public const float Escala = 0.66f;
    public const string ChaveGesto = "belreren.fp.gesto";
    /// <summary>
    /// Created by the first Publicar and registered once, so later calls overwrite the same
    /// instance: [0] active 1/0, [1] gesture id as float, [2] weight.
    /// </summary>
    private static float[] _pub;

    // dispara um gesto
    public static void Gesto(Gesto g)
    {
        // Nenhum is ignored so it cannot cancel a running gesture; Parar does that.
        if (g == JalveTro.Gesto.Nenhum) return;
        _gesto = g;
        _tGesto = 0f;
        // Palmas lasts 1.7 s, Tchau 1.8 s, every other gesture 1.5 s.
        _durGesto = g == JalveTro.Gesto.Palmas ? 1.7f : g == JalveTro.Gesto.Tchau ? 1.8f : 1.5f;
        Publicar();
    }

    public static Gesto GestoAtual => _gesto;

    // manda o gesto pro projeto integrado: ativo, qual gesto e o peso
    private static void Publicar()
    {
        if (_pub == null)
        {
            _pub = new float[3];
            // A failed registration is swallowed; the array is still filled locally.
            try { AppDomain.CurrentDomain.SetData(ChaveGesto, _pub); } catch { }
        }
        // A gesture counts as active only while BracosFP.Integrar is set; otherwise weight 0 is
        // published.
        bool ativo = (_gesto != JalveTro.Gesto.Nenhum) && BracosFP.Integrar;
        _pub[0] = ativo ? 1f : 0f;
        _pub[1] = (float)_gesto;
        float p = 0f;
        // DoGesto is called here only for its weight; the pose is thrown away.
        if (ativo) DoGesto(_gesto, _tGesto, out p);
        _pub[2] = p;
    }

    public static void AvancarGesto(float dt)
    {
        if (_gesto != JalveTro.Gesto.Nenhum)
        {
            _tGesto += dt;
            // The gesture ends once elapsed time reaches its duration, where the fade-out weight
            // has already reached zero.
            if (_tGesto >= _durGesto) _gesto = JalveTro.Gesto.Nenhum;
        }
        // Once anything has been published it keeps publishing, so the end of a gesture goes out
        // as active 0; before that only an integrated gesture publishes.
        if (_pub != null || (_gesto != JalveTro.Gesto.Nenhum && BracosFP.Integrar)) Publicar();
    }

    // encerra o gesto na hora
    public static void Parar()
    {
        _gesto = JalveTro.Gesto.Nenhum;
        // Republishes only if a reader could already hold the array.
        if (_pub != null) Publicar();
    }

    // a pose do gesto de uma mão, com o peso dele; a esquerda só entra nas palmas
    public static bool PoseDoGesto(bool esquerda, out Vector3 pos, out Quaternion rot, out float[] curva, out float peso)
    {
        pos = Vector3.zero;
        rot = Quaternion.identity;
        curva = null;
        peso = 0f;
        // Returns false with neutral outputs when no gesture runs, for the left hand outside
        // Palmas, or when the weight is zero. Example: Tchau at t=0.09 gives min(0.5, 6.84) = 0.5,
        // so true with half weight.
        if (_gesto == JalveTro.Gesto.Nenhum) return false;
        if (esquerda && _gesto != JalveTro.Gesto.Palmas) return false;
        Pose g = DoGesto(_gesto, _tGesto, out peso);
        pos = esquerda ? g.PosE : g.PosD;
        rot = Quaternion.Euler(esquerda ? g.RotE : g.RotD);
        curva = esquerda ? g.CurvaE : g.CurvaD;
        return peso > 0f;
    }

    // pouso da queda: as mãos descem um pouquinho
    public static void Pousou()
    {
        // Starts a 0.18 s countdown that Quadro turns into a brief dip of the hands.
        _pousou = 0.18f;
    }
    private static float _pousou;

    /// <summary>
    /// Make Preparar run once: after a failure it never retries.
    /// </summary>
    private static bool _pronto, _falhou;

    /// <summary>
    /// Null until Preparar has succeeded.
    /// </summary>
    internal static Transform RaizD => _pronto ? _d.Raiz : null;
    internal static Transform RaizE => _pronto ? _e.Raiz : null;

    private static Mao Criar(string nome, bool esquerda)
    {
        Mao m = new Mao();
        // Both hands hang under _raiz, so they move with the copied camera.
        m.M = MaoModelo.Criar(nome, _raiz.transform, esquerda, Espaco.CamadaMaos, _mat, _matContorno, 0.0045f, false, "mao");
        // Aplicar reapplies the same scale every frame.
        m.M.Raiz.localScale = Vector3.one * Escala;
        return m;
    }

    // as poses dos dedos
    private static readonly float[] Aberta = MaoModelo.Aberta;
    private static readonly float[] Relaxada = MaoModelo.Relaxada;
    private static readonly float[] JoinhaC = MaoModelo.Joinha;
    private static readonly float[] ApontarC = MaoModelo.Apontar;

    // molde de malha: gomos que viram malha e casca de contorno
    internal sealed class MalhaDeGomos
    {
        /// <summary>
        /// Parallel lists: vertices, their normals and 0..1 lighting values, plus triangle indices
        /// in threes.
        /// </summary>
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<Vector3> N = new List<Vector3>();
        public readonly List<int> T = new List<int>();
        public readonly List<float> L = new List<float>();
        private static readonly Vector3 Luz = new Vector3(-0.3f, 0.85f, -0.45f).normalized;

        /// <summary>
        /// Default exponent 0.6 gives the squared-off shape; exponent 1 leaves a plain ellipsoid.
        /// </summary>
        public void Gomo(Vector3 c, Vector3 r, int seg = 12, int an = 8) => Gomo(c, r, seg, an, 0.6f);
        public void Gomo(Vector3 c, Vector3 r, int seg, int an, float exp)
        {
            // Keeps the sign and raises the magnitude to exp; with exp below 1 values move toward
            // ±1, e.g. 0.5 becomes about 0.66, flattening the ellipsoid toward a rounded box.
            float Sx(float ay) => ay == 0 ? 0 : (float)(Math.Sign(ay) * (exp == 1 ? Math.Abs(ay) : Math.Pow(Math.Abs(ay), exp)));
            int v0 = V.Count;
            // Builds an+1 rings from pole to pole with seg+1 vertices each; the last vertex of a
            // ring repeats the first so quads close without index wrapping.
            for (int i = 0; i <= an; i++)
            {
                double lat = -Math.PI / 2 + Math.PI * i / an;
                float cl = (float)Math.Cos(lat), sl = (float)Math.Sin(lat);
                for (int k = 0; k <= seg; k++)
                {
                    double ang = k * Math.PI * 2 / seg;
                    float ca = (float)Math.Cos(ang), sa = (float)Math.Sin(ang);
                    V.Add(new Vector3(c.x + Sx(cl * sa) * r.x, c.y + Sx(sl) * r.y, c.z + Sx(cl * ca) * r.z));
                    // Normal of the plain ellipsoid (direction divided by radii), not of the
                    // squared surface.
                    float nx = cl * sa / r.x, ny = sl / r.y, nz = cl * ca / r.z;
                    float m2 = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    if (m2 > 1e-9f) { nx /= m2; ny /= m2; nz /= m2; }
                    N.Add(new Vector3(nx, ny, nz));
                    // Light term 0.5 + 0.55·dot, clamped: facing the light gives 1.05 clamped to
                    // 1, facing away -0.05 clamped to 0.
                    float amb = 0.5f + 0.55f * (nx * Luz.x + ny * Luz.y + nz * Luz.z);
                    L.Add(amb < 0 ? 0 : amb > 1 ? 1 : amb);
                }
            }
            // Each grid cell a,b,e,f becomes two triangles; defaults 12×8 give 117 vertices and
            // 192 triangles.
            int ring = seg + 1;
            for (int i = 0; i < an; i++) for (int k = 0; k < seg; k++)
                {
                    int a = v0 + i * ring + k, b = a + 1, e = a + ring, f = e + 1;
                    T.Add(a); T.Add(b); T.Add(e); T.Add(b); T.Add(f); T.Add(e);
                }
        }

        public Mesh Malha(string nome, bool espelha = false)
        {
            // Copies the data so V and T stay unchanged and one template can yield both hands.
            List<Vector3> v = new List<Vector3>(V.Count);
            List<int> t = new List<int>(T.Count);
            foreach (Vector3 q in V)
            {
                Vector3 p = q;
                if (espelha) p.x = -p.x;
                v.Add(p);
            }
            for (int i = 0; i < T.Count; i += 3)
            {
                // Mirroring X flips handedness, so the last two indices swap to keep faces
                // pointing outward.
                if (espelha) { t.Add(T[i]); t.Add(T[i + 2]); t.Add(T[i + 1]); }
                else { t.Add(T[i]); t.Add(T[i + 1]); t.Add(T[i + 2]); }
            }
            // HideAndDontSave keeps the mesh hidden and out of scene saving and unloading.
            Mesh m = new Mesh { name = nome, hideFlags = HideFlags.HideAndDontSave, vertices = Espaco.Arr(v), triangles = Espaco.Arr(t) };
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Pushes every vertex out along its normal by g and uses the opposite winding from Malha,
        /// so only the inner side of the enlarged shell shows, as a border behind the body.
        /// </summary>
        public Mesh Casca(string nome, bool espelha, float g)
        {
            List<Vector3> v = new List<Vector3>(V.Count);
            List<int> t = new List<int>(T.Count);
            for (int i = 0; i < V.Count; i++)
            {
                Vector3 p = V[i], n = N[i];
                p.x += n.x * g; p.y += n.y * g; p.z += n.z * g;
                if (espelha) p.x = -p.x;
                v.Add(p);
            }
            for (int i = 0; i < T.Count; i += 3)
            {
                if (espelha) { t.Add(T[i]); t.Add(T[i + 1]); t.Add(T[i + 2]); }
                else { t.Add(T[i]); t.Add(T[i + 2]); t.Add(T[i + 1]); }
            }
            Mesh m = new Mesh { name = nome, hideFlags = HideFlags.HideAndDontSave, vertices = Espaco.Arr(v), triangles = Espaco.Arr(t) };
            m.RecalculateBounds();
            return m;
        }
    }

    private static bool Preparar()
    {
        if (_pronto) return true;
        if (_falhou) return false;
        try
        {
            // Without the vertex-color shader the hands are disabled for good.
            Shader sh = Materiais.Achar("ProBuilder/UnlitVertexColor");
            if (sh == null) { _falhou = true; Plugin.Registro.LogWarning("[fp] mãos: sem o shader de cor por vértice"); return false; }
            _mat = new Material(sh) { name = "JalveTro_Maos", hideFlags = HideFlags.HideAndDontSave, renderQueue = 2000 };
            Shader plano = Materiais.Achar("Unlit/Color");
            // The outline material is optional and stays null when Unlit/Color is not found.
            if (plano != null)
            {
                _matContorno = new Material(plano) { name = "JalveTro_MaosContorno", hideFlags = HideFlags.HideAndDontSave };
                _matContorno.color = new Color(0.03f, 0.03f, 0.04f);
            }
            _raiz = new GameObject("JalveTro_Maos") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_raiz);
            _raiz.layer = Espaco.CamadaMaos;
            _cam = _raiz.AddComponent<Camera>();
            _cam.clearFlags = CameraClearFlags.Depth; // por cima da cena
            _cam.nearClipPlane = 0.01f;
            _cam.farClipPlane = 3f;
            // Only the hand layer is drawn by this camera.
            _cam.cullingMask = 1 << Espaco.CamadaMaos;
            _cam.allowHDR = false;
            _cam.useOcclusionCulling = false;
            // Starts off; Quadro turns it on only when the hand layer differs from Espaco.Camada.
            _cam.enabled = false;
            _d = Criar("direita", false);
            _e = Criar("esquerda", true);
            _pronto = true;
            Plugin.Registro.LogInfo("[fp] mãos prontas (camada " + Espaco.CamadaMaos + ")");
            return true;
        }
        catch (Exception e) { _falhou = true; Plugin.Registro.LogWarning("[fp] mãos: " + e); return false; }
    }

    private static void Colorir(Color corpo, Color sombra)
    {
        _d.M.Colorir(corpo, sombra);
        _e.M.Colorir(corpo, sombra);
    }

    /// <summary>
    /// Rotations are Euler angles in degrees; each finger curve must hold at least 5 values, as
    /// Misturar reads five.
    /// </summary>
    private struct Pose
    {
        public Vector3 PosD, RotD;   public float[] CurvaD;
        public Vector3 PosE, RotE;   public float[] CurvaE;
    }

    // descanso: as duas mãos baixas, com o ajuste do apagão
    private static Pose Descanso(float t)
    {
        // The left hand mirrors the right: x position and the y and z angles are negated.
        Pose q = new Pose
        {
            PosD = new Vector3(0.23f, -0.215f, 0.33f), RotD = new Vector3(-73.4f, 19.7f, -20.4f), CurvaD = Relaxada,
            PosE = new Vector3(-0.23f, -0.215f, 0.33f), RotE = new Vector3(-73.4f, -19.7f, 20.4f), CurvaE = Relaxada,
        };
        // Apagao may change any part of the rest pose in place.
        Apagao.Pose(ref q.PosD, ref q.RotD, ref q.CurvaD, ref q.PosE, ref q.RotE, ref q.CurvaE);
        return q;
    }

    // a pose do gesto sobre o descanso; o peso entra e sai nas pontas da duração
    private static Pose DoGesto(Gesto g, float t, out float peso)
    {
        Pose q = Descanso(t);
        float dur = _durGesto;
        // Weight ramps from 0 to 1 over the first 0.18 s and back to 0 over the last 0.25 s.
        // Example: Palmas at t=1.6 gives (1.7-1.6)/0.25 = 0.4.
        peso = Mathf.Clamp01(Mathf.Min(t / 0.18f, (dur - t) / 0.25f));
        switch (g)
        {
            case JalveTro.Gesto.Tchau: // aberta no alto do lado, balança
                q.PosD = new Vector3(0.15f, -0.02f, 0.33f);
                // Rolls back and forth ±24° at 11 rad/s.
                q.RotD = new Vector3(-85f, 0f, Mathf.Sin(t * 11f) * 24f);
                q.CurvaD = Aberta;
                break;
            case JalveTro.Gesto.Joinha:
                // Bobs up by at most 0.012.
                q.PosD = new Vector3(0.10f, -0.07f + Mathf.Abs(Mathf.Sin(t * 7f)) * 0.012f, 0.30f);
                q.RotD = new Vector3(-10f, -20f, -90f);
                q.CurvaD = JoinhaC;
                break;
            case JalveTro.Gesto.Apontar:
                q.PosD = new Vector3(0.15f, -0.09f, 0.30f);
                q.RotD = new Vector3(-8f, -38f, -80f);
                q.CurvaD = ApontarC;
                break;
            case JalveTro.Gesto.Palmas:
                // |sin 9t| repeats every π/9 ≈ 0.35 s, opening the gap between the hands from
                // 0.056 to 0.156.
                float bate = Mathf.Abs(Mathf.Sin(t * 9f));
                q.PosD = new Vector3(0.028f + bate * 0.05f, -0.08f, 0.30f);
                q.PosE = new Vector3(-0.028f - bate * 0.05f, -0.08f, 0.30f);
                q.RotD = new Vector3(-55f, -8f, -90f);
                q.RotE = new Vector3(-55f, 8f, 90f);
                q.CurvaD = Aberta;
                q.CurvaE = Aberta;
                break;
        }
        return q;
    }

    public static void Quadro(Camera olho, PlayerControl eu, bool ui, float fase, float bob, float dt)
    {
        // Hidden with no camera, with UI open, with the setting off or for a dead player; errors
        // reading those leave the choice unchanged.
        bool mostrar = olho != null && !ui;
        try { mostrar &= Ajustes.MostrarMaos.Value; } catch { }
        try { if (eu != null && eu.Data != null && eu.Data.IsDead) mostrar = false; } catch { }
        if (!mostrar) { Esconder(); return; }
        if (!Preparar()) return;
        if (!_raiz.activeSelf) _raiz.SetActive(true);
        // Copies pose, field of view, target texture and MSAA so the hands line up with the
        // player's view.
        _raiz.transform.SetPositionAndRotation(olho.transform.position, olho.transform.rotation);
        _cam.fieldOfView = olho.fieldOfView;
        // Slightly higher depth makes this camera draw after the player's.
        _cam.depth = olho.depth + 0.1f;
        if (_cam.targetTexture != olho.targetTexture) _cam.targetTexture = olho.targetTexture;
        _cam.allowMSAA = olho.allowMSAA;
        _cam.cullingMask = 1 << Espaco.CamadaMaos;
        bool ativa = Espaco.CamadaMaos != Espaco.Camada;
        if (_cam.enabled != ativa) _cam.enabled = ativa;

        // cor sempre viva; repinta só quando difere
        try
        {
            // Any failure, such as a missing player, is swallowed and the last colors stay.
            if (Tripulante3D.LerCores(eu.cosmetics.currentBodySprite.BodySprite, out Color c, out Color s, out _, out _, out _))
            {
                float lz = Apagao.LuzDaMao;
                // Body and shade are darkened together by Apagao.LuzDaMao when it is below 1.
                if (lz < 1f) { c.r *= lz; c.g *= lz; c.b *= lz; s.r *= lz; s.g *= lz; s.b *= lz; }
                if (c != _cor || s != _sombra)
                {
                    _cor = c; _sombra = s;
                    Colorir(c, s);
                }
            }
        }
        catch { }

        float pesoGesto = 0f;
        // With no gesture pesoGesto stays 0, so both blends below resolve to the rest pose.
        Pose a = _gesto != JalveTro.Gesto.Nenhum ? DoGesto(_gesto, _tGesto, out pesoGesto) : Descanso(0f);
        // b is always the rest pose; each hand blends from b toward a by the gesture weight.
        Pose b = Descanso(0f);

        float aAltura = Acoes.Altura;

        // pouso da queda: as mãos na frente descem junto com a cabeça
        if (_pousou > 0f) _pousou -= dt;
        // sin(π·_pousou/0.18) rises and falls as the countdown runs, so the dip peaks at 0.025
        // halfway, at _pousou 0.09.
        float desce = _pousou > 0f ? Mathf.Sin(_pousou / 0.18f * Mathf.PI) * 0.025f : 0f;

        // Drops from 1 to 0.3 at full weight, damping both the spring offset and the spring
        // rotation.
        float esca = 1f - pesoGesto * 0.7f; // em gesto a mola pesa menos
        // Acoes.Altura also lowers both hands by 0.08 per unit.
        Aplicar(_d, Vector3.Lerp(b.PosD, a.PosD, pesoGesto), Compat12.Slerp(Quaternion.Euler(b.RotD), Quaternion.Euler(a.RotD), pesoGesto),
                Misturar(b.CurvaD, a.CurvaD, pesoGesto), MolaDasMaos.Pos(false) * esca + new Vector3(0f, -aAltura * 0.08f - desce, 0f), dt,
                Compat12.Slerp(Quaternion.identity, MolaDasMaos.Rot(false), esca), false);
        Aplicar(_e, Vector3.Lerp(b.PosE, a.PosE, pesoGesto), Compat12.Slerp(Quaternion.Euler(b.RotE), Quaternion.Euler(a.RotE), pesoGesto),
                Misturar(b.CurvaE, a.CurvaE, pesoGesto), MolaDasMaos.Pos(true) * esca + new Vector3(0f, -aAltura * 0.08f - desce, 0f), dt,
                Compat12.Slerp(Quaternion.identity, MolaDasMaos.Rot(true), esca), true);
    }

    private static float[] _tmp = new float[5];
    private static float[] Misturar(float[] a, float[] b, float p)
    {
        // Allocates a new array each call and never writes into a or b.
        float[] r = new float[5];
        for (int i = 0; i < 5; i++)
            r[i] = Mathf.Lerp(a[i], b[i], p);
        return r;
    }

    private static void Aplicar(Mao m, Vector3 pos, Quaternion rot, float[] curva, Vector3 extra, float dt, Quaternion giro, bool esquerda)
    {
        // Eases toward the target by dt·14 of the remaining gap per frame, about 0.23 at 60 fps;
        // frames longer than 1/14 s snap.
        float t = Mathf.Clamp01(dt * 14f);
        m.Pos = Vector3.Lerp(m.Pos == Vector3.zero ? pos : m.Pos, pos, t);
        m.Rot = Compat12.Slerp(m.Rot, rot, t);
        m.Raiz.localPosition = m.Pos + extra;
        m.Raiz.localScale = Vector3.one * Escala;
        // The spring rotation is applied on top of the smoothed hand rotation.
        m.Raiz.localRotation = giro * m.Rot;
        // Fingers always get the blended curve at full weight.
        m.M.Posar(curva, 1f, dt);
    }

    /// <summary>
    /// Diagnostic text: root active state, camera state and depth, and both layer numbers.
    /// </summary>
    public static string Estado => "raiz=" + (_raiz != null ? _raiz.activeSelf.ToString() : "-")
        + " cam=" + (_cam != null ? _cam.enabled + " prof=" + _cam.depth.ToString("0.0") : "-")
        + " camadas=" + Espaco.CamadaMaos + "/" + Espaco.Camada;

    /// <summary>
    /// Only deactivates the root and camera; the built rig is kept and reused by the next Quadro.
    /// </summary>
    public static void Esconder()
    {
        if (_raiz != null && _raiz.activeSelf) _raiz.SetActive(false);
        if (_cam != null && _cam.enabled) _cam.enabled = false;
    }
}
