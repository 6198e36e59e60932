// Stand-in do motor (UnityEngine) para o 001: o que falta de Mathf, do sprite empacotado, da textura de
// desenho, da cena de um objeto, do renderizador de malha e das buscas por tipo do interop.
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum SpritePackingMode { Tight, Rectangle }
    public enum SpritePackingRotation { None = 0, FlipHorizontal = 1, FlipVertical = 2, Rotate180 = 3, Any = 15 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public static partial class Mathf
    {
        public static float Exp(float p) => MathF.Exp(p);
        public static float Round(float f) => MathF.Round(f, MidpointRounding.ToEven);
    }

    public partial class Sprite
    {
        public SpritePackingMode packingMode => SpritePackingMode.Rectangle;
        public SpritePackingRotation packingRotation => SpritePackingRotation.None;
    }

    public partial class RenderTexture
    {
        public RenderTextureFormat format { get; private set; }
        public static RenderTexture GetTemporary(int w, int h, int d, RenderTextureFormat f) => new(w, h, d) { format = f };
    }

    public static partial class Graphics
    {
        /// <summary>Copia os pixels da textura para a textura de desenho, esticando.</summary>
        public static void Blit(Texture de, RenderTexture para)
        {
            if (para == null) return;
            var t = de as Texture2D;
            for (int y = 0; y < para.height; y++)
                for (int x = 0; x < para.width; x++)
                    para._px[y * para.width + x] = t != null ? (Color32)t.GetPixelBilinear((x + 0.5f) / para.width, (y + 0.5f) / para.height) : default;
        }
    }

    public partial class GameObject
    {
        /// <summary>A cena do objeto: no stand-in, todo objeto vivo está na cena aberta, menos um modelo fora de cena.</summary>
        public SceneManagement.Scene scene => transform.root.gameObject.ForaDeCena ? default : SceneManagement.SceneManager.GetActiveScene();
    }

    public partial class MeshRenderer
    {
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public partial class Object
    {
        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool inativos) where T : Object
            => inativos ? Resources.FindObjectsOfTypeAll<T>() : FindObjectsOfType<T>();
    }

    public static partial class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type t)
            => Motor.Laco.Todos(false).Where(o => t.Tipo.IsInstanceOfType(o)).ToArray();
    }

    public partial class Component
    {
        public Il2CppSystem.Type GetIl2CppType() => new(GetType());
    }
}

namespace UnityEngine.Events
{
    public partial class UnityEvent
    {
        /// <summary>Como no interop: uma Action do .NET vira UnityAction.</summary>
        public void AddListener(System.Action a) => AddListener(new UnityAction(a));
    }
}
