// Stand-in for the game's own classes that the plug-in reads and changes. Plain data that a
// caller fills, with the few game methods the plug-in calls working on that data. It simulates
// nothing: no ships fly and nothing is produced unless a caller sets the fields.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameMain
{
    public static GameData data;
    public static GalaxyData galaxy;
    public static GameHistoryData history;
    public static bool isRunning, isPaused;
    public static long gameTick;
    /// <summary>Starts a new game (the host fills data, galaxy and history first).</summary>
    public static void Begin() { isRunning = true; }
}

public class GameData
{
    public GalacticTransport galacticTransport = new GalacticTransport();
    public GameStatData statistics = new GameStatData();
    public int factoryCount;
    public PlanetFactory[] factories = new PlanetFactory[0];
}

public class GameHistoryData
{
    public int logisticShipCarries = 1000;
    public int remoteStationExtraStorage, localStationExtraStorage;
    public float logisticShipSailSpeedModified = 25500f, logisticShipWarpSpeedModified = 5100000f;
}

public class AstroData { public VectorLF3 uPos; }
public class StarData { public int id; public string displayName; }
public class PlanetData { public int id; public string displayName; public PlanetFactory factory; }

public class GalaxyData
{
    public AstroData[] astrosData = new AstroData[0];
    public readonly Dictionary<int, PlanetData> planets = new Dictionary<int, PlanetData>();
    public readonly Dictionary<int, StarData> stars = new Dictionary<int, StarData>();
    public PlanetData PlanetById(int id) => planets.TryGetValue(id, out var p) ? p : null;
    public StarData StarById(int id) => stars.TryGetValue(id, out var s) ? s : null;
}

public struct EntityData { public int protoId; }

public class PlanetFactory
{
    public int index;
    public PlanetData planet;
    public EntityData[] entityPool = new EntityData[1];
    public PlanetTransport transport;
    public FactorySystem factorySystem = new FactorySystem();
}

public class FactorySystem
{
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[1];
    public int assemblerCursor = 1;
}

/// <summary>A producer: every timeSpend ticks at speed 10000 it makes productCounts of products.</summary>
public struct AssemblerComponent
{
    public int id, recipeId, speed, timeSpend;
    public int[] products, productCounts;
}

public enum ELogisticStorage { None, Supply, Demand }
public enum ERemoteRoutePriority { Ignore, Prioritize, Designated }

public struct StationStore
{
    public int itemId, count, max, remoteOrder;
    public ELogisticStorage localLogic, remoteLogic;
}

public struct ShipData { public int itemId, otherGId; }

public class StationComponent
{
    public int id, gid, planetId, entityId;
    public bool isStellar, isCollector, isVeinCollector, includeOrbitCollector = true;
    public StationStore[] storage;
    public int deliveryShips = 100;
    public int idleShipCount, workShipCount, idleDroneCount, workDroneCount;
    public long energy;
    public ShipData[] workShipDatas = new ShipData[0];
    public ERemoteRoutePriority routePriority = ERemoteRoutePriority.Prioritize;
}

public class PlanetTransport
{
    public StationComponent[] stationPool = new StationComponent[1];
    public int stationCursor = 1;
    public StationComponent GetStationComponent(int id) => id > 0 && id < stationPool.Length ? stationPool[id] : null;
    public void SetStationStorage(int id, int slot, int itemId, int max, ELogisticStorage local, ELogisticStorage remote, object player)
    {
        var st = GetStationComponent(id).storage;
        st[slot].itemId = itemId; st[slot].max = max; st[slot].localLogic = local; st[slot].remoteLogic = remote;
    }
}

public class AstroRoute { public bool enable; public string comment = ""; }

