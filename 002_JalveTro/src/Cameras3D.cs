/*
 * Builds a 3D security-camera body for each camera of the current ship's map and keeps them in one
 * static list. Quadro runs every frame: it rebuilds through Montar when the ship pointer, the root
 * or the world model changes, then lights each camera's LED while its sprite keeps swapping
 * frames. Montar uses Parede to place each body against a nearby wall found by sampling the
 * Modelo3D occupancy grid. The first Perto hit on a camera re-aims it once toward a viewpoint
 * through Reapontar. PassarParedes, SuperficieAte, Livre and TemChao march through the same model
 * and treat everything as open when no model is set. EsconderPerto and MostrarEscondidos are a
 * pair: the second restores exactly what the first hid.
 */
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.Utils;
using UnityEngine;

namespace JalveTro;

/// <summary>Câmeras de segurança em 3D — as do próprio mapa. Cada câmera do mapa ganha um corpo 3D preso à
/// parede mais próxima do desenho dela, olhando no sentido em que mira.</summary>
internal static class Cameras3D
{
    /// <summary>
    /// Occupancy model captured by Montar; while it is null, every wall query answers as if the
    /// space were free.
    /// </summary>
    private static Modelo3D? _mod;
    private static GameObject? _raiz;
    /// <summary>
    /// Native pointer of the ShipStatus the bodies were built for; a different pointer in Quadro
    /// forces a rebuild.
    /// </summary>
    private static nint _navio;
    /// <summary>
    /// When set, every LED is forced on, whatever the sprite animation does.
    /// </summary>
    public static bool TesteLigar;
    public static string Diag = "";

    private static readonly List<Cam> _cams = new();

    private static Color _luzAcesa = new Color(1f, 0.12f, 0.1f);
    private static Color _luzApagada = new Color(0.25f, 0.05f, 0.05f);

    /// <summary>
    /// Per-camera state. Desenho is the sprite's center in the map, Onde and Pra are the wall point
    /// and facing used in 3D, H is the body height, and Trocas with QuadroDaTroca count sprite
    /// swaps and record the frame of the last one.
    /// </summary>
    private sealed class Cam
    {
        public SurvCamera Src = null!;
        public SpriteRenderer? Img;
        public GameObject Go = null!;
        public Mesh Luz = null!;
        public Sprite? UltimoQuadro;
        public bool Acesa;
        public bool Ligada;
        public int Trocas;
        public int QuadroDaTroca;
        public Vector2 Onde;
        public Vector2 Pra;
        public Vector2 Desenho;
        public float H;
        public bool Reapontada;
    }

    /// <summary>Onde uma câmera de segurança fica e para onde olha.</summary>
    public static bool Posicao(int i, out Vector2 onde, out Vector2 pra)
    {
        // Both outputs are zeroed first, so an out-of-range index returns false with zero vectors.
        onde = pra = Vector2.zero;
        if (i < 0 || i >= _cams.Count)
            return false;
        onde = _cams[i].Onde;
        pra = _cams[i].Pra;
        return true;
    }

    /// <summary>
    /// Picks the camera whose sprite center is strictly closer than max to p; on equal distances
    /// the earlier camera wins. The first hit on a camera re-aims it toward p, so the returned
    /// position is the re-aimed one.
    /// </summary>
    public static bool Perto(Vector2 p, float max, out Vector3 pos3, out Vector2 pra)
    {
        pos3 = Vector3.zero; pra = Vector2.zero;
        var melhorD = max;
        Cam? melhor = null;
        foreach (var c in _cams)
        {
            try
            {
                // Destroyed Unity objects compare equal to null here, and a camera that throws is
                // skipped rather than aborting the search.
                if (c.Src == null || c.Go == null) continue;
                var d = (c.Desenho - p).magnitude;
                if (d < melhorD) { melhorD = d; melhor = c; }
            }
            catch { }
        }
        if (melhor == null) return false;
        if (!melhor.Reapontada) Reapontar(melhor, p);
        pos3 = melhor.Go.transform.position;
        pra = melhor.Pra;
        return true;
    }

