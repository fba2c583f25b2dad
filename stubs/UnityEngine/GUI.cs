// Stand-in for Unity's IMGUI (not Unity's code): GUI, GUILayout, GUIStyle, GUISkin, GUIContent, Event. Nothing is
// rendered; every control records what it draws into StubEngine.Screen, buttons answer StubEngine.Click and text
// fields StubEngine.TypeField, and sizes are plain estimates from the text length and font size.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Every control here is resolved at once when it is called, with no separate layout and
    /// repaint passes. Window runs its function straight away against a fresh layout root and then
    /// restores the caller's layout. GUILayout places rects down or across a group at estimated
    /// sizes only, and the rects it returns are not used for any hit test.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect r) => new Rect(r.x - left, r.y - top, r.width + horizontal, r.height + vertical);
        public Rect Remove(Rect r) => new Rect(r.x + left, r.y + top, r.width - horizontal, r.height - vertical);
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor, };
    }

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public string tooltip = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? ""; this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
        public static GUIContent none => new GUIContent("");
        internal static GUIContent Of(string s) => new GUIContent(s);
    }

    public sealed class GUILayoutOption
    {
        internal readonly string m_Type; internal readonly object m_Value;
        internal GUILayoutOption(string type, object value) { m_Type = type; m_Value = value; }
    }

    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), margin = new RectOffset(), padding = new RectOffset(), overflow = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public float fixedWidth, fixedHeight;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }
        public static GUIStyle none => new GUIStyle { name = "none" };

        int Size => fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : 13;
        public float lineHeight => (float)Math.Round(Size * 1.2f);
        static readonly Regex s_Tags = new Regex("<[^>]+>");
        string Plain(GUIContent c) => richText ? s_Tags.Replace(c?.text ?? "", "") : c?.text ?? "";
        float TextWidth(string line) => line.Length * Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.58f : 0.52f);

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Plain(content).Split('\n');
            float w = lines.Max(TextWidth) + padding.horizontal, h = lines.Length * lineHeight + padding.vertical;
            if (content?.image != null) { w += content.image.width; h = Math.Max(h, content.image.height + padding.vertical); }
            return new Vector2(fixedWidth > 0 ? fixedWidth : w, fixedHeight > 0 ? fixedHeight : h);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            float inner = Math.Max(1f, width - padding.horizontal);
            int lines = 0;
            foreach (var line in Plain(content).Split('\n'))
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(TextWidth(line) / inner)) : 1;
            return lines * lineHeight + padding.vertical;
        }
        public override string ToString() => $"GUIStyle '{name}'";
    }

    public sealed class GUISkin : Object
    {
        public Font font;
        public GUIStyle box, label, textField, textArea, button, toggle, window, horizontalSlider, horizontalSliderThumb,
            verticalSlider, verticalSliderThumb, horizontalScrollbar, horizontalScrollbarThumb, horizontalScrollbarLeftButton,
            horizontalScrollbarRightButton, verticalScrollbar, verticalScrollbarThumb, verticalScrollbarUpButton,
            verticalScrollbarDownButton, scrollView;

        public GUISkin()
        {
            GUIStyle S(string n, int pad, bool wrap = false, TextAnchor a = TextAnchor.UpperLeft)
                => new GUIStyle { name = n, padding = new RectOffset(pad, pad, pad / 2, pad / 2), margin = new RectOffset(4, 4, 2, 2), wordWrap = wrap, alignment = a, normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
            box = S("box", 6, true, TextAnchor.UpperCenter); label = S("label", 2, true); textField = S("textfield", 6);
            textArea = S("textarea", 6, true); button = S("button", 6, false, TextAnchor.MiddleCenter); toggle = S("toggle", 4);
            window = S("window", 8, false, TextAnchor.UpperCenter); window.padding.top = 18;
            horizontalSlider = S("horizontalslider", 0); horizontalSliderThumb = S("horizontalsliderthumb", 0);
            verticalSlider = S("verticalslider", 0); verticalSliderThumb = S("verticalsliderthumb", 0);
            horizontalScrollbar = S("horizontalscrollbar", 0); horizontalScrollbarThumb = S("horizontalscrollbarthumb", 0);
            horizontalScrollbarLeftButton = S("horizontalscrollbarleftbutton", 0); horizontalScrollbarRightButton = S("horizontalscrollbarrightbutton", 0);
            verticalScrollbar = S("verticalscrollbar", 0); verticalScrollbarThumb = S("verticalscrollbarthumb", 0);
            verticalScrollbarUpButton = S("verticalscrollbarupbutton", 0); verticalScrollbarDownButton = S("verticalscrollbardownbutton", 0);
            scrollView = S("scrollview", 0);
        }
    }

    public sealed class Event
    {
        internal static Event s_Current;
        public static Event current { get => s_Current; set => s_Current = value; }
        public EventType type;
        public EventType rawType;
        public Vector2 mousePosition;
        public int button;
        public void Use() { type = EventType.Used; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin s_Skin;
        public static GUISkin skin { get => s_Skin ??= new GUISkin(); set => s_Skin = value; }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";

        internal static void BeginFrame() { StubEngine.ResetGuiCounters(); }
        internal static void BeginCall() => GUILayoutUtility.Reset(new Rect(0, 0, Screen.width, Screen.height));
        internal static void EndFrame() { Event.s_Current = null; }

        internal static void Record(string kind, string text, string value = null) => StubEngine.Record(kind, text, value, enabled);
        internal static bool Clicked(string text) => enabled && StubEngine.TakeClick(text);
        internal static string Typed(string text) { var t = StubEngine.TakeField(text ?? ""); if (!enabled) return text; if (t != text) changed = true; return t; }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, GUIContent.Of(text), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, GUIContent.Of(text), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style)
        {
            Record("window", title?.text);
            StubEngine.s_GuiDepth++;
            var layout = GUILayoutUtility.Save();
            GUILayoutUtility.Reset(new Rect(0, 0, clientRect.width, clientRect.height));
            try { func?.Invoke(id); }
            finally { StubEngine.s_GuiDepth--; GUILayoutUtility.Restore(layout); }
            return clientRect;
        }
        public static void DragWindow() { }
        /// <summary>
        /// This is an empty body, so windows never move here, unlike Unity, where this makes the
        /// window draggable by the mouse.
        /// </summary>
        public static void DragWindow(Rect position) { }

        public static void Box(Rect position, string text) => Box(position, GUIContent.Of(text), skin.box);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, GUIContent.Of(text), style);
        /// <summary>
        /// The position and style are ignored, and empty text draws and records nothing, unlike
        /// Unity, which draws the box background at that rect in any case.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style) { if (!string.IsNullOrEmpty(content?.text)) Record("box", content.text); }
        public static void Label(Rect position, string text) => Label(position, GUIContent.Of(text), skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, GUIContent.Of(text), style);
        /// <summary>
        /// This is an empty body, so the texture is neither drawn nor recorded, unlike Unity, which
        /// draws the image in the rect.
        /// </summary>
        public static void Label(Rect position, Texture image) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { if (!string.IsNullOrEmpty(content?.text)) Record("label", content.text); }
        public static bool Button(Rect position, string text) => Button(position, GUIContent.Of(text), skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, GUIContent.Of(text), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { Record("button", content?.text); return Clicked(content?.text); }
        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, GUIContent.Of(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, GUIContent.Of(text), style);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            if (Clicked(content?.text)) { value = !value; changed = true; }
            Record("toggle", content?.text, value ? "on" : "off");
            return value;
        }
        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            var t = Typed(text);
            if (maxLength >= 0 && t != null && t.Length > maxLength) t = t.Substring(0, maxLength);
            Record("field", t);
            return t;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption("MinWidth", w);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand);

        public static void Label(string text, params GUILayoutOption[] options) => Label(GUIContent.Of(text), GUI.skin.label, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(GUIContent.Of(text), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayoutUtility.Place(content, style, options);
            if (!string.IsNullOrEmpty(content?.text)) GUI.Record("label", content.text);
        }
        public static bool Button(string text, params GUILayoutOption[] options) => Button(GUIContent.Of(text), GUI.skin.button, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(GUIContent.Of(text), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayoutUtility.Place(content, style, options);
            GUI.Record("button", content?.text);
            return GUI.Clicked(content?.text);
        }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, GUIContent.Of(text), GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, GUIContent.Of(text), style, options);
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            var r = GUILayoutUtility.Place(content, style, options);
            return GUI.Toggle(r, value, content, style);
        }
        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            var r = GUILayoutUtility.Place(GUIContent.Of(text), style, options);
            return GUI.TextField(r, text, maxLength, style);
        }

        public static void Space(float pixels) => GUILayoutUtility.Advance(pixels);
        /// <summary>
        /// This is an empty body that takes no room, so controls after it are not pushed to the far
        /// side of a group, unlike Unity, which inserts space that grows to fill the leftover width
        /// or height.
        /// </summary>
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.Begin(true, GUIStyle.none, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.Begin(true, style, options);
        public static void EndHorizontal() => GUILayoutUtility.End();
        public static void BeginVertical(params GUILayoutOption[] options) => GUILayoutUtility.Begin(false, GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.Begin(false, style, options);
        public static void EndVertical() => GUILayoutUtility.End();
        public static void BeginArea(Rect screenRect) => GUILayoutUtility.BeginArea(screenRect);
        /// <summary>
        /// The style is ignored, so no background is drawn and no padding is applied, unlike Unity,
        /// which draws the area with this style.
        /// </summary>
        public static void BeginArea(Rect screenRect, GUIStyle style) => GUILayoutUtility.BeginArea(screenRect);
        public static void EndArea() => GUILayoutUtility.EndArea();
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { GUILayoutUtility.Begin(false, GUIStyle.none, options); return scrollPosition; }
        /// <summary>
        /// Neither overload scrolls or clips: the position comes back exactly as passed and the
        /// scrollbar and background styles are ignored, unlike Unity, which returns the position
        /// updated by the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
        { GUILayoutUtility.Begin(false, GUIStyle.none, options); return scrollPosition; }
        public static void EndScrollView() => GUILayoutUtility.End();
    }

    // A plain layout: controls stack down a vertical group or across a horizontal one at their estimated sizes.
    public static class GUILayoutUtility
    {
        sealed class Group { public Rect rect; public bool horizontal; public float cx, cy, w, h; public GUILayoutOption[] options; public bool area; }
        static readonly Stack<Group> s_Groups = new Stack<Group>();
        static Rect s_Last;

        internal static void Reset(Rect root)
        {
            s_Groups.Clear();
            s_Groups.Push(new Group { rect = root, cx = root.x, cy = root.y, area = true });
            s_Last = default;
        }
        internal static object Save() => (s_Groups.ToArray(), s_Last);
        internal static void Restore(object saved)
        {
            var (groups, last) = ((Group[], Rect))saved;
            s_Groups.Clear();
            for (int i = groups.Length - 1; i >= 0; i--) s_Groups.Push(groups[i]);
            s_Last = last;
        }
        static Group Top { get { if (s_Groups.Count == 0) Reset(new Rect(0, 0, Screen.width, Screen.height)); return s_Groups.Peek(); } }
        static float Opt(GUILayoutOption[] options, string type, float fallback)
        {
            // Only float values are read, so ExpandWidth and ExpandHeight options carry bools and
            // have no effect on any size here, unlike Unity, which uses them to let a control grow
            // or stay at its natural size.
            if (options != null) foreach (var o in options) if (o != null && o.m_Type == type && o.m_Value is float f) return f;
            return fallback;
        }

        // Places a rect of the given size in the current group and moves the group's cursor past it.
        static Rect Take(float w, float h)
        {
            var g = Top;
            var r = new Rect(g.cx, g.cy, w, h);
            if (g.horizontal) { g.cx += w; g.w = g.cx - g.rect.x; g.h = Math.Max(g.h, h); }
            else { g.cy += h; g.h = g.cy - g.rect.y; g.w = Math.Max(g.w, w); }
            return r;
        }
        internal static Rect Place(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            var g = Top;
            float avail = g.rect.width > 0 ? g.rect.width - (g.cx - g.rect.x) : Screen.width;
            float w = Opt(options, "Width", -1);
            if (w < 0) w = style.stretchWidth && !g.horizontal ? avail : Math.Max(Opt(options, "MinWidth", 0), style.CalcSize(content).x);
            float h = Opt(options, "Height", -1);
            if (h < 0) h = style.wordWrap ? style.CalcHeight(content, w) : style.CalcSize(content).y;
            return s_Last = Take(w, h);
        }
        internal static void Advance(float pixels) => Take(Top.horizontal ? pixels : 0, Top.horizontal ? 0 : pixels);
        internal static void Begin(bool horizontal, GUIStyle style, GUILayoutOption[] options)
        {
            var g = Top;
            float avail = g.rect.width > 0 ? g.rect.width - (g.cx - g.rect.x) : Screen.width;
            float w = Opt(options, "Width", g.horizontal ? 0 : avail);
            var pad = style?.padding ?? new RectOffset();
            s_Groups.Push(new Group { rect = new Rect(g.cx, g.cy, w, 0), horizontal = horizontal, cx = g.cx + pad.left, cy = g.cy + pad.top, options = options });
        }
        internal static void End()
        {
            if (s_Groups.Count <= 1 || s_Groups.Peek().area) return;
            var g = s_Groups.Pop();
            float w = Opt(g.options, "Width", Math.Max(g.w, g.horizontal ? 0 : g.rect.width));
            float h = Opt(g.options, "Height", g.h);
            s_Last = Take(w, h);
        }
        internal static void BeginArea(Rect r) => s_Groups.Push(new Group { rect = r, cx = r.x, cy = r.y, area = true });
        internal static void EndArea() { while (s_Groups.Count > 1 && !s_Groups.Peek().area) s_Groups.Pop(); if (s_Groups.Count > 1) s_Groups.Pop(); }

        public static Rect GetLastRect() => s_Last;
    }
}
