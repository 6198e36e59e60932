// Stand-in do jogo (Assembly-CSharp): as telas, botões, balões, painéis e gerentes que o 003 usa, como
// objetos comuns que o anfitrião monta. Cada método faz só a mudança de estado que o nome diz.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using PowerTools;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.UI;

// ---------------------------------------------------------------- botões e telas do menu
public partial class PassiveUiElement : MonoBehaviour
{
    public PassiveUiElement() { }
    public PassiveUiElement(IntPtr p) : base(p) { }
    public Il2CppReferenceArray<Collider2D> Colliders = new Collider2D[0];
    public Collider2D ClickMask;
}

public partial class PassiveButton : PassiveUiElement
{





    public bool Selecionado;
    /// <summary>Marca o botão como o escolhido (o realce das abas).</summary>
    public void SelectButton(bool escolhido) => Selecionado = escolhido;
}

public partial class MainMenuManager : MonoBehaviour
{


    public PassiveButton PlayOnlineButton, accountStatsButton, myAccountButton, quitButton, backButtonOnline, inventoryButton, shopButton, newsButton, settingsButton;
    public GameObject accountButtons, gameModeButtons, onlineButtons, enterCodeButtons, creditsScreen, rightPanelMask;
    public CreateGameOptions createGameScreen;
    public AnnouncementPopUp announcementPopUp;
    public SpriteMask screenMask;
    public bool animating;
    /// <summary>Volta à tela inicial do menu: fecha as telas de jogar, código, créditos e criar jogo.</summary>
    public void ResetScreen()
    {
        foreach (var g in new[] { gameModeButtons, onlineButtons, enterCodeButtons, creditsScreen })
            if (g != null) g.SetActive(false);
        if (createGameScreen != null) createGameScreen.gameObject.SetActive(false);
    }
}

public partial class AnnouncementPopUp : MonoBehaviour
{
    public AnnouncementPopUp() { }
    public AnnouncementPopUp(IntPtr p) : base(p) { }
}

public partial class CreateGameOptions : MonoBehaviour
{
    public CreateGameOptions() { }
    public CreateGameOptions(IntPtr p) : base(p) { }
}

public partial class GenericPopup : MonoBehaviour { public GenericPopup() { } public GenericPopup(IntPtr p) : base(p) { } }
public partial class OptionsMenuBehaviour : MonoBehaviour
{



}
public partial class PlayerCustomizationMenu : MonoBehaviour { }
public partial class EndGameNavigation : MonoBehaviour
{
    public EndGameNavigation() { }
    public EndGameNavigation(IntPtr p) : base(p) { }
}
public partial class SplashManager : MonoBehaviour
{
    public SplashManager() { }
    public SplashManager(IntPtr p) : base(p) { }
    public float minimumSecondsBeforeSceneChange = 2.5f;
}
public partial class PingTracker : MonoBehaviour { public PingTracker() { } public PingTracker(IntPtr p) : base(p) { } public TextMeshPro text; }
public partial class FriendsListButton : MonoBehaviour { public FriendsListButton() { } public FriendsListButton(IntPtr p) : base(p) { } }
public partial class OverlayAnimation : MonoBehaviour { public OverlayAnimation() { } public OverlayAnimation(IntPtr p) : base(p) { } }
public partial class Mushroom : MonoBehaviour { public Mushroom() { } public Mushroom(IntPtr p) : base(p) { } }
public partial class ControllerNavMenu : MonoBehaviour { public ControllerNavMenu() { } public ControllerNavMenu(IntPtr p) : base(p) { } }
public partial class TransitionOpen : MonoBehaviour { public TransitionOpen() { } public TransitionOpen(IntPtr p) : base(p) { } }
public partial class CloseButtonConsoleBehaviour : MonoBehaviour { public CloseButtonConsoleBehaviour() { } public CloseButtonConsoleBehaviour(IntPtr p) : base(p) { } }
public partial class UIScrollbarHelper : MonoBehaviour { public UIScrollbarHelper() { } public UIScrollbarHelper(IntPtr p) : base(p) { } }
public partial class PlayerVoteArea : MonoBehaviour { }
public partial class AbilityButton : MonoBehaviour { public AbilityButton() { } public AbilityButton(IntPtr p) : base(p) { } }

