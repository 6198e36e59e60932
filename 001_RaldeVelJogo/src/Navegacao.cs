using System.Collections.Generic;
using RaldeVel.Nucleo;

namespace RaldeVel.Jogo;

/// <summary>Grade de caminhada pelo navio: casas de 0,4 com A* entre as paredes. Trecho reto livre dispensa
/// a grade.</summary>
internal static class Navegacao
{
    private const float Celula = 0.4f;
    private static readonly System.Collections.Generic.Dictionary<long, float> _ligado = new(), _cortado = new();
    /// <summary>
    /// The first four moves are orthogonal and the last four diagonal. The step cost in Caminho
    /// relies on that order.
    /// </summary>
    private static readonly int[] DX = { 1, -1, 0, 0, 1, 1, -1, -1 };
    private static readonly int[] DY = { 0, 0, 1, -1, 1, -1, 1, -1 };
    private static nint _navio;
    private static float _x0, _y0;
    private static int _w, _h;
    private static sbyte[]? _livre;
    public static int Buscas, Expansoes, Falhas, Quase;

    /// <summary>
    /// Zeroing _navio forces the next Pronta call to rebuild the grid.
    /// </summary>
    public static void Limpar() { _navio = System.IntPtr.Zero; _livre = null; _ligado.Clear(); _cortado.Clear(); _memo.Clear(); }

    private static bool Pronta()
    {
        var sh = ShipStatus.Instance;
        if (sh == null) return false;
        if (sh.Pointer == _navio && _livre != null)
        {
            // Esquece as casas aos poucos, a grade inteira a cada 8 segundos: portas que abrem ou fecham
            // voltam a contar sem refazer tudo de uma vez.
            var t0 = UnityEngine.Time.unscaledTime;
            // Each call renews Length·elapsed/8 cells, so a 400x400 grid after 16 ms resets 320
            // cells. The clock advances by exactly the cells renewed, so the fractional rest
            // carries into the next call.
            int n = (int)(_livre.Length * (t0 - _ultimaRenovacao) / 8f);
            if (n >= _livre.Length) { for (int i = 0; i < _livre.Length; i++) _livre[i] = -1; _ultimaRenovacao = t0; }
            else if (n > 0) { for (int i = 0; i < n; i++) { _livre[_renovar] = -1; if (++_renovar >= _livre.Length) _renovar = 0; } _ultimaRenovacao += n * 8f / _livre.Length; }
            return true;
        }
        _navio = sh.Pointer;
        _ligado.Clear(); _cortado.Clear();
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        try
        {
            foreach (var r in sh.AllRooms)
            {
                if (r == null || r.roomArea == null) continue;
                var b = r.roomArea.bounds;
                x0 = System.Math.Min(x0, b.min.x); y0 = System.Math.Min(y0, b.min.y);
                x1 = System.Math.Max(x1, b.max.x); y1 = System.Math.Max(y1, b.max.y);
            }
            foreach (var v in sh.AllVents) { if (v == null) continue; var p = v.transform.position; x0 = System.Math.Min(x0, p.x); y0 = System.Math.Min(y0, p.y); x1 = System.Math.Max(x1, p.x); y1 = System.Math.Max(y1, p.y); }
        }
        catch { }
        // With no rooms or vents, x0 is left at MaxValue, so no grid is built.
        if (x0 > x1) { _livre = null; return false; }
        _x0 = x0 - 3f; _y0 = y0 - 3f;
        // There are 3 units of margin on each side, so a 30-unit span gives (30+6)/0.4 + 1 = 91
        // cells. The size is capped at 400, so anything more than 160 units past _x0 or _y0 falls
        // outside the grid.
        _w = System.Math.Min(400, (int)((x1 - x0 + 6f) / Celula) + 1);
        _h = System.Math.Min(400, (int)((y1 - y0 + 6f) / Celula) + 1);
        _livre = new sbyte[_w * _h];
        _renovar = 0;
        // -1 means not yet probed. Livre writes 0 for blocked and 1 for free on first use.
        for (int i = 0; i < _livre.Length; i++) _livre[i] = -1;
        return true;
    }

