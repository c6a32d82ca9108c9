// Stand-in for Unity's automatic layout (UnityEngine.GUILayout, GUILayoutUtility, GUILayoutOption).
// The layout pass records what each call asks for; at the end of an area (or of the pass) the
// entries are given rectangles, and the next passes of the frame, making the same calls, get those
// rectangles back in call order.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, ExpandWidth, ExpandHeight }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(GUILayoutOption.Kind.Width, width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(GUILayoutOption.Kind.Height, height); }
        public static GUILayoutOption MinWidth(float minWidth) { return new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f); }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            GUI.Label(GUILayoutUtility.Next(LayoutKind.Label, 0f, 0f, options, style, content).Rect, content, style);
        }

        public static void Space(float pixels) { GUILayoutUtility.Next(LayoutKind.Space, pixels, pixels, null); }
        public static void FlexibleSpace() { GUILayoutUtility.Next(LayoutKind.Flexible, 0f, 0f, null); }

        public static void BeginHorizontal() { GUILayoutUtility.Open(GUILayoutUtility.Next(LayoutKind.Horizontal, 0f, 0f, null)); }
        public static void EndHorizontal() { GUILayoutUtility.Close(LayoutKind.Horizontal); }
        public static void BeginVertical() { GUILayoutUtility.Open(GUILayoutUtility.Next(LayoutKind.Vertical, 0f, 0f, null)); }
        public static void EndVertical() { GUILayoutUtility.Close(LayoutKind.Vertical); }

        // An area is placed where it is told; its contents are a vertical group of its size.
        public static void BeginArea(Rect screenRect)
        {
            LayoutEntry area = GUILayoutUtility.Next(LayoutKind.Area, 0f, 0f, null);
            if (GUILayoutUtility.InLayout) area.Rect = screenRect;
            GUILayoutUtility.Open(area);
            GUIUtility.Push(screenRect, Vector2.zero);
        }

        public static void EndArea()
        {
            LayoutEntry area = GUILayoutUtility.Close(LayoutKind.Area);
            GUIUtility.Pop();
            if (GUILayoutUtility.InLayout && area != null) GUILayoutUtility.Resolve(area.Inner, area.Rect.width, area.Rect.height);
        }

        // A scroll view is one entry in its group; its contents are a vertical group at the view's
        // width, moved up by the scroll position and clipped to the view.
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
        {
            LayoutEntry view = GUILayoutUtility.Next(LayoutKind.Scroll, 0f, 0f, options);
            GUILayoutUtility.Open(view);
            if (!GUILayoutUtility.InLayout)
            {
                // The view cannot scroll past its contents.
                float maxX = Math.Max(0f, view.Inner.Rect.width - view.Rect.width), maxY = Math.Max(0f, view.ContentHeight - view.Rect.height);
                scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, maxX), Mathf.Clamp(scrollPosition.y, 0f, maxY));
            }
            GUIUtility.Push(view.Rect, scrollPosition);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            GUILayoutUtility.Close(LayoutKind.Scroll);
            GUIUtility.Pop();
        }
    }

    internal enum LayoutKind { Leaf, Label, Space, Flexible, Horizontal, Vertical, Scroll, Area }

    // One call's share of the layout. Rect is in the coordinates of the area or scroll view it is in.
    internal sealed class LayoutEntry
    {
        public readonly LayoutKind Kind;
        public float MinWidth, MinHeight, FixedWidth = -1f, FixedHeight = -1f;
        public bool ExpandWidth, ExpandHeight;
        public GUIStyle Style;
        public GUIContent Content;
        public RectOffset Margin;
        public readonly List<LayoutEntry> Kids = new List<LayoutEntry>();
        public LayoutEntry Inner;       // an area's or scroll view's contents
        public float Height, ContentHeight;
        public Rect Rect;

        public LayoutEntry(LayoutKind kind)
        {
            Kind = kind;
            if (kind == LayoutKind.Area || kind == LayoutKind.Scroll) Inner = new LayoutEntry(LayoutKind.Vertical);
        }

        public LayoutEntry Container => Inner ?? this;
        public float MarginX => Margin == null ? 0f : Margin.horizontal;
        public float MarginY => Margin == null ? 0f : Margin.vertical;
    }

    public static class GUILayoutUtility
    {
        internal static bool InLayout;
        private static List<LayoutEntry> entries = new List<LayoutEntry>();     // the layout pass's, in call order
        private static int cursor;
        private static LayoutEntry root, last;
        private static readonly Stack<LayoutEntry> open = new Stack<LayoutEntry>();

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) { return Next(LayoutKind.Leaf, width, height, options).Rect; }

        // After an End call, the group or scroll view just closed.
        public static Rect GetLastRect() { return last == null ? default : last.Rect; }

        internal static void ResetState()
        {
            entries = new List<LayoutEntry>();
            root = last = null;
            cursor = 0;
            open.Clear();
        }

        internal static void BeginPass(bool layout)
        {
            InLayout = layout;
            cursor = 0;
            last = null;
            open.Clear();
            if (layout || root == null)
            {
                entries = new List<LayoutEntry>();
                root = new LayoutEntry(LayoutKind.Vertical);
            }
            open.Push(root);
        }

        // Calls outside any area share one group the size of the screen.
        internal static void EndLayoutPass() { Resolve(root, Screen.width, Screen.height); }

        // In the layout pass a new entry is recorded under the open group; in the other passes the
        // recorded entry at the same position is handed back, or an empty one past the end.
        internal static LayoutEntry Next(LayoutKind kind, float width, float height, GUILayoutOption[] options, GUIStyle style = null, GUIContent content = null)
        {
            if (!InLayout) return last = cursor < entries.Count ? entries[cursor++] : new LayoutEntry(kind);
            var e = new LayoutEntry(kind) { MinWidth = width, MinHeight = height };
            LayoutEntry parent = open.Peek().Container;
            bool across = parent.Kind == LayoutKind.Horizontal;
            if (kind == LayoutKind.Space)
            {
                if (across) { e.FixedWidth = width; e.MinHeight = 0f; }
                else { e.FixedHeight = height; e.MinWidth = 0f; }
            }
            else if (kind == LayoutKind.Flexible)
            {
                e.ExpandWidth = across;
                e.ExpandHeight = !across;
            }
            else if (kind == LayoutKind.Label)
            {
                e.Style = style;
                e.Content = content;
                e.Margin = style.margin;
                // A wrapped label takes the width it is given and is as tall as its text then needs.
                if (style.wordWrap) e.ExpandWidth = true;
                else
                {
                    Vector2 size = style.CalcSize(content);
                    e.MinWidth = size.x;
                    e.MinHeight = size.y;
                }
                if (style.fixedHeight > 0f) e.FixedHeight = style.fixedHeight;
            }
            foreach (GUILayoutOption o in options ?? Array.Empty<GUILayoutOption>())
            {
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: e.FixedWidth = o.value; break;
                    case GUILayoutOption.Kind.Height: e.FixedHeight = o.value; break;
                    case GUILayoutOption.Kind.MinWidth: e.MinWidth = Math.Max(e.MinWidth, o.value); break;
                    case GUILayoutOption.Kind.ExpandWidth: e.ExpandWidth = o.value != 0f; break;
                    case GUILayoutOption.Kind.ExpandHeight: e.ExpandHeight = o.value != 0f; break;
                }
            }
            // An area is placed by its own rectangle, not by the group it is called in.
            if (kind != LayoutKind.Area) parent.Kids.Add(e);
            entries.Add(e);
            return last = e;
        }

        internal static void Open(LayoutEntry e) { open.Push(e); }

        // Closes groups up to the one of this kind; the outermost group always stays open.
        internal static LayoutEntry Close(LayoutKind kind)
        {
            while (open.Count > 1)
            {
                LayoutEntry e = open.Pop();
                if (e.Kind == kind) return last = e;
            }
            return null;
        }

        // Widths go down the tree first, then heights come up (wrapped text needs its width),
        // then positions go down.
        internal static void Resolve(LayoutEntry group, float width, float height)
        {
            SetWidth(group, width);
            Measure(group);
            Place(group, 0f, 0f, height);
        }

        // The least width an entry takes: fixed, asked for, or what its children take.
        private static float NeedWidth(LayoutEntry e)
        {
            if (e.FixedWidth >= 0f) return e.FixedWidth;
            float w = e.MinWidth, sum = 0f;
            foreach (LayoutEntry k in e.Kids)
            {
                if (e.Kind == LayoutKind.Horizontal) sum += NeedWidth(k) + k.MarginX;
                else w = Math.Max(w, NeedWidth(k) + k.MarginX);
            }
            return Math.Max(w, sum);
        }

        // Whether an entry takes a share of spare room; a group does when one of its children does.
        private static bool Expands(LayoutEntry e, bool wide)
        {
            if ((wide ? e.FixedWidth : e.FixedHeight) >= 0f) return false;
            if (wide ? e.ExpandWidth : e.ExpandHeight) return true;
            foreach (LayoutEntry k in e.Kids) if (Expands(k, wide)) return true;
            return false;
        }

        private static void SetWidth(LayoutEntry e, float width)
        {
            e.Rect.width = width;
            if (e.Kind == LayoutKind.Horizontal)
            {
                // Fixed and natural widths first; the expanding children share what is left equally.
                float used = 0f;
                int sharing = 0;
                foreach (LayoutEntry k in e.Kids)
                {
                    used += NeedWidth(k) + k.MarginX;
                    if (Expands(k, true)) sharing++;
                }
                float share = sharing > 0 ? Math.Max(0f, width - used) / sharing : 0f;
                foreach (LayoutEntry k in e.Kids) SetWidth(k, NeedWidth(k) + (Expands(k, true) ? share : 0f));
            }
            else if (e.Kind == LayoutKind.Vertical)
            {
                foreach (LayoutEntry k in e.Kids) SetWidth(k, k.FixedWidth >= 0f ? k.FixedWidth : Math.Max(0f, width - k.MarginX));
            }
            else if (e.Inner != null) SetWidth(e.Inner, width);
        }

        // Sets and returns the height an entry needs at its width.
        private static float Measure(LayoutEntry e)
        {
            float h = e.MinHeight;
            if (e.Kind == LayoutKind.Label && e.Style.wordWrap) h = e.Style.CalcHeight(e.Content, e.Rect.width);
            else if (e.Kind == LayoutKind.Scroll)
            {
                // An expanding view is sized by the room it gets, not by its contents.
                e.ContentHeight = Measure(e.Inner);
                if (!e.ExpandHeight) h = e.ContentHeight;
            }
            foreach (LayoutEntry k in e.Kids)
            {
                float kh = Measure(k) + k.MarginY;
                h = e.Kind == LayoutKind.Horizontal ? Math.Max(h, kh) : h + kh;
            }
            return e.Height = e.FixedHeight >= 0f ? e.FixedHeight : h;
        }

        private static void Place(LayoutEntry e, float x, float y, float height)
        {
            e.Rect.x = x;
            e.Rect.y = y;
            e.Rect.height = height;
            if (e.Kind == LayoutKind.Horizontal)
            {
                // A row is as tall as its tallest child; each child keeps its own height.
                foreach (LayoutEntry k in e.Kids)
                {
                    x += k.Margin == null ? 0f : k.Margin.left;
                    Place(k, x, y + (k.Margin == null ? 0f : k.Margin.top), Expands(k, false) ? Math.Max(k.Height, height - k.MarginY) : k.Height);
                    x += k.Rect.width + (k.Margin == null ? 0f : k.Margin.right);
                }
            }
            else if (e.Kind == LayoutKind.Vertical)
            {
                // Children stack top to bottom; those that expand in height share the room left.
                float left = height;
                int sharing = 0;
                foreach (LayoutEntry k in e.Kids)
                {
                    left -= k.Height + k.MarginY;
                    if (Expands(k, false)) sharing++;
                }
                float share = sharing > 0 ? Math.Max(0f, left) / sharing : 0f;
                foreach (LayoutEntry k in e.Kids)
                {
                    y += k.Margin == null ? 0f : k.Margin.top;
                    float kh = k.Height + (Expands(k, false) ? share : 0f);
                    Place(k, x + (k.Margin == null ? 0f : k.Margin.left), y, kh);
                    y += kh + (k.Margin == null ? 0f : k.Margin.bottom);
                }
            }
            else if (e.Kind == LayoutKind.Scroll) Place(e.Inner, 0f, 0f, e.ContentHeight);
        }
    }
}
