// O que o anfitrião de exemplo acrescenta para o mundo 3D do 002: a luz do jogador local (o raio de
// visão do jogo), o tradutor dos nomes das salas, um terceiro duto na nave; os comandos do céu que
// outro pacote publica (belreren.ceu), dos dados publicados entre pacotes, da sabotagem das luzes,
// das portas, de entrar e sair do duto, da tarefa aberta num console e da tela das câmeras de
// segurança; no "mostrar", para onde cada câmera olha e, nos objetos do 002 e nas janelas que mostram
// uma textura desenhada, a escala, o giro e a cor de quem desenha (as cascas da neblina, as folhas do
// apagão, os LEDs, a tampa do duto).
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos002Mundo
    {
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static string[] Args(string a) => a.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Registrar()
        {
            // O jogador local do jogo tem a luz dele (LightSource), com o raio de visão.
            Mundo.MontouJogador += pc =>
            {
                if (pc != PlayerControl.LocalPlayer || pc.lightSource != null) return;
                var luz = new GameObject("LightChild").AddComponent<LightSource>();
                luz.transform.SetParent(pc.transform, false);
            };
            // O jogo tem o tradutor (os nomes das salas) vivo desde o começo.
            Mundo.MontouPartida += () =>
            {
                if (DestroyableSingleton<TranslationController>.InstanceExists) return;
                var go = new GameObject("TranslationController");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<TranslationController>();
            };
            // Um terceiro duto, na Admin, ligado aos dois das pontas: de cada duto saem duas setas.
            Mundo.MontouPartida += () =>
            {
                var nave = ShipStatus.Instance;
                if (nave == null || nave.AllVents.Length != 2) return;
                var d = new GameObject("Vent 2").AddComponent<Vent>();
                d.transform.SetParent(nave.transform, false);
                d.transform.localPosition = new Vector3(12f, 2f, 0f);
                d.Id = 2;
                d.myRend = d.gameObject.AddComponent<SpriteRenderer>(); d.myRend.sprite = Mundo.SpriteEmBranco(60, 40);
                d.gameObject.AddComponent<BoxCollider2D>().size = new Vector2(0.6f, 0.4f);
                var (a, b) = (nave.AllVents[0], nave.AllVents[1]);
                a.Center = d; b.Center = d; d.Left = a; d.Right = b;
                nave.AllVents = new[] { a, b, d };
            };
            Anfitriao.Detalhes.Add(c => c is MeshRenderer r ? Desenho(r) : null);
            Anfitriao.Detalhes.Add(c => c is Camera cam
                ? string.Create(CultureInfo.InvariantCulture, $"olha=({cam.transform.forward.x:0.##}, {cam.transform.forward.y:0.##}, {cam.transform.forward.z:0.##})")
                : null);
        }

        static string Desenho(MeshRenderer r)
        {
            var t = r.transform;
            var m = r.sharedMaterial;
            if (!t.root.name.StartsWith("JalveTro", StringComparison.Ordinal) && !(m != null && m.mainTexture is RenderTexture)) return null;
            var s = t.lossyScale;
            string txt = "";
            if ((s - Vector3.one).sqrMagnitude > 1e-6f) txt += string.Create(CultureInfo.InvariantCulture, $"escala={s.x:0.###}");
            var e = t.rotation.eulerAngles;
            if (Mathf.Abs(t.rotation.w) < 0.99999f) txt += string.Create(CultureInfo.InvariantCulture, $" giro=({e.x:0.#}, {e.y:0.#}, {e.z:0.#})");
            if (m != null && m.HasProperty("_Color"))
            {
                var c = m.color;
                txt += string.Create(CultureInfo.InvariantCulture, $" cor=({c.r:0.##}, {c.g:0.##}, {c.b:0.##}, {c.a:0.##})");
            }
            if (m != null && m.mainTexture is RenderTexture rt) txt += $" textura={rt.name}";
            // A cor da malha, quando é uma só (os LEDs pintados por vértice).
            var cs = r.GetComponent<MeshFilter>()?.sharedMesh?.colors32;
            if (cs != null && cs.Length > 0 && cs.All(k => k.r == cs[0].r && k.g == cs[0].g && k.b == cs[0].b))
                txt += $" vértices=({cs[0].r}, {cs[0].g}, {cs[0].b})";
            return txt.Length > 0 ? txt.Trim() : null;
        }

        [Comando("luz", "R: o raio de visão do jogador local (LightSource)")]
        static void Luz(Anfitriao a, string arg)
        {
            var eu = PlayerControl.LocalPlayer ?? throw new ArgumentException("sem jogador local");
            eu.lightSource.ViewDistance = F(arg);
        }

        [Comando("ceu", "[8 números]: o céu que outro pacote publica (belreren.ceu: ligado, hora, sol, noite, azimute x y, ...); sem números, some")]
        static void Ceu(Anfitriao a, string arg)
        {
            var p = Args(arg);
            AppDomain.CurrentDomain.SetData("belreren.ceu", p.Length == 0 ? null : p.Select(F).ToArray());
        }

        [Comando("dados", "CHAVE: o que está publicado na chave (dados do AppDomain, entre pacotes)")]
        static void Dados(Anfitriao a, string arg)
        {
            var v = AppDomain.CurrentDomain.GetData(arg);
            string txt = v switch
            {
                null => "(nada)",
                float[] f => string.Join(" ", f.Select(x => x.ToString("0.###", CultureInfo.InvariantCulture))),
                _ => v.ToString(),
            };
            a.Saida.WriteLine($"{arg} = {txt}");
        }

        [Comando("sabotar", "SALA: sabota o sistema da sala (Electrical = as luzes): cada jogador ganha a tarefa de consertar")]
        static void Sabotar(Anfitriao a, string arg)
        {
            var sala = Enum.Parse<SystemTypes>(arg, true);
            foreach (var pc in PlayerControl.AllPlayerControls)
            {
                var t = new GameObject($"Sabotagem {sala}").AddComponent<SabotageTask>();
                t.transform.SetParent(pc.transform, false);
                t.StartAt = sala;
                pc.myTasks.Add(t);
            }
        }

        [Comando("consertar", "SALA: conserta a sabotagem da sala (some a tarefa de cada jogador)")]
        static void Consertar(Anfitriao a, string arg)
        {
            var sala = Enum.Parse<SystemTypes>(arg, true);
            foreach (var pc in PlayerControl.AllPlayerControls)
                foreach (var t in pc.myTasks.ToArray())
                    if (t is SabotageTask && t.StartAt == sala)
                    {
                        pc.myTasks.Remove(t);
                        UnityEngine.Object.Destroy(t.gameObject);
                    }
        }

        [Comando("porta", "N abrir|fechar: abre ou fecha a porta N da nave (como a sabotagem das portas)")]
        static void Porta(Anfitriao a, string arg)
        {
            var p = Args(arg);
            int id = int.Parse(p[0], CultureInfo.InvariantCulture);
            var porta = ShipStatus.Instance?.AllDoors.FirstOrDefault(d => d.Id == id) ?? throw new ArgumentException($"não há porta {id}");
            porta.SetDoorway(p.Length < 2 || p[1] != "fechar");
        }

        [Comando("duto", "N | sair: o jogador local entra no duto N, ou sai do duto em que está")]
        static void Duto(Anfitriao a, string arg)
        {
            var eu = PlayerControl.LocalPlayer ?? throw new ArgumentException("sem jogador local");
            if (arg == "sair")
            {
                (Vent.currentVent ?? throw new ArgumentException("fora do duto")).ExitVent(eu);
                return;
            }
            int id = int.Parse(arg, CultureInfo.InvariantCulture);
            var v = ShipStatus.Instance?.AllVents.FirstOrDefault(d => d.Id == id) ?? throw new ArgumentException($"não há duto {id}");
            v.EnterVent(eu);
        }

        [Comando("tarefa", "SALA: o jogador local vai ao console da sala e abre a tarefa dele")]
        static void Tarefa(Anfitriao a, string arg)
        {
            var sala = Enum.Parse<SystemTypes>(arg, true);
            var eu = PlayerControl.LocalPlayer ?? throw new ArgumentException("sem jogador local");
            var con = ShipStatus.Instance?.AllConsoles.FirstOrDefault(c => c.Room == sala) ?? throw new ArgumentException($"sem console em {sala}");
            // Em pé logo abaixo do console, olhando a tela da tarefa.
            eu.NetTransform.SnapTo((Vector2)con.transform.position + new Vector2(0f, -0.6f));
            AbrirTela<Minigame>($"Tarefa {sala}", 1);
        }

        [Comando("cameras", "[N]: abre a tela das câmeras de segurança (uma janela por câmera; no Polus uma só, com a câmera N)")]
        static void Cameras(Anfitriao a, string arg)
        {
            var nave = ShipStatus.Instance ?? throw new ArgumentException("fora da nave");
            if (nave is PolusShipStatus)
            {
                var p = AbrirTela<PlanetSurveillanceMinigame>("PlanetSurveillanceMinigame", 1);
                p.ViewPort = p.GetComponentInChildren<MeshRenderer>(true);
                p.currentCamera = arg.Length > 0 ? int.Parse(arg, CultureInfo.InvariantCulture) : 0;
            }
            else
            {
                var mg = AbrirTela<SurveillanceMinigame>("SurveillanceMinigame", nave.AllCameras.Length);
                mg.ViewPorts = mg.GetComponentsInChildren<MeshRenderer>(true);
            }
            // Quem olha as câmeras liga a animação de cada uma no mapa.
            foreach (var c in nave.AllCameras) c.SetAnimation(true);
        }

        [Comando("fechar", ": fecha a tarefa ou a tela aberta")]
        static void Fechar(Anfitriao a, string arg)
        {
            var mg = Minigame.Instance ?? throw new ArgumentException("nenhuma tela aberta");
            if ((mg is SurveillanceMinigame || mg is PlanetSurveillanceMinigame) && ShipStatus.Instance != null)
                foreach (var c in ShipStatus.Instance.AllCameras) c.SetAnimation(false);
            UnityEngine.Object.Destroy(mg.gameObject);
        }

        /// <summary>
        /// A tela de uma tarefa, como o jogo a abre: na frente da câmera da interface, na camada UI,
        /// com o painel desenhado e as janelas (uma por câmera, cada uma com a sua imagem).
        /// </summary>
        static T AbrirTela<T>(string nome, int janelas) where T : Minigame
        {
            if (Minigame.Instance != null) throw new ArgumentException("já há uma tela aberta");
            var hud = HudManager.Instance ?? throw new ArgumentException("sem HUD");
            int ui = LayerMask.NameToLayer("UI");
            var mg = new GameObject(nome) { layer = ui }.AddComponent<T>();
            mg.transform.SetParent(hud.transform, false);
            mg.transform.localPosition = new Vector3(0f, 0f, -40f);
            var painel = new GameObject("Painel") { layer = ui }.AddComponent<SpriteRenderer>();
            painel.transform.SetParent(mg.transform, false);
            painel.sprite = Mundo.SpriteEmBranco(500, 400);
            for (int i = 0; i < janelas; i++)
            {
                var j = new GameObject($"Janela {i}") { layer = ui };
                j.transform.SetParent(mg.transform, false);
                j.transform.localPosition = new Vector3(-1.2f + 2.4f * (i % 2), 0.9f - 1.8f * (i / 2), -0.1f);
                j.AddComponent<MeshFilter>();
                var r = j.AddComponent<MeshRenderer>();
                r.material = new Material(Shader.Find("Unlit/Texture")) { mainTexture = new Texture2D(64, 64) { name = $"imagem da câmera {i}" } };
            }
            return mg;
        }
    }
}
