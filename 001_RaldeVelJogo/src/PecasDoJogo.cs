using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using TMPro;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Object = UnityEngine.Object;

namespace RaldeVel.Jogo;

/// <summary>
/// Os desenhos que o jogo já carrega.
///
/// Em vez de montar o visual do zero, cada peça do nosso menu é uma CÓPIA de um objeto que
/// o jogo já tem: a moldura é a das opções da sala, a bolinha de cor é a do inventário, o
/// botão é o do menu, a linha de valor e a de marcar são as das regras.
///
/// A cópia usa os mesmos sprites do jogo, então não precisamos de nenhum arquivo de imagem.
/// Cada cópia nasce fora da cena (na oficina), perde tudo o que não é desenho ou texto e só
/// depois é pendurada numa tela nossa.
/// </summary>
internal static partial class PecasDoJogo
{
    /// <summary>O que a busca dos modelos achou — aparece no arquivo, junto do resto.</summary>
    public static string Estado = "";

    /// <summary>Os componentes que ficam na cópia: o que é desenho, texto ou máscara.
    /// Todo o resto (scripts do menu, botões, avisos) é apagado.</summary>
    private static readonly HashSet<string> Ficam = new()
    {
        "Transform", "RectTransform", "SpriteRenderer", "MeshRenderer", "MeshFilter",
        "TextMeshPro", "StarGen", "SpriteMask", "CanvasRenderer",
    };

    /// <summary>Os modelos já encontrados, guardados pra não procurar de novo.</summary>
    private static GameSettingMenu _sala;
    private static ColorChip _chip;

    /// <summary>A oficina — um objeto escondido e desligado onde as cópias nascem.</summary>
    private static GameObject _oficina;

