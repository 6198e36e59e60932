/*
 * Simulates thrown objects and their hits on the giant, applies damage and the death sequence,
 * plays the white-screen explosion and restores the map afterwards, animates purple droplets, and
 * handles incoming network messages. Objetos sends each hit to Dano directly when SouDono is set,
 * or as a Rede.Dano message otherwise. Dano calls Morrer when health reaches zero. Morrer records
 * _explosaoT0, the start time Explosao measures from, and Explosao calls VoltarAoNormal once 0.85
 * s have passed. Remoto receives what Avisar sends and mostly acts only when SouDono and the
 * current _fase fit the message. Limpar puts all shared static state back to the Nada phase.
 */
using System;
using System.Collections.Generic;
using Hazel;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using RaldeVel.Nucleo;

namespace RaldeVel.Jogo
{
    internal static partial class Gigante
    {
        /// <summary>
        /// Handles each object in one of three ways: held by a local hand, held by another player
        /// (DonoRemoto not 255), or moving freely while its squared speed is above 0.0001. Whenever
        /// Go exists, its transform is written at the end.
        /// </summary>
        private static void Objetos(float dt)
        {
            // May be null; an object with a Mao but no local arms then falls through to the
            // remote-owner and free-motion branches.
            BracosDoJogador mao = Bracos.Local;
            // The centre and radius are computed once per frame and shared by the homing and hit
            // tests.
            V2 alvo = Centro();
            float raio = Raio();
            foreach (Objeto o in _objetos)
            {
                // An object whose GameObject is gone is skipped but stays in _objetos.
                if (o.Go == null) continue;
                if (o.Mao != null && mao != null)
                {
                    o.Pos = o.Mao.Mao;
                    // DirMao.Angulo is in radians and is converted to degrees for the Z rotation.
                    o.Giro = o.Mao.DirMao.Angulo * Mathf.Rad2Deg;
                }
                else if (o.DonoRemoto != 255)
                {
                    // na mão de outro jogador: segue a mão dele
                    BracosDoJogador bd = Bracos.DoJogador(o.DonoRemoto);
                    // If the other player's arms are missing or hidden, the object keeps its last
                    // position.
                    if (bd != null && bd.Visivel)
                    {
                        // MaoDRemota chooses that player's D arm over the E arm.
                        BracoFisica p = o.MaoDRemota ? bd.D : bd.E;
                        o.Pos = p.Mao;
                        o.Giro = p.DirMao.Angulo * Mathf.Rad2Deg;
                    }
                    // Velocity is cleared on every frame while the object is held remotely. The
                    // throw speed arrives later through Rede.ObjJogado.
                    o.Vel = V2.Zero;
                }
                else if (o.Vel.Len2 > 0.0001f)
                {
                    V2 passo = o.Vel * dt;
                    // A result below 1 means the path from Pos to Pos+passo is blocked, so the
                    // object bounces instead of moving.
                    if (Interacoes.Paredes.Livre(o.Pos, o.Pos + passo) < 1f)
                    {
                        // Reverses direction and keeps 35% of the speed. For example, (4, 0)
                        // becomes (-1.4, 0), and the object stays put this frame.
                        o.Vel *= -0.35f;
                        passo = V2.Zero;
                        Sons.Tocar(Som.Clank, new Vector2(o.Pos.X, o.Pos.Y), 0.4f, 1.2f);
                    }
                    o.Pos += passo;
                    o.Giro += o.VelGiro * dt;
                    // Homing applies only to aimed objects and only while the fight is Ativo.
                    if (o.Mirado && _fase == Fase.Ativo)
                    {
                        // Speed measured before this frame's damping; the steering and the 1.2
                        // cut-off both use it.
                        float vel = o.Vel.Len;
                        // Unit direction from the object to the giant's centre.
                        V2 pra = (alvo - o.Pos).Norm(o.Vel.Norm(new V2(1, 0)));
                        // Blends the current heading toward the target with factor min(1, 5·dt),
                        // which is about 0.083 at 60 fps, then rescales to the old speed so only
                        // the direction changes. Below speed 0.5 there is no steering.
                        if (vel > 0.5f) o.Vel = (V2.Lerp(o.Vel / vel, pra, Math.Min(1f, dt * 5f))).Norm(pra) * vel;
                        // Aimed objects lose speed slowly: after 1 s they keep exp(-0.45) ≈ 64%,
                        // against exp(-1.3) ≈ 27% for unaimed ones.
                        o.Vel *= (float)Math.Exp(-0.45f * dt);
                        // Aiming ends once the object slows below 1.2.
                        if (vel < 1.2f) o.Mirado = false;
                    }
                    else
                        o.Vel *= (float)Math.Exp(-1.3f * dt);
                    // Spin always decays at the faster rate, whether the object is aimed or not.
                    o.VelGiro *= (float)Math.Exp(-1.3f * dt);

                    // Speed after damping; the hit test and the rebound use this value.
                    float velNova = o.Vel.Len;
                    // A hit needs an active fight, a thrown object, speed above 1.1, a distance
                    // within 1.1× the radius, and at least 0.6 s of unscaled time since this
                    // object's last hit.
                    if (_fase == Fase.Ativo && o.Jogado && velNova > 1.1f
                        && V2.Dist(o.Pos, alvo) < raio * 1.1f
                        && Time.unscaledTime - o.UltimoAcerto > 0.6f)
                    {
                        o.UltimoAcerto = Time.unscaledTime;
                        // Damage is mass × min(speed, 14) × 1.7. Mass 2 at speed 10 gives 34.
                        // Speed is capped at 14, so mass 1 deals at most 23.8.
                        float quanto = o.Massa * Math.Min(velNova, 14f) * 1.7f;
                        // An aimed hit deals at least 8 and ends the aiming.
                        if (o.Mirado) { quanto = Math.Max(quanto, 8f); o.Mirado = false; }
                        // Objects marked DoOutro were thrown by another player (set in Remoto).
                        // Here they cause effects but no damage.
                        if (!o.DoOutro)
                        {
                            // Non-owners send the amount ×10 in a short capped at 30000, and the
                            // owner divides by 10 on receipt. For example, 34 becomes 340 and then
                            // 34.0, with 0.1 precision and a ceiling of 3000.
                            if (SouDono) Dano(quanto, o.Nome);
                            else Avisar(Rede.Dano, 0, V2.Zero, (short)Math.Min(30000, quanto * 10f), true);
                        }
                        Acertos++;
                        // The rebound points outward from the centre, and the object leaves at 35%
                        // of its impact speed.
                        V2 reco = (o.Pos - alvo).Norm(new V2(0, 1));
                        o.Vel = reco * (velNova * 0.35f);
                        // Droplets spawn on the struck side at 0.8× the radius; a mass-2 object
                        // makes 4 + 4 = 8.
                        Gotas(alvo + reco * raio * 0.8f, 4 + (int)(o.Massa * 2f));
                        Sons.Tocar(Som.Tapa, new Vector2(o.Pos.X, o.Pos.Y), 1f, 0.5f);
                        Sons.Tocar(Som.Rugido, new Vector2(o.Pos.X, o.Pos.Y), 0.8f, 1.3f);
                        Tremer(0.2f, 0.12f + 0.03f * o.Massa);
                    }
                }
                // Z is derived from Y, so depth follows vertical position. The −0.0008 offset
                // places the object just behind droplets (−0.001) at the same Y.
                o.Go.transform.position = new Vector3(o.Pos.X, o.Pos.Y, o.Pos.Y / 1000f - 0.0008f);
                o.Go.transform.localEulerAngles = new Vector3(0, 0, o.Giro);
                o.Go.transform.localScale = o.Escala;
            }
        }

