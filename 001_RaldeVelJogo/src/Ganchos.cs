using System;
using System.Collections.Generic;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>
/// Argolas verdes compridas nas paredes.
///
/// Automação: os candidatos dos pontos são calculados em corotina por cômodo
/// — montar tudo de uma vez travava. Limite: 3 por cômodo.
/// Física: impulso cresce com a distância até a âncora.
/// </summary>
internal static partial class Ganchos
{
    /// <summary>Candidatos de cada cômodo, calculados em corotina na ordem de <c>AllRooms</c>.</summary>
    private static readonly List<List<(Nucleo.V2 p, float folga)>> _candsPorSala = new();

    private static readonly List<Argola> _argolas = new();
    public static int Quantas => _argolas.Count;
    /// <summary>Autoteste: candidatos já calculados (−1 se os cálculos nem começaram).</summary>
    public static int CandidatosProntos => _candsProntos ? _candsPorSala.Count : -1;
    public static string Ultimo = "";

    private static GameObject? _raiz;
    private static Argola? _presa;
    private static Nucleo.BracoFisica? _mao;
    private static float _soltaEm;
    private static float _proxGlobal;
    public static int Puxoes;
    private static nint _mapaDosCands;
    private static IEnumerator<int>? _gerador;
    private static bool _candsProntos;

    private sealed class Argola
    {
        public Nucleo.V2 Ponto;
        public GameObject? Go;
        public SpriteRenderer? Sr;
        public SpriteRenderer? Cabo;
        public SpriteRenderer? Brilho;
        public float Fase;
        public float Cd;
    }

    /// <summary>Calcula candidatos de cada cômodo numa grade, com uma parada por ponto testado.</summary>
    private static IEnumerable<int> Gerar(ShipStatus ss)
    {
        foreach (var r in ss.AllRooms)
        {
            var cands = new List<(Nucleo.V2 p, float folga)>();
            if (r != null && r.roomArea != null)
            {
                var b = r.roomArea.bounds;
                // Rooms wider than 40 units get no candidates at all and therefore no rings.
                if (b.size.x <= 40f)
                    for (float x = b.min.x + 0.8f; x < b.max.x - 0.7f; x += 0.9f)
                    {
                        for (float y = b.min.y + 0.8f; y < b.max.y - 0.7f; y += 0.9f)
                        {
                            Nucleo.V2 c = new(x, y);
                            if (r.roomArea.OverlapPoint(new(x, y)))
                            {
                                float folga = 0f;
                                // qualidade do candidato = tamanho do espaço em volta (folga maior = melhor)
                                if (!Interacoes.Paredes.Sobrepoe(c, 1.6f)) folga = 1.6f;
                                else if (!Interacoes.Paredes.Sobrepoe(c, 1.2f)) folga = 1.2f;
                                else if (!Interacoes.Paredes.Sobrepoe(c, 0.9f)) folga = 0.9f;
                                // Points without even 0.9 units of clearance are dropped, and the
                                // others keep the largest clear radius they passed.
                                if (folga > 0f) cands.Add((c, folga));
                            }
                            // The pause falls on every grid point, inside the area or not, so the
                            // work is spread evenly over frames.
                            yield return 0;   // uma parada por ponto testado
                        }
                    }
                // The sort is descending by clearance, so the first three accepted per room favour
                // the most open spots.
                cands.Sort((a1, a2) => a2.folga.CompareTo(a1.folga));   // bons primeiro
            }
            // A list is added for every room, empty when the room is null, has no area or is too
            // wide, so index i always matches AllRooms[i].
            _candsPorSala.Add(cands);   // mantém a ordem de AllRooms
        }
    }

    /// <summary>Recria os pontos de argola a partir dos candidatos de cada cômodo.</summary>
    public static void Montar()
    {
        Limpar();
        if (ShipStatus.Instance == null) return;
        Preparar(10000f);
        _raiz = new GameObject("RaldeVel_ganchos");
        // 3 por cômodo, espalhados pelo mapa (no mínimo 2,6 unidades entre argolas).
        var marcados = new List<Nucleo.V2>();
        try
        {
            foreach (var cands in _candsPorSala)             // candidatos prontos de cada cômodo
            {
                int pegos = 0;
                foreach (var (p, folga) in cands)            // já ordenados pelo maior espaço em volta
                {
                    if (pegos >= 3) break;
                    // nada muito perto de uma argola já marcada
                    bool perto = false;
                    foreach (var m in marcados)
                        if (Nucleo.V2.Dist(m, p) < 2.6f) { perto = true; break; }
                    if (perto) continue;
                    // nem rente à cratera do Gigante
                    if (Nucleo.V2.Dist(p, Jogo.Gigante.Cratera) < 2.6f) continue;
                    marcados.Add(p);
                    pegos++;
                }
            }
        } catch { }
        int k = 0;
        foreach (var a in marcados) Criar(a, k++);
        Ultimo = $"argolas de gancho: {_argolas.Count}";
    }

