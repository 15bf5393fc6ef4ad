/*
 * Adds a timed price cut to a store item. The percentage, discounted cost and sort order are
 * config values. The time left is worked out from the shop's purchase timestamp for this item and
 * the inherited totalSeconds, and GemPurchase.Cost reads IsActive to choose between the normal and
 * discounted cost.
 */
using AdvancedInspector;
using Newtonsoft.Json.Linq;
using System.Linq;
using UnityEngine;

public class Discount : StoreItemDuration
{
    public int discountPercentage;
    public int discountedCost;
    public float order;

	#region config item
		class DiscountConfig : StoreItemDurationConfig
		{
		    public int discountPercentage;
		    public int discountedCost;
		    public float order;
		}
		
		public override void GetConfig (ref ConfigBase o)
		{
		    // The DiscountConfig is created before the base call so that the base fills the
		    // derived object and the cast below does not yield null.
		    if(o == null)
		        o = new DiscountConfig();
		    
		    base.GetConfig(ref o);
		    DiscountConfig discount = o as DiscountConfig;
		    discount.discountPercentage = discountPercentage;
		    discount.discountedCost = discountedCost;
		    discount.order = order;
		}
		
		public override void LoadConfig (object o)
		{
		    base.LoadConfig (o);
		    DiscountConfig discount = o as DiscountConfig;
		    discountPercentage = discount.discountPercentage;
		    discountedCost = discount.discountedCost;
		    order = discount.order;
		}
    #endregion
 
    #region config item
    public override void ApplyConfigPatches()
    {
        if(ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<DiscountConfig>(this);
        }
    }
    #endregion

    protected override void Awake()
    {
        base.Awake();
    }

    public bool IsActive()
    {
        return (GetSecondsLeft() > 0);
    }

    public int GetSecondsLeft()
    {
        if (GetComponent<StoreItem>() != null 
			&& Shop.Instance != null 
			&& Shop.Instance.StoreItemTimeStamps.ContainsKey(this.GetComponent<StoreItem>().Id))
        {
			// The timestamp is divided by 1000 to match ServerTimeSeconds. With totalSeconds
			// 3,600, server time 10,000 and a stamp of 9,000,000, the result is 3,600 - 1,000 =
			// 2,600. Max clamps expired discounts to 0.
			int tempSeconds = (int)(totalSeconds - (Shop.Instance.ServerTimeSeconds - Shop.Instance.StoreItemTimeStamps[this.GetComponent<StoreItem>().Id]/1000));
            return Mathf.Max (0, tempSeconds);
        }
        
        // Without a StoreItem, a Shop, or a timestamp for this item, the discount counts as
        // expired.
        return 0;
    }
}
