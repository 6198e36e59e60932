// Stand-in do jogo (Assembly-CSharp): a base e os construtores (o do interop, IntPtr) das classes do jogo
// que o 003 usa; os membros estão nos outros arquivos desta pasta.
using System;
using UnityEngine;

public partial class PoolableBehavior : MonoBehaviour { public PoolableBehavior() { } public PoolableBehavior(IntPtr p) : base(p) { } }
public partial class ChatBubble : PoolableBehavior { public ChatBubble() { } public ChatBubble(IntPtr p) : base(p) { } }
public partial class ChatController : MonoBehaviour { }
public partial class LobbyViewSettingsPane : MonoBehaviour { public LobbyViewSettingsPane() { } public LobbyViewSettingsPane(IntPtr p) : base(p) { } }
public partial class GameOptionsMenuBase : MonoBehaviour { public GameOptionsMenuBase() { } public GameOptionsMenuBase(IntPtr p) : base(p) { } }
public partial class GameOptionsMenu : GameOptionsMenuBase { }
public partial class FindAGameManager : DestroyableSingleton<FindAGameManager> { public FindAGameManager() { } public FindAGameManager(IntPtr p) : base(p) { } }
public partial class IntroCutscene : MonoBehaviour { public IntroCutscene() { } public IntroCutscene(IntPtr p) : base(p) { } }
public partial class GameContainer : PoolableBehavior { public GameContainer() { } public GameContainer(IntPtr p) : base(p) { } }
public partial class ExileController : MonoBehaviour { }
public partial class TextBoxTMP : MonoBehaviour { public TextBoxTMP() { } public TextBoxTMP(IntPtr p) : base(p) { } }
public partial class PlayerParticles : MonoBehaviour { public PlayerParticles() { } public PlayerParticles(IntPtr p) : base(p) { } }
public partial class MeetingHud : InnerNet.InnerNetObject { }
public partial class StatsPopup : MonoBehaviour { public StatsPopup() { } public StatsPopup(IntPtr p) : base(p) { } }
public partial class PoolablePlayer : MonoBehaviour { }
public partial class PlayerAnimations : MonoBehaviour { }
public partial class NewRequestBanner : MonoBehaviour { public NewRequestBanner() { } public NewRequestBanner(IntPtr p) : base(p) { } }
public partial class MeetingCalledAnimation : MonoBehaviour { public MeetingCalledAnimation() { } public MeetingCalledAnimation(IntPtr p) : base(p) { } }
public partial class FriendsListUI : MonoBehaviour { public FriendsListUI() { } public FriendsListUI(IntPtr p) : base(p) { } }
public partial class FollowerCamera : MonoBehaviour { }
public partial class FindGameMoreInfoPopup : MonoBehaviour { public FindGameMoreInfoPopup() { } public FindGameMoreInfoPopup(IntPtr p) : base(p) { } }
public partial class ChatInputFieldButton : MonoBehaviour { public ChatInputFieldButton() { } public ChatInputFieldButton(IntPtr p) : base(p) { } }
public partial class AccountManager : DestroyableSingleton<AccountManager> { }
public partial class DisconnectPopup : DestroyableSingleton<DisconnectPopup> { public DisconnectPopup() { } public DisconnectPopup(IntPtr p) : base(p) { } }
public partial class EOSManager : DestroyableSingleton<EOSManager> { public EOSManager() { } public EOSManager(IntPtr p) : base(p) { } }
public partial class GameStartManager : DestroyableSingleton<GameStartManager> { public GameStartManager() { } public GameStartManager(IntPtr p) : base(p) { } }
public partial class HatManager : DestroyableSingleton<HatManager> { public HatManager() { } public HatManager(IntPtr p) : base(p) { } }
public partial class ServerManager : DestroyableSingleton<ServerManager> { }
public partial class TranslationController : DestroyableSingleton<TranslationController> { }
