/*
 * Simulates a rope of 2D points between a shoulder and a hand in three modes: `PassoNormal` (fixed
 * node count, sagging under gravity), `PassoCobra` (rope that grows toward the hand or shrinks
 * back while avoiding walls) and `PassoSolto` (free tip, shoulder pinned). `P` holds the current
 * positions and `_ant` the previous ones. Their difference is the Verlet velocity, so `Reta`,
 * `Definir` and `PassoCobra` copy `P` into `_ant` to leave the rope at rest. `Restringir` only
 * shortens links longer than `Segmento`, and `Suavizar` pulls interior nodes toward their
 * neighbours' midpoint. `PassoSolto` indexes `_ant` alongside `P`, so both lists must have the
 * same length when it runs.
 */
namespace RaldeVel.Nucleo;

public sealed class Corda
{
    public readonly System.Collections.Generic.List<V2> P = new();
    private readonly System.Collections.Generic.List<V2> _ant = new();
    private readonly System.Collections.Generic.List<V2> _pre = new();
    /// <summary>
    /// Cursor for `Relaxar`; it persists across calls so successive frames keep relaxing where the
    /// previous frame stopped.
    /// </summary>
    private int _relax;

    /// <summary>Distância em repouso da corda.</summary>
    public float Repouso;          // distância alvo entre ombro e mão
    /// <summary>
    /// Maximum link length: `Restringir` only corrects links longer than this, and `PassoCobra`
    /// uses it as the step for adding new nodes.
    /// </summary>
    public float Segmento = 0.05f; // repouso / (P.Count - 1)

    /// <summary>
    /// `NosNormal` is the node count `PassoNormal` works with; above `NosMax` nodes, `PassoCobra`
    /// resamples the rope.
    /// </summary>
    public const int NosNormal = 11, NosMax = 900;
    public int Nos => P.Count;

    /// <summary>Esvazia a corda; o próximo passo a recria.</summary>
    public void Reiniciar()
    {
        // Leaves fewer than 2 nodes, which makes `PassoNormal` (count different from 11) and
        // `PassoCobra` (count below 2) rebuild the rope on their next step.
        P.Clear();
        _ant.Clear();
        _pre.Clear();
        Repouso = 0f;
    }

    /// <summary>
    /// Places n evenly spaced nodes from a to b; `_ant` equal to `P` means zero velocity, and with
    /// n = 1 the single node is a.
    /// </summary>
    private void Reta(V2 a, V2 b, int n)
    {
        P.Clear();
        _ant.Clear();
        for (int i = 0; i < n; i++)
        {
            V2 q = V2.Lerp(a, b, n > 1 ? (float)i / (n - 1) : 0f);
            P.Add(q);
            _ant.Add(q);
        }
    }

    /// <summary>
    /// Sum of link lengths; 0 when there are fewer than 2 nodes.
    /// </summary>
    public float Caminho()
    {
        float d = 0f;
        for (int i = 1; i < P.Count; i++) d += V2.Dist(P[i - 1], P[i]);
        return d;
    }

    /// PassoNormal: a corda esticada entre ombro e mão, com a poupança por gravidade.
    public void PassoNormal(float dt, V2 ombro, V2 mao, float comprimento, V2 queda)
    {
        if (!ombro.Valido || !mao.Valido) return;
        // Refaz a corda reta na quantidade de nós normal quando ela não serve mais.
        if (P.Count != NosNormal || !P[0].Valido
            || V2.Dist(P[0], ombro) > comprimento * 3f + 1f) Reta(ombro, mao, NosNormal);

        float d = V2.Dist(ombro, mao);
        // Example with comprimento 1: d = 0.99 gives `Repouso` 0.98505 (slightly taut), while d =
        // 0.5 gives `Repouso` 1 and `Segmento` 0.1.
        Repouso = d >= comprimento * 0.97f ? d * 0.995f : comprimento;
        Segmento = Repouso / (NosNormal - 1);

        // A gravidade pesa mais quanto mais folgada a corda está ((L-d)/L).
        float folga = M.Clamp01((comprimento - d) / System.Math.Max(0.0001f, comprimento * 0.15f));
        Verlet(dt, queda * (0.08f + 0.92f * folga), 5f);
        // `Restringir` does one sequential pass, so the 14 repetitions let the correction
        // propagate along the whole rope.
        for (int i = 0; i < 14; i++)
        {
            P[0] = ombro;
            P[P.Count - 1] = mao;
            Restringir(false);
        }
        Suavizar(0.05f);
        P[0] = ombro;
        P[P.Count - 1] = mao;
    }

