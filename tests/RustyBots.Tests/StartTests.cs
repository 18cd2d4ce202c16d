/*
 * Job 1: the game loads the plug-in, which writes its config, registers its prefabs, items and
 * commands and answers them.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DebugCommandHandler;
using Xunit;

namespace RustyBots.Tests
{
    public class StartTests
    {
        [Fact]
        public void GameStartsThePluginWhichRegistersAndAnswers()
        {
            // Boots the game once, then reads the plug-in's log, which must carry every listed
            // info line and no errors or warnings.
            GameSession.Boot();
            string log = GameSession.BootOutput;
            foreach (string line in new[] { "Installing RustyBots gameplay patches.", "Registering RustyBots valuables, items, and MenuLib UI.",
                "Registered all 5 detachable body-part valuable prefabs", "Registered custom shop items: Stainless Cleaner, Rust Sandpaper, Semibot Repair Pod.",
                "RustyBots 0.1.0 initialized." })
                Assert.Contains("[Info   : RustyBots] " + line, log);
            Assert.DoesNotContain("[Error", log);
            Assert.DoesNotContain("[Warning", log);

            // Counts "key = value" lines in the written config file; there must be exactly 21
            // settings.
            Assert.Equal(21, File.ReadLines(GameSession.ConfigFile).Count(l => Regex.IsMatch(l, @"^\w+ = ")));

            // Item names are sorted, so the order they were registered in doesn't matter.
            Assert.Equal(new[] { "Rust Sandpaper", "Semibot Repair Pod", "Stainless Cleaner" }, REPOLib.Registry.Items.Select(i => i.itemName).OrderBy(n => n));
            // Each part has a prefab, plus the limb grab handle; Assert.True relies on the Unity
            // object's bool conversion, which is false for a missing or destroyed object.
            foreach (string id in PartInfo.All.Select(p => "RustyBots/Part_" + p).Append("RustyBots/LimbGrabHandle"))
                Assert.True(REPOLib.Registry.Prefabs[id].Prefab, id);
            // Both command names, rusty and rb, are registered.
            Assert.NotNull(CommandRegistry.Find("rusty"));
            Assert.NotNull(CommandRegistry.Find("rb"));

            // In the menu "/rb status" is refused, an unknown subcommand points to help, "suggest
            // /rb se" lists "/rusty sever" on its own line, and the console gives the same help as
            // chat.
            string o = GameSession.Run("level menu", "/rb help", "/rb status", "/rb nonsense", "suggest /rb se", "console rb help");
            const string help = "/rb status | rust [amt] [part] | clean | sand [part] | sever <part|arms|legs> | spawn <all|stainless|sandpaper|pod> | station | cash [k] | shop | tp | repair | test";
            Assert.Contains("[Notice] " + help, o);
            Assert.Contains("[Notice] RustyBots: enter a level or shop first.", o);
            Assert.Contains("[Notice] Unknown subcommand. Try: /rb help", o);
            Assert.Contains("\n/rusty sever\n", o.Replace("\r", ""));
            Assert.Contains("[console] " + help, o);
        }
    }
}
