/*
 * Declares every tunable setting of the mod as a BepInEx config entry, grouped into sections for
 * corrosion, detachment, teammate ripping, items, the repair station, UI and debug. The
 * constructor binds each entry once against the supplied config file, which loads a value the user
 * saved earlier or writes the default if the key is absent. The resulting entries are exposed as
 * get-only properties, so one instance holds the live handles for the whole mod.
 */
using BepInEx.Configuration;

namespace RustyBots
{
    /// <summary>
    /// Holds no logic beyond binding, so adding a setting means adding a get-only property here and
    /// assigning it in the constructor, since get-only properties cannot be set anywhere else.
    /// </summary>
    internal sealed class RustConfig
    {
        public ConfigEntry<float> RustUnitsPerMinute { get; }
        public ConfigEntry<float> MaxLegSpeedPenalty  { get; }
        public ConfigEntry<float> MaxArmGrabPenalty    { get; }
        public ConfigEntry<float> MonsterSeverChance    { get; }
        public ConfigEntry<float> MonsterSeverRustBonus { get; }
        public ConfigEntry<float> PhysicsHitSeverChance { get; }
        public ConfigEntry<float> MinFallSeverDistance  { get; }
        public ConfigEntry<float> FallSeverChance       { get; }
        public ConfigEntry<float> SeverCooldownSeconds   { get; }
        public ConfigEntry<float> CoopRipPullThreshold   { get; }
        public ConfigEntry<int>   CoopRipShockDamage     { get; }
        public ConfigEntry<float> StainlessUnits     { get; }
        public ConfigEntry<int>   StainlessShopPriceK { get; }
        public ConfigEntry<float> SandpaperUnits     { get; }
        public ConfigEntry<int>   SandpaperMinDamage { get; }
        public ConfigEntry<int>   SandpaperMaxDamage { get; }
        public ConfigEntry<int>   SandpaperShopPriceK { get; }
        public ConfigEntry<int>   RepairStationBaseCostK     { get; }
        public ConfigEntry<int>   RepairStationPerLevelCostK { get; }
        public ConfigEntry<bool>  ShowStatusHud      { get; }
        public ConfigEntry<bool>  EnableDebugHotkeys { get; }

