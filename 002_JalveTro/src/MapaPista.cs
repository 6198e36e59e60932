/*
 * Draws the claw course on top of the game's own map while that map is open, and gives the
 * impostor clickable sabotage buttons there. Quadro runs every frame. It counts down the cooldown
 * between sabotages, reads Pista.Marcas(), and places one pooled, tinted sprite per mark. Each
 * mark's position and size are divided by the ship's MapScale. The sprites are rasterised once
 * from small shape functions. Every object hangs under one root parented to the map, and that root
 * is rebuilt whenever the map transform changes. The buttons call Pista.Sabotar and then start the
 * shared cooldown.
 */
using System;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace JalveTro;

// marcações da pista em cima do mapa da nave e os botões de sabotagem do impostor
internal static class MapaPista
{
    /// <summary>
    /// Root of all overlay objects. _pai remembers which map transform it was parented to, so a new
    /// map instance is detected by reference.
    /// </summary>
    private static GameObject _raiz;
    private static Transform _pai;
    /// <summary>
    /// Renderers reused by index: entry i shows the i-th mark of the current frame, and entries
    /// past the mark count are deactivated rather than destroyed.
    /// </summary>
    private static readonly System.Collections.Generic.List<SpriteRenderer> _pool = new();
    /// <summary>
    /// Built together by Preparar; a non-null _branco means all of them exist.
    /// </summary>
    private static Sprite _branco, _circulo, _mao, _raio, _estrela, _plugue, _gangorra, _cadeado, _botao;
    /// <summary>
    /// Seconds left before another sabotage is allowed. It is set to Espera after a successful
    /// sabotage and only decreases in Quadro.
    /// </summary>
    private static float _espera;

    /// <summary>
    /// Coverage function over the square from -1 to 1 on both axes. Results are clamped per sample,
    /// so shapes built by adding overlapping boxes still count as fully covered.
    /// </summary>
    private delegate float Forma(float x, float y);   // 1 dentro, 0 fora, (-1,1)²

    /// <summary>
    /// Rasterises a shape into an L×L white texture whose alpha is the coverage. Pixels per unit
    /// equals L, so the sprite is exactly one unit wide, and Quadro can use a mark's size directly
    /// as localScale.
    /// </summary>
    private static Sprite Desenhar(Forma f, int L = 48)
    {
        var t = new Texture2D(L, L, TextureFormat.ARGB32, false) { hideFlags = HideFlags.HideAndDontSave };
        t.filterMode = FilterMode.Bilinear;
        t.wrapMode = TextureWrapMode.Clamp;
        var px = new Il2CppStructArray<Color32>(L * L);
        for (var y = 0; y < L; y++)
            for (var x = 0; x < L; x++)
            {
                // 2x2 amostras para a borda sair lisa
                float a = 0f;
                // Samples at 0.25 and 0.75 of each pixel on both axes. For pixel x=0 with L=48 the
                // first sample maps to (0.25/48)*2-1 ≈ -0.99.
                for (var i = 0; i < 4; i++)
                    a += Mathf.Clamp01(f((x + 0.25f + 0.5f * (i % 2)) / L * 2f - 1f, (y + 0.25f + 0.5f * (i / 2)) / L * 2f - 1f));
                // Alpha is the fraction of the four samples inside: two inside gives 255*2/4 =
                // 127.
                px[y * L + x] = new Color32(255, 255, 255, (byte)(255 * a / 4f));
            }
        t.SetPixels32(px);
        // Uploads without mipmaps and makes the texture no longer readable, so the CPU copy of the
        // pixels is released.
        t.Apply(false, true);
        return Sprite.Create(t, new Rect(0, 0, L, L), new Vector2(0.5f, 0.5f), L);
    }

    /// <summary>
    /// Returns 1 or 0 so shapes can be combined by adding them.
    /// </summary>
    private static float Caixa(float x, float y, float x0, float y0, float x1, float y1)
        => x >= x0 && x <= x1 && y >= y0 && y <= y1 ? 1f : 0f;

