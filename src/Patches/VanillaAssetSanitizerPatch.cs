using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VikingLib.Patches;

/// <summary>
/// Patches <see cref="ObjectDB"/> initialization (Awake and CopyOtherDB) to scan newly loaded item prefabs.
/// Items that are not helmets, chests, legs or shoulders have any body armor (base or per level) cleared;
/// utility items and trinkets are only cleared when they are vanilla ones.
/// </summary>
[HarmonyPatch]
public static class VanillaAssetSanitizerPatch
{
    /// <summary>
    /// Hashes of prefabs that have been checked, so a later Awake or CopyOtherDB does not scan them
    /// again.
    /// </summary>
    private static readonly HashSet<int> SanitizedHashes = new HashSet<int>();

    /// <summary>
    /// Both prefab names and localisation tokens are listed, since the check matches either one.
    /// </summary>
    private static readonly HashSet<string> VanillaUtilityItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "BeltStrength", "$item_beltstrength",
        "Wishbone", "$item_wishbone",
        "Demister", "$item_demister",
        "IceShoes", "$item_iceshoes",
        "IceSkates", "$item_iceskates"
    };

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    [HarmonyPostfix]
    public static void PostfixAwake(ObjectDB __instance)
    {
        SanitizePrefabs(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    [HarmonyPostfix]
    public static void PostfixCopyOtherDB(ObjectDB __instance)
    {
        SanitizePrefabs(__instance);
    }

    public static void SanitizePrefabs(ObjectDB db)
    {
        if (db == null || db.m_items == null || db.m_items.Count == 0)
            return;

        int cleanedCount = 0;
        for (int i = 0; i < db.m_items.Count; i++)
        {
            GameObject prefab = db.m_items[i];
            if (prefab == null)
                continue;

            // Prefabs are tracked by a stable hash of their name, so a prefab reloaded under the
            // same name is not checked again.
            int prefabHash = prefab.name.GetStableHashCode();
            if (SanitizedHashes.Contains(prefabHash))
                continue;

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop?.m_itemData?.m_shared != null)
            {
                // This is the shared data object, so clearing it affects every instance of the
                // item.
                ItemDrop.ItemData.SharedData fresh = drop.m_itemData.m_shared;
                if (ShouldStripArmor(prefab.name, fresh))
                {
                    // Only items that actually carry armor are counted, keeping the log figure
                    // accurate.
                    if (fresh.m_armor > 0.001f || fresh.m_armorPerLevel > 0.001f)
                    {
                        fresh.m_armor = 0f;
                        fresh.m_armorPerLevel = 0f;
                        cleanedCount++;
                    }
                }
                // Prefabs without ItemDrop data are not recorded, so they are looked at again on
                // every scan.
                SanitizedHashes.Add(prefabHash);
            }
        }

        if (cleanedCount > 0)
            VikingLibPlugin.Log.LogInfo($"Sanitized {cleanedCount} native prefabs with rogue body armor data in ObjectDB.");
    }

    /// <summary>
    /// Determines if the prefab should have its armor stripped.
    /// Worn armor pieces keep their armor; utility items and trinkets are stripped only when they are vanilla ones.
    /// </summary>
    private static bool ShouldStripArmor(string prefabName, ItemDrop.ItemData.SharedData shared)
    {
        ItemDrop.ItemData.ItemType itemType = shared.m_itemType;
        if (itemType == ItemDrop.ItemData.ItemType.Helmet ||
            itemType == ItemDrop.ItemData.ItemType.Chest ||
            itemType == ItemDrop.ItemData.ItemType.Legs ||
            itemType == ItemDrop.ItemData.ItemType.Shoulder)
        {
            return false;
        }

        if (itemType == ItemDrop.ItemData.ItemType.Utility)
        {
            return VanillaUtilityItems.Contains(prefabName) ||
                (!string.IsNullOrEmpty(shared.m_name) && VanillaUtilityItems.Contains(shared.m_name));
        }

        if (itemType == ItemDrop.ItemData.ItemType.Trinket)
        {
            // A trinket counts as vanilla by a "Trinket" prefab prefix or an "$item_trinket" name
            // token.
            return prefabName.StartsWith("Trinket", StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrEmpty(shared.m_name) && shared.m_name.StartsWith("$item_trinket", StringComparison.OrdinalIgnoreCase));
        }

        // Any other type, weapons and shields included, always has its body armor cleared.
        return true;
    }
}
