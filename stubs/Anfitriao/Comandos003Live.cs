// Os comandos da fila da live do 003 no anfitrião de exemplo: o que o site e o servidor do jogo contam ao
// serviço do BELREREN BR (a conta deste PC, a de um criador ao vivo com a fila aberta e o saguão dele, quem
// mais entra na fila, a volta da autorização da Twitch, o tempo da vez que passa, a lembrança de uma
// partida), e o que o jogo tem aberto nessas telas (a tela de criar sala, a ejeção da reunião).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using InnerNet;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos003Live
    {
        internal const string Servico = "https://servidor.example/api/anfitriao/";
        internal const string Api = "https://servidor.example/api/mod/";

        /// <summary>O criador do último live-br: nick, id, chave e o código do saguão dele.</summary>
        internal static (string Nick, string Id, string Chave, int Codigo) _live;
        /// <summary>Os saguões dos criadores (código → nick): quem entra neles pelo código encontra o criador hospedando.</summary>
        static readonly Dictionary<int, string> _saguoes = new();

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Ligar()
        {
            // O jogo entrou num saguão de criador pelo código: quem hospeda é o criador (o jogador 2, com o nome dele).
            AmongUsClient.AoEntrar += codigo =>
            {
                if (!_saguoes.TryGetValue(codigo, out var nick)) return;
                var host = PlayerControl.AllPlayerControls.ToArray().FirstOrDefault(p => p != null && p.PlayerId == 2);
                if (host == null) return;
                host.Data.DefaultOutfit.PlayerName = nick;
                if (host.cosmetics != null && host.cosmetics.nameText != null) host.cosmetics.nameText.text = nick;
                Mundo.Cliente().HostId = host.OwnerId;
            };
            // No menu o cliente não procura sala nenhuma (entrar por código o deixa no modo de cliente).
            Mundo.MontouMenu += () => Mundo.Cliente().mode = MatchMakerModes.None;
        }

        static string[] Args(string a) => a.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        internal static JsonElement Mandar(HttpMethod metodo, string url, object corpo, string chave = null) => Comandos003Espiao.Mandar(metodo, url, corpo, chave);

        static string Canal(string nick) => new string(nick.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        [Comando("conta-live", "NICK [criador] [twitch]: conta nova no serviço (com o id Epic do jogo), a chave guardada neste PC; criador = ao vivo, com a fila (fechada); twitch = canal ligado")]
        static void Conta(Anfitriao a, string arg)
        {
            var p = Args(arg);
            bool criador = p.Contains("criador"), twitch = criador || p.Contains("twitch");
            var puid = EOSManager.InstanceExists ? EOSManager.Instance.ProductUserId : null;
            var c = Mandar(HttpMethod.Post, Servico + "contas", new { nick = p[0], puid, criador, aoVivo = criador, canal = twitch ? Canal(p[0]) : null });
            var chave = c.GetProperty("chave").GetString();
            var arquivo = Path.Combine(Application.persistentDataPath, "BelreRen BR", "chave-da-conta.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            File.WriteAllText(arquivo, chave);
            a.Saida.WriteLine($"[anfitrião] conta {c.GetProperty("id").GetString()} criada{(criador ? ", criador ao vivo" : "")}; a chave ficou em {arquivo}");
        }

        [Comando("live-br", "NICK [CODIGO]: um criador entra ao vivo com a fila aberta; com CODIGO, hospeda esse saguão (o serviço o vê lá)")]
        static void Live(Anfitriao a, string arg)
        {
            var p = Args(arg);
            var c = Mandar(HttpMethod.Post, Servico + "contas", new { nick = p[0], criador = true, aoVivo = true, canal = Canal(p[0]) });
            _live = (p[0], c.GetProperty("id").GetString(), c.GetProperty("chave").GetString(), 0);
            Mandar(HttpMethod.Post, Api + "fila/dono/abrir", new { aberta = true }, _live.Chave);
            if (p.Length > 1)
            {
                _live.Codigo = GameCode.GameNameToInt(p[1].ToUpperInvariant());
                _saguoes[_live.Codigo] = p[0];
                Mandar(HttpMethod.Put, Servico + "salas/" + p[1].ToUpperInvariant(), new
                {
                    gameId = _live.Codigo, publica = false, emPartida = false, mapa = 0,
                    jogadores = new[] { new { id = 0, nome = p[0], host = true, mod = true, cor = 2 } },
                });
            }
            a.Saida.WriteLine($"[anfitrião] {p[0]} ao vivo, fila aberta{(p.Length > 1 ? ", no saguão " + p[1].ToUpperInvariant() : "")}");
        }

        [Comando("fila-br", "N|fechar|abrir|encerrar|fim|chamar NICK [eu]: N pessoas (com a Twitch ligada) entram na fila do último criador (eu: a deste PC); ou ele fecha, abre, encerra a fila, chama alguém; fim: a live dele acaba")]
        static void Fila(Anfitriao a, string arg)
        {
            var p = Args(arg);
            var (nick, id, chave) = p.Length > 1 && p[^1] == "eu" ? Eu() : (_live.Nick, _live.Id, _live.Chave);
            if (id == null) throw new InvalidOperationException("nenhum criador ao vivo (live-br)");
            if (p[0] is "fechar" or "abrir")
            {
                Mandar(HttpMethod.Post, Api + "fila/dono/abrir", new { aberta = p[0] == "abrir" }, chave);
                return;
            }
            if (p[0] == "encerrar") { Mandar(HttpMethod.Post, Api + "fila/dono/encerrar", "{}", chave); return; }
            if (p[0] == "chamar")
            {
                // O criador chama a pessoa pelo painel dele no site.
                var linha = Mandar(HttpMethod.Get, Api + "fila/dono", null, chave).GetProperty("linhas").EnumerateArray()
                    .FirstOrDefault(l => l.GetProperty("nome").GetString() == p[1]);
                if (linha.ValueKind != JsonValueKind.Object) throw new ArgumentException($"{p[1]} não está na fila");
                Mandar(HttpMethod.Post, Api + "fila/dono/pessoa", new { id = linha.GetProperty("id").GetString(), acao = "chamar" }, chave);
                return;
            }
            // A live acabou na Twitch: o criador sai da lista das lives.
            if (p[0] == "fim") { Mandar(HttpMethod.Put, Servico + "contas/" + id, new { aoVivo = false }); return; }
            int n = int.Parse(p[0], CultureInfo.InvariantCulture);
            for (int i = 0; i < n; i++)
            {
                var quem = "Pessoa" + Estado.Proximo++;
                var c = Mandar(HttpMethod.Post, Servico + "contas", new { nick = quem, canal = Canal(quem) });
                Mandar(HttpMethod.Post, Api + "fila/entrar", new { id }, c.GetProperty("chave").GetString());
            }
            var lista = Mandar(HttpMethod.Get, Api + "fila/dono", null, chave);
            a.Saida.WriteLine($"[anfitrião] fila de {nick}: {string.Join(", ", lista.GetProperty("linhas").EnumerateArray().Select(l => l.GetProperty("nome").GetString() + " " + l.GetProperty("estado").GetString()))}");
        }

        /// <summary>A conta deste PC (a chave guardada) como dona de fila.</summary>
        internal static (string Nick, string Id, string Chave) Eu()
        {
            var arquivo = Path.Combine(Application.persistentDataPath, "BelreRen BR", "chave-da-conta.txt");
            var chave = File.Exists(arquivo) ? File.ReadAllText(arquivo).Trim() : throw new InvalidOperationException("sem chave neste PC (conta-live)");
            var f = Mandar(HttpMethod.Get, Api + "fila/dono", null, chave);
            return (f.GetProperty("nick").GetString(), f.GetProperty("id").GetString(), chave);
        }

        static class Estado { public static int Proximo = 1; }

        [Comando("twitch-br", "[NOME]: a Twitch devolve a autorização que o jogo abriu por último (o canal fica ligado na conta)")]
        static void Twitch(Anfitriao a, string arg)
        {
            var url = Application.Abertos.LastOrDefault(u => u.StartsWith("https://id.twitch.tv/oauth2/authorize?", StringComparison.Ordinal))
                      ?? throw new InvalidOperationException("o jogo não abriu a autorização da Twitch");
            var estado = url.Split('?', 2)[1].Split('&').Select(x => x.Split('=', 2)).First(x => x[0] == "state")[1];
            var nome = arg.Trim().Length > 0 ? arg.Trim() : "meucanal";
            Mandar(HttpMethod.Post, Servico + "twitch", new { estado, nome });
            a.Saida.WriteLine($"[anfitrião] Twitch ligada: {nome}");
        }

        [Comando("tocar", "TEXTO: clica onde está escrito TEXTO (o botão ativo mais à frente cuja área cobre esse texto)")]
        static void Tocar(Anfitriao a, string arg)
        {
            var texto = arg.Trim();
            var rotulos = Motor.Laco.Objetos().Where(g => g.activeInHierarchy).Select(g => g.GetComponent<TMPro.TextMeshPro>())
                .Where(t => t != null && t.text == texto).ToList();
            if (rotulos.Count == 0) throw new ArgumentException($"não há texto {texto}");
            foreach (var t in rotulos.AsEnumerable().Reverse())
            {
                var p = (Vector2)t.transform.position;
                var b = Motor.Laco.Objetos().Where(g => g.activeInHierarchy).Select(g => g.GetComponent<PassiveButton>())
                    .Where(x => x != null && x.enabled && x.GetComponents<Collider2D>().Any(c => c.enabled && c.OverlapPoint(p)))
                    .OrderBy(x => x.transform.position.z).FirstOrDefault();
                if (b == null) continue;
                b.OnClick.Invoke();
                return;
            }
            throw new InvalidOperationException($"nenhum botão ativo sob {texto}");
        }

        [Comando("criar-sala", "[fechar]: no menu, abre a tela de criar sala do jogo (ou a fecha)")]
        static void CriarSala(Anfitriao a, string arg)
        {
            var m = UnityEngine.Object.FindObjectOfType<MainMenuManager>() ?? throw new InvalidOperationException("não há menu");
            m.createGameScreen.gameObject.SetActive(arg.Trim() != "fechar");
        }
    }
}
