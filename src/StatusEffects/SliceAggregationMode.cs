/*
 * Ways to combine slice values: none, sum, largest, or count.
 */
namespace VikingLib.StatusEffects
{
    public enum SliceAggregationMode
    {
        None,
        Sum,
        Max,
        Count
    }
}
