// Stand-in for UnityEngine.UI's Text: the string and its font settings kept so a host can print what is on screen; sizes are measured plainly.
using System;
using System.Text;

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";

        public Font font { get; set; }

        public int fontSize { get; set; } = 14;

        public FontStyle fontStyle { get; set; } = FontStyle.Normal;

        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;

        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;

        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;

        public bool supportRichText { get; set; } = true;

        public bool resizeTextForBestFit { get; set; }

        public int resizeTextMinSize { get; set; } = 10;

        public int resizeTextMaxSize { get; set; } = 40;

        /// <summary>
        /// Width is the longest line's character count × fontSize × 0.5, so "Hi\nthere" at size 14
        /// gives 5 × 14 × 0.5 = 35. Unity measures glyphs from the font.
        /// </summary>
        public float preferredWidth => TextMetrics.Width(supportRichText ? TextMetrics.StripTags(text) : text, fontSize);
    }

    internal static class TextMetrics
    {
        internal const float AdvancePerEm = 0.5f;

        internal static string StripTags(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length)
            {
                int close = s[i] == '<' ? s.IndexOf('>', i + 1) : -1;
                if (close > i + 1)
                {
                    i = close + 1;
                    continue;
                }
                sb.Append(s[i]);
                i++;
            }
            return sb.ToString();
        }

        internal static float Width(string plain, float fontSize)
        {
            int widest = 0;
            foreach (string line in (plain ?? "").Split('\n'))
            {
                widest = Math.Max(widest, line.Length);
            }
            return widest * fontSize * AdvancePerEm;
        }

        internal static int Lines(string plain)
        {
            return string.IsNullOrEmpty(plain) ? 0 : plain.Split('\n').Length;
        }
    }
}
