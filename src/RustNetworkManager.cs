/*
 * Keeps per-player rust state on the host (master client or single player) and handles everything
 * that changes it. That covers passive corrosion each tick, limb severs from damage reports, falls
 * and co-op rips, and repairs from sandpaper, stainless, pods and the shop station. Almost every
 * host change ends in BroadcastFullState, which sends a JSON snapshot of all states, the
 * config-derived rules and the station pose over a reliable Photon event; guests replace their own
 * copy wholesale in ApplyJsonSnapshot. Guests never edit state themselves: they send string-array
 * requests to the master client, and HandleClientRequestFromActor checks them against the sender's
 * actor number. The same JSON, without rules, is saved and loaded as a sidecar file tied to the
 * game's save folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RustyBots
{
    /// <summary>Host-owned rust state; guests receive a JSON snapshot.</summary>
    internal sealed class RustNetworkManager
    {
        /// <summary>
        /// Event codes that OnPhotonEvent uses to tell payloads apart; every code except the client
        /// request is honoured only when it was sent by the current master client.
        /// </summary>
        private const byte EvtStateSync = 181;
        private const byte EvtClientRequest = 182;
        private const byte EvtNotice = 183;
        private const byte EvtItemFeedback = 184;
        private const byte EvtStationFlash = 185;  // shop Repair Station purchase feedback
        private const byte EvtMaintenanceDamage = 186; // host-applied HP damage, read only by target owner

        /// <summary>
        /// Live config entries, read on every use, so changes take effect without rebuilding the
        /// manager.
        /// </summary>
        private readonly RustConfig _cfg;
        /// <summary>
        /// Rust state per player id, compared ordinally; callers with a null or empty id all share
        /// one entry keyed "local".
        /// </summary>
        private readonly Dictionary<string, RustState> _states = new(StringComparer.Ordinal);
        /// <summary>
        /// Time.time before which a player cannot lose another limb to hits, falls or rips; it is
        /// written only after a successful sever.
        /// </summary>
        private readonly Dictionary<string, float> _nextSeverAllowedAt = new(StringComparer.Ordinal);

        /// <summary>
        /// One spawned grab-handle object per player and part; TickHostSimulation prunes entries
        /// whose object was destroyed or whose player left.
        /// </summary>
        private readonly Dictionary<(string steamId, Part part), GameObject> _handles = new();
        /// <summary>
        /// Scratch list reused every tick so that stale keys can be removed after iterating
        /// _handles, not during it.
        /// </summary>
        private readonly List<(string steamId, Part part)> _staleHandles = new();
        /// <summary>
        /// Rules taken from the host's last snapshot; it stays null on a guest until the first
        /// snapshot arrives.
        /// </summary>
        private RunRules? _remoteRules;
        /// <summary>
        /// Rules tuple last sent to guests; when it differs from the current config, the next tick
        /// rebroadcasts, and null always differs.
        /// </summary>
        private (float leg, float arm, int baseCost, int step)? _publishedRules;
        /// <summary>
        /// Countdown for throttled broadcasts of passive corrosion; BroadcastFullState resets it to
        /// one second.
        /// </summary>
        private float _passiveCorrosionSyncTimer;
        /// <summary>
        /// Set when state changed without an immediate broadcast; it is cleared whenever a full
        /// snapshot goes out.
        /// </summary>
        private bool _syncDirty;

        /// <summary>
        /// Raised only around the hurt and death calls this class makes itself (maintenance damage
        /// and death from losing the head), so other code reading it can tell those calls from
        /// ordinary hits.
        /// </summary>
        internal bool SuppressHurtSeverCheck;

        public RustNetworkManager(RustConfig cfg)
        {
            _cfg = cfg;
            // The handler stays subscribed until Dispose runs, so each instance must be disposed
            // before it is replaced, or both will answer events.
            PhotonNetwork.NetworkingClient.EventReceived += OnPhotonEvent;
        }

        public void Dispose()
        {
            // The networking client can already be gone at shutdown, hence the null check before
            // unsubscribing.
            if (PhotonNetwork.NetworkingClient != null) { PhotonNetwork.NetworkingClient.EventReceived -= OnPhotonEvent; }
        }

        public RustState GetOrCreateState(string? steamId)
        {
            // Null and empty ids fall back to one shared "local" key instead of failing.
            string key = string.IsNullOrEmpty(steamId) ? "local" : steamId;
            if (!_states.TryGetValue(key, out RustState st)) { _states[key] = st = new RustState(); }
            return st;
        }

        public IReadOnlyDictionary<string, RustState> AllStates { get => _states; }

        /// <summary>Drop rust and limb handles for one practice slot.</summary>
        internal void RemovePracticeState(string id)
        {
            _states.Remove(id);
            _nextSeverAllowedAt.Remove(id);
            foreach (Part part in PartInfo.All)
            {
                // Handles are released from anyone grabbing them before the object is destroyed,
                // so no player is left holding a dead object.
                if (_handles.Remove((id, part), out GameObject? g) && g != null)
                {
                    if (g.TryGetComponent<LimbGrabHandle>(out LimbGrabHandle handle)) { handle.ReleaseGrabbers(); }
                    DestroySpawnedObject(g);
                }
            }
        }

        /// <summary>Wipe all run-local rust state and, when hosting, optionally broadcast the clean snapshot.</summary>
        public void ResetAllRunState(bool broadcast = true)
        {
            // Only the rust data and the cooldowns are cleared; limb handle objects stay in
            // _handles.
            _states.Clear();
            _nextSeverAllowedAt.Clear();
            _syncDirty = false;
            if (broadcast && SemiFunc.IsMasterClientOrSingleplayer()) { BroadcastFullState(); }
        }

        public void OnSceneOrLevelReady()
        {
            // A guest does not build state; it asks the host for a snapshot sent to its own actor
            // only.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { SendClientRequest("req_sync"); return; }
            if (GameDirector.instance)
            {
                bool changedHead = false;
                foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
                {
                    if (avatar == null || string.IsNullOrEmpty(avatar.steamID)) { continue; }
                    RustState st = GetOrCreateState(avatar.steamID);
                    // Only players who are alive get their head restored here; dead players keep
                    // it detached until a later level-ready pass.
                    if (!avatar.deadSet && st.RestoreHeadOnRevive()) { changedHead = true; }
                }
                if (changedHead) { _syncDirty = true; }
            }
            // Always broadcasts, so guests who joined at level start get the full state even when
            // nothing changed.
            BroadcastFullState();
        }

        internal void OnSceneLoaded()
        {
            // Inside a room the handles are networked objects and are left for the tick's stale
            // check; offline they are simply forgotten.
            if (!PhotonNetwork.InRoom) { _handles.Clear(); }
            // Clearing both rule fields makes guests fall back to zero penalties until a fresh
            // snapshot arrives, and makes the host rebroadcast on its first tick in a room.
            _remoteRules = null; _publishedRules = null;
        }

        /// <summary>
        /// True only for a guest in a room; the host and single player read the local config
        /// directly.
        /// </summary>
        private bool UseHostRules => PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient;

        /// <summary>
        /// A guest with no rules yet gets a zero penalty rather than its own local config.
        /// </summary>
        internal float LegPenalty => UseHostRules ? (_remoteRules?.LegPenalty ?? 0f) : _cfg.MaxLegSpeedPenalty.Value;
        internal float ArmPenalty => UseHostRules ? (_remoteRules?.ArmPenalty ?? 0f) : _cfg.MaxArmGrabPenalty.Value;
        /// <summary>
        /// Guests should not show a station price until the host's rules have arrived.
        /// </summary>
        internal bool StationPriceReady => !UseHostRules || _remoteRules != null;
        /// <summary>
        /// Without host rules a guest prices with base 1 and step 0, but StationPriceReady already
        /// reports that price as not ready.
        /// </summary>
        internal int StationCost(int levels) => RustMechanics.RepairStationCostK(levels, UseHostRules ? (_remoteRules?.StationBase ?? 1) : _cfg.RepairStationBaseCostK.Value, UseHostRules ? (_remoteRules?.StationStep ?? 0) : _cfg.RepairStationPerLevelCostK.Value);
        private (float leg,float arm,int baseCost,int step) ReadRules() => (_cfg.MaxLegSpeedPenalty.Value,_cfg.MaxArmGrabPenalty.Value,_cfg.RepairStationBaseCostK.Value,_cfg.RepairStationPerLevelCostK.Value);

        public void TickHostSimulation(float dt)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { return; }
            if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated || !GameDirector.instance) { return; }
            // Grab handles are kept up only in multiplayer levels that are not the shop; single
            // player gets them only through the test lab branch below.
            if (SemiFunc.IsMultiplayer() && SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop())
            {
                foreach (KeyValuePair<(string steamId, Part part), GameObject?> entry in _handles)
                {
                    // A Unity-destroyed object compares false here, so both a destroyed handle and
                    // a player who left mark the entry as stale.
                    if (!entry.Value || !GameDirector.instance.PlayerList.Any((PlayerAvatar p) => p && p.steamID == entry.Key.steamId)) { _staleHandles.Add(entry.Key); }
                }
                foreach ((string steamId, Part part) in _staleHandles)
                {
                    if (_handles.TryGetValue((steamId, part), out GameObject? go) && go) { DestroySpawnedObject(go); }
                    _handles.Remove((steamId, part));
                }
                _staleHandles.Clear();
                // Any part with no live handle gets a new one each tick; a failed spawn is simply
                // retried on the next tick.
                foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList) { EnsureLimbHandles(avatar); }
            }
            else if (RustyTestLab.IsActive && SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop())
            {
                PlayerAvatar? avatar = TestCompanion.Avatar;
                if (avatar is not null) { EnsureLimbHandles(avatar); }
            }
            // Compares nullable tuples, so an edited config value or a reset (null)
            // _publishedRules triggers one resend of rules to guests.
            if (PhotonNetwork.InRoom && _publishedRules != ReadRules()) { BroadcastFullState(); }
            // Passive corrosion runs only during main gameplay in a non-shop level; the extra
            // levelIsShop check covers shop detection from RunManager as well.
            if (SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !(RunManager.instance != null && RunManager.instance.levelIsShop) && GameDirector.instance.currentState == GameDirector.gameState.Main)
            {
                if (_cfg.RustUnitsPerMinute.Value > 0f)
                {
                    // Converts units per minute into units per frame; for example, 6 units per
                    // minute at dt 0.02 gives 6 / 60 × 0.02 = 0.002 units per frame.
                    float corrode = _cfg.RustUnitsPerMinute.Value / 60f * dt;
                    foreach (PlayerAvatar avatar in TestCompanion.WithLivePlayers(GameDirector.instance.PlayerList))
                    {
                        if (avatar && !avatar.deadSet && !avatar.isDisabled && !string.IsNullOrEmpty(avatar.steamID))
                        {
                            GetOrCreateState(avatar.steamID).CorrodeAllAttached(corrode);
                            // Corrosion is not broadcast at once; it only marks state dirty for
                            // the one-second throttle below.
                            _syncDirty = true;
                        }
                    }
                }
            }

            if (_syncDirty)
            {
                // With a 1 s timer, dirty changes reach guests at most once a second; any explicit
                // broadcast restarts the full second.
                _passiveCorrosionSyncTimer -= dt;
                if (_passiveCorrosionSyncTimer <= 0f)
                {
                    _passiveCorrosionSyncTimer = 1f;
                    _syncDirty = false;
                    BroadcastFullState();
                }
            }
        }

        private void EnsureLimbHandles(PlayerAvatar avatar)
        {
            if (!avatar || string.IsNullOrEmpty(avatar.steamID)) { return; }
            foreach (Part part in PartInfo.All)
            {
                var key = (avatar.steamID, part);
                // An entry whose object has been destroyed counts as missing and is respawned.
                if (_handles.TryGetValue(key, out GameObject? existing) && existing) { continue; }
                GameObject? go = LimbGrabHandle.SpawnForPlayerPart(avatar, part);
                if (go != null) { _handles[key] = go; }
            }
        }

        /// <summary>
        /// Removal goes through the grab object's own destroy path first; otherwise a network
        /// destroy is used for objects with an assigned view ID in a room, and a plain local
        /// Destroy for anything else.
        /// </summary>
        internal static void DestroySpawnedObject(GameObject go)
        {
            if (!go) { return; }
            if (go.TryGetComponent<PhysGrabObject>(out PhysGrabObject pgo)) { pgo.DestroyPhysGrabObject(); return; }
            if (PhotonNetwork.InRoom && go.TryGetComponent<PhotonView>(out PhotonView pv) && pv.ViewID != 0) { PhotonNetwork.Destroy(go); return; }
            UnityEngine.Object.Destroy(go);
        }

        public void SendDamageReport(string victimSteamId, int damageDealt, bool isFall, float fallDistance, bool hasHitLocal, Vector3 localHitOffset, bool isPhysicsFromPlayer)
        {
            // On the host the report is handled at once; a guest serialises it to strings for the
            // master client.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                HandleDamageReportOnHost(victimSteamId, damageDealt, isFall, fallDistance, hasHitLocal, localHitOffset, isPhysicsFromPlayer);
                return;
            }
            // Numbers use invariant culture and fixed decimals so the host parses them the same
            // way on any locale; only the x and y of the hit offset are sent, and the host
            // rebuilds z as 0.
            string[] req = { "dmg", victimSteamId, damageDealt.ToString(CultureInfo.InvariantCulture), isFall ? "1" : "0", fallDistance.ToString("F2", CultureInfo.InvariantCulture), hasHitLocal ? "1" : "0", localHitOffset.x.ToString("F3", CultureInfo.InvariantCulture), localHitOffset.y.ToString("F3", CultureInfo.InvariantCulture), isPhysicsFromPlayer ? "1" : "0" };
            PhotonNetwork.RaiseEvent(EvtClientRequest, req, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        public void SendSandpaperRequest(int itemViewId, string targetSteamId, Part part)
        {
            // The part goes as its integer index, and the host accepts only 0 to 4.
            SendClientRequest("sandpaper", itemViewId.ToString(), targetSteamId, ((int)part).ToString());
        }

        public void RequestShopStationRepair()
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                ExecuteShopStationRepairOnHost(SemiFunc.PlayerAvatarLocal());
                return;
            }
            SendClientRequest("shop_repair");
        }

        private void SendClientRequest(params string[] args)
        {
            // Outside multiplayer there is no master to receive the request, so it is dropped.
            if (!SemiFunc.IsMultiplayer()) { return; }
            PhotonNetwork.RaiseEvent(EvtClientRequest, args, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        internal void HandleDamageReportOnHost(string victimSteamId, int damageDealt, bool isFall, float fallDistance, bool hasHitLocal, Vector3 localHitOffset, bool isPhysicsFromPlayer)
        {
            // Reports with no damage, no victim id, or arriving off the host, are ignored.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || damageDealt <= 0 || string.IsNullOrEmpty(victimSteamId)) { return; }
            if (SemiFunc.RunIsShop() || SemiFunc.MenuLevel() || !GameDirector.instance) { return; }
            PlayerAvatar? victim = GameDirector.instance.PlayerList.FirstOrDefault((PlayerAvatar p) => p && p.steamID == victimSteamId);
            if (!victim || victim.deadSet || victim.isDisabled) { return; }
            // While the victim's sever cooldown is running, the whole report is dropped.
            if (_nextSeverAllowedAt.TryGetValue(victimSteamId, out float coolAt) && Time.time < coolAt) { return; }
            RustState st = GetOrCreateState(victimSteamId);

            if (isFall)
            {
                // Falls shorter than the configured minimum never sever anything.
                if (fallDistance < _cfg.MinFallSeverDistance.Value) { return; }
                // Random.Range with ints excludes its upper bound, so max + 1 makes the callback
                // inclusive: (0, 1) can return 0 or 1.
                Part? chosen = RustMechanics.SelectFallLeg(st, localHitOffset.x, (int min, int max) => UnityEngine.Random.Range(min, max + 1));
                if (chosen == null) { return; }
                // Falls use a fixed rust bonus of 0.20, while hits below use the configured
                // MonsterSeverRustBonus.
                float chance = RustMechanics.SeverProbability(st.Rust(chosen.Value), _cfg.FallSeverChance.Value, 0.20f);
                // Random.value is in [0, 1], so a chance of 0.3 severs on about 30% of qualifying
                // falls.
                if (UnityEngine.Random.value <= chance) { SeverAndSpawnOnHost(victim, chosen.Value, $"heavy fall ({fallDistance:0.0}m)"); }
                return;
            }

            // Damage of 45 or more counts as a heavier hit, which is passed on to part selection.
            bool heavierHit = damageDealt >= 45;
            Part? struck = RustMechanics.SelectHitPart(st, hasHitLocal, localHitOffset.x, localHitOffset.y, heavierHit, (int min, int max) => UnityEngine.Random.Range(min, max + 1));
            if (struck == null) { return; }

            // Hits from players' physics objects and monster attacks each have their own base
            // chance.
            float baseChance = isPhysicsFromPlayer
                ? _cfg.PhysicsHitSeverChance.Value
                : _cfg.MonsterSeverChance.Value;
            float finalChance = RustMechanics.SeverProbability(st.Rust(struck.Value), baseChance, _cfg.MonsterSeverRustBonus.Value);
            if (UnityEngine.Random.value <= finalChance) { SeverAndSpawnOnHost(victim, struck.Value, isPhysicsFromPlayer ? "physics strike" : "attack"); }
        }

        internal bool TryCoopRipPartOnHost(PlayerAvatar attacker, PlayerAvatar victim, Part part, Vector3 partPos, Quaternion partRot)
        {
            // A player cannot rip their own limb off.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !attacker || !victim || attacker == victim) { return false; }
            if (victim.deadSet || victim.isDisabled || string.IsNullOrEmpty(victim.steamID)) { return false; }
            // Rips share the sever cooldown with hits and falls.
            if (_nextSeverAllowedAt.TryGetValue(victim.steamID, out float coolAt) && Time.time < coolAt) { return false; }
            if (!SeverAndSpawnOnHost(victim, part, "ripped off by " + attacker.playerName, partPos, partRot)) { return false; }
            // Shock damage applies to non-head parts only; losing the head already kills the
            // victim inside SeverAndSpawnOnHost.
            if (part != Part.Head && _cfg.CoopRipShockDamage.Value > 0 && !victim.deadSet) { ApplyMaintenanceDamageOnHost(victim, _cfg.CoopRipShockDamage.Value, partPos); }
            return true;
        }

        internal bool SeverAndSpawnOnHost(PlayerAvatar owner, Part part, string reason, Vector3? explicitPos = null, Quaternion? explicitRot = null)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !owner || string.IsNullOrEmpty(owner.steamID)) { return false; }

            RustState st = GetOrCreateState(owner.steamID);
            // Rust is read before Sever so that the spawned valuable carries the value the limb
            // had at the moment it came off.
            float rust = st.Rust(part);
            // If Sever refuses, the method returns before anything is spawned, priced or
            // broadcast.
            if (!st.Sever(part)) { return false; }

            // With no stats manager, the price is computed from an empty upgrade set.
            Dictionary<string, int> upg = StatsManager.instance ? StatsManager.instance.FetchPlayerUpgrades(owner.steamID) : new Dictionary<string, int>();
            int value = PartPrices.Calculate(part, upg, (int min, int max) => UnityEngine.Random.Range(min, max + 1));
            // Without the plugin instance, the part is placed 0.9 units above the player's root
            // with the root's rotation.
            Vector3 pos = explicitPos ?? (Plugin.Instance != null ? Plugin.Instance.GetPartWorldPosition(owner, part) : owner.transform.position + Vector3.up * 0.9f);
            Quaternion rot = explicitRot ?? (Plugin.Instance != null ? Plugin.Instance.GetPartWorldRotation(owner, part) : owner.transform.rotation);
            GameObject? valuable = BodyPartValuables.SpawnOnHost(part, owner.steamID, value, rust, pos, rot, part == Part.Head && !owner.deadSet && !TestCompanion.Is(owner));
            // If the spawn fails, only the part's detached flag is reverted through a snapshot
            // round-trip; the cooldown, broadcast and notice are skipped.
            if (!valuable)
            {
                Plugin.LogError($"Failed to spawn physical valuable for {owner.playerName}'s {part}; rolling back sever.");
                RustSnapshot snap = st.Snapshot();
                snap.Detached[(int)part] = false;
                st.Restore(snap);
                return false;
            }

            // The cooldown starts only after a valuable has actually been spawned.
            _nextSeverAllowedAt[owner.steamID] = Time.time + _cfg.SeverCooldownSeconds.Value;
            // Broadcast before the death and grab side effects below, so guests already see the
            // limb as gone.
            BroadcastFullState();

            if (part == Part.RightArm && owner.physGrabber)
            {
                // Losing the right arm forces the player to drop what they hold and blocks
                // grabbing for 0.4 s.
                owner.physGrabber.OverrideGrabRelease(-1, 0.4f);
                owner.physGrabber.OverrideGrabDisable(0.4f);
            }
            else if (part == Part.Head && !owner.deadSet)
            {
                // The test companion is marked dead directly and returns early, so no notice is
                // shown for it.
                if (TestCompanion.Is(owner)) { TestCompanion.SetDead(true); return true; }
                // The flag wraps PlayerDeath, and finally clears it even if the call throws.
                SuppressHurtSeverCheck = true;
                try { owner.PlayerDeath(-1); } finally { SuppressHurtSeverCheck = false; }
            }

            BroadcastNotice($"{owner.playerName}'s {PartInfo.DisplayName(part)} detached ({reason}) — worth ${value:N0}!");
            return true;
        }

        internal void ApplyStainlessOnHost(PlayerAvatar user)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !user || string.IsNullOrEmpty(user.steamID)) { return; }
            GetOrCreateState(user.steamID).ApplyStainless(_cfg.StainlessUnits.Value);
            BroadcastFullState();
        }

        internal bool ApplySandpaperOnHost(PlayerAvatar user, PlayerAvatar target, Part part, Vector3 partPos)
        {
            // A player cannot sand themselves, and the target needs an id.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !user || !target || user == target || string.IsNullOrEmpty(target.steamID)) { return false; }

            RustState st = GetOrCreateState(target.steamID);
            // If ApplySandpaper returns false, the method stops before dealing damage or
            // broadcasting.
            if (!st.ApplySandpaper(part, _cfg.SandpaperUnits.Value)) { return false; }

            // Swapped config values still give a valid range: min 10 and max 5 become 5..10, and
            // the +1 makes 10 reachable.
            int takeDamageMin = Math.Min(_cfg.SandpaperMinDamage.Value, _cfg.SandpaperMaxDamage.Value);
            int takeDamageMax = Math.Max(_cfg.SandpaperMinDamage.Value, _cfg.SandpaperMaxDamage.Value);
            int takeDamage = UnityEngine.Random.Range(takeDamageMin, takeDamageMax + 1);
            ApplyMaintenanceDamageOnHost(target, takeDamage, partPos);

            BroadcastFullState();
            BroadcastNotice($"{user.playerName} sanded {target.playerName}'s {PartInfo.DisplayName(part)} " + $"(-{takeDamage} HP, rust {st.Rust(part):0}, coat {st.PartCleaner(part):0}).");
            return true;
        }

        private void ApplyMaintenanceDamageOnHost(PlayerAvatar target, int damage, Vector3 position)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || damage <= 0 || !target) { return; }
            // Damage to the host's own avatar, or anything in single player, is applied here;
            // other players are hurt on their own client.
            if (target.isLocal || !SemiFunc.IsMultiplayer())
            {
                ApplyMaintenanceDamageLocally(target, damage, position);
                return;
            }
            // The event goes only to the owner of the target's view, and nothing is sent when no
            // valid owner actor is known.
            if (target.photonView && target.photonView.OwnerActorNr > 0)
            {
                object[] payload = { target.steamID, damage, position.x, position.y, position.z };
                PhotonNetwork.RaiseEvent(EvtMaintenanceDamage, payload, new RaiseEventOptions { TargetActors = new[] { target.photonView.OwnerActorNr } }, SendOptions.SendReliable);
            }
        }

        private void ApplyMaintenanceDamageLocally(PlayerAvatar target, int damage, Vector3 position)
        {
            if (TestCompanion.Is(target)) { TestCompanion.Damage(damage); return; }
            // The previous flag value is restored instead of false, so a call nested inside
            // another suppressed call keeps the outer suppression.
            bool old = SuppressHurtSeverCheck;
            SuppressHurtSeverCheck = true;
            try { target.playerHealth.Hurt(damage, true, -1); }
            finally { SuppressHurtSeverCheck = old; }
        }

        /// <summary>
        /// Fully repairs every live player within radius of the centre and returns how many were
        /// repaired.
        /// </summary>
        internal int ApplyFieldRepairPodOnHost(Vector3 center, float radius)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !GameDirector.instance) { return 0; }
            int repaired = 0;
            foreach (PlayerAvatar avatar in TestCompanion.WithLivePlayers(GameDirector.instance.PlayerList))
            {
                if (!avatar || avatar.deadSet || avatar.isDisabled || string.IsNullOrEmpty(avatar.steamID) || Vector3.Distance(avatar.transform.position, center) > radius) { continue; }
                RustState st = GetOrCreateState(avatar.steamID);
                // Players with almost no rust (0.01 or less) and no missing limbs are skipped and
                // not counted; for example, three players in range with only one rusty gives 1.
                if (st.TotalRust <= 0.01f && st.DetachedCount <= 0) { continue; }
                st.RepairAll();
                repaired++;
            }
            if (repaired > 0) { BroadcastFullState(); }
            return repaired;
        }

        internal void ExecuteShopStationRepairOnHost(PlayerAvatar? requester)
        {
            // The requester must be alive and within 2.85 units of the pad in a shop with the bay
            // spawned; any failed check aborts silently.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsShop() || !ShopRepairStationBay.IsSpawned || !GameDirector.instance || !requester || requester.deadSet || requester.isDisabled || Vector3.Distance(requester.transform.position, ShopRepairStationBay.PadPosition) > 2.85f) { return; }
            bool any = false;
            foreach (PlayerAvatar avatar in TestCompanion.WithLivePlayers(GameDirector.instance.PlayerList))
            {
                if (avatar && !string.IsNullOrEmpty(avatar.steamID))
                {
                    RustState st = GetOrCreateState(avatar.steamID);
                    // One player over 0.05 rust or missing a limb is enough to charge the team and
                    // repair everyone.
                    if (st.TotalRust > 0.05f || st.DetachedCount > 0) { any = true; break; }
                }
            }
            if (!any) { BroadcastNotice("Repair Station: all semibots are already fully repaired and rust-free!"); return; }

            // Cost and balance are both in thousands, as the notices show.
            int cost = ShopRepairStationBay.CurrentCostK(_cfg);
            int balance = SemiFunc.StatGetRunCurrency();
            if (balance < cost) { BroadcastNotice($"Repair Station: need ${cost}K (team only has ${balance}K)."); return; }

            SemiFunc.StatSetRunCurrency(balance - cost);
            // The shop's cached total is re-read after the deduction so it matches run currency.
            if (ShopManager.instance) { ShopManager.instance.totalCurrency = SemiFunc.StatGetRunCurrency(); }

            foreach (PlayerAvatar avatar in TestCompanion.WithLivePlayers(GameDirector.instance.PlayerList))
            {
                if (avatar && !string.IsNullOrEmpty(avatar.steamID)) { GetOrCreateState(avatar.steamID).RepairAll(); }
            }
            BroadcastFullState();   // restores limbs AND clears rust in everyone's snapshot
            ShopRepairStationBay.TriggerRepairFlash();
            // The host triggers its own flash first, then asks every client to play it.
            if (SemiFunc.IsMultiplayer()) { PhotonNetwork.RaiseEvent(EvtStationFlash, null, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable); }
            BroadcastNotice($"Semibot Repair Station complete (-${cost}K): all limbs restored and rust removed!");
        }

        public void BroadcastFullState(int targetActorNumber = -1)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { return; }
            // Runs in single player too, so explicit broadcasts also reset the passive throttle
            // and dirty flag; a reply to one actor leaves them, as the others still need the state.
            if (targetActorNumber <= 0) { _passiveCorrosionSyncTimer = 1f; _syncDirty = false; }
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom) { return; }
            // Snapshots sent over the network always include rules and the station pose, unlike
            // sidecar saves.
            string payload = SerializeStatesToJson(true);
            // Recording what was sent to everyone stops TickHostSimulation from resending until
            // the config changes again.
            if (targetActorNumber <= 0) { _publishedRules=ReadRules(); }
            // An actor number of 0 or less means everyone; a positive one sends to that actor
            // only, as in a reply to req_sync.
            var opts = targetActorNumber <= 0 ? new RaiseEventOptions { Receivers = ReceiverGroup.All } : new RaiseEventOptions { TargetActors = new[] { targetActorNumber } };
            PhotonNetwork.RaiseEvent(EvtStateSync, payload, opts, SendOptions.SendReliable);
        }

        public void BroadcastNotice(string message)
        {
            // The notice shows locally first; it goes over the network only when this client is
            // the master in a room.
            Plugin.Instance?.ShowLocalNotice(message);
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && SemiFunc.IsMasterClient())
            {
                PhotonNetwork.RaiseEvent(EvtNotice, message, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
            }
        }

        /// <summary>Host → everyone: play this item's local effect (or a camera shake where the item is gone).</summary>
        public void BroadcastItemEffect(int viewId, Vector3 pos, bool accepted, string? notice)
        {
            if (!string.IsNullOrEmpty(notice)) { BroadcastNotice(notice); }
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && SemiFunc.IsMasterClient())
            {
                // Element order and types must match the shape OnPhotonEvent checks: int, Vector3,
                // bool.
                object[] p = { viewId, pos, accepted };
                PhotonNetwork.RaiseEvent(EvtItemFeedback, p, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
            }
        }

        private void OnPhotonEvent(EventData evt)
        {
            // Used to reject state, notice, flash, damage and feedback events from anyone but the
            // current master.
            bool fromMaster = PhotonNetwork.MasterClient != null && evt.Sender == PhotonNetwork.MasterClient.ActorNumber;
            if (evt.Code == EvtStateSync && fromMaster && evt.CustomData is string json) { ApplyJsonSnapshot(json); return; }
            if (evt.Code == EvtNotice && fromMaster && evt.CustomData is string msg) { Plugin.Instance?.ShowLocalNotice(msg); return; }
            if (evt.Code == EvtStationFlash && fromMaster) { ShopRepairStationBay.TriggerRepairFlash(); return; }
            // The payload must be exactly five elements of the expected types, with positive
            // damage, or it is ignored.
            if (evt.Code == EvtMaintenanceDamage && fromMaster && evt.CustomData is object[] maintenance && maintenance.Length == 5 && maintenance[0] is string damageSteamId && maintenance[1] is int damageAmount && damageAmount > 0 && maintenance[2] is float damageX && maintenance[3] is float damageY && maintenance[4] is float damageZ)
            {
                PlayerAvatar? local = SemiFunc.PlayerAvatarLocal();
                // Only the client whose local avatar matches the id applies the damage, and only
                // while that avatar is alive.
                if (local && local.steamID == damageSteamId && !local.deadSet) { ApplyMaintenanceDamageLocally(local, damageAmount, new Vector3(damageX, damageY, damageZ)); }
                return;
            }
            if (evt.Code == EvtItemFeedback && fromMaster && evt.CustomData is object[] fx
                && fx.Length == 3 && fx[0] is int viewId && fx[1] is Vector3 fxPos && fx[2] is bool accepted)
            {
                // When the item object no longer exists, an accepted use falls back to a camera
                // shake at the sent position.
                PhotonView? target = viewId > 0 ? PhotonView.Find(viewId) : null;
                if (target != null && target.TryGetComponent<RustyConsumableItem>(out RustyConsumableItem item))
                {
                    item.PlayLocalEffect(accepted);
                }
                else if (accepted && GameDirector.instance)
                {
                    GameDirector.instance.CameraImpact.ShakeDistance(3.5f, 1f, 6f, fxPos, 0.15f);
                }
                return;
            }
            // Client requests are handled only on the master and must be a non-empty string array.
            if (evt.Code != EvtClientRequest || !PhotonNetwork.IsMasterClient || evt.CustomData is not string[] req || req.Length < 1) { return; }
            HandleClientRequestFromActor(evt.Sender, req);
        }

        private void HandleClientRequestFromActor(int senderActor, string[] req)
        {
            string kind = req[0];
            if (kind == "req_sync") { BroadcastFullState(senderActor); return; }

            if (kind == "shop_repair")
            {
                // The requester is resolved from the sender's actor number, not from anything in
                // the payload.
                PlayerAvatar? requester = GameDirector.instance?.PlayerList.FirstOrDefault(p => p && p.photonView && p.photonView.OwnerActorNr == senderActor);
                ExecuteShopStationRepairOnHost(requester);
                return;
            }

            // The view id and part index must parse, with the part in 0..4; the target id in
            // req[2] is passed on unchecked.
            if (kind == "sandpaper" && req.Length >= 4 && int.TryParse(req[1], out int itemViewId) && int.TryParse(req[3], out int partIndex) && partIndex >= 0 && partIndex < PartInfo.Count)
            {
                PhotonView? pv = PhotonView.Find(itemViewId);
                if (pv != null && pv.TryGetComponent<RustyConsumableItem>(out RustyConsumableItem item))
                {
                    PlayerAvatar? user = GameDirector.instance?.PlayerList.FirstOrDefault(p => p && p.photonView && p.photonView.OwnerActorNr == senderActor);
                    if (user) { item.ExecuteSandpaperOnHost(user, req[2], (Part)partIndex); }
                }
            }
            else if (kind == "dmg" && req.Length >= 9)
            {
                string victimSteamId = req[1];
                // A report is accepted only if the sender owns the avatar with that victim id, so
                // a guest can report damage only to themselves.
                PlayerAvatar? reporter = GameDirector.instance?.PlayerList.FirstOrDefault(p => p && p.steamID == victimSteamId && p.photonView && p.photonView.OwnerActorNr == senderActor);
                if (reporter == null) { return; }
                CultureInfo iv = CultureInfo.InvariantCulture;
                if (int.TryParse(req[2], NumberStyles.Integer, iv, out int dmg))
                {
                    bool isFall = req[3] == "1";
                    // A field that fails to parse leaves its value at 0 and does not reject the
                    // report.
                    float.TryParse(req[4], NumberStyles.Float, iv, out float fallDist);
                    bool hasHit = req[5] == "1";
                    float.TryParse(req[6], NumberStyles.Float, iv, out float hx);
                    float.TryParse(req[7], NumberStyles.Float, iv, out float hy);
                    bool isPhys = req[8] == "1";
                    HandleDamageReportOnHost(victimSteamId, dmg, isFall, fallDist, hasHit, new Vector3(hx, hy, 0f), isPhys);
                }
            }
        }

        private static string SidecarSavePath(string saveFolderName)
        {
            // GetFileName drops any directory parts, so the file name cannot point outside the
            // saves folder.
            string safe = Path.GetFileName(saveFolderName);
            string dir = Path.Combine(BepInEx.Paths.ConfigPath, "RustyBots", "saves");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, safe + ".rustybots.json");
        }

        private static string GameSavePath(string saveFolderName)
        {
            string safe = Path.GetFileName(saveFolderName);
            // Empty, "." and ".." names would resolve to the saves root or its parent, so they
            // throw; the save and load catches turn that into a logged error.
            if (string.IsNullOrEmpty(safe) || safe == "." || safe == "..") { throw new ArgumentException("Invalid save name."); }
            return Path.Combine(Application.persistentDataPath, "saves", safe, safe + ".es3");
        }

        public void SaveSidecarForRun(string saveFolderName)
        {
            if (string.IsNullOrWhiteSpace(saveFolderName) || !SemiFunc.IsMasterClientOrSingleplayer()) { return; }
            try
            {
                string path = SidecarSavePath(saveFolderName);
                string gamePath = RunPersistence.RevisionPath(path, GameSavePath(saveFolderName));
                // Sidecar saves leave out rules and the station pose, since those come from live
                // config.
                RunPersistence.Save(path, gamePath, SerializeStatesToJson());
                Plugin.LogInfo("Saved RustyBots sidecar state for '" + saveFolderName + "'.");
            }
            catch (Exception e) { Plugin.LogError("Failed to write RustyBots sidecar save: " + e.Message); }
        }

        public void LoadSidecarForRun(string saveFolderName)
        {
            if (string.IsNullOrWhiteSpace(saveFolderName) || !SemiFunc.IsMasterClientOrSingleplayer()) { return; }
            // Reset before reading, so a missing or unreadable file leaves every player with fresh
            // state.
            ResetAllRunState(false); // clean slate; no file is a legitimate "fresh semibot" save
            try
            {
                string path = SidecarSavePath(saveFolderName);
                string gamePath = RunPersistence.RevisionPath(path, GameSavePath(saveFolderName));
                string? json = RunPersistence.Read(path, gamePath);
                if (json == null) { return; }
                ReplaceStates(RunPersistence.Decode(json).RestoreStates());
                Plugin.LogInfo($"Restored RustyBots sidecar state for '{saveFolderName}' ({_states.Count} players).");
            }
            catch (Exception e) { Plugin.LogError("Failed to load RustyBots sidecar save (starting clean): " + e.Message); }
            finally { BroadcastFullState(); }
        }

        public void DeleteSidecarForRun(string saveFolderName)
        {
            // No host check here, unlike save and load; errors are swallowed.
            if (string.IsNullOrWhiteSpace(saveFolderName)) { return; }
            try
            {
                string path = SidecarSavePath(saveFolderName);
                if (File.Exists(path)) { File.Delete(path); }
                // Revision copies are kept in a folder named after the sidecar file, and they are
                // removed with it.
                string revisions = path + ".revisions";
                if (Directory.Exists(revisions)) { Directory.Delete(revisions, true); }
            }
            catch { }
        }

        private string SerializeStatesToJson(bool includeRules = false)
        {
            var data = new RunRustSaveData
            {
                Version = RustSnapshot.CurrentVersion,
                Players = _states.Select(kv => new PlayerRustRecord { SteamId = kv.Key, Snapshot = kv.Value.Snapshot() }).ToArray()
            };
            // Rules come from the same config reads that ReadRules compares against each tick.
            if (includeRules) { (float leg,float arm,int baseCost,int step)=ReadRules();data.Rules=new RunRules{LegPenalty=leg,ArmPenalty=arm,StationBase=baseCost,StationStep=step};data.ShopStationPose=ShopRepairStationBay.HostPose; }
            return RunPersistence.Encode(data);
        }

        private void ReplaceStates(Dictionary<string, RustState> restored)
        {
            // The dictionary is readonly and shared through AllStates, so its contents are
            // replaced in place.
            _states.Clear();
            foreach (KeyValuePair<string, RustState> pair in restored) { _states.Add(pair.Key, pair.Value); }
        }

        private void ApplyJsonSnapshot(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) { return; }
            try
            {
                RunRustSaveData save = RunPersistence.Decode(json);
                Dictionary<string, RustState> restored = save.RestoreStates();
                // Every check runs before ReplaceStates, so a rejected snapshot leaves the
                // previous states, rules and pose untouched.
                if(save.Rules!=null && !save.Rules.IsValid()) throw new ArgumentException("Invalid host rules.");
                if(!ShopRepairStationBay.IsValidPose(save.ShopStationPose)) throw new ArgumentException("Invalid station pose.");
                ReplaceStates(restored); _remoteRules=save.Rules; ShopRepairStationBay.ReceivePose(save.ShopStationPose);
            }
            catch (Exception e) { Plugin.LogError("Rejected corrupt RustyBots snapshot: " + e.Message); }
        }
    }
}
