/*
 * Draws two HUD bars each frame, one for punch force and one for how much rope the stretched arms
 * have left, using sprites generated in code. Quadro reads the local arms, creates any bar whose
 * object is missing and picks position, value and colour for each. It then hands off to Atualizar,
 * which fades the bar in or out and lays out its pieces. Limpar destroys both bars so the next
 * Quadro rebuilds them. The two sprites are cached in static fields and shared by every piece of
 * both bars.
 */
using System;
using UnityEngine;
using RaldeVel.Nucleo;

namespace RaldeVel.Jogo;

/// <summary>
/// As barras na tela: a da força (quanto o soco vai empurrar) e a do alcance (quanto ainda
/// sobra da corda dos braços esticados). Ficam no alto da tela, na altura do HUD do jogo, e
/// aparecem e somem com um esmaecer.
/// </summary>
internal static class BarrasNaTela
{
    /// <summary>
    /// Built lazily by Quadro; a bar whose GameObject was destroyed elsewhere fails the Go == null
    /// check there and is rebuilt next frame.
    /// </summary>
    private static Barra? _forca, _alcance;
    /// <summary>
    /// Built once on first use and reused afterwards; Limpar leaves them in place.
    /// </summary>
    private static Sprite? _caixa, _risco;

    /// <summary>
    /// Values are in world units at scale 1; Atualizar scales the whole bar by k.
    /// </summary>
    private const float L = 2.4f, A = 0.24f; // largura e altura da barra, do jeito que o jogo desenha

    public static void Limpar()
    {
        // Errors from Destroy are swallowed so both fields are still nulled below.
        foreach (var c in new[] { _forca, _alcance })
        {
            try { if (c?.Go != null) UnityEngine.Object.Destroy(c.Go); } catch { }
        }
        _alcance = null;
        _forca = null;
    }

    /// <summary>
    /// Returns early without a main camera or HUD, leaving the bars in their last state instead of
    /// fading them.
    /// </summary>
    public static void Quadro(float dt)
    {
        var cam = Camera.main;
        var hud = DestroyableSingleton<HudManager>.InstanceExists ? DestroyableSingleton<HudManager>.Instance : null;
        var br = Bracos.Local;
        if (cam == null || hud == null) return;

        if (_forca == null || _forca.Go == null) _forca = Criar("FORÇA");
        if (_alcance == null || _alcance.Go == null) _alcance = Criar("ALCANCE");

        var vivo = br?.Pc != null && br.Pc.Data != null && !br.Pc.Data.IsDead;
        // While input is blocked the bars hide, unless the arm task window is open.
        var trancado = EntradaPc.Bloqueado() && !TarefasComBraco.Aberta;
        // With no local arms the value defaults to full (1), which also keeps the force bar
        // hidden.
        var v = br?.Forca.Valor ?? 1f;
        // The force bar only shows below 0.97, so a nearly full bar fades away.
        var mostraForca = vivo && !trancado && br!.Forca.Relevante && v < 0.97f;

        // alcance: o menor resto de corda entre os braços esticados (1 = recolhido, 0 = no limite).
        // Quando a barra da força aparece, a do alcance fica logo abaixo dela.
        float alc = 1f;
        bool temAlc = false;
        if (vivo && !trancado)
        {
            foreach (var braco in new[] { br!.E, br.D })
            {
                // Arms with a zero, negative or infinite max rope give no usable fraction and are
                // skipped.
                if (braco.CordaMax <= 0 || float.IsInfinity(braco.CordaMax)) continue;
                // A stretched arm counts with its rest length; inside a vent any arm with finite
                // rope counts with 0 left used, giving fraction 1.
                if (braco.Cobra || (braco.CordaMax > 0 && br.Pc.inVent))
                {
                    var sobra = braco.Cobra ? braco.Corda.Repouso : 0f;
                    // Example: Repouso 3 and CordaMax 4 give 1 - 0.75 = 0.25; a rest length beyond
                    // the max clamps to 0.
                    var f = Math.Clamp(1f - sobra / braco.CordaMax, 0f, 1f);
                    // Keeps the smallest fraction; the first counted arm replaces the starting 1.
                    if (!temAlc || f < alc) alc = f;
                    temAlc = true;
                }
            }
        }

        // Scales against an orthographic size of 3, so at size 6 the bars are drawn twice as large
        // in world units and keep their screen size.
        var k = cam.orthographicSize / 3f;
        var basePos = cam.ViewportToWorldPoint(new Vector3(0.62f, 0.885f, 0f));
        // Default depth is 1.5 from the camera; when the use button graphic exists, depth is 0.3
        // past it instead, and any error keeps the default.
        var z = cam.transform.position.z + 1.5f;
        try
        {
            ActionButton? usar = hud.UseButton;
            // The casts use Unity's object equality, so a destroyed button also counts as null.
            if ((UnityEngine.Object)usar != (UnityEngine.Object)null)
            {
                var r = usar.graphic;
                if (r != null) z = r.transform.position.z + 0.3f;
            }
        }
        catch { }

        Atualizar(_forca, mostraForca, v, new Vector3(basePos.x, basePos.y, z), k, dt, CorDaForca(v));
        var corAlc = new Color(0.45f, 0.95f, 0.3f, 1f);
        if (alc < 0.2f) corAlc = new Color(1f, 0.35f, 0.3f, 1f); // quase no último fio: vermelho
        // The reach bar drops 0.38·k under the force bar, keyed on mostraForca rather than alpha,
        // so it moves at once while the force bar is still fading.
        Atualizar(_alcance, temAlc, alc, new Vector3(basePos.x, basePos.y - (mostraForca ? 0.38f * k : 0f), z), k, dt, corAlc);
    }

