using System;
using System.Collections.Generic;
using UnityEngine;
using VikingLib.Combat.Defense;
using VikingLib.Combat.Telemetry;
using VikingLib.Configuration;

namespace VikingLib.Combat
{
    /// <summary>
    /// Holds all damage data for a single hit being processed.
    /// Stores damage values separately from HitData until final write-back.
    /// </summary>
    public class DamageContext
    {
        /// <summary>The original hit data from the game</summary>
        public HitData Hit { get; }

        /// <summary>The attacker</summary>
        public Character Attacker { get; }

        /// <summary>The target being hit (if target is a character)</summary>
        public Character Target { get; }

        /// <summary>The target piece being hit (if target is a WearNTear piece)</summary>
        public WearNTear TargetPiece { get; }

        /// <summary>The generalized destructible target being hit.</summary>
        public IDestructible DestructibleTarget { get; }

        /// <summary>Whether the target is a felled tree log piece.</summary>
        public bool IsFelledTreeTarget => EnvironmentalTargetHelper.IsFelledTree(this);

        /// <summary>Damage flags for special behaviors</summary>
        public DamageFlags Flags { get; set; }

        /// <summary>Current phase of the pipeline</summary>
        public DamagePhase CurrentPhase { get; internal set; }

        /// <summary>Whether the hit has been cancelled</summary>
        public bool IsCancelled { get; private set; }

        /// <summary>Whether this is a preview calculation (no side effects)</summary>
        public bool IsPreview { get; set; }

        /// <summary>Critical hit chance (0-1)</summary>
        public float CritChance { get; set; }

        /// <summary>Critical multiplier (default 1.5x)</summary>
        public float CritMultiplier { get; set; } = 1.5f;

        /// <summary>Armor penetration flat amount</summary>
        public float ArmorPenetrationFlat { get; set; }

        /// <summary>Armor penetration percent (0-1)</summary>
        public float ArmorPenetrationPercent { get; set; }

        /// <summary>Lifesteal percent (0-1)</summary>
        public float LifestealPercent { get; set; }

        /// <summary>Whether this hit is lethal (will kill the target).</summary>
        public bool IsLethal { get; internal set; }

        /// <summary>Whether this hit dealt a killing blow.</summary>
        public bool IsKillingBlow { get; internal set; }

        /// <summary>Whether the target was already in 'staggering' state BEFORE this hit processed.</summary>
        public bool TargetWasStaggering { get; internal set; }

        /// <summary>Whether this hit triggered a stagger event on the target.</summary>
        public bool CausedStagger { get; internal set; }

        /// <summary>Defense layer for the target (armor + resistances).
        /// Set at context creation from registered defenses.</summary>
        public EntityDefenseData Defense { get; set; }

        /// <summary>Damage trace for debugging and audit trail</summary>
        public DamageTrace Trace { get; }

        // Damage values stored separately from HitData
        private readonly Dictionary<DamageType, float> _damages = new Dictionary<DamageType, float>();

        // Dynamic phase modifier buffer
        private readonly List<DamageModifierRecord> _phaseModifiers = new List<DamageModifierRecord>();

        // MitigationRecord accumulator per DamageType for clean trace logging
        private readonly Dictionary<DamageType, MitigationRecord> _mitigationTracker = new Dictionary<DamageType, MitigationRecord>();

        /// <summary>
        /// Create a DamageContext from a HitData being applied to a Character target.
        /// </summary>
        /// <param name="hit">The original hit data</param>
        /// <param name="attacker">The attacking character (may be null)</param>
        /// <param name="target">The target character</param>
        /// <param name="trace">Optional damage trace for debugging</param>
        public DamageContext(HitData hit, Character attacker, Character target, DamageTrace trace = null)
        {
            Hit = hit ?? throw new ArgumentNullException(nameof(hit));
            Attacker = attacker;
            Target = target;
            DestructibleTarget = target;
            Trace = trace;

            // Look up defense layer for target
            Defense = target != null 
                ? EntityDefenseRegistry.GetDefense(target) 
                : new EntityDefenseData(0f, 0f);

            // Damages are copied before the flags are set, but the flags read only the hit's own
            // fields, so the order doesn't change the outcome.
            InitializeDamagesFromHit();
            InitializeDefaultFlags();
        }

