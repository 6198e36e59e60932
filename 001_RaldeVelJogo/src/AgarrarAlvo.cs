using System;
using System.Collections.Generic;
using RaldeVel.Nucleo;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace RaldeVel.Jogo;

// Escolhe o que os braços do jogador local podem agarrar e cuida do agarrar/soltar das mãos.
internal static partial class AgarrarAlvo
{
    // Alvo escolhido no último quadro.
    public static Alvo Atual;
    // Quais braços agarraram algo e ainda estão com a mão fechada.
    private static readonly HashSet<BracoFisica> _segura = new();
    // Braços que acabaram de soltar algo e precisam SAIR de cima do alvo antes de poder
    // agarrar de novo — sem isto, abrir a mão ao lado do corpo recaptura na hora.
    private static readonly HashSet<BracoFisica> _esperaSair = new();
    /// <summary>
    /// Each arm's closed state from the previous frame, used to detect a release.
    /// </summary>
    private static readonly Dictionary<BracoFisica, bool> _fechadaAntes = new();
    public static string Ultimo = "";

    // Estatística para calibrar o "agarrar ao encostar": quantas vezes pegou sozinho, quantas
    // vezes o braço corria tanto que teria parecido um tapa (e não pegou) e quantas vezes o
    // botão foi ignorado logo depois de agarrar ao encostar.
    public static int Pegou, Rapidas, FecharIgnorados;
    // Folga logo depois de agarrar ao encostar (segundos); também usada como folga de alcance.
    internal const float FolgaDoFechar = 0.6f;
    /// <summary>
    /// Time of each touch grab. It uses unscaled time, so slow motion or pause does not stretch the
    /// window.
    /// </summary>
    private static readonly Dictionary<BracoFisica, float> _agarrouEm = new();
    /// <summary>
    /// A missing setting counts as on.
    /// </summary>
    private static bool LigadoEncostar => Ajustes.AgarrarAoEncostar == null || Ajustes.AgarrarAoEncostar.Value;

    internal struct Alvo
    {
        public Tipo T;
        public int Id; // playerId (jogador/corpo/tampa) ou índice (osso)
        public V2 Pos;
        public float Raio;
        public bool Direita;
        public float Dist; // distância MÍNIMA de ombro→algo, menos o raio
        public BracosDoJogador Quem;
        public DeadBody Corpo;
        public Vent Vent;
        public SpriteRenderer Sr; // o que mostra o contorno
    }
    internal enum Tipo { Nada, Jogador, Corpo, Tampa, Osso, Objeto, Alavanca, Pedaco, Camera }

    // Zera o alvo, o que os braços seguram e o destaque.
    public static void Limpar()
    {
        // Touch-grab times are kept, but they expire by the time window.
        Atual = default;
        _segura.Clear();
        _esperaSair.Clear();
        _fechadaAntes.Clear();
        Destaque(null);
    }

    // Tem mão do jogador com algo segurado neste instante (a mão da faca não conta)?
    internal static bool Segurando(BracosDoJogador l)
    {
        if (l == null) return false;
        // A hand closed on the knife does not count as holding.
        return (l.E.PegadaFechada && !Faca.EhMaoDaFaca(l, l.E)) || (l.D.PegadaFechada && !Faca.EhMaoDaFaca(l, l.D));
    }

    private static GameObject _dest;
    private static SpriteRenderer _destSr;

