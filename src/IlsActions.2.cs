using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;

namespace RouteOptimizer {
    /// <summary>The in-game actions: add ILS routes, switch routes off, switch ILS slots to receive locally, and undo them.</summary>
    public static class IlsActions {
        /// <summary>
        /// One slot switched to local demand. Gid and ItemId let undo check that the station and
        /// the slot's item are still the ones that were changed.
        /// </summary>
        public sealed class LocalChange {
            public int PlanetId;
            public int StationId;
            public int Gid;
            public int Slot;
            public int ItemId;
            public ELogisticStorage PreviousLocal;
        }

        /// <summary>Tag the route carries, so the mod knows its own, and so the player can see where each came from in the in-game Astro Logistics panel.</summary>
        public const string RouteComment = "Added by Route Optimizer";

        /// <summary>What an earlier version of this mod tagged its routes with. Only ever matched, never written.</summary>
        public const string LegacyRouteComment = "Added by Dashboard Alarms";

        /// <summary>True for a comment this mod set on one of its routes, whatever version set it.</summary>
        public static bool IsOurComment(string c) {
            return c == RouteComment || c == LegacyRouteComment;
        }

        /// <summary>The key a dismissed shortage is kept under: consumer planet, supplier planet and item packed into one number.</summary>
        public static long DismissKey(int consumer, int item, int supplier) {
            // Item keeps only its low 16 bits, supplier starts at bit 16 and consumer at bit 40.
            // Note that supplier is packed before item although it is passed last. Example:
            // consumer 1, item 5, supplier 2 gives 2^40 + 2·2^16 + 5 = 1099511758853.
            return (long)consumer << 40 | (long)supplier << 16 | (uint)(item & 0xFFFF);
        }

        /// <summary>Changes made to ILS slots' local logic that can be undone. Persisted (see Write/Read).</summary>
        public static readonly List<LocalChange> LocalChanges = new List<LocalChange>();

        /// <summary>Routes the mod switched off rather than deleted. Persisted (save data version 2).</summary>
        public static readonly List<(int planet, int otherPlanet, int item)> DisabledRoutes = new List<(int, int, int)>();

        /// <summary>Keys (see DismissKey) of the shortages the player dismissed. Persisted.</summary>
        public static readonly HashSet<long> Dismissed = new HashSet<long>();

        /// <summary>
        /// Queue only stores actions here. Nothing changes in the game until RunPending drains this
        /// queue.
        /// </summary>
        static readonly Queue<Action> pending = new Queue<Action>();

        /// <summary>
        /// Empties only the persisted collections. Queued actions stay queued.
        /// </summary>
        public static void ClearSaved() {
            LocalChanges.Clear();
            DisabledRoutes.Clear();
            Dismissed.Clear();
        }

        /// <summary>Queue a change to be made by RunPending.</summary>
        public static void Queue(Action a) {
            pending.Enqueue(a);
        }

        /// <summary>Add the nearer supplier's route and switch off the farther suppliers' routes. Returns how many were switched off.</summary>
        public static int ReplaceRoutes(int consumer, int nearer, int item, IEnumerable<int> farther) {
            // The nearer route goes in before the farther ones are switched off. Only the
            // switched-off count is returned; the added count is dropped.
            AddRoutes(consumer, new[] { nearer }, item);
            return DisableRoutes(farther.Select(f => (consumer, f, item)));
        }

        public static int DisableRoutes(IEnumerable<(int, int, int)> routes) {
            var gt = GameMain.data?.galacticTransport;
            if (gt == null) return 0;
            var done = 0;
            foreach (var (a, b, item) in routes) {
                // Routes already off are neither touched nor recorded, so ReenableRoutes never
                // turns on a route the player had switched off. A route given twice is recorded
                // once, because on its second pass it is already off.
                if (!gt.IsAstro2AstroRouteEnable(a, b, item)) continue;
                gt.SetAstro2AstroRouteEnable(a, b, item, false);
                DisabledRoutes.Add((a, b, item));
                done++;
                Plugin.Log?.LogInfo($"Disabled {IlsCensus.ItemName(item)} route {IlsCensus.PlanetName(a)} <-> {IlsCensus.PlanetName(b)}");
            }
            if (done > 0)
                Tip(L.T($"Route Optimizer: {done} route{(done == 1 ? "" : "s")} switched off (not deleted)",
                        $"Route Optimizer：已关闭 {done} 条航线（未删除）"));
            return done;
        }

        /// <summary>Switch back on the routes the mod switched off, where they are still there. Leaves any the player has deleted since.</summary>
        public static int ReenableRoutes() {
            var gt = GameMain.data?.galacticTransport;
            var done = 0;
            foreach (var (a, b, item) in DisabledRoutes)
                if (gt != null && gt.IsAstro2AstroRouteExist(a, b, item) && !gt.IsAstro2AstroRouteEnable(a, b, item)) {
                    gt.SetAstro2AstroRouteEnable(a, b, item, true);
                    done++;
                }
            // Every record is dropped, including routes that were skipped or that could not be
            // reached because no game was loaded. None of them will be retried.
            DisabledRoutes.Clear();
            if (done > 0)
                Tip(L.T($"Route Optimizer: {done} route{(done == 1 ? "" : "s")} switched back on",
                        $"Route Optimizer：已重新开启 {done} 条航线"));
            return done;
        }

