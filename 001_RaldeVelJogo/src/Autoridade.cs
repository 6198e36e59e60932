#nullable disable

namespace RaldeVel.Jogo;

/// <summary>Quem decide e quem pode mover os braços, conforme o modo de rede.</summary>
internal static class Autoridade
{
    /// <summary>Partida no modo treino (sem rede).</summary>
    public static bool Freeplay
    {
        get
        {
            try { return AmongUsClient.Instance != null && AmongUsClient.Instance.NetworkMode == NetworkModes.FreePlay; }
            catch { return false; }
        }
    }

    /// <summary>Este cliente decide pelos braços do jogador local, no treino ou com a rede de braços ligada.</summary>
    public static bool Decide(BracosDoJogador quem)
    {
        // Needs the local player, and either free play or the arm network online.
        return (Freeplay || RedeBracos.Online) && quem.Local;
    }

    /// <summary>Pode mover os braços do alvo: o próprio jogador; no treino, também os bonecos.</summary>
    public static bool PodeMover(BracosDoJogador alvo)
    {
        // Outside free play, only your own arms and only with the arm network up. Free play also
        // allows dummies. Any failure denies.
        if (!Freeplay)
        {
            try { return RedeBracos.Online && alvo.Local; }
            catch { return false; }
        }
        try { return alvo.Local || alvo.Pc.isDummy; }
        catch { return false; }
    }
}
