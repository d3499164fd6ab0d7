/*
 * Watches interstellar logistics stations while the game runs and turns what it sees into a
 * periodic report of shortages, supplier load and route advice. Tick is called every game tick;
 * every SampleTicks it calls SampleNow, which walks the station pool three times: once to tally
 * supply, once to mark nearly empty demand slots with a guessed cause, and once to record the
 * source planet of each vessel in flight. When WindowTicks have passed since the window began,
 * BuildReport combines those tallies with the game's production and traffic counters into an
 * IlsReport, stores it in Latest and raises ReportReady. NewWindow then clears the per-window
 * tallies. All state is static and shared, and an exception sets a flag that stops sampling until
 * Reset runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RouteOptimizer;
public static class IlsCensus
{
    /// <summary>
    /// Ticks between samples; at the default WindowTicks of 3600 a window holds about 60 samples.
    /// </summary>
    public const int SampleTicks = 60;
    /// <summary>
    /// Last finished report; null until the first window closes and again after Reset.
    /// </summary>
    public static IlsReport Latest { get; private set; }
    /// <summary>
    /// Raised after Latest is set and the window has been restarted, so handlers get the new report
    /// while the tallies are already empty.
    /// </summary>
    public static event Action<IlsReport> ReportReady;

    /// <summary>
    /// Per demand slot tallies for the current window; for example gid 37 slot 2 gives 37*16+2 =
    /// 594.
    /// </summary>
    private readonly static Dictionary<long, SlotStat> slots = [];   // key: gid<<4 | slot
    /// <summary>
    /// Per stellar supply planet and item tallies for the current window, with the item id in the
    /// low 20 bits; SampleNow, HasHeadroom, BuildSupplyRows and BuildRouteReview build the same
    /// key.
    /// </summary>
    private readonly static Dictionary<long, SupplierStat> suppliers = [];   // key: planet<<20 | item
    /// <summary>
    /// Supplier keys already touched in the current sample, used to restart their station count
    /// once per sample.
    /// </summary>
    private readonly static HashSet<long> seenThisSample = [];
    /// <summary>
    /// Cache of MaxSlotFor results by gid; cleared with each new window, so a changed slot size is
    /// picked up from then on.
    /// </summary>
    private readonly static Dictionary<int, int> slotCap = [];
    /// <summary>
    /// Per item count of shippable supply slots from the latest sample; SampleNow replaces it
    /// wholesale before its demand pass reads it.
    /// </summary>
    private static Dictionary<int, SupplyAgg> supply = [];     // rebuilt each sample
    /// <summary>
    /// Whole-galaxy produced and consumed totals per item as read at the previous report (or at the
    /// first sample), the baseline that Rate subtracts from.
    /// </summary>
    private readonly static Dictionary<int, long> lastProduced = [];
    private readonly static Dictionary<int, long> lastConsumed = [];
    /// <summary>
    /// Tick of the last sample, of the current window's start and of the last report; -1 means not
    /// set, and a window start of -1 makes the next Tick begin a fresh run.
    /// </summary>
    private static long lastSampleTick = -1, windowStartTick = -1, lastReportTick = -1;
    /// <summary>
    /// Samples taken in the current window; summed counts are divided by it to give averages per
    /// sample.
    /// </summary>
    private static int samples;
    /// <summary>
    /// Set after any exception in a sample or report; Tick then does nothing until Reset clears it.
    /// </summary>
    private static bool failed;
    /// <summary>
    /// A demand slot counts as starved when it was dry in at least this share of its samples, e.g.
    /// 6 of 60.
    /// </summary>
    private const double StarvedShare = 0.10;
    private const int MaxOptions = 5;
    private const double MinOptionFill = 0.5;        // a supplier must be at least this full to be offered
    private const double MinGainLy = 2.0;            // must beat the current route by this much...
    private const double MinGainShare = 0.25;        // ...and by this fraction of it
    /// <summary>
    /// A supplier planet is marked saturated when all its vessels were out in at least half its
    /// slot-samples and it averaged at least 80% full.
    /// </summary>
    private const double SaturatedBusy = 0.50;
    private const double SaturatedFill = 0.80;
    /// <summary>
    /// Upper bound for the number of extra stations Suggest will propose.
    /// </summary>
    private const int MaxSuggestedIls = 20;
    /// <summary>
    /// A consumer planet and item need at least half a vessel in flight on average before
    /// BuildRouteReview looks for a shorter route.
    /// </summary>
    private const double MinShipsInFlight = 0.5;
    /// <summary>
    /// Share of carrying capacity in use, in percent, from which Suggest stores its extra station
    /// count and ApplyItemNeed keeps the advice.
    /// </summary>
    public const double NearLimitPct = 75.0;
    /// <summary>
    /// A station that has idle vessels but energy below this is counted as charging.
    /// </summary>
    private const long ChargingBelowJ = 1_400_000_000L;   // 1.4 GJ

    /// <summary>
    /// Per supplier key, the made, used and shipped totals read at the previous report, so
    /// BuildSupplyRows can turn cumulative counters into per-minute rates.
    /// </summary>
    private readonly static Dictionary<long, System.ValueTuple<long, long, long>> lastPlanetTotals = [];
    /// <summary>
    /// Number of consecutive reports a route suggestion or stale route must recur before it is
    /// marked Ready.
    /// </summary>
    public static int RouteReviewHoldWindows = 15;
    /// <summary>
    /// Consecutive-report counts for route suggestions keyed by consumer planet, item and 0; a key
    /// absent from a report is removed, so its count restarts.
    /// </summary>
    private readonly static Dictionary<System.ValueTuple<int, int, int>, int> routeHeld = [];
    /// <summary>
    /// The same counts for stale routes, keyed by both route ends and the item.
    /// </summary>
    private readonly static Dictionary<System.ValueTuple<int, int, int>, int> staleHeld = [];
    /// <summary>
    /// When true, RoundTripSeconds uses the upgraded vessel speeds from the game history instead of
    /// the reference speeds.
    /// </summary>
    public static bool UseCurrentVesselSpeed = true;
    public static bool Enabled = true;
    /// <summary>
    /// Ticks per report window; the per-minute figures count 3600 ticks as one minute.
    /// </summary>
    public static int WindowTicks = 3600;
    /// <summary>
    /// Drops every tally, baseline and hold count and clears the failure flag, so the next Tick
    /// begins a new window from scratch.
    /// </summary>
    public static void Reset()
    {
        slots.Clear(); suppliers.Clear(); slotCap.Clear(); supply = []; lastProduced.Clear(); lastConsumed.Clear();
        lastPlanetTotals.Clear(); routeHeld.Clear(); staleHeld.Clear();
        lastSampleTick = windowStartTick = lastReportTick = -1; samples = 0; failed = false; Latest = null;
    }
    /// <summary>
    /// Thresholds for a closer route candidate: its slots may be all-out or charging in under half
    /// their samples, and if none is shippable it must be at least half full.
    /// </summary>
    private const double CandidateMaxBusy = 0.50;
    private const double CandidateMinFill = 0.50;

    // One vessel round trip: a fixed cost, a part that scales with the sail speed and
    // a part per light-year that scales with the warp speed. The reference speeds are
    // used when the current ones are not known.
    public const double RefSailSpeed = 25500.0;
    /// <summary>
    /// Reference warp speed, 200 times the reference sail speed.
    /// </summary>
    public const double RefWarpSpeed = RefSailSpeed * 200;
    /// <summary>
    /// At the reference speeds a 10 ly round trip takes 22 + 4.5 + 1.1*10 = 37.5 s.
    /// </summary>
    private const double FixedS = 22.0;
    private const double RefScaledS = 4.5;
    private const double RefPerLyS = 1.1;

    /// <summary>
    /// Tallies for one remote demand slot over a window: how often it was sampled, how often it was
    /// nearly empty and why, and which planets its in-flight vessels came from.
    /// </summary>
    private sealed class SlotStat
    {
        public int ItemId, Gid, StationId, Slot, PlanetId, Samples, Dry;
        /// <summary>
        /// Dry samples counted per DryCause, indexed by the enum value cast to int; the report
        /// builders loop over the same six entries.
        /// </summary>
        public readonly int[] Cause = new int[6];
        public ERemoteRoutePriority Priority;
        public Dictionary<int, int> Sources;   // supplying planet id -> samples
    }
    /// <summary>
    /// Tallies for one stellar supply planet and item over a window, summed over every supplying
    /// slot in every sample; divide by StationSamples for averages.
    /// </summary>
    private sealed class SupplierStat
    {
        /// <summary>
        /// Stations holds only the slot count from the latest sample, not a sum.
        /// </summary>
        public int PlanetId, ItemId, Stations;
        public long StationSamples, AllShipsOut, Charging;
        public double FillSum;
        public long ShipsSum, WorkSum;        // all owned vessels, and those at work
        public long OwnTrips, FetchedTrips;   // trips its own vessels made vs trips other stations' vessels fetched from it
        public long DistTrips; public double DistLySum;   // trips between planets and their summed distance
    }
    /// <summary>
    /// Shippable supply slot count for one item in one sample.
    /// </summary>
    private sealed class SupplyAgg { public int Shippable; }
    /// <summary>
    /// Supply slots of one item on one planet at report time, summed rather than averaged.
    /// </summary>
    private sealed class SupplyPlanet { public int PlanetId, Stations, Shippable; public long Count, Max; }

    /// <summary>Call every game tick; samples once every SampleTicks and reports once every WindowTicks.</summary>
    public static void Tick()
    {
        // Disabled or failed: return before touching game data.
        if (!Enabled || failed) return;
        GameData data = GameMain.data;
        // Only a running, unpaused game with a station pool is sampled.
        if (data?.galacticTransport?.stationPool == null || GameMain.galaxy == null || !GameMain.isRunning || GameMain.isPaused) return;
        long tick = GameMain.gameTick;
        // The game tick moved backwards, so every stored tick and total is stale; start over.
        if (tick < lastSampleTick) Reset();
        // Throttle to one sample per SampleTicks; the first call after a reset (lastSampleTick -1)
        // always passes.
        if (lastSampleTick >= 0 && tick - lastSampleTick < SampleTicks) return;
        try
        {
            // Only after a reset is the window start unset; take the production baseline here so
            // the first report's rates have something to subtract from.
            if (windowStartTick < 0)
            {
                windowStartTick = tick;
                ReadProductionTotals(lastProduced, lastConsumed);
                lastReportTick = tick;
            }
            lastSampleTick = tick;
            SampleNow(data);
            // The report is built before NewWindow clears the tallies it reads.
            if (tick - windowStartTick >= WindowTicks)
            {
                IlsReport report = BuildReport(data, tick);
                Latest = report;
                NewWindow(tick);
                // The event is raised inside the try, so an exception in a handler also stops the
                // monitor.
                ReportReady?.Invoke(report);
            }
        }
        catch (Exception e)
        {
            // Tick checks this flag first, so only an explicit Reset starts sampling again.
            failed = true;
            Plugin.Log?.LogError("ILS monitor stopped after an error: " + e);
        }
    }

    /// <summary>
    /// Starts the next window: per-window tallies and the slot size cache go, while production
    /// baselines, per-planet totals and hold counts carry over to the next report.
    /// </summary>
    private static void NewWindow(long tick)
    {
        slots.Clear(); suppliers.Clear(); slotCap.Clear();
        samples = 0;
        windowStartTick = tick;
    }

    /// <summary>One read-only pass over all stations, once per game second.</summary>
    private static void SampleNow(GameData data)
    {
        GalacticTransport gt = data.galacticTransport;
        StationComponent[] pool = gt.stationPool;
        int carries = GameMain.history.logisticShipCarries;
        Dictionary<int, SupplyAgg> agg = [];
        seenThisSample.Clear();
        // Pass 1: every remote supply slot adds to the per-item shippable tally, and slots on
        // stellar stations also feed the per-planet supplier stats; pool entries whose gid doesn't
        // match their index are skipped.
        for (int gid = 1; gid < gt.stationCursor && gid < pool.Length; gid++)
        {
            StationComponent st = pool[gid];
            if (st == null || st.gid != gid || st.isCollector || st.storage == null) continue;
            // Stock a supply slot keeps back before it counts as shippable: with 1000 per vessel
            // and deliveryShips 50, (1000-1)*50/100 = 499.
            int minLoad = (carries - 1) * st.deliveryShips / 100;
            for (int i = 0; i < st.storage.Length; i++)
            {
                StationStore store = st.storage[i];
                if (store.itemId <= 0 || store.max <= 0 || store.remoteLogic != ELogisticStorage.Supply) continue;
                if (!agg.TryGetValue(store.itemId, out SupplyAgg a)) agg[store.itemId] = a = new SupplyAgg();
                if (Shippable(store, minLoad)) a.Shippable++;
                // Non-stellar stations count toward the shippable tally but get no supplier stats.
                if (!st.isStellar) continue;
                long key = (long)st.planetId << 20 | (uint)store.itemId;
                if (!suppliers.TryGetValue(key, out SupplierStat sup))
                    suppliers[key] = sup = new SupplierStat { PlanetId = st.planetId, ItemId = store.itemId };
                // The first slot with this key in a sample resets Stations, so it ends as this
                // sample's slot count while StationSamples keeps growing.
                if (seenThisSample.Add(key)) sup.Stations = 0;
                sup.Stations++;
                sup.StationSamples++;
                sup.FillSum += (double)store.count / store.max;
                sup.ShipsSum += st.idleShipCount + st.workShipCount;
                sup.WorkSum += st.workShipCount;
                // Each slot-sample is all-ships-out, charging (idle vessels but energy under
                // ChargingBelowJ) or neither, never both.
                if (st.idleShipCount == 0) sup.AllShipsOut++;
                else if (st.energy < ChargingBelowJ) sup.Charging++;
            }
        }
        // Publish the new per-item tally before the demand pass, which reads it to pick causes.
        supply = agg;

        // Pass 2: every remote demand slot on any station is sampled and, when nearly empty, given
        // exactly one cause.
        for (int gid = 1; gid < gt.stationCursor && gid < pool.Length; gid++)
        {
            StationComponent st = pool[gid];
            if (st == null || st.gid != gid || st.isCollector || st.storage == null) continue;
            for (int i = 0; i < st.storage.Length; i++)
            {
                StationStore store = st.storage[i];
                if (store.itemId <= 0 || store.max <= 0 || store.remoteLogic != ELogisticStorage.Demand) continue;
                long key = (long)gid << 4 | (uint)i;
                // A new key, or a slot whose item changed mid-window, starts a fresh tally.
                if (!slots.TryGetValue(key, out SlotStat slot) || slot.ItemId != store.itemId)
                    slots[key] = slot = new SlotStat { ItemId = store.itemId, Gid = gid, StationId = st.id, Slot = i, PlanetId = st.planetId };
                slot.Samples++;
                slot.Priority = st.routePriority;
                // Dry means under 2% of the slot size, at least 1: max 10000 needs 200 to count as
                // stocked, max 40 needs 1.
                if (store.count >= Math.Max(1, store.max / 50)) continue;
                slot.Dry++;
                // Negative remote orders are treated as none.
                int ordered = Math.Max(0, store.remoteOrder);
                DryCause cause;
                // Causes are tried in order and the first match wins: no shippable supply
                // anywhere, then too little free room after outstanding orders for one vessel load
                // (split by whether the slot is already at its largest size), then nothing
                // ordered, then no idle vessels here, else slow delivery. Max 5000, count 3000,
                // ordered 1500 and 1000 per vessel leave 500 room, so it is a room cause.
                if (!supply.TryGetValue(store.itemId, out SupplyAgg a) || a.Shippable == 0) cause = DryCause.MakeMore;
                else if (store.max - store.count - ordered < carries) cause = store.max >= MaxSlotFor(st) ? DryCause.TripTooLong : DryCause.SlotTooSmall;
                else if (ordered == 0) cause = DryCause.NotDispatched;
                else if (st.idleShipCount == 0) cause = DryCause.MoreShips;
                else cause = DryCause.DeliverySlow;
                slot.Cause[(int)cause]++;
            }
        }

        // Pass 3: each vessel at work on a stellar station credits its item's consumer slot with
        // the planet at the supplying end.
        for (int gid = 1; gid < gt.stationCursor && gid < pool.Length; gid++)
        {
            StationComponent st = pool[gid];
            if (st == null || st.gid != gid || !st.isStellar || st.workShipDatas == null) continue;
            // Only the first workShipCount entries of workShipDatas are read.
            int working = Math.Min(st.workShipCount, st.workShipDatas.Length);
            for (int i = 0; i < working; i++)
            {
                int item = st.workShipDatas[i].itemId;
                int other = st.workShipDatas[i].otherGId;
                if (item <= 0 || other <= 0 || other >= pool.Length || pool[other] == null) continue;
                StationComponent consumer = st, source = pool[other];
                // If this station demands the item it is the consumer and the other end the
                // source; otherwise the roles swap, and a vessel with no demand slot at either end
                // is ignored.
                int slotIndex = DemandSlot(st, item);
                if (slotIndex < 0)
                {
                    consumer = pool[other];
                    source = st;
                    slotIndex = DemandSlot(consumer, item);
                }
                // Vessels whose consumer slot has no tally this window are skipped.
                if (slotIndex < 0 || !slots.TryGetValue((long)consumer.gid << 4 | (uint)slotIndex, out SlotStat slot)) continue;
                slot.Sources ??= [];
                // Each in-flight vessel adds one per sample, so a Sources count divided by samples
                // is the average number of vessels on that leg.
                slot.Sources.TryGetValue(source.planetId, out int seen);
                slot.Sources[source.planetId] = seen + 1;
                if (suppliers.TryGetValue((long)source.planetId << 20 | (uint)item, out SupplierStat sup))
                {
                    // Trips flown by the supplier's own vessels are told apart from those flown by
                    // the consumer's.
                    if (source == st) sup.OwnTrips++;
                    else sup.FetchedTrips++;
                    // Distance is only recorded between different planets; same-planet trips add
                    // to the trip counts but not to DistTrips.
                    double ly = source.planetId != consumer.planetId ? Ly(GameMain.galaxy, source.planetId, consumer.planetId) : double.NaN;
                    if (!double.IsNaN(ly))
                    {
                        sup.DistLySum += ly;
                        sup.DistTrips++;
                    }
                }
            }
        }
        samples++;
    }

    /// <summary>
    /// True when a supply slot holds more than it keeps back, both as stored and after subtracting
    /// outgoing (negative) orders. A slot no larger than minLoad keeps max-1, so only a full one
    /// qualifies: max 400 with minLoad 499 keeps 399. With max 10000, minLoad 499, count 800 and
    /// remoteOrder -400, 800 passes but 400 does not, so false.
    /// </summary>
    private static bool Shippable(StationStore st, int minLoad)
    {
        int keep = st.max <= minLoad ? Math.Max(0, st.max - 1) : minLoad;
        return st.count > keep && st.count + Math.Min(0, st.remoteOrder) > keep;
    }

    /// <summary>
    /// Index of the first remote demand slot for the item, or -1.
    /// </summary>
    private static int DemandSlot(StationComponent sc, int itemId)
    {
        StationStore[] storage = sc.storage;
        if (storage == null) return -1;
        for (int i = 0; i < storage.Length; i++)
            if (storage[i].itemId == itemId && storage[i].remoteLogic == ELogisticStorage.Demand) return i;
        return -1;
    }

    /// <summary>The largest slot size this station can be set to with the current research.</summary>
    internal static int MaxSlotFor(StationComponent sc)
    {
        // Cached per gid for the window; a size that couldn't be read is cached too.
        if (slotCap.TryGetValue(sc.gid, out int cap)) return cap;
        // int.MaxValue when the size can't be read, so no real slot reaches it and a full slot is
        // then classed SlotTooSmall.
        cap = int.MaxValue;
        try
        {
            PlanetFactory factory = GameMain.galaxy.PlanetById(sc.planetId)?.factory;
            if (factory != null && sc.entityId > 0 && sc.entityId < factory.entityPool.Length)
            {
                PrefabDesc desc = LDB.items.Select(factory.entityPool[sc.entityId].protoId)?.prefabDesc;
                if (desc != null && desc.stationMaxItemCount > 0)
                    cap = desc.stationMaxItemCount + (sc.isStellar ? GameMain.history.remoteStationExtraStorage : GameMain.history.localStationExtraStorage);
            }
        }
        catch { }
        slotCap[sc.gid] = cap;
        return cap;
    }

    /// <summary>
    /// Builds the report from the window's tallies and live station data in this order: per-item
    /// shortages, starved planets and their suppliers, supply rows with station advice, then route
    /// review. The production baseline moves forward only at the end, so every rate here is
    /// measured against the previous report.
    /// </summary>
    private static IlsReport BuildReport(GameData data, long tick)
    {
        IlsReport report = new() { Tick = tick, Samples = samples };
        GalaxyData galaxy = GameMain.galaxy;
        GalacticTransport gt = data.galacticTransport;
        Dictionary<int, long> produced = [], consumed = [];
        ReadProductionTotals(produced, consumed);
        // Minutes since the last report at 3600 ticks per minute; 0 if the tick didn't advance,
        // which skips every rate below.
        double minutes = tick > lastReportTick ? (tick - lastReportTick) / 3600.0 : 0.0;
        // Live totals of remote supply slots per item across all stations, non-stellar included.
        Dictionary<int, (long Count, long Max, int Stations, int Shippable)> totals = [];
        int carries = GameMain.history.logisticShipCarries;
        StationComponent[] pool = gt.stationPool;
        for (int gid = 1; gid < gt.stationCursor && gid < pool.Length; gid++)
        {
            StationComponent st = pool[gid];
            if (st == null || st.gid != gid || st.isCollector || st.storage == null) continue;
            int minLoad = (carries - 1) * st.deliveryShips / 100;
            foreach (StationStore store in st.storage)
            {
                if (store.itemId <= 0 || store.max <= 0 || store.remoteLogic != ELogisticStorage.Supply) continue;
                totals.TryGetValue(store.itemId, out var sum);
                totals[store.itemId] = (sum.Count + store.count, sum.Max + store.max, sum.Stations + 1, sum.Shippable + (Shippable(store, minLoad) ? 1 : 0));
            }
        }

        foreach (var byItem in slots.Values.Where(s => s.Samples > 0).GroupBy(s => s.ItemId))
        {
            long sampled = byItem.Sum(s => (long)s.Samples);
            long dry = byItem.Sum(s => (long)s.Dry);
            double dryPct = sampled == 0 ? 0.0 : 100.0 * dry / sampled;
            // An item is reported when at least 1% of all its demand samples were dry or any one
            // slot is starved, so one empty slot among many still shows.
            if (dryPct < 1 && !byItem.Any(s => s.Dry >= s.Samples * StarvedShare)) continue;
            ItemShortage shortage = new()
            {
                ItemId = byItem.Key,
                Name = ItemName(byItem.Key),
                DryPct = dryPct,
                DemandSlots = byItem.Count(),
                SlotsDry10 = byItem.Count(s => s.Dry >= s.Samples * StarvedShare),
            };
            long[] causes = new long[6];
            foreach (SlotStat s in byItem)
                for (int i = 0; i < 6; i++) causes[i] += s.Cause[i];
            // Most common cause over all slots; a tie goes to the lower enum value, and with no
            // dry samples it is value 0.
            shortage.MainCause = (DryCause)Array.IndexOf(causes, causes.Max());
            // Percentages of dry samples per cause; they sum to 100 when any slot was dry.
            for (int i = 0; i < 6; i++) shortage.CausePct[i] = dry == 0 ? 0.0 : 100.0 * causes[i] / dry;
            if (minutes > 0)
            {
                // NaN when the item had no baseline at the previous report.
                shortage.ProducedPerMin = Rate(produced, lastProduced, byItem.Key, minutes);
                shortage.ConsumedPerMin = Rate(consumed, lastConsumed, byItem.Key, minutes);
            }
            if (totals.TryGetValue(byItem.Key, out var have) && have.Max > 0)
            {
                shortage.SupplyFillPct = 100.0 * have.Count / have.Max;
                shortage.SupplyStations = have.Stations;
                shortage.SupplyShippable = have.Shippable;
            }
            report.Shortages.Add(shortage);
        }
        report.Shortages.Sort((a, b) => b.DryPct.CompareTo(a.DryPct));

        // Starved slots drive the planet and supplier advice; planet advice groups them by
        // consumer planet and item.
        List<SlotStat> starved = slots.Values.Where(s => s.Samples > 0 && s.Dry >= s.Samples * StarvedShare).ToList();
        var supplyPlanets = ReadSupplyPlanets(gt, new HashSet<int>(starved.Select(s => s.ItemId)));
        foreach (var group in starved.GroupBy(s => (s.PlanetId, s.ItemId)))
            report.Planets.Add(BuildPlanetAdvice(group.Key.PlanetId, group.Key.ItemId, group.ToList(), galaxy, gt, supplyPlanets));
        // More starved slots and deeper dryness come first: 3 slots at 40% (score 120) rank ahead
        // of 5 at 20% (100).
        report.Planets.Sort((a, b) => (b.StarvedSlots * b.DryPct).CompareTo(a.StarvedSlots * a.DryPct));
        foreach (var group in starved.GroupBy(s => s.ItemId))
            report.Suppliers[group.Key] = BuildSupplierAdvice(group.Key, group.ToList());

        BuildSupplyRows(report, data, minutes);
        BuildRouteReview(report, galaxy, gt);

        // Carry this report's totals forward as the next baseline.
        lastProduced.Clear();
        foreach (var kv in produced) lastProduced[kv.Key] = kv.Value;
        lastConsumed.Clear();
        foreach (var kv in consumed) lastConsumed[kv.Key] = kv.Value;
        lastReportTick = tick;
        return report;
    }

    /// <summary>
    /// Per requested item and stellar planet, the summed remote supply slots as they are now rather
    /// than averaged over the window.
    /// </summary>
    private static Dictionary<int, Dictionary<int, SupplyPlanet>> ReadSupplyPlanets(GalacticTransport gt, HashSet<int> items)
    {
        Dictionary<int, Dictionary<int, SupplyPlanet>> result = [];
        StationComponent[] pool = gt.stationPool;
        int carries = GameMain.history.logisticShipCarries;
        for (int gid = 1; gid < gt.stationCursor && gid < pool.Length; gid++)
        {
            StationComponent st = pool[gid];
            if (st == null || st.gid != gid || !st.isStellar || st.isCollector || st.storage == null) continue;
            int minLoad = (carries - 1) * st.deliveryShips / 100;
            foreach (StationStore store in st.storage)
            {
                if (store.itemId <= 0 || store.max <= 0 || store.remoteLogic != ELogisticStorage.Supply || !items.Contains(store.itemId)) continue;
                if (!result.TryGetValue(store.itemId, out var byPlanet)) result[store.itemId] = byPlanet = [];
                if (!byPlanet.TryGetValue(st.planetId, out SupplyPlanet planet))
                    byPlanet[st.planetId] = planet = new SupplyPlanet { PlanetId = st.planetId };
                planet.Stations++;
                planet.Count += store.count;
                planet.Max += store.max;
                if (Shippable(store, minLoad)) planet.Shippable++;
            }
        }
        return result;
    }

    /// <summary>
    /// Advice for one starved item on one planet: main cause, where its vessels currently come
    /// from, closer suppliers and local options.
    /// </summary>
    private static PlanetAdvice BuildPlanetAdvice(int planetId, int item, List<SlotStat> group, GalaxyData galaxy, GalacticTransport gt, Dictionary<int, Dictionary<int, SupplyPlanet>> supplyPlanets)
    {
        // DryPct is the mean dry share of the group's slots, each slot weighted equally whatever
        // its sample count.
        PlanetAdvice advice = new()
        {
            PlanetId = planetId,
            ItemId = item,
            StarvedSlots = group.Count,
            DryPct = 100.0 * group.Average(s => (double)s.Dry / s.Samples),
            NotPrioritize = group.Count(s => s.Priority == ERemoteRoutePriority.Ignore),
        };
        long[] causes = new long[6];
        Dictionary<int, int> trips = [];
        foreach (SlotStat s in group)
        {
            for (int i = 0; i < 6; i++) causes[i] += s.Cause[i];
            if (s.Sources == null) continue;
            foreach (var kv in s.Sources)
            {
                trips.TryGetValue(kv.Key, out int n);
                trips[kv.Key] = n + kv.Value;
            }
        }
        advice.MainCause = (DryCause)Array.IndexOf(causes, causes.Max());
        // Total in-flight vessel samples toward these slots over all source planets.
        int total = trips.Values.Sum();
        if (total > 0)
        {
            // Trip-weighted mean distance: 30 samples from 4 ly and 10 from 12 ly give
            // (120+120)/40 = 6 ly; a source on the same planet adds 0 ly.
            advice.AvgLy = trips.Sum(e => e.Value * Ly(galaxy, planetId, e.Key)) / total;
            foreach (var source in trips.OrderByDescending(e => e.Value).Take(MaxOptions))
                advice.Sources.Add(new SourceShare { PlanetId = source.Key, Ly = Ly(galaxy, planetId, source.Key), SharePct = 100.0 * source.Value / total });
        }
        if (supplyPlanets.TryGetValue(item, out var byPlanet))
        {
            List<SupplyOption> options = [];
            foreach (SupplyPlanet p in byPlanet.Values)
            {
                if (p.PlanetId == planetId) continue;
                // Suppliers with nothing shippable are kept only if at least half full.
                if (p.Shippable <= 0 && !(p.Max > 0 && (double)p.Count / p.Max >= MinOptionFill)) continue;
                double ly = Ly(galaxy, planetId, p.PlanetId);
                // When AvgLy was not set from trips and is NaN, every option counts as closer.
                options.Add(new SupplyOption
                {
                    PlanetId = p.PlanetId,
                    Ly = ly,
                    Stations = p.Stations,
                    FillPct = p.Max == 0 ? 0.0 : 100.0 * p.Count / p.Max,
                    RouteSet = IlsActions.RouteExists(gt, planetId, p.PlanetId, item),
                    Closer = double.IsNaN(advice.AvgLy) || ly < advice.AvgLy,
                });
            }
            // Only the nearest MaxOptions options are kept.
            advice.Options.AddRange(options.OrderBy(o => o.Ly).Take(MaxOptions));
        }
        advice.Local = BuildLocalAdvice(planetId, item, group, galaxy);
        return advice;
    }

    /// <summary>Whether the starving planet has local suppliers of the item that its demand slots could draw on.</summary>
    private static LocalAdvice BuildLocalAdvice(int planetId, int item, List<SlotStat> group, GalaxyData galaxy)
    {
        PlanetTransport transport = galaxy.PlanetById(planetId)?.factory?.transport;
        // Null when the planet has no loaded factory or station pool.
        if (transport?.stationPool == null) return null;
        LocalAdvice local = new();
        // Count every local supply slot of the item on the planet by local station id, vein
        // collectors included.
        for (int id = 1; id < transport.stationCursor && id < transport.stationPool.Length; id++)
        {
            StationComponent st = transport.stationPool[id];
            if (st == null || st.id != id || st.storage == null) continue;
            foreach (StationStore store in st.storage)
            {
                if (store.itemId != item || store.localLogic != ELogisticStorage.Supply) continue;
                local.Suppliers++;
                if (st.isVeinCollector) local.Miners++;
                local.Stock += store.count;
            }
        }
        // No local supplier means nothing local to suggest.
        if (local.Suppliers == 0) return null;
        foreach (SlotStat s in group)
        {
            StationComponent st = s.StationId > 0 && s.StationId < transport.stationPool.Length ? transport.stationPool[s.StationId] : null;
            // Confirm the local id still points at the same station (by gid) and the slot still
            // holds the item.
            if (st?.storage == null || st.gid != s.Gid || s.Slot >= st.storage.Length || st.storage[s.Slot].itemId != item) continue;
            if (st.storage[s.Slot].localLogic == ELogisticStorage.Demand)
            {
                local.AlreadyLocal++;
            }
            else
            {
                local.NotLocalDemand.Add(new StationSlot { Gid = s.Gid, PlanetId = planetId, StationId = s.StationId, Slot = s.Slot, ItemId = item });
                // Counts slots not set to local demand whose station has no drones at all.
                if (st.idleDroneCount + st.workDroneCount == 0) local.WithoutDrones++;
            }
        }
        return local;
    }

    /// <summary>
    /// Per item, each stellar supplier planet's fill, busyness and share of the vessels seen
    /// heading to starved slots, sorted busiest first.
    /// </summary>
    private static SupplierAdvice BuildSupplierAdvice(int item, List<SlotStat> starved)
    {
        SupplierAdvice advice = new() { ItemId = item };
        Dictionary<int, int> trips = [];
        foreach (SlotStat s in starved)
        {
            if (s.Sources == null) continue;
            foreach (var kv in s.Sources)
            {
                trips.TryGetValue(kv.Key, out int n);
                trips[kv.Key] = n + kv.Value;
            }
        }
        int total = trips.Values.Sum();
        foreach (SupplierStat sup in suppliers.Values.Where(x => x.ItemId == item && x.StationSamples > 0))
        {
            // Share of slot-samples with every vessel out.
            double busy = (double)sup.AllShipsOut / sup.StationSamples;
            double fill = sup.FillSum / sup.StationSamples;
            trips.TryGetValue(sup.PlanetId, out int mine);
            // ShareOfStarvedPct is this planet's share of the trips into starved slots.
            advice.Planets.Add(new SupplierPlanet
            {
                PlanetId = sup.PlanetId,
                Stations = sup.Stations,
                FillPct = 100.0 * fill,
                AllShipsOutPct = 100.0 * busy,
                ShareOfStarvedPct = total == 0 ? 0.0 : 100.0 * mine / total,
                Saturated = busy >= SaturatedBusy && fill >= SaturatedFill,
            });
        }
        advice.Planets.Sort((a, b) => b.AllShipsOutPct.CompareTo(a.AllShipsOutPct));
        // True when more than half of the starved slots have TripTooLong as their most frequent
        // cause, ties going to the lower cause.
        advice.MostlyTripTooLong = starved.Count(s => Array.IndexOf(s.Cause, s.Cause.Max()) == (int)DryCause.TripTooLong) * 2 > starved.Count;
        return advice;
    }

    /// <summary>
    /// Makes one row per supplier planet and item seen this window from the window tallies and the
    /// game's cumulative production and traffic counters, then sets distance, carry estimate and
    /// advice on each row and sorts them.
    /// </summary>
    private static void BuildSupplyRows(IlsReport report, GameData data, double minutes)
    {
        FactoryProductionStat[] prodPool = data.statistics?.production?.factoryStatPool;
        AstroTrafficStat[] trafficPool = data.statistics?.traffic?.factoryTrafficPool;
        HashSet<long> seen = [];
        HashSet<int> shortItems = new(report.Shortages.Select(x => x.ItemId));
        List<(SupplyRow Row, SupplierStat Stat)> rows = [];
        foreach (SupplierStat sup in suppliers.Values)
        {
            if (sup.StationSamples == 0) continue;
            long key = (long)sup.PlanetId << 20 | (uint)sup.ItemId;
            seen.Add(key);
            PlanetFactory factory = GameMain.galaxy.PlanetById(sup.PlanetId)?.factory;
            long made = 0, used = 0, shipped = 0;
            float capacity = float.NaN;
            if (factory != null)
            {
                FactoryProductionStat ps = prodPool != null && factory.index < prodPool.Length ? prodPool[factory.index] : null;
                // Index 0 means the item has no entry in this factory's stats, which leaves made,
                // used and shipped at 0.
                int productIndex = ps?.productIndices != null && sup.ItemId < ps.productIndices.Length ? ps.productIndices[sup.ItemId] : 0;
                if (productIndex > 0 && ps.productPool[productIndex]?.total != null)
                {
                    // The same two counters that ReadProductionTotals sums as produced and
                    // consumed.
                    made = ps.productPool[productIndex].total[6];
                    used = ps.productPool[productIndex].total[13];
                    // A refProductSpeed not above 0 becomes NaN in the row.
                    capacity = ps.productPool[productIndex].refProductSpeed;
                }
                AstroTrafficStat ts = trafficPool != null && factory.index < trafficPool.Length ? trafficPool[factory.index] : null;
                int trafficIndex = ts?.itemIndices != null && sup.ItemId < ts.itemIndices.Length ? ts.itemIndices[sup.ItemId] : 0;
                if (trafficIndex > 0 && ts.trafficPool[trafficIndex]?.total != null)
                    shipped = ts.trafficPool[trafficIndex].total[13];
            }
            SupplyRow row = new()
            {
                PlanetId = sup.PlanetId,
                ItemId = sup.ItemId,
                SupplyIls = sup.Stations,
                FillPct = 100.0 * sup.FillSum / sup.StationSamples,
                AllShipsOutPct = 100.0 * sup.AllShipsOut / sup.StationSamples,
                ChargingPct = 100.0 * sup.Charging / sup.StationSamples,
                CapacityPerMin = capacity > 0 ? capacity : double.NaN,
            };
            // Rates need the previous report's totals for this key; on a supplier's first report
            // they are left unset.
            if (minutes > 0 && lastPlanetTotals.TryGetValue(key, out var last))
            {
                row.ProducedPerMin = (made - last.Item1) / minutes;
                row.UsedPerMin = (used - last.Item2) / minutes;
                row.ShippedPerMin = (shipped - last.Item3) / minutes;
                // Shipped per minute divided over the slot count from the latest sample.
                if (row.SupplyIls > 0) row.PerIlsPerMin = row.ShippedPerMin / row.SupplyIls;
            }
            // Totals are stored even on a first sighting, so the next report can diff against
            // them.
            lastPlanetTotals[key] = (made, used, shipped);
            rows.Add((row, sup));
            if (!report.Supply.TryGetValue(sup.ItemId, out List<SupplyRow> list)) report.Supply[sup.ItemId] = list = [];
            list.Add(row);
        }

        // Per item mean trip distance over all its suppliers, used for a supplier with no
        // inter-planet trips of its own.
        Dictionary<int, double> itemAvgLy = rows
            .Where(m => m.Stat.DistTrips > 0)
            .GroupBy(m => m.Stat.ItemId)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.Stat.DistLySum) / g.Sum(m => m.Stat.DistTrips));
        int carries = GameMain.history?.logisticShipCarries ?? 0;
        foreach (var (row, stat) in rows)
        {
            row.AvgLy = stat.DistTrips > 0 ? stat.DistLySum / stat.DistTrips
                : itemAvgLy.TryGetValue(stat.ItemId, out double ly) ? ly : double.NaN;
            EstimateCarry(row, stat, carries);
            Suggest(row, shortItems.Contains(stat.ItemId));
        }
        foreach (var byItem in rows.GroupBy(m => m.Stat.ItemId))
            ApplyItemNeed(byItem.Select(m => m.Row).ToList(), shortItems.Contains(byItem.Key));

        // Baselines for suppliers not seen this window are dropped, so one that returns starts
        // measuring afresh.
        foreach (long gone in lastPlanetTotals.Keys.Where(k => !seen.Contains(k)).ToList())
            lastPlanetTotals.Remove(gone);

        // Rows asking for the most extra stations come first, then by shipping rate with NaN
        // counted as 0.
        foreach (List<SupplyRow> list in report.Supply.Values)
            list.Sort((a, b) => b.SuggestedExtraIls != a.SuggestedExtraIls
                ? b.SuggestedExtraIls.CompareTo(a.SuggestedExtraIls)
                : (double.IsNaN(b.ShippedPerMin) ? 0.0 : b.ShippedPerMin).CompareTo(double.IsNaN(a.ShippedPerMin) ? 0.0 : a.ShippedPerMin));
    }

    /// <summary>What the planet could export, and how much its own ILS plus the vessels fetching from it can carry.</summary>
    private static void EstimateCarry(SupplyRow r, SupplierStat sup, int carries)
    {
        // Exportable rate is capacity when known, else measured production, less local use:
        // capacity 3000 and use 1200 give 1800/min.
        double make = !double.IsNaN(r.CapacityPerMin) ? r.CapacityPerMin : r.ProducedPerMin;
        double used = double.IsNaN(r.UsedPerMin) ? 0.0 : r.UsedPerMin;
        r.ExportPerMin = double.IsNaN(make) ? double.NaN : Math.Max(0.0, make - used);
        // Carrying capacity stays unset without samples, vessel load, distance or stations.
        if (samples <= 0 || carries <= 0 || double.IsNaN(r.AvgLy) || r.SupplyIls <= 0) return;
        // Own vessels available per sample are idle ones plus those on their own trips, times
        // vessel load and trips per minute. 600 idle and 300 own-trip samples over 60 samples give
        // 15 vessels; at 1000 per vessel and a 37.5 s trip that is 15*1000*60/37.5 = 24000/min.
        double own = Math.Max(0.0, (double)(sup.ShipsSum - sup.WorkSum + sup.OwnTrips) / samples) * carries * 60.0 / RoundTripSeconds(r.AvgLy);
        long trips = sup.OwnTrips + sup.FetchedTrips;
        // Vessels from other stations add the slice of the measured shipping rate that matches
        // their share of trips.
        double fetched = trips > 0 && !double.IsNaN(r.ShippedPerMin) ? Math.Max(0.0, r.ShippedPerMin) * sup.FetchedTrips / trips : 0.0;
        r.CarryPerMin = own + fetched;
        // The per-station figure counts own vessels only; Suggest divides the shortfall by it.
        r.CarryPerIlsPerMin = own / r.SupplyIls;
    }

    /// <summary>
    /// Sets Limit, Verdict and SuggestedExtraIls on a row from its export, carry and shipped rates.
    /// </summary>
    public static void Suggest(SupplyRow r, bool itemShort)
    {
        // A charging note is added to every verdict when idle vessels waited to charge in at least
        // a quarter of samples.
        string charging = r.ChargingPct >= 25.0
            ? L.T(string.Format(" Idle vessels wait to charge {0:0}% of the time: check the planet's power and these ILS' max charging power.", r.ChargingPct),
                  string.Format(" 空闲运输船 {0:0}% 的时间在等待充电：请检查该星球的电力和这些站的最大充电功率。", r.ChargingPct))
            : "";
        // Without both estimates the row stays Unknown.
        if (double.IsNaN(r.ExportPerMin) || double.IsNaN(r.CarryPerMin))
        {
            r.Limit = SupplyLimit.Unknown;
            r.Verdict = L.T("measuring (needs a game minute of shipping)", "测量中（需要一游戏分钟的运输数据）") + charging;
            return;
        }
        double canShip = Math.Min(r.ExportPerMin, r.CarryPerMin);
        // Share of the reachable rate in use: 12000 shipped of min(30000, 24000) gives 0.5.
        r.LoadShare = canShip > 0 && !double.IsNaN(r.ShippedPerMin) ? r.ShippedPerMin / canShip : double.NaN;
        // Vessels can already carry all the planet can export.
        if (r.CarryPerMin >= r.ExportPerMin)
        {
            r.Limit = SupplyLimit.Throughput;
            r.Verdict = L.T("Throughput maximized. More ILS won't help.", "运力已足够运出全部产能。增加站点无济于事。") + charging;
            return;
        }
        r.Limit = SupplyLimit.Ils;
        if (double.IsNaN(r.CarryPerIlsPerMin) || r.CarryPerIlsPerMin <= 0)
        {
            r.SuggestedExtraIls = 1;
            r.Verdict = L.T("It can make more than its ILS can carry: more ILS would help.", "产能超过站点运力：增加站点会有帮助。") + charging;
            return;
        }
        double missing = r.ExportPerMin - r.CarryPerMin;
        // Stations needed for the shortfall, rounded up and kept within 1..MaxSuggestedIls: export
        // 30000, carry 24000 and 8000 per station give ceil(6000/8000) = 1.
        int extra = Math.Max(1, Math.Min(MaxSuggestedIls, (int)Math.Ceiling(missing / r.CarryPerIlsPerMin)));
        string capped = extra == MaxSuggestedIls
            ? L.T(string.Format(" (capped at {0})", MaxSuggestedIls), string.Format("（上限 {0}）", MaxSuggestedIls))
            : "";
        double usedPct = double.IsNaN(r.LoadShare) ? 0.0 : 100.0 * r.LoadShare;
        // The count is stored only when at least NearLimitPct is already used; otherwise the
        // verdict just mentions it.
        if (usedPct >= NearLimitPct)
        {
            r.SuggestedExtraIls = extra;
            r.Verdict = L.T(string.Format("Near its ILS limit ({0:0}% used). +{1} ILS{2} would let it ship all {3}/min.", usedPct, extra, capped, Num(r.ExportPerMin)),
                            string.Format("接近站点运力上限（已用 {0:0}%）。+{1} 个站{2} 即可运出全部 {3}/分钟。", usedPct, extra, capped, Num(r.ExportPerMin))) + charging;
            return;
        }
        r.Verdict = L.T(string.Format("OK now ({0:0}% of what its ILS can carry). It can make more than its ILS can carry: if demand grows past that, about {1} more ILS{2} would let it ship all {3}/min.", usedPct, extra, capped, Num(r.ExportPerMin)),
                        string.Format("目前正常（已用站点运力的 {0:0}%）。产能超过站点运力：若需求增长超过运力，约再增加 {1} 个站{2} 即可运出全部 {3}/分钟。", usedPct, extra, capped, Num(r.ExportPerMin))) + charging;
    }

    /// <summary>Withdraw "more ILS" advice for an item nobody is short of while its suppliers together use little of what they can carry.</summary>
    public static void ApplyItemNeed(List<SupplyRow> rows, bool itemShort)
    {
        // Short items and items with no suggestion keep their advice.
        if (itemShort || !rows.Any(r => r.SuggestedExtraIls > 0)) return;
        // Only rows with both figures count: carry 50000 and shipped 20000 give 40%, under
        // NearLimitPct, so every suggestion for the item is withdrawn.
        List<SupplyRow> measured = rows.Where(r => !double.IsNaN(r.CarryPerMin) && !double.IsNaN(r.ShippedPerMin)).ToList();
        double carry = measured.Sum(r => r.CarryPerMin);
        double shipped = measured.Sum(r => r.ShippedPerMin);
        double usedPct = carry > 0 ? 100.0 * shipped / carry : 0.0;
        if (usedPct >= NearLimitPct) return;
        foreach (SupplyRow row in rows.Where(r => r.SuggestedExtraIls > 0))
        {
            double rowPct = double.IsNaN(row.LoadShare) ? 0.0 : 100.0 * row.LoadShare;
            // Limit stays as Suggest set it; only the count and verdict change.
            row.SuggestedExtraIls = 0;
            row.Verdict = L.T(string.Format("Near its ILS limit ({0:0}% used), but nothing is short and all suppliers together ship only {1:0}% of what their ILS can carry: more ILS here won't help now.", rowPct, usedPct),
                              string.Format("接近站点运力上限（已用 {0:0}%），但没有短缺，且所有供应星球合计只用了站点运力的 {1:0}%：目前在此增加站点无济于事。", rowPct, usedPct));
        }
    }

    /// <summary>
    /// Compact number: 1234567 gives 1.23M, 12345 gives 12.3k, 9876 gives 9,876 and NaN a dash.
    /// </summary>
    private static string Num(double v)
    {
        if (double.IsNaN(v)) return "-";
        if (v >= 1_000_000) return (v / 1_000_000).ToString("0.##", CultureInfo.InvariantCulture) + "M";
        if (v >= 10_000) return (v / 1000).ToString("0.#", CultureInfo.InvariantCulture) + "k";
        return v.ToString("N0", CultureInfo.InvariantCulture);
    }

    /// <summary>Ask the game to compute production capacity for these planets.</summary>
    public static void RequestCapacity(IEnumerable<int> planetIds)
    {
        // Without a calculator nothing is queued.
        ProductionExtraInfoCalculator calculator = GameMain.data?.statistics?.production?.extraInfoCalculator;
        if (calculator == null) return;
        foreach (int id in planetIds)
        {
            PlanetFactory factory = GameMain.galaxy?.PlanetById(id)?.factory;
            // Factories are passed by index; planets without a loaded factory are skipped.
            if (factory != null) calculator.AddFactory(factory.index);
        }
    }

    /// <summary>
    /// Sums two cumulative counters per item (index 6 into produced, 13 into consumed) over all
    /// factories, adding to whatever the dictionaries already hold.
    /// </summary>
    private static void ReadProductionTotals(Dictionary<int, long> produced, Dictionary<int, long> consumed)
    {
        FactoryProductionStat[] pool = GameMain.data.statistics?.production?.factoryStatPool;
        if (pool == null) return;
        int factoryCount = GameMain.data.factoryCount;
        for (int i = 0; i < factoryCount && i < pool.Length; i++)
        {
            FactoryProductionStat stat = pool[i];
            if (stat?.productPool == null) continue;
            for (int j = 1; j < stat.productCursor && j < stat.productPool.Length; j++)
            {
                ProductStat product = stat.productPool[j];
                // Entries too short for index 13 are skipped.
                if (product?.total == null || product.total.Length < 14) continue;
                produced.TryGetValue(product.itemId, out long made);
                produced[product.itemId] = made + product.total[6];
                consumed.TryGetValue(product.itemId, out long used);
                consumed[product.itemId] = used + product.total[13];
            }
        }
    }

    /// <summary>
    /// Per-minute change since the baseline; an item missing now counts as 0, but one missing from
    /// the baseline gives NaN.
    /// </summary>
    private static double Rate(Dictionary<int, long> now, Dictionary<int, long> before, int id, double minutes)
    {
        now.TryGetValue(id, out long current);
        if (!before.TryGetValue(id, out long previous)) return double.NaN;
        return (current - previous) / minutes;
    }

    /// <summary>
    /// Distance between two astro objects' universe positions divided by a fixed divisor, giving
    /// the unit the report calls ly; ids outside astrosData give NaN.
    /// </summary>
    public static double Ly(GalaxyData galaxy, int a, int b)
    {
        AstroData[] astros = galaxy.astrosData;
        if (a <= 0 || b <= 0 || a >= astros.Length || b >= astros.Length) return double.NaN;
        return (astros[a].uPos - astros[b].uPos).magnitude / 2_400_000.0;
    }

    public static string PlanetName(int id)
    {
        return GameMain.galaxy?.PlanetById(id)?.displayName ?? "planet " + id;
    }

    public static string ItemName(int id)
    {
        try { return LDB.items.Select(id)?.name ?? "item " + id; }
        catch { return "item " + id; }
    }

    public static double RoundTripSeconds(double ly)
    {
        // Upgraded speeds from history are used when enabled and both positive; an error while
        // reading them keeps the reference speeds.
        double sail = RefSailSpeed, warp = RefWarpSpeed;
        if (UseCurrentVesselSpeed)
            try {
                GameHistoryData h = GameMain.history;
                if (h != null && h.logisticShipSailSpeedModified > 0 && h.logisticShipWarpSpeedModified > 0)
                { sail = h.logisticShipSailSpeedModified; warp = h.logisticShipWarpSpeedModified; }
            } catch { }
        return RoundTripSeconds(ly, sail, warp);
    }
    public static double RoundTripSeconds(double ly, double sailSpeed, double warpSpeed)
    {
        // Negative distances count as 0, and non-positive or NaN speeds fall back to the reference
        // ones. Doubling warp halves the per-ly part: 10 ly at reference speeds is 37.5 s, with
        // double warp 32 s.
        ly = Math.Max(0.0, ly);
        if (!(sailSpeed > 0) || !(warpSpeed > 0)) { sailSpeed = RefSailSpeed; warpSpeed = RefWarpSpeed; }
        return FixedS + RefScaledS * RefSailSpeed / sailSpeed + RefPerLyS * ly * RefWarpSpeed / warpSpeed;
    }

    private static bool SameStar(int planetA, int planetB)
    {
        // Planets whose ids share the same quotient by 100 are treated as one star system.
        return planetA / 100 == planetB / 100;
    }

    /// <summary>Busy consumers whose vessels fly far while a closer supplier with spare capacity has no route to them.</summary>
    private static void BuildRouteReview(IlsReport report, GalaxyData galaxy, GalacticTransport gt)
    {
        // Samples are needed to turn trip counts into vessels in flight.
        if (samples <= 0) return;
        // Sums each consumer planet's in-flight samples per source planet over all its demand
        // slots for an item, starved or not.
        Dictionary<(int Consumer, int Item), Dictionary<int, int>> trips = [];
        foreach (SlotStat s in slots.Values)
        {
            if (s.Sources == null) continue;
            if (!trips.TryGetValue((s.PlanetId, s.ItemId), out var bySource)) trips[(s.PlanetId, s.ItemId)] = bySource = [];
            foreach (var kv in s.Sources)
            {
                bySource.TryGetValue(kv.Key, out int n);
                bySource[kv.Key] = n + kv.Value;
            }
        }
        var supplyPlanets = ReadSupplyPlanets(gt, new HashSet<int>(trips.Keys.Select(k => k.Item)));
        var enabledRoutes = EnabledPlanetRoutes(gt);
        HashSet<(int, int, int)> seen = [];
        foreach (var entry in trips)
        {
            int consumer = entry.Key.Consumer;
            int item = entry.Key.Item;
            int total = entry.Value.Values.Sum();
            // Average vessels on this planet's legs for the item: 90 samples over 60 gives 1.5.
            double inFlight = (double)total / samples;
            if (inFlight < MinShipsInFlight || !supplyPlanets.TryGetValue(item, out var byPlanet)) continue;
            double currentLy = entry.Value.Sum(e => e.Value * Ly(galaxy, consumer, e.Key)) / total;
            // Share of those trips that come from other star systems.
            double otherStarShare = (double)entry.Value.Where(e => !SameStar(consumer, e.Key)).Sum(e => e.Value) / total;
            SupplyPlanet best = null;
            double bestLy = double.MaxValue;
            // Keeps the nearest eligible candidate; anything not closer than the one already
            // chosen is skipped first.
            foreach (SupplyPlanet candidate in byPlanet.Values)
            {
                if (candidate.PlanetId == consumer || IlsActions.Dismissed.Contains(IlsActions.DismissKey(consumer, item, candidate.PlanetId))) continue;
                double ly = Ly(galaxy, consumer, candidate.PlanetId);
                if (double.IsNaN(ly) || ly >= bestLy) continue;
                // Shorter means at least 2 ly and 25% closer: from 10 ly a candidate needs 7.5 ly
                // or less, from 4 ly it needs 2 ly or less.
                bool shorter = ly <= currentLy - MinGainLy && ly <= currentLy * (1 - MinGainShare);
                // A same-star candidate also qualifies without that gain when at least half the
                // trips come from other stars.
                bool sameStar = SameStar(consumer, candidate.PlanetId) && otherStarShare >= 0.5;
                if (!shorter && !sameStar) continue;
                // The candidate must have stock to give, spare vessels and no existing route for
                // this item to the consumer.
                if ((candidate.Shippable > 0 || candidate.Max > 0 && (double)candidate.Count / candidate.Max >= CandidateMinFill)
                    && HasHeadroom(candidate.PlanetId, item)
                    && !IlsActions.RouteExists(gt, consumer, candidate.PlanetId, item))
                {
                    best = candidate;
                    bestLy = ly;
                }
            }
            if (best == null) continue;

            // Hold count per consumer and item; the third element is fixed at 0.
            var key = (consumer, item, 0);
            seen.Add(key);
            routeHeld.TryGetValue(key, out int held);
            held++;
            routeHeld[key] = held;
            // ShipsFreed scales vessels in flight by the time saved: 1.5 vessels, 37.5 s now and
            // 28.7 s for 2 ly give 1.5*(1-28.7/37.5), about 0.35.
            double nowTrip = RoundTripSeconds(currentLy);
            double newTrip = RoundTripSeconds(bestLy);
            // Trips per hour at the current distance: 1.5/37.5*3600 = 144; for a same-star
            // candidate the other-star share of these becomes WarpersPerHour.
            double tripsPerHour = inFlight / nowTrip * 3600.0;
            suppliers.TryGetValue((long)best.PlanetId << 20 | (uint)item, out SupplierStat stat);
            RouteSuggestion suggestion = new()
            {
                ConsumerPlanet = consumer,
                ItemId = item,
                CurrentLy = currentLy,
                Candidate = best.PlanetId,
                CandidateLy = bestLy,
                CandidateStations = best.Stations,
                CandidateFillPct = best.Max == 0 ? 0.0 : 100.0 * best.Count / best.Max,
                CandidateBusyPct = stat == null || stat.StationSamples == 0 ? 0.0 : 100.0 * (stat.AllShipsOut + stat.Charging) / stat.StationSamples,
                CandidateSameStar = SameStar(consumer, best.PlanetId),
                CurrentMostlyOtherStars = otherStarShare >= 0.5,
                ShipsInFlight = inFlight,
                ShipsFreed = inFlight * (1.0 - newTrip / nowTrip),
                WarpersPerHour = SameStar(consumer, best.PlanetId) ? tripsPerHour * otherStarShare : 0.0,
                HeldWindows = held,
                Ready = held >= RouteReviewHoldWindows,
            };
            foreach (var source in entry.Value.OrderByDescending(e => e.Value).Take(4))
                suggestion.Sources.Add(new SourceShare { PlanetId = source.Key, Ly = Ly(galaxy, consumer, source.Key), SharePct = 100.0 * source.Value / total });
            if (enabledRoutes.TryGetValue((consumer, item), out List<int> routed))
                suggestion.FartherRoutes.AddRange(routed.Where(p => Ly(galaxy, consumer, p) > bestLy + 0.01));
            report.RouteSuggestions.Add(suggestion);
        }
        // Suggestions that didn't recur in this report lose their hold count.
        foreach (var gone in routeHeld.Keys.Where(k => !seen.Contains(k)).ToList())
            routeHeld.Remove(gone);
        report.RouteSuggestions.Sort((a, b) => b.ShipsFreed.CompareTo(a.ShipsFreed));
        BuildStaleRoutes(report, gt);
    }

    private static bool HasHeadroom(int planet, int item)
    {
        // Headroom means all-out plus charging slot-samples under half of all slot-samples; a
        // planet without stats has none.
        if (!suppliers.TryGetValue((long)planet << 20 | (uint)item, out SupplierStat sup) || sup.StationSamples == 0) return false;
        return (double)(sup.AllShipsOut + sup.Charging) / sup.StationSamples < CandidateMaxBusy;
    }

    /// <summary>Enabled planet-to-planet routes, by (planet, item) to the planets at the other end.</summary>
    private static Dictionary<(int, int), List<int>> EnabledPlanetRoutes(GalacticTransport gt)
    {
        Dictionary<(int, int), List<int>> routes = [];
        // Without a route dictionary the map is empty.
        if (gt.astro2astroRoutes == null) return routes;
        foreach (var kv in gt.astro2astroRoutes)
        {
            if (kv.Value == null || !kv.Value.enable) continue;
            // Route key as read here: low 22 bits one end, next 22 bits the other end, the rest
            // the item.
            int a = (int)(kv.Key & 0x3FFFFF);
            int b = (int)(kv.Key >> 22 & 0x3FFFFF);
            int item = (int)(kv.Key >> 44);
            // Ends whose id is a multiple of 100 are left out.
            if (a % 100 == 0 || b % 100 == 0) continue;
            // Listed under both ends so either planet can be looked up.
            Add(routes, (a, item), b);
            Add(routes, (b, item), a);
        }
        return routes;

        static void Add(Dictionary<(int, int), List<int>> map, (int, int) key, int other)
        {
            if (!map.TryGetValue(key, out List<int> list)) map[key] = list = [];
            list.Add(other);
        }
    }

    // Read-only: enabled routes that no longer move anything. The player is told; nothing is changed.
    private static void BuildStaleRoutes(IlsReport report, GalacticTransport gt)
    {
        if (gt.astro2astroRoutes == null) return;
        // Which planets currently have a remote supply or demand slot for each item, from stellar
        // stations.
        HashSet<(int, int)> supplies = [];
        HashSet<(int, int)> demands = [];
        StationComponent[] pool = gt.stationPool;
        for (int gid = 1; gid < gt.stationCursor && gid < pool.Length; gid++)
        {
            StationComponent st = pool[gid];
            if (st == null || st.gid != gid || !st.isStellar || st.isCollector || st.storage == null) continue;
            foreach (StationStore store in st.storage)
            {
                if (store.itemId <= 0) continue;
                if (store.remoteLogic == ELogisticStorage.Supply) supplies.Add((st.planetId, store.itemId));
                else if (store.remoteLogic == ELogisticStorage.Demand) demands.Add((st.planetId, store.itemId));
            }
        }
        HashSet<(int, int, int)> stillStale = [];
        foreach (var route in gt.astro2astroRoutes)
        {
            if (route.Value == null || !route.Value.enable) continue;
            int a = (int)(route.Key & 0x3FFFFF);
            int b = (int)(route.Key >> 22 & 0x3FFFFF);
            int item = (int)(route.Key >> 44);
            // A planet counts as empty when its supplier stats this window averaged under 2% fill;
            // a planet without stats is not empty.
            bool Empty(int planet) =>
                suppliers.TryGetValue((long)planet << 20 | (uint)item, out SupplierStat sup)
                && sup.StationSamples > 0 && sup.FillSum / sup.StationSamples < 0.02;
            if (a % 100 == 0 || b % 100 == 0 || item <= 0) continue;
            bool aSupplies = supplies.Contains((a, item));
            bool bSupplies = supplies.Contains((b, item));
            bool aDemands = demands.Contains((a, item));
            bool bDemands = demands.Contains((b, item));
            string reason = null;
            // Reasons are checked in order and the first wins: no supplier at either end, no
            // demand at either end, then every supplying end sat empty.
            if (!aSupplies && !bSupplies)
                reason = L.T("neither planet supplies it any more", "两个星球都不再供应该物品");
            else if (!aDemands && !bDemands)
                reason = L.T("neither planet asks for it any more", "两个星球都不再需求该物品");
            else if ((!aSupplies || Empty(a)) && (!bSupplies || Empty(b)))
                reason = L.T("its supply stayed empty all window (mined out?)", "其供应整个周期都是空的（已采空？）");
            if (reason == null) continue;
            // Hold count per stale route; it is removed when the route stops being stale.
            var key = (a, b, item);
            stillStale.Add(key);
            staleHeld.TryGetValue(key, out int held);
            staleHeld[key] = held = held + 1;
            // Ours is set from IlsActions.IsOurComment on the route's comment.
            report.StaleRoutes.Add(new StaleRoute
            {
                AstroA = a,
                AstroB = b,
                ItemId = item,
                Reason = reason,
                Ours = IlsActions.IsOurComment(route.Value.comment),
                HeldWindows = held,
                Ready = held >= RouteReviewHoldWindows,
            });
        }
        foreach (var gone in staleHeld.Keys.Where(k => !stillStale.Contains(k)).ToList())
            staleHeld.Remove(gone);
    }
}
