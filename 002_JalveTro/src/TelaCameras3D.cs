using System.Collections.Generic;
using UnityEngine;

namespace JalveTro;

/// <summary>
/// A tela das câmeras de segurança vista do mundo 3D: enquanto a tarefa das câmeras está aberta,
/// cada câmera de segurança (Cameras3D, presa na parede) ganha uma câmera 3D que desenha numa
/// textura, posta no lugar da imagem do jogo em cada janela da tela. Ve diz se um ponto do mapa
/// aparece em alguma delas, pra que os bonecos, pets e corpos de lá sejam mostrados.
/// </summary>
internal static class TelaCameras3D
{
    // Até onde e com que abertura (metade, em graus) uma câmera de segurança enxerga.
    const float Alcance = 4.5f, MeioAngulo = 55f;
    const float Altura = 1.0f, Inclina = 25f;
    const int Lado = 256;

    static GameObject _raiz;
    static readonly List<(Camera cam, RenderTexture rt)> _vistas = new();
    // A textura que cada janela da tela tinha antes, para devolver ao fechar.
    static readonly List<(MeshRenderer r, Texture antes)> _janelas = new();
    public static string Diag = "";

    public static bool Aberta { get; private set; }

    public static bool Ve(Vector2 p)
    {
        for (int i = 0; Cameras3D.Posicao(i, out Vector2 onde, out Vector2 pra); i++)
        {
            Vector2 d = p - onde;
            float dist = d.magnitude;
            if (dist > Alcance || dist < 1e-3f) continue;
            if (Vector2.Angle(pra, d) > MeioAngulo) continue;
            // Uma parede no caminho esconde o ponto.
            if (Cameras3D.SuperficieAte(onde, d / dist, dist) < dist - 0.05f) continue;
            return true;
        }
        return false;
    }

    public static void Quadro(Camera cam, Neblina neblina, PlayerControl eu)
    {
        Minigame mg = null;
        try { mg = Minigame.Instance; } catch { }
        var sv = mg != null ? mg.TryCast<SurveillanceMinigame>() : null;
        var pv = mg != null ? mg.TryCast<PlanetSurveillanceMinigame>() : null;
        if ((sv == null && pv == null) || cam == null) { Soltar(); return; }
        if (!Aberta)
        {
            Aberta = true;
            _raiz = Espaco.Objeto("JalveTro_TelaCameras");
            Object.DontDestroyOnLoad(_raiz);
        }
        // Uma câmera 3D por câmera de segurança; a lista cresce se o mapa tiver mais.
        int n = 0;
        for (; Cameras3D.Posicao(n, out Vector2 onde, out Vector2 pra); n++)
        {
            if (n >= _vistas.Count)
            {
                var go = Espaco.Objeto("vista " + n, _raiz.transform);
                var c = go.AddComponent<Camera>();
                c.enabled = false;
                c.orthographic = false;
                c.fieldOfView = 70f;
                c.nearClipPlane = 0.05f;
                c.farClipPlane = Alcance * 2f;
                c.clearFlags = CameraClearFlags.SolidColor;
                c.backgroundColor = Color.black;
                var rt = new RenderTexture(Lado, Lado, 16) { name = "JalveTro_TelaCamera" + n, hideFlags = HideFlags.HideAndDontSave };
                Compat12.Mips(rt, false, false);
                c.targetTexture = rt;
                _vistas.Add((c, rt));
            }
            var v = _vistas[n].cam;
            v.cullingMask = 1 << Espaco.Camada;
            v.transform.SetPositionAndRotation(Espaco.P(onde, Altura),
                Quaternion.LookRotation(new Vector3(pra.x, 0f, pra.y)) * Quaternion.Euler(Inclina, 0f, 0f));
        }
        // O modelo do mapa deixa ligados os pedaços perto de cada câmera, não só perto do jogador.
        Modelo3D.PontosExtras.Clear();
        for (int i = 0; i < n; i++) Modelo3D.PontosExtras.Add(Espaco.DoJogo(_vistas[i].cam.transform.position));
        // A neblina é a da luz do jogador: some enquanto as vistas desenham; e o corpo da própria
        // câmera de segurança não tapa a vista dela.
        if (neblina != null) neblina.Mostrar(false);
        for (int i = 0; i < n; i++)
        {
            Cameras3D.EsconderPerto(_vistas[i].cam.transform.position, 0.5f);
            _vistas[i].cam.Render();
            Cameras3D.MostrarEscondidos();
        }
        if (neblina != null) neblina.Mostrar(!PrimeiraPessoa.SemNeblinaTeste);

        // As janelas da tela: uma por câmera, ou (no Polus) uma só, com a câmera escolhida.
        if (sv != null)
        {
            for (int i = 0; sv.ViewPorts != null && i < sv.ViewPorts.Length && i < n; i++)
                Janela(sv.ViewPorts[i], _vistas[i].rt);
        }
        else if (pv.ViewPort != null && n > 0)
            Janela(pv.ViewPort, _vistas[Mathf.Clamp(pv.currentCamera, 0, n - 1)].rt);
        Diag = n + " vistas";
    }

    static void Janela(MeshRenderer r, RenderTexture rt)
    {
        if (r == null || r.material == null) return;
        bool guardada = false;
        foreach (var j in _janelas) if (j.r == r) { guardada = true; break; }
        if (!guardada) _janelas.Add((r, r.material.mainTexture));
        if (r.material.mainTexture != rt) r.material.mainTexture = rt;
    }

    /// <summary>Fecha: devolve as imagens do jogo às janelas e desfaz as câmeras.</summary>
    public static void Soltar()
    {
        if (!Aberta) return;
        Aberta = false;
        foreach (var (r, antes) in _janelas)
            try { if (r != null && r.material != null) r.material.mainTexture = antes; } catch { }
        _janelas.Clear();
        foreach (var (cam, rt) in _vistas)
        {
            if (cam != null) cam.targetTexture = null;
            if (rt != null) { rt.Release(); Espaco.Destruir(rt); }
        }
        _vistas.Clear();
        Modelo3D.PontosExtras.Clear();
        Espaco.Destruir(_raiz);
        _raiz = null;
        Diag = "";
    }
}
