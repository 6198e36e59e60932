using System;
using System.Collections.Generic;
using RaldeVel.Nucleo;
using InnerNet;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>
/// O MONSTRO DE GOSMA sobre o mapa do Porão. Os braços escolhem e perseguem jogadores; quem é pego vai pelo
/// pescoço (às vezes por um duto e pelo porão) até a boca do gigante e é engolido.
///
/// <para>Esta classe só <b>decide e move</b> (servidor). <see cref="ParaO3D"/> fabrica o pacote que o
/// renderer 3D desenha; <see cref="Vida01"/> + <see cref="Cortadores"/> viram a barra/alerta.</para>
/// </summary>
internal static partial class Gigante
{
    /// <summary>Solta <b>este</b> jogador: tira dos braços, do ser de gosma e da viagem pelo pescoço.</summary>
    internal static void SoltarVitima(byte id, bool avisar)
    {
        _marcados.Remove(id);
        float now = Time.unscaledTime;

        // SÓ ESTE na mão — os outros que ele está segurando continuam presos, sem bagunça de recomeçar
        foreach (Braco b in _bracos)
        {
            // Only arms in state 6 that are pulling this player change; other arms keep their
            // catches.
            if (b.Estado != 6 || b.Puxando != id)
                continue;
            V2 hand = MaoDoPuxador(b);
            V2 ombro = Ombro(b);
            // The released arm gets a three-point path from the shoulder, over a midpoint raised
            // 0.3, to where the hand is now. Setting Prog to the full length keeps the hand at
            // that end, so nothing jumps.
            b.Cam = [ombro, V2.Lerp(ombro, hand, 0.5f) + new V2(0f, 0.3f), hand];
            b.Prog = Navegacao.Comprimento(b.Cam);
            b.PorDuto = false;
            b.CamA = null;
            b.VentT = -1;
            if (!Atordoar(b, now, "soltou"))
                b.Estado = 3;
            b.Puxando = 255;
        }

        // some com ele
        for (int i = _viagens.Count - 1; i >= 0; i--)
        {
            Viagem v = _viagens[i];
            if (v.Id != id)
                continue;
            // Trips in stage 5 (in front of the mouth) or stage 6 (being swallowed) are not ended
            // here, so breaking free no longer works at that point.
            if (v.Etapa < 5)
            {
                // Failures here are swallowed so the trip is still ended, removed and counted
                // below.
                try
                {
                    BracosDoJogador br = Bracos.DoJogador(id);
                    // Stages 1 to 3 are the entry duct and the basement. There the player is set
                    // back below the entry duct instead of being flung.
                    bool noPorao = v.Etapa is >= 1 and <= 3; // saiu do pescoço, no porão, ou descendo

                    if (noPorao && v.Pc != null)
                        SnapPes(v.Pc, PosDoDuto(v.VentA) + new V2(0f, -0.3f));
                    if (br != null && !noPorao)
                    {
                        // (no porão o pulo jogaria o apanhado na GOSMA — ele cai de pé na sala)
                        V2 d = (br.Centro - Centro()).Norm(new V2(1f, 0f));
                        br.Reacao.Impulso(d * 4.5f, 30f, 0.5f, 2.5f, 8f);
                    }
                    // Movement is given back only on the owning device, the same condition under
                    // which ComecarViagem froze it.
                    if (v.Pc != null && v.Pc.AmOwner)
                        v.Pc.moveable = true;

                    if (v.Pc != null)
                        v.Pc.Visible = true;
                }
                catch
                {
                    // ignora
                }

                Acabar(v, false);
                _viagens.RemoveAt(i);
                Soltaram++;
                Ultimo = "o " + id + " SE SOLTOU do braço";
                Sons.Tocar(
                    Som.Escapa,
                    new Vector2(v.Pos.X, v.Pos.Y),
                    vol: 1f,
                    pitch: 0.8f
                );
            }
        }

        if (avisar && Online)
            Avisar(Rede.Soltou, id, V2.Zero, 0, garantido: true);
    }

