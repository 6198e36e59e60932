// O guarda-roupa do jogo para o 001 (RaldeVel): o jogador abre o inventário (PlayerCustomizationMenu) com as
// abas de cor e de chapéus, o botão de equipar e o boneco da prévia; o jogo guarda carregados, fora de cena,
// os modelos que o 001 copia (a bolinha de cor e o menu de opções da sala, o mesmo que Comandos003Sala monta).
// No "mostrar", no pulso "RaldeVel", os resumos que o próprio código tem da aba BRAÇOS e da tela de personalizar.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using RaldeVel.Jogo;
using UnityEngine;

namespace Anfitriao
{
    /// <summary>
    /// Registers a "mostrar" detail that, on the RaldeVel pulse, joins the summaries of the
    /// inventory arms tab and the customize screen, and adds the guarda-roupa and apontar commands.
    /// guarda-roupa does nothing if a PlayerCustomizationMenu already exists, and with "fechar" it
    /// destroys that one. Otherwise it first runs Modelos, which builds once an inactive holder
    /// with the room menu from Comandos003Sala.MenuDoDono and the ColorChip template, then parents
    /// a new menu to the HUD UI camera or Camera.main. It fills the menu with name and "Equipado"
    /// texts, an equip button, Color and Hat tabs from Aba (each list holds four clones of that
    /// chip) and a preview player, then opens the first tab. apontar finds an active object whose
    /// path ends in the argument, or whose text equals it, and can switch to a sibling named after
    /// "&gt;". It then puts Motor.Entrada.Mouse on that object's screen point, taken from the
    /// renderer's bounds centre unless the renderer is a MeshRenderer.
    /// </summary>
    static class Comandos001Roupa
    {
        [ModuleInitializer]
        internal static void Ligar()
        {
            Anfitriao.Detalhes.Add(c => c is PulsoBracos
                ? $"{AbaDoInventario.Resumo()} | {TelaDePersonalizar.Resumo()}"
                : null);
        }

        static GameObject _modelos;
        static ColorChip _bolinha;

        /// <summary>Os modelos que o jogo tem carregados desde o início, fora de cena.</summary>
        static void Modelos()
        {
            if (_modelos != null) return;
            _modelos = new GameObject("Modelos") { ForaDeCena = true };
            _modelos.SetActive(false);
            var m = Comandos003Sala.MenuDoDono(_modelos.transform);
            m.GameSettingsTab.checkboxOrigin = m.GameSettingsTab.Children[0].Cast<ToggleOption>();
            m.GameSettingsTab.stringOptionOrigin = m.GameSettingsTab.Children[1].Cast<StringOption>();
            // O título, a nota e o X do menu do jogo.
            Texto("GameSettingsLabel", m.transform, "Configurações do jogo", -3.3f, 2f);
            m.MenuDescriptionText = Texto("MenuDescriptionText", m.transform, "", 0.5f, 2.3f);
            var x = new GameObject("CloseButton").AddComponent<PassiveButton>();
            x.transform.SetParent(m.transform, false);
            x.transform.localPosition = new Vector3(4.9f, 2.5f, 0);
            Filho("Inactive", x.transform).sprite = Mundo.SpriteEmBranco(50, 50);
            var xs = Filho("Active", x.transform);
            xs.sprite = Mundo.SpriteEmBranco(50, 50);
            xs.gameObject.SetActive(false);
            _bolinha = new GameObject("ColorChip").AddComponent<ColorChip>();
            _bolinha.transform.SetParent(_modelos.transform, false);
            _bolinha.gameObject.AddComponent<SpriteRenderer>().sprite = Mundo.SpriteEmBranco(45, 45);
            _bolinha.gameObject.AddComponent<BoxCollider2D>().size = new Vector2(0.45f, 0.45f);
            _bolinha.Button = _bolinha.gameObject.AddComponent<PassiveButton>();
            _bolinha.InUseForeground = Filho("InUse", _bolinha.transform).gameObject;
            _bolinha.PlayerEquippedForeground = Filho("Equipped", _bolinha.transform).gameObject;
            _bolinha.SelectionHighlight = Filho("SelectionHighlight", _bolinha.transform);
            _bolinha.SelectionHighlight.sprite = Mundo.SpriteEmBranco(50, 50);
        }

