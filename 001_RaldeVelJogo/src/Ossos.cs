/*
 * Keeps bones in a room as small state records (on the floor, held by a local hand, stuck in the
 * wall, or taken by another player) and drives the grab, carry, stick, pull-out and pendulum hang
 * built on them. Each frame Quadro reads the local player's arms: Mao detects grip edges per hand,
 * EscaladaFacil turns a sustained upward push into a Passo, and Balancar moves the body while a
 * hang is active. Changes go out through RedeBracos.MandarQueda and other players' changes come
 * back through Remoto. Colocar turns each bone's state into sprite placement. All state is static,
 * so Montar must supply a root before Novo creates anything, and Limpar or Montar resets it.
 */
using System;
using System.Collections.Generic;
using RaldeVel.Nucleo;
using UnityEngine;

namespace RaldeVel.Jogo;

// Ossos espalhados pelo chão. Cada um dá pra pegar, levar e CRAVAR na parede pra
// servir de ponto de fixação. Pendurado numa mão, a outra mão pode agarrar o osso
// que JÁ está na parede e puxar: é o pêndulo. Não é troca de presa: é
// pendurar o corpo num mastro fincado e balançar pra subir por outro ponto.
internal static class Ossos
{
    /// <summary>
    /// Chao is on the floor, NaMao is held by a local hand, Fincado is stuck in the wall, and Longe
    /// is taken by another player or parked until Remoto reuses it.
    /// </summary>
    private enum Estado { Chao, NaMao, Fincado, Longe }

    /// <summary>
    /// One bone: its sprite, outline and wall hole, plus its state, position, angle and holder.
    /// </summary>
    private sealed class Osso
    {
        public GameObject Go;
        public SpriteRenderer Sr;
        /// <summary>
        /// The outline is a child of the bone object, so it moves and hides with it.
        /// </summary>
        public SpriteRenderer Contorno;
        /// <summary>
        /// The hole is parented to the root rather than to the bone, so it stays on the wall after
        /// the bone leaves and must be positioned on its own.
        /// </summary>
        public SpriteRenderer Furo;
        public Estado E;
        public V2 Pos;
        public float Giro;
        /// <summary>
        /// Only meaningful while E is NaMao; every path that leaves that state sets it to null.
        /// </summary>
        public BracoFisica Mao;
        /// <summary>
        /// True when a remote owner holds the bone in the right hand (D). Remoto picks it by
        /// comparing the event position with each hand.
        /// </summary>
        public bool DonoD;
        public byte Dono = 255;   // 255=sou eu; senão o player.id que pegou
    }

    // Com a outra mão num osso fincado: o corpo pende, balança e dá pra escalar.
    private sealed class Pendura
    {
        /// <summary>
        /// The bone being hung from and the arm whose grip holds it.
        /// </summary>
        public Osso O;
        public BracoFisica Br;
        public float Theta;       // ângulo do cordão em relação à vertical
        /// <summary>
        /// Angular speed of Theta, integrated by Balancar each frame.
        /// </summary>
        public float Omega;
        public float L;           // comprimento atual do "cordão"
        public V2 PesDoCentro;    // onde o pé está em relação ao centro físico
        /// <summary>
        /// Seconds spent with strength at or below 0.02; past 0.8 s the player falls.
        /// </summary>
        public float SemForca;
        public V2 De;             // de onde o corpo está saindo pra descer junto
        public float AnimT = 1;   // 1 = quieto; 0 = no meio do passo
    }

    /// <summary>
    /// List indices act as bone ids for ParaO3D, MaisPertoPraAgarrar and the pointer highlight.
    /// Bones are only removed by Clear, so indices stay stable between Montar calls.
    /// </summary>
    private static readonly System.Collections.Generic.List<Osso> _ossos = new();
    /// <summary>
    /// Last frame's grip state per arm, used for close and open edge detection. Passo and Pendurar
    /// write to it directly so that the next read of the grip matches what they forced.
    /// </summary>
    private static readonly Dictionary<BracoFisica, bool> _antes = new();
    /// <summary>
    /// The single active hang. It is null when the player is not hanging.
    /// </summary>
    private static Pendura _pend;
    private static Transform _raiz;
    /// <summary>
    /// Unscaled time before which Mao refuses new grabs; Soltar sets it 0.8 s ahead.
    /// </summary>
    private static float _semPegarAte;
    /// <summary>
    /// Seconds of continuous upward push gathered toward the 0.12 s needed for a step.
    /// </summary>
    private static float _forcaCima;
    /// <summary>
    /// Earliest unscaled time for the next step, at least 0.45 s after the last one.
    /// </summary>
    private static float _proxPasso;
    private static float _proxDica;
    /// <summary>
    /// Must be true for a step to fire. It is cleared after each step and set again only once the
    /// push stops, so holding the push gives one step, not a stream of them.
    /// </summary>
    private static bool _armadoCima = true;
    /// <summary>
    /// Vertical gap between a bone and the next one placed above it.
    /// </summary>
    private const float PassoAltura = 1.15f;

    /// <summary>
    /// Running counters shown by Resumo.
    /// </summary>
    public static int Pegos, Fincados, Arrancados, Penduras, Quedas;
    public static int Passos;
    public static string Ultimo = "";

