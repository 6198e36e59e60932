/*
 * Sends and receives arm-related messages between players over a server bridge, and shows the
 * local player why arms are or are not working. Outgoing messages are packed into a shared buffer
 * by RedeBracos.Mandar, then passed to TransporteBelrerenBr.Enviar, which limits traffic per
 * one-second window and queues reliable packets that go over the limit. Incoming packets go
 * through ReceberDe, which checks size, rate and sender before applying states to that player's
 * arms or handing events to Tratar. Quadro must run every frame: it drains the queue, ticks the
 * bridge, writes a change-only log line every 10 s and raises on-screen notices when the link
 * state changes.
 */
using System;
using System.Collections.Generic;
using AmongUs.GameOptions;
using RaldeVel.Nucleo;
using RaldeVel.Nucleo.Rede;
using HarmonyLib;
using InnerNet;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>
/// Transporte dos braços: os pacotes saem pela ponte do servidor, com um
/// limite de pacotes por segundo; o confiável que passa do limite espera na
/// fila e sai depois.
/// </summary>
internal sealed class TransporteBelrerenBr : ITransporteBracos
{
    public string Nome => "belreren-br";

    // Os braços viajam pela ponte do servidor, não pela RPC do jogo.
    public bool PelaPonte => true;

    /// <summary>
    /// Label for the route, used in Resumo and the periodic log line.
    /// </summary>
    public string Por => PelaPonte ? "ponte do servidor" : "RPC 211";

    /// <summary>
    /// Checks run in order and the first one that fails sets falta and returns false; any exception
    /// also gives false, with the exception's type name as the reason.
    /// </summary>
    public bool SalaComBracos(out string falta)
    {
        falta = null;
        try
        {
            // The config switch is checked before anything in the game is touched.
            if (!Ajustes.RedeLigada.Value) { falta = "[Rede] Ligada = false no .cfg"; return false; }
            var c = AmongUsClient.Instance;
            if (c == null || c.NetworkMode == NetworkModes.FreePlay || !c.AmConnected)
            { falta = "fora de sala online"; return false; }
            if (PlayerControl.LocalPlayer == null) { falta = "sem boneco ainda"; return false; }
            // Sem os braços ligados na sala, ninguém vê os braços dos outros.
            if (!SalaBelrerenBr.BracosLigadosNaSala)
            { falta = SalaBelrerenBr.PorQueNao(); return false; }
            return true;
        }
        catch (Exception ex) { falta = ex.GetType().Name; return false; }
    }

    public bool Online
    {
        get
        {
            // Needs both the room checks and, on the bridge route, a ready bridge.
            if (!SalaComBracos(out _)) return false;
            // Com a ponte, só vale depois que o celular está pronto.
            return !PelaPonte || PonteCelular.Pronta;
        }
    }

    // ── limite de tráfego ──────────────────────────────────────────
    // No máximo TetoTotal pacotes por janela de 1 segundo. O confiável que
    // passar disso espera na fila e sai em Esvaziar; o comum é descartado.
    private float _janela;
    private int _naJanela;
    /// <summary>
    /// Static diagnostic counters: Segurados counts dropped unreliable packets and Adiados counts
    /// reliable packets queued for later.
    /// </summary>
    public static int Segurados, Adiados;
    private readonly Queue<byte[]> _adiados = new();
    /// <summary>
    /// Shared by both paths; unreliable packets use the lower limits TetoEstado and TetoOutros, so
    /// some room is always left for reliable ones.
    /// </summary>
    private const int TetoTotal = 34;

    /// <summary>
    /// Sends queued packets while the current window has room. Example: with 30 already sent in
    /// this window and 10 queued, 4 go out now and 6 wait for a later frame.
    /// </summary>
    public void Esvaziar()
    {
        if (_adiados.Count == 0) return;
        var agora = Time.unscaledTime;
        // The window restarts once a full second has passed since it began, and the counter goes
        // back to zero.
        if (agora - _janela >= 1f) { _janela = agora; _naJanela = 0; }
        while (_adiados.Count > 0 && _naJanela < TetoTotal)
        {
            var d = _adiados.Dequeue();
            _naJanela++;
            // Queued packets are always sent as reliable.
            Mandar(d, d.Length, true);
        }
    }