        /// <summary>
        /// Does nothing outside the Ativo phase or for amounts ≤ 0. Once Morrer sets Morto, later
        /// hits are ignored.
        /// </summary>
        public static void Dano(float quanto, string deQue)
        {
            if (_fase != Fase.Ativo || quanto <= 0f) return;
            // Wobble strength is 0.06 + 0.004·quanto, capped at 0.25. Damage 10 gives 0.10, and
            // anything from 47.5 up reaches the cap.
            Geleia(Math.Min(0.25f, 0.06f + quanto * 0.004f));
            _vida = Math.Max(0f, _vida - quanto);
            DanoTotal += quanto;
            Ultimo = "dano " + quanto.ToString("0") + " (" + deQue + "): vida " + _vida.ToString("0") + "/" + _vidaMax.ToString("0");
            // The owner broadcasts every change reliably, so other clients can mirror health
            // through Rede.Vida.
            if (Online && SouDono) MandarVida(garantido: true);
            if (_vida <= 0f)
            {
                // Other clients run their own Morrer when this arrives (see the Rede.Morreu case).
                if (Online && SouDono) Avisar(Rede.Morreu, 0, V2.Zero, 0, garantido: true);
                Morrer();
            }
        }

        private static void Morrer()
        {
            // todo mundo de dentro sai pela explosão
            foreach (Braco d in _bracos) Encaixar(d, false, 0f);
            // Setting Morto here makes Dano return early and makes Remoto ignore Rede.Braco
            // updates.
            _fase = Fase.Morto;
            Musica.Parar(true);
            V2 centro = Centro();
            Gotas(centro, 70);
            Sons.Tocar(Som.Rugido, new Vector2(centro.X, centro.Y), 1.2f, 0.5f);
            Sons.Tocar(Som.Bonk, new Vector2(centro.X, centro.Y), 1.2f, 0.4f);
            Sons.Tocar(Som.Plop, new Vector2(centro.X, centro.Y), 1.2f, 0.35f);
            Tremer(1.2f, 0.7f);
            // Starts the clock Explosao reads. Clearing _normalizado lets VoltarAoNormal run
            // exactly once for this death.
            _explosaoT0 = Time.unscaledTime;
            _normalizado = false;
            Soltos();
            foreach (Braco b in _bracos)
            {
                // Each arm's three destroy calls share one try, so an exception skips that arm's
                // remaining pieces.
                try { b.Des.Destruir(); b.DesA.Destruir(); b.DesP.Destruir(); } catch { }
            }
            _bracos.Clear();
            foreach (Perna p in _pernas)
            {
                try { p.Des.Destruir(); } catch { }
            }
            _pernas.Clear();
            // The body is only hidden; Limpar later destroys the root it belongs to.
            if (_corpo != null) _corpo.gameObject.SetActive(false);
            Ultimo = "O PARASITA GIGANTE MORREU: todo mundo de dentro está livre";
        }

