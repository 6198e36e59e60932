// Stand-in do serviço web do BELREREN BR: amigos, pedidos, bloqueios, convites e "eu"
// (api.salas.example/api/mod/...).
using System.Security.Cryptography;
using System.Text;

namespace ServidorBr;

public static partial class Programa
{
    const int MaximoDaSala = 15;

    static object Pessoa(Conta eu, Conta o)
    {
        string situacao = eu.Amigos.Contains(o.Id) ? "amigo" : o.PedidosRecebidos.Contains(eu.Id) ? "enviado"
            : eu.PedidosRecebidos.Contains(o.Id) ? "recebido" : "nada";
        var (so, jo) = Estado.Onde(o);
        var (se, _) = Estado.Onde(eu);
        string estado = Estado.EstadoDe(o);
        return new
        {
            id = o.Id, nome = o.Nick, estado, situacao,
            podeEntrar = situacao == "amigo" && so != null && !so.EmPartida && so != se,
            podeConvidar = situacao == "amigo" && se != null && !se.EmPartida && so != se && estado != "offline",
            podePedir = situacao == "nada" && !eu.Bloqueados.Contains(o.Id),
            cor = jo?.Cor ?? -1, nivel = o.Nivel,
            selo = o.Criador ? new { nivel = "verificado" } : null,
        };
    }

    static IEnumerable<Conta> Ids(IEnumerable<string> ids) => ids.Select(i => Estado.Contas.GetValueOrDefault(i)).Where(c => c != null);

    static Conta Outra(HttpContext ctx) => Estado.Contas.GetValueOrDefault(Convert.ToString(ctx.Request.RouteValues["id"]) ?? "");

    static IResult PedirAmizade(Conta eu, Conta outro)
    {
        if (outro == eu) return Motivo(409, "voce-mesmo");
        if (eu.Bloqueados.Contains(outro.Id)) return Motivo(409, "voce-bloqueou");
        if (eu.Amigos.Contains(outro.Id) || outro.Bloqueados.Contains(eu.Id)) return Json(new { });
        if (eu.PedidosRecebidos.Remove(outro.Id)) { eu.Amigos.Add(outro.Id); outro.Amigos.Add(eu.Id); return Json(new { }); }
        if (outro.PedidosRecebidos.Add(eu.Id)) Estado.Avisar(outro, "amigo", "Amigos", eu.Nick + " quer ser seu amigo.");
        return Json(new { });
    }

    static void Desfazer(Conta a, Conta b)
    {
        a.Amigos.Remove(b.Id); b.Amigos.Remove(a.Id);
        a.PedidosRecebidos.Remove(b.Id); b.PedidosRecebidos.Remove(a.Id);
    }

    static IResult Entrar(Sala s, Sala minha) =>
        s == null ? Motivo(409, "fora-do-lobby") : s.EmPartida ? Motivo(409, "em-partida") : s == minha ? Motivo(409, "mesma-sala")
        : s.Jogadores.Count >= MaximoDaSala ? Motivo(409, "cheio") : Json(new { modo = "entrar", codigo = s.Codigo });

