using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using DebugCommandHandler;
using Xunit;

namespace RustyBots.Tests
{
    // Job 1: the game loads the plug-in, which writes its config, registers its prefabs, items and commands and answers them.
    public class StartTests
    {
        static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        [Fact]
        public void GameStartsThePluginWhichRegistersAndAnswers()
        {
            GameSession.Boot();
            string log = GameSession.BootOutput;
            foreach (string line in new[] { "Installing RustyBots gameplay patches.", "Registering RustyBots valuables, items, and MenuLib UI.",
                "Registered all 5 detachable body-part valuable prefabs", "Registered custom shop items: Stainless Cleaner, Rust Sandpaper, Semibot Repair Pod.",
                "RustyBots 0.1.0 initialized." })
                Assert.Contains("[Info   : RustyBots] " + line, log);
            Assert.DoesNotContain("[Error", log);
            Assert.DoesNotContain("[Warning", log);

            var saved = File.ReadLines(GameSession.ConfigFile).Select(l => Regex.Match(l, @"^(\w+) = (.*)$")).Where(m => m.Success)
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            ConfigFile config = Plugin.Instance.Config;
            Assert.Equal(21, saved.Count);
            foreach (ConfigDefinition key in config.Keys) Assert.Equal(Text(config[key].DefaultValue), saved[key.Key]);
            Assert.Equal(("4.5", "false", "true"), (saved["RustUnitsPerMinute"], saved["EnableDebugHotkeys"], saved["ShowStatusHud"]));

            Assert.Equal(new[] { "Rust Sandpaper", "Semibot Repair Pod", "Stainless Cleaner" }, REPOLib.Registry.Items.Select(i => i.itemName).OrderBy(n => n));
            foreach (string id in PartInfo.All.Select(p => "RustyBots/Part_" + p).Append("RustyBots/LimbGrabHandle"))
                Assert.True(REPOLib.Registry.Prefabs[id].Prefab, id);
            Assert.NotNull(CommandRegistry.Find("rusty"));
            Assert.NotNull(CommandRegistry.Find("rb"));

            string o = GameSession.Run("level menu", "/rb help", "/rb status", "/rb nonsense", "suggest /rb se", "console rb help");
            const string help = "/rb status | rust [amt] [part] | clean | sand [part] | sever <part|arms|legs> | spawn <all|stainless|sandpaper|pod> | station | cash [k] | shop | tp | repair | test";
            Assert.Contains("[Notice] " + help, o);
            Assert.Contains("[Notice] RustyBots: enter a level or shop first.", o);
            Assert.Contains("[Notice] Unknown subcommand. Try: /rb help", o);
            Assert.Contains("\n/rusty sever\n", o.Replace("\r", ""));
            Assert.Contains("[console] " + help, o);
        }

        [Fact]
        public void RustRateAboveItsRangeIsReadAsTheMaximum()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllText(path, "[Corrosion]\nRustUnitsPerMinute = 75\n");
            try { Assert.Equal(60f, new RustConfig(new ConfigFile(path)).RustUnitsPerMinute.Value); }
            finally { File.Delete(path); }
        }
    }
}
