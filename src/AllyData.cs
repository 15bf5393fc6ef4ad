/// <summary>
/// This is used in the dungeon flows to track the health/lb/etc of the party members
/// </summary>
public class AllyData
{
	/// <summary>
	/// Health and limit break charge carried between fights in a dungeon flow.
	/// </summary>
	public int Health;
	public float LimitBreakCharge;

	public AllyData(int health, float lb)
	{
		Health = health;
		LimitBreakCharge = lb;
	}
}
