/*
 * Lets the local player's closed hand pull a free security camera off the ship, makes it follow
 * that hand every frame, and when the hand opens sets it against the nearest wall, or sends it
 * home if that spot is out of reach. Listar takes a snapshot of the ship's cameras and their home
 * positions once per ship. Quadro runs every frame: it resets the cameras when the feature turns
 * off or a meeting opens, passes the local hands through Maos, and moves each held camera to its
 * holder's hand, whether local or remote. Grabs and placements go out through RedeBracos.Mandar,
 * keyed by the camera's list index, and Remoto applies the same events from other players, so
 * every client must build the list in the same order. Casar and Referencia pair the surveillance
 * screen's views with the game cameras by position.
 */
using System;
using System.Globalization;
using BepInEx.Unity.IL2CPP.Utils;
using static RaldeVel.Jogo.Interacoes;
using RaldeVel.Nucleo;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace RaldeVel.Jogo;

// As câmeras de segurança do navio: a mão fechada arranca uma câmera livre, ela segue a mão e, ao
// abrir, fica encostada na parede mais próxima (ou volta pra casa se ficaria fora do alcance).
// Os outros clientes recebem cada pegar/colocar pela rede.
internal static partial class CamerasDeSeguranca
{
    /// <summary>
    /// These counters are only read by Resumo, and nothing shown here resets them, not even Limpar.
    /// </summary>
    public static int Arrancadas, Colocadas, TelasAtualizadas;

    /// <summary>
    /// Detail codes carried in the network event; Remoto ignores any value other than these two.
    /// </summary>
    private const byte Pegou = 1, Colocou = 2;
    /// <summary>
    /// Pointer of the ship whose cameras are in _cams. Listar rebuilds the list only when
    /// ShipStatus.Instance points somewhere else, and Limpar zeroes this to force a rebuild.
    /// </summary>
    private static nint _navio;
    public static int Voltaram;
    /// <summary>
    /// The meeting state from the previous frame, so Quadro resets the cameras only on the frame a
    /// meeting opens and not on every frame it stays open.
    /// </summary>
    private static bool _reuniaoAntes;

    // O modo de exibição da câmera de planeta e da tela de vigilância.
    internal static bool Cru;
    /// <summary>
    /// _telaDe remembers which surveillance minigame Casar last matched.
    /// </summary>
    private static nint _telaDe, _planetaDe;
    /// <summary>
    /// For each screen view, the index of the matched game camera in the game's camera array, or -1
    /// when none was left.
    /// </summary>
    private static int[] _vista;
    /// <summary>
    /// _base holds each view's own position at matching time, and _ref holds the reference position
    /// Referencia chose for it.
    /// </summary>
    private static Vector3[] _base, _ref;
    private static Vector3 _planetaBase, _planetaRef;

    /// <summary>
    /// True only when arms are active, a ship exists, and both the scenario flag and the host
    /// option are on; any exception while reading these counts as off.
    /// </summary>
    public static bool Ligado
    {
        get
        {
            try
            {
                return Bracos.Ativos
                    && ShipStatus.Instance != null
                    && SalaBelrerenBr.CenarioLigado
                    && OpcoesDoAnfitriao.CamerasMexem;
            }
            catch { return false; }
        }
    }

    private static void Listar()
    {
        var ship = ShipStatus.Instance;
        // The same ship returns at once, so calling this every frame costs little. A new ship
        // clears the list first, so cameras from an earlier ship never linger.
        if (ship == null || ship.Pointer == _navio) return;
        _cams.Clear();
        // The pointer is stored before AllCameras is read, so if reading fails the empty or
        // partial list stays until the ship changes or Limpar runs.
        _navio = ship.Pointer;
        try
        {
            var arr = ship.AllCameras;
            if (arr == null) return;
            for (int i = 0; i < arr.Length; i++)
            {
                var c = arr[i];
                // Null entries are skipped, which shifts later indices; the network index only
                // lines up if every client skips the same entries.
                if (c == null) continue;
                var p = c.transform.position;
                // Original is the home position used by VoltarTodas, Colocar and Referencia, and Z
                // is kept so that Mover changes only x and y.
                _cams.Add(new Cam { C = c, Original = p, Z = p.z });
            }
        }
        catch (Exception e) { Ultimo = "lista: " + e.Message; }
    }

    /// <summary>
    /// Puts every moved camera back without announcing it, then forgets the ship and the screen
    /// matching, so the next Listar or Casar starts from scratch.
    /// </summary>
    public static void Limpar()
    {
        VoltarTodas(avisar: false);
        _cams.Clear();
        _navio = System.IntPtr.Zero;
        _telaDe = System.IntPtr.Zero;
        _vista = null;
        _planetaDe = System.IntPtr.Zero;
        _planetaCam = -1;
        Casamento = "";
    }

