// Stand-in do serviço web do BELREREN BR: opções da sala (sala/atual, presets), grade do chão dos mapas,
// lista pública de saguões, as duas pontes (bracos, garra), o espião e a ligação da conta pelo jogo.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServidorBr;

public static partial class Programa
{
    // As opções que o serviço oferece: id, nome, tipo ("liga", "numero", "escolha"), grupo, só com o mod,
    // e as escolhas (ou min/max/passo).
    sealed record Opcao(string Id, string Nome, string Tipo, string Grupo, bool SoMod = false, string[] Escolhas = null,
        double Min = 0, double Max = 100, double Passo = 1);

    static readonly Opcao[] Opcoes = new[]
    {
        new Opcao("espectro", "Fantasma atravessa paredes", "liga", "Sala"),
        new Opcao("espiao", "Espião", "liga", "Sala", true),
        new Opcao("cricrilive", "CricriLive", "liga", "Sala"),
        new Opcao("fp", "Primeira pessoa", "liga", "Sala", true),
        new Opcao("corrida", "Corrida", "liga", "Sala", true),
        new Opcao("garra", "Mãos de garra", "liga", "Sala", true),
        new Opcao("bracos", "Braços", "liga", "Braços", true),
    }.Concat(new[] { "so", "impostor_duto", "agarrar", "arremessar", "empurrar", "corpos", "rastro", "faca", "dutos", "portas",
        "cenario", "tarefas", "cameras", "caos", "infinitos", "super_forca", "quicam", "agarrao_livre" }
        .Select(s => new Opcao("bracos_" + s, "Braços: " + s.Replace('_', ' '), "liga", "Braços")))
    .Concat(new[]
    {
        new Opcao("bracos_alcance", "Alcance", "escolha", "Braços", Escolhas: new[] { "normal", "curto", "longo" }),
        new Opcao("bracos_alcance_duto", "Alcance no duto", "escolha", "Braços", Escolhas: new[] { "normal", "longo", "muito_longo", "infinito" }),
        new Opcao("bracos_fisica", "Física", "escolha", "Braços", Escolhas: new[] { "leve", "party", "caos" }),
        new Opcao("bracos_pegar", "Pegar", "escolha", "Braços", Escolhas: new[] { "decoracao", "pesados", "tudo" }),
        new Opcao("bracos_conserto", "Conserto", "escolha", "Braços", Escolhas: new[] { "30", "8", "reuniao", "nunca" }),
        new Opcao("bracos_forca", "Força", "numero", "Braços", Min: 0.5, Max: 4, Passo: 0.25),
        new Opcao("bracos_agarrar_tempo", "Tempo agarrado", "numero", "Braços", Min: 1, Max: 5),
        new Opcao("bracos_agarrar_imune", "Imune depois", "numero", "Braços", Min: 3, Max: 15),
        new Opcao("bracos_cansaco", "Cansaço", "numero", "Braços", Min: 0, Max: 2),
    })
    .Concat(new[] { "lobby.npcs", "lobby.rank", "lobby.mods", "tags.outros", "sala.trancada", "sala.escondida", "sala.discord",
        "sala.inscritos", "sala.subs", "live", "live.twitch", "live.youtube", "live.logados", "live.aviso" }
        .Select(s => new Opcao(s, s, "liga", "Criador")))
    .ToArray();

    static readonly Dictionary<string, Opcao> PorId = Opcoes.ToDictionary(o => o.Id);

    sealed record Preset(string Id, string Nome, string Frase, string Texto, Dictionary<string, object> Valores);

    static readonly Preset[] Presets =
    {
        new("classico", "Clássico", "O jogo como ele é.", "Sem braços, sem primeira pessoa.",
            new() { ["bracos"] = false, ["fp"] = false, ["garra"] = false }),
        new("bracos", "Braços", "Agarrar, arremessar e empurrar.", "Braços para todos, alcance normal.",
            new() { ["bracos"] = true, ["bracos_agarrar"] = true, ["bracos_arremessar"] = true, ["bracos_empurrar"] = true, ["bracos_alcance"] = "normal" }),
        new("caos", "Caos", "Física no máximo.", "Braços com caos, super força e física caos.",
            new() { ["bracos"] = true, ["bracos_caos"] = true, ["bracos_super_forca"] = true, ["bracos_fisica"] = "caos" }),
        new("primeira-pessoa", "Primeira pessoa", "O mapa em 3D.", "Primeira pessoa e corrida ligadas.",
            new() { ["fp"] = true, ["corrida"] = true }),
    };

    static JsonNode Padrao(Opcao o) => o.Tipo switch
    {
        "liga" => JsonValue.Create(false),
        "numero" => JsonValue.Create(o.Min),
        _ => JsonValue.Create(o.Escolhas[0]),
    };

