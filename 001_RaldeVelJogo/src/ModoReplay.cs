namespace RaldeVel.Jogo;

/// <summary>Sinal de replay. O nosso próprio patch de reinício de partida escreve no AppDomain uma flag;
/// enquanto ela estiver no ar, nenhum braço é colocado em ninguém e os que já estavam em pé recolhem.
/// Motivo: na animação do replay os corpos CONGELAM na posição final, mas os braços não: continuavam se
/// mexendo SOZINHOS atrás dos corpos. Sem dado de posição na partida original não dá para refazer o fim.</summary>
internal static class ModoReplay
{
    public const string CHAVE = "belreren.replay.tocando";
    // O domínio é do processo: depois de jogar UMA partida com replay, a flag fica marcada para sempre e os
    // braços nunca mais seriam colocados. Vale por QUADRO, e na partida nova ela já vem como false.
    private static float _quando = -1f;
    private static bool _tocando;
    public static bool Tocando
    {
        get
        {
            float t;
            try { t = UnityEngine.Time.unscaledTime; } catch { t = -2f; }
            // The AppDomain value is read at most once per distinct unscaledTime, which means once
            // per frame. A negative time, including the -2 fallback, forces a reread on every
            // call.
            if (t != _quando || t < 0f)
            {
                _quando = t;
                bool v = false;
                // Only a boxed bool true counts. A missing value or any other type reads as false.
                try { var o = System.AppDomain.CurrentDomain.GetData(CHAVE); v = o is bool b && b; } catch { }
                if (v != _tocando) { _tocando = v; Viradas++;
                    try { Plugin.Registro.LogInfo("[arms] replay tocando=" + v + (v ? ": nenhum braço em ninguém (sem dado gravado da partida)" : ": braços voltam ao normal")); } catch { } }
            }
            return _tocando;
        }
    }
    public static int Viradas;
}
