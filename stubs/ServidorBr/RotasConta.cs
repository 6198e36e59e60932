// Stand-in do serviço web do BELREREN BR: os dados da conta do site (conta, ranking, avisos, suporte,
// dúvidas) que a janela da conta lê.
using System.Globalization;

namespace ServidorBr;

public static partial class Programa
{
    static readonly (string Id, string Rotulo)[] Categorias =
        { ("problema", "Problema no jogo"), ("conta", "Minha conta"), ("denuncia", "Denúncia"), ("punicao", "Punição"), ("criador", "Sou criador") };

    // As dúvidas frequentes: grupo, id, pergunta, resposta, links.
    static readonly (string Grupo, string Id, string Pergunta, string[] Resposta, (string Texto, string Endereco)[] Links)[] Duvidas =
    {
        ("Conta", "ligar-conta", "Como ligo a minha conta no jogo?",
            new[] { "Entre num saguão da região BelreRen BR com o mod.", "O código aparece no chat e a conta liga sozinha." }, new[] { ("Minha conta", "/conta") }),
        ("Conta", "chave-perdida", "Perdi a chave da conta, e agora?",
            new[] { "Ligue de novo pelo jogo: uma chave nova vale no lugar." }, Array.Empty<(string, string)>()),
        ("Fila", "fila-twitch", "Por que preciso ligar a Twitch para entrar na fila?",
            new[] { "A fila da live é dos inscritos do canal: a Twitch diz quem você é." }, new[] { ("Fila", "/fila") }),
        ("Jogo", "mod-braco", "Os braços não aparecem na sala.",
            new[] { "O host precisa ligar a opção Braços na aba BELREREN BR.", "Todos precisam do mod." }, Array.Empty<(string, string)>()),
    };

