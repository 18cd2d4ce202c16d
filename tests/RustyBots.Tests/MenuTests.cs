/*
 * Jobs 15 and 16: the entry buttons in the game's menus, the Hub, Settings sliders and toggles
 * saved to the config, Defaults with confirmation, F10 and the Test Lab; a practice run with Local
 * P2 and the lab's body controls, spawns, marks and report.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Xunit;

namespace RustyBots.Tests;

/// <summary>
/// Drives the mod's menus with click, set, key and popup lines and reads the printed page tree,
/// buttons, sliders and toggles. The first test changes real config entries, so it snapshots every
/// entry's value and restores and saves them all in a finally block. The practice-run test sets the
/// rust rate to zero for its duration so the lab shows exact rust values. PracticeRun then moves
/// Local P2 with held keys, uses the lab panel's body, spawn and currency tools, marks scenarios,
/// saves a report, and ends the run, checking that the lab's save file never reaches disk.
/// </summary>
public class MenuTests
{
    /// <summary>
    /// Captures the position in parentheses after "Local P2 at"; it is an empty string when no
    /// Local P2 avatar was printed.
    /// </summary>
    static string P2At(string output) => Regex.Match(output, @"\[avatar\] Local P2 at (\([^)]*\))").Groups[1].Value;

    [Fact]
    public void EntryButtonsHubSettingsDefaultsAndTestLabKey()
    {
        GameSession.Boot();
        ConfigFile config = Plugin.Instance.Config;
        // Keyed by entry, so the restore below writes every value back even when an assertion
        // fails part-way through.
        var saved = config.Keys.ToDictionary(k => k, k => config[k].BoxedValue);
        try
        {
            Assert.Contains("button \"RustyBots\" at (-560, 0)", GameSession.Run("level menu", "menu"));
            string hub = GameSession.Run("click RustyBots", "menu");
            foreach (string s in new[] { "v0.1.0   MAIN MENU", "button \"Mod Settings\"", "button \"Test Lab  [F10]\"", "toggle \"Status HUD\" = ON",
                "button \"Start Practice Run\"", "Cleaner: $5K / Sandpaper: $3K", "FIELD MANUAL" }) Assert.Contains(s, hub);
            string settings = GameSession.Run("click Mod Settings", "menu");
            Assert.Contains("slider \"Rust Per Minute\" = 4.5/m", settings);
            Assert.Contains("slider \"Stainless Price\" = $5K", settings);
            Assert.Contains("toggle \"Debug Hotkeys (F7-F9)\" = OFF", settings);
            // "popup no" cancels Defaults, so 12 and 9 stay and the slider value must already be
            // saved to the config file.
            GameSession.Run("set Rust Per Minute 12", "set Stainless Price 9", "click Defaults", "popup no");
            // \b stops a longer number that merely starts with 12 from matching.
            Assert.Matches(@"RustUnitsPerMinute = 12\b", File.ReadAllText(GameSession.ConfigFile));
            Assert.Equal(9, Plugin.Instance.ConfigData.StainlessShopPriceK.Value);
            // Confirming Defaults puts every entry back, and the file shows the default 4.5 again.
            Assert.Contains("slider \"Rust Per Minute\" = 4.5/m", GameSession.Run("click Defaults", "popup yes", "menu"));
            Assert.Matches(@"RustUnitsPerMinute = 4.5\b", File.ReadAllText(GameSession.ConfigFile));
            Assert.All(config.Keys, k => Assert.Equal(config[k].DefaultValue, config[k].BoxedValue));
            // The first Back leaves Settings for the hub; the second closes the hub and leaves no
            // RustyBots page behind.
            Assert.Contains("page \"RustyBots\" (current)", GameSession.Run("click Back", "menu"));
            string closed = GameSession.Run("click Back", "menu");
            Assert.Contains("page \"Main\" (current)", closed);
            Assert.DoesNotContain("page \"RustyBots", closed);

            // Opened from the game's own Settings page, the mod settings offer Close, which
            // returns to the game's Settings page.
            string gameSettings = GameSession.Run("click Settings", "click RustyBots", "menu");
            Assert.Contains("page \"RustyBots Settings\" (current)", gameSettings);
            Assert.Contains("button \"Close\"", gameSettings);
            Assert.Contains("page \"Settings\" (current)", GameSession.Run("click Close", "menu"));
            Assert.Contains("button \"RustyBots\"", GameSession.Run("level lobby", "menu"));
            string escape = GameSession.Run("level run", "key Escape", "menu");
            Assert.Contains("page \"Escape\" (current)", escape);
            Assert.Contains("button \"RustyBots\" at (-560, 0)", escape);
            // Inside a run the hub marks the run as solo.
            Assert.Contains("SOLO RUN", GameSession.Run("click RustyBots", "menu"));
            // Escape first closes the hub back to the Escape page, and a second Escape closes the
            // menu.
            Assert.Contains("page \"Escape\" (current)", GameSession.Run("key Escape", "menu"));
            Assert.Contains("no menu open", GameSession.Run("key Escape", "menu"));
            // F10 opens the Test Lab and a second F10 closes it.
            Assert.Contains("page \"Test Lab\" (current)", GameSession.Run("key F10", "menu"));
            Assert.Contains("no menu open", GameSession.Run("key F10", "menu"));
        }
        finally
        {
            foreach (var kv in saved) config[kv.Key].BoxedValue = kv.Value;
            config.Save();
            GameSession.Run("level menu");
        }
    }

    [Fact]
    public void F10OverTheHubSwapsInTheLabAndClosingGivesTheGamePageBack()
    {
        // F10 over the hub replaces it with the lab, so closing the lab returns to Main and not to
        // the hub.
        string lab = GameSession.Run("level menu", "click RustyBots", "key F10", "menu");
        Assert.Contains("page \"Test Lab\" (current)", lab);
        Assert.DoesNotContain("page \"RustyBots\"", lab);
        string closed = GameSession.Run("key F10", "menu");
        Assert.Contains("page \"Main\" (current)", closed);
        Assert.DoesNotContain("Test Lab", closed);
    }

    [Fact]
    public void PracticeRunWithLocalP2AndTheLabTools()
    {
        GameSession.Run("level menu");
        var rate = Plugin.Instance.ConfigData.RustUnitsPerMinute;
        float before = rate.Value;
        rate.Value = 0f; // no passive rust, so the lab shows exact values
        try { PracticeRun(); }
        finally { rate.Value = before; }
    }

    static void PracticeRun()
    {
        GameSession.Run("click RustyBots", "click Start Practice Run", "frames 30");
        // The lab run's save name is kept so the test can check at both ends that this save never
        // reaches disk.
        string lab = StatsManager.instance.saveFileCurrent;
        Assert.True(RustyTestLab.IsActive && SemiFunc.RunIsLevel());
        Assert.False(File.Exists(StatsManager.SavePath(lab)));
        // Cleared so that the marks and checks counted later come only from this test.
        RustyTestPanel.Results.Clear();

        Assert.Equal("(1.65, 0.12, 0.00)", P2At(GameSession.Run("key F10", "click Add Local P2", "key F10", "avatar Local P2")));
        Assert.Equal("(1.65, 0.00, 3.00)", P2At(GameSession.Run("hold I 60", "avatar Local P2")));
        Assert.Equal("(1.65, 0.00, 3.00)", P2At(GameSession.Run("key F10", "hold K 60", "key F10", "avatar Local P2")));
        // From z 3 the local player is too far for P2's P action.
        Assert.Contains("Local P2 is out of range.", GameSession.Run("key P"));
        // J and L each held 30 frames leave x at 1.65, and K for 60 frames brings z back to 0.
        Assert.Equal("(1.65, 0.00, 0.00)", P2At(GameSession.Run("hold J 30", "hold L 30", "hold K 60", "avatar Local P2")));
        // U lifts P2: y reads between 0.10 and 0.99 five frames later.
        Assert.Matches(@"\(1\.65, 0\.[1-9]\d, 0\.00\)", P2At(GameSession.Run("frames 40", "key U", "frames 5", "avatar Local P2")));
        // From this key sequence P2 both sands and then rips off the local player's left leg.
        string acts = GameSession.Run("frames 30", "key O", "frames 1", "key P", "frames 40", "key Y", "frames 2");
        Assert.Contains("Local P2 sanded Semibot's Left Leg", acts);
        Assert.Contains("Semibot's Left Leg detached (ripped off by Local P2)", acts);

        Assert.Contains("camera view \"RustyBots Local P2 Camera\"", GameSession.Run("key F10", "click Toggle P2 Camera", "menu"));
        Assert.DoesNotContain("camera view", GameSession.Run("click Toggle P2 Camera", "menu"));
        // Body tools: +60 rust on P2's right leg, P1's right arm detached, and a co-op pull taking
        // P2's left arm. P1's left leg was already off from the rip above.
        string body = GameSession.Run("set Body Part Right Leg", "click +60 Rust to Part", "set Target Avatar P1", "set Body Part Right Arm",
            "click Detach Selected Part", "set Target Avatar P2", "set Body Part Left Arm", "click Practice Co-op Pull", "menu");
        Assert.Contains("Pull applied.", body);
        Assert.Contains("P1 · L-Arm 0  R-Arm OFF  L-Leg OFF  R-Leg 0", body);
        Assert.Matches(@"P2 \(\d+ HP\) · L-Arm OFF  R-Arm 0  L-Leg 0  R-Leg 60", body);
        // Restore All puts every P1 part back with zero rust, including the head.
        Assert.Contains("P1 · L-Arm 0  R-Arm 0  L-Leg 0  R-Leg 0  Head 0", GameSession.Run("set Target Avatar P1", "click Restore All Limbs & Rust", "menu"));
        Assert.Contains("button \"Add Local P2\"", GameSession.Run("click Remove Local P2", "menu"));
        // Removing P2 brings back the Add button and leaves no avatar to print.
        Assert.Empty(P2At(GameSession.Run("avatar Local P2")));

        string items = GameSession.Run("click Spawn Stainless Cleaner", "key F10", "click Spawn Rust Sandpaper", "key F10", "click Spawn Repair Pod", "objects");
        foreach (string s in new[] { "Stainless Cleaner", "Rust Sandpaper", "Repair Pod" }) Assert.Matches("item \"[^\"]*" + s, items);
        Assert.Contains("Set team currency to $50K.", GameSession.Run("key F10", "click Grant $50K Currency", "menu"));
        Assert.Equal(50, SemiFunc.StatGetRunCurrency());

        // Pass #1, fail #2, clear #2 and pass #3 leave two of the 24 scenarios marked; the
        // component checks then add results labelled "PASS · ".
        string marks = GameSession.Run("set Group Items", "click [PASS] Mark Passed #1", "click [FAIL] Mark Failed #2", "click Clear Status #2",
            "set Group Body", "click [PASS] Mark Passed #3", "click Run Component Checks", "menu");
        Assert.Contains("2 / 24 scenarios marked", marks);
        Assert.Contains("Right arm and grabber light  ·  Manual PASS", marks);
        Assert.Equal(5, Regex.Matches(marks, @"label ""PASS · ").Count);
        GameSession.Run("click Save Report");
        // The report holds the manual marks, shows the cleared #2 as Pending, and lists the
        // component check results.
        string report = File.ReadAllText(Path.Combine(GameSession.GameDir, "BepInEx", "RustyBots_Screenshots", "test-panel.md"));
        Assert.Contains("- Items / Cleaner: clone and use: Manual PASS", report);
        Assert.Contains("- Items / Sandpaper: aimed part and scrape: Pending", report);
        Assert.Contains("- PASS · Host rule and station pose validation", report);

        // The lab stays active when the run moves on to the shop level.
        GameSession.Run("click Go to Shop Level", "frames 30");
        Assert.True(SemiFunc.RunIsShop() && RustyTestLab.IsActive);
        Assert.Contains("[menu] page \"Main\" (current)", GameSession.Run("key F10", "click End Practice Run", "frames 30", "menu"));
        // Ending the run returns to Main, and the lab's save file still does not exist.
        Assert.False(RustyTestLab.IsActive || File.Exists(StatsManager.SavePath(lab)));
    }
}
