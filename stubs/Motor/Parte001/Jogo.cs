// Stand-in do jogo (Assembly-CSharp) para o 001: botões do HUD, tarefas e minigames, a câmera que segue,
// a luz, o inventário, o menu de opções, a reunião e os singletons, como objetos comuns. Cada método
// faz só a mudança de estado que o nome diz.
using System;
using System.Linq;
using TMPro;
using UnityEngine;

public partial class ActionButton : MonoBehaviour
{
    public ActionButton() { }
    public ActionButton(IntPtr p) : base(p) { }
    public SpriteRenderer graphic;
    public TMPro.TextMeshPro buttonLabelText, cooldownTimerText;
}

public partial class KillButton : ActionButton
{
    public KillButton() { }
    public KillButton(IntPtr p) : base(p) { }
    public PlayerControl currentTarget;
    public void SetTarget(PlayerControl alvo) => currentTarget = alvo;
    /// <summary>O clique do botão MATAR: o jogador local pede a kill do alvo do botão.</summary>
    public void DoClick()
    {
        var eu = PlayerControl.LocalPlayer;
        if (eu != null && currentTarget != null) eu.CmdCheckMurder(currentTarget);
    }
}

public partial class VentButton : ActionButton
{
    public VentButton() { }
    public VentButton(IntPtr p) : base(p) { }
    public Vent currentTarget;
    public void SetTarget(Vent alvo) => currentTarget = alvo;
    /// <summary>O clique do botão de duto: o jogador local usa o duto do alvo do botão.</summary>
    public void DoClick() { if (currentTarget != null) currentTarget.Use(); }
}

public partial class PassiveButton
{
    public PassiveButton() { }
    public PassiveButton(IntPtr p) : base(p) { }
    public AudioClip ClickSound, HoverSound;
    public GameObject activeSprites, inactiveSprites, selectedSprites;
    public Color activeTextColor = Color.white, inactiveTextColor = Color.white, selectedTextColor = Color.white;
    public TextMeshPro buttonText;
    public UnityEngine.UI.Button.ButtonClickedEvent OnClick = new();
    public UnityEngine.Events.UnityEvent OnMouseOver = new(), OnMouseOut = new();
}

public partial class PassiveButtonManager : DestroyableSingleton<PassiveButtonManager>
{
    public PassiveButtonManager() { }
    public PassiveButtonManager(IntPtr p) : base(p) { }
    public PassiveButton currentOver;
}

public partial class ButtonRolloverHandler : MonoBehaviour
{
    public ButtonRolloverHandler() { }
    public ButtonRolloverHandler(IntPtr p) : base(p) { }
    public SpriteRenderer Target;
    public Color OverColor = Color.white, OutColor = Color.white;
}

public partial class AspectPosition : MonoBehaviour
{
    public AspectPosition() { }
    public AspectPosition(IntPtr p) : base(p) { }
}

public partial class ColorChip : MonoBehaviour
{
    public ColorChip() { }
    public ColorChip(IntPtr p) : base(p) { }
    public PassiveButton Button;
    public GameObject InUseForeground, PlayerEquippedForeground;
    public SpriteRenderer SelectionHighlight;
}

public partial class GameOptionButton : PassiveButton
{
    public GameOptionButton() { }
    public GameOptionButton(IntPtr p) : base(p) { }
    public SpriteRenderer buttonSprite;
    public Color interactableColor = Color.white, interactableHoveredColor = Color.white;
}

public partial class OptionBehaviour : MonoBehaviour
{
    public OptionBehaviour() { }
    public OptionBehaviour(IntPtr p) : base(p) { }
}

public partial class ToggleOption : OptionBehaviour
{
    public ToggleOption() { }
    public ToggleOption(IntPtr p) : base(p) { }
    public TextMeshPro TitleText;
    public SpriteRenderer LabelBackground, CheckMark;
}