    private static float Disco(float x, float y, float cx, float cy, float r)
        => (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r ? 1f : 0f;

    // distância do ponto (px, py) ao segmento de a até b
    private static float Seg(float ax, float ay, float bx, float by, float px, float py)
    {
        float dx = bx - ax, dy = by - ay;
        float qx = px - ax, qy = py - ay;
        // t is the projection of the point onto the segment, clamped to [0,1], so points beyond
        // either end measure to that endpoint.
        float t = Mathf.Clamp01((qx * dx + qy * dy) / (dx * dx + dy * dy));
        float ex = qx - dx * t, ey = qy - dy * t;
        return Mathf.Sqrt(ex * ex + ey * ey);
    }

    private static void Preparar()
    {
        // Everything is built once; later calls return immediately.
        if (_branco != null) return;
        // Plain 8-pixel square, used for every rectangular mark (holes, plank, barriers, doors)
        // and for unknown icon names.
        _branco = Desenhar((x, y) => 1f, 8);
        _circulo = Desenhar((x, y) => Disco(x, y, 0, 0, 0.95f));
        // mão vista de cima: palma arredondada e quatro dedos. o polegar fica embaixo (y pequeno)
        _mao = Desenhar((float x, float y) =>
        {
            // Palm is an ellipse centred at (0,-0.3) with radii 0.42 across and 0.38 up.
            float px = x / 0.42f, py = (y + 0.3f) / 0.38f;
            if (px * px + py * py < 1f) return 1f;
            // Each finger is a capsule of radius 0.085 from y=-0.15 up to its own tip height.
            float[] dx = { -0.3f, -0.1f, 0.1f, 0.3f }, dy = { 0.42f, 0.62f, 0.56f, 0.36f };
            for (var i = 0; i < 4; i++)
                if (Seg(dx[i], -0.15f, dx[i], dy[i], x, y) < 0.085f) return 1f;
            if (Seg(-0.32f, -0.35f, -0.68f, -0.02f, x, y) < 0.09f) return 1f;   // polegar
            return 0f;
        });
        // Bolt is the union of an upper slanted band, a horizontal middle bar and a lower slanted
        // band mirrored around the centre.
        _raio = Desenhar((float x, float y) =>
        {
            // faísca em zigue-zague
            bool cima = y > 0f && y < 0.95f && x > -0.35f + y * 0.5f - 0.2f && x < -0.35f + y * 0.5f + 0.2f && x < 0.45f;
            bool meio = y > -0.12f && y < 0.12f && x > -0.45f && x < 0.45f;
            bool baixo = y < 0f && y > -0.95f && x > 0.35f + y * 0.5f - 0.2f && x < 0.35f + y * 0.5f + 0.2f && x > -0.45f;
            return cima || meio || baixo ? 1f : 0f;
        });
        _estrela = Desenhar((float x, float y) =>
        {
            float ang = Mathf.Atan2(y, x), rr = Mathf.Sqrt(x * x + y * y);
            // The radius swings between 0.45 and 0.95. |cos(2.5·angle)| peaks every 72°, which
            // gives five points, and the cube sharpens them.
            float r = 0.45f + 0.5f * Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 2.5f)), 3f);
            return rr <= r ? 1f : 0f;
        });
        _plugue = Desenhar((float x, float y) =>
            Caixa(x, y, -0.5f, -0.6f, 0.5f, 0.25f) + Caixa(x, y, -0.32f, 0.25f, -0.14f, 0.85f)
            + Caixa(x, y, 0.14f, 0.25f, 0.32f, 0.85f) + Caixa(x, y, -0.12f, -0.95f, 0.12f, -0.6f));
        _gangorra = Desenhar((float x, float y) =>
        {
            // Rotates the sample by about 20° so the plank box is drawn tilted; the second term
            // adds a triangular stand under the centre.
            float xr = x * 0.94f + y * 0.34f, yr = -x * 0.34f + y * 0.94f;   // inclinada
            return Caixa(xr, yr, -0.95f, 0.05f, 0.95f, 0.25f) + (Mathf.Abs(x) < 0.5f * (-y + 0f) * 1.2f && y < 0 && y > -0.7f ? 1f : 0f);
        });
        _botao = Desenhar((float x, float y) =>
        {
            float d = Mathf.Sqrt(x * x + y * y);
            // Ring between radii 0.62 and 0.86 plus a solid disc below 0.42, with a transparent
            // gap between them.
            return d is > 0.62f and < 0.86f || d < 0.42f ? 1f : 0f;
        });
        _cadeado = Desenhar((float x, float y) =>
            Caixa(x, y, -0.6f, -0.9f, 0.6f, 0.1f) + (Disco(x, y, 0, 0.1f, 0.5f) > 0 && Disco(x, y, 0, 0.1f, 0.3f) == 0 && y > 0.1f ? 1f : 0f));
    }

    /// <summary>
    /// Map from mark type to sprite. Types with no entry here fall back to the white square and
    /// show as rectangles tinted by the mark colour.
    /// </summary>
    private static Sprite Icone(string tipo) => tipo switch
    {
        "botao" => _botao, "mao" => _mao, "raio" => _raio, "estrela" => _estrela,
        "plugue" => _plugue, "ponto" => _circulo, _ => _branco,
    };

    private static SpriteRenderer Peca(int i, int camada, int ordem)
    {
        // Grows the pool until index i exists. Layer and sorting order are only applied to objects
        // created in this call, so existing pool entries keep the values they were created with.
        while (_pool.Count <= i)
        {
            var go = new GameObject("JalveTro_MapaMarca" + _pool.Count) { layer = camada };
            go.transform.SetParent(_raiz.transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sortingOrder = ordem;
            _pool.Add(sr);
        }
        var r = _pool[i];
        // Re-shows an entry that an earlier frame with fewer marks had hidden.
        if (!r.gameObject.activeSelf) r.gameObject.SetActive(true);
        return r;
    }

    /// <summary>
    /// Any exception while reading the local player's role reads as not impostor.
    /// </summary>
    private static bool Impostor()
    {
        try
        {
            var me = PlayerControl.LocalPlayer.Data;
            return me != null && me.Role != null && me.Role.IsImpostor;
        }
        catch { return false; }
    }

    // os botões de sabotagem só aparecem para o impostor, com o mapa de sabotagem aberto
    private static void Sabotagens(MapBehaviour map, Pista pista, Func<Vector2, float, Vector3> mapa, int camada, int ordem)
    {
        bool emAtaque = false;
        // Buttons show only while the map's sabotage overlay is active in the hierarchy and the
        // local player is an impostor; an exception leaves them hidden.
        try { emAtaque = map.infectedOverlay != null && map.infectedOverlay.gameObject.activeInHierarchy && Impostor(); }
        catch { }
        foreach (var tipo in Pista.Sabotagens)
        {
            // Each button is created lazily per type, and again if its root was destroyed and
            // compares equal to null.
            if (!_botoes.TryGetValue(tipo, out var no) || no.raiz == null)
            {
                var raiz = new GameObject("JalveTro_Sabotagem_" + tipo);
                raiz.layer = camada;
                raiz.transform.SetParent(_raiz.transform, false);
                var fundoGo = new GameObject("fundo") { layer = camada };
                fundoGo.transform.SetParent(raiz.transform, false);
                var fundo = fundoGo.AddComponent<SpriteRenderer>();
                fundo.sprite = _circulo;
                fundo.sortingOrder = ordem;
                var iconeGo = new GameObject("icone") { layer = camada };
                iconeGo.transform.SetParent(raiz.transform, false);
                var icone = iconeGo.AddComponent<SpriteRenderer>();
                icone.sortingOrder = ordem + 1;
                // Icon per type; any type not listed gets the plug icon.
                icone.sprite = tipo == "rede" ? _raio : tipo == "gangorra" ? _gangorra
                    : tipo == "portoes" ? _cadeado : _plugue;
                iconeGo.transform.localScale = Vector3.one * 0.62f;
                no = (raiz, fundo, icone);
                _botoes[tipo] = no;
            }
            // Outside attack mode the button is hidden and no click is processed for it.
            if (no.raiz.activeSelf != emAtaque) no.raiz.SetActive(emAtaque);
            if (!emAtaque) continue;

            var onde = pista.OndeSabotagem(tipo);
            no.raiz.transform.localPosition = mapa(onde, -0.6f);
            // Size is 0.55*4.4 = 2.42 divided by the map scale, with the scale floored at 0.5. For
            // MapScale 4 that gives 0.605.
            float raio = 0.55f / Mathf.Max(0.5f, ShipStatus.Instance.MapScale) * 4.4f;
            no.raiz.transform.localScale = Vector3.one * raio;
            // A button is live only when the cooldown is over and Pista reports something to undo.
            bool pode = _espera <= 0f && pista.SabotagemFazSentido(tipo);
            // Brightness factor oscillating between 0.7 and 1.0 in unscaled time, so it keeps
            // pulsing while the game is paused.
            float pulsa = 0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 6f);
            no.fundo.color = pode ? new Color(0.85f * pulsa, 0.1f, 0.08f, 1f) : new Color(0.35f, 0.3f, 0.3f, 0.9f);
            no.icone.color = pode ? Color.white : new Color(0.7f, 0.7f, 0.7f, 0.8f);

            // TesteClicar simula o clique; fora disso vale o clique do mouse sobre o botão
            bool clicado = TesteClicar == tipo;
            if (!clicado && Input.GetMouseButtonDown(0))
            {
                try
                {
                    // Mouse position goes through the HUD's UI camera. A click hits when it falls
                    // within 1.05 times the background's horizontal half-width of the button
                    // centre.
                    var ponto = DestroyableSingleton<HudManager>.Instance.UICamera.ScreenToWorldPoint(Input.mousePosition);
                    float r = no.fundo.bounds.extents.x;
                    clicado = ((Vector2)ponto - (Vector2)no.raiz.transform.position).magnitude <= r * 1.05f;
                }
                catch { }
            }
            if (clicado)
            {
                // A pending test click is consumed whether or not the sabotage goes through.
                TesteClicar = null;
                if (pode)
                {
                    pista.Sabotar(tipo);
                    // Starts the shared cooldown that greys out every button.
                    _espera = Espera;
                    Plugin.Registro.LogInfo($"[fp] mapa: sabotagem {tipo} pelo mapa");
                }
                else
                {
                    Sons.Tocar("falha", 0.5f, 1f);
                    // Remaining cooldown is rounded up, so 12.3 s shows as 13 s; otherwise the
                    // message names the sabotage that has nothing to undo.
                    Aviso.Mostrar(_espera > 0f ? $"Sabotagem em espera: {Mathf.CeilToInt(_espera)} s" : $"{Pista.NomeSabotagem(tipo)}: nao tem o que sabotar agora");
                }
            }
        }
    }

    /// <summary>
    /// Button objects per sabotage type, emptied together with the pool in Destruir because their
    /// objects die with the root.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, (GameObject raiz, SpriteRenderer fundo, SpriteRenderer icone)> _botoes = new();

    /// <summary>
    /// Com o mapa do jogo aberto e a pista montada: uma marca por peça da pista (buracos, tábua,
    /// barreiras, portas em retângulo; alvos em ícone), na escala do mapa, e os botões de
    /// sabotagem. Conta a espera entre duas sabotagens mesmo com o mapa fechado.
    /// </summary>
    public static void Quadro(float dt)
    {
        // Counts down before any early return, so the cooldown advances with the map closed.
        if (_espera > 0f) _espera = Mathf.Max(0f, _espera - dt);
        var pista = Pista.Atual;
        MapBehaviour map = null;
        try { map = MapBehaviour.Instance; } catch { }
        // Without a track, a map instance or an open map, the overlay is hidden and nothing else
        // runs.
        if (pista == null || map == null || !map.IsOpen) { Esconder(); return; }
        Preparar();
        // When the map object changed, the old root and everything cached under it are discarded
        // before a new root is made on the new map.
        if (_raiz == null || _pai != map.transform)
        {
            Destruir();
            _pai = map.transform;
            _raiz = new GameObject("JalveTro_MapaPista") { layer = map.gameObject.layer };
            _raiz.transform.SetParent(_pai, false);
        }
        if (!_raiz.activeSelf) _raiz.SetActive(true);
        // o mapa do jogo desenha o ponto (x, y) da nave em (x, y) / MapScale
        float escala = Mathf.Max(0.01f, ShipStatus.Instance != null ? ShipStatus.Instance.MapScale : 1f);
        // Ship point to map-local point: with MapScale 4, (8,-4) lands at (2,-1). Scale is floored
        // at 0.01 and defaults to 1 without a ShipStatus.
        Vector3 Mapa(Vector2 g, float z) => new Vector3(g.x / escala, g.y / escala, z);
        int camada = map.gameObject.layer, ordem = 60;
        var marcas = pista.Marcas();
        for (int i = 0; i < marcas.Count; i++)
        {
            var m = marcas[i];
            var sr = Peca(i, camada, ordem);
            sr.sprite = Icone(m.Tipo);
            sr.color = m.Cor;
            sr.transform.localPosition = Mapa(m.Area.center, -0.5f);
            // Sprites are one unit wide, so the scale is the rect size in map units, e.g. a 2.4 by
            // 2.02 hole at scale 4 becomes 0.6 by 0.505.
            sr.transform.localScale = new Vector3(m.Area.width / escala, m.Area.height / escala, 1f);
        }
        // Pool entries beyond this frame's marks are hidden, not destroyed.
        for (int i = marcas.Count; i < _pool.Count; i++)
            if (_pool[i].gameObject.activeSelf) _pool[i].gameObject.SetActive(false);
        // Buttons sort above the marks: background at ordem+2, icon one higher.
        Sabotagens(map, pista, Mapa, camada, ordem + 2);
        // One-line status string for diagnostics.
        Diag = marcas.Count + " marcas" + (_espera > 0f ? ", sabotagem em " + Mathf.CeilToInt(_espera) + " s" : "");
    }

    public static void Esconder()
    {
        if (_raiz != null && _raiz.activeSelf) _raiz.SetActive(false);
    }

    private static void Destruir()
    {
        // Destroying the root also takes every pooled renderer and button, which is why both
        // caches are cleared just below.
        if (_raiz != null) Espaco.Destruir(_raiz);
        _raiz = null;
        _pai = null;
        _pool.Clear();
        _botoes.Clear();
    }

    /// <summary>
    /// Cooldown in seconds started after each successful sabotage from the map.
    /// </summary>
    public const float Espera = 20f;   // tempo entre duas sabotagens

    public static string Diag = "";
    /// <summary>
    /// When set to a sabotage type, the next frame in attack mode treats it as a click on that
    /// button, then resets it to null.
    /// </summary>
    public static string TesteClicar;
}
