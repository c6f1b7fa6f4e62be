/*
 * Builds a Valheim-styled IMGUI look once and shares it through public static styles, textures and
 * drawing helpers. Init optionally picks a font already loaded by the game and generates small
 * textures at runtime: framed panels, 1×1 fills and a gradient. It then derives GUIStyles from the
 * current GUI.skin. Init must therefore run inside OnGUI before any of these fields is used, since
 * they stay null until then. DrawHpBar and DrawSwatch stack rounded capsule styles from a cache
 * keyed by pixel height, which fills lazily on first draw. OutlineLabel and ShadowLabel draw
 * tag-stripped black copies beneath the styled text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PartyPlus
{
    /// <summary>
    /// Всё выглядит как у самого Valheim: пергаментный шрифт AveriaSerifLibre, тёплая палитра,
    /// деревянные панели с металлической окантовкой. Шрифт берётся из уже загруженной игры —
    /// плагин не несёт с собой никаких текстур и шрифтов.
    /// </summary>
    public static class ValheimTheme
    {
        // ---------------- палитра ----------------

        public static readonly Color Gold = new Color(0.86f, 0.66f, 0.30f);
        public static readonly Color GoldBright = new Color(1f, 0.82f, 0.45f);
        public static readonly Color TextLight = new Color(0.96f, 0.90f, 0.78f);
        public static readonly Color TextDim = new Color(0.62f, 0.57f, 0.50f);
        public static readonly Color Danger = new Color(0.95f, 0.38f, 0.30f);

        // ---------------- стили ----------------

        public static GUIStyle Window;
        public static GUIStyle Panel;
        public static GUIStyle Button;
        public static GUIStyle Toggle;
        public static GUIStyle Title;
        public static GUIStyle Label;
        public static GUIStyle LabelSmall;
        public static GUIStyle NameTag;
        public static GUIStyle BarText;
        public static GUIStyle PingIcon;
        public static Texture2D BarBack;
        public static Texture2D BarFill;
        public static Texture2D BarFrame;
        public static Texture2D Divider;

        /// <summary>
        /// Init is guarded by _ready, so styles are built once per session; settings read inside it
        /// take effect only on the next launch.
        /// </summary>
        private static bool _ready;
        private static Font _font;

        public static void Init()
        {
            if (_ready) return;
            _ready = true;

            // _font stays null when the option is off or no match is found, and a GUIStyle with a
            // null font falls back to the skin's default font.
            if (PartyPlusPlugin.UseGameFont.Value) _font = FindGameFont();

            var bgTex = Framed(new Color(0.12f, 0.09f, 0.06f, 0.92f), new Color(0.07f, 0.05f, 0.03f, 0.92f));
            var winTex = Framed(new Color(0.13f, 0.10f, 0.07f, 0.97f), new Color(0.08f, 0.06f, 0.04f, 0.97f));
            var btnTex = Framed(new Color(0.26f, 0.19f, 0.12f, 1f), new Color(0.18f, 0.13f, 0.08f, 1f));
            var btnHoverTex = Framed(new Color(0.36f, 0.27f, 0.16f, 1f), new Color(0.26f, 0.19f, 0.11f, 1f));
            var btnActiveTex = Framed(new Color(0.16f, 0.12f, 0.08f, 1f), new Color(0.12f, 0.09f, 0.06f, 1f));

            // A 5-pixel border keeps the three frame rings and the corner rivets at offset 2 of
            // each 16×16 Framed texture out of the stretched centre, so panels of any size keep
            // crisp edges.
            var frameBorder = new RectOffset(5, 5, 5, 5);

            // Copying GUI.skin.window keeps the window's drag and layout behaviour; the 34-pixel
            // top padding leaves room for the title, which contentOffset pushes 6 pixels down.
            Window = new GUIStyle(GUI.skin.window)
            {
                font = _font,
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperCenter,
                border = frameBorder,
                padding = new RectOffset(14, 14, 34, 14),
                contentOffset = new Vector2(0f, 6f),
            };
            // The same texture and colour in every state keep the window from changing look on
            // hover, click or focus.
            SetAll(Window, winTex, GoldBright);

            // Built from scratch instead of from a skin style, so it carries only the frame and no
            // text or padding settings.
            Panel = new GUIStyle { border = frameBorder, normal = { background = bgTex } };

            Button = new GUIStyle(GUI.skin.button)
            {
                font = _font,
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                border = frameBorder,
                padding = new RectOffset(10, 10, 6, 6),
                alignment = TextAnchor.MiddleCenter,
            };
            Button.normal.background = btnTex;
            Button.normal.textColor = TextLight;
            Button.hover.background = btnHoverTex;
            Button.hover.textColor = GoldBright;
            Button.active.background = btnActiveTex;
            Button.active.textColor = Gold;
            // Focused uses the normal look, so a button holding keyboard focus renders like an
            // idle one.
            Button.focused = Button.normal;

            Toggle = new GUIStyle(GUI.skin.toggle)
            {
                font = _font,
                fontSize = 14,
            };
            Toggle.normal.textColor = Toggle.onNormal.textColor = TextLight;
            Toggle.hover.textColor = Toggle.onHover.textColor = GoldBright;

            // These label styles have richText on, so callers can embed colour tags; OutlineLabel
            // and ShadowLabel strip those tags for their black copies.
            Title = MakeLabel(16, FontStyle.Bold, GoldBright);
            Label = MakeLabel(14, FontStyle.Normal, TextLight);
            LabelSmall = MakeLabel(12, FontStyle.Normal, TextDim);
            NameTag = MakeLabel(15, FontStyle.Bold, TextLight);
            NameTag.alignment = TextAnchor.MiddleCenter;
            BarText = MakeLabel(11, FontStyle.Bold, TextLight);
            BarText.alignment = TextAnchor.MiddleCenter;
            PingIcon = MakeLabel(26, FontStyle.Bold, GoldBright);
            PingIcon.alignment = TextAnchor.MiddleCenter;

            BarBack = Solid(new Color(0.10f, 0.03f, 0.02f, 0.9f));
            BarFrame = Solid(new Color(0f, 0f, 0f, 0.95f));
            // верх — светлый край от блика, низ — насыщенный красный: так полоска выглядит объёмной
            BarFill = VerticalGradient(new Color(0.92f, 0.26f, 0.18f), new Color(0.55f, 0.07f, 0.05f));
            // Semi-transparent gold, stretched by DrawDivider into a 1-pixel-high line.
            Divider = Solid(new Color(Gold.r, Gold.g, Gold.b, 0.45f));
        }

        public static void DrawPanel(Rect r) => GUI.Box(r, GUIContent.none, Panel);

        /// <summary>
        /// Draws three layers: a dark capsule outline at the full rect, a background capsule inset
        /// by 2 pixels, and a tinted fill capsule clipped to the health fraction. Because the fill
        /// is drawn at full inner width inside a narrower group, its right end is cut off rather
        /// than squeezed, so the left cap keeps its shape at low health.
        /// </summary>
        public static void DrawHpBar(Rect r, float hp, float max, bool withText)
        {
            // Max is floored at 1 to avoid division by zero: hp 45 of max 150 gives k = 0.3, hp 0
            // of max 0 gives k = 0 and no fill, and overheal above max clamps to 1.
            float k = Mathf.Clamp01(hp / Mathf.Max(1f, max));
            // тёмный скруглённый корпус + внутренняя выемка + заливка
            var outerPill = GetPill(Mathf.RoundToInt(r.height));
            GUI.Box(r, GUIContent.none, outerPill.Outline);

            var inner = new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f);
            var innerPill = GetPill(Mathf.RoundToInt(inner.height));
            GUI.Box(inner, GUIContent.none, innerPill.Back);

            if (k > 0f)
            {
                float low = PartyPlusPlugin.HpLowThreshold.Value;
                Color c = (low > 0f && k <= low) ? PartyPlusPlugin.HpLowColor.Value : PartyPlusPlugin.HpColor.Value;
                var keep = GUI.color;
                // Only the hue comes from the setting; the caller's GUI.color alpha is kept so
                // fades still apply, and the colour is restored afterwards.
                GUI.color = new Color(c.r, c.g, c.b, keep.a);
                // The group clips drawing to inner.width × k, and coordinates inside it are
                // relative, hence the fill box at (0, 0).
                GUI.BeginGroup(new Rect(inner.x, inner.y, inner.width * k, inner.height));
                GUI.Box(new Rect(0f, 0f, inner.width, inner.height), GUIContent.none, innerPill.Fill);
                GUI.EndGroup();
                GUI.color = keep;
            }
            if (withText)
                OutlineLabel(new Rect(r.x, r.y - 1f, r.width, r.height + 2f),
                             $"{Mathf.CeilToInt(hp)} / {Mathf.CeilToInt(max)}", BarText, 1);
        }

        /// <summary>Текст с обводкой, чтобы читался на любом фоне.</summary>
        public static void OutlineLabel(Rect r, string text, GUIStyle style, int thickness = 1)
        {
            // The black copies use a style with richText off, so tags would show literally; the
            // non-greedy pattern turns "<color=red>5</color>" into "5".
            string plain = Regex.Replace(text, "<.*?>", "");
            var edge = new GUIStyle(style) { richText = false };
            edge.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            // thickness 1 draws 8 offset copies (3×3 minus the centre) and thickness 2 draws 24,
            // so cost grows quickly with thickness.
            for (int ox = -thickness; ox <= thickness; ox++)
                for (int oy = -thickness; oy <= thickness; oy++)
                {
                    if (ox == 0 && oy == 0) continue;
                    GUI.Label(new Rect(r.x + ox, r.y + oy, r.width, r.height), plain, edge);
                }
            // The real text is drawn last so it sits on top of the black copies and keeps its
            // rich-text colours.
            GUI.Label(r, text, style);
        }

        // скруглённые капсулы, заготовленные под разные высоты — центральная секция тянется на любую ширину
        public class Pill
        {
            public GUIStyle Outline;
            public GUIStyle Back;
            public GUIStyle Fill;
        }

        /// <summary>
        /// Keyed by clamped height and never cleared, so at most 61 entries (heights 4 to 64), each
        /// holding three textures.
        /// </summary>
        private static readonly Dictionary<int, Pill> Pills = new Dictionary<int, Pill>();

        private static Pill GetPill(int h)
        {
            h = Mathf.Clamp(h, 4, 64);
            if (Pills.TryGetValue(h, out var p)) return p;
            p = new Pill
            {
                Outline = PillStyle(h, _ => new Color(0.03f, 0.04f, 0.05f, 0.92f)),
                Back = PillStyle(h, _ => new Color(0.10f, 0.13f, 0.16f, 0.85f)),
                Fill = PillStyle(h, y =>
                {
                    // Texture rows start at the bottom, so t = 0 is the bottom row: shade goes
                    // from 0.55 there to 1.0 at the top, and the band 0.6 < t < 0.85 is the
                    // highlight; h is at least 4, so h - 1 is never zero. The fill is greyscale so
                    // GUI.color can tint it to any hue.
                    float t = (float)y / (h - 1);
                    float shade = Mathf.Lerp(0.55f, 1.00f, t);        // сверху светлее, снизу темнее
                    Color c = new Color(shade, shade, shade, 1f);
                    if (t > 0.6f && t < 0.85f) c = Color.Lerp(c, Color.white, 0.35f); // непрерывный блик
                    return c;
                }),
            };
            Pills[h] = p;
            return p;
        }

        private static GUIStyle PillStyle(int h, System.Func<int, Color> colorAtRow)
        {
            // Two caps of radius h/2 plus a centre of h + 2 pixels: for h = 16, w = 34, caps are 8
            // pixels each and 18 centre pixels are stretched to the requested width.
            int w = h * 2 + 2;
            float r = h / 2f; // радиус скругления: половина высоты = полная капсула
            var tex = NewTex(w, h);
            tex.filterMode = FilterMode.Bilinear; // сглаживает края углов
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float fx = x + 0.5f, fy = y + 0.5f;
                    // расстояние до ближайшей точки горизонтального отрезка внутри капсулы
                    float cx = Mathf.Clamp(fx, r, w - r);
                    float d = Vector2.Distance(new Vector2(fx, fy), new Vector2(cx, r));
                    // A 1-pixel soft edge: d = r gives 0.5 coverage, d ≤ r - 0.5 is fully opaque,
                    // and d ≥ r + 0.5 is transparent.
                    float coverage = Mathf.Clamp01(r - d + 0.5f);
                    var c = colorAtRow(y);
                    c.a *= coverage;
                    tex.SetPixel(x, y, c);
                }
            tex.Apply();

            int cap = Mathf.FloorToInt(r);
            // The vertical border is 0, so the texture would be stretched vertically and distort
            // the caps if drawn at another height; this is why styles are cached per height.
            return new GUIStyle { border = new RectOffset(cap, cap, 0, 0), normal = { background = tex } };
        }

        /// <summary>Образец цвета: тёмная капсула-обводка, внутри заливка выбранным цветом.</summary>
        public static void DrawSwatch(Rect r, Color c)
        {
            var st = GetPill(Mathf.RoundToInt(r.height));
            GUI.Box(r, GUIContent.none, st.Outline);
            var inner = new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f);
            var keep = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, keep.a);
            GUI.Box(inner, GUIContent.none, GetPill(Mathf.RoundToInt(inner.height)).Fill);
            GUI.color = keep;
        }

        public static void DrawDivider(float x, float y, float w) => GUI.DrawTexture(new Rect(x, y, w, 1f), Divider);

        public static void ShadowLabel(Rect r, string text, GUIStyle style)
        {
            string plain = Regex.Replace(text, "<.*?>", "");
            var shadowStyle = new GUIStyle(style) { richText = false };
            shadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), plain, shadowStyle);
            GUI.Label(r, text, style);
        }

        /// <summary>
        /// ToHtmlStringRGB returns six hex digits without a leading '#' and drops alpha.
        /// </summary>
        public static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

        // ---------------- внутреннее ----------------

        private static GUIStyle MakeLabel(int size, FontStyle fs, Color c)
        {
            var s = new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = size,
                fontStyle = fs,
                richText = true,
                wordWrap = false,
            };
            s.normal.textColor = c;
            return s;
        }

        private static void SetAll(GUIStyle s, Texture2D bg, Color text)
        {
            s.normal.background = s.onNormal.background = bg;
            s.hover.background = s.onHover.background = bg;
            s.active.background = s.onActive.background = bg;
            s.focused.background = s.onFocused.background = bg;
            s.normal.textColor = s.onNormal.textColor = text;
            s.hover.textColor = s.onHover.textColor = text;
            s.active.textColor = s.onActive.textColor = text;
            s.focused.textColor = s.onFocused.textColor = text;
        }

        /// <summary>Прямоугольник с металлической окантовкой и угловыми креплениями — как ванильные панели.</summary>
        private static Texture2D Framed(Color top, Color bottom)
        {
            const int n = 16;
            var tex = NewTex(n, n);
            Color ironOuter = new Color(0f, 0f, 0f, 0.95f);
            Color ironInner = new Color(Gold.r * 0.85f, Gold.g * 0.85f, Gold.b * 0.85f, 1f);
            Color rivet = new Color(0.04f, 0.03f, 0.02f, 1f);

            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    int d = Mathf.Min(Mathf.Min(x, y), Mathf.Min(n - 1 - x, n - 1 - y));
                    Color c = d == 0 ? ironOuter
                        : d == 1 ? ironInner
                        : d == 2 ? rivet
                        : Color.Lerp(bottom, top, y / (float)(n - 1));
                    tex.SetPixel(x, y, c);
                }

            // крепления по углам
            foreach (var (cx, cy) in new[] { (2, 2), (13, 2), (2, 13), (13, 13) })
                tex.SetPixel(cx, cy, GoldBright);

            tex.Apply();
            return tex;
        }

        private static Texture2D Solid(Color c)
        {
            var tex = NewTex(1, 1);
            tex.SetPixel(0, 0, c);
            tex.Apply();
            return tex;
        }

        private static Texture2D VerticalGradient(Color top, Color bottom)
        {
            // 8 rows blend from bottom to top, and row 6, the one just below the top, is lightened
            // by 25 % as a highlight.
            const int h = 8;
            var tex = NewTex(1, h);
            for (int y = 0; y < h; y++)
            {
                Color c = Color.Lerp(bottom, top, y / (float)(h - 1));
                if (y == h - 2) c = Color.Lerp(c, Color.white, 0.25f); // маленький блик у верхней кромки
                tex.SetPixel(0, y, c);
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Point filtering and clamping keep generated pixels sharp and stop edges from wrapping.
        /// HideAndDontSave keeps these textures out of the hierarchy and stops Unity unloading them
        /// as unused assets, which the static fields that hold them for the whole session rely on.
        /// </summary>
        private static Texture2D NewTex(int w, int h)
        {
            return new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns loaded assets that are not in a scene. The lookups go
        /// from the exact name, to the "AveriaSerif" prefix, to any name containing "Norse", and
        /// the result is null if none match.
        /// </summary>
        private static Font FindGameFont()
        {
            var all = Resources.FindObjectsOfTypeAll<Font>();
            return all.FirstOrDefault(f => f.name == "AveriaSerifLibre-Bold")
                ?? all.FirstOrDefault(f => f.name.StartsWith("AveriaSerif"))
                ?? all.FirstOrDefault(f => f.name.Contains("Norse"));
        }
    }
}
