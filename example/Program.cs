using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

namespace RouteOptimizer.Example
{
    /// <summary>
    /// Plays the host: loads the plug-in as BepInEx does, starts a small game, runs it until the
    /// plug-in has a report, then shows the window, adds the suggested route and saves and loads.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            Chainloader.Load<Plugin>();
            UIRoot.instance = new UIRoot();
            SmallGalaxy.Build();
            GameMain.Begin();

            // A suggested route is offered once it has held for IlsCensus.RouteReviewHoldWindows reports.
            int reports = 0;
            IlsCensus.ReportReady += r => reports++;
            while (IlsCensus.Latest?.RouteSuggestions.Any(s => s.Ready) != true && GameMain.gameTick < 100000)
                SmallGalaxy.Frame();
            var report = IlsCensus.Latest;
            Console.WriteLine($"{reports} reports in {GameMain.gameTick} ticks; alarm {IlsAlarm.State}, sound played: {string.Join(", ", VFAudio.Played.Distinct())}");
            foreach (var s in report.Shortages)
            {
                Console.WriteLine($"Shortage: {s.Name} dry {s.DryPct:0}% of the time, mainly: {DryCauses.Label(s.MainCause)}");
                Console.WriteLine("  " + DryCauses.Explain(s.MainCause));
            }
            foreach (var s in report.RouteSuggestions)
                Console.WriteLine($"Route suggestion: {IlsCensus.PlanetName(s.ConsumerPlanet)} {IlsCensus.ItemName(s.ItemId)} from {IlsCensus.PlanetName(s.Candidate)} ({s.CandidateLy:0.0} ly instead of {s.CurrentLy:0.0} ly)");

            Input.keysDown.Add(KeyCode.F8);
            Show("Window opened (F8)");
            string supplyTab = "Supply planets", reviewTab = GUI.Drawn.First(t => t.StartsWith("[Route review"));
            Press(supplyTab, "Tab " + supplyTab);
            Press(reviewTab.Trim('[', ']'), "Tab Route review");
            Press("Add route", "Pressed Add route");
            foreach (var (consumer, supplier, item) in IlsActions.OurRoutes())
                Console.WriteLine($"Route made: {IlsCensus.PlanetName(consumer)} <-> {IlsCensus.PlanetName(supplier)}, {IlsCensus.ItemName(item)}");

            GUI.Type(IlsAlarm.ThresholdPct.ToString(), "7.5");
            SmallGalaxy.Frame();
            Console.WriteLine($"Alarm threshold typed: {IlsAlarm.ThresholdPct}%");
            GameSave.SaveCurrentGame("example");
            IlsAlarm.ThresholdPct = 5;
            GameSave.LoadCurrentGame("example");
            Console.WriteLine($"Saved and loaded: alarm threshold {IlsAlarm.ThresholdPct}% came back from {Path.Combine(GameSave.SaveFolder, "example.routeoptimizer")}");
        }

        static void Press(string button, string title)
        {
            GUI.Press(button);
            Show(title);
        }

        /// <summary>Runs a frame for the queued press or action, then prints what the next frame drew.</summary>
        static void Show(string title)
        {
            SmallGalaxy.Frame();
            SmallGalaxy.Frame();
            Console.WriteLine($"--- {title} ---");
            Console.WriteLine(string.Join(" | ", GUI.Drawn));
        }
    }
}
