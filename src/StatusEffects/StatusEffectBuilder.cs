using System;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Configuration;
using VikingLib.Stats;

namespace VikingLib.StatusEffects
{
    /// <summary>
    /// Fluent builder facade for defining custom Viking status effects.
    /// </summary>
    public class StatusEffectBuilder
    {
        /// <summary>
        /// Every With* call writes into this one definition object, so the same instance is
        /// returned by BuildDefinition and handed to Register; calls made after building still
        /// change that definition.
        /// </summary>
        private readonly VikingStatusEffectDefinition _def;

        /// <summary>
        /// Instantiates a builder for the given status effect name.
        /// </summary>
        /// <param name="name">Unique internal name.</param>
        public StatusEffectBuilder(string name)
        {
            // Whitespace-only names are rejected as well as null and empty, because the name is
            // the lookup key used by the registry and the console command.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Status effect name cannot be empty.", nameof(name));
            }

            _def = new VikingStatusEffectDefinition(name);
        }

        /// <summary>
        /// Starts defining a new status effect with the specified unique internal name.
        /// </summary>
        /// <param name="name">Unique internal name.</param>
        /// <returns>Builder instance.</returns>
        public static StatusEffectBuilder Create(string name)
        {
            return new StatusEffectBuilder(name);
        }

        /// <summary>
        /// Sets the display name shown in the UI status icons.
        /// </summary>
        /// <param name="displayName">Display name.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithName(string displayName)
        {
            _def.DisplayName = displayName;
            return this;
        }

        /// <summary>
        /// Sets the tooltip description shown when hovering over the status icon.
        /// </summary>
        /// <param name="tooltip">Tooltip text.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithTooltip(string tooltip)
        {
            _def.Tooltip = tooltip;
            return this;
        }

        /// <summary>
        /// Sets the UI status effect icon sprite.
        /// </summary>
        /// <param name="icon">Sprite icon.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithIcon(Sprite icon)
        {
            _def.Icon = icon;
            return this;
        }

        /// <summary>
        /// Sets the logical category of this effect (e.g., Blessing, Ailment, Aura, or Barrier).
        /// </summary>
        /// <param name="category">Category string.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithCategory(string category)
        {
            _def.Category = category;
            return this;
        }

        /// <summary>
        /// Specifies whether this effect should be hidden as a persistent HUD status icon.
        /// </summary>
        /// <param name="hidden">Flag to hide.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithHidden(bool hidden = true)
        {
            _def.Hidden = hidden;
            return this;
        }

        /// <summary>
        /// Sets the base duration of this effect in seconds.
        /// </summary>
        /// <param name="durationSeconds">Duration in seconds. Set to 0 for maintenance/aura style effects (infinite).</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithDuration(float durationSeconds)
        {
            // Negative durations clamp to 0, which the parameter docs treat as an infinite
            // maintenance or aura effect, so -5 behaves the same as 0.
            _def.BaseDuration = Mathf.Max(0f, durationSeconds);
            return this;
        }

        /// <summary>
        /// Configures stacking rules and maximum stack limits.
        /// </summary>
        /// <param name="maxStacks">Max stacks.</param>
        /// <param name="policy">Policy of how re-applying an effect handles stacks and durations.</param>
        /// <param name="scaleModifiers">Whether modifiers linearly scale with stacks.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithMaxStacks(int maxStacks, StackPolicy policy = StackPolicy.IntensityAndRefresh, bool scaleModifiers = true)
        {
            // At least one stack is always allowed, so 0 or a negative value becomes 1 rather than
            // making the effect impossible to hold.
            _def.MaxStacks = Mathf.Max(1, maxStacks);
            _def.StackPolicy = policy;
            // This flag is set on every call, so calling WithMaxStacks with its default arguments
            // also resets a policy that WithStackPolicy chose earlier.
            _def.ModifiersScaleWithStacks = scaleModifiers;
            return this;
        }

        /// <summary>
        /// Explicit alias for specifying the stack policy.
        /// </summary>
        /// <param name="policy">Policy.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithStackPolicy(StackPolicy policy)
        {
            // Only the policy changes here; MaxStacks and the modifier scaling flag keep whatever
            // values they already had.
            _def.StackPolicy = policy;
            return this;
        }

