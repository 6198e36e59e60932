using System;
using System.Collections.Generic;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalveTro;

/// <summary>
/// Impostor dentro do duto em 1a pessoa. A camera sai pra uma vista de fora do duto, inclinada, e as setas 2D
/// do jogo escondem. Na frente da camera fica uma tela propria: cortina escura nas bordas, um aro, o nome da
/// sala e uma seta 3D por saida, com o nome da sala de destino e a tecla (W/A/S/D ou setas do teclado) do lado
/// pra onde ela aponta. Clique, toque ou a tecla troca de duto.
/// </summary>
internal static class DutoFP
{
    public static bool Dentro { get; private set; }

    // dentro do duto a vista de FORA vale enquanto a transicao nao zerou.
    public static bool VistaDeFora => _mix > 0.02f;

    // sempre falso: a camera nao olha de baixo pra cima no duto.
    public static bool Embaixo => false;

    private static Vent _duto;
    // 0 = 1a pessoa normal, 1 = vista de fora do duto; interpola nas duas direcoes.
    private static float _mix;
    private static float _relogio;
    private static float _proxPulo;
    private static bool _avisou;
    private static TextMeshPro _fonte;

    // a tela na frente da camera (cortina + aro, setas e dizeres) e o aviso com o nome da sala.
    private static GameObject _hud;
    private static Mesh _moldura;
    private static TextMeshPro _aviso;
    private static float _ultimoAspecto;
    private static float _ultimoFov;
    private const float Z = 0.1f;
    private static Material _mat;
    // unidades por DENTRO da camera (Z), atualizadas em Posicionar: a tela vai de -_w/2..+_w/2 em x e de ±_h/2 em y.
    private static float _w;
    private static float _h;

    // na vista de fora a luz fica um pouco acima do duto; senao, no olho.
    public static Vector3 CentroDaLuz(Vector3 olho) =>
        VistaDeFora ? _alvo + Vector3.up * 0.4f : olho;

    // resumo do duto atual (numero e quantas setas), pra diagnostico
    public static string Diag = "";
    public static int Pulos;

    // forcam um pulo ou uma tecla sem entrada real (testes)
    public static int TesteIr = -1;
    public static KeyCode TesteTecla = KeyCode.None;

    private static Vector3 _alvo = Vector3.zero;
    // inclinacao da camera (graus, pra baixo) na vista de fora.
    public static float Inclinacao = 56f;

    public static string Estado(Camera cam)
    {
        return "mix=" + _mix.ToString("0.00") + " setas=" + _setas.Count + " teclas=" + TeclasTexto() +
               " escolhido=" + _escolhido + " hud=" + (_hud != null ? (_hud.activeSelf ? "ligado" : "desligado") : "nulo") +
               " incl=" + Inclinacao.ToString("0");
    }

    private static string TeclasTexto()
    {
        string texto = "";
        foreach (var s in _setas)
            texto = texto + s.Letra + "->" + (s.Para != null ? s.Para.Id.ToString() : "?") + "(" +
                    s.DirTela.x.ToString("0.0") + "," + s.DirTela.y.ToString("0.0") + ") ";
        return texto.Trim();
    }

    public static bool NoDuto(PlayerControl eu)
    {
        // Walking to a vent counts as being in it here, unlike Camera and Quadro, which check
        // inVent only.
        try { return eu != null && (eu.inVent || eu.walkingToVent); }
        catch { return false; }
    }

    public static float Altura(PlayerControl eu, float normal, float dt) => normal;

    private static Vector2 Centro(Vent v)
    {
        Vector2 c = v.transform.position;
        // The sprite's bounds centre is preferred to the transform pivot. The pivot is kept if
        // reading the renderer fails.
        try { if (v.myRend != null) c = v.myRend.bounds.center; } catch { }
        return c;
    }

