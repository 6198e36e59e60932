/*
 * Lets the local player's hands grab dead bodies, drag them along the floor and let them go. A
 * body let go over an open duct shrinks into it instead of being dropped in place. Quadro drives
 * everything each frame: it refreshes the cached body list every half second, checks both local
 * hands through Mao, walks the held list with Arrastar and the falling list with Cair, then ticks
 * Rastro, Vibora and BracosDosMortos. Held bodies live in _pegos and falling ones in _caindo,
 * while _antes keeps each hand's grip from the previous frame so that opening the hand can be
 * detected. Local moves go out through RedeBracos, and AplicarRemoto applies the same messages
 * when they arrive from other players.
 */
using System.Collections.Generic;
using RaldeVel.Nucleo;
using UnityEngine;

namespace RaldeVel.Jogo
{
    /// <summary>
    /// Corpos que os braços agarram e arrastam pelo mapa. Soltos sobre um duto aberto, caem nele.
    /// O movimento de cada corpo vai pela rede para os outros jogadores.
    /// </summary>
    internal static class Corpos
    {
        /// <summary>Quantos corpos ja foram jogados no duto.</summary>
        public static int NoDuto;

        /// <summary>
        /// _proxRede throttles move messages across every held body, and _proxLista throttles the
        /// FindObjectsOfType refresh of _corpos. Both hold deadlines in Time.unscaledTime.
        /// </summary>
        private static float _proxRede, _proxLista;

        /// <summary>
        /// Esqueceu os corpos deste mapa.
        /// </summary>
        public static void Limpar()
        {
            _pegos.Clear();
            _caindo.Clear();
            _antes.Clear();
            // Set to an empty array rather than null, since Quadro, Mao, MaisPerto and Resumo read
            // it without a null check.
            _corpos = new DeadBody[0];
            Rastro.Limpar();
            BracosDosMortos.Limpar();
            Vibora.Limpar();
        }

        /// <summary>Centro real do corpo - do render, onde ele aparece, nao da posicao do objeto.</summary>
        private static V2 Centro(DeadBody c)
        {
            // Tries the first renderer's bounds centre, then TruePosition, then the transform
            // position. An exception at one step falls through to the next.
            try
            {
                var rs = c.bodyRenderers;
                if (rs != null && rs.Length > 0 && rs[0] != null)
                {
                    var b = rs[0].bounds.center;
                    return new V2(b.x, b.y);
                }
            }
            catch { }
            try
            {
                var p = c.TruePosition;
                return new V2(p.x, p.y);
            }
            catch
            {
                var p = c.transform.position;
                return new V2(p.x, p.y);
            }
        }

        /// <summary>
        /// Re-pins each hand that holds a body whose holder is visible to the body's current visual
        /// centre plus the grab offset. This is the same anchor Arrastar sets after moving the
        /// body.
        /// </summary>
        public static void AplicarAncoras()
        {
            foreach (var p in _pegos)
            {
                if (p.Corpo != null && p.Quem.Visivel)
                    p.Braco.Ancora = Centro(p.Corpo) + p.Offset;
            }
        }

        public static void Quadro(float dt)
        {
            // Fora da partida os corpos seguros e os que caem sao esquecidos.
            if (ShipStatus.Instance == null)
            {
                if (_pegos.Count > 0 || _caindo.Count > 0) Limpar();
                return;
            }

            // Bodies that appear between refreshes cannot be grabbed for up to 0.5 s.
            if (Time.unscaledTime > _proxLista)
            {
                _proxLista = Time.unscaledTime + 0.5f;
                try { _corpos = UnityEngine.Object.FindObjectsOfType<DeadBody>(); }
                catch { _corpos = new DeadBody[0]; }
            }

            var j = Bracos.Local;
            // New grabs start only here, for the local player's two hands.
            if (Ajustes.PermitirCarregarCorpos.Value && j != null && j.Visivel)
            {
                Mao(j, j.E);
                Mao(j, j.D);
            }

            // Both lists are walked backwards because Arrastar and Cair can remove the current
            // entry by index.
            for (int i = _pegos.Count - 1; i >= 0; i--) Arrastar(i, dt);
            for (int i = _caindo.Count - 1; i >= 0; i--) Cair(i, dt);
            Rastro.Quadro(dt);
            try { Vibora.Quadro(_corpos); } catch { }

            // Os braços de quem ja saiu de campo. Uma falha aqui nao derruba o resto do quadro.
            try { BracosDosMortos.Quadro(dt, _corpos); } catch { }
        }

