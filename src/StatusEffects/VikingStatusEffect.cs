/*
 * Runs one status effect whose behavior comes from a VikingStatusEffectDefinition. It has two
 * modes: a multi-slice mode, where a list of independent slices (value, duration, tick interval)
 * is summed into TotalSliceValue, and a single-stack mode, which tracks stacks, charges and a
 * shield pool. Initialize copies the definition into the base StatusEffect fields, Setup resets
 * runtime state when the effect is applied, ResetTime handles reapplication, and
 * UpdateStatusEffect drives ticking each frame. AbsorbDamage and TryConsumeCharge drain resources
 * at the caller's request. After each state change the slice total is recomputed and the stat
 * modifiers owned by this instance are replaced through CharacterStatManager; Stop removes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using VikingLib.Stats;

namespace VikingLib.StatusEffects
{
    /// <summary>
    /// A generic status effect implementation that reads its lifecycle, stacking, resources,
    /// and stat modifier behaviors from a VikingStatusEffectDefinition configuration.
    /// </summary>
    public class VikingStatusEffect : StatusEffect
    {
        /// <summary>
        /// Unlike _definition, this field carries SerializeField, so the Definition getter and
        /// Setup can look the definition up again by name whenever the cached reference is null.
        /// </summary>
        [SerializeField] private string _definitionName = string.Empty;
        private VikingStatusEffectDefinition? _definition;
        /// <summary>
        /// Seconds accumulated toward the next single-stack periodic tick; reduced by the interval
        /// rather than zeroed, so leftover time carries into the next tick.
        /// </summary>
        private float _dotTimer;

        /// <summary>Current stack level (ranges from 1 to MaxStacks).</summary>
        public int CurrentStacks { get; private set; } = 1;

        /// <summary>
        /// Created on first use; all reads go through EnsureSlices, so callers never see a null
        /// list.
        /// </summary>
        private System.Collections.Generic.List<StatusEffectSlice>? _slices;

        /// <summary>
        /// Returns the same list instance every time, creating it only on the first call.
        /// </summary>
        private System.Collections.Generic.List<StatusEffectSlice> EnsureSlices()
        {
            if (_slices == null)
            {
                _slices = new System.Collections.Generic.List<StatusEffectSlice>();
            }

            return _slices;
        }

        /// <summary>
        /// Recomputes the aggregate and modifiers after emptying the list, so TotalSliceValue and,
        /// for barrier definitions, CurrentShieldCapacity drop to 0 at once; in multi-slice mode
        /// IsDone then reports the effect as done.
        /// </summary>
        public void ClearSlices()
        {
            EnsureSlices().Clear();
            RecalculateSliceAggregation();
            ReapplyModifiers();
        }

        /// <summary>Resolves the linked configuration blueprint dynamically from cache or static registry.</summary>
        public VikingStatusEffectDefinition Definition
        {
            get
            {
                // A null registry result leaves _definition null, so the lookup runs again on the
                // next access and the getter throws.
                if (_definition == null && !string.IsNullOrEmpty(_definitionName))
                {
                    _definition = StatusEffectRegistry.GetDefinition(_definitionName);
                }

                // Throws instead of returning null, so every member that reads Definition needs
                // Initialize, the setter or a resolvable _definitionName first.
                return _definition ?? throw new InvalidOperationException($"VikingStatusEffect '{base.name}' has no definition associated.");
            }
            internal set
            {
                // Keeps the serialized name in step with the reference, so the definition can
                // still be re-resolved by name later.
                _definition = value;
                _definitionName = value.Name;
            }
        }

        /// <summary>Active discrete slices registered dynamically.</summary>
        public IReadOnlyList<StatusEffectSlice> Slices => EnsureSlices();

        /// <summary>Count of active multi-slice units.</summary>
        public int ActiveSliceCount => EnsureSlices().Count;

        /// <summary>Compounded, aggregated total value of all active slices.</summary>
        public float TotalSliceValue { get; private set; }

        /// <summary>Current charges (ranges from 0 to InitialCharges).</summary>
        public int CurrentCharges { get; private set; }

        /// <summary>Current shield capacity pool (ranges from 0 to dynamically computed capacity).</summary>
        public float CurrentShieldCapacity { get; private set; }

        /// <summary>Initializes runtime status effect values from a configuration blueprint.</summary>
        public void Initialize(VikingStatusEffectDefinition definition)
        {
            // Goes through the Definition setter, which also records the name for later registry
            // lookups.
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));

            // Inherit base StatusEffect fields
            try
            {
                // Any exception from setting the Unity object name is swallowed so the rest of
                // initialization still runs.
                base.name = definition.Name;
            }
            catch { }

            // An empty DisplayName falls back to the internal Name.
            m_name = string.IsNullOrEmpty(definition.DisplayName) ? definition.Name : definition.DisplayName;
            m_tooltip = definition.Tooltip;
            if (definition.Icon == null)
            {
                // The generated icon is written back into the shared definition, so later
                // Initialize calls with the same definition skip the factory.
                definition.Icon = StatusEffectIconFactory.GetIconForDefinition(definition.Name);
            }
            m_icon = definition.Icon;
            m_category = definition.Category;
            m_hidden = definition.Hidden;
            // With BaseDuration 0, m_ttl is 0 and the time check in IsDone never ends the effect;
            // charges or the shield must end it instead.
            m_ttl = definition.BaseDuration;
            // Null effect lists are replaced with empty ones; Setup and Stop repeat this guard
            // before calling the base class.
            m_startEffects = definition.StartEffects ?? new EffectList();
            m_stopEffects = definition.StopEffects ?? new EffectList();

            // Runtime counters start at one stack, full charges and the full initial shield.
            CurrentStacks = 1;
            CurrentCharges = definition.InitialCharges;
            CurrentShieldCapacity = definition.InitialShieldCapacity;

            // The list is emptied and the total zeroed directly, without pushing modifiers,
            // because no character is attached yet.
            EnsureSlices().Clear();
            TotalSliceValue = 0;
        }

        /// <summary>Executes setup when the status effect is initially applied and registered.</summary>
        public override void Setup(Character character)
        {
            // Base Setup reads these lists, so they are made non-null first.
            if (m_startEffects == null)
            {
                m_startEffects = new EffectList();
            }
            if (m_stopEffects == null)
            {
                m_stopEffects = new EffectList();
            }

            try
            {
                // Exceptions from base Setup are logged as warnings and suppressed, so slice and
                // modifier setup below still runs.
                base.Setup(character);
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log?.LogWarning($"[VikingLib] Suppressed exception during base.Setup() on status effect '{base.name}': {ex.Message}");
            }

            // Unlike the Definition getter, this lookup does not throw when nothing is found.
            if (_definition == null && !string.IsNullOrEmpty(_definitionName))
            {
                _definition = StatusEffectRegistry.GetDefinition(_definitionName);
            }

            // Icon resolution order is: existing m_icon, then the definition's icon, then the
            // factory.
            if (m_icon == null)
            {
                if (_definition?.Icon != null)
                {
                    m_icon = _definition.Icon;
                }
            }

            // Unlike Initialize, the factory result here is not stored back into the definition.
            if (m_icon == null && _definition != null)
            {
                m_icon = StatusEffectIconFactory.GetIconForDefinition(_definition.Name);
            }

            // A bleed on a target the defense registry says cannot bleed gets m_time pushed past
            // m_ttl (ttl 8 gives 9; ttl 0 gives 1), and Setup returns before any slices or
            // modifiers are created.
            if (Definition.Name == "SE_Bleed" && !VikingLib.Combat.Defense.EntityDefenseRegistry.CanBleed(character))
            {
                m_time = m_ttl > 0 ? m_ttl + 1.0f : 1.0f;
                return;
            }

            // Starts the DOT timer fresh, so the first tick comes one full interval after
            // application.
            _dotTimer = 0;

            // Reapplication in Setup starts from an empty slice list, so no slices carry over from
            // an earlier application.
            EnsureSlices().Clear();
            if (Definition.IsMultiSlice)
            {
                // Barrier definitions seed the slice with InitialShieldCapacity, others with
                // DefaultSliceValue; for example shield 50, DefaultSliceDuration 0 and
                // BaseDuration 10 give a slice of 50 lasting 10 seconds.
                float initialVal = Definition.InitialShieldCapacity > 0 ? Definition.InitialShieldCapacity : Definition.DefaultSliceValue;
                float initialDuration = Definition.DefaultSliceDuration > 0 ? Definition.DefaultSliceDuration : Definition.BaseDuration;
                // No starting slice is added when both value and duration are 0 or less; the list
                // stays empty and IsDone reports the effect as done.
                if (initialVal > 0 || initialDuration > 0)
                {
                    AddSlice(initialVal, initialDuration);
                }
            }
            else
            {
                // Single-stack state is reset exactly as in Initialize.
                CurrentStacks = 1;
                CurrentCharges = Definition.InitialCharges;
                CurrentShieldCapacity = Definition.InitialShieldCapacity;
            }

            // Publishes modifiers for the stacks or slice total just set; in multi-slice mode
            // AddSlice has already done this once.
            if (m_character != null)
            {
                ReapplyModifiers();
            }
        }

        /// <summary>Executes cleanup when the status effect is removed from the character.</summary>
        public override void Stop()
        {
            // Same null guard as in Setup, since base Stop reads these lists.
            if (m_startEffects == null)
            {
                m_startEffects = new EffectList();
            }
            if (m_stopEffects == null)
            {
                m_stopEffects = new EffectList();
            }

            try
            {
                // A failure in base Stop is logged and suppressed, so the modifier cleanup below
                // still runs.
                base.Stop();
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log?.LogWarning($"[VikingLib] Suppressed exception during base.Stop() on status effect '{base.name}': {ex.Message}");
            }

            if (m_character != null)
            {
                // Removes every modifier registered under this instance as owner, which covers all
                // modifiers that ReapplyModifiers ever added.
                CharacterStatManager.RemoveModifiersByOwner(m_character, this);
            }
        }

        /// <summary>Handles repply of the status effect on the character, resolving applied stacks and slices.</summary>
        public override void ResetTime()
        {
            // Runs when the effect is applied again while active: multi-slice effects queue a new
            // slice, and single-stack effects follow StackPolicy.
            var def = Definition;

            // The reapplied slice value is ShieldCapacityPerStack for barriers that set it, else
            // InitialShieldCapacity, else DefaultSliceValue; for example shield 50 with per-stack
            // 20 adds a 20-point slice, and with per-stack 0 adds 50.
            if (def.IsMultiSlice)
            {
                // Add new slice unit to queue, evicting oldest slice if capacity is reached
                float sliceVal = def.InitialShieldCapacity > 0 ? (def.ShieldCapacityPerStack > 0 ? def.ShieldCapacityPerStack : def.InitialShieldCapacity) : def.DefaultSliceValue;
                float sliceDur = def.DefaultSliceDuration > 0 ? def.DefaultSliceDuration : def.BaseDuration;

                AddSlice(sliceVal, sliceDur);

                // Returning here means multi-slice effects never get the charge refresh at the end
                // of this method.
                return;
            }

            switch (def.StackPolicy)
            {
                // Only the timeline restarts; stacks and shield stay unchanged.
                case StackPolicy.RefreshDurationOnly:
                    m_time = 0;
                    break;

                // Adds a stack without resetting time, and grows the shield by the per-stack
                // amount on top of what remains rather than refilling it; at MaxStacks nothing
                // changes.
                case StackPolicy.IntensityOnly:
                    if (CurrentStacks < def.MaxStacks)
                    {
                        CurrentStacks++;
                        if (def.ShieldCapacityPerStack > 0)
                        {
                            CurrentShieldCapacity += def.ShieldCapacityPerStack;
                        }

                        ReapplyModifiers();
                    }
                    break;

                // The timer resets even when stacks are already at MaxStacks; only the stack
                // increment is capped.
                case StackPolicy.IntensityAndRefresh:
                    m_time = 0;
                    if (CurrentStacks < def.MaxStacks)
                    {
                        CurrentStacks++;
                        if (def.ShieldCapacityPerStack > 0)
                        {
                            CurrentShieldCapacity += def.ShieldCapacityPerStack;
                        }

                        ReapplyModifiers();
                    }
                    break;

                // The charge refresh after the switch still runs for this policy too.
                case StackPolicy.IgnoreIfActive:
                    // Do nothing
                    break;
            }

            // Charges return to InitialCharges on every single-stack reapplication when the flag
            // is set (true by default) and the definition uses charges.
            if (def.RefreshChargesOnReapply && def.InitialCharges > 0)
            {
                CurrentCharges = def.InitialCharges;
            }
        }

        /// <summary>Restores persistent state values from serialized configurations.</summary>
        public void RestoreState(int stacks, int charges, float shieldCapacity, float time)
        {
            // Stacks are clamped to the definition range (7 with MaxStacks 5 becomes 5); charges,
            // shield and time are taken as given, and slices are left unchanged.
            CurrentStacks = Mathf.Clamp(stacks, 1, Definition.MaxStacks);
            CurrentCharges = charges;
            CurrentShieldCapacity = shieldCapacity;
            m_time = time;
            ReapplyModifiers();
        }

        /// <summary>Adds a discrete stack slice unit dynamically, applying eviction policies and severity-gated/independent tick refresh models.</summary>
        public StatusEffectSlice AddSlice(float value, float duration = -1.0f, Character? source = null, object? customData = null)
        {
            // Every slice entry point ends here, and the method returns the created slice even
            // when it ends up not being stored.
            var def = Definition;
            var slices = EnsureSlices();

            // Only a negative duration means "use the default"; an explicit 0 is kept.
            if (duration < 0) duration = def.DefaultSliceDuration > 0 ? def.DefaultSliceDuration : def.BaseDuration;

            // The bleed check ignores case here and in ApplySlicePeriodicTick.
            bool isBleed = string.Equals(def.Name, "SE_Bleed", StringComparison.OrdinalIgnoreCase);

            // 1. Resolve Severity-Gated DPS slice refresh model if enabled
            var refreshModel = def.SliceRefreshModel ?? (isBleed ? VikingLib.Configuration.ModConfig.BleedRefreshMode.Value : VikingLib.Configuration.BleedRefreshModel.Independent);
            // The refresh model comes from the definition, else from config for bleed, else
            // Independent. Under severity gating, each existing slice whose original DPS
            // (InitialValue / TotalDuration) is at most the new hit's DPS gets full duration and
            // value back. For example, a new hit of 30 over 6s (5 DPS) refreshes a slice of 20
            // over 5s (4 DPS) but not one of 60 over 6s (10 DPS). The new slice is not yet in the
            // list, so it never refreshes itself.
            if (refreshModel == VikingLib.Configuration.BleedRefreshModel.SeverityGatedRefresh && duration > 0.0001f)
            {
                float newDps = value / duration;
                foreach (var existing in slices)
                {
                    // Slices with no duration count as 0 DPS, so severity gating always refreshes
                    // them.
                    float existingDps = existing.TotalDuration > 0.0001f ? existing.InitialValue / existing.TotalDuration : 0f;
                    // Incoming hit's DPS must be at least equal to existing slice's DPS to refresh duration and value
                    if (existingDps <= newDps + 0.0001f)
                    {
                        // Restores the slice from its own original value and duration, not from
                        // the incoming hit's numbers.
                        existing.DurationRemaining = existing.TotalDuration; // Refresh duration
                        existing.Value = existing.InitialValue; // Refresh value
                        // The next tick moves closer when the refreshed interval is shorter than
                        // what is left, and is never pushed further away.
                        existing.TimeUntilNextTick = Mathf.Min(existing.TimeUntilNextTick, existing.TickInterval);
                    }
                }
            }

            // 2. Enforce global maximum DOT limits cap on Bleed (absolute and relative max HP ratio)
            if (isBleed && duration > 0.0001f)
            {
                // Caps total bleed DPS. The summed DPS of slices that still hold value is
                // subtracted from the cap, and the new value shrinks to fit. For example, with a
                // cap of 100, 80 already in use and a hit of 50 over 2s (25 DPS), value becomes 20
                // × 2 = 40. A null m_character means only the absolute cap applies.
                float maxTotalDps = GetEffectiveMaxBleedDps(m_character);
                if (maxTotalDps < float.MaxValue)
                {
                    float currentTotalDps = 0f;
                    foreach (var s in slices)
                    {
                        if (s.Value > 0.001f && s.TotalDuration > 0.0001f)
                        {
                            currentTotalDps += (s.InitialValue / s.TotalDuration);
                        }
                    }

                    // Headroom never goes negative, so a list already over the cap reduces the new
                    // value to 0.
                    float availableDps = Mathf.Max(0f, maxTotalDps - currentTotalDps);
                    if ((value / duration) > availableDps)
                    {
                        value = availableDps * duration; // Scale down added slice magnitude to fit available headroom
                    }
                }
            }

            float tickInterval = def.SliceTickInterval;

            var slice = new StatusEffectSlice(value, duration, tickInterval, source, customData);
            // A slice worth 0.001 or less is stored only when the list is empty; otherwise it is
            // dropped, although the timeline below is still reset.
            if (value > 0.001f || slices.Count == 0)
            {
                // With MaxSlices above 0, the earliest inserted slice at index 0 is evicted first,
                // so the count never exceeds MaxSlices.
                if (def.MaxSlices > 0 && slices.Count >= def.MaxSlices)
                {
                    // Evict oldest slice
                    slices.RemoveAt(0);
                }

                slices.Add(slice);
            }

            // Resets the base timeline even when the new slice was dropped.
            m_time = 0; // Reset status effect timeline on new slice application

            // Must run before ReapplyModifiers, because BuildModifiers reads TotalSliceValue.
            RecalculateSliceAggregation();
            ReapplyModifiers();

            return slice;
        }

        /// <summary>Resolves the calculated maximum allowed Bleed DPS (configurable per target as the higher of absolute cap or relative max HP % cap).</summary>
        public static float GetEffectiveMaxBleedDps(Character? target)
        {
            // Null config entries fall back to an absolute cap of 100 DPS and a ratio of 5% of max
            // health.
            float abs = VikingLib.Configuration.ModConfig.BleedMaxDpsAbsolute?.Value ?? 100f;
            float ratio = VikingLib.Configuration.ModConfig.BleedMaxDpsMaxHealthRatio?.Value ?? 0.05f;

            // The relative cap stays -1 (off) when the ratio is not positive or there is no
            // target.
            float relativeCap = -1f;
            if (ratio > 0f && target != null)
            {
                relativeCap = target.GetMaxHealth() * ratio;
            }

            // The larger cap wins: 3000 max health at 5% gives 150 against 100, so 150; 1000 max
            // health gives 50, so 100.
            if (abs > 0f && relativeCap > 0f)
            {
                return Mathf.Max(abs, relativeCap); // Apply the higher of the two as the allowed cap
            }
            else if (abs > 0f)
            {
                return abs;
            }
            else if (relativeCap > 0f)
            {
                return relativeCap;
            }

            // float.MaxValue means no cap, and both callers test for it to skip capping.
            return float.MaxValue;
        }

        /// <summary>Recalculates the aggregated total slice value based on the configured aggregation formula.</summary>
        private void RecalculateSliceAggregation()
        {
            // Single-stack effects keep TotalSliceValue at 0, so in that mode it never feeds
            // BuildModifiers or the shield.
            if (!Definition.IsMultiSlice)
            {
                TotalSliceValue = 0f;
                return;
            }

            var slices = EnsureSlices();
            // Slices of 30 and 20 aggregate to 50 for Sum, 30 for Max and 2 for Count.
            switch (Definition.SliceAggregation)
            {
                case SliceAggregationMode.Sum:
                    float sum = 0f;
                    for (int i = 0; i < slices.Count; i++) sum += slices[i].Value;
                    TotalSliceValue = sum;
                    break;
                case SliceAggregationMode.Max:
                    // Max starts at 0, so if all slice values are negative it reports 0.
                    float max = 0f;
                    for (int i = 0; i < slices.Count; i++)
                        if (slices[i].Value > max) max = slices[i].Value;
                    TotalSliceValue = max;
                    break;
                case SliceAggregationMode.Count:
                    TotalSliceValue = slices.Count;
                    break;
                default:
                    TotalSliceValue = 0f;
                    break;
            }

            // For barrier definitions in multi-slice mode, the shield pool always mirrors the
            // aggregate, so absorbing and ticking only need to change slice values.
            if (Definition.InitialShieldCapacity > 0)
            {
                CurrentShieldCapacity = TotalSliceValue;
            }
        }

        /// <summary>Updates timeline durations and triggers periodic ticks or DOT after every frame.</summary>
        public override void UpdateStatusEffect(float dt)
        {
            // The base update runs first; slice ticking and DOT are then skipped entirely for a
            // missing or dead character.
            base.UpdateStatusEffect(dt);

            if (m_character == null || m_character.IsDead())
            {
                return;
            }

            var def = Definition;

            if (def.IsMultiSlice)
            {
                var slices = EnsureSlices();

                // Process independent slice ticking queue
                bool hasExpired = false;
                // Iterates backwards so RemoveAt does not shift slices that have not been visited
                // yet.
                for (int i = slices.Count - 1; i >= 0; i--)
                {
                    // Skips any index that the list no longer has.
                    if (i >= slices.Count) continue; // safety bounds check if removed concurrently

                    var s = slices[i];
                    // When Tick returns true, the aggregate is recomputed; damage is applied only
                    // when Tick also reports an applied tick with positive damage.
                    if (s.Tick(dt, out bool hasTickApplied, out float tickDmg))
                    {
                        hasExpired = true; // forces recalculation
                        if (hasTickApplied && tickDmg > 0)
                        {
                            ApplySlicePeriodicTick(s, tickDmg);
                        }
                    }

                    // Ticking slices (interval above 0) are removed once their value is spent;
                    // continuous slices stay until they expire.
                    if (s.IsExpired || (s.TickInterval > 0f && s.Value <= 0.001f))
                    {
                        slices.RemoveAt(i);
                        hasExpired = true;
                    }
                }

                // Aggregation and modifiers are refreshed at most once per frame, however many
                // slices changed.
                if (hasExpired)
                {
                    RecalculateSliceAggregation();
                    ReapplyModifiers();
                }

                // If all slices expired/consumed, mark this StatusEffect for removal
                if (slices.Count == 0)
                {
                    // Pushes m_time past m_ttl (or to 1 when ttl is 0) for an effect whose slices
                    // are all gone; IsDone already reports done for an empty list.
                    m_time = m_ttl > 0 ? m_ttl + 1.0f : 1.0f;
                }

                return;
            }

            // Periodic DOT ticking (single-stack standard StatusEffect path)
            if (def.PeriodicDamageType.HasValue && def.PeriodicDamageAmount > 0.0f)
            {
                // At most one tick fires per frame and the rest carries over; with interval 1, a
                // timer at 0.9 plus dt 0.3 ticks and leaves 0.2. An interval of 0 ticks every
                // frame.
                _dotTimer += dt;
                if (_dotTimer >= def.PeriodicDamageInterval)
                {
                    _dotTimer -= def.PeriodicDamageInterval;
                    ApplyPeriodicTick();
                }
            }
        }

        private void ApplySlicePeriodicTick(StatusEffectSlice slice, float tickDamage)
        {
            // Dead or missing targets take no slice damage.
            if (m_character == null || m_character.IsDead())
            {
                return;
            }

            // Secondary safety cap clamp on Bleed overflow ticks to completely nip stragglers
            if (string.Equals(Definition.Name, "SE_Bleed", StringComparison.OrdinalIgnoreCase))
            {
                // Second bleed cap applied per tick: damage is limited to cap × tick interval, so
                // a cap of 100 with a 0.5s interval allows at most 50 per tick. A zero interval
                // skips this clamp.
                float effectiveMaxDps = GetEffectiveMaxBleedDps(m_character);
                if (effectiveMaxDps < float.MaxValue)
                {
                    float duration = slice.TickInterval;
                    if (duration > 0f)
                    {
                        float maxTickDmg = effectiveMaxDps * duration;
                        if (tickDamage > maxTickDmg)
                        {
                            tickDamage = maxTickDmg;
                        }
                    }
                }
            }

            // Ticks of 0.001 or less are dropped without creating a hit.
            if (tickDamage <= 0.001f) return;

            // The hit lands at the character's center with the slice's source recorded as
            // attacker, or ZDOID.None when there is no source.
            var periodicHit = new HitData
            {
                m_point = m_character.GetCenterPoint(),
                m_dir = Vector3.up,
                m_hitType = HitData.HitType.Undefined,
                m_attacker = slice.Source != null ? slice.Source.GetZDOID() : ZDOID.None
            };

            // With no periodic damage type set, or a type not listed, slice ticks deal slash
            // damage.
            switch (Definition.PeriodicDamageType ?? Combat.DamageType.Slash)
            {
                case Combat.DamageType.Blunt: periodicHit.m_damage.m_blunt = tickDamage; break;
                case Combat.DamageType.Slash: periodicHit.m_damage.m_slash = tickDamage; break;
                case Combat.DamageType.Pierce: periodicHit.m_damage.m_pierce = tickDamage; break;
                case Combat.DamageType.Fire: periodicHit.m_damage.m_fire = tickDamage; break;
                case Combat.DamageType.Frost: periodicHit.m_damage.m_frost = tickDamage; break;
                case Combat.DamageType.Lightning: periodicHit.m_damage.m_lightning = tickDamage; break;
                case Combat.DamageType.Poison: periodicHit.m_damage.m_poison = tickDamage; break;
                case Combat.DamageType.Spirit: periodicHit.m_damage.m_spirit = tickDamage; break;
                default: periodicHit.m_damage.m_slash = tickDamage; break;
            }

            // Armor-ignoring ticks call ApplyDamage with DamageModifier.Ignore; other ticks go
            // through the regular Damage entry point.
            if (Definition.PeriodicIgnoresArmor)
            {
                m_character.ApplyDamage(periodicHit, true, true, HitData.DamageModifier.Ignore);
            }
            else
            {
                m_character.Damage(periodicHit);
            }
        }

        private void ApplyPeriodicTick()
        {
            if (m_character == null || m_character.IsDead())
            {
                return;
            }

            var def = Definition;
            // Scales with stacks when enabled (5 damage at 3 stacks gives 15); this path has no
            // bleed cap and no attacker.
            float tickDamage = def.PeriodicDamageAmount * (def.ModifiersScaleWithStacks ? CurrentStacks : 1);

            var periodicHit = new HitData
            {
                m_point = m_character.GetCenterPoint(),
                m_dir = Vector3.up,
                m_hitType = HitData.HitType.Undefined,
                m_attacker = ZDOID.None
            };

            // The non-null assertion relies on UpdateStatusEffect calling this only when
            // PeriodicDamageType has a value; unlisted types deal blunt damage.
            switch (def.PeriodicDamageType!.Value)
            {
                case Combat.DamageType.Blunt: periodicHit.m_damage.m_blunt = tickDamage; break;
                case Combat.DamageType.Slash: periodicHit.m_damage.m_slash = tickDamage; break;
                case Combat.DamageType.Pierce: periodicHit.m_damage.m_pierce = tickDamage; break;
                case Combat.DamageType.Fire: periodicHit.m_damage.m_fire = tickDamage; break;
                case Combat.DamageType.Frost: periodicHit.m_damage.m_frost = tickDamage; break;
                case Combat.DamageType.Lightning: periodicHit.m_damage.m_lightning = tickDamage; break;
                case Combat.DamageType.Poison: periodicHit.m_damage.m_poison = tickDamage; break;
                case Combat.DamageType.Spirit: periodicHit.m_damage.m_spirit = tickDamage; break;
                default: periodicHit.m_damage.m_blunt = tickDamage; break;
            }

            if (def.PeriodicIgnoresArmor)
            {
                m_character.ApplyDamage(periodicHit, true, true, HitData.DamageModifier.Ignore);
            }
            else
            {
                m_character.Damage(periodicHit);
            }
        }

        /// <summary>Determines whether the status effect has reached its termination condition.</summary>
        public override bool IsDone()
        {
            // Multi-slice effects end only when the slice list is empty; time, charges and shield
            // are not checked for them.
            if (Definition.IsMultiSlice)
            {
                return EnsureSlices().Count == 0;
            }

            // A positive m_ttl ends the effect once the base timer reaches it; the expiry paths
            // set m_time past m_ttl to trigger this.
            if (m_ttl > 0 && m_time >= m_ttl)
            {
                return true;
            }

            if (Definition.InitialCharges > 0 && CurrentCharges <= 0)
            {
                return true;
            }

            // An empty shield ends only untimed effects here; timed ones have m_time pushed past
            // m_ttl by AbsorbDamage and end through the time check.
            if (Definition.InitialShieldCapacity > 0 && CurrentShieldCapacity <= 0.001f)
            {
                // If it's a purely barrier-based effect with no time limit, terminate when empty
                if (m_ttl <= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Renders formatted resource counter text on the Hud icon overlay.</summary>
        public override string GetIconText()
        {
            // Order of precedence: custom formatter, then slice format, then stacks, charges,
            // shield and finally base text.
            if (Definition.CustomIconTextFormatter != null)
            {
                return Definition.CustomIconTextFormatter(this);
            }

            if (Definition.IsMultiSlice)
            {
                switch (Definition.SliceIconFormat)
                {
                    // The total is treated as a fraction, so 0.25 shows as "+25%" and 1.234 as
                    // "+123%".
                    case SliceIconFormat.PositivePercent:
                        return string.Format("+{0}%", Mathf.RoundToInt(TotalSliceValue * 100f));
                    case SliceIconFormat.NegativePercent:
                        return string.Format("-{0}%", Mathf.RoundToInt(TotalSliceValue * 100f));
                    case SliceIconFormat.IntegerCeiling:
                        return Mathf.CeilToInt(TotalSliceValue).ToString();
                    case SliceIconFormat.SingleDecimal:
                        return TotalSliceValue.ToString("F1");
                    case SliceIconFormat.StackCount:
                    // A single slice falls back to the base text instead of showing "x1".
                    default:
                        // By default for multi-slice, show the number of active slices (e.g. "x3") if > 1
                        var slices = EnsureSlices();
                        if (slices.Count > 1)
                        {
                            return string.Format("x{0}", slices.Count);
                        }
                        return base.GetIconText();
                }
            }

            // Stacks take priority, so a two-stack effect that also has charges shows "x2" rather
            // than the charge count.
            if (CurrentStacks > 1)
            {
                return string.Format("x{0}", CurrentStacks);
            }

            if (Definition.InitialCharges > 0)
            {
                return CurrentCharges.ToString();
            }

            if (Definition.InitialShieldCapacity > 0)
            {
                return Mathf.CeilToInt(CurrentShieldCapacity).ToString();
            }

            return base.GetIconText();
        }

        /// <summary>Constructs comprehensive metadata and category details string for the Hud tooltip.</summary>
        public override string GetTooltipString()
        {
            // Builds the tooltip from the base tooltip text, then the resource lines for the
            // current mode, then the live modifier list.
            var sb = new StringBuilder();

            if (!string.IsNullOrEmpty(m_tooltip))
            {
                sb.AppendLine(m_tooltip);
            }

            // In multi-slice mode only one value line is shown: barrier HP, else remaining damage
            // for DOTs, else a percentage intensity.
            if (Definition.IsMultiSlice)
            {
                var slices = EnsureSlices();
                // The "/max" suffix appears only when MaxSlices limits the count.
                sb.AppendLine($"<color=#FFCC00>Active Slices:</color> {slices.Count}" + (Definition.MaxSlices > 0 ? $"/{Definition.MaxSlices}" : ""));

                if (Definition.InitialShieldCapacity > 0)
                {
                    sb.AppendLine($"<color=#FFCC00>Barrier:</color> {Mathf.CeilToInt(TotalSliceValue)} HP");
                }
                else if (Definition.PeriodicDamageType.HasValue)
                {
                    sb.AppendLine($"<color=#FFCC00>Remaining Damage:</color> {TotalSliceValue:F1}");
                }
                else if (TotalSliceValue > 0)
                {
                    sb.AppendLine($"<color=#FFCC00>Intensity:</color> {TotalSliceValue * 100f:F0}%");
                }
            }
            else
            {
                // The stack line appears only when the definition allows more than one stack.
                if (Definition.MaxStacks > 1)
                {
                    sb.AppendLine($"<color=#FFCC00>Stacks:</color> {CurrentStacks}/{Definition.MaxStacks}");
                }

                if (Definition.InitialCharges > 0)
                {
                    sb.AppendLine($"<color=#FFCC00>Charges:</color> {CurrentCharges}/{Definition.InitialCharges}");
                }

                if (Definition.InitialShieldCapacity > 0)
                {
                    // The shown maximum grows per stack: initial 50 with 20 per stack at 3 stacks
                    // shows a maximum of 90.
                    sb.AppendLine($"<color=#FFCC00>Barrier:</color> {Mathf.CeilToInt(CurrentShieldCapacity)}/{Mathf.CeilToInt(Definition.InitialShieldCapacity + ((CurrentStacks - 1) * Definition.ShieldCapacityPerStack))}");
                }

                if (m_ttl > 0)
                {
                    // Clamped at 0 so an expired timer never shows a negative duration.
                    float remaining = Mathf.Max(0.0f, m_ttl - m_time);
                    sb.AppendLine($"<color=#FFCC00>Duration:</color> {remaining:F1}s");
                }
            }

            // Append modifiers summary
            var mods = BuildModifiers();
            // The modifier list is rebuilt from current state, so it matches what ReapplyModifiers
            // last published whenever the state has not changed since.
            if (mods.Count > 0)
            {
                sb.AppendLine("\n<color=orange><b>[ Modifiers ]</b></color>");
                foreach (var mod in mods)
                {
                    sb.AppendLine($"• {mod}");
                }
            }

            // TrimEnd drops the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>Qualifies and consumes charges against registered ChargeConsumeTrigger occurrences.</summary>
        public bool TryConsumeCharge(ChargeConsumeTrigger trigger, int count = 1)
        {
            // Flag test: the trigger must share at least one bit with the definition's trigger, so
            // the default None never consumes anything.
            if ((Definition.ChargeConsumptionTrigger & trigger) == 0)
            {
                return false;
            }

            // In multi-slice mode each slice counts as one charge.
            if (Definition.IsMultiSlice)
            {
                var slices = EnsureSlices();
                if (slices.Count == 0)
                {
                    return false;
                }

                // Clears every slice, pushes the zeroed modifiers, and removes the effect from its
                // SEMan at once instead of waiting for IsDone.
                if (Definition.ConsumeAllChargesOnTrigger)
                {
                    // Proc'd: consume ALL active slices of this debuff (e.g. Charged burst)
                    slices.Clear();
                    RecalculateSliceAggregation();
                    ReapplyModifiers();

                    m_time = m_ttl > 0 ? m_ttl + 1.0f : 1.0f; // Flag main effect for removal
                    if (m_character != null)
                    {
                        m_character.GetSEMan()?.RemoveStatusEffect(this, false);
                    }

                    return true;
                }
                else
                {
                    // Remove N oldest slices
                    int consume = Mathf.Min(count, slices.Count);
                    // Removes from the front, which is the earliest inserted; 3 slices with count
                    // 5 removes all 3 and then removes the effect.
                    slices.RemoveRange(0, consume);
                    RecalculateSliceAggregation();
                    ReapplyModifiers();

                    if (slices.Count == 0)
                    {
                        m_time = m_ttl > 0 ? m_ttl + 1.0f : 1.0f;
                        if (m_character != null)
                        {
                            m_character.GetSEMan()?.RemoveStatusEffect(this, false);
                        }
                    }

                    return true;
                }
            }

            // Standard stack fallback
            if (CurrentCharges <= 0)
            {
                return false;
            }

            // Uses the count argument, floored at 0; reaching 0 pushes the timeline past m_ttl and
            // removes the effect immediately.
            CurrentCharges = Mathf.Max(0, CurrentCharges - count);
            if (CurrentCharges <= 0)
            {
                m_time = m_ttl > 0 ? m_ttl + 1.0f : 1.0f; // Flag main effect for removal
                if (m_character != null)
                {
                    m_character.GetSEMan()?.RemoveStatusEffect(this, false);
                }
            }

            return true;
        }

        /// <summary>Deducts damage from shield capacity pool (Barrier).</summary>
        public float AbsorbDamage(float incomingDamage)
        {
            // Returns the amount blocked; the caller is left with incoming minus this value, and
            // zero or negative input blocks nothing.
            if (incomingDamage <= 0f)
            {
                return 0f;
            }

            // In multi-slice mode the shield is the sum of slice values, so damage is taken from
            // individual slices.
            if (Definition.IsMultiSlice)
            {
                if (TotalSliceValue <= 0.001f)
                {
                    return 0f;
                }

                // Multi-slice shields aggregate and deduct from earliest slices first (order by duration/oldest)
                var slices = EnsureSlices();
                // Slices closest to expiry are drained first and those without a duration last;
                // OrderBy makes a separate sorted list, so the stored order used for eviction is
                // unchanged.
                var ordered = slices.OrderBy(s => s.HasDuration ? s.DurationRemaining : float.MaxValue).ToList();

                // The remainder after each slice's deduction passes to the next slice until it is
                // under 0.001.
                float remainingBlock = incomingDamage;
                float totalBlocked = 0f;

                for (int i = 0; i < ordered.Count; i++)
                {
                    var s = ordered[i];
                    // Each slice reports how much it blocked, and that amount is added to the
                    // total and taken off the remainder.
                    float blocked = s.Deduct(remainingBlock);
                    totalBlocked += blocked;
                    remainingBlock -= blocked;

                    if (remainingBlock <= 0.001f)
                    {
                        break;
                    }
                }

                // Remove fully consumed slices
                slices.RemoveAll(s => s.Value <= 0.001f);

                // Emptied slices are removed just above, before the aggregate and shield pool are
                // recomputed.
                RecalculateSliceAggregation();
                ReapplyModifiers();

                if (slices.Count == 0)
                {
                    m_time = m_ttl > 0 ? m_ttl + 1.0f : 1.0f;
                    if (m_character != null)
                    {
                        m_character.GetSEMan()?.RemoveStatusEffect(this, false);
                    }
                }

                return totalBlocked;
            }

            // A single-stack shield that is already empty blocks nothing and leaves the timeline
            // untouched.
            if (CurrentShieldCapacity <= 0.001f)
            {
                return 0f;
            }

            // Blocks at most the remaining pool: capacity 30 against 45 incoming blocks 30 and
            // empties the shield.
            float blockedAmount = Mathf.Min(CurrentShieldCapacity, incomingDamage);
            CurrentShieldCapacity -= blockedAmount;

            // A depleted shield pushes m_time past m_ttl, so timed effects end through IsDone.
            if (CurrentShieldCapacity <= 0.001f)
            {
                m_time = m_ttl > 0 ? m_ttl + 1.0f : 1.0f; // flag expiry
                // Only untimed shields are removed from SEMan immediately.
                if (m_character != null && m_ttl <= 0)
                {
                    m_character.GetSEMan()?.RemoveStatusEffect(this, false);
                }
            }

            return blockedAmount;
        }

        /// <summary>
        /// Does nothing before a character is attached; Setup calls it again once one is.
        /// </summary>
        private void ReapplyModifiers()
        {
            if (m_character == null)
            {
                return;
            }

            // Replaces the whole set owned by this instance, so repeated calls overwrite rather
            // than add up.
            var blueprints = BuildModifiers();
            CharacterStatManager.ReplaceModifiersByOwner(m_character, this, blueprints);
        }

        private System.Collections.Generic.List<StatModifier> BuildModifiers()
        {
            var results = new System.Collections.Generic.List<StatModifier>();
            var def = Definition;
            // Modifiers take the display name as their default source, or the internal name when
            // m_name is empty.
            string defEffectName = !string.IsNullOrEmpty(m_name) ? m_name : def.Name;

            for (int i = 0; i < def.Modifiers.Count; i++)
            {
                var mod = def.Modifiers[i];

                float scaledValue;
                // In multi-slice mode the transformer, if set, maps the total directly; otherwise
                // ValuePerStack 0.1 with a total of 3 gives 0.3.
                if (def.IsMultiSlice)
                {
                    if (mod.SliceValueTransformer != null)
                    {
                        scaledValue = mod.SliceValueTransformer(TotalSliceValue);
                    }
                    else
                    {
                        // Default: ValuePerStack is the strength/multiplier per unit of TotalSliceValue
                        scaledValue = mod.ValuePerStack * TotalSliceValue;
                    }
                }
                else
                {
                    // Single-stack values are multiplied by CurrentStacks when scaling is on;
                    // otherwise they apply flat at any stack count.
                    scaledValue = def.ModifiersScaleWithStacks
                        ? mod.ValuePerStack * CurrentStacks
                        : mod.ValuePerStack;
                }

                string modSource = string.IsNullOrEmpty(mod.Source) ? defEffectName : mod.Source;

                // A non-empty custom key takes priority over StatType; a blueprint with an empty
                // key and no stat type produces no modifier.
                if (!string.IsNullOrEmpty(mod.CustomStatKey))
                {
                    results.Add(new StatModifier(
                        mod.CustomStatKey!,
                        mod.Tier,
                        scaledValue,
                        modSource!,
                        mod.Condition,
                        this
                    ));
                }
                else if (mod.StatType.HasValue)
                {
                    // Each modifier is created with this instance as owner, which is what
                    // ReplaceModifiersByOwner and RemoveModifiersByOwner match on.
                    results.Add(new StatModifier(
                        mod.StatType.Value,
                        mod.Tier,
                        scaledValue,
                        modSource!,
                        mod.Condition,
                        this
                    ));
                }
            }

            return results;
        }
    }
}
