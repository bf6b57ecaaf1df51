/*
 * Holds the intermediate numbers of one stat evaluation, grouped by tier, and renders them as a
 * Unity rich-text tree. The caller fills the lists, sums and final value. Only BaseWithFlat and
 * AdditiveFactor are computed here, and nothing checks that the sums match their lists.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace VikingLib.Stats;

/// <summary>
/// Holds a detailed evaluation log of a single stat calculation.
/// </summary>
public class StatTrace
{
    public CharacterStatType StatType { get; set; }
    public string? CustomStatKey { get; set; }
    public float BaseValue { get; set; }
    public List<(string source, float amount)> FlatModifiers { get; } = new();
    public float FlatSum { get; set; }
    public float BaseWithFlat => BaseValue + FlatSum;
    public List<(string source, float amount)> IncreasedModifiers { get; } = new();
    public float IncreasedSum { get; set; }
    /// <summary>
    /// Clamped at zero so large negative increases can't flip the sign: IncreasedSum -1.5 gives
    /// max(0, -0.5) = 0, and 0.25 gives 1.25.
    /// </summary>
    public float AdditiveFactor => Mathf.Max(0f, 1f + IncreasedSum);
    public List<(string source, float amount)> Multipliers { get; } = new();
    /// <summary>
    /// Starts at 1, the identity for a product, so a trace with no multipliers reads x1.00.
    /// </summary>
    public float MultiplierProduct { get; set; } = 1f;
    public float FinalValue { get; set; }

    public string ToFormattedString()
    {
        var sb = new StringBuilder();
        // Custom stats are shown by key, built-in stats by enum name.
        var statName = string.IsNullOrEmpty(CustomStatKey) ? StatType.ToString() : CustomStatKey;
        sb.AppendLine($"<color=orange>{statName}</color>: <color=yellow>{FinalValue:F1}</color>");
        sb.AppendLine($"  ├── Base Value: {BaseValue:F1}");

        // Each tier section is printed only when it has entries, so empty tiers add no lines.
        if (FlatModifiers.Count > 0)
        {
            // Example: BaseValue 100 and FlatSum 20 print "+20.0 -> (120.0)".
            sb.AppendLine($"  ├── Tier 1 (Flat): {(FlatSum >= 0 ? "+" : "")}{FlatSum:F1} -> ({BaseWithFlat:F1})");
            foreach (var item in FlatModifiers) sb.AppendLine($"  │   └── {item.source}: {(item.amount >= 0 ? "+" : "")}{item.amount:F1}");
        }

        if (IncreasedModifiers.Count > 0)
        {
            // Increased amounts are fractions shown as percents: IncreasedSum 0.25 prints "+25.0%
            // -> (x1.25)".
            sb.AppendLine($"  ├── Tier 2 (Additive %): {(IncreasedSum >= 0 ? "+" : "")}{IncreasedSum * 100f:F1}% -> (x{AdditiveFactor:F2})");
            foreach (var item in IncreasedModifiers) sb.AppendLine($"  │   └── {item.source}: {(item.amount >= 0 ? "+" : "")}{item.amount * 100f:F1}%");
        }

        if (Multipliers.Count > 0)
        {
            sb.AppendLine($"  ├── Tier 3 (Multipliers): x{MultiplierProduct:F2}");
            foreach (var item in Multipliers) sb.AppendLine($"  │   └── {item.source}: x{item.amount:F2}");
        }

        sb.Append($"  └── Final: <color=yellow>{FinalValue:F2}</color>");
        return sb.ToString();
    }
}
