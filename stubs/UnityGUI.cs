// Stand-in for Unity's immediate-mode GUI (IMGUI: GUI, GUILayout, GUIStyle, Event). It draws nothing:
// each pass records what would be drawn (texts, boxes and textures with their screen rect and tint,
// windows and groups) and numbers the controls in call order, so that the host can print the screen
// and click, slide or drag for the next pass. The layout takes one pass, top to bottom.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleCenter }
    public enum EventType { MouseDown, MouseUp, MouseDrag, Repaint, Used }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public EventType rawType { get; }
        public int button;
        internal Vector2 ScreenMouse;
        public Event(EventType type) { this.type = rawType = type; }
        /// <summary>In the current GUI space: through the inverse of GUI.matrix, less the window's and groups' origin.</summary>
        public Vector2 mousePosition => GUI.matrix.InversePoint(ScreenMouse) - GUI.Origin;
        public void Use() => type = EventType.Used;
    }

    /// <summary>One thing a GUI pass drew: its rect on the screen (clipped by groups) and the GUI.color it took.</summary>
    public class Drawn
    {
        public string Kind, Text, Font;
        public Rect Rect;
        public Color Tint;
        public int Control = -1;
        public float Value, Min, Max;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        internal static int Click = -1, Slide = -1;
        internal static float SlideValue;
        internal static Vector2 Origin;
        private static Rect? _clip;
        private static readonly Stack<(Vector2, Rect?)> Groups = new Stack<(Vector2, Rect?)>();
        private static List<Drawn> _drawn = new List<Drawn>();
        private static int _controls, _window, _dragging = -1;
        private static Rect _windowRect;
        private static Vector2 _grab;

        /// <summary>Each behaviour's OnGUI starts untransformed and untinted; controls go on counting within the pass.</summary>
        internal static void BeginPass(List<Drawn> drawn)
        {
            if (drawn != _drawn) _controls = 0;
            _drawn = drawn;
            matrix = Matrix4x4.identity;
            color = Color.white;
            Origin = Vector2.zero;
            _clip = null;
            Groups.Clear();
        }

        private static Rect ToScreen(Rect r)
        {
            Vector2 a = matrix.MultiplyPoint(new Vector2(r.x, r.y) + Origin), b = matrix.MultiplyPoint(new Vector2(r.xMax, r.yMax) + Origin);
            var s = new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
            if (!(_clip is Rect c)) return s;
            float x = Math.Max(s.x, c.x), y = Math.Max(s.y, c.y);
            return new Rect(x, y, Math.Max(0f, Math.Min(s.xMax, c.xMax) - x), Math.Max(0f, Math.Min(s.yMax, c.yMax) - y));
        }

        private static Drawn Add(string kind, string text, Rect r, GUIStyle style)
        {
            var d = new Drawn { Kind = kind, Text = text, Rect = ToScreen(r), Tint = color, Font = style?.font?.name };
            _drawn.Add(d);
            return d;
        }

        internal static Drawn Control(string kind, string text, Rect r, GUIStyle style)
        {
            Drawn d = Add(kind, text, r, style);
            d.Control = _controls++;
            return d;
        }

        public static void Label(Rect r, string text, GUIStyle style) => Add("label", text, r, style);
        public static void Box(Rect r, GUIContent content, GUIStyle style) => Add("box", content.text, r, style);
        public static void DrawTexture(Rect r, Texture image) => Add("texture", null, r, null);
        /// <summary>
        /// True when the host picked this control's number with Engine.Click, not on a mouse
        /// release over the rect as in Unity.
        /// </summary>
        public static bool Button(Rect r, GUIContent content, GUIStyle style) => Control("button", content.text, r, style).Control == Click;

        public static void BeginGroup(Rect r)
        {
            Groups.Push((Origin, _clip));
            _clip = ToScreen(r);
            Origin += new Vector2(r.x, r.y);
        }

        public static void EndGroup() => (Origin, _clip) = Groups.Pop();

        /// <summary>Draws the window's content in its space, unclipped, and returns its rect, moved if DragWindow dragged it.</summary>
        public static Rect Window(int id, Rect r, WindowFunction func, string title, GUIStyle style)
        {
            Add("window", title, r, style);
            _window = id;
            _windowRect = r;
            Groups.Push((Origin, _clip));
            Origin += new Vector2(r.x, r.y);
            GUILayout.BeginArea(new Rect(style.padding.left, style.padding.top, r.width - style.padding.left - style.padding.right, r.height));
            func(id);
            GUILayout.EndArea();
            EndGroup();
            return _windowRect;
        }

        public static void DragWindow(Rect r)
        {
            Event e = Event.current;
            Vector2 p = matrix.InversePoint(e.ScreenMouse);
            if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
            {
                _dragging = _window;
                _grab = p - new Vector2(_windowRect.x, _windowRect.y);
                e.Use();
            }
            else if (_dragging == _window && e.type == EventType.MouseDrag)
            {
                _windowRect.x = p.x - _grab.x;
                _windowRect.y = p.y - _grab.y;
                e.Use();
            }
            else if (_dragging == _window && e.rawType == EventType.MouseUp)
                _dragging = -1;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly float Value;
        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
    }

    public static class GUILayout
    {
        private class Group { public bool Horizontal; public float Left, Top, X, Y, Width, Height; }
        private static readonly Stack<Group> Groups = new Stack<Group>();

        internal static void BeginArea(Rect r)
        {
            Groups.Clear();
            Groups.Push(new Group { Left = r.x, X = r.x, Top = r.y, Y = r.y, Width = r.width });
        }

        internal static void EndArea() => Groups.Pop();

        /// <summary>The next rect of the current group: full width down a column, the asked width along a row.</summary>
        internal static Rect Next(float w, float h, GUILayoutOption[] options)
        {
            bool fixedWidth = false, expand = false;
            foreach (GUILayoutOption o in options)
            {
                if (o.Kind == "width") { w = o.Value; fixedWidth = true; }
                else if (o.Kind == "height") h = o.Value;
                else expand = o.Value > 0f;
            }
            Group g = Groups.Peek();
            if (!g.Horizontal && !fixedWidth) w = g.Width;
            if (g.Horizontal && expand) w = Math.Max(w, g.Left + g.Width - g.X);
            var r = new Rect(g.X, g.Y, w, h);
            if (g.Horizontal) { g.X += w + 4f; g.Height = Math.Max(g.Height, h); }
            else g.Y += h + 4f;
            return r;
        }

        private static void Begin(bool horizontal, float scroll)
        {
            Group p = Groups.Peek();
            Groups.Push(new Group { Horizontal = horizontal, Left = p.X, X = p.X, Top = p.Y - scroll, Y = p.Y - scroll, Width = p.Width });
        }

        private static void End()
        {
            Group g = Groups.Pop();
            Next(g.Width, g.Horizontal ? g.Height : g.Y - g.Top, Array.Empty<GUILayoutOption>());
        }

        private static float FontSize(GUIStyle s) => s.fontSize > 0 ? s.fontSize : 13f;
        private static float Height(GUIStyle s) => FontSize(s) + 8f + s.padding.top + s.padding.bottom;
        /// <summary>
        /// Estimates 0.55 of the font size per character after any tag-like text is stripped, even
        /// with richText off. Unity measures the glyphs of the style's font.
        /// </summary>
        private static float Width(string text, GUIStyle s) =>
            Regex.Replace(text, "<.*?>", "").Length * FontSize(s) * 0.55f + s.padding.left + s.padding.right;

        public static GUILayoutOption Width(float w) => new GUILayoutOption("width", w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption("height", h);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expand", expand ? 1f : 0f);

        public static void BeginHorizontal() => Begin(true, 0f);
        public static void EndHorizontal() => End();
        /// <summary>The content is laid out from the scroll position up; the host does not scroll.</summary>
        public static Vector2 BeginScrollView(Vector2 scroll, GUIStyle horizontal, GUIStyle vertical, params GUILayoutOption[] options)
        {
            Begin(false, scroll.y);
            return scroll;
        }
        public static void EndScrollView() => End();

        public static void Space(float pixels)
        {
            Group g = Groups.Peek();
            if (g.Horizontal) g.X += pixels;
            else g.Y += pixels;
        }

        /// <summary>A fixed gap: a one-pass layout has no leftover room to share out.</summary>
        public static void FlexibleSpace() => Space(12f);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Label(Next(Width(text, style), Height(style), options), text, style);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Control("button", text, Next(Width(text, style), Height(style), options), style).Control == GUI.Click;

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Drawn d = GUI.Control("toggle", text, Next(Width(text, style) + 20f, Height(style), options), style);
            d.Value = value ? 1f : 0f;
            return d.Control == GUI.Click ? !value : value;
        }

        /// <summary>Returns the value the host set for this control, kept within min and max, else the given one as it is, as an untouched Unity slider does.</summary>
        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] options)
        {
            Drawn d = GUI.Control("slider", null, Next(100f, 12f, options), null);
            d.Value = d.Control == GUI.Slide ? Mathf.Clamp(GUI.SlideValue, min, max) : value;
            d.Min = min;
            d.Max = max;
            return d.Value;
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Next(width, height, options);
    }

    public static class GUIUtility
    {
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot)
        {
            var p = new Vector3(pivot.x, pivot.y, 0f);
            var one = new Vector3(1f, 1f, 1f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.identity, one) * Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale.x, scale.y, 1f))
                         * Matrix4x4.TRS(-p, Quaternion.identity, one) * GUI.matrix;
        }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.white;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        /// <summary>
        /// Makes a new style on each read, so changes to it are lost; Unity hands out one shared
        /// instance.
        /// </summary>
        public static GUIStyle none => new GUIStyle();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public RectOffset border = new RectOffset(), padding = new RectOffset();
        public Vector2 contentOffset;
        public bool richText, wordWrap;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();

        public GUIStyle() { }

        /// <summary>A copy whose states are its own.</summary>
        public GUIStyle(GUIStyle other)
        {
            foreach (var f in typeof(GUIStyle).GetFields())
                if (!f.IsStatic) f.SetValue(this, f.GetValue(other) is GUIStyleState s ? s.Copy() : f.GetValue(other));
        }
    }

    public class GUISkin
    {
        public GUIStyle window = new GUIStyle { padding = new RectOffset(8, 8, 20, 8) };
        public GUIStyle button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle toggle = new GUIStyle { padding = new RectOffset(16, 0, 3, 3) };
        public GUIStyle label = new GUIStyle();
        public GUIStyle verticalScrollbar = new GUIStyle();
    }

    public class GUIContent
    {
        public string text = "";
        public static GUIContent none => new GUIContent();
    }
}
