using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarroTo.Servidor
{
    // Estado das opções DESTA sala. Nada daqui vive no Preferences, e o que fica
    // na memória só serve dentro da sala em que foi guardado.
    public static class OpcoesDaSalaPublicas
    {
        // Valores por id de opção.
        private static readonly Dictionary<string, string> _valores =
            new Dictionary<string, string>(StringComparer.Ordinal);

        // De que código de SALA são os valores guardados. -2147483648 = não sei.
        private static int _sala = SemSala;
        private const int SemSala = int.MinValue;

        public static bool TemSala
        {
            get
            {
                // Confere a sala de AGORA e, na partida, só vale o que foi lido nela.
                try
                {
                    // Values read in another room, or with the room unknown, never count; moving
                    // to a different online room is enough to hide them.
                    if (_sala == SemSala || SalaDeAgora() != _sala) return false;
                    // During a match, only values read inside that match count, so a lobby read
                    // stays hidden until a read in the match succeeds.
                    return !NaPartida() || _lidaNaPartida;
                }
                catch { return false; }
            }
        }

        // O valor de uma opção nesta sala: primeiro o que a live impôs por cima,
        // depois o que foi guardado; null se não há sala conferida.
        public static string Valor(string id)
        {
            if (string.IsNullOrEmpty(id) || !TemSala) return null;
            string sobreposta = Sobreposicao(id);
            if (sobreposta != null) return sobreposta;
            // "fp_pre" is never taken from the stored values: it is "on" only when "cricrilive" is
            // exactly "on", and "off" otherwise, including when "cricrilive" is missing.
            if (id == "fp_pre")
                return _valores.TryGetValue("cricrilive", out var live) && live == "on" ? "on" : "off";
            return _valores.TryGetValue(id, out var valor) ? valor : null;
        }

        // O que a live mandou por cima na partida, com o prazo até quando vale.
        private static readonly Dictionary<string, KeyValuePair<string, float>> _daLive =
            new Dictionary<string, KeyValuePair<string, float>>(StringComparer.Ordinal);

        // Quando cada uma virou de lado pela última vez.
        private static readonly Dictionary<string, float> _virouEm =
            new Dictionary<string, float>(StringComparer.Ordinal);

        internal static void SobreporNaPartida(string id, string valor, float ate)
        {
            if (string.IsNullOrEmpty(id) || (valor != "on" && valor != "off")) return;
            float agora = UnityEngine.Time.unscaledTime;
            // Uma mesma DIFERENÇA conta uma vez: logo depois de uma troca, outra
            // troca da mesma opção é ignorada; repetir a ordem atual só renova o prazo.
            bool virou = !_daLive.TryGetValue(id, out var ja) || ja.Key != valor;
            // Example: "on" at 10.0 s, then "off" at 11.5 s is dropped because 1.5 < 3, while
            // "off" at 13.1 s applies; "on" again at 11.5 s only moves the deadline.
            if (virou && _virouEm.TryGetValue(id, out var hora) && agora - hora < EntreTrocas) return;
            if (virou) _virouEm[id] = agora;
            _daLive[id] = new KeyValuePair<string, float>(valor, ate);
        }

        // Intervalo mínimo, em segundos, entre duas trocas da mesma opção.
        private const float EntreTrocas = 3f;

        // Solta tudo o que a live impôs, marcando a hora como uma troca.
        internal static void SoltarSobreposicoes()
        {
            if (_daLive.Count == 0) return;
            float agora = UnityEngine.Time.unscaledTime;
            // Releasing counts as a switch, so an order for any released id within 3 seconds after
            // it is ignored.
            foreach (var id in _daLive.Keys) _virouEm[id] = agora;
            _daLive.Clear();
        }

        // O que a sala manda por cima agora, se a ordem ainda vale e há partida;
        // null se o jogador é o dono de novo.
        internal static string Sobreposicao(string id)
        {
            if (string.IsNullOrEmpty(id) || _daLive.Count == 0) return null;
            if (!_daLive.TryGetValue(id, out var ordem)) return null;
            bool vale = false;
            // An order lapses at its deadline or once there is no ship; an exception from the game
            // counts as lapsed.
            try { vale = UnityEngine.Time.unscaledTime < ordem.Value && NaPartida(); }
            catch { }
            if (vale) return ordem.Key;
            // A lapsed order is removed when read, so Valor falls back to the stored value.
            _daLive.Remove(id);
            return null;
        }

        // Substitui o que havia pelos valores recebidos: bool vira "on"/"off" e
        // número sai na cultura invariante. Anota a sala em que foram lidos.
        internal static void Guardar(IEnumerable<KeyValuePair<string, object>> valores)
        {
            // Clearing first keeps ids missing from this read from surviving from an earlier room.
            _valores.Clear();
            foreach (var par in valores)
            {
                // Any other type, null included, is skipped; a boxed int is not a double and is
                // skipped too.
                string valor = par.Value switch
                {
                    bool b => b ? "on" : "off",
                    double d => d.ToString("R", CultureInfo.InvariantCulture),
                    string s => s,
                    _ => null,
                };
                if (valor != null && par.Key != null) _valores[par.Key] = valor;
            }
            // If the room cannot be read, the values stay stored but TemSala stays false.
            try { _sala = SalaDeAgora(); _lidaNaPartida = NaPartida(); }
            catch { _sala = SemSala; }
        }

        internal static void Esquecer()
        {
            _valores.Clear();
            _daLive.Clear();
            _sala = SemSala;
            _lidaNaPartida = false;
        }

        private static bool _lidaNaPartida, _naPartida;

        // Se é hora de ler as opções: só na partida do servidor, com no máximo
        // algumas tentativas espaçadas por partida.
        internal static bool HoraDeLer(bool noLobbyDoBelrerenBr, float agora)
        {
            // Outside the match the flag is reset, so the next match starts its own count.
            if (noLobbyDoBelrerenBr || !NaPartidaDoBelrerenBr()) { _naPartida = false; return false; }
            // Entering a match resets the attempts and marks the lobby read as not valid here.
            if (!_naPartida) { _naPartida = true; _lidaNaPartida = false; _tentativas = 0; _proximaTentativa = 0f; }
            // At most 3 attempts, 15 s apart, e.g. at 0 s, 15 s and 30 s; none after a read in the
            // match succeeds.
            if (_lidaNaPartida || _tentativas >= MaximoTentativas || agora < _proximaTentativa) return false;
            _tentativas++;
            _proximaTentativa = agora + EntreTentativasSegundos;
            return true;
        }

        private static int _tentativas;
        private static float _proximaTentativa;
        private const int MaximoTentativas = 3;
        private const float EntreTentativasSegundos = 15f;

        private static int SalaDeAgora()
        {
            var nc = AmongUsClient.Instance;
            // Outside online play there is no room code, so stored values never match.
            if (nc == null || nc.NetworkMode != NetworkModes.OnlineGame) return SemSala;
            return nc.GameId;
        }

        private static bool NaPartida() => ShipStatus.Instance != null;

        private static bool NaPartidaDoBelrerenBr()
        {
            if (!SalaApi.TemChave || !NaPartida()) return false;
            var nc = AmongUsClient.Instance;
            if (nc == null
                || nc.NetworkMode != NetworkModes.OnlineGame
                || nc.GameState != InnerNet.InnerNetClient.GameStates.Started) return false;
            if (!DestroyableSingleton<ServerManager>.InstanceExists) return false;
            var reg = DestroyableSingleton<ServerManager>.Instance.CurrentRegion;
            // The region name must match exactly.
            return reg != null && reg.Name == "BelreRen BR";
        }
    }
}
