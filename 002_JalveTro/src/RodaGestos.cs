/*
 * Draws a four-sector gesture wheel in the HUD and turns a release into a gesture. Abrir fixes the
 * center, clamped so the wheel fits on screen, and the radius. Dedo sets the pointer from an
 * absolute touch point, while Mouse adds deltas, and both clamp it to the radius. Quadro, called
 * per frame, builds the sprites once under the HudManager, lays them out and picks the sector
 * nearest the pointer's direction. Soltar fires the gesture that Quadro last selected and closes
 * the wheel.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalveTro;

// Roda de gestos: abre num ponto da tela, o ponteiro escolhe um dos quatro setores e soltar faz o gesto
internal static class RodaGestos
{
    /// <summary>
    /// Index-aligned with Nomes and Dir: sector i has gesture Ordem[i], label Nomes[i] and
    /// direction Dir[i] (up, right, down, left).
    /// </summary>
    private static readonly Gesto[] Ordem = { Gesto.Tchau, Gesto.Joinha, Gesto.Apontar, Gesto.Palmas };
    private static readonly string[] Nomes = { "TCHAU", "JOINHA", "APONTAR", "PALMAS" };
    private static readonly Vector2[] Dir = { Vector2.up, Vector2.right, Vector2.down, Vector2.left };

    /// <summary>
    /// Center in screen pixels; the pointer is an offset from it, also in pixels.
    /// </summary>
    private static Vector2 _centro;
    private static Vector2 _ponteiro;
    private static float _raioPx;
    /// <summary>
    /// -1 means no sector is chosen.
    /// </summary>
    private static int _sel = -1;

    private static GameObject _go;
    private static SpriteRenderer _fundo;
    private static SpriteRenderer _seta;
    private static Sprite _disco;
    private static readonly SpriteRenderer[] _pads = new SpriteRenderer[4];
    private static readonly SpriteRenderer[] _icones = new SpriteRenderer[4];
    private static readonly TextMeshPro[] _nomes = new TextMeshPro[4];

    public static bool Aberta { get; private set; }

    public static void Abrir(Vector2 centroTela)
    {
        Aberta = true;
        _centro = centroTela;
        _ponteiro = Vector2.zero;
        _sel = -1;
        // E.g. a 1080 px tall screen gives a 183.6 px radius and a 229.5 px margin from each edge.
        _raioPx = Screen.height * 0.17f;
        float margem = _raioPx * 1.25f;
        _centro.x = Mathf.Clamp(_centro.x, margem, Screen.width - margem);
        _centro.y = Mathf.Clamp(_centro.y, margem, Screen.height - margem);
    }

    public static void Dedo(Vector2 tela)
    {
        // Touch input sets the pointer to the finger's offset from the center.
        if (Aberta) _ponteiro = Vector2.ClampMagnitude(tela - _centro, _raioPx);
    }

    public static void Mouse(Vector2 delta)
    {
        // Mouse input accumulates movement, so the pointer drifts relative to where it was.
        if (Aberta) _ponteiro = Vector2.ClampMagnitude(_ponteiro + delta, _raioPx);
    }

    public static void Soltar()
    {
        if (!Aberta) return;
        // Releasing inside the central dead zone just closes the wheel.
        if (_sel >= 0)
        {
            Maos.Gesto(Ordem[_sel]);
            BotoesToque.Clique();
        }
        Fechar();
    }

    public static void Fechar()
    {
        Aberta = false;
        _sel = -1;
        // Objects are hidden, not destroyed, and are reused on the next opening.
        if (_go != null && _go.activeSelf) _go.SetActive(false);
    }

    // disco branco de 128 px com uma borda escura fina
    private static Sprite Disco()
    {
        if (_disco != null) return _disco;
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        tex.filterMode = FilterMode.Bilinear;
        var px = new Il2CppStructArray<Color32>(128 * 128);
        const float meio = 63.5f;
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                // r is the distance from the center normalized to the radius, so the edge is at 1.
                float r = Mathf.Sqrt((x - meio) * (x - meio) + (y - meio) * (y - meio)) / meio;
                // Alpha falls from 1 to 0 over the last 1/40 of the radius, giving a soft edge.
                float alfa = Mathf.Clamp01((1f - r) * 40f);
                // Pixels with r above 0.9125 get tone 10, which forms the thin dark ring.
                byte tom = (byte)(Mathf.Clamp01((r - 0.9f) * 40f) > 0.5f ? 10 : 255);
                px[y * 128 + x] = new Color32(tom, tom, tom, (byte)(alfa * 255f));
            }
        }
        tex.SetPixels32(px);
        // No mipmaps are made, and the CPU copy of the pixels is released after upload.
        tex.Apply(false, true);
        // 128 pixels per unit makes the sprite one world unit wide, so its scale equals its
        // diameter.
        _disco = Sprite.Create(tex, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 128f);
        return _disco;
    }

    public static void Quadro(bool ui)
    {
        // Creates a child of _go on its layer with the given sprite and sorting order. Orders
        // 420–426 stack the background, pads, icons, labels and pointer.
        SpriteRenderer Peca(string nome, Sprite sprite, int ordem)
        {
            var obj = new GameObject(nome) { layer = _go.layer };
            obj.transform.SetParent(_go.transform, false);
            var sr = obj.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sortingOrder = ordem;
            return sr;
        }

        if (!Aberta) return;
        // While another UI is active, the wheel closes instead of drawing.
        if (ui)
        {
            Fechar();
            return;
        }
        try
        {
            if (!DestroyableSingleton<HudManager>.InstanceExists) return;
            var hud = DestroyableSingleton<HudManager>.Instance;
            var cam = hud.UICamera;
            if (cam == null) return;

            // Built on first draw, after the HudManager exists, and kept afterwards.
            if (_go == null)
            {
                _go = new GameObject("JalveTro_RodaGestos");
                _go.layer = LayerMask.NameToLayer("UI");
                _go.transform.SetParent(hud.transform, false);
                _fundo = Peca("fundo", Disco(), 420);
                _seta = Peca("ponteiro", Disco(), 426);

                // Labels copy the font and outline of the use button's text when it can be found.
                TextMeshPro modelo = null;
                try
                {
                    var usar = hud.UseButton;
                    if (usar != null) modelo = usar.GetComponentInChildren<TextMeshPro>(true);
                }
                catch { }

                var icones = new Func<Sprite>[] { Icones.Gesto, Icones.Joinha, Icones.Apontar, Icones.Palmas };
                for (int i = 0; i < 4; i++)
                {
                    _pads[i] = Peca("pad" + i, Disco(), 421);
                    _icones[i] = Peca("icone" + i, icones[i](), 422);
                    var objNome = new GameObject("nome" + i) { layer = _go.layer };
                    var texto = objNome.AddComponent<TextMeshPro>();
                    if (modelo != null)
                    {
                        texto.font = modelo.font;
                        texto.fontSharedMaterial = modelo.fontSharedMaterial;
                        texto.color = modelo.color;
                        texto.outlineWidth = modelo.outlineWidth;
                        texto.outlineColor = modelo.outlineColor;
                    }
                    texto.text = Nomes[i];
                    texto.alignment = TextAlignmentOptions.Center;
                    texto.enableWordWrapping = false;
                    texto.sortingOrder = 423;
                    objNome.transform.SetParent(_go.transform, false);
                    _nomes[i] = texto;
                }
            }
            if (!_go.activeSelf) _go.SetActive(true);

            // World units per pixel for the orthographic UI camera, e.g. orthographicSize 3 on a
            // 1080 px screen gives 6/1080.
            float escala = cam.orthographicSize * 2f / Mathf.Max(1, Screen.height);
            float raio = _raioPx * escala;
            Vector3 pos = cam.ScreenToWorldPoint(new Vector3(_centro.x, _centro.y, 0f));
            // Placed 3 units below the HUD's z.
            pos.z = hud.transform.position.z - 3f;
            _go.transform.position = pos;

            _fundo.transform.localScale = Vector3.one * raio * 2.1f;
            _fundo.color = new Color(0.06f, 0.07f, 0.09f, 0.62f);

            _sel = -1;
            // A selection needs the pointer beyond 28% of the radius. The sector with the largest
            // dot product wins, e.g. pointer (10, −100) picks down.
            if (_ponteiro.magnitude > _raioPx * 0.28f)
            {
                float melhor = -2f;
                for (int i = 0; i < 4; i++)
                {
                    float dot = Vector2.Dot(_ponteiro.normalized, Dir[i]);
                    if (dot > melhor)
                    {
                        melhor = dot;
                        _sel = i;
                    }
                }
            }

            // Pads sit at 62% of the radius, are 0.62 radius wide, and grow by 18% when selected.
            float tam = raio * 0.62f;
            for (int i = 0; i < 4; i++)
            {
                bool escolhido = i == _sel;
                Vector3 lugar = Dir[i] * raio * 0.62f;
                _pads[i].transform.localPosition = lugar + new Vector3(0f, 0f, 0.01f);
                _pads[i].transform.localScale = Vector3.one * tam * (escolhido ? 1.18f : 1f);
                _pads[i].color = escolhido ? new Color(0.3f, 0.83f, 0.46f, 0.95f) : new Color(1f, 1f, 1f, 0.25f);
                _icones[i].transform.localPosition = lugar + new Vector3(0f, tam * 0.08f, 0f);
                _icones[i].transform.localScale = Vector3.one * tam * (escolhido ? 0.95f : 0.82f);
                _nomes[i].transform.localPosition = lugar + new Vector3(0f, -tam * 0.52f, -0.01f);
                _nomes[i].fontSize = 1.6f;
                _nomes[i].transform.localScale = Vector3.one * (escolhido ? 1.12f : 1f);
            }

            // The pointer dot follows the pixel offset converted to world units, drawn slightly in
            // front.
            _seta.transform.localPosition = (Vector3)(_ponteiro * escala) + new Vector3(0f, 0f, -0.02f);
            _seta.transform.localScale = Vector3.one * raio * 0.14f;
            _seta.color = new Color(1f, 1f, 1f, 0.9f);
        }
        catch { }
    }
}