        /// <summary>
        /// Create a DamageContext for a WearNTear target (piece destruction/damage).
        /// Target will be null but TargetPiece is set.
        /// </summary>
        public DamageContext(HitData hit, Character attacker, WearNTear targetPiece, DamageTrace trace = null)
        {
            Hit = hit ?? throw new ArgumentNullException(nameof(hit));
            Attacker = attacker;
            TargetPiece = targetPiece;
            DestructibleTarget = targetPiece;
            Trace = trace;

            // Look up defense layer for target piece
            Defense = targetPiece != null
                ? EntityDefenseRegistry.GetDefense(targetPiece)
                : new EntityDefenseData(0f, 0f);

            InitializeDamagesFromHit();
            InitializeDefaultFlags();
        }

        /// <summary>
        /// Create a DamageContext for an arbitrary IDestructible target (trees, etc.)
        /// with pre-looked-up defense data.
        /// </summary>
        public DamageContext(HitData hit, Character attacker, IDestructible destructibleTarget,
            EntityDefenseData defense, DamageTrace trace = null)
        {
            Hit = hit ?? throw new ArgumentNullException(nameof(hit));
            Attacker = attacker;
            DestructibleTarget = destructibleTarget;

            // Populate typed slots when the target is a Character or WearNTear
            if (destructibleTarget is Character c) Target = c;
            else if (destructibleTarget is WearNTear w) TargetPiece = w;

            Trace = trace;
            // A null defense becomes zero armor and zero resistance so mitigation code can read
            // Defense without a null check.
            Defense = defense ?? new EntityDefenseData(0f, 0f);

            InitializeDamagesFromHit();
            InitializeDefaultFlags();
        }

        /// <summary>
        /// Copy damage values from HitData into our storage.
        /// </summary>
        private void InitializeDamagesFromHit()
        {
            _damages[DamageType.Blunt] = Hit.m_damage.m_blunt;
            _damages[DamageType.Slash] = Hit.m_damage.m_slash;
            _damages[DamageType.Pierce] = Hit.m_damage.m_pierce;
            _damages[DamageType.Chop] = Hit.m_damage.m_chop;
            _damages[DamageType.Pickaxe] = Hit.m_damage.m_pickaxe;
            _damages[DamageType.Fire] = Hit.m_damage.m_fire;
            _damages[DamageType.Frost] = Hit.m_damage.m_frost;
            _damages[DamageType.Lightning] = Hit.m_damage.m_lightning;
            _damages[DamageType.Poison] = Hit.m_damage.m_poison;
            _damages[DamageType.Spirit] = Hit.m_damage.m_spirit;
            // TrueDamage starts at zero because HitData carries no such value. It comes only from
            // conversions and flats.
            _damages[DamageType.TrueDamage] = 0f;
        }

        /// <summary>
        /// Initialize flags based on hit attributes.
        /// </summary>
        private void InitializeDefaultFlags()
        {
            Flags = DamageFlags.CanTriggerProcs;

            // Skills not listed get no attack-category flag, so a hit can be neither melee, ranged
            // nor magic.
            switch (Hit.m_skill)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Polearms:
                    Flags |= DamageFlags.Melee;
                    break;

                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows:
                    Flags |= DamageFlags.Ranged;
                    break;

                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    Flags |= DamageFlags.Magic;
                    break;
            }

            // Check block/dodge flags from hit
            if (!Hit.m_blockable)
                Flags |= DamageFlags.CannotBeBlocked;

            if (!Hit.m_dodgeable)
                Flags |= DamageFlags.CannotBeDodged;

