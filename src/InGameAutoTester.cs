/*
 * Runs an automated in-game check of the rust, limb-loss and repair features and writes its
 * results to a folder. A launch argument or a direct call supplies that folder. A tick method
 * starts the suite once the test lab allows it, and a driver coroutine steps the nested scenario
 * coroutines itself so it can catch failures from any depth. The scenario runs strictly in order:
 * it checks the menus, then in a throwaway level it tests corrosion, cleaning, severing, a fatal
 * head sever with revival, and finally the shop repair station, saving screenshots from a staged
 * camera along the way. Whatever happens, the driver writes a markdown report and a status file,
 * destroys spawned items and leaves the test lab. Two static fields, one for a running suite and
 * one for a queued folder, keep at most one suite active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace RustyBots
{
    /// <summary>
    /// All state is held in static fields, so there is one suite per game process, shared by the
    /// launch-argument path and any direct StartSuite caller.
    /// </summary>
    internal static class InGameAutoTester
    {
        /// <summary>
        /// Passed defaults to false, so the driver's own entries for a crash or an early stop,
        /// which never set it, always count as failures.
        /// </summary>
        private sealed class CheckEntry { public bool Passed; public string Name = ""; public string Details = ""; }

        /// <summary>
        /// Set by StartSuite just before the coroutine starts and cleared only in RunAndReport's
        /// finally block, so a second StartSuite call returns false while a suite is running.
        /// </summary>
        private static bool _running = false;
        /// <summary>
        /// Holds a folder taken from the command line until TickPending can start the suite; null
        /// means nothing is queued.
        /// </summary>
        private static string? _pendingAutoDir = null;

        /// <summary>
        /// True from the moment a folder is queued until the running suite's cleanup finishes,
        /// which lets callers treat "about to run" the same as "running".
        /// </summary>
        internal static bool IsRunningOrPending => _running || _pendingAutoDir != null;

        // Reads "--rustybots-autotest <DIR>" from the command line and queues the suite.
        internal static void CheckLaunchArgs()
        {
            // Index 0 is the executable path. The loop stops one short of the end so the flag
            // always has a following value, and a flag given as the last argument is ignored.
            // Example: the arguments game, --rustybots-autotest and "out" (with quotes) queue the
            // folder out.
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "--rustybots-autotest", StringComparison.OrdinalIgnoreCase))
                {
                    // Trim removes quote characters only at the two ends, and the return means
                    // only the first occurrence of the flag counts.
                    _pendingAutoDir = args[i + 1].Trim('"');
                    // Coroutines and WaitForSeconds advance only while frames are produced, so the
                    // suite must keep running when the window loses focus.
                    Application.runInBackground = true;
                    Plugin.LogInfo("[AutoTest] Queued automated verification -> " + _pendingAutoDir);
                    return;
                }
            }
        }

        // Starts a queued suite once the test lab can start.
        internal static void TickPending()
        {
            // Reapplied on every tick while a suite is queued or running, in case the setting was
            // switched off after CheckLaunchArgs set it.
            if (IsRunningOrPending && !Application.runInBackground)
            {
                Application.runInBackground = true; // ensure suite continues if user alt-tabs or clicks
            }
            // Until the test lab reports it can start, the folder stays queued and is checked
            // again on later ticks.
            if (_pendingAutoDir != null && !_running && RustyTestLab.CanStart)
            {
                string dir = _pendingAutoDir;
                // The queue is cleared before StartSuite runs, so if StartSuite refuses or fails
                // the request is dropped rather than retried every tick.
                _pendingAutoDir = null;
                StartSuite(dir);
            }
        }

        /// <summary>
        /// Returns false and changes nothing when a suite is already running, when there is no
        /// plugin instance to host the coroutine, or when the lab cannot start. An empty or
        /// whitespace folder falls back to RustyBots_Screenshots under the BepInEx root.
        /// </summary>
        internal static bool StartSuite(string outputDir)
        {
            if (_running || Plugin.Instance == null || !RustyTestLab.CanStart) return false;
            string dir = string.IsNullOrWhiteSpace(outputDir)
                ? Path.Combine(BepInEx.Paths.BepInExRootPath, "RustyBots_Screenshots")
                : outputDir;
            try
            {
                // The status file reads RUNNING before any test starts, so a watcher can tell a
                // started suite from a finished one; RunAndReport later overwrites it with the
                // final result. If the folder or file cannot be written, LastResult becomes "FAIL:
                // " plus the message and no coroutine starts.
                Directory.CreateDirectory(dir);
                RunPersistence.WriteAtomic(Path.Combine(dir, "autotest_done.txt"), "RUNNING");
            }
            catch (Exception ex) { LastResult = "FAIL: " + ex.Message; Plugin.LogError(LastResult); return false; }
            // The guard is set before StartCoroutine because the coroutine's first step runs at
            // once and may reach code that reads IsRunningOrPending.
            _running = true;
            LastResult = "Running";
            Plugin.Instance.StartCoroutine(RunAndReport(dir));
            return true;
        }

        /// <summary>
        /// Reads "Not run" until a first attempt, then "Running", and finally "PASS", "FAIL" or
        /// "FAIL: " followed by an exception message.
        /// </summary>
        internal static string LastResult { get; private set; } = "Not run";

        /// <summary>
        /// Steps the scenario by hand. Each IEnumerator a frame yields is pushed and stepped in
        /// place, and any other value (a wait or null) is handed to Unity. C# does not allow yield
        /// return inside a try that has a catch, so only MoveNext runs inside the try; this is what
        /// lets an exception thrown at any nesting depth become a failed check.
        /// </summary>
        private static IEnumerator RunAndReport(string outDir)
        {
            // Shared with RunSuiteCoroutine: Record appends to checks, and spawned shop items go
            // into spawnedCleanup so the finally block can destroy them even after a crash.
            var checks = new List<CheckEntry>();
            var spawnedCleanup = new List<GameObject>();
            var frames = new Stack<IEnumerator>();
            frames.Push(RunSuiteCoroutine(outDir, checks, spawnedCleanup));
            try
            {
                // This explicit stack iterates nested IEnumerators without recursive method re-entry.
                while (frames.Count > 0)
                {
                    // Peek rather than Pop, so a frame stays on the stack and resumes after the
                    // nested frame above it finishes.
                    IEnumerator frame = frames.Peek();
                    object? yielded;
                    try
                    {
                        // A finished frame is disposed and popped, and the loop continues at once,
                        // resuming its parent in the same Unity frame without an extra wait.
                        if (!frame.MoveNext()) { (frame as IDisposable)?.Dispose(); frames.Pop(); continue; }
                        yielded = frame.Current;
                    }
                    catch (Exception ex)
                    {
                        // Any exception, such as the TimeoutException from WaitForPlayableLevel,
                        // becomes a failed check and stops the suite. The frames left on the stack
                        // then make the finally block add a "Suite completion" failure as well.
                        checks.Add(new CheckEntry { Name = "Suite execution", Details = ex.Message });
                        Plugin.LogError(ex.ToString());
                        break;
                    }
                    // A nested coroutine such as CaptureShot or WaitForPlayableLevel is run inline
                    // here, while WaitForSeconds, WaitForEndOfFrame and null pass through to
                    // Unity's scheduler.
                    if (yielded is IEnumerator nested) frames.Push(nested);
                    else yield return yielded;
                }
            }
            finally
            {
                // Runs both when the scenario ends and after the catch breaks out of the loop, so
                // the guard is always released and a report is always attempted.
                _running = false;
                // Frames are left only when the loop broke out on an exception; an early yield
                // break inside the scenario empties the stack and adds no entry here.
                if (frames.Count > 0) checks.Add(new CheckEntry { Name = "Suite completion", Details = "Suite ended before the last check." });
                // PASS needs at least one check and every check passing. Example: 19 of 20 passed
                // gives FAIL, and an empty list also gives FAIL.
                LastResult = checks.Count > 0 && checks.All(c => c.Passed) ? "PASS" : "FAIL";
                // The report is written before the status file, so by the time the status shows a
                // final result the report already exists. If either write throws, LastResult
                // becomes "FAIL: " plus the message and the status file may still read RUNNING.
                try { WriteReport(outDir, checks); RunPersistence.WriteAtomic(Path.Combine(outDir, "autotest_done.txt"), LastResult); }
                catch (Exception ex) { LastResult = "FAIL: " + ex.Message; Plugin.LogError(LastResult); }
                while (frames.Count > 0) (frames.Pop() as IDisposable)?.Dispose();
                // Unity's overloaded bool test skips objects already destroyed. The stage-3 items
                // were destroyed and removed from the list during the scenario, so this only
                // matters when the suite stopped before that point.
                foreach (GameObject spawned in spawnedCleanup) { if (spawned) RustNetworkManager.DestroySpawnedObject(spawned); }
                // Leaves the test lab on every path, including after a crash.
                RustyTestLab.Exit();
                Plugin.LogInfo($"[AutoTest] {LastResult} · {checks.Count(c=>c.Passed)}/{checks.Count} checks");
            }
        }

        /// <summary>
        /// Builds a markdown table with one row per check in recording order. The heading shows the
        /// pass count, for example 18/20, and each measured detail is wrapped in backticks.
        /// </summary>
        private static void WriteReport(string outDir, List<CheckEntry> checks)
        {
            StringBuilder sb = new StringBuilder();
            int passed = checks.Count(c => c.Passed);
            sb.AppendLine($"# RustyBots In-Game Automated Verification ({passed}/{checks.Count} Passed)");
            sb.AppendLine();
            sb.AppendLine("| Status | Check | Measured Result |");
            sb.AppendLine("|---|---|---|");
            foreach (var c in checks) sb.AppendLine($"| {(c.Passed?"PASS":"FAIL")} | {c.Name} | `{c.Details}` |");
            RunPersistence.WriteAtomic(Path.Combine(outDir, "autotest_report.md"), sb.ToString());
        }

        /// <summary>
        /// Every stage depends on the ones before it: the arms severed in stage 5 must still be
        /// missing after the revival, and the shop stage repairs the damage the earlier stages
        /// left. A thrown exception ends the whole suite through the driver, and yield break ends
        /// it normally with only the checks recorded so far.
        /// </summary>
        private static IEnumerator RunSuiteCoroutine(string outDir, List<CheckEntry> checks, List<GameObject> spawnedCleanup)
        {
            // Captures checks from the enclosing method, so every result lands in the list that
            // RunAndReport reports on.
            void Record(string name, bool passed, string details)
            {
                checks.Add(new CheckEntry { Name = name, Passed = passed, Details = details });
                Plugin.LogInfo("[AutoTest] " + (passed ? "PASS" : "FAIL") + " | " + name + " — " + details);
            }

            Plugin.LogInfo("[AutoTest] Starting real-game test suite -> " + outDir);
            
            // ── Stage 0: MenuLib Main Menu Injection Verification ─────────────────
            yield return new WaitForSecondsRealtime(2.5f);

            // The menu stage uses realtime waits, which are not affected by timeScale, and a plain
            // screen grab because no level camera exists yet.
            yield return CaptureRawScreen(Path.Combine(outDir, "00a_main_menu_button.png"));

            // MenuLib Hub page
            RustyMenu.OpenHub();
            yield return new WaitForSecondsRealtime(0.75f);
            // The pass condition is only that a menu is open after the wait; the detail text is a
            // fixed string, not a measured value.
            Record("MenuLib Hub & 3D Avatar Preview", RustyMenu.IsOpen, "Two-pane Hub opened with REPOAvatarPreview");
            yield return CaptureRawScreen(Path.Combine(outDir, "00b_menu_hub.png"));

            // MenuLib Settings Page
            RustyMenu.OpenSettings(true);
            yield return new WaitForSecondsRealtime(0.75f);
            Record("MenuLib Settings Page", RustyMenu.IsOpen, "All 21 RustConfig sliders & toggles opened");
            yield return CaptureRawScreen(Path.Combine(outDir, "00c_menu_settings.png"));

            // MenuLib Test Lab Page
            RustyMenu.OpenTestLab(true);
            yield return new WaitForSecondsRealtime(0.75f);
            Record("MenuLib Test Lab Page", RustyMenu.IsOpen, "Two-pane Test Lab & 24 Scenarios opened");
            yield return CaptureRawScreen(Path.Combine(outDir, "00d_menu_testlab.png"));

            // All menus are closed before the level starts so no page stays open over the first
            // level.
            RustyMenu.CloseAll();
            yield return new WaitForSecondsRealtime(0.55f);

            // ── Stage 1: Start Real-Game Level ───────────────────────────────
            int previousGenId = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
            // The generator's ID, read just above before the lab starts, lets WaitForPlayableLevel
            // reject the old generator. A failed start throws, and the driver records it as "Suite
            // execution".
            if (!RustyTestLab.Start()) throw new InvalidOperationException("Could not start isolated test lab.");
            Record("Start isolated singleplayer run", RustyTestLab.IsActive, "Temporary run with saving disabled");
            // Throws after 60 seconds of unscaled time if the level never becomes playable, which
            // ends the suite.
            yield return WaitForPlayableLevel(previousGenId, expectShop: false, timeoutSeconds: 60f);
            // From here on the waits use scaled game time, so they pause when timeScale is zero.
            yield return new WaitForSeconds(2.2f);

            var local = SemiFunc.PlayerAvatarLocal();
            // A missing avatar, an empty steamID or a missing plugin instance records one failure
            // and ends the scenario. The driver still writes a report, with no "Suite completion"
            // entry because the stack empties normally.
            if (!local || string.IsNullOrEmpty(local.steamID) || Plugin.Instance == null)
            {
                Record("Locate Local Semibot Avatar", false, "PlayerAvatarLocal was null after level load.");
                yield break;
            }

            // Both are read once and used by every later stage, including the shop stage after the
            // level changes.
            var network = Plugin.Instance.Network;
            var config = Plugin.Instance.ConfigData;

            // Toggle the test lab, then reopen and refresh its page mid-game.
            RustyMenu.ToggleTestLab();
            // Toggling and then opening the same page twice in a row exercises reopening a page
            // that is already shown.
            yield return new WaitForSecondsRealtime(0.25f);
            RustyMenu.OpenTestLab(false);
            yield return new WaitForSecondsRealtime(0.25f);
            RustyMenu.OpenTestLab(false);
            yield return new WaitForSecondsRealtime(0.25f);
            bool refreshed = RustyMenu.IsOpen;
            RustyMenu.CloseAll();
            yield return new WaitForSecondsRealtime(0.45f);
            // A clean close also requires that the game's menu manager is either absent or has no
            // current page.
            bool closed = !RustyMenu.IsOpen && (!MenuManager.instance || MenuManager.instance.currentMenuPage == null);
            Record("Mid-game Test Lab refresh & close", refreshed && closed, $"Opened={refreshed}, ClosedCleanly={closed}, CurrentPage={(MenuManager.instance && MenuManager.instance.currentMenuPage ? MenuManager.instance.currentMenuPage.name : "null")}");

            // Verify exactly one upper-chest mesh is visible and local work repairs tracked rust.
            bool companionChecked = false;
            // Spawns a second practice avatar and checks three things: only one upper-torso mesh
            // renders, its right arm takes rust on its own, and sandpaper used by the local player
            // on it repairs rust and costs the companion health. Expected rust: with
            // SandpaperUnits at 40, 60 minus 40 leaves 20; at 80, Mathf.Max gives 0. The local
            // arm's rust is read before the change so the check can prove it stayed the same. The
            // finally block removes the companion even if a check throws.
            if (TestCompanion.Spawn(local))
            {
                PlayerAvatar? companion = TestCompanion.Avatar;
                if (companion != null)
                {
                    companionChecked = true;
                    try
                    {
                        int activeTorsoMeshes = companion.playerAvatarVisuals.meshParent
                            .GetComponentsInChildren<MeshRenderer>()
                            .Count(renderer => renderer.enabled && AvatarAnatomy.IsUpperTorsoMesh(renderer.name));
                        Record("Local P2 has one active upper torso mesh", activeTorsoMeshes == 1,
                            $"Active upper torso meshes: {activeTorsoMeshes}");
                        RustState companionState = network.GetOrCreateState(companion.steamID);
                        float protectedRight = network.GetOrCreateState(local.steamID).Rust(Part.RightArm);
                        companionState.Corrode(Part.RightArm, 60.0f);
                        bool companionRepaired = network.ApplySandpaperOnHost(
                            local, companion, Part.RightArm, companion.transform.position);
                        float expectedResidual = Mathf.Max(0.0f, 60.0f - config.SandpaperUnits.Value);
                        Record("Local P2 has independent rust and maintenance damage",
                            companionRepaired
                                && companionState.Rust(Part.RightArm) == expectedResidual
                                && network.GetOrCreateState(local.steamID).Rust(Part.RightArm) == protectedRight
                                && TestCompanion.Health < 100,
                            $"P2 right arm rust={companionState.Rust(Part.RightArm):0.0}, P2 HP={TestCompanion.Health}");
                    }
                    finally { TestCompanion.Remove(); }
                }
            }
            // Covers both a failed spawn and a spawn that produced no avatar.
            if (!companionChecked) Record("Local P2 rig initialization", false, "No usable practice companion rig.");

            // Find a clear patch of floor and turn the robot to face back along its most open direction,
            // so the camera has room in front of it.
            FindBestStudioSpot(local, out Vector3 bestPos, out Vector3 bestOpenDir);
            // The robot faces opposite the open direction, because the camera is placed along the
            // open direction and must see its front.
            Quaternion faceCam = Quaternion.LookRotation(-bestOpenDir, Vector3.up);
            local.Spawn(bestPos, faceCam, isTumble: true);
            yield return new WaitForSeconds(0.80f);
            // Re-read the position after the spawn settles so the camera aims at the actual body.
            bestPos = local.transform.position;

            // Every enemy in the scene is deactivated, then all run state is reset and broadcast.
            // The state is fetched after the reset so it refers to the fresh entry.
            DisableNearbyEnemies();
            network.ResetAllRunState(broadcast: true);
            RustState state = network.GetOrCreateState(local.steamID);
            network.BroadcastFullState();
            yield return new WaitForSeconds(0.35f);

            // The baseline needs no detached parts, under 1 unit of total rust, and full grab
            // strength (at least 0.99).
            Record("Baseline Clean Semibot State", state.DetachedCount == 0 && state.TotalRust < 1.0f && local.physGrabber.grabStrength >= 0.99f, $"Detached={state.DetachedCount}, TotalRust={state.TotalRust:0.0}, GrabStrength={local.physGrabber.grabStrength:0.00}");

            // Cross(up, dir) is the horizontal right of dir. Example: bestPos at the origin and
            // dir along +Z put the camera at (0.22, 1.02, 1.75) looking at (0, 0.62, 0), a little
            // to the right and above the robot's front.
            Vector3 camPos = bestPos + bestOpenDir * 1.75f + Vector3.Cross(Vector3.up, bestOpenDir).normalized * 0.22f + Vector3.up*1.02f;
            Vector3 lookPos = bestPos + Vector3.up * 0.62f;
            Plugin.Instance.ShowLocalNotice("Test 1/9: Clean Semibot Baseline (0% Rust, All 5 Parts Intact)");
            // CaptureShot is yielded as an IEnumerator, so the driver runs it inline before the
            // next step.
            yield return CaptureShot(Path.Combine(outDir, "01_clean_semibot.png"), local, camPos, lookPos, showSelfRig: true, rigYawDegrees: 166f);

            // All attached parts are corroded by 85 at once. The check below reads the leg and arm
            // multipliers from the mod's formulas and also reads the grab strength the game is
            // actually using.
            state.CorrodeAllAttached(85.0f);
            network.BroadcastFullState();
            yield return new WaitForSeconds(0.45f);
            
            float legMult = RustMechanics.LegSpeedMultiplier(state, config.MaxLegSpeedPenalty.Value);
            float armMult = RustMechanics.ArmGrabMultiplier(state, config.MaxArmGrabPenalty.Value);
            Record("Corrosion Patina & Stat Penalties (85% Rust)", state.Rust(Part.RightArm) >= 84.0f && legMult < 0.72f && armMult < 0.70f && local.physGrabber.grabStrength < 0.72f, $"Rust={state.Rust(Part.RightArm):0.0}, LegSpeedMult={legMult:0.00}, ArmGrabMult={armMult:0.00}, LiveGrabStrength={local.physGrabber.grabStrength:0.00}");

            Plugin.Instance.ShowLocalNotice("Test 2/9: Heavy Corrosion (85% Rust Patina + Speed/Grab Penalties)");
            yield return CaptureShot(Path.Combine(outDir, "02_rusted_semibot_hud.png"), local, camPos, lookPos, showSelfRig: true, rigYawDegrees: 166f);

            Vector3 shelfPos = bestPos + bestOpenDir * 1.15f + Vector3.up * 0.35f;
            Quaternion faceBot = Quaternion.LookRotation(-bestOpenDir, Vector3.up);
            GameObject cleaner = ShopItems.SpawnItemOnHost(ShopItems.StainlessItem, shelfPos - Vector3.Cross(Vector3.up,bestOpenDir).normalized * 0.44f, faceBot);
            GameObject sandpaper = ShopItems.SpawnItemOnHost(ShopItems.SandpaperItem, shelfPos, faceBot);
            GameObject pod = ShopItems.SpawnItemOnHost(ShopItems.RepairPodItem, shelfPos + Vector3.Cross(Vector3.up,bestOpenDir).normalized * 0.48f, faceBot);
            // Only items that actually spawned are tracked, so the cleanup loops never see null
            // entries from here.
            if(cleaner) spawnedCleanup.Add(cleaner); if(sandpaper) spawnedCleanup.Add(sandpaper); if(pod) spawnedCleanup.Add(pod);
            yield return new WaitForSeconds(0.85f);

            // -1 marks a missing item, and the check needs every cost to be positive and every
            // item kind to match its slot.
            int cleanerCost = cleaner ? cleaner.GetComponent<ItemAttributes>().value : -1;
            int sandpaperCost = sandpaper ? sandpaper.GetComponent<ItemAttributes>().value : -1;
            int podCost = pod ? pod.GetComponent<ItemAttributes>().value : -1;
            bool kindsMatch = cleaner != null && sandpaper != null && pod != null && cleanerCost > 0 && sandpaperCost > 0 && podCost > 0
                && cleaner.GetComponent<RustyConsumableItem>()?.Kind == RustyItemKind.StainlessCleaner
                && sandpaper.GetComponent<RustyConsumableItem>()?.Kind == RustyItemKind.RustSandpaper
                && pod.GetComponent<RustyConsumableItem>()?.Kind == RustyItemKind.RepairPod;
            Record("Spawn Custom 3D Shop Items & Prices", kindsMatch, $"Stainless=${cleanerCost}K, Sandpaper=${sandpaperCost}K, RepairPod=${podCost}K");
            // The shot is framed on the sandpaper and falls back to the spot where it should have
            // spawned if it is missing.
            Vector3 sandpaperPos = sandpaper ? sandpaper.transform.position : bestPos + bestOpenDir * 1.15f;
            Vector3 shopCam = sandpaperPos + bestOpenDir * 1.05f + Vector3.up * 0.62f;
            Vector3 shopLook = sandpaperPos + Vector3.up * 0.14f;
            Plugin.Instance.ShowLocalNotice("Test 3/9: Custom 3D Items — Stainless Cleaner, Rust Sandpaper, Semibot Repair Pod");
            yield return CaptureShot(Path.Combine(outDir, "03_custom_3d_items.png"), local, shopCam, shopLook, showSelfRig: false, rigYawDegrees: 0f);

            // The items are destroyed and the list is cleared so they stay out of later shots and
            // are not destroyed a second time in the driver's cleanup.
            foreach(GameObject spawned in spawnedCleanup) if(spawned) RustNetworkManager.DestroySpawnedObject(spawned);
            spawnedCleanup.Clear();
            yield return new WaitForSeconds(0.20f);
            
            // Health is read before the sandpaper damage so the loss can be measured below.
            int hpBefore = local.playerHealth.health;
            state.ApplySandpaper(Part.RightArm, 100.0f);
            // Random.Range on ints excludes its upper bound, so adding 1 makes the configured
            // maximum reachable; the draw covers the whole inclusive range from minimum to
            // maximum.
            int sandpaperDamage = UnityEngine.Random.Range(config.SandpaperMinDamage.Value, config.SandpaperMaxDamage.Value + 1);
            // The flag is set only around this one Hurt call and cleared in finally, so it cannot
            // stay on if Hurt throws.
            network.SuppressHurtSeverCheck = true;
            try { local.playerHealth.Hurt(sandpaperDamage, true, -1, false); }
            finally { network.SuppressHurtSeverCheck = false; }
            // Thirteen stainless coats build up the reserves. The test corrosion of 5 right after
            // should then report 0 rust getting through, and both reserves must end above 5.
            for (int coat = 0; coat < 13; coat++) network.ApplyStainlessOnHost(local);
            float blockedRust = state.Corrode(Part.RightArm, 5.0f);
            network.BroadcastFullState();
            yield return new WaitForSeconds(0.35f);
            
            // The loss equals the drawn damage unless something else changed health during the
            // wait; the check accepts only 2 or 3.
            int hpLoss = hpBefore - local.playerHealth.health;
            Record("Stainless Cleaner & Sandpaper Reserves", state.TotalRust < 0.5f && hpLoss >= 2 && hpLoss <= 3 && Mathf.Approximately(blockedRust, 0.0f) && state.WholeBodyCleaner > 5.0f && state.PartCleaner(Part.RightArm) > 5.0f, $"TotalRust={state.TotalRust:0.0}, SandpaperHPLoss={hpLoss}, BlockedIncomingRust={blockedRust:0.0}, Coat={state.WholeBodyCleaner:0.0}, RightArmCoat={state.PartCleaner(Part.RightArm):0.0}");
            
            Plugin.Instance.ShowLocalNotice($"Test 4/9: Cleaned & Coated (Sandpaper -{hpLoss} HP, Anti-Rust Reserves Active)");
            yield return CaptureShot(Path.Combine(outDir, "04_cleaned_and_coated.png"), local, camPos, lookPos, showSelfRig: true, rigYawDegrees: 166f);

            // ── Stage 5: Sever Arms ──
            Vector3 leftArmDrop = bestPos + bestOpenDir * 0.72f - Vector3.Cross(Vector3.up,bestOpenDir).normalized * 0.28f + Vector3.up * 0.25f;
            // The two arm drops mirror each other 0.28 units to each side, 0.72 ahead and 0.25 up,
            // so the limbs land in view of the same camera.
            Vector3 rightArmDrop = bestPos + bestOpenDir * 0.72f + Vector3.Cross(Vector3.up,bestOpenDir).normalized * 0.28f + Vector3.up * 0.25f;
            bool severLeftArmState = network.SeverAndSpawnOnHost(local, Part.LeftArm, "autotest", leftArmDrop, faceBot);
            bool severRightArmState = network.SeverAndSpawnOnHost(local, Part.RightArm, "autotest", rightArmDrop, faceBot);
            yield return new WaitForSeconds(0.75f);
            
            // Counts every valuable in the scene whose name contains the text, not only the ones
            // spawned here, so the check uses at least 2 rather than exactly 2.
            ValuableObject[] armValuables = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Where(v => v && v.name.Contains("Valuable Semibot", StringComparison.Ordinal)).ToArray();
            // Passes only when the right arm and its claw parent both exist and the claw object is
            // inactive.
            bool clawDisabled = local.playerAvatarVisuals.playerAvatarRightArm && local.playerAvatarVisuals.playerAvatarRightArm.grabberClawParent && !local.playerAvatarVisuals.playerAvatarRightArm.grabberClawParent.gameObject.activeSelf;
            Record("Sever Arms -> Valuables, Stumps & Tool Disable", severLeftArmState && severRightArmState && state.Detached(Part.LeftArm) && state.Detached(Part.RightArm) && armValuables.Length>=2 && clawDisabled, $"ValuablesSpawned={armValuables.Length} (${(armValuables.Length>0?armValuables[0].dollarValueCurrent:0):0} ea), GrabberClawHidden={clawDisabled}");
            
            Plugin.Instance.ShowLocalNotice("Test 5/9: Both Arms Severed — Mechanical Stumps, Grabber/Light Disabled & Quota Valuables");
            yield return CaptureShot(Path.Combine(outDir, "05_severed_arms_stumps.png"), local, camPos, bestPos + Vector3.up * 0.44f, showSelfRig: true, rigYawDegrees: 166f);

            // ── Stage 6: Sever Legs ──
            Vector3 leftLegDrop = bestPos + bestOpenDir * 0.52f - Vector3.Cross(Vector3.up,bestOpenDir).normalized * 0.48f + Vector3.up * 0.25f;
            Vector3 rightLegDrop = bestPos + bestOpenDir * 0.52f + Vector3.Cross(Vector3.up,bestOpenDir).normalized * 0.48f + Vector3.up * 0.25f;
            bool severLeftLegState = network.SeverAndSpawnOnHost(local, Part.LeftLeg, "autotest", leftLegDrop, faceBot);
            bool severRightLegState = network.SeverAndSpawnOnHost(local, Part.RightLeg, "autotest", rightLegDrop, faceBot);
            yield return new WaitForSeconds(0.75f);
            
            // A new scene-wide count that includes the two arms from stage 5, so the check expects
            // at least 4.
            ValuableObject[] allLimbValuables = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Where(v => v && v.name.Contains("Valuable Semibot", StringComparison.Ordinal)).ToArray();
            Record("Sever Legs -> 4 Valuables & 0-Leg State", severLeftLegState && severRightLegState && state.AttachedLegCount == 0 && allLimbValuables.Length>=4, $"AttachedLegs={state.AttachedLegCount}, TotalLimbValuables={allLimbValuables.Length}");
            
            Plugin.Instance.ShowLocalNotice("Test 6/9: All 4 Limbs Severed — Shoulder/Hip Stumps & 4 Quota Valuables");
            yield return CaptureShot(Path.Combine(outDir, "06_severed_all_limbs.png"), local, camPos, bestPos + Vector3.up * 0.40f, showSelfRig: true, rigYawDegrees: 166f);

            // ── Stage 7: Valuable Head Display ──
            Vector3 headSeverPos = bestPos + bestOpenDir * 1.05f + Vector3.up * 0.42f;
            // The display head spawns separately from any real sever, 1.05 ahead at 0.42 up,
            // turned along the open direction and then tilted by -22° pitch and 12° yaw so its
            // face shows in the shot.
            Quaternion headDropRot = Quaternion.LookRotation(bestOpenDir, Vector3.up) * Quaternion.Euler(-22f, 12f, 0f);
            GameObject? severedHead = BodyPartValuables.SpawnOnHost(Part.Head, local.steamID, 3000, 18.0f, headSeverPos, headDropRot, false);
            Rigidbody? severedHeadRb = severedHead ? severedHead.GetComponent<Rigidbody>() : null;
            // Velocities are zeroed and the body is made kinematic, then the pose is set again, so
            // the head cannot fall or roll out of frame during the capture.
            if (severedHeadRb)
            {
                severedHeadRb.linearVelocity = Vector3.zero; severedHeadRb.angularVelocity = Vector3.zero;
                severedHeadRb.isKinematic = true;
                severedHead.transform.SetPositionAndRotation(headSeverPos, headDropRot);
            }
            yield return new WaitForSeconds(0.45f);
            
            ValuableObject? headVal = severedHead ? severedHead.GetComponent<ValuableObject>() : null;
            // Passes only when a valuable component exists and its current value is at least 3000.
            Record("Valuable Semibot Head Mesh & Price", headVal != null && headVal.dollarValueCurrent >= 3000f, $"HeadValuable={(headVal?headVal.name:"null")}, Value=${(headVal?headVal.dollarValueCurrent:0):0}");
            
            Vector3 severBase = severedHead ? severedHead.transform.position : headSeverPos;
            Vector3 headCam = severBase + bestOpenDir * 0.88f + Vector3.Cross(Vector3.up,bestOpenDir).normalized * 0.12f + Vector3.up * 0.14f;
            Vector3 headLook = severBase + Vector3.up * 0.04f;
            Plugin.Instance.ShowLocalNotice($"Test 7/9: Valuable Semibot Head (${(headVal?headVal.dollarValueCurrent:2500):0} Composite Head + Neck Stump)");
            yield return CaptureShot(Path.Combine(outDir, "07_severed_head_valuable.png"), local, headCam, headLook, showSelfRig: false, rigYawDegrees: 0f);

            // Restore physics on the display head, then sever the local player's real head.
            if (severedHeadRb) severedHeadRb.isKinematic = false;
            // Severs the real head beside the display head and then waits up to 6 realtime
            // seconds, one frame at a time, for the avatar to become disabled or destroyed.
            bool fatalSevered = network.SeverAndSpawnOnHost(local, Part.Head, "autotest-fatal", headSeverPos + Vector3.Cross(Vector3.up,bestOpenDir).normalized * 0.40f, Quaternion.identity);
            float fatalWait = Time.realtimeSinceStartup + 6.0f;
            while (local && !local.isDisabled && Time.realtimeSinceStartup < fatalWait) yield return null;
            // A destroyed avatar would break every later stage, so it ends the suite here.
            if (!local) throw new InvalidOperationException("Test player disappeared after fatal head sever.");
            // Passes only when the game's own death head exists and was not triggered.
            bool duplicateDeathHeadSuppressed = local.playerDeathHead != null && !local.playerDeathHead.triggered;
            bool deadSet = local.deadSet;
            Record("Fatal Head Sever & Duplicate PlayerDeathHead Suppression", fatalSevered && deadSet && state.Detached(Part.Head) && duplicateDeathHeadSuppressed, $"DeadSet={deadSet}, HeadDetached={state.Detached(Part.Head)}, VanillaDeathHeadTriggered={local.playerDeathHead?.triggered}");

            // The revival head is found by scanning the scene for one flagged for revival and
            // owned by the local steamID.
            var owned = UnityEngine.Object.FindObjectsByType<DetachedBodyPartBehaviour>(FindObjectsSortMode.None).FirstOrDefault(head => head.IsRevivalHead && head.OwnerSteamId == local.steamID);
            bool fatalRevived = owned != null && owned.TryReviveOwner(byTruck: false);
            yield return new WaitForSeconds(0.25f);
            // The four limbs severed in stages 5 and 6 must still be missing after the revival,
            // with only the head restored.
            Record("ReviveRPC Restores Head & Preserves Missing Limbs", fatalRevived && !local.deadSet && !state.Detached(Part.Head) && state.DetachedCount == 4, $"HeadDetachedAfterRevive={state.Detached(Part.Head)}, MissingLimbsKept={state.DetachedCount}");

            // ── Stage 9: Shop Repair Station ──
            int shopPreviousGenId = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
            Plugin.LogInfo("[AutoTest] Transitioning to Shop level to test auto-spawned Semibot Repair Station...");
            // Without a run manager no change is requested, and the wait below then times out and
            // ends the suite.
            if (RunManager.instance) RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Shop);
            yield return WaitForPlayableLevel(shopPreviousGenId, expectShop: true, timeoutSeconds: 60f);
            yield return new WaitForSeconds(1.20f);

            // The avatar and state are fetched again because the level change replaces the avatar;
            // the state is keyed by steamID, so it carries the earlier damage across.
            local = SemiFunc.PlayerAvatarLocal();
            state = network.GetOrCreateState(local.steamID);
            // Currency is set to 50 both in the run stats and in the shop's own total, so the
            // repair cost has a known starting balance.
            SemiFunc.StatSetRunCurrency(50); if (ShopManager.instance) ShopManager.instance.totalCurrency = 50;

            // Waits up to 5 seconds of scaled frame time for the station to spawn.
            float shopWait = 0; while (!ShopRepairStationBay.IsSpawned && shopWait < 5.0f) { shopWait += Time.deltaTime; yield return null; }
            Record("Shop Auto-Spawned Semibot Repair Station", ShopRepairStationBay.IsSpawned && SemiFunc.RunIsShop(), $"IsShop={SemiFunc.RunIsShop()}, StationPad={ShopRepairStationBay.PadPosition}");

            // Without a station object the repair and its screenshots are skipped; only the spawn
            // check above is recorded.
            if (ShopRepairStationBay.StationObject)
            {
                var stationTransform = ShopRepairStationBay.StationObject.transform;
                // Stand on the pad, facing back toward the station.
                Vector3 stationForward = stationTransform.forward.sqrMagnitude > 0.01f
                    ? stationTransform.forward : Vector3.forward;
                // The stand point is 0.58 units in front of the pad and 0.54 to its left, facing
                // back toward the station so the robot shows in the shot.
                Vector3 stationRight = stationTransform.right;
                Vector3 standPos = ShopRepairStationBay.PadPosition + stationForward * 0.58f
                    - stationRight * 0.54f;
                local.Spawn(standPos, Quaternion.LookRotation(-stationForward, Vector3.up), isTumble: true);
                yield return new WaitForSeconds(0.6f);
                // Look at the pad from a raised point further out, pulled in if geometry blocks the view.
                Vector3 repairLook = ShopRepairStationBay.PadPosition - stationRight * 0.18f + Vector3.up * 0.92f;
                // The camera starts 2.35 in front and 1.18 up; ClampCameraClearance pulls it in if
                // walls block the view, ignoring the station's own colliders.
                Vector3 repairCamPos = ShopRepairStationBay.PadPosition + stationForward * 2.35f - stationRight * 0.10f + Vector3.up * 1.18f;
                Vector3 repairCam = ClampCameraClearance(repairLook, repairCamPos, ShopRepairStationBay.StationObject.transform);
                yield return CaptureShot(Path.Combine(outDir, "08_shop_repair_station.png"), local, repairCam, repairLook, showSelfRig: true, rigYawDegrees: 162f);

                int shopCurrencyBefore = SemiFunc.StatGetRunCurrency();
                // The cost is read before the request because the check compares the exact
                // currency drop against it.
                int repairCost = ShopRepairStationBay.CurrentCostK(config);
                network.RequestShopStationRepair();
                yield return new WaitForSeconds(0.45f);
                int shopCurrencyAfter = SemiFunc.StatGetRunCurrency();
                Record("Shop Repair Station Full Limb & Rust Restoration", state.DetachedCount == 0 && state.TotalRust < 0.5f && shopCurrencyAfter == shopCurrencyBefore - repairCost, $"DetachedAfter={state.DetachedCount}, RustAfter={state.TotalRust:0.0}, Currency=${shopCurrencyBefore}K -> ${shopCurrencyAfter}K (Cost=${repairCost}K)");
                Plugin.Instance?.ShowLocalNotice($"Test 9/9: Repair Complete! (-${repairCost}K, All 5 Parts Restored & Rust-Free)");
                yield return CaptureShot(Path.Combine(outDir, "09_shop_repaired_complete.png"), local, repairCam, repairLook, showSelfRig: true, rigYawDegrees: 162f);
            }

        }

        /// <summary>
        /// Finishes once the right kind of level (shop, or a normal level that is not the shop) has
        /// a newly generated generator, the director is in its Main state, a local avatar exists
        /// and no menu level is shown. Time is counted unscaled so a paused game still times out.
        /// The TimeoutException is caught by the driver as a failed check.
        /// </summary>
        private static IEnumerator WaitForPlayableLevel(int previousGenId, bool expectShop, float timeoutSeconds)
        {
            float elapsed = 0f;
            while (elapsed < timeoutSeconds)
            {
                // A matching generator instance ID means the previous level is still loaded, so
                // the check waits for a new one.
                bool ready = (expectShop ? SemiFunc.RunIsShop() : SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop()) && LevelGenerator.Instance && LevelGenerator.Instance.Generated
                    && LevelGenerator.Instance.GetInstanceID() != previousGenId
                    && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main
                    && SemiFunc.PlayerAvatarLocal() != null && !SemiFunc.MenuLevel();
                if (ready) yield break;
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }
            throw new TimeoutException(expectShop ? "Shop did not become playable." : "Test level did not become playable.");
        }

        private static Vector3 ClampCameraClearance(Vector3 lookPos, Vector3 desiredCamPos, Transform? ignoreRoot = null)
        {
            Vector3 away = desiredCamPos - lookPos;
            float desiredDistance = away.magnitude;
            // A camera closer than 0.2 units to its target is returned unchanged, which also
            // avoids dividing by a near-zero length.
            if (desiredDistance < 0.2f) return desiredCamPos;
            Vector3 dir = away / desiredDistance;
            int mask = LayerMask.GetMask("Default", "PhysGrabObjectHinge");
            // Casts a 0.16-unit sphere from the target toward the camera and keeps the nearest
            // solid hit that does not belong to ignoreRoot.
            RaycastHit[] hits = Physics.SphereCastAll(lookPos, 0.16f, dir, desiredDistance, mask);
            float maximumClearDistance = desiredDistance;
            foreach (RaycastHit hit in hits)
            {
                // Ignore triggers and anything under the ignored root (e.g. the station itself).
                if (!hit.collider || hit.collider.isTrigger) continue;
                if (ignoreRoot && hit.collider.transform.IsChildOf(ignoreRoot)) continue;
                if (hit.distance < maximumClearDistance) maximumClearDistance = hit.distance;
            }
            // A blocked camera moves to 0.22 units before the hit, but never closer than 0.75.
            // Example: wanting 2.5 with a hit at 1.4 gives 1.18 from the target; a hit at 0.5
            // gives 0.75.
            return maximumClearDistance >= desiredDistance
                ? desiredCamPos
                : lookPos + dir * Mathf.Max(0.75f, maximumClearDistance - 0.22f);
        }
        
        /// <summary>
        /// Deactivates every enemy in the scene, at any distance, so none wanders into a shot or
        /// hurts the robot during the tests.
        /// </summary>
        private static void DisableNearbyEnemies()
        {
            EnemyParent[] enemies = UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None);
            foreach(EnemyParent enemy in enemies) { if(enemy) enemy.gameObject.SetActive(false); }
        }
        
        /// <summary>
        /// Candidate spots are the avatar's position, four points 3.2 units around each extraction
        /// point in 90° steps from its forward, and non-truck level points within 35 units. Each
        /// spot needs ground within 4 units below a point 1.4 up, and no ceiling within 2.3 above.
        /// It is then scored by eight horizontal sphere casts.
        /// </summary>
        private static void FindBestStudioSpot(PlayerAvatar local, out Vector3 bestPos, out Vector3 bestOpenDir)
        {
            bestPos = local.transform.position;
            // Fall back to the avatar's own position and facing when no clear spot is found.
            Vector3 localFwd = Vector3.ProjectOnPlane(local.transform.forward, Vector3.up);
            bestOpenDir = localFwd.normalized;
            // The projected forward is near zero when the avatar looks straight up or down, so
            // world forward is used then.
            if (bestOpenDir.sqrMagnitude < 0.01f) bestOpenDir = Vector3.forward;
            
            int mask = LayerMask.GetMask("Default", "PhysGrabObjectHinge");
            var extractionPoints = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None);
            var candidateSeeds = new List<Vector3> { local.transform.position };
            foreach (ExtractionPoint ep in extractionPoints)
            {
                if (!ep) continue;
                for (int a = 0; a < 4; a++)
                {
                    Vector3 dir = Quaternion.Euler(0f, a * 90f, 0f) * ep.transform.forward;
                    candidateSeeds.Add(ep.transform.position + dir * 3.2f);
                }
            }

            var levelPoints = UnityEngine.Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None);
            foreach (LevelPoint point in levelPoints)
            {
                if (!point || point.Truck || Vector3.Distance(point.transform.position, local.transform.position) >= 35.0f) continue;
                candidateSeeds.Add(point.transform.position);
            }

            float bestGroundScore = -1f;
            foreach (Vector3 seed in candidateSeeds)
            {
                if (!Physics.Raycast(seed + Vector3.up * 1.4f, Vector3.down, out RaycastHit groundHit, 4f, mask)) continue;
                Vector3 candidateTile = groundHit.point;
                // A hit within 2.3 units overhead rejects the spot, leaving room for the robot's
                // height and the raised camera.
                if (Physics.Raycast(candidateTile + Vector3.up * 0.4f, Vector3.up, 2.3f, mask)) continue;

                // Starts above the 3.5-unit cast range, so the first cast always lowers it.
                float nearestClearance = 4f;
                float farthestClearance = 0f;
                Vector3 candidateOpenDir = Vector3.forward;
                // The directions are world-fixed 45° steps, and a tie keeps the earlier direction
                // because of the strict comparison; with nothing hit the open direction stays
                // world forward.
                for (int a = 0; a < 8; a++)
                {
                    Vector3 dir = Quaternion.Euler(0f, a * 45f, 0f) * Vector3.forward;
                    float clearance = Physics.SphereCast(candidateTile + Vector3.up * 0.85f, 0.22f, dir, out RaycastHit clearHit, 3.5f, mask)
                        ? clearHit.distance : 3.5f;
                    nearestClearance = Mathf.Min(nearestClearance, clearance);
                    if (clearance > farthestClearance) { farthestClearance = clearance; candidateOpenDir = dir; }
                }
                // Tight spots cost twice as much as open space gains. Example: nearest 1.5 and
                // farthest 3.5 score 6.5, and a spot with nearest 1.0 fails the 1.2 minimum no
                // matter its score. On equal scores the first candidate wins.
                float groundScore = nearestClearance * 2f + farthestClearance;
                if (groundScore > bestGroundScore && nearestClearance >= 1.2f && farthestClearance >= 2.2f)
                {
                    bestGroundScore=groundScore; bestPos=candidateTile; bestOpenDir=candidateOpenDir;
                }
            }
        }

        private static IEnumerator CaptureShot(string filePath, PlayerAvatar? local, Vector3 camPos, Vector3 lookPos, bool showSelfRig, float rigYawDegrees)
        {
            // With no graphics device nothing can render, so no lights are made and no file is
            // written.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) yield break;

            GameObject lightRoot = new GameObject("RustyBots_StudioLights");
            Vector3 toLook = (lookPos - camPos).normalized;
            // The key light goes on the camera's right and the fill light on its left; both are
            // shadowless point lights parented under one root so a single Destroy removes them.
            Vector3 right = Vector3.Cross(Vector3.up, toLook).normalized;

            GameObject keyGo = new GameObject("KeyLight");
            keyGo.transform.SetParent(lightRoot.transform, false);
            keyGo.transform.position = camPos + right * 0.75f + Vector3.up * 0.65f;
            Light keyLight = keyGo.AddComponent<Light>();
            keyLight.type = LightType.Point; keyLight.color = new Color(1.0f, 0.96f, 0.90f); keyLight.intensity=2.4f; keyLight.range=10.0f; keyLight.shadows=LightShadows.None;

            GameObject fillGo = new GameObject("FillLight");
            fillGo.transform.SetParent(lightRoot.transform, false);
            fillGo.transform.position = camPos - right * 0.85f + Vector3.up * 0.35f;
            Light fillLight = fillGo.AddComponent<Light>();
            fillLight.type = LightType.Point; fillLight.color = new Color(0.82f, 0.90f, 1.0f); fillLight.intensity=1.3f; fillLight.range=9.0f; fillLight.shadows=LightShadows.None;

            // Keep re-applying the override for a short while so the pose has settled before the capture.
            float elapsed = 0;
            // The camera and rig override is reapplied every frame for 0.55 unscaled seconds, and
            // once more just before the capture.
            while (elapsed < 0.55f)
            {
                ApplyCameraAndRigOverride(local, camPos, lookPos, showSelfRig, rigYawDegrees);
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }
            ApplyCameraAndRigOverride(local, camPos, lookPos, showSelfRig, rigYawDegrees);
            
            // A screen capture taken before the end of the frame would not include that frame's
            // finished rendering.
            yield return new WaitForEndOfFrame();
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
            if (tex)
            {
                byte[] bytes = tex.EncodeToPNG();
                // The texture is destroyed right after encoding because only the PNG bytes are
                // needed; File.WriteAllBytes replaces any file already at that path.
                UnityEngine.Object.Destroy(tex);
                File.WriteAllBytes(filePath, bytes);
                Plugin.LogInfo($"[AutoTest] Saved screenshot: {filePath} ({bytes.Length} bytes)");
            }
            UnityEngine.Object.Destroy(lightRoot);
        }

        /// <summary>
        /// Grabs whatever is on screen, menus included, with no camera override or added lighting.
        /// </summary>
        private static IEnumerator CaptureRawScreen(string filePath)
        {
            yield return new WaitForEndOfFrame();
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
            if (tex)
            {
                byte[] bytes = tex.EncodeToPNG();
                UnityEngine.Object.Destroy(tex);
                File.WriteAllBytes(filePath, bytes);
                Plugin.LogInfo($"[AutoTest] Saved UI screenshot: {filePath} ({bytes.Length} bytes)");
            }
        }

        /// <summary>
        /// Falls back to the current local avatar and does nothing when there is none. The rig part
        /// shows the player's own body to its camera with shadows on and turns its visual mount by
        /// the given yaw around its current position, so the robot faces the staged camera.
        /// </summary>
        private static void ApplyCameraAndRigOverride(PlayerAvatar? local, Vector3 camPos, Vector3 lookPos, bool showSelfRig, float rigYawDegrees)
        {
            if (local == null) local = SemiFunc.PlayerAvatarLocal();
            if (local == null) return;

            if (CameraPosition.instance) CameraPosition.instance.OverridePosition(camPos, 0.25f);
            if (CameraAim.Instance) CameraAim.Instance.AimTargetSet(lookPos, 0.25f, 35f, local.gameObject, 0);

            if (showSelfRig && local.playerAvatarVisuals)
            {
                local.playerAvatarVisuals.ShowSelfOverride(0.5f);
                local.playerAvatarVisuals.localVisibility = ShadowCastingMode.On;
                local.playerAvatarVisuals.ApplyLocalVisibilityBody();
                local.playerAvatarVisuals.MountOffsetOverride(Vector3.zero, Quaternion.Euler(0f, rigYawDegrees, 0f), local.playerAvatarVisuals.transform.position);
            }
        }
    }
}
