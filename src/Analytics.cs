/*
 * Holds the plain data model for a shortage report. The classes are filled and read by other code
 * and carry almost no logic of their own. DryCauses turns each DryCause into a short label and a
 * longer hint, each given as an English and a Chinese text passed to L.T. IlsReport is the root
 * object: a tick and a sample count, plus lists and int-keyed dictionaries of per-item,
 * per-planet, supplier, route and stale-route records. Many numeric fields start as NaN to mean
 * unknown, so readers must test them with double.IsNaN rather than comparing them to zero.
 */
using System.Collections.Generic;

namespace RouteOptimizer
{
    // ---------------------------------------------------------------------------
    //  Report model: per item, the remote stations asking for it, why their slots
    //  are empty, and which distant supply stations serve them.
    // ---------------------------------------------------------------------------

    /// <summary>Why supply slots sit empty.</summary>
    public static class DryCauses
    {
        /// <summary>
        /// Sets the length of every ItemShortage.CausePct array. Label and Explain handle five
        /// named causes plus a default, six texts in all, so any added DryCause needs this count
        /// and both switches changed together.
        /// </summary>
        public const int Count = 6;
        /// <summary>
        /// Gives the short text for a cause. Any value without its own case, including an integer
        /// cast to DryCause that is outside its range, gets the default label.
        /// </summary>
        public static string Label(DryCause c)
        {
            switch (c)
            {
                case DryCause.MakeMore: return L.T("make more", "需增产");
                case DryCause.RaiseMax: return L.T("raise the slot limit", "需提高上限");
                case DryCause.TripTooLong: return L.T("trips too long", "航程过长");
                case DryCause.NotDispatched: return L.T("nothing dispatched", "未派船");
                case DryCause.MoreShips: return L.T("no idle ships", "无空闲运输船");
                // Besides slow deliveries, this branch catches every value not matched above, so a
                // new enum member shows this label until it is given its own case.
                default: return L.T("deliveries slow", "送货太慢");
            }
        }
        /// <summary>
        /// Gives the longer hint for a cause, with the same case order and the same default
        /// fallback as Label. A new cause must be added to both switches, or its label and hint
        /// will disagree.
        /// </summary>
        public static string Explain(DryCause c)
        {
            switch (c)
            {
                case DryCause.MakeMore:
                    return L.T("No supply station has stock to ship: produce more.", "没有供应站有可发货的库存：需要增加产量。");
                // RaiseMax means the limit is full when goods in transit are counted, while some
                // of the slot is not yet on the way.
                case DryCause.RaiseMax:
                    return L.T("The slot limit is full counting what is on the way, so the station can't order more. " +
                               "Raise the limit.", "计入在途货物后栏位上限已满，站点无法再订购。请提高上限。");
                // TripTooLong differs from RaiseMax: here the slot is at its maximum and all of it
                // is in transit, so raising the limit cannot help and only a shorter route can.
                case DryCause.TripTooLong:
                    return L.T("The slot is at its maximum with all of it on the way: more is used during a round " +
                               "trip than a full slot holds. Get it from closer: routes to nearer supply, or " +
                               "local supply on the planet.",
                               "栏位已是最大上限且全部在途：一次往返期间的消耗超过满栏位的容量。请从更近处获取：设置到更近供应的航线，或使用本星球的本地供应。");
                case DryCause.NotDispatched:
                    return L.T("Nothing is on the way although suppliers have stock: check range, warpers, energy " +
                               "and route priority.",
                               "供应方有库存但没有货物在途：请检查运输距离、翘曲器、能量和航线优先级。");
                case DryCause.MoreShips:
                    return L.T("Shipments are coming but the station has no idle ship to fetch more.",
                               "有货物在途，但站点没有空闲运输船去取更多。");
                default:
                    return L.T("Shipments are coming and more could be ordered, but they arrive too slowly: " +
                               "supply stations may be busy or far away.",
                               "有货物在途且还能订购更多，但到货太慢：供应站可能很忙或距离太远。");
            }
        }
    }

    public sealed class ItemShortage
    {
        public int ItemId;
        public string Name;
        /// <summary>
        /// Percentage of the sampled window that this item's demand slots spent empty.
        /// </summary>
        public double DryPct;
        public int DemandSlots;
        public int SlotsDry10;
        public DryCause MainCause;
        public int SupplyStations;
        public int SupplyShippable;
        /// <summary>Dry time by cause, % of window.</summary>
        public double[] CausePct = new double[DryCauses.Count];
        // --- NaN = unknown ---
        public double ProducedPerMin = double.NaN;
        public double ConsumedPerMin = double.NaN;
        public double SupplyFillPct = double.NaN;
    }

    /// <summary>One supplier planet's portion of a consumer's intake.</summary>
    public sealed class SourceShare
    {
        public int PlanetId;
        public double Ly;
        /// <summary>
        /// Percentage of the consumer's intake that came from this planet; the shares of one
        /// consumer are read together.
        /// </summary>
        public double SharePct;
    }

