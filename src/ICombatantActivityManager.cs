/// <summary>
/// Component beside Game that tells how many combatants are currently acting (Game.GetActiveCombatants).
/// </summary>
public interface ICombatantActivityManager
{
	void Reset();
	int GetActiveCombatants();
}
