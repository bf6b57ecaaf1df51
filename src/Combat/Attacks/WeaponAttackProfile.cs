using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingLib.Combat.Attacks
{
    /// <summary>
    /// Data container defining multipliers for the steps of a weapon attack.
    /// </summary>
    public class WeaponAttackProfile
    {
        /// <summary>
        /// Step-by-step multiplier configs mapping step keys (e.g. "primary_1", "primary_2", "primary_3", "secondary")
        /// to their attack specs.
        /// </summary>
        public Dictionary<string, AttackStepModifiers> Steps { get; } = new Dictionary<string, AttackStepModifiers>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Retrieves the specific step modifiers for a given step key. Returns default configuration if missing.
        /// </summary>
        public AttackStepModifiers GetStep(string stepKey)
        {
            // Missing or empty keys get a fresh default step with multiplier 1 and cleave 0.375;
            // edits to it are not stored in the profile.
            if (string.IsNullOrEmpty(stepKey)) return new AttackStepModifiers(1f, 0.375f);
            return Steps.TryGetValue(stepKey, out var step) ? step : new AttackStepModifiers(1f, 0.375f);
        }

        /// <summary>
        /// Retrieves the damage multiplier for a specific damage type within a specific attack step.
        /// </summary>
        public float GetMultiplier(string stepKey, DamageType type)
        {
            return GetStep(stepKey).GetMultiplier(type);
        }

        /// <summary>
        /// Creates/initializes a new step key in the profile.
        /// </summary>
        public void AddStep(string stepKey, float defaultMultiplier, float cleave = 0.375f)
        {
            // Replaces any existing step with the same key, discarding its type overrides.
            if (string.IsNullOrEmpty(stepKey)) return;
            Steps[stepKey] = new AttackStepModifiers(defaultMultiplier, cleave);
        }

        /// <summary>
        /// Assigns a damage type multiplier override for a specific step key.
        /// </summary>
        public void SetTypeMultiplier(string stepKey, DamageType type, float multiplier)
        {
            if (string.IsNullOrEmpty(stepKey)) return;
            // Setting an override on an unknown key creates the step with default multiplier 1 and
            // cleave 0.375 first.
            if (!Steps.TryGetValue(stepKey, out var step))
            {
                step = new AttackStepModifiers(1f, 0.375f);
                Steps[stepKey] = step;
            }
            step.SetMultiplier(type, multiplier);
        }

        public int StepCount => Steps.Count;

        public bool HasSecondary => Steps.ContainsKey("secondary");

        /// <summary>
        /// The bare "secondary" key comes first, then "secondary_" keys in dictionary order.
        /// </summary>
        public IEnumerable<string> GetSecondaryStepKeys()
        {
            if (Steps.ContainsKey("secondary"))
                yield return "secondary";

            foreach (var key in Steps.Keys)
            {
                if (key.StartsWith("secondary_", StringComparison.OrdinalIgnoreCase))
                    yield return key;
            }
        }

        /// <summary>
        /// Counts keys by prefix, so it assumes primary steps are numbered without gaps.
        /// </summary>
        public int PrimaryChainLength => Steps.Keys.Count(k => k.StartsWith("primary_", StringComparison.OrdinalIgnoreCase));
    }
}
