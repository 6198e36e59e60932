using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalveTro;

/// <summary>
/// O mundo 3D do mapa de agora, debaixo do mundo do jogo (Espaco). Com o modelo embutido do mapa
/// (Modelo3D) ele vem pronto; sem ele, o mapa sai das fotos do próprio jogo: o chão e as paredes
/// em ladrilhos fotografados de cima, as paredes erguidas dos colisores da nave, a sombra no pé
/// delas e o teto das salas. Junta o deck do saguão, os dutos, as portas, a pista da garra e o
/// chão da oficina, quando valem.
/// </summary>
internal sealed class Mundo3D
{
    /// <summary>A parede do mapa fotografado (o alto da parede do jogo, em metros do tripulante).</summary>
    public const float ParedeDasFotos = 1.32f;
    /// <summary>O lado de um ladrilho, em unidades do jogo, e a folga que ele fotografa em volta.</summary>
    const float LadoLadrilho = 8f, Folga = 0.5f;

    public GameObject Obj;
    public Modelo3D Modelo;
    public Dutos3D Dutos;
    public float AlturaParede = ParedeDasFotos;
    public int NParedes;
    public readonly List<Ladrilho> Ladrilhos = new();
    public int Refotos;

    readonly Transform _raizJogo;
    readonly List<Porta3D> _portas = new();
    readonly List<UnityEngine.Object> _meus = new();
    GameObject _teto;
    Camera _foto;
    float[] _oficina;
    Pista _pista;
    int _mascaraFotos;

    Mundo3D(Transform raizJogo) { _raizJogo = raizJogo; }

    /// <summary>Monta o mundo do mapa cuja raiz (nave ou saguão) é <paramref name="raiz"/>.</summary>
    public static Mundo3D Montar(Transform raiz, bool lobby)
    {
        var m = new Mundo3D(raiz);
        m.Obj = Espaco.Objeto("JalveTro_Mundo");
        UnityEngine.Object.DontDestroyOnLoad(m.Obj);
        // A pista corta o chão do modelo nos buracos dela.
        bool pista = !lobby && Pista.Quer();
        Modelo3D.Buracos = pista ? Pista.Retangulos() : null;
        // A oficina de outro pacote traz o chão dela; o resto do mundo não se monta por cima.
        if (OficinaFP.EmUso && OficinaFP.Ativo)
        {
            try { m._oficina = OficinaFP.Montar(m.Obj.transform); }
            catch (Exception e) { Plugin.Registro.LogWarning("[fp] mundo: oficina: " + e.Message); }
        }
        string recurso = Modelo3D.RecursoPara(raiz);
        if (m._oficina == null && recurso != null)
        {
            try { m.Modelo = Modelo3D.Carregar(m.Obj.transform, recurso); }
            catch (Exception e) { Plugin.Registro.LogWarning("[fp] mundo: modelo " + recurso + ": " + e.Message); }
        }
        if (m._oficina != null)
            m.AlturaParede = Mathf.Max(0.5f, m._oficina[4]);
        else if (m.Modelo != null)
        {
            m.AlturaParede = m.Modelo.AlturaParede;
            m.NParedes = m.Modelo.CelulasCheias;
        }
        else
            m.DasFotos(raiz);
        if (lobby) Saguao3D.Montar(m.Obj.transform);
        else
        {
            m.Dutos = Dutos3D.Criar(m.Obj.transform);
            m.Portas();
            if (pista) m._pista = Pista.Montar(m.Obj.transform, m.AlturaParede);
        }
        bool tetoProprio = m._oficina != null ? OficinaFP.TetoProprio(m._oficina) : m.Modelo != null && m.Modelo.TetoProprio;
        if (!tetoProprio) m.Teto(raiz);
        Plugin.Registro.LogInfo("[fp] mundo 3D de " + raiz.name + ": " + (m._oficina != null ? "oficina" : m.Modelo != null ? "modelo " + m.Modelo.Nome : "fotos (" + m.Ladrilhos.Count + " ladrilhos)")
            + ", " + m.NParedes + " paredes, altura " + m.AlturaParede.ToString("0.00") + (m.Dutos != null ? ", " + m.Dutos.Quantos + " dutos" : "") + ", " + m._portas.Count + " portas");
        return m;
    }