        /// <summary>
        /// Configures the charge counter system (e.g., Mana Overcharge style triggers).
        /// </summary>
        /// <param name="charges">Initial charge count.</param>
        /// <param name="trigger">Trigger that consumes charges (e.g., None, OnHit, OnRanged).</param>
        /// <param name="consumePerTrigger">Charges consumed per trigger.</param>
        /// <param name="refreshOnReapply">If true, re-applying refreshes charges to Initial value.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithCharges(int charges, ChargeConsumeTrigger trigger, int consumePerTrigger = 1, bool refreshOnReapply = true)
        {
            // A charge count of 0 is kept, and the console list and info output then leave out the
            // charges line.
            _def.InitialCharges = Mathf.Max(0, charges);
            _def.ChargeConsumptionTrigger = trigger;
            // At least one charge is consumed per trigger, so a trigger can never leave the count
            // unchanged by consuming 0 or a negative amount.
            _def.ChargesConsumedPerTrigger = Mathf.Max(1, consumePerTrigger);
            _def.RefreshChargesOnReapply = refreshOnReapply;
            return this;
        }

        /// <summary>
        /// Configures a virtual magic shield (Temporary HP) pool.
        /// </summary>
        /// <param name="capacity">Base shield capacity.</param>
        /// <param name="capacityPerStack">Extra capacity granted per stack.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithShield(float capacity, float capacityPerStack = 0f)
        {
            _def.InitialShieldCapacity = Mathf.Max(0f, capacity);
            // Both values clamp to zero, so a negative per-stack value cannot shrink the base
            // capacity as stacks grow.
            _def.ShieldCapacityPerStack = Mathf.Max(0f, capacityPerStack);
            return this;
        }

        /// <summary>
        /// Staples a Tier 1 flat modifier to this effect.
        /// </summary>
        /// <param name="stat">Stat from Physical/Element stats.</param>
        /// <param name="amountPerStack">Amount to add per stack.</param>
        /// <param name="source">Optional custom source string.</param>
        /// <param name="condition">Optional condition checking target.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithFlatModifier(PhysicalStat stat, float amountPerStack, string? source = null, Func<Character, bool>? condition = null)
        {
            // Only stat.Type is kept, so any token type that carries a stat type produces the same
            // blueprint as the explicit WithModifier overload.
            _def.Modifiers.Add(new StatModifierBlueprint(stat.Type, ModifierTier.Flat, amountPerStack, source, condition));
            return this;
        }

        /// <summary>
        /// Staples a Tier 2 percentage boost modifier to this effect.
        /// </summary>
        /// <param name="stat">Custom stat token.</param>
        /// <param name="percentPerStack">Percentage boost per stack (e.g., 0.15 for 15%).</param>
        /// <param name="source">Optional custom source string.</param>
        /// <param name="condition">Optional condition checking target.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithIncreasedModifier(StatToken stat, float percentPerStack, string? source = null, Func<Character, bool>? condition = null)
        {
            _def.Modifiers.Add(new StatModifierBlueprint(stat.Type, ModifierTier.IncreasedPercent, percentPerStack, source, condition));
            return this;
        }

        /// <summary>
        /// Staples a Tier 3 compounding percentage boost modifier to this effect.
        /// </summary>
        /// <param name="stat">Base damage stat token.</param>
        /// <param name="factorPerStack">Compounding factor per stack (e.g., 0.15 for x1.15).</param>
        /// <param name="source">Optional custom source string.</param>
        /// <param name="condition">Optional condition checking target.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithMultiplierModifier(BaseStatToken stat, float factorPerStack, string? source = null, Func<Character, bool>? condition = null)
        {
            _def.Modifiers.Add(new StatModifierBlueprint(stat.Type, ModifierTier.Multiplier, factorPerStack, source, condition));
            return this;
        }

        /// <summary>
        /// Staples a modifier using the explicit <see cref="CharacterStatType"/> overload.
        /// Primarily used internally or for dynamic config binding.
        /// </summary>
        /// <param name="statType">Explicit stat type.</param>
        /// <param name="tier">Stacking tier.</param>
        /// <param name="valuePerStack">Value per stack.</param>
        /// <param name="source">Optional custom source string.</param>
        /// <param name="condition">Optional condition checking target.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithModifier(CharacterStatType statType, ModifierTier tier, float valuePerStack, string? source = null, Func<Character, bool>? condition = null)
        {
            _def.Modifiers.Add(new StatModifierBlueprint(statType, tier, valuePerStack, source, condition));
            return this;
        }