    public static void Camera(PlayerControl eu, ref Vector3 olho, ref Quaternion rot, float raioLuz, float dt)
    {
        bool dentro = false;
        try { dentro = eu != null && eu.inVent; } catch { }
        Vent atual = null;
        if (dentro) { try { atual = Vent.currentVent; } catch { } if (atual == null) atual = MaisPerto(eu); }

        // At dt/0.35 per frame, the full switch takes 0.35 s each way. After leaving the vent this
        // keeps running until _mix reaches 0; from then on olho and rot pass through unchanged.
        _mix = Mathf.MoveTowards(_mix, dentro && atual != null ? 1f : 0f, dt / 0.35f);
        if (_mix <= 0f) return;

        // While leaving, atual is null and _alvo keeps the last vent, so the camera eases back
        // from where it was.
        if (atual != null) _alvo = Espaco.P(Centro(atual), 0.12f);
        // com a mao fora do duto, o alvo vai meio caminho ate ela.
        if (BracosFP.MaoForaDoDuto.HasValue)
            _alvo = Vector3.Lerp(_alvo, BracosFP.MaoForaDoDuto.Value, 0.5f);

        // This is the distance from the target. A light radius of 3 gives 2.04; a radius of 1
        // gives 0.68, which is raised to 1.1.
        float d = Mathf.Clamp(raioLuz * 0.68f, 1.1f, 3.3f);
        Quaternion a = Quaternion.Euler(Inclinacao, PrimeiraPessoa.Yaw, 0f);
        // Stepping back along the tilted forward axis keeps _alvo in the centre of view, looking
        // down by Inclinacao degrees.
        Vector3 fora = _alvo - a * Vector3.forward * d;

        // This is smoothstep of _mix: 0.25 gives 0.156, 0.5 gives 0.5 and 0.75 gives 0.844, so the
        // camera eases into and out of the outside view.
        float t = _mix * _mix * (3f - 2f * _mix);
        olho = Vector3.Lerp(olho, fora, t);
        rot = Compat12.Slerp(rot, a, t);
    }

    public static void Quadro(PlayerControl eu, Camera cam, bool ui, float dt)
    {
        _relogio += dt;
        bool dentro = false;
        try { dentro = eu != null && eu.inVent; } catch { }
        Dentro = dentro;
        Vent atual = null;
        if (dentro) { try { atual = Vent.currentVent; } catch { } if (atual == null) atual = MaisPerto(eu); }

        // This runs every frame outside a vent. With nothing built, Desmontar only clears empty
        // state.
        if (!dentro || atual == null || cam == null) { Desmontar(); return; }

        // A new vent means new neighbours, so the whole screen is rebuilt.
        if (atual != _duto) Montar(atual, cam);
        EsconderSetas2D(atual);
        if (_hud != null && !_hud.activeSelf) _hud.SetActive(true);

        if (!_avisou)
        {
            _avisou = true;
            Aviso.Mostrar(Application.isMobilePlatform || Entrada.SimularCelular
                ? "No duto: toque numa seta pra ir; arraste pra girar; o botao do duto sai"
                : "No duto: clique na seta ou aperte a tecla dela; botao direito gira; V sai");
        }

        Posicionar(cam);
        Escolher(cam, ui);
        Pintar();
    }

    // o duto mais perto do personagem (ate 1,5 de distancia), quando o jogo nao diz em qual ele esta
    private static Vent MaisPerto(PlayerControl eu)
    {
        Vent melhor = null;
        float menor = float.MaxValue;
        try
        {
            foreach (var v in ShipStatus.Instance.AllVents)
            {
                if (v == null) continue;
                float dist = Vector2.Distance(v.transform.position, eu.transform.position);
                if (dist < menor) { menor = dist; melhor = v; }
            }
        }
        catch { }
        // If no vent is within 1.5 units, or the vent list cannot be read, null is returned.
        return menor < 1.5f ? melhor : null;
    }

    // ============================ a tela do duto ============================

