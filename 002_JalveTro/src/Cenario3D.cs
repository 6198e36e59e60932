using UnityEngine;

namespace JalveTro;

// ---------- SAGUÃO 3D -------------------------------------------------------
//  O saguão ganha a malha, igual às salas: um deck de placas de concreto
//  escuro com uma faixa zebrada perto do casco, a grade de proteção em volta
//  do deck, o casco com o portal aceso e um céu de estrelas em volta.
//  Esta classe só constrói.
// ---------------------------------------------------------------------------

internal static class Saguao3D
{
    // a cena do saguão é um quadro de 5 × 2,86 unidades
    private const float X0 = -2.55f;
    private const float X1 = 2.45f;
    private const float Y0 = -3.98f;
    private const float YCasco = -1.12f;      // a linha do casco

    public static void Montar(Transform pai)
    {
        // Any failure while building only logs a warning; the rest of the mod keeps running.
        try
        {
            var raiz = Espaco.Objeto("JalveTro_Saguao", pai);
            // Discreto de propósito: concreto escuro em vez de uma malha
            // colorida.
            var piso = new Formas();
            Deck(piso);
            Grade(piso);
            Casco(piso);
            piso.Objeto("saguao", raiz.transform, Vector3.zero);
            // The stars go into their own Formas, giving a separate object from the deck.
            var ceu = new Formas();
            Estrelas(ceu);
            ceu.Objeto("estrelas", raiz.transform, Vector3.zero);
            Plugin.Registro.LogInfo(
                $"[fp] saguão 3D: deck {X1 - X0:0.0}x{YCasco - Y0:0.0}, grade, casco com o portal e o céu");
        }
        catch (System.Exception e)
        {
            Plugin.Registro.LogWarning($"[fp] saguão 3D: {e.Message}");
        }
    }

    // o deck da nave por dentro: uma laje embaixo e, por cima, placas em
    // xadrez de dois tons, com a faixa zebrada perto do casco
    private static void Deck(Formas f)
    {
        // cimento seco, dois tons bem próximos
        var claro = new Color(0.32f, 0.35f, 0.4f);
        var escuro = new Color(0.28f, 0.31f, 0.36f);
        var rejunte = new Color(0.12f, 0.13f, 0.16f);

        // o quadro com 0,15 de folga de cada lado
        const float xi = X0 - 0.15f;
        const float yi = Y0 - 0.15f;
        // The frame plus 0.15 on each side: 5 + 0.3 = 5.3 and 2.86 + 0.3 = 3.16.
        float largura = 5.3f;
        float profundidade = 3.16f;

        // a laje embaixo
        f.Caixa(Espaco.P(xi + largura * 0.5f, yi + profundidade * 0.5f, -0.03f),
            new Vector3(largura, 0.06f, profundidade), rejunte);

        // as placas, com um rejunte fino entre elas
        int colunas = Mathf.CeilToInt(largura / 0.62f);
        int linhas = Mathf.CeilToInt(profundidade / 0.62f);
        for (int i = 0; i < colunas; i++)
        {
            for (int j = 0; j < linhas; j++)
            {
                float x = xi + (i + 0.5f) * largura / colunas;
                float y = yi + (j + 0.5f) * profundidade / linhas;
                // Row shade runs from 0.92 at j = 0 to 0.92 + 0.12·5/6 = 1.02 at the last row.
                Color corPlaca = ((i + j) % 2 == 0 ? claro : escuro)
                    * (0.92f + 0.12f * ((float)j / (float)linhas));
                // The slab spans -0.06 to 0, so tiles at 0.002 sit just above it without
                // z-fighting.
                f.Caixa(Espaco.P(x, y, 0.002f),
                    new Vector3(largura / colunas - 0.025f, 0.004f, profundidade / linhas - 0.025f),
                    corPlaca);
            }
        }

        // a faixa zebrada junto do casco, em tiras inclinadas
        var amarelo = new Color(0.95f, 0.78f, 0.12f);
        var preto = new Color(0.08f, 0.08f, 0.09f);
        // There are 18 strips of 5/18 ≈ 0.278, shrunk to 98% for a thin gap. The 25° turn makes
        // them slanted.
        const int n = 18;
        for (int k = 0; k < n; k++)
        {
            float x = X0 + (X1 - X0) * (k + 0.5f) / n;
            f.Caixa(Espaco.P(x, YCasco - 0.16f, 0.006f),
                new Vector3((X1 - X0) / n * 0.98f, 0.004f, 0.22f),
                Quaternion.Euler(0f, 25f, 0f), k % 2 == 0 ? amarelo : preto);
        }
    }

