using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using RaldeVel.Nucleo;

namespace RaldeVel.Jogo
{
    internal static partial class Gigante
    {
        /// <summary>O gigante anda: vai atrás do jogador mais perto.</summary>
        static void Andar(float dt, float agora)
        {
            if (!SouDono)
            {
                // Until a network position arrives (length² above 0.01), a non-owner leaves the
                // giant where it is.
                if (_posRede.Len2 > 0.01f) _pos = M.Aproxima(_pos, _posRede, 4f, dt);
                return;
            }
            if (agora >= _proxAndar)
            {
                // The owner picks a new target every 1.2 s and walks toward it between picks.
                _proxAndar = agora + 1.2f;
                PlayerControl alvo = null;
                float md = float.MaxValue;
                try
                {
                    var outros = PlayerControl.AllPlayerControls.GetEnumerator();
                    while (outros.MoveNext())
                    {
                        var c = outros.Current;
                        if (!AlvoValido(c) || (c.Data.Role != null && c.Data.Role.IsImpostor)) continue;
                        var p = c.GetTruePosition();
                        float d = V2.Dist(new V2(p.x, p.y), _pos);
                        if (d < md) { md = d; alvo = c; }
                    }
                }
                catch
                {
                    /* lista de jogadores indisponível neste instante — o gigante fica onde está */
                }
                // The path is dropped on every pick, so the giant stops when there is no target or
                // the target is within 1.5.
                _caminhoAndar = null;
                if (alvo != null && md > 1.5f)
                {
                    var p = alvo.GetTruePosition();
                    var c = Navegacao.Caminho(_pos, new V2(p.x, p.y), out var custo, 7000);
                    // A path costing 0.5 or less is not worth walking.
                    if (c != null && custo > 0.5f) { _caminhoAndar = c; _progAndar = 0; }
                }
            }
            if (_caminhoAndar != null)
            {
                _progAndar += 0.6f * dt;
                float total = Navegacao.Comprimento(_caminhoAndar);
                // The giant stops 1.2 short of the end instead of standing on the player.
                if (_progAndar >= total - 1.2f) _caminhoAndar = null;
                else _pos = Navegacao.PontoEm(_caminhoAndar, _progAndar);
            }
            // The position is sent at most every 0.15 s.
            if (Online && agora >= _proxPosRede) { _proxPosRede = agora + 0.15f; Avisar(Rede.Pos, 0, _pos, 0, false); }
        }

        /// <summary>As pernas do gigante — dão um passo quando o corpo se afasta demais do pé.</summary>
        static void Pernas(float dt, float agora)
        {
            // Legs show only while active, or during the scene once the body is more than 5%
            // visible.
            bool devem = _fase == Fase.Ativo || (_fase == Fase.Cena && CorpoVisivelNaCena(agora) > 0.05f);
            foreach (var p in _pernas)
            {
                if (!devem) { p.Des.Esconder(); continue; }
                var raiz = _pos + p.Off * Esc + new V2(0f, _subida);
                // a perna se fixa onde o pé fica — só sai do lugar quando o corpo já se afastou demais
                if (p.TPasso < 0 && V2.Dist(p.Pe, raiz) > 0.55f * Esc)
                {
                    p.TPasso = 0;
                    p.PeDe = p.Pe;
                    // The foot lands 0.25·Esc past the root in the direction of travel, which
                    // delays the next step.
                    p.PePara = raiz + (raiz - p.Pe).Norm(V2.Zero) * 0.25f * Esc;
                }
                if (p.TPasso >= 0)
                {
                    // A step lasts 0.22 s.
                    p.TPasso += dt / 0.22f;
                    float q = M.Clamp01(p.TPasso);
                    // o pé sobe no meio do passo — pé arrastado no chão não convence
                    p.Pe = V2.Lerp(p.PeDe, p.PePara, q) + new V2(0f, 0.25f * (float)Math.Sin(q * Math.PI));
                    if (q >= 1f)
                    {
                        // -1 marks the leg as planted.
                        p.TPasso = -1;
                        if (agora >= _proxPassoSom)
                        {
                            // The sound limit is shared by all legs, so feet landing together play
                            // one footstep.
                            _proxPassoSom = agora + 0.12f;
                            // Pitch varies between 0.9 and 1.1, taken from the fractional part of
                            // agora·7.1.
                            Sons.Tocar(Som.Passo, new Vector2(p.Pe.X, p.Pe.Y), 0.8f, 0.9f + 0.2f * (agora * 7.1f % 1f));
                        }
                    }
                }
                var ombro = Centro() + new V2(p.Off.X * 0.55f * Esc, -0.55f * Esc);
                var joelho = V2.Lerp(ombro, p.Pe, 0.5f) + new V2(p.Off.X * 0.35f, 0.35f);
                var linha = new List<V2> { ombro, V2.Lerp(ombro, joelho, 0.5f), joelho, V2.Lerp(joelho, p.Pe, 0.5f), p.Pe };
                var cor = new Color32(112, 46, 132, 255);
                var sombra = new Color32(66, 24, 86, 255);
                var pose = new PoseDesenho
                {
                    Ombro = ombro,
                    C1 = linha[1],
                    C2 = linha[3],
                    Mao = p.Pe,
                    DirMao = (p.Pe - joelho).Norm(new V2(0, -1)),
                    Linha = linha,
                    Escala = 1.15f,
                    Lado = p.Off.X < 0 ? -1 : 1,
                    Fechamento = 0.7f,
                    Virada = 1f,
                    Tensao = 0.3f,
                    SombraDir = new V2(0.5f, -0.86f).Norm(new V2(0, -1))
                };
                // Depth follows Y/1000. The +0.0002 keeps the legs a hair behind other pieces at
                // the same height.
                p.Des.Desenhar(Ajustes.Perfil, pose, _pos.Y / 1000f + 0.0002f, cor, sombra, 1f, 0, 0);
            }
        }