    /// <summary>
    /// Luta de quem está sendo levado pelo pescoço do gigante (etapas 0 e 4). Cada vez que a pegada de uma
    /// das mãos muda (apertar ou soltar AGARRAR) a barra enche um pouco; ela drena com o tempo. Cheia, o
    /// jogador se solta.
    /// </summary>
    private static void Debater(float dt)
    {
        // lê DIRETO o estado cru das pegadas: o cheio (`_debate`) sobe nos toques e drena reto
        BracosDoJogador nos = Bracos.Local;
        // Only the trip of the player this device owns counts, and only in stages 0 and 4, the
        // neck legs. The basement stages never fill the bar.
        Viagem vit = null;
        if (nos != null)
            foreach (Viagem v in _viagens)
                if (v.Pc != null && v.Pc.AmOwner && (v.Etapa == 0 || v.Etapa == 4))
                {
                    vit = v; // só enquanto ele está sendo levado pelo pescoço
                    break;
                }

        if (vit == null)
        {
            _debate = 0f;
            _avisouDebate = false;
            if (_debFundo != null && _debFundo!.gameObject.activeSelf)
            {
                _debFundo.gameObject.SetActive(false);
                _debCheia!.gameObject.SetActive(false);
            }
            return;
        }
        // The tip is shown once per capture; the flag clears whenever no trip is found.
        if (!_avisouDebate)
        {
            _avisouDebate = true;
            try
            {
                HudManager hud = DestroyableSingleton<HudManager>.Instance;
                if (hud != null && hud.Notifier != null)
                    Dicas.Mostrar(
                        "<color=#FFD940>Te pegou! Aperte AGARRAR (ou clique) rápido pra se soltar!</color>",
                        -1f
                    );
            }
            catch
            {
                // só a dica
            }
        }
        bool ladoE = nos.E.PegadaFechada,
            ladoD = nos.D.PegadaFechada; // cru, direto do estado

        // CADA TOQUE (mudança da pegada) enche um pouco; o cheio drena SEMPRE, mais devagar no estágio 1
        if (ladoE != _debAntesE)
            _debate += 0.085f;
        if (ladoD != _debAntesD)
            _debate += 0.085f;
        _debAntesE = ladoE;
        _debAntesD = ladoD;

        // The bar drains at 0.22/s when _estagio is 1 and at 0.32/s otherwise, and never goes
        // below zero. At 0.32/s the player needs about 3.8 toggles per second just to hold the
        // level.
        _debate = Math.Max(0f, _debate - (_estagio == 1 ? 0.22f : 0.32f) * dt);
        // Desenha a barra em cima do apanhado.
        if (_debFundo == null && _raiz != null)
        {
            _debFundo = PoraoArte.Peca(_raiz!.transform, "barra", PoraoArte.Quadrado(), Vector3.zero);
            _debCheia = PoraoArte.Peca(_raiz.transform, "cheia", PoraoArte.Quadrado(), Vector3.zero);
            _debFundo.color = new Color(0.08f, 0.08f, 0.1f, 0.85f);
            _debCheia.color = new Color(1f, 0.85f, 0.25f, 1f);
        }
        if (_debFundo != null)
        {
            if (!_debFundo.gameObject.activeSelf)
            {
                _debFundo.gameObject.SetActive(true);
                _debCheia!.gameObject.SetActive(true);
            }

            V2 bc = nos.Centro + new V2(0f, 0.85f);
            float BL = 0.9f,
                BH = 0.16f,
                pg = M.Clamp01(_debate);
            _debFundo.transform.position = new Vector3(bc.X, bc.Y, -0.5f);
            // The background is 0.06 wider and taller than the full fill, leaving a 0.03 margin on
            // each side.
            _debFundo.transform.localScale = new Vector3(BL + 0.06f, BH, 1f);
            // The fill is left-aligned: its centre is the left edge plus half its width. At pg =
            // 0.5 it spans from bc.X - 0.45 to bc.X.
            _debCheia!.transform.position = new Vector3(
                bc.X - BL / 2 + BL * pg / 2,
                bc.Y,
                -0.501f
            );
            // Width is kept above zero so the fill never gets a zero scale.
            _debCheia.transform.localScale = new Vector3(Math.Max(0.001f, BL * pg), BH - 0.06f, 1f);
        }

        // An online non-owner releases locally without the broadcast inside SoltarVitima, then
        // sends its own Soltou notice with 1 in place of 0. The owner, or an offline game,
        // releases and broadcasts in a single call.
        if (_debate >= 1f)
        {
            // barra cheia: ele se solta e o cheio zera
            _debate = 0f;
            byte idV = vit.Id;
            if (SouDono || !Online)
                SoltarVitima(idV, avisar: true);
            else
            {
                SoltarVitima(idV, avisar: false);
                Avisar(Rede.Soltou, idV, V2.Zero, 1, garantido: true);
            }
        }
    }

    private static string ResumoFases()
    {
        return " estagio="
            + _estagio
            + " atordoadas="
            + Atordoadas
            + " soltaram="
            + Soltaram
            + " ganchos="
            + Ganchos
            + " quebras="
            + Quebras;
    }

    /// <summary>Escreve o estado do gigante no buffer do renderer 3D. Conta de braços enviados.</summary>

