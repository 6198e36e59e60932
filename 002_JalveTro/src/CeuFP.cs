using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalveTro;

/// <summary>
/// O céu 3D em volta do olho da câmera.
///
///  - A CÚPULA é uma esfera "do lado de dentro" (winding invertido), pintada por vértice:
///    topo → horizonte → escurecendo até o nadir. As cores vêm da altura do sol (CoresDoCeu).
///
///  - O SOL e A LUA são um disco com halo: o corpo de cor constante e anéis descendo ao
///    transparente. De dia o sol; de noite a lua, com altura aproximada (AlturaDaLua).
///
///  - As ESTRELAS aparecem conforme a noite avança.
///
///  - O TOM DO MUNDO é uma camada uniforme cuja cor e alpha dependem do sol e da noite.
///
/// A pintura da cúpula, das estrelas e do tom é feita a cada ~100 ms; o astro só é repintado
/// quando a cor dele muda.
/// </summary>
internal static class CeuFP
{
    public const string Chave = "belreren.ceu";
    private const float RaioCupula = 70f;
    private const float DistAstro = 62f;         // sol/lua à frente da casca das estrelas (66.5)
    private const int OrdemCupula = -29900;

    private static GameObject _raiz;
    private static Transform _cupula, _astro, _estrelas, _tom;
    private static Mesh _mCupula, _mAstro;
    private static Material _matCupula, _matAstro, _matEstrelas, _matTom;
    private static Vector3[] _dirCupula;          // direção unitária de cada vértice (para a pintura)
    /// <summary>
    /// Red is set to -1, which no real colour has, so the first comparison always differs and the
    /// first frame paints the dome.
    /// </summary>
    private static Color _topoFeito = new Color(-1, 0, 0), _horFeito;
    /// <summary>
    /// Starts at -1 so the first visible frame rebuilds the disc in its real colour, replacing the
    /// white placeholder from Criar.
    /// </summary>
    private static Color _astroFeito = new Color(-1, 0, 0);
    private static float _proxCor;
    public static string Diag = "sem céu";

    // ---------------------------------------------------------------------- //

    /// <summary>Lê os dados do céu; null se não houver.</summary>
    public static float[] Ler()
    {
        try { return AppDomain.CurrentDomain.GetData(Chave) as float[]; }
        catch { return null; }
    }

    /// <summary>Altura aproximada da Lua (graus): nasce às 18h, culmina à meia-noite e se põe às 6h.</summary>
    public static float AlturaDaLua(float hora)
        => 50f * Mathf.Sin(Mathf.PI * Mathf.Repeat(hora - 18f, 24f) / 12f);

