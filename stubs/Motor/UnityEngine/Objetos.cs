// Stand-in do motor (UnityEngine): Object com as regras de nulo da Unity, GameObject, Component,
// Transform com hierarquia e posição no mundo calculada, Behaviour e MonoBehaviour.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public partial class Object : Il2CppObjectBase
    {
        internal bool _destruido;

        public Object() { }
        public Object(IntPtr ponteiro) : base(ponteiro) { }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => (int)Pointer;

        static bool Vivo(Object o) => o is not null && !o._destruido;
        public static implicit operator bool(Object o) => Vivo(o);
        public static bool operator ==(Object a, Object b)
        {
            bool va = Vivo(a), vb = Vivo(b);
            if (!va || !vb) return va == vb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object b && this == b;
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>Some no fim do quadro, como na Unity.</summary>
        public static void Destroy(Object o) { if (Vivo(o)) Motor.Laco.Destruir(o); }
        /// <summary>
        /// The delay t is ignored here, so the object goes at the end of the frame just as with
        /// Destroy(o); Unity waits t seconds before destroying it.
        /// </summary>
        public static void Destroy(Object o, float t) => Destroy(o);
        public static void DestroyImmediate(Object o) { if (Vivo(o)) Motor.Laco.DestruirJa(o); }
        /// <summary>
        /// The flag here always goes on the root of the hierarchy, so passing a child keeps its
        /// whole tree. Unity accepts only root objects or their components, and for a child it only
        /// logs a warning.
        /// </summary>
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go) go.transform.root.gameObject._fica = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
            => Motor.Laco.Todos(true).OfType<T>().ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Motor.Copia.De(original, null);
        public static T Instantiate<T>(T original, Transform pai) where T : Object => (T)Motor.Copia.De(original, pai);
        /// <summary>
        /// noMundo is ignored, so the copy goes under pai as if the argument were absent. In Unity,
        /// false places the copy relative to pai instead of keeping its world position.
        /// </summary>
        public static T Instantiate<T>(T original, Transform pai, bool noMundo) where T : Object => (T)Motor.Copia.De(original, pai);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object
        {
            var c = (T)Motor.Copia.De(original, null);
            var t = (c as GameObject)?.transform ?? (c as Component)?.transform;
            if (t) { t.position = pos; t.rotation = rot; }
            return c;
        }
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> _componentes = new();
        internal bool _ativo = true, _fica;

        public GameObject() : this("New Game Object") { }
        /// <summary>
        /// The pointer is ignored, and a new object named "New Game Object" is created and
        /// registered. In Il2CppInterop, this constructor wraps the existing native object at that
        /// address.
        /// </summary>
        public GameObject(IntPtr ponteiro) : this() { }
        public GameObject(string nome)
        {
            name = nome;
            var t = new Transform { _go = this };
            _componentes.Add(t);
            Motor.Laco.Registrar(this);
        }
        public GameObject(string nome, params Type[] tipos) : this(nome) { foreach (var tp in tipos) AddComponent(tp); }

        public Transform transform => (Transform)_componentes[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _ativo;
        /// <summary>Ativo e em cena: um modelo carregado (ForaDeCena) não está na hierarquia de cena nenhuma.</summary>
        public bool activeInHierarchy => _ativo && (transform.parent == null ? !ForaDeCena : transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool ativo)
        {
            if (_ativo == ativo) return;
            bool antes = activeInHierarchy;
            _ativo = ativo;
            if (antes != activeInHierarchy) Motor.Laco.MudouAtivo(this, activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type tipo)
        {
            // Objetos de interface trocam o Transform por um RectTransform, como na Unity.
            if (typeof(RectTransform).IsAssignableFrom(tipo)) return ParaRect();
            if (typeof(UI.Graphic).IsAssignableFrom(tipo)) ParaRect();
            // Como no interop: o componente nasce pelo construtor (IntPtr).
            var ctor = tipo.GetConstructor(new[] { typeof(IntPtr) });
            var c = (Component)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(tipo));
            c._go = this;
            _componentes.Add(c);
            Motor.Laco.Nasceu(c);
            return c;
        }

        RectTransform ParaRect()
        {
            if (transform is RectTransform r) return r;
            var velho = transform;
            r = new RectTransform { _go = this, localPosition = velho.localPosition, localRotation = velho.localRotation, localScale = velho.localScale };
            var pai = velho.parent;
            int i = velho.GetSiblingIndex();
            foreach (var f in velho._filhos.ToArray()) f.SetParent(r, false);
            velho.SetParent(null, false);
            _componentes[0] = r;
            if (pai != null) { r.SetParent(pai, false); r.SetSiblingIndex(i); }
            return r;
        }

        public T GetComponent<T>() where T : class => _componentes.Where(c => !c._destruido).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => _componentes.FirstOrDefault(c => !c._destruido && t.IsInstanceOfType(c));
        public T[] GetComponents<T>() where T : class => _componentes.Where(c => !c._destruido).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool inativos) where T : class => GetComponentsInChildren<T>(inativos).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool inativos) where T : class
        {
            var lista = new List<T>();
            void Andar(GameObject g)
            {
                if (!inativos && !g.activeInHierarchy) return;
                lista.AddRange(g.GetComponents<T>());
                foreach (var f in g.transform._filhos.ToArray()) Andar(f.gameObject);
            }
            Andar(this);
            return lista.ToArray();
        }
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return null;
        }

        public static GameObject Find(string nome)
            => Motor.Laco.Objetos().FirstOrDefault(g => g.activeInHierarchy && (g.name == nome || Motor.Laco.Caminho(g) == nome.TrimStart('/')));
    }

    public partial class Component : Object
    {
        internal GameObject _go;
        public Component() { }
        public Component(IntPtr ponteiro) : base(ponteiro) { }

        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public override string name { get => _go?.name ?? ""; set { if (_go != null) _go.name = value; } }
        public string tag { get => _go.tag; set => _go.tag = value; }
        public T GetComponent<T>() where T : class => _go.GetComponent<T>();
        public Component GetComponent(Type t) => _go.GetComponent(t);
        public T[] GetComponents<T>() where T : class => _go.GetComponents<T>();
        public T GetComponentInChildren<T>() where T : class => _go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool inativos) where T : class => _go.GetComponentInChildren<T>(inativos);
        public T[] GetComponentsInChildren<T>() where T : class => _go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool inativos) where T : class => _go.GetComponentsInChildren<T>(inativos);
        public T GetComponentInParent<T>() where T : class => _go.GetComponentInParent<T>();
    }

    public partial class Behaviour : Component
    {
        bool _ligado = true;
        public Behaviour() { }
        public Behaviour(IntPtr ponteiro) : base(ponteiro) { }
        public bool enabled
        {
            get => _ligado;
            set { if (_ligado == value) return; _ligado = value; Motor.Laco.MudouLigado(this); }
        }
        public bool isActiveAndEnabled => _ligado && _go != null && _go.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ponteiro) : base(ponteiro) { }

        public Coroutine StartCoroutine(System.Collections.IEnumerator rotina) => Motor.Laco.Comecar(this, rotina);
        public void StopCoroutine(Coroutine c) => Motor.Laco.Parar(c);
        public void StopAllCoroutines() => Motor.Laco.PararTodas(this);
    }

    /// <summary>Uma rotina em andamento.</summary>
    public sealed partial class Coroutine
    {
        internal MonoBehaviour Dono;
        internal System.Collections.IEnumerator Rotina;
        internal float Ate;
        internal bool Acabou;
    }

    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float Segundos;
        public WaitForSeconds(float s) { Segundos = s; }
    }

    public static partial class Time
    {
        public static float deltaTime { get; internal set; } = 1f / 60f;
        /// <summary>
        /// Here this always equals deltaTime, as unscaledTime equals time. In Unity the scaled and
        /// unscaled values differ whenever timeScale is not 1.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        /// <summary>
        /// The default here is 1/60, while Unity's default fixed timestep is 0.02 seconds.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        /// <summary>
        /// This just returns time here. Unity counts real seconds since startup, independent of
        /// frames and timeScale.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }
}
