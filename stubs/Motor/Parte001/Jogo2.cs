// Stand-in do jogo (Assembly-CSharp) para o 001: o que falta do HUD, do jogador, da física do jogador,
// dos dutos, das portas, dos corpos e da nave. Cada método faz só a mudança de estado que o nome diz.
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace PowerTools
{
    /// <summary>O animador de sprites do jogo: só a velocidade.</summary>
    public partial class SpriteAnim : MonoBehaviour
    {
        public SpriteAnim() { }
        public SpriteAnim(IntPtr p) : base(p) { }
        public float Speed { get; set; } = 1f;
    }
}

public partial class PlayerAnimations : MonoBehaviour
{
    public PlayerAnimations() { }
    public PlayerAnimations(IntPtr p) : base(p) { }
    public PowerTools.SpriteAnim Animator => GetComponent<PowerTools.SpriteAnim>() ?? gameObject.AddComponent<PowerTools.SpriteAnim>();
    public bool IsPlayingEnterVentAnimation() => Animator != null && Animator.Playing && Animator.Clip != null && Animator.Clip == group.EnterVentAnim;
}

public partial class VirtualJoystick : MonoBehaviour
{
    public VirtualJoystick() { }
    public VirtualJoystick(IntPtr p) : base(p) { }
    public Vector2 DeltaL { get; set; }
}

/// <summary>O analógico do HUD (teclado, virtual ou de tela). No interop é um tipo do jogo; TryCast chega ao componente.</summary>
public interface IVirtualJoystick
{
    Vector2 DeltaL { get; }
}

public static class IVirtualJoystickInterop
{
    public static T TryCast<T>(this IVirtualJoystick j) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase => j as T;
}

public partial class VirtualJoystick : IVirtualJoystick { }

public partial class HudManager
{
    public KillButton KillButton;
    public UseButton UseButton;
    public ActionButton ReportButton, SabotageButton, AbilityButton, SecondaryAbilityButton, PetButton, AdminButton;
    public VentButton ImpostorVentButton;
    public PassiveButton SettingsButton;
    public NotificationPopper Notifier;
    public ChatController Chat;
    public KillOverlay KillOverlay;
    public MeshRenderer ShadowQuad;
    public IVirtualJoystick joystick;
}

public partial class ClientData
{
    public int Id;
    public PlayerControl Character;
}

public partial class AmongUsClient
{
    /// <summary>O cliente do anfitrião da sala: o jogador que ele controla.</summary>
    public ClientData GetHost()
    {
        var pc = PlayerControl.AllPlayerControls.FirstOrDefault(p => p.OwnerId == HostId);
        return new ClientData { Id = HostId, Character = pc };
    }
}

public partial class PlayerControl
{
    public float killTimer;
    public AudioClip KillSfx;
    public LightSource lightSource => GetComponentInChildren<LightSource>(true);
    public NetworkedPlayerInfo.PlayerOutfit CurrentOutfit => Metamorfose ?? Data?.DefaultOutfit;
    public void SetKillTimer(float t) => killTimer = Math.Max(0f, t);
    /// <summary>O pedido de kill: o alvo morre e fica o corpo (o anfitrião decide na hora).</summary>
    public void CmdCheckMurder(PlayerControl alvo)
    {
        if (alvo == null || alvo.Data == null || alvo.Data.IsDead || Data == null || Data.IsDead) return;
        var corpo = new GameObject("Body").AddComponent<DeadBody>();
        corpo.ParentId = alvo.PlayerId;
        corpo.transform.position = alvo.transform.position;
        corpo.gameObject.AddComponent<CircleCollider2D>().radius = 0.3f;
        var r = new GameObject("Sprite").AddComponent<SpriteRenderer>();
        r.transform.SetParent(corpo.transform, false);
        corpo.bodyRenderers = new[] { r };
        alvo.Die(DeathReason.Kill, false);
        SetKillTimer(GameManager.Instance != null ? GameManager.Instance.LogicOptions.GetKillCooldown() : 25f);
    }
    public void Die(DeathReason motivo, bool avisar) { if (Data != null) Data.IsDead = true; Visible = motivo != DeathReason.Exile && Visible; }
    public void Exiled() { Die(DeathReason.Exile, false); Visible = false; }
    public void SetPlayerMaterialColors(Renderer r) => PlayerMaterial.SetColors(Data != null ? Data.DefaultOutfit.ColorId : 0, r);
}

public partial class PlayerControl
{
    /// <summary>
    /// Os alvos dos botões do impostor vivo, a cada passo do jogador local: no MATAR, o vivo mais perto ao
    /// alcance da kill; no de duto, o duto em que ele está (ao alcance de uso). Fora disso, nenhum.
    /// </summary>
    void AlvosDoImpostor(HudManager hud, ShipStatus nave)
    {
        var papel = Data != null && !Data.IsDead ? Data.Role : null;
        bool imp = papel != null && papel.IsImpostor;
        if (hud.KillButton != null) hud.KillButton.SetTarget(imp && CanMove ? papel.FindClosestTarget() : null);
        if (hud.ImpostorVentButton == null) return;
        Vent duto = null;
        if (imp && nave != null)
            foreach (var v in nave.AllVents)
                if (v != null && Vector2.Distance(GetTruePosition(), v.transform.position) <= v.UsableDistance) { duto = v; break; }
        hud.ImpostorVentButton.SetTarget(duto);
    }
}

