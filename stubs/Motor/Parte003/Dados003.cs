// Stand-in do jogo (AmongUs.Data, AmongUs.Data.Player, Assets.CoreScripts, Epic.OnlineServices, PowerTools):
// os dados do jogador guardados no PC (nome, roupa, estatísticas), o id da conta Epic e o animador de sprites.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AmongUs.Data.Player
{
    public partial class PlayerCustomizationData
    {
        public string Name { get; set; } = "Voce";

        public string Hat { get; set; } = "hat_NoHat";

        public string Visor { get; set; } = "visor_EmptyVisor";
        public string Pet { get; set; } = "pet_EmptyPet";
        public string NamePlate { get; set; } = "nameplate_NoPlate";
    }

    public partial class PlayerStatsData
    {
        readonly Dictionary<StatID, uint> _valores = new();
        public uint GetStat(StatID s) => _valores.TryGetValue(s, out var v) ? v : 0;
        public void IncrementStat(StatID s) => _valores[s] = GetStat(s) + 1;
        public uint Level { get; set; } = 1;
        public uint Xp { get; set; }
    }

    public partial class PlayerData
    {

        public PlayerStatsData Stats { get; } = new();
    }
}

namespace AmongUs.Data
{
    public static partial class DataManager
    {

        public static bool IsPlayerLoaded => true;
    }
}

namespace Assets.CoreScripts
{
    /// <summary>O registro de eventos do jogo; o 003 só abre o espaço de nomes.</summary>
    public static partial class Telemetry { }
}

namespace Epic.OnlineServices
{
    /// <summary>Um ponteiro de sessão da Epic: nulo enquanto não há login.</summary>
    public partial class Handle
    {
        public IntPtr InnerHandle { get; }
        public Handle(IntPtr p) { InnerHandle = p; }
    }

    public sealed partial class ProductUserId : Handle
    {
        public ProductUserId(IntPtr p) : base(p) { }
    }
}

namespace PowerTools
{
    /// <summary>Toca uma animação de sprites; guarda qual e a que velocidade.</summary>
    public partial class SpriteAnimator : MonoBehaviour
    {
        public SpriteAnimator() { }
        public SpriteAnimator(IntPtr p) : base(p) { }
        public AnimationClip Tocando { get; private set; }
        public float Velocidade { get; private set; } = 1f;
        public float Time { get; set; }
        public bool Pausado { get; private set; }
        public void Play(AnimationClip clip, float velocidade = 1f) { Tocando = clip; Velocidade = velocidade; Time = 0f; Pausado = false; }
        public void Pause() => Pausado = true;
        public void Resume() => Pausado = false;
        public bool IsPlaying(AnimationClip clip) => Tocando == clip;
    }
}

namespace UnityEngine
{
    public partial class AnimationClip : Object
    {



    }
}

public partial class NamePlateViewData : ScriptableObject
{
    public NamePlateViewData() { }
    public NamePlateViewData(IntPtr p) : base(p) { }
    public Sprite Image;
}

public partial class AspectPosition : MonoBehaviour
{
    public enum EdgeAlignments { RightTop, Right, RightBottom, Top, Center, Bottom, LeftTop, Left, LeftBottom }
}
