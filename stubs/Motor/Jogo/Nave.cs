// Stand-in do jogo: a nave (salas, dutos, portas, consoles, câmeras), o saguão, os corpos e o HUD, como
// objetos comuns que o anfitrião monta.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public enum SystemTypes : byte
{
    Hallway, Storage, Cafeteria, Reactor, UpperEngine, Nav, Admin, Electrical, LifeSupp, Shields, MedBay, Security,
    Weapons, LowerEngine, Comms, ShipTasks, Doors, Sabotage, Decontamination, Launchpad, LockerRoom, Laboratory,
    Balcony, Office, Greenhouse, Dropship, Decontamination2, Outside, Specimens, BoilerRoom, VaultRoom, Cockpit,
    Armory, Kitchen, ViewingDeck, HallOfPortraits, CargoBay, Ventilation, Showers, Engine, Brig, MeetingRoom,
    Records, Lounge, GapRoom, MainHall, Medical, Decontamination3, Zipline, MiningPit, FishingDock, RecRoom,
    Lookout, Beach, Highlands, Jungle, SleepingQuarters, MushroomMixupSabotage, HeliSabotage,
}

public partial class PlainShipRoom : MonoBehaviour
{
    public PlainShipRoom() { }
    public PlainShipRoom(IntPtr p) : base(p) { }
    public SystemTypes RoomId;
    public Collider2D roomArea;
}

public partial class Vent : MonoBehaviour
{
    public Vent() { }
    public Vent(IntPtr p) : base(p) { }
    public int Id;
    public SpriteRenderer myRend;
    public Vent Right, Left, Center;
    public Il2CppReferenceArray<Vent> NearbyVents => new Vent[] { Right, Left, Center };
}

public partial class OpenableDoor : MonoBehaviour
{
    public OpenableDoor() { }
    public OpenableDoor(IntPtr p) : base(p) { }
    public int Id;
    public SystemTypes Room;
    public bool IsOpen = true;
    public virtual void SetDoorway(bool aberta) => IsOpen = aberta;
}

public partial class PlainDoor : OpenableDoor
{
    public PlainDoor() { }
    public PlainDoor(IntPtr p) : base(p) { }
    public BoxCollider2D myCollider;
    public override void SetDoorway(bool aberta) { IsOpen = aberta; if (myCollider != null) myCollider.enabled = !aberta; }
}

public partial class AutoOpenDoor : PlainDoor
{
    public AutoOpenDoor() { }
    public AutoOpenDoor(IntPtr p) : base(p) { }
}

public partial class Console : MonoBehaviour
{
    public Console() { }
    public Console(IntPtr p) : base(p) { }
    public SpriteRenderer Image;
    public SystemTypes Room;
    public bool Contorno;
    public void SetOutline(bool ligado, bool principal) => Contorno = ligado;
}

public partial class SurvCamera : MonoBehaviour
{
    public SurvCamera() { }
    public SurvCamera(IntPtr p) : base(p) { }
    public string CamName = "";
}

public partial class DeadBody : MonoBehaviour
{
    public DeadBody() { }
    public DeadBody(IntPtr p) : base(p) { }
    public byte ParentId;
    public Collider2D myCollider => GetComponent<Collider2D>();
    public Vector2 TruePosition => transform.position;
}

public partial class ShipStatus : MonoBehaviour
{
    public ShipStatus() { }
    public ShipStatus(IntPtr p) : base(p) { }
    public static ShipStatus Instance => UnityEngine.Object.FindObjectOfType<ShipStatus>();
    public float MapScale = 1f;
    public Il2CppReferenceArray<Vent> AllVents = new Vent[0];
    public Il2CppReferenceArray<PlainShipRoom> AllRooms = new PlainShipRoom[0];
    public Il2CppReferenceArray<OpenableDoor> AllDoors = new OpenableDoor[0];
    public Il2CppReferenceArray<Console> AllConsoles = new Console[0];
    public Il2CppReferenceArray<SurvCamera> AllCameras = new SurvCamera[0];
}

public partial class MiraShipStatus : ShipStatus { public MiraShipStatus() { } public MiraShipStatus(IntPtr p) : base(p) { } }
public partial class PolusShipStatus : ShipStatus { public PolusShipStatus() { } public PolusShipStatus(IntPtr p) : base(p) { } }
public partial class AirshipStatus : ShipStatus { public AirshipStatus() { } public AirshipStatus(IntPtr p) : base(p) { } }
public partial class FungleShipStatus : ShipStatus { public FungleShipStatus() { } public FungleShipStatus(IntPtr p) : base(p) { } }

public partial class LobbyBehaviour : InnerNet.InnerNetObject
{
    public LobbyBehaviour() { }
    public LobbyBehaviour(IntPtr p) : base(p) { }
    public static LobbyBehaviour Instance => UnityEngine.Object.FindObjectOfType<LobbyBehaviour>();
}

public partial class HudManager : DestroyableSingleton<HudManager>
{
    public HudManager() { }
    public HudManager(IntPtr p) : base(p) { }
    public Camera UICamera;
}
