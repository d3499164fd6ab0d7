/*
 * Gathers per-second samples of interstellar station state across frames and turns each window of
 * them into an IlsReport on a worker thread. Tick drives the cycle. A sample runs three passes
 * over the station pool, split across frames by a time budget: supply slots first, then demand
 * slots, which read the supply just gathered, then working vessels, whose cargo is attributed to
 * slots from the demand pass. Once a window's worth of ticks has passed, BuildReport runs on a
 * task, and Tick later publishes its result and starts a new window. The static dictionaries are
 * the shared state: sampling writes them on the game thread, and the report reads them while Tick
 * does no sampling. Suggest, ApplyItemNeed, Reapply and ApplyCollectorsOffMarks rework a finished
 * report after the player's marks change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Logging;
using UnityEngine;

namespace RouteOptimizer
{
    /// <summary>
    /// Samples the interstellar stations once per second of game time: which demand slots run dry and why,
    /// how full the supplying planets are and how busy their vessels are, and where the cargo comes from.
    /// Once per window it builds an <see cref="IlsReport"/> with shortages, supplier rows, ILS suggestions
    /// and route reviews. Sampling is spread over frames; the report is built on a worker thread.
    ///
    /// A slot is <b>starved</b> when at least a tenth of its samples found it dry. A supplier planet is
    /// <b>saturated</b> when its vessels are mostly all out and its stock is mostly full.
    /// </summary>
    public static class IlsCensus
    {
        /// <summary>
        /// Sixty ticks is the spacing Tick keeps between completed samples. With the 3600 ticks the
        /// code counts per game minute, this is one second.
        /// </summary>
        public const int SampleTicks = 60;
        /// <summary>
        /// Share of a slot's samples that must find it dry for the slot to count as starved. With
        /// 60 samples, 6 dry ones are enough.
        /// </summary>
        const double StarvedShare = 0.1;
        /// <summary>
        /// Cap on the source planets and on the supply options listed per starved planet and item.
        /// </summary>
        const int MaxOptions = 5;
        /// <summary>
        /// A supply planet with no shippable slot is still offered as an option when its summed
        /// stock is at least half of its summed slot maximum.
        /// </summary>
        const double MinOptionFill = 0.5;
        /// <summary>
        /// A supplier is saturated only when both hold over the window: all vessels out in at least
        /// half of its vessel-station samples, and an average fill of at least 80%.
        /// </summary>
        const double SaturatedBusy = 0.5;
        const double SaturatedFill = 0.8;
        /// <summary>
        /// SuggestCore suggests extra ILS only at or above this share of what the ILS can carry.
        /// ApplyItemNeed withdraws suggestions when all suppliers of an item together stay below
        /// it.
        /// </summary>
        public const double NearLimitPct = 75.0;

        // Route review: a candidate must be clearly closer, and not busy or empty itself.
        const double MinGainLy = 2.0;
        /// <summary>
        /// Both gains must hold together. From a current average of 10 ly a candidate must be at
        /// most 7.5 ly away (25% less); from 4 ly it must be at most 2 ly away (2 ly less).
        /// </summary>
        const double MinGainShare = 0.25;
        /// <summary>
        /// A consumer and item is reviewed only when, on average, at least half a vessel per sample
        /// was seen carrying the item there.
        /// </summary>
        const double MinShipsInFlight = 0.5;
        /// <summary>
        /// A candidate must stay below this share of vessel-station samples with all vessels out or
        /// waiting to charge (see HasHeadroom).
        /// </summary>
        const double CandidateMaxBusy = 0.5;
        /// <summary>
        /// Instead of having a shippable slot, a candidate may qualify when its summed stock is at
        /// least half of its summed slot maximum.
        /// </summary>
        const double CandidateMinFill = 0.5;

        // Reference vessel speeds and round-trip model.
        public const double RefSailSpeed = 25500.0;
        /// <summary>
        /// RoundTripSeconds adds FixedS, RefScaledS scaled by RefSailSpeed over the sail speed, and
        /// RefPerLyS per light year scaled by RefWarpSpeed over the warp speed. At the reference
        /// speeds this is 22 + 4.5 + 1.1 × ly seconds.
        /// </summary>
        public const double RefWarpSpeed = 5100000.0;
        const double FixedS = 22.0;
        const double RefScaledS = 4.5;
        const double RefPerLyS = 1.1;

        /// <summary>
        /// When false, Tick does nothing, and samples already gathered are kept.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>Game ticks per report window.</summary>
        public static int WindowTicks = 3600;

        /// <summary>Time budget per frame for sampling, in milliseconds.</summary>
        public static double FrameBudgetMs = 0.25;

        /// <summary>Windows a route suggestion or stale route must hold before it counts as ready.</summary>
        public static int RouteReviewHoldWindows = 15;

        /// <summary>Use the researched vessel speeds for round trips instead of the reference ones.</summary>
        public static bool UseCurrentVesselSpeed = true;

        /// <summary>
        /// Demand slots counted this window. The key is the station gid shifted left by four, with
        /// the slot index in the low bits. NewWindow clears it.
        /// </summary>
        static readonly Dictionary<long, SlotStat> slots = new Dictionary<long, SlotStat>();
        /// <summary>
        /// Interstellar supply per (planet, item). The key is the planet id shifted left by 20,
        /// with the item id in the low bits. Its sums run over the window, and NewWindow clears it.
        /// </summary>
        static readonly Dictionary<long, SupplierStat> suppliers = new Dictionary<long, SupplierStat>();
        /// <summary>
        /// Supplier keys already met in the current sample, so the per-sample station and collector
        /// counts are reset once per sample and then counted up.
        /// </summary>
        static readonly HashSet<long> seenThisSample = new HashSet<long>();

        /// <summary>Game minutes a newly seen demand slot is left out of the census.</summary>
        public static float NewSlotGraceMinutes = 10f;

        // (gid<<4|slot, item) of a demand slot -> (first sample, last sample).
        static readonly Dictionary<(long, int), (long First, long Last)> slotAge = new Dictionary<(long, int), (long, long)>();

        // true until the first demand pass has finished: slots seen then count as old.
        static bool firstSample = true;
        /// <summary>
        /// Count of demand slots still in their grace period, from the last completed demand pass.
        /// It is copied into each report.
        /// </summary>
        static int youngSlots;

        // (planet, item) -> slots left out because their collectors are off on purpose, from the last sample.
        static Dictionary<(int Planet, int Item), int> hiddenCollectorsOff = new Dictionary<(int, int), int>();

        /// <summary>
        /// Per-window cache of MaxSlotFor by station gid. NewWindow clears it, so researched
        /// storage upgrades show up in the next window.
        /// </summary>
        static readonly Dictionary<int, int> slotCap = new Dictionary<int, int>();

        // itemId -> shippable supply slots, and those of them on collectors, from the last sample.
        static Dictionary<int, SupplyAgg> supply = new Dictionary<int, SupplyAgg>();
        /// <summary>
        /// Cumulative produced and consumed totals per item at the last report, the baselines for
        /// the per-minute rates in BuildReport.
        /// </summary>
        static readonly Dictionary<int, long> lastProduced = new Dictionary<int, long>();
        static readonly Dictionary<int, long> lastConsumed = new Dictionary<int, long>();
        /// <summary>
        /// Ticks of the last completed sample, of the current window's start and of the production
        /// baselines. -1 means not set since the last Reset.
        /// </summary>
        static long lastSampleTick = -1, windowStartTick = -1, lastReportTick = -1;

        /// <summary>Cumulative produced / used / shipped per (planet, item) at the last report.</summary>
        static readonly Dictionary<long, (long Produced, long Used, long Shipped)> lastPlanetTotals
            = new Dictionary<long, (long, long, long)>();

        // (consumer, item, 0) -> windows a route suggestion has held; (astroA, astroB, item) -> windows a route stayed stale.
        static readonly Dictionary<(int, int, int), int> routeHeld = new Dictionary<(int, int, int), int>();
        static readonly Dictionary<(int, int, int), int> staleHeld = new Dictionary<(int, int, int), int>();

        /// <summary>
        /// Completed samples in the current window, the divisor that turns summed vessel counts
        /// into per-sample averages.
        /// </summary>
        static int samples;
        /// <summary>
        /// Set when an exception escapes Tick. The census then stays stopped until Reset.
        /// </summary>
        static bool failed;
        /// <summary>
        /// The background report in progress, the tick it was started for, and how many reports in
        /// a row have failed.
        /// </summary>
        static Task<IlsReport> reportTask;
        static long reportTick;
        static int reportRetries;

        /// <summary>Most recent shortage report; <c>null</c> until the first window has elapsed.</summary>
        public static IlsReport Latest { get; private set; }
        /// <summary>Raised once per completed report window, on the game thread.</summary>
        public static event Action<IlsReport> ReportReady;

        /// <summary>Clears everything, e.g. for a new game.</summary>
        public static void Reset()
        {
            // A report still being built is waited for first, so it no longer reads the data
            // cleared here or writes its baselines over those of the next game.
            if (reportTask != null) Task.WaitAny(reportTask);
            // Everything the passes and the route review remember is dropped, including the pass
            // state, so the next Tick starts a fresh window and re-reads the production baselines.
            slots.Clear();
            suppliers.Clear();
            slotCap.Clear();
            supply = new Dictionary<int, SupplyAgg>();
            lastProduced.Clear();
            lastConsumed.Clear();
            lastPlanetTotals.Clear();
            routeHeld.Clear();
            staleHeld.Clear();
            slotAge.Clear();
            firstSample = true;
            youngSlots = 0;
            hiddenCollectorsOff = new Dictionary<(int, int), int>();
            lastSampleTick = lastReportTick = windowStartTick = -1;
            samples = 0;
            failed = false;
            Latest = null;
            pass = 0;
            reportTask = null;
            reportRetries = 0;
            // MaxCounter keeps its own state and is reset together with the census.
            MaxCounter.Reset();
        }

        /// <summary>Advances sampling by one frame and publishes a report once per window.</summary>
        public static void Tick()
        {
            if (!Enabled || failed)
            {
                return;
            }
            var data = GameMain.data;
            // Nothing is sampled without a loaded galaxy and station pool, or while the game is
            // paused or not running. A pending report task is then left alone until play resumes.
            if (data?.galacticTransport?.stationPool == null || GameMain.galaxy == null
                || !GameMain.isRunning || GameMain.isPaused)
            {
                return;
            }
            long tick = GameMain.gameTick;
            if (tick < lastSampleTick)
            {
                Reset(); // time went backwards: a different game
            }
            try
            {
                // The capacity counter is stepped on every running frame, also while a report is
                // being built and between samples.
                MaxCounter.Step(data);
                // While a report task exists, no sampling happens, so the worker reads slots,
                // suppliers and the other sample data without Tick changing them.
                if (reportTask != null)
                {
                    if (!reportTask.IsCompleted)
                    {
                        return;
                    }
                    var task = reportTask;
                    reportTask = null;
                    // IsFaulted is checked first, so Result is only read from a task that did not
                    // fault. A dropped report keeps the window's data, so the next completed
                    // sample starts another attempt over the longer window.
                    if (task.IsFaulted || task.Result == null)
                    {
                        // A failed report is dropped; after three failures in a row the census stops.
                        if (++reportRetries > 3)
                        {
                            throw task.Exception?.GetBaseException()
                                ?? new Exception("report failed");
                        }
                        return;
                    }
                    // NewWindow runs only after a successful report, with the tick that report was
                    // started for, so the next window begins where this one ended.
                    reportRetries = 0;
                    Latest = task.Result;
                    NewWindow(reportTick);
                    ReportReady?.Invoke(task.Result);
                    return;
                }
                if (pass == 0)
                {
                    // A new sample starts no sooner than SampleTicks ticks after the previous one
                    // completed. A sample already spread over several frames continues regardless
                    // of this gap.
                    if (lastSampleTick >= 0 && tick - lastSampleTick < SampleTicks)
                    {
                        return;
                    }
                    // On the first sample after a Reset, the window starts here, and the
                    // production totals read now become the baselines for the first report's
                    // rates.
                    if (windowStartTick < 0)
                    {
                        windowStartTick = tick;
                        ReadProductionTotals(lastProduced, lastConsumed);
                        lastReportTick = tick;
                    }
                    BeginSample();
                }
                if (!StepSample(data))
                {
                    return; // time budget spent; continue next tick
                }
                // lastSampleTick records the tick the sample finished, not the tick it began.
                lastSampleTick = tick;
                // Example: a window started at tick 1000, with 3600 ticks per window, is reported
                // by the first sample that finishes at or after tick 4600.
                if (tick - windowStartTick >= WindowTicks)
                {
                    reportTick = tick;
                    // reportTick is captured before the task starts, and it is not written again
                    // until the task is collected.
                    reportTask = Task.Run(() => BuildReport(data, reportTick));
                }
            }
            catch (Exception e)
            {
                // Any exception, including a fourth failed report in a row, stops the census until
                // Reset.
                failed = true;
                Plugin.Log?.LogError("ILS monitor stopped after an error: " + e);
            }
        }

        /// <summary>
        /// Starts a new window at the given tick. Slot ages last seen before the window that just
        /// ended are dropped, so a slot gone for a whole window gets a new grace period when it
        /// returns. Per-window stats are cleared, while supply, the production and planet baselines
        /// and the hold counters are kept.
        /// </summary>
        static void NewWindow(long tick)
        {
            // windowStartTick still holds the start of the finished window here; it moves to tick
            // only at the end of this method.
            foreach (var k in slotAge.Where(kv => kv.Value.Last < windowStartTick).Select(kv => kv.Key).ToList())
            {
                slotAge.Remove(k);
            }
            slots.Clear();
            suppliers.Clear();
            slotCap.Clear();
            samples = 0;
            windowStartTick = tick;
        }

        // --- sampling (main thread, time-budgeted) ------------------------------

        const int MaxSuggestedIls = 20;

        /// <summary>
        /// Built by the supply pass and swapped into supply when that pass ends, so the demand pass
        /// of the same sample reads complete supply counts.
        /// </summary>
        static Dictionary<int, SupplyAgg> newSupply;
        /// <summary>
        /// Demand-pass counts, published into youngSlots and hiddenCollectorsOff only when the pass
        /// finishes.
        /// </summary>
        static int youngSlotsNow;
        static Dictionary<(int, int), int> hiddenNow;
        /// <summary>
        /// Items per vessel, read once per sample in BeginSample. It is used for minLoad and for
        /// the room check on dry slots.
        /// </summary>
        static int shipCarries;
        /// <summary>
        /// pass 0 means no sample is in progress; 1, 2 and 3 are the supply, demand and shipment
        /// passes. cursor is the next station gid, and each pass starts at 1.
        /// </summary>
        static int pass, cursor;

        static void BeginSample()
        {
            shipCarries = GameMain.history.logisticShipCarries;
            newSupply = new Dictionary<int, SupplyAgg>();
            seenThisSample.Clear();
            youngSlotsNow = 0;
            hiddenNow = new Dictionary<(int, int), int>();
            pass = 1;
            cursor = 1;
        }

        /// <returns>true when the sample is complete.</returns>
        static bool StepSample(GameData data)
        {
            // Runs the passes from where the last frame stopped until the sample completes or the
            // frame's budget is spent. Example: 0.25 ms with a 10 MHz Stopwatch frequency is a
            // budget of 2500 timestamp units.
            var gt = data.galacticTransport;
            var pool = gt.stationPool;
            // The budget is measured in Stopwatch ticks, so it is derived from the Stopwatch frequency.
            long budget = (long)(FrameBudgetMs * Stopwatch.Frequency / 1000.0);
            long start = Stopwatch.GetTimestamp();
            int n = 0;
            while (pass != 0)
            {
                // A pass ends at the game's station cursor, bounded by the pool length.
                int cap = Math.Min(gt.stationCursor, pool.Length);
                if (cursor >= cap)
                {
                    // Each pass publishes its results before the next one starts: supply for the
                    // demand pass, and the demand-pass counts for reports. The sample only counts
                    // once the shipment pass is done.
                    if (pass == 1)
                    {
                        supply = newSupply;
                        pass = 2;
                    }
                    else if (pass == 2)
                    {
                        youngSlots = youngSlotsNow;
                        hiddenCollectorsOff = hiddenNow;
                        // From now on, newly seen demand slots start a grace period instead of
                        // counting as old.
                        firstSample = false;
                        pass = 3;
                    }
                    else
                    {
                        samples++;
                        pass = 0;
                        return true;
                    }
                    cursor = 1;
                    continue;
                }
                int g = cursor++;
                var sc = pool[g];
                if (pass == 1)
                {
                    SupplyStation(g, sc);
                }
                else if (pass == 2)
                {
                    DemandStation(g, sc);
                }
                else
                {
                    ShipmentStation(g, sc, pool);
                }
                // The clock is read only every 32 stations, so a frame can run up to 31 stations
                // past its budget. The cursor already points at the next station, so the next
                // frame resumes there.
                if ((++n & 31) == 0 && Stopwatch.GetTimestamp() - start > budget)
                {
                    return false; // budget exceeded, resume next tick
                }
            }
            return false;
        }

        /// <summary>
        /// Adds one station's interstellar supply slots to this sample. Per item it counts the
        /// slots that could ship now, which feed the dry causes. For interstellar stations it also
        /// records, per (planet, item), the stock fill and vessel state that the report and the
        /// route review average over the window.
        /// </summary>
        static void SupplyStation(int gid, StationComponent sc)
        {
            // Entries whose gid does not match their pool index are skipped, as in every pass.
            if (sc == null || sc.gid != gid || sc.storage == null)
            {
                return;
            }
            // Stock a supply slot must keep above to count as shippable.
            int minLoad = (shipCarries - 1) * sc.deliveryShips / 100;
            for (int i = 0; i < sc.storage.Length; i++)
            {
                var st = sc.storage[i];
                if (st.itemId <= 0 || st.max <= 0 || st.remoteLogic != ELogisticStorage.Supply)
                {
                    continue;
                }
                if (!newSupply.TryGetValue(st.itemId, out var ag))
                {
                    ag = new SupplyAgg();
                    newSupply[st.itemId] = ag;
                }
                // A slot counts as shippable whether or not its station is interstellar, but only
                // interstellar stations feed the per-planet stats below.
                if (Shippable(st, minLoad))
                {
                    ag.Shippable++;
                    if (sc.isCollector)
                    {
                        ag.CollectorShippable++;
                    }
                }
                if (sc.isStellar)
                {
                    long key = ((long)sc.planetId << 20) | (uint)st.itemId;
                    if (!suppliers.TryGetValue(key, out var ss))
                    {
                        ss = new SupplierStat { PlanetId = sc.planetId, ItemId = st.itemId };
                        suppliers[key] = ss;
                    }
                    // The first slot of this key in a sample restarts the station and collector
                    // counts. They therefore hold the last sample's counts, while the other fields
                    // keep summing.
                    if (seenThisSample.Add(key))
                    {
                        ss.Stations = 0;
                        ss.Collectors = 0;
                    }
                    ss.Stations++;
                    ss.StationSamples++;
                    // Fill is summed per slot sample and later divided by StationSamples, giving
                    // the average fill over all sampled supply slots of the planet.
                    ss.FillSum += (double)st.count / st.max;
                    if (sc.isCollector)
                    {
                        ss.Collectors++;
                    }
                    else
                    {
                        // Vessel state is sampled only for non-collector stations, so a planet
                        // with only collectors has ShipStationSamples of zero.
                        ss.ShipStationSamples++;
                        ss.ShipsSum += sc.idleShipCount + sc.workShipCount;
                        ss.WorkSum += sc.workShipCount;
                        // A station with no idle vessel counts as all out. Only a station with
                        // idle vessels can count as charging, when its stored energy is below
                        // ChargingBelowJ.
                        if (sc.idleShipCount == 0)
                        {
                            ss.AllShipsOut++;
                        }
                        else if (sc.energy < ChargingBelowJ)
                        {
                            ss.Charging++;
                        }
                    }
                }
            }
        }

        // Below this stored energy a station with idle vessels counts as waiting to charge.
        const long ChargingBelowJ = 1400000000L;

        /// <summary>
        /// Counts the demand slots of one station. Slots seen for less than <see cref="NewSlotGraceMinutes"/>
        /// are only counted as waiting; slots whose planet has its collectors switched off on purpose are
        /// left out and counted per (planet, item).
        /// </summary>
        static void DemandStation(int gid, StationComponent sc)
        {
            // Collectors are skipped: only other stations are checked for dry demand slots.
            if (sc == null || sc.gid != gid || sc.isCollector || sc.storage == null)
            {
                return;
            }
            for (int i = 0; i < sc.storage.Length; i++)
            {
                var st = sc.storage[i];
                if (st.itemId <= 0 || st.max <= 0 || st.remoteLogic != ELogisticStorage.Demand)
                {
                    continue;
                }
                // The slot index takes the low four bits of the key. The age entry is also keyed
                // by item, so a slot switched to another item starts a new grace period.
                long key = ((long)gid << 4) | (uint)i;
                long now = GameMain.gameTick;
                if (!slotAge.TryGetValue((key, st.itemId), out var age))
                {
                    // Slots first met during the very first demand pass get First = long.MinValue,
                    // which skips the grace check below, so the slots a loaded game already has
                    // count at once.
                    age = (firstSample ? long.MinValue : now, now);
                }
                slotAge[(key, st.itemId)] = (age.First, now);
                // The grace period is converted at 3600 ticks per minute, so 10 minutes are 36000
                // ticks. Young slots are counted but get no SlotStat.
                if (age.First != long.MinValue && now - age.First < (long)(NewSlotGraceMinutes * 3600))
                {
                    youngSlotsNow++;
                    continue;
                }
                // collOff marks a slot on an interstellar station that does not include orbital
                // collectors, for an item in CollectorsOffItems. The slot is hidden and tallied
                // per (planet, item) only when IlsActions also reports the collectors off on
                // purpose.
                bool collOff = sc.isStellar && !sc.includeOrbitCollector && IlsActions.CollectorsOffItems.Contains(st.itemId);
                if (collOff && IlsActions.CollectorsOffOnPurpose(sc.planetId, sc.id, st.itemId))
                {
                    hiddenNow.TryGetValue((sc.planetId, st.itemId), out int h);
                    hiddenNow[(sc.planetId, st.itemId)] = h + 1;
                    continue;
                }
                // An entry left from another item on the same slot is replaced, which restarts its
                // counts.
                if (!slots.TryGetValue(key, out var ss) || ss.ItemId != st.itemId)
                {
                    ss = new SlotStat { ItemId = st.itemId, Gid = gid, StationId = sc.id,
                        Slot = i, PlanetId = sc.planetId };
                    slots[key] = ss;
                }
                ss.Samples++;
                ss.Priority = sc.routePriority;
                ss.CollectorsOff = collOff; // a planet's supply state, not a property of the slot: last sample wins
                // Dry: below 2% of its max (at least one item).
                if (st.count < Math.Max(1, st.max / 50))
                {
                    // Example: a slot with max 5000 is dry below 100 items. A slot with max 10 is
                    // dry only at 0, since 10 / 50 is 0 and the floor is 1.
                    ss.Dry++;

                    // Only positive remote orders count as items on the way.
                    int inflight = Math.Max(0, st.remoteOrder);
                    supply.TryGetValue(st.itemId, out var supAg);
                    // Causes are tried in order, and the first match wins. First, no shippable
                    // supply anywhere. Next, no room for a full vessel load. Next, nothing
                    // ordered: CollectorsOff when collOff holds and some collector has the item to
                    // ship. Next, no idle vessel at this station. Otherwise, delivery is on its way
                    // but slow.
                    DryCause cause;
                    if (supAg == null || supAg.Shippable == 0)
                    {
                        cause = DryCause.MakeMore;
                    }
                    else if (st.max - st.count - inflight < shipCarries)
                    {
                        // Example: max 5000, count 20, 4000 ordered and 1000 items per vessel
                        // leave 980 free, less than one load. A MaxSlotFor result of int.MaxValue
                        // makes this RaiseMax rather than TripTooLong.
                        cause = st.max >= MaxSlotFor(sc) ? DryCause.TripTooLong : DryCause.RaiseMax;
                    }
                    else if (inflight == 0)
                    {
                        cause = collOff && supAg.CollectorShippable > 0 ? DryCause.CollectorsOff : DryCause.NotDispatched;
                    }
                    else if (sc.idleShipCount == 0)
                    {
                        cause = DryCause.MoreShips;
                    }
                    else
                    {
                        cause = DryCause.DeliverySlow;
                    }
                    ss.Cause[(int)cause]++;
                }
            }
        }

        /// <summary>
        /// Attributes each vessel working from an interstellar station to the demand slot it serves
        /// and to the planet the cargo comes from. Counts are taken per sample, so over a window
        /// they add up to vessel-samples. Only slots kept by the demand pass receive them.
        /// </summary>
        static void ShipmentStation(int gid, StationComponent sc, StationComponent[] pool)
        {
            if (sc == null || sc.gid != gid || !sc.isStellar || sc.workShipDatas == null)
            {
                return;
            }
            // workShipCount is bounded by the array length before indexing.
            int n = Math.Min(sc.workShipCount, sc.workShipDatas.Length);
            for (int w = 0; w < n; w++)
            {
                int itemId = sc.workShipDatas[w].itemId;
                int otherGid = sc.workShipDatas[w].otherGId;
                if (itemId <= 0 || otherGid <= 0 || otherGid >= pool.Length || pool[otherGid] == null)
                {
                    continue;
                }
                // The demanding station may be either end of the trip.
                StationComponent onto = sc, from = pool[otherGid];
                // The station's own demand slot for the item is tried first. Without one, the
                // other end is taken as the demanding station and this one as the source.
                int slot = DemandSlot(sc, itemId);
                if (slot < 0)
                {
                    onto = pool[otherGid];
                    from = sc;
                    slot = DemandSlot(onto, itemId);
                }
                if (slot < 0 || !slots.TryGetValue(((long)onto.gid << 4) | (uint)slot, out var ss))
                {
                    continue;
                }
                ss.Sources ??= new Dictionary<int, int>();
                ss.Sources.TryGetValue(from.planetId, out int have);
                ss.Sources[from.planetId] = have + 1;
                if (suppliers.TryGetValue(((long)from.planetId << 20) | (uint)itemId, out var sup))
                {
                    // OwnTrips counts vessels belonging to the supplying station; FetchedTrips
                    // counts vessels sent out by the demanding station.
                    if (from == sc) sup.OwnTrips++; else sup.FetchedTrips++;
                    // Distance is summed only for trips between different planets. Same-planet
                    // trips still count as trips, but not toward DistTrips.
                    double ly = from.planetId != onto.planetId ? Ly(GameMain.galaxy, from.planetId, onto.planetId) : double.NaN;
                    if (!double.IsNaN(ly))
                    {
                        sup.DistLySum += ly;
                        sup.DistTrips++;
                    }
                }
            }
        }

        // --- derived data --------------------------------------------------------

        // A supply slot is shippable when its stock, also after its outgoing orders, stays above minLoad
        // (or above max - 1 when its max is not larger than minLoad).
        static bool Shippable(StationStore st, int minLoad)
        {
            // Example: 100 items per vessel and deliveryShips 50 give minLoad 99 × 50 / 100 = 49.
            // Count 60 with remoteOrder -20 passes the first test (60 > 49) but fails the second
            // (40 ≤ 49); a positive remoteOrder is ignored. With max 30 the floor becomes 29, so
            // only a full slot ships.
            int low = st.max <= minLoad ? Math.Max(0, st.max - 1) : minLoad;
            return st.count > low && st.count + Math.Min(0, st.remoteOrder) > low;
        }

        /// <summary>
        /// Returns the index of the first remote demand slot for the item, or -1 when there is none
        /// or the station has no storage.
        /// </summary>
        static int DemandSlot(StationComponent sc, int itemId)
        {
            var arr = sc.storage;
            if (arr == null)
            {
                return -1;
            }
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i].itemId == itemId && arr[i].remoteLogic == ELogisticStorage.Demand)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Largest slot max this station allows: its prefab's item count plus the researched extra storage
        /// (interstellar or planetary); <c>int.MaxValue</c> when unknown. Cached per station for the window.
        /// </summary>
        internal static int MaxSlotFor(StationComponent sc)
        {
            // Results are cached per gid for the window, including the int.MaxValue fallback.
            if (slotCap.TryGetValue(sc.gid, out int cap))
            {
                return cap;
            }
            cap = int.MaxValue;
            // Any exception while looking up the station's entity or prototype leaves the cap at
            // int.MaxValue. A dry slot with no room then counts as RaiseMax rather than
            // TripTooLong.
            try
            {
                var factory = GameMain.galaxy.PlanetById(sc.planetId)?.factory;
                if (factory != null && sc.entityId > 0 && sc.entityId < factory.entityPool.Length)
                {
                    var proto = LDB.items.Select(factory.entityPool[sc.entityId].protoId);
                    var desc = proto?.prefabDesc;
                    if (desc != null && desc.stationMaxItemCount > 0)
                    {
                        cap = desc.stationMaxItemCount + (sc.isStellar
                            ? GameMain.history.remoteStationExtraStorage
                            : GameMain.history.localStationExtraStorage);
                    }
                }
            }
            catch
            {
            }
            slotCap[sc.gid] = cap;
            return cap;
        }

        // --- the advice (background thread) -------------------------------------

        static IlsReport BuildReport(GameData data, long tick)
        {
            // Runs on the worker thread over the finished window's sample data, plus a fresh scan
            // of the station pool and production statistics. It builds shortages, starved-planet
            // advice, supplier advice, supply rows and the route review in that order. It then
            // moves the production baselines to this tick, so the next report's rates start here.
            var report = new IlsReport { Tick = tick, Samples = samples, NewSlotsWaiting = youngSlots };
            // Slots left out because their collectors are off on purpose.
            foreach (var kv in hiddenCollectorsOff)
                report.HiddenCollectorsOff[kv.Key] = kv.Value;

            var galaxy = GameMain.galaxy;
            var gt = data.galacticTransport;

            // Production rates, per item, over the window.
            var produced = new Dictionary<int, long>();
            var consumed = new Dictionary<int, long>();
            ReadProductionTotals(produced, consumed);
            // Rates are per game minute at 3600 ticks. When no tick has passed since the last
            // baseline, minutes is 0 and the rates are left unset.
            double minutes = tick > lastReportTick ? (tick - lastReportTick) / 3600.0 : 0;

            // Supply slots per item: stock, capacity, station count and shippable count.
            var shipping = new Dictionary<int, (long Count, long Max, int Stations, int Shippable)>();
            int shipCarries = GameMain.history.logisticShipCarries;
            var pool = gt.stationPool;
            // This scan reads the current stock of every station in the pool with a remote supply
            // slot, once at report time, unlike the window averages from sampling.
            for (int gid = 1; gid < gt.stationCursor && gid < pool.Length; gid++)
            {
                var sc = pool[gid];
                if (sc == null || sc.gid != gid || sc.storage == null)
                {
                    continue;
                }
                int minLoad = (shipCarries - 1) * sc.deliveryShips / 100;
                foreach (var st in sc.storage)
                {
                    if (st.itemId <= 0 || st.max <= 0 || st.remoteLogic != ELogisticStorage.Supply)
                    {
                        continue;
                    }
                    shipping.TryGetValue(st.itemId, out var cur);
                    // Per item, the summed count goes into Count and the summed max into Max; each
                    // supply slot adds one to Stations and, when shippable, one to Shippable.
                    shipping[st.itemId] = (cur.Count + st.count, cur.Max + st.max,
                        cur.Stations + 1, cur.Shippable + (Shippable(st, minLoad) ? 1 : 0));
                }
            }

            // Item shortages.
            foreach (var grp in slots.Values.Where(s => s.Samples > 0).GroupBy(s => s.ItemId))
            {
                long slotSamples = grp.Sum(s => s.Samples), dry = grp.Sum(s => s.Dry);
                double pct = slotSamples == 0 ? 0 : 100.0 * dry / slotSamples;
                // An item is listed when at least 1% of its slot samples were dry, or when at
                // least one of its slots is starved. Example: 10 slots with 60 samples each and 5
                // dry samples in all give 0.83%, so the item is listed only if one slot alone
                // reached 6.
                if (pct < 1.0 && !grp.Any(s => s.Dry >= s.Samples * StarvedShare))
                {
                    continue;
                }
                var row = new ItemShortage
                {
                    ItemId = grp.Key, Name = ItemName(grp.Key),
                    DryPct = pct, DemandSlots = grp.Count(),
                    SlotsDry10 = grp.Count(s => s.Dry >= s.Samples * StarvedShare),
                };
                var cause = new long[DryCauses.Count];
                foreach (var s in grp)
                {
                    for (int n = 0; n < DryCauses.Count; n++)
                    {
                        cause[n] += s.Cause[n];
                    }
                }
                // The main cause is the one with the most dry samples. Ties go to the lower
                // DryCause index, and with no dry samples it is index 0.
                row.MainCause = (DryCause)Array.IndexOf(cause, cause.Max());
                for (int n = 0; n < DryCauses.Count; n++)
                {
                    // DemandStation records one cause for every dry sample, so these shares add up
                    // to 100 whenever the item had dry samples.
                    row.CausePct[n] = dry == 0 ? 0 : 100.0 * cause[n] / dry;
                }
                if (minutes > 0)
                {
                    // A rate is NaN for an item without a baseline from the previous report.
                    row.ProducedPerMin = Rate(produced, lastProduced, grp.Key, minutes);
                    row.ConsumedPerMin = Rate(consumed, lastConsumed, grp.Key, minutes);
                }
                if (shipping.TryGetValue(grp.Key, out var sh) && sh.Max > 0)
                {
                    row.SupplyFillPct = 100.0 * sh.Count / sh.Max;
                    row.SupplyStations = sh.Stations;
                    row.SupplyShippable = sh.Shippable;
                }
                report.Shortages.Add(row);
            }
            // Worst dry share comes first.
            report.Shortages.Sort((a, b) => b.DryPct.CompareTo(a.DryPct));

            // Where the starved slots are, by planet.
            var starved = slots.Values.Where(s => s.Samples > 0 && s.Dry >= s.Samples * StarvedShare).ToList();
            // Supply planets are read only for items with starved slots.
            var supplyPlanets = ReadSupplyPlanets(gt, new HashSet<int>(starved.Select(s => s.ItemId)));
            foreach (var grp in starved.GroupBy(s => (s.PlanetId, s.ItemId)))
            {
                report.Planets.Add(BuildPlanetAdvice(grp.Key.PlanetId, grp.Key.ItemId, grp.ToList(), galaxy, gt, supplyPlanets));
            }
            // Planets are ordered by starved slot count times dry share. Example: 3 slots at 40%
            // (120) come before 1 slot at 90% (90).
            report.Planets.Sort((a, b) => (b.StarvedSlots * b.DryPct).CompareTo(a.StarvedSlots * a.DryPct));

            // Per starved item: the supplying planets and their state.
            foreach (var grp in starved.GroupBy(s => s.ItemId))
            {
                report.Suppliers[grp.Key] = BuildSupplierAdvice(grp.Key, grp.ToList());
            }

            // Per supplier: what it makes, ships and could carry.
            BuildSupplyRows(report, data, minutes);

            // Closer suppliers for the cargo actually flown, and routes that have gone stale.
            BuildRouteReview(report, galaxy, gt);

            // The baselines move only after every section above has used them.
            lastProduced.Clear();
            foreach (var kv in produced)
            {
                lastProduced[kv.Key] = kv.Value;
            }
            lastConsumed.Clear();
            foreach (var kv in consumed)
            {
                lastConsumed[kv.Key] = kv.Value;
            }
            lastReportTick = tick;
            return report;
        }

        /// <summary>
        /// Snapshot, at report time, of interstellar supply per item and planet, for the given
        /// items only: station and collector counts, summed stock and max, and shippable slots.
        /// </summary>
        static Dictionary<int, Dictionary<int, SupplyPlanet>> ReadSupplyPlanets(GalacticTransport gt, HashSet<int> items)
        {
            var byItem = new Dictionary<int, Dictionary<int, SupplyPlanet>>();
            var pool = gt.stationPool;
            int carry = GameMain.history.logisticShipCarries;
            for (int g = 1; g < gt.stationCursor && g < pool.Length; g++)
            {
                var sc = pool[g];
                if (sc == null || sc.gid != g || !sc.isStellar || sc.storage == null)
                {
                    continue;
                }
                int minLoad = (carry - 1) * sc.deliveryShips / 100;
                foreach (var st in sc.storage)
                {
                    if (st.itemId <= 0 || st.max <= 0 || st.remoteLogic != ELogisticStorage.Supply || !items.Contains(st.itemId))
                    {
                        continue;
                    }
                    if (!byItem.TryGetValue(st.itemId, out var planets))
                    {
                        planets = new Dictionary<int, SupplyPlanet>();
                        byItem[st.itemId] = planets;
                    }
                    if (!planets.TryGetValue(sc.planetId, out var sp))
                    {
                        sp = new SupplyPlanet { PlanetId = sc.planetId };
                        planets[sc.planetId] = sp;
                    }
                    sp.Stations++;
                    if (sc.isCollector)
                    {
                        sp.Collectors++;
                    }
                    sp.Count += st.count;
                    sp.Max += st.max;
                    if (Shippable(st, minLoad))
                    {
                        sp.Shippable++;
                    }
                }
            }
            return byItem;
        }

        static PlanetAdvice BuildPlanetAdvice(int planetId, int item, List<SlotStat> group, GalaxyData galaxy,
            GalacticTransport gt, Dictionary<int, Dictionary<int, SupplyPlanet>> supplyPlanets)
        {
            // DryPct averages each slot's own dry share, so a slot with few samples weighs as much
            // as one with many.
            var advice = new PlanetAdvice
            {
                PlanetId = planetId, ItemId = item, StarvedSlots = group.Count,
                DryPct = 100.0 * group.Average(s => (double)s.Dry / s.Samples),
                NotPrioritize = group.Count(s => s.Priority == ERemoteRoutePriority.Ignore),
            };
            var cause = new long[DryCauses.Count];
            var sources = new Dictionary<int, int>();
            // Slots are listed by station id. Slots flagged CollectorsOff in their last sample are
            // listed a second time, so the collectors-off marking can find them.
            foreach (var s in group.OrderBy(s => s.StationId))
            {
                var slot = new StationSlot { Gid = s.Gid, PlanetId = s.PlanetId, StationId = s.StationId, Slot = s.Slot, ItemId = s.ItemId };
                advice.StarvedStations.Add(slot);
                if (s.CollectorsOff)
                {
                    advice.CollectorsOff.Add(slot);
                }
            }
            foreach (var s in group)
            {
                for (int n = 0; n < DryCauses.Count; n++)
                {
                    cause[n] += s.Cause[n];
                }
                if (s.Sources != null)
                {
                    foreach (var kv in s.Sources)
                    {
                        sources.TryGetValue(kv.Key, out int have);
                        sources[kv.Key] = have + kv.Value;
                    }
                }
            }
            advice.MainCause = (DryCause)Array.IndexOf(cause, cause.Max());
            // AvgLy weights each source planet's distance by its vessel-samples. Example: 3 from 2
            // ly and 1 from 10 ly give 4 ly. At most MaxOptions sources are kept, busiest first.
            int trips = sources.Values.Sum();
            if (trips > 0)
            {
                advice.AvgLy = sources.Sum(kv => kv.Value * Ly(galaxy, planetId, kv.Key)) / trips;
                foreach (var kv in sources.OrderByDescending(kv => kv.Value).Take(MaxOptions))
                {
                    advice.Sources.Add(new SourceShare { PlanetId = kv.Key, Ly = Ly(galaxy, planetId, kv.Key), SharePct = 100.0 * kv.Value / trips });
                }
            }
            if (supplyPlanets.TryGetValue(item, out var planets))
            {
                var options = new List<SupplyOption>();
                // Options exclude the starved planet itself and planets with neither a shippable
                // slot nor half-full stock. The MaxOptions nearest are kept.
                foreach (var sp in planets.Values)
                {
                    if (sp.PlanetId == planetId)
                    {
                        continue;
                    }
                    if (sp.Shippable <= 0 && !(sp.Max > 0 && (double)sp.Count / sp.Max >= MinOptionFill))
                    {
                        continue;
                    }
                    double ly = Ly(galaxy, planetId, sp.PlanetId);
                    // Closer also holds whenever AvgLy is NaN. RouteSet tells whether IlsActions
                    // finds a route for the item between the two planets.
                    options.Add(new SupplyOption
                    {
                        PlanetId = sp.PlanetId, Ly = ly, Stations = sp.Stations, Collectors = sp.Collectors,
                        FillPct = sp.Max == 0 ? 0 : 100.0 * sp.Count / sp.Max,
                        RouteSet = IlsActions.RouteExists(gt, planetId, sp.PlanetId, item),
                        Closer = double.IsNaN(advice.AvgLy) || ly < advice.AvgLy,
                    });
                }
                advice.Options.AddRange(options.OrderBy(o => o.Ly).Take(MaxOptions));
            }
            advice.Local = BuildLocalAdvice(planetId, item, group, galaxy);
            return advice;
        }

        /// <summary>
        /// Planetary supply of the item on the starved planet itself: how many local suppliers and miners
        /// there are, and which starved slots don't ask for it locally. <c>null</c> when there is none.
        /// </summary>
        static LocalAdvice BuildLocalAdvice(int planetId, int item, List<SlotStat> group, GalaxyData galaxy)
        {
            // Uses the planet's own transport pool, indexed by station id, not the galactic pool.
            var transport = galaxy.PlanetById(planetId)?.factory?.transport;
            if (transport?.stationPool == null)
            {
                return null;
            }
            var local = new LocalAdvice();
            for (int id = 1; id < transport.stationCursor && id < transport.stationPool.Length; id++)
            {
                var sc = transport.stationPool[id];
                if (sc == null || sc.id != id || sc.storage == null)
                {
                    continue;
                }
                foreach (var st in sc.storage)
                {
                    // Counts planetary supply slots of the item on any station and sums their
                    // stock. Miners are vein collector stations.
                    if (st.itemId == item && st.localLogic == ELogisticStorage.Supply)
                    {
                        local.Suppliers++;
                        if (sc.isVeinCollector)
                        {
                            local.Miners++;
                        }
                        local.Stock += st.count;
                    }
                }
            }
            if (local.Suppliers == 0)
            {
                return null;
            }
            foreach (var s in group)
            {
                // A starved slot is checked only when its station id still maps to a station with
                // the same gid that holds the item in that slot.
                var sc = s.StationId > 0 && s.StationId < transport.stationPool.Length ? transport.stationPool[s.StationId] : null;
                if (sc?.storage == null || sc.gid != s.Gid || s.Slot >= sc.storage.Length || sc.storage[s.Slot].itemId != item)
                {
                    continue;
                }
                if (sc.storage[s.Slot].localLogic == ELogisticStorage.Demand)
                {
                    local.AlreadyLocal++;
                }
                else
                {
                    local.NotLocalDemand.Add(new StationSlot { Gid = s.Gid, PlanetId = planetId, StationId = s.StationId, Slot = s.Slot, ItemId = item });
                    // Slots not yet asking locally are listed, and those whose station has no
                    // drones at all are counted as well.
                    if (sc.idleDroneCount + sc.workDroneCount == 0)
                    {
                        local.WithoutDrones++;
                    }
                }
            }
            return local;
        }

        /// <summary>
        /// Rates every sampled supplier planet of the item over the window, and gives each one's
        /// share of the vessels seen bringing the item to starved slots.
        /// </summary>
        static SupplierAdvice BuildSupplierAdvice(int item, List<SlotStat> starved)
        {
            var advice = new SupplierAdvice { ItemId = item };
            var sources = new Dictionary<int, int>();
            foreach (var s in starved)
            {
                if (s.Sources == null)
                {
                    continue;
                }
                foreach (var kv in s.Sources)
                {
                    sources.TryGetValue(kv.Key, out int have);
                    sources[kv.Key] = have + kv.Value;
                }
            }
            int trips = sources.Values.Sum();
            foreach (var sup in suppliers.Values.Where(x => x.ItemId == item && x.StationSamples > 0))
            {
                // allOut is 0 for a planet sampled only through collectors, so such a planet is
                // never saturated.
                double allOut = sup.ShipStationSamples == 0 ? 0 : (double)sup.AllShipsOut / sup.ShipStationSamples;
                double fill = sup.FillSum / sup.StationSamples;
                sources.TryGetValue(sup.PlanetId, out int fromHere);
                advice.Planets.Add(new SupplierPlanet
                {
                    PlanetId = sup.PlanetId, Stations = sup.Stations, Collectors = sup.Collectors,
                    FillPct = 100.0 * fill, AllShipsOutPct = 100.0 * allOut,
                    ShareOfStarvedPct = trips == 0 ? 0 : 100.0 * fromHere / trips,
                    Saturated = allOut >= SaturatedBusy && fill >= SaturatedFill,
                });
            }
            // Busiest suppliers come first.
            advice.Planets.Sort((a, b) => b.AllShipsOutPct.CompareTo(a.AllShipsOutPct));
            // True when more than half of the starved slots have TripTooLong as their main cause.
            // Example: 3 of 5 slots gives 6 > 5.
            advice.MostlyTripTooLong = starved.Count(s => Array.IndexOf(s.Cause, s.Cause.Max()) == (int)DryCause.TripTooLong) * 2 > starved.Count;
            return advice;
        }

        /// <summary>
        /// Builds one row per sampled supplier planet and item. Each row has production, use and
        /// shipping rates from that planet's cumulative statistics, its window averages, then a
        /// carry estimate and an ILS suggestion. lastPlanetTotals holds each key's totals from the
        /// previous report, so a key's first report has no rates.
        /// </summary>
        static void BuildSupplyRows(IlsReport report, GameData data, double minutes)
        {
            var factoryStats = data.statistics?.production?.factoryStatPool;
            var traffic = data.statistics?.traffic?.factoryTrafficPool;
            var seen = new HashSet<long>();
            var shortItems = new HashSet<int>(report.Shortages.Select(x => x.ItemId));
            var rows = new List<(SupplyRow Row, SupplierStat Stat)>();
            foreach (var sup in suppliers.Values)
            {
                if (sup.StationSamples == 0)
                {
                    continue;
                }
                long key = ((long)sup.PlanetId << 20) | (uint)sup.ItemId;
                seen.Add(key);
                var factory = GameMain.galaxy.PlanetById(sup.PlanetId)?.factory;
                long produced = 0, used = 0, shipped = 0;
                float capacity = float.NaN;
                if (factory != null)
                {
                    // total[6]: produced over the save; total[13]: consumed / shipped over the save.
                    var fs = factoryStats != null && factory.index < factoryStats.Length ? factoryStats[factory.index] : null;
                    // An index of 0 means the item has no entry in this factory's statistics, and
                    // its totals stay 0.
                    int productIndex = fs?.productIndices != null && sup.ItemId < fs.productIndices.Length ? fs.productIndices[sup.ItemId] : 0;
                    if (productIndex > 0 && fs.productPool[productIndex]?.total != null)
                    {
                        produced = fs.productPool[productIndex].total[6];
                        used = fs.productPool[productIndex].total[13];
                        // Capacity starts from refProductSpeed, and a value from MaxCounter
                        // replaces it when one is available. A non-positive capacity becomes NaN
                        // in the row.
                        capacity = fs.productPool[productIndex].refProductSpeed;
                    }
                    if (MaxCounter.TryReadOne(sup.ItemId, factory.index, out double counted))
                    {
                        capacity = (float)counted;
                    }
                    var ts = traffic != null && factory.index < traffic.Length ? traffic[factory.index] : null;
                    int trafficIndex = ts?.itemIndices != null && sup.ItemId < ts.itemIndices.Length ? ts.itemIndices[sup.ItemId] : 0;
                    if (trafficIndex > 0 && ts.trafficPool[trafficIndex]?.total != null)
                    {
                        shipped = ts.trafficPool[trafficIndex].total[13];
                    }
                }
                var row = new SupplyRow
                {
                    PlanetId = sup.PlanetId, ItemId = sup.ItemId,
                    SupplyIls = sup.Stations - sup.Collectors, Collectors = sup.Collectors,
                    FillPct = 100.0 * sup.FillSum / sup.StationSamples,
                    AllShipsOutPct = sup.ShipStationSamples == 0 ? double.NaN : 100.0 * sup.AllShipsOut / sup.ShipStationSamples,
                    ChargingPct = sup.ShipStationSamples == 0 ? double.NaN : 100.0 * sup.Charging / sup.ShipStationSamples,
                    CapacityPerMin = capacity > 0f ? capacity : double.NaN,
                };
                if (minutes > 0 && lastPlanetTotals.TryGetValue(key, out var last))
                {
                    row.ProducedPerMin = (produced - last.Produced) / minutes;
                    row.UsedPerMin = (used - last.Used) / minutes;
                    row.ShippedPerMin = (shipped - last.Shipped) / minutes;
                    // PerIlsPerMin spreads what was shipped over the stations that are not
                    // collectors.
                    if (row.SupplyIls > 0)
                    {
                        row.PerIlsPerMin = row.ShippedPerMin / row.SupplyIls;
                    }
                }
                // The totals are stored after the rates are taken, so the next report measures
                // from this one.
                lastPlanetTotals[key] = (produced, used, shipped);
                rows.Add((row, sup));
                if (!report.Supply.TryGetValue(sup.ItemId, out var list))
                {
                    list = new List<SupplyRow>();
                    report.Supply[sup.ItemId] = list;
                }
                list.Add(row);
            }

            // Average trip length per item, for suppliers without trips of their own.
            var avgLyByItem = rows.Where(m => m.Stat.DistTrips > 0).GroupBy(m => m.Stat.ItemId)
                .ToDictionary(g => g.Key, g => g.Sum(m => m.Stat.DistLySum) / g.Sum(m => m.Stat.DistTrips));
            // With no history, carries is 0 and EstimateCarry returns before setting the carry
            // fields.
            int carries = GameMain.history?.logisticShipCarries ?? 0;
            foreach (var m in rows)
            {
                var row = m.Row;
                var stat = m.Stat;
                // A supplier with no measured trips borrows the item's trip-weighted average over
                // all its suppliers, or NaN when none of them flew any.
                row.AvgLy = stat.DistTrips > 0
                    ? stat.DistLySum / stat.DistTrips
                    : avgLyByItem.TryGetValue(stat.ItemId, out double ly) ? ly : double.NaN;
                EstimateCarry(row, stat, carries);
                // Suggest runs on each row first; ApplyItemNeed can then withdraw suggestions
                // across all rows of an item.
                Suggest(row, shortItems.Contains(stat.ItemId));
            }
            foreach (var grp in rows.GroupBy(m => m.Stat.ItemId))
            {
                ApplyItemNeed(grp.Select(m => m.Row).ToList(), shortItems.Contains(grp.Key));
            }
            // Totals of suppliers not sampled this window are dropped, so a supplier that returns
            // later starts again without rates.
            foreach (long key in lastPlanetTotals.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                lastPlanetTotals.Remove(key);
            }
            foreach (var list in report.Supply.Values)
            {
                // Most suggested ILS come first, then most shipped per minute, with NaN counted as
                // 0.
                list.Sort((a, b) => b.SuggestedExtraIls == a.SuggestedExtraIls
                    ? (double.IsNaN(b.ShippedPerMin) ? 0 : b.ShippedPerMin).CompareTo(double.IsNaN(a.ShippedPerMin) ? 0 : a.ShippedPerMin)
                    : b.SuggestedExtraIls.CompareTo(a.SuggestedExtraIls));
            }
        }

        // What the supplier could export, and what its own idle vessels plus fetching planets can carry per minute.
        static void EstimateCarry(SupplyRow r, SupplierStat sup, int carries)
        {
            // Export is the counted capacity, or production when no capacity is known, minus local
            // use, floored at 0. Own carry is the average count of idle vessels plus own vessels
            // carrying this item, times the load and the trips per minute. Example: 10 such
            // vessels, 1000 per load and 10 ly at reference speeds (37.5 s) give 10 × 1000 × 60 /
            // 37.5 = 16000 per minute.
            double make = !double.IsNaN(r.CapacityPerMin) ? r.CapacityPerMin : r.ProducedPerMin;
            double use = double.IsNaN(r.UsedPerMin) ? 0 : r.UsedPerMin;
            r.ExportPerMin = double.IsNaN(make) ? double.NaN : Math.Max(0, make - use);
            // Without samples, a load size, a distance or any non-collector station, only the
            // export is set.
            if (samples <= 0 || carries <= 0 || double.IsNaN(r.AvgLy) || r.SupplyIls <= 0)
            {
                return;
            }
            double own = Math.Max(0, (double)(sup.ShipsSum - sup.WorkSum + sup.OwnTrips) / samples)
                * carries * 60.0 / RoundTripSeconds(r.AvgLy);
            // Fetched carry is the part of what was shipped that other planets' vessels took, by
            // their share of the trips. Example: 600 shipped with 3 of 4 trips fetched adds 450.
            long trips = sup.OwnTrips + sup.FetchedTrips;
            double fetched = trips > 0 && !double.IsNaN(r.ShippedPerMin)
                ? Math.Max(0, r.ShippedPerMin) * sup.FetchedTrips / trips
                : 0;
            r.CarryPerMin = own + fetched;
            // Per-ILS carry counts only the planet's own vessels.
            r.CarryPerIlsPerMin = own / r.SupplyIls;
        }

        /// <summary>
        /// Recomputes a row's limit, verdict and suggestion from its measured fields, then lets the
        /// player's marks override them. Resetting SuggestedExtraIls first means the method can run
        /// again on an existing row, as Reapply does.
        /// </summary>
        public static void Suggest(SupplyRow r, bool itemShort)
        {
            r.SuggestedExtraIls = 0;
            SuggestCore(r, itemShort);
            // The no-room mark applies only to ILS-limited rows, and it replaces the verdict even
            // when no count was suggested.
            if (r.Limit == SupplyLimit.Ils && IlsActions.NoRoomPlanets.Contains(r.PlanetId))
            {
                r.SuggestedExtraIls = 0;
                r.Verdict = L.T(
                    $"Marked: no room for more ILS on this planet. Its ILS can carry about {Num(r.CarryPerMin)}/min of the {Num(r.ExportPerMin)}/min it could export.",
                    $"已标记：此星球没有空间再放置星际物流站。其站点约可运出 {Num(r.CarryPerMin)}/分钟，可运出产能为 {Num(r.ExportPerMin)}/分钟。");
            }
            // The no-more-ILS item mark applies only where a count is still suggested.
            if (r.SuggestedExtraIls > 0 && IlsActions.NoIlsItems.Contains(r.ItemId))
            {
                r.SuggestedExtraIls = 0;
                r.Verdict = L.T(
                    $"Marked: no more ILS wanted for this item. Its ILS can carry about {Num(r.CarryPerMin)}/min of the {Num(r.ExportPerMin)}/min it could export.",
                    $"已标记：此物品不再需要更多站点。其站点约可运出 {Num(r.CarryPerMin)}/分钟，可运出产能为 {Num(r.ExportPerMin)}/分钟。");
            }
        }

        /// <summary>
        /// Drops the slots whose collectors are now marked as off on purpose from the census and from
        /// the latest report.
        /// </summary>
        public static void ApplyCollectorsOffMarks()
        {
            // Called on the game thread: a report being built reads slots, so it is waited for
            // before slots are removed.
            if (reportTask != null) Task.WaitAny(reportTask);
            // Window slots last seen with collectors off that are now marked leave the census, so
            // the next report no longer counts them as starved.
            foreach (long key in slots
                .Where(kv => kv.Value.CollectorsOff && IlsActions.CollectorsOffOnPurpose(kv.Value.PlanetId, kv.Value.StationId, kv.Value.ItemId))
                .Select(kv => kv.Key).ToList())
            {
                slots.Remove(key);
            }
            var report = Latest;
            if (report == null)
            {
                return;
            }
            var touched = new HashSet<int>();
            // Iterates over a copy, because planets left with no starved slot are removed from the
            // list.
            foreach (var planet in report.Planets.ToList())
            {
                var hidden = planet.CollectorsOff.Where(s => IlsActions.CollectorsOffOnPurpose(s.PlanetId, s.StationId, s.ItemId)).ToList();
                if (hidden.Count == 0)
                {
                    continue;
                }
                touched.Add(planet.ItemId);
                foreach (var s in hidden)
                {
                    planet.CollectorsOff.Remove(s);
                    planet.StarvedStations.Remove(s);
                }
                planet.StarvedSlots -= hidden.Count;
                // Hidden slots are added to the report's per (planet, item) tally, on top of what
                // sampling already hid.
                report.HiddenCollectorsOff.TryGetValue((planet.PlanetId, planet.ItemId), out int h);
                report.HiddenCollectorsOff[(planet.PlanetId, planet.ItemId)] = h + hidden.Count;
                if (planet.StarvedSlots <= 0)
                {
                    report.Planets.Remove(planet);
                }
            }
            // An item's shortage row and alarm notice are removed only when none of its planet
            // rows is left. Items that still have other starved planets keep them.
            foreach (int item in touched)
            {
                if (!report.Planets.Any(p => p.ItemId == item))
                {
                    report.Shortages.RemoveAll(s => s.ItemId == item);
                    IlsAlarm.DropFromNotice(item);
                }
            }
        }

        /// <summary>Recomputes the suggestions of a report, e.g. after the player's marks changed.</summary>
        public static void Reapply(IlsReport report)
        {
            if (report == null)
            {
                return;
            }
            // Runs the same per-row and then per-item steps as BuildSupplyRows, with shortage
            // taken from the report's own shortage rows.
            var shortItems = new HashSet<int>(report.Shortages.Select(x => x.ItemId));
            foreach (var kv in report.Supply)
            {
                foreach (var row in kv.Value)
                {
                    Suggest(row, shortItems.Contains(kv.Key));
                }
                ApplyItemNeed(kv.Value, shortItems.Contains(kv.Key));
            }
        }

        static void SuggestCore(SupplyRow r, bool itemShort)
        {
            // Decides in order: a collector-only planet; an unmeasured export or carry; a carry
            // that already covers export; otherwise ILS-limited, with the extra count suggested
            // only when at least NearLimitPct of the shippable amount is used.
            if (r.SupplyIls == 0 && r.Collectors > 0)
            {
                r.Limit = SupplyLimit.Unknown;
                r.Verdict = L.T(
                    "Orbital collectors: no vessels of their own, the planets that ask for it fetch it with their vessels. More ILS here won't help; more collectors make more.",
                    "轨道采集器：没有自己的运输船，由需求星球派运输船来取货。在此增加站点无济于事；增加采集器可提高产量。");
                return;
            }
            // The charging note is added when idle vessels waited for power in at least a quarter
            // of the vessel samples. A NaN share fails the test and adds nothing.
            string charging = r.ChargingPct >= 25
                ? L.T(
                    $" Idle vessels wait to charge {r.ChargingPct:0}% of the time: check the planet's power and these ILS' max charging power.",
                    $" 空闲运输船 {r.ChargingPct:0}% 的时间在等待充电：请检查该星球的电力和这些站的最大充电功率。")
                : "";
            if (double.IsNaN(r.ExportPerMin) || double.IsNaN(r.CarryPerMin))
            {
                r.Limit = SupplyLimit.Unknown;
                r.Verdict = L.T("measuring (needs a game minute of shipping)", "测量中（需要一游戏分钟的运输数据）") + charging;
                return;
            }
            double shippable = Math.Min(r.ExportPerMin, r.CarryPerMin);
            // LoadShare compares what was shipped with the lesser of export and carry. Example:
            // 7000 shipped of min(12000, 8000) is 0.875.
            r.LoadShare = shippable > 0 && !double.IsNaN(r.ShippedPerMin) ? r.ShippedPerMin / shippable : double.NaN;
            if (r.CarryPerMin >= r.ExportPerMin)
            {
                r.Limit = SupplyLimit.Throughput;
                r.Verdict = L.T("Throughput maximized. More ILS won't help.", "运力已足够运出全部产能。增加站点无济于事。") + charging;
                return;
            }
            r.Limit = SupplyLimit.Ils;
            // Without a positive per-ILS carry the extra count cannot be derived, so one ILS is
            // suggested.
            if (double.IsNaN(r.CarryPerIlsPerMin) || r.CarryPerIlsPerMin <= 0)
            {
                r.SuggestedExtraIls = 1;
                r.Verdict = L.T("It can make more than its ILS can carry: more ILS would help.", "产能超过站点运力：增加站点会有帮助。") + charging;
                return;
            }
            double missing = r.ExportPerMin - r.CarryPerMin;
            // Example: export 12000, carry 8000 and 2000 per ILS leave 4000 missing, which gives 2
            // more ILS. The count stays between 1 and MaxSuggestedIls.
            int extra = Math.Max(1, Math.Min(MaxSuggestedIls, (int)Math.Ceiling(missing / r.CarryPerIlsPerMin)));
            string capped = extra == MaxSuggestedIls
                ? L.T($" (capped at {MaxSuggestedIls})", $"（上限 {MaxSuggestedIls}）")
                : "";
            double usedPct = double.IsNaN(r.LoadShare) ? 0 : 100.0 * r.LoadShare;
            // With LoadShare 0.875 (88% used) the suggestion is made. Below 75%, or with an
            // unknown load share counted as 0%, only the verdict mentions the count and
            // SuggestedExtraIls stays 0.
            if (usedPct >= NearLimitPct)
            {
                r.SuggestedExtraIls = extra;
                r.Verdict = L.T(
                    $"Near its ILS limit ({usedPct:0}% used). +{extra} ILS{capped} would let it ship all {Num(r.ExportPerMin)}/min.",
                    $"接近站点运力上限（已用 {usedPct:0}%）。+{extra} 个站{capped} 即可运出全部 {Num(r.ExportPerMin)}/分钟。") + charging;
                return;
            }
            r.Verdict = L.T(
                $"OK now ({usedPct:0}% of what its ILS can carry). It can make more than its ILS can carry: if demand grows past that, about {extra} more ILS{capped} would let it ship all {Num(r.ExportPerMin)}/min.",
                $"目前正常（已用站点运力的 {usedPct:0}%）。产能超过站点运力：若需求增长超过运力，约再增加 {extra} 个站{capped} 即可运出全部 {Num(r.ExportPerMin)}/分钟。") + charging;
        }

        /// <summary>
        /// Withdraws the extra-ILS suggestions of an item that is not short while all its suppliers together
        /// use less than <see cref="NearLimitPct"/> of what their ILS can carry.
        /// </summary>
        public static void ApplyItemNeed(List<SupplyRow> rows, bool itemShort)
        {
            // Short items keep their suggestions however little their ILS are used.
            if (itemShort || !rows.Any(r => r.SuggestedExtraIls > 0))
            {
                return;
            }
            // Rows without a measured carry or shipping rate are left out of both sums. Example:
            // carries of 8000 and 4000 with 5000 and 1000 shipped give 50%, so the suggestions are
            // withdrawn.
            var measured = rows.Where(r => !double.IsNaN(r.CarryPerMin) && !double.IsNaN(r.ShippedPerMin)).ToList();
            double carry = measured.Sum(r => r.CarryPerMin);
            double shipped = measured.Sum(r => r.ShippedPerMin);
            // No measured carry counts as 0% used, which also withdraws the suggestions.
            double usedPct = carry > 0 ? 100.0 * shipped / carry : 0;
            if (usedPct >= NearLimitPct)
            {
                return;
            }
            foreach (var row in rows.Where(r => r.SuggestedExtraIls > 0))
            {
                double ownPct = double.IsNaN(row.LoadShare) ? 0 : 100.0 * row.LoadShare;
                row.SuggestedExtraIls = 0;
                row.Verdict = L.T(
                    $"Near its ILS limit ({ownPct:0}% used), but nothing is short and all suppliers together ship only {usedPct:0}% of what their ILS can carry: more ILS here won't help now.",
                    $"接近站点运力上限（已用 {ownPct:0}%），但没有短缺，且所有供应星球合计只用了站点运力的 {usedPct:0}%：目前在此增加站点无济于事。");
            }
        }

        /// <summary>
        /// Example: 4 stations with 1 collector give "3 ILS + 1 orbital collector". With neither
        /// ILS nor collectors, the zero text is returned.
        /// </summary>
        public static string StationsText(int stations, int collectors)
        {
            int ils = stations - collectors;
            string ilsText = ils > 0 ? L.T($"{ils} ILS", $"{ils} 个站") : null;
            string collectorText = collectors > 0
                ? L.T($"{collectors} orbital collector{(collectors == 1 ? "" : "s")}", $"{collectors} 个轨道采集器")
                : null;
            if (ilsText != null && collectorText != null)
            {
                return ilsText + " + " + collectorText;
            }
            return ilsText ?? collectorText ?? L.T("0 ILS", "0 个站");
        }

        /// <summary>
        /// Examples: 1234567 becomes 1.23M, 12345 becomes 12.3k, 9999 becomes 9,999, and NaN
        /// becomes a dash. The invariant culture keeps the format the same in every locale.
        /// </summary>
        static string Num(double v)
        {
            if (double.IsNaN(v))
            {
                return "-";
            }
            if (v >= 1000000)
            {
                return (v / 1000000).ToString("0.##", CultureInfo.InvariantCulture) + "M";
            }
            if (v >= 10000)
            {
                return (v / 1000).ToString("0.#", CultureInfo.InvariantCulture) + "k";
            }
            return v.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>Starts counting the production capacity of an item on the given planets.</summary>
        public static void RequestCapacity(int itemId, IEnumerable<int> planetIds)
        {
            // Does nothing while a count is running. Planets without a factory are skipped, and
            // the count is started even if no factory is left.
            var data = GameMain.data;
            if (data == null || MaxCounter.Running)
            {
                return;
            }
            var factories = new List<int>();
            foreach (int planetId in planetIds)
            {
                var factory = GameMain.galaxy?.PlanetById(planetId)?.factory;
                if (factory != null)
                {
                    factories.Add(factory.index);
                }
            }
            MaxCounter.Begin(data, new[] { itemId }, factories);
        }

        // Cumulative produced (total[6]) and consumed (total[13]) per item, summed over all factories.
        static void ReadProductionTotals(Dictionary<int, long> produced, Dictionary<int, long> consumed)
        {
            // Totals are summed across all factories, so they are galaxy-wide per item. Entries
            // with fewer than 14 totals are skipped because index 13 is read.
            var pool = GameMain.data.statistics?.production?.factoryStatPool;
            if (pool == null)
            {
                return;
            }
            int n = GameMain.data.factoryCount;
            for (int i = 0; i < n && i < pool.Length; i++)
            {
                var fs = pool[i];
                if (fs?.productPool == null)
                {
                    continue;
                }
                for (int p = 1; p < fs.productCursor && p < fs.productPool.Length; p++)
                {
                    var ps = fs.productPool[p];
                    if (ps?.total == null || ps.total.Length < 14)
                    {
                        continue;
                    }
                    produced.TryGetValue(ps.itemId, out long made);
                    produced[ps.itemId] = made + ps.total[6];
                    consumed.TryGetValue(ps.itemId, out long usedUp);
                    consumed[ps.itemId] = usedUp + ps.total[13];
                }
            }
        }

        /// <summary>
        /// Per-minute change of a cumulative total. An item missing now counts as 0; an item
        /// missing from the baseline gives NaN. Example: 12000 now and 9000 before, over 2 minutes,
        /// give 1500.
        /// </summary>
        static double Rate(Dictionary<int, long> now, Dictionary<int, long> before, int id, double minutes)
        {
            now.TryGetValue(id, out long current);
            if (!before.TryGetValue(id, out long previous))
            {
                return double.NaN;
            }
            return (current - previous) / minutes;
        }

        /// <summary>Distance between two astros in light years; NaN for unknown ids.</summary>
        public static double Ly(GalaxyData galaxy, int a, int b)
        {
            // Ids index astrosData directly, and the distance between the two universe positions
            // is divided by a fixed length per light year.
            var astros = galaxy.astrosData;
            if (a <= 0 || b <= 0 || a >= astros.Length || b >= astros.Length)
            {
                return double.NaN;
            }
            return (astros[a].uPos - astros[b].uPos).magnitude / 2400000.0;
        }

        /// <summary>
        /// Falls back to "planet" plus the id when the galaxy or the planet is missing.
        /// </summary>
        public static string PlanetName(int id)
        {
            return GameMain.galaxy?.PlanetById(id)?.displayName ?? "planet " + id;
        }

        /// <summary>
        /// Falls back to "item" plus the id when the lookup finds no item or throws.
        /// </summary>
        public static string ItemName(int id)
        {
            try
            {
                return LDB.items.Select(id)?.name ?? "item " + id;
            }
            catch
            {
                return "item " + id;
            }
        }

        /// <summary>Round trip time of a vessel over the given distance, at the current or the reference speeds.</summary>
        public static double RoundTripSeconds(double ly)
        {
            // The reference speeds are kept when current speeds are turned off, are not positive,
            // or throw when read.
            double sail = RefSailSpeed;
            double warp = RefWarpSpeed;
            if (UseCurrentVesselSpeed)
            {
                try
                {
                    var history = GameMain.history;
                    if (history != null && history.logisticShipSailSpeedModified > 0f && history.logisticShipWarpSpeedModified > 0f)
                    {
                        sail = history.logisticShipSailSpeedModified;
                        warp = history.logisticShipWarpSpeedModified;
                    }
                }
                catch
                {
                }
            }
            return RoundTripSeconds(ly, sail, warp);
        }

        public static double RoundTripSeconds(double ly, double sailSpeed, double warpSpeed)
        {
            // Negative distances count as 0. Example at reference speeds over 10 ly: 22 + 4.5 + 11
            // = 37.5 s, and doubling the warp speed halves the 11.
            ly = Math.Max(0, ly);
            if (!(sailSpeed > 0) || !(warpSpeed > 0))
            {
                sailSpeed = RefSailSpeed;
                warpSpeed = RefWarpSpeed;
            }
            return FixedS + RefScaledS * RefSailSpeed / sailSpeed + RefPerLyS * ly * RefWarpSpeed / warpSpeed;
        }

        /// <summary>
        /// Planets count as sharing a star when their ids agree after integer division by 100; for
        /// example, 103 and 105 do.
        /// </summary>
        static bool SameStar(int planetA, int planetB)
        {
            return planetA / 100 == planetB / 100;
        }

        // --- route review ----------------------------------------------------------

        static void BuildRouteReview(IlsReport report, GalaxyData galaxy, GalacticTransport gt)
        {
            // For each consumer planet and item whose vessels were seen in the window, looks for a
            // supplier clearly closer than the current trip-weighted average. When most trips
            // cross stars, a supplier in the same star system also qualifies. A candidate also
            // needs stock, headroom and no existing route. Suggestions count consecutive reports
            // in routeHeld and become Ready after RouteReviewHoldWindows; the stale-route check
            // runs last.
            if (samples <= 0)
            {
                return;
            }
            // (consumer planet, item) -> source planet -> vessels seen on the way.
            var sources = new Dictionary<(int Planet, int Item), Dictionary<int, int>>();
            foreach (var s in slots.Values)
            {
                if (s.Sources == null)
                {
                    continue;
                }
                if (!sources.TryGetValue((s.PlanetId, s.ItemId), out var bySource))
                {
                    bySource = new Dictionary<int, int>();
                    sources[(s.PlanetId, s.ItemId)] = bySource;
                }
                foreach (var kv in s.Sources)
                {
                    bySource.TryGetValue(kv.Key, out int have);
                    bySource[kv.Key] = have + kv.Value;
                }
            }
            var supplyPlanets = ReadSupplyPlanets(gt, new HashSet<int>(sources.Keys.Select(k => k.Item)));
            var routes = EnabledPlanetRoutes(gt);
            var seen = new HashSet<(int, int, int)>();
            foreach (var kv in sources)
            {
                int consumer = kv.Key.Planet;
                int item = kv.Key.Item;
                int trips = kv.Value.Values.Sum();
                // Average vessels in flight per sample. Example: 240 vessel-samples over 60
                // samples give 4.
                double inFlight = (double)trips / samples;
                if (inFlight < MinShipsInFlight || IlsActions.NeverSuggest(consumer, item) || !supplyPlanets.TryGetValue(item, out var planets))
                {
                    continue;
                }
                double currentLy = kv.Value.Sum(s => s.Value * Ly(galaxy, consumer, s.Key)) / trips;
                // Share of trips coming from other stars. At 0.5 or more, a same-star supplier
                // qualifies without the distance gain.
                double otherStars = (double)kv.Value.Where(s => !SameStar(consumer, s.Key)).Sum(s => s.Value) / trips;
                SupplyPlanet best = null;
                double bestLy = double.MaxValue;
                foreach (var sp in planets.Values)
                {
                    if (sp.PlanetId == consumer || IlsActions.Dismissed.Contains(IlsActions.DismissKey(consumer, item, sp.PlanetId)))
                    {
                        continue;
                    }
                    double ly = Ly(galaxy, consumer, sp.PlanetId);
                    // Planets not closer than the best so far are skipped, and best changes only
                    // when a planet passes every test, so the nearest qualifying candidate is
                    // kept.
                    if (double.IsNaN(ly) || ly >= bestLy)
                    {
                        continue;
                    }
                    bool muchCloser = ly <= currentLy - MinGainLy && ly <= currentLy * (1 - MinGainShare);
                    bool sameStar = SameStar(consumer, sp.PlanetId) && otherStars >= 0.5;
                    if (!muchCloser && !sameStar)
                    {
                        continue;
                    }
                    if ((sp.Shippable > 0 || sp.Max > 0 && (double)sp.Count / sp.Max >= CandidateMinFill)
                        && HasHeadroom(sp.PlanetId, item)
                        && !IlsActions.RouteExists(gt, consumer, sp.PlanetId, item))
                    {
                        best = sp;
                        bestLy = ly;
                    }
                }
                if (best == null)
                {
                    continue;
                }
                // The third key part is 0, so the counter is per consumer and item whatever the
                // candidate. Keys missing from a report are removed below, so a gap restarts the
                // count.
                var key = (consumer, item, 0);
                seen.Add(key);
                routeHeld.TryGetValue(key, out int held);
                held++;
                routeHeld[key] = held;
                double currentTrip = RoundTripSeconds(currentLy);
                double candidateTrip = RoundTripSeconds(bestLy);
                // Round trips per hour that the vessels in flight make at the current distance.
                double tripsPerHour = inFlight / currentTrip * 3600;
                suppliers.TryGetValue(((long)best.PlanetId << 20) | (uint)item, out var stat);
                // ShipsFreed example: 4 vessels in flight at 10 ly (37.5 s), moved to a 0 ly
                // candidate (26.5 s), free 4 × (1 − 26.5 / 37.5) ≈ 1.17. WarpersPerHour counts
                // only trips from other stars, and only for a same-star candidate.
                var suggestion = new RouteSuggestion
                {
                    ConsumerPlanet = consumer, ItemId = item, CurrentLy = currentLy,
                    Candidate = best.PlanetId, CandidateLy = bestLy,
                    CandidateStations = best.Stations, CandidateCollectors = best.Collectors,
                    CandidateFillPct = best.Max == 0 ? 0 : 100.0 * best.Count / best.Max,
                    CandidateBusyPct = stat == null || stat.ShipStationSamples == 0
                        ? 0
                        : 100.0 * (stat.AllShipsOut + stat.Charging) / stat.ShipStationSamples,
                    CandidateSameStar = SameStar(consumer, best.PlanetId),
                    CurrentMostlyOtherStars = otherStars >= 0.5,
                    ShipsInFlight = inFlight,
                    ShipsFreed = inFlight * (1 - candidateTrip / currentTrip),
                    WarpersPerHour = SameStar(consumer, best.PlanetId) ? tripsPerHour * otherStars : 0,
                    HeldWindows = held,
                    Ready = held >= RouteReviewHoldWindows,
                };
                // Up to four current sources are listed, largest share first.
                foreach (var s in kv.Value.OrderByDescending(s => s.Value).Take(4))
                {
                    suggestion.Sources.Add(new SourceShare { PlanetId = s.Key, Ly = Ly(galaxy, consumer, s.Key), SharePct = 100.0 * s.Value / trips });
                }
                // Enabled routes to planets more than 0.01 ly farther away than the candidate are
                // listed as farther routes.
                if (routes.TryGetValue((consumer, item), out var enabled))
                {
                    suggestion.FartherRoutes.AddRange(enabled.Where(p => Ly(galaxy, consumer, p) > bestLy + 0.01));
                }
                report.RouteSuggestions.Add(suggestion);
            }
            foreach (var key in routeHeld.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                routeHeld.Remove(key);
            }
            // Largest vessel savings come first.
            report.RouteSuggestions.Sort((a, b) => b.ShipsFreed.CompareTo(a.ShipsFreed));
            BuildStaleRoutes(report, gt);
        }

        // The planet supplies the item and its vessels are not mostly out or charging.
        static bool HasHeadroom(int planet, int item)
        {
            // A planet with no window stats for the item has no headroom, while one sampled only
            // through collectors always has headroom. Example: 30 all-out plus 10 charging of 60
            // samples is 0.67, which is too busy.
            if (!suppliers.TryGetValue(((long)planet << 20) | (uint)item, out var sup) || sup.StationSamples == 0)
            {
                return false;
            }
            return sup.ShipStationSamples == 0
                || (double)(sup.AllShipsOut + sup.Charging) / sup.ShipStationSamples < CandidateMaxBusy;
        }

        // (planet, item) -> the other planets of its enabled planet-to-planet routes.
        static Dictionary<(int, int), List<int>> EnabledPlanetRoutes(GalacticTransport gt)
        {
            // Route keys pack the first astro id in the low 22 bits, the second in the next 22
            // bits, and the item from bit 44 up. Each enabled route is listed under both of its
            // ends.
            var routes = new Dictionary<(int, int), List<int>>();
            if (gt.astro2astroRoutes == null)
            {
                return routes;
            }
            foreach (var kv in gt.astro2astroRoutes)
            {
                if (kv.Value == null || !kv.Value.enable)
                {
                    continue;
                }
                int a = (int)(kv.Key & 0x3FFFFF);
                int b = (int)((kv.Key >> 22) & 0x3FFFFF);
                int item = (int)(kv.Key >> 44);
                if (a % 100 == 0 || b % 100 == 0)
                {
                    continue; // star-level routes
                }
                AddRoute(routes, (a, item), b);
                AddRoute(routes, (b, item), a);
            }
            return routes;
        }

        // Enabled routes whose item neither side supplies or asks for any more, or whose supply stayed empty.
        static void BuildStaleRoutes(IlsReport report, GalacticTransport gt)
        {
            // Checks each enabled planet-to-planet route against the current interstellar slots,
            // in order: no supply at either end, no demand at either end, or every supplying end
            // averaging under 2% fill over the window. Each stale route counts consecutive reports
            // in staleHeld and becomes Ready after RouteReviewHoldWindows; routes no longer stale
            // are forgotten.
            if (gt.astro2astroRoutes == null)
            {
                return;
            }
            var supplied = new HashSet<(int, int)>();
            var demanded = new HashSet<(int, int)>();
            var pool = gt.stationPool;
            for (int g = 1; g < gt.stationCursor && g < pool.Length; g++)
            {
                var sc = pool[g];
                if (sc == null || sc.gid != g || !sc.isStellar || sc.storage == null)
                {
                    continue;
                }
                foreach (var st in sc.storage)
                {
                    if (st.itemId <= 0)
                    {
                        continue;
                    }
                    if (st.remoteLogic == ELogisticStorage.Supply)
                    {
                        supplied.Add((sc.planetId, st.itemId));
                    }
                    else if (st.remoteLogic == ELogisticStorage.Demand)
                    {
                        demanded.Add((sc.planetId, st.itemId));
                    }
                }
            }
            var stillStale = new HashSet<(int, int, int)>();
            foreach (var kv in gt.astro2astroRoutes)
            {
                if (kv.Value == null || !kv.Value.enable)
                {
                    continue;
                }
                int a = (int)(kv.Key & 0x3FFFFF);
                int b = (int)((kv.Key >> 22) & 0x3FFFFF);
                int item = (int)(kv.Key >> 44);
                // Empty needs window stats for the planet and item, so a supplying end that was
                // never sampled is not empty.
                bool Empty(int planet) =>
                    suppliers.TryGetValue(((long)planet << 20) | (uint)item, out var sup)
                    && sup.StationSamples > 0 && sup.FillSum / sup.StationSamples < 0.02;
                // Star-level routes, item ids of 0 or less, and pairs that IlsActions never
                // suggests for are left alone.
                if (a % 100 == 0 || b % 100 == 0 || item <= 0 || IlsActions.NeverSuggest(a, item) || IlsActions.NeverSuggest(b, item))
                {
                    continue;
                }
                bool aSupplies = supplied.Contains((a, item));
                bool bSupplies = supplied.Contains((b, item));
                bool aDemands = demanded.Contains((a, item));
                bool bDemands = demanded.Contains((b, item));
                string reason = null;
                if (!aSupplies && !bSupplies)
                {
                    reason = L.T("neither planet supplies it any more", "两个星球都不再供应该物品");
                }
                else if (!aDemands && !bDemands)
                {
                    reason = L.T("neither planet asks for it any more", "两个星球都不再需求该物品");
                }
                else
                {
                    // An end that does not supply counts as empty, so a route with a single
                    // supplying end is stale when that end stayed empty.
                    bool aEmpty = !aSupplies || Empty(a);
                    bool bEmpty = !bSupplies || Empty(b);
                    if (aEmpty && bEmpty)
                    {
                        reason = L.T("its supply stayed empty all window (mined out?)", "其供应整个周期都是空的（已采空？）");
                    }
                }
                if (reason == null)
                {
                    continue;
                }
                var key = (a, b, item);
                stillStale.Add(key);
                staleHeld.TryGetValue(key, out int held);
                staleHeld[key] = ++held;
                report.StaleRoutes.Add(new StaleRoute
                {
                    AstroA = a, AstroB = b, ItemId = item, Reason = reason,
                    Ours = IlsActions.IsOurComment(kv.Value.comment),
                    HeldWindows = held, Ready = held >= RouteReviewHoldWindows,
                });
            }
            foreach (var key in staleHeld.Keys.Where(k => !stillStale.Contains(k)).ToList())
            {
                staleHeld.Remove(key);
            }
        }

        /// <summary>
        /// Appends a planet to the list under the key, creating the list on first use. Duplicates
        /// are kept.
        /// </summary>
        internal static void AddRoute(Dictionary<(int, int), List<int>> routes, (int, int) key, int planet)
        {
            if (!routes.TryGetValue(key, out var list))
            {
                list = new List<int>();
                routes[key] = list;
            }
            list.Add(planet);
        }

        /// <summary>
        /// Window counts for one demand slot: samples taken and dry ones with their causes. The
        /// location fields identify the slot for actions and reports.
        /// </summary>
        sealed class SlotStat
        {
            public int ItemId, Gid, StationId, Slot, PlanetId;
            public int Samples, Dry;
            public ERemoteRoutePriority Priority;
            public Dictionary<int, int> Sources; // source planet id -> vessels seen bringing the item
            public bool CollectorsOff;           // a switched-off collector on this planet, this sample
            public readonly int[] Cause = new int[DryCauses.Count]; // indexed by DryCause
        }

        /// <summary>
        /// Window sums for one (planet, item) of interstellar supply. Stations and Collectors hold
        /// the last sample's counts; every other count sums over the window.
        /// </summary>
        sealed class SupplierStat
        {
            public int PlanetId, ItemId;
            public int Stations, Collectors;
            public long StationSamples, ShipStationSamples, AllShipsOut, Charging;
            public double FillSum;
            public long ShipsSum, WorkSum; // owned, and out on transport, over all ship samples
            public long OwnTrips, FetchedTrips; // trips flown by its own vessels / by other planets' vessels
            /// <summary>
            /// Trips between different planets with a known distance, and the sum of those
            /// distances.
            /// </summary>
            public long DistTrips;
            public double DistLySum;
        }

        /// <summary>
        /// Per-item shippable supply slots across all stations, from one sample.
        /// </summary>
        sealed class SupplyAgg
        {
            public int Shippable;       // supply slots with stock to ship
            public int CollectorShippable;
        }

        /// <summary>
        /// Snapshot of one planet's interstellar supply of one item at report time.
        /// </summary>
        sealed class SupplyPlanet
        {
            public int PlanetId;
            public int Stations, Collectors;
            public int Shippable; // supply slots with stock to ship
            public long Count, Max;
        }
    }
}
