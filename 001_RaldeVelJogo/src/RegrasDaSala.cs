/*
 * Decides which world rules, physics preset and intensity apply in the current match by combining
 * three sources: room options read through reflection from a server assembly (or from a replay's
 * saved options), values broadcast by the host, and the local config. RegrasDaSala computes once
 * per frame whether this client follows the host, and then resolves each rule in a fixed order:
 * room option, then local config when not following, then the config default until a host packet
 * arrives, then the host's value. Quadro is meant to run every frame. It reapplies the preset when
 * the following state or the physics changes, and on the online host it packs rule bits, preset
 * and intensity and sends them. Remoto accepts those packets only from the host's player id.
 * SalaBelrerenBr polls the room options at most once per second in Ler and parses them into
 * accepted numbers and a preset; when they change it invalidates RegrasDaSala's per-frame cache.
 */
namespace RaldeVel.Jogo;

using RaldeVel.Nucleo;


// A PARTIDA é igual pra todo mundo: o anfitrião manda os ajustes dele.
internal static class RegrasDaSala
{
    /// <summary>
    /// Indexed by each rule's Bit, which gives 16 slots to match the 8 bits sent as a byte plus 8
    /// more sent in the flags. A second rule with the same Bit replaces the first.
    /// </summary>
    private static readonly RegraDoMundo?[] _regras = new RegraDoMundo?[16];

    private static bool _fingir;
    internal static bool FingirSeguidor
    {
        get { return _fingir; }
        // Invalidating makes the new value visible in the same frame. While on, Online reads true
        // and SouHost reads false, so this client acts as a follower, and Remoto also accepts
        // sender id 9.
        set { _fingir = value; Invalidar(); }
    }

    /// <summary>
    /// frameCount is never -1, so the next ContaDoQuadro call always recomputes, even within the
    /// current frame.
    /// </summary>
    internal static void Invalidar() { _quadroDaConta = -1; }

    /// <summary>
    /// Bits outside 0..15 are dropped without notice, and such a rule never reaches BitsDaqui or
    /// Resumo.
    /// </summary>
    internal static void Registrar(RegraDoMundo r)
    { if (r.Bit >= 0 && r.Bit < _regras.Length) _regras[r.Bit] = r; }

    private static bool Online
    {
        get
        {
            if (FingirSeguidor) return true;
            // Any exception counts as offline.
            try { return RedeBracos.Online && !Autoridade.Freeplay; }
            catch { return false; }
        }
    }
    private static bool SouHost
    {
        get
        {
            if (FingirSeguidor) return false;
            // With no client instance, or when the lookup throws, this client counts as host, so
            // it keeps its own rules.
            try { return AmongUsClient.Instance == null || AmongUsClient.Instance.AmHost; }
            catch { return true; }
        }
    }

    /// <summary>
    /// Rule mask from the last accepted host packet, tested by ValerSemConta with 1 &lt;&lt; Bit.
    /// </summary>
    private static int _bitsDoHost;  // ligado (valendo de verdade)
    private static Preset _presetDoHost = Preset.Party;
    private static float _intensidadeDoHost = 1f;
    /// <summary>
    /// Used only by Resumo to show how long ago the last host packet arrived.
    /// </summary>
    private static float _recebidaEm = -99f;   // sem nada: a regra local manda
    private static float _proxMandar;
    private static bool _temDoHost;
    private static bool _seguindoAntes;
    /// <summary>
    /// Signature of the last packet sent, compared in Quadro to decide whether to resend before the
    /// 3-second interval is up.
    /// </summary>
    private static int _mandadoBits = -1;
    /// <summary>
    /// Starts at -1 so that the first Quadro applies the preset once the physics key is computed.
    /// </summary>
    private static int _fisicaAntes = -1;
    private static int _mandadoAnfitriao = -1;

    private const float MaiorIntensidade = 6f;
    /// <summary>
    /// Counters that are shown only by Resumo.
    /// </summary>
    public static int Mandadas, Recebidas, Recusadas;

    // A conta das regras é feita uma vez por quadro.
    private static int _quadroDaConta = -1;
    private static bool _seguindoAgora, _soBracosAgora;
    private static void ContaDoQuadro()
    {
        int f = UnityEngine.Time.frameCount;
        if (f == _quadroDaConta) return;
        _quadroDaConta = f;
        // Must be set before the next line, because ValerSemConta reads _seguindoAgora to decide
        // the "only arms" rule.
        _seguindoAgora = Online && !SouHost;
        var s = Ajustes.SoBracos;
        // "Only arms" is on when its own rule resolves to on or when the room option "bracos_so"
        // says "on".
        _soBracosAgora = (s != null && ValerSemConta(s))
            || SalaBelrerenBr.SoBracosNaSala;
    }

