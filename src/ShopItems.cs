/*
 * Builds and registers three purchasable items once, by cloning a vanilla small health pack
 * prefab. RegisterAll finds a donor prefab and its color preset, then makes an inactive holder
 * that survives scene loads. BuildAndRegister turns one clone per item into a custom item: it
 * strips the health pack behaviour but keeps its sounds, hides the donor visuals and colliders,
 * and adds a model and a sized grab box. It also creates fresh Item and Value assets, attaches a
 * RustyConsumableItem of the given kind and registers the result with REPOLib. SpawnItemOnHost
 * spawns a registered item, and only the master client or a singleplayer game may do so.
 */
using System.Linq;
using UnityEngine;
using REPOLib.Extensions;
using REPOLib.Modules;

namespace RustyBots;

internal static class ShopItems
{
    /// <summary>
    /// Used both as the prefab name and as the Item asset name.
    /// </summary>
    internal const string StainlessAssetName = "Item RustyBots Stainless";
    internal const string SandpaperAssetName = "Item RustyBots Sandpaper";
    internal const string RepairPodAssetName = "Item RustyBots Repair Station";

    /// <summary>
    /// Null until RegisterAll succeeds, and stays null for any item REPOLib refuses to register.
    /// </summary>
    internal static Item StainlessItem { get; private set; }
    internal static Item SandpaperItem { get; private set; }
    internal static Item RepairPodItem { get; private set; }

    /// <summary>
    /// Parent of all item prefab clones. It is kept inactive, so the clones stay dormant templates
    /// instead of live scene objects.
    /// </summary>
    private static GameObject _holder;
    private static bool _registered;

    internal static void RegisterAll(RustConfig cfg)
    {
        // _registered is set only after the three builds, so a failed donor search leaves a later
        // call free to try again.
        if (_registered) return;
        var donor = FindDonorHealthPackPrefab(out var donorColorPreset);
        if (!donor)
        {
            Plugin.LogError("Could not find vanilla Health Pack item prefab in Resources; custom shop items disabled.");
            return;
        }

        _holder = new GameObject("RustyBots_ItemPrefabs");
        _holder.SetActive(false);
        // Keeps the prefab templates alive across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(_holder);
        StainlessItem = BuildAndRegister(donor, donorColorPreset,
            assetName: StainlessAssetName,
            displayName: "Stainless Cleaner",
            description: "Sprays anti-corrosion coat across the whole semibot; leftover units block future rust.",
            modelName: "stainless_spray",
            iconName: "icon_stainless",
            colliderSize: new Vector3(0.16f, 0.36f, 0.16f),
            volume: SemiFunc.itemVolume.small,
            type: SemiFunc.itemType.healthPack,
            minPlayers: 1,
            maxInShop: 2,
            maxOwned: 8,
            basePriceK: cfg.StainlessShopPriceK.Value,
            kind: RustyItemKind.StainlessCleaner);
        SandpaperItem = BuildAndRegister(donor, donorColorPreset,
            assetName: SandpaperAssetName,
            displayName: "Rust Sandpaper",
            description: "Co-op abrasive block: scrub one teammate's limb to strip rust and coat that part (-2..3 HP).",
            modelName: "rust_sandpaper",
            iconName: "icon_sandpaper",
            colliderSize: new Vector3(0.18f, 0.16f, 0.30f),
            volume: SemiFunc.itemVolume.small,
            type: SemiFunc.itemType.tool,
            minPlayers: 2,
            maxInShop: 2,
            maxOwned: 8,
            basePriceK: cfg.SandpaperShopPriceK.Value,
            kind: RustyItemKind.RustSandpaper);
        RepairPodItem = BuildAndRegister(donor, donorColorPreset,
            assetName: RepairPodAssetName,
            displayName: "Semibot Repair Pod",
            description: "Field maintenance unit: restores severed limbs and removes all rust on nearby semibots.",
            modelName: "repair_pod",
            iconName: "icon_repair",
            colliderSize: new Vector3(0.46f, 0.38f, 0.40f),
            volume: SemiFunc.itemVolume.medium,
            type: SemiFunc.itemType.tool,
            minPlayers: 1,
            maxInShop: 1,
            maxOwned: 4,
            basePriceK: cfg.RepairStationBaseCostK.Value,
            kind: RustyItemKind.RepairPod);
        _registered = true;
        Plugin.LogInfo("Registered custom shop items: Stainless Cleaner, Rust Sandpaper, Semibot Repair Pod.");
    }