    // Pro 3D: 6 valores por osso.
    // x, y, giro, estado, dono(id+1, 0 = nenhum), 0
    internal static int ParaO3D(float[] m, int ini, int max)
    {
        // Writes six floats per bone starting at ini and stops after max bones, so m needs room
        // for ini + max*6 values. For example, with ini=10 the third bone fills m[22] through
        // m[27]. Returns how many bones were written.
        int n = 0;
        byte EU = 255;
        // If reading the local id throws, EU stays 255, and bones held locally are then exported
        // with no owner.
        try { if (Bracos.Local != null) EU = Bracos.Local.Pc.PlayerId; } catch { }
        foreach (var o in _ossos)
        {
            if (n >= max) break;
            int i = ini + n * 6;
            m[i] = o.Pos.X;
            m[i + 1] = o.Pos.Y;
            m[i + 2] = o.Giro;                       // guarda o ângulo
            m[i + 3] = (int)o.E;
            // DONO do osso:
            //  se tem dono, respeita (eu ou outro)
            //  nas minhas mãos: é meu
            //  no chão/parede sem dono: nenhum
            byte dono = o.Dono != 255 ? o.Dono : (o.E == Estado.NaMao ? EU : (byte)255);
            m[i + 4] = dono == 255 ? 0 : (dono + 1);
            m[i + 5] = 0;
            n++;
        }
        return n;
    }

    public static void Limpar()
    {
        // The anchor is released before _pend is dropped, so the arm is not left pinned to a bone
        // that no longer exists.
        _ossos.Clear(); _antes.Clear(); _raiz = null;
        if (_pend != null && _pend.Br != null) _pend.Br.Ancora = null;
        _pend = null;
    }

    public static void Montar(Transform raiz)
    {
        // Resets shared state and stores the root. Novo and Quadro do nothing until a root is set.
        _ossos.Clear(); _antes.Clear(); _pend = null;
        _raiz = raiz;
    }

    /// <summary>
    /// Only checks that some hang exists and that b is the local player.
    /// </summary>
    public static bool Pendurado(BracosDoJogador b)
    { return _pend != null && b != null && b.Local; }

    // A mão fica presa enquanto está pendurada num osso ou segurando um.
    internal static bool PrendeAMao(BracosDoJogador b, BracoFisica br)
    {
        // Always false for non-local players or when the local player is outside the room.
        if (b == null || !b.Local || !Porao.ContemLocal) return false;
        if (_pend != null && _pend.Br == br) return true;
        return NaMaoDe(br) != null;
    }

    // No alto de verdade, na parede: queda de altura.
    public static bool PenduradoAlto(BracosDoJogador b)
    { return Pendurado(b) && b.Pes().Y > Porao.Sala.yMax + 0.5f; }

    /// <summary>
    /// Both counts scan the whole list on every read.
    /// </summary>
    public static int NoChao
    { get { int n = 0; foreach (var o in _ossos) if (o.E == Estado.Chao) n++; return n; } }
    public static int NaParede
    { get { int n = 0; foreach (var o in _ossos) if (o.E == Estado.Fincado) n++; return n; } }

    // Solta no chão.
    public static void Novo(V2 pos, bool rola, float giro = 0)
    {
        // Without a root from Montar, no bone is created.
        if (_raiz == null) return;
        var go = new GameObject("RaldeVel_osso");
        go.transform.SetParent(_raiz, false);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = PoraoArte.Osso();
        // o contorno amarelo fica como FILHO: nasce e morre em conjunto com o osso
        var cont = PoraoArte.Peca(go.transform, "contorno", PoraoArte.OssoContorno(),
            new Vector3(0, 0, 0.0002f), 1f, 0);
        // The local position is set again after PoraoArte.Peca to pin the outline just behind the
        // bone sprite.
        cont.transform.localPosition = new Vector3(0, 0, 0.0002f);
        cont.color = new Color(1f, 0.85f, 0.25f, 0.45f);
        // furo na parede, escondido até o osso ser cravado ou arrancado
        var furo = PoraoArte.Peca(_raiz, "furo do osso", PoraoArte.Brilho(),
            new Vector3(pos.X, pos.Y, 1f), 0.28f, 0);
        furo.color = new Color(0.05f, 0.03f, 0.03f, 0.85f);
        // The hole starts hidden. Fincar and the pull-out paths turn it on.
        furo.gameObject.SetActive(false);
        var o = new Osso { Go = go, Sr = sr, Contorno = cont, Furo = furo,
                           E = Estado.Chao, Pos = pos,
                           Giro = rola ? pos.X * 97 % 360f : giro };
        _ossos.Add(o);
        // Passing no player places the bone on the floor at Pos.
        Colocar(o, null);
    }

