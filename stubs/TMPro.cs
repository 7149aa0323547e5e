// Stand-in for TextMesh Pro's UI text, which can't be had here: it keeps its text and settings and
// measures text with a plain estimate; it draws nothing.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public class TextMeshProUGUI : Behaviour
    {
        public string text;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public Color color = Color.white;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;

        // Null when the object was made without a RectTransform.
        public RectTransform rectTransform => transform as RectTransform;

        // Rich-text tags take no room. Each character is half the font size wide; while wrapping, a
        // line wider than `width` (when above 0) breaks into as many lines as it fills. Each line is
        // 1.2 font sizes high. The height given is not a limit.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string plain = Regex.Replace(text ?? "", "<[^>]*>", "");
            if (plain.Length == 0) return new Vector2(0f, 0f);
            bool wrap = width > 0f && (textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace);
            float[] widths = plain.Split('\n').Select(line => line.TrimEnd('\r').Length * fontSize * 0.5f).ToArray();
            int lines = widths.Sum(w => wrap ? Math.Max(1, (int)Math.Ceiling(w / width)) : 1);
            float widest = widths.Max();
            return new Vector2(wrap ? Math.Min(widest, width) : widest, lines * fontSize * 1.2f);
        }
    }
}
