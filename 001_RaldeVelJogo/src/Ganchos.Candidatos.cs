using System.Diagnostics;

namespace RaldeVel.Jogo;

internal static partial class Ganchos
{
    /// <summary>
    /// Anda o cálculo dos candidatos dentro do orçamento em ms; recomeça quando o mapa muda.
    /// Verdadeiro quando os candidatos de todos os cômodos estão prontos.
    /// </summary>
    public static bool Preparar(float msOrcamento)
    {
        var ss = ShipStatus.Instance;
        if (ss == null) return false;
        if (_mapaDosCands != ss.Pointer)
        {
            _mapaDosCands = ss.Pointer;
            _candsPorSala.Clear();
            _candsProntos = false;
            _gerador = Gerar(ss).GetEnumerator();
        }
        if (_candsProntos) return true;
        var sw = Stopwatch.StartNew();
        while (_gerador != null && sw.Elapsed.TotalMilliseconds < msOrcamento)
        {
            if (_gerador.MoveNext()) continue;
            _gerador = null;
            _candsProntos = true;
        }
        return _candsProntos;
    }
}
