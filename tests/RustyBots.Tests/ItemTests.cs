/*
 * Jobs 10 and 11: the shop items' prices, use, rejection and consumption (Stainless Cleaner, Rust
 * Sandpaper, Repair Pod), and the shop repair station that repairs the team for the level's price
 * and refuses without money, out of range or when nothing needs repair.
 */
using UnityEngine;
using Xunit;

namespace RustyBots.Tests
{
    /// <summary>
    /// Tests the three shop items and the shop repair station by running input lines and reading
    /// printed objects, HUD prompts and notices. The first test carries one local player through a
    /// single sequence: repair, spawn, Stainless Cleaner, Repair Pod, sandpaper refused when alone,
    /// then a practice run where Local P2 supplies a teammate to sand. Later steps depend on the
    /// state left by earlier ones. Rust and severed parts are read from the per-player state that
    /// the plugin's network keeps by Steam ID. The second test follows the station's price from no
    /// money, through out-of-range, to a paid repair.
    /// </summary>
    public class ItemTests
    {
        /// <summary>
        /// Looks up the local player's rust state by Steam ID, creating one if none exists yet.
        /// </summary>
        static RustState Local() => Plugin.Instance.Network.GetOrCreateState(SemiFunc.PlayerAvatarLocal().steamID);
        /// <summary>
        /// Splitting on the substring yields one more piece than it has matches: "a x b x" split on
        /// "x" gives 3 pieces, so 2.
        /// </summary>
        static int Count(string text, string part) => text.Split(part).Length - 1;

        [Fact]
        public void ShopItemsPricedUsedRejectedAndConsumed()
        {
            // "/rb repair" clears rust and severed parts left by earlier tests, so the prices and
            // effects below start from an intact body.
            string o = GameSession.Run("level menu", "level run", "/rb repair", "/rb spawn all", "objects");
            var cfg = Plugin.Instance.ConfigData;
            Assert.Contains($"item \"Stainless Cleaner\" value {cfg.StainlessShopPriceK.Value} ", o);
            Assert.Contains($"item \"Rust Sandpaper\" value {cfg.SandpaperShopPriceK.Value} ", o);
            // The pod's price is not a fixed setting but the station's current level-based cost.
            Assert.Contains($"item \"Semibot Repair Pod\" value {ShopRepairStationBay.CurrentCostK(cfg)} ", o);

            // One use applies the cleaner once and consumes it, even though two parts carry rust.
            o = GameSession.Run("/rb rust 20 leftarm", "/rb rust 5 head", "use Stainless Cleaner", "frames 30", "objects");
            Assert.Equal(1, Count(o, "applied Stainless Cleaner"));
            Assert.DoesNotContain("item \"Stainless Cleaner\"", o);
            Assert.Equal(0f, Local().TotalRust);
            // The whole-body coat left over is the configured units less the 25 rust removed (20 +
            // 5), with up to one more unit used up over the frames.
            Assert.InRange(Local().WholeBodyCleaner, cfg.StainlessUnits.Value - 26f, cfg.StainlessUnits.Value - 25f);

            // The coat left over holds off passive rust, so nobody near the pod needs repair.
            o = GameSession.Run("use Semibot Repair Pod", "frames 30", "objects");
            Assert.Contains("All nearby semibots are already rust-free and intact!", o);
            // The refused pod stays in the world unconsumed.
            Assert.Contains("item \"Semibot Repair Pod\"", o);

            // A severed leg gives the pod something to fix; deploying consumes it and leaves no
            // severed parts.
            o = GameSession.Run("/rb sever leftleg", "use Semibot Repair Pod", "frames 30", "objects");
            Assert.Contains("Semibot Repair Pod deployed", o);
            Assert.DoesNotContain("item \"Semibot Repair Pod\"", o);
            Assert.Equal(0, Local().DetachedCount);

            // With no other player present the sandpaper is refused, kept, and the HUD shows the
            // hint instead of a target.
            o = GameSession.Run("use Rust Sandpaper", "frames 20", "objects", "hud");
            Assert.Contains("Rust Sandpaper must be applied to another player's attached limb!", o);
            Assert.Contains("item \"Rust Sandpaper\"", o);
            Assert.Contains("PromptHUD: Hold near a teammate's attached limb and press [E] to sand", o);

            // Practice run with Local P2 beside the player (the Test Lab's Start and Add Local P2).
            GameSession.Run("level menu");
            RustyTestPanel.Invoke(() => RustyTestLab.Start());
            GameSession.Run("frames 120");
            Assert.True(RustyTestLab.IsActive && SemiFunc.RunIsLevel());
            // The sandpaper is spawned and picked up before Local P2 exists, so the prompt below
            // appears only once P2 is within reach.
            GameSession.Run("/rb spawn sandpaper", "use Rust Sandpaper", "frames 2");
            RustyTestPanel.Invoke(() => Assert.True(TestCompanion.Spawn(SemiFunc.PlayerAvatarLocal())));
            GameSession.Run("frames 2");
            PlayerAvatar p2 = TestCompanion.Avatar;
            // Every part of P2 gets 60 rust, so whichever part the sandpaper reaches shows "Rust
            // 60" in the prompt.
            foreach (Part part in PartInfo.All) Plugin.Instance.Network.GetOrCreateState(p2.steamID).Corrode(part, 60f);
            // From here the held sandpaper reaches only P2's left arm (the head is just out of reach).
            o = GameSession.Run("goto -0.75 0 -1", "frames 2", "hud");
            Assert.Contains("PromptHUD: [E] Sand Local P2's Left Arm (Rust 60)", o);
            // Severing the only part in reach leaves nothing attached to sand: the use is refused,
            // the item kept, and P2's health stays at 100.
            Assert.True(Plugin.Instance.Network.SeverAndSpawnOnHost(p2, Part.LeftArm, "practice lab"));
            o = GameSession.Run("frames 2", "hud", "key E", "frames 30", "objects");
            Assert.Contains("PromptHUD: Hold near a teammate's attached limb", o);
            Assert.Contains("Rust Sandpaper must be applied to another player's attached limb!", o);
            Assert.Contains("item \"Rust Sandpaper\"", o);
            Assert.Equal(100, TestCompanion.Health);

            // Back at the origin the head is in reach; sanding costs P2 two or three health and
            // brings the head's rust below 60.
            o = GameSession.Run("goto 0 0 0", "key E", "frames 30", "objects");
            Assert.Contains("Semibot sanded Local P2's Head", o);
            Assert.DoesNotContain("item \"Rust Sandpaper\"", o);
            Assert.InRange(TestCompanion.Health, 97, 98);
            Assert.True(Plugin.Instance.Network.GetOrCreateState(p2.steamID).Rust(Part.Head) < 60f);

            // Inside the shop level the cleaner does not apply, and no item is left toggled on.
            o = GameSession.Run("level shop", "/rb spawn stainless", "use Stainless Cleaner", "frames 30", "objects");
            Assert.DoesNotContain("applied Stainless Cleaner", o);
            Assert.All(UnityEngine.Object.FindObjectsByType<ItemToggle>(FindObjectsSortMode.None), t => Assert.False(t.toggleState));
            // Leaving the lab and returning to the menu keeps the practice state out of later
            // tests.
            RustyTestPanel.Invoke(RustyTestLab.Exit);
            GameSession.Run("frames 2", "level menu");
        }

