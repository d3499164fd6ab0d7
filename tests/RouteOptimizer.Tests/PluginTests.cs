/*
 * These tests drive the plug-in through frames of the small galaxy and check what a player meets.
 * In the untouched galaxy the first report shows iron as fully dry, and the alarm sounds once, on
 * the second report. F8 toggles the window unless a text field has keyboard focus. The threshold
 * field takes only percentages up to 100. Ignored items and dismissals come back with a saved
 * game.
 */
using System.Linq;
using RouteOptimizer.Example;
using UnityEngine;
using Xunit;

namespace RouteOptimizer.Tests
{
    /// <summary>The start: ticks make reports, the alarm raises, the window opens, records ride on the save.</summary>
    public class PluginTests
    {
        [Fact]
        public void TicksMakeAReportAndTheAlarmRaisesForTheStarvedItem()
        {
            Host.NewGame();
            var first = Host.RunReports(1);
            var shortage = Assert.Single(first.Shortages);
            Assert.Equal(SmallGalaxy.Iron, shortage.ItemId);
            // Compared to three decimal places: the consumer's iron slot is wholly dry before
            // anything is changed.
            Assert.Equal(100, shortage.DryPct, 3);
            // The alarm waits for IlsAlarm.HoldWindows reports in a row, then sounds once.
            Assert.Equal(AlarmState.Normal, IlsAlarm.State);
            // The second report in a row switches the alarm, and only one sound is recorded, since
            // NewGame cleared the list.
            Host.RunReports(1);
            Assert.Equal(AlarmState.Alarming, IlsAlarm.State);
            Assert.Equal(new[] { "warning-popup-1" }, VFAudio.Played);
            // One more frame lets the window draw the shortage banner.
            SmallGalaxy.Frame();
            Assert.Contains(GUI.Drawn, t => t.StartsWith("ILS shortage: Iron Ingot"));
        }

        [Fact]
        public void TheKeyOpensAndClosesTheWindowButNotWhileTyping()
        {
            Host.NewGame();
            Input.keysDown.Add(KeyCode.F8);
            SmallGalaxy.Frame();
            Assert.True(IlsWindow.Open);
            // A nonzero keyboardControl stands for a focused text field, so this F8 press must
            // leave the window open.
            GUIUtility.keyboardControl = 1;
            Input.keysDown.Add(KeyCode.F8);
            SmallGalaxy.Frame();
            Assert.True(IlsWindow.Open);
            GUIUtility.keyboardControl = 0;
            Input.keysDown.Add(KeyCode.F8);
            SmallGalaxy.Frame();
            Assert.False(IlsWindow.Open);
        }

        [Fact]
        public void ThresholdKeepsHalfTypedTextAndStoresOnlyPercentsUpTo100()
        {
            Host.NewGame();
            IlsAlarm.ThresholdPct = 5;
            Input.keysDown.Add(KeyCode.F8);
            SmallGalaxy.Frame();
            // Replacing "5" with "2." keeps the half-typed text in the drawn field while the
            // stored value becomes 2.
            GUI.Type("5", "2.");
            SmallGalaxy.Frame();
            SmallGalaxy.Frame();
            Assert.Contains("<2.>", GUI.Drawn);
            Assert.Equal(2, IlsAlarm.ThresholdPct);
            // 150 is over 100, so the stored threshold stays at 2.
            GUI.Type("2.", "150");
            SmallGalaxy.Frame();
            Assert.Equal(2, IlsAlarm.ThresholdPct);
            // "2,5" is stored as 2.5, so a comma is accepted as the decimal mark.
            GUI.Type("150", "2,5");
            SmallGalaxy.Frame();
            Assert.Equal(2.5, IlsAlarm.ThresholdPct);
        }

        [Fact]
        public void ASaveKeepsTheRecordsThatANewGameClears()
        {
            Host.NewGame();
            Host.RunReports(1);
            Input.keysDown.Add(KeyCode.F8);
            // Press's two frames also act on the queued F8, which opens the window.
            Host.Press("Shortages"); // the window keeps its last tab
            Host.Press("Don't alarm for this item");
            Assert.Contains(SmallGalaxy.Iron, IlsAlarm.IgnoredItems);
            long dismissed = IlsActions.DismissKey(SmallGalaxy.Consumer, SmallGalaxy.Iron, SmallGalaxy.Near);
            IlsActions.Dismissed.Add(dismissed);
            GameSave.SaveCurrentGame("records");

            // Begin clears Dismissed but not IgnoredItems, so the test clears the ignored set
            // itself; the load alone must then restore both.
            GameMain.Begin();
            Assert.Empty(IlsActions.Dismissed);
            IlsAlarm.IgnoredItems.Clear();
            GameSave.LoadCurrentGame("records");
            Assert.Equal(new[] { dismissed }, IlsActions.Dismissed.ToArray());
            Assert.Contains(SmallGalaxy.Iron, IlsAlarm.IgnoredItems);
            // The game state is process-wide, so the ignored item would otherwise reach later
            // tests.
            IlsAlarm.IgnoredItems.Clear();
        }
    }
}