        private static void Mao(BracosDoJogador b, BracoFisica br)
        {
            // antes is false for a hand seen for the first time. It is stored before the knife
            // check returns, so the knife hand's history stays current too.
            var antes = _antes.TryGetValue(br, out var x) && x;
            _antes[br] = br.PegadaFechada;

            // A mao da faca nao agarra corpo - e solta o que estiver segurando.
            if (Faca.EhMaoDaFaca(b, br))
            {
                for (int i = _pegos.Count - 1; i >= 0; i--)
                    if (_pegos[i].Braco == br) Soltar(i);
                return;
            }

            // A hand counts as free only when it has no anchor and holds nothing in _pegos, so an
            // anchor set elsewhere also blocks a grab.
            bool livre = !br.Ancora.HasValue;
            foreach (var p in _pegos)
                if (p.Braco == br) livre = false;

            // A grab is tried on every frame the grip is closed and the hand is free, not only on
            // the frame it closes.
            if (br.PegadaFechada && livre)
            {
                // Alcance casa com o brilho: quem esta no anel e quem a mao agarra.
                float r = (antes ? 0.42f : 0.62f) * b.Escala;
                DeadBody alvo = null;
                float melhor = float.MaxValue;
                // Pelo render - a posicao no chao nem sempre casa com o brilho.
                foreach (var c in _corpos)
                {
                    // Bodies that are inactive, already held by any hand or falling are skipped.
                    if (c == null || !c.gameObject.activeInHierarchy || Pegado(c) || CaindoNoDuto(c)) continue;
                    float d = V2.Dist(br.Mao, Centro(c));
                    if (d < melhor) { melhor = d; alvo = c; }
                }
                // Only the nearest body is considered, and if it lies beyond r the grab fails
                // without trying the others.
                if (alvo == null || melhor > r) return;

                // The body's floor point must be reachable from the arm's wall origin. A Livre
                // result under 1 cancels the grab.
                if (Interacoes.Paredes.Livre(Interacoes.OrigemDaParede(b, br), Pe(alvo)) < 1f)
                    return;

                _pegos.Add(new Pego
                {
                    Corpo = alvo, Quem = b, Braco = br,
                    Offset = (br.Mao - Centro(alvo)).Limita(0.25f * b.Escala)
                });
                Ultimo = "pegou o corpo de " + alvo.ParentId;
                Sons.Tocar(Som.Pop, new Vector2(br.Mao.X, br.Mao.Y), 0.7f, 0.75f);
            }
            else if (!br.PegadaFechada && antes)
            {
                for (int i = _pegos.Count - 1; i >= 0; i--)
                    if (_pegos[i].Braco == br) Soltar(i);
            }
        }
        /// <summary>
        /// Floor point of the body, used for wall, duct and trail checks, while Centro is used for
        /// reach and anchors.
        /// </summary>
        private static V2 Pe(DeadBody c)
        {
            try
            {
                var p = c.TruePosition;
                return new V2(p.x, p.y);
            }
            catch
            {
                var p = c.transform.position;
                return new V2(p.x, p.y);
            }
        }

        private static bool Pegado(DeadBody c)
        {
            // Bodies are compared by Pointer rather than by reference.
            foreach (var p in _pegos) if (p.Corpo.Pointer == c.Pointer) return true;
            return false;
        }
        private static bool CaindoNoDuto(DeadBody c)
        {
            foreach (var k in _caindo) if (k.Corpo.Pointer == c.Pointer) return true;
            return false;
        }

