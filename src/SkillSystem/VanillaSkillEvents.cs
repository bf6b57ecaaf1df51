using System;

namespace VikingLib.SkillSystem
{
    /// <summary>
    /// Event arguments for skill-related events.
    /// </summary>
    public class SkillCancelEventArgs : EventArgs
    {
        /// <summary>
        /// Set to true to cancel the operation.
        /// </summary>
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// Event arguments for skill levelling events.
    /// </summary>
    public class SkillRaiseEventArgs : SkillCancelEventArgs
    {
        /// <summary>
        /// The skill gain multiplier.
        /// </summary>
        public float Factor { get; set; }

        /// <summary>
        /// Creates a new instance with the specified initial factor.
        /// </summary>
        public SkillRaiseEventArgs(float initialFactor)
        {
            // Starts at the caller's factor so handlers that leave it unchanged keep the original
            // gain.
            Factor = initialFactor;
        }
    }

    /// <summary>
    /// Events for VikingLib skill tracking.
    /// </summary>
    public static class SkillEvents
    {
        /// <summary>
        /// Fires when a skill level changes.
        /// </summary>
        public static event Action<Player, Skills.SkillType, float> OnSkillLevelChanged;

        /// <summary>
        /// Fires before a skill is raised, allowing cancellation or factor adjustment.
        /// </summary>
        public static event Action<Character, Skills.SkillType, SkillRaiseEventArgs> OnRaiseSkill;

        /// <summary>
        /// Fires before applying death skill penalty, allowing cancellation.
        /// </summary>
        public static event Action<Player, SkillCancelEventArgs> OnDeathPenalty;

        internal static void InvokeSkillLevelChanged(Player player, Skills.SkillType skill, float level)
        {
            // No-op when nobody is subscribed.
            OnSkillLevelChanged?.Invoke(player, skill, level);
        }

        /// <summary>
        /// Returns false when any handler cancels; otherwise writes the possibly adjusted factor
        /// back through the ref argument.
        /// </summary>
        internal static bool ShouldRaiseSkill(Character character, Skills.SkillType skill, ref float factor)
        {
            // With no subscribers the raise proceeds and the factor is left untouched, without
            // allocating args.
            if (OnRaiseSkill == null)
                return true;

            var args = new SkillRaiseEventArgs(factor);
            // All handlers share one args object, so later handlers see the factor and cancel flag
            // set by earlier ones.
            OnRaiseSkill(character, skill, args);

            // On cancel the factor is left unchanged, even if a handler edited it.
            if (args.Cancel)
                return false;

            factor = args.Factor;
            return true;
        }

        /// <summary>
        /// True means the penalty should be applied; any handler setting Cancel suppresses it.
        /// </summary>
        internal static bool ShouldApplyDeathPenalty(Player player)
        {
            if (OnDeathPenalty == null)
                return true;

            var args = new SkillCancelEventArgs();
            OnDeathPenalty(player, args);
            return !args.Cancel;
        }
    }
}