    /// <summary>
    /// Atualiza o céu para o quadro: sem câmera ou sem dados válidos, esconde tudo; senão cria (uma
    /// vez), centra no olho, repinta a ~10 Hz e posiciona o sol ou a lua.
    /// </summary>
    public static void Quadro(Camera cam, Vector3 olho)
    {
        float[] ceu = Ler();
        // Only indices 1 to 5 are read, but at least 8 floats are required. ceu[0] above 0.5 acts
        // as an on flag.
        if (!(cam != null && ceu is not null && ceu.Length >= 8 && ceu[0] > 0.5f))
        {
            // Hides and blackens the background only on the switch from shown to hidden, not every
            // frame.
            if (_raiz != null && _raiz.activeSelf)
            {
                _raiz.SetActive(false);
                if (cam != null) cam.backgroundColor = Color.black;
            }
            Diag = "sem céu";
            return;
        }
        Criar();
        if (!_raiz.activeSelf) _raiz.SetActive(true);
        float hora = ceu[1], sol = ceu[2], noite = Mathf.Clamp01(ceu[3]);
        Vector2 azi = new Vector2(ceu[4], ceu[5]);
        // A near-zero azimuth would normalize to zero. It falls back to (0,-1), which puts the
        // body toward +z.
        if (azi.sqrMagnitude < 1e-4f) azi = new Vector2(0f, -1f);
        azi.Normalize();
        _cupula.position = olho;
        _estrelas.position = olho;
        _tom.position = olho;

        // -------- Pintura da cúpula, do "tom" e das estrelas: a ~10 Hz --------
        if (Time.unscaledTime >= _proxCor)
        {
            // Unscaled time keeps the repaint running when the time scale is 0.
            _proxCor = Time.unscaledTime + 0.1f;
            CoresDoCeu(sol, out Color topo, out Color hor);
            if (topo != _topoFeito || hor != _horFeito) { _topoFeito = topo; _horFeito = hor; PintarCupula(topo, hor); }
            cam.backgroundColor = hor * 0.5f;   // fundo da câmera: metade do horizonte
            _matEstrelas.color = new Color(1, 1, 1,
                Mathf.Clamp01((noite - 0.55f) / 0.4f) * 0.9f);     // estrelas só com a noite avançada
            _matTom.color = TomDoMundo(sol, noite);
        }

        // -------- Sol ou lua (o corpo que estiver acima de -2°) --------
        bool dia = sol > -3f;
        // Worked values: hora 0 gives Repeat 6, so 50°. Hora 18 gives 0°. Hora 12 gives -50°.
        float alt = dia ? sol : AlturaDaLua(hora);
        bool mostrar = alt > -2f;
        if (_astro.gameObject.activeSelf != mostrar) _astro.gameObject.SetActive(mostrar);
        if (mostrar)
        {
            float r = alt * Mathf.Deg2Rad;
            // The horizontal part is the negated azimuth, so the body sits opposite (x,y) read as
            // (x,z). Cos(r) scales it down as the body rises.
            Vector3 dir = new Vector3(-azi.x * Mathf.Cos(r), Mathf.Sin(r), -azi.y * Mathf.Cos(r)).normalized;
            _astro.position = olho + dir * DistAstro;
            _astro.rotation = Quaternion.LookRotation(-dir, Vector3.up);
            // Worked value: alt 10 gives baixo 0.5 and a day scale of 1.75 * 1.225 ≈ 2.14. Any alt
            // at or below 0 gives baixo 1.
            float baixo = 1f - Mathf.Clamp01(alt / 20f);            // perto do horizonte o sol incha e avermelha
            float escala = dia ? 1.75f * (1f + 0.45f * baixo) : 1.25f;   // a lua é menor que o sol
            _astro.localScale = new Vector3(escala, escala, escala);
            Color bola = dia ? Color.Lerp(new Color(1f, 0.97f, 0.86f), new Color(1f, 0.52f, 0.22f), baixo)
                             : new Color(0.84f, 0.9f, 1f);           // lua fria, quase branca
            // The colour is compared exactly. Below 20° it changes as the sun moves and the mesh
            // is rebuilt; above 20° it stays constant.
            if (bola != _astroFeito) { _astroFeito = bola; PintarAstro(bola, dia ? 0.38f : 0.22f); }
        }
        Diag = "céu: hora=" + hora.ToString("0.0") + " sol=" + sol.ToString("0") + "° noite=" + noite.ToString("0.00")
             + (mostrar ? (dia ? " sol" : " lua") + " a " + alt.ToString("0") + "°" : " sem astro");
    }

    // ---------------------------------------------------------------------- //

    /// <summary>Tom uniforme do mundo: alaranjado com o sol baixo, escurecendo com a noite.
    /// alpha = o maior entre o efeito de fim de tarde e o da noite.</summary>
    public static Color TomDoMundo(float sol, float noite)
    {
        // Peaks at 0.22 when sol is 3° and is zero outside -7° to 13°. Sol 8 gives 0.11.
        float tarde = Mathf.Clamp01(1f - Mathf.Abs(sol - 3f) / 10f) * 0.22f;
        float night = 0.58f * noite;
        Color tom = Color.Lerp(new Color(0.62f, 0.30f, 0.10f), new Color(0.02f, 0.03f, 0.13f),
                               Mathf.Clamp01(noite * 1.4f));      // fim da tarde alaranjado, anoitecendo escurece
        tom.a = Mathf.Max(tarde, night);
        return tom;
    }