        private static bool OutroEsperaMais(Pego p)
        {
            // Returns true when another locally held body has a smaller Enviado. A new Pego starts
            // at 0 and so is served first. Example: with A last sent at 3.0 and B at 3.2, B
            // yields, so A sends next.
            foreach (var x in _pegos)
                if (x.Quem.Local && x.Corpo != null && x.Corpo.Pointer != p.Corpo.Pointer && x.Enviado < p.Enviado)
                    return true;
            return false;
        }

        /// <summary>Lista de corpos do mapa.</summary>
        internal static DeadBody[] Lista { get { return _corpos; } }

        /// <summary>Centro visual no mapa.</summary>
        internal static V2 CentroDe(DeadBody c) { return Centro(c); }

        private static void MandarCorpo(DeadBody c, byte detalhe, bool garantido)
        {
            // Sends the transform position, not the visual centre, under the body's ParentId.
            // detalhe 0 is used for drag moves and 1 for a release, and garantido is passed
            // through for the delivery mode.
            var p = c.transform.position;
            RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.Correcao,
                              c.ParentId, detalhe, new V2(p.x, p.y), 0, garantido);
        }

        /// <summary>Um corpo que se moveu em outro jogador - ou que caiu no duto.</summary>
        internal static void AplicarRemoto(byte dono, byte detalhe, V2 pos)
        {
            // Finds the body by ParentId with a fresh scene search instead of the cached list.
            DeadBody c = null;
            try
            {
                foreach (var b in UnityEngine.Object.FindObjectsOfType<DeadBody>())
                    if (b != null && b.ParentId == dono) { c = b; break; }
            }
            catch { }
            // A body held or falling locally ignores remote updates.
            if (c == null || Pegado(c) || CaindoNoDuto(c)) return;

            // detalhe 2 starts the fall into the duct at the given opening, as a local release
            // would, without counting NoDuto or resending.
            if (detalhe == 2)
            {
                _caindo.Add(new Caindo { Corpo = c, Centro = pos, Escala0 = c.transform.localScale });
                Sons.Tocar(Som.Escapa, new Vector2(pos.X, pos.Y), 1f, 0.6f);
                return;
            }

            // Any other detalhe moves the transform to pos and keeps its z. A step longer than
            // 0.05 leaves a trail mark at the old floor point first.
            var at = c.transform.position;
            var passo = pos - new V2(at.x, at.y);
            if (Ajustes.RastroDoCorpo.Value && passo.Len > 0.05f) Rastro.Marcar(c, Pe(c), passo);
            c.transform.position = new Vector3(pos.X, pos.Y, at.z);
        }



