// Stand-in do interop (Il2CppInterop, Il2CppSystem): os arrays embrulham arrays do .NET; List<T> do
// Il2CppSystem é uma lista comum; Il2CppType.Of dá o tipo.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public partial class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] _itens;
        public Il2CppArrayBase(T[] itens) { _itens = itens ?? new T[0]; }
        public int Length => _itens.Length;
        public int Count => _itens.Length;
        public T this[int i] { get => _itens[i]; set => _itens[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_itens).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _itens.GetEnumerator();
        /// <summary>
        /// Hands back the wrapped array itself, so writes through either side show in both, whereas
        /// with Il2CppInterop the conversions in each direction copy the elements.
        /// </summary>
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?._itens;
        public static implicit operator Il2CppArrayBase<T>(T[] a) => a == null ? null : new Il2CppArrayBase<T>(a);
    }

    public partial class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long n) : base(new T[n]) { }
        public Il2CppStructArray(T[] itens) : base(itens) { }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
        public static implicit operator T[](Il2CppStructArray<T> a) => a?._itens;
    }

    public partial class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long n) : base(new T[n]) { }
        public Il2CppReferenceArray(T[] itens) : base(itens) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
        public static implicit operator T[](Il2CppReferenceArray<T> a) => a?._itens;
    }

    public partial class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long n) : base(new string[n]) { }
        public Il2CppStringArray(string[] itens) : base(itens) { }
        public static implicit operator Il2CppStringArray(string[] a) => a == null ? null : new Il2CppStringArray(a);
    }
}

namespace Il2CppInterop.Runtime
{
    public static partial class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
        public static Il2CppSystem.Type From(Type t) => new(t);
    }
}

namespace Il2CppSystem
{
    public partial class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr p) : base(p) { }
    }

    public partial class Type : Object
    {
        public Type(System.Type t) { Tipo = t; }
        public System.Type Tipo { get; }
        public string Name => Tipo.Name;
        public string FullName => Tipo.FullName;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public partial class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> _l = new();
        public List() { }
        /// <summary>
        /// The pointer is ignored and the list starts empty, unlike Il2CppInterop, where this
        /// constructor wraps the existing object at that address.
        /// </summary>
        public List(IntPtr p) { }
        public int Count => _l.Count;
        public T this[int i] { get => _l[i]; set => _l[i] = value; }
        public void Add(T x) => _l.Add(x);
        public bool Remove(T x) => _l.Remove(x);
        public void RemoveAt(int i) => _l.RemoveAt(i);
        public void Insert(int i, T x) => _l.Insert(i, x);
        public int IndexOf(T x) => _l.IndexOf(x);
        public bool Contains(T x) => _l.Contains(x);
        public void Clear() => _l.Clear();
        public T[] ToArray() => _l.ToArray();
        public IEnumerator<T> GetEnumerator() => _l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _l.GetEnumerator();
    }
}
