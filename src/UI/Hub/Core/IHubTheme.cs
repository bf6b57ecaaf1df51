namespace VikingLib.UI.Hub.Core
{
	/// <summary>
	/// Palette, spacing and font sizes the layout solver and the renderer read. Sizes are in
	/// pixels. Unity-free, so themes can be inspected in unit tests.
	/// </summary>
	public interface IHubTheme
	{
		HubColor Accent { get; }
		HubColor AccentMuted { get; }
		HubColor Border { get; }
		HubColor ButtonBg { get; }
		HubColor CardBg { get; }
		HubColor SelectedCardBg { get; }
		HubColor InputBg { get; }
		HubColor TextPrimary { get; }
		HubColor TextMuted { get; }
		HubColor PositiveText { get; }
		HubColor NegativeText { get; }
		HubColor InfoText { get; }
		HubColor ProgressTrack { get; }
		HubColor ProgressFill { get; }
		HubColor HealthBarFill { get; }
		HubColor StaminaBarFill { get; }
		HubColor EitrBarFill { get; }
		HubColor WeightBarFill { get; }

		float Gap { get; }
		float SmallGap { get; }
		float CardPadding { get; }
		float PanelPadding { get; }
		float OuterMargin { get; }
		float TopBarHeight { get; }
		float FilterBarHeight { get; }
		float HeroHeaderHeight { get; }
		float RowHeight { get; }
		float BadgeHeight { get; }
		float ButtonHeight { get; }
		float ProgressBarHeight { get; }

		float FontTitle { get; }
		float FontHeading { get; }
		float FontSubheading { get; }
		float FontBody { get; }
		float FontCaption { get; }

		/// <summary>True: surfaces use the atlas nine-slices. False: flat colours on a white pixel.</summary>
		bool UseNineSliceSprites { get; }
	}
}
