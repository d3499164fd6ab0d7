/*
 * Draws the mod's whole IMGUI interface each frame: a shortage banner under the game's top area,
 * and, when open, a tabbed window built from the latest IlsCensus report. DrawRoot sets the game
 * skin and a uniform scale matrix, so every rect here is in scaled GUI points rather than screen
 * pixels. Draw places the banner and window, and DrawWindow sends each tab to its own drawing
 * methods. Selections, scroll positions, text buffers, route ticks and one pending confirmation
 * live in static fields that persist across frames. Buttons that change the save go through
 * ConfirmButton and then IlsActions.Queue, and their callbacks report back through ShowResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace RouteOptimizer
{
    // Main window: which items' ILS run dry on which planets and why, how many more ILS a supply planet would
    // need (supply tab), and shorter or unused routes (route review tab). Drawn with IMGUI over the game's UI.
    public static class IlsWindow
    {
        /// <summary>
        /// Fixed id for GUILayout.Window, so IMGUI treats the window as the same one every frame
        /// and keeps its focus and drag state.
        /// </summary>
        private const int WindowId = 228958626;
        /// <summary>
        /// Position and size in scaled GUI points. Draw recomputes the width every frame, and
        /// Toggle sets x only on the first open.
        /// </summary>
        private static Rect windowRect = new Rect(0, 0, 1080, 700);
        /// <summary>
        /// Draw sets this each frame from the banner's layout, and sets it to Rect.zero when no
        /// banner is shown. That is why the hit tests check width &gt; 0 before using it.
        /// </summary>
        private static Rect noticeRect;
        private static bool open;
        /// <summary>
        /// Set after the first centring, so later opens keep wherever the user dragged the window.
        /// </summary>
        private static bool placed;
        private static Vector2 itemScroll, detailScroll;
        /// <summary>
        /// Item id selected on the shortages tab. When it is not among the visible shortages,
        /// DrawDetails moves the selection to the first visible one.
        /// </summary>
        private static int selectedItem;
        private static int selectedSupplyItem;
        /// <summary>
        /// DrawWindow sets tab 2 back to 0 whenever the Dashboard Alarms link is absent.
        /// </summary>
        private static int tab = 0;              // 0 shortages, 1 supply, 2 dashboard alarms, 3 route review
        private static Vector2 alarmScroll;
        /// <summary>
        /// Together with capacityRequestedFor, records the report tick and item that capacity was
        /// last requested for. This makes DrawSupplyTable call IlsCensus.RequestCapacity once per
        /// report and item, not on every frame.
        /// </summary>
        private static int capacityRequestedItem;
        private static Vector2 supplyItemScroll, supplyScroll;
        /// <summary>
        /// Holds the raw text of the threshold field, including text that does not parse, so typing
        /// is not overwritten by the stored value. Null means reload it from IlsAlarm on the next
        /// draw.
        /// </summary>
        private static string thresholdText;
        private static string planetThresholdText;
        /// <summary>
        /// The single pending confirmation: its question, its action, its confirm label and the
        /// owner key of the ConfirmButton showing it. Only one can be pending at a time.
        /// </summary>
        private static string confirmText;
        private static Action confirmAction;
        private static string confirmButton;
        private static object confirmOwner;
        /// <summary>
        /// Built once by EnsureStyles on the first draw, because they copy styles from GUI.skin.
        /// </summary>
        private static GUIStyle wrap, small, warnSmall, title, done, listButton, listButtonSel;
        private static bool showIgnored;
        /// <summary>
        /// Item the user has just marked ignored. VisibleShortages keeps it listed until another
        /// item is selected or the show-ignored toggle changes, so it doesn't vanish under the
        /// cursor.
        /// </summary>
        private static int justIgnored;
        /// <summary>
        /// Message from the last finished action. DrawWindow shows it until lastResultUntil passes.
        /// </summary>
        private static string lastResult;
        private static float lastResultUntil;
        private static Vector2 routeScroll;
        // Tick state of each route option, per (consumer planet, item, supplier planet).
        private static readonly Dictionary<(int planet, int item, int other), bool> ticked = new Dictionary<(int, int, int), bool>();
        /// <summary>
        /// Starts at -1 so that the first supply table drawn always requests capacity.
        /// </summary>
        private static long capacityRequestedFor = -1;

        /// <summary>
        /// Callers are the queued action callbacks. The message stays for 15 seconds of real time,
        /// counted with realtimeSinceStartup, which keeps running while game time is scaled.
        /// </summary>
        internal static void ShowResult(string text)
        {
            lastResult = text;
            lastResultUntil = Time.realtimeSinceStartup + 15;
        }

        public static bool Open { get { return open; } }

        /// <summary>
        /// Only flips the flag; drawing happens in DrawRoot. On the first open the window is
        /// centred horizontally, with at least 20 points of margin. Example: a 1920 px screen at
        /// scale 1 gives x = (1920 - 1080) / 2 = 420.
        /// </summary>
        public static void Toggle()
        {
            open = !open;
            if (open && !placed)
            {
                windowRect.x = Mathf.Max(20f, (Screen.width / Scale - windowRect.width) / 2f);
                windowRect.y = 110f;
                placed = true;
            }
        }

        /// <summary>
        /// Clears state tied to the loaded save: route ticks, the pending question, the selection
        /// and both threshold buffers, which then reload from IlsAlarm when next drawn. The tab and
        /// scroll positions are kept.
        /// </summary>
        public static void Reset()
        {
            open = false;
            ticked.Clear();
            ClearConfirm();
            selectedItem = 0;
            thresholdText = null;
            planetThresholdText = null;
        }

        /// <summary>
        /// The scale used for both the GUI matrix and the pixel-to-point conversions, with a floor
        /// of 0.5.
        /// </summary>
        private static float Scale { get { return Mathf.Max(0.5f, Plugin.UiScale); } }

        /// <summary>
        /// Adds the areas this UI covers, in scaled GUI points, to the caller's list. The banner
        /// counts only when it has been laid out.
        /// </summary>
        public static void AddActiveRects(List<Rect> rects)
        {
            if (open) rects.Add(windowRect);
            if (IlsAlarm.IsShown && noticeRect.width > 0f) rects.Add(noticeRect);
        }

        /// <summary>
        /// True while the window is open and any IMGUI control, such as a threshold field, holds
        /// keyboard focus.
        /// </summary>
        public static bool Typing { get { return open && GUIUtility.keyboardControl != 0; } }

        // Input.mousePosition is in screen pixels with y from the bottom; the window and notice are in scaled GUI points.
        public static bool MouseOverUs
        {
            get
            {
                // Example: a screen 1080 px high at scale 1.5, with the mouse 100 px from the
                // bottom, gives y = (1080 - 100) / 1.5 ≈ 653 points.
                Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) / Scale;
                return (open && windowRect.Contains(m))
                    || (IlsAlarm.IsShown && noticeRect.width > 0f && noticeRect.Contains(m));
            }
        }

        /// <summary>
        /// The null check on wrap stands for all the styles, because they are always created
        /// together.
        /// </summary>
        private static void EnsureStyles()
        {
            if (wrap != null) return;
            wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
            // One size smaller than the label font, but never below 10.
            small = new GUIStyle(wrap) { fontSize = Mathf.Max(10, GUI.skin.label.fontSize - 1) };
            small.normal.textColor = GameSkin.TextDim;
            warnSmall = new GUIStyle(small);
            warnSmall.normal.textColor = new Color(1.0f, 0.78f, 0.3f);
            title = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = true };
            title.normal.textColor = GameSkin.Accent;
            done = new GUIStyle(wrap) { fontStyle = FontStyle.Bold };
            done.normal.textColor = new Color(0.45f, 0.95f, 0.55f);
            listButton = new GUIStyle(GUI.skin.button) { wordWrap = true, alignment = TextAnchor.MiddleLeft };
            listButtonSel = new GUIStyle(GameSkin.SelectedButton) { wordWrap = true, alignment = TextAnchor.MiddleLeft };
        }

        /// <summary>
        /// Keeps items that are not ignored, plus all ignored items when showIgnored is on, plus
        /// the one just ignored. OrderBy is stable, so ignored items move to the end while report
        /// order is kept within each group.
        /// </summary>
        private static List<ItemShortage> VisibleShortages(IlsReport report)
        {
            return report.Shortages
                .Where(s => showIgnored || s.ItemId == justIgnored || !IlsAlarm.IgnoredItems.Contains(s.ItemId))
                .OrderBy(s => IlsAlarm.IgnoredItems.Contains(s.ItemId) ? 1 : 0)
                .ToList();
        }

        /// <summary>
        /// Returns without drawing when no game is running or the game UI is hidden. Otherwise it
        /// swaps in the game skin and a scale matrix for the drawing, and the finally block
        /// restores both even if drawing throws.
        /// </summary>
        public static void DrawRoot()
        {
            if (GameMain.data == null || !GameMain.isRunning || UIRoot.instance == null || !UIRoot.instance.uiGame.active) return;
            GUISkin prevSkin = GUI.skin;
            GUI.skin = GameSkin.Skin;
            Matrix4x4 prevMatrix = GUI.matrix;
            float s = Scale;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
            try
            {
                // The banner goes 6 points below the Dashboard Alarms banner when that link
                // reports a bottom edge, and at 70 points otherwise.
                float below = DashboardAlarmsLink.BannerBottomPixels / s;
                Draw(below > 0f ? below + 6f : 70f);
            }
            finally { GUI.matrix = prevMatrix; GUI.skin = prevSkin; }
        }

        /// <summary>
        /// Uses the same guard as DrawRoot, so the list is empty whenever nothing would be drawn.
        /// </summary>
        public static List<Rect> ActiveRects()
        {
            var rects = new List<Rect>();
            if (GameMain.data != null && GameMain.isRunning && UIRoot.instance != null && UIRoot.instance.uiGame.active)
                AddActiveRects(rects);
            return rects;
        }

        /// <summary>
        /// The banner is drawn even when the window is closed.
        /// </summary>
        private static void Draw(float noticeTop)
        {
            EnsureStyles();
            DrawNotice(noticeTop);
            if (!open) return;

            float sw = Screen.width / Scale, sh = Screen.height / Scale;
            // Keeps the window fully on screen horizontally and at most 120 points from the bottom
            // edge. Example: a 1280 px screen at scale 1.25 is 1024 points wide, so the width is
            // 1004 and x is clamped to between 0 and 20.
            windowRect.width = Mathf.Min(1080, sw - 20);
            windowRect.x = Mathf.Clamp(windowRect.x, 0, Mathf.Max(0f, sw - windowRect.width));
            windowRect.y = Mathf.Clamp(windowRect.y, 0, Mathf.Max(0f, sh - 120));
            // GUILayout.Window returns the rect after any drag, and storing it back makes the move
            // persist.
            windowRect = GUILayout.Window(WindowId, windowRect, DrawWindow, L.T("Route Optimizer", "航线优化器（Route Optimizer）"));
        }

        /// <summary>
        /// Draws the alarm banner only when the alarm is shown and has raised items. The height
        /// fits the text wrapped beside the two buttons, is never less than one button's height,
        /// and adds 16 points of padding.
        /// </summary>
        private static void DrawNotice(float top)
        {
            if (!IlsAlarm.IsShown || IlsAlarm.Raised.Count == 0) { noticeRect = Rect.zero; return; }
            float width = Mathf.Min(760, Screen.width / Scale - 40);
            // Minutes left are rounded up, so 90 seconds left shows as 2 min.
            string text = IlsAlarm.State == AlarmState.Snoozed
                ? L.T($"(snoozed, {Mathf.CeilToInt(IlsAlarm.SnoozeSecondsLeft / 60f)} min left)  ILS shortage: {Summary()}",
                       $"（已暂停，剩余 {Mathf.CeilToInt(IlsAlarm.SnoozeSecondsLeft / 60f)} 分钟）  星际物流短缺：{Summary()}")
                : L.T("ILS shortage: " + Summary(), "星际物流短缺：" + Summary());
            GUIStyle btn = GUI.skin.button;
            string snoozeLabel = IlsAlarm.State == AlarmState.Snoozed ? L.T("Unsnooze", "取消暂停") : L.T($"Snooze {IlsAlarm.SnoozeMinutes:0.#} min", $"暂停 {IlsAlarm.SnoozeMinutes:0.#} 分钟");
            string viewLabel = L.T("Open Route Optimizer", "打开航线优化器");
            float buttonsWidth = ButtonW(viewLabel) + ButtonW(snoozeLabel) + 20f;
            GUIStyle noticeStyle = IlsAlarm.State == AlarmState.Snoozed ? GameSkin.BannerSnoozed : GameSkin.BannerLine;
            float height = Mathf.Max(noticeStyle.CalcHeight(new GUIContent(text), width - 16 - buttonsWidth), btn.CalcHeight(new GUIContent("x"), 80)) + 16;
            noticeRect = new Rect((Screen.width / Scale - width) / 2f, top, width, height);
            GameSkin.DrawBannerPanel(noticeRect, IlsAlarm.State == AlarmState.Alarming);
            GUILayout.BeginArea(new Rect(noticeRect.x + 8, noticeRect.y + 8, width - 16, height));
            GUILayout.BeginHorizontal();
            GUILayout.Label(text, noticeStyle, GUILayout.Width(width - 16 - buttonsWidth));
            if (GUILayout.Button(viewLabel, GUILayout.Width(ButtonW(viewLabel))))
            {
                // Only opens the window, never closes it. It then jumps to the shortages tab and
                // the first raised item.
                if (!open) Toggle();
                // Raised is non-empty here because of the early return above, so the window opens
                // on the shortages tab at the first raised item.
                tab = 0;
                selectedItem = IlsAlarm.Raised[0].ItemId;
            }
            if (GUILayout.Button(snoozeLabel, GUILayout.Width(ButtonW(snoozeLabel))))
            {
                // The same button switches between snoozing and unsnoozing, matching the label
                // chosen above.
                if (IlsAlarm.State == AlarmState.Snoozed) IlsAlarm.Unsnooze(); else IlsAlarm.Snooze();
            }
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Describes at most the first three raised items, and adds the worst planet when IlsAlarm
        /// has one for that item. Example: five raised items give three parts plus "2 more", joined
        /// with semicolons. InvariantCulture keeps the number formats the same in every locale.
        /// </summary>
        private static string Summary()
        {
            var parts = IlsAlarm.Raised.Take(3).Select(s =>
            {
                string p = string.Format(CultureInfo.InvariantCulture,
                    L.T("{0} dry {1:0}% of the time ({2} ILS, {3})", "{0} {1:0}% 的时间断供（{2} 个星际物流站，{3}）"),
                    s.Name, s.DryPct, s.SlotsDry10, DryCauses.Label(s.MainCause));
                PlanetAdvice worst;
                if (IlsAlarm.WorstPlanet.TryGetValue(s.ItemId, out worst))
                    p += string.Format(CultureInfo.InvariantCulture,
                        L.T(", worst {0} {1:0}%", "，最严重 {0} {1:0}%"), IlsCensus.PlanetName(worst.PlanetId), worst.DryPct);
                return p;
            }).ToList();
            if (IlsAlarm.Raised.Count > 3) parts.Add(L.T($"{IlsAlarm.Raised.Count - 3} more", $"另有 {IlsAlarm.Raised.Count - 3} 项"));
            return string.Join("; ", parts);
        }

        /// <summary>
        /// Measured label width plus 12 points of padding. Buttons, tab widths and the banner
        /// layout all use it.
        /// </summary>
        private static float ButtonW(string text)
        {
            return GUI.skin.button.CalcSize(new GUIContent(text)).x + 12;
        }

        /// <summary>
        /// Runs inside GUILayout.Window each frame. The settings row and result line are drawn even
        /// before the first report exists. Each tab button clears any pending confirmation, so a
        /// question from one tab doesn't linger on another. Only the dashboard tab works without a
        /// report. GUI.DragWindow comes last, so controls drawn earlier take their clicks first and
        /// the rest of the window drags it.
        /// </summary>
        private static void DrawWindow(int id)
        {
            IlsReport report = IlsCensus.Latest;
            DrawSettings(report);
            if (lastResult != null && Time.realtimeSinceStartup < lastResultUntil)
                GUILayout.Label("✓ " + lastResult, done);
            GUILayout.Space(4);

            GUILayout.BeginHorizontal();
            string tab0 = L.T("Shortages", "短缺");
            string tab1 = L.T("Supply planets", "供应星球");
            if (GUILayout.Button(tab0, tab == 0 ? GameSkin.SelectedButton : GUI.skin.button, GUILayout.Width(ButtonW(tab0) + 20)))
            {
                tab = 0;
                ClearConfirm();
            }
            if (GUILayout.Button(tab1, tab == 1 ? GameSkin.SelectedButton : GUI.skin.button, GUILayout.Width(ButtonW(tab1) + 20)))
            {
                tab = 1;
                ClearConfirm();
            }
            // Counts only Ready entries, the same ones DrawRouteReview lists.
            int reviewCount = report == null ? 0
                : report.RouteSuggestions.Count(s => s.Ready) + report.StaleRoutes.Count(s => s.Ready);
            string tab3 = reviewCount > 0
                ? L.T($"Route review ({reviewCount})", $"航线检查（{reviewCount}）")
                : L.T("Route review", "航线检查");
            if (GUILayout.Button(tab3, tab == 3 ? GameSkin.SelectedButton : GUI.skin.button, GUILayout.Width(ButtonW(tab3) + 20)))
            {
                tab = 3;
                ClearConfirm();
            }
            // The dashboard alarms tab exists only when that link is present, and a selected tab 2
            // falls back to shortages when it is not.
            if (DashboardAlarmsLink.Present)
            {
                string tab2 = L.T($"Dashboard alarms ({DashboardAlarmsLink.AlarmCount})", $"仪表盘警报（{DashboardAlarmsLink.AlarmCount}）");
                if (GUILayout.Button(tab2, tab == 2 ? GameSkin.SelectedButton : GUI.skin.button, GUILayout.Width(ButtonW(tab2) + 20)))
                {
                    tab = 2;
                    ClearConfirm();
                }
            }
            else if (tab == 2) tab = 0;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(4);

            if (tab == 2)
            {
                GUILayout.Label(L.T(
                    "Alarms from the Dashboard Alarms mod, set up from Dashboard charts (chart menu > \"Add alarm...\"). Tick to turn one on or off; Edit opens its settings. The same list is on Ctrl+Shift+A.",
                    "来自 Dashboard Alarms 模组的警报，从仪表盘图表设置（图表菜单 > “添加警报……”）。勾选可开启或关闭；“编辑”打开其设置。同一列表也可用 Ctrl+Shift+A 打开。"), small);
                alarmScroll = DashboardAlarmsLink.DrawAlarmRows(alarmScroll, 540);
            }
            else if (report == null)
                GUILayout.Label(L.T("Measuring... the first results come after one game minute of running (not paused).",
                    "测量中……游戏运行（未暂停）一分钟后给出首个结果。"), wrap);
            else if (tab == 3)
                DrawRouteReview(report);
            else if (tab == 1)
            {
                GUILayout.BeginHorizontal();
                DrawSupplyItemList(report);
                GUILayout.Space(8);
                DrawSupplyTable(report);
                GUILayout.EndHorizontal();
            }
            else
            {
                GUILayout.BeginHorizontal();
                DrawItemList(report);
                GUILayout.Space(8);
                DrawDetails(report);
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(6);
            DrawFooter();
            GUI.DragWindow();
        }

        /// <summary>
        /// A change to the enable toggle also resets the alarm's runtime state.
        /// </summary>
        private static void DrawSettings(IlsReport report)
        {
            GUILayout.BeginHorizontal();
            bool enabled = GameSkin.Toggle(IlsAlarm.Enabled,
                L.T("Alarm when an item's ILS are dry more than", "当物品的星际物流站断供超过"), GUILayout.ExpandWidth(false));
            if (enabled != IlsAlarm.Enabled) { IlsAlarm.Enabled = enabled; IlsAlarm.ResetRuntime(); }
            if (thresholdText == null) thresholdText = IlsAlarm.ThresholdPct.ToString("0.#", CultureInfo.InvariantCulture);
            string edited = GUILayout.TextField(thresholdText, GUILayout.Width(44));
            // The buffer takes every edit, but the threshold is stored only when the text parses
            // to more than 0 and at most 100. Example: "12.5" sets 12.5, while "0" or "150" stays
            // in the field and leaves the threshold as it was.
            if (edited != thresholdText && Util.TryParse(thresholdText = edited, out double pct) && pct > 0 && pct <= 100)
                IlsAlarm.ThresholdPct = pct;
            GUILayout.Label(L.T("% of the time, or one planet's more than", "% 的时间，或单个星球超过"), GUILayout.ExpandWidth(false));
            if (planetThresholdText == null) planetThresholdText = IlsAlarm.PlanetThresholdPct.ToString("0.#", CultureInfo.InvariantCulture);
            string edited2 = GUILayout.TextField(planetThresholdText, GUILayout.Width(44));
            // The per-planet threshold field follows the same rule as the item threshold above.
            if (edited2 != planetThresholdText && Util.TryParse(planetThresholdText = edited2, out double pct2) && pct2 > 0 && pct2 <= 100)
                IlsAlarm.PlanetThresholdPct = pct2;
            GUILayout.Label(L.T("%", "% 时报警"), GUILayout.ExpandWidth(false));
            GUILayout.Space(12);
            bool sound = GameSkin.Toggle(IlsAlarm.PlaySound, L.T("Sound", "声音"), GUILayout.ExpandWidth(false));
            if (sound != IlsAlarm.PlaySound) IlsAlarm.PlaySound = sound;
            GUILayout.FlexibleSpace();
            if (report != null)
            {
                // Turns the tick difference into seconds at 60 ticks per second. Example: 1800
                // ticks ago shows "updated 30 s ago".
                float age = (GameMain.gameTick - report.Tick) / 60f;
                GUILayout.Label(L.T($"updated {age:0} s ago", $"{age:0} 秒前更新"), small, GUILayout.ExpandWidth(false));
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Left column of the shortages tab. The list is shorter when the show-ignored toggle is
        /// drawn beneath it, so the column's total height stays about the same.
        /// </summary>
        private static void DrawItemList(IlsReport report)
        {
            GUILayout.BeginVertical(GUILayout.Width(250));
            GUILayout.Label(L.T("Short items (last game minute)", "短缺物品（最近一游戏分钟）"), GameSkin.Header);
            List<ItemShortage> visible = VisibleShortages(report);
            int ignoredCount = report.Shortages.Count(s => IlsAlarm.IgnoredItems.Contains(s.ItemId));
            itemScroll = GUILayout.BeginScrollView(itemScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar,
                GUILayout.Height(ignoredCount > 0 ? 444 : 470));
            // When the list is empty, the message tells apart "nothing is short" from "only
            // ignored items are short".
            if (visible.Count == 0)
                GUILayout.Label(report.Shortages.Count == 0
                    ? L.T("No item's ILS were dry 1% of the time, and no single ILS 10%. Nothing is short.", "没有物品的星际物流站断供达到 1% 的时间，也没有单个站达到 10%。没有短缺。")
                    : L.T("Only ignored items are short.", "只有已忽略的物品短缺。"), wrap);
            foreach (ItemShortage s in visible)
            {
                bool sel = s.ItemId == selectedItem;
                bool ignored = IlsAlarm.IgnoredItems.Contains(s.ItemId);
                string label = string.Format(CultureInfo.InvariantCulture,
                    L.T("{0}{5}\n  dry {1:0.#}% · {2}/{3} ILS\n  {4}", "{0}{5}\n  断供 {1:0.#}% · {2}/{3} 站\n  {4}"),
                    s.Name, s.DryPct, s.SlotsDry10, s.DemandSlots, DryCauses.Label(s.MainCause), ignored ? L.T(" (ignored)", "（已忽略）") : "");
                if (GUILayout.Button(label, sel ? listButtonSel : listButton))
                {
                    selectedItem = s.ItemId;
                    // Selecting another item ends the just-ignored exception, so a hidden ignored
                    // item then leaves the list.
                    if (s.ItemId != justIgnored) justIgnored = 0;
                    ClearConfirm();
                }
            }
            GUILayout.EndScrollView();
            if (ignoredCount > 0)
            {
                bool was = showIgnored;
                showIgnored = GameSkin.Toggle(showIgnored, L.T($"Show ignored items ({ignoredCount})", $"显示已忽略的物品（{ignoredCount}）"), GUILayout.ExpandWidth(false));
                // Flipping the toggle also ends the exception, so the list then follows the toggle
                // alone.
                if (showIgnored != was) justIgnored = 0;
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Writing the fallback back into selectedItem makes the list highlight the item shown
        /// here.
        /// </summary>
        private static void DrawDetails(IlsReport report)
        {
            GUILayout.BeginVertical();
            List<ItemShortage> visible = VisibleShortages(report);
            ItemShortage item = visible.FirstOrDefault(s => s.ItemId == selectedItem);
            if (item == null && visible.Count > 0) { item = visible[0]; selectedItem = item.ItemId; }
            detailScroll = GUILayout.BeginScrollView(detailScroll, GUILayout.Height(490));
            if (item == null) GUILayout.Label(L.T("Select an item on the left.", "请在左侧选择物品。"), wrap);
            else DrawItem(report, item);
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Right column: the item's figures, an ignore toggle, supply-side advice when the report
        /// has a supplier entry, and one block per starved planet.
        /// </summary>
        private static void DrawItem(IlsReport report, ItemShortage item)
        {
            GUILayout.Label(item.Name, GameSkin.Header);
            GUILayout.Label(string.Format(CultureInfo.InvariantCulture,
                L.T("Dry {0:0.#}% of the time; {1} of {2} demand ILS dry 10%+. Produced {3}/min, used {4}/min. Supply ILS {5:0}% full ({6}/{7} can ship now).",
                    "{0:0.#}% 的时间断供；{2} 个需求站中有 {1} 个断供 10% 以上。产量 {3}/分钟，消耗 {4}/分钟。供应站 {5:0}% 满（{6}/{7} 个现在可发货）。"),
                item.DryPct, item.SlotsDry10, item.DemandSlots, Num(item.ProducedPerMin), Num(item.ConsumedPerMin),
                item.SupplyFillPct, item.SupplyShippable, item.SupplyStations), wrap);
            GUILayout.Label(L.T("Mostly: ", "主要原因：") + DryCauses.Explain(item.MainCause), wrap);
            bool ignore = IlsAlarm.IgnoredItems.Contains(item.ItemId);
            bool nowIgnore = GameSkin.Toggle(ignore, L.T("Don't alarm for this item", "不对此物品报警"), GUILayout.ExpandWidth(false));
            if (nowIgnore != ignore)
            {
                // Changes the saved ignore set directly. Marking an item ignored records it in
                // justIgnored so it stays visible for now.
                if (nowIgnore) IlsAlarm.IgnoredItems.Add(item.ItemId); else IlsAlarm.IgnoredItems.Remove(item.ItemId);
                justIgnored = nowIgnore ? item.ItemId : 0;
            }

            SupplierAdvice supplier;
            if (report.Suppliers.TryGetValue(item.ItemId, out supplier))
            {
                GUILayout.Space(6);
                GUILayout.Label(L.T("Supply side", "供应方"), title);
                // Capped planets are the ones flagged Saturated. Spare planets are those whose
                // ships are all out less than 50% of the time. At most eight capped planets are
                // named.
                List<SupplierPlanet> capped = supplier.Planets.Where(p => p.Saturated).ToList();
                int spare = supplier.Planets.Count(p => p.AllShipsOutPct < 50);
                if (capped.Count > 0)
                    GUILayout.Label(L.T("Short of shipping capacity (ships all out half the time or more while stock stays 80%+ full): ",
                        "运力不足（至少一半时间运输船全部外出，而库存保持 80% 以上）：")
                        + string.Join(L.T(", ", "，"), capped.Take(8).Select(p => string.Format(CultureInfo.InvariantCulture,
                            L.T("{0} ({1} ILS, {2:0}% full, ships all out {3:0}%)", "{0}（{1} 个站，{2:0}% 满，运输船全部外出 {3:0}%）"),
                            IlsCensus.PlanetName(p.PlanetId), p.Stations, p.FillPct, p.AllShipsOutPct)).ToArray())
                        + L.T($". More {item.Name} supply ILS there would ship more. {spare}/{supplier.Planets.Count} supplier planets still have idle ships.",
                              $"。在那里增加 {item.Name} 供应站可以运出更多。{spare}/{supplier.Planets.Count} 个供应星球仍有空闲运输船。"), wrap);
                else
                    GUILayout.Label(L.T($"No supplier planet is short of ships ({spare}/{supplier.Planets.Count} have idle ships most of the time): the number of supply ILS is not the limit.",
                        $"没有供应星球缺少运输船（{spare}/{supplier.Planets.Count} 个大部分时间有空闲运输船）：供应站数量不是瓶颈。"), wrap);
                // Jumps to the supply tab with this item preselected. If the item is missing from
                // the supply data, DrawSupplyItemList picks the first ranked item instead.
                if (GUILayout.Button(L.T("Show " + item.Name + " supply planets", "查看 " + item.Name + " 供应星球"), GUILayout.ExpandWidth(false)))
                {
                    tab = 1;
                    selectedSupplyItem = item.ItemId;
                }
                if (supplier.MostlyTripTooLong)
                    GUILayout.Label(L.T(
                        "Most starved " + item.Name + " ILS already have their full limit on the way, so getting it from closer (routes, local supply) helps more than extra supply ILS.",
                        "大多数断供的 " + item.Name + " 站已有满额货物在途，因此从更近处获取（航线、本地供应）比增加供应站更有效。"), small);
            }

            // Planet entries in the report that belong to this item.
            List<PlanetAdvice> planets = report.Planets.Where(p => p.ItemId == item.ItemId).ToList();
            GUILayout.Space(6);
            GUILayout.Label(L.T($"Starved planets ({planets.Count})", $"断供星球（{planets.Count}）"), title);
            if (planets.Count == 0)
                GUILayout.Label(L.T("No single ILS was dry 10% of the time or more.", "没有任何星际物流站断供达到 10% 的时间。"), wrap);
            foreach (PlanetAdvice p in planets)
            {
                DrawPlanet(p, item);
                GUILayout.Space(8);
            }
        }

        /// <summary>
        /// One starved planet: where its item comes from now, advice about local supply, and the
        /// nearest other suppliers as tickable route options with a create button.
        /// </summary>
        private static void DrawPlanet(PlanetAdvice p, ItemShortage item)
        {
            string planet = IlsCensus.PlanetName(p.PlanetId);
            GUILayout.Label(string.Format(CultureInfo.InvariantCulture,
                L.T("{0}: {1} ILS dry {2:0}% of the time ({3})", "{0}：{1} 个站 {2:0}% 的时间断供（{3}）"),
                planet, p.StarvedSlots, p.DryPct, DryCauses.Label(p.MainCause)), GameSkin.Header);
            if (p.Sources.Count > 0)
                GUILayout.Label(string.Format(CultureInfo.InvariantCulture,
                    L.T("Now comes from {0} (average {1:0.0} LY).", "目前来自 {0}（平均 {1:0.0} 光年）。"),
                    string.Join(L.T(", ", "，"), p.Sources.Select(s => string.Format(CultureInfo.InvariantCulture,
                        L.T("{0} {1:0.0} LY {2:0}%", "{0} {1:0.0} 光年 {2:0}%"),
                        IlsCensus.PlanetName(s.PlanetId), s.Ly, s.SharePct)).ToArray()), p.AvgLy), small);
            else
                GUILayout.Label(L.T("No shipments on the way were seen.", "未发现在途货物。"), small);
            // The local-receive offer appears only when some starved ILS on the planet don't
            // already take the item locally.
            if (p.Local != null && p.Local.NotLocalDemand.Count > 0)
            {
                LocalAdvice l = p.Local;
                GUILayout.Label(L.T(
                    $"This planet has its own {item.Name}: {l.Suppliers} local supplier{(l.Suppliers == 1 ? "" : "s")} ({l.Miners} advanced miner{(l.Miners == 1 ? "" : "s")}), {l.Stock:N0} in stock. " +
                    $"{l.NotLocalDemand.Count} of the starved ILS don't receive it locally.",
                    $"本星球自有 {item.Name}：{l.Suppliers} 个本地供应者（{l.Miners} 台大型采矿机），库存 {l.Stock:N0}。断供的站中有 {l.NotLocalDemand.Count} 个未设置本地接收。"), wrap);
                if (l.WithoutDrones > 0)
                    GUILayout.Label(L.T($"{l.WithoutDrones} of them have no drones; they need drones to fetch locally.",
                        $"其中 {l.WithoutDrones} 个没有物流运输机；本地取货需要运输机。"), small);
                // The owner key is a string built from the planet and item. ConfirmButton compares
                // keys with Equals, so a freshly built string on each frame still matches the
                // pending question.
                ConfirmButton(L.T($"Set these {l.NotLocalDemand.Count} ILS to local receive", $"将这 {l.NotLocalDemand.Count} 个站设为本地接收"), "local:" + p.PlanetId + ":" + p.ItemId,
                    L.T($"Set the {item.Name} slot of {l.NotLocalDemand.Count} starved ILS on {planet} to local Demand? Their remote Demand, item and limit stay the same. " +
                        "Only these starved ILS change, not the supply ILS. They will share the planet's local " + item.Name + " with the stations already taking it, so less may be left to export. You can undo this below.",
                        $"将 {planet} 上 {l.NotLocalDemand.Count} 个断供站的 {item.Name} 栏位设为本地需求？其星际需求、物品和上限保持不变。只修改这些断供站，不修改供应站。" +
                        "它们将与已在接收的站共享本星球的 " + item.Name + "，可供出口的量可能减少。可在下方撤销。"),
                    L.T("Set to local receive", "设为本地接收"), () =>
                    {
                        // Copies the slot list when confirmed. The callback captures the same
                        // LocalAdvice the window draws and updates it: it clears the pending slots
                        // and adds the changed count to AlreadyLocal. The window then shows the
                        // new state before the next census.
                        var slots = l.NotLocalDemand.ToList();
                        IlsActions.Queue(() =>
                        {
                            int done = IlsActions.SetLocalDemand(slots);
                            l.NotLocalDemand.Clear();
                            l.AlreadyLocal += done;
                            ShowResult(L.T($"{done} ILS on {planet} set to receive {item.Name} locally.", $"{planet} 上 {done} 个站已设为本地接收 {item.Name}。"));
                        });
                    });
            }
            // Also shown right after the local-receive action, because that action raises
            // AlreadyLocal.
            if (p.Local != null && p.Local.AlreadyLocal > 0)
            {
                LocalAdvice l = p.Local;
                GUILayout.Label(L.T(
                    $"{l.AlreadyLocal} of the starved ILS already receive {item.Name} locally from {l.Suppliers} local supplier{(l.Suppliers == 1 ? "" : "s")} " +
                    $"({l.Miners} advanced miner{(l.Miners == 1 ? "" : "s")}, {l.Stock:N0} in stock), and still run dry: local supply isn't keeping up for them. " +
                    "Routes to nearby planets add to it.",
                    $"断供的站中有 {l.AlreadyLocal} 个已从 {l.Suppliers} 个本地供应者（{l.Miners} 台大型采矿机，库存 {l.Stock:N0}）本地接收 {item.Name}，但仍断供：本地供应跟不上。到附近星球的航线可以补充。"), small);
            }

            // With no other supplier holding stock, there is nothing to tick, so the method stops
            // here.
            if (p.Options.Count == 0)
            {
                GUILayout.Label(L.T("No other planet has " + item.Name + " in stock to route from.", "没有其他星球有 " + item.Name + " 库存可设航线。"), small);
                return;
            }
            GUILayout.Label(L.T("Nearest " + item.Name + " supply, closest first (tick the ones to route):",
                "最近的 " + item.Name + " 供应，由近到远（勾选要设航线的）："), small);
            var chosen = new List<int>();
            foreach (SupplyOption o in p.Options)
            {
                var key = (p.PlanetId, p.ItemId, o.PlanetId);
                bool t;
                // The first time an option is seen, it starts ticked only if it is closer and has
                // no route yet. The result is stored under planet and item ids, so later user
                // changes survive new frames and new reports. Example: a closer option without a
                // route starts ticked, while one marked "not closer" starts unticked.
                if (!ticked.TryGetValue(key, out t)) { t = o.Closer && !o.RouteSet; ticked[key] = t; }
                string label = string.Format(CultureInfo.InvariantCulture,
                    L.T("{0} {1:0.0} LY ({2} ILS, {3:0}% full){4}{5}", "{0} {1:0.0} 光年（{2} 个站，{3:0}% 满）{4}{5}"),
                    IlsCensus.PlanetName(o.PlanetId), o.Ly, o.Stations, o.FillPct,
                    o.RouteSet ? L.T(" - route already set", " - 已有航线") : "", o.Closer ? "" : L.T(" - not closer than now", " - 不比现在更近"));
                // Options that already have a route are listed with a check mark, can't be ticked,
                // and never enter chosen.
                if (o.RouteSet)
                    GUILayout.Label("  ✓ " + label, small);
                else
                {
                    bool now = GameSkin.Toggle(t, label, GUILayout.ExpandWidth(false));
                    if (now != t) ticked[key] = now;
                    // chosen is rebuilt every frame from the tick states.
                    if (now) chosen.Add(o.PlanetId);
                }
            }
            if (p.NotPrioritize > 0)
                GUILayout.Label(L.T($"{p.NotPrioritize} of the starved ILS are not on route priority \"Prioritize\"; routes are ignored for them until it is set.",
                    $"断供的站中有 {p.NotPrioritize} 个航线优先级不是“优先”；在设置之前航线对它们无效。"), small);
            if (chosen.Count > 0)
            {
                string names = string.Join(L.T(", ", "，"), chosen.Select(IlsCensus.PlanetName).ToArray());
                // The action and the names in the question are captured on the frame the button is
                // clicked. Ticks changed while the question is open don't alter what gets created.
                ConfirmButton(L.T($"Set up {chosen.Count} {item.Name} route{(chosen.Count == 1 ? "" : "s")}", $"设置 {chosen.Count} 条 {item.Name} 航线"),
                    "routes:" + p.PlanetId + ":" + p.ItemId,
                    L.T("Create " + item.Name + " routes between " + planet + " and " + names + "? They appear in the game's route screen with the comment \"Added by Route Optimizer\" and can be removed there or with \"Remove routes added by Route Optimizer\" below.",
                        "在 " + planet + " 与 " + names + " 之间创建 " + item.Name + " 航线？它们会出现在游戏的航线界面中，备注为“Added by Route Optimizer”，可在那里删除，或用下方的“移除 Route Optimizer 添加的航线”删除。"),
                    L.T("Create routes", "创建航线"), () =>
                    {
                        var c = chosen.ToList();
                        int consumer = p.PlanetId, it = p.ItemId;
                        IlsActions.Queue(() =>
                        {
                            int n = IlsActions.AddRoutes(consumer, c, it);
                            // Marks the chosen options as routed so they show as set right away. n
                            // counts newly created routes, so 0 means they all existed already.
                            foreach (SupplyOption o in p.Options) if (c.Contains(o.PlanetId)) o.RouteSet = true;
                            ShowResult(n > 0 ? L.T($"{n} {item.Name} route{(n == 1 ? "" : "s")} set up for {planet}: {string.Join(", ", c.Select(IlsCensus.PlanetName).ToArray())}. They show in the game's route screen.",
                                $"已为 {planet} 设置 {n} 条 {item.Name} 航线：{string.Join("，", c.Select(IlsCensus.PlanetName).ToArray())}。可在游戏的航线界面中查看。")
                                : L.T("Those " + item.Name + " routes for " + planet + " already existed.", planet + " 的这些 " + item.Name + " 航线已存在。"));
                        });
                    });
            }
        }

        /// <summary>
        /// Review tab: suggestions that have held long enough, routes that no longer do anything,
        /// and a way to restore dismissed suggestions. Each list shows at most 40 entries.
        /// </summary>
        private static void DrawRouteReview(IlsReport report)
        {
            GUILayout.Label(L.T(
                $"Planets that get an item from farther away than they need to, short or not. A nearer planet with stock, spare ships (out or charging under half the time) and no route yet must hold for {IlsCensus.RouteReviewHoldWindows} game minutes in a row before it shows. " +
                "\"Add route\" adds the nearer supplier. \"Replace\" also switches off (doesn't delete) this planet's routes for the item to farther suppliers, because the game shares trips between all routed suppliers. " +
                "Ship and warp estimates use round-trip times measured by distance, at your current vessel speed when the box below is ticked.",
                $"列出从比必要更远的地方获取物品的星球（无论是否短缺）。更近的星球需有库存、有空闲运输船（外出或充电不到一半时间）且尚无航线，并连续保持 {IlsCensus.RouteReviewHoldWindows} 个游戏分钟才会显示。" +
                "“添加航线”添加更近的供应方。“替换”还会关闭（不删除）该星球此物品到更远供应方的航线，因为游戏会在所有有航线的供应方之间轮流派船。" +
                "运输船与曲速估算基于按距离实测的往返时间；勾选下方选项时按你当前的运输船速度计算。"), small);
            GUILayout.BeginHorizontal();
            bool now = GameSkin.Toggle(IlsCensus.UseCurrentVesselSpeed,
                L.T("Make suggestions based on my current vessel speed (Logistics Carrier Engine research)", "根据我当前的运输船速度给出建议（运输船引擎研究）"),
                GUILayout.ExpandWidth(false));
            // The setting changes through Plugin.SetUseCurrentVesselSpeed, not by assigning
            // IlsCensus directly.
            if (now != IlsCensus.UseCurrentVesselSpeed) Plugin.SetUseCurrentVesselSpeed(now);
            GUILayout.Space(10);
            GameHistoryData history = GameMain.history;
            // Shows current speeds when the option is on and history exists. Otherwise it shows
            // the estimate for the fixed sail and warp speeds passed here, labelled level 84.
            GUILayout.Label(now && history != null
                ? string.Format(CultureInfo.InvariantCulture,
                    L.T("now: vessel {0:#,0} m/s, warp {1:#,0} m/s; 10 LY round trip about {2:0} s",
                    "当前：运输船 {0:#,0} 米/秒，曲速 {1:#,0} 米/秒；10 光年往返约 {2:0} 秒"),
                    history.logisticShipSailSpeedModified, history.logisticShipWarpSpeedModified, IlsCensus.RoundTripSeconds(10))
                : string.Format(CultureInfo.InvariantCulture,
                    L.T("using level 84: 10 LY round trip about {0:0} s", "使用 84 级：10 光年往返约 {0:0} 秒"),
                    IlsCensus.RoundTripSeconds(10, 25500, 5100000)), small, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            routeScroll = GUILayout.BeginScrollView(routeScroll, GUILayout.Height(445));

            List<RouteSuggestion> suggestions = report.RouteSuggestions.Where(s => s.Ready).ToList();
            // Suggestions that are not Ready yet are only counted, in the note below the list.
            int holding = report.RouteSuggestions.Count - suggestions.Count;
            GUILayout.Label(L.T($"Shorter routes ({suggestions.Count})", $"更短的航线（{suggestions.Count}）"), title);
            if (suggestions.Count == 0)
                GUILayout.Label(L.T("None right now.", "目前没有。"), wrap);
            foreach (RouteSuggestion s in suggestions.Take(40))
            {
                DrawSuggestion(s);
                GUILayout.Space(8);
            }
            if (holding > 0)
                GUILayout.Label(L.T($"{holding} more being watched (shown once they hold {IlsCensus.RouteReviewHoldWindows} minutes in a row).",
                    $"另有 {holding} 条正在观察（连续保持 {IlsCensus.RouteReviewHoldWindows} 分钟后显示）。"), small);

            List<StaleRoute> stale = report.StaleRoutes.Where(s => s.Ready).ToList();
            GUILayout.Space(6);
            GUILayout.Label(L.T($"Routes that no longer do anything ({stale.Count})", $"已失效的航线（{stale.Count}）"), title);
            if (stale.Count == 0)
                GUILayout.Label(L.T("None.", "没有。"), wrap);
            foreach (StaleRoute r in stale.Take(40))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(IlsCensus.PlanetName(r.AstroA) + " <-> " + IlsCensus.PlanetName(r.AstroB) + ", " +
                    IlsCensus.ItemName(r.ItemId) + ": " + r.Reason + (r.Ours ? L.T(" (added by Route Optimizer)", "（由 Route Optimizer 添加）") : ""), wrap);
                if (GUILayout.Button(L.T("Switch off", "关闭"), GUILayout.ExpandWidth(false)))
                {
                    // The route tuple is captured before queuing. The callback removes the entry
                    // from the drawn report, so it disappears without waiting for the next census.
                    var route = (r.AstroA, r.AstroB, r.ItemId);
                    IlsActions.Queue(() =>
                    {
                        int done = IlsActions.DisableRoutes(new[] { route });
                        report.StaleRoutes.Remove(r);
                        ShowResult(L.T($"Switched off {done} route (not deleted). Switch it back on below.", $"已关闭 {done} 条航线（未删除）。可在下方重新开启。"));
                    });
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            // Clearing the dismissed set also goes through the queue, like the other changes.
            if (IlsActions.Dismissed.Count > 0 && GUILayout.Button(L.T($"Show dismissed suggestions again ({IlsActions.Dismissed.Count})", $"重新显示已忽略的建议（{IlsActions.Dismissed.Count}）"), GUILayout.ExpandWidth(false)))
                IlsActions.Queue(() => IlsActions.Dismissed.Clear());
        }

        /// <summary>
        /// One suggestion: the current sources, the nearer candidate and the estimated gain,
        /// followed by Add route, an optional Replace and Dismiss.
        /// </summary>
        private static void DrawSuggestion(RouteSuggestion s)
        {
            string planet = IlsCensus.PlanetName(s.ConsumerPlanet), item = IlsCensus.ItemName(s.ItemId), cand = IlsCensus.PlanetName(s.Candidate);
            GUILayout.Label(planet + ": " + item, GameSkin.Header);
            GUILayout.Label(L.T("Now from ", "目前来自 ") + string.Join(L.T(", ", "，"), s.Sources.Select(x => string.Format(CultureInfo.InvariantCulture,
                L.T("{0} {1:0.0} LY {2:0}%", "{0} {1:0.0} 光年 {2:0}%"), IlsCensus.PlanetName(x.PlanetId), x.Ly, x.SharePct)).ToArray())
                + string.Format(CultureInfo.InvariantCulture, L.T(" (average {0:0.0} LY).", "（平均 {0:0.0} 光年）。"), s.CurrentLy), small);
            GUILayout.Label(string.Format(CultureInfo.InvariantCulture,
                L.T("Nearer: {0}, {1:0.0} LY ({2} ILS, {3:0}% full, ships out or charging {4:0}% of the time){5}.",
                    "更近：{0}，{1:0.0} 光年（{2} 个站，{3:0}% 满，运输船外出或充电 {4:0}% 的时间）{5}。"),
                cand, s.CandidateLy, s.CandidateStations, s.CandidateFillPct, s.CandidateBusyPct,
                s.CandidateSameStar && s.CurrentMostlyOtherStars ? L.T(", in the same star system", "，位于同一星系") : ""), wrap);
            // Percent saved on each round trip when everything comes from the candidate. Example:
            // 60 s to the candidate against 150 s now gives 100 × (1 − 0.4) = 60% shorter.
            double pct = 100 * (1 - IlsCensus.RoundTripSeconds(s.CandidateLy) / IlsCensus.RoundTripSeconds(s.CurrentLy));
            GUILayout.Label(string.Format(CultureInfo.InvariantCulture,
                L.T("If all of it came from there: round trips about {0:0}% shorter, about {1:0.0} of the {2:0.0} ships on the way freed{3}.",
                    "如果全部从那里获取：往返时间约缩短 {0:0}%，在途的 {2:0.0} 艘运输船中约 {1:0.0} 艘被释放{3}。"),
                pct, s.ShipsFreed, s.ShipsInFlight,
                s.WarpersPerHour >= 1 ? string.Format(CultureInfo.InvariantCulture, L.T(", about {0:0} fewer warp trips an hour", "，每小时约少 {0:0} 次曲速航行"), s.WarpersPerHour) : ""), small);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L.T("Add route", "添加航线"), GUILayout.ExpandWidth(false)))
                IlsActions.Queue(() =>
                {
                    int added = IlsActions.AddRoutes(s.ConsumerPlanet, new[] { s.Candidate }, s.ItemId);
                    // Removes the suggestion from the latest report, if there is one, so it
                    // disappears at once. Added is 0 when the route already existed.
                    IlsCensus.Latest?.RouteSuggestions.Remove(s);
                    ShowResult(L.T(item + " route " + planet + " <-> " + cand + " set up" + (added == 0 ? " (it already existed)" : "") + ". Give it about 10 minutes to take over.",
                        "已设置 " + item + " 航线 " + planet + " <-> " + cand + (added == 0 ? "（已存在）" : "") + "。约 10 分钟后生效。"));
                });
            // Replace is offered only when the consumer has routes for this item to farther
            // suppliers.
            if (s.FartherRoutes.Count > 0)
            {
                string farther = string.Join(L.T(", ", "，"), s.FartherRoutes.Select(IlsCensus.PlanetName).ToArray());
                ConfirmButton(L.T($"Replace ({s.FartherRoutes.Count} farther route{(s.FartherRoutes.Count == 1 ? "" : "s")})", $"替换（{s.FartherRoutes.Count} 条更远的航线）"),
                    "replace:" + s.ConsumerPlanet + ":" + s.ItemId,
                    L.T("Add a " + item + " route " + planet + " <-> " + cand + " and switch off (not delete) " + planet + "'s " + item + " routes to " + farther +
                        "? Those suppliers can still ship when nothing nearer can. Switch them back on with the button at the bottom.",
                        "添加 " + item + " 航线 " + planet + " <-> " + cand + "，并关闭（不删除）" + planet + " 到 " + farther + " 的 " + item + " 航线？在更近的供应方无法发货时，这些供应方仍可发货。可用底部按钮重新开启。"),
                    L.T("Replace", "替换"), () =>
                {
                    // Copies the farther-route list when confirmed. ReplaceRoutes returns how many
                    // of those routes it switched off.
                    var far = s.FartherRoutes.ToList();
                    IlsActions.Queue(() =>
                    {
                        int turnedOff = IlsActions.ReplaceRoutes(s.ConsumerPlanet, s.Candidate, s.ItemId, far);
                        IlsCensus.Latest?.RouteSuggestions.Remove(s);
                        ShowResult(L.T($"{item} route {planet} <-> {cand} set up and {turnedOff} farther route{(turnedOff == 1 ? "" : "s")} switched off.",
                            $"已设置 {item} 航线 {planet} <-> {cand}，并关闭 {turnedOff} 条更远的航线。"));
                    });
                });
            }
            if (GUILayout.Button(L.T("Dismiss", "忽略"), GUILayout.ExpandWidth(false)))
                IlsActions.Queue(() =>
                {
                    // Stores a key for this planet, item and candidate in the dismissed set, so
                    // the suggestion stays hidden.
                    IlsActions.Dismissed.Add(IlsActions.DismissKey(s.ConsumerPlanet, s.ItemId, s.Candidate));
                    IlsCensus.Latest?.RouteSuggestions.Remove(s);
                    ShowResult(L.T("Won't suggest " + cand + " for " + planet + "'s " + item + " again (saved with the game).",
                        "不再为 " + planet + " 的 " + item + " 建议 " + cand + "（随存档保存）。"));
                });
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Total extra supply ILS suggested across an item's planets. An empty list gives 0.
        /// </summary>
        private static int SuggestedTotal(List<SupplyRow> rows)
        {
            return rows.Sum(r => r.SuggestedExtraIls);
        }

        /// <summary>
        /// Ranks items: items currently short come first, then more suggested extra ILS, then more
        /// shipped per minute. A NaN shipped figure counts as 0 so it can't disturb the sort.
        /// Example: a short item with 0 suggestions still ranks above a non-short item with +3.
        /// </summary>
        private static void DrawSupplyItemList(IlsReport report)
        {
            GUILayout.BeginVertical(GUILayout.Width(210));
            GUILayout.Label(L.T("Items shipped by ILS", "星际物流运输的物品"), GameSkin.Header);
            supplyItemScroll = GUILayout.BeginScrollView(supplyItemScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Height(520));
            var ranked = report.Supply
                .OrderByDescending(kv => report.Shortages.Any(s => s.ItemId == kv.Key)) // items that are actually short first
                .ThenByDescending(kv => SuggestedTotal(kv.Value))
                .ThenByDescending(kv => kv.Value.Sum(r => double.IsNaN(r.ShippedPerMin) ? 0 : r.ShippedPerMin))
                .ToList();
            foreach (KeyValuePair<int, List<SupplyRow>> kv in ranked)
            {
                int wouldHelp = SuggestedTotal(kv.Value);
                bool sel = kv.Key == selectedSupplyItem;
                string label = IlsCensus.ItemName(kv.Key) + L.T($"\n  {kv.Value.Count} planets", $"\n  {kv.Value.Count} 个星球") +
                    (wouldHelp > 0 ? L.T($" · +{wouldHelp} ILS would help", $" · +{wouldHelp} 个站有帮助") : "");
                if (GUILayout.Button(label, sel ? listButtonSel : listButton)) selectedSupplyItem = kv.Key;
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            // Runs before DrawSupplyTable in the same frame, so the table already uses the
            // corrected selection.
            if (!report.Supply.ContainsKey(selectedSupplyItem) && ranked.Count > 0) selectedSupplyItem = ranked[0].Key;
        }

        /// <summary>
        /// Table of supplier planets for the selected item. Capacity is requested for those planets
        /// once per report tick and item.
        /// </summary>
        private static void DrawSupplyTable(IlsReport report)
        {
            GUILayout.BeginVertical();
            List<SupplyRow> rows;
            if (!report.Supply.TryGetValue(selectedSupplyItem, out rows))
            {
                GUILayout.Label(L.T("No item is shipped by ILS yet.", "还没有物品通过星际物流运输。"), wrap);
                GUILayout.EndVertical();
                return;
            }
            if (capacityRequestedFor != report.Tick || capacityRequestedItem != selectedSupplyItem)
            {
                capacityRequestedFor = report.Tick;
                capacityRequestedItem = selectedSupplyItem;
                IlsCensus.RequestCapacity(rows.Select(r => r.PlanetId));
            }
            string item = IlsCensus.ItemName(selectedSupplyItem);
            GUILayout.Label(L.T(item + ": supplier planets", item + "：供应星球"), GameSkin.Header);
            GUILayout.Label(L.T("Per minute, over the last game minute. \"Can export\" is the game's max production at your current research (the Production stats figure, so it rises with Vein Utilization) " +
                "minus what the planet uses itself. \"ILS can carry\" is an estimate of the most its supply ILS can move: its vessels not busy with other items, full loads, at your current vessel speed and its average shipping distance, plus what other planets' vessels fetch from it now. When it can export more than its ILS can carry and its ILS are already 75%+ used, +ILS is how many more would carry it all; below 75%, demand is the limit, not its ILS. \"Ships out\" is how often all its vessels are away; \"Charging\" how often idle vessels lack the energy for a ~10 LY warp trip.",
                "每分钟数值，基于最近一游戏分钟。“可运出”是按当前科技计算的游戏最大产能（即生产统计中的数值，随矿物利用提高）减去本星球自用。“站点运力”是其供应站最多能运出的估算值：未被其他物品占用的运输船、满载、按当前运输船速度和平均运输距离，再加上其他星球运输船目前从这里取走的量。当可运出量超过站点运力且站点运力已使用 75% 以上时，“+站”是运出全部所需增加的站数；低于 75% 时，限制在于需求而非站点。“船外出”是所有运输船都在外的时间占比；“充电”是空闲运输船能量不足以进行约 10 光年曲速航行的时间占比。"), small);
            // Column widths, in the same order as both header arrays and the cells below. All
            // three have nine entries.
            float[] w = { 140, 34, 44, 58, 62, 74, 70, 84, 40 };
            string[] headers = L.Zh
                ? new[] { "星球", "站数", "满度", "船外出", "充电", "可运出", "运出", "运力（估）", "+站" }
                : new[] { "Planet", "ILS", "Full", "Ships out", "Charging", "Can export", "Ships now", "Can carry (est.)", "+ILS" };
            GUILayout.BeginHorizontal();
            for (int c = 0; c < headers.Length; c++) GUILayout.Label(headers[c], title, GUILayout.Width(w[c]));
            GUILayout.EndHorizontal();
            supplyScroll = GUILayout.BeginScrollView(supplyScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Height(400));
            foreach (SupplyRow r in rows)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(IlsCensus.PlanetName(r.PlanetId), GUILayout.Width(w[0]));
                GUILayout.Label(r.SupplyIls.ToString(CultureInfo.InvariantCulture), GUILayout.Width(w[1]));
                GUILayout.Label(string.Format("{0:0}%", r.FillPct), GUILayout.Width(w[2]));
                GUILayout.Label(string.Format("{0:0}%", r.AllShipsOutPct), GUILayout.Width(w[3]));
                GUILayout.Label(string.Format("{0:0}%", r.ChargingPct), GUILayout.Width(w[4]));
                // Shows "counting" only when both capacity and export are NaN. Otherwise Num
                // prints "?" for a single NaN value.
                GUILayout.Label(double.IsNaN(r.CapacityPerMin) && double.IsNaN(r.ExportPerMin) ? L.T("counting", "统计中") : Num(r.ExportPerMin), GUILayout.Width(w[5]));
                GUILayout.Label(Num(r.ShippedPerMin), GUILayout.Width(w[6]));
                GUILayout.Label(double.IsNaN(r.CarryPerMin) ? "?" : Num(r.CarryPerMin), GUILayout.Width(w[7]));
                GUILayout.Label(r.SuggestedExtraIls > 0 ? "+" + r.SuggestedExtraIls : "", r.SuggestedExtraIls > 0 ? done : GUI.skin.label, GUILayout.Width(w[8]));
                GUILayout.EndHorizontal();
                // Each row is followed by its verdict line, in the warning colour when extra ILS
                // are suggested.
                bool warn = r.SuggestedExtraIls > 0;
                GUILayout.Label("    " + r.Verdict, warn ? warnSmall : small);
            }
            GUILayout.EndScrollView();
            // The summary counts the planets with a suggestion and sums their extra ILS. With
            // none, it says more ILS won't help now.
            int total = SuggestedTotal(rows);
            GUILayout.Label(total > 0
                ? L.T(rows.Count(r => r.SuggestedExtraIls > 0) + " planet(s) are near their ILS limit for " + item + ": " + total + " more supply ILS would let them ship all they can make.",
                      rows.Count(r => r.SuggestedExtraIls > 0) + " 个星球的 " + item + " 接近站点运力上限：再增加 " + total + " 个供应站即可运出全部产能。")
                : L.T("No " + item + " supplier is near its ILS limit: more ILS won't help now.", "没有 " + item + " 供应星球接近站点运力上限：目前增加站点无济于事。"), wrap);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Footer undo actions, each drawn only when there is something to undo, and each with its
        /// own owner key. The key "routes" is a different string from the per-planet "routes:"
        /// keys, so their questions never collide.
        /// </summary>
        private static void DrawFooter()
        {
            GUILayout.BeginHorizontal();
            int own = IlsActions.OurRoutes().Count;
            if (own > 0)
                ConfirmButton(L.T($"Remove routes added by Route Optimizer ({own})", $"移除 Route Optimizer 添加的航线（{own}）"), "routes",
                    L.T($"Remove the {own} route{(own == 1 ? "" : "s")} Route Optimizer created? Routes you made yourself are not touched.",
                        $"移除 Route Optimizer 创建的 {own} 条航线？你自己创建的航线不受影响。"),
                    L.T("Remove routes", "移除航线"),
                    () => IlsActions.Queue(() =>
                    {
                        int n = IlsActions.RemoveOurRoutes();
                        ShowResult(L.T($"Removed {n} route(s) Route Optimizer had added. The list updates within a game minute.",
                            $"已移除 Route Optimizer 添加的 {n} 条航线。列表将在一游戏分钟内更新。"));
                    }));
            int locals = IlsActions.LocalChanges.Count;
            if (locals > 0)
                ConfirmButton(L.T($"Undo local receive changes ({locals})", $"撤销本地接收更改（{locals}）"), "locals",
                    L.T($"Set the {locals} ILS slot{(locals == 1 ? "" : "s")} Route Optimizer changed back to their previous local setting?",
                        $"将 Route Optimizer 修改的 {locals} 个栏位恢复为之前的本地设置？"),
                    L.T("Undo", "撤销"), () => IlsActions.Queue(() =>
                    {
                        int n = IlsActions.UndoLocalDemand();
                        ShowResult(L.T($"{n} ILS set back to their previous local setting.", $"已将 {n} 个站恢复为之前的本地设置。"));
                    }));
            int off = IlsActions.DisabledRoutes.Count;
            if (off > 0)
                ConfirmButton(L.T($"Switch routes back on ({off})", $"重新开启航线（{off}）"), "reenable",
                    L.T($"Switch back on the {off} route{(off == 1 ? "" : "s")} Route Optimizer switched off?",
                        $"重新开启 Route Optimizer 关闭的 {off} 条航线？"),
                    L.T("Switch on", "开启"), () => IlsActions.Queue(() =>
                    {
                        int n = IlsActions.ReenableRoutes();
                        ShowResult(L.T($"{n} route(s) switched back on.", $"已重新开启 {n} 条航线。"));
                    }));
            GUILayout.FlexibleSpace();
            // Closing also drops any pending question, so it isn't still waiting on the next open.
            if (GUILayout.Button(L.T("Close", "关闭"), GUILayout.Width(ButtonW(L.T("Close", "关闭"))))) { open = false; ClearConfirm(); }
            GUILayout.EndHorizontal();
        }

        // Actions that change the save ask first: the button is replaced by the question and a confirm/cancel
        // pair on the same row.
        private static bool ConfirmButton(string label, object owner, string question, string yes, Action action)
        {
            // Returns true only on the frame the plain button is clicked. While this owner's
            // question is pending, the question and its two buttons replace the plain button.
            // Clicking a different ConfirmButton replaces the pending question, because only one
            // set of confirm fields exists.
            if (confirmOwner != null && Equals(confirmOwner, owner))
            {
                GUILayout.BeginVertical();
                GUILayout.Label(confirmText, wrap);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(confirmButton, GUILayout.Width(ButtonW(confirmButton))))
                {
                    // The stored action runs first and the question is cleared after it. The
                    // actions in this window only hand work to IlsActions.Queue.
                    if (confirmAction != null) confirmAction();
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
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resets the confirm fields together. With a null owner, every ConfirmButton shows its
        /// plain button.
        /// </summary>
        private static void ClearConfirm()
        {
            confirmOwner = null;
            confirmText = null;
            confirmAction = null;
            confirmButton = null;
        }

        /// <summary>
        /// NaN shows as "?". Other values are rounded to whole numbers with invariant thousands
        /// separators. Example: 12345.6 becomes "12,346".
        /// </summary>
        private static string Num(double v) { return double.IsNaN(v) ? "?" : v.ToString("N0", CultureInfo.InvariantCulture); }
    }
}
