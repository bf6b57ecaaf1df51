using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using VikingLib.Configuration;
using VikingLib.Stats;

using VikingLib.Combat.Stagger;
using VikingLib.SkillSystem;

namespace VikingLib.Patches
{
    /// <summary>
    /// Hooks into Valheim's core locomotion methods (walk, run, crouch).
    /// Falls back to vanilla calculations if the mod is disabled or stats are off.
    /// </summary>
    [HarmonyPatch]
    public static class LocomotionSpeedPatch
    {
        /// <summary>
        /// Prefix for Character.GetJogSpeedFactor.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.GetJogSpeedFactor))]
        [HarmonyPrefix]
        public static bool PrefixCharacterGetJogSpeedFactor(Character __instance, ref float __result)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            {
                return true;
            }

            // Both the Character and Player versions are patched, so a Player override never
            // bypasses the stat.
            __result = CharacterStatManager.GetStat(__instance, CharacterStatType.JogSpeed);
            return false;
        }

        /// <summary>
        /// Prefix for Player.GetJogSpeedFactor.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetJogSpeedFactor))]
        [HarmonyPrefix]
        public static bool PrefixPlayerGetJogSpeedFactor(Player __instance, ref float __result)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            {
                return true;
            }

            __result = CharacterStatManager.GetStat(__instance, CharacterStatType.JogSpeed);
            return false;
        }

        /// <summary>
        /// Prefix for Character.GetRunSpeedFactor.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.GetRunSpeedFactor))]
        [HarmonyPrefix]
        public static bool PrefixCharacterGetRunSpeedFactor(Character __instance, ref float __result)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            {
                return true;
            }

            __result = CharacterStatManager.GetStat(__instance, CharacterStatType.RunSpeed);
            return false;
        }

        /// <summary>
        /// Prefix for Player.GetRunSpeedFactor.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetRunSpeedFactor))]
        [HarmonyPrefix]
        public static bool PrefixPlayerGetRunSpeedFactor(Player __instance, ref float __result)
        {
            // Without skill-based locomotion scaling, fall back to the equipment-only run speed factor.
            if (!VanillaSkillIntegration.EnableLocomotionSpeedScaling)
            {
                // When skill-based scaling is off and the stats are disabled, run speed comes only
                // from equipment: a modifier of -0.1 gives 1 + (-0.15) = 0.85.
                if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
                {
                    __result = 1.0f * (1f + ((Character)__instance).GetEquipmentMovementModifier() * 1.5f);
                    return false;
                }
            }

            // When skill scaling is on and the stats are disabled, the original method runs.
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            {
                return true;
            }

            __result = CharacterStatManager.GetStat(__instance, CharacterStatType.RunSpeed);
            return false;
        }

        /// <summary>
        /// Inserts a call to our dynamic crouch speed stat inside Character.UpdateWalking.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking))]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileUpdateWalking(IEnumerable<CodeInstruction> instructions)
        {
            // Only the first load of m_crouchSpeed is replaced; when it is not found the method
            // stays unchanged.
            var matcher = new CodeMatcher(instructions);

            // Find: ldfld float Character::m_crouchSpeed
            matcher.MatchForward(false,
                new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(Character), nameof(Character.m_crouchSpeed)))
            );

            if (matcher.IsValid)
            {
                // The ldfld instruction loaded 'float m_crouchSpeed' onto the stack.
                // Replace it with a call to a static helper method that consumes 'Character' from the stack.
                matcher.Set(OpCodes.Call, AccessTools.Method(typeof(LocomotionSpeedPatch), nameof(GetCrouchSpeed)));
            }

            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// Static helper used by UpdateWalking transpiler to dynamically read the crouch speed stat.
        /// </summary>
        public static float GetCrouchSpeed(Character character)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            {
                // The field value is kept so behaviour matches the unpatched load when the stats
                // are off.
                return character.m_crouchSpeed;
            }

            return CharacterStatManager.GetStat(character, CharacterStatType.CrouchSpeed);
        }

        /// <summary>
        /// Prefix for SEMan.ApplyStatusEffectSpeedMods to skip vanilla status effect speed modifiers.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
        [HarmonyPrefix]
        public static bool PrefixApplyStatusEffectSpeedMods()
        {
            // Status effect speed is assumed to be part of the custom stats, so applying vanilla
            // mods as well would count them twice.
            if (ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
            {
                // Skip vanilla status effect speed modifiers to prevent double stacking.
                return false; 
            }
            return true;
        }
    }
}
