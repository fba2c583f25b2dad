/*
 * The gilt frame Njord's desk panels are drawn in: a dark panel with a rim and a title rule in the
 * accent colour, and the label, button and field styles that go with it. EnsureBuilt makes the
 * textures and styles on an OnGUI pass (GUI.skin can only be read there) and makes them again when
 * the accent, the scale or the offsets change, or when a texture has gone. It is plain IMGUI: the
 * backgrounds are one-pixel textures coloured in code, so the theme needs no assets.
 */
using UnityEngine;

namespace SharedUI
{
    public static class GiltFrameTheme
    {
        /// <summary>The accent the Njord panels use.</summary>
        public static readonly Color Gold = new Color(0.90f, 0.80f, 0.50f, 1f);

        /// <summary>The window title, drawn by DrawWindow.</summary>
        public static GUIStyle Title;
        /// <summary>A heading line inside the body.</summary>
        public static GUIStyle Header;
        /// <summary>Ordinary lines and figures.</summary>
        public static GUIStyle Value;
        /// <summary>Dim, wrapping hint text.</summary>
        public static GUIStyle Note;
        /// <summary>Emphasised text in the accent colour, such as a status line.</summary>
        public static GUIStyle Key;
        /// <summary>The footer hint under the body.</summary>
        public static GUIStyle Footer;
        public static GUIStyle Button;
        /// <summary>The button of the main action, and the selected tab.</summary>
        public static GUIStyle Primary;
        public static GUIStyle Field;

        private static GUIStyle _rim;
        private static GUIStyle _panel;
        private static GUIStyle _rule;

        private static bool _built;
        private static Color _accent;
        private static float _scale;
        private static int _fontOffset;
        private static int _padOffset;

        // Frame measures in pixels: the rim, the side margin, the title bar and the footer line.
        private const float RimWidth = 2f;
        private const float Margin = 14f;
        private const float TitleHeight = 36f;
        private const float FooterHeight = 22f;

        private static readonly Color Parchment = new Color(0.95f, 0.90f, 0.80f, 1f);
        private static readonly Color Dim = new Color(0.72f, 0.68f, 0.60f, 1f);
        private static readonly Color PanelColor = new Color(0.06f, 0.05f, 0.04f, 0.96f);

        /// <summary>
        /// Builds the theme for this accent. scale multiplies the font sizes, fontOffset is added
        /// to them and padOffset to the controls' padding. Calling it again with the same values
        /// costs nothing.
        /// </summary>
        public static void EnsureBuilt(Color accent, float scale = 1f, int fontOffset = 0, int padOffset = 0)
        {
            if (_built && _accent.Equals(accent) && _scale == scale && _fontOffset == fontOffset && _padOffset == padOffset
                && _panel != null && _panel.normal.background != null)
                return;
            _built = true;
            _accent = accent;
            _scale = scale;
            _fontOffset = fontOffset;
            _padOffset = padOffset;

            Color light = Mix(accent, Color.white, 0.35f);
            _rim = Solid(GUI.skin.box, accent);
            _panel = Solid(GUI.skin.box, PanelColor);
            _rule = Solid(GUI.skin.box, Mix(accent, PanelColor, 0.4f));

            Title = Text(16, true, accent);
            Title.alignment = TextAnchor.MiddleCenter;
            Header = Text(14, true, accent);
            Value = Text(13, false, Parchment);
            Note = Text(12, false, Dim);
            Note.wordWrap = true;
            Key = Text(13, true, light);
            Footer = Text(11, false, Dim);
            Footer.alignment = TextAnchor.MiddleCenter;

            Button = Control(GUI.skin.button, Mix(accent, PanelColor, 0.78f), Mix(accent, PanelColor, 0.6f), Parchment, false);
            Primary = Control(GUI.skin.button, Mix(accent, PanelColor, 0.35f), accent, Color.white, true);
            Field = Control(GUI.skin.textField, new Color(0.02f, 0.02f, 0.02f, 1f), new Color(0.04f, 0.04f, 0.03f, 1f), Parchment, false);
        }

        /// <summary>
        /// Paints the frame over the whole rectangle: the rim, the panel, the title centred in the
        /// title bar and the rule beneath it.
        /// </summary>
        public static void DrawWindow(Rect rect, string title)
        {
            GUI.Box(rect, GUIContent.none, _rim);
            GUI.Box(new Rect(rect.x + RimWidth, rect.y + RimWidth, rect.width - 2f * RimWidth, rect.height - 2f * RimWidth),
                GUIContent.none, _panel);
            GUI.Label(new Rect(rect.x + Margin, rect.y + RimWidth, rect.width - 2f * Margin, TitleHeight - RimWidth), title, Title);
            GUI.Box(new Rect(rect.x + Margin, rect.y + TitleHeight, rect.width - 2f * Margin, 1f), GUIContent.none, _rule);
        }

        /// <summary>The area under the title rule and above the footer line, inside the margins.</summary>
        public static Rect Body(Rect rect)
        {
            float top = TitleHeight + 8f;
            return new Rect(rect.x + Margin, rect.y + top, rect.width - 2f * Margin,
                Mathf.Max(0f, rect.height - top - FooterHeight - RimWidth - 4f));
        }

        /// <summary>The footer line along the bottom of the frame.</summary>
        public static Rect FooterLine(Rect rect)
        {
            return new Rect(rect.x + Margin, rect.yMax - FooterHeight - RimWidth, rect.width - 2f * Margin, FooterHeight);
        }

        // ------------------------------------------------------------------ helpers

        private static int Size(int size) => Mathf.Max(1, Mathf.RoundToInt(size * _scale) + _fontOffset);

        private static GUIStyle Text(int size, bool bold, Color color)
        {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = Size(size),
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                normal = { textColor = color }
            };
        }

        private static GUIStyle Control(GUIStyle skin, Color background, Color hover, Color text, bool bold)
        {
            int pad = Mathf.Max(0, 6 + _padOffset);
            return new GUIStyle(skin)
            {
                fontSize = Size(13),
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                padding = new RectOffset(pad + 4, pad + 4, pad, pad),
                normal = { background = Pixel(background), textColor = text },
                hover = { background = Pixel(hover), textColor = text }
            };
        }

        private static GUIStyle Solid(GUIStyle skin, Color color)
        {
            return new GUIStyle(skin) { normal = { background = Pixel(color) } };
        }

        private static Texture2D Pixel(Color color)
        {
            Texture2D texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        private static Color Mix(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }
}
