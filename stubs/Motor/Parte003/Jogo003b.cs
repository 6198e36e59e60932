// Stand-in do jogo (Assembly-CSharp): HUD, chat e balões, reunião, ejeção, apresentação do papel, bonecos e
// roupas, lista de amigos, procurar jogo, estatísticas e caixa de texto. Objetos comuns; cada método faz só a
// mudança de estado que o nome diz.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using PowerTools;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class HudManager
{
    public PassiveButton MapButton;



    public MeetingHud MeetingPrefab;
    public SpriteRenderer FullScreen;



    public bool HudAtivo = true;
    /// <summary>
    /// Only the HudAtivo flag changes. No button or HUD object is shown or hidden here.
    /// </summary>
    public void SetHudActive(bool ligado) => HudAtivo = ligado;
}

/// <summary>O canto de avisos do HUD: guarda as mensagens na ordem em que chegaram.</summary>
public partial class NotificationPopper : MonoBehaviour
{


    public readonly List<string> Mensagens = new();
    public void AddDisconnectMessage(string texto) => Mensagens.Add(texto ?? "");
}

public partial class KillOverlay : MonoBehaviour
{


    public GameObject flameParent;
    public SpriteRenderer background;
    public Coroutine showAll, showOne;
    public readonly List<Action> queue = new();

}

public partial class VirtualJoystick : MonoBehaviour
{



}

// ---------------------------------------------------------------- chat
public partial class PoolableBehavior : MonoBehaviour
{
    public ObjectPoolBehavior OwnerPool;
}

/// <summary>Reserva de objetos: Get tira um do Prefab e põe entre os ativos; Reclaim guarda de volta.</summary>
public partial class ObjectPoolBehavior : MonoBehaviour
{
    public ObjectPoolBehavior() { }
    public ObjectPoolBehavior(IntPtr p) : base(p) { }
    public PoolableBehavior Prefab;
    public Il2CppSystem.Collections.Generic.List<PoolableBehavior> activeChildren = new();
    public Il2CppSystem.Collections.Generic.List<PoolableBehavior> inactiveChildren = new();
    public T Get<T>() where T : PoolableBehavior
    {
        PoolableBehavior o;
        if (inactiveChildren.Count > 0) { o = inactiveChildren[inactiveChildren.Count - 1]; inactiveChildren.RemoveAt(inactiveChildren.Count - 1); }
        else { o = UnityEngine.Object.Instantiate(Prefab, transform); o.OwnerPool = this; }
        o.gameObject.SetActive(true);
        activeChildren.Add(o);
        return (T)o;
    }
    public void Reclaim(PoolableBehavior o)
    {
        if (o == null || !activeChildren.Remove(o)) return;
        o.gameObject.SetActive(false);
        inactiveChildren.Add(o);
    }
}

public partial class ChatBubble : PoolableBehavior
{
    public TextMeshPro NameText, TextArea;
    public SpriteRenderer Background, votedMark, Xmark, PlatformIcon;
    public SpriteMask MaskArea;
    public TextMeshPro ColorBlindName;
    public PoolablePlayer Player;
    public bool NaEsquerda;
    public void SetText(string texto) { if (TextArea != null) TextArea.text = texto ?? ""; }
    public void SetLeft() => NaEsquerda = true;
    public void SetRight() => NaEsquerda = false;
    /// <summary>
    /// The morto and votou arguments are ignored. votedMark, Xmark and the other renderers are left
    /// untouched; only the name text and its colour change.
    /// </summary>
    public void SetName(string nome, bool morto, bool votou, Color cor)
    {
        if (NameText == null) return;
        NameText.text = nome ?? ""; NameText.color = cor;
    }
    /// <summary>Põe o texto embaixo do nome e o fundo do tamanho dos dois.</summary>
    public void AlignChildren()
    {
        if (NameText == null || TextArea == null) return;
        var y = NameText.transform.localPosition.y - NameText.GetPreferredValues().y;
        TextArea.transform.localPosition = new Vector3(TextArea.transform.localPosition.x, y, TextArea.transform.localPosition.z);
        if (Background != null) Background.size = new Vector2(Background.size.x, NameText.GetPreferredValues().y + TextArea.GetPreferredValues().y + 0.2f);
    }
}