    internal static int ParaO3D(float[] m, int cab, int ini, int max, int pontos)
    {
        // dormente: escala 0 e nenhum braço
        m[cab + 14] = (int)_fase;
        m[cab + 16] = _pos.X;
        m[cab + 17] = _pos.Y;
        m[cab + 18] = _fase == Fase.Nada ? 0f : Esc;
        m[cab + 19] = _boca;
        m[cab + 20] = Vida01;
        m[cab + 21] = _cratera.X;
        m[cab + 22] = _cratera.Y;
        if (_fase == Fase.Nada)
            return 0;

        int n = 0;
        // Each arm takes its state, its point count, then x,y pairs. With pontos = 16 that is 34
        // floats per arm.
        int stride = 2 + pontos * 2;
        foreach (Braco b in _bracos)
        {
            if (n >= max)
                break;
            int o = ini + n * stride;
            m[o] = b.Estado;
            List<V2>? L = b.Linha;
            int c = L != null ? Math.Min(pontos, L!.Count) : 0;
            m[o + 1] = c;
            for (int i = 0; i < c; i++)
            {
                // When the line has more points than the buffer allows, this picks evenly spaced
                // source indices that keep the first and last. For example, 40 points into pontos
                // = 16 gives i = 15 → round(15 × 39 / 15) = 39. It divides by pontos - 1, so it
                // needs pontos of at least 2 whenever a line is longer.
                int src = L!.Count <= pontos ? i : (int)Math.Round(i * (L.Count - 1) / (double)(pontos - 1));
                m[o + 2 + i * 2] = L[src].X;
                m[o + 3 + i * 2] = L[src].Y;
            }

            // as mesmas cores 2D do braço, pra o 3D tingir a malha igual ao desenho antigo
            int ci = 1344 + n * 4;
            if (ci + 3 < m.Length)
            {
                // Color32 channels are bytes, scaled here to 0..1. Alpha is always sent as 1.
                m[ci] = b.Cor.r / 255f;
                m[ci + 1] = b.Cor.g / 255f;
                m[ci + 2] = b.Cor.b / 255f;
                m[ci + 3] = 1f;
            }
            int cj = 1408 + n * 4;
            if (cj + 3 < m.Length)
            {
                m[cj] = b.Sombra.r / 255f;
                m[cj + 1] = b.Sombra.g / 255f;
                m[cj + 2] = b.Sombra.b / 255f;
                m[cj + 3] = 1f;
            }
            n++;
        }
        return n;
    }

    /// <summary>
    /// Atualiza, pra CADA jogador válido, a última posição vista e a velocidade suavizada — usada pra
    /// prever pra onde ele corre.
    /// </summary>
    private static void Rastrear(float agora)
    {
        try
        {
            foreach (PlayerControl pc in PlayerControl.AllPlayerControls)
            {
                if (!AlvoValido(pc))
                    continue;
                Vector2 P = pc.GetTruePosition();
                V2 p = new V2(P.x, P.y);
                if (!_rastros.TryGetValue(pc.PlayerId, out Rastro? r))
                    _rastros[pc.PlayerId] = new Rastro { Pos = p, T = agora };
                else
                {
                    float dt = agora - r.T;
                    // Samples less than 0.06 s apart are skipped without updating Pos or T. The
                    // next sample then measures over the longer span instead of dividing by a tiny
                    // dt.
                    if (dt < 0.06f)
                        continue;
                    V2 v = (p - r.Pos) * (1f / dt);
                    // Zeroing the reading, rather than skipping it, lets the smoothed velocity
                    // decay after a jump.
                    if (v.Len > 12f)
                        v = V2.Zero; // teletransportou (respawn/desconectou): pulso, não deslocamento
                    // Each sample moves the estimate 40% toward the new reading. Starting from 0
                    // with a steady 5, it goes 2, 3.2, 3.92.
                    r.Vel = V2.Lerp(r.Vel, v, 0.4f); // suaviza
                    r.Pos = p;
                    r.T = agora;
                }
            }
        }
        catch
        {
            // rastreia de novo no próximo tick
        }
    }

    /// <summary>Velocidade estimada de um jogador (m/s), a partir do que o gigante vê dele.</summary>
    private static V2 VelDe(PlayerControl? pc)
    {
        return pc != null && _rastros.TryGetValue(pc.PlayerId, out Rastro? r) ? r.Vel : V2.Zero;
    }

    /// <summary>Quantas direções de saída, a partir de um ponto, estão realmente livres de parede.</summary>
    private static int Saidas(V2 p)
    {
        int n = 0;
        // This probes 8 directions 45° apart, each 2.2 long. A direction counts when at least 95%
        // of it is free, so the result is 0 to 8.
        for (int i = 0; i < 8; i++)
        {
            double a = i * Math.PI / 4;
            V2 ponta = p + new V2((float)Math.Cos(a), (float)Math.Sin(a)) * 2.2f;
            if (Interacoes.Paredes.Livre(p, ponta) >= 0.95f)
                n++;
        }
        return n;
    }

