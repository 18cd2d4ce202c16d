/*
 * Jobs 2, 3, 4, 7, 8 and 9 in single player: the chat and console commands, the debug hotkeys,
 * passive corrosion, the body's lost limbs and rust, the speed and grab penalties, and the HUD.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using StandIns;
using Xunit;
using static RustyBots.Tests.GameSession;

namespace RustyBots.Tests
{
    public class SinglePlayerTests
    {
        /// <summary>
        /// Fetches the local player's rust state, creating it if it isn't there yet.
        /// </summary>
        static RustState Local() => Plugin.Instance.Network.GetOrCreateState(GameWorld.LocalSteamId);
        static PlayerAvatar Avatar() => SemiFunc.PlayerAvatarLocal();
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        /// <summary>
        /// Returns what follows the last "[avatar] mesh &lt;name&gt;" line, so a later avatar dump
        /// overrides an earlier one.
        /// </summary>
        static string Mesh(string o, string mesh) => Regex.Matches(o, $@"\[avatar\] mesh {mesh} (.*)").Last().Groups[1].Value;
        static (float speed, float grab) Stats(string o)
        {
            // Reads the latest speed and grab strength, parsed with the invariant culture so "."
            // is always the decimal separator.
            Match m = Regex.Matches(o, @"speed ([\d.]+), grabStrength ([\d.]+)").Last();
            return (F(m.Groups[1].Value), F(m.Groups[2].Value));
        }

        [Fact]
        public void ChatAndConsoleCommandsChangeTheLocalSemibot()
        {
            string o = Run("level menu", "level run", "/rb rust 30 head", "/rb rust", "/rb rust abc", "/rb status");
            Assert.Contains("Corroded Head (+30.0 rust, now 30.0).", o);
            // Both "/rb rust" with no amount and "/rb rust abc" add 35 to every part, so the
            // message appears twice; that takes Head from 30 to the cap of 100 and the others to
            // 70.
            Assert.Equal(3, o.Split("Added +35 corrosion units across all attached parts.").Length);
            Assert.Contains("[Semibot] Coat=0.0 | L-Arm:70r/0c R-Arm:70r/0c L-Leg:70r/0c R-Leg:70r/0c Head:100r/0c", o);

            Assert.Contains("Applied Stainless Cleaner", Run("/rb clean"));
            // The clean leaves about 350 of the 380 units of rust.
            Assert.InRange(Local().TotalRust, 349.9f, 350.1f);
            int health = Avatar().playerHealth.health;
            Assert.Contains("Sanded Left Leg (-", Run("/rb sand leftleg"));
            // Sanding costs the player 2 to 3 health.
            Assert.InRange(health - Avatar().playerHealth.health, 2, 3);

            // Strength level 2 is set only around the sever and removed right after; the checked
            // value range of 4500 to 6000 matches a 3000 base plus two draws of 750 to 1500.
            StatsManager.instance.playerUpgradeStrength[GameWorld.LocalSteamId] = 2;
            o = Run("/rb sever leftarm", "/rb sever leftarm", "/rb sand leftarm", "console rb sever bogus", "objects");
            StatsManager.instance.playerUpgradeStrength.Remove(GameWorld.LocalSteamId);
            Assert.Contains("Severed Left Arm and spawned physical valuable!", o);
            Assert.Contains("Left Arm is already severed (or cannot spawn here).", o);
            Assert.Contains("Left Arm is detached and cannot be sanded!", o);
            Assert.Contains("[console] Usage: /rb sever <leftarm|rightarm|leftleg|rightleg|head|arms|legs>", o);
            Assert.InRange(int.Parse(Regex.Match(o, @"valuable ""Valuable Semibot Left Arm\(Clone\)"" \$(\d+)").Groups[1].Value), 4500, 6000);

            // Repair has to run first so the checks below start from a whole, rust-free body; the
            // station is refused outside the Shop.
            o = Run("/rb repair", "/rb spawn all", "/rb spawn bogus", "/rb station", "/rb tp");
            Assert.True(Local().DetachedCount == 0 && Local().TotalRust < 0.1f);
            Assert.Contains("Spawned 3/3 custom items", o);
            Assert.Contains("Usage: /rb spawn <all|stainless|sandpaper|pod>", o);
            Assert.Contains("The repair station can only be placed in the Shop.", o);
            Assert.Contains("Enabled self-body visibility for 15s", o);
            int cash = SemiFunc.StatGetRunCurrency();
            // The expected message is built from the currency read just before, so it checks both
            // the +5K and the new total.
            Assert.Contains($"[console] Added +$5K test funds (team currency now ${cash + 5}K).", Run("console rb cash 5"));
            // "/rb test" toggles the panel, opening it and then closing it again.
            Run("/rb test");
            Assert.True(RustyTestPanel.IsOpen);
            Run("/rb test");
            Assert.False(RustyTestPanel.IsOpen);

            // Twenty frames give the shop level time to load before the station is placed there.
            o = Run("/rb shop", "frames 20", "/rb station", "objects");
            Assert.True(SemiFunc.RunIsShop());
            Assert.Contains("Spawned full Semibot Repair Station Bay in front of you!", o);
            Assert.Contains("[objects] station \"RustyBots_ShopRepairStation\"", o);
        }

        [Fact]
        public void DebugHotkeysWorkOnlyWhenEnabled()
        {
            var hotkeys = Plugin.Instance.ConfigData.EnableDebugHotkeys;
            // With hotkeys off by default, F7 to F9 change nothing.
            Run("level menu", "level run", "key F7", "key F8", "key F9");
            Assert.True(Local().TotalRust < 1f && Local().DetachedCount == 0);
            hotkeys.Value = true;
            try
            {
                Assert.Contains("Debug F7: +20 rust on all attached parts.", Run("key F7"));
                Assert.All(PartInfo.All, p => Assert.InRange(Local().Rust(p), 20f, 20.1f));
                // Each F8 press severs one arm, the left and then the right; a frame is run
                // between the two presses.
                Run("key F8", "frames 1", "key F8");
                Assert.Equal((true, true, 2), (Local().Detached(Part.LeftArm), Local().Detached(Part.RightArm), Local().DetachedCount));
                Assert.Contains("Debug F9: local semibot repaired.", Run("key F9"));
                Assert.True(Local().DetachedCount == 0 && Local().TotalRust < 0.1f);
            }
            finally { hotkeys.Value = false; }
        }

        [Fact]
        public void PassiveCorrosionOnlyInRunLevelsAfterCleaner()
        {
            Run("level menu", "level run", "/rb rust 10 leftarm", "/rb sever leftarm");
            float[] before = PartInfo.All.Select(Local().Rust).ToArray();
            // 3600 frames add about 4.5 rust to each attached part, while the severed left arm
            // stays unchanged.
            Run("frames 3600");
            Assert.Equal(before[0], Local().Rust(Part.LeftArm));
            foreach (Part p in PartInfo.All.Skip(1)) Assert.InRange(Local().Rust(p) - before[(int)p], 4.45f, 4.55f);

            Run("/rb clean");
            Assert.Equal(0f, Local().TotalRust);
            Assert.Equal(12f, Local().WholeBodyCleaner, 0.05f);
            // Four attached parts × 4.5 = 18 units of corrosion; the 12 units of banked cleaner
            // absorb the first 12, leaving about 6 as rust.
            Run("frames 3600");
            Assert.Equal(0f, Local().WholeBodyCleaner);
            Assert.InRange(Local().TotalRust, 5.95f, 6.05f);

            // Passive corrosion does not run in the shop or the lobby, so the total barely moves.
            Run("/rb rust 50", "level shop");
            float total = Local().TotalRust;
            Run("frames 3600", "level lobby", "frames 3600");
            Assert.InRange(Local().TotalRust - total, 0f, 0.05f);
        }

        [Fact]
        public void BodyShowsLostLimbsAndRustAndMovesOnWhatIsLeft()
        {
            // 80 rust tints the left leg and adds a rust slot material, and losing one arm hides
            // its mesh, shows a stump and turns the flashlight off while the claw stays.
            string o = Run("level menu", "level run", "/rb rust 80 leftleg", "/rb sever leftarm", "frames 2", "avatar");
            Assert.StartsWith("off ", Mesh(o, "mesh_arm_l"));
            Assert.Contains("[avatar] stump RustyBots_Stump_LeftArm shown", o);
            Assert.Contains("[avatar] flashlight off (hidden)", o);
            Assert.Contains("[avatar] claw shown, grabber light on", o);
            Assert.Equal("on (0.57, 0.29, 0.09) Player Body_RustSlot_LeftLeg", Mesh(o, "mesh_leg_l"));

            // With both arms gone, the claw and its light are hidden too.
            o = Run("/rb sever rightarm", "frames 2", "avatar");
            Assert.Contains("[avatar] claw hidden, grabber light off", o);
            o = Run("/rb repair", "frames 2", "avatar");
            // Repair restores the leg's base color, but the material keeps its rust slot name
            // while the player is in the level.
            Assert.Equal("on (0.88, 0.58, 0.14) Player Body_RustSlot_LeftLeg", Mesh(o, "mesh_leg_l"));
            Assert.StartsWith("on ", Mesh(o, "mesh_arm_l"));
            Assert.Contains("[avatar] flashlight on", o);

            // Leaving for the menu drops the rust slot material and marks the leg mesh inactive.
            o = Run("/rb rust 80 leftleg", "/rb sever leftarm", "/rb sever head", "frames 2", "level menu", "avatar");
            Assert.Equal("on inactive (0.88, 0.58, 0.14) Player Body", Mesh(o, "mesh_leg_l"));
            Assert.DoesNotContain("_RustSlot_", o);
            // Leaving the level also shows the lost limb and head again and lets the flashlight go.
            Assert.StartsWith("on ", Mesh(o, "mesh_arm_l"));
            Assert.StartsWith("on ", Mesh(o, "mesh_head_top"));
            Assert.Contains("[avatar] flashlight off\n", o.Replace("\r", ""));

            // With one leg, Space makes a hop that lifts the avatar within three frames.
            Run("level run", "/rb sever leftleg", "frames 2", "key Space", "frames 3");
            Assert.True(Avatar().transform.position.y > 0.01f);
            // With no legs, holding W makes the avatar tumble and still carries it more than 0.5
            // away.
            Run("frames 60", "/rb sever rightleg", "frames 2");
            UnityEngine.Vector3 at = Avatar().transform.position;
            Run("hold W 30");
            Assert.True(Avatar().isTumbling);
            Assert.True((Avatar().transform.position - at).magnitude > 0.5f);
        }

        [Fact]
        public void SpeedAndGrabFallWithRustAndLostParts()
        {
            Run("level menu", "level run", "/rb rust 100 leftleg", "/rb rust 50 rightleg", "/rb rust 80 rightarm", "/rb rust 40 leftarm", "frames 2");
            var (speed, grab) = Stats(Run("avatar"));
            RustState s = Local();
            float leg = RustMechanics.LegSpeedMultiplier(s, Plugin.Instance.Network.LegPenalty);
            Assert.True(speed < 3f && grab < 1f);
            // The base speed is 3 and the base grab is 1, and both are checked against
            // RustMechanics using the network's penalties.
            Assert.Equal(3f * leg, speed, 0.01f);
            Assert.Equal(RustMechanics.ArmGrabMultiplier(s, Plugin.Instance.Network.ArmPenalty), grab, 0.01f);

            speed = Stats(Run("/rb sever leftleg", "frames 2", "avatar")).speed;
            // After one leg is lost, speed is the leg multiplier, recomputed after the sever,
            // times 0.12.
            Assert.Equal(3f * RustMechanics.LegSpeedMultiplier(s, Plugin.Instance.Network.LegPenalty) * 0.12f, speed, 0.01f);
            speed = Stats(Run("/rb sever rightleg", "frames 2", "avatar")).speed;
            // With no legs, speed no longer depends on rust; it is the crouch speed × 0.04.
            Assert.Equal(PlayerController.instance.CrouchSpeed * 0.04f, speed, 0.01f);
        }

        [Fact]
        public void HudShowsCorrosionPanelAndPromptInLevelsOnly()
        {
            var show = Plugin.Instance.ConfigData.ShowStatusHud;
            // A fully repaired body shows no corrosion panel, only the prompt.
            string o = Run("level menu", "level run", "/rb repair", "frames 2", "hud");
            Assert.DoesNotContain("CorrosionHUD", o);
            Assert.Contains("[hud] RustyBots_PromptHUD: All semibots fully repaired and rust cleared!", o);

            o = Run("/rb rust 40 leftarm", "/rb sever rightleg", "frames 2", "hud");
            // The panel lists each part's rust, marks the severed right leg as OFF, and shows the
            // hop mode and the grab penalty.
            Assert.Contains("[hud] RustyBots_CorrosionHUD: SEMIBOT | 1 SEVERED | LA 40  RA 0 / LL 0  RL OFF / HD 0 | 1 LEG · HOP  GRAB -4%", o);
            Assert.Contains("[hud] RustyBots_PromptHUD: Severed Right Leg and spawned physical valuable!", o);

            // Hiding the status HUD removes the corrosion panel but keeps prompts, and finally
            // turns it back on for later tests.
            show.Value = false;
            try { o = Run("frames 30", "hud"); }
            finally { show.Value = true; }
            Assert.DoesNotContain("CorrosionHUD", o);
            Assert.Contains("PromptHUD", o);
            Assert.Contains("[hud] RustyBots_PromptHUD: Usage: /rb sever <leftarm|rightarm|leftleg|rightleg|head|arms|legs>", Run("/rb sever wing", "hud"));
            // In the lobby neither panel is shown.
            o = Run("level lobby", "hud");
            Assert.DoesNotContain("CorrosionHUD", o);
            Assert.DoesNotContain("PromptHUD", o);
        }
    }
}