    // A cada quadro: atualiza quem segura, quem precisa sair de cima do alvo e procura o alvo novo.
    internal static void Quadro(BracosDoJogador l)
    {
        Atual = default;
        if (l == null || l.Destruido) { _segura.Clear(); _esperaSair.Clear(); Destaque(null); return; }

        // Desfaz os lados que a gente largou.
        _segura.RemoveWhere(b => !b.PegadaFechada);

        // Mão que estava fechada e abriu agora: espera sair de cima do alvo.
        foreach (BracoFisica b in new[] { l.E, l.D })
        {
            bool fechada = b.PegadaFechada;
            // Only a closed-to-open change marks the arm. An arm seen for the first time has no
            // previous state and does not wait.
            if (_fechadaAntes.TryGetValue(b, out bool bAntes) && bAntes && !fechada) _esperaSair.Add(b);
            _fechadaAntes[b] = fechada;
        }

        // Invisível, preso, entrada bloqueada ou já segurando: sem destaque.
        if (!l.Visivel || Presos.EstaPreso(l) || EntradaPc.Bloqueado() || Segurando(l)) { Destaque(null); return; }

        try { Procurar(l); }
        catch (Exception ex) { Ultimo = "procurar: " + ex.Message; }
        // Only objects and cameras carry a sprite to outline; other targets pass null.
        Destaque(Atual.T == Tipo.Objeto || Atual.T == Tipo.Camera ? Atual.Sr : null);
    }

