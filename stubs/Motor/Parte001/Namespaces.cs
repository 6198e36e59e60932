// Stand-in dos espaços de nomes que o 001 só abre (using) sem usar nada visível: o carregador
// (BepInEx.Unity.IL2CPP.Utils), as opções do jogo (AmongUs.GameOptions) e a rede do jogo (Hazel).
// E os dados do jogador (AmongUs.Data): a cor e a pele escolhidas, os volumes.
namespace BepInEx.Unity.IL2CPP.Utils
{
    public static partial class MonoBehaviourExtensions { }
}

namespace AmongUs.GameOptions
{
    public partial class NormalGameOptionsV09 { }
}

namespace Hazel
{
    public partial class MessageWriter { }
}

namespace AmongUs.Data
{
    public static partial class DataManager
    {
        public static readonly Player.PlayerData Player = new();
        public static readonly Settings.SettingsData Settings = new();
    }
}

namespace AmongUs.Data.Player
{
    public partial class PlayerData
    {
        public readonly PlayerCustomizationData Customization = new();
    }

    public partial class PlayerCustomizationData
    {
        public byte Color;
        public string Skin = "";
    }
}

namespace AmongUs.Data.Settings
{
    public partial class SettingsData
    {
        public readonly AudioSettingsData Audio = new();
    }

    public partial class AudioSettingsData
    {
        public float MusicVolume = 1f, SfxVolume = 1f;
    }
}
