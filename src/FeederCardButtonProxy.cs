/// <summary>
/// Stands in a scroll list for a booster's button, which is created only while visible.
/// </summary>
public class FeederCardButtonProxy : UIVisibilityProxy<FeederCard>, ICardFeederButton
{
	public ICardFeeder Feeder
	{
		get { return Content; }
	}
}
