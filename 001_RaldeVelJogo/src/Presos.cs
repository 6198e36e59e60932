using RaldeVel.Nucleo;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>Quem caiu no duto e está na "mão" dos Braços.</summary>
internal static class Presos
{
    internal sealed class Preso
    {
        public BracosDoJogador Quem;          // de quem é o braço
        public int Duto;
        public V2 Lugar;
        public float T;                        // tempo caído no fundo (0 = aqui em cima)
        public bool Caiu;                      // chegou no fundo de vez
        public bool Impostor;                  // impostor no duto (fingindo)
        public float Disputa;                  // >0 puxado ao buraco; <0 arrancado
        public bool SoVisual;                  // só visual: sem queda por tempo

        // quem segura ESTE preso:
        public BracosDoJogador Salvador;
        public BracoFisica MaoSalvador;
        public V2 MaoAlvo;                     // até onde a mão dele é puxada
        public float Puxando;                  // tempo que o salvador vem insistindo
        public float Desde;                    // de quando ele está no duto
    }

    /// <summary>Tempo no fundo até cair por completo.</summary>
    public const float TempoParaCair = 7f;

    private static readonly Dictionary<byte, Preso> _presos = new();
    public static int Resgates;
    public static int Quedas;
    public static string Ultimo = "";

    // ----- consulta -----

    public static Preso De(BracosDoJogador b)
    {
        if (b == null) return null;
        try { return _presos.TryGetValue(b.Pc.PlayerId, out var p) ? p : null; } catch { return null; }
    }

    public static bool EstaPreso(BracosDoJogador b) => De(b) != null;

    /// <summary>Qualquer um no fundo que NÃO seja o Local.</summary>
    internal static Preso PrimeiroOutro()
    {
        var local = Bracos.Local;
        foreach (var p in _presos.Values)
            if (p.Quem != local && !p.Caiu) return p;
        return null;
    }

    /// <summary>Só visual: prende como impostor e sem queda por tempo.</summary>
    public static void PrenderSoVisual(BracosDoJogador b, Vent v, V2 lugar)
        => Prender(b, v, lugar, true, soVisual: true);

    /// <summary>Prende outro a partir do evento de rede.</summary>
    public static void PrenderSoVisualRemoto(BracosDoJogador b, int duto)
    {
        var v = Dutos.VentPorId(duto, out var lugar);
        if (v != null) Prender(b, v, lugar, true, soVisual: true);
    }

    // ----- entrar e sair da caída -----

    public static void Prender(BracosDoJogador b, Vent v, V2 lugar, bool impostor, bool soVisual = false)
    {
        // "Só os Braços": ninguém cai no duto.
        if (b == null || v == null || Ajustes.SoBracos.Value) return;
        byte id;
        try { id = b.Pc.PlayerId; } catch { return; }
        // There is one entry per player id. Catching someone again replaces the record, which
        // restarts T and clears any holder.
        _presos[id] = new Preso { Quem = b, Duto = v.Id, Lugar = lugar, Impostor = impostor, Desde = Time.unscaledTime, SoVisual = soVisual };
        if (!impostor) Sumir(b, lugar, true);              // impostor segue Visible e parado (fingindo)
        Ultimo = (impostor ? "impostor caiu (fingindo) no duto " : "preso no duto ") + v.Id + " (" + id + ")";

        // avisa o mundo: "preso" (sai do buraco ao resgate) ou "impostor" (fica no buraco, fingindo)
        if (b.Local)
            RedeBracos.MandarQueda(soVisual ? RedeBracos.Queda.PresoEngenheiro
                           : impostor ? RedeBracos.Queda.PresoImpostor : RedeBracos.Queda.Preso, (byte)v.Id, V2.Zero);
    }

    public static void PrenderRemoto(BracosDoJogador b, int duto, bool impostor)
    {
        var v = Dutos.VentPorId(duto, out var lugar);
        if (v != null) Prender(b, v, lugar, impostor, false);
    }

    public static void LivreRemoto(BracosDoJogador b)
    {
        var p = De(b);
        if (p == null) return;
        Soltar(b.Pc.PlayerId);
        Sumir(b, p.Lugar, false);                          // o dono já saiu do fundo
    }