public partial class AspectPosition : MonoBehaviour
{


    public EdgeAlignments Alignment;
    public Vector3 DistanceFromEdge;
    /// <summary>Põe o objeto na beirada da tela que Alignment diz, à distância DistanceFromEdge (câmera principal).</summary>
    public void AdjustPosition()
    {
        var cam = Camera.main;
        if (cam == null) return;
        float h = cam.orthographicSize, w = h * cam.aspect;
        var c = cam.transform.position;
        float x = Alignment switch
        {
            EdgeAlignments.Left or EdgeAlignments.LeftTop or EdgeAlignments.LeftBottom => c.x - w + DistanceFromEdge.x,
            EdgeAlignments.Right or EdgeAlignments.RightTop or EdgeAlignments.RightBottom => c.x + w - DistanceFromEdge.x,
            _ => c.x + DistanceFromEdge.x,
        };
        float y = Alignment switch
        {
            EdgeAlignments.Top or EdgeAlignments.LeftTop or EdgeAlignments.RightTop => c.y + h - DistanceFromEdge.y,
            EdgeAlignments.Bottom or EdgeAlignments.LeftBottom or EdgeAlignments.RightBottom => c.y - h + DistanceFromEdge.y,
            _ => c.y + DistanceFromEdge.y,
        };
        transform.position = new Vector3(x, y, DistanceFromEdge.z);
    }
}

/// <summary>A rolagem de uma lista: o filho Inner anda em Y dentro dos limites.</summary>
public partial class Scroller : MonoBehaviour
{




    public FloatRange ContentYBounds = new(0, 0);
    public void SetYBoundsMax(float max) => ContentYBounds.max = max;
    public void ScrollToTop() { if (Inner != null) Inner.localPosition = new Vector3(Inner.localPosition.x, ContentYBounds.min, Inner.localPosition.z); }
}

public partial class FloatRange
{


    public float Lerp(float t) => Mathf.Lerp(min, max, t);
}

public partial class TextTranslatorTMP : MonoBehaviour
{
    public TextTranslatorTMP() { }
    public TextTranslatorTMP(IntPtr p) : base(p) { }
    public StringNames TargetText;
}

// ---------------------------------------------------------------- opções da sala (menu do dono e de quem vê)
public partial class OptionBehaviour : MonoBehaviour
{


    public StringNames Title;
    public Action<OptionBehaviour> OnValueChanged;
    public void SetClickMask(Collider2D mascara) => ClickMask = mascara;
    public Collider2D ClickMask;
}

public partial class ToggleOption : OptionBehaviour
{




    public bool oldValue;
    public PassiveButton buttonToggle => GetComponentInChildren<PassiveButton>(true);

}

public partial class StringOption : OptionBehaviour
{



    public int Value;


}

public partial class CategoryHeaderMasked : MonoBehaviour
{
    public CategoryHeaderMasked() { }
    public CategoryHeaderMasked(IntPtr p) : base(p) { }
    public TextMeshPro Title;
    public SpriteRenderer Background, Divider;
}

public partial class ViewSettingsInfoPanel : MonoBehaviour
{
    public ViewSettingsInfoPanel() { }
    public ViewSettingsInfoPanel(IntPtr p) : base(p) { }
    public TextMeshPro titleText, settingText;
    public SpriteRenderer background, labelBackground;
    public int Camada;
    /// <summary>
    /// Only the layer number is stored in Camada. No renderer or material gets a mask layer here.
    /// </summary>
    public void SetMaskLayer(int camada) => Camada = camada;
}

public partial class GameOptionsMenu : GameOptionsMenuBase
{
    public const float HEADER_HEIGHT = 0.64f, SPACING_Y = 0.45f, MAP_PICKER_HEIGHT = 1.4f;
    public Il2CppSystem.Collections.Generic.List<OptionBehaviour> Children = new();