    // a grade de proteção em volta do deck: postes e dois corrimãos
    private static void Grade(Formas f)
    {
        var metal = new Color(0.66f, 0.7f, 0.76f);
        void Lado(Vector2 a, Vector2 b)
        {
            float l = (b - a).magnitude;
            // A side always has at least its two end posts. Posts come roughly every 0.7: the
            // 5-long side gets 9 posts, the 2.86 sides get 6.
            int n = Mathf.Max(2, Mathf.CeilToInt(l / 0.7f) + 1);
            for (int k = 0; k < n; k++)
            {
                var q = Vector2.Lerp(a, b, (float)k / (float)(n - 1));
                f.Cilindro(Espaco.P(q, 0f), Espaco.P(q, 0.62f), 0.025f, metal * 0.85f, 8, true);
            }
            f.Cilindro(Espaco.P(a, 0.62f), Espaco.P(b, 0.62f), 0.03f, metal, 10, true);
            f.Cilindro(Espaco.P(a, 0.33f), Espaco.P(b, 0.33f), 0.022f, metal * 0.9f, 8, true);
        }
        var esq = new Vector2(X0, YCasco);
        var baixoEsq = new Vector2(X0, Y0);
        var baixoDir = new Vector2(X1, Y0);
        var dir = new Vector2(X1, YCasco);
        // Only three sides are railed; the side along the hull line is left open against the wall.
        Lado(esq, baixoEsq);
        Lado(baixoEsq, baixoDir);
        Lado(baixoDir, dir);
    }

    // o casco ao fundo: uma parede com nervuras verticais e uma travessa em
    // cima, e o portal com a moldura acesa e o vão escuro
    private static void Casco(Formas f)
    {
        var parede = new Color(0.4f, 0.44f, 0.5f);
        var nervura = new Color(0.3f, 0.33f, 0.38f);
        float altura = 2.6f;
        float xa = -2.8f;
        float xb = 2.8f;
        // The wall is centered 0.06 behind the hull line with a thickness of 0.1, so its front
        // face is at +0.01, where the ribs touch it.
        f.Caixa(Espaco.P((xa + xb) * 0.5f, YCasco + 0.06f, altura * 0.5f),
            new Vector3(xb - xa, altura, 0.1f), parede);
        // Ribs sit at -2.2, -1.3, -0.4, 0.5, 1.4 and 2.3, which is six in all.
        for (float x = xa + 0.6f; x < xb - 0.3f; x += 0.9f)
        {
            f.Caixa(Espaco.P(x, YCasco - 0.005f, altura * 0.5f),
                new Vector3(0.08f, altura, 0.03f), nervura);
        }
        f.Caixa(Espaco.P((xa + xb) * 0.5f, YCasco - 0.005f, altura - 0.25f),
            new Vector3(xb - xa, 0.1f, 0.03f), nervura);

        // o portal
        var luz = new Color(0.45f, 0.95f, 0.9f);
        float pe = -2.22f;
        float pd = 2.44f;
        float alt = 1.7f;
        float esp = 0.05f;
        f.Caixa(Espaco.P((pe + pd) * 0.5f, YCasco - 0.03f, alt),
            new Vector3(pd - pe, esp, 0.03f), luz);
        f.Caixa(Espaco.P(pe, YCasco - 0.03f, alt * 0.5f),
            new Vector3(esp, alt, 0.03f), luz);
        f.Caixa(Espaco.P(pd, YCasco - 0.03f, alt * 0.5f),
            new Vector3(esp, alt, 0.03f), luz);
        // The dark opening sits 0.01 behind the glowing frame, so the frame edges stay on top.
        f.Caixa(Espaco.P((pe + pd) * 0.5f, YCasco - 0.02f, alt * 0.5f),
            new Vector3(pd - pe - esp, alt - esp, 0.01f), new Color(0.16f, 0.32f, 0.36f));
    }

