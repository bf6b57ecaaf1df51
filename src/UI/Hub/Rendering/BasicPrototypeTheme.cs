/*
 * Implements IHubTheme with fixed values only. Each colour is parsed from its hex string once,
 * when an instance is built, while every size and font size is returned as a constant on each
 * read.
 */
using VikingLib.UI.Hub.Core;

namespace VikingLib.UI.Hub.Rendering;

/// <summary>
/// Plain prototype look: flat slate surfaces on a white pixel, no nine-slice art, slightly
/// tighter spacing.
/// </summary>
public sealed class BasicPrototypeTheme : IHubTheme
{
    /// <summary>
    /// Accent and ProgressFill use the same hex, as do InputBg and ProgressTrack, so progress bars
    /// match the accent and the input wells; change both lines together to keep that match.
    /// </summary>
    public HubColor Accent { get; } = HubColor.FromHex("#4FA3E0");
    public HubColor AccentMuted { get; } = HubColor.FromHex("#2B5F86");
    public HubColor Border { get; } = HubColor.FromHex("#4A5260");
    public HubColor ButtonBg { get; } = HubColor.FromHex("#2C313A");
    public HubColor CardBg { get; } = HubColor.FromHex("#22262DF2");
    public HubColor SelectedCardBg { get; } = HubColor.FromHex("#34404F");
    public HubColor InputBg { get; } = HubColor.FromHex("#15181C");
    public HubColor TextPrimary { get; } = HubColor.FromHex("#E6E9EE");
    public HubColor TextMuted { get; } = HubColor.FromHex("#9AA3AF");
    public HubColor PositiveText { get; } = HubColor.FromHex("#7BD88F");
    public HubColor NegativeText { get; } = HubColor.FromHex("#F07A7A");
    public HubColor InfoText { get; } = HubColor.FromHex("#7FC4F5");
    public HubColor ProgressTrack { get; } = HubColor.FromHex("#15181C");
    public HubColor ProgressFill { get; } = HubColor.FromHex("#4FA3E0");
    public HubColor HealthBarFill { get; } = HubColor.FromHex("#D9534F");
    public HubColor StaminaBarFill { get; } = HubColor.FromHex("#F0C040");
    public HubColor EitrBarFill { get; } = HubColor.FromHex("#8E6CE0");
    public HubColor WeightBarFill { get; } = HubColor.FromHex("#8A939E");

    /// <summary>
    /// Each spacing value is a little smaller than in OakBronzeTheme (Gap 10 against 12, RowHeight
    /// 26 against 28), except OuterMargin, which both themes set to 20.
    /// </summary>
    public float Gap => 10f;
    public float SmallGap => 4f;
    public float CardPadding => 12f;
    public float PanelPadding => 12f;
    public float OuterMargin => 20f;
    public float TopBarHeight => 56f;
    public float FilterBarHeight => 40f;
    public float HeroHeaderHeight => 88f;
    public float RowHeight => 26f;
    public float BadgeHeight => 20f;
    public float ButtonHeight => 32f;
    public float ProgressBarHeight => 12f;

    public float FontTitle => 26f;
    public float FontHeading => 19f;
    public float FontSubheading => 17f;
    public float FontBody => 15f;
    public float FontCaption => 13f;

    public bool UseNineSliceSprites => false;
}
