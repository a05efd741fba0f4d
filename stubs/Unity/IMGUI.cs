// Stand-in for Unity's immediate-mode GUI (IMGUI): records what each frame draws and takes clicks,
// typed text and slider values (and mouse-wheel scrolling of scroll views) queued between frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Records every control drawn each frame as a Control with its screen rect, clipped to the
    /// screen and to any open scroll views, and answers input queued between frames instead of real
    /// events. The queue methods store clicks, typed text, slider values and wheel deltas under a
    /// lock. BeginFrame moves one click and all other entries into per-frame lists, and each
    /// control consumes the entry whose point lies in its rect. EndFrame publishes the recorded
    /// list as Controls and drops unconsumed input. Calls must run BeginFrame, then the controls,
    /// then EndFrame, and the queue methods find their targets in the last published frame.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
        public Vector2 mousePosition { get; set; }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
        public string text { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        static readonly Regex Tags = new Regex("<[^>]+>");
        internal static string Plain(string s) => string.IsNullOrEmpty(s) ? "" : Tags.Replace(s, "");
        public static GUIStyle none { get; } = new GUIStyle { name = "none" };

        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public Vector2 contentOffset { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset overflow { get; set; } = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight; contentOffset = other.contentOffset;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = Copy(other.border); padding = Copy(other.padding); margin = Copy(other.margin); overflow = Copy(other.overflow);
        }
        static RectOffset Copy(RectOffset o) => o == null ? new RectOffset(0, 0, 0, 0) : new RectOffset(o.left, o.right, o.top, o.bottom);

        int Size => fontSize > 0 ? fontSize : 13;
        float CharW => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);
        float LineH => Size * 1.3f;
        string[] Lines(GUIContent c) => (richText ? Plain(c?.text) : c?.text ?? "").Replace("\r", "").Split('\n');

        /// <summary>
        /// Estimates size from character counts rather than measuring a font as Unity does. Width
        /// is the longest line times 0.55 of the font size (0.6 when bold, size 13 when unset) plus
        /// padding, and height is 1.3 times the size per line. For "OK" in the default button style
        /// that gives 2×7.15+12 = 26.3 by 16.9+6 = 22.9.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(content);
            float w = lines.Max(l => l.Length) * CharW + padding.left + padding.right;
            float h = lines.Length * LineH + padding.top + padding.bottom;
            return new Vector2(fixedWidth > 0 ? fixedWidth : w, fixedHeight > 0 ? fixedHeight : h);
        }
    }

    public class GUISkin
    {
        public GUIStyle box, label, button, toggle, textField, textArea, horizontalSlider, horizontalSliderThumb, verticalScrollbar, scrollView, window;

        public GUISkin()
        {
            var text = new Color(0.9f, 0.9f, 0.9f, 1f);
            GUIStyle S(string n, TextAnchor a, RectOffset pad, bool wrap = false) => new GUIStyle
            {
                name = n, alignment = a, padding = pad, wordWrap = wrap,
                normal = { textColor = text }, hover = { textColor = text }, active = { textColor = text }, focused = { textColor = text }
            };
            label = S("label", TextAnchor.UpperLeft, new RectOffset(2, 2, 1, 2), true);
            button = S("button", TextAnchor.MiddleCenter, new RectOffset(6, 6, 3, 3));
            box = S("box", TextAnchor.UpperCenter, new RectOffset(4, 4, 4, 4), true);
            toggle = S("toggle", TextAnchor.UpperLeft, new RectOffset(15, 0, 3, 0));
            textField = S("textfield", TextAnchor.UpperLeft, new RectOffset(3, 3, 3, 3));
            textField.clipping = TextClipping.Clip;
            textArea = new GUIStyle(textField) { name = "textarea", wordWrap = true };
            horizontalSlider = S("horizontalslider", TextAnchor.UpperLeft, new RectOffset(-1, -1, 0, 0));
            horizontalSliderThumb = S("horizontalsliderthumb", TextAnchor.UpperLeft, new RectOffset(7, 7, 0, 0));
            verticalScrollbar = S("verticalscrollbar", TextAnchor.UpperLeft, new RectOffset(0, 0, 0, 0));
            verticalScrollbar.fixedWidth = GUI.ScrollbarSize;
            scrollView = S("scrollview", TextAnchor.UpperLeft, new RectOffset(0, 0, 0, 0));
            window = S("window", TextAnchor.UpperCenter, new RectOffset(8, 8, 18, 8));
        }
    }

    public static class GUI
    {
        public sealed class Control
        {
            public string Kind { get; internal set; }
            public Rect Screen { get; internal set; }
            public string Text { get; internal set; } = "";
            public bool Enabled { get; internal set; }
            public bool Visible { get; internal set; }
            public float Value { get; internal set; }
            public float Min { get; internal set; }
            public float Max { get; internal set; }
            internal int Nest;

            static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
            static int I(float v) => (int)Math.Round(v);
            public override string ToString()
            {
                var s = $"{Kind} [{I(Screen.x)},{I(Screen.y)},{I(Screen.width)},{I(Screen.height)}] \"{Text.Replace("\r", "").Replace("\n", "\\n")}\"";
                if (Kind == "HorizontalSlider") s += $" value={F(Value)} range={F(Min)}..{F(Max)}";
                if (Kind == "ScrollView") s += $" scroll={F(Value)}/{F(Max)}";
                return Enabled ? s : s + " (disabled)";
            }
        }

        internal const float ScrollbarSize = 16f;
        static GUISkin _default, _skin;
        public static GUISkin skin { get => _skin ??= (_default ??= new GUISkin()); set => _skin = value; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }

        // The last complete frame's controls, in draw order.
        public static List<Control> Controls { get; private set; } = new List<Control>();
        static List<Control> _building = new List<Control>();
        struct Clip { public Rect Area; public Vector2 Offset; }
        static readonly List<Clip> _clips = new List<Clip>();

        static readonly object _lock = new object();
        static readonly Queue<Vector2> _clicks = new Queue<Vector2>();
        static readonly List<(Vector2 p, string v)> _texts = new List<(Vector2, string)>();
        static readonly List<(Vector2 p, float v)> _slides = new List<(Vector2, float)>();
        static readonly List<(Vector2 p, float v, int nest)> _wheels = new List<(Vector2, float, int)>();
        static Vector2? _click;
        static List<(Vector2 p, string v)> _textsNow = new List<(Vector2, string)>();
        static List<(Vector2 p, float v)> _slidesNow = new List<(Vector2, float)>();
        static List<(Vector2 p, float v, int nest)> _wheelsNow = new List<(Vector2, float, int)>();

        // ---- input, queued between frames (screen pixels, top-left origin)
        public static void QueueClick(Vector2 screenPoint) { lock (_lock) _clicks.Enqueue(screenPoint); }

        public static bool QueueClickText(string text)
        {
            text = text?.Trim();
            if (string.IsNullOrEmpty(text)) return false;
            var matchers = new Func<string, bool>[]
            {
                t => t == text, t => string.Equals(t, text, StringComparison.OrdinalIgnoreCase),
                t => t.Contains(text, StringComparison.Ordinal), t => t.Contains(text, StringComparison.OrdinalIgnoreCase)
            };
            var list = Controls;
            foreach (var m in matchers)
                foreach (var c in list)
                    if (c.Kind == "Button" && c.Enabled && c.Visible && m(GUIStyle.Plain(c.Text).Trim()))
                    {
                        QueueClick(c.Screen.center);
                        return true;
                    }
            return false;
        }

        public static bool QueueText(Vector2 point, string text)
        {
            lock (_lock) _texts.Add((point, text ?? ""));
            return Controls.Any(c => c.Kind == "TextField" && c.Visible && c.Screen.Contains(point));
        }

        public static bool QueueSlider(Vector2 point, float value)
        {
            lock (_lock) _slides.Add((point, value));
            return Controls.Any(c => c.Kind == "HorizontalSlider" && c.Visible && c.Screen.Contains(point));
        }

        // Mouse wheel over a scroll view: dy pixels (positive scrolls down) for the innermost
        // scrollable view under the point, applied on the next frame.
        public static bool QueueScroll(Vector2 point, float dy)
        {
            Control hit = null;
            foreach (var c in Controls)
                if (c.Kind == "ScrollView" && c.Visible && c.Max > 0 && c.Screen.Contains(point) && (hit == null || c.Nest >= hit.Nest)) hit = c;
            if (hit == null) return false;
            lock (_lock) _wheels.Add((point, dy, hit.Nest));
            return true;
        }

        public static bool HasInput { get { lock (_lock) return _clicks.Count + _texts.Count + _slides.Count + _wheels.Count > 0; } }

        public static string Dump() => string.Join("\n", Controls.Where(c => c.Visible).Select(c => c.ToString()));

        // ---- frame hooks, called by UnityEngine.Engine
        public static void BeginFrame()
        {
            lock (_lock)
            {
                _click = _clicks.Count > 0 ? _clicks.Dequeue() : (Vector2?)null;
                _textsNow = new List<(Vector2, string)>(_texts); _texts.Clear();
                _slidesNow = new List<(Vector2, float)>(_slides); _slides.Clear();
                _wheelsNow = new List<(Vector2, float, int)>(_wheels); _wheels.Clear();
            }
            _building = new List<Control>();
            Event.current = new Event { type = EventType.Repaint, mousePosition = _click ?? Vector2.zero };
        }

        public static void BeginBehaviour()
        {
            matrix = Matrix4x4.identity;
            color = contentColor = backgroundColor = Color.white;
            enabled = true; changed = false; depth = 0; _skin = null;
            _clips.Clear();
            Event.current.type = EventType.Repaint;
        }

        public static void EndFrame()
        {
            Controls = _building;
            _building = new List<Control>();
            _clips.Clear();
            _click = null;
            _textsNow.Clear(); _slidesNow.Clear(); _wheelsNow.Clear();
        }

        // ---- recording
        static Rect ToScreen(Rect r)
        {
            var a = matrix.MultiplyPoint3x4(new Vector3(r.x, r.y, 0f));
            var b = matrix.MultiplyPoint3x4(new Vector3(r.x + r.width, r.y + r.height, 0f));
            return new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.x, b.x), y0 = Math.Max(a.y, b.y);
            float x1 = Math.Min(a.x + a.width, b.x + b.width), y1 = Math.Min(a.y + a.height, b.y + b.height);
            return new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
        }

        static Control Add(string kind, Rect r, string text, float value = 0f)
        {
            var off = _clips.Count > 0 ? _clips[_clips.Count - 1].Offset : Vector2.zero;
            var full = ToScreen(new Rect(r.x + off.x, r.y + off.y, r.width, r.height));
            var vis = Intersect(full, new Rect(0f, 0f, Screen.width, Screen.height));
            if (_clips.Count > 0) vis = Intersect(vis, ToScreen(_clips[_clips.Count - 1].Area));
            bool visible = vis.width > 0f && vis.height > 0f;
            var c = new Control { Kind = kind, Screen = visible ? vis : full, Text = text ?? "", Enabled = enabled, Visible = visible, Value = value, Nest = _clips.Count };
            _building.Add(c);
            return c;
        }

        static bool Take<T>(List<(Vector2 p, T v)> list, Control c, out T value)
        {
            value = default;
            if (!c.Visible || !enabled) return false;
            int i = list.FindIndex(e => c.Screen.Contains(e.p));
            if (i < 0) return false;
            value = list[i].v;
            list.RemoveAt(i);
            return true;
        }

        // ---- controls
        public static void Label(Rect position, string text) => Add("Label", position, text);
        /// <summary>
        /// The style is ignored and only the position and text are recorded, whereas Unity draws
        /// the label with the style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Add("Label", position, text);

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        /// <summary>
        /// Returns true in a frame whose single queued click lies inside the visible rect, and
        /// consumes that click so later overlapping buttons miss it. Unity instead reports a press
        /// on mouse release, and this stub ignores both the event type and the style.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            var c = Add("Button", position, content?.text);
            if (_click is Vector2 p && c.Visible && enabled && c.Screen.Contains(p))
            {
                _click = null;
                changed = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Queued input replaces the whole string at once, cut to maxLength when that is positive,
        /// rather than arriving as key events as in Unity. The style is ignored.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            text ??= "";
            var c = Add("TextField", position, text);
            if (Take(_textsNow, c, out string typed))
            {
                if (maxLength > 0 && typed.Length > maxLength) typed = typed.Substring(0, maxLength);
                if (typed != text) changed = true;
                c.Text = text = typed;
            }
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            var c = Add("HorizontalSlider", position, "", value);
            c.Min = leftValue; c.Max = rightValue;
            if (Take(_slidesNow, c, out float v))
            {
                v = Math.Clamp(v, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
                if (v != value) changed = true;
                c.Value = value = v;
            }
            return value;
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
            => DrawTexture(position, image, scaleMode, alphaBlend, imageAspect, color, 0f, 0f);
        /// <summary>
        /// Nothing is drawn: only the rect (fitted for ScaleToFit) and the texture name are
        /// recorded, and color, alphaBlend, the border arguments and the other scale modes are
        /// ignored. For example, a 200×100 rect with a 1:1 image becomes 100×100 at x+50.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius)
        {
            if (scaleMode == ScaleMode.ScaleToFit && position.height > 0f && position.width > 0f)
            {
                float aspect = imageAspect > 0f ? imageAspect : image != null && image.height > 0 ? (float)image.width / image.height : 0f;
                if (aspect > 0f)
                {
                    float w = position.width, h = position.height;
                    if (aspect > w / h) h = w / aspect; else w = h * aspect;
                    position = new Rect(position.x + (position.width - w) / 2f, position.y + (position.height - h) / 2f, w, h);
                }
            }
            Add("DrawTexture", position, image != null ? image.name : "");
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
            => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            bool v = alwaysShowVertical || viewRect.height > position.height, h = alwaysShowHorizontal || viewRect.width > position.width;
            if (v && !h && viewRect.width > position.width - ScrollbarSize) h = true;
            if (h && !v && viewRect.height > position.height - ScrollbarSize) v = true;
            var area = new Rect(position.x, position.y, Math.Max(0f, position.width - (v ? ScrollbarSize : 0f)), Math.Max(0f, position.height - (h ? ScrollbarSize : 0f)));
            var c = Add("ScrollView", area, "");
            float maxX = Math.Max(0f, viewRect.width - area.width), maxY = Math.Max(0f, viewRect.height - area.height);
            if (maxY > 0f && c.Visible)
            {
                int i = _wheelsNow.FindIndex(e => e.nest == c.Nest && c.Screen.Contains(e.p));
                if (i >= 0) { scrollPosition.y += _wheelsNow[i].v; _wheelsNow.RemoveAt(i); changed = true; }
            }
            scrollPosition = new Vector2(Math.Clamp(scrollPosition.x, 0f, maxX), Math.Clamp(scrollPosition.y, 0f, maxY));
            c.Value = scrollPosition.y; c.Max = maxY;

            var parent = _clips.Count > 0 ? _clips[_clips.Count - 1] : new Clip { Area = new Rect(-1e7f, -1e7f, 2e7f, 2e7f), Offset = Vector2.zero };
            var abs = Intersect(new Rect(area.x + parent.Offset.x, area.y + parent.Offset.y, area.width, area.height), parent.Area);
            var off = new Vector2(parent.Offset.x + position.x - scrollPosition.x - viewRect.x, parent.Offset.y + position.y - scrollPosition.y - viewRect.y);
            _clips.Add(new Clip { Area = abs, Offset = off });
            return scrollPosition;
        }

        public static void EndScrollView() => EndScrollView(true);
        /// <summary>
        /// The flag is ignored, since wheel input is applied in BeginScrollView to the view whose
        /// nesting depth matches the queued entry; in Unity, EndScrollView handles the wheel when
        /// the flag is true.
        /// </summary>
        public static void EndScrollView(bool handleScrollWheel)
        {
            if (_clips.Count > 0) _clips.RemoveAt(_clips.Count - 1);
        }
    }
}
