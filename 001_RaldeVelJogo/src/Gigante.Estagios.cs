/*
 * Drives the giant's stage-dependent behaviour, its movement and the emergency-button scene. Fases
 * raises _estagio as Vida01 falls, announcing each rise and adding a pulsing aura; the stage then
 * scales arm speed, walk speed, the hunting-arm cap, size and whether the grappling hook may
 * start. AndarNovo moves the body: the owner plans toward the nearest valid target, walks or hooks
 * along a path and broadcasts its position, while the other clients ease toward the received
 * position. QuebrarParedes marks walls the body touches with debris and sometimes a stone.
 * DesenharCena runs each arm through a timed scene that ends with a punch on the button, while
 * slaps from the local player's hands stun giant hands.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Cor32 = UnityEngine.Color32;
using V2 = RaldeVel.Nucleo.V2;
using M = RaldeVel.Nucleo.M;
using Ps = RaldeVel.Nucleo.PoseDesenho;

namespace RaldeVel.Jogo
{
    internal static partial class Gigante
    {
        // o ESTÁGIO (1 normal / 2 menos da metade da vida, mais forte / 3 furioso,
        // usa os braços como gancho)
        public static int Estagio { get { return _estagio; } }

        // a troca do corte: o corpo, o foco e os pés pulam o deslocamento e a câmera acompanha
        private static void TrocarAgora()
        {
            // DesenharCena reads _trocou: before the swap the crater target is shifted back by
            // _desloc, and after it the crater is used as is.
            _trocou = true;
            // Focus, body and every foot move by the same _desloc, so their offsets from one
            // another do not change.
            _foco += _desloc;
            _pos += _desloc;
            if (_corteB != null) _corteB.SetActive(true);
            // Uses the unscaled clock, so this 0.6 s timer is independent of Time.timeScale.
            _corteASai = Time.unscaledTime + 0.6f;
            foreach (Perna p in _pernas) p.Pe += _desloc;
            _pularCamera = true;
            try
            {
                BracosDoJogador l = Bracos.Local;
                FollowerCamera cam = Camera.main != null ? Camera.main.GetComponent<FollowerCamera>() : null;
                // The camera is snapped only if it was moved for the scene, the local player has
                // not been absorbed and first person is off. The offset is the focus minus the
                // player's position: a focus of (10,4) with the player at (7,5) gives (3,-1). The
                // transform is then placed on the focus directly and keeps its own z.
                if (cam != null && l != null && _camMexida && !Absorvido(l.Pc.PlayerId) && !ContratoPrimeiraPessoa.PrimeiraPessoaLigada)
                {
                    Vector3 pc = l.Pc.transform.position;
                    cam.Offset = new Vector2(_foco.X - pc.x, _foco.Y - pc.y);
                    cam.SnapToTarget();
                    Transform tr = cam.transform;
                    tr.position = new Vector3(_foco.X, _foco.Y, tr.position.z);
                }
            }
            catch { }
        }

        /// <summary>
        /// Undoes QuebrarBotao. It returns unless the button is broken, restores the saved sprite,
        /// and re-enables only the colliders QuebrarBotao recorded before forgetting them. Each
        /// step has its own try, so one failure does not stop the rest.
        /// </summary>
        private static void ConsertarBotao()
        {
            if (!_botaoQuebrado) return; _botaoQuebrado = false;
            try { if (_botaoSr != null && _botaoSprite0 != null) _botaoSr.sprite = _botaoSprite0; } catch { }
            foreach (Collider2D c in _botaoCols) { try { if (c != null) c.enabled = true; } catch { } }
            _botaoCols.Clear();
        }
        // o que cada braço desenha na cena: de onde ele sai, que curva faz e onde a mão está agora
        private static void DesenharCena(Braco b, float agora)
        {
            // dt is the time since the scene started at _t0, and the phases follow in order:
            // SobeIni, ParedeFim, CorteFim, SocoIni, SocoFim. vis gates the final Encaixar call.
            float dt = agora - _t0; float vis = CorpoVisivelNaCena(agora);
            if (dt < SobeIni)
            {
                // Before the climb, an arm that has a target or some progress keeps its current
                // line, traced at full extent, and is snapped only if the line starts within 0.30
                // of the shoulder. Any other arm idles.
                if (b.Alvo != null || b.Prog > 0f) { Encaixar(b, b.Linha.Count >= 2 && V2.Dist(b.Linha[0], Ombro(b)) < 0.30f, Traçar(b.Des, b.Linha, b, 1f)); b.DesA.Esconder(); }
                else { Parado(b, agora); b.DesA.Esconder(); }
                return;
            }
            // From here on both extra drawings stay hidden, and the arm is drawn only through
            // b.Des.
            b.DesA.Esconder(); b.DesP.Esconder();
            // Arms are paired, so i 0 and 1 share dup 0. For example, i 5 gives dup 2, which is
            // 0.76 beyond 0.55 and 0.95 below the wall top once the 0.35 is added.
            int i = _bracos.IndexOf(b), dup = Math.Max(0, i / 2); float lado = b.Lado; var ombro = Ombro(b);
            V2 dest;
            float t = 1f;
            if (dt < ParedeFim)
            {
                // SOBE: o braço vai do ombro ao topo da parede do porão
                float p = M.Suave(M.Clamp01((dt - SobeIni) / 0.5f));
                dest = new V2(
                    _posPorao.X + lado * (0.55f + 0.38f * (dup % 4)),
                    _paredeTopo - 0.35f - 0.30f * (dup % 3));
                dest = V2.Lerp(ombro + new V2(lado * 0.6f, 0.4f), dest, p);
            }
            else if (dt < CorteFim)
            {
                // o corte: a mão volta de cima do corpo para a cratera
                V2 fim = _trocou ? _cratera : _cratera - _desloc;
                // q reaches 1 when 0.3 s of the cut remain, so the hand holds still beside the
                // crater for that last part. It starts 2.4 above the body with the same sideways
                // spread as the climb.
                float q = M.Suave(M.Clamp01((dt - ParedeFim) / (CorteFim - ParedeFim - 0.3f)));
                dest = V2.Lerp(new V2(_pos.X + lado * (0.55f + 0.38f * (dup % 4)), _pos.Y + 2.4f), fim + new V2(lado * (0.4f + 0.3f * (dup % 4)), -0.2f), q);
            }
            else if (dt < SocoIni)
            {
                // Hands rest around the crater, each dup placed 0.42 further out. The height uses
                // rows from dup/4%3 and a 0.15 dip for odd dup. For example, dup 5 gives 1.87
                // sideways and 0.1 + 0.28 - 0.15 = 0.23 up.
                dest = _cratera + new V2(lado * (1.45f + 0.42f * (dup % 4)), 0.1f + 0.28f * (dup / 4 % 3) - 0.15f * (dup % 2));
            }
            else if (dt < SocoFim)
            {
                // o soco: as garras sobem acima do corpo e descem cravando no botão
                V2 alvo = BotaoPos();
                V2 centro = Centro();
                int quantos = Math.Max(1, _bracos.Count);
                // Each arm gets its own angle on a small ellipse (radius 0.16, vertical squashed
                // by 0.7), so the claws spread around the button instead of stacking. With 4 arms,
                // i 1 gives angle π/2 and crav (0, 0.112).
                float angulo = i * 2f * (float)Math.PI / quantos;
                V2 crav = new V2((float)Math.Cos(angulo), (float)Math.Sin(angulo) * 0.7f) * 0.16f;
                V2 tocoIni = _cratera + new V2(lado * (1.45f + 0.42f * (dup % 4)), 0.10f);
                V2 tocoFim = centro + new V2(lado * 0.35f + crav.X * 2f, 1.9f * Esc + crav.Y * 2f);
                // The punch has sub-steps. Until 13.0 the hand rises above the body, easing over
                // 0.4 s from SocoIni. Until SocoBate it falls toward the button on f*f, speeding
                // up as it goes. Until 13.5 it jitters 0.03 sideways, and after that the arm
                // idles.
                if (dt < 13.0f) { dest = V2.Lerp(tocoIni, tocoFim, M.Suave((dt - SocoIni) / 0.4f)); }
                else if (dt < SocoBate) { var f = M.Clamp01((dt - SocoIni - 0.4f) / (SocoBate - SocoIni - 0.4f)); dest = V2.Lerp(tocoFim, alvo + crav, f * f); }
                else if (dt < 13.5f) { dest = alvo + crav + new V2(0.03f * (float)Math.Sin(agora * 60f), 0f); }
                else { Parado(b, agora); return; }
            }
            else
            { Parado(b, agora); return; }
            V2 delta = dest - ombro;
            // The knee is perpendicular to the shoulder-to-hand line, with (lado,0) as the
            // fallback when that line has zero length. It is scaled by 0.22*lado, so the bend
            // direction depends on the side.
            V2 knee = new V2(-delta.Y, delta.X).Norm(new V2(lado, 0f)) * (0.22f * lado);
            const int n = 8;
            b.Linha.Clear();
            // Nine points are spread along the straight line, plus a sine bulge that is zero at
            // both ends and equals the full knee offset at k 4.
            for (int k = 0; k <= n; k++) { float f = k / (float)n, ang = f * (float)Math.PI; b.Linha.Add(V2.Lerp(ombro, dest, f) + knee * (float)Math.Sin(ang)); }
            float z = Traçar(b.Des, b.Linha, b, t);
            // The arm snaps only while the body is more than 0.3 visible and the punch has not
            // ended.
            Encaixar(b, vis > 0.3f && dt < SocoFim, z);
        }
        /// <summary>
        /// Returns the emergency button's world position. If there is no ship or button, or the
        /// lookup throws, it returns a point 3 left of and 1 below the crater.
        /// </summary>
        private static V2 BotaoPos()
        {
            try
            {
                var ship = ShipStatus.Instance;
                SystemConsole btn = ship != null ? ship.EmergencyButton : null;
                if (btn != null) return new V2(btn.transform.position.x, btn.transform.position.y);
            }
            catch { }
            return _cratera + new V2(-3.0f, -1.0f);
        }
        // o botão parte: o sprite troca pela versão partida e
        // os colliders param de bloquear
        private static void QuebrarBotao()
        {
            // _botaoQuebrado stops a second call from saving the broken sprite over the original.
            // Only colliders enabled at this moment are disabled and recorded, so ConsertarBotao
            // turns back on just those. The flag is set last, and any exception message goes to
            // Ultimo.
            try
            {
                var ship = ShipStatus.Instance;
                SystemConsole btn = ship != null ? ship.EmergencyButton : null;
                if (btn == null || _botaoQuebrado) return;
                _botaoSr = btn.GetComponent<SpriteRenderer>();
                if (_botaoSr == null) _botaoSr = btn.GetComponentInChildren<SpriteRenderer>();
                if (_botaoSr != null && ship.BrokenEmergencyButton != null)
                { _botaoSprite0 = _botaoSr.sprite; _botaoSr.sprite = ship.BrokenEmergencyButton; }
                _botaoCols.Clear();
                foreach (var col in btn.GetComponentsInChildren<Collider2D>(false))
                    if (col != null && col.enabled) { col.enabled = false; _botaoCols.Add(col); }
                _botaoQuebrado = true;
            }
            catch (Exception e) { Ultimo = "botão: " + e.Message; }
        }

        // ===== FASES: o estágio sobe conforme a vida cai =====
        private static void Fases(float agora)
        {
            // Stages change only while the giant is in the Ativo phase.
            if (_fase != Fase.Ativo) return;
            float vida = Vida01;
            // Above 0.5 of its life the stage is 1, above 0.3 it is 2, and otherwise 3. For
            // example, 0.4 gives 2, and exactly 0.3 gives 3.
            int novo = vida > 0.5f ? 1 : vida > 0.3f ? 2 : 3;
            // The stage only rises here; among the shown code only TirarEntulhos sets it back to
            // 1. A jump straight from 1 to 3 plays one announcement, with the stage-3 text.
            if (novo > _estagio)
            {
                _estagio = novo;
                Sons.Tocar(Som.Rugido, new Vector2(_pos.X, _pos.Y), 1.3f, novo == 2 ? 0.7f : 0.6f);
                Tremer(0.7f, 0.45f);
                Geleia(0.35f);
                Gotas(Centro(), 20);
                Ultimo = novo == 2 ? "o parasita gigante ficou MAIS FORTE (menos da metade da vida)" : "o parasita gigante ficou MUITO FORTE: usa os braços como gancho";
                try
                {
                    HudManager hud = DestroyableSingleton<HudManager>.Instance;
                    if (hud != null && hud.Notifier != null)
                        Dicas.Mostrar(novo == 2 ? "<color=#FF4040>O PARASITA ficou mais forte!</color>" : "<color=#FF2020>O PARASITA está furioso: ele se lança com os braços!</color>", -1f, false);
                }
                catch { }
            }
            if (_estagio >= 2 && _corpo != null)
            {
                // The aura is created once, under _raiz, the first time stage 2 is reached with a
                // body present.
                if (_aura == null && _raiz != null)
                    _aura = PoraoArte.Peca(_raiz.transform, "aura", PoraoArte.Brilho(), Vector3.zero, 1f, 0f);
                if (_aura != null)
                {
                    V2 c = Centro();
                    // pulso runs from 0 to 1, faster in stage 3 (9 against 5 rad/s), so the aura
                    // radius swings between 2.6 and 2.9 times Raio.
                    float pulso = 0.5f + 0.5f * (float)Math.Sin(agora * (_estagio == 3 ? 9f : 5f));
                    float r = Raio() * (2.6f + 0.3f * pulso);
                    // Like the other pieces, z comes from y/1000, placed 0.0008 in front of the
                    // body's own value.
                    _aura.transform.position = new Vector3(c.X, c.Y, _pos.Y / 1000f - 0.0001f + 0.0009f);
                    _aura.transform.localScale = new Vector3(r, r * 0.85f, 1f);
                    _aura.color = new Color(1f, 0.1f, 0.08f, (_estagio == 3 ? 0.45f : 0.3f) * (0.6f + 0.4f * pulso));
                }
                // The body is tinted only when _liquido is zero or less.
                if (_liquido <= 0f)
                    _corpo.color = _estagio == 3 ? new Color(1f, 0.62f, 0.62f, 1f) : new Color(1f, 0.8f, 0.8f, 1f);
            }
        }
        /// <summary>
        /// Each of these stage tables returns the first value for stage 1, the second for stage 2
        /// and the third for stage 3.
        /// </summary>
        private static float VelBraco { get { return _estagio == 1 ? 2f : _estagio == 2 ? 3f : 3.6f; } }
        private static float VelAndar { get { return _estagio == 1 ? 1.1f : _estagio == 2 ? 1.5f : 1.9f; } }
        /// <summary>
        /// Stage 1 allows 2 hunting arms, and later stages allow 99.
        /// </summary>
        private static int MaxCacando { get { return _estagio == 1 ? 2 : 99; } }
        private static float TamanhoDoEstagio { get { return _estagio == 1 ? 1f : _estagio == 2 ? 1.1f : 1.18f; } }

        // ===== o corpo ANDA até o tripulante mais perto (só o dono decide; os outros seguem a rede) =====
        private static void AndarNovo(float dt, float agora)
        {
            // On other clients the body eases toward _posRede at rate 6. This is skipped while
            // _posRede lies within 0.1 of the origin.
            if (!SouDono)
            {
                if (_posRede.Len2 > 0.01f) _pos = M.Aproxima(_pos, _posRede, 6f, dt);
                QuebrarParedes(agora);
                return;
            }
            // A hook in progress controls movement for this frame, but walls still break and the
            // position is still sent.
            if (Gancho(dt, agora)) { QuebrarParedes(agora); MandarPos(agora); return; }
            if (agora >= _proxPlano)
            {
                // Planning runs at most once every 0.8 s. In between, the body keeps following the
                // current path.
                _proxPlano = agora + 0.8f;
                PlayerControl alvo = null;
                float melhor = float.MaxValue;
                try
                {
                    foreach (PlayerControl pc in PlayerControl.AllPlayerControls)
                    {
                        if (!AlvoValido(pc)) continue;
                        // Impostors are skipped, while a player whose Role is null still counts.
                        if (pc.Data.Role != null && pc.Data.Role.IsImpostor) continue;
                        Vector2 p = pc.GetTruePosition();
                        float d = V2.Dist(new V2(p.x, p.y), _pos);
                        // quem está na sala do porão conta como bem mais longe
                        if (Porao.DentroDaSala(new V2(p.x, p.y))) d += 30f;
                        if (d < melhor) { melhor = d; alvo = pc; }
                    }
                }
                catch { }
                // With no target, or one within 1.2, the current path is dropped and no new one is
                // planned.
                if (alvo != null && melhor > 1.2f)
                {
                    Vector2 g = alvo.GetTruePosition();
                    float comp;
                    List<V2> cam = Navegacao.Caminho(_pos, new V2(g.x, g.y), out comp, 7000, 6, true);
                    // A path of 0.4 or less does not replace the current one.
                    if (cam != null && comp > 0.4f) { _caminhoAndar = cam; _progAndar = 0f; }
                    // If there is no route, the code looks for the closed door in the way and its
                    // lever. It then tries goals 1.3 to either side of the gap, along x for a
                    // vertical lever and along y otherwise, starting with s -1 and keeping the
                    // first path found.
                    if (cam == null)
                    {
                        // porta fechada no caminho: a mão livre puxa a alavanca e ele vai até o vão
                        PlainDoor porta = PortaQueBloqueia(_pos, new V2(g.x, g.y));
                        Alavanca alav = AlavancaDe(porta);
                        if (alav != null)
                        {
                            MaoLivreNaPorta(porta, agora);
                            V2 frente = alav.Vertical ? new V2(1f, 0f) : new V2(0f, 1f);
                            for (int s = -1; s <= 1; s += 2)
                            {
                                float comp2;
                                List<V2> cam2 = Navegacao.Caminho(_pos, alav.Vao + frente * (1.3f * s), out comp2, 7000, 6, true);
                                if (cam2 != null && comp2 > 0.4f) { _caminhoAndar = cam2; _progAndar = 0f; break; }
                            }
                        }
                    }
                    // The hook starts only in stage 3, for a path longer than 6, once its cooldown
                    // has passed.
                    if (_estagio >= 3 && cam != null && comp > 6f && agora >= _proxGancho) ComecarGancho(cam, comp, agora);
                }
                else _caminhoAndar = null;
            }
            if (_caminhoAndar != null)
            {
                // Progress is measured as distance along the path. The path is dropped once
                // progress is within 0.6 of its end, so the body stops short of the target until
                // the next plan.
                _progAndar += VelAndar * dt;
                float total = Navegacao.Comprimento(_caminhoAndar);
                if (_progAndar >= total - 0.6f) _caminhoAndar = null;
                else _pos = Navegacao.PontoEm(_caminhoAndar, _progAndar);
            }
            QuebrarParedes(agora);
            MandarPos(agora);
        }
        private static void MandarPos(float agora)
        {
            // When online, the position is sent at most every 0.15 s.
            if (Online && agora >= _proxPosRede)
            {
                _proxPosRede = agora + 0.15f;
                Avisar(Rede.Pos, 0, _pos, 0, false);
            }
        }
        // o corpo racha as paredes que encosta: deixa entulho e às vezes solta uma pedra
        private static void QuebrarParedes(float agora)
        {
            if (agora < _proxQuebra || _corpo == null) return;
            // Checks run at most every 0.18 s.
            _proxQuebra = agora + 0.18f;
            V2 c = Centro();
            float rx = 1f * Esc, ry = 0.85f * Esc;
            // Four points 90° apart are sampled on an ellipse (radius Esc by 0.85 Esc, lowered by
            // 0.25 Esc). giro turns the set by 30° steps, 7 steps a second, so a different part of
            // the rim is tested over time.
            int giro = (int)(agora * 7f) % 12;
            for (int k = 0; k < 12; k += 3)
            {
                float ang = (k + giro) * (float)Math.PI / 6f;
                V2 p = c + new V2((float)Math.Cos(ang) * rx, (float)Math.Sin(ang) * ry - 0.25f * Esc);
                if (!Interacoes.Paredes.Sobrepoe(p, 0.06f)) continue;
                bool perto = false;
                // A spot with debris already within 0.6 is skipped.
                foreach (GameObject en in _entulhos)
                    if (en != null && (new V2(en.transform.position.x, en.transform.position.y) - p).Len < 0.6f) { perto = true; break; }
                if (perto) continue;
                // Above 90 pieces, the oldest is destroyed first.
                if (_entulhos.Count > 90)
                {
                    try { UnityEngine.Object.Destroy(_entulhos[0]); } catch { }
                    _entulhos.RemoveAt(0);
                }
                GameObject go = new GameObject("RaldeVel_entulho");
                if (_raiz != null) go.transform.SetParent(_raiz.transform, false);
                // Scale (0.55 to 0.85) and rotation are derived from the time, so cracks vary in
                // size and angle.
                PoraoArte.Peca(go.transform, "racha", PoraoArte.Rachadura(), new Vector3(p.X, p.Y, p.Y / 1000f - 0.002f), 0.55f + agora * 13f % 0.3f, agora * 97f % 360f).color = new Color(0.85f, 0.85f, 0.9f, 0.9f);
                PoraoArte.Peca(go.transform, "poeira", PoraoArte.Brilho(), new Vector3(p.X, p.Y, p.Y / 1000f - 0.0021f), 0.7f, 0f).color = new Color(0.12f, 0.12f, 0.14f, 0.55f);
                go.transform.position = new Vector3(p.X, p.Y, 0f);
                _entulhos.Add(go);
                Quebras++;
                Sons.Tocar(Som.Rangido, new Vector2(p.X, p.Y), 0.6f, 0.45f);
                if (Quebras % 3 == 0) Sons.Tocar(Som.Bonk, new Vector2(p.X, p.Y), 0.5f, 0.55f);
                try { Efeitos.Poeira(new Vector2(p.X, p.Y), p.Y / 1000f - 0.003f, 0, 0); } catch { }
                try
                {
                    BracosDoJogador l = Bracos.Local;
                    if (l != null && V2.Dist(l.Centro, p) < 5f) Tremer(0.15f, 0.06f);
                }
                catch { }
                // Every second break tries to throw a stone. Its tangent direction uses +1.2 when
                // Quebras%4 is 0 and -1.2 otherwise.
                if (Quebras % 2 == 0)
                {
                    // The stone starts 0.5 in from the wall point toward the centre, and only if
                    // that spot is not inside a wall itself.
                    V2 dentro = p + (c - p).Norm(V2.Zero) * 0.5f;
                    V2 tang = new V2(-(c - p).Y, (c - p).X).Norm(new V2(1f, 0f));
                    try { if (!Interacoes.Paredes.Sobrepoe(dentro, 0.15f)) NovaPedra(dentro, tang * (Quebras % 4 == 0 ? 1.2f : -1.2f)); } catch { }
                }
                // At most one break happens per call.
                break;
            }
        }
        /// <summary>
        /// Removes debris and the aura, sets the stage back to 1, cancels any hook and destroys its
        /// drawing.
        /// </summary>
        private static void TirarEntulhos()
        {
            foreach (GameObject go in _entulhos) { try { if (go != null) UnityEngine.Object.Destroy(go); } catch { } }
            _entulhos.Clear();
            try { if (_aura != null) UnityEngine.Object.Destroy(_aura.gameObject); } catch { }
            _aura = null;
            _estagio = 1;
            _ganchoT0 = -1f;
            _ganchoCam = null;
            try { _ganchoDes?.Destruir(); } catch { }
            _ganchoDes = null;
        }

        // ===== GANCHO (estágio 3): o braço crava longe no caminho e ele se puxa até lá =====
        private static void ComecarGancho(List<V2> cam, float comp, float agora)
        {
            // The reach is the path length minus 1.6, capped at 11. For example, comp 7 gives 5.4,
            // while comp 5 gives 3.4, which is below 4, so no hook starts.
            float alcance = Math.Min(comp - 1.6f, 11f);
            if (alcance < 4f) return;
            _ganchoCam = new List<V2>();
            // Trecho copies the first alcance of the path into _ganchoCam, and its last point
            // becomes the anchor.
            Navegacao.Trecho(cam, alcance, _ganchoCam);
            if (_ganchoCam.Count < 2) { _ganchoCam = null; return; }
            _ganchoAncora = _ganchoCam[_ganchoCam.Count - 1];
            _ganchoT0 = agora;
            _proxGancho = agora + 6.5f;
            Ganchos++;
            // The hook drawing is created once and reused. When a hook ends it is hidden, not
            // destroyed.
            if (_ganchoDes == null) _ganchoDes = new DesenhoDoBraco("RaldeVel_gigante_gancho", Desempenho.Qualidade, 96);
            Sons.Tocar(Som.Estica, new Vector2(_pos.X, _pos.Y), 1f, 0.5f);
            Ultimo = "GANCHO: o braço cravou longe e ele se puxa";
        }
        private static bool Gancho(float dt, float agora)
        {
            // A negative _ganchoT0 means no hook is active.
            if (_ganchoT0 < 0f || _ganchoCam == null) return false;
            float t = agora - _ganchoT0;
            float total = Navegacao.Comprimento(_ganchoCam);
            List<V2> linha = new List<V2>();
            if (t < 0.35f)
            {
                // o braço se estica até a âncora
                Navegacao.Trecho(_ganchoCam, total * M.Suave(t / 0.35f), linha);
            }
            else if (t < 1f)
            {
                // o corpo se puxa pelo caminho e o braço encolhe atrás
                float feito = total * M.Suave((t - 0.35f) / 0.65f);
                _pos = Navegacao.PontoEm(_ganchoCam, feito);
                linha.Add(Centro());
                // The arm runs from the body's centre through points every 0.4 along the rest of
                // the path to the anchor.
                for (float s = feito + 0.4f; s < total; s += 0.4f) linha.Add(Navegacao.PontoEm(_ganchoCam, s));
                linha.Add(_ganchoAncora);
                // The whoosh plays each time t crosses a tenth of a second, for example going from
                // 0.48 to 0.52.
                if ((int)(t * 10f) != (int)((t - dt) * 10f)) Sons.Tocar(Som.Whoosh, new Vector2(_pos.X, _pos.Y), 0.8f, 0.6f);
            }
            else
            {
                // The walk path is cleared and _proxPlano is set to 0, so AndarNovo plans again
                // right away. Returning false lets it walk normally in this same frame.
                _ganchoT0 = -1f;
                _ganchoCam = null;
                _caminhoAndar = null;
                _proxPlano = 0f;
                _ganchoDes?.Esconder();
                Sons.Tocar(Som.Bonk, new Vector2(_pos.X, _pos.Y), 1f, 0.45f);
                Tremer(0.35f, 0.2f);
                Geleia(0.25f);
                return false;
            }
            if (linha.Count >= 2 && _ganchoDes != null)
            {
                // Colours come from the first arm when there is one, and from fixed values
                // otherwise.
                Braco b0 = _bracos.Count > 0 ? _bracos[0] : null;
                Cor32 cor = b0 != null ? b0.Cor : new Cor32(112, 46, 132, 255);
                Cor32 sombra = b0 != null ? b0.Sombra : new Cor32(66, 24, 86, 255);
                // Control points sit at one third and two thirds of the line. The hand direction
                // runs from the third-to-last point to the last one.
                Ps pose = new Ps { Ombro = linha[0], C1 = linha[linha.Count / 3], C2 = linha[2 * linha.Count / 3], Mao = linha[linha.Count - 1], DirMao = (linha[linha.Count - 1] - linha[Math.Max(0, linha.Count - 3)]).Norm(new V2(1f, 0f)), Linha = linha, Escala = 1.3f, Lado = 1, Fechamento = 1f, Virada = 1f, Tensao = 1f, SombraDir = new V2(0.5f, -0.86f).Norm(new V2(0f, -1f)) };
                // z is taken from the line's lowest point, so the whole arm sorts by its lowest
                // part.
                float baixo = linha[0].Y;
                foreach (V2 p in linha) baixo = Math.Min(baixo, p.Y);
                _ganchoDes.Desenhar(Ajustes.Perfil, in pose, baixo / 1000f - 0.0009f, cor, sombra, 1f, 0, 0);
            }
            return true;
        }
        // o trecho já esticado do braço passa por uma porta fechada?
        private static bool PortaNoBraco(Braco b, out V2 onde)
        {
            // Walks the arm's path only up to b.Prog, cutting the last segment short. A door
            // counts if it is closed and its gap centre lies within 0.9 of the gap's larger side
            // from a segment. A door whose IsOpen throws is treated as open, and onde receives the
            // centre of the gap.
            onde = default(V2);
            if (b.Cam == null || b.Cam.Count < 2) return false;
            float feito = 0f;
            for (int k = 1; k < b.Cam.Count && feito < b.Prog; k++)
            {
                V2 a = b.Cam[k - 1];
                V2 z = b.Cam[k];
                float seg = V2.Dist(a, z);
                if (feito + seg > b.Prog) z = V2.Lerp(a, z, (b.Prog - feito) / Math.Max(0.0001f, seg));
                foreach (PlainDoor porta in Portas.Todas())
                {
                    bool aberta = true;
                    try { aberta = porta.IsOpen; } catch { }
                    Vector2 centro, tam;
                    if (!aberta && Portas.Vao(porta, out centro, out tam))
                    {
                        V2 c = new V2(centro.x, centro.y);
                        if (DistSegmento(c, a, z) < Math.Max(tam.x, tam.y) * 0.9f) { onde = c; return true; }
                    }
                }
                feito += seg;
            }
            return false;
        }
        private static bool Atordoar(Braco b, float agora, string porque)
        {
            // Returns false during the cooldown, so callers can tell whether the stun happened. A
            // stun puts the arm in state 5 for 2.5 s, and a new one is possible 5 s later.
            if (agora < b.AtordoaCD) return false;
            b.Estado = 5;
            b.TEstado = agora;
            b.AtordoaAte = agora + 2.5f;
            b.AtordoaCD = agora + 5f;
            Atordoadas++;
            V2 mao = MaoAtual(b);
            Sons.Tocar(Som.Bonk, new Vector2(mao.X, mao.Y), 1f, 0.7f);
            Sons.Tocar(Som.Rugido, new Vector2(_pos.X, _pos.Y), 0.6f, 1.4f);
            Ultimo = "mão do gigante ATORDOADA (" + porque + ")";
            return true;
        }
        // o jogador local bate com a mão aberta e rápida numa mão do gigante
        private static void TapasNasMaos(float agora)
        {
            BracosDoJogador l = Bracos.Local;
            if (l == null || !l.Visivel) return;
            try { if (Absorvido(l.Pc.PlayerId) || Viajando(l.Pc.PlayerId)) return; } catch { return; }
            foreach (RaldeVel.Nucleo.BracoFisica m in new[] { l.E, l.D })
            {
                // The hand must be open and fast: 1.5 for Cobra or 3.2 otherwise, times the scale
                // but at least 0.6. For example, a scale of 0.5 still needs 1.92 for a normal
                // hand.
                if (m.PegadaFechada || m.Vel.Len < (m.Cobra ? 1.5f : 3.2f) * Math.Max(0.6f, l.Escala)) continue;
                for (int k = 0; k < _bracos.Count; k++)
                {
                    Braco b = _bracos[k];
                    // Only arms in states 1, 4 and 6 can be slapped. In state 6 the hand sits at
                    // the tip of the travel line.
                    if (b.Estado != 1 && b.Estado != 4 && b.Estado != 6) continue;
                    V2 mao = b.Estado == 6 ? MaoDoPuxador(b) : MaoAtual(b);
                    // The hit radius is 0.5 times the larger of 0.7 and 1.2 times the scale, so a
                    // scale of 1 gives 0.6.
                    if (V2.Dist(mao, m.Mao) > 0.5f * Math.Max(0.7f, l.Escala * 1.2f) || agora < b.AtordoaCD) continue;
                    Sons.Tocar(Som.Tapa, new Vector2(mao.X, mao.Y), 1f, 0.9f);
                    bool forte = ForcaDoBraco(l.Pc.PlayerId) > 1f;
                    // The owner, or an offline game, applies the slap directly. Other clients send
                    // the arm index and a strong flag to the owner.
                    if (SouDono || !Online) TapaNaMao(k, agora, forte);
                    else
                    {
                        b.AtordoaCD = agora + 1f; // o eco no dono não repete outro som nessa batida
                        Avisar(Rede.Atordoar, (byte)k, mao, (short)(forte ? 1 : 0), true);
                    }
                    // Only one slap is handled per call.
                    return;
                }
            }
        }
        private static void TapaNaMao(int i, float agora, bool forte = false)
        {
            if (i < 0 || i >= _bracos.Count) return;
            Braco b = _bracos[i];
            // The victim is read before Atordoar changes the arm's state to 5.
            byte? vitima = b.Estado == 6 ? b.Puxando : (byte?)null;
            if (!Atordoar(b, agora, forte ? "tapa do braço arrancado" : "tapa")) return;
            // A strong slap stuns for 4.5 s, sets a 6 s cooldown and deals 6 damage.
            if (forte)
            {
                b.AtordoaAte = agora + 4.5f;
                b.AtordoaCD = agora + 6f;
                Dano(6f, "tapa do braço arrancado");
                Tremer(0.15f, 0.08f);
            }
            if (vitima.HasValue) SoltarVitima(vitima.Value, true);
        }
        // a mão de um braço que puxa alguém está na ponta da linha da viagem
        private static V2 MaoDoPuxador(Braco b)
        {
            // Looks for the travel of the player this arm is pulling. If there is none, the
            // shoulder is returned.
            for (int i = 0; i < _viagens.Count; i++)
            {
                Viagem vg = _viagens[i];
                if (vg.Id == b.Puxando && vg.Linha.Count > 0) return vg.Linha[vg.Linha.Count - 1];
            }
            return Ombro(b);
        }
        /// <summary>
        /// Each arm pulling this player goes back to state 0 with no progress or target, and waits
        /// 1.2 before it acts again.
        /// </summary>
        private static void LiberarBracoDe(byte id)
        {
            foreach (Braco b in _bracos)
            {
                if (b.Estado == 6 && b.Puxando == id)
                {
                    b.Estado = 0;
                    b.Prog = 0f;
                    b.Espera = 1.2f;
                    b.Alvo = null;
                }
            }
        }
    }
}
