/*
 * Card reward that gives either one chosen card or a random shop-available hero deck card of a set
 * rarity, quantity times, recording each copy with ReceivedRewardsManager under the giver's name.
 * Its settings round-trip through a private config class via GetConfig and LoadConfig, and config
 * patches are applied on Awake. A card id that is not yet loaded is fetched on demand by a
 * coroutine that assigns the card when loading completes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using UnityEngine;

// used as an 'on demand' graphic, lets MilestoneRewardUI know when the graphic has completed loading
public interface IOnDemandDisplayStatus
{
    /// <summary>
    /// Polled every frame by MilestoneRewardsUI.Update; the row strip fades in only once every row
    /// returns true.
    /// </summary>
    bool isReadyToDisplay { get; }
}

public class PreviewableCardReward : MonoBehaviour, IConfigResource
{
    private class PreviewableCardRewardConfig : ConfigBase
    {
        public Card.ECardRarity rarity;
        public string card = string.Empty;
        public int quantity;
        public bool giveSpecificCard;
    }

    public bool giveSpecificCard;

    /// <summary>
    /// The inspector shows rarity or card depending on giveSpecificCard.
    /// </summary>
    [Inspect("IsNotSpecific")]
    public Card.ECardRarity rarity;
    
    [Inspect("IsSpecific")]
    public Card card;

    public int quantity;

#region Inspect Stuff

    bool IsNotSpecific()
    {
        return !giveSpecificCard;
    }

    bool IsSpecific()
    {
        return giveSpecificCard;
    }

#endregion
    
#region IConfigResource
    
    /// <summary>
    /// Replaces o with a new config; the card id is written only when a card is set, so otherwise
    /// that field stays at its default.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        o = new PreviewableCardRewardConfig();
        PreviewableCardRewardConfig c = o as PreviewableCardRewardConfig;
        c.rarity = rarity;
        if (card != null)
        {
            c.card = card.Id;
        }
        c.quantity = quantity;
        c.giveSpecificCard = giveSpecificCard;
    }
    
    /// <summary>
    /// When the card is not already loaded it stays unchanged until the coroutine finishes, so a
    /// GiveReward in between uses the previous value; an empty id leaves card as it was.
    /// </summary>
    public void LoadConfig(object o)
    {
        PreviewableCardRewardConfig c = o as PreviewableCardRewardConfig;
        rarity = c.rarity;
        quantity = c.quantity;
        giveSpecificCard = c.giveSpecificCard;

        if (c.card != string.Empty)
        {
            card = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(c.card);
            if (card == null)
            {
                OnDemandConfigResource ocr = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<Card>(c.card);

                if (ocr != null)
                {
                    StartCoroutine(LoadAndSetCard(ocr));
                }
            }
        }
    }

    IEnumerator LoadAndSetCard(OnDemandConfigResource ocr)
    {
        yield return ocr.Load(this);
        card = ocr.GetReference().GetComponent<Card>();
    }

    [SerializeField]
    private ConfigId configId;
    
    public string Id
    {
        get { return configId == null ? null : configId.Value; }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls this when the component is added or reset in the editor, giving it a fresh id.
    /// </summary>
    private void Reset()
    {
        ResetId();
    }
    
#endregion
    
#region Monobehaviour

    void Awake()
    {
        ApplyConfigPatches();
    }

#endregion

    public void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<PreviewableCardRewardConfig>(this, false);
        }
    }

    /// <summary>
    /// The random ordering followed by Find picks a random card of the rarity; when no card
    /// matches, nothing is given. Each copy is added and recorded separately, and with quantity 0
    /// only the card count refresh and analytics run.
    /// </summary>
    public void GiveReward(string giver)
    {
        Card c = null;
    
        if (giveSpecificCard)
        {
            c = card;
        }
        else
        {
            // Lets randomise the spin, so we get different cards... ;-)
            System.Random r = new System.Random();
            List<Card> cards = Singleton<CardManager>.Instance.HeroDeckCards.FindAll(x => x.availableInShop)
                .OrderBy(x => r.Next()).ToList();
        
            c = cards.Find(x => x.CardRarity == rarity);
        }
        
        if (c != null)
        {
            for (int i = 0; i < quantity; ++i)
            {
                Singleton<Session>.Instance.Player.AddCardToCollection(c, false);
                Singleton<ReceivedRewardsManager>.Instance.AddCardReward(giver, c);
            }

            Singleton<MissionManager>.Instance.OnRefreshCardCount();
            Analytics.OnGiveCardReward(c, quantity, giver);
        }
    }

    public string GetInfoString()
    {
        if (IsSpecific())
        {
            if (card)
            {
                // Quantity fills {0} and the card title fills {1}, giving text such as "Title =
                // 3".
                return string.Format("{1} = {0}", quantity, card.Title.Localise());
            }
            
            return "Reward card not set!";
        }

        return string.Format("{1} Cards = {0}", quantity, rarity.ToString());

    }
}