    private static V2 Centro(int i, int j) => new(_x0 + (i + 0.5f) * Celula, _y0 + (j + 0.5f) * Celula);

    /// <summary>Calcula de antemão as casas ainda não vistas, dentro de um orçamento de tempo, para a busca
    /// não pagar por elas.</summary>
    public static void Aquecer(float orcamentoMs = 1f)
    {
        if (!Pronta() || _livre == null) return;
        var cr = System.Diagnostics.Stopwatch.StartNew();
        int tentativas = 0;
        // tentativas limits one call to a single full sweep from the wrapping cursor. Time is
        // checked only every 16 attempts, so a few cells may be probed past the budget.
        while (tentativas < _livre.Length)
        {
            if (_aquecer >= _livre.Length) _aquecer = 0;
            int k = _aquecer++; tentativas++;
            if (_livre[k] >= 0) continue;
            Livre(k % _w, k / _w);
            if ((tentativas & 15) == 0 && cr.Elapsed.TotalMilliseconds >= orcamentoMs) break;
        }
    }
    private static float _ultimaRenovacao;
    private static int _renovar, _aquecer;          // cursores da renovação e do aquecimento
    public static int Memorizadas, Estouros;
    public static string Aquecidas()
    {
        if (_livre == null) return "grade=nenhuma";
        int q = 0;
        foreach (var v in _livre) if (v >= 0) q++;
        return "casasProntas=" + q + "/" + _livre.Length;
    }

    /// <summary>A célula está livre se SEU CENTRO não encostar em parede/obstáculo (0,12).</summary>
    private static bool Livre(int i, int j)
    {
        if (i < 0 || j < 0 || i >= _w || j >= _h) return false;
        int k = j * _w + i;
        if (_livre![k] < 0) _livre[k] = (sbyte)(Interacoes.Paredes.Sobrepoe(Centro(i, j), 0.12f) ? 0 : 1);
        return _livre[k] == 1;              // só o que o caminho realmente ANDA conta como livre (0,12)
    }

    /// <summary>Trecho sem parede no meio entre duas casas vizinhas; a resposta vale por 4 segundos.</summary>
    private static bool Liga(int a, int b, float agora)
    {
        // This is an unordered pair key with the smaller index in the high half. Both (5,3) and
        // (3,5) give (3<<32)|5.
        long k = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
        if (_ligado.TryGetValue(k, out var ate) && agora < ate) return true;
        if (_cortado.TryGetValue(k, out var no) && agora < no) return false;
        var ok = Interacoes.Paredes.Livre(Centro(a % _w, a / _w), Centro(b % _w, b / _w)) >= 0.999f;
        // Positive and negative answers both expire after 4 seconds. Storing one removes the
        // other, so the two maps never disagree.
        if (ok) { _ligado[k] = agora + 4f; _cortado.Remove(k); return ok; }
        _cortado[k] = agora + 4f; _ligado.Remove(k); return ok;
    }

    private static int CelulaDe(V2 p)
    {
        // The int cast truncates toward zero, so a point up to one cell left of or below the
        // origin still maps to column or row 0.
        int i = (int)((p.X - _x0) / Celula), j = (int)((p.Y - _y0) / Celula);
        if (i < 0 || j < 0 || i >= _w || j >= _h) return -1;
        return j * _w + i;
    }