    public static bool SeguindoHost { get { ContaDoQuadro(); return _seguindoAgora; } }
    private static bool ValerSemConta(RegraDoMundo r)
    {
        // A room "on"/"off" beats everything else. For example, with no room value, while
        // following the host and before any packet, the result is the config's default and not the
        // player's choice.
        bool? dasOpcoes = SalaBelrerenBr.Liga(r.IdDaSala);
        if (dasOpcoes.HasValue) return dasOpcoes.Value;
        if (!_seguindoAgora) return r.Cfg.Value;
        if (!_temDoHost) return (bool)r.Cfg.DefaultValue;
        // Example: a rule with Bit 3 is on when the host mask has 0b1000 set.
        return (_bitsDoHost & (1 << r.Bit)) != 0;
    }
    internal static bool Valer(RegraDoMundo r)
    {
        ContaDoQuadro();
        // The "only arms" rule uses its cached value, so it is never switched off by itself.
        if (r == Ajustes.SoBracos) return _soBracosAgora;
        // Rules marked DesligaComSoBracos stay off while "only arms" is on, even if the room or
        // the host turns them on.
        if (r.DesligaComSoBracos && _soBracosAgora) return false;
        return ValerSemConta(r);
    }

    // O preset e a intensidade valem do mesmo jeito: a opção da sala manda
    // quando ela trouxe; senão o valor do computador (e o padrão até o
    // anfitrião chegar).
    public static Preset PresetAgora
    {
        get
        {
            // Without the preset setting registered, the result is Party.
            if (Ajustes.PresetFisica == null) return Preset.Party;
            Preset? dasOpcoes = SalaBelrerenBr.PresetDaSala;
            if (dasOpcoes.HasValue) return dasOpcoes.Value;
            if (!SeguindoHost) return Ajustes.PresetFisica.Value;
            if (!_temDoHost) return (Preset)Ajustes.PresetFisica.DefaultValue;
            return _presetDoHost;
        }
    }
    public static float IntensidadeAgora
    {
        get
        {
            if (Ajustes.Intensidade == null) return 1f;
            float? dasOpcoes = SalaBelrerenBr.ForcaDaSala;
            // Room and local strengths are scaled by the host-option multiplier. The host's value
            // arrives already scaled, because Quadro sends IntensidadeAgora.
            if (dasOpcoes.HasValue) return dasOpcoes.Value * OpcoesDoAnfitriao.MultiplicadorDeForca;
            if (!SeguindoHost) return Ajustes.Intensidade.Value * OpcoesDoAnfitriao.MultiplicadorDeForca;
            if (!_temDoHost) return (float)Ajustes.Intensidade.DefaultValue;
            return _intensidadeDoHost;
        }
    }

    /// <summary>
    /// Builds the host's own mask from room options or local config only. It ignores host data and
    /// the "only arms" forcing, and it adds the SoBracos bit when the room turns it on.
    /// </summary>
    private static int BitsDaqui()
    {
        int b = 0;
        foreach (var r in _regras)
        {
            if (r == null) continue;
            bool? dasOpcoes = SalaBelrerenBr.Liga(r.IdDaSala);
            if (dasOpcoes ?? r.Cfg.Value) b |= 1 << r.Bit;
        }
        var so = Ajustes.SoBracos;
        if (so != null && SalaBelrerenBr.SoBracosNaSala) b |= 1 << so.Bit;
        return b;
    }

