/*
 * Replaces vanilla player stat calculations with values from CharacterStatManager while ModEnabled
 * and EnableCharacterStats are both on, and keeps vanilla behaviour otherwise. Health regeneration
 * works through shared per-character state: the ApplyDamage postfix stores hit times in a weak
 * table, and the CustomFixedUpdate postfix reads them to slow regen during the HealthRegenDelay
 * window. The transpilers rewrite UpdateStats, UpdateFood and RPC_UseStamina to call static
 * helpers in this class. They patch regardless of config, so each helper checks the config on
 * every call and falls back to the vanilla formula. Prefixes replace GetTotalFoodValue,
 * GetBodyArmor and GetMaxCarryWeight outright, and postfixes push food and equipment changes to
 * the adapters.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using VikingLib.Configuration;
using VikingLib.Stats;
using System.Reflection.Emit;

namespace VikingLib.Patches;

/// <summary>
/// Harmony patches for intercepting player stat related vanilla methods and routing them through VikingLib's CharacterStatManager.
/// </summary>
[HarmonyPatch]
public static class PlayerStatsPatch
{
    /// <summary>
    /// Holds the time of a character's last qualifying hit. It is a class so the table can store it
    /// and callers can change it in place.
    /// </summary>
    private class DamageCooldownTracker
    {
        /// <summary>
        /// The sentinel puts the last hit far in the past. For example, at Time.time 10 the gap is
        /// 1009 seconds, which is past any delay under that length.
        /// </summary>
        public float LastDamageTime = -999f;
    }

    /// <summary>
    /// The weak keys let an entry be collected along with its Character. A character that has never
    /// been hit has no entry, and every reader treats that as no cooldown.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, DamageCooldownTracker> _damageCooldowns 
        = new ConditionalWeakTable<Character, DamageCooldownTracker>();

    /// <summary>
    /// Records that a character has taken damage, resetting the Wounded regeneration delay and syncing the status effect.
    /// </summary>
    public static void RecordDamageTaken(Character character)
    {
        if (character == null) return;
        // The first recorded hit creates the tracker, and later hits overwrite the same one.
        var tracker = _damageCooldowns.GetOrCreateValue(character);
        tracker.LastDamageTime = Time.time;

        // Only players get the visible SE_Wounded effect; other characters are only timed.
        if (character is Player player)
        {
            float delay = VikingLib.Stats.CharacterStatManager.GetStat(player, VikingLib.Stats.CharacterStatType.HealthRegenDelay);
            // A delay of 0.001 or less counts as no delay, the same threshold the regen code uses.
            if (delay > 0.001f)
            {
                // The effect is re-applied on every recorded hit and passed the current delay.
                VikingLib.StatusEffects.StatusEffectRegistry.Apply(player, "SE_Wounded", 1, delay);
            }
        }
    }

    /// <summary>
    /// Resets the damage cooldown timer to allow immediate regeneration tick.
    /// </summary>
    public static void ResetDamageTimer(Character character)
    {
        if (character == null) return;
        // TryGetValue is used here so that resetting a character that was never hit adds no entry.
        if (_damageCooldowns.TryGetValue(character, out var tracker))
        {
            // Writing the same sentinel as a fresh tracker lets the next CustomFixedUpdate
            // regenerate at full rate.
            tracker.LastDamageTime = -999f;
        }

        if (character is Player player)
        {
            // Removing SE_Wounded keeps the indicator from outlasting the cleared timer.
            VikingLib.StatusEffects.StatusEffectRegistry.Remove(player, "SE_Wounded");
        }
    }

    /// <summary>
    /// Gets the remaining combat delay time in seconds.
    /// </summary>
    public static float GetRemainingRegenDelay(Character character)
    {
        if (character == null) return 0f;
        float delay = VikingLib.Stats.CharacterStatManager.GetStat(character, VikingLib.Stats.CharacterStatType.HealthRegenDelay);
        // When there is no delay, nothing remains, whether or not the character was hit.
        if (delay <= 0.001f) return 0f;

        if (_damageCooldowns.TryGetValue(character, out var tracker))
        {
            float timeSinceDamage = Time.time - tracker.LastDamageTime;
            // For example, a delay of 8 with the last hit 3 seconds ago returns 5. After 8
            // seconds, Max clamps the result to 0.
            return Mathf.Max(0f, delay - timeSinceDamage);
        }
        // A character with no tracker has never been hit, so no delay remains.
        return 0f;
    }

    #region Health Regen Patches

    /// <summary>
    /// Postfix patch on Character.ApplyDamage to record damage events for health regeneration delays.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    [HarmonyPostfix]
    public static void PostfixApplyDamage(Character __instance, HitData hit)
    {
        if (!VikingLib.Configuration.ModConfig.ModEnabled.Value || !VikingLib.Configuration.ModConfig.EnableCharacterStats.Value) return;
        // This is a postfix, so the hit has already been applied when it is classified here.
        if (__instance == null || hit == null) return;

        // Skip damage-over-time hits
        if (hit.m_hitType == HitData.HitType.Burning || hit.m_hitType == HitData.HitType.Freezing || hit.m_hitType == HitData.HitType.Poisoned) return;

        // Skip environmental hits
        if (hit.m_hitType == HitData.HitType.Fall || hit.m_hitType == HitData.HitType.Drowning || hit.m_hitType == HitData.HitType.Water || hit.m_hitType == HitData.HitType.Smoke || hit.m_hitType == HitData.HitType.EdgeOfWorld)
            return;

        // A hit restarts the delay if it carries at least 1 physical damage, or at least 1 total
        // damage from an attacker with a defined hit type. Smaller hits and ones with no attacker
        // leave the timer alone.
        bool hasPhysicalDamage = hit.m_damage.GetTotalPhysicalDamage() >= 1.0f;
        bool hasCombatDamage = hit.GetAttacker() != null && hit.GetTotalDamage() >= 1.0f && hit.m_hitType != HitData.HitType.Undefined;

        if (hasPhysicalDamage || hasCombatDamage)
        {
            RecordDamageTaken(__instance);
        }
    }

    /// <summary>
    /// Postfix patch on Character.CustomFixedUpdate to register combat delay health regeneration ticks.
    /// </summary>
    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    [HarmonyPostfix]
    public static void PostfixCustomFixedUpdate(Character __instance, float dt)
    {
        if (!VikingLib.Configuration.ModConfig.ModEnabled.Value || !VikingLib.Configuration.ModConfig.EnableCharacterStats.Value) return;
        // Dead characters never regenerate through this path.
        if (__instance == null || __instance.IsDead()) return;

        var nview = CharacterStatsHelper.GetNView(__instance);
        // Health is changed only on the client that owns the character's network view, and only
        // while that view is valid.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

        float currentHealth = __instance.GetHealth();
        float maxHealth = __instance.GetMaxHealth();
        // At full health, the method skips all stat lookups.
        if (currentHealth >= maxHealth) return;

        float regenRate = VikingLib.Stats.CharacterStatManager.GetStat(__instance, VikingLib.Stats.CharacterStatType.HealthRegen);
        // A regen rate of 0.0001 or less means the character gets no passive regeneration.
        if (regenRate <= 0.0001f) return;

        float regenDelay = VikingLib.Stats.CharacterStatManager.GetStat(__instance, VikingLib.Stats.CharacterStatType.HealthRegenDelay);
        if (regenDelay > 0.001f)
        {
            // A character with no tracker has never been hit, so it regenerates at the full rate
            // even when a delay is set.
            if (_damageCooldowns.TryGetValue(__instance, out var tracker))
            {
                if (Time.time - tracker.LastDamageTime < regenDelay)
                {
                    // Inside the delay window, the rate is scaled by the configured multiplier,
                    // clamped to 0..1. For example, a rate of 2 per second with a multiplier of
                    // 0.25 gives 0.5 per second until the window ends. A multiplier near 0 stops
                    // regen entirely.
                    float multiplier = Mathf.Clamp01(ModConfig.HealthRegenCombatCooldownMultiplier.Value);
                    if (multiplier <= 0.0001f) return;
                    regenRate *= multiplier;
                }
            }
        }

        // For example, health 95 of 100 with a rate of 2 and dt 0.02 gives 95.04. The Min keeps
        // health from passing its maximum.
        float newHealth = Mathf.Min(maxHealth, currentHealth + regenRate * dt);
        __instance.SetHealth(newHealth);
    }

    /// <summary>
    /// Transpiler for Player.UpdateStats to dynamically apply equipment-driven stamina and eitr regeneration modifiers.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
    [HarmonyTranspiler]
    public static IEnumerable<CodeInstruction> TranspileUpdateStats(IEnumerable<CodeInstruction> instructions)
    {
        // Replaces the vanilla stamina and eitr regen amount calculations with one call each to
        // the helpers below. Each block is found by its start and its end. The start is a load of
        // the regen field followed by a 1f constant, and the end is the store after the SEMan
        // modifier call. Everything between them is replaced by three instructions: load the
        // action factor, call the helper, store the result. If any anchor is missing, that block
        // is left as it is.
        CodeMatcher matcher = new CodeMatcher(instructions);

        matcher.MatchForward(false,
            new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(Player), "m_staminaRegen")),
            new CodeMatch(OpCodes.Ldc_R4, 1f)
        );

        if (matcher.IsValid)
        {
            // A clone searches for the end so that matcher stays on the block's first instruction
            // for the removal.
            var branchMatcher = matcher.Clone();
            branchMatcher.MatchForward(false, new CodeMatch(OpCodes.Callvirt, AccessTools.Method(typeof(SEMan), "ModifyStaminaRegen", new Type[] { typeof(float).MakeByRefType() })));
            if (branchMatcher.IsValid)
            {
                // The replacement loads local 2 as the action factor and stores into local 3.
                // These slot numbers must match the target method's locals, just as the eitr slots
                // below must.
                branchMatcher.MatchForward(false, new CodeMatch(OpCodes.Stloc_3));
                if (branchMatcher.IsValid)
                {
                    // The count includes both ends. For example, a start at position 40 and a
                    // store at 58 remove 19 instructions.
                    int count = branchMatcher.Pos - matcher.Pos + 1;
                    // Labels from the first removed instruction are moved onto the new load, so
                    // branches that jumped into the block still land on it.
                    var labels = matcher.Labels;
                    
                    matcher.RemoveInstructions(count);
                    matcher.Insert(
                        new CodeInstruction(OpCodes.Ldloc_2) { labels = labels },
                        new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PlayerStatsPatch), "CalculateStaminaRegenRate")),
                        new CodeInstruction(OpCodes.Stloc_3)
                    );
                }
            }
        }

        // The matcher rewinds so the eitr search starts from the top instead of from wherever the
        // stamina rewrite left it.
        matcher.Start();

        matcher.MatchForward(false,
            new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(Player), "m_eiterRegen")),
            new CodeMatch(OpCodes.Ldc_R4, 1f)
        );

        if (matcher.IsValid)
        {
            var branchMatcher = matcher.Clone();
            branchMatcher.MatchForward(false, new CodeMatch(OpCodes.Callvirt, AccessTools.Method(typeof(SEMan), "ModifyEitrRegen", new Type[] { typeof(float).MakeByRefType() })));
            if (branchMatcher.IsValid)
            {
                // Local 11 holds the eitr regen amount and local 10 the action factor; these slot
                // numbers must match the target method's locals. Harmony hands local operands as
                // LocalBuilders, so the store is matched by its local index.
                branchMatcher.MatchForward(false, new CodeMatch(ci => ci.opcode == OpCodes.Stloc_S && ci.operand is LocalBuilder local && local.LocalIndex == 11));
                if (branchMatcher.IsValid)
                {
                    // The count includes both ends, as in the stamina block. The labels are
                    // carried over the same way.
                    int count = branchMatcher.Pos - matcher.Pos + 1;
                    var labels = matcher.Labels;
                    
                    matcher.RemoveInstructions(count);
                    // The byte operands address locals 10 and 11 directly: load the action factor,
                    // then store the helper's result as the eitr regen amount.
                    matcher.Insert(
                        new CodeInstruction(OpCodes.Ldloc_S, (byte)10) { labels = labels },
                        new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PlayerStatsPatch), "CalculateEitrRegenRate")),
                        new CodeInstruction(OpCodes.Stloc_S, (byte)11)
                    );
                }
            }
        }

        return matcher.InstructionEnumeration();
    }

    /// <summary>
    /// Calculates the custom full stamina regeneration cycle rate.
    /// </summary>
    public static float CalculateStaminaRegenRate(Player player, float actionFactor)
    {
        // With stats off, this reproduces the vanilla formula, so the rewritten UpdateStats
        // behaves as before. The rate is the base regen plus a bonus that grows as the stamina bar
        // empties, times the action factor and the SEMan multiplier. For example, regen 5 at 50 of
        // 100 stamina, with a time multiplier of 1 and an action factor of 1, gives 5 + 0.5 × 5 =
        // 7.5.
        if (!VikingLib.Configuration.ModConfig.ModEnabled.Value || !VikingLib.Configuration.ModConfig.EnableCharacterStats.Value)
        {
            // The floor of 1 prevents a division by zero when max stamina is 0.
            float maxStamina = Mathf.Max(1f, player.GetMaxStamina());
            float staminaRegenAmount = (player.m_staminaRegen + (1f - player.GetStamina() / maxStamina) * player.m_staminaRegen * player.m_staminaRegenTimeMultiplier) * actionFactor;
            
            float seMod = 1f;
            var seman = player.GetSEMan();
            // seMod starts at 1, and SEMan adjusts it by reference. Without a SEMan, no status
            // effect modifiers apply.
            if (seman != null) seman.ModifyStaminaRegen(ref seMod);
            
            return staminaRegenAmount * seMod;
        }
        // With stats on, the StaminaRegen stat replaces the whole formula, SEMan factor included.
        // Only the action factor is still applied.
        return VikingLib.Stats.CharacterStatManager.GetStat(player, VikingLib.Stats.CharacterStatType.StaminaRegen) * actionFactor;
    }

    /// <summary>
    /// Calculates the custom full magic regeneration cycle rate.
    /// </summary>
    public static float CalculateEitrRegenRate(Player player, float actionFactor)
    {
        if (!VikingLib.Configuration.ModConfig.ModEnabled.Value || !VikingLib.Configuration.ModConfig.EnableCharacterStats.Value)
        {
            float maxEitr = Mathf.Max(1f, player.GetMaxEitr());
            // For example, regen 5 at 20 of 100 eitr gives 5 + 0.8 × 5 = 9 before any modifiers.
            // Unlike stamina, there is no time multiplier here.
            float eitrRegenAmount = (player.m_eiterRegen + (1f - player.GetEitr() / maxEitr) * player.m_eiterRegen) * actionFactor;
            
            float seMod = 1f;
            var seman = player.GetSEMan();
            if (seman != null) seman.ModifyEitrRegen(ref seMod);
            
            // The equipment modifier is added to the status effect multiplier, not multiplied in.
            // For example, 1 plus 0.2 gives a factor of 1.2.
            seMod += player.GetEquipmentEitrRegenModifier();
            
            return eitrRegenAmount * seMod;
        }
        // With stats on, the EitrRegen stat replaces the whole formula, including the equipment
        // and SEMan terms.
        return VikingLib.Stats.CharacterStatManager.GetStat(player, VikingLib.Stats.CharacterStatType.EitrRegen) * actionFactor;
    }

    #endregion

    #region Food Duration Patch

    /// <summary>
    /// Transpiler for Player.UpdateFood to suppress vanilla food healing when VikingLib is managing health.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateFood", new Type[] { typeof(float), typeof(bool) })]
    [HarmonyTranspiler]
    public static IEnumerable<CodeInstruction> TranspileUpdateFood(IEnumerable<CodeInstruction> instructions)
    {
        // Only the first Heal(float, bool) call in UpdateFood is redirected.
        // InterceptPulsedFoodHeal takes the same three stack values, the character followed by the
        // two arguments.
        CodeMatcher matcher = new CodeMatcher(instructions);

        matcher.MatchForward(false,
            new CodeMatch(OpCodes.Call, AccessTools.Method(typeof(Character), "Heal", new Type[] { typeof(float), typeof(bool) }))
        );

        if (matcher.IsValid)
        {
            matcher.SetInstruction(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PlayerStatsPatch), "InterceptPulsedFoodHeal")));
        }

        return matcher.InstructionEnumeration();
    }

    /// <summary>
    /// Intercepts pulsed vanilla healing from Food.m_health regeneration.
    /// </summary>
    public static void InterceptPulsedFoodHeal(Character character, float amount, bool showText)
    {
        // With stats on, the pulsed food heal is dropped, so health rises only through other paths
        // such as the CustomFixedUpdate regen postfix.
        if (VikingLib.Configuration.ModConfig.ModEnabled.Value && VikingLib.Configuration.ModConfig.EnableCharacterStats.Value)
        {
            return;
        }
        // With stats off, it forwards to the original Heal with unchanged arguments.
        character.Heal(amount, showText);
    }

    #endregion

    #region Staggered Stamina Delay Patch

    /// <summary>
    /// Transpiler for Player.RPC_UseStamina to dynamically apply equipment-driven stamina regeneration delays.
    /// </summary>
    [HarmonyPatch(typeof(Player), "RPC_UseStamina")]
    [HarmonyTranspiler]
    public static IEnumerable<CodeInstruction> TranspileRPCUseStamina(IEnumerable<CodeInstruction> instructions)
    {
        // Replaces the first read of the m_staminaRegenDelay field with a static call. The call
        // consumes the same Player reference from the stack and leaves a float, so the surrounding
        // IL still fits.
        CodeMatcher matcher = new CodeMatcher(instructions);

        matcher.MatchForward(false,
            new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(Player), "m_staminaRegenDelay"))
        );

        if (matcher.IsValid)
        {
            // Set swaps the opcode and operand in place, which keeps any labels on that
            // instruction.
            matcher.Set(OpCodes.Call, AccessTools.Method(typeof(PlayerStatsPatch), "GetStaminaRegenDelay"));
        }

        return matcher.InstructionEnumeration();
    }

    /// <summary>
    /// Gets the dynamic stamina regen delay from CharacterStatManager.
    /// </summary>
    public static float GetStaminaRegenDelay(Player player)
    {
        if (!VikingLib.Configuration.ModConfig.ModEnabled.Value || !VikingLib.Configuration.ModConfig.EnableCharacterStats.Value)
        {
            // With stats off, it returns the same field value the original instruction would have
            // read.
            return player.m_staminaRegenDelay;
        }
        return VikingLib.Stats.CharacterStatManager.GetStat(player, VikingLib.Stats.CharacterStatType.StaminaRegenDelay);
    }

    #endregion

    #region Total Food Value Patch

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    [HarmonyPrefix]
    public static bool PrefixGetTotalFoodValue(Player __instance, ref float hp, ref float stamina, ref float eitr)
    {
        // Returning true runs the vanilla method when stats are off.
        if (!VikingLib.Configuration.ModConfig.ModEnabled.Value || !VikingLib.Configuration.ModConfig.EnableCharacterStats.Value)
        {
            return true;
        }

        // Food slots are synced first, so the Max stats reflect the current food before they are
        // read.
        VanillaFoodAdapter.SyncFood(__instance);

        // The three outputs come only from the stat stack. Returning false then skips the vanilla
        // sum over food.
        hp = VikingLib.Stats.CharacterStatManager.GetStat(__instance, VikingLib.Stats.CharacterStatType.MaxHealth);
        stamina = VikingLib.Stats.CharacterStatManager.GetStat(__instance, VikingLib.Stats.CharacterStatType.MaxStamina);
        eitr = VikingLib.Stats.CharacterStatManager.GetStat(__instance, VikingLib.Stats.CharacterStatType.MaxEitr);

        return false;
    }

    #endregion

    #region UpdateFood and Character Join Patches

    /// <summary>
    /// Postfix patch on Player.UpdateFood to sync vanilla Food slots changes with VikingLib.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateFood", new Type[] { typeof(float), typeof(bool) })]
    [HarmonyPostfix]
    public static void PostfixUpdateFood(Player __instance)
    {
        if (!VikingLib.Configuration.ModConfig.ModEnabled.Value || !VikingLib.Configuration.ModConfig.EnableCharacterStats.Value)
        {
            return;
        }

        // As a postfix, this runs after vanilla UpdateFood has ticked or removed food, so the sync
        // sees the result.
        VanillaFoodAdapter.SyncFood(__instance);
    }

    /// <summary>
    /// Postfix patch on Player.ClearFood to sync vanilla Food slots clearing with VikingLib.
    /// </summary>
    [HarmonyPatch(typeof(Player), "ClearFood")]
    [HarmonyPostfix]
    public static void PostfixClearFood(Player __instance)
    {
        if (!VikingLib.Configuration.ModConfig.ModEnabled.Value || !VikingLib.Configuration.ModConfig.EnableCharacterStats.Value)
        {
            return;
        }

        // Syncs after ClearFood has emptied the slots, so the food contributions can be cleared to
        // match.
        VanillaFoodAdapter.SyncFood(__instance);
    }

    /// <summary>
    /// Postfix patch on Player.OnSpawned to sync food slots and equipment modifiers as soon as the character is spawned into the world,
    /// and to reset damage timers.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    [HarmonyPostfix]
    public static void PostfixOnSpawned(Player __instance)
    {
        if (!VikingLib.Configuration.ModConfig.ModEnabled.Value || !VikingLib.Configuration.ModConfig.EnableCharacterStats.Value)
        {
            return;
        }

        // On spawn, the method syncs food, then equipment, then clears any damage timer and
        // SE_Wounded left from before.
        VanillaFoodAdapter.SyncFood(__instance);
        VanillaEquipmentAdapter.SyncEquipment(__instance);
        ResetDamageTimer(__instance);
    }

    #endregion

    #region Body Armor Patch
    
    [HarmonyPatch(typeof(Player), "GetBodyArmor")]
    [HarmonyPrefix]
    public static bool PrefixGetBodyArmor(Player __instance, ref float __result)
    {
        if (!VikingLib.Configuration.ModConfig.ModEnabled.Value || !VikingLib.Configuration.ModConfig.EnableCharacterStats.Value)
        {
            return true;
        }

        // Returning false skips the vanilla armor sum, so the BodyArmor stat is the whole result.
        __result = VikingLib.Stats.CharacterStatManager.GetStat(__instance, VikingLib.Stats.CharacterStatType.BodyArmor);
        return false;
    }
    #endregion

    #region Carry Weight Patch

    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    [HarmonyPrefix]
    public static bool PrefixGetMaxCarryWeight(Player __instance, ref float __result)
    {
        if (!VikingLib.Configuration.ModConfig.ModEnabled.Value || !VikingLib.Configuration.ModConfig.EnableCharacterStats.Value)
        {
            return true;
        }

        // Read from stat stack, apply the global carry weight rate, and return.
        float weight = VikingLib.Stats.CharacterStatManager.GetStat(__instance, VikingLib.Stats.CharacterStatType.MaxCarryWeight);
        // The global carry weight rate is applied on top of the stat. For example, a stat of 300
        // with a rate of 1.5 gives 450.
        weight *= Game.m_carryWeightRate;
        __result = weight;

        return false;
    }
    #endregion
}