    // ------------------------------------------------------------- atualização
    public static void Quadro(float dt)
    {
        if (_raiz == null) return;
        var l = Bracos.Local;
        // When the local player is missing, hidden or outside the room, every bone in a local hand
        // is clamped onto the floor and broadcast as dropped, and any hang ends with its anchor
        // cleared.
        if (l == null || !l.Visivel || !Porao.ContemLocal)
        {
            // saiu do porão: larga tudo que estava nas mãos aqui
            foreach (var o in _ossos)
                if (o.E == Estado.NaMao)
                {
                    o.E = Estado.Chao; o.Mao = null;
                    o.Pos = PontoNoChao(o.Pos);
                    Colocar(o, null);
                    RedeBracos.MandarQueda(RedeBracos.Queda.OssoLargado, 0, o.Pos);
                }
            if (_pend != null) { if (_pend.Br != null) _pend.Br.Ancora = null; _pend = null; }
            return;
        }
        // Scale floor keeps every radius and length derived from H above zero.
        float H = Math.Max(0.05f, l.Escala);

        // EM PE nas palmas: pegar do chão, levar pra parede e CRAVAR
        if (!Porao.Escalando)
        {
            Mao(l, l.E, H);
            Mao(l, l.D, H);
            try { EscaladaFacil(l, dt, H); }
            catch (Exception e) { Ultimo = "escalada fácil: " + e.Message; }
        }
        else if (_pend != null)
        {
            if (_pend.Br != null) _pend.Br.Ancora = null;
            _pend = null;
        }

        // Runs after the hand checks, so a hang created by Mao or Passo starts swinging in the
        // same frame.
        if (_pend != null) Balancar(l, dt, H);

        // Contorno amarelo pros ossos pegáveis. O que o apontador pega SEGUE a
        // mesma regra do pegar: outro botão não pega osso, mas o apontador
        // marcava. Também ganha destaque o mais perto.
        var sel = AgarrarAlvo.Atual;
        // AgarrarAlvo's Id is treated as an index into _ossos, matching what MaisPertoPraAgarrar
        // returns.
        int selIdx = sel.T == AgarrarAlvo.Tipo.Osso ? sel.Id : -1;
        int ii = -1;
        foreach (var o in _ossos)
        {
            ii++;
            // Held bones, and bones held by a known remote player, only follow their hand and get
            // no highlight update.
            if (o.E == Estado.NaMao ||
                (o.E == Estado.Longe && o.Dono != 255)) { Colocar(o, l); continue; }
            // Stays 99 when neither hand is free, which falls into the dim alpha below.
            float d = 99;
            foreach (var br in new[] { l.E, l.D })
            {
                if (!Livre(l, br)) continue;       // outro botão não destaca
                d = Math.Min(d, V2.Dist(br.Mao, o.Pos));
            }
            // No CHÃO: eu já quero aquele osso, então ele brilha até antes de eu
            // encostar (0,35m, ainda fora do alcance do pegar, mas o mouse já força
            // a mão até ele). Na parede, já fincado, o contorno é mais discreto:
            // ele já está na máquina, não é uma escolha.
            float alfa = o.E == Estado.Fincado
                ? (d < 0.7f ? 0.95f : 0.35f)
                : (d < 0.7f ? 1f : 0.45f);
            if (ii == selIdx) alfa = 1f;  // o apontador achou o mais perto
            if (o.Contorno != null) o.Contorno.color = new Color(1f, 0.85f, 0.25f, alfa);
        }
    }

    private static bool Livre(BracosDoJogador l, BracoFisica br)
    {
        // A hand is free only if it holds neither the knife nor a bone.
        if (Faca.EhMaoDaFaca(l, br)) return false;
        foreach (var o in _ossos)
            if (o.E == Estado.NaMao && o.Mao == br) return false;
        return true;
    }

    private static Osso NaMaoDe(BracoFisica br)
    {
        foreach (var o in _ossos)
            if (o.E == Estado.NaMao && o.Mao == br) return o;
        return null;
    }

    private static void Mao(BracosDoJogador l, BracoFisica br, float H)
    {
        bool agora = br.PegadaFechada;
        // An arm seen for the first time counts as open last frame.
        bool antes = _antes.TryGetValue(br, out var a) && a;
        // Stored before any early return so edges are still tracked for the knife hand and during
        // cooldowns.
        _antes[br] = agora;

        if (Faca.EhMaoDaFaca(l, br)) return;
        var segurado = NaMaoDe(br);
        // While a bone is held, only the opening edge (closed last frame, open now) matters, and
        // it releases the bone.
        if (segurado != null) { if (!agora && antes) Largar(l, segurado, br); return; }
        if (!agora) return;

        // Já está pendurado por ela: a mão itá agarrada no osso da parede, não
        // pega outro. Sem isso ela agarraria outro em seguida.
        if (_pend != null && _pend.Br == br) return;
        // An anchor set elsewhere means the hand is already fixed, so it takes nothing.
        if (br.Ancora != null) return;
        if (Time.unscaledTime < _semPegarAte) return;

        // A fresh close reaches farther than a grip that was already closed: with H=1 that is 0.40
        // versus 0.30. Sweeping a closed hand therefore only picks up bones it nearly touches.
        float raio = (antes ? 0.24f : 0.34f) * H + 0.06f;
        Osso cand = null;
        float dist = raio;
        foreach (var o in _ossos)
        {
            // Held and remote bones are skipped, and so is the hang bone itself.
            if (o.E == Estado.NaMao || o.E == Estado.Longe) continue;
            if (_pend != null && o == _pend.O) continue;
            float d = V2.Dist(br.Mao, o.Pos);
            if (d < dist) { dist = d; cand = o; }
        }
        if (cand == null) return;

        // A floor bone is simply taken into the hand and the pickup is broadcast at its old spot.
        if (cand.E == Estado.Chao)
        {
            // Pegar do chão sempre funciona, também pendurado: é assim que se
            // reúne os três ossos pra subir mais de um passo.
            var onde = cand.Pos;
            cand.E = Estado.NaMao; cand.Mao = br;
            if (cand.Furo != null) cand.Furo.gameObject.SetActive(false);
            Pegos++; Ultimo = "pegou um osso do chão";
            RedeBracos.MandarQueda(RedeBracos.Queda.OssoTirado, 0, onde);
            Sons.Tocar(Som.Pop, new Vector2(br.Mao.X, br.Mao.Y), 0.6f, 1.2f);
            return;
        }

        // Fincado abaixo do osso em que está pendurado: arranca pra levar junto.
        if (_pend != null && cand.Pos.Y <= _pend.O.Pos.Y + 0.3f)
        {
            var onde = cand.Pos;
            cand.E = Estado.NaMao; cand.Mao = br;
            // Pulling out shows the hole left in the wall at the spot where the bone was stuck.
            if (cand.Furo != null) cand.Furo.gameObject.SetActive(true);
            Arrancados++;
            RedeBracos.MandarQueda(RedeBracos.Queda.OssoTirado, 0, onde);
            Ultimo = "arrancou o osso de baixo";
            Sons.Tocar(Som.Escapa, new Vector2(br.Mao.X, br.Mao.Y), 0.8f, 1.1f);
            return;
        }
        Pendurar(l, cand, br, H);
    }

