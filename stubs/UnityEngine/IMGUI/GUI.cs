// Stand-in for Unity's immediate-mode GUI controls (UnityEngine.GUI, GUIUtility, GUIContent,
// ScaleMode): buttons answer clicks, text fields take typed characters while focused, and labels
// drawn in a repaint are recorded for the host. There is no renderer, so textures draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleToFit }

    public class GUIContent
    {
        public string text, tooltip;

        public GUIContent(string text) : this(text, "") { }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }

        public static GUIContent none { get; } = new GUIContent("");
    }

    public static class GUI
    {
        private static GUISkin defaultSkin = new GUISkin();
        // Text fields are numbered in call order within a pass; names go by those numbers. The
        // previous pass's names answer until this pass has drawn its fields.
        private static int lastId;
        private static string nextName;
        private static Dictionary<int, string> names = new Dictionary<int, string>(), lastNames = new Dictionary<int, string>();

        public static GUISkin skin => defaultSkin;
        public static Color color { get; set; } = Color.white;

        internal static void ResetState()
        {
            defaultSkin = new GUISkin();
            color = Color.white;
            lastId = 0;
            nextName = null;
            names.Clear();
            lastNames.Clear();
        }

        internal static void BeginPass()
        {
            lastNames = names;
            names = new Dictionary<int, string>();
            lastId = 0;
            nextName = null;
        }

        public static void Label(Rect position, string text, GUIStyle style) { Label(position, new GUIContent(text), style); }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.Repaint || content == null) return;
            string text = content.text.Length > 0 ? content.text : content.tooltip;
            Rect shown;
            if (text.Length > 0 && GUIUtility.Shown(position, out shown))
                GUIHost.Labels.Add(new DrawnLabel { Text = text, Rect = shown });
        }

        // True on a left mouse-down inside the rectangle; the event is used so no later button fires.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Label(position, content, style);
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseDown || e.button != 0 || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = ++lastId;
            if (nextName != null) { names[id] = nextName; nextName = null; }
            text = text ?? "";
            Event e = Event.current;
            if (e != null && e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition))
            {
                GUIUtility.keyboardControl = id;
                e.Use();
            }
            else if (e != null && e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                // Typing goes to the end of the text; backspace takes the last character.
                char c = e.character;
                if (c == '\b' && text.Length > 0) text = text.Substring(0, text.Length - 1);
                else if (!char.IsControl(c) && (maxLength <= 0 || text.Length < maxLength)) text += c;
                if (c == '\b' || !char.IsControl(c)) e.Use();
            }
            Label(position, new GUIContent(text), style);
            return text;
        }

        public static void SetNextControlName(string name) { nextName = name; }

        // An unknown name, or none, leaves no control focused.
        public static void FocusControl(string name)
        {
            GUIUtility.keyboardControl = string.IsNullOrEmpty(name) ? 0 : IdOf(name, names) ?? IdOf(name, lastNames) ?? 0;
        }

        public static string GetNameOfFocusedControl()
        {
            int id = GUIUtility.keyboardControl;
            string name;
            if (id != 0 && (names.TryGetValue(id, out name) || lastNames.TryGetValue(id, out name))) return name;
            return "";
        }

        private static int? IdOf(string name, Dictionary<int, string> map)
        {
            foreach (KeyValuePair<int, string> kv in map) if (kv.Value == name) return kv.Key;
            return null;
        }

        // No renderer: textures are accepted and draw nothing.
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true, float imageAspect = 0f) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
    }

    public static class GUIUtility
    {
        // Where the current local coordinates start on screen, and the visible screen rectangle
        // when an area or scroll view clips.
        private struct Frame
        {
            public Vector2 Origin;
            public Rect Clip;
            public bool Clips;
        }

        private static Frame frame;
        private static readonly Stack<Frame> frames = new Stack<Frame>();
        private static string copyBuffer = "";

        public static int keyboardControl { get; set; }

        // The clipboard.
        public static string systemCopyBuffer
        {
            get { return copyBuffer; }
            set { copyBuffer = value ?? ""; }
        }

        public static Rect GUIToScreenRect(Rect r) { return new Rect(r.x + frame.Origin.x, r.y + frame.Origin.y, r.width, r.height); }

        internal static void ResetState()
        {
            keyboardControl = 0;
            copyBuffer = "";
            BeginPass();
        }

        internal static void BeginPass()
        {
            frames.Clear();
            frame = default;
        }

        // Enters a rectangle given in the current coordinates; its contents move up by scroll.
        internal static void Push(Rect local, Vector2 scroll)
        {
            Rect screen = GUIToScreenRect(local);
            frames.Push(frame);
            frame = new Frame
            {
                Origin = new Vector2(screen.x - scroll.x, screen.y - scroll.y),
                Clip = frame.Clips ? Intersect(frame.Clip, screen) : screen,
                Clips = true
            };
        }

        internal static void Pop()
        {
            if (frames.Count > 0) frame = frames.Pop();
        }

        // Outside the visible rectangle the mouse is over nothing here.
        internal static Vector2 ToLocal(Vector2 screen)
        {
            if (frame.Clips && !frame.Clip.Contains(screen)) return GUIHost.Away;
            return new Vector2(screen.x - frame.Origin.x, screen.y - frame.Origin.y);
        }

        // The visible part of a local rectangle on screen; false when nothing of it shows.
        internal static bool Shown(Rect local, out Rect shown)
        {
            Rect screen = GUIToScreenRect(local);
            shown = frame.Clips ? Intersect(screen, frame.Clip) : screen;
            return shown.width > 0f && shown.height > 0f;
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Max(0f, Math.Min(a.xMax, b.xMax) - x), Math.Max(0f, Math.Min(a.yMax, b.yMax) - y));
        }
    }
}
