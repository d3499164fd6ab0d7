/*
 * Records and reverses the mod's changes to interstellar logistics: the routes it adds, the routes
 * it switches off and the storage slots it sets to local demand. It also holds the player's
 * opt-outs from suggestions. UI code hands work to Queue, and RunPending runs it later, with each
 * action isolated so one failure doesn't stop the rest. Each change is recorded in a static list
 * or set so the matching undo (ReenableRoutes, RemoveOurRoutes, UndoLocalDemand) can find it, and
 * successful changes call IlsAlarm.FixApplied to quiet that item's alarm. Write and Read carry the
 * saved records in one versioned block, and ClearSaved empties them between games.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BepInEx.Logging;

namespace RouteOptimizer
{
	/// <summary>
	/// ILS changes made from the mod. Routes it adds are tagged with RouteComment, so they can be
	/// found and removed again.
	/// </summary>
	public static class IlsActions
	{
		public const string RouteComment = "Added by Route Optimizer";
		// What Dashboard Alarms called the routes it added; routes wearing that tag are ours too
		public const string LegacyRouteComment = "Added by Dashboard Alarms";
		/// <summary>
		/// True for either tag, so OurRoutes and RemoveOurRoutes treat routes tagged with either
		/// one as the mod's own.
		/// </summary>
		public static bool IsOurComment(string c)
		{
			return c == RouteComment || c == LegacyRouteComment;
		}

		// A local-logic change made from here, with the setting to set back to
		public sealed class LocalChange
		{
			public int PlanetId;
			public int StationId;
			public int Gid;
			public int Slot;
			public int ItemId;
			public ELogisticStorage PreviousLocal;
		}

		/// <summary>
		/// Filled by Queue and emptied by RunPending, so game changes run wherever RunPending is
		/// called rather than where they were requested.
		/// </summary>
		private static readonly Queue<Action> pending = new Queue<Action>();
		public static readonly List<LocalChange> LocalChanges = new List<LocalChange>();
		// Routes switched off from here, so they can be switched back on
		public static readonly List<(int consumer, int supplier, int item)> DisabledRoutes =
			new List<(int, int, int)>();
		// Routes the player dismissed, keyed by DismissKey
		public static readonly HashSet<long> Dismissed = new HashSet<long>();
		public static readonly HashSet<int> NoRoomPlanets = new HashSet<int>();
		public static readonly HashSet<int> NoIlsItems = new HashSet<int>();
		public static readonly HashSet<int> CollectorsOffItems = new HashSet<int> { 1120, 1121 };
		// Station+item where collectors have been switched off on purpose
		public static readonly HashSet<(int planet, int station, int item)> CollectorsOffIls =
			new HashSet<(int, int, int)>();
		// Planet+item where collectors are off on purpose - covers every station on the planet
		public static readonly HashSet<(int planet, int item)> CollectorsOffPlanets = new HashSet<(int, int)>();
		// Never suggest these again - a planet, a whole star, or an item
		public static readonly HashSet<int> NeverPlanets = new HashSet<int>();
		public static readonly HashSet<int> NeverStars = new HashSet<int>();
		public static readonly HashSet<int> NeverItems = new HashSet<int>();

		/// <summary>
		/// The star id is taken as planet / 100, so planet 1203 is checked against star 12 as well
		/// as against the planet itself and the item.
		/// </summary>
		public static bool NeverSuggest(int planet, int item) =>
			NeverItems.Contains(item) || NeverPlanets.Contains(planet) ||
			NeverStars.Contains(planet / 100);
		public static int NeverCount => NeverPlanets.Count + NeverStars.Count + NeverItems.Count;

		public static bool CollectorsOffOnPurpose(int planet, int station, int item) =>
			CollectorsOffPlanets.Contains((planet, item)) ||
			CollectorsOffIls.Contains((planet, station, item));

		/// <summary>
		/// ORs the consumer shifted left 40, the supplier shifted left 16 and the item's low 16
		/// bits. For consumer 101, supplier 205 and item 1000 the key is (101&lt;&lt;40) |
		/// (205&lt;&lt;16) | 1000.
		/// </summary>
		public static long DismissKey(int consumer, int item, int supplier) =>
			((long)consumer << 40) | ((long)supplier << 16) | (uint)(item & 0xFFFF);

		/// <summary>
		/// Empties the per-save records so a new or loaded game starts without another game's
		/// changes and dismissals.
		/// </summary>
		public static void ClearSaved()
		{
			LocalChanges.Clear();
			DisabledRoutes.Clear();
			Dismissed.Clear();
			NoRoomPlanets.Clear();
			NoIlsItems.Clear();
			CollectorsOffIls.Clear();
			CollectorsOffPlanets.Clear();
			NeverPlanets.Clear();
			NeverStars.Clear();
			NeverItems.Clear();
		}

		/// <summary>Queue a game action for RunPending to run.</summary>
		public static void Queue(Action a) => pending.Enqueue(a);

		/// <summary>
		/// The nearer route is added before the farther ones are disabled, so the consumer is never
		/// left without an enabled supplier in between. The return value counts only the routes
		/// switched off, not the one added.
		/// </summary>
		public static int ReplaceRoutes(int consumer, int nearer, int item, IEnumerable<int> farther)
		{
			AddRoutes(consumer, new[] { nearer }, item);  // the new route first, so no dry moment
			return DisableRoutes(farther.Select(f => (consumer, f, item)));
		}

		/// <summary>
		/// Switch routes off without deleting them, remembering each one so ReenableRoutes can
		/// switch it back on.
		/// </summary>
		public static int DisableRoutes(IEnumerable<(int consumer, int supplier, int item)> routes)
		{
			// With no game loaded, nothing is touched or remembered and 0 is returned.
			var gt = GameMain.data?.galacticTransport;
			if (gt == null) return 0;
			int n = 0;
			foreach (var (consumer, supplier, item) in routes)
			{
				// Routes already off are skipped and not recorded, so ReenableRoutes won't later
				// switch on a route the player had turned off themselves.
				if (!gt.IsAstro2AstroRouteEnable(consumer, supplier, item)) continue;
				gt.SetAstro2AstroRouteEnable(consumer, supplier, item, false);
				DisabledRoutes.Add((consumer, supplier, item));
				n++;
				Plugin.Log?.LogInfo($"Disabled {IlsCensus.ItemName(item)} route {IlsCensus.PlanetName(consumer)} <-> {IlsCensus.PlanetName(supplier)}");
			}
			if (n > 0)
			{
				var msg = L.T($"Route Optimizer: {n} route{(n == 1 ? "" : "s")} switched off (not deleted)",
					$"Route Optimizer：已关闭 {n} 条航线（未删除）");
				Tip(msg);
			}
			return n;
		}

		/// <summary>Switch back on the routes switched off from here that still exist, and forget
		/// them all.</summary>
		public static int ReenableRoutes()
		{
			var gt = GameMain.data?.galacticTransport;
			int n = 0;
			// A route listed twice is counted only once, because the second pass finds it already
			// enabled.
			foreach (var (consumer, supplier, item) in DisabledRoutes)
				if (gt != null && gt.IsAstro2AstroRouteExist(consumer, supplier, item) &&
				    !gt.IsAstro2AstroRouteEnable(consumer, supplier, item))
				{
					gt.SetAstro2AstroRouteEnable(consumer, supplier, item, true);
					n++;
				}
			// The whole list is cleared, including routes that no longer exist and everything when
			// no game is loaded, so those entries are forgotten rather than retried.
			DisabledRoutes.Clear();
			if (n > 0)
			{
				var msg = L.T($"Route Optimizer: {n} route{(n == 1 ? "" : "s")} switched back on",
					$"Route Optimizer：已重新开启 {n} 条航线");
				Tip(msg);
			}
			return n;
		}

		/// <summary>
		/// Runs actions in queue order until the queue is empty, including any that the actions
		/// themselves enqueue. A throwing action is logged and reported in a tip, and the loop
		/// moves on to the next one.
		/// </summary>
		public static void RunPending()
		{
			while (pending.Count > 0)
			{
				var a = pending.Dequeue();
				try { a(); }
				catch (Exception e)
				{
					Plugin.Log?.LogError("ILS action failed: " + e);
					Tip(L.T("Route Optimizer: the change failed, see the BepInEx log",
						"Route Optimizer：更改失败，请查看 BepInEx 日志"));
				}
			}
		}

		/// <summary>
		/// Whether a route for this item is enabled between the two planets, or between their stars.
		/// </summary>
		public static bool RouteExists(GalacticTransport gt, int planetA, int planetB, int item) =>
			gt.IsAstro2AstroRouteEnable(planetA, planetB, item) ||
			gt.IsAstro2AstroRouteEnable(planetA / 100 * 100, planetB / 100 * 100, item);

		/// <summary>
		/// Add routes from each supplier planet to the consumer planet for one item. Pairs that
		/// already have a route are only switched back on, so running it twice doesn't duplicate.
		/// </summary>
		public static int AddRoutes(int consumerPlanet, IEnumerable<int> supplierPlanets, int item)
		{
			var gt = GameMain.data?.galacticTransport;
			if (gt == null) return 0;
			int added = 0;
			foreach (var sp in supplierPlanets)
			{
				// Already there: just switch it back on if it is off
				if (sp == consumerPlanet || gt.IsAstro2AstroRouteExist(consumerPlanet, sp, item))
				{
					// Existence is checked again because a supplier equal to the consumer also
					// lands here, and that pair may have no route. A re-enabled route counts
					// towards the return value just like a new one.
					if (!gt.IsAstro2AstroRouteEnable(consumerPlanet, sp, item) &&
					    gt.IsAstro2AstroRouteExist(consumerPlanet, sp, item))
					{
						gt.SetAstro2AstroRouteEnable(consumerPlanet, sp, item, true);
						added++;
					}
					continue;
				}
				gt.AddAstro2AstroRoute(consumerPlanet, sp, item);
				// New routes are tagged so OurRoutes can find them later. Re-enabled routes keep
				// whatever comment they already had.
				gt.SetAstro2AstroRouteComment(consumerPlanet, sp, item, RouteComment);
				added++;
				Plugin.Log?.LogInfo($"Added {IlsCensus.ItemName(item)} route {IlsCensus.PlanetName(consumerPlanet)} <-> {IlsCensus.PlanetName(sp)}");
			}

			if (added > 0)
			{
				// Quiets the item's alarm for FixQuietMinutes and takes it out of the current
				// notice.
				IlsAlarm.FixApplied(item);
				var name = IlsCensus.ItemName(item);
				Tip(L.T(
					$"Route Optimizer: {added} {name} route{(added == 1 ? "" : "s")} set up for {IlsCensus.PlanetName(consumerPlanet)}",
					$"Route Optimizer：已为 {IlsCensus.PlanetName(consumerPlanet)} 设置 {added} 条 {name} 航线"));
			}
			return added;
		}

		/// <summary>Routes this mod added (or adopted from the old Dashboard Alarms), as
		/// (consumer planet, supplier planet, item) parsed back out of the transport's keys.</summary>
		public static List<(int consumer, int supplier, int item)> OurRoutes()
		{
			var found = new List<(int, int, int)>();
			var gt = GameMain.data?.galacticTransport;
			// Returns an empty list when no game is loaded, which also keeps RemoveOurRoutes from
			// using the missing transport.
			if (gt?.astro2astroRoutes == null) return found;
			foreach (var kv in gt.astro2astroRoutes)
			{
				if (kv.Value == null || !IsOurComment(kv.Value.comment)) continue;
				long key = kv.Key;
				// The key is read as consumer in the low 22 bits, supplier in the next 22 and item
				// from bit 44 up, which is a different packing from DismissKey. For example,
				// (1000<<44) | (205<<22) | 101 gives consumer 101, supplier 205 and item 1000.
				found.Add(((int)(key & 0x3FFFFF), (int)((key >> 22) & 0x3FFFFF), (int)(key >> 44)));
			}
			return found;
		}

		/// <summary>Remove every route this mod added.</summary>
		public static int RemoveOurRoutes()
		{
			var gt = GameMain.data?.galacticTransport;
			var ours = OurRoutes();
			foreach (var (c, s, i) in ours)
				gt.RemoveAstro2AstroRoute(c, s, i);
			if (ours.Count > 0)
			{
				var msg = L.T($"Route Optimizer: removed {ours.Count} route{(ours.Count == 1 ? "" : "s")} it had added",
					$"Route Optimizer：已移除其添加的 {ours.Count} 条航线");
				Tip(msg);
			}
			return ours.Count;
		}

		// Set ILS back to whatever it was set to before we changed it, wherever that slot still
		// holds the same item on local demand
		public static int UndoLocalDemand()
		{
			int n = 0;
			foreach (var c in LocalChanges)
			{
				var gs = GameMain.galaxy?.PlanetById(c.PlanetId);
				var pt = gs?.factory?.transport;
				var sc = pt?.GetStationComponent(c.StationId);
				// Skipped when the station is gone, when another station now has that id (gid
				// differs) or when the slot index is past its storage.
				if (sc == null || sc.gid != c.Gid || sc.storage == null || c.Slot >= sc.storage.Length) continue;
				var st = sc.storage[c.Slot];
				// Only a slot still holding the same item on local demand is set back, so a
				// setting the player has changed since stays as it is. The current max and remote
				// logic are kept.
				if (st.itemId != c.ItemId || st.localLogic != ELogisticStorage.Demand) continue;
				pt.SetStationStorage(c.StationId, c.Slot, st.itemId, st.max, c.PreviousLocal, st.remoteLogic, null);
				n++;
			}
			// Every record is dropped, whether or not it was restored, so a later undo can't act
			// on stale entries.
			LocalChanges.Clear();
			if (n > 0)
			{
				var msg = L.T($"Route Optimizer: {n} ILS set back to their previous local setting",
					$"Route Optimizer：{n} 个站已恢复为之前的本地设置");
				Tip(msg);
			}
			return n;
		}

		/// <summary>
		/// Set ILS storage slots to local demand. Each slot is checked by gid and item id, so a
		/// station changed since the caller read its report isn't touched. Remote logic is left as
		/// it was.
		/// </summary>
		public static int SetLocalDemand(IEnumerable<StationSlot> slots)
		{
			int n = 0;
			var changed = new HashSet<int>();
			foreach (var s in slots)
			{
				var gs = GameMain.galaxy?.PlanetById(s.PlanetId);
				var pt = gs?.factory?.transport;
				var sc = pt?.GetStationComponent(s.StationId);
				if (sc == null || sc.gid != s.Gid || sc.storage == null || s.Slot >= sc.storage.Length) continue;
				var st = sc.storage[s.Slot];
				// Slots already on local demand are left out of LocalChanges, so UndoLocalDemand
				// never sets them to a setting they didn't have.
				if (st.itemId != s.ItemId || st.localLogic == ELogisticStorage.Demand) continue;
				LocalChanges.Add(new LocalChange
				{
					PlanetId = s.PlanetId, StationId = s.StationId, Gid = s.Gid, Slot = s.Slot,
					ItemId = s.ItemId, PreviousLocal = st.localLogic
				});
				pt.SetStationStorage(s.StationId, s.Slot, st.itemId, st.max, ELogisticStorage.Demand, st.remoteLogic, null);
				changed.Add(s.ItemId);
				n++;
			}
			// Only items with a slot that was changed have their alarm quieted.
			foreach (int i in changed)
				IlsAlarm.FixApplied(i);
			if (n > 0)
			{
				var msg = L.T($"Route Optimizer: {n} ILS set to receive locally",
					$"Route Optimizer：{n} 个站已设为本地接收");
				Tip(msg);
			}
			return n;
		}

		// The game's own realtime tip, except while the ILS window is open
		private static void Tip(string text)
		{
			// Suppressed while the ILS window is open. Any exception from the game's popup is
			// swallowed, so a missing tip bar can't make the calling action throw.
			if (IlsWindow.Open) return;
			try { UIRealtimeTip.Popup(text, false, 0); }
			catch { /* game bar unavailable */ }
		}

		// --- Save / load ---
		public static void Write(BinaryWriter w)
		{
			// The format version, which Read checks to skip sections that older saves lack. New
			// sections must go after the last one, with this number raised.
			w.Write(6);
			w.Write(LocalChanges.Count);
			foreach (var c in LocalChanges)
			{
				w.Write(c.PlanetId); w.Write(c.StationId); w.Write(c.Gid);
				w.Write(c.Slot); w.Write(c.ItemId); w.Write((int)c.PreviousLocal);
			}
			w.Write(DisabledRoutes.Count);
			foreach (var (c, s, i) in DisabledRoutes) { w.Write(c); w.Write(s); w.Write(i); }
			w.Write(Dismissed.Count);
			foreach (long d in Dismissed) w.Write(d);
			w.Write(NoRoomPlanets.Count);
			foreach (int p in NoRoomPlanets) w.Write(p);
			w.Write(CollectorsOffIls.Count);
			foreach (var (p, s, i) in CollectorsOffIls) { w.Write(p); w.Write(s); w.Write(i); }
			w.Write(CollectorsOffPlanets.Count);
			foreach (var (p, i) in CollectorsOffPlanets) { w.Write(p); w.Write(i); }
			w.Write(NoIlsItems.Count);
			foreach (int i in NoIlsItems) w.Write(i);
			// Three counted blocks in this fixed order, which Read reads back in the same order.
			foreach (var never in new[] { NeverPlanets, NeverStars, NeverItems })
			{
				w.Write(never.Count);
				foreach (int i in never) w.Write(i);
			}
		}

		public static void Read(BinaryReader r)
		{
			// Cleared first so the loaded records replace the previous game's instead of merging
			// with them.
			LocalChanges.Clear(); DisabledRoutes.Clear(); Dismissed.Clear();
			NoRoomPlanets.Clear(); NoIlsItems.Clear(); CollectorsOffIls.Clear();
			CollectorsOffPlanets.Clear();
			NeverPlanets.Clear(); NeverStars.Clear(); NeverItems.Clear();
			int version = r.ReadInt32();
			int n = r.ReadInt32();
			for (int i = 0; i < n; i++)
				LocalChanges.Add(new LocalChange
				{
					PlanetId = r.ReadInt32(), StationId = r.ReadInt32(), Gid = r.ReadInt32(),
					Slot = r.ReadInt32(), ItemId = r.ReadInt32(), PreviousLocal = (ELogisticStorage)r.ReadInt32()
				});
			// Version 1 saves hold only the local changes. Each later version adds one group, and
			// groups missing from an older save stay empty.
			if (version >= 2)
			{
				int d = r.ReadInt32();
				for (int i = 0; i < d; i++) DisabledRoutes.Add((r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
				int dm = r.ReadInt32();
				for (int i = 0; i < dm; i++) Dismissed.Add(r.ReadInt64());
			}
			if (version >= 3)
			{
				int np = r.ReadInt32();
				for (int i = 0; i < np; i++) NoRoomPlanets.Add(r.ReadInt32());
			}
			if (version >= 4)
			{
				int c = r.ReadInt32();
				for (int i = 0; i < c; i++) CollectorsOffIls.Add((r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
				int cp = r.ReadInt32();
				for (int i = 0; i < cp; i++) CollectorsOffPlanets.Add((r.ReadInt32(), r.ReadInt32()));
			}
			if (version >= 5)
			{
				int ni = r.ReadInt32();
				for (int i = 0; i < ni; i++) NoIlsItems.Add(r.ReadInt32());
			}
			if (version >= 6)
				foreach (var never in new[] { NeverPlanets, NeverStars, NeverItems })
				{
					int ne = r.ReadInt32();
					for (int i = 0; i < ne; i++) never.Add(r.ReadInt32());
				}
		}
	}
}
