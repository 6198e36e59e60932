/*
 * Sets a "mod only" room option in two steps through a PUT to the room endpoint. Ligar first sends
 * the option as a preview; the reply code, the number of players who would be removed and a reason
 * come back through SalaApi.Respostas, which runs them on the game thread. On 200 or a 409
 * "so-mod" a confirm popup opens, and confirming sends the same PUT marked "confirmar". _pedindo
 * blocks new requests until a branch finishes, and _janela holds the open popup. Update destroys
 * that popup and clears _pedindo once the lobby is gone or a ship exists.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;

namespace GarroTo.Servidor;

/// <summary>
/// Opção "Só Mod": ligar uma delas expulsa da sala quem não tem o mod. Antes de ligar, o host vê
/// quantas pessoas sairiam (a prévia do servidor) e confirma; só então a opção é gravada.
/// </summary>
internal sealed class SoModNoJogo : MonoBehaviour
{
    /// <summary>
    /// Same address as SalaApi's room URL, rebuilt here because that constant is private.
    /// </summary>
    private const string UrlDaSala = SalaApi.Site + "/api/mod/sala/atual";

    /// <summary>
    /// Stays set for the whole preview and confirm cycle; only the reply callbacks, the "no" path
    /// and Update clear it.
    /// </summary>
    private static bool _pedindo;
    private static GameObject? _janela;

    public SoModNoJogo(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        // A janela de confirmar só vale no lobby em que foi aberta.
        if (_janela != null && (LobbyBehaviour.Instance == null || ShipStatus.Instance != null))
        {
            Destroy(_janela);
            _janela = null;
            _pedindo = false;
        }
    }

    /// <summary>Pede a prévia, mostra quantos sairiam e, confirmado, liga a opção. depois() roda no fim.</summary>
    internal static void Ligar(string id, Action depois)
    {
        // A call made while a cycle is running is dropped, and its depois never runs.
        if (_pedindo) return;
        _pedindo = true;
        Mandar(id, true, (codigo, expulsos, motivo) =>
        {
            // 200: ninguém sairia; 409 "so-mod": sairiam "expulsos".
            if (codigo == 200 || (codigo == 409 && motivo == "so-mod"))
            {
                // A 200 reply carries no count, so expulsos is -1 there and Math.Max turns it into
                // 0 for the text.
                Perguntar(AbaSala.SoModTexto(Math.Max(0, expulsos)), () =>
                    Mandar(id, false, (c, _, m) =>
                    {
                        _pedindo = false;
                        // 200 and 204 count as success and show nothing; any other code shows the
                        // refusal text.
                        Recado(c == 200 || c == 204 ? null : Recusa(c, m));
                        depois();
                    }),
                    () => { _pedindo = false; depois(); });
                return;
            }
            _pedindo = false;
            Recado(Recusa(codigo, motivo));
            depois();
        });
    }

    /// <summary>
    /// The reason is read only on a 409. For example, a 429 gets SalaApi's "too many requests"
    /// text, and a 409 "so-no-lobby" reuses the 409 lobby text.
    /// </summary>
    private static string Recusa(int codigo, string? motivo) => codigo != 409 ? SalaApi.Aviso(codigo) : motivo switch
    {
        "so-mod-sem-mod" => "Para ligar uma opção só mod você também precisa estar com o BelreRen Mods.",
        "so-no-lobby" => SalaApi.Aviso(409),
        _ => "Não deu para ligar agora. Tente de novo no lobby.",
    };

    private static void Perguntar(string texto, Action sim, Action nao)
    {
        if (_janela != null) Destroy(_janela);
        // Declared before the assignment so the button lambdas capture it and destroy this exact
        // popup.
        GameObject? janela = null;
        janela = AmigosBelrerenBr.NovoPopup("BelreRenBrSoModPopup", "LIGAR",
            () => { if (janela != null) Destroy(janela); _janela = null; sim(); },
            "AGORA NÃO",
            () => { if (janela != null) Destroy(janela); _janela = null; nao(); },
            out var rotulo);
        // Sem o pop-up do jogo não há como perguntar: não liga.
        if (janela == null) { nao(); return; }
        rotulo.text = texto;
        janela.SetActive(true);
        _janela = janela;
    }

    private static void Recado(string? texto)
    {
        // With no HUD the message is dropped.
        if (!string.IsNullOrEmpty(texto) && DestroyableSingleton<HudManager>.InstanceExists)
            DestroyableSingleton<HudManager>.Instance.Notifier.AddDisconnectMessage(texto);
    }

    // PUT da opção ligada, como prévia ou confirmada; a resposta volta pela fila do Update.
    private static void Mandar(string id, bool previa, Action<int, int, string?> depois)
    {
        // Checks run in the same order as SalaApi.Pedir: refusal pause gives 401, no key gives
        // 401, a pending wait gives 429. All are queued so depois still runs on the game thread.
        if (SalaApi.PausaDaRecusa) { SalaApi.Respostas.Enqueue(() => depois(401, -1, null)); return; }
        var http = SalaApi.ClienteSeTiver();
        if (http is null || SalaApi.Esperando)
        {
            var local = http is null ? 401 : 429;
            SalaApi.Respostas.Enqueue(() => depois(local, -1, null));
            return;
        }
        // The key is captured now, so a 401 starts the pause only if this key is still in use when
        // the reply is handled.
        var usada = SalaApi.ChaveDeAgora;
        Task.Run(async () =>
        {
            var codigo = 0;
            // -1 means no count came back.
            var expulsos = -1;
            string? motivo = null;
            try
            {
                var json = JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["valores"] = new Dictionary<string, object> { [id] = true },
                    [previa ? "previa" : "confirmar"] = true,
                });
                using var conteudo = new StringContent(json, Encoding.UTF8, "application/json");
                using var r = await http.PutAsync(UrlDaSala, conteudo).ConfigureAwait(false);
                codigo = (int)r.StatusCode;
                SalaApi.EsperarSePedir(r);
                // Only a 409 body is read; other codes leave motivo null.
                if (r.StatusCode == HttpStatusCode.Conflict)
                {
                    using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync().ConfigureAwait(false));
                    var raiz = doc.RootElement;
                    if (raiz.ValueKind == JsonValueKind.Object && raiz.TryGetProperty("motivo", out var m) && m.ValueKind == JsonValueKind.String)
                    {
                        motivo = m.GetString();
                        if (raiz.TryGetProperty("expulsos", out var ex) && ex.ValueKind == JsonValueKind.Number && ex.TryGetInt32(out var n))
                            expulsos = Math.Max(0, n);
                    }
                }
            }
            catch
            {
                // A 409 whose body failed to parse keeps its code with motivo null, so Recusa
                // gives its generic retry text. Any other failure becomes 0, the "no response"
                // code.
                if (codigo != 409) codigo = 0;
            }
            SalaApi.Respostas.Enqueue(() =>
            {
                // Runs before depois, so a 401 with the captured key starts the refusal pause
                // before the reply is shown.
                SalaApi.Recusada(codigo, usada);
                depois(codigo, expulsos, motivo);
            });
        });
    }
}
