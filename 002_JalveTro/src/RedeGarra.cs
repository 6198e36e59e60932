using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using UnityEngine;

namespace JalveTro;

// A rede da braçada, pelo servidor do BelreRen BR: HTTPS com a chave da conta.
// A chave é a mesma lida pelo GarroTo (SalaApi.ChaveDeAgora).
//
// O laço de envio manda a jogada mais recente; o de leitura traz as jogadas dos outros.
internal static class RedeGarra
{
    // a tag que distingue o quadro da garra
    public const byte Marca = 0x47; // 'G'
    public const int Tamanho = 16;
    // olhar vem depois das coordenadas: yaw u16 nos bytes 16-17 e o flag no 18.
    public const int TamanhoComOlhar = 19;
    // e o pitch vem no byte 19.
    public const int TamanhoComPitch = 20;

    // —— achar a rede
    private static bool _procurou;
    private static PropertyInfo _chaveP;
    private static string _site;
    private static volatile int _eu = -1; // o jogador local; os quadros dele são ignorados

    public static volatile string Ultimo = "";

    private static volatile string _chave;
    // a braçada, ligada ou não
    private static volatile bool _ativa;
    private static bool _lacos;
    private static HttpClient _http;
    private static readonly ConcurrentQueue<byte[]> _saida = new();
    private static readonly ConcurrentQueue<(byte jogador, byte[] dados)> _entrada = new();
    private static float _proxEnvio;

    // Se o servidor confirmou a rede da garra pra esta chave.
    public static volatile bool ServidorAtivo;
    private static volatile int _resp; // 0 sem palavra ainda; 1 ligada; 2 a conta sem sala; 3 chave recusada; 4 o servidor velho (sem a api)

    // depuração, pra mostrar quanto a rede trabalhou
    public static int Mandados, Chegaram, Erros, Pedidos;

    // O aviso do estado da rede na sala com a garra.
    private static int _estadoAviso; // o que já foi dito: 0 nada; senão o _resp, ou 5 sem chave
    private static float _proxAviso;

    // o endereço e a chave, lidos do GarroTo.Servidor.SalaApi
    private static void Procurar()
    {
        if (_procurou) return;
        // Set before the try, so a failed or empty lookup is not retried. _chaveP and _site stay
        // as they are for the rest of the session.
        _procurou = true;
        try
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = a.GetType("GarroTo.Servidor.SalaApi", false);
                if (t == null) continue;
                _chaveP = t.GetProperty("ChaveDeAgora", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // o endereço só serve se for o do servidor, por HTTPS: sem porta é produção; com porta, o de teste.
                var f = t.GetField("Site", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                var s = (f == null ? null : (f.IsLiteral ? f.GetRawConstantValue() : f.GetValue(null))) as string;
                // Only the exact production address or that address with a port is accepted. Any
                // other value leaves _site null, which keeps the network off in Quadro.
                if (s != null && (s == "https://salas.example" || s.StartsWith("https://salas.example:", StringComparison.Ordinal))) _site = s;
                Plugin.Registro.LogInfo("[fp] rede da garra: BelreRenServidor " +
                    (_site == null ? "sem endereço" : _site == "https://salas.example" ? "(produção)" : "(servidor de teste)"));
                return;
            }
        }
        catch (Exception e) { Plugin.Registro.LogWarning("[fp] rede da garra: " + e.GetType().Name); }
    }

    // a chave da conta (GarroTo.Servidor.SalaApi.ChaveDeAgora)
    private static string LerChave()
    {
        try
        {
            var c = _chaveP?.GetValue(null) as string;
            return string.IsNullOrWhiteSpace(c) ? null : c;
        }
        catch { return null; }
    }