        // no máximo 2 buscas de caminho por quadro; o resto espera um quadro
        static bool PodeBuscar() { return _buscasNoQuadro++ < 2; }

        /// <summary>As mãos: escolher presa, seguir o caminho até o corpo, agarrar.</summary>
        static void Bracos_(float dt, float agora)
        {
            // The per-frame search budget resets here, so this must run once per frame before any
            // PodeBuscar call.
            _buscasNoQuadro = 0;
            // Each arm adds speed. With 10 arms the speed is VelBraco + 0.4.
            float vel = VelBraco + 0.04f * _bracos.Count;
            if (_fase == Fase.Ativo && SouDono) Rastrear(agora);
            for (int i = 0; i < _bracos.Count; i++)
            {
                var b = _bracos[i];
                if (_fase != Fase.Ativo) { DesenharCena(b, agora); continue; }
                if (!SouDono) { SeguirHost(b, agora); Desenhar(b, agora); continue; }

                switch (b.Estado)
                {
                    case 0: // parado
                        b.Espera -= dt;
                        if (b.Espera <= 0f)
                        {
                            // The wait is reset before the checks, so an arm skipped by the
                            // hunting limit checks again after 0.8 s.
                            b.Espera = 0.8f;
                            int puxando = 0;
                            // States 1 (reaching) and 4 (pulling a lever) both count as hunting.
                            foreach (var o in _bracos) if (o.Estado == 1 || o.Estado == 4) puxando++;
                            if (puxando >= MaxCacando) break; // já tem o máximo indo atrás de jogador
                            PlayerControl alvo = Alvo(b);
                            if (alvo != null)
                            {
                                // espalha as buscas no tempo e limita por quadro
                                if (!PodeBuscar()) { b.Espera = 0.05f + 0.03f * (i % 5); break; }
                                if (!Rota(b, alvo))
                                {
                                    // sem caminho — antes de desistir, vê se uma porta fechada é a que
                                    // tranca o corpo; nesse caso vai até a alavanca dela
                                    var apos = alvo.GetTruePosition();
                                    var al = new V2(apos.x, apos.y + 0.3f);
                                    var dp = PortaQueBloqueia(_pos, al);
                                    // Only one arm goes to a given door's lever, and IrPraAlavanca
                                    // can still refuse.
                                    if (dp != null && !BracoNaAlavanca(dp) && IrPraAlavanca(b, dp, agora))
                                    {
                                        b.Alvo = alvo;
                                        Sons.Tocar(Som.Estica, new Vector2(_pos.X, _pos.Y), 0.7f, 0.6f);
                                        break;
                                    }
                                    b.Espera = 1.5f; b.Papel = 0; break;
                                }
                                b.Alvo = alvo; b.Prog = 0; b.Estado = 1; b.TEstado = agora; b.ProxCaminho = agora + 0.5f;
                                Sons.Tocar(Som.Estica, new Vector2(_pos.X, _pos.Y), 0.7f, 0.6f);
                            }
                        }
                        break;
                    case 1: // pega: vai até o corpo e o envolve
                        // The reach times out 10 s after it started.
                        if (!AlvoValido(b.Alvo) || agora - b.TEstado > 10f) { b.Estado = 3; break; }
                        {
                            var pos = b.Alvo.GetTruePosition();
                            var pontoCorpo = new V2(pos.x, pos.y + 0.3f);
                            if (agora >= b.ProxCaminho && PodeBuscar())
                            {
                                b.ProxCaminho = agora + 0.5f;
                                // o jogador desceu pelo duto: o caminho passa pelo porão — do furo até o chão onde
                                // ele está. Se não dá, recua
                                List<V2> novo;
                                // -2 is the basement marker set by RotaNoPorao. If the player has
                                // left the basement, there is no basement line and the arm
                                // retreats.
                                if (b.VentT == -2)
                                {
                                    novo = EstaNoPorao(b.Alvo) ? LinhaNoPorao(b.VentG, pontoCorpo) : null;
                                    if (novo == null) { b.Estado = 3; break; }
                                }
                                else novo = Navegacao.Caminho(BaseB(b), Destino(b, pontoCorpo), out _, 7000);
                                if (novo != null) b.Cam = novo;
                                else
                                {
                                    // caminho some DE REPENTE — pode ser porta fechada no meio do corredor;
                                    // se tem porta, vai até a alavanca em vez de desistir do jogador
                                    var p2 = PortaQueBloqueia(_pos, pontoCorpo);
                                    if (p2 != null && !BracoNaAlavanca(p2) && IrPraAlavanca(b, p2, agora)) break;
                                    b.Estado = 3; break;
                                }
                            }
                            float comp = Navegacao.Comprimento(b.Cam);
                            // Progress is clamped to the path length, so a shorter re-path never
                            // leaves the tip past the end.
                            b.Prog = Math.Min(comp, b.Prog + vel * dt);
                            // b.Max is the reach limit. Beyond it the arm retreats.
                            if (b.Prog > b.Max) { b.Estado = 3; break; }
                            var pontaB = Navegacao.PontoEm(b.Cam, b.Prog);
                            if (PortaNoBraco(b, out var por2))
                            {
                                // A stun that is refused turns into a retreat.
                                if (!Atordoar(b, agora, "porta fechada")) b.Estado = 3;
                            }
                            else if (comp - b.Prog < 0.4f && V2.Dist(pontaB, pontoCorpo) < 0.9f) Agarrar(b, agora);
                            else if (comp - b.Prog < 0.05f && V2.Dist(pontaB, pontoCorpo) >= 0.9f) b.ProxCaminho = 0f; // não chegou lá — tenta refazer a rota
                        }
                        break;
                    case 5: // atordoada: espera e volta
                        if (agora >= b.AtordoaAte) b.Estado = 3;
                        break;
                    case 6: // preso no jogador
                        // The hold ends when the player is neither travelling nor marked, or after
                        // 30 s. 255 is the "holding nobody" value.
                        if ((!Viajando(b.Puxando) && !_marcados.Contains(b.Puxando)) || agora - b.TEstado > 30f)
                        {
                            b.Estado = 0; b.Prog = 0; b.Espera = 1.2f; b.Puxando = 255;
                        }
                        break;
                    case 3: // recuando
                        // The retreat runs at 9 units per second along the same path.
                        b.Prog -= 9f * dt;
                        // The next wait is 1 to 3 s. For example, agora = 10 gives 73 % 2 = 1, so
                        // the wait is 2 s.
                        if (b.Prog <= 0f) { b.Prog = 0; b.Estado = 0; b.Alvo = null; b.Papel = 0; b.Porta = null; b.Espera = 1f + (agora * 7.3f % 2f); }
                        break;
                    case 4: // puxando a alavanca da porta
                        PuxandoAlavanca(b, dt, agora, vel);
                        break;
                }
                Desenhar(b, agora);
                if (Online) MandarBraco(b, agora);
            }
        }

