/*
 * Two Harmony prefixes scale combat values by character stats before the game method runs. One
 * multiplies a horizontal or vertical attack's range by the attacker's melee reach. The other
 * multiplies fall damage by the hit character's fall resistance. Both skip stats within 0.001 of
 * 1.
 */
using HarmonyLib;
using UnityEngine;
using VikingLib.Configuration;
using VikingLib.Stats;

namespace VikingLib.Patches;

/// <summary>Multiplies the current melee weapon's attack range by the character's melee reach stat.</summary>
[HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
public static class MeleeReachPatch
{
    [HarmonyPrefix]
    public static void Prefix(Attack __instance, Humanoid character)
    {
        if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value || character == null)
            return;

        // Only horizontal and vertical swings count as melee here; other attack types keep their
        // range.
        if (__instance.m_attackType != Attack.AttackType.Horizontal && __instance.m_attackType != Attack.AttackType.Vertical)
            return;

        float reach = CharacterStatManager.GetStat(character, CharacterStatType.MeleeReach);
        // Example: reach 1.25 turns range 2 into 2.5, while reach 0 is floored to 0.1 and gives
        // 0.2.
        if (Mathf.Abs(reach - 1f) > 0.001f)
            __instance.m_attackRange *= Mathf.Max(0.1f, reach);
    }
}

/// <summary>Multiplies the player's incoming fall damage by their fall resistance stat.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class FallResistancePatch
{
    [HarmonyPrefix]
    public static void Prefix(Character __instance, HitData hit)
    {
        // The hit-type check runs before the config reads, so non-fall hits return at once.
        if (hit == null || hit.m_hitType != HitData.HitType.Fall)
            return;

        if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            return;

        float resistance = CharacterStatManager.GetStat(__instance, CharacterStatType.ResistanceFall);
        // Resistance 0.5 halves a 40 damage fall to 20; negative stats clamp to 0, so damage never
        // goes below zero.
        if (Mathf.Abs(resistance - 1f) > 0.001f)
            hit.m_damage.m_damage *= Mathf.Max(0f, resistance);
    }
}