    /// <summary>Onde a mão está AGORA (o ombro, se o braço não tem caminho).</summary>
    private static V2 MaoAtual(Braco b)
    {
        return b.Cam == null || b.Cam.Count == 0
            ? Ombro(b)
            : Navegacao.PontoEm(b.Cam, b.Prog);
    }

    /// <summary>
    /// Quem perseguir: cada braço pega UM alvo, pra os braços não grudarem todos no mesmo.
    /// No mapa todo, o mais perto primeiro.
    /// </summary>
    private static PlayerControl? Alvo(Braco eu)
    {
        float agora = Time.unscaledTime;
        var cand = new List<(PlayerControl pc, V2 p, float d, int ocupado, Braco? dono)>();
        try
        {
            foreach (PlayerControl pc in PlayerControl.AllPlayerControls)
            {
                if (!AlvoValido(pc))
                    continue;
                if (pc.Data.Role != null && pc.Data.Role.IsImpostor)
                    continue; // parceiro de gosma não vira alvo

                int ocupado = 0; // quantos outros braços já vão nele (no máximo dois)
                Braco? dono = null;
                // Only other arms in states 1 or 4 count as already going for this player. dono is
                // the first such arm found.
                foreach (Braco o in _bracos)
                    if (o != eu && o.Alvo == pc && (o.Estado == 1 || o.Estado == 4))
                    {
                        ocupado++;
                        dono ??= o;
                    }
                // A player with two such arms is skipped entirely.
                if (ocupado >= 2)
                    continue;
                Vector2 P = pc.GetTruePosition();
                V2 p = new V2(P.x, P.y);
                float d = V2.Dist(p, _pos);
                // Line of sight is checked from 0.5 above the giant. A blocked player is penalised
                // by 2.5, not excluded.
                if (Interacoes.Paredes.Livre(_pos + new V2(0f, 0.5f), p) < 0.95f)
                    d += 2.5f; // atrás de parede: fica pra depois
                cand.Add((pc, p, d, ocupado, dono));
            }
        }
        catch
        {
            // sem alvos nesse tick
        }

        if (cand.Count == 0)
            return null;

        // sobra braço quando há mais braços caçando do que alvos livres
        int cacando = 0;
        foreach (Braco o in _bracos)
            if (o.Estado == 0)
                cacando++;
        int livres = 0;
        foreach (var c in cand)
            if (c.ocupado == 0)
                livres++;
        // sobra means more arms are hunting (state 0) than there are players nobody is going for
        // yet.
        bool sobra = cacando > livres;

        PlayerControl? escolhido = null;
        float melhor = float.MaxValue;
        int papel = 0; // 0 = vai pegar, 1 = vai cortar
        string motivo = "";
        foreach (var c in cand)
        {
            float s = c.d;
            int pap = 0;
            string why = "caçar";
            if (c.ocupado > 0)
            {
                // JÁ tem braço indo nele → a SEGUNDA mão, a de GUERRA (corta em vez de caçar)
                float vel = VelDe(c.pc).Len; // correndo: ÓBVIO que foge
                int saidas = Saidas(c.p); // no aberto: dá pra fugir de todo mundo
                float preso = (c.dono != null ? agora - c.dono.TEstado : 0f); // o caçador demorando
                // aberto means at least 5 of the 8 probe directions are open. demorando means the
                // first chasing arm has been in its state for over 2.5 s.
                bool fugindo = vel > 1.2f,
                    aberto = saidas >= 5,
                    demorando = preso > 2.5f;
                bool urgente = fugindo || aberto || demorando;
                // só corta com motivo ou com braço sobrando; havendo alvo livre e nenhum braço sobrando,
                // só quando o caçador está demorando e o alvo está perto
                if ((!urgente && !sobra) || (livres > 0 && !sobra && (!demorando || !(c.d < 6f))))
                    continue;

                // A second hand scores distance × 1.25, minus 1.5 when urgent. An urgent target at
                // 4 scores 3.5 and beats a free one at 3.8.
                s = c.d * 1.25f - (urgente ? 1.5f : 0f); // urgente: avança já
                pap = 1;
                why =
                    "cortar ("
                    + (
                        fugindo ? "correndo"
                        : aberto ? "sala aberta, " + saidas + " saídas"
                        : demorando ? "caçador demorando"
                        : "mão sobrando"
                    )
                    + ")";
            }

            if (s < melhor)
            {
                melhor = s;
                escolhido = c.pc;
                papel = pap;
                motivo = why;
            }
        }
        if (escolhido != null)
        {
            // Papel changes only when someone is chosen; with no pick the arm keeps its previous
            // role.
            eu.Papel = papel;
            if (papel == 1)
            {
                Segundas++;
                Ultimo = "braço: " + motivo + " no " + escolhido.PlayerId;
            }
        }
        return escolhido;
    }

