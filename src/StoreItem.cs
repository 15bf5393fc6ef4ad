/*
 * A store entry that tallies its rewards from sibling RewardContainer components, spawns list-row
 * and detail UIs from on-demand prefabs, and runs the purchase flow. Purchase hands off to a
 * GemPurchase component. OnPurchaseValidated then parses the server response, grants each reward,
 * logs analytics, shows a rewards popup and closes the detail UI. Spawned UIs get this item pushed
 * into each StoreItemUIBase on their root. Those components report back through OnUIDestroyed, so
 * the item can drop its reference and unload the matching prefab.
 */
using System.Collections;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;

public class StoreItem : MonoBehaviour, IConfigResource
{
    public bool oneOff;
    public List<StoreItem> hidesItems;
    public float order;
    public string itemName;
    public OnDemandGameObject listItemPrefab;
    public OnDemandGameObject contentUIPrefab;
    /// <summary>
    /// Live instances spawned from contentUIPrefab and listItemPrefab. Each is set back to null in
    /// OnUIDestroyed when its UI is destroyed.
    /// </summary>
    GameObject contentUI = null;
    GameObject listItem = null;

    [SerializeField]
    private ConfigId configId = null;

    private class StoreItemConfig : ConfigBase
    {
        public bool oneOff = false;
        public float order = 0.0f;
        public string itemName = string.Empty;
        public string dateAvailability = string.Empty;
        public string duration = string.Empty;
        public string playerRequirements = string.Empty;
        public string discount = string.Empty;
        public List<string> rewards = new List<string>();
    }

