using UnityEngine;

namespace GarroTo.Servidor;

/// <summary>
/// Os sprites das cadeiras do lobby da fila. A arte não está no repositório: cada um é o
/// quadrado em branco da nave, com o seu próprio nome.
/// </summary>
internal static class ArteDaCadeira
{
    /// <summary>O contorno que marca a cadeira escolhida.</summary>
    internal static Sprite Contorno() => ArteDaNave.De("cadeira-contorno");

    /// <summary>O ícone do botão: levantar ou sentar.</summary>
    internal static Sprite De(bool levantar) => ArteDaNave.De(levantar ? "cadeira-levantar" : "cadeira-sentar");

    /// <summary>A poltrona da nave, de frente ou de costas.</summary>
    internal static Sprite Poltrona(bool frente) => ArteDaNave.De(frente ? "poltrona-frente" : "poltrona-costas");
}