        /// <summary>Run everything that has been queued; a failure is logged and shown to the player.</summary>
        public static void RunPending() {
            // Each action has its own try, so one failure does not stop the rest. The count is
            // checked again on every pass, so actions queued while this runs also run in this
            // call.
            while (pending.Count > 0) {
                var a = pending.Dequeue();
                try { a(); }
                catch (Exception e) {
                    Plugin.Log?.LogError("ILS action failed: " + e);
                    Tip(L.T("Route Optimizer: the change failed, see the BepInEx log",
                            "Route Optimizer：更改失败，请查看 BepInEx 日志"));
                }
            }
        }

        /// <summary>
        /// This tests for an enabled route, so a switched-off route counts as absent. The second
        /// test uses the planet ids rounded down to a hundred: 205 / 100 * 100 = 200.
        /// </summary>
        public static bool RouteExists(GalacticTransport gt, int planetA, int planetB, int item) {
            return gt.IsAstro2AstroRouteEnable(planetA, planetB, item) ||
                   gt.IsAstro2AstroRouteEnable(planetA / 100 * 100, planetB / 100 * 100, item);
        }

        /// <summary>Add the route for item between the consumer planet and each supplier planet that does not already
        /// have one; an existing route that is switched off is switched back on. Only routes the mod adds get its comment.
        /// Returns how many were added or switched on.</summary>
        public static int AddRoutes(int consumerPlanet, IEnumerable<int> supplierPlanets, int item) {
            var gt = GameMain.data?.galacticTransport;
            if (gt == null) return 0;
            var added = 0;
            foreach (var sp in supplierPlanets) {
                // A supplier equal to the consumer never gets a new route. The branch below only
                // switches on such a route if one already exists.
                if (sp == consumerPlanet || gt.IsAstro2AstroRouteExist(consumerPlanet, sp, item)) {
                    // It already exists, maybe switched off: switch it on, but leave its comment alone.
                    if (!gt.IsAstro2AstroRouteEnable(consumerPlanet, sp, item) && gt.IsAstro2AstroRouteExist(consumerPlanet, sp, item)) {
                        gt.SetAstro2AstroRouteEnable(consumerPlanet, sp, item, true);
                        added++;
                    }
                    continue;
                }
                gt.AddAstro2AstroRoute(consumerPlanet, sp, item);
                // Only a route created here gets the tag, so RemoveOurRoutes never deletes a route
                // the player made and this mod merely switched on.
                gt.SetAstro2AstroRouteComment(consumerPlanet, sp, item, RouteComment);
                added++;
                Plugin.Log?.LogInfo($"Added {IlsCensus.ItemName(item)} route {IlsCensus.PlanetName(consumerPlanet)} <-> {IlsCensus.PlanetName(sp)}");
            }
            if (added > 0)
                Tip(L.T($"Route Optimizer: {added} {IlsCensus.ItemName(item)} route{(added == 1 ? "" : "s")} set up for {IlsCensus.PlanetName(consumerPlanet)}",
                        $"Route Optimizer：已为 {IlsCensus.PlanetName(consumerPlanet)} 设置 {added} 条 {IlsCensus.ItemName(item)} 航线"));
            return added;
        }

        /// <summary>The routes carrying the mod's comment, as (planet, other planet, item).</summary>
        public static List<(int planet, int otherPlanet, int item)> OurRoutes() {
            var res = new List<(int, int, int)>();
            var gt = GameMain.data?.galacticTransport;
            if (gt?.astro2astroRoutes == null) return res;
            foreach (var kv in gt.astro2astroRoutes) {
                if (kv.Value == null || !IsOurComment(kv.Value.comment)) continue;
                var k = kv.Key;
                // Key layout: bits 0–21 are the planet, bits 22–43 the other planet, and bit 44 up
                // the item. Example: 205 | 103 << 22 | 1120L << 44 gives (205, 103, 1120).
                res.Add(((int)(k & 0x3FFFFF), (int)((k >> 22) & 0x3FFFFF), (int)(k >> 44)));
            }
            return res;
        }

        /// <summary>Removes every route carrying the mod's comment.</summary>
        public static int RemoveOurRoutes() {
            var gt = GameMain.data?.galacticTransport;
            // The list is built in full before any removal, so removal never runs while
            // gt.astro2astroRoutes is being enumerated. When gt is null the list is empty, so gt
            // is not dereferenced.
            var mine = OurRoutes();
            foreach (var (planet, otherPlanet, item) in mine)
                gt.RemoveAstro2AstroRoute(planet, otherPlanet, item);
            if (mine.Count > 0)
                Tip(L.T($"Route Optimizer: removed {mine.Count} route{(mine.Count == 1 ? "" : "s")} it had added",
                        $"Route Optimizer：已移除其添加的 {mine.Count} 条航线"));
            return mine.Count;
        }

