/*
 * A BepInEx plug-in that binds its settings in Awake, hooks the alarm to each census report and
 * applies its Harmony patches. Each frame, Update toggles the window on the configured key,
 * advances the census and runs queued actions. OnGUI draws the window and keeps mouse-downs over
 * its panels from reaching the game. Harmony postfixes clear the runtime state on a new game or a
 * load, and keep a file beside each save that holds the alarm's records and then the actions'.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RouteOptimizer
{
    /// <summary>
    /// The plug-in: keeps the settings, runs the census and the queued actions each frame, draws
    /// the window, and keeps the mod's records in a file beside each save.
    /// </summary>
    [BepInPlugin(Guid, "Route Optimizer", "1.0.0"), HarmonyPatch]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "routeoptimizer";
        public static ManualLogSource Log;
        static ConfigEntry<float> uiScale, noticeX, noticeY;
        static ConfigEntry<bool> currentVesselSpeed;
        static ConfigEntry<KeyCode> toggleKey;

        public static float UiScale { get { return uiScale?.Value ?? 1f; } }

        void Awake()
        {
            Log = Logger;
            uiScale = Config.Bind("Window", "UiScale", 1f, "Size of the window and the notice.");
            noticeX = Config.Bind("Window", "NoticeX", float.NaN, "Where the shortage notice was dragged to (NaN: default).");
            noticeY = Config.Bind("Window", "NoticeY", float.NaN, "Where the shortage notice was dragged to (NaN: default).");
            currentVesselSpeed = Config.Bind("Census", "UseCurrentVesselSpeed", true, "Round trips at the researched vessel speed.");
            toggleKey = Config.Bind("Window", "ToggleKey", KeyCode.F8, "Opens and closes the window.");
            // Config values reach the window and the census only here, at startup. Later changes
            // go through SaveNoticePosition and SetUseCurrentVesselSpeed, which set the static
            // field and the config entry together.
            IlsWindow.NoticeFx = noticeX.Value;
            IlsWindow.NoticeFy = noticeY.Value;
            IlsCensus.UseCurrentVesselSpeed = currentVesselSpeed.Value;
            IlsCensus.ReportReady += IlsAlarm.Evaluate;
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }

        public static void SaveNoticePosition(float fx, float fy)
        {
            IlsWindow.NoticeFx = fx;
            IlsWindow.NoticeFy = fy;
            noticeX.Value = fx;
            noticeY.Value = fy;
        }

        public static void SetUseCurrentVesselSpeed(bool use)
        {
            IlsCensus.UseCurrentVesselSpeed = use;
            currentVesselSpeed.Value = use;
        }

        void Update()
        {
            // The key is ignored while IlsWindow.Typing is set, so typing that key into a field
            // does not close the window.
            if (Input.GetKeyDown(toggleKey.Value) && !IlsWindow.Typing) Api.ToggleWindow();
            IlsCensus.Tick();
            IlsActions.RunPending();
        }

        void OnGUI()
        {
            // A click on our panels is used after they are drawn, so the game does not also take it.
            var e = Event.current;
            // The mouse position is divided by the window scale to match the rects' unscaled
            // space: at scale 1.5, a click at (300, 150) is tested at (200, 100). The rects are
            // taken before DrawRoot runs.
            bool ours = e.type == EventType.MouseDown &&
                IlsWindow.ActiveRects().Exists(r => r.Contains(e.mousePosition / IlsWindow.Scale));
            IlsWindow.DrawRoot();
            if (ours) e.Use();
        }

        static string BlockPath(string saveName)
        {
            return Path.Combine(GameSave.SaveFolder, saveName + ".routeoptimizer");
        }

        /// <summary>A new or loaded game starts with no census, window state, alarm or records.</summary>
        static void NewGame()
        {
            IlsCensus.Reset();
            IlsWindow.Reset();
            IlsAlarm.ResetRuntime();
            IlsActions.ClearSaved();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GameSave), nameof(GameSave.SaveCurrentGame))]
        static void AfterSave(string saveName)
        {
            // File.Create replaces an older block of the same name. AfterLoad reads the alarm and
            // then the actions in this same order, so these two methods must change together.
            using (var w = new BinaryWriter(File.Create(BlockPath(saveName))))
            {
                IlsAlarm.Write(w);
                IlsActions.Write(w);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GameSave), nameof(GameSave.LoadCurrentGame))]
        static void AfterLoad(string saveName)
        {
            // State is cleared first, so a save that has no records, or whose records fail to
            // read, does not keep the previous game's state.
            NewGame();
            var path = BlockPath(saveName);
            var block = File.Exists(path) ? File.ReadAllBytes(path) : DashboardAlarmsLink.TakeLegacyIlsData();
            if (block == null) return;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(block)))
                {
                    IlsAlarm.Read(r);
                    IlsActions.Read(r);
                }
            }
            catch (System.Exception e) { Log?.LogError("Could not read the Route Optimizer records: " + e.Message); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GameMain), nameof(GameMain.Begin))]
        static void AfterNewGame() { NewGame(); }
    }
}
