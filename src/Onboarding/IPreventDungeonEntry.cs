namespace Onboarding
{
	/// <summary>
	/// An onboarding step that keeps the player out of some dungeons and says why.
	/// </summary>
	public interface IPreventDungeonEntry
	{
		bool CanEnterDungeon(DungeonBase d);
		void ShowMessage();
	}
}