public partial class StringOption : OptionBehaviour
{
    public StringOption() { }
    public StringOption(IntPtr p) : base(p) { }
    public TextMeshPro TitleText, ValueText;
    public SpriteRenderer LabelBackground;
    public GameOptionButton MinusBtn, PlusBtn;
}

public partial class GameOptionsMenu
{
    public GameOptionsMenu() { }
    public GameOptionsMenu(IntPtr p) : base(p) { }
    public ToggleOption checkboxOrigin;
    public StringOption stringOptionOrigin;
    public Transform settingsContainer;
    public SpriteRenderer MaskArea, MaskBg;
}

public partial class GameSettingMenu : MonoBehaviour
{
    public GameSettingMenu() { }
    public GameSettingMenu(IntPtr p) : base(p) { }
    public PassiveButton GamePresetsButton, GameSettingsButton, RoleSettingsButton;
    public GameOptionsMenu GameSettingsTab;
    public GameObject PresetsTab, RoleSettingsTab;
    public GameObject LeftSideDarkener, RightSideDarkener;
    public TextMeshPro MenuDescriptionText;
}

public partial class InventoryTab : MonoBehaviour
{
    public InventoryTab() { }
    public InventoryTab(IntPtr p) : base(p) { }
    public ColorChip ColorTabPrefab;
    public int NumPerRow = 4;
    public FloatRange XRange = new(-1.5f, 1.5f);
    public float YStart = 0.5f, YOffset = 0.8f;
    public Scroller scroller;
}

public partial class HatsTab : InventoryTab
{
    public HatsTab() { }
    public HatsTab(IntPtr p) : base(p) { }
}

public partial class PlayerTab : InventoryTab
{
    public PlayerTab() { }
    public PlayerTab(IntPtr p) : base(p) { }
}

public partial class Scroller : MonoBehaviour
{
    public Scroller() { }
    public Scroller(IntPtr p) : base(p) { }
    public Transform Inner;
    public Collider2D Hitbox;
    public Scrollbar ScrollbarY;
    public float ScrollWheelSpeed = 0.5f;
}

public partial class Scrollbar : MonoBehaviour
{
    public Scrollbar() { }
    public Scrollbar(IntPtr p) : base(p) { }
}

public partial class FloatRange
{
    public float min, max;
    public FloatRange(float min, float max) { this.min = min; this.max = max; }
}

public partial class PlayerCustomizationMenu : MonoBehaviour
{
    public PlayerCustomizationMenu() { }
    public PlayerCustomizationMenu(IntPtr p) : base(p) { }
    public TextMeshPro itemName;
    public GameObject equippedText, equipButton;
    public bool cubeTabSelected;
    public PoolablePlayer PreviewArea;
    public TabButton[] Tabs = new TabButton[0];
    public void OpenTab(InventoryTab tab)
    {
        foreach (var t in Tabs) if (t?.Tab != null) t.Tab.gameObject.SetActive(t.Tab == tab);
    }
}

public partial class TabButton
{
    public InventoryTab Tab;
    public SpriteRenderer Button;
}

public partial class PoolablePlayer : MonoBehaviour
{
    public PoolablePlayer() { }
    public PoolablePlayer(IntPtr p) : base(p) { }
    public CosmeticsLayer cosmetics => GetComponentInChildren<CosmeticsLayer>(true);
    public bool NomeVisivel = true, PetVisivel = true;
    public void ToggleName(bool v) => NomeVisivel = v;
    public void TogglePet(bool v) => PetVisivel = v;
    /// <summary>Veste o boneco com a cor escolhida nos dados do jogador.</summary>
    public void UpdateFromDataManager(PlayerMaterial.MaskType mascara)
    {
        var c = cosmetics;
        if (c != null) c.ColorId = AmongUs.Data.DataManager.Player.Customization.Color;
    }
}

