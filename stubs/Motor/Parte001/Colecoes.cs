// Stand-in do interop (Il2CppSystem.Collections.Generic): o dicionário é um dicionário comum.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppSystem.Collections.Generic
{
    public partial class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        readonly System.Collections.Generic.Dictionary<TKey, TValue> _d = new();
        public int Count => _d.Count;
        public TValue this[TKey k] { get => _d[k]; set => _d[k] = value; }
        public bool TryGetValue(TKey k, out TValue v) => _d.TryGetValue(k, out v);
        public bool ContainsKey(TKey k) => _d.ContainsKey(k);
        public void Add(TKey k, TValue v) => _d.Add(k, v);
        public bool Remove(TKey k) => _d.Remove(k);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _d.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _d.GetEnumerator();
    }
}
