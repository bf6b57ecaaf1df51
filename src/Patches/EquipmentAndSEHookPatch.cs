/*
 * Keeps the character stat system in step with vanilla state by re-syncing equipment, food and
 * status effects after each hooked vanilla call that changes them: modifier updates, equipping and
 * unequipping, and adding or removing status effects. Every postfix first checks that both the mod
 * and character stats are enabled, so turning either off leaves whatever the adapters last synced.
 * Food is synced only for Player instances, and among status-effect changes only for the overload
 * that adds a StatusEffect object.
 */
using System;
using HarmonyLib;
using UnityEngine;
using VikingLib.Stats;
using VikingLib.Configuration;

namespace VikingLib.Patches
{
    [HarmonyPatch]
    public static class EquipmentAndSEHookPatch
    {
        /// <summary>
        /// UpdateModifiers is patched on Player, so food is synced here without a type check.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdateModifiers")]
        [HarmonyPostfix]
        public static void PostfixUpdateModifiers(Player __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value) return;
            VanillaEquipmentAdapter.SyncEquipment(__instance);
            VanillaFoodAdapter.SyncFood(__instance);
        }

        /// <summary>
        /// EquipItem and UnequipItem run on any Humanoid, so equipment is synced for every
        /// humanoid, while food sync waits for the pattern match to confirm a Player.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyPostfix]
        public static void PostfixEquipItem(Humanoid __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value) return;
            VanillaEquipmentAdapter.SyncEquipment(__instance);
            if (__instance is Player player)
            {
                VanillaFoodAdapter.SyncFood(player);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        [HarmonyPostfix]
        public static void PostfixUnequipItem(Humanoid __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value) return;
            VanillaEquipmentAdapter.SyncEquipment(__instance);
            if (__instance is Player player)
            {
                VanillaFoodAdapter.SyncFood(player);
            }
        }

        /// <summary>
        /// The explicit parameter-type arrays pick one AddStatusEffect overload each; this one
        /// takes a StatusEffect instance and is the only status-effect hook that also re-syncs
        /// food.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        [HarmonyPostfix]
        public static void PostfixAddStatusEffect(SEMan __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value) return;
            // GetCharacter maps the manager back to its character; a null result skips the sync.
            Character character = CharacterStatsHelper.GetCharacter(__instance);
            if (character != null)
            {
                VanillaStatusEffectAdapter.SyncStatusEffects(character);
                if (character is Player player)
                {
                    VanillaFoodAdapter.SyncFood(player);
                }
            }
        }

        /// <summary>
        /// The hash overload names the effect by an int id and re-syncs only status effects.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        [HarmonyPostfix]
        public static void PostfixAddStatusEffectHash(SEMan __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value) return;
            Character character = CharacterStatsHelper.GetCharacter(__instance);
            if (character != null)
            {
                VanillaStatusEffectAdapter.SyncStatusEffects(character);
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.RemoveStatusEffect), new Type[] { typeof(StatusEffect), typeof(bool) })]
        [HarmonyPostfix]
        public static void PostfixRemoveStatusEffect(SEMan __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value) return;
            Character character = CharacterStatsHelper.GetCharacter(__instance);
            if (character != null)
            {
                VanillaStatusEffectAdapter.SyncStatusEffects(character);
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.RemoveStatusEffect), new Type[] { typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        public static void PostfixRemoveStatusEffectHash(SEMan __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value) return;
            Character character = CharacterStatsHelper.GetCharacter(__instance);
            if (character != null)
            {
                VanillaStatusEffectAdapter.SyncStatusEffects(character);
            }
        }

        /// <summary>
        /// After all effects are cleared, this postfix re-syncs the character's status effects
        /// once.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.RemoveAllStatusEffects))]
        [HarmonyPostfix]
        public static void PostfixRemoveAllStatusEffects(SEMan __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value) return;
            Character character = CharacterStatsHelper.GetCharacter(__instance);
            if (character != null)
            {
                VanillaStatusEffectAdapter.SyncStatusEffects(character);
            }
        }
    }
}