    // O quadro: liga a rede quando a sala pede e o jogador tem a chave, enfileira a nossa jogada e
    // entrega as dos outros. Roda do laço de jogo.
    public static void Quadro(bool salaComFP, bool salaComGarra)
    {
        Procurar();
        var c = (salaComFP || salaComGarra) ? LerChave() : null;
        _chave = c;
        try { _eu = PlayerControl.LocalPlayer != null ? PlayerControl.LocalPlayer.PlayerId : -1; } catch { _eu = -1; }
        var ativa = (salaComFP || salaComGarra) && c != null && _site != null;
        if (ativa != _ativa)
        {
            _ativa = ativa;
            if (!ativa)
            {
                while (_saida.TryDequeue(out _)) { }
                ServidorAtivo = false;
                GarrasDosOutros.Limpar();
            }
            // Cleared on both on and off, so no notice appears until the server answers again.
            _resp = 0;
            Plugin.Registro.LogInfo("[fp] rede da garra " + (ativa ? "LIGADA" : "desligada"));
        }
        Avisar(salaComGarra && _site != null, c);
        if (!ativa) return;
        if (!_lacos)
        {
            _lacos = true;
            // Both loops start once and never end; while the network is off they idle on _ativa.
            _ = System.Threading.Tasks.Task.Run(LacoDeLer);
            _ = System.Threading.Tasks.Task.Run(LacoDeMandar);
        }
        // a nossa jogada, a cada 0,1 s, com o olhar, o pitch e os estados
        if (Time.unscaledTime >= _proxEnvio && (ServidorAtivo || _resp == 0))
        {
            _proxEnvio = Time.unscaledTime + 0.1f;
            var q = new byte[TamanhoComPitch];
            if (!Garra.Escrever(q)) q[0] = Marca;
            PorOlhar(q, PrimeiraPessoa.Yaw);
            q[TamanhoComOlhar] = ReplayFP.PitchByte(PrimeiraPessoa.Pitch);
            // PorOlhar sets byte 18 to 1 outright, so it must run before these flag bits: 8 for
            // pitch, 2 for crouching, 4 for sliding, with bit 0 for yaw.
            q[18] |= 8; // o quadro tem pitch
            if (Acoes.Agachado) q[18] |= 2;
            if (Acoes.Deslizando) q[18] |= 4;
            // The sender only keeps the newest frame, and the cap of 40 bounds memory while it is
            // stalled.
            if (_saida.Count < 40) _saida.Enqueue(q);
        }
        // as dos outros (até 300 por quadro)
        for (int i = 0; i < 300 && _entrada.TryDequeue(out var item); i++)
        {
            // _eu is -1 when there is no local player, which no byte matches, so nothing is
            // skipped then.
            if (item.jogador == _eu) continue;
            // The read loop accepts 1 to 32 bytes, so the minimum length and the tag are checked
            // here.
            if (item.dados.Length < Tamanho || item.dados[0] != Marca) continue;
            GarrasDosOutros.Receber(item.jogador, item.dados);
        }
    }

    // O aviso do estado da rede na sala com a garra: o "ligada" aparece uma vez, os outros a cada 30 s.
    private static void Avisar(bool sala, string chave)
    {
        // Leaving a room with the claw resets the notice, so it is shown again on the next entry.
        if (!sala) { _estadoAviso = 0; return; }
        var est = chave == null ? 5 : _resp;
        if (est == 0) return; // o servidor ainda não respondeu
        float agora = Time.unscaledTime;
        // The first notice after a state change waits: "connected" shows at once, state 2 after 4
        // s, the others after 1 s. For example, state 2 reached at t=10 shows at 14, then at 44
        // and 74.
        if (est != _estadoAviso) { _estadoAviso = est; _proxAviso = est == 1 ? agora : agora + (est == 2 ? 4f : 1f); }
        if (agora < _proxAviso) return;
        // float.MaxValue makes "connected" show only once, until the state changes again.
        _proxAviso = est == 1 ? float.MaxValue : agora + 30f;
        Aviso.Mostrar(TextoDoEstado(est));
    }

    public static string TextoDoEstado(int st) => st switch
    {
        1 => "Maos online: conectadas",
        2 => "Maos sem rede: o servidor nao achou sua sala.\nLigue a conta de novo no lobby do BELREREN BR.",
        3 => "Maos sem rede: a chave da conta foi recusada.\nLigue a conta de novo no lobby do BELREREN BR.",
        4 => "Maos sem rede: este servidor ainda\nnao tem as maos online.",
        _ => "Maos sem rede: ligue a conta\nno lobby do BELREREN BR.",
    };

