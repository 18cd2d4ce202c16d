/*
 * Registers chat and console test commands under both rusty and rb, with one Execute handler that
 * dispatches on the first argument and Suggest supplying completions. Subcommands that change
 * state first pass RequireHost, and usually RequireAvatar. They then change the local player's
 * body state through Plugin.Instance.Network, keyed by Steam ID, and call BroadcastFullState so
 * that clients receive the change. Each outcome goes through Reply, which shows an on-screen
 * notice and, for debug console input, also sets the console's response text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DebugCommandHandler;
using REPOLib.Modules;
using UnityEngine;

namespace RustyBots
{
    internal static class RustCommands
    {
        private const string Description = "RustyBots test suite: help | status | rust [amt] [part] | clean | sand [part] | sever <part|arms|legs> | repair | spawn <all|stainless|sandpaper|pod> | station | cash [k] | shop | tp";
        private const string HelpText = "/rb status | rust [amt] [part] | clean | sand [part] | sever <part|arms|legs> | spawn <all|stainless|sandpaper|pod> | station | cash [k] | shop | tp | repair | test";

        /// <summary>
        /// Completion lists: SubCommands feeds first-argument suggestions, SeverArgs serves both
        /// sever and sand, and SpawnArgs holds only the canonical spawn names, not the spray, sand
        /// or repair aliases.
        /// </summary>
        private static readonly string[] SubCommands = { "help", "status", "rust", "clean", "sand", "sever", "repair", "spawn", "station", "cash", "shop", "tp", "autotest", "test" };
        private static readonly string[] SeverArgs = { "leftarm", "rightarm", "leftleg", "rightleg", "head", "arms", "legs" };
        private static readonly string[] SpawnArgs = { "all", "stainless", "sandpaper", "pod" };

        internal static void Register()
        {
            // Both names share Execute and Suggest, and the availability predicate always returns
            // true, so permission checks happen per subcommand inside Execute.
            Commands.RegisterCommand(new ChatCommand("rusty", Description, Execute, Suggest, () => true, false));
            Commands.RegisterCommand(new ChatCommand("rb", Description, Execute, Suggest, () => true, false));
        }

        private static void Reply(bool isConsole, string msg)
        {
            // ShowLocalNotice also logs the message, so every reply reaches the BepInEx log as
            // well.
            Plugin.Instance?.ShowLocalNotice(msg);
            DebugConsoleUI ui = DebugConsoleUI.instance;
            if (isConsole && ui && ui.responseText)
            {
                ui.responseText.text = msg;
            }
        }

        private static void Execute(bool isConsole, string[] args)
        {
            if (Plugin.Instance == null) return;
            // With no arguments the command falls back to help, and subcommands match
            // case-insensitively.
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "help";
            // local stays null outside a loaded game; RequireAvatar and the status check turn that
            // into a message instead of a null dereference.
            var local = GameManager.instance && GameDirector.instance ? SemiFunc.PlayerAvatarLocal() : null;

            switch (sub)
            {
                case "help":
                    Reply(isConsole, HelpText);
                    break;

                // status has no host check, so any player can read their own state; each part
                // prints as label:rust r/cleaner c, such as 42r/10c, or as SEVERED when detached.
                case "status":
                    if (local == null || string.IsNullOrEmpty(local.steamID)) { Reply(isConsole, "RustyBots: enter a level or shop first."); return; }
                    var state = Plugin.Instance.Network.GetOrCreateState(local.steamID);
                    var sb = new StringBuilder();
                    sb.Append($"[{local.playerName}] Coat={state.WholeBodyCleaner:0.0} | ");
                    foreach (Part p in PartInfo.All)
                    {
                        sb.Append(PartInfo.ShortLabel(p)).Append(':');
                        sb.Append(state.Detached(p) ? "SEVERED" : $"{state.Rust(p):0}r/{state.PartCleaner(p):0}c");
                        sb.Append(' ');
                    }
                    Reply(isConsole, sb.ToString());
                    break;

                case "rust":
                    if (!RequireHost(isConsole) || !RequireAvatar(isConsole, local)) return;
                    // Invariant culture makes 2.5 parse the same on every locale; the amount is
                    // clamped to 0.5–100, so '/rb rust 250' adds 100, and a missing or unparsable
                    // amount adds 35.
                    float rustAmt = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? Mathf.Clamp(f, 0.5f, 100f) : 35f;
                    var stRust = Plugin.Instance.Network.GetOrCreateState(local.steamID);
                    // An unrecognised part name falls through to corroding all attached parts
                    // instead of failing; the single-part reply reports the amount Corrode
                    // returns, not the requested one.
                    if (args.Length > 2 && PartInfo.TryParse(args[2], out var rustPart))
                    {
                        float added = stRust.Corrode(rustPart, rustAmt);
                        Plugin.Instance.Network.BroadcastFullState();
                        Reply(isConsole, $"Corroded {PartInfo.DisplayName(rustPart)} (+{added:0.0} rust, now {stRust.Rust(rustPart):0.0}).");
                    }
                    else
                    {
                        stRust.CorrodeAllAttached(rustAmt);
                        Plugin.Instance.Network.BroadcastFullState();
                        Reply(isConsole, $"Added +{rustAmt:0} corrosion units across all attached parts.");
                    }
                    break;

                case "clean":
                    if (!RequireHost(isConsole) || !RequireAvatar(isConsole, local)) return;
                    // ApplyStainlessOnHost does the work; the state is fetched afterwards only to
                    // report the remaining coat.
                    Plugin.Instance.Network.ApplyStainlessOnHost(local);
                    var stClean = Plugin.Instance.Network.GetOrCreateState(local.steamID);
                    Reply(isConsole, $"Applied Stainless Cleaner (remaining whole-body coat: {stClean.WholeBodyCleaner:0.0}).");
                    break;

                case "sand":
                    if (!RequireHost(isConsole) || !RequireAvatar(isConsole, local)) return;
                    // RightArm is used when no part is given; when a part is given but does not
                    // parse, usage is shown and nothing is sanded.
                    Part sandPart = Part.RightArm;
                    if (args.Length > 1 && !PartInfo.TryParse(args[1], out sandPart))
                    {
                        Reply(isConsole, "Usage: /rb sand <leftarm|rightarm|leftleg|rightleg|head>");
                        return;
                    }
                    var stSand = Plugin.Instance.Network.GetOrCreateState(local.steamID);
                    // A false result means the part is detached, and then no damage is dealt.
                    if (!stSand.ApplySandpaper(sandPart, Plugin.Instance.ConfigData.SandpaperUnits.Value))
                    {
                        Reply(isConsole, PartInfo.DisplayName(sandPart) + " is detached and cannot be sanded!");
                        return;
                    }

                    // Random.Range's int overload excludes its upper bound, so the +1 makes the
                    // maximum inclusive: a minimum of 5 and a maximum of 10 give 5 to 10 HP.
                    int dmg = UnityEngine.Random.Range(Plugin.Instance.ConfigData.SandpaperMinDamage.Value, Plugin.Instance.ConfigData.SandpaperMaxDamage.Value + 1);
                    // The flag is raised only around this Hurt call and cleared in finally, so an
                    // exception from Hurt cannot leave it set for later damage.
                    Plugin.Instance.Network.SuppressHurtSeverCheck = true;
                    try { local.playerHealth.Hurt(dmg, true); }
                    finally { Plugin.Instance.Network.SuppressHurtSeverCheck = false; }
                    Plugin.Instance.Network.BroadcastFullState();
                    Reply(isConsole, $"Sanded {PartInfo.DisplayName(sandPart)} (-{dmg} HP, rust={stSand.Rust(sandPart):0}, partCoat={stSand.PartCleaner(sandPart):0}).");
                    break;

                case "sever":
                    if (!RequireHost(isConsole) || !RequireAvatar(isConsole, local)) return;
                    string target = args.Length > 1 ? args[1].ToLowerInvariant() : "rightarm";
                    var camSev = local.localCamera ? local.localCamera.GetOverrideTransform() : local.transform;
                    // The spawn point is 1.45 units ahead of the camera override transform, or of
                    // the avatar when there is no camera, and 0.15 below it; pairs sit 0.35 to
                    // each side, 0.7 apart.
                    Vector3 spawnCtr = camSev.position + camSev.forward * 1.45f - camSev.up * 0.15f;

                    if (target == "arms")
                    {
                        Plugin.Instance.Network.SeverAndSpawnOnHost(local, Part.LeftArm, "test command", spawnCtr - camSev.right * 0.35f, Quaternion.identity);
                        Plugin.Instance.Network.SeverAndSpawnOnHost(local, Part.RightArm, "test command", spawnCtr + camSev.right * 0.35f, Quaternion.identity);
                        Reply(isConsole, "Severed both arms (flashlight + grabber disabled) and spawned valuables!");
                    }
                    else if (target == "legs")
                    {
                        Plugin.Instance.Network.SeverAndSpawnOnHost(local, Part.LeftLeg, "test command", spawnCtr - camSev.right * 0.35f, Quaternion.identity);
                        Plugin.Instance.Network.SeverAndSpawnOnHost(local, Part.RightLeg, "test command", spawnCtr + camSev.right * 0.35f, Quaternion.identity);
                        Reply(isConsole, "Severed both legs (rolling mode active) and spawned valuables!");
                    }
                    else
                    {
                        if (!PartInfo.TryParse(target, out var pSev))
                        {
                            Reply(isConsole, "Usage: /rb sever <leftarm|rightarm|leftleg|rightleg|head|arms|legs>");
                            return;
                        }
                        // The single-part path reports the result of SeverAndSpawnOnHost; false
                        // covers a part that is already severed or a spawn that failed.
                        bool severed = Plugin.Instance.Network.SeverAndSpawnOnHost(local, pSev, "test command", spawnCtr, Quaternion.identity);
                        Reply(isConsole, severed ? "Severed " + PartInfo.DisplayName(pSev) + " and spawned physical valuable!" : PartInfo.DisplayName(pSev) + " is already severed (or cannot spawn here).");
                    }
                    break;

                case "repair":
                    // repair needs no avatar: it restores every listed player that has a Steam ID
                    // and broadcasts once; without a GameDirector it does nothing and sends no
                    // reply.
                    if (!RequireHost(isConsole)) return;
                    if (GameDirector.instance)
                    {
                        foreach (var avatar in GameDirector.instance.PlayerList)
                        {
                            if (avatar && !string.IsNullOrEmpty(avatar.steamID))
                                Plugin.Instance.Network.GetOrCreateState(avatar.steamID).RepairAll();
                        }
                        Plugin.Instance.Network.BroadcastFullState();
                        Reply(isConsole, "All semibots fully repaired and rust cleared!");
                    }
                    break;

                case "spawn":
                    if (!RequireHost(isConsole) || !RequireAvatar(isConsole, local)) return;
                    string which = args.Length > 1 ? args[1].ToLowerInvariant() : "all";
                    var camSpn = local.localCamera ? local.localCamera.GetOverrideTransform() : local.transform;
                    // Items spawn 1.55 units ahead; 'all' places them 0.45 to the left, in the
                    // centre and 0.5 to the right, and counts only the spawns that returned an
                    // object.
                    Vector3 spnPos = camSpn.position + camSpn.forward * 1.55f;
                    if (which == "all")
                    {
                        int placed = 0;
                        if (ShopItems.SpawnItemOnHost(ShopItems.StainlessItem, spnPos - camSpn.right * 0.45f, Quaternion.identity) != null) placed++;
                        if (ShopItems.SpawnItemOnHost(ShopItems.SandpaperItem, spnPos, Quaternion.identity) != null) placed++;
                        if (ShopItems.SpawnItemOnHost(ShopItems.RepairPodItem, spnPos + camSpn.right * 0.5f, Quaternion.identity) != null) placed++;
                        Reply(isConsole, $"Spawned {placed}/3 custom items (Stainless Cleaner, Rust Sandpaper, Semibot Repair Pod).");
                    }
                    else
                    {
                        // Aliases map onto the three items; any other word gives null, which shows
                        // usage.
                        Item item = which switch
                        {
                            "stainless" or "spray" => ShopItems.StainlessItem,
                            "sandpaper" or "sand" => ShopItems.SandpaperItem,
                            "pod" or "repair" => ShopItems.RepairPodItem,
                            _ => null
                        };
                        if (item == null) { Reply(isConsole, "Usage: /rb spawn <all|stainless|sandpaper|pod>"); return; }
                        var go = ShopItems.SpawnItemOnHost(item, spnPos, Quaternion.identity);
                        Reply(isConsole, go ? "Spawned " + item.itemName + "." : "Failed to spawn " + item.itemName + ".");
                    }
                    break;

                case "station":
                    if (!RequireHost(isConsole) || !RequireAvatar(isConsole, local)) return;
                    if (!SemiFunc.RunIsShop())
                    {
                        Reply(isConsole, "The repair station can only be placed in the Shop.");
                        return;
                    }
                    // The avatar's facing is flattened onto the ground plane; when it is nearly
                    // vertical the projection is close to zero, so world forward is used instead.
                    var stDir = Vector3.ProjectOnPlane(local.transform.forward, Vector3.up).normalized;
                    if (stDir.sqrMagnitude < 0.01f) stDir = Vector3.forward;
                    Vector3 stPos = local.transform.position + stDir * 2.8f;
                    // The bay is placed 2.8 units ahead and turned to face back toward the player.
                    Quaternion stRot = Quaternion.LookRotation(-stDir, Vector3.up);
                    bool placedBay = ShopRepairStationBay.SpawnAtPosition(stPos, stRot);
                    Reply(isConsole, placedBay ? "Spawned full Semibot Repair Station Bay in front of you! Walk/roll onto pad and press [E]." : "Failed to spawn Repair Station Bay.");
                    break;

                case "cash":
                    if (!RequireHost(isConsole)) return;
                    // The amount is clamped to 1–500 with 50 as the default: with 120 in the run,
                    // '/rb cash 900' adds 500 to give 620, and that total is also written to
                    // ShopManager when one exists.
                    int cashAmt = args.Length > 1 && int.TryParse(args[1], out var n) ? Mathf.Clamp(n, 1, 500) : 50;
                    int newTeamCurrency = SemiFunc.StatGetRunCurrency() + cashAmt;
                    SemiFunc.StatSetRunCurrency(newTeamCurrency);
                    if (ShopManager.instance) ShopManager.instance.totalCurrency = newTeamCurrency;
                    Reply(isConsole, $"Added +${cashAmt}K test funds (team currency now ${newTeamCurrency}K).");
                    break;

                case "shop":
                    // Returns without a reply when no RunManager exists.
                    if (!RequireHost(isConsole) || !RunManager.instance) return;
                    Reply(isConsole, "Transitioning to Shop level...");
                    RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Shop);
                    break;

                case "tp":
                case "thirdperson":
                    if (!RequireAvatar(isConsole, local) || !local.playerAvatarVisuals) return;
                    // tp and thirdperson have no host check; the duration is clamped to 0–120
                    // seconds with 15 as the default, and 0 takes the reset message branch.
                    float tpDur = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var td) ? Mathf.Clamp(td, 0f, 120f) : 15f;
                    local.playerAvatarVisuals.ShowSelfOverride(tpDur);
                    Reply(isConsole, tpDur > 0f
                        ? $"Enabled self-body visibility for {tpDur:0}s (look down to inspect your limbs/stumps!)."
                        : "Reset self-body visibility.");
                    break;

                case "autotest":
                {
                    string suite = args.Length > 1 ? args[1] : null;
                    // autotest is not host-gated; the optional second argument names the suite,
                    // and a false result from StartSuite gets the main-menu hint.
                    Reply(isConsole, InGameAutoTester.StartSuite(suite)
                        ? "Started the isolated RustyBots test run."
                        : "Start the automated suite from the main menu.");
                    break;
                }

                case "test":
                    RustyTestPanel.Toggle();
                    break;

                default:
                    Reply(isConsole, "Unknown subcommand. Try: /rb help");
                    break;
            }
        }

        /// <summary>
        /// Completes either the subcommand or its first value; chat suggestions get a leading slash
        /// and console ones do not, and all of them use the rusty name even when rb was typed.
        /// </summary>
        private static List<string> Suggest(bool isConsole, string partial, string[] args)
        {
            string prefix = isConsole ? "" : "/";
            var results = new List<string>();

            // First arg: complete the sub-command itself.
            if (args.Length <= 1)
            {
                // Before any argument exists the partial text is used: 's' offers status, sand,
                // sever, spawn, station and shop, while 'se' offers only sever.
                string typed = (args.Length == 1 ? args[0] : partial ?? "").ToLowerInvariant();
                foreach (string s in SubCommands)
                    if (s.StartsWith(typed, StringComparison.Ordinal))
                        results.Add(prefix + "rusty " + s);
                return results;
            }

            string sub = args[0].ToLowerInvariant();
            // Only the last argument is matched, so filtering follows the value while it is being
            // typed.
            string last = (args[args.Length - 1] ?? "").ToLowerInvariant();
            if (sub == "sever" || sub == "sand")
            {
                foreach (string s in SeverArgs)
                    if (s.StartsWith(last, StringComparison.Ordinal))
                        results.Add(prefix + "rusty " + sub + " " + s);
            }
            else if (sub == "spawn")
            {
                foreach (string s in SpawnArgs)
                    if (s.StartsWith(last, StringComparison.Ordinal))
                        results.Add(prefix + "rusty spawn " + s);
            }
            return results;
        }

        private static bool RequireHost(bool isConsole)
        {
            // Passes for the Photon master client or in singleplayer; everyone else gets a refusal
            // reply.
            if (SemiFunc.IsMasterClientOrSingleplayer()) return true;
            Reply(isConsole, "Only the lobby host can run state-modifying test commands.");
            return false;
        }

        private static bool RequireAvatar(bool isConsole, PlayerAvatar avatar)
        {
            // An avatar without a Steam ID is refused, because body state is keyed by Steam ID.
            if (avatar && !string.IsNullOrEmpty(avatar.steamID)) return true;
            Reply(isConsole, "Enter a level or shop first so your Semibot avatar is active.");
            return false;
        }
    }
}