        /// <summary>
        /// Staples a Tier 1 flat bonus modifier to a plugin-defined custom stat.
        /// </summary>
        /// <param name="token">Custom stat token recorded during registration.</param>
        /// <param name="amountPerStack">Flat amount added per stack.</param>
        /// <param name="source">Optional custom source string.</param>
        /// <param name="condition">Optional condition checking target.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithCustomFlatModifier(CustomStatToken token, float amountPerStack, string? source = null, Func<Character, bool>? condition = null)
        {
            // The check runs before anything is added, so a refused tier throws and leaves the
            // definition's modifier list unchanged.
            if (!token.PermitsFlat)
            {
                throw new InvalidOperationException($"Custom stat '{token.Key}' does not permit Tier 1 (Flat) modifiers.");
            }

            _def.Modifiers.Add(new StatModifierBlueprint(token.Key, ModifierTier.Flat, amountPerStack, source, condition));
            return this;
        }

        /// <summary>
        /// Staples a Tier 2 additive percentage modifier to a plugin-defined custom stat.
        /// </summary>
        /// <param name="token">Custom stat token recorded during registration.</param>
        /// <param name="percentPerStack">Percentage boost per stack (e.g., 0.15 for 15%).</param>
        /// <param name="source">Optional custom source string.</param>
        /// <param name="condition">Optional condition checking target.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithCustomIncreasedModifier(CustomStatToken token, float percentPerStack, string? source = null, Func<Character, bool>? condition = null)
        {
            if (!token.PermitsAdditive)
            {
                throw new InvalidOperationException($"Custom stat '{token.Key}' does not permit Tier 2 (Additive Percentage) modifiers.");
            }

            _def.Modifiers.Add(new StatModifierBlueprint(token.Key, ModifierTier.IncreasedPercent, percentPerStack, source, condition));
            return this;
        }

        /// <summary>
        /// Staples a Tier 3 compounding multiplier modifier to a plugin-defined custom stat.
        /// </summary>
        /// <param name="token">Custom stat token recorded during registration.</param>
        /// <param name="factorPerStack">Compounding factor per stack (e.g., 0.15 for x1.15).</param>
        /// <param name="source">Optional custom source string.</param>
        /// <param name="condition">Optional condition checking target.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithCustomMultiplierModifier(CustomStatToken token, float factorPerStack, string? source = null, Func<Character, bool>? condition = null)
        {
            if (!token.PermitsMultiplier)
            {
                throw new InvalidOperationException($"Custom stat '{token.Key}' does not permit Tier 3 (Compounding Multiplier) modifiers.");
            }

            _def.Modifiers.Add(new StatModifierBlueprint(token.Key, ModifierTier.Multiplier, factorPerStack, source, condition));
            return this;
        }

        /// <summary>
        /// Staples a modifier using the explicit <see cref="CustomStatToken"/> or arbitrarily defined key path.
        /// This bypasses the bounds checks of specialized custom builders.
        /// </summary>
        /// <param name="customKey">String identifier of the custom stat.</param>
        /// <param name="tier">Stacking tier.</param>
        /// <param name="valuePerStack">Value per stack.</param>
        /// <param name="source">Optional custom source string.</param>
        /// <param name="condition">Optional condition checking target.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithCustomModifier(string customKey, ModifierTier tier, float valuePerStack, string? source = null, Func<Character, bool>? condition = null)
        {
            // No permission check runs on this path, and the key is not checked against registered
            // custom stats.
            _def.Modifiers.Add(new StatModifierBlueprint(customKey, tier, valuePerStack, source, condition));
            return this;
        }