    private static void Criar(Nucleo.V2 p, int k)
    {
        // Each ring gets a phase 1.3 apart, so neighbours sway out of step.
        var a = new Argola { Ponto = p, Fase = k * 1.3f };
        a.Go = new GameObject("argola");
        a.Go.transform.SetParent(_raiz!.transform, false);
        // halo (apagado até a mão chegar perto)
        a.Brilho = PoraoArte.Peca(a.Go.transform, "brilho", PoraoArte.Brilho(),
            new Vector3(p.X, p.Y, -0.0205f), 0.9f, 0f);
        a.Brilho.color = new Color(0.3f, 0.95f, 1f, 0f);
        // cabo
        a.Cabo = PoraoArte.Peca(a.Go.transform, "cabo", PoraoArte.Quadrado(),
            new Vector3(p.X, p.Y + 0.5f, -0.021f), 1f, 0f);
        a.Cabo.color = new Color(0.12f, 0.12f, 0.14f);
        // argola
        a.Sr = PoraoArte.Peca(a.Go.transform, "argola", PoraoArte.Argola(),
            new Vector3(p.X, p.Y, -0.022f), 1f, 0f);
        _argolas.Add(a);
    }

    /// <summary>Remove as argolas e solta a mão presa.</summary>
    public static void Limpar()
    {
        // The hand's anchor is released before the references are dropped, so no hand stays tied
        // to a destroyed ring.
        if (_mao != null) _mao.Ancora = null;
        _presa = null; _mao = null;
        _argolas.Clear();
        // NÃO zera os candidatos: calculá-los é o trabalho pesado; reaproveita.
        try { if (_raiz != null) UnityEngine.Object.Destroy(_raiz); } catch { }
        _raiz = null;
    }

    /// <summary>Argola mais perto de <paramref name="mao"/> em <paramref name="raio"/>
    /// (ou null, também quando a mais perto é a que está presa).</summary>
    public static SpriteRenderer? ArgolaPerto(Nucleo.V2 mao, float raio)
    {
        Argola? melhor = null; float Melhor = raio;
        foreach (var a in _argolas)
        {
            float d = Nucleo.V2.Dist(a.Ponto, mao); if (d < Melhor) { Melhor = d; melhor = a; }
        }
        // When the held ring is nearest, this returns null rather than the next closest ring.
        if (melhor == null || melhor == _presa) return null;
        return melhor.Sr;
    }

    /// <summary>Ponto mais perto de qualquer argola.</summary>
    public static Nucleo.V2? PontoMaisPerto(Nucleo.V2 p)
    {
        Argola? melhor = null; float Melhor = float.MaxValue;
        foreach (var a in _argolas) { float d = Nucleo.V2.Dist(a.Ponto, p); if (d < Melhor) { Melhor = d; melhor = a; } }
        // Returns null when there are no rings.
        return melhor?.Ponto;
    }