public partial class ChatController : MonoBehaviour
{
    public ObjectPoolBehavior chatBubblePool;
    public FreeChatInputField freeChatField;
    public ChatNotification chatNotification;
    public SpriteRenderer backgroundImage;
    public AudioClip messageSound;
    public GameObject chatButton;
    public Scroller scroller;


    /// <summary>Um balão novo com o nome de quem fala e o texto.</summary>
    public void AddChat(PlayerControl quem, string texto, bool censurar = true)
    {
        if (chatBubblePool == null || quem == null) return;
        var b = chatBubblePool.Get<ChatBubble>();
        b.transform.SetParent(scroller != null && scroller.Inner != null ? scroller.Inner : chatBubblePool.transform, false);
        if (quem == PlayerControl.LocalPlayer) b.SetRight(); else b.SetLeft();
        b.SetName(quem.Data != null ? quem.Data.PlayerName : "", quem.Data != null && quem.Data.IsDead, false, Color.white);
        b.SetText(texto);
        b.AlignChildren();
        AlignAllBubbles();
    }
    /// <summary>Empilha os balões ativos de baixo para cima, o mais novo embaixo.</summary>
    public void AlignAllBubbles()
    {
        if (chatBubblePool == null) return;
        float y = 0f;
        for (int i = chatBubblePool.activeChildren.Count - 1; i >= 0; i--)
        {
            var b = chatBubblePool.activeChildren[i].TryCast<ChatBubble>();
            if (b == null) continue;
            b.transform.localPosition = new Vector3(b.transform.localPosition.x, y, b.transform.localPosition.z);
            y += b.Background != null ? b.Background.size.y + 0.1f : 0.6f;
        }
    }
}

public partial class ChatNotification : MonoBehaviour { public ChatNotification() { } public ChatNotification(IntPtr p) : base(p) { } }

public partial class FreeChatInputField : MonoBehaviour
{
    public FreeChatInputField() { }
    public FreeChatInputField(IntPtr p) : base(p) { }
    public TextBoxTMP textArea;
    public TextMeshPro charCountText;
    public ChatInputFieldButton submitButton;
}

public partial class ChatInputFieldButton : MonoBehaviour
{
    public bool Ligado = true;
    public TextMeshPro text;
    public Collider2D collider => GetComponent<Collider2D>();
    public SpriteRenderer background;
    public void SetButtonEnabled(bool ligado) => Ligado = ligado;
    /// <summary>Ajusta o fundo ao tamanho do texto.</summary>
    public void UpdateSize() { if (text != null && background != null) background.size = new Vector2(text.GetPreferredValues().x + 0.2f, background.size.y); }
}

/// <summary>Uma caixa de texto: recebe o texto digitado enquanto tem o foco.</summary>
public partial class TextBoxTMP : MonoBehaviour
{
    public string text = "";
    public int characterLimit = 100;
    public bool AllowSymbols, allowAllCharacters, AllowEmail, AllowPaste, ClearOnFocus, ForceUppercase;
    public bool hasFocus;
    public TextMeshPro outputText, placeholderText;
    public Button.ButtonClickedEvent OnChange = new(), OnEnter = new(), OnFocusLost = new();
    public Il2CppReferenceArray<Collider2D> colliders = new Collider2D[0];
    public void GiveFocus() => hasFocus = true;
    public void LoseFocus() { if (!hasFocus) return; hasFocus = false; OnFocusLost?.Invoke(); }
    public void SetText(string texto, string composicao = "")
    {
        texto ??= "";
        if (texto.Length > characterLimit) texto = texto.Substring(0, characterLimit);
        bool mudou = texto != text;
        text = texto;
        if (outputText != null) outputText.text = texto;
        if (placeholderText != null) placeholderText.gameObject.SetActive(texto.Length == 0);
        if (mudou) OnChange?.Invoke();
    }
}

// ---------------------------------------------------------------- reunião e ejeção
public partial class MeetingHud
{

    public PassiveButton SkipVoteButton, ProceedButton;
    public AbilityButton MeetingAbilityButton;
    public SpriteRenderer HostIcon, BlackBackground;
    public MeetingCalledAnimation MeetingIntro;
    public PlayerVoteArea PlayerButtonPrefab;
    public SpriteRenderer PlayerVotePrefab;
    public TextMeshPro judgeUsesRemaining;
    public GameObject SkippedVoting, judgeOverruleDisplay;
    public Il2CppReferenceArray<SpriteRenderer> PlayerColoredParts = new SpriteRenderer[0];
    public Vector3 VoteOrigin = new(-3.6f, 1.75f, 0f);
    public Vector3 VoteButtonOffsets = new(2.45f, -0.67f, 0f);
    public Transform meetingContents;

