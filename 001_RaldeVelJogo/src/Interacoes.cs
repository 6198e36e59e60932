using System;
using System.Collections.Generic;
using RaldeVel.Nucleo;
using UnityEngine;

namespace RaldeVel.Jogo
{
    internal static class Interacoes
    {
        public static readonly ParedesDoMapa Paredes = new();

        private static readonly List<Agarrao> _agarroes = new();
        private static readonly Dictionary<BracoFisica, bool> _pegadaAntes = new();
        private static readonly Dictionary<long, float> _espera = new(); // braço+alvo → quando pode bater de novo

        private static BarraDeForca? _barra;
        private static readonly System.Random _rnd = new(11);

        // Tapa no braço de quem segura a gente: com TapasParaSoltar tapas dentro da
        // janela, quem é segurado se solta.
        private static readonly Dictionary<BracoFisica, int> _tapasNoBraco = new();
        private static readonly Dictionary<BracoFisica, float> _tapasAte = new();

        // ---- diagnóstico
        public static int Tapas, Agarroes, Arremessos, TapasNoBraco, Escapes;
        public static string UltimoEvento = "";

        // ---- ajustes finos
        public const float LimiarTapa = 2.6f;        // velocidade relativa da mão (em escalas/s) a partir da qual é tapa
        public const float LimiarEmpurrao = 1.6f;    // abaixo do tapa, a mão só empurra
        public const int TapasParaSoltar = 2;        // quantos tapas no braço do agarrador, dentro da janela
        public const float JanelaDosTapas = 3f;
        public const float LimiarArremessoDeGente = 1.8f; // alt/s: solto acima dessa velocidade, voa longe
        private static V2 _empurraJunto = V2.Zero;
        private static float _proxEmpurra;

        public const float FolgaEntreTapas = 0.8f;
        private static float _imuneAte;
        private static float _proxTapaEmMim;

        // ---- contadores de agarrões recusados, soltos pelo tempo e reposicionamentos
        public static int AgarroesRecusados, SoltosPeloTempo;
        public static int PassosLisos, Saltos;

        internal static bool SegurandoAlguem(BracoFisica br)
        {
            foreach (var a in _agarroes)
                if (ReferenceEquals(a.Braco, br)) return true;
            return false;
        }

        public static void Limpar()
        {
            _agarroes.Clear(); _pegadaAntes.Clear(); _espera.Clear();
            try { Decoracoes.Limpar(); } catch { }
            try { CamerasDeSeguranca.Limpar(); } catch { }
            try { Arremesso.Limpar(); } catch { }
            _barra?.Esconder();
            Efeitos.Limpar();
            Portas.Limpar();
            Dutos.Limpar();
            Corpos.Limpar();
            Presos.Limpar();
            Porao.Limpar();
            TarefasComBraco.Limpar();
            Contornos.Limpar();
            BarrasNaTela.Limpar();
            Dicas.Limpar();
        }

        // ===== antes da física: âncoras do quadro
        public static void AntesDaFisica()
        {
            foreach (var b in Bracos.Todos)
            {
                // âncora é por quadro: quem não a reestabelece fica solto
                b.E.Ancora = null;
                b.D.Ancora = null;
            }
            // âncoras de dutos, corpos, presos e porão
            try { Dutos.AplicarAncoras(); } catch { }
            try { Corpos.AplicarAncoras(); } catch { }
            try { Presos.AplicarAncoras(); } catch { }
            try { Porao.AplicarAncoras(); } catch { }
            // Iterate backwards because Soltar removes entry i.
            for (int i = _agarroes.Count - 1; i >= 0; i--)
            {
                var a = _agarroes[i];
                if (!a.Quem.Visivel || !a.Alvo.Visivel || a.Quem.Destruido || a.Alvo.Destruido)
                { Soltar(i, "sumiu"); continue; }
                // The anchor follows the target's current center, so the hand moves with the held
                // body. It is assigned after the subsystem anchors above, so a grip overrides them
                // for the same arm.
                a.Braco.Ancora = a.Alvo.Centro + a.Offset;
            }
        }

        // ===== depois da física: força, puxões, tapas e reação dos corpos
        public static void DepoisDaFisica(float dt)
        {
            foreach (var b in Bracos.Todos)
            {
                // Cleared every frame and set again in Puxar only while held with two hands.
                b.Reacao.AlturaSegurado = 0f;
                if (!b.Visivel) continue;
                b.Forca.Passo(dt);
                if (Autoridade.Decide(b))
                {
                    Mao(b, b.E, dt);
                    Mao(b, b.D, dt);
                }
                // o tremor vem do cansaço do braço; pode ser desligado nos ajustes
                b.E.Tremor = b.D.Tremor = b.Forca.Tremor;
                b.E.SemTremor = b.D.SemTremor = !Ajustes.TremorLigado.Value;
            }
            // Iterate backwards because Puxar may remove entries.
            for (int i = _agarroes.Count - 1; i >= 0; i--) Puxar(i, dt);

            // quem me segura além do limite me solta sozinho, e fico imune por um tempo
            ContarQuemMeSegura(dt);

            // Reacting after the pulls means velocity set this frame is integrated in the same
            // frame.
            foreach (var b in Bracos.Todos)
                if (!Presos.EstaPreso(b)) Reagir(b, dt);

            // cada parte num try próprio, pra um erro não derrubar o resto do quadro
            try { Portas.Quadro(dt); } catch (Exception e) { UltimoEvento = "portas: " + e.Message; }
            try { Dutos.Quadro(dt); } catch (Exception e) { UltimoEvento = "dutos: " + e.Message; }
            try { Presos.Quadro(dt); } catch (Exception e) { UltimoEvento = "presos: " + e.Message; }
            try { Porao.Quadro(dt); } catch (Exception e) { UltimoEvento = "porao: " + e.Message; }
            try { Corpos.Quadro(dt); } catch (Exception e) { UltimoEvento = "corpos: " + e.Message; }
            try { Faca.Quadro(dt); } catch (Exception e) { UltimoEvento = "faca: " + e.Message; }
            try { CamerasDeSeguranca.Quadro(dt); } catch (Exception e) { UltimoEvento = "cameras: " + e.Message; }
            {
                long i_dc = Perf.Ini();
                try { Decoracoes.Quadro(dt); } catch (Exception e) { UltimoEvento = "decoracoes: " + e.Message; }
                Perf.Fim("d.decor", i_dc);
            }
            // contorno de seleção depois de tudo que mexe no corpo
            try { Contornos.Quadro(); } catch (Exception e) { UltimoEvento = "contornos: " + e.Message; }
            Efeitos.Quadro(dt);
            Barra(dt);
        }