        private static void Explosao(float agora)
        {
            // Seconds since death; this drives every stage below.
            float t = agora - _explosaoT0;
            // o branco da explosão
            HudManager hud = null;
            // HUD access is guarded. Without a HUD the white overlay is skipped, but droplets, the
            // restore and the ending still run.
            try { if (DestroyableSingleton<HudManager>.InstanceExists) hud = DestroyableSingleton<HudManager>.Instance; } catch { }
            if (hud != null && hud.UICamera != null)
            {
                // The overlay is created lazily on the first frame the HUD is available. It is
                // parented to the HUD, which puts it on the HUD's layer.
                if (_branco == null)
                {
                    _branco = new GameObject("RaldeVel_explosao");
                    _branco.layer = hud.gameObject.layer;
                    _branco.transform.SetParent(hud.transform, false);
                    _brancoSr = PoraoArte.Peca(_branco.transform, "branco", PoraoArte.Quadrado(), Vector3.zero, 1f, 0f);
                    _brancoSr.gameObject.layer = _branco.layer;
                    _brancoSr.sortingOrder = 1000;
                }
                Camera cam = hud.UICamera;
                // Height is 2.2× the orthographic size, a 10% margin over the visible 2× size.
                // Width adds the aspect ratio (at least 1) and another 10%. For size 3 and 16:9
                // this gives 6.6 by about 12.9.
                float alt = cam.orthographicSize * 2.2f, larg = alt * Math.Max(1f, cam.aspect) * 1.1f;
                // Placed 2 units in Z from the HUD and centred on the UI camera.
                _branco.transform.position = new Vector3(cam.transform.position.x, cam.transform.position.y, hud.transform.position.z - 2f);
                _brancoSr.transform.localScale = new Vector3(larg, alt, 1f);
                // Opacity rises smoothly from 0 to 1 over ExplodeAte, holds at 1 until BrancoAte,
                // then fades out over 1.4 s. Values outside 0–1 are clamped below.
                float forca = t < ExplodeAte ? M.Suave(t / ExplodeAte) : (t < BrancoAte ? 1f : 1f - M.Suave((t - BrancoAte) / 1.4f));
                float f = M.Clamp01(t / ExplodeAte);
                // The green channel rises from 0.85 to 1 during the blast, so the tint moves from
                // pinkish toward pure white.
                _brancoSr.color = new Color(1f, 0.85f + 0.15f * f, 1f, M.Clamp01(forca));
            }
            // A burst spawns each time t × 12 crosses an integer between frames. This gives
            // 12 bursts per second whatever the frame rate.
            if (t < ExplodeAte && (int)(t * 12f) != (int)((t - Time.deltaTime) * 12f))
                Gotas(Centro() + new V2((float)Math.Sin(t * 40) * 1.5f, (float)Math.Cos(t * 33)), 6);
            // normaliza o mundo por trás do branco
            if (t >= 0.85f && !_normalizado)
            {
                // The flag ensures the map is restored once, while the screen is still white.
                _normalizado = true;
                VoltarAoNormal();
            }
            // After SomeAte the overlay is destroyed. _explosaoT0 = -1 marks that no explosion is
            // running, the same value Limpar sets.
            if (t >= SomeAte)
            {
                _explosaoT0 = -1f;
                try { if (_branco != null) UnityEngine.Object.Destroy(_branco); } catch { }
                _branco = null;
                Ultimo = "O PARASITA GIGANTE EXPLODIU: tudo voltou ao normal";
            }
        }