public enum TaskTypes : byte
{
    SubmitScan, PrimeShields, FuelEngines, ChartCourse, StartReactor, SwipeCard, ClearAsteroids, UploadData,
    InspectSample, EmptyChute, EmptyGarbage, AlignEngineOutput, FixWiring, CalibrateDistributor, DivertPower,
    UnlockManifolds, ResetReactor, FixLights, CleanO2Filter, FixComms, RestoreOxy, StabilizeSteering,
}

public partial class PlayerTask : MonoBehaviour
{
    public PlayerTask() { }
    public PlayerTask(IntPtr p) : base(p) { }
    public TaskTypes TaskType;
}

public partial class NormalPlayerTask : PlayerTask
{
    public NormalPlayerTask() { }
    public NormalPlayerTask(IntPtr p) : base(p) { }
    public int taskStep, MaxStep = 1;
    public bool IsComplete => taskStep >= MaxStep;
    /// <summary>Um passo da tarefa; o último conta a tarefa como feita.</summary>
    public void NextStep()
    {
        if (IsComplete) return;
        taskStep++;
        if (IsComplete && GameData.Instance != null) GameData.Instance.CompletedTasks++;
    }
}

public partial class Minigame : MonoBehaviour
{
    public Minigame() { }
    public Minigame(IntPtr p) : base(p) { }
    public static Minigame Instance => UnityEngine.Object.FindObjectOfType<Minigame>();
    public PlayerTask MyTask;
    public NormalPlayerTask MyNormTask => MyTask as NormalPlayerTask;
    /// <summary>Fecha o minigame (some da tela).</summary>
    public void Close() => UnityEngine.Object.Destroy(gameObject);
}

public partial class SurveillanceMinigame : Minigame { public SurveillanceMinigame() { } public SurveillanceMinigame(IntPtr p) : base(p) { } }
public partial class PlanetSurveillanceMinigame : Minigame
{
    public PlanetSurveillanceMinigame() { }
    public PlanetSurveillanceMinigame(IntPtr p) : base(p) { }
    public Camera Camera;
    public int currentCamera;
}
public partial class EmptyGarbageMinigame : Minigame { public EmptyGarbageMinigame() { } public EmptyGarbageMinigame(IntPtr p) : base(p) { } }
public partial class CardSlideGame : Minigame { public CardSlideGame() { } public CardSlideGame(IntPtr p) : base(p) { } }
public partial class WireMinigame : Minigame { public WireMinigame() { } public WireMinigame(IntPtr p) : base(p) { } }
public partial class EmergencyMinigame : Minigame { public EmergencyMinigame() { } public EmergencyMinigame(IntPtr p) : base(p) { } }

public partial class FollowerCamera : MonoBehaviour
{
    public FollowerCamera() { }
    public FollowerCamera(IntPtr p) : base(p) { }
    public MonoBehaviour Target;
    public Vector2 Offset;
    public bool Locked;
    public float Tremor, TremorAte;
    /// <summary>Põe a câmera em cima do alvo já (mais o deslocamento).</summary>
    public void SnapToTarget()
    {
        if (Target == null) return;
        var p = (Vector2)Target.transform.position + Offset;
        transform.position = new Vector3(p.x, p.y, transform.position.z);
    }
    public void ShakeScreen(float duracao, float forca) { Tremor = forca; TremorAte = Time.time + duracao; }
}

public partial class LightSource : MonoBehaviour
{
    public LightSource() { }
    public LightSource(IntPtr p) : base(p) { }
}

public partial class SystemConsole : MonoBehaviour
{
    public SystemConsole() { }
    public SystemConsole(IntPtr p) : base(p) { }
    public SpriteRenderer Image;
}

public partial class MapConsole : MonoBehaviour { public MapConsole() { } public MapConsole(IntPtr p) : base(p) { } }
public partial class PlatformConsole : MonoBehaviour { public PlatformConsole() { } public PlatformConsole(IntPtr p) : base(p) { } }
public partial class ZiplineConsole : MonoBehaviour { public ZiplineConsole() { } public ZiplineConsole(IntPtr p) : base(p) { } }
public partial class Ladder : MonoBehaviour { public Ladder() { } public Ladder(IntPtr p) : base(p) { } }
public partial class DeconControl : MonoBehaviour { public DeconControl() { } public DeconControl(IntPtr p) : base(p) { } }
public partial class OptionsConsole : MonoBehaviour { public OptionsConsole() { } public OptionsConsole(IntPtr p) : base(p) { } }

