/*
 * Keeps per-player state for remote hands fed by network packets and, once per frame, draws each
 * one as a glove with a wristband and a tube-shaped arm attached to that player's 3D body. Receber
 * only queues raw packets. Quadro, called each frame, walks the player list and lets Andar release
 * one queued packet at a paced interval into Aplicar, which decodes hand states, targets, height
 * and look direction. Postura, Olhar and Altura read that decoded state back for other code and
 * treat data older than 1 s as absent. All meshes hang under one root object, which Limpar
 * destroys along with the state.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JalveTro;

// As mãos dos outros jogadores, recebidas pela rede: a luva, a pulseira com a cor do anel e um
// tubo curvo do ombro à mão. Só aparecem perto da luz de quem olha.
internal static class GarrasDosOutros
{
    /// <summary>
    /// Per-player state keyed by PlayerId in _outros. An entry is created on the first packet, on
    /// PosturaFalsa, or in Quadro when maos is set.
    /// </summary>
    private sealed class Outro
    {
        /// <summary>
        /// E is the hand built with esquerda true (loop index 0) and D the other one; each owns its
        /// own meshes and objects.
        /// </summary>
        public readonly Lado
            E = new(),
            D = new();

        /// <summary>
        /// TipoD is clamped to 0..2 before the cast to TipoMao, since its two packet bits can carry
        /// 3.
        /// </summary>
        public int TipoD, Corpo;
        public bool Carga;
        /// <summary>
        /// H eases toward HAlvo each frame and falls back to 0 when the player is stale or gone.
        /// Visto is the arrival time of the newest packet and drives the 1 s staleness checks.
        /// </summary>
        public float H, HAlvo, Visto;

        // Cada pacote espera o seu tempo na fila antes de valer (Andar), em vez de ser aplicado na chegada.
        public float ProxAplicar;
        /// <summary>
        /// Holds raw packets, oldest first. The queue is capped at 8 on arrival and trimmed to 3
        /// whenever Andar applies one.
        /// </summary>
        public readonly Queue<byte[]> Fila = new();

        /// <summary>
        /// Set to Time.frameCount when Quadro meets this player, so the closing loop can hide
        /// players missing from this frame's list.
        /// </summary>
        public int NoQuadro;

        // O olhar chega no pacote; interpolamos do valor anterior ao novo em 0,1 s.
        public float YawDe, YawPara, YawT0;
        public bool TemYaw;

        // A postura vem no mesmo pacote que o olhar.
        public bool Agachado, Deslizando;

        // Postura fixada à mão (PosturaFalsa); tem precedência sobre a recebida.
        public bool PosturaFixa, FixoAgachado, FixoDeslizando;

        // O último instante em que chegou o olhar, distinto de Visto.
        public float YawVisto = -10f;
        /// <summary>
        /// A red channel of -1 marks the color as not yet known; Quadro then uses grey for the arm
        /// and skips glove tinting.
        /// </summary>
        public Color Cor = new(-1, 0, 0);
    }

    /// <summary>
    /// Render and motion state for one hand.
    /// </summary>
    private sealed class Lado
    {
        /// <summary>
        /// Two packet bits. A value of 0 means no hand data, so the hand either hangs at the side
        /// or is hidden.
        /// </summary>
        public int Estado;
        /// <summary>
        /// Atual equal to Vector3.zero works as a reset marker: the next shown frame snaps straight
        /// to Alvo instead of lerping from the origin.
        /// </summary>
        public Vector3 Alvo, Atual;
        public GameObject? Mao, Braco;
        public Mesh? Tinta, BracoMalha, Pulseira;
        public float[]? Brilho, PulseiraLuz;

        public bool Fora;
        /// <summary>
        /// These are the last colors applied to the glove and wristband. Starting at red -1 makes
        /// the first real color differ, so it always gets applied.
        /// </summary>
        public Color Feita = new(-1, 0, 0), FeitaPulseira = new(-1, 0, 0);
    }

    /// <summary>
    /// Uniform scale for each glove object.
    /// </summary>
    private const float Escala = 1.15f;
    private static GameObject? _raiz;
    private static readonly Dictionary<int, Outro> _outros = new();

    public static int Quantos =>
        _outros.Count;

    /// <summary>
    /// Total packets waiting across all players.
    /// </summary>
    public static int NaFila
    {
        get
        {
            var n = 0;
            foreach (var o in _outros.Values)
                n += o.Fila.Count;
            return n;
        }
    }

    // Guarda o pacote na fila do jogador, no máximo 8; Andar aplica-os espaçados.
    public static void Receber(byte j, byte[] d)
    {
        // An unknown id gets a fresh entry, so packets can arrive before Quadro has seen the
        // player.
        if (!_outros.TryGetValue(j, out var o))
            _outros[j] = o = new Outro();
        o.Fila.Enqueue(d);
        while (o.Fila.Count > 8) o.Fila.Dequeue();
        o.Visto = Time.unscaledTime;
    }

    private static void Andar(Outro o, float agora)
    {
        // At most one packet is applied per call, and none before ProxAplicar.
        if (o.Fila.Count == 0 || agora < o.ProxAplicar) return;
        while (o.Fila.Count > 3) o.Fila.Dequeue();
        Aplicar(o, o.Fila.Dequeue());
        // The next slot is spaced from the previous slot rather than from now, unless playback
        // stalled for over 0.3 s. With ProxAplicar 4.95 and agora 5.0 the next slot is 4.95 + 0.1
        // = 5.05, or 5.03 when two or more packets remain. With ProxAplicar 3.0 it restarts from
        // 5.0 and lands at 5.1.
        o.ProxAplicar = (agora - o.ProxAplicar > 0.3f ? agora : o.ProxAplicar) + (o.Fila.Count >= 2 ? 0.08f : 0.1f);
    }

    private static void Aplicar(Outro o, byte[] d)
    {
        // Byte 1 packs bits 0-1 as E.Estado, bits 2-3 as D.Estado, bits 4-5 as TipoD and bit 6 as
        // Carga. The packet must hold at least 16 bytes, and 19 when a look value is read.
        o.E.Estado = d[1] & 3;
        o.D.Estado = d[1] >> 2 & 3;
        o.TipoD = d[1] >> 4 & 3;
        o.Carga = (d[1] & 0x40) != 0;
        o.E.Alvo = RedeGarra.LerPos(d, 2);
        o.D.Alvo = RedeGarra.LerPos(d, 8);
        o.Corpo = d[14];
        // A signed byte scaled by 1/50, so the target height spans about -2.56 to 2.54.
        o.HAlvo = (sbyte)d[15] / 50f;
        if (RedeGarra.LerOlhar(d, out var yaw))
        {
            var agora = Time.unscaledTime;
            // If the previous look is under 1 s old, interpolation restarts from the yaw currently
            // shown, which avoids a jump. Otherwise it starts at the new value with no easing.
            o.YawDe = o.TemYaw && agora - o.YawVisto < 1f ? YawAgora(o, agora) : yaw;
            o.YawPara = yaw;
            o.YawT0 = agora;
            o.YawVisto = agora;
            o.TemYaw = true;
            // Posture bits 1 and 2 of byte 18 are refreshed only alongside a look value.
            o.Agachado = (d[18] & 2) != 0;
            o.Deslizando = (d[18] & 4) != 0;
        }
    }

    // A postura do jogador: a fixada à mão, ou a recebida se o olhar chegou há menos de 1 s.
    public static bool Postura(byte id, out bool agachado, out bool deslizando)
    {
        agachado = deslizando = false;
        if (!_outros.TryGetValue(id, out var o))
            return false;
        // A fixed posture wins even when no data has been received.
        if (o.PosturaFixa)
        {
            agachado = o.FixoAgachado;
            deslizando = o.FixoDeslizando;
            return true;
        }
        if (!o.TemYaw || Time.unscaledTime - o.YawVisto > 1f)
            return false;
        agachado = o.Agachado;
        deslizando = o.Deslizando;
        // Returns false when both flags are off, so true means some posture is active.
        return agachado || deslizando;
    }

    public static void PosturaFalsa(byte id, bool agachado, bool deslizando)
    {
        if (!_outros.TryGetValue(id, out var o))
            _outros[id] = o = new Outro();
        o.FixoAgachado = agachado;
        o.FixoDeslizando = deslizando;
        // Passing both flags as false clears the override, and received posture applies again.
        o.PosturaFixa = agachado || deslizando;
    }

    /// <summary>
    /// Blends over 0.1 s from YawT0: 0.05 s after arrival the yaw is halfway between YawDe and
    /// YawPara.
    /// </summary>
    private static float YawAgora(Outro o, float agora) =>
        Compat12.LerpAngle(o.YawDe, o.YawPara, Mathf.Clamp01((agora - o.YawT0) / 0.1f));

    /// <summary>
    /// Returns zero when the player is unknown or no packet has arrived in the last second.
    /// </summary>
    public static float Altura(byte id) =>
        _outros.TryGetValue(id, out var o) && Time.unscaledTime - o.Visto < 1f ? o.H : 0f;

    // O olhar interpolado do jogador, se chegou há menos de 1 s.
    public static bool Olhar(byte id, out float yaw)
    {
        yaw = 0f;
        if (!_outros.TryGetValue(id, out var o) || !o.TemYaw)
            return false;
        var agora = Time.unscaledTime;
        if (agora - o.YawVisto >= 1f)
            return false;
        yaw = YawAgora(o, agora);
        return true;
    }

    /// <summary>
    /// Counts players whose look value arrived under 1 s ago.
    /// </summary>
    public static int ComOlhar
    {
        get
        {
            var n = 0;
            var agora = Time.unscaledTime;
            foreach (var o in _outros.Values)
                if (o.TemYaw && agora - o.YawVisto < 1f)
                    n++;
            return n;
        }
    }

    /// <summary>
    /// Builds the glove mesh for this side and a wristband parented to it, and records the glow
    /// arrays that Tingir needs. It also resets both remembered colors, so the next tint and band
    /// check apply their colors again.
    /// </summary>
    private static GameObject Mao3D(Lado l, bool esquerda, Transform pai)
    {
        l.Tinta = Garra.MaoInteira(esquerda ? "JalveTro_OutroMaoE" : "JalveTro_OutroMaoD", esquerda, out l.Brilho);
        var o = MalhaCor.Objeto("OutroMao", pai, l.Tinta);
        o.transform.localScale = Vector3.one * Escala;
        l.Feita = new Color(-1, 0, 0);
        l.Pulseira = Garra.PulseiraInteira("JalveTro_OutroPulseira", out l.PulseiraLuz);
        MalhaCor.Objeto("pulseira", o.transform, l.Pulseira);
        l.FeitaPulseira = new Color(-1, 0, 0);
        return o;
    }

    private static void Tintar(Lado l, Color c)
    {
        // Skips re-tinting when the color matches the last one applied.
        if (c == l.Feita) return;
        l.Feita = c;
        Garra.Tingir(l.Tinta!, l.Brilho!, c);
    }

    /// <summary>
    /// Rebuilds the arm as a quadratic Bézier curve from a, pulled toward control point b, ending
    /// at c. The curve is swept into a six-sided tube of radius 0.014.
    /// </summary>
    private static void Braco(Lado l, Vector3 a, Vector3 b, Vector3 c, Color traje)
    {
        // Um tubo ao longo da curva do ombro, pelo cotovelo, até a mão.
        if (l.BracoMalha == null)
        {
            // The mesh and its object are created once per hand; MarkDynamic suits the vertex
            // rewrites done every frame.
            l.BracoMalha = new Mesh { name = "JalveTro_OutroCabo", hideFlags = HideFlags.HideAndDontSave };
            l.BracoMalha.MarkDynamic();
            l.Braco = Espaco.Objeto("OutroCabo", _raiz!.transform);
            l.Braco.AddComponent<MeshFilter>().sharedMesh = l.BracoMalha;
            var mr = l.Braco.AddComponent<MeshRenderer>();
            mr.sharedMaterial = MalhaCor.Material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }
        // 15 rings of 6 vertices give 90 vertices, and 14 × 6 quads of 2 triangles give 504
        // indices.
        const int fatias = 14, lados = 6;
        const float raio = 0.014f;
        var v = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>((fatias + 1) * lados);
        var cores = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>((fatias + 1) * lados);
        for (var i = 0; i <= fatias; i++)
        {
            float t = i / (float)fatias, u = 1 - t;
            // The point on the curve and its derivative at t.
            var centro = u * u * a + 2 * u * t * b + t * t * c;
            var tan = (2 * u * (b - a) + 2 * t * (c - b)).normalized;
            var n0 = Vector3.Cross(tan, Vector3.up);
            // When the tangent is nearly vertical, its cross product with up vanishes, so a fixed
            // axis keeps the ring frame defined.
            if (n0.sqrMagnitude < 1e-4f) n0 = Vector3.right;
            n0.Normalize();
            var n1 = Vector3.Cross(tan, n0).normalized;
            for (var j = 0; j < lados; j++)
            {
                // A cada cinco fatias uma faixa mais escura; o lado de cima mais claro.
                float ang = j * Mathf.PI * 2 / lados;
                v[i * lados + j] = centro + (n0 * Mathf.Cos(ang) + n1 * Mathf.Sin(ang)) * raio;
                // Rings 0, 5 and 10 take 55% of the suit color. The shade factor is 1.0 at j = 0
                // and 0.6 across the far half of the ring.
                var x = (i % 5 == 0 ? traje * 0.55f : traje) * (0.6f + 0.4f * Mathf.Max(0, Mathf.Cos(ang)));
                x.a = 1; cores[i * lados + j] = x;
            }
        }
        // The index buffer is built only when the vertex count changes, which in practice means
        // the first call. Later frames replace positions and colors over the same topology.
        if (l.BracoMalha.vertexCount != v.Length)
        {
            var tris = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(fatias * lados * 2 * 3);
            var k = 0;
            for (var i = 0; i < fatias; i++)
                for (var j = 0; j < lados; j++)
                {
                    int A = i * lados + j, B = i * lados + (j + 1) % lados, C = A + lados, D = B + lados;
                    tris[k++] = A; tris[k++] = C; tris[k++] = B;
                    tris[k++] = B; tris[k++] = C; tris[k++] = D;
                }
            // Clear drops the old topology before the new arrays are set.
            l.BracoMalha.Clear();
            l.BracoMalha.vertices = v;
            l.BracoMalha.colors32 = cores;
            l.BracoMalha.triangles = tris;
        }
        else
        {
            l.BracoMalha.vertices = v;
            l.BracoMalha.colors32 = cores;
        }
        // Bounds are recomputed because the tube moves every frame; stale bounds could get it
        // culled.
        l.BracoMalha.RecalculateBounds();
    }

    private static void Mostrar(Lado l, bool ver)
    {
        // SetActive is called only when the state actually changes.
        if (l.Mao != null && l.Mao.activeSelf != ver) l.Mao.SetActive(ver);
        if (l.Braco != null && l.Braco.activeSelf != ver) l.Braco.SetActive(ver);
    }

    /// <summary>
    /// Per-frame driver: it applies queued packets, eases height, and places, shows or hides every
    /// remote hand near the light. maos forces hands to be drawn even without data, and it creates
    /// entries for every listed player.
    /// </summary>
    public static void Quadro(float dt, float raioLuz, Vector2 luz, bool maos)
    {
        // With nothing to draw, the root is only deactivated, and its children are kept for later.
        if (!maos && _outros.Count == 0)
        {
            if (_raiz != null && _raiz.activeSelf) _raiz.SetActive(false);
            return;
        }
        if (_raiz == null)
        {
            _raiz = Espaco.Objeto("JalveTro_MaosDosOutros", null);
            // The root survives scene loads; only Limpar destroys it.
            Object.DontDestroyOnLoad(_raiz);
        }
        if (!_raiz.activeSelf) _raiz.SetActive(true);
        var agora = Time.unscaledTime;
        var quadroCod = Time.frameCount;
        PlayerControl? eu = null;
        // A failure reading the local player is swallowed, leaving eu null, so no player is
        // skipped as local.
        try { eu = PlayerControl.LocalPlayer; } catch { }
        try
        {
            foreach (var p in PlayerControl.AllPlayerControls)
            {
                if (p == null || p == eu) continue;
                var id = p.PlayerId;
                if (!_outros.TryGetValue(id, out var o))
                {
                    if (!maos) continue;
                    _outros[id] = o = new Outro();
                }
                o.NoQuadro = quadroCod;
                Andar(o, agora);
                var viva = agora - o.Visto < 1f;
                var existe = true;
                // Dead or disconnected players count as absent. If reading their data throws, they
                // are still treated as present.
                try { if (p.Data == null || p.Data.IsDead || p.Data.Disconnected) existe = false; } catch { }
                // Height eases at rate dt × 12, about 0.19 of the gap per frame at 60 fps. It
                // moves toward 0 for stale or absent players.
                o.H = Mathf.Lerp(o.H, viva && existe ? o.HAlvo : 0f, Mathf.Clamp01(dt * 12f));
                try
                {
                    // Skin color is refreshed from the current body sprite whenever it can be
                    // read.
                    if (Tripulante3D.LerCores(p.cosmetics.currentBodySprite.BodySprite, out var pele, out _, out _, out _, out _)
                        && pele != o.Cor)
                        o.Cor = pele;
                }
                catch { }
                // A hand needs a visible, living 3D body to attach to.
                var t = Tripulante3D.DoJogador.TryGetValue(id, out var tt) ? tt : null;
                var temT = t != null && t.Visivel && !t.EhMorto && t.Corpo != null;
                // Sem cor conhecida, o braço fica cinzento.
                var cor = o.Cor.r >= 0 ? o.Cor : new Color(0.5f, 0.5f, 0.55f);
                // Only players within raioLuz + 2 units of the light point are drawn.
                var perto = ((Vector2)p.transform.position - luz).magnitude < raioLuz + 2f;
                for (var i = 0; i < 2; i++)
                {
                    var l = i == 0 ? o.E : o.D;
                    var mostrar = viva && l.Estado != 0;
                    // A hidden hand resets Atual, so it snaps to its target when it reappears.
                    if (!(existe && perto && temT && (mostrar || maos)))
                    {
                        Mostrar(l, false);
                        l.Atual = Vector3.zero;
                        continue;
                    }
                    if (l.Mao == null) l.Mao = Mao3D(l, i == 0, _raiz.transform);
                    // Glove tinting waits for a known skin color; the wristband color does not.
                    if (o.Cor.r >= 0) Tintar(l, Garra.CorDaMao(i == 0, (TipoMao)Mathf.Clamp(o.TipoD, 0, 2), o.Cor));
                    var anel = Garra.CorDoAnel(i == 0, (TipoMao)Mathf.Clamp(o.TipoD, 0, 2));
                    // While Carga is set, the band on hand D pulses between its ring color and
                    // white at 18 rad/s.
                    if (i == 1 && o.Carga) anel = Color.Lerp(anel, Color.white, 0.5f + 0.5f * Mathf.Sin(agora * 18));
                    if (anel != l.FeitaPulseira)
                    {
                        l.FeitaPulseira = anel;
                        Garra.Tingir(l.Pulseira!, l.PulseiraLuz!, anel * 1.1f);
                    }
                    var corpo = t.Corpo!;
                    var s = i == 0 ? -1f : 1f;
                    // Shoulder, elbow and rest points are offsets in the body's local space,
                    // mirrored sideways by s.
                    var ombro = corpo.TransformPoint(new Vector3(s * 0.09f, 0.47f, -0.33f));
                    if (mostrar)
                    {
                        // A mão segue o alvo recebido, suavizada.
                        l.Atual = l.Atual == Vector3.zero ? l.Alvo : Vector3.Lerp(l.Atual, l.Alvo, Mathf.Clamp01(dt * 14f));
                        var cotovelo = corpo.TransformPoint(new Vector3(s * 0.36f, 0.5f, -0.1f));
                        var z = l.Atual - cotovelo;
                        var rz = z.sqrMagnitude > 1e-6f ? z.normalized : corpo.forward;
                        // The glove faces along the line from the elbow to the hand and sits 0.05
                        // back along it. If the hand and elbow coincide, it faces the body's
                        // forward direction.
                        l.Mao.transform.SetPositionAndRotation(l.Atual - rz * 0.05f, Quaternion.LookRotation(rz, Vector3.up));
                        // The arm ends 0.04 behind the glove origin in the glove's local space, so
                        // the tube meets the wrist.
                        var meio = l.Mao.transform.TransformPoint(new Vector3(0, 0, -0.04f));
                        Braco(l, ombro, cotovelo, meio, cor);
                    }
                    else
                    {
                        // Sem dados: a mão fica pendurada ao lado do corpo.
                        var afora = corpo.TransformPoint(new Vector3(s * 0.35f, 0.36f, 0.03f));
                        // Rest pose: the glove points down the body, with its up vector along the
                        // outward side.
                        l.Mao.transform.SetPositionAndRotation(afora, Quaternion.LookRotation(-corpo.up, corpo.right * s));
                        l.Atual = afora;
                        var meio = l.Mao.transform.TransformPoint(new Vector3(0, 0, -0.04f));
                        Braco(l, ombro, corpo.TransformPoint(new Vector3(s * 0.38f, 0.52f, -0.24f)), meio, cor);
                    }
                    l.Fora = mostrar;
                    Mostrar(l, true);
                }
            }
            // Os jogadores que já não estão na lista têm as mãos escondidas.
            foreach (var o in _outros.Values)
                if (o.NoQuadro != quadroCod) { Mostrar(o.E, false); Mostrar(o.D, false); }
        }
        catch { }
    }

    /// <summary>
    /// Forgets every player and destroys the root with its children; the next Quadro starts from
    /// scratch.
    /// </summary>
    public static void Limpar()
    {
        _outros.Clear();
        if (_raiz != null) Espaco.Destruir(_raiz);
        _raiz = null;
    }
}
