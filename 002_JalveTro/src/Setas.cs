using UnityEngine;

namespace JalveTro;

internal static class Setas
{
    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<ArrowBehaviour> _setas;
    private static float _prox;

    // Acompanha as setas do jogo. Cada uma é levada para a nossa tela: ao lado
    // do alvo, se ele está à vista, ou na borda, na direção dele. A imagem não
    // é tocada: só a posição, o ângulo e o tamanho.
    /// <summary>quantas setas conduzimos no último quadro, para o diagnóstico</summary>
    public static int Movidas;

    public static void Quadro(Camera fp)
    {
        if (fp == null) return;
        // Refresh the arrow list at most every half second of unscaled time, or at once when no
        // list is held. A failed search leaves it null, and the frame moves nothing.
        if (Time.unscaledTime >= _prox || _setas == null)
        {
            _prox = Time.unscaledTime + 0.5f;
            try { _setas = Object.FindObjectsOfType<ArrowBehaviour>(); }
            catch { _setas = null; }
        }

        Movidas = 0;
        if (_setas == null) return;
        // A value of -1 marks the layer as not looked up yet, so the name lookup runs only once.
        if (_camadaUi < 0) _camadaUi = LayerMask.NameToLayer("UI");
        float w = Screen.width, h = Screen.height;
        // The safe-area margin is 9% of the shorter side. For example, 1920x1080 gives 97.2 px.
        float margem = Mathf.Min(w, h) * 0.09f;

        foreach (ArrowBehaviour seta in _setas)
        {
            try
            {
                if (seta == null || !seta.isActiveAndEnabled) continue;

                // a câmera que desenha essa seta: a da HUD, se ela é da HUD, ou a
                // principal quando o jogo a colocou no mundo
                Camera cam = (seta.gameObject.layer == _camadaUi && DestroyableSingleton<HudManager>.InstanceExists)
                    ? DestroyableSingleton<HudManager>.Instance.UICamera
                    : Camera.main;
                if (cam == null) continue;

                Vector3 alvo = Espaco.P(seta.target, 0.45f);
                Vector3 tela = fp.WorldToScreenPoint(alvo);

                Vector2 centro = new(w * 0.5f, h * 0.5f);
                Vector2 posicao;
                Vector2 direcao;
                // x and y only mean a place on screen when z is positive. Points at z 0.1 or less
                // always go to the edge branch.
                if (tela.z > 0.1f && tela.x >= margem && tela.x <= w - margem &&
                    tela.y >= margem && tela.y <= h - margem)
                {
                    // o alvo está à vista: a seta vai logo ao lado dele, um pouco
                    // acima, apontando para baixo
                    posicao = new Vector2(tela.x, Mathf.Min(h - margem, tela.y + h * 0.06f));
                    direcao = Vector2.down;
                }
                else
                {
                    // o alvo está atrás, ao lado ou acima: a seta vai para a borda
                    // da área segura, na direção dele, apontando para ele
                    direcao = new Vector2(tela.x, tela.y) - centro;
                    // A point behind the camera projects mirrored through the centre, so the
                    // direction is flipped to face it.
                    if (tela.z < 0f) direcao = -direcao;
                    // This avoids normalizing a near-zero vector when the target projects onto the
                    // centre.
                    if (direcao.sqrMagnitude < 1f) direcao = Vector2.down;
                    direcao = direcao.normalized;

                    float limX = w * 0.5f - margem;
                    float limY = h * 0.5f - margem;
                    // The unit direction is stretched until it first touches the safe rectangle.
                    // The 0.001 floor stops a division by zero on a purely horizontal or vertical
                    // direction. For example, at 1920x1080 with direction (1,0), t is 862.8 and
                    // the arrow lands at x 1822.8.
                    float t = Mathf.Min(
                        limX / Mathf.Max(0.001f, Mathf.Abs(direcao.x)),
                        limY / Mathf.Max(0.001f, Mathf.Abs(direcao.y)));
                    posicao = centro + direcao * t;
                }
                Vector3 zAtual = seta.transform.position;
                Vector3 no = cam.ScreenToWorldPoint(new Vector3(posicao.x, posicao.y, 0f));
                // Only x and y come from the screen point; the arrow keeps its own z.
                seta.transform.position = new Vector3(no.x, no.y, zAtual.z);

                // ─── ângulo apontando para o alvo ───
                seta.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(direcao.y, direcao.x) * Mathf.Rad2Deg);

                // ─── tamanho invariante ───
                // a altura da seta fica em 7% da altura vista pela câmera
                SpriteRenderer sr = seta.image;
                if (sr == null || sr.sprite == null)
                { try { sr = seta.GetComponentInChildren<SpriteRenderer>(); } catch { } }
                if (sr != null && sr.sprite != null)
                {
                    float altMundo = sr.sprite.bounds.size.y * Mathf.Abs(sr.transform.lossyScale.y);
                    float quer = cam.orthographicSize * 2f * 0.07f;
                    // A sprite with no height is left unscaled rather than divided by zero.
                    if (altMundo > 0.0001f)
                    {
                        float fator = quer / altMundo;
                        // The 2% dead band keeps the scale from being rewritten every frame. For
                        // example, orthographicSize 3 wants 0.42 world units, so a 0.6 tall arrow
                        // gets a factor of 0.7.
                        if (Mathf.Abs(fator - 1f) > 0.02f)
                            seta.transform.localScale = seta.transform.localScale * fator;
                    }
                    // This holds only the last arrow that had a sprite.
                    Ultima = seta.name
                        + " camada=" + seta.gameObject.layer
                        + " alt=" + altMundo.ToString("0.00")
                        + " quer=" + quer.ToString("0.00")
                        + " escala=" + seta.transform.localScale.ToString("0.00")
                        + " tela=" + posicao.ToString("0");
                }
                // Arrows are counted even when no sprite was found to resize.
                Movidas++;
            }
            catch { }
        }
    }

    private static int _camadaUi = -1;
    public static string Ultima = "";
}