    /// <summary>Tudo que o jogo tem carregado com esse tipo, mesmo o que não está em cena.</summary>
    internal static System.Collections.Generic.List<T> Todos<T>() where T : UnityEngine.Object
    {
        var lista = new System.Collections.Generic.List<T>();
        try
        {
            // The search passes the IL2CPP type so the game returns templates and inactive objects
            // too; each result comes back as a base Object and has to be cast back.
            var todos = Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>());
            foreach (var o in todos)
            {
                var t = o != null ? o.TryCast<T>() : null;
                if (t != null) lista.Add(t);
            }
        }
        catch { }
        return lista;
    }

    /// <summary>Verdadeiro para o que não está em cena nenhuma — um modelo que o jogo guarda.</summary>
    private static bool EhModelo(Component c)
    {
        try
        {
            // Objects from the game's live menus sit in a valid scene. Only the stored templates
            // don't, so copies start from an untouched original.
            return c != null && !c.gameObject.scene.IsValid();
        }
        catch { return false; }
    }

    /// <summary>O modelo do menu de opções da sala, com as abas e os modelos de linha.</summary>
    internal static GameSettingMenu Sala()
    {
        // Unity's null check also treats a destroyed template as missing, so the search runs
        // again.
        if (_sala != null) return _sala;
        _sala = null;
        foreach (var m in Todos<GameSettingMenu>())
        {
            try
            {
                // CopiarMoldura, CopiarValor and CopiarMarca use these buttons and origins without
                // checks, so a template lacking any of them is skipped.
                if (!EhModelo(m) || m.GameSettingsButton == null
                    || m.GamePresetsButton == null || m.RoleSettingsButton == null) continue;
                var t = m.GameSettingsTab;
                if (t == null || t.checkboxOrigin == null || t.stringOptionOrigin == null
                    || t.settingsContainer == null) continue;
                _sala = m;
                break;
            }
            catch { }
        }
        // Estado is updated only when a search runs, not on a cached hit.
        Estado = _sala != null ? "opções da sala" : "sem o modelo das opções da sala";
        return _sala;
    }

    /// <summary>Uma bolinha prontinha — de lá vêm todas as <c>ColorChip</c>.</summary>
    internal static ColorChip Chip()
    {
        if (_chip != null) return _chip;
        _chip = null;
        // The first tab that has a prefab wins. There is no scene check here, and the result is
        // null when none is found.
        foreach (var t in Todos<PlayerTab>())
        {
            try
            {
                if (t.ColorTabPrefab != null)
                {
                    _chip = t.ColorTabPrefab;
                    break;
                }
            }
            catch { }
        }
        return _chip;
    }

    /// <summary>Onde as cópias nascem — dentro da oficina, escondida e desligada.</summary>
    internal static GameObject Nascer(GameObject modelo)
    {
        // The workshop is inactive, so copies made under it never get Awake or OnEnable before
        // Limpar strips their scripts.
        if (_oficina == null)
        {
            _oficina = new GameObject("RaldeVel_oficina");
            _oficina.hideFlags = HideFlags.HideAndDontSave;
            _oficina.SetActive(false);
        }
        return Object.Instantiate(modelo, _oficina.transform);
    }

    /// <summary>Tira da cópia tudo o que ela carregava do jogo — menos o desenho e o texto.
    /// Até quatro passadas, porque há componente que só sai depois de outro que depende dele.</summary>
    internal static void Limpar(GameObject go)
    {
        // A component that another one requires can't be destroyed until the dependent is gone, so
        // later passes catch it. Stops early once a pass removes nothing.
        for (int passada = 0; passada < 4; passada++)
        {
            int tirados = 0;
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string nome;
                try { nome = c.GetIl2CppType().Name; }
                catch { continue; }
                // The match is on the exact IL2CPP type name, so any type not in Ficam is removed.
                if (Ficam.Contains(nome)) continue;
                // Immediate, so the scripts are gone before Vestir switches the copy on; a
                // deferred Destroy would let them run for a frame.
                try { Object.DestroyImmediate(c); tirados++; } catch { }
            }
            if (tirados == 0) break;
        }
    }

    /// <summary>Pendura numa tela nossa: camada que a câmera enxerga, camada de ordem e
    /// número de desenho pedidos, e acende a peça.</summary>
    internal static void Vestir(GameObject go, Transform pai, int camada, int sortLayer, int ordem)
    {
        // Inactive children are included so parts shown later are also on a layer the camera sees.
        foreach (var t in go.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = camada;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            r.sortingLayerID = sortLayer;
            r.sortingOrder = ordem;
        }
        // False keeps the copy's local position and scale relative to the new parent.
        go.transform.SetParent(pai, false);
        // Switched on last, so the first visible frame already has the layer, sorting and parent.
        if (!go.activeSelf) go.SetActive(true);
    }

    private static void Apagar(Transform t)
    {
        if (t != null) Object.DestroyImmediate(t.gameObject);
    }

    /// <summary>Botão de tela do jogo, com os três desenhos — normal, sobre, escolhido.
    /// De onde tira, na ordem: as listas do <c>PassiveButton</c>, os filhos <c>Inactive</c>/
    /// <c>Highlight</c>/<c>Selected</c>. Guarda também o texto, as cores dele e os sons.</summary>
    internal static Botao CopiarBotao(PassiveButton modelo)
    {
        var go = Nascer(modelo.gameObject);
        // Read before Limpar: it removes the PassiveButton, and its sprites, colours and sounds go
        // with it.
        var b = LerBotao(go.GetComponent<PassiveButton>());
        b.Go = go;
        Limpar(go);
        return b;
    }

    private static Botao LerBotao(PassiveButton pb)
    {
        var b = new Botao { Go = pb.gameObject };
        try
        {
            // If these fields can't be read, the child-name lookups below fill the gaps.
            b.Normal = pb.inactiveSprites;
            b.Sobre = pb.activeSprites;
            b.Escolhido = pb.selectedSprites;
        }
        catch { }
        var tu = pb.transform;
        if (b.Normal == null && tu.Find("Inactive") != null) b.Normal = tu.Find("Inactive").gameObject;
        if (b.Sobre == null && tu.Find("Highlight") != null) b.Sobre = tu.Find("Highlight").gameObject;
        if (b.Escolhido == null && tu.Find("Selected") != null) b.Escolhido = tu.Find("Selected").gameObject;
        try { b.Texto = pb.buttonText; } catch { }
        if (b.Texto == null) b.Texto = pb.GetComponentInChildren<TextMeshPro>(true);
        try
        {
            if (b.Texto != null)
                b.CorNormal = b.CorSobre = b.CorEscolhido = b.Texto.color;
            // A button colour replaces that default only if it is visible (alpha above 0.05). An
            // unset, all-zero colour would make the text invisible.
            if (pb.inactiveTextColor.a > .05f) b.CorNormal = pb.inactiveTextColor;
            if (pb.activeTextColor.a > .05f) b.CorSobre = pb.activeTextColor;
            if (pb.selectedTextColor.a > .05f) b.CorEscolhido = pb.selectedTextColor;
            b.SomClique = pb.ClickSound;
            b.SomSobre = pb.HoverSound;
        }
        catch { }
        return b;
    }

    internal sealed partial class Botao
    {
        public GameObject Go, Normal, Sobre, Escolhido;
        public TextMeshPro Texto;
        public Color CorNormal = Color.white, CorSobre = Color.white, CorEscolhido = Color.white;
        public AudioClip SomClique, SomSobre;

        /// <summary>Botão que está escolhido — fica com o desenho de escolhido o tempo todo.</summary>
        public bool EhEscolhido;

        bool _em;

        public void Pintar(bool sobre)
        {
            _em = sobre;
            Pintar();
        }
    }

    /// <summary>A moldura do menu de opções da sala: título, nota, abas, o X, a barrinha de
    /// rolagem, a máscara e o fundo.</summary>
    internal sealed class Moldura
    {
        public GameObject Go;
        public TextMeshPro Titulo, Nota;
        public Botao[] Abas;
        public GameObject X, XNormal, XSobre;
        public AudioClip XClique, XPassa;
        public Transform Trilho, Alca, Sombra, Mascara, MascaraFundo, Fundo, Quadro;
    }

    /// <summary>Copia o menu de opções da sala sem as linhas de regra, sem as outras abas e sem
    /// os escurecedores dos lados — sobra a moldura com as abas, a barrinha e o X.</summary>
    internal static Moldura CopiarMoldura()
    {
        var sala = Sala();
        if (sala == null) return null;
        var go = Nascer(sala.gameObject);
        var menu = go.GetComponent<GameSettingMenu>();
        var m = new Moldura { Go = go, Abas = new Botao[3] };
        var aba = menu.GameSettingsTab;
        var ta = aba.transform;
        m.Nota = menu.MenuDescriptionText;
        var rotulo = go.transform.Find("GameSettingsLabel");
        m.Titulo = rotulo != null ? rotulo.GetComponent<TextMeshPro>() : null;
        // Index 0 is presets, 1 is game settings, 2 is role settings. They are read before Limpar
        // strips the buttons.
        m.Abas[0] = LerBotao(menu.GamePresetsButton);
        m.Abas[1] = LerBotao(menu.GameSettingsButton);
        m.Abas[2] = LerBotao(menu.RoleSettingsButton);
        if (menu.PresetsTab != null) Apagar(menu.PresetsTab.transform);
        if (menu.RoleSettingsTab != null) Apagar(menu.RoleSettingsTab.transform);
        if (menu.LeftSideDarkener != null) Apagar(menu.LeftSideDarkener.transform);
        if (menu.RightSideDarkener != null) Apagar(menu.RightSideDarkener.transform);
        var linhas = aba.settingsContainer;
        // Backwards, because each immediate delete shifts the indices of the later children.
        for (int i = linhas.childCount - 1; i >= 0; i--)
            Apagar(linhas.GetChild(i));
        m.Trilho = ta.Find("UI_ScrollbarTrack");
        m.Alca = ta.Find("UI_Scrollbar");
        m.Sombra = ta.Find("Gradient");
        // The tab has its own CloseButton, which is removed. The menu-level one found next is kept
        // as the X.
        var xDaAba = ta.Find("CloseButton");
        if (xDaAba != null) Apagar(xDaAba);
        var x = go.transform.Find("CloseButton");
        if (x != null)
        {
            m.X = x.gameObject;
            var xn = x.Find("Inactive");
            var xs = x.Find("Active");
            m.XNormal = xn != null ? xn.gameObject : null;
            m.XSobre = xs != null ? xs.gameObject : null;
            var xpb = x.GetComponent<PassiveButton>();
            if (xpb != null)
            {
                m.XClique = xpb.ClickSound;
                m.XPassa = xpb.HoverSound;
            }
        }
        m.Quadro = go.transform.Find("What Is This?");
        m.Fundo = go.transform.Find("Background/Overlay");
        try
        {
            m.Mascara = aba.MaskArea != null ? aba.MaskArea.transform : null;
            m.MascaraFundo = aba.MaskBg != null ? aba.MaskBg.transform : null;
            // The mask materials are set while MaskArea and MaskBg can still be reached through
            // the tab component, before Limpar.
            _matArea = DaMascara(aba.MaskArea, _matArea);
            _matFundo = DaMascara(aba.MaskBg, _matFundo);
        }
        catch { }
        // Taken before Limpar destroys the GameSettingsTab component; aba is unusable after that.
        var abaGo = aba.gameObject;
        Limpar(go);
        // The tab object may be inactive in the template. Turning it on here, still under the
        // inactive workshop, makes it show once Vestir activates the root.
        abaGo.SetActive(true);
        return m;
    }

    /// <summary>Modelo das setinhas de alterar a regra.</summary>
    internal sealed class Mais
    {
        public GameObject Go;
        public SpriteRenderer Sr;
        public Color Normal = Color.white, Sobre = Color.white;
        public AudioClip SomClique, SomSobre;

        public void Pintar(bool sobre)
        {
            if (Sr != null) Sr.color = sobre ? Sobre : Normal;
        }
    }

    internal sealed class LinhaDeValor
    {
        public GameObject Go;
        public TextMeshPro Titulo, Valor;
        public SpriteRenderer Fundo, Caixa;
        public Mais Menos, Mais;
        public UnityEngine.Sprite CaixaNormal, CaixaSobre;
    }

    internal static LinhaDeValor CopiarValor()
    {
        // Requires Sala() to have found a template, otherwise this throws.
        var go = Nascer(Sala().GameSettingsTab.stringOptionOrigin.gameObject);
        var so = go.GetComponent<StringOption>();
        var linha = new LinhaDeValor
        {
            Go = go,
            Titulo = so.TitleText,
            Valor = so.ValueText,
            Fundo = so.LabelBackground,
            Menos = LerMais(so.MinusBtn),
            Mais = LerMais(so.PlusBtn),
        };
        var cx = go.transform.Find("ValueBox");
        if (cx != null)
        {
            linha.Caixa = cx.GetComponent<SpriteRenderer>();
            // The normal box sprite is saved so the hover sprite below can be swapped back.
            linha.CaixaNormal = linha.Caixa.sprite;
        }
        try
        {
            // o desenho "ativo" da caixinha de marcar, usado com o mouse em cima.
            var ac = Sala().GameSettingsTab.checkboxOrigin.transform.Find("Toggle/ActiveSprite");
            if (ac != null) linha.CaixaSobre = ac.GetComponent<SpriteRenderer>().sprite;
        }
        catch { }
        // The renderers and texts held in the row survive, because SpriteRenderer and TextMeshPro
        // are in Ficam.
        Limpar(go);
        return linha;
    }

    static Mais LerMais(GameOptionButton b)
    {
        // A missing button gives an empty Mais: no renderer, white colours, no sounds, and Pintar
        // does nothing.
        return b == null
            ? new Mais()
            : new Mais
            {
                Go = b.gameObject,
                Sr = b.buttonSprite,
                Normal = b.interactableColor,
                Sobre = b.interactableHoveredColor,
                SomClique = b.ClickSound,
                SomSobre = b.HoverSound,
            };
    }

    internal sealed class LinhaDeMarca
    {
        public GameObject Go, Normal, Sobre;
        public TextMeshPro Titulo;
        public SpriteRenderer Fundo, Marca;
        public Transform Caixa;
        public AudioClip SomClique, SomSobre;

        public void Pintar(bool sobre)
        {
            if (Normal != null) Normal.SetActive(!sobre);
            if (Sobre != null) Sobre.SetActive(sobre);
        }
    }

    /// <summary>O jeito "ligada/desligada" de alterar a regra: a própria linha (o desenho de fundo, o nome)
    /// com o quadrinho do lado.</summary>
    internal static LinhaDeMarca CopiarMarca()
    {
        var go = Nascer(Sala().GameSettingsTab.checkboxOrigin.gameObject);
        var to = go.GetComponent<ToggleOption>();
        var linha = new LinhaDeMarca
        {
            Go = go,
            Titulo = to.TitleText,
            Fundo = to.LabelBackground,
            Marca = to.CheckMark,
        };
        // The first button in the row, inactive ones included, is taken as the tick box; its
        // sounds are read before Limpar.
        var pb = go.GetComponentInChildren<PassiveButton>(true);
        if (pb != null)
        {
            linha.Caixa = pb.transform;
            linha.SomClique = pb.ClickSound;
            linha.SomSobre = pb.HoverSound;
            // Pintar shows ActiveSprite on hover and InactiveSprite otherwise.
            var ac = pb.transform.Find("ActiveSprite");
            var ir = pb.transform.Find("InactiveSprite");
            linha.Sobre = ac != null ? ac.gameObject : null;
            linha.Normal = ir != null ? ir.gameObject : null;
        }
        Limpar(go);
        return linha;
    }

    /// <summary>Toca um som pelo tocador do jogo.</summary>
    internal static void Tocar(AudioClip som)
    {
        try
        {
            // Does nothing when there is no clip or no sound manager.
            if (som != null && SoundManager.Instance != null)
                SoundManager.Instance.PlaySound(som, false);
        }
        catch { }
    }

    /// <summary>Uma bolinha de cor copiada do inventário; o aro é o "SelectionHighlight" do jogo.</summary>
    internal sealed class Bolinha
    {
        public GameObject Go;
        public GameObject Certo;
        public SpriteRenderer Cor;
        public SpriteRenderer Anel;
        public float Lado = 0.45f;
        public AudioClip SomClique, SomSobre;

        /// <summary>A escolhida da vez — fica com aro e com o "certo" o tempo todo.</summary>
        public bool Escolhida;

        bool _em;

        public void Pintar(bool sobre)
        {
            _em = sobre;
            Pintar();
        }

        public void Pintar()
        {
            // The ring shows when the chip is chosen or hovered; the tick shows only when chosen.
            // SetActive is called only on a change.
            if (Anel != null) Anel.enabled = Escolhida || _em;
            if (Certo != null && Certo.activeSelf != Escolhida) Certo.SetActive(Escolhida);
        }
    }

    internal static Bolinha CopiarBolinha()
    {
        var modelo = Chip();
        if (modelo == null) return null;
        var go = Nascer(modelo.gameObject);
        var chip = go.GetComponent<ColorChip>();
        var b = new Bolinha
        {
            Go = go,
            Cor = go.GetComponent<SpriteRenderer>(),
            Anel = chip.SelectionHighlight,
            Certo = chip.PlayerEquippedForeground,
        };
        // The sounds are read before Limpar removes the chip's button.
        if (chip.Button != null)
        {
            b.SomClique = chip.Button.ClickSound;
            b.SomSobre = chip.Button.HoverSound;
        }
        // These are plain objects holding only kept renderers, so Limpar would leave them; they
        // are deleted by hand.
        if (chip.InUseForeground != null) Apagar(chip.InUseForeground.transform);
        var ctr = go.transform.Find("ControllerHighlight");
        if (ctr != null) Apagar(ctr);
        Limpar(go);
        try
        {
            // Lado becomes the sprite's width; the default of 0.45 remains when there is no
            // sprite.
            if (b.Cor != null && b.Cor.sprite != null)
                b.Lado = b.Cor.sprite.bounds.size.x;
        }
        catch { }
        return b;
    }

    /// <summary>A camada de máscara que os desenhos e textos das cópias passam a usar,
    /// pra serem cortados pelo recorte da moldura.</summary>
    const int MASCARA = 20;

    /// <summary>Os materiais de máscara já feitos: o geral de <see cref="Mascarar"/>, o da
    /// área com a barrinha e o do fundo da janela.</summary>
    static Material _matMasc, _matArea, _matFundo;

    /// <summary>Põe no desenho uma cópia do material dele na camada de máscara, feita uma vez
    /// e guardada pra reaproveitar. Sem o desenho, devolve o que já havia.</summary>
    static Material DaMascara(SpriteRenderer sr, Material pronto)
    {
        // With no renderer or material, the cached material, possibly null, is returned unchanged.
        if (sr == null || sr.sharedMaterial == null) return pronto;
        // Built once from the first renderer seen and reused afterwards, even for renderers that
        // started with another material.
        if (pronto == null)
        {
            pronto = new Material(sr.sharedMaterial);
            pronto.hideFlags = HideFlags.HideAndDontSave;
            pronto.SetInt(PlayerMaterial.MaskLayer, MASCARA);
        }
        // The shared material is assigned, so no per-renderer material instance is created.
        sr.sharedMaterial = pronto;
        return pronto;
    }

    /// <summary>Uma cópia de material de máscara por fonte, guardada pelo endereço do material original.</summary>
    static readonly System.Collections.Generic.Dictionary<nint, Material> _fontesMasc =
        new System.Collections.Generic.Dictionary<nint, Material>();

    /// <summary>Põe na camada de máscara os desenhos e textos de uma peça: os desenhos ganham
    /// o material de máscara comum, e cada fonte ganha uma cópia do próprio material com o
    /// stencil em "igual" à camada de máscara.</summary>
    internal static void Mascarar(GameObject go)
    {
        // The font cache is emptied whenever the common material is rebuilt. Without the template
        // nothing is masked.
        if (_matMasc == null)
        {
            _fontesMasc.Clear();
            var sala = Sala();
            var fundo = sala != null ? sala.GameSettingsTab.stringOptionOrigin.LabelBackground : null;
            if (fundo == null || fundo.sharedMaterial == null) return;
            _matMasc = new Material(fundo.sharedMaterial);
            _matMasc.hideFlags = HideFlags.HideAndDontSave;
            _matMasc.SetInt(PlayerMaterial.MaskLayer, MASCARA);
        }
        foreach (var sr in go.GetComponentsInChildren<SpriteRenderer>(true))
        {
            sr.sharedMaterial = _matMasc;
            // SpriteMask interaction is switched off; cutting relies on the material's mask layer.
            sr.maskInteraction = SpriteMaskInteraction.None;
        }
        foreach (var txt in go.GetComponentsInChildren<TextMeshPro>(true))
        {
            try
            {
                var fonte = txt.fontSharedMaterial;
                if (fonte == null) continue;
                // Keyed by the native pointer, so texts sharing a font material share one copy. A
                // destroyed copy reads as null and is rebuilt.
                if (!_fontesMasc.TryGetValue(fonte.Pointer, out var mat) || mat == null)
                {
                    mat = new Material(fonte);
                    mat.hideFlags = HideFlags.HideAndDontSave;
                    // The text draws only where the stencil buffer holds MASCARA, the value the
                    // frame's mask materials use.
                    mat.SetFloat("_StencilComp", (float)CompareFunction.Equal);
                    mat.SetFloat("_Stencil", MASCARA);
                    _fontesMasc[fonte.Pointer] = mat;
                }
                txt.fontSharedMaterial = mat;
            }
            catch { }
        }
    }
}
