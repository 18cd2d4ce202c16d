/*
 * Jobs 12 and 13: the co-op limb rip in a room and against Local P2; the host's snapshots, checks
 * of guest requests, notices, prices and late joiners; a guest applying the host's state and rules;
 * and pulls and messages that must change nothing.
 */
using System.Text.RegularExpressions;
using StandIns;
using Xunit;

namespace RustyBots.Tests
{
    /// <summary>
    /// Runs a host and a guest over the simulated Photon room, whose "event" lines name the
    /// sender's actor number first (1 is the master) and then an event code. Room tests leave the
    /// room in finally blocks and restore the sever chance they raise. As host, the tests check the
    /// snapshots sent on joins, changes and sync requests, which guest requests take effect, and
    /// the price and feedback messages. As guest, they check that only the master's snapshots,
    /// notices and damage are applied, and that the guest's own damage, sandpaper use and station
    /// repair go to the master as requests. The last test checks that malformed or unallowed
    /// messages change nothing.
    /// </summary>
    public class NetworkTests
    {
        const string Me = "76561190000000001", Alice = "76561190000000002";
        /// <summary>
        /// One more piece than matches: "a x b x" split on "x" gives 3 pieces, so 2.
        /// </summary>
        static int Count(string text, string part) => text.Split(part).Length - 1;
        /// <summary>
        /// The first capture group of the first match, or an empty string when there is none.
        /// </summary>
        static string Id(string text, string pattern) => Regex.Match(text, pattern).Groups[1].Value;
        /// <summary>
        /// A code 182 request from actor 2 (Alice) carrying its arguments as a JSON array.
        /// </summary>
        static string Req(params string[] args) => "event 2 182 " + PhotonRoom.ToJson(args);
        /// <summary>
        /// A code 181 snapshot from actor 1 for the local player, with rust 80 on both legs and the
        /// right-arm detached flag given by the caller. Arrays follow the part order the HUD shows:
        /// index 1 is the right arm, 2 and 3 the legs. The rules carry the leg penalty, station
        /// base 7 and step 3, and an optional station pose appended as extra JSON.
        /// </summary>
        static string Snapshot(string detachedRightArm, string legPenalty, string pose = "") => "event 1 181 " + PhotonRoom.ToJson(
            $"{{\"Version\":1,\"Players\":[{{\"SteamId\":\"{Me}\",\"Snapshot\":{{\"Version\":1,\"Rust\":[0,0,80,80,0],\"PartCleaner\":[0,0,0,0,0]," +
            $"\"Detached\":[false,{detachedRightArm},false,false,false],\"WholeBodyCleaner\":0}}}}],\"Rules\":{{\"LegPenalty\":{legPenalty},\"ArmPenalty\":0.8," +
            $"\"StationBase\":7,\"StationStep\":3}}{pose}}}");

        [Fact]
        public void CoopPullRipsLimbOnceInRoomAndAgainstLocalP2()
        {
            GameSession.Run("level menu");
            int shock = Plugin.Instance.ConfigData.CoopRipShockDamage.Value;
            try
            {
                string o = GameSession.Run("level menu", "host", "level run", $"join 2 {Alice} Alice", "frames 5", "objects");
                // Ten grab handles once both players are in the level.
                Assert.Equal(10, Count(o, "[objects] handle "));
                // Held with a short pull, the limb stays on.
                Assert.DoesNotContain("detached", GameSession.Run("grab Alice Semibot rightleg 0.1", "frames 300"));
                o = GameSession.Run("grab Alice Semibot rightarm 1.6", "frames 90", "avatar", "objects");
                Assert.Contains("Semibot's Right Arm detached (ripped off by Alice)", o);
                // The escaped quotes are there because the snapshot JSON is printed inside another
                // JSON string.
                Assert.Contains("\\\"Detached\\\":[false,true,false,false,false]", o);
                Assert.Contains("[objects] valuable \"Valuable Semibot Right Arm", o);
                // The rip deals the configured shock damage, so health reads 100 minus the shock.
                Assert.Contains($"health {100 - shock},", o);
                Assert.Contains("mesh mesh_arm_r off", o);
                // Inside the sever cooldown the pull is let go and nothing comes off; after it, the same pull rips.
                o = GameSession.Run("grab Alice Semibot leftarm 1.6", "frames 90", "avatar");
                Assert.DoesNotContain("detached", o);
                Assert.Contains("mesh mesh_arm_l on", o);
                Assert.Contains("Left Arm detached (ripped off by Alice)", GameSession.Run("frames 120", "grab Alice Semibot leftarm 1.6", "frames 90"));
            }
            finally { PhotonRoom.Leave(); }

            try
            {
                GameSession.Run("level menu");
                Assert.True(RustyTestLab.Start());
                GameSession.Run("frames 30");
                // Outside a room the rip against Local P2 works the same, deals the same shock,
                // and sends no Photon traffic.
                Assert.True(TestCompanion.Spawn(SemiFunc.PlayerAvatarLocal()));
                string o = GameSession.Run("frames 5", "grab Semibot Local P2 rightarm 1.6", "frames 90", "objects");
                Assert.Contains("Local P2's Right Arm detached (ripped off by Semibot)", o);
                Assert.Contains("[objects] valuable \"Valuable Semibot Right Arm", o);
                Assert.Equal(100 - shock, TestCompanion.Health);
                Assert.DoesNotContain("[photon]", o);
            }
            finally { RustyTestLab.Exit(); GameSession.Run("level menu"); }
        }

