using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RouteOptimizer {
    /// <summary>The "Critical ILS" alarm: sounds when an item's shortage crosses the thresholds in settings and stays over them
    /// for a number of polls. It can be turned off, snoozed, and told to ignore items.</summary>
    public static class IlsAlarm {
        /// <summary>
        /// Snoozed is only entered from Alarming, through Snooze.
        /// </summary>
        public enum AlarmState { Normal, Alarming, Snoozed }
        public static AlarmState State { get; private set; } = AlarmState.Normal;
        /// <summary>
        /// Clears the runtime state only. The settings and ignored items are kept.
        /// </summary>
        public static void ResetRuntime() {
            State = AlarmState.Normal;
            Raised.Clear();
            WorstPlanet.Clear();
            windowsOver = 0;
            snoozeUntilTick = 0;
        }

        public static bool Enabled = true;
        /// <summary>Percent of an item's demand that must be dry, with at least one slot nearly dry, for the item to count.</summary>
        public static double ThresholdPct = 5.0;
        /// <summary>Percent dry on a single planet at or past which the item counts, whatever its overall level.</summary>
        public static double PlanetThresholdPct = 25.0;
        /// <summary>Number of polls in a row an item must stay over the thresholds before the alarm sounds; default 2.</summary>
        public static int HoldWindows = 2;
        /// <summary>The sound, while alarming. Default on.</summary>
        public static bool PlaySound = true;
        /// <summary>How long a snooze lasts, in game minutes.</summary>
        public static float SnoozeMinutes = 10f;
        /// <summary>Items the player has told it to stop counting.</summary>
        public static readonly HashSet<int> IgnoredItems = new HashSet<int>();

        /// <summary>What the last poll found over the thresholds, and the worst planet for each of those items.</summary>
        public static readonly List<ItemShortage> Raised = new List<ItemShortage>();
        /// <summary>
        /// Keyed by item id. It only holds items in Raised that have at least one planet entry in
        /// the report.
        /// </summary>
        public static readonly Dictionary<int, PlanetAdvice> WorstPlanet = new Dictionary<int, PlanetAdvice>();

        static int windowsOver;
        static long snoozeUntilTick;

        /// <summary>True while the alarm is sounding or snoozed.</summary>
        public static bool IsShown => State == AlarmState.Alarming || State == AlarmState.Snoozed;

        /// <summary>Restore the settings' defaults.</summary>
        public static void ResetSettings() {
            Enabled = true;
            ThresholdPct = 5.0;
            PlanetThresholdPct = 25.0;
            HoldWindows = 2;
            PlaySound = true;
            SnoozeMinutes = 10f;
            IgnoredItems.Clear();
        }

        /// <summary>The shortages this poll found over the level that would sound it.</summary>
        public static List<ItemShortage> Over(IlsReport report) {
            // An item counts through either rule. Example: overall DryPct 6 with no slot in
            // SlotsDry10 fails the first rule, but one planet at 30 (≥ 25) still makes it count.
            return report.Shortages
                .Where(s => !IgnoredItems.Contains(s.ItemId) && ((s.DryPct >= ThresholdPct && s.SlotsDry10 > 0) ||
                    report.Planets.Any(p => p.ItemId == s.ItemId && p.DryPct >= PlanetThresholdPct)))
                .ToList();
        }

        /// <summary>Evaluate this poll, sounding the alarm when it is due.</summary>
        public static void Evaluate(IlsReport report) {
            if (!Enabled) { ResetRuntime(); return; }

            var over = Over(report);
            Raised.Clear();
            Raised.AddRange(over);
            WorstPlanet.Clear();
            foreach (var s in over) {
                // The planet with the highest DryPct for the item. On a tie, the first one in
                // report order wins.
                var worst = report.Planets.Where(p => p.ItemId == s.ItemId).OrderByDescending(p => p.DryPct).FirstOrDefault();
                if (worst != null) WorstPlanet[s.ItemId] = worst;
            }
            // A single clear poll resets the count and ends any alarm or snooze at once.
            if (over.Count == 0) {
                windowsOver = 0;
                State = AlarmState.Normal;
                return;
            }
            // The count keeps rising while alarming. It is only reset by a clear poll or by
            // ResetRuntime.
            windowsOver++;

            if (State == AlarmState.Snoozed) {
                // Until the snooze tick is reached, a critical poll changes nothing but the count.
                if (GameMain.gameTick < snoozeUntilTick) return;  
                State = AlarmState.Alarming;      // snooze over while still critical: sound again
                PlayAlarm();
                return;
            }
            // The sound plays only on the move out of Normal, not on every poll while alarming. A
            // HoldWindows of 1 or less sounds on the first poll over.
            if (State == AlarmState.Normal && windowsOver >= HoldWindows) {
                State = AlarmState.Alarming;
                PlayAlarm();
            }
        }

        public static void Snooze() {
            if (State != AlarmState.Alarming) return;
            State = AlarmState.Snoozed;
            // The code counts 60 ticks per game second: 10 minutes gives 10 × 60 × 60 = 36000
            // ticks. A fractional tick is truncated.
            snoozeUntilTick = GameMain.gameTick + (long)(SnoozeMinutes * 60f * 60f);
        }

        public static void Unsnooze() {
            // Goes back to Alarming silently. The next Evaluate does not sound either, as the
            // state is no longer Normal.
            if (State == AlarmState.Snoozed) State = AlarmState.Alarming;
        }

        /// <summary>Game seconds left of the snooze (0 when not snoozed).</summary>
        public static float SnoozeSecondsLeft => State != AlarmState.Snoozed ? 0f : (snoozeUntilTick - GameMain.gameTick) / 60f;

        static void PlayAlarm() {
            if (PlaySound) Sound.Play("warning-popup-1");
        }

        /// <summary>The alarm's settings and the ignored items, in the save.</summary>
        public static void Write(BinaryWriter w) {
            w.Write(2);                    // format (1: before the per-planet threshold)
            w.Write(Enabled);              // bool
            w.Write(ThresholdPct);         // double
            w.Write(HoldWindows);          // int32
            w.Write(PlaySound);            // bool
            w.Write(SnoozeMinutes);        // float
            w.Write(IgnoredItems.Count);   // int32
            foreach (var id in IgnoredItems)
                w.Write(id);
            // Written after the ignored items, so the format 1 layout stays a prefix of format 2.
            w.Write(PlanetThresholdPct);   // double
        }

        public static void Read(BinaryReader r) {
            var format = r.ReadInt32();
            Enabled = r.ReadBoolean();                       // bool
            ThresholdPct = r.ReadDouble();                   // double
            HoldWindows = r.ReadInt32();                     // int32
            PlaySound = r.ReadBoolean();                     // bool
            SnoozeMinutes = r.ReadSingle();                  // float
            IgnoredItems.Clear();
            var n = r.ReadInt32();                 // int32
            for (var i = 0; i < n; i++)
                IgnoredItems.Add(r.ReadInt32());
            // Format 1 data has no per-planet threshold, so the default is used.
            PlanetThresholdPct = format >= 2 ? r.ReadDouble() : 25.0;
        }
    }

}
