/*
 * Defines the causes of an empty delivery slot, with a short label and a one-sentence remedy for
 * each, and the plain classes that carry a station review's findings. An IlsReport gathers one
 * pass's results under a tick and a sample count: item shortages, per-planet advice, supplier and
 * supply rows, route suggestions and stale routes. Every text in the two switches goes through L.T
 * with an English and a Chinese version side by side. Numeric fields that start at NaN stay NaN
 * until something sets them.
 */
using System.Collections.Generic;

namespace RouteOptimizer
{
    /// <summary>Why a delivery-starved slot is empty.</summary>
    public enum DryCause
    {
        MakeMore, RaiseMax, TripTooLong, NotDispatched, MoreShips, CollectorsOff, DeliverySlow,
    }

    /// <summary>What bounds a supplier's shipping: not known yet, its throughput, or its ILS.</summary>
    public enum SupplyLimit { Unknown, Throughput, Ils }

    /// <summary>Why a delivery-starved slot is empty, in the terms the game lets you act on.</summary>
    public static class DryCauses
    {
        /// <summary>
        /// Seven matches the six named cases plus the default branch in Label and Explain.
        /// ItemShortage.CausePct is sized by this value, so indexing it with a cause at 7 or above
        /// throws IndexOutOfRangeException.
        /// </summary>
        public const int Count = 7;

        /// <summary>Short name for a cause.</summary>
        public static string Label(DryCause c)
        {
            // Each named cause has its own label. Any other value falls to the default "deliveries
            // slow", including a DryCause cast from an out-of-range number.
            switch (c)
            {
                case DryCause.MakeMore: return L.T("make more", "需增产");
                case DryCause.RaiseMax: return L.T("raise the slot limit", "需提高上限");
                case DryCause.TripTooLong: return L.T("trips too long", "航程过长");
                case DryCause.NotDispatched: return L.T("nothing dispatched", "未派船");
                case DryCause.MoreShips: return L.T("no idle ships", "无空闲运输船");
                case DryCause.CollectorsOff: return L.T("orbital collectors off", "轨道采集器已关闭");
                default: return L.T("deliveries slow", "送货太慢");
            }
        }

        /// <summary>One sentence: what it means and what to do about it.</summary>
        public static string Explain(DryCause c)
        {
            // Uses the same cases and the same fallback as Label, so a cause's short label and its
            // sentence always describe the same thing.
            switch (c)
            {
                case DryCause.MakeMore:
                    return L.T("No supply station has stock to ship: produce more.",
                               "没有供应站有可发货的库存：需要增加产量。");
                case DryCause.RaiseMax:
                    return L.T("The slot limit is full counting what is on the way, so the station can't order more. Raise the limit.",
                               "计入在途货物后栏位上限已满，站点无法再订购。请提高上限。");
                // Unlike RaiseMax, the limit is already at its maximum here. Raising it is no
                // longer possible, so the advice moves to shortening the trip.
                case DryCause.TripTooLong:
                    return L.T("The slot is at its maximum with all of it on the way: more is used during a round trip than a full slot holds. Get it from closer: routes to nearer supply, or local supply on the planet.",
                               "栏位已是最大上限且全部在途：一次往返期间的消耗超过满栏位的容量。请从更近处获取：设置到更近供应的航线，或使用本星球的本地供应。");
                case DryCause.NotDispatched:
                    return L.T("Nothing is on the way although suppliers have stock: check range, warpers, energy and route priority.",
                               "供应方有库存但没有货物在途：请检查运输距离、翘曲器、能量和航线优先级。");
                case DryCause.MoreShips:
                    return L.T("Shipments are coming but the station has no idle ship to fetch more.",
                               "有货物在途，但站点没有空闲运输船去取更多。");
                // This is the only explanation that asks the player to mark the setting in the
                // report. A deliberate switch-off can then be told apart from a mistake.
                case DryCause.CollectorsOff:
                    return L.T("Nothing is on the way, and the ILS has Orbital Collector switched off, so it can't fetch from the gas giant collectors that have stock. If that is deliberate (to use locally made supply first), mark it below.",
                               "没有货物在途，且该站关闭了轨道采集器选项，因此无法从有库存的气态巨星采集器取货。如果这是有意为之（优先使用本地生产的供应），请在下方标记。");
                default:
                    return L.T("Shipments are coming and more could be ordered, but they arrive too slowly: supply stations may be busy or far away.",
                               "有货物在途且还能订购更多，但到货太慢：供应站可能很忙或距离太远。");
            }
        }
    }