        [Fact]
        public void HostSyncsAndChecksRequestsGuestAppliesHostState()
        {
            GameSession.Run("level menu");
            var cfg = Plugin.Instance.ConfigData;
            float chance = cfg.MonsterSeverChance.Value;
            try
            {
                // Host: late joiner, change broadcast, req_sync, guest requests, price RPC.
                string o = GameSession.Run("level menu", "host", "level run", $"join 2 {Alice} Alice");
                // Alice's avatar view ID is needed below to make her the holder of the sandpaper.
                string aliceView = Id(o, @"avatar view (\d+)");
                Assert.Contains("[photon] -> [2] 181 ", o);
                Assert.Contains("[photon] -> All 181 ", GameSession.Run("/rb rust 20"));
                // A sync request is answered to the requester alone, not broadcast to all.
                o = GameSession.Run(Req("req_sync"));
                Assert.Contains("[photon] -> [2] 181 ", o);
                Assert.DoesNotContain("-> All 181", o);
                cfg.MonsterSeverChance.Value = 1f;
                // At chance 1 a guest's damage report naming another player is ignored, while the
                // same report naming Alice herself severs.
                Assert.DoesNotContain("detached", GameSession.Run(Req("dmg", Me, "50", "0", "0", "1", "0.3", "0.9", "0")));
                Assert.Contains("Alice's Right Arm detached (attack)", GameSession.Run(Req("dmg", Alice, "50", "0", "0", "1", "0.3", "0.9", "0")));
                o = GameSession.Run("/rb spawn sandpaper");
                // Spawning an item sends its price to the other clients.
                Assert.Contains($"[photon] -> Others GetValueRPC [{cfg.SandpaperShopPriceK.Value}]", o);
                string paper = Id(o, @"Instantiate \[""Items/Item RustyBots Sandpaper"",(\d+)");
                // Alice takes the sandpaper, then asks to sand the local player's part at index 1.
                // The host applies it and tells everyone with code 184, starting with the item's
                // view.
                o = GameSession.Run($"event 2 {paper}.ToggleItem [true,{aliceView}]", Req("sandpaper", paper, Me, "1"), "frames 5");
                Assert.Contains("Alice sanded Semibot's Right Arm", o);
                Assert.Contains($"[photon] -> All 184 [{paper},", o);
                // A guest's station request is honoured on the host once money, rust and position
                // allow it, and code 185 tells all clients.
                o = GameSession.Run("level shop", "console rb cash 50", "/rb rust 20", "goto RustyBots_ShopRepairStation", $"join 2 {Alice} Alice", Req("shop_repair"));
                Assert.Contains("Semibot Repair Station complete", o);
                Assert.Contains("[photon] -> All 185 null", o);
                PhotonRoom.Leave();

                // Guest: host snapshots and rules, rejection, notices, maintenance damage, feedback, requests to the master.
                o = GameSession.Run("level menu", "level run", "/rb spawn sandpaper", "guest 1");
                paper = UnityEngine.Object.FindObjectOfType<RustyConsumableItem>().GetComponent<Photon.Pun.PhotonView>().ViewID.ToString();
                // A leg penalty of 0.8 with rusted legs slows the guest below 3.00; a snapshot
                // with penalty 0 gives the full speed back.
                o = GameSession.Run(Snapshot("true", "0.8"), "frames 3", "avatar", "hud");
                Assert.Contains("RA OFF / LL 80  RL 80", o);
                string slowed = Id(o, @"speed ([\d.]+),");
                Assert.NotEqual("3.00", slowed);
                Assert.Contains("speed 3.00,", GameSession.Run(Snapshot("true", "0"), "frames 3", "avatar"));
                // A corrupt snapshot is logged and rejected, and the previous state stays shown.
                o = GameSession.Run("event 1 181 \"not json\"", "frames 3", "hud");
                Assert.Contains("[Error  : RustyBots] Rejected corrupt RustyBots snapshot", o);
                Assert.Contains("RA OFF / LL 80  RL 80", o);
                // Notices are shown only when the master sends them.
                o = GameSession.Run("event 1 183 \"Hello from the host\"", "event 2 183 \"Not the master\"", "hud");
                Assert.Contains("[Notice] Hello from the host", o);
                Assert.DoesNotContain("Not the master", o);
                o = GameSession.Run($"event 1 186 [\"{Me}\",10,0.0,1.0,0.0]", "avatar", $"event 1 186 [\"{Alice}\",10,0.0,1.0,0.0]", $"event 2 186 [\"{Me}\",10,0.0,1.0,0.0]", "avatar");
                // Only the master's message naming this player applies its 10 damage, so both
                // avatar prints show 90.
                Assert.Equal(2, Count(o, "health 90,"));
                o = GameSession.Run("hurt 30 enemy", "use Rust Sandpaper", "frames 3");
                // As guest, the local damage and sandpaper use are sent to the master as requests
                // rather than applied.
                Assert.Contains($"[photon] -> MasterClient 182 [\"dmg\",\"{Me}\",\"30\"", o);
                Assert.Contains("[photon] -> MasterClient 182 [\"sandpaper\",", o);
                GameSession.Run($"event 1 184 [{paper},{{\"x\":0.0,\"y\":1.0,\"z\":1.0}},true]");
                Assert.True(GameDirector.instance.CameraImpact.strength > 0f);

                int levels = RunManager.instance.levelsCompleted;
                // The station pose carries the completed-level count, so the guest spawns the bay
                // just once, asks for a sync, shows the price from the host's rules, and sends its
                // repair to the master.
                o = GameSession.Run("level menu", "level shop", Snapshot("false", "0.8", $",\"ShopStationPose\":[{levels},3.0,0.0,5.0,33.3]"), "goto 3 0 4", "frames 3", "hud", "key E");
                Assert.Equal(1, Count(o, "Spawned Semibot Repair Station Bay"));
                Assert.Contains("[photon] -> MasterClient 182 [\"req_sync\"]", o);
                Assert.Contains($"Semibot Repair Station — ${RustMechanics.RepairStationCostK(levels, 7, 3)}K", o);
                Assert.Contains("[photon] -> MasterClient 182 [\"shop_repair\"]", o);
                // The master's code 185 gives the guest the repair's camera shake.
                GameSession.Run("frames 60", "event 1 185");
                Assert.True(GameDirector.instance.CameraImpact.strength > 0f);
            }
            finally { cfg.MonsterSeverChance.Value = chance; PhotonRoom.Leave(); GameSession.Run("level menu"); }
        }

