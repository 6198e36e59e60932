using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace JalveTro;

/// <summary>
/// Efeitos extras dos personagens, em volume:
///  • RASTRO DO MORTO: uma poça de gosma de vários lóbulos no chão, com a cor do morto e luz rasa;
///  • ESCUDO: uma bolha de vidro translúcido em torno de quem está sob o escudo, com um anel
///    de energia que sobe do chão;
///  • ESCANEAR: disco no chão, coluna de luz vazada e dois anéis que sobem e descem pelo corpo.
/// Cada efeito é identificado pelo ponteiro do objeto do jogo; o que não foi visto no quadro some.
/// </summary>
internal static class EfeitosExtras3D
{
    private static GameObject _raiz;
    private static Material _vert;     // gosma: cor de vértice
    private static Material _vidro;    // escudo: corpo de vidro semitransparente
    private static Material _brilho;   // escudo: anel de energia
    private static Mesh _anel;         // anel unitário, compartilhado
    private static readonly Dictionary<IntPtr, Poca> _pocas = new();
    private static readonly Dictionary<IntPtr, Bolha> _bolhas = new();
    /// <summary>
    /// Comecar and ComecarScan set the counters back to zero every frame.
    /// </summary>
    public static int Pocas, Bolhas;     // contadores para o relatório
    private static readonly Vector3 Luz = new Vector3(-0.45f, 0.8f, 0.55f).normalized;

    private sealed class Poca { public GameObject Go; public Mesh M; public bool Visto; public Color Cor; }
    private sealed class Bolha { public GameObject Go; public Transform Anel; public bool Visto; public float T; }

    private static void Raiz()
    {
        // Every entry point calls Raiz, so this has to be cheap after the first call.
        if (_raiz != null) return;
        _raiz = Espaco.Objeto("JalveTro_EfeitosExtras");
        // Keeps the effects alive across scene loads. They are hidden by Terminar instead of being
        // destroyed.
        UnityEngine.Object.DontDestroyOnLoad(_raiz);
        // Material da gosma: cor de vértice sem luz. Se o shader não existir, uso o material de sprite.
        Shader especial = Materiais.Achar("ProBuilder/UnlitVertexColor");
        _vert = especial != null ? new Material(especial) { name = "JalveTro_Gosma" } : Materiais.Sprite(Color.white, "JalveTro_Gosma");
        // 2000 is Unity's opaque Geometry queue. Flags and queue are set only on the material
        // created here, not on the sprite fallback.
        if (especial != null) { _vert.hideFlags = UnityEngine.HideFlags.HideAndDontSave; _vert.renderQueue = 2000; }
        // Escudo: corpo de vidro bem translúcido + anel de energia que sobe.
        _vidro = Materiais.Sprite(new Color(0.62f, 0.9f, 1f, 0.20f), "JalveTro_EscudoVidro");
        _brilho = Materiais.Sprite(new Color(0.85f, 0.97f, 1f, 0.75f), "JalveTro_EscudoAnel");
        _anel = Anel();
    }

    /// <summary>Início do quadro.</summary>
    public static void Comecar() { foreach (Poca p in _pocas.Values) p.Visto = false; foreach (Bolha b in _bolhas.Values) b.Visto = false; Pocas = Bolhas = 0; }

    /// <summary>Fim do quadro: esconde o que não foi visto.</summary>
    public static void Terminar()
    {
        // Unseen effects are deactivated but stay in the dictionary, so a body that shows up again
        // reuses its object and mesh.
        foreach (var p in _pocas.Values) if (!p.Visto && p.Go != null && p.Go.activeSelf) p.Go.SetActive(false);
        foreach (var b in _bolhas.Values) if (!b.Visto && b.Go != null && b.Go.activeSelf) b.Go.SetActive(false);
    }

    // ===================== RASTRO DO MORTO (gosma) =====================