    private static V2 Pos(Cam c) { var p = c.C.transform.position; return new V2(p.x, p.y); }
    /// <summary>
    /// A linear search. This index is what travels over the network, so it must match the order of
    /// the other clients' lists.
    /// </summary>
    private static int Indice(Cam c) { return _cams.IndexOf(c); }

    // Se esse braço está segurando alguma câmera.
    public static bool Segurando(BracoFisica br)
    {
        foreach (var c in _cams)
            if (c.Mao == br) return true;
        return false;
    }

    // Tem alguma câmera de segurança livre a até `raio` de `m`?
    public static bool Perto(V2 m, float raio)
    {
        if (!Ligado) return false;
        Listar();
        foreach (var c in _cams)
        {
            if (c.C == null) continue;
            // Só a livre: uma segurada, pela gente ou por outro, não conta.
            if (c.Mao != null || c.Dono != 255) continue;
            // The extra 0.22 widens the test: with raio 0.3, a camera up to 0.52 away counts.
            if (V2.Dist(Pos(c), m) < raio + 0.22f) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the renderer of the closest free camera strictly closer than alcance and puts its
    /// position in ponto; with none, it returns null and ponto stays equal to de.
    /// </summary>
    public static SpriteRenderer MaisPerto(V2 de, float alcance, out V2 ponto)
    {
        ponto = de;
        if (!Ligado) return null;
        Listar();
        SpriteRenderer best = null;
        float bd = alcance;
        foreach (var c in _cams)
        {
            if (c.C == null) continue;
            if (c.Mao != null || c.Dono != 255) continue;
            float d = V2.Dist(Pos(c), de);
            if (d < bd)
            {
                bd = d;
                ponto = Pos(c);
                try { best = c.C.GetComponent<SpriteRenderer>(); } catch { }
            }
        }
        return best;
    }

    // Cada câmera mexida volta pra onde estava; com `avisar`, as que a gente pôs são anunciadas na rede.
    private static void VoltarTodas(bool avisar)
    {
        foreach (var c in _cams)
        {
            if (c.C == null) continue;
            // Só o que foi mexido de verdade: uma que nunca saiu da casa fica quieta.
            bool mexi = c.Mao != null || c.Dono != 255;
            // A camera counts as moved if it is held, or if it sits more than 0.02 units from home
            // (0.02² = 0.0004).
            try { mexi |= (c.C.transform.position - c.Original).sqrMagnitude > 0.0004f; } catch { }
            if (!mexi) continue;
            c.Mao = null;
            c.Dono = 255;
            try { c.C.transform.position = c.Original; } catch { }
            Voltaram++;
            // Only cameras this client placed are announced, so each placement is undone on the
            // network by whoever made it, as a Colocou event at the home position.
            if (avisar && c.PusEu && RedeBracos.Online)
                RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.CameraDeSeguranca, (byte)Indice(c), Colocou,
                    new V2(c.Original.x, c.Original.y),
                    0, true);
            c.PusEu = false;
        }
    }

    /// <summary>
    /// Order matters here. Listar runs before the meeting check so a new ship's list exists; the
    /// local hands run before the move loop so a camera grabbed this frame follows at once;
    /// AtualizarTela runs last, after all positions are final.
    /// </summary>
    public static void Quadro(float dt)
    {
        if (!Ligado)
        {
            // Desligou: cada uma volta pra onde estava.
            if (_cams.Count > 0) VoltarTodas(avisar: false);
            return;
        }
        Listar();

        bool reuniao = false;
        try { reuniao = MeetingHud.Instance != null; } catch { }
        // A reunião abriu: as câmeras voltam pra casa.
        if (reuniao && !_reuniaoAntes) { VoltarTodas(avisar: true); Ultimo = "reunião: as câmeras voltaram"; }
        _reuniaoAntes = reuniao;
        // While a meeting stays open, nothing is grabbed or moved.
        if (reuniao) return;
        var l = Bracos.Local;
        if (l != null && l.Visivel && !l.Destruido) Maos(l);

        foreach (var c in _cams)
        {
            if (c.C == null) continue;
            // A local holder takes priority over a remote Dono when both are set.
            if (c.Mao != null) Mover(c, c.Mao.Mao);
            else if (c.Dono != 255)
            {
                var d = Bracos.DoJogador(c.Dono);
                // A remote holder who is gone or destroyed releases the camera where it stands,
                // with no placement and no event.
                if (d == null || d.Destruido) { c.Dono = 255; continue; }
                // MaoD, set from the Pegou event, picks which of the remote player's two hands the
                // camera follows.
                Mover(c, (c.MaoD ? d.D : d.E).Mao);
            }
        }
        AtualizarTela();
    }

    private static void Mover(Cam c, V2 p)
    {
        try
        {
            // O z é o da própria câmera.
            c.C.transform.position = new Vector3(p.X, p.Y, c.Z);
        }
        catch { }
    }

    // As mãos do jogador local: a fechada arranca a câmera livre mais perto, e ao abrir a câmera é colocada.
    private static void Maos(BracosDoJogador l)
    {
        // Each hand is handled on its own, so both hands may hold a camera at once.
        foreach (var mao in new[] { l.E, l.D })
        {
            if (Faca.EhMaoDaFaca(l, mao)) continue;     // mão da faca: quem cuida é a própria faca
            Cam seguindo = null;
            // If several cameras point to this hand, the last one in the list wins.
            foreach (var c in _cams) if (c.Mao == mao) seguindo = c;

            if (seguindo != null)
            {
                // Abriu a mão: a câmera é colocada onde foi solta.
                if (!mao.PegadaFechada) Colocar(seguindo, mao.Mao, avisar: true);
                continue;
            }
            if (!mao.PegadaFechada) continue;                // aberta: não arranca nada

            // Fechada: arranca a câmera de segurança livre mais perto, dentro do alcance.
            // Nunca com a mão ancorada ou segurando uma decoração.
            float alcance = 0.3f * l.Escala + 0.12f;
            // Reach grows with the player's scale: at Escala 1, the camera must be closer than
            // 0.42 units to the hand.
            if (mao.Ancora.HasValue || Decoracoes.Segurando(mao)) continue;
            Cam best = null;
            float bd = alcance;
            foreach (var c in _cams)
            {
                if (c.C == null || c.Mao != null || c.Dono != 255) continue;
                float d = V2.Dist(Pos(c), mao.Mao);
                if (d < bd) { bd = d; best = c; }
            }
            if (best == null) continue;
            // Linking the camera to the hand is what makes Quadro carry it, and what makes Colocar
            // run when the hand opens.
            best.Mao = mao;
            Arrancadas++;
            Ultimo = "arrancou a câmera " + Indice(best) + " (" + Nome(best) + ")";
            Sons.Tocar(Som.Clank, new UnityEngine.Vector2(mao.Mao.X, mao.Mao.Y), 0.6f, 1.2f);
            // The event carries the index, Pegou, the hand position, and 1 when the hand is l.D or
            // 0 otherwise; Remoto reads that last value into MaoD.
            if (RedeBracos.Online) RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.CameraDeSeguranca,
                (byte)Indice(best), Pegou, mao.Mao, (short)(mao == l.D ? 1 : 0), true);
        }
    }

