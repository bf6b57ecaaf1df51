/*
 * Checks the stat engine's arithmetic and tier rules directly through CharacterStats,
 * CharacterStatManager and StatRegistry, then the sources that feed stats: equipped gear, eaten
 * food and status effects. The last test registers two FoodMod instances in FoodModifierRegistry
 * and unregisters them in finally, since that registry is shared. Each test starts the plugin host
 * in the constructor, and Dispose calls Restore.
 */
using System;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Stats;
using Xunit;
using static VikingLib.Tests.PluginHost;

namespace VikingLib.Tests;

[Collection("Plugin")]
public class StatsTests : IDisposable
{
    public StatsTests() => PluginHost.Start();

    public void Dispose() => Restore();

    /// <summary>
    /// Applies the given function to health and always takes 100 from stamina, so two registered
    /// instances show how their changes stack.
    /// </summary>
    private sealed class FoodMod : IFoodBaseModifier
    {
        private readonly Func<float, float> _health;
        public FoodMod(Func<float, float> health) => _health = health;
        public void ModifyFoodBase(ItemDrop.ItemData? food, ref float health, ref float stamina, ref float eitr, ref float regen)
        {
            health = _health(health);
            stamina -= 100f;
        }
    }

    // --- Job: three-tier stat engine and custom stats ---

    [Fact]
    public void Tiers_combine_as_base_plus_flat_times_increased_times_multipliers()
    {
        // (100 + 20) × (1 + 0.5) × 1.2 = 216.
        var p = NewPlayer();
        p.m_baseHP = 100f;
        CharacterStats.MaxHealth.AddFlat(p, 20f, "Ring");
        CharacterStats.MaxHealth.AddIncreased(p, 0.5f, "Aura");
        CharacterStatManager.AddMultiplier(p, CharacterStats.MaxHealth, 1.2f, "Blessing");
        Assert.Equal(216f, CharacterStatManager.GetStat(p, CharacterStatType.MaxHealth), 3);

        // The custom stat gives (10 + 5) × (1 + 1) × 0.5 = 15 and is read back by its upper-case
        // id.
        var weight = StatRegistry.RegisterPhysical("stats_test_weight", "Test Weight", "kg", 10f);
        weight.AddFlat(p, 5f, "a");
        weight.AddIncreased(p, 1f, "b");
        weight.AddMultiplier(p, 0.5f, "c");
        Assert.Equal(15f, CharacterStatManager.GetStat(p, "STATS_TEST_WEIGHT"), 3);
    }

    [Fact]
    public void Efficiency_stats_ignore_base_and_compound_from_zero()
    {
        var p = NewPlayer();
        // Efficiencies start from zero, not from a base: (1 + 0.3) × 1.5 − 1 = 0.95, and a lone
        // +15 % gives 0.15.
        CharacterStats.SwordsEfficiency.AddIncreased(p, 0.3f, "a");
        CharacterStats.SwordsEfficiency.AddMultiplier(p, 1.5f, "b");
        Assert.Equal(0.95f, CharacterStats.SwordsEfficiency.Get(p), 3);
        CharacterStats.SlashArmorEfficiency.AddIncreased(p, 0.15f, "a");
        Assert.Equal(0.15f, CharacterStats.SlashArmorEfficiency.Get(p), 3);
    }

    [Fact]
    public void Tier_rules_reject_disallowed_modifiers()
    {
        var p = NewPlayer();
        // Rejected tiers leave no modifier: flat melee damage, increased or multiplied body armor,
        // increased fire resistance and flat durability efficiency.
        CharacterStatManager.AddModifier(p, new StatModifier(CharacterStatType.DamageMelee, ModifierTier.Flat, 5f, "x"));
        CharacterStatManager.AddModifier(p, new StatModifier(CharacterStatType.BodyArmor, ModifierTier.IncreasedPercent, 1f, "x"));
        CharacterStatManager.AddModifier(p, new StatModifier(CharacterStatType.BodyArmor, ModifierTier.Multiplier, 2f, "x"));
        CharacterStats.ResistanceFire.AddMultiplier(p, 0.5f, "x");
        CharacterStatManager.AddModifier(p, new StatModifier(CharacterStatType.ResistanceFire, ModifierTier.IncreasedPercent, -0.5f, "x"));
        CharacterStatManager.AddModifier(p, new StatModifier(CharacterStatType.StunChance, ModifierTier.Flat, 0.1f, "x"));
        CharacterStatManager.AddModifier(p, new StatModifier(CharacterStatType.DurabilityEfficiency, ModifierTier.Flat, 1f, "x"));

        Assert.Empty(CharacterStatManager.GetModifiers(p, CharacterStatType.DamageMelee));
        Assert.Empty(CharacterStatManager.GetModifiers(p, CharacterStatType.BodyArmor));
        Assert.Empty(CharacterStatManager.GetModifiers(p, CharacterStatType.DurabilityEfficiency));
        // Only the ×0.5 multiplier reaches fire resistance, and StunChance accepts a flat 0.1.
        Assert.Equal(0.5f, CharacterStats.ResistanceFire.Get(p), 3);
        Assert.Equal(0.1f, CharacterStatManager.GetStat(p, CharacterStatType.StunChance), 3);
        // A stat registered without the flat tier throws on AddFlat and keeps reading 0.
        Assert.Throws<InvalidOperationException>(() => StatRegistry.Register("stats_test_noflat", "No Flat").AddFlat(p, 1f, "x"));
        Assert.Equal(0f, CharacterStatManager.GetStat(p, "stats_test_noflat"));
    }