    static string Hora(DateTime t) => t.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);

    static object Item(Conta o, int pos, Conta eu, string valor) => new
    {
        pos, nivel = o.Nivel, nome = o.Nick, valor, extra = o.Partidas + " partidas", tag = o.Tag, criador = o.Criador, voce = o == eu,
    };

    static object Ranking(Conta c, Func<Conta, int> pontos, Func<int, string> texto)
    {
        var ordem = Estado.Contas.Values.OrderByDescending(pontos).ThenBy(o => o.Nick, StringComparer.Ordinal).ToList();
        return new
        {
            itens = ordem.Take(20).Select((o, i) => Item(o, i + 1, c, texto(pontos(o)))),
            voce = Item(c, ordem.IndexOf(c) + 1, c, texto(pontos(c))),
        };
    }

    static int DaSemana(Conta o) => o.Ganhos.Where(g => g.Quando > DateTime.UtcNow.AddDays(-7)).Sum(g => g.Xp);

    static object Conversa(Pedido p) => new
    {
        id = p.Id, assunto = p.Assunto, rotulo = Categorias.FirstOrDefault(k => k.Id == p.Categoria).Rotulo ?? p.Categoria,
        estado = p.Estado, hora = Hora(p.Hora), contesta = p.Contesta ?? "", total = p.Mensagens.Count,
        mensagens = p.Mensagens.TakeLast(30).Select(m => new { equipe = m.Equipe, texto = m.Texto, hora = Hora(m.Hora) }),
    };

    static object Avisos(Conta c) => new
    {
        gravando = false,
        avisos = c.Avisos.AsEnumerable().Reverse().Take(20).Select(a => new { n = a.N, tipo = a.Tipo, rotulo = a.Rotulo, texto = a.Texto, hora = Hora(a.Hora), onde = a.Onde, particular = a.Particular }),
        tipos = Estado.Tipos.Take(10).Select(t => new { nome = t.Key, rotulo = t.Value, ligado = !c.TiposDesligados.Contains(t.Key), sempre = t.Key == "suporte" }),
        suporte = new { respondidos = c.Suporte.Count(p => p.Estado == "respondido"), abertos = c.Suporte.Count(p => p.Estado == "aberto") },
    };

    const int AbertosNoMaximo = 3;

    static Pedido PedidoDe(Conta c, HttpContext ctx) => c.Suporte.FirstOrDefault(p => p.Id == Convert.ToString(ctx.Request.RouteValues["id"]));

    static void RotasDaConta(WebApplication app)
    {
        Get(app, "conta", (c, _, ctx) =>
        {
            var sempre = Estado.Contas.Values.OrderByDescending(o => o.Xp).ToList();
            int pos = sempre.IndexOf(c) + 1;
            var fila = Estado.FilaDe(c);
            return ComEtag(ctx, new
            {
                nick = c.Nick, codigoDeAmigo = c.CodigoDeAmigo, canal = c.Canal ?? "", tag = c.Tag, nivel = c.Nivel,
                xp = c.Xp, xpDoNivel = (c.Nivel - 1) * 100, xpDoProximo = c.Nivel * 100, nomeNoRanking = true,
                selo = c.Criador ? "verificado" : null,
                numeros = new
                {
                    partidas = c.Partidas, vitorias = c.Vitorias, abates = c.Abates, tarefas = c.Tarefas, mortes = c.Mortes, expulsoes = c.Expulsoes,
                    partidasDeImpostor = c.PartidasDeImpostor, vitoriasDeImpostor = c.VitoriasDeImpostor,
                    taxa = c.Partidas == 0 ? "0%" : (100 * c.Vitorias / c.Partidas) + "%",
                },
                ranking = new
                {
                    deSempre = pos, daSemana = Estado.Contas.Values.Count(o => DaSemana(o) > DaSemana(c)) + 1,
                    faltaDeSempre = pos <= 1 ? "" : (sempre[pos - 2].Xp - c.Xp + 1) + " xp para subir",
                },
                raros = new
                {
                    pontos = c.RarosPontos, vezes = c.RarosVezes, posicao = Estado.Contas.Values.Count(o => o.RarosPontos > c.RarosPontos) + 1,
                    ultimo = c.RarosUltimo, codigos = c.RarosCodigos.Take(8).Select(k => new { codigo = k.Key, vezes = k.Value }),
                },
                sorteio = new
                {
                    chance = fila == null || fila.Sorteadas == 0 ? "0%" : Math.Round(100.0 * Math.Min(1, (double)fila.Sorteadas / Math.Max(1, fila.Linhas.Count))) + "%",
                    codigos = Array.Empty<string>(),
                },
            });
        });
        Get(app, "ranking/sempre", (c, _, ctx) => ComEtag(ctx, Ranking(c, o => o.Xp, n => n + " xp")));
        Get(app, "ranking/semana", (c, _, ctx) => ComEtag(ctx, Ranking(c, DaSemana, n => n + " xp")));
        Get(app, "ranking/raros", (c, _, ctx) => ComEtag(ctx, Ranking(c, o => o.RarosPontos, n => n + " pts")));

        Get(app, "avisos", (c, _, ctx) => ComEtag(ctx, Avisos(c)));
        Post(app, "avisos/tipo", (c, corpo, _) =>
        {
            var tipo = Texto(corpo, "tipo");
            if (tipo == null || !Estado.Tipos.ContainsKey(tipo) || Logico(corpo, "ligado") is not bool ligado) return Problema("tipo", "Esse tipo de aviso não existe.");
            if (tipo == "suporte" && !ligado) return Problema("sempre", "Os avisos do suporte não desligam.");
            if (ligado) c.TiposDesligados.Remove(tipo); else c.TiposDesligados.Add(tipo);
            return Json(Avisos(c));
        });

        Get(app, "suporte", (c, _, ctx) => ComEtag(ctx, new
        {
            gravando = false, podeAbrir = c.Suporte.Count(p => p.Estado != "fechado") < AbertosNoMaximo, limites = new { abertos = AbertosNoMaximo },
            pedidos = c.Suporte.AsEnumerable().Reverse().Take(10).Select(p => new
            {
                id = p.Id, assunto = p.Assunto, categoria = p.Categoria, rotulo = Categorias.FirstOrDefault(k => k.Id == p.Categoria).Rotulo,
                estado = p.Estado, hora = Hora(p.Hora), mensagens = p.Mensagens.Count,
            }),
            categorias = Categorias.Select(k => new { id = k.Id, rotulo = k.Rotulo }),
            contestaveis = Array.Empty<object>(),
        }));
        Get(app, "suporte/{id}", (c, _, ctx) => PedidoDe(c, ctx) is Pedido p ? ComEtag(ctx, Conversa(p)) : Results.NotFound());
        Post(app, "suporte/{id}/responder", (c, corpo, ctx) =>
        {
            if (PedidoDe(c, ctx) is not Pedido p) return Results.NotFound();
            if (p.Estado == "fechado") return Problema("fechado", "Este pedido já foi fechado.");
            var texto = (Texto(corpo, "texto") ?? "").Trim();
            if (texto.Length == 0) return Problema("texto", "Escreva a resposta.");
            p.Mensagens.Add((false, texto, DateTime.UtcNow)); p.Estado = "aberto";
            return Json(Conversa(p));
        });
        Post(app, "suporte/{id}/fechar", (c, _, ctx) =>
        {
            if (PedidoDe(c, ctx) is not Pedido p) return Results.NotFound();
            p.Estado = "fechado";
            return Json(Conversa(p));
        });
        // Antes de abrir um pedido: uma dúvida cuja pergunta divide duas palavras com o assunto e o texto.
        Post(app, "suporte/sugestao", (c, corpo, _) =>
        {
            var descartadas = (Texto(corpo, "descartadas") ?? "").Split(',');
            var palavras = ((Texto(corpo, "assunto") ?? "") + " " + (Texto(corpo, "texto") ?? "")).ToLowerInvariant()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(p => p.Length > 3).ToHashSet();
            var d = Duvidas.FirstOrDefault(q => !descartadas.Contains(q.Id)
                && q.Pergunta.ToLowerInvariant().Split(' ').Count(p => palavras.Contains(p.Trim('?', '.', ','))) >= 2);
            return d.Id == null ? Json(new { }) : Json(new { duvida = d.Id });
        });
        Post(app, "suporte", (c, corpo, _) =>
        {
            string categoria = Texto(corpo, "categoria"), assunto = (Texto(corpo, "assunto") ?? "").Trim(), texto = (Texto(corpo, "texto") ?? "").Trim();
            if (!Categorias.Any(k => k.Id == categoria)) return Problema("categoria", "Escolha o assunto do pedido.");
            if (assunto.Length < 3) return Problema("assunto", "O assunto precisa de 3 letras ou mais.");
            if (texto.Length < 10) return Problema("texto", "Conte um pouco mais (10 letras ou mais).");
            if (c.Suporte.Count(p => p.Estado != "fechado") >= AbertosNoMaximo) return Problema("limite", "Você já tem " + AbertosNoMaximo + " pedidos abertos.");
            var p = new Pedido { Id = Estado.Aleatorio(8), Categoria = categoria, Assunto = assunto, Hora = DateTime.UtcNow, Contesta = categoria == "punicao" ? Texto(corpo, "contesta") : null };
            p.Mensagens.Add((false, texto, p.Hora));
            c.Suporte.Add(p);
            return Json(Conversa(p));
        });
        Get(app, "duvidas", (c, _, ctx) => ComEtag(ctx, new
        {
            grupos = Duvidas.GroupBy(d => d.Grupo).Select(g => new
            {
                nome = g.Key,
                perguntas = g.Select(d => new { id = d.Id, pergunta = d.Pergunta, resposta = d.Resposta, links = d.Links.Select(l => new { texto = l.Texto, endereco = l.Endereco }) }),
            }),
        }));
    }
}