    /// <summary>Anda de <paramref name="o"/> até <paramref name="centro"/> contando as paredes cruzadas e devolve
    /// o ponto logo depois da última saída de parede (ou o próprio ponto, se não houver saída livre).</summary>
    public static Vector2 PassarParedes(Vector2 o, Vector2 centro, out int cruzou)
    {
        cruzou = 0;
        if (_mod == null)
            return o;
        var dir = centro - o;
        var total = dir.magnitude;
        if (total < 0.2f)
            return o;
        dir /= total;
        var dentro = _mod.Ocupado(o.x, o.y);
        var passo = 0.03f;
        var aberturaEm = -1f;
        // Steps of 0.03 stop 0.25 short of centro, so a wall right at the target is not counted or
        // exited.
        for (var s = passo; s < total - 0.25f; s += passo)
        {
            var p = o + dir * s;
            var agora = _mod.Ocupado(p.x, p.y);
            if (agora && !dentro)
                cruzou++;
            if (!agora && dentro)
                aberturaEm = s;
            dentro = agora;
        }
        // Ending the march inside solid means the last exit did not lead to open space, so o is
        // returned unchanged.
        if (dentro)
            aberturaEm = -1f;
        if (aberturaEm < 0f)
            return o;
        // Lands 0.12 past the last exit but never closer than 0.3 to centro. With total 2 and an
        // exit at 1.5 the result is o+dir·1.62; with an exit at 1.8 it is clamped to 1.7.
        return o + dir * Mathf.Min(total - 0.3f, aberturaEm + 0.12f);
    }

    /// <summary>Até onde este ponto está livre na direção dada — a distância até a primeira superfície sólida,
    /// ou <paramref name="max"/> se nada for encontrado.</summary>
    public static float SuperficieAte(Vector2 c, Vector2 u, float max)
    {
        if (_mod == null)
            return max;
        // A start inside solid does not count as a hit; only a later change from free to occupied
        // returns a distance.
        var dentro = _mod.Ocupado(c.x, c.y);
        for (var s = 0.03f; s < max; s += 0.03f)
        {
            var p = c + u * s;
            var agora = _mod.Ocupado(p.x, p.y);
            if (agora && !dentro)
                return s;
            dentro = agora;
        }
        return max;
    }

    /// <summary>O ponto está livre: nem o centro nem oito pontos num círculo de raio <paramref name="r"/> estão ocupados.</summary>
    public static bool Livre(Vector2 p, float r)
    {
        if (_mod == null)
            return true;
        if (_mod.Ocupado(p.x, p.y))
            return false;
        for (var i = 0; i < 8; i++)
        {
            var a = i * Mathf.PI / 4f;
            if (_mod.Ocupado(p.x + Mathf.Cos(a) * r, p.y + Mathf.Sin(a) * r))
                return false;
        }
        return true;
    }

    /// <summary>Move a câmera para a parede mais próxima do desenho, preferindo a que fica virada para a vista.</summary>
    private static void Reapontar(Cam c, Vector2 vista)
    {
        // The flag is set before the early returns, so an attempt that finds no wall is not
        // retried for this camera.
        c.Reapontada = true;   // para esta se resolver uma vez só neste mapa
        var qual = vista - c.Desenho;
        // A viewpoint within 0.1 of the sprite center gives no usable direction.
        if (qual.sqrMagnitude < 0.01f)
            return;
        var onde = c.Onde;
        var pra = c.Pra;
        // With minDot 0.15 and no second pass, only a wall whose facing points toward the
        // viewpoint is accepted; otherwise the camera keeps its current spot.
        if (_mod == null || !Parede(_mod, c.Desenho, ref onde, ref pra, qual.normalized, 0.15f, false))
            return;
        c.Onde = onde;
        c.Pra = pra;
        c.Go.transform.position = Espaco.P(onde, c.H);
        const float TILT = 18f;  // para baixo
        c.Go.transform.rotation = Quaternion.LookRotation(new Vector3(pra.x, 0f, pra.y)) * Quaternion.Euler(TILT, 0f, 0f);
        Plugin.Registro.LogInfo("[fp] câmera 3D " + _cams.IndexOf(c) + " virada pra vista " + vista.ToString("0.00")
            + ": parede " + onde.ToString("0.00") + " olhando " + pra.ToString("0.0"));
    }