public partial class MeetingHud
{
    public MeetingHud() { }
    public MeetingHud(IntPtr p) : base(p) { }
    public static MeetingHud Instance => UnityEngine.Object.FindObjectOfType<MeetingHud>();
    public PlayerVoteArea[] playerStates = new PlayerVoteArea[0];
}

public partial class PlayerVoteArea : MonoBehaviour
{
    public PlayerVoteArea() { }
    public PlayerVoteArea(IntPtr p) : base(p) { }
    public byte? PlayerId;
    public TextMeshPro NameText;
    public bool Desligado;
    public void SetDisabled() => Desligado = true;
}

public partial class ExileController : MonoBehaviour
{
    public ExileController() { }
    public ExileController(IntPtr p) : base(p) { }
    public static ExileController Instance => UnityEngine.Object.FindObjectOfType<ExileController>();
}

public partial class MapBehaviour : MonoBehaviour
{
    public MapBehaviour() { }
    public MapBehaviour(IntPtr p) : base(p) { }
    public static MapBehaviour Instance => UnityEngine.Object.FindObjectOfType<MapBehaviour>();
    public bool IsOpen => isActiveAndEnabled;
}

public partial class MainMenuManager : MonoBehaviour
{
    public MainMenuManager() { }
    public MainMenuManager(IntPtr p) : base(p) { }
    public PassiveButton playButton;
}

public partial class GameData : MonoBehaviour
{
    public GameData() { }
    public GameData(IntPtr p) : base(p) { }
    public static GameData Instance => UnityEngine.Object.FindObjectOfType<GameData>() ?? Novo();
    static GameData Novo()
    {
        if (PlayerControl.AllPlayerControls.Count == 0) return null;
        var go = new GameObject("GameData");
        return go.AddComponent<GameData>();
    }
    public int CompletedTasks;
    public Il2CppSystem.Collections.Generic.List<NetworkedPlayerInfo> AllPlayers
    {
        get
        {
            var l = new Il2CppSystem.Collections.Generic.List<NetworkedPlayerInfo>();
            foreach (var p in PlayerControl.AllPlayerControls) if (p != null && p.Data != null) l.Add(p.Data);
            return l;
        }
    }
    public NetworkedPlayerInfo GetPlayerById(byte id) => AllPlayers.FirstOrDefault(i => i.PlayerId == id);
}

public static partial class Palette
{
    public static readonly Color32[] PlayerColors = Enumerable.Range(0, 18).Select(i => (Color32)Color.HSVToRGB(i / 18f, 0.8f, 0.9f)).ToArray();
    public static readonly Color32[] ShadowColors = PlayerColors.Select(c => new Color32((byte)(c.r / 2), (byte)(c.g / 2), (byte)(c.b / 2), 255)).ToArray();
    static readonly string[] _nomes = { "Red", "Blue", "Green", "Pink", "Orange", "Yellow", "Black", "White", "Purple", "Brown", "Cyan", "Lime", "Maroon", "Rose", "Banana", "Gray", "Tan", "Coral" };
    public static string GetColorName(int i) => i >= 0 && i < _nomes.Length ? _nomes[i] : "";
}

public partial class PlayerMaterial
{
    public enum MaskType { None, SimpleUI, ScrollingUI, ComplexUI, Exile }
    public const string MaskLayer = "_MaskLayer";
    /// <summary>Pinta o material do boneco com a cor do jogador.</summary>
    public static void SetColors(int cor, Renderer r)
    {
        if (r == null || r.sharedMaterial == null) return;
        var i = Math.Clamp(cor, 0, Palette.PlayerColors.Length - 1);
        r.sharedMaterial.SetColor("_BodyColor", Palette.PlayerColors[i]);
        r.sharedMaterial.SetColor("_BackColor", Palette.ShadowColors[i]);
    }
}

