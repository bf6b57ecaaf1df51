/*
 * Routes shield blocking into the poise system. The transpiler replaces BlockAttack's
 * stagger-when-blocked check and its Stagger call with a call to ExecuteParryPoise. That method
 * reproduces the check and stagger when the overhaul is off, or deals parry poise to the attacker
 * when it is on, and raises the parry event in both cases. The postfix adds block poise
 * retaliation for players blocking melee hits with a shield. Both poise paths show floating text
 * and write a step to the current DamageContext trace when one exists.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Combat.Stagger;
using VikingLib.Configuration;
using VikingLib.Stats;

namespace VikingLib.Patches
{
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    public static class HumanoidBlockAttackPatch
    {
        /// <summary>
        /// Called from the rewritten BlockAttack with the attacker, hit and blocking humanoid, in
        /// that order.
        /// </summary>
        public static void ExecuteParryPoise(Character attacker, HitData hit, Humanoid defender)
        {
            if (attacker == null || hit == null || defender == null)
                return;

            // Fallback mirrors the removed instructions: stagger only if the attacker is flagged
            // for it, then raise the parry event.
            if (!ModConfig.ModEnabled.Value || !ModConfig.StaggerOverhaulEnabled.Value)
            {
                if (attacker.m_staggerWhenBlocked)
                {
                    attacker.Stagger(-hit.m_dir);
                }
                DamagePipeline.RaiseParry(defender, attacker, hit);
                return;
            }

            ItemDrop.ItemData blocker = CharacterStatsHelper.GetCurrentBlocker(defender);
            // Without a blocker, fixed defaults of 10 block power and a 1.5 bonus are used.
            // Example: block power 40, bonus 2, parry stat 1 and shield multiplier 1.25 give 40 ×
            // 2 × 1 × 1.25 = 100 poise.
            float blockPower = (blocker != null ? blocker.GetBlockPower(defender.GetSkillFactor(Skills.SkillType.Blocking)) : 10f);
            float parryBonus = (blocker != null ? blocker.m_shared.m_timedBlockBonus : 1.5f);

            float parryPoise = CharacterStatManager.GetStat(defender, CharacterStatType.ParryPoiseMultiplier);
            float shieldPoiseMult = StaggerManager.GetShieldPoiseMultiplier(blocker, isParry: true);

            float poiseDamage = blockPower * parryBonus * parryPoise * shieldPoiseMult;

            Vector3 forceDirection = -hit.m_dir;
            bool isStaggering = StaggerManager.AddPoiseDamage(attacker, poiseDamage, forceDirection, defender);

            DamagePipeline.RaiseParry(defender, attacker, hit);

            if (DamageText.instance != null && poiseDamage > 0.5f)
            {
                DamageText.instance.ShowText(DamageText.TextType.Bonus, attacker.GetTopPoint() + Vector3.up * 0.5f, $"Parry Poise {poiseDamage:0}", defender.IsPlayer());
            }

            // Without a context or trace the poise still applies; only the record is skipped.
            DamageContext ctx = DamagePipeline.CurrentContext;
            if (ctx != null && ctx.Trace != null)
            {
                float threshold = StaggerManager.GetEffectiveThreshold(attacker);
                string targetName = attacker.GetHoverName();
                // Localizes the shield's display name when localization exists, falling back to
                // the raw name or to "Shield".
                string shieldName = (blocker != null && blocker.m_shared != null && blocker.m_shared.m_name != null)
                    ? (Localization.instance != null ? Localization.instance.Localize(blocker.m_shared.m_name) : blocker.m_shared.m_name)
                    : "Shield";

                if (isStaggering)
                {
                    ctx.Trace.RecordStep(
                        DamagePhase.TargetDefenses,
                        "Parry Poise Counter",
                        $"Inflicted {poiseDamage:F1} Parry Poise via {shieldName} -> STAGGERED ({targetName} poise broken: {threshold:F1}/{threshold:F1})",
                        deltaHp: poiseDamage);
                }
                else
                {
                    float currentPoise = StaggerManager.GetCurrentPoise(attacker);
                    ctx.Trace.RecordStep(
                        DamagePhase.TargetDefenses,
                        "Parry Poise Counter",
                        $"Inflicted {poiseDamage:F1} Parry Poise via {shieldName} ({currentPoise:F1}/{threshold:F1} [{(currentPoise / threshold):P0}])",
                        deltaHp: poiseDamage);
                }
            }
        }

        [HarmonyTranspiler]
        public static System.Collections.Generic.IEnumerable<CodeInstruction> TranspileBlockAttack(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var staggerMethod = AccessTools.Method(typeof(Character), nameof(Character.Stagger), new System.Type[] { typeof(Vector3) });
            var executeParryMethod = AccessTools.Method(typeof(HumanoidBlockAttackPatch), nameof(ExecuteParryPoise));
            var staggerWhenBlockedField = AccessTools.Field(typeof(Character), nameof(Character.m_staggerWhenBlocked));

            var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
            // The upper bound keeps i + 1 and i + 2 in range for the pattern check.
            for (int i = 0; i < code.Count - 6; i++)
            {
                // Matches loading the attacker argument, reading its m_staggerWhenBlocked flag and
                // branching on false, then searches i + 3 through i + 10 for the Stagger(Vector3)
                // call that ends the sequence.
                if (code[i].opcode == OpCodes.Ldarg_2 && code[i+1].LoadsField(staggerWhenBlockedField))
                {
                    if (code[i+2].opcode == OpCodes.Brfalse_S || code[i+2].opcode == OpCodes.Brfalse)
                    {
                        int staggerCallIndex = -1;
                        for (int j = i + 3; j <= i + 10 && j < code.Count; j++)
                        {
                            if (code[j].Calls(staggerMethod))
                            {
                                staggerCallIndex = j;
                                break;
                            }
                        }

                        if (staggerCallIndex != -1)
                        {
                            // The first removed instruction's labels move to the new first
                            // instruction so jumps into the old sequence still land.
                            var originalLabels = code[i].labels;
                            int count = staggerCallIndex - i + 1;
                            code.RemoveRange(i, count);

                            // Arguments are pushed as attacker (arg 2), hit (arg 1) and this (arg
                            // 0) to match ExecuteParryPoise's parameter order.
                            var newInsts = new List<CodeInstruction>
                            {
                                new CodeInstruction(OpCodes.Ldarg_2) { labels = originalLabels },
                                new CodeInstruction(OpCodes.Ldarg_1),
                                new CodeInstruction(OpCodes.Ldarg_0),
                                new CodeInstruction(OpCodes.Call, executeParryMethod)
                            };
                            code.InsertRange(i, newInsts);
                            // Only the first match is rewritten; without a match the method is
                            // returned unchanged and ExecuteParryPoise is never called.
                            break;
                        }
                    }
                }
            }
            return code;
        }

        [HarmonyPostfix]
        public static void PostfixBlockAttack(Humanoid __instance, HitData hit, Character attacker, bool __result)
        {
            // Retaliation needs a successful block with the mod, the stagger overhaul and the
            // retaliation option all on.
            if (!__result || !ModConfig.ModEnabled.Value || !ModConfig.StaggerOverhaulEnabled.Value || !ModConfig.ShieldPoiseRetaliationEnabled.Value)
                return;

            // Only players blocking a non-ranged hit from a living attacker qualify.
            if (__instance == null || !__instance.IsPlayer() || attacker == null || attacker.IsDead() || hit == null || hit.m_ranged)
                return;

            ItemDrop.ItemData blocker = CharacterStatsHelper.GetCurrentBlocker(__instance);
            // Only blockers whose item type is Shield retaliate.
            if (blocker == null || blocker.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
                return;

            float skillFactor = __instance.GetSkillFactor(Skills.SkillType.Blocking);
            float blockPower = blocker.GetBlockPower(skillFactor);
            float shieldPoiseMult = StaggerManager.GetShieldPoiseMultiplier(blocker, isParry: false);
            // Unlike the parry path there is no timed-block bonus or parry stat: block power 30
            // with a shield multiplier of 0.5 gives 15 poise.
            float poiseRetaliation = blockPower * shieldPoiseMult;

            if (poiseRetaliation <= 0.001f)
                return;

            Vector3 forceDirection = -hit.m_dir;
            // Poise goes to the attacker, with the blocker credited as the source and the force
            // pointing back along the hit.
            bool isStaggering = StaggerManager.AddPoiseDamage(attacker, poiseRetaliation, forceDirection, __instance);

            if (DamageText.instance != null)
            {
                // The last argument is fixed to true, while the parry text passes
                // defender.IsPlayer(); here the defender is always a player, so both give the same
                // value.
                DamageText.instance.ShowText(DamageText.TextType.Bonus, attacker.GetTopPoint() + Vector3.up * 0.5f, $"Poise {poiseRetaliation:0}", true);
            }

            DamageContext ctx = DamagePipeline.CurrentContext;
            if (ctx?.Trace != null)
            {
                float threshold = StaggerManager.GetEffectiveThreshold(attacker);
                string targetName = attacker.GetHoverName();
                string shieldName = blocker.m_shared?.m_name != null ? (Localization.instance != null ? Localization.instance.Localize(blocker.m_shared.m_name) : blocker.m_shared.m_name) : "Shield";

                if (isStaggering)
                {
                    ctx.Trace.RecordStep(
                        DamagePhase.TargetDefenses,
                        "Shield Block Poise Retaliation",
                        $"Inflicted {poiseRetaliation:F1} Block Poise via {shieldName} -> STAGGERED ({targetName} poise broken: {threshold:F1}/{threshold:F1})",
                        deltaHp: poiseRetaliation);
                }
                else
                {
                    float currentPoise = StaggerManager.GetCurrentPoise(attacker);
                    ctx.Trace.RecordStep(
                        DamagePhase.TargetDefenses,
                        "Shield Block Poise Retaliation",
                        $"Inflicted {poiseRetaliation:F1} Block Poise via {shieldName} ({currentPoise:F1}/{threshold:F1} [{(currentPoise / threshold):P0}])",
                        deltaHp: poiseRetaliation);
                }
            }
        }
    }
}