    public static void Quadro()
    {
        bool seg = SeguindoHost;
        if (seg != _seguindoAntes)
        {
            _seguindoAntes = seg;
            // Leaving follower mode forgets host data, so a later return waits for a fresh packet
            // and uses defaults until then.
            if (!seg) { _temDoHost = false;
                OpcoesDoAnfitriao.EsquecerHost(); }
            Ajustes.AplicarPreset();
        }
        // Key that changes with either preset or intensity. Example: preset 1 and intensity 1.5
        // give 1000 + 150 = 1150.
        int fis = (int)PresetAgora * 1000 + (int)System.Math.Round(IntensidadeAgora * 100);
        if (fis != _fisicaAntes) { _fisicaAntes = fis; Ajustes.AplicarPreset(); }
        // Only an online host sends. Followers and offline play stop here.
        if (!Online || !SouHost) return;
        float t = UnityEngine.Time.unscaledTime;
        int bits = BitsDaqui();
        int pre = (int)PresetAgora;
        float f = UnityEngine.Mathf.Clamp(IntensidadeAgora, 0.2f, MaiorIntensidade);
        // Bits 0..15 hold rules, bits 16..17 the preset and bits 18 up the intensity in
        // hundredths. Example: mask 5, preset 2, f 1.5 give 5 | 2<<16 | 150<<18.
        int assin = bits | (pre << 16) | ((int)System.Math.Round(f * 100) << 18);
        int codAn = OpcoesDoAnfitriao.Codigo;
        // The packet is repeated every 3 seconds even when nothing changed, and it is sent at once
        // when the signature or the host-option code changes.
        if (t < _proxMandar && assin == _mandadoBits && codAn == _mandadoAnfitriao) return;
        _proxMandar = t + 3f; _mandadoBits = assin; _mandadoAnfitriao = codAn;
        // The low byte carries rule bits 8..15 and bits 8..9 carry the preset. The low 8 rule bits
        // travel separately as the byte argument.
        short flags = (short)(((bits >> 8) & 0xFF) | ((pre & 3) << 8));
        // The host-option code travels as a float divided by 100; Remoto multiplies it back and
        // rounds. Example: 37 becomes 0.37 and then 37.
        Gigante.MandarRegras((byte)(bits & 0xFF), new V2(f, codAn / 100f), flags);
        Mandadas++;
    }

    internal static void Remoto(byte alvo, V2 v, short c, byte quem)
    {
        // Tem que vir do anfitrião; com o fingimento ligado, o 9 também vale.
        byte host = 255;
        // If the lookup fails, host stays 255 and only a sender id of 255 matches it.
        try { var h = AmongUsClient.Instance.GetHost(); if (h != null && h.Character != null) host = h.Character.PlayerId; }
        catch { }
        if (quem != host && !(FingirSeguidor && quem == 9))
        { Recusadas++; return; }
        // Rebuilds the 16-bit mask from the byte and the flags' low byte, reversing Quadro's
        // split.
        int bits = alvo | ((c & 0xFF) << 8);
        // The two preset bits can hold 3, which is clamped to 2.
        var pre = (Preset)System.Math.Max(0, System.Math.Min(2, (c >> 8) & 3));
        float inten = UnityEngine.Mathf.Clamp(v.X, 0.2f, MaiorIntensidade);
        OpcoesDoAnfitriao.DoHost((int)System.Math.Round(v.Y * 100));
        // Only the first packet, or a change in preset or intensity above 0.001, reapplies
        // physics. A change in rule bits alone does not.
        bool formaMudou = !_temDoHost || pre != _presetDoHost
            || System.Math.Abs(inten - _intensidadeDoHost) > 0.001f;
        _bitsDoHost = bits; _presetDoHost = pre; _intensidadeDoHost = inten;
        _temDoHost = true; _recebidaEm = UnityEngine.Time.unscaledTime; Recebidas++;
        // Lets Valer see the new mask within the same frame.
        Invalidar();
        if (formaMudou) Ajustes.AplicarPreset();
    }

    public static string Resumo()
    {
        string s = $"regras: seguindoHost={SeguindoHost} temDoHost={_temDoHost}"
            + $" mandadas={Mandadas} recebidas={Recebidas} recusadas={Recusadas}"
            + (_temDoHost ? " ha=" + (UnityEngine.Time.unscaledTime - _recebidaEm).ToString("0.0",
                System.Globalization.CultureInfo.InvariantCulture) + "s" : "")
            + $" preset={PresetAgora} intensidade="
            + IntensidadeAgora.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " [";
        foreach (var r in _regras)
            if (r != null) s += $"{r.Cfg.Definition.Key}={(r.Value ? 1 : 0)} ";
        // Removes the trailing space left by the last rule entry before closing the bracket.
        return s.TrimEnd() + "]";
    }
}

