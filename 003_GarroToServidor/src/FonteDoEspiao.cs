/*
 * Sends HTTP requests to a fixed game server endpoint on a background task and hands each result
 * back through the SalaApi.Respostas queue. Pedir polls with a stored ETag, so an unchanged answer
 * carries no body, and it allows one poll at a time. Analisar posts a number and clears the ETag
 * on success. Both report code 0 when there is no client, when SalaApi is waiting, or when the
 * request throws.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Text;

namespace GarroTo.Servidor;

/// <summary>
/// O que o espião diz de quem está jogando.
/// </summary>
internal static class FonteDoEspiao
{
    internal const string Id = "espiao";

    internal static bool Simulando => false;

    static string? _etag;
    /// <summary>
    /// _pedindo is set when a poll starts and cleared only when its queued callback runs; until
    /// then Pedir returns without answering.
    /// </summary>
    static bool _pedindo;

    internal static void Pedir(Action<int, string?> resposta)
    {
        if (resposta == null || _pedindo) return;
        var http = SalaApi.ClienteSeTiver();
        // The early result is queued instead of being called directly, with code 0 and no body.
        if (http == null || SalaApi.Esperando)
        {
            SalaApi.Respostas.Enqueue(() => resposta(0, null));
            return;
        }
        _pedindo = true;
        // The key and the ETag are captured now, so Recusada later gets the key from when the
        // request started, even if ChaveDeAgora has changed since.
        var chave = SalaApi.ChaveDeAgora;
        var etag = _etag;
        Task.Run(async () =>
        {
            int codigo = 0; string? corpo = null; string? novaEtag = null;
            try
            {
                using var pedido = new HttpRequestMessage(HttpMethod.Get,
                    "https://jogo-api.example/api/mod/espiao");
                // With a stored ETag the server can answer 304; then the body stays null and the
                // stored ETag is kept.
                if (etag != null) pedido.Headers.IfNoneMatch.Add(new System.Net.Http.Headers.EntityTagHeaderValue(etag));
                using var r = await http.SendAsync(pedido).ConfigureAwait(false);
                codigo = (int)r.StatusCode;
                SalaApi.EsperarSePedir(r);
                if (r.StatusCode == HttpStatusCode.OK)
                {
                    corpo = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                    novaEtag = r.Headers.ETag?.Tag;
                }
            }
            catch { codigo = 0; }
            SalaApi.Respostas.Enqueue(() =>
            {
                _pedindo = false; SalaApi.Recusada(codigo, chave);
                // Only a 200 replaces the ETag, and it becomes null if that response had none.
                if (codigo == 200) _etag = novaEtag;
                resposta(codigo, corpo);
            });
        });
    }

    internal static void Analisar(int numero, Action<int, string?> resposta)
    {
        if (resposta == null) return;
        // Numbers of zero or below get a queued 400 without touching the network.
        if (numero <= 0) { SalaApi.Respostas.Enqueue(() => resposta(400, null)); return; }
        var http = SalaApi.ClienteSeTiver();
        if (http == null || SalaApi.Esperando)
        {
            SalaApi.Respostas.Enqueue(() => resposta(0, null));
            return;
        }
        var chave = SalaApi.ChaveDeAgora;
        // Unlike Pedir, there is no in-flight flag here, so several analyses can run at once.
        Task.Run(async () =>
        {
            int codigo = 0; string? corpo = null;
            try
            {
                // For numero 7 the body is {"numero":7}.
                using var conteudo = new StringContent("{\"numero\":" + numero + "}", Encoding.UTF8, "application/json");
                using var r = await http.PostAsync("https://jogo-api.example/api/mod/espiao/analisar", conteudo).ConfigureAwait(false);
                codigo = (int)r.StatusCode;
                SalaApi.EsperarSePedir(r);
                // A body is read only for 200 and 409; any other code gives a null body.
                if (codigo == 200 || codigo == 409)
                    corpo = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch { codigo = 0; }
            SalaApi.Respostas.Enqueue(() =>
            {
                SalaApi.Recusada(codigo, chave);
                // A successful analysis drops the ETag, so the next Pedir sends no If-None-Match
                // and gets a full response.
                if (codigo == 200) _etag = null;
                resposta(codigo, corpo);
            });
        });
    }
}
