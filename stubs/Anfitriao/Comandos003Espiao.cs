// Os comandos do espião e do espectro do 003 no anfitrião de exemplo: a conta no serviço (a chave que o
// site dá, guardada neste PC), o que o servidor do jogo conta ao serviço (o saguão e a partida, as falas do
// chat), a opção da sala que o dono grava, a cena de abertura da partida, a reunião, o nome que o servidor
// do jogo troca, o clique em "Analisar", e a grade do chão da nave do anfitrião.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using InnerNet;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos003Espiao
    {
        // As rotas próprias do serviço de exemplo (o que o servidor do jogo e o site lhe contam).
        const string Servico = "https://sala-api.example/api/anfitriao/";
        static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Ligar()
        {
            Anfitriao.Detalhes.Add(c => c is PlayerControl p && p.Collider != null && !p.Collider.enabled ? "colisor desligado" : null);
            Anfitriao.Detalhes.Add(c => c is ChatInputFieldButton b ? (b.Ligado ? "aceso" : "apagado") : null);
        }

        static string[] Args(string a) => a.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        static PlayerControl Jogador(string id) =>
            PlayerControl.AllPlayerControls.FirstOrDefault(p => p.PlayerId == byte.Parse(id, CultureInfo.InvariantCulture))
            ?? throw new ArgumentException($"não há jogador {id}");

        static string Puid() => EOSManager.InstanceExists ? EOSManager.Instance.ProductUserId : null;

        static string ArquivoDaChave => Path.Combine(Application.persistentDataPath, "BelreRen BR", "chave-da-conta.txt");

        internal static JsonElement Mandar(HttpMethod metodo, string url, object corpo, string chave = null)
        {
            using var p = new HttpRequestMessage(metodo, url);
            if (chave != null) p.Headers.TryAddWithoutValidation("Authorization", "Bearer " + chave);
            if (corpo != null) p.Content = new StringContent(corpo as string ?? JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json");
            using var r = _http.Send(p);
            var texto = new StreamReader(r.Content.ReadAsStream()).ReadToEnd();
            if (!r.IsSuccessStatusCode) throw new InvalidOperationException($"{url}: {(int)r.StatusCode} {texto}");
            return texto.Length > 0 ? JsonDocument.Parse(texto).RootElement.Clone() : default;
        }

        [Comando("conta-br", "NICK: cria a conta no serviço (com o id Epic do jogo) e guarda a chave neste PC, onde o 003 a lê ao carregar")]
        static void Conta(Anfitriao a, string arg)
        {
            var c = Mandar(HttpMethod.Post, Servico + "contas", new { nick = arg.Trim(), puid = Puid() });
            Directory.CreateDirectory(Path.GetDirectoryName(ArquivoDaChave));
            File.WriteAllText(ArquivoDaChave, c.GetProperty("chave").GetString());
            a.Saida.WriteLine($"[anfitrião] conta {c.GetProperty("id").GetString()} criada; a chave ficou em {ArquivoDaChave}");
        }

        [Comando("servico-sala", ": o servidor do jogo conta ao serviço o saguão (ou a partida): jogadores, dono, impostores, vivos, tarefas feitas")]
        static void Sala(Anfitriao a, string arg)
        {
            var c = AmongUsClient.Instance;
            if (c == null || c.GameId == 0) throw new InvalidOperationException("não há saguão");
            string codigo = GameCode.IntToGameName(c.GameId);
            // O mesmo saguão que o ServidorDoJogo conta sozinho a cada mudança; aqui, já e esperando a resposta.
            Mandar(HttpMethod.Put, Servico + "salas/" + codigo, ServidorDoJogo.Saguao(c));
            var jogadores = PlayerControl.AllPlayerControls.Select(p => new
            {
                nome = p.Data.PlayerName,
                impostor = p.Data.Role != null && p.Data.Role.IsImpostor,
                vivo = !p.Data.IsDead,
                tasks = p.myTasks.Count(t => t != null && t.IsComplete),
            }).ToList();
            a.Saida.WriteLine($"[anfitrião] serviço: sala {codigo} {(c.GameState == InnerNetClient.GameStates.Started ? "em partida" : "no saguão")}, "
                              + string.Join(", ", jogadores.Select(j => $"{j.nome}{(j.impostor ? " impostor" : "")}{(j.vivo ? "" : " morto")} {j.tasks} tarefa(s)")));
        }

        [Comando("opcao-br", "ID on|off: o dono grava a opção da sala no serviço (PUT sala/atual com a chave deste PC), como a aba da sala")]
        static void Opcao(Anfitriao a, string arg)
        {
            var p = Args(arg);
            var chave = File.Exists(ArquivoDaChave) ? File.ReadAllText(ArquivoDaChave).Trim() : throw new InvalidOperationException("sem chave (conta-br)");
            var r = Mandar(HttpMethod.Put, "https://sala-do-mod.example/api/mod/sala/atual",
                new { valores = new Dictionary<string, bool> { [p[0]] = p[1] == "on" } }, chave);
            a.Saida.WriteLine($"[anfitrião] sala/atual: {p[0]} = {p[1]} {r}");
        }

        [Comando("chat", "ID TEXTO: o jogador diz a linha no chat (balão no HUD; o servidor do jogo a conta ao serviço)")]
        static void Chat(Anfitriao a, string arg)
        {
            var p = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var pc = Jogador(p[0]);
            var texto = p.Length > 1 ? p[1] : "";
            var chat = HudManager.Instance != null ? HudManager.Instance.Chat : null;
            // O impostor lê o chat dos impostores; os outros não veem essa linha na partida.
            var eu = PlayerControl.LocalPlayer;
            bool emPartida = AmongUsClient.Instance.GameState == InnerNetClient.GameStates.Started;
            bool ve = !emPartida || pc == eu || !pc.Data.Role.IsImpostor || (eu != null && eu.Data.Role.IsImpostor);
            if (chat != null && ve) chat.AddChat(pc, texto);
            string codigo = GameCode.IntToGameName(AmongUsClient.Instance.GameId);
            Mandar(HttpMethod.Post, Servico + "salas/" + codigo + "/fala", new { jogador = (int)pc.PlayerId, texto });
        }

        [Comando("intro", "[fim]: a cena de abertura da partida (o papel do jogador local), ou o fim dela")]
        static void Intro(Anfitriao a, string arg)
        {
            var velha = UnityEngine.Object.FindObjectOfType<IntroCutscene>();
            if (velha != null) UnityEngine.Object.Destroy(velha.gameObject);
            if (arg.Trim() == "fim") return;
            var hud = HudManager.Instance ?? throw new InvalidOperationException("não há HUD");
            var papel = PlayerControl.LocalPlayer.Data.Role;
            var intro = new GameObject("IntroCutscene").AddComponent<IntroCutscene>();
            intro.transform.SetParent(hud.transform, false);
            TMPro.TextMeshPro Texto(string nome, string texto, float y, float letra)
            {
                var t = new GameObject(nome).AddComponent<TMPro.TextMeshPro>();
                t.transform.SetParent(intro.transform, false);
                t.transform.localPosition = new Vector3(0, y, -1);
                t.fontSize = letra;
                t.text = texto;
                return t;
            }
            intro.TeamTitle = Texto("TeamTitle_TMP", papel.IsImpostor ? "Impostor" : "Tripulante", 1.5f, 6f);
            intro.RoleText = Texto("RoleText", papel.NiceName, 0.6f, 5f);
            intro.RoleBlurbText = Texto("RoleBlurb", papel.IsImpostor ? "Sabote e mate todos." : "Faça as suas tarefas.", -0.2f, 3f);
        }

        [Comando("reuniao", "[fim]: abre a reunião (um cartão por jogador, com o nome de agora), ou a fecha")]
        static void Reuniao(Anfitriao a, string arg)
        {
            var velha = MeetingHud.Instance;
            if (velha != null) UnityEngine.Object.DestroyImmediate(velha.gameObject);
            if (arg.Trim() == "fim") return;
            var m = new GameObject("MeetingHud").AddComponent<MeetingHud>();
            if (HudManager.Instance != null) m.transform.SetParent(HudManager.Instance.transform, false);
            var cartoes = new List<PlayerVoteArea>();
            foreach (var p in PlayerControl.AllPlayerControls)
            {
                var c = new GameObject("PlayerVoteArea " + p.PlayerId).AddComponent<PlayerVoteArea>();
                c.transform.SetParent(m.transform, false);
                c.transform.localPosition = new Vector3(-3.6f + (cartoes.Count % 3) * 2.45f, 1.75f - (cartoes.Count / 3) * 0.67f, 0);
                c.PlayerId = p.PlayerId;
                c.NameText = new GameObject("NameText").AddComponent<TMPro.TextMeshPro>();
                c.NameText.transform.SetParent(c.transform, false);
                c.NameText.text = p.Data.PlayerName;
                cartoes.Add(c);
            }
            m.playerStates = cartoes.ToArray();
        }

        [Comando("nome", "ID TEXTO: o servidor do jogo troca o nome do jogador (o cartão da reunião fica com o de antes)")]
        static void Nome(Anfitriao a, string arg)
        {
            var p = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var pc = Jogador(p[0]);
            pc.Data.DefaultOutfit.PlayerName = p[1];
            if (pc.cosmetics != null && pc.cosmetics.nameText != null) pc.cosmetics.nameText.text = p[1];
        }

        [Comando("reviver", "ID: o jogador volta a viver (aparece onde estiver)")]
        static void Reviver(Anfitriao a, string arg) => Jogador(arg.Trim()).Data.IsDead = false;

        [Comando("analisar", "N: clica no botão \"Analisar\" da bolha da mensagem N do chat")]
        static void Analisar(Anfitriao a, string arg)
        {
            var go = Motor.Laco.Objetos().FirstOrDefault(g => g.name == "BelreRenAnalisar" + arg.Trim() && g.activeInHierarchy)
                     ?? throw new InvalidOperationException($"não há botão Analisar na mensagem {arg}");
            var b = go.GetComponent<PassiveButton>();
            var cb = go.GetComponent<ChatInputFieldButton>();
            // Um botão apagado não recebe o clique.
            if (cb != null && !cb.Ligado) { a.Saida.WriteLine($"[anfitrião] o botão Analisar #{arg.Trim()} está apagado"); return; }
            b.OnClick.Invoke();
        }

        // A célula da grade do chão (u).
        const float Celula = 0.25f;

        [Comando("chao-br", "[local]: a grade do chão da nave (as salas e as passagens das portas) vai ao serviço (mapas/M/chao), ou, com local, ao arquivo do mod")]
        static void Chao(Anfitriao a, string arg)
        {
            var nave = ShipStatus.Instance ?? throw new InvalidOperationException("não há nave");
            int mapa = GameOptionsManager.Instance.CurrentGameOptions.MapId;
            var texto = GradeDaNave(nave);
            if (arg.Trim() == "local")
            {
                var arquivo = Path.Combine(BepInEx.Paths.ConfigPath, "BelreRen BR", "grades", "mapa-" + mapa + ".txt");
                Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
                File.WriteAllText(arquivo, texto);
                a.Saida.WriteLine($"[anfitrião] grade do mapa {mapa} em {arquivo}");
            }
            else
            {
                Mandar(HttpMethod.Put, Servico + "mapas/" + mapa + "/chao", new { grade = texto });
                a.Saida.WriteLine($"[anfitrião] grade do mapa {mapa} no serviço");
            }
        }

        /// <summary>
        /// O chão da nave no texto das grades (p / m / l): as áreas das salas e as passagens entre elas
        /// (onde ficam as portas), com 3 u de borda em volta.
        /// </summary>
        public static string GradeDaNave(ShipStatus nave)
        {
            var areas = nave.AllRooms.Where(s => s.roomArea != null).Select(s => s.roomArea.bounds)
                .Concat(nave.AllDoors.Select(d => d.GetComponent<Collider2D>()).Where(c => c != null).Select(c => c.bounds)).ToList();
            float x0 = areas.Min(b => b.min.x) - 3f, y0 = areas.Min(b => b.min.y) - 3f;
            int colunas = (int)Math.Ceiling((areas.Max(b => b.max.x) + 3f - x0) / Celula);
            int linhas = (int)Math.Ceiling((areas.Max(b => b.max.y) + 3f - y0) / Celula);
            var s = new StringBuilder();
            s.Append(string.Create(CultureInfo.InvariantCulture, $"p {Celula}\nm 0 0 {x0} {y0} {colunas} {linhas}\n"));
            for (int j = 0; j < linhas; j++)
            {
                var corridas = new List<string>();
                int inicio = -1;
                for (int i = 0; i <= colunas; i++)
                {
                    var centro = new Vector3(x0 + (i + 0.5f) * Celula, y0 + (j + 0.5f) * Celula, 0);
                    bool chao = i < colunas && areas.Any(b => centro.x > b.min.x && centro.x < b.max.x && centro.y > b.min.y && centro.y < b.max.y);
                    if (chao && inicio < 0) inicio = i;
                    if (!chao && inicio >= 0) { corridas.Add($"{inicio} {i - inicio}"); inicio = -1; }
                }
                if (corridas.Count > 0) s.Append("l ").Append(j).Append(' ').Append(string.Join(" ", corridas)).Append('\n');
            }
            return s.ToString();
        }
    }
}