    /// <summary>One planet a consumer's route could point at instead.</summary>
    public sealed class SupplyOption
    {
        public int PlanetId;
        public double Ly;
        public double FillPct;
        public int Stations;
        public bool RouteSet;
        public bool Closer;
    }

    /// <summary>A demand slot, kept by id.</summary>
    public sealed class StationSlot
    {
        public int Gid;
        public int PlanetId;
        public int StationId;
        public int Slot;
        public int ItemId;
    }

    /// <summary>What happens if a consumer's demand is met on its own planet.</summary>
    public sealed class LocalAdvice
    {
        public int Suppliers;
        public int Miners;
        public long Stock;
        public int WithoutDrones;
        /// <summary>
        /// Readonly, so the list object is fixed and starts empty; code fills it in place rather
        /// than replacing it.
        /// </summary>
        public readonly List<StationSlot> NotLocalDemand = new List<StationSlot>();
        public int AlreadyLocal;
    }

    public sealed class PlanetAdvice
    {
        public int PlanetId;
        public int ItemId;
        public int StarvedSlots;
        public double DryPct;
        public DryCause MainCause;
        public int NotPrioritize;
        public LocalAdvice Local;
        /// <summary>
        /// Stays NaN until a distance average can be computed, for example when no sources are
        /// known.
        /// </summary>
        public double AvgLy = double.NaN;
        /// <summary>
        /// Both lists start empty; their entries are added after the object is created.
        /// </summary>
        public readonly List<SourceShare> Sources = new List<SourceShare>();
        public readonly List<SupplyOption> Options = new List<SupplyOption>();
    }

    public sealed class SupplierPlanet
    {
        public int PlanetId;
        public int Stations;
        public double FillPct;
        public double AllShipsOutPct;
        public double ShareOfStarvedPct;
        public bool Saturated;
    }

    public sealed class SupplierAdvice
    {
        public int ItemId;
        public readonly List<SupplierPlanet> Planets = new List<SupplierPlanet>();
        public bool MostlyTripTooLong;
    }

    public sealed class SupplyRow
    {
        public int PlanetId;
        public int ItemId;
        public int SupplyIls;
        public double FillPct;
        public double AllShipsOutPct;
        public double ChargingPct;
        public SupplyLimit Limit;
        public int SuggestedExtraIls;
        // NaN = unknown
        public double CapacityPerMin = double.NaN;
        public double ProducedPerMin = double.NaN;
        public double UsedPerMin = double.NaN;
        public double ShippedPerMin = double.NaN;
        public double PerIlsPerMin = double.NaN;
        public double ExportPerMin = double.NaN;
        public double CarryPerMin = double.NaN;
        public double CarryPerIlsPerMin = double.NaN;
        public double AvgLy = double.NaN;
        public double LoadShare = double.NaN;
        /// <summary>
        /// Starts as an empty string rather than null, so callers can display it without a null
        /// check.
        /// </summary>
        public string Verdict = "";
    }

    public sealed class RouteSuggestion
    {
        public int ConsumerPlanet;
        public int ItemId;
        public double CurrentLy;
        /// <summary>
        /// Readonly lists fixed at construction; filling them in place keeps any other reference to
        /// the same suggestion current.
        /// </summary>
        public readonly List<int> FartherRoutes = new List<int>();
        public readonly List<SourceShare> Sources = new List<SourceShare>();
        public int Candidate;
        public double CandidateLy;
        public double CandidateFillPct;
        public double CandidateBusyPct;
        public int CandidateStations;
        public bool CandidateSameStar;
        public bool CurrentMostlyOtherStars;
        public double ShipsInFlight;
        public double ShipsFreed;
        public double WarpersPerHour;
        public int HeldWindows;
        public bool Ready;
    }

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
        /// <summary>
        /// Long, so large tick counts do not overflow.
        /// </summary>
        public long Tick;
        public int Samples;
        public readonly List<ItemShortage> Shortages = new List<ItemShortage>();
        public readonly List<PlanetAdvice> Planets = new List<PlanetAdvice>();
        /// <summary>
        /// Keyed by an int, one SupplierAdvice per key; adding the same key twice with Add throws,
        /// so writers must check or use the indexer.
        /// </summary>
        public readonly Dictionary<int, SupplierAdvice> Suppliers = new Dictionary<int, SupplierAdvice>();
        /// <summary>
        /// Each key maps to a list of rows that the writer creates and then fills.
        /// </summary>
        public readonly Dictionary<int, List<SupplyRow>> Supply = new Dictionary<int, List<SupplyRow>>();
        public readonly List<RouteSuggestion> RouteSuggestions = new List<RouteSuggestion>();
        /// <summary>
        /// Like the other collections here, starts empty with each new report.
        /// </summary>
        public readonly List<StaleRoute> StaleRoutes = new List<StaleRoute>();
    }
}