        private static void Mao(BracosDoJogador b, BracoFisica br, float dt)
        {
            // Reads the previous frame's grip before overwriting it. The difference gives the
            // closing and opening edges.
            bool pegAntes = _pegadaAntes.TryGetValue(br, out var v) && v;
            _pegadaAntes[br] = br.PegadaFechada;

            // a faca não agarra gente: braço que empunha solta o que segurava e não pega nada
            bool ehDaFaca = Faca.EhMaoDaFaca(b, br);
            if (ehDaFaca)
            {
                int sol = Indice(br);
                if (sol >= 0) Soltar(sol, "sacou a faca");
            }

            if (br.PegadaFechada && !ehDaFaca && !br.Ancora.HasValue && Indice(br) < 0)
                TentarAgarrar(b, br, agora: !pegAntes);
            else if (!br.PegadaFechada && pegAntes)
            {
                int i = Indice(br);
                if (i >= 0) Soltar(i, "abriu a mão", arremessa: true);
            }

            // tapa só com a mão aberta
            if (!br.PegadaFechada) Bater(b, br, dt);

            // braço tenso cansa
            if (br.Tensao > 0.5f) b.Forca.Gastar(dt * 0.05f * br.Tensao);
        }

        // De onde sai a checagem de parede de um braço: da mão, se o braço for cobra; senão dos pés.
        internal static V2 OrigemDaParede(BracosDoJogador b, BracoFisica br) =>
            br.Cobra ? br.Mao : b.Pes();

        // De onde se mede o alcance de um braço: da mão, se o braço for cobra; senão do ombro.
        internal static V2 BaseDoAlcance(BracoFisica br) =>
            br.Cobra ? br.Mao : br.Ombro;

        // ===== tapa ou esbarrão que outro jogador deu no nosso boneco
        internal static void ImpulsoRemoto(BracosDoJogador quem, in Nucleo.Rede.Evento ev)
        {
            var s = Bracos.Local;
            if (s is not { Visivel: true } || !Ajustes.PermitirEmpurrar.Value) return;
            float esc = s.Escala;
            var vel = new V2(Nucleo.Rede.Evento.DQ(ev.A), Nucleo.Rede.Evento.DQ(ev.B)) * esc;
            // 999 is the value Bater sends for pushes.
            if (ev.C == 999)
            {
                // esbarrão: eco fraco e sem tapa
                s.Reacao.Vel = (s.Reacao.Vel + vel * 0.5f).Limita(0.7f * esc);
                return;
            }
            // Slaps arriving within 0.8 s of the last one are dropped.
            if (Time.unscaledTime < _proxTapaEmMim) return; // vários tapas juntos: um vale
            _proxTapaEmMim = Time.unscaledTime + FolgaEntreTapas;
            vel *= 0.6f;
            // Detalhe 0..255 maps to force 0..1.
            float forca = ev.Detalhe / 255f;
            // Spin is 160 + 380·forca, opposite in sign to the horizontal velocity (350 at force
            // 0.5). The next value is 0 up to force 0.55, then grows to 1.35 at force 1.
            s.Reacao.Impulso(vel, -Mathf.Sign(vel.X == 0 ? 1 : vel.X) * (160f + 380f * forca), ev.C,
                forca > 0.55f ? (forca - 0.55f) * 3f : 0f, 4.5f * esc);
            var rend0 = s.Corpo();
            // The effect sits 0.003 below the body's z and uses its sorting layer and order.
            // Without a renderer, all three are 0.
            float z0 = rend0 ? rend0.transform.position.z - 0.003f : 0f;
            int sl0 = rend0 ? rend0.sortingLayerID : 0, so0 = rend0 ? rend0.sortingOrder : 0;
            Efeitos.Impacto(P(s.Centro), z0, forca, sl0, so0, ev.C != 0);
            Sons.Tocar(Som.Tapa, P(s.Centro), 0.55f + 0.6f * forca, 1.12f - 0.25f * forca);
            Tapas++;
        }

        // ===== eco num boneco de outro jogador que vemos ser atingido
        internal static void ImpulsoVisto(BracosDoJogador alvo, in Nucleo.Rede.Evento ev)
        {
            if (alvo is not { Local: false, Visivel: true } || ev.C == 999) return;
            {
                float esc = alvo.Escala;
                var vel = new V2(Nucleo.Rede.Evento.DQ(ev.A), Nucleo.Rede.Evento.DQ(ev.B)) * esc;
                float forca = ev.Detalhe / 255f;
                alvo.Reacao.Impulso(vel, -Mathf.Sign(vel.X == 0 ? 1 : vel.X) * (160f + 380f * forca), ev.C,
                    forca > 0.55f ? (forca - 0.55f) * 3f : 0f, 9f * esc);
                // só o visual do impacto: a velocidade fica com o dono do boneco
                alvo.Reacao.Vel = V2.Zero;
                var rendI = alvo.Corpo();
                float zI = rendI ? rendI.transform.position.z - 0.003f : 0f;
                int slI = rendI ? rendI.sortingLayerID : 0, soI = rendI ? rendI.sortingOrder : 0;
                Efeitos.Impacto(P(alvo.Centro), zI, forca, slI, soI, ev.C != 0);
                Sons.Tocar(Som.Tapa, P(alvo.Centro), 0.45f + 0.5f * forca, 1.12f - 0.25f * forca);
            }
        }

        // Tempo máximo segurado e imunidade depois, das opções da sala.
        public static float MaxAgarrado => SalaBelrerenBr.SegundosDoAgarrao;
        public static float ImuneDepois => SalaBelrerenBr.ImunidadeDoAgarrao;