    private static string Nome(Cam c)
    {
        // Falls back to the object's name when CamName is null, and to "?" if reading either one
        // throws.
        try { return c.C.CamName ?? c.C.gameObject.name; } catch { return "?"; }
    }

    // Colocou: a câmera vai encostada na parede mais próxima da mão. Se esse ponto ficaria fora do
    // alcance de quem pôs, ela volta pro lugar original.
    private static void Colocar(Cam c, V2 onde, bool avisar)
    {
        c.Mao = null;
        bool achou;
        // Searches up to 0.9 units from the release point. If no wall is found, dest is the
        // release point itself and achou is false, which the log reports as "on the floor".
        V2 dest = ParedePerto(onde, 0.9f, out achou);
        // PusEu is set even when the camera goes back home, so a later meeting reset still
        // announces it.
        c.PusEu = true;
        // Out of reach counts as a return, not a placement, and the Colocou event sends the home
        // position so other players put it back too.
        if (!Alcanca(dest))
        {
            dest = new V2(c.Original.x, c.Original.y);
            Voltaram++;
            Ultimo = "a câmera " + Indice(c) + " ficaria fora do alcance: voltou pro lugar";
            Mover(c, dest);
            Sons.Tocar(Som.Clank, new UnityEngine.Vector2(dest.X, dest.Y), 0.7f, 0.9f);
            if (avisar && RedeBracos.Online)
                RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.CameraDeSeguranca, (byte)Indice(c), Colocou, dest, 0, true);
            return;
        }
        Mover(c, dest);
        Colocadas++;
        Ultimo = "colocou a câmera " + Indice(c) + (achou ? " na parede" : " no chão") + " em " + dest.X.ToString("0.00") + "," + dest.Y.ToString("0.00");
        Sons.Tocar(Som.Clank, new UnityEngine.Vector2(dest.X, dest.Y), 0.7f, 0.9f);
        if (avisar && RedeBracos.Online)
            RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.CameraDeSeguranca, (byte)Indice(c), Colocou, dest, 0, true);
    }

    // O teste de alcance: a parte bloqueada por parede do caminho dos pés até o ponto, comparada
    // com a escala do braço.
    private static bool Alcanca(V2 p)
    {
        try
        {
            var l = Bracos.Local;
            // With no local player, or on any exception, placement is allowed; a point under 0.05
            // units from the feet always passes.
            if (l == null) return true;
            var pes = l.Pes();
            float d = V2.Dist(pes, p);
            if (d < 0.05f) return true;
            // Only the wall-blocked share of the distance from the feet counts. For example, d = 2
            // with Livre 0.75 gives 0.5, which passes against 1.05 × max(0.6, Escala), that is
            // 1.05 at scale 1.
            return (1f - System.Math.Min(1f, Paredes.Livre(pes, p))) * d
                <= 1.05f * System.Math.Max(0.6f, l.Escala);
        }
        catch { return true; }
    }

    /// <summary>
    /// Casts eight rays 45° apart and keeps the closest wall hit within ate, placing the point 0.12
    /// short of the hit and never behind the start. For example, with ate 0.9, a hit at fraction
    /// 0.5 gives dist 0.45 and a point 0.33 along that direction.
    /// </summary>
    private static V2 ParedePerto(V2 p, float ate, out bool achou)
    {
        achou = false;
        float best = ate;
        V2 dest = p;
        for (int k = 0; k < 8; k++)
        {
            float ang = k * (float)System.Math.PI / 4f;
            var dir = new V2(UnityEngine.Mathf.Cos(ang), UnityEngine.Mathf.Sin(ang));
            float l = Paredes.Livre(p, p + dir * ate);
            // A free fraction of 1 or more means there is no wall in that direction.
            if (l >= 1f) continue;
            float dist = l * ate;
            if (dist < best)
            {
                best = dist;
                dest = p + dir * System.Math.Max(0f, dist - 0.12f);
                achou = true;
            }
        }
        return dest;
    }

    private static string Pz(Vector3 v)
    {
        // Invariant culture keeps a dot as the decimal mark, so the comma stays an unambiguous x,y
        // separator.
        return v.x.ToString("0.00", CultureInfo.InvariantCulture) + "," + v.y.ToString("0.00", CultureInfo.InvariantCulture);
    }

    // A referência de UMA câmera: a posição atual dela quando bate com a base do jogo menos o
    // `Offset`, senão a posição original guardada.
    private static Vector3 Referencia(SurvCamera c, Vector3 baseDoJogo)
    {
        var t = c.transform.position;
        var o = c.Offset;
        float ex = baseDoJogo.x - o.x - t.x, ey = baseDoJogo.y - o.y - t.y;
        // Takes the current position when it lies within 0.05 units of baseDoJogo minus Offset
        // (0.05² = 0.0025).
        if (ex * ex + ey * ey < 0.0025f) return t;
        Listar();
        foreach (var c2 in _cams)
            if (c2.C != null && c2.C.Pointer == c.Pointer) return c2.Original;
        return t;
    }

    // Casa as câmeras da tela com as do jogo pela posição, cada câmera do jogo usada uma vez só.
    private static void Casar(SurveillanceMinigame sm, UnityEngine.Camera[] cams, Il2CppReferenceArray<SurvCamera> todas)
    {
        // Greedy matching: views are taken in order and each one claims the nearest unused game
        // camera, so an earlier view can take a camera that would fit a later view better.
        Listar();
        _telaDe = sm.Pointer;
        _vista = new int[cams.Length];
        _base = new Vector3[cams.Length];
        _ref = new Vector3[cams.Length];
        var tirada = new bool[todas.Length];
        string dump = "";
        for (int i = 0; i < cams.Length; i++)
        {
            _vista[i] = -1;
            if (cams[i] == null) continue;
            var ponto = cams[i].transform.position;
            float best = float.MaxValue;
            int bi = -1;
            for (int k = 0; k < todas.Length; k++)
            {
                if (tirada[k] || todas[k] == null) continue;
                var off = todas[k].Offset;
                var camPos = todas[k].transform.position;
                // A mais próxima entre a posição com e sem `Offset`.
                float d2 = System.Math.Min(D2(camPos + off, ponto), D2(camPos, ponto));
                // A posição original também conta, pra câmera que foi mexida.
                foreach (var c2 in _cams)
                    if (c2.C != null && c2.C.Pointer == todas[k].Pointer)
                        d2 = System.Math.Min(d2, System.Math.Min(D2(c2.Original + off, ponto), D2(c2.Original, ponto)));
                if (d2 < best) { best = d2; bi = k; }
            }
            // When no unused camera is left, the view stays at -1 and its reference is its own
            // position.
            if (bi >= 0) tirada[bi] = true;
            _vista[i] = bi;
            _base[i] = ponto;
            _ref[i] = bi >= 0 ? Referencia(todas[bi], ponto) : ponto;
            // This readable pairing log ends up in Casamento for Resumo.
            dump += (dump.Length > 0 ? " | " : "") + i + ">" + bi
                + " jogo=" + Pz(ponto) + (bi >= 0 ? " cam=" + Pz(todas[bi].transform.position) + " ref=" + Pz(_ref[i]) : "");
        }
        Casamento = dump;
    }

    /// <summary>
    /// Squared distance in x and y only, with z ignored; callers compare it against squared
    /// thresholds, so no square root is needed.
    /// </summary>
    private static float D2(Vector3 a, Vector3 b) { return (a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y); }

    // O evento de câmera vindo de outro jogador: pegou (a câmera segue a mão dele) ou colocou.
    internal static void Remoto(in Nucleo.Rede.Evento ev)
    {
        if (!Ligado) return;
        Listar();
        // Alvo is the sender's list index, and one beyond this client's list is dropped.
        if (ev.Alvo >= _cams.Count) return;
        var c = _cams[ev.Alvo];
        if (ev.Detalhe == Pegou)
        {
            // A remote grab leaves any local Mao untouched, and Quadro keeps preferring the local
            // hand while it is set.
            c.Dono = ev.Quem;
            c.MaoD = ev.C == 1;
            return;
        }
        if (ev.Detalhe == Colocou)
        {
            c.Dono = 255;
            c.Mao = null;
            // The placement position is decoded from ev.A and ev.B through Nucleo.Rede.Evento.DQ.
            Mover(c, new V2(Nucleo.Rede.Evento.DQ(ev.A), Nucleo.Rede.Evento.DQ(ev.B)));
            Colocadas++;
        }
    }

    /// <summary>
    /// Builds debug text: the counters, then each camera's position, marked with * when it is more
    /// than 0.02 units from home, then the open surveillance or planet screen; errors in the screen
    /// part are ignored.
    /// </summary>
    public static string Resumo()
    {
        string s = "cameras: n=" + _cams.Count + " arrancadas=" + Arrancadas + " colocadas=" + Colocadas
            + " telas=" + TelasAtualizadas + " ultimo=[" + Ultimo + "]";
        var cu = CultureInfo.InvariantCulture;
        for (int i = 0; i < _cams.Count; i++)
        {
            var c = _cams[i];
            if (c.C == null) continue;
            var p = c.C.transform.position;
            bool mexeu = (p - c.Original).sqrMagnitude > 0.0004f;
            s += " | " + i + (mexeu ? "*" : "") + "=" + p.x.ToString("0.00", cu) + "," + p.y.ToString("0.00", cu);
        }
        try
        {
            var m = Minigame.Instance;
            var sm = (m != null) ? m.TryCast<SurveillanceMinigame>() : null;
            if (sm != null)
            {
                var tela = sm.GetComponentsInChildren<UnityEngine.Camera>(true);
                s += " | cru=" + Cru + " vistas(" + Casamento + ") tela:";
                for (int i = 0; i < tela.Length; i++)
                    s += " " + i + "=" + tela[i].transform.position.x.ToString("0.00", cu) + ","
                        + tela[i].transform.position.y.ToString("0.00", cu);
            }
            var pl = (m != null) ? m.TryCast<PlanetSurveillanceMinigame>() : null;
            if (pl != null && pl.Camera != null)
                s += " | cru=" + Cru + " planeta: cam " + pl.currentCamera
                    + " tela=" + Pz(pl.Camera.transform.position) + " (" + Casamento + ")";
        }
        catch { }
        return s;
    }

    /// <summary>
    /// Per-camera state: Mao is the local hand holding the camera, Dono is the remote holder's id
    /// or 255 for none, MaoD picks the remote hand, and PusEu records whether this client placed it
    /// last.
    /// </summary>
    private sealed class Cam
    {
        public SurvCamera C;
        public Vector3 Original;
        public BracoFisica Mao;
        public bool MaoD;
        public float Z;
        public bool PusEu;
        public byte Dono = 255;
    }

    private static readonly System.Collections.Generic.List<Cam> _cams = new();
    public static string Ultimo = "";
    private static int _planetaCam = -1;   // o número da câmera de planeta
    public static string Casamento = "";
}
