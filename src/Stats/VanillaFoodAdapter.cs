/*
 * Rebuilds the flat max health, stamina, eitr and health-regen modifiers a player gets from active
 * foods. SyncFood clears every modifier under FoodOwnerKey and reads the four food effectiveness
 * stats once. It then works out how much of each food entry's value is still active, scales it by
 * the matching effectiveness and adds it under the same key. When FoodModifierRegistry reports
 * modifiers, the registry's base values replace the item's shared values, and the entry supplies
 * only the fraction that remains.
 */
using System;
using UnityEngine;

namespace VikingLib.Stats
{
    /// <summary>
    /// Mirrors vanilla food buffs into CharacterStatManager.
    /// </summary>
    public static class VanillaFoodAdapter
    {
        public static readonly object FoodOwnerKey = new object();

        public static void SyncFood(Player player)
        {
            if (player == null) return;

            // Runs before the empty-list return, so a player with no food keeps no leftover food
            // bonuses.
            CharacterStatManager.RemoveModifiersByOwner(player, FoodOwnerKey);

            var foods = player.GetFoods();
            if (foods == null || foods.Count == 0) return;

            // Read once before the loop. Each one multiplies the matching amount, so a value of 1
            // leaves food values as they are.
            float foodHealthEff  = CharacterStatManager.GetStat(player, CharacterStatType.FoodHealthEffectiveness);
            float foodHealthRgnEff = CharacterStatManager.GetStat(player, CharacterStatType.FoodHealthRegenEffectiveness);
            float foodStaminaEff = CharacterStatManager.GetStat(player, CharacterStatType.FoodStaminaEffectiveness);
            float foodEitrEff    = CharacterStatManager.GetStat(player, CharacterStatType.FoodEitrEffectiveness);
            bool hasFoodModifierContract = FoodModifierRegistry.HasModifiers;

            for (int i = 0; i < foods.Count; i++)
            {
                var entry = foods[i];
                if (entry == null) continue;

                var shared = entry.m_item?.m_shared;
                // A missing item or name labels the modifiers "Food". Localization happens only
                // when an instance exists.
                var source = shared?.m_name ?? "Food";
                if (source.StartsWith("$"))
                {
                    source = Localization.instance != null ? Localization.instance.Localize(source) : source;
                }

                // The fraction of burn time left, curved by a power of 0.3 so it falls slowly at
                // first: 600 of 1200 seconds left gives 0.5^0.3 ≈ 0.81. Missing shared data or a
                // zero burn time gives 1.
                float burnFactor = shared != null && shared.m_foodBurnTime > 0.001f
                    ? Mathf.Pow(Mathf.Clamp01(entry.m_time / shared.m_foodBurnTime), 0.3f)
                    : 1f;

                // The entry's own health is used unless it is at or below 0.0001 while time
                // remains. In that case the item's full food health times burnFactor stands in.
                // Stamina and eitr below follow the same rule.
                float healthAmount = entry.m_time > 0.0001f && entry.m_health <= 0.0001f && shared != null && shared.m_food > 0.0001f
                    ? shared.m_food * burnFactor
                    : entry.m_health;
                float staminaAmount = entry.m_time > 0.0001f && entry.m_stamina <= 0.0001f && shared != null && shared.m_foodStamina > 0.0001f
                    ? shared.m_foodStamina * burnFactor
                    : entry.m_stamina;
                float eitrAmount = entry.m_time > 0.0001f && entry.m_eitr <= 0.0001f && shared != null && shared.m_foodEitr > 0.0001f
                    ? shared.m_foodEitr * burnFactor
                    : entry.m_eitr;
                float regenAmount = shared != null ? shared.m_foodRegen : 0f;

                if (hasFoodModifierContract && shared != null)
                {
                    FoodModifierRegistry.EvaluateBaseValues(entry.m_item, out float baseHealth, out float baseStamina, out float baseEitr, out float baseRegen);
                    // The remaining ratio is the entry's value over the item's shared value, so 30
                    // of 60 health gives 0.5. It falls back to burnFactor under the same condition
                    // as above, or when the shared value is zero. That ratio then scales the
                    // registry's base value, so a base health of 80 yields 40.
                    float healthRemainingRatio = shared.m_food > 0.0001f
                        ? entry.m_time > 0.0001f && entry.m_health <= 0.0001f ? burnFactor : Mathf.Max(0f, entry.m_health / shared.m_food)
                        : burnFactor;
                    float staminaRemainingRatio = shared.m_foodStamina > 0.0001f
                        ? entry.m_time > 0.0001f && entry.m_stamina <= 0.0001f ? burnFactor : Mathf.Max(0f, entry.m_stamina / shared.m_foodStamina)
                        : burnFactor;
                    float eitrRemainingRatio = shared.m_foodEitr > 0.0001f
                        ? entry.m_time > 0.0001f && entry.m_eitr <= 0.0001f ? burnFactor : Mathf.Max(0f, entry.m_eitr / shared.m_foodEitr)
                        : burnFactor;

                    healthAmount = baseHealth * healthRemainingRatio;
                    staminaAmount = baseStamina * staminaRemainingRatio;
                    eitrAmount = baseEitr * eitrRemainingRatio;
                    // Regen comes from the registry as it is, with no remaining ratio applied.
                    regenAmount = baseRegen;
                }

                // Health bonus → flat max health
                float healthBonus = healthAmount * foodHealthEff;
                // Bonuses of 0.01 or less are dropped, which also skips every food when its
                // effectiveness is zero.
                if (healthBonus > 0.01f)
                {
                    CharacterStatManager.AddModifier(player, StatModifier.Flat(
                        CharacterStats.MaxHealth, healthBonus, source, null, FoodOwnerKey));
                }

                // Stamina bonus → flat max stamina
                float staminaBonus = staminaAmount * foodStaminaEff;
                if (staminaBonus > 0.01f)
                {
                    CharacterStatManager.AddModifier(player, StatModifier.Flat(
                        CharacterStats.MaxStamina, staminaBonus, source, null, FoodOwnerKey));
                }

                // Eitr bonus → flat max eitr
                float eitrBonus = eitrAmount * foodEitrEff;
                if (eitrBonus > 0.01f)
                {
                    CharacterStatManager.AddModifier(player, StatModifier.Flat(
                        CharacterStats.MaxEitr, eitrBonus, source, null, FoodOwnerKey));
                }

                // Health regen → flat health regen
                if (regenAmount > 0.001f)
                {
                    // Food regen is divided by 10 before effectiveness is applied, so a regen of 3
                    // at effectiveness 1 adds 0.3 flat HealthRegen.
                    float regenBonus = (regenAmount / 10f) * foodHealthRgnEff;
                    CharacterStatManager.AddModifier(player, StatModifier.Flat(
                        CharacterStats.HealthRegen, regenBonus, source, null, FoodOwnerKey));
                }
            }
        }
    }
}