    /// Corda que se estende até a mão (controlada) ou se recolhe até o ombro.
    public V2 PassoCobra(float dt, V2 ombro, V2 mao, bool controlada, float max, float seg,
                          float recolhe, float minimo, IParedes paredes, V2 chao, out bool ativa)
    {
        ativa = true;
        if (!ombro.Valido || !mao.Valido) { ativa = false; return mao; }
        Segmento = System.Math.Max(0.001f, seg);
        // Starts an invalid or empty rope with two nodes at the shoulder.
        if (P.Count < 2 || !P[0].Valido) { P.Clear(); _ant.Clear(); P.Add(ombro); P.Add(ombro); }
        P[0] = ombro;
        int m = P.Count - 1;

        if (controlada)
        {
            // When `Livre` reports less than 1 between the current tip and the requested hand
            // (both offset by chao), the hand stays where the tip is.
            if (paredes != null && paredes.Livre(P[m] + chao, mao + chao) < 1f) mao = P[m];

            // Recua quando a mão volta para muito perto do nó anterior.
            for (; P.Count > 2 && V2.Dist(mao, P[P.Count - 2]) < Segmento * 0.5f; )
                P.RemoveAt(P.Count - 2);

            // Estende a corda em passos de Segmento até a mão, sem passar do comprimento máximo.
            float caminho = 0f; for (int i = 1; i < P.Count - 1; i++) caminho += V2.Dist(P[i - 1], P[i]);
            // Each pass inserts, just before the tip, a node one `Segmento` from the
            // second-to-last node toward the hand; caminho excludes the last link, and the count
            // is capped at 3600.
            for (; V2.Dist(mao, P[P.Count - 2]) > Segmento && caminho + Segmento <= max && P.Count < 3600; caminho += Segmento)
            {
                V2 a = P[P.Count - 2];
                V2 na = a + (mao - a).Norm(new V2(1f, 0f)) * Segmento;
                P.Insert(P.Count - 1, na);
            }
            float restante = System.Math.Max(0f, max - caminho);
            V2 pa = P[P.Count - 2];
            // Limits the last link to the remaining budget: with max 2, caminho 1.9 and the hand
            // 0.3 from pa, the hand lands 0.1 from pa.
            if (V2.Dist(mao, pa) > restante) mao = pa + (mao - pa).Norm(new V2(1f, 0f)) * restante;
            P[P.Count - 1] = mao;

            // Suaviza os últimos nós sem atravessar paredes.
            for (int i = System.Math.Max(1, P.Count - 7); i < P.Count - 1; i++)
            {
                V2 t = V2.Lerp(P[i], (P[i - 1] + P[i + 1]) * 0.5f, 0.25f);
                if (paredes == null || paredes.Livre(P[i] + chao, t + chao) >= 1f) P[i] = t;
            }
        }
        else // recolhida: quem encurta é a mão, com a corda grudando em quinas
        {
            float dist = recolhe * dt;
            // The tip consumes the retraction distance along the rope's own path: with 0.2 to
            // retract and a last link of 0.15, the second-to-last node is removed, the tip jumps
            // to it and walks the remaining 0.05 along the next link.
            while (dist > 0f && P.Count > 2)
            {
                V2 a = P[P.Count - 2], b = P[P.Count - 1]; float df = V2.Dist(b, a);
                if (df <= dist) { dist -= df; P.RemoveAt(P.Count - 2); P[P.Count - 1] = a; }
                else { P[P.Count - 1] = b + (a - b) * (dist / df); dist = 0f; }
            }
            // Último trecho: a mão anda até o ombro.
            if (P.Count == 2 && dist > 0f)
            {
                V2 a = P[1], b = P[0]; float df = V2.Dist(a, b);
                P[1] = df <= dist ? b : a + (b - a) * (dist / df);
            }
            // Deactivates only when two nodes remain and the tip is within minimo of the shoulder.
            if (P.Count == 2 && V2.Dist(P[1], P[0]) <= minimo) ativa = false;
        }

        Relaxar(paredes, chao, 70, 0.3f);
        // Resamples at spacing length/630, bringing the rope back to roughly 630 links.
        if (P.Count > NosMax) Reamostrar(Caminho() / 630f);
        // Copying `P` into `_ant` drops any Verlet velocity, so this mode carries no inertia.
        _ant.Clear();
        _ant.AddRange(P);
        Repouso = Caminho();
        return P[P.Count - 1];
    }

