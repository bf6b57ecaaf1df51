namespace VikingLib.UI.Hub.Core
{
	/// <summary>One progress pip on a portal card (e.g. a filled mastery step).</summary>
	public sealed class HubPortalPip
	{
		public bool IsFilled { get; set; }

		/// <summary>Tone key: positive / negative / gold / flat.</summary>
		public string? ToneKey { get; set; }
	}
}
