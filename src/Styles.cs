/*
 * Holds the menu's shared look: colors, GUIStyles and cached textures, plus helpers that paint
 * rounded rectangles, bars and the window frame. Init builds the label and button styles from
 * GUI.skin, so it has to run inside OnGUI before any style field is read. It does the work once,
 * and again only if Title is null. Button backgrounds come from Rounded, which bakes a small
 * anti-aliased rounded texture per color. Fill, Border, Bar and Window instead use
 * GUI.DrawTexture's corner radius and paint only during Repaint events.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HowToFishMon
{
    internal static class Styles
    {
        // One look for the whole menu.
        public static readonly Color Panel = new Color(0.09f, 0.11f, 0.16f, 0.97f);
        public static readonly Color PanelDark = new Color(0.05f, 0.07f, 0.11f, 0.92f);
        public static readonly Color Header = new Color(0.13f, 0.17f, 0.25f, 1f);
        public static readonly Color Accent = new Color(0.35f, 0.65f, 1f, 1f);
        /// <summary>
        /// Corner radius for Fill and Border; Draw lowers it to half the shorter side for small
        /// rects.
        /// </summary>
        private const float Radius = 6f;
        private const float WindowRadius = 12f;
        public static GUIStyle Title, TitleRight, Body, BodyBold, BodyRight, BodyWrap, Small, SmallWrap, SmallBold, SmallRight, Dim, Toast, Message;
        public static GUIStyle Plate, Floater;
        public static GUIStyle Center, Button, DangerButton, MoveButton, TabOn, TabOff, Chip, Field;
        private static readonly Dictionary<Color, Texture2D> Tex = new Dictionary<Color, Texture2D>();
        private static readonly Dictionary<Color, Texture2D> RoundTex = new Dictionary<Color, Texture2D>();
        private static bool _ready;

        public static Texture2D Solid(Color c)
        {
            // The second test is Unity's object check, so a texture destroyed elsewhere is rebuilt
            // rather than returned.
            if (Tex.TryGetValue(c, out var t) && t) return t;
            t = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            Tex[c] = t;
            return t;
        }

        /// <summary>
        /// Each label is a copy of the current skin's label, with rich text on, overflow clipped
        /// and white text unless a color is given.
        /// </summary>
        private static GUIStyle Label(int size, FontStyle fs = FontStyle.Normal, TextAnchor a = TextAnchor.MiddleLeft, Color? col = null, bool wrap = false) =>
            new GUIStyle(GUI.skin.label)
            {
                fontSize = size, fontStyle = fs, alignment = a, richText = true, wordWrap = wrap,
                clipping = TextClipping.Clip, normal = { textColor = col ?? Color.white }
            };

        private const int RoundSize = 32;
        private const int RoundRadius = 8;

        /// <summary>
        /// Bakes a 32×32 rounded rectangle with 8px corners, cached per color. Each pixel center is
        /// clamped into the inner square from 8 to 24, and its distance from that clamped point
        /// sets its alpha.
        /// </summary>
        private static Texture2D Rounded(Color c)
        {
            if (RoundTex.TryGetValue(c, out var t) && t) return t;
            t = new Texture2D(RoundSize, RoundSize, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            for (int y = 0; y < RoundSize; y++)
                for (int x = 0; x < RoundSize; x++)
                {
                    // Example: the center pixel is 0 away, so 8.5 clamps to full alpha. Pixel
                    // (0,0), centered at (0.5,0.5), is about 10.6 from (8,8) and is fully clear. A
                    // pixel exactly 8 away gets 0.5.
                    float px = x + 0.5f, py = y + 0.5f;
                    var corner = new Vector2(Mathf.Clamp(px, RoundRadius, RoundSize - RoundRadius),
                        Mathf.Clamp(py, RoundRadius, RoundSize - RoundRadius));
                    // A 1px anti-aliased edge, brighter at the top so it has pop.
                    float alpha = Mathf.Clamp01(RoundRadius - Vector2.Distance(new Vector2(px, py), corner) + 0.5f);
                    // Texture row 0 is the bottom, so the shade runs from 0.9 at the bottom edge
                    // to 1.12 at the top.
                    float shade = Mathf.Lerp(0.9f, 1.12f, y / (float)(RoundSize - 1));
                    t.SetPixel(x, y, new Color(c.r * shade, c.g * shade, c.b * shade, c.a * alpha));
                }
            t.Apply();
            RoundTex[c] = t;
            return t;
        }

        private static Color Shade(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);

        /// <summary>
        /// The base color is used when normal and when focused, the hover color on hover, and the
        /// hover color darkened to 80% while pressed. Text is white in all four states.
        /// </summary>
        private static GUIStyle Btn(Color bg, Color hover, int size = 16)
        {
            var s = new GUIStyle(GUI.skin.button)
            {
                fontSize = size, richText = true, alignment = TextAnchor.MiddleCenter, wordWrap = true,
                normal = { background = Rounded(bg) }, hover = { background = Rounded(hover) },
                active = { background = Rounded(Shade(hover, 0.8f)) },
                focused = { background = Rounded(bg) },
                // Big enough that the rounded edges never show through a button.
                border = new RectOffset(9, 9, 9, 9)
            };
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = Color.white;
            return s;
        }

        public static void Init()
        {
            if (_ready && Title != null) return;
            _ready = true;
            Title = Label(24, FontStyle.Bold);
            TitleRight = Label(22, FontStyle.Bold, TextAnchor.MiddleRight);
            Body = Label(18);
            BodyBold = Label(18, FontStyle.Bold);
            BodyRight = Label(17, FontStyle.Bold, TextAnchor.MiddleRight);
            BodyWrap = Label(17, FontStyle.Normal, TextAnchor.UpperLeft, null, true);
            Small = Label(15);
            SmallWrap = Label(15, FontStyle.Normal, TextAnchor.UpperLeft, null, true);
            SmallBold = Label(15, FontStyle.Bold);
            SmallRight = Label(15, FontStyle.Bold, TextAnchor.MiddleRight);
            Dim = Label(14, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.7f, 0.75f, 0.85f));
            Toast = Label(18, FontStyle.Bold, TextAnchor.MiddleCenter);
            Message = Label(24, FontStyle.Normal, TextAnchor.UpperLeft, null, true);
            Center = Label(16, FontStyle.Normal, TextAnchor.MiddleCenter);
            Plate = Label(14, FontStyle.Bold, TextAnchor.MiddleCenter);
            Floater = Label(20, FontStyle.Bold, TextAnchor.MiddleCenter);
            Chip = Label(13, FontStyle.Bold, TextAnchor.MiddleCenter);

            // Example: Button's pressed color is (0.24, 0.36, 0.544), its hover color times 0.8.
            Button = Btn(new Color(0.22f, 0.32f, 0.48f), new Color(0.30f, 0.45f, 0.68f));
            DangerButton = Btn(new Color(0.55f, 0.18f, 0.18f), new Color(0.75f, 0.25f, 0.25f));
            MoveButton = Btn(new Color(0f, 0f, 0f, 0.15f), new Color(1f, 1f, 1f, 0.2f), 17);
            TabOn = Btn(Shade(Accent, 0.8f), Accent);
            TabOff = Btn(new Color(1f, 1f, 1f, 0.08f), new Color(1f, 1f, 1f, 0.18f));
            // All three field states use the same cached translucent Solid texture, so hover and
            // focus look like the normal state.
            Field = new GUIStyle(GUI.skin.textField) { fontSize = 15, normal = { textColor = Color.white, background = Solid(new Color(1f, 1f, 1f, 0.12f)) }, focused = { textColor = Color.white, background = Solid(new Color(1f, 1f, 1f, 0.12f)) }, hover = { textColor = Color.white, background = Solid(new Color(1f, 1f, 1f, 0.12f)) } };
        }

        // GUI.DrawTexture supports real rounded corners; plain box fills don't.
        private static void Draw(Rect r, Color c, float border, float radius)
        {
            // Example: a 200×8 rect asks for radius 6 but gets 4, half its height.
            if (Event.current.type != EventType.Repaint || r.width <= 0 || r.height <= 0) return;
            radius = Mathf.Min(radius, Mathf.Min(r.width, r.height) * 0.5f);
            // A border width of 0 fills the shape; a positive width draws only an outline of that
            // thickness.
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, c, border, radius);
        }

        public static void Fill(Rect r, Color c) => Draw(r, c, 0f, Radius);
        public static void Border(Rect r, Color c, float width) => Draw(r, c, width, Radius);

        // The looks of the menu window itself: a dimmed screen and a soft shadow behind it,
        // a rounded panel with a rounded header, and an accent line under the header.
        public static void Window(Rect r, float headerH)
        {
            if (Event.current.type != EventType.Repaint) return;
            // A huge rect darkens the whole screen with 35% black behind the window.
            Draw(new Rect(-5000, -5000, 20000, 20000), new Color(0f, 0f, 0f, 0.35f), 0f, 0f);
            // Four shadow layers, each 3px wider on every side than the one before and shifted 8px
            // down. The outermost reaches 12px out with a 24px radius, and the 9% alphas stack
            // darker toward the window.
            for (int i = 1; i <= 4; i++)
                Draw(new Rect(r.x - i * 3, r.y - i * 3 + 8, r.width + i * 6, r.height + i * 6), new Color(0f, 0f, 0f, 0.09f), 0f, WindowRadius + i * 3);
            Draw(r, Panel, 0f, WindowRadius);
            Draw(new Rect(r.x, r.y, r.width, headerH), Header, 0f, WindowRadius);
            // Square off the header's bottom corners; the accent line goes right after it.
            Draw(new Rect(r.x, r.y + headerH - WindowRadius, r.width, WindowRadius), Header, 0f, 0f);
            Draw(new Rect(r.x, r.y + headerH - 2, r.width, 2), new Color(Accent.r, Accent.g, Accent.b, 0.85f), 0f, 0f);
            // A 1.5px outline in the accent color at 40% alpha is drawn last, over the header.
            Draw(r, new Color(Accent.r, Accent.g, Accent.b, 0.4f), 1.5f, WindowRadius);
        }

        public static void Bar(Rect r, float frac, Color c)
        {
            // A radius of half the height gives round ends. A 200px bar at 0.35 fills 70px. A frac
            // of 0 draws no fill, because Draw skips zero widths.
            float round = r.height * 0.5f;
            Draw(r, new Color(0f, 0f, 0f, 0.55f), 0f, round);
            Draw(new Rect(r.x, r.y, r.width * Mathf.Clamp01(frac), r.height), c, 0f, round);
        }

        public static void HpBar(Rect r, float frac)
        {
            frac = Mathf.Clamp01(frac);
            // Exactly 0.5 is yellow, not green; 0.2 and below is red.
            Color c = frac > 0.5f ? new Color(0.3f, 0.85f, 0.4f) : frac > 0.2f ? new Color(0.95f, 0.8f, 0.2f) : new Color(0.95f, 0.3f, 0.25f);
            Bar(r, frac, c);
        }

        public static void TypeChip(Rect r, MonType t)
        {
            // The label uses the Chip style, so Init must have run first.
            Fill(r, TypeChart.ColorOf(t));
            GUI.Label(r, t.ToString().ToUpperInvariant(), Chip);
        }

        /// <summary>
        /// Returns true for the event in which the tab was clicked; on picks the highlighted style.
        /// </summary>
        public static bool Tab(Rect r, string text, bool on) => GUI.Button(r, text, on ? TabOn : TabOff);
    }
}
