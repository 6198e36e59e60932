// Stand-in do motor (UnityEngine): a câmera não desenha; as conversões entre tela, viewport e mundo
// saem do transform e da projeção dela.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Cameras draw nothing, and Render only counts its calls in Renderizacoes. Screen, viewport
    /// and world conversions come from the transform and the orthographic or perspective
    /// projection.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Camera : Behaviour
    {
        public Camera() { }
        public Camera(IntPtr p) : base(p) { }

        /// <summary>A primeira câmera ativa com a tag MainCamera.</summary>
        public static Camera main => allCameras.FirstOrDefault(c => c.tag == "MainCamera");
        public static Camera[] allCameras => Motor.Laco.Todos(true).OfType<Camera>().Where(c => c.enabled).OrderBy(c => c.depth).ToArray();
        public static int allCamerasCount => allCameras.Length;

        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 3f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.SolidColor;
        public Color backgroundColor { get; set; } = Color.black;
        public RenderTexture targetTexture { get; set; }
        public bool allowMSAA { get; set; } = true;
        public bool allowHDR { get; set; }
        public Rect rect { get; set; } = new(0, 0, 1, 1);
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        /// <summary>
        /// The setter ignores the value, so aspect always follows pixelWidth over pixelHeight
        /// (1920×1080 gives 1.778). Unity keeps an assigned aspect until ResetAspect.
        /// </summary>
        public float aspect { get => (float)pixelWidth / Math.Max(1, pixelHeight); set { } }
        public int Renderizacoes { get; private set; }
        public void Render() => Renderizacoes++;

        // Espaço da câmera: x à direita, y acima, z à frente (a Unity olha para +z).
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float meiaAltura = orthographic ? orthographicSize : v.z * MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((v.x * 2 - 1) * meiaAltura * aspect, (v.y * 2 - 1) * meiaAltura, v.z);
            return transform.position + transform.rotation * local;
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float meiaAltura = orthographic ? orthographicSize : Math.Max(1e-5f, local.z) * MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(local.x / (meiaAltura * aspect) * 0.5f + 0.5f, local.y / meiaAltura * 0.5f + 0.5f, local.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z));
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 ScreenToViewportPoint(Vector3 s) => new(s.x / pixelWidth, s.y / pixelHeight, s.z);
        public Vector3 ViewportToScreenPoint(Vector3 v) => new(v.x * pixelWidth, v.y * pixelHeight, v.z);
    }
}