        /// <summary>
        /// Undoes the giant's changes to the map: debris, cracks, the button, decorations and their
        /// colliders, vent covers, thrown objects, pieces, droplets, the crater, locked doors and
        /// the shadow quad.
        /// </summary>
        private static void VoltarAoNormal()
        {
            TirarEntulhos();
            try { Rachaduras.Limpar(); } catch { }
            ConsertarBotao();
            Descolar();
            foreach (Braco d in _bracos) Encaixar(d, false, 0f);
            foreach (EnfeiteDoMapa enf in _enfeitesDoMapa)
            {
                // Only decorations that were actually removed are restored.
                if (!enf.Tirado) continue;
                try { if (enf.Sr != null) enf.Sr.enabled = true; } catch { }
                foreach (Collider2D c in enf.Desligados)
                    try { if (c != null) c.enabled = true; } catch { }
                // Clears the saved colliders so a later removal records a fresh set.
                enf.Desligados.Clear();
                enf.Tirado = false;
            }
            foreach (Vent v in _ventsSemTampa) try { if (v != null && v.myRend != null) v.myRend.enabled = true; } catch { }
            _ventsSemTampa.Clear();
            _tampasArrancadas.Clear();
            // Objects are destroyed here instead of returning to their spots; the list is emptied
            // right after.
            foreach (Objeto o in _objetos) try { if (o.Go != null) UnityEngine.Object.Destroy(o.Go); } catch { }
            _objetos.Clear();
            foreach (Pedaco p in _pedacos) { try { p.Des.Destruir(); p.Contorno?.Destruir(); } catch { } }
            _pedacos.Clear();
            AbrirAsDaLuta();
            TirarAlavancas();
            ZerarBonus();
            _pedrasIniciais = false;
            foreach (var g in _gotas) try { if (g.Item1 != null) UnityEngine.Object.Destroy(g.Item1.gameObject); } catch { }
            _gotas.Clear();
            try { if (_crateraSr != null) _crateraSr.gameObject.SetActive(false); } catch { }
            // só as portas que ELE fechou (na luta e no arrombo) abrem de volta
            foreach (nint p in new List<nint>(_trancadas.Keys))
            {
                // Each saved native pointer is matched against every door, which costs keys ×
                // doors comparisons.
                foreach (PlainDoor d in Portas.Todas())
                    if (d.Pointer == p) { try { d.SetDoorway(true); } catch { } }
            }
            // Doors closed by anything other than this code are never touched, because only
            // pointers in _trancadas are reopened.
            _trancadas.Clear();
            // Turns the shadow back on only if Sombra itself turned it off.
            Sombra(liga: true);
        }