    /// <summary>Chamado por cada SpriteRenderer visível do morto: poça logo abaixo dele.</summary>
    public static void Rastro(SpriteRenderer r)
    {
        if (r == null) return;
        IntPtr id;
        // Any failure reading the pointer skips this renderer for the frame.
        try { id = r.Pointer; } catch { return; }
        bool visivel; float alfa = 1f;
        try { visivel = r.enabled && r.sprite != null && r.gameObject.activeInHierarchy; alfa = r.color.a; } catch { visivel = false; }
        // A skipped renderer keeps Visto false, so Terminar hides its puddle at the end of the
        // frame.
        if (!visivel || alfa < 0.03f) return;
        Raiz();
        if (!_pocas.TryGetValue(id, out Poca p))
        {
            Color cor = new Color(0.30f, 0.32f, 0.42f), tras = new Color(0.18f, 0.19f, 0.27f);
            // When LerCores returns false, its out values are not used and the default grey tones
            // are put back.
            try { if (!Tripulante3D.LerCores(r, out cor, out tras, out _, out _, out _)) { cor = new Color(0.30f, 0.32f, 0.42f); tras = new Color(0.18f, 0.19f, 0.27f); } } catch { }
            p = new Poca { Go = Espaco.Objeto("rastro3d", _raiz.transform), Cor = cor };
            // The seed comes from the low 15 bits of the native pointer, so a given renderer
            // always gets the same puddle shape. For example, 0x18234 & 0x7fff gives 0x0234, which
            // is 564. The mask also keeps the seed non-negative.
            p.M = Gosma(cor, tras, (int)(id.ToInt64() & 0x7fff));
            p.Go.AddComponent<MeshFilter>().sharedMesh = p.M;
            MeshRenderer mr = p.Go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _vert;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _pocas[id] = p;
        }
        p.Visto = true;
        Bounds b = r.bounds;
        // The width is clamped so that tiny or huge sprite bounds still give a puddle between 0.25
        // and 1.2 wide.
        float largura = Mathf.Clamp(b.size.x * 1.05f, 0.25f, 1.2f);
        p.Go.transform.position = Espaco.P(b.center.x, b.center.y, 0.005f);
        // Size follows the sprite alpha: 1.0 keeps the full width and 0.5 gives 0.675 of it. A
        // sprite 0.8 wide gives 0.84 at alpha 1 and about 0.57 at alpha 0.5.
        p.Go.transform.localScale = Vector3.one * largura * (0.35f + 0.65f * Mathf.Clamp01(alfa));
        if (!p.Go.activeSelf) p.Go.SetActive(true);
        Pocas++;
    }

