using System.Collections.Generic;
using AmongUs.GameOptions;
using Il2CppInterop.Runtime.InteropTypes;
using BepInEx.Logging;
using UnityEngine;
using RaldeVel.Nucleo;
using RaldeVel.Nucleo.Rede;

namespace RaldeVel.Jogo;

/// <summary>
/// Liga os braços ao jogo: um <see cref="BracosDoJogador"/> por pessoa na partida.
/// </summary>
internal static class Bracos
{
    /// <summary>
    /// Keyed by the native PlayerControl pointer; an entry lives as long as that same object stays
    /// in AllPlayerControls.
    /// </summary>
    private static readonly Dictionary<nint, BracosDoJogador> _todos = new();
    private static readonly List<nint> _sumiram = new();
    private static int _quadro;
    private static Qualidade _qualidade = Qualidade.Media;

    /// <summary>Nosso braço (do jogador local), quando estamos em partida.</summary>
    public static BracosDoJogador Local { get; private set; }

    /// <summary>Fonte da entrada dos braços. Por padrão é <see cref="EntradaPc"/>.</summary>
    public static readonly IEntradaBracos EntradaPcPadrao = new EntradaPc();
    public static IEntradaBracos Entrada = EntradaPcPadrao;

    /// <summary>Entrada que, quando definida, substitui <see cref="Entrada"/> nos braços locais.</summary>
    public static IEntradaBracos EntradaForcada;

    /// <summary>Transporte da rede dos braços.</summary>
    public static ITransporteBracos Transporte = new TransporteLocal();
    /// <summary>
    /// Message layout is byte 0 for the version, then the compact state written from offset 1.
    /// Enviar and the mirror both use the whole 8-byte length, and the buffer is reused on every
    /// send.
    /// </summary>
    private static readonly byte[] _buf = new byte[8];

    /// <summary>PlayerId do espelho de teste, ou -1 quando desligado.</summary>
    public static int EspelhoId = -1;

    /// <summary>A qualidade aplicada agora.</summary>
    public static Qualidade QualidadeAgora => _qualidade;

    /// <summary>Quantos braços-jogador existem agora.</summary>
    public static int Quantos => _todos.Count;
    public static IEnumerable<BracosDoJogador> Todos => _todos.Values;
    public static int TrocasDeQualidade;

    private static float _proxEnvio;
    private static byte _seq;
    private static EstadoCompacto _ultimoEnviado;
    private static bool _jaEnviou;
    private static float _proxMesmo;
    /// <summary>
    /// Starting far in the past keeps the first reading outside the 4 s grace window.
    /// </summary>
    private static float _ultimoAtivo = -99f;
    public static int EstadosMontados;

