/*
 * Runs the premium-time feature: the configurable list of purchasable items, the countdown of the
 * player's remaining premium time, and the purchase flow. The item list is loaded from config ids
 * by cloning each resolved resource under this object. Start attaches a RealtimeManager whose
 * callback subtracts seconds from the Session player's PremiumTimeRemaining, which
 * IsPremiumTimeEnabled reads. BuyPremiumTime checks the local balance and then either offers a way
 * to get more currency or sends a buy command at once. The server's reply sets the charged cost
 * and the new end and remaining values, then triggers the rewards popup.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;

public class PremiumTime : Singleton<PremiumTime>, IConfigResource {

    public List<PremiumTimeItem> premiumTimeItems;
    /// <summary>
    /// This category key is shared by GiveReward, the popup's GenerateUI and the final Clear in
    /// ShowRewardsPopUp.
    /// </summary>
    public string rewardCategory = "premium_time";

    public GameObject rewardsPopUpPrefab;

    /// <summary>
    /// The serialised form holds the items as id strings rather than object references.
    /// </summary>
    protected class PremiumTimeConfig : ConfigBase {
        public List<string> premiumTimeItems;
    }

    #region IConfigResource

    [SerializeField]
    ConfigId configId;

    public void GetConfig(ref ConfigBase o) {
        o = new PremiumTimeConfig();
        var config = o as PremiumTimeConfig;
        // The items are reduced to the id strings that LoadConfig later resolves through
        // ConfigResourceManager.
        config.premiumTimeItems = ConfigBase.Save(premiumTimeItems);
    }

    public void LoadConfig(object o) {
        var config = o as PremiumTimeConfig;
        // Ids that resolve to no resource are skipped; each resolved item is cloned and parented
        // under this object, and the clones become the listed items.
        premiumTimeItems = new List<PremiumTimeItem>();
        foreach(string id in config.premiumTimeItems) {
            PremiumTimeItem item = Singleton<ConfigResourceManager>.Instance.GetResource<PremiumTimeItem>(id);
            if(item != null) {
                GameObject go = GameObject.Instantiate(item.gameObject);
                go.transform.SetParent(transform);
                premiumTimeItems.Add(go.GetComponent<PremiumTimeItem>());
            }
        }
    }

    public void ApplyConfigPatches() {
        // Patches are applied only when a ConfigPatchManager singleton exists; otherwise the
        // serialized values stand.
        if(Singleton<ConfigPatchManager>.Instance != null) {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<PremiumTimeConfig>(this, false);
        }
    }

    /// <summary>
    /// This is null while no ConfigId has been assigned.
    /// </summary>
    public string Id { get { return configId == null ? null : configId.Value; } }

    public void ResetId() {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so each new component
    /// gets a fresh id.
    /// </summary>
    void Reset() {
        ResetId();
    }

    #endregion

    protected override void Awake() {
        base.Awake();

        // The patched config is in place during Awake, before Start sets up the countdown.
        ApplyConfigPatches();
    }

    void Start() {
        // The countdown is registered with a RealtimeManager added to this object, and the
        // callback receives an int number of seconds.
        RealtimeManager rm = gameObject.AddComponent<RealtimeManager>();
        rm.Add(DecrementSecondsPremiumTimeRemaining);
    }

    void DecrementSecondsPremiumTimeRemaining(int seconds) {
        // Nothing is subtracted once time has run out, and the result is clamped at zero. For
        // example, 5 remaining minus 10 seconds gives -5, which is stored as 0.
        if(Singleton<Session>.Instance.Player.PremiumTimeRemaining <= 0L) {
            return;
        }

        Singleton<Session>.Instance.Player.PremiumTimeRemaining -= seconds;

        if(Singleton<Session>.Instance.Player.PremiumTimeRemaining <= 0L) {
            Singleton<Session>.Instance.Player.PremiumTimeRemaining = 0L;
        }
    }

    public bool IsPremiumTimeEnabled() {
        return Singleton<Session>.Instance.Player.PremiumTimeRemaining > 0L;
    }

    public void BuyPremiumTime(PremiumTimeItem item) {
        // For any currency other than the three handled, the balance stays 0 and the message key
        // stays empty.
        int dosh = 0;
        string errorMsg = string.Empty;
        switch(item.currency) {
            case Globals.ECurrency.Gems:
                dosh = Singleton<Session>.Instance.Player.Gems;
                errorMsg = "NOT_ENOUGH_GEMS_USE_SHOP";
                break;
            case Globals.ECurrency.Gold:
                dosh = Singleton<Session>.Instance.Player.Gold;
                errorMsg = "NOT_ENOUGH_GOLD_USE_CONVERSION";
                break;
            case Globals.ECurrency.Fragments:
                dosh = Singleton<Session>.Instance.Player.Fragments;
                errorMsg = "NOT_ENOUGH_FRAGMENTS_USE_SHOP";
                break;
        }
        // This action runs only from the Yes button. Gems refresh the shop filtered to gems; gold
        // closes the shop and opens gold conversion; fragments close the shop and open the pit.
        Action act = () => {
            switch(item.currency) {
                case Globals.ECurrency.Gems:
                    Singleton<ShopUI>.Instance.ContentFilter = ShopUI.ShopContentFilter.Gems;
                    Singleton<ShopUI>.Instance.Refresh();
                    break;
                case Globals.ECurrency.Gold:
                    Singleton<Shop>.Instance.SM.SendEvent("Close");
                    Singleton<GoldConversion>.Instance.Open();
                    break;
                case Globals.ECurrency.Fragments:
                    Singleton<Shop>.Instance.SM.SendEvent("Close");
                    Singleton<Pit>.Instance.ShowUI();
                    break;
            }};
        // The price is checked against the local balance only; the server's reply decides what is
        // actually charged.
        if(item.price > dosh) {
            Singleton<MessageBoxManager>.Instance.Enqueue(
                errorMsg.Localise(),
                false,
                new List<MessageBox.ButtonData> {
                    new MessageBox.ButtonDataAction("FE_YES".Localise(), 
                        (MessageBox.ButtonData o) => { 
                            act();
                        }, MessageBox.ButtonData.ButtonType.Generic),
                    new MessageBox.ButtonDataAction("FE_NO".Localise(), 
                        (MessageBox.ButtonData o) => { 
                        }, MessageBox.ButtonData.ButtonType.Cancel),
            });
            return;
        }
        // The connecting overlay stays up until the validate callback pops it.
        Singleton<ConnectingUI>.Instance.Push();
        CommandManager.Command cmd = new CommandManager.Command();
        cmd.cmd = "buy_premium_time";
        cmd.args.Add("premiumTimeItem", item.Id);
        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(cmd);
        packet.validate = (response) => {
            Singleton<ConnectingUI>.Instance.Pop();
            APPDebug.Log(APPDebug.Category.DEFAULT, "Server " + " response: " + response);
            JArray respArray = response as JArray;
            // The response is read as an array whose first element carries the command result
            // under "resp".
            JObject resp = respArray[0]["resp"] as JObject;
            // The server's cost is what gets deducted, even when it differs from item.price; a
            // mismatch is only logged.
            int cost = (int)resp["cost"];
            if(cost != item.price) {
                APPDebug.Log(APPDebug.Category.IO, "Expected: " + item.price + ", Server: " + cost);
            }
            Reward.RewardType rewardType = Reward.RewardType.Gems;
            switch(item.currency) {
                case Globals.ECurrency.Gems:
                    Singleton<Session>.Instance.Player.Gems -= cost;
                    Singleton<Session>.Instance.Player.TotalGemsSpent += cost;
                    rewardType = Reward.RewardType.Gems;
                    break;
                case Globals.ECurrency.Gold:
                    Singleton<Session>.Instance.Player.Gold -= cost;
                    Singleton<Session>.Instance.Player.TotalGoldSpent += cost;
                    rewardType = Reward.RewardType.Gold;
                    break;
                case Globals.ECurrency.Fragments:
                    Singleton<Session>.Instance.Player.Fragments -= cost;
                    Singleton<Session>.Instance.Player.TotalFragmentsSpent += cost;
                    rewardType = Reward.RewardType.Fragments;
                    break;
            }
            // The end and remaining times come straight from the server and overwrite whatever
            // value the local countdown had reached.
            long premiumTimeEnd = (long)resp["premiumTimeEnd"];
            long premiumTimeRemaining = (long)resp["premiumTimeRemaining"];
            Singleton<Session>.Instance.Player.PremiumTimeEnd = premiumTimeEnd;
            Singleton<Session>.Instance.Player.PremiumTimeRemaining = premiumTimeRemaining;
            Analytics.OnBuyPremiumTime(cost, rewardType, item);
            // Both the bonus-loot and the double-loot quest hooks fire on every premium-time
            // purchase.
            Singleton<QuestManager>.Instance.OnBonusLootActivated();
            Singleton<QuestManager>.Instance.OnDoubleLootActivated();

            ShowRewardsPopUp(item);

            return true;
        };
        // The packet is sent with SendImmediate instead of AddPacket, which the profile screen's
        // commands use.
        Singleton<CommandManager>.Instance.SendImmediate(packet);
    }

    public void ShowRewardsPopUp(PremiumTimeItem item)
    {
        // A temporary Reward component on the Session object grants the item under rewardCategory
        // and is destroyed right after.
        Reward reward = Singleton<Session>.Instance.gameObject.AddComponent<Reward>();
        reward.rewardType = Reward.RewardType.PremiumTimeItem;
        reward.premiumTimeItem = item;
        reward.GiveReward(rewardCategory, false, true);
        GameObject.Destroy(reward);

        // The popup is parented under the shop UI and destroys itself when dismissed. If the
        // prefab has no RewardsReceivedUI, the instance is left unparented.
        GameObject rewards_ui_go = GameObject.Instantiate(rewardsPopUpPrefab);
        RewardsReceivedUI rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();
        if (rewards_ui)
        {
            rewards_ui.transform.SetParent(Singleton<ShopUI>.Instance.transform, false);
            rewards_ui.GenerateUI(rewardCategory);
            rewards_ui.SetupDismissButtons(() =>
            {
                GameObject.Destroy(rewards_ui_go);
            });
        }
        // Clear runs after GenerateUI has been called with the same category.
        Singleton<ReceivedRewardsManager>.Instance.Clear(rewardCategory);
    }
}