            // Check if attack was reflected by WeaponAttackRegistry
            if (Attacks.WeaponAttackRegistry.TryGetHitAttack(Hit, out var attackInfo) && 
                attackInfo != null &&
                (attackInfo.Flags & DamageFlags.IsReflected) != 0)
            {
                Flags |= DamageFlags.IsReflected;
            }
        }

        #region Cancellation

        /// <summary>
        /// Cancel the hit entirely. No damage will be dealt.
        /// </summary>
        public void Cancel(string reason = "Cancelled")
        {
            IsCancelled = true;
            // Keys are copied to a list because writing a value while enumerating a Dictionary
            // throws.
            foreach (var key in new List<DamageType>(_damages.Keys))
            {
                _damages[key] = 0f;
            }
            Trace?.RecordStep(CurrentPhase, "Pipeline", $"Hit Cancelled ({reason})", 0f);
        }

        /// <summary>
        /// Defy Death: Clamp lethal damage so the target survives at exactly 1 HP.
        /// Scales all damage types by the ratio from totalDamage to 1 HP.
        /// </summary>
        public bool DefyDeath(string source = "Death Defiance")
        {
            if (Target == null || IsCancelled || !IsLethal)
                return false;

            float totalDamage = GetTotalDamage();
            // The target is left at 1 HP. At 1 HP or less, desiredDamage is 0 and all damage is
            // scaled to zero.
            float desiredDamage = UnityEngine.Mathf.Max(0f, Target.GetHealth() - 1f);

            // A zero total is excluded here so the ratio below never divides by zero.
            if (totalDamage <= desiredDamage || totalDamage <= 0f)
                return false;

            // Every type is scaled by the same ratio, so the mix of damage types stays the same
            // while the total drops to health minus 1. Example: 150 damage on a target with 51 HP
            // gives ratio 50/150 = 1/3, leaving 50.
            float ratio = desiredDamage / totalDamage;
            foreach (var key in new List<DamageType>(_damages.Keys))
            {
                _damages[key] *= ratio;
            }

            Flags |= DamageFlags.DeathDefied;
            IsLethal = false;
            Trace?.RecordStep(CurrentPhase, source, 
                $"Lethal hit clamped: {totalDamage:F1} -> {desiredDamage:F1} damage (target survives at 1 HP)", ratio);
            return true;
        }

        #endregion

        #region Damage Access

        /// <summary>Get damage for a specific type</summary>
        public float GetDamage(DamageType type)
        {
            // Keys that were never set read as 0, so the totals stay valid for any type.
            return _damages.TryGetValue(type, out float value) ? value : 0f;
        }

        /// <summary>Set damage for a specific type</summary>
        public void SetDamage(DamageType type, float value)
        {
            // Every write through here is held at zero or more, so conversions and flats can never
            // produce negative damage.
            _damages[type] = Mathf.Max(0f, value);
        }

        /// <summary>Get total damage across all types</summary>
        public float GetTotalDamage()
        {
            float total = 0f;
            foreach (var kvp in _damages)
                total += kvp.Value;
            return total;
        }

        /// <summary>Get total physical damage (Blunt + Slash + Pierce)</summary>
        public float GetTotalPhysicalDamage()
        {
            return GetDamage(DamageType.Blunt) + GetDamage(DamageType.Slash) + GetDamage(DamageType.Pierce);
        }

        /// <summary>Get total elemental damage (Fire + Frost + Lightning)</summary>
        public float GetTotalElementalDamage()
        {
            return GetDamage(DamageType.Fire) + GetDamage(DamageType.Frost) + GetDamage(DamageType.Lightning);
        }

        // --- Shield Absorb ---