        private static void Arrastar(int i, float dt)
        {
            var p = _pegos[i];
            // A destroyed body or a holder that is no longer visible drops the grab silently: no
            // message and no duct check, unlike Soltar.
            if (p.Corpo == null || !p.Quem.Visivel)
            {
                p.Braco.Ancora = null;
                _pegos.RemoveAt(i);
                return;
            }

            // Seguro por mais de uma mao, o corpo acompanha mais depressa.
            int qt = 0;
            // qt includes this entry, so qt > 1 means at least two hands hold the body.
            foreach (var x in _pegos) if (x.Corpo.Pointer == p.Corpo.Pointer) qt++;

            var c = Centro(p.Corpo);
            // Alcance do braco, na escala de quem segura.
            float alc = Ajustes.Modelo.AlcanceMax(Ajustes.Perfil, p.Quem.Escala, 1f);
            bool cobra = p.Braco.Cobra;
            var baseMao = Interacoes.BaseDoAlcance(p.Braco);
            // A snake arm that is not directly controlled follows its desired point, clamped to
            // 0.9 of reach from the base, instead of the physical hand.
            var mao = cobra && !p.Braco.Controlado
                ? baseMao + (p.Braco.Desejado - baseMao).Limita(alc * 0.9f)
                : p.Braco.Mao;
            var desejado = mao - p.Offset;
            // The body eases toward the hand and its step is capped each frame. At Escala 1 and dt
            // 0.02 the cap is 0.06 units, or 0.09 for a snake arm.
            var novo = M.Aproxima(c, desejado, qt > 1 ? 6f : 3.5f, dt);
            var passo = (novo - c).Limita((cobra ? 4.5f : 3f) * p.Quem.Escala * dt);

            // O corpo anda rente ao chao - sem isto a mao o levaria aonde nenhum pe passa.
            var ponto = Pe(p.Corpo);
            // Snake arms need only a clear segment, while other arms sweep a radius of 0.15 ×
            // scale. Any block cancels the whole step for this frame.
            bool liberado = cobra
                ? Interacoes.Paredes.Livre(ponto, ponto + passo) >= 1f
                : Interacoes.Paredes.Varrer(ponto, passo, 0.15f * p.Quem.Escala, out _) >= 1f;

            if (passo.Len2 > 1e-10f && liberado)
            {
                var t = p.Corpo.transform;
                var at = t.position;
                at.x += passo.X;
                at.y += passo.Y;
                t.position = at;
                if (Ajustes.RastroDoCorpo.Value) Rastro.Marcar(p.Corpo, Pe(p.Corpo), passo);
            }

            // The anchor is reset from the body's centre even when the body did not move, which
            // pulls the hand back onto the body.
            p.Braco.Ancora = Centro(p.Corpo) + p.Offset;
            // The timer is shared by all held bodies. Across all of them, at most one unreliable
            // move message goes out every 0.1 s, and only the local holder sends it. The body
            // whose last message is oldest goes first.
            if (p.Quem.Local && Time.unscaledTime > _proxRede && !OutroEsperaMais(p))
            {
                _proxRede = Time.unscaledTime + 0.1f;
                p.Enviado = Time.unscaledTime;
                MandarCorpo(p.Corpo, 0, false);
            }

            // Once the anchor is more than 1.6 × reach from the arm's base (1.2 × for snake arms),
            // the grip is forced open and Soltar runs, so the body can still fall into a duct.
            if (V2.Dist(p.Braco.Ancora.Value, baseMao) > alc * (cobra ? 1.2f : 1.6f))
            {
                Ultimo = "o corpo escorregou da mão";
                p.Braco.PegadaFechada = false;
                Soltar(i);
            }
        }