    /// <summary>Célula livre MAIS PERTO, procurada em anéis de até 4 casas. Se o ponto está fora de parede,
    /// só conta casa que se enxerga reto a partir dele.</summary>
    private static int CasaLivrePerto(V2 p)
    {
        int c = CelulaDe(p);
        if (c < 0) return -1;
        int ci = c % _w, cj = c / _w, melhor = -1; float dMelhor = float.MaxValue;
        // From inside a wall every ray would read as blocked, so the line-of-sight test applies
        // only to points outside.
        bool dentro = Interacoes.Paredes.Sobrepoe(p, 0.04f);
        // The search stops at the first ring with any usable cell, at most 4 cells (1.6 units)
        // away. Within that ring the Euclidean nearest cell wins.
        for (int r = 0; r <= 4 && melhor < 0; r++)
            for (int sj = -r; sj <= r; sj++)
                for (int si = -r; si <= r; si++)
                {
                    if (System.Math.Max(System.Math.Abs(si), System.Math.Abs(sj)) != r) continue;   // só o anel
                    int i = ci + si, j = cj + sj;
                    if (!Livre(i, j)) continue;
                    var cel = Centro(i, j);
                    if (!dentro && Interacoes.Paredes.Livre(p, cel) < 0.999f) continue;   // fora: só casa de onde SAI
                    var d = V2.Dist(p, cel);
                    if (d < dMelhor) { dMelhor = d; melhor = j * _w + i; }
                }
        return melhor;
    }

    /// <summary>O CAMINHO MESMO: A* nas casas, com teto de expansões e de tempo. Sem chegar ao destino, devolve
    /// o trajeto até a casa mais perto dele quando ela fica perto o bastante.</summary>
    public static List<V2>? Caminho(V2 de, V2 para, out float comprimento, int maxExpansoes = 7000, int tetoMs = 6, bool usarMemo = true)
    {
        comprimento = float.PositiveInfinity;
        Buscas++;
        // A clear straight line skips both the grid and the memo.
        if (Interacoes.Paredes.Livre(de, para) >= 0.999f) { comprimento = V2.Dist(de, para); return new List<V2> { de, para }; }   // reto: anda reto
        if (!Pronta()) { Falhas++; return null; }
        int start = CasaLivrePerto(de), goal = CasaLivrePerto(para);                       // a casa livre mais perto de cada ponta
        if (start < 0 || goal < 0) { Falhas++; return null; }
        float t0 = UnityEngine.Time.unscaledTime;
        // The memo is keyed by start and goal cells, not exact points. Montar rebuilds the path
        // with the current de and para.
        long casaK = ((long)start << 32) | (uint)goal;
        if (usarMemo && _memo.TryGetValue(casaK, out var m) && t0 < m.Ate)
        {
            Memorizadas++;
            if (m.Casas == null) return null;
            return Montar(m.Casas, de, para, m.Achou, out comprimento);
        }
        // Crude bound on memory: once there are more than 600 entries, the whole memo is dropped.
        if (_memo.Count > 600) _memo.Clear();
        // Cost of a diagonal step, 0.4·√2.
        const float diagonal = 0.56567997f;
        var g = new Dictionary<int, float> { [start] = 0f };
        var veio = new Dictionary<int, int>();
        var fechada = new HashSet<int>();
        // Entries are (f, cell). The cell keeps equal f values distinct and breaks ties by index.
        var aberta = new SortedSet<(float, int)> { (V2.Dist(Centro(start % _w, start / _w), Centro(goal % _w, goal / _w)), start) };
        bool achou = false; int exp = 0;
        int melhor = start; float melhorDist = V2.Dist(Centro(start % _w, start / _w), para);       // a casa em pé mais PERTO do destino: guarda do estouro
        long cr0 = System.Diagnostics.Stopwatch.GetTimestamp(), orcamento = System.Diagnostics.Stopwatch.Frequency * System.Math.Max(1, tetoMs) / 1000;
        bool estouro = false;
        while (aberta.Count > 0 && exp < maxExpansoes && (exp & 31) != 31 || (aberta.Count > 0 && exp < maxExpansoes))
        {
            // The clock is read only while exp & 31 == 31, roughly once every 32 expansions.
            if ((exp & 31) == 31 && System.Diagnostics.Stopwatch.GetTimestamp() - cr0 > orcamento) { estouro = true; Estouros++; break; }
            var cur = aberta.Min; aberta.Remove(cur); int c = cur.Item2;
            if (c == goal) { achou = true; break; }
            if (!fechada.Add(c)) continue;
            exp++;
            int ci = c % _w, cj = c / _w;
            float dcur = V2.Dist(Centro(ci, cj), para);
            // Tracks the expanded cell closest to the real destination point. It becomes the goal
            // when the search does not reach it.
            if (dcur < melhorDist) { melhorDist = dcur; melhor = c; }
            float gc = g[c];
            for (int d = 0; d < 8; d++)
            {
                int ni = ci + DX[d], nj = cj + DY[d];
                if (!Livre(ni, nj)) continue;
                int n = nj * _w + ni;
                if (fechada.Contains(n)) continue;
                if (!Liga(c, n, t0)) continue;
                float step = d < 4 ? Celula : diagonal, tent = gc + step;
                if (g.TryGetValue(n, out var gn) && gn <= tent) continue;
                // The old entry is removed by rebuilding its exact key from gn, so the open set
                // holds one entry per cell.
                if (g.ContainsKey(n)) aberta.Remove((gn + V2.Dist(Centro(ni, nj), Centro(goal % _w, goal / _w)), n));
                g[n] = tent; veio[n] = c;
                aberta.Add((tent + V2.Dist(Centro(ni, nj), Centro(goal % _w, goal / _w)), n));
            }
        }
        Expansoes += exp;
        if (!achou)
        {
            Falhas++;
            // Estouro de tempo longe do destino, ou destino longe demais: guarda o "não tem" por um instante.
            if (estouro && melhorDist > 1f) { if (usarMemo) _memo[casaK] = new Memo { Casas = null, Ate = t0 + 1.2f }; return null; }
            // A partial path is kept only when its closest cell is within 2.5 of the destination.
            // It is also rejected when the search never left start and the endpoints are more than
            // 2.5 apart. Either rejection stores a negative entry for 1.2 seconds.
            if (melhorDist > 2.5f || (melhor == start && V2.Dist(de, para) > 2.5f)) { if (usarMemo) _memo[casaK] = new Memo { Casas = null, Ate = t0 + 1.2f }; return null; }
            goal = melhor; Quase++;
        }
        var casas = new List<int>();
        // Start has no entry in veio, so the walk stops on it before any lookup. When goal equals
        // start, the list is that one cell.
        for (int c = goal; ; c = veio[c]) { casas.Add(c); if (c == start) break; }
        casas.Reverse();
        if (usarMemo) _memo[casaK] = new Memo { Casas = casas, Achou = achou, Ate = t0 + 1.2f };
        return Montar(casas, de, para, achou, out comprimento);
    }