    /// <summary>Relaxa nós internos para igualar o espaçamento, só onde não há parede no caminho.</summary>
    private void Relaxar(IParedes paredes, V2 chao, int quantos, float k)
    {
        int total = P.Count;
        // Requires at least 2 interior nodes.
        if (total < 4) return;
        int max = total - 2;
        for (int q = 0; q < quantos; q++)
        {
            // The cursor cycles through indices 1..Count-2 and wraps around; quantos counts moved
            // nodes, not full passes.
            if (_relax < 1 || _relax > max) _relax = 1;
            int i = _relax++;
            V2 m = (P[i - 1] + P[i + 1]) * 0.5f;
            V2 t = V2.Lerp(P[i], m, k);
            if (V2.Dist(t, P[i]) < 0.0001f) continue;
            // The move is applied only if the node's own displacement and both new links are
            // wall-free.
            if (paredes == null || (paredes.Livre(P[i] + chao, t + chao) >= 1f
                && paredes.Livre(P[i - 1] + chao, t + chao) >= 1f
                && paredes.Livre(t + chao, P[i + 1] + chao) >= 1f)) P[i] = t;
        }
    }

    /// <summary>Reamostra a corda em passos de <paramref name="seg"/>, mantendo o ponto final.</summary>
    private void Reamostrar(float seg)
    {
        if (P.Count < 3 || seg <= 0.0001f) return;
        var rep = new System.Collections.Generic.List<V2> { P[0] };
        // Distance still left until the next sample; it carries over between links, so samples
        // fall every seg of arc length.
        float acumulado = seg;
        for (int i = 1; i < P.Count; i++)
        {
            V2 a = P[i - 1], b = P[i];
            float d = V2.Dist(a, b);
            float coberto = 0f; // distância já coberta dentro deste trecho
            // The loop only runs when d ≥ acumulado > 0, so the division by d never sees zero.
            while (d - coberto >= acumulado)
            {
                coberto += acumulado;
                rep.Add(V2.Lerp(a, b, coberto / d));
                acumulado = seg;
            }
            acumulado -= d - coberto;
        }
        V2 final = P[P.Count - 1];
        if (V2.Dist(rep[rep.Count - 1], final) < seg * 0.3f) rep[rep.Count - 1] = final;
        else rep.Add(final);
        P.Clear();
        P.AddRange(rep);
    }

    public void Definir(System.Collections.Generic.List<V2> pontos)
    {
        P.Clear();
        _ant.Clear();
        // With fewer than 2 points the rope stays empty, and `Repouso`/`Segmento` keep their
        // previous values.
        if (pontos == null || pontos.Count < 2) return;
        P.AddRange(pontos);
        _ant.AddRange(pontos);
        Repouso = Caminho();
        Segmento = System.Math.Max(0.001f, Repouso / (P.Count - 1));
    }