    /// <summary>
    /// Reuses a caller-supplied config object and creates one only when o is null, so a non-null o
    /// must be a StoreItemConfig. Only oneOff, order and itemName are copied out.
    /// </summary>
    public virtual void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new StoreItemConfig();
        }

        var config = o as StoreItemConfig;
        config.oneOff = oneOff;
        config.order = order;
        config.itemName = itemName;
    }

    public virtual void LoadConfig(object o)
    {
        var config = o as StoreItemConfig;
        oneOff = config.oneOff;
        order = config.order;
        itemName = config.itemName;
    }

    /// <summary>
    /// Null until a ConfigId is assigned, which ResetId does when Unity resets the component in the
    /// editor.
    /// </summary>
    public string Id { get { return this.configId == null ? null : this.configId.Value; } }

    public void ResetId()
    {
        this.configId = new ConfigId();
        this.configId.ResetValue();
    }

    /// <summary>
    /// An active Discount component's order takes precedence over the item's own order, so sorting
    /// follows the discount while it runs.
    /// </summary>
    public float Order
    {
        get {
            if (GetComponent<Discount>() != null && GetComponent<Discount>().IsActive()) {
                return GetComponent<Discount>().order;
            }
            return order;
        }
    }

    private void Reset()
    {
        this.ResetId();
    }

    void Awake()
    {
        this.ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<StoreItemConfig>(this);
        }
    }

    public void Purchase() {
        // The instance name is logged with Unity's "(Clone)" suffix stripped, so instantiated and
        // prefab items report alike. Without a GemPurchase component, only this start event is
        // sent.
        Analytics.OnNavAction("store", "store_item", Shop.Instance.NavActionOrigin, "start_purchase "+this.name.Replace("(Clone)", string.Empty));

		GemPurchase purchase_component = GetComponent<GemPurchase>();
		if (purchase_component != null) {
			purchase_component.Purchase();
		}
	}

    public IEnumerator LoadListItemUI() {
        yield return this.listItemPrefab.Load(this);
    }

    public IEnumerator InstantiateListItemUI(Transform parent) {
        // The list prefab is loaded only if no reference is held yet, whereas InstantiateContentUI
        // always awaits Load.
        if (this.listItemPrefab.GetReference() == null) {
            yield return this.listItemPrefab.Load(this);
        }
        GameObject go = GameObject.Instantiate(this.listItemPrefab.GetReference());
        // Only components on the instance's root object receive this item, not those on its
        // children.
        foreach (StoreItemUIBase ui in go.GetComponents<StoreItemUIBase>()) {
            ui.StoreItem = this;
        }
        this.listItem = go;
        // Passing false keeps the prefab's local layout rather than its world position.
        go.transform.SetParent(parent, false);
    }

    public IEnumerator InstantiateContentUI() {
        yield return this.contentUIPrefab.Load(this);
        this.contentUI = GameObject.Instantiate(this.contentUIPrefab.GetReference());
        foreach (StoreItemUIBase ui in contentUI.GetComponents<StoreItemUIBase>()) {
            ui.StoreItem = this;
        }
        this.contentUI.transform.SetParent(FrontEnd.Instance.ShopUILayer, false);
    }

    /// <summary>
    /// Matching is by GameObject. When several StoreItemUIBase components share one UI object, the
    /// first to report clears the field and unloads the prefab, and later ones no longer match.
    /// </summary>
    public void OnUIDestroyed(StoreItemUIBase ui) {
        if (ui.gameObject == this.contentUI && ui != null) {
            this.contentUI = null;
            this.contentUIPrefab.Unload();
        } else if (ui.gameObject == this.listItem && ui != null) {
            this.listItem = null;
            this.listItemPrefab.Unload();
        }
    }

    public void CloseContentUI()
    {
        // The field and prefab are released afterwards, when the UI's components report back
        // through OnUIDestroyed.
        Destroy(contentUI);
    }

    /// <summary>
    /// Each pass over the RewardContainer components fills one output, summing per key so duplicate
    /// containers merge. For example, two containers for the same card with quantities 2 and 3 give
    /// that card 5. Materials and gold add the basic reward's GetReward value instead of quantity,
    /// and gold is a single total.
    /// </summary>
    public void GetContent(out Dictionary<Card, int> cards, out Dictionary<FeederCard, int> feeders, out Dictionary<Wildcard, int> wildcards, out Dictionary<CraftingMaterial, int> materials, out int gold)
    {
        cards = new Dictionary<Card, int>();
        foreach (RewardContainer reward in this.GetComponents<RewardContainer>())
        {
            if (reward.IsCard())
            {
                if (!cards.ContainsKey(reward.card))
                {
                    cards[reward.card] = 0;
                }
                cards[reward.card] += reward.quantity;
            }
        }

        feeders = new Dictionary<FeederCard, int>();
        foreach (RewardContainer reward in this.GetComponents<RewardContainer>())
        {
            if (reward.IsFeederCard())
            {
                if (!feeders.ContainsKey(reward.feederCard))
                {
                    feeders[reward.feederCard] = 0;
                }
                feeders[reward.feederCard] += reward.quantity;
            }
        }

        wildcards = new Dictionary<Wildcard, int>();
        foreach (RewardContainer reward in this.GetComponents<RewardContainer>())
        {
            if (reward.IsWildcard())
            {
                if (!wildcards.ContainsKey(reward.wildcard))
                {
                    wildcards[reward.wildcard] = 0;
                }
                wildcards[reward.wildcard] += reward.quantity;
            }
        }

        materials = new Dictionary<CraftingMaterial, int>();
        foreach (RewardContainer reward in this.GetComponents<RewardContainer>())
        {
            if (reward.IsBasicReward() && reward.basicReward.IsCraftingMaterialReward())
            {
                if (!materials.ContainsKey(reward.basicReward.craftingMaterial))
                {
                    materials[reward.basicReward.craftingMaterial] = 0;
                }
                materials[reward.basicReward.craftingMaterial] += reward.basicReward.GetReward();
            }
        }

        gold = 0;
        foreach (RewardContainer reward in this.GetComponents<RewardContainer>())
        {
            if (reward.IsBasicReward() && (reward.basicReward.rewardType == Reward.RewardType.Gold))
            {
                gold += reward.basicReward.GetReward();
            }
        }
    }

    public bool OnPurchaseValidated(object response)
    {
        // The shop is pulled and the UI refreshed only while a ShopUI instance exists.
        if (ShopUI.Instance != null) {
            Shop.Instance.Pull(() =>
            {
                ShopUI.Instance.Refresh();
            },
            true);
        }

        ConnectingUI.Instance.Pop();

        // Rewards granted
        JArray results = response as JArray;
        // The response is read as a JSON array whose first element holds a "resp" object carrying
        // "added_cards" and "gems".
        JObject resp = results[0]["resp"] as JObject;

        JArray added_cards = resp["added_cards"] as JArray;
        List<Card.CardPersistence> additional_cards = new List<Card.CardPersistence>();
        foreach (JToken card_token in added_cards)
        {
            // Each token is round-tripped through a JSON string to build a CardPersistence, and
            // the whole list is passed to every reward's GiveReward.
            additional_cards.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(card_token)));
        }

        // Set when any card reward is legendary. The dismiss callback below reads it, so the
        // onboarding event is sent only after the popup is closed.
        bool ssr_rewarded = false;
        foreach (RewardContainer reward in this.GetComponents<RewardContainer>())
        {
            reward.GiveReward("store_item", true, additional_cards);

            if (reward.IsCard() && reward.card != null && reward.card.IsLegendary()) {
                ssr_rewarded = true;
            }
        }
        Analytics.OnPurchaseStoreItem(this.GetComponent<StoreItem>(), (int) resp["gems"]);
        Analytics.OnNavAction("store", "store_item", Shop.Instance.NavActionOrigin, "complete_purchase "+this.name.Replace("(Clone)", string.Empty));

        if (Globals.Instance.specialOfferRewardsUIPrefab != null)
        {
            GameObject rewards_ui_go = GameObject.Instantiate(Globals.Instance.specialOfferRewardsUIPrefab);
            RewardsReceivedUI rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();
            if (rewards_ui)
            {
                rewards_ui.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);
                rewards_ui.GenerateUI(new List<string>() { "store_item" });
                rewards_ui.SetupDismissButtons(() =>
                {
                    UnityEngine.Object.Destroy(rewards_ui_go);
                    if (ssr_rewarded)
                    {
                        Onboarding.OnboardingManager.Instance.SendEvent("FirstLegendaryReceived");
                    }
                });
            }
        }
        // Rewards recorded under "store_item" are cleared after the popup has been given that key
        // to build from.
        ReceivedRewardsManager.Instance.Clear("store_item");

        // Close the IAP content UI
        Destroy(contentUI);
        contentUI = null;
        return true;
    }

    public string Cost
    {
        get {
            return GetComponent<GemPurchase>().Cost.ToString();
        }
    }
}