/// <summary>
/// Marcador flutuante sobre o alvo atual do botão de usar. Não aparece com
/// uma interface do jogo aberta.
/// </summary>
internal static class Marcador
{
    private static GameObject _go;
    private static SpriteRenderer _sr;
    private static float _t;

    /// <summary>
    /// The pivot is at the bottom centre, so the narrow tip sits on the anchor point. At 160 pixels
    /// per unit, the 64 px sprite is 0.4 world units wide.
    /// </summary>
    private static Sprite Seta()
    {
        var tx = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        var px = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // uma seta de perfil: ponta estreita embaixo, base larga em cima
                float u = y / 63f, larg = u * 0.50f;
                float borda = larg - Mathf.Abs(x / 63f - 0.5f);
                Color32 c = new(0, 0, 0, 0);
                // Rows above 92% stay clear. The inner 0.06 band and the rows outside 10% to 86%
                // get the dark outline colour.
                if (u < 0.92f && borda > 0f)
                    c = borda > 0.06f && u > 0.10f && u < 0.86f
                        ? new Color32(255, 214, 51, 255)
                        : new Color32(40, 30, 10, 255);
                px[y * 64 + x] = c;
            }
        tx.SetPixels32(px);
        // The texture is made unreadable after upload, so its pixels cannot be set again.
        tx.Apply(false, true);
        return Sprite.Create(tx, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0f), 160f);
    }

    public static void Quadro(PlayerControl eu, Vector3 olho)
    {
        Vector3? alvo = null;
        try
        {
            if (DestroyableSingleton<HudManager>.InstanceExists && !PrimeiraPessoa.UiAberta(eu))
            {
                // só o alvo atual do botão USAR
                var b = DestroyableSingleton<HudManager>.Instance.UseButton;
                var t = b != null ? b.currentTarget : null;
                var c = t?.TryCast<Component>();
                if (c != null) alvo = c.transform.position;
            }
        }
        catch { }
        if (alvo == null) { Esconder(); return; }
        // The marker is built once and kept across scene loads; only Destruir drops it.
        if (_go == null)
        {
            _go = Espaco.Objeto("JalveTro_Marcador");
            Object.DontDestroyOnLoad(_go);
            _sr = _go.AddComponent<SpriteRenderer>();
            _sr.sprite = Seta();
            _sr.sharedMaterial = Materiais.Sprite(Color.white, "JalveTro_Marcador");
            _sr.sortingOrder = 30000;
        }
        if (!_go.activeSelf) _go.SetActive(true);
        _t += Time.unscaledDeltaTime;
        Vector2 ponto = alvo.Value;
        // se uma parede fica no caminho, a seta ancora na parede — sem
        // isso ela flutua na frente dela, apontando para uma sala vizinha
        try
        {
            var do_jogador = (Vector2)eu.transform.position;
            var palpite = Compat12.Linecast(do_jogador, ponto, Constants.ShipOnlyMask);
            // The point is pulled 0.18 units back toward the player, so the marker stays on the
            // player's side of the wall.
            if (palpite.collider != null) ponto = palpite.point + (do_jogador - ponto).normalized * 0.18f;
        }
        catch { }
        // The marker bobs 0.06 around its height, with a period of about 1.57 s.
        Vector3 pos = Espaco.P(ponto, 0.95f + Mathf.Sin(_t * 4f) * 0.06f);
        // Only yaw is used. A near-zero flat vector keeps the last rotation.
        Vector3 olhar = pos - olho; olhar.y = 0f;
        _go.transform.position = pos;
        if (olhar.sqrMagnitude > 1e-6f)
            _go.transform.rotation = Quaternion.LookRotation(olhar.normalized, Vector3.up);
    }

    public static void Esconder()
    {
        if (_go != null && _go.activeSelf) _go.SetActive(false);
    }

    public static void Destruir()
    {
        if (_go != null) Espaco.Destruir(_go);
        _go = null; _sr = null;
    }
}