    static void RotasDosAmigos(WebApplication app)
    {
        Get(app, "amigos", (c, _, ctx) =>
        {
            var amigos = Ids(c.Amigos).ToList();
            return ComEtag(ctx, new
            {
                online = amigos.Count(a => Estado.EstadoDe(a) != "offline"), pedidos = c.PedidosRecebidos.Count,
                amigos = amigos.Take(200).Select(a => Pessoa(c, a)), proximaEmSeg = 10,
            });
        });
        Get(app, "amigos/pedidos", (c, _, ctx) => ComEtag(ctx, new
        {
            online = Ids(c.Amigos).Count(a => Estado.EstadoDe(a) != "offline"),
            pedidos = Ids(c.PedidosRecebidos).Select(a => Pessoa(c, a)), proximaEmSeg = 10,
        }));
        Get(app, "amigos/bloqueados", (c, _, ctx) => ComEtag(ctx, new { bloqueados = Ids(c.Bloqueados).Select(a => Pessoa(c, a)), proximaEmSeg = 30 }));
        Get(app, "convites", (c, _, ctx) =>
        {
            c.Convites.RemoveAll(v => v.Expira < DateTime.UtcNow);
            return ComEtag(ctx, new
            {
                convites = c.Convites.Take(20).Select(v => new { id = v.Id, de = v.De, expiraEmSeg = Math.Max(5, (int)(v.Expira - DateTime.UtcNow).TotalSeconds) }),
                proximaEmSeg = 10,
            });
        });
        Get(app, "eu", (c, _, _) => Json(new
        {
            contaSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((c.Puid ?? "").Trim().ToLowerInvariant()))).ToLowerInvariant(),
            nick = c.Nick,
        }));

        Post(app, "amigos/busca", (c, corpo, _) =>
        {
            var termo = (Texto(corpo, "termo") ?? "").Trim();
            if (termo.Length < 2 || termo.Length > 10) return Problema("termo", "Use de 2 a 10 letras.");
            return Json(new
            {
                resultados = Estado.Contas.Values.Where(o => o != c && !o.Bloqueados.Contains(c.Id)
                        && (o.Nick.Contains(termo, StringComparison.OrdinalIgnoreCase) || o.CodigoDeAmigo.StartsWith(termo, StringComparison.OrdinalIgnoreCase)))
                    .Take(20).Select(o => Pessoa(c, o)),
            });
        });
        Post(app, "amigos/pedir", (c, corpo, _) =>
        {
            var codigo = (Texto(corpo, "codigo") ?? "").Trim();
            var o = Estado.Contas.Values.FirstOrDefault(x => string.Equals(x.CodigoDeAmigo, codigo, StringComparison.OrdinalIgnoreCase));
            return o == null ? Results.NotFound() : PedirAmizade(c, o);
        });
        Post(app, "amigos/{id}/pedir", (c, _, ctx) => Outra(ctx) is Conta o ? PedirAmizade(c, o) : Results.StatusCode(410));
        Post(app, "amigos/{id}/remover", (c, _, ctx) =>
        {
            if (Outra(ctx) is Conta o) Desfazer(c, o);
            return Json(new { });
        });
        Post(app, "amigos/{id}/bloquear", (c, _, ctx) =>
        {
            if (Outra(ctx) is not Conta o) return Results.NotFound();
            if (o == c) return Motivo(409, "voce-mesmo");
            Desfazer(c, o); c.Bloqueados.Add(o.Id);
            return Json(new { });
        });
        Post(app, "amigos/{id}/convite", (c, _, ctx) =>
        {
            if (Outra(ctx) is not Conta o || !c.Amigos.Contains(o.Id)) return Results.StatusCode(403);
            var (se, _) = Estado.Onde(c);
            if (se == null || se.EmPartida) return Motivo(409, "fora-do-lobby");
            if (Estado.Onde(o).Sala == se) return Motivo(409, "mesma-sala");
            if (se.Jogadores.Count >= MaximoDaSala) return Motivo(409, "cheio");
            o.Convites.RemoveAll(v => v.De == c.Nick);
            o.Convites.Add(new Convite { Id = Estado.Aleatorio(12).ToLowerInvariant(), De = c.Nick, Codigo = se.Codigo, Expira = DateTime.UtcNow.AddSeconds(60) });
            return Json(new { });
        });
        Post(app, "amigos/{id}/entrar", (c, _, ctx) =>
            Outra(ctx) is Conta o && c.Amigos.Contains(o.Id) ? Entrar(Estado.Onde(o).Sala, Estado.Onde(c).Sala) : Results.StatusCode(403));
        Post(app, "amigos/pedidos/{id}/aceitar", (c, _, ctx) =>
        {
            if (Outra(ctx) is not Conta o || !c.PedidosRecebidos.Remove(o.Id)) return Results.NotFound();
            c.Amigos.Add(o.Id); o.Amigos.Add(c.Id);
            Estado.Avisar(o, "amigo", "Amigos", c.Nick + " aceitou o seu pedido.");
            return Json(new { });
        });
        Post(app, "amigos/pedidos/{id}/recusar", (c, _, ctx) =>
        {
            c.PedidosRecebidos.Remove(Convert.ToString(ctx.Request.RouteValues["id"]) ?? "");
            return Json(new { });
        });
        Post(app, "amigos/bloqueados/{id}/desbloquear", (c, _, ctx) =>
        {
            c.Bloqueados.Remove(Convert.ToString(ctx.Request.RouteValues["id"]) ?? "");
            return Json(new { });
        });
        Post(app, "convites/{id}/aceitar", (c, _, ctx) =>
        {
            var v = c.Convites.FirstOrDefault(x => x.Id == Convert.ToString(ctx.Request.RouteValues["id"]));
            if (v == null || v.Expira < DateTime.UtcNow || !Estado.Salas.TryGetValue(v.Codigo, out var s)) return Results.StatusCode(410);
            c.Convites.Remove(v);
            return Entrar(s, Estado.Onde(c).Sala);
        });
        Post(app, "convites/{id}/recusar", (c, _, ctx) =>
        {
            c.Convites.RemoveAll(x => x.Id == Convert.ToString(ctx.Request.RouteValues["id"]));
            return Json(new { });
        });
    }
}
