// Stand-in do jogo (Assembly-CSharp, InnerNet): o cliente, os jogadores, os papéis, a nave e o HUD, como
// objetos comuns. Cada método faz só a mudança de estado que o nome diz. O anfitrião monta o que o jogo
// teria aberto (Motor.Mundo).
using System;
using System.Linq;
using InnerNet;
using UnityEngine;

public enum NetworkModes { LocalGame, OnlineGame, FreePlay }

namespace InnerNet
{
    public partial class InnerNetObject : MonoBehaviour
    {
        static uint _proximo = 1;
        public InnerNetObject() { }
        public InnerNetObject(IntPtr p) : base(p) { }
        public uint NetId = _proximo++;
        public int OwnerId;
        public bool AmOwner => AmongUsClient.Instance != null && OwnerId == AmongUsClient.Instance.ClientId;
    }

    public partial class InnerNetClient : MonoBehaviour
    {
        public enum GameStates { NotJoined, Joined, Started, Ended }
        public InnerNetClient() { }
        public InnerNetClient(IntPtr p) : base(p) { }
        public NetworkModes NetworkMode = NetworkModes.OnlineGame;
        public GameStates GameState = GameStates.NotJoined;
        public int GameId;
        public int ClientId;
        public int HostId;
        public bool AmHost => GameState != GameStates.NotJoined && HostId == ClientId;
        public bool AmConnected => GameState != GameStates.NotJoined;
        public bool IsGameStarted => GameState == GameStates.Started;
    }
}

public partial class DestroyableSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public DestroyableSingleton() { }
    public DestroyableSingleton(IntPtr p) : base(p) { }
    // Como no jogo, a instância vale também desligada (o pop-up de aviso fica desligado até abrir).
    public static T Instance => UnityEngine.Object.FindObjectOfType<T>() ?? UnityEngine.Resources.FindObjectsOfTypeAll<T>().FirstOrDefault();
    public static bool InstanceExists => Instance != null;
}

public partial class AmongUsClient : InnerNetClient
{
    public AmongUsClient() { }
    public AmongUsClient(IntPtr p) : base(p) { }
    public static AmongUsClient Instance => UnityEngine.Object.FindObjectOfType<AmongUsClient>();
}

public enum RoleTypes : ushort
{
    Crewmate = 0, Impostor = 1, Scientist = 2, Engineer = 3, GuardianAngel = 4, Shapeshifter = 5,
    CrewmateGhost = 6, ImpostorGhost = 7, Noisemaker = 8, Phantom = 9, Tracker = 10,
}

public enum RoleTeamTypes { Crewmate, Impostor }

public partial class RoleBehaviour : MonoBehaviour
{
    public RoleBehaviour() { }
    public RoleBehaviour(IntPtr p) : base(p) { }
    public RoleTypes Role;
    public RoleTeamTypes TeamType;
    public bool IsImpostor => TeamType == RoleTeamTypes.Impostor;
    public bool CanVent => IsImpostor || Role == RoleTypes.Engineer;
    public string NiceName => Role.ToString();
}

public partial class EngineerRole : RoleBehaviour
{
    public EngineerRole() { }
    public EngineerRole(IntPtr p) : base(p) { }
}

public partial class NetworkedPlayerInfo : InnerNetObject
{
    public partial class PlayerOutfit
    {
        public int ColorId;
        public string PlayerName = "";
        public string HatId = "", SkinId = "", VisorId = "", PetId = "", NamePlateId = "";
    }

    public NetworkedPlayerInfo() { }
    public NetworkedPlayerInfo(IntPtr p) : base(p) { }
    public byte PlayerId;
    public bool IsDead;
    public bool Disconnected;
    public RoleBehaviour Role;
    public PlayerOutfit DefaultOutfit = new();
    public string PlayerName => DefaultOutfit.PlayerName;
    public PlayerControl Object => PlayerControl.AllPlayerControls.FirstOrDefault(p => p.PlayerId == PlayerId);
}

public partial class CustomNetworkTransform : InnerNetObject
{
    public CustomNetworkTransform() { }
    public CustomNetworkTransform(IntPtr p) : base(p) { }
    /// <summary>Teleporta o jogador (o corpo vai junto).</summary>
    public void SnapTo(Vector2 p) { var t = transform; t.position = new Vector3(p.x, p.y, t.position.z); Saltos++; }
    public int Saltos;
}

public partial class PlayerPhysics : InnerNetObject
{
    public PlayerPhysics() { }
    public PlayerPhysics(IntPtr p) : base(p) { }
    public float Speed = 2.5f;
    public float TrueSpeed => Speed;
    public Rigidbody2D body => GetComponent<Rigidbody2D>();
    public PlayerControl myPlayer => GetComponent<PlayerControl>();
}

public partial class PlayerBodySprite
{
    public SpriteRenderer BodySprite;
}

public partial class CosmeticsLayer : MonoBehaviour
{
    public CosmeticsLayer() { }
    public CosmeticsLayer(IntPtr p) : base(p) { }
    public int ColorId;
    public PlayerBodySprite currentBodySprite = new();
    public TMPro.TextMeshPro nameText;
    public bool Contorno;
    public Color CorDoContorno;
    public void SetOutline(bool ligado, Il2CppSystem.Nullable<Color> cor) { Contorno = ligado; if (cor.HasValue) CorDoContorno = cor.Value; }
}

public partial class PlayerControl : InnerNetObject
{
    public PlayerControl() { }
    public PlayerControl(IntPtr p) : base(p) { }
    public static PlayerControl LocalPlayer;
    public static readonly Il2CppSystem.Collections.Generic.List<PlayerControl> AllPlayerControls = new();

    public byte PlayerId;
    public NetworkedPlayerInfo Data;
    public bool inVent, walkingToVent, onLadder;
    public bool moveable = true;
    public bool Visible = true;
    public bool isDummy;
    public CircleCollider2D Collider => GetComponent<CircleCollider2D>();
    public PlayerPhysics MyPhysics => GetComponent<PlayerPhysics>();
    public CustomNetworkTransform NetTransform => GetComponent<CustomNetworkTransform>();
    public CosmeticsLayer cosmetics => GetComponentInChildren<CosmeticsLayer>(true);
    public bool CanMove => moveable && !inVent;
    public Vector2 GetTruePosition() => (Vector2)transform.position + (Collider != null ? Collider.offset : Vector2.zero);
}

namespace Il2CppSystem
{
    public partial struct Nullable<T> where T : struct
    {
        readonly T _v; readonly bool _tem;
        public Nullable(T v) { _v = v; _tem = true; }
        public bool HasValue => _tem;
        public T Value => _tem ? _v : throw new InvalidOperationException("sem valor");
        public static implicit operator Nullable<T>(T v) => new(v);
    }
}
