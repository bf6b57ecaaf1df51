using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using System.Reflection.Emit;
using VikingLib.Configuration;
using VikingLib.SkillSystem;
using VikingLib.Stats;
using VikingLib.Combat.Attacks;

namespace VikingLib.Patches.SkillChannels
{
    /// <summary>
    /// Harmony patches that route vanilla combat formulas through server skill-scaling switches
    /// and, when character stats are enabled, through stat multipliers instead.
    /// </summary>
    [HarmonyPatch]
    public static class SkillCombatPatches
    {
        [HarmonyPatch(typeof(Humanoid), "GetAttackDrawPercentage")]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileGetAttackDrawPercentage(IEnumerable<CodeInstruction> instructions)
        {
            // If the Lerp is not found, the method is returned unchanged and draw time stays
            // vanilla.
            var matcher = new CodeMatcher(instructions);

            // Find the Lerp call that computes the draw duration
            // float num3 = Mathf.Lerp(attackDrawDuration, attackDrawDuration * 0.5f, skillFactor);
            matcher.MatchForward(false,
                new CodeMatch(OpCodes.Call, AccessTools.Method(typeof(Mathf), nameof(Mathf.Lerp), new Type[] { typeof(float), typeof(float), typeof(float) }))
            );

            // Ldarg_0 goes after Lerp's three operands, so the stack holds (min, max, factor,
            // this), which matches CalculateBowDrawDuration's signature.
            if (matcher.IsValid)
            {
                // Push 'this' (Humanoid) onto the stack right before the Lerp
                matcher.Insert(new CodeInstruction(OpCodes.Ldarg_0));
                
                // Advance past our inserted instruction to the Lerp
                matcher.Advance(1);

                // Replace the Lerp call with our custom evaluation method
                matcher.SetInstruction(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SkillCombatPatches), nameof(CalculateBowDrawDuration))));
            }

            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// Stands in for Mathf.Lerp(a, b, t), so the first three parameters keep Lerp's stack order
        /// and the Humanoid pushed by the transpiler arrives last.
        /// </summary>
        public static float CalculateBowDrawDuration(float minDuration, float maxDuration, float skillFactor, Humanoid humanoid)
        {
            // Phase 4: Bow Draw Speed (gated by fixed mastery — no raise-skill bonus)
            if (humanoid != null && ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
            {
                // With stats enabled, the skill factor is ignored and the draw duration comes only
                // from the stat. For example, 2s at 1.25x speed gives 1.6s.
                float drawSpeedMod = CharacterStatManager.GetStat(humanoid, CharacterStatType.BowDrawSpeed);
                // Divide duration by speed multiplier (e.g., 1.2x speed = shorter duration)
                return minDuration / Mathf.Max(0.01f, drawSpeedMod);
            }

            // Context-suppressed scaling for bows: fixed mastery at 0, flat skill at 1
            float effectiveFactor = VanillaSkillIntegration.EnableRangedDrawScaling ? skillFactor : 0;
            // With scaling off, the factor is 0, so every character draws as if unskilled.
            return Mathf.Lerp(minDuration, maxDuration, effectiveFactor);
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeaponLoadingTime))]
        [HarmonyPrefix]
        public static bool PrefixGetWeaponLoadingTime(ItemDrop.ItemData __instance, ref float __result)
        {
            // Weapons that do not reload report a loading time of 1, and the original method never
            // runs.
            if (__instance.m_shared?.m_attack?.m_requiresReload != true)
            {
                __result = 1f;
                return false;
            }

            // The stat branch and the skill branch both start from the item's raw reload time.
            float baseReloadTime = __instance.m_shared.m_attack.m_reloadTime;
            
            // Phase 4: Crossbow Reload Speed (gated by fixed mastery — no raise-skill bonus)
            if (Player.m_localPlayer != null && ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
            {
                // The stat is always read from the local player, not from whoever holds the item.
                // The 0.01 floor keeps a zero or negative stat from dividing by zero.
                float reloadSpeedMod = CharacterStatManager.GetStat(Player.m_localPlayer, CharacterStatType.CrossbowReloadSpeed);
                // Divide reload time by speed multiplier (e.g., 1.2x speed = shorter reload)
                __result = baseReloadTime / Mathf.Max(0.01f, reloadSpeedMod);
                return false;
            }

            // Context-suppressed scaling for crossbows: fixed mastery at 0, flat skill at 1
            if (VanillaSkillIntegration.EnableRangedDrawScaling && Player.m_localPlayer != null)
            {
                float skillFactor = Player.m_localPlayer.GetSkillFactor(__instance.m_shared.m_skillType);
                // At full skill (factor 1) the reload time is halved. For example, 4s becomes 2s,
                // and at factor 0.5 it becomes 3s.
                baseReloadTime = Mathf.Lerp(baseReloadTime, baseReloadTime * 0.5f, skillFactor);
            }

            // Returns false in every path, so the original GetWeaponLoadingTime is always skipped.
            __result = baseReloadTime;
            return false;
        }

        /// <summary>
        /// Apply crossbow reload stamina efficiency after EnqueueAction creates the reload action.
        /// The reload stamina drain is baked into the QueuedAction at enqueue time, so we must
        /// adjust it in the action queue after EnqueueAction returns.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.QueueReloadAction))]
        [HarmonyPostfix]
        public static void PostfixQueueReloadAction(Player __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            {
                return;
            }

            // The reload action is the last entry in the action queue
            var actionQueue = _actionQueueRef(__instance);
            if (actionQueue == null || actionQueue.Count == 0)
            {
                return;
            }

            // Assumes QueueReloadAction appended its action last. The type check keeps an
            // unrelated trailing action from being changed.
            var lastAction = actionQueue[actionQueue.Count - 1];
            // A zero drain is left alone, so nothing is scaled when reloading is free.
            if (lastAction != null && lastAction.m_type == Player.MinorActionData.ActionType.Reload && lastAction.m_staminaDrain > 0f)
            {
                lastAction.m_staminaDrain = CharacterStatManager.GetEffectiveActionCost(lastAction.m_staminaDrain, __instance, CharacterStatType.CrossbowReloadStaminaEfficiency);
            }
        }

        /// <summary>
        /// The queue is private on Player, so it is reached through a cached field reference by
        /// name.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> _actionQueueRef =
            AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue");

        [HarmonyPatch(typeof(Skills), "GetRandomSkillRange")]
        [HarmonyPrefix]
        public static bool PrefixGetRandomSkillRange(ref float min, ref float max, Skills.SkillType skillType)
        {
            // If disabled, completely bypass scaling by returning fixed bounds
            if (!VanillaSkillIntegration.EnableDamageRollScaling)
            {
                // Both bounds are replaced and the original is skipped, so damage rolls ignore
                // skill entirely.
                min = VanillaSkillIntegration.FixedDamageRollLowerBound;
                max = VanillaSkillIntegration.FixedDamageRollUpperBound;
                return false;
            }
            
            // With scaling on, the original skill-based range is used unchanged.
            return true;
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileBlockAttack(IEnumerable<CodeInstruction> instructions)
        {
            // The same transpiler handles two separate rewrites: the GetBlockPower call and every
            // GetSkillLevel call.
            var matcher = new CodeMatcher(instructions);

            // Find the GetBlockPower call
            // float num2 = (secondaryAttack ? blockItem.GetSecondaryAttack().m_blockPowerPenaltyModifier : 1f) * blockItem.GetBlockPower(skillFactor);
            var getBlockPowerMethod = AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower), new Type[] { typeof(float) });
            
            matcher.MatchForward(false,
                new CodeMatch(OpCodes.Callvirt, getBlockPowerMethod)
            );

            // Ldarg_0 follows the item and skillFactor already on the stack. The instance callvirt
            // becomes a static call whose first parameter is the item.
            if (matcher.IsValid)
            {
                // Push 'this' (Humanoid) onto the stack right before the GetBlockPower call
                // so we have: [blockItem, skillFactor, this]
                matcher.Insert(new CodeInstruction(OpCodes.Ldarg_0));

                // Advance past our inserted instruction to the original callvirt
                matcher.Advance(1);

                // Replace the call instruction with our custom evaluation method
                matcher.SetInstruction(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SkillCombatPatches), nameof(GetEffectiveBlockPower))));
            }

            // Find the GetSkillLevel call for blockSkillLevel
            // float blockSkillLevel = this.GetSkillLevel(blockItem.m_shared.m_blockSkill);
            var getSkillLevelMethod = AccessTools.Method(typeof(Character), nameof(Character.GetSkillLevel), new Type[] { typeof(Skills.SkillType) });
            
            // Iterate over the instruction list and replace every matching call.
            var codes = new List<CodeInstruction>(matcher.InstructionEnumeration());
            for (int i = 0; i < codes.Count; i++)
            {
                // Every GetSkillLevel(SkillType) call in BlockAttack is redirected, not just the
                // first one. The static replacement takes the Character receiver as its first
                // argument.
                if (codes[i].Calls(getSkillLevelMethod))
                {
                    codes[i] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SkillCombatPatches), nameof(GetBlockSkillLevel)));
                }
            }

            // If GetBlockPower was not matched, the GetSkillLevel replacement still applies.
            return codes;
        }

        /// <summary>
        /// Runs in place of blockItem.GetBlockPower(skillFactor). The stat branch starts from base
        /// block power at the item's quality and drops the skill term.
        /// </summary>
        public static float GetEffectiveBlockPower(ItemDrop.ItemData item, float skillFactor, Humanoid humanoid)
        {
            // Base raw block power (without quality upgrades)
            float baseBlockPower = item.GetBaseBlockPower(item.m_quality);
            
            // Phase 4: Block Power Multiplier (gated by fixed mastery — no raise-skill bonus)
            if (ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
            {
                // With stats on, the stat multiplier fully replaces skill scaling. For example,
                // base 40 at 1.5x gives 60.
                float blockPowerMod = CharacterStatManager.GetStat(humanoid, CharacterStatType.BlockPowerMultiplier);
                return baseBlockPower * blockPowerMod;
            }

            // Context-suppressed scaling: fixed mastery at 0, flat skill factor at 1
            float effectiveSkillFactor = VanillaSkillIntegration.EnableBlockPowerScaling ? skillFactor : 0f;
            // Passing 0 makes GetBlockPower return its unskilled value, which matches the
            // tooltip's fallback.
            return item.GetBlockPower(effectiveSkillFactor);
        }

        /// <summary>
        /// Returning 0 keeps any skill-level-based part of the block calculation in line with the
        /// suppressed block power.
        /// </summary>
        public static float GetBlockSkillLevel(Character character, Skills.SkillType skillType)
        {
            if (!VanillaSkillIntegration.EnableBlockPowerScaling)
            {
                return 0f; // Fixed mastery at 0
            }
            return character.GetSkillLevel(skillType);
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        [HarmonyPostfix]
        public static void PostfixBlockAttack(Humanoid __instance, bool __result)
        {
            // Only a successful block uses up a BlockParry charge, one per block.
            if (__result && ModConfig.ModEnabled.Value)
            {
                StatusEffects.StatusEffectRegistry.ConsumeCharges(__instance, StatusEffects.ChargeConsumeTrigger.BlockParry, 1);
            }
        }

        /// <summary>
        /// Mirrors GetEffectiveBlockPower so the tooltip shows the same number as combat. The stat
        /// comes from the local player.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPowerTooltip))]
        [HarmonyPrefix]
        public static bool PrefixGetBlockPowerTooltip(ItemDrop.ItemData __instance, int quality, ref float __result)
        {
            // Apply the same Phase 4 block power multiplier as the combat formula
            if (Player.m_localPlayer != null && ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
            {
                float baseBlockPower = __instance.GetBaseBlockPower(quality);
                float blockPowerMod = CharacterStatManager.GetStat(Player.m_localPlayer, CharacterStatType.BlockPowerMultiplier);
                __result = baseBlockPower * blockPowerMod;
                return false;
            }

            // Context-suppressed scaling: fixed mastery at 0, flat skill factor at 1
            if (!VanillaSkillIntegration.EnableBlockPowerScaling)
            {
                // The tooltip uses the given quality, not the item's own, so it matches what the
                // combat formula returns with a factor of 0.
                __result = __instance.GetBlockPower(quality, 0f); // skillFactor = 0
                return false;
            }

            // With scaling on and stats off, the vanilla tooltip is left as it is.
            return true;
        }

        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileFireProjectileBurst(IEnumerable<CodeInstruction> instructions)
        {
            // The m_skillAccuracy field load anchors the search, so only the Lerp after it is
            // replaced, not an earlier one.
            var matcher = new CodeMatcher(instructions);

            // Find the skill accuracy load, then the Lerp call that computes the spread
            matcher.MatchForward(false,
                new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(Attack), "m_skillAccuracy"))
            );

            if (matcher.IsValid)
            {
                matcher.MatchForward(false,
                    new CodeMatch(OpCodes.Call, AccessTools.Method(typeof(Mathf), nameof(Mathf.Lerp), new Type[] { typeof(float), typeof(float), typeof(float) }))
                );

                if (matcher.IsValid)
                {
                    // Push 'this' (Attack) onto the stack right before the Lerp
                    matcher.Insert(new CodeInstruction(OpCodes.Ldarg_0));

                    // Advance past our inserted instruction to the Lerp
                    matcher.Advance(1);

                    // Replace the Lerp call with our custom evaluation method
                    matcher.SetInstruction(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SkillCombatPatches), nameof(CalculateProjectileSpread))));
                }
            }

            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// Stands in for Mathf.Lerp, so it keeps Lerp's argument order with the Attack appended by
        /// the transpiler.
        /// </summary>
        public static float CalculateProjectileSpread(float minSpread, float maxSpread, float skillFactor, Attack attack)
        {
            // Context-suppressed scaling for ranged spread: fixed mastery at 0, flat skill at 1
            float effectiveFactor = VanillaSkillIntegration.EnableDamageRollScaling ? skillFactor : 0f;
            // Spread follows the damage-roll switch, not a switch of its own.
            float baseSpread = Mathf.Lerp(minSpread, maxSpread, effectiveFactor);

            // Apply the character stat spread multiplier when character stats are enabled
            Humanoid character = HumanoidAttackHelper.GetCharacter(attack);
            // Unlike draw and reload, the stat multiplies on top of the skill-based spread and
            // does not replace it.
            if (character != null && ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
            {
                float spreadMult = CharacterStatManager.GetEffectiveSpreadMultiplier(character);
                baseSpread *= spreadMult;
            }

            return baseSpread;
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDrawStaminaDrain))]
        [HarmonyPrefix]
        public static bool PrefixGetDrawStaminaDrain(ItemDrop.ItemData __instance, ref float __result)
        {
            // Base check: return 0 if no draw stamina drain, without consuming RNG
            var baseDrain = __instance.m_shared?.m_attack?.m_drawStaminaDrain ?? 0f;
            // The original is skipped here too, so a non-positive base drain always returns 0
            // without further work.
            if (baseDrain <= 0f)
            {
                __result = 0f;
                return false;
            }

            // Skill trims up to 33% of the drain. For example, 10 at factor 1 becomes 6.7, and at
            // factor 0.5 it becomes about 8.35.
            if (VanillaSkillIntegration.EnableAttackCostScaling && Player.m_localPlayer != null && __instance.m_shared != null)
            {
                float skillFactor = Player.m_localPlayer.GetSkillFactor(__instance.m_shared.m_skillType);
                baseDrain -= (baseDrain * 0.33f) * skillFactor;
            }

            // Phase 4: Bow Draw Stamina Efficiency (gated by fixed mastery — no raise-skill bonus)
            if (Player.m_localPlayer != null && ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
            {
                // Here the stat efficiency is applied after the skill reduction, so the two stack
                // rather than one replacing the other.
                baseDrain = CharacterStatManager.GetEffectiveActionCost(baseDrain, Player.m_localPlayer, CharacterStatType.BowDrawStaminaEfficiency);
            }

            // Clamps at 0 in case the stat reduction overshoots.
            __result = Mathf.Max(0f, baseDrain);
            return false;
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDrawEitrDrain))]
        [HarmonyPrefix]
        public static bool PrefixGetDrawEitrDrain(ItemDrop.ItemData __instance, ref float __result)
        {
            // Base check: return 0 if no draw eitr drain, without consuming RNG
            var baseDrain = __instance.m_shared?.m_attack?.m_drawEitrDrain ?? 0f;
            // This is the same pipeline as the stamina drain, applied to eitr with its own
            // efficiency stat.
            if (baseDrain <= 0f)
            {
                __result = 0f;
                return false;
            }

            if (VanillaSkillIntegration.EnableAttackCostScaling && Player.m_localPlayer != null && __instance.m_shared != null)
            {
                float skillFactor = Player.m_localPlayer.GetSkillFactor(__instance.m_shared.m_skillType);
                // The 33% skill trim works the same as for stamina. For example, 9 eitr at factor
                // 1 becomes 6.03.
                baseDrain -= (baseDrain * 0.33f) * skillFactor;
            }

            // Phase 4: Bow Draw Eitr Efficiency (gated by fixed mastery — no raise-skill bonus)
            if (Player.m_localPlayer != null && ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
            {
                baseDrain = CharacterStatManager.GetEffectiveActionCost(baseDrain, Player.m_localPlayer, CharacterStatType.BowDrawEitrEfficiency);
            }

            __result = Mathf.Max(0f, baseDrain);
            return false;
        }
    }
}