    /// <summary>Tem chão no ponto.</summary>
    public static bool TemChao(Vector2 p)
        => _mod == null || _mod.TemChao(p.x, p.y);

    public static void Esconder()
    {
        if (_raiz != null && _raiz.activeSelf)
            _raiz.SetActive(false);
    }

    public static void Destruir()
    {
        if (_raiz != null)
            Espaco.Destruir(_raiz);
        _raiz = null;
        _navio = nint.Zero;
        _cams.Clear();
        _mod = null;
    }

    /// <summary>
    /// Todo quadro: monta as câmeras quando a nave (ou o modelo do mundo) muda e acende o LED de
    /// cada uma enquanto o desenho dela no jogo anima (alguém olhando as câmeras troca o quadro).
    /// </summary>
    public static void Quadro(Mundo3D mundo)
    {
        ShipStatus ss = null;
        try { ss = ShipStatus.Instance; } catch { }
        // Without a ship or a world the root is only hidden; the built cameras are kept for when
        // they return.
        if (mundo == null || ss == null)
        {
            Esconder();
            return;
        }
        if (_navio != ss.Pointer || _raiz == null || _mod != mundo.Modelo)
            Montar(ss, mundo);
        if (_raiz != null && !_raiz.activeSelf)
            _raiz.SetActive(true);
        int acesas = 0;
        foreach (var c in _cams)
        {
            try
            {
                // A disabled renderer reads as no frame and resets UltimoQuadro to null, so
                // turning it back on is not counted as a swap.
                Sprite agora = c.Img != null && c.Img.enabled ? c.Img.sprite : null;
                bool trocou = agora != null && c.UltimoQuadro != null && agora != c.UltimoQuadro;
                if (trocou) { c.Trocas++; c.QuadroDaTroca = Time.frameCount; }
                c.UltimoQuadro = agora;
                // A animação conta como ligada até meio segundo depois da última troca de quadro.
                c.Ligada = TesteLigar || (c.Trocas > 0 && Time.frameCount - c.QuadroDaTroca < 30);
                c.Acesa = c.Ligada;
                PintarLuz(c);
                if (c.Acesa) acesas++;
            }
            catch { }
        }
        Diag = _cams.Count + " câmeras, " + acesas + " acesas";
    }

    private static void PintarLuz(Cam c)
    {
        var cor = c.Acesa ? _luzAcesa : _luzApagada;
        var cores = c.Luz.colors32;
        Color32 cor32 = cor;
        // The lit and unlit colors differ in red, so matching red and green on the first vertex
        // means the mesh already has the wanted color and the write is skipped.
        if (cores.Length > 0 && cores[0].r == cor32.r && cores[0].g == cor32.g)
            return;
        for (var i = 0; i < cores.Length; i++)
            cores[i] = cor32;
        c.Luz.colors32 = cores;
    }