    /// <summary>Leitura crua: mod ligado e não fingindo desligado; no treino livre sempre,
    /// senão vale o que a sala diz.</summary>
    private static bool AtivosCru
    {
        get
        {
            try
            {
                if (!Ajustes.Ligado.Value || FingirDesligado) return false;
                var c = AmongUsClient.Instance;
                if (c == null) return false;

                // No treino livre os braços valem sempre.
                if (c.NetworkMode == NetworkModes.FreePlay)
                    return true;

                return SalaBelrerenBr.BracosLigadosNaSala;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Vida dos braços com histerese: depois da última leitura crua ligada, seguem ativos
    /// por até 4 segundos enquanto o mod estiver ligado.</summary>
    public static bool Ativos
    {
        get
        {
            if (ModoReplay.Tocando)
            {
                // No replay não há braços ao vivo. Marca "sumiu" para a próxima partida.
                _ultimoAtivo = -99f;
                return false;
            }
            // Em 1ª pessoa no 3D sem o Arms, os braços ficam desligados.
            bool semArms = ContratoPrimeiraPessoa.SemArmsNo3D;
            // Logs and counts only on a change, not every frame.
            if (semArms != _semArmsNo3D)
            {
                _semArmsNo3D = semArms;
                TrocasSemArms++;
                try
                {
                    Plugin.Registro.LogInfo(semArms
                        ? "[arms] 1ª pessoa sem o Arms no 3D: braços, botões e teclas do Arms desligados neste jogo"
                        : "[arms] 1ª pessoa saiu do 3D sem Arms: braços de volta");
                }
                catch
                {
                }
            }
            if (semArms)
            {
                // Reset here too, so leaving this mode gives no grace period from before it.
                _ultimoAtivo = -99f;
                return false;
            }
            if (AtivosCru)
            {
                _ultimoAtivo = Time.unscaledTime;
                return true;
            }

            try
            {
                // Grace period: if the raw reading drops briefly, for example for 1 s, the arms
                // stay up. Only after 4 s without a raw "on" do they go down. Turning the mod off
                // ends the grace at once.
                if (Ajustes.Ligado.Value && Time.unscaledTime - _ultimoAtivo < 4f)
                    return true;
            }
            catch
            {
            }

            return false;
        }
    }

    private static bool CenaComBracos()
    {
        try
        {
            if (PlayerControl.LocalPlayer == null) return false;
            if (!Ativos) return false;
            // Arms only exist on the ship or in the lobby.
            return ShipStatus.Instance != null || LobbyBehaviour.Instance != null; // só em partida
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Quando ligado, os braços se comportam como se o mod estivesse desligado.</summary>
    internal static bool FingirDesligado;
    public static int Desmontagens;

    /// <summary>Último valor visto de "1ª pessoa sem o Arms no 3D".</summary>
    private static bool _semArmsNo3D;
    public static int TrocasSemArms;

    public static void Quadro(float dt)
    {
        // Em replay os braços desenham só os jogadores gravados. A cada troca de palco
        // tudo desmonta limpo.
        bool rep = ModoReplay.Tocando;
        // Any switch between replay and live play tears everything down, so live arms never carry
        // into the replay or the reverse.
        if (rep != _doPalco)
        {
            Limpar();
            _doPalco = rep;
        }

        if (rep)
        {
            if (TocarReplay.Ativo && Ajustes.Ligado.Value)
                QuadroDoReplay(dt);
            else
                Limpar();
            return;
        }

        if (!Ajustes.Ligado.Value || !CenaComBracos())
        {
            Limpar();
            return;
        }

        var q = Desempenho.Qualidade;

        // Refreshed before any arms are created below, so new ones use the room's current length.
        Ajustes.Perfil.Comprimento = SalaBelrerenBr.ComprimentoDoBraco();

        if (q != _qualidade)
        {
            _qualidade = q;
            // Existing arms switch quality here; new ones take _qualidade when they are built.
            foreach (var b in _todos.Values)
            {
                try { b.TrocarQualidade(q); } catch { }
            }
            TrocasDeQualidade++;
        }
        _quadro++;

        var local = PlayerControl.LocalPlayer;
        var locPtr = local.Pointer;
        // Reset every frame; if the local player has no entry, Local stays null and Rede sends
        // nothing.
        Local = null;

        // 1) traz/atualiza um BracosDoJogador pra cada pessoa.
        var todos = PlayerControl.AllPlayerControls;
        for (int i = 0; i < todos.Count; i++)
        {
            var pc = todos[i];
            if (pc == null) continue;
            var ptr = pc.Pointer;
            if (!_todos.TryGetValue(ptr, out var b))
            {
                b = new BracosDoJogador(pc, _qualidade);
                _todos[ptr] = b;
                // A pose que chegou pela rede antes de o braço existir ficou pendente: aplica agora.
                try
                {
                    // A pose that arrived before the arms existed is applied only once, on
                    // creation.
                    if (RedeBracos.PegarPendente(pc.PlayerId, out var pend))
                        b.AplicarRemoto(in pend);
                }
                catch { }
            }
            // Stamping with this frame's number is what step 2 uses to decide who left. An entry
            // not stamped here is destroyed this same frame.
            b.Visto = _quadro;
            b.Local = ptr == locPtr;
            if (b.Local) Local = b;
        }

        // 2) limpa quem saiu da partida (fora do foreach do dicionário).
        _sumiram.Clear();
        foreach (var kv in _todos)
            if (kv.Value.Visto != _quadro) _sumiram.Add(kv.Key);
        // Keys are gathered first because removing from a Dictionary while enumerating it throws.
        foreach (var ptr in _sumiram) { _todos[ptr].Destruir(); _todos.Remove(ptr); }

        long t0 = Perf.Ini();
        try { HudCelular.Quadro(); }
        catch (System.Exception e) { if (_quadro % 300 == 1) Plugin.Registro.LogWarning($"[arms] hud do celular: {e.Message}"); }
        try { AgarrarAlvo.Quadro(Local); }
        catch (System.Exception e) { if (_quadro % 300 == 1) Plugin.Registro.LogWarning($"[arms] alvo: {e.Message}"); }
        Bloqueios.ObservarSemGancho();
        Perf.Fim("b.hud+alvo", t0);

        t0 = Perf.Ini();
        Interacoes.AntesDaFisica();
        Perf.Fim("b.antes", t0);

        t0 = Perf.Ini();
        // 3) move cada um; só o braço local lê a entrada.
        foreach (var b in _todos.Values)
        {
            try
            {
                ComandosDosBracos? com = null;
                if (b.Local)
                {
                    var c = new ComandosDosBracos();
                    var corpo = new CorpoParaEntrada
                    {
                        OmbroE = b.OmbroE, OmbroD = b.OmbroD, Centro = b.Centro, Escala = b.Escala
                    };
                    // The mirror also looks at Local, so the input must come from the local entry
                    // only.
                    var entrada = EntradaForcada ?? Entrada; // a entrada forçada tem a vez
                    // With the arms hidden, no input is read and the commands keep their defaults.
                    if (b.Visivel) entrada.Ler(ref c, in corpo);
                    if (b.Visivel && HudCelular.Ligado && ContratoPrimeiraPessoa.Frente3D(out var frente))
                        Girar3D(ref c, b, frente);
                    com = c;
                }
                b.Quadro(dt, com);
            }
            catch (System.Exception e) { if (_quadro % 300 == 1) Plugin.Registro.LogWarning($"[arms] braços de {SafeNome(b)}: {e.GetType().Name}: {e.Message}"); }
        }
        Perf.Fim("b.fisica", t0);

        t0 = Perf.Ini();
        try { Interacoes.DepoisDaFisica(dt); }
        catch (System.Exception e) { if (_quadro % 300 == 1) Plugin.Registro.LogWarning($"[arms] interações: {e}"); }
        Perf.Fim("b.depois", t0);

        // 4) rede: o nosso estado vai para os outros, 15 vezes por segundo.
        t0 = Perf.Ini();
        Rede(dt);
        Perf.Fim("b.rede", t0);
    }

    public static bool NoPalco => _doPalco;

    /// <summary>Quadro com o replay tocando: os braços representam só os jogadores gravados
    /// (TocarReplay.TemDado), com a pose da gravação e sem entrada.</summary>
    private static void QuadroDoReplay(float dt)
    {
        bool emCena;
        try
        {
            emCena = PlayerControl.LocalPlayer != null && (ShipStatus.Instance != null || LobbyBehaviour.Instance != null);
        }
        catch
        {
            emCena = false;
        }

        if (!emCena)
        {
            Limpar();
            return;
        }

        var q = Desempenho.Qualidade;
        Ajustes.Perfil.Comprimento = SalaBelrerenBr.ComprimentoDoBraco();
        if (q != _qualidade)
        {
            _qualidade = q;
            foreach (var b in _todos.Values)
            {
                try { b.TrocarQualidade(q); } catch { }
            }
            TrocasDeQualidade++;
        }
        _quadro++;

        var local = PlayerControl.LocalPlayer;
        var locPtr = local.Pointer;
        Local = null;                                       // no replay nunca pega no jogador

        // 1) quem tem dado gravado ganha braço; os outros saem do palco no passo 2.
        var todos = PlayerControl.AllPlayerControls;
        for (int i = 0; i < todos.Count; i++)
        {
            var pc = todos[i];
            if (pc == null) continue;
            var ptr = pc.Pointer;
            if (ptr == locPtr) continue;                    // o jogador local não ganha braço no replay
            if (!TocarReplay.TemDado(pc.PlayerId)) continue;

            if (!_todos.TryGetValue(ptr, out var b))
            {
                b = new BracosDoJogador(pc, _qualidade);
                _todos[ptr] = b;
            }

            try
            {
                // In replay the recorded pose is fetched every frame, not only on creation.
                if (TocarReplay.PegarPendente(pc.PlayerId, out var pend))
                    b.AplicarRemoto(in pend, forcar: true);
            }
            catch { }
            b.Visto = _quadro;
            b.Local = false;
        }

        // 2) quem saiu do palco desmonta limpo (fora do foreach do dicionário).
        _sumiram.Clear();
        foreach (var kv in _todos)
            if (kv.Value.Visto != _quadro) _sumiram.Add(kv.Key);
        foreach (var ptr in _sumiram) { _todos[ptr].Destruir(); _todos.Remove(ptr); }

        // 3) move os de palco, sem entrada.
        foreach (var b in _todos.Values)
        {
            try { b.Quadro(dt, null); }
            catch (System.Exception e) { if (_quadro % 300 == 1) Plugin.Registro.LogWarning($"[arms] replay: braços de {SafeNome(b)}: {e.GetType().Name}: {e.Message}"); }
        }

        try { Faca.FacasDosOutros(); } catch { }
    }

    /// <summary>Manda o nosso estado pra os outros de vez em quando, só se mudou.</summary>
    private static void Rede(float dt)
    {
        if (Local == null || !Local.Visivel) return;
        float agora = Time.unscaledTime;
        if (agora < _proxEnvio) return;
        // 1/15 ≈ 0.067 s between checks, measured in unscaled time so game time scaling does not
        // change the rate.
        _proxEnvio = agora + 1f / 15f;

        var e = Local.Compactar(_seq);
        // Pula o envio se nada mudou, sem espelho, e ainda não passou meio segundo.
        if (!(_jaEnviou && e.QuaseIgual(_ultimoEnviado) && EspelhoId < 0 && agora < _proxMesmo))
        {
            _proxMesmo = agora + 0.5f; // mesmo parado, reenvia a cada meio segundo
            // The byte wraps from 255 to 0. Compactar got the old number; the sent state carries
            // the incremented one.
            _seq++;
            e.Seq = _seq;
            _ultimoEnviado = e;
            _jaEnviou = true;
            _buf[0] = 1;                  // versão da mensagem
            e.Escrever(_buf, 1);          // posição fixa, sem alocar lista
            EstadosMontados++;
            Transporte.Enviar(_buf, _buf.Length);
        }

        // Espelho de teste: o último estado volta pro próprio jogador, aplicado
        // aos braços do jogador com o PlayerId do espelho.
        if (EspelhoId >= 0 && EstadoCompacto.Ler(_buf, 1, _buf.Length, out var volta))
            foreach (var b in _todos.Values)
                if (!b.Local && b.Pc != null && b.Pc.PlayerId == EspelhoId) { b.AplicarRemoto(in volta); break; }
    }

    public static BracosDoJogador DoJogador(byte playerId)
    {
        foreach (var b in _todos.Values)
            if (b.Pc != null && b.Pc.PlayerId == playerId) return b;
        return null;
    }

    private static bool _doPalco;

    /// <summary>Desce tudo. Roda quando a partida acaba ou quando o Ajustes.Ligado cai.</summary>
    public static void Limpar()
    {
        // With no arms, none of the shutdown below runs and Desmontagens is not counted. This
        // keeps the every-frame calls from Quadro cheap while off.
        if (_todos.Count == 0) return;
        try { RaldeVel.Jogo.Presos.Desligar(); }
        catch (System.Exception e) { Plugin.Registro.LogWarning($"[arms] desligar presos: {e.Message}"); }
        try { RaldeVel.Jogo.Porao.Desligar(); }
        catch (System.Exception e) { Plugin.Registro.LogWarning($"[arms] desligar porão: {e.Message}"); }
        try { RaldeVel.Jogo.Faca.Esconder(); } catch { }
        Desmontagens++;
        try { AgarrarAlvo.Limpar(); } catch { }
        foreach (var b in _todos.Values) b.Destruir();
        _todos.Clear();
        Interacoes.Limpar();
        Local = null;
    }

    /// <summary>Gira os alvos das mãos controladas neste quadro para a frente do 3D,
    /// em torno do respectivo ombro.</summary>
    private static void Girar3D(ref ComandosDosBracos c, BracosDoJogador b, V2 fw)
    {
        // right is fw turned a quarter turn clockwise. The hand offset's X goes along right and
        // its Y along fw. Example: fw=(1,0) gives right=(0,-1), so an offset of (0,1) becomes
        // (1,0).
        var right = new V2(fw.Y, -fw.X);
        if (c.CtrlE)
        {
            var dE = c.AlvoE - b.OmbroE;
            c.AlvoE = b.OmbroE + right * dE.X + fw * dE.Y;
        }
        if (c.CtrlD)
        {
            var dD = c.AlvoD - b.OmbroD;
            c.AlvoD = b.OmbroD + right * dD.X + fw * dD.Y;
        }
    }

    private static string SafeNome(BracosDoJogador b)
    {
        // Used inside catch blocks, so it must not throw; any failure gives "?".
        try { return b.Pc.Data != null ? b.Pc.Data.PlayerName : "#" + b.Pc.PlayerId; }
        catch { return "?"; }
    }
}
