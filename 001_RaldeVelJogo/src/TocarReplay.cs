using System.Collections.Generic;
using RaldeVel.Nucleo;
using RaldeVel.Nucleo.Rede;

namespace RaldeVel.Jogo;

/// <summary>
/// A gravação dos braços da partida e a volta dela no replay. Durante a partida grava, 15 vezes por
/// segundo, o estado compacto dos braços de cada jogador, a aparência de cada um e as opções da sala
/// no começo. Quando o replay toca (ModoReplay.Tocando), devolve os estados na mesma marcha de tempo,
/// as aparências gravadas e as opções guardadas; quando acaba, esquece as aparências do replay.
/// </summary>
internal static class TocarReplay
{
    private struct Gravado { public float T; public EstadoCompacto E; }

    private const int MaxQuadros = 200000;
    private static readonly Dictionary<byte, List<Gravado>> _gravado = new();
    private static readonly Dictionary<byte, int> _cursor = new();
    private static readonly Dictionary<byte, int> _aparencia = new();
    private static Dictionary<string, string> _opcoes;
    private static nint _navio;
    private static float _t0Gravacao, _t0Replay, _proxGravar;
    private static int _total;
    private static bool _ativo;
    private static byte _seq;

    /// <summary>O replay está tocando e há uma gravação para ele.</summary>
    public static bool Ativo => _ativo;

    /// <summary>As opções da sala guardadas com a partida (nulo sem replay).</summary>
    public static Dictionary<string, string> Opcoes => _ativo ? _opcoes : null;

    public static bool TemDado(byte id) => _ativo && _gravado.TryGetValue(id, out var l) && l.Count > 0;

    /// <summary>O estado gravado desse jogador no instante do replay, se mudou desde a última vez.</summary>
    public static bool PegarPendente(byte id, out EstadoCompacto e)
    {
        e = default;
        if (!_ativo || !_gravado.TryGetValue(id, out var l) || l.Count == 0) return false;
        float t = UnityEngine.Time.unscaledTime - _t0Replay;
        _cursor.TryGetValue(id, out int i);
        int antes = i;
        while (i + 1 < l.Count && l[i + 1].T <= t) i++;
        if (l[i].T > t) return false;
        _cursor[id] = i + 1 > antes ? i + 1 : antes;
        if (i + 1 <= antes && antes > 0) return false;
        e = l[i].E;
        return true;
    }

    /// <summary>Grava a partida ao vivo; com o replay no ar, toca a gravação.</summary>
    public static void Quadro()
    {
        bool tocando = ModoReplay.Tocando;
        if (tocando && !_ativo) Comecar();
        else if (!tocando && _ativo) Acabar();
        if (_ativo || tocando) return;
        Gravar();
    }

    private static void Comecar()
    {
        if (_total == 0) return;
        _ativo = true;
        _t0Replay = UnityEngine.Time.unscaledTime;
        _cursor.Clear();
        foreach (var kv in _aparencia)
        {
            Aparencia.Empacotar(kv.Value, out short a, out short b);
            Aparencias.ReceberDoReplay(kv.Key, a, b);
        }
    }

    private static void Acabar()
    {
        _ativo = false;
        _cursor.Clear();
        Aparencias.EsquecerDoReplay();
    }

    private static void Gravar()
    {
        var ss = ShipStatus.Instance;
        if (ss == null || !Bracos.Ativos) return;
        float agora = UnityEngine.Time.unscaledTime;
        if (ss.Pointer != _navio)
        {
            // partida nova: gravação nova
            _navio = ss.Pointer;
            _gravado.Clear(); _aparencia.Clear(); _total = 0;
            _t0Gravacao = agora;
            _opcoes = SalaBelrerenBr.OpcoesAgora();
        }
        if (agora < _proxGravar || _total >= MaxQuadros) return;
        _proxGravar = agora + 1f / 15f;
        foreach (var b in Bracos.Todos)
        {
            if (b == null || b.Destruido || b.Pc == null || !b.Visivel) continue;
            byte id;
            try { id = b.Pc.PlayerId; } catch { continue; }
            var e = b.Compactar(_seq++);
            e.Jogador = id;
            if (!_gravado.TryGetValue(id, out var l)) _gravado[id] = l = new List<Gravado>();
            if (l.Count > 0 && l[l.Count - 1].E.QuaseIgual(e)) continue;
            l.Add(new Gravado { T = agora - _t0Gravacao, E = e });
            _total++;
            try { _aparencia[id] = Aparencias.De(b.Pc).Codigo(); } catch { }
        }
    }
}
