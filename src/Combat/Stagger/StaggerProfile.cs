namespace VikingLib.Combat.Stagger
{
    /// <summary>
    /// Represents the physical and behavioral stagger profile of a specific creature/entity.
    /// </summary>
    public sealed class StaggerProfile
    {
        /// <summary>
        /// The mathematical threshold of accumulated poise damage required to break out of balance.
        /// </summary>
        public float PoiseThreshold { get; }

        /// <summary>
        /// Scale factor applied to the stagger timer. Lower values result in shorter, more fluid staggers.
        /// </summary>
        public float DurationMultiplier { get; }
        /// <summary>
        /// Indicates whether the creature has native "stagger" animations/states defined in its zAnimator and metarig.
        /// If false, VikingLib will fallback to an artificial stun (freeze) accompanied by VFX.
        /// </summary>
        public bool HasNativeAnimation { get; }

        /// <summary>
        /// The threshold is stored as given, with no validation.
        /// </summary>
        public StaggerProfile(float poiseThreshold, float durationMultiplier = 1f, bool hasNativeAnimation = true)
        {
            PoiseThreshold = poiseThreshold;
            // A non-positive duration falls back to 1 so that the stagger still lasts long enough
            // to be seen.
            DurationMultiplier = durationMultiplier > 0.001f ? durationMultiplier : 1f;
            HasNativeAnimation = hasNativeAnimation;
        }
    }
}
