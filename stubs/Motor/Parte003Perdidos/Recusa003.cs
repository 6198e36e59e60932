// Stand-in do servidor do jogo recusando a entrada numa sala (cheia): o cliente que tenta entrar pelo código
// é desconectado com o motivo e fica fora de sala, como no jogo.
using System.Collections.Generic;
using InnerNet;

public partial class AmongUsClient
{
    /// <summary>Os códigos das salas que o servidor do jogo recusa (cheias).</summary>
    public static readonly HashSet<int> SalasCheias = new();

    bool Recusar(int codigo)
    {
        if (!SalasCheias.Contains(codigo)) return false;
        UltimoMotivo = DisconnectReasons.GameFull;
        GameState = GameStates.NotJoined;
        GameId = 0;
        mode = MatchMakerModes.None;
        return true;
    }
}