    // Escolhe o alvo mais perto dos ombros entre tudo o que dá pra pegar.
    private static void Procurar(BracosDoJogador l)
    {
        // Com a mão de faca não cabe pegar nada: a faca ocupa a mão.
        bool usaE = !Faca.EhMaoDaFaca(l, l.E);
        bool usaD = !Faca.EhMaoDaFaca(l, l.D);
        // With both hands on the knife nothing is searched and Atual stays Nada.
        if (!usaE && !usaD) return;

        // 255 is what goes to the arm bonus when the player id cannot be read.
        byte pid = 255;
        try { pid = l.Pc.PlayerId; } catch { }
        float comprimento = Ajustes.Perfil.Comprimento * l.Escala + Gigante.BonusDoBraco(pid);

        // Alcance maior em primeira pessoa.
        bool emPrimeira = ContratoPrimeiraPessoa.Frente3D(out _);
        // With length 1, scale 1 and no giant bonus, reach is 1.6, or 2.0 in first person.
        float alcance = comprimento * (emPrimeira ? 2.0f : 1.6f);
        var pes = l.Pes();

        // O melhor candidato até agora.
        Alvo melhor = new Alvo { T = Tipo.Nada, Dist = float.MaxValue };

        void Cand(Tipo ap, int id, V2 pos, float raio, V2 noChao, BracosDoJogador quem, DeadBody corpo, Vent vent, SpriteRenderer sr)
        {
            // A distância que manda é a do ombro mais próximo (de um braço livre). Subtrai o
            // raio pra medir até a borda, não até o centro.
            float dE = usaE ? V2.Dist(l.OmbroE, pos) : float.MaxValue;
            float dD = usaD ? V2.Dist(l.OmbroD, pos) : float.MaxValue;
            // On equal distances the right arm is chosen.
            bool direita = dD <= dE;
            // Measured to the edge: a shoulder 0.5 from a body of radius 0.18 gives 0.32. A
            // shoulder inside the radius clamps to 0, so overlapping targets all tie at 0.
            float dist = Math.Max(0f, Math.Min(dE, dD) - raio);
            // Ties keep the earlier candidate because of the >= test, so scan order breaks ties:
            // players, then bodies, vent cover, bones, parasite camera, decorations, security
            // camera, then giant objects and the lever. The wall check runs only for candidates
            // that would win.
            if (dist > alcance || dist >= melhor.Dist) return;
            // Parede entre os pés e o alvo no chão: não pega.
            try
            {
                var par = Interacoes.Paredes;
                if (par != null && par.Livre(pes, noChao) < 1f) return;
            }
            catch { }
            melhor = new Alvo { T = ap, Id = id, Pos = pos, Raio = raio, Direita = direita,
                                Dist = dist, Quem = quem, Corpo = corpo, Vent = vent, Sr = sr };
        }

        if (Ajustes.PermitirAgarrar.Value)
            foreach (var q in Bracos.Todos)
            {
                if (q == null || q == l || q.Destruido || !q.Visivel || q.Pc == null || Presos.EstaPreso(q)) continue;
                int id; try { id = q.Pc.PlayerId; } catch { continue; }
                // A player's grab radius is 60% of its width.
                Cand(Tipo.Jogador, id, q.Centro, q.RaioX * 0.6f, q.Pes(), q, null, null, null);
            }
        // Corpos, se carregar corpos está permitido.
        DeadBody[] corpos = Ajustes.PermitirCarregarCorpos.Value ? Corpos.Lista : null;
        if (corpos != null)
            foreach (var b in corpos)
            {
                try
                {
                    if (b == null || !b.gameObject.activeInHierarchy) continue;
                    V2 c = Corpos.CentroDe(b);
                    Cand(Tipo.Corpo, b.ParentId, c, 0.18f * l.Escala, c, null, b, null, null);
                }
                catch { }
            }

        // Tampa de um duto — SÓ com o interruptor dos dutos físicos.
        if (Ajustes.DutosFisicos.Value)
        {
            // The search radius is wider than the reach because Cand subtracts the target radius.
            // A center just past the reach can still pass if its edge is within it.
            var t = Dutos.TampaMaisPerto(l.Centro, alcance + FolgaDoFechar, Dutos.PodeVentar(l), out V2 posT, out int vid);
            if (t != null)
                Cand(Tipo.Tampa, vid, posT, 0.25f * l.Escala, posT, null, null, t, null);
        }
        // No porão: ossos e a câmera do parasita também são pegáveis.
        if (Porao.ContemLocal)
        {
            int oi = Ossos.MaisPertoPraAgarrar(l.Centro, alcance + 0.5f, out V2 posO);
            if (oi >= 0) Cand(Tipo.Osso, oi, posO, 0.12f * l.Escala, posO, null, null, null, null);
            // Câmera do parasita largada no chão.
            if (CameraDoParasita.NoChaoPerto(l.Centro, alcance + 0.5f))
            {
                V2 cpos = CameraDoParasita.PosNoChao;
                Cand(Tipo.Camera, -1, cpos, 0.12f * l.Escala, cpos, null, null, null, CameraDoParasita.Sprite);
            }
        }
        // Enfeites soltos do mapa.
        if (Decoracoes.Ligado)
        {
            var e = Decoracoes.MaisPerto(l.Centro, alcance + 0.3f, out V2 posE);
            if (e != null) Cand(Tipo.Objeto, -1, posE, 0.15f * l.Escala, posE, null, null, null, e);
        }
        // Câmera de segurança derrubada agarra igual a um objeto solto.
        if (CamerasDeSeguranca.Ligado)
        {
            var cam = CamerasDeSeguranca.MaisPerto(l.Centro, alcance + 0.3f, out V2 posCam);
            if (cam != null) Cand(Tipo.Camera, -1, posCam, 0.15f * l.Escala, posCam, null, null, null, cam);
        }
        // Gigante: objetos soltos e a alavanca.
        if (Gigante.Ativo)
        {
            var g = Gigante.ObjetoMaisPerto(l.Centro, alcance + FolgaDoFechar, out V2 posG);
            if (g != null) Cand(Tipo.Objeto, -1, posG, 0.20f * l.Escala, posG, null, null, null, g);
            V2? alav = Gigante.AlavancaPos(l.Centro, alcance + 0.4f);
            if (alav is V2 posA) Cand(Tipo.Alavanca, -1, posA, 0.15f * l.Escala, posA, null, null, null, null);
        }

        Atual = melhor;
    }
    // Botão de agarrar: se já segura algo, solta; senão fecha as mãos livres (a da faca fica
    // como está).
    internal static void Apertar()
    {
        BracosDoJogador l = Bracos.Local; if (l == null) return;
        bool eFaca = Faca.EhMaoDaFaca(l, l.E), dFaca = Faca.EhMaoDaFaca(l, l.D);
        // Agarrou ao encostar há pouquíssimo: ignora o botão (senão soltaria na hora).
        if (AcabouDeAgarrar(l.E) || AcabouDeAgarrar(l.D)) { FecharIgnorados++; Ultimo = "AGARRAR: já tinha agarrado ao encostar"; return; }

        bool segurando = Segurando(l);
        if (segurando)
        {
            // Larga o que está segurando (nos braços que seguram — não abre a mão da faca).
            if (!eFaca) l.E.PegadaFechada = false;
            if (!dFaca) l.D.PegadaFechada = false;
            // Clears every held arm at once, since both free hands were just opened.
            _segura.Clear();
            Ultimo = "SOLTAR: abriu as mãos";
        }
        else
        {
            // Não segura nada: fecha as mãos pra pegar o que estiver ali.
            if (!eFaca) { l.E.PegadaFechada = true; _segura.Add(l.E); }
            if (!dFaca) { l.D.PegadaFechada = true; _segura.Add(l.D); }
            Ultimo = "AGARRAR: fechou as mãos";
        }
    }