public partial class SoundManager : MonoBehaviour
{
    public SoundManager() { }
    public SoundManager(IntPtr p) : base(p) { }
    public static SoundManager Instance => UnityEngine.Object.FindObjectOfType<SoundManager>() ?? new GameObject("SoundManager").AddComponent<SoundManager>();
    public AudioClip Ultimo;
    public int Tocados;
    public AudioSource PlaySound(AudioClip c, bool loop, float volume = 1f, UnityEngine.Audio.AudioMixerGroup grupo = null)
    {
        Ultimo = c; Tocados++;
        var a = gameObject.AddComponent<AudioSource>();
        a.clip = c; a.loop = loop; a.volume = volume; a.outputAudioMixerGroup = grupo; a.Play();
        return a;
    }
}

public partial class LogicOptions
{
    public float KillCooldown = 25f;
    public float GetKillCooldown() => KillCooldown;
}

public partial class GameManager : MonoBehaviour
{
    public GameManager() { }
    public GameManager(IntPtr p) : base(p) { }
    public static GameManager Instance => UnityEngine.Object.FindObjectOfType<GameManager>();
    public LogicOptions LogicOptions = new();
    public DeadBody[] deadBodyPrefab = new DeadBody[0];
}

public partial class ServerManager : DestroyableSingleton<ServerManager>
{
    public ServerManager() { }
    public ServerManager(IntPtr p) : base(p) { }
}

public partial class AccountManager : DestroyableSingleton<AccountManager>
{
    public AccountManager() { }
    public AccountManager(IntPtr p) : base(p) { }
    public AccountTab accountTab;
}

public partial class AccountTab : MonoBehaviour
{
    public AccountTab() { }
    public AccountTab(IntPtr p) : base(p) { }
    public PoolablePlayer playerImage;
}

public partial class TranslationController : DestroyableSingleton<TranslationController>
{
    public TranslationController() { }
    public TranslationController(IntPtr p) : base(p) { }
    public string GetString(SystemTypes s) => s.ToString();
}

public partial class KeyboardJoystick : MonoBehaviour
{
    public KeyboardJoystick() { }
    public KeyboardJoystick(IntPtr p) : base(p) { }
    public int HudTratado;
    /// <summary>O teclado trata o HUD: as teclas dos botões usam o alvo de cada um.</summary>
    public void HandleHud()
    {
        HudTratado++;
        var hud = HudManager.Instance;
        if (hud == null) return;
        if (Input.GetKeyDown(KeyCode.V) && hud.ImpostorVentButton != null && hud.ImpostorVentButton.currentTarget != null)
            hud.ImpostorVentButton.currentTarget.Use();
    }
}

public enum DeathReason { Exile, Kill, Disconnect }

public partial class ChatController : MonoBehaviour
{
    public ChatController() { }
    public ChatController(IntPtr p) : base(p) { }
    public bool IsOpenOrOpening => Aberto;
    public bool Aberto, Visivel = true;
    public void ForceClosed() => Aberto = false;
    public void SetVisible(bool v) { Visivel = v; if (!v) Aberto = false; }
}

public partial class OverlayKillAnimation : MonoBehaviour
{
    public OverlayKillAnimation() { }
    public OverlayKillAnimation(IntPtr p) : base(p) { }
}

public partial class KillOverlay : MonoBehaviour
{
    public KillOverlay() { }
    public KillOverlay(IntPtr p) : base(p) { }
    public bool IsOpen => isActiveAndEnabled && transform.childCount > 0;
}

public partial class NotificationPopper : MonoBehaviour
{
    public NotificationPopper() { }
    public NotificationPopper(IntPtr p) : base(p) { }
}