    public AudioClip VoteSound;
}

public partial class PlayerVoteArea
{
    public PoolablePlayer PlayerIcon;
    public TextMeshPro ColorBlindName, LevelNumberText;


    public GameObject Buttons, JudgeUsedLabel, JudgeOverruleButton;
    public SpriteRenderer XMark, ThumbsDown, Overlay, Background, Flag, HighlightedFX, Megaphone;
    public SpriteMask MaskArea;
}

public partial class MeetingCalledAnimation : MonoBehaviour { }

public partial class ExileController : MonoBehaviour
{

    public PoolablePlayer Player;
    public TextMeshPro ImpostorText, Text;
    public float Duration = 7f;
    public bool useIdleAnim;
    public Vector3 exileHatPosition, exileVisorPosition;
    public partial class InitProperties
    {
        public NetworkedPlayerInfo.PlayerOutfit outfit;
        public NetworkedPlayerInfo networkedPlayer;
    }
    public InitProperties initData;
    /// <summary>Começa a ejeção de quem veste a roupa dada (sem passar pela rede).</summary>
    public void BeginForTesting(NetworkedPlayerInfo.PlayerOutfit roupa, bool falso, bool eraImpostor, bool confirmar, int impostoresFaltando, int papel)
    {
        initData = new InitProperties { outfit = roupa };
        if (Player != null) Player.UpdateFromPlayerOutfit(roupa, PlayerMaterial.MaskType.None, false, false);
        if (Text != null) Text.text = confirmar ? roupa.PlayerName + (eraImpostor ? " era o Impostor." : " não era o Impostor.") : roupa.PlayerName + " foi ejetado.";
        if (ImpostorText != null) ImpostorText.text = impostoresFaltando + " Impostor(es) restante(s).";
        gameObject.SetActive(true);
    }
}

public partial class IntroCutscene : MonoBehaviour
{
    public TextMeshPro RoleText, RoleBlurbText, TeamTitle, ImpostorText;
    public GameObject HideAndSeekPanels;
}

// ---------------------------------------------------------------- bonecos e roupas
public enum PlayerBodyTypes { Normal, Horse, Seeker, LongSeeker, Long }

public static partial class PlayerMaterial
{

    public static readonly int BodyColor = Shader.PropertyToID("_BodyColor"), BackColor = Shader.PropertyToID("_BackColor"), VisorColor = Shader.PropertyToID("_VisorColor");

    public static void SetMaskLayer(Renderer r, int camada) { if (r != null && r.material != null) r.material.SetFloat("_MaskLayer", camada); }
    public static void SetMaskLayer(Material m, int camada) { if (m != null) m.SetFloat("_MaskLayer", camada); }
}

public static partial class Palette
{

    public static readonly Color VisorColor = new(0.584f, 0.792f, 0.863f, 1f);
    public static readonly Color White = Color.white, Black = Color.black;
}

public partial class SkinData : ScriptableObject
{
    public SkinData() { }
    public SkinData(IntPtr p) : base(p) { }
    public Sprite EjectFrame;
}

public partial class SkinLayer : MonoBehaviour
{




    public SpriteAnimator animator;
}

public partial class CosmeticsLayer
{

