using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>Os prefixos dos ganchos: falso barra o método do jogo.</summary>
internal static partial class Bloqueios
{
    /// <summary>
    /// Antes do pedido de kill: com a faca física, só passa o pedido que a própria faca fez
    /// (PermitirKill); o botão MATAR nativo fica barrado, e na reunião a conta é à parte.
    /// </summary>
    private static bool AntesDaKill()
    {
        if (!BarraKill || PermitirKill) return true;
        KillsBloqueadas++;
        if (Faca.EmReuniao()) KillsEmReuniao++;
        return false;
    }

    /// <summary>
    /// Antes da entrada no duto: com os dutos físicos, só entra quem os braços deixaram (PermitirDuto),
    /// ou, com "só braços", quem está num duto com a tampa aberta.
    /// </summary>
    private static bool AntesDoDuto(int id)
    {
        if (!BarraDuto || PermitirDuto) return true;
        if (Ajustes.SoBracos.Value)
        {
            var ss = ShipStatus.Instance;
            if (ss != null)
                foreach (var v in ss.AllVents)
                    if (v != null && v.Id == id && Dutos.AbertoDoDuto(v)) return true;
        }
        DutosBloqueados++;
        return false;
    }
}
