/// <summary>
/// Adds one progress per free pack opened; Go opens the shop on its card tab, tagging the source as
/// quest.
/// </summary>
public class ObjectiveOpenFreePack : ObjectiveBase
{
	public int OnFreePackOpened()
	{
		return (AddProgress(1));
	}

	public override string Description { get { return string.Format("Open {0} Free Pack(s)".Localise("DM_CLAIM_FREE_PACKS"), quantity); } }

    public override void	Go()
	{	
		Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "quest");
    }
}