    private static List<V2> Montar(List<int> casas, V2 de, V2 para, bool achou, out float comprimento)
    {
        var pts = new List<V2> { de };
        foreach (var c in casas) pts.Add(Centro(c % _w, c / _w));
        // When the goal was not found, the destination is appended only if it is visible from the
        // last cell. Otherwise the path ends at that cell.
        if (achou || Interacoes.Paredes.Livre(pts[pts.Count - 1], para) >= 0.999f) pts.Add(para);
        var reto = Puxar(pts);
        comprimento = 0f;
        for (int i = 1; i < reto.Count; i++) comprimento += V2.Dist(reto[i - 1], reto[i]);
        return reto;
    }

    /// <summary>Corta as encostas: a partir de cada ponto anda para o mais longe que ainda enxerga reto. Sem
    /// isso o trajeto é um passo de 40 cm.</summary>
    private static List<V2> Puxar(List<V2> pts)
    {
        var saida = new List<V2> { pts[0] };
        for (int i = 0; i < pts.Count - 1;)
        {
            // When nothing farther is visible, j stops at i+1, so each pass advances at least one
            // point.
            int j = pts.Count - 1;
            while (j > i + 1 && Interacoes.Paredes.Livre(pts[i], pts[j]) < 0.999f) j--;
            saida.Add(pts[j]);
            i = j;
        }
        return saida;
    }

    /// <summary>
    /// Returns infinity when no path is found.
    /// </summary>
    public static float Distancia(V2 de, V2 para) { Caminho(de, para, out var c); return c; }

