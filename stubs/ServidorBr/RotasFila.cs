// Stand-in do serviço web do BELREREN BR: a fila da live (servidor.example/api/mod/fila...), as filas
// dos criadores e os seus donos, a Twitch ligada na conta e a página do telão.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace ServidorBr;

public static partial class Programa
{
    static object Eu(Conta c)
    {
        var f = Estado.FilaDe(c);
        var v = f?.Linhas.First(x => x.C == c);
        return new
        {
            twitch = new { ligada = c.Canal != null, nome = c.Canal ?? "" },
            fila = v == null ? null : VezDe(f, v),
            proximaEmSeg = v?.Estado == "chamado" || v?.Estado == "embarque" ? 2 : 5,
        };
    }

    static object VezDe(Fila f, Vez v)
    {
        int posicao = f.Linhas.IndexOf(v) + 1;
        int esperando = f.Linhas.Count(x => x.Estado == "esperando");
        return new
        {
            id = v.C.Id, nick = v.C.Nick, estado = v.Estado, vaga = v.Vaga, ultimoGanho = v.UltimoGanho, saindo = false, sub = false,
            posicao, total = f.Linhas.Count, pontos = 0,
            chance = v.Estado == "esperando" && esperando > 0 ? Math.Min(1.0, (double)f.Sorteadas / esperando) : 0,
            prazoMs = v.Estado is "chamado" or "embarque" ? v.PrazoMs : (long?)null,
            mudanca = v.De is int de && de != posicao ? new { de, para = posicao, motivo = "O criador mudou você de lugar." } : null,
            comoAumentar = f.Sorteadas > 0 ? new[] { "Fique na fila: as cadeiras sorteadas saem entre quem espera." } : Array.Empty<string>(),
            sorteio = new { nomes = f.Linhas.Where(x => x.Vaga == "sorteada" && x.Estado != "esperando").Select(x => x.C.Nick).Take(8) },
        };
    }

    static object Lista(Fila f, Conta c)
    {
        long agora = Estado.Agora;
        return new
        {
            id = f.Dono.Id, nick = f.Dono.Nick, aberta = f.Aberta, total = f.Linhas.Count,
            cadeiras = new { normais = f.Normais, sorteadas = f.Sorteadas, fixas = f.Fixas },
            linhas = f.Linhas.Take(200).Select((v, i) => new
            {
                posicao = i + 1, nome = v.C.Nick, estado = v.Estado, vaga = v.Vaga, cor = Estado.Onde(v.C).Jogador?.Cor ?? -1, id = v.C.Id,
                pontos = 0, faltas = f.Perdidos.Count(p => p.C == v.C), esperaMin = (int)(DateTime.UtcNow - v.Entrou).TotalMinutes, sub = false, eu = v.C == c,
            }),
            perdidos = Perdidos(new[] { f }, c),
            perdendo = f.Linhas.Where(v => v.Estado == "chamado" && v.PrazoMs - agora < 30_000).Take(15)
                .Select(v => new { nome = v.C.Nick, cor = Estado.Onde(v.C).Jogador?.Cor ?? -1 }),
            canalLigado = f.Dono.Canal != null,
            aviso = f.Aberta ? "" : "A fila está fechada.",
            telao = "https://fila.example/fila/telao/" + f.Telao,
            cadeirasDaSala = f.Cadeiras.Take(15).Select(k => k.Tipo == "dono" ? (k.Tipo, f.Dono.Id) : k)
                .Select(k => new { tipo = k.Tipo, id = k.Id ?? "", nome = Estado.Contas.GetValueOrDefault(k.Id ?? "")?.Nick ?? "" }),
            numeros = new
            {
                ultimoTempoParaLotarSeg = f.TemposParaLotar.LastOrDefault(), mediaParaLotarSeg = f.TemposParaLotar.DefaultIfEmpty().Average(),
                esperaMediaMin = f.Linhas.Select(v => (DateTime.UtcNow - v.Entrou).TotalMinutes).DefaultIfEmpty().Average(),
                jogaram = f.Jogaram, faltas = f.Faltas, expulsosPorTelar = 0,
            },
            proximaEmSeg = 5,
        };
    }