    private static void Montar(Vent v, Camera cam)
    {
        Desmontar();
        _duto = v;
        try
        {
            _hud = Espaco.Objeto("JalveTro_DutoTela", null);
            _hud.transform.SetParent(cam.transform, false);
            _hud.transform.localPosition = new Vector3(0f, 0f, Z);
            _hud.transform.localRotation = Quaternion.identity;
            _moldura = new Mesh { name = "JalveTro_DutoMoldura", hideFlags = HideFlags.HideAndDontSave };
            Objeto("moldura", _hud.transform, _moldura, 4000);
            // A negative aspect forces Posicionar to fill the new, empty frame mesh on its first
            // call.
            _ultimoAspecto = -1f;
            _aviso = Texto(_hud.transform, "DENTRO DO DUTO" + Sala(" - ", NomeDaSala(Centro(v))), new Color(1f, 0.92f, 0.55f));
            var vizinhos = v.NearbyVents;
            for (int i = 0; vizinhos != null && i < vizinhos.Length; i++)
            {
                var para = vizinhos[i];
                if (para == null) continue;
                var s = new Seta { Para = para };
                s.Malha = MalhaSeta();
                s.Go = Objeto("seta" + i, _hud.transform, s.Malha, 4002);
                s.Tecla = Texto(_hud.transform, "", Color.white);
                s.Nome = Texto(_hud.transform, NomeDaSala(Centro(para)), new Color(0.9f, 0.95f, 1f));
                _setas.Add(s);
            }
            Diag = "duto " + v.Id + ": " + _setas.Count + " seta(s)";
            Plugin.Registro.LogInfo("[fp] duto (vista de fora): " + Diag);
        }
        catch (Exception e) { Plugin.Registro.LogWarning("[fp] duto: montar: " + e); }
    }

    /// <summary>
    /// With no room name, the header stays "DENTRO DO DUTO" without a trailing dash.
    /// </summary>
    private static string Sala(string antes, string nome) =>
        string.IsNullOrEmpty(nome) ? "" : antes + nome.ToUpperInvariant();

    private static GameObject Objeto(string nome, Transform pai, Mesh m, int fila)
    {
        if (_mat == null)
        {
            _mat = Materiais.Sprite(Color.white, "JalveTro_DutoTela");
            _mat.renderQueue = 4000;
        }
        var go = Espaco.Objeto(nome, pai);
        go.AddComponent<MeshFilter>().sharedMesh = m;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = _mat;
        // fila 4000 maps to sortingOrder 32000. The frame draws at 32000, arrows at 32002 and
        // texts at 32010, so each layer sits on top of the one before.
        r.sortingOrder = 32000 + (fila - 4000);
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        return go;
    }

    // texto com a fonte do HUD do jogo (a primeira que achar)
    private static TextMeshPro Texto(Transform pai, string texto, Color cor)
    {
        try
        {
            // The first HUD text that has a font is cached in _fonte. If none is found,
            // TextMeshPro keeps its own default font.
            if (_fonte == null && DestroyableSingleton<HudManager>.InstanceExists)
            {
                foreach (var t in DestroyableSingleton<HudManager>.Instance.GetComponentsInChildren<TextMeshPro>(true))
                    if (t != null && t.font != null) { _fonte = t; break; }
            }
            var go = Espaco.Objeto("texto", null);
            var tm = go.AddComponent<TextMeshPro>();
            if (_fonte != null)
            {
                tm.font = _fonte.font;
                tm.fontSharedMaterial = _fonte.fontSharedMaterial;
            }
            tm.text = texto;
            tm.alignment = TextAlignmentOptions.Center;
            tm.enableWordWrapping = false;
            tm.color = cor;
            tm.outlineWidth = 0.25f;
            tm.sortingOrder = 32010;
            go.transform.SetParent(pai, false);
            go.transform.localRotation = Quaternion.identity;
            return tm;
        }
        catch { return null; }
    }

    // ============================ as setas em 3D ============================