    /// <summary>One item whose delivery-starved slots are too many: how many, and what for.</summary>
    public sealed class ItemShortage
    {
        public int ItemId;
        public string Name;
        /// <summary>Average share of the item's slots that were empty on delivery.</summary>
        public double DryPct;
        public int DemandSlots;
        public int SlotsDry10;
        public DryCause MainCause;
        /// <summary>Share of starved slots in each cause, in <see cref="DryCauses"/> order.</summary>
        public double[] CausePct = new double[DryCauses.Count];
        public int SupplyStations;
        public int SupplyShippable;
        /// <summary>Production and consumption from the game's own product statistics, when known.</summary>
        public double ProducedPerMin = double.NaN;
        public double ConsumedPerMin = double.NaN;
        public double SupplyFillPct = double.NaN;
    }

    /// <summary>A share of a planet's deliveries by the planet they came from.</summary>
    public sealed class SourceShare
    {
        public int PlanetId;
        public double Ly;
        public double SharePct;
    }

    /// <summary>Another planet that holds this demand's item.</summary>
    public sealed class SupplyOption
    {
        public int PlanetId;
        public double Ly;
        public double FillPct;
        public int Stations;
        public int Collectors;
        public bool RouteSet;
        /// <summary>Nearer than the planet this demand gets it from now.</summary>
        public bool Closer;
    }

    /// <summary>One starved delivery slot: where, which station, what.</summary>
    public sealed class StationSlot
    {
        public int Gid;
        public int PlanetId;
        public int StationId;
        public int Slot;
        public int ItemId;
    }

    /// <summary>What a demand could be supplied by on its own planet.</summary>
    public sealed class LocalAdvice
    {
        public int Suppliers;
        public int Miners;
        public long Stock;
        public int WithoutDrones;
        public int AlreadyLocal;
        /// <summary>
        /// readonly fixes only the reference. The list exists from construction and is filled in
        /// place rather than replaced.
        /// </summary>
        public readonly List<StationSlot> NotLocalDemand = new List<StationSlot>();
    }

    /// <summary>A planet's starved demand for one item, with its causes and where supply could come from.</summary>
    public sealed class PlanetAdvice
    {
        public int PlanetId;
        public int ItemId;
        public int StarvedSlots;
        public double DryPct;
        public DryCause MainCause;
        /// <summary>
        /// Starts at NaN rather than zero, since a distance of zero light years is a meaningful
        /// value.
        /// </summary>
        public double AvgLy = double.NaN;
        /// <summary>Where the planet's deliveries actually came from.</summary>
        public readonly List<SourceShare> Sources = new List<SourceShare>();
        public readonly List<SupplyOption> Options = new List<SupplyOption>();
        public int NotPrioritize;
        public readonly List<StationSlot> StarvedStations = new List<StationSlot>();
        public readonly List<StationSlot> CollectorsOff = new List<StationSlot>();
        /// <summary>
        /// Has no initializer, so it is null until assigned. Unlike the lists above, check it
        /// before reading it.
        /// </summary>
        public LocalAdvice Local;
    }

    /// <summary>A planet supplying an item: its stations, fill and how busy its ships are.</summary>
    public sealed class SupplierPlanet
    {
        public int PlanetId;
        public int Stations;
        public int Collectors;
        public double FillPct;
        public double AllShipsOutPct;
        public double ShareOfStarvedPct;
        public bool Saturated;
    }

