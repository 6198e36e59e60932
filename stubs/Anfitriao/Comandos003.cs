// Os comandos e o mundo do 003 no anfitrião de exemplo: o gerente de servidores do jogo (com as
// regiões de fábrica) no menu, a troca de região, e o cliente que entra numa sala pelo código ou
// sai dela (o jogo monta o saguão ou volta ao menu).
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos003
    {
        // As regiões que o jogo traz de fábrica.
        static readonly (string Nome, string Url)[] Regioes =
        {
            ("North America", "https://matchmaker.among.us"),
            ("Europe", "https://matchmaker-eu.among.us"),
            ("Asia", "https://matchmaker-as.among.us"),
        };

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Ligar()
        {
            Mundo.MontouMenu += () => { Servidores(); DoJogo(); MenuPrincipal(); };
            Mundo.MontouSala += () => { Hud(); new GameObject("GameStartManager").AddComponent<GameStartManager>().GameRoomButton = Botao("GameRoomButton", null, "ABCDEF"); };
            Mundo.MontouPartida += Hud;
            Mundo.MontouJogador += Animacoes;
            // O jogo entra na sala pedida por código: monta o saguão dela (o host é outro).
            AmongUsClient.AoEntrar += codigo =>
            {
                Mundo.Sala(4, codigo);
                Mundo.Cliente().HostId = 2;
            };
            AmongUsClient.AoSair += Mundo.Menu;
            Anfitriao.Detalhes.Add(c => c is ServerManager s
                ? $"regioes=[{string.Join(", ", s.AvailableRegions.Select(r => r.Name))}] atual={s.CurrentRegion?.Name ?? "-"}"
                : null);
        }

        /// <summary>O gerente de servidores vive entre as cenas, com as regiões de fábrica e a primeira escolhida.</summary>
        static ServerManager Servidores()
        {
            if (ServerManager.InstanceExists) return ServerManager.Instance;
            var go = new GameObject("ServerManager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var s = go.AddComponent<ServerManager>();
            foreach (var (nome, url) in Regioes)
                s.AddOrUpdateRegion(new StaticHttpRegionInfo(nome, StringNames.NoTranslation, url,
                    new Il2CppReferenceArray<ServerInfo>(new[] { new ServerInfo("http-1", url, 443, false) }), null));
            s.SetRegion(s.AvailableRegions[0]);
            return s;
        }

        /// <summary>O que o jogo mantém aberto entre as cenas: o pop-up de aviso (molde dos pop-ups), a conta Epic, as traduções e os chapéus.</summary>
        static void DoJogo()
        {
            if (!DisconnectPopup.InstanceExists)
            {
                var go = Fica("DisconnectPopup");
                var p = go.AddComponent<DisconnectPopup>();
                p.Texto = Texto("Text_TMP", go.transform, "");
                Botao("OkayButton", go.transform, "OK");
                Botao("CloseButton", go.transform, "X");
                go.SetActive(false);
            }
            if (!EOSManager.InstanceExists)
            {
                var e = Fica("EOSManager").AddComponent<EOSManager>();
                e.FriendCode = "voce#1234"; e.ProductUserId = "0002a1b2c3d4e5f6"; e.Logou = true;
                e.userId = new Epic.OnlineServices.ProductUserId(new IntPtr(1));
            }
            if (!TranslationController.InstanceExists) Fica("TranslationController").AddComponent<TranslationController>();
            if (!HatManager.InstanceExists) Fica("HatManager").AddComponent<HatManager>();
        }

        static GameObject Fica(string nome)
        {
            var go = new GameObject(nome);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go;
        }

        static TMPro.TextMeshPro Texto(string nome, Transform pai, string texto)
        {
            var t = new GameObject(nome).AddComponent<TMPro.TextMeshPro>();
            if (pai != null) t.transform.SetParent(pai, false);
            t.text = texto;
            return t;
        }

        static PassiveButton Botao(string nome, Transform pai, string rotulo)
        {
            var go = new GameObject(nome);
            if (pai != null) go.transform.SetParent(pai, false);
            var b = go.AddComponent<PassiveButton>();
            var area = go.AddComponent<BoxCollider2D>();
            area.size = new Vector2(1.2f, 0.5f);
            b.Colliders = new Il2CppReferenceArray<Collider2D>(new Collider2D[] { area });
            Texto("Text_TMP", go.transform, rotulo);
            return b;
        }

        /// <summary>
        /// A tela inicial do menu: a coluna de botões (jogar, inventário, loja, notícias, conta,
        /// definições, sair), a caixinha da conta com as estatísticas, e as telas que abrem por cima
        /// (fechadas). Só se ninguém montou um menu antes.
        /// </summary>
        static void MenuPrincipal()
        {
            if (UnityEngine.Object.FindObjectOfType<MainMenuManager>() != null) return;
            var m = new GameObject("MainMenuManager").AddComponent<MainMenuManager>();
            var coluna = new GameObject("LeftPanel").transform;
            coluna.SetParent(m.transform, false);
            PassiveButton DoMenu(string nome, string rotulo, int linha)
            {
                var b = Botao(nome, coluna, rotulo);
                b.transform.localPosition = new Vector3(-3.5f, 1.6f - linha * 0.62f, 0f);
                var fonte = new GameObject("FontPlacer").transform;
                fonte.SetParent(b.transform, false);
                b.transform.Find("Text_TMP").SetParent(fonte, false);
                var inativo = new GameObject("Inactive").transform;
                inativo.SetParent(b.transform, false);
                var icone = new GameObject("Icon").AddComponent<SpriteRenderer>();
                icone.transform.SetParent(inativo, false);
                icone.sprite = Mundo.SpriteEmBranco(40, 40);
                var fundo = new GameObject("Background").AddComponent<SpriteRenderer>();
                fundo.transform.SetParent(b.transform, false);
                fundo.sprite = Mundo.SpriteEmBranco(355, 55);
                fundo.drawMode = SpriteDrawMode.Sliced;
                fundo.size = new Vector2(3.55f, 0.55f);
                return b;
            }
            m.PlayOnlineButton = DoMenu("PlayButton", "Jogar", 0);
            m.inventoryButton = DoMenu("InventoryButton", "Inventário", 1);
            m.shopButton = DoMenu("ShopButton", "Loja", 2);
            m.newsButton = DoMenu("NewsButton", "Notícias", 3);
            m.myAccountButton = DoMenu("AccountButton", "A minha conta", 4);
            m.settingsButton = DoMenu("SettingsButton", "Definições", 5);
            m.quitButton = DoMenu("ExitGameButton", "Sair", 6);
            GameObject Tela(string nome)
            {
                var go = new GameObject(nome);
                go.transform.SetParent(m.transform, false);
                go.SetActive(false);
                return go;
            }
            m.gameModeButtons = Tela("GameModeButtons");
            m.onlineButtons = Tela("OnlineButtons");
            m.enterCodeButtons = Tela("EnterCodeButtons");
            m.creditsScreen = Tela("CreditsScreen");
            m.backButtonOnline = Botao("BackButton", m.onlineButtons.transform, "Voltar");
            m.createGameScreen = Tela("CreateGameScreen").AddComponent<CreateGameOptions>();
            m.announcementPopUp = Tela("AnnouncementPopUp").AddComponent<AnnouncementPopUp>();
            m.accountButtons = Tela("AccountButtons");
            m.accountStatsButton = Botao("StatsButton", m.accountButtons.transform, "Estatísticas");
            m.rightPanelMask = new GameObject("RightPanelMask");
            m.rightPanelMask.transform.SetParent(m.transform, false);
            m.screenMask = m.rightPanelMask.AddComponent<SpriteMask>();
            m.screenMask.sprite = Mundo.SpriteEmBranco(600, 420);
        }

        /// <summary>O HUD da sala e da partida: os avisos, o chat (com os seus balões) e o aviso de morte/reunião.</summary>
        static void Hud()
        {
            var hud = HudManager.Instance;
            if (hud == null) return;
            hud.Notifier = new GameObject("Notifier").AddComponent<NotificationPopper>();
            hud.Notifier.transform.SetParent(hud.transform, false);
            hud.KillOverlay = new GameObject("KillOverlay").AddComponent<KillOverlay>();
            hud.KillOverlay.transform.SetParent(hud.transform, false);
            hud.KillOverlay.gameObject.SetActive(false);

            var chat = new GameObject("ChatUi").AddComponent<ChatController>();
            chat.transform.SetParent(hud.transform, false);
            hud.Chat = chat;
            chat.backgroundImage = new GameObject("Background").AddComponent<SpriteRenderer>();
            chat.backgroundImage.transform.SetParent(chat.transform, false);
            chat.backgroundImage.sprite = Mundo.SpriteEmBranco(300, 400);
            chat.scroller = new GameObject("Scroller").AddComponent<Scroller>();
            chat.scroller.transform.SetParent(chat.transform, false);
            chat.scroller.Inner = new GameObject("Inner").transform;
            chat.scroller.Inner.SetParent(chat.scroller.transform, false);
            chat.chatBubblePool = new GameObject("ChatBubblePool").AddComponent<ObjectPoolBehavior>();
            chat.chatBubblePool.transform.SetParent(chat.transform, false);
            var molde = new GameObject("ChatBubble").AddComponent<ChatBubble>();
            molde.transform.SetParent(chat.chatBubblePool.transform, false);
            molde.NameText = Texto("NameText", molde.transform, "");
            molde.TextArea = Texto("TextArea", molde.transform, "");
            molde.Background = new GameObject("Background").AddComponent<SpriteRenderer>();
            molde.Background.transform.SetParent(molde.transform, false);
            molde.gameObject.SetActive(false);
            chat.chatBubblePool.Prefab = molde;
            var campo = new GameObject("ChatTextArea").AddComponent<FreeChatInputField>();
            campo.transform.SetParent(chat.transform, false);
            chat.freeChatField = campo;
            campo.charCountText = Texto("CharCounter", campo.transform, "0/100");
            campo.textArea = new GameObject("TextBox").AddComponent<TextBoxTMP>();
            campo.textArea.transform.SetParent(campo.transform, false);
            campo.textArea.outputText = Texto("Text", campo.textArea.transform, "");
            var enviar = new GameObject("ChatSendButton");
            enviar.transform.SetParent(campo.transform, false);
            campo.submitButton = enviar.AddComponent<ChatInputFieldButton>();
            campo.submitButton.text = Texto("Text_TMP", enviar.transform, "Enviar");
            enviar.AddComponent<BoxCollider2D>().size = new Vector2(0.5f, 0.5f);
            enviar.AddComponent<PassiveButton>();
        }

        /// <summary>Cada jogador com as suas animações (parado, correndo, nascendo).</summary>
        static void Animacoes(PlayerControl pc)
        {
            var go = new GameObject("Animations");
            go.transform.SetParent(pc.transform, false);
            var a = go.AddComponent<PlayerAnimations>();
            go.AddComponent<PowerTools.SpriteAnimator>();
            a.group = new PlayerAnimationGroup();
            a.animationGroups.Add(a.group);
        }

        [Comando("regiao", "NOME: escolhe a região do jogo (a lista aparece em mostrar ServerManager)")]
        static void Regiao(Anfitriao a, string arg)
        {
            var s = Servidores();
            var r = s.AvailableRegions.FirstOrDefault(x => string.Equals(x.Name, arg, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"não há região {arg}");
            s.SetRegion(r);
        }
    }
}
