/*
 * Replaces the game's stagger handling with StaggerManager's poise model whenever both the mod and
 * its stagger overhaul are enabled; otherwise the original methods run. AddStaggerDamage turns a
 * hit into poise damage, feeds it to the manager and records the outcome in the current
 * DamageContext trace. UpdateStagger, GetStaggerTreshold, IsStaggering and RPC_Stagger read or
 * drive that same manager state. Death and destruction clear a character's poise state, and AI
 * updates are suspended while a character is staggered.
 */
using HarmonyLib;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Combat.Stagger;
using VikingLib.Configuration;
using VikingLib.Stats;

namespace VikingLib.Patches
{
    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    public static class CharacterAddStaggerDamagePatch
    {
        /// <summary>
        /// Returning false skips the original; __result then reports whether this call broke the
        /// target's poise.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(
            Character __instance,
            float damage,
            Vector3 forceDirection,
            HitData hit,
            ref bool __result)
        {
            if (!ModConfig.ModEnabled.Value ||
                !ModConfig.StaggerOverhaulEnabled.Value || __instance == null)
            {
                return true;
            }

            // Non-owners never accumulate poise; they report no stagger without running the
            // original.
            if (!__instance.IsOwner())
            {
                __result = false;
                return false;
            }

            if (__instance.GetHealth() <= 0f || __instance.IsDead())
            {
                __result = false;
                return false;
            }

            Character attacker = hit?.GetAttacker();

            float poiseDamage;
            if (hit != null)
            {
                // Hits from non-players, or with no attacker, count all physical damage when the
                // option allows it. Otherwise blunt always counts, and slash or pierce count only
                // when their bleed or precision features are off. Example: blunt 20, slash 10,
                // pierce 5, bleed on, precision off, multiplier 1.5 gives (20 + 5) × 1.5 = 37.5.
                if ((attacker == null || !attacker.IsPlayer()) && ModConfig.EnemyPhysicalInflictsStagger.Value)
                {
                    poiseDamage = hit.m_damage.GetTotalPhysicalDamage() * hit.m_staggerMultiplier;
                }
                else
                {
                    float basePoiseDamage = 0f;
                    basePoiseDamage += hit.m_damage.m_blunt;
                    if (!ModConfig.EnableSlashBleed.Value) basePoiseDamage += hit.m_damage.m_slash;
                    if (!ModConfig.EnablePiercePrecision.Value) basePoiseDamage += hit.m_damage.m_pierce;
                    poiseDamage = basePoiseDamage * hit.m_staggerMultiplier;
                }
            }
            else
            {
                // Without a hit the raw damage argument is used; the trace below labels this case
                // as block poise.
                poiseDamage = damage;
            }

            // Near-zero totals stop here, which also guarantees that a hit reaching the trace has
            // a non-zero stagger multiplier for the division below.
            if (poiseDamage <= 0.001f)
            {
                __result = false;
                return false;
            }

            bool isStaggering = StaggerManager.AddPoiseDamage(__instance, poiseDamage, forceDirection, attacker);

            // Poise has already been applied at this point; the context only controls whether
            // anything is recorded.
            DamageContext ctx = DamagePipeline.CurrentContext;
            if (ctx != null)
            {
                float threshold = StaggerManager.GetEffectiveThreshold(__instance);
                string targetName = __instance.GetHoverName();

                // A hit on a character other than the context's target adds poise but records
                // nothing.
                if (hit != null && ctx.Target == __instance)
                {
                    float currentPoise = StaggerManager.GetCurrentPoise(__instance);
                    var poise = new Combat.Telemetry.PoiseTraceRecord
                    {
                        TargetName = targetName,
                        BasePoiseDamage = poiseDamage / hit.m_staggerMultiplier,
                        FinalPoiseDamage = poiseDamage,
                        MultiplierProduct = hit.m_staggerMultiplier,
                        EffectiveThreshold = threshold,
                        CurrentPoise = currentPoise,
                        BrokePoise = isStaggering
                    };
                    // The multiplier is listed as a source only when it differs from 1 by more
                    // than 0.001.
                    if (Mathf.Abs(hit.m_staggerMultiplier - 1f) > 0.001f) poise.MultiplierSources.Add($"Stagger Multiplier (x{hit.m_staggerMultiplier:F2})");
                    ctx.Trace?.RecordPoise(poise);
                    if (isStaggering)
                    {
                        // Under the overhaul, CausedStagger is set only here; the Postfix covers
                        // stagger decided by the original method.
                        ctx.CausedStagger = true;
                        ctx.Trace?.RecordStep(
                            DamagePhase.PostHitProcs,
                            "Poise Damage",
                            $"Inflicted {poiseDamage:F1} Poise damage -> STAGGERED ({targetName} poise broken: {threshold:F1}/{threshold:F1})",
                            deltaHp: poiseDamage);
                    }
                    else
                    {
                        ctx.Trace?.RecordStep(
                            DamagePhase.PostHitProcs,
                            "Poise Damage",
                            $"Inflicted {poiseDamage:F1} Poise damage ({currentPoise:F1}/{threshold:F1} [{(currentPoise / threshold):P0}])",
                            deltaHp: poiseDamage);
                    }
                }
                else if (hit == null)
                {
                    if (isStaggering)
                    {
                        ctx.Trace?.RecordStep(
                            DamagePhase.TargetDefenses,
                            "Guard Broken",
                            $"Block overwhelmed by {poiseDamage:F1} Poise damage -> STAGGERED ({targetName} poise broken: {threshold:F1}/{threshold:F1})",
                            deltaHp: poiseDamage);
                    }
                    else
                    {
                        float currentPoise = StaggerManager.GetCurrentPoise(__instance);
                        ctx.Trace?.RecordStep(
                            DamagePhase.TargetDefenses,
                            "Block Poise Absorbed",
                            $"Absorbed {poiseDamage:F1} Block Poise damage ({currentPoise:F1}/{threshold:F1} [{(currentPoise / threshold):P0}])",
                            deltaHp: poiseDamage);
                    }
                }
            }

            __result = isStaggering;
            return false;
        }

