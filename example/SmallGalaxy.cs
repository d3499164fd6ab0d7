using UnityEngine;

namespace RouteOptimizer.Example
{
    /// <summary>
    /// The game's part: two stars, three planets with one interstellar station each. Iron ingots are
    /// made and stocked on Beta I, 10 light years away, and also stocked on Alpha II, next to Alpha I,
    /// whose demand slot is empty while two of its vessels fetch from Beta I.
    /// </summary>
    public static class SmallGalaxy
    {
        public const int Iron = 1101, Ils = 2104;
        public const int Consumer = 101, Near = 102, Far = 201;

        public static void Build()
        {
            LDB.items.protos[Iron] = new ItemProto { ID = Iron, name = "Iron Ingot" };
            LDB.items.protos[Ils] = new ItemProto { ID = Ils, name = "Interstellar Logistics Station",
                prefabDesc = new PrefabDesc { stationMaxItemCount = 10000 } };
            var galaxy = new GalaxyData { astrosData = new AstroData[300] };
            for (int i = 0; i < galaxy.astrosData.Length; i++) galaxy.astrosData[i] = new AstroData();
            galaxy.stars[1] = new StarData { id = 1, displayName = "Alpha" };
            galaxy.stars[2] = new StarData { id = 2, displayName = "Beta" };
            galaxy.astrosData[200].uPos = new VectorLF3(24000000, 0, 0);
            var data = new GameData();
            GameMain.data = data;
            GameMain.galaxy = galaxy;
            GameMain.history = new GameHistoryData();
            GameMain.gameTick = 0;
            var gt = data.galacticTransport;
            gt.stationPool = new StationComponent[4];
            gt.stationCursor = 4;
            data.factories = new PlanetFactory[3];
            data.factoryCount = 3;
            data.statistics.production.factoryStatPool = new FactoryProductionStat[3];
            data.statistics.traffic.factoryTrafficPool = new FactoryTrafficStat[3];

            var far = AddPlanet(Far, "Beta I", 24100000, 0, new StationStore { itemId = Iron, count = 9000, max = 10000, remoteLogic = ELogisticStorage.Supply });
            far.idleShipCount = 5;
            var near = AddPlanet(Near, "Alpha II", -200000, 1, new StationStore { itemId = Iron, count = 8000, max = 10000, remoteLogic = ELogisticStorage.Supply });
            near.idleShipCount = 10;
            var consumer = AddPlanet(Consumer, "Alpha I", 100000, 2, new StationStore { itemId = Iron, count = 0, max = 10000, remoteOrder = 2000, remoteLogic = ELogisticStorage.Demand });
            consumer.workShipCount = 2;
            consumer.workShipDatas = new[] { new ShipData { itemId = Iron, otherGId = far.gid }, new ShipData { itemId = Iron, otherGId = far.gid } };

            // Beta I's smelters: two of them, each one ingot a second at full speed.
            var fs = data.factories[0].factorySystem;
            fs.assemblerPool = new AssemblerComponent[3];
            fs.assemblerCursor = 3;
            for (int i = 1; i < 3; i++)
                fs.assemblerPool[i] = new AssemblerComponent { id = i, recipeId = 1, speed = 10000, timeSpend = 60, products = new[] { Iron }, productCounts = new[] { 1 } };
        }

        static StationComponent AddPlanet(int id, string name, double x, int index, StationStore slot)
        {
            var data = GameMain.data;
            var planet = new PlanetData { id = id, displayName = name };
            GameMain.galaxy.planets[id] = planet;
            GameMain.galaxy.astrosData[id].uPos = new VectorLF3(x, 0, 0);
            var factory = new PlanetFactory { index = index, planet = planet, transport = new PlanetTransport() };
            factory.entityPool = new[] { new EntityData(), new EntityData { protoId = Ils } };
            planet.factory = factory;
            data.factories[index] = factory;
            data.statistics.production.factoryStatPool[index] = new FactoryProductionStat();
            data.statistics.traffic.factoryTrafficPool[index] = new FactoryTrafficStat();
            int gid = index + 1;
            var sc = new StationComponent { id = 1, gid = gid, planetId = id, entityId = 1, isStellar = true,
                storage = new[] { slot }, energy = 2000000000L };
            factory.transport.stationPool = new[] { null, sc };
            factory.transport.stationCursor = 2;
            data.galacticTransport.stationPool[gid] = sc;
            return sc;
        }

        /// <summary>
        /// One game tick and one rendered frame. Frames run as fast as they can, with a short
        /// pause each game second in which the plug-in's report, built off the frame loop, moves on.
        /// </summary>
        public static void Frame()
        {
            GameMain.gameTick++;
            Player.Frame();
            if (GameMain.gameTick % 60 == 0) System.Threading.Thread.Sleep(1);
        }
    }
}
