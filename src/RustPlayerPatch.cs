/*
 * Harmony patches that hook the rust add-on into the game's damage, death, revive, extraction,
 * movement, grabbing, saving and room-join code. Every patch reads or changes the per-player rust
 * state that Plugin.Instance.Network keeps by Steam ID through GetOrCreateState. Hurt is wrapped
 * so the health actually lost can be reported, along with the context DamageContextTracker
 * recorded for that hit. A detached head changes how the vanilla death head, revival and
 * extraction behave, while leg and arm rust scale walking speed and grab strength on every physics
 * step. Save, load, delete and reset calls are mirrored onto the sidecar state, and a player who
 * joins late is sent the full state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RustyBots;

[HarmonyPatch(typeof(PlayerHealth), "Hurt")]
internal static class PlayerHealthHurtPatch
{
    /// <summary>
    /// Records health before Hurt runs, so the Postfix can measure what the call really took.
    /// </summary>
    private static void Prefix(PlayerHealth __instance, out int __state)
    {
        __state = __instance ? __instance.health : 0;
    }

    private static void Postfix(PlayerHealth __instance, int enemyIndex, bool hurtByHeal, int __state)
    {
        if (Plugin.Instance == null || !__instance || !__instance.playerAvatar)
        {
            return;
        }
        if (hurtByHeal || Plugin.Instance.Network.SuppressHurtSeverCheck)
        {
            return;
        }

        // For example, 100 before and 75 after gives 25. If Hurt changed nothing, the result is 0
        // or less and nothing is reported.
        var damage = __state - __instance.health;
        if (damage <= 0)
        {
            return;
        }

        var avatar = __instance.playerAvatar;
        if (string.IsNullOrEmpty(avatar.steamID))
        {
            return;
        }

        // A fall counts only inside a fall-break impact of more than 0.5. A captured distance of
        // 0.4 is treated as no fall at all.
        var fallImpact = DamageContextTracker.InFallBreakImpact && DamageContextTracker.CapturedFallDistance > 0.5f;
        // Health lost with no enemy index, no enemy hit, no push from another player's physics and
        // no qualifying fall is never reported.
        if (!fallImpact && enemyIndex < 0 && !DamageContextTracker.IsEnemyHit && !DamageContextTracker.IsPhysicsFromOtherPlayer)
        {
            return;
        }

        var fallDistance = fallImpact ? DamageContextTracker.CapturedFallDistance : 0f;
        var havePoint = false;
        Vector3 hitPointLocal = Vector3.zero;
        // The tracked world hit point is preferred. Failing that, the enemy's position lifted 0.6
        // units stands in for it. Either point is turned into avatar-local space, so it is
        // relative to the avatar's position and facing.
        if (DamageContextTracker.HasWorldHit)
        {
            havePoint = true;
            hitPointLocal = avatar.transform.InverseTransformPoint(DamageContextTracker.WorldHitPoint);
        }
        else if (enemyIndex >= 0)
        {
            var enemy = SemiFunc.EnemyGetFromIndex(enemyIndex);
            if (enemy)
            {
                havePoint = true;
                hitPointLocal = avatar.transform.InverseTransformPoint(enemy.transform.position + Vector3.up * 0.6f);
            }
        }

        // When havePoint is false, hitPointLocal stays at zero and the flag marks it as unset.
        Plugin.Instance.Network.SendDamageReport(
            avatar.steamID,
            damage,
            fallImpact,
            fallDistance,
            havePoint,
            hitPointLocal,
            DamageContextTracker.IsPhysicsFromOtherPlayer);
    }
}

[HarmonyPatch(typeof(PlayerDeathHead), "Trigger")]
internal static class SuppressDuplicateDeathHeadPatch
{
    /// <summary>
    /// Returning false skips the vanilla Trigger, and that happens only when the owner's head is
    /// detached. Any missing avatar or Steam ID lets vanilla run.
    /// </summary>
    private static bool Prefix(PlayerDeathHead __instance)
    {
        if (Plugin.Instance == null || !__instance || !__instance.playerAvatar)
        {
            return true;
        }

        var steamId = __instance.playerAvatar.steamID;
        if (string.IsNullOrEmpty(steamId))
        {
            return true;
        }

        var state = Plugin.Instance.Network.GetOrCreateState(steamId);
        if (!state.Detached(Part.Head))
        {
            return true;
        }

        // Only the master, or a single-player game, turns off colliders. The local player loses
        // its controller collider, and other players lose their avatar collision collider.
        if (!GameManager.Multiplayer() || PhotonNetwork.IsMasterClient)
        {
            if (__instance.playerAvatar.isLocal && PlayerController.instance && PlayerController.instance.col)
            {
                PlayerController.instance.col.enabled = false;
            }
            else if (__instance.playerAvatar.playerAvatarCollision && __instance.playerAvatar.playerAvatarCollision.Collider)
            {
                __instance.playerAvatar.playerAvatarCollision.Collider.enabled = false;
            }

            if (__instance.playerAvatar.tumble && __instance.playerAvatar.tumble.colliders != null)
            {
                foreach (var collider in __instance.playerAvatar.tumble.colliders)
                {
                    if (collider)
                    {
                        collider.enabled = false;
                    }
                }
            }
        }

        // This flag is cleared on every client that gets here, not only on the master.
        __instance.triggered = false;

        // Only the master, or a single-player game, deactivates the vanilla head's grab object,
        // after 0.1.
        if (__instance.physGrabObject && SemiFunc.IsMasterClientOrSingleplayer())
        {
            __instance.physGrabObject.OverrideDeactivate(0.1f);
        }

        Plugin.LogInfo($"Suppressed vanilla PlayerDeathHead for {__instance.playerAvatar.playerName} (head severed as valuable).");
        return false;
    }
}

[HarmonyPatch(typeof(PlayerAvatar), "ReviveRPC")]
internal static class PlayerAvatarRevivePatch
{
    /// <summary>
    /// __state holds whether the avatar was dead before the RPC. The Postfix compares it with
    /// deadSet afterwards to tell whether a revival took place.
    /// </summary>
    private static void Prefix(PlayerAvatar __instance, out bool __state)
    {
        __state = __instance.deadSet;
        if (!__state || Plugin.Instance == null || !__instance.playerDeathHead || !__instance.playerDeathHead.physGrabObject)
        {
            return;
        }

        var state = Plugin.Instance.Network.GetOrCreateState(__instance.steamID);
        if (!state.Detached(Part.Head))
        {
            return;
        }

        // Place the returning head where the severed head currently is, or at the player's feet otherwise.
        var revivalHead = Object.FindObjectsByType<DetachedBodyPartBehaviour>(
            FindObjectsSortMode.None).FirstOrDefault(head => head.IsRevivalHead && head.OwnerSteamId == __instance.steamID);
        // If this owner's revival head exists, the vanilla head's centre point moves to that
        // head's centre point.
        if (revivalHead && revivalHead.TryGetComponent<PhysGrabObject>(out var revivalHeadGrab))
        {
            __instance.playerDeathHead.physGrabObject.centerPoint = revivalHeadGrab.centerPoint;
            return;
        }

        __instance.playerDeathHead.physGrabObject.centerPoint = __instance.transform.position + Vector3.up * 0.25f;
    }

    private static void Postfix(PlayerAvatar __instance, bool __state)
    {
        // Only act when this call actually performed a revival (it was dead and is no longer).
        if (!__state || Plugin.Instance == null || !__instance || __instance.deadSet || string.IsNullOrEmpty(__instance.steamID))
        {
            return;
        }

        var state = Plugin.Instance.Network.GetOrCreateState(__instance.steamID);
        // A full broadcast is sent only when RestoreHeadOnRevive returns true, and only by the
        // master or in single player. The target here is -1, whereas LateJoinerSyncPatch passes
        // the joining actor's number.
        if (state.RestoreHeadOnRevive())
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                Plugin.Instance.Network.BroadcastFullState(-1);
            }
        }
    }
}

[HarmonyPatch(typeof(ExtractionPoint), "DestroyAllPhysObjectsInHaulList")]
internal static class SeveredHeadExtractionPatch
{
    private static void Prefix()
    {
        if (Plugin.Instance == null || !SemiFunc.IsMasterClientOrSingleplayer() || !RoundDirector.instance)
        {
            return;
        }

        // A severed-head haul item destroyed at extraction counts as a revival of its owner.
        foreach (var haul in RoundDirector.instance.dollarHaulList.ToArray())
        {
            if (haul && haul.TryGetComponent<DetachedBodyPartBehaviour>(out var behaviour))
            {
                behaviour.TryReviveOwner(false);
            }
        }
    }
}

[HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
internal static class PlayerControllerLegRustPatch
{
    // Every read of the walk, sprint or crouch speed is followed by a call that scales it.
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var moveSpeed = AccessTools.Field(typeof(PlayerController), "MoveSpeed");
        var sprintSpeed = AccessTools.Field(typeof(PlayerController), "SprintSpeed");
        var crouchSpeed = AccessTools.Field(typeof(PlayerController), "CrouchSpeed");
        var scaleMethod = AccessTools.Method(typeof(PlayerControllerLegRustPatch), nameof(ScaleMovementSpeed));
        var matches = 0;

        foreach (var instruction in instructions)
        {
            // The original load goes out first, so the speed value is on the stack. Ldarg_0 then
            // pushes the controller, and the call takes both and leaves the scaled speed in place
            // of the original.
            yield return instruction;
            if (instruction.opcode != OpCodes.Ldfld)
            {
                continue;
            }

            if (object.Equals(instruction.operand, moveSpeed)
                || object.Equals(instruction.operand, sprintSpeed)
                || object.Equals(instruction.operand, crouchSpeed))
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, scaleMethod);
                matches++;
            }
        }

        // When nothing matches, the method body goes out unchanged and movement stays unscaled.
        if (matches == 0)
        {
            Plugin.LogWarning("No movement speed reads found in PlayerController.FixedUpdate.");
        }
    }

    private static float ScaleMovementSpeed(float speed, PlayerController controller)
    {
        if (Plugin.Instance == null || !controller.playerAvatarScript)
        {
            return speed;
        }

        var avatar = controller.playerAvatarScript;
        // Dead or disabled avatars, and those without a Steam ID, keep their normal speed.
        if (avatar.deadSet || avatar.isDisabled || string.IsNullOrEmpty(avatar.steamID))
        {
            return speed;
        }

        var state = Plugin.Instance.Network.GetOrCreateState(avatar.steamID);
        var penaltyMul = RustMechanics.LegSpeedMultiplier(state, Plugin.Instance.Network.LegPenalty);

        // Each missing leg cripples the drive further.
        var legScale = state.AttachedLegCount switch
        {
            2 => 1f,
            1 => 0.12f,
            _ => 0.04f
        };

        // For example, a speed of 5 with a penalty of 0.8 and one leg gives 5 × 0.8 × 0.12 = 0.48.
        // Any leg count other than 1 or 2 uses 0.04.
        return speed * penaltyMul * legScale;
    }
}

[HarmonyPatch(typeof(PhysGrabber), "FixedUpdate")]
internal static class PhysGrabberArmRustPatch
{
    /// <summary>
    /// Runs after every vanilla physics step and overwrites grabStrength each time, so the rusted
    /// value replaces whatever vanilla set.
    /// </summary>
    private static void Postfix(PhysGrabber __instance)
    {
        if (Plugin.Instance == null || !__instance || !__instance.playerAvatar || SemiFunc.MenuLevel())
        {
            return;
        }

        var steamId = __instance.playerAvatar.steamID;
        if (string.IsNullOrEmpty(steamId) || !StatsManager.instance)
        {
            return;
        }

        var strengthUpgrades = StatsManager.instance.playerUpgradeStrength.GetValueOrDefault(steamId, 0);
        // Each strength upgrade adds 0.2, so three upgrades give 1.6. A player with no entry gets
        // 1.
        var maxStrength = 1f + strengthUpgrades * 0.2f;

        var state = Plugin.Instance.Network.GetOrCreateState(steamId);
        var armMul = RustMechanics.ArmGrabMultiplier(state, Plugin.Instance.Network.ArmPenalty);

        // The floor keeps some grip. For example, 1.6 × 0.05 = 0.08 is raised to 0.15.
        __instance.grabStrength = Mathf.Max(0.15f, maxStrength * armMul);
    }
}

[HarmonyPatch(typeof(StatsManager), "SaveGame")]
internal static class StatsManagerSavePatch
{
    /// <summary>
    /// Returning false skips the vanilla save for files RustyTestLab owns. Harmony still runs the
    /// Postfix in that case, which is why it repeats the check.
    /// </summary>
    private static bool Prefix(string fileName)
    {
        return !RustyTestLab.OwnsSave(fileName);
    }

    private static void Postfix(string fileName)
    {
        if (!RustyTestLab.OwnsSave(fileName))
        {
            Plugin.Instance?.Network.SaveSidecarForRun(fileName);
        }
    }
}

[HarmonyPatch(typeof(StatsManager), "LoadGame")]
internal static class StatsManagerLoadPatch
{
    private static void Postfix(string fileName)
    {
        // The sidecar is loaded after every vanilla load, whoever owns the file.
        Plugin.Instance?.Network.LoadSidecarForRun(fileName);
    }
}

[HarmonyPatch(typeof(StatsManager), "SaveFileDelete")]
internal static class StatsManagerDeletePatch
{
    private static void Postfix(string saveFileName)
    {
        Plugin.Instance?.Network.DeleteSidecarForRun(saveFileName);
    }
}

[HarmonyPatch(typeof(StatsManager), "ResetAllStats")]
internal static class StatsManagerResetPatch
{
    private static void Postfix()
    {
        // Fires after the vanilla stats reset, so run state is cleared together with the game's
        // own stats.
        Plugin.Instance?.Network.ResetAllRunState(true);
    }
}

[HarmonyPatch(typeof(NetworkManager), "OnPlayerEnteredRoom")]
internal static class LateJoinerSyncPatch
{
    private static void Postfix(Photon.Realtime.Player newPlayer)
    {
        // Only the master sends, and the full state goes to the new player's actor number.
        if (Plugin.Instance != null && SemiFunc.IsMasterClient() && newPlayer != null)
        {
            Plugin.Instance.Network.BroadcastFullState(newPlayer.ActorNumber);
        }
    }
}
