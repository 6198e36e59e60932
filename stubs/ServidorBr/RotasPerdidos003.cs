// Stand-in do serviço web: a rota do anfitrião para o tempo da vez que passa na fila de um criador (o
// relógio do serviço real anda sozinho; aqui o anfitrião o adianta para quem foi chamado).
//   POST /api/anfitriao/filas/{id}/prazo  {"segundos"}  o prazo de quem foi chamado na fila do criador {id}
//                                          chega N s mais perto, os perdidos dela estão perdidos há N s a mais;
//                                          a fila anda (quem passou dele vira perdido)
// E a rota de cada perdido no espaço (o campo "rota" de fila/lista e fila/universo): sai do lado do saguão
// onde se perdeu, passa pela janela do menu e segue pelo espaço, um trecho a cada 2 minutos.
using System.Security.Cryptography;
using System.Text;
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
                for (int i = 0; i < f.Perdidos.Count; i++) f.Perdidos[i] = f.Perdidos[i] with { Quando = f.Perdidos[i].Quando.AddSeconds(-s) };
                foreach (var v in f.Linhas.Where(v => v.Estado is "chamado" or "embarque")) v.PrazoMs -= s * 1000L;
                Estado.Andar(f);
                return Results.NoContent();
            }
        });
    }

    const int TrechoDaRotaMs = 120_000;

    // Os destinos da rota, em coordenadas do mundo do jogo: o lado do saguão (o saguão fica em volta de 0,1.5),
    // a janela do menu (em volta de 10,-21) e o espaço aberto, sorteados pelo id da conta.
    static object RotaDoPerdido(Conta c, DateTime quando)
    {
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(c.Id));
        float Sorte(int k, float de, float ate) => de + (ate - de) * h[k % h.Length] / 255f;
        float lado = h[0] % 2 == 0 ? -1f : 1f;
        (float, float) Saguao(int k) => (lado * Sorte(k, 5.2f, 7.5f), Sorte(k + 1, -1.5f, 4.5f));
        (float, float) Menu(int k) => (10f + Sorte(k, -3f, 3f), -21f + Sorte(k + 1, -1.5f, 1.5f));
        (float, float) Longe(int k) => (Sorte(k, -58f, 56f), Sorte(k + 1, -26f, 34f));
        var pontos = new[] { Saguao(2), Saguao(2), Menu(4), Longe(6), Longe(8), Menu(10), Saguao(12), Longe(14) };
        return new
        {
            t0Ms = new DateTimeOffset(quando).ToUnixTimeMilliseconds(), trechoMs = TrechoDaRotaMs,
            destinos = pontos.SelectMany(p => new[] { p.Item1, p.Item2 }),
        };
    }
}
