/*
 * Job 17: `/rb autotest DIR` is refused in a level and, from the main menu, runs every stage of the
 * plug-in's automated suite on the stand-in game, writes autotest_report.md and autotest_done.txt,
 * and returns to the main menu.
 */
using System.IO;
using Xunit;

namespace RustyBots.Tests
{
    public class AutoTestTests
    {
        [Fact]
        public void AutotestRunsEveryStageAndWritesItsReport()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rustybots-autotest-" + System.Guid.NewGuid().ToString("N"));
            GameSession.Run("level run");
            Assert.Contains("Start the automated suite from the main menu.", GameSession.Run("/rb autotest " + dir));
            Assert.False(Directory.Exists(dir));

            GameSession.Run("level menu");
            Assert.Contains("Started the isolated RustyBots test run.", GameSession.Run("/rb autotest " + dir));
            GameSession.Run("frames 6000");

            Assert.Equal("PASS", File.ReadAllText(Path.Combine(dir, "autotest_done.txt")).Trim());
            string report = File.ReadAllText(Path.Combine(dir, "autotest_report.md"));
            Assert.DoesNotContain("| FAIL |", report);
            foreach (string stage in new[] { "MenuLib Hub", "Start isolated singleplayer run", "Local P2", "Corrosion Patina",
                         "Spawn Custom 3D Shop Items", "Stainless Cleaner & Sandpaper", "Sever Arms", "Sever Legs", "Valuable Semibot Head",
                         "Fatal Head Sever", "ReviveRPC Restores Head", "Shop Repair Station Full" })
                Assert.Contains("| PASS | " + stage, report);
            Assert.True(SemiFunc.IsMainMenu());
        }
    }
}