    [Fact]
    public void Increases_below_minus_100_percent_floor_at_zero_and_false_conditions_are_skipped()
    {
        var p = NewPlayer();
        p.m_maxCarryWeight = 300f;
        // −150 % would push 300 below zero, so the result floors at 0.
        CharacterStats.MaxCarryWeight.AddIncreased(p, -1.5f, "Curse");
        Assert.Equal(0f, CharacterStats.MaxCarryWeight.Get(p));
        // The source "curse" removes the modifier added as "Curse", so source matching ignores
        // case. The false condition then keeps the belt's 100 out.
        CharacterStats.MaxCarryWeight.RemoveFromSource(p, "curse");
        CharacterStats.MaxCarryWeight.AddFlat(p, 100f, "Belt", condition: _ => false);
        Assert.Equal(300f, CharacterStats.MaxCarryWeight.Get(p));
    }

    [Fact]
    public void Food_effectiveness_counts_only_increased_modifiers()
    {
        var p = NewPlayer();
        CharacterStatManager.AddModifier(p, StatModifier.Multiplier(CharacterStatType.FoodHealthEffectiveness, 3f, "x"));
        CharacterStatManager.AddModifier(p, StatModifier.Increased(CharacterStatType.FoodHealthEffectiveness, 0.5f, "y"));
        // The ×3 multiplier is ignored and only the +50 % counts, giving 1 + 0.5 = 1.5.
        Assert.Equal(1.5f, CharacterStatManager.GetStat(p, CharacterStatType.FoodHealthEffectiveness), 3);
    }

    // --- Job: gear, skills, food and status effects feed stats ---

    [Fact]
    public void Equipping_gear_feeds_skill_efficiencies()
    {
        var p = NewPlayer();
        var chest = new ItemDrop.ItemData { m_shared = { m_name = "Chest", m_itemType = ItemDrop.ItemData.ItemType.Chest } };
        p.GetInventory().AddItem(chest);
        p.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 100f;
        // Equipping recomputes efficiencies and picks up Swords level 100: 1 / 0.67 − 1 ≈ 0.493.
        Assert.True(p.EquipItem(chest));
        Assert.Equal(1f / 0.67f - 1f, CharacterStats.SwordsEfficiency.Get(p), 3);
    }

    [Fact]
    public void Eating_food_raises_max_health_stamina_and_regen()
    {
        var p = NewPlayer();
        Assert.True(p.EatFood(Food(40f, 20f, 3f)));
        Assert.Equal(p.m_baseHP + 40f, CharacterStats.MaxHealth.Get(p), 3);
        Assert.Equal(p.m_baseStamina + 20f, CharacterStats.MaxStamina.Get(p), 3);
        // The food's regen of 3 shows in the stat as 0.3, a tenth of the food value.
        Assert.Equal(0.3f, CharacterStats.HealthRegen.Get(p), 3);
    }

    [Fact]
    public void Status_effect_carry_weight_feeds_stat_until_removed()
    {
        var p = NewPlayer();
        var se = ScriptableObject.CreateInstance<SE_Stats>();
        se.name = "SE_StatsTest";
        se.m_addMaxCarryWeight = 150f;
        var added = p.GetSEMan().AddStatusEffect(se);
        Assert.Equal(p.m_maxCarryWeight + 150f, CharacterStats.MaxCarryWeight.Get(p), 3);

        // Removes the instance that AddStatusEffect returned, and the 150 drops out of the stat
        // with it.
        p.GetSEMan().RemoveStatusEffect(added);
        Assert.Equal(p.m_maxCarryWeight, CharacterStats.MaxCarryWeight.Get(p), 3);
    }

    // --- Job: food base modifiers ---

    [Fact]
    public void Food_base_modifier_changes_food_values_in_priority_order()
    {
        var doubler = new FoodMod(h => h * 2f);
        var adder = new FoodMod(h => h + 10f);
        FoodModifierRegistry.Register(doubler, priority: 200);
        FoodModifierRegistry.Register(adder, priority: 0);
        try
        {
            var food = Food(20f, 50f, 0f);
            FoodModifierRegistry.EvaluateBaseValues(food, out float health, out float stamina, out _, out _);
            // 60 = (20 + 10) × 2, so the priority-0 adder runs before the priority-200 doubler.
            // Stamina 50 − 100 − 100 floors at 0.
            Assert.Equal(60f, health, 3);
            Assert.Equal(0f, stamina);

            var p = NewPlayer();
            p.EatFood(food);
                // Eating the same food puts the modified 60 into max health.
                Assert.Equal(p.m_baseHP + 60f, CharacterStats.MaxHealth.Get(p), 3);
        }
        finally
        {
            FoodModifierRegistry.Unregister(doubler);
            FoodModifierRegistry.Unregister(adder);
        }
    }
}