        private static void Soltar(int i)
        {
            var p = _pegos[i];
            _pegos.RemoveAt(i);
            p.Braco.Ancora = null;
            if (p.Corpo == null) return;

            // Outra mao ainda o segura? Entao ele continua com ela.
            if (Pegado(p.Corpo)) return;

            var c = Centro(p.Corpo);

            // The duct is tried at the visual centre, then the floor point, then the hand. The
            // first open one supplies abertura, the point the body falls toward.
            if (Dutos.BuracoAberto(c, out var abertura) ||
                Dutos.BuracoAberto(Pe(p.Corpo), out abertura) ||
                Dutos.BuracoAberto(p.Braco.Mao, out abertura))
            {
                _caindo.Add(new Caindo { Corpo = p.Corpo, Centro = abertura, Escala0 = p.Corpo.transform.localScale });
                Ultimo = "corpo de " + p.Corpo.ParentId + " jogado no duto";
                // Only the local holder announces the fall, with detalhe 2, which other players
                // handle in AplicarRemoto.
                if (p.Quem.Local)
                    RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.Correcao,
                                      p.Corpo.ParentId, 2, abertura, 0, true);
                NoDuto++;
                Sons.Tocar(Som.Escapa, new Vector2(abertura.X, abertura.Y), 1f, 0.6f);
            }
            else
            {
                Ultimo = "soltou o corpo de " + p.Corpo.ParentId;
                // Sem isto os outros nao sabem onde ele ficou.
                if (p.Quem.Local) MandarCorpo(p.Corpo, 1, true);

                Sons.Tocar(Som.Plop, new Vector2(c.X, c.Y), 0.6f, 0.7f);
            }
        }

        private static void Cair(int i, float dt)
        {
            var k = _caindo[i];
            if (k.Corpo == null) { _caindo.RemoveAt(i); return; }

            k.T += dt;
            var t = k.Corpo.transform;
            var at = Centro(k.Corpo);
            // The visual centre is pulled toward the opening, and the transform is shifted by the
            // same delta because centre and transform position can differ.
            var atual = M.Aproxima(at, k.Centro, 12f, dt);
            var pos = t.position;
            pos.x += atual.X - at.X;
            pos.y += atual.Y - at.Y;
            t.position = pos;

            // Scale shrinks linearly over 0.45 s with a floor of 2%. At T = 0.3, f is about 0.33.
            float f = Mathf.Clamp01(1f - k.T / 0.45f);
            t.localScale = k.Escala0 * Mathf.Max(0.02f, f);

            if (k.T >= 0.45f)
            {
                Sons.Tocar(Som.Plop, new Vector2(k.Centro.X, k.Centro.Y), 0.8f, 0.6f);
                // Vai para o porao; se nao der, some de verdade.
                bool guardado = false;
                // Porao is offered the body first. If it returns false or throws, the object is
                // deactivated, and the entry is removed either way.
                try { guardado = Porao.ReceberCorpo(k.Corpo, k.Centro, k.Escala0); }
                catch { }
                if (!guardado)
                {
                    try { k.Corpo.gameObject.SetActive(false); }
                    catch { }
                }
                _caindo.RemoveAt(i);
            }
        }

        /// <summary>
        /// One hand's hold on one body. Offset is the hand minus the centre at grab time, and
        /// Enviado is the unscaled time of the last move message, 0 until the first one is sent.
        /// </summary>
        private sealed class Pego
        {
            public DeadBody Corpo;
            public BracosDoJogador Quem;
            public BracoFisica Braco;
            public V2 Offset;
            public float Enviado;
        }

        /// <summary>
        /// A body on its way into a duct. Centro is the opening, T the elapsed time, and Escala0
        /// the starting scale used for shrinking and handed to Porao.
        /// </summary>
        private sealed class Caindo
        {
            public DeadBody Corpo;
            public V2 Centro;
            public float T;
            public Vector3 Escala0;
        }

        private static readonly List<Pego> _pegos = new List<Pego>();
        private static readonly List<Caindo> _caindo = new List<Caindo>();
        /// <summary>
        /// Keyed by arm object and cleared only by Limpar.
        /// </summary>
        private static readonly Dictionary<BracoFisica, bool> _antes = new Dictionary<BracoFisica, bool>();
        private static DeadBody[] _corpos = new DeadBody[0];
        public static string Ultimo = "";
        /// <summary>
        /// Builds a one-line status from the counts and the last action held in Ultimo.
        /// </summary>
        public static string Resumo()
        {
            return "corpos=" + _corpos.Length + " pegos=" + _pegos.Count + " noDuto=" + NoDuto + " ultimo=[" + Ultimo + "]";
        }

        /// <summary>Corpo mais perto do ponto.</summary>
        internal static DeadBody MaisPerto(UnityEngine.Vector2 de)
        {
            // Nearest active body by visual centre, held and falling ones included. Returns null
            // when the cached list has no active body.
            DeadBody melhor = null;
            float perto = float.MaxValue;
            foreach (var c in _corpos)
            {
                if (c == null || !c.gameObject.activeInHierarchy) continue;
                var p = Centro(c);
                var d = UnityEngine.Vector2.Distance(new UnityEngine.Vector2(p.X, p.Y), de);
                if (d < perto) { perto = d; melhor = c; }
            }
            return melhor;
        }

    }
}
