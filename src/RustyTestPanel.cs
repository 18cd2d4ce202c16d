/*
 * Backs the test lab panel. It holds the manual scenario list and the result records, runs
 * in-process component checks against rust state, persistence and validation code, and writes a
 * markdown report. UI callbacks do not act directly: they enqueue work through Invoke, and Tick
 * drains that queue each frame before handling the F10 toggle, so every action runs at one point
 * in the frame loop. Notice is shared feedback text that spawning, checks, export and failed
 * actions all overwrite. ComponentResults is rebuilt on every check run, and Results maps scenario
 * indices to recorded outcomes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace RustyBots;

internal static class RustyTestPanel
{
    /// <summary>
    /// One manual test case. Group matches an entry in Groups, and NeedsRoom marks cases that need
    /// a networked room with a second client.
    /// </summary>
    internal sealed class Scenario
    {
        internal readonly string Group;
        internal readonly string Name;
        internal readonly string Steps;
        internal readonly bool NeedsRoom;
        public Scenario(string group, string name, string steps, bool needsRoom = false)
            => (Group, Name, Steps, NeedsRoom) = (group, name, steps, needsRoom);
    }

    /// <summary>
    /// The order matters: ExportReport and Results key outcomes by the index in this array, so
    /// reordering entries reassigns recorded results.
    /// </summary>
    internal static readonly Scenario[] Scenarios =
    {
        new("Items", "Cleaner: clone and use", "Spawn Cleaner, hold and press E. Check Rust falls first, coating grows only after cleaning, and the item disappears once."),
        new("Items", "Sandpaper: aimed part and scrape", "Add Local P2, corrode two parts, then hold real Sandpaper near one part and press E. Check preview, selected slot, HP and remaining coating."),
        new("Items", "Sandpaper: reject invalid target", "Try alone, too far away, and on a detached part. The item should remain and be usable after repositioning."),
        new("Items", "Repair Pod: area and rejection", "Damage both players and move P2 outside the radius. Deploy the pod, compare both states, and try again with no one damaged."),
        new("Items", "Shop: stock, price and purchase", "Check stock in solo and with two players. Check base prices, pod level scaling, insufficient funds and inventory cleanup after use."),
        new("Body", "Passive rust and coatings", "Compare one active minute with a minute in the Shop. Check reserved coating is spent before rust increases and detached parts do not corrode."),
        new("Body", "Left arm and flashlight", "Switch flashlight on and off, sever the left arm, repair, and verify controls and the previous flashlight setting."),
        new("Body", "Right arm and grabber light", "Hold an object, sever the right arm, verify release, then repair and check the claw, beam and original light state."),
        new("Body", "Movement: two, one and zero legs", "Compare walk, sprint, crouch, one-leg hop and legless tumble. Repeat as a temporary movement speed effect expires."),
        new("Body", "Damage: monster, impact and fall", "Try monster damage, a heavy thrown object and a qualifying fall. Check source, part selection and cooldown. A non-impact HP drain should not create a limb."),
        new("Body", "Valuables: shape and price", "Detach each of the five parts. Check mesh and collision, then compare extraction value with the owner's relevant upgrades."),
        new("Body", "Head: death and revival", "Compare normal death with head loss. Deliver the severed head to extraction and Truck Healer in separate trials. Verify one physical head and preserved arm/leg loss."),
        new("Station", "Repair: eligibility and currency", "In the Shop check clean team, insufficient funds, outside the radius, and successful repair. Check exact debit and preserved coating."),
        new("Station", "Placement: Shop only", "Try /rb station outside the Shop, then place it in the Shop. Check prompt and pad match the visible station."),
        new("Saves", "JSON: players and validation", "Run component checks. Check two players' rust, coating and detachment survive a round trip, and malformed records are rejected."),
        new("Saves", "ES3 restore, corruption and interrupted write", "Run component checks. Follow with the game restore menu on a disposable external save. Check the restored .es3 selects its matching state."),
        new("Co-op", "Photon actors and avatar ownership", "Join a private room with two clients. Compare distinct actor numbers, View IDs and owners. Repeat with clients exchanging host roles.", true),
        new("Co-op", "Host settings and late join snapshot", "Use different penalties and station prices on each client. Join late and compare active settings and all body slots with the host.", true),
        new("Co-op", "Station placement and concurrent repair", "Compare pad on both clients after creation and host relocation. Press E together and check only one debit and a common flash.", true),
        new("Co-op", "Sandpaper requests, cleanup and reconnect", "Use Sandpaper as the non-host. Check one scrape and one consumption, then reconnect and check item and limb handle counts.", true),
        new("Co-op", "Pull tension and handle lifetime", "Pull a teammate's limb, compare attachment state and value on both clients. Reconnect within the same level and check one handle per part.", true),
        new("Co-op", "Death and scene transitions", "Observe fatal head loss from both clients. Revive at extraction, change level and check missing limbs, head, devices and room objects.", true),
        new("Regression", "Autotest isolation and result", "Run from the main menu. Verify a separate session, cleanup, and a FAIL report if any check or scene deadline fails."),
        new("Regression", "Materials, frame time and other mods", "Repeat disconnect/reconnect and level changes while profiling RustSlot materials and frame time. Repeat shop and movement checks with PirateShop and HideAndSeek.")
    };

    internal static readonly string[] Groups =
        { "Items", "Body", "Station", "Saves", "Co-op", "Regression" };
    /// <summary>
    /// Keyed by index into Scenarios. Any index without an entry is exported as "Pending".
    /// </summary>
    internal static readonly Dictionary<int, string> Results = new();
    /// <summary>
    /// Each entry begins with "PASS" or "FAIL", and RunComponentChecks counts passes by that
    /// prefix.
    /// </summary>
    internal static readonly List<string> ComponentResults = new();
    internal static int SelectedGroupIndex { get; set; }
    internal static int SelectedPartIndex { get; set; }
    internal static bool TargetP2 { get; set; } = true;
    internal static string Notice { get; set; } = "";
    internal static bool IsOpen => RustyMenu.IsOpen;
    /// <summary>
    /// Needs a room with at least two players. Solo or offline play is false.
    /// </summary>
    internal static bool HasTwoActors => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.PlayerCount >= 2;

    internal static void Toggle() => RustyMenu.ToggleTestLab();
    internal static void Close() => RustyMenu.CloseAll();

    /// <summary>
    /// The queued actions run before the key check, so work queued on the previous frame finishes
    /// even if this frame closes the panel.
    /// </summary>
    internal static void Tick()
    {
        while (PendingActions.Count > 0) Execute(PendingActions.Dequeue());
        // F10 is ignored while menu text input, chat or the debug console is open, so typing that
        // key there does not toggle the panel.
        if (Input.GetKeyDown(KeyCode.F10)
            && !(MenuManager.instance && MenuManager.instance.textInputActive)
            && !(ChatManager.instance && ChatManager.instance.chatActive)
            && !(DebugConsoleUI.instance && DebugConsoleUI.instance.enableObject
                 && DebugConsoleUI.instance.enableObject.activeInHierarchy)) Toggle();
    }

    /// <summary>
    /// Defers the action to the next Tick instead of running it inside the caller.
    /// </summary>
    internal static void Invoke(Action action) => PendingActions.Enqueue(action);

    /// <summary>
    /// Spawns the item 1.5 units in front of the camera, or in front of the avatar transform if
    /// there is no local camera. It closes the panel only on success.
    /// </summary>
    internal static void SpawnItem(Item item, PlayerAvatar local) => Invoke(() =>
    {
        var cam = local.localCamera ? local.localCamera.GetOverrideTransform() : local.transform;
        var spawned = ShopItems.SpawnItemOnHost(item, cam.position + cam.forward * 1.5f, Quaternion.identity);
        // A null result also covers non-host clients, because SpawnItemOnHost refuses to spawn
        // there.
        if (spawned) { Notice = item ? "Spawned " + item.itemName + "." : "Spawned item."; Close(); }
        else { Notice = "Item could not be spawned."; }
    });

    /// <summary>
    /// Builds one status line such as "P2 · &lt;per-part values&gt; · coat 20". A detached part
    /// shows a red OFF, and rust is rounded to whole numbers, so 37.4 prints as 37.
    /// </summary>
    internal static string FormatAvatarState(PlayerAvatar avatar, string label)
    {
        // An avatar with no steamID is looked up under the empty key and usually falls to "no
        // state".
        if (Plugin.Instance == null || !Plugin.Instance.Network.AllStates.TryGetValue(avatar.steamID ?? "", out var state))
            return label + " · no state";
        var parts = string.Join("  ", PartInfo.All.Select(p =>
            PartInfo.ShortLabel(p) + " " + (state.Detached(p) ? "<color=#FF4433>OFF</color>" : state.Rust(p).ToString("0"))));
        return $"{label} · {parts} · coat {state.WholeBodyCleaner:0}";
    }

    /// <summary>
    /// Every check goes through Check, so one throwing test is recorded as FAIL and the rest still
    /// run.
    /// </summary>
    internal static void RunComponentChecks()
    {
        ComponentResults.Clear();
        // Only p2 carries a snapshot, so the check also confirms that a record without one
        // restores to an intact body (p1 keeps its left arm).
        Check("JSON player round trip", () =>
        {
            var bot = new RustState();
            bot.Corrode(Part.RightLeg, 37f);
            bot.ApplySandpaper(Part.RightArm, 23f);
            bot.Sever(Part.LeftArm);
            var restored = RunPersistence.Decode(RunPersistence.Encode(Snapshot(bot))).RestoreStates();
            return restored.Count == 2 && restored["p2"].Rust(Part.RightLeg) == 37f
                && restored["p2"].PartCleaner(Part.RightArm) == 23f
                && restored["p2"].Detached(Part.LeftArm) && !restored["p1"].Detached(Part.LeftArm);
        });
        // Decoding must throw a Newtonsoft JsonException when Players is absent. Any other
        // exception type reaches Check and is reported as FAIL with its message.
        Check("Reject missing Players", () =>
        {
            try { RunPersistence.Decode("{\"Version\":1}"); return false; }
            catch (Newtonsoft.Json.JsonException) { return true; }
        });
        // Simulates the game rotating a save into a backup slot while the same .es3 path gets new
        // content. Rust state is stored under the revision key of each fixture.
        Check("Backup identity and atomic replacement", () =>
        {
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rustybots-panel-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            try
            {
                var current = System.IO.Path.Combine(dir, "test.es3");
                var older = System.IO.Path.Combine(dir, "test_BACKUP1.es3");
                var json = System.IO.Path.Combine(dir, "test.json");
                System.IO.File.WriteAllText(current, "older vanilla save fixture");
                RunPersistence.Save(json, RunPersistence.RevisionPath(json, current), "older rust");
                System.IO.File.Move(current, older);
                System.IO.File.WriteAllText(current, "newer vanilla save fixture");
                // Computed only after the newer fixture is written, at the path the older one
                // used. The final assertion therefore holds only if RevisionPath tells the two
                // files apart by more than their path.
                var newer = RunPersistence.RevisionPath(json, current);
                RunPersistence.Save(json, newer, "newer rust");
                // The second save to the same key must overwrite the first, which the following
                // read checks.
                RunPersistence.Save(json, newer, "updated rust");
                if (RunPersistence.Read(json, newer) != "updated rust") return false;
                // Restoring the older file to the current path must bring back "older rust", not
                // the newer state.
                System.IO.File.Delete(current);
                System.IO.File.Move(older, current);
                return RunPersistence.Read(json, RunPersistence.RevisionPath(json, current)) == "older rust";
            }
            finally { System.IO.Directory.Delete(dir, true); }
        });
        // RepairAll must reattach the leg while keeping both the whole-body coating (20) and that
        // part's own coating (15).
        Check("Part repair preserves coating", () =>
        {
            var bot = new RustState();
            bot.ApplyStainless(20f);
            bot.ApplySandpaper(Part.LeftLeg, 15f);
            bot.Sever(Part.LeftLeg);
            bot.RepairAll();
            return bot.DetachedCount == 0 && bot.WholeBodyCleaner == 20f && bot.PartCleaner(Part.LeftLeg) == 15f;
        });
        // Valid host rules and a pose of five finite numbers pass. The same pose with one NaN must
        // be rejected.
        Check("Host rule and station pose validation", () =>
            new RunRules { LegPenalty = 0.4f, ArmPenalty = 0.25f, StationBase = 4, StationStep = 2 }.IsValid()
            && ShopRepairStationBay.IsValidPose(new[] { 1f, 2f, 0f, -3f, 90f })
            && !ShopRepairStationBay.IsValidPose(new[] { 1f, 2f, float.NaN, -3f, 90f }));
        // For example, four PASS lines out of five give "4/5 passed".
        var passed = ComponentResults.Count(r => r.StartsWith("PASS", StringComparison.Ordinal));
        Notice = $"Component checks complete: {passed}/{ComponentResults.Count} passed.";
    }

    /// <summary>
    /// Writes the last integration suite result, the current component results, then one line per
    /// scenario in array order. The file goes under the BepInEx root and is replaced through
    /// WriteAtomic.
    /// </summary>
    internal static void ExportReport()
    {
        var path = System.IO.Path.Combine(Paths.BepInExRootPath, "RustyBots_Screenshots", "test-panel.md");
        var text = new System.Text.StringBuilder("# RustyBots Test Panel\n\n");
        text.AppendLine("Integration suite: " + InGameAutoTester.LastResult);
        foreach (var result in ComponentResults) text.AppendLine("- " + result);
        text.AppendLine();
        for (var i = 0; i < Scenarios.Length; i++)
            text.AppendLine("- " + Scenarios[i].Group + " / " + Scenarios[i].Name + ": "
                + (Results.TryGetValue(i, out var result) ? result : "Pending"));
        RunPersistence.WriteAtomic(path, text.ToString());
        Notice = "Report saved: " + path;
    }

    /// <summary>
    /// Filled by Invoke and emptied only by Tick, always on the game loop thread.
    /// </summary>
    private static readonly Queue<Action> PendingActions = new();
    /// <summary>
    /// Catches the exception so the rest of the queue still runs, shows its message in Notice and
    /// logs the full trace.
    /// </summary>
    private static void Execute(Action action)
    {
        try { action(); }
        catch (Exception ex) { Notice = ex.Message; Plugin.LogError(ex.ToString()); }
    }

    /// <summary>
    /// Wraps one state as a two-player save: p1 has no snapshot and p2 carries the given state.
    /// </summary>
    private static RunRustSaveData Snapshot(RustState bot)
    {
        return new RunRustSaveData
        {
            Players = new[]
            {
                new PlayerRustRecord { SteamId = "p1" },
                new PlayerRustRecord { SteamId = "p2", Snapshot = bot.Snapshot() }
            }
        };
    }

    /// <summary>
    /// A false result gives a plain FAIL line. An exception gives FAIL plus its message.
    /// </summary>
    private static void Check(string name, Func<bool> test)
    {
        try { ComponentResults.Add((test() ? "PASS · " : "FAIL · ") + name); }
        catch (Exception ex) { ComponentResults.Add("FAIL · " + name + " · " + ex.Message); }
    }
}
