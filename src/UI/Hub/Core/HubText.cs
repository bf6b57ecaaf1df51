namespace VikingLib.UI.Hub.Core
{
	/// <summary>Text presets; each maps to one of the theme's font sizes.</summary>
	public enum TextStyle
	{
		Title,
		Heading,
		Subheading,
		Body,
		Caption,
		/// <summary>Body text in the theme's muted colour.</summary>
		Muted
	}

	public enum TextAlign
	{
		Left,
		Center,
		Right
	}
}
