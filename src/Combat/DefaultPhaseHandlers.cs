/*
 * Registers the default handlers of the damage pipeline, each with a phase and a priority number.
 * Attacker modifiers cover the multi-target or pickaxe split, typed and situational stat bonuses,
 * pierce precision, crits and sneak attacks. Target defenses cover block and parry and
 * on-damage-taken restores, then armor and resistance mitigation, then post-hit procs such as
 * on-kill and on-stagger restores, charge consumption, bleed and step status effects. Each handler
 * reads and mutates the shared DamageContext, and most situational work is skipped when
 * ctx.IsPreview is set. Resource restores share a weak per-character cooldown table, and
 * ApplyStatTraceToContext turns an attacker stat's modifier trace into context entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingLib.Combat.Attacks;
using VikingLib.Combat.Cleave;
using VikingLib.Combat.Roll;
using VikingLib.Configuration;
using VikingLib.Stats;

namespace VikingLib.Combat
{
    /// <summary>
    /// Holds no per-hit state; its only static state is the lazily cached backstab field accessor
    /// and the resource cooldown table, both shared by every registered handler.
    /// </summary>
    public static class DefaultPhaseHandlers
    {
        /// <summary>
        /// Gives by-ref access to the Character's private m_backstabTime float, so the sneak-attack
        /// handler can both read the last backstab time and write a new one.
        /// </summary>
        internal static AccessTools.FieldRef<Character, float> BackstabTimeRef
        {
            get
            {
                // The first access builds the Harmony field reference and stores it; later
                // accesses reuse the cached one.
                return _backstabTimeRef ?? (_backstabTimeRef = AccessTools.FieldRefAccess<Character, float>("m_backstabTime"));
            }
        }

        private static AccessTools.FieldRef<Character, float> _backstabTimeRef;
        /// <summary>
        /// Minimum gap, in Time.time seconds, between two firings of the same trigger kind on the
        /// same character.
        /// </summary>
        private const float ResourceTriggerIcdSeconds = 1f;

        /// <summary>
        /// ConditionalWeakTable holds its keys weakly, so a character's cooldown entry goes away
        /// with the character and needs no manual removal.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, ResourceTriggerCooldowns> _resourceCooldowns =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Character, ResourceTriggerCooldowns>();

        /// <summary>
        /// Each trigger kind has its own timestamp, so a kill and a damage-taken restore on the
        /// same character do not block each other.
        /// </summary>
        private enum ResourceTrigger
        {
            Kill,
            DamageTaken,
            CauseStagger
        }

        /// <summary>
        /// Timestamps start at -100 so the first trigger after the entry is created always passes
        /// the one-second check, since Time.time minus -100 is at least 100.
        /// </summary>
        private sealed class ResourceTriggerCooldowns
        {
            public float LastKillTime = -100f;
            public float LastDamageTakenTime = -100f;
            public float LastCauseStaggerTime = -100f;
        }

        /// <summary>
        /// Returns true and stamps the current time when at least ResourceTriggerIcdSeconds have
        /// passed since the last successful firing of that kind; otherwise returns false and leaves
        /// the stamp alone. Example: a kill at 10.0 fires, one at 10.6 is refused because 0.6 &lt;
        /// 1, and one at 11.0 fires because 1.0 is not below 1.
        /// </summary>
        private static bool TryConsumeResourceTrigger(Character character, ResourceTrigger trigger)
        {
            // Creates a fresh cooldown record on a character's first trigger.
            var cds = _resourceCooldowns.GetOrCreateValue(character);
            var now = Time.time;
            switch (trigger)
            {
                case ResourceTrigger.Kill:
                    if (now - cds.LastKillTime < ResourceTriggerIcdSeconds) return false;
                    cds.LastKillTime = now;
                    return true;
                case ResourceTrigger.DamageTaken:
                    if (now - cds.LastDamageTakenTime < ResourceTriggerIcdSeconds) return false;
                    cds.LastDamageTakenTime = now;
                    return true;
                case ResourceTrigger.CauseStagger:
                    if (now - cds.LastCauseStaggerTime < ResourceTriggerIcdSeconds) return false;
                    cds.LastCauseStaggerTime = now;
                    return true;
                // An unknown trigger kind never fires.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Installs every default handler; the damage math only takes effect once this has run.
        /// </summary>
        public static void RegisterAll()
        {
            // Phase 2: Attacker Modifiers
            DamagePipeline.RegisterHandler(DamagePhase.AttackerModifiers, 50, ctx =>
            {
                // Defaults to a single target at index 0 with no step modifiers, used when neither
                // the hit record nor the fallback finds an attack step.
                AttackStepModifiers modifiers = null;
                var targetCount = 1;
                var targetIndex = 0;

                // Let base damage + modifiers get resolved by WeaponAttackRegistry
                if (WeaponAttackRegistry.TryGetHitAttack(ctx.Hit, out var hitAttack))
                {
                    // A hit recorded by WeaponAttackRegistry supplies its own step modifiers,
                    // target count and target index; a target count of zero or less keeps the
                    // default of 1.
                    modifiers = hitAttack.Profile.GetStep(hitAttack.StepKey);
                    if (hitAttack.TargetCount > 0) targetCount = hitAttack.TargetCount;
                    targetIndex = hitAttack.TargetIndex;
                }
                else
                {
                    // The fallback only runs on live hits from humanoids, and it only picks a step
                    // key; the target count stays 1, so no cleave split happens on this path.
                    if (ctx.Attacker is Humanoid humanoidAttacker && !ctx.IsPreview)
                    {
                        var weapon = humanoidAttacker.GetCurrentWeapon();
                        if (weapon != null)
                        {
                            var profile = WeaponAttackRegistry.GetProfile(weapon);
                            // Used when neither the last roll nor the current attack gives a key.
                            var lastStepKey = "primary_1";

                            // The last damage roll is trusted only if it came from this same
                            // attacker and carries a non-empty attack key.
                            var lastRoll = DamageRollPipeline.LastRoll;
                            if (lastRoll != null && lastRoll.Attacker == ctx.Attacker && !string.IsNullOrEmpty(lastRoll.AttackKey))
                            {
                                lastStepKey = lastRoll.AttackKey;
                            }
                            else
                    {
                        // Derives the key from the attack in progress: primary steps become
                        // primary_N with N = chain level + 1, so chain level 0 gives primary_1,
                        // and any secondary attack gives secondary.
                        var currentAttack = HumanoidAttackHelper.GetCurrentAttack(humanoidAttacker);
                        if (currentAttack != null)
                        {
                            var isSecondary = HumanoidAttackHelper.IsCurrentAttackSecondary(humanoidAttacker);
                            if (!isSecondary)
                            {
                                int chainLevel = HumanoidAttackHelper.GetCurrentAttackChainLevel(currentAttack) + 1;
                                lastStepKey = $"primary_{chainLevel}";
                            }
                            else
                            {
                                lastStepKey = "secondary";
                            }
                        }

                            }
                            modifiers = profile.GetStep(lastStepKey);
                        }
                    }
                }

                // Clamps bad counts so the cleave formulas below never divide by zero or raise to
                // a negative power.
                if (targetCount < 1) targetCount = 1;
                if (targetIndex < 0) targetIndex = 0;

                // Pickaxe chunk split
                if (hitAttack != null && hitAttack.IsPickaxeSpecial && hitAttack.PickaxeChunkCount > 1 && !ctx.IsPreview)
                {
                    float multiplier = 1.0f / hitAttack.PickaxeChunkCount;
                    ctx.AddMultiplier(multiplier, $"Pickaxe Split ({hitAttack.PickaxeChunkCount} chunks: {multiplier * 100f:F1}% damage)");
                }
                else if (targetCount > 1 && !ctx.IsPreview)
                {
                    // Cleave starts from the step's value, or 0.375 without modifiers. Non-player
                    // attackers take theirs from CreatureCleaveTable. A CleaveEfficiency stat away
                    // from 1 scales it, and the result is clamped to 0..1.
                    float cleave = modifiers?.Cleave ?? 0.375f;
                    if (ctx.Attacker != null)
                    {
                        if (!ctx.Attacker.IsPlayer())
                        {
                            cleave = CreatureCleaveTable.GetCleave(ctx.Attacker);
                        }
                        var cleaveEff = CharacterStatManager.GetStat(ctx.Attacker, CharacterStatType.CleaveEfficiency);
                        if (Mathf.Abs(cleaveEff - 1f) > 0.001f)
                        {
                            cleave = Mathf.Clamp01(cleave * cleaveEff);
                        }
                    }

                    float multiplier = 1f;
                    // Creatures always use continuous scaling, whatever the configured mode.
                    var effectiveMode = ModConfig.CleaveMode.Value;
                    if (ctx.Attacker != null && !ctx.Attacker.IsPlayer())
                    {
                        effectiveMode = CleaveScalingMode.Continuous;
                    }

                    switch (effectiveMode)
                    {
                        // Continuous gives every target 1 / (c + (1 - c) * n). With c = 0.375 and
                        // n = 3 the divisor is 0.375 + 0.625 * 3 = 2.25, so each target takes
                        // about 0.44x, about 1.33x in total. A cleave of 1 or more only records a
                        // trace step.
                        case CleaveScalingMode.Continuous:
                            if (cleave >= 1.0f)
                            {
                                multiplier = 1.0f;
                                ctx.Trace?.RecordStep(ctx.CurrentPhase, "Combat", $"Multi-Target Cleave ({targetCount} targets, 100%: Unmitigated)", 1.0f, "");
                            }
                            else
                            {
                                multiplier = 1.0f / (cleave + (1.0f - cleave) * targetCount);
                                // Multipliers within 0.001 of 1 are not added, keeping the trace
                                // free of no-op entries.
                                if (Mathf.Abs(multiplier - 1.0f) > 0.001f)
                                    ctx.AddMultiplier(multiplier, $"Multi-Target Cleave ({targetCount} targets, {cleave * 100f:F0}%: {multiplier:F2}x)");
                            }
                            break;

                        // Geometric leaves the first target (index 0) at full damage and gives
                        // target index k the multiplier c^k. With c = 0.5, index 2 takes 0.25x and
                        // is labelled Target #3.
                        case CleaveScalingMode.Geometric:
                            if (cleave >= 1.0f || targetIndex <= 0)
                            {
                                multiplier = 1.0f;
                                if (cleave >= 1.0f)
                                    ctx.Trace?.RecordStep(ctx.CurrentPhase, "Combat", $"Geometric Cleave ({targetCount} targets, 100%: Unmitigated)", 1.0f, "");
                            }
                            else
                            {
                                multiplier = Mathf.Pow(cleave, targetIndex);
                                if (Mathf.Abs(multiplier - 1.0f) > 0.001f)
                                    ctx.AddMultiplier(multiplier, $"Geometric Cleave (Target #{targetIndex + 1}/{targetCount}, {cleave * 100f:F0}%: {multiplier:F2}x)");
                            }
                            break;

                        // Vanilla ignores the cleave value except to test for 1 or more and uses 4
                        // / (3n): two targets take about 0.67x each, four take about 0.33x.
                        case CleaveScalingMode.Vanilla:
                            multiplier = cleave >= 1.0f ? 1.0f : (4.0f / (3.0f * targetCount));
                            if (Mathf.Abs(multiplier - 1.0f) > 0.001f)
                                ctx.AddMultiplier(multiplier, $"Vanilla Multi-Target ({targetCount} targets: {multiplier:F2}x)");
                            break;
                    }
                }
            });

            // Runs after the cleave handler at priority 75 and adds the attacker's stat bonuses.
            // Each ApplyStatTraceToContext call also returns at once when the attacker is null or
            // the stat has no modifiers.
            DamagePipeline.RegisterHandler(DamagePhase.AttackerModifiers, 75, ctx =>
            {
                if (ctx.Attacker == null) return;

                // Typed Flat Bonuses
                if (ctx.GetDamage(DamageType.Slash) > 0f)
                    ApplyStatTraceToContext(ctx, CharacterStatType.DamageSlashing, DamageType.Slash);
                if (ctx.GetDamage(DamageType.Blunt) > 0f)
                    ApplyStatTraceToContext(ctx, CharacterStatType.DamageBlunt, DamageType.Blunt);
                if (ctx.GetDamage(DamageType.Pierce) > 0f)
                    ApplyStatTraceToContext(ctx, CharacterStatType.DamagePiercing, DamageType.Pierce);
                if (ctx.GetDamage(DamageType.Chop) > 0f)
                    ApplyStatTraceToContext(ctx, CharacterStatType.DamageChop, DamageType.Chop);
                if (ctx.GetDamage(DamageType.Pickaxe) > 0f)
                    ApplyStatTraceToContext(ctx, CharacterStatType.DamagePickaxe, DamageType.Pickaxe);
                if (ctx.GetDamage(DamageType.Fire) > 0f)
                    ApplyStatTraceToContext(ctx, CharacterStatType.DamageFire, DamageType.Fire);
                if (ctx.GetDamage(DamageType.Frost) > 0f)
                    ApplyStatTraceToContext(ctx, CharacterStatType.DamageFrost, DamageType.Frost);
                if (ctx.GetDamage(DamageType.Lightning) > 0f)
                    ApplyStatTraceToContext(ctx, CharacterStatType.DamageLightning, DamageType.Lightning);
                if (ctx.GetDamage(DamageType.Poison) > 0f)
                    ApplyStatTraceToContext(ctx, CharacterStatType.DamagePoison, DamageType.Poison);
                if (ctx.GetDamage(DamageType.Spirit) > 0f)
                    ApplyStatTraceToContext(ctx, CharacterStatType.DamageSpirit, DamageType.Spirit);

                // The physical group stat is applied once for each physical type present, so a
                // slash-and-pierce hit sends the physical modifiers to both types.
                if (ctx.GetTotalPhysicalDamage() > 0f)
                {
                    if (ctx.GetDamage(DamageType.Slash) > 0f)
                        ApplyStatTraceToContext(ctx, CharacterStatType.DamagePhysical, DamageType.Slash);
                    if (ctx.GetDamage(DamageType.Blunt) > 0f)
                        ApplyStatTraceToContext(ctx, CharacterStatType.DamagePhysical, DamageType.Blunt);
                    if (ctx.GetDamage(DamageType.Pierce) > 0f)
                        ApplyStatTraceToContext(ctx, CharacterStatType.DamagePhysical, DamageType.Pierce);
                }

                // The elemental group stat is handled the same way, but only for fire, frost and
                // lightning; poison and spirit are not part of this group here.
                if (ctx.GetTotalElementalDamage() > 0f)
                {
                    if (ctx.GetDamage(DamageType.Fire) > 0f)
                        ApplyStatTraceToContext(ctx, CharacterStatType.DamageElemental, DamageType.Fire);
                    if (ctx.GetDamage(DamageType.Frost) > 0f)
                        ApplyStatTraceToContext(ctx, CharacterStatType.DamageElemental, DamageType.Frost);
                    if (ctx.GetDamage(DamageType.Lightning) > 0f)
                        ApplyStatTraceToContext(ctx, CharacterStatType.DamageElemental, DamageType.Lightning);
                }

                // Melee is tested before ranged, so a hit flagged with both gets only the melee
                // stats. These stats carry no damage type.
                if (ctx.Flags.HasFlag(DamageFlags.Melee))
                {
                    ApplyStatTraceToContext(ctx, CharacterStatType.DamageMelee);
                    ItemDrop.ItemData weapon = null;
                    // The weapon comes from the recorded hit first and otherwise from what the
                    // humanoid holds; with no weapon found, neither the one-handed nor the
                    // two-handed stat applies.
                    if (WeaponAttackRegistry.TryGetHitAttack(ctx.Hit, out var hitAtk))
                    {
                        weapon = hitAtk.Weapon;
                    }
                    if (weapon == null && ctx.Attacker is Humanoid humanoidAttacker)
                    {
                        weapon = humanoidAttacker.GetCurrentWeapon();
                    }

                    if (weapon?.m_shared != null)
                    {
                        // Both two-handed item types count as two-handed; every other item type
                        // gets the one-handed stat.
                        if (weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                            weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
                        {
                            ApplyStatTraceToContext(ctx, CharacterStatType.DamageTwoHanded);
                        }
                        else
                        {
                            ApplyStatTraceToContext(ctx, CharacterStatType.DamageOneHanded);
                        }
                    }
                }
                else if (ctx.Flags.HasFlag(DamageFlags.Ranged))
                {
                    ApplyStatTraceToContext(ctx, CharacterStatType.DamageRanged);
                }

                // Magic applies to hits flagged Magic or to any hit carrying elemental damage.
                if (ctx.Flags.HasFlag(DamageFlags.Magic) || ctx.GetTotalElementalDamage() > 0f)
                {
                    ApplyStatTraceToContext(ctx, CharacterStatType.DamageMagic);
                }

                // Attack style / weapon stat bindings
                WeaponAttackRegistry.TryGetHitAttack(ctx.Hit, out var hitAttackInfo);
                // An unrecorded hit gives an empty step key, so only the humanoid fallback can
                // grant the secondary stat.
                var attackStepKey = hitAttackInfo?.StepKey ?? "";

                if (attackStepKey.Equals("secondary", StringComparison.OrdinalIgnoreCase) ||
                    (ctx.Attacker is Humanoid humanoidAttacker2 &&
                     HumanoidAttackHelper.IsCurrentAttackSecondary(humanoidAttacker2)))
                {
                    ApplyStatTraceToContext(ctx, CharacterStatType.DamageSecondaryAttack);
                }

                // A step key ending in _3, such as primary_3, or a display name containing
                // Finisher (any case) counts as a combo finisher.
                if (attackStepKey.EndsWith("_3", StringComparison.OrdinalIgnoreCase) ||
                    (hitAttackInfo != null && hitAttackInfo.DisplayName.IndexOf("Finisher", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    ApplyStatTraceToContext(ctx, CharacterStatType.DamageComboFinisher);
                }

                // When the hit carries no skill, the held weapon's skill is used;
                // GetWeaponDamageStat returning no value means no weapon stat applies.
                var skillType = ctx.Hit.m_skill;
                if (skillType == Skills.SkillType.None && ctx.Attacker is Humanoid h)
                {
                    var w = h.GetCurrentWeapon();
                    if (w?.m_shared != null) skillType = w.m_shared.m_skillType;
                }

                var statType = CharacterStatManager.GetWeaponDamageStat(skillType);
                if (statType.HasValue)
                {
                    ApplyStatTraceToContext(ctx, statType.Value);
                }

                // Stagger Power scales poise damage
                if (ctx.Target != null)
                {
                    float blunt = ctx.GetDamage(DamageType.Blunt);
                    // Creature attackers can stagger with any physical damage when the config
                    // allows it; otherwise the hit needs more than 0.001 blunt damage.
                    bool isEnemyAttacker = (ctx.Attacker != null && !ctx.Attacker.IsPlayer() && ModConfig.EnemyPhysicalInflictsStagger.Value);

                    if (blunt > 0.001f || (isEnemyAttacker && ctx.GetTotalPhysicalDamage() > 0.001f))
                    {
                        // StaggerDamage multiplies the hit's stagger multiplier in place, so it
                        // compounds with whatever earlier code set there.
                        var staggerDamage = CharacterStatManager.GetStat(ctx.Attacker, CharacterStatType.StaggerDamage);
                        if (Mathf.Abs(staggerDamage - 1f) > 0.001f)
                        {
                            ctx.Hit.m_staggerMultiplier *= staggerDamage;
                            ctx.Trace?.RecordStep(DamagePhase.AttackerModifiers, "Stagger Power",
                                $"Poise damage scaled by {staggerDamage:F2}x (Total: {ctx.Hit.m_staggerMultiplier:F2}x)", staggerDamage, "");
                        }
                    }
                }

                // Knockback Dealt scales push force
                if (!ctx.IsPreview && ctx.Hit.m_pushForce > 0f)
                {
                    // A negative KnockbackDealt value is clamped to 0, so push force can be
                    // removed but never reversed. Example: 1.5 turns a push of 20 into 30.
                    var knockbackMult = CharacterStatManager.GetStat(ctx.Attacker, CharacterStatType.KnockbackDealt);
                    if (Mathf.Abs(knockbackMult - 1f) > 0.001f)
                    {
                        ctx.Hit.m_pushForce *= Mathf.Max(0f, knockbackMult);
                        ctx.Trace?.RecordStep(DamagePhase.AttackerModifiers, "Knockback Dealt",
                            $"Push force scaled by {knockbackMult:F2}x (Total: {ctx.Hit.m_pushForce:F1})", knockbackMult, "");
                    }
                }

                // Situational stat branches are skipped in preview
                if (!ctx.IsPreview)
                {
                    if (ctx.Target != null)
                    {
                        if (ctx.Target.IsBoss())
                        {
                            ApplyStatTraceToContext(ctx, CharacterStatType.DamageAgainstBosses);
                        }
                        if (ctx.Target.IsStaggering())
                        {
                            ApplyStatTraceToContext(ctx, CharacterStatType.DamageAgainstStaggered);
                        }
                        if (ctx.Target.IsFlying())
                        {
                            ApplyStatTraceToContext(ctx, CharacterStatType.DamageAgainstAirborne);
                        }

                        // The two health bands are exclusive: at or below 35% the execute stat
                        // applies, at or above 90% first strike, and in between neither.
                        var healthPercent = ctx.Target.GetHealthPercentage();
                        if (healthPercent <= 0.35f)
                        {
                            ApplyStatTraceToContext(ctx, CharacterStatType.DamageExecute);
                        }
                        else if (healthPercent >= 0.9f)
                        {
                            ApplyStatTraceToContext(ctx, CharacterStatType.DamageFirstStrike);
                        }
                    }

                    if (ctx.Attacker != null)
                    {
                        // The attacker's own health uses the same bands for the berserk and
                        // flawless stats.
                        var attackerHealth = ctx.Attacker.GetHealthPercentage();
                        if (attackerHealth <= 0.35f)
                        {
                            ApplyStatTraceToContext(ctx, CharacterStatType.DamageBerserk);
                        }
                        else if (attackerHealth >= 0.9f)
                        {
                            ApplyStatTraceToContext(ctx, CharacterStatType.DamageFlawless);
                        }
                    }

                    // EnvMan.instance is checked first so night is only tested once the
                    // environment manager exists.
                    if (EnvMan.instance != null && EnvMan.IsNight())
                    {
                        ApplyStatTraceToContext(ctx, CharacterStatType.DamageAtNight);
                    }
                    if (ctx.Attacker != null && !ctx.Attacker.IsOnGround())
                    {
                        ApplyStatTraceToContext(ctx, CharacterStatType.DamageWhileAirborne);
                    }

                    if (ctx.Target != null && IsAfflicted(ctx.Target))
                    {
                        ApplyStatTraceToContext(ctx, CharacterStatType.DamageAgainstAfflicted);
                    }
                }
            });

            // Phase 2.5: Pierce Precision
            DamagePipeline.RegisterHandler(DamagePhase.AttackerModifiers, 80, ApplyPiercePrecision);

            // Phase 3: Crit, Multi-Crit & Sneak Attacks
            DamagePipeline.RegisterHandler(DamagePhase.AttackerModifiers, 100, ctx =>
            {
                // Previews return before any crit is rolled or flag set, so a preview never shows
                // a crit.
                if (ctx.IsPreview) return;

                if (ctx.Attacker != null)
                {
                    ctx.CritChance = CharacterStatManager.GetStat(ctx.Attacker, CharacterStatType.CriticalStrikeChance);
                    ctx.CritMultiplier = CharacterStatManager.GetStat(ctx.Attacker, CharacterStatType.CriticalStrikeMultiplier);
                }
                else
                {
                    // With no attacker there is no crit chance, and the multiplier falls back to
                    // 2.0 for guaranteed crits.
                    ctx.CritChance = 0f;
                    ctx.CritMultiplier = 2.0f;
                }

                // Stagger Punish
                bool isStaggerPunish = ctx.Target != null && ctx.Target.IsStaggering() && !ctx.Target.IsPlayer();
                if (isStaggerPunish)
                {
                    ctx.Flags |= DamageFlags.StaggerBonus;
                    if (!ModConfig.StaggerOverhaulEnabled.Value)
                    {
                        ctx.Flags |= DamageFlags.CriticalHit;
                    }
                }

                // Sneak Attack
                bool isSneakAttack = false;
                var baseAi = ctx.Target?.GetBaseAI();
                // A sneak attack needs a target whose AI is not alerted, a backstab bonus above 1
                // and more than 300 seconds since that target's last backstab.
                if (ctx.Target != null && baseAi != null && !baseAi.IsAlerted())
                {
                    var backstabTime = BackstabTimeRef(ctx.Target);
                    if (ctx.Hit.m_backstabBonus > 1.0f && Time.time - backstabTime > 300f)
                    {
                        isSneakAttack = true;
                        ctx.Flags |= DamageFlags.Backstab;
                        ctx.Flags |= DamageFlags.CriticalHit;
                        // Stamping the target's backstab time means another sneak attack on the
                        // same target must wait another 300 seconds.
                        BackstabTimeRef(ctx.Target) = Time.time;
                    }
                }

                // Crit chance above 1 banks whole tiers and the fraction is rolled once. Normally
                // 1.3 gives 1 tier, or 2 with 30% odds. A guaranteed crit adds one tier on top:
                // 1.3 gives 2 or 3, and 0 still gives 1.
                var critTiers = 0;
                if (isSneakAttack || (isStaggerPunish && !ModConfig.StaggerOverhaulEnabled.Value))
                {
                    var bankedCrit = Mathf.FloorToInt(ctx.CritChance);
                    var fraction = ctx.CritChance - bankedCrit;
                    if (fraction > 0.0001f && UnityEngine.Random.value < fraction) bankedCrit++;
                    critTiers = 1 + bankedCrit;
                }
                else if (ctx.CritChance > 0.0001f)
                {
                    var bankedCrit = Mathf.FloorToInt(ctx.CritChance);
                    var fraction = ctx.CritChance - bankedCrit;
                    var fractionProc = fraction > 0.0001f && UnityEngine.Random.value < fraction ? 1 : 0;
                    critTiers = bankedCrit + fractionProc;
                }

                if (critTiers > 0)
                {
                    ctx.Flags |= DamageFlags.CriticalHit;
                    // Tiers stack linearly on the crit bonus: a multiplier of 2.0 with 2 tiers
                    // gives 1 + 2 * 1.0 = 3.0x, and 1.5 with 1 tier gives 1.5x.
                    var totalCritMult = ctx.CritMultiplier - 1.0f;
                    var totalMultiplier = 1.0f + critTiers * totalCritMult;
                    // Multi-crit labelling wins over everything; with one tier the stagger punish
                    // label wins over the sneak attack label.
                    var critDesc = critTiers > 1
                        ? $"Multi-Crit (Tier {critTiers}: {totalMultiplier:F2}x)"
                        : isStaggerPunish
                            ? $"Stagger Punish Critical ({totalMultiplier:F1}x)"
                            : isSneakAttack
                                ? $"Sneak Attack Critical ({totalMultiplier:F1}x)"
                                : $"Critical Strike ({totalMultiplier:F1}x)";
                    ctx.AddMultiplier(totalMultiplier, critDesc);
                }

                if (isSneakAttack)
                {
                    ApplyStatTraceToContext(ctx, CharacterStatType.DamageSneak);
                    if (ctx.Hit.m_backstabBonus > 1.0f)
                    {
                        // Half the hit's backstab bonus becomes a multiplier, added only above
                        // 1.001: a bonus of 3.0 gives 1.5x, and a bonus of 2.0 gives 1.0 and is
                        // skipped.
                        var bonusMult = ctx.Hit.m_backstabBonus / 2.0f;
                        if (bonusMult > 1.001f)
                        {
                            ctx.AddMultiplier(bonusMult, $"Stealth Ambush Bonus ({bonusMult:F2}x)");
                        }
                    }
                }
            });
            // ==========================================
            // PHASE 5: Target Defenses
            // ==========================================
            // Priority 50: Parry & Block Reduction
            DamagePipeline.RegisterHandler(DamagePhase.TargetDefenses, 50, ctx =>
            {
                // Blocking is resolved here against the damage as modified so far, and only for
                // live, uncancelled hits on a target.
                if (ctx.IsPreview || ctx.Target == null || ctx.IsCancelled) return;

                if (ctx.Flags.HasFlag(DamageFlags.CannotBeBlocked))
                {
                    // Clearing m_blockable stops any later step from blocking an unblockable hit.
                    ctx.Hit.m_blockable = false;
                    return;
                }

                if (!ctx.Hit.m_blockable) return;

                if (!(ctx.Target is Humanoid humanoid)) return;
                if (!humanoid.IsBlocking()) return;
                if (humanoid.IsDead() || humanoid.GetHealth() <= 0f) return;

                // Writes the context damage back into the hit before the block call receives it.
                ctx.WriteBackToHitData();

                float blockableDamage = 0f;
                var blockableTypes = new List<DamageType>();
                // Chop and pickaxe damage, types at or below 0.001 and types the defense is immune
                // to (resistance at or below 0.0001) are never blockable; blockableTypes records
                // what was counted.
                foreach (DamageType type in Enum.GetValues(typeof(DamageType)))
                {
                    if (type == DamageType.Chop || type == DamageType.Pickaxe) continue;
                    var dam = ctx.GetDamage(type);
                    if (dam <= 0.001f) continue;
                    if (ctx.Defense != null && ctx.Defense.GetResistanceForType(type) <= 0.0001f) continue;
                    blockableDamage += dam;
                    blockableTypes.Add(type);
                }

                if (blockableDamage <= 0.001f) return;

                var blocker = CharacterStatsHelper.GetCurrentBlocker(humanoid);
                var parryWindow = CharacterStatManager.GetStat(humanoid, CharacterStatType.ParryWindow);
                // A ParryWindow stat at or near zero falls back to a 0.25-second window.
                if (parryWindow <= 0.001f) parryWindow = 0.25f;
                var blockTimer = CharacterStatsHelper.GetBlockTimer(humanoid);
                // A timed parry needs a blocker whose timed block bonus is above 1 and a block
                // timer that is set (not -1) and still inside the window.
                var isTimedParry = blocker != null && blocker.m_shared.m_timedBlockBonus > 1f && blockTimer != -1f && blockTimer < parryWindow;
                var attacker = ctx.Attacker ?? ctx.Hit.GetAttacker();
                var blockSucceeded = CharacterStatsHelper.BlockAttackInvoker(humanoid, ctx.Hit, attacker);
                // Cleared after BlockAttackInvoker has run so the same hit is not blocked a second
                // time later.
                ctx.Hit.m_blockable = false;

                if (blockSucceeded)
                {
                    var skillFactor = humanoid.GetSkillFactor(Skills.SkillType.Blocking);
                    // With no blocker found, a flat block power of 10 is used.
                    var blockPower = blocker != null ? blocker.GetBlockPower(skillFactor) : 10f;

                    float effectiveBlockPower;
                    // A timed parry multiplies block power by the item's timed block bonus and the
                    // ParryMultiplier stat; a plain block uses BlockPowerMultiplier.
                    if (isTimedParry && blocker != null)
                    {
                        var hybridBonus = blocker.m_shared.m_timedBlockBonus;
                        var hybridMult = CharacterStatManager.GetStat(humanoid, CharacterStatType.ParryMultiplier);
                        effectiveBlockPower = blockPower * hybridBonus * hybridMult;
                    }
                    else
                    {
                        var blockMult = CharacterStatManager.GetStat(humanoid, CharacterStatType.BlockPowerMultiplier);
                        effectiveBlockPower = blockPower * blockMult;
                    }

                    var blockerName = blocker?.m_shared?.m_name == null ? "Shield" : Localization.instance?.Localize(blocker.m_shared.m_name) ?? blocker.m_shared.m_name;

                    var statusLabel = isTimedParry ? "Parry Deflection" : "Block Mitigation";

                    float blocked;
                    // Enough block power zeroes every blockable type. Otherwise each is scaled by
                    // the same factor: 50 blockable against 20 power gives (50 - 20) / 50 = 0.6,
                    // so 30 slash and 20 fire become 18 and 12. Unblockable types are left
                    // untouched.
                    if (effectiveBlockPower >= blockableDamage)
                    {
                        blocked = blockableDamage;
                        for (int i = 0; i < blockableTypes.Count; i++)
                        {
                            ctx.SetDamage(blockableTypes[i], 0f);
                        }
                    }
                    else
                    {
                        blocked = effectiveBlockPower;
                        var factor = Mathf.Max(0f, (blockableDamage - effectiveBlockPower) / blockableDamage);
                        for (int j = 0; j < blockableTypes.Count; j++)
                        {
                            var type = blockableTypes[j];
                            var dam = ctx.GetDamage(type);
                            if (dam > 0f) ctx.SetDamage(type, dam * factor);
                        }
                    }

                    // A second write-back so the hit data carries the reduced damage.
                    ctx.WriteBackToHitData();
                    var after = blockableDamage - blocked;
                    ctx.Trace?.RecordStep(DamagePhase.TargetDefenses, statusLabel,
                        $"{blockableDamage:F1} -> {after:F1} (-{blocked:F1} blocked by {blockerName})", blocked, "");
                }
            });

            // Defender restores run at priority 100, after blocking, so a hit fully absorbed by a
            // block gives total damage near zero and grants nothing.
            DamagePipeline.RegisterHandler(DamagePhase.TargetDefenses, 100, ctx =>
            {
                if (ctx.IsPreview || ctx.Target == null || ctx.IsCancelled) return;

                if (ctx.GetTotalDamage() <= 0.001f) return;

                var onHitHeal = CharacterStatManager.GetStat(ctx.Target, CharacterStatType.HealthOnDamageTaken);
                var onHitStamina = CharacterStatManager.GetStat(ctx.Target, CharacterStatType.StaminaOnDamageTaken);
                var onHitEitr = CharacterStatManager.GetStat(ctx.Target, CharacterStatType.EitrOnDamageTaken);
                if (onHitHeal > 0f || onHitStamina > 0f || onHitEitr > 0f)
                {
                    // Health, stamina and eitr share one DamageTaken cooldown, so all three are
                    // granted together or not at all.
                    if (TryConsumeResourceTrigger(ctx.Target, ResourceTrigger.DamageTaken))
                    {
                        if (onHitHeal > 0f)
                        {
                            // Healing applies to any character target, while stamina and eitr go
                            // only to a locally owned player.
                            ctx.Target.Heal(onHitHeal, true);
                            ctx.Trace?.RecordStep(DamagePhase.TargetDefenses, "Health On Damage Taken",
                                $"Restored +{onHitHeal:F1} HP to defender", onHitHeal, "");
                        }
                        if (onHitStamina > 0f)
                        {
                            RestoreDefenderResource(ctx, onHitStamina, "Stamina On Damage Taken", true);
                        }
                        if (onHitEitr > 0f)
                        {
                            RestoreDefenderResource(ctx, onHitEitr, "Eitr On Damage Taken", false);
                        }
                    }
                }

                if (ctx.Target != null && !ctx.IsPreview)
                {
                    // One DamageTaken charge is consumed for every damaging hit, whether or not
                    // the restore cooldown allowed a restore.
                    VikingLib.StatusEffects.StatusEffectRegistry.ConsumeCharges(ctx.Target,
                        VikingLib.StatusEffects.ChargeConsumeTrigger.DamageTaken, 1);
                }
            });

            // ==========================================
            // PHASE 6: Mitigation
            // ==========================================
            DamagePipeline.RegisterHandler(DamagePhase.Mitigation, 100, ctx =>
            {
                // The IgnoresArmor and TrueDamage flags skip only the armor step; the resistance
                // loop below still runs for them.
                if (!ctx.Flags.HasFlag(DamageFlags.IgnoresArmor) && !ctx.Flags.HasFlag(DamageFlags.TrueDamage))
                {
                    var bluntArmorDefense = ctx.Defense.GetArmorForType(DamageType.Blunt);
                    var slashArmorDefense = ctx.Defense.GetArmorForType(DamageType.Slash);
                    var pierceArmorDefense = ctx.Defense.GetArmorForType(DamageType.Pierce);

                    // Physical armor efficiency is the target's base ArmorEfficiency plus the
                    // per-type stat; both are 0 when the target is not a character.
                    var baseArmorEff = ctx.Target != null ? CharacterStatManager.GetStat(ctx.Target, CharacterStatType.ArmorEfficiency) : 0f;
                    float bluntEfficiency = baseArmorEff + (ctx.Target != null ? CharacterStatManager.GetStat(ctx.Target, CharacterStatType.BluntArmorEfficiency) : 0f);
                    float slashEfficiency = baseArmorEff + (ctx.Target != null ? CharacterStatManager.GetStat(ctx.Target, CharacterStatType.SlashArmorEfficiency) : 0f);
                    float pierceEfficiency = baseArmorEff + (ctx.Target != null ? CharacterStatManager.GetStat(ctx.Target, CharacterStatType.PierceArmorEfficiency) : 0f);

                    if (bluntArmorDefense > 0f)
                        ctx.MitigateWithArmor(DamageType.Blunt, bluntArmorDefense, bluntEfficiency);
                    if (slashArmorDefense > 0f)
                        ctx.MitigateWithArmor(DamageType.Slash, slashArmorDefense, slashEfficiency);
                    if (pierceArmorDefense > 0f)
                        ctx.MitigateWithArmor(DamageType.Pierce, pierceArmorDefense, pierceEfficiency);

                    var fire = ctx.Defense.GetArmorForType(DamageType.Fire);
                    var frost = ctx.Defense.GetArmorForType(DamageType.Frost);
                    var lightning = ctx.Defense.GetArmorForType(DamageType.Lightning);
                    var poison = ctx.Defense.GetArmorForType(DamageType.Poison);
                    var spirit = ctx.Defense.GetArmorForType(DamageType.Spirit);

                    // Elemental, poison and spirit armor always mitigate with an efficiency of 0.
                    if (fire > 0f) ctx.MitigateWithArmor(DamageType.Fire, fire, 0f);
                    if (frost > 0f) ctx.MitigateWithArmor(DamageType.Frost, frost, 0f);
                    if (lightning > 0f) ctx.MitigateWithArmor(DamageType.Lightning, lightning, 0f);
                    if (poison > 0f) ctx.MitigateWithArmor(DamageType.Poison, poison, 0f);
                    if (spirit > 0f) ctx.MitigateWithArmor(DamageType.Spirit, spirit, 0f);
                }

                // Tracks the resistance of whichever type ends with the most damage; with no
                // damage left it stays at the neutral 1.
                var bestDamage = 0f;
                var bestResistance = 1f;

                foreach (DamageType type in Enum.GetValues(typeof(DamageType)))
                {
                    // TrueDamage is never resisted.
                    if (type == DamageType.TrueDamage) continue;
                    var resistance = ctx.Defense.GetResistanceForType(type);

                    if (ctx.Target != null || ctx.DestructibleTarget is Character)
                    {
                        // For character targets, chop and pickaxe are fully resisted unless the
                        // defense lists an explicit entry for them.
                        if (type == DamageType.Chop && !ctx.Defense.Resistances.ContainsKey(DamageType.Chop))
                            resistance = 0f;
                        else if (type == DamageType.Pickaxe && !ctx.Defense.Resistances.ContainsKey(DamageType.Pickaxe))
                            resistance = 0f;
                    }

                    if (ctx.Target != null)
                    {
                        // The target's per-type resistance stat and its physical or elemental
                        // group stat multiply the base resistance.
                        var resStat = CharacterStatManager.GetResistanceStat(type);
                        if (resStat.HasValue)
                            resistance *= CharacterStatManager.GetStat(ctx.Target, resStat.Value);
                        if (type.IsPhysical()) resistance *= CharacterStatManager.GetStat(ctx.Target, CharacterStatType.ResistancePhysical);
                        else if (type.IsElemental()) resistance *= CharacterStatManager.GetStat(ctx.Target, CharacterStatType.ResistanceElemental);
                    }

                    // Only apply resistances that differ from neutral.
                    if (Mathf.Abs(resistance - 1f) > 0.001f)
                    {
                        ctx.ApplyResistance(type, resistance);
                    }

                    var finalDam = ctx.GetDamage(type);
                    // The strict comparison keeps the earlier type on a tie.
                    if (finalDam > bestDamage)
                    {
                        bestDamage = finalDam;
                        bestResistance = resistance;
                    }
                }

                // Converts the dominant type's resistance into the game's modifier form and
                // publishes it through DamagePipeline.CurrentSignificantModifier.
                DamagePipeline.CurrentSignificantModifier = Defense.EntityDefenseRegistry.ToVanillaModifier(bestResistance);
                ctx.FlushMitigationTrace();

                if (ctx.Target != null && !ctx.IsPreview && !ctx.IsCancelled)
                {
                    // Status-effect damage absorption runs after all armor and resistance, so it
                    // sees the fully mitigated damage.
                    VikingLib.StatusEffects.StatusEffectRegistry.AbsorbDamage(ctx);
                }
            });

            // ==========================================
            // PHASE 7: Post-Hit Procs
            // ==========================================
            DamagePipeline.RegisterHandler(DamagePhase.PostHitProcs, 100, ctx =>
            {
                // Post-hit procs run only for live hits with a known attacker.
                if (ctx.IsPreview || ctx.Attacker == null) return;

                if (ctx.IsKillingBlow)
                {
                    var onKillHp = CharacterStatManager.GetStat(ctx.Attacker, CharacterStatType.HealthOnKill);
                    var onKillStam = CharacterStatManager.GetStat(ctx.Attacker, CharacterStatType.StaminaOnKill);
                    var onKillEitr = CharacterStatManager.GetStat(ctx.Attacker, CharacterStatType.EitrOnKill);
                    // Kill restores share one Kill cooldown on the attacker, so rapid kills within
                    // one second restore only once.
                    if (onKillHp > 0f || onKillStam > 0f || onKillEitr > 0f)
                    {
                        if (TryConsumeResourceTrigger(ctx.Attacker, ResourceTrigger.Kill))
                        {
                            if (onKillHp > 0f)
                            {
                                ctx.Attacker.Heal(onKillHp, true);
                                ctx.Trace?.RecordStep(DamagePhase.PostHitProcs, "Health On Kill", $"Restored +{onKillHp:F1} HP on kill", onKillHp, "");
                            }
                            if (onKillStam > 0f)
                            {
                                RestoreAttackerResource(ctx, onKillStam, "Stamina On Kill", true);
                            }
                            if (onKillEitr > 0f)
                            {
                                RestoreAttackerResource(ctx, onKillEitr, "Eitr On Kill", false);
                            }
                        }
                    }
                }

                // A killing blow that also staggers grants only the kill restores, never the
                // stagger ones.
                if (ctx.CausedStagger && !ctx.IsKillingBlow)
                {
                    var onStaggerHp = CharacterStatManager.GetStat(ctx.Attacker, CharacterStatType.HealthOnCauseStagger);
                    var onStaggerStam = CharacterStatManager.GetStat(ctx.Attacker, CharacterStatType.StaminaOnCauseStagger);
                    var onStaggerEitr = CharacterStatManager.GetStat(ctx.Attacker, CharacterStatType.EitrOnCauseStagger);
                    if (onStaggerHp > 0f || onStaggerStam > 0f || onStaggerEitr > 0f)
                    {
                        if (TryConsumeResourceTrigger(ctx.Attacker, ResourceTrigger.CauseStagger))
                        {
                            if (onStaggerHp > 0f)
                            {
                                ctx.Attacker.Heal(onStaggerHp, true);
                                ctx.Trace?.RecordStep(DamagePhase.PostHitProcs, "Health On Cause Stagger", $"Restored +{onStaggerHp:F1} HP on cause stagger", onStaggerHp, "");
                            }
                            if (onStaggerStam > 0f)
                            {
                                RestoreAttackerResource(ctx, onStaggerStam, "Stamina On Cause Stagger", true);
                            }
                            if (onStaggerEitr > 0f)
                            {
                                RestoreAttackerResource(ctx, onStaggerEitr, "Eitr On Cause Stagger", false);
                            }
                        }
                    }
                }

                // Per-delivery charge consumption
                if (ctx.Flags.HasFlag(DamageFlags.Melee))
                {
                    VikingLib.StatusEffects.StatusEffectRegistry.ConsumeCharges(ctx.Attacker,
                        VikingLib.StatusEffects.ChargeConsumeTrigger.MeleeHitDelivered, 1);
                }
                if (ctx.Flags.HasFlag(DamageFlags.Ranged))
                {
                    VikingLib.StatusEffects.StatusEffectRegistry.ConsumeCharges(ctx.Attacker,
                        VikingLib.StatusEffects.ChargeConsumeTrigger.RangedHitDelivered, 1);
                }
                VikingLib.StatusEffects.StatusEffectRegistry.ConsumeCharges(ctx.Attacker,
                    VikingLib.StatusEffects.ChargeConsumeTrigger.AnyHitDelivered, 1);

                // On-hit effects
                ApplySlashBleed(ctx);
                ApplyStepOnHitStatusEffect(ctx);
            });
        }

        /// <summary>
        /// Applies the attack step's custom on-hit status effect.
        /// </summary>
        public static void ApplyStepOnHitStatusEffect(DamageContext ctx)
        {
            // Only live, uncancelled, non-lethal hits with a target can apply a step effect.
            if (ctx == null || ctx.Target == null || ctx.IsPreview || ctx.IsCancelled || ctx.IsKillingBlow)
                return;

            // Only hits recorded by WeaponAttackRegistry with a profile carry step effects; an
            // empty effect name means the step has none.
            if (WeaponAttackRegistry.TryGetHitAttack(ctx.Hit, out var hitInfo))
            {
                if (hitInfo.Profile != null)
                {
                    var modifiers = hitInfo.Profile.GetStep(hitInfo.StepKey);
                    if (!string.IsNullOrEmpty(modifiers.OnHitStatusEffect))
                    {
                        var applied = VikingLib.StatusEffects.StatusEffectRegistry.ApplySlice(
                            ctx.Target,
                            modifiers.OnHitStatusEffect,
                            modifiers.StatusEffectValue,
                            modifiers.StatusEffectDuration,
                            ctx.Attacker);
                        // The trace step is recorded only when ApplySlice returns an applied
                        // effect.
                        if (applied != null)
                        {
                            ctx.Trace?.RecordStep(DamagePhase.PostHitProcs, "Attack Step Status Effect", $"Applied {modifiers.OnHitStatusEffect} (val: {modifiers.StatusEffectValue:F1}) for {modifiers.StatusEffectDuration:F1}s", modifiers.StatusEffectValue, "");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies Pierce Precision:
        /// scales Pierce damage of player melee hits by a configurable multiplier.
        /// </summary>
        public static void ApplyPiercePrecision(DamageContext ctx)
        {
            // Needs both the stagger overhaul and the pierce precision toggle to be on.
            if (ctx == null || !ModConfig.StaggerOverhaulEnabled.Value || !ModConfig.EnablePiercePrecision.Value)
                return;

            if (ctx.Attacker == null || !ctx.Attacker.IsPlayer())
                return;

            if (ctx.Hit != null)
            {
                // Only player melee hits qualify: ranged hits, bow or crossbow skills and recorded
                // hits from a bow item are all excluded.
                if (ctx.Hit.m_ranged || ctx.Hit.m_skill == Skills.SkillType.Bows || ctx.Hit.m_skill == Skills.SkillType.Crossbows)
                    return;

                if (WeaponAttackRegistry.TryGetHitAttack(ctx.Hit, out var hitInfo) && hitInfo.Weapon != null)
                {
                    if (hitInfo.Weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                        return;
                }
            }

            float currentPierce = ctx.GetDamage(DamageType.Pierce);
            if (currentPierce > 0.001f)
            {
                // The multiplier is aimed at the Pierce type alone; a configured value of 1.25
                // records Pierce Precision (1.25x), and a value within 0.001 of 1 adds nothing.
                float precisionMult = ModConfig.PiercePrecisionMultiplier.Value;
                if (Mathf.Abs(precisionMult - 1f) > 0.001f)
                {
                    ctx.AddMultiplier(precisionMult, $"Pierce Precision ({precisionMult:F2}x)", DamageType.Pierce);
                }
            }
        }

        /// <summary>
        /// Applies Slash Bleed:
        /// a configurable percentage of post-mitigation slash damage
        /// is applied as a bleed over 10s.
        /// </summary>
        public static void ApplySlashBleed(DamageContext ctx)
        {
            // Needs both the stagger overhaul and the slash bleed toggle to be on.
            if (ctx == null || !ModConfig.StaggerOverhaulEnabled.Value || !ModConfig.EnableSlashBleed.Value)
                return;

            if (ctx.Target == null || ctx.IsPreview || ctx.IsCancelled || ctx.IsKillingBlow) return;

            if (ctx.Attacker == null || !ctx.Attacker.IsPlayer()) return;

            // Runs in PostHitProcs after mitigation, so the slash value here is already reduced by
            // armor, resistance and blocking.
            var currentSlash = ctx.GetDamage(DamageType.Slash);
            if (currentSlash > 0.01f)
            {
                // Bleed-immune entities never bleed.
                if (!Defense.EntityDefenseRegistry.CanBleed(ctx.Target)) return;

                // The bleed fraction is the configured percent plus the attacker's
                // SlashBleedPercent stat: 40 slash at 0.25 gives 10 bleed over 10 seconds.
                var bleedPercent = ModConfig.SlashBleedPercent.Value;
                if (ctx.Attacker != null)
                {
                    bleedPercent += CharacterStatManager.GetStat(ctx.Attacker, CharacterStatType.SlashBleedPercent);
                }
                if (bleedPercent <= 0.001f)
                {
                    return;
                }

                var bleedAmount = currentSlash * bleedPercent;
                var appliedEffect = StatusEffects.StatusEffectRegistry.ApplySlice(
                    ctx.Target,
                    "SE_Bleed",
                    bleedAmount,
                    10f,
                    ctx.Attacker);

                if (appliedEffect != null)
                {
                    ctx.Trace?.RecordStep(DamagePhase.PostHitProcs, "Slash Bleed Laceration", $"Applied {bleedAmount:F1} Bleed over 10s ({bleedPercent * 100f:F0}% of {currentSlash:F1} post-mitigation slash, {ModConfig.BleedRefreshMode.Value})", bleedAmount, "");
                }
            }
        }

        /// <summary>
        /// Restores attacker Stamina or Eitr for kill/cause-stagger triggers. Player-only
        /// (creatures don't have stamina/eitr resources in the same shape).
        /// </summary>
        private static void RestoreAttackerResource(DamageContext ctx, float amount, string label, bool stamina)
        {
            // Only a positive amount going to a locally owned player attacker is restored; health
            // restores are handled by the callers, not here.
            if (amount <= 0f) return;
            if (!(ctx.Attacker is Player p)) return;
            if (!p.IsOwner()) return;
            if (stamina) p.AddStamina(amount);
            else p.AddEitr(amount);
            ctx.Trace?.RecordStep(DamagePhase.PostHitProcs, label,
                $"Restored +{amount:F1} {(stamina ? "stamina" : "eitr")}", amount, "");
        }

        /// <summary>
        /// Restores defender Stamina or Eitr for the damage-taken trigger. Player-only.
        /// </summary>
        private static void RestoreDefenderResource(DamageContext ctx, float amount, string label, bool stamina)
        {
            // The defender version mirrors the attacker one but records its trace step under
            // TargetDefenses.
            if (amount <= 0f) return;
            if (!(ctx.Target is Player p)) return;
            if (!p.IsOwner()) return;
            if (stamina) p.AddStamina(amount);
            else p.AddEitr(amount);
            ctx.Trace?.RecordStep(DamagePhase.TargetDefenses, label,
                $"Restored +{amount:F1} {(stamina ? "stamina" : "eitr")}", amount, "");
        }

        /// <summary>
        /// Returns early when the attacker has no modifiers for the stat. Otherwise it adds flat,
        /// then increased, then multiplier entries from the trace, each tuple carrying its label
        /// first and its value second. A null damage type is passed through unchanged.
        /// </summary>
        private static void ApplyStatTraceToContext(DamageContext ctx, CharacterStatType statType, DamageType? targetDamageType = null)
        {
            if (ctx.Attacker == null) return;

            var trace = CharacterStatManager.GetTrace(ctx.Attacker, statType);
            if (trace.FlatModifiers.Count == 0 && trace.IncreasedModifiers.Count == 0 && trace.Multipliers.Count == 0)
                return;

            foreach (var mod in trace.FlatModifiers)
            {
                ctx.AddFlat(mod.Item2, mod.Item1, targetDamageType);
            }

            foreach (var mod in trace.IncreasedModifiers)
            {
                ctx.AddIncreasedPercent(mod.Item2, mod.Item1, targetDamageType);
            }

            foreach (var mult in trace.Multipliers)
            {
                ctx.AddMultiplier(mult.Item2, mult.Item1, targetDamageType);
            }
        }

        /// <summary>
        /// A target counts as afflicted when it is staggering or carries any of the seven status
        /// effects named below.
        /// </summary>
        private static bool IsAfflicted(Character target)
        {
            if (target == null) return false;
            if (target.IsStaggering()) return true;

            var seman = target.GetSEMan();
            if (seman == null) return false;

            if (seman.HaveStatusEffect(SEMan.s_statusEffectBurning) ||
                seman.HaveStatusEffect(SEMan.s_statusEffectPoison) ||
                seman.HaveStatusEffect(SEMan.s_statusEffectFrost) ||
                seman.HaveStatusEffect(SEMan.s_statusEffectLightning) ||
                seman.HaveStatusEffect(SEMan.s_statusEffectSpirit) ||
                seman.HaveStatusEffect(SEMan.s_statusEffectTared) ||
                seman.HaveStatusEffect(SEMan.s_statusEffectFreezing))
            {
                return true;
            }

            // Failing those, any stats effect that slows movement or lowers health or stamina
            // regeneration also counts.
            var effects = seman.GetStatusEffects();
            if (effects != null)
            {
                foreach (var effect in effects)
                {
                    if (effect is SE_Stats se)
                    {
                        if (se.m_speedModifier < 0f || se.m_healthRegenMultiplier < 1f || se.m_staminaRegenMultiplier < 1f)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