    /// <summary>Cores do céu (topo e horizonte) pela altura do sol: dia claro, entardecer,
    /// crepúsculo, noite e noite alta.</summary>
    public static void CoresDoCeu(float sol, out Color topo, out Color hor)
    {
        Color cDayT = new Color(0.30f, 0.52f, 0.88f);    // topo, dia claro
        Color cDayH = new Color(0.66f, 0.80f, 0.95f);    // horizonte, dia claro
        Color cDuskT = new Color(0.42f, 0.42f, 0.66f);   // topo, entardecer
        Color cDuskH = new Color(0.98f, 0.60f, 0.34f);   // horizonte, entardecer
        Color cTwilT = new Color(0.10f, 0.08f, 0.22f);   // topo, crepúsculo
        Color cTwilH = new Color(0.40f, 0.22f, 0.42f);   // horizonte, crepúsculo
        Color cNightT = new Color(0.01f, 0.015f, 0.05f); // topo, noite (preto-azulado)
        Color cNightH = new Color(0.03f, 0.05f, 0.12f);  // horizonte, noite

        // bandas: sol >= +20 dia claro; +5 entardecer; -4 crepúsculo; -12 noite; < -12 noite alta
        if (sol >= 20f) { topo = cDayT; hor = cDayH; return; }
        // Each band's t runs from 0 at its lower bound to 1 at its upper one, so the colours are
        // continuous across bands. For example, sol 0 in the next band gives t = 4/9.
        if (sol >= 5f) { float t = (sol - 5f) / 15f; topo = Color.Lerp(cDuskT, cDayT, t); hor = Color.Lerp(cDuskH, cDayH, t); return; }
        if (sol >= -4f) { float t = (sol + 4f) / 9f; topo = Color.Lerp(cTwilT, cDuskT, t); hor = Color.Lerp(cTwilH, cDuskH, t); return; }
        if (sol >= -12f) { float t = (sol + 12f) / 8f; topo = Color.Lerp(cNightT, cTwilT, t); hor = Color.Lerp(cNightH, cTwilH, t); return; }
        topo = cNightT; hor = cNightH;
    }

    // ---------------------------------------------------------------------- //

    private static void Criar()
    {
        // Runs once. It runs again only if Unity destroyed the root, which then rebuilds
        // everything.
        if (_raiz != null) return;
        _raiz = Espaco.Objeto("JalveTro_Ceu", null);
        UnityEngine.Object.DontDestroyOnLoad(_raiz);
        _matCupula = Materiais.Sprite(Color.white, "JalveTro_Ceu");

        // Cúpula: esfera do lado de dentro, pintada por vértice.
        GameObject oCupula = Espaco.Objeto("cupula", _raiz.transform);
        _cupula = oCupula.transform;
        _mCupula = Esfera(32, 20, out _dirCupula);
        oCupula.AddComponent<MeshFilter>().sharedMesh = _mCupula;
        MeshRenderer rC = oCupula.AddComponent<MeshRenderer>();
        rC.sharedMaterial = _matCupula;
        // Relative draw order is tint (-1), dome, stars (+1), body (+2).
        rC.sortingOrder = OrdemCupula;
        rC.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rC.receiveShadows = false;
        _cupula.localScale = Vector3.one * RaioCupula;

        // "Tom do mundo": esfera de cor uniforme; a cor e o alpha vêm de TomDoMundo.
        _matTom = Materiais.Sprite(new Color(0, 0, 0, 0), "JalveTro_TomDaHora");
        GameObject oTom = Espaco.Objeto("tom", _raiz.transform);
        _tom = oTom.transform;
        // Only the dome needs the directions, so this sphere's are discarded.
        oTom.AddComponent<MeshFilter>().sharedMesh = Esfera(24, 16, out _);
        MeshRenderer rT = oTom.AddComponent<MeshRenderer>();
        rT.sharedMaterial = _matTom;
        rT.sortingOrder = OrdemCupula - 1;
        rT.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rT.receiveShadows = false;
        // Radius 0.6 around the eye tints everything beyond it. It shows only if the camera near
        // clip plane is under 0.6.
        _tom.localScale = Vector3.one * 0.6f;

        // Estrelas: pontos brancos numa casca logo atrás do sol/lua.
        _matEstrelas = Materiais.Sprite(new Color(1, 1, 1, 0), "JalveTro_Estrelas");
        GameObject oEstrelas = Espaco.Objeto("estrelas", _raiz.transform);
        _estrelas = oEstrelas.transform;
        oEstrelas.AddComponent<MeshFilter>().sharedMesh = Estrelas(260);
        MeshRenderer rE = oEstrelas.AddComponent<MeshRenderer>();
        rE.sharedMaterial = _matEstrelas;
        rE.sortingOrder = OrdemCupula + 1;
        rE.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rE.receiveShadows = false;
        // 66.5 lies between the body (62) and the dome (70), so stars are in front of the dome and
        // behind the sun or moon.
        _estrelas.localScale = Vector3.one * 66.5f;

        // Sol e lua: disco com halo, repintado quando a cor muda.
        _matAstro = Materiais.Sprite(Color.white, "JalveTro_Astro");
        GameObject oAstro = Espaco.Objeto("astro", _raiz.transform);
        _astro = oAstro.transform;
        _mAstro = new Mesh { name = "JalveTro_Astro", hideFlags = HideFlags.HideAndDontSave };
        _mAstro.MarkDynamic();
        oAstro.AddComponent<MeshFilter>().sharedMesh = _mAstro;
        MeshRenderer rA = oAstro.AddComponent<MeshRenderer>();
        rA.sharedMaterial = _matAstro;
        rA.sortingOrder = OrdemCupula + 2;                  // por cima das estrelas
        rA.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rA.receiveShadows = false;
        // Gives the mesh geometry before the first frame.
        PintarAstro(Color.white, 0.35f);
    }

