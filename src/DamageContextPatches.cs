/*
 * Records, for the local player, what is hurting them while the game's hurt code runs. Harmony
 * prefixes fill the static DamageContextTracker fields, and the finalizers clear them when each
 * patched method ends, even if it throws. The values therefore hold only for code that runs inside
 * those calls. Hit fields come from HurtCollider.PlayerHurt or the remote HurtOtherRPC; fall
 * fields come from PlayerTumble.BreakImpact.
 */
using HarmonyLib;
using UnityEngine;

namespace RustyBots
{
    // Damage context. The base game never passes a world position through PlayerHealth.Hurt,
    // so we capture where the harm came from at its source. Conditional body-part severing then
    // consults this context instead of treating every hurt as torso-only.
    internal static class DamageContextTracker
    {
        /// <summary>
        /// Hit fields, which ClearHit resets together.
        /// </summary>
        public static bool HasWorldHit;
        public static Vector3 WorldHitPoint;
        public static bool IsPhysicsFromOtherPlayer;
        public static bool IsEnemyHit;
        /// <summary>
        /// Fall fields, which ClearFall resets together.
        /// </summary>
        public static bool InFallBreakImpact;
        public static float CapturedFallDistance;

        public static void ClearHit()
        {
            HasWorldHit = false;
            WorldHitPoint = Vector3.zero;
            IsPhysicsFromOtherPlayer = false;
            IsEnemyHit = false;
        }

        public static void ClearFall()
        {
            InFallBreakImpact = false;
            CapturedFallDistance = 0f;
        }
    }

    // Captures the raw hurting collider at the game source. This fires for enemy AND physgrab/player HurtColliders.
    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    internal static class HurtColliderPlayerHurtPatch
    {
        private static void Prefix(HurtCollider __instance, PlayerAvatar _player, out bool __state)
        {
            // __state keeps the enemy flag an enclosing patch (the Spinny bracket) had set.
            __state = DamageContextTracker.IsEnemyHit;
            // Only hurts aimed at the local player are recorded.
            if (!_player || !_player.isLocal) return;

            Collider collider = __instance.GetComponent<Collider>();
            // Without a collider, the point falls back to the HurtCollider's transform, but
            // HasWorldHit stays false.
            DamageContextTracker.HasWorldHit = collider != null;
            DamageContextTracker.WorldHitPoint = collider
                ? collider.bounds.center
                : __instance.transform.position;

            // A held item/cart/player-swing HurtCollider with a non-null playerCausingHurt that isn't us is PvP.
            DamageContextTracker.IsPhysicsFromOtherPlayer =
                __instance.playerCausingHurt != null && __instance.playerCausingHurt != _player;

            // Enemies populate enemyHost; physgrab weapons leave it null, and so keep the flag
            // a Spinny's Update set.
            DamageContextTracker.IsEnemyHit = __instance.enemyHost != null || __state;
        }

        /// <summary>
        /// Runs after PlayerHurt even when it throws, so the context of one hit never carries over
        /// into the next; only the enemy flag an enclosing patch had set is put back.
        /// </summary>
        private static void Finalizer(bool __state)
        {
            DamageContextTracker.ClearHit();
            DamageContextTracker.IsEnemyHit = __state;
        }
    }

    // Remote hurt RPC: use the transmitted hurt position when one is given. A negative enemy index means no enemy caused it.
    [HarmonyPatch(typeof(PlayerHealth), "HurtOtherRPC")]
    internal static class HurtOtherRpcContextPatch
    {
        private static void Prefix(PlayerHealth __instance, Vector3 hurtPosition, int enemyIndex)
        {
            if (!__instance || !__instance.playerAvatar || !__instance.playerAvatar.isLocal) return;
            // A zero position counts as no position, and the fields are left as they are.
            if (hurtPosition == Vector3.zero) return;

            DamageContextTracker.HasWorldHit = true;
            DamageContextTracker.WorldHitPoint = hurtPosition;
            // IsEnemyHit is not changed here; only a negative enemy index marks the hit as coming
            // from another player.
            DamageContextTracker.IsPhysicsFromOtherPlayer = enemyIndex < 0;
        }

        private static void Finalizer()
        {
            DamageContextTracker.ClearHit();
        }
    }

    // Bracket Spinny.Update so every HurtCollider it fires inside carries IsEnemyHit = true.
    [HarmonyPatch(typeof(EnemySpinny), "Update")]
    internal static class SpinnyDamageContextPatch
    {
        /// <summary>
        /// __state carries the previous flag from Prefix to Finalizer, so the outer value is
        /// restored when Update ends, even if it throws.
        /// </summary>
        private static void Prefix(out bool __state)
        {
            __state = DamageContextTracker.IsEnemyHit;
            DamageContextTracker.IsEnemyHit = true;
        }
        private static void Finalizer(bool __state)
        {
            DamageContextTracker.IsEnemyHit = __state;
        }
    }

    // Capture the fall distance while a tumble impact is able to hurt the local player.
    [HarmonyPatch(typeof(PlayerTumble), "BreakImpact")]
    internal static class PlayerTumbleBreakImpactPatch
    {
        private static void Prefix(PlayerTumble __instance)
        {
            if (!__instance || !__instance.playerAvatar || !__instance.playerAvatar.isLocal) return;
            // The fall distance is recorded only while impactHurtTimer is positive; either way,
            // the Finalizer clears the fall fields when BreakImpact ends.
            if (__instance.impactHurtTimer > 0f && PlayerController.instance && PlayerController.instance.CollisionController)
            {
                DamageContextTracker.InFallBreakImpact = true;
                DamageContextTracker.CapturedFallDistance = PlayerController.instance.CollisionController.fallDistance;
            }
        }

        private static void Finalizer()
        {
            DamageContextTracker.ClearFall();
        }
    }
}
