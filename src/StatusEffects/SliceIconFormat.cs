/*
 * Text formats for a slice icon, from percentages to stack counts.
 */
namespace VikingLib.StatusEffects
{
    public enum SliceIconFormat
    {
        Default,
        PositivePercent,
        NegativePercent,
        IntegerCeiling,
        SingleDecimal,
        StackCount
    }
}
