/*
 * Decides when an item-shortage alarm shows, given the ILS report passed to Evaluate once per
 * report. Over picks the items past either threshold, skipping ignored items and items still quiet
 * after a fix. Evaluate turns that list into a Normal, Alarming or Snoozed state: it counts
 * consecutive reports over threshold before raising and plays a sound on each raise. FixApplied,
 * called from IlsActions after a change goes in, starts an item's quiet timer and drops the item
 * from the notice. Write and Read save the player's settings; the runtime state is not saved, and
 * ResetRuntime clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace RouteOptimizer
{
	// One state per alarm
	public enum AlarmState { Normal, Alarming, Snoozed }

	/// <summary>
	/// Alarm over the ILS report: an item raises it when its star-wide dry share, or any planet's
	/// dry share for it, reaches the threshold, after holding there for a number of reports.
	/// </summary>
	public static class IlsAlarm
	{
		// User-configurable, persisted with the save
		public static bool Enabled = true;
		// Star-wide dry share that raises the alarm
		public static double ThresholdPct = 5.0;
		// Dry share on a single planet that raises the alarm
		public static double PlanetThresholdPct = 25.0;
		/// <summary>
		/// The number of consecutive reports with something over threshold needed before the alarm
		/// first raises.
		/// </summary>
		public static int HoldWindows = 2;
		public static bool PlaySound = true;
		/// <summary>
		/// Starts at the same 10 minutes as a fix's quiet.
		/// </summary>
		public static float SnoozeMinutes = FixQuietMinutes;

		// Fixing an item's ILS supply (routes, local logic, or switching collectors off) quiets
		// the alarm for that item this long, from the moment the change is made.
		public const float FixQuietMinutes = 10f;
		// Items the alarm never raises for
		public static readonly HashSet<int> IgnoredItems = new HashSet<int>();
		// Item id -> game tick it's quiet until
		private static readonly Dictionary<int, long> quietUntil = new Dictionary<int, long>();
		/// <summary>
		/// Items whose quiet ran out at the start of an Evaluate. They are kept only until that
		/// Evaluate has decided whether to raise at once.
		/// </summary>
		private static readonly HashSet<int> quietEnded = new HashSet<int>();

		public static AlarmState State { get; private set; } = AlarmState.Normal;

		/// <summary>True while there is anything to show - state is the single source of truth.</summary>
		public static bool IsShown => State == AlarmState.Alarming || State == AlarmState.Snoozed;
		/// <summary>The notice shows only while alarming.</summary>
		public static bool NoticeShown => State == AlarmState.Alarming;
		// Items currently over threshold
		public static readonly List<ItemShortage> Raised = new List<ItemShortage>();
		// Per item in Raised: its planets, driest first, for the notice's per-planet detail
		public static readonly Dictionary<int, List<PlanetAdvice>> StarvedPlanets =
			new Dictionary<int, List<PlanetAdvice>>();

		// Hysteresis state
		private static int windowsOver;
		/// <summary>
		/// The game tick at which a snooze ends, read only while Snoozed.
		/// </summary>
		private static long snoozeUntilTick;

		/// <summary>
		/// Clear the runtime state - alarm state, raised items, counters and quiet timers. The
		/// settings are left alone.
		/// </summary>
		public static void ResetRuntime()
		{
			State = AlarmState.Normal;
			Raised.Clear();
			StarvedPlanets.Clear();
			windowsOver = 0;
			snoozeUntilTick = 0;
			quietUntil.Clear();
			quietEnded.Clear();
		}

		/// <summary>Set the player's alarm settings back to their defaults.</summary>
		public static void ResetSettings()
		{
			Enabled = true;
			ThresholdPct = 5.0;
			PlanetThresholdPct = 25.0;
			HoldWindows = 2;
			PlaySound = true;
			SnoozeMinutes = FixQuietMinutes;
			IgnoredItems.Clear();
		}

		/// <summary>A fix is in motion for this item (routes added, local logic set, or switched off);
		/// call right after a successful change.</summary>
		public static void FixApplied(int itemId)
		{
			if (itemId <= 0 || GameMain.data == null) return;
			// Ticks are minutes * 60 * 60, matching the 60 ticks per second that QuietSecondsLeft
			// divides by, so 10 minutes gives gameTick + 36000. Another fix restarts the timer
			// from now.
			quietUntil[itemId] = GameMain.gameTick + (long)(FixQuietMinutes * 60f * 60f);
			quietEnded.Remove(itemId);  // the fix beats the timer - no need to wait out an old hold
			DropFromNotice(itemId);
		}

		/// <summary>
		/// Take one item out of the notice because its fix has gone in. If this empties the
		/// notice, the alarm goes back to normal.
		/// </summary>
		public static void DropFromNotice(int itemId)
		{
			// Returns at once when the item isn't in the notice, leaving the state alone.
			if (Raised.RemoveAll(s => s.ItemId == itemId) <= 0) return;
			StarvedPlanets.Remove(itemId);
			if (Raised.Count == 0)
			{
				State = AlarmState.Normal;
				// With the counter reset, the next shortage must again hold for HoldWindows
				// reports before it raises.
				windowsOver = 0;
			}
		}

		/// <summary>
		/// Seconds until this item's current quiet runs out, or 0 when it isn't quiet.
		/// </summary>
		public static float QuietSecondsLeft(int itemId)
		{
			if (GameMain.data == null) return 0;
			if (!quietUntil.TryGetValue(itemId, out long until)) return 0;
			if (until <= GameMain.gameTick) return 0;
			// For example, 1800 ticks left gives 30 seconds.
			return (until - GameMain.gameTick) / 60f;
		}

		private static bool Quiet(int itemId) => QuietSecondsLeft(itemId) > 0;

		/// <summary>
		/// Items currently over threshold: a star-wide dry share at ThresholdPct with at least one
		/// dry slot, or any planet at PlanetThresholdPct for the item. Ignored and quiet items
		/// never count.
		/// </summary>
		public static List<ItemShortage> Over(IlsReport report) =>
			report.Shortages.Where(s =>
				!IgnoredItems.Contains(s.ItemId) && !Quiet(s.ItemId) &&
				((s.DryPct >= ThresholdPct && s.SlotsDry10 > 0) ||
				 report.Planets.Any(p => p.ItemId == s.ItemId && p.DryPct >= PlanetThresholdPct)))
			.ToList();

		/// <summary>
		/// Called once per ILS report. Raises after HoldWindows reports over threshold, re-raises
		/// when a snooze runs out with the shortage still there, and clears when nothing is over.
		/// </summary>
		public static void Evaluate(IlsReport report)
		{
			if (!Enabled)
			{
				// Switching the alarm off also clears the notice and the quiet timers, so
				// switching it back on starts fresh.
				ResetRuntime();  // off means off
				return;
			}

			// Items whose quiet has run out are remembered for this report only
			var lifted = quietUntil.Where(kv => !Quiet(kv.Key)).Select(kv => kv.Key).ToList();
			// Expired entries move from quietUntil to quietEnded, so each item is flagged once, on
			// the first report after its quiet runs out.
			foreach (int id in lifted) { quietUntil.Remove(id); quietEnded.Add(id); }
			var over = Over(report);
			// An item still over threshold when its quiet ran out raises without waiting for the hold
			bool flare = over.Any(s => quietEnded.Contains(s.ItemId));
			// Cleared here so the flag covers this report only.
			quietEnded.Clear();
			// Rebuilt on every report, so an item that has dropped below threshold leaves the
			// notice even while the alarm stays up.
			Raised.Clear();
			Raised.AddRange(over);
			StarvedPlanets.Clear();
			foreach (var s in over)
			{
				var planets = report.Planets.Where(p => p.ItemId == s.ItemId)
					.OrderByDescending(p => p.DryPct).ToList();
				// An item that is over only through the star-wide rule may have no planet rows,
				// and then gets no entry.
				if (planets.Count > 0) StarvedPlanets[s.ItemId] = planets;
			}

			if (over.Count == 0)
			{
				windowsOver = 0;
				State = AlarmState.Normal;
				return;
			}

			// Counts consecutive reports over threshold. With HoldWindows 2, the first such report
			// leaves the state Normal and the second raises.
			windowsOver++;

			// While snoozed the count keeps growing, but only the end of the snooze can raise. A
			// report with nothing over has already set the state back to Normal above.
			if (State == AlarmState.Snoozed)
			{
				// The snooze has run out and the shortage is still there - raise again
				if (GameMain.gameTick >= snoozeUntilTick)
				{
					State = AlarmState.Alarming;
					PlayAlarm();
				}
				return;
			}
			// When already Alarming, neither branch applies and the alarm stays up with the
			// refreshed Raised list. A flare skips the hold.
			if (State == AlarmState.Normal && (windowsOver >= HoldWindows || flare))
			{
				State = AlarmState.Alarming;
				PlayAlarm();
			}
		}

		public static void Snooze()
		{
			if (State != AlarmState.Alarming) return;
			State = AlarmState.Snoozed;
			// Uses the same tick conversion as FixApplied, so SnoozeMinutes of 10 gives 36000
			// ticks.
			snoozeUntilTick = GameMain.gameTick + (long)(SnoozeMinutes * 60f * 60f);
		}

		public static void Unsnooze()
		{
			if (State == AlarmState.Snoozed) State = AlarmState.Alarming;
		}

		public static float SnoozeSecondsLeft =>
			State != AlarmState.Snoozed ? 0f : (snoozeUntilTick - GameMain.gameTick) / 60f;

		private static void PlayAlarm()
		{
			if (PlaySound) Sound.Play("warning-popup-1");
		}

		// --- Save / load ---
		public static void Write(BinaryWriter w)
		{
			// Version 2 added PlanetThresholdPct and writes it last, so Read can fall back to 25
			// for version 1 saves.
			w.Write(2);
			w.Write(Enabled);
			w.Write(ThresholdPct);
			w.Write(HoldWindows);
			w.Write(PlaySound);
			w.Write(SnoozeMinutes);
			w.Write(IgnoredItems.Count);
			foreach (int id in IgnoredItems) w.Write(id);
			w.Write(PlanetThresholdPct);
		}

		public static void Read(BinaryReader r)
		{
			int version = r.ReadInt32();
			Enabled = r.ReadBoolean();
			ThresholdPct = r.ReadDouble();
			HoldWindows = r.ReadInt32();
			PlaySound = r.ReadBoolean();
			SnoozeMinutes = r.ReadSingle();
			IgnoredItems.Clear();
			int n = r.ReadInt32();
			for (int i = 0; i < n; i++) IgnoredItems.Add(r.ReadInt32());
			PlanetThresholdPct = version >= 2 ? r.ReadDouble() : 25.0;
		}
	}
}
