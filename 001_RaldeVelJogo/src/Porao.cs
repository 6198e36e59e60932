/*
 * Builds an extra room far below the lowest vent of the current ship and runs everything that
 * happens inside it. The room has its own colliders and procedurally generated art, with one hole
 * in its back wall per vent plus extra holes for craters. Montar must run first, since Pronto
 * gates most entry points, and Limpar tears it all down; every method shares the rectangle _sala,
 * the hole list _furos and the root object. Cair and MarcarDentro put a player inside and start
 * the hang-fall-lie-stand sequence kept in _despenca. The dt-taking methods Vigiar, Pernas,
 * Escalar and Teias then keep players inside, animate falls, handle climbing back to the ship and
 * hide the meeting screen and chat. _dentro, keyed by player id, is the one record of who counts
 * as inside.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RaldeVel.Nucleo;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

namespace RaldeVel.Jogo;
// O porão -- uma sala a mais de baixo da nave, um andar abaixo do mapa. As salas são
// feitas de colisor a colisor (não dependem do que o jogo montou); o detalhe verde-musgo é só arte
// por cima, gerada na hora e sem textura gravada.

internal static partial class Porao
{
    /// <summary>
    /// Durations in seconds of the four Despencar phases: 2.0 hanging, 0.6 falling, 0.7 lying and
    /// 0.9 standing up, about 4.2 s from grabbing the hole to walking again.
    /// </summary>
    private const float TempoPendurado = 2.0f;
    private const float TempoQueda = 0.6f;
    private const float TempoDeitado = 0.7f;
    private const float TempoLevanta = 0.9f;
    /// <summary>
    /// Height of the back wall drawn above _sala.yMax. NaSala counts that whole band as inside the
    /// room, so a player hanging on the wall is still tracked.
    /// </summary>
    private const float AlturaDaParede = 6f;
    /// <summary>
    /// Holes sit 4.3 above the floor's top edge, inside the 6-high wall. Hanging feet end up about
    /// 3.25 above the floor edge, which sets the fall height.
    /// </summary>
    private const float AlturaDoBuraco = 4.3f;

    /// <summary>
    /// One hole in the back wall. Navio is the matching point on the ship, Parede the hole mouth on
    /// the wall and Chao the floor spot just below it. For crater holes Vent is null.
    /// </summary>
    internal sealed class Furo
    {
        public Vent Vent;
        /// <summary>
        /// Lookups by duct number (Cair, MarcarDentro, FuroDoDuto, Pernas) compare against this:
        /// the vent's own Id for vent holes, the crater id for crater holes.
        /// </summary>
        public int Id;
        public V2 Navio;
        public V2 Parede;
        public V2 Chao;
        public string Nome;
        public SpriteRenderer PernaE;
        public SpriteRenderer PernaD;
        public SpriteRenderer Brilho;    // o brilho que aparece quando a mão passa perto
    }

    /// <summary>
    /// Parent of every piece of art and collider Montar creates, so destroying it in Limpar removes
    /// the whole room at once. Pronto requires it to be non-null.
    /// </summary>
    private static GameObject _raiz;
    /// <summary>
    /// Pointer of the ShipStatus the room was built for. Desligar compares it with the current ship
    /// before pulling the local player out.
    /// </summary>
    private static IntPtr _navio;
    private static readonly List<Furo> _furos = new();
    /// <summary>
    /// The walkable floor rectangle. The back wall extends AlturaDaParede above yMax, and most
    /// placement math is relative to its edges.
    /// </summary>
    private static Rect _sala;
    /// <summary>
    /// Depth of the back wall. Wall decorations use small negative offsets from it, which fixes
    /// their front-to-back order.
    /// </summary>
    private static float _zParede;
    /// <summary>
    /// The single climb in progress for the local player, or null. Only one climb exists at a time,
    /// and AgarrarBuracoAuto refuses to start another.
    /// </summary>
    private static Escalada _escalada;
    /// <summary>
    /// Makes Desaparecidos relabel the vote screen only once per meeting. Vigiar resets it whenever
    /// no meeting is running.
    /// </summary>
    private static bool _desaparecidosMarcados;
    /// <summary>
    /// Counters only read by the summary strings for diagnostics.
    /// </summary>
    public static int Caidos;
    public static int Subidas;
    public static int SaiuNaReuniao;

    // ---------------- estado ----------------
    // Onde cada um está: o id do jogador -> onde os pés dele ficam dentro da sala.
    private static readonly Dictionary<byte, V2> _dentro = new();

    // Os que estão caindo da parede e ainda não tocaram o chão.
    private sealed class Queda { public V2 De, Para; public float T0, Dur; }
    /// <summary>
    /// Short drops from the wall down to the floor (after letting go of a hole or the wall). Vigiar
    /// moves x linearly and y with u², so the fall speeds up.
    /// </summary>
    private static readonly Dictionary<byte, Queda> _caindo = new();

    // A entrada caindo: pendurado pelas mãos -> queda até o chão -> deitado -> levanta.
    private sealed class Despenca
    {
        /// <summary>
        /// The hole the player came through. Every phase reads its Parede or Chao.
        /// </summary>
        public Furo F;
        /// <summary>
        /// T0 is when the sequence started and drives the hanging sway; TFase is when the current
        /// phase began and times each phase.
        /// </summary>
        public float T0, TFase;
        public int Fase;      // 0 pendurado · 1 caindo · 2 deitado · 3 levantando
        /// <summary>
        /// +1 for even player ids and -1 for odd ones, so players tip to alternating sides when
        /// they land.
        /// </summary>
        public float Lado;    // pra que lado tomba
    }
    /// <summary>
    /// Players currently in the hang-fall-lie-stand sequence. Vigiar checks this before _caindo, so
    /// an entry here overrides normal movement.
    /// </summary>
    private static readonly Dictionary<byte, Despenca> _despenca = new();

    // A subida: uma mão agarrada no buraco puxa o corpo até a boca dele.
    private sealed class Escalada
    {
        /// <summary>
        /// The hole being climbed. The player is pulled from Inicio toward a point 0.3 below its
        /// mouth.
        /// </summary>
        public Furo F;
        public BracoFisica Br;
        /// <summary>
        /// Feet position at the moment of grabbing, used as the start of the climb.
        /// </summary>
        public V2 Inicio;
        /// <summary>
        /// Climb progress from 0 to 1. Escalar raises it while the hand pulls and lowers it when
        /// pulling stops; reaching 1 exits the room.
        /// </summary>
        public float P;
        /// <summary>
        /// Set by AgarrarBuracoAuto. The climb then rises at a fixed rate and ignores where the
        /// hand is aimed.
        /// </summary>
        public bool Auto;
    }

    // Pó e poeira parados no ar da sala.
    private static readonly List<(SpriteRenderer r, V2 pos, V2 deriva, float offset)> _poeira = new();

    // Corpos no porão: cada um com a teia que cresce por cima dele.
    private static readonly List<(DeadBody corpo, SpriteRenderer teia, float nasceu)> _corpos = new();

    // Os jogadores que este lado escondeu por estarem no porão.
    private static readonly HashSet<byte> _escondidosPeloPorao = new();

    /// <summary>
    /// True only after Montar created the root and at least one hole. A ship without vents leaves
    /// it false, which disables entry and the per-player work.
    /// </summary>
    public static bool Pronto => _raiz != null && _furos.Count > 0;
    internal static Rect Sala => _sala;
    internal static float ZParede => _zParede;
    internal static float AlturaDaParedeV => AlturaDaParede;

    /// <summary>
    /// Packs room state into the float buffer m. Slots cab+2 to cab+9 hold flags, the room
    /// rectangle and the wall height. Then each hole takes six floats starting at ini, up to max
    /// holes, and the return value is how many were written. Example: ini=20 writes the third hole
    /// (n=2) into m[32] to m[37].
    /// </summary>
    internal static int ParaO3D(float[] m, int cab, int ini, int max)
    {
        m[cab + 2] = Pronto ? 1 : 0;
        m[cab + 3] = Fechado ? 1 : 0;
        m[cab + 4] = ContemLocal ? 1 : 0;
        m[cab + 5] = _sala.xMin; m[cab + 6] = _sala.yMin; m[cab + 7] = _sala.width; m[cab + 8] = _sala.height;
        m[cab + 9] = AlturaDaParede;
        int n = 0;
        foreach (var f in _furos)
        {
            if (n >= max) break;
            // Six floats per hole: id, wall x and y, floor x and y, and a last slot that is always
            // 0.
            int j = ini + n * 6;
            m[j] = f.Id; m[j + 1] = f.Parede.X; m[j + 2] = f.Parede.Y;
            m[j + 3] = f.Chao.X; m[j + 4] = f.Chao.Y; m[j + 5] = 0f; // aberto
            n++;
        }
        return n;
    }
    // O lugar seguro da sala: perto da luz fraca o parasita não persegue.
    internal static V2 Seguro;
    internal static bool TemSeguro;
    /// <summary>
    /// Only true after LugarSeguro has chosen a spot, and then only within RaioSeguro (1.05 by
    /// default) of it.
    /// </summary>
    internal static bool NoSeguro(V2 p) => TemSeguro && V2.Dist(p, Seguro) < RaioSeguro;
    private static SpriteRenderer _luzSegura;

    // Na reunião quem está no porão some da votação e só ouve; andando lá embaixo ele anda de verdade.
    private static bool _saiuNaReuniao;
    /// <summary>
    /// Fechar stores the current ship pointer here, and NovoFuroDeCratera puts it back to zero.
    /// </summary>
    private static IntPtr _fechadoNoNavio;
    public static int PassosNaReuniao;
    internal static bool EmReuniaoAgora => EmReuniao();
    /// <summary>
    /// Relabels the vote entries of tracked players as missing, greys the name, and disables each
    /// entry, skipping the local player. The flag is set only after a non-empty vote list was
    /// processed, so an early call before the meeting UI exists is retried next time.
    /// </summary>
    private static void Desaparecidos()
    {
        if (_desaparecidosMarcados) return;
        try
        {
            var mh = MeetingHud.Instance;
            if (mh == null || mh.playerStates == null || mh.playerStates.Length == 0) return;
            var eu = Bracos.Local;
            // marca só os que estão no porão (menos eu)
            foreach (var q in mh.playerStates)
            {
                if (q == null) continue;
                byte idd = q.PlayerId.Value;
                if (!_dentro.ContainsKey(idd)) continue;
                // The local player's own entry is left alone even when the local player is inside.
                if (eu != null && idd == eu.Pc.PlayerId) continue;
                if (q.NameText != null) { q.NameText.text = "DESAPARECIDO"; q.NameText.color = new Color(0.55f, 0.55f, 0.55f, 1f); }
                // A failure to disable one entry must not stop the rest from being marked, so each
                // call is wrapped on its own.
                try { q.SetDisabled(); } catch { }
            }
            _desaparecidosMarcados = true;
        }
        catch { }
    }

    internal static bool Escalando => _escalada != null;
    internal static bool DentroDaSala(V2 p) => Pronto && NaSala(p);

    /// <summary>
    /// Nearest hole by straight-line distance between its ship point and the given ship position.
    /// Returns null when there are no holes.
    /// </summary>
    internal static Furo FuroMaisPerto(V2 naNave)
    {
        Furo melhor = null; float d = float.MaxValue;
        foreach (var f in _furos)
        {
            float dd = V2.Dist(f.Navio, naNave);
            if (dd < d) { d = dd; melhor = f; }
        }
        return melhor;
    }

    /// <summary>
    /// Exposes Snap, which takes feet coordinates rather than the transform position.
    /// </summary>
    internal static void SnapPes(BracosDoJogador b, V2 pes) => Snap(b, pes);

    // O buraco do porão que é mais rápido de chegar pela nave: confere o caminho a pé
    // dos mais perto em linha reta e pega o de menor distância percorrida.
    internal static Furo FuroPeloCaminho(V2 naNave)
    {
        // Sorts a copy of the holes by straight-line distance, so _furos keeps its order, then
        // asks Navegacao for walking paths from at most the three nearest. Returns the hole with
        // the shortest path found, or null if none of those three has a path.
        var ordenados = new List<Furo>(_furos);
        ordenados.Sort((a, b) => V2.Dist(a.Navio, naNave).CompareTo(V2.Dist(b.Navio, naNave)));
        Furo melhor = null;
        float melhorDist = float.MaxValue;
        // confere os 3 mais perto (se o da frente já for maior que o melhor a pé, para)
        for (int i = 0; i < ordenados.Count && i < 3; i++)
        {
            // A walking path can't be shorter than the straight line, so once a hole's straight
            // distance reaches the best walk so far, no later hole can win.
            if (V2.Dist(ordenados[i].Navio, naNave) >= melhorDist) break;
            float d;
            if (Navegacao.Caminho(ordenados[i].Navio, naNave, out d, 20000, 8, true) != null && d < melhorDist)
            {
                melhorDist = d;
                melhor = ordenados[i];
            }
        }
        return melhor;
    }

    internal static void Fechar()
    {
        // Stores the current ship pointer. Any failure, such as no ship instance, is ignored and
        // leaves the old value.
        try { _fechadoNoNavio = ShipStatus.Instance.Pointer; } catch { }
    }

    // ---------------- crateras: buracos extras abertos na hora, sem Vent do jogo --------
    private static readonly List<(int id, List<GameObject> peças)> _furosCratera = new();

    /// <summary>
    /// Adds a hole with no Vent for a crater at ship position navio and builds its art. Nothing
    /// happens when the room isn't built or a hole with this id already exists.
    /// </summary>
    internal static void NovoFuroDeCratera(int id, V2 navio)
    {
        if (!Pronto || _raiz == null) return;
        // The reset happens before the duplicate-id check, so a repeated id still clears the
        // stored pointer.
        _fechadoNoNavio = IntPtr.Zero;
        foreach (var f in _furos) if (f.Id == id) return;
        // a entrada nasce no porão à mesma posição relativa da de cima
        float nAxMin = float.MaxValue, nAxMax = float.MinValue;
        foreach (var f in _furos) if (f.Vent != null) { nAxMin = Math.Min(nAxMin, f.Navio.X); nAxMax = Math.Max(nAxMax, f.Navio.X); }
        // The crater's ship x is placed relative to the span of the vent holes' ship x values and
        // mapped onto the room. Example: vents span x 10 to 30 and the crater is at 25, so u=0.75;
        // a room from 0 to 20 gives lerp(1.4, 18.6, 0.75) = 14.3. With no vent holes, or all at
        // one x, u is 0.5.
        float u = nAxMax > nAxMin ? Mathf.Clamp01((navio.X - nAxMin) / (nAxMax - nAxMin)) : 0.5f;
        float x = Mathf.Lerp(_sala.xMin + 1.4f, _sala.xMax - 1.4f, u);   // sem cair em cima de outro buraco
        for (int tent = 0; tent < 10; tent++)
        {
            bool muito = false;
            foreach (var f in _furos) if (Math.Abs(f.Parede.X - x) < 0.72f) { muito = true; break; }
            if (!muito) break;
            // Moves away from holes closer than 0.72 in alternating directions with a growing
            // step. Ignoring clamping, the offsets from the start are +0.75, −0.75, +1.5, −1.5 and
            // so on. After ten tries x is kept even if still close.
            x = Mathf.Clamp(x + (tent % 2 == 0 ? 1f : -1f) * 0.75f * (tent + 1), _sala.xMin + 0.8f, _sala.xMax - 0.8f);
        }
        var fur = new Furo { Vent = null, Id = id, Navio = navio,
            Parede = new V2(x, _sala.yMax + AlturaDoBuraco), Chao = new V2(x, _sala.yMax - 0.55f), Nome = "Cratera" };
        _furos.Add(fur);
        var raiz = _raiz.transform;
        var pecas = new List<GameObject>();
        var luz = PoraoArte.Peca(raiz, "luz", PoraoArte.Brilho(), new Vector3(x, fur.Parede.Y, _zParede - 0.0005f), 1.5f, 0f);
        luz.color = new Color(1f, 0.6f, 0.4f, 0.3f);
        pecas.Add(luz.gameObject);
        var cra = PoraoArte.Peca(raiz, "cratera", PoraoArte.Cratera(), new Vector3(x, fur.Parede.Y, _zParede - 0.001f), 1f, 0f);
        cra.transform.localScale = new Vector3(0.6f, 0.45f, 1f);
        pecas.Add(cra.gameObject);
        fur.Brilho = PoraoArte.Peca(raiz, "brilho", PoraoArte.Brilho(), new Vector3(x, fur.Parede.Y, _zParede - 0.0009f), 1.25f, 0f);
        fur.Brilho.color = new Color(1f, 0.85f, 0.25f, 0.55f);
        fur.Brilho.enabled = false;
        pecas.Add(fur.Brilho.gameObject);
        fur.PernaE = PoraoArte.Peca(raiz, "pernaE", PoraoArte.Perna(), new Vector3(x - 0.1f, fur.Parede.Y - 0.1f, _zParede - 0.002f), 1f, 0f);
        fur.PernaD = PoraoArte.Peca(raiz, "pernaD", PoraoArte.Perna(), new Vector3(x + 0.1f, fur.Parede.Y - 0.1f, _zParede - 0.002f), 1f, 0f);
        // The legs stay hidden until Pernas finds someone stuck in this hole.
        fur.PernaE.gameObject.SetActive(false); fur.PernaD.gameObject.SetActive(false);
        pecas.Add(fur.PernaE.gameObject); pecas.Add(fur.PernaD.gameObject);
        // The art objects are recorded under the crater id so TirarFurosDeCratera can destroy
        // them.
        _furosCratera.Add((id, pecas));
        Ultimo = "porão: buraco novo da cratera " + id + " (o porão reabriu)";
    }

    // Some com as crateras e tira os buracos delas de _furos
    internal static void TirarFurosDeCratera()
    {
        // Destroys each crater's art and drops its hole from _furos. Only entries with that id and
        // no Vent are removed, so a vent hole with the same number stays. The backward loop keeps
        // indices valid while removing.
        foreach (var (id, pecas) in _furosCratera)
        {
            foreach (var g in pecas) { try { if (g != null) UnityEngine.Object.Destroy(g); } catch { } }
            for (int i = _furos.Count - 1; i >= 0; i--)
                if (_furos[i].Id == id && _furos[i].Vent == null) _furos.RemoveAt(i);
        }
        _furosCratera.Clear();
    }
    /// <summary>
    /// Created lazily by Fundir and parented to the root. Limpar only drops the reference because
    /// destroying the root already removes it.
    /// </summary>
    private static SpriteRenderer _bolha;
    internal static void EsconderBolha() { try { if (_bolha != null) _bolha.gameObject.SetActive(false); } catch { } }

    // -------- os ovos dos nascedouros --------
    private static readonly List<(SpriteRenderer r, V2 alvo, float escalaBase, float nasceu)> _ovos = new();
    /// <summary>
    /// Counts eggs whose renderer still exists and is active. PuxarOvos deactivates eggs instead of
    /// removing them from the list.
    /// </summary>
    internal static int OvosNoPorao { get { int n = 0; foreach (var o in _ovos) if (o.r != null && o.r.gameObject.activeSelf) n++; return n; } }
    /// Puxa os ovos pro centro (u 0 -> 1) e some com eles. Devolve quantos sumiram neste passo.
    internal static int PuxarOvos(V2 centro, float u)
    {
        // Staggers the eggs. Egg i starts moving at u = i·0.75/total and needs another 0.25 of u
        // to reach the centre, so every egg arrives by u = 1. Example with 4 eggs: egg 3 starts at
        // 0.5625 and arrives at 0.8125. Eggs already inactive are skipped, and only eggs that
        // finish in this call are counted.
        int total = _ovos.Count, puf = 0;
        for (int i = 0; i < total; i++)
        {
            var o = _ovos[i];
            if (o.r == null || !o.r.gameObject.activeSelf) continue;
            float g0 = i * 0.75f / Math.Max(1, total);
            float su = Nucleo.M.Clamp01((u - g0) / 0.25f);
            if (su <= 0f) continue;
            // Smoothstep of su, so each egg eases out of its spot and into the centre.
            float su2 = su * su * (3f - 2f * su);
            var p = V2.Lerp(o.alvo, centro, su2);
            // Adds a fast sideways jitter and gives z = y/1000, slightly forward, to keep the
            // usual depth order by height.
            o.r.transform.position = new Vector3(p.X + 0.04f * (float)Math.Sin(Time.unscaledTime * 30f + i), p.Y, p.Y / 1000f - 0.001f);
            // encolhe no caminho e some no fim
            float es = o.escalaBase * (su > 0.6f ? 1f - (su - 0.6f) / 0.4f * 0.9f : 1f);
            o.r.transform.localScale = new Vector3(es, es * (1f + 0.25f * su2), 1f);
            if (su >= 1f) { o.r.gameObject.SetActive(false); puf++; }
        }
        return puf;
    }

    /// <summary>
    /// First hole with the given id, or null.
    /// </summary>
    internal static Furo FuroDoDuto(int id)
    {
        foreach (var f in _furos) if (f.Id == id) return f;
        return null;
    }

    /// <summary>
    /// Forgets everyone inside along with their fall and hang animations. The room itself and
    /// hidden players are left as they are.
    /// </summary>
    internal static void LimparDentro() { _dentro.Clear(); _despenca.Clear(); _caindo.Clear(); }

    /// A bolha cresce e pulsa no centro da sala (u 0 -> 1) e puxa pra ela quem está no porão.
    internal static void Fundir(float u)
    {
        // Does nothing before the room is built. u goes from 0 to 1; each call resizes the pulsing
        // bubble and pulls movable players toward a point just below the room centre.
        if (!Pronto) return;
        var centro = new V2(_sala.center.x, _sala.center.y);
        Parasitas.Fundir(centro, u);
        if (_bolha == null)
        {
            _bolha = PoraoArte.Peca(_raiz.transform, "bolha", PoraoArte.Parasita(),
                new Vector3(centro.X, centro.Y - 0.6f, (centro.Y - 0.6f) / 1000f - 0.002f));
        }
        float t = Time.unscaledTime;
        // Smoothstep size from 0.3 to 2.9. Example: u = 0.5 gives 0.3 + 2.6·0.5 = 1.6.
        float alvo = 0.3f + 2.6f * u * u * (3f - 2f * u);
        _bolha.transform.localScale = new Vector3(alvo * (1f + 0.07f * (float)Math.Sin(t * 9f)), alvo * (1f - 0.07f * (float)Math.Sin(t * 9f)), 1f);
        _bolha.color = new Color(1f, 0.85f + 0.15f * (float)Math.Sin(t * 5f), 1f);
        foreach (var b in QuemEsta())
        {
            if (b == null) continue;
            // Remote players are only moved where Autoridade allows it, so clients don't fight
            // over positions.
            if (!b.Local && !Autoridade.PodeMover(b)) continue;
            var de = b.Pes();
            // Each call closes 3% to 8% of the remaining gap depending on u, so players approach
            // the centre gradually. Movement is also taken away so they can't walk off.
            Snap(b, V2.Lerp(de, centro + new V2(0, -0.4f), Math.Min(1f, 0.03f + 0.05f * u)));
            Movel(b, false);
        }
        // True only when this frame crossed a quarter-second boundary, so the sound plays about
        // four times a second regardless of frame rate.
        if ((int)(t * 4f) != (int)((t - Time.deltaTime) * 4f))
            Sons.Tocar(Som.Gosma, new Vector2(centro.X, centro.Y), 0.5f + 0.5f * u, 0.5f + 0.4f * u);
    }

    /// <summary>
    /// Enumerates _dentro lazily and yields only players that have arm data. The dictionary must
    /// not change while a caller is still iterating.
    /// </summary>
    public static IEnumerable<BracosDoJogador> QuemEsta()
    {
        foreach (byte id in _dentro.Keys)
        {
            var b = Bracos.DoJogador(id);
            if (b != null) yield return b;
        }
    }
    /// <summary>
    /// False for null and for any error reading the player id.
    /// </summary>
    public static bool Contem(BracosDoJogador b)
    { if (b == null) return false; try { return _dentro.ContainsKey(b.Pc.PlayerId); } catch { return false; } }
    public static bool ContemLocal => Contem(Bracos.Local);

    public static int EscondidosAgora => _escondidosPeloPorao.Count;
    /// <summary>
    /// For every other living, non-destroyed player: someone inside (tracked or standing in the
    /// room area) is hidden when euVejo is false and shown when it is true. Either way they are
    /// recorded in _escondidosPeloPorao. A recorded player found outside is removed from the set
    /// and shown again.
    /// </summary>
    private static void VisibilidadeDosOutros(bool euVejo)
    {
        foreach (var b in Bracos.Todos)
        {
            if (b == null || b.Local || b.Destruido) continue;
            byte id;
            bool vivo = false, dvent = false;
            try { id = b.Pc.PlayerId; vivo = b.Pc.Data != null && !b.Pc.Data.IsDead; dvent = b.Pc.inVent; }
            catch { continue; }
            // Dead players are dropped from the set without touching their visibility.
            if (!vivo) { _escondidosPeloPorao.Remove(id); continue; }
            bool aqui = _dentro.ContainsKey(id) || NaSala(b.Pes());
            if (aqui && !euVejo)
            {
                // está no porão e eu não vejo: esconde
                try { if (b.Pc.Visible) b.Pc.Visible = false; } catch { }
                _escondidosPeloPorao.Add(id);
            }
            else if (aqui) // eu vejo: mostra
            {
                try { if (!b.Pc.Visible) b.Pc.Visible = true; } catch { }
                // Visible players inside are still recorded, so leaving the room later goes
                // through the re-show branch.
                _escondidosPeloPorao.Add(id);
            }
            else if (_escondidosPeloPorao.Remove(id))
            {
                // saiu do porão: volta a aparecer (se não está no duto nem preso)
                if (!dvent && !Presos.EstaPreso(b)) try { if (!b.Pc.Visible) b.Pc.Visible = true; } catch { }
            }
        }
    }

    public static string ResumoRede()
    {
        var sb = new StringBuilder("porao=[");
        foreach (var kv in _dentro)
        {
            sb.Append(kv.Key);
            var bb = Bracos.DoJogador(kv.Key);
            if (bb != null && !bb.Local) try { var pp = bb.Pes(); sb.Append('@').Append(pp.X.ToString("0.0", CultureInfo.InvariantCulture)).Append(',').Append(pp.Y.ToString("0.0", CultureInfo.InvariantCulture)).Append(bb.Pc.Visible ? ":ve" : ":nao"); } catch { }
            sb.Append(' ');
        }
        return sb.ToString().TrimEnd() + "] euNoPorao=" + ContemLocal + " escondidos=" + _escondidosPeloPorao.Count;
    }

    /// <summary>
    /// Wall mouth of the hole closest in x only, ignoring height; null when there are no holes.
    /// </summary>
    internal static V2? BuracoPerto(V2 p)
    {
        Furo melhor = null; float d = float.MaxValue;
        foreach (var f in _furos)
        {
            float dd = Math.Abs(f.Parede.X - p.X);
            if (dd < d) { d = dd; melhor = f; }
        }
        return melhor == null ? (V2?)null : melhor.Parede;
    }

    // Marca o jogador como dentro do porão (e despenca ele se veio por um buraco conhecido).
    public static void MarcarDentro(BracosDoJogador b, int duto)
    {
        // Does nothing in arms-only mode. Otherwise it records the player's current feet as
        // inside. When the duct matches a hole and no sequence is running, it starts the hang
        // sequence at phase 0. Unlike Cair, it neither snaps the player nor locks movement. If
        // several holes share the id, the last match is used.
        if (Ajustes.SoBracos.Value) return;
        try
        {
            byte id = b.Pc.PlayerId;
            _dentro[id] = b.Pes();
            try { Plugin.Registro.LogInfo("[arms] porão: o " + id + " caiu (duto " + duto + ", pés " + b.Pes() + ", eu no porão=" + ContemLocal + ")"); } catch { }
            Furo f = null;
            foreach (var q in _furos) if (q.Id == duto) f = q;
            if (f != null && !_despenca.ContainsKey(id))
                _despenca[id] = new Despenca { F = f, T0 = Time.unscaledTime, TFase = Time.unscaledTime, Lado = (id % 2 == 0) ? 1f : -1f };
        }
        catch { }
    }

    // Quem está dentro de um duto aperta o botão e desce pro porão.
    public static void CairDoDuto()
    {
        // Only for a local player who is inside a vent, with the room built and not closed. The
        // vent is looked up from the player's position, the stuck state in Presos is released, and
        // then Cair runs with that vent's id.
        var local = Bracos.Local; if (local == null || !Pronto || Fechado || Ajustes.SoBracos.Value) return;
        try
        {
            if (!local.Pc.inVent) return;
            var p = local.Pc.transform.position;
            Dutos.InfoDoDuto info;
            if (!Dutos.DutoEmQueEsta(new V2(p.x, p.y), out info) || info.Vent == null) return;
            Presos.Soltar(local.Pc.PlayerId);
            Cair(local, info.Vent.Id);
        }
        catch (Exception e) { Ultimo = "porão pelo botão: " + e.Message; }
    }
    /// <summary>
    /// Removes the player from the inside set and shows a remote player who is alive and not in a
    /// vent. Any fall or hang animation entries stay.
    /// </summary>
    public static void Tirar(BracosDoJogador b)
    {
        try { _dentro.Remove(b.Pc.PlayerId); } catch { }
        try { if (!b.Local && b.Pc.Data != null && !b.Pc.Data.IsDead && !b.Pc.inVent) b.Pc.Visible = true; } catch { }
    }

    /// <summary>
    /// Native pointers of colliders that can be climbed; Montar adds the ledge between the floor
    /// and the wall.
    /// </summary>
    internal static readonly HashSet<nint> Escalaveis = new();

    /// <summary>
    /// Text of the last notable event or error, repeated in Resumo.
    /// </summary>
    public static string Ultimo = "";

    // Atualizado no Montar -- onde ficam os nascedouros.
    internal static readonly List<V2> Ninhos = new();

    // O raio do lugar seguro
    internal static float RaioSeguro = 1.05f;

    // ---------------- construir ----------------
    public static void Limpar()
    {
        // Destroying the root removes all built art and colliders. The rest resets shared state
        // and the helper modules. _escondidosPeloPorao, the counters and the egg list are left as
        // they are.
        try { if (_raiz != null) UnityEngine.Object.Destroy(_raiz); } catch { }
        // Releases the climbing hand's anchor before the climb is dropped, so it doesn't stay
        // pinned to a hole that no longer exists.
        if (_escalada?.Br != null) _escalada.Br.Ancora = null;
        _raiz = null; _navio = IntPtr.Zero; _furos.Clear(); _dentro.Clear(); _caindo.Clear(); _poeira.Clear();
        _corpos.Clear(); Escalaveis.Clear(); _escalada = null;
        _despenca.Clear();
        Parasitas.Limpar(); Ossos.Limpar(); CameraDoParasita.Limpar(); CorposDoPorao.Limpar();
        Ninhos.Clear(); TemSeguro = false; _luzSegura = null;
        _saiuNaReuniao = false;
        _bolha = null;
    }

    /// <summary>
    /// Name of the first room whose area contains p, translated when possible and otherwise the raw
    /// room id. Falls back to "Corredor" when no room contains it or lookup fails.
    /// </summary>
    private static string NomeDaSala(ShipStatus ss, UnityEngine.Vector2 p)
    {
        try
        {
            foreach (var r in ss.AllRooms)
            {
                if (r == null || r.roomArea == null) continue;
                if (r.roomArea.OverlapPoint(p))
                {
                    try { return DestroyableSingleton<TranslationController>.Instance.GetString(r.RoomId); }
                    catch { return r.RoomId.ToString(); }
                }
            }
        }
        catch { }
        return "Corredor";
    }

    /// <summary>
    /// Rebuilds everything for ship ss: clears the old room, then derives the size and position
    /// from the vents, so the same vents always give the same layout. Montar skips building in
    /// arms-only mode and leaves Pronto false when the ship has no vents.
    /// </summary>
    private static void Montar(ShipStatus ss)
    {
        if (Ajustes.SoBracos.Value) return;
        Limpar();
        _navio = ss.Pointer;
        var vents = ss.AllVents;
        if (vents == null || vents.Length == 0) return;

        var lista = new List<Vent>();
        float topo = float.MaxValue; float somaX = 0f;
        foreach (var v in vents)
        {
            if (v == null) continue;
            lista.Add(v);
            topo = Math.Min(topo, v.transform.position.y);
            somaX += v.transform.position.x;
        }
        if (lista.Count == 0) return;
        // Vents are sorted by x so holes appear on the wall in the same left-to-right order as on
        // the ship.
        lista.Sort((a, b) => a.transform.position.x.CompareTo(b.transform.position.x));

        // Fits the holes, which start 1.4 in from the left and sit 1.5 apart, with a 1.4 margin on
        // the right, and is never narrower than 12. Example: 10 vents give 9·1.5 + 2.8 = 16.3,
        // with the last hole at xMin + 14.9. Five vents get the minimum 12.
        float larg = Math.Max(12f, (lista.Count - 1) * 1.5f + 2.8f), alt = 6.5f;
        // a sala fica bem abaixo dos dutos, centrada na média deles
        var centroSala = new V2(somaX / lista.Count, topo - 80f);
        _sala = new Rect(centroSala.X - larg / 2f, centroSala.Y - alt / 2f, larg, alt);
        // Objects are given z = y/1000. This places the wall behind anything standing anywhere up
        // to the wall top plus a margin.
        _zParede = (_sala.yMax + AlturaDaParede + 2f) / 1000f + 0.01f;

        _raiz = new GameObject("RaldeVel_porao");
        var ru = _raiz.transform;
        // The seed depends only on the vent count and the lowest vent height. Every later rnd call
        // consumes values in order, so reordering them changes the whole layout.
        int semente = lista.Count * 7919 + (int)(topo * 13);
        var rnd = new System.Random(semente);

        var piso = PoraoArte.Peca(ru, "piso", PoraoArte.Piso(), new Vector3(_sala.center.x, _sala.center.y, 2f));
        // Tiled so the generated floor texture repeats over the full width and height.
        piso.drawMode = SpriteDrawMode.Tiled; piso.size = new Vector2(larg, alt);
        var parede = PoraoArte.Peca(ru, "parede", PoraoArte.Parede(), new Vector3(_sala.center.x, _sala.yMax, _zParede));
        parede.drawMode = SpriteDrawMode.Tiled; parede.size = new Vector2(larg + 0.6f, AlturaDaParede);

        // borda: piso, as duas laterais e o teto
        Borda(ru, new Vector2(_sala.center.x, _sala.yMin - 0.25f), new Vector2(larg + 1.2f, 0.5f));             // piso
        Borda(ru, new Vector2(_sala.xMin - 0.25f, _sala.center.y + AlturaDaParede/2f), new Vector2(0.5f, alt + AlturaDaParede + 0.6f));     // lateral esquerda
        Borda(ru, new Vector2(_sala.xMax + 0.25f, _sala.center.y + AlturaDaParede/2f), new Vector2(0.5f, alt + AlturaDaParede + 0.6f));     // lateral direita
        Borda(ru, new Vector2(_sala.center.x, _sala.yMax + AlturaDaParede + 0.2f), new Vector2(larg + 1.2f, 0.5f)); // teto

        // colisores (a física só olha o que está em camada "Ship")
        int camada = LayerMask.NameToLayer("Ship");
        // a tampa entre a parede e o piso pode ser escalada
        var tampa = Colisor(ru, camada, new UnityEngine.Vector2(_sala.center.x, _sala.yMax + 0.3f), new UnityEngine.Vector2(larg + 2f, 0.6f));
        if (tampa != null) Escalaveis.Add(tampa.Pointer);
        // The remaining four colliders close the ceiling at the wall top, the floor bottom and
        // both sides. The side colliders are tall enough to cover the wall band as well.
        Colisor(ru, camada, new UnityEngine.Vector2(_sala.center.x, _sala.yMax + AlturaDaParede + 0.3f), new UnityEngine.Vector2(larg + 2f, 0.6f));
        Colisor(ru, camada, new UnityEngine.Vector2(_sala.center.x, _sala.yMin - 0.3f), new UnityEngine.Vector2(larg + 2f, 0.6f));        // chão
        Colisor(ru, camada, new UnityEngine.Vector2(_sala.xMin - 0.3f, _sala.center.y + AlturaDaParede / 2), new UnityEngine.Vector2(0.6f, alt + AlturaDaParede + 2f)); // esq
        Colisor(ru, camada, new UnityEngine.Vector2(_sala.xMax + 0.3f, _sala.center.y + AlturaDaParede / 2), new UnityEngine.Vector2(0.6f, alt + AlturaDaParede + 2f)); // dir

        // buracos (um por vent do navio), espalhados na parede traseira
        for (int i = 0; i < lista.Count; i++)
        {
            var v = lista[i];
            var p = v.transform.position;
            // Hole i sits 1.4 + 1.5·i from the left edge, matching the width formula.
            float xp = _sala.xMin + 1.4f + i * 1.5f;
            // The hole's label is the name of the ship room containing that vent.
            var f = new Furo { Vent = v, Id = v.Id, Navio = new V2(p.x, p.y), Parede = new V2(xp, _sala.yMax + AlturaDoBuraco), Chao = new V2(xp, _sala.yMax - 0.55f), Nome = NomeDaSala(ss, new UnityEngine.Vector2(p.x, p.y)) };
            _furos.Add(f);
            var bu = Dutos.SpriteBuraco();
            var luz = PoraoArte.Peca(ru, "luz", PoraoArte.Brilho(), new Vector3(xp, f.Parede.Y, _zParede - 0.0005f), 1.5f, 0f);
            luz.color = new Color(0.75f, 0.9f, 1f, 0.35f);
            var feixe = PoraoArte.Peca(ru, "feixe", PoraoArte.Feixe(), new Vector3(xp, f.Parede.Y - 0.2f, _zParede - 0.0006f), 1f, 180f);
            feixe.transform.localScale = new Vector3(0.9f, 2f, 1f);
            var boca = PoraoArte.Peca(ru, "buraco", bu, new Vector3(xp, f.Parede.Y, _zParede - 0.001f), 1f);
            boca.transform.localScale = new Vector3(0.95f, 0.66f, 1f);
            f.Brilho = PoraoArte.Peca(ru, "brilho", PoraoArte.Brilho(), new Vector3(xp, f.Parede.Y, _zParede - 0.0009f), 1.25f);
            f.Brilho.color = new Color(1f, 0.85f, 0.25f, 0.55f);
            f.Brilho.enabled = false;
            // Copies the vent's own sprite as a tilted grate beside the hole when the vent has
            // one.
            try { var vs = v.myRend != null ? v.myRend.sprite : null; if (vs != null) PoraoArte.Peca(ru, "grade", vs, new Vector3(xp + 0.5f, f.Parede.Y - 0.12f, _zParede - 0.0012f), 0.8f, -35f); } catch { }
            Rotulo(ru, f.Nome, new Vector3(xp, f.Parede.Y - 0.62f, _zParede - 0.0015f));
            f.PernaE = PoraoArte.Peca(ru, "pernaE", PoraoArte.Perna(), new Vector3(xp - 0.1f, f.Parede.Y - 0.1f, _zParede - 0.002f), 1f);
            f.PernaD = PoraoArte.Peca(ru, "pernaD", PoraoArte.Perna(), new Vector3(xp + 0.1f, f.Parede.Y - 0.1f, _zParede - 0.002f), 1f);
            f.PernaE.gameObject.SetActive(false); f.PernaD.gameObject.SetActive(false);
            // teia perto de alguns buracos
            if (rnd.NextDouble() < 0.45)
            {
                var teia = PoraoArte.Peca(ru, "teia", PoraoArte.Teia(), new Vector3(xp - 0.45f, f.Parede.Y + 0.35f, _zParede - 0.0011f), 0.45f, 270f);
                teia.color = new Color(1f, 1f, 1f, 0.55f);
            }
        }
        // setas de gosma na parede em cima dos buracos
        for (int i = -1; i <= 1; i += 2)
        {
            float sx = _sala.center.x + i * larg * 0.27f;
            PoraoArte.Peca(ru, "seta", PoraoArte.SetaGosma(), new Vector3(sx, _sala.yMax + 2.15f, _zParede - 0.0013f));
            Gosma(ru, "SUBA", new Vector3(sx, _sala.yMax + 1.05f, _zParede - 0.0014f));
        }

        // teias nos cantos
        Teia(ru, new Vector2(_sala.xMin, _sala.yMin), 0f, 1.2f);
        Teia(ru, new Vector2(_sala.xMax, _sala.yMin), 90f, 1.1f);
        Teia(ru, new Vector2(_sala.xMax, _sala.yMax + AlturaDaParede), 180f, 1.6f);
        Teia(ru, new Vector2(_sala.xMin, _sala.yMax + AlturaDaParede), 270f, 1.5f);

        // caixas velhas (cada uma com colisor próprio)
        for (int i = 0; i < 10; i++)
        {
            // Crates are placed along the wall bottom or the side walls and kept clear of hole
            // floor spots.
            var p = PontoLivre(rnd, true);
            var c = PoraoArte.Peca(ru, "caixa", PoraoArte.Caixa(), new Vector3(p.X, p.Y, p.Y / 1000f), 0.85f + (float)rnd.NextDouble() * 0.35f, ((float)rnd.NextDouble() - 0.5f) * 10f);
            // Each crate gets its own collider in the ship layer, parented to the crate so it
            // moves with it.
            var col = new GameObject("colisor").AddComponent<BoxCollider2D>();
            col.gameObject.layer = camada; col.transform.SetParent(c.transform, false);
            col.size = new Vector2(.62f, .3f); col.offset = new Vector2(0f, .15f);
            // 30% of crates get a second crate stacked on top, parented to the first.
            if (rnd.NextDouble() < 0.3) PoraoArte.Peca(c.transform, "caixa2", PoraoArte.Caixa(), new Vector3(p.X + 0.05f, p.Y + 0.55f, p.Y / 1000f - 0.001f), 0.8f, 6f);
        }

        // ossos e crânios espalhados pelo chão
        Ossos.Montar(ru);
        for (int i = 0; i < 16; i++)
        {
            var p = PontoLivre(rnd, false);
            float ang = (float)rnd.NextDouble() * 360f;
            if (i < 8)
            {
                // The first eight bones go through Ossos.Novo; the last eight are plain art
                // pieces.
                Ossos.Novo(p, false, ang);
                continue;
            }
            PoraoArte.Peca(ru, "osso", PoraoArte.Osso(),
                new Vector3(p.X, p.Y, p.Y / 1000f + 0.0005f), 0.6f + (float)rnd.NextDouble() * 0.3f, ang);
        }
        for (int i = 0; i < 5; i++)
        {
            var p = PontoLivre(rnd, false);
            PoraoArte.Peca(ru, "cranio", PoraoArte.Cranio(), new Vector3(p.X, p.Y, p.Y / 1000f + 0.0004f), 0.6f,
                ((float)rnd.NextDouble() - 0.5f) * 40f);
        }

        // 3 nascedouros, cada um com seu brilho verde e os ovos em volta
        var ninhos = new List<V2>();
        // Three nests, each with a green glow and 4 to 6 eggs (Next(3) yields 0 to 2) scattered
        // within ±0.45 in x and ±0.25 in y.
        for (int i = 0; i < 3; i++)
        {
            var n = PontoLivre(rnd, false);
            ninhos.Add(n);
            PoraoArte.Peca(ru, "brilho", PoraoArte.Brilho(), new Vector3(n.X, n.Y, 1.4f), 2.6f).color = new Color(0.45f, 1f, 0.35f, 0.22f);
            int bolhas = 4 + rnd.Next(3);
            for (int k = 0; k < bolhas; k++)
            {
                var d = n + new V2(((float)rnd.NextDouble() - 0.5f) * 0.9f, ((float)rnd.NextDouble() - 0.5f) * 0.5f);
                var o = PoraoArte.Peca(ru, "ovo", PoraoArte.Ovo(), new Vector3(d.X, d.Y, d.Y / 1000f), 0.7f + (float)rnd.NextDouble() * 0.4f, ((float)rnd.NextDouble() - 0.5f) * 20f);
                // Keeps each egg's rest position and base scale for PuxarOvos.
                _ovos.Add((o, d, o.transform.localScale.x, 0f));
            }
        }
        Ninhos.Clear();
        Ninhos.AddRange(ninhos);
        // o lugar onde a tripulação se acolhe do parasita
        LugarSeguro(ru, ninhos);
        // o nó da câmera do parasita, no canto
        CameraDoParasita.Montar(ru, new V2(_sala.xMax - 0.9f, _sala.yMin + 0.75f));
        if (Ajustes.ParasitasNoPorao.Value) Parasitas.Montar(ru, ninhos, semente);

        // ---------------- o pó e a poeira parados no ar ----------------
        for (int i = 0; i < 40; i++)
        {
            var pos = new V2(_sala.xMin + (float)rnd.NextDouble() * larg,
                             _sala.yMin + (float)rnd.NextDouble() * (alt + AlturaDaParede));
            var s = PoraoArte.Peca(ru, "poeira", PoraoArte.Poeira(), new Vector3(pos.X, pos.Y, -0.5f),
                                   0.4f + (float)rnd.NextDouble() * 0.6f);
            s.color = new Color(1f, 1f, 1f, 0.25f + (float)rnd.NextDouble() * 0.35f);
            _poeira.Add((s, pos, new V2(((float)rnd.NextDouble() - 0.5f) * 0.12f,
                                        ((float)rnd.NextDouble() - 0.5f) * 0.08f),
                         (float)rnd.NextDouble() * 6f));
        }

        // Diagnostic only; the width and height use the current culture's decimal separator.
        Ultimo = "porão montado: " + _furos.Count + " buracos na parede, sala "
                 + larg.ToString("0.0")+ " x " + alt.ToString("0.0");
    }

    /// O lugar seguro: o ponto da sala mais longe dos ninhos, fora do caminho dos buracos
    /// e longe da câmera do parasita.
    private static V2 PontoSeguro(List<V2> ninhos)
    {
        // Scans a grid (0.5 apart in x, 0.4 in y) inset from the room edges. Each point scores its
        // distance to the nearest nest, minus 3 for each hole floor within 1.6 and minus 2 near
        // the camera corner, and the highest score wins. A room too small for any grid point
        // returns the default. With an empty nest list every score stays at float.MaxValue and the
        // first grid point wins.
        var melhor = new V2(_sala.center.x, _sala.yMin + 1.2f);
        float melhorD = float.MinValue;
        for (float x = _sala.xMin + 1.3f; x <= _sala.xMax - 1.3f; x += 0.5f)
        {
            for (float y = _sala.yMin + 1.15f; y <= _sala.yMax - 1.3f; y += 0.4f)
            {
                var c = new V2(x, y);
                float fuga = float.MaxValue;
                foreach (var n in ninhos) fuga = Math.Min(fuga, V2.Dist(n, c));   // distância do ninho mais próximo
                foreach (var f in _furos)
                    if (V2.Dist(f.Chao, c) < 1.6f) fuga -= 3f;   // não no caminho dos buracos
                if (V2.Dist(c, new V2(_sala.xMax - 0.9f, _sala.yMin + 0.75f)) < 1.6f) fuga -= 2f; // longe da câmera
                if (fuga > melhorD) { melhorD = fuga; melhor = c; }
            }
        }
        return melhor;
    }

    /// <summary>
    /// Picks the safe spot, publishes it through Seguro and TemSeguro, and draws its light, chalk
    /// circle, lamp and label.
    /// </summary>
    private static void LugarSeguro(Transform t, List<V2> ninhos)
    {
        var seguro = PontoSeguro(ninhos);
        Seguro = seguro;
        TemSeguro = true;
        var luz = PoraoArte.Peca(t, "luz segura", PoraoArte.Brilho(), new Vector3(seguro.X, seguro.Y, seguro.Y / 1000f + 0.0015f), 3.2f);
        luz.color = new Color(1f, 0.82f, 0.45f, 0.32f);                      // âmbar de lâmpada velha
        _luzSegura = luz;
        // The chalk circle's scale is derived from RaioSeguro, so changing the radius resizes the
        // drawing too; it is flattened to 62% vertically.
        float e = RaioSeguro / 0.89f;
        PoraoArte.Peca(t, "giz", PoraoArte.CirculoSeguro(),
            new Vector3(seguro.X, seguro.Y, seguro.Y / 1000f + 0.0012f), e).transform.localScale = new Vector3(e, e * 0.62f, 1f);
        PoraoArte.Peca(t, "lampião", PoraoArte.Lampiao(),
            new Vector3(seguro.X + 0.25f, seguro.Y + 0.6f, (seguro.Y + 0.6f + 0.36f) / 1000f), 1f);
        Rotulo(t, "SEGURO", new Vector3(seguro.X, seguro.Y - 0.55f, seguro.Y / 1000f + 0.001f));
    }

    /// <summary>
    /// Uses the local player's name text font, material and size when available, otherwise a
    /// default font at size 1.8, then draws the text at 85% of that size. Any failure just leaves
    /// the label out.
    /// </summary>
    private static void Rotulo(Transform pai, string texto, Vector3 pos)
    {
        try
        {
            TMP_FontAsset fonte = null; Material mat = null; float tam = 1.8f;
            try { var tm = PlayerControl.LocalPlayer.cosmetics.nameText; fonte = tm.font; mat = tm.fontSharedMaterial; tam = tm.fontSize; } catch { }
            var go = new GameObject("nome"); go.transform.SetParent(pai, false); go.transform.position = pos;
            var tx = go.AddComponent<TextMeshPro>();
            if (fonte != null) tx.font = fonte;
            if (mat != null) tx.fontSharedMaterial = mat;
            tx.text = texto; tx.fontSize = tam * 0.85f;
            tx.alignment = TextAlignmentOptions.Center;
            tx.color = new Color(0.86f, 0.88f, 0.8f, 0.92f);
            tx.rectTransform.sizeDelta = new Vector2(3f, 0.6f);
        }
        catch { }
    }

    /// <summary>
    /// Draws tilted green text with five drips under it. The drip randomness is seeded from the
    /// text length and x, so the same label at the same place always gets the same drips.
    /// </summary>
    private static void Gosma(Transform pai, string texto, Vector3 pos)
    {
        try
        {
            TMP_FontAsset fonte = null; Material mat = null;
            try { var tm = PlayerControl.LocalPlayer.cosmetics.nameText; fonte = tm.font; mat = tm.fontSharedMaterial; } catch { }
            var go = new GameObject("gosma"); go.transform.SetParent(pai, false); go.transform.position = pos;
            // um pouco deitada, como letra escrita à mão com o dedo na gosma
            go.transform.localEulerAngles = new Vector3(0f, 0f, 4f);
            var tx = go.AddComponent<TextMeshPro>();
            if (fonte != null) tx.font = fonte;
            if (mat != null) tx.fontSharedMaterial = mat;
            tx.text = texto; tx.fontSize = 5.5f;
            tx.alignment = TextAlignmentOptions.Center;
            tx.color = new Color(0.45f, 0.95f, 0.25f, 0.92f);
            tx.rectTransform.sizeDelta = new Vector2(3f, 1f);
            // gotas escorridas: traços verticais abaixo da letra, com pingo no fim
            var rnd = new System.Random(texto.Length * 31 + (int)(pos.x * 10));
            for (int i = 0; i < 5; i++)
            {
                // Drips are spread from 0.6 left to 0.6 right of the text centre, 0.3 apart with
                // up to 0.1 jitter, and are 0.25 to 0.7 long.
                float gx = pos.x - 0.6f + i * 0.3f + (float)rnd.NextDouble() * 0.1f;
                float gl = 0.25f + (float)rnd.NextDouble() * 0.45f;
                // The bar is centred half its length below the starting line and the bead sits at
                // its lower end.
                var barra = PoraoArte.Peca(pai, "escorrido", PoraoArte.Quadrado(), new Vector3(gx, pos.y - 0.3f - gl / 2f, pos.z + 0.0001f));
                barra.transform.localScale = new Vector3(0.06f, gl, 1f);
                barra.color = new Color(0.4f, 0.85f, 0.2f, 0.8f);
                var ponto = PoraoArte.Peca(pai, "gota", PoraoArte.Brilho(), new Vector3(gx, pos.y - 0.3f - gl, pos.z + 0.0001f), 0.18f);
                ponto.color = new Color(0.45f, 0.95f, 0.25f, 1f);
            }
        }
        catch { }
    }

    /// <summary>
    /// Sliced draw mode lets the square sprite stretch to any size without scaling the transform.
    /// </summary>
    private static void Borda(Transform t, Vector2 c, Vector2 tam)
    {
        var b = PoraoArte.Peca(t, "borda", PoraoArte.Quadrado(), new Vector3(c.x, c.y, _zParede - 0.003f));
        b.color = new Color(0.05f, 0.045f, 0.06f, 1f);
        b.drawMode = SpriteDrawMode.Sliced; b.size = tam;
    }

    /// <summary>
    /// Creates a box collider in the given layer at c with z 0, parented to t and sized tam. Montar
    /// keeps the returned collider only for the climbable ledge.
    /// </summary>
    private static BoxCollider2D Colisor(Transform t, int camada, Vector2 c, Vector2 tam)
    {
        var go = new GameObject("parede") { layer = camada };
        go.transform.SetParent(t, false); go.transform.position = new Vector3(c.x, c.y, 0f);
        var col = go.AddComponent<BoxCollider2D>(); col.size = tam;
        return col;
    }

    /// <summary>
    /// Corner cobweb drawn just in front of the wall and frame.
    /// </summary>
    private static void Teia(Transform t, Vector2 canto, float giro, float tam)
    {
        PoraoArte.Peca(t, "teia", PoraoArte.Teia(), new Vector3(canto.x, canto.y, _zParede - 0.0025f), tam, giro)
                 .color = new Color(1f, 1f, 1f, 0.75f);
    }

    /// <summary>
    /// Up to 40 random tries. Wall mode picks the wall bottom, left side or right side with equal
    /// odds; otherwise any inset floor point. A point within 1.0 of a hole's floor spot is
    /// rejected, and after 40 failures it returns a fixed point near the bottom centre.
    /// </summary>
    private static V2 PontoLivre(System.Random rnd, bool naParede)
    {
        for (int t = 0; t < 40; t++)
        {
            V2 p;
            if (naParede)
            {
                int lado = rnd.Next(3); float u = (float)rnd.NextDouble();
                p = lado == 0 ? new V2(_sala.xMin + 0.7f + u * (_sala.width - 1.4f), _sala.yMax - 0.5f)
                  : lado == 1 ? new V2(_sala.xMin + 0.5f, _sala.yMin + 0.6f + u * (_sala.height - 1.4f))
                  :            new V2(_sala.xMax - 0.5f, _sala.yMin + 0.6f + u * (_sala.height - 1.4f));
            }
            else
            {
                p = new V2(_sala.xMin + 0.6f + (float)rnd.NextDouble() * (_sala.width - 1.2f),
                           _sala.yMin + 0.6f + (float)rnd.NextDouble() * (_sala.height - 1.6f));
            }
            // não em cima do chão de um furo
            bool perto = false;
            foreach (var f in _furos) if (V2.Dist(f.Chao, p) < 1.0f) perto = true;
            if (!perto) return p;
        }
        return new V2(_sala.center.x, _sala.yMin + 0.8f);
    }

    // resto de divisão sempre positivo
    private static float Mod(float a, float m)
    {
        // Keeps the result in [0, m). Example: Mod(−1, 3) gives −1 % 3 = −1, then adds 3 to get 2.
        float r = a % m;
        return r < 0f ? r + m : r;
    }

    /// <summary>
    /// False when there is no local player, no data, or any error.
    /// </summary>
    private static bool LocalVivo()
    {
        try { var pc = PlayerControl.LocalPlayer; return pc != null && pc.Data != null && !pc.Data.IsDead; }
        catch { return false; }
    }

    // ---- tirar o que aparece por cima do jogo quando eu estou no porão ----
    private static Vector3? _escalaDoOverlay;
    // O chat: guardo se eu escondi e devolvo quando sair.
    private static bool _chatEscondido;
    /// <summary>
    /// Time when the dead local player should be sent back to the ship; 0 means nothing is pending.
    /// </summary>
    private static float _voltaDoFantasma;
    private static Furo _furoDoFantasma;
    public static int FantasmasDeVolta;
    internal static string FantasmaDiag => "volta=" + _voltaDoFantasma.ToString("0.0") + " furo=" + (_furoDoFantasma != null ? _furoDoFantasma.Nome : "-") + " agora=" + Time.unscaledTime.ToString("0.0");
    /// <summary>
    /// Hole closest to the given floor x, ignoring height; null when there are no holes.
    /// </summary>
    private static Furo FuroPeloChao(V2 noPorao)
    {
        Furo melhor = null; float d = float.MaxValue;
        foreach (var f in _furos)
        {
            // o buraco mais perto pelo x do chão do porão (não importa a altura)
            float dd = Math.Abs(f.Chao.X - noPorao.X);
            if (dd < d) { d = dd; melhor = f; }
        }
        return melhor;
    }
    // Passado o tempo, o jogador local morto que ainda está no porão volta pra nave pelo duto do buraco.
    private static void VoltarOFantasma(float agora)
    {
        // A one-shot. The timer and hole are cleared before anything is checked, so an exception
        // or a failed condition does not retry. The player is moved 0.35 below the hole's ship
        // point only if still dead and still in the room area.
        if (_voltaDoFantasma <= 0f || agora < _voltaDoFantasma) return;
        _voltaDoFantasma = 0f;
        var b = Bracos.Local; var furo = _furoDoFantasma; _furoDoFantasma = null;
        if (b == null || furo == null) return;
        try
        {
            // ainda morto e ainda no porão?
            if (b.Pc.Data == null || !b.Pc.Data.IsDead || !NaSala(b.Pes())) return;
            Snap(b, furo.Navio + new V2(0f, -0.35f));
            FantasmasDeVolta++;
            Ultimo = "fantasma voltou pra nave pelo duto de " + furo.Nome;
        }
        catch (Exception e) { Ultimo = "fantasma: " + e.Message; }
    }

    /// <summary>
    /// Shrinks the kill overlay to zero scale while it is open, saving its original scale once. As
    /// soon as hiding is no longer requested, or the overlay is closed, the saved scale is restored
    /// and cleared.
    /// </summary>
    private static void EsconderOverlay(bool esconder)
    {
        try
        {
            var hud = DestroyableSingleton<HudManager>.Instance;
            var ov = hud != null ? hud.KillOverlay : null;
            if (ov == null) return;
            if (esconder && ov.IsOpen)
            {
                if (_escalaDoOverlay == null) _escalaDoOverlay = ov.transform.localScale;
                // Scaling to zero hides the overlay without closing it, so whatever runs it still
                // finishes normally.
                if (ov.transform.localScale.x > 0.001f) ov.transform.localScale = Vector3.zero;
            }
            else if (_escalaDoOverlay != null)
            {
                ov.transform.localScale = _escalaDoOverlay.Value; _escalaDoOverlay = null;
            }
        }
        catch { }
    }

    /// <summary>
    /// Closes any open chat and hides it. It hides again if the chat got reactivated while flagged.
    /// On release it shows the chat only to a dead local player and only if this code was the one
    /// that hid it.
    /// </summary>
    private static void EsconderChat(bool esconder)
    {
        try
        {
            var hud = DestroyableSingleton<HudManager>.Instance;
            var chat = hud != null ? hud.Chat : null;
            if (chat == null) return;
            if (esconder)
            {
                if (chat.IsOpenOrOpening) chat.ForceClosed();       // se estava digitando, fecha junto
                if (!_chatEscondido || chat.gameObject.activeSelf)
                {
                    chat.SetVisible(false);
                    _chatEscondido = true;
                }
            }
            else if (_chatEscondido)
            {
                _chatEscondido = false;
                // o jogo só mostra o chat fora da reunião pra quem está morto
                var deixa = !LocalVivo();
                chat.SetVisible(deixa);
            }
        }
        catch { }
    }

    // Andar na reunião: direção pelo joystick virtual ou pelas teclas, aplicada na física dos pés.
    private static void AndarNaReuniao(BracosDoJogador l)
    {
        // Moves the local player inside the room during a meeting by setting the rigidbody
        // velocity directly. It does nothing while climbing, hanging on a bone, falling or in the
        // hang sequence, because those moves set the position themselves.
        if (l == null || !l.Local) return;
        if (_escalada != null || Ossos.Pendurado(l)) return;   // no duto/osso quem manda é o leme próprio
        byte id = l.Pc.PlayerId;
        if (_caindo.ContainsKey(id) || _despenca.ContainsKey(id)) return;
        var dir = V2.Zero;
        float vel;
        // 1) o joystick virtual do jogo
        try
        {
            var hud = DestroyableSingleton<HudManager>.Instance;
            var joy = hud != null ? hud.joystick : null;
            if (joy != null) { var v = joy.DeltaL; dir = new V2(v.x, v.y); }
        }
        catch { }
        // 2) ou o que estiver apertado no teclado
        if (dir.Len2 < 0.01f)
        {
            float ax = 0f, ay = 0f;
            try
            {
                if (UnityEngine.Input.GetKey(KeyCode.A) || UnityEngine.Input.GetKey(KeyCode.LeftArrow)) ax -= 1f;
                if (UnityEngine.Input.GetKey(KeyCode.D) || UnityEngine.Input.GetKey(KeyCode.RightArrow)) ax += 1f;
                if (UnityEngine.Input.GetKey(KeyCode.S) || UnityEngine.Input.GetKey(KeyCode.DownArrow)) ay -= 1f;
                if (UnityEngine.Input.GetKey(KeyCode.W) || UnityEngine.Input.GetKey(KeyCode.UpArrow)) ay += 1f;
            }
            catch { }
            dir = new V2(ax, ay);
            if (dir.Len2 > 1f) dir = dir.Norm(V2.Zero);
        }
        vel = 2.5f;
        // Uses the player's real speed when readable, otherwise 2.5.
        try { vel = l.Pc.MyPhysics.TrueSpeed; } catch { }
        try
        {
            var rb = l.Pc.MyPhysics.body;
            if (rb != null) rb.velocity = new UnityEngine.Vector2(dir.X * vel, dir.Y * vel);
            // Counts frames with movement, for diagnostics.
            if (dir.Len2 > 0.01f) PassosNaReuniao++;
        }
        catch { }
    }

    // Ainda tem alguma reunião (ou expulsão) em curso?
    private static bool EmReuniao()
    {
        // Counts the exile screen as part of the meeting, so hiding lasts until the ejection ends.
        try { return MeetingHud.Instance != null || ExileController.Instance != null; }
        catch { return false; }
    }

    /// <summary>
    /// Room area with a 0.5 margin left, right and below the floor, extending up to the wall top.
    /// Hanging and climbing positions on the wall therefore count as inside.
    /// </summary>
    private static bool NaSala(V2 p) =>
        p.X > _sala.xMin - 0.5f && p.X < _sala.xMax + 0.5f && p.Y > _sala.yMin - 0.5f && p.Y < _sala.yMax + AlturaDaParede;

    /// <summary>
    /// Only changes movement for the local player; remote players are left alone.
    /// </summary>
    internal static void Movel(BracosDoJogador b, bool sim)
    { try { if (b.Local) b.Pc.moveable = sim; } catch { } }

    /// <summary>
    /// Feet higher than 0.3 below the floor's top edge mean the player is on the wall, so a fall to
    /// just below the edge starts. Duration grows with height: feet 3 above yMax fall for 0.25 +
    /// 0.24 = 0.49 s. Otherwise movement is simply given back.
    /// </summary>
    internal static void CairDaParede(BracosDoJogador l)
    {
        if (l == null) { return; }
        var atual = l.Pes();
        if (atual.Y > _sala.yMax - 0.3f)
        {
            _caindo[l.Pc.PlayerId] = new Queda { De = atual, Para = new V2(atual.X, _sala.yMax - 0.55f), T0 = Time.unscaledTime, Dur = 0.25f + 0.08f * (atual.Y - _sala.yMax) };
            Sons.Tocar(Som.Whoosh, new UnityEngine.Vector2(atual.X, atual.Y), 0.8f, 0.6f);
        }
        else Movel(l, true);
    }

    /// <summary>
    /// Runs the meeting hiding first, then updates every tracked player. Players gone, dead or
    /// disconnected are removed after the loop. The ghost-return timer is checked last.
    /// </summary>
    private static void Vigiar(float dt)
    {
        // na reunião quem está no porão (ou saiu dele no meio dela) some da votação e só ouve
        bool emReuniao = EmReuniao();
        if (!emReuniao) _saiuNaReuniao = false;
        // The local player gets the hidden treatment while alive and either inside or flagged as
        // having climbed out mid-meeting.
        bool chatNaMao = (ContemLocal || _saiuNaReuniao) && LocalVivo();
        EsconderOverlay(chatNaMao);
        EsconderChat(emReuniao && chatNaMao);
        if (emReuniao && chatNaMao)
        {
            // The meeting screen is scaled to zero rather than closed, so the meeting runs on
            // while this player only listens. The scale check makes Ultimo update once.
            try { var mh = MeetingHud.Instance; if (mh != null && mh.transform.localScale.x > 0.001f) { mh.transform.localScale = Vector3.zero; Ultimo = "reunião: desaparecido no porão (só ouve)"; } } catch { }
            try { var ex = ExileController.Instance; if (ex != null && ex.transform.localScale.x > 0.001f) ex.transform.localScale = Vector3.zero; } catch { }
            if (ContemLocal) AndarNaReuniao(Bracos.Local);
        }
        if (!emReuniao) _desaparecidosMarcados = false;
        else Desaparecidos();
        if (emReuniao && ContemLocal) CameraNoPorao(Bracos.Local);
        var agora = Time.unscaledTime;
        var fora = new List<byte>();
        // Loops over a copy of the keys because the body writes positions back into _dentro.
        foreach (var id in new List<byte>(_dentro.Keys))
        {
            var b = Bracos.DoJogador(id);
            bool valido = false;
            try { valido = b != null && !b.Destruido && b.Pc.Data != null && !b.Pc.Data.IsDead && !b.Pc.Data.Disconnected; } catch { }
            if (!valido)
            {
                // o jogador local morto no porão volta pela nave depois de um tempo (VoltarOFantasma)
                try
                {
                    // A dead local player is sent back to the ship 2.5 s later, through the hole
                    // nearest in x to the last recorded spot.
                    if (b != null && b.Local && b.Pc.Data != null && b.Pc.Data.IsDead && _dentro.TryGetValue(id, out var quedaMorto))
                    {
                        _voltaDoFantasma = agora + 2.5f;
                        _furoDoFantasma = FuroPeloChao(quedaMorto);
                    }
                }
                catch { }
                fora.Add(id); _caindo.Remove(id); _despenca.Remove(id);
                continue;
            }
            // Positions are written only for the local player or players this client has authority
            // over; everyone else is just tracked.
            bool podeMexer = b.Local || Autoridade.PodeMover(b);
            if (_despenca.TryGetValue(id, out var d))
            {
                Despencar(b, id, d, podeMexer, agora);
            }
            else if (_caindo.TryGetValue(id, out var q))
            {
                float u = Nucleo.M.Clamp01((agora - q.T0) / q.Dur);
                // queda devagar no começo, mais rápida no fim
                var pos = new V2(q.De.X + (q.Para.X - q.De.X) * u, q.De.Y + (q.Para.Y - q.De.Y) * u * u);
                if (podeMexer) Snap(b, pos);
                if (u >= 1f)
                {
                    _caindo.Remove(id);
                    // The landing spot becomes the new recorded position, so the pull-back below
                    // doesn't drag the player to where the fall started.
                    _dentro[id] = q.Para;
                    Movel(b, true);
                    Sons.Tocar(Som.Bonk, new UnityEngine.Vector2(q.Para.X, q.Para.Y), 0.9f, 0.5f);
                }
            }
            else
            {
                if (_escalada != null && b.Local) continue;   // subindo o buraco: quem mexe é o Escalar
                // While hanging from a bone the position is only recorded, never corrected.
                if (Ossos.Pendurado(b)) { _dentro[id] = b.Pes(); continue; }  // preso pelos braços

                bool noDuto = false;
                try { noDuto = b.Pc.inVent || b.Pc.walkingToVent; } catch { }
                // Players in a vent are neither recorded nor pulled back but stay in the set.
                if (noDuto) continue;   // ele foi pro duto de verdade

                if (emReuniao)
                {
                    var p = b.Pes();
                    if (NaSala(p)) _dentro[id] = p;
                    else if (podeMexer) Snap(b, _dentro[id]);
                }
                else
                {
                    // dentro da sala guarda a posição; fora dela puxa de volta
                    var p = b.Pes();
                    if (NaSala(p)) _dentro[id] = p;
                    else if (podeMexer) Snap(b, _dentro[id]);
                    else if (!podeMexer && Time.unscaledTime > 0f) fora.Add(id);
                }
            }
        }
        foreach (var id in fora) _dentro.Remove(id);
        VoltarOFantasma(agora);
    }

    // Na reunião a câmera segue o jogador dentro do porão.
    private static void CameraNoPorao(BracosDoJogador l)
    {
        // Unlocks the following camera and places it on the player, keeping the camera's z. When
        // CameraDoParasita gives an offset, the camera moves by it and that focus point is also
        // passed to ContratoPrimeiraPessoa.
        if (l == null) return;
        try
        {
            var cam = Camera.main;
            if (cam == null) return;
            var seg = cam.GetComponent<FollowerCamera>();
            if (seg != null && seg.Locked) seg.Locked = false;
            var p = l.Pc.transform.position;
            var desloc = CameraDoParasita.Desloc(new V2(p.x, p.y));
            if (desloc.HasValue)
            {
                p.x += desloc.Value.X;
                p.y += desloc.Value.Y;
                ContratoPrimeiraPessoa.Foco(new V2(p.x, p.y));
            }
            cam.transform.position = new Vector3(p.x, p.y, cam.transform.position.z);
        }
        catch { }
    }

    // 2 s pendurado -> queda até o chão -> deitado -> levanta.
    private static void Despencar(BracosDoJogador b, byte id, Despenca d, bool podeMexer, float agora)
    {
        // Advances one step of the four-phase entry, moving to the next phase by setting Fase and
        // resetting TFase. The tilt is written every frame in phases 0 to 2. Phase 3 only waits,
        // then removes the entry, records the feet and returns movement.
        float tf = agora - d.T0;            // tempo no buraco
        float ft = agora - d.TFase;         // tempo na fase atual
        var r = b.Reacao;
        switch (d.Fase)
        {
            case 0:                          // pendurado: o tronco balança pros lados
                if (podeMexer) Snap(b, PesPendurado(d.F, tf));
                // Sways the body ±9 degrees about once a second while hanging.
                r.Inclina = (float)Math.Sin(tf * 6.5f) * 9f;
                if (tf >= TempoPendurado)
                {
                    d.Fase = 1; d.TFase = agora;
                    // Opens both hands so AplicarAncoras, which only pins hands in phase 0, stops
                    // holding them to the wall.
                    b.E.PegadaFechada = b.D.PegadaFechada = false;     // solta as mãos
                    Sons.Tocar(Som.Escapa, new UnityEngine.Vector2(d.F.Parede.X, d.F.Parede.Y), 1f, 0.8f);
                    Sons.Tocar(Som.Assobio, new UnityEngine.Vector2(d.F.Parede.X, d.F.Parede.Y), 1f, 1f);
                }
                break;
            case 1:                          // queda até o chão
                {
                    float u = Nucleo.M.Clamp01(ft / TempoQueda);
                    // Starts from the hanging pose at the exact moment of release, so there is no
                    // jump between phases.
                    var topo = PesPendurado(d.F, d.TFase - d.T0);
                    var baixo = d.F.Chao;
                    // Falls with u² like other drops; x stays at the hole. Example: 0.3 s into the
                    // 0.6 s fall gives u = 0.5, a quarter of the drop.
                    if (podeMexer) Snap(b, new V2(topo.X, topo.Y + (baixo.Y - topo.Y) * u * u));
                    r.Inclina = d.Lado * 25f * u;   // o tronco pesa pro lado da queda
                    if (u >= 1f)
                    {
                        d.Fase = 2; d.TFase = agora;
                        // Amassa is set to 0.6 on landing.
                        r.Amassa = 0.6f;
                        Sons.Tocar(Som.Bonk, new UnityEngine.Vector2(baixo.X, baixo.Y), 1.2f, 0.45f);
                        Sons.Tocar(Som.Tapa, new UnityEngine.Vector2(baixo.X, baixo.Y), 1f, 0.6f);
                        // poeira no chão e tremor na tela
                        try
                        {
                            var cpo = b.Corpo();
                            if (cpo != null)
                            {
                                Efeitos.Poeira(new UnityEngine.Vector2(baixo.X, baixo.Y), cpo.transform.position.z - 0.003f, cpo.sortingLayerID, cpo.sortingOrder);
                                Efeitos.Poeira(new UnityEngine.Vector2(baixo.X + 0.2f, baixo.Y), cpo.transform.position.z - 0.003f, cpo.sortingLayerID, cpo.sortingOrder);
                            }

                            // Only the local player's screen shakes on landing.
                            if (b.Local)
                            {
                                var seg = Camera.main != null ? Camera.main.GetComponent<FollowerCamera>() : null;
                                if (seg != null) seg.ShakeScreen(0.35f, 0.3f);
                            }
                        }
                        catch { }
                    }
                    break;
                }
            case 2:                          // deitado no chão
                // Lies tipped 82 degrees to its side for TempoDeitado.
                r.Inclina = d.Lado * 82f;
                if (ft >= TempoDeitado)
                {
                    d.Fase = 3; d.TFase = agora;
                    Sons.Tocar(Som.Esforco, new UnityEngine.Vector2(d.F.Chao.X, d.F.Chao.Y), 0.8f, 1f);
                }
                break;
            case 3:                          // levantando
                if (ft >= TempoLevanta)
                {
                    _despenca.Remove(id);
                    // Records where the player stood up as the inside position, then gives back
                    // movement and opens both hands.
                    _dentro[id] = b.Pes();
                    Movel(b, true);
                    b.E.PegadaFechada = b.D.PegadaFechada = false;
                }
                break;
        }
    }

    /// <summary>
    /// Takes feet coordinates and moves the player 0.36 higher, the same offset other places use
    /// between feet and the player's position.
    /// </summary>
    private static void Snap(BracosDoJogador b, V2 pes) => Interacoes.PorNoLugar(b.Pc, new UnityEngine.Vector2(pes.X, pes.Y + 0.36f));

    // Pernas penduradas saindo da parede de cada furo onde alguém está preso; o impostor no porão pode puxá-las.
    private static void Pernas(float dt)
    {
        // Shows the legs at a hole only while Presos has someone stuck there who hasn't dropped
        // yet, tinted with that player's colour. The deeper they are sunk, the lower the legs sit
        // and the less they kick. An impostor inside the room can grab the tip to drop them at
        // once.
        float t = Time.unscaledTime;
        var local = Bracos.Local; bool eImp = local != null && Contem(local) && EhImpostor(local);
        foreach (var f in _furos)
        {
            var pres = Presos.NoFuro(f.Id); bool ha = pres != null && !pres.Caiu;
            if (f.PernaE == null) continue;
            if (f.PernaE.gameObject.activeSelf != ha) { f.PernaE.gameObject.SetActive(ha); f.PernaD.gameObject.SetActive(ha); }
            if (!ha) continue;
            float u = Presos.Afundado(pres);
            var cor = CorDe(pres.Quem);
            f.PernaE.color = cor; f.PernaD.color = cor;
            // Example: sunk halfway (u = 0.5) lowers the legs by 0.325 and reduces the kick from
            // 28 to 19.6 degrees.
            float baixa = 0.05f + u * 0.55f;
            float sway = 28f * (1f - 0.6f * u);
            float z = _zParede - 0.002f;
            f.PernaE.transform.position = new Vector3(f.Parede.X - 0.09f, f.Parede.Y + 0.25f - baixa, z);
            f.PernaD.transform.position = new Vector3(f.Parede.X + 0.09f, f.Parede.Y + 0.25f - baixa, z);
            f.PernaE.transform.localEulerAngles = new Vector3(0f, 0f, (float)Math.Sin(t * 9f) * sway);
            f.PernaD.transform.localEulerAngles = new Vector3(0f, 0f, (float)Math.Sin(t * 9f + 2.4f) * sway);
            if (eImp)
            {
                var ponta = new V2(f.Parede.X, f.Parede.Y + 0.25f - baixa - 0.6f);
                for (int lado = 0; lado < 2; lado++)
                {
                    var mao = lado == 0 ? local.E : local.D;
                    // Needs a closed hand that isn't holding the knife and is within 0.4 of the
                    // leg tip, 0.6 below where the legs hang.
                    if (!mao.PegadaFechada || Faca.EhMaoDaFaca(local, mao)) continue;
                    if (V2.Dist(mao.Mao, ponta) > 0.4f) continue;
                    Ultimo = "impostor puxou as pernas de " + pres.Quem.Pc.PlayerId + " lá de baixo";
                    Sons.Tocar(Som.Escapa, new Vector2(ponta.X, ponta.Y), 1f, 0.5f);
                    Presos.DerrubarAgora(pres);
                    break;
                }
            }
        }
    }
    // Cor do jogador (do palette do jogo), cinza se não der.
    private static Color32 CorDe(BracosDoJogador b)
    {
        // Player colour from the game palette when the colour id is a valid index; light grey
        // otherwise or on error.
        var cinza = new Color32(200, 200, 200, 255);
        try
        {
            var pc = b.Pc; if (pc == null) return cinza;
            int id = pc.cosmetics.ColorId;
            var pal = Palette.PlayerColors;
            if (id >= 0 && id < pal.Length) return pal[id];
        }
        catch { }
        return cinza;
    }

    private static bool EhImpostor(BracosDoJogador b)
    {
        try { return b.Pc.Data.Role != null && b.Pc.Data.Role.IsImpostor; } catch { return false; }
    }

    // ---------------- a corda do impostor no porão ----------------
    public static float CordaDoImpostor(BracosDoJogador b, float comprimentoMundo)
    {
        // Rope length for the impostor's arms: 0 unless the player is inside, is an impostor and
        // the setting allows arms in vents. Otherwise never less than 7.3.
        if (!Contem(b) || !EhImpostor(b) || !SalaBelrerenBr.ImpostorUsaBracoNoDuto) return 0f;
        return Math.Max(SalaBelrerenBr.CordaNoDuto(comprimentoMundo), 7.3f);
    }
    /// <summary>
    /// Camera look offset toward the farthest hand reaching above the floor edge, scaled to 45% in
    /// x and 80% in y. Zero outside the room, during meetings, or when no controlled or anchored
    /// hand is that high.
    /// </summary>
    public static V2 OlharPraCima(BracosDoJogador b)
    {
        if (!Contem(b) || EmReuniao()) return V2.Zero;

        var melhor = V2.Zero;
        foreach (var mao in new[] { b.E, b.D })
        {
            if (!mao.Controlado && !mao.Ancora.HasValue) continue;
            if (mao.Mao.Y - (_sala.yMax - 0.3f) <= 0f) continue;
            var relativo = mao.Mao - b.Centro;
            var vista = new V2(relativo.X * 0.45f, relativo.Y * 0.8f);
            if (vista.Len2 > melhor.Len2) melhor = vista;
        }
        return melhor;
    }

    // ---------------- ancorar os braços no porão ----------------
    // Mãos agarradas no buraco (escalada), nos ossos e dos que despencam.
    // Chamado antes do leme e da trava, que leem o Ancora.
    public static void AplicarAncoras()
    {
        // Bone anchors are applied first, so the climbing hole and the hang sequence override them
        // for the same hand. Phase 0 pins both hands closed to the wall just beside the hole.
        // Phases 2 and 3 keep them 0.42 to each side of the feet. Phase 1 changes nothing here.
        Ossos.AplicarAncoras();
        if (_escalada?.Br != null)
            _escalada.Br.Ancora = _escalada.F.Parede;
        // as mãos dos que despencam ficam presas na parede enquanto pendurados
        foreach (var kv in _despenca)
        {
            var b = Bracos.DoJogador(kv.Key);
            if (b == null) continue;
            var d = kv.Value;
            if (d.Fase == 0)
            {
                b.E.Ancora = d.F.Parede + new Nucleo.V2(-0.22f, 0.04f);
                b.D.Ancora = d.F.Parede + new Nucleo.V2(0.22f, 0.04f);
                b.E.PegadaFechada = b.D.PegadaFechada = true;
            }
            else if (d.Fase >= 2)  // as mãos vão junto do corpo (deitado + levanta)
            {
                var pes = b.Pes();
                b.E.Ancora = pes + new Nucleo.V2(-0.42f, 0.06f);
                b.D.Ancora = pes + new Nucleo.V2(0.42f, 0.06f);
            }
        }
    }

    // ---------------- a subida: agarra o buraco de dentro e puxa pra baixo ----------------
    private static void Escalar(float dt)
    {
        // Either advances the active climb or, with no climb, lights holes near the local hands
        // and starts a climb when a free hand gets close enough.
        var local = Bracos.Local;
        if (_escalada != null)
        {
            var e = _escalada;
            // Leaving the room some other way ends the climb without a fall.
            if (local == null || !Contem(local)) { Largar(local, false); return; }
            // a mão precisa continuar mirando perto do buraco (no automático basta não ser a faca)
            var manteve = e.Auto || (e.Br.Controlado && Math.Abs(e.Br.Desejado.X - e.F.Parede.X) <= 1.3f && e.Br.Desejado.Y <= e.F.Parede.Y + 0.9f);
            if (manteve && Faca.EhMaoDaFaca(local, e.Br)) manteve = false;   // a faca não fica pendurada no buraco
            if (!manteve)
            {
                e.Br.PegadaFechada = false;
                Largar(local, true);
                return;
            }
            float esc = Math.Max(0.05f, local.Escala);
            // no automático sobe num ritmo fixo; senão quanto mais a mão puxa pra baixo, mais rápido
            float velN = e.Auto ? 0.85f : Nucleo.M.Clamp01((e.F.Parede.Y - e.Br.Desejado.Y) / (2.2f * esc));
            e.P = Nucleo.M.Clamp01(e.P + (velN > 0.1f ? velN * 0.9f : -0.25f) * dt);
            var destino = e.F.Parede + new Nucleo.V2(0f, -0.3f);   // a boca do buraco
            // Smoothstep of P. Auto climbs, at 0.85·0.9 = 0.765 per second, take about 1.3 s.
            var u = e.P * e.P * (3f - 2f * e.P);                   // começa vagarinho e acelera
            Snap(local, V2.Lerp(e.Inicio, destino, u));
            e.Br.Corda.Reiniciar();
            if (velN > 0.1f) local.Forca.Gastar(dt * 0.04f * velN);   // subir pelo buraco cansa
            if (e.P < 1f) return;

            // chegou à boca do buraco: sai na nave perto do duto
            e.Br.Ancora = null; _escalada = null;
            // no meio da reunião ele sai do porão mas continua desaparecido até ela acabar
            if (EmReuniao())
            {
                try
                {
                    _dentro.Remove(local.Pc.PlayerId);
                    _saiuNaReuniao = true;          // continua sem chat e andando mesmo fora da sala
                    Movel(local, true);
                    local.Pc.NetTransform.SnapTo(new UnityEngine.Vector2(e.F.Navio.X + 0.4f, e.F.Navio.Y + 0.36f));
                    SaiuNaReuniao++;
                    Subidas++; Ultimo = "subiu pelo buraco de " + e.F.Nome + " NO MEIO DA REUNIÃO (desaparecido até ela acabar)";
                    RedeBracos.MandarQueda(RedeBracos.Queda.SaiuDoPorao, (byte)e.F.Id, default);
                    Sons.Tocar(Som.Cano, new UnityEngine.Vector2(e.F.Navio.X, e.F.Navio.Y), 1f, 1.15f);
                }
                catch (Exception e2) { Ultimo = "subir na reunião: " + e2.Message; }
                return;
            }
            try
            {
                _dentro.Remove(local.Pc.PlayerId);
                Movel(local, true);
                var dst = e.F.Navio; var dstSnap = dst + new V2(0f, -0.55f);
                // Crater holes spread the exit offsets 2.4 times wider.
                float escF = Rachaduras.EhCratera(e.F.Id) ? 2.4f : 1f;
                // Tries below, right, left and above the vent in that order and takes the first
                // spot clear of walls with a clear line from the vent. If none qualifies it uses
                // 0.55 below. If the wall check throws, the candidate is accepted.
                foreach (var off in new[] { new V2(0f, -0.55f), new V2(0.6f, -0.1f), new V2(-0.6f, -0.1f), new V2(0f, 0.55f) })
                {
                    var cc = dst + off * escF;
                    bool bom = true;
                    try { bom = !Interacoes.Paredes.Sobrepoe(cc, 0.2f) && Interacoes.Paredes.Livre(dst, cc) >= 0.999f; } catch { }
                    if (bom) { dstSnap = cc; break; }
                }
                local.Pc.NetTransform.SnapTo(new UnityEngine.Vector2(dstSnap.X, dstSnap.Y + 0.36f));
                local.ArmadoDuto = false;
                // sai do buraco com um impulso na direção da saída
                var dav = (dstSnap - dst); var av = dav.Norm(new V2(0, -1));
                local.Reacao.Impulso(av * 1.6f, 40f * (av.X >= 0 ? -1f : 1f), 0.5f, 3.2f, 6f);
                Subidas++;
                Ultimo = "subiu pelo buraco de " + e.F.Nome + " e pulou pra fora do duto " + e.F.Id;
                Sons.Tocar(Som.Pop, new UnityEngine.Vector2(dst.X, dst.Y), 0.9f, 0.8f);
                RedeBracos.MandarQueda(RedeBracos.Queda.SaiuDoPorao, (byte)e.F.Id, default);
                Sons.Tocar(Som.Cano, new UnityEngine.Vector2(e.F.Navio.X, e.F.Navio.Y), 1f, 1.15f);
            }
            catch (Exception e2) { Ultimo = "subir: " + e2.Message; }
            return;
        }

        // o brilho só nos buracos perto de uma mão controlada
        foreach (var f in _furos)
        {
            if (f.Brilho == null) continue;
            // Lights a hole only while the local player is inside and a controlled hand is within
            // 0.9, which is farther than the 0.42 grab range, so the glow shows first.
            bool pronto = false;
            if (local != null && Contem(local))
                foreach (var mao in new[] { local.E, local.D })
                    if (mao.Controlado && V2.Dist(mao.Mao, f.Parede) < 0.9f) pronto = true;
            if (f.Brilho.enabled != pronto) f.Brilho.enabled = pronto;
        }
        if (local == null || !Contem(local)) return;
        // No grabbing while falling or in the hang sequence.
        try { if (_caindo.ContainsKey(local.Pc.PlayerId) || _despenca.ContainsKey(local.Pc.PlayerId)) return; } catch { }
        foreach (var mao in new[] { local.E, local.D })
        {
            // The knife hand and hands already anchored elsewhere can't grab.
            if (!mao.Controlado || Faca.EhMaoDaFaca(local, mao) || mao.Ancora.HasValue) continue;
            foreach (var f in _furos)
            {
                // a mão a até 0,42 da boca agarra o buraco
                if (V2.Dist(mao.Mao, f.Parede) <= 0.42f)
                {
                    if (Ossos.Pendurado(local))
                    {
                        // larga o osso antes de agarrar o buraco
                        Ossos.Soltar(local, false);
                    }
                    // The first hole in _furos within range wins, for the first qualifying hand,
                    // left before right.
                    _escalada = new Escalada { F = f, Br = mao, Inicio = local.Pes(), P = 0f };
                    mao.PegadaFechada = true;
                    Movel(local, false);
                    Ultimo = "agarrou o buraco de " + f.Nome + ": puxa pra baixo pra subir";
                    Sons.Tocar(Som.Pop, new UnityEngine.Vector2(mao.Mao.X, mao.Mao.Y), 0.9f, 0.7f);
                    return;
                }
            }
        }
    }
    // No automático a mão que chega perto de um buraco agarra e sobe sozinha.
    internal static bool AgarrarBuracoAuto(BracosDoJogador l, BracoFisica br, V2 perto, float raio)
    {
        // Auto climbing picks the hole nearest in x within raio whose mouth is at most 0.9 above
        // the given point. Returns false when a climb is already running or none qualifies. A bone
        // grip is released first.
        if (l == null || br == null || _escalada != null) return false;
        Furo melhor = null; float d = raio;
        foreach (var f in _furos)
        {
            float dd = Math.Abs(f.Parede.X - perto.X);
            if (dd < d && perto.Y >= f.Parede.Y - 0.9f) { d = dd; melhor = f; }
        }
        if (melhor == null) return false;
        if (Ossos.Pendurado(l)) Ossos.Soltar(l, false);
        _escalada = new Escalada { F = melhor, Br = br, Inicio = l.Pes(), P = 0f, Auto = true };
        br.PegadaFechada = true;
        Movel(l, false);
        Ultimo = "agarrou o buraco de " + melhor.Nome + " (subindo sozinho)";
        Sons.Tocar(Som.Pop, new UnityEngine.Vector2(melhor.Parede.X, melhor.Parede.Y), 0.9f, 0.7f);
        return true;
    }
    private static void Largar(BracosDoJogador l, bool cai)
    {
        // Clears the climb before anything else, so a second call does nothing. Falls back to the
        // floor only when asked and the feet are on the wall; otherwise movement is restored.
        var e = _escalada; _escalada = null;
        if (e == null) return;
        if (e.Br != null) e.Br.Ancora = null;
        if (l == null) return;
        var pes = l.Pes();
        if (cai && pes.Y > _sala.yMax - 0.3f)
        {
            _caindo[l.Pc.PlayerId] = new Queda { De = pes, Para = new V2(pes.X, _sala.yMax - 0.55f), T0 = Time.unscaledTime, Dur = 0.25f + 0.08f * (pes.Y - _sala.yMax) };
            Sons.Tocar(Som.Whoosh, new UnityEngine.Vector2(pes.X, pes.Y), 0.8f, 0.6f);
        }
        else Movel(l, true);
    }

    // ---------------- cair ----------------
    /// O jogador cai no porão pelo buraco do duto: fica pendurado e despenca.
    public static bool Cair(BracosDoJogador b, int duto)
    {
        // Fails when the room isn't ready or is closed, the duct has no hole, or this client can't
        // move that remote player. Only the local player's fall is announced over the network.
        if (!Pronto || b == null || Fechado) return false;
        if (!b.Local && !Autoridade.PodeMover(b)) { Ultimo = "cair no porão de " + b.Pc.PlayerId + ": online precisa da rede"; return false; }
        Furo f = null;
        foreach (var q in _furos) if (q.Id == duto) f = q;
        if (f == null) return false;
        if (b.Local) RedeBracos.MandarQueda(RedeBracos.Queda.Porao, (byte)duto, default);
        // sai do duto e volta a aparecer
        try { if (b.Pc.inVent) b.Pc.MyPhysics.RpcExitVent(duto); } catch { }
        try { b.Pc.Visible = true; } catch { }
        // pendura na hora no buraco; o resto é a Despencar
        var id = b.Pc.PlayerId; var agora = Time.unscaledTime;
        // At t = 0 the feet sit exactly 1.05 below the hole mouth, the start of the swing phase 0
        // continues.
        Snap(b, PesPendurado(f, 0f));
        // The floor spot is recorded as a provisional position; phase 3 of Despencar replaces it
        // with where the player actually stands up.
        _dentro[id] = f.Chao;
        _despenca[id] = new Despenca { F = f, T0 = agora, TFase = agora, Fase = 0, Lado = (id % 2 == 0) ? 1f : -1f };
        Movel(b, false);
        b.ArmadoDuto = false;
        Caidos++;
        Ultimo = (EhImpostor(b) ? "impostor " : "tripulante ") + id + " caiu no porão pelo buraco de " + f.Nome + " (pendurado)";
        Sons.Tocar(Som.Pop, new UnityEngine.Vector2(f.Parede.X, f.Parede.Y), 0.9f, 0.6f);
        return true;
    }

    // onde ficam os pés de quem está pendurado no buraco (com um leve balanço)
    private static V2 PesPendurado(Furo f, float t)
        => f.Parede + new Nucleo.V2((float)Math.Sin(t * 3.1f) * 0.06f, -1.05f);

    // Um corpo que cai pelo buraco vai pro chão do porão, embaixo do furo mais perto.
    public static bool ReceberCorpo(DeadBody corpo, V2 centroDoBuraco, Vector3 escala0)
    {
        // A falling body goes to the hole whose ship point is nearest the given centre and is
        // reset to its given scale. Returns false when the room isn't built, the body is null, or
        // the room setting is off.
        if (!Pronto || corpo == null || !Ajustes.PoraoLigado.Value) return false;
        Furo f = null; float d = float.MaxValue;
        foreach (var q in _furos)
        {
            float dd = V2.Dist(q.Navio, centroDoBuraco);
            if (dd < d) { d = dd; f = q; }
        }
        if (f == null) return false;
        var t = corpo.transform;
        t.localScale = escala0;
        // espalhados no fundo da sala, sem empilhar
        var ondeCai = f.Chao + new V2((float)Math.Sin(corpo.ParentId * 2.1f) * 0.35f,
                                    -0.35f - 0.2f * (float)Math.Abs(Math.Cos(corpo.ParentId * 1.3f)));
        t.position = new Vector3(ondeCai.X, ondeCai.Y, ondeCai.Y / 1000f);
        Esquecido(corpo, false);
        CorposDoPorao.Registrar(corpo.ParentId, ondeCai, corpo);
        Ultimo = "corpo de " + corpo.ParentId + " caiu no porão (buraco de " + f.Nome + ")";
        return true;
    }

    // Desliga o colisor do corpo e põe a teia por cima (começa transparente e cresce em Teias).
    private static void Esquecido(DeadBody corpo, bool teiaCheia = false)
    {
        // Switches the body's collider off and adds a web starting fully transparent. Entries
        // whose bodies were destroyed are pruned before adding. teiaCheia backdates the start by
        // 10 s, so Teias shows the web at full strength right away.
        try { if (corpo.myCollider != null) corpo.myCollider.enabled = false; } catch { }
        var teia = PoraoArte.Peca(corpo.transform, "teia", PoraoArte.TeiaDoCorpo(),
                                  corpo.transform.position + new Vector3(0, 0.15f, -0.001f));
        teia.color = new Color(1f, 1f, 1f, 0f);
        _corpos.RemoveAll(c => c.corpo == null);
        _corpos.Add((corpo, teia, Time.unscaledTime - (teiaCheia ? 10f : 0f)));   // teia cheia = já nasce crescida
    }

    // Refaz o corpo de um jogador numa posição do porão.
    public static DeadBody CriarCorpoEm(byte id, V2 pos)
    {
        // Rebuilds a body for player id from the first prefab, coloured like the player, with z =
        // y/1000 and a full web. Returns null when the player or prefab is missing or anything
        // fails. Unlike CriarCorpo, it doesn't register the body with CorposDoPorao.
        try
        {
            var info = GameData.Instance.GetPlayerById(id);
            var pcd = info != null ? info.Object : null;
            if (pcd == null) return null;
            var pfbs = GameManager.Instance.deadBodyPrefab;
            if (pfbs == null || pfbs.Length == 0 || pfbs[0] == null) return null;
            var db = UnityEngine.Object.Instantiate<DeadBody>(pfbs[0]);
            db.ParentId = id;
            foreach (var r in db.bodyRenderers)
                if (r != null) pcd.SetPlayerMaterialColors(r);
            if (db.bloodSplatter != null) pcd.SetPlayerMaterialColors(db.bloodSplatter);
            db.transform.position = new Vector3(pos.X, pos.Y, pos.Y / 1000f);
            Esquecido(db, true);
            return db;
        }
        catch (Exception e) { Ultimo = "corpo refeito: " + e.Message; return null; }
    }

    // ---------------- a teia que cresce sozinha ----------------
    private static void Teias(float dt)
    {
        float agora = Time.unscaledTime;
        foreach (var c in _corpos)
        {
            if (c.corpo == null || c.teia == null) continue;
            // o jogo reativa o colisor do corpo: desliga de novo a cada quadro
            try { if (c.corpo.myCollider != null && c.corpo.myCollider.enabled) c.corpo.myCollider.enabled = false; } catch { }
            // The web fades in over 4 s up to 85% opacity. Example: 2 s after it appears, alpha is
            // 0.5·0.85 = 0.425.
            c.teia.color = new Color(1f, 1f, 1f, Nucleo.M.Clamp01((agora - c.nasceu) / 4f) * 0.85f);
        }
    }
    /// <summary>
    /// Makes a body 0.2 below the player's position, coloured like the player. Only when esquecido
    /// is true does it get the web and get registered with CorposDoPorao; otherwise it is a plain
    /// body.
    /// </summary>
    public static DeadBody CriarCorpo(PlayerControl pc, bool esquecido = true)
    {
        try
        {
            var prefabs = GameManager.Instance.deadBodyPrefab;
            if (prefabs == null || prefabs.Length == 0 || prefabs[0] == null) return null;
            var db = UnityEngine.Object.Instantiate<DeadBody>(prefabs[0]);
            db.ParentId = pc.PlayerId;
            foreach (var r in db.bodyRenderers) if (r != null) pc.SetPlayerMaterialColors(r);
            if (db.bloodSplatter != null) pc.SetPlayerMaterialColors(db.bloodSplatter);
            var p = pc.transform.position; p.y -= 0.2f; p.z = p.y / 1000f;
            db.transform.position = p;
            if (esquecido) { Esquecido(db, false);
                CorposDoPorao.Registrar(pc.PlayerId, new V2(p.x, p.y), db); }
            return db;
        }
        catch (Exception e) { Ultimo = "corpo do porão: " + e.Message; return null; }
    }

    // Tira o jogador do porão e o põe na nave, ao lado do duto do buraco mais perto.
    private static void TirarDoPorao(BracosDoJogador l, string motivo)
    {
        // Uses the recorded inside position, or the current feet, to find the hole nearest in x.
        // It drops any climb without falling, clears the inside and fall entries, restores
        // movement, and places the player 0.6 right and 0.2 below that hole's vent. Any
        // hang-sequence entry is left.
        byte id = l.Pc.PlayerId;
        V2 ondeEsta, ondeEscorregou;
        ondeEsta = _dentro.TryGetValue(id, out ondeEscorregou) ? ondeEscorregou : l.Pes();
        // o buraco mais perto
        Furo f = null; float d = float.MaxValue;
        foreach (var q in _furos)
        {
            float dd = Math.Abs(q.Chao.X - ondeEsta.X);
            if (dd < d) { d = dd; f = q; }
        }
        Largar(l, false);
        _dentro.Remove(id);
        _caindo.Remove(id);
        Movel(l, true);
        if (f != null) Snap(l, f.Navio + new V2(0.6f, -0.2f));
        Ultimo = motivo;
    }

    // Os Braços desligaram: tira o jogador local do porão e mostra de novo quem foi escondido.
    internal static void Desligar()
    {
        // Only pulls the local player out when the current ship is the one the room was built for.
        // Every player this code hid is then shown again if alive and not in a vent, and the set
        // is cleared.
        try
        {
            var nav = ShipStatus.Instance; var lc = Bracos.Local;
            if (nav != null && nav.Pointer == _navio && lc != null && !lc.Destruido && Contem(lc))
                TirarDoPorao(lc, "os Braços desligaram: voltei do porão pra nave");
        }
        catch (Exception e) { Ultimo = "desligar: " + e.Message; }
        // quem foi escondido volta a aparecer
        foreach (var id in _escondidosPeloPorao)
        {
            try
            {
                var bb = Bracos.DoJogador(id);
                if (bb == null || bb.Destruido || bb.Pc == null) continue;
                if (bb.Pc.Data != null && !bb.Pc.Data.IsDead && !bb.Pc.inVent && !bb.Pc.Visible) bb.Pc.Visible = true;
            }
            catch { }
        }
        _escondidosPeloPorao.Clear();
    }

    /// <summary>
    /// One-line diagnostic of room state and counters, followed by the summaries of the parasite,
    /// body and bone helpers.
    /// </summary>
    public static string Resumo()
    {
        var sb = new StringBuilder();
        sb.Append("porao=").Append(Pronto ? "pronto" : "nao").Append(" furos=").Append(_furos.Count)
          .Append(" dentro=").Append(_dentro.Count).Append(" caidos=").Append(Caidos).Append(" subidas=").Append(Subidas)
          .Append(" corpos=").Append(_corpos.Count).Append(_escalada != null ? " ESCALANDO " + _escalada.P.ToString("0.00") : "")
          .Append(" sala=").Append(_sala.xMin.ToString("0.0")).Append(",").Append(_sala.yMin.ToString("0.0")).Append(" ").Append(_sala.width.ToString("0.0")).Append("x").Append(_sala.height.ToString("0.0"))
          .Append(" ultimo=[").Append(Ultimo).Append("] ")
          .Append(Parasitas.Resumo()).Append(' ').Append(CorposDoPorao.Resumo()).Append(' ').Append(Ossos.Resumo())
          .Append(" saiuNaReuniao=").Append(SaiuNaReuniao);
        return sb.ToString();
    }
}
