// Stand-in do serviço web do BELREREN BR (o site e a API que as três partes chamam em /api/mod/, por
// HTTPS na porta 443, sob os vários nomes de host do código). Tudo fica em memória; cada resposta sai
// do que os pedidos anteriores deixaram.
//
// Rotas próprias deste stand-in, em /api/anfitriao/ (sem chave; no serviço real isto vem do servidor
// do jogo e do site, não do cliente):
//   POST /api/anfitriao/contas            {"nick","puid"?,"criador"?,"canal"?,"aoVivo"?} → {"id","chave","codigoDeAmigo"} (conta nova)
//   PUT  /api/anfitriao/contas/{id}       {"criador"?,"canal"?,"aoVivo"?,"tag"?}   muda a conta (criador, canal, ao vivo)
//   PUT  /api/anfitriao/salas/{codigo}    {"gameId","publica","emPartida","mapa","jogadores":[{"id","nome","puid"?,"host","mod",
//                                          "cor","impostor","vivo","tasks","abates","venceu","expulso"}]}  o saguão como o jogo o vê
//   DELETE /api/anfitriao/salas/{codigo}  o saguão fechou
//   POST /api/anfitriao/salas/{codigo}/fala      {"jogador","texto"}  uma linha dita no chat (na partida, as dos impostores vão ao espião)
//   GET  /api/anfitriao/salas/{codigo}/mensagens → {"mensagens":[str]}  as linhas que o servidor põe no chat daquele saguão (uma vez)
//   POST /api/anfitriao/salas/{codigo}/lembranca  (corpo: a lembrança da partida, no formato de fila/lembranca) guardada para cada conta dela
//   PUT  /api/anfitriao/mapas/{m}/chao    {"grade": texto}   a grade do chão que mapas/{m}/chao devolve
//   POST /api/anfitriao/twitch            {"estado","nome"}  o retorno da autorização da Twitch (o "state" do endereço de fila/twitch/ligar)
//   POST /api/anfitriao/suporte/{id}/equipe {"texto"}        a equipe responde um pedido de suporte
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServidorBr;

public static partial class Programa
{
    public const string Certificado = "/usr/local/share/servidor-br/servidor-br.pfx";

    public static void Main(string[] args) => Montar(args).Run();

