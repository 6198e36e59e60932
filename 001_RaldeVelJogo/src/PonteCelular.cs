/*
 * Relays small binary game frames between the local game and an HTTP server while the current room
 * has the feature on. Quadro runs on the game thread each frame: it reads the account key through
 * reflection, turns the bridge on or off, starts two background loops once, applies the server's
 * latest verdict and hands received frames to RedeBracos.ReceberDe. Enviar queues outgoing frames
 * in _saida, and the send loop batches them into POST bodies. A failed batch goes to _devolvidos
 * through Devolver to be retried. The read loop polls with a sequence cursor and fills _entrada,
 * and the threads share state through volatile fields and concurrent queues.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace RaldeVel.Jogo
{
    internal static class PonteCelular
    {
        /// <summary>
        /// Caps items per POST: both filling loops stop at MaxPorPedido - 1, so a request carries
        /// up to 39 events plus at most one merged state frame.
        /// </summary>
        private const int MaxPorPedido = 40;
        /// <summary>
        /// Once this many frames are waiting, Enviar drops new ones instead of queueing them.
        /// </summary>
        private const int MaxNaFila = 120;

        /// <summary>
        /// Makes the reflection lookup run at most once per process, even when it found nothing or
        /// threw, so an assembly loaded later is never examined.
        /// </summary>
        private static bool _procurou;
        private static PropertyInfo _chaveP;
        private static string _site;

        /// <summary>
        /// Written by the game thread every frame and read by Pedir on background threads. It is
        /// null whenever the room lacks the feature, so background requests stop sending a key.
        /// </summary>
        private static volatile string _chave;
        private static volatile bool _ativa;
        private static volatile bool _morri;
        /// <summary>
        /// Set once and never reset: the loops are never stopped, and while the bridge is inactive
        /// they idle on 300 ms sleeps.
        /// </summary>
        private static bool _lacos;
        private static HttpClient _http;

        public static volatile bool ServidorAtivo;

        // Quantas vezes seguidas ele disse que a sala não tem Braços. Sozinho não apaga nada.
        private static int _naos;

        /// <summary>
        /// Passes the read loop's verdict to the game thread: 0 means none pending, 1 active, 2 not
        /// active. Each read overwrites it, so only the latest verdict is seen.
        /// </summary>
        private static volatile int _respostaAtiva;

        public static int NaosSeguidos => _naos;
        public static bool Pronta
        {
            // True only when the address was accepted and the key is non-blank; it calls Procurar
            // itself so it works before the first Quadro.
            get { Procurar(); return _site != null && LerChave() != null; }
        }
        // Pro aviso dizer O QUE falta, em vez de fingir que a ponte nem existe.
        public static string FaltaQue()
        {
            Procurar();
            if (_site == null) return "sem o BelreRenServidor (a chave da conta mora nele)";
            if (LerChave() == null) return "sem a chave da conta (ligar a conta no lobby do BELREREN BR)";
            return null;
        }

        private static void Procurar()
        {
            if (_procurou) return;
            _procurou = true;
            try
            {
                // Stops at the first assembly that defines the named type and takes a static key
                // property and a static Site field from it, public or not.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var tipo = asm.GetType("GarroTo.Servidor.SalaApi", false);
                    if (tipo == null) continue;
                    _chaveP = tipo.GetProperty("ChaveDeAgora",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    var campoSite = tipo.GetField("Site",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    // A const field is read with GetRawConstantValue and any other field with
                    // GetValue; a missing field or a non-string value yields null.
                    var s = campoSite?.IsLiteral == true
                        ? campoSite.GetRawConstantValue() as string
                        : campoSite?.GetValue(null) as string;
                    // Só o endereço autorizado, com ou sem porta.
                    if (s == "https://salas.example"
                        || (s ?? "").StartsWith("https://salas.example:", StringComparison.Ordinal))
                        _site = s;
                    else
                        _site = null;
                    Plugin.Registro.LogInfo("[arms] ponte do celular: BelreRenServidor "
                        + (_site == null ? "sem endereço"
                        : _site == "https://salas.example" ? "(produção)" : "(servidor de teste)"));
                    return;
                }
            }
            catch (Exception e)
            {
                Plugin.Registro.LogWarning("[arms] ponte do celular: " + e.GetType().Name);
            }
        }

        private static string LerChave()
        {
            try
            {
                // A missing property, a blank value or any exception from the getter all come back
                // as null, so callers treat them alike as no key.
                var ch = _chaveP?.GetValue(null) as string;
                return string.IsNullOrWhiteSpace(ch) ? null : ch;
            }
            catch
            {
                return null;
            }
        }

        // Chamado todo quadro.
        public static void Quadro(bool salaComBracos)
        {
            Procurar();
            // The key is read only when the room has the feature; otherwise _chave is cleared, and
            // queued or pending requests stop authenticating.
            var chave = salaComBracos ? LerChave() : null;
            _chave = chave;
            try
            {
                // Local player id, or -1 when there is no local player or reading it throws; used
                // to skip our own echoes and for the "eu" field.
                _eu = PlayerControl.LocalPlayer != null ? PlayerControl.LocalPlayer.PlayerId : -1;
            }
            catch
            {
                _eu = -1;
            }

            var queria = salaComBracos && chave != null && _site != null;
            // Acts only when the state changes. Turning off empties _saida so frames queued
            // earlier are not sent after a later reactivation.
            if (queria != _ativa)
            {
                _ativa = queria;
                if (!queria)
                {
                    while (_saida.TryDequeue(out _))
                    {
                    }
                    ServidorAtivo = false;
                }
            }

            if (queria && !_lacos)
            {
                _lacos = true;
                // Dois laços (ler e mandar) nunca esperam um o outro.
                _ = Task.Run(LacoDeLer);
                _ = Task.Run(LacoDeMandar);
            }

            var r = _respostaAtiva;
            // One negative verdict alone does nothing; a second in a row calls
            // DesligadoPeloServidor. Example: active (counter 0), not active (1), not active (2,
            // disconnect). Any active verdict resets the counter and calls LigadoPelaRede with
            // 6.0f.
            if (r != 0)
            {
                _respostaAtiva = 0;
                if (r == 1)
                {
                    _naos = 0;
                    SalaBelrerenBr.LigadoPelaRede(6.0f);
                }
                else if (++_naos >= 2)
                {
                    SalaBelrerenBr.DesligadoPeloServidor();
                }
            }

            int n = 0;
            // At most 400 frames are handled per call; the rest wait for the next frame. Item1 is
            // the sender id taken from the "j" field.
            while (n++ < 400 && _entrada.TryDequeue(out var q))
            {
                // O espelho de mim mesmo só repete o que eu acabei de mandar.
                if (q.Item1 == _eu)
                    continue;
                try
                {
                    // Exceptions from ReceberDe are swallowed so one bad frame does not stop the
                    // others.
                    RedeBracos.ReceberDe(q.Item1, q.Item2, q.Item2.Length);
                }
                catch { }
            }
        }

        // Só vira pedido na próxima volta do laço de mandar.
        public static void Morri()
        {
            // The flag is set only while active, and the send loop clears it whenever the bridge
            // is off.
            if (_ativa)
                _morri = true;
        }

        // Chamado na rotina do jogo (RedeBracos.Mandar). Não sai pela rede nela: só guarda, pro laço
        // de fora mandar.
        public static void Enviar(byte[] dados, int n)
        {
            // Empty frames and frames over 32 bytes are dropped, which matches the 1 to 32 byte
            // range the read loop accepts.
            if (!_ativa || dados == null || n <= 0 || n > 32)
                return;
            if (_saida.Count >= MaxNaFila)
                return;
            // Copies the first n bytes so the queued frame does not change if the caller later
            // writes into its array.
            var c = new byte[n];
            Array.Copy(dados, c, n);
            _saida.Enqueue(c);
        }

        private static HttpClient Http()
        {
            // Um por vida. Sem redirecionamento: se algum dia o site mudar de lugar, a ponte para
            // de mandar a chave pra outro nome.
            return _http ??= new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                // When the 8 s timeout runs out, SendAsync throws, and the calling loop's catch
                // counts the error and backs off.
                Timeout = TimeSpan.FromSeconds(8),
            };
        }

        // Um pedido ao servidor. Devolve null se o status não for 200 (depois de esperar um pouco).
        private static async Task<JsonDocument> Pedir(string corpo)
        {
            // Snapshots both volatile values so one request uses a matching key and site. If
            // either is missing it waits 300 ms and returns null, which the send loop treats as a
            // failed request.
            var chave = _chave;
            var site = _site;
            if (chave == null || site == null) { await Task.Delay(300); return null; }
            using var req = new HttpRequestMessage(HttpMethod.Post, site + "/api/mod/bracos");
            req.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", chave);
            Pedidos++;
            using var resp = await Http().SendAsync(req);
            // Each failure status has its own back-off before returning null: 401 waits 5 s, 429
            // 1.5 s, 404 10 s and any other non-200 status 1 s. Statuses 401 and 404 also clear
            // ServidorAtivo.
            var status = (int)resp.StatusCode;
            if (status == 401) { Ultimo = "chave recusada (401)"; ServidorAtivo = false; await Task.Delay(5000); return null; }
            if (status == 429) { Ultimo = "freio do servidor (429)"; await Task.Delay(1500); return null; }
            if (status == 404) { Ultimo = "o servidor ainda não tem a ponte (404)"; ServidorAtivo = false; await Task.Delay(10000); return null; }
            if (status != 200) { Ultimo = "http " + status; Erros++; await Task.Delay(1000); return null; }
            // A 200 reply whose body is not JSON throws here, and the caller's catch handles it.
            return JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        }

        // O número do meu boneco, quando eu sei.
        private static string Eu()
        {
            var i = _eu;
            // Ids outside 0 to 255 leave the field out. Example: _eu = 3 gives ,"eu":3, which is
            // spliced into the JSON object just before its closing brace.
            return (i >= 0 && i < 256) ? ",\"eu\":" + i : "";
        }

        private static async Task LacoDeLer()
        {
            // -1 asks the server with no cursor. The cursor is reset while inactive and after a
            // negative verdict, so the next active poll starts fresh.
            long desde = -1;
            while (true)
            {
                try
                {
                    if (!_ativa) { desde = -1; await Task.Delay(300); continue; }
                    using var doc = await Pedir("{\"desde\":" + desde + Eu() + "}");
                    // A null reply has already waited inside Pedir, so the loop retries right
                    // away.
                    if (doc == null) { continue; }
                    var o = doc.RootElement;
                    var ativo = o.TryGetProperty("ativo", out var at) && at.ValueKind == JsonValueKind.True;
                    ServidorAtivo = ativo;
                    _respostaAtiva = ativo ? 1 : 2;
                    if (!ativo)
                    {
                        // Não insiste antes do que o servidor pediu (entre 0,5 e 10 s).
                        ushort proxima = 2000;
                        if (o.TryGetProperty("proximaMs", out var pm) && pm.TryGetInt32(out var pmv))
                            proxima = (ushort)Math.Max(500, Math.Min(10000, pmv));
                        Ultimo = "servidor: sala sem Braços pra esta conta";
                        desde = -1;
                        await Task.Delay(proxima);
                        continue;
                    }
                    Leituras++;
                    // The cursor moves only when the reply carries an integer seq; otherwise the
                    // next poll repeats the previous one.
                    if (o.TryGetProperty("seq", out var sq) && sq.TryGetInt64(out var sv))
                        desde = sv;
                    if (o.TryGetProperty("quadros", out var qs) && qs.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var q in qs.EnumerateArray())
                        {
                            // An entry is skipped when "j" is missing or does not fit a byte, when
                            // "d" is not a string or not valid Base64, or when the decoded length
                            // is outside 1 to 32.
                            if (!q.TryGetProperty("j", out var jj) || !jj.TryGetByte(out var j))
                                continue;
                            if (!q.TryGetProperty("d", out var dd) || dd.ValueKind != JsonValueKind.String)
                                continue;
                            byte[] bytes;
                            try { bytes = Convert.FromBase64String(dd.GetString()); }
                            catch { continue; }
                            if (bytes.Length < 1 || bytes.Length > 32)
                                continue;
                            _entrada.Enqueue((j, bytes));
                            Chegaram++;
                        }
                    }
                }
                catch (Exception e)
                {
                    Erros++;
                    Ultimo = "ler: " + e.GetType().Name;
                    await Task.Delay(1000);
                }
            }
        }

        // Põe de volta na fila os quadros de um pedido que não foi. Com a ponte desligada, ou
        // presente e som com mais de 3 s, vão fora.
        private static void Devolver(List<(byte[] b, long t)> eventos)
        {
            if (eventos.Count == 0)
                return;
            // Rebuilds _devolvidos with the failed batch first and the items that were already
            // waiting after it. Only items from the failed batch add to Devolvidos.
            long agora = Environment.TickCount64;
            var jogados = _devolvidos.ToArray();
            _devolvidos.Clear();
            void Repor((byte[] b, long t) q, bool novo)
            {
                // Example: t = 1000 and agora = 4500 gives an age of 3500 ms, so a frame whose
                // first byte is 2 or 4 is dropped; other kinds are kept at any age. t is the time
                // the batch was first built and is kept across retries.
                bool velho = agora - q.t > 3000 && (q.b[0] == 2 || q.b[0] == 4);
                if (!_ativa || velho)
                {
                    DevolvidosFora++;
                    return;
                }
                _devolvidos.Enqueue(q);
                if (novo)
                    Devolvidos++;
            }
            foreach (var q in eventos)
                Repor(q, true);
            foreach (var q in jogados)
                Repor(q, false);
            // Trims from the head, so the batch that just failed is dropped first once more than
            // 60 items wait.
            while (_devolvidos.Count > MaxDevolvidos)
            {
                _devolvidos.Dequeue();
                DevolvidosFora++;
            }
            eventos.Clear();
        }

        private static async Task LacoDeMandar()
        {
            var eventos = new List<(byte[] b, long t)>();
            while (true)
            {
                try
                {
                    // While inactive, a pending death flag and all retries are thrown away.
                    if (!_ativa) { _morri = false; _devolvidos.Clear(); await Task.Delay(300); continue; }
                    if (_saida.IsEmpty && _devolvidos.Count == 0 && !_morri)
                    {
                        await Task.Delay(12);
                        continue;
                    }
                    var pedaços = new List<string>();
                    byte[] estado = null;
                    eventos.Clear();
                    long agora = Environment.TickCount64;
                    // Retries are taken before fresh frames. State frames do not count toward the
                    // cap, and only the last one is sent, placed at the end; each replaced one
                    // adds to EstadosJuntados.
                    while (eventos.Count < MaxPorPedido - 1 && _devolvidos.Count > 0)
                        eventos.Add(_devolvidos.Dequeue());
                    while (eventos.Count < MaxPorPedido - 1 && _saida.TryDequeue(out var x))
                    {
                        if (x[0] == EstadoDosBracos)
                        {
                            if (estado != null)
                                EstadosJuntados++;
                            estado = x;
                        }
                        else
                            eventos.Add((x, agora));
                    }
                    // The state frame is not placed in eventos, so a failed request does not
                    // requeue it.
                    foreach (var (b, _) in eventos)
                        pedaços.Add("\"" + Convert.ToBase64String(b) + "\"");
                    if (estado != null)
                        pedaços.Add("\"" + Convert.ToBase64String(estado) + "\"");
                    // Read before the request and cleared only after a reply, so a request that
                    // fails sends the death flag again next time.
                    bool morreu = _morri;

                    using var doc = await Pedir("{\"ler\":false" + Eu() + (morreu ? ",\"morri\":true" : "")
                        + ",\"enviar\":[" + string.Join(",", pedaços) + "]}");
                    if (doc == null) // não perde os binários, volta à fila
                        Devolver(eventos);
                    else
                    {
                        var o = doc.RootElement;
                        if (!(o.TryGetProperty("ativo", out var at) && at.ValueKind == JsonValueKind.True))
                        {
                            // When the reply says the feature is off, every piece is counted as
                            // not accepted and none is retried.
                            NaoAceitos += pedaços.Count;
                            Ultimo = "mandar: servidor disse sem Braços (" + pedaços.Count + " quadros fora)";
                        }
                        else
                        {
                            Mandados += pedaços.Count;
                            if (o.TryGetProperty("recusados", out var rc) && rc.TryGetInt32(out var rcv) && rcv > 0)
                            {
                                NaoAceitos += rcv;
                                Ultimo = "mandar: servidor recusou " + rcv;
                            }
                            if (o.TryGetProperty("eu", out var eu) && eu.TryGetInt32(out var euv))
                            {
                                // Records the player id the server used, and notes in Ultimo when
                                // it differs from the local one.
                                EuDoServidor = euv;
                                if (euv != _eu)
                                    Ultimo = "mandar: o servidor usou o boneco " + euv + " (o meu é " + _eu + ")";
                            }
                        }
                        if (morreu)
                        {
                            _morri = false;
                            Ultimo = "morte pedida ao servidor";
                        }
                    }
                    // The sender waits 40 ms between requests.
                    await Task.Delay(40);
                }
                catch (Exception e)
                {
                    // An exception requeues the batch the same way a null reply does.
                    Devolver(eventos);
                    Erros++;
                    Ultimo = "mandar: " + e.GetType().Name;
                    await Task.Delay(1000);
                }
            }
        }

        public static string Resumo()
        {
            // One-line diagnostic built from the counters as they are at the moment of the call,
            // with no locking.
            return "ponte ativa=" + _ativa + " fila=" + _saida.Count + " servidor=" + ServidorAtivo
                + " pedidos=" + Pedidos + " leituras=" + Leituras + " mandados=" + Mandados
                + " naoAceitos=" + NaoAceitos + " devolvidos=" + Devolvidos + "/" + DevolvidosFora
                + " nao=" + _naos + " euDoServidor=" + EuDoServidor + "/" + _eu + " chegaram=" + Chegaram
                + " erros=" + Erros + " ultimo=[" + Ultimo + "]";
        }

        /// <summary>
        /// Stays -1 until the first Quadro reads the local player.
        /// </summary>
        private static volatile int _eu = -1;
        private static readonly ConcurrentQueue<byte[]> _saida = new();
        /// <summary>
        /// Pairs of sender id and frame bytes from the read loop to the game thread, with no size
        /// cap; Quadro handles up to 400 of them per call.
        /// </summary>
        private static readonly ConcurrentQueue<(byte, byte[])> _entrada = new();
        public static volatile string Ultimo = "";
        /// <summary>
        /// A plain Queue, used only inside LacoDeMandar and the Devolver calls it makes.
        /// </summary>
        private static readonly Queue<(byte[] b, long t)> _devolvidos = new();
        public static int Mandados, Chegaram, Erros, Leituras, Pedidos;
        private const int MaxDevolvidos = 60;
        public static int Devolvidos, DevolvidosFora;
        /// <summary>
        /// First byte that marks a state frame, which the send loop merges so only the last one is
        /// sent.
        /// </summary>
        private const byte EstadoDosBracos = 1;
        public static int EstadosJuntados, NaoAceitos;
        public static int EuDoServidor = -1;
    }
}
