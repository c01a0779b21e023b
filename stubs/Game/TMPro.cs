// Stand-in for TextMeshPro (TMPro): a text keeps its text, font and settings, and measures itself
// at about half the font size a character and 1.2 times the size a line.
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Left, Center, Right }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : ScriptableObject { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public string text { get; set; } = "";

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        // Rich-text tags take no room. A width above zero wraps the words at it.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float chr = fontSize * 0.5f, widest = 0f;
            int lines = 0;
            foreach (var line in Regex.Replace(text ?? "", "<[^>]*>", "").Split('\n'))
            {
                int len = 0;
                lines++;
                foreach (var word in line.Split(' '))
                {
                    int next = len == 0 ? word.Length : len + 1 + word.Length;
                    if (width > 0f && len > 0 && next * chr > width)
                    {
                        widest = Math.Max(widest, len * chr);
                        lines++;
                        next = word.Length;
                    }
                    len = next;
                }
                widest = Math.Max(widest, len * chr);
            }
            return new Vector2(widest, lines * fontSize * 1.2f);
        }
    }
}
