/*
 * Keeps a list of stat modifiers for each character and turns a base value plus those modifiers
 * into a final stat value. Modifiers are checked before they are stored, either against per-stat
 * tier rules (SupportsFlat, SupportsAdditive, SupportsMultiplier) or against a registered custom
 * token. The lists are keyed weakly on the Character, so each list disappears with its character.
 * Every read and write of a list happens under one shared lock. GetStat pairs GetBaseValue with
 * Evaluate, which adds up flat and additive-percent modifiers and multiplies the compounding ones.
 * The remaining helpers feed those results into jump, spread, stealth, action cost, drop count and
 * crit calculations.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.SkillSystem;
using SkillType = Skills.SkillType;

namespace VikingLib.Stats
{
    public static class CharacterStatManager
    {
        /// <summary>
        /// Each Character maps to its own modifier list. ConditionalWeakTable holds the key weakly,
        /// so a character that is no longer referenced elsewhere is collected together with its
        /// list, and no cleanup call is needed. The lists are plain List instances and are not
        /// thread-safe by themselves, so every access goes through _lock.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, List<StatModifier>> _characterModifiers = new ConditionalWeakTable<Character, List<StatModifier>>();
        /// <summary>
        /// One lock is shared by all characters. Every method that reads or changes a list takes
        /// it, the Evaluate loops included, so an add or removal on one thread never interleaves
        /// with an evaluation on another.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Forwards to VanillaSkillIntegration.EnableLocomotionStaminaScaling and reports only that
        /// one channel.
        /// </summary>
        [Obsolete("Use VanillaSkillIntegration channels directly.")]
        public static bool EnableVanillaSkillModifiers => VanillaSkillIntegration.EnableLocomotionStaminaScaling;

        /// <summary>
        /// Returns true if the specified stat supports Tier 1 (Flat) modifications.
        /// </summary>
        public static bool SupportsFlat(CharacterStatType statType)
        {
            // Stats not listed fall to the default branch and refuse flat modifiers.
            // IsModifierValid rejects flat modifiers for them when they are added, and Evaluate
            // also skips flat entries for them.
            switch (statType)
            {
                case CharacterStatType.MaxHealth:
                case CharacterStatType.MaxStamina:
                case CharacterStatType.MaxEitr:
                case CharacterStatType.MaxCarryWeight:
                case CharacterStatType.HealthRegen:
                case CharacterStatType.StaminaRegen:
                case CharacterStatType.EitrRegen:
                case CharacterStatType.HealthRegenDelay:
                case CharacterStatType.StaminaRegenDelay:
                case CharacterStatType.JumpHeight:
                case CharacterStatType.WalkSpeed:
                case CharacterStatType.CrouchSpeed:
                case CharacterStatType.SwimSpeed:
                case CharacterStatType.BodyArmor:
                case CharacterStatType.ParryWindow:
                case CharacterStatType.CriticalStrikeChance:
                case CharacterStatType.HealthOnKill:
                case CharacterStatType.StaminaOnKill:
                case CharacterStatType.EitrOnKill:
                case CharacterStatType.HealthOnDamageTaken:
                case CharacterStatType.StaminaOnDamageTaken:
                case CharacterStatType.EitrOnDamageTaken:
                case CharacterStatType.HealthOnCauseStagger:
                case CharacterStatType.StaminaOnCauseStagger:
                case CharacterStatType.EitrOnCauseStagger:

                // Percentage-point adjustments
                case CharacterStatType.PiercingArmorPercent:
                case CharacterStatType.SlashingArmorPercent:
                case CharacterStatType.BluntArmorPercent:
                case CharacterStatType.BleedArmorPercent:
                case CharacterStatType.SlashBleedPercent:
                case CharacterStatType.StunChance:
                case CharacterStatType.StunDuration:
                case CharacterStatType.FireDamageMaxHealthPercent:
                case CharacterStatType.PoisonDamageMaxHealthPercent:
                    // Both groups fall through to this single return, so adding a stat to either
                    // group makes it accept flat modifiers.
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true if the specified stat supports Tier 2 (Additive Percentage increase).
        /// </summary>
        public static bool SupportsAdditive(CharacterStatType statType)
        {
            // The sense is inverted: the stats named here are refused and every other stat accepts
            // additive percentages, so a new enum member accepts them unless it is added to this
            // list. BodyArmor is stacked onto the same false branch as the resistances.
            switch (statType)
            {
                case CharacterStatType.BodyArmor:

                // Resistances only permit compounding multipliers
                case CharacterStatType.ResistancePhysical:
                case CharacterStatType.ResistanceElemental:
                case CharacterStatType.ResistanceSlashing:
                case CharacterStatType.ResistanceBlunt:
                case CharacterStatType.ResistancePiercing:
                case CharacterStatType.ResistanceFire:
                case CharacterStatType.ResistanceFrost:
                case CharacterStatType.ResistanceLightning:
                case CharacterStatType.ResistancePoison:
                case CharacterStatType.ResistanceSpirit:
                case CharacterStatType.ResistanceChop:
                case CharacterStatType.ResistancePickaxe:
                case CharacterStatType.ResistanceBleed:
                case CharacterStatType.ResistanceFall:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Returns true if the specified stat supports Tier 3 (Compounding Multiplier).
        /// </summary>
        public static bool SupportsMultiplier(CharacterStatType statType)
        {
            // Every stat except BodyArmor accepts multipliers. Combined with SupportsAdditive,
            // this leaves BodyArmor as flat-only.
            switch (statType)
            {
                case CharacterStatType.BodyArmor:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Adds a stat modifier to a character.
        /// </summary>
        public static void AddModifier(Character character, StatModifier modifier)
        {
            // A null character or null modifier is ignored silently, and nothing is logged.
            if (character == null || modifier == null)
            {
                return;
            }

            // A rejected modifier is dropped after IsModifierValid logs the reason. The method
            // returns nothing, so the caller cannot tell that it happened.
            if (!IsModifierValid(modifier))
            {
                return;
            }

            lock (_lock)
            {
                // GetOrCreateValue builds an empty list on the first add for a character. There is
                // no duplicate check: adding the same instance twice stores it twice, and it
                // counts twice in Evaluate.
                var list = _characterModifiers.GetOrCreateValue(character);
                list.Add(modifier);
            }
        }

        /// <summary>
        /// Verifies that a stat modifier is mathematically and semantically safe.
        /// Guards against dangerous mutations (e.g. Flat addition to a Multiplier stat).
        /// </summary>
        private static bool IsModifierValid(StatModifier modifier)
        {
            // === INTERCEPT DYNAMIC CUSTOM STATS ===
            if (modifier.IsCustom)
            {
                // An unregistered key, or a registered entry whose token is null, skips every
                // check, and the modifier is accepted.
                if (StatRegistry.TryGet(modifier.CustomStatKey, out var token))
                {
                    if (token != null)
                    {
                        // Each tier is checked against its own Permits flag. A tier other than
                        // these three passes without a check.
                        if (modifier.Tier == ModifierTier.Flat && !token.PermitsFlat)
                        {
                            VikingLibPlugin.Log.LogError($"[VikingLib] Invalid Modifier Rejected! Custom stat '{modifier.CustomStatKey}' does not permit Tier 1 (Flat) modifiers from source '{modifier.Source}'.");
                            return false;
                        }
                        if (modifier.Tier == ModifierTier.IncreasedPercent && !token.PermitsAdditive)
                        {
                            VikingLibPlugin.Log.LogError($"[VikingLib] Invalid Modifier Rejected! Custom stat '{modifier.CustomStatKey}' does not permit Tier 2 (Additive Percentage) modifiers from source '{modifier.Source}'.");
                            return false;
                        }
                        if (modifier.Tier == ModifierTier.Multiplier && !token.PermitsMultiplier)
                        {
                            VikingLibPlugin.Log.LogError($"[VikingLib] Invalid Modifier Rejected! Custom stat '{modifier.CustomStatKey}' does not permit Tier 3 (Compounding Multiplier) modifiers from source '{modifier.Source}'.");
                            return false;
                        }
                    }
                }
                return true;
            }

            // === NORMAL STATTYPE LOGIC ===
            if (modifier.Tier == ModifierTier.Flat && !SupportsFlat(modifier.StatType))
            {
                // Built-in stats are checked against the three Supports tables. The first tier
                // that fails logs a message and rejects the modifier, so at most one error is
                // logged per modifier.
                VikingLibPlugin.Log.LogError($"[VikingLib] Invalid Modifier Rejected! Stat '{modifier.StatType}' does not support " +
                    $"Tier 1 (Flat) modifiers from source '{modifier.Source}' (+{modifier.Value}). " +
                    $"Use Tier 2 (IncreasedPercent) or Tier 3 (Multiplier)!");
                return false;
            }
            
            if (modifier.Tier == ModifierTier.IncreasedPercent && !SupportsAdditive(modifier.StatType))
            {
                // The hint depends on the stat. Only BodyArmor and the resistances fail
                // SupportsAdditive, so the message either points to ArmorEfficiency or tells the
                // caller to use multipliers.
                VikingLibPlugin.Log.LogError($"[VikingLib] Invalid Modifier Rejected! Stat '{modifier.StatType}' does not permit " +
                    $"Tier 2 (Additive Percentage) modifiers. Source: '{modifier.Source}' ({modifier.Value}). " +
                    (modifier.StatType == CharacterStatType.BodyArmor
                        ? "BodyArmor is flat-only; use ArmorEfficiency to scale armor effectiveness!"
                        : "Resistances only permit Tier 3 (Compounding Multipliers)."));
                return false;
            }

            if (modifier.Tier == ModifierTier.Multiplier && !SupportsMultiplier(modifier.StatType))
            {
                // Only BodyArmor can reach this branch, because SupportsMultiplier refuses no
                // other stat, so the message names armor directly.
                VikingLibPlugin.Log.LogError($"[VikingLib] Invalid Modifier Rejected! Stat '{modifier.StatType}' is flat-only and does not permit " +
                    $"Tier 3 (Compounding Multipliers). Source: '{modifier.Source}' ({modifier.Value}x). " +
                    $"Use ArmorEfficiency to scale armor effectiveness!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes all prior modifiers owned by this owner and adds a new list of modifiers.
        /// Useful for recomputing gear sets safely.
        /// </summary>
        public static int ReplaceModifiersByOwner(Character character, object owner, IEnumerable<StatModifier> newModifiers)
        {
            // A null owner returns 0 and leaves the list untouched. Matching on null would
            // otherwise remove every modifier that has no owner.
            if (character == null || owner == null)
            {
                return 0;
            }

            // Validation runs outside the lock and before anything is removed. Null or invalid
            // entries are dropped (invalid ones are logged), and the valid remainder still
            // replaces the old set.
            var sanitized = new List<StatModifier>();
            if (newModifiers != null)
            {
                foreach (var m in newModifiers)
                {
                    if (m != null && IsModifierValid(m))
                    {
                        sanitized.Add(m);
                    }
                }
            }

            lock (_lock)
            {
                var list = _characterModifiers.GetOrCreateValue(character);
                // Removal and insertion happen inside one lock, so no evaluation sees the owner's
                // modifiers partly missing. An owner matches by reference or by Equals. The return
                // value counts removed entries, not added ones: replacing 3 old modifiers with 5
                // new ones returns 3.
                int removed = list.RemoveAll(m => m.Owner == owner || Equals(m.Owner, owner));
                list.AddRange(sanitized);
                return removed;
            }
        }

        /// <summary>
        /// Fluent helper to add a flat modifier.
        /// </summary>
        public static void AddFlat(Character character, PhysicalStat stat, float amount, string source, Func<Character, bool> condition = null, object owner = null)
        {
            // Goes through AddModifier, so the same null and tier checks apply, and an invalid
            // modifier is dropped with a log line.
            AddModifier(character, StatModifier.Flat(stat, amount, source, condition, owner));
        }

        /// <summary>
        /// Fluent helper to add an increased percentage modifier.
        /// </summary>
        public static void AddIncreased(Character character, StatToken stat, float percent, string source, Func<Character, bool> condition = null, object owner = null)
        {
            // Also goes through AddModifier, so an additive percentage aimed at BodyArmor or a
            // resistance is rejected and logged.
            AddModifier(character, StatModifier.Increased(stat, percent, source, condition, owner));
        }

        /// <summary>
        /// Fluent helper to add a compounding multiplier.
        /// </summary>
        public static void AddMultiplier(Character character, BaseStatToken stat, float multiplier, string source, Func<Character, bool> condition = null, object owner = null)
        {
            // Also goes through AddModifier, so a multiplier aimed at BodyArmor is rejected and
            // logged.
            AddModifier(character, StatModifier.Multiplier(stat, multiplier, source, condition, owner));
        }

        /// <summary>
        /// Removes a stat modifier from a character.
        /// </summary>
        public static bool RemoveModifier(Character character, StatModifier modifier)
        {
            if (character == null || modifier == null)
            {
                return false;
            }

            lock (_lock)
            {
                if (_characterModifiers.TryGetValue(character, out var list))
                {
                    // List.Remove drops only the first matching entry, so an instance that was
                    // added twice needs two calls to remove it completely.
                    return list.Remove(modifier);
                }
            }

            return false;
        }

        /// <summary>
        /// Removes all modifiers associated with a certain owner reference.
        /// </summary>
        public static int RemoveModifiersByOwner(Character character, object owner)
        {
            if (character == null || owner == null)
            {
                // A null owner returns 0 here for the same reason as in ReplaceModifiersByOwner.
                return 0;
            }

            lock (_lock)
            {
                if (_characterModifiers.TryGetValue(character, out var list))
                {
                    // Owners match by reference or by Equals. The character's list stays in the
                    // table even when it ends up empty.
                    return list.RemoveAll(m => m.Owner == owner || Equals(m.Owner, owner));
                }
            }

            return 0;
        }

        /// <summary>
        /// Removes all modifiers from a specific source.
        /// </summary>
        public static int RemoveModifiersFromSource(Character character, string source, CharacterStatType? statType = null)
        {
            // A null or empty source removes nothing and returns 0.
            if (character == null || string.IsNullOrEmpty(source))
            {
                return 0;
            }

            lock (_lock)
            {
                if (_characterModifiers.TryGetValue(character, out var list))
                {
                    // Sources match without regard to case. With statType null, every modifier
                    // from that source is removed whatever it targets, custom-key modifiers
                    // included. With a value, only modifiers whose StatType equals it are removed.
                    return list.RemoveAll(m => m.Source.Equals(source, StringComparison.OrdinalIgnoreCase) &&
                                               (!statType.HasValue || m.StatType == statType.Value));
                }
            }

            return 0;
        }

        /// <summary>
        /// Removes all modifiers from a specific source that target a custom stat key.
        /// </summary>
        public static int RemoveModifiersFromSource(Character character, string source, string customKey)
        {
            if (character == null || string.IsNullOrEmpty(source) || string.IsNullOrEmpty(customKey))
            {
                return 0;
            }

            lock (_lock)
            {
                if (_characterModifiers.TryGetValue(character, out var list))
                {
                    // A modifier is removed only when all three conditions hold: same source,
                    // IsCustom, and a key that is equal ignoring case. Modifiers for built-in
                    // stats from the same source stay.
                    return list.RemoveAll(m => m.Source.Equals(source, StringComparison.OrdinalIgnoreCase) &&
                                               m.IsCustom &&
                                               string.Equals(m.CustomStatKey, customKey, StringComparison.OrdinalIgnoreCase));
                }
            }

            return 0;
        }

        /// <summary>
        /// Gets all modifiers currently applied to a character for a specific stat.
        /// </summary>
        public static List<StatModifier> GetModifiers(Character character, CharacterStatType statType)
        {
            // Always returns a new list, which is empty for a null or unknown character. Callers
            // may change it without affecting the stored list, but the modifier objects themselves
            // are shared.
            var result = new List<StatModifier>();
            if (character == null)
            {
                return result;
            }

            lock (_lock)
            {
                if (_characterModifiers.TryGetValue(character, out var list))
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        var mod = list[i];
                        // The filter is StatType only. Conditions are not evaluated and every tier
                        // is included, so the result can contain modifiers that Evaluate would
                        // skip.
                        if (mod.StatType == statType)
                        {
                            result.Add(mod);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Evaluates a stat, returning both value and calculation trace using fixed stacking rules.
        /// </summary>
        public static float Evaluate(Character character, CharacterStatType statType, float baseValue, out StatTrace trace)
        {
            // The trace is filled as each modifier is accepted, so it lists exactly the modifiers
            // that counted.
            trace = new StatTrace
            {
                StatType = statType,
                BaseValue = baseValue
            };

            float flatSum = 0f;
            float increasedSum = 0f;
            // The sums start at 0 and the product at 1. These neutral values leave the base value
            // unchanged when no modifier applies.
            float multiplierProduct = 1f;

            // A null character falls through with the neutral sums, so the result is baseValue, or
            // 0 for efficiency stats.
            if (character != null)
            {
                lock (_lock)
                {
                    if (_characterModifiers.TryGetValue(character, out var list))
                    {
                        for (int i = 0; i < list.Count; i++)
                        {
                            var mod = list[i];
                            if (mod.StatType == statType)
                            {
                                // Food effectiveness stats only accept additive percentage modifiers.
                                bool isFoodEffectiveness = statType == CharacterStatType.FoodHealthEffectiveness ||
                                                           statType == CharacterStatType.FoodHealthRegenEffectiveness ||
                                                           statType == CharacterStatType.FoodStaminaEffectiveness ||
                                                           statType == CharacterStatType.FoodEitrEffectiveness;
                                // For these four stats, flat and multiplier entries are ignored
                                // even though the Supports tables would accept them. With their
                                // base of 1, an additive +0.25 gives 1.25.
                                if (isFoodEffectiveness && mod.Tier != ModifierTier.IncreasedPercent)
                                {
                                    continue;
                                }

                                // Conditions run on every evaluation while _lock is held. Monitor
                                // locks are reentrant, so a condition that calls GetStat on the
                                // same thread does not deadlock. Any other thread that touches
                                // this manager waits until the condition returns.
                                if (mod.Condition != null && !mod.Condition(character))
                                {
                                    continue;
                                }

                                switch (mod.Tier)
                                {
                                    case ModifierTier.Flat:
                                        // Flat and additive tiers are checked against the stat
                                        // again here; multipliers are not. Only AddModifier and
                                        // ReplaceModifiersByOwner fill the lists, and both already
                                        // reject multipliers for BodyArmor.
                                        if (!SupportsFlat(statType))
                                        {
                                            continue;
                                        }
                                        flatSum += mod.Value;
                                        trace.FlatModifiers.Add((mod.Source, mod.Value));
                                        break;
                                    case ModifierTier.IncreasedPercent:
                                        if (!SupportsAdditive(statType))
                                        {
                                            continue;
                                        }
                                        increasedSum += mod.Value;
                                        trace.IncreasedModifiers.Add((mod.Source, mod.Value));
                                        break;
                                    case ModifierTier.Multiplier:
                                        multiplierProduct *= mod.Value;
                                        trace.Multipliers.Add((mod.Source, mod.Value));
                                        break;
                                }
                            }
                        }
                    }
                }
            }

            // The totals are recorded even when nothing matched, so a trace always carries at
            // least the neutral 0, 0 and 1.
            trace.FlatSum = flatSum;
            trace.IncreasedSum = increasedSum;
            trace.MultiplierProduct = multiplierProduct;

            float finalValue;
            // Efficiency stats ignore baseValue completely: all tiers act on an implicit 1, and
            // that 1 is subtracted at the end. For example, flat 0.1, additive 0.2 and multiplier
            // 1.5 give (1 + 0.1 + 0.2) * 1.5 - 1 = 0.95. No clamp applies, so an additive total of
            // -3 yields -3.
            if (IsEfficiencyStat(statType))
            {
                finalValue = (1f + flatSum + increasedSum) * multiplierProduct - 1f;
            }
            else
            {
                // Regular stats apply flat modifiers first, then the summed percentage, then the
                // product. For example, base 100, flat +20, additive +0.5 and -0.2, and
                // multipliers 1.1 and 2 give 120 * 1.3 * 2.2 = 343.2.
                float afterFlat = baseValue + flatSum;
                // The percentage factor is clamped at 0, so an additive total below -100% zeroes
                // the stat instead of flipping its sign. A negative flat sum or multiplier can
                // still make the result negative.
                float increaseFactor = Mathf.Max(0f, 1f + increasedSum);
                finalValue = afterFlat * increaseFactor * multiplierProduct;
            }

            trace.FinalValue = finalValue;
            return finalValue;
        }

        /// <summary>
        /// Convenience overload for stat evaluation without diagnostic traces.
        /// </summary>
        public static float Evaluate(Character character, CharacterStatType statType, float baseValue)
        {
            return Evaluate(character, statType, baseValue, out _);
        }

        /// <summary>
        /// Evaluates a stat using its natural base value if defined in the manager, or a fallback.
        /// </summary>
        public static float Evaluate(Character character, CharacterStatType statType)
        {
            // Unlike the other overloads, this one takes its base from GetBaseValue rather than
            // from the caller.
            return GetStat(character, statType);
        }

        /// <summary>
        /// Gets the calculated stat for a character.
        /// </summary>
        public static float GetStat(Character character, CharacterStatType statType)
        {
            // GetBaseValue returns 0 for a null character, and Evaluate then finds no modifiers,
            // so a null character gets 0.
            float baseValue = GetBaseValue(character, statType);
            return Evaluate(character, statType, baseValue);
        }

        /// <summary>
        /// Returns a calculation trace showing how a stat is derived.
        /// </summary>
        public static StatTrace GetTrace(Character character, CharacterStatType statType)
        {
            // Uses the same base and evaluation as GetStat, but returns the trace and discards the
            // value.
            float baseValue = GetBaseValue(character, statType);
            Evaluate(character, statType, baseValue, out var trace);
            return trace;
        }

        /// <summary>
        /// Evaluates a dynamic custom stat modifier, returning calculation trace.
        /// </summary>
        public static float Evaluate(Character character, string customKey, float baseValue, out StatTrace trace)
        {
            // StatType is set to -1 cast to the enum, so the trace names no built-in stat; the key
            // identifies it instead.
            trace = new StatTrace
            {
                StatType = (CharacterStatType)(-1),
                CustomStatKey = customKey,
                BaseValue = baseValue
            };

            float flatSum = 0f;
            float increasedSum = 0f;
            float multiplierProduct = 1f;

            // A null or empty key counts no modifiers, so the result is baseValue.
            if (character != null && !string.IsNullOrEmpty(customKey))
            {
                lock (_lock)
                {
                    if (_characterModifiers.TryGetValue(character, out var list))
                    {
                        for (int i = 0; i < list.Count; i++)
                        {
                            var mod = list[i];
                            // The key match ignores case, so two keys that differ only in letter
                            // case address the same custom stat.
                            if (mod.IsCustom && string.Equals(mod.CustomStatKey, customKey, StringComparison.OrdinalIgnoreCase))
                            {
                                if (mod.Condition != null && !mod.Condition(character))
                                {
                                    continue;
                                }

                                // There are no tier checks here. Custom modifiers are checked only
                                // once, when IsModifierValid compares them with the registered
                                // token at add time.
                                switch (mod.Tier)
                                {
                                    case ModifierTier.Flat:
                                        flatSum += mod.Value;
                                        trace.FlatModifiers.Add((mod.Source, mod.Value));
                                        break;
                                    case ModifierTier.IncreasedPercent:
                                        increasedSum += mod.Value;
                                        trace.IncreasedModifiers.Add((mod.Source, mod.Value));
                                        break;
                                    case ModifierTier.Multiplier:
                                        multiplierProduct *= mod.Value;
                                        trace.Multipliers.Add((mod.Source, mod.Value));
                                        break;
                                }
                            }
                        }
                    }
                }
            }

            trace.FlatSum = flatSum;
            trace.IncreasedSum = increasedSum;
            trace.MultiplierProduct = multiplierProduct;

            // Custom stats always use the regular form (base, then flat, then percentage, then
            // multiplier), never the efficiency form. For example, base 10 with +5 flat and +0.5
            // additive gives 22.5.
            float afterFlat = baseValue + flatSum;
            float increaseFactor = Mathf.Max(0f, 1f + increasedSum);
            float finalValue = afterFlat * increaseFactor * multiplierProduct;

            trace.FinalValue = finalValue;
            return finalValue;
        }

        /// <summary>
        /// Convenience overload for custom stat evaluation without diagnostic traces.
        /// </summary>
        public static float Evaluate(Character character, string customKey, float baseValue)
        {
            return Evaluate(character, customKey, baseValue, out _);
        }

        /// <summary>
        /// Gets the calculated custom stat for a character. Resolves default value dynamically from StatRegistry.
        /// </summary>
        public static float GetStat(Character character, string customKey, float defaultValue = 0f)
        {
            // Priority 1: Lookup registered token default values to avoid call-site zero discrepancies
            if (StatRegistry.TryGet(customKey, out var token) && token != null)
            {
                // The registered default wins over the argument. The caller's defaultValue applies
                // only to unregistered keys or null tokens.
                defaultValue = token.DefaultValue;
            }

            return Evaluate(character, customKey, defaultValue);
        }

        /// <summary>
        /// Returns a calculation trace showing how a custom stat is derived.
        /// </summary>
        public static StatTrace GetTrace(Character character, string customKey, float defaultValue = 0f)
        {
            // Priority 1: Lookup registered token default values to avoid call-site zero discrepancies
            if (StatRegistry.TryGet(customKey, out var token) && token != null)
            {
                // The default is resolved the same way as in GetStat, so the trace's BaseValue
                // matches what GetStat evaluates.
                defaultValue = token.DefaultValue;
            }

            Evaluate(character, customKey, defaultValue, out var trace);
            return trace;
        }

        // --- High-speed Helpers for Native Call Sites ---

        /// <summary>
        /// Calculates the effective native vertical jump velocity with height scaling.
        /// </summary>
        public static float GetEffectiveJumpVelocity(Character character)
        {
            // A null character returns the same fixed 10 used below for a near-zero m_jumpForce,
            // without reading any modifier.
            if (character == null)
            {
                return 10f; // Vanilla default
            }

            // The jump-height stat is floored at 0.1, so the square root below never sees zero or
            // a negative value.
            float jumpHeightMultiplier = Mathf.Max(0.1f, GetStat(character, CharacterStatType.JumpHeight));
            float jumpForce = character.m_jumpForce;
            if (jumpForce <= 0.001f)
            {
                jumpForce = 10f;
            }

            // Jump height grows with the square of launch speed, so speed scales by the square
            // root of the height ratio against the 1.7 base that GetBaseValue gives JumpHeight.
            // Unmodified, the ratio is 1. Doubling to 3.4 gives 10 * sqrt(2) ≈ 14.14, and the 0.1
            // floor gives about 0.24 of the force.
            return jumpForce * Mathf.Sqrt(jumpHeightMultiplier / 1.7f);
        }

        /// <summary>
        /// Calculates the effective spread deviation multiplier.
        /// </summary>
        public static float GetEffectiveSpreadMultiplier(Character character)
        {
            if (character == null)
            {
                return 1f;
            }

            // Precision is floored at 0.01, so the multiplier is at most 100. Precision 2 halves
            // the spread, 0.5 doubles it, and the unmodified base of 1 leaves it at 1.
            float precision = Mathf.Max(0.01f, GetStat(character, CharacterStatType.ProjectilePrecision));
            return 1f / precision;
        }

        /// <summary>
        /// Calculates the effective awareness detection factor.
        /// </summary>
        public static float GetEffectiveStealthFactor(Player player)
        {
            if (player == null)
            {
                return 1f;
            }

            // Uses the same inverse form: Concealment 1.25 gives 0.8, and the 0.01 floor caps the
            // factor at 100.
            float stealth = Mathf.Max(0.01f, GetStat(player, CharacterStatType.Concealment));
            return 1f / stealth;
        }

        /// <summary>
        /// Chooses the efficiency branch in Evaluate, which ignores the base value, so a stat
        /// listed here loses whatever base GetBaseValue would give it.
        /// </summary>
        public static bool IsEfficiencyStat(CharacterStatType statType)
        {
            // This relies on the enum order: every member from SprintEfficiency through
            // BloodMagicEitrEfficiency counts as an efficiency. Inserting a new member inside that
            // range changes how it is evaluated. Durability, cart-weight and armor efficiencies
            // lie outside that range and are added here.
            return statType == CharacterStatType.RidingStaminaEfficiency ||
                   (statType >= CharacterStatType.SprintEfficiency && statType <= CharacterStatType.BloodMagicEitrEfficiency) ||
                   statType == CharacterStatType.ToolStaminaEfficiency ||
                   statType == CharacterStatType.DurabilityEfficiency || statType == CharacterStatType.CartWeightEfficiency ||
                   (statType >= CharacterStatType.ArmorEfficiency && statType <= CharacterStatType.PierceArmorEfficiency);
        }

        /// <summary>
        /// Maps a weapon skill type to its corresponding weapon efficiency stat.
        /// </summary>
        public static CharacterStatType? GetWeaponEfficiencyStat(SkillType skillType)
        {
            // Crossbows map to the reload stamina efficiency and BloodMagic to its health
            // efficiency. The first GetEffectiveWeaponAttackCost overload uses this mapping only
            // for stamina costs; the legacy overload uses it for any global stat. Unlisted skills
            // yield null.
            switch (skillType)
            {
                case SkillType.Swords: return CharacterStatType.SwordsEfficiency;
                case SkillType.Knives: return CharacterStatType.KnivesEfficiency;
                case SkillType.Clubs: return CharacterStatType.ClubsEfficiency;
                case SkillType.Polearms: return CharacterStatType.PolearmsEfficiency;
                case SkillType.Spears: return CharacterStatType.SpearsEfficiency;
                case SkillType.Axes: return CharacterStatType.AxesEfficiency;
                case SkillType.Bows: return CharacterStatType.BowsEfficiency;
                case SkillType.Crossbows: return CharacterStatType.CrossbowReloadStaminaEfficiency;
                case SkillType.Unarmed: return CharacterStatType.UnarmedEfficiency;
                case SkillType.ElementalMagic: return CharacterStatType.ElementalMagicEitrEfficiency;
                case SkillType.BloodMagic: return CharacterStatType.BloodMagicHealthEfficiency;
                default: return null;
            }
        }

        /// <summary>
        /// Maps a VikingLib damage type to its corresponding CharacterStatType.
        /// </summary>
        public static CharacterStatType? GetResistanceStat(VikingLib.Combat.DamageType type)
        {
            // Only the ten listed types map to a resistance, and any other value returns null.
            // There is no mapping here to the Bleed, Fall, Physical or Elemental resistances.
            switch (type)
            {
                case VikingLib.Combat.DamageType.Slash: return CharacterStatType.ResistanceSlashing;
                case VikingLib.Combat.DamageType.Blunt: return CharacterStatType.ResistanceBlunt;
                case VikingLib.Combat.DamageType.Pierce: return CharacterStatType.ResistancePiercing;
                case VikingLib.Combat.DamageType.Fire: return CharacterStatType.ResistanceFire;
                case VikingLib.Combat.DamageType.Frost: return CharacterStatType.ResistanceFrost;
                case VikingLib.Combat.DamageType.Lightning: return CharacterStatType.ResistanceLightning;
                case VikingLib.Combat.DamageType.Poison: return CharacterStatType.ResistancePoison;
                case VikingLib.Combat.DamageType.Spirit: return CharacterStatType.ResistanceSpirit;
                case VikingLib.Combat.DamageType.Chop: return CharacterStatType.ResistanceChop;
                case VikingLib.Combat.DamageType.Pickaxe: return CharacterStatType.ResistancePickaxe;
                default: return null;
            }
        }

        /// <summary>
        /// Maps a weapon skill type to its corresponding weapon damage stat.
        /// </summary>
        public static CharacterStatType? GetWeaponDamageStat(SkillType skillType)
        {
            // Unlisted skills yield null, so callers must handle a missing damage stat.
            switch (skillType)
            {
                case SkillType.Swords: return CharacterStatType.DamageSwords;
                case SkillType.Knives: return CharacterStatType.DamageKnives;
                case SkillType.Clubs: return CharacterStatType.DamageClubs;
                case SkillType.Polearms: return CharacterStatType.DamagePolearms;
                case SkillType.Spears: return CharacterStatType.DamageSpears;
                case SkillType.Axes: return CharacterStatType.DamageAxes;
                case SkillType.Bows: return CharacterStatType.DamageBows;
                case SkillType.Crossbows: return CharacterStatType.DamageCrossbows;
                case SkillType.Unarmed: return CharacterStatType.DamageUnarmed;
                case SkillType.ElementalMagic: return CharacterStatType.DamageElementalMagic;
                case SkillType.BloodMagic: return CharacterStatType.DamageBloodMagic;
                default: return null;
            }
        }

        /// <summary>
        /// Maps a weapon skill type to its corresponding weapon attack speed stat.
        /// </summary>
        public static CharacterStatType? GetWeaponAttackSpeedStat(SkillType skillType)
        {
            // Mirrors GetWeaponDamageStat skill for skill; unlisted skills yield null.
            switch (skillType)
            {
                case SkillType.Swords: return CharacterStatType.AttackSpeedSwords;
                case SkillType.Knives: return CharacterStatType.AttackSpeedKnives;
                case SkillType.Clubs: return CharacterStatType.AttackSpeedClubs;
                case SkillType.Polearms: return CharacterStatType.AttackSpeedPolearms;
                case SkillType.Spears: return CharacterStatType.AttackSpeedSpears;
                case SkillType.Axes: return CharacterStatType.AttackSpeedAxes;
                case SkillType.Bows: return CharacterStatType.AttackSpeedBows;
                case SkillType.Crossbows: return CharacterStatType.AttackSpeedCrossbows;
                case SkillType.Unarmed: return CharacterStatType.AttackSpeedUnarmed;
                case SkillType.ElementalMagic: return CharacterStatType.AttackSpeedElementalMagic;
                case SkillType.BloodMagic: return CharacterStatType.AttackSpeedBloodMagic;
                default: return null;
            }
        }

        /// <summary>
        /// Calculates the scaled action cost given a character's efficiency.
        /// Division-based hyperbola formula: baseCost / (1 + efficiency).
        /// </summary>
        public static float GetEffectiveActionCost(float baseCost, Character character, CharacterStatType efficiencyStat)
        {
            // A cost at or below 0.0001, zero and negative included, is returned unchanged, as it
            // is for a null character.
            if (character == null || baseCost <= 0.0001f)
            {
                return baseCost;
            }

            float efficiency = GetStat(character, efficiencyStat);
            // Efficiency 0.5 gives cost / 1.5, and -0.5 gives cost / 0.5, which doubles it.
            // Anything at or below -0.99 hits the 0.01 floor, which makes the cost a hundredfold.
            float denominator = Mathf.Max(0.01f, 1f + efficiency);
            float result = baseCost / denominator;

            // The cost is floored at 0.01, so even a very large efficiency never brings it to
            // zero.
            return Mathf.Max(0.01f, result);
        }

        /// <summary>
        /// Calculates the scaled action cost for weapon attacks considering additive archetype efficiencies.
        /// </summary>
        public static float GetEffectiveWeaponAttackCost(float baseCost, Character character, ItemDrop.ItemData weapon, bool isSecondaryAttack, CharacterStatType primaryResourceEffStat)
        {
            if (character == null || baseCost <= 0.0001f)
            {
                return baseCost;
            }

            // All matching efficiencies are summed into one figure before a single division, so
            // they add rather than compound. For example, global 0.2, Swords 0.1, melee 0.1 and
            // one-handed 0.05 give 0.45, and a cost of 10 becomes 10 / 1.45 ≈ 6.9.
            float totalEff = GetStat(character, primaryResourceEffStat);
            // A Tool-type item on the stamina path counts as a pickaxe. It adds
            // ToolStaminaEfficiency and skips every weapon-specific term below, though the
            // secondary-attack term still applies.
            bool isPickaxe = primaryResourceEffStat == CharacterStatType.AttackStaminaEfficiency && weapon?.m_shared != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool;
            if (isPickaxe)
            {
                totalEff += GetStat(character, CharacterStatType.ToolStaminaEfficiency);
            }

            if (weapon?.m_shared != null && !isPickaxe)
            {
                var shared = weapon.m_shared;
                SkillType skillType = shared.m_skillType;

                if (primaryResourceEffStat == CharacterStatType.AttackStaminaEfficiency)
                {
                    CharacterStatType? archetypeStat = GetWeaponEfficiencyStat(skillType);
                    if (archetypeStat.HasValue)
                    {
                        totalEff += GetStat(character, archetypeStat.Value);
                    }
                }
                else if (primaryResourceEffStat == CharacterStatType.AttackEitrEfficiency)
                {
                    // The eitr and health paths add only the magic-school term. Melee, ranged and
                    // handedness terms apply to stamina costs only.
                    if (skillType == SkillType.ElementalMagic)
                    {
                        totalEff += GetStat(character, CharacterStatType.ElementalMagicEitrEfficiency);
                    }
                    else if (skillType == SkillType.BloodMagic)
                    {
                        totalEff += GetStat(character, CharacterStatType.BloodMagicEitrEfficiency);
                    }
                }
                else if (primaryResourceEffStat == CharacterStatType.AttackHealthEfficiency)
                {
                    if (skillType == SkillType.BloodMagic)
                    {
                        totalEff += GetStat(character, CharacterStatType.BloodMagicHealthEfficiency);
                    }
                }

                if (primaryResourceEffStat == CharacterStatType.AttackStaminaEfficiency)
                {
                    // A Bow item type, or a Bows or Crossbows skill, counts as ranged. Everything
                    // else counts as melee and also gets exactly one handedness term: two-handed
                    // for either TwoHandedWeapon type, one-handed otherwise.
                    if (shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || skillType == SkillType.Bows || skillType == SkillType.Crossbows)
                    {
                        totalEff += GetStat(character, CharacterStatType.RangedStaminaEfficiency);
                    }
                    else
                    {
                        totalEff += GetStat(character, CharacterStatType.MeleeStaminaEfficiency);
                        if (shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
                        {
                            totalEff += GetStat(character, CharacterStatType.TwoHandedStaminaEfficiency);
                        }
                        else
                        {
                            totalEff += GetStat(character, CharacterStatType.OneHandedStaminaEfficiency);
                        }
                    }
                }
            }

            // Applies even with a null weapon or a pickaxe, but only to stamina costs.
            if (isSecondaryAttack && primaryResourceEffStat == CharacterStatType.AttackStaminaEfficiency)
            {
                totalEff += GetStat(character, CharacterStatType.SecondaryAttackStaminaEfficiency);
            }

            float denominator = Mathf.Max(0.01f, 1f + totalEff);
            float result = baseCost / denominator;

            return Mathf.Max(0.01f, result);
        }

        /// <summary>
        /// Calculates the scaled action cost for weapon attacks, adding respective skill archetype efficiency bucket.
        /// Legacy overload for backwards compatibility.
        /// </summary>
        public static float GetEffectiveWeaponAttackCost(float baseCost, Character character, CharacterStatType globalEfficiencyStat, SkillType skillType)
        {
            if (character == null || baseCost <= 0.0001f)
            {
                return baseCost;
            }

            // Adds only the global stat and the skill's archetype stat, with no item-type,
            // melee/ranged or secondary terms. The floors and division are the same as in the
            // other overload.
            float totalEff = GetStat(character, globalEfficiencyStat);
            CharacterStatType? archetypeEffStat = GetWeaponEfficiencyStat(skillType);
            
            if (archetypeEffStat.HasValue)
            {
                totalEff += GetStat(character, archetypeEffStat.Value);
            }

            float denominator = Mathf.Max(0.01f, 1f + totalEff);
            float result = baseCost / denominator;

            return Mathf.Max(0.01f, result);
        }

        /// <summary>
        /// Determines whether an item drop is physical/scalable.
        /// Filters out quest items, blueprint runes, and vanilla non-scaled types.
        /// </summary>
        public static bool CanScaleDrop(ItemDrop.ItemData itemData)
        {
            if (itemData == null || itemData.m_shared == null)
            {
                // A null item or missing shared data is treated as not scalable.
                return false;
            }

            // Skip quest items
            if (itemData.m_shared.m_questItem)
            {
                return false;
            }

            // Skip vanilla non-scaled types (Blueprint runes, NonEquipable items)
            if (Game.instance != null && Game.instance.m_nonScaledDropTypes != null &&
                Game.instance.m_nonScaledDropTypes.Contains(itemData.m_shared.m_itemType))
            {
                return false;
            }

            // Also reached when Game.instance or its type list is null; the type filter is then
            // skipped and the item counts as scalable.
            return true;
        }

        /// <summary>
        /// Resolves the final stack count for a dropped physical item.
        /// Mathematically preserves fractional yield remainders with a probability roll.
        /// </summary>
        public static int ResolveDropCount(float yieldMultiplier, ItemDrop.ItemData itemData, int baseCount = 1, string source = null, string itemNameFallback = null)
        {
            // A zero or negative base count yields 0 before the item is checked at all.
            if (baseCount <= 0)
            {
                return 0;
            }

            // A non-scalable item keeps its base count, with no roll and no log.
            if (!CanScaleDrop(itemData))
            {
                return baseCount;
            }

            // A negative multiplier is clamped to 0, which gives 0 items. For example, base 3 at
            // 1.5 gives 4.5: 4 guaranteed items and a remainder of 0.5.
            float totalAmount = baseCount * Mathf.Max(0f, yieldMultiplier);
            int guaranteed = Mathf.FloorToInt(totalAmount);
            float remainder = totalAmount - guaranteed;

            // The roll is drawn on every call, even when there is no remainder, so each call
            // advances Unity's random state. With a remainder of 0.5, the fifth item comes when
            // the roll is below 0.5, about half the time. A remainder of 0.0001 or less never adds
            // an item.
            float roll = UnityEngine.Random.value;
            bool success = remainder > 0.0001f && roll < remainder;
            int finalCount = guaranteed + (success ? 1 : 0);

            // Diagnostic tracing
            if (VikingLib.Configuration.ModConfig.LogDropYields != null && VikingLib.Configuration.ModConfig.LogDropYields.Value && Mathf.Abs(yieldMultiplier - 1f) > 0.001f)
            {
                // Logging happens only when the config entry exists, is enabled, and the
                // multiplier differs from 1 by more than 0.001. The name falls back to
                // itemNameFallback and then to "Item", and it is localized only when a
                // Localization instance exists.
                string itemName = !string.IsNullOrEmpty(itemData?.m_shared?.m_name) ? itemData.m_shared.m_name : (!string.IsNullOrEmpty(itemNameFallback) ? itemNameFallback : "Item");
                string localizedName = Localization.instance != null ? Localization.instance.Localize(itemName) : itemName;
                string prefix = !string.IsNullOrEmpty(source) ? $"[{source}] " : "";

                // Roll details appear only when there was a fraction to roll for.
                string statusStr = remainder > 0.0001f ? $" | Roll: {roll:F2} vs {remainder:P0} -> {(success ? "SUCCESS (+1)" : "MISSED")}" : "";

                VikingLibPlugin.Log.LogInfo($"[VikingLib Yield] {prefix}{localizedName} x{baseCount} -> x{finalCount} (Yield: {yieldMultiplier:F2}x, {guaranteed} guaranteed{statusStr})");
            }

            return finalCount;
        }

        /// <summary>
        /// Calculates the final damage strike multiplier using post-application rounding.
        /// Splits chance into guaranteed multipliers and probability rolls for fractional chances.
        /// </summary>
        public static float CalculateCritMultiplier(float critChance, float critMultiplier)
        {
            // A chance at or below 0.0001, or a multiplier at or below about 1, returns 1 without
            // drawing a roll.
            if (critChance <= 0.0001f || critMultiplier <= 1.0001f)
            {
                return 1f;
            }

            // A chance above 1 gives whole guaranteed crits. For example, 2.3 gives 2 guaranteed
            // crits and a 30% roll for a third.
            int guaranteedCrits = Mathf.FloorToInt(critChance);
            float fractionalChance = critChance - guaranteedCrits;

            int extraCrit = (fractionalChance > 0.0001f && UnityEngine.Random.value < fractionalChance) ? 1 : 0;
            int totalCrits = guaranteedCrits + extraCrit;

            // Only reachable when the chance is below 1 and the roll misses, such as the 60% miss
            // case for a chance of 0.4.
            if (totalCrits <= 0)
            {
                return 1f;
            }

            // Crits stack additively on the multiplier's bonus. With a multiplier of 1.5, two
            // crits give 1 + 2 * 0.5 = 2, and three give 2.5.
            float extraMultiplierPerCrit = critMultiplier - 1f;
            return 1f + (totalCrits * extraMultiplierPerCrit);
        }

        public static float GetBaseValue(Character character, CharacterStatType statType)
        {
            if (character == null)
            {
                return 0f;
            }

            // Players read stored base fields, while other characters mostly read their current
            // values through the GetMax calls.
            var player = character as Player;
            switch (statType)
            {
                case CharacterStatType.MaxHealth:
                    return player != null ? player.m_baseHP : character.GetMaxHealth();
                case CharacterStatType.MaxStamina:
                    return player != null ? player.m_baseStamina : character.GetMaxStamina();
                case CharacterStatType.MaxEitr:
                    // Players start eitr at 0 here; other characters use GetMaxEitr.
                    return player != null ? 0f : character.GetMaxEitr();
                case CharacterStatType.MaxCarryWeight:
                    // Non-players get a carry weight of 0.
                    return player != null ? player.m_maxCarryWeight : 0f;

                case CharacterStatType.FoodHealthEffectiveness:
                case CharacterStatType.FoodHealthRegenEffectiveness:
                case CharacterStatType.FoodStaminaEffectiveness:
                case CharacterStatType.FoodEitrEffectiveness:
                    // Starts at 1 so that Evaluate's additive-only rule for these stats scales it:
                    // +0.25 gives 1.25.
                    return 1f;

                case CharacterStatType.HealthRegen:
                    if (player != null)
                    {
                        // Players start at 0, so only flat modifiers can raise this stat;
                        // percentages and multipliers then scale the flat sum.
                        return 0f;
                    }
                    else
                    {
                        // Other characters regenerate their full health over m_regenAllHPTime,
                        // which is floored at 1 to avoid dividing by zero. For example, 200 health
                        // over 20 gives 10.
                        float mobMaxHP = character.GetMaxHealth();
                        float mobRegenTime = Mathf.Max(1f, character.m_regenAllHPTime);
                        return mobMaxHP / mobRegenTime;
                    }

                case CharacterStatType.StaminaRegen:
                    if (player != null)
                    {
                        // Regeneration grows as stamina empties: the base rate plus the missing
                        // fraction times the rate times m_staminaRegenTimeMultiplier. For example,
                        // rate 6, multiplier 1 and 25 of 100 stamina give 6 + 0.75 * 6 = 10.5; at
                        // full stamina the result is just 6. The max of 1 avoids division by zero.
                        float playerMaxStam = Mathf.Max(1f, player.GetMaxStamina());
                        float currentStam = player.GetStamina();
                        float vanillaRegen = player.m_staminaRegen + ((1f - (currentStam / playerMaxStam)) * player.m_staminaRegen * player.m_staminaRegenTimeMultiplier);
                        return vanillaRegen;
                    }
                    else
                    {
                        return 0f;
                    }

                case CharacterStatType.EitrRegen:
                    if (player != null)
                    {
                        // Has the same shape without the time multiplier, so empty eitr doubles
                        // the rate and full eitr leaves it unchanged.
                        float playerMaxEitr = Mathf.Max(1f, player.GetMaxEitr());
                        float currentEitr = player.GetEitr();
                        float vanillaRegen = player.m_eiterRegen + ((1f - (currentEitr / playerMaxEitr)) * player.m_eiterRegen);
                        return vanillaRegen;
                    }
                    else
                    {
                        return 0f;
                    }

                case CharacterStatType.HealthRegenDelay:
                    // Players take this value from config; other characters get 0.
                    return player != null ? VikingLib.Configuration.ModConfig.HealthRegenCombatDelay.Value : 0f;
                case CharacterStatType.StaminaRegenDelay:
                    return player != null ? player.m_staminaRegenDelay : 0f;

                case CharacterStatType.JumpHeight:
                    // Matches the 1.7 divisor in GetEffectiveJumpVelocity, so an unmodified jump
                    // keeps the native force.
                    return 1.7f;

                case CharacterStatType.JogSpeed:
                case CharacterStatType.RunSpeed:
                case CharacterStatType.RidingSpeed:
                    // Jog, run and riding speed are factors that start at 1, while walk, crouch
                    // and swim read the character's own speed fields.
                    return 1f;
                case CharacterStatType.WalkSpeed:
                    return character.m_walkSpeed;
                case CharacterStatType.CrouchSpeed:
                    return character.m_crouchSpeed;
                case CharacterStatType.SwimSpeed:
                    return character.m_swimSpeed;
                case CharacterStatType.RidingControl:
                    // Riding control equals the Ride skill factor only for players with locomotion
                    // speed scaling enabled; otherwise it is 0.
                    return player != null && VikingLib.SkillSystem.VanillaSkillIntegration.EnableLocomotionSpeedScaling
                        ? player.GetSkillFactor(SkillType.Ride)
                        : 0f;

                case CharacterStatType.BodyArmor:
                    // Armor starts at 0, so its value is whatever flat modifiers add.
                    return 0f;

                case CharacterStatType.BlockPowerMultiplier:
                case CharacterStatType.ParryMultiplier:
                case CharacterStatType.StaggerResistance:
                    return 1f;

                case CharacterStatType.ParryWindow:
                    return 0.25f;

                case CharacterStatType.ResistancePhysical:
                case CharacterStatType.ResistanceElemental:
                case CharacterStatType.ResistanceSlashing:
                case CharacterStatType.ResistanceBlunt:
                case CharacterStatType.ResistancePiercing:
                case CharacterStatType.ResistanceFire:
                case CharacterStatType.ResistanceFrost:
                case CharacterStatType.ResistanceLightning:
                case CharacterStatType.ResistancePoison:
                case CharacterStatType.ResistanceSpirit:
                case CharacterStatType.ResistanceChop:
                case CharacterStatType.ResistancePickaxe:
                case CharacterStatType.ResistanceBleed:
                case CharacterStatType.ResistanceFall:
                    // Resistances start at 1 and accept only compounding multipliers, so 0.8 and
                    // 0.5 give 0.4.
                    return 1f;

                case CharacterStatType.DamageSlashing:
                case CharacterStatType.DamageBlunt:
                case CharacterStatType.DamagePiercing:
                case CharacterStatType.DamageChop:
                case CharacterStatType.DamagePickaxe:
                case CharacterStatType.DamageFire:
                case CharacterStatType.DamageFrost:
                case CharacterStatType.DamageLightning:
                case CharacterStatType.DamagePoison:
                case CharacterStatType.DamageSpirit:
                case CharacterStatType.DamagePhysical:
                case CharacterStatType.DamageElemental:
                case CharacterStatType.DamageMelee:
                case CharacterStatType.DamageRanged:
                case CharacterStatType.DamageMagic:
                case CharacterStatType.DamageOneHanded:
                case CharacterStatType.DamageTwoHanded:
                case CharacterStatType.AttackSpeed:
                case CharacterStatType.DamageSneak:
                case CharacterStatType.CleaveEfficiency:
                case CharacterStatType.DamageComboFinisher:
                case CharacterStatType.DamageSecondaryAttack:
                case CharacterStatType.StaggerDamage:
                case CharacterStatType.DamageAgainstBosses:
                case CharacterStatType.DamageAgainstStaggered:
                case CharacterStatType.DamageAgainstAirborne:
                case CharacterStatType.DamageExecute:
                case CharacterStatType.DamageFirstStrike:
                case CharacterStatType.DamageBerserk:
                case CharacterStatType.DamageFlawless:
                
                // Granular Weapon Archetype Damage
                case CharacterStatType.DamageSwords:
                case CharacterStatType.DamageKnives:
                case CharacterStatType.DamageClubs:
                case CharacterStatType.DamagePolearms:
                case CharacterStatType.DamageSpears:
                case CharacterStatType.DamageAxes:
                case CharacterStatType.DamageBows:
                case CharacterStatType.DamageCrossbows:
                case CharacterStatType.DamageUnarmed:
                case CharacterStatType.DamageElementalMagic:
                case CharacterStatType.DamageBloodMagic:

                // Granular Weapon Archetype Attack Speed
                case CharacterStatType.AttackSpeedSwords:
                case CharacterStatType.AttackSpeedKnives:
                case CharacterStatType.AttackSpeedClubs:
                case CharacterStatType.AttackSpeedPolearms:
                case CharacterStatType.AttackSpeedSpears:
                case CharacterStatType.AttackSpeedAxes:
                case CharacterStatType.AttackSpeedBows:
                case CharacterStatType.AttackSpeedCrossbows:
                case CharacterStatType.AttackSpeedUnarmed:
                case CharacterStatType.AttackSpeedElementalMagic:
                case CharacterStatType.AttackSpeedBloodMagic:
                    // Damage and attack-speed factors start at 1 and are scaled by percentages and
                    // multipliers.
                    return 1f;

                case CharacterStatType.CriticalStrikeChance:
                    // Players take crit chance from config; other characters start at 0 and need
                    // flat modifiers.
                    return player != null ? VikingLib.Configuration.ModConfig.DefaultPlayerCritChance.Value : 0f;
                case CharacterStatType.CriticalStrikeMultiplier:
                    // The crit multiplier for non-players is a fixed 1.5.
                    return player != null ? VikingLib.Configuration.ModConfig.DefaultCritMultiplier.Value : 1.5f;

                case CharacterStatType.RidingStaminaEfficiency:
                case CharacterStatType.SprintEfficiency:
                case CharacterStatType.JumpEfficiency:
                case CharacterStatType.DodgeEfficiency:
                case CharacterStatType.SneakEfficiency:
                case CharacterStatType.SwimEfficiency:
                case CharacterStatType.AttackStaminaEfficiency:
                case CharacterStatType.AttackEitrEfficiency:
                case CharacterStatType.AttackHealthEfficiency:
                case CharacterStatType.BowDrawStaminaEfficiency:
                case CharacterStatType.BowDrawEitrEfficiency:
                case CharacterStatType.FishingStaminaEfficiency:
                case CharacterStatType.BlockStaminaEfficiency:
                case CharacterStatType.MeleeStaminaEfficiency:
                case CharacterStatType.RangedStaminaEfficiency:
                case CharacterStatType.OneHandedStaminaEfficiency:
                case CharacterStatType.TwoHandedStaminaEfficiency:
                case CharacterStatType.SecondaryAttackStaminaEfficiency:
                case CharacterStatType.SwordsEfficiency:
                case CharacterStatType.KnivesEfficiency:
                case CharacterStatType.ClubsEfficiency:
                case CharacterStatType.PolearmsEfficiency:
                case CharacterStatType.SpearsEfficiency:
                case CharacterStatType.AxesEfficiency:
                case CharacterStatType.BowsEfficiency:
                case CharacterStatType.CrossbowReloadStaminaEfficiency:
                case CharacterStatType.UnarmedEfficiency:
                case CharacterStatType.ElementalMagicEitrEfficiency:
                case CharacterStatType.BloodMagicHealthEfficiency:
                case CharacterStatType.BloodMagicEitrEfficiency:
                case CharacterStatType.ToolStaminaEfficiency:
                case CharacterStatType.DurabilityEfficiency:
                case CharacterStatType.CartWeightEfficiency:
                case CharacterStatType.ArmorEfficiency:
                case CharacterStatType.BluntArmorEfficiency:
                case CharacterStatType.SlashArmorEfficiency:
                case CharacterStatType.PierceArmorEfficiency:
                case CharacterStatType.SlashBleedPercent:
                    // Efficiency stats start at 0, matching the implicit 1 in Evaluate's
                    // efficiency formula; for those that IsEfficiencyStat accepts, Evaluate
                    // ignores this value anyway. SlashBleedPercent is grouped here too and starts
                    // at 0.
                    return 0f;

                case CharacterStatType.BowDrawSpeed:
                case CharacterStatType.CrossbowReloadSpeed:
                case CharacterStatType.ProjectilePrecision:
                case CharacterStatType.Concealment:
                    // These start at a neutral 1, which leaves the inverse helpers
                    // GetEffectiveSpreadMultiplier and GetEffectiveStealthFactor at 1 when
                    // unmodified.
                    return 1f;

                case CharacterStatType.CraftingYield:
                case CharacterStatType.CookingYield:
                case CharacterStatType.ForagingYield:
                case CharacterStatType.MiningYield:
                case CharacterStatType.WoodcuttingYield:
                case CharacterStatType.MonsterDropYield:
                case CharacterStatType.HarvestRadius:
                case CharacterStatType.FoodDurationMultiplier:
                case CharacterStatType.KnockbackDealt:
                case CharacterStatType.MeleeReach:
                case CharacterStatType.ShipSailSpeed:
                case CharacterStatType.ShipRudderSpeed:
                case CharacterStatType.DamageAtNight:
                case CharacterStatType.DamageWhileAirborne:
                case CharacterStatType.DamageAgainstAfflicted:
                case CharacterStatType.ParryPoiseMultiplier:
                    // Yields and the other factors here start at 1; ResolveDropCount treats a
                    // multiplier of 1 as no change and does not log it.
                    return 1f;

                default:
                    // Any stat not listed starts at 0, so a new enum member gets no base value
                    // until a case is added for it.
                    return 0f;
            }
        }
    }
}
