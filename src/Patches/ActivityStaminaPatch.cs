/*
 * Harmony patches that route the stamina, Eitr and health costs of player activities and attacks
 * through CharacterStatManager. Each Player transpiler cuts one span of IL, from the start of the
 * cost calculation through its status-effect modifier call, and puts in its place a call to one of
 * the static helpers here plus a store into a fixed local slot. Each helper reads ModEnabled and
 * EnableCharacterStats on every call. With either off, it rebuilds the vanilla formula, including
 * the SEMan adjustment; with both on, it passes the base cost and a CharacterStatType to
 * GetEffectiveActionCost. Prefixes on dodge and attack costs return false to skip the original
 * whenever they set the result, and blocking is handled by a postfix on SEMan that reads the
 * owning character through a field reference.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using VikingLib.Combat.Attacks;
using VikingLib.Configuration;
using VikingLib.SkillSystem;
using VikingLib.Stats;

namespace VikingLib.Patches
{
    /// <summary>
    /// Harmony patches that replace raw stamina consumption for running, jumping, dodging,
    /// sneaking, swimming, blocking, and attacking with efficiency-derived calculations.
    /// When the mod or character stats are disabled, the vanilla calculations are used.
    /// </summary>
    [HarmonyPatch]
    public static class ActivityStaminaPatch
    {
        // ─── Running ──────────────────────────────────────────────────────────
        // Replaces the code from the skill lookup through SEMan::ModifyRunStaminaDrain
        // inclusive with:
        //   float num = ActivityStaminaPatch.GetRunStaminaDrainRate(this);
        [HarmonyPatch(typeof(Player), "CheckRun")]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileCheckRun(IEnumerable<CodeInstruction> instructions)
        {
            CodeMatcher matcher = new CodeMatcher(instructions);

            // Passing false leaves the matcher on the first matched instruction, the m_skills
            // load. Whatever pushed the instance for that field load stays on the stack once the
            // span is removed, and it becomes the Player argument of GetRunStaminaDrainRate.
            matcher.MatchForward(
                false,
                new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(Player), nameof(Player.m_skills))),
                new CodeMatch(OpCodes.Ldc_I4_S));

            // If the pattern is not found, the instructions are returned unchanged and CheckRun
            // keeps its own code instead of being partly rewritten.
            if (!matcher.IsValid) return matcher.InstructionEnumeration();

            // The end search runs on a clone so the start position is kept; because it starts from
            // there, it finds the first ModifyRunStaminaDrain call after the skill lookup.
            CodeMatcher endMatcher = matcher.Clone();
            endMatcher.MatchForward(
                false,
                new CodeMatch(
                    OpCodes.Callvirt,
                    AccessTools.Method(typeof(SEMan), nameof(SEMan.ModifyRunStaminaDrain),
                        new[] { typeof(float), typeof(float).MakeByRefType(), typeof(Vector3), typeof(bool) })));

            if (!endMatcher.IsValid) return matcher.InstructionEnumeration();

            // The count includes both ends: a start at 10 and an end at 24 removes 15
            // instructions.
            int count = endMatcher.Pos - matcher.Pos + 1;
            // Labels are taken before removal and moved onto the inserted call, so branches that
            // jumped to the first removed instruction land on the replacement rather than on a
            // missing instruction.
            var labels = matcher.Labels;
            matcher.RemoveInstructions(count);
            // Stloc_3 writes the result into local slot 3, the slot the rest of CheckRun reads as
            // the drain rate, so the index is tied to that method's local layout.
            matcher.Insert(
                new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(ActivityStaminaPatch), nameof(GetRunStaminaDrainRate)))
                    { labels = labels },
                new CodeInstruction(OpCodes.Stloc_3));

            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// Returns the effective run-stamina drain rate for <paramref name="player"/>.
        /// </summary>
        public static float GetRunStaminaDrainRate(Player player)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            {
                // Skill scaling for the fallback, traced: a skill factor of 0.5 gives Lerp(1, 0.5,
                // 0.5) = 0.75, so a base drain of 10 becomes 7.5.
                float skillFactor = player.GetSkillFactor(Skills.SkillType.Run);
                float drain = player.m_runStaminaDrain * Mathf.Lerp(1f, 0.5f, skillFactor);
                // The movement modifier subtracts a share of the drain and the run stamina
                // modifier adds one. For example, 7.5 with 0.1 and 0.2 gives 7.5 - 0.75 + 1.5 =
                // 8.25.
                drain = drain - drain * player.GetEquipmentMovementModifier() + drain * player.GetEquipmentRunStaminaModifier();
                // The out argument is the same local, so the status-effect adjustment overwrites
                // drain. If GetSEMan returns null the value is left as it was.
                player.GetSEMan()?.ModifyRunStaminaDrain(drain, out drain, Vector3.zero, true);
                return drain;
            }
            // The raw m_runStaminaDrain is passed without skill or equipment scaling; all scaling
            // on this path comes from GetEffectiveActionCost for SprintEfficiency.
            return Stats.CharacterStatManager.GetEffectiveActionCost(player.m_runStaminaDrain, player, CharacterStatType.SprintEfficiency);
        }

        // ─── Jumping ──────────────────────────────────────────────────────────
        // Replace from ldfld Character::m_jumpStaminaUsage through
        // SEMan::ModifyJumpStaminaUsage inclusive with:
        //   float num = ActivityStaminaPatch.GetJumpStaminaCost(this);
        [HarmonyPatch(typeof(Player), "OnJump")]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileOnJump(IEnumerable<CodeInstruction> instructions)
        {
            CodeMatcher matcher = new CodeMatcher(instructions);

            // As with running, the instance pushed for this field load is left on the stack after
            // removal and serves as the Player argument of GetJumpStaminaCost.
            matcher.MatchForward(
                false,
                new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(Character), nameof(Character.m_jumpStaminaUsage))));

            // An unmatched pattern leaves OnJump unpatched.
            if (!matcher.IsValid) return matcher.InstructionEnumeration();

            CodeMatcher endMatcher = matcher.Clone();
            endMatcher.MatchForward(
                false,
                new CodeMatch(
                    OpCodes.Callvirt,
                    AccessTools.Method(typeof(SEMan), nameof(SEMan.ModifyJumpStaminaUsage),
                        new[] { typeof(float), typeof(float).MakeByRefType(), typeof(bool) })));

            if (!endMatcher.IsValid) return matcher.InstructionEnumeration();

            // The span runs from the field load through the ModifyJumpStaminaUsage call, counting
            // both ends.
            int count = endMatcher.Pos - matcher.Pos + 1;
            var labels = matcher.Labels;
            matcher.RemoveInstructions(count);
            // Stloc_0 stores the cost into local slot 0, where OnJump expects the jump cost after
            // this block.
            matcher.Insert(
                new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(ActivityStaminaPatch), nameof(GetJumpStaminaCost)))
                    { labels = labels },
                new CodeInstruction(OpCodes.Stloc_0));

            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// Returns the effective jump stamina cost for <paramref name="player"/>.
        /// </summary>
        public static float GetJumpStaminaCost(Player player)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            {
                // Equipment scaling traced: a usage of 10 with a movement modifier of 0.1 and a
                // jump modifier of 0.2 gives 10 - 1 + 2 = 11.
                float cost = player.m_jumpStaminaUsage
                    - player.m_jumpStaminaUsage * player.GetEquipmentMovementModifier()
                    + player.m_jumpStaminaUsage * player.GetEquipmentJumpStaminaModifier();
                player.GetSEMan()?.ModifyJumpStaminaUsage(cost, out cost, true);
                return cost;
            }
            return Stats.CharacterStatManager.GetEffectiveActionCost(player.m_jumpStaminaUsage, player, CharacterStatType.JumpEfficiency);
        }

        // ─── Dodging ──────────────────────────────────────────────────────────
        // Prefix on Player::GetDodgeStaminaUse; the vanilla method runs when the
        // mod or character stats are disabled.
        [HarmonyPatch(typeof(Player), "GetDodgeStaminaUse")]
        [HarmonyPrefix]
        public static bool PrefixGetDodgeStaminaUse(Player __instance, ref float __result)
        {
            // Returning true lets the original GetDodgeStaminaUse compute the value.
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
                return true;

            __result = Stats.CharacterStatManager.GetEffectiveActionCost(__instance.m_dodgeStaminaUsage, __instance, CharacterStatType.DodgeEfficiency);
            // Returning false skips the original, so __result is the efficiency-derived cost
            // alone.
            return false;
        }

        // ─── Sneaking ─────────────────────────────────────────────────────────
        // Replace from the second instruction through ModifySneakStaminaUsage inclusive with:
        //   float num2 = ActivityStaminaPatch.GetSneakStaminaDrain(this, dt);
        [HarmonyPatch(typeof(Player), "OnSneaking")]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileOnSneaking(IEnumerable<CodeInstruction> instructions)
        {
            CodeMatcher matcher = new CodeMatcher(instructions);

            matcher.MatchForward(
                false,
                new CodeMatch(
                    OpCodes.Callvirt,
                    AccessTools.Method(typeof(SEMan), nameof(SEMan.ModifySneakStaminaUsage),
                        new[] { typeof(float), typeof(float).MakeByRefType(), typeof(bool) })));

            // Without the ModifySneakStaminaUsage call, OnSneaking is left as it is.
            if (!matcher.IsValid) return matcher.InstructionEnumeration();

            int callPos = matcher.Pos;
            // The span starts at the second instruction, so the method's first instruction is
            // kept. Because the inserted call takes a Player under the float pushed by Ldarg_1,
            // that kept instruction must be what supplies the Player.
            matcher.Start();
            matcher.Advance(1);

            // For a call at index 12, the instructions from index 1 through 12 are removed, which
            // is 12 in all.
            int count = callPos - matcher.Pos + 1;
            var labels = matcher.Labels;
            matcher.RemoveInstructions(count);
            // Ldarg_1 pushes dt for the helper and carries the moved labels; Stloc_2 stores the
            // frame's drain into local slot 2.
            matcher.Insert(
                new CodeInstruction(OpCodes.Ldarg_1) { labels = labels },
                new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(ActivityStaminaPatch), nameof(GetSneakStaminaDrain))),
                new CodeInstruction(OpCodes.Stloc_2));

            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// Returns the effective sneak stamina drain for one frame.
        /// </summary>
        public static float GetSneakStaminaDrain(Player player, float dt)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            {
                float skillFactor = player.GetSkillFactor(Skills.SkillType.Sneak);
                // The square root eases the skill curve. A factor of 0.25 gives a root of 0.5, so
                // Lerp(1, 0.25, 0.5) = 0.625.
                float skillMod = Mathf.Lerp(1f, 0.25f, Mathf.Pow(skillFactor, 0.5f));
                float drain = dt * player.m_sneakStaminaDrain * skillMod;
                drain += drain * player.GetEquipmentSneakStaminaModifier();
                player.GetSEMan()?.ModifySneakStaminaUsage(drain, out drain, true);
                return drain;
            }
            // The efficiency cost is worked out on the per-second base drain and then scaled to
            // the frame by dt.
            float cost = Stats.CharacterStatManager.GetEffectiveActionCost(player.m_sneakStaminaDrain, player, CharacterStatType.SneakEfficiency);
            return cost * dt;
        }

        // ─── Attacks — stamina ────────────────────────────────────────────────
        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
        [HarmonyPrefix]
        public static bool PrefixGetAttackStamina(Attack __instance, ref float __result)
        {
            // With either setting off, the original GetAttackStamina runs.
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
                return true;

            // A zero or negative base cost gives 0 at once, before any character or weapon lookup.
            if (__instance.m_attackStamina <= 0f)
            {
                __result = 0f;
                return false;
            }

            var character = HumanoidAttackHelper.GetCharacter(__instance);
            // If no humanoid owner is found, the original method computes the cost.
            if (character == null)
                return true;

            float baseStamina = __instance.m_attackStamina;
            var weapon = HumanoidAttackHelper.GetWeapon(__instance);
            // The attack counts as secondary when it is the weapon's own secondary attack, or when
            // the helper reports that the character's current attack is secondary.
            bool isSecondary = weapon?.m_shared?.m_secondaryAttack == __instance
                || HumanoidAttackHelper.IsCurrentAttackSecondary(character);

            float cost = Stats.CharacterStatManager.GetEffectiveWeaponAttackCost(
                baseStamina,
                character,
                weapon,
                isSecondary,
                CharacterStatType.AttackStaminaEfficiency);

            if (__instance.m_staminaReturnPerMissingHP > 0f && character != null)
            {
                // The refund grows with missing health: max 100 and health 60 with a return of 0.1
                // per point subtract 40 * 0.1 = 4.
                float missingHp = character.GetMaxHealth() - character.GetHealth();
                cost -= missingHp * __instance.m_staminaReturnPerMissingHP;
            }

            // The clamp stops a large refund from producing a negative stamina cost.
            __result = Mathf.Max(0f, cost);
            return false;
        }

        // ─── Attacks — Eitr ───────────────────────────────────────────────────
        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr), new[] { typeof(Character), typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix]
        public static bool PrefixGetAttackEitr(
            Attack __instance,
            Character character,
            ItemDrop.ItemData weapon,
            ref float __result)
        {
            // This attack's own Eitr value is used as the base cost.
            float baseEitr = __instance.m_attackEitr;

            // This check comes before the configuration check, so a zero or negative Eitr cost
            // gives 0 whether or not the mod is enabled.
            if (baseEitr <= 0f)
            {
                __result = 0f;
                return false;
            }

            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            {
                // With the mod off, the original GetAttackEitr runs only when attack cost scaling
                // is enabled; otherwise the unscaled base is returned.
                if (!VanillaSkillIntegration.EnableAttackCostScaling)
                {
                    __result = baseEitr;
                    return false;
                }
                return true;
            }

            // The character may not be a Humanoid, in which case the cast passes null to
            // IsCurrentAttackSecondary.
            bool isSecondary = weapon?.m_shared?.m_secondaryAttack == __instance
                || HumanoidAttackHelper.IsCurrentAttackSecondary(character as Humanoid);

            float cost = Stats.CharacterStatManager.GetEffectiveWeaponAttackCost(
                baseEitr,
                character,
                weapon,
                isSecondary,
                CharacterStatType.AttackEitrEfficiency);
            __result = Mathf.Max(0f, cost);
            return false;
        }

        // ─── Attacks — HP ─────────────────────────────────────────────────────
        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackHealth))]
        [HarmonyPrefix]
        public static bool PrefixGetAttackHealth(Attack __instance, ref float __result)
        {
            // The cost is 0 only when both the flat and the percentage health costs are zero or
            // negative.
            if (__instance.m_attackHealth <= 0f && __instance.m_attackHealthPercentage <= 0f)
            {
                __result = 0f;
                return false;
            }

            Humanoid character = HumanoidAttackHelper.GetCharacter(__instance);
            float baseHealth = __instance.m_attackHealth;
            // The percentage applies to current health: 80 health at 10 percent adds 8 to the flat
            // cost. With no character found, only the flat cost is used.
            if (character != null && __instance.m_attackHealthPercentage > 0f)
                baseHealth += character.GetHealth() * __instance.m_attackHealthPercentage / 100f;

            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            {
                // The same scheme as for Eitr: the original runs only when the mod is off and
                // attack cost scaling is on.
                if (!VanillaSkillIntegration.EnableAttackCostScaling)
                {
                    __result = baseHealth;
                    return false;
                }
                return true;
            }

            // The percentage part is already folded into baseHealth, so efficiency scaling applies
            // to the flat and percentage cost together.
            var weapon = HumanoidAttackHelper.GetWeapon(__instance);
            bool isSecondary = weapon?.m_shared?.m_secondaryAttack == __instance
                || HumanoidAttackHelper.IsCurrentAttackSecondary(character);

            float cost = Stats.CharacterStatManager.GetEffectiveWeaponAttackCost(
                baseHealth,
                character,
                weapon,
                isSecondary,
                CharacterStatType.AttackHealthEfficiency);
            __result = Mathf.Max(0f, cost);
            return false;
        }

        // ─── Swimming ─────────────────────────────────────────────────────────
        // Replaces the code from the skill lookup through SEMan::ModifySwimStaminaUsage
        // inclusive with:
        //   float num2 = ActivityStaminaPatch.GetSwimStaminaDrainRate(this);
        [HarmonyPatch(typeof(Player), "OnSwimming")]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileOnSwimming(IEnumerable<CodeInstruction> instructions)
        {
            CodeMatcher matcher = new CodeMatcher(instructions);

            // Locate the block by its skill lookup.
            matcher.MatchForward(
                false,
                new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(Player), nameof(Player.m_skills))),
                new CodeMatch(OpCodes.Ldc_I4_S)); // SkillType.Swim enum value

            // An unmatched skill lookup leaves OnSwimming unpatched.
            if (!matcher.IsValid) return matcher.InstructionEnumeration();

            // Find the end: the ModifySwimStaminaUsage callvirt.
            CodeMatcher endMatcher = matcher.Clone();
            endMatcher.MatchForward(
                false,
                new CodeMatch(
                    OpCodes.Callvirt,
                    AccessTools.Method(typeof(SEMan), nameof(SEMan.ModifySwimStaminaUsage),
                        new[] { typeof(float), typeof(float).MakeByRefType(), typeof(bool) })));

            if (!endMatcher.IsValid) return matcher.InstructionEnumeration();

            // Both ends are counted, as for running, so the ModifySwimStaminaUsage call itself is
            // removed.
            int count = endMatcher.Pos - matcher.Pos + 1;
            var labels = matcher.Labels;
            matcher.RemoveInstructions(count);
            // Stloc_1 puts the drain rate into local slot 1, where OnSwimming reads it after this
            // block.
            matcher.Insert(
                new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(ActivityStaminaPatch), nameof(GetSwimStaminaDrainRate)))
                    { labels = labels },
                new CodeInstruction(OpCodes.Stloc_1));

            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// Returns the effective swim-stamina drain rate for <paramref name="player"/>.
        /// </summary>
        public static float GetSwimStaminaDrainRate(Player player)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            {
                // When locomotion scaling is off, the skill factor is forced to 0, so the fallback
                // drain is exactly the min-skill value.
                float skillFactor = VanillaSkillIntegration.EnableLocomotionStaminaScaling ? player.GetSkillFactor(Skills.SkillType.Swim) : 0f;
                // Interpolation traced: a factor of 0.5 between 10 and 5 gives 7.5.
                float drain = Mathf.Lerp(player.m_swimStaminaDrainMinSkill, player.m_swimStaminaDrainMaxSkill, skillFactor);
                drain += drain * player.GetEquipmentSwimStaminaModifier();
                player.GetSEMan()?.ModifySwimStaminaUsage(drain, out drain, true);
                return drain;
            }
            // The efficiency path always starts from the min-skill drain, so the swim skill has no
            // effect here unless CharacterStatManager applies it.
            return Stats.CharacterStatManager.GetEffectiveActionCost(player.m_swimStaminaDrainMinSkill, player, CharacterStatType.SwimEfficiency);
        }

        // ─── Blocking ─────────────────────────────────────────────────────────
        // A postfix on SEMan.ModifyBlockStaminaUsage replaces the staminaUse value
        // with the efficiency-derived cost.
        //
        // The owning Character is read from SEMan's m_character field via FieldRefAccess.
        private static readonly AccessTools.FieldRef<SEMan, Character> _semanCharacterRef =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        /// <summary>
        /// The postfix runs after the original has written staminaUse. Overwriting it from
        /// baseStaminaUse discards any status-effect adjustment the original made.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyBlockStaminaUsage))]
        [HarmonyPostfix]
        public static void PostfixModifyBlockStaminaUsage(SEMan __instance, float baseStaminaUse, ref float staminaUse)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
                return;

            // The FieldRef reads the private m_character field directly on each call.
            Character owner = _semanCharacterRef(__instance);
            // Without an owner, the value computed by the original method is kept.
            if (owner == null) return;

            staminaUse = Stats.CharacterStatManager.GetEffectiveActionCost(baseStaminaUse, owner, CharacterStatType.BlockStaminaEfficiency);
        }
    }
}