    public TextMeshPro colorBlindText;
    public bool FlipX { get; private set; }
    public Vector3 FlippedCosmeticOffset, NormalCosmeticOffset;
    public string HatId = "", SkinId = "", VisorId = "";
    public bool PetVisivel = true, NomeVisivel = true, Daltonico, Forcado, Iniciado;
    public MaskTypeDoJogo Mascara;
    public string Animacao = "";
    /// <summary>
    /// The body type is ignored; the call only sets Iniciado.
    /// </summary>
    public void EnsureInitialized(PlayerBodyTypes tipo) => Iniciado = true;
    public void SetColor(int cor) { ColorId = cor; if (currentBodySprite?.BodySprite != null) PlayerMaterial.SetColors(cor, currentBodySprite.BodySprite); }
    public void SetHat(string id, int cor) => HatId = id ?? "";
    /// <summary>
    /// pronto runs at once, in the same call, because no skin asset is loaded here.
    /// </summary>
    public void SetSkin(string id, int cor, Action pronto = null) { SkinId = id ?? ""; pronto?.Invoke(); }
    public void SetVisor(string id, int cor) => VisorId = id ?? "";
    public void SetName(string nome) { if (nameText != null) nameText.text = nome ?? ""; }
    public void SetNameColor(Color cor) { if (nameText != null) nameText.color = cor; }
    public void SetNamePosition(Vector3 pos) { if (nameText != null) nameText.transform.localPosition = pos; }
    public void ToggleName(bool ligado) { NomeVisivel = ligado; if (nameText != null) nameText.gameObject.SetActive(ligado); }
    public void SetPetVisible(bool ligado) => PetVisivel = ligado;
    public void SetEnabledColorblind(bool ligado) => Daltonico = ligado;
    public void SetForcedVisible(bool ligado) => Forcado = ligado;
    public void SetMaskType(PlayerMaterial.MaskType m) => Mascara = (MaskTypeDoJogo)m;
    public void SetFlipX(bool virado) { FlipX = virado; if (currentBodySprite?.BodySprite != null) currentBodySprite.BodySprite.flipX = virado; }
    public void AnimateSkinIdle() => Animacao = "idle";
    public void AnimateSkinRun() => Animacao = "run";
    /// <summary>
    /// The time argument is ignored; only the Animacao label changes.
    /// </summary>
    public void AnimateSkinSpawn(float t) => Animacao = "spawn";
    public SpriteAnimator GetSkinSpriteAnim() => skin != null ? skin.animator : null;
    public enum MaskTypeDoJogo { None, SimpleUI, ScrollingUI, ComplexUI, Exile }
}

public partial class SkinViewData
{
    public Sprite EjectFrame;
}

public partial class PlayerAnimationGroup
{
    public PowerTools.SpriteAnimator SpriteAnimator;
    public AnimationClip IdleAnim = new() { name = "Idle" }, RunAnim = new() { name = "Run" }, SpawnAnim = new() { name = "Spawn" };
}

namespace PowerTools
{
    public partial class SpriteAnim
    {
        public void Play(AnimationClip clip, float velocidade = 1f) { Clip = clip; Speed = velocidade; NormalizedTime = 0f; Playing = clip != null; }
        public void Pause() => Playing = false;
        public void Resume() => Playing = Clip != null;
        public bool IsPlaying(AnimationClip clip) => Playing && Clip == clip;
        public float Time { get; set; }
    }
}

public partial class PlayerAnimations : MonoBehaviour
{


    public Il2CppSystem.Collections.Generic.List<PlayerAnimationGroup> animationGroups = new();
    public PlayerBodyTypes Corpo;
    public bool IsPlayingSpawnAnimation() => group != null && Animator != null && Animator.IsPlaying(group.SpawnAnim);
    public void PlayIdleAnimation() { if (group != null && Animator != null) Animator.Play(group.IdleAnim, 1f); }
    /// <summary>
    /// Only Corpo is stored. The offsets are ignored, and no animation group or cosmetic position
    /// changes.
    /// </summary>
    public void SetBodyType(PlayerBodyTypes tipo, Vector3 virado, Vector3 normal) => Corpo = tipo;
}

public partial class PoolablePlayer : MonoBehaviour
{

    public Vector3 ChapeuEm, VisorEm;
    public int CamadaDaMascara;
    public Sprite SpriteDaPele;
    /// <summary>
    /// The morto and naoTrocarSkin arguments are ignored, and the skin is always set. pronto runs
    /// at once, even when cosmetics or roupa is null and nothing is applied.
    /// </summary>
    public void UpdateFromPlayerOutfit(NetworkedPlayerInfo.PlayerOutfit roupa, PlayerMaterial.MaskType mascara, bool morto, bool pet, Action pronto = null, bool naoTrocarSkin = false)
    {
        var c = cosmetics;
        if (c == null || roupa == null) { pronto?.Invoke(); return; }
        c.SetMaskType(mascara);
        c.SetColor(roupa.ColorId);
        c.SetHat(roupa.HatId, roupa.ColorId);
        c.SetVisor(roupa.VisorId, roupa.ColorId);
        c.SetSkin(roupa.SkinId, roupa.ColorId);
        c.SetName(roupa.PlayerName);
        c.SetPetVisible(pet);
        pronto?.Invoke();
    }
    public void SetName(string nome) => cosmetics?.SetName(nome);