    // o céu: estrelas espalhadas numa esfera grande em volta do saguão, quase
    // todas acima do horizonte, sempre na mesma posição (semente fixa)
    private static void Estrelas(Formas f)
    {
        // With a fixed seed the sky is the same on every build of the scene.
        var sorteio = new System.Random(16112026);
        var centro = new Vector2(0f, 0.5f);
        for (int s = 0; s < 520; s++)
        {
            double u = sorteio.NextDouble() * 2d - 1d;
            double angulo = sorteio.NextDouble() * System.Math.PI * 2d;
            float y = (float)u;
            // Draws below -0.15 are folded upward into 0.09 to 0.6. Only directions between -0.15
            // and the horizon stay low, so nearly all stars end up above it.
            if (y < -0.15f)
            {
                y = -y * 0.6f;
            }
            // Max guards sqrt against a tiny negative from rounding when y is ±1.
            float r = (float)System.Math.Sqrt(System.Math.Max(0d, 1d - y * y));
            var direcao = new Vector3(r * (float)System.Math.Cos(angulo), y, r * (float)System.Math.Sin(angulo));
            float raio = 34f;
            var pos = Espaco.P(centro, 0f) + direcao * raio + Vector3.up * 2f;
            // About 8% of stars are large (0.05 to 0.21); the rest are 0.05 to 0.12.
            float tamanho = 0.05f + (float)sorteio.NextDouble() * (sorteio.NextDouble() < 0.08 ? 0.16f : 0.07f);
            float brilho = 0.7f + (float)sorteio.NextDouble() * 0.3f;
            // About 15% come out warm yellowish; the rest are bluish white.
            Color cor = sorteio.NextDouble() < 0.15
                ? new Color(brilho, brilho * 0.92f, brilho * 0.7f)
                : new Color(brilho * 0.9f, brilho * 0.95f, brilho);
            // LookRotation(-direcao) turns each star to face the center of the sphere.
            f.Caixa(pos, new Vector3(tamanho, tamanho, tamanho), Quaternion.LookRotation(-direcao), cor);
        }
    }
}

// ---------- SOMBRA E TAMPA --------------------------------------------------
//  Uma tampa preta quadrada e, em volta dela, uma moldura larga do mesmo
//  preto, que cobrem o que não deve aparecer.
internal static class SombraDoDuto
{
    /// <summary>
    /// Na vista de fora do duto: a tampa fica na altura do alto das paredes, em cima do duto, do
    /// tamanho do que a luz alcança, e a moldura cobre o resto em volta; fora dela, some.
    /// </summary>
    public static void Quadro(bool mostrar, float alturaParede)
    {
        if (!mostrar)
        {
            Esconder();
            Mostrando = false;
            return;
        }
        if (_go == null) Criar();
        if (!_go.activeSelf) _go.SetActive(true);
        // CentroDaLuz fica 0,4 acima do duto na vista de fora.
        Vector3 centro = DutoFP.CentroDaLuz(Vector3.zero) - Vector3.up * 0.4f;
        float lado = Mathf.Max(1f, PrimeiraPessoa.RaioLuz * 2f);
        _go.transform.position = new Vector3(centro.x, Espaco.BaseY + alturaParede + 0.02f, centro.z);
        _go.transform.localScale = new Vector3(lado, 1f, lado);
        Mostrando = true;
        Diag = "tampa em " + Espaco.DoJogo(_go.transform.position).ToString("0.00") + " lado " + lado.ToString("0.00");
    }

    public static void Esconder()
    {
        if (_go != null && _go.activeSelf)
        {
            _go.SetActive(false);
        }
    }

    public static void Destruir()
    {
        // Destroying _go does not free the meshes or materials. They are separate objects created
        // with HideAndDontSave, so each is destroyed here and its field cleared.
        if (_go != null) { Espaco.Destruir(_go); }
        if (_malha != null) { Espaco.Destruir(_malha); }
        if (_mat != null) { Espaco.Destruir(_mat); }
        if (_malhaMoldura != null) { Espaco.Destruir(_malhaMoldura); }
        if (_matMoldura != null) { Espaco.Destruir(_matMoldura); }
        _go = null;
        _malha = null;
        _mat = null;
        _malhaMoldura = null;
        _matMoldura = null;
    }

    private static GameObject? _go;
    private static Material? _mat;
    private static Mesh? _malha;
    public static bool Mostrando;
    public static string Diag = "";

    private static Mesh? _malhaMoldura;
    private static Material? _matMoldura;