        /// <summary>Switch slots over to local demand, remembering their previous local setting. The remote logic is left as it is.
        /// Slots that no longer hold the same item, or already demand locally, are skipped.</summary>
        public static int SetLocalDemand(IEnumerable<StationSlot> slots) {
            var done = 0;
            foreach (var s in slots) {
                var st = GameMain.galaxy?.PlanetById(s.PlanetId)?.factory?.transport?.GetStationComponent(s.StationId);
                // A different gid means the station id now belongs to another station, so its slot
                // is left alone.
                if (st == null || st.gid != s.Gid || st.storage == null || s.Slot >= st.storage.Length) continue;
                var slot = st.storage[s.Slot];
                // Slots already demanding locally are skipped. This way PreviousLocal is never
                // Demand, and one slot is not recorded twice.
                if (slot.itemId != s.ItemId || slot.localLogic == ELogisticStorage.Demand) continue;
                LocalChanges.Add(new LocalChange { PlanetId = s.PlanetId, StationId = s.StationId, Gid = s.Gid,
                    Slot = s.Slot, ItemId = s.ItemId, PreviousLocal = slot.localLogic });
                // Item, max and remote logic are written back unchanged. Only the local logic
                // moves to Demand.
                GameMain.galaxy.PlanetById(s.PlanetId).factory.transport.SetStationStorage(
                    s.StationId, s.Slot, slot.itemId, slot.max, ELogisticStorage.Demand, slot.remoteLogic, null);
                done++;
            }
            if (done > 0)
                Tip(L.T($"Route Optimizer: {done} ILS set to receive locally", $"Route Optimizer：{done} 个站已设为本地接收"));
            return done;
        }

        /// <summary>Set the slots back to the local setting they had, only where the slot still holds the item it had when this mod
        /// changed it and still demands locally. The remote setting is left alone.</summary>
        public static int UndoLocalDemand() {
            var done = 0;
            foreach (var c in LocalChanges) {
                var st = GameMain.galaxy?.PlanetById(c.PlanetId)?.factory?.transport?.GetStationComponent(c.StationId);
                if (st == null || st.gid != c.Gid || st.storage == null || c.Slot >= st.storage.Length) continue;
                var slot = st.storage[c.Slot];
                // A slot the player has since refilled with another item, or moved off Demand, is
                // not overwritten.
                if (slot.itemId != c.ItemId || slot.localLogic != ELogisticStorage.Demand) continue;
                GameMain.galaxy.PlanetById(c.PlanetId).factory.transport.SetStationStorage(
                    c.StationId, c.Slot, slot.itemId, slot.max, c.PreviousLocal, slot.remoteLogic, null);
                done++;
            }
            // Records skipped above are dropped too. Those slots can no longer be undone.
            LocalChanges.Clear();
            if (done > 0)
                Tip(L.T($"Route Optimizer: {done} ILS set back to their previous local setting", $"Route Optimizer：{done} 个站已恢复为之前的本地设置"));
            return done;
        }

        static void Tip(string text) {
            // A failing popup is swallowed, so it never turns an action that already took effect
            // into a reported failure.
            try { UIRealtimeTip.Popup(text, false, 0); } catch { }
        }

        /// <summary>
        /// Format 2 layout: version, the local changes (six int32 each), the disabled routes (three
        /// int32 each), then the dismissed keys (int64 each). Read must follow the same order.
        /// </summary>
        public static void Write(BinaryWriter w) {
            w.Write(2);
            w.Write(LocalChanges.Count);
            foreach (var c in LocalChanges) {
                w.Write(c.PlanetId); w.Write(c.StationId); w.Write(c.Gid);
                w.Write(c.Slot); w.Write(c.ItemId); w.Write((int)c.PreviousLocal);
            }
            w.Write(DisabledRoutes.Count);
            foreach (var (a, b, item) in DisabledRoutes) { w.Write(a); w.Write(b); w.Write(item); }
            w.Write(Dismissed.Count);
            foreach (var k in Dismissed) w.Write(k);
        }

        public static void Read(BinaryReader r) {
            LocalChanges.Clear();
            DisabledRoutes.Clear();
            Dismissed.Clear();
            var version = r.ReadInt32();
            var n = r.ReadInt32();
            for (var i = 0; i < n; i++) {
                LocalChanges.Add(new LocalChange {
                    PlanetId = r.ReadInt32(), StationId = r.ReadInt32(), Gid = r.ReadInt32(),
                    Slot = r.ReadInt32(), ItemId = r.ReadInt32(), PreviousLocal = (ELogisticStorage)r.ReadInt32()
                });
            }
            // Format 1 data ends after the local changes, so the disabled routes and dismissed
            // keys stay empty.
            if (version >= 2) {
                int m = r.ReadInt32();
                for (var i = 0; i < m; i++) DisabledRoutes.Add((r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
                int d = r.ReadInt32();
                for (var i = 0; i < d; i++) Dismissed.Add(r.ReadInt64());
            }
        }
    }
}
