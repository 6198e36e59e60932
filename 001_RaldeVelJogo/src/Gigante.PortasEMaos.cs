// O gigante, o boss do mapa.

using System;
using System.Collections.Generic;
using RaldeVel.Nucleo;
using InnerNet;
using UnityEngine;

namespace RaldeVel.Jogo
{
    internal static partial class Gigante
    {
        // Manda o estado de um braço só quando muda (ou de tempos em tempos enquanto ele anda).
        private static void MandarBraco(Braco b, float agora)
        {
            // A state change is detected by comparing against the last state actually sent, not
            // the previous frame's state, so a change that happens and reverts between two sends
            // is never transmitted.
            bool mudou = b.Estado != b.EstadoMandado;
            if (!mudou)
            {
                // With no change, states 0, 5 and 6 are never resent; any other state is refreshed
                // at most once per 0.2 s, as set by ProxRede below.
                if (b.Estado == 0 || b.Estado == 5 || b.Estado == 6 || agora < b.ProxRede)
                {
                    return;
                }
            }
            // The timer is moved forward on every send, including a real change, so a change also
            // delays the next periodic refresh by 0.2 s.
            b.ProxRede = agora + 0.2f;
            b.EstadoMandado = b.Estado;
            // The hand is the last point of Linha; with an empty line the giant's own position
            // _pos is sent instead.
            var mao = b.Linha.Count > 0 ? b.Linha[b.Linha.Count - 1] : _pos;
            // Packing: bits 0–3 hold Estado (masked with 15), bit 4 is the vent flag, and bits 8
            // and up hold VentT + 1, so VentT = -1 becomes 0. Example: VentT 2, PorDuto true,
            // Estado 4 gives (3 << 8) | 16 | 4 = 788.
            int dados = ((b.VentT + 1) << 8) | (b.PorDuto ? 16 : 0) | (b.Estado & 15);
            // The arm is identified by its index in _bracos, cast to byte. The last argument is
            // true only for a real state change and false for a periodic refresh.
            Avisar(Rede.Braco, (byte)_bracos.IndexOf(b), mao, (short)dados, mudou);
        }

        // Quem não é o dono segue a mão que o host mandou.
        private static void SeguirHost(Braco b, float agora)
        {
            // State 0 keeps whatever copy of the path is already there and does no work.
            if (b.Estado == 0)
            {
                return;
            }
            // A new path is searched when there is none, when the host's hand has moved more than
            // 0.5 from where the current path ends, or every 0.6 s regardless.
            if (b.Cam == null || V2.Dist(b.FimDoCaminho, b.MaoRede) > 0.5f || agora >= b.ProxCaminho)
            {
                // The timer is set before the search, so a failed search also waits 0.6 s before
                // retrying.
                b.ProxCaminho = agora + 0.6f;
                float comp;
                var cam = Navegacao.Caminho(BaseB(b), b.MaoRede, out comp, 7000, 6, true);
                // A failed search keeps the previous path and its end point, so the copy keeps
                // showing the old arm rather than nothing.
                if (cam != null)
                {
                    b.Cam = cam;
                    b.FimDoCaminho = b.MaoRede;
                }
                if (b.PorDuto)
                {
                    // The vent nearest the giant with kind VentT is chosen. When none is found
                    // (duto < 0), CamA is cleared.
                    int duto = DutoMaisPerto(_pos, b.VentT);
                    b.VentG = duto;
                    b.CamA = duto >= 0 ? Navegacao.Caminho(Ombro(b), PosDoDuto(duto), out comp, 7000, 6, true) : null;
                }
            }
            // Progress is set to the full path length, so the follower's copy always shows the
            // whole path at once.
            b.Prog = Navegacao.Comprimento(b.Cam);
        }

