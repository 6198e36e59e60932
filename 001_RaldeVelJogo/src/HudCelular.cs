/*
 * Draws the touch HUD as one dynamic mesh parented to the game HUD: three analog sticks, a hand
 * inside each, and the two-finger gesture markers. Criar builds the vertex buffers and a fixed
 * triangle list once. Desenhar then rewrites every vertex position and color each frame, in the
 * same order Criar laid them out. Screen pixels become the root's local space through an affine
 * map that Afim captures from the UI camera before any Local call. CirculosNaTela and Ancora
 * report the sticks' screen circles and anchors to other code.
 */
#nullable disable
using RaldeVel.Nucleo;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>
/// Desenha os analógicos de toque, as mãos dentro deles e o gesto de dois dedos
/// numa malha sobre o HUD do jogo.
/// </summary>
static partial class HudCelular
{
    static GameObject _raiz;
    static Mesh _mesh;
    static MeshRenderer _mr;
    static Il2CppStructArray<Vector3> _pts;
    static Il2CppStructArray<Color32> _cores;

    const int Seg = 28;
    /// <summary>
    /// Total vertex count set by Criar; _pts and _cores have exactly this length, and Desenhar must
    /// fill exactly this many.
    /// </summary>
    static int _n;
    static bool _mostrando;

    /// Entrada de toque desenhada por este HUD.
    public static readonly EntradaCelular Entrada = new EntradaCelular();
    static readonly MalhaDoBraco _mao = new MalhaDoBraco(Qualidade.Baixa, 0, false);

    /// círculos dos analógicos em coordenadas de tela (com folga), só enquanto o HUD está à mostra e há analógicos
    internal static void CirculosNaTela(System.Collections.Generic.List<(V2 C, float R)> lista)
    {
        // Drag-only mode hides the sticks, so it reports no circles even while the HUD is shown.
        if (!_mostrando || Ajustes.ModoToque.Value == ModoDeToque.Arrastar) return;
        foreach (Analogico an in new[] { Entrada.E, Entrada.D, Entrada.A })
        {
            // Sticks whose radius is 1 pixel or less are skipped; each listed radius gets 15%
            // slack, e.g. 100 becomes 115.
            if (an == null || an.Raio <= 1f) continue;
            lista.Add((an.Centro, an.Raio * 1.15f));
        }
    }

    public static GameObject Ancora(int i)
    {
        // An index outside 0..2, an empty slot or an inactive object all give null.
        GameObject a = (i >= 0 && i < 3) ? _ancoras[i] : null;
        if (a == null || !a.activeInHierarchy) return null;
        return a;
    }

    static readonly GameObject[] _ancoras = new GameObject[3];
    static Sprite _invisivel;

    /// <summary>A HUD de toque existe em Android ou, no PC, quando Ajustes.HudNoPc está ligado.</summary>
    public static bool Ligado
    {
        // Any exception while reading the platform or the setting counts as off.
        get { try { return Application.platform == RuntimePlatform.Android || Ajustes.HudNoPc.Value; } catch { return false; } }
    }

    static Vector3 _o, _ax, _ay; // ponto-base e os dois "por píxel de tela" dessa câmera

    static void Criar(HudManager hud)
    {
        // Only one root exists at a time; calling Criar again replaces the previous root and its
        // mesh.
        if (_raiz != null) { try { UnityEngine.Object.Destroy(_raiz); } catch { } }
        _raiz = new GameObject("RaldeVel_hudCelular");
        _raiz.layer = hud.gameObject.layer;
        _raiz.transform.SetParent(hud.transform, false);
        MeshFilter mf = _raiz.AddComponent<MeshFilter>();
        _mr = _raiz.AddComponent<MeshRenderer>();
        _mr.sharedMaterial = DesenhoDoBraco.MaterialComum();
        _mr.sortingOrder = 400;
        _mesh = new Mesh(); _mesh.MarkDynamic(); mf.mesh = _mesh;

        int per = Seg + 1;
        // With Seg 28, each circle takes 29 vertices (center plus 28 rim points), so the count is
        // 9×29 + 4×hand points + 6×29 = 435 + 4×NumPontos.
        _n = 3 * (3 * per) + 4 * _mao.NumPontos + 6 * per;
        _pts = new Il2CppStructArray<Vector3>(_n);
        _cores = new Il2CppStructArray<Color32>(_n);

        var tris = new System.Collections.Generic.List<int>();
        int v = 0;
        // 3 círculos por analógico: aro, fundo e pino
        for (int k = 0; k < 3; k++)
            for (int r = 0; r < 3; r++)
            {
                int b = v; v += per;
                // Triangle fan: the center b joins each pair of neighbouring rim points, and the
                // modulo closes the last slice back to the first rim point.
                for (int i = 0; i < Seg; i++) { tris.Add(b); tris.Add(b + 1 + i); tris.Add(b + 1 + ((i + 1) % Seg)); }
            }
        // quatro mãos: uma em cada analógico de braço e duas no triplo; os pontos são recalculados a cada desenho
        var pseBase = new PoseDesenho
        {
            Ombro = new V2(0f, -1f), C1 = new V2(0f, -0.66f), C2 = new V2(0f, -0.33f), Mao = V2.Zero,
            DirMao = new V2(0f, 1f), Escala = 1f, Lado = 1, Virada = 1f, SombraDir = new V2(0.5f, -0.86f),
        };
        // Builds the hand once on a neutral pose only to read its triangle topology. Every later
        // Montar must keep the same point count and triangles, because this list is never rebuilt.
        _mao.Montar(Ajustes.Perfil, pseBase);
        // Hand triangle indices are relative to the hand's first vertex, so they are offset by v
        // for each of the four copies.
        for (int m = 0; m < 4; m++) { foreach (int i in _mao.Tri) tris.Add(v + i); v += _mao.NumPontos; }
        // 6 círculos do gesto de dois dedos
        for (int k = 0; k < 6; k++)
        {
            int b = v; v += per;
            for (int i = 0; i < Seg; i++) { tris.Add(b); tris.Add(b + 1 + i); tris.Add(b + 1 + ((i + 1) % Seg)); }
        }
        _mesh.vertices = _pts;
        var ti = new Il2CppStructArray<int>(tris.Count);
        for (int i = 0; i < tris.Count; i++) ti[i] = tris[i];
        _mesh.triangles = ti;
        // Vertices are rewritten every frame, so large fixed bounds are set here so the mesh is
        // not culled.
        _mesh.bounds = new Bounds(Vector3.zero, new Vector3(1000f, 1000f, 10f));
    }