    public static void ResgatadoPorOutro(V2 dir)
    {
        var me = Bracos.Local;
        var p = De(me);
        if (p == null || p.Caiu) return;
        try
        {
            // The player leaves the game's vent before being snapped out of it.
            if (me.Pc.inVent) me.Pc.MyPhysics.RpcExitVent(p.Duto);
            Sumir(me, p.Lugar, false);
            var esc = Math.Max(0.05f, me.Escala);
            var fora = p.Lugar + dir.Norm(new V2(0, -1)) * (0.55f * esc);
            if (Interacoes.Paredes.Livre(p.Lugar, fora) >= 1f)
                me.Pc.NetTransform.SnapTo(new Vector2(fora.X, fora.Y + 0.36f));
            me.ArmadoDuto = false;
            Resgates++;
            Ultimo = "fui puxado pra fora do duto " + p.Duto;
            Sons.Tocar(Som.Boing, new Vector2(p.Lugar.X, p.Lugar.Y), 0.9f, 1.1f);
        }
        catch { }
        // Soltar and the notice run outside the try, so the entry is removed even if leaving the
        // vent throws.
        Soltar(me.Pc.PlayerId);
        // avisa o mundo que o que caiu foi tirado de lá
        RedeBracos.MandarQueda(RedeBracos.Queda.Livre, (byte)p.Duto, V2.Zero);
    }

    // ----- física: impostor reage (e arrasta pro buraco) -----