        public static void Trancar()
        {
            var me = PlayerControl.LocalPlayer;
            // Outside the fight, or with no local player, the button does nothing.
            if (me == null || !Lutando)
            {
                return;
            }

            // Botão na parede (ou no console)? Aí o aperto vale é para ele.
            try
            {
                // A lever or console under the button takes the press. An exception there is
                // swallowed, so it falls through to the door logic.
                if (BotaoNaAlavanca())
                {
                    return;
                }
            }
            catch
            {
            }

            Vector2 a, b;
            var porta = Portas.MaisPerto(me.GetTruePosition(), out a, out b);
            // Distance is measured to point a returned by Portas.MaisPerto. The 2.2 limit must
            // match PortaPerto, or the button would show without acting.
            if (porta == null || Vector2.Distance(a, me.GetTruePosition()) > 2.2f)
            {
                Ultimo = "porta: nenhuma perto";
                return;
            }
            // If IsOpen throws, the door is treated as open and the press tries to close it.
            bool aberta = true;
            try
            {
                aberta = porta.IsOpen;
            }
            catch
            {
            }
            try
            {
                if (aberta)
                {
                    porta.SetDoorway(false);
                    // Doors closed by a player are remembered in _fechadasNaLuta.
                    _fechadasNaLuta.Add(porta.Pointer);
                    Ultimo = "trancou a porta";
                }
                else
                {
                    porta.SetDoorway(true);
                    // Opening a door by hand also drops it from _trancadas, so the timed reopen in
                    // Portas_ no longer applies to it.
                    _trancadas.Remove(porta.Pointer);
                    Ultimo = "destrancou a porta";
                }

                // Manda pra todo mundo escutar.
                var io = IndiceDaPorta(porta);
                if (Online && io >= 0)
                {
                    // The value sent is the state before the toggle: 1 means the door was open and
                    // is now closed.
                    Avisar(Rede.Porta, (byte)io, V2.Zero, (short)(aberta ? 1 : 0), true);
                }
            }
            catch (Exception ex)
            {
                Ultimo = "porta: " + ex.Message;
            }
        }

        // Para o botão: só "abrir/fechar": para qualquer porta perto de mim.
        public static bool PortaPerto()
        {
            var me = PlayerControl.LocalPlayer;
            // Absorbed or travelling players see no door button, although Trancar itself does not
            // check these two cases.
            if (me == null || !Lutando || Absorvido(me.PlayerId) || Viajando(me.PlayerId))
            {
                return false;
            }
            Vector2 a, b;
            return Portas.MaisPerto(me.GetTruePosition(), out a, out b) != null &&
                   Vector2.Distance(a, me.GetTruePosition()) <= 2.2f;
        }

        private static void Portas_(float agora)
        {
            // Reabrir as que trancamos.
            var destr = new List<nint>();
            // Expired keys are collected first because removing from a dictionary while
            // enumerating it throws.
            foreach (var kv in _trancadas)
            {
                if (agora >= kv.Value)
                {
                    destr.Add(kv.Key);
                }
            }
            foreach (var p in Portas.Todas())
            {
                bool aberta = true;
                try
                {
                    aberta = p.IsOpen;
                }
                catch
                {
                    // A door whose IsOpen throws is skipped entirely, and is not recorded in
                    // _portaAntes for that frame.
                    continue;
                }
                if (destr.Contains(p.Pointer))
                {
                    try
                    {
                        // An expired door is forced open even if SetDoorway throws. It is then
                        // dropped from _trancadas and treated as open, so it cannot trigger a cut
                        // this frame.
                        p.SetDoorway(true);
                    }
                    catch
                    {
                    }
                    _trancadas.Remove(p.Pointer);
                    aberta = true;
                }

                // Fechou agora? Corta os braços que ela passar por cima (se eu for o dono).
                bool antes;
                // "Just closed" means it was open last frame or had never been seen. A door first
                // seen already closed therefore also counts as a fresh closing.
                var fechou = !_portaAntes.TryGetValue(p.Pointer, out antes) || antes;
                _portaAntes[p.Pointer] = aberta;
                // Only the owner cuts. Other clients get the result through Rede.Corte and
                // CortarRemoto.
                if (fechou && !aberta && SouDono)
                {
                    Cortar(p, agora);
                }
            }
        }

