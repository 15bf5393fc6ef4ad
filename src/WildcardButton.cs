using UnityEngine;

/// <summary>
/// Shows one wildcard (Wildcard), as OnDemandPictureButton does.
/// </summary>
public class WildcardButton : OnDemandPictureButton<Wildcard>
{
	public GameObject selected;

	protected override string GetTitle(Wildcard c)
	{
		return c.title.Localise();
	}

	protected override OnDemandSprite GetSprite(Wildcard c)
	{
		return c.sprite;
	}
}
