using System.Linq;
using RouteOptimizer.Example;
using UnityEngine;
using Xunit;

namespace RouteOptimizer.Tests
{
    /// <summary>What a report says: why a slot is dry, and what bounds each supplier.</summary>
    public class ReportTests
    {
        [Theory]
        [InlineData("as built", "no idle ships")]
        [InlineData("suppliers empty", "make more")]
        [InlineData("nothing ordered", "nothing dispatched")]
        [InlineData("idle ships", "deliveries slow")]
        [InlineData("slot at the station's max, all on the way", "trips too long")]
        [InlineData("slot below the station's max, all on the way", "raise the slot limit")]
        public void AShortageNamesTheCauseOfItsDrySlot(string change, string label)
        {
            // The change runs after Build and before Begin, so the first tick already sees the
            // edited slots and stations.
            Host.NewGame(() =>
            {
                // A ref to storage[0] of stationPool[1], so these assignments write into the
                // station itself.
                ref var slot = ref Host.Slot(SmallGalaxy.Consumer);
                switch (change)
                {
                    // The chained assignment empties both suppliers' slots.
                    case "suppliers empty": Host.Slot(SmallGalaxy.Near).count = Host.Slot(SmallGalaxy.Far).count = 0; break;
                    case "nothing ordered": slot.remoteOrder = 0; break;
                    case "idle ships": Host.Station(SmallGalaxy.Consumer).idleShipCount = 3; break;
                    case "slot at the station's max, all on the way": slot.remoteOrder = 9500; break;
                    // The slot max is cut to 5000 with 4500 on the way, which leaves it below the
                    // station's own cap.
                    case "slot below the station's max, all on the way": slot.max = 5000; slot.remoteOrder = 4500; break;
                }
            });
            var shortage = Assert.Single(Host.RunReports(1).Shortages);
            Assert.Equal(label, DryCauses.Label(shortage.MainCause));
        }

        [Fact]
        public void TheSupplyTabCountsCapacityAndARowShowsWhatLimitsIt()
        {
            // Beta I makes 120 ingots a minute but has no vessels of its own; Alpha II makes none.
            Host.NewGame(() => Host.Station(SmallGalaxy.Far).idleShipCount = 0);
            var before = Host.RunReports(1).Supply[SmallGalaxy.Iron].Single(r => r.PlanetId == SmallGalaxy.Far);
            // In the first report, before the tab is chosen, the far planet's capacity is NaN.
            Assert.True(double.IsNaN(before.CapacityPerMin));
            Input.keysDown.Add(KeyCode.F8);
            Host.Press("Supply planets");
            var rows = Host.RunReports(1).Supply[SmallGalaxy.Iron];
            var far = rows.Single(r => r.PlanetId == SmallGalaxy.Far);
            // The 120 matches Beta I's output; it has no vessels, so the limit is ILS and one
            // extra station is suggested.
            Assert.Equal(120, far.CapacityPerMin, 6);
            Assert.Equal(SupplyLimit.Ils, far.Limit);
            Assert.Equal(1, far.SuggestedExtraIls);
            var near = rows.Single(r => r.PlanetId == SmallGalaxy.Near);
            // Alpha II makes no ingots, so its capacity stays NaN and throughput limits it.
            Assert.True(double.IsNaN(near.CapacityPerMin));
            Assert.Equal(SupplyLimit.Throughput, near.Limit);
        }
    }
}
