/*
 * Wraps a friends-and-invites HTTP API. Each public call builds a path under Base and goes through
 * Get, Post or ComId into Mandar. Mandar sends the request on a background task and hands the
 * result back by enqueuing a callback on SalaApi.Respostas, never by calling it directly. Before
 * sending, Mandar checks SalaApi state and may answer at once through the same queue with an empty
 * or 401 Resposta. Callers parse a 200 body with LerLista or LerConvites, which validate ids, cap
 * counts and fill defaults, and turn status codes or 409 reasons into user-facing text with Aviso.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GarroTo.Servidor;

internal static class AmigosApi
{
    private const string Base = "https://api.salas.example/api/mod/";
    internal const int MaximoDePessoas = 200;

    /// <summary>
    /// Ids are 1 to 128 ASCII letters, digits, underscores or hyphens; the same check guards ids
    /// placed into request paths and ids read back from responses.
    /// </summary>
    private static readonly Regex IdValido = new("^[A-Za-z0-9_-]{1,128}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Shared body factory for ComId posts, which always send an empty JSON object.
    /// </summary>
    private static readonly Func<string> CorpoVazio = () => "{}";

    /// <summary>
    /// Codigo stays 0 when no HTTP answer was obtained, whether from a short-circuit, a bad id or
    /// an exception; ProximaEmSeg keeps 10 unless a 200 body supplies a value.
    /// </summary>
    internal sealed class Resposta
    {
        public int Codigo;
        public string Etag;
        public string Corpo;
        public string Motivo;
        public int ProximaEmSeg = 10;
    }

    internal sealed class Selo
    {
        public string Nivel;
        public string Bola;
        public string V;
    }

    internal sealed class Pessoa
    {
        public string Id;
        public string Nome = "";
        public string Estado = "offline";
        public string Situacao = "nada";
        public bool PodeEntrar;
        public bool PodeConvidar;
        public bool PodePedir;
        /// <summary>
        /// -1 means the response had no integer "cor".
        /// </summary>
        public int Cor = -1;
        public string Chapeu = "";
        public string Roupa = "";
        public string Visor = "";
        public string Pet = "";
        public string Banner = "";
        public Selo Selo;
        /// <summary>
        /// Null when "nivel" is missing or not an int32.
        /// </summary>
        public int? Nivel;
    }

    internal sealed class Lista
    {
        public int Online;
        public int Pedidos;
        public readonly List<Pessoa> Pessoas = new();
    }

    internal sealed class Convite
    {
        public string Id;
        public string De = "";
        public int ExpiraEmSeg = 60;
    }

    /// <summary>
    /// GET calls forward the caller's etag as If-None-Match; Eu always sends none.
    /// </summary>
    public static void Amigos(string etag, Action<Resposta> depois) => Get("amigos", etag, depois);
    public static void Eu(Action<Resposta> depois) => Get("eu", null, depois);
    public static void Pedidos(string etag, Action<Resposta> depois) => Get("amigos/pedidos", etag, depois);
    public static void Bloqueados(string etag, Action<Resposta> depois) => Get("amigos/bloqueados", etag, depois);
    public static void Convites(string etag, Action<Resposta> depois) => Get("convites", etag, depois);

    /// <summary>
    /// The JSON body is built lazily inside the background task; a null term is sent as an empty
    /// string.
    /// </summary>
    public static void Buscar(string termo, Action<Resposta> depois) => Post("amigos/busca", () => Json("termo", termo), depois);
    public static void PedirPorCodigo(string codigo, Action<Resposta> depois) => Post("amigos/pedir", () => Json("codigo", codigo), depois);

    public static void Pedir(string id, Action<Resposta> depois) => ComId("amigos/", id, "/pedir", depois);
    public static void Remover(string id, Action<Resposta> depois) => ComId("amigos/", id, "/remover", depois);
    public static void Bloquear(string id, Action<Resposta> depois) => ComId("amigos/", id, "/bloquear", depois);
    public static void Convidar(string id, Action<Resposta> depois) => ComId("amigos/", id, "/convite", depois);
    public static void Entrar(string id, Action<Resposta> depois) => ComId("amigos/", id, "/entrar", depois);
    public static void AceitarPedido(string id, Action<Resposta> depois) => ComId("amigos/pedidos/", id, "/aceitar", depois);
    public static void RecusarPedido(string id, Action<Resposta> depois) => ComId("amigos/pedidos/", id, "/recusar", depois);
    public static void Desbloquear(string id, Action<Resposta> depois) => ComId("amigos/bloqueados/", id, "/desbloquear", depois);
    public static void AceitarConvite(string id, Action<Resposta> depois) => ComId("convites/", id, "/aceitar", depois);
    public static void RecusarConvite(string id, Action<Resposta> depois) => ComId("convites/", id, "/recusar", depois);

    /// <summary>
    /// Splices a validated id between two fixed path parts, e.g. ("amigos/", "x1", "/pedir") gives
    /// "amigos/x1/pedir".
    /// </summary>
    private static void ComId(string antes, string id, string depoisDoId, Action<Resposta> depois)
    {
        if (id is null || !IdValido.IsMatch(id))
        {
            // A null or non-matching id such as "a/b" sends nothing; the caller still gets a
            // Resposta with Codigo 0 through the queue, like any network answer.
            SalaApi.Respostas.Enqueue(() => depois(new Resposta()));
            return;
        }

        Post(antes + id + depoisDoId, CorpoVazio, depois);
    }

    /// <summary>
    /// Serializes a one-field object, e.g. Json("termo", "ab") yields {"termo":"ab"}, with the
    /// serializer handling escaping.
    /// </summary>
    private static string Json(string campo, string valor) =>
        JsonSerializer.Serialize(new Dictionary<string, string> { [campo] = valor ?? "" });

    private static void Get(string caminho, string etag, Action<Resposta> depois) =>
        Mandar(HttpMethod.Get, caminho, null, etag, depois);

    private static void Post(string caminho, Func<string> json, Action<Resposta> depois) =>
        Mandar(HttpMethod.Post, caminho, json, null, depois);

    private static void Mandar(HttpMethod metodo, string caminho, Func<string> json, string etag, Action<Resposta> depois)
    {
        // No key or a pending wait yields Codigo 0; a refusal pause yields 401; neither case
        // touches the network.
        if (!SalaApi.TemChave || SalaApi.Esperando) { SalaApi.Respostas.Enqueue(() => depois(new Resposta())); return; }
        if (SalaApi.PausaDaRecusa) { SalaApi.Respostas.Enqueue(() => depois(new Resposta { Codigo = 401 })); return; }

        // The key current at send time is captured so the delivered status is reported to
        // SalaApi.Recusada against that key, not whichever key is current later.
        string usada = SalaApi.ChaveDeAgora;

        _ = Task.Run(async () =>
        {
            var o = new Resposta();
            try
            {
                // A missing client throws into the catch below, so the caller sees Codigo 0.
                var cliente = SalaApi.ClienteSeTiver() ?? throw new InvalidOperationException();
                using var pedido = new HttpRequestMessage(metodo, Base + caminho);
                // The etag is forwarded as given, without header validation.
                if (!string.IsNullOrEmpty(etag)) pedido.Headers.TryAddWithoutValidation("If-None-Match", etag);
                if (json != null) pedido.Content = new StringContent(json(), Encoding.UTF8, "application/json");

                using var r = await cliente.SendAsync(pedido).ConfigureAwait(false);
                o.Codigo = (int)r.StatusCode;
                o.Etag = r.Headers.ETag?.ToString();
                // SalaApi sees the raw response before any body is read.
                SalaApi.EsperarSePedir(r);
                // Only 200 reads the body and the next polling interval, and only 409 reads the
                // reason; other codes such as 304 leave Corpo and Motivo null.
                if (o.Codigo == 200) { o.Corpo = await r.Content.ReadAsStringAsync().ConfigureAwait(false); o.ProximaEmSeg = Proxima(o.Corpo); }
                else if (o.Codigo == 409) { string corpo = await r.Content.ReadAsStringAsync().ConfigureAwait(false); o.Motivo = LerMotivo(corpo); }
            }
            catch { o.Codigo = 0; }

            // Runs on whoever drains the queue: Recusada is told the status before the caller's
            // callback runs.
            SalaApi.Respostas.Enqueue(() => { SalaApi.Recusada(o.Codigo, usada); depois(o); });
        });
    }

    /// <summary>
    /// Returns "" for invalid JSON, a non-object root or a missing or non-string "motivo".
    /// </summary>
    internal static string LerMotivo(string corpo)
    {
        try
        {
            using var json = JsonDocument.Parse(corpo);
            return Texto(json.RootElement, "motivo");
        }
        catch { return ""; }
    }

    private static int Proxima(string corpo)
    {
        try
        {
            using var json = JsonDocument.Parse(corpo);
            // Clamps to 5..600 seconds, e.g. 2 gives 5 and 900 gives 600; missing, non-numeric or
            // non-int32 values fall through to 10.
            if (json.RootElement.ValueKind == JsonValueKind.Object &&
                json.RootElement.TryGetProperty("proximaEmSeg", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var n)) return Math.Max(5, Math.Min(n, 600));
        }
        catch { }
        return 10;
    }

    /// <summary>
    /// Reads counters and the array named by campo. Bad JSON or a non-object root gives an empty
    /// Lista with zeros; people added before an exception are kept.
    /// </summary>
    internal static Lista LerLista(string corpo, string campo)
    {
        var lista = new Lista();
        try
        {
            using var json = JsonDocument.Parse(corpo);
            var raiz = json.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object) return lista;
            lista.Online = Numero(raiz, "online");
            lista.Pedidos = Numero(raiz, "pedidos");
            if (raiz.TryGetProperty(campo, out var itens) && itens.ValueKind == JsonValueKind.Array)
                foreach (var item in itens.EnumerateArray())
                {
                    // Caps the list at 500 for "bloqueados" and at MaximoDePessoas (200) for any
                    // other field.
                    if (lista.Pessoas.Count >= (campo == "bloqueados" ? 500 : MaximoDePessoas)) break;
                    var p = LerPessoa(item);
                    // Invalid entries are skipped and do not count toward the cap.
                    if (p != null) lista.Pessoas.Add(p);
                }
        }
        catch { }
        return lista;
    }

    private static Pessoa LerPessoa(JsonElement o)
    {
        if (o.ValueKind != JsonValueKind.Object) return null;
        string id = Texto(o, "id");
        // A missing id comes back as "", which the regex rejects because it needs at least one
        // character.
        if (!IdValido.IsMatch(id)) return null;

        // Cosmetic ids go through SemVazio, so an over-long, spaced or sentinel value becomes "".
        // Names are passed to TextoPuro.De with a limit of 40.
        var p = new Pessoa
        {
            Id = id,
            Nome = TextoPuro.De(Texto(o, "nome"), 40),
            Estado = TextoOu(o, "estado", "offline"),
            Situacao = TextoOu(o, "situacao", "nada"),
            PodeEntrar = Sim(o, "podeEntrar"),
            PodeConvidar = Sim(o, "podeConvidar"),
            PodePedir = Sim(o, "podePedir"),
            Chapeu = SemVazio(Texto(o, "chapeu"), "NoHat"),
            Roupa = SemVazio(Texto(o, "roupa"), "skin_None"),
            Visor = SemVazio(Texto(o, "visor"), "EmptyVisor"),
            Pet = SemVazio(Texto(o, "pet"), "EmptyPet"),
            Banner = SemVazio(Texto(o, "banner"), "NoPlate"),
            Cor = o.TryGetProperty("cor", out var cor) && cor.ValueKind == JsonValueKind.Number && cor.TryGetInt32(out var n) ? n : -1,
        };

        if (o.TryGetProperty("nivel", out var nivel) && nivel.ValueKind == JsonValueKind.Number && nivel.TryGetInt32(out var lvl)) p.Nivel = lvl;
        if (o.TryGetProperty("selo", out var selo) && selo.ValueKind == JsonValueKind.Object)
        {
            // The badge level defaults to "verificado" when absent or empty.
            p.Selo = new Selo { Nivel = TextoOu(selo, "nivel", "verificado"), Bola = Texto(selo, "bola"), V = Texto(selo, "v") };
        }
        return p;
    }

    internal static List<Convite> LerConvites(string corpo)
    {
        var saida = new List<Convite>();
        try
        {
            using var json = JsonDocument.Parse(corpo);
            // A missing or non-array "convites" returns an empty list.
            if (json.RootElement.ValueKind != JsonValueKind.Object || !json.RootElement.TryGetProperty("convites", out var itens) || itens.ValueKind != JsonValueKind.Array) return saida;
            foreach (var item in itens.EnumerateArray())
            {
                string id = Texto(item, "id");
                if (!IdValido.IsMatch(id)) continue;
                saida.Add(new Convite
                {
                    Id = id,
                    De = TextoPuro.De(Texto(item, "de"), 40),
                    ExpiraEmSeg = Math.Clamp(item.TryGetProperty("expiraEmSeg", out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n) ? n : 60, 5, 120),
                    });
                // Checked after adding, so at most 20 invites are returned. Expiry is clamped to
                // 5..120, e.g. 300 gives 120, and a missing value gives 60.
                if (saida.Count >= 20) break;
            }
        }
        catch { }
        return saida;
    }

    /// <summary>
    /// Returns "" when the id is over 64 characters, contains a space or contains the sentinel
    /// case-insensitively, e.g. "hat_nohat" with "NoHat" gives "".
    /// </summary>
    private static string SemVazio(string id, string vazio) =>
        id.Length <= 64 && id.IndexOf(' ') < 0 && id.IndexOf(vazio, StringComparison.OrdinalIgnoreCase) < 0 ? id : "";

    /// <summary>
    /// Gives "" for a non-object element, a missing property or a non-string value.
    /// </summary>
    private static string Texto(JsonElement o, string nome) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static string TextoOu(JsonElement o, string nome, string padrao) => Texto(o, nome) is { Length: > 0 } s ? s : padrao;
    /// <summary>
    /// True only for a JSON true literal; "true" as a string or 1 reads as false.
    /// </summary>
    private static bool Sim(JsonElement o, string nome) => o.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Gives 0 for anything other than an int32 number.
    /// </summary>
    private static int Numero(JsonElement o, string nome) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;

    /// <summary>
    /// 409 answers use the server's reason; every other code maps by number.
    /// </summary>
    internal static string Aviso(Resposta r) => r.Codigo == 409 ? AvisoDoMotivo(r.Motivo) : Aviso(r.Codigo);

    /// <summary>
    /// Unknown or empty reasons fall to the generic message.
    /// </summary>
    internal static string AvisoDoMotivo(string motivo) => motivo switch
    {
        "sala" => "Essa sala não está mais aberta.",
        "mesma-sala" => "Vocês já estão na mesma sala.",
        "em-partida" => "Não dá durante a partida.",
        "fora-do-lobby" => "Entre num lobby do BELREREN BR para convidar.",
        "so-o-host" => "Só o dono da sala convida.",
        "gravacao" => "No modo gravação, entre antes num lobby do BELREREN BR.",
        "voce-bloqueou" => "Desbloqueie essa pessoa antes.",
        "cheio" => "Sua lista está cheia.",
        "voce-mesmo" => "Esse código é o seu.",
        _ => "Não deu agora.",
    };

    /// <summary>
    /// 0 covers failed connections, short-circuits and rejected ids; 401 text comes from SalaApi,
    /// and any unlisted code gets the default message.
    /// </summary>
    internal static string Aviso(int codigo) => codigo switch
    {
        0 => "Sem conexão com o BELREREN BR.",
        400 => "Digite de 2 a 10 letras.",
        401 => SalaApi.Aviso(401),
        403 => "Não deu para fazer isso.",
        404 => "Não achei esse código.",
        409 => "Não deu agora.",
        410 => "Isso não vale mais.",
        429 => "Muitos pedidos. Espere um pouco.",
        _ => "O BELREREN BR não respondeu. Tente de novo.",
    };
}
