// Stand-in for Unity's GUI styles (UnityEngine.GUIStyle, GUIStyleState, GUISkin, TextAnchor,
// FontStyle, TextClipping). Text is not rendered, so sizes are estimated from the font size.
using System;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }

    public enum FontStyle { Normal, Bold }

    public enum TextClipping { Overflow, Clip }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;

        internal GUIStyleState Copy() { return new GUIStyleState { background = background, textColor = textColor }; }
    }

    public sealed class GUIStyle
    {
        // The size a style with no font size of its own is measured at.
        private const float DefaultFontSize = 14f;

        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public Font font;
        public bool wordWrap, richText;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();
        public TextClipping clipping;
        public TextAnchor alignment;
        public float fixedWidth, fixedHeight;

        public static GUIStyle none { get; } = new GUIStyle();

        public GUIStyle() { }

        // A full copy: changing the new style leaves the other as it was.
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; font = other.font;
            wordWrap = other.wordWrap; richText = other.richText;
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border);
            clipping = other.clipping; alignment = other.alignment;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }

        private static RectOffset Copy(RectOffset o) { return new RectOffset(o.left, o.right, o.top, o.bottom); }

        // About half the font size a character, 1.25 times it a line.
        private float CharWidth => 0.5f * (fontSize > 0 ? fontSize : DefaultFontSize);
        private float LineHeight => 1.25f * (fontSize > 0 ? fontSize : DefaultFontSize);

        private static string[] Lines(GUIContent content) { return (content?.text ?? "").Split('\n'); }

        // One line per line break; no word wrapping.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Lines(content);
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * CharWidth + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }

        // With wordWrap, lines wrap at word gaps to fit the width.
        public float CalcHeight(GUIContent content, float width)
        {
            string[] lines = Lines(content);
            int count = lines.Length;
            if (wordWrap)
            {
                int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
                count = 0;
                foreach (string line in lines) count += Wrapped(line, perLine);
            }
            return count * LineHeight + padding.vertical;
        }

        // Greedy: each word goes on the current line if it fits, else starts the next; a word longer
        // than a whole line is broken across lines.
        private static int Wrapped(string line, int perLine)
        {
            int count = 1, used = 0;
            foreach (string word in line.Split(' '))
            {
                int len = word.Length;
                if (used > 0 && used + 1 + len <= perLine) { used += 1 + len; continue; }
                if (used > 0) count++;
                for (; len > perLine; len -= perLine) count++;
                used = len;
            }
            return count;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { fontSize = 14, normal = { textColor = Color.white } };
        public GUIStyle verticalScrollbar = new GUIStyle { fixedWidth = 10f };
    }
}
