/*
 * Harmony prefix and postfix pairs wrap game methods that drain equipment durability. The prefix
 * captures a DurabilitySnapshot of the character's equipped items that use durability, and the
 * patched method then runs. The postfix shrinks whatever durability was lost. The snapshot passes
 * from prefix to postfix through Harmony's __state, so each call carries its own copy. A null
 * snapshot means nothing is rescaled, which covers disabled config, non-owned characters,
 * efficiency at or below 0.001, and no durability gear.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using VikingLib.Configuration;
using VikingLib.Stats;

namespace VikingLib.Patches;

/// <summary>
/// Builds a snapshot of equipped durability values and scales down the durability drain the patched method applies
/// by the owner's durability efficiency stat.
/// </summary>
public sealed class DurabilitySnapshot
{
    /// <summary>
    /// _items and _before are parallel arrays: _before[i] is the durability of _items[i] when
    /// Capture ran.
    /// </summary>
    private readonly ItemDrop.ItemData[] _items;
    private readonly float[] _before;
    private readonly float _multiplier;

    private DurabilitySnapshot(ItemDrop.ItemData[] items, float[] before, float multiplier)
    {
        _items = items;
        _before = before;
        _multiplier = multiplier;
    }

    public static DurabilitySnapshot Capture(Humanoid humanoid)
    {
        if (humanoid == null || !ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            return null;
        // Characters not owned by this instance are skipped, so only the owning instance rescales
        // their gear.
        if (!humanoid.IsOwner())
            return null;
        float efficiency = CharacterStatManager.GetStat(humanoid, CharacterStatType.DurabilityEfficiency);
        if (efficiency <= 0.001f)
            return null;

        // Example: efficiency 0.5 gives a multiplier of 1/1.5, about 0.667, and efficiency 1
        // halves every drain.
        float multiplier = 1f / Mathf.Max(0.01f, 1f + efficiency);
        List<ItemDrop.ItemData> equipped = humanoid.GetInventory()?.GetEquippedItems();
        if (equipped == null || equipped.Count == 0)
            return null;

        List<ItemDrop.ItemData> candidates = new List<ItemDrop.ItemData>(equipped.Count);
        foreach (ItemDrop.ItemData item in equipped)
        {
            if (item?.m_shared != null && item.m_shared.m_useDurability)
                candidates.Add(item);
        }
        if (candidates.Count == 0)
            return null;

        // Only durability values are copied here; the items themselves are kept by reference so
        // Apply can write back to them.
        float[] before = new float[candidates.Count];
        for (int i = 0; i < candidates.Count; i++)
            before[i] = candidates[i].m_durability;
        return new DurabilitySnapshot(candidates.ToArray(), before, Mathf.Max(0f, multiplier));
    }

    public void Apply()
    {
        for (int i = 0; i < _items.Length; i++)
        {
            float after = _items[i].m_durability;
            // Unchanged or raised durability, such as from a repair, is left exactly as the
            // patched method set it.
            if (after >= _before[i])
                continue;

            float drained = _before[i] - after;
            // Example: before 100, after 94, multiplier 0.5 gives drained 6 and a result of 97;
            // the 0 floor keeps durability from going negative.
            _items[i].m_durability = Mathf.Max(0f, _before[i] - drained * _multiplier);
        }
    }
}

/// <summary>Scales durability drain performed by <see cref="Attack"/> helpers — melee swings, area attacks, projectiles and non-attacks.</summary>
[HarmonyPatch]
public static class AttackDurabilityPatch
{
    [HarmonyTargetMethods]
    public static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.DeclaredMethod(typeof(Attack), "DoMeleeAttack");
        yield return AccessTools.DeclaredMethod(typeof(Attack), "DoAreaAttack");
        yield return AccessTools.DeclaredMethod(typeof(Attack), "ProjectileAttackTriggered");
        yield return AccessTools.DeclaredMethod(typeof(Attack), "DoNonAttack");
    }

    [HarmonyPrefix]
    public static void Prefix(Attack __instance, out DurabilitySnapshot __state)
    {
        // The character comes from HumanoidAttackHelper, and a null result makes Capture return
        // null, so Postfix does nothing.
        __state = DurabilitySnapshot.Capture(Combat.Attacks.HumanoidAttackHelper.GetCharacter(__instance));
    }

    [HarmonyPostfix]
    public static void Postfix(DurabilitySnapshot __state)
    {
        __state?.Apply();
    }
}

/// <summary>Scales durability drain performed by <see cref="Humanoid"/> or equipment helpers.</summary>
[HarmonyPatch]
public static class EquipmentDurabilityPatch
{
    [HarmonyTargetMethods]
    public static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.DeclaredMethod(typeof(Humanoid), "BlockAttack");
        yield return AccessTools.DeclaredMethod(typeof(Humanoid), "DrainEquipedItemDurability");
        yield return AccessTools.DeclaredMethod(typeof(Player), "UpdatePlacement");
        yield return AccessTools.DeclaredMethod(typeof(Player), "DamageArmorDurability");
    }

    [HarmonyPrefix]
    public static void Prefix(Humanoid __instance, out DurabilitySnapshot __state)
    {
        // The Player targets bind here too, because Player derives from Humanoid.
        __state = DurabilitySnapshot.Capture(__instance);
    }

    [HarmonyPostfix]
    public static void Postfix(DurabilitySnapshot __state)
    {
        __state?.Apply();
    }
}
