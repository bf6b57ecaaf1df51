using System;

namespace VikingLib.Stats
{
    /// <summary>
    /// Wraps a built-in stat type so stat access and modifier registration go through one typed
    /// token. This base class offers only the multiplier tier.
    /// </summary>
    public abstract class BaseStatToken
    {
        public CharacterStatType Type { get; }
        public string Name { get; }
        public string Description { get; }

        protected BaseStatToken(CharacterStatType type, string name, string description = "")
        {
            Type = type;
            Name = name;
            Description = description;
        }

        /// <summary>
        /// Built-in stats call GetStat without a default value, unlike custom tokens, which pass
        /// their own DefaultValue.
        /// </summary>
        public float Get(Character character) => CharacterStatManager.GetStat(character, Type);

        public StatTrace GetTrace(Character character) => CharacterStatManager.GetTrace(character, Type);

        /// <summary>
        /// Applies or amplifies a true, independent multiplier (Tier 3).
        /// </summary>
        public void AddMultiplier(Character character, float multiplier, string source, Func<Character, bool> condition = null, object owner = null)
        {
            CharacterStatManager.AddModifier(character, StatModifier.Multiplier(this, multiplier, source, condition, owner));
        }

        public void RemoveFromSource(Character character, string source)
        {
            CharacterStatManager.RemoveModifiersFromSource(character, source, Type);
        }

        public override string ToString() => Name;

        /// <summary>
        /// The implicit conversion lets a token be passed wherever a CharacterStatType is expected,
        /// which is why the enum overloads on StatModifier still accept tokens.
        /// </summary>
        public static implicit operator CharacterStatType(BaseStatToken token) => token.Type;
    }

    /// <summary>
    /// Represents a defensive damage mitigation/resistance percentage.
    /// </summary>
    public class ResistanceStat : BaseStatToken
    {
        public ResistanceStat(CharacterStatType type, string name, string description = "")
            : base(type, name, description) { }
    }

    /// <summary>
    /// Base class for offensive or functional scalar statistics that support Increased (Tier 2) modifiers.
    /// </summary>
    public abstract class StatToken : BaseStatToken
    {
        /// <summary>
        /// Adds the additive-percent tier on top of the multiplier tier that the base class
        /// provides.
        /// </summary>
        protected StatToken(CharacterStatType type, string name, string description = "")
            : base(type, name, description) { }

        /// <summary>
        /// Applies or synergizes additive percentage bonus (e.g. 50% increased critical hit chance).
        /// Multiple sources and equipment pieces stack additively.
        /// </summary>
        public void AddIncreased(Character character, float percent, string source, Func<Character, bool> condition = null, object owner = null)
        {
            // Percent is a fraction, so 0.5 means +50%.
            CharacterStatManager.AddModifier(character, StatModifier.Increased(this, percent, source, condition, owner));
        }
    }

    /// <summary>
    /// Represents a physical or meters/time unit stat that supports Flat (Tier 1) scalers.
    /// </summary>
    public class PhysicalStat : StatToken
    {
        public string Unit { get; }

        public PhysicalStat(CharacterStatType type, string name, string unit, string description = "")
            : base(type, name, description)
        {
            Unit = unit;
        }

        /// <summary>
        /// Applies or synergizes a flat base value addition (e.g. +50 max health).
        /// Multiple sources and equipment pieces stack flatly.
        /// </summary>
        public void AddFlat(Character character, float flatAmount, string source, Func<Character, bool> condition = null, object owner = null)
        {
            // This is the only built-in token that exposes the flat tier.
            CharacterStatManager.AddModifier(character, StatModifier.Flat(this, flatAmount, source, condition, owner));
        }
    }

    /// <summary>
    /// Represents abstract scalars or points stat (accuracy, scaling power) that supports additive increased (Tier 2) only.
    /// </summary>
    public class MultiplierStat : StatToken
    {
        public MultiplierStat(CharacterStatType type, string name, string description = "")
            : base(type, name, description) { }
    }

    /// <summary>
    /// Represents structural efficiency stats (crit multiplier, speed, area) that support additive increased (Tier 2) only.
    /// </summary>
    public class EfficiencyStat : StatToken
    {
        public EfficiencyStat(CharacterStatType type, string name, string description = "")
            : base(type, name, description) { }
    }
}
