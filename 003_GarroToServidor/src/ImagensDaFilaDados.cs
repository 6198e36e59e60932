namespace GarroTo.Servidor;

/// <summary>
/// As imagens dos cartões da fila, no formato que ImagensDaFila.Pixels lê. A arte não está no
/// repositório: cada uma é uma imagem em branco (só pixels transparentes) do tamanho que
/// ImagensDaFila diz.
/// </summary>
internal static class ImagensDaFilaDados
{
    internal static readonly byte[] CartaoEntrarNaFila = EmBranco(160, 160);
    internal static readonly byte[] CartaoVerAFila = EmBranco(160, 160);
    internal static readonly byte[] CartaoVerLive = EmBranco(160, 160);
    internal static readonly byte[] CartaoJanelinha = EmBranco(160, 160);
    internal static readonly byte[] CartaoFecharAFila = EmBranco(160, 160);
    internal static readonly byte[] CartaoTelaoObs = EmBranco(160, 160);
    internal static readonly byte[] CartaoLigarConta = EmBranco(160, 160);
    internal static readonly byte[] IconeJogarNaLive = EmBranco(128, 128);
    internal static readonly byte[] MolduraCartao = EmBranco(128, 154);
    internal static readonly byte[] BolinhaAoVivo = EmBranco(128, 40);

    /// <summary>Pares (0, quantos): pula tantos pixels transparentes, até cobrir a imagem.</summary>
    internal static byte[] EmBranco(int largura, int altura)
    {
        int falta = largura * altura;
        var d = new byte[((falta + 254) / 255) * 2];
        for (int i = 0; falta > 0; i += 2)
        {
            int n = falta > 255 ? 255 : falta;
            d[i] = 0;
            d[i + 1] = (byte)n;
            falta -= n;
        }
        return d;
    }
}