        [HarmonyPostfix]
        public static void Postfix(Character __instance, bool __result)
        {
            if (!__result)
                return;

            if (!ModConfig.ModEnabled.Value || !ModConfig.StaggerOverhaulEnabled.Value)
            {
                DamageContext ctx = DamagePipeline.CurrentContext;
                if (ctx != null && ctx.Target == __instance)
                    ctx.CausedStagger = true;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateStagger")]
    public static class CharacterUpdateStaggerPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance, float dt)
        {
            if (!ModConfig.ModEnabled.Value ||
                !ModConfig.StaggerOverhaulEnabled.Value || __instance == null)
            {
                return true;
            }

            // The manager's Update fully replaces the original per-frame stagger update.
            StaggerManager.Update(__instance, dt);
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "GetStaggerTreshold")]
    public static class CharacterGetStaggerTresholdPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance, ref float __result)
        {
            if (!ModConfig.ModEnabled.Value || __instance == null)
                return;

            // With the overhaul, the manager's threshold replaces the original value. Otherwise
            // the original is scaled by the StaggerResistance stat with a floor of 1: 20 × 0.5
            // gives 10, while 20 × 0.02 gives 0.4 and is raised to 1. Multipliers within 0.001 of
            // 1 leave it untouched.
            if (ModConfig.StaggerOverhaulEnabled.Value)
            {
                __result = StaggerManager.GetEffectiveThreshold(__instance);
            }
            else
            {
                float mult = CharacterStatManager.GetStat(__instance, CharacterStatType.StaggerResistance);
                if (Mathf.Abs(mult - 1f) > 0.001f)
                {
                    __result = Mathf.Max(1f, __result * mult);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.IsStaggering))]
    public static class CharacterIsStaggeringPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance, ref bool __result)
        {
            // This postfix can only turn false into true, so the original's own staggered state is
            // never hidden.
            if (__result || __instance == null)
                return;

            if (ModConfig.ModEnabled.Value && ModConfig.StaggerOverhaulEnabled.Value)
            {
                if (StaggerManager.IsStaggering(__instance))
                {
                    __result = true;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Stagger")]
    public static class CharacterRPC_StaggerPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance, long sender, Vector3 forceDirection)
        {
            if (!ModConfig.ModEnabled.Value ||
                !ModConfig.StaggerOverhaulEnabled.Value || __instance == null)
            {
                return true;
            }

            // The force is flattened so the character turns only around its vertical axis, facing
            // against the push. A purely vertical force passes the first check but fails the
            // second, leaving rotation unchanged.
            if (forceDirection.magnitude > 0.01f)
            {
                forceDirection.y = 0f;
                if (forceDirection.sqrMagnitude > 0.0001f)
                {
                    __instance.transform.rotation = Quaternion.LookRotation(-forceDirection);
                }
            }

            // Only the stagger animation is triggered here, at normal speed; the original RPC is
            // skipped.
            ZSyncAnimation zanim = CharacterStatsHelper.GetZAnim(__instance);
            if (zanim != null)
            {
                zanim.SetSpeed(1f);
                zanim.SetTrigger("stagger");
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class CharacterOnDeathPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Character __instance)
        {
            if (__instance != null)
            {
                // Reset runs regardless of configuration, so poise state left over after the
                // overhaul is switched off is still cleared.
                StaggerManager.Reset(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class PlayerOnDeathPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Player __instance)
        {
            // Player's OnDeath is patched on its own so player deaths also clear poise state.
            if (__instance != null)
            {
                StaggerManager.Reset(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDestroy")]
    public static class CharacterOnDestroyPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Character __instance)
        {
            if (__instance != null)
            {
                // Clearing on destroy also drops the state of characters removed without dying.
                StaggerManager.Reset(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(BaseAI), "UpdateAI")]
    public static class BaseAIUpdateAIPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(BaseAI __instance)
        {
            if (!ModConfig.ModEnabled.Value ||
                !ModConfig.StaggerOverhaulEnabled.Value || __instance == null)
            {
                return true;
            }

            Character character = CharacterStatsHelper.GetCharacter(__instance);
            if (character != null)
            {
                // Either the manager's or the original staggered state halts movement and skips
                // the whole AI update for this call.
                if (StaggerManager.IsStaggering(character) || character.IsStaggering())
                {
                    __instance.StopMoving();
                    return false;
                }
            }

            return true;
        }
    }
}