    /// <summary>
    /// Onde este braço PRETENDE estar. Um que CAÇA mira no próprio jogador. Um que CORTA mira à frente
    /// de quem corre, ou, com o alvo parado, do lado CONTRÁRIO ao braço que o segura (de lado, se há parede).
    /// </summary>
    private static V2 Destino(Braco b, V2 alvoP)
    {
        if (b.Papel != 1 || b.Alvo == null)
            return alvoP; // caça: no jogador
        V2 vel = VelDe(b.Alvo);
        V2 alvo;
        if (vel.Len > 0.4f)
        {
            // Velocity is capped at 4 and scaled by 0.9, so the lead is at most 3.6 ahead of the
            // runner. Below 0.4 the target counts as still.
            alvo = alvoP + vel.Limita(4f) * 0.9f; // adiante de quem corre
        }
        else
        {
            // o braço que o segura: a gola é o lado CONTRÁRIO a ele (0,95m do jogador)
            Braco? pegador = null;
            foreach (Braco o in _bracos)
                if (o != b && o.Alvo == b.Alvo && o.Papel == 0 && o.Estado == 1)
                {
                    pegador = o;
                    break;
                }
            // Without a holding arm in state 1, the giant's centre is the side to oppose. (1,0) is
            // used if the target sits exactly on it.
            V2 origem = pegador != null ? MaoAtual(pegador) : Centro();
            V2 frente = (alvoP - origem).Norm(new V2(1f, 0f));
            alvo = alvoP + frente * 0.95f;
            if (Interacoes.Paredes.Livre(alvoP, alvo) < 0.95f)
            {
                // parede na frente: corta de LADO (o ponto livre mais perto do jogador)
                V2 perp = new(-frente.Y, frente.X);
                V2 a1 = alvoP + perp * 0.95f,
                    a2 = alvoP - perp * 0.95f;
                alvo =
                    Interacoes.Paredes.Livre(alvoP, a1) >= 0.95f ? a1
                    : Interacoes.Paredes.Livre(alvoP, a2) >= 0.95f ? a2
                    : alvoP;
            }
        }
        // This last check also covers the lead point. A point inside a wall, or behind one, falls
        // back to the player.
        if (Interacoes.Paredes.Sobrepoe(alvo, 0.15f) || Interacoes.Paredes.Livre(alvoP, alvo) < 0.95f)
            alvo = alvoP; // a gola caiu em parede: fica no alvo, não desiste dele
        return alvo;
    }

    /// <summary>Quantos braços cortam / saíram pra segunda mão (pro alerta 1/2).</summary>
    private static string ResumoTatica()
    {
        int cac = 0,
            cor = 0;
        foreach (Braco o in _bracos)
            if (o.Estado == 1 || o.Estado == 4)
                if (o.Papel == 1)
                    cor++;
                else
                    cac++;
        // Besides building the text, this writes Cortadores, counting only arms in states 1 or 4.
        Cortadores = cor; // a barra 3D usa pra pintar os DOIS estados do aviso
        return " tatica[cacando=" + cac + " cortando=" + cor + " segundasMaos=" + Segundas + "]";
    }

    // ===== APANHADO (agarrado pelo braço do gigante) =====
    private static int PelesCount => _peles.Count; // quantos PELES estão embaixo do porão (teste)

    public static bool Absorvido(byte id)
    {
        // Marked players count as absorbed too, though their trip has not started yet.
        return _ids.Contains(id) || _marcados.Contains(id);
    }

    private static bool Viajando(byte id)
    {
        foreach (Viagem v in _viagens)
            if (v.Id == id)
                return true;
        return false;
    }

    /// <summary>Algum viajante deste aparelho está agora atravessando o porão (etapas 2 e 3)?</summary>
    private static bool ViajandoNoPorao
    {
        get
        {
            foreach (Viagem v in _viagens)
                if (
                    (v.Etapa == 2 || v.Etapa == 3)
                    && v.Pc != null
                    && v.Pc.AmOwner
                )
                    return true;
            return false;
        }
    }

    /// <summary>Deixa o personagem exatamente sobre um ponto do mundo (pés aí).</summary>
    private static void SnapPes(PlayerControl pc, V2 pes)
    {
        // Adds 0.36 to y so the given point ends up at the feet, not at the position PorNoLugar
        // sets.
        Interacoes.PorNoLugar(pc, new Vector2(pes.X, pes.Y + 0.36f));
    }