    static JsonNode Valor(Sala s, Opcao o) => s.Valores.TryGetValue(o.Id, out var v) ? v : Padrao(o);

    static bool Ligada(Sala s, string id) => PorId.TryGetValue(id, out var o) && Valor(s, o) is JsonValue v && v.TryGetValue(out bool b) && b;

    // Um valor mandado pelo cliente vale se tem o tipo da opção (e cai nas escolhas, ou no intervalo).
    static JsonNode Aceito(Opcao o, JsonNode v)
    {
        if (v is not JsonValue jv) return null;
        switch (o.Tipo)
        {
            case "liga": return jv.TryGetValue(out bool b) ? JsonValue.Create(b) : null;
            case "numero":
                if (jv.GetValueKind() != JsonValueKind.Number) return null;
                double d = jv.GetValue<double>();
                return d >= o.Min && d <= o.Max ? JsonValue.Create(d) : null;
            default: return jv.TryGetValue(out string s) && o.Escolhas.Contains(s) ? JsonValue.Create(s) : null;
        }
    }

    static string PresetAtual(Sala s) =>
        Presets.FirstOrDefault(p => p.Valores.All(kv => JsonNode.DeepEquals(Valor(s, PorId[kv.Key]), JsonSerializer.SerializeToNode(kv.Value))))?.Id
        ?? "Personalizado";

    static object LeituraDaSala(Conta c)
    {
        var (s, j) = Estado.Onde(c);
        if (s == null) return new { sala = (object)null, versao = 0, souHost = false, opcoes = Array.Empty<object>(), valores = new { }, presets = Array.Empty<object>() };
        var valores = new JsonObject();
        foreach (var o in Opcoes) valores[o.Id] = Valor(s, o).DeepClone();
        return new
        {
            sala = new { codigo = s.Codigo, jogadores = s.Jogadores.Count, emPartida = s.EmPartida },
            versao = s.Versao,
            souHost = j.Host,
            opcoes = Opcoes.Select(o => new
            {
                id = o.Id, nome = o.Nome, tipo = o.Tipo, grupo = o.Grupo, soMod = o.SoMod,
                pode = o.Grupo != "Criador" || c.Criador, motivo = o.Grupo != "Criador" || c.Criador ? "" : "so-criador",
                min = o.Min, max = o.Max, passo = o.Passo,
                escolhas = o.Escolhas?.Select(e => new { id = e, nome = e.Replace('_', ' ') }),
            }),
            valores,
            presets = Presets.Select(p => new { id = p.Id, nome = p.Nome, frase = p.Frase, texto = p.Texto }),
            preset = PresetAtual(s),
        };
    }

    static IResult GravarSala(Conta c, JsonObject corpo)
    {
        var (s, j) = Estado.Onde(c);
        if (s == null || s.EmPartida) return Motivo(409, "so-no-lobby");
        if (!j.Host) return Results.StatusCode(403);
        var pedidos = new Dictionary<string, JsonNode>();
        if (Texto(corpo, "preset") is string pid)
        {
            var p = Presets.FirstOrDefault(x => x.Id == pid);
            if (p == null) return Motivo(409, "preset");
            foreach (var (k, v) in p.Valores) pedidos[k] = JsonSerializer.SerializeToNode(v);
        }
        if (corpo["valores"] is JsonObject vs) foreach (var (k, v) in vs) pedidos[k] = v;

        var recusas = new List<object>();
        var aceitos = new Dictionary<string, JsonNode>();
        foreach (var (k, v) in pedidos)
        {
            if (!PorId.TryGetValue(k, out var o)) { recusas.Add(new { id = k, motivo = "nao-existe" }); continue; }
            if (o.Grupo == "Criador" && !c.Criador) { recusas.Add(new { id = k, motivo = "so-criador" }); continue; }
            if (Aceito(o, v) is not JsonNode a) { recusas.Add(new { id = k, motivo = "valor" }); continue; }
            aceitos[k] = a;
        }
        // Ligar uma opção só com o mod tira quem não tem o mod: a prévia conta quantos sairiam.
        int semMod = s.Jogadores.Count(x => !x.Mod && !x.Host);
        bool ligaSoMod = aceitos.Any(kv => PorId[kv.Key].SoMod && kv.Value is JsonValue b && b.TryGetValue(out bool l) && l && !Ligada(s, kv.Key));
        if (Logico(corpo, "previa") == true)
            return ligaSoMod && semMod > 0 ? Motivo(409, "so-mod", new { expulsos = semMod }) : Json(new { });
        foreach (var (k, v) in aceitos) s.Valores[k] = v;
        if (aceitos.Count > 0) s.Versao++;
        if (Logico(corpo, "padrao") == true) foreach (var (k, v) in aceitos) c.Padrao[k] = v.DeepClone();
        return Json(recusas.Count > 0 ? new { recusas } : new { });
    }

