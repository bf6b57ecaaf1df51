/*
 * Builds and registers eight status effects, each through a StatusEffectBuilder chain that ends in
 * BuildAndRegister, and keeps the results in static properties that match string ids. Init must
 * run before any property is read, because until then each property holds null despite its
 * non-nullable type. Later calls to Init return at once, so nothing is registered twice.
 */
using Jotunn.Managers;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Stats;

namespace VikingLib.StatusEffects
{
    public static class CanonicalStatusEffects
    {
        /// <summary>
        /// Each id is the key passed to StatusEffectBuilder.Create below, so other code can refer
        /// to an effect by its string without holding the built instance.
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
        /// Set before the first builder runs, so a second call returns early even if the first call
        /// stopped partway.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Assigned only inside Init. The null! initializer silences the nullable warning, so a
        /// read before Init returns null.
        /// </summary>
        public static VikingStatusEffect Bleed { get; private set; } = null!;
        public static VikingStatusEffect Vulnerable { get; private set; } = null!;
        public static VikingStatusEffect Cripple { get; private set; } = null!;
        public static VikingStatusEffect EmpoweredStrike { get; private set; } = null!;
        public static VikingStatusEffect Berserk { get; private set; } = null!;
        public static VikingStatusEffect Fortified { get; private set; } = null!;
        public static VikingStatusEffect Ward { get; private set; } = null!;
        public static VikingStatusEffect Wounded { get; private set; } = null!;

        public static void Init()
        {
            if (_initialized)
            {
                return;
            }
            _initialized = true;

            // Bleed is the only effect here with periodic damage. It uses a fixed duration and
            // isFlat: true on its Slash damage.
            Bleed = StatusEffectBuilder.Create(BleedId)
                .WithName("Bleeding")
                .WithTooltip("Suffering arterial bleeding, losing health over time. Ineffective against bloodless creatures.")
                .WithIcon(StatusEffectIconFactory.GetBleedIcon())
                .WithDuration(10f)
                .WithSlicePeriodicDamage(DamageType.Slash, 50f, 2f, isFlat: true)
                .BuildAndRegister();

            // The summed slice value v becomes a physical resistance factor of 1 + v. For example,
            // v = 0.3 gives 1.3 and v = 0 leaves 1.
            Vulnerable = StatusEffectBuilder.Create(VulnerableId)
                .WithName("Vulnerable")
                .WithTooltip("Defenses compromised! Incoming physical damage increased.")
                .WithIcon(StatusEffectIconFactory.GetVulnerableIcon())
                .AsMultiSlice(SliceAggregationMode.Sum, 0, 0.01f, 10f)
                .WithSliceResistance(CharacterStats.ResistancePhysical, v => 1f + v)
                .WithSliceIconFormat(SliceIconFormat.PositivePercent)
                .BuildAndRegister();

            // These multipliers divide instead of subtracting: each of the four movement stats
            // gets 1 / (1 + c), so c = 0.25 gives 0.8, c = 1 gives 0.5 and c = 3 gives 0.25. For
            // any c ≥ 0 the factor stays above zero.
            Cripple = StatusEffectBuilder.Create(CrippleId)
                .WithName("Crippled")
                .WithTooltip("Locomotion severely impaired and jump apex reduced.")
                .WithIcon(StatusEffectIconFactory.GetCrippleIcon())
                .AsMultiSlice(SliceAggregationMode.Sum, 0, 0.25f, 8f)
                .WithSliceMultiplier(CharacterStats.RunSpeed, c => 1f / (1f + c))
                .WithSliceMultiplier(CharacterStats.JogSpeed, c => 1f / (1f + c))
                .WithSliceMultiplier(CharacterStats.WalkSpeed, c => 1f / (1f + c))
                .WithSliceMultiplier(CharacterStats.JumpHeight, c => 1f / (1f + c))
                .WithSliceIconFormat(SliceIconFormat.NegativePercent)
                .BuildAndRegister();

            // The slices raise DamagePhysical and are all consumed together on MeleeHitDelivered,
            // so stacked slices do not carry over to a second hit.
            EmpoweredStrike = StatusEffectBuilder.Create(EmpoweredStrikeId)
                .WithName("Empowered Strike")
                .WithTooltip("The next melee attack lands with devastating momentum.")
                .WithIcon(StatusEffectIconFactory.GetEmpoweredStrikeIcon())
                .AsMultiSlice(SliceAggregationMode.Sum, 0, 0.5f, 15f)
                .WithSliceIncreased(CharacterStats.DamagePhysical, 1f)
                .WithSliceConsumeAllOnTrigger(ChargeConsumeTrigger.MeleeHitDelivered)
                .WithSliceIconFormat(SliceIconFormat.PositivePercent)
                .BuildAndRegister();

            // Berserk uses plain modifiers and a fixed duration instead of slices, and allows a
            // single stack under RefreshDurationOnly. The tooltip's 30% armor reduction is written
            // as a negative increased modifier of -0.30.
            Berserk = StatusEffectBuilder.Create(BerserkId)
                .WithName("Berserk Rage")
                .WithTooltip("Unbridled bloodlust: +25% melee damage and +10% attack speed, but armor efficiency reduced by 30%.")
                .WithIcon(StatusEffectIconFactory.GetBerserkIcon())
                .WithDuration(10f)
                .WithMaxStacks(1, StackPolicy.RefreshDurationOnly)
                .WithIncreasedModifier(CharacterStats.DamageMelee, 0.25f)
                .WithIncreasedModifier(CharacterStats.AttackSpeed, 0.10f)
                .WithIncreasedModifier(CharacterStats.ArmorEfficiency, -0.30f)
                .BuildAndRegister();

            // This is the defensive counterpart of Empowered Strike: ArmorEfficiency slices that
            // are all consumed at once on DamageTaken.
            Fortified = StatusEffectBuilder.Create(FortifiedId)
                .WithName("Fortified")
                .WithTooltip("Defensive bulwark: increased armor efficiency on the next incoming hit.")
                .WithIcon(StatusEffectIconFactory.GetFortifiedIcon())
                .AsMultiSlice(SliceAggregationMode.Sum, 0, 0.30f, 60f)
                .WithSliceIncreased(CharacterStats.ArmorEfficiency, 1f)
                .WithSliceConsumeAllOnTrigger(ChargeConsumeTrigger.DamageTaken)
                .WithSliceIconFormat(SliceIconFormat.PositivePercent)
                .BuildAndRegister();

            // Ward sets no duration or stack limit in this chain, only a slice shield configured
            // with 100 and 30.
            Ward = StatusEffectBuilder.Create(WardId)
                .WithName("Aegis Ward")
                .WithTooltip("Protective barrier absorbing incoming damage before health loss.")
                .WithIcon(StatusEffectIconFactory.GetWardIcon())
                .WithSliceShield(100f, 30f)
                .BuildAndRegister();

            // No stat modifier is set in this chain. It configures only text, icon, a duration of
            // 15 and one refreshable stack.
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