    private static void Criar()
    {
        _malha = new Mesh { name = "JalveTro_TampaDaSombra", hideFlags = HideFlags.HideAndDontSave };
        _malha.vertices = new[]
        {
            new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f),
            new Vector3(0.5f, 0f, 0.5f), new Vector3(-0.5f, 0f, 0.5f)
        };
        _malha.uv = new[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f),
            new Vector2(1f, 1f), new Vector2(0f, 1f)
        };
        _malha.colors32 = new[]
        {
            new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255),
            new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255)
        };
        // Each triangle is listed in both windings (0,2,1 and 0,1,2), so the quad is drawn
        // whichever side the camera is on, with no need for a double-sided shader.
        _malha.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
        _malha.RecalculateBounds();

        _mat = Materiais.Sprite(new Color(0f, 0f, 0f, 0.96f), "JalveTro_TampaDaSombra");

        // Na frente de quase tudo (ordem 25000), visível dos dois lados.
        _go = Espaco.Objeto("JalveTro_TampaDaSombra", null);
        // The lid survives scene loads and lives until Destruir is called.
        UnityEngine.Object.DontDestroyOnLoad(_go);
        _go.AddComponent<MeshFilter>().sharedMesh = _malha;
        var rr = _go.AddComponent<MeshRenderer>();
        rr.sharedMaterial = _mat;
        rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rr.receiveShadows = false;
        // The lid and frame both sort at 25000 so they draw over almost everything else.
        rr.sortingOrder = 25000;

        _malhaMoldura = new Mesh
        {
            name = "JalveTro_MolduraDaSombra",
            hideFlags = HideFlags.HideAndDontSave
        };
        _malhaMoldura.vertices = new[]
        {
            new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f),
            new Vector3(0.5f, 0f, 0.5f), new Vector3(-0.5f, 0f, 0.5f),
            new Vector3(-60f, 0f, -60f), new Vector3(60f, 0f, -60f),
            new Vector3(60f, 0f, 60f), new Vector3(-60f, 0f, 60f)
        };
        // Vertex colors stay white so the black tint of the material alone sets the color.
        var branco = new Color32(255, 255, 255, 255);
        _malhaMoldura.colors32 = new[]
        {
            branco, branco, branco, branco,
            branco, branco, branco, branco
        };
        // The frame is a ring from the ±0.5 square out to ±60. Per side it uses two triangles,
        // each again in both windings. Its hole matches the lid exactly, so lid plus frame cover a
        // 120 × 120 square with no gap.
        var indices = new System.Collections.Generic.List<int>();
        for (int i = 0; i < 4; i++)
        {
            int i0 = i, i1 = (i + 1) % 4;
            int o0 = 4 + i, o1 = 4 + ((i + 1) % 4);
            indices.AddRange(new[]
            {
                i0, o0, o1,
                i0, o1, i1,
                i0, o1, o0,
                i0, i1, o1
            });
        }
        _malhaMoldura.triangles = Espaco.Arr(indices);
        _malhaMoldura.RecalculateBounds();

        _matMoldura = Materiais.Sprite(new Color(0f, 0f, 0f, 0.96f), "JalveTro_MolduraDaSombra");
        // The frame is a child of the lid, so deactivating or destroying _go takes the frame with
        // it.
        var fora = Espaco.Objeto("JalveTro_MolduraDaSombra", _go.transform);
        fora.AddComponent<MeshFilter>().sharedMesh = _malhaMoldura;
        var rrf = fora.AddComponent<MeshRenderer>();
        rrf.sharedMaterial = _matMoldura;
        rrf.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rrf.receiveShadows = false;
        rrf.sortingOrder = 25000;
    }
}

// O diagnóstico das animações da nave: armas, escudos e lixo.
internal static class TarefasNave3D
{
    public static string Diag
    {
        get
        {
            try
            {
                var ss = ShipStatus.Instance;
                if (ss == null) { return "sem nave"; }
                string armas = "-";
                string lixo = "-";
                int tiros = 0;
                int escudos = 0;
                // Each field is read in its own try, so one failing read leaves the others in the
                // line. The outer catch covers ShipStatus.Instance itself.
                try
                {
                    if (ss.WeaponsImage != null)
                    {
                        armas = ss.WeaponsImage.Playing ? "atirando" : "parado";
                    }
                }
                catch { }
                try
                {
                    var clips = ss.WeaponFires;
                    tiros = clips != null ? clips.Length : 0;
                    if (ss.WeaponsImage != null && ss.WeaponsImage.Clip != null)
                    {
                        armas += ":" + ss.WeaponsImage.Clip.name;
                    }
                }
                catch { }
                try
                {
                    var sh = ss.ShieldsImages;
                    if (sh != null)
                    {
                        for (int i = 0; i < sh.Length; i++)
                        {
                            var sr = sh[i] != null
                                ? sh[i].GetComponent<SpriteRenderer>()
                                : null;
                            // A shield counts only if its renderer is enabled and active in the
                            // hierarchy.
                            if (sr != null && sr.enabled &&
                                sr.gameObject.activeInHierarchy)
                            {
                                escudos++;
                            }
                        }
                    }
                }
                catch { }
                try
                {
                    if (ss.Hatch != null)
                    {
                        lixo = ss.Hatch.Playing ? "abrindo" : "parado";
                    }
                }
                catch { }
                return $"armas={armas} tiros={tiros} escudos={escudos} lixo={lixo}";
            }
            catch (System.Exception e)
            {
                return "erro " + e.Message;
            }
        }
    }
}