    private static void Largar(BracosDoJogador l, Osso o, BracoFisica br)
    {
        o.Mao = null;
        var sala = Porao.Sala;
        var m = br.Mao;
        // The hand counts as on the wall when it is between 0.2 above the wall base and 0.3 below
        // its top, and at least 0.2 inside either side of the room.
        bool perto = m.Y > sala.yMax + 0.2f && m.Y < sala.yMax + Porao.AlturaDaParedeV - 0.3f
                  && m.X > sala.xMin + 0.2f && m.X < sala.xMax - 0.2f;

        // On the wall the bone is stuck where the hand is; anywhere else it is clamped onto the
        // floor and broadcast as dropped.
        if (perto) { Fincar(o, m); }
        else
        {
            o.E = Estado.Chao;
            o.Pos = PontoNoChao(m);
            Ultimo = "largou o osso no chão";
            RedeBracos.MandarQueda(RedeBracos.Queda.OssoLargado, 0, o.Pos);
            Sons.Tocar(Som.Plop, new Vector2(m.X, m.Y), 0.5f, 1.3f);
        }
        Colocar(o, l);
    }

    private static void Fincar(Osso o, V2 m)
    {
        var sala = Porao.Sala;
        o.Mao = null;
        o.E = Estado.Fincado;
        o.Pos = m;
        // The bone tilts 18 degrees one way or the other depending on which half of the room it is
        // in.
        o.Giro = (m.X < sala.center.x) ? -18f : 18f;
        if (o.Furo != null)
        {
            o.Furo.gameObject.SetActive(true);
            // The hole sits just in front of the wall plane, at a spot of its own rather than
            // following the bone.
            o.Furo.transform.position = new Vector3(m.X, m.Y, Porao.ZParede - 0.0016f);
        }
        Fincados++;
        Ultimo = "fincou um osso na parede a " + (m.Y - sala.yMax).ToString("0.0") + " de altura";
        RedeBracos.MandarQueda(RedeBracos.Queda.OssoFincado, 0, m);
        Sons.Tocar(Som.Clank, new Vector2(m.X, m.Y), 0.8f, 0.7f);
        Sons.Tocar(Som.Tapa, new Vector2(m.X, m.Y), 0.5f, 0.6f);
        // Failures in the dust effect are ignored so the stick still completes.
        try { Efeitos.Poeira(new Vector2(m.X, m.Y), Porao.ZParede - 0.003f, 0, 0); }
        catch { }
        Colocar(o, null);
    }

    /// <summary>
    /// Returns the nearest stuck bone strictly inside raio, ignoring fora, or null if there is
    /// none.
    /// </summary>
    private static Osso FincadoPerto(V2 p, float raio, Osso fora)
    {
        Osso cand = null;
        float dist = raio;
        foreach (var o in _ossos)
        {
            if (o.E != Estado.Fincado || o == fora) continue;
            float d = V2.Dist(o.Pos, p);
            if (d < dist) { dist = d; cand = o; }
        }
        return cand;
    }

    // Entrada: acha o mais perto que dá pra pegar (no chão ou fincado).
    internal static int MaisPertoPraAgarrar(V2 de, float raio, out V2 pos)
    {
        // Returns a list index, or -1 with pos left at zero when no floor or wall bone is within
        // raio.
        pos = V2.Zero;
        int melhor = -1;
        float dist = raio;
        for (int i = 0; i < _ossos.Count; i++)
        {
            var o = _ossos[i];
            if (o.E != Estado.Chao && o.E != Estado.Fincado) continue;
            float d = V2.Dist(o.Pos, de);
            if (d < dist) { dist = d; melhor = i; pos = o.Pos; }
        }
        return melhor;
    }

    /// <summary>
    /// Returns true for the first floor or wall bone found closer than raio.
    /// </summary>
    internal static bool OssoPerto(V2 mao, float raio)
    {
        foreach (var o in _ossos)
        {
            if (o.E != Estado.Chao && o.E != Estado.Fincado) continue;
            if (V2.Dist(o.Pos, mao) < raio) return true;
        }
        return false;
    }

    private static void Dica(string texto)
    {
        float agora = Time.unscaledTime;
        // At most one hint every 4 s. The window starts even when the HUD is absent, in which case
        // nothing is shown.
        if (agora < _proxDica) return;
        _proxDica = agora + 4f;
        try
        {
            var hud = DestroyableSingleton<HudManager>.Instance;
            if (hud != null && hud.Notifier != null) Dicas.Mostrar(texto, -1f, false);
        }
        catch { }
    }

    // Empurrar o braço pra cima na parede (ou puxar pra baixo pendurado) dá um passo.
    private static void EscaladaFacil(BracosDoJogador l, float dt, float H)
    {
        float agora = Time.unscaledTime;
        bool querSubir = false;
        foreach (var br in new[] { l.E, l.D })
        {
            // A hand counts toward a step when it is controlled, holds no knife and is not the
            // hanging hand, and its target from the shoulder points mostly upward: a ratio above
            // 0.55 is more than about 33 degrees above horizontal. It also needs effort of at
            // least 0.3, or Cobra with a target more than 0.6 from the hand.
            if (!br.Controlado || Faca.EhMaoDaFaca(l, br)) continue;
            if (_pend != null && _pend.Br == br) continue;
            var dir = br.Desejado - br.Ombro;
            float len = dir.Len;
            if (len > 0.001f && dir.Y / len > 0.55f)
            {
                if (br.Esforco >= 0.3f || (br.Cobra && V2.Dist(br.Desejado, br.Mao) > 0.6f))
                    querSubir = true;
            }
        }
        // Pulling the hanging hand's target more than 1.6H below the hang bone also counts as
        // wanting to climb.
        if (_pend != null && _pend.Br != null && _pend.Br.Controlado
            && _pend.O.Pos.Y - _pend.Br.Desejado.Y > 1.6f * H)
            querSubir = true;

        // Stopping the push clears the timer and re-arms the next step.
        if (!querSubir) { _forcaCima = 0; _armadoCima = true; return; }
        if (!_armadoCima || agora < _proxPasso) return;
        _forcaCima += dt;
        // The push must last 0.12 s. After a step, a new one needs the push released first and at
        // least 0.45 s to pass.
        if (_forcaCima < 0.12f) return;
        _forcaCima = 0;
        _armadoCima = false;
        _proxPasso = agora + 0.45f;
        Passo(l, H);
    }