// As opções que o criador da sala BELREREN BR pôs. Vêm do BelreRenServidor;
// se faltar, cada jogador usa o que escolheu no computador.
internal static partial class SalaBelrerenBr
{
    /// <summary>
    /// Ids of the room options written by the server.
    /// </summary>
    public const string Fisica = "bracos_fisica",
        Forca = "bracos_forca", Agarrar = "bracos_agarrar",
        AgarrarTempo = "bracos_agarrar_tempo", AgarrarImune = "bracos_agarrar_imune",
        Arremessar = "bracos_arremessar", Empurrar = "bracos_empurrar",
        CorposId = "bracos_corpos", Rastro = "bracos_rastro", FacaId = "bracos_faca",
        DutosId = "bracos_dutos", PortasId = "bracos_portas", Cenario = "bracos_cenario",
        Tarefas = "bracos_tarefas", Cansaco = "bracos_cansaco";

    /// <summary>
    /// Every id polled on each read. Their order fixes the order of the signature string.
    /// </summary>
    private static readonly string[] _idsNovos =
    {
        Fisica, Forca, Agarrar, AgarrarTempo, AgarrarImune, Arremessar, Empurrar,
        CorposId, Rastro, FacaId, DutosId, PortasId, Cenario, Tarefas, Cansaco,
        "bracos_pegar", "bracos_conserto", "bracos_cameras", "bracos_caos",
        "bracos_infinitos", "bracos_super_forca", "bracos_quicam", "bracos_agarrao_livre",
    };
    // As opções que chegaram, por id ("on"/"off" ou o número), já
    // conferidas. Uma assinatura delas conta cada vez que mudam.
    private static readonly System.Collections.Generic.Dictionary<string, string> _novos = new();
    /// <summary>
    /// Concatenation of "id=value;" for each present option in list order. It stays empty when
    /// nothing has arrived.
    /// </summary>
    private static string _assinatura = "";
    internal static int Mudancas;
    // A sala (GameId) e a hora em que as opções chegaram: na mesma sala, por
    // 45 segundos, a falta delas não apaga as de antes.
    private static int _salaDosNovos;
    private static float _novosEm = -99f;  // quando cada opção foi confirmada

    /// <summary>
    /// Parsed room values. Each is null when absent or not one of the accepted values.
    /// </summary>
    private static float? _forca, _tempo, _imune, _cansaco;
    private static Preset? _preset;
    private static bool _foraDoBr;
    /// <summary>
    /// unscaledTime until which the network keeps the arms on. Zero ends it.
    /// </summary>
    private static float _pelaRedeAte;

