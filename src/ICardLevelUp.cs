/// <summary>
/// A card effect whose values grow with the card's (or ability's) level.
/// </summary>
public interface ICardLevelUp
{
	void ComputeLevelValues(int level);
	string GetLevelValueDescription(int level);
}