    /// <summary>Um jogador foi pego. Vale daqui da TV e do celular igual.</summary>
    private static void Pego(byte id, bool avisar, Color32 cor, Color32 sombra)
    {
        // A player already absorbed or on a trip is ignored, so duplicate capture notices do
        // nothing.
        if (_ids.Contains(id) || Viajando(id))
            return;
        // The notice goes out before the player is resolved, so peers hear of it even when this
        // device can only mark him.
        if (avisar)
            Avisar(Rede.Pego, id, V2.Zero, 0, garantido: true);
        PlayerControl? pc = null;
        try
        {
            NetworkedPlayerInfo? info = GameData.Instance.GetPlayerById(id);
            pc = info != null ? info.Object : null;
        }
        catch
        {
            // fica sem ele
        }

        Pegos++;
        if (pc == null || !Mexe(pc))
        {
            _marcados.Add(id);
            return; // ainda não dá pra mexer nele; tenta de novo num próximo tick
        }
        // An alpha of 0 means no colours came with the capture, so they are looked up here.
        if (cor.a == 0)
            Cores(id, out cor, out sombra); // TV: as cores vêm pela tela (Harmony)
        ComecarViagem(pc, cor, sombra);
    }

    private static void ComecarViagem(PlayerControl pc, Color32 cor, Color32 sombra)
    {
        // A player already in the basement tries that route first. Only if it returns false does
        // the surface route follow.
        if (EstaNoPorao(pc) && ComecarViagemNoPorao(pc, cor, sombra))
            return;
        Vector2 pe = pc.GetTruePosition();
        V2 onde = new(pe.x, pe.y);
        V2 destino = DestinoNoGigante();

        // Caminho direto até o gigante, e o alternativo: até o duto mais perto dele, pelo porão, e do
        // outro duto (o mais perto do gigante, diferente da entrada) até o destino.
        List<V2>? direto = Navegacao.Caminho(onde, destino, out float custoDireto);

        int ventA = DutoMaisPerto(onde, -1);
        // The exit duct is the one nearest the giant, excluding the entry duct.
        int ventB = DutoMaisPerto(_pos, ventA);
        List<V2>? ateODuto = null;
        float custoA = float.PositiveInfinity,
            custoB = float.PositiveInfinity;
        if (ventA >= 0 && ventB >= 0 && Porao.Pronto)
        {
            ateODuto = Navegacao.Caminho(onde, PosDoDuto(ventA), out custoA);
            // Only the cost of the exit leg is used here; that path itself is discarded.
            Navegacao.Caminho(PosDoDuto(ventB), destino, out custoB);
        }
        Viagem v = new()
        {
            Pc = pc,
            Id = pc.PlayerId,
            Cor = cor,
            Sombra = sombra,
            Pos = onde,
            VentA = ventA,
            VentB = ventB,
        };
        // 4 s de margem: só desvia pelo porão se for claramente melhor
        bool porDuto = !float.IsInfinity(custoA + custoB) && custoA + 4f + custoB < custoDireto;
        // With no direct path and no duct route, the player is pulled along a straight segment.
        if (!porDuto && direto == null)
            direto = [onde, destino]; // caminho inválido: vai direto até ele
        v.PorDuto = porDuto;
        v.Cam = porDuto ? ateODuto : direto;
        v.FA = porDuto ? Porao.FuroDoDuto(ventA) : null;
        v.FB = porDuto ? Porao.FuroDoDuto(ventB) : null;
        v.Puxador = new DesenhoDoBraco(
            "RaldeVel_gigante_puxa" + pc.PlayerId,
            Desempenho.Qualidade,
            96
        );
        v.PuxadorA = new DesenhoDoBraco(
            "RaldeVel_gigante_puxaA" + pc.PlayerId,
            Qualidade.Baixa,
            48
        );
        v.PuxadorP = new DesenhoDoBraco(
            "RaldeVel_gigante_puxaP" + pc.PlayerId,
            Qualidade.Baixa,
            48
        );
        try
        {
            if (pc.AmOwner)
                pc.moveable = false;
        }
        catch
        {
            // o braço vai levá-lo de qualquer jeito
        }

        _viagens.Add(v);
        Ultimo =
            "o gigante pegou "
            + pc.PlayerId
            + (
                porDuto
                    ? " (vai pelo duto " + ventA + ", porão e duto " + ventB + ")"
                    : " (direto até ele)"
            );
    }

    /// <summary>
    /// Para onde leva quem foi pego: um pouco acima do centro do gigante (0,3 × Esc).
    /// </summary>
    private static V2 DestinoNoGigante()
    {
        return _pos + new V2(0f, 0.3f * Esc);
    }

    private static void Viagens(float dt, float agora)
    {
        // The loop runs backwards because trips are removed inside it.
        for (int i = _viagens.Count - 1; i >= 0; i--)
        {
            Viagem v = _viagens[i];
            // A trip whose player is gone or disconnected ends with false and is removed before it
            // is stepped.
            if (
                v.Pc == null
                || v.Pc.Data == null
                || v.Pc.Data.Disconnected
            )
            {
                Acabar(v, false);
                _viagens.RemoveAt(i);
                continue;
            }
            if (Passo(v, dt, agora))
                _viagens.RemoveAt(i);
        }
    }

