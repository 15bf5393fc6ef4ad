/*
 * Completes Google Play in-app purchases of gem packs and gem subscriptions. OnPurchase wraps the
 * receipt in a server command built by IAPOffer.BuildCommand and sends it at once. The packet's
 * validate callback then applies the server's reply to the player's session, refreshes the shop,
 * reports the sale to analytics and consumes the product. GemSubscriptionOffer reuses the gem
 * offer config, adds subscription timing, and hands the purchase to SubscriptionsManager instead
 * of crediting gems. Each config class derives from the one above it, and each GetConfig creates
 * its own type before calling the base, so every level writes into one object.
 */
using Newtonsoft.Json.Linq;
using Prime31;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GemOffer : IAPOffer
{
    protected class GemOfferConfig : IAPOfferConfig
    {
        public int quantity;                 // the amount of extras added to the player's kitty
        public int displayedQuantity;
        public bool oneOff;
        /// <summary>
        /// Holds ids of the hidden offers, which ConfigBase.Save and Load convert from and to
        /// GemOffer references.
        /// </summary>
        public List<string> hidesOffers = new List<string>();
    }
    /// <summary>
    /// This field is not copied into the config, so config patches leave it unchanged.
    /// </summary>
    public int requiredShopTier;
    public int quantity;                 // the amount of extras added to the player's kitty
    public int displayedQuantity;
    public bool oneOff;
    /// <summary>
    /// Offers listed here are stored in the config as ids through hidesOffers.
    /// </summary>
    public List<GemOffer> hidesOffers;

    #region config item
    public override void GetConfig(ref ConfigBase o)
    {
        // The derived type is created here so that base.GetConfig, which receives it by ref, fills
        // the same object and the cast below does not yield null.
        if (o == null)
            o = new GemOfferConfig();

        base.GetConfig(ref o);
        GemOfferConfig offer_config = o as GemOfferConfig;

        offer_config.quantity = quantity;
        offer_config.displayedQuantity = displayedQuantity;
        offer_config.oneOff = oneOff;
        offer_config.hidesOffers = ConfigBase.Save<GemOffer>(hidesOffers);
    }
    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        GemOfferConfig offer_config = o as GemOfferConfig;

        quantity = offer_config.quantity;
        displayedQuantity = offer_config.displayedQuantity;
        oneOff = offer_config.oneOff;
        hidesOffers = ConfigBase.Load<GemOffer>(offer_config.hidesOffers);
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<GemOfferConfig>(this);
        }
    }
    #endregion

    #region billing item
    public override void OnPurchase(GooglePurchase transaction)
    {
        // Unity appends "(Clone)" to instantiated objects, so stripping it reports the prefab name
        // in analytics.
        Analytics.OnNavAction("store", "gems", Shop.Instance.NavActionOrigin, "start_purchase " + this.name.Replace("(Clone)", string.Empty));

        CommandManager.Command command = BuildCommand("buy_gem_offer", transaction);
        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        // Runs on the server reply. The reply is a JSON array whose first element's resp object
        // holds the gem amount, the premium time values and any gifted premium time id.
        packet.validate = (object response) =>
        {

            //read data from server
            APPDebug.Log(APPDebug.Category.Shop, "Server  response: " + response);
            var array = response as JArray;
            JObject resp = array[0]["resp"] as JObject;
            var retry = (bool)resp["retry"];
            var gems = (int)resp["gems"];

            // The gem count comes from the server, not from quantity, so the player is credited
            // with whatever the server granted.
            Session.Instance.Player.Gems += gems;
            Session.Instance.Player.TotalGemsBought += gems;
            Session.Instance.Player.AddPurchasedOffer(Id);
            // Pulls fresh shop data and refreshes the shop UI when it arrives; Shop.Ready is set
            // right away without waiting for the pull.
            Shop.Instance.Pull(() => { ShopUI.Instance.Refresh(); }, true);
            Shop.Ready = true;

            //handle gifting here as well
            long premiumTimeEnd = (long)resp["premiumTimeEnd"];
            long premiumTimeRemaining = (long)resp["premiumTimeRemaining"];

            // The player's premium time values are overwritten with the server's, since the reply
            // can carry gifted premium time.
            Session.Instance.Player.PremiumTimeEnd = premiumTimeEnd;
            Session.Instance.Player.PremiumTimeRemaining = premiumTimeRemaining;

            // An absent premiumTimeGifted key becomes an empty string. So when a prize is
            // configured and nothing was gifted, the ids differ and the error branch logs.
            string data = resp["premiumTimeGifted"] != null ? resp["premiumTimeGifted"].ToString() : string.Empty;
            if (premiumTimePrize != null)
            {
                if (data.Equals(premiumTimePrize.Id))
                {
                    // Adds the prize's duration to the gifted total before showing the reward
                    // popup.
                    Session.Instance.Player.TotalPremiumTimeGifted += premiumTimePrize.GetDurationInSeconds();
                    PremiumTime.Instance.ShowRewardsPopUp(premiumTimePrize);
                }
                else
                    APPDebug.LogError("Gifted premium time is different on client");
            }

            //get gameData and send the analytics
            Dictionary<string, object> gameData = new Dictionary<string, object>();
            gameData.Add("type", this.name.Replace("(Clone)", string.Empty));
            
            // Discount and promotion percentages are reported as 0 unless their flag is set, so
            // analytics receives both keys either way.
            if (isDiscountedOffer)
            {
                gameData.Add("discount_percent", discountPercentage);
            }
            else
            {
                gameData.Add("discount_percent", 0);
            }
             
            if(isPromotion)
            {
                gameData.Add("promotion_percent", promotionPercentage);
            }
            else
            {
                gameData.Add("promotion_percent", 0);
            }

            gameData.Add("context_of_offer", "storefront"); ;
            gameData.Add("hard_currency_change", gems);
            gameData.Add("soft_currency_change", 0);

            // Reports the sale with the store's original receipt JSON and its signature.
            KongregateAPI.GetAPI().Analytics.FinishPurchase("SUCCESS", transaction.originalJson, gameData, transaction.signature);

            // Consuming the product on Google Play lets the same gem pack be bought again; this
            // happens only inside the reply handler, after the gems were credited.
            GoogleIAB.consumeProduct(transaction.productId);

            Analytics.OnPurchaseGemOffer(this);

            Analytics.OnNavAction("store", "gems", Shop.Instance.NavActionOrigin, "complete_purchase " + this.name.Replace("(Clone)", string.Empty));

            return true;
        };
        // Nothing is credited locally until the validate callback runs on the reply.
        CommandManager.Instance.SendImmediate(packet);
    }
    #endregion
}

