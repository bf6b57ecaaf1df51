/*
 * Static hooks that let other code watch skill level changes, rescale or cancel a skill raise, and
 * cancel the death skill penalty. The internal methods fire these events and pass the handlers'
 * decision back to the caller.
 */
using System;

namespace VikingLib.SkillSystem
{
    public class SkillCancelEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class SkillRaiseEventArgs : SkillCancelEventArgs
    {
        public float Factor { get; set; }

        public SkillRaiseEventArgs(float initialFactor)
        {
            Factor = initialFactor;
        }
    }

    public static class SkillEvents
    {
        public static event Action<Player, Skills.SkillType, float> OnSkillLevelChanged;
        public static event Action<Character, Skills.SkillType, SkillRaiseEventArgs> OnRaiseSkill;
        public static event Action<Player, SkillCancelEventArgs> OnDeathPenalty;

        internal static void InvokeSkillLevelChanged(Player player, Skills.SkillType skill, float level)
        {
            OnSkillLevelChanged?.Invoke(player, skill, level);
        }

        /// <summary>
        /// All handlers share one args object, so each one sees the Factor and Cancel left by the
        /// handler before it. A cancel returns false and leaves factor untouched, and with no
        /// subscribers factor passes through unchanged.
        /// </summary>
        internal static bool ShouldRaiseSkill(Character character, Skills.SkillType skill, ref float factor)
        {
            if (OnRaiseSkill == null) return true;
            var args = new SkillRaiseEventArgs(factor);
            OnRaiseSkill.Invoke(character, skill, args);
            if (args.Cancel) return false;
            factor = args.Factor;
            return true;
        }

        internal static bool ShouldApplyDeathPenalty(Player player)
        {
            // Returns true unless some handler sets Cancel, so the penalty applies when nobody is
            // subscribed.
            if (OnDeathPenalty == null) return true;
            var args = new SkillCancelEventArgs();
            OnDeathPenalty.Invoke(player, args);
            return !args.Cancel;
        }
    }
}