        private static void Cortar(PlainDoor p, float agora)
        {
            Vector2 min, max;
            // A door with no gap from Portas.Vao cannot cut anything.
            if (!Portas.Vao(p, out min, out max))
            {
                return;
            }
            // The cut is centred on min, and the larger component of max plus 0.2 is the radius.
            // Example: max (0.4, 1.1) gives a radius of 1.3.
            var lado = new V2(min.x, min.y);
            var metade = Math.Max(max.x, max.y) + 0.2f;

            foreach (var b in _bracos)
            {
                // Only arms in state 1 or 4 are cut.
                if (b.Estado != 1 && b.Estado != 4)
                {
                    continue;
                }
                if (b.Linha.Count < 2)
                {
                    continue;
                }
                // O ponto da linha mais perto da porta.
                int melhor = -1;
                // The scan starts from the shoulder end (index 0) and stops at the first segment
                // within the radius, not the nearest. As a result, the largest possible piece is
                // severed.
                for (int i = 0; i < b.Linha.Count - 1; i++)
                {
                    if (DistSegmento(lado, b.Linha[i], b.Linha[i + 1]) < metade)
                    {
                        melhor = i;
                        break;
                    }
                }
                if (melhor < 0)
                {
                    continue;
                }
                // The piece runs from point melhor through the hand. Example: 10 points with
                // melhor = 3 give 7 points, indices 3 to 9.
                var pedaco = b.Linha.GetRange(melhor, b.Linha.Count - melhor);
                float comp = 0;
                for (int i = 1; i < pedaco.Count; i++)
                {
                    comp += V2.Dist(pedaco[i - 1], pedaco[i]);
                }
                NovoPedaco(pedaco, b.Cor, b.Sombra);
                if (Online)
                {
                    // The lost length travels in hundredths, capped at 30000 to fit a short.
                    // Example: 2.35 units is sent as 235.
                    Avisar(Rede.Corte, (byte)_bracos.IndexOf(b), lado, (short)Math.Min(30000f, comp * 100f), true);
                }
                // Reach shrinks by the cut length plus 0.5, never below 3. Example: Max 10 and
                // comp 2.35 leave 7.15.
                b.Max = Math.Max(3f, b.Max - comp - 0.5f);
                // Progress is pulled back to the path length minus the cut, clamped at 0, and
                // never raised.
                b.Prog = Math.Min(b.Prog, Math.Max(0, Navegacao.Comprimento(b.Cam) - comp));
                b.Alvo = null;
                b.Porta = null;
                // The arm goes to state 3 with TEstado stamped now. Its Linha is not trimmed here.
                b.Estado = 3;
                b.TEstado = agora;
                Cortes++;
                Ultimo = "a porta cortou um braço do gigante (perdeu " + comp.ToString("0.0") + ")";
                Sons.Tocar(Som.Tapa, new Vector2(lado.X, lado.Y), 1f, 0.5f);
                Sons.Tocar(Som.Rugido, new Vector2(lado.X, lado.Y), 0.8f, 1.4f);
                Gotas(lado, 5);
            }

            // Tambem vale no braco que viaja segurando alguem do outro lado do mapa.
            for (int i = _viagens.Count - 1; i >= 0; i--)
            {
                var v = _viagens[i];
                // Only travel stages 0 and 4 can be cut, using the same
                // first-segment-within-radius rule as the arms above.
                if (v.Etapa != 0 && v.Etapa != 4)
                {
                    continue;
                }
                if (v.Linha.Count < 2)
                {
                    continue;
                }
                int melhor = -1;
                for (int k = 0; k < v.Linha.Count - 1; k++)
                {
                    if (DistSegmento(lado, v.Linha[k], v.Linha[k + 1]) < metade)
                    {
                        melhor = k;
                        break;
                    }
                }
                if (melhor < 0)
                {
                    continue;
                }
                var pedaco = v.Linha.GetRange(melhor, v.Linha.Count - melhor);
                float comp = CompDe(pedaco);
                NovoPedaco(pedaco, v.Cor, v.Sombra);
                foreach (var b in _bracos)
                {
                    // Every arm in state 6 pulling this victim loses the cut length. Each one
                    // sends its own Corte message.
                    if (b.Estado == 6 && b.Puxando == v.Id)
                    {
                        b.Max = Math.Max(3f, b.Max - comp - 0.5f);
                        if (Online)
                        {
                            Avisar(Rede.Corte, (byte)_bracos.IndexOf(b), lado, (short)Math.Min(30000f, comp * 100f), true);
                        }
                    }
                }
                Cortes++;
                Sons.Tocar(Som.Tapa, new Vector2(lado.X, lado.Y), 1f, 0.5f);
                Sons.Tocar(Som.Rugido, new Vector2(lado.X, lado.Y), 0.8f, 1.4f);
                Gotas(lado, 5);
                // Cutting a travelling arm always frees the carried player.
                SoltarVitima(v.Id, true);
                Ultimo = "a porta cortou o braço que levava o " + v.Id + ": ele está livre";
            }
        }

