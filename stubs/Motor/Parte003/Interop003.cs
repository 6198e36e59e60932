// Stand-in do interop (Il2CppInterop.Runtime.Attributes, Il2CppInterop.Runtime.Runtime): o atributo que
// esconde um membro do Il2Cpp e o espaço de nomes do tempo de execução.
using System;

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Class)]
    public sealed partial class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.Runtime
{
    /// <summary>Os objetos do Il2Cpp já embrulhados; aqui o embrulho é o próprio objeto.</summary>
    public static partial class Il2CppObjectPool
    {
        public static T Get<T>(T o) where T : class => o;
    }
}
