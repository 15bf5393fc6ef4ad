/*
 * Builds the display for one milestone reward from the MilestoneReward assigned before Populate is
 * called. Populate sets the localised score title. It fills rewardCollection with combined basic,
 * material and wildcard rewards, and cardRewardCollection with card and feeder card rewards. It
 * then gathers the UIDesaturate components and CardButtons that were produced. SetDesaturation
 * later applies one amount to everything gathered, so Populate must run first. isReadyToDisplay is
 * true only when every assigned collection is ready.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using TMPro;

public class MilestoneRewardUI : MonoBehaviour, IOnDemandDisplayStatus
{
    #region inspector

    public TextMeshProUGUI title;
    public Image tick;
    public Image pointsIcon;
    public Image background;

    public RewardCollection rewardCollection;
    public RewardCollection cardRewardCollection;
    #endregion
    #region properties
    /// <summary>
    /// The MilestoneReward to use to populate this UI
    /// </summary>
    public MilestoneReward MilestoneReward { get; set; }
    #endregion

    /// <summary>
    /// Populate fills these two lists. The first holds the root's and each RewardUI's desaturation
    /// component; the second holds every card button found under this object.
    /// </summary>
    List<UIDesaturate> itemDesaturations;
    List<CardButton> cardDesaturations;

    public float inactiveDesat;

    // Use this for initialization
    void Start()
    {

    }

    /// <summary>
    /// A collection that is not assigned counts as ready, so only assigned collections can delay
    /// the display.
    /// </summary>
    public bool isReadyToDisplay
    {
        get
        {
            if (rewardCollection)
            {
                if (!rewardCollection.isReadyToDisplay)
                {
                    return false;
                }
            }
            if (cardRewardCollection)
            {
                if (!cardRewardCollection.isReadyToDisplay)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public virtual void Populate()
    {
        title.text = string.Format(StringExtension.Localise("ARENA_MILESTONE_TITLE"), MilestoneReward.score);

        itemDesaturations = new List<UIDesaturate>();
        cardDesaturations = new List<CardButton>();

        //populate rewards
        PopulateRewards();

        // This GameObject must carry a UIDesaturate; it goes first into the list and is set to
        // zero desaturation.
        UIDesaturate r = GetComponent<UIDesaturate>();
        itemDesaturations.Add(r);

        float d = 0;

        r.AddMissingDefaultStateItems();
        r.SetDesaturation(d);

        

        //populate card rewards
        PopulateCardRewards();

        // Cards are collected only after PopulateCardRewards has created them, and each starts at
        // d = 0, that is, fully saturated.
        CardButton[] cards = GetComponentsInChildren<CardButton>();
        foreach (CardButton ccc in cards)
        {
            ccc.Desaturate = true;
            ccc.DesaturateAmount = d;
            cardDesaturations.Add(ccc);
        }

        //find all the item rewards
        RewardUI[] ris = GetComponentsInChildren<RewardUI>();

        foreach (RewardUI ri in ris)
        {
            // A RewardUI child with no UIDesaturate gets one added, so that SetDesaturation can
            // reach it later.
            UIDesaturate rrrr = ri.GetComponent<UIDesaturate>();
            if (rrrr == null)
                rrrr = ri.gameObject.AddComponent<UIDesaturate>();
            rrrr.SetDesaturation(d);
            itemDesaturations.Add(rrrr);
        }
    }
    public void SetDesaturation(float amount)
    {
        foreach (UIDesaturate d in itemDesaturations)
        {
            d.SetDesaturation(amount);
        }

        foreach (CardButton c in cardDesaturations)
        {
            c.DesaturateAmount = amount;
        }
    }

    protected void PopulateRewards()
    {
        if (rewardCollection && MilestoneReward)
        {
            rewardCollection.Clear();
            Dictionary<Reward.RewardType, int> basicRewards = new Dictionary<Reward.RewardType, int>();
            Dictionary<CraftingMaterial, int> materials = new Dictionary<CraftingMaterial, int>();
            //always show a reward of each material
            // add all the single rewards to walkaway
            foreach (Reward r in MilestoneReward.GetComponents<Reward>())
            {
                // Crafting material rewards are summed per material, and every other reward is
                // summed per reward type. Example: two rewards of the same type worth 100 and 50
                // show as one entry of 150.
                if (r.rewardType == Reward.RewardType.CraftingMaterial)
                {
                    if (materials.ContainsKey(r.craftingMaterial))
                    {
                        materials[r.craftingMaterial] += r.GetReward();
                    }
                    else
                    {
                        materials.Add(r.craftingMaterial, r.GetReward());
                    }

                }
                else
                {
                    if (basicRewards.ContainsKey(r.rewardType))
                    {
                        basicRewards[r.rewardType] += r.GetReward();
                    }
                    else
                    {
                        basicRewards.Add(r.rewardType, r.GetReward());
                    }
                }
            }
            //add all the material rewards to walkaway
            List<CraftingMaterialReward> anyReward = new List<CraftingMaterialReward>();
            foreach (CraftingMaterialReward m in MilestoneReward.GetComponents<CraftingMaterialReward>())
            {
                // A material reward marked dontShowIndividualMaterials goes into anyReward as a
                // whole. For the others, each possible material is added; a material that already
                // has an amount from a fixed reward keeps that amount.
                if (m.dontShowIndividualMaterials)
                {
                    anyReward.Add(m);
                }
                else
                {
                    foreach (DropRateBasedReward<CraftingMaterial>.DropRate dr in m.dropRates)
                    {
                        if (!materials.ContainsKey(dr.reward))
                        {
                            // The amount is -1 instead of a sum, because these materials come from
                            // a drop table and not from a fixed reward.
                            materials.Add(dr.reward, -1);
                        }
                    }
                }

            }


            Dictionary<Wildcard, int> wildcards = new Dictionary<Wildcard, int>();
            
            foreach (RewardContainer r in MilestoneReward.GetComponents<RewardContainer>())
            {
                //accumulate wildcards
                if (r.IsWildcard())
                {
                    // Wildcard quantities are summed per wildcard across all containers, and
                    // containers that are not wildcards are skipped here.
                    if (!wildcards.ContainsKey(r.wildcard))
                    {
                        wildcards.Add(r.wildcard, 0);
                    }
                    wildcards[r.wildcard] += r.quantity;
                }
                
            }
            
            List<PreviewableCraftingMaterialReward> previewableMaterials = MilestoneReward.GetComponents<PreviewableCraftingMaterialReward>().ToList();


            rewardCollection.Initialise(basicRewards, null, null, wildcards, null, materials, null, previewableMaterials, anyReward, null, true, true, false);
        }
    }
    public void PopulateCardRewards()
    {
        if (cardRewardCollection && MilestoneReward)
        {
            cardRewardCollection.Clear();
            Dictionary<PreviewableCardReward, int> cardRewards = new Dictionary<PreviewableCardReward, int>();

            Dictionary<PreviewableFeederCardReward, int> feederCardRewards = new Dictionary<PreviewableFeederCardReward, int>();


            foreach (PreviewableCardReward card in MilestoneReward.GetComponents<PreviewableCardReward>())
            {
                // Each component is its own key, so the adding branch runs only if the same
                // component is returned twice; otherwise each quantity is entered once.
                if (cardRewards.ContainsKey(card))
                {
                    cardRewards[card] += card.quantity;
                }
                else
                {
                    cardRewards.Add(card, card.quantity);
                }

            }

            foreach (PreviewableFeederCardReward card in MilestoneReward.GetComponents<PreviewableFeederCardReward>())
            {
                if (feederCardRewards.ContainsKey(card))
                {
                    feederCardRewards[card] += card.quantity;
                }
                else
                {
                    feederCardRewards.Add(card, card.quantity);
                }
            }

			// Only the card and feeder card dictionaries are passed; every other reward slot is
			// null.
			cardRewardCollection.Initialise (null, cardRewards, null, null, feederCardRewards, null, null, null, null, null, false, true, true);
        }
    }
}