    static IEnumerable<object> Perdidos(IEnumerable<Fila> filas, Conta c) =>
        filas.SelectMany(f => f.Perdidos).TakeLast(500).Select(p => new
        {
            id = p.C.Id, nome = p.C.Nick, cor = p.Cor, mapa = p.Mapa, impostor = false, eu = p.C == c,
            quandoMs = new DateTimeOffset(p.Quando).ToUnixTimeMilliseconds(), rota = RotaDoPerdido(p.C, p.Quando),
        });

    static void SairDaFila(Conta c)
    {
        foreach (var f in Estado.Filas.Values) f.Linhas.RemoveAll(v => v.C == c);
    }

    static IResult LigarTwitch(Conta c)
    {
        var estado = Estado.Aleatorio(24).ToLowerInvariant();
        Estado.Twitch[estado] = c;
        return Json(new { url = "https://id.twitch.tv/oauth2/authorize?client_id=belreren-br&response_type=code&redirect_uri="
            + WebUtility.UrlEncode("https://servidor.example/twitch") + "&state=" + estado });
    }

    static IResult DesligarTwitch(Conta c)
    {
        c.Canal = null; SairDaFila(c);
        return Json(Eu(c));
    }

    static void Andou() { foreach (var f in Estado.Filas.Values) Estado.Andar(f); }

