/*
 * Harmony patches around Character.RPC_Damage hand hits to the mod's DamagePipeline while the mod
 * is enabled. The prefix filters out targets that are not owned, dead, teleporting or in a
 * cutscene, as well as dodged hits. It then asks ProcessCharacterHit for a DamageContext and
 * passes it to the postfix through __state; the postfix plays crit effects and calls FinalizeHit.
 * The transpiler rewrites the original body so its stagger check, literal stagger multiplier,
 * resistance and armor calls go through static helpers here, which act like the original calls
 * when the mod is disabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Combat.Roll;
using VikingLib.Configuration;
using VikingLib.Stats;

namespace VikingLib.Patches
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class CharacterCombatPatch
    {
        [HarmonyPrefix]
        public static void Prefix(
            Character __instance,
            HitData hit,
            out DamageContext __state)
        {
            // __state must be assigned on every path; null tells Postfix that the pipeline did not
            // run for this hit.
            __state = null;

            if (!ModConfig.ModEnabled.Value || hit == null || __instance == null)
                return;

            // Only the owning peer runs the pipeline; on other peers __state stays null and the
            // original runs unchanged, since this prefix never skips it.
            if (!__instance.IsOwner())
                return;

            if (__instance.GetHealth() <= 0 || __instance.IsDead() || __instance.IsTeleporting() || __instance.InCutscene())
                return;

            // A dodge during the invincibility window only raises the dodge event; the pipeline is
            // skipped and the original receives the hit untouched.
            if (hit.m_dodgeable && __instance.IsDodgeInvincible())
            {
                DamagePipeline.RaiseDodge(__instance, hit.GetAttacker(), hit);
                return;
            }

            __state = DamagePipeline.ProcessCharacterHit(__instance, hit);

            // A cancelled hit still flows through the original, but with every damage type zeroed
            // by the default struct.
            if (__state.IsCancelled)
                hit.m_damage = default;

            // Applied to every hit the pipeline handled, cancelled or not.
            hit.m_backstabBonus = 1f;
        }

        /// <summary>
        /// Substituted for the literal 2 loaded before HitData.ApplyModifier in RPC_Damage;
        /// returning 1 while the mod is on turns that multiply into a no-op.
        /// </summary>
        public static float GetVanillaStaggerMultiplier()
        {
            if (!ModConfig.ModEnabled.Value)
                return 2f; // Vanilla hardcoded multiplier

            return 1f;
        }

        /// <summary>
        /// Replaces every IsStaggering call in RPC_Damage; with the stagger overhaul active it
        /// reports false, so the original's staggered-target branch never fires there.
        /// </summary>
        public static bool ShouldTriggerVanillaStaggerCrit(Character target)
        {
            if (target == null) return false;
            if (ModConfig.ModEnabled.Value && ModConfig.StaggerOverhaulEnabled.Value)
                return false;

            return target.IsStaggering();
        }

        /// <summary>
        /// With the mod on, resistances are applied to a clone, so hit keeps its damage values
        /// while significantModifier is still filled in for the original code.
        /// </summary>
        public static void SafeApplyResistance(
            HitData hit,
            HitData.DamageModifiers modifiers,
            out HitData.DamageModifier significantModifier)
        {
            if (ModConfig.ModEnabled.Value)
                hit.Clone().ApplyResistance(modifiers, out significantModifier);
            else
                hit.ApplyResistance(modifiers, out significantModifier);
        }

        /// <summary>
        /// Armor reduction is skipped entirely while the mod is on.
        /// </summary>
        public static void SafeApplyArmor(HitData hit, float ac)
        {
            if (ModConfig.ModEnabled.Value)
                return;

            hit.ApplyArmor(ac);
        }

        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileRpcDamage(IEnumerable<CodeInstruction> instructions)
        {
            var isStaggeringMethod = AccessTools.Method(typeof(Character), nameof(Character.IsStaggering));
            var shouldTriggerMethod = AccessTools.Method(typeof(CharacterCombatPatch), nameof(ShouldTriggerVanillaStaggerCrit));

            var applyModifierMethod = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyModifier), new Type[] { typeof(float) });
            var getVanillaStaggerMultMethod = AccessTools.Method(typeof(CharacterCombatPatch), nameof(GetVanillaStaggerMultiplier));

            var applyResMethod = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyResistance), new Type[] { typeof(HitData.DamageModifiers), typeof(HitData.DamageModifier).MakeByRefType() });
            var safeApplyResMethod = AccessTools.Method(typeof(CharacterCombatPatch), nameof(SafeApplyResistance));

            var applyArmorMethod = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyArmor), new Type[] { typeof(float) });
            var safeApplyArmorMethod = AccessTools.Method(typeof(CharacterCombatPatch), nameof(SafeApplyArmor));

            var code = new List<CodeInstruction>(instructions);
            for (int i = 0; i < code.Count; i++)
            {
                // The static helper takes the Character as its first argument, so it consumes the
                // same stack value the instance call did; labels and exception blocks are copied
                // so branches and try regions still reach this position.
                if (code[i].Calls(isStaggeringMethod))
                {
                    var newInst = new CodeInstruction(OpCodes.Call, shouldTriggerMethod);
                    newInst.labels.AddRange(code[i].labels);
                    newInst.blocks.AddRange(code[i].blocks);
                    code[i] = newInst;
                }

                // Only a 2f constant immediately followed by ApplyModifier(float) is swapped; the
                // helper call pushes its float into the same stack slot, and Approximately
                // tolerates rounding in the stored operand.
                if (i < code.Count - 1 && code[i].opcode == OpCodes.Ldc_R4 && Mathf.Approximately((float)code[i].operand, 2f) && code[i + 1].Calls(applyModifierMethod))
                {
                    code[i] = new CodeInstruction(OpCodes.Call, getVanillaStaggerMultMethod);
                }

                // The instance, modifiers and out address already on the stack become the helper's
                // three parameters in the same order.
                if (code[i].Calls(applyResMethod))
                {
                    var newInst = new CodeInstruction(OpCodes.Call, safeApplyResMethod);
                    newInst.labels.AddRange(code[i].labels);
                    newInst.blocks.AddRange(code[i].blocks);
                    code[i] = newInst;
                }

                if (code[i].Calls(applyArmorMethod))
                {
                    var newInst = new CodeInstruction(OpCodes.Call, safeApplyArmorMethod);
                    newInst.labels.AddRange(code[i].labels);
                    newInst.blocks.AddRange(code[i].blocks);
                    code[i] = newInst;
                }
            }
            return code;
        }

        [HarmonyPostfix]
        public static void Postfix(
            Character __instance,
            HitData hit,
            DamageContext __state)
        {
            if (__state == null)
                return;

            // Crit effects spawn at the hit point parented to the target; a missing attacker is
            // passed as ZDOID.None.
            if (__state.Flags.HasFlag(DamageFlags.CriticalHit))
                __instance.m_critHitEffects.Create(hit.m_point, Quaternion.identity, __instance.transform, 1.0f, -1, hit.GetAttacker()?.GetZDOID() ?? ZDOID.None);

            // Runs for every hit that went through ProcessCharacterHit, including cancelled ones.
            DamagePipeline.FinalizeHit(__state);
        }
    }
}
