/*
 * Serves as the mod's entry point. Awake builds the config and the network manager, applies every
 * Harmony patch in the assembly, registers items, commands and menus, and then hooks scene loads.
 * Each frame, Update spots a newly generated level by its LevelGenerator instance ID and runs the
 * host simulation and the station. It also drives one AvatarAnatomy per player avatar from the
 * body state that the network manager keeps per Steam ID. LateUpdate then runs the late pass on
 * anatomies that already exist. Scene loads and OnDestroy tear down the anatomies, HUD and
 * companion so none of them carries into the next scene.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RustyBots
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "Qualeria.REPO.RustyBots";
        public const string PluginName = "RustyBots";
        public const string PluginVersion = "0.1.0";

        /// <summary>
        /// Set first in Awake so that the static log helpers and other classes can reach the
        /// plugin; while it is null, the helpers drop messages silently.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        internal RustConfig ConfigData { get; private set; }
        internal RustNetworkManager Network { get; private set; }

        private Harmony _harmony;
        /// <summary>
        /// Visual anatomy per avatar, keyed by the avatar's Unity instance ID rather than its Steam
        /// ID, so each entry is tied to one scene object; the rust state it renders lives in
        /// Network, keyed by Steam ID.
        /// </summary>
        private readonly Dictionary<int, AvatarAnatomy> _anatomies = new Dictionary<int, AvatarAnatomy>();
        /// <summary>
        /// Instance ID of the last LevelGenerator seen in the Generated state; 0 means none has
        /// been seen since the last scene load.
        /// </summary>
        private int _lastLevelGeneratorId;

        internal static void LogInfo(string msg) { Instance?.Logger.LogInfo(msg); }
        internal static void LogWarning(string msg) { Instance?.Logger.LogWarning(msg); }
        internal static void LogError(string msg) { Instance?.Logger.LogError(msg); }

        private void Awake()
        {
            Instance = this;

            // The config is built before the network manager because the manager takes it in its
            // constructor.
            ConfigData = new RustConfig(Config);
            Network = new RustNetworkManager(ConfigData);

            _harmony = new Harmony(PluginGuid);

            Logger.LogInfo("Installing RustyBots gameplay patches.");
            _harmony.PatchAll(typeof(Plugin).Assembly);

            Logger.LogInfo("Registering RustyBots valuables, items, and MenuLib UI.");
            BodyPartValuables.RegisterAll();
            LimbGrabHandle.RegisterPrefab();
            ShopItems.RegisterAll(ConfigData);
            RustCommands.Register();
            RustyMenu.Register();

            SceneManager.sceneLoaded += OnSceneLoaded;
            Logger.LogInfo("RustyBots " + PluginVersion + " initialized.");
            InGameAutoTester.CheckLaunchArgs();
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            RustyTestPanel.Close();
            RustyHud.ResetOnSceneLoad();
            TestCompanion.Remove();
            foreach (var a in _anatomies.Values) a.Cleanup();
            _anatomies.Clear();
            Network?.Dispose();
            _harmony?.UnpatchSelf();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Keep the simulation alive while the window is unfocused (unattended test runs).
            if (InGameAutoTester.IsRunningOrPending) Application.runInBackground = true;
            RustyMenu.CloseAll();
            RustyHud.ResetOnSceneLoad();
            ShopRepairStationBay.ResetOnSceneLoad();
            TestCompanion.Remove();
            Network.OnSceneLoaded();
            // Zeroing this makes Update treat the next generated LevelGenerator as new, so
            // OnSceneOrLevelReady runs once for it.
            _lastLevelGeneratorId = 0;
            // The anatomies belong to avatars of the scene just left, so all are cleaned up and
            // dropped; Update recreates them lazily for the new avatars.
            foreach (var a in _anatomies.Values) a.Cleanup();
            _anatomies.Clear();
        }

        private void Update()
        {
            InGameAutoTester.TickPending();
            RustyTestPanel.Tick();
            RustyHud.Tick();
            TestCompanion.Tick(RustyTestPanel.IsOpen);

            // At the main menu, any leftover per-player body state is wiped before a new run; the
            // count check skips the reset when no state is held.
            if (RunManager.instance && SemiFunc.IsMainMenu() && Network.AllStates.Count > 0)
            {
                Network.ResetAllRunState(true);
            }

            // Nothing below runs until a level has finished generating, so the simulation and
            // anatomy ticks never work on a half-built level.
            if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated)
            {
                return;
            }

            int levelId = LevelGenerator.Instance.GetInstanceID();
            // A different generator instance means a new level, so OnSceneOrLevelReady runs once
            // per level rather than every frame.
            if (_lastLevelGeneratorId != levelId)
            {
                _lastLevelGeneratorId = levelId;
                Network.OnSceneOrLevelReady();
            }

            Network.TickHostSimulation(Time.deltaTime);
            ShopRepairStationBay.Tick(ConfigData);

            if (GameDirector.instance != null)
            {
                // Destroyed avatars are collected first and removed afterwards, because removing
                // from a Dictionary while enumerating it throws InvalidOperationException; the
                // list is only allocated when something is stale.
                List<int> stale = null;
                foreach (var kv in _anatomies)
                {
                    if (!kv.Value.Avatar)
                    {
                        if (stale == null) stale = new List<int>();
                        stale.Add(kv.Key);
                    }
                }
                if (stale != null)
                {
                    foreach (var id in stale)
                    {
                        _anatomies[id].Cleanup();
                        _anatomies.Remove(id);
                    }
                }

                // Avatars without visuals or a mesh parent are skipped so that no anatomy is built
                // on an incomplete avatar; the anatomy comes from the avatar object, the state
                // from its Steam ID, and ApplyTick combines the two.
                foreach (var avatar in GameDirector.instance.PlayerList)
                {
                    if (!avatar || !avatar.playerAvatarVisuals || !avatar.playerAvatarVisuals.meshParent)
                        continue;
                    var anatomy = GetOrCreateAnatomy(avatar);
                    var state = Network.GetOrCreateState(avatar.steamID);
                    anatomy.ApplyTick(state, ConfigData);
                }
            }

            // Hotkeys need EnableDebugHotkeys switched on and work only for the host or in
            // singleplayer, like the state-changing chat commands.
            if (ConfigData.EnableDebugHotkeys.Value && SemiFunc.IsMasterClientOrSingleplayer())
            {
                HandleDebugHotkeys();
            }
        }

        private void LateUpdate()
        {
            if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated || GameDirector.instance == null)
                return;

            foreach (var avatar in GameDirector.instance.PlayerList)
            {
                if (!avatar) continue;
                // This is a lookup only, with no creation, so an avatar gets a late tick only
                // after Update has stored its anatomy in this dictionary.
                if (_anatomies.TryGetValue(avatar.GetInstanceID(), out var anatomy))
                {
                    var state = Network.GetOrCreateState(avatar.steamID);
                    anatomy.ApplyLateTick(state);
                }
            }
        }

        /// <summary>
        /// Returns the anatomy TestCompanion supplies when there is one; otherwise it lazily
        /// creates and caches one keyed by the avatar's instance ID, so repeated calls within a
        /// scene reuse the same object.
        /// </summary>
        internal AvatarAnatomy GetOrCreateAnatomy(PlayerAvatar avatar)
        {
            // The test companion's anatomy takes priority.
            var companion = TestCompanion.GetAnatomy(avatar);
            if (companion != null) return companion;

            int id = avatar.GetInstanceID();
            if (!_anatomies.TryGetValue(id, out var anatomy))
            {
                anatomy = new AvatarAnatomy(avatar);
                _anatomies[id] = anatomy;
            }
            return anatomy;
        }

        internal Vector3 GetPartWorldPosition(PlayerAvatar avatar, Part part)
        {
            // Both part-transform helpers can create an anatomy as a side effect, because they go
            // through GetOrCreateAnatomy.
            return GetOrCreateAnatomy(avatar).GetPartWorldPosition(part);
        }

        internal Quaternion GetPartWorldRotation(PlayerAvatar avatar, Part part)
        {
            return GetOrCreateAnatomy(avatar).GetPartWorldRotation(part);
        }

        // ---- Prompt/HUD facade (callers keep their API; rendering lives in RustyHud) ----

        internal void ShowLocalNotice(string message)
        {
            RustyHud.ShowNotice(message);
            // Every notice is also written to the BepInEx log, so chat command replies end up
            // there too.
            Logger.LogInfo("[Notice] " + message);
        }

        internal void SetStationHint(string hint) { RustyHud.SetStationHint(hint); }
        internal void SetAimHint(string hint) { RustyHud.SetAimHint(hint); }

        private void HandleDebugHotkeys()
        {
            var localAvatar = SemiFunc.PlayerAvatarLocal();
            if (localAvatar == null || string.IsNullOrEmpty(localAvatar.steamID)) return;

            // Else-if chain: only one hotkey is handled per frame, and F7 is checked first.
            if (Input.GetKeyDown(KeyCode.F7))
            {
                var state = Network.GetOrCreateState(localAvatar.steamID);
                state.CorrodeAllAttached(20f);
                // F7 and F9 change the state directly and then broadcast the full state so that
                // clients receive the change.
                Network.BroadcastFullState();
                ShowLocalNotice("Debug F7: +20 rust on all attached parts.");
            }
            else if (Input.GetKeyDown(KeyCode.F8))
            {
                var state = Network.GetOrCreateState(localAvatar.steamID);
                // F8 severs only the first still-attached part in PartInfo.All order and then
                // stops; each further press takes the next attached part.
                foreach (Part p in PartInfo.All)
                {
                    if (!state.Detached(p))
                    {
                        Network.SeverAndSpawnOnHost(localAvatar, p, "F8 test");
                        break;
                    }
                }
            }
            else if (Input.GetKeyDown(KeyCode.F9))
            {
                var state = Network.GetOrCreateState(localAvatar.steamID);
                state.RepairAll();
                Network.BroadcastFullState();
                ShowLocalNotice("Debug F9: local semibot repaired.");
            }
        }
    }
}