    // Larga o que estiver segurando, sem a folga do agarrar ao encostar.
    internal static void SoltarTudo()
    {
        BracosDoJogador l = Bracos.Local; if (l == null || !Segurando(l)) return;
        if (!Faca.EhMaoDaFaca(l, l.E)) l.E.PegadaFechada = false;
        if (!Faca.EhMaoDaFaca(l, l.D)) l.D.PegadaFechada = false;
        _segura.Clear();
        Ultimo = "SOLTAR (tecla): abriu as mãos";
    }

    // Guarda anti-fantasma: a mão fechou ao encostar há menos de FolgaDoFechar segundos.
    internal static bool AcabouDeAgarrar(BracoFisica br)
        => br != null && br.PegadaFechada && _agarrouEm.TryGetValue(br, out float quando)
           && Time.unscaledTime - quando <= FolgaDoFechar;

    // Braço que agarrou e ainda não largou.
    internal static bool SeguraAteSoltar(BracoFisica br) => br != null && _segura.Contains(br);
    internal static void Largar(BracoFisica br) { if (br != null) _segura.Remove(br); }

    // Agarra pelo contato: com Ctrl, a mão livre que encosta em algo agarrável fecha.
    internal static void Encostar(BracosDoJogador l, BracoFisica br, bool ctrl)
    {
        if (!LigadoEncostar || l == null || br == null) return;
        // A non-null anchor means the hand is already attached elsewhere, and this path leaves it
        // alone.
        if (br.PegadaFechada || br.Ancora != null) return;        // já segurando algo: outro mecanismo
        if (Faca.EhMaoDaFaca(l, br)) return;                      // a mão está na faca

        bool toca = Toca(l, br);

        // Acabou de soltar algo nesta mão e a mão ainda não saiu de cima do alvo: espera ela
        // se descolar (senão abrir a mão ao lado do corpo recaptura na hora).
        if (_esperaSair.Contains(br))
        {
            // The wait ends only once the hand stops touching. Until then Ctrl is ignored even
            // while touching.
            if (!toca) _esperaSair.Remove(br);
            return;
        }

        if (!ctrl || !toca) return;

        // Mão rápida demais parece um TAPA: não agarra. Encostando mais devagar, vale.
        if (br.VelRelativa.Len > 2.2f * Math.Max(0.6f, l.Escala))
        { Rapidas++; return; }
        br.PegadaFechada = true;
        _segura.Add(br);
        _agarrouEm[br] = Time.unscaledTime;
        Pegou++;
        Ultimo = "encostou e agarrou (" + (br == l.D ? "direita" : "esquerda") + ")";
    }

    // A mão encosta em algo agarrável? Online, só coisas (jogadores e câmeras ficam de fora).
    private static bool Toca(BracosDoJogador l, BracoFisica br)
    {
        try
        {
            // Online passes true, so other players and security cameras do not count. Any
            // exception counts as not touching.
            return AgarravelPerto.TemAlgo(l, br, RedeBracos.Online);
        }
        catch { }
        return false;
    }