    // Se uma opção nova escrita pelo BelreRenServidor estiver presente,
    // ela decide.
    private static void LerNovos(bool tem,
        System.Collections.Generic.Dictionary<string, string>? doReplay = null)
    {
        // Both stay at zero/false in free play, when not connected, or when the client lookup
        // throws.
        int sala = 0;
        bool naSala = false;
        try
        {
            var ac = AmongUsClient.Instance;
            if (ac != null && ac.NetworkMode != NetworkModes.FreePlay && ac.AmConnected)
            { naSala = true; sala = ac.GameId; }
        }
        catch { }
        // Grace period for a live read that finds no room options in the same game. Example:
        // confirmed at t=100 and missing at t=130, the old options are kept; missing at t=146,
        // they are cleared.
        if (doReplay == null && !tem && naSala && _novos.Count > 0
            && sala == _salaDosNovos && UnityEngine.Time.unscaledTime - _novosEm < 45f)
            return;
        // Only a read that confirms the room restarts the 45-second window.
        if (tem) { _salaDosNovos = sala; _novosEm = UnityEngine.Time.unscaledTime; }
        _novos.Clear();
        string linha = "";
        foreach (string id in _idsNovos)
        {
            string? val = null;
            // Replay options take precedence over the live server, and ids missing from the replay
            // are skipped.
            if (doReplay != null) doReplay.TryGetValue(id, out val);
            else if (tem && _valor != null)
            {
                // A failed call leaves val null, so that id is treated as absent.
                try { val = _valor.Invoke(null, new object[] { id }) as string; }
                catch { }
            }
            if (val == null) continue;
            _novos[id] = val;
            linha += id + "=" + val + ";";
        }
        // Parsing runs only when the signature changed, so unchanged options keep their cached
        // values.
        if (linha != _assinatura)
        {
            _assinatura = linha;
            Mudancas++;
            // Values are snapped to the accepted lists. Example: "1.5" gives 1.5, while "1.6"
            // gives null and the local setting is used.
            _forca = LerNumero(Forca, 0.5f, 0.75f, 1f, 1.5f, 2f, 3f, 4f);
            _tempo = LerNumero(AgarrarTempo, 1f, 2f, 3f, 5f);
            _imune = LerNumero(AgarrarImune, 3f, 5f, 10f, 15f);
            _cansaco = LerNumero(Cansaco, 0f, 1f, 2f);
            _preset = null;
            if (_novos.TryGetValue(Fisica, out string? pre))
            {
                // An unknown preset name leaves the room preset unset.
                _preset = pre switch
                {
                    "leve" => Preset.Leve,
                    "party" => Preset.Party,
                    "caos" => Preset.CaosTotal,
                    _ => null,
                };
            }
            // RegrasDaSala caches per frame, so it must recompute with the new options.
            RegrasDaSala.Invalidar();
        }
    }
    // "on"/"off" → ligado ou não; senão, não manda.
    public static bool? Liga(string id)
    {
        if (id == null) return null;
        Ler();
        if (!_novos.TryGetValue(id, out string? v)) return null;
        // Any string other than "on" or "off" counts as no opinion.
        return v == "on" ? true : v == "off" ? false : null;
    }
    public static string? ValorDaSala(string id)
    { if (id == null) return null; Ler(); return _novos.TryGetValue(id, out string? v) ? v : null; }
    private static float? LerNumero(string id, params float[] aceitos)
    {
        if (!_novos.TryGetValue(id, out string? v)) return null;
        // Invariant culture makes "1.5" parse the same in every locale.
        if (!float.TryParse(v, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float n)) return null;
        // Returns the accepted constant itself, within 0.001, so callers see exact values.
        foreach (float a in aceitos) if (System.Math.Abs(a - n) < 0.001f) return a;
        return null;
    }
    public static float? ForcaDaSala { get { Ler(); return _forca; } }
    public static float SegundosDoAgarrao
    { get { if (OpcoesDoAnfitriao.AgarraoSemLimite) return 600f; Ler(); return _tempo ?? 3f; } }
    public static float ImunidadeDoAgarrao
    { get { if (OpcoesDoAnfitriao.AgarraoSemLimite) return 1f; Ler(); return _imune ?? 5f; } }
    public static Preset? PresetDaSala { get { Ler(); return _preset; } }
    public static float CansacoAgora
    { get { Ler(); return _cansaco ?? Ajustes.CansacoDoBraco.Value; } }
    /// <summary>
    /// The scenery stays on unless the room says "off".
    /// </summary>
    public static bool CenarioLigado => Liga(Cenario) ?? true;
    /// <summary>
    /// Zeroing the poll time makes the next Ler read immediately instead of waiting for its
    /// one-second throttle.
    /// </summary>
    internal static void LerJa() { _prox = 0; }
    public static string ResumoDasOpcoes()
    {
        Ler();
        return "opcoes da sala: " + (_assinatura.Length == 0 ? "nenhuma" : _assinatura)
            + " mudancas=" + Mudancas;
    }
    private static System.Reflection.MethodInfo? _valor;
    private static System.Reflection.PropertyInfo? _temSalaP;
    private static System.Reflection.FieldInfo? _temSalaF;
    private static bool _procurou;
    private static float _prox;
    private static string? _bracos, _alcance, _impDuto, _alcanceDuto;  // null = a sala não disse nada
    private static string? _bracosSo;  // on/off: se o "só braços" fica ligado

