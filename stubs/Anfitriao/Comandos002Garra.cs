// O que o anfitrião de exemplo monta e mostra a mais para as mãos de garra do 002 e a pista delas: no HUD
// da partida o painel de tarefas (o texto da lista) e a barra de progresso do jogo (o material dela com as
// tiras); o mapa de sabotagem do impostor; o pacote de replay de fora (as chaves belreren.replay.* e as
// amostras de olhar que ele manda ao receptor publicado). O "mostrar" ganha as tiras da barra.
using System;
using System.Globalization;
using System.Linq;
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
    }
}