    /// <summary>Disputa de puxão: ganha quem tem o braço mais esticado. Privado: só o lado do Local
    /// chama, e só ele gasta a própria força.</summary>
    private static bool Disputar(Preso p, float dt)
    {
        var quem = p.Quem;
        var sal = p.Salvador;
        var maoSal = p.MaoSalvador;
        // The scale is floored at 0.05 so comp can never be zero; comp divides the distances
        // below.
        var esc = Math.Max(0.05f, quem.Escala);
        var comp = Ajustes.Perfil.Comprimento * esc;
        // quanto do braço do tripulante já está PARA FORA do buraco (na mão do outro)
        var foraDoBuraco = M.Clamp01((V2.Dist(maoSal.Desejado, p.Lugar) - comp) / comp);
        // quanto do braço do impostor ESTICA PARA o buraco (a mão passou do volume do corpo)
        var melhor = quem.D.PegadaFechada ? quem.D : quem.E;
        var puxandoBuraco = melhor.PegadaFechada
            ? M.Clamp01(1f - V2.Dist(melhor.Desejado, p.Lugar) / comp) * quem.Forca.Fator : 0f;
        // Disputa drifts toward +1 (impostor wins) or -1 (crewmate wins). Example: puxandoBuraco
        // 0.8 with Forca.Fator 1 against foraDoBuraco 0.2 adds 0.66 per second, so the impostor wins
        // in about 1.5 s.
        p.Disputa += (puxandoBuraco - foraDoBuraco) * dt * 1.1f;
        // Strength drains only while the pull toward the hole is above 0.05.
        if (puxandoBuraco > 0.05f) quem.Forca.Gastar(dt * 0.06f * puxandoBuraco);

        // The impostor stays listed, with Disputa reset and the hand released. The rescuer falls
        // into the same vent, either here when this side moves them, or by a message to their
        // owner.
        if (p.Disputa >= 1f)            // o impostor levou a melhor: o tripulante desce pro buraco
        {
            Ultimo = "impostor puxou " + sal.Pc.PlayerId + " pro buraco";
            Sons.Tocar(Som.Cano, new Vector2(p.Lugar.X, p.Lugar.Y), 1f, 1f);
            if (Autoridade.PodeMover(sal))
            {
                var v = Dutos.VentPorId(p.Duto, out var lugar);
                if (v != null) { Soltando(p); Prender(sal, v, lugar, impostor: false); }
            }
            else RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.Queda, sal.Pc.PlayerId, (byte)RedeBracos.Queda.PuxadoProBuraco, V2.Zero, (short)p.Duto, true);
            Soltando(p);                                // larga o braço dele
            p.Disputa = 0f;
            return false;                               // o impostor fica na lista
        }
        // Returning true makes Quadro drop the impostor's entry after the loop.
        if (p.Disputa <= -1f)           // o tripulante arrancou o impostor de lá
        {
            Ultimo = sal.Pc.PlayerId + " arrancou o impostor do buraco";
            try
            {
                if (quem.Pc.inVent) quem.Pc.MyPhysics.RpcExitVent(p.Duto);
                var lugar = p.Lugar;
                var dir = maoSal.Desejado - p.Lugar;
                var fora2 = lugar + dir.Norm(new V2(0, -1)) * (0.55f * esc);
                if (Interacoes.Paredes.Livre(p.Lugar, fora2) >= 1f)
                    quem.Pc.NetTransform.SnapTo(new Vector2(fora2.X, fora2.Y + 0.36f));
                quem.ArmadoDuto = false;
            }
            catch { }
            Sons.Tocar(Som.Boing, new Vector2(p.Lugar.X, p.Lugar.Y), 0.9f, 1.1f);
            Soltando(p);
            RedeBracos.MandarQueda(RedeBracos.Queda.Livre, (byte)p.Duto, V2.Zero);
            return true;                                // ele SAIU do buraco: ela some
        }
        return false;
    }

    /// <summary>Um impostor me puxou pro buraco: vou pro fundo deste duto.</summary>
    public static void PuxadoProBuraco(int duto)
    {
        var me = Bracos.Local;
        // A player who is already caught is not caught a second time.
        if (me == null || EstaPreso(me)) return;
        var v = Dutos.VentPorId(duto, out var lugar);
        if (v == null) return;
        Sons.Tocar(Som.Cano, new Vector2(lugar.X, lugar.Y), 1f, 1f);
        Prender(me, v, lugar, impostor: false);
    }

    // ----- a segurada é de outro -----

    public static void SeguradoPorOutro(BracosDoJogador quem, BracoFisica br)
    {
        var p = De(Bracos.Local);
        // A grab arriving after the final fall is ignored.
        if (p == null || p.Caiu) return;
        p.Salvador = quem;
        p.MaoSalvador = br;
        p.Puxando = 0;
    }

    public static void SoltoPorOutro(BracosDoJogador quem)
    {
        var p = De(Bracos.Local);
        // Only the same holder letting go clears the grip.
        if (p != null && p.Salvador == quem) { p.Salvador = null; p.MaoSalvador = null; p.Puxando = 0; }
    }

    // ----- visibilidade -----

    /// <summary>Some (sim): invisível, parado e levado ao ponto do duto. Senão volta a aparecer e a andar.</summary>
    private static void Sumir(BracosDoJogador b, V2 lugar, bool sim)
    {
        try
        {
            if (sim)
            {
                if (b.Pc.Visible) b.Pc.Visible = false;
                // Movement is locked only for the local player; a remote player's movement belongs
                // to its owner.
                if (b.Local && b.Pc.moveable) b.Pc.moveable = false;
                // Only the side that controls this player's movement teleports it.
                if (b.Local || Autoridade.PodeMover(b))
                {
                    // The 0.15 tolerance avoids snapping the player to the vent again on every
                    // frame.
                    var longe = V2.Dist(b.Pes(), lugar) > 0.15f;
                    if (longe) Interacoes.PorNoLugar(b.Pc, new Vector2(lugar.X, lugar.Y + 0.36f));
                }
            }
            else
            {
                b.Pc.Visible = true;
                if (b.Local) b.Pc.moveable = true;
            }
        }
        catch { }
    }

    /// <summary>Solta um preso: larga a mão de quem o segurava e tira da lista.</summary>
    public static void Soltar(byte id)
    {
        if (_presos.TryGetValue(id, out var p) && p.MaoSalvador != null) p.MaoSalvador.Ancora = null;
        // volta a aparecer só se ainda existe e não está em vent de verdade
        try { if (p != null && !p.Impostor && p.Quem != null && !p.Quem.Destruido && !p.Quem.Pc.inVent) p.Quem.Pc.Visible = true; }
        catch { }
        _presos.Remove(id);
    }

    public static void Limpar() => _presos.Clear();

    /// <summary>Desligado no meio do jogo: quem caiu volta a aparecer; o Local sai do duto se houver mapa.</summary>
    internal static void Desligar()
    {
        var temNavio = false;
        // A live ShipStatus is the condition for calling RpcExitVent here.
        try { temNavio = ShipStatus.Instance != null; } catch { }
        foreach (var p in _presos.Values)
        {
            try
            {
                if (p.MaoSalvador != null) p.MaoSalvador.Ancora = null;          // segurando ele: larga de vez
                var b = p.Quem;
                if (b == null || b.Destruido || b.Pc == null) continue;
                // The impostor was never hidden, so it only needs its movement back.
                if (p.Impostor) { if (b.Local) b.Pc.moveable = true; continue; }   // o impostor nem sumia; só destrava
                if (b.Local)
                {
                    if (temNavio && b.Pc.inVent) b.Pc.MyPhysics.RpcExitVent(p.Duto);
                    b.Pc.Visible = true;
                    b.Pc.moveable = true;
                    b.ArmadoDuto = false;
                }
                else if (!b.Pc.inVent) b.Pc.Visible = true;
                Ultimo = "os Braços desligaram: " + (b.Local ? "saí" : "saiu") + " do buraco do duto " + p.Duto;
            }
            catch { }
        }
        // The list is cleared after the loop, never while iterating it.
        _presos.Clear();
    }

    public static int Quantos => _presos.Count;

    /// <summary>O id (+1) de quem está no fundo deste duto, ou 0.</summary>
    internal static float PresoNoDuto(int ventId)
    {
        foreach (var p in _presos.Values)
            if (p.Duto == ventId && !p.Caiu && p.Quem != null && p.Quem.Pc != null)
                try { return p.Quem.Pc.PlayerId + 1; } catch { }
        return 0;
    }

    /// <summary>Quanto do corpo do preso já afundou: 0 = na borda, 1 = o buraco engoliu o corpo todo.</summary>
    public static float Afundado(Preso p)
    {
        var k = M.Clamp01(p.T / TempoParaCair);
        // The curve is k²(0.6+0.4k). It starts slow, rises monotonically and stays in 0..1.
        // Example: halfway through TempoParaCair (k=0.5) gives 0.25×0.8 = 0.2 sunk; k=1 gives 1.
        return k * k * (0.6f + 0.4f * k);
    }

    /// <summary>Quem (vivo) está caído neste duto — pra renderizar.</summary>
    public static List<BracosDoJogador> NoDuto(int duto)
    {
        var l = new List<BracosDoJogador>();
        foreach (var p in _presos.Values)
            if (p.Duto == duto && !p.Caiu)
                try { if (p.Quem.Pc.Data != null && !p.Quem.Pc.Data.IsDead && !p.Impostor) l.Add(p.Quem); }
                catch { }
        return l;
    }

    /// <summary>Onde fica a mão levantada do preso: desce com o afundamento e oscila de leve.</summary>
    public static V2 MaoLevantada(Preso p, float H)
    {
        var comp = Ajustes.Perfil.Comprimento * H;
        var afun = Afundado(p);
        // The sway fades as the body sinks. The vent id shifts the phase so that different vents
        // do not swing together.
        var bate = (float)Math.Sin((Time.unscaledTime - p.Desde) * 7.5f + p.Duto) * 0.07f * H * (1 - afun);
        return p.Lugar + new V2(0.04f * H + bate, (0.92f * comp + 0.05f * H) * (1 - afun));
    }

    // ----- ciclo -----

    /// <summary>Âncora de quem foi SEGURADO: a mão do salvador fica presa à mão do preso.</summary>
    public static void AplicarAncoras()
    {
        foreach (var p in _presos.Values)
        {
            if (p.Salvador == null || p.MaoSalvador == null) continue;
            var esc = Math.Max(0.05f, p.Quem.Escala);
            var comp = Ajustes.Perfil.Comprimento * esc;
            // desloca a mão DELE pelo quanto puxou, até o alcance do braço
            var desl = p.MaoSalvador.Desejado - p.Lugar;
            var max = comp * 1.05f;                                   // alcance de um tripulante
            // The pull on the prisoner's hand is capped at 1.05 comp, a crewmate's reach.
            if (desl.Len > max) desl = desl.Norm(new V2(0, 1)) * max;
            p.MaoAlvo = p.Lugar + desl;
            // The rescuer's hand is anchored to the prisoner's right hand.
            p.MaoSalvador.Ancora = p.Quem.D.Mao;
        }
    }

    public static void Quadro(float dt)
    {
        if (_presos.Count == 0) return;
        var some = new List<byte>();
        // The loop walks a copy because Disputar can call Prender, which adds the rescuer to
        // _presos mid-frame. Removals are only collected in some and applied after the loop.
        foreach (var kv in new List<KeyValuePair<byte, Preso>>(_presos))
        {
            var p = kv.Value;
            var b = p.Quem;
            bool dentro = false, vivo = false;
            try
            {
                // A crewmate always counts as inside. An impostor counts only while in a vent or
                // walking to one. A remote impostor also counts for the first 3 s after being
                // caught, so it is not dropped before its vent state arrives.
                dentro = !p.Impostor || b.Pc.inVent || b.Pc.walkingToVent
                         || (!b.Local && Time.unscaledTime - p.Desde < 3f);   // o impostor fincado no buraco
                vivo = b.Pc.Data != null && !b.Pc.Data.IsDead;
            }
            catch { }
            if (b.Destruido || !dentro || !vivo) { some.Add(kv.Key); continue; }

            // This runs every frame so the catch keeps holding if something makes the player
            // visible or movable again.
            if (!p.Impostor) Sumir(b, p.Lugar, true);    // segue invisível e parado (idempotente)

            // foi parar em outro duto: acompanha o novo e recomeça a queda
            try
            {
                // Ending up at another vent moves the entry there. T starts from zero and the
                // current holder lets go.
                var qp = b.Pc.transform.position;
                if (Dutos.DutoEmQueEsta(new V2(qp.x, qp.y), out var cv)
                    && cv.Vent != null && cv.Vent.Id != p.Duto)
                {
                    p.Duto = cv.Vent.Id;
                    p.Lugar = cv.Lugar;
                    p.T = 0f;
                    Soltando(p);
                }
            }
            catch { }

            if (p.Caiu) continue;

            if (p.Salvador != null)       // segurado: quem importa é o salvador
            {
                var sal = p.Salvador;
                var esc = Math.Max(0.05f, b.Escala);
                var comp = Ajustes.Perfil.Comprimento * esc;
                // The grip holds only while the rescuer is present and visible, keeps the fist
                // closed, and stays within 0.9 comp of the prisoner's right hand.
                bool valido = !sal.Destruido && sal.Visivel && p.MaoSalvador.PegadaFechada
                              && V2.Dist(p.MaoSalvador.Mao, b.D.Mao) <= comp * 0.9f;
                if (!valido) { Soltando(p); continue; }

                if (p.Impostor)   // impostor: o tripulante compete puxando/arrancando
                {
                    // Only the client of the local impostor runs the contest and spends strength
                    // there. Everywhere else the rescuer just tires.
                    if (b.Local) { if (Disputar(p, dt)) some.Add(kv.Key); }
                    else sal.Forca.Gastar(dt * 0.05f);
                    continue;
                }
                // esticou além do alcance: está puxando
                if (V2.Dist(p.MaoSalvador.Desejado, p.Lugar) > comp * 1.3f) p.Puxando += dt;
                else p.Puxando = Math.Max(0f, p.Puxando - dt * 0.5f);
                sal.Forca.Gastar(dt * 0.05f);                   // puxar cansa
                if (p.Puxando > 0.35f)
                {
                    Resgatar(p, (p.MaoSalvador.Desejado - p.Lugar).Norm(new V2(0, -1)));
                    some.Add(kv.Key);
                }
                continue;
            }

            // A visual-only catch never sinks or falls by time.
            if (p.SoVisual) continue;

            // sem ninguém segurando: o impostor mexendo os braços volta à borda; senão afunda
            if (p.Impostor && (b.E.Controlado || b.D.Controlado)) p.T = Math.Max(0f, p.T - dt * 2f);
            else p.T += dt;
            // The final fall is decided only by the owner of this player, in freeplay, or when the
            // arms network is offline. Other clients wait for that decision. If CaiuPorCompleto
            // returns false, the entry stays with Caiu set and is skipped from then on.
            if (p.T >= TempoParaCair && (b.Local || Autoridade.Freeplay || !RedeBracos.Online) && CaiuPorCompleto(p))
                some.Add(kv.Key);
        }
        foreach (var id in some) Soltar(id);
        // Grabs are checked after removals, so no hand attaches to an entry that was just dropped.
        Segurar();        // encostar na mão de outro transforma em resgate dele
    }

    /// <summary>Encostar a mão fechada na mão de outro que está caindo = SEGURA ele. Enquanto
    /// segura, a queda dele pode virar resgate.</summary>
    private static void Segurar()
    {
        var me = Bracos.Local;
        if (me == null || !me.Visivel || EstaPreso(me)) return;
        foreach (var br in new[] { me.E, me.D })
        {
            if (!br.PegadaFechada) continue;
            if (Faca.EhMaoDaFaca(me, br)) continue;                 // a mão está com a faca
            if (br.Ancora != null) continue;                         // esta mão já está segurando alguém
            // A hand already tied to a prisoner cannot grab a second one.
            bool ja = false; foreach (var p in _presos.Values) if (p.MaoSalvador == br) { ja = true; break; }
            if (ja) continue;
            var raio = Ajustes.Perfil.RaioPalma * me.Escala * 2.4f;  // encostou com a PALMA na mão dele
            foreach (var p in _presos.Values)
            {
                // This skips fallen prisoners, prisoners already held, our own entry, and
                // prisoners whose right arm is hidden.
                if (p.Caiu || p.Salvador != null || p.Quem == me || !p.Quem.BracoDVisivel) continue;
                if (V2.Dist(br.Mao, p.Quem.D.Mao) > raio) continue;
                p.Salvador = me;
                p.MaoSalvador = br;
                p.Puxando = 0;
                Ultimo = "segurou a mão de " + p.Quem.Pc.PlayerId + " no duto " + p.Duto;
                // The byte tells the owner which hand grabbed: 2 for E, 3 for D.
                if (!Autoridade.PodeMover(p.Quem)) RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.AgarrarInicio, p.Quem.Pc.PlayerId,
                    (byte)(br == me.E ? 2 : 3), V2.Zero, 0, garantido: true);
                Sons.Tocar(Som.Pop, new Vector2(br.Mao.X, br.Mao.Y), 0.8f, 1.2f);
                // Each hand takes at most one prisoner per frame.
                break;
            }
        }
    }

    private static void Soltando(Preso p)
    {
        // fui eu que segurei e o movimento dele é de outro: avisa pela rede que larguei
        if (p.Salvador != null && p.Salvador.Local && !Autoridade.PodeMover(p.Quem))
            RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.AgarrarFim, p.Quem.Pc.PlayerId, (byte)8, V2.Zero, 0, true);
        if (p.MaoSalvador != null) p.MaoSalvador.Ancora = null;
        p.Salvador = null; p.MaoSalvador = null; p.Puxando = 0;
    }

    private static void Resgatar(Preso p, V2 dir)
    {
        var b = p.Quem;
        // quem conduz é a autoridade do movimento; aqui só avisa
        if (!Autoridade.PodeMover(b))
        {
            if (RedeBracos.Online)
            {
                RedeBracos.MandarQueda(RedeBracos.Queda.Resgate, b.Pc.PlayerId, dir);   // o dono sai do buraco
                Ultimo = "puxou " + b.Pc.PlayerId + " (avisado pela rede)";
            }
            else Ultimo = "resgate de " + b.Pc.PlayerId + ": precisa da rede dos braços";
            Soltando(p);
            return;
        }
        try
        {
            if (b.Pc.inVent) b.Pc.MyPhysics.RpcExitVent(p.Duto);
            Sumir(b, p.Lugar, false);                          // Visible de volta
            var esc = Math.Max(0.05f, b.Escala);
            // The exit point is 0.55 times the player's scale out from the vent. The +0.36 on Y
            // matches the offset Sumir uses when it puts the body on the vent point.
            var fora = p.Lugar + dir * (0.55f * esc);                  // boca do furo, raio ESCALADO
            // The snap happens only when the path out is fully clear; otherwise the player keeps
            // its current position.
            if (Interacoes.Paredes.Livre(p.Lugar, fora) >= 1f)         // não surge dentro da parede
                b.Pc.NetTransform.SnapTo(new Vector2(fora.X, fora.Y + 0.36f));
            b.ArmadoDuto = false;
            Resgates++;
            Ultimo = "puxou " + b.Pc.PlayerId + " pra fora do duto " + p.Duto;
            Sons.Tocar(Som.Boing, new Vector2(p.Lugar.X, p.Lugar.Y), 0.9f, 1.1f);
        }
        catch (Exception e) { Ultimo = "resgate: " + e.Message; }
        Soltando(p);
    }

    /// <summary>Queda completa: conta, toca o som e manda pro porão; true se ele foi pro porão.</summary>
    private static bool CaiuPorCompleto(Preso p)
    {
        p.Caiu = true;
        Soltando(p);
        Quedas++;
        Ultimo = (p.Impostor ? "impostor" : "tripulante") + " " + p.Quem.Pc.PlayerId + " caiu por completo no duto " + p.Duto;
        Sons.Tocar(Som.Whoosh, new Vector2(p.Lugar.X, p.Lugar.Y), 0.8f, 0.55f);
        // The fall is counted and Caiu is set even when Porao.Cair refuses.
        if (!Porao.Cair(p.Quem, p.Duto)) return false;
        Ultimo += " → porão";
        return true;
    }

    /// <summary>Derruba na hora quem já está no buraco. Se o movimento dele é de outro, manda a
    /// queda pela rede.</summary>
    public static void DerrubarAgora(Preso p)
    {
        if (p == null || p.Caiu) return;
        // The local player or the movement authority applies the fall directly; anyone else asks
        // over the network.
        if (!p.Quem.Local && !Autoridade.PodeMover(p.Quem))
        {
            RedeBracos.MandarQueda(RedeBracos.Queda.PuxadoPelasPernas, p.Quem.Pc.PlayerId, V2.Zero);
            return;
        }
        // The entry is removed only if the player went to the basement. Otherwise it stays as
        // fallen, and in freeplay SairDoFundoNoFreeplay clears it.
        if (CaiuPorCompleto(p))
            Soltar(p.Quem.Pc.PlayerId);
    }

    /// <summary>O preso da vez NAQUELE duto.</summary>
    public static Preso NoFuro(int duto)
    {
        foreach (var p in _presos.Values)
            if (p.Duto == duto && !p.Caiu) return p;
        return null;
    }

    /// <summary>No freeplay: o Local que caiu por completo (e não está no porão) sai do duto.</summary>
    public static void SairDoFundoNoFreeplay()
    {
        var me = Bracos.Local;
        if (me == null || !Autoridade.Freeplay) return;
        if (Porao.ContemLocal) return;      // eu mesmo preso no porão: nada de soltar
        var p = De(me);
        if (p == null || !p.Caiu) return;
        try { me.Pc.MyPhysics.RpcExitVent(p.Duto); me.ArmadoDuto = false; } catch { }
        Sumir(me, p.Lugar, false);
        Soltar(me.Pc.PlayerId);
    }

    public static string Resumo()
    {
        var sb = new StringBuilder();
        sb.Append("presos=").Append(_presos.Count).Append(" resgates=").Append(Resgates).Append(" quedas=").Append(Quedas);
        foreach (var p in _presos.Values)
            sb.Append(" | ").Append(p.Quem.Pc.PlayerId).Append(p.Impostor ? " imp" : " trip")
              .Append(" duto ").Append(p.Duto).Append(" t=").Append(p.T.ToString("0.0"))
              .Append(p.Caiu ? " CAIU" : "").Append(p.Salvador != null ? " segurado" : "");
        return sb.ToString();
    }
}
