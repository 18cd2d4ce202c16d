/*
 * Stand-in game's input lines for harm and rescue in the host game: hurt, truck, extract.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace StandIns
{
    public static class DamageLines
    {
        private static void Say(string line) => Console.Out.WriteLine(line);
        private static float Num(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        public static void RegisterInputLines()
        {
            InputLines.Register("hurt", Hurt, true);
            InputLines.Register("truck", _ => Carry(true), true);
            InputLines.Register("extract", _ => Carry(false), true);
        }

        // hurt <damage> enemy|player [x y]|fall <metres>|other: the hit point (x, y) is in the player's own frame.
        private static void Hurt(string rest)
        {
            string[] p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int damage = int.Parse(p[0], CultureInfo.InvariantCulture);
            string how = p.Length > 1 ? p[1].ToLowerInvariant() : "other";
            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            if (!local) { Say("[game] no local player"); Engine.Step(); return; }
            int before = local.playerHealth.health;
            Vector3 at = local.transform.TransformPoint(new Vector3(p.Length > 3 ? Num(p[2]) : 0.3f, p.Length > 3 ? Num(p[3]) : 1f, 0f));
            string result = "";
            switch (how)
            {
                case "enemy":
                    EnemySpinny enemy = UnityEngine.Object.FindObjectOfType<EnemySpinny>();
                    if (!enemy || !enemy.TryGetComponent(out HurtCollider claws)) { Say("[game] no enemy in this level"); Engine.Step(); return; }
                    // The enemy reaches the point for one frame (its own Update hurts what its collider touches), then one more frame.
                    Vector3 home = enemy.transform.position;
                    claws.playerDamage = damage;
                    enemy.transform.position = at;
                    Engine.Step();
                    enemy.transform.position = home;
                    Engine.Step();
                    break;
                case "player":
                    PlayerAvatar other = GameDirector.instance.PlayerList.FirstOrDefault(a => a && !a.isLocal)
                        ?? PlayerRig.Build("76561190000000002", "Teammate", false, local.transform.position - local.transform.forward * 2f, local.transform.rotation, 1, 2);
                    var held = new GameObject("Held Object", typeof(BoxCollider));
                    held.transform.position = at;
                    var swing = held.AddComponent<HurtCollider>();
                    swing.playerCausingHurt = other;
                    swing.playerDamage = damage;
                    result = $" by {other.playerName}'s held object";
                    if (swing.HurtTouching() == 0) result += " (missed)";
                    UnityEngine.Object.Destroy(held);
                    Engine.Step();
                    break;
                case "fall":
                    float metres = Num(p[2]);
                    local.tumble.ImpactLanding(metres, damage);
                    result = $" landing a {metres:0.#} m fall";
                    Engine.Step();
                    break;
                default:
                    local.playerHealth.Hurt(damage, true);
                    Engine.Step();
                    break;
            }
            Say($"[game] hurt {damage} ({how}){result}: health {before} -> {local.playerHealth.health}{(local.deadSet ? ", dead" : "")}");
        }

        // The team carries every valuable into the truck (the level's extraction done, so it opens), or into the
        // extraction point, which then clears its haul list.
        private static void Carry(bool truck)
        {
            LevelPoint truckPoint = UnityEngine.Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None).FirstOrDefault(l => l.Truck);
            ExtractionPoint extraction = UnityEngine.Object.FindObjectOfType<ExtractionPoint>();
            Transform spot = truck ? truckPoint?.transform : extraction?.transform;
            if (!spot || !RoundDirector.instance) { Say($"[game] no {(truck ? "truck" : "extraction point")} here"); Engine.Step(); return; }
            ValuableObject[] haul = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
            for (int i = 0; i < haul.Length; i++)
                haul[i].transform.position = spot.position + new Vector3((i % 3 - 1) * 0.4f, 0.5f, (i / 3 % 3 - 1) * 0.4f);
            Engine.Step();
            if (truck)
            {
                RoundDirector.instance.allExtractionPointsCompleted = true;
                Engine.Step();
                Say($"[game] truck {(TruckHealer.instance ? TruckHealer.instance.currentState.ToString().ToLowerInvariant() : "missing")}, {haul.Length} valuables carried in");
                return;
            }
            int n = RoundDirector.instance.dollarHaulList.Count;
            extraction.DestroyAllPhysObjectsInHaulList();
            RoundDirector.instance.allExtractionPointsCompleted = true;
            Engine.Step();
            Say($"[game] extraction point cleared its haul of {n} valuables");
        }
    }
}