    // miolo: a cor do impostor pra ver de cara que a seta e a dele; borda: quase preta,
    // pra a seta nao se perder no fundo. Vastago curto e fino + ponta larga.
    private static Mesh MalhaSeta()
    {
        var vs = new List<Vector3>();
        var cs = new List<Color32>();
        var ts = new List<int>();
        void Forma(float e, Color32 c, float z)
        {
            // vastago: retangulo de x -0.55..0.12, y -0.17..0.17 (curto e fino)
            int b = vs.Count;
            vs.Add(new(-0.55f - e, -0.17f - e, z)); vs.Add(new(0.12f, -0.17f - e, z));
            vs.Add(new(0.12f, 0.17f + e, z)); vs.Add(new(-0.55f - e, 0.17f + e, z));
            ts.Add(b); ts.Add(b + 2); ts.Add(b + 1); ts.Add(b); ts.Add(b + 3); ts.Add(b + 2);
            // ponta: triangulo de x .05 a .62
            int p = vs.Count;
            vs.Add(new(0.05f - e * 0.6f, -0.45f - e * 1.6f, z));
            vs.Add(new(0.62f + e * 1.8f, 0f, z));
            vs.Add(new(0.05f - e * 0.6f, 0.45f + e * 1.6f, z));
            ts.Add(p); ts.Add(p + 2); ts.Add(p + 1);
            for (int i = b; i < vs.Count; i++) cs.Add(c);
        }
        // The border is built first so its vertices form the first half, which PintarMiolo leaves
        // alone. Its z of 0.0002 puts it just behind the core, which sits at z 0.
        Forma(0.11f, new Color32(10, 10, 14, 235), 0.0002f); // borda
        Forma(0f, new Color32(255, 255, 255, 255), 0f);      // miolo (cor do personagem)
        var m = new Mesh { name = "JalveTro_DutoSeta", hideFlags = HideFlags.HideAndDontSave,
            vertices = Espaco.Arr(vs), colors32 = Espaco.Arr(cs), triangles = Espaco.Arr(ts) };
        m.RecalculateBounds();
        return m;
    }

    // Cortina escura nas bordas + aro em camadas em cima e embaixo, tudo numa malha so, no tamanho da tela.
    private static void RefazerMoldura(float w, float h)
    {
        var vs = new List<Vector3>();
        var cs = new List<Color32>();
        var ts = new List<int>();
        void Quad(float x0, float y0, float x1, float y1, Color32 c0, Color32 c1, bool vertical)
        {
            int b = vs.Count;
            vs.Add(new(x0, y0, 0f)); vs.Add(new(x1, y0, 0f)); vs.Add(new(x1, y1, 0f)); vs.Add(new(x0, y1, 0f));
            // vertical: c0 embaixo (y0), c1 em cima (y1); horizontal: c0 a esquerda (x0), c1 a direita (x1)
            if (vertical) { cs.Add(c0); cs.Add(c0); cs.Add(c1); cs.Add(c1); }
            else { cs.Add(c0); cs.Add(c1); cs.Add(c1); cs.Add(c0); }
            ts.Add(b); ts.Add(b + 2); ts.Add(b + 1); ts.Add(b); ts.Add(b + 3); ts.Add(b + 2);
        }
        float hw = w * 0.5f, hh = h * 0.5f;
        // --- cortina: faixas que vao de transparente (pro meio) a escuro (na borda) nos quatro lados.
        float aw = hw * 0.24f, ah = hh * 0.3f;
        Color32 opaco = new Color32(6, 8, 12, 215), claro = new Color32(6, 8, 12, 0);
        // cima: transparente->opaco subindo
        Quad(-hw, hh - ah, hw, hh, claro, opaco, true);
        // baixo: fade oposto
        Quad(-hw, -hh, hw, -hh + ah, opaco, claro, true);
        // esquerda: opaco na borda -> transparente pro meio
        Quad(-hw, -hh, -hw + aw, hh, opaco, claro, false);
        // direita: fade oposto
        Quad(hw - aw, -hh, hw, hh, claro, opaco, false);
        // --- aro: camadas de faixa escura com friso claro, em cima e embaixo, e uma linha fina no fim.
        Color32 chumbo = new Color32(30, 34, 40, 235), chumbo2 = new Color32(78, 86, 96, 235);
        int ct = 4; // camadas
        for (int k = 0; k < ct; k++)
        {
            float ey = hh * 0.035f, sy = hh * 0.075f;
            // Each layer k starts 0.075*hh further in, so the tops sit at 0.98, 0.905, 0.83 and
            // 0.755 of hh.
            float yt = hh - hh * 0.02f - k * sy, yb = -hh + hh * 0.02f + k * sy;
            Quad(-hw, yt - ey, hw, yt, chumbo, chumbo, true); Quad(-hw, yt, hw, yt + ey * 0.35f, chumbo2, chumbo2, true);
            Quad(-hw, yb, hw, yb + ey, chumbo, chumbo, true); Quad(-hw, yb + ey, hw, yb + ey * 1.35f, chumbo2, chumbo2, true);
        }
        Color32 tela = new Color32(150, 160, 172, 200);
        // yt2 works out to 0.7*hh, the inner edge of the top and bottom curtain bands (ah =
        // 0.3*hh). The line is mirrored to -0.7*hh.
        float j = hh * 0.008f, yt2 = hh - hh * 0.02f - ct * hh * 0.075f + hh * 0.02f;
        Quad(-hw, yt2 - j, hw, yt2 + j, tela, tela, true); Quad(-hw, -yt2 - j, hw, -yt2 + j, tela, tela, true);
        _moldura.Clear();
        _moldura.vertices = Espaco.Arr(vs);
        _moldura.colors32 = Espaco.Arr(cs);
        _moldura.triangles = Espaco.Arr(ts);
        _moldura.RecalculateBounds();
    }

