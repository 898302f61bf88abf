// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI. Each frame's labels and boxes are
// recorded as text that the host can print; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState { public Color textColor = Color.white; public Texture2D background; }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int l, int r, int t, int b) { left = l; right = r; top = t; bottom = b; }
    }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool wordWrap, richText = true;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset();
        public GUIStyle() { }
        /// <summary>
        /// Padding and margin are not copied here, unlike Unity's copy constructor, which copies
        /// them too.
        /// </summary>
        public GUIStyle(GUIStyle o)
        {
            fontSize = o.fontSize; alignment = o.alignment; fontStyle = o.fontStyle; wordWrap = o.wordWrap; richText = o.richText;
            normal = new GUIStyleState { textColor = o.normal.textColor, background = o.normal.background };
        }
        /// <summary>
        /// A style name gives a new default style here, ignoring the name; Unity looks the name up
        /// in the current skin.
        /// </summary>
        public static implicit operator GUIStyle(string name) => new GUIStyle();
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle(), box = new GUIStyle(), button = new GUIStyle(), window = new GUIStyle(), textField = new GUIStyle();
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string t) { text = t; }
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
        public static bool enabled = true;
        public static int depth;

        /// <summary>What the last whole frame drew, one line per label, box, button or window.</summary>
        public static IReadOnlyList<string> LastFrame => last;
        /// <summary>A button text that the host clicks on the next frame.</summary>
        public static string ClickNext;
        static List<string> cur = new List<string>(), last = new List<string>();
        static string clicking;

        public static void BeginFrame() { cur = new List<string>(); clicking = ClickNext; ClickNext = null; }
        public static void EndFrame() { last = cur; }

        static void Rec(string kind, Rect r, string text) { if (!string.IsNullOrEmpty(text) || kind != "box") cur.Add($"{kind} @({r.x:F0},{r.y:F0}): {text}"); }
        public static void Label(Rect r, string text) => Rec("label", r, text);
        public static void Label(Rect r, string text, GUIStyle s) => Rec("label", r, text);
        public static void Box(Rect r, string text) => Rec("box", r, text);
        public static void Box(Rect r, string text, GUIStyle s) => Rec("box", r, text);
        public static bool Button(Rect r, string text) { Rec("button", r, text); return text == clicking; }
        public static bool Button(Rect r, string text, GUIStyle s) => Button(r, text);
        public static void DrawTexture(Rect r, Texture t) { }
    }

    public static class GUILayout
    {
        public static void Label(string text, params object[] o) => GUI.Label(default, text);
        public static bool Button(string text, params object[] o) => GUI.Button(default, text);
    }
}
