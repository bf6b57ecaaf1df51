/*
 * Harmony prefixes replace both Character.GetRandomSkillFactor and Player.GetRandomSkillFactor
 * with DamageRollPipeline.RollFactor while the mod is enabled.
 */
using HarmonyLib;
using UnityEngine;
using VikingLib.Combat.Roll;
using VikingLib.Configuration;

namespace VikingLib.Patches
{
    [HarmonyPatch]
    public static class CharacterSkillRollPatch
    {
        /// <summary>
        /// Returning false skips the original and makes Harmony use __result; with the mod off or
        /// no instance, the original runs.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.GetRandomSkillFactor))]
        [HarmonyPrefix]
        public static bool PrefixCharacter(Character __instance, Skills.SkillType skill, ref float __result)
        {
            if (ModConfig.ModEnabled.Value && __instance != null)
            {
                __result = DamageRollPipeline.RollFactor(__instance, skill);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Player has its own GetRandomSkillFactor, so it is patched separately with identical
        /// logic.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetRandomSkillFactor))]
        [HarmonyPrefix]
        public static bool PrefixPlayer(Player __instance, Skills.SkillType skill, ref float __result)
        {
            if (ModConfig.ModEnabled.Value && __instance != null)
            {
                __result = DamageRollPipeline.RollFactor(__instance, skill);
                return false;
            }
            return true;
        }
    }
}
