/*
 * Rebuilds a player's food-derived bonuses on each call by first removing every modifier tagged
 * FoodOwnerKey. It then adds flat max-health, max-stamina, max-eitr and health-regen modifiers for
 * each active food. Each amount is scaled by the player's food-effectiveness stats, which are read
 * once before the loop.
 */
using UnityEngine;

namespace VikingLib.Stats
{
    /// <summary>
    /// Translates vanilla food state into temporary max-health, max-stamina, max-eitr and health-regen bonuses.
    /// </summary>
    public static class VanillaFoodAdapter
    {
        /// <summary>
        /// Owner tag on every food modifier, so each sync replaces the previous set without
        /// affecting equipment or status-effect modifiers.
        /// </summary>
        public static readonly object FoodOwnerKey = new();

        /// <summary>
        /// Rebuilds temporary food-derived resource bonuses for a player.
        /// </summary>
        public static void SyncFood(Player player)
        {
            if (player == null)
                return;

            // Removal happens before the empty check, so a player with no active foods ends up
            // with no food bonuses.
            CharacterStatManager.RemoveModifiersByOwner(player, FoodOwnerKey);

            var foods = player.GetFoods();
            if (foods == null || foods.Count == 0)
                return;

            // Get effectiveness multipliers
            var healthEff = CharacterStatManager.GetStat(player, CharacterStatType.FoodHealthEffectiveness);
            var healthRegenEff = CharacterStatManager.GetStat(player, CharacterStatType.FoodHealthRegenEffectiveness);
            var staminaEff = CharacterStatManager.GetStat(player, CharacterStatType.FoodStaminaEffectiveness);
            var eitrEff = CharacterStatManager.GetStat(player, CharacterStatType.FoodEitrEffectiveness);

            for (var i = 0; i < foods.Count; i++)
            {
                var food = foods[i];
                if (food == null)
                    continue;

                var foodName = food.m_item?.m_shared?.m_name ?? "Food";
                if (foodName.StartsWith("$"))
                    foodName = Localization.instance != null ? Localization.instance.Localize(foodName) : foodName;

                var healthBonus = food.m_health * healthEff;
                // Bonuses of 0.01 or less are skipped, including foods with nothing in that stat.
                if (healthBonus > 0.01f)
                {
                    CharacterStatManager.AddModifier(player,
                        StatModifier.Flat(CharacterStats.MaxHealth, healthBonus, foodName, owner: FoodOwnerKey));
                }

                var staminaBonus = food.m_stamina * staminaEff;
                if (staminaBonus > 0.01f)
                {
                    CharacterStatManager.AddModifier(player,
                        StatModifier.Flat(CharacterStats.MaxStamina, staminaBonus, foodName, owner: FoodOwnerKey));
                }

                var eitrBonus = food.m_eitr * eitrEff;
                if (eitrBonus > 0.01f)
                {
                    CharacterStatManager.AddModifier(player,
                        StatModifier.Flat(CharacterStats.MaxEitr, eitrBonus, foodName, owner: FoodOwnerKey));
                }

                // Food regen becomes a flat health-regen bonus, scaled by health-regen effectiveness.
                if (food.m_item?.m_shared != null && food.m_item.m_shared.m_foodRegen > 0.001f)
                {
                    // Regen is divided by 10 before scaling: m_foodRegen 20 with effectiveness 1
                    // gives +2 flat HealthRegen.
                    var maxHealthBonus = (food.m_item.m_shared.m_foodRegen / 10f) * healthRegenEff;

                    CharacterStatManager.AddModifier(player,
                        StatModifier.Flat(CharacterStats.HealthRegen, maxHealthBonus, foodName, owner: FoodOwnerKey));
                }
            }
        }
    }
}