        [Fact]
        public void OwnOrOutOfReachPullsAndMalformedMessagesChangeNothing()
        {
            GameSession.Run("level menu");
            var cfg = Plugin.Instance.ConfigData;
            float chance = cfg.MonsterSeverChance.Value;
            try
            {
                cfg.MonsterSeverChance.Value = 1f;
                // At chance 1 neither a pull on one's own avatar nor a pull given 6 where the rip
                // used 1.6 severs, and a damage request one argument short does nothing.
                string o = GameSession.Run("host", "level run", $"join 2 {Alice} Alice", "frames 5", "grab Semibot Semibot rightarm 1.6", "frames 120",
                    "grab Alice Semibot rightarm 6", "frames 120", Req("dmg", Alice, "50", "0", "0", "1", "0.3", "0.9"));
                Assert.DoesNotContain("detached", o);
                PhotonRoom.Leave();
                // Negative damage is ignored and the integer-written form leaves health at 100 as
                // well.
                o = GameSession.Run("level menu", "level run", "guest 1", $"event 1 186 [\"{Me}\",-5,0.0,1.0,0.0]", $"event 1 186 [\"{Me}\",10,0,1,0]", "avatar", "frames 30");
                Assert.Contains("health 100,", o);
                // Feedback for an unknown view with the flag false gives no camera shake; with the
                // flag true it shakes even though the view does not exist.
                GameSession.Run("event 1 184 [99999,{\"x\":0.0,\"y\":1.0,\"z\":1.0},false]");
                Assert.Equal(0f, GameDirector.instance.CameraImpact.strength);
                GameSession.Run("event 1 184 [99999,{\"x\":0.0,\"y\":1.0,\"z\":1.0},true]");
                Assert.True(GameDirector.instance.CameraImpact.strength > 0f);
            }
            finally { cfg.MonsterSeverChance.Value = chance; PhotonRoom.Leave(); GameSession.Run("level menu"); }
        }
    }
}