    static void Desenhar(HudManager hud, BracosDoJogador l)
    {
        Camera cam = hud.UICamera;
        Transform tr = _raiz.transform;
        // The camera mapping is refreshed each frame before any Local call, because Local reads
        // only the cached _o, _ax and _ay.
        Afim(cam, tr);
        float op = Mathf.Clamp(Ajustes.TransparenciaCelular.Value, 0.15f, 1f);
        // In drag-only mode the sticks are invisible, except at 30% while the HUD editor is open.
        if (Ajustes.ModoToque.Value == ModoDeToque.Arrastar) op = PersonalizarHud.EditorAberto ? op * 0.3f : 0f;
        // cor do jogador; cinza se não der pra ler
        Color32 cor = default;
        // Any failure reading the player's color falls back to light gray; alpha is set afterwards
        // either way.
        try { cor = Palette.PlayerColors[l.Pc.cosmetics.ColorId]; }
        catch { cor.r = 200; cor.g = 200; cor.b = 200; }
        cor.a = (byte)(255f * op);
        Color32 aro = new Color32(0, 0, 0, (byte)(200f * op));
        Color32 fundo = new Color32(30, 34, 44, (byte)(110f * op));
        Color32 pino = new Color32(235, 240, 250, (byte)(170f * op));
        int v = 0;
        EntradaCelular en = Entrada;
        var analogicos = new (Analogico a, BracoFisica dono, BracoFisica outro)[]
        {
            (en.E, l.E, null), (en.D, l.D, null), (en.A, l.E, l.D),
        };
        float t = Time.unscaledTime;
        float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
        // Writes aro, fundo and pino for E, D and A in that order, matching the first nine circles
        // in Criar.
        foreach (var (an, _, _) in analogicos)
        {
            // With the editor open, brightness is held at full so the sticks stay visible while
            // being edited.
            if (PersonalizarHud.EditorAberto) { an.Brilho = 1f; }
            else { an.AtualizarBrilho(t, dt); }
            float fator = an.Opacidade * an.Brilho;
            V2 c = an.Centro;
            float r = an.Raio;
            Circulo(ref v, cam, tr, c, r, Vezes(aro, fator)); // aro
            Circulo(ref v, cam, tr, c, r * 0.93f, Vezes(fundo, fator)); // fundo
            // pino: segue a direção do stick, maior enquanto ativo
            V2 ptPino = c + an.Direcao * (r * 0.55f);
            // The pin sits 55% of the radius along the stick's direction and grows from 34% to 40%
            // of the radius while the stick is active.
            Circulo(ref v, cam, tr, ptPino, r * (an.Ativo ? 0.4f : 0.34f), Vezes(pino, fator));
        }

        // uma mão em cada analógico de braço e as duas, menores, no triplo
        Mao(ref v, cam, tr, en.E.Centro + new V2(0f, -en.E.Raio * 0.05f), en.E.Raio, l.E, Vezes(cor, en.E.Opacidade * en.E.Brilho), -1);
        Mao(ref v, cam, tr, en.D.Centro + new V2(0f, -en.D.Raio * 0.05f), en.D.Raio, l.D, Vezes(cor, en.D.Opacidade * en.D.Brilho), 1);
        Mao(ref v, cam, tr, en.A.Centro + new V2(-en.A.Raio * 0.25f, -en.A.Raio * 0.05f), en.A.Raio * 0.8f, l.E, Vezes(cor, en.A.Opacidade * en.A.Brilho), -1);
        Mao(ref v, cam, tr, en.A.Centro + new V2(en.A.Raio * 0.25f, -en.A.Raio * 0.05f), en.A.Raio * 0.8f, l.D, Vezes(cor, en.A.Opacidade * en.A.Brilho), 1);

        // gesto de dois dedos: só aparece enquanto os dois arrastos estão ativos (GestoVisivel)
        float raioGesto = System.Math.Max(20f, System.Math.Min(Screen.width, Screen.height) * 0.06f);
        // The six gesture circles are always written to keep vertex positions aligned, and are
        // hidden with zero alpha when no gesture is shown.
        Color32 fundoGesto = new Color32(20, 24, 30, (byte)(en.GestoVisivel ? 150 : 0));
        Color32 area = new Color32(255, 220, 70, (byte)(en.GestoVisivel ? 230 : 0));
        Circulo(ref v, cam, tr, en.GestoPosE, raioGesto, fundoGesto);
        // The filled disc grows with GestoProgresso, from nothing at 0 to the full background
        // circle at 1.
        Circulo(ref v, cam, tr, en.GestoPosE, raioGesto * en.GestoProgresso, area);
        Circulo(ref v, cam, tr, en.GestoPosD, raioGesto, fundoGesto);
        Circulo(ref v, cam, tr, en.GestoPosD, raioGesto * en.GestoProgresso, area);
        Color32 alvoCor = area; alvoCor.a = (byte)(en.GestoVisivel ? 200 : 0);
        Circulo(ref v, cam, tr, en.GestoAlvoE, raioGesto * 0.32f, alvoCor);
        Circulo(ref v, cam, tr, en.GestoAlvoD, raioGesto * 0.32f, alvoCor);
        _mesh.vertices = _pts;
        _mesh.colors32 = _cores;
    }

