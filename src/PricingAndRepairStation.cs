/*
 * Places and operates a paid repair station in the shop, and overrides the prices of this add-on's
 * shop items on the host. ShopRepairStationBay keeps all its state in static fields. The host
 * picks a floor spot beside the extraction point or the cosmetic machine, builds the station there
 * and records a five-float pose that other clients receive and rebuild from. Tick must run every
 * frame in the shop: it builds the station, fades the flash light, shows the local prompt and
 * sends a repair request on Interact. ResetOnSceneLoad clears the static references between
 * scenes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RustyBots;

internal static class ShopRepairStationBay
{
    private static GameObject _stationObject;
    private static Vector3 _padWorldPos;
    private static Light _padLight;
    private static float _flashTimer;
    /// <summary>
    /// Unscaled time of the next allowed request, giving Interact a 0.8 s cooldown that ignores
    /// time scale.
    /// </summary>
    private static float _nextUseTime;
    /// <summary>
    /// Pose layout is [levelsCompleted, x, y, z, yaw in degrees]. _remotePose is the last pose
    /// received, and _currentPose is the one the current station was built from.
    /// </summary>
    private static float[] _remotePose;
    private static float[] _currentPose;

    /// <summary>
    /// Null when no station exists or the run is not in the shop.
    /// </summary>
    internal static float[] HostPose => _stationObject && RunManager.instance && SemiFunc.RunIsShop() ? _currentPose : null;
    internal static bool IsSpawned => _stationObject != null;
    internal static GameObject StationObject => _stationObject;
    internal static Vector3 PadPosition => _padWorldPos;

    /// <summary>
    /// Static fields outlive the scene, so clearing them lets the next shop build a fresh station
    /// instead of holding references to destroyed objects.
    /// </summary>
    internal static void ResetOnSceneLoad()
    {
        _stationObject = null;
        _padLight = null;
        _flashTimer = 0f;
        _nextUseTime = 0f;
        _currentPose = null;
        _remotePose = null;
    }

    /// <summary>
    /// Prefers the cost from Network.StationCost. When that gives null, or no plugin instance
    /// exists, RustMechanics computes the cost from the configured base and per-level values.
    /// </summary>
    internal static int CurrentCostK(RustConfig cfg)
    {
        var completed = RunManager.instance ? RunManager.instance.levelsCompleted : 0;
        // Normal play receives the host's authoritative value. The formula is only the
        // fallback before that packet arrives and in isolated tests.
        return Plugin.Instance?.Network.StationCost(completed)
               ?? RustMechanics.RepairStationCostK(completed, cfg.RepairStationBaseCostK.Value, cfg.RepairStationPerLevelCostK.Value);
    }

    /// <summary>
    /// Null counts as valid and means no pose. Otherwise exactly five finite numbers are required,
    /// so [2, 1, 0, 3, NaN] or a four-element array fails.
    /// </summary>
    internal static bool IsValidPose(float[] pose)
    {
        return pose is null || (pose.Length == 5
                                && pose.All(v => !float.IsNaN(v) && !float.IsInfinity(v)));
    }

    internal static void ReceivePose(float[] pose)
    {
        _remotePose = pose;
    }

    internal static void Tick(RustConfig cfg)
    {
        // Only the host owns authoritative game actions; all clients build visual replicas.
        if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated)
        {
            return;
        }

        if (!SemiFunc.RunIsShop())
        {
            return;
        }
        // The host retries every frame until TryBuildInShop produces a station, for example while
        // no anchor object exists yet.
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            if (!_stationObject)
            {
                TryBuildInShop();
            }
        }
        else
        {
            // Clients rebuild only when the pose belongs to the current level and differs from the
            // pose already built, so a repeated identical pose does not recreate the object every
            // frame.
            var p = _remotePose;
            if (p != null && p[0] == RunManager.instance.levelsCompleted
                && (_currentPose is null || !_currentPose.SequenceEqual(p)))
            {
                BuildStationInstance(new Vector3(p[1], p[2], p[3]), Quaternion.Euler(0, p[4], 0));
                // The received pose is kept as sent, since a yaw read back from the rotation may
                // differ from it in the last bits.
                _currentPose = p;
            }
        }

        if (!_stationObject || Plugin.Instance?.Network.StationPriceReady != true)
        {
            // Without a host-confirmed level value, suppress every station interaction.
            return;
        }
        // Over the 1.2 s flash the intensity stays at 6.5 for the first 0.2 s because of the
        // clamp, then falls linearly to 1.6 at zero; with 0.5 s left it is 4.05. The color returns
        // to the resting cyan once 0.05 s or less remain.
        if (_flashTimer > 0f && _padLight)
        {
            _flashTimer -= Time.deltaTime;
            _padLight.intensity = Mathf.Lerp(1.6f, 6.5f, Mathf.Clamp01(_flashTimer));
            _padLight.color = _flashTimer > 0.05f ? new Color(0.35f, 1f, 0.72f) : new Color(0.28f, 0.88f, 0.95f);
        }

        var local = SemiFunc.PlayerAvatarLocal();
        if (!local || local.deadSet || local.isDisabled || Plugin.Instance == null)
        {
            return;
        }
        if (Vector3.Distance(local.transform.position, _padWorldPos) <= 2.65f)
        {
            var cost = CurrentCostK(cfg);
            var teamMoney = SemiFunc.StatGetRunCurrency();
            Plugin.Instance.SetStationHint($"[E] Semibot Repair Station — ${cost}K (Team funds: ${teamMoney}K)");
            if (Time.unscaledTime >= _nextUseTime && SemiFunc.InputDown(InputKey.Interact))
            {
                _nextUseTime = Time.unscaledTime + 0.8f;
                Plugin.Instance.Network.RequestShopStationRepair();
            }
        }
    }

    /// <summary>
    /// Host-only placement at a given spot, returning whether a station now exists. The floor is
    /// searched from 1.5 above down 5 units, so a surface up to 3.5 below the given height replaces
    /// its y; with no hit the given height is kept.
    /// </summary>
    internal static bool SpawnAtPosition(Vector3 worldPos, Quaternion worldRot)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsShop())
        {
            return false;
        }
        if (Physics.Raycast(worldPos + Vector3.up * 1.5f, Vector3.down, out var hit, 5f, LayerMask.GetMask("Default")))
        {
            worldPos.y = hit.point.y;
        }
        BuildStationInstance(worldPos, worldRot);
        Plugin.Instance?.Network.BroadcastFullState();
        return _stationObject != null;
    }

    /// <summary>
    /// Starts the 1.2 s light flash that Tick fades out, plus a camera shake centered on the pad.
    /// </summary>
    internal static void TriggerRepairFlash()
    {
        _flashTimer = 1.2f;
        if (_stationObject && GameDirector.instance)
        {
            GameDirector.instance.CameraImpact.ShakeDistance(4.0f, 1.5f, 10f, _padWorldPos, 0.2f);
        }
    }

    /// <summary>
    /// Chooses the host's station spot from up to six anchors around the extraction point and the
    /// cosmetic machine. Each anchor needs a floor below it and a free sphere about 1.15 above that
    /// floor. From each remaining spot, sphere casts in four directions measure open space up to 4.
    /// The spot and direction with the most space win, and the station faces that direction.
    /// Example: an anchor open the full 4 ahead beats one whose widest direction hits a wall at
    /// 2.1.
    /// </summary>
    private static void TryBuildInShop()
    {
        var anchors = new List<Vector3>();
        if (ShopManager.instance && ShopManager.instance.extractionPoint)
        {
            var t = ShopManager.instance.extractionPoint;
            anchors.Add(t.position + t.forward * 3.2f);
            anchors.Add(t.position + t.right * 3.2f);
            anchors.Add(t.position - t.right * 3.2f);
        }
        if (CosmeticShopMachine.instance)
        {
            var t = CosmeticShopMachine.instance.transform;
            anchors.Add(t.position + t.forward * 2.5f);
            anchors.Add(t.position + t.right * 2.6f);
            anchors.Add(t.position - t.right * 2.6f);
        }
        if (anchors.Count == 0)
        {
            return;
        }
        var obstacleMask = LayerMask.GetMask("Default", "PhysGrabObjectHinge");
        var floorMask = LayerMask.GetMask("Default");
        var bestPos = anchors[0];
        var bestRot = Quaternion.identity;
        // Any accepted spot yields a clearance of at least 0, so -1 marks that no spot was
        // accepted.
        var bestScore = -1f;
        foreach (var candidate in anchors)
        {
            if (!Physics.Raycast(candidate + Vector3.up * 1.5f, Vector3.down, out var floor, 5f, floorMask))
            {
                continue;
            }
            var center = new Vector3(candidate.x, floor.point.y, candidate.z);
            if (Physics.CheckSphere(center + Vector3.up * 1.15f, 0.62f, obstacleMask))
            {
                continue;
            }
            for (var i = 0; i < 4; i++)
            {
                var direction = Quaternion.Euler(0f, i * 90f, 0f) * Vector3.forward;
                var clearance = Physics.SphereCast(center + Vector3.up * 1.1f, 0.45f, direction, out var wall, 4f, obstacleMask)
                    ? wall.distance
                    : 4f;
                if (clearance > bestScore)
                {
                    bestScore = clearance;
                    bestPos = center;
                    bestRot = Quaternion.LookRotation(direction, Vector3.up);
                }
            }
        }
        // If every anchor lacks a floor or is cramped, the first anchor remains the
        // fallback while still projecting the device onto the nearest floor.
        if (bestScore < 0f && Physics.Raycast(bestPos + Vector3.up * 1.5f, Vector3.down, out var fallbackFloor, 5f, floorMask))
        {
            bestPos.y = fallbackFloor.point.y;
        }
        BuildStationInstance(bestPos, bestRot);
        Plugin.Instance?.Network.BroadcastFullState();
    }

    private static void BuildStationInstance(Vector3 anchorPos, Quaternion anchorRot)
    {
        if (_stationObject)
        {
            UnityEngine.Object.Destroy(_stationObject);
        }
        // Recording levelsCompleted lets clients ignore a pose from a different level.
        _currentPose = new[]
        {
            (float)RunManager.instance.levelsCompleted,
            anchorPos.x, anchorPos.y, anchorPos.z,
            anchorRot.eulerAngles.y
        };

        _stationObject = new GameObject("RustyBots_ShopRepairStation");
        _stationObject.transform.SetPositionAndRotation(anchorPos, anchorRot);

        // Every client derives identical geometry from the same host-authoritative pose.
        var anchors = ModVisuals.AttachModel("repair_station", _stationObject.transform, true, 2.2f, out _);
        // When the model provides no "pad" or "light" anchor, fixed local offsets are used.
        var padLocal = anchors.TryGetValue("pad", out var pad) ? pad : new Vector3(0f, 0.10f, 0.08f);
        var lightLocal = anchors.TryGetValue("light", out var light) ? light : new Vector3(0f, 2.05f, 0.05f);
        // The pad's world position is the reference for the 2.65 prompt range and the flash's
        // camera shake.
        _padWorldPos = _stationObject.transform.TransformPoint(padLocal);

        var lightObj = new GameObject("RepairBayLight");
        lightObj.transform.SetParent(_stationObject.transform, false);
        lightObj.transform.localPosition = lightLocal;
        _padLight = lightObj.AddComponent<Light>();
        _padLight.type = LightType.Point;
        _padLight.color = new Color(0.28f, 0.88f, 0.95f);
        _padLight.range = 6.5f;
        _padLight.intensity = 1.6f;
        _padLight.shadows = LightShadows.None;

        Plugin.LogInfo($"Spawned Semibot Repair Station Bay at {_padWorldPos}.");
    }
}

/// <summary>Overrides R.E.P.O.'s random value for this mod's shop items.</summary>
[HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.GetValue))]
internal static class RustyShopItemPricePatch
{
    /// <summary>
    /// Runs after the game's GetValue. Only the host overrides, and only for the three named items;
    /// any other item keeps the value GetValue produced. The "Repair Station" item is priced at the
    /// current station cost.
    /// </summary>
    private static void Postfix(ItemAttributes __instance)
    {
        // Apply the configured price on the host and send the final value to the other clients.
        if (!__instance || !__instance.item || Plugin.Instance == null || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        var cfg = Plugin.Instance.ConfigData;
        var price = __instance.item.name switch
        {
            ShopItems.StainlessAssetName => cfg.StainlessShopPriceK.Value,
            ShopItems.SandpaperAssetName => cfg.SandpaperShopPriceK.Value,
            ShopItems.RepairPodAssetName => ShopRepairStationBay.CurrentCostK(cfg),
            _ => (int?)null
        };
        if (price == null)
        {
            return;
        }
        // Clamped to at least 1, so a configured price of 0 or less becomes 1.
        __instance.value = Math.Max(1, price.Value);
        // The value is pushed to other clients only in multiplayer and when the item has an
        // assigned Photon view, since ViewID 0 means none is assigned.
        if (GameManager.Multiplayer() && __instance.photonView && __instance.photonView.ViewID != 0)
        {
            __instance.photonView.RPC("GetValueRPC", RpcTarget.Others, __instance.value);
        }
    }
}
