using System;

namespace VikingLib.Combat.Roll
{
    /// <summary>
    /// Represents a single step in the damage roll calculation pipeline.
    /// </summary>
    public class RollStepRecord
    {
        /// <summary>
        /// Source of this modification (e.g. "Skill: Clubs (76)", "Attack: Hit 2/3").
        /// </summary>
        public string Source { get; }

        /// <summary>
        /// Operation performed (e.g. "Add +0.1%", "Scale x1.20", "Base 0.6 - 1.2").
        /// </summary>
        public string Operation { get; }

        /// <summary>
        /// Resulting lower bound multiplier after this step.
        /// </summary>
        public float ResultingLower { get; }

        /// <summary>
        /// Resulting upper bound multiplier after this step.
        /// </summary>
        public float ResultingUpper { get; }

        public RollStepRecord(string source, string operation, float resultingLower, float resultingUpper)
        {
            // Empty sources show as "Unknown" and empty operations as "", so Format never
            // dereferences null.
            Source = string.IsNullOrEmpty(source) ? "Unknown" : source;
            Operation = string.IsNullOrEmpty(operation) ? "" : operation;
            ResultingLower = resultingLower;
            ResultingUpper = resultingUpper;
        }

        /// <summary>
        /// Formats the step as a readable log line. If padSource > 0, pads the source tag for column alignment.
        /// </summary>
        public string Format(int padSource = 0)
        {
            string sourceTag = $"[{Source}]";
            // Padding covers the brackets too; a tag longer than padSource is left at full length.
            if (padSource > 0)
            {
                sourceTag = sourceTag.PadRight(padSource);
            }

            // Base steps are shown without resulting bounds
            if (Operation.StartsWith("Base", StringComparison.OrdinalIgnoreCase))
            {
                return $"{sourceTag} {Operation}";
            }

            return $"{sourceTag} {Operation} -> [{ResultingLower:F2} .. {ResultingUpper:F2}]";
        }

        public override string ToString() => Format(0);
    }
}