        /// <summary>
        /// Spawns up to n droplets, but never more than 80 alive in total; any beyond that limit
        /// are silently dropped. Nothing spawns without _raiz.
        /// </summary>
        private static void Gotas(V2 onde, int n)
        {
            if (_raiz == null) return;
            // The seed comes from the position and the current droplet count. For example, (2.5,
            // 1) with 10 droplets gives 250 + 31 + 10 = 291.
            System.Random rnd = new System.Random((int)(onde.X * 100 + onde.Y * 31 + _gotas.Count));
            for (int i = 0; i < n && _gotas.Count < 80; i++)
            {
                SpriteRenderer sr = PoraoArte.Peca(_raiz.transform, "gota", PoraoArte.Brilho(),
                    new Vector3(onde.X, onde.Y, onde.Y / 1000f - 0.001f), 0.25f + (float)rnd.NextDouble() * 0.2f, 0f);
                sr.color = new Color(0.5f, 0.2f, 0.55f, 1);
                float a = (float)(rnd.NextDouble() * Math.PI * 2);
                // Launch speed is between 1.2 and 3.4 in a random direction, with +1 added upward,
                // so most droplets arc up first.
                float v = 1.2f + (float)rnd.NextDouble() * 2.2f;
                // The tuple holds the renderer, origin, launch velocity and spawn time that
                // AndarGotas reads back.
                _gotas.Add((sr, onde, new V2((float)Math.Cos(a) * v, (float)Math.Sin(a) * v + 1f), Time.unscaledTime));
            }
        }

        /// <summary>
        /// Runs backwards so RemoveAt does not skip the next entry.
        /// </summary>
        private static void AndarGotas()
        {
            float agora = Time.unscaledTime;
            for (int i = _gotas.Count - 1; i >= 0; i--)
            {
                var g = _gotas[i];
                float t = agora - g.Item4;
                // Droplets whose renderer was destroyed elsewhere are dropped from the list.
                if (g.Item1 == null) { _gotas.RemoveAt(i); continue; }
                float te = Math.Min(t, 0.55f);
                // Motion is a parabola, p0 + v·t − 3.2·t², frozen once t reaches 0.55.
                V2 p = g.Item2 + g.Item3 * te + new V2(0, -3.2f * te * te);
                // After landing, the Z offset flips from −0.001 to +0.001, which moves the splat
                // behind things at the same height.
                g.Item1.transform.position = new Vector3(p.X, p.Y, p.Y / 1000f + (t > 0.55f ? 0.001f : -0.001f));
                // Opacity is 1 in flight, then drops to 0.8 and fades linearly over 20 s. At t =
                // 10.55 it is 0.4, and it reaches 0 at t = 20.55, when the droplet is destroyed.
                float forca = t < 0.55f ? 1f : Math.Max(0f, 1f - (t - 0.55f) / 20f) * 0.8f;
                g.Item1.color = new Color(0.5f, 0.2f, 0.55f, forca);
                if (forca <= 0f) { UnityEngine.Object.Destroy(g.Item1.gameObject); _gotas.RemoveAt(i); }
            }
        }

        // --- bloqueios durante a luta --------------------------------------

        private static void Bloquear()
        {
            // Closes the emergency-meeting minigame if it is open, and puts the knife away if it
            // is drawn; errors are swallowed.
            try
            {
                Minigame m = Minigame.Instance;
                if (m != null && m.TryCast<EmergencyMinigame>() != null)
                {
                    m.Close();
                    Ultimo = "botão de emergência bloqueado (o gigante está solto)";
                }
            }
            catch { }
            // Alternar is only called while the knife is out, so here it always toggles it off.
            if (Faca.Sacada) { try { Faca.Alternar(); } catch { } }
        }

        private static void Sombra(bool liga)
        {
            try
            {
                MeshRenderer q = DestroyableSingleton<HudManager>.InstanceExists ? DestroyableSingleton<HudManager>.Instance.ShadowQuad : null;
                if (q == null) return;
                // _sombraDesligada records that this code hid the quad. A quad hidden by something
                // else stays hidden when liga is true.
                if (!liga && q.gameObject.activeSelf) { q.gameObject.SetActive(false); _sombraDesligada = true; }
                else if (liga && _sombraDesligada) { q.gameObject.SetActive(true); _sombraDesligada = false; }
            }
            catch { }
        }

        // --- rede ------------------------------------------------------------

        private static void MandarVida(bool garantido)
        {
            // Sets the next periodic send one second ahead; the values are divided by 100 here and
            // multiplied back in the Rede.Vida case.
            _proxVidaRede = Time.unscaledTime + 1f;
            Avisar(Rede.Vida, 0, new V2(_vida / 100f, _vidaMax / 100f), 0, garantido);
        }

