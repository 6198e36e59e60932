/*
 * Integration tests that start the real web service in-process over plain HTTP on loopback, shared
 * by every test in the class through a fixture. InitializeAsync builds and starts the app, then
 * points one HttpClient at the address it bound. Pedir sends any request with an optional bearer
 * key, an If-None-Match value and a JSON body. It returns the status, the parsed body and the
 * ETag. Conta creates an account through the host route and returns its id, key and friend code.
 * Service state lives in the process and outlives each test, so every test uses its own puids and
 * room codes.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Testes;

// O stand-in do serviço web, em HTTP simples numa porta livre do loopback (sem root nem certificado).
public sealed class ServidorNoLoopback : IAsyncLifetime
{
    public WebApplication App;
    /// <summary>
    /// One client serves every request; its base address is set only once the server has started.
    /// </summary>
    public readonly HttpClient Http = new();

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port; App.Urls reports the real bound address only
        // after StartAsync, hence the order.
        App = ServidorBr.Programa.Montar(new[] { "--urls", "http://127.0.0.1:0" });
        await App.StartAsync();
        Http.BaseAddress = new Uri(App.Urls.First());
    }

    /// <summary>
    /// Stops the server before disposing it, so in-flight requests finish first.
    /// </summary>
    public async Task DisposeAsync() { await App.StopAsync(); await App.DisposeAsync(); }

    /// <summary>
    /// TryAddWithoutValidation sends the headers verbatim, including the quoted ETag. An empty body
    /// (e.g. 304 or 401) yields a default JsonElement, and reading properties from it throws. Clone
    /// detaches the element from the JsonDocument so it stays valid after return.
    /// </summary>
    public async Task<(HttpStatusCode Codigo, JsonElement Corpo, string Etag)> Pedir(HttpMethod m, string rota, string chave = null, string json = null, string etag = null)
    {
        using var p = new HttpRequestMessage(m, rota);
        if (chave != null) p.Headers.TryAddWithoutValidation("Authorization", "Bearer " + chave);
        if (etag != null) p.Headers.TryAddWithoutValidation("If-None-Match", etag);
        if (json != null) p.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var r = await Http.SendAsync(p);
        var texto = await r.Content.ReadAsStringAsync();
        return (r.StatusCode, texto.Length > 0 ? JsonDocument.Parse(texto).RootElement.Clone() : default, r.Headers.ETag?.ToString());
    }

    public async Task<(string Id, string Chave, string Codigo)> Conta(string json)
    {
        // Host routes are called without a bearer key.
        var (_, c, _) = await Pedir(HttpMethod.Post, "/api/anfitriao/contas", json: json);
        return (c.GetProperty("id").GetString(), c.GetProperty("chave").GetString(), c.GetProperty("codigoDeAmigo").GetString());
    }
}

// O estado do serviço é um só no processo: estes testes correm na vez deles, junto com os da cena.
[Collection("cena")]
public class ServidorBrTestes : IClassFixture<ServidorNoLoopback>
{
    readonly ServidorNoLoopback s;
    /// <summary>
    /// xUnit injects the shared fixture, so all tests here hit the same running server.
    /// </summary>
    public ServidorBrTestes(ServidorNoLoopback s) => this.s = s;

    [Fact]
    public async Task PedidoDeAmizadeAceitoApareceNosDoisLados()
    {
        var ana = await s.Conta("{\"nick\":\"Ana\",\"puid\":\"t-ana\"}");
        var bia = await s.Conta("{\"nick\":\"Bia\",\"puid\":\"t-bia\"}");
        // A friend request is addressed by the other account's friend code; the receiver then sees
        // it as "recebido".
        Assert.Equal(HttpStatusCode.OK, (await s.Pedir(HttpMethod.Post, "/api/mod/amigos/pedir", ana.Chave, $"{{\"codigo\":\"{bia.Codigo}\"}}")).Codigo);
        var (_, pedidos, _) = await s.Pedir(HttpMethod.Get, "/api/mod/amigos/pedidos", bia.Chave);
        Assert.Equal("recebido", pedidos.GetProperty("pedidos")[0].GetProperty("situacao").GetString());

        // Acceptance names the requester by id in the route and is sent with the receiver's key.
        Assert.Equal(HttpStatusCode.OK, (await s.Pedir(HttpMethod.Post, $"/api/mod/amigos/pedidos/{ana.Id}/aceitar", bia.Chave, "{}")).Codigo);
        // Both directions are checked: each side lists the other as "amigo".
        foreach (var (eu, outro) in new[] { (ana, bia), (bia, ana) })
        {
            var (_, amigos, _) = await s.Pedir(HttpMethod.Get, "/api/mod/amigos", eu.Chave);
            var p = amigos.GetProperty("amigos")[0];
            Assert.Equal(outro.Id, p.GetProperty("id").GetString());
            Assert.Equal("amigo", p.GetProperty("situacao").GetString());
        }
        // Once accepted, the request leaves the receiver's pending list.
        Assert.Equal(0, (await s.Pedir(HttpMethod.Get, "/api/mod/amigos/pedidos", bia.Chave)).Corpo.GetProperty("pedidos").GetArrayLength());
    }

    [Fact]
    public async Task AFilaChamaOPrimeiroDaFilaQuandoOCriadorAbreASala()
    {
        // Only this account is a live creator; the viewers just have channels.
        var dono = await s.Conta("{\"nick\":\"Dono\",\"puid\":\"t-dono\",\"criador\":true,\"canal\":\"dono\",\"aoVivo\":true}");
        var v1 = await s.Conta("{\"nick\":\"Um\",\"puid\":\"t-um\",\"canal\":\"um\"}");
        var v2 = await s.Conta("{\"nick\":\"Dois\",\"puid\":\"t-dois\",\"canal\":\"dois\"}");
        // Opens the queue with two seats, one of type "dono"; the asserts below expect only the
        // first viewer in line to be called.
        await s.Pedir(HttpMethod.Post, "/api/mod/fila/dono/abrir", dono.Chave, "{\"aberta\":true,\"cadeiras\":[{\"tipo\":\"dono\"},{\"tipo\":\"normal\"}]}");
        foreach (var v in new[] { v1, v2 })
        {
            var (_, eu, _) = await s.Pedir(HttpMethod.Post, "/api/mod/fila/entrar", v.Chave, $"{{\"id\":\"{dono.Id}\"}}");
            Assert.Equal("esperando", eu.GetProperty("fila").GetProperty("estado").GetString());
        }
        // Reporting a room whose host has the creator's puid is the event that calls the queue.
        await s.Pedir(HttpMethod.Put, "/api/anfitriao/salas/FILAAA", json: "{\"gameId\":7,\"jogadores\":[{\"id\":0,\"nome\":\"Dono\",\"puid\":\"t-dono\",\"host\":true}]}");

        var um = (await s.Pedir(HttpMethod.Get, "/api/mod/fila", v1.Chave)).Corpo.GetProperty("fila");
        Assert.Equal("chamado", um.GetProperty("estado").GetString());
        Assert.Equal("esperando", (await s.Pedir(HttpMethod.Get, "/api/mod/fila", v2.Chave)).Corpo.GetProperty("fila").GetProperty("estado").GetString());
        // The called viewer claiming the turn gets the room code. The one still waiting gets 400.
        var (_, vez, _) = await s.Pedir(HttpMethod.Post, "/api/mod/fila/vez", v1.Chave, "{}");
        Assert.Equal("FILAAA", vez.GetProperty("codigo").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Pedir(HttpMethod.Post, "/api/mod/fila/vez", v2.Chave, "{}")).Codigo);
        // A live acaba: não fica na lista das lives dos outros testes (o jogo só guarda as quatro primeiras).
        await s.Pedir(HttpMethod.Put, "/api/anfitriao/contas/" + dono.Id, json: "{\"aoVivo\":false}");
    }

    [Fact]
    public async Task ChaveRecusadaResponde401()
    {
        // Covers an unknown key, a missing key, and a POST route, all refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Pedir(HttpMethod.Get, "/api/mod/amigos", "brk_nao-existe")).Codigo);
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Pedir(HttpMethod.Get, "/api/mod/sala/atual")).Codigo);
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Pedir(HttpMethod.Post, "/api/mod/bracos", "brk_nao-existe", "{\"desde\":-1}")).Codigo);
    }

    [Fact]
    public async Task RecursoSemMudancaResponde304()
    {
        var host = await s.Conta("{\"nick\":\"Host\",\"puid\":\"t-host\"}");
        await s.Pedir(HttpMethod.Put, "/api/anfitriao/salas/ETAGAA", json: "{\"gameId\":8,\"jogadores\":[{\"id\":0,\"nome\":\"Host\",\"puid\":\"t-host\",\"host\":true}]}");
        // The first read captures the room's current ETag.
        var (_, _, etag) = await s.Pedir(HttpMethod.Get, "/api/mod/sala/atual", host.Chave);
        // Sending the same ETag back with nothing changed gives 304 and no body.
        Assert.Equal(HttpStatusCode.NotModified, (await s.Pedir(HttpMethod.Get, "/api/mod/sala/atual", host.Chave, etag: etag)).Codigo);
        await s.Pedir(HttpMethod.Put, "/api/mod/sala/atual", host.Chave, "{\"valores\":{\"espectro\":true}}");
        // After the PUT, the old ETag no longer matches: the reply is 200 with the new value and a
        // different ETag.
        var (codigo, corpo, nova) = await s.Pedir(HttpMethod.Get, "/api/mod/sala/atual", host.Chave, etag: etag);
        Assert.Equal(HttpStatusCode.OK, codigo);
        Assert.True(corpo.GetProperty("valores").GetProperty("espectro").GetBoolean());
        Assert.NotEqual(etag, nova);
    }
}
