/*
 * Spawns one networked grab handle per player limb, keeps it on that limb every frame, and lets
 * nearby players grab it through the game's grab flow. On the host it turns sustained pulling into
 * tension that ends in a rip. RegisterPrefab must run before SpawnForPlayerPart, which returns
 * null without a registered prefab. The steam ID and part travel in the Photon instantiation data,
 * so Awake binds every client's copy. Until a live player with that steam ID is found, the
 * collider stays off and nothing else runs.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace RustyBots;

/// <summary>
/// Photon-aware grab handle that lives on the bot and follows one of its limbs, so the grab points
/// track the model rig automatically and other players can grip the bot through the game's
/// network grab flow. Pulling hard enough rips the limb off via a host-authoritative path.
/// </summary>
public sealed class LimbGrabHandle : MonoBehaviour
{
    /// <summary>
    /// Matched against steamID of live players; while empty, no owner is ever resolved and the
    /// handle stays inert.
    /// </summary>
    public string OwnerSteamId = "";
    public Part TargetPart;

    private const string PrefabId = "RustyBots/LimbGrabHandle";

    private static PrefabRef _prefab;
    private static GameObject _holder;

    private StaticGrabObject _staticGrab;
    private SphereCollider _collider;
    private PhotonView _photonView;
    private PlayerAvatar _owner;
    /// <summary>
    /// Accumulated pull on the host: grows by totalPull × deltaTime × 2.2, decays 2.5/s with no
    /// grabbers or 1.8/s with too little pull, and resets to zero on a rip.
    /// </summary>
    private float _ripTension;
    /// <summary>
    /// Throttles the owner lookup to at most twice a second while no owner is resolved.
    /// </summary>
    private float _nextResolveTime;

    // ---------------------------------------------------------------- network prefab

    internal static void RegisterPrefab()
    {
        // Makes registration idempotent once a prefab reference exists.
        if (_prefab != null) return;

        _holder = new GameObject("RustyBots_GrabHandlePrefabs");
        // An inactive parent keeps the template child inactive in the hierarchy, so it never
        // updates or collides in the scene.
        _holder.SetActive(false);
        DontDestroyOnLoad(_holder);

        var go = new GameObject("RustyBots Limb Grab Handle");
        go.transform.SetParent(_holder.transform, false);
        go.tag = "Phys Grab Object";
        int layer = LayerMask.NameToLayer("PhysGrabObject");
        // Falls back to layer 0 when no layer by that name exists.
        go.layer = layer >= 0 ? layer : 0;

        go.AddComponent<PhotonView>();

        var col = go.AddComponent<SphereCollider>();
        col.radius = 0.14f;
        col.isTrigger = false;
        // Starts disabled; Update enables it only while the local player is in reach.
        col.enabled = false;

        // StaticGrabObject supplies the grab plumbing the game's grab RPCs expect.
        var staticGrab = go.AddComponent<StaticGrabObject>();
        staticGrab.colliderTransform = go.transform;
        staticGrab.uiPosition = go.transform;
        staticGrab.hoverText = "Limb";

        go.AddComponent<LimbGrabHandle>();

        _prefab = REPOLib.Modules.NetworkPrefabs.RegisterNetworkPrefab(PrefabId, go);
        if (_prefab == null)
        {
            Plugin.LogError("Failed to register LimbGrabHandle network prefab.");
            return;
        }
    }

    internal static GameObject SpawnForPlayerPart(PlayerAvatar owner, Part part)
    {
        // Only the host or a singleplayer game spawns handles; it also needs a registered prefab
        // and an owner with a steam ID.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || _prefab == null ||
            owner == null || string.IsNullOrEmpty(owner.steamID)) return null;

        GameObject spawned = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(
            _prefab,
            owner.transform.position,
            Quaternion.identity,
            data: new object[] { owner.steamID, (int)part });

        // Configures the spawner's instance directly; every other client binds the same values in
        // Awake from the instantiation data.
        if (spawned != null && spawned.TryGetComponent(out LimbGrabHandle handle))
            handle.Configure(owner.steamID, part);
        return spawned;
    }

    private void Awake()
    {
        _photonView = GetComponent<PhotonView>();
        _staticGrab = GetComponent<StaticGrabObject>();
        _collider = GetComponent<SphereCollider>();

        // Binding happens here, from the spawn instantiation data.
        if (_photonView != null && _photonView.InstantiationData is { Length: >= 2 } data)
        {
            string steamId = data[0] as string ?? "";
            int partRaw = data[1] is int raw ? raw : 0;
            // Part values outside 0–4 are ignored, leaving OwnerSteamId empty and the handle
            // unbound.
            if (!string.IsNullOrEmpty(steamId) && partRaw >= 0 && partRaw < PartInfo.Count)
                Configure(steamId, (Part)partRaw);
        }
    }

    public void Configure(string steamId, Part part)
    {
        OwnerSteamId = steamId;
        TargetPart = part;
        if (_collider != null)
            _collider.radius = part == Part.Head ? 0.19f : 0.13f;
    }

    private void Update()
    {
        if (Plugin.Instance == null || _staticGrab == null || _collider == null) return;

        if (_owner == null && Time.unscaledTime >= _nextResolveTime)
        {
            _nextResolveTime = Time.unscaledTime + 0.5f;
            if (GameDirector.instance != null && !string.IsNullOrEmpty(OwnerSteamId))
                _owner = TestCompanion.WithLivePlayers(GameDirector.instance.PlayerList)
                             .FirstOrDefault(p => p && p.steamID == OwnerSteamId);
        }

        if (_owner == null)
        {
            // owner gone — vanish to avoid phantom grabbables
            if (_collider.enabled) _collider.enabled = false;
            return;
        }

        RustState rs = Plugin.Instance.Network.GetOrCreateState(OwnerSteamId);
        // The limb is grabbable only while it is attached and its owner is alive and enabled.
        bool limbIntact = !rs.Detached(TargetPart) && !_owner.deadSet && !_owner.isDisabled;
        bool inLevel = SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop();

        // keep the grab points glued to the limb every frame (clients included)
        Vector3 worldPos = Plugin.Instance.GetPartWorldPosition(_owner, TargetPart);
        Quaternion worldRot = Plugin.Instance.GetPartWorldRotation(_owner, TargetPart);
        transform.SetPositionAndRotation(worldPos, worldRot);

        // every client checks its own local character's proximity so the only thing being
        // synced to the host is the ACT of grabbing (the game's normal network grab flow)
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        bool localInReach = false;
        // Players never get a collider on their own limbs.
        if (inLevel && limbIntact && !_owner.isLocal && !_owner.deadSet && !_owner.isDisabled &&
            local != null && !local.deadSet)
        {
            float toOwner = Vector3.Distance(local.transform.position, _owner.transform.position);
            float localGrabRange = local.physGrabber ? local.physGrabber.grabRange : 4f;
            // Once grabbed, the collider stays on at any distance. Otherwise the player must be
            // 0.85 m to grabRange + 1.2 m from the owner, e.g. 0.85–5.2 m with the 4 m fallback
            // range.
            localInReach = _staticGrab.grabbed ||
                           (toOwner >= 0.85f && toOwner <= localGrabRange + 1.2f);
        }
        if (_collider.enabled != localInReach) _collider.enabled = localInReach;
        // The grab component follows limb and level state only, not reach, so an existing grab
        // survives a local reach change.
        if (_staticGrab.enabled != (inLevel && limbIntact && !_owner.deadSet && !_owner.isDisabled))
            _staticGrab.enabled = inLevel && limbIntact && !_owner.deadSet && !_owner.isDisabled;
        if (localInReach)
        {
            // Hover text is refreshed only while in reach, showing the current rust value with no
            // decimals.
            _staticGrab.hoverText = _owner.playerName + "'s " + PartInfo.DisplayName(TargetPart) +
                $" (Rust {rs.Rust(TargetPart):0}) — Pull hard to rip!";
        }

        // --------------- tension detection ---------------
        // While grabbed, the host (source of truth for limb state) measures how hard the
        // grabbers are pulling the limb away, and rips after enough sustained pull.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        if (!limbIntact || !inLevel || _owner.deadSet || _owner.isDisabled ||
            _staticGrab.playerGrabbing.Count == 0)
        {
            _ripTension = Mathf.Max(0f, _ripTension - Time.deltaTime * 2.5f);
            return;
        }

        // Grabbers that are missing, dead, the owner themselves or out of reach don't count.
        float totalPull = 0f;
        PlayerAvatar ripper = null;
        // ripper ends up as the counted grabber nearest the end of the list.
        for (int i = _staticGrab.playerGrabbing.Count - 1; i >= 0; i--)
        {
            PhysGrabber pg = _staticGrab.playerGrabbing[i];
            if (pg == null || pg.playerAvatar == null || pg.playerAvatar == _owner ||
                pg.playerAvatar.deadSet || pg.playerAvatar.isDisabled) continue;

            float gdist = Vector3.Distance(pg.playerAvatar.transform.position, worldPos);
            // Grabbers are counted up to grabRange + 2.8 m from the limb, looser than the collider
            // reach.
            float gReach = pg.grabRange + 2.8f;
            if (gdist > gReach) continue;

            // the puller pulls from their grab point, not their body center, so the
            // arm is measured there
            float arm = Vector3.Distance(pg.physGrabPointPullerPosition, worldPos);
            if (arm <= 0.55f) continue;

            // Example: grabStrength 1 and a 1.05 m arm give pull 1 × 0.5 = 0.5, adding 1.1 tension
            // per second. Strength is floored at 0.5.
            float pull = Mathf.Max(0.5f, pg.grabStrength) * (arm - 0.55f);
            totalPull += pull;
            ripper ??= pg.playerAvatar;
        }

        // Above ~0.55m of stretch the grabber is pulling the body away from the limb,
        // and the stress accumulates with stretch × their own strength.
        if (totalPull > 0.05f)
        {
            _ripTension += totalPull * Time.deltaTime * 2.2f;
            // totalPull above 0.05 means at least one grabber was counted, so ripper is normally
            // set here.
            if (_ripTension >= Plugin.Instance.ConfigData.CoopRipPullThreshold.Value && ripper != null)
            {
                _ripTension = 0f;
                // Grabbers are let go before the host rip call.
                ReleaseGrabbers();
                Plugin.Instance.Network.TryCoopRipPartOnHost(ripper, _owner, TargetPart, worldPos, worldRot);
            }
        }
        else
        {
            _ripTension = Mathf.Max(0f, _ripTension - Time.deltaTime * 1.8f);
        }
    }

    /// <summary>Let go of the limb before it rips off. In multiplayer every grabber is released
    /// through the handle's PhotonView ID; in singleplayer only grabbers holding this handle are
    /// released, with view ID -1.</summary>
    internal void ReleaseGrabbers()
    {
        if (_staticGrab == null) return;

        bool multiplayer = SemiFunc.IsMultiplayer();
        int viewId = multiplayer && _photonView != null ? _photonView.ViewID : -1;
        // Iterating a snapshot keeps the loop independent of any change to playerGrabbing during
        // the releases.
        var grabbers = _staticGrab.playerGrabbing.ToArray();
        foreach (PhysGrabber pg in grabbers)
        {
            if (pg == null) continue;
            if (multiplayer || pg.grabbedStaticGrabObject == _staticGrab)
                pg.OverrideGrabRelease(viewId, 0.25f);
        }
    }
}
