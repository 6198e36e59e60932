using System;
using System.Collections.Generic;
using RaldeVel.Nucleo;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace RaldeVel.Jogo
{
    /// <summary>
    /// A faca do impostor no braço: fisica, com estocada de verdade.
    ///
    /// O kit nativo (Sabotador) nao serve: a estocada do jogo e so um
    /// deslocamento (estilhaco de espelho estica no vazio e a faca atravessa o
    /// corpo no display), o botao de matar teleporta o impostor ATE o alvo, e o
    /// Sabotar TIRA o botao de matar. Aqui e ao reves: o jogo faz
    /// o papel de entrada e o de regra, e quem decide a estocada e a FISICA.
    ///
    /// Como funciona:
    /// - Alternar() (TAB) saca a faca na mao que tiver fazendo menos pose de
    ///   arma do jogo (POSE_ARMA_LIMIAR): o braco a frente de um espelho nunca
    ///   saca. Quando o botao de matar do jogo esta pronto, ele tambem saca.
    /// - Na mao da faca: cabo na palma, lamina na direcao do braco (Desenhar).
    /// - Arfar a mao com a faca e, se ela chega no jogador (furo ou caminho da
    ///   mao), o jogo recebe o pedido de matar (Estocada): o consumidor de
    ///   sempre decide se pode mesmo, e os protetores valem.
    /// - NaoTeleporta desfaz o teleporte da kill nativa (so no tempo do pedido
    ///   recusado ou da corrida que acaba), pra faca e botao nao pularem.
    /// - No duto a estocada parte do proprio duto: qualquer jogador preso no
    ///   mesmo buraco e atingivel na hora, e a mao DENTRO do duto tambem mata.
    ///
    /// Tem o esconderijo de sempre: a faca so aparece pros
    /// outros se eles mesmos usam o mod.
    /// </summary>
    internal static class Faca
    {
        /// <summary>
        /// The rest of these fields drive NaoTeleporta. _esperaAceite means a kill was requested
        /// and not yet seen taking effect. _segurando means it took effect and the pre-kill
        /// position is being held. Desistir clears both.
        /// </summary>
        private static GameObject _go;
        private static SpriteRenderer _sr;
        private static Sprite _sprite;
        private static float _segurarAte;
        private static Vector2 _posAntes;
        private static bool _segurando;
        private static bool _esperaAceite;
        private static bool _viuParado;
        private static float _pedidoEm;
        private static PlayerControl _vitima;

        /// <summary>
        /// Each action overwrites this status text, but NaoTeleporta appends to it, so one line can
        /// show the request and the snap-back together.
        /// </summary>
        public static string Ultimo = "";
        /// <summary>Telemetria de quem recusa o pedido (celular/protetor) e do que sobra da rodagem.</summary>
        public static int Pedidos, PedidosEmReuniao, SemAceite, TeleportesDesfeitos, GuardadasNaReuniao, Kills;
        public static int PedidosAoServidor;

        /// <summary>Quanto da pose do limiar de arma ainda pode ser estocada com a faca.</summary>
        public const float LimiarFacada = 0.45f;

        /// <summary>A faca esta sacada (TAB).</summary>
        public static bool Sacada { get; private set; }

        /// <summary>A jogada e a mao da faca: so dois braços no jogo agora
        /// (a faca guardada nao reserva braço), e a mao fica fechada.
        /// Estado vigente da sacada, pra nao depender do codigo do outro.</summary>
        internal static bool EhMaoDaFaca(BracosDoJogador b, BracoFisica br)
            => Sacada && b != null && b.Local && br == Mao(b);

        /// <summary>A faca esta na mao ESQUERDA (senão a direita). Escolhida no
        /// MEIO do impulso, na mao que ta agindo (so ela carrega o imã do mouse);
        /// em duas maos a mais afastada das costas, que e a que o jogo mais ergue.
        /// Depois da escolha as duas trocam livremente de papel (desenhar, pressao,
        /// onda e rede per-braco) — so a faca fica travada nela ate voltar a guardar.</summary>
        public static bool NaEsquerda { get; private set; }

        /// <summary>
        /// Follows NaEsquerda, which changes only when the knife is drawn, so the knife hand stays
        /// fixed until it is holstered.
        /// </summary>
        internal static BracoFisica Mao(BracosDoJogador b)
            => NaEsquerda ? b.E : b.D;

        private static bool MaoVisivel(BracosDoJogador b)
            => NaEsquerda ? b.BracoEVisivel : b.BracoDVisivel;

        /// <summary>Em qual mao jogar a faca, na hora que o jogador aperteia a tecla.</summary>
        private static bool EscolherEsquerda(BracosDoJogador l)
        {
            // A hand that is alone in being driven by input always gets the knife.
            bool cE = l.E.Controlado, cD = l.D.Controlado;
            if (cE != cD)
                return cE;
            // Both hands driven: the right hand wins.
            if (cD) // as duas maos no impulso: a mais afastada das costas joga
                return false;
            // Neither hand is driven, so compare reach as a fraction of arm length. The floor
            // keeps a zero length or scale from dividing by zero.
            float tamV = System.Math.Max(0.0001f, Ajustes.Perfil.Comprimento * l.Escala);
            float ergE = V2.Dist(l.E.Mao, l.E.Ombro) / tamV;
            float ergD = V2.Dist(l.D.Mao, l.D.Ombro) / tamV;
            // The left hand must reach more than 0.25 arm-lengths further, so ties go right. With
            // tamV 2, a left distance of 1.6 (0.8) beats a right distance of 0.9 (0.45), because
            // 0.8 > 0.7.
            return ergE > ergD + 0.25f;
        }

        /// <summary>
        /// Any failure reading the timer reads as 0, which every caller treats as cooldown over.
        /// </summary>
        private static float TimerDaKill()
        {
            try
            {
                return PlayerControl.LocalPlayer.killTimer;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Remote knife objects stay in _outras and are only deactivated, so they are reused when
        /// shown again.
        /// </summary>
        internal static void Esconder()
        {
            Sacada = false;
            Desistir();
            try
            {
                if (_go != null && _go.activeSelf)
                    _go.SetActive(false);
            }
            catch { }
            foreach (var g in _outras.Values)
            {
                try
                {
                    if (g != null && g.activeSelf)
                        g.SetActive(false);
                }
                catch { }
            }
        }

        /// <summary>
        /// Resets only the teleport-undo state. Sacada and the hand grip are left alone.
        /// </summary>
        private static void Desistir()
        {
            _esperaAceite = false;
            _segurando = false;
            _viuParado = false;
            _vitima = null;
        }

        /// <summary>Reuniao/resultado: o teleporte do botao de matar nativo,
        /// a faca sendo impedida e o "guardei por seguranca" nao valem ali —
        /// o pedido no meio da reuniao teleportaria o jogador como se tivesse
        /// matado. Na reuniao a faca simplesmente fica guardada e o mod conta.</summary>
        internal static bool EmReuniao()
        {
            try
            {
                // The exile screen counts as a meeting too. A failed lookup reads as not in a
                // meeting.
                return MeetingHud.Instance != null || ExileController.Instance != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>O pedido/clique de matar da faca etemporadamente valido —
        /// o mesmo CmdCheckMurder: morto, em reuniao ou fora da corrida nao pode.</summary>
        internal static bool PodeUsarAgora()
        {
            try
            {
                if (EmReuniao())
                    return false;
                PlayerControl eu = PlayerControl.LocalPlayer;
                if (eu == null || ShipStatus.Instance == null)
                    return false;
                // Freeplay skips the game-started check, so the knife works in practice mode.
                if (!Autoridade.Freeplay)
                {
                    if (AmongUsClient.Instance == null || !AmongUsClient.Instance.IsGameStarted)
                        return false;
                }
                // Inside a vent, CanMove alone is not required.
                return eu.inVent || eu.CanMove;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Impostor vivo de papel (Data.Role; Role.IsImpostor pode ser
        /// nulo num impostor vivo e a faca sumiria pro que toca o Role).</summary>
        private static bool SouImpostorVivo()
        {
            try
            {
                PlayerControl p = PlayerControl.LocalPlayer;
                // A null Role counts as not an impostor, so the knife stays holstered.
                return p != null && p.Data != null && !p.Data.IsDead && p.Data.Role != null && p.Data.Role.IsImpostor;
            }
            catch
            {
                return false;
            }
        }

        public static void Alternar()
        {
            if (!SouImpostorVivo() || !Ajustes.FacaFisica.Value)
            {
                // This forces the holstered state without releasing the hand grip.
                Sacada = false;
                return;
            }
            // Com a faca sacada, o TAB vira o matar DELA, por toque: estocada no
            // alvo no alcance da mao da faca (ou matar de perto) e mata pelo botao,
            // no mesmo lugar da entrada do pocao. Fora daqui um TAB de pressa no
            // chao ainda era o botao nativo (que abre um kit a mais) e guardava a
            // faca — o que fazia a gente sair no alvo e nao acontecer nada.
            if (Sacada && PodeMatarAgora(out PlayerControl alvoDoTab))
            {
                MatarPeloBotao(alvoDoTab);
                return;
            }
            // No Gigante a faca nao entra NUNCA, sacada ou nao: com ela sacada,
            // essa linha so guardava a faca (a casa do TAB sempre foi o botao de
            // matar, nao sacar). Digitar ? na partida estragava a rodagem inteira.
            if (!Sacada && Gigante.Ativo)
            {
                Ultimo = "faca: o parasita gigante está solto";
                return;
            }
            // Reuniao/resultado: a partida do botao de matar ali estragava a
            // rodagem — abriu a faca sem cooldown, guardou "por seguranca" e a
            // kill caiu no lobby de pos. A faca simplesmente nao funciona em
            // reuniao; guardar com a faca sacada tambem encerra ali.
            if (!Sacada && EmReuniao())
            {
                Ultimo = "faca: em reunião";
                return;
            }
            BracosDoJogador l = Bracos.Local;
            // Guardada, a faca so e SACADA com o cooldown zerado — fica pronta
            // junto com o botao de matar do jogo. Sacada, o botao no teto tambem
            // guarda de uma vez (faca que nao mata vira peso no braco).
            if (!Sacada && TimerDaKill() > 0.05f)
            {
                Ultimo = "faca: cooldown " + TimerDaKill().ToString("0.0") + " s";
                return;
            }
            // The hand is picked before the toggle and only on draw, so holstering never swaps
            // hands.
            if (!Sacada && l != null)
                NaEsquerda = EscolherEsquerda(l);
            Sacada = !Sacada;
            // Estocada ignores stabs for 0.35 s after this moment, so drawing the knife cannot
            // itself count as a thrust.
            if (Sacada)
                _sacouEm = Time.unscaledTime;
            if (l != null)
            {
                // The grip mirrors Sacada. Quadro also re-asserts it every frame while the knife
                // is out.
                Mao(l).PegadaFechada = Sacada;
            }
            Ultimo = Sacada ? "faca sacada na " + (NaEsquerda ? "esquerda" : "direita") : "faca guardada";
            if (l != null)
            {
                V2 maoF = Mao(l).Mao;
                // On draw, the sound plays at 1.6 pitch; on holster, a different sound plays at
                // normal pitch.
                Sons.Tocar(Sacada ? Som.SorteDaKill : Som.Plop, new Vector2(maoF.X, maoF.Y), 0.7f, Sacada ? 1.6f : 1f);
            }
        }
        /// <summary>A faca esta sacada e tem matar etemporada por alvo
        /// (bem pertinho do corpo): o mesmo pedido CmdCheckMurder do botao,
        /// so que por toque na mao e sem encostar na faca.</summary>
        internal static bool PodeMatarAgora(out PlayerControl alvo)
        {
            // On a false return, alvo can still be set, for example to a dead player. Use it only
            // when the result is true.
            alvo = null;
            try
            {
                // Vents and the giant always return false here. Kills from a vent go through
                // EstocadaNoDuto instead.
                if (!Sacada || !SouImpostorVivo() || NoDuto() || Gigante.Ativo)
                    return false;
                if (TimerDaKill() > 0.05f)
                    return false;
                if (!PodeUsarAgora())
                    return false;
                PlayerControl eu = PlayerControl.LocalPlayer;
                KillButton kb = DestroyableSingleton<HudManager>.InstanceExists ? DestroyableSingleton<HudManager>.Instance.KillButton : null;
                // The HUD kill button's current target wins. The role's FindClosestTarget is only
                // a fallback.
                alvo = kb != null ? kb.currentTarget : null;
                if (alvo == null)
                    alvo = eu.Data.Role.FindClosestTarget();
                return alvo != null && alvo.Data != null && !alvo.Data.IsDead;
            }
            catch
            {
                alvo = null;
                return false;
            }
        }

        // O rotulo da dica da faca consulta FindClosestTarget (passeia por todo
        // o jogo no mesmo quadro que desenha as linhas da faca e o alcance):
        // so quadros de 0,1 s, com o ultimo resultado reaproveitado.
        private static string _rotulo = "FACA";
        /// <summary>
        /// Starts at 0, so the first read after drawing refreshes at once.
        /// </summary>
        private static float _proxRotulo;

        /// <summary>O esta no tooltip da faca: o que a tecla faz AGORA. Com
        /// a faca sacada e alvo etemporadamente valido, a tecla mata (o TAB
        /// ja matava desde sempre, mas nada dizia isso).</summary>
        public static string Rotulo
        {
            get
            {
                if (!Sacada)
                    return "FACA";
                float agora = Time.unscaledTime;
                // The label may be up to 0.1 s stale after a state change.
                if (agora >= _proxRotulo)
                {
                    _proxRotulo = agora + 0.1f;
                    _rotulo = PodeMatarAgora(out PlayerControl alvo) ? "MATAR" : "GUARDAR";
                }
                // While the knife is out, "FACA" is never shown. The cached initial value maps to
                // GUARDAR.
                return _rotulo == "FACA" ? "GUARDAR" : _rotulo;
            }
        }

        /// <summary>Matar pelo mesmo caminho do botao de kill: a mao da faca e
        /// teleportada na hora pro alvo (Interacoes.SemParede passa na 1a estocada,
        /// que ainda esta encostando nas costas da faca) e o pedido CmdCheckMurder
        /// segue o alvo dali pra frente do mesmo jeito que segue no nativo. O
        /// contador de tentativas e o cooldown trocado sao do PrepararKill; o timer
        /// zerado e devolvido pela Kill (Harmony Postfix), cheio sem o protetor.</summary>
        private static void MatarPeloBotao(PlayerControl alvo)
        {
            PlayerControl eu = PlayerControl.LocalPlayer;
            try
            {
                // A mao da faca ja sai voando pra vitima (ergueu e FormaDoInvalido
                // fazia a forca crescer 3x conforme subia: mao surreal acelerando.
                // Salto unico, sem crescer, e o tracking de formigamento do jogo ja
                // prendia de volta a 2.8u por segundo).
                BracosDoJogador b = Bracos.Local;
                if (b != null)
                {
                    var m = Mao(b);
                    Vector3 pa = alvo.transform.position;
                    // A one-time velocity kick of 8 × Escala toward the target, for example 12 at
                    // Escala 1.5. If the hand is already on the target, Norm falls back to the +X
                    // direction instead of a zero vector.
                    m.Vel += (new V2(pa.x, pa.y) - m.Mao).Norm(new V2(1f, 0f)) * (8f * b.Escala);
                }
                // So repete o pedido logo depois do anterior: cada CmdCheckMurder
                // negado pelo jogo abre um kit. O primeiro e imediato
                // (tem que ser, a mao ja esta LA) e cada nega manda repetir grudada
                // no teleporte ate matar.
                if (Time.unscaledTime < _proxPedido || !PodeUsarAgora())
                    return;
                _proxPedido = Time.unscaledTime + 0.6f;
                PrepararKill(alvo);
                // PermitirKill is true only around this call. The finally block clears it even if
                // the call throws, so no later kill inherits the permission.
                Bloqueios.PermitirKill = true;
                try
                {
                    eu.CmdCheckMurder(alvo);
                }
                finally
                {
                    Bloqueios.PermitirKill = false;
                }
                Kills++;
                Ultimo = "faca: MATAR pelo botão em " + alvo.PlayerId + " (o jogo valida)";
            }
            catch (Exception ex)
            {
                Ultimo = "faca (botão): " + ex.Message;
            }
        }

        private static float _proxPedido;

        /// <summary>Conta o pedido nos do Info e arma a janela do teleporte.
        /// O cooldown NAO e restaurado aqui: o pedido e pra valer, o cooldown
        /// so volta se o jogo recusar de verdade (speed-hack e cooldown
        /// curtissimo que tambem restaurava aqui batiam na punicao do anticheat).</summary>
        internal static void PrepararKill(PlayerControl alvo)
        {
            // Every request is counted, including ones made during a meeting.
            Pedidos++;
            if (EmReuniao())
                PedidosEmReuniao++;
            // While a previous kill's position is still being held, the anchor is kept, so a
            // second request cannot move the anchor to a spot the teleport already reached.
            if (_segurando)
                return;
            // The position is captured before the request, so it is the spot to return to if the
            // game teleports the impostor.
            _posAntes = PlayerControl.LocalPlayer.transform.position;
            _esperaAceite = true;
            _viuParado = false;
            _vitima = alvo;
            _pedidoEm = Time.unscaledTime;
        }

        private static bool Toca(BracosDoJogador t, V2 p)
        {
            // Ellipse test around the target body. 1.2 on the squared normalized distance widens
            // the radii by about 1.095. With RaioX 0.5, a point 0.54 away on X gives 1.166 and
            // hits.
            V2 d = p - t.Centro;
            float nx = d.X / t.RaioX, ny = d.Y / t.RaioY;
            return nx * nx + ny * ny <= 1.2f;
        }

        /// <summary>Impostor de celular pergunta uma vez como matar
        /// (TAB saca a faca). So pergunta, nunca recusa.</summary>
        private static IntPtr _dicaNaNave = IntPtr.Zero;

        private static void DicaDeMatar()
        {
            try
            {
                var nave = ShipStatus.Instance;
                // During a meeting the pointer is not recorded, so the hint still appears once the
                // meeting ends.
                if (nave == null || nave.Pointer == _dicaNaNave || MeetingHud.Instance != null)
                    return;
                _dicaNaNave = nave.Pointer;
                Jogo.Dicas.Mostrar(HudCelular.Ligado
                    ? "<color=#FF7070>Impostor:</color> FACA e, perto de alguém, o botão vira MATAR (ou encoste a faca)"
                    : "<color=#FF7070>Impostor:</color> FACA (" + Ajustes.TeclaFaca.Value + ") e, perto de alguém, de novo ou Q (ou encoste a faca)",
                    Ajustes.DicaSegundos.Value, false);
            }
            catch { }
        }

        /// <summary>
        /// Keyed by PlayerId, with one knife object per remote player, created on first need.
        /// </summary>
        private static readonly Dictionary<byte, GameObject> _outras = new Dictionary<byte, GameObject>();

        /// <summary>A faca dos outros, com o mesmo sinal do braco: sem
        /// BracoDVisivel nao tem braco nenhum, sem mostrar a faca tambem
        /// (Faca.Desenhar). Um objeto por id, na hora de cada quadro.</summary>
        internal static void FacasDosOutros()
        {
            foreach (BracosDoJogador l in Bracos.Todos)
            {
                if (l.Local || l.Pc == null)
                    continue;
                byte id = l.Pc.PlayerId;
                _outras.TryGetValue(id, out GameObject go);
                // FacaRemota sozinho e que nem sump: mao perto e
                // longe que nenhum corpo cobre largada teleportando 8u pra la
                // e voltando. Corpo nenhum cobre a mao longe paralisada, e sem
                // desenhar ela aparece e some em toda mesa de manutencao —
                // o que no celular chegava enganado, todo paralisado, e o
                // visual nao acompanhava o que ia pros outros.
                bool visivel = l.FacaRemota && (l.FacaRemotaNaEsquerda ? l.BracoEVisivel : l.BracoDVisivel);
                // The knife is shown only when the remote player reports it drawn and the arm
                // holding it is visible.
                if (!visivel)
                {
                    if (go != null && go.activeSelf)
                        go.SetActive(false);
                    continue;
                }
                if (go == null)
                {
                    // HideAndDontSave plus DontDestroyOnLoad keep the object alive across scene
                    // loads, so the dictionary entry stays valid.
                    go = new GameObject("RaldeVel_faca_" + id);
                    go.hideFlags = HideFlags.HideAndDontSave;
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    go.AddComponent<SpriteRenderer>().sprite = SpriteDaFaca();
                    _outras[id] = go;
                }
                if (!go.activeSelf)
                    go.SetActive(true);
                BracoFisica mao = l.FacaRemotaNaEsquerda ? l.E : l.D;
                V2 dir = mao.DirMao;
                // The grip sits 0.9 palm radii past the hand along its direction. The sprite pivot
                // is at 8% of its width, so the handle end lands there.
                V2 cab = mao.Mao + dir * (Ajustes.Perfil.RaioPalma * l.Escala * 0.9f);
                SpriteRenderer corpo = l.Corpo();
                // With sorting layer and order copied from the body, the slightly smaller z puts
                // the knife just in front of that body.
                float z = corpo != null ? corpo.transform.position.z - Profundidade.Frente - 0.0004f : 0f;
                go.transform.position = new Vector3(cab.X, cab.Y, z);
                // Angulo is in radians, and Unity wants degrees.
                go.transform.localEulerAngles = new Vector3(0f, 0f, dir.Angulo * 180f / (float)Math.PI);
                // The sprite is 1 unit long (96 px at 96 px per unit), so the knife is 0.42 ×
                // Escala units long.
                float esc = l.Escala * 0.42f;
                go.transform.localScale = new Vector3(esc, esc, 1f);
                SpriteRenderer sr2 = go.GetComponent<SpriteRenderer>();
                if (corpo != null && sr2 != null)
                {
                    sr2.sortingLayerID = corpo.sortingLayerID;
                    sr2.sortingOrder = corpo.sortingOrder;
                }
            }
        }

        /// <summary>
        /// Each frame runs in this order: remote knives, local gating, meeting, the key, undoing
        /// the teleport, the cooldown holster, drawing, then stabbing.
        /// </summary>
        public static void Quadro(float dt)
        {
            try
            {
                // Remote knives update even when the local player is not an impostor, and their
                // errors cannot stop the local logic.
                FacasDosOutros();
            }
            catch { }
            BracosDoJogador l = Bracos.Local;
            if (!SouImpostorVivo() || l == null || !l.Visivel || !Ajustes.FacaFisica.Value)
            {
                // The grip is released here only if the knife was still marked as drawn.
                if (Sacada && l != null)
                    Mao(l).PegadaFechada = false;
                Sacada = false;
                if (_go != null && _go.activeSelf)
                    _go.SetActive(false);
                Desistir();
                return;
            }
            if (EmReuniao())
            {
                Desistir();
                if (Sacada)
                {
                    // A faca sacada entrou na reuniao (o teleporte do matar
                    // abria a tela com a mao na posicao do alvo): guarda
                    // calado e conta, o jogador vai ficar sabendo.
                    Sacada = false;
                    Mao(l).PegadaFechada = false;
                    GuardadasNaReuniao++;
                    Ultimo = "faca guardada: reunião";
                }
                if (_go != null && _go.activeSelf)
                    _go.SetActive(false);
                return;
            }
            DicaDeMatar();
            try
            {
                // The key is ignored while text input or other UI has blocked input.
                if (!EntradaPc.Bloqueado() && Input.GetKeyDown(Ajustes.TeclaFaca.Value))
                    Alternar();
            }
            catch { }
            // This runs before the cooldown holster below, so a teleport is still undone in the
            // frame the knife gets holstered.
            NaoTeleporta(l);
            // Quando o matar nativo etemporadamente valido, o faca saca sozinha
            // (um teclado so, no teto e no chao, Q e TAB). So entra
            // na sacada com o cooldown zerado e sai de novo no instante que ele
            // volta a contar — a faca nunca e desenhada, nem aceita toque, com o
            // botao de matar em cooldown. Q manual continua liberado (e um tapa).
            // Guardada, ela so fica pronta JUNTO com o botao;
            // sacada de antes e que guarda no instante do cooldown.
            if (Sacada && TimerDaKill() > 0.05f && !_segurando)
            {
                Sacada = false;
                Mao(l).PegadaFechada = false;
                Ultimo = "faca guardada: cooldown " + TimerDaKill().ToString("0.0") + " s";
                V2 mf = Mao(l).Mao;
                Sons.Tocar(Som.Plop, new Vector2(mf.X, mf.Y), 0.6f, 1f);
            }
            if (!Sacada)
            {
                if (_go != null && _go.activeSelf)
                    _go.SetActive(false);
                return;
            }
            // Set every frame because the grip can be released elsewhere while the knife is out.
            Mao(l).PegadaFechada = true;
            // A hidden arm hides the knife, but outside vents the stab still runs.
            if (MaoVisivel(l))
                Desenhar(l);
            else if (_go != null && _go.activeSelf)
                _go.SetActive(false);
            // A faca so existe fora da reuniao e de matar duas vezes seguidas:
            // o que estocava as maos das costas da faca em estado perpetuo de
            // reuniao (nao reagre, nao alcanca, nao e reconhecida como faca na
            // Onda) acabou aqui.
            if (!PodeUsarAgora())
                return;
            // No duto o jogador parou de andar e o movimento que conta e o do
            // braco: estoca quem esta preso no mesmo duto ou quem a MAO esta
            // tocando por dentro.
            if (NoDuto())
            {
                // In a vent, the trapped-player stab runs first. The hand stab runs only when the
                // arm is visible.
                EstocadaNoDuto(l);
                if (MaoVisivel(l))
                    Estocada(l);
                return;
            }
            Estocada(l);
        }

        private static void Desenhar(BracosDoJogador l)
        {
            // The local knife object is created lazily, the same way as the remote ones.
            if (_go == null)
            {
                _go = new GameObject("RaldeVel_faca");
                _go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_go);
                _sr = _go.AddComponent<SpriteRenderer>();
                _sr.sprite = SpriteDaFaca();
            }
            if (!_go.activeSelf)
                _go.SetActive(true);
            BracoFisica m = Mao(l);
            V2 dir = m.DirMao;
            V2 cab = m.Mao + dir * (Ajustes.Perfil.RaioPalma * l.Escala * 0.9f);
            SpriteRenderer corpo = l.Corpo();
            float z = corpo != null ? corpo.transform.position.z - Profundidade.Frente - 0.0004f : 0f;
            _go.transform.position = new Vector3(cab.X, cab.Y, z);
            _go.transform.localEulerAngles = new Vector3(0f, 0f, dir.Angulo * 180f / (float)Math.PI);
            float esc = l.Escala * 0.42f;
            _go.transform.localScale = new Vector3(esc, esc, 1f);
            if (corpo != null)
            {
                _sr.sortingLayerID = corpo.sortingLayerID;
                _sr.sortingOrder = corpo.sortingOrder;
            }
        }

        private static bool NoDuto()
        {
            try
            {
                return PlayerControl.LocalPlayer.inVent;
            }
            catch
            {
                return false;
            }
        }

        private static void EstocadaNoDuto(BracosDoJogador l)
        {
            BracoFisica m = Mao(l);
            // A hand not driven by input, or moving slower than LimiarFacada × Escala relative to
            // the body, never stabs. At Escala 2 the hand needs 0.9.
            if (!m.Controlado || m.VelRelativa.Len / l.Escala < LimiarFacada)
                return;
            // Outside freeplay, the vent kill needs the arms network online.
            if (!Autoridade.Freeplay && !RedeBracos.Online)
                return;
            PlayerControl eu = PlayerControl.LocalPlayer;
            float timer;
            try
            {
                timer = eu.killTimer;
            }
            catch
            {
                // An unreadable timer aborts, rather than reading as ready.
                return;
            }
            // Em que buraco o impostor esta: a estocada e POR ELE — qualquer um
            // preso ali, menos impostor, e morto. A posicao dos outros foi abolida nos dois lados
            // (a faca no duto nao se fia em onde o preso tava).
            int dutoEu = -1;
            try
            {
                Vector3 pe = eu.transform.position;
                if (Dutos.DutoEmQueEsta(new V2(pe.x, pe.y), out Dutos.InfoDoDuto inDuto))
                    dutoEu = inDuto.Vent.Id;
            }
            catch { }
            // No vent found for the impostor's position means no target.
            if (dutoEu < 0)
                return;
            List<BracosDoJogador> presos = Presos.NoDuto(dutoEu);
            if (presos.Count == 0)
                return;
            // Janela contra repeticao e kill em burst da sacudida da mao no
            // ar por 0 ms: metade do kill timer de espera (o multar ja
            // bate quando o timer esta maduro).
            if (Time.unscaledTime < _proxPedido)
                return;
            // This is a strict check: unlike drawing, there is no 0.05 s slack.
            if (timer > 0f)
            {
                Ultimo = "faca no duto: cooldown " + timer.ToString("0.0") + " s";
                return;
            }
            // Acerto na faca: o que tem dentro do mesmo duto, do mais perto.
            BracosDoJogador alvo = presos.Find(p => !(p.Pc != null && p.Pc.Data != null && p.Pc.Data.Role != null && p.Pc.Data.Role.IsImpostor));
            if (alvo == null)
                return;
            // Anyone other than freeplay goes through the server with case 1 and the vent
            // location. If the lookup fails, the point is V2.Zero.
            if (!Autoridade.Freeplay)
            {
                // Caso igual do fora do duto: a mao ja esta DENTRO (o usuario foi
            // AO duto de proposito, entrou no lugar certo na mao),
            // entao nada de teleporte de 7m de cada vez: pede a morte como estando
            // no mesmo balde. Caso 0 (a mao saiu do duto e foi estocar o de fora,
            // que e outro lugar: leva e morre) continua indo ate o alvo.
            V2 lugarDoDuto = V2.Zero;
            try { Vector3 pEu = eu.transform.position; if (Dutos.DutoEmQueEsta(new V2(pEu.x, pEu.y), out Dutos.InfoDoDuto infEu)) lugarDoDuto = infEu.Lugar; } catch { }
            PedirAoServidor(eu, alvo, 1, lugarDoDuto);
                return;
            }
            // Host: o multar cobra pelo mesmo Murder dos nativos — com o timer
            // que realmente manda nesse caminho (raspagem ZERADA bloqueia TODO
            // Murder; timer de cona rejeita no host).
            try
            {
                // The target is released before the kill.
                Presos.Soltar(alvo.Pc.PlayerId);
                MatarSemAnimacao(eu, alvo, dutoEu);
                Kills++;
                Ultimo = "faca: matou " + alvo.Pc.PlayerId + " dentro do duto " + dutoEu
                    + " (o corpo cai no porão)";
            }
            catch (Exception ex)
            {
                Ultimo = "faca no duto: " + ex.Message;
            }
        }

        /// <summary>Cliente online: a faca de dentro do duto mata pelo canal
        /// dos bracos (RpcMurderDeb faltando tambem ZERA o Murder deste cliente).
        /// O servidor faz a conta que ja faz a estocada com a mao
        /// de fora do duto — busca e arrasto andam nele — e o desenho do duto
        /// ja entra la; o celular desenha igual no chao.</summary>
        private static void PedirAoServidor(PlayerControl eu, BracosDoJogador alvo, byte caso, V2 ponta)
        {
            // Without the arms network nothing is sent and nothing is counted.
            if (!RedeBracos.Online)
            {
                Ultimo = "faca de dentro do duto: online precisa da rede dos braços";
                return;
            }
            byte corpoId;
            try
            {
                corpoId = alvo.Pc.PlayerId;
            }
            catch
            {
                return;
            }
            // The victim id and case go out as the message payload.
            RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.FacaDoDuto, corpoId, caso, ponta, 0, true);
            // Busca e arrasto (o caso que era as fotos 11.23) sao movidos pelo
            // servidor, por mim e pelo celular: conta igual aos outros tres.
            PedidosAoServidor++;
            // Both counters rise as soon as the message is sent, before any answer.
            Kills++;
            // O cooldown que conta e o do jogo (Murder fica no duto; na volta
            // uma kill cedo demais acordaria o kill timer do meio).
            try
            {
                // The local kill timer resets right away, so the cooldown checks in both stab
                // paths block a repeat even though no result has arrived yet.
                eu.SetKillTimer(GameManager.Instance.LogicOptions.GetKillCooldown());
            }
            catch { }
            try
            {
                if (eu.KillSfx != null)
                    SoundManager.Instance.PlaySound(eu.KillSfx, false, 0.8f, null);
            }
            catch { }
            Ultimo = "faca de dentro do duto: pedi ao servidor a morte de " + corpoId
                + (caso == 1 ? " (preso no mesmo buraco)" : " (a mão saiu do duto)");
        }

        /// <summary>O RpcAcausaKill do host/solo vai pelo MESMO caminho do
        /// multar: morre, o corpo nasce no porão (Porao.CriarCorpo rastreia e dá
        /// Die() nele), sai do duto com animacao e cai lento; o
        /// vivo mata sem animacao de kill e o timer responde na hora
        /// (RpcSetKillTimer do host). O bloqueio dos RpcMurder de cobra do
        /// impostor nao se aplica (a faca nao e o botao nem estoca do chao).
        /// Ele saiu do duto na hora que apareceu o corpo (Presos.Soltar,
        /// chamado antes), pra nao cair junto com ele no caminho.</summary>
        private static void MatarSemAnimacao(PlayerControl eu, BracosDoJogador alvo, int dutoDoAlvo)
        {
            // The position is captured before the vent exit and the death, so the body is placed
            // where the victim was.
            PlayerControl pc = alvo.Pc;
            V2 pos = alvo.Centro;
            try
            {
                // A negative vent id (the hand-out-of-vent case) skips both the vent exit and the
                // body relocation.
                if (dutoDoAlvo >= 0 && pc.inVent)
                    pc.MyPhysics.RpcExitVent(dutoDoAlvo);
            }
            catch { }
            // O corpo antes do Die(): achando o DeadBody do jogo no clique se o Die
            // leva o travado embora (a catapulta do Gigante ia matar em silencio,
            // sem animacao nem corpo — no porão soma ao recado de todos os corpos).
            DeadBody corpoJogo = null;
            // The body is created before Die(), so it exists even if Die() takes the player out of
            // the tracked state.
            try { corpoJogo = Porao.CriarCorpo(pc, false); } catch { }
            // reason so pra assinatura (RpcAcausaKill): CheckDeathRpc via
            // PlayPlayerRpc(noCheck) nao confere quem manda, entao serve
            // pra host E cliente (celular faz igual).
            pc.Die(DeathReason.Kill, false);
            if (dutoDoAlvo >= 0 && corpoJogo != null)
            {
                try { Porao.ReceberCorpo(corpoJogo, pos, corpoJogo.transform.localScale); } catch { }
            }
            try
            {
                eu.SetKillTimer(GameManager.Instance.LogicOptions.GetKillCooldown());
            }
            catch { }
            try
            {
                if (eu.KillSfx != null)
                    SoundManager.Instance.PlaySound(eu.KillSfx, false, 0.8f, null);
            }
            catch { }
        }

        private static void Estocada(BracosDoJogador l)
        {
            BracoFisica m = Mao(l);
            // There is a 0.35 s grace after drawing.
            if (Time.unscaledTime - _sacouEm < 0.35f)
                return;
            // O dreno da retida NA CONSTRUCAO envelhece a amostra (queda fake
            // de 5/s ate 0,2 s): retida com a mao sacada disparava estocada na
            // troca de papel. O giro relativo ao corpo tambem some (maozinha
            // colada acompanha o Corpo → relativa pequena, sem estocada); o
            // pedido real segue na velocidade absoluta da Onda.
            // No duto a faca sai DO buraco — a mao tem que arfar, o jogador
            // nao anda mais: estocando parado na retida (ou repartindo o
            // impulso, com a faca sacada) nunca atingia.
            if (NoDuto())
            {
                if (!m.Controlado || m.VelRelativa.Len / l.Escala < LimiarFacada)
                    return;
            }
            PlayerControl eu = PlayerControl.LocalPlayer;
            float timer;
            try
            {
                timer = eu.killTimer;
            }
            catch
            {
                return;
            }
            // The tip probe is 0.3 × Escala ahead of the hand. Tip, midpoint and hand are all
            // tested, so a fast swing cannot skip past a thin body between frames.
            V2 cab = m.Mao + m.DirMao * (0.3f * l.Escala);
            foreach (BracosDoJogador t in Bracos.Todos)
            {
                // Self, invisible and vent-trapped players are skipped. Trapped ones belong to
                // EstocadaNoDuto.
                if (t == l || !t.Visivel || Presos.EstaPreso(t))
                    continue;
                if (Toca(t, cab) || Toca(t, V2.Lerp(m.Mao, cab, 0.5f)) || Toca(t, m.Mao))
                {
                    // Atravessar parede worldgen NAO acerta —
                    // origem na face da parede como a Cama/Pendurar
                    // (OrigemDaParede). Travas que impediriam a morte vizinha
                    // tambem barram a estocada: raio do braco ate 1 (exclusivo;
                    // na face em si segue acertando) e o quadro da Porta
                    // fechada (a mao atravessava a porta
                    // fechada e o corpo caia no proprio passeio do impostor,
                    // a porta de lugar nenhum). Livre e 0 pra cima, sem custo.
                    if (Interacoes.Paredes.Livre(Interacoes.OrigemDaParede(l, m), t.Pes()) < 1f)
                        continue;
                    // Resfriado pelo timer de kill: o override do
                    // PerformKill dessa flag rejeita em silencio e a mao da faca
                    // ficava congelada 2 minutos. Resfriado, a estocada na mao
                    // espera calada (o cooldown apaga de uma vez); agarrar e na
                    // praia do Gigante seguem, e a resposta voice-title some.
                    if (timer > 0f)
                    {
                        Ultimo = "faca: cooldown " + timer.ToString("0.0") + " s";
                        return;
                    }
                    try
                    {
                        // NUNCA um impostor (eu nem o alvo).
                        // O caso do 9/8: a estocada matou outro impostor e a
                        // punicao Uno Reverse ZEROU o cooldown do atacante (fim
                        // de todo Murder mais o meu Refresh), e o defuncto atenuou
                        // o host de 2.5 em 2.5s — 2 corpos, sem cooldown, 24s.
                        // Tambem na pratica de matar imp, AGORA: nem com ela
                        // "livre" a rodagem registra a tentativa.
                        if (t.Pc.Data.Role != null && t.Pc.Data.Role.IsImpostor)
                            continue;
                        if (NoDuto())
                        {
                            if (!Autoridade.Freeplay)
                            {
                                // Caso igual do fora do duto: mao JA dentro, pede
                                // morte no mesmo balde em vez de teleportar + matar.
                            PedirAoServidor(eu, t, 0, cab);
                                return;
                            }
                            // Mao saindo do duto: cai no mesmo caminho do
                            // duto (timer liberado, animacao-nenhuma, suor e
                            // drain do host).
                            MatarSemAnimacao(eu, t, -1);
                            Kills++;
                            Ultimo = "faca: matou " + t.Pc.PlayerId
                                + " com a mão saindo do duto";
                            return;
                        }
                        // Janela de repeticao: as sacudidas da mao no ar com a
                        // faca nao viravam kill no mesmo quadro varias vezes
                        // seguidas (uma acordada por quadro, uma estocada cada,
                        // cada Murder zerando o timer de volta).
                        if (Time.unscaledTime < _proxPedido)
                            return;
                        _proxPedido = Time.unscaledTime + 0.6f;
                        PrepararKill(t.Pc);
                        Bloqueios.PermitirKill = true;
                        try
                        {
                            eu.CmdCheckMurder(t.Pc);
                        }
                        finally
                        {
                            Bloqueios.PermitirKill = false;
                        }
                        Kills++;
                        Ultimo = "faca: pediu a kill de " + t.Pc.PlayerId + " (o jogo valida)";
                        // At most one kill request per frame.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any failure, including an unreadable Data or Role, ends this frame's
                        // search.
                        Ultimo = "faca: " + ex.Message;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Two phases. First, it waits up to 1.5 s for the kill to show (timer above 0.3, or victim
        /// dead). Then it holds the pre-kill spot for up to 1.2 s. Example: anchor (2,3),
        /// teleported to (5,3); the 3-unit distance is more than 0.08, so it snaps back.
        /// </summary>
        private static void NaoTeleporta(BracosDoJogador l)
        {
            if (!_segurando && !_esperaAceite)
                return;
            try
            {
                float t = Time.unscaledTime;
                PlayerControl eu = PlayerControl.LocalPlayer;
                Vector2 agora = eu.transform.position;
                if (_esperaAceite)
                {
                    bool levouKill = TimerDaKill() > 0.3f || (_vitima != null && _vitima.Data != null && _vitima.Data.IsDead);
                    if (!levouKill)
                    {
                        // Until the kill shows, the anchor follows the player, so ordinary walking
                        // is never undone.
                        _posAntes = agora;
                        if (t - _pedidoEm > 1.5f)
                        {
                            Desistir();
                            SemAceite++;
                        }
                        return;
                    }
                    _esperaAceite = false;
                    _segurando = true;
                    _segurarAte = t + 1.2f;
                    _pedidoEm = t;
                    // If the kill shows without any jump yet, the current spot becomes the anchor.
                    if (Vector2.Distance(agora, _posAntes) < 0.5f)
                        _posAntes = agora;
                }
                if (t > _segurarAte)
                {
                    Desistir();
                    return;
                }
                // Being unable to move marks the kill animation.
                bool parado = !eu.moveable;
                if (!parado && !_viuParado)
                {
                    // If the player stays movable for 0.3 s without ever being frozen, there is no
                    // kill teleport to undo.
                    if (t - _pedidoEm > 0.3f)
                    {
                        Desistir();
                        return;
                    }
                    // Still near the anchor while movable: the anchor keeps sliding with the
                    // player.
                    if (Vector2.Distance(agora, _posAntes) < 0.5f)
                    {
                        _posAntes = agora;
                        return;
                    }
                }
                if (parado)
                    _viuParado = true;
                // Drift up to 0.08 is tolerated so network jitter is not fought.
                if (Vector2.Distance(agora, _posAntes) > 0.08f)
                {
                    eu.NetTransform.SnapTo(_posAntes);
                    TeleportesDesfeitos++;
                    Ultimo = Ultimo + " | sem teleporte: voltei " + Vector2.Distance(agora, _posAntes).ToString("0.00");
                }
                // Movable again after being seen frozen: the animation is over and the hold ends.
                if (!parado && _viuParado)
                    Desistir();
            }
            catch
            {
                // Any failure drops the hold instead of snapping to a stale spot.
                Desistir();
            }
        }

        /// <summary>
        /// Built once and cached. Each pixel averages 2×2 subsamples.
        /// </summary>
        private static Sprite SpriteDaFaca()
        {
            if (_sprite != null)
                return _sprite;
            const int W = 96;
            const int H = 32;
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Il2CppStructArray<Color32>(W * H);
            for (int fy = 0; fy < H; fy++)
            {
                for (int fx = 0; fx < W; fx++)
                {
                    int r = 0, g = 0, b = 0, a = 0;
                    for (int sub = 0; sub < 4; sub++)
                    {
                        float u = fx + (((sub % 2) + 0.5f) / 2f);
                        float v = fy + (((sub / 2) + 0.5f) / 2f);
                        // u runs 0..1 along the length. v is -1..1 across, with 0 at the centre
                        // row.
                        Color32 c = Pinta(u / W, (v - H * 0.5f) / (H * 0.5f));
                        // Colour is weighted by alpha, so transparent subsamples do not darken the
                        // edges. Two black opaque samples plus two clear ones give black at alpha
                        // 127. The largest sum, 255·255·4, fits in an int.
                        r += c.r * c.a;
                        g += c.g * c.a;
                        b += c.b * c.a;
                        a += c.a;
                    }
                    Color32 px = default;
                    if (a > 0)
                    {
                        px.r = (byte)(r / a);
                        px.g = (byte)(g / a);
                        px.b = (byte)(b / a);
                    }
                    px.a = (byte)(a / 4);
                    pixels[fy * W + fx] = px;
                }
            }
            tex.SetPixels32(pixels);
            // The second argument makes the texture no longer readable, so its pixels cannot be
            // read back after this.
            tex.Apply(false, true);
            // The pivot sits at 8% of the length and the vertical centre. 96 pixels per unit makes
            // the sprite 1 unit long.
            _sprite = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.08f, 0.5f), W);
            _sprite.hideFlags = HideFlags.HideAndDontSave;
            return _sprite;
        }

        private static Color32 C(byte r, byte g, byte b)
            => new Color32 { r = r, g = g, b = b, a = 255 };

        /// <summary>
        /// Returns a transparent colour (all zero) outside the shape. u runs along the knife and v
        /// across it, as SpriteDaFaca maps them.
        /// </summary>
        internal static Color32 Pinta(float u, float v)
        {
            const float meio = 0.55f;
            // Guarda (x em 0..0,3 do desenho).
            if (u < 0.30f)
            {
                // The first 2% of the length is left clear.
                if (u < 0.020f || Math.Abs(v) > meio)
                    return new Color32();
                bool borda = Math.Abs(v) > meio - 0.16f || u < 0.05f;
                return borda ? C(0, 0, 0) : C(120, 24, 30);
            }
            // Cabo (0,3..0,36).
            if (u < 0.36f)
            {
                if (Math.Abs(v) > 0.9f)
                    return new Color32();
                bool borda = Math.Abs(v) > 0.9f - 0.192f;
                return borda ? C(0, 0, 0) : C(70, 74, 84);
            }
            // Lamina (0,36..1): fina no centro, um fio de faca (crista em cima,
            // fio reto embaixo) pra a ponta ler como arma e nao como remo.
            float f = (u - 0.36f) / 0.62f;
            if (f > 1f)
                return new Color32();
            // The top edge narrows quadratically and the bottom edge rises linearly. At f 0.5 the
            // blade spans -0.275 to 0.426. At the tip it narrows to 0..0.055.
            float teto = meio * (1f - f * f * 0.9f);
            float chao = -meio * (1f - f);
            if (v > teto || v < chao)
                return new Color32();
            // The outline is 0.16 thick, and the last 5% of the blade is solid black.
            bool borda2 = v > teto - 0.16f || v < chao + 0.16f || f > 0.95f;
            if (borda2)
                return C(0, 0, 0);
            return v > (teto + chao) * 0.5f + 0.05f
                ? C(236, 240, 246) // gume em cima
                : C(178, 186, 198); // fio embaixo
        }

        /// <summary>
        /// Starts well in the past, so the post-draw grace never applies before the first draw.
        /// </summary>
        private static float _sacouEm = -9f;
    }
}
