/*
 * Adds a tab to the game's lobby settings menus that shows the room's server-side options: the
 * host edits them inside the game-settings pane, and other players see read-only cells in the
 * view-settings pane. Each frame, Update drains the queue of finished HTTP replies from
 * SalaApi.Respostas. It polls the room state every 5 s while a panel is open or every 30 s
 * otherwise, and sends a debounced write of only the values that changed. A generation counter
 * makes any read that started before a write or preset change get dropped. Parsed JSON fills
 * static shared state (option list, local values, server snapshot, presets) and marks panels
 * stale, and Garantir rebuilds them from rows cloned from the game's own option prefabs. Room
 * presets use a separate preview, confirm and apply request chain whose replies also come back
 * through the Update queue.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarroTo.Servidor;

// A aba do BELREREN BR no menu do jogo. Só aparece na sala do BELREREN BR e fora da partida.
// Quem é host mexe nas opções da sala pelo próprio menu de configurações do jogo; quem só
// entrou vê as opções como estão, num painel igual ao Ver configurações
internal sealed class AbaSala : MonoBehaviour
{
    /// <summary>
    /// Option definitions from the last successful read, in server order, rebuilt on every 200
    /// response; drawing and group order follow this list.
    /// </summary>
    private static readonly List<OpcaoSala> _opcoes = new();
    /// <summary>
    /// Current value per option id as shown and edited here: bool for toggles, double for numbers,
    /// string for choices; it can differ from _doServidor until the debounced write goes out.
    /// </summary>
    private static readonly Dictionary<string, object?> _valores = new();
    /// <summary>
    /// Taken from the server's "souHost" field; only an explicit JSON true makes this player the
    /// host.
    /// </summary>
    private static bool _souHost;
    /// <summary>
    /// True only after a 200 response whose body parsed as an object; every failed read clears it,
    /// and drawing then shows only the status line.
    /// </summary>
    private static bool _temDados;
    private static bool _semSala;
    /// <summary>
    /// Status text drawn as the first row of both panels; empty when there is nothing to report.
    /// </summary>
    private static string _aviso = "";
    /// <summary>
    /// ETag of the last good read, sent back so the server can answer 304; cleared whenever the
    /// next read must bring the full body.
    /// </summary>
    private static string? _etag;
    /// <summary>
    /// Part of the redraw marker; from the server's "versao" when it is an int, otherwise bumped by
    /// one per read.
    /// </summary>
    private static int _versao;
    /// <summary>
    /// Keys already logged, so each failure reason or exception kind is logged only once.
    /// </summary>
    private static readonly HashSet<string> _avisos = new();

    /// <summary>
    /// Set by MenuDonoAbriu / MenuVerAbriu when the game opens those menus; Garantir clears them
    /// once the menu object is destroyed.
    /// </summary>
    private static GameSettingMenu? _menuDono;
    private static LobbyViewSettingsPane? _menuVer;
    /// <summary>
    /// Built lazily by Garantir the first frame its menu is known.
    /// </summary>
    private static Painel? _painelDono;
    private static Painel? _painelVer;
    /// <summary>
    /// Next Time.unscaledTime at which a room read may start; set to 0 to ask for a read on the
    /// next frame.
    /// </summary>
    private float _proxLeitura;
    /// <summary>
    /// Next time the room check runs; _aqui caches its result between checks.
    /// </summary>
    private float _proxSala;
    private bool _aqui;

    /// <summary>
    /// Cap on options read from one response; later entries are ignored.
    /// </summary>
    private const int MaximoDeOpcoes = 64;
    /// <summary>
    /// Cap on choices read per option; further ones are dropped.
    /// </summary>
    private const int MaximoDeEscolhas = 32;
    /// <summary>
    /// True from sending a debounced write until its callback runs; blocks another write and makes
    /// Recebeu discard incoming reads.
    /// </summary>
    private static bool _gravando;
    // Sobe a cada gravação: leitura que saiu antes dela chega velha e é descartada
    private static int _geracao;

    /// <summary>
    /// Group of options drawn first, under the SALA header.
    /// </summary>
    private const string GrupoSala = "Sala";
    /// <summary>
    /// Group of options drawn only for the creator, split into the LOBBY, QUEM ENTRA, LIVE and
    /// OUTRAS sections.
    /// </summary>
    private const string GrupoCriador = "Criador";
    /// <summary>
    /// Id of the room's current preset from the server's "preset" field; null when absent.
    /// </summary>
    private static string? _presetAtual;
    /// <summary>
    /// Lock for one preset change at a time, set when the preview is requested and released on
    /// reply, cancel or timeout.
    /// </summary>
    private static bool _trocandoPreset;
    private static float _trocandoDesde;
    /// <summary>
    /// Value text of the host's preset row, so a confirmed change can update the label before the
    /// next redraw.
    /// </summary>
    private static TextMeshPro? _valorDoPreset;
    /// <summary>
    /// The open preset confirmation popup, destroyed before a new one opens.
    /// </summary>
    private GameObject? _janelaDoPreset;
    /// <summary>
    /// Cap on presets read from one response.
    /// </summary>
    private const int MaximoDePresets = 12;
    /// <summary>
    /// Width given to header text that TextoSolto turns into wrapped free text.
    /// </summary>
    private const float LarguraDoTextoSolto = 5.6f;
    /// <summary>
    /// Sentence appended to every "só mod" warning built by SoModTexto.
    /// </summary>
    private const string SemRank = " Com ela ligada, a sala não conta pro rank do BELREREN BR.";
    /// <summary>
    /// Endpoint used only by MandarPreset for preset preview and apply requests.
    /// </summary>
    private const string UrlDaSala = "https://sala-do-mod.example/api/mod/sala/atual";

    /// <summary>
    /// Native-pointer constructor the Il2Cpp interop layer uses to create the managed wrapper of
    /// this component.
    /// </summary>
    public AbaSala(IntPtr ptr) : base(ptr) { }

    private static ManualLogSource Log => Plugin.Registro;

    /// <summary>
    /// Called when the host's settings menu opens; the panel and its button are built on the next
    /// Update.
    /// </summary>
    internal static void MenuDonoAbriu(GameSettingMenu m) => _menuDono = m;

    /// <summary>
    /// Called when the view-settings pane opens; a view panel still marked open is closed first,
    /// putting back the game rows it had hidden, so the pane starts on the game's own tab.
    /// </summary>
    internal static void MenuVerAbriu(LobbyViewSettingsPane p)
    {
        _menuVer = p;
        if (_painelVer is {Aberto: true}) Esconder(_painelVer, false);
    }

    /// <summary>
    /// Runs once per frame; queued replies are handled first, so the callbacks change shared state
    /// on the main thread before anything below reads it.
    /// </summary>
    private void Update()
    {
        while (SalaApi.Respostas.TryDequeue(out var acao)) Tentar("resposta", acao);

        var t = Time.unscaledTime;
        // Room check limited to four times a second because it walks the scene and several game
        // singletons; an exception counts as "not in the room".
        if (t >= _proxSala)
        {
            _proxSala = t + 0.25f;
            try { _aqui = NaSalaBelrerenBr(); }
            catch (Exception e) { _aqui = false; Erro("sala", e); }
        }
        var aqui = _aqui;

        // Panels are maintained even outside the room, so Garantir can hide the button and close
        // an open panel when the player leaves.
        if (_menuDono is not null || _painelDono is not null)
            try { Garantir(ref _painelDono, true, aqui); }
            catch (Exception e) { Erro("dono", e); }
        if (_menuVer is not null || _painelVer is not null)
            try { Garantir(ref _painelVer, false, aqui); }
            catch (Exception e) { Erro("ver", e); }

        if (!aqui)
        {
            // Saiu da sala antes da gravação: a mudança não tem mais onde cair
            if (_gravarEm > 0f) { _gravarEm = -1f; _etag = null; }
            // Outside the room only the match-time reads driven by OpcoesDaSalaPublicas may still
            // run.
            TiqueDaPartida(false);
            return;
        }
        TiqueDaPartida(true);

        // Poll interval: 5 s while either panel is open, 30 s otherwise; nothing starts while
        // SalaApi is already busy, so reads never overlap.
        var mostrando = (_painelDono is {Visivel: true}) || (_painelVer is {Visivel: true});
        if (t >= _proxLeitura && !SalaApi.Ocupado)
        {
            _proxLeitura = t + (mostrando ? 5f : 30f);
            // The generation is captured at request time; a reply that comes back after a write or
            // preset change is dropped and _proxLeitura is set to 0, so a fresh read goes out next
            // frame.
            var geracao = _geracao;
            if (SalaApi.TemChave)
                SalaApi.Ler(_etag, l =>
                {
                    if (geracao == _geracao) { Recebeu(l); return; }
                    // Recebeu would have disposed the body; this discarded reply disposes it here.
                    l.Corpo?.Dispose();
                    _proxLeitura = 0f;
                });
        }

        // The debounced write fires 0.6 s after the last click (set in Mudar) and never while
        // another write is outstanding.
        if (_gravarEm > 0f && t >= _gravarEm && !_gravando)
        {
            _gravarEm = -1f;
            // Only options whose value differs from the server snapshot are sent; e.g. flipping a
            // toggle twice within 0.6 s leaves it equal to the snapshot, so nothing is sent at
            // all.
            var mandar = SoOQueMudou();
            if (mandar.Count == 0) return;
            // Snapshot updated before sending, so a second diff made before the reply does not
            // send the same values again.
            foreach (var kv in mandar) _doServidor[kv.Key] = kv.Value;
            _gravando = true;
            SalaApi.Gravar(false, mandar, (codigo, corpo) =>
            {
                _gravando = false;
                // Bumped so any read that left before this write is discarded when it arrives.
                _geracao++;
                Recado(AvisoDaGravacao(codigo, corpo, null));
                // ETag velho, de antes da mudança: a próxima leitura traz o valor que ficou
                _etag = null;
                _proxLeitura = 0f;
                Redesenhar();
            });
        }
    }

    /// <summary>
    /// True only in the online scene, with a lobby present, no ship loaded (so not during a match),
    /// and the current region named "BelreRen BR".
    /// </summary>
    private static bool NaSalaBelrerenBr()
    {
        if (SceneManager.GetActiveScene().name != "OnlineGame") return false;
        if (LobbyBehaviour.Instance == null || ShipStatus.Instance != null) return false;
        if (!ServerManager.InstanceExists) return false;
        var regiao = ServerManager.Instance.CurrentRegion;
        return regiao is not null && regiao.Name == "BelreRen BR";
    }

    /// <summary>
    /// Applies one read reply to the shared state; called only from Update's queue through the
    /// generation-checked callbacks.
    /// </summary>
    private static void Recebeu(SalaApi.Leitura l)
    {
        // Enquanto a gravação está lá fora, ninguém mexe
        if (_gravando || _gravarEm > 0f) { l.Corpo?.Dispose(); return; }

        // 304 means the ETag still matches, so everything already shown stays as it is.
        if (l.Codigo == 304) return;
        // Any other failure drops the data and ETag so the next read is unconditional, and shows
        // SalaApi's message for that status code.
        if (l.Codigo != 200 || l.Corpo is null)
        {
            _temDados = false;
            _etag = null;
            _aviso = SalaApi.Aviso(l.Codigo);
            Redesenhar();
            return;
        }
        // The using block disposes the JsonDocument on every path below, including the early
        // returns.
        using (l.Corpo)
        {
            var raiz = l.Corpo.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object)
            {
                _temDados = false;
                _etag = null;
                _aviso = SalaApi.Aviso(-1);
                Redesenhar();
                return;
            }
            // The ETag is kept only once the body has parsed as an object.
            _etag = l.Etag;
            // An explicit "sala": null is handled apart from a missing field; a missing one goes
            // on to read the options.
            if (raiz.TryGetProperty("sala", out var sala) && sala.ValueKind == JsonValueKind.Null)
            {
                // O servidor ainda não vê este aparelho numa sala: o que ficou da anterior
                // não vale mais
                _semSala = true;
                // The public copy of the options is cleared too, so match-time readers stop seeing
                // the previous room.
                OpcoesDaSalaPublicas.Esquecer();
                _temDados = false;
                _aviso = "Esperando o servidor ver você nesta sala...";
                Redesenhar();
                return;
            }
            _semSala = false;
            // E.g. with _versao 7 and no usable "versao", it becomes 8, so the marker changes and
            // the panel still redraws.
            _versao = raiz.TryGetProperty("versao", out var vs) && vs.ValueKind == JsonValueKind.Number && vs.TryGetInt32(out var n)
                ? n : _versao + 1;
            _souHost = raiz.TryGetProperty("souHost", out var h) && h.ValueKind == JsonValueKind.True;

            // List rebuilt from scratch on every read, so options the server stops sending
            // disappear.
            _opcoes.Clear();
            if (raiz.TryGetProperty("opcoes", out var lista) && lista.ValueKind == JsonValueKind.Array)
                foreach (var o in lista.EnumerateArray())
                {
                    // At most 64 options are read. An id longer than 64 characters, or empty, is
                    // skipped.
                    if (_opcoes.Count >= MaximoDeOpcoes) break;
                    if (o.ValueKind != JsonValueKind.Object) continue;
                    // Entries that are not objects are skipped before LerOpcao reads them.
                    var op = LerOpcao(o);
                    if (op.Id.Length > 0 && op.Id.Length <= 64) _opcoes.Add(op);
                }

            // Values replaced wholesale from the "valores" object; each JSON value goes through
            // Valor, so numbers arrive as double.
            _valores.Clear();
            if (raiz.TryGetProperty("valores", out var vals) && vals.ValueKind == JsonValueKind.Object)
                foreach (var v in vals.EnumerateObject())
                    _valores[v.Name] = Valor(v.Value);
            // The snapshot is taken before defaults are filled in below, so an option the server
            // left out counts as changed and goes out with the host's next write.
            _doServidor.Clear();
            foreach (var kv in _valores) _doServidor[kv.Key] = kv.Value;
            // Opção que o servidor não devolveu vira o primeiro valor conhecido dela
            foreach (var o in _opcoes)
                if (!_valores.ContainsKey(o.Id))
                    _valores[o.Id] = o.Tipo switch
                    {
                        "liga" => false,
                        "numero" => o.Min,
                        _ => o.Escolhas.Count > 0 ? o.Escolhas[0].Key : "",
                    };

            // Presets come from the same body, so they always match the options just read.
            LerPresets(raiz);
            _temDados = true;
            // The server snapshot, not the locally edited values, is what OpcoesDaSalaPublicas
            // keeps.
            OpcoesDaSalaPublicas.Guardar(_doServidor);
            // A room with an empty option list still counts as having data; only the notice
            // changes.
            _aviso = _opcoes.Count == 0 ? "Esta sala não tem opções do BELREREN BR." : "";
            Redesenhar();
        }
    }

    // Leitura da sala também durante a partida, quando as opções públicas pedem
    private void TiqueDaPartida(bool aqui)
    {
        if (!OpcoesDaSalaPublicas.HoraDeLer(aqui, Time.unscaledTime) || !SalaApi.TemChave || SalaApi.Ocupado) return;
        var geracao = _geracao;
        SalaApi.Ler(null, l =>
        {
            if (geracao == _geracao) { Recebeu(l); return; }
            l.Corpo?.Dispose();
        });
    }

    /// <summary>
    /// Builds one option from its JSON object: missing strings become "", "pode" disables only when
    /// it is explicitly false, and "soMod" enables only when it is explicitly true; Min, Max and
    /// Passo keep 0, 100 and 1 unless numeric values come.
    /// </summary>
    private static OpcaoSala LerOpcao(JsonElement o)
    {
        var op = new OpcaoSala
        {
            Id = Texto(o, "id"),
            // O título vai pra tela sem o jogo filtrar nada, e vem da internet
            Nome = TextoPuro.De(Texto(o, "nome"), 60),
            Tipo = Texto(o, "tipo"),
            Motivo = Texto(o, "motivo"),
            Grupo = TextoPuro.De(Texto(o, "grupo"), 24),
            Pode = !(o.TryGetProperty("pode", out var pode) && pode.ValueKind == JsonValueKind.False),
            SoMod = o.TryGetProperty("soMod", out var sm) && sm.ValueKind == JsonValueKind.True,
        };
        if (o.TryGetProperty("min", out var mn) && mn.ValueKind == JsonValueKind.Number) op.Min = mn.GetDouble();
        if (o.TryGetProperty("max", out var mx) && mx.ValueKind == JsonValueKind.Number) op.Max = mx.GetDouble();
        // A zero or negative step is ignored, so Mudar always moves by a positive amount.
        if (o.TryGetProperty("passo", out var ps) && ps.ValueKind == JsonValueKind.Number && ps.GetDouble() > 0) op.Passo = ps.GetDouble();
        if (o.TryGetProperty("escolhas", out var es) && es.ValueKind == JsonValueKind.Array)
            foreach (var e in es.EnumerateArray())
            {
                // Choices past the cap are dropped; choice ids are taken as they come, and an
                // entry that is not an object yields an empty id and name.
                if (op.Escolhas.Count >= MaximoDeEscolhas) break;
                op.Escolhas.Add(new KeyValuePair<string, string>(Texto(e, "id"),
                    TextoPuro.De(Texto(e, "nome"), 60)));
            }
        return op;
    }

    /// <summary>
    /// Returns v only when it is a finite double; null, strings, bools, NaN and infinities fall
    /// back to padrao.
    /// </summary>
    private static double Numero(object? v, double padrao) =>
        v is double d && !double.IsNaN(d) && !double.IsInfinity(d) ? d : padrao;

    /// <summary>
    /// Returns "" when the element is not an object, lacks the property, or holds a non-string, so
    /// callers never get null.
    /// </summary>
    private static string Texto(JsonElement o, string nome)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(nome, out var v) || v.ValueKind != JsonValueKind.String) return "";
        return v.GetString()!;
    }

    /// <summary>
    /// Every JSON number becomes a double, so Numero and the Equals checks in SoOQueMudou compare
    /// double with double; arrays, objects and null become null.
    /// </summary>
    private static object? Valor(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => v.GetDouble(),
        JsonValueKind.String => v.GetString(),
        _ => null,
    };

    /// <summary>
    /// Text for the value cell: toggles show Sim/Não, numbers up to two decimals with a comma,
    /// choices their display name.
    /// </summary>
    private static string Mostrar(OpcaoSala o)
    {
        _valores.TryGetValue(o.Id, out var v);
        switch (o.Tipo)
        {
            case "liga":
                return (v is bool b && b) ? "Sim" : "Não";
            case "numero":
                var n = Numero(v, o.Min);
                // E.g. 0.05 becomes "0,05", 3.0 becomes "3", and 2.125 becomes "2,13".
                return n.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
            default:
                foreach (var e in o.Escolhas)
                    if (Equals(e.Key, v as string)) return e.Value;
                // A value that matches no choice is shown raw; the special "mod" value gets its
                // own label.
                var texto = v as string ?? "";
                return texto == "mod" ? "No BelreRen CC" : TextoPuro.De(texto, 24);
        }
    }

    /// <summary>
    /// Host-side edit of one option; sentido is -1 or +1 from the minus and plus buttons, and
    /// non-hosts or read-only options do nothing.
    /// </summary>
    private void Mudar(OpcaoSala o, int sentido)
    {
        if (!_souHost || !o.Pode) return;
        _valores.TryGetValue(o.Id, out var v);

        // Só Mod: ligar vira um aviso primeiro, com quantas pessoas sem mod vão ser
        // expulsas. Desligar entra direto
        if (o.Tipo == "liga" && o.SoMod && v is not true)
        {
            // Turning on a "só mod" toggle goes through SoModNoJogo instead of the debounced
            // write; its callback forces a full read under a new generation so the result shows.
            SoModNoJogo.Ligar(o.Id, () => { _etag = null; _proxLeitura = 0f; _geracao++; Redesenhar(); });
            return;
        }
        switch (o.Tipo)
        {
            case "liga":
                // A missing or non-bool value counts as off, so the first click turns it on.
                _valores[o.Id] = !(v is true);
                break;
            case "numero":
                // E.g. step 0.05 from 0.15 gives 0.2 after rounding to three decimals, then
                // clamped to [Min, Max]; at Max another plus leaves it at Max.
                var n = Numero(v, o.Min);
                // Passo 0,05 é coisa de decimal: some o erro de ponto flutuante antes de travar
                _valores[o.Id] = Math.Max(o.Min, Math.Min(o.Max, Math.Round((n + sentido * o.Passo) * 1000) / 1000));
                break;
            default:
                // An option with no choices has nothing to cycle through.
                if (o.Escolhas.Count == 0) return;
                var atual = o.Escolhas.FindIndex(e => Equals(e.Key, v as string));
                // An unknown current value jumps to the first choice whatever the direction;
                // otherwise it wraps: with three choices, index 0 minus one gives ((-1 % 3) + 3) %
                // 3 = 2.
                atual = atual < 0 ? 0 : atual + sentido;
                atual = ((atual % o.Escolhas.Count) + o.Escolhas.Count) % o.Escolhas.Count;
                _valores[o.Id] = o.Escolhas[atual].Key;
                break;
        }
        // Não grava na hora: os cliques seguidos viram uma gravação só
        _gravarEm = Time.unscaledTime + 0.6f;
        // Only the value texts and checkmarks are refreshed; the rows are not rebuilt.
        AtualizarValores();
    }

    /// <summary>
    /// Changed values for the debounced write: only editable options that have a local value,
    /// compared by Equals against the snapshot; an option the snapshot lacks compares with null, so
    /// any non-null value counts as changed.
    /// </summary>
    private static Dictionary<string, object?> SoOQueMudou()
    {
        var mudou = new Dictionary<string, object?>();
        foreach (var o in _opcoes)
        {
            if (!o.Pode || !_valores.TryGetValue(o.Id, out var atual)) continue;
            _doServidor.TryGetValue(o.Id, out var antes);
            if (!Equals(antes, atual)) mudou[o.Id] = atual;
        }
        return mudou;
    }

    /// <summary>
    /// Full current set for "save as default": toggles and numbers always go in, choice values only
    /// when they match one of that option's choices.
    /// </summary>
    private static Dictionary<string, object?> ParaOPadrao()
    {
        var conta = new Dictionary<string, object?>();
        foreach (var o in _opcoes)
        {
            if (!o.Pode || !_valores.TryGetValue(o.Id, out var v)) continue;
            if (o.Tipo == "liga" || o.Tipo == "numero" ||
                o.Escolhas.FindIndex(e => Equals(e.Key, v as string)) >= 0)
                conta[o.Id] = v;
        }
        return conta;
    }

    /// <summary>
    /// Shows the text in the HUD notifier; null or empty text shows nothing.
    /// </summary>
    private static void Recado(string? texto)
    {
        // Fora da sala a notificação não tem onde cair
        if (!string.IsNullOrEmpty(texto) && DestroyableSingleton<HudManager>.InstanceExists)
            DestroyableSingleton<HudManager>.Instance.Notifier.AddDisconnectMessage(texto);
    }

    // O servidor grava o que pode e devolve em "recusas" as opções que não aceitou:
    // sem esse aviso o dono achava que tinha salvado tudo
    private static string? AvisoDaGravacao(int codigo, string? corpo, string? certo)
    {
        // Any status other than 200 or 204 gets SalaApi's message; a success without a body
        // returns certo, which is null for the debounced write, so nothing is shown.
        if (codigo != 200 && codigo != 204) return SalaApi.Aviso(codigo);
        if (string.IsNullOrEmpty(corpo)) return certo;
        // A body that is not valid JSON, or whose root is not an object, falls back to certo
        // through the catch.
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            if (!doc.RootElement.TryGetProperty("recusas", out var recusas) || recusas.ValueKind != JsonValueKind.Array || recusas.GetArrayLength() == 0)
                return certo;
            var nomes = new List<string>();
            foreach (var r in recusas.EnumerateArray())
            {
                // Names capped at four: five or more refusals show four names followed by "e
                // outras".
                if (nomes.Count >= 4) { nomes.Add("e outras"); break; }
                var id = Texto(r, "id");
                var o = _opcoes.Find(x => x.Id == id);
                // The option's display name when it is still in the list, otherwise the refused id
                // run through TextoPuro.De.
                nomes.Add(o is not null ? o.Nome : TextoPuro.De(id, 24));
            }
            return "Salvo, menos: " + string.Join(", ", nomes) + ".";
        }
        catch { return certo; }
    }

    // Manda a conta atual (e não só o que mudou) como padrão das salas de quem é host
    private void SalvarPadrao()
    {
        // Nothing happens before the first good read; the true flag to SalaApi.Gravar marks this
        // as the host's default rather than a room change.
        if (!_temDados) return;
        SalaApi.Gravar(true, ParaOPadrao(), (codigo, corpo) =>
            Recado(AvisoDaGravacao(codigo, corpo, "Salvo como padrão das suas salas.")));
    }

    /// <summary>
    /// Sets the marker to -2 so that, unless the marker happens to equal -2, Garantir redraws each
    /// visible panel on the next frame.
    /// </summary>
    private static void Redesenhar()
    {
        if (_painelDono is not null) _painelDono.Desenhado = -2;
        if (_painelVer is not null) _painelVer.Desenhado = -2;
    }

    // ------------------------------------------------------------------ painel

    // Os menus do jogo somem e voltam: reencontra os dois a cada volta, normalmente não
    // faz nada
    private void Garantir(ref Painel? painel, bool dono, bool aqui)
    {
        // Unity's == null also catches destroyed objects; a closed menu drops both its panel and
        // its reference until the game opens it again.
        Component? menu = dono ? _menuDono : _menuVer;
        if (menu == null || menu.gameObject == null)
        {
            painel = null;
            if (dono) _menuDono = null; else _menuVer = null;
            return;
        }
        // A missing panel, or one whose button was destroyed with its menu, is rebuilt; if
        // building fails it is tried again next frame.
        if (painel is null || painel.Botao == null)
        {
            painel = dono ? MontarDono(_menuDono!) : MontarVer(_menuVer!);
            if (painel is null) return;
        }
        // The tab button is shown only in the room; leaving also closes an open panel and restores
        // the game's rows.
        if (painel.Botao!.activeSelf != aqui) painel.Botao.SetActive(aqui);
        if (!aqui) { if (painel.Visivel) Esconder(painel, dono); return; }

        // Host-only layout steps run every frame but return early once done for the current menu
        // or tab instance.
        if (dono) { AjustarColuna(_menuDono!, painel); LinhaDePredefinicao(_menuDono!); }
        if (dono) ArrumarQoL(_menuDono!, painel);
        // Sem dados a marca do desenho muda de faixa, pra acender de novo na primeira
        // leitura que der certo
        if (painel.Visivel && painel.Desenhado != _versao + (_temDados ? 0 : 100000) + _aviso.GetHashCode())
            Desenhar(painel);
        // The view panel is checked every frame while open, because the game can rebuild its list
        // underneath it.
        if (!dono && painel.Visivel) SegurarOVer(painel);
    }

    /// <summary>
    /// Throttle for ArrumarQoL, which searches the whole menu hierarchy.
    /// </summary>
    private float _proxQoL;
    /// <summary>
    /// The AVANCADO button already arranged; the row is laid out once per instance of that button.
    /// </summary>
    private Transform? _filaDoAvancado;

    // Põe AVANCADO, MODS e o botão do BELREREN BR lado a lado na fileira de baixo
    private void ArrumarQoL(GameSettingMenu m, Painel p)
    {
        // Runs at most every 0.4 s.
        if (Time.unscaledTime < _proxQoL) return;
        _proxQoL = Time.unscaledTime + 0.4f;
        // Every pass hides the non-sliced sprites on buttons named "BelreRen_Botao", so new copies
        // of them are caught as they appear.
        foreach (var passivo in m.GetComponentsInChildren<PassiveButton>(true))
        {
            if (passivo == null || passivo.name != "BelreRen_Botao") continue;
            foreach (var rend in passivo.GetComponentsInChildren<SpriteRenderer>(true))
                if (rend != null && rend.drawMode != SpriteDrawMode.Sliced && rend.enabled)
                    rend.enabled = false;
        }

        var avancado = m.transform.Find("BelreRen_AVANCADO");
        var mod = m.transform.Find("BelreRen_MODS");
        // Needs both sibling buttons found by name and the roles button for measurements; nothing
        // is done if the same AVANCADO instance was already arranged.
        if (avancado == null || mod == null
            || avancado == _filaDoAvancado || m.RoleSettingsButton == null) return;
        _filaDoAvancado = avancado;
        // Three equal widths from the full row width less two gaps; e.g. with the 2.76 fallback,
        // (2.76 - 0.1) / 3 ≈ 0.887 each, with centers at xBase - 0.937, xBase and xBase + 0.937.
        var lado = (LarguraCheia(m.RoleSettingsButton.gameObject) - 2 * FolgaDaFileira) / 3f;
        var xBase = m.RoleSettingsButton.transform.localPosition.x;
        var y = p.Botao!.transform.localPosition.y;
        var letra = 0f;
        // Font size from AVANCADO's text reduced to 82%; when it has several texts, the last one
        // found sets it.
        foreach (var t in avancado.GetComponentsInChildren<TextMeshPro>(true))
            if (t != null) letra = t.fontSize * 0.82f;
        Encolher(avancado, lado, xBase - lado - FolgaDaFileira, y, letra);
        Encolher(mod, lado, xBase, y, letra);
        Encolher(p.Botao!.transform, lado, xBase + lado + FolgaDaFileira, y, letra);
        Log.LogInfo("[sala] fileira do PC: AVANCADO, MODS e BELREREN BR lado a lado");
    }

    // Folga entre um botão da fileira e o do lado
    private const float FolgaDaFileira = 0.05f;

    // Largura inteira do botão, pelo desenho fatiado dele
    private static float LarguraCheia(GameObject go)
    {
        // First sliced sprite wider than 0.5 gives the width, times the object's scale; 2.76 is
        // used when none is found.
        foreach (var rend in go.GetComponentsInChildren<SpriteRenderer>(true))
            if (rend != null && rend.drawMode == SpriteDrawMode.Sliced && rend.size.x > 0.5f)
                return rend.size.x * go.transform.localScale.x;
        return 2.76f;
    }

    // Encolhe o botão mudando só o tamanho do desenho, da área de clique e do texto,
    // nunca a escala
    private static void Encolher(Transform b, float largura, float x, float y, float letra)
    {
        // Moves the button to (x, y) while keeping its z.
        var p = b.localPosition;
        b.localPosition = new Vector3(x, y, p.z);
        // Sizes are local, so dividing by the scale gives the wanted visible width; e.g. scale 0.5
        // and width 0.887 set a sprite width of 1.774; a near-zero scale is treated as 1.
        var esc = Mathf.Abs(b.localScale.x) < 0.0001f ? 1f : b.localScale.x;
        foreach (var rend in b.GetComponentsInChildren<SpriteRenderer>(true))
            if (rend != null && rend.drawMode == SpriteDrawMode.Sliced)
                rend.size = new Vector2(largura / esc, rend.size.y);
        foreach (var col in b.GetComponentsInChildren<BoxCollider2D>(true))
            if (col != null)
            {
                col.size = new Vector2(largura / esc, col.size.y);
                // Offset reset so the click area stays centered under the new width.
                col.offset = Vector2.zero;
            }
        foreach (var t in b.GetComponentsInChildren<TextMeshPro>(true))
        {
            if (t == null) continue;
            // Auto-size and wrapping off, and text centered at x 0, so the label fits the narrower
            // button on one line.
            t.enableAutoSizing = false;
            if (letra > 0f) t.fontSize = letra;
            t.enableWordWrapping = false;
            t.alignment = TextAlignmentOptions.Center;
            var lp = t.transform.localPosition;
            t.transform.localPosition = new Vector3(0, lp.y, lp.z);
            t.rectTransform.sizeDelta = new Vector2(largura / esc, t.rectTransform.sizeDelta.y);
        }
    }

    // A coluna do dono fica sem o botão de Presets: CONFIGURAÇÕES DO JOGO sobe pro lugar
    // dele, as de função sobem um degrau e o BELREREN BR entra no último
    private GameSettingMenu? _colunaAjustada;
    /// <summary>
    /// Runs once per menu instance: moves the three game buttons and ours as the preceding comment
    /// describes, then hides the presets button.
    /// </summary>
    private void AjustarColuna(GameSettingMenu m, Painel p)
    {
        if (_colunaAjustada == m) return;
        var presets = m.GamePresetsButton;
        var jogo = m.GameSettingsButton;
        var funcoes = m.RoleSettingsButton;
        if (presets == null || jogo == null || funcoes == null || p.Botao == null) return;
        _colunaAjustada = m;

        // Positions are read before any move, because each button takes another button's old slot.
        var posJogo0 = jogo.transform.localPosition;
        var posFuncoes0 = funcoes.transform.localPosition;
        jogo.transform.localPosition = presets.transform.localPosition;
        funcoes.transform.localPosition = posJogo0;
        p.Botao!.transform.localPosition = posFuncoes0;
        presets.gameObject.SetActive(false);
        // Se a aba de presets estava aberta, volta pra de jogo
        if (m.PresetsTab != null && m.PresetsTab.gameObject.activeSelf)
            m.ChangeTab(1, false);
    }

    /// <summary>
    /// Localized text from the game's TranslationController, with no format arguments.
    /// </summary>
    private static string Frase(StringNames nome) =>
        DestroyableSingleton<TranslationController>.Instance.GetString(nome, new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Object>(0));

    // Primeira opção nas configurações do jogo, no lugar da aba de Presets que saiu: a
    // predefinição das regras, com o mesmo popup de confirmar do jogo
    private GameOptionsMenu? _predefNoMenu;
    /// <summary>
    /// Value text of the inserted preset row; null when no row was added to the current tab.
    /// </summary>
    private TextMeshPro? _predefValor;
    private float _proxPredef;
    /// <summary>
    /// Parallel arrays: the preset at index i is shown with the name at the same index of
    /// NomesDasPredefinicoes.
    /// </summary>
    private static readonly AmongUs.GameOptions.RulesPresets[] Predefinicoes = new[]
    {
        (AmongUs.GameOptions.RulesPresets)0,
        (AmongUs.GameOptions.RulesPresets)1,
        (AmongUs.GameOptions.RulesPresets)2,
    };
    private static readonly StringNames[] NomesDasPredefinicoes = new[]
    {
        (StringNames)3291,
        (StringNames)3292,
        (StringNames)3295,
    };

    /// <summary>
    /// A current preset that is not in the array gets a separate name from the translation table.
    /// </summary>
    private static string NomeDaPredefinicaoAtual()
    {
        var i = Array.IndexOf(Predefinicoes, GameOptionsManager.Instance.CurrentGameOptions.RulesPreset);
        return Frase(i >= 0 ? NomesDasPredefinicoes[i] : (StringNames)3293);
    }

    /// <summary>
    /// Host-only row added once per game-settings tab instance; after that it only refreshes the
    /// shown value every 0.25 s.
    /// </summary>
    private void LinhaDePredefinicao(GameSettingMenu m)
    {
        var tab = m.GameSettingsTab;
        if (tab == null || tab.Children is null || tab.Children.Count == 0) return;

        // The tab is recorded before the early returns, so a tab in another game mode or without
        // templates is not tried again.
        if (_predefNoMenu != tab)
        {
            _predefNoMenu = tab;
            _predefValor = null;
            if (GameOptionsManager.Instance.CurrentGameOptions.GameMode != AmongUs.GameOptions.GameModes.Normal) return;

            // The first StringOption child serves as the template for the new row.
            StringOption? modelo = null;
            var filhos = tab.Children.GetEnumerator();
            while (filhos.MoveNext())
            {
                modelo = filhos.Current.TryCast<StringOption>();
                if (modelo != null) break;
            }
            // topo is the highest category header in the list; without it or a template there is
            // nowhere to place the row.
            var topo = float.MinValue;
            var lista = tab.settingsContainer;
            for (var i = 0; i < lista.childCount; i++)
                if (lista.GetChild(i).GetComponent<CategoryHeaderMasked>() != null)
                    topo = Mathf.Max(topo, lista.GetChild(i).localPosition.y);
            if (modelo == null || topo == float.MinValue) return;

            // Abre espaço: tudo do primeiro cabeçalho pra baixo desce uma linha
            var passo = GameOptionsMenu.SPACING_Y;
            // Everything at or below the top header (within 0.01) moves down one row, freeing the
            // header's old slot for the new row.
            for (var i = 0; i < lista.childCount; i++)
            {
                var filho = lista.GetChild(i);
                if (filho.localPosition.y <= topo + 0.01f)
                    filho.localPosition += new Vector3(0f, -passo, 0f);
            }
            // Parts are read from the clone and then its StringOption component is destroyed, so
            // the game's option logic does not drive the row while its texts and buttons stay.
            var linha = UnityEngine.Object.Instantiate(modelo, lista);
            linha.name = "BelreRenBrPredefinicao";
            linha.transform.localPosition = new Vector3(modelo.transform.localPosition.x, topo, modelo.transform.localPosition.z);
            var titulo = linha.TitleText;
            _predefValor = linha.ValueText;
            var menos = linha.MinusBtn;
            var mais = linha.PlusBtn;
            UnityEngine.Object.DestroyImmediate(linha);
            // Translators removed so the game does not overwrite the new title.
            foreach (var txt in titulo.transform.parent.GetComponentsInChildren<TextTranslatorTMP>(true))
                UnityEngine.Object.DestroyImmediate(txt);
            titulo.text = Frase((StringNames)3288);
            Ligar(menos, () => PedirPredefinicao(tab, -1));
            Ligar(mais, () => PedirPredefinicao(tab, 1));
            // The scroll range grows by the one row added.
            tab.scrollBar.SetYBoundsMax(tab.scrollBar.ContentYBounds.max + passo);
        }

        if (_predefValor == null || Time.unscaledTime < _proxPredef) return;
        _proxPredef = Time.unscaledTime + 0.25f;
        var nome = NomeDaPredefinicaoAtual();
        if (_predefValor.text != nome) _predefValor.text = nome;
    }

    // Gira a predefinição e pede confirmação antes de aplicar
    private void PedirPredefinicao(GameOptionsMenu tab, int sentido)
    {
        // Wraps through the presets; an unknown current one starts at the first for plus or the
        // last for minus; e.g. with three, index 2 plus one gives 0.
        var i = Array.IndexOf(Predefinicoes, GameOptionsManager.Instance.CurrentGameOptions.RulesPreset);
        i = i < 0 ? (sentido > 0 ? 0 : Predefinicoes.Length - 1)
            : ((i + sentido) % Predefinicoes.Length + Predefinicoes.Length) % Predefinicoes.Length;
        var escolhida = Predefinicoes[i];
        GameObject? popup = null;
        // The closures read popup when clicked, after this assignment has run; confirming destroys
        // the popup and applies the choice, cancelling only destroys it.
        popup = AmigosBelrerenBr.NovoPopup("BelreRenBrPredefinicaoPopup", Frase((StringNames)3378),
            () => {
                if (popup != null) UnityEngine.Object.Destroy(popup);
                if (tab != null) tab.ClickPresetButton(escolhida);
            },
            Frase((StringNames)3379), () => { if (popup != null) UnityEngine.Object.Destroy(popup); },
            out var textoDoPopup);
        // When no popup could be made, the choice is applied straight away without confirmation.
        if (popup == null) { tab.ClickPresetButton(escolhida); return; }
        textoDoPopup.text = Frase(NomesDasPredefinicoes[i]) + "\n" + Frase((StringNames)3377);
        popup.SetActive(true);
    }

    /// <summary>
    /// Builds the host panel; its rows are drawn into the game-settings list, which Origem points
    /// to.
    /// </summary>
    private Painel? MontarDono(GameSettingMenu m)
    {
        var p = new Painel {Dono = true};
        var tab = m.GameSettingsTab;
        if (tab == null || m.RoleSettingsButton == null || m.GameSettingsButton == null)
            return Falha("menu do dono sem as pecas esperadas");

        // Uma cópia do botão "Configurações de função", um degrau abaixo dele
        p.Botao = CopiarBotao(m.RoleSettingsButton.gameObject, m.GameSettingsButton.transform,
            "BelreRenBrAba", () => Mostrar(p, dono: true));
        p.Origem = tab.settingsContainer;

        // Trocou de aba: o painel some primeiro
        foreach (var b in new[] {m.GamePresetsButton, m.GameSettingsButton, m.RoleSettingsButton})
            if (b != null) b.OnClick.AddListener((System.Action)(() => Esconder(p, dono: true)));

        Log.LogInfo("[sala] aba BELREREN BR no computador do lobby (dono)");
        return p;
    }

    /// <summary>
    /// Builds the view panel, with a hidden container of its own inside the pane's list that holds
    /// our cells.
    /// </summary>
    private Painel? MontarVer(LobbyViewSettingsPane v)
    {
        var p = new Painel {Dono = false};
        if (v.rolesTabButton == null || v.taskTabButton == null
            || v.settingsContainer == null)
            return Falha("painel de ver sem as pecas esperadas");

        p.Botao = CopiarBotao(v.rolesTabButton.gameObject, v.taskTabButton.transform,
            "BelreRenBrAbaVer", () => Mostrar(p, dono: false));

        // O painel mora na lista do próprio Ver configurações pra herdar a máscara e a
        // escala dela
        p.Origem = v.settingsContainer;
        p.Conteudo = ConteudoNaLista(p.Origem, "BelreRenBrConteudoVer");

        // Trocou de aba: esconde na hora
        foreach (var b in new[] {v.taskTabButton, v.rolesTabButton})
            if (b != null) b.OnClick.AddListener((System.Action)(() => Esconder(p, dono: false)));

        Log.LogInfo("[sala] aba BELREREN BR em Ver configuracoes");
        return p;
    }

    /// <summary>
    /// Logs each reason once and returns null, so Garantir keeps retrying each frame without
    /// flooding the log.
    /// </summary>
    private static Painel? Falha(string motivo)
    {
        // Sem isto não dava pra saber por que o botão não apareceu
        if (_avisos.Add(motivo)) Log.LogWarning("[sala] " + motivo);
        return null;
    }

    // Cópia do botão-aba do jogo, um degrau depois do modelo, sem tradução automática e
    // com o clique trocado
    private static GameObject CopiarBotao(GameObject modelo, Transform anterior,
        string nome, System.Action clique)
    {
        // Same parent as the model, placed one more step away: e.g. model at y -1.0 and previous
        // at y -0.5 put the copy at y -1.5.
        var c = UnityEngine.Object.Instantiate(modelo, modelo.transform.parent);
        c.name = nome;
        var d = modelo.transform.localPosition - anterior.localPosition;
        c.transform.localPosition = modelo.transform.localPosition + d;
        foreach (var txt in c.GetComponentsInChildren<TextTranslatorTMP>(true))
            UnityEngine.Object.DestroyImmediate(txt);
        // AspectPosition components are removed so they cannot move the copy back.
        foreach (var fit in c.GetComponentsInChildren<AspectPosition>(true))
            UnityEngine.Object.DestroyImmediate(fit);
        foreach (var t in c.GetComponentsInChildren<TextMeshPro>(true))
            t.text = "BELREREN BR";
        var pb = c.GetComponent<PassiveButton>();
        if (pb != null)
        {
            // A new click event replaces the listeners copied from the model instead of adding to
            // them.
            pb.OnClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            pb.OnClick.AddListener(clique);
            pb.SelectButton(false);
        }
        // Created hidden; Garantir shows it only while in the room.
        c.SetActive(false);
        return c;
    }

    /// <summary>
    /// Empty container with identity transform and the list's layer, inactive until the panel
    /// opens.
    /// </summary>
    private static GameObject ConteudoNaLista(Transform lista, string nome)
    {
        var caixa = new GameObject(nome);
        caixa.transform.SetParent(lista, false);
        caixa.transform.localPosition = Vector3.zero;
        caixa.transform.localRotation = Quaternion.identity;
        caixa.transform.localScale = Vector3.one;
        caixa.layer = lista.gameObject.layer;
        caixa.SetActive(false);
        return caixa;
    }

    /// <summary>
    /// Opens a panel: for the host, the other tabs go away and the game-settings tab shows; the
    /// game's rows are stashed only on the first open, so a second click does not stash our own
    /// rows.
    /// </summary>
    private void Mostrar(Painel p, bool dono)
    {
        try
        {
            if (dono)
            {
                // O painel mora na aba de configurações do jogo: some com as outras abas
                var menu = _menuDono!;
                if (menu.RoleSettingsTab != null) menu.RoleSettingsTab.gameObject.SetActive(false);
                if (menu.PresetsTab != null) menu.PresetsTab.gameObject.SetActive(false);
                menu.GameSettingsTab.gameObject.SetActive(true);
                if (!p.Aberto) GuardarOJogo(p, menu.GameSettingsTab);
            }
            else
            {
                if (!p.Aberto) GuardarOVer(p);
                p.Conteudo!.SetActive(true);
            }
            p.Aberto = true;
            MarcarAba(p, dono);
            // Marker forced stale so Desenhar builds from scratch.
            p.Desenhado = -2;
            _proxLeitura = 0f; // Se a chave já estava lá, lê na hora em vez de esperar o ciclo
            Desenhar(p);
        }
        catch (Exception e) { Erro("mostrar", e); }
    }

    // Marca o botão do BELREREN BR como selecionado e desmarca os do menu
    private void MarcarAba(Painel p, bool dono)
    {
        // Our button shown as selected and every game tab button of that menu deselected.
        MarcarNossa(p.Botao, true);
        foreach (var b in dono
            ? new PassiveButton?[] {_menuDono!.GamePresetsButton, _menuDono.GameSettingsButton, _menuDono.RoleSettingsButton}
            : new PassiveButton?[] {_menuVer!.taskTabButton, _menuVer.rolesTabButton})
            if (b != null) b.SelectButton(false);
    }

    /// <summary>
    /// Closes a panel and puts back what opening it hid; exceptions are swallowed because this runs
    /// from button listeners and from a menu being replaced.
    /// </summary>
    private static void Esconder(Painel p, bool dono)
    {
        try
        {
            if (dono && p.Aberto) DevolverOJogo(p);
            if (!dono && p.Aberto) DevolverOVer(p);
            p.Aberto = false;
            if (p.Conteudo != null) p.Conteudo.SetActive(false);
            MarcarNossa(p.Botao, false);
        }
        catch { }
    }

    // ------------------------------------------------------------------ dono

    // Guarda e some com o que está visível nas opções do jogo: o painel desenha no lugar
    private static void GuardarOJogo(Painel p, GameOptionsMenu tab)
    {
        // Only children that are active get stashed, so closing reactivates exactly those; the
        // game's scroll bound is saved to restore later.
        p.DoJogo.Clear();
        var c = tab.settingsContainer;
        for (var i = 0; i < c.childCount; i++)
        {
            var filho = c.GetChild(i).gameObject;
            if (!filho.activeSelf) continue;
            filho.SetActive(false);
            p.DoJogo.Add(filho);
        }
        p.MaxDoJogo = tab.scrollBar.ContentYBounds.max;
        tab.scrollBar.ScrollToTop();
    }

    /// <summary>
    /// Destroys our rows, forgets their text and checkmark links, and reactivates the stashed game
    /// rows with their saved scroll bound.
    /// </summary>
    private static void DevolverOJogo(Painel p)
    {
        foreach (var l in p.Linhas)
            if (l != null) UnityEngine.Object.Destroy(l);
        p.Linhas.Clear();
        p.Valores.Clear();
        p.Marcas.Clear();
        p.Desenhado = -2;
        foreach (var orig in p.DoJogo)
            if (orig != null) orig.SetActive(true);
        p.DoJogo.Clear();

        var tab = _menuDono != null ? _menuDono.GameSettingsTab : null;
        if (tab == null) return;
        tab.scrollBar.SetYBoundsMax(p.MaxDoJogo);
        tab.scrollBar.ScrollToTop();
    }

    // ------------------------------------------------------------------ ver

    private static void GuardarOVer(Painel p)
    {
        // MaxVer at -1 means our own bound is not set yet; RolagemDoVer sets it when drawing.
        p.DoJogo.Clear();
        EsconderOsDoJogo(p);
        var rolagem = _menuVer != null ? _menuVer.scrollBar : null;
        p.MaxVer = -1f;
        if (rolagem == null) return;
        p.MaxDoJogo = rolagem.ContentYBounds.max;
        rolagem.ScrollToTop();
    }

    // Some com as linhas do jogo na lista (menos a nossa caixa); diz se achou alguma
    private static bool EsconderOsDoJogo(Painel p)
    {
        // Our container is matched by native Pointer; each call appends to DoJogo, so rows the
        // game shows again are stashed on later frames too.
        var lista = p.Origem;
        if (lista == null || p.Conteudo == null) return false;
        var nossa = p.Conteudo.Pointer;
        var escondeu = false;
        for (var i = 0; i < lista.childCount; i++)
        {
            var filho = lista.GetChild(i).gameObject;
            if (filho.Pointer == nossa || !filho.activeSelf) continue;
            filho.SetActive(false);
            p.DoJogo.Add(filho);
            escondeu = true;
        }
        return escondeu;
    }

    private static void DevolverOVer(Painel p)
    {
        // Stashed rows come back even if the pane's scroll bar is gone.
        foreach (var orig in p.DoJogo)
            if (orig != null) orig.SetActive(true);
        p.DoJogo.Clear();
        var rolagem = _menuVer != null ? _menuVer.scrollBar : null;
        var nossa = p.MaxVer;
        p.MaxVer = -1f;
        if (rolagem == null) return;
        // Só devolve o limite do jogo se ninguém mexeu nele depois do nosso
        if (nossa >= 0f && Mathf.Abs(rolagem.ContentYBounds.max - nossa) < 0.001f)
            rolagem.SetYBoundsMax(p.MaxDoJogo);
        rolagem.ScrollToTop();
    }

    // O jogo refaz a lista por baixo do painel aberto: some de novo com o que ele trouxe
    // e segura a rolagem no tamanho do painel
    private void SegurarOVer(Painel p)
    {
        // Hidden rows found again mean the game refreshed the list, so our tab selection is
        // reapplied.
        if (EsconderOsDoJogo(p)) MarcarAba(p, false);
        var rolagem = _menuVer != null ? _menuVer.scrollBar : null;
        // If the bound is no longer ours, the game's new value is saved for restoring on close and
        // ours is set again.
        if (rolagem == null || p.MaxVer < 0f) return;
        var agora = rolagem.ContentYBounds.max;
        if (Mathf.Abs(agora - p.MaxVer) < 0.001f) return;
        p.MaxDoJogo = agora;
        rolagem.SetYBoundsMax(p.MaxVer);
    }

    // Limite da rolagem do painel: pela conta das células, ou, quando dá, pelo desenho
    // das linhas contra a máscara da lista
    private void RolagemDoVer(Painel p, int celulas)
    {
        // Sets the view panel's scroll range after drawing, and may move our container so the
        // first cell sits at the top of the mask.
        var rolagem = _menuVer != null ? _menuVer.scrollBar : null;
        if (rolagem == null) return;
        var minimo = rolagem.ContentYBounds.min;
        // Fallback by count: two cells per row, rows beyond the fifth add one spacing each; e.g.
        // 15 cells give ceil(7.5) = 8 rows, so 3 spacings above the minimum.
        var maximo = minimo + Mathf.Max(0f, (Mathf.Ceil(celulas / 2f) - 5f) * LobbyViewSettingsPane.SPACING_Y);
        var jeito = "conta";
        try
        {
            var dentro = rolagem.Inner;
            var pai = dentro != null ? dentro.parent : null;
            var mascara = _menuVer!.areaMask;
            var baixo = float.MaxValue;
            var alto = float.MinValue;
            // World vertical extent of the visible, non-flat sprites in our cells.
            foreach (var linha in p.Linhas)
            {
                if (linha == null) continue;
                foreach (var rend in linha.GetComponentsInChildren<SpriteRenderer>(false))
                {
                    if (rend == null || !rend.enabled || rend.bounds.size.y <= 0.0001f) continue;
                    baixo = Mathf.Min(baixo, rend.bounds.min.y);
                    alto = Mathf.Max(alto, rend.bounds.max.y);
                }
            }
            if (pai != null && mascara != null && baixo < float.MaxValue)
            {
                var caixa = mascara.bounds;
                // Converted into the scroll parent's space, minus the inner offset, so the result
                // does not depend on the current scroll position.
                var fundoDasLinhas = pai.InverseTransformPoint(new Vector3(caixa.center.x, baixo, caixa.center.z)).y - dentro!.localPosition.y;
                var topoDasLinhas = pai.InverseTransformPoint(new Vector3(caixa.center.x, alto, caixa.center.z)).y - dentro.localPosition.y;
                var fundoDaMascara = pai.InverseTransformPoint(new Vector3(caixa.center.x, caixa.min.y, caixa.center.z)).y;
                var topoDaMascara = pai.InverseTransformPoint(new Vector3(caixa.center.x, caixa.max.y, caixa.center.z)).y;
                // Margin of 3% of the mask height above and below the cells.
                var folga = 0.03f * (topoDaMascara - fundoDaMascara);
                // Factor from our container's vertical units to the scroll parent's; near-zero
                // skips the move.
                var escala = pai.InverseTransformVector(p.Conteudo!.transform.parent.TransformVector(Vector3.up)).y;
                if (Mathf.Abs(escala) > 0.0001f)
                {
                    // A primeira linha encosta no topo da máscara
                    var pos = p.Conteudo.transform.localPosition;
                    // novoY is kept at or below 0, so the container can only move down to bring
                    // the top cell under the mask's top edge.
                    var novoY = Mathf.Min(0f, pos.y - (minimo + topoDasLinhas - (topoDaMascara - folga)) / escala);
                    var desceu = (pos.y - novoY) * escala;
                    p.Conteudo.transform.localPosition = new Vector3(pos.x, novoY, pos.z);
                    fundoDasLinhas -= desceu;
                }
                // Scroll far enough to put the bottom cell just above the mask's bottom, and never
                // below the minimum.
                maximo = Mathf.Max(minimo, fundoDaMascara - fundoDasLinhas + folga);
                jeito = "mascara";
            }
        }
        catch (Exception e) { Erro("rolagem do ver", e); }
        // Stored so SegurarOVer and DevolverOVer can tell our bound apart from the game's.
        p.MaxVer = maximo;
        rolagem.SetYBoundsMax(maximo);
        Log.LogInfo("[sala] ver: " + celulas + " celulas, rolagem " + minimo.ToString("0.00") + ".." + maximo.ToString("0.00") + " (" + jeito + ")");
    }

    /// <summary>
    /// Selects or deselects our tab button; a missing button or component does nothing.
    /// </summary>
    private static void MarcarNossa(GameObject? botao, bool marcada)
    {
        var p = botao != null ? botao.GetComponent<PassiveButton>() : null;
        if (p != null) p.SelectButton(marcada);
    }

    // ------------------------------------------------------------------ desenho

    private void Desenhar(Painel p)
    {
        // Full rebuild: every row is destroyed and created again, and the text and checkmark links
        // are cleared with them.
        foreach (var l in p.Linhas)
            if (l != null) UnityEngine.Object.Destroy(l);
        p.Linhas.Clear();
        p.Valores.Clear();
        p.Marcas.Clear();
        // E.g. version 7 with data gives 7 + hash of the notice; without data 100000 is added, so
        // the first good read at the same version still differs.
        p.Desenhado = _versao + (_temDados ? 0 : 100000) + _aviso.GetHashCode();
        // Without a key a paste hint shows; with a key but no data and no notice, "Carregando...".
        var topo = !SalaApi.TemChave ? "Cole a chave da sua conta no botão CONTA BR do menu."
            : !_temDados && string.IsNullOrEmpty(_aviso) ? "Carregando..." : _aviso;
        if (p.Dono) { DesenharDono(p, topo); return; }

        // Cells are numbered in order; a group header cell is added whenever the group differs
        // from the previous option's, so a group that comes back after another gets a new header.
        var n = 0;
        if (!string.IsNullOrEmpty(topo)) Linha(p, n++, topo, null);
        if (SalaApi.TemChave && _temDados)
        {
            LinhaDoPresetVer(p, ref n);
            string? grupo = null;
            foreach (var o in _opcoes)
            {
                if (!string.IsNullOrEmpty(o.Grupo) && o.Grupo != grupo)
                {
                    grupo = o.Grupo;
                    Linha(p, n++, grupo.ToUpperInvariant(), null);
                }
                Linha(p, n++, o.Nome, o);
            }
        }
        // The scroll range follows the number of cells drawn.
        RolagemDoVer(p, n);
    }

    /// <summary>
    /// Creator sections show only with data, host rights and at least one editable option in the
    /// creator group.
    /// </summary>
    private static bool SouCriador =>
        _temDados && _souHost && _opcoes.Exists(o => o.Grupo == GrupoCriador && o.Pode);

    // Acha no menu do jogo os modelos de cabeçalho, de opção liga/desliga e de opção com valor
    private static bool PrepararMoldes(Painel p, GameOptionsMenu tab)
    {
        // Templates are found once per panel and then reused.
        if (p.MoldeCabecalho != null && p.MoldeValor != null) return true;
        var topo = float.MinValue;
        var lista = tab.settingsContainer;
        for (var i = 0; i < lista.childCount; i++)
        {
            var filho = lista.GetChild(i);
            // Header template is the highest category header in the list.
            if (filho.GetComponent<CategoryHeaderMasked>() == null || filho.localPosition.y <= topo) continue;
            topo = filho.localPosition.y;
            p.MoldeCabecalho = filho.gameObject;
        }
        // The first toggle and the first string option serve as templates; a missing toggle
        // template is allowed, a missing header or string template is not.
        var opcoes = tab.Children.GetEnumerator();
        while (opcoes.MoveNext())
        {
            var op = opcoes.Current;
            if (p.MoldeLiga == null && op.TryCast<ToggleOption>() != null) p.MoldeLiga = op.gameObject;
            if (p.MoldeValor == null && op.TryCast<StringOption>() != null) p.MoldeValor = op.gameObject;
        }
        if (p.MoldeCabecalho == null || p.MoldeValor == null) return false;
        p.XCabecalho = p.MoldeCabecalho.transform.localPosition.x;
        p.XLinha = p.MoldeValor.transform.localPosition.x;
        p.ZLinha = p.MoldeValor.transform.localPosition.z;
        var comPredefinicao = lista.Find("BelreRenBrPredefinicao") != null;
        // Start y of our rows; one row is added back when the preset row was inserted, because
        // that insert had moved the top header down.
        p.TopoLista = topo + (comPredefinicao ? GameOptionsMenu.SPACING_Y : 0f) + GameOptionsMenu.MAP_PICKER_HEIGHT;
        return true;
    }

    private void DesenharDono(Painel p, string topo)
    {
        // Without templates the marker stays stale, so drawing is tried again next frame.
        var tab = _menuDono!.GameSettingsTab;
        if (!PrepararMoldes(p, tab))
        {
            p.Desenhado = -2;
            return;
        }
        var y = p.TopoLista;
        if (!string.IsNullOrEmpty(topo)) AvisoDono(p, ref y, topo);
        // Order drawn: presets, the SALA group, other groups in order of first appearance, creator
        // sections, then the save button.
        if (SalaApi.TemChave && _temDados)
        {
            LinhaDosPresets(p, ref y);
            Secao(p, ref y, "SALA", _opcoes.FindAll(o => o.Grupo == GrupoSala));
            var grupos = new List<string>();
            foreach (var o in _opcoes)
                if (!string.IsNullOrEmpty(o.Grupo) && o.Grupo != GrupoSala && o.Grupo != GrupoCriador && !grupos.Contains(o.Grupo))
                    grupos.Add(o.Grupo);
            foreach (var g in grupos)
                Secao(p, ref y, g.ToUpperInvariant(), _opcoes.FindAll(o => o.Grupo == g));
            if (SouCriador)
            {
                var resto = _opcoes.FindAll(o => o.Grupo == GrupoCriador);
                // Tirar removes what it takes from resto, so OUTRAS gets only the creator options
                // not listed in the three id arrays.
                Secao(p, ref y, "LOBBY", Tirar(resto, Lobby));
                Secao(p, ref y, "QUEM ENTRA", Tirar(resto, QuemEntra));
                Secao(p, ref y, "LIVE", Tirar(resto, Live));
                Secao(p, ref y, "OUTRAS", resto);
            }
            if (_souHost) AcaoDono(p, ref y, "Salvar como padrão", "Salvar", SalvarPadrao);
        }
        // y is negative after the rows; e.g. y = -5 gives a scroll max of 3.35, and short lists
        // clamp to 0.
        tab.scrollBar.SetYBoundsMax(Mathf.Max(0f, -y - 1.65f));
    }

    // Tira da lista, na ordem dada, as opções com esses ids
    private static List<OpcaoSala> Tirar(List<OpcaoSala> faltam, string[] ids)
    {
        // Follows the order of ids; ids not in the list are skipped.
        var achadas = new List<OpcaoSala>();
        foreach (var id in ids)
        {
            var o = faltam.Find(x => x.Id == id);
            if (o is null) continue;
            faltam.Remove(o);
            achadas.Add(o);
        }
        return achadas;
    }

    private void Secao(Painel p, ref float y, string titulo, List<OpcaoSala> opcoes)
    {
        // An empty section draws no header.
        if (opcoes.Count == 0) return;
        var cabecalho = Copiar(p, p.MoldeCabecalho!, p.XCabecalho, y);
        cabecalho.GetComponent<CategoryHeaderMasked>().Title.text = titulo;
        cabecalho.SetActive(true);
        y -= GameOptionsMenu.HEADER_HEIGHT;
        foreach (var o in opcoes) LinhaDono(p, ref y, o);
    }

    private void AvisoDono(Painel p, ref float y, string texto)
    {
        // A header row with background and divider hidden, used as a free-text notice that takes
        // 1.6 header heights.
        var linha = Copiar(p, p.MoldeCabecalho!, p.XCabecalho, y);
        var cabecalho = linha.GetComponent<CategoryHeaderMasked>();
        if (cabecalho.Background != null) cabecalho.Background.gameObject.SetActive(false);
        if (cabecalho.Divider != null) cabecalho.Divider.gameObject.SetActive(false);
        var titulo = cabecalho.Title;
        TextoSolto(titulo, 2.4f);
        titulo.text = texto;
        linha.SetActive(true);
        y -= GameOptionsMenu.HEADER_HEIGHT * 1.6f;
    }

    private static GameObject Copiar(Painel p, GameObject molde, float x, float y)
    {
        // Clone under the template's parent, named by row count and tracked in Linhas so the next
        // redraw destroys it.
        var c = UnityEngine.Object.Instantiate(molde, molde.transform.parent);
        c.name = "BelreRenBrLinha" + p.Linhas.Count;
        c.transform.localPosition = new Vector3(x, y, molde.transform.localPosition.z);
        foreach (var txt in c.GetComponentsInChildren<TextTranslatorTMP>(true))
            UnityEngine.Object.DestroyImmediate(txt);
        p.Linhas.Add(c);
        return c;
    }

    private void LinhaDono(Painel p, ref float y, OpcaoSala o)
    {
        // Editable only for the host and options the server allows.
        var pode = _souHost && o.Pode;
        TextMeshPro titulo;
        // Toggles use the toggle template when one was found; otherwise they fall back to a value
        // row showing Sim/Não, where both minus and plus flip the value.
        if (o.Tipo == "liga" && p.MoldeLiga != null)
        {
            var linha = Copiar(p, p.MoldeLiga, p.XLinha, y);
            var opcao = linha.GetComponent<ToggleOption>();
            titulo = opcao.TitleText;
            var marca = opcao.CheckMark;
            var botao = linha.GetComponentInChildren<PassiveButton>(true);
            // The option component is destroyed once its parts are read, so only the handlers set
            // here react to clicks.
            UnityEngine.Object.DestroyImmediate(opcao);
            if (marca != null)
            {
                marca.enabled = Ligado(o);
                p.Marcas.Add(new KeyValuePair<OpcaoSala, SpriteRenderer>(o, marca));
            }
            // A non-editable toggle keeps its button visible but has its colliders turned off.
            Clique(botao, pode ? new System.Action(() => Mudar(o, 1)) : null);
            linha.SetActive(true);
        }
        else
        {
            var linha = Copiar(p, p.MoldeValor!, p.XLinha, y);
            var opcao = linha.GetComponent<StringOption>();
            titulo = opcao.TitleText;
            var valor = opcao.ValueText;
            var menos = opcao.MinusBtn;
            var mais = opcao.PlusBtn;
            UnityEngine.Object.DestroyImmediate(opcao);
            Ligar(menos, pode ? new System.Action(() => Mudar(o, -1)) : null);
            Ligar(mais, pode ? new System.Action(() => Mudar(o, 1)) : null);
            valor.text = Mostrar(o);
            p.Valores.Add(new KeyValuePair<OpcaoSala, TextMeshPro>(o, valor));
            linha.SetActive(true);
        }
        // "Só mod" options get a small red tag after the name.
        titulo.text = o.SoMod ? o.Nome + "  <size=70%><color=#FF5A5A><b>SÓ MOD</b></color></size>" : o.Nome;
        // Read-only titles are dimmed to 55% alpha.
        if (!pode) titulo.color = new Color(1f, 1f, 1f, 0.55f);
        y -= GameOptionsMenu.SPACING_Y;
    }

    // Linha com um botão de ação no lugar do valor
    private void AcaoDono(Painel p, ref float y, string titulo, string acao, System.Action clique)
    {
        // Value row turned into an action button: minus hidden, plus made into an invisible hit
        // area over the value text.
        var linha = Copiar(p, p.MoldeValor!, p.XLinha, y);
        var opcao = linha.GetComponent<StringOption>();
        var nome = opcao.TitleText;
        var valor = opcao.ValueText;
        var menos = opcao.MinusBtn;
        var mais = opcao.PlusBtn;
        UnityEngine.Object.DestroyImmediate(opcao);
        Ligar(menos, null);
        Ligar(mais, clique);
        BotaoNoValor(mais, valor);
        nome.text = titulo;
        valor.text = acao;
        linha.SetActive(true);
        y -= GameOptionsMenu.SPACING_Y;
    }

    private static bool Ligado(OpcaoSala o) =>
        _valores.TryGetValue(o.Id, out var v) && v is bool b && b;

    /// <summary>
    /// Replaces the click event; without an action the button stays visible but its colliders are
    /// off, unlike Ligar, which hides it.
    /// </summary>
    private static void Clique(PassiveButton? b, System.Action? acao)
    {
        if (b == null) return;
        b.OnClick = new UnityEngine.UI.Button.ButtonClickedEvent();
        if (acao is not null)
        {
            b.OnClick.AddListener(acao);
            return;
        }
        foreach (var c in b.GetComponents<Collider2D>())
            c.enabled = false;
    }

    /// <summary>
    /// Refreshes value texts and checkmarks in both panels from _valores without rebuilding rows.
    /// </summary>
    private void AtualizarValores()
    {
        foreach (var p in new[] {_painelDono, _painelVer})
        {
            if (p is null) continue;
            foreach (var kv in p.Valores)
                if (kv.Value != null) kv.Value.text = Mostrar(kv.Key);
            foreach (var kv in p.Marcas)
                if (kv.Value != null) kv.Value.enabled = Ligado(kv.Key);
        }
    }

    // Uma célula do Ver configurações, em duas colunas como as do jogo
    private void Linha(Painel p, int indice, string titulo, OpcaoSala? o)
    {
        // Cells come from the pane's own info-panel template inside our container.
        var painel = UnityEngine.Object.Instantiate(_menuVer!.infoPanelOrigin, p.Conteudo!.transform);
        var nome = painel.titleText;
        var valor = painel.settingText;
        var go = painel.gameObject;
        // Two columns: e.g. index 5 goes to column 1, row 2, at START_POS_X + SPACING_X and
        // START_POS_Y - 2 * SPACING_Y.
        go.transform.localPosition = new Vector3(
            LobbyViewSettingsPane.START_POS_X + indice % 2 * LobbyViewSettingsPane.SPACING_X,
            LobbyViewSettingsPane.START_POS_Y - indice / 2 * LobbyViewSettingsPane.SPACING_Y, -2f);
        foreach (var txt in go.GetComponentsInChildren<TextTranslatorTMP>(true))
            UnityEngine.Object.DestroyImmediate(txt);
        go.name = "BelreRenBrLinha" + indice;
        go.SetActive(true);
        if (nome != null)
            nome.text = o is not null && o.SoMod ? titulo + "  <size=70%><color=#FF5A5A><b>SÓ MOD</b></color></size>" : titulo;
        if (valor != null)
            valor.text = o is not null ? Mostrar(o) : "";
        // Only option cells are linked for refresh; headers and notices are not.
        if (o is not null) p.Valores.Add(new KeyValuePair<OpcaoSala, TextMeshPro>(o, valor));
        p.Linhas.Add(go);
        // Mask layer set so the pane's mask clips our cells.
        painel.SetMaskLayer(LobbyViewSettingsPane.MASK_LAYER);
    }

    // O botão de mais vira invisível e a área de clique passa pra cima do texto do valor
    private static void BotaoNoValor(PassiveButton? mais, TextMeshPro? valor)
    {
        // The collider moves onto the value text's position in the button's local space, sized 1.1
        // by 0.43 world units divided by the lossy scale.
        var caixa = mais != null ? mais.GetComponent<BoxCollider2D>() : null;
        if (caixa == null || valor == null) return;
        foreach (var rend in mais!.GetComponentsInChildren<Renderer>(true))
            rend.enabled = false;
        var escala = mais.transform.lossyScale;
        caixa.offset = mais.transform.InverseTransformPoint(valor.transform.position);
        caixa.size = new Vector2(1.1f / escala.x, 0.43f / escala.y);
    }

    // Sem ação o botão some
    private static void Ligar(PassiveButton? b, System.Action? acao)
    {
        // Replaces the click event; without an action the whole button is deactivated.
        if (b == null) return;
        b.OnClick = new UnityEngine.UI.Button.ButtonClickedEvent();
        if (acao is null)
        {
            b.gameObject.SetActive(false);
            return;
        }
        b.OnClick.AddListener(acao);
    }

    private static void Tentar(string oque, System.Action acao)
    {
        // Runs the action and logs an exception once per context and type instead of letting it
        // leave Update.
        try { acao(); }
        catch (Exception e) { Erro(oque, e); }
    }

    private static void Erro(string oque, Exception e)
    {
        // The key is context plus exception type name, so later messages of the same kind are not
        // logged.
        if (_avisos.Add(oque + e.GetType().Name))
            Log.LogWarning("[sala] " + oque + ": " + e.GetType().Name + ": " + e.Message);
    }

    // ------------------------------------------------------------------ presets da sala

    private static void LerPresets(JsonElement raiz)
    {
        // Rebuilt on every read; keeps at most 12 presets, each needing a 1 to 32 character id and
        // a non-empty name.
        _presets.Clear();
        _presetAtual = null;
        if (raiz.TryGetProperty("presets", out var lista) && lista.ValueKind == JsonValueKind.Array)
            foreach (var e in lista.EnumerateArray())
            {
                if (_presets.Count >= MaximoDePresets) break;
                if (e.ValueKind != JsonValueKind.Object) continue;
                var preset = new PresetPronto
                {
                    Id = Texto(e, "id"),
                    Nome = TextoPuro.De(Texto(e, "nome"), 24),
                    Frase = TextoPuro.De(Texto(e, "frase"), 90),
                    Texto = TextoPuro.De(Texto(e, "texto"), 320),
                };
                if (preset.Id.Length > 0 && preset.Id.Length <= 32 && preset.Nome.Length > 0)
                    _presets.Add(preset);
            }
        // The current preset is taken only from a string; otherwise it stays null, which shows as
        // "Personalizado".
        if (raiz.TryGetProperty("preset", out var atual) && atual.ValueKind == JsonValueKind.String)
            _presetAtual = atual.GetString();
    }

    /// <summary>
    /// Null when there is no current id or it matches no listed preset.
    /// </summary>
    private static PresetPronto? PresetDaSala => _presets.Find(x => x.Id == _presetAtual);

    private static string NomeDoPreset => PresetDaSala?.Nome ?? "Personalizado";

    private void LinhaDosPresets(Painel p, ref float y)
    {
        // Reference cleared first, so a row that is not drawn this time is never updated through a
        // stale reference.
        _valorDoPreset = null;
        if (!_souHost || _presets.Count == 0) return;
        // Host-only, with a small gap before the header.
        y -= GameOptionsMenu.SPACING_Y * 0.3f;
        var cabecalho = Copiar(p, p.MoldeCabecalho!, p.XCabecalho, y);
        cabecalho.GetComponent<CategoryHeaderMasked>().Title.text = "PRESET";
        cabecalho.SetActive(true);
        y -= GameOptionsMenu.HEADER_HEIGHT;
        var linha = Copiar(p, p.MoldeValor!, p.XLinha, y);
        var opcao = linha.GetComponent<StringOption>();
        var titulo = opcao.TitleText;
        var valor = opcao.ValueText;
        var menos = opcao.MinusBtn;
        var mais = opcao.PlusBtn;
        UnityEngine.Object.DestroyImmediate(opcao);
        Ligar(menos, () => PedirPreset(-1));
        Ligar(mais, () => PedirPreset(1));
        titulo.text = "Preset";
        valor.text = NomeDoPreset;
        _valorDoPreset = valor;
        linha.SetActive(true);
        y -= GameOptionsMenu.SPACING_Y;
        // Below the selector: the preset's phrase, or a note that options were changed by hand.
        FraseDono(p, ref y, PresetDaSala?.Frase ?? "Você mudou alguma opção à mão.");
    }

    private void FraseDono(Painel p, ref float y, string texto)
    {
        // Same free-text header trick as AvisoDono, a bit smaller and 1.2 header heights tall.
        var linha = Copiar(p, p.MoldeCabecalho!, p.XCabecalho, y);
        var cabecalho = linha.GetComponent<CategoryHeaderMasked>();
        if (cabecalho.Background != null) cabecalho.Background.gameObject.SetActive(false);
        if (cabecalho.Divider != null) cabecalho.Divider.gameObject.SetActive(false);
        TextoSolto(cabecalho.Title, 2.1f);
        cabecalho.Title.text = texto;
        linha.SetActive(true);
        y -= GameOptionsMenu.HEADER_HEIGHT * 1.2f;
    }

    // Texto de cabeçalho virado em frase comum: largo, pequeno, quebrando linha, à esquerda
    internal static void TextoSolto(TextMeshPro? t, float tamanho)
    {
        // Widens the text box to 5.6 while keeping its left edge still: e.g. width 3, pivot 0.5
        // and scale 1 shift it right by 1.3.
        if (t == null) return;
        var caixa = t.rectTransform;
        var largura = caixa.sizeDelta.x;
        var escala = Mathf.Abs(caixa.localScale.x) < 0.0001f ? 1f : caixa.localScale.x;
        var pos = caixa.localPosition;
        caixa.sizeDelta = new Vector2(LarguraDoTextoSolto, 1f);
        caixa.localPosition = new Vector3(pos.x + (LarguraDoTextoSolto - largura) * caixa.pivot.x * escala, pos.y, pos.z);
        t.enableAutoSizing = false;
        t.fontSize = tamanho;
        t.enableWordWrapping = true;
        // Case styles are cleared so the text shows as written.
        t.fontStyle &= ~(FontStyles.LowerCase | FontStyles.UpperCase | FontStyles.SmallCaps);
        t.alignment = TextAlignmentOptions.Left;
    }

    /// <summary>
    /// Shown to every player when presets exist; the cell is made without an option and then its
    /// value text is set to the current preset's name.
    /// </summary>
    private void LinhaDoPresetVer(Painel p, ref int indice)
    {
        if (_presets.Count == 0) return;
        Linha(p, indice++, "Preset", null);
        var ultima = p.Linhas.Count > 0 && p.Linhas[p.Linhas.Count - 1] != null
            ? p.Linhas[p.Linhas.Count - 1].GetComponent<ViewSettingsInfoPanel>() : null;
        if (ultima != null && ultima.settingText != null) ultima.settingText.text = NomeDoPreset;
    }

    // Gira o preset: primeiro pede a prévia ao servidor, depois confirma numa janela
    private void PedirPreset(int sentido)
    {
        // Refused for non-hosts and while a write is outstanding or waiting on the debounce.
        if (!_souHost || _presets.Count == 0 || _gravando || _gravarEm > 0f) return;
        // Uma troca por vez; se a resposta não vier, libera depois de 40s
        if (_trocandoPreset && Time.unscaledTime - _trocandoDesde < 40f) return;
        // Wraps like the other selectors; an unknown current preset starts at the first for plus
        // or the last for minus.
        var i = _presets.FindIndex(x => x.Id == _presetAtual);
        i = i < 0 ? (sentido > 0 ? 0 : _presets.Count - 1)
            : ((i + sentido) % _presets.Count + _presets.Count) % _presets.Count;
        var escolhido = _presets[i];
        _trocandoPreset = true;
        _trocandoDesde = Time.unscaledTime;
        Log.LogInfo("[sala] preset: prévia de " + escolhido.Id);
        // The preview request asks the server what applying would do, before any confirmation.
        MandarPreset(escolhido.Id, true, (codigo, expulsos, motivo, _) =>
            DepoisDaPrevia(escolhido, codigo, expulsos, motivo));
    }

    private void DepoisDaPrevia(PresetPronto escolhido, int codigo, int expulsos, string? motivo)
    {
        // Goes ahead only on 200, or on 409 carrying a kick count (a "só mod" preset); anything
        // else releases the lock and shows why.
        if (codigo != 200 && (codigo != 409 || expulsos < 0))
        {
            _trocandoPreset = false;
            Recado(Recusa(codigo, motivo));
            return;
        }
        var texto = "<b>" + escolhido.Nome.ToUpperInvariant() + "</b>\n" + escolhido.Texto;
        // A known kick count adds the red warning under the preset's text.
        if (expulsos >= 0) texto += "\n<color=#FF8A8A>" + SoModTexto(expulsos) + "</color>";
        AbrirJanela(texto, () =>
        {
            Log.LogInfo("[sala] preset: " + escolhido.Id + " confirmado");
            // Confirming sends the real request; cancelling in AbrirJanela releases the lock.
            MandarPreset(escolhido.Id, false, (c, _, m, corpo) => DepoisDoPreset(escolhido, c, m, corpo));
        });
    }

    private void DepoisDoPreset(PresetPronto escolhido, int codigo, string? motivo, string? corpo)
    {
        // The lock is released on any reply.
        _trocandoPreset = false;
        if (codigo != 200)
        {
            Recado(Recusa(codigo, motivo));
            return;
        }
        _presetAtual = escolhido.Id;
        if (_valorDoPreset != null) _valorDoPreset.text = escolhido.Nome;
        Recado(AvisoDoPreset(escolhido, corpo));
        Log.LogInfo("[sala] preset: " + escolhido.Id + " aplicado");
        // Forces a full read under a new generation, so stale reads are dropped and the new values
        // come in.
        _etag = null;
        _proxLeitura = 0f;
        _geracao++;
        Redesenhar();
    }

    /// <summary>
    /// Warning for turning on a "só mod" option: separate wording for nobody, one person or several
    /// being kicked, always followed by SemRank.
    /// </summary>
    internal static string SoModTexto(int expulsos) =>
        (expulsos == 0
            ? "Você está ativando uma opção que somente quem tem mod pode entrar na sala. Ninguém será expulso."
            : "Você está ativando uma opção que somente quem tem mod pode entrar na sala, e " + expulsos
              + (expulsos == 1 ? " pessoa será expulsa." : " pessoas serão expulsas.")) + SemRank;

    private static string Recusa(int codigo, string? motivo)
    {
        // Non-409 codes use SalaApi's message; 409 reasons map to fixed texts, unknown ones to a
        // generic retry hint.
        if (codigo != 409) return SalaApi.Aviso(codigo);
        return motivo switch
        {
            "so-mod-sem-mod" => "Esse preset liga uma opção só mod: você também precisa estar com o BelreRen Mods. Com ela ligada, a sala não conta pro rank do BELREREN BR.",
            "so-no-lobby" => SalaApi.Aviso(409),
            _ => "Não deu para trocar agora. Tente de novo no lobby.",
        };
    }

    // O servidor aplica o que pode e devolve em "recusas" o que ficou de fora; a recusa
    // "jogo" traz um motivo próprio
    private static string AvisoDoPreset(PresetPronto escolhido, string? corpo)
    {
        // Names up to three refused options; a refusal with id "jogo" adds its own reason, and
        // with neither the plain "applied" message is kept.
        var padrao = "Preset " + escolhido.Nome + " aplicado.";
        if (string.IsNullOrEmpty(corpo)) return padrao;
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object || !raiz.TryGetProperty("recusas", out var recusas) || recusas.ValueKind != JsonValueKind.Array)
                return padrao;
            string? doJogo = null;
            var nomes = new List<string>();
            foreach (var r in recusas.EnumerateArray())
            {
                var id = Texto(r, "id");
                if (id == "jogo") doJogo = TextoPuro.De(Texto(r, "motivo"), 120);
                else if (nomes.Count < 3)
                {
                    var o = _opcoes.Find(x => x.Id == id);
                    nomes.Add(o is not null ? o.Nome : TextoPuro.De(id, 24));
                }
            }
            if (doJogo is null && nomes.Count == 0) return padrao;
            var texto = "Preset " + escolhido.Nome + ":";
            if (nomes.Count > 0) texto += " ficou de fora " + string.Join(", ", nomes) + ".";
            if (doJogo is not null) texto += " " + doJogo;
            return texto;
        }
        catch { return padrao; }
    }

    private void AbrirJanela(string texto, System.Action continuar)
    {
        // Only one confirmation window at a time; an older one is destroyed first.
        if (_janelaDoPreset != null) UnityEngine.Object.Destroy(_janelaDoPreset);
        GameObject? popup = null;
        popup = AmigosBelrerenBr.NovoPopup("BelreRenBrPresetPopup", Frase((StringNames)3378),
            () => {
                if (popup != null) UnityEngine.Object.Destroy(popup);
                _janelaDoPreset = null;
                continuar();
            },
            Frase((StringNames)3379), () => {
                if (popup != null) UnityEngine.Object.Destroy(popup);
                _janelaDoPreset = null;
                _trocandoPreset = false;
                Log.LogInfo("[sala] preset: voltou");
            },
            out var textoDoPopup);
        // When no popup can be made, the action runs without confirmation.
        if (popup == null) { continuar(); return; }
        textoDoPopup.text = texto;
        popup.SetActive(true);
        _janelaDoPreset = popup;
        Log.LogInfo("[sala] preset: janela de confirmar aberta");
    }

    // Pede ao servidor a prévia ou a troca do preset; a resposta volta pela fila do Update
    private static void MandarPreset(string id, bool previa, Action<int, int, string?, string?> depois)
    {
        // Early answers go straight to the callback, not through the queue: 401 during SalaApi's
        // pause or without a client, 429 while waiting; the kick count is -1 to mean unknown.
        if (SalaApi.PausaDaRecusa) { depois(401, -1, null, null); return; }
        var http = SalaApi.ClienteSeTiver();
        if (http is null || SalaApi.Esperando)
        {
            depois(http is null ? 401 : 429, -1, null, null);
            return;
        }
        // The key in use is captured now, so SalaApi.Recusada can relate a refusal to the key that
        // sent it.
        var usada = SalaApi.ChaveDeAgora;
        Task.Run(async () =>
        {
            var codigo = 0;
            var expulsos = -1;
            string? resposta = null;
            string? motivo = null;
            try
            {
                // Body carries the preset id, an empty values object, and either "previa" or
                // "confirmar" set to true.
                var json = JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["preset"] = id,
                    ["valores"] = new Dictionary<string, object>(),
                    [previa ? "previa" : "confirmar"] = true,
                });
                using var conteudo = new StringContent(json, Encoding.UTF8, "application/json");
                using var r = await http.PutAsync(UrlDaSala, conteudo).ConfigureAwait(false);
                codigo = (int)r.StatusCode;
                // Every response goes to EsperarSePedir, whatever its status.
                SalaApi.EsperarSePedir(r);
                if (codigo == 200)
                    resposta = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                else if (r.StatusCode == HttpStatusCode.Conflict)
                {
                    // For 409 the reason is read, and the kick count only for the "so-mod" reason,
                    // clamped at 0.
                    using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync().ConfigureAwait(false));
                    var raiz = doc.RootElement;
                    if (raiz.ValueKind == JsonValueKind.Object && raiz.TryGetProperty("motivo", out var m) && m.ValueKind == JsonValueKind.String)
                    {
                        motivo = m.GetString();
                        if (motivo == "so-mod" && raiz.TryGetProperty("expulsos", out var ex) && ex.ValueKind == JsonValueKind.Number && ex.TryGetInt32(out var n))
                            expulsos = Math.Max(0, n);
                    }
                }
            }
            catch
            {
                // A failure while reading a 409 body keeps 409; any other failure reports 0.
                if (codigo != 409) codigo = 0;
            }
            // The callback is queued for Update, so it runs on the main thread.
            SalaApi.Respostas.Enqueue(() =>
            {
                SalaApi.Recusada(codigo, usada);
                depois(codigo, expulsos, motivo, resposta);
            });
        });
    }

    /// <summary>
    /// One room option: Tipo "liga" is a toggle, "numero" a number clamped to Min..Max in Passo
    /// steps, anything else a choice from Escolhas (id, display name); Pode false makes it
    /// read-only.
    /// </summary>
    private sealed class OpcaoSala
    {
        internal string Id = "";
        internal string Nome = "";
        internal string Tipo = "";
        internal string Motivo = "";
        internal string Grupo = "";
        internal bool SoMod;
        internal double Min;
        internal double Max = 100;
        internal double Passo = 1;
        internal bool Pode = true;
        internal readonly List<KeyValuePair<string, string>> Escolhas = new();
    }

    /// <summary>
    /// State of one panel: Desenhado is the redraw marker (-2 for stale), DoJogo the game rows
    /// hidden while it is open, MaxDoJogo the game's scroll bound to restore, MaxVer our own bound
    /// or -1.
    /// </summary>
    private sealed class Painel
    {
        internal bool Dono;
        internal bool Aberto;
        internal GameObject? Botao;
        internal GameObject? Conteudo;
        internal Transform? Origem;
        internal float MaxDoJogo;
        internal float XCabecalho;
        internal float XLinha;
        internal float ZLinha;
        internal float TopoLista;
        internal GameObject? MoldeCabecalho;
        internal GameObject? MoldeLiga;
        internal GameObject? MoldeValor;
        internal bool Visivel => Aberto;
        internal readonly List<GameObject> Linhas = new();
        internal readonly List<KeyValuePair<OpcaoSala, TextMeshPro>> Valores = new();
        internal readonly List<KeyValuePair<OpcaoSala, SpriteRenderer>> Marcas = new();
        internal readonly List<GameObject> DoJogo = new();
        internal float MaxVer = -1f;
        internal int Desenhado = -2;
    }

    /// <summary>
    /// A room preset: Frase is drawn under the selector, Texto in the confirmation window.
    /// </summary>
    private sealed class PresetPronto
    {
        internal string Id = "";
        internal string Nome = "";
        internal string Frase = "";
        internal string Texto = "";
    }

    // Último valor gravado com sucesso: contra isto se decide o que mudou
    private static readonly Dictionary<string, object?> _doServidor = new();
    // Hora de gravar o que mudou; negativo quando não há nada esperando
    private static float _gravarEm = -1f;

    /// <summary>
    /// Order of ids in the creator's LOBBY, QUEM ENTRA and LIVE sections; ids the server does not
    /// send are skipped.
    /// </summary>
    private static readonly string[] Lobby = {"lobby.npcs", "lobby.rank", "lobby.mods", "tags.outros"};
    private static readonly string[] QuemEntra = {"sala.trancada", "sala.escondida", "sala.discord", "sala.inscritos", "sala.subs"};
    private static readonly string[] Live = {"live", "live.twitch", "live.youtube", "live.logados", "live.aviso"};
    /// <summary>
    /// Presets from the last read, capped at 12; the host selector cycles through them in this
    /// order.
    /// </summary>
    private static readonly List<PresetPronto> _presets = new();
}
