/*
 * Runs the giant-parasite fight mode for the local player, switched on and off by the flag passed
 * to Quadro each frame. Outside the fight, each frame loads at most one pending asset: sounds,
 * effects, the alarm clip, then rings. On start it builds a flashing alarm in each room, starts a
 * looping siren, mounts the rings and shows hints. While active it speeds up eligible players,
 * spins the alarms, turns hand contact into grapple pulls (and, when enabled, ground pushes), and
 * snaps back a player who stays outside every room. Acabar restores the saved speed and destroys
 * everything it created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RaldeVel.Nucleo;

namespace RaldeVel.Jogo
{
    /// <summary>
    /// A luta contra o Parasita Gigante: alarmes nos cômodos, sirene, corrida mais rápida,
    /// gancho dos braços e resgate de quem sai do mapa.
    /// Liga e desliga sozinho.
    /// </summary>
    internal static class Luta
    {
        /// <summary>
        /// Multiplies the saved original speed, not the current one: a speed of 2.5 becomes 3.375.
        /// </summary>
        private const float Rapido = 1.35f;

        /// <summary>
        /// Original speed of _quem; -1 means nothing is saved, and Correndo treats any positive
        /// value as boosted.
        /// </summary>
        static float _speedAntes = -1f;
        /// <summary>
        /// Flipped only by Comecar and Acabar, so Quadro can detect the on/off transitions.
        /// </summary>
        static bool _ativa;
        static PlayerControl? _quem;
        /// <summary>
        /// Next unscaled time running dust may spawn.
        /// </summary>
        static float _proxPoeira;

        /// <summary>
        /// One entry per alarm. The phase is the alarm's index times 0.7, which offsets its spin.
        /// </summary>
        static readonly List<(GameObject raiz, SpriteRenderer feixeA, SpriteRenderer feixeB, SpriteRenderer luz, float fase)> _alarmes = new();
        static GameObject? _raiz, _somGo;
        static AudioSource? _som;
        static AudioClip? _clipe;
        /// <summary>
        /// Set once loading and synthesis both gave no clip, so Preparar stops retrying.
        /// </summary>
        static bool _semClipe;

        /// <summary>
        /// A hand can grapple only while armed. A pull disarms it; it is re-armed when the hand is
        /// released or drops the grapple condition for over 0.15 s.
        /// </summary>
        static bool _ganchoArmE = true, _ganchoArmD = true;

        public static int Alarmes => _alarmes.Count;
        public static bool Correndo => _speedAntes > 0f;
        public static string UltimoImpulso = "";
        public static string GanchoDiag = "";
        /// <summary>
        /// Ground pushes run only while this is true.
        /// </summary>
        static bool ImpulsoNoChao = false;

        public static int Impulsos;
        public static int Ganchos;
        public static int Resgates;

        /// <summary>
        /// Per-hand hold time for the ground push.
        /// </summary>
        static float _forcaE, _forcaD;
        /// <summary>
        /// Cooldown shared by both hands and by both push and grapple, so one impulse blocks the
        /// other.
        /// </summary>
        static float _proxImpulso;
        // quanto tempo cada mão segurou na frente da câmera (pra gancho: tem que durar ~0,15 s)
        static readonly float[] _gDesde = { -1f, -1f };
        /// <summary>
        /// Last time each hand met the grapple condition. -9 makes the 0.15 s grace already expired
        /// at startup.
        /// </summary>
        static readonly float[] _gOk = { -9f, -9f };
        /// <summary>
        /// Per-hand grapple hold time in seconds, decayed while the hand is busy.
        /// </summary>
        static float _ganchoE, _ganchoD;

        /// <summary>Chamado a cada quadro: liga/desliga a luta e roda os efeitos enquanto ela dura.</summary>
        public static void Quadro(float dt, bool lutando)
        {
            // Only a change of the flag calls Comecar or Acabar, so repeating the same value each
            // frame is harmless.
            if (lutando && !_ativa) Comecar();
            else if (!lutando && _ativa) Acabar();

            // Runs in both states so the outlines can react to the fight ending.
            try { ContornosLuta.Quadro(_ativa); } catch { }

            // Every per-frame effect below needs the fight to be active.
            if (!_ativa)
            {
                // Fora da luta, vai preparando aos poucos sons, efeitos e argolas.
                try { if (Bracos.Ativos) Preparar(); } catch { }
                return;
            }
            // Correr and Girar run before the hand and rescue steps. Each of those later steps has
            // its own catch, so one failing doesn't stop the others.
            Correr(dt);
            Girar();
            try { Impulsionar(dt); } catch { }
            try { RaldeVel.Jogo.Ganchos.Quadro(dt); } catch { }
            try { ForaDoMapa(); } catch { }
        }

        /// <summary>
        /// Each call does at most one loading step, then returns, spreading the cost over frames.
        /// Order: sounds until PrecarregarUm returns false, then effects, then (only with the giant
        /// setting on) the alarm clip, then the rings, with navigation warm-up once ring
        /// preparation returns true.
        /// </summary>
        static void Preparar()
        {
            if (Sons.PrecarregarUm()) return;
            if (!Efeitos.Preparado) { Efeitos.Preparar(); return; }
            if (!Ajustes.GiganteLigado.Value) return;
            if (_clipe == null && !_semClipe)
            {
                // An external clip named "AlarmeLoop" wins; otherwise the siren is synthesized
                // here.
                try { _clipe = Sons.DeForaPorNome("AlarmeLoop") ?? Sintetizar(); } catch { }
                if (_clipe == null) _semClipe = true;
            }
            else if (RaldeVel.Jogo.Ganchos.Preparar(1.5f))
                Navegacao.Aquecer(1f);
        }

        static void Comecar()
        {
            // Set before building anything, so a failure below still leaves the fight marked as
            // running.
            _ativa = true;
            // Each start step is timed with Perf under its own key.
            var fase = Perf.Ini();
            MontarAlarmes();
            Perf.Fim("g.luta.alarmes", fase);
            fase = Perf.Ini(); TocarSirene(); Perf.Fim("g.luta.sirene", fase);
            // A ring failure is swallowed so the hints still appear.
            fase = Perf.Ini(); try { RaldeVel.Jogo.Ganchos.Montar(); } catch { } Perf.Fim("g.luta.argolas", fase);
            Dica();
        }

        /// <summary>
        /// Public so the fight can be torn down from elsewhere. The saved speed is restored first,
        /// then every spawned object is destroyed.
        /// </summary>
        public static void Acabar()
        {
            _ativa = false;
            Normal();
            try { Balanco.Limpar(); } catch { }
            try { RaldeVel.Jogo.Ganchos.Limpar(); } catch { }
            try { ContornosLuta.Limpar(); } catch { }
            // Destroys each alarm root before clearing the list. The shared root _raiz is
            // destroyed separately below.
            foreach (var a in _alarmes) { try { if (a.raiz != null) UnityEngine.Object.Destroy(a.raiz); } catch { } }
            _alarmes.Clear();
            try { if (_raiz != null) UnityEngine.Object.Destroy(_raiz); } catch { }
            _raiz = null;
            // Stops the source before destroying its object, then drops both references so
            // TocarSirene can create new ones.
            try { if (_som != null) _som.Stop(); } catch { }
            try { if (_somGo != null) UnityEngine.Object.Destroy(_somGo); } catch { }
            _somGo = null; _som = null;
        }

        /// <summary>
        /// Shown only to a living local player when the HUD notifier exists. Impostors get one
        /// line; crewmates get the full set of tips.
        /// </summary>
        static void Dica()
        {
            try
            {
                var lp = PlayerControl.LocalPlayer;
                if (lp == null || lp.Data == null || lp.Data.IsDead) return;
                var hud = HudManager.Instance;
                if (hud == null || hud.Notifier == null) return;
                if (lp.Data.Role != null && lp.Data.Role.IsImpostor)
                {
                    // Do lado dele, o perigo é outro: ele não toca em impostor, e o resto é pra crewmate.
                    Dicas.Mostrar("<color=#FF6060>O PARASITA GIGANTE está do seu lado: ele não pega impostor.</color>", -1f, false);
                    return;
                }
                Dicas.Mostrar("<color=#FF6060>PARASITA GIGANTE!</color> Corra: na luta você é mais rápido.", -1f, false);
                Dicas.Mostrar("<color=#55FF66>Alavanca</color> do lado de cada porta: mão descendo nela FECHA, subindo ABRE (ou o botão PORTA). Ela não abre sozinha.", -1f, false);
                Dicas.Mostrar("Ele puxa a alavanca pra abrir: <color=#FFD940>feche a mão nela</color> e segure. Porta fechando no braço dele CORTA.", -1f, false);
                Dicas.Mostrar("<color=#C080FF>Pedaço do braço dele</color> no chão: pegue e seus braços crescem (gancho e tapa de longe).", -1f, false);
                Dicas.Mostrar("Pedras e objetos: pegue e jogue pro lado dele, vão certinho.", -1f, false);
                Dicas.Mostrar("<color=#55E0FF>Argolas</color> penduradas no teto: encoste a mão e o braço te PUXA (gancho). Vá de uma pra outra.", -1f, false);
                Dicas.Mostrar("Pego? Aperte AGARRAR rápido pra se soltar. Tapa forte na mão dele: ela fica tonta.", -1f, false);
            }
            catch { }
        }

        /// <summary>Impulso na hora que a mão bate+segura: velocidade da mão + esforço do braço. Abaixar a mão rápido dá mais.</summary>
        static void Impulsionar(float dt)
        {
            // Impulses are computed only for the local player's visible arms.
            var l = Bracos.Local;
            var lp = PlayerControl.LocalPlayer;
            if (l == null || !l.Visivel || lp == null) return;
            // One eligibility flag for both hands. Any exception while checking it disables
            // impulses for this frame.
            bool pode = true;
            try
            {
                pode = !lp.Data.IsDead && !(lp.Data.Role != null && lp.Data.Role.IsImpostor)
                    && !Gigante.Absorvido(lp.PlayerId) && !Gigante.SendoLevado(lp.PlayerId)
                    && !Porao.Contem(l) && !Presos.EstaPreso(l) && !lp.inVent;
            }
            catch { pode = false; }

            // Unscaled time, so hold timers and cooldowns ignore the time scale.
            float agora = Time.unscaledTime;
            // Each hand keeps its own push timer, grapple timer and armed flag, passed by ref.
            Mao(l, l.E, ref _forcaE, ref _ganchoE, ref _ganchoArmE, dt, agora, pode);
            Mao(l, l.D, ref _forcaD, ref _ganchoD, ref _ganchoArmD, dt, agora, pode);
        }

        /// <summary>
        /// A hand is busy if it is uncontrolled, anchored, holding the knife, an object or the
        /// lever, or closed without the snake. A closed grip still counts as free while the snake
        /// is out.
        /// </summary>
        static void Mao(BracosDoJogador l, BracoFisica br, ref float t, ref float tg, ref bool armado, float dt, float agora, bool pode)
        {
            if (!pode || !br.Controlado || br.PegadaFechada && !br.Cobra || br.Ancora != null || Faca.EhMaoDaFaca(l, br) || Gigante.SegurandoAlgo(br) || Gigante.MaoNaAlavanca(br.Mao, l.Escala))
            {
                // The grapple timer decays at three times real time: 0.3 s of hold drains in 0.1
                // s.
                t = 0f; tg = MathF.Max(0f, tg - dt * 3f);
                // Letting go of the hand re-arms its grapple.
                if (!br.Controlado) armado = true;
                // Diagnostics are written only for the right hand.
                if (br == l.D) GanchoDiag = "ocupada pode=" + pode + " ctrl=" + br.Controlado + " pegada=" + br.PegadaFechada + " ancora=" + (br.Ancora != null) + " objeto=" + Gigante.SegurandoAlgo(br) + " alavanca=" + Gigante.MaoNaAlavanca(br.Mao, l.Escala);
                return;
            }
            // Com cobra, o contato no fim é gancho; o empurrão geral entra quando a cobra encolhe ou solta.
            if (br.Cobra)
            {
                t = 0f;
                Gancho(l, br, ref tg, ref armado, dt, agora);
                return;
            }
            // Without the snake, any half-finished grapple is discarded and the hand is re-armed.
            t = 0f; tg = 0f; armado = true;
            if (ImpulsoNoChao) ImpulsoDoChao(l, br, ref t, dt, agora);
        }

        static void ImpulsoDoChao(BracosDoJogador l, BracoFisica br, ref float t, float dt, float agora)
        {
            // The arm must point down or sideways: normalized Y must be at most 0.2, so (1, 0)
            // passes and (0.3, 1) fails.
            V2 braco = br.Mao - br.Ombro; float bl = braco.Len;
            bool descendo = bl > 1e-3f && (braco.Y / bl) <= 0.2f; // nada de empurrar pra cima
            // The hand must be nearly still relative to the body: below 1.4 at scale 1, with scale
            // floored at 0.6.
            bool parada = br.VelRelativa.Len < 1.4f * MathF.Max(0.6f, l.Escala); // o corpo não vai junto
            // Needs an effort of at least 0.4 and a free spot. Touching a player, body or object
            // resets the hold.
            if (!descendo || !parada || br.Esforco < 0.4f || TemAlgoNaMao(l, br)) { t = 0f; return; }

            t += dt;
            // The hold must last 0.1 s and the shared cooldown must be over.
            if (t < 0.1f || agora < _proxImpulso) return;

            // Pushes from the hand toward the body centre, so the body moves away from the
            // contact.
            V2 q = l.Centro - br.Mao; float d = q.Len;
            if (d < 1e-3f) return;
            V2 dir = q / d;

            // Effort 0.4 to 1 maps to f 0 to 1. At effort 0.7, f is 0.5, the base is 9.25, and at
            // scale 1 the force is 9.25 × 1.3 ≈ 12.0. A strong arm adds 25%.
            float f = M.Clamp01((br.Esforco - 0.4f) / 0.6f);
            float forca = (6.5f + 5.5f * f) * MathF.Max(0.7f, l.Escala * 1.3f);
            if (Gigante.ForcaDoBraco(l.Pc.PlayerId) > 1f) forca *= 1.25f;
            // The spin sign is opposite to the horizontal direction of the push.
            l.Reacao.Impulso(dir * forca, 35f * (dir.X >= 0 ? -1f : 1f), 0.55f, 3.4f, 12f);
            // Each push starts a 0.75 s cooldown.
            t = 0f; _proxImpulso = agora + 0.75f; Impulsos++;
            UltimoImpulso = "impulso força=" + forca.ToString("0.0") + " dir=" + dir;
            Sons.Tocar(Som.Whoosh, new Vector2(l.Centro.X, l.Centro.Y), 1f, 0.85f);
            Sons.Tocar(Som.Boing, new Vector2(br.Mao.X, br.Mao.Y), 0.5f, 1.3f);
            try
            {
                var c = l.Corpo();
                // Dust is placed just in front of the body on the same sorting layer.
                if (c != null) Efeitos.Poeira(new Vector2(br.Mao.X, br.Mao.Y), c.transform.position.z - 0.003f, c.sortingLayerID, c.sortingOrder);
            }
            catch { }
        }

        /// <summary>
        /// Puxada da cobra: com a mão no fim da corda (ou batendo na parede) e longe do corpo,
        /// segurando por ~0,15 s, o braço te puxa na direção da mão, mais forte quanto mais longe.
        /// </summary>
        static void Gancho(BracosDoJogador l, BracoFisica br, ref float tg, ref bool armado, float dt, float agora)
        {
            // Index into the per-hand grapple arrays: 0 for the left hand, 1 for the right.
            int ch = br == l.E ? 0 : 1;
            float esc = MathF.Max(0.6f, l.Escala);
            // Um gancho é PUXADA, não empurrão: a mão tem que estar ativamente na frente do rosto.
            bool puxando = V2.Dist(br.Desejado, br.Mao) > 0.45f * esc;
            // Distance from hand to body centre. It must reach 1.6 times the profile length times
            // scale, for example 1.6 at length 1 and scale 1.
            float dist = V2.Dist(br.Mao, l.Centro);
            float laco = Ajustes.Perfil.Comprimento * l.Escala;
            // "At the end" means the rope path is at least 85% of its maximum, the hand hit a
            // wall, or the hand is nearly still.
            bool noFim = br.Corda.Caminho() >= br.CordaMax * 0.85f || br.BateuParede
                      || br.VelRelativa.Len < 0.5f * esc;
            // While the condition holds, the last-ok time is refreshed and the first-ok time is
            // kept. A break shorter than 0.15 s does not reset the hold.
            if (puxando && noFim && dist >= 1.6f * laco)
            {
                _gOk[ch] = agora;
                if (_gDesde[ch] < 0f) _gDesde[ch] = agora;
            }
            else if (agora - _gOk[ch] > 0.15f) { _gDesde[ch] = -1f; armado = true; }
            // Hold time since the condition first held, or 0 if it isn't being held.
            tg = _gDesde[ch] < 0f ? 0f : agora - _gDesde[ch];
            GanchoDiag = "puxando=" + puxando + " noFim=" + noFim + " caminho=" + br.Corda.Caminho().ToString("0.00") + "/" + br.CordaMax.ToString("0.00") + " dist=" + dist.ToString("0.00") + " L=" + laco.ToString("0.00") + " armado=" + armado + " t=" + tg.ToString("0.00");
            // 0,15 s: em chão/parede de menos que isso é empurrão de câmera, não gancho.
            if (_gDesde[ch] < 0f || !armado || tg < 0.15f || agora < _proxImpulso) return;

            // Fires only after 0.15 s of hold, when armed and off cooldown. Speed grows with
            // distance, capped at 15: a distance of 3 gives 3 + 6.6 = 9.6. A strong arm multiplies
            // it by 1.15, capped at 17.
            V2 dir = (br.Mao - l.Centro) / dist;
            float vel = MathF.Min(15f, 3f + 2.2f * dist);
            if (Gigante.ForcaDoBraco(l.Pc.PlayerId) > 1f) vel = MathF.Min(17f, vel * 1.15f);
            l.Reacao.Impulso(dir * vel, 20f * (dir.X >= 0 ? -1f : 1f), 0.3f, 1.6f, 17f);
            // After a pull the hand is disarmed and the shared cooldown is 0.6 s.
            _gDesde[ch] = -1f; armado = false; _proxImpulso = agora + 0.6f;
            Ganchos++;
            UltimoImpulso = "GANCHO dist=" + dist.ToString("0.0") + " vel=" + vel.ToString("0.0");
            Sons.Tocar(Som.Estica, new Vector2(br.Mao.X, br.Mao.Y), 1f, 1.2f);
            Sons.Tocar(Som.Whoosh, new Vector2(l.Centro.X, l.Centro.Y), 1f, 0.75f);
        }

        /// <summary>
        /// True when the hand is near another visible player's arms, a fallen body, a decoration, a
        /// loose object or an arm piece, so pushes don't fire off them.
        /// </summary>
        static bool TemAlgoNaMao(BracosDoJogador l, BracoFisica br)
        {
            foreach (var outro in Bracos.Todos)
                if (outro != l && outro.Visivel && V2.Dist(br.Mao, outro.Centro) < outro.RaioX + 0.3f) return true;
            // O corpo de outro jogador pode ficar caído no chão: o cache real é Corpos.Lista.
            if (Corpos.Lista != null)
                foreach (var corpo in Corpos.Lista)
                {
                    try
                    {
                        // Each body is checked separately, so one failing entry doesn't stop the
                        // others.
                        if (corpo != null && corpo.gameObject.activeInHierarchy &&
                            V2.Dist(br.Mao, Corpos.CentroDe(corpo)) < 0.6f) return true;
                    }
                    catch { }
                }
            if (Gigante.EnfeitePerto(br.Mao, 0.25f) != null) return true;
            if (Gigante.ObjetoPerto(br.Mao, 0.35f) != null || Gigante.TemPedacoPerto(br.Mao, 0.35f)) return true;
            return false;
        }

        // Estado do fora-do-mapa: só fica "estranho" depois de um tempo fora, pra não disparar na borda.
        static float _foraDesde = -1f;
        /// <summary>
        /// Last position inside a room, taken on the ground.
        /// </summary>
        static V2? _ultimoBom = null;
        /// <summary>
        /// Next time a good position may be saved.
        /// </summary>
        static float _proxBom;
        /// <summary>
        /// Cached room test result, refreshed at most ten times a second.
        /// </summary>
        static bool _dentroAntes = true;
        static float _proxSala;

        /// <summary>
        /// Se o jogador continua fora de qualquer sala por um tempo, ele é teletransportado pro último
        /// ponto válido. Só na luta: assim nada mexe em investigação, reunião ou modo normal.
        /// </summary>
        static void ForaDoMapa()
        {
            var l = Bracos.Local;
            var lp = PlayerControl.LocalPlayer;
            // Only for a living local player.
            if (l == null || lp == null || lp.Data == null || lp.Data.IsDead) return;
            try
            {
                // While venting, absorbed, carried, in the basement or trapped, the outside timer
                // is cleared.
                if (lp.inVent || lp.walkingToVent || Gigante.Absorvido(lp.PlayerId) || Gigante.SendoLevado(lp.PlayerId)
                    || Porao.Contem(l) || Presos.EstaPreso(l)) { _foraDesde = -1f; return; }
            }
            catch { return; }

            float t = Time.unscaledTime;
            // O teste de sala em polígono roda no máximo a 10 Hz.
            if (t >= _proxSala)
            {
                _proxSala = t + 0.1f;
                // The room test uses the feet position.
                _dentroAntes = NumaSala(l.Pes());
            }
            if (_dentroAntes)
            {
                _foraDesde = -1f;
                // A good position is saved at most every 0.25 s, and only near ground height, so
                // mid-air spots are never used.
                if (t >= _proxBom && l.Reacao.Altura <= 0.01f)
                {
                    _ultimoBom = new V2(lp.transform.position.x, lp.transform.position.y);
                    _proxBom = t + 0.25f;
                }
                return;
            }
            // The first frame outside starts the timer. The rescue comes after 0.8 s of continuous
            // absence.
            if (_foraDesde < 0f) { _foraDesde = t; return; }
            if (t - _foraDesde < 0.8f) return; // pisou na linha por um instante: é borda, não fuga
            if (_ultimoBom == null) return; // nunca esteve dentro (spawn estranho): não sabria pra onde levar

            // Moves the player through the network transform, then clears any pending impulse from
            // the reaction.
            try { lp.NetTransform.SnapTo(new Vector2(_ultimoBom.Value.X, _ultimoBom.Value.Y)); } catch { }
            l.Reacao.Zerar();
            // Marked as inside so the next frames don't count as outside before the next room
            // test.
            _foraDesde = -1f; _dentroAntes = true;
            Resgates++;
            UltimoImpulso = "RESGATE: estava fora do mapa, voltou pra " + _ultimoBom.Value;
        }

        /// <summary>Qualquer uma das salas do ShipStatus. Sem instância do navio, diz sim (não invento bug).</summary>
        internal static bool NumaSala(V2 p)
        {
            // Answers true with no ship, on any exception, or when no room has an area, so a
            // rescue needs real rooms that all miss the point.
            var ss = ShipStatus.Instance;
            if (ss == null) return true;
            bool tinha = false;
            try
            {
                foreach (var room in ss.AllRooms)
                {
                    if (room == null || room.roomArea == null) continue;
                    tinha = true;
                    if (room.roomArea.OverlapPoint(new Vector2(p.X, p.Y))) return true;
                }
            }
            catch { return true; }
            return !tinha; // tinha sala(s) e ele não está em nenhuma; se vier vazio, não acusa
        }

        static void Correr(float dt)
        {
            var lp = PlayerControl.LocalPlayer;
            bool pode = false;
            // Impostors, absorbed or dead players and players who can't move get their normal
            // speed back.
            try { pode = lp != null && !lp.Data.IsDead && !(lp.Data.Role != null && lp.Data.Role.IsImpostor) && !Gigante.Absorvido(lp.PlayerId) && lp.moveable; }
            catch { }

            if (!pode) { Normal(); return; }
            try
            {
                var phys = lp.MyPhysics;
                // Se a velocidade original ainda não foi guardada ou pertencia a outro jogador:
                // restaura e guarda a atual, antes de multiplicar.
                if (_speedAntes < 0f || _quem != lp)
                {
                    Normal();
                    // Any previous player's speed is restored before the current one is saved, so
                    // the boost never compounds across players.
                    _speedAntes = phys.Speed;
                    _quem = lp;
                }

                // Recomputed each frame from the saved value, so it never stacks.
                phys.Speed = _speedAntes * Rapido;
                float vel = 0f;
                try { vel = phys.body.velocity.magnitude; } catch { }

                var anim = phys.Animations != null ? phys.Animations.Animator : null;
                // The walk animation speeds up to 1.45 only while moving faster than 0.1.
                if (anim != null) anim.Speed = vel > 0.1f ? 1.45f : 1f;

                float agora = Time.unscaledTime;
                // Dust at most every 0.16 s, and only above a speed of 1.2.
                if (vel > 1.2f && agora >= _proxPoeira)
                {
                    _proxPoeira = agora + 0.16f;
                    var corpo = lp.cosmetics != null && lp.cosmetics.currentBodySprite != null ? lp.cosmetics.currentBodySprite.BodySprite : null;
                    var at = lp.GetTruePosition();
                    if (corpo != null) Efeitos.Poeira(at, corpo.transform.position.z + 0.0005f, corpo.sortingLayerID, corpo.sortingOrder);
                }
            }
            catch { }
        }

        static void Normal()
        {
            // Does nothing when no speed is saved, so it can be called every frame.
            if (_speedAntes < 0f) return;
            try
            {
                if (_quem != null)
                {
                    _quem.MyPhysics.Speed = _speedAntes;
                    var anim = _quem.MyPhysics.Animations != null ? _quem.MyPhysics.Animations.Animator : null;
                    if (anim != null) anim.Speed = 1f;
                }
            }
            catch { }
            // Cleared even if restoring threw, so a stale player is never restored later.
            _speedAntes = -1f;
            _quem = null;
        }

        /// <summary>Uma luz pulsando e dois feixes girando em cada cômodo de tamanho razoável.</summary>
        static void MontarAlarmes()
        {
            // Only rooms between 2.5 and 40 wide and at least 2 tall get an alarm.
            var ss = ShipStatus.Instance;
            if (ss == null) return;
            _raiz = new GameObject("RaldeVel_alarmes");
            int n = 0;
            try
            {
                foreach (var room in ss.AllRooms)
                {
                    if (room == null || room.roomArea == null) continue;
                    var b = room.roomArea.bounds;
                    if (b.size.x < 2.5f || b.size.y < 2f || b.size.x > 40f) continue;

                    // Topo do cômodo, um pouco pra dentro da parede: onde mora o giroflex.
                    Vector2 at = new Vector2(b.center.x, b.max.y - Math.Min(1.4f, b.size.y * 0.25f));
                    // The point sits below the top edge by min(1.4, a quarter of the height): 1.0
                    // for a room 4 tall. It falls back to the centre if that point is outside the
                    // room shape.
                    if (!room.roomArea.OverlapPoint(at)) at = b.center;

                    var raiz = new GameObject("alarme");
                    raiz.transform.SetParent(_raiz.transform, false);
                    raiz.transform.position = new Vector3(at.x, at.y, -0.04f);

                    var luz = PoraoArte.Peca(raiz.transform, "luz", PoraoArte.Brilho(), new Vector3(at.x, at.y - 0.4f, 1f), 1f, 0f);
                    // The light covers 80% of the room, capped at 9 by 7. Its alpha starts at 0
                    // and is driven by Girar.
                    luz.transform.localScale = new Vector3(Math.Min(9f, b.size.x * 0.8f), Math.Min(7f, b.size.y * 0.8f), 1f);
                    luz.color = new Color(1f, 0.08f, 0.05f, 0f);

                    var fa = PoraoArte.Peca(raiz.transform, "feixe", PoraoArte.FeixeGiroflex(), new Vector3(at.x, at.y, -0.041f), 1f, 0f);
                    var fb = PoraoArte.Peca(raiz.transform, "feixe", PoraoArte.FeixeGiroflex(), new Vector3(at.x, at.y, -0.041f), 1f, 0f);
                    fa.color = fb.color = new Color(1f, 0.15f, 0.1f, 0.32f);
                    PoraoArte.Peca(raiz.transform, "lampada", PoraoArte.Sirene(), new Vector3(at.x, at.y, -0.042f), 1f, 0f);

                    // Successive alarms start out of step.
                    _alarmes.Add((raiz, fa, fb, luz, n * 0.7f));
                    n++;
                }
            }
            catch { }
        }

        static void Girar()
        {
            float t = Time.unscaledTime;
            foreach (var a in _alarmes)
            {
                if (a.raiz == null) continue;
                // Spins at 240° per second, with each later alarm about 40° (0.7 × 57) ahead. Beam
                // B stays opposite beam A.
                float ang = (t * 240f + a.fase * 57f) % 360f;
                if (a.feixeA != null) a.feixeA.transform.localEulerAngles = new Vector3(0f, 0f, ang);
                if (a.feixeB != null) a.feixeB.transform.localEulerAngles = new Vector3(0f, 0f, ang + 180f);
                // a luz pulsa junto com o giro
                float p = 0.5f + 0.5f * (float)Math.Sin((t * 240f + a.fase * 57f) * Math.PI / 90f);
                // The light pulses twice per turn, every 0.75 s, with alpha between 0.05 and 0.17.
                if (a.luz != null) a.luz.color = new Color(1f, 0.08f, 0.05f, 0.05f + 0.12f * p);
            }
        }

        /// <summary>Tom de sirene, 1,4 s em loop. Se houver clipe externo, toca ele; senão, 3 tons misturados.</summary>
        static void TocarSirene()
        {
            try
            {
                // Loads the clip here too in case Preparar never ran.
                if (_clipe == null) _clipe = Sons.DeForaPorNome("AlarmeLoop") ?? Sintetizar();
                if (_clipe == null) return;
                // Hidden and kept across scene loads, so only Acabar removes it.
                _somGo = new GameObject("RaldeVel_sirene") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(_somGo);
                _som = _somGo.AddComponent<AudioSource>();
                _som.clip = _clipe;
                _som.loop = true;
                // Plays as 2D sound, the same volume everywhere.
                _som.spatialBlend = 0f;
                _som.playOnAwake = false;
                _som.volume = Volume();
                _som.Play();
            }
            catch { }
        }

        static float Volume()
        {
            float sc = 1f;
            // If the settings can't be read, the full SFX scale of 1 is used.
            try { sc = UnityEngine.Mathf.Clamp01(AmongUs.Data.DataManager.Settings.Audio.SfxVolume); } catch { }
            // With SFX volume at 0.5, the siren plays at 0.11.
            return 0.22f * sc; // abafado: é fundo de tensão, não berro
        }

        /// <summary>
        /// Reapplies the current setting to a siren that is already playing.
        /// </summary>
        public static void Volume_() { if (_som != null) _som.volume = Volume(); }

        static AudioClip Sintetizar()
        {
            // 1.4 s of mono at 22050 Hz gives 30870 samples.
            int n = (int)(22050 * 1.4f);
            var d = new float[n];
            float fase = 0f;
            for (int i = 0; i < n; i++)
            {
                // Fraction of the clip from 0 to 1. The pitch rises linearly to the midpoint and
                // falls back, so the loop starts and ends on the same tone.
                float p = (float)i / 22050f / 1.4f;
                // sobe e desce uma vez: 620 → 1000 → 620 Hz
                float f = 620f + 380f * (p < 0.5f ? p * 2f : (1f - p) * 2f);
                // Phase is accumulated rather than computed from time, so the frequency sweep has
                // no jumps.
                fase += 2f * UnityEngine.Mathf.PI * f / 22050f;
                float som = UnityEngine.Mathf.Sin(fase) + 0.35f * UnityEngine.Mathf.Sin(fase * 2f) + 0.15f * UnityEngine.Mathf.Sin(fase * 3f);
                // Harmonic weights of 1, 0.35 and 0.15 sum to 1.5, so a 0.35 scale keeps the peak
                // at or below 0.525.
                d[i] = 0.35f * som;
            }
            var c = AudioClip.Create("RaldeVel_sirene", n, 1, 22050, false);
            c.SetData(d, 0);
            c.hideFlags = HideFlags.HideAndDontSave;
            return c;
        }
    }
}
