// Stand-in do serviço web: a rota do anfitrião para o tempo da vez que passa na fila de um criador (o
// relógio do serviço real anda sozinho; aqui o anfitrião o adianta para quem foi chamado).
//   POST /api/anfitriao/filas/{id}/prazo  {"segundos"}  o prazo de quem foi chamado na fila do criador {id}
//                                          chega N s mais perto; a fila anda (quem passou dele vira perdido)
using System.Text.Json.Nodes;

namespace ServidorBr;

public static partial class Programa
{
    static void RotasDosPerdidos(WebApplication app)
    {
        app.MapPost("/api/anfitriao/filas/{id}/prazo", async (HttpContext ctx, string id) =>
        {
            var o = await LerCorpo(ctx);
            lock (Estado.Trava)
            {
                if (Inteiro(o, "segundos") is not int s || !Estado.Filas.TryGetValue(id, out var f)) return Results.NotFound();
                foreach (var v in f.Linhas.Where(v => v.Estado is "chamado" or "embarque")) v.PrazoMs -= s * 1000L;
                Estado.Andar(f);
                return Results.NoContent();
            }
        });
    }
}