        private static void MorrerPeloGigante(PlayerControl pc)
        {
            try
            {
                // Players without data, or already dead, are left alone.
                if (pc.Data == null || pc.Data.IsDead) return;
                // The extra bridge notice is sent only for the local player's own character.
                if (RedeBracos.Online && pc.AmOwner && RedeBracos.Transporte.PelaPonte) PonteCelular.Morri();
                // Exceptions are reported through Ultimo instead of being thrown.
                pc.Exiled();
                MortosPeloGigante++;
            }
            catch (Exception e) { Ultimo = "morrer pelo gigante: " + e.Message; }
        }

        /// <summary>
        /// Returns the position of this door in AllDoors by native pointer, or -1 when it is not
        /// found or on failure.
        /// </summary>
        private static int IndiceDaPorta(PlainDoor p)
        {
            try
            {
                Il2CppReferenceArray<OpenableDoor> portas = ShipStatus.Instance.AllDoors;
                for (int i = 0; i < portas.Length; i++)
                    if (portas[i] != null && portas[i].Pointer == p.Pointer) return i;
            }
            catch { }
            return -1;
        }

        private static PlainDoor PortaPorIndice(int i)
        {
            try
            {
                Il2CppReferenceArray<OpenableDoor> portas = ShipStatus.Instance.AllDoors;
                // Returns null for an out-of-range index or a door that is not a PlainDoor.
                // Indices travel as a byte, so only doors 0–255 can be addressed.
                if (i >= 0 && i < portas.Length && portas[i] != null) return portas[i].TryCast<PlainDoor>();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Every message bumps Recebidos before the switch, even if the case then ignores it.
        /// </summary>
        public static void Remoto(byte sub, byte alvo, V2 v, short c, byte quem)
        {
            Recebidos++;
            switch ((Rede)sub)
            {
                case Rede.PedirSoltar:
                    // A request is honoured only by the owner, before any fight, once Porao.Pronto
                    // is set.
                    if (SouDono && _fase == Fase.Nada && Porao.Pronto)
                    {
                        SoltarAgora(V2.Zero, 0, 0f);
                        Ultimo = "o " + quem + " soltou o gigante (pedido)";
                    }
                    break;
                case Rede.Soltar:
                    // Non-owners start the fight with the owner's position, index and value.
                    if (!SouDono && _fase == Fase.Nada) SoltarAgora(v, alvo, c);
                    break;
                case Rede.Vida:
                    if (!SouDono && _fase != Fase.Nada)
                    {
                        _vida = v.X * 100f;
                        // Restores the ×100 scale, with a floor of 1 on maximum health.
                        _vidaMax = Math.Max(1f, v.Y * 100f);
                    }
                    break;
                case Rede.Pos:
                    if (!SouDono) _posRede = v;
                    break;
                case Rede.Braco:
                    if (!SouDono && _fase != Fase.Nada && _fase != Fase.Morto)
                    {
                        while (_bracos.Count <= alvo && _bracos.Count < 40) NovoBraco(_bracos.Count, 255);
                        if (alvo < _bracos.Count)
                        {
                            Braco b = _bracos[alvo];
                            // c packs the state in bits 0–3, the duct flag in bit 4 and VentT+1
                            // from bit 8. For example, 786 (0x312) gives state 2, duct true and
                            // VentT 2.
                            b.Estado = c & 15;
                            b.PorDuto = (c & 16) != 0;
                            b.VentT = (c >> 8) - 1;
                            b.MaoRede = v;
                            // Any state other than 6 clears Puxando back to 255.
                            if (b.Estado != 6) b.Puxando = 255;
                        }
                    }
                    break;
                case Rede.Pego:
                    if (!SouDono) MarcarBracoQuePuxa(alvo);
                    // Applies in every phase except Nada, with default colours.
                    if (_fase != Fase.Nada) Pego(alvo, false, new Color32(), new Color32());
                    break;
                case Rede.Atordoar:
                    if (SouDono && _fase == Fase.Ativo) TapaNaMao(alvo, Time.unscaledTime, c == 1);
                    break;
                case Rede.Soltou:
                    // The second argument is true only on the owner when c is 1.
                    if (_fase != Fase.Nada) SoltarVitima(alvo, SouDono && c == 1);
                    break;
                case Rede.Racha:
                    if (!SouDono && _fase == Fase.Ativo) Rachaduras.Nova(alvo, v);
                    break;
                case Rede.Engolido:
                    if (_fase != Fase.Nada) EngolidoRemoto(alvo);
                    break;
                case Rede.Dano:
                    if (SouDono) Dano(c / 10f, "arremesso do " + quem);
                    break;
                case Rede.Morreu:
                    // Only a running fight or cutscene reacts, so a repeated message after Morto
                    // does nothing.
                    if (!SouDono && (_fase == Fase.Ativo || _fase == Fase.Cena)) { _vida = 0f; Morrer(); }
                    break;
                case Rede.Porta:
                {
                    PlainDoor p = PortaPorIndice(alvo);
                    if (p != null)
                    {
                        try
                        {
                            // c = 1 locks the door and records it as closed in the fight. Any
                            // other value opens it and drops it from both sets. Ultimo is set even
                            // if SetDoorway throws.
                            if (c == 1) { p.SetDoorway(false); _fechadasNaLuta.Add(p.Pointer); }
                            else { p.SetDoorway(true); _trancadas.Remove(p.Pointer); _fechadasNaLuta.Remove(p.Pointer); }
                        }
                        catch { }
                        Ultimo = "o " + quem + (c == 1 ? " trancou" : " destrancou") + " uma porta";
                    }
                    break;
                }
                case Rede.Corte:
                    // c carries hundredths.
                    if (!SouDono) CortarRemoto(alvo, v, c / 100f);
                    break;
                case Rede.PortasAgora:
                    // Reinterprets the 16 bits as unsigned, so -1 becomes 65535.
                    if (!SouDono) AcertarPortas(alvo, (ushort)c);
                    break;
                case Rede.ObjPego:
                {
                    // o objeto livre mais perto passa para a mão de quem pegou
                    Objeto escolhido = null;
                    // Picks the nearest object within 0.7 units of v that no one holds.
                    float melhor = 0.7f;
                    foreach (Objeto o in _objetos)
                    {
                        if (o.Mao != null || o.DonoRemoto != 255) continue;
                        float d = V2.Dist(o.Pos, v);
                        if (d < melhor) { melhor = d; escolhido = o; }
                    }
                    if (escolhido != null)
                    {
                        escolhido.DonoRemoto = alvo;
                        escolhido.MaoDRemota = (c == 1);
                        escolhido.Vel = V2.Zero;
                        ObjetosDeOutros++;
                    }
                    break;
                }
                case Rede.Regras:
                    RegrasDaSala.Remoto(alvo, v, c, quem);
                    break;
                case Rede.ParasitaPos:
                    Parasitas.RemotoPos(alvo, v, c);
                    break;
                case Rede.ParasitaPegou:
                    // Only the low byte of c is used.
                    Parasitas.RemotoPegou(alvo, (byte)(c & 0xFF));
                    break;
                case Rede.ParasitaTapa:
                    Parasitas.RemotoTapa(alvo, v);
                    break;
                case Rede.ParasitaSoltou:
                    Parasitas.RemotoSoltou(alvo, (byte)(c & 0xFF));
                    break;
                case Rede.ObjJogado:
                    // Releases the first object held by that player with the received velocity and
                    // stops searching.
                    foreach (Objeto o in _objetos)
                        if (o.DonoRemoto == alvo)
                        {
                            o.DonoRemoto = 255;
                            o.Vel = v;
                            o.Jogado = true;
                            o.Mirado = (c & 1) != 0;
                            o.DoOutro = true;
                            // Spin opposes the horizontal direction at 240 + 60·speed degrees per
                            // second. For v = (3, 4) that is −540, and the whoosh volume is 0.85.
                            o.VelGiro = (v.X >= 0 ? -1f : 1f) * (240f + 60f * v.Len);
                            Sons.Tocar(Som.Whoosh, new Vector2(o.Pos.X, o.Pos.Y), 0.6f + 0.05f * v.Len, 1f);
                            break;
                        }
                    break;
                case Rede.Buff:
                    AbsorverRemoto(alvo, v, c / 100f);
                    break;
                case Rede.Decoracao:
                {
                    // The list is refreshed first; the nearest decoration not yet removed within
                    // 0.35 units is taken.
                    ListarEnfeites();
                    EnfeiteDoMapa pec = null;
                    float melhor = 0.35f;
                    foreach (EnfeiteDoMapa e in _enfeitesDoMapa)
                    {
                        if (e.Tirado) continue;
                        float d = V2.Dist(e.Centro, v);
                        if (d < melhor) { melhor = d; pec = e; }
                    }
                    if (pec != null) ArrancarEnfeite(pec, null, avisar: false, donoRemoto: quem, maoD: c == 1);
                    break;
                }
                case Rede.Tampa:
                    try
                    {
                        // Hides the cover of the vent with this id and, when a sprite and _raiz
                        // exist, spawns it as an object held by the sender.
                        foreach (Vent dv in ShipStatus.Instance.AllVents)
                            if (dv != null && dv.Id == alvo)
                            {
                                _tampasArrancadas.Add(dv.Pointer);
                                Sprite cano = dv.myRend != null ? dv.myRend.sprite : null;
                                if (dv.myRend != null) dv.myRend.enabled = false;
                                _ventsSemTampa.Add(dv);
                                if (cano != null && _raiz != null)
                                {
                                    Objeto t = NovoObjeto(cano, v, 2.4f, "a tampa do duto");
                                    t.DonoRemoto = quem;
                                    t.MaoDRemota = c == 1;
                                    t.DoOutro = true;
                                }
                            }
                    }
                    catch { }
                    break;
            }
        }

        // --- tudo fica como estava -------------------------------------------

        public static void Limpar()
        {
            // The camera offset is restored only if this code changed it.
            if (_camMexida)
            {
                try
                {
                    FollowerCamera fc = Camera.main != null ? Camera.main.GetComponent<FollowerCamera>() : null;
                    if (fc != null) fc.Offset = _camAntes;
                }
                catch { }
            }
            Sombra(liga: true);
            TirarEntulhos();
            try { Luta.Acabar(); } catch { }
            ConsertarBotao();
            Descolar();
            _forma = 1f;
            // The overlay is destroyed here too, so a reset in the middle of an explosion leaves
            // nothing behind.
            try { if (_branco != null) UnityEngine.Object.Destroy(_branco); } catch { }
            _branco = null;
            _explosaoT0 = -1f;
            _ventsSemTampa.Clear();
            Musica.Parar(false);
            foreach (Braco b in _bracos) { try { b.Des.Destruir(); b.DesA.Destruir(); b.DesP.Destruir(); } catch { } }
            foreach (Perna p in _pernas) { try { p.Des.Destruir(); } catch { } }
            foreach (Pedaco q in _pedacos) { try { q.Des.Destruir(); q.Contorno?.Destruir(); } catch { } }
            AbrirAsDaLuta();
            TirarAlavancas();
            ZerarBonus();
            _pedrasIniciais = false;
            LimparViagens();
            // Destroying the root also removes any of its children still alive, such as droplets.
            try { if (_raiz != null) UnityEngine.Object.Destroy(_raiz); } catch { }
            try { if (_barra != null) UnityEngine.Object.Destroy(_barra); } catch { }
            _bracos.Clear();
            _pernas.Clear();
            _pedacos.Clear();
            _objetos.Clear();
            _gotas.Clear();
            _tampasArrancadas.Clear();
            _trancadas.Clear();
            _portaAntes.Clear();
            _antes.Clear();
            _bichinhos.Clear();
            _enfeitesDoMapa.Clear();
            _enfeitesDoNavio = IntPtr.Zero;
            _raiz = null;
            _barra = null;
            _corpo = null;
            _crateraSr = null;
            _caminhoAndar = null;
            // Every list, pointer and counter returns to its initial value, leaving the Nada phase
            // ready for a new fight.
            _fase = Fase.Nada;
            _usado = false;
            _navio = IntPtr.Zero;
            _camMexida = false;
            ForcarLiberado = false;
            _fechouPorao = false;
            _liquido = 0f;
            _subida = 0f;
            _posRede = V2.Zero;
            MortosPeloGigante = Mandados = Recebidos = 0;
            Navegacao.Limpar();
        }

        // pontes para as outras partes da mod
        public static V2 Cratera { get { return _cratera; } }
        /// <summary>
        /// Exposes the private Centro() to other classes.
        /// </summary>
        internal static V2 CentroPub { get { return Centro(); } }
        /// <summary>
        /// Reports whether Viajando is true for this player id.
        /// </summary>
        public static bool SendoLevado(byte id) { return Viajando(id); }
        /// <summary>
        /// Seconds of unscaled time since _t0.
        /// </summary>
        internal static float TempoDaCena { get { return Time.unscaledTime - _t0; } }
        /// <summary>
        /// Counts the arm entries currently in the list; Morrer and Limpar reset it to zero.
        /// </summary>
        public static int NumBracos { get { return _bracos.Count; } }
    }
}