    private static HttpClient Http()
    {
        if (_http != null) return _http;
        // One client is reused. Redirects are not followed, so a 3xx response falls into the
        // generic error branch. A timeout throws and is caught by the calling loop.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) };
        return _http;
    }

    // O pedido ao servidor: nos erros espera um pouco e devolve nulo.
    private static async System.Threading.Tasks.Task<JsonDocument> Pedir(string corpo)
    {
        // The volatile fields are read once, so the URL and the header come from the same pair.
        var chave = _chave; var site = _site;
        if (chave == null || site == null) { await System.Threading.Tasks.Task.Delay(300); return null; }
        using var req = new HttpRequestMessage(HttpMethod.Post, site + "/api/mod/garra");
        req.Content = new StringContent(corpo, System.Text.Encoding.UTF8, "application/json");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", chave);
        Pedidos++;
        using var r = await Http().SendAsync(req);
        int status = (int)r.StatusCode;
        // A 401 or 404 also stops new frames in Quadro through _resp and ServidorAtivo. A 429 only
        // waits and leaves the state as it is.
        if (status == 401) { Ultimo = "chave recusada (401)"; ServidorAtivo = false; _resp = 3; await System.Threading.Tasks.Task.Delay(5000); return null; }
        if (status == 429) { Ultimo = "freio do servidor (429)"; await System.Threading.Tasks.Task.Delay(1500); return null; }
        if (status == 404) { Ultimo = "o servidor ainda não tem a rede da garra (404)"; ServidorAtivo = false; _resp = 4; await System.Threading.Tasks.Task.Delay(10000); return null; } // o mod novo em cima de servidor velho
        if (status != 200) { Ultimo = "http " + status; Erros++; await System.Threading.Tasks.Task.Delay(1000); return null; }
        return JsonDocument.Parse(await r.Content.ReadAsStringAsync());
    }

    // O jogador local no pedido
    private static string Eu() { int e = _eu; return e >= 0 && e < 256 ? ",\"eu\":" + e : ""; }

    // O laço de leitura: pede os quadros desde o último seq; sem a rede ligada, recomeça do início.
    private static async System.Threading.Tasks.Task LacoDeLer()
    {
        long desde = -1;
        while (true)
        {
            try
            {
                // Reset so a new activation asks from the start again (-1).
                if (!_ativa) { desde = -1; await System.Threading.Tasks.Task.Delay(300); continue; }
                var doc = await Pedir("{\"desde\":" + desde + Eu() + "}");
                try
                {
                    if (doc == null) continue;
                    if (!(doc.RootElement.TryGetProperty("ativo", out var at) && at.ValueKind == JsonValueKind.True))
                    {
                        ServidorAtivo = false;
                        _resp = 2;
                        // proximaMs is clamped to 500..10000 ms: 20000 becomes 10000, and when it
                        // is absent the wait is 2000.
                        int espera = doc.RootElement.TryGetProperty("proximaMs", out var px) && px.TryGetInt32(out var pxi) ? Math.Max(500, Math.Min(10000, pxi)) : 2000;
                        Ultimo = "servidor: sala sem a garra pra esta conta";
                        desde = -1;
                        await System.Threading.Tasks.Task.Delay(espera);
                        continue;
                    }
                    // o servidor aprovou a rede pra esta conta nesta sala
                    ServidorAtivo = true;
                    _resp = 1;
                    // Without "seq", the previous cursor is kept.
                    if (doc.RootElement.TryGetProperty("seq", out var sq) && sq.TryGetInt64(out var s)) desde = s;
                    if (doc.RootElement.TryGetProperty("quadros", out var qs) && qs.ValueKind == JsonValueKind.Array)
                        foreach (var item in qs.EnumerateArray())
                        {
                            if (!item.TryGetProperty("j", out var j) || !j.TryGetByte(out var jog) ||
                                !item.TryGetProperty("d", out var q) || q.ValueKind != JsonValueKind.String) continue;
                            byte[] bytes; try { bytes = Convert.FromBase64String(q.GetString()); } catch { continue; }
                            if (bytes.Length < 1 || bytes.Length > 32) continue;
                            _entrada.Enqueue((jog, bytes));
                            Chegaram++;
                        }
                }
                finally { doc?.Dispose(); }
            }
            catch (Exception e) { Erros++; Ultimo = "ler: " + e.GetType().Name; await System.Threading.Tasks.Task.Delay(1000); }
        }
    }

