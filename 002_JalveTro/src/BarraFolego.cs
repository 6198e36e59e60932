using UnityEngine;

namespace JalveTro;

/// <summary>
/// A barra do folego da corrida, embaixo no meio da tela: uma tira fina com três faixas
/// (borda, fundo, o enchimento do folego), de amarelo a verde conforme enche e vermelha quando
/// cansado, e some depois de um tempo cheia. As faixas são um Sprite branco de cor inteira,
/// pintado pela cor de cada SpriteRenderer.
/// </summary>
internal static class BarraFolego
{
    static GameObject _go;
    static SpriteRenderer _borda, _fundo, _cheio;
    /// <summary>
    /// It starts past the 1 s window, so a full bar begins hidden instead of showing for a second.
    /// </summary>
    static float _cheioHa = 9f; // desde que o folego encheu de vez (a barra some só depois de um tempo cheia)
    static float _alfa; // a visibilidade da barra (aparece e some aos poucos), sem mexer nas cores
    // um quadrado branco de 4x4, cor inteira
    static Sprite Branco()
    {
        // HideAndDontSave keeps the generated texture out of scene saving and unloading.
        var tx = new Texture2D(4, 4, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point };
        var pxs = new Color32[16];
        for (int i = 0; i < 16; i++) pxs[i] = new Color32(255, 255, 255, 255);
        tx.SetPixels32(pxs);
        tx.Apply(false, true); // não legível e salva a textura na placa de vídeo
        // 4 px at 4 pixels per unit makes the sprite 1×1 unit, so localScale below is the size in
        // UI units.
        return Sprite.Create(tx, new Rect(0f, 0f, 4f, 4f), new Vector2(0f, 0.5f), 4f); // pivô no meio da esquerda: cresce só pra direita
    }

    static SpriteRenderer Faixa(Sprite s, string n, int ordem)
    {
        var go = new GameObject(n) { layer = _go.layer };
        go.transform.SetParent(_go.transform, false);
        var r = go.AddComponent<SpriteRenderer>();
        r.sprite = s; r.sortingOrder = ordem;
        return r;
    }

    public static void Quadro(float f, bool cansado, bool ui, float dt)
    {
        try
        {
            if (!DestroyableSingleton<HudManager>.InstanceExists) return;
            var hud = DestroyableSingleton<HudManager>.Instance;
            // na câmera de UI as medidas saem certas em qualquer janela
            var cam = hud.UICamera;
            if (cam == null) return;
            if (_go == null)
            {
                var branco = Branco();
                _go = new GameObject("JalveTro_Folego") { layer = LayerMask.NameToLayer("UI") };
                _go.transform.SetParent(hud.transform, false);
                _borda = Faixa(branco, "borda", 405);
                _fundo = Faixa(branco, "fundo", 406);
                _cheio = Faixa(branco, "cheio", 407);
            }
            // ela some so depois de um tempo com o folego cheio: enquanto enche mostra, fica
            // cheia 1s, e some em 0,3s; na UI dos itens nao aparece nunca
            _cheioHa = f < 0.999f ? 0f : _cheioHa + dt;
            float w = (!ui && (f < 0.999f || _cheioHa < 1f)) ? 1f : 0f;
            // At 3 per second, a fade from 0 to 1 takes about 0.33 s.
            _alfa = Mathf.MoveTowards(_alfa, w, dt * 3f); // aparece e some em 0,3s
            bool ligado = _alfa > 0.01f;
            if (_go.activeSelf != ligado) _go.SetActive(ligado);
            if (!ligado) return;
            // 1 px em unidade de UI
            float uni = cam.orthographicSize * 2f / Mathf.Max(1, Screen.height);
            // a largura de 1/4 da tela, medida em unidade de UI
            float larg = Screen.width * 0.24f * uni, alt = Screen.height * 0.016f * uni, fino = Screen.height * 0.004f * uni;
            // embaixo, no meio da tela
            var pos = cam.ScreenToWorldPoint(new Vector3(Screen.width * 0.5f, Screen.height * 0.165f, 0f));
            float z = hud.transform.position.z - 2f, x0 = pos.x - larg * 0.5f;
            // With the pivot at the left, the border starts one fino further left and is 2·fino
            // larger each way to frame the bar.
            _borda.transform.position = new Vector3(x0 - fino, pos.y, z);
            _borda.transform.localScale = new Vector3(larg + 2f * fino, alt + 2f * fino, 1f);
            // Each layer sits slightly lower in z, alongside its higher sorting order.
            _fundo.transform.position = new Vector3(x0, pos.y, z - 0.01f);
            _fundo.transform.localScale = new Vector3(larg, alt, 1f);
            _cheio.transform.position = new Vector3(x0, pos.y, z - 0.02f);
            // Clamped so stamina outside 0–1 never draws past the frame or inverted.
            _cheio.transform.localScale = new Vector3(larg * Mathf.Clamp01(f), alt, 1f);
            var cor = cansado ? new Color(0.95f, 0.30f, 0.25f)
                : Color.Lerp(new Color(1f, 0.78f, 0.20f), new Color(0.35f, 0.95f, 0.55f), Mathf.Clamp01((f - 0.15f) / 0.5f));
            _borda.color = new Color(0.03f, 0.03f, 0.04f, 0.9f * _alfa);
            _fundo.color = new Color(0.16f, 0.17f, 0.20f, 0.85f * _alfa);
            cor.a = _alfa;
            _cheio.color = cor;
        }
        catch { }
    }

    public static void Esconder()
    {
        if (_go != null && _go.activeSelf) _go.SetActive(false);
        _alfa = 0f; // a próxima aparição começa do zero
    }
}
