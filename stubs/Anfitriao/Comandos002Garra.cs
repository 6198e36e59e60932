// O que o anfitrião de exemplo monta e mostra a mais para as mãos de garra do 002 e a pista delas: no HUD
// da partida o painel de tarefas (o texto da lista) e a barra de progresso do jogo (o material dela com as
// tiras); o mapa de sabotagem do impostor; o pacote de replay de fora (as chaves belreren.replay.* e as
// amostras de olhar que ele manda ao receptor publicado); o jogo de outro jogador da sala, que manda ao
// serviço, com a conta dele, o quadro das mãos de garra. O "mostrar" ganha as tiras da barra.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos002Garra
    {
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static string[] Args(string a) => a.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Registrar()
        {
            Mundo.MontouPartida += Painel;
            Anfitriao.Detalhes.Add(c => c is ProgressTracker p && p.TileParent != null && p.TileParent.sharedMaterial != null
                ? string.Create(CultureInfo.InvariantCulture, $"tiras={p.TileParent.sharedMaterial.GetFloat("_FullBuckets"):0}/{p.TileParent.sharedMaterial.GetFloat("_Buckets"):0}")
                : null);
        }

        /// <summary>
        /// O HUD da partida tem o painel de tarefas (o texto com a lista) e a barra de progresso das
        /// tarefas, uma tira por tarefa no material dela.
        /// </summary>
        static void Painel()
        {
            var hud = HudManager.Instance;
            if (hud == null) return;
            int ui = LayerMask.NameToLayer("UI");
            var painel = new GameObject("TaskPanel") { layer = ui };
            painel.transform.SetParent(hud.transform, false);
            painel.transform.localPosition = new Vector3(-4f, 2f, 0f);
            hud.TaskPanel = painel.AddComponent<TaskPanelBehaviour>();
            var texto = new GameObject("TaskText_TMP") { layer = ui }.AddComponent<TMPro.TextMeshPro>();
            texto.transform.SetParent(painel.transform, false);
            texto.text = "Tarefas";
            hud.TaskPanel.taskText = texto;
            var barra = new GameObject("ProgressTracker") { layer = ui };
            barra.transform.SetParent(hud.transform, false);
            barra.transform.localPosition = new Vector3(-2f, 2.8f, 0f);
            var tracker = barra.AddComponent<ProgressTracker>();
            var tiras = new GameObject("TileParent") { layer = ui };
            tiras.transform.SetParent(barra.transform, false);
            tracker.TileParent = tiras.AddComponent<MeshRenderer>();
            var mat = new Material(Shader.Find("Sprites/Default")) { name = "ProgressBar" };
            int tarefas = PlayerControl.LocalPlayer != null ? Math.Max(1, PlayerControl.LocalPlayer.myTasks.Count) : 1;
            mat.SetFloat("_Buckets", tarefas);
            mat.SetFloat("_FullBuckets", 0f);
            tracker.TileParent.sharedMaterial = mat;
        }

        [Comando("sabotagem", ": o impostor aperta SABOTAR: abre o mapa do jogo com a camada de sabotagem; de novo, fecha")]
        static void Sabotagem(Anfitriao a, string arg)
        {
            var m = UnityEngine.Object.FindObjectsOfType<MapBehaviour>().FirstOrDefault();
            if (m != null && m.infectedOverlay != null) { m.gameObject.SetActive(!m.gameObject.activeSelf); return; }
            if (m == null)
            {
                m = new GameObject("MapBehaviour").AddComponent<MapBehaviour>();
                // O mapa do jogo cabe na tela: a nave desenhada em escala menor, diante da câmera da interface.
                m.transform.localScale = Vector3.one * 0.25f;
            }
            else m.gameObject.SetActive(true);
            var camada = new GameObject("InfectedOverlay");
            camada.transform.SetParent(m.transform, false);
            m.infectedOverlay = camada.AddComponent<MapInfectedOverlay>();
        }

        [Comando("replay", "[ESTILO QUEM BONECO] | olhar ID YAW PITCH [FLAGS] | fim: o pacote de replay toca (belreren.replay.tocando e .camera, estilo primeira|atras), manda uma amostra do olhar gravado ao receptor publicado (belreren.mod.pp.tocar), ou para")]
        static void Replay(Anfitriao a, string arg)
        {
            var p = Args(arg);
            var dominio = AppDomain.CurrentDomain;
            var receptor = dominio.GetData("belreren.mod.pp.tocar") as Action<string, string>;
            if (p.Length > 0 && p[0] == "olhar")
            {
                // Uma amostra de 5 bytes: jogador, rumo em 16 bits (o byte baixo primeiro), marcas, inclinação (±90° em ±127).
                int rumo = (int)Math.Round(((F(p[2]) % 360f + 360f) % 360f) / 360f * 65536f) & 0xFFFF;
                var b = new byte[] { byte.Parse(p[1]), (byte)(rumo & 0xFF), (byte)(rumo >> 8), p.Length > 4 ? byte.Parse(p[4]) : (byte)0,
                    (byte)(sbyte)Math.Clamp((int)Math.Round(F(p[3]) / 90f * 127f), -127, 127) };
                receptor?.Invoke("o", Convert.ToBase64String(b));
                return;
            }
            if (p.Length > 0 && p[0] == "fim")
            {
                receptor?.Invoke("fim", "");
                dominio.SetData("belreren.replay.tocando", false);
                dominio.SetData("belreren.replay.camera", null);
                return;
            }
            receptor?.Invoke("inicio", "");
            dominio.SetData("belreren.replay.camera", p.Length < 3 ? null : $"v=1;estilo={p[0]};quem={p[1]};boneco={p[2]}");
            dominio.SetData("belreren.replay.tocando", true);
        }

        static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
        // A chave de cada outro jogador no serviço (a conta dele, pelo nick = o nome no jogo).
        static readonly Dictionary<string, string> _chaves = new();

        static string Postar(string url, string corpo, string chave = null)
        {
            using var p = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(corpo, Encoding.UTF8, "application/json") };
            if (chave != null) p.Headers.TryAddWithoutValidation("Authorization", "Bearer " + chave);
            using var r = _http.Send(p);
            var texto = new StreamReader(r.Content.ReadAsStream()).ReadToEnd();
            if (!r.IsSuccessStatusCode) throw new InvalidOperationException($"{url}: {(int)r.StatusCode} {texto}");
            return texto;
        }

        [Comando("garra-de", "ID X Y H YAW PITCH [agachado]: o jogo do jogador ID (com a conta dele no serviço, pelo nome) manda o quadro das mãos: a esquerda presa em X Y na altura H, o olhar e a postura")]
        static void GarraDe(Anfitriao a, string arg)
        {
            var p = Args(arg);
            var pc = PlayerControl.AllPlayerControls.FirstOrDefault(j => j.PlayerId == byte.Parse(p[0])) ?? throw new ArgumentException($"não há jogador {p[0]}");
            string nome = pc.Data.PlayerName;
            if (!_chaves.TryGetValue(nome, out var chave))
            {
                var c = JsonDocument.Parse(Postar("https://sala-api.example/api/anfitriao/contas", JsonSerializer.Serialize(new { nick = nome }))).RootElement;
                _chaves[nome] = chave = c.GetProperty("chave").GetString();
            }
            // O quadro de 20 bytes: 'G'; a esquerda presa (2), a direita guardada; as posições em cm (x, y do jogo, altura);
            // o corpo no chão; o olhar em 16 bits; as marcas (1 olhar, 2 agachado, 8 inclinação); a inclinação.
            var q = new byte[20];
            q[0] = 0x47; q[1] = 2;
            void Cm(int i, float v) { short s = (short)Math.Clamp((int)Math.Round(v * 100f), short.MinValue, short.MaxValue); q[i] = (byte)(s & 255); q[i + 1] = (byte)(s >> 8 & 255); }
            Cm(2, F(p[1])); Cm(4, F(p[2])); Cm(6, F(p[3]));
            Vector2 pe = pc.transform.position;
            Cm(8, pe.x); Cm(10, pe.y - 0.36f); Cm(12, 0.4f);
            int rumo = (int)Math.Round(((F(p[4]) % 360f + 360f) % 360f) / 360f * 65536f) & 0xFFFF;
            q[16] = (byte)(rumo & 255); q[17] = (byte)(rumo >> 8);
            q[18] = (byte)(1 | 8 | (p.Length > 6 && p[6] == "agachado" ? 2 : 0));
            q[19] = (byte)(sbyte)Math.Clamp((int)Math.Round(F(p[5]) / 90f * 127f), -127, 127);
            var r = Postar("https://salas.example/api/mod/garra", JsonSerializer.Serialize(new { ler = false, eu = (int)pc.PlayerId, enviar = new[] { Convert.ToBase64String(q) } }), chave);
            // E lê, como o jogo dele, os quadros que os outros da sala mandaram ao serviço.
            var lidos = JsonDocument.Parse(Postar("https://salas.example/api/mod/garra", JsonSerializer.Serialize(new { desde = 0, eu = (int)pc.PlayerId }), chave)).RootElement;
            var de = lidos.TryGetProperty("quadros", out var qs) ? qs.EnumerateArray().GroupBy(x => x.GetProperty("j").GetInt32()).Select(g => $"{g.Key}×{g.Count()}") : Enumerable.Empty<string>();
            a.Saida.WriteLine($"[anfitrião] {nome} mandou o quadro da garra ({r}) e leu os dos outros: {string.Join(" ", de)}");
        }
    }
}
