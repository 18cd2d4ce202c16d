/*
 * Tracks rust, cleaning credit and detached parts for each robot player, and turns that state into
 * prices, penalties, hit choices and HUD prompts. RustState keeps three arrays indexed by the
 * Part's integer value. It copies them to and from RustSnapshot, and RunRustSaveData groups
 * snapshots by SteamId and checks them all on restore. PartPrices and RustMechanics read upgrade
 * levels or a RustState, and they take a caller-supplied inclusive random function, so a fixed
 * function gives repeatable results. RustyHud keeps static prompt text and expiry times that the
 * setters write. Tick must be called repeatedly: it builds the HUD objects on the current canvas
 * and shows the highest-priority line that has not expired.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

#region ---------------- PartInfo.cs ----------------
namespace RustyBots
{
    // Part identifiers, display names and parsing of typed part names.
    public static class PartInfo
    {
        /// <summary>
        /// Sizes every per-part array in RustState and RustSnapshot, so it must match the number of
        /// Part values that Slot accepts.
        /// </summary>
        public const int Count = 5;
        /// <summary>
        /// Also sets the order in which CorrodeAllAttached visits parts.
        /// </summary>
        public static readonly Part[] All =
        {
            Part.LeftArm, Part.RightArm, Part.LeftLeg, Part.RightLeg, Part.Head
        };

        public static string DisplayName(Part part) => part switch
        {
            Part.LeftArm => "Left Arm",
            Part.RightArm => "Right Arm",
            Part.LeftLeg => "Left Leg",
            Part.RightLeg => "Right Leg",
            Part.Head => "Head",
            _ => "Unknown Part"
        };

        public static string ShortLabel(Part part) => part switch
        {
            Part.LeftArm => "L-Arm",
            Part.RightArm => "R-Arm",
            Part.LeftLeg => "L-Leg",
            Part.RightLeg => "R-Leg",
            Part.Head => "Head",
            _ => "?"
        };

        /// <summary>
        /// Normalises input by trimming, removing underscores and hyphens, and lowercasing. For
        /// example, " Left_Arm " becomes "leftarm" and "L-Arm" becomes "larm", and both give
        /// LeftArm.
        /// </summary>
        public static bool TryParse(string raw, out Part part)
        {
            // The out value is RightArm on every failed parse, so callers must check the return
            // value before using it.
            part = Part.RightArm;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            string key = raw.Trim().Replace("_", "").Replace("-", "").ToLowerInvariant();
            switch (key)
            {
                case "leftarm": case "armleft": case "larm": case "la":
                    part = Part.LeftArm; return true;
                case "rarm": case "ra": case "rightarm": case "armright":
                    part = Part.RightArm; return true;
                case "leftleg": case "legleft": case "lleg": case "ll":
                    part = Part.LeftLeg; return true;
                case "rleg": case "rl": case "rightleg": case "legright":
                    part = Part.RightLeg; return true;
                case "head": case "h":
                    part = Part.Head; return true;
                default:
                    return false;
            }
        }
    }
}
#endregion

#region ---------------- RustState.cs ----------------
namespace RustyBots
{
    // Deterministic per-player rust and durability state. This contains no Unity,
    // Photon, input, or equipment references so every edge case can be tested
    // without launching a game client.
    public sealed class RustState
    {
        public const float MaxRustPerPart = 100f;

        /// <summary>
        /// Rust per part, from 0 to MaxRustPerPart. The index is the Part's integer value, as
        /// returned by Slot.
        /// </summary>
        private readonly float[] _rust = new float[PartInfo.Count];
        /// <summary>
        /// Leftover sandpaper credit for each part. Corrode spends it before Whole-body Cleaner.
        /// </summary>
        private readonly float[] _partCleaner = new float[PartInfo.Count];
        /// <summary>
        /// A detached part keeps its stored rust, but that rust is left out of TotalRust and
        /// ApplyStainless, and Corrode skips the part.
        /// </summary>
        private readonly bool[] _detached = new bool[PartInfo.Count];

        // Cleaning credit shared by every attached part.
        public float WholeBodyCleaner { get; private set; }

        public float Rust(Part part) => _rust[Slot(part)];
        public float PartCleaner(Part part) => _partCleaner[Slot(part)];
        public bool Detached(Part part) => _detached[Slot(part)];

        /// <summary>
        /// Each action needs its own arm and the head. Losing the head blocks the flashlight and
        /// the grabber, and also every movement mode below.
        /// </summary>
        public bool CanUseFlashlight => !Detached(Part.LeftArm) && !Detached(Part.Head);
        public bool CanUseGrabber => !Detached(Part.RightArm) && !Detached(Part.Head);
        public int AttachedLegCount =>
            (!Detached(Part.LeftLeg) ? 1 : 0) + (!Detached(Part.RightLeg) ? 1 : 0);
        /// <summary>
        /// These three movement properties are mutually exclusive. When the head is detached, all
        /// three are false, whatever the leg count.
        /// </summary>
        public bool CanWalkNormally => AttachedLegCount == 2 && !Detached(Part.Head);
        public bool CanHopOnOneLeg => AttachedLegCount == 1 && !Detached(Part.Head);
        public bool MustRollWithoutLegs => AttachedLegCount == 0 && !Detached(Part.Head);

        /// <summary>
        /// Sums attached parts only. For example, rust of 40 on a severed arm plus 10 on a leg
        /// gives 10.
        /// </summary>
        public float TotalRust
        {
            get
            {
                float total = 0f;
                for (int i = 0; i < _rust.Length; i++)
                    if (!_detached[i]) total += _rust[i];
                return total;
            }
        }

        public int DetachedCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < _detached.Length; i++) if (_detached[i]) count++;
                return count;
            }
        }

        // Stainless strips rust from the most rusted attached part first; whatever
        // is left over becomes Whole-body Cleaner.
        public void ApplyStainless(float units)
        {
            ValidateCleaner(units);
            // Each pass drains the most rusted attached part, so the loop ends when units run out
            // or no attached part has rust. Example: LeftArm 30, RightLeg 10 and 50 units. First
            // 30 is taken, then 10, and the remaining 10 goes to WholeBodyCleaner.
            while (units > 0f)
            {
                int source = -1;
                for (int i = 0; i < _rust.Length; i++)
                {
                    if (_detached[i] || _rust[i] <= 0f) continue;
                    // The strict comparison means the lowest index wins a tie.
                    if (source < 0 || _rust[i] > _rust[source]) source = i;
                }
                if (source < 0) break;
                float removed = Math.Min(units, _rust[source]);
                _rust[source] -= removed;
                units -= removed;
            }
            WholeBodyCleaner += units;
        }

        // Sandpaper targets exactly one attached body part. Its rust can never be used
        // to reduce another part or overflow into Whole-body Cleaner.
        public bool ApplySandpaper(Part part, float units)
        {
            // Throws for zero, negative, NaN or infinite units, so every call must carry a
            // positive amount.
            ValidateCleaner(units);
            int index = Slot(part);
            // Returns false and spends nothing on a detached part.
            if (_detached[index]) return false;
            float removed = Math.Min(units, _rust[index]);
            _rust[index] -= removed;
            // The surplus becomes this part's own credit. Example: rust 20 and 35 units leaves
            // rust 0 and adds 15 to this part's cleaner.
            _partCleaner[index] += units - removed;
            return true;
        }

        // The part's own cleaner absorbs corrosion first, then Whole-body Cleaner;
        // the rest is stored, capped at MaxRustPerPart.
        public float Corrode(Part part, float units)
        {
            // Zero is allowed here, unlike the cleaner methods, and it simply stores nothing.
            if (units < 0f || float.IsNaN(units) || float.IsInfinity(units))
                throw new ArgumentOutOfRangeException(nameof(units));
            int index = Slot(part);
            if (_detached[index]) return 0f;

            // Example: part cleaner 5, whole-body cleaner 10 and 20 units. The part cleaner takes
            // 5 and the whole-body cleaner takes 10. The last 5 units are stored if there is room
            // under the cap.
            units = Consume(ref _partCleaner[index], units);
            float whole = WholeBodyCleaner;
            units = Consume(ref whole, units);
            WholeBodyCleaner = whole;
            // Any amount beyond the cap is discarded. The return value reports only what was
            // actually added.
            float stored = Math.Min(units, MaxRustPerPart - _rust[index]);
            _rust[index] += stored;
            return stored;
        }

        public void CorrodeAllAttached(float unitsPerPart)
        {
            // Zero or negative amounts return early. NaN fails this test and reaches Corrode,
            // which throws.
            if (unitsPerPart <= 0f) return;
            // Detached parts pass through Corrode, which returns 0 for them without spending any
            // cleaner.
            for (int i = 0; i < PartInfo.All.Length; i++) Corrode(PartInfo.All[i], unitsPerPart);
        }

        public bool Sever(Part part)
        {
            int index = Slot(part);
            // Returns false on a second sever, so a caller can tell whether this call removed the
            // part.
            if (_detached[index]) return false;
            _detached[index] = true;
            return true;
        }

        // Full repair reattaches every part and clears its rust; cleaners are kept.
        public void RepairAll()
        {
            for (int i = 0; i < _rust.Length; i++)
            {
                _detached[i] = false;
                _rust[i] = 0f;
            }
        }

        // Reviving rebuilds the head while preserving limb damage and every cleaner.
        public bool RestoreHeadOnRevive()
        {
            int index = Slot(Part.Head);
            // Only the detached flag changes, so the head keeps whatever rust it had.
            if (!_detached[index]) return false;
            _detached[index] = false;
            return true;
        }

        /// <summary>
        /// The arrays are cloned, so later changes to this state do not alter the returned
        /// snapshot.
        /// </summary>
        public RustSnapshot Snapshot() => new RustSnapshot(
            (float[])_rust.Clone(), (float[])_partCleaner.Clone(),
            (bool[])_detached.Clone(), WholeBodyCleaner);

        public void Restore(RustSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            // Every check runs before anything is copied, so a rejected snapshot leaves this state
            // exactly as it was.
            if (snapshot.Version != RustSnapshot.CurrentVersion
                || snapshot.Rust == null || snapshot.Rust.Length != _rust.Length
                || snapshot.PartCleaner == null || snapshot.PartCleaner.Length != _partCleaner.Length
                || snapshot.Detached == null || snapshot.Detached.Length != _detached.Length
                || !FiniteNonnegative(snapshot.WholeBodyCleaner))
                throw new ArgumentException("Invalid RustyBots snapshot.", nameof(snapshot));
            // Rust must lie in 0..MaxRustPerPart and cleaner credit must be finite and
            // non-negative. Detached flags need no range check.
            for (int i = 0; i < _rust.Length; i++)
                if (!FiniteNonnegative(snapshot.Rust[i]) || snapshot.Rust[i] > MaxRustPerPart
                    || !FiniteNonnegative(snapshot.PartCleaner[i]))
                    throw new ArgumentException("Invalid per-part snapshot values.", nameof(snapshot));

            // The data is copied into the existing arrays rather than kept by reference, so
            // changing the snapshot afterwards does not affect this state.
            Array.Copy(snapshot.Rust, _rust, _rust.Length);
            Array.Copy(snapshot.PartCleaner, _partCleaner, _partCleaner.Length);
            Array.Copy(snapshot.Detached, _detached, _detached.Length);
            WholeBodyCleaner = snapshot.WholeBodyCleaner;
        }

        /// <summary>
        /// Turns a Part into an array index. Any value outside 0..Count-1 throws, so every public
        /// accessor rejects unknown parts.
        /// </summary>
        private static int Slot(Part part)
        {
            int index = (int)part;
            if (index < 0 || index >= PartInfo.Count) throw new ArgumentOutOfRangeException(nameof(part));
            return index;
        }

        private static void ValidateCleaner(float units)
        {
            if (units <= 0f || float.IsNaN(units) || float.IsInfinity(units))
                throw new ArgumentOutOfRangeException(nameof(units));
        }

        private static bool FiniteNonnegative(float value) =>
            value >= 0f && !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Spends up to units from credit in place and returns what remains. Example: credit 5 and
        /// units 20 leaves credit 0 and returns 15.
        /// </summary>
        private static float Consume(ref float credit, float units)
        {
            float removed = Math.Min(credit, units);
            credit -= removed;
            return units - removed;
        }

    }

    [Serializable]
    public sealed class RustSnapshot
    {
        public const int CurrentVersion = 1;
        public int Version = CurrentVersion;
        /// <summary>
        /// Default arrays are sized to PartInfo.Count, so a freshly constructed snapshot passes
        /// RustState.Restore as an all-zero, fully attached state.
        /// </summary>
        public float[] Rust = new float[PartInfo.Count];
        public float[] PartCleaner = new float[PartInfo.Count];
        public bool[] Detached = new bool[PartInfo.Count];
        public float WholeBodyCleaner;
        public RustSnapshot() { }
        /// <summary>
        /// Stores the given arrays as they are. Snapshot passes in clones, so the state and the
        /// snapshot never share arrays.
        /// </summary>
        public RustSnapshot(float[] rust, float[] partCleaner, bool[] detached, float wholeBodyCleaner)
        {
            Rust = rust; PartCleaner = partCleaner; Detached = detached; WholeBodyCleaner = wholeBodyCleaner;
        }
    }

    [Serializable]
    public sealed class PlayerRustRecord
    {
        // Keyed by Steam identity, never Photon Actor Number.
        public string SteamId = "";
        public RustSnapshot Snapshot = new RustSnapshot();
    }

    [Serializable]
    public sealed class RunRustSaveData
    {
        /// <summary>
        /// Checked against CurrentVersion in RestoreStates, separately from each player snapshot's
        /// own Version.
        /// </summary>
        public int Version = RustSnapshot.CurrentVersion;
        public PlayerRustRecord[] Players = Array.Empty<PlayerRustRecord>();

        // Restore-time validation is all-or-nothing. Duplicates are rejected rather
        // than silently preferring either copy.
        public Dictionary<string, RustState> RestoreStates()
        {
            if (Version != RustSnapshot.CurrentVersion || Players == null)
                throw new ArgumentException("Invalid RustyBots run snapshot.");
            // Ordinal comparison, so ids that differ only in letter case count as different
            // players.
            var result = new Dictionary<string, RustState>(StringComparer.Ordinal);
            foreach (var record in Players)
            {
                // The first null, blank, snapshotless or repeated record throws, and the partly
                // built dictionary is discarded.
                if (record == null || string.IsNullOrWhiteSpace(record.SteamId)
                    || record.Snapshot == null || result.ContainsKey(record.SteamId))
                    throw new ArgumentException("Invalid or duplicate player in RustyBots snapshot.");
                var state = new RustState();
                // Restore throws on a bad snapshot, which also aborts the whole run restore.
                state.Restore(record.Snapshot);
                result.Add(record.SteamId, state);
            }
            return result;
        }

        /// <summary>
        /// RestoreStates neither checks nor reads Rules and ShopStationPose.
        /// </summary>
        public RunRules Rules;
        public float[] ShopStationPose;
    }

    public sealed class RunRules
    {
        public float LegPenalty;
        public float ArmPenalty;
        public int StationBase;
        public int StationStep;

        /// <summary>
        /// Penalties must lie in 0..0.85, StationBase in 1..100 and StationStep in 0..50, with
        /// every bound inclusive.
        /// </summary>
        public bool IsValid() =>
            LegPenalty >= 0f && LegPenalty <= 0.85f &&
            ArmPenalty >= 0f && ArmPenalty <= 0.85f &&
            StationBase >= 1 && StationBase <= 100 &&
            StationStep >= 0 && StationStep <= 50;
    }
}
#endregion

#region ---------------- PartPrices.cs ----------------
namespace RustyBots
{
    // A fresh part costs BasePrice, and each prior upgrade purchase adds one
    // inclusive 750-1500 random increment.
    public static class PartPrices
    {
        public const int BasePrice = 3000;

        // Accepts a level snapshot to make arithmetic callable in deterministic unit
        // tests.
        public static int Calculate(Part part,
            IReadOnlyDictionary<string, int> upgradeLevels,
            Func<int, int, int> nextInclusive)
        {
            // The upgrade map and the random source are required, so neither may be null.
            if (upgradeLevels == null) throw new ArgumentNullException(nameof(upgradeLevels));
            if (nextInclusive == null) throw new ArgumentNullException(nameof(nextInclusive));
            // The head costs 1.66 times the combined arm and leg price. With no upgrades, (3000 +
            // 3000) × 1.66 = 9960. Both limb sets draw random increments here.
            if (part == Part.Head)
            {
                long arms = LimbPrice(ArmUpgrades, upgradeLevels, nextInclusive);
                long legs = LimbPrice(LegUpgrades, upgradeLevels, nextInclusive);
                return (int)Math.Round(checked(arms + legs) * 1.66m,
                    MidpointRounding.AwayFromZero);
            }
            // Both arms share one price, and so do both legs. Any other Part value throws.
            string[] keys = part == Part.LeftArm || part == Part.RightArm ? ArmUpgrades
                : part == Part.LeftLeg || part == Part.RightLeg ? LegUpgrades
                : throw new ArgumentOutOfRangeException(nameof(part));
            return checked((int)LimbPrice(keys, upgradeLevels, nextInclusive));
        }

        private static long LimbPrice(IEnumerable<string> keys,
            IReadOnlyDictionary<string, int> levels, Func<int, int, int> nextInclusive)
        {
            long total = BasePrice;
            foreach (var key in keys)
            {
                // A missing key leaves level at 0. Negative levels are treated as 0 by the Max
                // below.
                levels.TryGetValue(key, out int level);
                // One random draw per upgrade level. Example: Strength 2 and Launch 1 mean three
                // draws, so an arm costs between 3000 + 2250 = 5250 and 3000 + 4500 = 7500.
                for (int purchased = 0; purchased < Math.Max(0, level); purchased++)
                {
                    int next = nextInclusive(750, 1500);
                    // The random source is checked on every draw, so a source that returns values
                    // outside the range throws instead of skewing the price.
                    if (next < 750 || next > 1500)
                        throw new ArgumentOutOfRangeException(nameof(nextInclusive), "Upgrade bonus must be 750–1500.");
                    total = checked(total + next);
                }
            }
            return total;
        }

        private static readonly string[] ArmUpgrades =
        {
            "playerUpgradeStrength", "playerUpgradeRange", "playerUpgradeLaunch"
        };
        private static readonly string[] LegUpgrades =
        {
            "playerUpgradeStamina", "playerUpgradeSpeed"
        };
    }
}
#endregion

#region ---------------- RustMechanics.cs ----------------
namespace RustyBots
{
    // Movement and manipulation penalties are intentionally expressed as smooth
    // multipliers. The concrete Input System speed/grab patches are isolated from
    // this class; every value is sanitized and independently testable.
    public static class RustMechanics
    {
        public static float LegSpeedMultiplier(RustState state, float maxPenalty)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            // Clamp01 also turns a NaN cap into 0, which gives no penalty.
            float cap = Clamp01(maxPenalty);
            int attached = 0;
            float rust = 0f;
            // The counter counts attached legs, and rust is summed over those legs only.
            if (!state.Detached(Part.LeftLeg)) { attached++; rust += state.Rust(Part.LeftLeg); }
            if (!state.Detached(Part.RightLeg)) { attached++; rust += state.Rust(Part.RightLeg); }
            // With no legs attached there is no rust to average, so the result is 1.
            if (attached == 0) return 1f;
            // Example: legs at 40 and 60 with cap 0.5 average 0.5, giving 1 - 0.25 = 0.75. A
            // single attached leg at 80 gives 0.6.
            float average = rust / attached / RustState.MaxRustPerPart;
            return 1f - cap * Clamp01(average);
        }

        public static float ArmGrabMultiplier(RustState state, float maxPenalty)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            // Returns 0 whenever the right arm or the head is detached.
            if (!state.CanUseGrabber) return 0f;
            float cap = Clamp01(maxPenalty);
            // The right arm carries 80% of its rust share. An attached left arm adds up to 0.25,
            // and a detached one adds a flat 0.35.
            float right = state.Rust(Part.RightArm) / RustState.MaxRustPerPart;
            float left = state.Detached(Part.LeftArm)
                ? 0.35f
                : state.Rust(Part.LeftArm) / RustState.MaxRustPerPart * 0.25f;
            // Example: right arm rust 50, left arm detached and cap 0.6 give a burden of 0.4 +
            // 0.35 = 0.75, so the result is 1 - 0.45 = 0.55.
            float burden = Clamp01(right * 0.8f + left);
            return 1f - cap * burden;
        }

        public static float SeverProbability(float partRust, float baseChance, float maxRustBonus)
        {
            // Example: rust 50, base 0.1 and bonus 0.4 give 0.1 + 0.4 × 0.5 = 0.3. Only the final
            // result is clamped to 0..1.
            float rust = Clamp01(partRust / RustState.MaxRustPerPart);
            return Clamp01(baseChance + maxRustBonus * rust);
        }

        public static int RepairStationCostK(int levelsCompleted,
            int baseCostK, int perLevelCostK)
        {
            // Inputs are floored first: negative levels become 0, the base becomes at least 1 and
            // the step at least 0. Example: 3 levels, base 5, step 2 gives 11. Overflow throws.
            int completed = Math.Max(0, levelsCompleted);
            int baseCost = Math.Max(1, baseCostK);
            int perLevel = Math.Max(0, perLevelCostK);
            return checked(baseCost + completed * perLevel);
        }

        public static Part? SelectFallLeg(RustState state, float lateralOffset, Func<int, int, int> nextInclusive)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (nextInclusive == null) throw new ArgumentNullException(nameof(nextInclusive));
            bool left = !state.Detached(Part.LeftLeg);
            bool right = !state.Detached(Part.RightLeg);
            // Returns null only when both legs are gone. With a single leg attached, that leg is
            // chosen whatever the offset.
            if (!left && !right) return null;
            if (left && !right) return Part.LeftLeg;
            if (right && !left) return Part.RightLeg;

            // Near-center bumps pick a leg from the supplied random source.
            if (lateralOffset < -0.06f) return Part.LeftLeg;
            if (lateralOffset > 0.06f) return Part.RightLeg;
            return nextInclusive(0, 1) == 0 ? Part.LeftLeg : Part.RightLeg;
        }

        public static Part? SelectHitPart(RustState state, bool hasLocalPoint,
            float localX, float localY, bool allowHeadOnFallback, Func<int, int, int> nextInclusive)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (nextInclusive == null) throw new ArgumentNullException(nameof(nextInclusive));
            if (hasLocalPoint)
            {
                // A high hit reaches the head only when it is attached. Otherwise, because 1.12 is
                // above 0.50, the hit falls to the arm branch.
                if (localY >= 1.12f && !state.Detached(Part.Head)) return Part.Head;
                if (localY <= 0.50f)
                {
                    // The side is set by the sign of localX. Zero counts as right. The opposite
                    // limb is the backup if the first is detached.
                    Part first = localX < 0f ? Part.LeftLeg : Part.RightLeg;
                    Part second = localX < 0f ? Part.RightLeg : Part.LeftLeg;
                    if (!state.Detached(first)) return first;
                    if (!state.Detached(second)) return second;
                }
                else
                {
                    Part first = localX < 0f ? Part.LeftArm : Part.RightArm;
                    Part second = localX < 0f ? Part.RightArm : Part.LeftArm;
                    if (!state.Detached(first)) return first;
                    if (!state.Detached(second)) return second;
                }
            }

            // Used when there is no local point, or when both limbs in the struck band are
            // detached. Any attached limb may then be chosen at random.
            var candidates = new List<Part>(PartInfo.Count);
            foreach (Part part in new[] { Part.LeftArm, Part.RightArm, Part.LeftLeg, Part.RightLeg })
                if (!state.Detached(part)) candidates.Add(part);
            // The head is a candidate only once every limb is gone, and only if the caller allows
            // it.
            if (candidates.Count == 0 && allowHeadOnFallback && !state.Detached(Part.Head))
                candidates.Add(Part.Head);
            if (candidates.Count == 0) return null;
            int index = nextInclusive(0, candidates.Count - 1);
            // The clamp keeps an out-of-range random value from indexing past the list.
            return candidates[Math.Clamp(index, 0, candidates.Count - 1)];
        }

        /// <summary>
        /// NaN and negative values become 0, and values above 1 become 1.
        /// </summary>
        private static float Clamp01(float v) => float.IsNaN(v) || v < 0f ? 0f : v > 1f ? 1f : v;
    }
}
#endregion

#region ---------------- RustyHud.cs ----------------
namespace RustyBots
{
    // Single owner of RustyBots on-screen status. Creates and destroys both the
    // corrosion strip and the unified top-notice prompt HUD.
    internal static class RustyHud
    {
        internal enum PromptTone { Info, Station, Sandpaper, Positive, Danger }

        /// <summary>
        /// Both HUD objects are rebuilt together whenever either one is missing or the HUD canvas
        /// instance changes.
        /// </summary>
        private static RustyCorrosionHud _corrosionHud;
        private static RustyPromptHud _promptHud;
        private static string _noticeText = "";
        private static PromptTone _noticeTone = PromptTone.Info;
        private static float _noticeUntil;
        private static string _stationHint = "";
        private static float _stationHintUntil;
        private static string _aimHint = "";
        private static float _aimHintUntil;
        /// <summary>
        /// The instance id of the canvas the HUD objects were built on. A value of 0 forces a
        /// rebuild on the next Tick.
        /// </summary>
        private static int _attachedCanvasId;

        internal static void ResetOnSceneLoad()
        {
            // Only the references are cleared, so the next Tick outside menus builds fresh HUD
            // objects.
            _corrosionHud = null;
            _promptHud = null;
            _attachedCanvasId = 0;
        }

        internal static void ShowNotice(string message, PromptTone? explicitTone = null)
        {
            _noticeText = message ?? "";
            // Unscaled time keeps the notice timer running while the game time scale is paused or
            // changed.
            _noticeUntil = Time.unscaledTime + 4.8f;
            _noticeTone = explicitTone ?? InferTone(_noticeText);
        }

        internal static void SetStationHint(string hint)
        {
            _stationHint = hint ?? "";
            // The 0.18 s lifetime means the caller must keep setting the hint each frame for as
            // long as it applies. The hint disappears shortly after calls stop.
            _stationHintUntil = Time.unscaledTime + 0.18f;
        }

        internal static void SetAimHint(string hint)
        {
            _aimHint = hint ?? "";
            _aimHintUntil = Time.unscaledTime + 0.18f;
        }

        internal static void Tick()
        {
            // Exits early until the game and HUD singletons exist.
            if (RunManager.instance == null || GameManager.instance == null
                || HUDCanvas.instance == null || HUDCanvas.instance.rect == null)
                return;

            bool inMenu = SemiFunc.MenuLevel() || SemiFunc.RunIsLobbyMenu()
                || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated;
            // Menus, the lobby and levels that are not yet generated hide both HUD objects without
            // destroying them.
            if (inMenu)
            {
                _corrosionHud?.ForceHide();
                _promptHud?.ForceHide();
                return;
            }

            int canvasId = HUDCanvas.instance.GetInstanceID();
            if (_attachedCanvasId != canvasId || _corrosionHud == null || _promptHud == null)
            {
                BuildOnHudCanvas(HUDCanvas.instance.rect);
                _attachedCanvasId = canvasId;
            }

            // Building can fail when no reference text exists. Because the references stay null,
            // the next Tick tries again.
            if (_promptHud == null) return;

            string line;
            PromptTone tone;
            // Priority order is station hint, then aim hint, then notice. An empty line is sent
            // when none is live, which clears the prompt.
            if (Time.unscaledTime < _stationHintUntil && _stationHint.Length > 0)
            {
                line = _stationHint;
                tone = PromptTone.Station;
            }
            else if (Time.unscaledTime < _aimHintUntil && _aimHint.Length > 0)
            {
                line = _aimHint;
                tone = PromptTone.Sandpaper;
            }
            else if (Time.unscaledTime < _noticeUntil && _noticeText.Length > 0)
            {
                line = _noticeText;
                tone = _noticeTone;
            }
            else
            {
                line = "";
                tone = PromptTone.Info;
            }
            _promptHud.SetPrompt(line, tone);
        }

        private static PromptTone InferTone(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return PromptTone.Info;
            // Danger terms are checked first, so a message such as "Repair lost" is shown as
            // Danger. "FAIL" matches only in upper case.
            if (msg.IndexOf("sever", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("rip", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("lost", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("detached", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("need $", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("FAIL", StringComparison.Ordinal) >= 0)
                return PromptTone.Danger;
            if (msg.IndexOf("repair", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("clean", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("coat", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("restor", StringComparison.OrdinalIgnoreCase) >= 0)
                return PromptTone.Positive;
            if (msg.IndexOf("sand", StringComparison.OrdinalIgnoreCase) >= 0)
                return PromptTone.Sandpaper;
            return PromptTone.Info;
        }

        private static void BuildOnHudCanvas(RectTransform canvasRect)
        {
            TextMeshProUGUI refText = FindReferenceHudText();
            if (refText == null) return;

            // Old objects are destroyed before new ones are created, so a canvas change never
            // leaves duplicate HUD objects.
            if (_corrosionHud != null) UnityEngine.Object.Destroy(_corrosionHud.gameObject);
            if (_promptHud != null) UnityEngine.Object.Destroy(_promptHud.gameObject);
            _corrosionHud = RustyCorrosionHud.Create(canvasRect, refText);
            _promptHud = RustyPromptHud.Create(canvasRect, refText);
        }

        private static TextMeshProUGUI FindReferenceHudText()
        {
            // Fallback order is item info, health, energy, then any text under the HUD canvas,
            // including inactive children. The chosen text supplies the font and material for both
            // HUD objects.
            if (ItemInfoUI.instance != null && ItemInfoUI.instance.uiText != null) return ItemInfoUI.instance.uiText;
            if (HealthUI.instance != null && HealthUI.instance.uiText != null) return HealthUI.instance.uiText;
            if (EnergyUI.instance != null && EnergyUI.instance.uiText != null) return EnergyUI.instance.uiText;
            if (HUDCanvas.instance != null)
                return HUDCanvas.instance.GetComponentInChildren<TextMeshProUGUI>(true);
            return null;
        }

        internal static TextMeshProUGUI CreateStyledTmp(Transform parent, string name,
            TextMeshProUGUI template, float fontSize, TextAlignmentOptions align,
            Color color, bool bold = false)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.font = template.font;
            if (template.fontSharedMaterial != null)
            {
                // The shared material is cloned so that the glow tint applied below changes only
                // this text and not the template. A white face colour lets tmp.color alone set the
                // text colour.
                var mat = new Material(template.fontSharedMaterial);
                mat.name = "RustyHudMat_" + name;
                mat.SetColor(ShaderUtilities.ID_FaceColor, Color.white);
                if (mat.HasProperty(ShaderUtilities.ID_GlowColor))
                    mat.SetColor(ShaderUtilities.ID_GlowColor, new Color(color.r, color.g, color.b, 0.55f));
                tmp.fontMaterial = mat;
            }
            tmp.fontSize = fontSize;
            tmp.alignment = align;
            tmp.color = color;
            tmp.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            // Turned off so the overlay text does not block pointer input to the UI underneath.
            tmp.raycastTarget = false;
            tmp.richText = true;
            return tmp;
        }

        /// <summary>
        /// Returns null when the stats UI or its scanline image is not available. Callers must
        /// handle the missing sprite.
        /// </summary>
        internal static Sprite TryGetScanlineSprite()
        {
            if (StatsUI.instance != null && StatsUI.instance.scanlineObject != null)
            {
                var img = StatsUI.instance.scanlineObject.GetComponentInChildren<Image>(true);
                if (img != null && img.sprite != null) return img.sprite;
            }
            return null;
        }
    }
}
#endregion
