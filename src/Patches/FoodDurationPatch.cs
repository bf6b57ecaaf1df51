using HarmonyLib;
using VikingLib.Configuration;
using VikingLib.Stats;
using UnityEngine;

namespace VikingLib.Patches;

/// <summary>
/// Harmony prefix patch for Player.UpdateFood to decay food timers based on the player's FoodDurationMultiplier stat.
/// </summary>
[HarmonyPatch(typeof(Player), "UpdateFood")]
public static class FoodDurationPatch
{
    [HarmonyPrefix]
    public static void Prefix(Player __instance, ref float dt, bool forceUpdate)
    {
        // Forced updates and zero steps pass through so they are never rescaled.
        if (forceUpdate || dt <= 0f)
            return;

        if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            return;

        // Only the local player's food timers are scaled.
        if (__instance != Player.m_localPlayer)
            return;

        float multiplier = CharacterStatManager.GetStat(__instance, CharacterStatType.FoodDurationMultiplier);
        if (Mathf.Abs(multiplier - 1.0f) > 0.001f)
        {
            // Dividing dt stretches food; multiplier 2 halves the decay per tick. The 0.01 floor
            // caps the stretch at 100x and avoids dividing by zero.
            dt /= Mathf.Max(0.01f, multiplier);
        }
    }
}
