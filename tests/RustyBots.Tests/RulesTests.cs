/*
 * The rules the jobs rest on: RustState's corrosion, cleaners, severing and snapshots,
 * PartInfo.TryParse, PartPrices, RustMechanics' penalties and sever chances, RunPersistence.Decode
 * and RestoreStates, RunRules.IsValid and ShopRepairStationBay.IsValidPose.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Xunit;
using static RustyBots.Part;
using Aoor = System.ArgumentOutOfRangeException;
using static RustyBots.RustMechanics;

namespace RustyBots.Tests;

public class RulesTests
{
    /// <summary>
    /// An all-zero, valid version-1 snapshot in single-quoted JSON, which Json.NET accepts; it is
    /// used to build otherwise valid player records for Decode.
    /// </summary>
    const string Snap0 = "{'Version':1,'Rust':[0,0,0,0,0],'PartCleaner':[0,0,0,0,0],'Detached':[false,false,false,false,false]}";

    // Rust per part in Part order, then the parts whose bit is set in cut are severed.
    static RustState St(float la = 0, float ra = 0, float ll = 0, float rl = 0, float h = 0, int cut = 0)
    {
        var s = new RustState();
        float[] r = { la, ra, ll, rl, h };
        for (int i = 0; i < 5; i++)
        {
            // Only positive amounts are corroded, and each part is corroded before it is cut, so a
            // severed part keeps its rust; for example cut: 1 << 1 severs RightArm and cut: 12
            // severs both legs.
            if (r[i] > 0) s.Corrode((Part)i, r[i]);
            if ((cut >> i & 1) != 0) s.Sever((Part)i);
        }
        return s;
    }

    /// <summary>
    /// Reads rust in PartInfo.All order, which the expected arrays treat as LeftArm, RightArm,
    /// LeftLeg, RightLeg, Head.
    /// </summary>
    static float[] Rusts(RustState s) => Array.ConvertAll(PartInfo.All, s.Rust);

    static Func<int, int, int> Rng(int lo, int hi, params int[] v)
    {
        int i = 0;
        // The fake random source checks that every call asks for exactly (lo, hi) and hands back
        // the queued values in order; a call beyond the queue fails with an index error.
        return (a, b) => { Assert.Equal((lo, hi), (a, b)); return v[i++]; };
    }

    [Fact]
    public void CorrodeUsesPartThenWholeCleanerThenCaps()
    {
        var s = new RustState();
        s.ApplyStainless(10f);
        Assert.True(s.ApplySandpaper(LeftArm, 5f));
        s.ApplySandpaper(RightArm, 4f);
        // The 8 units use up the arm's 5 sandpaper first, then 3 of the 10 stainless, leaving 7
        // whole-body cleaner and no rust.
        Assert.Equal(0f, s.Corrode(LeftArm, 8f));
        Assert.Equal((0f, 7f), (s.PartCleaner(LeftArm), s.WholeBodyCleaner));
        // The 20 units go 7 to the remaining stainless and 13 to rust, and the return value is the
        // rust actually added.
        Assert.Equal(13f, s.Corrode(LeftArm, 20f));
        // Rust stops at 100, so only 87 of the 150 land, and RightArm's own sandpaper is never
        // touched by LeftArm's corrosion.
        Assert.Equal(87f, s.Corrode(LeftArm, 150f));
        Assert.Equal((100f, 0f, 4f), (s.Rust(LeftArm), s.WholeBodyCleaner, s.PartCleaner(RightArm)));
        Assert.Equal(0f, s.Corrode(Head, 0f));
        // Zero corrosion is allowed and adds nothing, but a negative amount throws.
        Assert.Throws<Aoor>(() => s.Corrode(Head, -1f));
    }

    [Fact]
    public void StainlessDrainsMostRustedFirstAndBanksSurplus()
    {
        var s = St(la: 30, ra: 50, rl: 30, h: 10, cut: 1 << 1);
        // RightArm is severed, so its 50 is skipped; LeftArm and RightLeg tie at 30 and LeftArm is
        // drained first, using 30 of the 35, and the last 5 take RightLeg to 25.
        s.ApplyStainless(35f);
        Assert.Equal(new[] { 0f, 50, 0, 25, 10 }, Rusts(s));
        Assert.Equal(0f, s.WholeBodyCleaner);
        s.ApplyStainless(40f);
        // The 40 clear RightLeg's 25 and Head's 10, and the remaining 5 are banked; TotalRust
        // counts attached parts only, so it reads 0 while the severed arm still holds 50.
        Assert.Equal(new[] { 0f, 50, 0, 0, 0 }, Rusts(s));
        Assert.Equal((5f, 0f), (s.WholeBodyCleaner, s.TotalRust));
        Assert.Throws<Aoor>(() => s.ApplyStainless(0f));
    }

    [Fact]
    public void SandpaperSurplusStaysWithItsPart()
    {
        var s = St(ll: 20, rl: 20, h: 5, cut: 1 << 4);
        // The 35 units clear LeftLeg's 20, and the 15 left over stay on LeftLeg rather than going
        // to RightLeg or the whole body.
        Assert.True(s.ApplySandpaper(LeftLeg, 35f));
        Assert.Equal(new[] { 0f, 0, 0, 20, 5 }, Rusts(s));
        Assert.Equal((15f, 0f, 0f), (s.PartCleaner(LeftLeg), s.PartCleaner(RightLeg), s.WholeBodyCleaner));
        // Sanding the detached head returns false and leaves its rust and cleaner as they were.
        Assert.False(s.ApplySandpaper(Head, 10f));
        Assert.Equal((5f, 0f), (s.Rust(Head), s.PartCleaner(Head)));
    }

    [Fact]
    public void CorrodeAllGoesInPartOrderSkippingDetached()
    {
        var s = St(cut: 1 << 2);
        s.ApplyStainless(15f);
        // Corroding all attached parts goes in part order: LeftArm's 10 come from the banked
        // stainless, RightArm takes the last 5 and rusts 5, and LeftLeg is skipped because it is
        // cut.
        s.CorrodeAllAttached(10f);
        Assert.Equal(new[] { 0f, 5, 0, 10, 10 }, Rusts(s));
        Assert.Equal(0f, s.WholeBodyCleaner);
        // Unlike Corrode, a negative amount here does not throw; the total stays 5 + 10 + 10 = 25.
        s.CorrodeAllAttached(-5f);
        Assert.Equal(25f, s.TotalRust);
    }

    [Fact]
    public void SeverRepairAndHeadRestore()
    {
        var s = St(la: 45, ll: 10, h: 30);
        s.ApplySandpaper(RightArm, 3f);
        Assert.True(s.Sever(LeftArm));
        Assert.False(s.Sever(LeftArm));
        // Severing keeps the arm's 45 rust but removes it from TotalRust, which is then LeftLeg's
        // 10 plus Head's 30.
        Assert.Equal((45f, 40f, 1), (s.Rust(LeftArm), s.TotalRust, s.DetachedCount));
        Assert.False(s.RestoreHeadOnRevive());
        s.Sever(Head);
        // Reviving puts only the head back, with its rust, while the cut arm stays detached.
        Assert.True(s.RestoreHeadOnRevive());
        Assert.Equal((false, true, 30f), (s.Detached(Head), s.Detached(LeftArm), s.Rust(Head)));
        // The 100 units clear the 40 units of attached rust and bank 60; RepairAll then clears all
        // rust and detachments but leaves both kinds of cleaner as they are.
        s.ApplyStainless(100f);
        s.RepairAll();
        Assert.Equal(new float[5], Rusts(s));
        Assert.Equal((0, 60f, 3f), (s.DetachedCount, s.WholeBodyCleaner, s.PartCleaner(RightArm)));
    }

    [Fact]
    public void SnapshotRoundTripsAndSharesNoArrays()
    {
        var snap = new RustSnapshot(new[] { 12f, 0, 0, 7, 100 }, new[] { 0f, 4, 0, 0, 0 },
            new[] { false, false, false, true, false }, 9f);
        var a = new RustState();
        a.Restore(snap);
        // Changing the source array after Restore must not reach the state, and the snapshot taken
        // next must not follow the corrosion and sever that come after it.
        snap.Rust[0] = 50f;
        var copy = a.Snapshot();
        a.Corrode(RightArm, 20f);
        a.Sever(LeftArm);
        var b = new RustState();
        b.Restore(copy);
        Assert.Equal(new[] { 12f, 0, 0, 7, 100 }, Rusts(b));
        Assert.Equal((4f, 9f, false, true), (b.PartCleaner(RightArm), b.WholeBodyCleaner, b.Detached(LeftArm), b.Detached(RightLeg)));
        Assert.Throws<ArgumentNullException>(() => b.Restore(null));
    }

    [Theory]
    [InlineData(0)] [InlineData(1)] [InlineData(2)] [InlineData(3)] [InlineData(4)] [InlineData(5)]
    public void RestoreRejectsBadSnapshotUnchanged(int bad)
    {
        var s = St(ra: 5);
        var snap = new RustSnapshot();
        // Each case makes exactly one field of an otherwise default snapshot invalid: the version,
        // the array length, a null array, a NaN cleaner, rust above 100 or a negative part
        // cleaner.
        switch (bad)
        {
            case 0: snap.Version = 2; break;
            case 1: snap.Rust = new float[4]; break;
            case 2: snap.Detached = null; break;
            case 3: snap.WholeBodyCleaner = float.NaN; break;
            case 4: snap.Rust[2] = 100.5f; break;
            case 5: snap.PartCleaner[3] = -1f; break;
        }
        Assert.Throws<ArgumentException>(() => s.Restore(snap));
        // A rejected snapshot leaves the earlier state in place, still with 5 rust on RightArm.
        Assert.Equal(new[] { 0f, 5, 0, 0, 0 }, Rusts(s));
    }

    [Theory]
    [InlineData(" Left_Arm ", true, LeftArm)]
    [InlineData("R-ARM", true, RightArm)]
    [InlineData("ll", true, LeftLeg)]
    [InlineData("leg_right", true, RightLeg)]
    [InlineData("H", true, Head)]
    [InlineData("  ", false, RightArm)]
    [InlineData("arm", false, RightArm)]
    public void TryParseNormalisesAliases(string raw, bool ok, Part expected)
    {
        // Parsing trims spaces, ignores case, accepts hyphens, underscores, short forms and
        // reversed word order, and rejects blank or ambiguous input such as "arm".
        Assert.Equal(ok, PartInfo.TryParse(raw, out var part));
        Assert.Equal(expected, part);
    }

    /// <summary>
    /// Every price draw must ask for the range 750 to 1500.
    /// </summary>
    static int Price(Part p, Dictionary<string, int> lv, params int[] draws) => PartPrices.Calculate(p, lv, Rng(750, 1500, draws));

    [Fact]
    public void PricesDrawOncePerUpgradeLevel()
    {
        var lv = new Dictionary<string, int>
        {
            ["playerUpgradeStrength"] = 2, ["playerUpgradeLaunch"] = 1, ["playerUpgradeRange"] = -3, ["playerUpgradeSpeed"] = 1
        };
        // The right arm's price uses exactly three draws on top of a 3000 base: 3000 + 750 + 1000
        // + 1500 = 6250, with the negative Range level adding none.
        Assert.Equal(6250, Price(RightArm, lv, 750, 1000, 1500));
        Assert.Equal(3775, Price(LeftLeg, lv, 775));
        // (3000 + 3775) * 1.66 = 11246.5, rounded away from zero.
        Assert.Equal(11247, Price(Head, new Dictionary<string, int> { ["playerUpgradeStamina"] = 1 }, 775));
        // Draws outside 750 to 1500 throw, and an undefined part throws with no draws queued.
        Assert.Throws<Aoor>(() => Price(LeftArm, lv, 749));
        Assert.Throws<Aoor>(() => Price(LeftArm, lv, 1501));
        Assert.Throws<Aoor>(() => Price((Part)7, lv));
    }

    [Fact]
    public void PenaltiesScaleWithAttachedRust()
    {
        // A multiplier of 1 − penalty × mean attached leg rust / 100 fits these cases: 1 − 0.5 ×
        // 0.5 = 0.75, and with RightLeg cut only LeftLeg's 80 counts, giving 0.6.
        Assert.Equal(0.75f, LegSpeedMultiplier(St(ll: 40, rl: 60), 0.5f));
        Assert.Equal(0.6, LegSpeedMultiplier(St(ll: 80, rl: 100, cut: 1 << 3), 0.5f), 5);
        // With both legs cut there is no rust penalty; a penalty of 2 at full rust bottoms out at
        // 0, and a NaN penalty leaves speed unchanged.
        Assert.Equal(1f, LegSpeedMultiplier(St(ll: 80, cut: 12), 0.5f));
        Assert.Equal(0f, LegSpeedMultiplier(St(ll: 100, rl: 100), 2f));
        Assert.Equal(1f, LegSpeedMultiplier(St(ll: 100), float.NaN));
        Assert.Equal(0.55, ArmGrabMultiplier(St(ra: 50, cut: 1), 0.6f), 5);
        Assert.Equal(0.95, ArmGrabMultiplier(St(la: 40), 0.5f), 5);
        Assert.Equal(0.5f, ArmGrabMultiplier(St(la: 100, ra: 100), 0.5f));
        // Losing RightArm or the head drops grab to 0, whereas losing LeftArm (the first case)
        // still leaves 0.55.
        Assert.Equal(0f, ArmGrabMultiplier(St(cut: 1 << 1), 0.5f));
        Assert.Equal(0f, ArmGrabMultiplier(St(cut: 1 << 4), 0.5f));
    }

    /// <summary>
    /// The results fit chance + bonus × rust / 100, clamped to [0, 1], with rust capped at 100: 0.1
    /// + 0.4 × 0.5 = 0.3; 250 rust gives 0.5; 0.9 + 0.2 gives 1; negative inputs give 0.
    /// </summary>
    [Theory]
    [InlineData(50f, 0.1f, 0.4f, 0.3f)]
    [InlineData(250f, 0.1f, 0.4f, 0.5f)]
    [InlineData(50f, 0.9f, 0.4f, 1f)]
    [InlineData(-50f, -0.2f, 0.4f, 0f)]
    public void SeverProbabilityClamps(float rust, float chance, float bonus, float expected) =>
        Assert.Equal(expected, SeverProbability(rust, chance, bonus), 5);

    [Fact]
    public void StationCostFloorsAndChecksOverflow()
    {
        // The cost is second + first × third, so 5 + 3 × 2 = 11; any result below 1 is raised to
        // 1, and int.MaxValue overflows in checked arithmetic.
        Assert.Equal(11, RepairStationCostK(3, 5, 2));
        Assert.Equal(1, RepairStationCostK(-2, 0, 3));
        Assert.Equal(1, RepairStationCostK(2, -4, -1));
        Assert.Throws<OverflowException>(() => RepairStationCostK(int.MaxValue, 1, 1));
    }

    /// <summary>
    /// An offset of magnitude 0.07 picks the leg by side (negative picks left) against the roll,
    /// while 0.06 leaves it to the roll (0 picks left, 1 picks right); a single attached leg always
    /// falls, and none gives null.
    /// </summary>
    [Theory]
    [InlineData(0, -0.07f, 1, LeftLeg)]
    [InlineData(0, 0.07f, 0, RightLeg)]
    [InlineData(0, -0.06f, 1, RightLeg)]
    [InlineData(0, 0.06f, 0, LeftLeg)]
    [InlineData(1 << 2, -1f, 0, RightLeg)]
    [InlineData(1 << 3, 1f, 1, LeftLeg)]
    [InlineData(12, 0f, 0, null)]
    public void FallLegByOffsetAndAttachedLegs(int cut, float offset, int roll, Part? expected) =>
        Assert.Equal(expected, SelectFallLeg(St(cut: cut), offset, Rng(0, 1, roll)));

    /// <summary>
    /// With a point, y picks the band (1.12 is the head, 0.8 or 1.2 the arms, 0.2 or 0.5 the legs)
    /// and x picks the side, moving to an attached part when the aimed one is cut; without a point
    /// the draw decides, and with all four limbs cut the head flag alone gives Head or null.
    /// </summary>
    [Theory]
    [InlineData(true, 0.3f, 1.12f, 0, false, 0, 0, Head)]
    [InlineData(true, -0.3f, 1.2f, 1 << 4, false, 0, 0, LeftArm)]
    [InlineData(true, 0f, 0.5f, 0, false, 0, 0, RightLeg)]
    [InlineData(true, -1f, 0.2f, 1 << 2, false, 0, 0, RightLeg)]
    [InlineData(true, 1f, 0.8f, 1 << 1, false, 0, 0, LeftArm)]
    [InlineData(true, -1f, 0.8f, 3, false, 1, 1, RightLeg)]
    [InlineData(false, 0f, 0f, 0, false, 9, 3, RightLeg)]
    [InlineData(false, 0f, 0f, 15, true, 0, 0, Head)]
    [InlineData(false, 0f, 0f, 15, false, 0, 0, null)]
    public void HitPartByBandSideAndFallback(bool hasPoint, float x, float y, int cut, bool head, int roll, int hi, Part? expected) =>
        Assert.Equal(expected, SelectHitPart(St(cut: cut), hasPoint, x, y, head, Rng(0, hi, roll)));

    /// <summary>
    /// Each case breaks one thing — trailing content, a string version, a missing Players list, a
    /// duplicate key, deep nesting, a numeric SteamId, a fractional version or a missing array —
    /// and any JsonException subtype counts.
    /// </summary>
    [Theory]
    [InlineData("{'Version':1,'Players':[]} {}")]
    [InlineData("{'Version':'1','Players':[]}")]
    [InlineData("{'Version':1}")]
    [InlineData("{'Version':1,'Version':1,'Players':[]}")]
    [InlineData("{'Version':1,'Players':[],'X':[[[[[[[[[[[[[[[[[[[[]]]]]]]]]]]]]]]]]]]]}")]
    [InlineData("{'Version':1,'Players':[{'SteamId':7,'Snapshot':" + Snap0 + "}]}")]
    [InlineData("{'Version':1,'Players':[{'SteamId':'a','Snapshot':{'Version':1.5,'Rust':[],'PartCleaner':[],'Detached':[]}}]}")]
    [InlineData("{'Version':1,'Players':[{'SteamId':'a','Snapshot':{'Version':1,'Rust':[],'PartCleaner':[]}}]}")]
    public void DecodeRejectsMalformedRuns(string json) =>
        Assert.ThrowsAny<JsonException>(() => RunPersistence.Decode(json));

    [Fact]
    public void DecodedRunRestoresPlayersByOrdinalId()
    {
        // "a" and "A" become two separate players, so ids are compared case-sensitively.
        var states = RunPersistence.Decode("{'Version':1,'Players':[{'SteamId':'a','Snapshot':{'Version':1,'Rust':[1,2,3,4,5]," +
            "'PartCleaner':[0,0,0,0,6],'Detached':[false,false,false,false,true],'WholeBodyCleaner':7}},{'SteamId':'A','Snapshot':" + Snap0 + "}]}").RestoreStates();
        Assert.Equal(2, states.Count);
        var a = states["a"];
        Assert.Equal(new[] { 1f, 2, 3, 4, 5 }, Rusts(a));
        Assert.Equal((6f, true, 7f, 0f), (a.PartCleaner(Head), a.Detached(Head), a.WholeBodyCleaner, states["A"].TotalRust));
    }

    [Theory]
    [InlineData(0)] [InlineData(1)] [InlineData(2)] [InlineData(3)] [InlineData(4)] [InlineData(5)] [InlineData(6)]
    public void RestoreStatesRejectsAnyBadRecord(int bad)
    {
        // A new record already carries a snapshot (case 6 writes into it), so each case below is
        // the only fault in the run.
        var rec = new PlayerRustRecord { SteamId = "b" };
        var run = new RunRustSaveData { Players = new[] { new PlayerRustRecord { SteamId = "a" }, rec } };
        switch (bad)
        {
            case 0: run.Version = 2; break;
            case 1: run.Players = null; break;
            case 2: run.Players[1] = null; break;
            case 3: rec.SteamId = " "; break;
            case 4: rec.Snapshot = null; break;
            case 5: rec.SteamId = "a"; break;
            case 6: rec.Snapshot.Rust[0] = -1f; break;
        }
        // Rejected cases are the wrong version, a null list, a null record, a blank id, a null
        // snapshot, a duplicate id and bad snapshot data.
        Assert.Throws<ArgumentException>(() => run.RestoreStates());
    }

    /// <summary>
    /// The penalties range over 0 to 0.85, the station base over 1 to 100 and the step over 0 to
    /// 50, with both ends of each range valid.
    /// </summary>
    [Theory]
    [InlineData(0f, 0.85f, 1, 0, true)]
    [InlineData(0.85f, 0f, 100, 50, true)]
    [InlineData(-0.01f, 0f, 1, 0, false)]
    [InlineData(0.86f, 0f, 1, 0, false)]
    [InlineData(0f, -0.01f, 1, 0, false)]
    [InlineData(0f, 0.86f, 1, 0, false)]
    [InlineData(0f, 0f, 0, 0, false)]
    [InlineData(0f, 0f, 101, 0, false)]
    [InlineData(0f, 0f, 1, -1, false)]
    [InlineData(0f, 0f, 1, 51, false)]
    public void RunRulesBoundsAreInclusive(float leg, float arm, int stationBase, int step, bool ok) =>
        Assert.Equal(ok, new RunRules { LegPenalty = leg, ArmPenalty = arm, StationBase = stationBase, StationStep = step }.IsValid());

    [Fact]
    public void PoseIsNullOrFiveFiniteNumbers()
    {
        // A pose is either null or exactly five finite numbers, so a missing value, NaN or
        // infinity fails.
        static bool Ok(params float[] p) => ShopRepairStationBay.IsValidPose(p);
        Assert.True(Ok(null));
        Assert.True(Ok(2, 1, 0, 3, -90));
        Assert.False(Ok(2, 1, 0, 3));
        Assert.False(Ok(2, 1, 0, 3, float.NaN));
        Assert.False(Ok(2, 1, float.NegativeInfinity, 3, 0));
    }
}