public partial class PlayerPhysics
{
    public PlayerAnimations Animations => GetComponentInChildren<PlayerAnimations>(true);
    /// <summary>Entra no duto: o jogador some dentro dele.</summary>
    public void RpcEnterVent(int id)
    {
        var pc = myPlayer;
        if (pc == null) return;
        pc.inVent = true;
        Vent.currentVent = ShipStatus.Instance?.AllVents.FirstOrDefault(v => v != null && v.Id == id);
    }
    /// <summary>Sai do duto.</summary>
    public void RpcExitVent(int id)
    {
        var pc = myPlayer;
        if (pc == null) return;
        pc.inVent = false;
        if (pc == PlayerControl.LocalPlayer) Vent.currentVent = null;
    }
}

public partial class CosmeticsLayer
{
    public SkinLayer skin => GetComponentInChildren<SkinLayer>(true);
    public HatParent hat => GetComponentInChildren<HatParent>(true);
    public VisorLayer visor => GetComponentInChildren<VisorLayer>(true);
}

public partial class HatParent : MonoBehaviour
{
    public HatParent() { }
    public HatParent(IntPtr p) : base(p) { }
    public SpriteRenderer BackLayer, FrontLayer;
}

public partial class VisorLayer : MonoBehaviour
{
    public VisorLayer() { }
    public VisorLayer(IntPtr p) : base(p) { }
    public SpriteRenderer Image;
}

public partial class SkinLayer : MonoBehaviour
{
    public SkinLayer() { }
    public SkinLayer(IntPtr p) : base(p) { }
    public SpriteRenderer layer;
    public SkinViewData data;
    public SkinViewData skin => data;
}

public partial class SkinViewData
{
    public string ProdId = "";
    public Sprite IdleFrame;
}

public partial class RoleBehaviour
{
    /// <summary>O vivo mais perto que não é do mesmo time, ao alcance da kill.</summary>
    public PlayerControl FindClosestTarget()
    {
        var eu = GetComponentInParent<PlayerControl>();
        if (eu == null) return null;
        PlayerControl melhor = null; float dm = 1.8f;
        foreach (var p in PlayerControl.AllPlayerControls)
        {
            if (p == eu || p.Data == null || p.Data.IsDead || p.Data.Role == null || p.Data.Role.TeamType == TeamType) continue;
            float d = Vector2.Distance(p.GetTruePosition(), eu.GetTruePosition());
            if (d < dm) { dm = d; melhor = p; }
        }
        return melhor;
    }
}

public partial class EngineerRole
{
    public Vent currentTarget;
    public float cooldownSecondsRemaining;
    public float VentDuration = 10f;
    /// <summary>O engenheiro usa a habilidade: entra no duto que tem por alvo.</summary>
    public void UseAbility()
    {
        if (currentTarget == null || cooldownSecondsRemaining > 0f) return;
        var pc = GetComponentInParent<PlayerControl>();
        if (pc != null) pc.MyPhysics.RpcEnterVent(currentTarget.Id);
    }
}

public partial class Vent
{
    /// <summary>O duto em que o jogador local está.</summary>
    public static Vent currentVent;
    /// <summary>Até onde (dos pés do jogador) o duto se usa.</summary>
    public float UsableDistance = 0.75f;
    public bool Contorno, ContornoPrincipal;
    public void SetOutline(bool ligado, bool principal) { Contorno = ligado; ContornoPrincipal = principal; }
    /// <summary>O jogador local usa o duto: entra, ou sai se já estava dentro.</summary>
    public void Use()
    {
        var pc = PlayerControl.LocalPlayer;
        if (pc == null) return;
        if (pc.inVent) pc.MyPhysics.RpcExitVent(Id); else pc.MyPhysics.RpcEnterVent(Id);
    }
}

public partial class PlainDoor
{
    public PowerTools.SpriteAnim animator => GetComponent<PowerTools.SpriteAnim>();
}

public partial class DeadBody
{
    public Il2CppReferenceArray<SpriteRenderer> bodyRenderers = new SpriteRenderer[0];
    public SpriteRenderer bloodSplatter;
}

public partial class Console
{
    public TaskTypes[] TaskTypes = new TaskTypes[0];
}

public partial class SurvCamera
{
    public Vector3 Offset;
}

public partial class ISystemType : Il2CppSystem.Object
{
    public bool IsDirty;
}

public partial class DoorsSystemType : ISystemType { }

public partial class AutoDoorsSystemType : ISystemType
{
    /// <summary>Abre ou fecha a porta e marca o sistema para mandar o estado.</summary>
    public void SetDoor(AutoOpenDoor porta, bool aberta) { porta.SetDoorway(aberta); IsDirty = true; }
}

public partial class ShipStatus
{
    public SystemConsole EmergencyButton;
    public Sprite BrokenEmergencyButton;
    public Il2CppSystem.Collections.Generic.Dictionary<SystemTypes, ISystemType> Systems = new();
}

public static partial class Constants
{
    public static readonly int ShipOnlyMask = LayerMask.GetMask("Ship");
    public static readonly int ShipAndObjectsMask = LayerMask.GetMask("Ship", "Objects");
}