        [Fact]
        public void ShopStationRepairsTeamForLevelCost()
        {
            GameSession.Run("level menu", "level run", "/rb repair", "level shop");
            var cfg = Plugin.Instance.ConfigData;
            // No money, so the price refusal can be tested.
            SemiFunc.StatSetRunCurrency(0);
            // Same formula as the station: with base 7 and step 3 after two completed levels, 7 +
            // 3 × 2 = 13K.
            int cost = cfg.RepairStationBaseCostK.Value + cfg.RepairStationPerLevelCostK.Value * RunManager.instance.levelsCompleted;
            string o = GameSession.Run("objects", "goto station", "frames 2", "hud");
            Assert.Contains("station \"RustyBots_ShopRepairStation\"", o);
            // The repair pad must sit between 2.5 m and 4 m from the shop's extraction point.
            Assert.InRange(Vector3.Distance(ShopRepairStationBay.PadPosition, ShopManager.instance.extractionPoint.position), 2.5f, 4f);
            Assert.Contains($"[E] Semibot Repair Station — ${cost}K (Team funds: $0K)", o);

            // With $0 and nothing to repair, the reply is "already fully repaired", so that check
            // runs before the money check.
            Assert.Contains("all semibots are already fully repaired", GameSession.Run("key E", "frames 60"));
            o = GameSession.Run("/rb rust 30 leftarm", "key E", "frames 60");
            Assert.Contains($"Repair Station: need ${cost}K (team only has $0K).", o);
            SemiFunc.StatSetRunCurrency(cost + 3);
            // Out of range, E does nothing: no notice, no prompt, and the money is unchanged.
            o = GameSession.Run("goto 20 0 20", "key E", "frames 60", "hud");
            Assert.DoesNotContain("[Notice]", o);
            Assert.DoesNotContain("[E] Semibot", o);
            Assert.Equal(cost + 3, SemiFunc.StatGetRunCurrency());

            o = GameSession.Run("goto station", "key E");
            Assert.Contains($"Semibot Repair Station complete (-${cost}K)", o);
            // A paid repair shakes the camera and, a couple of frames later, brightens the
            // station's light above 1.6.
            Assert.True(GameDirector.instance.CameraImpact.strength > 0f);
            GameSession.Run("frames 2");
            Assert.True(ShopRepairStationBay.StationObject.GetComponentInChildren<Light>().intensity > 1.6f);
            // cost + 3 minus cost leaves 3, and all rust is gone.
            Assert.Equal((3, 0f), (SemiFunc.StatGetRunCurrency(), Local().TotalRust));

            // After one more completed level the price rises by exactly one per-level step.
            o = GameSession.Run("level run", "level shop", "goto station", "frames 2", "hud");
            Assert.Contains($"Repair Station — ${cost + cfg.RepairStationPerLevelCostK.Value}K", o);
            GameSession.Run("level menu");
        }
    }
}
