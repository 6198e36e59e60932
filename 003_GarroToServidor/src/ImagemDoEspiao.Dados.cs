namespace GarroTo.Servidor
{
    /// <summary>
    /// O ícone do Espião (Lado × Lado), no formato de ImagensDaFila.Pixels. A arte não está no
    /// repositório: uma imagem em branco (transparente).
    /// </summary>
    internal static partial class ImagemDoEspiao
    {
        internal static readonly byte[] Dados = ImagensDaFilaDados.EmBranco(Lado, Lado);
    }
}