        public float AbsorbDamage(float maxAmount, string source)
        {
            // Near-zero requests are ignored, so a tiny shield neither changes the damage nor adds
            // a trace entry.
            if (maxAmount <= 0.001f || IsCancelled) return 0f;

            float totalDamage = GetTotalDamage();
            if (totalDamage <= 0.001f) return 0f;

            // A shield larger than the hit absorbs only the hit's total, and the return value
            // reports that smaller amount.
            float absorbed = Mathf.Min(maxAmount, totalDamage);
            // Absorption takes the same share from every type instead of draining one type first.
            // Example: 40 total with a 10 absorb gives scale 0.75.
            float scale = (totalDamage - absorbed) / totalDamage;

            foreach (var key in new List<DamageType>(_damages.Keys))
            {
                _damages[key] *= scale;
            }

            Trace?.RecordStep(CurrentPhase, source, 
                $"Shield absorbed {absorbed:F1} damage ({totalDamage:F1} -> {GetTotalDamage():F1})", absorbed);
            return absorbed;
        }

        #endregion

        #region Dynamic Phase Modifiers

        /// <summary>
        /// Request an Additive flat damage bonus to be applied during ResolvePhaseModifiers.
        /// </summary>
        public void AddFlat(float amount, string source, DamageType? type = null)
        {
            // Zero amounts are dropped, but negative flats are queued and can lower the damage.
            // They don't count toward HasFlatAdditionForType.
            if (amount == 0) return;
            _phaseModifiers.Add(new DamageModifierRecord(ModifierTier.Flat, amount, source, type));
        }

        /// <summary>
        /// Request an Increased percentage bonus (additive percent sum).
        /// </summary>
        public void AddIncreasedPercent(float percent, string source, DamageType? type = null)
        {
            if (percent == 0) return;
            _phaseModifiers.Add(new DamageModifierRecord(ModifierTier.IncreasedPercent, percent, source, type));
        }

        /// <summary>
        /// Request a direct percentage conversion of one damage type value into another.
        /// Applied immediately.
        /// </summary>
        public void ConvertDamage(DamageType fromType, DamageType toType, float ratio, string source)
        {
            if (ratio <= 0f || IsCancelled) return;

            // Ratios above 1 are capped so a conversion can't move more than the source holds, and
            // the total is conserved.
            ratio = UnityEngine.Mathf.Clamp01(ratio);
            float amount = GetDamage(fromType);
            if (amount <= 0.001f) return;

            float converted = amount * ratio;
            SetDamage(fromType, amount - converted);
            SetDamage(toType, GetDamage(toType) + converted);

            Trace?.RecordStep(CurrentPhase, source, 
                $"Converted {ratio * 100f:F0}% ({converted:F1}) {fromType} -> {toType}", converted);
        }

        /// <summary>
        /// Adds extra damage based on a base damage type's value.
        /// Example: Add flat Fire equal to 25% of Slash damage.
        /// </summary>
        public void AddExtraDamageFrom(DamageType sourceBase, DamageType targetType, float ratio, string source)
        {
            if (ratio <= 0f || IsCancelled) return;

            float baseAmount = GetDamage(sourceBase);
            if (baseAmount <= 0.001f) return;

            float extraAmount = baseAmount * ratio;
            // The extra damage is only queued, so it lands when ResolvePhaseModifiers runs and is
            // then scaled by the queued percents and multipliers for that type. The trace entry
            // shows the queued amount, not the final one.
            AddFlat(extraAmount, source, targetType);

            Trace?.RecordStep(CurrentPhase, source, 
                $"Added {ratio * 100f:F0}% ({extraAmount:F1}) of {sourceBase} as {targetType}", extraAmount);
        }

        /// <summary>
        /// Adds extra damage based on the sum of physical damages (Blunt + Slash + Pierce).
        /// </summary>
        public void AddExtraDamageFromPhysical(DamageType targetType, float ratio, string source)
        {
            if (ratio <= 0f || IsCancelled) return;

            // This reads the current values, so the result depends on conversions or resolutions
            // that ran earlier.
            float total = GetTotalPhysicalDamage();
            if (total <= 0.001f) return;

            float extraAmount = total * ratio;
            AddFlat(extraAmount, source, targetType);

            Trace?.RecordStep(CurrentPhase, source, 
                $"Added {ratio * 100f:F0}% ({extraAmount:F1}) of total Physical as {targetType}", extraAmount);
        }