    // A mão está em cima da tampa aberta do duto? O gesto REBAIXA a tampa ao invés de agarrar.
    internal static bool EncostaNaTampa(BracosDoJogador l, BracoFisica br)
    {
        // A null hand or any exception gives false.
        try { return Ajustes.DutosFisicos.Value && Dutos.TampaPerto(br.Mao, 0.04f * Math.Max(0.6f, l.Escala), Dutos.PodeVentar(l)) != null; }
        catch { }
        return false;
    }


    internal static string Nome(Alvo a) => a.T switch
    {
        Tipo.Jogador => "o jogador " + a.Id,
        Tipo.Corpo => "o corpo de " + a.Id,
        Tipo.Tampa => "a tampa do duto " + a.Id,
        Tipo.Osso => "o osso " + a.Id,
        Tipo.Objeto => "o objeto solto",
        Tipo.Alavanca => "a alavanca",
        Tipo.Camera => "a câmera",
        _ => "nada"
    };

    public static string Resumo()
    {
        Alvo a = Atual;
        return "alvo: " + Nome(a) + " tipo=" + (int)a.T + " id=" + a.Id
            + " pos=" + a.Pos.X.ToString("0.00") + "," + a.Pos.Y.ToString("0.00")
            + " dist=" + (a.T == Tipo.Nada ? "-" : a.Dist.ToString("0.00"))
            + " mão=" + (a.Direita ? "D" : "E")
            + " | pegou=" + Pegou + " rapidas(tapa)=" + Rapidas + " segura=" + _segura.Count + " esperaSair=" + _esperaSair.Count + " encostar=" + LigadoEncostar
            + " | " + Ultimo;
    }
}

// O que esta perto da mao de um braco: usado pra decidir se da pra agarrar ao encostar (Ctrl).
internal static class AgarravelPerto
{
    public static int Fechou;
    public static bool TemAlgo(BracosDoJogador l, BracoFisica br, bool soCoisas = false)
    {
        // Distance thresholds use a scale floored at 0.6, but the body test uses the raw scale.
        float escala = Math.Max(0.6f, l.Escala);
        V2 mao = br.Mao;
        bool toca = false;
        try
        {
            // Outros jogadores
            if (!soCoisas)
                foreach (var q in Bracos.Todos)
                    if (q != null && q != l && q.Visivel && V2.Dist(mao, q.Centro) < q.RaioX + 0.12f * escala)
                    { toca = true; break; }

            // Corpos
            if (!toca)
            {
                DeadBody[] corpos = Corpos.Lista;
                if (corpos != null)
                    foreach (var b in corpos)
                    {
                        try
                        {
                            if (b != null && b.gameObject.activeInHierarchy && V2.Dist(mao, Corpos.CentroDe(b)) < 0.6f * l.Escala)
                            { toca = true; break; }
                        }
                        catch { }
                    }
            }

            if (!toca && Gigante.Ativo)
            {
                toca = Gigante.ObjetoPerto(mao, 0.32f * escala) != null || Gigante.TemPedacoPerto(mao, 0.35f * escala) || Gigante.MaoNaAlavanca(mao, l.Escala);
                if (!toca && Gigante.Lutando)
                {
                    toca = Gigante.EnfeitePerto(mao, 0.15f) != null;
                    if (!toca)
                        foreach (var v in ShipStatus.Instance.AllVents)
                            if (v != null && V2.Dist(new V2(v.transform.position.x, v.transform.position.y), mao) < 0.4f * escala) { toca = true; break; }
                }
            }
            if (!toca && Decoracoes.Ligado) toca = Decoracoes.Perto(mao, 0.1f * escala);
            if (!toca && !soCoisas && CamerasDeSeguranca.Ligado) toca = CamerasDeSeguranca.Perto(mao, 0.1f * escala);

            // Ossos e camera no porao
            if (!toca && Porao.ContemLocal)
                toca = Ossos.OssoPerto(mao, 0.3f * escala) || CameraDoParasita.NoChaoPerto(mao, 0.36f * escala);
        }
        catch { }
        // Counts every positive check, including ones during the wait or without Ctrl, not actual
        // grabs.
        if (toca) Fechou++;
        return toca;
    }
}