    /// Desloca a corda inteira sem gerar velocidade.
    public void Transladar(V2 d)
    {
        for (int i = 0; i < P.Count; i++)
        {
            P[i] += d;
            if (i < _ant.Count) _ant[i] += d;
        }
    }

    public void PassoSolto(float dt, V2 ombro, float amortecimento)
    {
        if (P.Count < 2) return;
        // Damping with dt capped at 0.05 s; the loop moves every node except the shoulder, the tip
        // included, without gravity.
        float f = (float)System.Math.Exp(-amortecimento * System.Math.Min(dt, 0.05f));
        for (int i = 1; i < P.Count; i++)
        {
            V2 v = (P[i] - _ant[i]) * f;
            if (!v.Valido) v = V2.Zero;
            _ant[i] = P[i];
            P[i] = P[i] + v;
        }
        P[0] = ombro;
        _ant[0] = ombro;
        // `Restringir(true)` leaves the tip free, so it only gets pulled back toward the shoulder.
        for (int i = 0; i < 12; i++) { P[0] = ombro; Restringir(true); }
        Suavizar(0.04f); P[0] = ombro;
    }

    private void AjustarNos(V2 ombro)
    {
        // Example: `Repouso` 1 and `Segmento` 0.3 give ceil(3.33) + 1 = 5 nodes, and `Segmento`
        // then becomes 0.25; nodes enter and leave at index 1, beside the shoulder.
        int alvo = System.Math.Max(2, System.Math.Min(NosMax, (int)System.Math.Ceiling(Repouso / Segmento) + 1));
        while (P.Count < alvo) { P.Insert(1, ombro); _ant.Insert(1, ombro); }
        while (P.Count > alvo && P.Count > 2) { P.RemoveAt(1); _ant.RemoveAt(1); }
        Segmento = System.Math.Max(0.0001f, Repouso / (P.Count - 1));
    }

    private void Verlet(float dt, V2 gravidade, float amortecimento)
    {
        float f = (float)System.Math.Exp(-amortecimento * System.Math.Min(dt, 0.05f));
        float dt2 = dt * dt;
        for (int i = 1; i < P.Count - 1; i++)
        {
            V2 v = (P[i] - _ant[i]) * f;
            if (!v.Valido) v = V2.Zero;
            _ant[i] = P[i];
            P[i] = P[i] + v + gravidade * dt2;
        }
        // Ends take no Verlet velocity because their previous position is set equal to the current
        // one.
        if (P.Count > 1) { _ant[0] = P[0]; _ant[P.Count - 1] = P[P.Count - 1]; }
    }

    private void Restringir(bool pontaSolta)
    {
        for (int it = 0, n = P.Count - 1; it < n; it++)
        {
            V2 delta = P[it + 1] - P[it];
            float d = delta.Len;
            if (d <= Segmento || d < 1e-6f) continue;
            // Example: `Segmento` 0.1 and a link of 0.16 give corr 0.06; between two free nodes
            // each one moves 0.03.
            V2 corr = delta * ((d - Segmento) / d);
            bool fixoA = it == 0, fixoB = it + 1 == n && !pontaSolta;
            // With only 2 nodes and the tip fixed, nothing is corrected.
            if (fixoA && fixoB) continue;
            if (fixoA) P[it + 1] = P[it + 1] - corr;
            else if (fixoB) P[it] = P[it] + corr;
            else { P[it] = P[it] + corr * 0.5f; P[it + 1] = P[it + 1] - corr * 0.5f; }
        }
    }

    private void Suavizar(float k)
    {
        // Updates in place, so each node already sees its left neighbour smoothed.
        for (int i = 1; i < P.Count - 1; i++)
            P[i] = V2.Lerp(P[i], (P[i - 1] + P[i + 1]) * 0.5f, k);
    }
}