        /// <summary>
        /// Request a multiplicative factor applied dynamically during phase resolution.
        /// </summary>
        public void AddMultiplier(float factor, string source, DamageType? type = null)
        {
            // A factor of exactly 1 changes nothing and is not queued. A factor of 0 is queued and
            // zeroes the matching types.
            if (factor == 1.0f) return;
            _phaseModifiers.Add(new DamageModifierRecord(ModifierTier.Multiplier, factor, source, type));
        }

        /// <summary>
        /// Collects and applies all queued phase modifiers sequentially across active damage types.
        /// </summary>
        public void ResolvePhaseModifiers()
        {
            if (_phaseModifiers.Count == 0 || IsCancelled) return;

            // Loop through all damage types that currently hold damage or have pending flat additions
            foreach (var type in new List<DamageType>(_damages.Keys))
            {
                float initialAmount = _damages[type];
                // A type at zero is still processed when a positive flat addition applies to it,
                // so AddExtraDamageFrom can create damage in a type that had none. Without a
                // positive flat, a percent or multiplier on an empty type is skipped.
                if (initialAmount <= 0f && !HasFlatAdditionForType(type))
                    continue;

                float flatSum = 0f;
                float increasedSum = 0f;
                float multiplierProduct = 1.0f;

                var flatSources = new List<string>();
                var increasedSources = new List<string>();
                var multiplierSources = new List<string>();

                // Scan pending modifiers
                foreach (var mod in _phaseModifiers)
                {
                    // A modifier with no type applies to every damage type, so an untyped flat of
                    // 5 adds 5 to each type it reaches, not 5 in total.
                    if (mod.Type.HasValue && mod.Type.Value != type) continue;

                    switch (mod.Tier)
                    {
                        case ModifierTier.Flat:
                            flatSum += mod.Value;
                            flatSources.Add($"+{mod.Value:F1} ('{mod.Source}')");
                            break;
                        case ModifierTier.IncreasedPercent:
                            increasedSum += mod.Value;
                            increasedSources.Add($"+{mod.Value * 100f:F0}% ('{mod.Source}')");
                            break;
                        case ModifierTier.Multiplier:
                            multiplierProduct *= mod.Value;
                            multiplierSources.Add($"x{mod.Value:F2} ('{mod.Source}')");
                            break;
                    }
                }

                // Calculate new value
                float newValue = (initialAmount + flatSum) * UnityEngine.Mathf.Max(0f, (1f + increasedSum)) * multiplierProduct;
                newValue = UnityEngine.Mathf.Max(0f, newValue);
                _damages[type] = newValue;

                // Log phase change inside telemetry
                if (Trace != null)
                {
                    if (flatSources.Count > 0 || increasedSources.Count > 0 || multiplierSources.Count > 0)
                    {
                        var tierRecord = new TierRecord
                        {
                            Type = type,
                            BaseValue = initialAmount,
                            ResultingValue = newValue,
                            FlatSum = flatSum,
                            IncreasedSum = increasedSum,
                            MultiplierProduct = multiplierProduct
                        };
                        tierRecord.FlatSources.AddRange(flatSources);
                        tierRecord.IncreasedSources.AddRange(increasedSources);
                        tierRecord.MultiplierSources.AddRange(multiplierSources);

                        Trace.RecordTierModifiers(tierRecord);
                    }
                }
            }

            // The queue is emptied only after a full pass. Modifiers added after this point wait
            // for the next call. A cancelled hit returns early and keeps its queue.
            _phaseModifiers.Clear();
        }

        private MitigationRecord GetOrCreateMitigationRecord(DamageType type, float incoming)
        {
            // The first call sets IncomingDamage. Later calls keep it, so the record covers damage
            // before any mitigation on that type.
            if (!_mitigationTracker.TryGetValue(type, out var record))
            {
                record = new MitigationRecord
                {
                    Type = type,
                    IncomingDamage = incoming,
                    MitigatedDamage = incoming
                };
                _mitigationTracker[type] = record;
            }
            return record;
        }

