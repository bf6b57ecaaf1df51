using System;

namespace VikingLib.UI.Tooltip;

/// <summary>
/// Describes the item, quality and player for which a tooltip is currently being built.
/// </summary>
public class ItemTooltipContext
{
    /// <summary>Context of the tooltip currently being built, if any.</summary>
    public static ItemTooltipContext? Current { get; internal set; }

    public ItemDrop.ItemData Item { get; }

    public int QualityLevel { get; }

    public bool Crafting { get; }

    public float WorldLevel { get; }

    public Player Player { get; }

    /// <summary>
    /// The item is required and throws ArgumentNullException if null. The player is stored as given
    /// and may be null.
    /// </summary>
    public ItemTooltipContext(ItemDrop.ItemData item, int qualityLevel, bool crafting, float worldLevel, Player player)
    {
        Item = item ?? throw new ArgumentNullException(nameof(item));
        QualityLevel = qualityLevel;
        Crafting = crafting;
        WorldLevel = worldLevel;
        this.Player = player;
    }
}