    /// <summary>
    /// Scales only alpha, clamped to 0..255; the color channels are left as they are.
    /// </summary>
    static Color32 Vezes(Color32 c, float f) { c.a = (byte)Mathf.Clamp(c.a * f, 0f, 255f); return c; }

    static void Afim(Camera cam, Transform tr)
    {
        // Projects at the near clip plane plus 1 so the point falls in front of the camera.
        Vector3 P(float x, float y) => tr.InverseTransformPoint(cam.ScreenToWorldPoint(new Vector3(x, y, cam.nearClipPlane + 1f)));

        // Samples the screen origin and points 1000 pixels along each axis, then divides by 1000
        // to get local-space offsets per pixel; this holds as long as the screen-to-local mapping
        // is linear.
        _o = P(0f, 0f); _ax = P(1000f, 0f) - _o; _ax /= 1000f; _ay = P(0f, 1000f) - _o; _ay /= 1000f;
    }

    /// <summary>
    /// The camera and transform arguments are unused; the z of -5 is fixed.
    /// </summary>
    static Vector3 Local(Camera cam, Transform tr, V2 tela) =>
        new Vector3(_o.x + _ax.x * tela.X + _ay.x * tela.Y, _o.y + _ax.y * tela.X + _ay.y * tela.Y, -5f);

    static void Circulo(ref int v, Camera cam, Transform tr, V2 c, float r, Color32 cor)
    {
        // Writes Seg+1 vertices: the center, then rim points every 2π/28 radians (about 12.9°),
        // matching the fan that Criar built.
        _pts[v] = Local(cam, tr, c); _cores[v] = cor; v++;
        for (int i = 0; i < Seg; i++)
        {
            float a = Mathf.PI * 2f * i / Seg;
            _pts[v] = Local(cam, tr, c + new V2(Mathf.Cos(a), Mathf.Sin(a)) * r); _cores[v] = cor; v++;
        }
    }

    static void Mao(ref int v, Camera cam, Transform tr, V2 c, float raio, BracoFisica br, Color32 cor, int lado)
    {
        // Scales the hand so its palm radius becomes 32% of the stick radius.
        float a = raio * 0.32f / Ajustes.Perfil.RaioPalma;
        var pse = new PoseDesenho
        {
            Ombro = c + new V2(0f, -raio * 0.62f), C1 = c + new V2(0f, -raio * 0.42f), C2 = c + new V2(0f, -raio * 0.21f), Mao = c,
            DirMao = new V2(0f, 1f), Escala = a, Lado = lado,
            Fechamento = br.Fechamento, Aponta = 0f, Virada = 1f, Tensao = 0f, SombraDir = new V2(0.5f, -0.86f),
        };
        _mao.Montar(Ajustes.Perfil, pse);
        Color32 preto = default; preto.a = cor.a; // camada 0 em preto
        Color32 fun = cor; fun.r = (byte)(cor.r * 0.7f); fun.g = (byte)(cor.g * 0.7f); fun.b = (byte)(cor.b * 0.7f);
        for (int i = 0; i < _mao.NumPontos; i++)
        {
            byte camE = _mao.Camada[i];
            _pts[v] = Local(cam, tr, new V2(_mao.X[i], _mao.Y[i]));
            // camadas 1, 6 e 7 na cor cheia; as demais escurecidas
            _cores[v] = camE == 0 ? preto
                      : (camE == 1 || camE == 6 || camE == 7) ? cor : fun;
            v++;
        }
    }
}
