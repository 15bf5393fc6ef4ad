/// <summary>
/// Shows one booster card (FeederCard), as OnDemandPictureButton does.
/// </summary>
public class FeederCardButton : OnDemandPictureButton<FeederCard>, IOnDemandDisplayStatus
{
	public bool isReadyToDisplay
	{
		get { return loaded && (FrontCanvas == null || FrontCanvas.alpha >= 1f || !IsFacingFront()); }
	}

	protected override string GetTitle(FeederCard c)
	{
		return c.FeederName;
	}

	protected override OnDemandSprite GetSprite(FeederCard c)
	{
		return c.sprite;
	}
}