    /// <summary>
    /// Only the first n bytes of dados count as the packet.
    /// </summary>
    public void Enviar(byte[] dados, int n, bool confiavel)
    {
        var agora = Time.unscaledTime;
        if (agora - _janela >= 1f) { _janela = agora; _naJanela = 0; }

        if (confiavel)
        {
            // Confiável nunca passa na frente da fila: se já tem gente
            // esperando ou o teto estourou, entra no fim (até 200).
            if (_adiados.Count > 0) Esvaziar();
            if (_naJanela >= TetoTotal || _adiados.Count > 0)
            {
                // The queue holds at most 200 packets; past that, or for an empty packet, the
                // packet is dropped without any count.
                if (_adiados.Count < 200 && dados != null && n > 0)
                {
                    // The caller's buffer is reused by the next send, so the queued packet needs
                    // its own copy.
                    var copia = new byte[n];
                    Array.Copy(dados, copia, n);
                    _adiados.Enqueue(copia);
                    Adiados++;
                }
                return;
            }
        }
        else
        {
            // O estado tem um teto um pouco mais folgado que o resto.
            bool estado = dados != null && n > 0 && dados[0] == 1;
            // Example: after 25 packets in this window, an unreliable packet whose first byte is
            // not 1 is dropped (limit 24), while one whose first byte is 1 still passes until the
            // count reaches 30.
            if (_naJanela >= (estado ? TetoEstado : TetoOutros)) { Segurados++; return; }
        }
        // The window counter goes up before Mandar runs, so a packet that Mandar then drops still
        // uses up a slot.
        _naJanela++;
        Mandar(dados, n, confiavel);
    }

    const int TetoEstado = 30;
    const int TetoOutros = 24;

    /// <summary>Onde o pacote entra: na ponte do servidor.</summary>
    private void Mandar(byte[] dados, int n, bool confiavel)
    {
        // Não tem caminho de RPC do jogo.
        if (PelaPonte)
        {
            // Só manda com a sala dos braços online.
            if (!Online || dados == null || n <= 0) return;
            // Enviados is counted only when the packet is actually handed to the bridge.
            PonteCelular.Enviar(dados, n);
            RedeBracos.Enviados++;
            return;
        }
    }
}

internal static class RedeBracos
{
    /// <summary>
    /// Shown in the route label and counted by Vistos211.
    /// </summary>
    public const byte RpcId = 211;

    public static readonly TransporteBelrerenBr Transporte = new();

    // Estado que veio na rede antes de o boneco do jogador existir aqui.
    private static readonly Dictionary<byte, EstadoCompacto> _pendente = new();
    /// <summary>
    /// Time each pending state arrived, used by PegarPendente to discard states older than 3 s.
    /// </summary>
    private static readonly Dictionary<byte, float> _pendenteEm = new();

    /// <summary>
    /// Last diagnostic message, shown in Resumo and in the log line.
    /// </summary>
    public static string Ultimo = "";

    /// <summary>
    /// One buffer shared by every send; Enviar copies from it when it has to queue a packet.
    /// </summary>
    private static readonly byte[] _buf = new byte[Evento.Tamanho];
    // Por jogador: início da janela de 1s e quantos estados chegaram nela.
    private static readonly Dictionary<byte, (float, int)> _limite = new();

    public static int BarradosSoBracos;    // eventos do porão que o "só os braços" barrou
    public static int Recebidos, Enviados;
    public static int Recusados;             // remoto que não é quem diz, pacote ilegível, etc.
    public static int Vistos211;
    public static int RpcsVistos;
    public static int SemBoneco;
    public static int DoProprio;
    public static int Desligada;
    public static int AplicadosEstado;
    public static int AplicadosEvento;
    public static int ErrosDoGancho;
    private static ushort _seq;

    /// <summary>
    /// When true, ReceberDe accepts packets even while offline.
    /// </summary>
    internal static bool FingirRecebida = false;

    private static string _estado;
    private static float _proxLinha;
    private static string _linhaAntes;
    private static float _proxAvisoTela;
    private static float _proxMotivo;
    private static bool _jaFalouDaConta;
    /// <summary>
    /// A negative value means the 8 s countdown in PorQueSemBracos is not running.
    /// </summary>
    private static float _semBracosDesde = -1f;
    /// <summary>
    /// Id of the room that was last told why it has no arms; int.MinValue means no room has been
    /// told yet.
    /// </summary>
    private static int _salaDoMotivo = int.MinValue;
    public static string UltimoMotivo = "";

