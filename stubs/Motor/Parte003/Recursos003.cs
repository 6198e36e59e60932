// Stand-in do motor (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement) e do jogo
// (Innersloth.Assets.AddressableAsset): os recursos endereçáveis. O anfitrião registra cada recurso sob
// uma chave; carregar acaba na hora com o recurso registrado, ou falha se a chave não tem nenhum.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public partial struct AsyncOperationHandle<TObject>
    {
        internal bool _valido;
        public TObject Result { get; internal set; }
        public AsyncOperationStatus Status { get; internal set; }
        public bool IsDone => _valido;
        public bool IsValid() => _valido;
        public float PercentComplete => _valido ? 1f : 0f;
    }
}

namespace UnityEngine.AddressableAssets
{
    public partial class AssetReference
    {
        public AssetReference() { }
        public AssetReference(string chave) { RuntimeKey = chave; }
        public object RuntimeKey { get; set; }
    }

    public static partial class Addressables
    {
        /// <summary>Os recursos que o anfitrião deixou à mão, por chave.</summary>
        public static readonly Dictionary<object, Object> Registro = new();
        public static int Soltos { get; private set; }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object chave) where T : Object
        {
            var h = new AsyncOperationHandle<T> { _valido = true };
            if (chave != null && Registro.TryGetValue(chave, out var o) && o is T t) { h.Result = t; h.Status = AsyncOperationStatus.Succeeded; }
            else h.Status = AsyncOperationStatus.Failed;
            return h;
        }

        public static void Release<T>(AsyncOperationHandle<T> h) => Soltos++;
    }
}

namespace Innersloth.Assets
{
    /// <summary>Um recurso endereçável carregado sob pedido: LoadAsync chama o fim na hora.</summary>
    public partial class AddressableAsset<T> : UnityEngine.ScriptableObject where T : UnityEngine.Object
    {
        public AddressableAsset() { }
        public AddressableAsset(IntPtr p) : base(p) { }
        public T Recurso;
        bool _carregado;
        public T GetAsset() => _carregado ? Recurso : null;
        public void LoadAsync(Il2CppSystem.Action fim, Il2CppSystem.Action erro, Il2CppSystem.Action cancelado)
        {
            _carregado = Recurso != null;
            if (_carregado) fim?.Invoke(); else erro?.Invoke();
        }
        public void Unload() => _carregado = false;
    }
}