    static void RotasDaFila(WebApplication app)
    {
        Get(app, "fila", (c, _, _) => { Andou(); return Json(Eu(c)); });
        Get(app, "fila/aovivo", (c, _, _) =>
        {
            var eu = Estado.FilaDe(c);
            return Json(new
            {
                lives = Estado.Filas.Values.Where(f => f.Dono.AoVivo && f.Dono.Canal != null).Select(f => new
                {
                    id = f.Dono.Id, nick = f.Dono.Nick, canal = f.Dono.Canal, url = "https://www.twitch.tv/" + f.Dono.Canal,
                    aoVivo = true, filaAberta = f.Aberta, euNaFila = eu == f, naFila = f.Linhas.Count,
                }),
                proximaEmSeg = 10,
            });
        });
        Get(app, "fila/lista", (c, _, _) =>
        {
            Andou();
            var f = Estado.FilaDe(c);
            return f == null || !f.Aberta ? Problema("fechada", "A fila está fechada.") : Json(Lista(f, c));
        });
        Get(app, "fila/dono", (c, _, _) =>
        {
            Andou();
            return Estado.Filas.TryGetValue(c.Id, out var f) ? Json(Lista(f, c)) : Results.NotFound();
        });
        Get(app, "fila/universo", (c, _, _) => Json(new { id = "universo", nick = "", aberta = false, total = 0, perdidos = Perdidos(Estado.Filas.Values, c), proximaEmSeg = 60 }));
        Get(app, "fila/lembranca", (c, _, ctx) =>
        {
            // Sem a fila (o jogo não tem lista nenhuma), o perdido é procurado em todas.
            var f = Estado.Filas.GetValueOrDefault(ctx.Request.Query["id"].ToString());
            var p = (f?.Perdidos ?? Estado.Filas.Values.SelectMany(x => x.Perdidos)).LastOrDefault(x => x.C.Id == ctx.Request.Query["perdido"].ToString());
            if (p.C?.Lembranca is not JsonNode l) return Problema("sem-lembranca", "Não guardei a partida dessa pessoa.");
            return Json(l);
        });
        Post(app, "fila/entrar", (c, corpo, _) =>
        {
            if (c.Canal == null) return Problema("sem-twitch", "Ligue a sua Twitch para entrar na fila.");
            var f = Texto(corpo, "id") is string id ? Estado.Filas.GetValueOrDefault(id)
                : Estado.Filas.Values.FirstOrDefault(x => x.Aberta && x.Dono.AoVivo);
            if (f == null) return Problema("nao-existe", "Essa live não tem fila.");
            if (!f.Aberta) return Problema("fechada", "A fila está fechada.");
            if (f.Dono == c) return Problema("dono", "Essa fila é sua.");
            if (Estado.FilaDe(c) != f) { SairDaFila(c); f.Linhas.Add(new Vez { C = c, Entrou = DateTime.UtcNow }); }
            Estado.Andar(f);
            return Json(Eu(c));
        });
        Post(app, "fila/sair", (c, _, _) => { SairDaFila(c); Andou(); return Json(Eu(c)); });
        Post(app, "fila/twitch/ligar", (c, _, _) => LigarTwitch(c));
        Post(app, "fila/twitch/desligar", (c, _, _) => DesligarTwitch(c));
        Post(app, "conta/twitch/ligar", (c, _, _) => LigarTwitch(c));
        Post(app, "conta/twitch/desligar", (c, _, _) => DesligarTwitch(c));
        Post(app, "fila/vez", (c, _, _) =>
        {
            Andou();
            var f = Estado.FilaDe(c);
            var v = f?.Linhas.First(x => x.C == c);
            if (v == null || v.Estado is not ("chamado" or "embarque")) return Problema("nao-chamado", "Ainda não é a sua vez.");
            var (s, _) = Estado.Onde(f.Dono);
            if (s == null) return Problema("sem-sala", "O criador não está num saguão agora.");
            if (s.EmPartida) return Problema("em-partida", "A sala do criador está numa partida.");
            return Json(new { modo = "entrar", codigo = s.Codigo });
        });
        Post(app, "fila/dono/abrir", (c, corpo, _) =>
        {
            if (!Estado.Filas.TryGetValue(c.Id, out var f)) return Results.NotFound();
            f.Aberta = Logico(corpo, "aberta") ?? f.Aberta;
            if (corpo["cadeiras"] is JsonArray cs)
                f.Cadeiras = cs.OfType<JsonObject>().Select(k => (Texto(k, "tipo") ?? "", Texto(k, "id")))
                    .Where(k => k.Item1 is "normal" or "sorteada" or "fixa" or "dono").Take(15).ToList();
            Estado.Andar(f);
            return Json(Lista(f, c));
        });
        Post(app, "fila/dono/encerrar", (c, _, _) =>
        {
            if (!Estado.Filas.TryGetValue(c.Id, out var f)) return Results.NotFound();
            f.Aberta = false; f.Linhas.Clear();
            return Json(Lista(f, c));
        });
        Post(app, "fila/dono/pessoa", (c, corpo, _) =>
        {
            if (!Estado.Filas.TryGetValue(c.Id, out var f)) return Results.NotFound();
            var v = f.Linhas.FirstOrDefault(x => x.C.Id == Texto(corpo, "id"));
            if (v == null) return Problema("nao-esta", "Essa pessoa não está na fila.");
            switch (Texto(corpo, "acao"))
            {
                case "chamar": Estado.Chamar(f, v, "normal"); break;
                case "tirar": f.Linhas.Remove(v); break;
                case "mover":
                    if (!int.TryParse(Texto(corpo, "posicao"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int para))
                        return Problema("posicao", "Posição inválida.");
                    v.De = f.Linhas.IndexOf(v) + 1;
                    f.Linhas.Remove(v);
                    f.Linhas.Insert(Math.Clamp(para - 1, 0, f.Linhas.Count), v);
                    break;
                default: return Results.NotFound();
            }
            Estado.Andar(f);
            return Json(Lista(f, c));
        });

        // O telão que o criador põe na transmissão: a fila em HTML.
        app.MapGet("/fila/telao/{token}", (string token) =>
        {
            lock (Estado.Trava)
            {
                var f = Estado.Filas.Values.FirstOrDefault(x => x.Telao == token);
                if (f == null) return Results.NotFound();
                var linhas = string.Concat(f.Linhas.Select((v, i) => $"<li>{i + 1}. {WebUtility.HtmlEncode(v.C.Nick)} — {v.Estado}</li>"));
                return Results.Content($"<!doctype html><meta charset=utf-8><title>Fila de {WebUtility.HtmlEncode(f.Dono.Nick)}</title>"
                    + $"<h1>Fila de {WebUtility.HtmlEncode(f.Dono.Nick)}{(f.Aberta ? "" : " (fechada)")}</h1><ol>{linhas}</ol>", "text/html; charset=utf-8");
            }
        });
    }
}
