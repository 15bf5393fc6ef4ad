/*
 * Base for real-money store offers bought through Google Play. It adds to a timed resource the
 * product id, discount or promotion settings, sort order and an optional premium time prize, and
 * carries them through IAPOfferConfig. It also reads the localized price from the shop's product
 * list and builds the server command that subclasses send from OnPurchase.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;
using AdvancedInspector;

public abstract class IAPOffer : TimedResource, IConfigResource
{
    public enum EOfferType
    {
        Gems1,
        Gems2,
        Gems3,
        Gems4,
        Gems5,
        Gems6,
        Subscription,
        MontyBreeSpecialOffer
    }

    public string iap;

    /// <summary>
    /// The inspector predicates below hide each of the two flags while the other is set, so the
    /// editor offers a discount or a promotion but not both at once.
    /// </summary>
    [Inspect("IsNotPromotion")]
    public bool isDiscountedOffer;
    [Inspect("IsDiscountedOffer")]
    public int discountPercentage;

    [Inspect("IsNotDiscountedOffer")]
    public bool isPromotion;
    [Inspect("IsPromotion")]
    public int promotionPercentage;

    public float order;

    public EOfferType spriteType;
    public string offerName;

    /// <summary>
    /// Stored in the config as a string through ConfigBase.Save and restored with ConfigBase.Load.
    /// </summary>
    public PremiumTimeItem premiumTimePrize;

    public abstract void OnPurchase(Prime31.GooglePurchase transaction);

    // Used by Inspector
    private bool IsDiscountedOffer() { return isDiscountedOffer; }
    private bool IsNotDiscountedOffer() { return !isDiscountedOffer; }
    private bool IsPromotion() { return isPromotion; }
    private bool IsNotPromotion() { return !isPromotion; }

    protected class IAPOfferConfig : TimedResource.TimedResourceConfig
    {
        public string iap;
        public bool isDiscountedOffer;
        public int discountPercentage;
        public bool isPromotion;
        public int promotionPercentage;
        public float order;
        public string premiumTimePrize;
    }
    public override void GetConfig(ref ConfigBase o)
    {
        // A subclass that passes in its own config object keeps that type; only a null argument
        // gets a plain IAPOfferConfig.
        if (o == null)
            o = new IAPOfferConfig();

        base.GetConfig(ref o);
        IAPOfferConfig config = o as IAPOfferConfig;

        config.iap = iap;
        config.order = order;
        config.isDiscountedOffer = isDiscountedOffer;
        config.discountPercentage = discountPercentage;
        config.isPromotion = isPromotion;
        config.promotionPercentage = promotionPercentage;
        config.premiumTimePrize = ConfigBase.Save(premiumTimePrize);
    }
    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        IAPOfferConfig config = o as IAPOfferConfig;

        iap = config.iap;
        order = config.order;
        isDiscountedOffer = config.isDiscountedOffer;
        discountPercentage = config.discountPercentage;
        isPromotion = config.isPromotion;
        promotionPercentage = config.promotionPercentage;
        premiumTimePrize = ConfigBase.Load<PremiumTimeItem>(config.premiumTimePrize);
    }

    public string Name
    {
        get
        {
            return offerName.Localise();
        }
    }

    public string Price
    {
        get
        {
            // Returns an empty string until Shop.Products is loaded or when no product id matches
            // iap; otherwise it returns the store's price text.
            if(Shop.Products != null)
            {
                Prime31.GoogleSkuInfo info = Shop.Products.Find((Prime31.GoogleSkuInfo x) => x.productId == iap);
                if (info != null)
                    return info.price;
            }

            return string.Empty;
        }
    }


    /// <summary>
    /// Packs the offer id, the Google receipt JSON and its signature, plus fixed store and
    /// publisher values, into a command named by the caller.
    /// </summary>
    protected CommandManager.Command BuildCommand(string command_name, Prime31.GooglePurchase transaction)
    {
        //build data 
        CommandManager.Command command = new CommandManager.Command
        {
            cmd = command_name,
            args = 
            { 
                {"offer", Id}, 
                {"receipt", transaction.originalJson }, 
                {"signature", transaction.signature }, 
                { "store", "google"}, 
                { "publisher", "kong" } 
            }
        };
        return command;
    }
}