    /// <summary>
    /// These values travel in the Detalhe byte of fall events, so both sides must use the same
    /// numbers.
    /// </summary>
    public enum Queda : byte
    {
        Preso = 1,
        Resgate = 2,
        Porao = 3,
        SaiuDoPorao = 4,
        PresoImpostor = 5,
        Livre = 6,
        CorpoDoPorao = 7,
        PuxadoPelasPernas = 8,
        PuxadoProBuraco = 9,
        OssoFincado = 10,
        OssoTirado = 11,
        OssoLargado = 12,
        PresoEngenheiro = 13,
        CorpoVirou = 14,
        CorpoTrazido = 15,
    }

    public static bool Online => Transporte.Online;

    /// <summary>Pega (e apaga) o que ficou na fila da rede pra esse boneco.</summary>
    internal static bool PegarPendente(byte id, out EstadoCompacto e)
    {
        // Succeeds only if a state exists and is less than 3 s old; the entry is removed either
        // way, so a second call for the same id returns false.
        bool ok = _pendente.TryGetValue(id, out e) && _pendenteEm.TryGetValue(id, out var em)
                  && Time.unscaledTime - em < 3f;
        _pendente.Remove(id);
        _pendenteEm.Remove(id);
        return ok;
    }

    public static void Instalar(Harmony h) { }

