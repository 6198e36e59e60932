using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GarroTo.Servidor;

/// <summary>
/// A chave da conta e o núcleo HTTP que as telas do BELREREN BR dividem: o cliente com a chave,
/// a fila de respostas que o Update da AbaSala esvazia, a espera pedida pelo servidor (429) e a
/// pausa depois de uma chave recusada (401).
/// </summary>
internal static class SalaApi
{
    /// <summary>O site das salas. O 001 e o 002 leem por reflexão (GetField).</summary>
    internal const string Site = "https://salas.example";

    private const string Rotas = Site + "/api/mod/";
    private const string UrlDaSala = Rotas + "sala/atual";

    // Sem Retry-After, o 429 segura os pedidos por este tempo.
    private const int EsperaPadraoSeg = 30;
    // Chave recusada (401): ninguém manda nada com ela por este tempo.
    private const int PausaDaRecusaSeg = 60;

    // A chave: só letras, números, '_' e '-', de 16 a 128 — vai num cabeçalho, não pode ter espaço.
    private static readonly Regex FormatoDaChave = new("^[A-Za-z0-9_-]{16,128}$", RegexOptions.Compiled);

    private static volatile string? _chave;
    private static HttpClient? _cliente;
    private static string? _chaveDoCliente;
    private static readonly object _trava = new();
    private static long _esperarAte;   // ticks UTC
    private static long _pausaAte;     // ticks UTC
    private static int _emVoo;         // leituras e gravações da sala lá fora

    /// <summary>Tudo o que volta da rede roda aqui, na thread do jogo (AbaSala.Update esvazia).</summary>
    internal static readonly ConcurrentQueue<Action> Respostas = new();

    /// <summary>A chave em uso agora (o 001 e o 002 leem por reflexão, a cada quadro).</summary>
    internal static string? ChaveDeAgora => _chave;

    internal static bool TemChave => !string.IsNullOrEmpty(_chave);

    /// <summary>O servidor pediu para esperar (429) e o tempo ainda não passou.</summary>
    internal static bool Esperando => DateTime.UtcNow.Ticks < Interlocked.Read(ref _esperarAte);

    /// <summary>A chave foi recusada há pouco: as chamadas respondem 401 sem ir à rede.</summary>
    internal static bool PausaDaRecusa => DateTime.UtcNow.Ticks < Interlocked.Read(ref _pausaAte);

    /// <summary>Uma leitura ou gravação das opções da sala está lá fora.</summary>
    internal static bool Ocupado => Volatile.Read(ref _emVoo) > 0;

    /// <summary>Carrega a chave guardada neste PC, se houver.</summary>
    internal static void PegarChave()
    {
        var guardada = PcCofre.Ler();
        // A chave guardada passa pelo mesmo formato: uma estragada não vale.
        _chave = ChaveValida(guardada) ? guardada!.Trim() : null;
    }

    internal static bool ChaveValida(string? chave) => chave != null && FormatoDaChave.IsMatch(chave.Trim());

    /// <summary>Troca a chave em uso (null tira). A pausa da chave velha não vale para a nova.</summary>
    internal static void TrocarChave(string? chave)
    {
        _chave = string.IsNullOrWhiteSpace(chave) ? null : chave.Trim();
        Interlocked.Exchange(ref _pausaAte, 0);
        Plugin.Registro?.LogInfo(_chave == null ? "[conta] chave tirada deste PC" : "[conta] chave da conta trocada");
    }

    /// <summary>O cliente que manda a chave (Authorization: Bearer); null sem chave. Quem usa não descarta.</summary>
    internal static HttpClient? ClienteSeTiver()
    {
        var chave = _chave;
        if (string.IsNullOrEmpty(chave)) return null;
        lock (_trava)
        {
            // Um cliente por chave: trocou a chave, nasce outro (o velho fica com quem ainda o usa).
            if (_cliente == null || _chaveDoCliente != chave)
            {
                var c = NovoCliente();
                c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", chave);
                _cliente = c;
                _chaveDoCliente = chave;
            }
            return _cliente;
        }
    }

    /// <summary>Um cliente sem a chave, para quem ainda não tem uma; quem pede descarta.</summary>
    internal static HttpClient ClienteSemChave() => NovoCliente();

    private static HttpClient NovoCliente()
    {
        var c = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("BelreRenMods-Servidor/0.5.0");
        return c;
    }

    /// <summary>Toda resposta passa aqui: um 429 segura os pedidos pelo Retry-After.</summary>
    internal static void EsperarSePedir(HttpResponseMessage r)
    {
        if (r.StatusCode != HttpStatusCode.TooManyRequests) return;
        var espera = TimeSpan.FromSeconds(EsperaPadraoSeg);
        var pedido = r.Headers.RetryAfter;
        if (pedido?.Delta is { } d) espera = d;
        else if (pedido?.Date is { } quando) espera = quando - DateTimeOffset.UtcNow;
        // Nem menos de um segundo nem mais de dez minutos.
        if (espera < TimeSpan.FromSeconds(1)) espera = TimeSpan.FromSeconds(1);
        if (espera > TimeSpan.FromMinutes(10)) espera = TimeSpan.FromMinutes(10);
        Interlocked.Exchange(ref _esperarAte, DateTime.UtcNow.Add(espera).Ticks);
    }

    /// <summary>Cada código que voltou, com a chave com que o pedido saiu: 401 nela começa a pausa.</summary>
    internal static void Recusada(int codigo, string? chaveUsada)
    {
        if (codigo != 401 || string.IsNullOrEmpty(chaveUsada) || chaveUsada != _chave) return;
        if (!PausaDaRecusa) Plugin.Registro?.LogWarning("[conta] o servidor recusou a chave deste PC");
        Interlocked.Exchange(ref _pausaAte, DateTime.UtcNow.AddSeconds(PausaDaRecusaSeg).Ticks);
    }