    internal static bool Passo(BracosDoJogador l, float H)
    {
        var sala = Porao.Sala;
        if (_pend == null)
        {
            // Not hanging: the first step needs a bone in hand, with the right hand checked first,
            // and feet no lower than 1.2 below the wall base.
            var pes = l.Pes();
            var comOsso = NaMaoDe(l.D) != null ? l.D : (NaMaoDe(l.E) != null ? l.E : null);
            if (comOsso == null)
            {
                Dica("Pegue um osso do chão (o que tem contorno amarelo), um em cada mão, e empurre o braço pra CIMA na parede.");
                return false;
            }
            if (pes.Y < sala.yMax - 1.2f)
            {
                Dica("Chegue perto da parede e empurre o braço com o osso pra CIMA.");
                return false;
            }
            var osso = NaMaoDe(comOsso);
            // First target: hand X kept 0.4 inside the walls, at 1.25 above the wall base.
            var alvo = new V2(Mathf.Clamp(comOsso.Mao.X, sala.xMin + 0.4f, sala.xMax - 0.4f), sala.yMax + 1.25f);
            var jaFincado = FincadoPerto(alvo, 1f, null);
            var outra = comOsso == l.E ? l.D : l.E;
            // If a bone is already stuck within 1 of the target and the other hand is free of bone
            // and knife, the player hangs from that bone with the other hand and keeps the carried
            // one.
            if (jaFincado != null && NaMaoDe(outra) == null && !Faca.EhMaoDaFaca(l, outra))
            {
                Pendurar(l, jaFincado, outra, H, true);
                // Forcing the grip closed and recording it as closed makes a later release
                // register as an open edge in Mao.
                outra.PegadaFechada = true;
                _antes[outra] = true;
                Passos++;
                Ultimo = "pendurou no osso que já estava cravado (empurre o braço com osso pra cima pra subir)";
                Sons.Tocar(Som.Esforco, new Vector2(jaFincado.Pos.X, jaFincado.Pos.Y), 0.7f, 1f);
                return true;
            }
            if (jaFincado != null)
                alvo = new V2(jaFincado.Pos.X, Math.Min(jaFincado.Pos.Y + PassoAltura, sala.yMax + Porao.AlturaDaParedeV - 0.6f));
            Fincar(osso, alvo);
            Pendurar(l, osso, comOsso, H, true);
            comOsso.PegadaFechada = true;
            _antes[comOsso] = true;
            Passos++;
            Ultimo = "pulou e cravou o osso: pendurado (empurre pra cima de novo pra subir)";
            Sons.Tocar(Som.Whoosh, new Vector2(alvo.X, alvo.Y), 0.8f, 1.1f);
            if (NaMaoDe(outra) == null)
                Dica("Com só um osso você fica pendurado. Pra subir, precisa de outro osso na outra mão.");
            return true;
        }

        // Hanging: the free hand is the one not holding the hang bone.
        var p = _pend;
        var livre = p.Br == l.E ? l.D : l.E;
        var novo = NaMaoDe(livre);
        if (novo == null)
        {
            // With no bone in the free hand, the nearest other stuck bone within 2.2 of the hang
            // bone is pulled out and used.
            var perto = FincadoPerto(p.O.Pos, 2.2f, p.O);
            if (perto == null || Faca.EhMaoDaFaca(l, livre))
            {
                Dica("Sem osso na outra mão: pegue um do chão ou crave um perto pra subir.");
                return false;
            }
            RedeBracos.MandarQueda(RedeBracos.Queda.OssoTirado, 0, perto.Pos);
            if (perto.Furo != null) perto.Furo.gameObject.SetActive(true);
            perto.E = Estado.NaMao; perto.Mao = livre;
            Arrancados++;
            Sons.Tocar(Som.Escapa, new Vector2(perto.Pos.X, perto.Pos.Y), 0.7f, 1.2f);
            novo = perto;
        }
        // The next point follows the free hand's target sideways by at most 0.7, stays 0.4 inside
        // the walls, and sits one step higher. Example: hang bone at X=1.0 and target X=2.0 give
        // X=1.7.
        float x = Mathf.Clamp(p.O.Pos.X + Mathf.Clamp(livre.Desejado.X - p.O.Pos.X, -0.7f, 0.7f),
                              sala.xMin + 0.4f, sala.xMax - 0.4f);
        float y = Math.Min(p.O.Pos.Y + PassoAltura, sala.yMax + Porao.AlturaDaParedeV - 0.6f);
        var ponto = new V2(x, y);
        var velho = p.O;
        var brVelho = p.Br;

        // If Porao can grab the hole near a point 0.6 above, the new bone is stuck there and the
        // current hang is left as it is.
        if (Porao.AgarrarBuracoAuto(l, livre, ponto + new V2(0, 0.6f), 1.3f))
        {
            Fincar(novo, ponto);
            Passos++;
            Ultimo = "chegou no buraco: subindo";
            return true;
        }

        // The new bone becomes the hang point for the free hand, and the old one is pulled out
        // into the other hand. The two hands therefore swap roles on every step.
        Fincar(novo, ponto);
        Pendurar(l, novo, livre, H, true);
        livre.PegadaFechada = true;
        _antes[livre] = true;

        // o osso de baixo vem junto na outra mão
        velho.E = Estado.NaMao;
        velho.Mao = brVelho;
        if (velho.Furo != null) velho.Furo.gameObject.SetActive(true);
        // The old hand loses its anchor but keeps a closed grip, so it now carries the bone
        // instead of hanging from it.
        brVelho.Ancora = null;
        brVelho.PegadaFechada = true;
        _antes[brVelho] = true;
        // The old position is still stored on the bone here, so the broadcast and sound happen
        // where it was stuck.
        RedeBracos.MandarQueda(RedeBracos.Queda.OssoTirado, 0, velho.Pos);
        Arrancados++;
        Passos++;
        Ultimo = "subiu um osso: " + (ponto.Y - sala.yMax).ToString("0.0") + " de altura (" + Passos + " passos)";
        Sons.Tocar(Som.Esforco, new Vector2(ponto.X, ponto.Y), 0.8f, 1.05f);
        Sons.Tocar(Som.Escapa, new Vector2(velho.Pos.X, velho.Pos.Y), 0.6f, 1.2f);
        return true;
    }

