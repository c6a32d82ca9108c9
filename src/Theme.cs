/*
 * Holds the UI palette, the scaled IMGUI styles and the cached textures. Build copies
 * GUI.skin.label, which Unity only allows during OnGUI, so it must run there before any style is
 * read. It rebuilds only when the computed scale or the compact flag changes. Style and Px
 * multiply by S, so S is set before any style is made. Solid caches one-pixel textures per RGBA
 * colour. The draw helpers act only on repaint events, and the icon and mark images load lazily
 * from embedded PNG resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CalviRio.PlanetCrafterTeleport
{
    internal sealed class Theme
    {
        public static readonly Color Orange = Hex(0xF08000);
        public static readonly Color Blue = Hex(0x3BE3FF);
        public static readonly Color Ink = Hex(0xEEF1F5);
        public static readonly Color Muted = Hex(0xBDC6D2);
        public static readonly Color Faint = Hex(0x8F99A8);
        public static readonly Color Panel = Hex(0x0E1117);
        public static readonly Color Surface = Hex(0x171B23);
        public static readonly Color Raised = Hex(0x20262F);
        public static readonly Color Line = Hex(0x2B3240);
        public static readonly Color Good = Hex(0x4FD08A);
        public static readonly Color Bad = Hex(0xFF6B5E);
        public static readonly Color BadText = Hex(0xFF8A80);
        public static readonly Color OrangeDeep = Hex(0xB85F00);
        public static readonly Color Note = Hex(0xFACC15);

        private readonly string cacheDir;
        private readonly Action<string> log;
        private Texture2D icons, mark, white;
        private readonly Dictionary<int, Texture2D> solids = new Dictionary<int, Texture2D>();
        public GUIStyle Title, Sub, Text, TextStrong, Small, SmallWrap, Head, Meta, Button, Primary, Ghost, Tab, TabOn, Field, Placeholder;
        public GUIStyle RowName, RowNameMuted, NoteText, Status, StatusBad, Prompt, Key, Danger, Wrap;

        /// <summary>
        /// Unpacks 0xRRGGBB into an opaque Color. Example: 0x102030 gives r 16/255, g 32/255, b
        /// 48/255.
        /// </summary>
        public static Color Hex(int rgb)
        {
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
        }

        /// <summary>
        /// Same colour with its alpha replaced.
        /// </summary>
        public static Color A(Color c, float a)
        {
            return new Color(c.r, c.g, c.b, a);
        }

        /// <summary>
        /// Lookups need the exact lowercase key, because the dictionary uses the default ordinal
        /// comparer.
        /// </summary>
        public static readonly Dictionary<string, Color> SpotColour = new Dictionary<string, Color>
        {
            { "orange", Orange }, { "red", Hex(0xEF4444) }, { "yellow", Hex(0xFACC15) },
            { "green", Hex(0x22C55E) }, { "cyan", Hex(0x22D3EE) }, { "blue", Hex(0x3B82F6) },
            { "purple", Hex(0xA855F7) }, { "white", Hex(0xF1F5F9) }
        };

        /// <summary>
        /// S is the scale factor that Px and Style read. The heights below are pixel sizes and keep
        /// these defaults until Build runs.
        /// </summary>
        public float S { get; private set; } = 1f;
        public float Row { get; private set; } = 32f;
        public float ButtonH { get; private set; } = 32f;
        public float ButtonSubH { get; private set; } = 42f;
        public float TabH { get; private set; } = 30f;
        public float Opacity { get; private set; } = 0.96f;
        public Theme(string cacheDir, Action<string> log)
        {
            this.cacheDir = cacheDir;
            this.log = log ?? delegate { };
        }

        public bool FontLoaded { get { return false; } }

        public bool Compact { get; private set; }
        public static readonly int MinOpacity = 85;

        /// <summary>
        /// −1 can never equal a real scale, whose minimum is 0.7 × 0.7, so the first Build always
        /// creates styles.
        /// </summary>
        private float builtFor = -1f;
        private bool builtCompact;
        public void Build(float textSizePercent, bool compact, float opacityPercent)
        {
            // Scale is the screen height over 1080, clamped to 0.7 to 3, times the text-size
            // percent clamped to 70 to 200. Example: a 1440-pixel screen at 120% gives 1.333 × 1.2
            // = 1.6. Opacity is updated on every call, even when the styles are kept.
            float s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 3f) * Mathf.Clamp(textSizePercent, 70, 200) / 100f;
            Opacity = Mathf.Clamp(opacityPercent, MinOpacity, 100) / 100f;
            // Title is null only before the first build. Approximately avoids rebuilding over
            // float noise in the scale.
            if (Title != null && Mathf.Approximately(s, builtFor) && compact == builtCompact) return;
            builtFor = s; builtCompact = compact;
            S = s;
            Compact = compact;
            // Example at s 1.6, not compact: Row is 44 × 1.6 = 70.4, rounded to 70.
            Row = Mathf.Round((compact ? 32 : 44) * s);
            ButtonH = Mathf.Round((compact ? 32 : 38) * s);
            ButtonSubH = Mathf.Round((compact ? 42 : 46) * s);
            TabH = Mathf.Round((compact ? 30 : 36) * s);
            Title = Style(19f, Ink, true);
            Sub = Style(12.5f, Muted, false);
            Text = Style(14.5f, Ink, false);
            TextStrong = Style(14.5f, Ink, true);
            Small = Style(12.5f, Muted, false);
            SmallWrap = Style(12.5f, Muted, false, true);
            Wrap = Style(14f, Ink, false, true);
            Head = Style(11.5f, Muted, true);
            Head.margin = new RectOffset(0, 0, Px(10), Px(3));
            Meta = Style(12f, Muted, false);
            RowName = Style(15f, Ink, false);
            RowNameMuted = Style(15f, Muted, false);
            NoteText = Style(12.5f, Note, false);
            Status = Style(13f, Good, false, true);
            StatusBad = Style(13f, BadText, false, true);
            Prompt = Style(12f, Muted, false);
            Key = Style(11f, Ink, true);
            Key.alignment = TextAnchor.MiddleCenter;
            Key.normal.background = Solid(Raised);
            Key.border = new RectOffset(0, 0, 0, 0);
            Key.padding = new RectOffset(Px(6), Px(6), Px(1), Px(1));
            // Btn copies ButtonH into fixedHeight, so ButtonH must be assigned above before these
            // are made.
            Button = Btn(14f, Ink, Raised, Hex(0x2A313C));
            Primary = Btn(14.5f, Hex(0x14100A), Orange, Hex(0xFF9A2E), true);
            Danger = Btn(14f, Hex(0x1A0D0B), Bad, Hex(0xFF8A80), true);
            Ghost = Btn(13.5f, Muted, null, Raised);
            Tab = Btn(14f, Muted, null, Raised, true);
            TabOn = Btn(14f, Ink, Surface, Surface, true);

            Field = Style(14.5f, Ink, false);
            Field.normal.background = Field.hover.background = Solid(Surface);
            Field.focused.background = Field.active.background = Solid(Raised);
            Field.padding = new RectOffset(Px(10), Px(10), 0, 0);
            Field.alignment = TextAnchor.MiddleLeft;
            Field.fixedHeight = Mathf.Round((compact ? 30 : 36) * s);
            Field.clipping = TextClipping.Clip;
            Placeholder = Style(14.5f, Muted, false);
            Placeholder.padding = Field.padding;
            Placeholder.alignment = TextAnchor.MiddleLeft;
        }

        /// <summary>
        /// Example: 10 at S 1.6 gives 16.
        /// </summary>
        public int Px(float v) { return Mathf.RoundToInt(v * S); }

        /// <summary>
        /// Returns null when no resource has that name. The loop is needed because Stream.Read may
        /// return fewer bytes than asked. On early end of stream the remaining bytes stay zero.
        /// </summary>
        private static byte[] Resource(string name)
        {
            using (Stream s = typeof(Theme).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                byte[] data = new byte[s.Length];
                for (int read = 0; read < data.Length;)
                {
                    int n = s.Read(data, read, data.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                return data;
            }
        }

        public Font FontFor(string text, bool strong)
        {
            return null;
        }

        /// <summary>
        /// The key packs the rounded RGBA bytes into an int, so colours within one 1/255 step share
        /// a texture. A cached texture destroyed elsewhere compares equal to null and is recreated.
        /// HideAndDontSave keeps it out of the hierarchy and through scene loads.
        /// </summary>
        public Texture2D Solid(Color c)
        {
            int key = (Mathf.RoundToInt(c.r * 255) << 24) | (Mathf.RoundToInt(c.g * 255) << 16) | (Mathf.RoundToInt(c.b * 255) << 8) | Mathf.RoundToInt(c.a * 255);
            Texture2D t;
            if (solids.TryGetValue(key, out t) && t != null) return t;
            t = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            solids[key] = t;
            return t;
        }

        /// <summary>
        /// Returns null when the resource is missing or LoadImage can't decode it. LoadImage
        /// replaces the 2×2 placeholder size.
        /// </summary>
        private Texture2D Png(string name)
        {
            byte[] file = Resource(name);
            if (file == null) return null;
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            if (!ImageConversion.LoadImage(t, file)) return null;
            return t;
        }

        /// <summary>
        /// A missing image leaves mark null, so each access tries the load again.
        /// </summary>
        public Texture2D Mark { get { return mark != null ? mark : (mark = Png("mark.png")); } }

        /// <summary>
        /// The icon sheet is split into equal columns, one per Icon value, chosen by the value's
        /// integer. Example: 8 values and icon 3 give u 0.375 and width 0.125. GUI.color is
        /// restored so the tint does not affect later drawing.
        /// </summary>
        public void DrawIcon(Rect r, Icon icon, Color tint)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (icons == null) icons = Png("icons.png");
            if (icons == null) return;
            int n = Enum.GetValues(typeof(Icon)).Length;
            Color old = GUI.color;
            GUI.color = tint;
            GUI.DrawTextureWithTexCoords(r, icons, new Rect((float)(int)icon / n, 0f, 1f / n, 1f));
            GUI.color = old;
        }

        /// <summary>
        /// Tints one shared white texture rather than making a texture per colour.
        /// </summary>
        public void Fill(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(r, white != null ? white : (white = Solid(Color.white)), ScaleMode.StretchToFill, true, 0f, c, 0f, 0f);
        }

        /// <summary>
        /// Fully transparent plates are skipped. The radius rounds the corners.
        /// </summary>
        public void Plate(Rect r, Color c, float radius)
        {
            if (Event.current.type != EventType.Repaint || c.a <= 0f) return;
            GUI.DrawTexture(r, white != null ? white : (white = Solid(Color.white)), ScaleMode.StretchToFill, true, 0f, c, Vector4.zero, radius);
        }

        /// <summary>
        /// Equal border widths on all four sides make DrawTexture draw only a frame of thickness w.
        /// </summary>
        public void Outline(Rect r, Color c, float w, float radius = 0f)
        {
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(r, white != null ? white : (white = Solid(Color.white)), ScaleMode.StretchToFill, true, 0f, c, new Vector4(w, w, w, w), radius);
        }

        /// <summary>
        /// Inherits from the skin's label and sets the font size to size × S with a floor of 8.
        /// Example: 12.5 at S 0.7 gives 8.75, rounded to 9. Backgrounds are cleared so labels draw
        /// no box, and rich text is off so markup shows literally.
        /// </summary>
        private GUIStyle Style(float size, Color colour, bool strong, bool wrap = false)
        {
            var style = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(8, Mathf.RoundToInt(size * S)),
                fontStyle = strong ? FontStyle.Bold : FontStyle.Normal,
                wordWrap = wrap,
                richText = false,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0),
                clipping = TextClipping.Clip
            };
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = colour;
            style.normal.background = style.hover.background = style.active.background = style.focused.background = null;
            return style;
        }

        /// <summary>
        /// A null bg leaves the button transparent until it is hovered or pressed.
        /// </summary>
        private GUIStyle Btn(float size, Color text, Color? bg, Color hover, bool strong = false)
        {
            GUIStyle b = Style(size, text, strong);
            b.alignment = TextAnchor.MiddleCenter;
            b.normal.background = bg.HasValue ? Solid(bg.Value) : null;
            b.hover.background = b.active.background = Solid(hover);
            b.padding = new RectOffset(Px(10), Px(10), 0, 0); b.fixedHeight = ButtonH; return b;
        }
    }
}