    public static WebApplication Montar(string[] args)
    {
        var b = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        b.Logging.SetMinimumLevel(LogLevel.Warning);
        if (string.IsNullOrEmpty(b.Configuration["urls"]))
        {
            var pfx = Environment.GetEnvironmentVariable("SERVIDOR_BR_PFX") ?? Certificado;
            b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(pfx, "")));
        }
        var app = b.Build();
        RotasDoAnfitriao(app);
        RotasDaSala(app);
        RotasDosAmigos(app);
        RotasDaFila(app);
        RotasDaConta(app);
        RotasDosPerdidos(app);
        return app;
    }

    // ---- o que toda rota /api/mod/ faz: chave, freio, trava ----

    static readonly Dictionary<string, (long Segundo, int Pedidos)> _freio = new();
    const int PedidosPorSegundo = 120;

    internal delegate IResult Rota(Conta c, JsonObject corpo, HttpContext ctx);

    static void Get(WebApplication app, string rota, Rota f) =>
        app.MapGet("/api/mod/" + rota, (HttpContext ctx) => Chamar(ctx, new JsonObject(), f));

    static void Post(WebApplication app, string rota, Rota f, string metodo = "POST") =>
        app.MapMethods("/api/mod/" + rota, new[] { metodo }, async (HttpContext ctx) =>
        {
            var corpo = await LerCorpo(ctx);
            return corpo == null ? Problema("json", "O corpo não é um objeto JSON.") : Chamar(ctx, corpo, f);
        });

    static async Task<JsonObject> LerCorpo(HttpContext ctx)
    {
        try { return JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject; }
        catch (JsonException) { return null; }
    }

    static IResult Chamar(HttpContext ctx, JsonObject corpo, Rota f)
    {
        var c = DaChave(ctx);
        if (c == null) return Results.StatusCode(401);
        lock (Estado.Trava)
        {
            long s = Estado.Agora / 1000;
            var (seg, n) = _freio.GetValueOrDefault(c.Id);
            _freio[c.Id] = (s, seg == s ? n + 1 : 1);
            if (seg == s && n >= PedidosPorSegundo)
            {
                ctx.Response.Headers.RetryAfter = "1";
                return Results.StatusCode(429);
            }
            c.VistoEm = DateTime.UtcNow;
            return f(c, corpo, ctx);
        }
    }

    static Conta DaChave(HttpContext ctx)
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        if (!h.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (Estado.Trava) return Estado.Chaves.GetValueOrDefault(h[7..].Trim());
    }

    // ---- respostas ----

    static readonly JsonSerializerOptions _json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static IResult Json(object corpo) => Results.Text(JsonSerializer.Serialize(corpo, _json), "application/json", Encoding.UTF8);

    // Com ETag: o hash do corpo; um If-None-Match que bate responde 304 sem corpo.
    public static IResult ComEtag(HttpContext ctx, object corpo)
    {
        var texto = JsonSerializer.Serialize(corpo, _json);
        var etag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto)))[..20].ToLowerInvariant() + "\"";
        ctx.Response.Headers.ETag = etag;
        var pedida = ctx.Request.Headers.IfNoneMatch.ToString();
        if (pedida.Split(',').Any(e => e.Trim().Replace("W/", "") == etag)) return Results.StatusCode(304);
        return Results.Text(texto, "application/json", Encoding.UTF8);
    }

    public static IResult Motivo(int codigo, string motivo, object extra = null)
    {
        var o = new JsonObject { ["motivo"] = motivo };
        if (extra != null) foreach (var p in JsonSerializer.SerializeToNode(extra).AsObject().ToList()) o[p.Key] = p.Value?.DeepClone();
        return Results.Text(o.ToJsonString(_json), "application/json", Encoding.UTF8, codigo);
    }

    public static IResult Problema(string motivo, string problema) =>
        Results.Text(new JsonObject { ["motivo"] = motivo, ["problema"] = problema }.ToJsonString(_json), "application/json", Encoding.UTF8, 400);

    // ---- leitura dos corpos: só o tipo certo conta ----

    public static string Texto(JsonObject o, string k) =>
        o?[k] is JsonValue v && v.TryGetValue(out string s) ? s : null;

    public static int? Inteiro(JsonObject o, string k) =>
        o?[k] is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue(out int n) ? n : null;

    public static bool? Logico(JsonObject o, string k) =>
        o?[k] is JsonValue v && v.TryGetValue(out bool b) ? b : null;

    // ---- as rotas do stand-in: o que o servidor do jogo e o site contam ao serviço ----

    static void RotasDoAnfitriao(WebApplication app)
    {
        const string A = "/api/anfitriao/";
        app.MapPost(A + "contas", async (HttpContext ctx) =>
        {
            var o = await LerCorpo(ctx) ?? new JsonObject();
            lock (Estado.Trava)
            {
                var c = Estado.NovaConta(Texto(o, "nick") ?? "", Texto(o, "puid"));
                MudarConta(c, o);
                return Json(new { id = c.Id, chave = Estado.NovaChave(c), codigoDeAmigo = c.CodigoDeAmigo });
            }
        });
        app.MapPut(A + "contas/{id}", async (HttpContext ctx, string id) =>
        {
            var o = await LerCorpo(ctx) ?? new JsonObject();
            lock (Estado.Trava)
            {
                if (!Estado.Contas.TryGetValue(id, out var c)) return Results.NotFound();
                MudarConta(c, o);
                return Results.NoContent();
            }
        });
        app.MapPut(A + "salas/{codigo}", async (HttpContext ctx, string codigo) =>
        {
            var o = await LerCorpo(ctx);
            if (o == null) return Results.BadRequest();
            lock (Estado.Trava)
            {
                bool nova = !Estado.Salas.TryGetValue(codigo, out var s);
                if (nova) s = Estado.Salas[codigo] = new Sala { Codigo = codigo.ToUpperInvariant() };
                bool estava = s.EmPartida;
                s.GameId = Inteiro(o, "gameId") ?? s.GameId;
                s.Mapa = Inteiro(o, "mapa") ?? s.Mapa;
                s.Publica = Logico(o, "publica") ?? s.Publica;
                s.EmPartida = Logico(o, "emPartida") ?? s.EmPartida;
                if (o["jogadores"] is JsonArray js)
                    s.Jogadores = js.OfType<JsonObject>().Select(j => new Jogador
                    {
                        Id = Inteiro(j, "id") ?? 0, Nome = Texto(j, "nome") ?? "", Puid = Texto(j, "puid"), Cor = Inteiro(j, "cor") ?? -1,
                        Host = Logico(j, "host") == true, Mod = Logico(j, "mod") == true, Impostor = Logico(j, "impostor") == true,
                        Vivo = Logico(j, "vivo") != false, Venceu = Logico(j, "venceu") == true, Expulso = Logico(j, "expulso") == true,
                        Tasks = Inteiro(j, "tasks") ?? 0, Abates = Inteiro(j, "abates") ?? 0,
                    }).ToList();
                // Um saguão novo começa com as opções padrão de quem hospeda.
                if (nova && s.Host is Jogador h && Estado.ContaDe(h) is Conta dono)
                    foreach (var (k, v) in dono.Padrao) s.Valores[k] = v.DeepClone();
                Estado.SalaMudou(s, estava);
                return Results.NoContent();
            }
        });
        app.MapDelete(A + "salas/{codigo}", (string codigo) =>
        {
            lock (Estado.Trava) { Estado.Salas.Remove(codigo); foreach (var f in Estado.Filas.Values) Estado.Andar(f); }
            return Results.NoContent();
        });
        app.MapPost(A + "salas/{codigo}/fala", async (HttpContext ctx, string codigo) =>
        {
            var o = await LerCorpo(ctx) ?? new JsonObject();
            lock (Estado.Trava)
            {
                if (!Estado.Salas.TryGetValue(codigo, out var s)) return Results.NotFound();
                var j = s.Jogadores.FirstOrDefault(x => x.Id == Inteiro(o, "jogador"));
                var texto = Texto(o, "texto") ?? "";
                if (s.EmPartida && j != null && j.Impostor && texto.Length > 0)
                {
                    int impostor = s.Jogadores.Where(x => x.Impostor).ToList().IndexOf(j) + 1;
                    s.Falas.Add((s.Falas.Count + 1, impostor, texto));
                }
                return Results.NoContent();
            }
        });
        app.MapGet(A + "salas/{codigo}/mensagens", (string codigo) =>
        {
            lock (Estado.Trava)
            {
                if (!Estado.Salas.TryGetValue(codigo, out var s)) return Results.NotFound();
                var m = s.ParaPostar.ToList(); s.ParaPostar.Clear();
                return Json(new { mensagens = m });
            }
        });
        app.MapPost(A + "salas/{codigo}/lembranca", async (HttpContext ctx, string codigo) =>
        {
            var o = await LerCorpo(ctx);
            lock (Estado.Trava)
            {
                if (o == null || !Estado.Salas.TryGetValue(codigo, out var s)) return Results.NotFound();
                foreach (var j in s.Jogadores) if (Estado.ContaDe(j) is Conta c) c.Lembranca = o;
                return Results.NoContent();
            }
        });
        app.MapPut(A + "mapas/{m:int}/chao", async (HttpContext ctx, int m) =>
        {
            var o = await LerCorpo(ctx);
            if (Texto(o, "grade") is not string g) return Results.BadRequest();
            lock (Estado.Trava) Estado.Grades[m] = g;
            return Results.NoContent();
        });
        app.MapPost(A + "twitch", async (HttpContext ctx) =>
        {
            var o = await LerCorpo(ctx);
            lock (Estado.Trava)
            {
                if (Texto(o, "estado") is not string e || !Estado.Twitch.Remove(e, out var c)) return Results.NotFound();
                c.Canal = Texto(o, "nome") ?? c.Nick;
                return Results.NoContent();
            }
        });
        app.MapPost(A + "suporte/{id}/equipe", async (HttpContext ctx, string id) =>
        {
            var o = await LerCorpo(ctx);
            lock (Estado.Trava)
            {
                foreach (var c in Estado.Contas.Values)
                    if (c.Suporte.FirstOrDefault(p => p.Id == id) is Pedido p)
                    {
                        p.Mensagens.Add((true, Texto(o, "texto") ?? "", DateTime.UtcNow));
                        p.Estado = "respondido";
                        Estado.Avisar(c, "suporte", "Suporte", "A equipe respondeu: " + p.Assunto, "", true);
                        if (Estado.Onde(c).Sala is Sala s) s.ParaPostar.Add("[Suporte] A equipe respondeu o seu pedido " + p.Id + ".");
                        return Results.NoContent();
                    }
                return Results.NotFound();
            }
        });
    }

    static void MudarConta(Conta c, JsonObject o)
    {
        c.Criador = Logico(o, "criador") ?? c.Criador;
        c.AoVivo = Logico(o, "aoVivo") ?? c.AoVivo;
        c.Canal = Texto(o, "canal") ?? c.Canal;
        c.Tag = Texto(o, "tag") ?? c.Tag;
        if (c.Criador && !Estado.Filas.ContainsKey(c.Id)) Estado.Filas[c.Id] = new Fila { Dono = c };
    }
}