    private static V2 PontoNoChao(V2 p)
    {
        var sala = Porao.Sala;
        // Clamps into the floor area: 0.4 inside each side, 0.35 above the bottom and 0.4 below
        // the wall base.
        return new V2(Mathf.Clamp(p.X, sala.xMin + 0.4f, sala.xMax - 0.4f),
                      Mathf.Clamp(p.Y, sala.yMin + 0.35f, sala.yMax - 0.4f));
    }

    private static void Pendurar(BracosDoJogador l, Osso o, BracoFisica br, float H, bool animar = false)
    {
        var antigo = _pend;
        var centro = l.Centro;
        var rel = centro - o.Pos;
        // Rope length is the distance from body center to bone, kept between 0.3H and the arm
        // reach.
        float comp = Mathf.Clamp(rel.Len, 0.3f * H, Alcance(H));
        // Angle from straight down: a center 1 to the right and 1 below gives 0.785 rad. An
        // animated hang starts at 30% of that, so the step begins nearly vertical.
        float theta = (float)Math.Atan2(rel.X, -rel.Y);
        if (animar) theta *= 0.3f;
        _pend = new Pendura { O = o, Br = br, Theta = Mathf.Clamp(theta, -1.3f, 1.3f),
                              Omega = 0, L = comp, PesDoCentro = l.Pes() - centro };
        // The body is blended from its current center over the step animation.
        if (animar) { _pend.De = centro; _pend.AnimT = 0; }
        // troca de mão: a antiga solta o osso de antes
        if (antigo != null && antigo.Br != null && antigo.Br != br)
        {
            antigo.Br.Ancora = null;
            antigo.Br.PegadaFechada = false;
            _antes[antigo.Br] = false;
        }
        // The new hang keeps half of the old swing speed.
        if (antigo != null) _pend.Omega = antigo.Omega * 0.5f;
        // Soltar without a fall undoes this with Porao.Movel(l, true).
        Porao.Movel(l, false);
        Penduras++;
        Ultimo = "pendurado num osso a " + (o.Pos.Y - Porao.Sala.yMax).ToString("0.0")
               + " de altura (puxa pra baixo pra subir, pros lados balança)";
        Sons.Tocar(Som.Esforco, new Vector2(o.Pos.X, o.Pos.Y), 0.7f, 1f);
    }

    private static float Alcance(float H)
    { return Math.Max(0.6f, Ajustes.Perfil.Comprimento * H * 0.95f); }

    private static void Balancar(BracosDoJogador l, float dt, float H)
    {
        var p = _pend;
        var br = p.Br;
        // An open grip ends the hang with a fall.
        if (!br.PegadaFechada) { Soltar(l, true); return; }

        // Below 0.1 strength the player cannot pull and the rope lengthens by 0.4H per second. At
        // 0.02 or less for over 0.8 s, the player falls.
        bool cansado = l.Forca.Valor < 0.1f;
        if (l.Forca.Valor <= 0.02f)
        {
            p.SemForca += dt;
            if (p.SemForca > 0.8f) { Soltar(l, true); return; }
        }
        else p.SemForca = 0;

        var ponto = p.O.Pos;
        float puxa = 0, lado = 0, sobe = 0;
        if (br.Controlado)
        {
            // puxa reaches 1 when the hand target is 2H below the bone. sobe is 1 when the target
            // is more than 0.25H above it. lado reaches plus or minus 1 at 1.1H to either side.
            puxa = M.Clamp01((ponto.Y - br.Desejado.Y) / (2f * H));
            sobe = br.Desejado.Y > ponto.Y + 0.25f * H ? 1f : 0f;
            lado = Mathf.Clamp((br.Desejado.X - ponto.X) / (1.1f * H), -1f, 1f);
        }
        var outra = br == l.E ? l.D : l.E;
        if (outra.Controlado && NaMaoDe(outra) == null)
            lado += 0.35f * Mathf.Clamp((outra.Desejado.X - l.Centro.X) / (1.5f * H), -1f, 1f);

        // pêndulo
        float comp = p.L + 0.35f;
        // Damped pendulum with gravity 9, effective length L+0.35, damping 0.7 and drive 7 times
        // lado. Example: Theta 0.5, Omega 0, L 0.65 gives -9*sin(0.5), about -4.31.
        float acel = -(9f / comp) * (float)Math.Sin(p.Theta) - 0.7f * p.Omega + lado * 7f;
        p.Omega += acel * dt;
        p.Theta = Mathf.Clamp(p.Theta + p.Omega * dt, -1.45f, 1.45f);
        // Hitting the 1.45 rad limit reverses the swing at 30% of its speed.
        if (Math.Abs(p.Theta) >= 1.45f) p.Omega *= -0.3f;

        if (cansado) puxa = 0;
        // Pulling shortens the rope by up to 1.6H per second and reaching up lengthens it by 0.5H
        // per second, within 0.28H and the reach.
        p.L = Mathf.Clamp(p.L + (-puxa * 1.6f * H + sobe * 0.5f * H + (cansado ? 0.4f * H : 0f)) * dt,
                          0.28f * H, Alcance(H));

        // The body center hangs from the bone along the rope, then stays inside the walls and
        // below the top.
        var centro = ponto + new V2((float)Math.Sin(p.Theta), -(float)Math.Cos(p.Theta)) * p.L;
        var sala = Porao.Sala;
        centro = new V2(Mathf.Clamp(centro.X, sala.xMin + 0.35f, sala.xMax - 0.35f),
                        Math.Min(centro.Y, sala.yMax + Porao.AlturaDaParedeV - 0.4f));
        if (p.AnimT < 1f)
        {
            // The step animation lasts 0.3 s, uses smoothstep easing and adds a hop that peaks at
            // 0.18 halfway through.
            p.AnimT = Math.Min(1f, p.AnimT + dt / 0.3f);
            float s = p.AnimT * p.AnimT * (3f - 2f * p.AnimT);
            centro = V2.Lerp(p.De, centro, s) + new V2(0, 0.18f * (float)Math.Sin(p.AnimT * Mathf.PI));
            l.Reacao.Amassa = -0.15f * (float)Math.Sin(p.AnimT * Mathf.PI);
        }
        var pes = centro + p.PesDoCentro;
        // The feet are kept at least 0.55 below the wall base.
        if (pes.Y < sala.yMax - 0.55f) pes = new V2(pes.X, sala.yMax - 0.55f);
        Porao.SnapPes(l, pes);
        // Leans by 55% of the swing angle, converted to degrees.
        l.Reacao.Inclina = p.Theta * 57.3f * 0.55f;
        // Strength drains slowly while hanging and faster with pulling and sideways drive.
        l.Forca.Gastar(dt * (0.012f + 0.03f * puxa + 0.01f * Math.Abs(lado)));
    }

