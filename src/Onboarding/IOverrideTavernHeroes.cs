namespace Onboarding
{
	/// <summary>
	/// An onboarding step that restricts the tavern to one hero for hiring or training.
	/// </summary>
	public interface IOverrideTavernHeroes
	{
		bool RestrictTavernHeroes(bool hiring);
		Archetype GetAllowedArchetype(bool hiring);
	}
}