    // O laço de envio: manda só a jogada mais recente da fila e espera 60 ms.
    private static async System.Threading.Tasks.Task LacoDeMandar()
    {
        while (true)
        {
            try
            {
                if (!_ativa || _saida.IsEmpty) { await System.Threading.Tasks.Task.Delay(30); continue; }
                var itens = new System.Collections.Generic.List<string>();
                byte[] q = null;
                while (_saida.TryDequeue(out var d)) q = d;
                // Quadro may have emptied the queue on deactivation between the IsEmpty check and
                // here.
                if (q == null) continue;
                itens.Add("\"" + Convert.ToBase64String(q) + "\"");
                string corpo = "{\"ler\":false" + Eu() + ",\"enviar\":[" + string.Join(",", itens) + "]}";
                using (var doc = await Pedir(corpo))
                    if (doc != null && doc.RootElement.TryGetProperty("ativo", out var ja) && ja.ValueKind == JsonValueKind.True) Mandados++;
                await System.Threading.Tasks.Task.Delay(60);
            }
            catch (Exception e) { Erros++; Ultimo = "mandar: " + e.GetType().Name; await System.Threading.Tasks.Task.Delay(1000); }
        }
    }


    // A linha de depuração
    public static string Resumo() => "rede ativa=" + _ativa + " servidor=" + ServidorAtivo + " pedidos=" + Pedidos + " mandados=" + Mandados +
        " chegaram=" + Chegaram + " erros=" + Erros + " outros=" + GarrasDosOutros.Quantos + " comOlhar=" + GarrasDosOutros.ComOlhar +
        " fila=" + GarrasDosOutros.NaFila + " ultimo=[" + Ultimo + "]";
    // ============================== o formato do quadro ==============================

    // posição (unity) em 3 x i16 em cm a partir de i: x, z e y+5000.
    public static void PorPos(byte[] b, int i, Vector3 mundo)
    {
        // Little-endian, in centimetres, clamped to the i16 range: 1.234 becomes 123, and anything
        // beyond ±327.67 is saturated.
        void W(int k, float v) { short c = (short)Mathf.Clamp(Mathf.RoundToInt(v * 100), -32768, 32767); b[k] = (byte)(c & 255); b[k + 1] = (byte)((c >> 8) & 255); }
        W(i, mundo.x); W(i + 2, mundo.z); W(i + 4, mundo.y - Espaco.BaseY);
    }

    // O olhar (yaw) em 16 bits nos bytes 16-17, com o flag no 18.
    public static void PorOlhar(byte[] b, float yaw)
    {
        if (b == null || b.Length < TamanhoComOlhar) return;
        // Brought into 0..360: -90 becomes 270.
        float a = yaw % 360f; if (a < 0) a += 360f;
        // 90° becomes 16384. A value rounding up to 65536 wraps to 0 through the mask.
        int q = Mathf.RoundToInt(a * (65536f / 360f)) & 0xFFFF;
        b[16] = (byte)(q & 255); b[17] = (byte)((q >> 8) & 255); b[18] = 1;
    }
    public static bool LerOlhar(byte[] d, out float yaw)
    { yaw = 0f; if (d == null || d.Length < TamanhoComOlhar || (d[18] & 1) == 0) return false; yaw = (d[16] | (d[17] << 8)) * (360f / 65536f); return true; }
    public static Vector3 LerPos(byte[] b, int i)
    {
        // The short cast keeps the sign: bytes 0x85 0xFF read as -123, which gives -1.23.
        float R(int k) => (short)(b[k] | (b[k + 1] << 8)) / 100f;
        return Espaco.P(R(i), R(i + 2), R(i + 4));
    }
}
