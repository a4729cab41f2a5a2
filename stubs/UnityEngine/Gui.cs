// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI that records what it draws, plain; no rendering or audio.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize;
    }

    public partial class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public partial class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public string name = "";
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; name = other.name;
        }
        public static GUIStyle none { get { return new GUIStyle(); } }
    }

    public partial class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle { name = "label", normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) }, wordWrap = true };
        public GUIStyle button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public Font font;
    }

    public partial class GUIContent
    {
        public string text = "", tooltip = "";
        public Texture image;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(Texture image) { this.image = image; }
        public static GUIContent none { get { return new GUIContent(); } }
    }

    // Every call adds one line to Drawn: "label (x,y) text", "box (x,y,w,h)", "texture (x,y,w,h) name a=alpha".
    public static partial class GUI
    {
        public static readonly List<string> Drawn = new List<string>();
        internal static GUISkin _skin;
        public static GUISkin skin { get { return _skin ?? (_skin = new GUISkin { name = "default" }); } set { _skin = value; } }
        public static Color color = Color.white;
        public static bool enabled = true, changed;
        public static int depth;

        internal static string N(float f) { return f.ToString("0.##", CultureInfo.InvariantCulture); }
        static string R(Rect r) { return "(" + N(r.x) + "," + N(r.y) + "," + N(r.width) + "," + N(r.height) + ")"; }
        static string T(string s) { return string.IsNullOrEmpty(s) ? "" : " " + s; }

        public static void Label(Rect r, string text) { Label(r, text, skin.label); }
        /// <summary>
        /// The style is ignored here, and only the rectangle's corner is recorded. Unity draws the
        /// text with the style's font, color and alignment.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) { Drawn.Add("label (" + N(r.x) + "," + N(r.y) + ") " + text); }
        public static void Label(Rect r, GUIContent c) { Label(r, c.text); }
        public static void Label(Rect r, GUIContent c, GUIStyle style) { Label(r, c.text, style); }
        public static void Label(Rect r, Texture image) { DrawTexture(r, image); }
        public static void Box(Rect r, string text) { Drawn.Add("box " + R(r) + T(text)); }
        public static void Box(Rect r, string text, GUIStyle style) { Box(r, text); }
        public static void Box(Rect r, GUIContent c) { Box(r, c.text); }
        public static void Box(Rect r, GUIContent c, GUIStyle style) { Box(r, c.text); }
        public static bool Button(Rect r, string text) { return Button(r, text, skin.button); }
        /// <summary>
        /// Records the button and always returns false, so no click is ever reported. Unity returns
        /// true on the frame the button is clicked.
        /// </summary>
        public static bool Button(Rect r, string text, GUIStyle style) { Drawn.Add("button " + R(r) + T(text)); return false; }
        public static bool Button(Rect r, GUIContent c, GUIStyle style) { return Button(r, c.text, style); }
        public static void DrawTexture(Rect r, Texture image) { DrawTexture(r, image, ScaleMode.StretchToFill, true); }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode) { DrawTexture(r, image, mode, true); }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend)
        {
            Drawn.Add("texture " + R(r) + " " + (image == null ? "<none>" : image.name) + " a=" + N(color.a));
        }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend, float aspect) { DrawTexture(r, image, mode, alphaBlend); }
    }

}
