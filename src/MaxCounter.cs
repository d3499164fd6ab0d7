using System;
using System.Collections.Generic;

namespace RouteOptimizer
{
    /// <summary>
    /// Counts, over several frames, how much of an item each asked-for factory can make per minute
    /// at full speed: the sum over its producers of that item. Results stay readable until Reset.
    /// </summary>
    internal static class MaxCounter
    {
        /// <summary>Producers looked at per frame.</summary>
        const int PerStep = 2000;
        static readonly Dictionary<(int Item, int Factory), double> counted = new Dictionary<(int, int), double>();
        static readonly Queue<int> factories = new Queue<int>();
        static HashSet<int> items = new HashSet<int>();
        static Dictionary<int, double> sums;
        static int cursor;

        public static bool Running { get { return factories.Count > 0; } }

        public static void Reset()
        {
            counted.Clear();
            factories.Clear();
            sums = null;
            cursor = 0;
        }

        public static void Begin(GameData data, int[] itemIds, List<int> factoryIndices)
        {
            items = new HashSet<int>(itemIds);
            factories.Clear();
            foreach (int f in factoryIndices) factories.Enqueue(f);
            sums = null;
            cursor = 1;
        }

        public static void Step(GameData data)
        {
            int budget = PerStep;
            while (factories.Count > 0 && budget > 0)
            {
                int index = factories.Peek();
                var system = index >= 0 && index < data.factories.Length ? data.factories[index]?.factorySystem : null;
                int end = system == null ? 0 : Math.Min(system.assemblerCursor, system.assemblerPool.Length);
                if (sums == null) sums = new Dictionary<int, double>();
                for (; cursor < end && budget > 0; cursor++, budget--)
                {
                    var a = system.assemblerPool[cursor];
                    if (a.id != cursor || a.recipeId <= 0 || a.products == null || a.timeSpend <= 0) continue;
                    // A producer makes productCounts every timeSpend ticks at speed 10000, 3600 ticks a minute.
                    for (int j = 0; j < a.products.Length; j++)
                        if (items.Contains(a.products[j]))
                        {
                            sums.TryGetValue(a.products[j], out double have);
                            sums[a.products[j]] = have + a.productCounts[j] * 3600.0 / a.timeSpend * a.speed / 10000.0;
                        }
                }
                if (cursor < end) return;
                foreach (int item in items)
                {
                    // A factory without producers of the item keeps no count, so the game's figure stays.
                    if (sums.TryGetValue(item, out double perMinute)) counted[(item, index)] = perMinute;
                }
                factories.Dequeue();
                sums = null;
                cursor = 1;
            }
        }

        public static bool TryReadOne(int itemId, int factoryIndex, out double perMinute)
        {
            return counted.TryGetValue((itemId, factoryIndex), out perMinute);
        }
    }
}