    public static void Soltar(BracosDoJogador l, bool cai)
    {
        // _pend is cleared before anything else, so calls made from here see no hang.
        var p = _pend;
        _pend = null;
        if (p == null) return;
        if (p.Br != null) p.Br.Ancora = null;
        if (cai && p.Br != null)
        {
            p.Br.PegadaFechada = false;
            _antes[p.Br] = false;
        }
        // Grabs are blocked for 0.8 s after any release, so the same bone is not regrabbed at
        // once.
        _semPegarAte = Time.unscaledTime + 0.8f;
        if (l == null) return;
        l.Reacao.Inclina = 0;
        if (cai)
        {
            Quedas++;
            Ultimo = "soltou o osso e caiu";
            Porao.CairDaParede(l);
            return;
        }
        Porao.Movel(l, true);
    }

    // ------------------------------------------------------------- rede
    public static void Remoto(RedeBracos.Queda q, V2 pos, byte quem = 255)
    {
        // Matches the event to the nearest floor or wall bone within 0.35.
        if (_raiz == null) return;
        var l = Bracos.Local;
        Osso perto = null;
        float dist = 0.35f;
        foreach (var o in _ossos)
        {
            if (o.E == Estado.NaMao || o.E == Estado.Longe) continue;
            float d = V2.Dist(o.Pos, pos);
            if (d < dist) { dist = d; perto = o; }
        }

        if (q == RedeBracos.Queda.OssoTirado)
        {
            if (perto == null) return;
            // If another player takes the bone the local player hangs from, the local player
            // falls. The bone is then parked as Longe under that player.
            if (_pend != null && _pend.O == perto) Soltar(l, true);
            perto.E = Estado.Longe;
            perto.Dono = quem;
            var dono = quem != 255 ? Bracos.DoJogador(quem) : null;
            // Picks the owner's hand nearer the event position. Without a known owner it defaults
            // to the left hand.
            perto.DonoD = dono != null && V2.Dist(dono.D.Mao, pos) < V2.Dist(dono.E.Mao, pos);
            Colocar(perto, l);
            Ultimo = "outro jogador pegou um osso";
            return;
        }

        // já está cravado aqui
        if (q == RedeBracos.Queda.OssoFincado && perto != null && perto.E == Estado.Fincado && dist < 0.12f)
            return;

        // The bone to place is chosen in order: a parked bone from the same sender or with no
        // owner, then any parked bone, then, for a stick event only, the nearest floor bone. If
        // none is found, a new bone is created.
        Osso alvo = null;
        foreach (var o in _ossos)
            if (o.E == Estado.Longe && (o.Dono == quem || o.Dono == 255)) { alvo = o; break; }
        if (alvo == null)
            foreach (var o in _ossos)
                if (o.E == Estado.Longe) { alvo = o; break; }
        if (alvo == null && q == RedeBracos.Queda.OssoFincado)
        {
            float menor = float.MaxValue;
            foreach (var o in _ossos)
            {
                if (o.E != Estado.Chao) continue;
                float d = V2.Dist(o.Pos, pos);
                if (d < menor) { menor = d; alvo = o; }
            }
        }
        if (alvo == null)
        {
            Novo(pos, false, 0);
            alvo = _ossos[_ossos.Count - 1];
        }

        // Placing clears ownership, so the bone is again available to everyone.
        alvo.Mao = null;
        alvo.Dono = 255;
        alvo.Pos = pos;
        if (q == RedeBracos.Queda.OssoFincado)
        {
            alvo.E = Estado.Fincado;
            alvo.Giro = pos.X < Porao.Sala.center.x ? -18f : 18f;
            if (alvo.Furo != null)
            {
                alvo.Furo.gameObject.SetActive(true);
                alvo.Furo.transform.position = new Vector3(pos.X, pos.Y, Porao.ZParede - 0.0016f);
            }
            Ultimo = "outro jogador cravou um osso";
            Sons.Tocar(Som.Clank, new Vector2(pos.X, pos.Y), 0.6f, 0.7f);
        }
        else
        {
            alvo.E = Estado.Chao;
            Ultimo = "outro jogador largou um osso";
        }
        Colocar(alvo, l);
    }

