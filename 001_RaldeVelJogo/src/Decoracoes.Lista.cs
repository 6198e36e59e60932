namespace RaldeVel.Jogo;

internal static partial class Decoracoes
{
    /// <summary>
    /// Refaz a lista quando o navio mudou ou o nível do que as mãos arrancam (PegarAgora) mudou;
    /// sem navio, não há o que listar.
    /// </summary>
    private static void Listar()
    {
        var ss = ShipStatus.Instance;
        if (ss == null) return;
        var nivel = OpcoesDoAnfitriao.PegarAgora;
        if (_navio == ss.Pointer && _nivelDaLista == nivel) return;
        ListarJa(ss, nivel);
    }
}