    private static void Posicionar(Camera cam)
    {
        if (_hud == null) return;
        float asp = Mathf.Max(0.3f, cam.aspect), fov = cam.fieldOfView;
        // The frame mesh is rebuilt only when the aspect moves by more than 0.001 or the fov by
        // more than 0.05 degrees, not every frame.
        if (Mathf.Abs(asp - _ultimoAspecto) > 0.001f || Mathf.Abs(fov - _ultimoFov) > 0.05f)
        {
            _ultimoAspecto = asp; _ultimoFov = fov;
            // This is the view height at distance Z. With fov 60 and Z 0.1, _h is 2*0.1*tan(30°) ≈
            // 0.115; at aspect 16:9, _w ≈ 0.205. The frame therefore exactly fills the view.
            _h = 2f * Z * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad); _w = _h * asp;
            RefazerMoldura(_w, _h);
        }
        // um pixel de altura da tela vale isto do lado de dentro da camera: dizeres sempre no mesmo tamanho de
        // olho, em qualquer proporcao (e qualquer celular)
        float upp = _h * 0.042f / Z;

        if (_aviso != null)
        {
            _aviso.fontSize = upp * 1.05f;
            // The notice sits 0.31 of the screen height above centre, which is 62% of the way to
            // the top edge.
            _aviso.transform.localPosition = new Vector3(0f, _h * 0.5f * 0.62f, 0f);
            // Alpha pulses between 0.5 and 1 with a period of about 2.1 s.
            var c = _aviso.color; c.a = 0.75f + 0.25f * Mathf.Sin(_relogio * 3f); _aviso.color = c;
        }

        if (_duto == null || _setas.Count == 0) return;

