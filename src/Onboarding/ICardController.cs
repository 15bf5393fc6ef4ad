namespace Onboarding
{
	/// <summary>
	/// An onboarding step that decides which of the player's cards the battle shows.
	/// </summary>
	public interface ICardController
	{
		bool CanShowCards();
		bool CanShowCard(int i);
	}
}
