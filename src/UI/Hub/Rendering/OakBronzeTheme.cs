/*
 * Implements IHubTheme with fixed values: five colours come from the shared VikingHubTheme hex
 * constants and the rest from literal hex strings, each parsed once per instance. Sizes and font
 * sizes are constants, each a few units above those of BasicPrototypeTheme.
 */
using VikingLib.UI.Hub.Core;

namespace VikingLib.UI.Hub.Rendering;

/// <summary>
/// Default look: dark oak surfaces, bronze trim and amber accents, drawn with the atlas
/// nine-slices. Colours follow <see cref="VikingHubTheme"/>.
/// </summary>
public sealed class OakBronzeTheme : IHubTheme
{
    /// <summary>
    /// Accent and ProgressFill both read HexAmber, so editing that constant in VikingHubTheme
    /// recolours both here, while literal colours such as AccentMuted stay as they are.
    /// </summary>
    public HubColor Accent { get; } = HubColor.FromHex(VikingHubTheme.HexAmber);
    public HubColor AccentMuted { get; } = HubColor.FromHex("#6E4716");
    public HubColor Border { get; } = HubColor.FromHex("#6B5133A6");
    public HubColor ButtonBg { get; } = HubColor.FromHex("#291F17F5");
    public HubColor CardBg { get; } = HubColor.FromHex("#241C14F5");
    public HubColor SelectedCardBg { get; } = HubColor.FromHex("#423324");
    public HubColor InputBg { get; } = HubColor.FromHex("#140F0DFA");
    public HubColor TextPrimary { get; } = HubColor.FromHex(VikingHubTheme.HexParchment);
    public HubColor TextMuted { get; } = HubColor.FromHex(VikingHubTheme.HexMuted);
    public HubColor PositiveText { get; } = HubColor.FromHex("#98D19B");
    public HubColor NegativeText { get; } = HubColor.FromHex("#E58C86");
    public HubColor InfoText { get; } = HubColor.FromHex(VikingHubTheme.HexGold);
    public HubColor ProgressTrack { get; } = HubColor.FromHex("#1C130DEB");
    public HubColor ProgressFill { get; } = HubColor.FromHex(VikingHubTheme.HexAmber);
    public HubColor HealthBarFill { get; } = HubColor.FromHex("#B8392E");
    public HubColor StaminaBarFill { get; } = HubColor.FromHex("#E0B53A");
    public HubColor EitrBarFill { get; } = HubColor.FromHex("#7A5CC8");
    public HubColor WeightBarFill { get; } = HubColor.FromHex("#8C7A5B");

    public float Gap => 12f;
    public float SmallGap => 6f;
    public float CardPadding => 14f;
    public float PanelPadding => 16f;
    /// <summary>
    /// OuterMargin is 20 in both themes, the only size value the two share; every other gap, height
    /// and font size differs between them.
    /// </summary>
    public float OuterMargin => 20f;
    public float TopBarHeight => 60f;
    public float FilterBarHeight => 44f;
    public float HeroHeaderHeight => 96f;
    public float RowHeight => 28f;
    public float BadgeHeight => 22f;
    public float ButtonHeight => 36f;
    public float ProgressBarHeight => 14f;

    public float FontTitle => 28f;
    public float FontHeading => 20f;
    public float FontSubheading => 18f;
    public float FontBody => 16f;
    public float FontCaption => 14f;

    public bool UseNineSliceSprites => true;
}