        private bool HasFlatAdditionForType(DamageType type)
        {
            foreach (var mod in _phaseModifiers)
            {
                if (mod.Tier == ModifierTier.Flat && (!mod.Type.HasValue || mod.Type.Value == type))
                {
                    if (mod.Value > 0) return true;
                }
            }
            return false;
        }

        #endregion

        #region Mitigation

        /// <summary>
        /// Core armor mitigation formula.
        /// Applies piercing and flat armor reduction before passing through the configured mitigation model.
        /// </summary>
        public void MitigateWithArmor(DamageType type, float armor, float bonusEfficiency = 0f)
        {
            if (IsCancelled || armor <= 0f) return;
            if (Flags.HasFlag(DamageFlags.IgnoresArmor) || Flags.HasFlag(DamageFlags.TrueDamage)) return;

            float incoming = GetDamage(type);
            if (incoming <= 0.01f) return;

            // Apply armor piercing and flat reductions
            float piercedArmor = armor * Mathf.Clamp01(1f - ArmorPenetrationPercent) - ArmorPenetrationFlat;
            piercedArmor = Mathf.Max(0f, piercedArmor);

            var model = ModConfig.ArmorModel.Value;
            // The constant is held at 1 or more so a bad config value can't divide by zero or
            // inflate armor.
            float scaleConstant = Mathf.Max(1f, ModConfig.ArmorScaleConstant.Value);

            float efficiency = 0f;
            float scaledArmor = 0f;
            bool isPiecewise = false;
            float mitigated;

            if (piercedArmor <= 0.001f)
            {
                mitigated = incoming;
            }
            else if (model == ArmorMitigationModel.LinearEHP)
            {
                // Linear EHP model: total_efficiency = (Armor / ScaleConstant) + ArmorEfficiency
                // Mitigated Damage = Damage / (1.0 + total_efficiency)
                efficiency = (piercedArmor / scaleConstant) + bonusEfficiency;
                // A negative bonus efficiency can push 1 + efficiency below zero. The floor of
                // 0.01 keeps the result finite and positive, but it can multiply damage by up to
                // 100.
                float denominator = Mathf.Max(0.01f, 1.0f + efficiency);
                mitigated = incoming / denominator;
            }
            else
            {
                // Vanilla Piecewise Quadratic EHP model: ScaledArmor = Armor * (1.0 + efficiency)
                scaledArmor = piercedArmor * Mathf.Max(0f, 1.0f + bonusEfficiency);

                if (scaledArmor <= 0.001f)
                {
                    mitigated = incoming;
                }
                else if (incoming < 2f * scaledArmor)
                {
                    // Damage < 2x ScaledArmor: quadratic reduction
                    isPiecewise = true;
                    mitigated = (incoming * incoming) / (4f * scaledArmor);
                }
                else
                {
                    // Damage >= 2x ScaledArmor: flat reduction by ScaledArmor
                    isPiecewise = false;
                    mitigated = incoming - scaledArmor;
                }
            }

            mitigated = Mathf.Max(0f, mitigated);
            SetDamage(type, mitigated);

            // Record to telemetry map
            if (Trace != null)
            {
                var rec = GetOrCreateMitigationRecord(type, incoming);
                rec.HasArmorMitigation = true;
                rec.ArmorModel = model;
                rec.ArmorValue = armor;
                rec.EffectiveArmor = piercedArmor;
                rec.ArmorEfficiency = bonusEfficiency;
                rec.ArmorPenetrationPercent = ArmorPenetrationPercent;
                rec.ArmorPenetrationFlat = ArmorPenetrationFlat;
                rec.ArmorScaleConstant = scaleConstant;
                rec.LinearEhpTotalEfficiency = efficiency;
                rec.ScaledPiecewiseArmor = scaledArmor;
                rec.IsPiecewiseQuadratic = isPiecewise;
                // This adds instead of assigning, so several armor passes on the same type add up
                // in one record. IncomingDamage keeps the value from the first pass.
                rec.ArmorReduction += (incoming - mitigated);
                rec.MitigatedDamage = mitigated;
            }
        }

