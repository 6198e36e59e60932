// Stand-in do motor (UnityEngine.Rendering e o que desenha em 3D), para o 002: enums de desenho,
// MaterialPropertyBlock (guarda os valores), pesos de osso e a malha com esqueleto (guarda os dados).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum StencilOp { Keep, Zero, Replace, IncrementSaturate, DecrementSaturate, Invert, IncrementWrap, DecrementWrap }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    /// <summary>Valores por objeto que vão por cima do material; só guardados.</summary>
    public sealed partial class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> _v = new();
        public void Clear() => _v.Clear();
        public bool isEmpty => _v.Count == 0;
        public void SetColor(int id, Color c) => _v[id] = c;
        public void SetColor(string n, Color c) => SetColor(Shader.PropertyToID(n), c);
        public Color GetColor(int id) => _v.TryGetValue(id, out var o) && o is Color c ? c : default;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public bool HasColor(int id) => _v.TryGetValue(id, out var o) && o is Color;
        public void SetFloat(int id, float f) => _v[id] = f;
        public void SetFloat(string n, float f) => SetFloat(Shader.PropertyToID(n), f);
        public float GetFloat(int id) => _v.TryGetValue(id, out var o) && o is float f ? f : 0f;
    }

    public partial struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }
}

namespace UnityEngine
{
    /// <summary>Malha com esqueleto: guarda a malha, os ossos e a raiz; não deforma nada.</summary>
    public partial class SkinnedMeshRenderer : Renderer
    {
        public SkinnedMeshRenderer() { }
        public SkinnedMeshRenderer(IntPtr p) : base(p) { }
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        protected override Bounds LimitesLocais() => sharedMesh?.bounds ?? default;
    }
}
