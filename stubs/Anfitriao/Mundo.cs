// O papel do jogo no anfitrião de exemplo: monta o que o jogo teria aberto (menu principal, saguão com
// jogadores, partida numa nave com salas, dutos, portas, consoles e câmeras). Cada parte pode acrescentar o
// seu pelos eventos Montou*.
using System;
using System.Collections.Generic;
using System.Linq;
using InnerNet;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Anfitriao
{
    public static class Mundo
    {
        public static event Action MontouMenu, MontouSala, MontouPartida;
        public static event Action<PlayerControl> MontouJogador;

        public static readonly string[] Mapas = { "skeld", "mira", "polus", "dleks", "airship", "fungle" };

        /// <summary>O cliente do jogo vive entre as cenas.</summary>
        public static AmongUsClient Cliente()
        {
            var c = AmongUsClient.Instance;
            if (c != null) return c;
            var go = new GameObject("AmongUsClient");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var novo = go.AddComponent<AmongUsClient>();
            // O modelo (prefab) do jogador que o cliente guarda fora de cena: física, animações e roupa.
            novo.PlayerPrefab = Jogador(0, "Molde", false, false, Vector2.zero, molde: true);
            novo.PlayerPrefab.name = "PlayerPrefab";
            return novo;
        }

        public static void Menu()
        {
            SceneManager.LoadScene("MainMenu");
            PlayerControl.AllPlayerControls.Clear(); PlayerControl.LocalPlayer = null;
            var c = Cliente(); c.GameState = InnerNetClient.GameStates.NotJoined; c.GameId = 0;
            Camera("Main Camera", "MainCamera");
            MontouMenu?.Invoke();
        }

        /// <summary>Um saguão online com n jogadores, o local é o anfitrião (id 0).</summary>
        public static void Sala(int n, int codigo)
        {
            SceneManager.LoadScene("OnlineGame");
            var c = Cliente();
            c.NetworkMode = NetworkModes.OnlineGame; c.GameState = InnerNetClient.GameStates.Joined;
            c.GameId = codigo; c.ClientId = 1; c.HostId = 1;
            Cena();
            new GameObject("Lobby(Clone)").AddComponent<LobbyBehaviour>();
            Jogadores(n, false, new Vector2(0, 0));
            MontouSala?.Invoke();
        }

        /// <summary>Uma partida no mapa: começa a do saguão aberto, ou um jogo livre com n jogadores.</summary>
        public static void Partida(string mapa, int n)
        {
            int idMapa = Array.IndexOf(Mapas, mapa.ToLowerInvariant());
            if (idMapa < 0) throw new ArgumentException($"mapa desconhecido: {mapa} ({string.Join(", ", Mapas)})");
            var c = Cliente();
            bool doSaguao = c.GameState == InnerNetClient.GameStates.Joined && PlayerControl.AllPlayerControls.Count > 0;
            int quantos = doSaguao ? PlayerControl.AllPlayerControls.Count : Math.Max(1, n);
            var papeis = PlayerControl.AllPlayerControls.ToDictionary(p => p.PlayerId, p => p.Data.Role.Role);
            SceneManager.LoadScene(doSaguao ? "OnlineGame" : "Tutorial");
            if (!doSaguao) { c.NetworkMode = NetworkModes.FreePlay; c.ClientId = 1; c.HostId = 1; c.GameId = 32; }
            c.GameState = InnerNetClient.GameStates.Started;
            Cena();
            Nave(idMapa);
            Jogadores(quantos, !doSaguao, new Vector2(2, 0));
            foreach (var p in PlayerControl.AllPlayerControls)
                if (papeis.TryGetValue(p.PlayerId, out var r)) DarPapel(p, r);
            MontouPartida?.Invoke();
        }

        static void Cena()
        {
            PlayerControl.AllPlayerControls.Clear(); PlayerControl.LocalPlayer = null;
            var cam = Camera("Main Camera", "MainCamera");
            cam.transform.position = new Vector3(0, 0, -10);
            var hud = new GameObject("Hud").AddComponent<HudManager>();
            hud.UICamera = Camera("UICamera", "Untagged");
            hud.UICamera.transform.SetParent(hud.transform);
            hud.UICamera.transform.position = new Vector3(0, 0, -50);
            hud.UICamera.depth = 1;
        }

        static Camera Camera(string nome, string tag)
        {
            var go = new GameObject(nome) { tag = tag };
            var cam = go.AddComponent<Camera>();
            cam.orthographic = true; cam.orthographicSize = 3f;
            return cam;
        }

        static void Jogadores(int n, bool bonecos, Vector2 onde)
        {
            for (int i = 0; i < n; i++)
                Jogador((byte)i, i == 0 ? "Voce" : $"Jogador{i}", i == 0, bonecos && i > 0, onde + new Vector2(i * 0.8f, 0));
        }

        public static Sprite SpriteEmBranco(int largura, int altura)
        {
            var t = new Texture2D(largura, altura) { name = "em branco" };
            return Sprite.Create(t, new Rect(0, 0, largura, altura), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>Um jogador na cena; com <paramref name="molde"/>, o modelo fora de cena, sem papel e fora da lista.</summary>
        public static PlayerControl Jogador(byte id, string nome, bool local, bool boneco, Vector2 onde, bool molde = false)
        {
            var go = new GameObject($"Jogador {nome}") { layer = LayerMask.NameToLayer("Players"), ForaDeCena = molde };
            go.transform.position = new Vector3(onde.x, onde.y, onde.y / 1000f);
            var pc = go.AddComponent<PlayerControl>();
            pc.PlayerId = id; pc.isDummy = boneco; pc.OwnerId = local ? 1 : 100 + id;
            go.AddComponent<Rigidbody2D>().isKinematic = true;
            var pe = go.AddComponent<CircleCollider2D>();
            pe.radius = 0.2234f; pe.offset = new Vector2(0f, -0.3636f);   // o colisor do jogo fica nos pés
            go.AddComponent<PlayerPhysics>();
            go.AddComponent<CustomNetworkTransform>();
            pc.Data = go.AddComponent<NetworkedPlayerInfo>();
            pc.Data.PlayerId = id;
            pc.Data.DefaultOutfit.PlayerName = nome; pc.Data.DefaultOutfit.ColorId = id % 18;
            var cos = new GameObject("Cosmetics").AddComponent<CosmeticsLayer>();
            cos.transform.SetParent(go.transform, false);
            cos.ColorId = id % 18;
            var corpo = new GameObject("BodyForms").AddComponent<SpriteRenderer>();
            corpo.transform.SetParent(cos.transform, false);
            corpo.sprite = SpriteEmBranco(80, 100);
            cos.currentBodySprite.BodySprite = corpo;
            cos.nameText = new GameObject("Names").AddComponent<TMPro.TextMeshPro>();
            cos.nameText.transform.SetParent(cos.transform, false);
            cos.nameText.transform.localPosition = new Vector3(0, 0.7f, -0.5f);
            cos.nameText.text = nome;
            if (!molde)
            {
                DarPapel(pc, RoleTypes.Crewmate);
                PlayerControl.AllPlayerControls.Add(pc);
                if (local) PlayerControl.LocalPlayer = pc;
            }
            MontouJogador?.Invoke(pc);
            return pc;
        }

        public static void DarPapel(PlayerControl pc, RoleTypes tipo)
        {
            var velho = pc.Data.Role;
            if (velho != null) UnityEngine.Object.DestroyImmediate(velho.gameObject);
            var go = new GameObject(tipo.ToString());
            go.transform.SetParent(pc.transform, false);
            // Only Engineer gets its own class here, and every other type, impostors included, is
            // a plain RoleBehaviour with Role and TeamType set by hand, whereas the game has a
            // separate role class for each type.
            var r = tipo == RoleTypes.Engineer ? go.AddComponent<EngineerRole>() : go.AddComponent<RoleBehaviour>();
            r.Role = tipo;
            r.TeamType = tipo is RoleTypes.Impostor or RoleTypes.Shapeshifter or RoleTypes.Phantom or RoleTypes.ImpostorGhost
                ? RoleTeamTypes.Impostor : RoleTeamTypes.Crewmate;
            pc.Data.Role = r;
        }

        // A nave: quatro salas em fila, ligadas por portas; paredes na camada Ship, dutos em duas pontas,
        // um console por sala e duas câmeras.
        static readonly SystemTypes[] _salas = { SystemTypes.Cafeteria, SystemTypes.Admin, SystemTypes.Electrical, SystemTypes.MedBay };
        const float Largura = 10f, Altura = 8f, Passo = 12f;

        /// <summary>
        /// Every map gets the same four rooms in a row, two linked vents and two cameras here, and
        /// only the ShipStatus subclass follows the map id, unlike the game, where each map has its
        /// own layout.
        /// </summary>
        static void Nave(int mapa)
        {
            var go = new GameObject(Mapas[mapa] + "Ship(Clone)");
            ShipStatus nave = mapa switch
            {
                1 => go.AddComponent<MiraShipStatus>(),
                2 => go.AddComponent<PolusShipStatus>(),
                4 => go.AddComponent<AirshipStatus>(),
                5 => go.AddComponent<FungleShipStatus>(),
                _ => go.AddComponent<ShipStatus>(),
            };
            int camadaNave = LayerMask.NameToLayer("Ship");
            var salas = new List<PlainShipRoom>(); var portas = new List<OpenableDoor>();
            var consoles = new List<Console>(); var dutos = new List<Vent>();
            for (int i = 0; i < _salas.Length; i++)
            {
                float cx = i * Passo;
                var s = new GameObject(_salas[i].ToString()).AddComponent<PlainShipRoom>();
                s.transform.SetParent(go.transform, false);
                s.transform.localPosition = new Vector3(cx, 0, 0);
                s.RoomId = _salas[i];
                var area = s.gameObject.AddComponent<BoxCollider2D>();
                area.size = new Vector2(Largura, Altura); area.isTrigger = true;
                s.roomArea = area;
                salas.Add(s);
                // Paredes: em cima, embaixo, e dos lados com um vão de 2 no meio (o corredor).
                var paredes = new GameObject("Paredes") { layer = camadaNave };
                paredes.transform.SetParent(s.transform, false);
                float x0 = -Largura / 2, x1 = Largura / 2, y0 = -Altura / 2, y1 = Altura / 2;
                foreach (var pts in new[]
                {
                    new[] { new Vector2(x0, y1), new Vector2(x1, y1) }, new[] { new Vector2(x0, y0), new Vector2(x1, y0) },
                    new[] { new Vector2(x0, y0), new Vector2(x0, -1) }, new[] { new Vector2(x0, 1), new Vector2(x0, y1) },
                    new[] { new Vector2(x1, y0), new Vector2(x1, -1) }, new[] { new Vector2(x1, 1), new Vector2(x1, y1) },
                })
                    paredes.AddComponent<EdgeCollider2D>().points = pts;
                var con = new GameObject($"Console {_salas[i]}").AddComponent<Console>();
                con.transform.SetParent(s.transform, false);
                con.transform.localPosition = new Vector3(0, Altura / 2 - 1, 0);
                con.Room = _salas[i];
                con.Image = con.gameObject.AddComponent<SpriteRenderer>(); con.Image.sprite = SpriteEmBranco(50, 50);
                consoles.Add(con);
                if (i + 1 < _salas.Length)
                {
                    var porta = new GameObject($"Porta {i}") { layer = camadaNave }.AddComponent<PlainDoor>();
                    porta.transform.SetParent(go.transform, false);
                    porta.transform.localPosition = new Vector3(cx + Passo / 2, 0, 0);
                    porta.Id = i; porta.Room = _salas[i];
                    porta.myCollider = porta.gameObject.AddComponent<BoxCollider2D>();
                    porta.myCollider.size = new Vector2(Passo - Largura, 2f);
                    porta.SetDoorway(true);
                    portas.Add(porta);
                }
            }
            for (int i = 0; i < 2; i++)
            {
                var d = new GameObject($"Vent {i}").AddComponent<Vent>();
                d.transform.SetParent(go.transform, false);
                d.transform.localPosition = new Vector3(i == 0 ? -3 : (_salas.Length - 1) * Passo + 3, -2, 0);
                d.Id = i;
                d.myRend = d.gameObject.AddComponent<SpriteRenderer>(); d.myRend.sprite = SpriteEmBranco(60, 40);
                d.gameObject.AddComponent<BoxCollider2D>().size = new Vector2(0.6f, 0.4f);
                dutos.Add(d);
            }
            dutos[0].Right = dutos[1]; dutos[1].Left = dutos[0];
            var cams = new List<SurvCamera>();
            for (int i = 0; i < 2; i++)
            {
                var c = new GameObject($"SurvCamera {i}").AddComponent<SurvCamera>();
                c.transform.SetParent(go.transform, false);
                c.transform.localPosition = new Vector3(i * Passo * 2, Altura / 2 - 0.5f, 0);
                c.CamName = _salas[i * 2].ToString();
                c.gameObject.AddComponent<SpriteRenderer>().sprite = SpriteEmBranco(40, 40);
                cams.Add(c);
            }
            nave.AllRooms = salas.ToArray(); nave.AllDoors = portas.ToArray(); nave.AllConsoles = consoles.ToArray();
            nave.AllVents = dutos.ToArray(); nave.AllCameras = cams.ToArray();
        }
    }
}
