namespace Onboarding
{
	/// <summary>
	/// An onboarding step that disables locations on the world map while it runs.
	/// </summary>
	public interface IDisableMapItems
	{
		bool IsDisabled(FrontEnd.MapLocation location);
	}
}