    /// <summary>Mancha de gosma: corpo central + 6 lóbulos irregulares de borda + 5 respingos, com
    /// luz e sombra rasas e um ponto de brilho contido.</summary>
    private static Mesh Gosma(Color corpo, Color tras, int semente)
    {
        System.Random rnd = new System.Random(semente);
        float Aleat(float a, float b) => a + (float)rnd.NextDouble() * (b - a);
        List<Vector3> v = new(); List<Color32> c = new(); List<int> t = new();
        void Elipse(Vector3 centro, Vector3 raio)
        {
            int baseV = v.Count;
            const int segs = 12;  // semiesfera fina — lê de cima como gosma, não como globo
            // There are 7 latitude rows of 13 columns, so 91 vertices per ellipsoid. Column 12
            // repeats column 0, so k + 1 never has to wrap. With 12 ellipsoids the mesh has 1092
            // vertices.
            for (int i = 0; i <= 6; i++)
            {
                float u = Mathf.PI * 0.5f * i / 6;          // só a semiesfera de cima
                for (int j = 0; j <= segs; j++)
                {
                    float a = 2 * Mathf.PI * j / segs;
                    Vector3 dir = new Vector3(Mathf.Cos(u) * Mathf.Cos(a), Mathf.Sin(u), Mathf.Cos(u) * Mathf.Sin(a));
                    v.Add(centro + Vector3.Scale(dir, raio));
                    // This is the ellipsoid normal, the direction divided per axis by the radius.
                    // Using dir alone would light flattened lobes as if they were spheres.
                    Vector3 n = new Vector3(dir.x / raio.x, dir.y / raio.y, dir.z / raio.z).normalized;
                    // Wrapped lighting: a dot of 0 gives 0.55, a dot of 1 gives 1.1 clamped to 1,
                    // and only dots below -1 reach 0.
                    float dif = Mathf.Clamp01(0.55f + 0.55f * Vector3.Dot(n, Luz));
                    // The rim, where n.y is 0, takes the back color. From n.y of about 0.83 upward
                    // the surface is fully the body color.
                    Color cor = Color.Lerp(tras, corpo, Mathf.Clamp01(n.y * 1.2f)) * dif;  // sombra na base
                    // The highlight appears only where the normal is within about 22 degrees of
                    // the light.
                    if (Vector3.Dot(n, Luz) > 0.93f) cor = Color.Lerp(cor, Color.white, 0.55f);  // ponto de luz contido
                    // Color multiplied by a float scales alpha too, so alpha is forced back to 1
                    // here; otherwise the shading factor would also fade the goo.
                    c.Add(new Color(cor.r, cor.g, cor.b, 1f));
                }
            }
            for (int i = 0; i < 6; i++)
                for (int j = 0; j < segs; j++)
                {
                    // The row stride is segs + 1 because of the repeated seam column.
                    int k = baseV + i * (segs + 1) + j;
                    int n = k + segs + 1;
                    t.Add(k); t.Add(n); t.Add(k + 1);
                    t.Add(k + 1); t.Add(n); t.Add(n + 1);
                }
        }
        Elipse(Vector3.zero, new Vector3(0.34f, 0.07f, 0.28f));  // corpo central
        const int lobos = 6;
        for (int i = 0; i < lobos; i++)
        {
            // Lobes sit in six even slots, each jittered by up to ±0.3 of a slot, about ±18
            // degrees.
            float a = (i + Aleat(-0.3f, 0.3f)) * 2 * Mathf.PI / lobos;
            float d = Aleat(0.28f, 0.42f), r = Aleat(0.10f, 0.17f);
            // Depth is scaled by 0.8 so the lobes follow the oval of the central body.
            Elipse(new Vector3(Mathf.Cos(a) * d, 0, Mathf.Sin(a) * d * 0.8f), new Vector3(r, r * 0.45f, r * 0.9f));
        }
        for (int i = 0; i < 5; i++)  // respingos na borda
        {
            float a = Aleat(0, 2 * Mathf.PI), d = Aleat(0.5f, 0.62f), r = Aleat(0.03f, 0.06f);
            Elipse(new Vector3(Mathf.Cos(a) * d, 0, Mathf.Sin(a) * d * 0.8f), new Vector3(r, r * 0.7f, r));
        }
        // HideAndDontSave meshes are not unloaded with the scene, which is why Destruir destroys
        // each puddle's mesh itself.
        Mesh m = new Mesh { name = "JalveTro_Gosma", hideFlags = UnityEngine.HideFlags.HideAndDontSave, vertices = Espaco.Arr(v), colors32 = Espaco.Arr(ParaC32(c)), triangles = Espaco.Arr(t) };
        m.RecalculateBounds();
        return m;
    }
    private static List<Color32> ParaC32(List<Color32> c) => c;

    // ===================== ESCUDO (bolha) =====================

    /// <summary>O efeito é o de escudo? (animação de efeito do tipo que contém "Protect").</summary>
    public static bool EhEscudo(RoleEffectAnimation ra)
    {
        // The effect type is matched by enum name, case-insensitively.
        try { return ra != null && ra.effectType.ToString().IndexOf("Protect", StringComparison.OrdinalIgnoreCase) >= 0; }
        catch { return false; }
    }

