// Stand-in for UnityEngine's platform services: the rest of Application (data paths in a temp folder, platform,
// frame rate, OpenURL recorded for the host), SystemInfo and QualitySettings (fixed, plausible values), KeyCode and
// TextAsset. Nothing leaves the process: a URL is only recorded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17,
    }

    public enum SystemLanguage { Czech = 7, English = 10, German = 15, Unknown = 42 }

    public enum DeviceType { Unknown, Handheld, Console, Desktop }

    public static partial class Application
    {
        internal static readonly List<string> OpenedUrls = new();
        static readonly string _root = Path.Combine(Path.GetTempPath(), "galbelia-standin");

        public static RuntimePlatform platform { get; internal set; } = RuntimePlatform.WindowsPlayer;
        public static bool isMobilePlatform { get; internal set; }
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
        public static string unityVersion => "6000.0.40f1";
        public static string persistentDataPath => Folder("persistent");
        public static string streamingAssetsPath => Folder("StreamingAssets");
        static string Folder(string name)
        {
            var path = Path.Combine(_root, name);
            Directory.CreateDirectory(path);
            return path;
        }
        public static void OpenURL(string url) => OpenedUrls.Add(url);
        public static void Quit() => Debug.Log("Application.Quit");
    }

    public static partial class SystemInfo
    {
        public static int systemMemorySize => 16384;
        public static string deviceModel => "Stand-in PC";
        public static DeviceType deviceType => DeviceType.Desktop;
        public static string processorType => "Stand-in CPU";
        public static int processorCount => Environment.ProcessorCount;
        public static int processorFrequency => 3000;
        public static string graphicsDeviceName => "Stand-in GPU";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static int graphicsMemorySize => 4096;
    }

    public static partial class QualitySettings
    {
        static int _level = 2;
        public static string[] names => new[] { "Low", "Medium", "High" };
        public static float shadowDistance { get; set; } = 50f;
        public static int GetQualityLevel() => _level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => _level = Mathf.Clamp(index, 0, names.Length - 1);
    }

    public class TextAsset : Object
    {
        readonly byte[] _bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { _bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        public string text => Encoding.UTF8.GetString(_bytes);
        public override string ToString() => text;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}

namespace UnityEngine.Assertions
{
    internal static class NamespaceAnchor { }
}

namespace UnityEngine.UIElements
{
    internal static class NamespaceAnchor { }
}
