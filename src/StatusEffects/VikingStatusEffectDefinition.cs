using UnityEngine;
using VikingLib.Combat;
using VikingLib.Configuration;
using VikingLib.Stats;

namespace VikingLib.StatusEffects
{
    /// <summary>
    /// Represents a single stat modifier blueprint inside a status effect definition.
    /// </summary>
    public class StatModifierBlueprint
    {
        /// <summary>Action type target (null if using custom string key).</summary>
        public CharacterStatType? StatType { get; }

        /// <summary>Custom action or bonus key (e.g. "DodgeRoll", "Parry", "DOTMultiplier").</summary>
        public string? CustomStatKey { get; }

        /// <summary>Modifier tier level.</summary>
        public ModifierTier Tier { get; }

        /// <summary>Value modifier multiplied per active stack or slice. Positive or negative.</summary>
        public float ValuePerStack { get; }

        /// <summary>Source name. Defaults to parent effect name if null.</summary>
        public string? Source { get; }

        /// <summary>Optional dynamic filter condition bound at modifier resolution time.</summary>
        public System.Func<Character, bool>? Condition { get; }

        /// <summary>Optional transform applied to the aggregated slice value.</summary>
        public System.Func<float, float>? SliceValueTransformer { get; }

        /// <summary>
        /// Creates a modifier that targets a built-in stat type.
        /// </summary>
        public StatModifierBlueprint(
            CharacterStatType statType,
            ModifierTier tier,
            float valuePerStack,
            string? source = null,
            System.Func<Character, bool>? condition = null,
            System.Func<float, float>? sliceValueTransformer = null)
        {
            StatType = statType;
            Tier = tier;
            ValuePerStack = valuePerStack;
            Source = source;
            Condition = condition;
            SliceValueTransformer = sliceValueTransformer;
        }

        /// <summary>
        /// Creates a modifier that targets a custom string key; a null key throws.
        /// </summary>
        public StatModifierBlueprint(
            string customStatKey,
            ModifierTier tier,
            float valuePerStack,
            string? source = null,
            System.Func<Character, bool>? condition = null,
            System.Func<float, float>? sliceValueTransformer = null)
        {
            // The custom key must not be null; only StatType or CustomStatKey is ever set for one
            // blueprint.
            CustomStatKey = customStatKey ?? throw new System.ArgumentNullException(nameof(customStatKey));
            Tier = tier;
            ValuePerStack = valuePerStack;
            Source = source;
            Condition = condition;
            SliceValueTransformer = sliceValueTransformer;
        }
    }

    /// <summary>
    /// Defines the stats, stack lifecycle, resources, periodic effects, and icon formatting configuration for a status effect.
    /// </summary>
    public class VikingStatusEffectDefinition
    {
        /// <summary>Unique standard internal unique identifier (e.g. "SE_Bleed", "SE_Curse").</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>In-game display name.</summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>Multi-line settings or hover description.</summary>
        public string Tooltip { get; set; } = string.Empty;

        /// <summary>Sprite icon displayed on usability HUD bar.</summary>
        public Sprite? Icon { get; set; }

        /// <summary>Category group label (e.g. "Afflictions", "Blessings", "Buffs", "Curses").</summary>
        public string Category { get; set; } = string.Empty;

        /// <summary>If true, hides status name from list under character.</summary>
        public bool Hidden { get; set; }

        /// <summary>Duration of effect in seconds. If == 0, lasts indefinitely until condition yields true.</summary>
        public float BaseDuration { get; set; }

        /// <summary>Stacking mode on subsequent applications.</summary>
        public StackPolicy StackPolicy { get; set; }

        /// <summary>Maximum allowed standard slice index or stack count.</summary>
        public int MaxStacks { get; set; } = 1;

        /// <summary>Discrete stacking mode instead of single progressive stack cap.</summary>
        public SliceAggregationMode SliceAggregation { get; set; } = SliceAggregationMode.None;

        /// <summary>Returns true if discrete slicing aggregation is enabled.</summary>
        public bool IsMultiSlice => SliceAggregation != SliceAggregationMode.None;

