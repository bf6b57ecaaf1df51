/*
 * Tracks one attack's damage range for a fixed attacker and weapon, together with a log of how
 * that range changed. The constructor logs the starting 1.00 to 1.00 range. Each helper rewrites
 * LowerBound, UpperBound or both. Only when it is given a non-empty source does it then append a
 * RollStepRecord holding both bounds as they stand after the change. RolledFactor can be set only
 * from inside the assembly.
 */
using System;
using System.Collections.Generic;

namespace VikingLib.Combat.Roll
{
    /// <summary>
    /// A stateful, mutable container for tracking damage roll bounds and roll steps.
    /// </summary>
    public class DamageRollContext
    {
        public Character Attacker { get; }
        public ItemDrop.ItemData Weapon { get; }
        public Skills.SkillType SkillType { get; set; }

        // Named attack parameter
        public string AttackKey { get; set; } = "primary_1";
        public string AttackDisplayName { get; set; } = "Primary Hit 1";

        // Damage bounds
        public float LowerBound { get; set; } = 1.0f;
        /// <summary>
        /// Both bounds start at 1.0, so the range is a single value until a helper changes it;
        /// nothing here keeps LowerBound at or below UpperBound.
        /// </summary>
        public float UpperBound { get; set; } = 1.0f;

        // Roll result factor
        public float RolledFactor { get; internal set; } = 1.0f;

        // Execution steps history
        public List<RollStepRecord> Steps { get; } = new List<RollStepRecord>();

        /// <summary>
        /// Property initializers run before this body, so the initial step captures bounds of 1.0
        /// and 1.0, matching its fixed label.
        /// </summary>
        public DamageRollContext(Character attacker, ItemDrop.ItemData weapon, Skills.SkillType skillType)
        {
            Attacker = attacker;
            Weapon = weapon;
            SkillType = skillType;

            // Log initial step
            RecordStep("Initial Attack Power", "Base [1.00 .. 1.00]");
        }

        /// <summary>
        /// Logs a bound history entry.
        /// </summary>
        public void RecordStep(string source, string operation)
        {
            // The record stores the bounds as they are now, so callers log only after changing
            // them.
            Steps.Add(new RollStepRecord(source, operation, LowerBound, UpperBound));
        }

        // --- Fluent bound modification helpers ---

        public void MultiplyBounds(float factor, string source = "")
        {
            // Example: a range of 1.0 to 1.5 scaled by 1.2 becomes 1.2 to 1.8.
            LowerBound *= factor;
            UpperBound *= factor;
            // An empty source changes the bounds silently; the next recorded step still shows the
            // combined result.
            if (!string.IsNullOrEmpty(source))
            {
                RecordStep(source, $"Scale bounds x{factor:F2}");
            }
        }

        public void MultiplyLower(float factor, string source = "")
        {
            // Scaling one side alone can put LowerBound above UpperBound, for example 1.0 to 1.2
            // with a lower factor of 1.5; nothing reorders them.
            LowerBound *= factor;
            if (!string.IsNullOrEmpty(source))
            {
                RecordStep(source, $"Scale lower x{factor:F2}");
            }
        }

        public void MultiplyUpper(float factor, string source = "")
        {
            UpperBound *= factor;
            if (!string.IsNullOrEmpty(source))
            {
                RecordStep(source, $"Scale upper x{factor:F2}");
            }
        }

        public void SetBounds(float lower, float upper, string source = "")
        {
            // Values are taken as given, with no ordering or range check.
            LowerBound = lower;
            UpperBound = upper;
            if (!string.IsNullOrEmpty(source))
            {
                RecordStep(source, $"Set bounds [{lower:F2} .. {upper:F2}]");
            }
        }

        public void SetConstant(float value, string source = "")
        {
            LowerBound = value;
            UpperBound = value;
            if (!string.IsNullOrEmpty(source))
            {
                RecordStep(source, $"Constant {value:F2}");
            }
        }

        public void RaiseFloor(float minimum, string source = "")
        {
            // This can only raise the floor: a floor of 0.8 with minimum 0.9 becomes 0.9, while
            // 1.1 stays 1.1. A step is still logged when nothing changed.
            LowerBound = Math.Max(LowerBound, minimum);
            if (!string.IsNullOrEmpty(source))
            {
                RecordStep(source, $"Raise floor to {minimum:F2}");
            }
        }
    }
}
