/*
 * Builds and keeps up to date a set of procedural meshes for one outfit: a shell around the body,
 * trousers on each leg, a backpack and a hat. Atualizar turns the skin, hat, colour and the two
 * static flags into a key, and only when that key changes does it call Limpar and then Montar.
 * Montar feeds pattern rows to Casca or CascaAneis for the shells, and to Calca and Mochila for
 * the leg and back pieces. Every piece ends in Objeto, which creates the mesh, a renderer and,
 * when asked, an inverted and inflated outline child. Materials are static, created once on first
 * use and shared by all instances, while each instance owns only its objects, meshes and key.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalveTro;

/// <summary>
/// One instance serves one character; the bone transforms are fixed at construction, and all built
/// pieces hang under them.
/// </summary>
internal sealed class RoupaModelada
{


    /// <summary>altura do relevo da pintura com volume (mapa de altura da textura)</summary>
    public static float AlturaRelevo = 0.012f;

    /// <summary>
    /// HD materials cached by "category/id" across all instances; entries are never removed, and
    /// Limpar does not touch them.
    /// </summary>
    static readonly Dictionary<string, Material> _matHD = new();

    /// <summary>anéis novos (aba fina/topo chato); false = molde antigo com degraus</summary>
    public static bool UsarAneis = true;

    /// <summary>true = corpo+roupa em UMA única casca (xadrez não pode passar sobre a junta roupa-pele);
    /// false = folga com a espessura do contorno</summary>
    public static bool RoupaColada = true;

    /// <summary>
    /// Body, thigh and knee transforms used as parents; the knee ones may be null, in which case
    /// Calca falls back to the thigh.
    /// </summary>
    readonly Transform _corpoT, _pE, _pD, _jE, _jD;

    /// <summary>
    /// Shared materials with HideAndDontSave, so they are not tied to any scene and are reused by
    /// every rebuild.
    /// </summary>
    static Material _mat, _contorno, _matPele, _matChapeu;
    /// <summary>
    /// The atlas flags make the texture lookup run once per process even when it fails, so a
    /// missing atlas is not searched again on every rebuild.
    /// </summary>
    static bool _tentouAtlasP, _tentouAtlasC, _avisouAneis;
    /// <summary>
    /// Only the top-level piece objects are kept; outline children sit under them and are destroyed
    /// and toggled with them.
    /// </summary>
    readonly List<GameObject> _gos = new();
    readonly List<Mesh> _malhas = new();
    /// <summary>
    /// The key always holds at least two "|", so it never equals this initial value, and the first
    /// Atualizar always builds.
    /// </summary>
    string _chave = "";

    public RoupaModelada(Transform corpoT, Transform coxaE, Transform coxaD, Transform joelhoE, Transform joelhoD)
    {
        _corpoT = corpoT; _pE = coxaE; _pD = coxaD; _jE = joelhoE; _jD = joelhoD;
    }

    /// <summary>
    /// Returns false only when the vertex-colour shader is missing, which makes Atualizar skip
    /// building; once _mat exists it returns true at once and never retries the outline shader.
    /// </summary>
    static bool Materiais()
    {
        if (_mat != null) return true;
        var sh = JalveTro.Materiais.Achar("ProBuilder/UnlitVertexColor");
        if (sh == null) return false;
        _mat = new Material(sh) { name = "JalveTro_RoupaModelada", hideFlags = HideFlags.HideAndDontSave, renderQueue = 2000 };

        // contorno = malha espelhada engordada, cor escura (imagens de referência: silhueta marcada)
        var sh2 = JalveTro.Materiais.Achar("Unlit/Color");
        // Without the outline shader _contorno stays null, and Objeto then silently builds pieces
        // with no outline.
        if (sh2 != null)
        {
            _contorno = new Material(sh2) { name = "JalveTro_RoupaContorno", hideFlags = HideFlags.HideAndDontSave };
            _contorno.color = new Color(0.03f, 0.03f, 0.04f);
        }
        return true;
    }

    static Material MatPeleAtlas()
    {
        // A missing texture leaves _matPele null for good, and callers then fall back to vertex
        // colours.
        if (_matPele == null && !_tentouAtlasP)
        {
            _tentouAtlasP = true;
            var t = MoldesDeRoupa.Textura("peles");
            if (t != null)
            {
                _matPele = JalveTro.Materiais.Sprite(Color.white, "JalveTro_RoupaTextura");
                _matPele.mainTexture = t;
            }
        }
        return _matPele;
    }

    static Material MatChapeuAtlas()
    {
        if (_matChapeu == null && !_tentouAtlasC)
        {
            _tentouAtlasC = true;
            var t = MoldesDeRoupa.Textura("chapeus");
            if (t != null) _matChapeu = JalveTro.Materiais.Opaco(t, "JalveTro_ChapeuTextura");
        }
        return _matChapeu;
    }

    /// <summary>
    /// Piecewise-linear radius over MoldeTripulante.Perfil, which is read as non-empty and sorted
    /// by rising y; below the first point the first radius is returned, and above the last the
    /// result is 0. Example: points (0.2, 0.10) and (0.4, 0.20) give y=0.3 → InverseLerp 0.5 →
    /// 0.15.
    /// </summary>
    static float RaioCorpo(float y)
    {
        var p = MoldeTripulante.Perfil;
        if (y <= p[0].y) return p[0].r;
        for (int i = 0; i + 1 < p.Length; i++)
            if (y <= p[i + 1].y)
                return Mathf.Lerp(p[i].r, p[i + 1].r, Mathf.InverseLerp(p[i].y, p[i + 1].y, y));
        return 0f;
    }

    /// <summary>
    /// Called repeatedly with the current outfit; rebuilding is costly, so it happens only on a key
    /// change, while visibility is applied on every call.
    /// </summary>
    public void Atualizar(string pele, string chapeu, int cor, bool aparece)
    {
        // o volume entra na chave: desligar os anéis reconstrói sozinho
        var chave = pele + "|" + chapeu + "|" + cor + (UsarAneis ? "" : "|velho")
            + (RoupaColada ? "" : "|faixa");
        if (chave != _chave)
        {
            // The key is stored before building, so if Montar throws, the pieces made so far stay,
            // and the failed outfit is not retried until the key changes.
            _chave = chave;
            Limpar();
            if (Materiais())
                try { Montar(pele, chapeu, cor); }
                catch (Exception e) { Plugin.Registro.LogWarning("[fp] roupa modelada: " + e.Message); }
        }
        // Null checks cover objects destroyed outside this class; SetActive is only called when
        // the state really differs.
        foreach (var go in _gos)
            if (go != null && go.activeSelf != aparece) go.SetActive(aparece);
    }

    void Montar(string pele, string chapeu, int cor)
    {
        // A null skin skips the body shell, trousers and backpack together; the hat below is
        // independent of it.
        var s = MoldesDeRoupa.Pele(pele, cor);
        if (s != null)
        {
            Material mp = null; Vector4? pa = null;
            // With an HD texture the shell spans the whole texture (rect 0,0,1,1) over 48 rows and
            // uses the relief map, which gives the 96-segment path in Casca.
            var ph = MoldesDeRoupa.TexturaHD("peles", pele);           // desenho em alta (sem degraus)
            if (ph != null)
                Casca(s, 0f, true, _corpoT, "roupa", new Vector4(0, 0, 1, 1), 0, 48, MaterialHD("peles", pele, ph),
                    true, MoldesDeRoupa.TexturaHD("peles_relevo", pele));
            else
            {
                // pa is set only when both the atlas rect and the atlas material exist; otherwise
                // the shell is drawn with vertex colours.
                if (MoldesDeRoupa.Atlas("peles", pele, out var aa) && MatPeleAtlas() != null) pa = aa;
                Casca(s, 0f, true, _corpoT, "roupa", pa, 0, 48);
            }
            Calca(s);
            Mochila(s);
        }
        // o chapéu é montado com ou sem pele
        var ch = MoldesDeRoupa.Chapeu(chapeu, cor, out var alt);
        if (ch != null)
        {
            Vector4? atlasChapeu = null;
            int fa = 0, fb = 1;
            // Rings are used only when the flag is on and the hat has ring data; otherwise the
            // row-based Casca is used.
            var an = UsarAneis ? MoldesDeRoupa.AneisChapeu(chapeu) : null;        // null = molde antigo
            if (an != null && !_avisouAneis) { _avisouAneis = true; Plugin.Registro.LogInfo("[fp] chapéu com volume novo (aba fina/topo chato): " + chapeu + " (" + an.Length + " anéis)"); }
            // FaixaChapeu fills fa/fb; the HD texture is only looked up when a band exists.
            var ct = MoldesDeRoupa.FaixaChapeu(chapeu, out fa, out fb) ? MoldesDeRoupa.TexturaHD("chapeus", chapeu) : null;
            if (ct != null)   // desenho em alta (sem degraus) + faixa/relevo da textura
            {
                if (an != null)
                    CascaAneis(ch, an, alt, _corpoT, "chapeu", new Vector4(0, 0, 1, 1), fa, fb,
                        MaterialHD("chapeus", chapeu, ct), true);
                else
                    Casca(ch, alt, false, _corpoT, "chapeu", new Vector4(0, 0, 1, 1), fa, fb,
                        MaterialHD("chapeus", chapeu, ct), true);
            }
            else
            {
                // Atlas texturing needs all three: an atlas rect, a band and the atlas material;
                // if any is missing, pai stays null and the hat uses vertex colours.
                if (MoldesDeRoupa.Atlas("chapeus", chapeu, out var ai) && MoldesDeRoupa.FaixaChapeu(chapeu, out fa, out fb)
                    && MatChapeuAtlas() != null) atlasChapeu = ai;
                if (an != null) CascaAneis(ch, an, alt, _corpoT, "chapeu", atlasChapeu, fa, fb, null, false);
                else Casca(ch, alt, false, _corpoT, "chapeu", atlasChapeu, fa, fb);
            }
        }
    }

    /// <summary>
    /// A cached material is reused even if a different texture is passed for the same key; a
    /// destroyed cached material (Unity null) is recreated.
    /// </summary>
    static Material MaterialHD(string cat, string id, Texture2D tex)
    {
        var k = cat + "/" + id;
        if (_matHD.TryGetValue(k, out var m) && m != null) return m;
        if (cat == "peles") { m = JalveTro.Materiais.Sprite(Color.white, "JalveTro_RoupaHD"); m.mainTexture = tex; }
        else m = JalveTro.Materiais.Opaco(tex, "JalveTro_ChapeuHD");
        _matHD[k] = m;
        return m;
    }

    /// <summary>anéis fora-de-centro (roupa ou chapéu com volume novo): fatias com normais radiais,
    /// grelha FIXA (leque angular acompanha o diâmetro) e UVs posicionais = xadrez imune ao formato</summary>
    void CascaAneis(MoldesDeRoupa.Linha[] ls, float[][] an, float y0, Transform pai, string nome, Vector4? atlas,
        int fa, int fb, Material matTex, bool comecaNasCostas)
    {
        // Maps a 0..1 pair into the atlas rect, clamping v; without an atlas every UV is zero, and
        // the UVs are then not used.
        Vector2 Uv(float u, float v)
        {
            if (!atlas.HasValue) return Vector2.zero;
            return new Vector2(Mathf.Lerp(atlas.Value.x, atlas.Value.z, u), Mathf.Lerp(atlas.Value.y, atlas.Value.w, Mathf.Clamp01(v)));
        }
        // Centres each row inside the band fa..fb. Example: fa=2, fb=5 gives 4 slots, so row 2 →
        // 0.125 and row 5 → 0.875; an empty band gives 0.5.
        float V(float fi) => fb <= fa ? 0.5f : (fi - fa + 0.5f) / (fb - fa + 1f);

        // Starting at π puts the first and last ring vertex at the back (cos = −1), so the u=0/1
        // texture seam is hidden behind the head.
        var b = comecaNasCostas ? Mathf.PI : 0f;
        var vs = new List<Vector3>(); var ns = new List<Vector3>(); var cs = new List<Color32>(); var ts = new List<int>();
        var uvs = new List<Vector2>();
        // G+1 vertices per ring: the last repeats the first position with u=1, so the texture does
        // not wrap back across the seam.
        const int G = 40;                 // leque FIXO: 40 em volta

        // Returns the nearest row with Tem, searching outward from the rounded index and
        // preferring the lower one on ties; with no such row it returns default.
        MoldesDeRoupa.Linha Perto(float fi)
        {
            var k = Mathf.Clamp(Mathf.RoundToInt(fi), 0, ls.Length - 1);
            for (int d = 0; d < ls.Length; d++)
            {
                if (k - d >= 0 && ls[k - d].Tem) return ls[k - d];
                if (k + d < ls.Length && ls[k + d].Tem) return ls[k + d];
            }
            return default;
        }
        var luz = new Vector3(-0.45f, 0.80f, 0.55f).normalized;
        int ant = -1, baixo = -1;
        for (int i = 0; i < an.Length; i++)
        {
            // Each ring row holds: pattern row index, height above y0, z offset of the centre, and
            // front/back radius. The side radius is 0.95 of that, clamped to 0.02..0.33; e.g. rF
            // 0.1 → rT 0.095, rF 0.4 → 0.33.
            float linha = an[i][0], y = y0 + an[i][1], zo = an[i][2];
            float rF = Mathf.Max(0.012f, an[i][3]), rT = Mathf.Clamp(rF * 0.95f, 0.040f * 0.5f, 0.33f);
            var ln = Perto(linha);
            int baseI = vs.Count;
            for (int k = 0; k <= G; k++)
            {
                float ang = b + k * Mathf.PI * 2f / G;
                float sA = Mathf.Sin(ang), cA = Mathf.Cos(ang);
                // Gradient of the ellipse x²/rT² + z²/rF², giving the outward normal; the 0.01
                // floor avoids dividing by a near-zero radius.
                var normal = new Vector3(sA / Mathf.Max(rT, 0.01f), 0, cA / Mathf.Max(rF, 0.01f)).normalized;   // normal radial
                var p = new Vector3(rT * sA, y, zo + rF * cA);
                vs.Add(p); ns.Add(normal); uvs.Add(Uv(k / (float)G, V(linha)));
                // t is 1 at the front and 0 at the back; the back colour blends into the front
                // colour between t 0.25 and 0.75, and the narrow front strip takes the edge
                // colour. Shading is 0.55 plus half the dot with a fixed light, clamped to 0..1.
                float t = (1f + cA) * 0.5f;
                var c = Color.Lerp(ln.Tras, ln.Frente, Mathf.SmoothStep(0.25f, 0.75f, t));
                if (cA > 0.965f) c = ln.Beira;
                c *= Mathf.Clamp01(0.55f + 0.5f * Vector3.Dot(normal, luz));
                c.a = 1f; cs.Add(c);
            }
            // Joins this ring to the previous one with two triangles per segment; the first ring
            // only records its start for the bottom cap.
            if (ant >= 0)
                for (int k = 0; k < G; k++)
                {
                    int p0 = ant + k, p1 = p0 + 1, d0 = baseI + k, d1 = d0 + 1;
                    ts.Add(p0); ts.Add(p1); ts.Add(d0);
                    ts.Add(p1); ts.Add(d1); ts.Add(d0);
                }
            else baixo = baseI;
            ant = baseI;
        }
        // An empty ring array builds nothing.
        if (vs.Count == 0 || baixo < 0) return;
        // topo/base = CENTRO FIXO: mesma posição e UV (centro do atlas) qualquer que seja a forma
        var f0 = an[0];
        int j = vs.Count;
        // Bottom cap centre at x=0 on the first ring's centre, with that ring's first colour; the
        // fan winding is the reverse of the top cap so both face outward.
        vs.Add(new Vector3(0f, y0 + f0[1], f0[2])); ns.Add(Vector3.down); cs.Add(cs[baixo]); uvs.Add(Uv(0.5f, V(f0[0])));
        for (int k = 0; k < G; k++) { ts.Add(j); ts.Add(baixo + k + 1); ts.Add(baixo + k); }
        var f1 = an[an.Length - 1];
        j = vs.Count;
        vs.Add(new Vector3(0f, y0 + f1[1], f1[2])); ns.Add(Vector3.up); cs.Add(cs[ant]); uvs.Add(Uv(0.5f, V(f1[0])));
        for (int k = 0; k < G; k++) { ts.Add(j); ts.Add(ant + k); ts.Add(ant + k + 1); }
        // With an atlas all vertex colours become white, so the texture shows unchanged; without
        // one, no UVs are passed and the default vertex-colour material is used.
        if (atlas.HasValue)
        {
            for (int i = 0; i < cs.Count; i++) cs[i] = new Color32(255, 255, 255, 255);
            Objeto(pai, nome, vs, ns, cs, ts, 0.012f, uvs, matTex ?? _matChapeu);
        }
        else Objeto(pai, nome, vs, ns, cs, ts, 0.012f);
    }

    // ---- cascas ------------------------------------------------------------

    /// <param name="y0">base do molde no espaço do pai (roupa na coxa tem desconto do joelho)</param>
    void Casca(MoldesDeRoupa.Linha[] ls, float y0, bool roupa, Transform pai, string nome,
        Vector4? atlas, int fa, int fb, Material matTex = null, bool comecaNasCostas = false,
        Texture2D relevo = null)   // relevo = mapa de altura da textura (pintura com volume)
    {
        // UV posicional: cilindro aberto atravessa as faixas do atlas; tampas caem no centro
        // do desenho (chapéus pintados com fundo fixo no meio) = igual em TODOS os formatos
        Vector2 Uv(float u, float v)
        {
            if (!atlas.HasValue) return Vector2.zero;
            return new Vector2(Mathf.Lerp(atlas.Value.x, atlas.Value.z, u),
                Mathf.Lerp(atlas.Value.y, atlas.Value.w, Mathf.Clamp01(v)));
        }
        // For hats the row maps into the band fa..fb; for clothing it covers the whole texture
        // height, e.g. fb=48 gives row 0 → 0.0104 and row 47 → 0.9896.
        float V(int linha)
        {
            if (!roupa)
            {
                if (fb <= fa) return 0.5f;                       // atlas de 1 linha só
                return (linha - fa + 0.5f) / (fb - fa + 1f);     // posição no eixo do chapéu
            }
            return (linha + 0.5f) / fb;                          // cilindro da roupa = toda a trama
        }
        float b = comecaNasCostas ? Mathf.PI : 0f;
        List<Vector2> uvs = new();
        // The relief map is sampled once per vertex, so more segments follow finer detail; in that
        // path a ring has 97 vertices.
        int G = (relevo != null) ? 96 : 40;                    // mais voltas em onde tem desenho fino (relevo)
        var dy = MoldesDeRoupa.Dy;
        int n = ls.Length;
        var vz = new float[n];                    // ZF (frente) suavizado, com a altura junto de cada linha
        var vy = new float[n];                    // ZT (trás)
        for (int i = 0; i < n; i++) { vz[i] = ls[i].ZF; vy[i] = ls[i].ZT; }
        // 1-2-1 smoothing of front and back depth where both neighbours exist; it reads the
        // original ls, so the smoothing does not build up along the column.
        for (int i = 1; i + 1 < n; i++)           // elimina o sulco na costura entre os setores de cor
            if (ls[i].Tem && ls[i - 1].Tem && ls[i + 1].Tem)
            { vz[i] = (ls[i - 1].ZF + 2f * ls[i].ZF + ls[i + 1].ZF) * 0.25f;
              vy[i] = (ls[i - 1].ZT + 2f * ls[i].ZT + ls[i + 1].ZT) * 0.25f; }
        var lnS = (MoldesDeRoupa.Linha[])ls.Clone();
        for (int i = 0; i < n; i++)               // + o DEGRAU de cor na altura da costura
        {
            if (!ls[i].Tem) continue;
            Color bt = Color.black, fr = Color.black, tr = Color.black; float wr = 0f;
            // Averages the colours over up to five present rows with double weight on the centre
            // (weights 1,1,2,1,1 → divide by 6), writing into lnS while reading ls, so each
            // average uses unsmoothed neighbours.
            for (int j = Mathf.Max(0, i - 2); j <= Mathf.Min(n - 1, i + 2); j++)
                if (ls[j].Tem)
                {
                    float w = j == i ? 2f : 1f;
                    bt = Compat12.Soma(bt, ls[j].Beira * w); fr = Compat12.Soma(fr, ls[j].Frente * w);
                    tr = Compat12.Soma(tr, ls[j].Tras * w); wr += w;
                }
            lnS[i].Beira = Compat12.Div(bt, wr); lnS[i].Frente = Compat12.Div(fr, wr); lnS[i].Tras = Compat12.Div(tr, wr);
            // The weighted sums also average alpha, so alpha is reset to opaque.
            lnS[i].Beira.a = lnS[i].Frente.a = lnS[i].Tras.a = 1f;
        }
        ls = lnS;
        var vs = new List<Vector3>(); var ns = new List<Vector3>(); var cs = new List<Color32>(); var ts = new List<int>();
        var luz = new Vector3(-0.45f, 0.8f, 0.55f).normalized;
        int ant = -1;
        for (int i = 0; i < n; i++)
        {
            // An absent row breaks the strip; the next present row starts a new run and, for hats,
            // a new bottom cap.
            if (!ls[i].Tem) { ant = -1; continue; }
            // True on the first and last row of a run, which get a little extra clearance.
            bool aponta = i == 0 || !ls[i - 1].Tem || i == n - 1 || !ls[i + 1].Tem;
            float y = y0 + (i + 0.5f) * dy;
            float eT, eB, eL; float crz = 0f;
            if (roupa)   // tubo axissimétrico colado na espessura do corpo (mesma origem do raio do corpo);
            {            // só o topo e a base dos fins respiram para FORA, com desconto para a borda do corpo
                // Clothing radii come from the body profile at this height, not from the row's
                // depth, so the shell follows the body.
                float zc = RaioCorpo(y);
                if (RoupaColada)   // colada de fato: casca = corpo + contorno, contínua = clipe NA CASCA
                {
                    // Example: zc 0.2 gives eL 0.208 and eT = eB 0.184; the row's ZF/ZT are
                    // ignored, so the shell is symmetric front to back.
                    float k = 0.008f;
                    eL = zc + k; eT = eB = zc * 0.88f + k;
                }
                else               // folga com um pouco mais que a espessura do contorno
                {
                    // The loose variant lets the row's front depth push the shell out by up to
                    // 0.07 and its back depth by up to 0.03 beyond the base radius.
                    float k = 0.017f + (aponta ? 0.009f : 0f);
                    eL = zc + k;
                    eT = Mathf.Clamp(vz[i], zc * 0.88f + k, zc * 0.88f + k + 0.070f);
                    eB = Mathf.Clamp(-vy[i], zc * 0.88f + k, zc * 0.88f + k + 0.030f);
                }
            }
            else         // centro do molde no eixo deslocado do chapéu
            {
                // Hat rows are centred between front and back depth. Example: ZF 0.15, ZT −0.05 →
                // crz 0.05, er 0.1, eL 0.095.
                crz = (vz[i] + vy[i]) * 0.5f;
                float er = Mathf.Max(0.012f, (vz[i] - vy[i]) * 0.5f);
                eT = eB = er + (aponta ? 0.006f : 0f);
                eL = Mathf.Clamp(er * 0.95f, 0.040f * 0.5f, 0.33f);
            }
            int baseI = vs.Count;
            var ln = ls[i];
            for (int k = 0; k <= G; k++)
            {
                float ang = b + k * Mathf.PI * 2f / G;
                float sz = Mathf.Sin(ang), cc = Mathf.Cos(ang);
                // The front half uses eT and the back half eB; both share eL, so the two
                // half-ellipses meet at the sides.
                float er = cc >= 0 ? eT : eB;
                var p = new Vector3(eL * sz, y, crz + er * cc);
                var nor = new Vector3(sz / Mathf.Max(eL, 0.01f), 0f, cc / Mathf.Max(er, 0.01f)).normalized;
                if (relevo != null)   // pintura com VOLUME: a superfície sobe/desce com a própria cor
                {
                    float h = 0f;  // 0: sem relevo (altura 0 = face lisa)
                    // The red channel is the height, sampled at (k/G, V(i)); a failed read leaves
                    // h at 0, so that vertex stays on the smooth surface.
                    try { h = relevo.GetPixelBilinear(k / (float)G, Mathf.Clamp01(V(i))).r; }
                    catch { }
                    // Pushed along the normal by up to AlturaRelevo; the normal itself is left
                    // unchanged.
                    p += nor * (h * AlturaRelevo);
                }
                vs.Add(p); ns.Add(nor); uvs.Add(Uv(k / (float)G, V(i)));
                float t = (1f + cc) * 0.5f;   // 1 = frente → 0 = costas
                var c = Color.Lerp(ln.Tras, ln.Frente, Mathf.SmoothStep(0.25f, 0.75f, t));
                if (cc > 0.965f) c = ln.Beira;                        // costura: cor constante do lado
                c *= Mathf.Clamp01(0.55f + 0.5f * Vector3.Dot(nor, luz));
                c.a = 1f; cs.Add(c);
            }
            if (ant >= 0)
                for (int k = 0; k < G; k++)
                {
                    int p0 = ant + k, p1 = p0 + 1, d0 = baseI + k, d1 = d0 + 1;
                    ts.Add(p0); ts.Add(p1); ts.Add(d0);
                    ts.Add(p1); ts.Add(d1); ts.Add(d0);
                }
            else if (!roupa)     // chapéu: TAMPA na base (UV no centro do cano do chapéu)
            {
                // Bottom cap at the start of each hat run, centred on crz with the run's first
                // colour.
                int ctr = vs.Count;   // centro LOCAL (crz) = simétrico igual ao lado/isométrico (relevo em 0)
                vs.Add(new Vector3(0f, y, crz)); ns.Add(Vector3.down); cs.Add(cs[baseI]);
                uvs.Add(Uv(0.5f, V(i)));
                for (int k = 0; k < G; k++) { ts.Add(ctr); ts.Add(baseI + k + 1); ts.Add(baseI + k); }
            }
            // Top cap at the end of each hat run; a run of one row gets both caps.
            if (!roupa && (i == n - 1 || !ls[i + 1].Tem))   // topo do chapéu (face superior da pintura)
            {
                int ctr = vs.Count;   // centro LOCAL (crz) = simétrico igual ao lado/isométrico (relevo em 0)
                vs.Add(new Vector3(0f, y, crz)); ns.Add(Vector3.up); cs.Add(cs[baseI]);
                uvs.Add(Uv(0.5f, V(i)));
                for (int k = 0; k < G; k++) { ts.Add(ctr); ts.Add(baseI + k); ts.Add(baseI + k + 1); }
            }
            ant = baseI;
        }
        if (vs.Count == 0) return;
        if (atlas.HasValue)
        {
            // atlas: malha BRANCA (a cor vem da textura); a roupa não leva contorno
            // e é desenhada atrás das demais peças
            for (int i = 0; i < cs.Count; i++) cs[i] = new Color32(255, 255, 255, 255);
            // Textured clothing gets no outline and sortingOrder −30500; a textured hat keeps the
            // 0.012 outline and the default order.
            Objeto(pai, nome, vs, ns, cs, ts, roupa ? 0f : 0.012f, uvs, roupa ? (matTex ?? _matPele) : (matTex ?? _matChapeu),
                roupa ? -30500 : 0);
        }
        else Objeto(pai, nome, vs, ns, cs, ts, 0.012f);
    }

    /// <summary>mochila nas costas (peça do molde do tripulante); cor = a das costas do molde</summary>
    void Mochila(MoldesDeRoupa.Linha[] ls)
    {
        // Samples rows whose centre lies between 0.30 and 0.60; linhas counts every row in that
        // range, present or not.
        var dy = MoldesDeRoupa.Dy;
        var tras = Color.black; int c = 0, linhas = 0;
        for (int i = 0; i < ls.Length; i++)
        {
            float y = (i + 0.5f) * dy;
            if (y < 0.30f || y > 0.60f) continue;         // ombro/tórax
            linhas++;
            // Only present rows whose back reaches at least 0.22 behind the centre add their back
            // colour.
            if (!ls[i].Tem || ls[i].ZT > -0.22f) continue;  // costas curtas (terno com aba) não recebem
            tras = Compat12.Soma(tras, ls[i].Tras); c++;
        }
        // At least half the rows in range, and never fewer than 3, must qualify. Example: 12 rows
        // in range need 6.
        if (c < Mathf.Max(3, linhas / 2)) return;
        var cor = Compat12.Div(tras, c); cor.a = 1f;
        // PecaMochila fills m with the vertices, normals and triangles read back below.
        var m = new MoldeTripulante.M(); MoldeTripulante.PecaMochila(m, 0.012f, 0);
        var vs = m.V; var ns = m.N;
        var cs = new List<Color32>();
        var luz = new Vector3(-0.45f, 0.8f, 0.55f).normalized;
        foreach (var n in ns)
        {
            var cc = cor * Mathf.Clamp01(0.55f + 0.5f * Vector3.Dot(n, luz)); cc.a = 1f;
            cs.Add(cc);
        }
        Objeto(_corpoT, "mochila", vs, ns, cs, m.T, 0.012f);
    }

    /// <summary>calça nos dois ossos com a cor de baixo da foto (o molde vai até o tornozelo);
    /// cada osso marcado é um filhote do SEU osso = segue a perna em qualquer animação</summary>
    void Calca(MoldesDeRoupa.Linha[] ls)
    {
        // Only the left thigh is checked; each leg's pieces are later parented to its own
        // transform.
        if (_pE == null) return;
        var dy = MoldesDeRoupa.Dy;
        var bx = Color.black; int cb = 0;
        for (int i = 0; i < ls.Length; i++)
        {
            // Rows are read from the bottom until a row centre passes 0.20. Example: with Dy 0.02,
            // rows 0–9 count, and row 10 (0.21) stops the loop.
            if ((i + 0.5f) * dy > 0.20f) break;          // calça = lado da fatia até o joelho
            // Each present row gives the midpoint of its back and front colours.
            if (ls[i].Tem) { bx = Compat12.Soma(bx, Color.Lerp(ls[i].Tras, ls[i].Frente, 0.5f)); cb++; }
        }
        // Fewer than 3 present rows means no trousers at all.
        if (cb < 3) return;
        var cor = Compat12.Div(bx, cb); cor.a = 1f;
        var luz = new Vector3(-0.45f, 0.8f, 0.55f).normalized;
        // Per leg: the upper piece under the thigh and the lower piece under the knee, or under
        // the thigh when the knee is null.
        var destinos = new[] { (_pE, _jE), (_pD, _jD) };
        foreach (var (pos, joe) in destinos)
            for (int peca = 0; peca < 2; peca++)
            {
                var m = new MoldeTripulante.M();
                if (peca == 0) MoldeTripulante.PecaCoxa(m, Vector3.zero, 0.010f, 0);
                else MoldeTripulante.PecaCanela(m, Vector3.zero, 0.010f, 0);
                var cs = new List<Color32>();
                foreach (var n in m.N)
                {
                    var k = cor * Mathf.Clamp01(0.55f + 0.5f * Vector3.Dot(n, luz)); k.a = 1f;
                    cs.Add(k);
                }
                Objeto(peca == 0 ? pos : (joe ?? pos), peca == 0 ? "calca" : "calcaBaixo", m.V, m.N, cs, m.T, 0.012f);
            }
    }

    /// <summary>caixa donde-quer com normais de face (silhueta/sombreado; contorno por folga)</summary>
    static void Caixa(List<Vector3> vs, List<Vector3> ns, List<Color32> cs, List<int> ts,
        Vector3 c, Vector3 t, Color cor)
    {
        // Box centred at c with size t; each face has its own four vertices, so the colour is flat
        // per face.
        var h = t * 0.5f;
        var luz = new Vector3(-0.45f, 0.8f, 0.55f).normalized;
        var cantos = new[]
        {
            new Vector3(-1, -1, -1), new Vector3(1, -1, -1), new Vector3(1, 1, -1), new Vector3(-1, 1, -1),
            new Vector3(-1, -1, 1), new Vector3(1, -1, 1), new Vector3(1, 1, 1), new Vector3(-1, 1, 1)
        };
        var faces = new[] { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 4, 7, 3 },
            new[] { 1, 2, 6, 5 }, new[] { 3, 7, 6, 2 }, new[] { 0, 1, 5, 4 } };
        var normFace = new[] { Vector3.back, Vector3.forward, Vector3.left, Vector3.right, Vector3.up, Vector3.down };
        for (int f = 0; f < 6; f++)
        {
            int b0 = vs.Count;
            var cc = cor * Mathf.Clamp01(0.55f + 0.5f * Vector3.Dot(normFace[f], luz)); cc.a = 1f;
            for (int k = 0; k < 4; k++)
            {
                vs.Add(c + Vector3.Scale(cantos[faces[f][k]], h));
                // Normals are bent 0.4 toward the corner, so the outline offset in Objeto rounds
                // the box edges.
                ns.Add((normFace[f] + cantos[faces[f][k]] * 0.4f).normalized);  // silhueta suavizada
                cs.Add(cc);
            }
            ts.Add(b0); ts.Add(b0 + 1); ts.Add(b0 + 2);
            ts.Add(b0); ts.Add(b0 + 2); ts.Add(b0 + 3);
        }
    }

    void Objeto(Transform pai, string nome, List<Vector3> vs, List<Vector3> ns, List<Color32> cs, List<int> ts,
        float contorno, List<Vector2> uvs = null, Material mat = null, int ordem = 0)
    {
        // Normals are not written to the mesh; they serve only to shade the vertex colours and to
        // push the outline.
        var mesh = new Mesh { name = "JalveTro_" + nome, hideFlags = HideFlags.HideAndDontSave };
        mesh.vertices = Espaco.Arr(vs); mesh.colors32 = Espaco.Arr(cs); mesh.triangles = Espaco.Arr(ts);
        if (uvs != null) mesh.uv = Espaco.Arr(uvs);
        mesh.RecalculateBounds();
        // Tracked so that Limpar destroys it; the mesh is not freed anywhere else.
        _malhas.Add(mesh);

        var go = Espaco.Objeto(nome, pai);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat ?? _mat; mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
        // Zero leaves the renderer's default order.
        if (ordem != 0) mr.sortingOrder = ordem;   // ordem de desenho entre as peças
        _gos.Add(go);

        // contorno = mesma malha espelhada (faces viradas p/ dentro) e um pouco maior:
        // só a borda aparece, por fora, em cor escura — a silhueta das referências de tripulante
        if (_contorno == null || contorno <= 0f) return;
        var vs2 = new List<Vector3>(vs.Count);
        var ts2 = new List<int>(ts.Count);
        // Seam duplicates share their position and normal, so the pushed shell has no cracks.
        for (int i = 0; i < vs.Count; i++) vs2.Add(vs[i] + ns[i] * contorno);
        // Swapping the second and third index flips the winding; with the usual back-face culling,
        // only the inside of the larger shell is drawn, which shows as a dark band around the
        // silhouette.
        for (int i = 0; i < ts.Count; i += 3) { ts2.Add(ts[i]); ts2.Add(ts[i + 2]); ts2.Add(ts[i + 1]); }
        var mesh2 = new Mesh { name = "JalveTro_" + nome + "_contorno", hideFlags = HideFlags.HideAndDontSave };
        mesh2.vertices = Espaco.Arr(vs2); mesh2.triangles = Espaco.Arr(ts2);
        mesh2.RecalculateBounds();
        _malhas.Add(mesh2);
        // Parented to the piece, so SetActive and Destroy on the piece also reach the outline.
        var go2 = Espaco.Objeto("contorno", go.transform);
        go2.AddComponent<MeshFilter>().sharedMesh = mesh2;
        var mr2 = go2.AddComponent<MeshRenderer>();
        mr2.sharedMaterial = _contorno; mr2.shadowCastingMode = ShadowCastingMode.Off; mr2.receiveShadows = false;
    }

    /// <summary>
    /// Materials are static and survive this; only this instance's objects and meshes go.
    /// </summary>
    void Limpar()
    {
        foreach (var g in _gos) Espaco.Destruir(g);
        foreach (var m in _malhas) Espaco.Destruir(m);
        _gos.Clear(); _malhas.Clear();
    }

    /// <summary>esconde as peças sem destruí-las</summary>
    public void Esconder()
    {
        foreach (var g in _gos)
            if (g != null && g.activeSelf) g.SetActive(false);
    }
    /// <summary>
    /// Same as Limpar, but _chave is kept, so a later Atualizar with the same outfit will not
    /// rebuild.
    /// </summary>
    public void Destruir() => Limpar();
    public string Diag() => "roupa=" + _chave + " pecas=" + _gos.Count;
}
