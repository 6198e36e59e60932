using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using GarroTo.Servidor;
using Xunit;
using static Testes.Parte003LiveTestes;

namespace Testes;

// Os perdidos da fila da live do 003 contra o serviço de exemplo na 443: quem foi chamado e não chega a
// tempo (o prazo da vez passa no serviço), o exílio de quem está perdendo a vez.
[Collection("cena")]
public class Parte003PerdidosTestes : IClassFixture<ServidorNa443>
{
    public Parte003PerdidosTestes(ServidorNa443 _) { }

    static readonly HttpClient Http = new();

    /// <summary>A fila de quem está na fila deste PC (fila/lista, com a chave deste PC).</summary>
    static JsonElement AFilaEmQueEstou()
    {
        using var p = new HttpRequestMessage(HttpMethod.Get, FilaApi.Servidor + "/api/mod/fila/lista");
        p.Headers.Authorization = new("Bearer", SalaApi.ChaveDeAgora);
        using var r = Http.Send(p);
        return JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement.Clone();
    }

    [Fact]
    public void OEjetadoQueEstaPerdendoAVezFicaPerdidoNoEspacoParaSempre()
    {
        using var log = new Log();
        try
        {
            // O criador hospeda a live; as quatro cadeiras chamam as quatro primeiras, e este PC entra na fila depois delas.
            var a = Carregar(new StringWriter());
            Rodar(a, "live-br Duda QEXILA", "fila-br 4", "esperar 2", "clicar BelreRenFila_JogarNaLive", "quadros 15",
                "tocar ENTRAR NA FILA", "esperar 2");
            // Faltam menos de 30 s para as chamadas chegarem: estão perdendo a vez.
            Rodar(a, "prazo-br 95");
            var nome = AFilaEmQueEstou().GetProperty("perdendo")[0].GetProperty("nome").GetString();
            // Numa partida em outro lugar, a reunião ejeta o jogador que tem o nome dela.
            Rodar(a, "partida skeld 4", "nome 2 " + nome, "exilar 2", "esperar 5");
            Assert.True(log.Tem("[fila] exílio: " + nome + " vai se perder no espaço"));
            Assert.Contains(nome + " ficou perdido no espaço para sempre...", Textos("ExileController/BelreRenNave_BelreRenFila_SePerdendo"));
            // O voo do plug-in tomou o lugar do da ejeção: quem sai encolhe, longe da borda direita do jogo.
            var p = ExileController.Instance.Player.transform;
            Assert.True(p.localScale.x < 0.5f);
            Assert.InRange(p.localPosition.x, -2.4f, 5f);
        }
        finally { Fim(); }
    }

    [Fact]
    public void QuemPassaDoPrazoDaVezFicaPerdidoNoCeuDoSaguaoDaLive()
    {
        try
        {
            // Este PC e mais uma pessoa são chamados; só este PC chega ao saguão da live.
            var a = Carregar(new StringWriter());
            Rodar(a, "live-br Fabi QPERDA", "fila-br 1", "esperar 2", "clicar BelreRenFila_JogarNaLive", "quadros 15",
                "tocar ENTRAR NA FILA", "esperar 3");
            Assert.Equal(InnerNet.InnerNetClient.GameStates.Joined, AmongUsClient.Instance.GameState);
            var nome = AFilaEmQueEstou().GetProperty("linhas")[0].GetProperty("nome").GetString();
            // Passam os 120 s: quem não chegou sai da fila e fica perdido, no céu do saguão.
            Rodar(a, "prazo-br 125", "esperar 6");
            Assert.Contains(AFilaEmQueEstou().GetProperty("perdidos").EnumerateArray(), p => p.GetProperty("nome").GetString() == nome);
            Assert.Contains(Motor.Laco.Objetos().Where(g => Motor.Laco.Caminho(g).Contains("BelreRenFila_Perdidos", StringComparison.Ordinal))
                .Select(g => g.GetComponent<TMPro.TextMeshPro>()).Where(t => t != null), t => t.text.StartsWith(nome + "\nperdido há", StringComparison.Ordinal));
        }
        finally { Fim(); }
    }
}
