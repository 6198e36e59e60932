// Stand-in do interop (Il2CppSystem.Action) e do motor (UnityEngine.ScriptableObject): um Action do Il2Cpp
// feito de um delegado do .NET, e a base dos dados do jogo.
using System;

namespace Il2CppSystem
{
    public partial class Action : Object
    {
        readonly System.Action _a;
        public Action(System.Action a) { _a = a; }
        public void Invoke() => _a?.Invoke();
        public static implicit operator Action(System.Action a) => a == null ? null : new Action(a);
    }
}

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr p) : base(p) { }
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
