/*
 * Draws a crosshair on the HUD: a dot plus a left and a right arc, built from textures generated
 * in code and parented under the HUD. Quadro is meant to run every frame; on first use it creates
 * the pieces, then hides them while a game UI is open, centres them on screen, eases their size
 * toward 1.35 when on a target, and sets each arc's colour and alpha from its own flag. Esconder
 * only deactivates the pieces so they can be reused.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace JalveTro;

// mira em dois "C" que cresce e fica verde quando há um alvo na mira.
internal static class Mira
{
    private static GameObject _go;
    private static SpriteRenderer _ponto, _e, _d;
    private static float _escala = 1f;

    /// <summary>
    /// Alpha forms a ring of radius 26 px. Only pixels more than 6 px to the chosen side of centre
    /// and within 18 px vertically are kept, which leaves a "C" shape.
    /// </summary>
    private static Sprite Arco(bool esquerda)
    {
        var t = new Texture2D(64, 64, TextureFormat.ARGB32, false) { hideFlags = HideFlags.HideAndDontSave };
        t.filterMode = FilterMode.Bilinear;
        var px = new Il2CppStructArray<Color32>(64 * 64);
        for (var y = 0; y < 64; y++)
        {
            for (var x = 0; x < 64; x++)
            {
                float dx = x + 0.5f - 32, dy = y + 0.5f - 32;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                // The ring fades out linearly over 2.2 px on each side of radius 26; for example,
                // a pixel at d = 27.1 gets alpha 1 - 1.1/2.2 = 0.5.
                float anel = Mathf.Clamp01(1f - Mathf.Abs(d - 26f) / 2.2f);
                bool lado = esquerda ? dx < -6f : dx > 6f;
                // só a faixa do anel perto do meio na vertical fica visível
                float ang = Mathf.Abs(dy) < 18f ? 1f : 0f;
                px[y * 64 + x] = new Color32(255, 255, 255, (byte)(255 * (lado ? anel * ang : 0f)));
            }
        }
        t.SetPixels32(px);
        t.Apply(false, true);
        // At 64 pixels per unit the sprite is one world unit wide, so localScale equals its world
        // size.
        return Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64);
    }

    private static Sprite PontoS()
    {
        var t = new Texture2D(16, 16, TextureFormat.ARGB32, false) { hideFlags = HideFlags.HideAndDontSave };
        t.filterMode = FilterMode.Bilinear;
        var px = new Il2CppStructArray<Color32>(256);
        for (var y = 0; y < 16; y++)
            for (var x = 0; x < 16; x++)
            {
                float dx = x + 0.5f - 8, dy = y + 0.5f - 8;
                // The dot is fully opaque out to radius 4.5 px and fades to transparent at 5.5 px.
                float d = Mathf.Clamp01(5.5f - Mathf.Sqrt(dx * dx + dy * dy));
                px[y * 16 + x] = new Color32(255, 255, 255, (byte)(255 * d));
            }
        t.SetPixels32(px);
        t.Apply(false, true);
        return Sprite.Create(t, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 16);
    }

    /// <summary>
    /// _go must already exist, because each piece copies its layer and is parented under it.
    /// </summary>
    private static SpriteRenderer Peca(Sprite s, string n, int ordem)
    {
        var go = new GameObject(n) { layer = _go.layer };
        go.transform.SetParent(_go.transform, false);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = s;
        sr.sortingOrder = ordem;
        return sr;
    }

    public static void Quadro(bool ui, bool noAlvo, bool eLivre, bool dLivre, Color corD, bool carregada, float dt)
    {
        try
        {
            if (!DestroyableSingleton<HudManager>.InstanceExists) return;
            var hud = DestroyableSingleton<HudManager>.Instance;
            var cam = hud.UICamera;
            if (cam == null) return;
            if (_go == null)
            {
                _go = new GameObject("JalveTro_Mira");
                _go.layer = LayerMask.NameToLayer("UI");
                _go.transform.SetParent(hud.transform, false);
                _ponto = Peca(PontoS(), "ponto", 420);
                _e = Peca(Arco(true), "e", 421);
                _d = Peca(Arco(false), "d", 421);
            }
            bool mostrar = !ui;
            if (_go.activeSelf != mostrar) _go.SetActive(mostrar);
            if (!mostrar) return;

            // centro da tela em unidades de mundo, no plano do HUD
            float mundoPorPx = cam.orthographicSize * 2f / Mathf.Max(1, Screen.height);
            Vector3 centro = cam.ScreenToWorldPoint(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0));
            _go.transform.position = new Vector3(centro.x, centro.y, hud.transform.position.z - 2f);

            // Exponential easing: at dt = 1/60 it moves 20% of the remaining gap per frame, and
            // any dt of 1/12 s or more snaps straight to the target.
            _escala = Mathf.Lerp(_escala, noAlvo ? 1.35f : 1f, Mathf.Clamp01(dt * 12f));
            // The radius is 4.5% of screen height; at 1080 px that is 48.6 px, times the current
            // scale.
            float raio = Screen.height * 0.045f * mundoPorPx * _escala;
            _e.transform.localScale = _d.transform.localScale = Vector3.one * raio;
            _ponto.transform.localScale = Vector3.one * Screen.height * 0.012f * mundoPorPx;

            var verde = new Color(0.4f, 1f, 0.5f);
            _ponto.color = noAlvo ? verde : new Color(1f, 1f, 1f, 0.85f);
            var ce = noAlvo ? verde : Color.white;
            ce.a = eLivre ? 0.9f : 0.25f;
            // com item na mão o "C" direito pisca
            var cd = carregada ? Color.Lerp(corD, Color.white, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 18f)) : corD;
            cd.a = dLivre ? 0.95f : 0.25f;
            _e.color = ce;
            _d.color = cd;
        }
        catch { }
    }

    public static void Esconder()
    {
        if (_go != null && _go.activeSelf) _go.SetActive(false);
    }
}
