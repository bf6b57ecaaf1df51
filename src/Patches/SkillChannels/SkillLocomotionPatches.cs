using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;
using VikingLib.Configuration;
using VikingLib.SkillSystem;

namespace VikingLib.Patches.SkillChannels
{
    /// <summary>
    /// Character-stat patches for locomotion effects.
    ///
    /// When the MOD system and character stats are enabled, jumping, riding and
    /// stealth use VikingLib character stats; otherwise the vanilla skill-based
    /// formulas are kept, gated by VanillaSkillIntegration.
    ///
    ///   Character.Jump         (Transpiler; replaces the vel.y boost
    ///                           1 + skill * 0.4 with GetJumpMultiplier(this))
    ///   Character.GetRunSpeedFactor  (Postfix; uses the RidingSpeed stat while
    ///                           the local player is riding)
    ///   Sadle.UpdateRiding     (Transpiler; replaces the first Mathf.Lerp with
    ///                           GetMountStaminaDrainFactor)
    ///   Sadle.ApplyControlls   (Transpiler; replaces the first Skills.GetSkillFactor
    ///                           with GetRideSkillFactor)
    ///   Player.UpdateStealth   (Transpiler; replaces the Mathf.Lerp stored into
    ///                           m_stealthFactorTarget with CalculateStealthFactorTarget)
    /// </summary>
    [HarmonyPatch]
    public static class SkillLocomotionPatches
    {
        // === Character.Jump ========================================
        // Matched IL pattern:
        //   ldc.r4 1.0
        //   ldloc.2
        //   ldc.r4 0.4
        //   mul
        //   add
        //   stloc.s
        // The first five instructions are replaced; if the pattern is not found,
        // the method is left unchanged.
        [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileJump(
            IEnumerable<CodeInstruction> instructions)
        {
            var matcher = new CodeMatcher(instructions);
            matcher.MatchForward(false,
                new CodeMatch(OpCodes.Ldc_R4, 1f),
                new CodeMatch(OpCodes.Ldloc_2),
                new CodeMatch(OpCodes.Ldc_R4, 0.4f),
                new CodeMatch(OpCodes.Mul),
                new CodeMatch(OpCodes.Add),
                new CodeMatch(OpCodes.Stloc_S));
            // If Character.Jump's IL changes and the pattern no longer matches, this silently
            // leaves the vanilla formula in place.
            if (matcher.IsValid)
            {
                // Preserve labels of the first removed instruction on the inserted one
                var labels = matcher.Labels;
                // The stloc.s is kept, so the helper's return value takes the place of the
                // computed multiplier on the stack and is stored into the same local.
                matcher.RemoveInstructions(5);
                matcher.Insert(
                    new CodeInstruction(OpCodes.Ldarg_0) { labels = labels },
                    new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(SkillLocomotionPatches), nameof(GetJumpMultiplier))));
            }
            return matcher.InstructionEnumeration();
        }

        // Replaces the inline expression:
        //   BEFORE: 1.0f + skillFactor * 0.4f
        //   AFTER:  GetJumpMultiplier(this)
        // When the MOD system is not enabled, it returns 1f + skill * 0.4f.
        public static float GetJumpMultiplier(Character character)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            {
                float skill = VanillaSkillIntegration.EnableLocomotionSpeedScaling && character.GetSkills() != null
                    ? character.GetSkills().GetSkillFactor(Skills.SkillType.Jump)
                    : 0f;
                // This keeps the vanilla formula when disabled. With scaling off, skill is 0 and
                // the multiplier is 1. Example: skill factor 0.5 gives 1.2.
                return 1f + skill * 0.4f;
            }