    /// <summary>
    /// Searches in three stages: two known resource paths, then Item assets by exact name or any
    /// health pack item with a valid prefab reference, then any Items prefab with ItemHealthPack or
    /// with both ItemAttributes and ItemToggle. Returns null when all stages fail, and the color
    /// preset may stay null even when a prefab is found.
    /// </summary>
    private static GameObject FindDonorHealthPackPrefab(out ColorPresets donorColorPreset)
    {
        donorColorPreset = null;
        foreach (var resourcePath in new[] { "Items/Item Health Pack Small", "Items/Items/Item Health Pack Small" })
        {
            var prefab = Resources.Load<GameObject>(resourcePath);
            if (prefab && prefab.GetComponent<ItemHealthPack>()
                && prefab.TryGetComponent<ItemAttributes>(out var prefabAttributes))
            {
                donorColorPreset = prefabAttributes.item ? prefabAttributes.item.colorPreset : null;
                return prefab;
            }
        }
        var items = Resources.LoadAll<Item>("ScriptableObjects");
        var donorItem = items.FirstOrDefault(i => i && i.name == "Item Health Pack Small") ??
                        items.FirstOrDefault(i => i && i.itemType == SemiFunc.itemType.healthPack
                                                    && i.prefab != null && i.prefab.IsValid());
        if (donorItem != null)
        {
            donorColorPreset = donorItem.colorPreset;
            var prefab = Resources.Load<GameObject>(donorItem.prefab.ResourcePath);
            if (prefab) return prefab;
        }
        var fallbackPrefabs = Resources.LoadAll<GameObject>("Items");
        var fallbackPrefab = fallbackPrefabs.FirstOrDefault(p => p && p.GetComponent<ItemHealthPack>()) ??
            fallbackPrefabs.FirstOrDefault(p => p && p.GetComponent<ItemAttributes>()
                                              && p.GetComponent<ItemToggle>());
        if (fallbackPrefab && fallbackPrefab.TryGetComponent<ItemAttributes>(out var fallbackAttributes)
            && fallbackAttributes.item)
            donorColorPreset = fallbackAttributes.item.colorPreset;
        return fallbackPrefab;
    }

