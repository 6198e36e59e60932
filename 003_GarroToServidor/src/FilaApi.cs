/*
 * Wraps the server's queue endpoints and turns their JSON replies into plain objects. Each public
 * request method names a verb, a path under Base and an optional body factory, and passes them to
 * Mandar. Mandar sends the request on a background task and hands a Resposta to the caller's
 * callback through SalaApi.Respostas. It shares key, pause, client and refusal state with SalaApi
 * and records the server clock offset from each reply. The Ler* methods read a 200 body, cap every
 * string length and list size, and return defaults or null when the JSON is malformed instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace GarroTo.Servidor
{
    // A parte que fala com o servidor sobre a fila. Mesmo jeito da sala (SalaApi): a mesma chave e
    // a mesma fila de respostas.
    //
    // Este arquivo só pede e devolve o que o servidor mandou.
    internal static class FilaApi
    {
        /// <summary>
        /// Result of one request. Mandar fills it on the background task, and the callback reads it
        /// later from the queue. Codigo is 401 without any network traffic when a key was refused
        /// recently, and 0 when the request failed or never went out.
        /// </summary>
        internal sealed class Resposta
        {
            public int Codigo;          // 0 quando não houve resposta
            public string Corpo;
            public string Motivo;       // só no 400
            public string Problema;
            /// <summary>
            /// Stays at 10 unless a 200 body has an integer "proximaEmSeg", so error replies also
            /// leave 10 here.
            /// </summary>
            public int ProximaEmSeg = 10;
        }

        /// <summary>
        /// The player's place in a queue, built by LerVez. Nick and Estado are never null. De, Para
        /// and Motivo are set only when the reply has a "mudanca" object.
        /// </summary>
        internal sealed class Vez
        {
            public string Id, Nick = "", Vaga, Estado = "", UltimoGanho;
            public bool Saindo, Sub;
            public int? Posicao;
            public int? De, Para;
            public int Total;
            public double Pontos, Chance;
            public long? PrazoMs;
            public string Motivo;
            public readonly List<string> ComoAumentar = new List<string>();
            public readonly List<string> Sorteados = new List<string>();
        }

        /// <summary>
        /// Built by LerEu. When the body can't be parsed, every field keeps its default: not
        /// linked, no name, no Vez.
        /// </summary>
        internal sealed class Eu
        {
            public bool TwitchLigada;   // a Twitch que o jogador ligou na conta
            public string TwitchNome;
            public Vez Vez;             // nulo se ele não está em fila nenhuma
        }

        /// <summary>
        /// One entry from LerLives. Url is null unless it starts with the twitch.tv channel prefix.
        /// </summary>
        internal sealed class Live
        {
            public string Id, Nick = "", Canal, Url;
            public bool AoVivo, Aberta, EuNaFila;
            public int NaFila;
        }

        /// <summary>
        /// One row of the owner's list. Cor is -1 and Pontos, Faltas and EsperaMin are null when
        /// the reply leaves them out.
        /// </summary>
        internal sealed class Linha
        {
            public string Nome = "", Estado = "", Vaga, Chapeu, Roupa, Visor, Id;
            public int? Posicao, Faltas, EsperaMin;
            public int Cor = -1;
            public double? Pontos;
            public bool Eu, Sub;
        }

        /// <summary>
        /// An entry from "perdidos". It always has a non-null Id, because entries without one are
        /// skipped.
        /// </summary>
        internal sealed class Perdido
        {
            public string Id, Nome = "";
            public string Chapeu, Roupa, Visor;
            public int Cor, Mapa;
            public bool Impostor, Eu;
            public long QuandoMs;
            public long RotaMs;
            public int TrechoMs;
            /// <summary>
            /// When set, its length is even and between 8 and 64, which means 4 to 32 points. When
            /// it is null, RotaMs and TrechoMs are 0.
            /// </summary>
            public float[] Destinos;            // pares (x,y)
        }

        /// <summary>
        /// Comes out of LerLista and goes back in through the Abrir overload that takes chairs.
        /// That overload sends Tipo and Id only, and sends Id only when it is not null.
        /// </summary>
        internal sealed class CadeiraDaSala
        {
            public string Tipo = "normal", Id, Nome;
        }

        /// <summary>
        /// Caps applied by LerLista: 200 Linhas, 500 Perdidos, 15 Perdendo and 15 Cadeiras.
        /// </summary>
        internal sealed class Lista
        {
            public string Id = "", Nick = "", Aviso, Telao;
            public bool Aberta, CanalLigado;
            public int Total, Normais, Sorteadas, Fixas;
            public double? UltimoLotar, MediaLotar, EsperaMedia;
            public int Jogaram, Faltas, Expulsos;
            public readonly List<Linha> Linhas = new List<Linha>();
            public readonly List<Perdido> Perdidos = new List<Perdido>();
            public readonly List<(string Nome, int Cor)> Perdendo = new List<(string, int)>();
            public readonly List<CadeiraDaSala> Cadeiras = new List<CadeiraDaSala>();
        }

        internal const string Servidor = "https://servidor.example";
        /// <summary>
        /// Every path is appended to this. For example, "fila/lista" becomes Servidor +
        /// "/api/mod/fila/lista".
        /// </summary>
        private const string Base = Servidor + "/api/mod/";

        // A hora do servidor menos a nossa, em ms.
        internal static long DiferencaDoServidorMs;

        /// <summary>
        /// These GETs pass a null body factory, so Mandar attaches no content.
        /// </summary>
        public static void Minha(Action<Resposta> depois) => Mandar(HttpMethod.Get, "fila", null, depois);
        public static void AoVivo(Action<Resposta> depois) => Mandar(HttpMethod.Get, "fila/aovivo", null, depois);
        public static void VerLista(Action<Resposta> depois) => Mandar(HttpMethod.Get, "fila/lista", null, depois);
        public static void Universo(Action<Resposta> depois) => Mandar(HttpMethod.Get, "fila/universo", null, depois);
        public static void Dono(Action<Resposta> depois) => Mandar(HttpMethod.Get, "fila/dono", null, depois);
        /// <summary>
        /// A null id sends an empty object. Otherwise JsonSerializer quotes and escapes the id. The
        /// lambda runs only later, inside Mandar's task.
        /// </summary>
        public static void Entrar(string id, Action<Resposta> depois) => Mandar(HttpMethod.Post, "fila/entrar",
            () => id == null ? "{}" : JsonSerializer.Serialize(new Dictionary<string, string> { ["id"] = id }), depois);
        public static void Sair(Action<Resposta> depois) => Mandar(HttpMethod.Post, "fila/sair", () => "{}", depois);
        public static void IrNaVez(Action<Resposta> depois) => Mandar(HttpMethod.Post, "fila/vez", () => "{}", depois);
        public static void LigarTwitch(Action<Resposta> depois) => Mandar(HttpMethod.Post, "fila/twitch/ligar", () => "{}", depois);
        public static void DesligarTwitch(Action<Resposta> depois) => Mandar(HttpMethod.Post, "fila/twitch/desligar", () => "{}", depois);
        /// <summary>
        /// Sends a fixed literal. The overload that takes chairs uses the same endpoint and adds
        /// the chair layout.
        /// </summary>
        public static void Abrir(bool aberta, Action<Resposta> depois) => Mandar(HttpMethod.Post, "fila/dono/abrir",
            () => aberta ? "{\"aberta\":true}" : "{\"aberta\":false}", depois);

        // Pede o que ficou guardado de um perdido desta fila.
        public static void Lembranca(string idDaFila, string perdido, Action<Resposta> depois)
        {
            // Both values are escaped, so an '&' or '=' inside an id can't split the query string.
            Mandar(HttpMethod.Get, "fila/lembranca?id=" + Uri.EscapeDataString(idDaFila) + "&perdido=" + Uri.EscapeDataString(perdido), null, depois);
        }

        // O dono mexer numa pessoa da fila com a ação e a posição que mandar.
        public static void MexerNaPessoa(string id, string acao, int posicao, Action<Resposta> depois)
        {
            // Every value is a string, so the position is formatted with the invariant culture.
            // For example, 3 is sent as "3", never in a locale-specific form.
            Mandar(HttpMethod.Post, "fila/dono/pessoa", () => JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["id"] = id,
                ["acao"] = acao,
                ["posicao"] = posicao.ToString(CultureInfo.InvariantCulture)
            }), depois);
        }

        // Encerra a fila.
        public static void Encerrar(Action<Resposta> depois) => Mandar(HttpMethod.Post, "fila/dono/encerrar", () => "{}", depois);
        /// <summary>
        /// A Dictionary&lt;string, object&gt; lets "aberta" serialize as a JSON boolean. A chair
        /// with Tipo "fixa" and Id "abc" becomes {"tipo":"fixa","id":"abc"}, and a chair with a
        /// null Id becomes {"tipo":"normal"}. Nome is never sent. If cadeiras is null, the factory
        /// throws inside Mandar's try and the callback gets Codigo 0.
        /// </summary>
        public static void Abrir(bool aberta, List<CadeiraDaSala> cadeiras, Action<Resposta> depois)
        {
            Mandar(HttpMethod.Post, "fila/dono/abrir", () => JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["aberta"] = aberta,
                ["cadeiras"] = cadeiras.ConvertAll(c => c.Id != null
                    ? new Dictionary<string, string> { ["tipo"] = c.Tipo, ["id"] = c.Id }
                    : new Dictionary<string, string> { ["tipo"] = c.Tipo })
            }), depois);
        }

        /// <summary>
        /// These are the account-level Twitch link calls, under "conta/". They are separate from
        /// the queue's "fila/twitch" pair.
        /// </summary>
        public static void LigarTwitchDaConta(Action<Resposta> depois) => Mandar(HttpMethod.Post, "conta/twitch/ligar", () => "{}", depois);
        public static void DesligarTwitchDaConta(Action<Resposta> depois) => Mandar(HttpMethod.Post, "conta/twitch/desligar", () => "{}", depois);

        /// <summary>
        /// Every callback runs from SalaApi.Respostas, never on the HTTP task and never inside
        /// Mandar itself. The checks run in order: missing key or waiting gives code 0, a recent
        /// refusal gives 401, and otherwise the real request is sent.
        /// </summary>
        private static void Mandar(HttpMethod metodo, string caminho, Func<string> json, Action<Resposta> depois)
        {
            // The early exits are queued too, so depois is called the same way whether or not a
            // request went out.
            if (!SalaApi.TemChave || SalaApi.Esperando)
            {
                SalaApi.Respostas.Enqueue(() => depois(new Resposta())); // sem internet, não parece erro do servidor
                return;
            }
            if (SalaApi.PausaDaRecusa)
            {
                SalaApi.Respostas.Enqueue(() => depois(new Resposta { Codigo = 401 })); // chave recusada há pouco
                return;
            }
            // The key is captured before the task starts. That way Recusada learns which key
            // produced the status code, even if ChaveDeAgora changes while the request is in
            // flight.
            var usada = SalaApi.ChaveDeAgora; // a chave com que mandei
            Task.Run(async () =>
            {
                var saida = new Resposta();
                try
                {
                    // Without a client, the throw falls into the catch below, so the callback gets
                    // Codigo 0.
                    var cliente = SalaApi.ClienteSeTiver() ?? throw new InvalidOperationException();
                    using var pedido = new HttpRequestMessage(metodo, Base + caminho);
                    // The body factory runs here, on the background task, so any exception it
                    // throws also ends up as Codigo 0.
                    if (json != null) pedido.Content = new StringContent(json(), System.Text.Encoding.UTF8, "application/json");
                    using var resposta = await cliente.SendAsync(pedido).ConfigureAwait(false);
                    saida.Codigo = (int)resposta.StatusCode;
                    // The Date header has whole-second precision, hence the half second added.
                    // Example: header at T and local clock at T-1300 gives an offset of 1800.
                    // Starting from 0, the gap of 1800 is over 1500, so the stored offset becomes
                    // 1800. A later reading of 2100 differs by only 300, so 1800 is kept.
                    if (resposta.Headers.Date is { } hora)
                    {
                        // +500: meio segundo somado à hora que o servidor mandou.
                        var diferenca = hora.ToUnixTimeMilliseconds() + 500 - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        if (Math.Abs(diferenca - DiferencaDoServidorMs) > 1500) DiferencaDoServidorMs = diferenca; // jitter abaixo disto é ruído, não sinal
                    }
                    // This runs for every status code and before the body is read.
                    SalaApi.EsperarSePedir(resposta);
                    var corpo = await resposta.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Only a 200 keeps the body. A 400 keeps "motivo" (up to 40) and "problema"
                    // (up to 200). Any other code leaves Corpo, Motivo and Problema null.
                    if (saida.Codigo == 200) { saida.Corpo = corpo; saida.ProximaEmSeg = Numero(corpo, "proximaEmSeg") ?? 10; }
                    else if (saida.Codigo == 400) { saida.Motivo = TextoDe(corpo, "motivo", 40); saida.Problema = TextoDe(corpo, "problema", 200); }
                }
                catch { saida.Codigo = 0; } // internet caiu no meio do pedido
                // Recusada runs before depois in the same queued action, so SalaApi has taken in
                // the status code before the caller sees it.
                SalaApi.Respostas.Enqueue(() => { SalaApi.Recusada(saida.Codigo, usada); depois(saida); });
            });
        }

        // Formato:
        // {"twitch":{"ligada":true,"nome":"canallegal"},"fila":{...} ou null}
        internal static Eu LerEu(string corpo)
        {
            // A null or non-JSON body is caught below and returns this empty Eu.
            var eu = new Eu();
            try
            {
                using var doc = JsonDocument.Parse(corpo);
                var t = doc.RootElement;
                if (t.TryGetProperty("twitch", out var tw) && tw.ValueKind == JsonValueKind.Object)
                {
                    // Only a JSON true counts. The string "true" or the number 1 reads as not
                    // linked.
                    eu.TwitchLigada = tw.TryGetProperty("ligada", out var l) && l.ValueKind == JsonValueKind.True;
                    eu.TwitchNome = Txt(tw, "nome", 30);
                }
                // "fila": null, or a missing "fila", leaves Vez null, which means the player is in
                // no queue.
                if (t.TryGetProperty("fila", out var f) && f.ValueKind == JsonValueKind.Object) eu.Vez = LerVez(f);
            }
            catch { }
            return eu;
        }

        /// <summary>
        /// This method has no try of its own, so it relies on the caller to catch errors. Missing
        /// fields fall back to null, "" or 0.
        /// </summary>
        internal static Vez LerVez(JsonElement f)
        {
            var vez = new Vez { Id = Txt(f, "id", 128), Nick = Txt(f, "nick", 24) ?? "", Estado = Txt(f, "estado", 20) ?? "", Vaga = Txt(f, "vaga", 20), UltimoGanho = Txt(f, "ultimoGanho", 80) };
            vez.Saindo = f.TryGetProperty("saindo", out var sa) && sa.ValueKind == JsonValueKind.True;
            vez.Sub = f.TryGetProperty("sub", out var su) && su.ValueKind == JsonValueKind.True;
            vez.Posicao = Int(f, "posicao");
            vez.Total = Int(f, "total") ?? 0;
            vez.Pontos = Dbl(f, "pontos") ?? 0;
            vez.Chance = Dbl(f, "chance") ?? 0;
            // The value is taken only when it is a JSON number. Otherwise there is no deadline.
            vez.PrazoMs = f.TryGetProperty("prazoMs", out var pr) && pr.ValueKind == JsonValueKind.Number ? pr.GetInt64() : null;
            if (f.TryGetProperty("mudanca", out var mu) && mu.ValueKind == JsonValueKind.Object)
            {
                vez.De = Int(mu, "de");
                vez.Para = Int(mu, "para");
                vez.Motivo = Txt(mu, "motivo", 120);
            }
            if (f.TryGetProperty("comoAumentar", out var dica) && dica.ValueKind == JsonValueKind.Array)
                foreach (var item in dica.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String && vez.ComoAumentar.Count < 6) vez.ComoAumentar.Add(TextoPuro.De(item.GetString(), 90));
            // Names are read only from "sorteio" → "nomes". At most 8 are kept, each cut to 24.
            if (f.TryGetProperty("sorteio", out var so) && so.ValueKind == JsonValueKind.Object && so.TryGetProperty("nomes", out var nomes) && nomes.ValueKind == JsonValueKind.Array)
                foreach (var item in nomes.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String && vez.Sorteados.Count < 8) vez.Sorteados.Add(TextoPuro.De(item.GetString(), 24));
            return vez;
        }

        /// <summary>
        /// A missing "lives" array, or an unparseable body, gives an empty list.
        /// </summary>
        internal static List<Live> LerLives(string corpo)
        {
            var lista = new List<Live>();
            try
            {
                using var doc = JsonDocument.Parse(corpo);
                if (!doc.RootElement.TryGetProperty("lives", out var lives) || lives.ValueKind != JsonValueKind.Array) return lista;
                foreach (var item in lives.EnumerateArray())
                {
                    // Uses continue, not break, so items past the fourth are still enumerated but
                    // ignored.
                    if (item.ValueKind != JsonValueKind.Object || lista.Count >= 4) continue;
                    // The URL is kept only when it starts with the twitch.tv prefix. Anything else
                    // becomes null.
                    var url = Txt(item, "url", 120);
                    lista.Add(new Live
                    {
                        Id = Txt(item, "id", 128),
                        Nick = Txt(item, "nick", 24) ?? "",
                        Canal = Txt(item, "canal", 30),
                        Url = url != null && url.StartsWith("https://www.twitch.tv/", StringComparison.Ordinal) ? url : null,
                        AoVivo = item.TryGetProperty("aoVivo", out var ao) && ao.ValueKind == JsonValueKind.True,
                        Aberta = item.TryGetProperty("filaAberta", out var ab) && ab.ValueKind == JsonValueKind.True,
                        EuNaFila = item.TryGetProperty("euNaFila", out var no) && no.ValueKind == JsonValueKind.True,
                        NaFila = Int(item, "naFila") ?? 0
                    });
                }
            }
            catch { }
            return lista;
        }

        // A rota do perdido: início, duração de cada trecho e os destinos em pares (x,y).
        // Sem rota válida devolve nulo.
        private static float[] LerRota(JsonElement o, out long t0, out int trecho)
        {
            // Both outputs are zeroed first, so every null return leaves t0 and trecho at 0.
            // LerLista stores these values.
            t0 = 0; trecho = 0;
            if (!o.TryGetProperty("rota", out var r) || r.ValueKind != JsonValueKind.Object) return null;
            // A non-integer start time fails TryGetInt64, and a segment length under 1000 ms is
            // rejected.
            if (!r.TryGetProperty("t0Ms", out var a) || !a.TryGetInt64(out t0)
                || !r.TryGetProperty("trechoMs", out var b) || !b.TryGetInt32(out trecho) || trecho < 1000) return null;
            if (!r.TryGetProperty("destinos", out var d) || d.ValueKind != JsonValueKind.Array) return null;
            var pontos = new List<float>();
            // Non-number entries are skipped. Only the first 64 numbers are kept, and since 64 is
            // even, truncation never makes the count odd.
            foreach (var n in d.EnumerateArray()) if (n.ValueKind == JsonValueKind.Number && pontos.Count < 64) pontos.Add((float)n.GetDouble());
            // Worked cases: 6 numbers give null (fewer than 4 points), 9 give null (odd count),
            // and 10 give 5 points.
            return pontos.Count < 8 || pontos.Count % 2 != 0 ? null : pontos.ToArray();
        }

        /// <summary>
        /// Parses everything inside one try. A body that isn't JSON yields an empty Lista whose Id
        /// and Nick are "".
        /// </summary>
        internal static Lista LerLista(string corpo)
        {
            var lista = new Lista();
            try
            {
                using var doc = JsonDocument.Parse(corpo);
                var r = doc.RootElement;
                lista.Id = Txt(r, "id", 64) ?? "";
                lista.Nick = Txt(r, "nick", 24) ?? "";
                lista.Aberta = r.TryGetProperty("aberta", out var ab) && ab.ValueKind == JsonValueKind.True;
                lista.Total = Int(r, "total") ?? 0;
                // The chair counts stay 0 when "cadeiras" is missing or isn't an object.
                if (r.TryGetProperty("cadeiras", out var c) && c.ValueKind == JsonValueKind.Object)
                {
                    lista.Normais = Int(c, "normais") ?? 0;
                    lista.Sorteadas = Int(c, "sorteadas") ?? 0;
                    lista.Fixas = Int(c, "fixas") ?? 0;
                }
                if (r.TryGetProperty("linhas", out var la) && la.ValueKind == JsonValueKind.Array)
                    foreach (var x in la.EnumerateArray())
                    {
                        // Skipped items never count toward the 200 limit.
                        if (x.ValueKind != JsonValueKind.Object || lista.Linhas.Count >= 200) continue;
                        lista.Linhas.Add(new Linha
                        {
                            Posicao = Int(x, "posicao"),
                            Nome = Txt(x, "nome", 20) ?? "",
                            Estado = Txt(x, "estado", 20) ?? "",
                            Vaga = Txt(x, "vaga", 20),
                            Cor = Int(x, "cor") ?? -1,
                            Chapeu = Txt(x, "chapeu", 60),
                            Roupa = Txt(x, "roupa", 60),
                            Visor = Txt(x, "visor", 60),
                            Id = Txt(x, "id", 128),
                            Pontos = Dbl(x, "pontos"),
                            Faltas = Int(x, "faltas"),
                            EsperaMin = Int(x, "esperaMin"),
                            Sub = x.TryGetProperty("sub", out var s) && s.ValueKind == JsonValueKind.True,
                            Eu = x.TryGetProperty("eu", out var e) && e.ValueKind == JsonValueKind.True
                        });
                    }
                if (r.TryGetProperty("perdidos", out var pe) && pe.ValueKind == JsonValueKind.Array)
                    foreach (var x in pe.EnumerateArray())
                    {
                        if (x.ValueKind != JsonValueKind.Object || lista.Perdidos.Count >= 500) continue;
                        var pid = Txt(x, "id", 40);
                        // An entry without an id is dropped, so it does not count toward the 500
                        // limit.
                        if (pid == null) continue;
                        // Object initializers evaluate in order, so LerRota has already set t0 and
                        // trecho when RotaMs and TrechoMs read them.
                        lista.Perdidos.Add(new Perdido
                        {
                            Id = pid,
                            Nome = Txt(x, "nome", 20) ?? "",
                            Cor = Int(x, "cor") ?? 0,
                            Chapeu = Txt(x, "chapeu", 60),
                            Roupa = Txt(x, "roupa", 60),
                            Visor = Txt(x, "visor", 60),
                            Mapa = Int(x, "mapa") ?? 0,
                            Impostor = x.TryGetProperty("impostor", out var im) && im.ValueKind == JsonValueKind.True,
                            Eu = x.TryGetProperty("eu", out var u) && u.ValueKind == JsonValueKind.True,
                            Destinos = LerRota(x, out var t0, out var trecho),
                            RotaMs = t0,
                            TrechoMs = trecho,
                            QuandoMs = x.TryGetProperty("quandoMs", out var q) && q.ValueKind == JsonValueKind.Number && q.TryGetInt64(out var qm) ? qm : 0
                        });
                    }
                if (r.TryGetProperty("perdendo", out var pa) && pa.ValueKind == JsonValueKind.Array)
                    foreach (var x in pa.EnumerateArray())
                    {
                        if (x.ValueKind != JsonValueKind.Object || lista.Perdendo.Count >= 15) continue;
                        var nome = Txt(x, "nome", 20);
                        // A name is required. The color defaults to -1 when it is missing.
                        if (nome != null) lista.Perdendo.Add((nome, Int(x, "cor") ?? -1));
                    }
                lista.CanalLigado = r.TryGetProperty("canalLigado", out var ch) && ch.ValueKind == JsonValueKind.True;
                lista.Aviso = Txt(r, "aviso", 120);
                // Null unless the link passes every check in LinkDoTelao.
                lista.Telao = LinkDoTelao(r);
                if (r.TryGetProperty("cadeirasDaSala", out var cd) && cd.ValueKind == JsonValueKind.Array)
                    foreach (var x in cd.EnumerateArray())
                    {
                        if (x.ValueKind != JsonValueKind.Object || lista.Cadeiras.Count >= 15) continue;
                        // A missing tipo falls back to "normal", the same as the class default.
                        lista.Cadeiras.Add(new CadeiraDaSala { Tipo = Txt(x, "tipo", 12) ?? "normal", Id = Txt(x, "id", 128), Nome = Txt(x, "nome", 20) });
                    }
                // Judging by the keys, the fill times are in seconds and the average wait is in
                // minutes. The doubles stay null when absent, and the counts stay 0.
                if (r.TryGetProperty("numeros", out var nu) && nu.ValueKind == JsonValueKind.Object)
                {
                    lista.UltimoLotar = Dbl(nu, "ultimoTempoParaLotarSeg");
                    lista.MediaLotar = Dbl(nu, "mediaParaLotarSeg");
                    lista.EsperaMedia = Dbl(nu, "esperaMediaMin");
                    lista.Jogaram = Int(nu, "jogaram") ?? 0;
                    lista.Faltas = Int(nu, "faltas") ?? 0;
                    lista.Expulsos = Int(nu, "expulsosPorTelar") ?? 0;
                }
            }
            catch { }
            return lista;
        }

        // O modo pedido e o código da sala (4 a 6 letras, senão nulo).
        internal static (string Modo, string Codigo) LerCaminho(string corpo)
        {
            // Only the length is checked. For example, "ABCD" is kept, while "ABC" and "ABCDEFG"
            // become null.
            try
            {
                using var doc = JsonDocument.Parse(corpo);
                var modo = Txt(doc.RootElement, "modo", 20);
                var cod = Txt(doc.RootElement, "codigo", 10);
                if (cod != null && (cod.Length < 4 || cod.Length > 6)) cod = null;
                return (modo, cod);
            }
            catch { return (null, null); }
        }

        // A página da Twitch pra ele ligar a conta dele.
        internal static string LerUrl(string corpo)
        {
            try
            {
                using var doc = JsonDocument.Parse(corpo);
                var u = doc.RootElement.TryGetProperty("url", out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
                // The URL is accepted only with the Twitch authorize prefix. Any other URL, a
                // missing url or a parse error gives null.
                return u != null && u.StartsWith("https://id.twitch.tv/oauth2/authorize?", StringComparison.Ordinal) ? u : null;
            }
            catch { return null; }
        }

        // Formato do link, conferido aqui: {origem}/fila/telao/{43 caracteres}.
        internal static string LinkDoTelao(JsonElement r)
        {
            if (!r.TryGetProperty("telao", out var e) || e.ValueKind != JsonValueKind.String) return null;
            var link = e.GetString();
            // IndexOf finds the first occurrence of the marker, so everything before it is treated
            // as the origin.
            var i = link == null ? -1 : link.IndexOf("/fila/telao/", StringComparison.Ordinal);
            // A link over 200 characters, one without the marker, or one not starting with https
            // is rejected.
            if (i < 0 || link.Length > 200 || !link.StartsWith("https://", StringComparison.Ordinal)) return null;
            // The token after the marker must be exactly 43 characters long.
            if (link.Substring(i + "/fila/telao/".Length).Length != 43) return null;
            foreach (var c in link.Substring(i + "/fila/telao/".Length))
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_')) return null;
            // The origin may contain only letters, digits, '.', '/', ':' and '-'. That rules out
            // characters such as '@', '?' or spaces.
            foreach (var c in link.Substring(0, i))
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '/' || c == ':' || c == '-')) return null;
            return link;
        }

        /// <summary>
        /// A missing or non-string property gives null. Otherwise the text goes through
        /// TextoPuro.De with the given max.
        /// </summary>
        private static string Txt(JsonElement o, string nome, int max)
        {
            return o.TryGetProperty(nome, out var e) && e.ValueKind == JsonValueKind.String ? TextoPuro.De(e.GetString(), max) : null;
        }

        private static int? Int(JsonElement o, string nome)
        {
            // A number that doesn't fit a 32-bit int, such as 2.5 or 3000000000, gives null.
            return o.TryGetProperty(nome, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n) ? n : (int?)null;
        }

        private static double? Dbl(JsonElement o, string nome)
        {
            // Any JSON number is read as a double. A missing or non-number value gives null.
            return o.TryGetProperty(nome, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : (double?)null;
        }

        /// <summary>
        /// Parses the body a second time to read one top-level integer. Mandar uses it for
        /// proximaEmSeg, and a non-JSON body gives null.
        /// </summary>
        private static int? Numero(string corpo, string nome)
        {
            try
            {
                using var doc = JsonDocument.Parse(corpo);
                return Int(doc.RootElement, nome);
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads one top-level string from a body. Mandar uses it for 400 replies, and a non-JSON
        /// body gives null.
        /// </summary>
        private static string TextoDe(string corpo, string nome, int max)
        {
            try
            {
                using var doc = JsonDocument.Parse(corpo);
                return Txt(doc.RootElement, nome, max);
            }
            catch { return null; }
        }
    }
}
