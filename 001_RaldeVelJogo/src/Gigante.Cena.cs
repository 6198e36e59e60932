/*
 * Runs a timed cutscene in which a large creature forms in a basement room, climbs its wall,
 * passes through a sprite cut into a cave and rises from a crater. It also handles the dropped
 * pieces, stones and throws around that creature. Cena is called with the current time and picks
 * each stage from the seconds since _t0, using one-shot flags so that sounds, shakes and the scene
 * switch fire once per round. ZerarCena clears several of those flags. Colar builds the two cut
 * sprite groups that Cena moves, fades and removes, and Descolar destroys them. Pieces are
 * animated by DesenharPedacos and claimed by AbsorverRemoto, and stones come from NovaPedra and
 * are launched with Arremesso.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Unity.IL2CPP.Utils;
using UnityEngine;
using RaldeVel.Nucleo;

namespace RaldeVel.Jogo;

internal static partial class Gigante
{

    #region A cena da fendinha

    /// <summary>
    /// Claims the piece whose line passes nearest to onde and records the player's bonus, even when
    /// no piece is close enough.
    /// </summary>
    private static void AbsorverRemoto(byte id, V2 onde, float total)
    {
        // Only pieces closer than 2.5 units can win. On a tie the earlier piece in _pedacos keeps
        // the slot, because the test is strict.
        Pedaco alvo = null; float best = 2.5f;
        foreach (var ped in _pedacos)
        {
            // A negative AbsT marks a piece that is still free, and any value from zero up is the
            // time its absorption began.
            if (ped.AbsT >= 0) continue;              // já sendo absorvido
            if (ped.Linha.Count < 1) continue;
            float d = DistAteLinha(onde, ped.Linha);
            if (d < best) { best = d; alvo = ped; }
        }
        var bj = Bracos.DoJogador(id);
        if (alvo != null)
        {
            // Setting AbsT starts the 0.45 s pull-and-vanish animation in DesenharPedacos.
            alvo.AbsT = Time.unscaledTime;
            alvo.Quem = bj;
            // o braço mais perto do pedaço é o que o recebe
            if (bj != null) alvo.Mao = V2.Dist(bj.E.Mao, alvo.Linha[0]) < V2.Dist(bj.D.Mao, alvo.Linha[0]) ? bj.E : bj.D;
            // The piece's colours are kept per player id alongside the bonus amount.
            _corBonus[id] = alvo.Cor;
            _sombraBonus[id] = alvo.Sombra;
        }
        // The bonus is capped at BonusMax, so a total of twice BonusMax still stores BonusMax.
        _bonus[id] = Math.Min(BonusMax, total);
        _bonusT0[id] = Time.unscaledTime;
        // Buffs is incremented on every call, including calls that found no piece.
        Buffs++;
    }

    /// <summary>
    /// Draws each piece every frame: absorbed pieces are pulled into a hand and removed, and fresh
    /// pieces ripple and get a pulsing outline.
    /// </summary>
    private static void DesenharPedacos(float dt, float agora)
    {
        // The loop walks backwards so that RemoveAt(i) does not skip the next piece.
        for (int i = _pedacos.Count - 1; i >= 0; i--)
        {
            var pc = _pedacos[i];
            // Pieces with fewer than two points are neither drawn nor removed here.
            if (pc.Linha.Count < 2) continue;
            // absorvido: encolhe e vai para a mão; some ao chegar
            if (pc.AbsT >= 0)
            {
                // dur reaches 1 after 0.45 s of absorption, which is when the piece is destroyed.
                float dur = (agora - pc.AbsT) / 0.45f;
                // The pull target falls back from the chosen hand, to the player's centre, to the
                // piece's own first point.
                var alvo = pc.Mao != null ? pc.Mao.Mao
                         : (pc.Quem != null ? pc.Quem.Centro : pc.Linha[0]);
                // The pull speeds up as absorption goes on: with dt 0.016 and dur 0.5, k = 0.016 *
                // 15 = 0.24. The cap at 1 keeps the lerp from overshooting.
                float k = Math.Min(1f, dt * (7 + 16 * dur));
                // Linha is overwritten in place, so the pull builds up from frame to frame.
                for (int i2 = 0; i2 < pc.Linha.Count; i2++) pc.Linha[i2] = V2.Lerp(pc.Linha[i2], alvo, k);
                if (dur >= 1f)
                {
                    // Both drawers are destroyed before the list entry is removed, and errors from
                    // destruction are ignored.
                    try { pc.Des.Destruir(); } catch { }
                    try { pc.Contorno?.Destruir(); } catch { }
                    _pedacos.RemoveAt(i);
                    continue;
                }
            }
            var corpo = pc.Linha;
            float idade = agora - pc.T0;
            // During its first 1.6 s a free piece is drawn with a travelling wave, while Linha
            // itself is left unchanged.
            if (idade < 1.6f && pc.AbsT < 0) // recém-largado: ondula enquanto a luz não acaba
            {
                // Temp is reused across frames and holds only the displaced copy that is drawn.
                if (pc.Temp == null) pc.Temp = new List<V2>();
                pc.Temp.Clear();
                // The amplitude falls linearly from 0.11 to 0. At an age of 0.8 s it is 0.055.
                float amp = 0.11f * (1 - idade / 1.6f);
                var n = pc.Linha.Count;
                for (int i2 = 0; i2 < n; i2++)
                {
                    // Neighbour indices are clamped, so the end points use a one-sided difference
                    // for their tangent.
                    var a = pc.Linha[Math.Max(0, i2 - 1)]; var b = pc.Linha[Math.Min(n - 1, i2 + 1)];
                    // nr is the tangent turned 90 degrees, and points are pushed sideways along
                    // it.
                    var tg = (b - a).Norm(new V2(1, 0)); var nr = new V2(-tg.Y, tg.X);
                    // fr runs from 0 at the first point to 1 at the last, so the first point never
                    // moves and the wave is widest at the far end.
                    float fr = i2 / (float)Math.Max(1, n - 1);
                    // The phase idade*17 - fr*6 makes the wave travel along the line over time.
                    pc.Temp.Add(pc.Linha[i2] + nr * (amp * fr * (float)Math.Sin(idade * 17 - fr * 6)));
                }
                corpo = pc.Temp;
            }
            // The first point is used as the shoulder and the last as the hand. The hand direction
            // comes from the last point minus the point two places before it.
            var ombro = corpo[0]; var mao = corpo[corpo.Count - 1];
            var tan = mao - corpo[Math.Max(0, corpo.Count - 3)];
            var ombroMao = mao - ombro;
            var dirMao = tan.Norm(ombroMao.Norm(new V2(1, 0)));
            // Z comes from the first point's Y divided by 1000 plus a small offset, so a piece
            // lower on screen gets a smaller Z.
            pc.Z = pc.Linha[0].Y / 1000f + 0.0003f;
            // The control points sit at one third and two thirds of the line. With 9 points they
            // are indices 3 and 6.
            var pc0 = new PoseDesenho { Ombro = ombro, C1 = corpo[corpo.Count / 3],
                C2 = corpo[2 * corpo.Count / 3], Mao = mao, DirMao = dirMao, Linha = corpo, Escala = Escala0,
                Lado = 1, Fechamento = 0.1f, Virada = 1f, SombraDir = new V2(0.5f, -0.86f).Norm(new V2(0, -1)) };
            pc.Des.Desenhar(Ajustes.Perfil, pc0, pc.Z, pc.Cor, pc.Sombra, 1f, 0, 0);
            if (pc.AbsT < 0)
            {
                // The outline drawer is created on the first frame it is needed and kept for later
                // frames.
                if (pc.Contorno == null)
                    pc.Contorno = new DesenhoDoBraco("RaldeVel_gigante_pedaco_contorno",
                                                     Qualidade.Baixa, 32);
                // o contorno fica maior que o pedaço
                var pc1 = pc0;
                // The fixed scale 1.656 replaces Escala0 for the outline only.
                pc1.Escala = 1.656f;
                // pulso swings between 0.2 and 0.9 with the current time.
                float pulso = 0.55f + 0.35f * (float)System.Math.Sin(agora * 5.5f);
                var cor = new Color32(255, 214, 60, 255);
                // The outline is drawn at a Z of 8E-05 above the piece.
                pc.Contorno.Desenhar(Ajustes.Perfil, pc1, pc.Z + 8E-05f, cor, cor, pulso, 0, 0);
            }
            else if (pc.Contorno != null) pc.Contorno.Esconder();
        }
    }

    /// <summary>
    /// Spawns one stone at p with velocity vel. It does nothing until _raiz exists.
    /// </summary>
    private static void NovaPedra(V2 p, V2 vel)
    {
        if (_raiz == null) return;
        // teto de 24 pedras: acima disso sai a mais antiga que não está numa mão
        int qPedras = 0; Objeto maisAntiga = null;
        // maisAntiga is the first stone in _objetos order that no hand holds.
        foreach (var ob in _objetos) if (ob.EhPedra)
        {
            qPedras++;
            if (maisAntiga == null && ob.Mao == null) maisAntiga = ob;
        }
        // When every stone is held, nothing is removed and the count can pass 24.
        if (qPedras >= 24 && maisAntiga != null)
        {
            try { if (maisAntiga.Go != null) UnityEngine.Object.Destroy(maisAntiga.Go); } catch { }
            _objetos.Remove(maisAntiga);
        }
        // acaso is a repeatable value in [0,1) taken from the position. For p = (0.5, 0), 6.85 % 1
        // gives 0.85, and a negative remainder is wrapped up by adding 1.
        float acaso = (float)((p.X * 13.7f + p.Y * 7.3f) % 1f); if (acaso < 0) acaso += 1f;
        // The value passed to NovoObjeto after the position ranges from 1.6 to 2.8 as acaso goes
        // from 0 to 1.
        var o = NovoObjeto(PoraoArte.Pedra(), p, 1.6f + 1.2f * acaso, "a pedra");
        // The stone's size runs from 0.75 to 1.25 and its starting rotation from 0 to 360 degrees.
        float k = 0.75f + 0.5f * acaso;
        o.Escala = new Vector3(k, k, 1);
        o.Giro = acaso * 360f;
        // The spin speed is 60 times the launch speed.
        o.Vel = vel; o.VelGiro = vel.Len * 60f; o.EhPedra = true;
        PedrasCriadas++;
    }

    // A criatura espalha pedras: uma coroa de raios pela cratera, uma pedra por raio. Feito uma vez.
    private static void PedrasDaCratera()
    {
        // The flag is set before any stone is placed, so this runs once even if every spot turns
        // out blocked.
        if (_pedrasIniciais || _raiz == null) return;
        _pedrasIniciais = true;
        // ângulo de ouro separa bem os vizinhos
        int feitas = 0;
        // At most 20 directions are tried, and the loop stops once 9 stones are placed.
        for (int t = 0; t < 20 && feitas < 9; t++)
        {
            // The distance cycles through 2.2, 2.55, 2.9, 3.25 and 3.6 with t % 5. For example, t
            // = 3 gives an angle of 7.2 rad and a distance of 3.25.
            float a = t * 2.39996f; float d = 2.2f + (t % 5) * 0.35f;
            var dir = new V2((float)Math.Cos(a), (float)Math.Sin(a));
            var p = _cratera + dir * d;
            bool tomado = false;
            // A point is skipped when it overlaps a wall or the line from the crater to it is
            // blocked. If the check throws, tomado stays false and the stone is placed.
            try { tomado = Interacoes.Paredes.Sobrepoe(p, 0.2f) || Interacoes.Paredes.Livre(_cratera, p) < 0.999f; } catch { }
            if (tomado) continue;
            // a pedra nasce indo embora e gira
            NovaPedra(p, dir * 1.5f);
            feitas++;
        }
    }

    // O arremesso. Sai pela velocidade da mão e, se a mão vinha para perto da criatura, muda de
    // rumo para ela.
    private static V2 Arremesso(Objeto o, V2 velMao, out bool mirou)
    {
        // Returns a launch velocity for o and sets mirou when the throw was bent toward Centro().
        mirou = false;
        // Heavier objects leave slower, and a mass below 1 counts as 1. A mass of 4 scales the
        // hand velocity by 1.7 / 2 = 0.85.
        var basico = velMao * (1.7f / (float)Math.Sqrt(Math.Max(1f, o.Massa)));
        try
        {
            // o bônus de força do braço
            var lp = PlayerControl.LocalPlayer;
            // A local strength above 1 gives 35% more speed, and any error skips the bonus.
            if (lp != null && ForcaDoBraco(lp.PlayerId) > 1f) basico *= 1.35f;
        }
        catch { }
        // Aiming happens only in the Ativo phase and when the hand moves at 0.9 or more.
        if (_fase != Fase.Ativo || velMao.Len < 0.9f) return basico;
        var para = Centro() - o.Pos; float d = para.Len;
        // The creature's centre must be between 0.3 and 15 units away.
        if (d < 0.3f || d > 15f) return basico;
        var aponta = velMao.Norm(V2.Zero);
        // A dot product of 0.5 or more means the hand was moving within 60 degrees of the line to
        // the centre.
        if (V2.Dot(aponta, para / d) < 0.5f) return basico;
        // pelo menos o que a mão vinha dando de velocidade
        float vel = Math.Min(17f, Math.Max(basico.Len, 6.5f + 0.4f * d));
        // a força do braço também vale na velocidade da mirada
        try
        {
            var lp = PlayerControl.LocalPlayer;
            // Strength multiplies the aimed speed by 1.3, capped at 20 rather than 17.
            if (lp != null && ForcaDoBraco(lp.PlayerId) > 1f) vel = Math.Min(
                20f, vel * 1.3f);
        }
        catch { }
        mirou = true; Mirados++;
        // The aimed throw keeps only the chosen speed and points straight at the centre.
        return para / d * vel;
    }

    // O objeto solto mais perto do ponto, dentro do raio pedido.
    internal static SpriteRenderer ObjetoMaisPerto(V2 de, float raio, out V2 pos)
    {
        pos = V2.Zero;
        // Only objects strictly within raio count, and held objects or those without a GameObject
        // are skipped. pos stays zero when nothing is found.
        Objeto best = null; float melhor = raio;
        foreach (var o in _objetos)
        {
            if (o.Mao != null || o.Go == null) continue;
            float d = V2.Dist(o.Pos, de);
            if (d < melhor) { melhor = d; best = o; }
        }
        if (best == null) return null;
        pos = best.Pos;
        return best.Sr;
    }

    // O objeto solto mais perto da mão.
    internal static SpriteRenderer ObjetoPerto(V2 mao, float raio)
    {
        // This is the same nearest search as ObjetoMaisPerto, but it does not report the position.
        Objeto best = null; float melhor = raio;
        foreach (var o in _objetos)
        {
            if (o.Mao != null || o.Go == null) continue;
            float d = V2.Dist(o.Pos, mao);
            if (d < melhor) { melhor = d; best = o; }
        }
        if (best == null) return null;
        return best.Sr;
    }

    // O meio do primeiro pedaço ainda não absorvido.
    internal static V2? PedacoPos()
    {
        // Returns the middle point (index Count / 2) of the first free piece in list order, or
        // null when none exists.
        foreach (var p in _pedacos)
            if (p.AbsT < 0 && p.Linha.Count > 0) return p.Linha[p.Linha.Count / 2];
        return null;
    }

    internal static int ObjetosSoltos
    {
        // This counts every object that no hand holds, including ones whose Go is null.
        get { int n = 0; foreach (var o in _objetos) if (o.Mao == null) n++; return n; }
    }

    // Resumo para o log: buffs, pedras, mirados e o bônus de cada jogador.
    private static string ResumoBuff()
    {
        // Bonus entries are written in the dictionary's enumeration order, with two decimals each.
        var sb = new StringBuilder(" buffs=" + Buffs + " pedras=" + PedrasCriadas + " mirados=" + Mirados + " bonus=[");
        foreach (var kv in _bonus)
            sb.Append(kv.Key).Append(':').Append(kv.Value.ToString("0.00")).Append(' ');
        return sb.Append(']').ToString();
    }

    // Se o botão de emergência já foi quebrado.
    public static bool BotaoQuebrado => _botaoQuebrado;

    /// <summary>
    /// The cut band starts 0.2 above the wall top and is CorteAlto tall.
    /// </summary>
    private static float FaixaBase => _paredeTopo + 0.2f;
    private static float FaixaTopo => FaixaBase + CorteAlto;

    // Zera o estado da cena a cada rodada.
    private static void ZerarCena()
    {
        // Setting _proxRonco to 0 lets the first rumble of the cut stage play at once.
        _focoIni = false; _trocou = false; _socou = false; _furou = false;
        _desmoronou = false; _proxRonco = 0;
    }

    private static void EscolherEspecial()
    {
        // Picks where the creature forms, near the bottom centre of the basement room, and records
        // the totals Formar grows against.
        var sr = Porao.Sala;
        var posReal = new V2(sr.center.x, sr.yMin + 1.4f);
        var tirado = Parasitas.TirarEspecial(posReal);
        // When TirarEspecial returns null, _nasceuDeOvo is set and the first nest, or else the
        // default point, is used.
        _nasceuDeOvo = tirado == null;
        var onde = tirado ?? (Porao.Ninhos.Count > 0 ? Porao.Ninhos[0] : posReal);
        // The position stays inside the room: 1.6 from the sides, 0.9 above the floor, 2.2
        // below the ceiling.
        _posPorao = new V2(Mathf.Clamp(onde.X, sr.xMin + 1.6f, sr.xMax - 1.6f),
                           Mathf.Clamp(onde.Y, sr.yMin + 0.9f, sr.yMax - 2.2f));
        // The creature starts at the clamped basement position.
        _pos = _posPorao;
        _forma = FormaInicial;
        _engoliuCorpos = _engoliuOvos = _engoliuParasitas = 0;
        // These totals are fixed here so that Formar can turn what has been eaten into a growth
        // fraction.
        _totalParasitas = Parasitas.Quantos;
        _totalOvos = Porao.OvosNoPorao;
        _totalCorpos = 0;
        // Bodies are counted by enumerating _noPorao.
        foreach (var n in _noPorao) _totalCorpos++;
    }

    private static void Colar()
    {
        // Calling Descolar first means a repeated call does not leave older cut groups behind.
        Descolar();
        if (!Porao.Pronto) return;
        try
        {
            // FaixaBase, FaixaTopo and AltoDaParede all read _paredeTopo, so it must be set before
            // the sprites are placed.
            _paredeTopo = Porao.Sala.yMax + Porao.AlturaDaParedeV;
            _corteA = new GameObject("RaldeVel_corte_porao");
            // The basement cut is a tiled 40 by 9 sprite centred on the middle of the band.
            var cb = PoraoArte.Peca(_corteA.transform, "corte", PoraoArte.Corte(),
                new Vector3(_posPorao.X, (FaixaBase + FaixaTopo) / 2f, 1f), 1f, 0f);
            cb.drawMode = SpriteDrawMode.Tiled; cb.size = new Vector2(40f, 9f);
            _furoParede = PoraoArte.Peca(_corteA.transform, "furo", PoraoArte.Cratera(),
                new Vector3(_posPorao.X, _paredeTopo - 0.7f, Porao.ZParede - 0.0005f));
            // The hole starts at zero scale, and Cena grows it during the climb.
            _furoParede.transform.localScale = Vector3.zero;
            // o corpo sobe o que a parede subiu de mais e desce até o piso da caverna
            float piso = _cratera.Y - 0.35f;
            // _desloc carries a point at the band top down to the cave floor, and Cena adds it to
            // the position after the switch.
            _desloc = new V2(_cratera.X - _posPorao.X, piso - FaixaTopo);
            _corteB = new GameObject("RaldeVel_corte_cratera");
            var ccb = PoraoArte.Peca(_corteB.transform, "corte", PoraoArte.Corte(),
                new Vector3(_cratera.X, piso - 4.5f, -0.06f));
            ccb.drawMode = SpriteDrawMode.Tiled; ccb.size = new Vector2(40f, 9f);
            var friso = PoraoArte.Peca(_corteB.transform, "friso", PoraoArte.Quadrado(),
                new Vector3(_cratera.X, piso, -0.061f));
            friso.transform.localScale = new Vector3(40f, 0.08f, 1);
            friso.color = new Color(0.08f, 0.08f, 0.10f, 1);
            // The cave group starts inactive.
            _corteB.SetActive(false);
        }
        catch (Exception e) { Ultimo = "cena (corte): " + e.Message; }
    }

    private static void Descolar()
    {
        try { if (_corteA != null) UnityEngine.Object.Destroy(_corteA); } catch { }
        try { if (_corteB != null) UnityEngine.Object.Destroy(_corteB); } catch { }
        // The fields are cleared so that Cena's null checks skip the removed groups.
        _corteA = null; _corteB = null; _furoParede = null;
    }

    // Quanto o corpo aparece na cena, de 0 a 1.
    private static float CorpoVisivelNaCena(float agora)
    {
        // Fades in over 0.25 s, stays full until 8.05 s, then fades over 0.35 s. It is zero until
        // CorteFim and then follows _subida. At t = 0.125 it returns Suave(0.5).
        float t = agora - _t0;
        if (t < 0.25f) return M.Suave(M.Clamp01(t / 0.25f));
        if (t < 8.049999f) return 1f;
        if (t < ParedeFim) return 1f - M.Suave((t - 8.049999f) / 0.35f);
        if (t < CorteFim) return 0f;
        // This is 1 when _subida ≥ 0 and 0 when _subida ≤ −1.6.
        return M.Clamp01((_subida + 1.6f) / 1.6f);
    }

    // A cena. Tempo fixo, corte fixo, uma vez por rodada: não compensa lentidão e não repete.
    private static void Cena(float agora, float dt)
    {
        // Every stage is picked from t alone, so a long frame jumps straight to the matching
        // stage.
        float t = agora - _t0;
        long pc = Perf.Ini();
        // Sombra(false) is called on every frame, and the final stage calls Sombra(true).
        Sombra(false);
        CameraDaCena(t, dt);
        Perf.Fim("g.cena.camera", pc);
        if (t < SobeIni)
        {
            pc = Perf.Ini();
            Formar(t, dt);
            Perf.Fim("g.cena.formar", pc);
        }
        // Once forming is over, _forma is forced to 1 in case Formar had not reached it.
        if (t >= SobeIni && _forma < 1f) _forma = 1f;
        // 1a : sobe pela parede do porão
        if (t >= SobeIni && t < ParedeFim)
        {
            pc = Perf.Ini();
            // On the first frame of the climb the basement is finished and the single roar and
            // shake play.
            if (!_rugiu2)
            {
                _rugiu2 = true;
                long p = Perf.Ini();
                TerminarPorao();
                Perf.Fim("g.cena.terminarPorao", p);
                Sons.Tocar(Som.Rugido, new Vector2(_pos.X, _pos.Y), 1.2f, 0.75f);
                Tremer(0.5f, 0.3f);           // uma vez, só aí
            }
            // At 6.75 s the wall is broken once, with sounds, a shake and 10 drops at the wall
            // top.
            if (!_furou && t >= 6.75f)
            {
                _furou = true;
                Sons.Tocar(Som.Bonk, new Vector2(_posPorao.X, _paredeTopo), 1.2f, 0.6f);
                Sons.Tocar(Som.Rangido, new Vector2(_posPorao.X, _paredeTopo), 1f, 0.5f);
                Tremer(0.35f, 0.25f);
                Gotas(new V2(_posPorao.X, _paredeTopo - 0.6f), 10);
            }
            if (_furoParede != null)
            {
                // The hole grows from 0 to 0.9 between SobeIni + 0.55 and SobeIni + 0.8, and is
                // 1.2 times wider than tall.
                float k = 0.9f * M.Suave(M.Clamp01((t - SobeIni - 0.55f) / 0.25f));
                _furoParede.transform.localScale = new Vector3(k * 1.2f, k, 1);
            }
            // The climb is three eased steps spread over 1.6 s. Each step moves in the first 5/7
            // of its third and then pauses. At onde = 1.5, passo = 1, frac = 0.5, and prog = (1 +
            // Suave(0.7)) / 3. At onde = 3, passo stays 2 and prog = 1.
            float onde = M.Clamp01((t - SobeIni - 0.6f) / 1.5999998f) * 3f;
            int passo = (int)Math.Min(2, Math.Floor(onde));
            float frac = onde - passo;
            float prog = (passo + M.Suave(M.Clamp01(frac * 1.4f))) / 3f;
            _pos = V2.Lerp(_posPorao, AltoDaParede(), prog);
            Perf.Fim("g.cena.parede", pc);
        }
        // The basement is closed once, as the climb stage ends.
        if (t >= ParedeFim && !_fechouPorao) { _fechouPorao = true; Porao.Fechar(); }
        // The basement cut is removed only after the switch, once the time stored in _corteASai
        // has been reached.
        if (_corteA != null && _trocou && _corteASai > 0 && agora >= _corteASai)
        {
            try { UnityEngine.Object.Destroy(_corteA); } catch { }
            _corteA = null; _furoParede = null; _corteASai = -1f;
        }
        // 2a : a tela vira o chão da caverna, no corte dos sprites
        if (t >= ParedeFim && t < CorteFim)
        {
            pc = Perf.Ini();
            // u eases from 0 to 1 over 1.4 s after ParedeFim.
            float u = M.Suave(M.Clamp01((t - ParedeFim) / 1.4000006f));
            var baixo = _cratera - _desloc;
            var na = V2.Lerp(AltoDaParede(), baixo, u);
            // Before the switch the body moves in basement coordinates, and afterwards the same
            // path is shifted by _desloc into the cave.
            _pos = _trocou ? na + _desloc : na;   // desce junto, cada cena na sua escala
            _subida = -1.6f * u;
            if (!_trocou)
            {
                // The switch happens when the camera focus sits in the cut band, or by 9.68 s at
                // the latest.
                if (TelaSoDeCorte() || t > 9.68f) Trocar();
            }
            // A rumble and a small shake repeat every 0.32 s during the cut.
            if (agora >= _proxRonco)
            {
                _proxRonco = agora + 0.32f;
                Sons.Tocar(Som.Rangido, new Vector2(_pos.X, _pos.Y), 0.6f, 0.45f);
                Tremer(0.2f, 0.08f);          // tremor curto e baixo
            }
            Perf.Fim("g.cena.corte", pc);
        }
        // 3a : a cratera abre, e a criatura sai dela
        if (t >= 9.3f && t < Troca)
        {
            pc = Perf.Ini();
            // This guarantees the switch by 9.3 s even if the cut stage never triggered it.
            if (!_trocou) Trocar();
            // The crater grows to a radius of 1.6 over 1.3 s and is drawn 1.15 times wider than
            // tall.
            float cl = M.Clamp01((t - 9.3f) / 1.3f);
            float raio = 1.6f * M.Suave(cl);
            if (_crateraSr != null) _crateraSr.transform.localScale = new Vector3(raio * 1.15f, raio, 1);
            if (t >= CorteFim)
            {
                _pos = _cratera; float e = M.Clamp01((t - CorteFim) / 2.1999998f);
                // In the first half the body rises to 0.55. In the second half it adds up to
                // 0.45 more.
                float f = e < 0.5f ? 0.55f * M.Suave(e / 0.5f)
                                : 0.55f + 0.45f * M.Suave((e - 0.5f) / 0.5f);
                // _subida climbs from -1.6 to 0 as f goes from 0 to 1.
                _subida = -1.6f + 1.6f * f;
                // This is true once each time t crosses a multiple of 1/3 s, so the rumbles come
                // three per second whatever the frame rate. The check further down does the same at
                // eight per second.
                if ((int)(t * 3) != (int)((t - dt) * 3))
                {
                    Sons.Tocar(Som.Rangido, new Vector2(_cratera.X, _cratera.Y),
                        0.8f, 0.55f + e * 0.3f);
                    Gotas(_cratera, 1);
                    Tremer(0.15f, 0.07f);     // a massa abrindo devagar
                }
            }
            // The second roar plays once, after 11.6 s.
            if (!_rugiu3 && t > 11.6f)
            {
                _rugiu3 = true;
                Sons.Tocar(Som.Rugido, new Vector2(_cratera.X, _cratera.Y), 1.3f, 0.8f);
                Tremer(0.6f, 0.35f);
                Geleia(0.3f);
            }
            Perf.Fim("g.cena.cratera", pc);
        }
        // 4a : na cratera; o corte some aos poucos
        if (t >= Troca) { _pos = _cratera; _subida = 0; }
        if (t >= SaiFim && _corteB != null)
        {
            pc = Perf.Ini();
            // The cave cut fades over 0.9 s and is destroyed once fully transparent.
            float u = M.Clamp01((t - SaiFim) / 0.9f);
            if (!_desmoronou)
            {
                _desmoronou = true;
                Sons.Tocar(Som.Rangido, new Vector2(_cratera.X, _cratera.Y - 1.5f), 1f, 0.4f);
                Sons.Tocar(Som.Bonk, new Vector2(_cratera.X, _cratera.Y - 1.5f), 0.8f, 0.5f);
            }
            // The alpha is rewritten on every child sprite each frame.
            foreach (var s in _corteB.GetComponentsInChildren<SpriteRenderer>())
                if (s != null) { var cc = s.color; cc.a = 1f - u; s.color = cc; }
            if ((int)(t * 8) != (int)((t - dt) * 8))
                Gotas(_cratera + new V2((float)Math.Sin(t * 17) * 3, -1.2f - u * 2.5f), 2);
            if (u >= 1f) { try { UnityEngine.Object.Destroy(_corteB); } catch { } _corteB = null; }
            Perf.Fim("g.cena.desmorona", pc);
        }
        // The punch fires once at SocoBate. The button position is read before QuebrarBotao runs.
        if (t >= SocoBate && !_socou)
        {
            pc = Perf.Ini();
            _socou = true;
            var mao = BotaoPos();
            long p = Perf.Ini();
            QuebrarBotao();
            Perf.Fim("g.cena.botao", p);
            p = Perf.Ini();
            Sons.Tocar(Som.Vidro, new Vector2(mao.X, mao.Y), 1.3f, 1f);
            Sons.Tocar(Som.Bonk, new Vector2(mao.X, mao.Y), 1.1f, 0.5f);
            Sons.Tocar(Som.Rugido, new Vector2(_pos.X, _pos.Y), 1f, 1f);
            Perf.Fim("g.cena.soco.sons", p);
            p = Perf.Ini();
            Tremer(0.6f, 0.45f);
            Gotas(mao, 14);
            Perf.Fim("g.cena.soco.gotas", p);
            p = Perf.Ini();
            // The dust Z comes from the hand's Y over 1000, minus 0.003.
            try { Efeitos.Poeira(new Vector2(mao.X, mao.Y), mao.Y / 1000f - 0.003f, 0, 0); } catch { }
            Perf.Fim("g.cena.soco.poeira", p);
            Perf.Fim("g.cena.soco", pc);
        }
        // At the end of the scene the phase is set to Ativo, the creature is fully formed and the
        // scenery is removed.
        if (t >= DuracaoDaCena)
        {
            pc = Perf.Ini();
            Sombra(true);
            _fase = Fase.Ativo; _subida = 0; _forma = 1f;
            // This makes sure the switch happened even if earlier stages were skipped.
            if (!_trocou) Trocar();
            Descolar();
            // a câmera volta ao deslocamento de antes da cena
            if (_camMexida)
            {
                try { UnityEngine.Camera.main.GetComponent<FollowerCamera>().Offset = _camAntes; }
                catch { }
                _camMexida = false;
            }
            // Arms are reset, and feet are placed from each leg's offset scaled by Esc around the
            // final position.
            foreach (var b in _bracos) { b.Estado = 0; b.Prog = 0; }
            foreach (var pe in _pernas) pe.Pe = _pos + pe.Off * Esc;
            // The next roar is scheduled 6 s later.
            _proxRugido = agora + 6f;
            Ultimo = "o parasita gigante está solto (vida " + _vida.ToString("0") + ")" +
                     (_botaoQuebrado ? ", botão de emergência quebrado" : "");
            Perf.Fim("g.cena.fim", pc);
        }
    }

    /// <summary>
    /// The climb's end point, at the basement X and 1*Esc - 0.2 below the wall top. Cena and the
    /// camera use it.
    /// </summary>
    private static V2 AltoDaParede()
    {
        // O alto da parede, onde a subida para
        return new V2(_posPorao.X, _paredeTopo - 1f * Esc + 0.2f);
    }

    private static void Formar(float t, float dt)
    {
        // A first roar and wobble play once, after 0.15 s.
        if (!_rugiu1 && t > 0.15f)
        {
            _rugiu1 = true;
            Sons.Tocar(Som.Rugido, new Vector2(_pos.X, _pos.Y), 0.6f, 1.6f);
            Geleia(0.3f);                     // o parasita grande se formando
        }
        var centro = Centro();
        // The swallow progress ramps from 0 to 1 between 0.4 and 3.2 s, and the egg pull between
        // 0.8 and 3.4 s.
        int eng = Parasitas.EngolirNo(centro, M.Clamp01((t - 0.4f) / 2.8f));
        int ov = Porao.PuxarOvos(centro, M.Clamp01((t - 0.8f) / 2.6f));
        if (eng > 0) { _engoliuParasitas += eng; Geleia(0.16f);
            Sons.Tocar(Som.Gosma, new Vector2(centro.X, centro.Y), 0.9f, 0.7f);
            Sons.Tocar(Som.Plop, new Vector2(centro.X, centro.Y), 0.7f, 0.6f); }
        if (ov > 0)  { _engoliuOvos += ov; Geleia(0.08f);
            Sons.Tocar(Som.Plop, new Vector2(centro.X, centro.Y), 0.6f, 0.9f); }
        // Grabbing in the basement starts at 1.6 s.
        if (t >= 1.6f) AgarrarNoPorao(t, dt);
        // Tamanho no fim = o que ele comeu (corpo inteiro vale 2, ovo 0,4)
        float tudo = _totalParasitas * 1f + _totalOvos * 0.4f + _totalCorpos * 2f;
        float pego = _engoliuParasitas * 1f + _engoliuOvos * 0.4f + _engoliuCorpos * 2f;
        // For example, 2 parasites, 5 eggs and 1 body give tudo = 6, and eating 1 parasite and 5
        // eggs gives 0.5. With nothing to eat, growth eases in over 5 s.
        float frac = tudo > 0.01f ? M.Clamp01(pego / tudo) : M.Suave(M.Clamp01(t / 5f));
        // a partir de 4,5 s o formado cresce com o tempo também
        frac = Math.Max(frac, M.Clamp01((t - 4.5f) / 1.6f));
        // The target grows from FormaInicial up to FormaInicial + 0.76.
        float alvo = FormaInicial + 0.76f * frac;
        _forma = M.Aproxima(_forma, alvo, 3.5f, dt);
    }

    // Se o foco da câmera está no corte do porão.
    private static bool TelaSoDeCorte()
    {
        // Within 1.25 vertically of the band middle and under 14 horizontally of the basement X.
        float meio = (FaixaBase + FaixaTopo) / 2f;
        return System.Math.Abs(_foco.Y - meio) <= 1.25f && System.Math.Abs(_foco.X - _posPorao.X) < 14f;
    }

    private static void CameraDaCena(float t, float dt)
    {
        var bj = Bracos.Local;
        // Nothing moves when there is no local arm set or the local player has been absorbed.
        if (bj == null || Absorvido(bj.Pc.PlayerId)) return;
        try
        {
            var cam = UnityEngine.Camera.main != null ? UnityEngine.Camera.main.GetComponent<FollowerCamera>() : null;
            if (cam == null) return;
            // The first call saves the original offset, which the end of Cena restores.
            bool primeira = !_camMexida;
            if (!_camMexida)
            {
                _camAntes = cam.Offset; _camMexida = true;
                _focoIni = false;            // cada rodada entra na cena do começo
            }
            V2 alvo;
            if (t < SobeIni) alvo = _pos + new V2(0, 1f * Esc + 0.2f);      // de baixo: o porão por fora
            else if (t < Troca) alvo = new V2(_pos.X, _pos.Y + 1f * Esc + Math.Max(-1.2f, _subida) + 0.5f);  // a caverna: o focinho
            else if (t < SocoIni) alvo = _cratera + new V2(0, 1.2f);           // a cratera antes do soco
            else alvo = V2.Lerp(_cratera + new V2(0, 1.1f), BotaoPos(), 0.45f);   // chega na parede
            // The first target of a round snaps the focus instead of easing toward it.
            if (!_focoIni) { _foco = alvo; _focoIni = true; }
            // The focus eases at rate 6 before the climb and 5 after it.
            _foco = M.Aproxima(_foco, alvo, t < SobeIni ? 6f : 5f, dt);
            var pos = bj.Pc.transform.position;
            // The focus is handed to first person before the return, so that mode still follows
            // the scene.
            ContratoPrimeiraPessoa.Foco(_foco);
            if (ContratoPrimeiraPessoa.PrimeiraPessoaLigada) return;
            var de = new UnityEngine.Vector2(_foco.X - pos.x, _foco.Y - pos.y);
            // After 14 s, w follows Suave of the seconds left before DuracaoDaCena, blending back
            // toward the saved offset.
            float w = t < 14f ? 1f : M.Suave((DuracaoDaCena - t) / 1f);
            // The offset is the vector from the player to the focus.
            cam.Offset = w >= 1f ? de : UnityEngine.Vector2.Lerp(_camAntes, de, w);
            // The camera snaps on the first frame and whenever _pularCamera asks for it, and the
            // request is cleared here.
            if (primeira || _pularCamera) { _pularCamera = false; cam.SnapToTarget(); }
        }
        catch { }
    }

    // Troca para a cena da caverna, uma vez.
    private static void Trocar()
    {
        // Repeated calls return at once after the switch. The timing is recorded by finally even
        // if TrocarAgora throws.
        if (_trocou) return;
        long p = Perf.Ini();
        try { TrocarAgora(); }
        finally { Perf.Fim("g.cena.trocar", p); }
    }

    #endregion
}