        /// <summary>
        /// Must receive the plugin's config file; each Bind call both registers the key and reads
        /// its current value, so constructing twice against the same file would try to register the
        /// same section and key pairs again.
        /// </summary>
        public RustConfig(ConfigFile cfg)
        {
            // The section and key strings, not the property names, identify the stored value, so
            // renaming a string leaves a user's saved setting behind and reverts to the default.
            RustUnitsPerMinute = cfg.Bind("Corrosion", "RustUnitsPerMinute", 4.5f, new ConfigDescription(
                "Passive rust units accumulated per attached part per minute during active levels.",
                new AcceptableValueRange<float>(0f, 60f)));
            // The range caps both penalties at 0.85, so even fully rusted limbs keep at least 15
            // percent of speed or grip.
            MaxLegSpeedPenalty = cfg.Bind("Corrosion", "MaxLegSpeedPenalty", 0.40f, new ConfigDescription(
                "Maximum movement speed reduction at 100 rust on legs (0..0.85).",
                new AcceptableValueRange<float>(0f, 0.85f)));
            MaxArmGrabPenalty = cfg.Bind("Corrosion", "MaxArmGrabPenalty", 0.40f, new ConfigDescription(
                "Maximum grab strength reduction at 100 rust on arms (0..0.85).",
                new AcceptableValueRange<float>(0f, 0.85f)));

            // Entries that use AcceptableValueRange are clamped by BepInEx, so a hand-edited value
            // of 1.5 here is read as 1.
            MonsterSeverChance = cfg.Bind("Detachment", "MonsterSeverChance", 0.25f, new ConfigDescription(
                "Base probability that a confirmed enemy hit detaches the struck part.",
                new AcceptableValueRange<float>(0f, 1f)));
            MonsterSeverRustBonus = cfg.Bind("Detachment", "MonsterSeverRustBonus", 0.25f, new ConfigDescription(
                "Additional detachment probability added as part rust approaches 100.",
                new AcceptableValueRange<float>(0f, 1f)));
            PhysicsHitSeverChance = cfg.Bind("Detachment", "PhysicsHitSeverChance", 0.35f, new ConfigDescription(
                "Base probability that a heavy physics object strike from another player detaches a part.",
                new AcceptableValueRange<float>(0f, 1f)));
            // The lower bound of 5 means falls shorter than five metres can never be made
            // eligible, whatever the file says.
            MinFallSeverDistance = cfg.Bind("Detachment", "MinFallSeverDistance", 11f, new ConfigDescription(
                "Minimum fall distance (metres) before fall damage can detach a leg.",
                new AcceptableValueRange<float>(5f, 40f)));
            FallSeverChance = cfg.Bind("Detachment", "FallSeverChance", 0.45f, new ConfigDescription(
                "Probability that a qualifying heavy fall detaches an attached leg.",
                new AcceptableValueRange<float>(0f, 1f)));
            // The lower bound of 0.25 keeps this cooldown from reaching zero.
            SeverCooldownSeconds = cfg.Bind("Detachment", "SeverCooldownSeconds", 3f, new ConfigDescription(
                "Minimum seconds between involuntary part detachments on the same player.",
                new AcceptableValueRange<float>(0.25f, 30f)));

            // The upper bound of 15 limits how strong a pull this threshold can demand.
            CoopRipPullThreshold = cfg.Bind("CoopRip", "CoopRipPullThreshold", 2.4f, new ConfigDescription(
                "Accumulated pull tension required for a teammate grabbing a limb to yank it off.",
                new AcceptableValueRange<float>(0.5f, 15f)));
            // Zero is allowed here, so ripping can be configured to deal no damage.
            CoopRipShockDamage = cfg.Bind("CoopRip", "CoopRipShockDamage", 8, new ConfigDescription(
                "HP damage dealt to a teammate when a non-head limb is forcibly ripped off.",
                new AcceptableValueRange<int>(0, 50)));

            // This entry and the sandpaper entry share the same 5 to 300 range and the same
            // default of 30, so their default strengths match.
            StainlessUnits = cfg.Bind("Items", "StainlessUnits", 30f, new ConfigDescription(
                "Total rust-cleaning + future reserve units granted by one Stainless Cleaner spray.",
                new AcceptableValueRange<float>(5f, 300f)));
            StainlessShopPriceK = cfg.Bind("Items", "StainlessShopPriceK", 5, new ConfigDescription(
                "Shop cost of Stainless Cleaner in $K (e.g. 5 = $5K).",
                new AcceptableValueRange<int>(1, 50)));
            SandpaperUnits = cfg.Bind("Items", "SandpaperUnits", 30f, new ConfigDescription(
                "Part-specific rust-cleaning + future reserve units granted by Rust Sandpaper.",
                new AcceptableValueRange<float>(5f, 300f)));
            // This entry and the maximum are clamped independently to 1 to 20, so each is kept
            // within range regardless of the other.
            SandpaperMinDamage = cfg.Bind("Items", "SandpaperMinDamage", 2, new ConfigDescription(
                "Minimum HP scrape damage dealt to the repaired player on sandpaper application.",
                new AcceptableValueRange<int>(1, 20)));
            SandpaperMaxDamage = cfg.Bind("Items", "SandpaperMaxDamage", 3, new ConfigDescription(
                "Maximum HP scrape damage dealt to the repaired player on sandpaper application.",
                new AcceptableValueRange<int>(1, 20)));
            SandpaperShopPriceK = cfg.Bind("Items", "SandpaperShopPriceK", 3, new ConfigDescription(
                "Shop cost of Rust Sandpaper in $K (e.g. 3 = $3K).",
                new AcceptableValueRange<int>(1, 50)));

            // The key is "BaseCostK" under the "RepairStation" section, which differs from the
            // property name, so a search of the saved file must use the key.
            RepairStationBaseCostK = cfg.Bind("RepairStation", "BaseCostK", 4, new ConfigDescription(
                "Base cost of the Semibot Repair Station on Level 1 in $K.",
                new AcceptableValueRange<int>(1, 100)));
            // The lower bound of 0 allows a repair station whose cost does not rise by level.
            RepairStationPerLevelCostK = cfg.Bind("RepairStation", "PerLevelCostK", 2, new ConfigDescription(
                "Additional $K cost added to the Repair Station per completed run level.",
                new AcceptableValueRange<int>(0, 50)));

            // These two use the plain string-description overload, so they carry no
            // acceptable-value range, and both are simple on/off switches defaulting to showing
            // the panel and disabling the test keys.
            ShowStatusHud      = cfg.Bind("UI",    "ShowStatusHud",      true,  "Show compact Semibot rust, cleaner reserve, and limb status panel in the corner.");
            EnableDebugHotkeys = cfg.Bind("Debug", "EnableDebugHotkeys", false, "Enable host test keys (F7: +20 rust, F8: sever looked-at/next part, F9: full repair).");
        }
    }
}