        /// <summary>
        /// Apply a resistance multiplier to a damage type.
        /// Respects TrueDamage flag by bypassing resistance curve if required.
        /// </summary>
        public void ApplyResistance(DamageType type, float multiplier)
        {
            // TrueDamage is never resisted. Armor skips it through the flag check, or when armor
            // is zero or less.
            if (IsCancelled || type == DamageType.TrueDamage || Flags.HasFlag(DamageFlags.TrueDamage)) return;

            float incoming = GetDamage(type);
            if (incoming <= 0.01f) return;

            // Negative multipliers are held at zero, but multipliers above 1 raise the damage. The
            // trace stores the raw multiplier.
            float mitigated = incoming * Mathf.Max(0f, multiplier);
            SetDamage(type, mitigated);

            // Record to telemetry map
            if (Trace != null)
            {
                var rec = GetOrCreateMitigationRecord(type, incoming);
                rec.ResistanceMultiplier = multiplier;
                rec.ResistanceLabel = EntityDefenseRegistry.ToVanillaModifier(multiplier).ToString();
                rec.MitigatedDamage = mitigated;
            }
        }

        /// <summary>
        /// Flushes collected per-type mitigation records to the trace logger.
        /// </summary>
        public void FlushMitigationTrace()
        {
            if (Trace == null) return;

            foreach (var kvp in _mitigationTracker)
            {
                if (kvp.Value.HasMitigation)
                {
                    Trace.RecordMitigation(kvp.Value);
                }
            }
            // Records are cleared after flushing, so a later mitigation pass starts new records
            // with fresh incoming values.
            _mitigationTracker.Clear();
        }

        #endregion

        #region Write-back

        /// <summary>
        /// Apply processed damages back to the HitData object.
        /// </summary>
        public void WriteBackToHitData()
        {
            Hit.m_damage.m_blunt = GetDamage(DamageType.Blunt);
            Hit.m_damage.m_slash = GetDamage(DamageType.Slash);
            Hit.m_damage.m_pierce = GetDamage(DamageType.Pierce);
            Hit.m_damage.m_chop = GetDamage(DamageType.Chop);
            Hit.m_damage.m_pickaxe = GetDamage(DamageType.Pickaxe);
            Hit.m_damage.m_fire = GetDamage(DamageType.Fire);
            Hit.m_damage.m_frost = GetDamage(DamageType.Frost);
            Hit.m_damage.m_lightning = GetDamage(DamageType.Lightning);
            Hit.m_damage.m_poison = GetDamage(DamageType.Poison);
            Hit.m_damage.m_spirit = GetDamage(DamageType.Spirit);

            // TrueDamage is written into blunt damage
            float trueDmg = GetDamage(DamageType.TrueDamage);
            if (trueDmg > 0.01f)
            {
                // The game's hit has no true damage field, so true damage is added to blunt. Once
                // written back, the game treats it as blunt.
                Hit.m_damage.m_blunt += trueDmg;
            }

            // Record final damage in trace
            if (Trace != null)
            {
                // A copy is stored so later changes to the hit don't alter the recorded final
                // damage.
                Trace.FinalDamage = Hit.m_damage.Clone();
            }
        }

        #endregion
    }

    /// <summary>
    /// Represents a pending phase modifier requested at runtime.
    /// </summary>
    public readonly struct DamageModifierRecord
    {
        public DamageType? Type { get; }
        public ModifierTier Tier { get; }
        public float Value { get; }
        public string Source { get; }

        public DamageModifierRecord(ModifierTier tier, float value, string source, DamageType? type = null)
        {
            Tier = tier;
            Value = value;
            Source = source;
            Type = type;
        }

        public override string ToString()
        {
            return $"[{Tier}] {(Type.HasValue ? Type.Value.ToString() : "All")}: {Value:F2} from '{Source}'";
        }
    }
}
