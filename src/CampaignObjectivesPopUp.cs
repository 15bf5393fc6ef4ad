/*
 * Shows a dungeon's three star objectives and a merged preview of its rewards for the current
 * difficulty taken from DungeonFlow. Assigning Dungeon does all the work: it hides the content,
 * registers with the back-button manager, lights the stars from the player's saved star bits,
 * fills the objective texts, then folds the dungeon's reward lists into dictionaries keyed by
 * reward type, feeder card or material and hands them to rewardCollection. Update only fades the
 * content in once rewardCollection reports it is ready. Assigning null destroys the popup.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class CampaignObjectivesPopUp : MonoBehaviour, IBackButtonClosable
{
    public CanvasGroup contentCanvas;

    public Image[] TopStars;
    public Image[] ObjectiveStars;
    public TMPro.TextMeshProUGUI[] ObjectiveText;

    public RewardCollection rewardCollection;

	void Update ()
    {
        // Alpha eases toward 1 only while the reward collection reports it is ready, otherwise
        // toward 0. Mathf.Lerp clamps its factor to 1, so at 60 fps the factor is about 0.33 per
        // frame, and any frame longer than 0.05 s snaps straight to the target.
        float target = rewardCollection.isReadyToDisplay ? 1 : 0;
        contentCanvas.alpha = Mathf.Lerp(contentCanvas.alpha, target, Time.deltaTime * 20);
	}

    public DungeonBase Dungeon
    {
        set
        {
            // Reset to hidden on every assignment, so new content only appears through Update's
            // fade.
            contentCanvas.alpha = 0;
            DungeonBase dungeon = value;

            if (dungeon)
            {
                Singleton<ButtonInputManager>.Instance.AddUIToClose(this);

                int stars = Singleton<Session>.Instance.Player.GetDungeonStars(dungeon);

	            for (int i = 0; i < 3; ++i)
	            {
	                // Stars are stored three bits per difficulty: bits 0–2 for the default, 3–5
	                // for ELITE, 6–8 for EPIC. For EPIC and i = 1 the mask is 2 << 6 = 128, so the
	                // second star shows only if bit 7 of the saved value is set.
	                int starMask = 1 << i;

	                if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.ELITE)
	                {
	                    starMask <<= 3;
	                }
	                else if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.EPIC)
	                {
	                    starMask <<= 6;
	                }

					bool starValue = (starMask & stars) != 0;

					// ObjectiveStars and TopStars both need at least three entries; each star is
					// shown or hidden in both places together.
					ObjectiveStars[i].gameObject.SetActive(starValue);
					TopStars[i].gameObject.SetActive(starValue);
	            }

				// Only the turn and health texts receive an argument: the difficulty's turn limit
				// and its required health percent.
				ObjectiveText[0].text = string.Format("DC_COMPLETE_STAR".Localise());
				ObjectiveText[1].text = string.Format("DC_TURN_STAR".Localise(), dungeon.GetMaxTurns(Singleton<DungeonFlow>.Instance.Difficulty));
				ObjectiveText[2].text = string.Format("DC_HEALTH_STAR".Localise(), dungeon.GetRequiredHealthPercent(Singleton<DungeonFlow>.Instance.Difficulty));

				{
					// Find all relevant rewards, and generate a unique set
					Dictionary<Reward.RewardType, int> globalRewards = new Dictionary<Reward.RewardType, int>();
	                Dictionary<FeederCard, int> feederCardRewards = new Dictionary<FeederCard, int>();
	                Dictionary<CraftingMaterial, int> specificCraftingMaterialRewards = new Dictionary<CraftingMaterial, int>();

	                // Sorted rewards are merged: crafting materials add up per material, other
	                // types per reward type, both at the dungeon's reward level for this
	                // difficulty. Two entries of one type giving 50 and 30 show as 80.
	                var rewards = dungeon.GetSortedRewards(Singleton<DungeonFlow>.Instance.Difficulty);

					foreach (Reward reward in rewards)
					{
						if (reward.rewardType == Reward.RewardType.CraftingMaterial)
						{
							if (specificCraftingMaterialRewards.ContainsKey(reward.craftingMaterial))
							{
								specificCraftingMaterialRewards[reward.craftingMaterial] += reward.GetReward(dungeon.GetRewardLevel(Singleton<DungeonFlow>.Instance.Difficulty));
							}
							else
							{
								specificCraftingMaterialRewards.Add(reward.craftingMaterial, reward.GetReward(dungeon.GetRewardLevel(Singleton<DungeonFlow>.Instance.Difficulty)));
							}
						}
						else if (reward.rewardType == Reward.RewardType.RaidKey)
						{
							// Raid key doesn't stack and doesn't display a number
							if (!globalRewards.ContainsKey(reward.rewardType))
							{
								globalRewards.Add(reward.rewardType, -1);
							}
						}
						else
						if (globalRewards.ContainsKey(reward.rewardType))
						{
							globalRewards[reward.rewardType] += reward.GetReward(dungeon.GetRewardLevel(Singleton<DungeonFlow>.Instance.Difficulty));
						}
						else
						{
							globalRewards.Add(reward.rewardType, reward.GetReward(dungeon.GetRewardLevel(Singleton<DungeonFlow>.Instance.Difficulty)));
						}
					}

					// Every card any feeder reward can drop is listed once with -1, the same
					// no-count marker the raid key uses, however many rewards list it.
					foreach (FeederCardReward reward in dungeon.GetRewards<FeederCardReward>(Singleton<DungeonFlow>.Instance.Difficulty))
					{
						foreach (FeederCardReward.DropRate drop in reward.dropRates)
						{
							if (!feederCardRewards.ContainsKey(drop.reward))
							{
								feederCardRewards.Add(drop.reward, -1);
							}
						}
					}

					// Material rewards flagged dontShowIndividualMaterials go to genericMaterials
					// whole; the others are expanded into their droppable materials, which are
					// added at -1 only when the sorted pass gave no counted entry.
					List<CraftingMaterialReward> genericMaterials = new List<CraftingMaterialReward>();
	                foreach (CraftingMaterialReward reward in dungeon.GetRewards<CraftingMaterialReward>(Singleton<DungeonFlow>.Instance.Difficulty))
					{
						if (reward.dontShowIndividualMaterials == true)
						{
							genericMaterials.Add(reward);
						}
	                    else
	                    {
	                        foreach (CraftingMaterialReward.DropRate drop in reward.dropRates)
	                        {
	                            if (!specificCraftingMaterialRewards.ContainsKey(drop.reward))
	                            {
	                                specificCraftingMaterialRewards.Add(drop.reward, -1);
	                            }
	                        }
	                    }
					}

					List<PreviewableCraftingMaterialReward> materialChances = dungeon.GetRewards<PreviewableCraftingMaterialReward>(Singleton<DungeonFlow>.Instance.Difficulty);

					rewardCollection.Clear();
					// Cleared first, then refilled with this dungeon's merged sets; null is passed
					// for the slots the popup has no data for.
					rewardCollection.Initialise (globalRewards, null, feederCardRewards, null, null, specificCraftingMaterialRewards, null, materialChances, genericMaterials, null);
				}
            }
            else
            {
                // A null dungeon removes the popup instead of filling it.
                Close();
            }
        }
    }

    /// <summary>
    /// Destroy takes effect at the end of the current frame, so the rest of the caller's frame
    /// still sees the popup.
    /// </summary>
    public void Close()
    {
        Destroy(gameObject);
    }
}
