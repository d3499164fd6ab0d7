using System;
using System.Diagnostics;
using BepInEx.Bootstrap;
using RouteOptimizer.Example;
using UnityEngine;
using Xunit;

// The plug-in and the game are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RouteOptimizer.Tests
{
    /// <summary>Loads the plug-in once, as BepInEx does, and starts the example's galaxy for each test.</summary>
    static class Host
    {
        static Host()
        {
            Chainloader.Load<Plugin>();
            UIRoot.instance = new UIRoot();
        }

        /// <summary>A new game in the small galaxy; change lets a test alter it before it starts.</summary>
        public static void NewGame(Action change = null)
        {
            SmallGalaxy.Build();
            change?.Invoke();
            GameMain.Begin();
            VFAudio.Played.Clear();
        }

        /// <summary>Runs frames until the plug-in has published this many more reports.</summary>
        public static IlsReport RunReports(int count)
        {
            int seen = 0;
            Action<IlsReport> counted = r => seen++;
            IlsCensus.ReportReady += counted;
            var clock = Stopwatch.StartNew();
            try
            {
                while (seen < count)
                {
                    Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "no report came");
                    SmallGalaxy.Frame();
                }
            }
            finally { IlsCensus.ReportReady -= counted; }
            return IlsCensus.Latest;
        }

        /// <summary>Presses a button of the window by its text and runs the frames that act on it.</summary>
        public static void Press(string button)
        {
            GUI.Press(button);
            SmallGalaxy.Frame();
            SmallGalaxy.Frame();
        }

        public static ref StationStore Slot(int planetId) => ref GameMain.galaxy.PlanetById(planetId).factory.transport.stationPool[1].storage[0];
        public static StationComponent Station(int planetId) => GameMain.galaxy.PlanetById(planetId).factory.transport.stationPool[1];
    }
}