        /// <summary>
        /// Configures automatic periodic Damage-over-Time (DoT) ticking.
        /// </summary>
        /// <param name="type">Damage type.</param>
        /// <param name="amountPerTick">Damage amount per tick (multiplied by stacks if scaling).</param>
        /// <param name="intervalSeconds">Time in seconds between ticks.</param>
        /// <param name="ignoresArmor">Whether DoT ticks bypass the target's physical/elemental armor.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithPeriodicDamage(DamageType type, float amountPerTick, float intervalSeconds = 1f, bool ignoresArmor = true)
        {
            _def.PeriodicDamageType = type;
            // The amount floors at 0 and the interval at 0.1 seconds, so a 0 or negative interval
            // cannot make ticks fire every frame; for example 0.02 becomes 0.1.
            _def.PeriodicDamageAmount = Mathf.Max(0f, amountPerTick);
            _def.PeriodicDamageInterval = Mathf.Max(0.1f, intervalSeconds);
            _def.PeriodicIgnoresArmor = ignoresArmor;
            return this;
        }

        /// <summary>
        /// Promotes this definition to a multi-slice pool (e.g., <c>Bleed</c> expressed as a sum of slice values).
        /// </summary>
        /// <param name="aggregation">How active slices fold into the pool's effective value.</param>
        /// <param name="maxSlices">Cap on concurrent slices. <c>0</c> (default for non-Bleed) means uncapped.</param>
        /// <param name="defaultSliceValue">Default value carried by each slice (e.g., per-tick damage for Bleed, fraction for a multiplicative debuff). Plugins can override per-application.</param>
        /// <param name="defaultDuration">Default seconds each slice runs before self-removing. <c>0</c> means indefinite (slices last until the owning <see cref="VikingStatusEffect"/> is removed). Plugins can override per-application.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder AsMultiSlice(SliceAggregationMode aggregation = SliceAggregationMode.Sum, int maxSlices = 0, float defaultSliceValue = 1f, float defaultDuration = 0f)
        {
            _def.SliceAggregation = aggregation;
            // Negative slice caps clamp to 0, which the parameter docs define as uncapped.
            _def.MaxSlices = Mathf.Max(0, maxSlices);
            // The slice value is not clamped, unlike the duration, so negative or zero default
            // values are stored as given.
            _def.DefaultSliceValue = defaultSliceValue;
            _def.DefaultSliceDuration = Mathf.Max(0f, defaultDuration);

            // If no effect-level duration was set and we have a default slice duration,
            // adopt it as the effect-level duration so RefreshDuration applies the right behavior.
            if (defaultDuration > 0f && _def.BaseDuration <= 0f)
            {
                _def.BaseDuration = defaultDuration;
            }

            return this;
        }

        /// <summary>
        /// Configures per-slice automatic DoT ticking. Aggregate tick damage = sum of active slices.
        /// </summary>
        /// <param name="type">Damage type the slices deal.</param>
        /// <param name="defaultDamagePerSlice">Default per-tick damage of each new slice (plugins can override per-application).</param>
        /// <param name="tickIntervalSeconds">Seconds between aggregate-tick damage events. <c>0</c> disables automatic ticking.</param>
        /// <param name="ignoresArmor">Whether ticks bypass defender armor.</param>
        /// <param name="isFlat">If true, <paramref name="defaultDamagePerSlice"/> is the slice's whole damage pool; otherwise it is per tick and becomes a pool over the duration set so far.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithSlicePeriodicDamage(DamageType type, float defaultDamagePerSlice, float tickIntervalSeconds = 2f, bool ignoresArmor = true, bool isFlat = false)
        {
            // This forces Sum aggregation and replaces whatever mode AsMultiSlice chose, so call
            // order decides which mode is kept.
            _def.SliceAggregation = SliceAggregationMode.Sum;
            _def.PeriodicDamageType = type;
            // Slices drain their value as a pool; per-tick damage is multiplied by the ticks in
            // the base duration (at least one).
            _def.DefaultSliceValue = isFlat ? defaultDamagePerSlice : defaultDamagePerSlice * Mathf.Max(1f, _def.BaseDuration / Mathf.Max(0.1f, tickIntervalSeconds));
            // A value of 0 or less is stored as 0, which disables ticking; other values floor at
            // 0.1 seconds.
            _def.SliceTickInterval = tickIntervalSeconds <= 0f ? 0f : Mathf.Max(0.1f, tickIntervalSeconds);
            _def.PeriodicIgnoresArmor = ignoresArmor;

            // Bleed-style convention: one decimal next to the icon.
            _def.SliceIconFormat = SliceIconFormat.SingleDecimal;
            return this;
        }

