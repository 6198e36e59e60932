namespace RaldeVel.Jogo;

internal static partial class SalaBelrerenBr
{
    /// <summary>
    /// As opções da sala agora, pelo id, como o servidor as deu (as de Braços e as novas): o que a
    /// gravação do replay guarda junto com a partida. Vazio fora de uma sala com opções.
    /// </summary>
    internal static System.Collections.Generic.Dictionary<string, string> OpcoesAgora()
    {
        Ler();
        var d = new System.Collections.Generic.Dictionary<string, string>(_novos);
        if (_bracos != null) d["bracos"] = _bracos;
        if (_alcance != null) d["bracos_alcance"] = _alcance;
        if (_impDuto != null) d["bracos_impostor_duto"] = _impDuto;
        if (_alcanceDuto != null) d["bracos_alcance_duto"] = _alcanceDuto;
        if (_bracosSo != null) d["bracos_so"] = _bracosSo;
        return d;
    }
}
