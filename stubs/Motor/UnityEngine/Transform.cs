// Stand-in do motor (UnityEngine): Transform com hierarquia; posição, rotação e escala no mundo
// calculadas pela cadeia de pais.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component
    {
        internal readonly List<Transform> _filhos = new();
        Transform _pai;

        public Transform() { }
        public Transform(IntPtr ponteiro) : base(ponteiro) { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Transform parent { get => _pai; set => SetParent(value); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool ficaNoMundo)
        {
            if (p == this) return;
            var pos = position; var rot = rotation; var esc = lossyScale;
            _pai?._filhos.Remove(this);
            _pai = p;
            p?._filhos.Add(this);
            if (ficaNoMundo)
            {
                position = pos; rotation = rot;
                var pe = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(esc.x, pe.x), Div(esc.y, pe.y), Div(esc.z, pe.z));
            }
        }
        static float Div(float a, float b) => b != 0 ? a / b : a;

        public Transform root { get { var t = this; while (t._pai != null) t = t._pai; return t; } }
        public int childCount => _filhos.Count;
        public Transform GetChild(int i) => _filhos[i];
        public int GetSiblingIndex() => _pai != null ? _pai._filhos.IndexOf(this) : 0;
        public void SetSiblingIndex(int i) { if (_pai == null) return; _pai._filhos.Remove(this); _pai._filhos.Insert(Math.Clamp(i, 0, _pai._filhos.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._pai) if (t == p) return true; return false; }

        /// <summary>Procura o filho pelo nome, ou por um caminho "a/b/c".</summary>
        public Transform Find(string caminho)
        {
            var t = this;
            foreach (var parte in caminho.Split('/'))
            {
                Transform achou = null;
                foreach (var f in t._filhos) if (f.name == parte) { achou = f; break; }
                if (achou == null) return null;
                t = achou;
            }
            return t;
        }

        public Vector3 position
        {
            get => _pai != null ? _pai.TransformPoint(localPosition) : localPosition;
            set => localPosition = _pai != null ? _pai.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => _pai != null ? _pai.rotation * localRotation : localRotation;
            set => localRotation = _pai != null ? Quaternion.Inverse(_pai.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _pai != null ? Vector3.Scale(_pai.lossyScale, localScale) : localScale;

        public Vector3 right { get => rotation * Vector3.right; set => rotation = DeAte(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = DeAte(Vector3.up, value); }
        /// <summary>
        /// forward has only a getter here, while in Unity it can also be assigned to turn the
        /// transform toward the given direction.
        /// </summary>
        public Vector3 forward => rotation * Vector3.forward;
        static Quaternion DeAte(Vector3 de, Vector3 para)
        {
            para = para.normalized;
            var eixo = Vector3.Cross(de, para);
            float ang = MathF.Atan2(eixo.magnitude, Vector3.Dot(de, para)) * Mathf.Rad2Deg;
            return eixo.sqrMagnitude < 1e-12f ? (ang > 90 ? Quaternion.AngleAxis(180, Vector3.forward) : Quaternion.identity) : Quaternion.AngleAxis(ang, eixo);
        }

        /// <summary>Local → mundo, subindo pelos pais.</summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _pai != null ? _pai.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_pai != null) p = _pai.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        public Vector3 TransformDirection(Vector3 v) => rotation * v;
        public Vector3 InverseTransformDirection(Vector3 v) => Quaternion.Inverse(rotation) * v;
        public void Translate(Vector3 d) => position += rotation * d;
        public void Rotate(Vector3 graus) => localRotation *= Quaternion.Euler(graus);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
    }
}
