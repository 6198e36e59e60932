/*
 * Draws a floating on-screen joystick, a ring with a knob, as two sprite renderers under the HUD.
 * Mostrar builds the object tree on its first call and rebuilds it if the HUD object it hangs from
 * is destroyed. On every call it places the ring at the origin and the knob at the finger,
 * converting screen pixels into UI-camera world units. Esconder only deactivates the tree. The
 * generated sprites are cached in static fields, so they are reused across rebuilds.
 */
using UnityEngine;

namespace JalveTro;

// Joystick flutuante de verdade: anel transparente + bolinha que segue o
// dedo enquanto se anda. Sprites proceduralmente (anel = borda semitransparente,
// bolinha = disco claro). Fica na camada do HUD (controle aparece por cima da
// cena, como os do jogo).
internal static class Analogico
{
    static GameObject _go;
    static SpriteRenderer _anel, _bola;
    static Sprite _sAnel, _sBola;

    static Sprite Circulo(int lado, bool anel)
    {
        var tex = new Texture2D(lado, lado, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear
        };
        var px = new Color32[lado * lado];
        float c = (lado - 1) / 2f;
        for (int y = 0; y < lado; y++)
            for (int x = 0; x < lado; x++)
            {
                // r is the distance from the centre as a fraction of the radius; with lado 128, c
                // is 63.5, so a pixel at x=0, y=63.5 gives r=1.
                float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                float a;
                // Ring alpha is about 0.75 in the band from r 0.86 to 1, with edges about 1/30
                // wide, plus a 0.12 fill everywhere inside r 1.
                if (anel)
                    a = Mathf.Clamp01((1f - r) * 30f) * Mathf.Clamp01((r - 0.86f) * 30f) * 0.75f
                      + Mathf.Clamp01((1f - r) * 30f) * 0.12f; // leve preenchimento interno
                else
                    a = Mathf.Clamp01((1f - r) * 20f) * 0.8f;
                byte b = (byte)(anel ? 0xFF : 0xEB);
                px[y * lado + x] = new Color32(b, b, b, (byte)(a * 255f));
            }
        tex.SetPixels32((Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>)px);
        tex.Apply(false, true); // imutável
        // pixelsPerUnit equals lado, so each sprite is exactly one world unit wide and localScale
        // sets its world size directly.
        return Sprite.Create(tex, new Rect(0, 0, lado, lado), new Vector2(0.5f, 0.5f), lado);
    }

    public static void Mostrar(Vector2 origem, Vector2 dedo, float raioPx)
    {
        // Any failure is swallowed, so the joystick just does not appear for that frame.
        try
        {
            if (!DestroyableSingleton<HudManager>.InstanceExists) return;
            var h = DestroyableSingleton<HudManager>.Instance;
            var cam = h.UICamera;
            if (cam == null) return;
            if (_go == null)
            {
                _go = new GameObject("JalveTro_Analogico") { layer = LayerMask.NameToLayer("UI") };
                _go.transform.SetParent(h.transform, false);
                _sAnel ??= Circulo(128, true);
                _sBola ??= Circulo(64, false);
                var a = new GameObject("anel") { layer = _go.layer };
                a.transform.SetParent(_go.transform, false);
                _anel = a.AddComponent<SpriteRenderer>();
                _anel.sprite = _sAnel;
                _anel.sortingOrder = 400;
                var b = new GameObject("bola") { layer = _go.layer };
                b.transform.SetParent(_go.transform, false);
                _bola = b.AddComponent<SpriteRenderer>();
                _bola.sprite = _sBola;
                _bola.sortingOrder = 401;
            }
            if (!_go.activeSelf) _go.SetActive(true);
            float z = h.transform.position.z - 2f;
            // An orthographic camera shows 2*orthographicSize units vertically; size 3 at 1080 px
            // gives about 0.0056 units per pixel, and Max(1) avoids dividing by zero.
            float escala = cam.orthographicSize * 2f / Mathf.Max(1, Screen.height); // 1 px = escala unidades
            Vector3 o = cam.ScreenToWorldPoint(new Vector3(origem.x, origem.y, 0));
            o.z = z;
            Vector3 p = cam.ScreenToWorldPoint(new Vector3(dedo.x, dedo.y, 0));
            // The knob sits slightly nearer the camera than the ring and also has the higher
            // sortingOrder, so it draws on top.
            p.z = z - 0.01f;
            _anel.transform.position = o;
            // The ring's diameter is 2*raioPx pixels, while the knob's is 0.9*raioPx, about 45% of
            // the ring.
            _anel.transform.localScale = Vector3.one * (raioPx * 2f * escala);
            _bola.transform.position = p;
            _bola.transform.localScale = Vector3.one * (raioPx * 0.9f * escala);
        }
        catch { }
    }

    public static void Esconder()
    {
        if (_go != null && _go.activeSelf) _go.SetActive(false);
    }
}
