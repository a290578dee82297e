// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUIStyle, GUISkin): OnGUI runs once per frame after
// LateUpdate; what it draws is held for the host (StandIn.Platform.GuiLabels) and nothing is shown.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new();
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize;
            alignment = other.alignment;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new() { normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    }

    public static partial class GUI
    {
        internal static readonly List<(Rect rect, string text)> Labels = new();
        internal static readonly List<(Rect rect, Texture texture, Color color)> Textures = new();
        static GUISkin _skin;
        public static GUISkin skin { get => _skin ??= ScriptableObject.CreateInstance<GUISkin>(); set => _skin = value; }
        public static Color color { get; set; } = Color.white;

        public static void Label(Rect position, string text) => Labels.Add((position, text));
        /// <summary>
        /// The style is ignored, so its font size, alignment and colour never reach the recorded
        /// label; Unity draws with the style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Labels.Add((position, text));
        public static void DrawTexture(Rect position, Texture image) => Textures.Add((position, image, color));

        internal static void BeginFrame() { Labels.Clear(); Textures.Clear(); }
        internal static void Reset() { BeginFrame(); _skin = null; color = Color.white; }
    }
}