    /// <summary>Vermelho → amarelo → verde; quase vazia, pisca clareando.</summary>
    private static Color CorDaForca(float v)
    {
        // Example: v 0.75 gives t 0.5, halfway from yellow to green; v 0.25 gives t 0.5, halfway
        // from red to yellow.
        var c = v > 0.5f
            ? Color.Lerp(new Color(1f, 0.85f, 0.2f), new Color(0.35f, 0.85f, 0.35f), (v - 0.5f) * 2f)
            : Color.Lerp(new Color(0.95f, 0.25f, 0.2f), new Color(1f, 0.85f, 0.2f), v * 2f);
        // Below 0.2 it lightens for 0.18 s in every 0.36 s, on unscaled time so time scaling does
        // not slow the blink.
        if (v < 0.2f && Mathf.Repeat(Time.unscaledTime, 0.36f) < 0.18f)
            c = Color.Lerp(c, Color.white, 0.6f);
        return c;
    }

    private static void Atualizar(Barra b, bool mostra, float valor, Vector3 pos, float k, float dt, Color cor)
    {
        // Alpha moves toward 1 at rate 10 when shown and toward 0 at rate 4 when hidden.
        b.Alfa = M.Aproxima(b.Alfa, mostra ? 1f : 0f, mostra ? 10f : 4f, dt);
        // A nearly invisible bar is deactivated and skips all layout work.
        if (b.Alfa < 0.02f) { if (b.Go.activeSelf) b.Go.SetActive(false); return; }
        if (!b.Go.activeSelf) b.Go.SetActive(true);

        // The target is clamped to 0..1 before easing, so the fill never overshoots the frame.
        b.Valor = M.Aproxima(b.Valor, M.Clamp01(valor), 12f, dt);
        b.Go.transform.position = pos;
        b.Go.transform.localScale = new Vector3(k, k, 1f);

        var a = b.Alfa;
        b.Moldura.color = new Color(0f, 0f, 0f, a);
        b.Fundo.color = new Color(0.17f, 0.22f, 0.25f, a);

        // preenche da esquerda para a direita, proporcional ao valor
        var w = Math.Max(0.001f, (L - 0.08f) * b.Valor);
        // Example: Valor 0.02 gives w 0.0464, raised to w2 0.16, the fill height.
        var w2 = Math.Max(0.16f, w); // tapa o arredondado dele tb no 0
        b.Cheio.size = new Vector2(w2, 0.16f);
        // Offsetting by half of w2 keeps the fill's left edge fixed at -1.16 whatever its width.
        b.Cheio.transform.localPosition = new Vector3(-(L - 0.08f) / 2 + w2 / 2, 0f, -0.002f);
        b.Brilho.transform.localPosition = new Vector3(-L / 2 + 0.07f + Math.Max(0.02f, w - 0.06f) / 2f, 0.0408f, -0.003f);
        // Hidden near zero, where the minimum width would otherwise still show a small pill.
        b.Cheio.enabled = b.Valor > 0.01f;
        cor.a = a;
        b.Cheio.color = cor;
        b.Brilho.size = new Vector2(Math.Max(0.02f, w - 0.06f), 0.045f);
        b.Brilho.enabled = b.Valor > 0.03f;
        b.Brilho.color = new Color(1f, 1f, 1f, 0.35f * a);

        foreach (var r in b.Riscos) r.color = new Color(0f, 0f, 0f, 0.35f * a);
        b.Nome.color = new Color(1f, 1f, 1f, a);
    }

