// O 001 (RaldeVel) em rede no anfitrião de exemplo. O cliente de outro jogador do saguão (o jogo dele
// rodaria noutro PC): uma conta dele no serviço e a ponte dos braços com a chave dela (POST
// /api/mod/bracos), que lê o que os outros mandam e manda quadros como aquele jogador; de eco, devolve
// os quadros que leu como se fossem dele. O dono da sala passa a outro jogador (o servidor do jogo faz
// isso quando o anfitrião sai). O replay de outro pacote (a flag belreren.replay.tocando no domínio).
// No "mostrar", no pulso "RaldeVel", os resumos da rede, das regras, das opções e das aparências.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RaldeVel.Jogo;

namespace Anfitriao
{
    static class Comandos001Rede
    {
        static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
        static readonly Dictionary<byte, Cliente> _clientes = new();

        [ModuleInitializer]
        internal static void Ligar()
        {
            Anfitriao.Detalhes.Add(c => c is PulsoBracos
                ? $"{RedeBracos.Resumo()} | {RegrasDaSala.Resumo()} | {SalaBelrerenBr.ResumoDasOpcoes()} | {OpcoesDoAnfitriao.Resumo()} | {Aparencias.Resumo()}"
                  + string.Concat(_clientes.Values.Select(k => " | " + k))
                : null);
        }

        /// <summary>O cliente de outro jogador diante da ponte dos braços do serviço.</summary>
        sealed class Cliente
        {
            public byte Id;
            public string Chave;
            public volatile bool Ecoar;
            public long Desde = -1;
            public int Lidos, Mandados, Ecoados;
            public readonly ConcurrentDictionary<byte, int> PorTipo = new();
            public readonly ConcurrentDictionary<byte, string> UltimoDoTipo = new();
            public volatile string Ultimo = "";
            public readonly CancellationTokenSource Parar = new();

            public override string ToString() =>
                $"cliente {Id}: lidos={Lidos} ({string.Join(" ", PorTipo.OrderBy(k => k.Key).Select(k => $"tipo{k.Key}={k.Value} último={UltimoDoTipo[k.Key]}"))}) mandados={Mandados} ecoados={Ecoados}{(Ecoar ? " ecoando" : "")} ultimo=[{Ultimo}]";

            public async Task<JsonElement> Pedir(string corpo)
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, Comandos003Sala.Servico + "/api/mod/bracos");
                req.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
                req.Headers.Authorization = new("Bearer", Chave);
                using var r = await _http.SendAsync(req, Parar.Token);
                if (!r.IsSuccessStatusCode) { Ultimo = "http " + (int)r.StatusCode; return default; }
                return JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.Clone();
            }

            public async Task Mandar(IEnumerable<byte[]> quadros)
            {
                var lista = quadros.ToList();
                var o = await Pedir(JsonSerializer.Serialize(new { ler = false, eu = (int)Id, enviar = lista.Select(Convert.ToBase64String) }));
                if (o.ValueKind == JsonValueKind.Object && o.TryGetProperty("ativo", out var at) && at.GetBoolean()) Interlocked.Add(ref Mandados, lista.Count);
                else if (o.ValueKind == JsonValueKind.Object) Ultimo = "sala sem braços para esta conta";
            }

            /// <summary>O laço de ler, como o do jogo: pede desde o último, e de eco manda de volta como seus.</summary>
            public async Task Ler()
            {
                while (!Parar.IsCancellationRequested)
                {
                    try
                    {
                        var o = await Pedir("{\"desde\":" + Desde + ",\"eu\":" + Id + "}");
                        if (o.ValueKind != JsonValueKind.Object || !o.GetProperty("ativo").GetBoolean())
                        {
                            Desde = -1;
                            await Task.Delay(500, Parar.Token);
                            continue;
                        }
                        if (o.TryGetProperty("seq", out var s)) Desde = s.GetInt64();
                        var eco = new List<byte[]>();
                        foreach (var q in o.GetProperty("quadros").EnumerateArray())
                        {
                            var d = Convert.FromBase64String(q.GetProperty("d").GetString());
                            Interlocked.Increment(ref Lidos);
                            UltimoDoTipo[d[0]] = Convert.ToHexString(d);
                            PorTipo.AddOrUpdate(d[0], 1, (_, n) => n + 1);
                            // O jogador do quadro (estado: byte 1; evento: Quem, byte 1) passa a ser este.
                            if (Ecoar && d.Length > 1) { d[1] = Id; eco.Add(d); }
                        }
                        if (eco.Count > 0)
                        {
                            await Mandar(eco);
                            Interlocked.Add(ref Ecoados, eco.Count);
                        }
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception e) when (e is HttpRequestException or JsonException or KeyNotFoundException or FormatException)
                    {
                        Ultimo = e.GetType().Name;
                        await Task.Delay(1000);
                    }
                }
            }
        }

        static PlayerControl Jogador(string id) =>
            PlayerControl.AllPlayerControls.ToArray().FirstOrDefault(p => p.PlayerId == byte.Parse(id, CultureInfo.InvariantCulture))
            ?? throw new ArgumentException($"não há jogador {id}");

        static Cliente DoJogador(string id) =>
            _clientes.TryGetValue(byte.Parse(id, CultureInfo.InvariantCulture), out var c) ? c : throw new InvalidOperationException($"o jogador {id} não tem cliente (cliente-br {id})");

        [Comando("cliente-br", "ID: o jogador ID joga de outro PC com o mod: conta nova no serviço com o nome dele e a ponte dos braços lendo")]
        static void ClienteBr(Anfitriao a, string arg)
        {
            var pc = Jogador(arg);
            using var r = _http.PostAsync(Comandos003Sala.Servico + "/api/anfitriao/contas",
                new StringContent(JsonSerializer.Serialize(new { nick = pc.Data.PlayerName }), Encoding.UTF8, "application/json")).Result;
            r.EnsureSuccessStatusCode();
            var chave = JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement.GetProperty("chave").GetString();
            if (_clientes.Remove(pc.PlayerId, out var velho)) velho.Parar.Cancel();
            var c = _clientes[pc.PlayerId] = new Cliente { Id = pc.PlayerId, Chave = chave };
            _ = Task.Run(c.Ler);
            a.Saida.WriteLine($"[anfitrião] cliente do jogador {pc.PlayerId} ({pc.Data.PlayerName}) na ponte dos braços");
        }

        [Comando("quadro-br", "ID HEX...: o cliente do jogador ID manda esses quadros pela ponte (bytes em hexadecimal)")]
        static void QuadroBr(Anfitriao a, string arg)
        {
            var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var c = DoJogador(p[0]);
            c.Mandar(p.Skip(1).Select(Convert.FromHexString)).Wait();
        }

        [Comando("ecoar-br", "ID [nao]: o cliente do jogador ID devolve como seus os quadros que lê (os braços dele imitam os do outro)")]
        static void EcoarBr(Anfitriao a, string arg)
        {
            var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            DoJogador(p[0]).Ecoar = p.Length < 2 || p[1] != "nao";
        }

        [Comando("dono", "ID: o jogador ID passa a hospedar a sala (o servidor do jogo troca o anfitrião)")]
        static void Dono(Anfitriao a, string arg) => Mundo.Cliente().HostId = Jogador(arg).OwnerId;
    }
}
