/*
 * Runs the giant encounter's door levers and the bonuses players win from the giant's severed arm
 * chunks, and builds the status line that reports all of this. Each active frame, Alavancas marks
 * which levers are held, lets a fast local hand swipe pull one, and animates it. An arm in state 4
 * pulls a closed door's lever with PuxandoAlavanca after IrPraAlavanca routes it there. Every
 * lever pull, whether by button, hand or giant, goes through Puxar, which updates the door, the
 * sets of fought-over and locked doors, and the network. Every door change clears _bloqueioCache
 * so PortaQueBloqueia never reuses an answer from before the change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using RaldeVel.Nucleo;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace RaldeVel.Jogo
{
    internal static partial class Gigante
    {
        /// <summary>
        /// Builds one diagnostic line from the giant's shared state and the other Resumo helpers,
        /// so it only reads state and changes nothing.
        /// </summary>
        public static string Resumo()
        {
            // One bucket per arm state, 0 to 4; the clamp sends any out-of-range state into the
            // nearest end bucket instead of throwing.
            int[] casa = new int[5];
            int dutos = 0;
            // An arm counts as travelling by duct only when it is out of the body (state not 0)
            // and its PorDuto flag is set.
            foreach (var b in _bracos) { casa[Math.Max(0, Math.Min(4, b.Estado))]++; if (b.Estado != 0 && b.PorDuto) dutos++; }
            // An empty reason string means the giant is released, which the line below prints as
            // "sim".
            Liberado(out var por);
            return "gigante=" + _fase + " usado=" + _usado + " liberado=" + (por.Length == 0 ? "sim" : "nao (" + por + ")")
                + " vida=" + _vida.ToString("0") + "/" + _vidaMax.ToString("0")
                + " pos=" + _pos.X.ToString("0.0") + "," + _pos.Y.ToString("0.0") + " andando=" + (_caminhoAndar != null)
                + " tamanho=" + _tamanho.ToString("0.00") + " peles=" + PelesCount
                + " viagens=" + ViagensResumo()
                + " bracos=" + _bracos.Count + " [corpo " + casa[0] + ", indo " + casa[1] + " (por duto " + dutos + "), voltando " + casa[3] + ", porta " + casa[4]
                            + "] pegos=" + Pegos + " cortes=" + Cortes + " pedacos=" + _pedacos.Count
                + " rede=" + (Online ? (SouDono ? "host" : "segue") : "nao") + " recebidos=" + Recebidos + " mandados=" + Mandados + " mortosPeloGigante=" + MortosPeloGigante
                + " objetos=" + _objetos.Count + " decoracoes=" + _enfeitesDoMapa.Count + " tampas=" + _tampasArrancadas.Count + " encostados=" + Encostados
                + " acertos=" + Acertos + " forcadas=" + Forcadas + " dano=" + DanoTotal.ToString("0")
                + " cratera=" + _cratera.X.ToString("0.0") + "," + _cratera.Y.ToString("0.0")
                + " musica=" + Musica.Tocando
                + ResumoTatica()
                + ResumoFases()
                + ResumoAlavancas()
                + ResumoBuff()
                + " forma=" + _forma.ToString("0.00")
                + " engoliu[p=" + _engoliuParasitas + "/" + _totalParasitas + " o=" + _engoliuOvos + "/" + _totalOvos + " c=" + _engoliuCorpos + "/" + _totalCorpos + "]"
                + " " + Navegacao.Resumo()
                + " ultimo=[" + Ultimo + "]";
        }

        // ---- ALAVANCAS DAS PORTAS ----------------------------------------
        // Puxar pra BAIXO fecha a porta; pra CIMA abre.
        private static float RaioDaAlavanca(float escala) => 0.3f + 0.22f * Math.Max(0.6f, escala);

        /// <summary>
        /// Destroys every lever object and empties the list; a failed Destroy is swallowed so one
        /// bad object cannot stop the rest.
        /// </summary>
        private static void TirarAlavancas()
        {
            // Destroy errors are ignored so the list is still cleared below.
            foreach (var a in _alavancas) try { if (a.Go != null) GameObject.Destroy(a.Go); } catch { }
            _alavancas.Clear();
            // Resets the recorded ship pointer along with the levers.
            _alavancasDoNavio = IntPtr.Zero;
        }

        // Reabre as portas que foram fechadas durante a luta.
        private static void AbrirAsDaLuta()
        {
            // Only doors recorded in _fechadasNaLuta are reopened, so doors that were shut before
            // the fight stay as they are.
            try
            {
                ShipStatus s = ShipStatus.Instance;
                if (s != null)
                    for (int i = 0; i < s.AllDoors.Count; i++)
                    {
                        var o = s.AllDoors[i];
                        if (o == null) continue;
                        // Doors are matched by native pointer, because the wrapper objects can
                        // differ between lookups.
                        PlainDoor pd = o.TryCast<PlainDoor>();
                        if (pd != null && _fechadasNaLuta.Contains(pd.Pointer))
                            try { pd.SetDoorway(true); } catch { }
                    }
            }
            catch { }
            // The set is emptied even when there is no ShipStatus or a cast fails, so the next
            // fight starts clean.
            _fechadasNaLuta.Clear();
        }

        /// <summary>
        /// Finds the lever built for a door by comparing native pointers; returns null for a null
        /// door or a door that has no lever.
        /// </summary>
        private static Alavanca AlavancaDe(PlainDoor p)
        {
            if (p == null) return null;
            foreach (var a in _alavancas) if (a.Porta != null && a.Porta.Pointer == p.Pointer) return a;
            return null;
        }

        /// <summary>
        /// Returns the nearest lever strictly closer than raio, or null; starting bd at raio is
        /// what applies the limit.
        /// </summary>
        private static Alavanca AlavancaPerto(V2 p, float raio)
        {
            Alavanca best = null; float bd = raio;
            foreach (var a in _alavancas) { float d = V2.Dist(a.Pos, p); if (d < bd) { bd = d; best = a; } }
            return best;
        }

        /// <summary>
        /// True only while the fight is active and a lever lies within the scale-based reach of the
        /// hand.
        /// </summary>
        internal static bool MaoNaAlavanca(V2 mao, float escala)
            => _fase == Fase.Ativo && AlavancaPerto(mao, RaioDaAlavanca(escala)) != null;

        // O alvo da mão pro desenho, logo depois de usar o botão numa alavanca.
        internal static V2? AlvoDaMaoNoBotao()
            => (Time.unscaledTime < _maoNaAlavancaAte) ? _maoNaAlavanca : (V2?)null;

        /// <summary>
        /// The single place where a lever changes its door. fechar true closes the door, false
        /// opens it. Puxar also records or forgets the door in _fechadasNaLuta so AbrirAsDaLuta can
        /// undo it later.
        /// </summary>
        private static void Puxar(Alavanca a, bool fechar, string quem, bool avisar = true)
        {
            float agora = Time.unscaledTime;
            // A 0.45 s cooldown that the hand-swipe check in Alavancas respects, so one swipe
            // cannot flip the same lever back and forth.
            a.Cd = agora + 0.45f;
            try { a.Porta.SetDoorway(!fechar); } catch { }
            if (fechar) _fechadasNaLuta.Add(a.Porta.Pointer);
            else _fechadasNaLuta.Remove(a.Porta.Pointer);
            // Any door change can change which doors block a path, so every cached
            // PortaQueBloqueia answer is dropped.
            _bloqueioCache.Clear();
            // Puxou pra valer arranca o cadeado do gigante, se ele tiver posto.
            _trancadas.Remove(a.Porta.Pointer);
            // A door with no index (negative) is still toggled locally but is never announced to
            // the network.
            int idxA = IndiceDaPorta(a.Porta);
            if (avisar && Online && idxA >= 0)
                Avisar(Rede.Porta, (byte)idxA, V2.Zero, (short)(fechar ? 1 : 0), true);
            // Full highlight, and any giant pull in progress is cancelled so the lever's angle and
            // the fatigue check start fresh.
            a.Toque = 1.0f;
            a.PuxaGigante = 0f;
            Puxadas++;
            Ultimo = quem + (fechar ? " puxou a alavanca pra BAIXO: porta fechada"
                                    : " puxou a alavanca pra CIMA: porta aberta");
            // Closing plays lower-pitched sounds than opening (0.85 and 0.9 against 1.1 and 1.15).
            Sons.Tocar(Som.Clank, new Vector2(a.Pos.X, a.Pos.Y), 1.0f, fechar ? 0.85f : 1.1f);
            Sons.Tocar(Som.Rangido, new Vector2(a.Vao.X, a.Vao.Y), 0.55f, fechar ? 0.9f : 1.15f);
        }

        /// <summary>
        /// Button action: toggles the closest lever whose gap or lever is within 2.2 units of the
        /// local player. It returns false only when there is no local player or no lever. In every
        /// other case it returns true, even when nothing was close enough.
        /// </summary>
        private static bool BotaoNaAlavanca()
        {
            var pc = PlayerControl.LocalPlayer;
            if (pc == null || _alavancas.Count == 0) return false;
            var pp = pc.GetTruePosition();
            var me = new V2(pp.x, pp.y);
            Alavanca best = null; float bd = 2.2f;
            foreach (var a in _alavancas)
            {
                // Vale o vão ou a alavanca do mesmo jeito.
                float d = Math.Min(V2.Dist(a.Vao, me), V2.Dist(a.Pos, me));
                if (d < bd) { bd = d; best = a; }
            }
            // The press still counts as handled here, with a message instead of a pull.
            if (best == null) { Ultimo = "porta: nenhuma perto"; return true; }
            // Sempre INVERTE: fecha uma aberta, abre uma fechada.
            bool aberta = true; try { aberta = best.Porta.IsOpen; } catch { }
            Puxar(best, aberta, "você (botão)");
            // Points the drawn hand at the lever for 0.4 s. The swipe check in Alavancas also
            // waits until 0.6 s after that ends, so a swipe is ignored for 1.0 s after a button
            // press.
            _maoNaAlavanca = best.Pos; _maoNaAlavancaAte = Time.unscaledTime + 0.4f;
            return true;
        }

        // O dono da partida manda o estado das portas pros seguidores, 16 por pacote.
        private static void MandarPortasAgora(float agora)
        {
            // Runs only on the host, at most once every 1.5 s.
            if (!Online || !SouDono || agora < _proxPortasAgora) return;
            _proxPortasAgora = agora + 1.5f;
            var sh = ShipStatus.Instance; if (sh == null) return;
            var ads = sh.AllDoors; if (ads == null) return;
            // Packs doors 16 to a packet, with at most 4 packets, so only the first 64 doors are
            // synced. Example: 20 doors send block 0 with doors 0 to 15 and block 1 with doors 16
            // to 19.
            for (int b = 0; b * 16 < ads.Length && b < 4; b++)
            {
                int baseI = b * 16; ushort bits = 0;
                for (int i = 0; i < 16; i++)
                {
                    int k = baseI + i; if (k >= ads.Length) break;
                    // A set bit means the door is closed; a door that throws while being read is
                    // left as a clear bit.
                    try { var o = ads[k]; if (o != null && !o.IsOpen) bits |= (ushort)(1 << i); } catch { }
                }
                // Sent with the flag false, while lever pulls in Puxar pass true.
                Avisar(Rede.PortasAgora, (byte)b, V2.Zero, (short)bits, false);
            }
        }

        // Acerta as portas com o estado que o dono da partida mandou.
        private static void AcertarPortas(byte bloco, ushort mascara)
        {
            // Applies one 16-door block from the host. A set bit in the mask means closed,
            // matching MandarPortasAgora, even though the local variable is named aberta.
            for (int i = 0; i < 16; i++)
            {
                // Doors that cannot be found by index are skipped.
                PlainDoor p = PortaPorIndice((byte)(bloco * 16 + i)); if (p == null) continue;
                bool aberta = (mascara & (1 << i)) != 0;
                try
                {
                    // Skips doors already in the host's state, so only real changes count in
                    // PortasAcertadas and clear the cache.
                    if (p.IsOpen == !aberta) continue;             // já deste jeito
                    // Closing records the door as closed in the fight; opening also drops any lock
                    // the giant set, as Puxar does.
                    if (aberta) { p.SetDoorway(false); _fechadasNaLuta.Add(p.Pointer); }
                    else { p.SetDoorway(true); _trancadas.Remove(p.Pointer); _fechadasNaLuta.Remove(p.Pointer); }
                    PortasAcertadas++;
                    _bloqueioCache.Clear();
                }
                catch { }
            }
        }

        /// <summary>
        /// Per-frame lever step while the fight is active, in three passes: recompute who holds
        /// each lever, let the local player's swipes pull levers, then animate every lever and let
        /// the giant's pull fade.
        /// </summary>
        private static void Alavancas(float dt, float agora)
        {
            if (_fase != Fase.Ativo) return;
            MontarAlavancas();
            // Hold flags are rebuilt from nothing each frame, so a lever counts as held only while
            // a closed hand is on it this frame.
            foreach (var a in _alavancas) { a.Segurada = false; a.SeguradaPorMim = false; a.SeguradaForte = false; }
            // Quem segura cada alavanca: mão fechada perto dela.
            foreach (var bj in Bracos.Todos)
            {
                if (bj == null || !bj.Visivel) continue;
                // Players who are absorbed or travelling cannot hold levers; if the check itself
                // throws, the player is skipped.
                try { if (Absorvido(bj.Pc.PlayerId) || Viajando(bj.Pc.PlayerId)) continue; } catch { continue; }
                float raio = RaioDaAlavanca(bj.Escala);
                foreach (var m in new BracoFisica[] { bj.E, bj.D })
                {
                    // Only a closed grip counts, and the hand holding the knife never grips a
                    // lever.
                    if (!m.PegadaFechada || Faca.EhMaoDaFaca(bj, m)) continue;
                    Alavanca a = AlavancaPerto(m.Mao, raio);
                    if (a == null) continue;
                    a.Segurada = true;
                    if (bj.Local) a.SeguradaPorMim = true;
                    // Any arm bonus raises strength to 1.8, so one boosted holder makes the hold
                    // strong and shortens how long the giant fights it.
                    if (ForcaDoBraco(bj.Pc.PlayerId) > 1f) a.SeguradaForte = true;
                }
            }

            BracosDoJogador eu = Bracos.Local;
            bool vis = eu != null && eu.Visivel;
            try { if (vis && (Absorvido(eu.Pc.PlayerId) || Viajando(eu.Pc.PlayerId))) vis = false; } catch { vis = false; }
            if (vis)
            {
                float raio = RaioDaAlavanca(eu.Escala);
                // The minimum swipe speed grows with scale, with a floor at scale 0.6: scale 1
                // needs 1.05, scale 2 needs 2.1.
                float velMin = 1.05f * Math.Max(0.6f, eu.Escala);
                // A mão passando rápido pela alavanca, pra baixo ou pra cima, puxa ela.
                foreach (var m in new BracoFisica[] { eu.E, eu.D })
                {
                    if (Faca.EhMaoDaFaca(eu, m)) continue;
                    Alavanca a = AlavancaPerto(m.Mao, raio);
                    if (a == null) continue;
                    // A hand near the lever lights it to at least 0.7, even if no pull follows.
                    a.Toque = Math.Max(a.Toque, 0.7f);
                    // No pull during the lever cooldown, for hands not under control, or within
                    // 0.6 s after a button press ends.
                    if (agora < a.Cd || !m.Controlado || Time.unscaledTime < _maoNaAlavancaAte + 0.6f) continue;
                    V2 v = m.VelRelativa;
                    // The motion must be mostly vertical. Example: v = (1.0, 1.2) passes, because
                    // 1.2 ≥ 0.7 and 1.2 ≥ 1.05, but v = (2.0, 1.2) fails, because 1.2 < 1.4.
                    if (Math.Abs(v.Y) < velMin || Math.Abs(v.Y) < Math.Abs(v.X) * 0.7f) continue;
                    bool aberta = true; try { aberta = a.Porta.IsOpen; } catch { }
                    // A downward swipe closes only an open door and an upward swipe opens only a
                    // closed one; any other combination does nothing.
                    if (v.Y < 0f && aberta) Puxar(a, true, "sua mão");
                    else if (v.Y > 0f && !aberta) Puxar(a, false, "sua mão");
                }
                // Segurando contra o gigante cansa e treme os braços.
                foreach (var a in _alavancas)
                    if (a.SeguradaPorMim && a.PuxaGigante > 0f)
                    {
                        // Costs strength for each lever the giant is pulling against the player,
                        // so holding two costs twice as much.
                        eu.Forca.Gastar(dt * 0.05f);
                        eu.E.Tremor = Math.Max(eu.E.Tremor, 0.4f);
                        eu.D.Tremor = Math.Max(eu.D.Tremor, 0.4f);
                    }
            }

            foreach (var a in _alavancas)
            {
                bool aberta = true; try { aberta = a.Porta.IsOpen; } catch { }
                // Open doors rest at angle 0. Closed doors sit at 1, bent back as the giant pulls.
                // Example: PuxaGigante 0.6 gives 1 − 0.27 = 0.73, which is 131.4° on the handle.
                float alvo = aberta ? 0f : 1f - 0.45f * M.Clamp01(a.PuxaGigante);
                a.Ang = M.Aproxima(a.Ang, alvo, 9f, dt);
                // The jolt fades at 2 per second, so a full jolt of 1 shakes the handle for 0.5 s,
                // by up to 9° on a fast sine.
                a.Tranco = Math.Max(0f, a.Tranco - dt * 2f);
                a.Toque = Math.Max(0f, a.Toque - dt * 2.5f);
                float tremida = a.Tranco > 0f ? (float)Math.Sin(agora * 60f) * 9f * a.Tranco : 0f;
                try
                {
                    a.Cabo.transform.localEulerAngles = new Vector3(0f, 0f, a.Ang * 180f + tremida);
                    a.Luz.color = aberta ? new Color(0.3f, 1f, 0.35f, 1f) : new Color(1f, 0.25f, 0.2f, 1f);
                    float brilho = Math.Max(a.Toque, a.Segurada ? 0.8f : 0f);
                    a.Halo.color = new Color(1f, 0.85f, 0.25f, 0.55f * brilho);
                }
                catch { }
                // The giant's pull drains at 0.5 per second, so a lever at 1 springs back fully 2
                // s after the giant stops.
                a.PuxaGigante = Math.Max(0f, a.PuxaGigante - dt * 0.5f);
            }
        }

        /// <summary>
        /// True when some arm is already in the lever state (4) for this door, which keeps a second
        /// hand from being sent.
        /// </summary>
        private static bool BracoNaAlavanca(PlainDoor p)
        {
            foreach (var b in _bracos)
                if (b.Estado == 4 && b.Porta != null && b.Porta.Pointer == p.Pointer) return true;
            return false;
        }

        private static PlainDoor PortaQueBloqueia(V2 de, V2 para)
        {
            // Mesma entrada, mesma resposta por um tempo.
            float agora = Time.unscaledTime;
            // Four 16-bit fields packed into one key: the start snapped to cells of 0.8 units
            // (×1.25), the destination scaled by 0.8. Example: de.X = 3.3 gives
            // floor(4.125) = 4 in the low 16 bits. The & 0xFFFF wraps negative cells, so points
            // 65536 cells apart share a key.
            long ck = ((long)Math.Floor(de.X * 1.25f) & 0xFFFF) | (((long)Math.Floor(de.Y * 1.25f) & 0xFFFF) << 16)
                    | (((long)Math.Floor(para.X * 0.8f) & 0xFFFF) << 32) | (((long)Math.Floor(para.Y * 0.8f) & 0xFFFF) << 48);
            // A cached answer is reused for 1.2 s after it is computed, unless a door change has
            // cleared the cache.
            if (_bloqueioCache.TryGetValue(ck, out var hit) && agora < hit.Item2) return hit.Item1;
            // The whole cache is dropped once it passes 400 entries, which keeps its size bounded.
            if (_bloqueioCache.Count > 400) _bloqueioCache.Clear();
            var r = PortaQueBloqueiaAgora(de, para);
            _bloqueioCache[ck] = (r, agora + 1.2f);
            return r;
        }
        /// <summary>
        /// Finds the closed door whose crossing gives the cheapest route from de to para. Scanning
        /// all levers stops after about 8 ms and returns the best found so far.
        /// </summary>
        private static PlainDoor PortaQueBloqueiaAgora(V2 de, V2 para)
        {
            PlainDoor best = null; float bestd = float.MaxValue;
            float linha = V2.Dist(de, para);
            long t0s = Stopwatch.GetTimestamp(); long orcamento = Stopwatch.Frequency * 8 / 1000;
            foreach (var a in _alavancas)
            {
                if (Stopwatch.GetTimestamp() - t0s > orcamento) break;
                // Porta aberta não bloqueia nada.
                bool aberta; try { aberta = a.Porta.IsOpen; } catch { continue; }
                if (aberta) continue;
                // Skips gaps far off the straight line. Example: with de and para 10 apart, a
                // detour through the gap longer than 1.7·10 + 6 = 23 is ignored.
                if (V2.Dist(de, a.Vao) + V2.Dist(a.Vao, para) > 1.7f * linha + 6f) continue;   // longe do caminho: nem tenta
                // dir is the direction across the gap, so the two sides below are 0.6 units to
                // either side of the door.
                V2 dir = a.Vertical ? new V2(1, 0) : new V2(0, 1);
                for (int s = -1; s <= 1; s += 2)
                {
                    V2 ladoA = a.Vao + dir * (0.6f * s), ladoB = a.Vao - dir * (0.6f * s);
                    // Só o lado da porta que fica de cá do destino conta.
                    if (V2.Dist(ladoB, para) >= V2.Dist(ladoA, para)) continue;
                    // The door matters only if de can reach its near side. The cost is that path
                    // length plus the straight line from the far side to para.
                    if (Navegacao.Caminho(de, ladoA, out float dAteA, 2500, 6, true) == null) continue;
                    float custo = dAteA + V2.Dist(ladoB, para);
                    if (custo < bestd) { bestd = custo; best = a.Porta; }
                }
            }
            return best;
        }

        // Job: uma mão do gigante vai até a alavanca da porta pra puxar.
        private static bool IrPraAlavanca(Braco b, PlainDoor p, float agora)
        {
            Alavanca a = AlavancaDe(p);
            if (a == null) return false;
            V2 ombro = Ombro(b);
            V2 dir = a.Vertical ? new V2(1, 0) : new V2(0, 1);
            List<V2> rota = null; float rd = float.MaxValue;
            // O caminho mais curto até um dos dois lados do vão.
            for (int s = -1; s <= 1; s += 2)
            {
                List<V2> r0 = Navegacao.Caminho(ombro, a.Vao + dir * (0.6f * s), out float d0, 7000, 6, true);
                if (r0 != null && d0 < rd) { rd = d0; rota = r0; }
            }
            if (rota == null) return false;
            // The route is copied before the lever point is added, so the list Navegacao returned
            // is not changed.
            rota = new List<V2>(rota) { a.Pos };                      // chega e para em CIMA da alavanca
            b.PorDuto = false; b.CamA = null; b.VentT = -1;
            b.Cam = rota; b.Porta = p; b.Borda = a.Pos;
            // State 4 is the lever job that PuxandoAlavanca drives. TEstado starts its 16 s limit,
            // and ProxCaminho is pushed 99 s ahead.
            b.Estado = 4; b.TEstado = agora; b.Puxa = 0f; b.Disputa = 0f; b.ProxCaminho = agora + 99f;
            // Progress is clamped to the new route's length, so an arm that was already far along
            // does not start past the end.
            b.Prog = Math.Min(b.Prog, Navegacao.Comprimento(rota));
            Ultimo = "o gigante mandou uma mão pra alavanca da porta";
            return true;
        }

        // Uma mão livre vai pra alavanca da porta, se nenhuma outra já foi.
        private static void MaoLivreNaPorta(PlainDoor p, float agora)
        {
            // Nothing happens for a null door or when an arm is already on this door's lever.
            if (p == null || BracoNaAlavanca(p)) return;
            foreach (var b in _bracos)
                if (b.Estado == 0 && b.Espera <= 0.6f)
                {
                    // Each arm tried loses its target, even one whose route fails.
                    b.Alvo = null;
                    if (IrPraAlavanca(b, p, agora))
                    {
                        Sons.Tocar(Som.Estica, new Vector2(_pos.X, _pos.Y), 0.7f, 0.7f);
                        return;
                    }
                }
        }

        /// <summary>
        /// Drives an arm in state 4. It advances along the route. It gives up if the door opened,
        /// the lever is gone, or 16 s pass. Once at the lever, it either struggles with players
        /// holding it or keeps pulling until AlavancaTempo is reached and then opens the door.
        /// </summary>
        private static void PuxandoAlavanca(Braco b, float dt, float agora, float vel)
        {
            float tl = Navegacao.Comprimento(b.Cam);
            b.Prog = Math.Min(tl, b.Prog + vel * dt);
            Alavanca a = AlavancaDe(b.Porta); bool aberta = true;
            try { if (b.Porta != null) aberta = b.Porta.IsOpen; } catch { }
            if (a == null || aberta)
            {
                // Aberta enquanto a mão ia: nada a puxar, desiste.
                b.Porta = null; b.Puxa = 0f;
                // Returns to its earlier target (state 1) if that target is still valid, otherwise
                // heads back (state 3).
                if (b.Alvo != null && AlvoValido(b.Alvo)) { b.Estado = 1; b.ProxCaminho = 0; b.TEstado = agora; }
                else b.Estado = 3;
                return;
            }
            // Tempo demais nessa alavanca: desiste e busca outra coisa.
            if (agora - b.TEstado > 16f) { b.Estado = 3; b.Porta = null; return; }
            // Mão do gigante ainda no caminho da alavanca: puxa quando CHEGA.
            if (tl - b.Prog > 0.12f) return;
            // Jogador segurando a alavanca por tempo demais: o gigante desiste dessa porta.
            if (a.Segurada)
            {
                a.Tranco = 1f;
                // While held, the lever shows at least 0.6 of the giant's pull, which also
                // triggers the holder's fatigue in Alavancas.
                a.PuxaGigante = Math.Max(a.PuxaGigante, 0.6f);
                b.Puxa = Math.Max(0f, b.Puxa - dt);
                b.Disputa += dt;
                // The effort sound plays each time Disputa crosses a half-second mark, so twice
                // per second of struggle.
                if ((int)(b.Disputa * 2) != (int)((b.Disputa - dt) * 2)) Sons.Tocar(Som.Esforco, new Vector2(a.Pos.X, a.Pos.Y), 0.6f, 0.7f);
                // A strong holder (arm bonus) wins after 2.7 s; other holders win after
                // AlavancaDesiste seconds.
                if (b.Disputa > (a.SeguradaForte ? 2.6999998f : AlavancaDesiste))
                {
                    Desistiu++;
                    Ultimo = "seguraram a alavanca: o gigante desistiu dessa porta";
                    Sons.Tocar(Som.Rugido, new Vector2(_pos.X, _pos.Y), 0.8f, 1.3f);
                    // The arm heads back and waits 2.5 s before it can take another job.
                    b.Estado = 3; b.Porta = null; b.Espera = 2.5f;
                }
                return;
            }

            // Pull progress is shown on the lever as a fraction of AlavancaTempo. If the arm is
            // interrupted, Puxa falls back by dt each held frame.
            b.Puxa += dt; a.PuxaGigante = b.Puxa / AlavancaTempo;
            if (b.Puxa < AlavancaTempo) return;
            // The giant's pull opens the door (fechar false).
            Puxar(a, false, "o gigante");
            PuxadasDoGigante++; Forcadas++;
            b.Porta = null; b.Puxa = 0f; b.Disputa = 0f;
            if (b.Alvo != null && AlvoValido(b.Alvo)) { b.Estado = 1; b.ProxCaminho = 0; b.TEstado = agora; }
            else b.Estado = 3;
        }

        // ---- DIAGNÓSTICO: alavancas --------------------------------------
        private static string ResumoAlavancas()
        {
            // Doors that throw when read are not counted as closed.
            int fechadas = 0, seguradas = 0;
            foreach (var a in _alavancas)
            {
                try { if (!a.Porta.IsOpen) fechadas++; } catch { }
                if (a.Segurada) seguradas++;
            }
            return " alavancas=" + _alavancas.Count + " fechadas=" + fechadas + " seguradas=" + seguradas
                + " puxadas=" + Puxadas + " doGigante=" + PuxadasDoGigante + " desistiu=" + Desistiu;
        }

        /// <summary>
        /// Debug text for the nearest lever within 99 units of a point, followed by the lever
        /// totals.
        /// </summary>
        internal static string AlavancaInfo(V2 de)
        {
            Alavanca a = AlavancaPerto(de, 99f);
            if (a == null) return "alavanca: nenhuma (" + _alavancas.Count + ")";
            bool ab = true; try { ab = a.Porta.IsOpen; } catch { }
            return "alavanca em " + a.Pos + " vão " + a.Vao + (a.Vertical ? " (vão em pé)" : " (vão deitado)")
                + " aberta=" + ab + " segurada=" + a.Segurada + " ang=" + a.Ang.ToString("0.00")
                + " dist=" + V2.Dist(a.Pos, de).ToString("0.00") + ResumoAlavancas();
        }

        // Onde a alavanca mais perto está.
        internal static V2? PosDaAlavanca(V2 de)
        {
            Alavanca a = AlavancaPerto(de, 99f);
            return a == null ? (V2?)null : a.Pos;
        }

        /// <summary>
        /// Same lookup as PosDaAlavanca, but with a caller-given radius and only while the fight is
        /// active.
        /// </summary>
        internal static V2? AlavancaPos(V2 de, float raio)
        {
            if (_fase != Fase.Ativo) return null;
            Alavanca a = AlavancaPerto(de, raio);
            return a == null ? (V2?)null : a.Pos;
        }

        // ---- BÔNUS DOS BRAÇOS ---------------------------------------------
        internal static float TransicaoDoBonus(byte id)
        {
            // Returns 0 to 1 over the 1.8 s after a player's last absorption, for example 0.5 at
            // 0.9 s. Players who never absorbed get 1.
            if (!_bonusT0.TryGetValue(id, out float t0)) return 1f;
            return M.Clamp01((Time.unscaledTime - t0) / 1.8f);
        }

        /// <summary>
        /// Any bonus above 0.01 gives a flat 1.8 strength, however large it is.
        /// </summary>
        internal static float ForcaDoBraco(byte id) => BonusDoBraco(id) > 0.01f ? 1.8f : 1f;

        internal static float BonusDoBraco(byte id) => _bonus.TryGetValue(id, out float v) ? v : 0f;

        /// <summary>
        /// False only when the player has no bonus. With a bonus but no stored colour, it returns a
        /// default purple pair.
        /// </summary>
        internal static bool CorDoBonus(byte id, out Color32 cor, out Color32 sombra)
        {
            cor = default; sombra = default;
            if (!_bonus.ContainsKey(id)) return false;
            if (!_corBonus.TryGetValue(id, out cor))
            {
                cor = new Color32(120, 60, 170, 255);
                sombra = new Color32(70, 30, 110, 255);
                return true;
            }
            // A missing shadow entry leaves sombra at its default value.
            _sombraBonus.TryGetValue(id, out sombra);
            return true;
        }

        /// <summary>
        /// Empties all four bonus tables together, so they stay in step.
        /// </summary>
        private static void ZerarBonus()
        {
            _bonus.Clear();
            _corBonus.Clear();
            _sombraBonus.Clear();
            _bonusT0.Clear();
        }

        /// <summary>
        /// True when any carried object's hand is this exact arm instance, compared by reference.
        /// </summary>
        internal static bool SegurandoAlgo(BracoFisica br)
        {
            foreach (var o in _objetos) if (ReferenceEquals(o.Mao, br)) return true;
            return false;
        }

        // ---- PEDAÇOS DO BRAÇO DO GIGANTE -------------------------------------
        private static float CompDe(List<V2> l)
        {
            // Length of the polyline, which is 0 for fewer than two points.
            float s = 0f;
            for (int i = 1; i < l.Count; i++) s += V2.Dist(l[i - 1], l[i]);
            return s;
        }

        private static float DistAteLinha(V2 p, List<V2> l)
        {
            float best = float.MaxValue;
            for (int i = 1; i < l.Count; i++) best = Math.Min(best, DistSegmento(p, l[i - 1], l[i]));
            // A single point gives the plain distance; an empty list gives float.MaxValue.
            return l.Count == 1 ? V2.Dist(p, l[0]) : best;
        }

        private static Pedaco PedacoPerto(V2 mao, float raio)
        {
            Pedaco best = null; float bd = raio;
            foreach (var pd in _pedacos)
            {
                // Skips chunks already absorbed (AbsT set) and chunks without a segment.
                if (pd.AbsT >= 0f || pd.Linha.Count < 2) continue;
                float d = DistAteLinha(mao, pd.Linha);
                if (d < bd) { bd = d; best = pd; }
            }
            return best;
        }

        internal static bool TemPedacoPerto(V2 mao, float raio) => PedacoPerto(mao, raio) != null;

        // O jogador pega o pedaço: os braços dele crescem e ficam mais fortes.
        private static void Absorver(Pedaco pd, BracosDoJogador quem, BracoFisica mao, bool avisar)
        {
            if (pd.AbsT >= 0f || quem == null) return;
            pd.AbsT = Time.unscaledTime;
            pd.Quem = quem;
            pd.Mao = mao;
            byte id = quem.Pc.PlayerId;
            float antes = BonusDoBraco(id);
            // Adds half the chunk's length, capped at BonusMax. Example: a bonus of 0.4 and a
            // 2-unit chunk give 1.4 if that is under the cap. The newest chunk's colours replace
            // any earlier ones.
            float total = Math.Min(BonusMax, antes + pd.Comp * 0.5f);
            _bonus[id] = total;
            _corBonus[id] = pd.Cor;
            _sombraBonus[id] = pd.Sombra;
            _bonusT0[id] = Time.unscaledTime;
            Buffs++;
            if (avisar && Online)
                Avisar(Rede.Buff, id, pd.Linha[0], (short)Math.Min(30000f, total * 100f), true);
            // Sounds play at the grabbing hand, or at the player's centre when there is no hand.
            V2 onde = mao != null ? mao.Mao : quem.Centro;
            Sons.Tocar(Som.Gosma, new Vector2(onde.X, onde.Y), 1f, 0.9f);
            Sons.Tocar(Som.Pop, new Vector2(onde.X, onde.Y), 0.8f, 0.7f);
            Ultimo = "o " + id + " pegou um pedaço do braço do gigante: braços +" + total.ToString("0.0");
            if (quem.Local)
            {
                try
                {
                    HudManager hud = DestroyableSingleton<HudManager>.Instance;
                    if (hud != null && hud.Notifier != null)
                    {
                        Dicas.Mostrar("<color=#C080FF>Pegou o braço do monstro!</color> Cada braço seu +" + (total - antes).ToString("0.0") + " (total +" + total.ToString("0.0") + ") e bem mais FORTE.", -1f, false);
                        // The grappling-hook hint is shown only for a player's first bonus.
                        if (antes <= 0f)
                            Dicas.Mostrar("Estique além do normal: o braço vira corda. Lá no fim, continue puxando: ele te leva (GANCHO).", -1f, false);
                    }
                }
                catch { }
            }
        }
    }
}