    /// <summary>
    /// Sorts five above the use button graphic; if the HUD is unavailable, layer 0 and order 0 are
    /// used and pieces stack from there.
    /// </summary>
    private static Barra Criar(string nome)
    {
        var b = new Barra();
        b.Go = new GameObject("RaldeVel_barra_" + nome) { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(b.Go);

        int camada = 0, ordem = 0;
        try
        {
            var g = DestroyableSingleton<HudManager>.Instance.UseButton.graphic;
            camada = g.sortingLayerID;
            ordem = g.sortingOrder + 5;
        }
        catch { }

        // a imagem da barra do jogo é simples: moldura preta, fundo escuro, enche, uns riscos, brilho no topo
        b.Moldura = Peca(b.Go.transform, "moldura", Caixa(), new Vector3(0f, 0f, 0f), new Vector2(L + 0.08f, A + 0.08f), 0.5f, camada, ordem);
        b.Fundo = Peca(b.Go.transform, "fundo", Caixa(), new Vector3(0f, 0f, -0.001f), new Vector2(L, A), 0.5f, camada, ordem + 1);
        b.Cheio = Peca(b.Go.transform, "cheio", Caixa(), new Vector3(-(L - 0.08f) / 2, 0f, -0.002f), new Vector2(L - 0.08f, 0.16f), 0f, camada, ordem + 2);
        b.Brilho = Peca(b.Go.transform, "brilho", Caixa(), new Vector3(-L / 2 + 0.07f, 0.0408f, -0.003f), new Vector2(L - 0.14f, 0.045f), 0f, camada, ordem + 3);
        b.Riscos = new SpriteRenderer[9];
        // Nine ticks at the tenths; i = 1 sits at -1.2 + 0.24 = -0.96.
        for (var i = 1; i <= 9; i++)
            b.Riscos[i - 1] = Peca(b.Go.transform, "risco", Risco(), new Vector3(-L / 2 + L * i / 10f, 0f, -0.004f), new Vector2(0.025f, 0.16f), 0.5f, camada, ordem + 4);

        // o nome aparece junto, do jeito da barra original de habilidade ("ABILITY")
        try
        {
            TMPro.TMP_FontAsset? f0 = null;
            Material? m0 = null;
            // Borrows the local player's name font and material when reachable; otherwise
            // TextMeshPro keeps its own.
            try { var t = PlayerControl.LocalPlayer.cosmetics.nameText; f0 = t.font; m0 = t.fontSharedMaterial; } catch { }
            var ngo = new GameObject("nome");
            ngo.transform.SetParent(b.Go.transform, false);
            // Placed left of the frame and right-aligned, so the label ends just before the bar.
            ngo.transform.localPosition = new Vector3(-L / 2 - 0.55f, 0f, -0.005f);
            b.Nome = ngo.AddComponent<TMPro.TextMeshPro>();
            if (f0 != null) b.Nome.font = f0;
            if (m0 != null) b.Nome.fontSharedMaterial = m0;
            b.Nome.text = nome;
            b.Nome.fontSize = 1.7f;
            b.Nome.alignment = TMPro.TextAlignmentOptions.Right;
            b.Nome.rectTransform.sizeDelta = new Vector2(1.6f, 0.4f);
            var rm = b.Nome.GetComponent<UnityEngine.MeshRenderer>();
            if (rm != null) { rm.sortingLayerID = camada; rm.sortingOrder = ordem + 5; }
        }
        catch { }

        // Starts inactive with Alfa 0, so the first Atualizar fades it in.
        b.Go.SetActive(false);
        return b;
    }

    /// <summary>
    /// Adds a sliced SpriteRenderer child with the given local position, size and sorting.
    /// </summary>
    private static SpriteRenderer Peca(Transform pai, string nome, Sprite? s, Vector3 local, Vector2 tam, float pivoX, int camada, int ordem)
    {
        var go = new GameObject(nome);
        go.transform.SetParent(pai, false);
        go.transform.localPosition = local;
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = s;
        sr.drawMode = SpriteDrawMode.Sliced; // mantém os cantos arredondados em qualquer tamanho
        sr.size = tam;
        sr.sortingLayerID = camada;
        sr.sortingOrder = ordem;
        return sr;
    }

    // -------- imagens: feitas pixel a pixel --------

    /// <summary>Retângulo de cantos arredondados, branco, com a borda suave.</summary>
    internal static Sprite Caixa()
    {
        if (_caixa != null) return _caixa;
        // A 32×32 white mask with corner radius 10.
        var t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        t.hideFlags = HideFlags.HideAndDontSave;
        t.wrapMode = TextureWrapMode.Clamp;
        var pix = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Color32>(32 * 32);
        for (var y = 0; y < 32; y++)
        for (var x = 0; x < 32; x++)
        {
            // dx and dy measure how far the pixel centre lies outside the inner square 10..22; at
            // x 5, y 16, d is 4.5 and alpha is full, while near d 10 alpha falls through 0.5, a
            // one-pixel soft edge.
            float dx = Math.Max(0, Math.Max(10 - x - 0.5f, x + 0.5f - 22));
            float dy = Math.Max(0, Math.Max(10 - y - 0.5f, y + 0.5f - 22));
            var d = (float)Math.Sqrt(dx * dx + dy * dy);
            pix[y * 32 + x] = new UnityEngine.Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(10f - d + 0.5f)));
        }
        t.SetPixels32(pix);
        t.Apply(false, true);
        // A border of 10 on every side matches the radius, so slicing keeps the corners round at
        // any size.
        _caixa = Sprite.Create(t, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(10, 10, 10, 10));
        _caixa.hideFlags = HideFlags.HideAndDontSave;
        return _caixa;
    }

    /// <summary>Um quadradinho branco, tingido depois (os riscos de marcador da barra).</summary>
    private static Sprite? Risco()
    {
        if (_risco != null) return _risco;
        var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        t.hideFlags = HideFlags.HideAndDontSave;
        var pix = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Color32>(16);
        for (var i = 0; i < 16; i++) pix[i] = new UnityEngine.Color32(255, 255, 255, 255);
        t.SetPixels32(pix);
        t.Apply(false, true);
        // Four pixels per unit makes a one-unit square, sized by the slice draw mode in Peca.
        _risco = Sprite.Create(t, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f, 0, SpriteMeshType.FullRect, Vector4.zero);
        _risco.hideFlags = HideFlags.HideAndDontSave;
        return _risco;
    }

    private sealed class Barra
    {
        public GameObject Go = null!;
        public SpriteRenderer Moldura = null!, Fundo = null!, Cheio = null!, Brilho = null!;
        public SpriteRenderer[] Riscos = null!;
        public TMPro.TextMeshPro Nome = null!;
        public float Alfa;
        /// <summary>
        /// Starting at 1 lets a new bar ease down from full rather than up from empty.
        /// </summary>
        public float Valor = 1f;
    }
}
