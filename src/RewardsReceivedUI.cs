/*
 * Builds the rewards-received panel for one or more client keys. GenerateUI clears the old reward
 * children, fetches each reward category from ReceivedRewardsManager and passes them into
 * ownRewardCollection after clearing it. Only in large mode does the collection get laid out and
 * revealed straight away. SetupDismissButtons binds one callback to whichever dismiss controls
 * exist.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using TMPro;

public class RewardsReceivedUI : MonoBehaviour
{
    public Image window;
    public Image titleBG;
    public TextMeshProUGUI title;
    public HorizontalLayoutGroup rewards;
    public Button dimmer;
    public RewardCollection ownRewardCollection;
    public Button tapToContinue;

    public bool addBG;
    public bool large = false;

    /// <summary>
    /// Wraps the single client in a list so both overloads share one path.
    /// </summary>
    public virtual void GenerateUI(string client)
    {
        GenerateUI(new List<string> { client });
    }

    public virtual void GenerateUI(List<string> clients)
    {
        if (rewards && rewards.transform)
        {
            // Destroy is deferred until the end of the frame, so removing children while iterating
            // the transform does not disturb the enumeration.
            foreach (Transform t in rewards.transform)
            {
                Destroy(t.gameObject);
            }
        }

        var nonCraftable = Singleton<ReceivedRewardsManager>.Instance.GetRewards(clients);
        var cardRewards = Singleton<ReceivedRewardsManager>.Instance.GetCardRewards(clients);
        var normalRewards = Singleton<ReceivedRewardsManager>.Instance.GetFeederCardRewards(clients);
        var wildcardRewards = Singleton<ReceivedRewardsManager>.Instance.GetWildcardRewards(clients);
        var caftingMaterialRewards = Singleton<ReceivedRewardsManager>.Instance.GetCraftingMaterialRewards(clients);
        var premiumTimeRewards = Singleton<ReceivedRewardsManager>.Instance.GetPremiumTimeRewards(clients);

        if (ownRewardCollection)
        {
            ownRewardCollection.Clear();
            RewardCollection rewardCollection = ownRewardCollection;
            var receivedCraferialMaterialRewards = caftingMaterialRewards;
            var premiumTimeItemRewEds = premiumTimeRewards;
            var isLarge = large;
            // Six reward lists go in by position, with null in the other four slots, so reordering
            // them would put a list into the wrong category.
            rewardCollection.Initialise(
                nonCraftable, null,  normalRewards, wildcardRewards, null, receivedCraferialMaterialRewards, cardRewards, null, null, premiumTimeItemRewEds,
                addBG, true, isLarge);

            // Only the large variant is laid out and revealed here, using the collection's own
            // appear time, per-reward delay and audio, with an empty completion callback.
            if (isLarge)
            {
                ownRewardCollection.Layout();
                ownRewardCollection.Reveal(ownRewardCollection.RewardAppearTime, ownRewardCollection.PerRewardDelay, ownRewardCollection.rewardAudio, null, () => { }, 0f);
            }
        }
    }

    /// <summary>
    /// Each control's listeners are cleared first so repeated calls do not stack handlers, and the
    /// action runs once per click. The dimmer takes priority, and the component's own Button is
    /// used only when no dimmer is assigned. tapToContinue is wired in either case.
    /// </summary>
    public void SetupDismissButtons(Action action)
    {
        if (dimmer != null)
        {
            dimmer.onClick.RemoveAllListeners();
            dimmer.onClick.AddListener(() => { action(); });
        }
        else if (GetComponent<Button>() != null)
        {
            GetComponent<Button>().onClick.RemoveAllListeners();
            GetComponent<Button>().onClick.AddListener(() => { action(); });
        }
        if (tapToContinue != null)
        {
            tapToContinue.onClick.RemoveAllListeners();
            tapToContinue.onClick.AddListener(() => { action(); });
        }
    }
}