    /// <summary>
    /// These setters only store their value. No renderer, hat, visor or skin sprite is moved or
    /// changed here.
    /// </summary>
    public void SetMaskLayer(int camada) => CamadaDaMascara = camada;
    public void SetCustomHatPosition(Vector3 p) => ChapeuEm = p;
    public void SetCustomVisorPosition(Vector3 p) => VisorEm = p;
    public void FixSkinSprite(Sprite s) => SpriteDaPele = s;
    public void SetFlipX(bool virado) => cosmetics?.SetFlipX(virado);
}

public partial class PlayerParticles : MonoBehaviour { }
public partial class PlayerParticle : MonoBehaviour
{
    public PlayerParticle() { }
    public PlayerParticle(IntPtr p) : base(p) { }
    public Vector3 velocity;
    public float angularVelocity;
    public SpriteRenderer myRend => GetComponent<SpriteRenderer>();
}
public partial class FollowerCamera : MonoBehaviour
{



    public void SetTarget(MonoBehaviour alvo) => Target = alvo;
}

// ---------------------------------------------------------------- lista de amigos
public partial class FriendsListUI : MonoBehaviour
{
    public static FriendsListUI Instance => UnityEngine.Object.FindObjectOfType<FriendsListUI>();
    public partial class FriendsListTabButton : Il2CppSystem.Object
    {
        public GameObject tabObject;
        public PassiveButton button;
        public bool selectable = true;
        public Il2CppReferenceArray<SpriteRenderer> selectedSprites = new SpriteRenderer[0];
    }
    public Il2CppReferenceArray<FriendsListTabButton> Tabs = new FriendsListTabButton[0];
    public int selectedTab;
    public TextBoxTMP AddFriendArea;
    public OnlineFriendBar OnlineFriendBar;
    public float YStart = 1.5f, YOffset = 0.6f;
    public bool IsOpen => transform.Find("Menu") is Transform m ? m.gameObject.activeSelf : gameObject.activeSelf;
    /// <summary>Mostra a aba pedida e esconde as outras.</summary>
    public void OpenTab(int aba)
    {
        selectedTab = aba;
        for (int i = 0; i < Tabs.Length; i++) if (Tabs[i]?.tabObject != null) Tabs[i].tabObject.SetActive(i == aba);
    }
}

public partial class OnlineFriendBar : MonoBehaviour
{
    public OnlineFriendBar() { }
    public OnlineFriendBar(IntPtr p) : base(p) { }
    public TextMeshPro text, SenderName;
    public PoolablePlayer playerIcon;
    public PassiveButton LobbyInviteButton;
}

public partial class NewRequestBanner : MonoBehaviour
{
    public GameObject activeBanner, inactiveBanner;
    public TextMeshPro text;
}

// ---------------------------------------------------------------- procurar jogo
public partial class GameListing
{
    public int GameId;
    public string HostName = "", TrueHostName = "";
    public byte PlayerCount, MaxPlayers = 15;
    public int Language;
}

public partial class GameContainer : PoolableBehavior
{
    public GameListing gameListing = new();
    public TextMeshPro tag1, tag2, nameText;
    public int Montou;
    /// <summary>Escreve nos textos do cartão o que o gameListing diz.</summary>
    public void SetupGameInfo()
    {
        // Montou counts the calls to this method. tag2 is always left blank here.
        Montou++;
        if (nameText != null) nameText.text = gameListing.HostName;
        if (tag1 != null) tag1.text = gameListing.PlayerCount + "/" + gameListing.MaxPlayers;
        if (tag2 != null) tag2.text = "";
    }
}

public partial class FindGameMoreInfoPopup : MonoBehaviour
{
    public GameListing gameListing = new();
    public TextMeshPro titleText;
}

public partial class FindAGameManager
{
    public Il2CppReferenceArray<GameContainer> gameContainers = new GameContainer[0];
    public FindGameMoreInfoPopup findGameMoreInfoPopUp;
}

public partial class StatsPopup : MonoBehaviour
{
    public TextMeshPro StatsText;
}