        // Um corte que veio do dono: corta a cópia do braço no ponto mais perto da porta.
        private static void CortarRemoto(int idx, V2 porta, float perdido)
        {
            // The index comes from the network, so it is range-checked before use.
            if (idx < 0 || idx >= _bracos.Count)
            {
                return;
            }
            var b = _bracos[idx];
            if (b.Linha.Count >= 2)
            {
                // Unlike Cortar, the copy splits at the overall nearest segment to the door. This
                // can therefore pick a different point than the owner did.
                int melhor = 0;
                float m = float.MaxValue;
                for (int i = 0; i < b.Linha.Count - 1; i++)
                {
                    float d = DistSegmento(porta, b.Linha[i], b.Linha[i + 1]);
                    if (d < m)
                    {
                        m = d;
                        melhor = i;
                    }
                }
                // A copy with fewer than two points draws no piece, but still loses reach below.
                NovoPedaco(b.Linha.GetRange(melhor, b.Linha.Count - melhor), b.Cor, b.Sombra);
            }
            // Same reach rule as the owner: lose the amount plus 0.5, never below 3.
            b.Max = Math.Max(3f, b.Max - perdido - 0.5f);
            Cortes++;
            Sons.Tocar(Som.Tapa, new Vector2(porta.X, porta.Y), 1f, 0.5f);
            Gotas(porta, 5);
        }

        // ---------------------------------------------------------------
        // Os pedacos continuam se mexendo e seguem quem os carrega
        // ---------------------------------------------------------------
        #region Pedacos

        private static void NovoPedaco(List<V2> linha, Color32 cor, Color32 sombra)
        {
            // At most 24 pieces exist. Further cuts, and lines under two points, draw nothing.
            if (_pedacos.Count >= 24 || linha.Count < 2)
            {
                return;
            }
            // The line is copied, so later changes to the arm's Linha do not move the piece.
            var p = new Pedaco
            {
                Linha = new List<V2>(linha),
                Cor = cor,
                Sombra = sombra,
                Des = new DesenhoDoBraco("RaldeVel_gigante_pedaco" + _pedacos.Count, Qualidade.Baixa, 32),
            };
            // Depth follows the first point's Y divided by 1000, plus a small offset. Example: Y =
            // 5 gives Z = 0.0053.
            p.Z = linha[0].Y / 1000f + 0.0003f;
            p.Comp = CompDe(p.Linha);
            p.T0 = Time.unscaledTime;
            _pedacos.Add(p);
        }

        private static void Pedacos()
        {
            foreach (var p in _pedacos)
            {
                if (p.Linha.Count < 2)
                {
                    continue;
                }

                // Um pedaco preso a um objeto segue o objeto.
                if (p.Obj != null)
                {
                    // The middle point is the anchor. The whole line is shifted by the offset from
                    // it to the carrying object, so the piece keeps its shape.
                    var meio = p.Linha[p.Linha.Count / 2];
                    var d = p.Obj.Pos - meio;
                    // Shifts with squared length under 1e-8 (under 0.0001 units) are skipped.
                    if (d.Len2 > 1e-8f)
                    {
                        for (int i = 0; i < p.Linha.Count; i++)
                        {
                            p.Linha[i] = p.Linha[i] + d;
                        }
                    }
                    p.Z = p.Obj.Pos.Y / 1000f + 0.0003f;
                }
                var x0 = p.Linha[0];
                var x3 = p.Linha[p.Linha.Count - 1];
                // The pose is a straight line: control points sit at one third and two thirds
                // between the ends. DirMao is given (1, 0) as the fallback argument for Norm.
                var pose = new PoseDesenho
                {
                    Ombro = x0,
                    C1 = V2.Lerp(x0, x3, 0.33f),
                    C2 = V2.Lerp(x0, x3, 0.66f),
                    Mao = x3,
                    DirMao = (x3 - x0).Norm(new V2(1, 0)),
                    Linha = p.Linha,
                    Escala = Escala0,
                    Lado = 1,
                    Fechamento = 0.1f,
                    Virada = 1f,
                    SombraDir = new V2(0.5f, -0.86f).Norm(new V2(0, -1)),
                };
                p.Des.Desenhar(Ajustes.Perfil, in pose, p.Z, p.Cor, p.Sombra, 1f, 0, 0);
            }
        }
        #endregion

