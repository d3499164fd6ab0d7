using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RouteOptimizer
{
    /// <summary>
    /// A dark sci-fi look for our windows: deep navy panels with a teal edge,
    /// sharp-cornered buttons that light up when hovered or pressed.
    /// </summary>
    internal static class GameSkin
    {
        public static readonly Color Text = new Color(0.86f, 0.92f, 0.96f, 1f);
        public static readonly Color TextDim = new Color(0.62f, 0.70f, 0.76f, 1f);
        public static readonly Color Accent = new Color(0.38f, 0.84f, 1f, 1f);
        private static readonly Color Panel = new Color(0.06f, 0.11f, 0.16f, 0.94f);
        private static readonly Color TitleBand = new Color(0.11f, 0.19f, 0.26f, 0.97f);
        private static readonly Color Edge = new Color(0.38f, 0.84f, 1f, 0.35f);
        private static readonly Color ButtonFill = new Color(0.16f, 0.25f, 0.33f, 0.95f);
        private static readonly Color ButtonHover = new Color(0.22f, 0.35f, 0.45f, 0.98f);
        private static readonly Color ButtonPressed = new Color(0.12f, 0.42f, 0.56f, 1f);
        private static readonly Color SelectedFill = new Color(0.14f, 0.50f, 0.68f, 1f);
        private static readonly Color FieldFill = new Color(0.03f, 0.07f, 0.10f, 0.95f);
        private static readonly Color FieldEdge = new Color(0.30f, 0.40f, 0.48f, 1f);

        private static GUISkin skin;
        private static bool builtZh;
        private static readonly List<Texture2D> textures = new List<Texture2D>();
        private static Font osFont;

        /// <summary>Button style for the choice that is currently in force.</summary>
        public static GUIStyle SelectedButton { get; private set; }
        /// <summary>Label style for a tick box drawn with <see cref="Toggle"/>.</summary>
        public static GUIStyle Check { get; private set; }
        /// <summary>Small de-emphasised helper text.</summary>
        public static GUIStyle DimLabel { get; private set; }
        /// <summary>Section heading inside a panel.</summary>
        public static GUIStyle Header { get; private set; }
        /// <summary>Ticked and unticked box images: a ringed square, filled in the middle when ticked.</summary>
        public static Texture2D CheckOn { get; private set; }
        public static Texture2D CheckOff { get; private set; }
        public static Texture2D BannerFill { get; private set; }

        /// <summary>The font our windows are drawn with; null if none was found.</summary>
        public static Font GameFont { get; private set; }

        public static GUISkin Skin
        {
            get
            {
                // Rebuilt when L.Zh differs from the language the current skin was built for, so a
                // language switch can change the font.
                if (skin == null || builtZh != L.Zh) Build();
                return skin;
            }
        }

        private static void Build()
        {
            // Reads GUI.skin, which Unity allows only inside OnGUI. Skin must therefore first be
            // read from OnGUI.
            // The skin copy, textures and OS font of an earlier build are destroyed first, so a
            // language switch leaves none of them behind.
            if (skin != null) Object.Destroy(skin);
            foreach (var t in textures) Object.Destroy(t);
            textures.Clear();
            if (osFont != null) Object.Destroy(osFont);
            osFont = null;
            skin = Object.Instantiate(GUI.skin);
            // Keeps the copied skin out of scene saving and out of UnloadUnusedAssets.
            skin.hideFlags = HideFlags.HideAndDontSave;

            // Use the game's own UI font. When the interface is in Chinese and that font cannot
            // draw the glyphs, fall back to a Chinese font from the OS.
            builtZh = L.Zh;
            GameFont = FindGameFont();
            if (builtZh && !CanDrawChinese(GameFont))
                GameFont = (osFont = ChineseOsFont()) ?? GameFont;
            if (GameFont != null) skin.font = GameFont;

            skin.settings.cursorColor = Accent;
            skin.settings.selectionColor = new Color(Accent.r, Accent.g, Accent.b, 0.35f);

            // 16x40 nine-slice: a one-pixel edge, a title band, an accent line at row 26, then the panel.
            var panelBack = Make(16, 40, (x, top, w, h) =>
            {
                // Rows count from the top: row 0 and row 39 are edge, rows 1–25 title band, row 26
                // accent line, rows 27–38 panel.
                if (x == 0 || x == w - 1 || top == 0 || top == h - 1) return Edge;
                return top < 26 ? TitleBand : top == 26 ? new Color(Accent.r, Accent.g, Accent.b, 0.7f) : Panel;
            });
            SetAll(skin.window, panelBack, Accent);
            // A top border of 28 keeps rows 0–27 (band plus accent line) unscaled. Only rows 28–37
            // stretch with the window height.
            skin.window.border = new RectOffset(2, 2, 28, 2);
            skin.window.padding = new RectOffset(12, 12, 36, 12);
            skin.window.contentOffset = new Vector2(0, -30);
            skin.window.alignment = TextAnchor.UpperCenter;
            skin.window.fontSize = 15;
            skin.window.fontStyle = FontStyle.Bold;

            skin.label.normal.textColor = Text;
            skin.label.fontSize = 14;

            // Copied from skin.label after its colour and size are set, so these styles inherit
            // the font. Keep them after those lines.
            DimLabel = new GUIStyle(skin.label) { wordWrap = true, fontSize = 13 };
            DimLabel.normal.textColor = TextDim;

            Header = new GUIStyle(skin.label) { fontStyle = FontStyle.Bold, fontSize = 14, margin = new RectOffset(4, 4, 6, 2) };
            Header.normal.textColor = Accent;

            var button = skin.button;
            // Boxed textures are 8x8. With the 2-pixel border below, the edge pixel and one fill
            // pixel stay unscaled on each side.
            button.normal.background = Boxed(ButtonFill, Edge);
            button.hover.background = Boxed(ButtonHover, new Color(Accent.r, Accent.g, Accent.b, 0.7f));
            button.active.background = Boxed(ButtonPressed, Accent);
            // Keep unity's default states from showing the stock box.
            button.focused.background = button.normal.background;
            // The on* states are used when a button is drawn as on, as a toggle does. Mapping them
            // to the plain states keeps the stock look out.
            button.onNormal.background = button.normal.background;
            button.onHover.background = button.hover.background;
            button.onActive.background = button.active.background;
            button.normal.textColor = Text;
            button.hover.textColor = Color.white;
            button.active.textColor = Color.white;
            button.focused.textColor = Text;
            button.onNormal.textColor = Text;
            button.onHover.textColor = Color.white;
            button.onActive.textColor = Color.white;
            button.border = new RectOffset(2, 2, 2, 2);
            button.padding = new RectOffset(10, 10, 5, 5);
            button.fontSize = 14;
            button.alignment = TextAnchor.MiddleCenter;

            // Copies button as fully set up above, so it must stay after those settings.
            SelectedButton = new GUIStyle(button) { fontStyle = FontStyle.Bold };
            var selected = Boxed(SelectedFill, Accent);
            SelectedButton.normal.background = selected;
            SelectedButton.hover.background = Boxed(new Color(0.18f, 0.58f, 0.78f, 1f), Accent);
            SelectedButton.active.background = selected;
            SelectedButton.normal.textColor = Color.white;
            SelectedButton.hover.textColor = Color.white;

            // Text boxes, search fields and the rename box, which otherwise showed Unity's light fill.
            var field = skin.textField;
            var fieldBack = Boxed(FieldFill, FieldEdge);
            field.normal.background = fieldBack;
            field.hover.background = Boxed(FieldFill, new Color(Accent.r, Accent.g, Accent.b, 0.6f));
            field.focused.background = Boxed(FieldFill, Accent);
            field.active.background = field.focused.background;
            field.onNormal.background = fieldBack;
            field.normal.textColor = Text;
            field.hover.textColor = Text;
            field.focused.textColor = Color.white;
            field.border = new RectOffset(2, 2, 2, 2);
            field.padding = new RectOffset(6, 6, 4, 4);
            field.fontSize = 14;

            // A white fill takes GUI.backgroundColor as its exact colour, letting DrawBannerPanel
            // tint it freely. The edge stays reddish.
            BannerFill = Boxed(Color.white, new Color(1f, 0.55f, 0.5f, 1f));
            SetAll(skin.box, BannerFill, Text);
            skin.box.border = new RectOffset(2, 2, 2, 2);

            // Tick boxes as images: a ringed square, with a filled centre when ticked.
            CheckOff = Make(16, 16, (x, top, w, h) => OnEdge(x, top, w, h) ? Accent : FieldFill);
            // The centre square is pixels 4–11 of 16, leaving a 3-pixel unfilled gap (1–3 and
            // 12–14) inside the ring.
            CheckOn = Make(16, 16, (x, top, w, h) =>
                OnEdge(x, top, w, h) ? Accent :
                x >= 4 && x <= 11 && top >= 4 && top <= 11 ? Accent : FieldFill);
            Check = new GUIStyle(skin.label) { imagePosition = ImagePosition.ImageLeft,
                alignment = TextAnchor.MiddleLeft, padding = new RectOffset(0, 4, 3, 3) };
            Check.hover.textColor = Color.white;

            // A dark, narrow scroll bar with no arrow buttons.
            var scrollbar = skin.verticalScrollbar;
            scrollbar.normal.background = Make(4, 4, (x, top, w, h) => FieldFill);
            scrollbar.fixedWidth = 10;
            scrollbar.border = new RectOffset(0, 0, 0, 0);
            skin.verticalScrollbarThumb.normal.background = Boxed(ButtonHover, Edge);
            skin.verticalScrollbarThumb.fixedWidth = 10;
            skin.verticalScrollbarThumb.border = new RectOffset(2, 2, 2, 2);
            skin.verticalScrollbarUpButton.fixedHeight = 0;
            skin.verticalScrollbarDownButton.fixedHeight = 0;
            skin.scrollView.normal.background = null;
        }

        private static bool OnEdge(int x, int top, int w, int h) { return x == 0 || x == w - 1 || top == 0 || top == h - 1; }

        /// <summary>GUILayout.Toggle drawn with our tick box images. Returns the post-click value the
        /// way GUILayout.Toggle does.</summary>
        public static bool Toggle(bool value, string label, params GUILayoutOption[] options)
        {
            // Two spaces separate the label from the tick image. A null or empty label draws the
            // image alone.
            bool clicked = GUILayout.Button(new GUIContent(string.IsNullOrEmpty(label) ? "" : "  " + label,
                value ? CheckOn : CheckOff), Check, options);
            // The value only flips on the frame the box is clicked.
            return clicked ? !value : value;
        }

        private static GUIStyle bannerBox, bannerLine, bannerTitle, bannerSnoozed;
        private static GUISkin bannerBoxSkin;
        public static GUIStyle BannerLine { get { EnsureBannerStyles(); return bannerLine; } }
        public static GUIStyle BannerTitle { get { EnsureBannerStyles(); return bannerTitle; } }
        public static GUIStyle BannerSnoozed { get { EnsureBannerStyles(); return bannerSnoozed; } }

        /// <summary>Built once per skin rather than every frame.</summary>
        private static void EnsureBannerStyles()
        {
            // Rebuilt whenever Build has replaced the skin object. A set built from GUI.skin while
            // skin was null is replaced once skin exists.
            if (bannerBox != null && bannerBoxSkin == skin) return;
            bannerBoxSkin = skin;
            // The GUI.skin fallback also needs to run inside OnGUI.
            var src = skin ?? GUI.skin;
            bannerBox = new GUIStyle(src.box) { fontSize = 15, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft, wordWrap = true };
            bannerBox.normal.textColor = Color.white;
            bannerLine = new GUIStyle(src.label) { wordWrap = true, fontSize = 14 };
            bannerLine.normal.textColor = Color.white;
            bannerTitle = new GUIStyle(bannerLine) { fontSize = 15, fontStyle = FontStyle.Bold };
            bannerSnoozed = new GUIStyle(bannerLine) { fontStyle = FontStyle.Italic };
            bannerSnoozed.normal.textColor = new Color(1, 1, 1, 0.6f);
        }

        /// <summary>Panel behind alarm text, with a coloured strip on the left that pulses
        /// while an alarm is active.</summary>
        public static void DrawBannerPanel(Rect r, bool alarming)
        {
            EnsureBannerStyles();
            // |sin(4t)| runs 0 to 1 and repeats every π/4 ≈ 0.79 s. With no alarm the panel is a
            // fixed dim red.
            float pulse = alarming ? Mathf.Abs(Mathf.Sin(Time.realtimeSinceStartup * 4f)) : 0f;
            // Both tints are restored afterwards so later GUI drawing is not coloured.
            var oldBack = GUI.backgroundColor;
            var oldColor = GUI.color;
            GUI.backgroundColor = alarming
                ? Color.Lerp(new Color(0.24f, 0.05f, 0.07f, 0.95f),
                             new Color(0.48f, 0.07f, 0.08f, 0.97f), pulse)
                : new Color(0.16f, 0.09f, 0.11f, 0.93f);
            GUI.Box(r, "", bannerBox);
            GUI.backgroundColor = oldBack;
            GUI.color = alarming
                ? Color.Lerp(new Color(1f, 0.25f, 0.2f, 0.8f),
                             new Color(1f, 0.45f, 0.35f, 1f), pulse)
                : new Color(0.75f, 0.35f, 0.35f, 0.7f);
            // A 4-pixel strip down the left edge. The white texture takes its colour from
            // GUI.color.
            GUI.DrawTexture(new Rect(r.x, r.y, 4f, r.height), Texture2D.whiteTexture);
            GUI.color = oldColor;
        }

        /// <summary>Does this font actually carry Chinese characters?</summary>
        private static bool CanDrawChinese(Font f)
        {
            if (f == null) return false;
            try
            {
                // Asks the font to rasterise sample characters first, then checks two of them.
                f.RequestCharactersInTexture("中文警报");
                return f.HasCharacter('中') && f.HasCharacter('报');
            }
            catch { return false; }
        }

        /// <summary>
        /// A Chinese font from the OS, for when the game's font lacks the glyphs.
        /// </summary>
        private static Font ChineseOsFont()
        {
            try
            {
                var f = Font.CreateDynamicFontFromOSFont(
                    new[] { "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "DengXian", "SimSun" }, 14);
                if (f != null) Plugin.Log?.LogInfo("Alarm windows use a Chinese system font: " +
                    string.Join(", ", f.fontNames ?? new string[0]));
                return f;
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogWarning("Could not load a Chinese system font: " + e.Message);
                return null;
            }
        }

        /// <summary>The game's own UI font, so our windows look like theirs rather than
        /// Unity's default. Found by scanning the live UI. Null if nothing suitable is found.</summary>
        private static Font FindGameFont()
        {
            try
            {
                if (UIRoot.instance == null) return null;
                // The most common font across the live UI, excluding unity's default.
                var counts = new Dictionary<Font, int>();
                // Passing true includes inactive objects, so closed windows count too.
                foreach (var t in UIRoot.instance.GetComponentsInChildren<Text>(true))
                {
                    // Skips Arial so the choice is the game's font rather than Unity's built-in
                    // one.
                    if (t.font == null || t.font.name == "Arial") continue;
                    counts.TryGetValue(t.font, out int c);
                    counts[t.font] = c + 1;
                }
                Font best = null;
                int bestCount = 0;
                // The strict > keeps whichever tied font is met first, and dictionary order is not
                // defined.
                foreach (var kv in counts) if (kv.Value > bestCount) { best = kv.Key; bestCount = kv.Value; }
                if (best != null) Plugin.Log?.LogInfo("Alarm windows use the game font '" + best.name + "'");
                return best;
            }
            catch (System.Exception e) { Plugin.Log?.LogWarning("Could not find the game's UI font: " + e.Message); return null; }
        }

        private static void SetAll(GUIStyle s, Texture2D tex, Color text)
        {
            // Every state gets the same texture and colour, so windows and boxes never change on
            // hover, press or focus.
            s.normal.background = tex; s.hover.background = tex; s.active.background = tex; s.focused.background = tex;
            s.onNormal.background = tex; s.onHover.background = tex; s.onActive.background = tex; s.onFocused.background = tex;
            s.normal.textColor = text; s.hover.textColor = text; s.active.textColor = text; s.focused.textColor = text;
            s.onNormal.textColor = text; s.onHover.textColor = text; s.onActive.textColor = text; s.onFocused.textColor = text;
        }

        /// <summary>An 8x8 fill with a one-pixel border, used nine-sliced.</summary>
        private static Texture2D Boxed(Color fill, Color edge)
        {
            return Make(8, 8, (x, top, w, h) => OnEdge(x, top, w, h) ? edge : fill);
        }

        private static Texture2D Make(int w, int h, System.Func<int, int, int, int, Color> colorAt)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Point filtering keeps one-pixel edges sharp when nine-sliced, and Clamp stops the
            // opposite edge bleeding in.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color[w * h];
            for (int top = 0; top < h; top++)
                for (int x = 0; x < w; x++)
                    pixels[(h - 1 - top) * w + x] = colorAt(x, top, w, h);
            tex.SetPixels(pixels);
            tex.Apply();
            // Kept referenced so the hidden textures stay reachable until the next Build destroys
            // them.
            textures.Add(tex);
            return tex;
        }
    }
}