    /// <summary>Atualiza animações: balanço das argolas, cabo e disparo do gancho.</summary>
    public static void Quadro(float dt)
    {
        float agora = Time.unscaledTime;
        var l = Bracos.Local;
        foreach (var a in _argolas)
        {
            if (a.Go == null) continue;
            // balanço lateral; quem está presa fica fixa
            float bob = a == _presa ? 0f : 0.06f * (float)Math.Sin(agora * 2.1f + a.Fase);
            Nucleo.V2 top = a.Ponto + new Nucleo.V2(bob, 0f);
            if (a.Sr != null) a.Sr.transform.position = new Vector3(top.X, top.Y, -0.022f);
            // cabo pendurado entre o ponto acima (teto) e a argola
            Nucleo.V2 teto = a.Ponto + new Nucleo.V2(0f, 1f);
            Nucleo.V2 meio = Nucleo.V2.Lerp(teto, top, 0.5f);
            if (a.Cabo != null)
            {
                a.Cabo.transform.position = new Vector3(meio.X, meio.Y, -0.021f);
                a.Cabo.transform.localScale = new Vector3(0.05f, Nucleo.V2.Dist(teto, top), 1f);
                // A cable hanging straight down gives atan2 = −90°, and +90 yields 0°, so the
                // sprite's long Y axis follows the cable.
                a.Cabo.transform.localEulerAngles = new Vector3(0f, 0f,
                    (float)(Math.Atan2(top.Y - teto.Y, top.X - teto.X) * 180f / Math.PI) + 90f);
            }
            // halo: acende com a mão perto; apagado enquanto a argola recarrega
            float dm = 99f;
            if (l != null && l.Visivel)
                dm = Math.Min(Nucleo.V2.Dist(l.E.Mao, a.Ponto), Nucleo.V2.Dist(l.D.Mao, a.Ponto));
            // Glow ramps from 0 at 1.6 units to full at 0.4 units. With no visible arms dm stays
            // 99 and the glow stays off.
            float perto = agora < a.Cd ? 0f : Nucleo.M.Clamp01((1.6f - dm) / 1.2f);
            if (a.Brilho != null)
            {
                a.Brilho.color = new Color(0.3f, 0.95f, 1f, 0.5f * perto);
                a.Brilho.transform.position = new Vector3(top.X, top.Y, -0.0205f);
            }
        }
        // Losing the local arms drops any grab in progress.
        if (l == null || !l.Visivel) { Soltar(); return; }

        if (_presa != null)
        {
            // The anchor is reasserted every frame while the pull lasts.
            _mao!.Ancora = _presa.Ponto;
            // a mão pega a argola: larga sozinha no fim do puxão ou ao chegar
            if (agora >= _soltaEm || Nucleo.V2.Dist(l.Centro, _presa.Ponto) < 0.45f) Soltar();
            return;
        }
        bool permitido = true;
        try
        {
            var pc = l.Pc;
            permitido = !pc.Data.IsDead && !pc.inVent
                        && !Jogo.Gigante.Absorvido(pc.PlayerId)
                        && !Jogo.Gigante.SendoLevado(pc.PlayerId)
                        && !Jogo.Porao.Contem(l) && !Jogo.Presos.EstaPreso(l);
        }
        catch { permitido = false; }
        if (!permitido || agora < _proxGlobal) return;
        // dispara: mão livre, sem âncora e sem segurar faca ou outra coisa.
        // O alcance cresce com a escala do jogador.
        float reach = 0.36f * Math.Max(0.6f, l.Escala * 1.2f) + 0.08f;
        // The left arm is tried first and the first match fires, so there is at most one pull per
        // frame.
        foreach (var br in new[] { l.E, l.D })
        {
            if (br.Ancora != null || Faca.EhMaoDaFaca(l, br) || Jogo.Gigante.SegurandoAlgo(br)) continue;
            foreach (var a in _argolas)
            {
                if (agora < a.Cd) continue;
                if (Nucleo.V2.Dist(br.Mao, a.Ponto) > reach) continue;
                Puxar(l, br, a, agora);
                return;
            }
        }
    }

    /// <summary>Dispara o puxão forte em direção ao ponto.</summary>
    private static void Puxar(BracosDoJogador l, Nucleo.BracoFisica br, Argola a, float t)
    {
        _presa = a; _mao = br;
        br.PegadaFechada = true;          // punho cerrado
        br.Ancora = a.Ponto;
        Nucleo.V2 dir = (a.Ponto - l.Centro);
        // The 0.3 floor keeps the direction finite when the player stands on the ring.
        float dist = Math.Max(0.3f, dir.Len);
        var d = dir / dist;
        // Braço reforçado puxa 15% mais forte.
        float vel = Nucleo.M.Clamp(6.5f + 3.2f * dist, 8f, 14f)
                    * (Jogo.Gigante.ForcaDoBraco(l.Pc.PlayerId) > 1f ? 1.15f : 1f);
        // impulso rumo à argola, com giro conforme o lado
        l.Reacao.Impulso(d * vel, 30f * (d.X >= 0f ? -1f : 1f), 0.5f, 2.6f, 15f);
        // The grip lasts 0.35 s, the ring stays unusable and dark for 1 s, and no ring fires for
        // 0.25 s.
        _soltaEm = t + 0.35f;
        a.Cd = t + 1.0f;
        _proxGlobal = t + 0.25f;
        Puxoes++;
        Ultimo = $"gancho na argola (vel {vel:0.0}, dist {dist:0.0})";
        Sons.Tocar(Som.Clank, new Vector2(a.Ponto.X, a.Ponto.Y), 0.8f, 1.25f);
        Sons.Tocar(Som.Whoosh, new Vector2(l.Centro.X, l.Centro.Y), 1f, 0.85f);
    }

    private static void Soltar()
    {
        if (_mao != null) { _mao.Ancora = null; _mao.PegadaFechada = false; }
        _presa = null; _mao = null;
    }

    public static string Resumo()
        => $"ganchos: argolas={_argolas.Count} salasPreparadas={CandidatosProntos} puxoes={Puxoes} presa={_presa != null} | {Ultimo}";
}