        // Esse jogador está segurando o nosso boneco?
        internal static bool MeSegura(BracosDoJogador quem)
        {
            var meu = Bracos.Local;
            if (meu == null || quem == null) return false;
            foreach (var a in _agarroes)
                if (a.Remoto && ReferenceEquals(a.Alvo, meu) && ReferenceEquals(a.Quem, quem)) return true;
            return false;
        }

        // Conta por quanto tempo cada jogador segura a gente. Passou de MaxAgarrado, todos os
        // agarrões dele são desfeitos, ele é avisado nas duas mãos e ficamos imunes por ImuneDepois.
        private static void ContarQuemMeSegura(float dt)
        {
            var meu = Bracos.Local;
            float t = Time.unscaledTime;
            // Without a local body, all counts are dropped.
            if (meu == null) { _meSegurou.Clear(); return; }
            BracosDoJogador? agarrando = null;
            foreach (var a in _agarroes)
                if (a.Remoto && ReferenceEquals(a.Alvo, meu)) { agarrando = a.Quem; break; }
            if (agarrando == null) return;
            byte id;
            // If reading the id throws, the count is skipped for this frame.
            try { id = agarrando.Pc.PlayerId; } catch { return; }
            // Accumulated time carries over only if this holder was seen within ImuneDepois. With
            // ImuneDepois = 3 s, a 2 s break resumes the count, while a 4 s break starts again
            // from 0.
            float acc = _meSegurou.TryGetValue(id, out var x) && t - x.Visto < ImuneDepois ? x.Acc : 0f;
            acc += dt;
            _meSegurou[id] = (acc, t);
            if (acc <= MaxAgarrado) return;
            _meSegurou.Remove(id);
            _imuneAte = t + ImuneDepois;
            SoltosPeloTempo++;
            // Grips are removed directly rather than through Soltar, so no AgarrarFim or sound is
            // produced. Both arms then get Escapar, whichever one was actually holding.
            for (int i = _agarroes.Count - 1; i >= 0; i--)
            {
                var a = _agarroes[i];
                if (!a.Remoto || !ReferenceEquals(a.Quem, agarrando)) continue;
                _agarroes.RemoveAt(i);
                a.Braco.Ancora = null;
            }
            RecusarAgarrao(agarrando, agarrando.E);
            RecusarAgarrao(agarrando, agarrando.D);
            UltimoEvento = "solto: " + id + " me segurou por " + MaxAgarrado + " s (as duas mãos)";
        }

        // Avisa quem agarrou que aquele braço foi recusado/solto.
        private static void RecusarAgarrao(BracosDoJogador quem, BracoFisica br)
        {
            try { RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.Escapar, quem.Pc.PlayerId, br == quem.D ? (byte)1 : (byte)0, V2.Zero, 0, true); }
            catch { }
        }

        // Outro jogador agarrou o nosso boneco: registra, ou recusa se já houver outro
        // segurando, se estivermos imunes ou se agarrar estiver desligado.
        internal static void AgarradoPorOutro(BracosDoJogador quem, BracoFisica br, V2 offset)
        {
            var meu = Bracos.Local;
            if (meu == null || quem == null) return;
            // A repeated grab message for the same holder and arm is ignored.
            foreach (var a in _agarroes)
                if (a.Remoto && ReferenceEquals(a.Quem, quem) && ReferenceEquals(a.Braco, br)) return;
            bool alguemAqui = false;
            foreach (var a in _agarroes)
                if (a.Remoto && ReferenceEquals(a.Alvo, meu) && !ReferenceEquals(a.Quem, quem)) { alguemAqui = true; break; }
            if (alguemAqui || Time.unscaledTime < _imuneAte || !Ajustes.PermitirAgarrar.Value)
            {
                AgarroesRecusados++;
                RecusarAgarrao(quem, br);
                return;
            }
            // In remote entries, Alvo is our body and Braco belongs to the other player.
            _agarroes.Add(new Agarrao { Quem = quem, Alvo = meu, Braco = br, Offset = offset, Desde = Time.unscaledTime,
                                        Remoto = true });
            UltimoEvento = "fui agarrado por " + quem.Pc.PlayerId;
        }

        // Quem nos segurava soltou; se foi arremesso, o nosso boneco sai voando com a velocidade recebida.
        internal static void SoltoPorOutro(BracosDoJogador quem, BracoFisica br, bool arremesso, V2 v)
        {
            var meu = Bracos.Local;
            bool tinha = false;
            for (int i = _agarroes.Count - 1; i >= 0; i--)
            {
                var a = _agarroes[i];
                if (!a.Remoto || !ReferenceEquals(a.Quem, quem) || !ReferenceEquals(a.Braco, br)) continue;
                _agarroes.RemoveAt(i);
                a.Braco.Ancora = null;
                tinha = true;
            }
            // The throw applies only if a matching grip was actually removed.
            if (meu == null || !arremesso || !tinha || !Ajustes.PermitirArremessar.Value) return;
            float esc = meu.Escala;
            // The scale is floored at 0.05 to avoid dividing by zero.
            float altS = v.Len / Math.Max(0.05f, esc);
            meu.Reacao.Vel = v;
            // For example, altS 5 gives a clamped value of 1.4 (range 0.6..2.4).
            meu.Reacao.Impulso(V2.Zero, -Math.Sign(v.X) * 160f, 0f, Mathf.Clamp(altS * 0.28f, 0.6f, 2.4f),
                8.5f * esc);
            Sons.Tocar(Som.Whoosh, P(meu.Centro), Mathf.Clamp01(altS / 6f) + 0.3f, 1f);
        }

        // PlayerId+1 de quem este braço segura; 0 se nenhum.
        internal static float AgarrandoQuem(BracoFisica br)
        {
            // The +1 lets 0 mean "none", so player 0 is reported as 1. A failed id read also gives
            // 0.
            foreach (var a in _agarroes)
                if (ReferenceEquals(a.Braco, br) && a.Alvo != null && a.Alvo.Pc != null)
                    try { return a.Alvo.Pc.PlayerId + 1; } catch { return 0; }
            return 0;
        }

        // ---------- agarrar / soltar