            // The floor of 0.01 avoids dividing by zero or a negative jump force. The ratio makes
            // the vanilla velocity times this multiplier equal the effective jump velocity; for
            // example, effective 12 over force 10 gives 1.2.
            float baseJump = Mathf.Max(0.01f, character.m_jumpForce);
            return Stats.CharacterStatManager.GetEffectiveJumpVelocity(character) / baseJump;
        }

        // === Sadle.ApplyControlls ========================
        // The first Skills.GetSkillFactor call is replaced by GetRideSkillFactor,
        // which takes the same arguments.
        [HarmonyPatch(typeof(Sadle), "ApplyControlls")]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileSadleApplyControlls(IEnumerable<CodeInstruction> instructions)
        {
            var getSkillFactor = AccessTools.Method(typeof(Skills), nameof(Skills.GetSkillFactor),
                new[] { typeof(Skills.SkillType) });
            var getRideSkillFactor = AccessTools.Method(typeof(SkillLocomotionPatches), nameof(GetRideSkillFactor));
            var codes = new List<CodeInstruction>(instructions);
            for (int i = 0; i < codes.Count; i++)
            {
                if (codes[i].Calls(getSkillFactor))
                {
                    // A static call replaces an instance call with the same stack shape, because
                    // the Skills receiver becomes the first argument.
                    codes[i] = new CodeInstruction(OpCodes.Call, getRideSkillFactor);
                    // Later GetSkillFactor calls in ApplyControlls keep vanilla behaviour.
                    break; // only the first call is replaced
                }
            }
            return codes;
        }

        // When the MOD system is enabled, returns the RidingControl stat clamped to 0..1.
        // Otherwise returns the vanilla skill factor, or 0 if locomotion scaling is disabled.
        public static float GetRideSkillFactor(Skills skills, Skills.SkillType skillType)
        {
            // The stat is read from the local player, not from the rider owning this saddle.
            if (Player.m_localPlayer != null
                && ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
            {
                return Mathf.Clamp01(
                    Stats.CharacterStatManager.GetStat(Player.m_localPlayer,
                        Stats.CharacterStatType.RidingControl));
            }
            if (!VanillaSkillIntegration.EnableLocomotionSpeedScaling) return 0f;
            return skills.GetSkillFactor(skillType);
        }

        /// <summary>
        /// This overrides the result for any character with a rider while the local player is
        /// riding; the value is the RidingSpeed stat itself, not a scaling of the vanilla factor.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.GetRunSpeedFactor))]
        [HarmonyPostfix]
        public static void PostfixGetRunSpeedFactor(Character __instance, ref float __result)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value) return;
            if (__instance.HaveRider())
            {
                var player = Player.m_localPlayer != null && Player.m_localPlayer.IsRiding()
                    ? Player.m_localPlayer
                    : null;
                if (player != null)
                    __result = Stats.CharacterStatManager.GetStat(player,
                        Stats.CharacterStatType.RidingSpeed);
            }
        }

        // === Sadle.UpdateRiding ========================
        // The first Mathf.Lerp(a, b, t) call is replaced by
        // GetMountStaminaDrainFactor(a, b, t, this).
        [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileSadleUpdateRiding(
            IEnumerable<CodeInstruction> instructions)
        {
            var mathfLerp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Lerp),
                new[] { typeof(float), typeof(float), typeof(float) });
            var matcher = new CodeMatcher(instructions);
            matcher.MatchForward(false,
                new CodeMatch(OpCodes.Call, mathfLerp));
            if (matcher.IsValid)
            {
                // Insert ldarg.0 (Sadle instance) right before the Mathf.Lerp call,
                // after its 3 float arguments, then advance to the call and replace
                // it with our helper. Stack: a, b, skill, instance.
                matcher.Insert(new CodeInstruction(OpCodes.Ldarg_0));
                // Insert leaves the matcher on the inserted ldarg.0, so Advance(1) moves back onto
                // the Lerp call before it is replaced.
                matcher.Advance(1);
                matcher.SetInstruction(new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(SkillLocomotionPatches), nameof(GetMountStaminaDrainFactor))));
            }
            return matcher.InstructionEnumeration();
        }

        // Replacement for the Mathf.Lerp in Sadle.UpdateRiding; when the MOD system
        // is not enabled, the original Lerp result is returned.
        // 
        // With riding_stamina_efficiency, drain = 1 / (1 + efficiency):
        //   +30% -> ~0.769x drain.
        public static float GetMountStaminaDrainFactor(float a, float b, float skill, Sadle sadle)
        {
            if (ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
            {
                // If the conditions fail, the code falls through to the vanilla Lerp even when the
                // MOD system is enabled.
                var player = sadle.HaveValidUser() && Player.m_localPlayer != null && Player.m_localPlayer.IsRiding()
                    ? Player.m_localPlayer
                    : null;
                if (player != null)
                {
                    // Negative efficiency is clamped to 0, which keeps the drain at or below 1x
                    // and prevents division by zero at -1.
                    float efficiency = Mathf.Max(0f,
                        Stats.CharacterStatManager.GetStat(player,
                            Stats.CharacterStatType.RidingStaminaEfficiency));
                    // Examples: efficiency 0 gives 1x drain, and efficiency 1 gives 0.5x.
                    return 1f / (1f + efficiency);
                }
            }
            // Original: Mathf.Lerp(a, b, skill)
            return Mathf.Lerp(a, b, skill);
        }

        // === Player.UpdateStealth ========================================
        [HarmonyPatch(typeof(Player), "UpdateStealth")]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileUpdateStealth(
            IEnumerable<CodeInstruction> instructions)
        {
            var matcher = new CodeMatcher(instructions);
            // Requiring the stfld right after the call makes sure only the Lerp that feeds
            // m_stealthFactorTarget is matched.
            matcher.MatchForward(false,
                new CodeMatch(OpCodes.Call, AccessTools.Method(typeof(Mathf), "Lerp",
                    new System.Type[] { typeof(float), typeof(float), typeof(float) })),
                new CodeMatch(OpCodes.Stfld, AccessTools.Field(typeof(Player), "m_stealthFactorTarget")));
            if (matcher.IsValid)
            {
                // Insert ldarg.0 (Player instance) right before the Mathf.Lerp call,
                // after its 3 float arguments. Advance(1) moves to the call, and
                // SetInstruction replaces it in place with our helper.
                matcher.Insert(new CodeInstruction(OpCodes.Ldarg_0));
                // After Insert the matcher points at ldarg.0, so this step moves onto the Lerp
                // call.
                matcher.Advance(1);
                matcher.SetInstruction(new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(SkillLocomotionPatches), "CalculateStealthFactorTarget")));
            }
            return matcher.InstructionEnumeration();
        }

        // Computes the vanilla Lerp target (skill ignored if stealth scaling is disabled)
        // and multiplies it by the effective stealth factor stat when the MOD system is enabled.
        public static float CalculateStealthFactorTarget(float minFactor, float maxFactor, float skillFactor, Player player)
        {
            // Disabling scaling makes the result always equal minFactor.
            float skill = VanillaSkillIntegration.EnableStealthScaling ? skillFactor : 0f;
            float target = Mathf.Lerp(minFactor, maxFactor, skill);
            if (player != null && ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
            {
                // This multiplies the vanilla target instead of replacing it; for example, a
                // target of 0.8 and a stat of 0.5 give 0.4.
                float statFactor = Stats.CharacterStatManager.GetEffectiveStealthFactor(player);
                target *= statFactor;
            }
            return target;
        }
    }
}
