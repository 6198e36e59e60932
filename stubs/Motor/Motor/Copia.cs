// Instantiate do stand-in: copia a árvore de objetos com os campos dos seus componentes; referências
// para dentro da árvore passam a apontar para as cópias, como na Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Motor
{
    public static class Copia
    {
        public static Object De(Object original, Transform pai)
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null) return Clonar(original);
            var mapa = new Dictionary<object, object>();
            var novo = CopiarArvore(go, mapa);
            novo.transform.SetParent(pai, false);
            foreach (var (velho, copia) in mapa)
                if (velho is Component c && c is not Transform) CopiarCampos(c, (Component)copia, mapa);
            foreach (var copia in mapa.Values)
                if (copia is Component c && c is not Transform && c.gameObject.activeInHierarchy) Laco.Nasceu(c);
            return original is GameObject ? novo : (Object)mapa[original];
        }

        static GameObject CopiarArvore(GameObject g, Dictionary<object, object> mapa)
        {
            var n = new GameObject(g.name + (mapa.Count == 0 ? "(Clone)" : "")) { layer = g.layer, hideFlags = g.hideFlags, tag = g.tag };
            n._ativo = g._ativo;
            // Um RectTransform continua RectTransform na cópia, com o seu retângulo.
            if (g.transform is RectTransform r0)
            {
                var r1 = (RectTransform)n.AddComponent(typeof(RectTransform));
                r1.sizeDelta = r0.sizeDelta; r1.pivot = r0.pivot; r1.anchorMin = r0.anchorMin; r1.anchorMax = r0.anchorMax;
            }
            mapa[g] = n; mapa[g.transform] = n.transform;
            n.transform.localPosition = g.transform.localPosition;
            n.transform.localRotation = g.transform.localRotation;
            n.transform.localScale = g.transform.localScale;
            foreach (var c in g._componentes)
            {
                if (c is Transform || c._destruido) continue;
                var ctor = c.GetType().GetConstructor(new[] { typeof(IntPtr) });
                var nc = (Component)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(c.GetType()));
                nc._go = n; n._componentes.Add(nc);
                mapa[c] = nc;
            }
            foreach (var f in g.transform._filhos)
                CopiarArvore(f.gameObject, mapa).transform.SetParent(n.transform, false);
            return n;
        }

        static void CopiarCampos(object de, object para, Dictionary<object, object> mapa)
        {
            for (var t = de.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(para, Trocar(f.GetValue(de), mapa));
        }

        static object Trocar(object v, Dictionary<object, object> mapa)
        {
            if (v == null) return null;
            if (mapa.TryGetValue(v, out var n)) return n;
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                for (int i = 0; i < c.Length; i++) c.SetValue(Trocar(a.GetValue(i), mapa), i);
                return c;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var c = (IList)Activator.CreateInstance(v.GetType());
                foreach (var x in l) c.Add(Trocar(x, mapa));
                return c;
            }
            return v;
        }

        /// <summary>Objetos que não são da cena (material, textura...): cópia dos campos.</summary>
        static Object Clonar(Object o)
        {
            var m = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            var c = (Object)m.Invoke(o, null);
            typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)
                .GetField("_ponteiro", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(c, new Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase().Pointer);
            c.name = o.name + "(Clone)";
            return c;
        }
    }
}
