/*
 * Draws the route optimizer's window and its movable shortage banner each IMGUI frame, reading the
 * latest census from IlsCensus.Latest and the alarm state from IlsAlarm. DrawRoot is the entry
 * point: it scales the GUI matrix, then Draw places the banner and, while open, the window whose
 * DrawWindow picks one of four tabs (shortages, supply planets, Dashboard alarms, route review).
 * Anything that changes the save is armed by ConfirmButton or a plain button and then handed as a
 * closure to IlsActions.Queue rather than run inside the draw call. All state is static and kept
 * between frames: selections, scroll positions, the pending confirmation, tick boxes and a
 * route-review snapshot that stays fixed while the window is open. Closing the window after routes
 * were changed starts a wait, counted in game ticks, before the review tab makes new suggestions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace RouteOptimizer
{
    /// <summary>
    /// Holds only static state, so it lives as long as the game session; Reset clears the parts
    /// tied to one save when another is loaded.
    /// </summary>
    public static class IlsWindow
    {
        /// <summary>
        /// Fixed id passed to GUI.Window; Unity matches the window between frames by this id, so it
        /// has to stay constant and differ from other windows' ids.
        /// </summary>
        private const int WindowId = 228958626;
        /// <summary>
        /// Logical units, that is screen pixels divided by Scale; Draw overwrites width and height
        /// every frame, so only x and y carry over from here.
        /// </summary>
        private static Rect windowRect = new Rect(0, 0, 1080, 700);
        /// <summary>
        /// Game minutes of wait after closing the window with changed routes; OnClosed skips the
        /// wait when this is zero or less.
        /// </summary>
        public static float ReevaluateMinutes = 15f;
        // Where the alarm notice was left. NaN until the player drags it somewhere.
        internal static float NoticeFx = float.NaN;
        /// <summary>
        /// NoticeFx is the banner's horizontal centre as a fraction of screen width and NoticeFy
        /// its top edge as a fraction of height; DrawNotice uses them only when both are set.
        /// </summary>
        internal static float NoticeFy = float.NaN;
        /// <summary>
        /// Banner rectangle drawn this frame, in logical units; set to Rect.zero while hidden,
        /// which AddActiveRects and MouseOverUs detect through width &gt; 0.
        /// </summary>
        private static Rect noticeRect;
        private static bool noticeDragging;
        /// <summary>
        /// Set once the pointer actually moves during a drag, so a plain click on the banner does
        /// not save a position.
        /// </summary>
        private static bool noticeMoved;
        /// <summary>
        /// Offset from the banner's corner to the grab point, keeping the banner from jumping under
        /// the pointer when a drag starts.
        /// </summary>
        private static Vector2 noticeGrab;
        private static bool open;
        /// <summary>
        /// Set after the first opening, so only that opening centres the window; later openings
        /// reuse wherever it was dragged.
        /// </summary>
        private static bool placed;
        private static Vector2 itemScroll;
        private static Vector2 detailScroll;
        /// <summary>
        /// Item ids; DrawDetails and DrawSupplyItemList replace an id that is not in the shown list
        /// with the first shown entry.
        /// </summary>
        private static int selectedItem;
        private static int selectedSupplyItem;
        // 0 = shortages, 1 = supply planets, 2 = Alarms (the Dashboard mod's list), 3 = route review.
        private static int tab;
        private static Vector2 alarmScroll;
        /// <summary>
        /// Together with capacityRequestedFor, remembers which census tick and item already got a
        /// capacity request, so DrawSupplyTable asks once per report and item instead of every
        /// frame.
        /// </summary>
        private static int capacityRequestedItem;
        private static Vector2 supplyItemScroll;
        private static Vector2 supplyScroll;
        /// <summary>
        /// Text-field buffers hold the raw typed string so half-typed input such as "2." stays in
        /// the box; null means reformat from the stored threshold.
        /// </summary>
        private static string thresholdText;
        private static string planetThresholdText;
        /// <summary>
        /// The single pending confirmation: question, action and yes-button text, filled by
        /// ConfirmButton and emptied by ClearConfirm.
        /// </summary>
        private static string confirmText;
        private static Action confirmAction;
        private static string confirmButton;
        // Which "Set to..." button the confirmation belongs to. Several can show at once.
        private static object confirmOwner;
        /// <summary>
        /// Tick state of supply options keyed by (starved planet, item, supplier planet); kept
        /// across frames and reports so the player's choice sticks once made.
        /// </summary>
        private static readonly Dictionary<(int, int, int), bool> ticked = new Dictionary<(int, int, int), bool>();
        private static long capacityRequestedFor = -1;
        /// <summary>
        /// Non-wrapping copy of each style WrappedHeight measures with, built once per style
        /// instead of every frame.
        /// </summary>
        private static readonly Dictionary<GUIStyle, GUIStyle> singleLine = new Dictionary<GUIStyle, GUIStyle>();
        /// <summary>
        /// Built lazily by EnsureStyles because they copy GUI.skin, which is only usable inside
        /// OnGUI.
        /// </summary>
        private static GUIStyle wrap, small, warnSmall, title, done, listButton, listButtonSel, badge;
        private static GUISkin stylesSkin;
        public static bool Open { get { return open; } }

        /// <summary>
        /// Closing runs OnClosed. The first opening centres the window: a 1920 wide screen at scale
        /// 1 gives x = (1920 - 1080) / 2 = 420, and a narrow screen still gets at least 20.
        /// </summary>
        public static void Toggle()
        {
            open = !open;
            if (!open) OnClosed();
            if (open && !placed)
            {
                windowRect.x = Mathf.Max(20f, ((Screen.width / Scale) - windowRect.width) / 2f);
                windowRect.y = 110f;
                placed = true;
            }
        }

        // Called when a save is loaded in this game, so a window left open against the previous
        // save does not leak its lists into another one.
        public static void Reset()
        {
            // Tab, scroll positions and selectedSupplyItem are left as they are; the list drawers
            // fall back to the first entry when a kept id is missing. cooldownUntil is cleared
            // because its tick belongs to the previous save.
            open = false;
            reviewSug = null;
            reviewStale = null;
            routesChanged = false;
            cooldownUntil = 0;
            neverOpen = null;
            ticked.Clear();
            ClearConfirm();
            selectedItem = 0;
            thresholdText = null;
            planetThresholdText = null;
        }

        /// <summary>
        /// Clamped at 0.5 so screen sizes divided by it stay bounded; a UiScale of 0.2 is used as
        /// 0.5.
        /// </summary>
        internal static float Scale
        {
            get { return Mathf.Max(0.5f, Plugin.UiScale); }
        }

        // Rectangles the mouse-click capture should leave to us while the window is open.
        public static void AddActiveRects(List<Rect> rects)
        {
            // Both rectangles are in logical units, the same space the window and banner are drawn
            // in.
            if (open) rects.Add(windowRect);
            if (IlsAlarm.NoticeShown && noticeRect.width > 0) rects.Add(noticeRect);
        }

        // True while a text field has keyboard focus, so game shortcuts should ignore keys.
        public static bool Typing
        {
            // Any control holding keyboard focus counts while the window is open.
            get { return open && GUIUtility.keyboardControl != 0; }
        }

        public static bool MouseOverUs
        {
            get
            {
                // Input.mousePosition counts y up from the bottom and IMGUI counts down from the
                // top, so y is flipped and then divided by Scale: screen height 1080, mouse y 1000
                // gives 80, or 40 at scale 2.
                Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) / Scale;
                return (open && windowRect.Contains(m)) ||
                       (IlsAlarm.NoticeShown && noticeRect.width > 0 && noticeRect.Contains(m));
            }
        }

        private static void EnsureStyles()
        {
            // wrap is the guard for all styles, since they are built together in one pass. They are
            // built again once GameSkin has replaced the skin whose textures they copy, and the
            // single-line copies of the old styles are dropped with them.
            if (wrap != null && stylesSkin == GUI.skin) return;
            stylesSkin = GUI.skin;
            singleLine.Clear();
            wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
            // One point smaller than the skin's label font, but never below 10.
            small = new GUIStyle(wrap) { fontSize = Mathf.Max(10, GUI.skin.label.fontSize - 1) };
            small.normal.textColor = GameSkin.TextDim;
            // Copies small, so it also wraps and has the smaller font; only the colour differs.
            warnSmall = new GUIStyle(small);
            warnSmall.normal.textColor = new Color(1f, 0.78f, 0.3f, 1f);
            title = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = true };
            title.normal.textColor = GameSkin.Accent;
            done = new GUIStyle(wrap) { fontStyle = FontStyle.Bold };
            done.normal.textColor = new Color(0.45f, 0.95f, 0.55f, 1f);
            // Left aligned wrapping list entries, styles from the game's own UI theme.
            listButton = new GUIStyle(GUI.skin.button) { wordWrap = true, alignment = TextAnchor.MiddleLeft };
            // Same look as listButton but from the selected-button style, marking the chosen
            // entry.
            listButtonSel = new GUIStyle(GameSkin.SelectedButton) { wordWrap = true, alignment = TextAnchor.MiddleLeft };
            // "!" marker for things worth looking at.
            badge = new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleRight,
                fontSize = GUI.skin.label.fontSize + 3,
                padding = new RectOffset(0, 8, 0, 0)
            };
            badge.normal.textColor = new Color(0.45f, 0.95f, 0.55f, 1f);
        }

        // A "!" at the right edge of the last drawn button.
        private static void Badge(string tip)
        {
            // GetLastRect returns the rectangle of the control drawn just before, so this has to
            // be called right after its button; the right padding of 8 keeps the mark inside the
            // button edge, and the tip shows as the tooltip.
            GUI.Label(GUILayoutUtility.GetLastRect(), new GUIContent("!", tip), badge);
        }

        private static bool showIgnored;
        /// <summary>
        /// Item ignored a moment ago; it stays listed until another item is picked or the ignored
        /// toggle changes, so its row does not vanish under the pointer.
        /// </summary>
        private static int justIgnored;
        private static string lastResult;
        private static float lastResultUntil;
        internal static void ShowResult(string text)
        {
            lastResult = text;
            // realtimeSinceStartup keeps counting while the game is paused or sped up, so the
            // message lasts 15 real seconds.
            lastResultUntil = Time.realtimeSinceStartup + 15f;
        }

        // Items whose ILS are ignored are hidden unless asked for.
        private static List<ItemShortage> VisibleShortages(IlsReport report)
        {
            // Hidden ignored items are dropped unless shown or just ignored; ignored ones then
            // sort after the rest, and because OrderBy is stable each group keeps the report's
            // order.
            return report.Shortages
                .Where(s => showIgnored || s.ItemId == justIgnored || !IlsAlarm.IgnoredItems.Contains(s.ItemId))
                .OrderBy(s => IlsAlarm.IgnoredItems.Contains(s.ItemId) ? 1 : 0)
                .ToList();
        }
        /// <summary>
        /// Cap on stations named in a line of text and on per-ILS collector-off tick boxes.
        /// </summary>
        private const int MaxListedStations = 12;
        private static bool showCollectorsOffMarks;

        // Called each OnGUI from Plugin's UI host.
        public static void DrawRoot()
        {
            // Nothing is drawn outside a running game or while the game's own UI is hidden.
            if (GameMain.data == null || !GameMain.isRunning) return;
            if (UIRoot.instance == null || !UIRoot.instance.uiGame.active) return;
            // Skin and matrix are swapped for the game's look and for scaling, then restored in
            // finally so the game's own IMGUI is never left scaled, even if drawing throws.
            GUISkin savedSkin = GUI.skin;
            GUI.skin = GameSkin.Skin;
            Matrix4x4 previous = GUI.matrix;
            float scale = Scale;
            // With this matrix every coordinate below is logical: screen pixels divided by scale.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
            // The banner sits 6 units under the Dashboard banner when one is reported, else at 70:
            // a 120 pixel banner at scale 1.5 becomes 80, so the notice starts at 86.
            try { float banner = DashboardAlarmsLink.BannerBottomPixels / scale; Draw(banner > 0 ? banner + 6f : 70f); }
            finally { GUI.matrix = previous; GUI.skin = savedSkin; }
        }

        // Rectangles of our panels for the Plugin host, so clicks on our buttons are not
        // treated by the game as a click on whatever star or planet the pointer is over.
        public static List<Rect> ActiveRects()
        {
            // Same guards as DrawRoot, so no rectangles are reported while nothing is drawn.
            var rects = new List<Rect>();
            if (GameMain.data != null && GameMain.isRunning &&
                UIRoot.instance != null && UIRoot.instance.uiGame.active)
                AddActiveRects(rects);
            return rects;
        }

        private static void Draw(float noticeTop)
        {
            // The banner is drawn whether or not the window is open.
            EnsureStyles();
            DrawNotice(noticeTop);
            if (!open) return;
            float sw = Screen.width / Scale;
            float sh = Screen.height / Scale;
            // Width is at most 1080 and leaves 10 units each side on narrow screens: a 900 unit
            // screen gets 880. Position is clamped so a resolution or scale change cannot push the
            // window off screen.
            windowRect.width = Mathf.Min(1080f, sw - 20f);
            windowRect.x = Mathf.Clamp(windowRect.x, 0, Mathf.Max(0, sw - windowRect.width));
            windowRect.height = WindowHeight;
            windowRect.y = Mathf.Clamp(windowRect.y, 0, Mathf.Max(0, sh - windowRect.height));
            // GUI.Window returns the rectangle as moved by DragWindow, so it is stored back for
            // the next frame.
            windowRect = GUI.Window(WindowId, windowRect, DrawWindow, L.T("Route Optimizer", "航线优化器（Route Optimizer）"));
        }

        // Shortage banner near the top of the screen, with buttons to open the window and
        // to snooze or unsnooze the alarm.
        private static void DrawNotice(float top)
        {
            // With no banner the rectangle is zeroed, so click capture stops covering it and any
            // drag in progress ends.
            if (!IlsAlarm.NoticeShown || IlsAlarm.Raised.Count == 0) { noticeRect = Rect.zero; noticeDragging = false; return; }
            float sw = Screen.width / Scale, sh = Screen.height / Scale;
            float width = Mathf.Min(760f, sw - 40f);

            string text = (IlsAlarm.State == AlarmState.Snoozed
                ? L.T("(snoozed, " + Mathf.CeilToInt(IlsAlarm.SnoozeSecondsLeft / 60f) + " min left)  ",
                      "（已暂停，剩余 " + Mathf.CeilToInt(IlsAlarm.SnoozeSecondsLeft / 60f) + " 分钟）  ")
                : "")
                + L.T("ILS shortage: ", "星际物流短缺：") + Summary();
            GUIStyle buttonStyle = GUI.skin.button;
            // While snoozed the same button turns into Unsnooze.
            string snoozeText = IlsAlarm.State != AlarmState.Snoozed
                ? L.T("Snooze " + IlsAlarm.SnoozeMinutes.ToString("0.#") + " min",
                      "暂停 " + IlsAlarm.SnoozeMinutes.ToString("0.#") + " 分钟")
                : L.T("Unsnooze", "取消暂停");
            string openText = L.T("Open Route Optimizer", "打开航线优化器");
            GUIStyle noticeStyle = IlsAlarm.State == AlarmState.Snoozed ? GameSkin.BannerSnoozed : GameSkin.BannerLine;
            float gap = 4f;
            // Widths of both buttons plus their margins; the text gets what is left of the banner,
            // at least 120.
            float buttons = ButtonW(openText) + ButtonW(snoozeText)
                + buttonStyle.margin.horizontal * 2f;
            // Example: banner 760, buttons 308, style margin 8, gap 4 gives 760 - 16 - 308 - 8 - 4
            // = 424 for the text.
            float textWidth = Mathf.Max(120f, width - 16f - buttons - noticeStyle.margin.horizontal - gap);
            float textHeight = WrappedHeight(noticeStyle, text, textWidth)
                + noticeStyle.margin.vertical + 2f;
            // Height is the taller of the wrapped text and one button row, plus 16 for the 8 unit
            // inset on top and bottom.
            float height = Mathf.Max(textHeight, buttonStyle.CalcHeight(new GUIContent("x"), 80f) + buttonStyle.margin.vertical) + 16f;

            bool hasCustom = !float.IsNaN(NoticeFx) && !float.IsNaN(NoticeFy);
            // A stored fraction gives the centre, so x = Fx * sw - width / 2: Fx 0.5 on a 1920
            // screen with a 760 banner gives 580. Without one the banner is centred at top.
            float x = hasCustom ? NoticeFx * sw - width / 2f : (sw - width) / 2f;
            float y = hasCustom ? NoticeFy * sh : top;
            noticeRect = new Rect(Mathf.Clamp(x, 0, Mathf.Max(0, sw - width)),
                Mathf.Clamp(y, 0, Mathf.Max(0, sh - height)), width, height);
            GameSkin.DrawBannerPanel(noticeRect, IlsAlarm.State == AlarmState.Alarming);

            GUILayout.BeginArea(new Rect(noticeRect.x + 8f, noticeRect.y + 8f, width - 16f, height));
            GUILayout.BeginHorizontal();
            GUILayout.Label(text, noticeStyle, GUILayout.Width(textWidth),
                GUILayout.Height(textHeight - noticeStyle.margin.vertical - 2f));
            GUILayout.FlexibleSpace();
            // Opens the window if closed (Toggle would close an open one), switches to shortages
            // and selects the first raised item.
            if (GUILayout.Button(openText, GUILayout.Width(ButtonW(openText))))
            {
                if (!open) Toggle();
                tab = 0;
                ClearConfirm();
                selectedItem = IlsAlarm.Raised[0].ItemId;
            }
            if (GUILayout.Button(snoozeText, GUILayout.Width(ButtonW(snoozeText))))
            {
                if (IlsAlarm.State == AlarmState.Snoozed) IlsAlarm.Unsnooze();
                else IlsAlarm.Snooze();
            }
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
            // Called after the buttons: a button click marks the event as used, so its type is no
            // longer MouseDown and does not start a drag.
            DragNotice(sw, sh);
        }

        // Height of the text wrapped at this width: the larger of the engine's own measure
        // and a word-by-word count, so the banner text is not cut off.
        private static float WrappedHeight(GUIStyle style, string text, float width)
        {
            // The engine's own height can come out too small for the banner, so this also counts
            // wrapped lines word by word and returns the larger.
            GUIStyle single;
            if (!singleLine.TryGetValue(style, out single))
            {
                single = new GUIStyle(style) { wordWrap = false };
                singleLine[style] = single;
            }
            float horiz = style.padding.horizontal;
            // Lines are filled to 94% of the width inside padding, a margin for measurement error,
            // but never less than 20.
            float inner = Mathf.Max(20f, (width - horiz) * 0.94f);
            // Height of one line without padding, from text with both a tall letter and a
            // descender.
            float lineHeight = single.CalcSize(new GUIContent("Ag")).y - style.padding.vertical;
            // Width of one space, measured as the difference between "a a" and "aa".
            float space = single.CalcSize(new GUIContent("a a")).x - single.CalcSize(new GUIContent("aa")).x;
            int lines = 1;
            float used = 0;
            foreach (string word in (text ?? "").Split(' '))
            {
                // Empty pieces from double spaces are skipped; spaces are counted separately.
                if (word.Length == 0) continue;
                float w = single.CalcSize(new GUIContent(word)).x - horiz;
                // Greedy fill: with inner 200, space 5 and three 80 wide words the line reaches
                // 80, then 165, and 250 breaks, giving 2 lines. A word longer than a line still
                // starts a line and is not split.
                if (used > 0 && used + space + w > inner) { lines++; used = w; }
                else used += (used > 0 ? space : 0) + w;
            }
            // Each counted line is padded by 15% for line spacing.
            float counted = lines * lineHeight * 1.15f + style.padding.vertical + 2f;
            return Mathf.Max(style.CalcHeight(new GUIContent(text), width), counted);
        }

        // Dragging the notice: left button on the banner and move. The place is stored as a
        // fraction of the screen so a different resolution puts it where the player left it.
        // A double click puts it back where the game would have it.
        private static void DragNotice(float sw, float sh)
        {
            // Runs for every event of the frame, so mouse down, drag and release each arrive in
            // their own call.
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && noticeRect.Contains(e.mousePosition))
            {
                // Double click hands NaN to Plugin.SaveNoticePosition, the pair DrawNotice reads
                // as no custom spot.
                if (e.clickCount == 2)
                {
                    noticeDragging = false;
                    Plugin.SaveNoticePosition(float.NaN, float.NaN);
                    e.Use();
                }
                else
                {
                    noticeDragging = true;
                    noticeMoved = false;
                    // Each branch calls Use so the game and other controls do not also react to
                    // the banner's clicks.
                    noticeGrab = e.mousePosition - noticeRect.position;
                    e.Use();
                }
                return;
            }
            if (noticeDragging && e.type == EventType.MouseDrag)
            {
                // New top-left corner, clamped on screen, then stored as a centre fraction to
                // match DrawNotice: x 580 with width 760 on a 1920 screen gives (580 + 380) / 1920
                // = 0.5.
                Vector2 p = e.mousePosition - noticeGrab;
                p.x = Mathf.Clamp(p.x, 0, Mathf.Max(0, sw - noticeRect.width));
                p.y = Mathf.Clamp(p.y, 0, Mathf.Max(0, sh - noticeRect.height));
                NoticeFx = (p.x + noticeRect.width / 2f) / sw;
                NoticeFy = p.y / sh;
                noticeMoved = true;
                e.Use();
                return;
            }
            // rawType reports the release even when the event was already used, so the drag ends
            // even if something else took the mouse up.
            if (noticeDragging && e.rawType == EventType.MouseUp)
            {
                noticeDragging = false;
                // Saved once per drag on release, and only after real movement.
                if (noticeMoved) Plugin.SaveNoticePosition(NoticeFx, NoticeFy);
                e.Use();
            }
        }

        private static string Summary()
        {
            // Up to three raised items; an item with a starved planet list names up to four
            // planets, else it shows its overall dry share.
            var parts = IlsAlarm.Raised.Take(3).Select(s =>
            {
                List<PlanetAdvice> planets;
                if (!IlsAlarm.StarvedPlanets.TryGetValue(s.ItemId, out planets) || planets.Count == 0)
                    return DryText(s.Name, s.DryPct);
                string where = string.Join(", ", planets.Take(4).Select(p => DryText(IlsCensus.PlanetName(p.PlanetId), p.DryPct)));
                // Example: 6 starved planets list four and add "2 more".
                if (planets.Count > 4) where += ", " + L.T(planets.Count - 4 + " more", "另有 " + (planets.Count - 4) + " 项");
                return string.Format(CultureInfo.InvariantCulture, L.T("{0}: {1}", "{0}：{1}"), s.Name, where);
            }).ToList();
            // Raised items past the first three become one "N more" part.
            if (IlsAlarm.Raised.Count > 3) parts.Add(L.T(IlsAlarm.Raised.Count - 3 + " more", "另有 " + (IlsAlarm.Raised.Count - 3) + " 项"));
            return string.Join("; ", parts);
        }

        // Fit the screen; the lists inside scroll.
        private static float WindowHeight
        {
            // Screen height less 20, kept between 420 and 800: 1080 pixels at scale 1 gives 800,
            // 600 at scale 1.5 gives 380 and so 420.
            get { return Mathf.Clamp(Screen.height / Scale - 20f, 420f, 800f); }
        }
        /// <summary>
        /// Space left for tab bodies after the settings row, tabs and footer.
        /// </summary>
        private static float BodyHeight { get { return WindowHeight - 220f; } }

        private static float ButtonW(string text)
        {
            // Button content width plus 12 of slack, used to size fixed-width buttons.
            return GUI.skin.button.CalcSize(new GUIContent(text)).x + 12f;
        }

        private static void DrawWindow(int id)
        {
            // Null until the first census; the tabs below check before using it.
            IlsReport report = IlsCensus.Latest;

            DrawSettings(report);
            // The last action's result shows until its 15 seconds run out.
            if (lastResult != null && Time.realtimeSinceStartup < lastResultUntil)
                GUILayout.Label("✓ " + lastResult, done);
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            string shortagesLabel = L.T("Shortages", "短缺");
            string suppliesLabel = L.T("Supply planets", "供应星球");
            if (GUILayout.Button(shortagesLabel, tab == 0 ? GameSkin.SelectedButton : GUI.skin.button,
                GUILayout.Width(ButtonW(shortagesLabel) + 20f)))
            { tab = 0; ClearConfirm(); }
            // Mark the tab when some supplier would ship more with extra supply ILS.
            int helpsWithIls = report == null ? 0 : report.Supply.Values.Sum(SuggestedTotal);
            if (GUILayout.Button(suppliesLabel, tab == 1 ? GameSkin.SelectedButton : GUI.skin.button,
                GUILayout.Width(ButtonW(suppliesLabel) + (helpsWithIls > 0 ? 34 : 20))))
            { tab = 1; ClearConfirm(); }
            if (helpsWithIls > 0)
                Badge(L.T("Some supply planets would ship more with more ILS", "有供应星球增加物流站后可运出更多"));
            // Zero during the wait after route changes; otherwise the snapshot's counts once
            // taken, else the live report's ready entries, so the label matches what the tab will
            // list.
            int reviewCount = Reevaluating ? 0 : reviewSug != null
                ? reviewSug.Count + reviewStale.Count
                : report == null ? 0
                : report.RouteSuggestions.Count(s => s.Ready) + report.StaleRoutes.Count(s => s.Ready);
            string reviewLabel = reviewCount > 0
                ? L.T("Route review (" + reviewCount + ")", "航线检查（" + reviewCount + "）")
                : L.T("Route review", "航线检查");
            if (GUILayout.Button(reviewLabel, tab == 3 ? GameSkin.SelectedButton : GUI.skin.button,
                GUILayout.Width(ButtonW(reviewLabel) + 20f))) { tab = 3; ClearConfirm(); }
            // The Dashboard tab exists only while that link is present; if it goes away while
            // selected, the window falls back to shortages.
            if (DashboardAlarmsLink.Present)
            {
                string alarmsLabel = L.T("Dashboard alarms (" + DashboardAlarmsLink.AlarmCount + ")",
                    "仪表盘警报（" + DashboardAlarmsLink.AlarmCount + "）");
                if (GUILayout.Button(alarmsLabel, tab == 2 ? GameSkin.SelectedButton : GUI.skin.button,
                    GUILayout.Width(ButtonW(alarmsLabel) + 20f))) { tab = 2; ClearConfirm(); }
            }
            else if (tab == 2) tab = 0;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);

            GUILayout.BeginVertical(GUILayout.ExpandHeight(true));
            // The alarms tab is checked before the null report, so it works before the first
            // census.
            if (tab == 2)
            {
                GUILayout.Label(L.T("Alarms from the Dashboard Alarms mod, set up from Dashboard charts (chart menu > \"Add alarm...\"). Tick to turn one on or off; Edit opens its settings. The same list is on Ctrl+Shift+A.",
                    "来自 Dashboard Alarms 模组的警报，从仪表盘图表设置（图表菜单 > “添加警报……”）。勾选可开启或关闭；“编辑”打开其设置。同一列表也可用 Ctrl+Shift+A 打开。"), small);
                alarmScroll = DashboardAlarmsLink.DrawAlarmRows(alarmScroll, BodyHeight - 40f);
            }
            else if (report == null)
            {
                GUILayout.Label(L.T("Measuring... the first results come after one game minute of running (not paused).",
                    "测量中……游戏运行（未暂停）一分钟后给出首个结果。"), wrap);
            }
            else if (tab == 3)
            {
                DrawRouteReview(report);
            }
            else if (tab == 1)
            {
                GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));
                DrawSupplyItemList(report);
                GUILayout.Space(8f);
                DrawSupplyTable(report);
                GUILayout.EndHorizontal();
            }
            else
            {
                GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));
                DrawItemList(report);
                GUILayout.Space(8f);
                DrawDetails(report);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
            GUILayout.Space(6f);
            DrawFooter();
            L.DrawNote();
            // Called last so the controls above get their clicks before the title bar drag does.
            GUI.DragWindow();
        }

        // Alarm switch, thresholds, sound, snooze state and the age of the last census.
        private static void DrawSettings(IlsReport report)
        {
            GUILayout.BeginHorizontal();
            bool enabled = GameSkin.Toggle(IlsAlarm.Enabled, L.T("Alarm when an item's ILS are dry more than", "当物品的星际物流站断供超过"),
                GUILayout.ExpandWidth(false));
            // Changing the switch also calls IlsAlarm.ResetRuntime.
            if (enabled != IlsAlarm.Enabled)
            {
                IlsAlarm.Enabled = enabled;
                IlsAlarm.ResetRuntime();
            }
            // Filled from the stored value only when the buffer is empty, so typing is not
            // overwritten each frame.
            if (thresholdText == null)
                thresholdText = IlsAlarm.ThresholdPct.ToString("0.#", CultureInfo.InvariantCulture);
            string typed = GUILayout.TextField(thresholdText, GUILayout.Width(44f));
            if (typed != thresholdText)
            {
                thresholdText = typed;
                double pct;
                // Only a value Util.TryParse accepts and within 0 < pct <= 100 is stored; "0",
                // "150" or half-typed text stay in the box and the threshold keeps its old value.
                if (Util.TryParse(typed, out pct) && pct > 0 && pct <= 100) IlsAlarm.ThresholdPct = pct;
            }
            GUILayout.Label(L.T("% of the time, or one planet's more than", "% 的时间，或单个星球超过"), GUILayout.ExpandWidth(false));
            if (planetThresholdText == null)
                planetThresholdText = IlsAlarm.PlanetThresholdPct.ToString("0.#", CultureInfo.InvariantCulture);
            string planetTyped = GUILayout.TextField(planetThresholdText, GUILayout.Width(44f));
            if (planetTyped != planetThresholdText)
            {
                planetThresholdText = planetTyped;
                double planetPct;
                // Same rule as above for the single-planet threshold.
                if (Util.TryParse(planetTyped, out planetPct) && planetPct > 0 && planetPct <= 100) IlsAlarm.PlanetThresholdPct = planetPct;
            }
            GUILayout.Label(L.T("%", "% 时报警"), GUILayout.ExpandWidth(false));
            GUILayout.Space(12f);
            bool sound = GameSkin.Toggle(IlsAlarm.PlaySound, L.T("Sound", "声音"), GUILayout.ExpandWidth(false));
            if (sound != IlsAlarm.PlaySound) IlsAlarm.PlaySound = sound;
            if (IlsAlarm.State == AlarmState.Snoozed)
            {
                GUILayout.Space(12f);
                int minutes = Mathf.CeilToInt(IlsAlarm.SnoozeSecondsLeft / 60f);
                GUILayout.Label(L.T("Alarm snoozed, " + minutes + " min left", "警报已暂停，剩余 " + minutes + " 分钟"),
                    warnSmall, GUILayout.ExpandWidth(false));
                if (GUILayout.Button(L.T("Unsnooze", "取消暂停"), GUILayout.Width(ButtonW(L.T("Unsnooze", "取消暂停")))))
                    IlsAlarm.Unsnooze();
            }
            GUILayout.FlexibleSpace();
            if (report != null)
            {
                // Ticks divided by 60 give seconds, as the label reads: 1800 ticks is 30 s.
                float age = (GameMain.gameTick - report.Tick) / 60f;
                string ageText = age.ToString("0", CultureInfo.InvariantCulture);
                GUILayout.Label(L.T("updated " + ageText + " s ago", ageText + " 秒前更新"), small, GUILayout.ExpandWidth(false));
            }
            GUILayout.EndHorizontal();
        }

        private static void DrawItemList(IlsReport report)
        {
            GUILayout.BeginVertical(GUILayout.Width(250f), GUILayout.ExpandHeight(true));
            GUILayout.Label(L.T("Short items (last game minute)", "短缺物品（最近一游戏分钟）"), GameSkin.Header);
            List<ItemShortage> shown = VisibleShortages(report);
            // Counted over the full shortage list, so the toggle below shows how many ignored
            // items are hidden or shown.
            int ignoredShort = report.Shortages.Count(s => IlsAlarm.IgnoredItems.Contains(s.ItemId));
            itemScroll = GUILayout.BeginScrollView(itemScroll, false, false, GUIStyle.none,
                GUI.skin.verticalScrollbar, GUILayout.ExpandHeight(true));
            if (shown.Count == 0)
            {
                // Two empty cases: nothing short at all, or every short item ignored and hidden.
                GUILayout.Label(report.Shortages.Count == 0
                    ? L.T("No item's ILS were dry 1% of the time, and no single ILS 10%. Nothing is short.",
                          "没有物品的星际物流站断供达到 1% 的时间，也没有单个站达到 10%。没有短缺。")
                    : L.T("Only ignored items are short.", "只有已忽略的物品短缺。"), wrap);
            }
            // Slots still filling up are shown here but are not part of the shortages.
            if (report.NewSlotsWaiting > 0)
                GUILayout.Label(string.Format(CultureInfo.InvariantCulture,
                    L.T("{0} new ILS slot(s) still filling up, counted after {1:0.#} game minutes.",
                        "{0} 个新的星际物流站栏位仍在补货，{1:0.#} 游戏分钟后计入。"),
                    report.NewSlotsWaiting, IlsCensus.NewSlotGraceMinutes), small);
            foreach (ItemShortage item in shown)
            {
                bool selected = item.ItemId == selectedItem;
                bool ignored = IlsAlarm.IgnoredItems.Contains(item.ItemId);
                // The fifth argument appends the "(ignored)" suffix right after the name.
                string label = string.Format(CultureInfo.InvariantCulture,
                    L.T("{0}{5}\n  dry {1:0.#}% · {2}/{3} ILS\n  {4}",
                        "{0}{5}\n  断供 {1:0.#}% · {2}/{3} 站\n  {4}"),
                    item.Name, item.DryPct, item.SlotsDry10, item.DemandSlots,
                    DryCauses.Label(item.MainCause), ignored ? L.T(" (ignored)", "（已忽略）") : "");
                if (GUILayout.Button(label, selected ? listButtonSel : listButton))
                {
                    selectedItem = item.ItemId;
                    // Picking a different item clears justIgnored, so the just-ignored item hides
                    // once the player moves on.
                    if (item.ItemId != justIgnored) justIgnored = 0;
                    ClearConfirm();
                }
            }
            GUILayout.EndScrollView();
            if (ignoredShort > 0)
            {
                bool before = showIgnored;
                showIgnored = GameSkin.Toggle(showIgnored,
                    L.T("Show ignored items (" + ignoredShort + ")", "显示已忽略的物品（" + ignoredShort + "）"),
                    GUILayout.ExpandWidth(false));
                // Changing the toggle also ends the just-ignored exception.
                if (showIgnored != before) justIgnored = 0;
            }
            DrawCollectorsOffMarks(report);
            GUILayout.EndVertical();
        }

        private static void DrawDetails(IlsReport report)
        {
            GUILayout.BeginVertical(GUILayout.ExpandHeight(true));
            var selectable = VisibleShortages(report);
            ItemShortage item = selectable.FirstOrDefault(s => s.ItemId == selectedItem);
            // When the selection is no longer visible, the first visible item is shown and stored
            // as the selection.
            if (item == null && selectable.Count > 0) { item = selectable[0]; selectedItem = item.ItemId; }
            detailScroll = GUILayout.BeginScrollView(detailScroll, GUILayout.ExpandHeight(true));
            if (item == null)
            {
                GUILayout.Label(L.T("Select an item on the left.", "请在左侧选择物品。"), wrap);
            }
            else
            {
                DrawItem(report, item);
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        private static void DrawItem(IlsReport report, ItemShortage item)
        {
            GUILayout.Label(item.Name, GameSkin.Header);
            GUILayout.Label(string.Format(CultureInfo.InvariantCulture,
                L.T("Dry {0:0.#}% of the time; {1} of {2} demand ILS dry 10%+. Produced {3}/min, used {4}/min. Supply ILS {5:0}% full ({6}/{7} can ship now).",
                    "{0:0.#}% 的时间断供；{2} 个需求站中有 {1} 个断供 10% 以上。产量 {3}/分钟，消耗 {4}/分钟。供应站 {5:0}% 满（{6}/{7} 个现在可发货）。"),
                item.DryPct, item.SlotsDry10, item.DemandSlots, Num(item.ProducedPerMin), Num(item.ConsumedPerMin),
                item.SupplyFillPct, item.SupplyShippable, item.SupplyStations), wrap);
            GUILayout.Label(L.T("Mostly: ", "主要原因：") + DryCauses.Explain(item.MainCause), wrap);
            float quiet = IlsAlarm.QuietSecondsLeft(item.ItemId);
            // Time left is shown in game minutes rounded up: 61 seconds reads as 2.
            if (quiet > 0)
                GUILayout.Label(L.T("Fix applied: no alarm for this item for " + Mathf.CeilToInt(quiet / 60f)
                    + " more game minute(s) while its ILS catch up. If it is still short after that, it alarms again at once.",
                    "已应用修复：在星际物流站补货期间，此物品 " + Mathf.CeilToInt(quiet / 60f) + " 游戏分钟内不再警报。之后若仍短缺，将立即再次警报。"), done);
            bool ignored = IlsAlarm.IgnoredItems.Contains(item.ItemId);
            bool nowIgnored = GameSkin.Toggle(ignored, L.T("Don't alarm for this item", "不对此物品报警"),
                GUILayout.ExpandWidth(false));
            // Ignoring also removes the item from the banner and keeps its row visible through
            // justIgnored; un-ignoring clears that.
            if (nowIgnored != ignored)
            {
                if (nowIgnored) IlsAlarm.IgnoredItems.Add(item.ItemId);
                else IlsAlarm.IgnoredItems.Remove(item.ItemId);
                if (nowIgnored) IlsAlarm.DropFromNotice(item.ItemId);
                justIgnored = nowIgnored ? item.ItemId : 0;
            }

            SupplierAdvice advice;
            if (report.Suppliers.TryGetValue(item.ItemId, out advice))
            {
                GUILayout.Space(6f);
                GUILayout.Label(L.T("Supply side", "供应方"), title);
                bool noIlsItem = IlsActions.NoIlsItems.Contains(item.ItemId);
                // Saturated suppliers split into those where more ILS can be suggested and those
                // marked as having no room; both lists stay empty for items marked no-more-ILS.
                var saturated = advice.Planets.Where(p => p.Saturated && !noIlsItem && !IlsActions.NoRoomPlanets.Contains(p.PlanetId)).ToList();
                var noRoom = advice.Planets.Where(p => p.Saturated && !noIlsItem && IlsActions.NoRoomPlanets.Contains(p.PlanetId)).ToList();
                // Planets whose ships are all out under half the time, that is with idle ships
                // most of the time.
                int justWaiting = advice.Planets.Count(p => p.AllShipsOutPct < 50);
                // Checked in order: saturated with room, item marked no-more-ILS, saturated but no
                // room, and finally no saturated supplier.
                if (saturated.Count > 0)
                {
                    string heading = L.T("Short of shipping capacity (ships all out half the time or more while stock stays 80%+ full): ",
                        "运力不足（至少一半时间运输船全部外出，而库存保持 80% 以上）：");
                    string names = string.Join(L.T(", ", "，"), saturated.Take(8)
                        .Select(p => string.Format(CultureInfo.InvariantCulture,
                            L.T("{0} ({1}, {2:0}% full, ships all out {3:0}%)",
                                "{0}（{1}，{2:0}% 满，运输船全部外出 {3:0}%）"),
                            IlsCensus.PlanetName(p.PlanetId), IlsCensus.StationsText(p.Stations, p.Collectors), p.FillPct, p.AllShipsOutPct)));
                    GUILayout.Label(heading + names
                        + L.T(". More " + item.Name + " supply ILS there would ship more. "
                        + justWaiting + "/" + advice.Planets.Count + " supplier planets still have idle ships.",
                            "。在那里增加 " + item.Name + " 供应站可以运出更多。"
                        + justWaiting + "/" + advice.Planets.Count + " 个供应星球仍有空闲运输船。"), wrap);
                }
                else if (noIlsItem && advice.Planets.Any(p => p.Saturated))
                    GUILayout.Label(L.T("Some suppliers are short of shipping capacity, but " + item.Name
                        + " is marked \"Don't suggest more ILS\" in Supply planets.",
                        "部分供应星球运力不足，但 " + item.Name + " 已在“供应星球”中标记为“不再建议增加站点”。"), wrap);
                else if (noRoom.Count > 0)
                    GUILayout.Label(L.T("Short of shipping capacity at ",
                        "运力不足：") + string.Join(L.T(", ", "，"), noRoom.Take(8).Select(p => IlsCensus.PlanetName(p.PlanetId)))
                        + L.T(", but marked as having no room for more ILS: a nearer supplier, or more supply elsewhere, would help.",
                            "，但已标记为没有空间再放置星际物流站：更近的供应方或其他地方增加供应会有帮助。"), wrap);
                else
                    GUILayout.Label(L.T("No supplier planet is short of ships (",
                        "没有供应星球缺少运输船（") + advice.Planets.Count(p => p.AllShipsOutPct < 50) + "/" + advice.Planets.Count
                        + L.T(" have idle ships most of the time): the number of supply ILS is not the limit.",
                            " 个大部分时间有空闲运输船）：供应站数量不是瓶颈。"), wrap);
                // Switches to the supply tab on this item; if that item is hidden there,
                // DrawSupplyItemList picks its first shown item instead.
                if (GUILayout.Button(L.T("Show " + item.Name + " supply planets", "查看 " + item.Name + " 供应星球"),
                    GUILayout.ExpandWidth(false)))
                {
                    tab = 1;
                    selectedSupplyItem = item.ItemId;
                }
                if (advice.MostlyTripTooLong)
                    GUILayout.Label(L.T("Most starved " + item.Name + " ILS already have their full limit on the way, so getting it from closer (routes, local supply) helps more than extra supply ILS.",
                        "大多数断供的 " + item.Name + " 站已有满额货物在途，因此从更近处获取（航线、本地供应）比增加供应站更有效。"), small);
            }

            // Starved planets for this item; the report lists planets with an ILS dry 10% or more
            // of the time, as the empty message says.
            var byPlanet = report.Planets.Where(p => p.ItemId == item.ItemId).ToList();
            GUILayout.Space(6f);
            GUILayout.Label(L.T("Starved planets (" + byPlanet.Count + ")", "断供星球（" + byPlanet.Count + "）"), title);
            if (byPlanet.Count == 0)
                GUILayout.Label(L.T("No single ILS was dry 10% of the time or more.", "没有任何星际物流站断供达到 10% 的时间。"), wrap);
            foreach (PlanetAdvice p in byPlanet)
            {
                DrawPlanet(p, item);
                GUILayout.Space(8f);
            }
        }

        private static void DrawPlanet(PlanetAdvice p, ItemShortage item)
        {
            string planet = IlsCensus.PlanetName(p.PlanetId);
            GUILayout.Label(string.Format(CultureInfo.InvariantCulture,
                L.T("{0}: {1} ILS dry {2:0}% of the time ({3})", "{0}：{1} 个站 {2:0}% 的时间断供（{3}）"),
                planet, p.StarvedSlots, p.DryPct, DryCauses.Label(p.MainCause)), GameSkin.Header);

            if (p.Sources.Count > 0)
            {
                // Each current source as name, distance and share of shipments.
                string mix = string.Join(L.T(", ", "，"), p.Sources.Select(s => string.Format(CultureInfo.InvariantCulture,
                    L.T("{0} {1:0.0} LY {2:0}%", "{0} {1:0.0} 光年 {2:0}%"),
                    IlsCensus.PlanetName(s.PlanetId), s.Ly, s.SharePct)));
                GUILayout.Label(string.Format(CultureInfo.InvariantCulture,
                    L.T("Now comes from {0} (average {1:0.0} LY).", "目前来自 {0}（平均 {1:0.0} 光年）。"),
                    mix, p.AvgLy), small);
            }
            else GUILayout.Label(L.T("No shipments on the way were seen.", "未发现在途货物。"), small);

            GUILayout.Label(L.T("Starved ILS (number as in the station window): ", "断供的站（编号同站点窗口）：") + StationList(p.StarvedStations), small);
            DrawCollectorsOff(p, item, planet);

            // Local supply options.
            if (p.Local != null && p.Local.NotLocalDemand.Count > 0)
            {
                LocalAdvice local = p.Local;
                GUILayout.Label(L.T("This planet has its own " + item.Name + ": " + local.Suppliers + " local supplier" + (local.Suppliers == 1 ? "" : "s")
                    + " (" + local.Miners + " advanced miner" + (local.Miners == 1 ? "" : "s") + "), " + local.Stock.ToString("N0")
                    + " in stock. " + local.NotLocalDemand.Count + " of the starved ILS don't receive it locally.",
                    "本星球自有 " + item.Name + "：" + local.Suppliers + " 个本地供应者（" + local.Miners + " 台大型采矿机），库存 "
                    + local.Stock.ToString("N0") + "。断供的站中有 " + local.NotLocalDemand.Count + " 个未设置本地接收。"), wrap);
                if (local.WithoutDrones > 0)
                    GUILayout.Label(L.T(local.WithoutDrones + " of them have no drones; they need drones to fetch locally.",
                        "其中 " + local.WithoutDrones + " 个没有物流运输机；本地取货需要运输机。"), small);
                string setLabel = L.T("Set these " + local.NotLocalDemand.Count + " ILS to local receive",
                    "将这 " + local.NotLocalDemand.Count + " 个站设为本地接收");
                // Key unique per planet and item; a new string each frame still matches the armed
                // one, because Equals compares strings by value.
                string setKey = $"local:{p.PlanetId}:{p.ItemId}";
                ConfirmButton(setLabel, setKey,
                    L.T("Set the " + item.Name + " slot of " + local.NotLocalDemand.Count + " starved ILS on " + planet
                    + " to local Demand? Their remote Demand, item and limit stay the same. "
                    + "Only these starved ILS change, not the supply ILS. They will share the planet's local " + item.Name
                    + " with the stations already taking it, "
                    + "so less may be left to export. You can undo this below.",
                        "将 " + planet + " 上 " + local.NotLocalDemand.Count + " 个断供站的 " + item.Name
                        + " 栏位设为本地需求？其星际需求、物品和上限保持不变。只修改这些断供站，不修改供应站。"
                        + "它们将与已在接收的站共享本星球的 " + item.Name + "，可供出口的量可能减少。可在下方撤销。"),
                    L.T("Set to local receive", "设为本地接收"), () =>
                    {
                        // The slot list is copied when the player confirms, so the queued work
                        // uses the slots that were confirmed.
                        var slots = local.NotLocalDemand.ToList();
                        IlsActions.Queue(() =>
                        {
                            int count = IlsActions.SetLocalDemand(slots);
                            // Moves the changed count from pending to already-local, so this
                            // report drops the button and shows the already-local note before the
                            // next census.
                            local.NotLocalDemand.Clear();
                            local.AlreadyLocal += count;
                            ShowResult(L.T(count + " ILS on " + planet + " set to receive " + item.Name + " locally.",
                                planet + " 上 " + count + " 个站已设为本地接收 " + item.Name + "。"));
                        });
                    });
            }
            if (p.Local != null && p.Local.AlreadyLocal > 0)
            {
                LocalAdvice local = p.Local;
                GUILayout.Label(L.T(local.AlreadyLocal + " of the starved ILS already receive " + item.Name
                    + " locally from " + local.Suppliers + " local supplier" + (local.Suppliers == 1 ? "" : "s")
                    + " (" + local.Miners + " advanced miner" + (local.Miners == 1 ? "" : "s") + ", " + local.Stock.ToString("N0") + " in stock), and still run dry: local supply isn't keeping up for them. Routes to nearby planets add to it.",
                    "断供的站中有 " + local.AlreadyLocal + " 个已从 " + local.Suppliers + " 个本地供应者（" + local.Miners
                    + " 台大型采矿机，库存 " + local.Stock.ToString("N0") + "）本地接收 " + item.Name + "，但仍断供：本地供应跟不上。到附近星球的航线可以补充。"), small);
            }

            if (p.Options.Count == 0)
            {
                GUILayout.Label(L.T("No other planet has " + item.Name + " in stock to route from.",
                    "没有其他星球有 " + item.Name + " 库存可设航线。"), small);
                return;
            }
            GUILayout.Label(L.T("Nearest " + item.Name + " supply, closest first (tick the ones to route):",
                "最近的 " + item.Name + " 供应，由近到远（勾选要设航线的）："), small);
            var chosen = new List<int>();
            foreach (SupplyOption o in p.Options)
            {
                // Per-option key for the ticked dictionary.
                var key = (p.PlanetId, p.ItemId, o.PlanetId);
                bool tick;
                if (!ticked.TryGetValue(key, out tick))
                {
                    // First seen, an option is ticked only if it is closer than now and has no
                    // route yet.
                    tick = o.Closer && !o.RouteSet;
                    ticked[key] = tick;
                }
                string label = string.Format(CultureInfo.InvariantCulture,
                    L.T("{0} {1:0.0} LY ({2}, {3:0}% full){4}{5}", "{0} {1:0.0} 光年（{2}，{3:0}% 满）{4}{5}"),
                    IlsCensus.PlanetName(o.PlanetId), o.Ly,
                    IlsCensus.StationsText(o.Stations, o.Collectors), o.FillPct,
                    o.RouteSet ? L.T(" - route already set", " - 已有航线") : "",
                    o.Closer ? "" : L.T(" - not closer than now", " - 不比现在更近"));
                // Options with a route already are listed with a check mark, have no tick box and
                // never join chosen.
                if (o.RouteSet)
                {
                    GUILayout.Label("  ✓ " + label, small);
                    continue;
                }
                bool now = GameSkin.Toggle(tick, label, GUILayout.ExpandWidth(false));
                if (now != tick) ticked[key] = now;
                // chosen is rebuilt every frame from the current tick states.
                if (now) chosen.Add(o.PlanetId);
            }
            if (p.NotPrioritize > 0)
                GUILayout.Label(L.T(p.NotPrioritize + " of the starved ILS are not on route priority \"Prioritize\"; routes are ignored for them until it is set.",
                    "断供的站中有 " + p.NotPrioritize + " 个航线优先级不是“优先”；在设置之前航线对它们无效。"), small);
            if (chosen.Count > 0)
            {
                string names = string.Join(L.T(", ", "，"), chosen.Select(IlsCensus.PlanetName));
                string buttonText = L.T("Set up " + chosen.Count + " " + item.Name + " route" + (chosen.Count == 1 ? "" : "s"),
                    "设置 " + chosen.Count + " 条 " + item.Name + " 航线");
                // Key unique per planet and item, so only this planet's confirmation opens.
                string key = $"routes:{p.PlanetId}:{p.ItemId}";
                ConfirmButton(buttonText, key,
                    L.T("Create " + item.Name + " routes between " + planet + " and " + names + "? "
                    + "They appear in the game's route screen with the comment \"" + IlsActions.RouteComment + "\" "
                    + "and can be removed there or with \"Remove routes added by Route Optimizer\" below.",
                        "在 " + planet + " 与 " + names + " 之间创建 " + item.Name + " 航线？"
                        + "它们会出现在游戏的航线界面中，备注为“" + IlsActions.RouteComment + "”，可在那里删除，或用下方的“移除 Route Optimizer 添加的航线”删除。"),
                    L.T("Create routes", "创建航线"), () =>
                    {
                        // Ticked planets and ids are copied at confirm time so the queued work
                        // does not depend on this frame's list.
                        var suppliers = chosen.ToList();
                        int consumer = p.PlanetId, itemId = p.ItemId;
                        IlsActions.Queue(() =>
                        {
                            int created = IlsActions.AddRoutes(consumer, suppliers, itemId);
                            // Marks the new routes on the current report, so they show as set
                            // before the next census.
                            foreach (SupplyOption o in p.Options)
                                if (suppliers.Contains(o.PlanetId)) o.RouteSet = true;
                            // AddRoutes reporting zero or less is read as all the routes already
                            // existing.
                            ShowResult(created <= 0
                                ? L.T("Those " + item.Name + " routes for " + planet + " already existed.",
                                    planet + " 的这些 " + item.Name + " 航线已存在。")
                                : L.T(created + " " + item.Name + " route" + (created == 1 ? "" : "s")
                                + " set up for " + planet + ": " + string.Join(", ", suppliers.Select(IlsCensus.PlanetName))
                                + ". They show in the game's route screen.",
                                    "已为 " + planet + " 设置 " + created + " 条 " + item.Name + " 航线：" + string.Join("，", suppliers.Select(IlsCensus.PlanetName))
                                    + "。可在游戏的航线界面中查看。"));
                        });
                    });
            }
        }

        private static string StationNo(StationSlot s)
        {
            // "#planet-station", for example "#305-2" for station 2 on planet 305.
            return "#" + s.PlanetId.ToString(CultureInfo.InvariantCulture) + "-" + s.StationId.ToString(CultureInfo.InvariantCulture);
        }

        private static string StationList(List<StationSlot> list)
        {
            // At most MaxListedStations entries, then a count: 15 stations list 12 and "3 more".
            return string.Join(L.T(", ", "，"), list.Take(MaxListedStations).Select(StationNo))
                + (list.Count > MaxListedStations ? L.T(" and " + (list.Count - MaxListedStations) + " more", " 等另外 " + (list.Count - MaxListedStations) + " 个") : "");
        }

        // Orbital Collector off marking for the starved ILS on one planet: marked ILS are
        // left out of shortages and the alarm while their Orbital Collector stays off.
        private static void DrawCollectorsOff(PlanetAdvice p, ItemShortage item, string planet)
        {
            if (p.CollectorsOff.Count == 0) return;
            int count = p.CollectorsOff.Count;
            // Three wordings: the only starved ILS, all of them, or some of them.
            string summary = count == p.StarvedSlots
                ? (count == 1 ? L.T("The starved ILS has Orbital Collector switched off", "这个断供的站关闭了轨道采集器")
                              : L.T("All " + count + " starved ILS have Orbital Collector switched off",
                                "全部 " + count + " 个断供的站都关闭了轨道采集器"))
                : L.T(count + " of the " + p.StarvedSlots + " starved ILS " + (count == 1 ? "has" : "have")
                    + " Orbital Collector switched off",
                    p.StarvedSlots + " 个断供的站中有 " + count + " 个关闭了轨道采集器");
            GUILayout.Label(title + L.T(" (" + StationList(p.CollectorsOff) + "): "
                + (count == 1 ? "it doesn't" : "they don't") + " fetch " + item.Name
                + " from gas giant collectors, only from planet ILS. "
                + "If that is an accident, switch Orbital Collector on in the station window. If it is deliberate (to use locally made " + item.Name
                + " first while another ILS takes collector supply), "
                + "tick below: marked ILS are left out of shortages and the alarm while their Orbital Collector stays off.",
                "（" + StationList(p.CollectorsOff) + "）：只从星球物流站获取 " + item.Name + "，不从气态巨星采集器获取。"
                + "如果是误操作，请在站点窗口中打开轨道采集器。"
                + "如果是有意为之（优先使用本地生产的 " + item.Name + "，由另一个站从采集器取货），请在下方勾选：已标记的站在轨道采集器保持关闭期间不计入短缺和警报。"), wrap);
            // Each mark is (planet, station, item); the per-ILS tick boxes are capped like the
            // text list.
            foreach (StationSlot s in p.CollectorsOff.Take(MaxListedStations).ToList())
            {
                (int, int, int) mark = (s.PlanetId, s.StationId, s.ItemId);
                bool had = IlsActions.CollectorsOffIls.Contains(mark);
                bool now = GameSkin.Toggle(had, L.T("ILS " + StationNo(s) + ": Orbital Collector off on purpose for " + item.Name,
                    "站 " + StationNo(s) + "：有意关闭 " + item.Name + " 的轨道采集器"), GUILayout.ExpandWidth(false));
                if (now != had)
                {
                    if (now) IlsActions.CollectorsOffIls.Add(mark);
                    else IlsActions.CollectorsOffIls.Remove(mark);
                    // Applying the marks is queued only when one is added; removing a mark queues
                    // nothing.
                    if (now) IlsActions.Queue(IlsCensus.ApplyCollectorsOffMarks);
                }
            }
            (int, int) planetMark = (p.PlanetId, p.ItemId);
            bool planetHad = IlsActions.CollectorsOffPlanets.Contains(planetMark);
            bool planetNow = GameSkin.Toggle(planetHad,
                L.T("All ILS on " + planet + " with Orbital Collector off: off on purpose for " + item.Name,
                    planet + " 上所有关闭轨道采集器的站：有意关闭 " + item.Name),
                GUILayout.ExpandWidth(false));
            if (planetNow != planetHad)
            {
                if (planetNow) IlsActions.CollectorsOffPlanets.Add(planetMark);
                else IlsActions.CollectorsOffPlanets.Remove(planetMark);
                if (planetNow) IlsActions.Queue(IlsCensus.ApplyCollectorsOffMarks);
            }
        }

        // Marked planets and ILS, each with a button to unmark.
        private static void DrawCollectorsOffMarks(IlsReport report)
        {
            // The section appears only when at least one mark exists.
            if (IlsActions.CollectorsOffIls.Count + IlsActions.CollectorsOffPlanets.Count == 0) return;
            // Total ILS the last census left out because of marks.
            int hidden = report.HiddenCollectorsOff.Values.Sum();
            showCollectorsOffMarks = GameSkin.Toggle(showCollectorsOffMarks,
                L.T("Collectors off on purpose (" + hidden + " ILS left out)",
                    "有意关闭轨道采集器（" + hidden + " 个站不计入）"),
                GUILayout.ExpandWidth(false));
            if (!showCollectorsOffMarks) return;
            // Iterates a sorted copy, so Unmark can remove from the set inside the loop and rows
            // keep a stable order.
            foreach ((int planetId, int itemId) key in
                IlsActions.CollectorsOffPlanets.OrderBy(k => k.planet).ThenBy(k => k.item).ToList())
            {
                int left;
                // TryGetValue leaves 0 when the report has no count for this mark.
                report.HiddenCollectorsOff.TryGetValue(key, out left);
                GUILayout.BeginHorizontal();
                GUILayout.Label(L.T(IlsCensus.PlanetName(key.planetId) + ", all ILS, "
                    + IlsCensus.ItemName(key.itemId) + " (" + left + " left out)",
                    IlsCensus.PlanetName(key.planetId) + "，全部站，" + IlsCensus.ItemName(key.itemId) + "（" + left + " 个不计入）"), small);
                if (GUILayout.Button(L.T("Unmark", "取消标记"), GUILayout.ExpandWidth(false)))
                    IlsActions.CollectorsOffPlanets.Remove(key);
                GUILayout.EndHorizontal();
            }
            foreach ((int planet, int station, int item) mark in
                IlsActions.CollectorsOffIls.OrderBy(k => k.planet).ThenBy(k => k.station).ToList())
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(L.T(IlsCensus.PlanetName(mark.planet) + " ILS #" + mark.planet + "-" + mark.station + ", "
                    + IlsCensus.ItemName(mark.item),
                    IlsCensus.PlanetName(mark.planet) + " 站 #" + mark.planet + "-" + mark.station + "，" + IlsCensus.ItemName(mark.item)), small);
                if (GUILayout.Button(L.T("Unmark", "取消标记"), GUILayout.ExpandWidth(false)))
                    IlsActions.CollectorsOffIls.Remove(mark);
                GUILayout.EndHorizontal();
            }
        }

        // Route review. The list is a snapshot taken when the tab is first shown (and by
        // Refresh list), so rows do not disappear or reorder while you work through it.
        // After routes were changed, closing the window starts a wait before new suggestions.
        private static bool routesChanged;
        /// <summary>
        /// Game tick until which no review list is made; 0 means no wait.
        /// </summary>
        private static long cooldownUntil;
        private static Vector2 routeScroll;
        private static List<RouteSuggestion> reviewSug;
        private static List<StaleRoute> reviewStale;
        private static int reviewWatching;
        private static long reviewTick;
        /// <summary>
        /// Game data the snapshot was taken from; a different object means another game was loaded
        /// and the snapshot is retaken.
        /// </summary>
        private static GameData reviewData;
        // Which row has its never-suggest choices open.
        private static string neverOpen;          // "sug:<planet>:<item>" or "stale:<a>:<b>:<item>"
        /// <summary>
        /// Whether the never-suggest list is expanded.
        /// </summary>
        private static bool showNever;

        /// <summary>
        /// True only while a wait is set and its tick is not yet reached.
        /// </summary>
        private static bool Reevaluating { get { return cooldownUntil > 0 && GameMain.gameTick < cooldownUntil; } }

        // Takes the ready suggestions and stale routes of this census as the review list.
        private static void TakeReviewSnapshot(IlsReport report)
        {
            // Only ready entries are listed; suggestions not ready yet are counted as being
            // watched, while not-ready stale routes are left out.
            reviewSug = report.RouteSuggestions.Where(x => x.Ready).ToList();
            reviewStale = report.StaleRoutes.Where(x => x.Ready).ToList();
            reviewWatching = report.RouteSuggestions.Count - reviewSug.Count;
            reviewTick = report.Tick;
            reviewData = GameMain.data;
        }

        private static void OnClosed()
        {
            // The next showing of the review tab takes a fresh snapshot.
            reviewSug = null;
            reviewStale = null;
            neverOpen = null;
            // Starts the wait only if routes changed while open: 15 minutes at 3600 ticks per game
            // minute sets cooldownUntil to gameTick + 54000.
            if (routesChanged && ReevaluateMinutes > 0)
                cooldownUntil = GameMain.gameTick + (long)(ReevaluateMinutes * 3600f);
            routesChanged = false;
        }

        private static void DrawReevaluating()
        {
            // Game minutes left, never negative; the label rounds it up.
            double left = Math.Max(0, (cooldownUntil - GameMain.gameTick) / 3600.0);
            GUILayout.Space(10f);
            GUILayout.Label(L.T("Re-evaluating logistics based on the routes you just changed",
                "正在根据你刚更改的航线重新评估物流"), title);
            GUILayout.Label(string.Format(CultureInfo.InvariantCulture, L.T("Ships need time to settle into the new routes, so suggestions made now would be based on the old traffic. New suggestions in about {0:0} game minute(s).",
                "运输船需要时间适应新航线，现在给出的建议会基于旧的运输情况。约 {0:0} 游戏分钟后给出新建议。"), Math.Ceiling(left)), wrap);
            GUILayout.Space(6f);
            if (GUILayout.Button(L.T("Make suggestions now", "立即给出建议"), GUILayout.ExpandWidth(false)))
            {
                // Ends the wait and drops the snapshot so the next frame takes a new one.
                cooldownUntil = 0;
                reviewSug = null;
            }
            GUILayout.FlexibleSpace();
            DrawReviewFooter();
        }

        private static void DrawReviewFooter()
        {
            // The button shows only while something is dismissed; clearing the set is queued.
            if (IlsActions.Dismissed.Count > 0 && GUILayout.Button(
                L.T("Show dismissed suggestions again (" + IlsActions.Dismissed.Count + ")", "重新显示已忽略的建议（" + IlsActions.Dismissed.Count + "）"),
                GUILayout.ExpandWidth(false)))
                IlsActions.Queue(() => IlsActions.Dismissed.Clear());
        }

        private static string StarName(int starId)
        {
            // Falls back to "star N" when there is no galaxy or no star with that id.
            return GameMain.galaxy?.StarById(starId)?.displayName ?? ("star " + starId);
        }

        private static void NeverButton(string key)
        {
            // Toggles this row's choices; opening one row closes any other, since there is one
            // key.
            if (GUILayout.Button(L.T("Never suggest...", "不再建议..."), neverOpen == key ? GameSkin.SelectedButton : GUI.skin.button, GUILayout.ExpandWidth(false)))
                neverOpen = neverOpen == key ? null : key;
        }

        private static void DrawNeverChoices(string key, int[] planets, int item)
        {
            if (neverOpen != key) return;
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("Never make route suggestions for:", "不再为以下对象建议航线："), small, GUILayout.ExpandWidth(false));
            // One button per distinct planet in the row.
            foreach (int id in planets.Distinct())
            {
                string name = IlsCensus.PlanetName(id);
                if (GUILayout.Button(L.T("planet " + name, "星球 " + name), GUILayout.ExpandWidth(false)))
                    Never(IlsActions.NeverPlanets, id, L.T("the planet " + name, "星球 " + name));
            }
            // The star id is the planet id divided by 100 in integer division: planet 305 gives
            // star 3.
            foreach (int star in planets.Select(p => p / 100).Distinct())
            {
                string name = StarName(star);
                if (GUILayout.Button(L.T("the " + name + " system", name + " 星系"), GUILayout.ExpandWidth(false)))
                    Never(IlsActions.NeverStars, star, L.T("the " + name + " system", name + " 星系"));
            }
            string itemName = IlsCensus.ItemName(item);
            if (GUILayout.Button(L.T("product " + itemName, "产品 " + itemName), GUILayout.ExpandWidth(false)))
                Never(IlsActions.NeverItems, item, itemName);
            if (GUILayout.Button(L.T("Cancel", "取消"), GUILayout.ExpandWidth(false))) neverOpen = null;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        private static void Never(HashSet<int> set, int id, string what)
        {
            // The chooser closes at once; the set change and pruning are queued.
            neverOpen = null;
            IlsActions.Queue(() =>
            {
                set.Add(id);
                // After adding the id, both the snapshot and the live report drop every entry
                // IlsActions.NeverSuggest now rejects; a stale route goes if either end is
                // rejected.
                reviewSug?.RemoveAll(x => IlsActions.NeverSuggest(x.ConsumerPlanet, x.ItemId));
                reviewStale?.RemoveAll(x => IlsActions.NeverSuggest(x.AstroA, x.ItemId) || IlsActions.NeverSuggest(x.AstroB, x.ItemId));
                IlsCensus.Latest?.RouteSuggestions.RemoveAll(x => IlsActions.NeverSuggest(x.ConsumerPlanet, x.ItemId));
                IlsCensus.Latest?.StaleRoutes.RemoveAll(x => IlsActions.NeverSuggest(x.AstroA, x.ItemId) || IlsActions.NeverSuggest(x.AstroB, x.ItemId));
                ShowResult(L.T("Won't make route suggestions for " + what + " again (saved with the game). Undo it in the never-suggest list at the bottom.",
                    "不再为 " + what + " 建议航线（随存档保存）。可在底部的“不再建议”列表中撤销。"));
            });
        }
        private static void DrawNeverList()
        {
            // Total across the three never-suggest sets; nothing is drawn when it is zero.
            int count = IlsActions.NeverCount;
            if (count == 0) return;
            GUILayout.Space(10f);
            if (GUILayout.Button((showNever ? "▾ " : "▸ ") + L.T("Never suggest for (" + count + ")", "不再建议（" + count + "）"),
                GUILayout.ExpandWidth(false))) showNever = !showNever;
            if (!showNever) return;
            NeverRows(IlsActions.NeverPlanets, p => L.T("planet " + IlsCensus.PlanetName(p), "星球 " + IlsCensus.PlanetName(p)));
            NeverRows(IlsActions.NeverStars, st => L.T("the " + StarName(st) + " system", StarName(st) + " 星系"));
            NeverRows(IlsActions.NeverItems, i => L.T("product " + IlsCensus.ItemName(i), "产品 " + IlsCensus.ItemName(i)));
        }
        private static void NeverRows(HashSet<int> set, Func<int, string> label)
        {
            // Iterates a copy, so the queued removal cannot disturb the loop.
            foreach (int id in set.ToList())
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(label(id), wrap, GUILayout.ExpandWidth(false));
                if (GUILayout.Button(L.T("Allow again", "重新允许"), GUILayout.ExpandWidth(false)))
                {
                    IlsActions.Queue(() => set.Remove(id));
                    // The message is set at once, even though the removal itself is queued.
                    ShowResult(L.T("Allowed again. Its suggestions come back after they hold for the usual time.",
                        "已重新允许。其建议在照常保持一段时间后重新出现。"));
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
        }

        private static void DrawRouteReview(IlsReport report)
        {
            GUILayout.Label(L.T("Planets that get an item from farther away than they need to, short or not. "
                + "A nearer planet with stock, spare ships (out or charging under half the time) and no route yet must hold for "
                + IlsCensus.RouteReviewHoldWindows + " game minutes in a row before it shows. "
                + "\"Add route\" adds the nearer supplier. \"Replace\" also switches off (doesn't delete) this planet's routes for the item to farther suppliers, because the game shares trips between all routed suppliers. "
                + "Ship and warp estimates use round-trip times measured by distance, at your current vessel speed when the box below is ticked.",
                "列出从比必要更远的地方获取物品的星球（无论是否短缺）。"
                + "更近的星球需有库存、有空闲运输船（外出或充电不到一半时间）且尚无航线，并连续保持 "
                + IlsCensus.RouteReviewHoldWindows + " 个游戏分钟才会显示。"
                + "“添加航线”添加更近的供应方。“替换”还会关闭（不删除）该星球此物品到更远供应方的航线，因为游戏会在所有有航线的供应方之间轮流派船。"
                + "运输船与曲速估算基于按距离实测的往返时间；勾选下方选项时按你当前的运输船速度计算。"), small);
            GUILayout.BeginHorizontal();
            bool use = GameSkin.Toggle(IlsCensus.UseCurrentVesselSpeed,
                L.T("Make suggestions based on my current vessel speed (Logistics Carrier Engine research)", "根据我当前的运输船速度给出建议（运输船引擎研究）"), GUILayout.ExpandWidth(false));
            // Changes go through Plugin.SetUseCurrentVesselSpeed.
            if (use != IlsCensus.UseCurrentVesselSpeed) Plugin.SetUseCurrentVesselSpeed(use);
            GUILayout.Space(10f);
            GameHistoryData h = GameMain.history;
            // Ticked: shows the current speeds and the 10 LY round trip at them; otherwise the
            // round trip at the fixed figures given to RoundTripSeconds.
            GUILayout.Label(use && h != null
                ? string.Format(CultureInfo.InvariantCulture, L.T("now: vessel {0:#,0} m/s, warp {1:#,0} m/s; 10 LY round trip about {2:0} s", "当前：运输船 {0:#,0} 米/秒，曲速 {1:#,0} 米/秒；10 光年往返约 {2:0} 秒"), h.logisticShipSailSpeedModified, h.logisticShipWarpSpeedModified, IlsCensus.RoundTripSeconds(10))
                : string.Format(CultureInfo.InvariantCulture, L.T("using level 84: 10 LY round trip about {0:0} s", "使用 84 级：10 光年往返约 {0:0} 秒"), IlsCensus.RoundTripSeconds(10, IlsCensus.RefSailSpeed, IlsCensus.RefWarpSpeed)), small,
                GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // During the wait the tab shows only the countdown and footer, and no snapshot is
            // taken.
            if (Reevaluating) { DrawReevaluating(); return; }

            // Taken on first showing, after the window was closed, after "Make suggestions now",
            // or when another game's data is loaded.
            if (reviewSug == null || !ReferenceEquals(reviewData, GameMain.data)) TakeReviewSnapshot(report);
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format(CultureInfo.InvariantCulture,
                L.T("This list was made {0:0} game minute(s) ago and stays as it is while the window is open, so it won't change while you work through it.",
                    "此列表生成于 {0:0} 游戏分钟前，窗口打开期间保持不变，方便你逐条处理。"),
                Math.Max(0, (GameMain.gameTick - reviewTick) / 3600.0)), small);
            if (GUILayout.Button(L.T("Refresh list", "刷新列表"), GUILayout.ExpandWidth(false)))
            {
                TakeReviewSnapshot(report);
                neverOpen = null;
            }
            GUILayout.EndHorizontal();
            routeScroll = GUILayout.BeginScrollView(routeScroll, GUILayout.ExpandHeight(true));
            // Iterates a copy, so actions that remove entries from reviewSug cannot break the
            // loop.
            List<RouteSuggestion> sug = reviewSug.ToList();
            int watching = reviewWatching;
            GUILayout.Label(L.T("Shorter routes (" + sug.Count + ")", "更短的航线（" + sug.Count + "）"), title);
            if (sug.Count == 0)
                GUILayout.Label(L.T("None right now.", "目前没有。"), wrap);
            // At most 40 rows are drawn; the heading counts all of them.
            foreach (RouteSuggestion x in sug.Take(40))
            {
                DrawSuggestion(x);
                GUILayout.Space(8f);
            }
            if (watching > 0)
                GUILayout.Label(L.T(watching + " more being watched (shown once they hold " + IlsCensus.RouteReviewHoldWindows + " minutes in a row).",
                    "另有 " + watching + " 条正在观察（连续保持 " + IlsCensus.RouteReviewHoldWindows + " 分钟后显示）。"), small);
            var stale = reviewStale.ToList();
            GUILayout.Space(6f);
            GUILayout.Label(L.T("Routes that no longer do anything (" + stale.Count + ")", "已失效的航线（" + stale.Count + "）"), title);
            if (stale.Count == 0)
                GUILayout.Label(L.T("None.", "没有。"), wrap);
            foreach (StaleRoute r in stale.Take(40))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(IlsCensus.PlanetName(r.AstroA) + " <-> " + IlsCensus.PlanetName(r.AstroB) + ", "
                    + IlsCensus.ItemName(r.ItemId) + ": " + r.Reason + (r.Ours ? L.T(" (added by Route Optimizer)", "（由 Route Optimizer 添加）") : ""), wrap);
                // Switching off removes the route from the report and the snapshot and sets
                // routesChanged, so closing starts the wait.
                if (GUILayout.Button(L.T("Switch off", "关闭"), GUILayout.ExpandWidth(false)))
                {
                    (int, int, int) route = (r.AstroA, r.AstroB, r.ItemId);
                    IlsActions.Queue(() =>
                    {
                        int count = IlsActions.DisableRoutes(new[] { route });
                        report.StaleRoutes.Remove(r);
                        reviewStale?.Remove(r);
                        routesChanged = true;
                        ShowResult(L.T("Switched off " + count + " route (not deleted). Switch it back on below.",
                            "已关闭 " + count + " 条航线（未删除）。可在下方重新开启。"));
                    });
                }
                // Key unique per route and item; the chooser below offers both planets, their
                // stars and the item.
                NeverButton("stale:" + r.AstroA + ":" + r.AstroB + ":" + r.ItemId);
                GUILayout.EndHorizontal();
                DrawNeverChoices("stale:" + r.AstroA + ":" + r.AstroB + ":" + r.ItemId, new[] { r.AstroA, r.AstroB }, r.ItemId);
            }
            DrawNeverList();
            GUILayout.EndScrollView();
            DrawReviewFooter();
        }

        private static void DrawSuggestion(RouteSuggestion s)
        {
            string planet = IlsCensus.PlanetName(s.ConsumerPlanet);
            string item = IlsCensus.ItemName(s.ItemId);
            string cand = IlsCensus.PlanetName(s.Candidate);
            GUILayout.Label(planet + ": " + item, GameSkin.Header);
            GUILayout.Label(L.T("Now from ", "目前来自 ") + string.Join(L.T(", ", "，"), s.Sources.Select(x => string.Format(CultureInfo.InvariantCulture, L.T("{0} {1:0.0} LY {2:0}%", "{0} {1:0.0} 光年 {2:0}%"), IlsCensus.PlanetName(x.PlanetId), x.Ly, x.SharePct)))
                + string.Format(CultureInfo.InvariantCulture, L.T(" (average {0:0.0} LY).", "（平均 {0:0.0} 光年）。"), s.CurrentLy), small);
            // The same-system note shows only when the candidate shares the consumer's star while
            // current supply comes mostly from other stars.
            string sameStar = s.CandidateSameStar && s.CurrentMostlyOtherStars ? L.T(", in the same star system", "，位于同一星系") : "";
            // When every candidate station is a collector (the counts match), the busy share is
            // left out because the consumer's own vessels fetch the item.
            GUILayout.Label(s.CandidateCollectors == s.CandidateStations
                ? string.Format(CultureInfo.InvariantCulture,
                    L.T("Nearer: {0}, {1:0.0} LY ({2}, {3:0}% full; your vessels fetch it){4}.", "更近：{0}，{1:0.0} 光年（{2}，{3:0}% 满；由你的运输船来取货）{4}。"),
                    cand, s.CandidateLy, IlsCensus.StationsText(s.CandidateStations, s.CandidateCollectors), s.CandidateFillPct, sameStar)
                : string.Format(CultureInfo.InvariantCulture,
                    L.T("Nearer: {0}, {1:0.0} LY ({2}, {3:0}% full, ships out or charging {4:0}% of the time){5}.", "更近：{0}，{1:0.0} 光年（{2}，{3:0}% 满，运输船外出或充电 {4:0}% 的时间）{5}。"),
                    cand, s.CandidateLy, IlsCensus.StationsText(s.CandidateStations, s.CandidateCollectors), s.CandidateFillPct, s.CandidateBusyPct,
                    sameStar), wrap);
            // Share of round-trip time saved: a 60 s candidate trip against a 200 s current trip
            // gives 100 * (1 - 0.3) = 70%.
            double faster = 100.0 * (1.0 - IlsCensus.RoundTripSeconds(s.CandidateLy) / IlsCensus.RoundTripSeconds(s.CurrentLy));
            GUILayout.Label(string.Format(CultureInfo.InvariantCulture,
                L.T("If all of it came from there: round trips about {0:0}% shorter, about {1:0.0} of the {2:0.0} ships on the way freed{3}.", "如果全部从那里获取：往返时间约缩短 {0:0}%，在途的 {2:0.0} 艘运输船中约 {1:0.0} 艘被释放{3}。"),
                faster, s.ShipsFreed, s.ShipsInFlight,
                s.WarpersPerHour >= 1 ? string.Format(CultureInfo.InvariantCulture, L.T(", about {0:0} fewer warp trips an hour", "，每小时约少 {0:0} 次曲速航行"), s.WarpersPerHour) : ""), small);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L.T("Add route", "添加航线"), GUILayout.ExpandWidth(false)))
            {
                IlsActions.Queue(() =>
                {
                    // Adding removes the suggestion from the report and the snapshot and sets
                    // routesChanged; created 0 is reported as already existing.
                    int created = IlsActions.AddRoutes(s.ConsumerPlanet, new[] { s.Candidate }, s.ItemId);
                    IlsCensus.Latest?.RouteSuggestions.Remove(s);
                    reviewSug?.Remove(s);
                    routesChanged = true;
                    ShowResult(L.T(item + " route " + planet + " <-> " + cand + " set up"
                        + (created == 0 ? " (it already existed)" : "") + ". Give it about 10 minutes to take over.",
                        "已设置 " + item + " 航线 " + planet + " <-> " + cand + (created == 0 ? "（已存在）" : "") + "。约 10 分钟后生效。"));
                });
            }
            // Replace is offered only when this planet has routes for the item to farther
            // suppliers.
            if (s.FartherRoutes.Count > 0)
            {
                string farther = string.Join(L.T(", ", "，"), s.FartherRoutes.Select(IlsCensus.PlanetName));
                string replaceText = L.T("Replace (" + s.FartherRoutes.Count
                    + " farther route" + (s.FartherRoutes.Count == 1 ? "" : "s") + ")",
                    "替换（" + s.FartherRoutes.Count + " 条更远的航线）");
                string replaceKey = $"replace:{s.ConsumerPlanet}:{s.ItemId}";
                ConfirmButton(replaceText, replaceKey,
                    L.T("Add a " + item + " route " + planet + " <-> " + cand
                        + " and switch off (not delete) " + planet + "'s " + item + " routes to " + farther
                        + "? Those suppliers can still ship when nothing nearer can. Switch them back on with the button at the bottom.",
                        "添加 " + item + " 航线 " + planet + " <-> " + cand + "，并关闭（不删除）" + planet + " 到 " + farther + " 的 " + item + " 航线？在更近的供应方无法发货时，这些供应方仍可发货。可用底部按钮重新开启。"),
                    L.T("Replace", "替换"), () =>
                    {
                        // The farther routes are copied at confirm time for the queued work.
                        var far = s.FartherRoutes.ToList();
                        IlsActions.Queue(() =>
                        {
                            int switched = IlsActions.ReplaceRoutes(s.ConsumerPlanet, s.Candidate, s.ItemId, far);
                            IlsCensus.Latest?.RouteSuggestions.Remove(s);
                            reviewSug?.Remove(s);
                            routesChanged = true;
                            ShowResult(L.T(item + " route " + planet + " <-> " + cand + " set up and "
                                + switched + " farther route" + (switched == 1 ? "" : "s") + " switched off.",
                                "已设置 " + item + " 航线 " + planet + " <-> " + cand + "，并关闭 " + switched + " 条更远的航线。"));
                        });
                    });
            }
            // Dismissing stores a key of (planet, item, candidate); it changes no routes, so
            // routesChanged stays as it is.
            if (GUILayout.Button(L.T("Dismiss", "忽略"), GUILayout.ExpandWidth(false)))
            {
                IlsActions.Queue(() =>
                {
                    IlsActions.Dismissed.Add(IlsActions.DismissKey(s.ConsumerPlanet, s.ItemId, s.Candidate));
                    IlsCensus.Latest?.RouteSuggestions.Remove(s);
                    reviewSug?.Remove(s);
                    ShowResult(L.T("Won't suggest " + cand + " for " + planet + "'s " + item
                        + " again (saved with the game).", "不再为 " + planet + " 的 " + item + " 建议 " + cand + "（随存档保存）。"));
                });
            }
            // For a suggestion the chooser offers the consumer planet, its star and the item.
            NeverButton("sug:" + s.ConsumerPlanet + ":" + s.ItemId);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            DrawNeverChoices("sug:" + s.ConsumerPlanet + ":" + s.ItemId, new[] { s.ConsumerPlanet }, s.ItemId);
        }

        private static int SuggestedTotal(List<SupplyRow> rows)
        {
            // Sum of suggested extra supply ILS over one item's supplier rows.
            return rows.Sum(r => r.SuggestedExtraIls);
        }

        private static bool showNoIlsItems;

        private static void DrawSupplyItemList(IlsReport report)
        {
            GUILayout.BeginVertical(GUILayout.Width(210f), GUILayout.ExpandHeight(true));
            GUILayout.Label(L.T("Items shipped by ILS", "星际物流运输的物品"), GameSkin.Header);
            supplyItemScroll = GUILayout.BeginScrollView(supplyItemScroll, false, false, GUIStyle.none,
                GUI.skin.verticalScrollbar, GUILayout.ExpandHeight(true));
            int hiddenNoIls = report.Supply.Keys.Count(k => IlsActions.NoIlsItems.Contains(k));
            // Order: items marked no-more-ILS last, then items currently short, then more
            // suggested ILS, then more shipped per minute with unknown (NaN) counted as 0.
            var items = report.Supply
                .Where(kv => showNoIlsItems || !IlsActions.NoIlsItems.Contains(kv.Key))
                .OrderBy(kv => IlsActions.NoIlsItems.Contains(kv.Key) ? 1 : 0)
                .ThenByDescending(kv => report.Shortages.Any(s => s.ItemId == kv.Key))
                .ThenByDescending(kv => SuggestedTotal(kv.Value))
                .ThenByDescending(kv => kv.Value.Sum(r => double.IsNaN(r.ShippedPerMin) ? 0 : r.ShippedPerMin))
                .ToList();
            foreach (KeyValuePair<int, List<SupplyRow>> kv in items)
            {
                int helps = SuggestedTotal(kv.Value);
                bool selected = kv.Key == selectedSupplyItem;
                string hint = IlsActions.NoIlsItems.Contains(kv.Key) ? L.T(" (no more ILS)", "（不再增加站点）") : "";
                string label = IlsCensus.ItemName(kv.Key) + hint + "\n  " + kv.Value.Count + L.T(" planets", " 个星球")
                    + (helps > 0 ? L.T(" · +" + helps + " ILS would help", " · +" + helps + " 个站有帮助") : "");
                if (GUILayout.Button(label, selected ? listButtonSel : listButton))
                    selectedSupplyItem = kv.Key;
                // Badge with an empty tooltip.
                if (helps > 0) Badge("");
            }
            GUILayout.EndScrollView();
            if (hiddenNoIls > 0)
                showNoIlsItems = GameSkin.Toggle(showNoIlsItems,
                    L.T("Show \"no more ILS\" items (" + hiddenNoIls + ")", "显示“不再增加站点”的物品（" + hiddenNoIls + "）"),
                    GUILayout.ExpandWidth(false));
            GUILayout.EndVertical();

            // Runs before DrawSupplyTable in the same frame, so a hidden or missing selection is
            // replaced before the table reads it.
            if (!items.Any(kv => kv.Key == selectedSupplyItem) && items.Count > 0)
                selectedSupplyItem = items[0].Key;
        }

        private static void DrawSupplyTable(IlsReport report)
        {
            GUILayout.BeginVertical(GUILayout.ExpandHeight(true));
            List<SupplyRow> rows;
            // No entry for the selection means the report ships nothing by ILS yet.
            if (!report.Supply.TryGetValue(selectedSupplyItem, out rows))
            {
                GUILayout.Label(L.T("No item is shipped by ILS yet.", "还没有物品通过星际物流运输。"), wrap);
                GUILayout.EndVertical();
                return;
            }
            // One capacity request per census tick and item; picking another item or a new report
            // sends the next.
            if (capacityRequestedFor != report.Tick || capacityRequestedItem != selectedSupplyItem)
            {
                capacityRequestedFor = report.Tick;
                capacityRequestedItem = selectedSupplyItem;
                IlsCensus.RequestCapacity(selectedSupplyItem, rows.Select(r => r.PlanetId));
            }
            string itemName = IlsCensus.ItemName(selectedSupplyItem);
            GUILayout.Label(L.T(itemName + ": supplier planets", itemName + "：供应星球"), GameSkin.Header);
            bool noIls = IlsActions.NoIlsItems.Contains(selectedSupplyItem);
            bool nowNoIls = GameSkin.Toggle(noIls,
                L.T("Don't suggest more ILS for " + itemName + " (any planet)", "不再建议为 " + itemName + " 增加站点（所有星球）"),
                GUILayout.ExpandWidth(false));
            if (nowNoIls != noIls)
            {
                if (nowNoIls) IlsActions.NoIlsItems.Add(selectedSupplyItem);
                else IlsActions.NoIlsItems.Remove(selectedSupplyItem);
                // Reapply recomputes the open report with the changed mark, so the table reflects
                // it at once.
                IlsCensus.Reapply(report);
            }
            GUILayout.Label(L.T("Per minute, over the last game minute. " +
                "\"Can export\" is the game's max production at your " +
                "current research (the Production stats figure, so it rises with Vein Utilization) minus what the planet uses " +
                "itself. \"ILS can carry\" is an estimate of the most " +
                "its supply ILS can move: its vessels not busy with other items, full loads, at your current vessel speed " +
                "and its average shipping distance, plus what other planets' vessels fetch from it now. " +
                "When it can export more than its ILS can carry and its ILS are already 75%+ used, " +
                "+ILS is how many more would carry it all; below 75%, demand is the limit, not its ILS. " +
                "\"Ships out\" is how often all its vessels are away; \"Charging\" how often idle vessels lack the energy " +
                "for a ~10 LY warp trip.",
                "每分钟数值，基于最近一游戏分钟。“可运出”是按当前科技计算的游戏最大产能（即生产统计中的数值，随矿物利用提高）" +
                "减去本星球自用。“站点运力”是其供应站最多能运出的估算值：未被其他物品占用的运输船、满载、按当前运输船速度和平均运输距离，" +
                "再加上其他星球运输船目前从这里取走的量。当可运出量超过站点运力且站点运力已使用 75% 以上时，“+站”是运出全部所需增加的站数；" +
                "低于 75% 时，限制在于需求而非站点。“船外出”是所有运输船都在外的时间占比；“充电”是空闲运输船能量不足以进行约 10 光年曲速航行的时间占比。"), small);
            // Column widths, matched to cols by index; both have nine entries.
            float[] w = { 124f, 50f, 44f, 58f, 62f, 74f, 70f, 84f, 40f };
            string[] cols = L.Zh ? new[] { "星球", "站数", "满度", "船外出", "充电", "可运出", "运出", "运力（估）", "+站" }
                : new[] { "Planet", "ILS", "Full", "Ships out", "Charging", "Can export", "Ships now", "Can carry (est.)", "+ILS" };
            GUILayout.BeginHorizontal();
            for (int i = 0; i < cols.Length; i++) GUILayout.Label(cols[i], title, GUILayout.Width(w[i]));
            GUILayout.EndHorizontal();
            supplyScroll = GUILayout.BeginScrollView(supplyScroll, false, false, GUIStyle.none,
                GUI.skin.verticalScrollbar, GUILayout.ExpandHeight(true));
            foreach (SupplyRow r in rows)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(IlsCensus.PlanetName(r.PlanetId), GUILayout.Width(w[0]));
                // ILS column: "3" with no collectors, "2 OC" with only collectors, "3+2 OC" with
                // both.
                GUILayout.Label(r.Collectors == 0 ? r.SupplyIls.ToString(CultureInfo.InvariantCulture)
                    : r.SupplyIls == 0 ? r.Collectors + L.T(" OC", " 采")
                    : r.SupplyIls + "+" + r.Collectors + L.T(" OC", " 采"), GUILayout.Width(w[1]));
                GUILayout.Label(string.Format("{0:0}%", r.FillPct), GUILayout.Width(w[2]));
                // NaN shares show as "-".
                GUILayout.Label(double.IsNaN(r.AllShipsOutPct) ? "-" : string.Format("{0:0}%", r.AllShipsOutPct), GUILayout.Width(w[3]));
                GUILayout.Label(double.IsNaN(r.ChargingPct) ? "-" : string.Format("{0:0}%", r.ChargingPct), GUILayout.Width(w[4]));
                // Export shows "counting" only while both capacity and export are still NaN.
                GUILayout.Label(double.IsNaN(r.CapacityPerMin) && double.IsNaN(r.ExportPerMin) ? L.T("counting", "统计中") : Num(r.ExportPerMin), GUILayout.Width(w[5]));
                GUILayout.Label(Num(r.ShippedPerMin), GUILayout.Width(w[6]));
                GUILayout.Label(double.IsNaN(r.CarryPerMin) ? "?" : Num(r.CarryPerMin), GUILayout.Width(w[7]));
                GUILayout.Label(r.SuggestedExtraIls > 0 ? "+" + r.SuggestedExtraIls : "", r.SuggestedExtraIls > 0 ? done : GUI.skin.label, GUILayout.Width(w[8]));
                GUILayout.EndHorizontal();
                bool helps = r.SuggestedExtraIls > 0;
                GUILayout.Label("    " + r.Verdict, helps ? warnSmall : small);
                bool noRoom = IlsActions.NoRoomPlanets.Contains(r.PlanetId);
                // The no-room box also shows on planets already marked, so a mark can be removed
                // after the limit changes.
                if (r.Limit == SupplyLimit.Ils || noRoom)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(16f);
                    bool nowNoRoom = GameSkin.Toggle(noRoom, L.T("No room for more ILS on this planet (stop suggesting them, for every item)", "此星球没有空间再放置星际物流站（不再建议，适用于所有物品）"),
                        GUILayout.ExpandWidth(false));
                    GUILayout.EndHorizontal();
                    if (nowNoRoom != noRoom)
                    {
                        if (nowNoRoom) IlsActions.NoRoomPlanets.Add(r.PlanetId);
                        else IlsActions.NoRoomPlanets.Remove(r.PlanetId);
                        IlsCensus.Reapply(report);
                    }
                }
            }
            GUILayout.EndScrollView();
            // Summary over all rows of the item, not only the ones scrolled into view.
            int helpsTotal = SuggestedTotal(rows);
            GUILayout.Label(helpsTotal > 0
                ? L.T(rows.Count(r => r.SuggestedExtraIls > 0) + " planet(s) are near their ILS limit for " + itemName + ": "
                    + helpsTotal + " more supply ILS would let them ship all they can make.",
                    rows.Count(r => r.SuggestedExtraIls > 0) + " 个星球的 " + itemName + " 接近站点运力上限：再增加 "
                    + helpsTotal + " 个供应站即可运出全部产能。")
                : L.T("No " + itemName + " supplier is near its ILS limit: more ILS won't help now.",
                    "没有 " + itemName + " 供应星球接近站点运力上限：目前增加站点无济于事。"), wrap);
            GUILayout.EndVertical();
        }

        private static void DrawFooter()
        {
            GUILayout.BeginHorizontal();
            // Counted every frame, so the button appears and disappears with the routes.
            int ours = IlsActions.OurRoutes().Count;
            if (ours > 0)
            {
                string removeText = L.T("Remove routes added by Route Optimizer (" + ours + ")",
                    "移除 Route Optimizer 添加的航线（" + ours + "）");
                // Footer confirmations use fixed keys that differ from the per-row ones.
                ConfirmButton(removeText, "routes",
                    L.T("Remove the " + ours + " route" + (ours == 1 ? "" : "s") + " Route Optimizer created? Routes you made yourself are not touched.",
                        "移除 Route Optimizer 创建的 " + ours + " 条航线？你自己创建的航线不受影响。"),
                    L.T("Remove routes", "移除航线"), () =>
                    {
                        IlsActions.Queue(() =>
                        {
                            int count = IlsActions.RemoveOurRoutes();
                            ShowResult(L.T("Removed " + count + " route(s) Route Optimizer had added. The list updates within a game minute.",
                                "已移除 Route Optimizer 添加的 " + count + " 条航线。列表将在一游戏分钟内更新。"));
                        });
                    });
            }
            int localChanges = IlsActions.LocalChanges.Count;
            if (localChanges > 0)
            {
                string undoText = L.T("Undo local receive changes (" + localChanges + ")", "撤销本地接收更改（" + localChanges + "）");
                ConfirmButton(undoText, "locals",
                    L.T("Set the " + localChanges + " ILS slot" + (localChanges == 1 ? "" : "s") + " Route Optimizer changed back to their previous local setting?",
                        "将 Route Optimizer 修改的 " + localChanges + " 个栏位恢复为之前的本地设置？"),
                    L.T("Undo", "撤销"), () =>
                    {
                        IlsActions.Queue(() =>
                        {
                            // UndoLocalDemand returns how many slots were set back, reported in
                            // the result line.
                            int count = IlsActions.UndoLocalDemand();
                            ShowResult(L.T(count + " ILS set back to their previous local setting.",
                                "已将 " + count + " 个站恢复为之前的本地设置。"));
                        });
                    });
            }
            int disabled = IlsActions.DisabledRoutes.Count;
            if (disabled > 0)
            {
                string switchText = L.T("Switch routes back on (" + disabled + ")", "重新开启航线（" + disabled + "）");
                ConfirmButton(switchText, "reenable",
                    L.T("Switch back on the " + disabled + " route" + (disabled == 1 ? "" : "s") + " Route Optimizer switched off?",
                        "重新开启 Route Optimizer 关闭的 " + disabled + " 条航线？"),
                    L.T("Switch on", "开启"), () =>
                    {
                        IlsActions.Queue(() =>
                        {
                            int count = IlsActions.ReenableRoutes();
                            ShowResult(L.T(count + " route(s) switched back on.", "已重新开启 " + count + " 条航线。"));
                        });
                    });
            }
            GUILayout.FlexibleSpace();
            // Closing here matches Toggle's close and also drops any pending confirmation.
            if (GUILayout.Button(L.T("Close", "关闭"), GUILayout.Width(ButtonW(L.T("Close", "关闭"))))) { open = false; OnClosed(); ClearConfirm(); }
            GUILayout.EndHorizontal();
        }

        // Two-click confirmation for anything that changes the savefile. Several buttons can ask across
        // the same footer, so the confirmation remembers which one is waiting.
        private static bool ConfirmButton(string label, object owner, string question,
            string yes, Action action)
        {
            // While this button is armed, its question and the yes and cancel buttons are drawn in
            // its place. Arming another button replaces the pending one, since there is one slot,
            // and switching tabs clears it.
            if (confirmOwner != null && Equals(confirmOwner, owner))
            {
                GUILayout.BeginVertical();
                GUILayout.Label(confirmText, wrap);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(confirmButton, GUILayout.Width(ButtonW(confirmButton))))
                {
                    // The action runs first, then the slot is cleared.
                    confirmAction?.Invoke();
                    ClearConfirm();
                }
                if (GUILayout.Button(L.T("Cancel", "取消"), GUILayout.Width(ButtonW(L.T("Cancel", "取消"))))) ClearConfirm();
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                return false;
            }
            if (GUILayout.Button(label, GUILayout.ExpandWidth(false)))
            {
                confirmOwner = owner;
                confirmText = question;
                confirmButton = yes;
                confirmAction = action;
                // True only on the click that arms the confirmation.
                return true;
            }
            return false;
        }

        private static void ClearConfirm()
        {
            confirmOwner = null;
            confirmText = null;
            confirmAction = null;
            confirmButton = null;
        }

        private static string Num(double v)
        {
            // NaN shows as "?", else rounded with thousands separators in invariant culture:
            // 12345.6 gives "12,346".
            return double.IsNaN(v) ? "?" : v.ToString("N0", CultureInfo.InvariantCulture);
        }

        // "name dry N%" for the notice summary.
        internal static string DryText(string name, double pct) { return string.Format(CultureInfo.InvariantCulture, L.T("{0} dry {1:0}%", "{0} 断供 {1:0}%"), name, pct); }
    }
}
