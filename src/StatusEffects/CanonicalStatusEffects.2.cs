/*
 * Builds eight status effects through a fluent builder and registers each one when Init is called,
 * then stores the built effect in a static property. Each property is paired with a string id
 * constant. Init checks a flag, so it builds and registers the effects only once per process. Some
 * effects use a fixed duration with plain stat modifiers or a single-stack refresh policy. Others
 * use a multi-slice form with Sum aggregation and a per-stack value, and selectors turn that value
 * into stat changes. Some slice effects are consumed entirely when a combat trigger fires.
 */
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using VikingLib.Core;
using VikingLib.Core.Logging;
using VikingLib.Core.Utils;
using VikingLib.Combat;
using VikingLib.Stats;
using VikingLib.Supramental;
using VikingLib.UI.Auga;
using VikingLib.UI.CustomHoverHandler;
using static VikingLib.Core.Logging.VerbosityPresets;

namespace VikingLib.StatusEffects
{
    /// <summary>
    /// Canonical multi-slice charge and duration status effects.
    /// </summary>
    public static class CanonicalStatusEffects
    {
        /// <summary>
        /// Each id is passed to StatusEffectBuilder.Create and names the effect at registration, so
        /// other code can look an effect up by id instead of by property.
        /// </summary>
        public const string BleedId = "SE_Bleed";
        public const string VulnerableId = "SE_Vulnerable";
        public const string CrippleId = "SE_Cripple";
        public const string EmpoweredStrikeId = "SE_EmpoweredStrike";
        public const string BerserkId = "SE_Berserk";
        public const string FortifiedId = "SE_Fortified";
        public const string WardId = "SE_Ward";
        public const string WoundedId = "SE_Wounded";

        /// <summary>
        /// Set to true before any builder runs, so an exception partway through Init leaves it
        /// true, and a later Init call returns without retrying.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Private setters mean only Init assigns these, and each stays null until Init has run.
        /// </summary>
        public static VikingStatusEffect Bleed { get; private set; }
        public static VikingStatusEffect Vulnerable { get; private set; }
        public static VikingStatusEffect Cripple { get; private set; }
        public static VikingStatusEffect EmpoweredStrike { get; private set; }
        public static VikingStatusEffect Berserk { get; private set; }
        public static VikingStatusEffect Fortified { get; private set; }
        public static VikingStatusEffect Ward { get; private set; }
        public static VikingStatusEffect Wounded { get; private set; }