    private static void Montar(ShipStatus ss, Mundo3D mundo)
    {
        // Destruir clears the old root, list and model first, so each build starts from an empty
        // list.
        Destruir();
        _navio = ss.Pointer;
        _raiz = Espaco.Objeto("JalveTro_Cameras", null);
        Object.DontDestroyOnLoad(_raiz);
        SurvCamera[]? todas = null;
        try { todas = ss.AllCameras; } catch { }
        // Here _mod is still null, so the wall queries answer as open space until a later build
        // succeeds.
        if (todas == null)
        {
            Diag = "mapa sem câmeras";
            return;
        }
        var mod = mundo.Modelo;
        _mod = mod;
        foreach (var src in todas)
        {
            if (src == null)
                continue;
            try
            {
                var c = new Cam { Src = src, Img = src.GetComponent<SpriteRenderer>() };
                Vector2 desenho = src.transform.position;
                try
                {
                    // The sprite's bounds center is preferred over the transform position as the
                    // drawn spot; if reading it throws, the transform position stays.
                    if (c.Img != null)
                        desenho = c.Img.bounds.center;
                }
                catch { }
                c.Desenho = desenho;
                // Default spot 0.55 below the drawing, looking down the map, used when there is no
                // model or no wall qualifies.
                var onde = new Vector2(desenho.x, desenho.y - 0.55f);
                var pra = new Vector2(0f, -1f);
                if (mod != null)
                    Parede(mod, desenho, ref onde, ref pra, Vector2.down, -0.5f, true);
                // Height is capped at 1.05 and kept 0.22 below the wall top.
                var h = Mathf.Min(1.05f, mundo.AlturaParede - 0.22f);
                c.H = h;
                c.Go = Corpo(_raiz.transform, out c.Luz);
                c.Go.transform.position = Espaco.P(onde, h);
                c.Go.transform.rotation = Quaternion.LookRotation(new Vector3(pra.x, 0f, pra.y)) * Quaternion.Euler(18f, 0f, 0f);
                c.Onde = onde;
                c.Pra = pra;
                _cams.Add(c);
                Plugin.Registro.LogInfo("[fp] câmera 3D " + (_cams.Count - 1) + " " + src.name + ": desenho " + desenho.ToString("0.00")
                    + " → parede " + onde.ToString("0.00") + " olhando " + pra.ToString("0.0"));
            }
            catch (System.Exception ex)
            {
                Plugin.Registro.LogWarning("[fp] câmera 3D: " + ex.Message);
            }
        }
        Diag = _cams.Count + " câmeras";
        Plugin.Registro.LogInfo("[fp] câmeras de segurança em 3D: " + _cams.Count);
    }

