/*
 * Defines per-character stat modifiers in three tiers (flat, additive percent, multiplier) and a
 * case-insensitive registry of custom stats that are addressed by string key. A CustomStatToken
 * checks which tiers its stat permits, builds a StatModifier through the matching factory, and
 * hands it to CharacterStatManager, which also answers value and trace queries. StatRegistry
 * creates and stores these tokens. StatTrace records how one value was assembled and renders it as
 * Unity rich text for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;
using VikingLib.Combat;

namespace VikingLib.Stats
{
    /// <summary>
    /// Handle for a custom stat that is identified by its string key rather than a
    /// CharacterStatType. The three Permits flags decide which Add methods are allowed, and the
    /// tier factories in StatModifier are used accordingly.
    /// </summary>
    public class CustomStatToken
    {
        public string Key { get; }
        public string Name { get; }
        public string Description { get; }
        public string Unit { get; }
        /// <summary>
        /// Returned by Get when CharacterStatManager has nothing for this key, because it is passed
        /// on each query.
        /// </summary>
        public float DefaultValue { get; }
        public bool PermitsFlat { get; }
        public bool PermitsAdditive { get; }
        public bool PermitsMultiplier { get; }

        public CustomStatToken(
            string key, 
            string name, 
            float defaultValue = 0f, 
            bool permitsFlat = false, 
            bool permitsAdditive = true, 
            bool permitsMultiplier = true, 
            string unit = "", 
            string description = "")
        {
            // Only the key is validated; a null or blank name falls back to the key, and unit and
            // description are stored unchanged.
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("Custom stat key cannot be null or empty.", nameof(key));
            }

            Key = key;
            Name = string.IsNullOrWhiteSpace(name) ? key : name;
            DefaultValue = defaultValue;
            PermitsFlat = permitsFlat;
            PermitsAdditive = permitsAdditive;
            PermitsMultiplier = permitsMultiplier;
            Unit = unit;
            Description = description;
        }

        /// <summary>
        /// Every query forwards Key and DefaultValue, so the token holds no per-character state of
        /// its own.
        /// </summary>
        public float Get(Character character) => CharacterStatManager.GetStat(character, Key, DefaultValue);

        public StatTrace GetTrace(Character character) => CharacterStatManager.GetTrace(character, Key, DefaultValue);

        public void AddFlat(Character character, float amount, string source, Func<Character, bool> condition = null, object owner = null)
        {
            // Throws before any modifier is built, so a disallowed tier never reaches
            // CharacterStatManager.
            if (!PermitsFlat)
            {
                throw new InvalidOperationException($"Custom stat '{Key}' does not permit Tier 1 (Flat) modifiers.");
            }
            CharacterStatManager.AddModifier(character, StatModifier.CustomFlat(Key, amount, source, condition, owner));
        }

        public void AddIncreased(Character character, float percent, string source, Func<Character, bool> condition = null, object owner = null)
        {
            if (!PermitsAdditive)
            {
                throw new InvalidOperationException($"Custom stat '{Key}' does not permit Tier 2 (Additive Percentage) modifiers.");
            }
            CharacterStatManager.AddModifier(character, StatModifier.CustomIncreased(Key, percent, source, condition, owner));
        }

        public void AddMultiplier(Character character, float multiplier, string source, Func<Character, bool> condition = null, object owner = null)
        {
            if (!PermitsMultiplier)
            {
                throw new InvalidOperationException($"Custom stat '{Key}' does not permit Tier 3 (Compounding Multiplier) modifiers.");
            }
            CharacterStatManager.AddModifier(character, StatModifier.CustomMultiplier(Key, multiplier, source, condition, owner));
        }

        /// <summary>
        /// Passing Key limits the removal to this stat, so modifiers from the same source on other
        /// stats are kept.
        /// </summary>
        public void RemoveFromSource(Character character, string source)
        {
            CharacterStatManager.RemoveModifiersFromSource(character, source, Key);
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Represents a single stat modification with a defined application tier.
    /// </summary>
    public class StatModifier
    {
        public CharacterStatType StatType { get; }
        public string CustomStatKey { get; }
        
        /// <summary>
        /// Custom modifiers are recognised by their key rather than by StatType, because StatType
        /// holds a placeholder for them.
        /// </summary>
        public bool IsCustom => !string.IsNullOrEmpty(CustomStatKey);

        public ModifierTier Tier { get; }
        public float Value { get; }
        public string Source { get; }
        /// <summary>
        /// Optional predicate on the character; null means the modifier has no condition attached.
        /// </summary>
        public Func<Character, bool> Condition { get; }
        /// <summary>
        /// Optional object that is stored with the modifier and passed through unchanged.
        /// </summary>
        public object Owner { get; }

        public StatModifier(CharacterStatType statType, ModifierTier tier, float value, string source, Func<Character, bool> condition = null, object owner = null)
        {
            StatType = statType;
            CustomStatKey = null;
            Tier = tier;
            Value = value;
            // A null source is stored as "Unknown" so that ToString and traces always have a label
            // to show.
            Source = source ?? "Unknown";
            Condition = condition;
            Owner = owner;
        }

        public StatModifier(string customStatKey, ModifierTier tier, float value, string source, Func<Character, bool> condition = null, object owner = null)
        {
            CustomStatKey = customStatKey ?? throw new ArgumentNullException(nameof(customStatKey));
            // Casting -1 gives a value that is not a declared member, which keeps custom modifiers
            // apart from built-in stat types.
            StatType = (CharacterStatType)(-1); // Invalid custom marker
            Tier = tier;
            Value = value;
            Source = source ?? "Unknown";
            Condition = condition;
            Owner = owner;
        }

        /// <summary>
        /// Flat modifiers need a PhysicalStat, so at compile time only tokens of that kind can
        /// receive Tier 1.
        /// </summary>
        public static StatModifier Flat(PhysicalStat stat, float amount, string source, Func<Character, bool> condition = null, object owner = null)
            => new StatModifier(stat.Type, ModifierTier.Flat, amount, source, condition, owner);

        [Obsolete("Prefer passing a PhysicalStat token from CharacterStats (e.g. CharacterStats.MaxHealth) for compile-time safety.", error: false)]
        public static StatModifier Flat(CharacterStatType stat, float amount, string source, Func<Character, bool> condition = null, object owner = null)
            => new StatModifier(stat, ModifierTier.Flat, amount, source, condition, owner);

        /// <summary>
        /// Accepts any StatToken subclass, so a ResistanceStat cannot receive an additive
        /// percentage through this overload.
        /// </summary>
        public static StatModifier Increased(StatToken stat, float percent, string source, Func<Character, bool> condition = null, object owner = null)
            => new StatModifier(stat.Type, ModifierTier.IncreasedPercent, percent, source, condition, owner);

        public static StatModifier Increased(CharacterStatType stat, float percent, string source, Func<Character, bool> condition = null, object owner = null)
            => new StatModifier(stat, ModifierTier.IncreasedPercent, percent, source, condition, owner);

        /// <summary>
        /// Accepts every BaseStatToken, which means multipliers are allowed on all token kinds,
        /// resistances included.
        /// </summary>
        public static StatModifier Multiplier(BaseStatToken stat, float factor, string source, Func<Character, bool> condition = null, object owner = null)
            => new StatModifier(stat.Type, ModifierTier.Multiplier, factor, source, condition, owner);

        public static StatModifier Multiplier(CharacterStatType stat, float factor, string source, Func<Character, bool> condition = null, object owner = null)
            => new StatModifier(stat, ModifierTier.Multiplier, factor, source, condition, owner);

        /// <summary>
        /// The custom factories do no permission check of their own; CustomStatToken checks the
        /// tier before it calls them.
        /// </summary>
        public static StatModifier CustomFlat(string key, float amount, string source, Func<Character, bool> condition = null, object owner = null)
            => new StatModifier(key, ModifierTier.Flat, amount, source, condition, owner);

        public static StatModifier CustomIncreased(string key, float percent, string source, Func<Character, bool> condition = null, object owner = null)
            => new StatModifier(key, ModifierTier.IncreasedPercent, percent, source, condition, owner);

        public static StatModifier CustomMultiplier(string key, float factor, string source, Func<Character, bool> condition = null, object owner = null)
            => new StatModifier(key, ModifierTier.Multiplier, factor, source, condition, owner);

        /// <summary>
        /// Builds a one-line label of the form "Source -&gt; stat: amount" for logs and debugging.
        /// </summary>
        public override string ToString()
        {
            string statName = IsCustom ? CustomStatKey : StatType.ToString();
            switch (Tier)
            {
                case ModifierTier.Flat:
                    return $"{Source} -> {statName}: {(Value >= 0 ? "+" : "")}{Value:F1}";
                case ModifierTier.IncreasedPercent:
                    // Percent values are stored as fractions, so 0.25 prints as "+25.0%".
                    return $"{Source} -> {statName}: {(Value >= 0 ? "+" : "")}{Value * 100f:F1}%";
                case ModifierTier.Multiplier:
                    // Multipliers print with a leading x, so 1.5 appears as "x1.50".
                    return $"{Source} -> {statName}: x{Value:F2}";
                default:
                    return $"{Source} -> {statName}: {Value}";
            }
        }
    }

    /// <summary>
    /// Central static registry for custom dynamic statistics.
    /// </summary>
    public static class StatRegistry
    {
        /// <summary>
        /// OrdinalIgnoreCase makes "Armor" and "armor" the same entry; the concurrent dictionary
        /// allows registration and lookup from several threads.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, CustomStatToken> _stats = 
            new System.Collections.Concurrent.ConcurrentDictionary<string, CustomStatToken>(StringComparer.OrdinalIgnoreCase);

        public static CustomStatToken Register(
            string key, 
            string name, 
            float defaultValue = 0f, 
            bool permitsFlat = false, 
            bool permitsAdditive = true, 
            bool permitsMultiplier = true, 
            string unit = "", 
            string description = "")
        {
            var token = new CustomStatToken(key, name, defaultValue, permitsFlat, permitsAdditive, permitsMultiplier, unit, description);
            // The indexer overwrites silently, so registering a key twice replaces the earlier
            // token and the last registration wins.
            _stats[key] = token;
            return token;
        }

        /// <summary>
        /// Physical stats allow all three tiers and carry a unit.
        /// </summary>
        public static CustomStatToken RegisterPhysical(string key, string name, string unit, float defaultValue = 0f, string description = "")
        {
            return Register(key, name, defaultValue, permitsFlat: true, permitsAdditive: true, permitsMultiplier: true, unit: unit, description: description);
        }

        public static CustomStatToken RegisterMultiplier(string key, string name, string description = "")
        {
            // A default of 1 makes the stat act as a neutral factor until modifiers are added;
            // flat additions are not allowed.
            return Register(key, name, defaultValue: 1f, permitsFlat: false, permitsAdditive: true, permitsMultiplier: true, unit: "x", description: description);
        }

        public static CustomStatToken RegisterEfficiency(string key, string name, string description = "")
        {
            // Starts at 0 and takes only percent or multiplier modifiers, with "+%" as its display
            // unit.
            return Register(key, name, defaultValue: 0f, permitsFlat: false, permitsAdditive: true, permitsMultiplier: true, unit: "+%", description: description);
        }

        public static bool TryGet(string key, out CustomStatToken token) => _stats.TryGetValue(key, out token);

        public static CustomStatToken Get(string key)
        {
            // Returns null for an unknown key instead of throwing; TryGet is the alternative when
            // a bool result is wanted.
            _stats.TryGetValue(key, out var token);
            return token;
        }

        /// <summary>
        /// Copies the values into an array, so callers get a snapshot that later registrations do
        /// not change.
        /// </summary>
        public static IReadOnlyCollection<CustomStatToken> GetAll() => _stats.Values.ToArray();
    }

    /// <summary>
    /// Represents a statistical trace/breakdown showing exactly how the final stat value was calculated.
    /// </summary>
    public class StatTrace
    {
        public CharacterStatType StatType { get; set; }
        public string CustomStatKey { get; set; }
        
        public float BaseValue { get; set; }
        public float FlatSum { get; set; }
        /// <summary>
        /// Tier 1 result: for example, a base of 100 with FlatSum 20 gives 120.
        /// </summary>
        public float BaseWithFlat => BaseValue + FlatSum;

        public float IncreasedSum { get; set; }
        /// <summary>
        /// Clamped at zero so that large reductions cannot flip the sign; an IncreasedSum of -1.5
        /// gives a factor of 0 rather than -0.5.
        /// </summary>
        public float AdditiveFactor => Mathf.Max(0f, 1f + IncreasedSum);

        /// <summary>
        /// Starts at 1, the neutral value for a product, so a trace with no multipliers reports
        /// x1.00.
        /// </summary>
        public float MultiplierProduct { get; set; } = 1f;

        /// <summary>
        /// Not derived from the other properties; whoever fills in the trace sets it.
        /// </summary>
        public float FinalValue { get; set; }

        /// <summary>
        /// These lists hold the individual (source, value) pairs behind FlatSum, IncreasedSum and
        /// MultiplierProduct. The sums are separate properties and are not recomputed from the
        /// lists.
        /// </summary>
        public List<(string Source, float Value)> FlatModifiers { get; } = new List<(string Source, float Value)>();
        public List<(string Source, float Value)> IncreasedModifiers { get; } = new List<(string Source, float Value)>();
        public List<(string Source, float Value)> Multipliers { get; } = new List<(string Source, float Value)>();

        /// <summary>
        /// Produces a tree with the header first, then each tier that has entries, then the final
        /// value.
        /// </summary>
        public string ToFormattedString()
        {
            var sb = new System.Text.StringBuilder();
            // The custom key takes priority over StatType, in the same way as in
            // StatModifier.ToString.
            string statName = string.IsNullOrEmpty(CustomStatKey) ? StatType.ToString() : CustomStatKey;
            // The color tags are Unity rich text, so the output is meant for UI text rather than
            // plain logs.
            sb.AppendLine($"<color=orange>{statName}</color>: <color=yellow>{FinalValue:F1}</color>");
            sb.AppendLine($"  ├── Base Value: {BaseValue:F1}");

            // A tier is printed only if its list has entries; a set sum with an empty list is not
            // shown.
            if (FlatModifiers.Count > 0)
            {
                sb.AppendLine($"  ├── Tier 1 (Flat): {(FlatSum >= 0 ? "+" : "")}{FlatSum:F1} -> ({BaseWithFlat:F1})");
                foreach (var mod in FlatModifiers)
                {
                    sb.AppendLine($"  │   └── {mod.Source}: {(mod.Value >= 0 ? "+" : "")}{mod.Value:F1}");
                }
            }

            if (IncreasedModifiers.Count > 0)
            {
                // Shows the summed percent together with the clamped factor. For example, an
                // IncreasedSum of 0.5 prints "+50.0% -> (x1.50)".
                sb.AppendLine($"  ├── Tier 2 (Additive %): {(IncreasedSum >= 0 ? "+" : "")}{IncreasedSum * 100f:F1}% -> (x{AdditiveFactor:F2})");
                foreach (var mod in IncreasedModifiers)
                {
                    sb.AppendLine($"  │   └── {mod.Source}: {(mod.Value >= 0 ? "+" : "")}{mod.Value * 100f:F1}%");
                }
            }

            if (Multipliers.Count > 0)
            {
                sb.AppendLine($"  ├── Tier 3 (Multipliers): x{MultiplierProduct:F2}");
                foreach (var mod in Multipliers)
                {
                    sb.AppendLine($"  │   └── {mod.Source}: x{mod.Value:F2}");
                }
            }

            // The final line shows two decimals, while the header rounds the same value to one.
            sb.Append($"  └── Final: <color=yellow>{FinalValue:F2}</color>");
            return sb.ToString();
        }
    }
}
