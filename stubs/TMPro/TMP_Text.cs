// Stand-in for TextMeshPro (TMPro): text components hold their text, colour and settings; their text info counts
// the characters left once rich-text tags are removed, and GetPreferredValues uses a plain fixed-width metric
// (a character is half the font size wide, a line 1.2 font sizes high). Nothing is drawn.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        static readonly Regex Tag = new Regex(@"<(/?[A-Za-z#][^<>]*|/)>");
        string m_text = "";
        float m_fontSize = 36f;
        Vector4 m_margin;
        int m_maxVisibleCharacters = 99999;
        TMP_TextInfo _textInfo;
        bool _dirty = true;

        public virtual string text { get => m_text; set { m_text = value ?? ""; _dirty = true; } }
        public float fontSize { get => m_fontSize; set { m_fontSize = value; _dirty = true; } }
        public Vector4 margin { get => m_margin; set => m_margin = value; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public int maxVisibleCharacters { get => m_maxVisibleCharacters; set => m_maxVisibleCharacters = value; }
        public float alpha
        {
            get => color.a;
            set { var c = color; c.a = value; color = c; }
        }

        /// <summary>Raised when the text is regenerated (on the frame after a change).</summary>
        public event Action<TMP_TextInfo> OnPreRenderText;

        public TMP_TextInfo textInfo
        {
            get
            {
                if (_textInfo == null || _dirty) _textInfo = Parse(m_text);
                return _textInfo;
            }
        }

        public TMP_TextInfo GetTextInfo(string text) => Parse(text);

        internal void Regenerate()
        {
            _textInfo = Parse(m_text);
            _dirty = false;
            OnPreRenderText?.Invoke(_textInfo);
        }
        internal bool NeedsRegenerate => _dirty;

        TMP_TextInfo Parse(string s) => new TMP_TextInfo(this) { characterCount = Strip(s).Length };
        internal static string Strip(string s) => string.IsNullOrEmpty(s) ? "" : Tag.Replace(s, "");

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float charWidth = m_fontSize * 0.5f, lineHeight = m_fontSize * 1.2f;
            double perLine = width >= float.MaxValue ? double.PositiveInfinity : Math.Max(1, Math.Floor(width / charWidth));
            int lines = 0, longest = 0;
            foreach (var paragraph in Strip(text).Split('\n'))
            {
                // Wraps after a fixed number of characters, splitting words, where TextMeshPro
                // breaks lines at word boundaries using real glyph widths; a 100-wide box at font
                // size 20 (10 per character) holds 10 characters a line.
                lines += Math.Max(1, (int)Math.Ceiling(paragraph.Length / perLine));
                longest = Math.Max(longest, (int)Math.Min(paragraph.Length, perLine));
            }
            return new Vector2(longest * charWidth, lines * lineHeight);
        }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
    public partial class TextMeshPro : TMP_Text { }
}