        /// <summary>
        /// Sets the per-slice refresh model used when a caller does not supply a custom removal delay.
        /// No-op for pools that do not use per-slice removal timers (bleed-style pools always refresh their lifetime).
        /// </summary>
        /// <param name="model">Refresh model.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithSliceRefreshModel(BleedRefreshModel model)
        {
            _def.SliceRefreshModel = model;
            return this;
        }

        /// <summary>
        /// Adds a Tier-2 increased stat modifier. Under slice aggregation the modifier is recomputed whenever the slice count changes.
        /// </summary>
        /// <param name="stat">Stat token (gear bonuses, Luck, etc.).</param>
        /// <param name="scale">Multiplier applied to the pool's total value at recompute time.</param>
        /// <param name="source">Optional contributor identifier (defaults to <see cref="VikingStatusEffectDefinition.Name"/>).</param>
        /// <param name="condition">Optional predicate gating the modifier per wearer.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithSliceIncreased(StatToken stat, float scale = 1f, string? source = null, Func<Character, bool>? condition = null)
        {
            // Here the value slot holds the scale factor rather than a per-stack percentage; per
            // the summary, it is applied to the pool total when the modifier is recomputed.
            _def.Modifiers.Add(new StatModifierBlueprint(stat.Type, ModifierTier.IncreasedPercent, scale, source, condition));
            return this;
        }

        /// <summary>
        /// Adds a Tier-3 multiplier modifier whose pre-applied factor is <c>transformer(pool.TotalValue())</c>.
        /// Example: a 25%-per-bleed outgoing-damage debuff on the bleeder uses <c>transformer = v =&gt; 1f / (1f + 0.25f * v)</c>.
        /// </summary>
        /// <param name="stat">Base-damage stat token.</param>
        /// <param name="transformer">Maps pool total to a multiplier factor.</param>
        /// <param name="source">Optional contributor identifier.</param>
        /// <param name="condition">Optional predicate gating the modifier per wearer.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithSliceMultiplier(BaseStatToken stat, Func<float, float> transformer, string? source = null, Func<Character, bool>? condition = null)
        {
            // The stored value is a placeholder 1; the effective factor comes from the transformer
            // applied to the pool total. With the example transformer, a total of 2 gives 1 / 1.5,
            // about 0.667.
            _def.Modifiers.Add(new StatModifierBlueprint(stat.Type, ModifierTier.Multiplier, 1f, source, condition, transformer));
            return this;
        }

        /// <summary>
        /// Adds a Tier-3 multiplier modifier to a <see cref="ResistanceStat"/> (Blunt/Slash/Pierce/ElementalDamage).
        /// </summary>
        /// <param name="stat">Resistance stat token.</param>
        /// <param name="transformer">Maps pool total to a multiplier factor.</param>
        /// <param name="source">Optional contributor identifier.</param>
        /// <param name="condition">Optional predicate gating the modifier per wearer.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithSliceResistance(ResistanceStat stat, Func<float, float> transformer, string? source = null, Func<Character, bool>? condition = null)
        {
            _def.Modifiers.Add(new StatModifierBlueprint(stat.Type, ModifierTier.Multiplier, 1f, source, condition, transformer));
            return this;
        }

        /// <summary>
        /// Adds a transform modifier keyed off a custom-stat token.
        /// </summary>
        /// <param name="customKey">Custom stat identifier.</param>
        /// <param name="tier">Stacking tier.</param>
        /// <param name="transformer">Maps pool total to a stat value / factor / percentage.</param>
        /// <param name="source">Optional contributor identifier.</param>
        /// <param name="condition">Optional predicate gating the modifier per wearer.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithSliceCustomModifier(string customKey, ModifierTier tier, Func<float, float> transformer, string? source = null, Func<Character, bool>? condition = null)
        {
            _def.Modifiers.Add(new StatModifierBlueprint(customKey, tier, 1f, source, condition, transformer));
            return this;
        }