    T Meu<T>(T o) where T : UnityEngine.Object { _meus.Add(o); return o; }

    // ------------------------------------------------------------- o mapa das fotos

    /// <summary>Os colisores sólidos do mapa (camada da nave), como contornos no plano do jogo.</summary>
    static List<(List<Vector2> pts, bool fechado)> Contornos(Transform raiz)
    {
        var lista = new List<(List<Vector2>, bool)>();
        int nave = LayerMask.NameToLayer("Ship");
        foreach (var c in raiz.GetComponentsInChildren<Collider2D>(false))
        {
            if (c == null || !c.enabled || c.isTrigger || c.gameObject.layer != nave) continue;
            var t = c.transform;
            switch (c)
            {
                case EdgeCollider2D e:
                {
                    var pts = new List<Vector2>();
                    foreach (var p in e.points) pts.Add(t.TransformPoint(p + e.offset));
                    lista.Add((pts, false));
                    break;
                }
                case BoxCollider2D b:
                {
                    var h = b.size * 0.5f; var o = b.offset;
                    lista.Add((new List<Vector2>
                    {
                        t.TransformPoint(o + new Vector2(-h.x, -h.y)), t.TransformPoint(o + new Vector2(h.x, -h.y)),
                        t.TransformPoint(o + new Vector2(h.x, h.y)), t.TransformPoint(o + new Vector2(-h.x, h.y)),
                    }, true));
                    break;
                }
                case PolygonCollider2D pg:
                    for (int i = 0; i < pg.pathCount; i++)
                    {
                        var pts = new List<Vector2>();
                        foreach (var p in pg.GetPath(i)) pts.Add(t.TransformPoint(p + pg.offset));
                        if (pts.Count >= 2) lista.Add((pts, true));
                    }
                    break;
            }
        }
        return lista;
    }

    /// <summary>A caixa do mapa no plano do jogo: as salas e as paredes.</summary>
    static Rect Caixa(Transform raiz, List<(List<Vector2> pts, bool fechado)> contornos)
    {
        bool tem = false; float x0 = 0, y0 = 0, x1 = 0, y1 = 0;
        void Por(Vector2 p)
        {
            if (!tem) { x0 = x1 = p.x; y0 = y1 = p.y; tem = true; return; }
            x0 = Mathf.Min(x0, p.x); y0 = Mathf.Min(y0, p.y); x1 = Mathf.Max(x1, p.x); y1 = Mathf.Max(y1, p.y);
        }
        foreach (var (pts, _) in contornos) foreach (var p in pts) Por(p);
        foreach (var sala in raiz.GetComponentsInChildren<PlainShipRoom>(false))
            if (sala != null && sala.roomArea != null) { var b = sala.roomArea.bounds; Por(b.min); Por(b.max); }
        return tem ? Rect.MinMaxRect(x0, y0, x1, y1) : new Rect(raiz.position.x - 4f, raiz.position.y - 4f, 8f, 8f);
    }