        static SpriteRenderer Filho(string nome, Transform pai, float x = 0, float y = 0)
        {
            var sr = new GameObject(nome).AddComponent<SpriteRenderer>();
            sr.transform.SetParent(pai, false);
            sr.transform.localPosition = new Vector3(x, y, 0);
            return sr;
        }

        static TMPro.TextMeshPro Texto(string nome, Transform pai, string texto, float x = 0, float y = 0)
        {
            var t = new GameObject(nome).AddComponent<TMPro.TextMeshPro>();
            t.transform.SetParent(pai, false);
            t.transform.localPosition = new Vector3(x, y, 0);
            t.text = texto;
            return t;
        }

        [Comando("guarda-roupa", "[fechar]: o jogador abre o inventário (abas de cor e de chapéus, equipar, prévia); fechar o fecha")]
        static void GuardaRoupa(Anfitriao a, string arg)
        {
            var aberto = UnityEngine.Object.FindObjectOfType<PlayerCustomizationMenu>();
            if (arg == "fechar") { if (aberto != null) UnityEngine.Object.Destroy(aberto.gameObject); return; }
            if (aberto != null) return;
            Modelos();
            var hud = DestroyableSingleton<HudManager>.InstanceExists ? DestroyableSingleton<HudManager>.Instance : null;
            var cam = hud != null && hud.UICamera != null ? hud.UICamera : Camera.main;
            if (cam == null) throw new InvalidOperationException("sem câmera: abra o menu ou um saguão");
            var go = new GameObject("PlayerCustomizationMenu(Clone)");
            go.transform.SetParent(cam.transform, false);
            go.transform.localPosition = new Vector3(0, 0, 10);
            var m = go.AddComponent<PlayerCustomizationMenu>();
            m.itemName = Texto("ItemName", go.transform, "", 2.2f, 1.9f);
            m.equippedText = Texto("EquippedText", go.transform, "Equipado", 2.2f, -2f).gameObject;
            var equipar = new GameObject("EquipButton");
            equipar.transform.SetParent(go.transform, false);
            equipar.transform.localPosition = new Vector3(2.2f, -2f, 0);
            equipar.AddComponent<PassiveButton>();
            equipar.AddComponent<BoxCollider2D>().size = new Vector2(1.6f, 0.5f);
            var fundo = Filho("Background", equipar.transform);
            fundo.sprite = Mundo.SpriteEmBranco(160, 50);
            fundo.drawMode = SpriteDrawMode.Sliced;
            fundo.size = new Vector2(1.6f, 0.5f);
            var rolo = equipar.AddComponent<ButtonRolloverHandler>();
            rolo.Target = fundo;
            rolo.OverColor = Color.green;
            Texto("Text_TMP", equipar.transform, "Equipar");
            m.equipButton = equipar;
            m.Tabs = new[] { Aba<PlayerTab>(go.transform, "Color", 0), Aba<HatsTab>(go.transform, "Hat", 1) };
            foreach (var t in m.Tabs) t.Button.GetComponent<PassiveButton>().OnClick.AddListener((Action)(() => m.OpenTab(t.Tab)));
            // A prévia: o boneco do jogador, vestido com a cor escolhida.
            var boneco = new GameObject("PlayerPreview").AddComponent<PoolablePlayer>();
            boneco.transform.SetParent(go.transform, false);
            boneco.transform.localPosition = new Vector3(-2.6f, -0.2f, 0);
            var cos = new GameObject("Cosmetics").AddComponent<CosmeticsLayer>();
            cos.transform.SetParent(boneco.transform, false);
            var corpo = Filho("BodyForms", cos.transform);
            corpo.sprite = Mundo.SpriteEmBranco(80, 100);
            cos.currentBodySprite.BodySprite = corpo;
            boneco.UpdateFromDataManager(PlayerMaterial.MaskType.None);
            m.PreviewArea = boneco;
            m.OpenTab(m.Tabs[0].Tab);
        }