    public sealed class SupplierAdvice
    {
        public int ItemId;
        /// <summary>Its demands mostly wait on trips too long.</summary>
        public bool MostlyTripTooLong;
        public readonly List<SupplierPlanet> Planets = new List<SupplierPlanet>();
    }

    public sealed class SupplyRow
    {
        public int PlanetId;
        public int ItemId;
        public int SupplyIls;
        public int Collectors;
        public double FillPct;
        public double AllShipsOutPct;
        public double ChargingPct;
        public SupplyLimit Limit;
        public int SuggestedExtraIls;
        public double CapacityPerMin = double.NaN;
        /// <summary>
        /// All three rates start unknown together. A row can have some of them set and others still
        /// NaN, so check each one separately.
        /// </summary>
        public double ProducedPerMin = double.NaN, UsedPerMin = double.NaN, ShippedPerMin = double.NaN;
        public double PerIlsPerMin = double.NaN;
        public double ExportPerMin = double.NaN;
        public double CarryPerMin = double.NaN, CarryPerIlsPerMin = double.NaN;
        public double AvgLy = double.NaN;
        public double LoadShare = double.NaN;
        /// <summary>
        /// Starts as an empty string rather than null, so it can be concatenated or tested for
        /// length without a null check.
        /// </summary>
        public string Verdict = "";
    }

    /// <summary>A planet a consumer could take an item from instead of where it gets it now.</summary>
    public sealed class RouteSuggestion
    {
        public int ConsumerPlanet;
        public int ItemId;
        public double CurrentLy;
        public int Candidate;
        public double CandidateLy;
        public double CandidateFillPct;
        public double CandidateBusyPct;
        public int CandidateStations;
        public int CandidateCollectors;
        public bool CandidateSameStar;
        public bool CurrentMostlyOtherStars;
        public double ShipsInFlight;
        public double ShipsFreed;
        public double WarpersPerHour;
        public int HeldWindows;
        public bool Ready;
        public readonly List<SourceShare> Sources = new List<SourceShare>();
        public readonly List<int> FartherRoutes = new List<int>();
    }

    /// <summary>A route between two astros for an item, and why it is no longer worth keeping.</summary>
    public sealed class StaleRoute
    {
        public int AstroA;
        public int AstroB;
        public int ItemId;
        public string Reason;
        public bool Ours;
        public int HeldWindows;
        public bool Ready;
    }

    public sealed class IlsReport
    {
        public long Tick;
        public int Samples;
        public int NewSlotsWaiting;
        /// <summary>
        /// ValueTuple keys compare by value. The same pair of ints therefore always maps to a
        /// single entry, whichever instance of the tuple is used to look it up.
        /// </summary>
        public readonly Dictionary<(int, int), int> HiddenCollectorsOff = new Dictionary<(int, int), int>();
        public readonly List<ItemShortage> Shortages = new List<ItemShortage>();
        public readonly List<PlanetAdvice> Planets = new List<PlanetAdvice>();
        /// <summary>
        /// Looking up a key that is not present with the indexer throws KeyNotFoundException. Use
        /// TryGetValue when an item may have no entry.
        /// </summary>
        public readonly Dictionary<int, SupplierAdvice> Suppliers = new Dictionary<int, SupplierAdvice>();
        /// <summary>
        /// Each row also carries its own PlanetId and ItemId, so a row read out of its list still
        /// identifies where it belongs.
        /// </summary>
        public readonly Dictionary<int, List<SupplyRow>> Supply = new Dictionary<int, List<SupplyRow>>();
        public readonly List<RouteSuggestion> RouteSuggestions = new List<RouteSuggestion>();
        /// <summary>
        /// Every collection is created together with the report. A pass that finds nothing leaves
        /// empty lists and dictionaries rather than nulls, so callers can iterate without checking.
        /// </summary>
        public readonly List<StaleRoute> StaleRoutes = new List<StaleRoute>();
    }
}