        static bool EstaNoPorao(PlayerControl pc)
        {
            try
            {
                // Any exception counts as "not in the basement".
                return Porao.Contem(Bracos.DoJogador(pc.PlayerId));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Linha pelo porão: da parede do furo do duto, pelo chão, até o ponto dado.
        /// null quando o duto não tem furo.</summary>
        static List<V2> LinhaNoPorao(int vg, V2 ate)
        {
            var furo = Porao.FuroDoDuto(vg);
            if (furo == null) return null;
            var saida = new List<V2>();
            var pts = new[] { furo.Parede, furo.Chao, ate };
            saida.Add(pts[0]);
            for (int i = 1; i < pts.Length; i++)
            {
                float d = V2.Dist(pts[i - 1], pts[i]);
                // Points are placed about every 0.4. For example, d = 1.0 gives n = 2, with points
                // at 0.5 and 1.0. At least one point is always added, even between coincident
                // points.
                int n = Math.Max(1, (int)(d / 0.4f));
                for (int k = 1; k <= n; k++) saida.Add(V2.Lerp(pts[i - 1], pts[i], k / (float)n));
            }
            return saida;
        }

        /// <summary>Se o corpo está num porão, o braço vai do ombro até o duto mais perto e segue pelo porão
        /// até o corpo. Devolve false quando não há porão útil.</summary>
        static bool RotaNoPorao(Braco b, V2 alvoAndar)
        {
            // -1 excludes no vent.
            int onde = DutoMaisPerto(_pos, -1);
            if (onde < 0 || Porao.FuroDoDuto(onde) == null) return false;
            var ate = Navegacao.Caminho(Ombro(b), PosDoDuto(onde), out _, 7000);
            if (ate == null) return false;
            var atePorao = LinhaNoPorao(onde, alvoAndar);
            if (atePorao == null) return false;
            // VentT = -2 marks a basement route. CamA runs from the shoulder to the vent, and Cam
            // starts at the hole's wall.
            b.PorDuto = true; b.CamA = ate; b.VentG = onde; b.VentT = -2; b.Cam = atePorao;
            return true;
        }

        /// <summary>Escolhe o menor caminho entre andar direto e ir por um duto (chega num, e sai de outro num
        ///   ponto mais perto da presa). Por duto: primeiro o caminho até o duto de partida, depois o caminho
        ///   até a presa a partir do duto de chegada.</summary>
        static bool Rota(Braco b, PlayerControl alvo)
        {
            var p = alvo.GetTruePosition();
            var alvoAndar = new V2(p.x, p.y + 0.3f); // o corpo fica deitado — alcança ele logo acima do chão
            // o jogador desceu pelo duto: o braço vai pelo duto e segue pelo porão até o corpo
            if (EstaNoPorao(alvo)) return RotaNoPorao(b, alvoAndar);
            var ombro = Ombro(b);
            var direto = Navegacao.Caminho(ombro, alvoAndar, out var custoDireto, 7000);
            int perto = DutoMaisPerto(_pos, -1);
            // The exit vent excludes the entry vent, so a vent route never enters and leaves
            // through the same one.
            int deLa = DutoMaisPerto(alvoAndar, perto);
            List<V2> ate1 = null, ate2 = null;
            float c1 = float.PositiveInfinity, c2 = float.PositiveInfinity;
            if (perto >= 0 && deLa >= 0)
            {
                ate1 = Navegacao.Caminho(ombro, PosDoDuto(perto), out c1, 7000);
                ate2 = Navegacao.Caminho(PosDoDuto(deLa), alvoAndar, out c2, 7000);
            }
            // Each missing vent leg has infinite cost, so the vent route can only win when both
            // legs exist. The 2.5 is the price of travelling through the vents. For example, c1 =
            // 3 and c2 = 4 give 9.5, which is then compared with the direct cost.
            float porDuto = c1 + 2.5f + c2;
            if (float.IsInfinity(custoDireto) && float.IsInfinity(porDuto)) return false;
            // A tie goes to the direct path. VentT = -1 marks "no vent", so BaseB falls back to
            // the shoulder.
            if (custoDireto <= porDuto) { b.PorDuto = false; b.Cam = direto; b.CamA = null; b.VentT = -1; return true; }
            b.PorDuto = true; b.Cam = ate2; b.CamA = ate1; b.VentT = deLa; b.VentG = perto;
            return true;
        }
        /// <summary>Do ombro, quando o braço não passa por duto; do início do caminho, quando ele começa num
        /// porão; senão, do duto de chegada.</summary>
        static V2 BaseB(Braco b)
        {
            // A basement route has no exit vent to start from, so the segment starts at the first
            // point of Cam.
            if (b.PorDuto && b.VentT == -2 && b.Cam != null && b.Cam.Count > 0) return b.Cam[0];
            if (!b.PorDuto || b.VentT < 0) return Ombro(b);
            return PosDoDuto(b.VentT);
        }

        /// <summary>O duto mais perto, ponderado: o que só se alcança atravessando parede ganha 4m de multa.
        /// Inclui as crateras, mas só conta as que têm o furo no porão.</summary>
        internal static int DutoMaisPerto(V2 p, int fora)
        {
            int melhor = -1;
            float md = float.MaxValue;
            try
            {
                foreach (var v in ShipStatus.Instance.AllVents)
                {
                    // The vent with id `fora` is left out.
                    if (v == null || v.Id == fora) continue;
                    var vp = new V2(v.transform.position.x, v.transform.position.y);
                    float f = V2.Dist(p, vp);
                    // Any blocked fraction of the sight line adds a 4-unit penalty. A vent 2 away
                    // behind a wall counts as 6 and loses to one 5 away in the open.
                    if (Interacoes.Paredes.Livre(p, vp) < 0.999f) f += 4f;
                    if (f < md) { md = f; melhor = v.Id; }
                }
                foreach (var (id, vp) in Rachaduras.Crateras)
                {
                    // Craters without a basement hole are ignored.
                    if (id == fora || Porao.FuroDoDuto(id) == null) continue;
                    float f = V2.Dist(p, vp);
                    if (Interacoes.Paredes.Livre(p, vp) < 0.999f) f += 4f;
                    if (f < md) { md = f; melhor = id; }
                }
            }
            catch { }
            return melhor;
        }
        /// <summary>A posição física de um duto — o verdadeiro ou uma cratera; sem nenhum, a cratera do gigante.</summary>
        internal static V2 PosDoDuto(int id)
        {
            // Craters are checked first. A crater without a position falls through to the real
            // vents.
            if (Rachaduras.EhCratera(id))
            {
                var c = Rachaduras.PosDe(id);
                if (c.HasValue) return c.Value;
            }
            try
            {
                foreach (var v in ShipStatus.Instance.AllVents)
                    if (v != null && v.Id == id)
                        return new V2(v.transform.position.x, v.transform.position.y);
            }
            catch { }
            // If the id matches nothing, the giant's own crater is used.
            return _cratera;
        }

        static void Agarrar(Braco b, float agora)
        {
            var alvo = b.Alvo;
            // The arm is reset to idle with a 1.5 s wait before validation, so a failed grab never
            // leaves it stuck in state 1.
            b.Estado = 0; b.Prog = 0; b.Alvo = null; b.Espera = 1.5f;
            if (alvo == null || !AlvoValido(alvo) || Viajando(alvo.PlayerId)) return;
            b.Estado = 6; b.Puxando = alvo.PlayerId; b.TEstado = agora;
            Sons.Tocar(Som.Gosma, new Vector2(_pos.X, _pos.Y), 1f, 0.8f);
            Sons.Tocar(Som.Rugido, new Vector2(_pos.X, _pos.Y), 0.7f, 1.2f);
            Ultimo = $"o gigante agarrou {alvo.PlayerId}";
            Pego(alvo.PlayerId, true, b.Cor, b.Sombra);
        }

        static void MaisForte(byte dono)
        {
            _vidaMax += 20f;
            _vida += 20f;
            // Two arms are added per call while the count is below 40.
            if (_bracos.Count < 40)
            {
                NovoBraco(_bracos.Count, dono);
                NovoBraco(_bracos.Count, dono);
            }
        }

        static bool AlvoValido(PlayerControl pc)
        {
            try
            {
                // Impostors never count as targets. Any exception makes the player invalid.
                return pc != null && pc.Data != null && !pc.Data.IsDead && !pc.Data.Disconnected
                    && !Absorvido(pc.PlayerId) && !Viajando(pc.PlayerId) && !(pc.Data.Role != null && pc.Data.Role.IsImpostor);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>A porta fechada que está parada no caminho entre duas posições. vao recebe o centro da
        ///   abertura dela.</summary>
        static PlainDoor PortaNoCaminho(V2 de, V2 para, out V2 vao)
        {
            vao = default;
            foreach (var d in Portas.Todas())
            {
                bool aberta = true;
                // A door whose state cannot be read counts as open and is skipped.
                try { aberta = d.IsOpen; } catch { }
                if (aberta) continue;
                if (!Portas.Vao(d, out var c, out var ext)) continue;
                var v = new V2(c.x, c.y);
                // o raio da porta é o maior eixo do vão dela
                if (DistSegmento(v, de, para) < Math.Max(ext.x, ext.y) + 0.15f && V2.Dist(de, v) < V2.Dist(de, para)) { vao = v; return d; }
            }
            return null;
        }

        static float DistSegmento(V2 p, V2 a, V2 b)
        {
            var ab = b - a;
            float l = ab.Len2;
            // The projection is clamped to the segment, and a zero-length segment measures from a.
            // For example, a = (0,0), b = (2,0), p = (1,1) gives t = 0.5 and a distance of 1.
            float t = l > 1e-6f ? M.Clamp01(V2.Dot(p - a, ab) / l) : 0f;
            return V2.Dist(p, a + ab * t);
        }

        /// <summary>O braço que prende um jogador segue a posição atual dele, refazendo o caminho quando ele se
        /// move. Devolve false quando o jogador não é achado ou não há caminho.</summary>
        static bool BracoQuePuxaNasOutrasTelas(Braco b, float agora)
        {
            byte vit = b.Puxando;
            // 255 means no held player.
            if (vit == 255 || Viajando(vit)) return false;
            PlayerControl alvo = null;
            try
            {
                var outros = PlayerControl.AllPlayerControls.GetEnumerator();
                while (outros.MoveNext())
                    if (outros.Current != null && outros.Current.PlayerId == vit) { alvo = outros.Current; break; }
            }
            catch { }
            if (alvo == null) return false;
            V2 para;
            try { var p = alvo.GetTruePosition(); para = new V2(p.x, p.y + 0.3f); } catch { return false; }
            // recalcula a rota quando o alvo se move do ponto para onde o braço estava indo
            if (b.Cam == null || V2.Dist(b.FimDoCaminho, para) > 0.35f || agora >= b.ProxCaminho)
            {
                // The re-path runs at least every 0.4 s. If a re-path fails, the old path is kept.
                b.ProxCaminho = agora + 0.4f;
                var novo = Navegacao.Caminho(BaseB(b), para, out _, 7000);
                if (novo != null) { b.Cam = novo; b.FimDoCaminho = para; }
            }
            if (b.Cam == null) return false;
            // A held arm is always drawn fully extended.
            b.Prog = Navegacao.Comprimento(b.Cam);
            return true;
        }

        static void MarcarBracoQuePuxa(byte vit)
        {
            // marca como puxando o jogador o braço em ação mais perto dele; se o jogador não está na tela,
            // prefere o braço que já está preso
            V2 vitPos = V2.Zero;
            bool vitNaTela = false;
            try
            {
                var outros = PlayerControl.AllPlayerControls.GetEnumerator();
                while (outros.MoveNext())
                {
                    var c = outros.Current;
                    if (c != null && c.PlayerId == vit)
                    {
                        var p = c.GetTruePosition(); vitPos = new V2(p.x, p.y); vitNaTela = true; break;
                    }
                }
            }
            catch { }
            Braco melhor = null;
            float md = float.MaxValue;
            foreach (var b in _bracos)
            {
                // Idle and stunned arms are never marked as the one pulling.
                if (b.Estado == 0 || b.Estado == 5) continue;
                if (b.Puxando != 255 && b.Puxando != vit) continue;
                // When the player is off this screen, a held arm (state 6) scores 0 and beats any
                // other arm, which scores 99.
                float d = vitNaTela ? V2.Dist(b.MaoRede, vitPos) : (b.Estado == 6 ? 0f : 99f);
                if (d < md) { md = d; melhor = b; }
            }
            if (melhor != null) melhor.Puxando = vit;
        }

        static void Desenhar(Braco b, float agora)
        {
            if (b.Estado == 6)
            {
                // If the held player cannot be found, all three drawings are hidden.
                if (!BracoQuePuxaNasOutrasTelas(b, agora))
                {
                    b.Des.Esconder(); b.DesA.Esconder(); b.DesP.Esconder();
                    return;
                }
            }
            if (b.Estado == 0)
            {
                Parado(b, agora);
                b.DesA.Esconder(); b.DesP.Esconder();
                return;
            }
            // At least 0.05 of the path is drawn, so the line is never empty.
            Navegacao.Trecho(b.Cam, Math.Max(0.05f, b.Prog), b.Linha);
            if (b.PorDuto && b.CamA != null)
            {
                b.LinhaA.Clear();
                Navegacao.Trecho(b.CamA, Navegacao.Comprimento(b.CamA), b.LinhaA);
                // The first point is pinned to the shoulder, so the arm leaves the body.
                if (b.LinhaA.Count > 0) b.LinhaA[0] = Ombro(b);
                Encaixar(b, b.LinhaA.Count >= 2, Traçar(b.DesA, b.LinhaA, b, 0.2f));
                if (CaminhoNoPorao(b.VentG, b.VentT, b.LinhaP)) Traçar(b.DesP, b.LinhaP, b, 0.2f);
                else b.DesP.Esconder();
            }
            else { b.DesA.Esconder(); b.DesP.Esconder(); }
            // sem duto, o trecho começa no ombro do gigante
            if (!b.PorDuto && b.Linha.Count > 0) b.Linha[0] = Ombro(b);
            // The hand closes fully on a lever and only 0.25 otherwise.
            float z = Traçar(b.Des, b.Linha, b, b.Estado == 4 ? 1f : 0.25f);
            // For a vent route, the shoulder socket follows segment A instead.
            if (!b.PorDuto) Encaixar(b, b.Linha.Count >= 2, z);
        }

        /// <summary>Braço parado: sai do ombro, estendido para o lado, ondulando devagar.</summary>
        static void Parado(Braco b, float agora)
        {
            float vis = _fase == Fase.Cena ? CorpoVisivelNaCena(agora) : 1f;
            b.DesP.Esconder();
            if (vis < 0.05f) { b.Des.Esconder(); Encaixar(b, false, 0); return; }
            var o = Ombro(b);
            float ang = b.Ang * (float)Math.PI / 180f;
            // The vertical part is scaled by 0.8. A zero direction falls back to
            // pointing toward the arm's side.
            var dir = new V2((float)Math.Cos(ang), (float)Math.Sin(ang) * 0.8f).Norm(new V2(b.Lado, 0));
            float sen = (float)Math.Sin(agora * 2.2f + b.Ang * 0.11f);
            var lat = new V2(-dir.Y, dir.X);
            // The length swings between 0.65 and 1.05 times Esc, scaled by visibility.
            float comp = (0.85f + 0.2f * sen) * Esc * vis;
            var ponta = o + dir * comp + lat * (0.25f * sen) + new V2(0f, 0.15f * (float)Math.Sin(agora * 3.1f + b.Ang));
            b.Linha.Clear();
            int n = 6;
            for (int i = 0; i <= n; i++)
            {
                float t = i / (float)n;
                // The sideways bulge is zero at both ends, so the shoulder and tip stay in place.
                var ponto = V2.Lerp(o, ponta, t) + lat * (0.18f * (float)Math.Sin(t * Math.PI) * sen);
                b.Linha.Add(ponto);
            }
            // Closure pulses between 0.35 and 0.7.
            Encaixar(b, true, Traçar(b.Des, b.Linha, b, 0.35f + 0.35f * (0.5f + 0.5f * (float)Math.Sin(agora * 1.7f + b.Ang))));
        }

        /// <summary>Caminho pelo porão — da parede do furo de um duto, pelo chão, até a parede do furo do outro.
        /// false quando um dos dois não tem furo.</summary>
        static bool CaminhoNoPorao(int de, int para, List<V2> saida)
        {
            saida.Clear();
            var furoDe = de >= 0 ? Porao.FuroDoDuto(de) : null;
            var furoPara = para >= 0 ? Porao.FuroDoDuto(para) : null;
            if (furoDe == null || furoPara == null) return false;
            var pts = new[] { furoDe.Parede, furoDe.Chao, furoPara.Chao, furoPara.Parede };
            saida.Add(pts[0]);
            for (int i = 1; i < pts.Length; i++)
            {
                float d = V2.Dist(pts[i - 1], pts[i]);
                // Same spacing as in LinhaNoPorao: about every 0.4, with at least one point per
                // segment.
                int n = Math.Max(1, (int)(d / 0.4f));
                for (int k = 1; k <= n; k++) saida.Add(V2.Lerp(pts[i - 1], pts[i], k / (float)n));
            }
            return true;
        }

        /// <summary>Encaixe de carne do braço no ombro do gigante, logo atrás do braço; acompanha a
        /// visibilidade do corpo na cena.</summary>
        static void Encaixar(Braco b, bool mostra, float z)
        {
            // The socket is hidden when not requested, when the root or body is gone, or when
            // _liquido is above 0.5.
            if (!mostra || _raiz == null || _corpo == null || _liquido > 0.5f)
            {
                if (b.Encaixe != null && b.Encaixe.gameObject.activeSelf) b.Encaixe.gameObject.SetActive(false);
                return;
            }
            if (b.Encaixe == null)
            {
                // The socket is created once per arm, then reused.
                b.Encaixe = PoraoArte.Peca(_raiz.transform, "encaixe", PoraoArte.Encaixe(), Vector3.zero, 1f);
                // abaixo do braço e da mão (em 0, via o z)
                b.Encaixe.sortingOrder = 0;
            }
            if (!b.Encaixe.gameObject.activeSelf) b.Encaixe.gameObject.SetActive(true);
            var o = Ombro(b);
            float vis = _fase == Fase.Cena ? CorpoVisivelNaCena(Time.unscaledTime) : 1f;
            // At Esc = 1 and full visibility, r ≈ 0.576.
            float r = 0.36f * Esc / 0.625f * vis;
            // The z is offset by 0.0001 from the arm, so the two never share a depth.
            b.Encaixe.transform.position = new Vector3(o.X, o.Y, z - 0.0001f);
            b.Encaixe.transform.localScale = new Vector3(r, r, 1f);
            b.Encaixe.transform.localEulerAngles = new Vector3(0, 0, b.Ang - 90f);
        }

        /// <summary>Desenha o trajeto atual do braço e devolve o z usado (o braço fica por trás do gigante).</summary>
        static float Traçar(DesenhoDoBraco des, List<V2> linha, Braco b, float fecha)
        {
            // A line with fewer than two points cannot be drawn.
            if (linha.Count < 2) { des.Esconder(); return 0f; }
            var ombro = linha[0];
            var mao = linha[linha.Count - 1];
            // The direction is taken from up to three points back to smooth the hand. The index is
            // clamped for two-point lines.
            var dirMao = (mao - linha[Math.Max(0, linha.Count - 3)]).Norm(new V2(b.Lado, 0));
            var pose = new PoseDesenho
            {
                Ombro = ombro,
                C1 = linha[linha.Count / 3],
                C2 = linha[2 * linha.Count / 3],
                Mao = mao,
                DirMao = dirMao,
                Linha = linha,
                Escala = Escala0 * Math.Max(0.5f, _forma),
                Lado = b.Lado,
                Fechamento = fecha,
                Aponta = 0f,
                Virada = 1f,
                Tensao = 0.4f,
                SombraDir = new V2(0.5f, -0.86f).Norm(new V2(0, -1))
            };
            float ys = ombro.Y;
            foreach (var q in linha) ys = Math.Min(ys, q.Y);
            // Depth is the smaller of the arm's lowest point and the body's, each with its own
            // offset.
            float z = Math.Min(ys / 1000f - 0.0008f, _pos.Y / 1000f - 0.0009f);
            des.Desenhar(Ajustes.Perfil, pose, z, b.Cor, b.Sombra, 1f, 0, 0);
            return z;
        }

    }
}