    public static void Escudo(PlayerControl pc, float pe, float dt)
    {
        if (pc == null) return;
        Raiz();
        IntPtr id = pc.Pointer;
        if (!_bolhas.TryGetValue(id, out Bolha b))
        {
            b = new Bolha { Go = Espaco.Objeto("escudo3d", _raiz.transform) };
            b.Go.AddComponent<MeshFilter>().sharedMesh = Fumaca3D.EsferaSombreada();
            MeshRenderer mr = b.Go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _vidro;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // The ring draws at 20013, just after the glass at 20012.
            mr.sortingOrder = 20012;
            // Anel de energia: faixa vertical que dá a volta no tripulante.
            GameObject an = Espaco.Objeto("anel", b.Go.transform);
            an.AddComponent<MeshFilter>().sharedMesh = _anel;
            MeshRenderer mra = an.AddComponent<MeshRenderer>();
            mra.sharedMaterial = _brilho;
            mra.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mra.receiveShadows = false;
            mra.sortingOrder = 20013;
            b.Anel = an.transform;
            _bolhas[id] = b;
        }
        b.Visto = true;
        b.T += dt;
        Vector3 pos = pc.transform.position;  // centro do corpo
        // The pulse is ±4% at 5 rad/s, a period of about 1.26 s.
        float esc = 1f + 0.04f * Mathf.Sin(b.T * 5f);
        // The bubble spins about the vertical axis at 40 degrees per second.
        b.Go.transform.SetPositionAndRotation(Espaco.P(pos.x, pe, 0.44f), Quaternion.Euler(0, b.T * 40f, 0));
        b.Go.transform.localScale = new Vector3(0.78f, 1f, 0.78f) * esc;  // esfera justa ao tronco, mais comprida no eixo vertical
        // Anel de energia: nasce embaixo, sobe até o alto da bolha e recomeça.
        float sc = Mathf.Repeat(b.T * 0.7f, 1f);
        // Local height runs from -0.48 to +0.48 over one cycle.
        b.Anel.localPosition = new Vector3(0f, -0.48f + 0.96f * sc, 0f);
        // This gives a semicircle profile: sc of 0.5 gives 1, sc of 0.25 gives about 0.87, and the
        // ends give sqrt(0.05), about 0.22. The floor keeps the ring from collapsing to zero
        // width.
        float largura = Mathf.Sqrt(Mathf.Max(0.05f, 1f - Mathf.Pow((sc - 0.5f) * 2f, 2f)));  // semicírculo: estreita nas pontas
        b.Anel.localScale = new Vector3(largura, 1f, largura);
        if (!b.Go.activeSelf) b.Go.SetActive(true);
        Bolhas++;
    }

    /// <summary>Anel unitário (raio 0,5, altura 0,036): faixa com a borda de baixo mais transparente
    /// que a de cima.</summary>
    private static Mesh Anel()
    {
        List<Vector3> v = new(); List<Color32> c = new(); List<int> t = new();
        int segs = 40;
        float raio = 0.5f, tubo = 0.018f;
        // These are the two edges of the band, 0.036 tall in total.
        float[] alturas = { -tubo, tubo };
        for (int i = 0; i <= segs; i++)
        {
            float a = 2 * Mathf.PI * i / segs;
            foreach (float y in alturas)
            {
                v.Add(new Vector3(Mathf.Cos(a) * raio, y, Mathf.Sin(a) * raio));
                // The lower edge has alpha 90 and the upper edge 255.
                c.Add(new Color32(255, 255, 255, (byte)(y < 0 ? 90 : 255)));  // base mais fraca
            }
        }
        for (int i = 0; i < segs; i++)
        {
            // There are two vertices per column, and the seam column is repeated because i runs to
            // segs.
            int k = i * 2;
            t.Add(k); t.Add(k + 1); t.Add(k + 2);
            t.Add(k + 1); t.Add(k + 3); t.Add(k + 2);
        }
        Mesh m = new Mesh { name = "JalveTro_EscudoAnel", hideFlags = UnityEngine.HideFlags.HideAndDontSave, vertices = Espaco.Arr(v), colors32 = Espaco.Arr(c), triangles = Espaco.Arr(t) };
        m.RecalculateBounds();
        return m;
    }

    // ===================== ESCANEAR (anéis + coluna) =====================

    private static readonly Dictionary<IntPtr, Scan> _scans = new();
    private static Material _verde, _verdeAnel;   // tons do scanner
    private static Mesh _coluna, _disco;          // coluna de luz vazada + disco no chão
    public static int Escaneando;

    /// <summary>Ids de jogadores marcados como escaneando para teste.</summary>
    public static readonly HashSet<byte> TesteEscanear = new();