    /// <summary>
    /// Linear search through all players; any exception during the search gives null.
    /// </summary>
    private static PlayerControl PorNetId(uint id)
    {
        try
        {
            foreach (var pc in PlayerControl.AllPlayerControls)
                if (pc != null && pc.NetId == id) return pc;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Turns a network object id into a player and passes the packet on, counting each reason for a
    /// packet not being applied.
    /// </summary>
    private static void Receber(uint netId, byte[] b, int n)
    {
        var pc = PorNetId(netId);
        if (pc == null) { SemBoneco++; return; }
        if (pc.AmOwner) { DoProprio++; return; }   // nunca recebo eu mesmo
        // Chegou pacote de quem tem os braços: se a rede estava desligada e a
        // região é a certa, religa.
        if (!RedeBracos.Online && SalaBelrerenBr.NaRegiaoBelrerenBr())
            SalaBelrerenBr.LigadoPelaRede(8f);
        if (!RedeBracos.Online) { Desligada++; return; }
        ReceberDe(pc.PlayerId, b, n);
    }

    internal static void ReceberDe(byte id, byte[] b, int n)
    {
        // Packets must be 1 to 32 bytes long.
        if (b == null || n <= 0 || n > 32) return;
        if (!Online && !FingirRecebida) { Desligada++; return; }
        try
        {
            // A packet carrying the local player's own id is ignored; errors in this check are
            // ignored and the packet goes on.
            if (PlayerControl.LocalPlayer != null && PlayerControl.LocalPlayer.PlayerId == id) return;
        }
        catch { }

        var agora = Time.unscaledTime;
        // The first byte is the message type.
        var tipo = (TipoMensagem)b[0];
        if (tipo == TipoMensagem.Estado)
        {
            // No máximo 60 estados por segundo de cada jogador.
            _limite.TryGetValue(id, out var lim);
            // Per-player window: it restarts when more than 1 s has passed since it began.
            // Example: the 61st state within one second is refused; states that are refused still
            // count toward the 60.
            if (agora - lim.Item1 > 1f) lim = (agora, 0);
            lim.Item2++;
            _limite[id] = lim;
            if (lim.Item2 > 60) { Recusados++; return; }
        }
        Recebidos++;

        if (tipo == TipoMensagem.Estado)
        {
            // The state body starts after the type byte, while events are read from offset 0
            // together with their type.
            if (!EstadoCompacto.Ler(b, 1, n, out var est))
            {
                Recusados++;
                Ultimo = "estado ilegível de " + id;
                return;
            }
            // A state must describe the player who sent it.
            if (est.Jogador != id)
            {
                Recusados++;
                Ultimo = "estado de " + est.Jogador + " vindo de " + id;
                return;
            }
            var bj = Bracos.DoJogador(id);
            // The player's arms do not exist yet, so only the latest state is kept until
            // PegarPendente collects it.
            if (bj == null)
            {
                _pendente[id] = est;
                _pendenteEm[id] = Time.unscaledTime;
                Ultimo = "guardado pro jogador " + id;
                return;
            }
            bj.AplicarRemoto(in est, false);
            AplicadosEstado++;
            return;
        }

        // Events are not rate limited here.
        if (!Evento.Ler(b, 0, n, out var ev))
        {
            Recusados++;
            Ultimo = "evento ilegível de " + id;
            return;
        }
        if (ev.Quem != id)
        {
            Recusados++;
            Ultimo = "evento de " + ev.Quem + " vindo de " + id;
            return;
        }
        AplicadosEvento++;
        // Errors in a handler are written to Ultimo and do not reach the caller.
        try { Tratar(in ev); }
        catch (Exception ex) { Ultimo = "evento " + ev.Tipo + ": " + ex.Message; }
    }

    /// <summary>Evento que é do porão (barrado com a opção "só os braços").</summary>
    private static bool DoPorao(in Evento ev)
    {
        // Fall events are always blocked; giant events only when they are not rule events; grab
        // starts with Detalhe 2 or more; grab ends with bit 8 set.
        switch (ev.Tipo)
        {
            case TipoMensagem.Queda: return true;
            case TipoMensagem.Gigante: return !Gigante.EhRegras(ev.Detalhe);
            case TipoMensagem.AgarrarInicio: return ev.Detalhe >= 2;
            case TipoMensagem.AgarrarFim: return (ev.Detalhe & 8) != 0;
            default: return false;
        }
    }

    private static void Tratar(in Evento ev)
    {
        // With the arms-only option on, events from DoPorao are counted and dropped before any
        // handler runs.
        if (Ajustes.SoBracos.Value && DoPorao(in ev))
        {
            BarradosSoBracos++;
            Ultimo = "barrado (só braços): " + ev.Tipo + " " + ev.Detalhe + " de " + ev.Quem;
            return;
        }

        var dele = Bracos.DoJogador(ev.Quem);
        var meu = Bracos.Local;
        // Position is rebuilt from the quantized A and B fields.
        var pos = new V2(Evento.DQ(ev.A), Evento.DQ(ev.B));

        switch (ev.Tipo)
        {
            case TipoMensagem.Duto:
                Dutos.AplicarRemoto(ev.Alvo, ev.Detalhe == 1, pos);
                return;

            case TipoMensagem.Queda:
                switch ((Queda)ev.Detalhe)
                {
                    case Queda.Preso:
                    case Queda.PresoImpostor:
                        // Detalhe tells the normal prisoner case apart from the impostor case.
                        if (dele != null) Presos.PrenderRemoto(dele, ev.Alvo, ev.Detalhe == (byte)Queda.PresoImpostor);
                        return;
                    case Queda.CorpoTrazido:
                        CorposDoPorao.TrazidoRemoto(ev.Alvo, pos);
                        return;
                    case Queda.CorpoVirou:
                        CorposDoPorao.VirarRemoto(ev.Alvo);
                        return;
                    case Queda.PresoEngenheiro:
                        if (dele != null) Presos.PrenderSoVisualRemoto(dele, ev.Alvo);
                        return;
                    case Queda.Livre:
                        if (dele != null) Presos.LivreRemoto(dele);
                        return;
                    case Queda.Resgate:
                        // Rescue, leg pull and pull-into-hole only act when the local player is
                        // the target.
                        if (meu != null && ev.Alvo == meu.Pc.PlayerId) Presos.ResgatadoPorOutro(pos);
                        return;
                    case Queda.PuxadoPelasPernas:
                        if (meu != null && ev.Alvo == meu.Pc.PlayerId) Presos.DerrubarAgora(Presos.De(meu));
                        return;
                    case Queda.PuxadoProBuraco:
                        if (meu != null && ev.Alvo == meu.Pc.PlayerId) Presos.PuxadoProBuraco(ev.C);
                        return;
                    case Queda.Porao:
                        if (dele != null)
                        {
                            // The sender is released from any prisoner state before being marked
                            // as inside the basement at Alvo.
                            Presos.Soltar(ev.Quem);
                            Porao.MarcarDentro(dele, ev.Alvo);
                        }
                        return;
                    case Queda.SaiuDoPorao:
                        if (dele != null) Porao.Tirar(dele);
                        return;
                    case Queda.CorpoDoPorao:
                        if (dele != null) Porao.CriarCorpo(dele.Pc, true);
                        return;
                    case Queda.OssoFincado:
                    case Queda.OssoTirado:
                    case Queda.OssoLargado:
                        Ossos.Remoto((Queda)ev.Detalhe, pos, ev.Quem);
                        return;
                    default:
                        return;
                }

            case TipoMensagem.Impulso:
                // A push aimed at the local player is applied to them; otherwise it is only shown
                // on the target's arms.
                if (meu != null && ev.Alvo == meu.Pc.PlayerId)
                {
                    Interacoes.ImpulsoRemoto(dele, in ev);
                    return;
                }
                Interacoes.ImpulsoVisto(Bracos.DoJogador(ev.Alvo), in ev);
                return;

            case TipoMensagem.AgarrarInicio:
                if (meu == null || ev.Alvo != meu.Pc.PlayerId || dele == null) return;
                // Detalhe 2 or 3 is the prisoner hold: 2 uses dele.E and 3 uses dele.D. Detalhe 0
                // or 1 is a normal grab: 0 uses dele.E and 1 uses dele.D.
                if (ev.Detalhe >= 2)
                {
                    Presos.SeguradoPorOutro(dele, ev.Detalhe == 2 ? dele.E : dele.D);
                    return;
                }
                // The received position is multiplied by the local player's scale.
                Interacoes.AgarradoPorOutro(dele, ev.Detalhe == 0 ? dele.E : dele.D, pos * meu.Escala);
                return;

            case TipoMensagem.AgarrarFim:
                if (meu == null || ev.Alvo != meu.Pc.PlayerId || dele == null) return;
                // Bit 8 ends a prisoner hold; otherwise bit 1 chooses dele.D over dele.E and bit 4
                // is passed on as a flag.
                if ((ev.Detalhe & 8) != 0)
                {
                    Presos.SoltoPorOutro(dele);
                    return;
                }
                Interacoes.SoltoPorOutro(dele, (ev.Detalhe & 1) != 0 ? dele.D : dele.E,
                    (ev.Detalhe & 4) != 0, pos * meu.Escala);
                return;

            case TipoMensagem.Correcao:
                Corpos.AplicarRemoto(ev.Alvo, ev.Detalhe, pos);
                return;

            case TipoMensagem.Escapar:
                if (meu == null || ev.Alvo != meu.Pc.PlayerId || dele == null) return;
                Interacoes.EscapouDeMim(dele, ev.Detalhe);
                return;

            case TipoMensagem.Decoracao:
                Decoracoes.Remoto(in ev);
                return;

            case TipoMensagem.CameraDeSeguranca:
                CamerasDeSeguranca.Remoto(in ev);
                return;

            case TipoMensagem.Maromba:
                // Appearance data is applied only when Detalhe matches the local appearance
                // version.
                if (ev.Detalhe == Aparencia.Versao) Aparencias.Receber(ev.Quem, ev.A, ev.B);
                return;

            case TipoMensagem.Gigante:
                Gigante.Remoto(ev.Detalhe, ev.Alvo, pos, ev.C, ev.Quem);
                return;

            default:
                return;
        }
    }

    /// <summary>
    /// Does nothing while offline. Coordinates are quantized with Evento.Q, and each message gets
    /// the next sequence number (ushort, so it wraps around).
    /// </summary>
    public static void Mandar(TipoMensagem tipo, byte alvo, byte detalhe, V2 v, short c = 0, bool garantido = true)
    {
        if (!Online) return;
        try
        {
            var ev = new Evento
            {
                Tipo = tipo,
                Quem = PlayerControl.LocalPlayer.PlayerId,
                Alvo = alvo,
                Detalhe = detalhe,
                Seq = ++_seq,
                A = Evento.Q(v.X),
                B = Evento.Q(v.Y),
                C = c,
            };
            ev.Escrever(_buf, 0);
            Transporte.Enviar(_buf, Evento.Tamanho, garantido);
        }
        catch (Exception ex) { Ultimo = "mandar: " + ex.Message; }
    }

    /// <summary>
    /// Like Mandar, but A, B and C are sent unchanged and the message is always reliable.
    /// </summary>
    internal static void MandarCru(TipoMensagem tipo, byte alvo, byte detalhe, short a, short b, short c)
    {
        if (!Online) return;
        try
        {
            var ev = new Evento
            {
                Tipo = tipo,
                Quem = PlayerControl.LocalPlayer.PlayerId,
                Alvo = alvo,
                Detalhe = detalhe,
                Seq = ++_seq,
                A = a,
                B = b,
                C = c,
            };
            ev.Escrever(_buf, 0);
            Transporte.Enviar(_buf, Evento.Tamanho, true);
        }
        catch (Exception ex) { Ultimo = "mandar: " + ex.Message; }
    }

    public static void MandarQueda(Queda q, byte alvo, V2 v = default)
        => Mandar(TipoMensagem.Queda, alvo, (byte)q, v, 0, true);

    public static string Resumo()
        => "rede online=" + Online + " por=" + Transporte.Por + " enviados=" + Enviados
           + " recebidos=" + Recebidos + " recusados=" + Recusados + " ultimo=[" + Ultimo + "] "
           + PonteCelular.Resumo();

    /// <summary>
    /// Used only for the log line; false if the client is missing or throws.
    /// </summary>
    private static bool SouHostAgora()
    {
        try { return AmongUsClient.Instance != null && AmongUsClient.Instance.AmHost; }
        catch { return false; }
    }

    /// <summary>Chamado a cada quadro: fila, ponte, linha de log a cada 10s e aviso de estado.</summary>
    public static void Quadro()
    {
        bool sala = Transporte.SalaComBracos(out var falta);
        // Each subsystem has its own try block, so a failure in one does not stop the others, the
        // queue drain or the bridge tick.
        try { PorQueSemBracos(); } catch { }
        try { RegrasDaSala.Quadro(); } catch { }
        try { Aparencias.Quadro(); } catch { }
        try { Transporte.Esvaziar(); } catch { }

        // The bridge keeps ticking in a BelreRen online room even when arms are not yet available,
        // so it can become ready.
        bool naSala = sala || SalaBelrerenBr.NaSalaOnlineBelrerenBr();
        if (Transporte.PelaPonte) PonteCelular.Quadro(naSala);

        var agora = Time.unscaledTime;
        // At most one log line every 10 s, only in an arms room or after any 211 packet was seen,
        // and only when the text has changed.
        if (agora >= _proxLinha && (sala || Vistos211 > 0))
        {
            _proxLinha = agora + 10f;
            var linha = $"online={Online} por={Transporte.Por} enviados={Enviados} rpcsVistos={RpcsVistos}"
                + $" vistos211={Vistos211} recebidos={Recebidos} aplicados={AplicadosEstado}/{AplicadosEvento}"
                + $" recusados={Recusados} semBoneco={SemBoneco} doProprio={DoProprio} desligada={Desligada}"
                + $" segurados={TransporteBelrerenBr.Segurados} adiados={TransporteBelrerenBr.Adiados} ultimo=[{Ultimo}]"
                + (Transporte.PelaPonte ? " | " + PonteCelular.Resumo() : "")
                + $" | souHost={SouHostAgora()} {Porao.ResumoRede()} {Parasitas.ResumoRede()} presos={Presos.Quantos}";
            if (linha != _linhaAntes)
            {
                _linhaAntes = linha;
                try { Plugin.Registro.LogInfo("[arms] rede 10s: " + linha); } catch { }
            }
        }

        string estado;
        if (!sala) estado = "desligada: " + falta;
        else if (Transporte.PelaPonte && !PonteCelular.Pronta) estado = "desligada: celular " + PonteCelular.FaltaQue();
        else estado = "LIGADA (" + Transporte.Por + ")";

        if (estado != _estado)
        {
            // Read before _estado is overwritten, so the notice can tell a lost link from one that
            // was never up.
            bool eraLigada = _estado != null && _estado.StartsWith("LIGADA");
            _estado = estado;
            try { Plugin.Registro.LogInfo("[arms] rede dos braços " + estado); } catch { }
            AvisarNaTela(estado, eraLigada, sala);
        }
    }

    private static void AvisarNaTela(string e, bool eraLigada, bool sala)
    {
        try
        {
            // At most one notice every 12 s, and only in a BelreRen online room. The timer starts
            // only when a notice is actually shown.
            if (!SalaBelrerenBr.NaSalaOnlineBelrerenBr() || Time.unscaledTime < _proxAvisoTela) return;
            string aviso = null;
            // Green notice when the link comes up; orange while the room works but the bridge is
            // not ready; red-orange if it was up and dropped; any other change shows nothing.
            if (e.StartsWith("LIGADA"))
                aviso = "<color=#7CFF7C>Braços online LIGADOS</color>: todo mundo vê os braços de todo mundo";
            else if (sala && e.StartsWith("desligada: celular"))
                aviso = "<color=#FFB060>Braços: o celular ainda não conectou</color> ("
                        + e.Substring("desligada: celular ".Length) + ")";
            else if (eraLigada)
                aviso = "<color=#FF8060>Braços online: a rede caiu</color> (" + e.Replace("desligada: ", "") + ")";
            if (aviso == null) return;
            _proxAvisoTela = Time.unscaledTime + 12f;
            Dicas.Mostrar(aviso, 4.5f, true);
        }
        catch { }
    }

    /// <summary>Depois de 8s numa sala sem braços, avisa uma vez por sala o motivo.</summary>
    private static void PorQueSemBracos()
    {
        // Polled at most every 0.5 s.
        var agora = Time.unscaledTime;
        if (agora < _proxMotivo) return;
        _proxMotivo = agora + 0.5f;

        bool naSala = SalaBelrerenBr.NaSalaOnlineBelrerenBr();
        string regiao = null;
        if (!naSala) regiao = SalaBelrerenBr.RegiaoParecida();

        // Any of these conditions stops and resets the countdown, so the 8 s must pass without a
        // break.
        if (!Ajustes.Ligado.Value || !Ajustes.RedeLigada.Value || Bracos.Ativos
            || ContratoPrimeiraPessoa.SemArmsNo3D || (!naSala && regiao == null))
        {
            _semBracosDesde = -1f;
            return;
        }
        // The first qualifying poll only starts the countdown.
        if (_semBracosDesde < 0f) { _semBracosDesde = agora; return; }
        if (agora - _semBracosDesde < 8f) return;

        int salaId = 0;
        try { salaId = AmongUsClient.Instance.GameId; } catch { }
        // At most one notice for each room id.
        if (salaId == _salaDoMotivo) return;

        string motivo = regiao != null
            ? "<color=#FFB060>Braços:</color> só funcionam na região BelreRen BR (esta é \"" + regiao + "\")"
            : Motivo();
        // With no reason to show, the room is not recorded, so it is checked again on the next
        // poll.
        if (motivo == null) return;

        _salaDoMotivo = salaId;
        UltimoMotivo = motivo;
        Dicas.Mostrar(motivo, 7f, true);
        try { Plugin.Registro.LogInfo("[arms] sem braços nesta sala: " + motivo); } catch { }
    }

    private static string Motivo()
    {
        string opcao = SalaBelrerenBr.OpcaoBracos;
        // Returns null when no notice should be shown; with the room option "off" there is never
        // one.
        if (opcao == "off") return null;

        string falta = PonteCelular.FaltaQue();
        if (falta != null)
        {
            // Unless the option is "on", the account notice is given only once per session.
            if (opcao != "on" && _jaFalouDaConta) return null;
            _jaFalouDaConta = true;
            if (!falta.StartsWith("sem o BelreRenServidor"))
                return "<color=#FFB060>Sem braços aqui:</color> ligue a sua conta do BELREREN BR no lobby";
            return "<color=#FFB060>Sem braços aqui:</color> falta o mod do servidor (BelreRen Mods)";
        }

        string ultimo = PonteCelular.Ultimo ?? "";
        // A "401" in the bridge's last message is reported whatever the room option is; the checks
        // after this one need the option to be "on".
        if (ultimo.Contains("401"))
            return "<color=#FFB060>Sem braços aqui:</color> a chave da conta foi recusada; ligue a conta de novo";
        if (opcao != "on") return null;
        // Two or more NaosSeguidos from the bridge are reported as a mismatch between the linked
        // account and the player.
        if (Transporte.PelaPonte && PonteCelular.NaosSeguidos >= 2)
            return "<color=#FFB060>Sem braços aqui:</color> a conta ligada não é a que está jogando; ligue a conta desta Steam/Epic";
        if (Transporte.PelaPonte && ultimo.Length > 0)
            return "<color=#FFB060>Sem braços aqui:</color> o servidor dos braços não respondeu";
        return null;
    }
}
