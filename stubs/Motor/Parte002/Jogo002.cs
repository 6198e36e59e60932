// Stand-in do jogo (Assembly-CSharp, PowerTools) para o 002: a tela de tarefa aberta (Minigame), o mapa,
// as setas das tarefas, a barra de progresso, as animações de efeito dos papéis e o animador de sprites.
using System;
using UnityEngine;

public partial class Minigame : MonoBehaviour
{


    /// <summary>A tarefa aberta agora (uma de cada vez, como no jogo).</summary>

}

public partial class SurveillanceMinigame : Minigame { }
public partial class PlanetSurveillanceMinigame : Minigame { }

public partial class MapBehaviour : MonoBehaviour
{




}

public partial class ArrowBehaviour : MonoBehaviour
{
    public ArrowBehaviour() { }
    public ArrowBehaviour(IntPtr p) : base(p) { }
    public Vector3 target;
    public SpriteRenderer image;
}

public partial class ProgressTracker : MonoBehaviour
{
    public ProgressTracker() { }
    public ProgressTracker(IntPtr p) : base(p) { }
    public MeshRenderer TileParent;
    public float curValue;
}

public partial class RoleEffectAnimation : MonoBehaviour
{
    public enum EffectType { ShapeshiftCloud, ProtectLoop, ProtectStart, Vanish_Charge, Vanish, Reappear }
    public RoleEffectAnimation() { }
    public RoleEffectAnimation(IntPtr p) : base(p) { }
    public EffectType effectType;
    public SpriteRenderer Renderer;
    public PowerTools.SpriteAnim Animator;
}

namespace PowerTools
{
    /// <summary>O animador de sprites: a posição na animação atual vai de 0 a 1.</summary>
    public partial class SpriteAnim : MonoBehaviour
    {


        public float NormalizedTime { get; set; }
    }
}

namespace PowerTools
{
    public partial class SpriteAnim
    {
        public AnimationClip Clip { get; set; }
        public bool Playing { get; set; }
    }
}

public partial class SoundManager : MonoBehaviour
{


    static SoundManager _instancia;
    /// <summary>O gerente de som vive entre as cenas, como no jogo.</summary>

    public UnityEngine.Audio.AudioMixerGroup SfxChannel = new();
    /// <summary>Toca numa fonte própria do gerente; com repetir, uma fonte por clipe (StopSound a acha).</summary>

    public void StopSound(AudioClip clip)
    {
        foreach (var f in GetComponents<AudioSource>())
            if (f.clip == clip) { f.Stop(); Destroy(f); }
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {


    }
}

namespace UnityEngine
{
    public partial class AudioSource
    {

    }
}

public partial class LightSource : MonoBehaviour
{


    public float ViewDistance = 6f;
}

public partial class PetBehaviour : MonoBehaviour
{
    public PetBehaviour() { }
    public PetBehaviour(IntPtr p) : base(p) { }
}

public partial class SkinLayer : MonoBehaviour { }
public partial class VisorLayer : MonoBehaviour { }
public partial class HatParent : MonoBehaviour { }

public partial class CosmeticsLayer
{
    public PetBehaviour CurrentPet;



}

public partial class PlayerAnimationGroup
{
    public AnimationClip EnterVentAnim, ExitVentAnim;
}

public partial class PlayerAnimations : MonoBehaviour
{


    public PlayerAnimationGroup group = new();

    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<SpriteRenderer> scannersImages = new SpriteRenderer[0];

}

public partial class PlayerPhysics
{

}

public partial class PlayerTask : MonoBehaviour
{


    public SystemTypes StartAt;
    public bool Completa;
    public virtual bool IsComplete => Completa;
    /// <summary>O console serve a esta tarefa se está na sala dela.</summary>
    public virtual bool ValidConsole(Console c) => c != null && c.Room == StartAt;
}

public partial class SabotageTask : PlayerTask { public SabotageTask() { } public SabotageTask(IntPtr p) : base(p) { } }

public partial class PlayerControl
{

    public Il2CppSystem.Collections.Generic.List<PlayerTask> myTasks = new();
    public Il2CppSystem.Collections.Generic.List<RoleEffectAnimation> currentRoleAnimations = new();
}

public partial class RoleBehaviour
{
    public Color TeamColor => IsImpostor ? new Color(1f, 0.1f, 0.1f) : new Color(0.55f, 0.95f, 1f);
}

public partial class DeadBody
{

}

public partial class ShapeshifterEvidence : MonoBehaviour
{
    public ShapeshifterEvidence() { }
    public ShapeshifterEvidence(IntPtr p) : base(p) { }
}

public partial class ShipStatus
{
    public PowerTools.SpriteAnim WeaponsImage, Hatch;
    public AnimationClip[] WeaponFires = new AnimationClip[0];
    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<SpriteRenderer> ShieldsImages = new SpriteRenderer[0];
}

public partial class Vent
{
    /// <summary>O duto em que o jogador local está (o jogo guarda um só).</summary>

