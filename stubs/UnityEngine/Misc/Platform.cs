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
    public enum RuntimePlatform { WindowsPlayer, IPhonePlayer, Android }

    public enum SystemLanguage { Czech = 7, English = 10, German = 15, Unknown = 42 }

    public enum DeviceType { Unknown, Handheld, Console, Desktop }

    public static partial class Application
    {
        internal static readonly List<string> OpenedUrls = new();
        static readonly string _root = Path.Combine(Path.GetTempPath(), "galbelia-standin");

        public static RuntimePlatform platform { get; internal set; } = RuntimePlatform.WindowsPlayer;
        public static bool isMobilePlatform { get; internal set; }
        /// <summary>
        /// Always true here; in the Unity editor outside Play mode it is false.
        /// </summary>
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
        /// <summary>
        /// Only the clamped index is stored: no setting such as shadowDistance changes, and
        /// applyExpensiveChanges is ignored, while Unity applies the settings of the chosen level.
        /// </summary>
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
        Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        LeftBracket, RightBracket, BackQuote,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null }
}

namespace UnityEngine.Assertions
{
    internal static class NamespaceAnchor { }
}

namespace UnityEngine.UIElements
{
    internal static class NamespaceAnchor { }
}