    /// <summary>Ponto no trajeto a d metros do ponto de partida (ou o ponto final se passar do fim).</summary>
    public static V2 PontoEm(List<V2> cam, float d)
    {
        if (cam == null || cam.Count == 0) return V2.Zero;
        for (int i = 1; i < cam.Count; i++)
        {
            float seg = V2.Dist(cam[i - 1], cam[i]);
            if (d <= seg) return seg > 1e-5f ? V2.Lerp(cam[i - 1], cam[i], d / seg) : cam[i];
            d -= seg;
        }
        return cam[cam.Count - 1];
    }

    /// <summary>O trecho do trajeto até d metros do início, em passos de até 0,25.</summary>
    public static void Trecho(List<V2> cam, float d, List<V2> saida)
    {
        saida.Clear();
        if (cam == null || cam.Count == 0) return;
        saida.Add(cam[0]);
        float andado = 0f;
        for (int i = 1; i < cam.Count && andado < d; i++)
        {
            float seg = V2.Dist(cam[i - 1], cam[i]);
            // The step count is the floor of seg/0.25, with a minimum of 1. A 0.6 segment gives 2
            // steps of 0.3.
            int passos = System.Math.Max(1, (int)(seg / 0.25f));
            for (int k = 1; k <= passos; k++)
            {
                float t = (float)k / passos;
                if (andado + seg * t > d) { saida.Add(V2.Lerp(cam[i - 1], cam[i], (d - andado) / System.Math.Max(1e-5f, seg))); return; }
                saida.Add(V2.Lerp(cam[i - 1], cam[i], t));
            }
            andado += seg;
        }
    }

    public static float Comprimento(List<V2> cam)
    {
        if (cam == null) return 0f;
        float total = 0f;
        for (int i = 1; i < cam.Count; i++) total += V2.Dist(cam[i - 1], cam[i]);
        return total;
    }

    /// <summary>Busca com TODOS os números no diagnóstico.</summary>
    public static string Diagnostico(V2 de, V2 para)
    {
        if (!Pronta()) return "sem grade";
        int antes = Expansoes;
        var cam = Caminho(de, para, out var c);
        return "de " + de.X.ToString("0.0") + "," + de.Y.ToString("0.0") + " (casa " + CasaLivrePerto(de) + ", dentro=" + Interacoes.Paredes.Sobrepoe(de, 0.04f)
             + ") para " + para.X.ToString("0.0") + "," + para.Y.ToString("0.0") + " (casa " + CasaLivrePerto(para) + ", dentro=" + Interacoes.Paredes.Sobrepoe(para, 0.04f)
             + ") reto=" + Interacoes.Paredes.Livre(de, para).ToString("0.00") + " caminho=" + (cam == null ? "NAO" : cam.Count + " pontos, " + c.ToString("0.0"))
             + " expansoes=" + (Expansoes - antes) + " portasFechadas=" + PortasFechadas();
    }

    private static int PortasFechadas()
    {
        int n = 0; foreach (var d in Portas.Todas()) { try { if (!d.IsOpen) n++; } catch { } }   // as da ÚLTIMA varredura
        return n;
    }

    public static string Resumo() => "nav memo=" + Memorizadas + " estouros=" + Estouros + " buscas=" + Buscas + " falhas=" + Falhas + " quase=" + Quase + " expansoes=" + Expansoes + " grade=" + _w + "x" + _h;

    // Memória da busca que ACABOU: quem pedir o MESMO par de casas nos próximos instantes recebe o achado
    // ou o "não tem" sem refazer as expansões.
    private sealed class Memo
    {
        public List<int>? Casas;        // null: foi negativo (guardado de propósito: trajeto impossível repetido custa caro)
        public bool Achou;              // o destino estava livre: o comprimento sai EXATO, montado com o "para" de agora
        public float Ate;
    }
    private static readonly System.Collections.Generic.Dictionary<long, Memo> _memo = new();

}
