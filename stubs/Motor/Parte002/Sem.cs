// Stand-in dos espaços de nomes que o 002 só abre (using) sem usar nada visível: o carregador
// (BepInEx.Unity.IL2CPP.Utils), o interop (Il2CppInterop.Runtime.Runtime) e as opções do jogo.
namespace BepInEx.Unity.IL2CPP.Utils
{
    public static partial class MonoBehaviourExtensions { }
}

namespace Il2CppInterop.Runtime.Runtime
{
    public static partial class Il2CppObjectPool { }
}

namespace AmongUs.GameOptions
{
    public partial class NormalGameOptionsV09 { }
}