    public static void AplicarAncoras()
    {
        // Pins the hanging arm just above the hang bone. Limpar, Quadro and Soltar clear this
        // anchor.
        if (_pend != null && _pend.Br != null)
            _pend.Br.Ancora = _pend.O.Pos + new V2(0, 0.02f);
    }

    // ------------------------------------------------------------- desenho
    private static void Colocar(Osso o, BracosDoJogador l)
    {
        // A parked bone is shown only while a known owner that is remote and visible holds it.
        // Otherwise it is hidden.
        if (o.Go == null) return;
        BracosDoJogador dono = null;
        if (o.E == Estado.Longe && o.Dono != 255)
        {
            dono = Bracos.DoJogador(o.Dono);
            if (dono != null && (dono.Local || !dono.Visivel)) dono = null;
        }
        bool visivel = o.E != Estado.Longe || dono != null;
        if (o.Go.activeSelf != visivel) o.Go.SetActive(visivel);
        if (!visivel) return;

        var t = o.Go.transform;
        if (dono != null) l = dono;
        // A held bone sits 0.55 palm radius past the hand along its direction, drawn just in front
        // of the body but never behind the wall plane.
        if ((o.E == Estado.NaMao && o.Mao != null || dono != null) && l != null)
        {
            // na palma: segue a mão
            var br = dono != null ? (o.DonoD ? dono.D : dono.E) : o.Mao;
            var dir = br.DirMao;
            var p = br.Mao + dir * (Ajustes.Perfil.RaioPalma * l.Escala * 0.55f);
            var corpo = l.Corpo();
            float z = corpo != null ? corpo.transform.position.z - Profundidade.Frente - 0.0005f : p.Y / 1000f;
            z = Math.Min(z, Porao.ZParede - 0.004f);
            t.position = new Vector3(p.X, p.Y, z);
            t.localEulerAngles = new Vector3(0, 0, dir.Angulo * 180f / Mathf.PI);
            // At an Escala of 0.9 the scale is exactly 0.62.
            t.localScale = new Vector3(0.62f * l.Escala / 0.9f, 0.62f * l.Escala / 0.9f, 1f);
            if (corpo != null)
            {
                o.Sr.sortingLayerID = corpo.sortingLayerID;
                // Drawn two orders above the body, with the outline one order below the bone.
                o.Sr.sortingOrder = corpo.sortingOrder + 2;
            }
            if (o.Contorno != null)
            {
                o.Contorno.sortingLayerID = o.Sr.sortingLayerID;
                o.Contorno.sortingOrder = o.Sr.sortingOrder - 1;
            }
            return;
        }

        // Off the hand, sorting goes back to defaults.
        o.Sr.sortingLayerID = 0;
        o.Sr.sortingOrder = 0;
        if (o.Contorno != null)
        {
            o.Contorno.sortingLayerID = 0;
            o.Contorno.sortingOrder = 0;
        }
        if (o.E == Estado.Fincado)
        {
            // A stuck bone is drawn just in front of the wall plane, narrower than a floor bone.
            t.position = new Vector3(o.Pos.X, o.Pos.Y, Porao.ZParede - 0.002f);
            t.localEulerAngles = new Vector3(0, 0, o.Giro);
            t.localScale = new Vector3(0.55f, 0.75f, 1f);
            return;
        }
        // On the floor, z grows with Y, giving depth order by height.
        t.position = new Vector3(o.Pos.X, o.Pos.Y, o.Pos.Y / 1000f + 0.0005f);
        t.localEulerAngles = new Vector3(0, 0, o.Giro);
        t.localScale = new Vector3(0.75f, 0.75f, 1f);
    }

    // ------------------------------------------------------------- consultas
    public static V2? MaisAlto()
    {
        Osso melhor = null;
        foreach (var o in _ossos)
            if (o.E == Estado.Fincado && (melhor == null || o.Pos.Y > melhor.Pos.Y)) melhor = o;
        if (melhor == null) return null;
        return melhor.Pos;
    }

    public static V2? MaisBaixo()
    {
        Osso melhor = null;
        foreach (var o in _ossos)
            if (o.E == Estado.Fincado && (melhor == null || o.Pos.Y < melhor.Pos.Y)) melhor = o;
        if (melhor == null) return null;
        return melhor.Pos;
    }

    public static V2? NoChaoPerto(V2 de)
    {
        Osso melhor = null;
        float dist = float.MaxValue;
        foreach (var o in _ossos)
        {
            if (o.E != Estado.Chao) continue;
            float d = V2.Dist(o.Pos, de);
            if (d < dist) { dist = d; melhor = o; }
        }
        if (melhor == null) return null;
        return melhor.Pos;
    }

    public static string Resumo()
    {
        int naMao = 0;
        foreach (var o in _ossos) if (o.E == Estado.NaMao) naMao++;
        return "ossos=" + _ossos.Count + " chao=" + NoChao + " mao=" + naMao + " parede=" + NaParede
             + " pegos=" + Pegos + " fincados=" + Fincados + " arrancados=" + Arrancados
             + " penduras=" + Penduras + " quedas=" + Quedas + " passos=" + Passos
             + (_pend != null ? " PENDURADO L=" + _pend.L.ToString("0.00") + " th=" + _pend.Theta.ToString("0.00") : "")
             + " ultimo=[" + Ultimo + "]";
    }
}
