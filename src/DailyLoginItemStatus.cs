/// <summary>
/// Where a day of the daily login calendar stands against today; DailyLoginItem colours its tile by it.
/// </summary>
public enum DailyLoginItemStatus
{
	Past,
	Current,
	Future,
}