    public ButtonBehavior[] Buttons = new ButtonBehavior[0];
    /// <summary>Passa o jogador local para um duto vizinho.</summary>
    public bool TryMoveToVent(Vent outro, ref string erro)
    {
        if (outro == null) { erro = "Vent does not exist"; return false; }
        if (Array.IndexOf(NearbyVents, outro) < 0) { erro = "Vent is not nearby"; return false; }
        var eu = PlayerControl.LocalPlayer;
        if (eu == null || !eu.inVent) { erro = "Player is not in a vent"; return false; }
        var p = (Vector2)outro.transform.position;
        eu.NetTransform.SnapTo(p);
        currentVent = outro;
        return true;
    }
}

public partial class ButtonBehavior : MonoBehaviour { public ButtonBehavior() { } public ButtonBehavior(IntPtr p) : base(p) { } }

public partial class PlainDoor
{
    public AudioClip OpenSound;
}

public partial class MapBehaviour
{
    public MapInfectedOverlay infectedOverlay;
}

public partial class MapInfectedOverlay : MonoBehaviour { public MapInfectedOverlay() { } public MapInfectedOverlay(IntPtr p) : base(p) { } }

public partial class PassiveButton
{



}

public partial class ActionButton : MonoBehaviour
{


}

public partial class UseButton : ActionButton
{
    public UseButton() { }
    public UseButton(IntPtr p) : base(p) { }
    public IUsable currentTarget;
}

/// <summary>O que o botão USAR pode usar. No interop é um objeto do jogo; TryCast chega ao componente.</summary>
public partial interface IUsable { }

public partial class Console : IUsable { }

public static partial class UsavelExtensoes
{
    public static T TryCast<T>(this IUsable u) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase => u as T;
}

public partial class ChatController : MonoBehaviour
{




}

public partial class OptionsMenuBehaviour : MonoBehaviour
{
    public OptionsMenuBehaviour() { }
    public OptionsMenuBehaviour(IntPtr p) : base(p) { }
    public bool IsOpen => gameObject.activeInHierarchy;
}

public partial class TaskPanelBehaviour : MonoBehaviour
{
    public TaskPanelBehaviour() { }
    public TaskPanelBehaviour(IntPtr p) : base(p) { }
    public TMPro.TextMeshPro taskText;
}

/// <summary>O analógico do jogo: quem lê o movimento lê del/DeltaL.</summary>
public partial class KeyboardJoystick : MonoBehaviour, IVirtualJoystick
{


    public Vector2 del;
    public Vector2 DeltaL => del;
}

public partial class VirtualJoystick : MonoBehaviour
{



    public bool Visivel = true;
    public void ToggleVisuals(bool v) => Visivel = v;
}

public partial class ScreenJoystick : MonoBehaviour, IVirtualJoystick
{
    public ScreenJoystick() { }
    public ScreenJoystick(IntPtr p) : base(p) { }
    public Vector2 DeltaL { get; set; }
    public bool Visivel = true;
    public void ToggleVisuals(bool v) => Visivel = v;
}

public partial class HudManager
{




    public OptionsMenuBehaviour GameMenu;
    public TaskPanelBehaviour TaskPanel;
    public AudioClip TaskCompleteSound;
    public int TarefasConcluidasMostradas;
    public void ShowTaskComplete() => TarefasConcluidasMostradas++;
}

public partial class MeetingHud
{



}

public partial class ExileController : MonoBehaviour
{



}

public partial class TranslationController : DestroyableSingleton<TranslationController>
{


    /// <summary>O nome da sala (o jogo em português teria a tradução; aqui, o nome do sistema).</summary>

}

public static partial class Constants
{


    public static readonly int ShipAndAllObjectsMask = LayerMask.GetMask("Ship", "Objects", "ShortObjects");
}

public partial class SurveillanceMinigame
{
    /// <summary>As janelas da tela, uma por câmera.</summary>
    public MeshRenderer[] ViewPorts = new MeshRenderer[0];
}

public partial class PlanetSurveillanceMinigame
{
    /// <summary>A janela única e a câmera que ela mostra.</summary>
    public MeshRenderer ViewPort;

}
