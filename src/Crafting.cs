/*
 * Holds the crafting costs for each card rarity and sends wildcard crafting requests to the
 * server. CraftWildcard shows the connecting overlay, packs the spent cards and wildcards into a
 * craft_wildcard command and sends it at once. The packet's validate callback hides the overlay
 * and, on success, updates the player's collection, rewards and currencies from the requirement
 * for the wildcard's rarity. The requirement list is read and replaced through GetConfig and
 * LoadConfig, and ConfigPatchManager can patch it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

public class Crafting : Singleton<Crafting>, IConfigResource
{
#pragma warning disable 0649 // Fields are never assigned to in code as they are set via deserialization.
    [Serializable]
    public class RarityRequirement
    {
        public Card.ECardRarity         rarity;                 // rarity of wildcard that can be unlocked
        public int                      numCardsRequired;       // for an unlock

        public Globals.ECurrency        baseCurrency;           // base currency type
        public int                      baseCost;               // base currency amount

        public Globals.ECurrency        extraCurrency;          // additional currency type
        public int                      extraCost;              // additional currency amount
    }

    private class CraftingConfig : ConfigBase
    {
        public List<RarityRequirement> craftingRequirements;
    }
#pragma warning restore 0649

    public List<RarityRequirement>       craftingRequirements;       // crafting requirement for each [rarity]
    public string rewardCategory = "crafting";

    [SerializeField]
    private ConfigId    configId;


    /// <summary>
    /// Returns the first requirement whose rarity matches, or null when the list has none for it.
    /// </summary>
    public Crafting.RarityRequirement GetRequirement(Card.ECardRarity rarity)
    {
        int index = craftingRequirements.FindIndex(x => x.rarity == rarity);
        if (index > -1)
        {
            return craftingRequirements[index];
        }

        return null;
    }

    public void CraftWildcard(Wildcard wildcard, List<Card> used_cards, List<Wildcard> used_wc, Action action = null)
    {
        // The overlay stays up until the validate callback pops it.
        Singleton<ConnectingUI>.Instance.Push();

        List<Card.CardPersistence> usedCardsData = new List<Card.CardPersistence>();

        foreach (Card card in used_cards)
        {
            // Cards are sent as their persistent data, wildcards only by id.
            usedCardsData.Add(card.GetPersistentData());
        }

        List<string> usedWildcardIds = new List<string>();
        foreach (Wildcard card in used_wc)
        {
            usedWildcardIds.Add(card.Id);
        }
        
        // build command
        CommandManager.Command craftCommand = new CommandManager.Command();
        craftCommand.cmd = "craft_wildcard";
        craftCommand.args.Add("wildcard_id", wildcard.Id);
        craftCommand.args.Add("used_cards", usedCardsData);
        craftCommand.args.Add("used_wc", usedWildcardIds);
        
        // build packet
        CommandManager.Packet removablePacket = new CommandManager.Packet();
        removablePacket.commands.Add(craftCommand);
        removablePacket.validate = response =>
        {
            // Pop comes first, so the overlay is cleared whether or not the server reports
            // success.
            Singleton<ConnectingUI>.Instance.Pop();

            APPDebug.Log(APPDebug.Category.RestAPI, "Server  response: " + response);
            JArray array = response as JArray;
            JObject rs = array[0]["resp"] as JObject;
            // On a failed response nothing local changes and false is returned.
            if (!(bool)rs["success"])
            {
                return false;
            }

            // Removing cards from collection and cards from manager
            foreach (Card card in used_cards)
            {
                Singleton<Session>.Instance.Player.RemoveCard(card);
            }

            foreach (Wildcard card in used_wc)
            {
                Singleton<Session>.Instance.Player.RemoveWildcard(card);
            }

            Singleton<CardManagement>.Instance.OnRemoveCards(used_cards);

            Singleton<Session>.Instance.Player.AddWildcard(wildcard, false, 1);
            Singleton<ReceivedRewardsManager>.Instance.AddWildcardReward(rewardCategory, wildcard, 1);

            // Deduct currency
            Crafting.RarityRequirement rarityReq = GetRequirement(wildcard.rarity);
            int goldSpent = 0;
            int gemsSpent = 0;

            // The base cost is taken in its own currency, and the extra cost only when it is above
            // zero; currency values other than Gold and Gems change nothing. Example: base 100
            // Gold plus extra 5 Gems takes 100 Gold and 5 Gems and reports goldSpent 100 and
            // gemsSpent 5. If both costs are Gold, the two amounts add up.
            switch (rarityReq.baseCurrency)
            {
                case Globals.ECurrency.Gold:
                    Singleton<Session>.Instance.Player.Gold -= rarityReq.baseCost;
                    goldSpent = rarityReq.baseCost;
                    break;
                case Globals.ECurrency.Gems:
                    Singleton<Session>.Instance.Player.Gems -= rarityReq.baseCost;
                    gemsSpent = rarityReq.baseCost;
                    break;
                default:
                    break;
            }

            if (rarityReq.extraCost > 0)
            {
                switch (rarityReq.extraCurrency)
                {
                    case Globals.ECurrency.Gold:
                        Singleton<Session>.Instance.Player.Gold -= rarityReq.extraCost;
                        goldSpent += rarityReq.extraCost;
                        break;
                    case Globals.ECurrency.Gems:
                        Singleton<Session>.Instance.Player.Gems -= rarityReq.extraCost;
                        gemsSpent += rarityReq.extraCost;
                        break;
                    default:
                        break;
                }
            }

            Analytics.OnCraftingWildcard(wildcard, goldSpent, gemsSpent, used_cards, used_wc);

            // The caller's callback runs last, after all local updates.
            if (action != null)
            {
                action();
            }
            return true;
        };

        // send
        Singleton<CommandManager>.Instance.SendImmediate(removablePacket);
    }

    public void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new CraftingConfig();
        }

        CraftingConfig config = o as CraftingConfig;
        // The config holds the same list instance, not a copy.
        config.craftingRequirements = craftingRequirements;
    }

    public void LoadConfig(object o)
    {
        CraftingConfig config = o as CraftingConfig;
        // Replaces the whole list with the loaded one.
        craftingRequirements = config.craftingRequirements;
    }

    public void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CraftingConfig>(this, false);
        }
    }

    public string Id
    {
        // Null until a ConfigId has been assigned, for example by ResetId.
        get { return configId == null ? null : configId.Value; }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, which gives it a fresh
    /// id.
    /// </summary>
    void Reset()
    {
        ResetId();
    }
}
