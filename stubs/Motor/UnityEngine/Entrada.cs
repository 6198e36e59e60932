// Stand-in do motor (UnityEngine): Input, KeyCode, Touch, Screen, Application, Cursor. O estado da
// entrada é posto pelo anfitrião entre os quadros (Motor.Entrada).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public partial struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
        public int tapCount { get; set; }
    }

    public static partial class Input
    {
        public static bool GetKey(KeyCode k) => Motor.Entrada.Seguradas.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Motor.Entrada.Descidas.Contains(k);
        public static bool GetKeyUp(KeyCode k) => Motor.Entrada.Subidas.Contains(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => GetKeyUp(KeyCode.Mouse0 + b);
        public static bool anyKey => Motor.Entrada.Seguradas.Count > 0;
        public static bool anyKeyDown => Motor.Entrada.Descidas.Count > 0;
        public static Vector3 mousePosition => Motor.Entrada.Mouse;
        public static Vector2 mouseScrollDelta => Motor.Entrada.Rolagem;
        /// <summary>
        /// GetAxis returns the same instant value as GetAxisRaw, for example 1 the moment D is
        /// held. Unity's GetAxis eases keyboard axes toward their target over several frames.
        /// </summary>
        public static float GetAxis(string eixo) => Motor.Entrada.Eixo(eixo);
        public static float GetAxisRaw(string eixo) => Motor.Entrada.Eixo(eixo);
        public static int touchCount => Motor.Entrada.Toques.Count;
        public static Touch GetTouch(int i) => Motor.Entrada.Toques[i];
        public static Touch[] touches => Motor.Entrada.Toques.ToArray();
        public static bool touchSupported => Application.isMobilePlatform;
        public static bool multiTouchEnabled { get; set; } = true;
        /// <summary>
        /// Always empty in this stub, whereas Unity returns the characters typed during the frame.
        /// </summary>
        public static string inputString => "";
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13 }

    public static partial class Application
    {
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static bool isFocused { get; set; } = true;
        public static int targetFrameRate { get; set; } = 60;
        public static string version => "2026.12.0";
        public static string unityVersion => "2022.3.44f1";
        public static string persistentDataPath => Path.Combine(BepInEx.Paths.GameRootPath, "dados");
        public static string dataPath => Path.Combine(BepInEx.Paths.GameRootPath, "Jogo_Data");
        /// <summary>Os endereços abertos (o stand-in não tem navegador).</summary>
        public static readonly List<string> Abertos = new();
        /// <summary>
        /// URLs are only recorded in Abertos and nothing is opened, unlike Unity.
        /// </summary>
        public static void OpenURL(string url) => Abertos.Add(url);
        /// <summary>
        /// Does nothing, while a Unity player closes the application.
        /// </summary>
        public static void Quit() { }
    }

    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        /// <summary>
        /// dpi is fixed at 96 and safeArea always spans the full screen, while Unity reports the
        /// device's own values.
        /// </summary>
        public static float dpi => 96f;
        public static Rect safeArea => new(0, 0, width, height);
        public static bool fullScreen { get; set; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}

namespace Motor
{
    using UnityEngine;

    /// <summary>O estado da entrada que o anfitrião põe entre os quadros.</summary>
    public static class Entrada
    {
        public static readonly HashSet<KeyCode> Seguradas = new(), Descidas = new(), Subidas = new();
        static readonly HashSet<KeyCode> _soltarDepois = new();
        public static Vector3 Mouse;
        public static Vector2 Rolagem;
        public static readonly List<Touch> Toques = new();
        public static readonly Dictionary<string, float> Eixos = new();

        public static void Segurar(KeyCode k) { if (Seguradas.Add(k)) Descidas.Add(k); }
        public static void Soltar(KeyCode k) { if (Seguradas.Remove(k)) Subidas.Add(k); }
        /// <summary>Aperta neste quadro e solta no próximo.</summary>
        public static void Tocar(KeyCode k) { Segurar(k); _soltarDepois.Add(k); }

        /// <summary>Os eixos "Horizontal"/"Vertical" seguem WASD e as setas, como na configuração padrão.</summary>
        public static float Eixo(string nome)
        {
            if (Eixos.TryGetValue(nome, out var v)) return v;
            bool S(KeyCode a, KeyCode b) => Seguradas.Contains(a) || Seguradas.Contains(b);
            return nome switch
            {
                "Horizontal" => (S(KeyCode.D, KeyCode.RightArrow) ? 1 : 0) - (S(KeyCode.A, KeyCode.LeftArrow) ? 1 : 0),
                "Vertical" => (S(KeyCode.W, KeyCode.UpArrow) ? 1 : 0) - (S(KeyCode.S, KeyCode.DownArrow) ? 1 : 0),
                _ => 0f,
            };
        }

        /// <summary>Fim do quadro: as descidas e subidas valem um quadro só.</summary>
        internal static void FimDoQuadro()
        {
            Descidas.Clear(); Subidas.Clear(); Rolagem = Vector2.zero;
            foreach (var k in _soltarDepois) Soltar(k);
            _soltarDepois.Clear();
        }
    }
}