    void DasFotos(Transform raiz)
    {
        var contornos = Contornos(raiz);
        Rect caixa = Caixa(raiz, contornos);
        // Qualidade Alta: 40 pixels por unidade; Baixa: 20.
        int ppu = 20;
        try { if (Ajustes.QualidadeChao.Value != default) ppu = 40; } catch { }
        // A câmera das fotos olha o mundo do jogo de cima, só nas camadas que o jogo mostra.
        var fotoGo = Espaco.Objeto("JalveTro_Fotografo", Obj.transform);
        _foto = fotoGo.AddComponent<Camera>();
        _foto.orthographic = true;
        _foto.clearFlags = CameraClearFlags.SolidColor;
        _foto.backgroundColor = Color.black;
        _foto.enabled = false;
        _mascaraFotos = PrimeiraPessoa.MascaraDoJogo & ~(1 << Espaco.Camada) & ~(1 << Espaco.CamadaMaos) & ~LayerMask.GetMask("UI");
        _foto.cullingMask = _mascaraFotos;

        int nx = Mathf.Max(1, Mathf.CeilToInt(caixa.width / LadoLadrilho)), ny = Mathf.Max(1, Mathf.CeilToInt(caixa.height / LadoLadrilho));
        var malhas = new Malha[nx, ny];
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++)
            {
                var l = new Ladrilho { Nucleo = new Rect(caixa.xMin + i * LadoLadrilho, caixa.yMin + j * LadoLadrilho, LadoLadrilho, LadoLadrilho) };
                l.Ext = new Rect(l.Nucleo.xMin - Folga, l.Nucleo.yMin - Folga, l.Nucleo.width + 2f * Folga, l.Nucleo.height + 2f * Folga);
                l.Rt = Meu(new RenderTexture(Mathf.RoundToInt(l.Ext.width * ppu), Mathf.RoundToInt(l.Ext.height * ppu), 16) { name = "JalveTro_Ladrilho", hideFlags = HideFlags.HideAndDontSave });
                l.Mat = Meu(Materiais.Opaco(l.Rt, "JalveTro_Ladrilho"));
                Fotografar(l);
                malhas[i, j] = new Malha();
                malhas[i, j].Chao(l, l.Nucleo);
                Ladrilhos.Add(l);
            }
        Ladrilho DoPonto(Vector2 p, out Malha m)
        {
            int i = Mathf.Clamp(Mathf.FloorToInt((p.x - caixa.xMin) / LadoLadrilho), 0, nx - 1);
            int j = Mathf.Clamp(Mathf.FloorToInt((p.y - caixa.yMin) / LadoLadrilho), 0, ny - 1);
            m = malhas[i, j];
            return Ladrilhos[i * ny + j];
        }
        // As paredes: cada trecho de colisor vira uma parede da altura do mapa, pintada com a foto
        // da faixa de parede que o jogo desenha "atrás" dele (acima, no plano do jogo).
        var sombra = new MalhaSombra();
        float H = AlturaParede;
        foreach (var (pts, fechado) in contornos)
        {
            int n = fechado ? pts.Count : pts.Count - 1;
            for (int k = 0; k < n; k++)
            {
                Vector2 a = pts[k], b = pts[(k + 1) % pts.Count];
                if ((b - a).sqrMagnitude < 1e-4f) continue;
                var l = DoPonto((a + b) * 0.5f, out var m);
                m.Parede(l, a, b, Vector2.up, 0.6f, !fechado, H);
                sombra.Lados(a, b, H, 0.25f, 0.35f);
                NParedes++;
            }
            if (fechado && pts.Count >= 3)
            {
                var l = DoPonto(pts[0], out var m);
                m.Tampo(l, pts, H);
            }
        }
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++)
            {
                var l = Ladrilhos[i * ny + j];
                var malha = Meu(malhas[i, j].Fazer("JalveTro_Ladrilho"));
                l.Obj = Espaco.Objeto("ladrilho " + i + "," + j, Obj.transform);
                l.Obj.AddComponent<MeshFilter>().sharedMesh = malha;
                var r = l.Obj.AddComponent<MeshRenderer>();
                r.sharedMaterial = l.Mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
        if (sombra.V.Count > 0)
        {
            var go = Espaco.Objeto("sombra das paredes", Obj.transform);
            go.AddComponent<MeshFilter>().sharedMesh = Meu(sombra.Fazer("JalveTro_Sombra"));
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Meu(Materiais.Sprite(Color.white, "JalveTro_Sombra"));
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.sortingOrder = 10;
        }
    }

    /// <summary>Fotografa o mundo do jogo na área do ladrilho (com folga), de cima.</summary>
    void Fotografar(Ladrilho l)
    {
        var c = l.Ext.center;
        _foto.transform.position = new Vector3(c.x, c.y, -20f);
        _foto.transform.rotation = Quaternion.identity;
        _foto.orthographicSize = l.Ext.height * 0.5f;
        _foto.targetTexture = l.Rt;
        _foto.Render();
        _foto.targetTexture = null;
    }

    /// <summary>
    /// Fotografa de novo os ladrilhos que tocam as áreas, com antes/depois em volta (o contorno dos
    /// consoles ligado só durante a foto). Devolve quantos ladrilhos refez.
    /// </summary>
    public int RefazerFotos(List<Rect> areas, Action antes, Action depois)
    {
        if (_foto == null || Ladrilhos.Count == 0 || areas == null || areas.Count == 0) return 0;
        int n = 0;
        antes?.Invoke();
        try
        {
            foreach (var l in Ladrilhos)
            {
                bool toca = false;
                foreach (var a in areas) if (a.Overlaps(l.Ext)) { toca = true; break; }
                if (!toca) continue;
                Fotografar(l);
                n++;
            }
        }
        finally { depois?.Invoke(); }
        Refotos++;
        return n;
    }

    // ------------------------------------------------------------- teto, portas

    /// <summary>O teto das salas, no alto das paredes, visto de baixo.</summary>
    void Teto(Transform raiz)
    {
        var f = new Formas();
        var cor = new Color(0.16f, 0.17f, 0.2f);
        foreach (var sala in raiz.GetComponentsInChildren<PlainShipRoom>(false))
        {
            if (sala == null || sala.roomArea == null) continue;
            var b = sala.roomArea.bounds;
            f.Caixa(new Vector3(b.center.x, AlturaParede + 0.01f, b.center.y), new Vector3(b.size.x, 0.02f, b.size.y), cor);
        }
        if (f.V.Count == 0) return;
        _teto = f.Objeto("teto", Obj.transform, new Vector3(0f, Espaco.BaseY, 0f));
    }

    public void TetoVisivel(bool visivel)
    {
        if (_teto != null && _teto.activeSelf != visivel) _teto.SetActive(visivel);
    }

    void Portas()
    {
        ShipStatus nave = null;
        try { nave = ShipStatus.Instance; } catch { }
        if (nave == null || nave.AllDoors == null) return;
        var cor = new Color(0.5f, 0.52f, 0.56f);
        foreach (var d in nave.AllDoors)
        {
            var porta = d != null ? d.TryCast<PlainDoor>() : null;
            if (porta == null) continue;
            Bounds b;
            try { b = porta.myCollider != null ? porta.myCollider.bounds : new Bounds(porta.transform.position, new Vector3(0.3f, 1f, 0f)); }
            catch { continue; }
            var f = new Formas();
            f.Caixa(new Vector3(0f, AlturaParede * 0.5f, 0f), new Vector3(Mathf.Max(0.08f, b.size.x), AlturaParede, Mathf.Max(0.08f, b.size.y)), cor);
            var go = f.Objeto("porta " + porta.Id, Obj.transform, Espaco.P(b.center, 0f));
            bool fechada = !porta.IsOpen;
            _portas.Add(new Porta3D { Porta = porta, Obj = go, Fechada = fechada, F = fechada ? 1f : 0f });
            go.SetActive(fechada);
        }
    }

    /// <summary>
    /// Todo quadro: as tampas dos dutos, as portas sobem ao fechar e descem ao abrir (0,3 s), e o
    /// mapa é montado de novo pelo PrimeiraPessoa quando a raiz muda.
    /// </summary>
    public void Quadro()
    {
        float dt = Time.deltaTime;
        Dutos?.Quadro();
        foreach (var p in _portas)
        {
            if (p.Porta == null || p.Obj == null) continue;
            p.Fechada = !p.Porta.IsOpen;
            p.F = Mathf.MoveTowards(p.F, p.Fechada ? 1f : 0f, dt / 0.3f);
            bool mostra = p.F > 0.001f;
            if (p.Obj.activeSelf != mostra) p.Obj.SetActive(mostra);
            if (!mostra) continue;
            Vector3 pos = p.Obj.transform.localPosition;
            pos.y = Espaco.BaseY - (1f - p.F) * AlturaParede;
            p.Obj.transform.localPosition = pos;
        }
    }

    public void Destruir()
    {
        try { Dutos?.Destruir(); } catch { }
        try { Modelo?.Destruir(); } catch { }
        if (_oficina != null) { try { OficinaFP.Desmontar(); } catch { } }
        try { _pista?.Destruir(); } catch { }
        _pista = null;
        foreach (var o in _meus) Espaco.Destruir(o);
        _meus.Clear();
        Espaco.Destruir(Obj);
        Obj = null;
        Ladrilhos.Clear();
        _portas.Clear();
    }
}