        /// <summary>
        /// Configures a consume-all charge trigger: any source calling <see cref="StatusEffectRegistry.ConsumeAllSlices"/> mid-attack
        /// can read the slice count for burst/conversion effects. Parity with the legacy <c>Bleed</c> reaction trigger.
        /// </summary>
        /// <param name="trigger">Trigger that allows charge consumption.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithSliceConsumeAllOnTrigger(ChargeConsumeTrigger trigger)
        {
            _def.ChargeConsumptionTrigger = trigger;
            // This marks the trigger as consuming every charge at once instead of
            // ChargesConsumedPerTrigger, and it keeps any trigger set earlier by WithCharges.
            _def.ConsumeAllChargesOnTrigger = true;
            return this;
        }

        /// <summary>
        /// Configures a barrier pool that consumes new slices as it absorbs incoming damage. Total capacity =
        /// <c>sum(active slice values)</c>, with each new slice adding <paramref name="defaultCapacityPerSlice"/>.
        /// The barrier is destroyed when the pool empties, mirroring the legacy <c>Guarded</c> behavior.
        /// </summary>
        /// <param name="defaultCapacityPerSlice">Default per-slice capacity. Plugins can override per-application.</param>
        /// <param name="defaultDuration">Default per-slice duration in seconds. <c>0</c> means indefinite.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithSliceShield(float defaultCapacityPerSlice = 100f, float defaultDuration = 30f)
        {
            _def.SliceAggregation = SliceAggregationMode.Sum;
            // The same clamped amount sets both the shield capacity and the default slice value,
            // so the console reports the per-slice capacity as the barrier.
            _def.InitialShieldCapacity = Mathf.Max(0f, defaultCapacityPerSlice);
            _def.DefaultSliceValue = Mathf.Max(0f, defaultCapacityPerSlice);
            _def.DefaultSliceDuration = Mathf.Max(0f, defaultDuration);

            // Barrier-style convention: integer ceiling next to the icon (Guarded).
            _def.SliceIconFormat = SliceIconFormat.IntegerCeiling;
            return this;
        }

        /// <summary>
        /// Overrides the status icon text formatting style (e.g., 1 decimal for Bleed, 0 decimals ceiled for Guarded).
        /// </summary>
        /// <param name="format">Formatter style.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithSliceIconFormat(SliceIconFormat format)
        {
            _def.SliceIconFormat = format;
            return this;
        }

        /// <summary>
        /// Sets a custom formatter that overrides the icon text using a function of the active effect and definition.
        /// </summary>
        /// <param name="formatter">Formatter function.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithCustomIconFormat(Func<VikingStatusEffect, string> formatter)
        {
            _def.CustomIconTextFormatter = formatter;
            return this;
        }

        /// <summary>
        /// Sets the visual/audio effects played when the status is first added to an entity.
        /// </summary>
        /// <param name="startEffects">Start effects list.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithStartEffects(EffectList startEffects)
        {
            // A null argument becomes an empty list, so the definition never holds a null effect
            // list from this path.
            _def.StartEffects = startEffects ?? new EffectList();
            return this;
        }

        /// <summary>
        /// Sets the visual/audio effects played when the status is removed from an entity.
        /// </summary>
        /// <param name="stopEffects">Stop effects list.</param>
        /// <returns>Builder instance for chaining.</returns>
        public StatusEffectBuilder WithStopEffects(EffectList stopEffects)
        {
            _def.StopEffects = stopEffects ?? new EffectList();
            return this;
        }

        /// <summary>
        /// Finalizes the builder to return the raw status effect definition without registration.
        /// </summary>
        /// <returns>The configured definition.</returns>
        public VikingStatusEffectDefinition BuildDefinition()
        {
            // This returns the live definition rather than a copy, so later builder calls still
            // change it.
            return _def;
        }

        /// <summary>
        /// Creates an isolated instance of this status effect for manual attachment.
        /// </summary>
        /// <returns>Built status effect instance.</returns>
        public VikingStatusEffect Build()
        {
            // Build creates an instance that is not registered, so the console's apply, info and
            // clear commands, which look effects up by name in the registry, cannot find it.
            var effect = StatusEffectRegistry.CreateInstance();
            effect.Initialize(_def);
            return effect;
        }

        /// <summary>
        /// Instantiates and registers this status effect in the global status effect registry.
        /// </summary>
        /// <returns>The registered explicit prefab/instance.</returns>
        public VikingStatusEffect BuildAndRegister()
        {
            return StatusEffectRegistry.Register(_def);
        }
    }
}