public class GalacticTransport
{
    public StationComponent[] stationPool = new StationComponent[1];
    public int stationCursor = 1;
    public Dictionary<long, AstroRoute> astro2astroRoutes = new Dictionary<long, AstroRoute>();
    // Route keys hold the lower astro id in bits 0-21, the other in 22-43 and the item from bit 44.
    static long Key(int a, int b, int item) =>
        ((long)item << 44) | ((long)Math.Max(a, b) << 22) | (uint)Math.Min(a, b);
    AstroRoute Route(int a, int b, int item) => astro2astroRoutes.TryGetValue(Key(a, b, item), out var r) ? r : null;
    public bool IsAstro2AstroRouteExist(int a, int b, int item) => Route(a, b, item) != null;
    public bool IsAstro2AstroRouteEnable(int a, int b, int item) => Route(a, b, item)?.enable == true;
    public void SetAstro2AstroRouteEnable(int a, int b, int item, bool on) { var r = Route(a, b, item); if (r != null) r.enable = on; }
    public void SetAstro2AstroRouteComment(int a, int b, int item, string c) { var r = Route(a, b, item); if (r != null) r.comment = c; }
    public void AddAstro2AstroRoute(int a, int b, int item) { if (Route(a, b, item) == null) astro2astroRoutes[Key(a, b, item)] = new AstroRoute { enable = true }; }
    public void RemoveAstro2AstroRoute(int a, int b, int item) => astro2astroRoutes.Remove(Key(a, b, item));
}

public class GameStatData
{
    public ProductionStatistics production = new ProductionStatistics();
    public TrafficStatistics traffic = new TrafficStatistics();
}
public class ProductionStatistics { public FactoryProductionStat[] factoryStatPool = new FactoryProductionStat[0]; }
public class TrafficStatistics { public FactoryTrafficStat[] factoryTrafficPool = new FactoryTrafficStat[0]; }
/// <summary>total[6] is produced, total[13] consumed, over the save.</summary>
public class ProductStat { public int itemId; public long[] total = new long[14]; public float refProductSpeed; }
public class FactoryProductionStat
{
    public ProductStat[] productPool = new ProductStat[1];
    public int productCursor = 1;
    public int[] productIndices = new int[12000];
}
public class TrafficStat { public long[] total = new long[14]; }
public class FactoryTrafficStat { public TrafficStat[] trafficPool = new TrafficStat[1]; public int[] itemIndices = new int[12000]; }

public class PrefabDesc { public int stationMaxItemCount; }
public class ItemProto { public int ID; public string name; public PrefabDesc prefabDesc; }
public class ItemProtoSet
{
    public readonly Dictionary<int, ItemProto> protos = new Dictionary<int, ItemProto>();
    public ItemProto Select(int id) => protos.TryGetValue(id, out var p) ? p : null;
}
public static class LDB { public static ItemProtoSet items = new ItemProtoSet(); }

public class UIGame { public bool active = true; }
public class UIRoot : MonoBehaviour { public static UIRoot instance; public UIGame uiGame = new UIGame(); }

public static class UIRealtimeTip
{
    public static readonly List<string> Shown = new List<string>();
    /// <summary>
    /// This stub only records the text and ignores sound and delay, while the game shows the text
    /// on screen as a tip.
    /// </summary>
    public static void Popup(string text, bool sound, int delay) => Shown.Add(text);
}

/// <summary>The game's sound player: plays a named UI sound.</summary>
public static class VFAudio
{
    public static readonly List<string> Played = new List<string>();
    /// <summary>
    /// This stub only records the name when play is true. It plays nothing and returns nothing,
    /// where the game's Create returns the sound object it makes.
    /// </summary>
    public static void Create(string name, object parent, Vector3 pos, bool play) { if (play) Played.Add(name); }
}

/// <summary>The game's save and load; the host saves its own state, here it only names the file.</summary>
public static class GameSave
{
    public static string SaveFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "save");
    /// <summary>
    /// This stub writes no save: it only makes the folder and returns true, where the game writes
    /// the save file there. The plug-in's postfix then writes its own file.
    /// </summary>
    public static bool SaveCurrentGame(string saveName) { System.IO.Directory.CreateDirectory(SaveFolder); return true; }
    /// <summary>
    /// This stub reads nothing and returns true, unlike the game, which loads the save. Game data
    /// therefore stays as the caller set it, and only the plug-in's postfix acts.
    /// </summary>
    public static bool LoadCurrentGame(string saveName) => true;
}

/// <summary>The game's language setting.</summary>
public static class Localization { public static bool isZHCN; }