    /// <summary>O personagem está escaneando AGORA? Dois caminhos: (1) TESTE — id listado em
    /// TesteEscanear; (2) ANIMAÇÃO — algum dos PlayerAnimations.scannersImages visível.</summary>
    public static bool EstaEscaneando(PlayerControl pc)
    {
        if (pc == null) return false;
        try { if (TesteEscanear.Contains(pc.PlayerId)) return true; } catch { }
        try
        {
            PlayerAnimations an = pc.MyPhysics != null ? pc.MyPhysics.Animations : null;
            var imgs = an != null ? an.scannersImages : null;
            if (imgs == null) return false;
            for (int i = 0; i < imgs.Length; i++)
            {
                SpriteRenderer s = imgs[i];
                if (s != null && s.enabled && s.gameObject.activeInHierarchy) return true;
            }
        }
        catch { }
        return false;
    }

    public static void Escanear(PlayerControl pc, float pe, float dt, bool meu)
    {
        if (pc == null) return;
        Raiz();
        // Scanner materials and meshes are made on the first scan, not in Raiz.
        if (_verde == null)
        {
            _verde = Materiais.Sprite(new Color(0.32f, 1f, 0.48f, 1f), "JalveTro_ScanLuz");
            _verdeAnel = Materiais.Sprite(new Color(0.75f, 1f, 0.8f, 1f), "JalveTro_ScanAnel");
            _coluna = Coluna();
            _disco = Disco();
        }
        IntPtr id = pc.Pointer;
        Scan s;
        // This local function reads s, so it may only be called after s has been assigned below.
        Transform Peca(string nome, Mesh m, Material mat, int ordem)
        {
            GameObject g = Espaco.Objeto(nome, s.Go.transform);
            g.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.sortingOrder = ordem;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return g.transform;
        }
        if (!_scans.TryGetValue(id, out s))
        {
            s = new Scan { Go = Espaco.Objeto("scan3d", _raiz.transform) };
            s.Disco = Peca("disco", _disco, _verde, 20010);
            s.Coluna = Peca("coluna", _coluna, _verde, 20011);
            s.Anel1 = Peca("anel1", _anel, _verdeAnel, 20012);
            // Both rings share the same mesh and material at the same order.
            s.Anel2 = Peca("anel2", _anel, _verdeAnel, 20012);
            _scans[id] = s;
        }
        s.Visto = true;
        s.T += dt;
        Vector3 pos = pc.transform.position;
        s.Go.transform.SetPositionAndRotation(Espaco.P(pos.x, pe, 0f), Quaternion.identity);
        // Disco pulsando no chão
        float pulso = 0.85f + 0.15f * Mathf.Sin(s.T * 9f);
        s.Disco.localPosition = new Vector3(0, 0.012f, 0);
        s.Disco.localScale = new Vector3(0.92f, 1f, 0.92f * 0.88f) * (0.96f + 0.04f * pulso);
        // A coluna de luz não aparece no próprio personagem (`meu`).
        if (s.Coluna.gameObject.activeSelf == meu) s.Coluna.gameObject.SetActive(!meu);
        s.Coluna.localScale = new Vector3(0.74f, 0.98f, 0.74f * 0.88f);
        // Dois anéis cruzando o corpo, subindo e descendo em sentidos opostos;
        // o do meu personagem é mais largo.
        float onda = Compat12.PingPong(s.T * 0.9f, 1f);
        float raio = meu ? 0.95f : 0.78f;
        // The two heights always add up to 0.94, so the rings mirror each other around 0.47 and
        // cross when onda is 0.5.
        s.Anel1.localPosition = new Vector3(0, 0.04f + 0.86f * onda, 0);
        s.Anel2.localPosition = new Vector3(0, 0.90f - 0.86f * onda, 0);
        s.Anel1.localScale = new Vector3(raio, 1f, raio * 0.88f);
        s.Anel2.localScale = new Vector3(raio, 1f, raio * 0.88f);
        if (!s.Go.activeSelf) s.Go.SetActive(true);
        Escaneando++;
    }

    private sealed class Scan { public GameObject Go; public Transform Coluna, Anel1, Anel2, Disco; public bool Visto; public float T; }

    /// <summary>Início do quadro — anéis e coluna só ficam vivos no quadro em que o scan roda.</summary>
    public static void ComecarScan() { foreach (var s in _scans.Values) s.Visto = false; Escaneando = 0; }