    /// <summary>Procura nas quatro direções a parede mais próxima de <paramref name="p"/>; na primeira passada só
    /// vale a que fica virada para <paramref name="pref"/> (produto escalar acima de <paramref name="minDot"/>), e
    /// com <paramref name="qualquer"/> uma segunda passada aceita qualquer uma.</summary>
    private static bool Parede(Modelo3D mod, Vector2 p, ref Vector2 onde, ref Vector2 pra, Vector2 pref, float minDot, bool qualquer)
    {
        // Marches each axis in 0.04 steps up to 2.4. Entering solid records a point 0.09 before
        // the surface, facing back toward p. Starting inside solid, the first exit records a point
        // facing outward at distance s. Starting outside, leaving a wall more than 0.8 after
        // entering it ends that axis with no exit record. A thinner wall's far side is kept with a
        // 0.3 penalty. Example: a wall from 0.6 to 0.9 below p gives candidates at 0.6 facing up
        // and about 1.22 facing down.
        var dentro = mod.Ocupado(p.x, p.y);
        var dirs = new[] { new Vector2(0f, -1f), new Vector2(1f, 0f), new Vector2(-1f, 0f), new Vector2(0f, 1f) };
        var achados = new List<(float Dist, Vector2 Ponto, Vector2 Dir)>();
        foreach (var dir in dirs)
        {
            var antes = dentro;
            var entrouEm = dentro ? 0f : -1f;
            for (var s = 0.04f; s <= 2.4f; s += 0.04f)
            {
                var q = p + dir * s;
                var agora = mod.Ocupado(q.x, q.y);
                if (!antes && agora)
                {
                    achados.Add((s, q - dir * 0.09f, -dir));
                    entrouEm = s;
                }
                else if (antes && !agora)
                {
                    if ((!dentro || entrouEm != 0f) && s - entrouEm > 0.8f)
                        break;
                    achados.Add((s + (dentro ? 0f : 0.3f), q - dir * 0.02f, dir));
                    break;
                }
                antes = agora;
            }
        }
        for (var passada = 0; passada < (qualquer ? 2 : 1); passada++)
        {
            var melhor = float.MaxValue;
            var achou = false;
            foreach (var w in achados)
            {
                // A zero pref disables the facing filter even on the first pass.
                if (passada == 0 && pref != Vector2.zero && Vector2.Dot(w.Dir, pref) <= minDot)
                    continue;
                if (w.Dist < melhor)
                {
                    melhor = w.Dist;
                    onde = w.Ponto;
                    pra = w.Dir;
                    achou = true;
                }
            }
            if (achou)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Body of boxes and cylinders in one mesh, with the LED in a separate mesh returned through
    /// luz so PintarLuz can recolor its vertices alone; the whole object is scaled by 1.8.
    /// </summary>
    private static GameObject Corpo(Transform pai, out Mesh luz)
    {
        var go = Espaco.Objeto("camera", pai);
        var corpo = new Formas();
        var metal = new Color(0.62f, 0.66f, 0.72f);
        var escuro = new Color(0.16f, 0.17f, 0.2f);
        corpo.Caixa(new Vector3(0f, 0.03f, -0.07f), new Vector3(0.14f, 0.16f, 0.02f), metal * 0.8f);
        corpo.Cilindro(new Vector3(0f, 0.03f, -0.065f), new Vector3(0f, 0.03f, -0.02f), 0.02f, metal * 0.7f, 10, true);
        corpo.Caixa(new Vector3(0f, 0f, 0.06f), new Vector3(0.12f, 0.1f, 0.2f), metal);
        corpo.Caixa(new Vector3(0f, 0.058f, 0.08f), new Vector3(0.135f, 0.018f, 0.24f), metal * 0.88f);
        corpo.Cilindro(new Vector3(0f, 0f, 0.16f), new Vector3(0f, 0f, 0.185f), 0.042f, escuro, 16, true);
        corpo.Cilindro(new Vector3(0f, 0f, 0.185f), new Vector3(0f, 0f, 0.19f), 0.03f, new Color(0.22f, 0.35f, 0.5f), 16, true);
        corpo.Objeto("corpo", go.transform, Vector3.zero);
        var lampada = new Formas();
        lampada.Cilindro(new Vector3(0.035f, 0.068f, 0.15f), new Vector3(0.035f, 0.088f, 0.15f), 0.02f, _luzApagada, 12, true);
        var luzGo = lampada.Objeto("luz", go.transform, Vector3.zero);
        luz = luzGo.GetComponent<MeshFilter>().sharedMesh;
        go.transform.localScale = Vector3.one * 1.8f;
        return go;
    }

    #region teto de passagem

    /// <summary>
    /// Only the objects EsconderPerto deactivated, so MostrarEscondidos restores no more than that.
    /// </summary>
    private static readonly List<GameObject> _escondidos = new();

    /// <summary>Esconde as câmeras a até <paramref name="raio"/> do olho. Esconde e restaura só o que esta camada mandou.</summary>
    public static void EsconderPerto(Vector3 olho, float raio)
    {
        foreach (var c in _cams)
        {
            try
            {
                // Cameras that are already inactive are skipped, so they are not switched on by
                // MostrarEscondidos.
                if (c.Go == null || !c.Go.activeSelf)
                    continue;
                // Compares squared distances, so raio is squared rather than taking a root per
                // camera.
                if ((c.Go.transform.position - olho).sqrMagnitude > raio * raio)
                    continue;
                c.Go.SetActive(false);
                _escondidos.Add(c.Go);
            }
            catch { }
        }
    }

    public static void MostrarEscondidos()
    {
        foreach (var g in _escondidos)
        {
            try { if (g != null) g.SetActive(true); } catch { }
        }
        // Emptied after restoring, so each hide and show pair starts fresh.
        _escondidos.Clear();
    }

    #endregion
}