    public Scroller scrollBar;
    public AmongUs.GameOptions.RulesPresets Escolhida;
    /// <summary>Aplica a predefinição de regras às opções atuais.</summary>
    public void ClickPresetButton(AmongUs.GameOptions.RulesPresets preset)
    {
        Escolhida = preset;
        // Only the preset is recorded, both here and as RulesPreset on the current options. No
        // other option value is changed, so the individual settings stay as they were.
        if (GameOptionsManager.Instance != null) GameOptionsManager.Instance.CurrentGameOptions.RulesPreset = preset;
    }
}

public partial class GameSettingMenu : MonoBehaviour
{






    public int AbaAberta;
    /// <summary>Abrindo, o menu mostra a aba do jogo.</summary>
    public void OnEnable() => ChangeTab(1, false);
    /// <summary>Mostra a aba pedida (0 predefinições, 1 jogo, 2 funções) e esconde as outras.</summary>
    public void ChangeTab(int aba, bool previa)
    {
        AbaAberta = aba;
        if (PresetsTab != null) PresetsTab.SetActive(aba == 0);
        if (GameSettingsTab != null) GameSettingsTab.gameObject.SetActive(aba == 1);
        if (RoleSettingsTab != null) RoleSettingsTab.gameObject.SetActive(aba == 2);
        GamePresetsButton?.SelectButton(aba == 0); GameSettingsButton?.SelectButton(aba == 1); RoleSettingsButton?.SelectButton(aba == 2);
    }
}

public partial class RolesSettingsMenu : MonoBehaviour { public RolesSettingsMenu() { } public RolesSettingsMenu(IntPtr p) : base(p) { } }

public partial class LobbyViewSettingsPane : MonoBehaviour
{
    public const float START_POS_X = -1.45f, START_POS_Y = 1.44f, SPACING_X = 5.0f, SPACING_Y = 0.59f;
    public const int MASK_LAYER = 61;
    public Transform settingsContainer;
    public Scroller scrollBar;
    public SpriteMask areaMask;
    public ViewSettingsInfoPanel infoPanelOrigin;
    public PassiveButton rolesTabButton, taskTabButton;
    /// <summary>Abrindo, o painel mostra a aba das opções do jogo.</summary>
    public void OnEnable()
    {
        taskTabButton?.SelectButton(true);
        rolesTabButton?.SelectButton(false);
    }
}

// ---------------------------------------------------------------- gerentes
public partial class AccountManager : DestroyableSingleton<AccountManager>
{

}

public partial class AccountTab : MonoBehaviour
{



}

public partial class DisconnectPopup : DestroyableSingleton<DisconnectPopup>
{
    public TextMeshPro Texto;
    public string Mostrado = "";
    /// <summary>Abre o aviso com o texto dado.</summary>
    public void ShowCustom(string texto)
    {
        Mostrado = texto ?? "";
        if (Texto != null) Texto.text = Mostrado;
        gameObject.SetActive(true);
    }
}

public partial class EOSManager : DestroyableSingleton<EOSManager>
{
    public string FriendCode = "";
    public string ProductUserId = "";
    public Epic.OnlineServices.ProductUserId userId;
    public bool Logou;
    public bool HasFinishedLoginFlow() => Logou;
}

public partial class HatManager : DestroyableSingleton<HatManager>
{
    public List<NamePlateData> allNamePlates = new();
    public NamePlateData GetNamePlateById(string id) => allNamePlates.FirstOrDefault(n => n.ProdId == id);
}

public partial class NamePlateData : ScriptableObject
{
    public NamePlateData() { }
    public NamePlateData(IntPtr p) : base(p) { }
    public string ProdId = "";
    public NamePlateViewData ViewData;
    public Innersloth.Assets.AddressableAsset<NamePlateViewData> CreateAddressableAsset()
        => new() { Recurso = ViewData };
}

public partial class TranslationController : DestroyableSingleton<TranslationController>
{
    public readonly Dictionary<StringNames, string> Textos = new();
    public string GetString(StringNames id, params object[] partes)
        => Textos.TryGetValue(id, out var s) ? string.Format(s, partes) : id.ToString();
}

public partial class SoundManager : MonoBehaviour
{



    /// <summary>O do jogo vive entre as cenas.</summary>



}