    /// <summary>
    /// Avança 1 viagem. Etapas: 0 pelo caminho (até o duto, ou direto até o gigante) · 1 entrando no duto ·
    /// 2 atravessando o porão · 3 descendo no outro duto · 4 do duto até o gigante · 5 na frente da boca ·
    /// 6 engolido.
    /// Retorna true quando terminou — aí o chamador remove esta viagem.
    /// </summary>
    private static bool Passo(Viagem v, float dt, float agora)
    {
        // T counts time in the current stage, and each stage change resets it.
        v.T += dt;
        switch (v.Etapa)
        {
            // ----- 0: pescoço de hoje, seguindo o caminho -----
            case 0:
            {
                float tot = Navegacao.Comprimento(v.Cam!);
                // Neck legs advance at 3.1 per second. The 0.02 slack below keeps rounding from
                // stalling the end of the stage.
                v.Prog = Math.Min(tot, v.Prog + 3.1f * dt);
                v.Pos = Navegacao.PontoEm(v.Cam!, v.Prog);
                SnapPes(v.Pc!, v.Pos);
                // o braço sai do duto de entrada, ou do ombro mais perto do jogador
                BracoPeloResto(v, v.PorDuto ? PosDoDuto(v.VentA) : OmbroMaisPerto(v.Pos));
                if (v.PorDuto)
                {
                    BracoAteODutoDele(v);
                    BracoNoPorao(
                        v,
                        v.FB != null ? v.FB!.Parede : V2.Zero,
                        v.FA != null ? v.FA!.Parede : V2.Zero,
                        subir: true
                    );
                }
                else
                    EsconderAP(v);
                if (v.Prog >= tot - 0.02f)
                {
                    v.T = 0f;
                    v.Prog = 0f;
                    v.Etapa = v.PorDuto ? 1 : 5;
                    if (v.PorDuto)
                        Sons.Tocar(
                            Som.Cano,
                            new Vector2(v.Pos.X, v.Pos.Y),
                            vol: 1f,
                            pitch: 0.8f
                        );
                }
                break;
            }
            // ----- 1: ele escorrega de volta pelo duto dele e SOME; o braço recolhe -----
            case 1:
            {
                // Over 0.45 s the player sinks 0.35 below the entry duct.
                SnapPes(
                    v.Pc!,
                    PosDoDuto(v.VentA) + new V2(0f, -0.35f * M.Clamp01(v.T / 0.45f))
                );
                BracoReto(v, PosDoDuto(v.VentA), v.Pos);
                BracoAteODutoDele(v);
                BracoNoPorao(
                    v,
                    v.FB != null ? v.FB!.Parede : V2.Zero,
                    v.FA != null ? v.FA!.Parede : V2.Zero,
                    subir: true
                );
                if (v.T >= 0.45f)
                {
                    v.T = 0f;
                    v.Prog = 0f;
                    // If either basement hole is missing, stages 2 and 3 are skipped.
                    if (v.FA == null || v.FB == null)
                    {
                        v.Etapa = 4;
                        SairNoDutoDele(v);
                    } // sem o furo no porão, sai direto no outro duto
                    else
                    {
                        v.Etapa = 2;
                        v.Pos = v.FA!.Chao;
                        SnapPes(v.Pc!, v.Pos);
                    }
                }
                break;
            }
            // ----- 2: atravessa o chão do porão até o furo do outro duto -----
            case 2:
            {
                V2 a = v.FA!.Chao,
                    b2 = v.FB!.Chao;
                // The 0.01 floor avoids dividing by zero when both holes share a floor point.
                float tot = Math.Max(0.01f, V2.Dist(a, b2));
                v.Prog = Math.Min(tot, v.Prog + 3.6f * dt);
                v.Pos = V2.Lerp(a, b2, v.Prog / tot);
                SnapPes(v.Pc!, v.Pos);
                BracoNoPorao(v, v.FB!.Parede, v.Pos + new V2(0f, 0.35f), false);
                v.Puxador!.Esconder();
                BracoAteODutoDele(v);
                if (v.Prog >= tot)
                {
                    v.Etapa = 3;
                    v.T = 0f;
                    Sons.Tocar(
                        Som.Esforco,
                        new Vector2(v.Pos.X, v.Pos.Y),
                        vol: 0.8f,
                        pitch: 0.8f
                    );
                }
                break;
            }
            // ----- 3: abaixa até o duto (porta invisível): abre e some -
            case 3:
            {
                float k = M.Clamp01(v.T / 0.9f);
                // k² eases in, slow at first and fast at the end. Over 0.9 s the player moves to
                // 0.7 below the hole's wall point.
                v.Pos = V2.Lerp(v.FB!.Chao, v.FB!.Parede + new V2(0f, -0.7f), k * k);
                SnapPes(v.Pc!, v.Pos);
                BracoNoPorao(v, v.FB!.Parede, v.Pos + new V2(0f, 0.35f), true);
                v.Puxador!.Esconder();
                BracoAteODutoDele(v);
                if (k >= 1f)
                {
                    v.Etapa = 4;
                    SairNoDutoDele(v);
                    EsconderAP(v);
                    Sons.Tocar(
                        Som.Cano,
                        new Vector2(v.Pos.X, v.Pos.Y),
                        vol: 1f,
                        pitch: 1.1f
                    );
                }
                break;
            }
            // ----- 4: pescoço de hoje, seguindo o caminho do duto de saída até o gigante -----
            case 4:
            {
                float tot = Navegacao.Comprimento(v.Cam!);
                v.Prog = Math.Min(tot, v.Prog + 3.1f * dt);
                v.Pos = Navegacao.PontoEm(v.Cam!, v.Prog);
                SnapPes(v.Pc!, v.Pos);
                BracoPeloResto(v, OmbroMaisPerto(v.Pos));
                if (v.Prog >= tot - 0.02f)
                {
                    v.Etapa = 5;
                    v.T = 0f;
                }
                break;
            }
            // ----- 5: bota o jogador NA FRENTE da boca -----
            case 5:
            {
                _bocaAlvo = 1f;
                _fecharBocaEm = -1f;
                V2 boca = BocaPos();
                V2 reto = boca + new V2(0f, -0.55f);
                float k = M.Clamp01(v.T / 0.6f);
                // The player closes in by min(1, 9·dt) of the remaining gap each tick, about 15%
                // at 60 frames per second.
                v.Pos = V2.Lerp(v.Pos, reto, Math.Min(1f, dt * 9f));
                SnapPes(v.Pc!, v.Pos);
                // braço reto do ombro mais perto até o jogador
                BracoReto(v, OmbroMaisPerto(v.Pos), v.Pos + new V2(0f, 0.35f));
                // The swallow waits for both 0.6 s and a mouth opened past 0.8. Until
                // then the trip stays in stage 5.
                if (k >= 1f && _boca > 0.8f)
                {
                    v.Etapa = 6;
                    v.T = 0f;
                    ComecarGole(v);
                    Sons.Tocar(
                        Som.Rugido,
                        new Vector2(boca.X, boca.Y),
                        vol: 0.7f,
                        pitch: 1.25f
                    );
                }

                break;
            }
            // ----- 6: gole — a cópia encolhe, gira e entra na boca; a boca fecha e ele é absorvido
            case 6:
            {
                float k = M.Clamp01(v.T / 0.45f);
                V2 boca = BocaPos();
                if (v.Copia != null)
                {
                    float ksT = M.Suave(k);
                    V2 p = V2.Lerp(v.CopiaDe, boca + new V2(0f, -0.05f), ksT);
                    // The copy shrinks to 30% of its starting scale and turns 25°, its direction
                    // set by whether the id is even.
                    float esc = v.CopiaEsc * (1f - 0.7f * ksT);
                    v.Copia!.transform.position = new Vector3(p.X, p.Y, ZDentroDaBoca);
                    v.Copia.transform.localScale = new Vector3(esc, esc, 1f);
                    v.Copia.transform.localEulerAngles = new Vector3(
                        0f,
                        0f,
                        25f * ksT * (v.Id % 2 == 0 ? 1f : -1f)
                    );
                }
                SnapPes(v.Pc!, boca + new V2(0f, -0.4f));
                v.Puxador!.Esconder();
                // The mouth is told to close once k reaches 0.7, about 0.32 s in.
                if (k >= 0.7f)
                    _bocaAlvo = 0f;
                // k saturates at 0.45 s, so the copy holds its final pose for the last 0.17 s
                // before it is destroyed.
                if (v.T >= 0.62f)
                {
                    try
                    {
                        if (v.Copia != null)
                            UnityEngine.Object.Destroy(v.Copia!.gameObject);
                    }
                    catch
                    {
                        // já foi ou nunca houve
                    }

                    v.Copia = null;
                    Sons.Tocar(Som.Bonk, new Vector2(boca.X, boca.Y), vol: 0.9f, pitch: 0.7f);
                    Sons.Tocar(Som.Gosma, new Vector2(boca.X, boca.Y), vol: 1f, pitch: 0.55f);
                    Geleia(0.2f);
                    Tremer(0.2f, 0.08f);
                    Acabar(v, true);
                    // Returning true makes Viagens remove the trip; Acabar has already run here.
                    return true;
                }

                break;
            }
        }
        return false;
    }
}