    /// <summary>Repinta a cúpula: do horizonte ao topo acima da linha, e escurecendo até o nadir
    /// abaixo dela.</summary>
    private static void PintarCupula(Color topo, Color hor)
    {
        List<Color32> cores = new(_dirCupula.Length);
        foreach (Vector3 d in _dirCupula)
        {
            Color c;
            if (d.y >= 0f)
                c = Color.Lerp(hor, topo, Mathf.Pow(d.y, 0.6f));     // logo acima da linha: horizonte; subindo: topo
            else
                c = Color.Lerp(hor, hor * 0.35f, Mathf.Clamp01(-d.y * 3f));   // abaixo do horizonte: escurece até o nadir
            // hor * 0.35 also scales alpha, so every vertex is forced back to opaque.
            c.a = 1f;
            cores.Add(c);
        }
        _mCupula.colors32 = Espaco.Arr(cores);
    }

    /// <summary>Repinta o astro: disco central + anéis de halo desvanecendo (tudo o mesmo rgb).</summary>
    private static void PintarAstro(Color c, float halo)
    {
        List<Vector3> v = new() { Vector3.zero };
        List<Color32> cv = new() { (Color32)new Color(c.r, c.g, c.b, 1f) };
        List<int> ti = new();
        // Ring 0 is the disc edge at full alpha. The jump to 1.05 at alpha halo makes a sharp rim,
        // fading to 0 at radius 3.2.
        float[] anel = { 1.0f, 1.05f, 1.6f, 3.2f };           // raio e alpha do halo, em degraus
        float[] alpha = { 1.0f, halo, halo * 0.45f, 0f };
        for (int k = 0; k < anel.Length; k++)
            for (int j = 0; j < 40; j++)
            {
                float a = 2f * Mathf.PI * j / 40f;
                v.Add(new Vector3(Mathf.Cos(a) * anel[k], Mathf.Sin(a) * anel[k], 0f));
                cv.Add((Color32)new Color(c.r, c.g, c.b, alpha[k]));
            }
        // Vertex 0 is the centre. Ring k occupies indices 1+k*40 to 40+k*40, and % 40 closes each
        // ring.
        for (int j = 0; j < 40; j++) { ti.Add(0); ti.Add(1 + j); ti.Add(1 + (j + 1) % 40); }   // disco
        for (int k = 0; k < anel.Length - 1; k++)
            for (int j = 0; j < 40; j++)
            {
                // Joins ring k to ring k+1 with two triangles per segment, giving three strips.
                int a0 = 1 + k * 40 + j, a1 = 1 + k * 40 + (j + 1) % 40;
                int b0 = a0 + 40, b1 = a1 + 40;
                ti.Add(a0); ti.Add(b0); ti.Add(a1);
                ti.Add(a1); ti.Add(b0); ti.Add(b1);
            }
        _mAstro.Clear();
        _mAstro.vertices = Espaco.Arr(v);
        _mAstro.colors32 = Espaco.Arr(cv);
        _mAstro.triangles = Espaco.Arr(ti);
        // The outer ring's diameter of 6.4 fits in 7. Scale comes from the transform.
        _mAstro.bounds = new Bounds(Vector3.zero, Vector3.one * 7f);
    }