        /// <summary>Uma aba do inventário: o botão no alto e a página com a lista que rola, o título e a barra.</summary>
        static TabButton Aba<T>(Transform menu, string nome, int i) where T : InventoryTab
        {
            var botao = new GameObject(nome + "Tab");
            botao.transform.SetParent(menu, false);
            botao.transform.localPosition = new Vector3(-3.4f + 0.8f * i, 2.4f, 0);
            var sr = botao.AddComponent<SpriteRenderer>();
            sr.sprite = Mundo.SpriteEmBranco(70, 70);
            botao.AddComponent<BoxCollider2D>().size = new Vector2(0.7f, 0.7f);
            botao.AddComponent<PassiveButton>();
            var rolo = botao.AddComponent<ButtonRolloverHandler>();
            rolo.Target = sr;
            rolo.OverColor = Color.green;
            var pagina = new GameObject(nome + "Group");
            pagina.transform.SetParent(menu, false);
            var aba = pagina.AddComponent<T>();
            aba.ColorTabPrefab = _bolinha;
            Texto("Text", pagina.transform, nome == "Hat" ? "Chapéus" : "Cores", 0, 2f);
            aba.scroller = new GameObject("ScrollArea").AddComponent<Scroller>();
            aba.scroller.transform.SetParent(pagina.transform, false);
            aba.scroller.Inner = new GameObject("Inner").transform;
            aba.scroller.Inner.SetParent(aba.scroller.transform, false);
            var janela = Filho("Hitbox", aba.scroller.transform);
            janela.sprite = Mundo.SpriteEmBranco(400, 350);
            aba.scroller.Hitbox = janela.gameObject.AddComponent<BoxCollider2D>();
            ((BoxCollider2D)aba.scroller.Hitbox).size = new Vector2(4f, 3.5f);
            aba.scroller.ScrollbarY = new GameObject("UI_Scrollbar").AddComponent<Scrollbar>();
            aba.scroller.ScrollbarY.transform.SetParent(pagina.transform, false);
            aba.scroller.ScrollbarY.transform.localPosition = new Vector3(2.2f, 0, 0);
            Filho("UI_ScrollbarTrack", pagina.transform, 2.2f).sprite = Mundo.SpriteEmBranco(5, 350);
            // A lista do jogo: uma peça por cor ou chapéu.
            for (int k = 0; k < 4; k++)
            {
                var peca = UnityEngine.Object.Instantiate(_bolinha, aba.scroller.Inner);
                peca.transform.localPosition = new Vector3(-1.5f + k, 0.5f, 0);
            }
            return new TabButton { Tab = aba, Button = sr };
        }

        [Comando("apontar", "CAMINHO [> FILHO]: põe o mouse sobre o objeto ativo cujo caminho termina em CAMINHO (ou cujo texto é CAMINHO); com FILHO, sobre esse objeto da mesma linha")]
        static void Apontar(Anfitriao a, string arg)
        {
            var p = arg.Split('>', StringSplitOptions.TrimEntries);
            var alvo = Motor.Laco.Objetos().FirstOrDefault(g => g.activeInHierarchy && Motor.Laco.Caminho(g).EndsWith(p[0]))
                ?? Motor.Laco.Objetos().FirstOrDefault(g => g.activeInHierarchy && g.GetComponent<TMPro.TextMeshPro>()?.text == p[0])
                ?? throw new ArgumentException($"não há {p[0]} ativo");
            if (p.Length > 1)
                alvo = alvo.transform.parent.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == p[1])?.gameObject
                    ?? throw new ArgumentException($"não há {p[1]} junto de {p[0]}");
            var r = alvo.GetComponent<Renderer>();
            var ponto = r != null && r is not MeshRenderer ? r.bounds.center : alvo.transform.position;
            Camera cam = alvo.GetComponentInParent<Camera>();
            if (cam == null && DestroyableSingleton<HudManager>.InstanceExists) cam = DestroyableSingleton<HudManager>.Instance.UICamera;
            if (cam == null) cam = Camera.main;
            var tela = cam.WorldToScreenPoint(ponto);
            Motor.Entrada.Mouse = new Vector3(tela.x, tela.y, 0);
        }
    }
}