/// <summary>
/// Subscription variant of the gem offer. It sends a different server command, credits no gems in
/// the client, and registers the subscription with SubscriptionsManager once the server replies.
/// </summary>
public class GemSubscriptionOffer : GemOffer
{
    private class GemSubscriptionOfferConfig : GemOfferConfig
    {
        public int durationInSeconds;
        public int collectionIntervalInSeconds;
        public int secondsLeftToDisplayDiscountedOffer;
        public string discountedOffer;
        public int maxStaminaIncreasePercentage;
    }

    public int durationInSeconds;
    public int collectionIntervalInSeconds;
    public int secondsLeftToDisplayDiscountedOffer;
    /// <summary>
    /// Stored in the config as an id via ConfigBase.Save and loaded back as a GemSubscriptionOffer.
    /// </summary>
    public GemSubscriptionOffer discountedOffer;
    public int maxStaminaIncreasePercentage = 0;

    /// <summary>
    /// Gives whole days by integer division, so 2,592,000 seconds gives 30 and 100,000 gives 1.
    /// </summary>
    public int DurationInDays { get { return durationInSeconds / (24 * 3600); } }

    #region config item
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new GemSubscriptionOfferConfig();

        base.GetConfig(ref o);
        GemSubscriptionOfferConfig offer_config = o as GemSubscriptionOfferConfig;

        offer_config.durationInSeconds = durationInSeconds;
        offer_config.collectionIntervalInSeconds = collectionIntervalInSeconds;
        offer_config.secondsLeftToDisplayDiscountedOffer = secondsLeftToDisplayDiscountedOffer;
        offer_config.discountedOffer = ConfigBase.Save(discountedOffer);
        offer_config.maxStaminaIncreasePercentage = maxStaminaIncreasePercentage;
    }
    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        GemSubscriptionOfferConfig offer_config = o as GemSubscriptionOfferConfig;

        durationInSeconds = offer_config.durationInSeconds;
        collectionIntervalInSeconds = offer_config.collectionIntervalInSeconds;
        secondsLeftToDisplayDiscountedOffer = offer_config.secondsLeftToDisplayDiscountedOffer;
        discountedOffer = ConfigBase.Load<GemSubscriptionOffer>(offer_config.discountedOffer);
        maxStaminaIncreasePercentage = offer_config.maxStaminaIncreasePercentage;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<GemSubscriptionOfferConfig>(this);
        }
    }
    #endregion

    #region billing item
    public override void OnPurchase(GooglePurchase transaction)
    {
        Analytics.OnNavAction("store", "gems", Shop.Instance.NavActionOrigin, "start_purchase " + this.name.Replace("(Clone)", string.Empty));

        CommandManager.Command command = BuildCommand("buy_subscription_offer", transaction);
        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = (object response) =>
        {
            // Pops the connecting overlay as soon as the reply arrives, before any reply data is
            // read.
            ConnectingUI.Instance.Pop();
            APPDebug.Log(APPDebug.Category.Shop, "Server  response: " + response);
            var array = response as JArray;
            JObject resp = array[0]["resp"] as JObject;
            var retry = (bool)resp["retry"];

            Session.Instance.Player.AddPurchasedOffer(Id);

            //get gameData and send the analytics
            Dictionary<string, object> gameData = new Dictionary<string, object>();
            gameData.Add("type", this.name.Replace("(Clone)", string.Empty));

            if (isDiscountedOffer)
            {
                gameData.Add("discount_percent", discountPercentage);
            }
            else
            {
                gameData.Add("discount_percent", 0);
            }
             
            gameData.Add("context_of_offer", "storefront");
            // This callback changes no currency, so both analytics deltas are 0.
            gameData.Add("hard_currency_change", 0);
            gameData.Add("soft_currency_change", 0);

            KongregateAPI.GetAPI().Analytics.FinishPurchase("SUCCESS", transaction.originalJson, gameData, transaction.signature);

            GoogleIAB.consumeProduct(transaction.productId);

            Analytics.OnNavAction("store", "gems", Shop.Instance.NavActionOrigin, "complete_purchase " + this.name.Replace("(Clone)", string.Empty));

            //set new subscription
            SubscriptionsManager.Instance.OnBuySubscription(this);

            //store
            if(ShopUI.Instance != null && Shop.Instance.GetComponent<StateMachine>().CurrentState == "ShopOpen")
                Shop.Instance.Pull(() => { ShopUI.Instance.Refresh(); }, true);
            // Set whether or not the shop pull above ran; that pull happens only while the shop UI
            // exists and the shop's state machine is in ShopOpen.
            Shop.Ready = true;

            //start collecting
            SubscriptionsManager.Instance.DoCollect();
            
            // DoCollect above runs only after OnBuySubscription has registered this offer.
            return true;
        };
        CommandManager.Instance.SendImmediate(packet);
    }
    #endregion
}
