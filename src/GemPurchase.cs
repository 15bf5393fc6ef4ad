/*
 * Prices a store item in gems and buys it through the server. Cost picks the discounted price when
 * an active Discount sits on the same GameObject. Purchase either points players who cannot afford
 * the item to the gems section of the shop, or sends a gem_purchase command whose reply deducts
 * gems and hands the rest to the StoreItem on the same object. cost is also a config value that
 * ConfigPatchManager can patch in Awake.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class GemPurchase : MonoBehaviour, IConfigResource {
    #region config item
	class GemPurchaseConfig : ConfigBase
	{
	    public int cost;
	}
	
	/// <summary>
	/// There is no base config to fill, so only cost is copied; a null argument gets a new
	/// GemPurchaseConfig.
	/// </summary>
	public virtual void GetConfig (ref ConfigBase o)
	{
	    if(o == null)
	        o = new GemPurchaseConfig();
	    
	    GemPurchaseConfig gemPurchase = o as GemPurchaseConfig;
	    gemPurchase.cost = cost;
	}
	
	public virtual void LoadConfig (object o)
	{
	    GemPurchaseConfig gemPurchase = o as GemPurchaseConfig;
	    cost = gemPurchase.cost;
	}
    #endregion
    public string Id
    {
        get { return configId==null ? null : configId.Value; }
    }
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    void Reset()
    {
        ResetId();
    }

    void Awake()
    {
        ApplyConfigPatches();
    }
    
    #region config item
    public void ApplyConfigPatches()
    {
        if(ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<GemPurchaseConfig>(this);
        }
    }
    #endregion

    #region purchase item
    public int cost;
    
    /// <summary>
    /// For example, cost 100 with an active Discount whose discountedCost is 60 gives 60; once the
    /// discount's time runs out, it falls back to 100.
    /// </summary>
    public int Cost
    {
        get {
            if (GetComponent<Discount>() != null && GetComponent<Discount>().IsActive())
                return GetComponent<Discount>().discountedCost;
            else
                return this.cost;
        }
    }

    [SerializeField]
    private ConfigId configId;

    public void Purchase()
    {
        // Equal amounts are enough, so Cost 50 with 50 gems goes on to the server.
        if (Cost > Session.Instance.Player.Gems)
        {
            // Yes closes the item's content UI and switches the shop to its gems filter; No does
            // nothing.
            List<MessageBox.ButtonData> btnDatas = new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonDataAction("FE_YES".Localise(), o => {
                    GetComponent<StoreItem>().CloseContentUI();
                    ShopUI.Instance.ContentFilter = ShopUI.ShopContentFilter.Gems;
                    ShopUI.Instance.Refresh();
                }, MessageBox.ButtonData.ButtonType.Generic),
                new MessageBox.ButtonDataAction("FE_NO".Localise(), o => { }, MessageBox.ButtonData.ButtonType.Cancel)
            };

            MessageBoxManager.Instance.Enqueue(
                "NOT_ENOUGH_GEMS_USE_SHOP".Localise(),
                false,
                btnDatas
            );
        }
        else
        {
            ConnectingUI.Instance.Push();

            //purchase command
            CommandManager.Command command;
            // The server gets this purchase id together with the id of the store item on the same
            // GameObject.
            command = new CommandManager.Command
            {
                cmd = "gem_purchase",
                args = { { "purchase_id", Id }, { "store_item_id", GetComponent<StoreItem>().Id } }
            };

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            packet.validate = (object response) =>
            {
                APPDebug.Log(APPDebug.Category.Shop, "Server  response: " + response);
                JArray array = response as JArray;
                var resp = array[0]["resp"] as JObject;
                var gems = (int)resp["gems"];                
                // Deducts the amount the server reports, not Cost, so the server's price is what
                // the player pays.
                Session.Instance.Player.Gems -= gems;
                Session.Instance.Player.TotalGemsSpent += gems;

                // The StoreItem finishes the purchase, and its result becomes the packet's
                // validation result.
                var result = GetComponent<StoreItem>().OnPurchaseValidated(response);

                return result;
            };
            CommandManager.Instance.SendImmediate(packet);
        }
    }
    #endregion
}
