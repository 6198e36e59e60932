// O que o anfitrião de exemplo monta e mostra a mais para a vista do 002 (primeira pessoa: câmera,
// mouse, andar, correr, mãos, setas): no HUD da partida o analógico (do teclado no PC, o da tela no
// celular), o botão USAR e uma tarefa com a seta dela; as máscaras de câmera do jogo; as cores do
// traje no material do corpo. Comandos: os eixos do mouse, os dedos na tela e a plataforma. O
// "mostrar" ganha a rotação das câmeras, o vetor do analógico, a velocidade do corpo, o cursor, as
// setas e o alvo do USAR.
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos002Vista
    {
        static string V(Vector2 v) => string.Create(CultureInfo.InvariantCulture, $"({v.x:0.00}, {v.y:0.00})");
        static string V3(Vector3 v) => string.Create(CultureInfo.InvariantCulture, $"({v.x:0.0}, {v.y:0.0}, {v.z:0.0})");
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static string[] Args(string a) => a.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Registrar()
        {
            Mundo.MontouSala += () => Hud(false);
            Mundo.MontouPartida += () => Hud(true);
            Mundo.MontouJogador += Traje;
            Anfitriao.Detalhes.Add(c => c switch
            {
                Camera cam => "rot=" + V3(cam.transform.eulerAngles),
                KeyboardJoystick k => "del=" + V(k.del),
                VirtualJoystick v => $"DeltaL={V(v.DeltaL)}{(v.enabled ? "" : " (desligado)")}",
                PlayerPhysics f => string.Create(CultureInfo.InvariantCulture, $"vel={V(f.body != null ? f.body.velocity : Vector2.zero)} Speed={f.Speed:0.##}"),
                HudManager => "cursor=" + Cursor.lockState,
                UseButton u => "alvo=" + ((u.currentTarget as Component)?.name ?? "-"),
                ArrowBehaviour s => $"alvo={V(s.target)} tela={V(Camera.main != null ? Camera.main.WorldToScreenPoint(s.transform.position) : Vector3.zero)}",
                MeshFilter m when m.name.EndsWith("_palma") && m.sharedMesh != null && m.sharedMesh.colors32.Length > 0
                    => $"cor={m.sharedMesh.colors32.Max(c => (c.r, c.g, c.b))}",
                SpriteRenderer r when r.transform.localScale != Vector3.one || r.color != Color.white
                    => string.Create(CultureInfo.InvariantCulture, $"escala={V(r.transform.localScale)} cor=({r.color.r:0.00}, {r.color.g:0.00}, {r.color.b:0.00}, {r.color.a:0.00})"),
                _ => null,
            });
        }

        // As cores do traje do jogo (corpo e sombra), pelo ColorId.
        static readonly Color32[] _corpo =
        {
            new(198, 17, 17, 255), new(19, 46, 210, 255), new(17, 128, 45, 255), new(238, 84, 187, 255), new(240, 125, 13, 255),
            new(246, 246, 87, 255), new(63, 71, 78, 255), new(215, 225, 241, 255), new(107, 47, 188, 255), new(113, 73, 30, 255),
            new(56, 254, 219, 255), new(80, 240, 57, 255), new(95, 29, 46, 255), new(236, 192, 211, 255), new(240, 231, 168, 255),
            new(117, 133, 147, 255), new(145, 136, 119, 255), new(236, 117, 120, 255),
        };
        static readonly Color32[] _sombra =
        {
            new(122, 8, 56, 255), new(9, 21, 142, 255), new(10, 77, 46, 255), new(172, 43, 174, 255), new(180, 62, 21, 255),
            new(195, 136, 34, 255), new(30, 31, 38, 255), new(132, 149, 192, 255), new(59, 23, 124, 255), new(94, 38, 21, 255),
            new(36, 168, 190, 255), new(21, 168, 66, 255), new(65, 15, 26, 255), new(222, 146, 179, 255), new(210, 188, 137, 255),
            new(70, 86, 100, 255), new(81, 65, 62, 255), new(180, 67, 98, 255),
        };

        /// <summary>O jogo pinta o material do corpo com as cores do traje (corpo, costas, visor).</summary>
        static void Traje(PlayerControl pc)
        {
            var r = pc.cosmetics?.currentBodySprite.BodySprite;
            if (r == null || (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_BodyColor"))) return;
            int id = pc.cosmetics.ColorId % _corpo.Length;
            var m = new Material(Shader.Find("Sprites/Default")) { name = "PlayerMaterial" };
            m.SetColor("_BodyColor", _corpo[id]); m.SetColor("_BackColor", _sombra[id]);
            m.SetColor("_VisorColor", new Color(0.58f, 0.79f, 0.86f));
            r.sharedMaterial = m;
        }

        /// <summary>
        /// O HUD do jogo numa sala ou partida: o analógico, o botão USAR; na partida, uma tarefa do
        /// jogador local (na sala Admin) com a seta dela. A câmera principal desenha as camadas do
        /// mundo e a da interface só a UI, como no jogo.
        /// </summary>
        static void Hud(bool partida)
        {
            var hud = HudManager.Instance;
            if (Camera.main != null)
                Camera.main.cullingMask = LayerMask.GetMask("Default", "TransparentFX", "Ignore Raycast", "Water", "Players", "Ship",
                    "Shadow", "Objects", "ShortObjects", "IlluminatedBlocking", "DrawShadows");
            hud.UICamera.cullingMask = LayerMask.GetMask("UI");
            int ui = LayerMask.NameToLayer("UI");
            var joy = new GameObject(Application.isMobilePlatform ? "VirtualJoystick" : "KeyboardJoystick") { layer = ui };
            joy.transform.SetParent(hud.transform, false);
            hud.joystick = Application.isMobilePlatform ? joy.AddComponent<VirtualJoystick>() : joy.AddComponent<KeyboardJoystick>();
            var usar = new GameObject("UseButton") { layer = ui };
            usar.transform.SetParent(hud.transform, false);
            usar.transform.localPosition = new Vector3(4.3f, -2.2f, 0f);
            hud.UseButton = usar.AddComponent<UseButton>();
            var arte = usar.AddComponent<SpriteRenderer>(); arte.sprite = Mundo.SpriteEmBranco(115, 115);
            usar.AddComponent<BoxCollider2D>().size = new Vector2(1.15f, 1.15f);
            usar.AddComponent<PassiveButton>().ClickSound = AudioClip.Create("UI_Select", 441, 1, 44100, false);
            var texto = new GameObject("Text_TMP") { layer = ui }.AddComponent<TMPro.TextMeshPro>();
            texto.transform.SetParent(usar.transform, false);
            texto.text = "USE"; texto.fontSize = 3f;
            if (!partida || PlayerControl.LocalPlayer == null) return;
            var eu = PlayerControl.LocalPlayer;
            var tarefa = new GameObject("Tarefa Admin").AddComponent<PlayerTask>();
            tarefa.transform.SetParent(eu.transform, false);
            tarefa.StartAt = SystemTypes.Admin;
            eu.myTasks.Add(tarefa);
            var console = ShipStatus.Instance.AllConsoles.FirstOrDefault(c => tarefa.ValidConsole(c));
            if (console == null) return;
            var seta = new GameObject("Arrow").AddComponent<ArrowBehaviour>();
            seta.transform.SetParent(tarefa.transform, false);
            seta.target = console.transform.position;
            seta.image = seta.gameObject.AddComponent<SpriteRenderer>();
            seta.image.sprite = Mundo.SpriteEmBranco(40, 60);
        }

        [Comando("mexer", "DX DY [N]: move o mouse (eixos Mouse X/Y) por N quadros (1) e roda esses quadros")]
        static void Mexer(Anfitriao a, string arg)
        {
            var p = Args(arg);
            Motor.Entrada.Eixos["Mouse X"] = F(p[0]); Motor.Entrada.Eixos["Mouse Y"] = F(p[1]);
            try { Motor.Laco.Quadros(p.Length > 2 ? int.Parse(p[2], CultureInfo.InvariantCulture) : 1); }
            finally { Motor.Entrada.Eixos["Mouse X"] = 0f; Motor.Entrada.Eixos["Mouse Y"] = 0f; }
        }

        /// <summary>
        /// Unity's Application.platform is read-only, so a real player can't switch between Android
        /// and the Windows player at run time; here the command assigns it, and the switch has to
        /// happen before the match because the HUD reads Application.isMobilePlatform when it picks
        /// which joystick to build.
        /// </summary>
        [Comando("celular", "[nao]: o jogo roda num celular (Android) ou, com \"nao\", no PC; antes da partida")]
        static void Celular(Anfitriao a, string arg)
            => Application.platform = arg == "nao" ? RuntimePlatform.WindowsPlayer : RuntimePlatform.Android;

        [Comando("dedo", "ID X Y: o dedo ID toca (ou arrasta até) o ponto da tela, em pixels; roda um quadro")]
        static void Dedo(Anfitriao a, string arg)
        {
            var p = Args(arg);
            int id = int.Parse(p[0], CultureInfo.InvariantCulture);
            var pos = new Vector2(F(p[1]), F(p[2]));
            int i = Motor.Entrada.Toques.FindIndex(t => t.fingerId == id);
            var toque = i >= 0 ? Motor.Entrada.Toques[i] : new Touch { fingerId = id, position = pos, tapCount = 1 };
            toque.phase = i >= 0 ? TouchPhase.Moved : TouchPhase.Began;
            toque.deltaPosition = pos - toque.position;
            toque.position = pos;
            if (i >= 0) Motor.Entrada.Toques[i] = toque; else Motor.Entrada.Toques.Add(toque);
            Motor.Laco.Quadro();
            i = Motor.Entrada.Toques.FindIndex(t => t.fingerId == id);
            if (i >= 0) { toque.phase = TouchPhase.Stationary; toque.deltaPosition = Vector2.zero; Motor.Entrada.Toques[i] = toque; }
        }

        [Comando("tirar", "ID: o dedo ID sai da tela; roda um quadro")]
        static void Tirar(Anfitriao a, string arg)
        {
            int id = int.Parse(arg, CultureInfo.InvariantCulture);
            int i = Motor.Entrada.Toques.FindIndex(t => t.fingerId == id);
            if (i < 0) throw new System.ArgumentException($"o dedo {id} não está na tela");
            var toque = Motor.Entrada.Toques[i];
            toque.phase = TouchPhase.Ended; toque.deltaPosition = Vector2.zero;
            Motor.Entrada.Toques[i] = toque;
            Motor.Laco.Quadro();
            Motor.Entrada.Toques.RemoveAll(t => t.fingerId == id);
        }
    }
}