    /// <summary>Fim do quadro — scan que não se repetiu some e reseta a fase dos anéis.</summary>
    public static void TerminarScan()
    {
        foreach (var s in _scans.Values)
            if (!s.Visto && s.Go != null && s.Go.activeSelf) { s.Go.SetActive(false); s.T = 0; }
    }

    /// <summary>Coluna vazada: base visível que desbota até sumir no topo.</summary>
    private static Mesh Coluna()
    {
        List<Vector3> v = new(); List<Color32> c = new(); List<int> t = new();
        int segs = 32;
        for (int i = 0; i <= segs; i++)
        {
            float a = 2 * Mathf.PI * i / segs;
            v.Add(new Vector3(Mathf.Cos(a) * 0.5f, 0, Mathf.Sin(a) * 0.5f));
            // The column is radius 0.5 and height 1, fading from alpha 110 at the base to 0 at the
            // top.
            c.Add(new Color32(255, 255, 255, 110));   // base
            v.Add(new Vector3(Mathf.Cos(a) * 0.5f, 1, Mathf.Sin(a) * 0.5f));
            c.Add(new Color32(255, 255, 255, 0));     // topo: transparente
        }
        for (int i = 0; i < segs; i++)
        {
            int k = i * 2;
            t.Add(k); t.Add(k + 1); t.Add(k + 2);
            t.Add(k + 1); t.Add(k + 3); t.Add(k + 2);
        }
        Mesh m = new Mesh { name = "JalveTro_ScanColuna", hideFlags = UnityEngine.HideFlags.HideAndDontSave, vertices = Espaco.Arr(v), colors32 = Espaco.Arr(c), triangles = Espaco.Arr(t) };
        m.RecalculateBounds();
        return m;
    }

    /// <summary>Disco sobre o chão: opacidade por anel, com um aro marcado perto da borda.</summary>
    private static Mesh Disco()
    {
        // Each radius pairs with an alpha: 150 at the centre, a bright 200 rim at 0.47, and 0 at
        // the outer edge.
        float[] r = { 0f, 0.30f, 0.44f, 0.47f, 0.50f };
        byte[] a = { 150, 95, 70, 200, 0 };
        List<Vector3> v = new(); List<Color32> c = new(); List<int> t = new();
        for (int i = 0; i < r.Length; i++)
            for (int j = 0; j <= 32; j++)
            {
                float ang = 2 * Mathf.PI * j / 32;
                v.Add(new Vector3(Mathf.Cos(ang) * r[i], 0, Mathf.Sin(ang) * r[i]));
                c.Add(new Color32(255, 255, 255, a[i]));
            }
        // The row stride is 33, which must match the 0..32 loop above.
        int aneis = 33;  // cada anel tem 33 vértices (j: 0..32)
        for (int i = 0; i + 1 < r.Length; i++)
            for (int j = 0; j < 32; j++)
            {
                int k = i * aneis + j;
                int n = k + 1, m2 = k + aneis, n2 = m2 + 1;
                t.Add(k); t.Add(m2); t.Add(n);
                t.Add(n); t.Add(m2); t.Add(n2);
            }
        Mesh m = new Mesh { name = "JalveTro_ScanDisco", hideFlags = UnityEngine.HideFlags.HideAndDontSave, vertices = Espaco.Arr(v), colors32 = Espaco.Arr(c), triangles = Espaco.Arr(t) };
        m.RecalculateBounds();
        return m;
    }

    // ===================== ciclo =====================

    /// <summary>Esconde todos os efeitos; Mostrar os traz de volta.</summary>
    public static void Esconder() { if (_raiz != null && _raiz.activeSelf) _raiz.SetActive(false); }
    public static void Mostrar() { if (_raiz != null && !_raiz.activeSelf) _raiz.SetActive(true); }

    public static void Destruir()
    {
        // Destroying the root also removes every child puddle, bubble and scan object.
        if (_raiz != null) Espaco.Destruir(_raiz);
        // Each puddle mesh is created per body, so it has to be destroyed separately from the
        // root.
        foreach (var p in _pocas.Values) Espaco.Destruir(p.M);
        // Clearing _raiz lets the next Raiz call build everything again.
        _pocas.Clear(); _bolhas.Clear(); _scans.Clear(); _raiz = null;
    }
}
