/*
 * How a reapplied effect behaves: refresh, stack intensity, both, or ignore.
 */
namespace VikingLib.StatusEffects
{
    public enum StackPolicy
    {
        RefreshDurationOnly,
        IntensityOnly,
        IntensityAndRefresh,
        IgnoreIfActive
    }
}