        // ---------------------------------------------------------------
        // Objetos que eu pego e jogo
        // ---------------------------------------------------------------
        private static Objeto NovoObjeto(Sprite s, V2 pos, float massa, string nome)
        {
            var go = new GameObject("RaldeVel_arremesso");
            // The object is parented to _raiz with worldPositionStays false, and registered in
            // _objetos so Maos can find it.
            go.transform.SetParent(_raiz.transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = s;
            var o = new Objeto { Go = go, Sr = sr, Pos = pos, Massa = massa, Nome = nome };
            _objetos.Add(o);
            return o;
        }

        private static void Maos()
        {
            var bracos = Bracos.Local;
            // Only the local player's visible, non-absorbed arms are handled.
            if (bracos == null || !bracos.Visivel || Absorvido(bracos.Pc.PlayerId))
            {
                return;
            }
            foreach (var br in new[] { bracos.E, bracos.D })
            {
                bool fechada, antes;
                // fechada is the grip from last frame and now is this frame's. _antes is updated
                // before the knife check so edge detection stays correct while the knife is held.
                fechada = _antes.TryGetValue(br, out antes) && antes;
                var now = br.PegadaFechada;
                _antes[br] = now;
                // Com a faca na mão: a faca cuida de tudo, não o braço sozinho.
                if (Faca.EhMaoDaFaca(bracos, br))
                {
                    continue;
                }

                // Solta: se essa mão estava segurando algo, joga.
                Objeto segurado = null;
                // If several objects claim this hand, the last one in _objetos wins.
                foreach (var o in _objetos)
                {
                    if (o.Mao == br)
                    {
                        segurado = o;
                    }
                }
                if (segurado != null)
                {
                    // A throw happens only on the opening edge: closed last frame, open now.
                    if (!now && fechada)
                    {
                        segurado.Mao = null;
                        bool mira;
                        segurado.Vel = Arremesso(segurado, br.Vel, out mira);
                        segurado.Mirado = mira;
                        segurado.Jogado = true;
                        // Spin opposes the hand's horizontal direction, with magnitude 240 + 60 ×
                        // speed. Example: moving right at speed 2 gives -360.
                        segurado.VelGiro = (br.Vel.X >= 0 ? -1f : 1f) * (240f + 60f * br.Vel.Len);
                        if (Online)
                        {
                            Avisar(Rede.ObjJogado, bracos.Pc.PlayerId, segurado.Vel, (short)(mira ? 1 : 0), true);
                        }
                        Ultimo = "jogou " + segurado.Nome + " (vel " + segurado.Vel.Len.ToString("0.0") + (mira ? ", mirado nele" : "") + ")";
                        Sons.Tocar(Som.Whoosh, new Vector2(br.Mao.X, br.Mao.Y), 0.6f + 0.05f * br.Vel.Len, 1f);
                    }
                    // A hand holding something never grabs anything else, even while it stays
                    // closed.
                    continue;
                }

                // Agarra: fecha em cima de um pedaco, em cima de algo solto, ou em cima dos enfeites.
                if (!now || br.Ancora.HasValue)
                {
                    continue;
                }
                // The radius is 0.45 on the frame the hand closes and 0.3 while it stays closed,
                // both times scale, plus 0.1. Example: scale 1, just closed, gives 0.55.
                var raio = (fechada ? 0.3f : 0.45f) * bracos.Escala + 0.1f;
                // Mão na alavanca: ela tem prioridade.
                if (MaoNaAlavanca(br.Mao, bracos.Escala))
                {
                    continue;
                }

                // 1) Pedaco do gigante: so quando a mão acaba de fechar.
                if (!fechada && _fase == Fase.Ativo)
                {
                    var p = PedacoPerto(br.Mao, raio + 0.15f);
                    if (p != null)
                    {
                        Absorver(p, bracos, br, true);
                        continue;
                    }
                }

                // 2) Objeto solto que não está na mão de outro jogador.
                {
                    Objeto melhor = null;
                    var m = raio;
                    foreach (var o in _objetos)
                    {
                        // DonoRemoto 255 marks an object not held by a remote player.
                        if (o.Mao != null || o.DonoRemoto != 255)
                        {
                            continue;
                        }
                        var d = V2.Dist(o.Pos, br.Mao);
                        if (d < m)
                        {
                            m = d;
                            melhor = o;
                        }
                    }
                    if (melhor != null)
                    {
                        melhor.Mao = br;
                        melhor.Vel = V2.Zero;
                        // Pode ser algo que o outro jogador jogou: agora é meu.
                        melhor.DoOutro = false;
                        if (Online)
                        {
                            // The message carries the object position and the hand: 1 for right, 0
                            // for left.
                            Avisar(Rede.ObjPego, bracos.Pc.PlayerId, melhor.Pos, (short)(br == bracos.D ? 1 : 0), true);
                        }
                        Sons.Tocar(Som.Pop, new Vector2(br.Mao.X, br.Mao.Y), 0.6f, 0.9f);
                        continue;
                    }
                }

                // 3) Enfeites do navio.
                if (_fase == Fase.Ativo)
                {
                    var e = EnfeiteDoMapaPerto(br.Mao, raio + 0.1f);
                    if (e != null)
                    {
                        ArrancarEnfeite(e, br, true);
                        continue;
                    }
                }

                // 3.5) A tampa de um duto.
                if (_fase == Fase.Ativo)
                {
                    try
                    {
                        foreach (var v in ShipStatus.Instance.AllVents)
                        {
                            // The crater vent and vents whose cover is already gone are skipped.
                            if (v == null || v == _ventCratera || _tampasArrancadas.Contains(v.Pointer))
                            {
                                continue;
                            }
                            var o = new V2(v.transform.position.x, v.transform.position.y);
                            // Cover reach is 0.5 × scale + 0.15, independent of raio.
                            if (V2.Dist(o, br.Mao) > 0.5f * bracos.Escala + 0.15f)
                            {
                                continue;
                            }
                            var sv = v.myRend != null ? v.myRend.sprite : null;
                            if (sv == null)
                            {
                                continue;
                            }
                            // The vent is recorded as uncovered before anything else that could
                            // throw, so it cannot be taken twice.
                            _tampasArrancadas.Add(v.Pointer);
                            _ventsSemTampa.Add(v);
                            // Esconde a tampa que estava no duto.
                            try
                            {
                                if (v.myRend != null)
                                {
                                    v.myRend.enabled = false;
                                }
                            }
                            catch
                            {
                            }
                            if (Online)
                            {
                                Avisar(Rede.Tampa, (byte)v.Id, o, (short)(br == bracos.D ? 1 : 0), true);
                            }
                            // The cover becomes a held object with mass 2.4 straight away.
                            NovoObjeto(sv, o, 2.4f, "a tampa do duto").Mao = br;
                            Ultimo = "arrancou a tampa do duto " + v.Id;
                            Sons.Tocar(Som.Clank, new Vector2(o.X, o.Y), 1f, 0.8f);
                            // At most one cover per hand per frame.
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        // Lista os enfeites do navio (cada mapa tem os seus).
        private static void ListarEnfeites()
        {
            var sp = ShipStatus.Instance;
            // The list is rebuilt only when the ShipStatus instance changes. Otherwise the cached
            // list is reused.
            if (sp == null || sp.Pointer == _enfeitesDoNavio)
            {
                return;
            }
            // The pointer is stored before the try, so a failed scan is not retried until the ship
            // changes.
            _enfeitesDoNavio = sp.Pointer;
            _enfeitesDoMapa.Clear();
            try
            {
                // Passing false excludes inactive children.
                foreach (var sr in sp.GetComponentsInChildren<SpriteRenderer>(false))
                {
                    if (sr == null || !sr.enabled || sr.sprite == null)
                    {
                        continue;
                    }
                    var b = sr.bounds;
                    // A kept sprite has each side between 0.2 and 3, area at most 6, and alpha at
                    // least 0.3.
                    if (b.size.x < 0.2f || b.size.y < 0.2f || b.size.x > 3f || b.size.y > 3f ||
                        b.size.x * b.size.y > 6f || sr.color.a < 0.3f)
                    {
                        continue;
                    }
                    // Names are lower-cased before the substring filter. A null name becomes an
                    // empty string.
                    var n = (sr.gameObject.name ?? "").ToLowerInvariant();
                    if (n.Contains("shadow") || n.Contains("wall") || n.Contains("floor") ||
                        n.Contains("light") || n.Contains("vent") || n.Contains("raldevel") ||
                        n.Contains("room") || n.Contains("door") || n.Contains("window") ||
                        n.Contains("hull") || n.Contains("background") || n == "bg" ||
                        n.Contains("border") || n.Contains("panel") || n.Contains("mask"))
                    {
                        continue;
                    }
                    // Tem collider de borda ou é uma sala: faz parte do navio.
                    if (sr.GetComponent<EdgeCollider2D>() != null || sr.GetComponent<PlainShipRoom>() != null)
                    {
                        continue;
                    }
                    // Sem pai: é a raiz do navio.
                    if (sr.transform.parent == null)
                    {
                        continue;
                    }
                    // Um enfeite grande só conta se tiver um collider sólido pequeno.
                    var solido = false;
                    // A solid, non-trigger, non-edge collider under 3 on both sides lets a sprite
                    // larger than 1.2 through.
                    foreach (var ce in sr.GetComponentsInChildren<Collider2D>(false))
                    {
                        if (ce == null || ce.isTrigger || ce.TryCast<EdgeCollider2D>() != null)
                        {
                            continue;
                        }
                        if (ce.bounds.size.x < 3f && ce.bounds.size.y < 3f)
                        {
                            solido = true;
                            break;
                        }
                    }
                    // Sprites up to 1.2 on each side pass without a collider. Larger ones need the
                    // solid collider found above.
                    if (!solido && (b.size.x > 1.2f || b.size.y > 1.2f))
                    {
                        continue;
                    }
                    // Duto, console, porta: nunca.
                    if (sr.gameObject.GetComponentInParent<Vent>() != null ||
                        sr.gameObject.GetComponentInParent<Console>() != null ||
                        sr.gameObject.GetComponentInParent<OpenableDoor>() != null ||
                        sr.gameObject.GetComponentInParent<SystemConsole>() != null ||
                        sr.gameObject.GetComponentInParent<MapConsole>() != null)
                    {
                        continue;
                    }
                    _enfeitesDoMapa.Add(new EnfeiteDoMapa { Sr = sr, B = b, Centro = new V2(b.center.x, b.center.y) });
                }
            }
            catch (Exception ex)
            {
                // After an exception, the list keeps the entries added so far.
                Ultimo = "decorações: " + ex.Message;
            }
        }

        private static EnfeiteDoMapa EnfeiteDoMapaPerto(V2 mao, float raio)
        {
            ListarEnfeites();
            EnfeiteDoMapa melhor = null;
            var m = raio;
            foreach (var ed in _enfeitesDoMapa)
            {
                if (ed.Tirado || ed.Sr == null)
                {
                    continue;
                }
                // Distancia ao retângulo (não ao centro): é justamente nas bordas que a mão pega.
                var b = ed.B;
                // Clamping gives the nearest point of the bounds, so a hand inside the box has
                // distance 0. The radius test is strict.
                var px = Mathf.Clamp(mao.X, b.min.x, b.max.x);
                var py = Mathf.Clamp(mao.Y, b.min.y, b.max.y);
                var d = V2.Dist(mao, new V2(px, py));
                if (d < m)
                {
                    m = d;
                    melhor = ed;
                }
            }
            return melhor;
        }

        private static void ArrancarEnfeite(EnfeiteDoMapa e, BracoFisica br, bool avisar, byte donoRemoto = 255, bool maoD = false)
        {
            // Tirado is set first, so every search skips this decoration from now on.
            e.Tirado = true;
            var area = e.B.size.x * e.B.size.y;
            // Mass is 0.6 + 1.4 × area, clamped to 0.6–9. Example: 1 × 1.5 gives 2.7. The area
            // filter caps area at 6, giving exactly 9.
            var massa = Mathf.Clamp(0.6f + area * 1.4f, 0.6f, 9f);
            // With no local hand and no remote owner, the decoration just disappears and no object
            // is created.
            if (br != null || donoRemoto != 255)
            {
                var o = NovoObjeto(e.Sr.sprite, e.Centro, massa, "a decoração (" + e.Sr.gameObject.name + ", peso " + massa.ToString("0.0") + ")");
                o.Sr.color = e.Sr.color;
                o.Sr.flipX = e.Sr.flipX;
                o.Escala = e.Sr.transform.lossyScale;
                o.Giro = e.Sr.transform.eulerAngles.z;
                o.Mao = br;
                if (br == null)
                {
                    // Na mão de outro jogador: aqui é só uma cópia.
                    o.DonoRemoto = donoRemoto;
                    o.MaoDRemota = maoD;
                    o.DoOutro = true;
                }
                Ultimo = "arrancou " + o.Nome;
            }

            // Some com o enfeite e desliga os colliders sólidos (as bordas ficam).
            try
            {
                e.Sr.enabled = false;
                // Solid colliders are disabled and kept in Desligados. Edge colliders stay on.
                foreach (var c in e.Sr.GetComponentsInChildren<Collider2D>(false))
                {
                    if (c != null && c.enabled && c.TryCast<EdgeCollider2D>() == null)
                    {
                        c.enabled = false;
                        e.Desligados.Add(c);
                    }
                }
            }
            catch
            {
            }
            // Heavier decorations play louder and lower. Example: mass 5 gives volume 0.85 and
            // pitch 1.0.
            Sons.Tocar(Som.Rangido, new Vector2(e.Centro.X, e.Centro.Y), 0.6f + 0.05f * massa, 1.3f - 0.06f * massa);
            if (avisar && Online)
            {
                // The message identifies the decoration by its centre, not an index, plus which
                // local hand took it.
                var maoDireita = br != null && Bracos.Local != null && br == Bracos.Local.D;
                Avisar(Rede.Decoracao, 0, e.Centro, (short)(maoDireita ? 1 : 0), true);
            }
        }

        public static SpriteRenderer EnfeitePerto(V2 mao, float raio)
        {
            if (_fase != Fase.Ativo)
            {
                return null;
            }
            ListarEnfeites();
            EnfeiteDoMapa melhor = null;
            var m = float.MaxValue;
            foreach (var ed in _enfeitesDoMapa)
            {
                if (ed.Tirado || ed.Sr == null)
                {
                    continue;
                }
                var b = ed.B;
                // Distância da mão ao retângulo do enfeite.
                var dx = Math.Max(0f, Math.Max(b.min.x - mao.X, mao.X - b.max.x));
                var dy = Math.Max(0f, Math.Max(b.min.y - mao.Y, mao.Y - b.max.y));
                var d = (float)Math.Sqrt(dx * dx + dy * dy);
                if (d <= raio && d < m)
                {
                    m = d;
                    melhor = ed;
                }
            }
            return melhor == null ? null : melhor.Sr;
        }

        // Rótulo do botão para a porta mais perto.
        public static string RotuloPorta()
        {
            try
            {
                var me = PlayerControl.LocalPlayer;
                // There is no distance limit here, so the label follows the nearest door at any
                // range.
                PlainDoor p = me == null ? null : Portas.MaisPerto(me.GetTruePosition(), out _, out _);
                if (p != null)
                {
                    return p.IsOpen ? "FECHAR" : "ABRIR";
                }
            }
            catch
            {
            }
            // Any exception, or no door at all, falls back to the generic label.
            return "PORTA";
        }

        // Uma decoração já arrancada deixa de contar.
        public static V2? DecoracaoPerto(V2 p)
        {
            // There is no radius and no phase check. The nearest remaining centre is returned by
            // centre distance.
            ListarEnfeites();
            EnfeiteDoMapa melhor = null;
            var m = float.MaxValue;
            foreach (var ed in _enfeitesDoMapa)
            {
                if (ed.Tirado || ed.Sr == null)
                {
                    continue;
                }
                var d = V2.Dist(ed.Centro, p);
                if (d < m)
                {
                    m = d;
                    melhor = ed;
                }
            }
            return melhor == null ? (V2?)null : melhor.Centro;
        }

        /// <summary>
        /// Removed decorations stay in the list, so this count includes them.
        /// </summary>
        public static int DecoracoesListadas { get { return _enfeitesDoMapa.Count; } }
    }
}
