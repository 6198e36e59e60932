// Stand-in do motor (UnityEngine): Resources, LayerMask, Debug, cenas, eventos e o botão da interface.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        /// <summary>Todos os objetos vivos do tipo, ativos ou não.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Motor.Laco.Todos(false).OfType<T>().ToArray();
    }

    public partial struct LayerMask
    {
        /// <summary>As camadas com nome, como no projeto do jogo.</summary>
        public static readonly string[] Nomes = new string[32];
        static LayerMask()
        {
            string[] n = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Players", "Ship",
                           "Shadow", "Objects", "ShortObjects", "IlluminatedBlocking", "Ghost", "UICollider", "DrawShadows",
                           "KeyMapper", "MusicTriggers", "Notifications" };
            Array.Copy(n, Nomes, n.Length);
        }
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        public static int NameToLayer(string nome) => Array.IndexOf(Nomes, nome) is var i && i >= 0 && nome.Length > 0 ? i : -1;
        public static string LayerToName(int camada) => camada >= 0 && camada < 32 ? Nomes[camada] ?? "" : "";
        public static int GetMask(params string[] nomes) => nomes.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public static partial class Debug
    {
        public static void Log(object o) => System.Console.WriteLine(o);
        public static void LogWarning(object o) => System.Console.WriteLine(o);
        public static void LogError(object o) => System.Console.Error.WriteLine(o);
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool IsValid() => name != null;
    }

    public enum LoadSceneMode { Single, Additive }

    public static partial class SceneManager
    {
        /// <summary>
        /// The active scene starts as a fixed scene with buildIndex 0, and scenes loaded later keep
        /// buildIndex 0 as well. Unity instead reports the scene actually loaded, with its index
        /// from the build settings.
        /// </summary>
        static Scene _ativa = new() { name = "MainMenu" };
        public static Scene GetActiveScene() => _ativa;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>Troca de cena: some o que não ficou com DontDestroyOnLoad, e quem ouve sceneLoaded é avisado.</summary>
        public static void LoadScene(string nome)
        {
            // Here the swap and the sceneLoaded callback both happen inside this call. Unity's
            // LoadScene only completes the load on the next frame.
            Motor.Laco.TrocarDeCena();
            _ativa = new Scene { name = nome };
            sceneLoaded?.Invoke(_ativa, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Events
{
    // No interop os delegados do Il2Cpp são classes feitas de um System.Action (por isso o (Action) nos plug-ins).
    public partial class UnityAction : Il2CppSystem.Object
    {
        readonly System.Action _a;
        public UnityAction(System.Action a) { _a = a; }
        public void Invoke() => _a?.Invoke();
        public static implicit operator UnityAction(System.Action a) => a == null ? null : new UnityAction(a);
        public override bool Equals(object o) => o is UnityAction u && Equals(u._a, _a);
        public override int GetHashCode() => _a?.GetHashCode() ?? 0;
    }
    public partial class UnityAction<T0> : Il2CppSystem.Object
    {
        readonly System.Action<T0> _a;
        public UnityAction(System.Action<T0> a) { _a = a; }
        public void Invoke(T0 v) => _a?.Invoke(v);
        public static implicit operator UnityAction<T0>(System.Action<T0> a) => a == null ? null : new UnityAction<T0>(a);
        public override bool Equals(object o) => o is UnityAction<T0> u && Equals(u._a, _a);
        public override int GetHashCode() => _a?.GetHashCode() ?? 0;
    }

    public partial class UnityEventBase { }

    public partial class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _ouvintes = new();
        public void AddListener(UnityAction a) => _ouvintes.Add(a);
        public void RemoveListener(UnityAction a) => _ouvintes.Remove(a);
        public void RemoveAllListeners() => _ouvintes.Clear();
        public int Ouvintes => _ouvintes.Count;
        public void Invoke() { foreach (var a in _ouvintes.ToArray()) a.Invoke(); }
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> _ouvintes = new();
        public void AddListener(UnityAction<T0> a) => _ouvintes.Add(a);
        public void RemoveListener(UnityAction<T0> a) => _ouvintes.Remove(a);
        public void RemoveAllListeners() => _ouvintes.Clear();
        public void Invoke(T0 v) { foreach (var a in _ouvintes.ToArray()) a.Invoke(v); }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
        public UIBehaviour() { }
        public UIBehaviour(IntPtr p) : base(p) { }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : EventSystems.UIBehaviour
    {
        public Graphic() { }
        public Graphic(IntPtr p) : base(p) { }
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class MaskableGraphic : Graphic
    {
        public MaskableGraphic() { }
        public MaskableGraphic(IntPtr p) : base(p) { }
    }

    public partial class Selectable : EventSystems.UIBehaviour
    {
        public Selectable() { }
        public Selectable(IntPtr p) : base(p) { }
        public bool interactable { get; set; } = true;
    }

    public partial class Button : Selectable
    {
        public Button() { }
        public Button(IntPtr p) : base(p) { }
        public partial class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }
}

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public RectTransform() { }
        public RectTransform(IntPtr p) : base(p) { }
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        /// <summary>
        /// The rectangle comes from sizeDelta and pivot alone. Unity also widens it by the parent's
        /// size times anchorMax minus anchorMin, so stretched anchors give a different rect here.
        /// With size 100×100 and pivot 0.5, this gives (-50, -50, 100, 100).
        /// </summary>
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
        public void SetSizeWithCurrentAnchors(int eixo, float tamanho) => sizeDelta = eixo == 0 ? new(tamanho, sizeDelta.y) : new(sizeDelta.x, tamanho);
    }
}