    /// <summary>Esfera unitária (posição = direção), do lado de dentro (triângulos invertidos). As
    /// direções saem via out para a pintura por vértice.</summary>
    private static Mesh Esfera(int la, int lo, out Vector3[] dirs)
    {
        List<Vector3> v = new();
        List<int> ti = new();
        for (int lc = 0; lc <= lo; lc++)
        {
            float ph = Mathf.PI * lc / lo;                   // 0 topo → PI base
            for (int lr = 0; lr <= la; lr++)
            {
                float th = 2f * Mathf.PI * lr / la;
                v.Add(new Vector3(Mathf.Sin(ph) * Mathf.Cos(th), Mathf.Cos(ph), Mathf.Sin(ph) * Mathf.Sin(th)));
            }
        }
        for (int lc = 0; lc < lo; lc++)
            for (int lr = 0; lr < la; lr++)
            {
                // The rows have la+1 vertices because the seam column is duplicated. For 32x20
                // that is 33*21 = 693 vertices.
                int p = lc * (la + 1) + lr, q = p + la + 1;
                ti.Add(p); ti.Add(q); ti.Add(p + 1);         // winding invertido: visível do lado de dentro
                ti.Add(p + 1); ti.Add(q); ti.Add(q + 1);
            }
        dirs = v.ToArray();
        // Unit-sphere bounds. The size comes from the transform scale.
        return new Mesh { name = "JalveTro_Cupula", hideFlags = HideFlags.HideAndDontSave, vertices = Espaco.Arr(v), triangles = Espaco.Arr(ti), bounds = new Bounds(Vector3.zero, Vector3.one * 2f) };
    }

    /// <summary>Quads pequenos em direções pseudoaleatórias (seed fixa) acima do horizonte, mais
    /// densos no alto.</summary>
    private static Mesh Estrelas(int quantas)
    {
        // A fixed seed gives the same star field every time it is built.
        System.Random rnd = new(2211);
        List<Vector3> v = new();
        List<Color32> cv = new();
        List<int> ti = new();
        for (int s = 0; s < quantas; s++)
        {
            // altura: raiz da uniforme favorece o topo do céu
            float y = 0.08f + 0.92f * (float)Math.Sqrt(rnd.NextDouble());
            float azi = (float)(rnd.NextDouble() * Math.PI * 2);
            // Keeps n unit length.
            float raio = Mathf.Sqrt(1f - y * y);
            Vector3 n = new(Mathf.Cos(azi) * raio, y, Mathf.Sin(azi) * raio);
            Vector3 t = Vector3.Cross(n, Vector3.up);
            // Near the zenith n is parallel to up and the cross product vanishes.
            if (t.sqrMagnitude < 1e-4f) t = Vector3.right;
            t.Normalize();
            Vector3 b = Vector3.Cross(n, t).normalized;
            // Half side 0.0016 to 0.0042 on the unit sphere, which is about 0.11 to 0.28 units at
            // scale 66.5.
            float meia = 0.0016f + 0.0026f * (float)rnd.NextDouble();          // metade do lado do quad
            float brilho = 0.55f + 0.45f * (float)rnd.NextDouble();
            int i0 = v.Count;
            v.Add(n - t * meia - b * meia);
            v.Add(n + t * meia - b * meia);
            v.Add(n + t * meia + b * meia);
            v.Add(n - t * meia + b * meia);
            Color cr = new(brilho, brilho, Mathf.Min(1f, brilho + 0.08f), 1f);   // branco com levíssimo frio
            for (int k = 0; k < 4; k++) cv.Add(cr);
            ti.Add(i0); ti.Add(i0 + 1); ti.Add(i0 + 2);
            ti.Add(i0); ti.Add(i0 + 2); ti.Add(i0 + 3);
        }
        return new Mesh { name = "JalveTro_Estrelas", hideFlags = HideFlags.HideAndDontSave, vertices = Espaco.Arr(v), colors32 = Espaco.Arr(cv), triangles = Espaco.Arr(ti), bounds = new Bounds(Vector3.zero, Vector3.one * 2f) };
    }
}
