/*
 * Jobs 5 and 6: enemy hits, other players' hits and heavy falls sever parts into priced valuables
 * under their own chances and cooldown; losing the head kills, and the revival head revives its
 * owner at extraction or in a ready truck with the head back and lost limbs still lost; a death by
 * the game keeps the game's own death head.
 */
using Xunit;

namespace RustyBots.Tests
{
    /// <summary>
    /// Drives a level run through typed input lines and checks the printed log and the avatar for
    /// severed parts, health and death. The session boots once per process and keeps its config and
    /// its level between tests. So each test begins with "level menu", "level run", and any test
    /// that raises a sever chance saves the old value and puts it back in a finally block.
    /// Successive severs are spaced with "frames 190" so that each one falls outside the previous
    /// sever's cooldown.
    /// </summary>
    public class DamageTests
    {
        /// <summary>
        /// Returns only what the game printed while these lines ran, because GameSession.Run clears
        /// the buffered output before and after.
        /// </summary>
        private static string Run(params string[] lines) => GameSession.Run(lines);
        /// <summary>
        /// Looked up on every access, so it follows the avatar of whichever level is currently
        /// loaded.
        /// </summary>
        private static PlayerAvatar Local => SemiFunc.PlayerAvatarLocal();

        [Fact]
        public void HitsAndFallsSeverTheStruckPartUnderTheirOwnChances()
        {
            Run("level menu", "level run");
            RustConfig c = Plugin.Instance.ConfigData;
            // Saved here so the finally block can restore all four values even when an assertion
            // fails part-way through.
            float monster = c.MonsterSeverChance.Value, physics = c.PhysicsHitSeverChance.Value, fall = c.FallSeverChance.Value, bonus = c.MonsterSeverRustBonus.Value;
            try
            {
                // With these chances, enemy hits and heavy falls always sever, player strikes
                // never do, and rust adds nothing to the chance, so each outcome depends only on
                // the kind of hit.
                c.MonsterSeverChance.Value = 1f; c.PhysicsHitSeverChance.Value = 0f; c.FallSeverChance.Value = 1f; c.MonsterSeverRustBonus.Value = 0f;
                // None of these sever: "other" damage is not a sever source, player strikes have
                // chance 0, and a 6 m fall is not heavy enough even at chance 1 (15 m is, further
                // down).
                string o = Run("hurt 10 other", "hurt 10 player", "hurt 10 fall 6");
                Assert.DoesNotContain("detached", o);
                // Health trace: 100 -> 90 (other) -> 80 (player) -> 70 (fall), so every hit still
                // dealt damage.
                Assert.Contains("health 80 -> 70", o);
                o = Run("hurt 20 enemy", "objects");
                Assert.Contains("Semibot's Right Arm detached (attack)", o);
                Assert.Contains("valuable \"Valuable Semibot Right Arm(Clone)\" $", o);
                // A second enemy hit straight after the first lands (50 -> 40) but severs nothing,
                // because the sever cooldown is still running. The same hit point later takes the
                // left leg.
                o = Run("hurt 10 enemy -0.3 0.3");
                Assert.DoesNotContain("detached", o);
                Assert.Contains("health 50 -> 40", o);
                Assert.Contains("Semibot's Left Leg detached (attack)", Run("frames 190", "hurt 10 enemy -0.3 0.3"));
                c.PhysicsHitSeverChance.Value = 1f;
                Assert.Contains("Semibot's Left Arm detached (physics strike)", Run("frames 190", "hurt 10 player"));
                // The fall reason carries the fall distance with one decimal.
                Assert.Contains("Semibot's Right Leg detached (heavy fall (15.0m))", Run("frames 190", "hurt 10 fall 15"));
                // A spinning enemy's hurt collider with no enemy host still hits as an enemy.
                Run("level menu", "level run");
                // With the host reference cleared, the hit is still classed as an attack and
                // severs under the monster chance.
                UnityEngine.Object.FindObjectOfType<EnemySpinny>().GetComponent<HurtCollider>().enemyHost = null;
                Assert.Contains("Semibot's Right Arm detached (attack)", Run("frames 190", "hurt 10 enemy"));
            }
            finally
            {
                c.MonsterSeverChance.Value = monster; c.PhysicsHitSeverChance.Value = physics; c.FallSeverChance.Value = fall; c.MonsterSeverRustBonus.Value = bonus;
            }
        }

        [Fact]
        public void HeadLossKillsAndTheRevivalHeadBringsThePlayerBack()
        {
            Run("level menu", "level run");
            string o = Run("/rb sever arms", "/rb sever head", "objects", "avatar");
            Assert.Contains("Suppressed vanilla PlayerDeathHead for Semibot", o);
            // Losing the head suppresses the game's own death head and spawns a priced head
            // valuable in its place.
            Assert.Contains("valuable \"Valuable Semibot Head(Clone)\"", o);
            Assert.Contains("deadSet True", o);
            Assert.False(Local.playerDeathHead.triggered);
            // Each pass checks that extraction, and then a truck, revive the player with the head
            // mesh back while the arms severed earlier stay off.
            foreach (string rescue in new[] { "extract", "truck" })
            {
                if (rescue == "truck") Run("/rb sever head");
                o = Run(rescue, "frames 180", "avatar");
                Assert.Contains("deadSet False", o);
                Assert.Contains("mesh mesh_head_top on", o);
                Assert.Contains("mesh mesh_arm_l off", o);
            }
            RustConfig c = Plugin.Instance.ConfigData;
            float monster = c.MonsterSeverChance.Value;
            c.MonsterSeverChance.Value = 1f;
            // The legs are severed first so that the enemy hit can only take the head, and that
            // sever kills the player.
            try { o = Run("/rb sever legs", "frames 190", "hurt 45 enemy"); }
            finally { c.MonsterSeverChance.Value = monster; }
            Assert.Contains("Semibot's Head detached (attack)", o);
            Assert.True(Local.deadSet);
        }

        [Fact]
        public void GameDeathKeepsItsOwnHeadAndTheTruckWaitsTwoSeconds()
        {
            Run("level menu", "level run");
            // Damage of type "other" is not a sever, so the game's own death runs and its death
            // head triggers with no mod head.
            string o = Run("hurt 100 other", "objects");
            Assert.DoesNotContain("Suppressed", o);
            Assert.DoesNotContain("Semibot Head", o);
            Assert.True(Local.playerDeathHead.triggered);
            // A truck does not revive a player killed this way.
            Assert.Contains("deadSet True", Run("truck", "frames 180", "avatar"));
            Run("level menu", "level run", "/rb sever head");
            // After a head sever the truck revives only once enough frames have passed: 100 frames
            // is too few and 130 is enough.
            Assert.Contains("deadSet True", Run("truck", "frames 100", "avatar"));
            Assert.Contains("deadSet False", Run("frames 30", "avatar"));
        }
    }
}
