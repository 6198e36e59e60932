/*
 * Keeps static state about whether the local player is the Espiao, read from the api's JSON
 * answers. Ler fills Sou, Vivo, the counters and the Mensagens list, and increments Versao after
 * each answer it can read, so callers can detect changes by comparing Versao. Zerar puts
 * everything back to its starting values. Online requires an online game, a key and the expected
 * region, while NaRegiao caches the region check for half a second of unscaled time. Analisar
 * sends its reply through Respondeu together with the value of _nave from the moment of the
 * request.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BepInEx.Logging;
using UnityEngine;

namespace GarroTo.Servidor;

/// <summary>
/// O que a api conta sobre o Espiao — quem e, as analises que ele ganhou,
/// e as mensagens censuradas que chegaram na partida.
/// </summary>
internal static partial class EstadoDoEspiao
{
    private const float NaoEDesta = 25f;
    private const float Descobrir = 1.5f;
    private const float ComPressa = 0.6f;
    private const float Esquecida = 6f;

    private static nint _nave;
    private static float _naveEm;
    private static float _prox;
    private static float _pediuEm;
    private static float _pressaAte;
    private static bool _esperando;
    private static bool _parou;
    private static int _perguntas;
    private static string? _ultimoCorpo;
    private static bool _regiao;
    private static float _proxRegiao;

    private static ManualLogSource Log => Plugin.Registro;

    internal static bool? Sou { get; private set; }
    internal static bool Vivo { get; private set; }
    internal static int Analises { get; private set; }
    internal static int Tasks { get; private set; }
    internal static int FaltamTasks { get; private set; }
    /// <summary>
    /// Increased by every answer Ler understands, whether or not anything actually changed.
    /// </summary>
    internal static int Versao { get; private set; }

    internal static void Pressa(float agora)
    {
        // Sets a deadline rather than adding time, so calling again only pushes the end to 0.5 s
        // after the newest agora.
        _pressaAte = agora + 0.5f;
    }

    internal static int Perguntas => _perguntas;

    private static bool NoFreeplay()
    {
        AmongUsClient cliente = AmongUsClient.Instance;
        return cliente != null && cliente.NetworkMode == NetworkModes.FreePlay;
    }

    private static bool Online()
    {
        AmongUsClient cliente = AmongUsClient.Instance;
        if (cliente == null || cliente.NetworkMode != NetworkModes.OnlineGame)
        {
            return false;
        }
        // Because of short-circuiting, the region is only checked when a key exists.
        return SalaApi.TemChave && NaRegiao();
    }

    internal static bool NaRegiao()
    {
        float agora = Time.unscaledTime;
        // The first call always reads the region, because _proxRegiao starts at 0. For example, a
        // call at 10.0 reads it, a call at 10.3 returns the cached value, and a call at 10.5 reads
        // it again.
        if (agora >= _proxRegiao)
        {
            _proxRegiao = agora + 0.5f;
            bool naRegiao = false;
            if (DestroyableSingleton<ServerManager>.InstanceExists)
            {
                IRegionInfo? regiao = DestroyableSingleton<ServerManager>.Instance.CurrentRegion;
                // The name must match exactly, and a null region counts as outside.
                naRegiao = regiao is not null && regiao.Name == "BelreRen BR";
            }
            _regiao = naRegiao;
        }
        return _regiao;
    }

    private static void Zerar()
    {
        Sou = null;
        Vivo = false;
        FaltamTasks = Tasks = Analises = 0;
        // Uses the same defaults as the field initializers, so a reset state looks like a fresh
        // one.
        TasksPorAnalise = 2;
        Mensagens.Clear();
        _esperando = _parou = false;
        _perguntas = 0;
        _pressaAte = _pediuEm = _prox = 0f;
        _proximaEmSeg = 3f;
    }

    private static void Ler(string corpo)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(corpo);
            JsonElement raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object)
            {
                return;
            }
            bool? antes = Sou;
            // Anything other than a literal true counts as not the Espiao, including a missing
            // field, false or a string. _parou is set only when this flips from true to false.
            if (!(raiz.TryGetProperty("espiao", out JsonElement espiao) && espiao.ValueKind == JsonValueKind.True))
            {
                Sou = false;
                Vivo = false;
                Mensagens.Clear();
                if (antes == true)
                {
                    _parou = true;
                }
                Versao++;
                return;
            }
            Sou = true;
            // Vivo defaults to true and becomes false only when the field is explicitly false.
            Vivo = !(raiz.TryGetProperty("vivo", out JsonElement vivo) && vivo.ValueKind == JsonValueKind.False);
            Analises = Inteiro(raiz, "analises", 0);
            Tasks = Inteiro(raiz, "tasks", 0);
            // Kept at 1 or more. A 0 becomes 1, and a missing value becomes 2.
            TasksPorAnalise = Math.Max(1, Inteiro(raiz, "tasksPorAnalise", 2));
            FaltamTasks = Math.Max(0, Inteiro(raiz, "faltamTasks", 0));
            // A positive integer is clamped to 1..30, so 45 becomes 30. A value of 0, a missing
            // value or 2.5 falls back to 3, because 2.5 fails TryGetInt32.
            _proximaEmSeg = raiz.TryGetProperty("proximaEmSeg", out JsonElement proxima)
                && proxima.ValueKind == JsonValueKind.Number
                && proxima.TryGetInt32(out int segundos) && segundos > 0
                ? Mathf.Clamp(segundos, 1, 30)
                : 3f;
            Mensagens.Clear();
            if (raiz.TryGetProperty("mensagens", out JsonElement lista) && lista.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement m in lista.EnumerateArray())
                {
                    if (m.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    // Entries whose numero is missing or not positive are dropped. A missing
                    // censurada becomes an empty string, but Texto can stay null.
                    int numero = Inteiro(m, "numero", 0);
                    if (numero > 0)
                    {
                        Mensagens.Add(new Mensagem
                        {
                            Numero = numero,
                            Impostor = Inteiro(m, "impostor", 0),
                            Censurada = Texto(m, "censurada") ?? "",
                            Texto = Texto(m, "texto"),
                        });
                    }
                }
            }
            // Sorting keeps entries with duplicate numbers.
            Mensagens.Sort((a, b) => a.Numero.CompareTo(b.Numero));
            if (antes != true)
            {
                Log.LogInfo("[espiao] sou o Espiao (" + _perguntas + "a pergunta): " + Analises + " analise(s), " + Mensagens.Count + " mensagem(ns)");
            }
            Versao++;
        }
        catch (Exception e)
        {
            // A parse failure throws before any state changes, so the previous state stays as it
            // was and only the exception type is logged.
            Log.LogWarning("[espiao] resposta que nao entendi: " + e.GetType().Name);
        }
    }

    private static int Inteiro(JsonElement o, string nome, int padrao)
    {
        // Returns padrao when the field is missing, not a number, or does not fit an Int32, such
        // as 3.5 or 3e10.
        if (!o.TryGetProperty(nome, out JsonElement valor) || valor.ValueKind != JsonValueKind.Number || !valor.TryGetInt32(out int numero))
        {
            return padrao;
        }
        return numero;
    }

    private static string? Texto(JsonElement o, string nome)
    {
        if (!o.TryGetProperty(nome, out JsonElement valor) || valor.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return valor.GetString();
    }

    internal static void Analisar(int numero, Action<int, string?> depois)
    {
        // Captured now so that a later change to _nave doesn't affect how this reply is handled.
        nint n = _nave; // a nave de quando pediu
        FonteDoEspiao.Analisar(numero, (codigo, corpo) =>
            depois(codigo, Respondeu(n, codigo, corpo)));
    }

    internal static int TasksPorAnalise { get; private set; } = 2;
    /// <summary>
    /// Ler clears and refills this list on every answer it understands.
    /// </summary>
    internal static readonly List<Mensagem> Mensagens = new();

    // de quanto em quanto tempo (s) o servidor quer a proxima pergunta
    private static float _proximaEmSeg = 3f;

    internal sealed class Mensagem
    {
        internal int Numero;
        internal int Impostor;
        internal string Censurada = "";
        internal string? Texto;
    }
}
