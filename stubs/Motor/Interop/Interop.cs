// Stand-in do interop (Il2CppInterop): cada objeto tem um Pointer único, TryCast/Cast checam o tipo,
// ClassInjector anota os tipos registrados.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public partial class Il2CppObjectBase
    {
        static long _proximo;
        readonly IntPtr _ponteiro = new IntPtr(Interlocked.Increment(ref _proximo));

        public Il2CppObjectBase() { }
        public Il2CppObjectBase(IntPtr ponteiro) { }

        /// <summary>Id único e diferente de zero de cada objeto.</summary>
        public IntPtr Pointer => _ponteiro;

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase
            => this as T ?? throw new InvalidCastException($"{GetType().Name} não é {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static partial class ClassInjector
    {
        static readonly HashSet<Type> _registrados = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => _registrados.Add(typeof(T));
    }
}
