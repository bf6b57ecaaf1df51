using System.Collections.Generic;

namespace VikingLib.Combat.Attacks
{
    /// <summary>
    /// Configurable modifiers for a single attack step (e.g. Primary Hit 1, Primary Hit 2, Secondary Attack).
    /// Supports default multipliers, per-DamageType multipliers, stamina overrides, cleave values, 
    /// and status effects applied on hit.
    /// </summary>
    public class AttackStepModifiers
    {
        /// <summary>
        /// Default multiplier applied to all damage types if no per-type override is defined. (1.0 = 100%)
        /// </summary>
        public float DefaultMultiplier { get; set; } = 1.0f;

        /// <summary>
        /// Dictionary of per-damage-type multiplier overrides (e.g. Chop = 1.4f, Blunt = 0.8f).
        /// </summary>
        public Dictionary<DamageType, float> TypeMultipliers { get; } = new Dictionary<DamageType, float>();

        /// <summary>
        /// Optional explicit damage type to replace ALL damage with (after scaling). 
        /// E.g. Overhead Finisher fully converted to Blunt.
        /// </summary>
        public DamageType? OverrideDamageType { get; set; }

        /// <summary>
        /// Optional stamina cost override for this step (replaces base m_attack.m_attackStamina).
        /// </summary>
        public float? StaminaCost { get; set; }

        /// <summary>
        /// Optional eitr cost override for this step (replaces base m_attack.m_attackEitr).
        /// </summary>
        public float? EitrCost { get; set; }

        /// <summary>
        /// Cleave ratio override for overhead verticality mapping.
        /// </summary>
        public float Cleave { get; set; } = 0.375f;

        /// <summary>
        /// Optional push force multiplier (1.0 = normal).
        /// </summary>
        public float? ForceMultiplier { get; set; }

        /// <summary>
        /// Optional stagger impulse multiplier (1.0 = normal).
        /// </summary>
        public float? StaggerMultiplier { get; set; }

        /// <summary>
        /// Optional status effect prefab name to apply on hit (e.g. "SE_Stagger", "SE_Burning", "SE_Wet").
        /// </summary>
        public string? OnHitStatusEffect { get; set; }

        /// <summary>
        /// Duration (seconds) of the on-hit status effect.
        /// </summary>
        public float StatusEffectDuration { get; set; } = 5.0f;

        /// <summary>
        /// Multiplier for on-hit status effect magnitude/value.
        /// </summary>
        public float StatusEffectValue { get; set; } = 1.0f;

        /// <summary>
        /// Optional label of a trait shown for this step.
        /// </summary>
        public string? TraitLabel { get; set; }

        /// <summary>
        /// Optional value of a trait shown for this step.
        /// </summary>
        public string? TraitValue { get; set; }

        /// <summary>
        /// Combined "Label: Value" trait text. Setting a text without a colon uses the label "Trait".
        /// </summary>
        public string? TraitDescription
        {
            get
            {
                // Returns "Label: Value" only when both parts are set; otherwise it returns
                // whichever one is set, or null.
                if (!string.IsNullOrEmpty(TraitLabel) && !string.IsNullOrEmpty(TraitValue))
                {
                    return TraitLabel + ": " + TraitValue;
                }
                return TraitLabel ?? TraitValue;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    TraitLabel = null;
                    TraitValue = null;
                    return;
                }
                int separator = value!.IndexOf(':');
                // A colon at index 0 means there is no label, so the whole text becomes the value
                // under "Trait".
                if (separator > 0)
                {
                    // Splits at the first colon only; "A: b: c" gives the label "A" and the value
                    // "b: c".
                    TraitLabel = value.Substring(0, separator).Trim();
                    TraitValue = value.Substring(separator + 1).Trim();
                    return;
                }
                TraitLabel = "Trait";
                TraitValue = value.Trim();
            }
        }

        /// <summary>
        /// The defaults match the property initializers, so new() and the defaults set on
        /// properties give the same result.
        /// </summary>
        public AttackStepModifiers(float defaultMultiplier = 1.0f, float cleave = 0.375f)
        {
            DefaultMultiplier = defaultMultiplier;
            Cleave = cleave;
        }

        /// <summary>
        /// Obtains the effective multiplier for a specific damage type.
        /// </summary>
        public float GetMultiplier(DamageType type)
        {
            // A per-type entry beats DefaultMultiplier even when it is 0.
            if (TypeMultipliers.TryGetValue(type, out float mult))
            {
                return mult;
            }
            return DefaultMultiplier;
        }

        /// <summary>
        /// Sets an explicit per-damage-type multiplier.
        /// </summary>
        public void SetMultiplier(DamageType type, float multiplier)
        {
            TypeMultipliers[type] = multiplier;
        }

        /// <summary>
        /// Checks if this step has any type-specific multiplier overrides.
        /// </summary>
        public bool HasTypeOverrides => TypeMultipliers.Count > 0;
    }
}