    static void RotasDaSala(WebApplication app)
    {
        Get(app, "sala/atual", (c, _, ctx) => ComEtag(ctx, LeituraDaSala(c)));
        Post(app, "sala/atual", (c, corpo, _) => GravarSala(c, corpo), "PUT");

        Get(app, "mapas/{m:int}/chao", (c, _, ctx) =>
            Estado.Grades.TryGetValue(int.Parse(Convert.ToString(ctx.Request.RouteValues["m"], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture), out var g)
                ? Json(new { grade = g }) : Results.NotFound());

        Get(app, "salas", (c, _, ctx) => ComEtag(ctx, new
        {
            proximaEmSeg = 10,
            salas = Estado.Salas.Values.Where(s => s.Publica).Select(s =>
            {
                var donos = s.Jogadores.Select(Estado.ContaDe).Where(x => x != null && x.Criador).ToList();
                var raro = Estado.Raridade(s.Codigo);
                return new
                {
                    id = s.GameId, faixa = 0, criadores = donos.Count, fixada = donos.Any(x => x.AoVivo),
                    soMod = Opcoes.Any(o => o.SoMod && Ligada(s, o.Id)),
                    destaque = raro is (string n, int xp) ? new { nivel = n, codigo = s.Codigo, texto = n == "ultra" ? "1 em 1000" : "1 em 50", xp } : null,
                    mods = new[] { ("Braços", "bracos"), ("Primeira pessoa", "fp"), ("Garra", "garra"), ("Espião", "espiao") }
                        .Select(m => new { nome = m.Item1, ligado = Ligada(s, m.Item2) }),
                };
            }),
        }));

        Get(app, "espiao", (c, _, ctx) => ComEtag(ctx, Espiao(c)));
        Post(app, "espiao/analisar", (c, corpo, _) =>
        {
            var (s, j) = Estado.Onde(c);
            int numero = Inteiro(corpo, "numero") ?? 0;
            if (s == null || !s.EmPartida || s.Espiao != c.Id) return Results.StatusCode(403);
            if (!s.Falas.Any(f => f.Numero == numero)) return Motivo(409, "nao-existe");
            if (!j.Vivo) return Motivo(409, "morto");
            if (!s.Analisadas.Contains(numero))
            {
                if (j.Tasks / TasksPorAnalise - s.AnalisesUsadas <= 0) return Motivo(409, "sem-analises");
                s.AnalisesUsadas++; s.Analisadas.Add(numero);
            }
            return Json(Espiao(c));
        });

        app.MapPost("/api/mod/bracos", (Func<HttpContext, Task<IResult>>)(ctx => Ponte(ctx, "bracos")));
        app.MapPost("/api/mod/garra", (Func<HttpContext, Task<IResult>>)(ctx => Ponte(ctx, "garra")));
        RotasDeLigar(app);
    }

    const int TasksPorAnalise = 2;

    static object Espiao(Conta c)
    {
        var (s, j) = Estado.Onde(c);
        if (s == null || !s.EmPartida || s.Espiao != c.Id) return new { espiao = false, proximaEmSeg = 10 };
        return new
        {
            espiao = true, vivo = j.Vivo, analises = Math.Max(0, j.Tasks / TasksPorAnalise - s.AnalisesUsadas), tasks = j.Tasks,
            tasksPorAnalise = TasksPorAnalise, faltamTasks = TasksPorAnalise - j.Tasks % TasksPorAnalise, proximaEmSeg = 3,
            mensagens = s.Falas.Select(f => new
            {
                numero = f.Numero, impostor = f.Impostor,
                censurada = string.Join(' ', f.Texto.Split(' ').Select(p => p.Length <= 1 ? p : p[0] + new string('*', p.Length - 1))),
                texto = s.Analisadas.Contains(f.Numero) ? f.Texto : null,
            }),
        };
    }

    // As pontes: cada um manda os seus quadros, e a leitura devolve os dos outros jogadores do mesmo
    // saguão, esperando até 4 s por algum novo.
    static async Task<IResult> Ponte(HttpContext ctx, string nome)
    {
        var corpo = await LerCorpo(ctx);
        if (corpo == null) return Results.BadRequest();
        var c = DaChave(ctx);
        if (c == null) return Results.StatusCode(401);
        Ponte p; int eu; long desde;
        lock (Estado.Trava)
        {
            c.VistoEm = DateTime.UtcNow;
            var (s, j) = Estado.Onde(c);
            bool ativo = s != null && (nome == "bracos" ? Ligada(s, "bracos") : Ligada(s, "fp") || Ligada(s, "garra"));
            if (!ativo) return Json(new { ativo = false, proximaMs = 2000 });
            p = s.Pontes[nome];
            eu = j.Id;
            if (Logico(corpo, "ler") == false)
            {
                int recusados = 0;
                foreach (var q in corpo["enviar"] as JsonArray ?? new JsonArray())
                {
                    byte[] d = null;
                    try { d = Convert.FromBase64String(q is JsonValue v && v.TryGetValue(out string t) ? t : ""); } catch (FormatException) { }
                    if (d == null || d.Length < 1 || d.Length > 32) { recusados++; continue; }
                    p.Quadros.Add((++p.Seq, eu, Convert.ToBase64String(d)));
                }
                if (p.Quadros.Count > 512) p.Quadros.RemoveRange(0, p.Quadros.Count - 512);
                return nome == "bracos" ? Json(new { ativo = true, recusados, eu }) : Json(new { ativo = true });
            }
            desde = corpo["desde"] is JsonValue dv && dv.TryGetValue(out long l) ? l : -1;
            if (desde < 0 || desde > p.Seq) return Json(new { ativo = true, seq = p.Seq, quadros = Array.Empty<object>() });
        }
        for (int i = 0; i < 80; i++)
        {
            lock (Estado.Trava)
            {
                var novos = p.Quadros.Where(q => q.Seq > desde && q.J != eu).ToList();
                if (novos.Count > 0 || i == 79)
                    return Json(new { ativo = true, seq = p.Seq, quadros = novos.Select(q => new { j = q.J, d = q.D }) });
            }
            await Task.Delay(50);
        }
        return Results.StatusCode(500);
    }

    // A ligação pelo jogo, sem chave: o servidor põe um código no chat do saguão do jogador, e quem o
    // lê de lá troca o código pela chave.
    static void RotasDeLigar(WebApplication app)
    {
        app.MapPost("/api/mod/ligar/aparelhos", () => Json(new { }));
        app.MapPost("/api/mod/ligar/pelo-jogo/iniciar", async (HttpContext ctx) =>
        {
            var o = await LerCorpo(ctx);
            lock (Estado.Trava)
            {
                string nick = Texto(o, "nick") ?? "", puid = Texto(o, "puid");
                if (Texto(o, "codigoDaSala") is not string codigo || !Estado.Salas.TryGetValue(codigo, out var s)
                    || !s.Jogadores.Any(j => puid != null && j.Puid != null ? j.Puid == puid : j.Nome == nick))
                    return Motivo(404, "sala");
                var antes = Estado.Ligacoes.Values.FirstOrDefault(l => l.Sala == s.Codigo && l.Nick == nick && l.Puid == puid);
                if (antes != null && DateTime.UtcNow < antes.Expira.AddSeconds(-290)) { ctx.Response.Headers.RetryAfter = "10"; return Results.StatusCode(429); }
                foreach (var k in Estado.Ligacoes.Where(kv => kv.Value == antes || kv.Value.Expira < DateTime.UtcNow).Select(kv => kv.Key).ToList())
                    Estado.Ligacoes.Remove(k);
                var lig = new Estado.Ligacao { Sala = s.Codigo, Puid = puid, Nick = nick, Codigo = Estado.Aleatorio(4) + "-" + Estado.Aleatorio(4), Expira = DateTime.UtcNow.AddSeconds(300) };
                var id = Estado.Aleatorio(16).ToLowerInvariant();
                Estado.Ligacoes[id] = lig;
                s.ParaPostar.Add("Código do BelreRen Mods: " + lig.Codigo + ". Não passe este código para ninguém.");
                return Json(new { id, expiraEmSeg = 300 });
            }
        });
        app.MapPost("/api/mod/ligar/pelo-jogo/resgatar", async (HttpContext ctx) =>
        {
            var o = await LerCorpo(ctx);
            lock (Estado.Trava)
            {
                if (Texto(o, "id") is not string id || !Estado.Ligacoes.TryGetValue(id, out var lig) || lig.Expira < DateTime.UtcNow)
                    return Results.NotFound();
                if (Texto(o, "codigo") != lig.Codigo)
                {
                    if (++lig.Erros >= 5) Estado.Ligacoes.Remove(id);
                    return Results.StatusCode(403);
                }
                Estado.Ligacoes.Remove(id);
                var c = Estado.Contas.Values.FirstOrDefault(x => lig.Puid != null ? x.Puid == lig.Puid : x.Puid == null && x.Nick == lig.Nick)
                    ?? Estado.NovaConta(lig.Nick, lig.Puid);
                return Json(new { chave = Estado.NovaChave(c) });
            }
        });
    }
}