        Vector3 centro = Espaco.P(Centro(_duto), 0.05f);
        Vector2 centroTela = cam.WorldToViewportPoint(centro);
        for (int i = 0; i < _setas.Count; i++)
        {
            var s = _setas[i];
            Vector2 dm = Centro(s.Para) - Centro(_duto);
            // Two vents with the same centre would give a zero vector, so right is used instead.
            if (dm.sqrMagnitude < 0.0001f) dm = Vector2.right;
            dm.Normalize();
            Vector2 ponta2 = cam.WorldToViewportPoint(centro + new Vector3(dm.x, 0f, dm.y) * 0.8f);
            // x is scaled by the aspect so the angle of d matches the screen. It is divided back
            // to viewport units when the arrow position is computed.
            Vector2 d = new((ponta2.x - centroTela.x) * asp, ponta2.y - centroTela.y);
            // If the world step projects to nearly one point, the map direction stands in, so
            // Normalize never gets a zero vector.
            if (d.sqrMagnitude < 1e-6f) d = new Vector2(dm.x, dm.y);
            d.Normalize();
            s.DirTela = d;
            // a seta sai do centro do duto na tela pro lado da saida, presa dentro da moldura
            Vector2 aponta = centroTela + new Vector2(d.x / asp, d.y) * 0.2f;
            // This keeps the arrow between the side curtains and inside the top and bottom rims.
            aponta.x = Mathf.Clamp(aponta.x, 0.12f, 0.88f);
            aponta.y = Mathf.Clamp(aponta.y, 0.2f, 0.78f);
            s.Tela = aponta;
            // Each arrow sits 0.0005 closer than the one before, so overlapping arrows never share
            // a depth.
            Vector3 pos = new((aponta.x - 0.5f) * _w, (aponta.y - 0.5f) * _h, -0.0005f * i);
            s.Go.transform.localPosition = pos;
            s.Go.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            // seta ~7,5% da altura da tela, com a escolhida batendo em ritmo de pulso
            float esc = _h * 0.075f * (i == _escolhido ? 1.18f + 0.06f * Mathf.Sin(_relogio * 8f) : 1f);
            s.Go.transform.localScale = new Vector3(esc, esc, 1f);

            if (s.Tecla != null)
            {
                // a letra fica atras da base da seta, o nome na frente da ponta
                s.Tecla.fontSize = upp * 1.25f;
                if (s.Tecla.text != s.TeclaTexto) s.Tecla.text = s.TeclaTexto;
                s.Tecla.transform.localPosition = pos - new Vector3(d.x, d.y, 0f) * _h * 0.075f +
                                                  new Vector3(0f, -_h * 0.008f, -0.001f);
            }
            if (s.Nome != null)
            {
                s.Nome.fontSize = upp * 0.80f;
                s.Nome.transform.localPosition = pos + new Vector3(d.x, d.y, 0f) * _h * 0.09f +
                                                 new Vector3(0f, -_h * 0.012f, -0.001f);
            }
        }
        DarTeclas();
    }

    // Cada seta ganha a tecla do quadrante pra onde ela aponta (W,A,S,D), cada tecla servindo pra uma saida so.
    private static readonly (Vector2 d, string letra, KeyCode pri, KeyCode alt)[] Dirs =
    {
        (new Vector2(0f, 1f),  "W", KeyCode.W, KeyCode.UpArrow),
        (new Vector2(-1f, 0f), "A", KeyCode.A, KeyCode.LeftArrow),
        (new Vector2(0f, -1f), "S", KeyCode.S, KeyCode.DownArrow),
        (new Vector2(1f, 0f),  "D", KeyCode.D, KeyCode.RightArrow),
    };
    private static readonly bool[] _usada = new bool[4];
    /// <summary>
    /// This array grows to the arrow count when needed and never shrinks. It is cleared on every
    /// call.
    /// </summary>
    private static bool[] _feita = new bool[8];

    private static void DarTeclas()
    {
        var dirs = Dirs;
        Array.Clear(_usada, 0, _usada.Length);
        if (_feita.Length < _setas.Count) _feita = new bool[_setas.Count];
        Array.Clear(_feita, 0, _feita.Length);
        // a cada volta, o par (seta, tecla) que mais combina entre os que sobraram
        for (int k = 0; k < _setas.Count; k++)
        {
            // -9 is below any dot product of unit vectors, whose minimum is -1, so the first free
            // pair always wins.
            float melhor = -9f; int melhorS = -1, melhorD = -1;
            for (int i = 0; i < _setas.Count; i++)
            {
                if (_feita[i]) continue;
                for (int q = 0; q < 4; q++)
                {
                    if (_usada[q]) continue;
                    // The strict > keeps the earlier key on ties. A diagonal of (0.71, 0.71)
                    // scores 0.71 for both W and D and takes W.
                    float sc = Vector2.Dot(_setas[i].DirTela, dirs[q].d);
                    if (sc > melhor) { melhor = sc; melhorS = i; melhorD = q; }
                }
            }
            // With more than four arrows, the loop stops once all four keys are taken.
            if (melhorS < 0) break;
            _feita[melhorS] = true;
            _usada[melhorD] = true;
            var s = _setas[melhorS];
            if (s.Letra != dirs[melhorD].letra) { s.Letra = dirs[melhorD].letra; s.TeclaTexto = "[" + s.Letra + "]"; }
            s.K = dirs[melhorD].pri;
            s.K2 = dirs[melhorD].alt;
        }
    }

    private static readonly List<SpriteRenderer> _setas2D = new();
    private static readonly List<Seta> _setas = new();
    private static int _escolhido = -1;

    private static string NomeDaSala(Vector2 p)
    {
        try
        {
            foreach (var r in ShipStatus.Instance.AllRooms)
                if (r != null && r.roomArea != null && r.roomArea.OverlapPoint(p))
                    return DestroyableSingleton<TranslationController>.Instance.GetString(r.RoomId);
        }
        catch { }
        return "";
    }

    // As setas 2D do duto aparecem na frente da tela. Escondo as SpriteRenderer dos botoes do duto enquanto
    // o personagem esta dentro; volto quando sai.
    private static void EsconderSetas2D(Vent v)
    {
        try
        {
            var botoes = v.Buttons;
            for (int i = 0; botoes != null && i < botoes.Length; i++)
            {
                if (botoes[i] == null) continue;
                foreach (var sr in botoes[i].GetComponentsInChildren<SpriteRenderer>(true))
                    if (sr != null && sr.enabled) { sr.enabled = false; _setas2D.Add(sr); }
            }
        }
        catch { }
    }
    // Reativa as setas 2D que eu escondi.
    private static void VoltarSetas2D()
    {
        foreach (var sr in _setas2D)
        {
            try { if (sr != null) sr.enabled = true; } catch { }
        }
        _setas2D.Clear();
    }
    public static void Soltar() { Desmontar(); Dentro = false; _mix = 0f; }

    private static void Desmontar()
    {
        VoltarSetas2D();
        _duto = null; _escolhido = -1;
        if (_hud != null) Espaco.Destruir(_hud);
        _hud = null; _aviso = null;
        // Meshes made with new Mesh are not destroyed along with the GameObjects, so each arrow
        // mesh and the frame mesh are destroyed here.
        foreach (var s in _setas) if (s.Malha != null) Espaco.Destruir(s.Malha);
        _setas.Clear();
        if (_moldura != null) Espaco.Destruir(_moldura);
        _moldura = null;
    }

    // ============================ clique numa seta ============================

    private static void Escolher(Camera cam, bool ui)
    {
        _escolhido = -1;
        if (_setas.Count == 0 || cam == null) return;
        // no PC a seta mais perto do cursor fica escolhida e vai com clique ou tecla; no celular (ou no
        // simulador) so o toque numa seta
        Vector2 mouseV = new(Input.mousePosition.x / Mathf.Max(1, Screen.width), Input.mousePosition.y / Mathf.Max(1, Screen.height));
        bool toquenocelular = Application.isMobilePlatform || Entrada.SimularCelular;
        if (!toquenocelular)
            _escolhido = Perto(mouseV, 0.07f);

        // Hover selection still runs while the UI has focus or the cooldown lasts; only the jump
        // is blocked.
        if (ui || Time.unscaledTime < _proxPulo) return;

        int clicada = -1;
        if (toquenocelular)
        {
            for (int t = 0; t < Input.touchCount && clicada < 0; t++)
            {
                Touch toque = Input.GetTouch(t);
                if (toque.phase == TouchPhase.Began)
                    clicada = Perto(new Vector2(toque.position.x / Mathf.Max(1, Screen.width), toque.position.y / Mathf.Max(1, Screen.height)), 0.1f);
            }
        }
        else
        {
            if (_escolhido >= 0 && Input.GetMouseButtonDown(0)) clicada = _escolhido;

            for (int i = 0; i < _setas.Count && clicada < 0; i++)
            {
                var s = _setas[i];
                if (s.K == KeyCode.None) continue;
                if (Input.GetKeyDown(s.K) || Input.GetKeyDown(s.K2) || TesteTecla == s.K) clicada = i;
            }
        }
        // The test key lasts one frame, whether it was used or not.
        TesteTecla = KeyCode.None;
        // The test index is clamped, so a value that is too large picks the last arrow.
        if (TesteIr >= 0) { clicada = Mathf.Min(TesteIr, _setas.Count - 1); TesteIr = -1; }

        if (clicada < 0) return;
        // After a jump there is a 0.45 s wait, so one press or touch cannot move the player again
        // while the game is still switching vents.
        _proxPulo = Time.unscaledTime + 0.45f;
        try
        {
            // o proprio jogo troca o personagem de duto
            var v = _duto;
            string erro = null;
            bool ok = v.TryMoveToVent(_setas[clicada].Para, ref erro);
            Pulos++;
            Plugin.Registro.LogInfo("[fp] duto: " + v.Id + " -> " + _setas[clicada].Para.Id + " [" + _setas[clicada].Letra + "]" + (ok ? " (foi)" : " (o jogo recusou: " + erro + ")"));
        }
        catch (Exception e) { Plugin.Registro.LogWarning("[fp] duto: ir: " + e.Message); }
    }

    // indice da seta cuja posicao na tela fica mais perto de p, dentro do raio; -1 se nenhuma
    private static int Perto(Vector2 p, float raio)
    {
        int b = -1; float m = raio;
        // x is scaled by the screen aspect so the radius is measured in screen heights. The cursor
        // radius of 0.07 is 7% of the height, and touch uses 0.1.
        float asp = Mathf.Max(0.3f, (float)Screen.width / Mathf.Max(1, Screen.height));
        for (int i = 0; i < _setas.Count; i++)
        {
            Vector2 dv = p - _setas[i].Tela; dv.x *= asp;
            float dd = dv.magnitude;
            if (dd < m) { m = dd; b = i; }
        }
        return b;
    }

    // ============================ cores ============================

    private static void Pintar()
    {
        Color cor = new(1f, 0.25f, 0.25f);
        try
        {
            var r = PlayerControl.LocalPlayer.Data.Role;
            if (r != null) { cor = r.TeamColor; cor.a = 1f; }
        }
        catch { }
        float pulso = 0.5f + 0.5f * Mathf.Sin(_relogio * 6f);
        for (int i = 0; i < _setas.Count; i++)
        {
            var s = _setas[i];
            // The chosen arrow blends up to 35% white on a pulse of 6 rad/s, a period of about
            // 1.05 s. The other arrows stay at a fixed 12%.
            Color c = i == _escolhido ? Color.Lerp(cor, Color.white, 0.35f * pulso) : Color.Lerp(cor, Color.white, 0.12f);
            c.a = 1f;
            // colors32 is not rewritten when the colour has not changed.
            if (c == s.Cor) continue;
            s.Cor = c;
            PintarMiolo(s.Malha, c);
        }
    }

    // troca so o miolo (a segunda metade dos vertices); a borda preta fica como esta
    private static void PintarMiolo(Mesh m, Color c)
    {
        var cs = m.colors32;
        // The border shape is added first and the core second, each with 7 vertices. With 14
        // colours, half is 7, so only indices 7 to 13 are repainted. Changing either shape's
        // vertex count breaks this split.
        int n = cs.Length, half = n / 2;
        Color32 c32 = c;
        for (int i = half; i < n; i++) cs[i] = c32;
        m.colors32 = cs;
    }

    // ============================ uma seta ============================

    private sealed class Seta
    {
        public Vent Para;
        public string Letra = "";
        public string TeclaTexto = "";
        public GameObject Go;
        public Mesh Malha;
        public TextMeshPro Tecla;
        public TextMeshPro Nome;
        public Vector2 Tela;
        public Vector2 DirTela;
        public KeyCode K, K2;
        /// <summary>
        /// A red channel of -1 never equals a computed colour, so the first Pintar after Montar
        /// always writes the core colour.
        /// </summary>
        public Color Cor = new Color(-1f, 0, 0);
    }
}
