namespace VikingLib.UI.Hub.Core
{
	/// <summary>One progress pip on a portal card (e.g. a filled mastery step).</summary>
	public sealed class HubPortalPip
	{
	}
}