    private static void Procurar()
    {
        // Set first, so the search runs only once even when it finds nothing or throws. _valor
        // then stays null and later reads fall back to local settings.
        _procurou = true;
        try
        {
            foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                // The first loaded assembly that has this full type name wins.
                var t = asm.GetType("GarroTo.Servidor.OpcoesDaSalaPublicas", false);
                if (t != null)
                {
                    _valor = t.GetMethod("Valor", System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.Static, null,
                        new[] { typeof(string) }, null);
                    // TemSala may be either a property or a field; both are looked up and Ler
                    // prefers the property.
                    _temSalaP = t.GetProperty("TemSala", System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.Static);
                    _temSalaF = t.GetField("TemSala", System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.Static);
                    Plugin.Registro.LogInfo("[arms] opções da sala do BELREREN BR: "
                        + (_valor != null ? "achei" : "classe sem Valor(string)"));
                    break;
                }
            }
        }
        catch (System.Exception e) { Plugin.Registro.LogWarning("[arms] opções da sala: " + e.Message); }
    }

    private static void Ler()
    {
        // Every public getter calls Ler, so this throttle bounds the reflection cost to once per
        // second.
        if (UnityEngine.Time.unscaledTime < _prox) return;
        _prox = UnityEngine.Time.unscaledTime + 1f;  // confere de segundo em segundo
        // Refreshed even during a replay, so the region checks always reflect the live connection.
        _foraDoBr = OnlineForaDoBr();
        if (!_procurou) Procurar();
        // O replay tem a sala dele: as opções guardadas junto com a partida,
        // não as ao vivo.
        var doReplay = TocarReplay.Opcoes;
        if (doReplay != null)
        {
            LerNovos(false, doReplay);
            // TryGetValue writes null for missing keys, so a replay without a key clears that
            // option.
            doReplay.TryGetValue("bracos", out _bracos);
            doReplay.TryGetValue("bracos_alcance", out _alcance);
            doReplay.TryGetValue("bracos_impostor_duto", out _impDuto);
            doReplay.TryGetValue("bracos_alcance_duto", out _alcanceDuto);
            doReplay.TryGetValue("bracos_so", out _bracosSo);
            return;
        }
        // Cleared before the live read, so an absent room or a failure leaves no stale strings.
        _bracosSo = null;
        _bracos = _alcance = _impDuto = _alcanceDuto = null;
        if (_valor == null) { LerNovos(false); return; }
        try
        {
            // If neither member was found, tem is false. A null value makes the cast throw, which
            // the catch handles.
            bool tem = _temSalaP != null ? (bool)_temSalaP.GetValue(null)!
                : _temSalaF != null && (bool)_temSalaF.GetValue(null)!;
            LerNovos(tem);
            // Without a room, the arm strings stay null and the local settings decide.
            if (!tem) return;
            _bracos = _valor.Invoke(null, new object[] { "bracos" }) as string;
            _alcance = _valor.Invoke(null, new object[] { "bracos_alcance" }) as string;
            _impDuto = _valor.Invoke(null, new object[] { "bracos_impostor_duto" }) as string;
            _alcanceDuto = _valor.Invoke(null, new object[] { "bracos_alcance_duto" }) as string;
            _bracosSo = _valor.Invoke(null, new object[] { "bracos_so" }) as string;
        }
        catch
        {
            // Any reflection failure drops all arm strings at once.
            _bracosSo = null;
            _alcanceDuto = _impDuto = _alcance = _bracos = null;
        }
    }

    public static string PorQueNao()
    {
        Ler();
        // Reasons are checked in this order, so the region problem is reported ahead of a missing
        // server or missing options.
        if (_foraDoBr)
            return "sala online fora da região BelreRen BR: os braços e a rede só funcionam no BELREREN BR";
        if (_valor == null) return "sem o BelreRenServidor (as opções da sala vêm dele)";
        bool tem = false;
        try { tem = _temSalaP != null ? (bool)_temSalaP.GetValue(null)!
            : _temSalaF != null && (bool)_temSalaF.GetValue(null)!; } catch { }
        if (!tem) return "as opções da sala do BELREREN BR ainda não chegaram"
            + " (sem a chave da conta, outra região, ou começo da partida)";
        if (_bracos == "off") return "a sala está com Braços DESLIGADO";
        return "a sala não tem a opção Braços ligada (" + (_bracos ?? "sem valor") + ")";
    }
    // Ligado quando a sala ("on" na opção "só braços") ou o teste
    // (FingirSoBracos) manda.
    internal static bool FingirSoBracos;
    public static bool SoBracosNaSala
    {
        // The test flag wins without polling.
        get { if (FingirSoBracos) return true; Ler(); return _bracosSo == "on"; }
    }
    // Só fora de outra região online: a sala ligou os braços, ou a rede
    // ligou por um tempo.
    public static bool BracosLigadosNaSala
    {
        get
        {
            Ler();
            // Outside the BR region this is always false, even while the network has turned the
            // arms on.
            return !_foraDoBr && (_bracos == "on" || PelaRede);
        }
    }
    // Partida online conectada fora da região BelreRen BR.
    private static bool OnlineForaDoBr()
    {
        try
        {
            var ac = AmongUsClient.Instance;
            // Only OnlineGame mode counts, so free play and other modes are never "outside".
            return ac != null && ac.NetworkMode == NetworkModes.OnlineGame
                && ac.AmConnected && !NaRegiaoBelrerenBr();
        }
        catch { return false; }
    }
    internal static bool ForaDoBr { get { Ler(); return _foraDoBr; } }
    public static bool BracosDesligadosNaSala
    {
        get
        {
            Ler();
            // A room "off" is overridden while the network timer is running.
            return _bracos == "off" && !PelaRede;
        }
    }
    private static bool PelaRede => UnityEngine.Time.unscaledTime < _pelaRedeAte;
    internal static void LigadoPelaRede(float segundos)
    { _pelaRedeAte = System.Math.Max(_pelaRedeAte, UnityEngine.Time.unscaledTime + segundos); }
    internal static void DesligadoPeloServidor() { _pelaRedeAte = 0f; }
    internal static bool NaRegiaoBelrerenBr()
    {
        try
        {
            var sm = DestroyableSingleton<ServerManager>.Instance;
            return sm != null && sm.CurrentRegion != null
                && sm.CurrentRegion.Name == "BelreRen BR";
        }
        catch { return false; }
    }
    internal static string? OpcaoBracos { get { Ler(); return _bracos; } }
    // Uma região online nossa que NÃO é a do BelreRen BR (nem de teste ou
    // local): devolve o nome dela.
    internal static string? RegiaoParecida()
    {
        try
        {
            var ac = AmongUsClient.Instance;
            if (ac == null || ac.NetworkMode == NetworkModes.FreePlay || !ac.AmConnected
                || PlayerControl.LocalPlayer == null) return null;
            var sm = DestroyableSingleton<ServerManager>.Instance;
            string? nome = sm != null && sm.CurrentRegion != null ? sm.CurrentRegion.Name : null;
            // The exact BR name, an empty name and a missing name give null before the lowercase
            // check.
            if (string.IsNullOrEmpty(nome) || nome == "BelreRen BR") return null;
            var n = nome.ToLowerInvariant();
            // The comparison ignores case: names with "belreren" count, but not test or local
            // ones.
            return (n.Contains("belreren") && !n.Contains("teste") && !n.Contains("local"))
                ? nome : null;
        }
        catch { return null; }
    }
    internal static bool NaSalaOnlineBelrerenBr()
    {
        try
        {
            var ac = AmongUsClient.Instance;
            // Any connected mode other than free play counts, as long as there is a local player
            // and the region is BelreRen BR.
            return ac != null && ac.NetworkMode != NetworkModes.FreePlay && ac.AmConnected
                && PlayerControl.LocalPlayer != null && NaRegiaoBelrerenBr();
        }
        catch { return false; }
    }
    public static AlcanceBraco Alcance
    {
        get
        {
            Ler();
            // A missing or unknown room value falls back to the player's local reach.
            return _alcance switch
            {
                "curto" => AlcanceBraco.Curto,
                "longo" => AlcanceBraco.Longo,
                "normal" => AlcanceBraco.Normal,
                _ => Ajustes.Alcance.Value,
            };
        }
    }
    public static bool ImpostorUsaBracoNoDuto
    {
        get
        {
            Ler();
            // "on" forces true and "off" forces false; anything else uses the local setting.
            return _impDuto == "on" || (_impDuto != "off" && Ajustes.ParasitaNoDuto.Value);
        }
    }
    public static AlcanceDuto AlcanceNoDuto
    {
        get
        {
            Ler();
            // Unknown or missing values fall back to the local vent reach.
            return _alcanceDuto switch
            {
                "normal" => AlcanceDuto.Normal,
                "longo" => AlcanceDuto.Longo,
                "muito_longo" => AlcanceDuto.MuitoLongo,
                "infinito" => AlcanceDuto.Infinito,
                _ => Ajustes.AlcanceNoDuto.Value,
            };
        }
    }
    // O comprimento (em tiles) do alcance da sala.
    public static float ComprimentoDoBraco() => Alcance switch
    {
        AlcanceBraco.Curto => 0.4f,
        AlcanceBraco.Longo => 0.7f,
        _ => 0.52f,
    };

    // A corda (em tiles) do vínculo no duto pelo alcance da opção.
    public static float CordaNoDuto(float comprimentoMundo) => AlcanceNoDuto switch
    {
        AlcanceDuto.Longo => comprimentoMundo * 6f,
        AlcanceDuto.MuitoLongo => comprimentoMundo * 15f,
        AlcanceDuto.Infinito => float.PositiveInfinity,
        _ => 0f,   // Normal: não salta, o duto age como no normal
    };
}