        /// <summary>
        /// Optional custom DPS slice refresh policy.
        /// If null, evaluates global Configurations / effect-specific defaults (e.g. Bleed slice refresh).
        /// </summary>
        public BleedRefreshModel? SliceRefreshModel { get; set; }

        /// <summary>Maximum allowed slices simultaneously. When exceeded, oldest slice is evicted. If 0 or negative, unlimited.</summary>
        public int MaxSlices { get; set; } = 0;

        /// <summary>Default duration (in seconds) of a newly added slice.</summary>
        public float DefaultSliceDuration { get; set; }

        /// <summary>Default tick interval for periodic damage / resource slice deductions. 0 = continuous/instant.</summary>
        public float SliceTickInterval { get; set; } = 0f;

        /// <summary>Default value of a newly added slice.</summary>
        public float DefaultSliceValue { get; set; } = 1f;

        /// <summary>Whether slices are consumed fully (all dropped) on charge/trigger proc.</summary>
        public bool ConsumeAllChargesOnTrigger { get; set; } = false;

        /// <summary>Standard visual formatter for the aggregated slice values.</summary>
        public SliceIconFormat SliceIconFormat { get; set; }

        /// <summary>Custom icon text formatter delegate (overrides SliceIconFormat).</summary>
        public System.Func<VikingStatusEffect, string>? CustomIconTextFormatter { get; set; }

        /// <summary>Starting charges. 0 means no charges tied.</summary>
        public int InitialCharges { get; set; } = 0;

        /// <summary>Count of charges deducted or triggered per event.</summary>
        public int ChargesConsumedPerTrigger { get; set; } = 1;

        /// <summary>Trigger gates qualifying an event to consume charges.</summary>
        public ChargeConsumeTrigger ChargeConsumptionTrigger { get; set; } = ChargeConsumeTrigger.None;

        /// <summary>Refresh existing charge count to maximum on recast?</summary>
        public bool RefreshChargesOnReapply { get; set; } = true;

        /// <summary>Starting shield capacity pool. 0 means no shield capacity pool.</summary>
        public float InitialShieldCapacity { get; set; } = 0f;

        /// <summary>Capacity increase amount per stack. 0 means no increase per stack.</summary>
        public float ShieldCapacityPerStack { get; set; } = 0f;

        /// <summary>Periodic damage type dealt to the target. Leave null to deal no periodic damage.</summary>
        public DamageType? PeriodicDamageType { get; set; }

        /// <summary>Standard baseline damage per periodic tick interval.</summary>
        public float PeriodicDamageAmount { get; set; } = 0f;

        /// <summary>Timing interval between damage ticks (in seconds).</summary>
        public float PeriodicDamageInterval { get; set; } = 1f;

        /// <summary>Bypasses target armor / level attenuation? Ignored targets apply raw damage.</summary>
        public bool PeriodicIgnoresArmor { get; set; } = true;

        /// <summary>Collection of stat modifiers active while applied, scaling with stack intensity.</summary>
        public System.Collections.Generic.List<StatModifierBlueprint> Modifiers { get; } = new System.Collections.Generic.List<StatModifierBlueprint>();

        /// <summary>Scale modifiers by CurrentStacks. If false, applies flat with any active stacks.</summary>
        public bool ModifiersScaleWithStacks { get; set; } = true;

        /// <summary>Status FX list triggered on first application start.</summary>
        public EffectList StartEffects { get; set; } = new EffectList();

        /// <summary>Status FX list triggered on removal.</summary>
        public EffectList StopEffects { get; set; } = new EffectList();

        /// <summary>
        /// The display name starts out as the internal name until it is set otherwise.
        /// </summary>
        public VikingStatusEffectDefinition(string name)
        {
            // The name is the registry key that restores an effect after a reload, so it must stay
            // stable. "SE_Bleed" enables the bleed cap and the can-bleed check.
            Name = name;
            DisplayName = name;
        }
    }
}