        /// <summary>
        /// Registers all canonical status effects.
        /// </summary>
        public static void Init()
        {
            if (_initialized) return;
            _initialized = true;

            // Fixed 10 s duration with periodic Slash damage on a 2 s interval, so a full duration
            // spans five intervals; bloodless characters are skipped.
            Bleed = StatusEffectBuilder.Create(BleedId)
                .WithName("Bleeding")
                .WithTooltip("Suffering arterial bleeding, losing health over time. Ineffective against bloodless creatures.")
                .WithIcon(StatusEffectIconFactory.GetBleedIcon())
                .WithDuration(10f)
                .WithSlicePeriodicDamage(
                    DamageType.Slash, 
                    dps: 50f, 
                    tickInterval: 2f, 
                    ignoreBloodlessCharacters: true
                )
                .BuildAndRegister();

            // The selector adds 1 to the aggregated slice value before it is used as physical
            // resistance: an aggregated value of 0.2 gives 1.2.
            Vulnerable = StatusEffectBuilder.Create(VulnerableId)
                .WithName("Vulnerable")
                .WithTooltip("Defenses compromised! Incoming physical damage increased.")
                .WithIcon(StatusEffectIconFactory.GetVulnerableIcon())
                .AsMultiSlice(aggregation: SliceAggregationMode.Sum, minValue: 0, valuePerStack: 0.01f, defaultDuration: 10f)
                .WithSliceResistance(CharacterStats.ResistancePhysical, 
                    valueSelector: (v) => 1f + v,
                    iconSelector: null,
                    color: null
                )
                .WithSliceIconFormat(SliceIconFormat.PositivePercent)
                .BuildAndRegister();

            // Every speed stat and jump height uses 1/(1+c): c = 0.25 gives 0.8 and c = 1.0 gives
            // 0.5, so for c ≥ 0 the multiplier stays in (0, 1] and never reaches zero.
            Cripple = StatusEffectBuilder.Create(CrippleId)
                .WithName("Crippled")
                .WithTooltip("Locomotion severely impaired and jump apex reduced.")
                .WithIcon(StatusEffectIconFactory.GetCrippleIcon())
                .AsMultiSlice(aggregation: SliceAggregationMode.Sum, minValue: 0, valuePerStack: 0.25f, defaultDuration: 8f)
                .WithSliceMultiplier(CharacterStats.RunSpeed, 
                    componentSelector: (c) => 1f / (1f + c),
                    iconSelector: null,
                    color: null
                )
                .WithSliceMultiplier(CharacterStats.JogSpeed, 
                    componentSelector: (c) => 1f / (1f + c),
                    iconSelector: null,
                    color: null
                )
                .WithSliceMultiplier(CharacterStats.WalkSpeed, 
                    componentSelector: (c) => 1f / (1f + c),
                    iconSelector: null,
                    color: null
                )
                .WithSliceMultiplier(CharacterStats.JumpHeight, 
                    componentSelector: (c) => 1f / (1f + c),
                    iconSelector: null,
                    color: null
                )
                .WithSliceIconFormat(SliceIconFormat.NegativePercent)
                .BuildAndRegister();

            // The whole charge is consumed on MeleeHitDelivered, so the damage bonus applies to
            // the hit that triggers consumption and is then gone, unless the effect is reapplied
            // first.
            EmpoweredStrike = StatusEffectBuilder.Create(EmpoweredStrikeId)
                .WithName("Empowered Strike")
                .WithTooltip("The next melee attack lands with devastating momentum.")
                .WithIcon(StatusEffectIconFactory.GetEmpoweredStrikeIcon())
                .AsMultiSlice(aggregation: SliceAggregationMode.Sum, minValue: 0, valuePerStack: 0.5f, defaultDuration: 15f)
                .WithSliceIncreased(CharacterStats.DamagePhysical, valuePerComponent: 1.0f)
                .WithSliceConsumeAllOnTrigger(ChargeConsumeTrigger.MeleeHitDelivered)
                .WithSliceIconFormat(SliceIconFormat.PositivePercent)
                .BuildAndRegister();

            // Only one stack is allowed; reapplying only refreshes the 10 s timer. The armor
            // modifier is a negative "increased" value, which is how the reduction is expressed.
            Berserk = StatusEffectBuilder.Create(BerserkId)
                .WithName("Berserk Rage")
                .WithTooltip("Unbridled bloodlust: +25% melee damage and +10% attack speed, but armor efficiency reduced by 30%.")
                .WithIcon(StatusEffectIconFactory.GetBerserkIcon())
                .WithDuration(10f)
                .WithMaxStacks(1, StackPolicy.RefreshDurationOnly)
                .WithIncreasedModifier(CharacterStats.DamageMelee, 0.25f)
                .WithIncreasedModifier(CharacterStats.AttackSpeed, 0.1f)
                .WithIncreasedModifier(CharacterStats.ArmorEfficiency, -0.3f)
                .BuildAndRegister();

            // Same consume-all pattern as EmpoweredStrike, but the trigger is DamageTaken; it
            // lasts 60 s if no hit arrives first.
            Fortified = StatusEffectBuilder.Create(FortifiedId)
                .WithName("Fortified")
                .WithTooltip("Defensive bulwark: increased armor efficiency on the next incoming hit.")
                .WithIcon(StatusEffectIconFactory.GetFortifiedIcon())
                .AsMultiSlice(aggregation: SliceAggregationMode.Sum, minValue: 0, valuePerStack: 0.3f, defaultDuration: 60f)
                .WithSliceIncreased(CharacterStats.ArmorEfficiency, valuePerComponent: 1.0f)
                .WithSliceConsumeAllOnTrigger(ChargeConsumeTrigger.DamageTaken)
                .WithSliceIconFormat(SliceIconFormat.PositivePercent)
                .BuildAndRegister();

            // A shield slice capped at 100 per component, lasting 30 s by default.
            Ward = StatusEffectBuilder.Create(WardId)
                .WithName("Aegis Ward")
                .WithTooltip("Protective barrier absorbing incoming damage before health loss.")
                .WithIcon(StatusEffectIconFactory.GetWardIcon())
                .WithSliceShield(componentCap: 100f, defaultDuration: 30f)
                .BuildAndRegister();

            // This chain attaches no modifier of its own, only a 15 s duration and the
            // single-stack refresh policy.
            Wounded = StatusEffectBuilder.Create(WoundedId)
                .WithName("Wounded")
                .WithTooltip("Recent combat trauma has reduced health regeneration to 33%. Avoid direct hits to recover.")
                .WithIcon(StatusEffectIconFactory.GetWoundedIcon())
                .WithDuration(15f)
                .WithMaxStacks(1, StackPolicy.RefreshDurationOnly)
                .BuildAndRegister();
        }
    }
}