    /// <summary>O texto para o jogador de cada código (-1: resposta que não deu para ler; 0: sem resposta).</summary>
    internal static string Aviso(int codigo) => codigo switch
    {
        -1 => "O servidor respondeu algo que não deu para ler.",
        0 => TemChave ? "Sem resposta do servidor. Tentando de novo..." : "Sem a chave da conta neste PC.",
        400 => "O servidor não aceitou o pedido.",
        401 => "A chave da conta foi recusada. Gere outra em cricribr.com.br e cole em \"Chave da conta\".",
        403 => "Sua conta não pode fazer isso.",
        404 => "O servidor ainda não tem isto.",
        409 => "Só dá para mudar isso no lobby.",
        429 => "Muitos pedidos seguidos. Espere um pouco.",
        >= 500 and < 600 => "O servidor está com problema (" + codigo + "). Tente daqui a pouco.",
        _ => "O servidor respondeu " + codigo + ".",
    };

    /// <summary>O que uma leitura devolveu. Corpo só vem num 200 que deu para ler; quem recebe descarta.</summary>
    internal sealed class Leitura
    {
        internal int Codigo;
        internal JsonDocument? Corpo;
        internal string? Etag;
        internal string? Problema;
    }

    /// <summary>Lê as opções da sala atual (If-None-Match com o etag, se houver).</summary>
    internal static void Ler(string? etag, Action<Leitura> depois)
    {
        Interlocked.Increment(ref _emVoo);
        Pedir(HttpMethod.Get, UrlDaSala, etag, null, l => { Interlocked.Decrement(ref _emVoo); depois(l); });
    }

    /// <summary>
    /// Grava valores da sala: as mudanças (padrao false) ou o padrão das salas de quem é host
    /// (padrao true). A resposta pode trazer "recusas"; o corpo vai como texto.
    /// </summary>
    internal static void Gravar(bool padrao, Dictionary<string, object?> valores, Action<int, string?> depois)
    {
        var corpo = new Dictionary<string, object?> { ["valores"] = valores };
        if (padrao) corpo["padrao"] = true;
        Interlocked.Increment(ref _emVoo);
        Pedir(HttpMethod.Put, UrlDaSala, null, () => JsonSerializer.Serialize(corpo), l =>
        {
            Interlocked.Decrement(ref _emVoo);
            string? texto = l.Corpo == null ? null : l.Corpo.RootElement.GetRawText();
            l.Corpo?.Dispose();
            depois(l.Codigo, texto);
        });
    }

    /// <summary>GET de uma rota do site. Falso se o pedido nem saiu (sem chave, esperando ou na pausa).</summary>
    internal static bool LerRota(string rota, string? etag, Action<Leitura> depois)
    {
        if (!PodeMandar()) return false;
        Pedir(HttpMethod.Get, Rotas + rota, etag, null, depois);
        return true;
    }

    /// <summary>POST de JSON numa rota do site. Falso se o pedido nem saiu.</summary>
    internal static bool MandarRota(string rota, Func<string> json, Action<Leitura> depois)
    {
        if (!PodeMandar()) return false;
        Pedir(HttpMethod.Post, Rotas + rota, null, json, depois);
        return true;
    }

    private static bool PodeMandar() => TemChave && !Esperando && !PausaDaRecusa;

    // O pedido de sempre: sai de outra thread, volta pela fila Respostas com o código da chave usada.
    private static void Pedir(HttpMethod metodo, string url, string? etag, Func<string>? json, Action<Leitura> depois)
    {
        // Sem chave nem sai (401); esperando o servidor, 429; na pausa da recusa, 401.
        if (!TemChave || PausaDaRecusa || Esperando)
        {
            var local = new Leitura { Codigo = Esperando && TemChave && !PausaDaRecusa ? 429 : 401 };
            Respostas.Enqueue(() => depois(local));
            return;
        }
        var usada = ChaveDeAgora;
        _ = Task.Run(async () =>
        {
            var l = new Leitura();
            try
            {
                var cliente = ClienteSeTiver() ?? throw new InvalidOperationException();
                using var pedido = new HttpRequestMessage(metodo, url);
                if (!string.IsNullOrEmpty(etag)) pedido.Headers.TryAddWithoutValidation("If-None-Match", etag);
                if (json != null) pedido.Content = new StringContent(json(), Encoding.UTF8, "application/json");
                using var r = await cliente.SendAsync(pedido).ConfigureAwait(false);
                l.Codigo = (int)r.StatusCode;
                l.Etag = r.Headers.ETag?.ToString();
                EsperarSePedir(r);
                var texto = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (l.Codigo == 200 && texto.Length > 0)
                {
                    try { l.Corpo = JsonDocument.Parse(texto); }
                    catch (JsonException) { l.Codigo = -1; }
                }
                else if (l.Codigo == 400) l.Problema = Problema(texto);
            }
            catch { l.Codigo = 0; l.Corpo?.Dispose(); l.Corpo = null; }
            Respostas.Enqueue(() => { Recusada(l.Codigo, usada); depois(l); });
        });
    }

    // {"motivo": "...", "problema": "texto para o jogador"}
    private static string? Problema(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("problema", out var p)
                && p.ValueKind == JsonValueKind.String)
            {
                var s = TextoPuro.De(p.GetString(), 200);
                return s.Length > 0 ? s : null;
            }
        }
        catch (JsonException) { }
        return null;
    }
}
