// Stand-in for the Unity engine's static services: Time, Debug, Input, KeyCode, Application,
// Screen, LayerMask, Resources. Time and pressed keys are driven by StandInEngine. Not the real engine.
using System;
using System.Linq;

namespace UnityEngine
{
    public static partial class Time
    {
        /// <summary>
        /// These are plain writable fields in this stub; in Unity they are read-only properties
        /// that the engine updates each frame, except timeScale.
        /// </summary>
        public static float time;
        public static float deltaTime = 0.02f;
        public static float unscaledTime;
        public static float unscaledDeltaTime = 0.02f;
        public static float timeScale = 1f;
        public static int frameCount;
        public static float realtimeSinceStartup;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        /// <summary>Every line the engine would print to its log, for hosts that show it.</summary>
        public static event Action<LogType, string> Logged;
        private static void Write(LogType type, object message)
        {
            var text = message?.ToString() ?? "Null";
            if (Logged != null) Logged(type, text); else System.Console.WriteLine($"[{type}] {text}");
        }
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context argument is ignored in this stub; Unity uses it to link the log entry to
        /// that object in the editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception ex) => Write(LogType.Exception, ex);
    }

    public static partial class Input
    {
        public static bool GetKey(KeyCode key) => StandInEngine.Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => StandInEngine.Down.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11,
        JoystickButton12, JoystickButton13, JoystickButton14, JoystickButton15,
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, WindowsServer = 45, LinuxServer = 47 }

    public static partial class Application
    {
        public static bool isBatchMode;
        public static bool isFocused = true;
        /// <summary>
        /// These are fixed values here; Unity instead reads the version from player settings,
        /// points streamingAssetsPath at a StreamingAssets folder under the data path, and reports
        /// the platform it is running on.
        /// </summary>
        public static string version = "0.0.0";
        public static string streamingAssetsPath = AppContext.BaseDirectory;
        public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
    }

    public static partial class Screen
    {
        /// <summary>
        /// This is a fixed size here; Unity reports the current window resolution.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }


    public partial struct LayerMask
    {
        private static readonly string[] _names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "", "", "smoke", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "Hidden" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) { var i = Array.IndexOf(_names, name); return name == "" ? -1 : i; }
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => StandInEngine.FindAll<T>(true);
    }
}