        private static int Indice(BracoFisica br)
        {
            for (int i = 0; i < _agarroes.Count; i++) if (ReferenceEquals(_agarroes[i].Braco, br)) return i;
            return -1;
        }

        // Distância elíptica até o casulo do corpo (geometria, não colisor)
        private static float DistCorpo(V2 p, BracosDoJogador t, float extra)
        {
            // Returns 1 on the ellipse grown by extra and below 1 inside it. With RaioX 0.5 and
            // extra 0.1, a point 0.3 to the right gives 0.5.
            V2 d = p - t.Centro;
            float a = t.RaioX + extra, b = t.RaioY + extra;
            float x = d.X / a, y = d.Y / b;
            return (float)Math.Sqrt(x * x + y * y);
        }

        private static bool EmReuniao()
        {
            try { return MeetingHud.Instance != null || ExileController.Instance != null; }
            catch { return false; }
        }

        // A mão fechada pega o corpo mais perto dela, se a validação aceitar.
        private static void TentarAgarrar(BracosDoJogador b, BracoFisica br, bool agora)
        {
            if (!Ajustes.PermitirAgarrar.Value) return;
            // a folga é a da palma, a mesma que o tapa usa
            BracosDoJogador? melhor = null;
            float melhorDist = float.MaxValue;
            float folga = Ajustes.Perfil.RaioPalma * b.Escala;
            foreach (var t in Bracos.Todos)
            {
                if (ReferenceEquals(t, b) || !t.Visivel || Presos.EstaPreso(t)) continue;
                float dd = DistCorpo(br.Mao, t, folga);
                // The nearest target is chosen by normalized ellipse distance, not plain distance.
                if (dd < melhorDist) { melhorDist = dd; melhor = t; }
            }
            if (melhor == null) return;
            bool atravessa = Paredes.Livre(OrigemDaParede(b, br), melhor.Pes()) < 1f;
            var rec = Nucleo.Rede.Validacao.Agarrao(melhorDist, agora ? 1.4f : 1.05f, atravessa, melhor.Visivel,
                                             EmReuniao(), reuniaoPermite: false);
            if (rec != Nucleo.Rede.Validacao.Recusa.Nenhuma) { if (agora) UltimoEvento = "agarrar recusado: " + rec + " d=" + melhorDist.ToString("0.00"); return; }
            // o ponto preso fica dentro do casulo do corpo
            V2 off = br.Mao - melhor.Centro;
            float nx = off.X / melhor.RaioX, ny = off.Y / melhor.RaioY;
            float n = (float)Math.Sqrt(nx * nx + ny * ny);
            // The offset is kept within 0.9 of the ellipse. For example, a normalized length of
            // 1.2 is scaled by 0.75.
            if (n > 0.9f) off *= 0.9f / n;
            _agarroes.Add(new Agarrao { Quem = b, Alvo = melhor, Braco = br, Offset = off, Desde = Time.unscaledTime });
            // AntesDaFisica has already run this frame, so the anchor is set here to hold from
            // this frame on.
            br.Ancora = melhor.Centro + off; // segura já neste quadro
            if (!Autoridade.PodeMover(melhor))
                RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.AgarrarInicio, melhor.Pc.PlayerId, (byte)(br == b.E ? 0 : 1), off * (1f / Math.Max(0.05f, melhor.Escala)), 0, true);
            Agarroes++;
            UltimoEvento = "agarrou " + melhor.Pc.PlayerId + (br.Lado < 0 ? " (esq)" : " (dir)");
            Sons.Tocar(Som.Pop, P(br.Mao), 0.9f, 1f);
        }

        private static void Soltar(int i, string motivo, bool arremessa = false)
        {
            var a = _agarroes[i];
            _agarroes.RemoveAt(i);
            a.Braco.Ancora = null;
            // agarrão nosso num boneco que não controlamos: o dono precisa saber que soltou
            bool remotoMeu = !a.Remoto && a.Quem.Local && !Autoridade.PodeMover(a.Alvo) && RedeBracos.Online;
            byte br = (byte)(a.Braco == a.Quem.D ? 1 : 0);
            // Exactly one AgarrarFim goes out per release. A throw skips it here and sends its own
            // message with velocity further down. If the target is destroyed or still held by
            // another grip, the throw path returns early, so the message is sent here instead.
            if (remotoMeu && (!arremessa || a.Alvo.Destruido || IndiceDoAlvo(a.Alvo) >= 0))
                RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.AgarrarFim, a.Alvo.Pc.PlayerId, br, V2.Zero);
            // soltou por outro motivo: a mão abre, pra não pegar de novo no quadro seguinte
            if (motivo != "abriu a mão" && motivo != "sumiu")
                a.Braco.PegadaFechada = false;

            UltimoEvento = "soltou " + (a.Alvo.Pc != null ? a.Alvo.Pc.PlayerId.ToString() : "?") + ": " + motivo;

            if (!arremessa || a.Alvo.Destruido)
            {
                if (motivo != "sumiu") Sons.Tocar(Som.Escapa, P(a.Braco.Mao), 0.7f, 1f);
                return;
            }
            // If the target is still held by another grip, there is no throw, only a sound.
            if (IndiceDoAlvo(a.Alvo) >= 0) { Sons.Tocar(Som.Plop, P(a.Braco.Mao), 0.6f, 1f); return; }

            float esc = a.Quem.Escala;
            // o embalo da mão ao soltar vira a velocidade do solto
            V2 embalo = Arremesso.Embalo(a.Braco, a.Braco.VelRelativa + a.Quem.Vel);
            V2 vTarget = V2.Lerp(a.Alvo.Reacao.Vel, embalo * LimiarTapa, 0.75f);
            // With ForcaImpacto 4, the cap is 8.5 × 2 = 17 scales/s times esc.
            float limite = 8.5f * esc * Mathf.Sqrt(Ajustes.ForcaImpacto);
            // If validation rejects the capped velocity, it becomes zero and the release falls
            // into the slow branch.
            if (Nucleo.Rede.Validacao.Impulso(vTarget.Limita(limite), limite) != Nucleo.Rede.Validacao.Recusa.Nenhuma) vTarget = V2.Zero;
            vTarget = vTarget.Limita(limite);
            // alt is in body scales per second and is compared with LimiarArremessoDeGente (1.8).
            float alt = vTarget.Len / esc;

            // o dono do boneco aplica o arremesso
            if (remotoMeu)
                RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.AgarrarFim, a.Alvo.Pc.PlayerId,
                                  (byte)(br | (alt > LimiarArremessoDeGente && Ajustes.PermitirArremessar.Value
                                               ? 4 : 0)), vTarget * (1f / Math.Max(0.05f, a.Alvo.Escala)), 0, true);
            if (alt > LimiarArremessoDeGente && Ajustes.PermitirArremessar.Value)
            {
                a.Alvo.Reacao.Vel = vTarget;
                a.Alvo.Reacao.Impulso(V2.Zero, -Math.Sign(vTarget.X) * 160f, 0f, Mathf.Clamp(alt * 0.28f, 0.6f, 2.4f),
                                      limite);
                Arremessos++;
                UltimoEvento += " ARREMESSO " + alt.ToString("0.0") + " alt/s";
                Sons.Tocar(Som.Whoosh, P(a.Braco.Mao), Mathf.Clamp01(alt / 6f) + 0.3f, 1f);
            }
            else
            {
                // A slow release keeps at most 2.5 scales/s of the momentum.
                a.Alvo.Reacao.Vel = vTarget.Limita(2.5f * esc); // devagar: só um pouco do embalo
                UltimoEvento += " (devagar: " + alt.ToString("0.0") + " alt/s, embalo " +
                                embalo.Len.ToString("0.00") + ")";
                Sons.Tocar(Som.Plop, P(a.Braco.Mao), 0.6f, 1f);
            }
        }

        private static int IndiceDoAlvo(BracosDoJogador alvo)
        {
            for (int i = 0; i < _agarroes.Count; i++) if (ReferenceEquals(_agarroes[i].Alvo, alvo)) return i;
            return -1;
        }

        // ---------- puxar
        private static void Puxar(int i, float dt)
        {
            var a = _agarroes[i];
            var quem = a.Quem; var alvo = a.Alvo; var braco = a.Braco;
            float esc = quem.Escala;
            int meus = 0;
            // Counts this holder's grips on the same target. Pull and stamina cost are divided by
            // it, so two hands share the work.
            foreach (var o in _agarroes) if (ReferenceEquals(o.Alvo, alvo) && ReferenceEquals(o.Quem, quem)) meus++;

            V2 dedo = alvo.Centro + a.Offset;
            float range = Ajustes.Modelo.AlcanceMax(Ajustes.Perfil, esc, 1f);
            V2 anchor = BaseDoAlcance(braco);

            float dAtual = V2.Dist(dedo, anchor);
            if (a.Remoto)
            {
                // agarrão vindo da rede: se a mão de quem segura ficou aberta por mais de 1 s, solta
                a.Longe = braco.PegadaFechada ? 0f : a.Longe + dt;
                if (a.Longe > 1.0f) { _agarroes.RemoveAt(i); braco.Ancora = null; UltimoEvento = "solto: a mão de " + quem.Pc.PlayerId + " abriu"; return; }
            }
            // passou do alcance: se estava saindo rápido é arremesso; se ficou longe, escapa
            else if (dAtual > range * 1.5f)
            {
                // Outward speed of the target relative to the holder along the arm, in scales/s.
                // Above 2.5 the release counts as a throw. Otherwise the target has 0.4 s beyond
                // 1.5× reach before it escapes.
                float embaloSaida = V2.Dot(alvo.Reacao.Vel - quem.Vel, (dedo - anchor).Norm(V2.Zero)) / esc;
                if (embaloSaida > 2.5f) { Soltar(i, "arremesso (passou do alcance)", arremessa: true); return; }
                a.Longe += dt;
                if (a.Longe > 0.4f) { Soltar(i, "escapou (longe demais)"); return; }
            }
            else a.Longe = 0f;

            // braço cansado pode soltar sozinho
            if (!a.Remoto && quem.Forca.ChanceDeSoltarPorSegundo > 0f && _rnd.NextDouble() < quem.Forca.ChanceDeSoltarPorSegundo * dt)
            { Soltar(i, "sem força"); return; }

            if (!Autoridade.PodeMover(alvo))
            {
                // o boneco é de outro: aqui só se gasta o fôlego de quem segura
                if (!a.Remoto)
                {
                    // desvio measures how far the grip point is from where the arm wants it,
                    // normalized by half a scale and capped at 1. A bigger mismatch drains more
                    // stamina.
                    float desvio = Mathf.Min(1f, V2.Dist(anchor + (braco.Desejado - anchor).Limita(range * 0.95f), dedo) / Math.Max(0.05f, 0.5f * esc));
                    quem.Forca.Gastar(dt * (0.035f + 0.11f * desvio) / Mathf.Sqrt(meus));
                }
                return;
            }

            // alvo do puxão, sempre dentro do alcance
            V2 want = anchor + (braco.Desejado - anchor).Limita(range * 0.95f);

            // mola amortecida puxando o ponto preso até onde o braço quer
            const float w = 15.079646f;
            float kp = w * w, kd = 1.9f * w;
            const float massa = 1f;
            // The force cap is 20% higher when holding with more than one hand.
            float limite = 80f * esc * quem.Forca.Fator * (meus > 1 ? 1.2f : 1f);
            // pedida keeps the unclamped force so stamina cost reflects what was asked, not
            // what was applied.
            V2 usado = (want - dedo) * kp - (alvo.Reacao.Vel - quem.Vel) * kd, pedida = usado;
            usado = usado.Limita(limite);
            // Each hand adds 1/meus of its pull, and the resulting velocity is capped at 7
            // scales/s.
            alvo.Reacao.Vel = (alvo.Reacao.Vel + usado * (dt / massa / meus)).Limita(7f * esc);

            // não deixa o segurado atravessar o corpo de quem segura
            {
                V2 s0 = alvo.Centro - quem.Centro;
                float margem = (quem.RaioX + alvo.RaioX) * 0.95f;
                if (s0.Len < margem)
                {
                    // When the centers coincide, the push-out direction falls back to the facing
                    // direction.
                    V2 ln = s0.Norm(new V2(quem.Olhar, 0f));
                    float approach = V2.Dot(alvo.Reacao.Vel - quem.Vel, ln);
                    // Removes only the approaching component, then adds a push-out of 10× the
                    // overlap.
                    if (approach < 0f) alvo.Reacao.Vel -= ln * approach;
                    alvo.Reacao.Vel += ln * ((margem - s0.Len) * 10f);
                }
            }

            // cansaço proporcional à força pedida
            float esforco = Mathf.Min(1f, pedida.Len / limite);
            quem.Forca.Gastar(dt * (0.035f + 0.11f * esforco) * massa / Mathf.Sqrt(meus));

            // segurado com as duas mãos sai um pouco do chão
            if (meus >= 2) alvo.Reacao.AlturaSegurado = 0.12f;
        }

        // ---------- tapa
        private static void Bater(BracosDoJogador b, BracoFisica br, float dt)
        {
            if (!br.Controlado || br.Fechamento > 0.35f || br.Ancora.HasValue) return;

            float esc = b.Escala;
            V2 vr = br.VelRelativa;
            float sp = vr.Len / esc;
            float palma = Ajustes.Perfil.RaioPalma * esc;
            float agora = Time.unscaledTime;

            // A slap on the holder's arm takes priority. When it returns true, the slap is spent
            // and no body is hit.
            if (sp >= LimiarTapa && BaterNoBracoDeQuemMeSegura(b, br, palma, sp, agora)) return;

            foreach (var t in Bracos.Todos)
            {
                if (ReferenceEquals(t, b) || !t.Visivel || Presos.EstaPreso(t)) continue;

                float d = DistCorpo(br.Mao, t, palma);
                if (d > 1f) continue;
                if (Paredes.Livre(OrigemDaParede(b, br), t.Pes()) < 1f) continue;

                V2 dir = (t.Centro - br.Mao).Norm(vr.Norm(new V2(1, 0)));
                // chave por BRAÇO e alvo
                long chave = ((long)br.GetHashCode() << 32) ^ t.Ponteiro.ToInt64();

                // The hand may be moving up to about 101° away from the target direction (cos =
                // −0.2) and still slap.
                if (sp >= LimiarTapa && V2.Dot(vr, dir) > -0.2f * vr.Len)
                {
                    // um tapa por vez por par
                    if (_espera.TryGetValue(chave, out var prox) && agora < prox) continue;
                    _espera[chave] = agora + 0.28f;
                    Tapa(b, br, t, sp, vr);
                }
                else if (Ajustes.PermitirEmpurrar.Value && sp > LimiarEmpurrao && V2.Dot(vr, dir) > 0.5f * vr.Len)
                {
                    // empurrão: mão mais lenta indo na direção do corpo
                    float prox = 1f - d;
                    // For example, d 0.5, sp 2 and dt 1/60 give 0.5·2·7/60 ≈ 0.117 × esc.
                    V2 imp = dir * (prox * sp * esc * dt * 7f);
                    if (Autoridade.PodeMover(t))
                        t.Reacao.Vel = (t.Reacao.Vel + imp).Limita(1.4f * esc);
                    else if (RedeBracos.Online)
                    {
                        // boneco de outro: junta os empurrões e manda no máximo a cada 0,1 s
                        _empurraJunto += imp;
                        if (agora > _proxEmpurra)
                        {
                            _proxEmpurra = agora + 0.1f;
                            // C = 999 marks a push. ImpulsoRemoto then applies half of it with no
                            // slap cooldown.
                            RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.Impulso, t.Pc.PlayerId, 0,
                                              _empurraJunto * (1f / Math.Max(0.05f, t.Escala)), 999, false);
                            _empurraJunto = V2.Zero;
                        }
                    }
                }
            }
        }

        // Tapa na mão/braço de quem segura a gente: conta tapas dentro da janela e, chegando
        // a TapasParaSoltar, a gente se solta.
        private static bool BaterNoBracoDeQuemMeSegura(BracosDoJogador b, BracoFisica br, float palma, float sp, float agora)
        {
            for (int a = _agarroes.Count - 1; a >= 0; a--)
            {
                var ag = _agarroes[a];
                if (!ReferenceEquals(ag.Alvo, b) || ReferenceEquals(ag.Quem, b) || ag.Quem == null) continue;

                // a mão anda rápido: testa vários pontos do trajeto deste quadro contra o segmento do braço
                V2 m0 = br.Mao - br.Vel * Time.deltaTime; float dist = float.MaxValue;
                for (int k = 0; k <= 4; k++) dist = Math.Min(dist, DistAoSegmento(V2.Lerp(m0, br.Mao, k / 4f), ag.Braco.Ombro, ag.Braco.Mao));
                // Tolerance is the palm radius plus 0.1 scale.
                if (dist > palma + 0.1f * b.Escala) continue;

                var chaveBraco = ((long)br.GetHashCode() << 32) ^ (uint)ag.Braco.GetHashCode();
                // Even during cooldown, a touch returns true, so it never becomes a body slap.
                if (_espera.TryGetValue(chaveBraco, out var prox) && agora < prox) return true;
                _espera[chaveBraco] = agora + 0.28f;

                // janela expirada: recomeça a contagem
                if (!_tapasAte.TryGetValue(ag.Braco, out var fim) || agora > fim) _tapasNoBraco[ag.Braco] = 0;
                int n = (_tapasNoBraco.TryGetValue(ag.Braco, out var v) ? v : 0) + 1;
                _tapasNoBraco[ag.Braco] = n; _tapasAte[ag.Braco] = agora + JanelaDosTapas;
                TapasNoBraco++;
                // The force ramps from 0 at 2.6 to 1 at 9.6 scales/s. For example, sp 6.1 gives
                // 0.5.
                float forca = Mathf.Clamp01((sp - LimiarTapa) / 7f);
                V2 onde = br.Mao;
                Efeitos.Impacto(P(onde), 0f, forca, 0, 0);
                Sons.Tocar(Som.Tapa, P(onde), 0.55f + 0.6f * forca, 1.2f);
                // a mão que bateu perde parte da velocidade
                br.Vel = br.Vel - br.VelRelativa * 0.55f;
                UltimoEvento = "tapa no braço de " + ag.Quem.Pc.PlayerId + " (" + n + "/" + TapasParaSoltar + ")";
                if (n < TapasParaSoltar) return true;

                _tapasNoBraco.Remove(ag.Braco); _tapasAte.Remove(ag.Braco);
                Escapes++;
                byte br2 = (byte)(ag.Braco == ag.Quem.D ? 1 : 0);
                // A remote grip is removed locally and the holder is told through Escapar. A local
                // grip goes through Soltar.
                if (ag.Remoto) { _agarroes.RemoveAt(a); ag.Braco.Ancora = null; RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.Escapar, ag.Quem.Pc.PlayerId, br2, V2.Zero); }
                else
                {
                    Soltar(a, "a vítima se soltou com tapas no braço");
                    ag.Braco.PegadaFechada = false;
                    AgarrarAlvo.Largar(ag.Braco);
                }

                Sons.Tocar(Som.Escapa, P(b.Centro), 1f, 0.8f);
                UltimoEvento = "SOLTOU-SE com tapas no braço de " + ag.Quem.Pc.PlayerId;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A vítima se soltou do nosso braço (aviso da rede): solta aqui também.
        /// </summary>
        internal static void EscapouDeMim(BracosDoJogador vitima, byte qual)
        {
            var meu = Bracos.Local;
            if (meu == null || vitima == null) return;
            // qual 0 selects E and any other value selects D. Only the first matching grip is
            // released.
            var br = qual == 0 ? meu.E : meu.D;
            for (int i = _agarroes.Count - 1; i >= 0; i--)
            {
                var a = _agarroes[i];
                if (!ReferenceEquals(a.Quem, meu) || !ReferenceEquals(a.Alvo, vitima) || !ReferenceEquals(a.Braco, br)) continue;
                Soltar(i, "a vítima se soltou com tapas no braço");
                br.PegadaFechada = false;
                AgarrarAlvo.Largar(br);
                Escapes++;
                return;
            }
        }

        // Distância de um ponto a um segmento.
        internal static float DistAoSegmento(V2 p, V2 a, V2 b)
        {
            V2 ab = b - a; float den = ab.Len2;
            // A degenerate segment gives the distance to a.
            float tt = den < 1e-8f ? 0f : Mathf.Clamp01(V2.Dot(p - a, ab) / den);
            return V2.Dist(p, a + ab * tt);
        }

        // Empurra um boneco: direto se podemos movê-lo, senão manda pela rede.
        internal static void Empurrar(BracosDoJogador t, V2 dir, float forca, float s)
        {
            if (t == null || !Ajustes.PermitirEmpurrar.Value) return;
            if (Autoridade.PodeMover(t))
                t.Reacao.Impulso(dir * forca, -Mathf.Sign(dir.X == 0 ? 1 : dir.X) * (160f + 380f * s), 0f,
                                 s > 0.55f ? (s - 0.55f) * 3f : 0f, 9f * t.Escala);
            else if (RedeBracos.Online)
                RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.Impulso, t.Pc.PlayerId,
                                  (byte)Mathf.Clamp(s * 255f, 1, 255), dir * (forca / Math.Max(0.05f, t.Escala)), 0, true);
        }

        private static void Tapa(BracosDoJogador b, BracoFisica br, BracosDoJogador t, float sp, V2 vr)
        {
            float esc = b.Escala;
            float forca = Mathf.Clamp01((sp - LimiarTapa) / 7f);          // 2.6 = gentil, 9+ = parede
            // A spinning slap needs accumulated spin above 4 and hand speed above 4 scales/s.
            bool girato = Mathf.Abs(br.GiroAcumulado) > 4f && sp > 4f;
            V2 dir = vr.Norm(new V2(1, 0));

            // For example, forca 0.5 gives (1.1 + 2.3) = 3.4 × esc × ForcaImpacto, multiplied by
            // 1.35 when spinning.
            float imp = (1.1f + 4.6f * forca) * esc * Ajustes.ForcaImpacto * (girato ? 1.35f : 1f);
            imp *= Gigante.ForcaDoBraco(b.Pc.PlayerId);
            if (Ajustes.PermitirEmpurrar.Value)
            {
                if (Autoridade.PodeMover(t))
                {
                    // tapa girando faz o alvo girar no sentido contrário
                    float giroS = girato ? -Mathf.Sign(br.GiroAcumulado) : 0;
                    t.Reacao.Impulso(dir * imp, -Mathf.Sign(dir.X == 0 ? 1 : dir.X) * (160f + 380f * forca), giroS,
                                     forca > 0.55f ? (forca - 0.55f) * 3f : 0f, 9f * esc);
                }
                else if (RedeBracos.Online)
                {
                    // boneco de outro: o dono aplica o impulso
                    short giro = (short)(girato ? -Math.Sign(br.GiroAcumulado) : 0);
                    RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.Impulso, t.Pc.PlayerId,
                                      (byte)Mathf.Clamp(forca * 255f, 1, 255), dir * (imp / Math.Max(0.05f, t.Escala)), giro);
                }
            }
            // The hand loses 55% of its relative velocity on impact.
            br.Vel = br.Vel - vr * 0.55f;
            b.Forca.Gastar(0.035f + 0.045f * forca);

            var rend = t.Corpo();
            float z = rend ? rend.transform.position.z - 0.003f : 0f;
            int sl = rend ? rend.sortingLayerID : 0, so = rend ? rend.sortingOrder : 0;
            V2 onde = V2.Lerp(br.Mao, t.Centro, 0.25f);
            Efeitos.Impacto(P(onde), z, forca, sl, so, girato);
            Sons.Tocar(Som.Tapa, P(onde), 0.55f + 0.6f * forca, 1.12f - 0.25f * forca);
            if (girato) Sons.Tocar(Som.Boing, P(onde), 0.7f, 1f);

            Tapas++;
            UltimoEvento = (girato ? "TAPA GIRATÓRIO" : "tapa") + " no " + t.Pc.PlayerId +
                           " vel=" + sp.ToString("0.0") + " força=" + forca.ToString("0.00");
        }

        // ---------- reação com física e render
        private static void Reagir(BracosDoJogador b, float dt)
        {
            var rs = b.Reacao;
            if (!b.Visivel)
            {
                if (!rs.Parado) rs.Zerar();
                b.AplicarVisual();
                return;
            }
            // With nothing moving, visuals are not reapplied.
            if (rs.Parado && !b.VisualMexido && b.Afundar <= 0f) // nada mexendo: nada a fazer
                return;

            V2 desl = rs.Passo(dt, b.Escala);
            if (desl.Len2 > 1e-10f) Mover(b, desl);
            if (rs.Pousou)
            {
                Sons.Tocar(Som.Bonk, P(b.Centro), 0.8f, 1);
                var ps = b.Corpo();
                if (ps) Efeitos.Poeira(P(b.Posicao), ps.transform.position.z - 0.003f, ps.sortingLayerID, ps.sortingOrder);
            }
            if (rs.Bateu) Sons.Tocar(Som.Bonk, P(b.Centro), 0.7f, 0.8f);

            b.AplicarVisual();
        }

        // Desloca um boneco respeitando as paredes.
        internal static void Deslocar(BracosDoJogador b, V2 desl)
        {
            if (desl.Len2 > 1e-10f) Mover(b, desl);
        }

        private static void Mover(BracosDoJogador b, V2 desl)
        {
            // A body we cannot move only has its velocity cleared.
            if (!Autoridade.PodeMover(b)) { b.Reacao.Vel = V2.Zero; return; }

            V2 p0 = b.Pes();
            float r = b.RaioDosPes();

            // Feet overlapping a wall at 70% radius snap back to the last non-overlapping foot
            // position. Only positions that pass this test are stored.
            if (Paredes.Sobrepoe(p0, r * 0.7f))
            {
                // pés dentro da parede: volta pro último ponto seguro
                if (b.UltimoSeguro.HasValue)
                    Teleportar(b, b.Posicao + (b.UltimoSeguro.Value - p0));
                b.Reacao.Vel = V2.Zero;
                return;
            }
            b.UltimoSeguro = p0;

            // Anything above 0.8 × foot radius is dropped, not carried to the next frame.
            desl = desl.Limita(r * 0.8f);
            float f = Paredes.Varrer(p0, desl, r, out var n);

            V2 passo = desl;
            if (f < 1f)
            {
                // Stops 2% of the sweep short of the hit so the feet stay off the wall.
                passo = desl * Math.Max(0f, f - 0.02f);
                V2 sobra = desl - passo;
                if (n.Len2 > 0)
                {
                    // o que sobra desliza ao longo da parede
                    V2 corre = sobra - n * V2.Dot(sobra, n);
                    float f2 = Paredes.Varrer(p0 + passo, corre, r, out _);
                    passo += corre * Math.Max(0f, f2 - 0.02f);
                    b.Reacao.BaterNaParede(n);
                }
                else
                    b.Reacao.BaterNaParede(-desl.Norm(new V2(1, 0)));
            }

            if (passo.Len2 < 1e-12f) return;

            // não termina o passo dentro de uma parede
            if (Paredes.Sobrepoe(p0 + passo, r * 0.7f))
            {
                b.Reacao.BaterNaParede(-desl.Norm(new V2(1, 0)));
                return;
            }

            Teleportar(b, b.Posicao + passo);
        }

        private static void Teleportar(BracosDoJogador b, V2 para)
        {
            try
            {
                PorNoLugar(b.Pc, P(para));
                b.Posicao = para;
            }
            catch { b.Reacao.Vel = V2.Zero; }
        }

        // Reposiciona o personagem: salto grande, modo livre ou personagem de outro vão pelo
        // SnapTo da rede; passo pequeno do nosso personagem move corpo e transform direto.
        internal static void PorNoLugar(PlayerControl pc, Vector2 v)
        {
            if (pc == null) return;
            try
            {
                var pos = pc.transform.position;
                var d = new Vector2(pos.x, pos.y) - v;
                // 1.21 is 1.1², so jumps longer than 1.1 units go through SnapTo.
                bool salto = d.x * d.x + d.y * d.y > 1.21f;
                if (Autoridade.Freeplay || salto || !pc.AmOwner)
                {
                    pc.NetTransform.SnapTo(v);
                    Saltos++;
                }
                else
                {
                    var rb = pc.MyPhysics != null ? pc.MyPhysics.body : null;
                    if (rb != null) rb.position = v;
                    pc.transform.position = new Vector3(v.x, v.y, pos.z);
                    PassosLisos++;
                }
            }
            catch { }
        }

        // ---------- barra
        private static void Barra(float dt)
        {
            _barra?.Esconder();
            try { BarrasNaTela.Quadro(dt); } catch (Exception e) { UltimoEvento = "barras: " + e.Message; }

        }

        private static Vector2 P(V2 v) => new(v.X, v.Y);

        public static string Resumo() =>
            "tapas=" + Tapas + " agarroes=" + Agarroes + " arremessos=" + Arremessos +
            " recusados=" + AgarroesRecusados + " soltosPeloTempo=" + SoltosPeloTempo +
            " segurando=" + _agarroes.Count +
            " ultimo=[" + UltimoEvento + "]";

        // por jogador que nos segura: tempo acumulado e última vez visto
        private static readonly Dictionary<byte, (float Acc, float Visto)> _meSegurou = new();
        /// <summary>
        /// A grip is either ours (Remoto false) or another player's grip on our body (Remoto true),
        /// and the two are handled differently throughout.
        /// </summary>
        private sealed class Agarrao
        {
            public BracosDoJogador Quem = default!;     // quem agarrou
            public BracosDoJogador Alvo = default!;     // quem foi agarrado
            public BracoFisica Braco = default!;        // qual braço
            public V2 Offset;                            // ponto preso, relativo ao centro do alvo
            public float Desde;
            public float Longe;          // tempo seguido fora do alcance (ou com a mão aberta, se remoto)
            public bool Remoto;     // agarrão que veio da rede
        }
    }
}
