using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Unity.IL2CPP;

namespace GarroTo.Servidor;

/// <summary>A chamada ao site e a gravacao da chave que ele devolve, sem nada de tela.</summary>
internal static class LigarNaVerificacao
{
    /// <summary>O status e o corpo devolvido, se houver um corpo.</summary>
    internal static async Task<(int status, string? corpo)> Postar(string rota, string json)
    {
        using var http = SalaApi.ClienteSemChave();
        using var r = await http.PostAsync(
            "https://verificacao-da-fila.example" + rota,
            new StringContent(json, Encoding.UTF8, "application/json")).ConfigureAwait(false);
        var status = (int)r.StatusCode;
        // The body is read only on exactly 200. Other statuses, including other 2xx, return null.
        var corpo = status == 200
            ? await r.Content.ReadAsStringAsync().ConfigureAwait(false)
            : null;
        return (status, corpo);
    }

    /// <summary>True se a chave veio no formato e ficou guardada.</summary>
    internal static bool Guardar(string chave)
    {
        // The format is checked before the swap, so a malformed key never replaces the current
        // one.
        if (!SalaApi.ChaveValida(chave))
        {
            Plugin.Registro.LogWarning("[ligar] o servidor mandou uma chave fora do formato: nao usei");
            return false;
        }
        // The key takes effect in memory before it is saved. A failed save returns false, but the
        // key stays active for this session.
        SalaApi.TrocarChave(chave);
        var gravou = PcCofre.Salvar(chave);
        if (gravou)
        {
            Plugin.Registro.LogInfo("[ligar] conta ligada");
        }
        else
        {
            Plugin.Registro.LogWarning("[ligar] a chave vale nesta sessao, mas nao foi guardada");
        }
        return gravou;
    }
}
