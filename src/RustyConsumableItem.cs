/*
 * Runs the three one-use consumables once they are switched on. Start works out each object's kind
 * from its item asset name, and Update sends an active toggle to the matching effect. The host
 * decides every outcome: Stainless Cleaner and the Repair Pod are handled directly in Update. Rust
 * Sandpaper goes through ExecuteSandpaperOnHost after TryFindSandpaperTarget picks a teammate's
 * limb, and a non-host holder sends one request for the host to check. Each attempt ends in
 * ConsumeOnHost, which broadcasts the effect and destroys the object 0.35 s later, or in
 * RejectOnHost, which switches the item off and leaves it usable.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace RustyBots;

public sealed class RustyConsumableItem : MonoBehaviour
{
    /// <summary>
    /// Serialized fallback only: Start replaces it whenever the item asset name is one of the three
    /// known names.
    /// </summary>
    [SerializeField]
    internal RustyItemKind Kind;

    [SerializeField]
    internal Sound SoundUse;

    [SerializeField]
    internal Sound SoundReject;

    /// <summary>
    /// Cached in Start; Update does nothing while the toggle, grab object or attributes component
    /// is missing.
    /// </summary>
    private ItemToggle _itemToggle;
    private ItemEquippable _itemEquippable;
    private ItemAttributes _itemAttributes;
    private PhysGrabObject _physGrabObject;
    private NotValuableObject _notValuable;
    private PhotonView _photonView;
    /// <summary>
    /// Negative means no destroy is pending; ConsumeOnHost sets it to 0.35 and Update counts it
    /// down.
    /// </summary>
    private float _consumeDestroyTimer = -1f;
    /// <summary>
    /// Becomes true on consumption or an accepted effect and is never reset, so Update,
    /// ExecuteSandpaperOnHost and ConsumeOnHost all stop acting on this object afterwards.
    /// </summary>
    private bool _used;

    // Local-only throttle: only the holder of a Rust Sandpaper sends the sanding RPC, and
    // the server validates again before applying it.
    private bool _sandpaperRequestSent;

    private void Start()
    {
        _itemToggle = GetComponent<ItemToggle>();
        _itemEquippable = GetComponent<ItemEquippable>();
        _itemAttributes = GetComponent<ItemAttributes>();
        // A null attributes component or item gives a null name, which falls to the default arm
        // and keeps the serialized Kind; the "Repair Station" item name maps to the RepairPod
        // kind.
        Kind = _itemAttributes?.item?.name switch
        {
            ShopItems.SandpaperAssetName => RustyItemKind.RustSandpaper,
            ShopItems.RepairPodAssetName => RustyItemKind.RepairPod,
            ShopItems.StainlessAssetName => RustyItemKind.StainlessCleaner,
            _ => Kind
        };
        _physGrabObject = GetComponent<PhysGrabObject>();
        _notValuable = GetComponent<NotValuableObject>();
        _photonView = GetComponent<PhotonView>();
        if (_notValuable)
        {
            // Surplus resources must not damage semibots or create value feedback on landing.
            _notValuable.hasHealth = false;
        }
    }

    private void Update()
    {
        // Only ConsumeOnHost sets the timer. While it is positive every other step is skipped, the
        // destroy fires on the frame it crosses zero, and _used then keeps the item idle.
        if (_consumeDestroyTimer > 0f)
        {
            _consumeDestroyTimer -= Time.deltaTime;
            if (_consumeDestroyTimer <= 0f && SemiFunc.IsMasterClientOrSingleplayer() && _physGrabObject)
            {
                _physGrabObject.DestroyPhysGrabObject();
            }
            return;
        }

        if (_used || !_itemToggle || !_physGrabObject || !_itemAttributes)
        {
            return;
        }

        // Shop devices are demonstration items. Every client/host removes any activation that can
        // survive a level transition, ensuring they never enter a run active.
        if (SemiFunc.RunIsShop() || RunManager.instance && RunManager.instance.levelIsShop)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer() && _itemToggle.toggleState)
            {
                _itemToggle.ToggleItem(false);
            }
            return;
        }

        // Standard R.E.P.O. equipment has no melee-use hook. For close team play, the sandpaper
        // follows normal item activation inside limb range. The actual equippable item is removed
        // after a successful consumption, exactly like vanilla one-use equipment.
        if (Kind == RustyItemKind.RustSandpaper && _physGrabObject.heldByLocalPlayer && Plugin.Instance != null)
        {
            // The hint is refreshed every frame the local player holds sandpaper, whether or not
            // it is switched on.
            var aimedUser = SemiFunc.PlayerAvatarLocal();
            if (aimedUser && TryFindSandpaperTarget(aimedUser, transform.position, out var aimedTarget, out var aimedPart))
            {
                var s = Plugin.Instance.Network.GetOrCreateState(aimedTarget.steamID);
                // Rust is shown with no decimals, so a value of 42.7 reads "Rust 43".
                Plugin.Instance.SetAimHint($"[E] Sand {aimedTarget.playerName}'s {PartInfo.DisplayName(aimedPart)} (Rust {s.Rust(aimedPart):0})");
            }
            else
            {
                Plugin.Instance.SetAimHint("Hold near a teammate's attached limb and press [E] to sand");
            }
        }

        if (!_itemToggle.toggleState)
        {
            // Switching the item off re-arms the throttle, so each activation sends at most one
            // request.
            _sandpaperRequestSent = false;
            return;
        }

        // The user is whoever switched the toggle on, looked up by Photon ID, not necessarily the
        // local player.
        var user = SemiFunc.PlayerAvatarGetFromPhotonID(_itemToggle.playerTogglePhotonID);
        if (Kind == RustyItemKind.RustSandpaper)
        {
            if (user && user.isLocal && !SemiFunc.IsMasterClientOrSingleplayer() && Plugin.Instance != null && !_sandpaperRequestSent)
            {
                _sandpaperRequestSent = true;
                PlayerAvatar selectedTarget = null;
                var selectedPart = Part.RightArm;
                // If no limb is found the outputs stay null and RightArm, and the request still
                // goes out with an empty steam ID.
                TryFindSandpaperTarget(user, transform.position, out selectedTarget, out selectedPart);
                Plugin.Instance.Network.SendSandpaperRequest(
                    _photonView ? _photonView.ViewID : 0,
                    selectedTarget ? selectedTarget.steamID : "",
                    selectedPart);
            }

            if (SemiFunc.IsMasterClientOrSingleplayer() && user && user.isLocal)
            {
                // The host has already validated any remote request; it owns the authoritative
                // state update and consumption, including hosted solo sessions.
                ExecuteSandpaperOnHost(user);
            }
            return;
        }
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !user || Plugin.Instance == null)
        {
            return;
        }

        if (Kind == RustyItemKind.StainlessCleaner)
        {
            if (user.deadSet || user.isDisabled)
            {
                // A dead or disabled user gets the reject effect and keeps the item.
                RejectOnHost();
                return;
            }
            Plugin.Instance.Network.ApplyStainlessOnHost(user);
            ConsumeOnHost($"{user.playerName} applied Stainless Cleaner (+{Plugin.Instance.ConfigData.StainlessUnits.Value:0} clean/reserve).");
        }
        else if (Kind == RustyItemKind.RepairPod)
        {
            // Counts the players within 6 units of the pod who needed repair. Zero means nothing
            // was restored, so the pod is rejected and kept instead of being spent.
            int repaired = Plugin.Instance.Network.ApplyFieldRepairPodOnHost(transform.position, 6f);
            if (repaired <= 0)
            {
                Plugin.Instance.Network.BroadcastNotice("All nearby semibots are already rust-free and intact!");
                RejectOnHost();
                return;
            }
            ConsumeOnHost("Semibot Repair Pod deployed: limbs restored and rust cleared!");
        }
    }

    /// <summary>
    /// Host-side sandpaper use. Update calls it without an explicit target for the host's own
    /// player, and it then searches for the best aimed limb; otherwise it takes a steam ID and part
    /// chosen by the caller. It acts only while the item is unused, switched on and outside the
    /// shop, and it ends by consuming or rejecting the item.
    /// </summary>
    internal void ExecuteSandpaperOnHost(PlayerAvatar user, string explicitTargetSteamId = null, Part? explicitPart = null)
    {
        if (_used || Kind != RustyItemKind.RustSandpaper || !SemiFunc.IsMasterClientOrSingleplayer() || Plugin.Instance == null || !_itemToggle || !_itemToggle.toggleState)
        {
            return;
        }

        // Prevent a stale or rebroadcast RPC from another environment, and ignore every usage
        // outside of a live run.
        if (SemiFunc.RunIsShop() || (RunManager.instance && RunManager.instance.levelIsShop))
        {
            return;
        }
        // A user who is not the current toggle holder is ignored with no reject effect; a null
        // user falls through to the holder.
        var holder = SemiFunc.PlayerAvatarGetFromPhotonID(_itemToggle.playerTogglePhotonID);
        if (user && user != holder)
        {
            return;
        }
        user = holder;
        if (!user || user.deadSet || user.isDisabled)
        {
            RejectOnHost();
            return;
        }

        PlayerAvatar target = null;
        var part = Part.RightArm;
        if (explicitPart.HasValue)
        {
            // The target is looked up by steam ID among all players; no match leaves it null,
            // which the check below rejects.
            target = GameDirector.instance?.PlayerList.FirstOrDefault(p => p && p.steamID == explicitTargetSteamId);
            part = explicitPart.Value;
        }
        else if (TryFindSandpaperTarget(user, transform.position, out var nearest, out var nearestPart))
        {
            target = nearest;
            part = nearestPart;
        }
        // Sanding yourself, or a dead or disabled teammate, is refused; the notice appears only
        // when the user is the host's own player.
        if (!target || target == user || target.deadSet || target.isDisabled)
        {
            if (user.isLocal)
            {
                Plugin.Instance.ShowLocalNotice("Rust Sandpaper must be applied to another player's attached limb!");
            }
            RejectOnHost();
            return;
        }
        var worldPos = Plugin.Instance.GetPartWorldPosition(target, part);
        // These limits, 3.6 from the user and 2.6 from the item, are wider than the 3.4 and 2.3
        // used when a limb is chosen, so a limb chosen in range still passes after small movement.
        // ApplySandpaperOnHost runs only when both distance checks pass, and a false result also
        // rejects.
        if (Vector3.Distance(user.transform.position, worldPos) > 3.6f
            || Vector3.Distance(transform.position, worldPos) > 2.6f
            || !Plugin.Instance.Network.ApplySandpaperOnHost(user, target, part, worldPos))
        {
            RejectOnHost();
            return;
        }
        ConsumeOnHost($"{user.playerName} sanded {target.playerName}'s {PartInfo.DisplayName(part)}!");
    }

    /// <summary>
    /// Picks another live teammate's attached limb that best matches the holder's aim. Players more
    /// than 3.4 from the user and limbs more than 2.3 from the item are skipped. The rest score
    /// item distance plus (1 minus the cosine off the aim ray) × 1.8, and the lowest wins. Example:
    /// a limb 1.0 away dead ahead scores 1.0, while one 0.5 away at 90° scores 0.5 + 1.8 = 2.3 and
    /// loses.
    /// </summary>
    internal static bool TryFindSandpaperTarget(PlayerAvatar user, Vector3 itemWorldPos, out PlayerAvatar bestTarget, out Part bestPart)
    {
        bestTarget = null;
        bestPart = Part.RightArm;
        if (!GameDirector.instance || Plugin.Instance == null)
        {
            return false;
        }

        var aim = user.localCamera ? user.localCamera.GetOverrideTransform() : user.transform;
        var rayOrigin = aim.position;
        var rayDir = aim.forward;
        // Aim targeting prefers the limb centered in the held item's view, while the held item
        // still has to be within normal contact range of that limb.
        var bestScore = float.MaxValue;
        foreach (var t in TestCompanion.WithLivePlayers(GameDirector.instance.PlayerList))
        {
            if (!t || t == user || t.deadSet || t.isDisabled || Vector3.Distance(user.transform.position, t.transform.position) > 3.4f)
            {
                continue;
            }
            var s = Plugin.Instance.Network.GetOrCreateState(t.steamID);
            foreach (var part in PartInfo.All)
            {
                if (s.Detached(part))
                {
                    continue;
                }
                var worldPos = Plugin.Instance.GetPartWorldPosition(t, part);
                var d = Vector3.Distance(itemWorldPos, worldPos);
                if (d > 2.3f)
                {
                    continue;
                }
                var toTarget = worldPos - rayOrigin;
                // Clamping makes any limb at or beyond 90° off the aim take the full 1.8 penalty.
                var cosine = Mathf.Clamp01(Vector3.Dot(rayDir, toTarget.normalized));
                var score = d + (1f - cosine) * 1.8f;
                if (score < bestScore)
                {
                    bestScore = score;
                    bestTarget = t;
                    bestPart = part;
                }
            }
        }
        return bestTarget != null;
    }

    /// <summary>
    /// Consumes exactly once, in this order: stat removal, toggle disabled, effect broadcast with
    /// the notice, local effect, then the 0.35 s destroy countdown in Update.
    /// </summary>
    private void ConsumeOnHost(string notice)
    {
        if (_used)
        {
            return;
        }
        _used = true;

        if (_itemAttributes && !string.IsNullOrEmpty(_itemAttributes.instanceName) && StatsManager.instance)
        {
            // Notify the game's standard stat accounting before removing the object.
            StatsManager.instance.ItemRemove(_itemAttributes.instanceName);
        }
        if (_itemToggle)
        {
            _itemToggle.ToggleDisable(true);
        }
        Plugin.Instance?.Network.BroadcastItemEffect(_photonView ? _photonView.ViewID : 0, transform.position, true, notice);
        PlayLocalEffect(true);
        _consumeDestroyTimer = 0.35f;
    }

    /// <summary>
    /// Leaves the item unused. It switches the item off so it can be activated again, hops a
    /// free-moving body upward with a slight spin, and broadcasts a failed effect with no notice.
    /// </summary>
    private void RejectOnHost()
    {
        if (_itemToggle)
        {
            _itemToggle.ToggleItem(false);
        }
        if (_physGrabObject && _physGrabObject.rb && !_physGrabObject.rb.isKinematic)
        {
            _physGrabObject.rb.AddForce(Vector3.up * 1.6f, ForceMode.Impulse);
            _physGrabObject.rb.AddTorque(-transform.right * 0.04f, ForceMode.Impulse);
        }
        Plugin.Instance?.Network.BroadcastItemEffect(_photonView ? _photonView.ViewID : 0, transform.position, false, "");
        PlayLocalEffect(false);
    }

    /// <summary>
    /// Plays feedback on this client. The accepted branch also marks the item used, so it locks the
    /// item on whichever client runs it.
    /// </summary>
    internal void PlayLocalEffect(bool accepted)
    {
        if (accepted)
        {
            _used = true;
            // Vanilla disposable items use DisableUI and remove the equippable component after
            // consumption. This guarantees players cannot activate equipment after one use.
            if (_itemAttributes)
            {
                _itemAttributes.DisableUI(true);
            }
            if (_itemEquippable)
            {
                Destroy(_itemEquippable);
            }
            SoundUse?.Play(transform.position);
            if (GameDirector.instance)
            {
                GameDirector.instance.CameraImpact.ShakeDistance(3.5f, 1f, 6f, transform.position, 0.15f);
            }
        }
        else
        {
            SoundReject?.Play(transform.position);
        }
    }
}