    private static Item BuildAndRegister(GameObject donorPrefab, ColorPresets colorPreset,
        string assetName, string displayName, string description, string modelName, string iconName, Vector3 colliderSize,
        SemiFunc.itemVolume volume, SemiFunc.itemType type, int minPlayers,
        int maxInShop, int maxOwned, int basePriceK, RustyItemKind kind)
    {
        // The clone is parented under the inactive holder, so it starts inactive as well.
        var prefab = UnityEngine.Object.Instantiate(donorPrefab, _holder.transform);
        prefab.name = assetName;

        Sound donorSoundUse = null;
        Sound donorSoundReject = null;
        // The use and reject sounds are read before the health pack component is destroyed, so the
        // custom item can reuse them.
        var healthPack = prefab.GetComponent<ItemHealthPack>();
        if (healthPack)
        {
            donorSoundUse = healthPack.soundUse;
            donorSoundReject = healthPack.soundReject;
            // DestroyImmediate removes the component right away instead of at frame end, so the
            // prefab is already free of it when it is registered.
            UnityEngine.Object.DestroyImmediate(healthPack);
        }
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;
        foreach (var light in prefab.GetComponentsInChildren<PropLight>(true))
            light.gameObject.SetActive(false);
        // Lights under a SemiIconMaker stay on, so icon rendering remains lit.
        foreach (var light in prefab.GetComponentsInChildren<Light>(true))
            if (!light.GetComponentInParent<SemiIconMaker>(true))
                light.enabled = false;
        // Every donor collider is turned off. The grab collider below is then reset and given a
        // box sized for the new model, e.g. 0.18 × 0.16 × 0.30 for sandpaper.
        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            collider.enabled = false;
        var grabCollider = prefab.GetComponentInChildren<PhysGrabObjectCollider>(true);
        if (grabCollider)
        {
            var colliderTransform = grabCollider.transform;
            colliderTransform.localPosition = Vector3.zero;
            colliderTransform.localRotation = Quaternion.identity;
            colliderTransform.localScale = Vector3.one;
            // Reuses the grab collider's BoxCollider if it has one, otherwise adds a new box.
            var rayCollider = colliderTransform.GetComponent<BoxCollider>() ??
                colliderTransform.gameObject.AddComponent<BoxCollider>();
            rayCollider.center = Vector3.zero;
            rayCollider.size = colliderSize;
            rayCollider.enabled = true;
        }
        ModVisuals.AttachModel(modelName, prefab.transform, false, 4f, out _);

        var reg = ScriptableObject.CreateInstance<Item>();
        reg.name = assetName;
        reg.status = Item.Status.Live;
        reg.disabled = false;
        reg.itemName = displayName;
        reg.description = description;
        reg.itemType = type;
        reg.emojiIcon = SemiFunc.emojiIcon.Emoji_None;
        reg.itemVolume = volume;
        reg.itemSecretShopType = SemiFunc.itemSecretShopType.None;
        reg.colorPreset = colorPreset;
        reg.maxAmount = maxOwned;
        reg.maxAmountInShop = maxInShop;
        reg.minPlayerCount = minPlayers;
        reg.maxPurchase = false;
        reg.physicalItem = true;
        reg.hideFlags = HideFlags.DontUnloadUnusedAsset;

        var value = ScriptableObject.CreateInstance<Value>();
        value.name = assetName + " Value";
        // The config value is in thousands of 250-unit steps: 4 gives 1000, and 0 or a negative
        // value is raised to 250. Min and max are equal, so the price is fixed.
        var price = Mathf.Max(250f, basePriceK * 250f);
        value.valueMin = price;
        value.valueMax = price;
        value.hideFlags = HideFlags.DontUnloadUnusedAsset;
        reg.value = value;

        // The prefab's ItemAttributes now points at the new Item asset, so the shop and REPOLib
        // see the custom name, price and limits.
        var attributes = prefab.GetComponent<ItemAttributes>();
        attributes.item = reg;
        var icon = ModVisuals.LoadIcon(iconName);
        if (icon) attributes.icon = icon;
        var toggle = prefab.GetComponent<ItemToggle>();
        if (toggle) toggle.playSound = true;

        // This component holds the item's behaviour, chosen by Kind, and plays the reused donor
        // sounds.
        var consumable = prefab.AddComponent<RustyConsumableItem>();
        consumable.Kind = kind;
        consumable.SoundUse = donorSoundUse;
        consumable.SoundReject = donorSoundReject;

        // A rejected registration returns null, leaving the matching item property null.
        if (Items.RegisterItem(attributes) == null)
        {
            Plugin.LogError("REPOLib failed to register shop item '" + assetName + "'.");
            return null;
        }
        return reg;
    }

    internal static GameObject SpawnItemOnHost(Item item, Vector3 pos, Quaternion rot)
    {
        // Returns null for a missing item or on a non-host client, and callers treat null as a
        // failed spawn.
        if (!item || !SemiFunc.IsMasterClientOrSingleplayer()) return null;
        return Items.SpawnItem(item, pos, rot);
    }
}
