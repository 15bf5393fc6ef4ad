//------------------------------------------------------------------------
// ReceivedRewardsManager.cs
// Keeps track of rewards received, per giver
//------------------------------------------------------------------------

using System.Collections.Generic;

/// <summary>
/// Accumulates per-giver totals of granted rewards in six separate maps, one for each kind of
/// reward, each keyed first by a giver string and then by the reward key. The public Add methods
/// all pass through one generic helper that creates missing entries and adds the quantity. The Get
/// methods all pass through one generic helper that sums the counts of a list of givers into a new
/// dictionary. Awake must run before any add, get or clear call, since it is where every map is
/// created. Clear either empties everything or drops one giver from all six maps, and HasRewards
/// checks whether a giver has any entry at all.
/// </summary>
public class ReceivedRewardsManager : Singleton<ReceivedRewardsManager>
{
    private Dictionary<string, Dictionary<Reward.RewardType, int>> Rewards { get; set; }
    private Dictionary<string, Dictionary<Card, int>> CardRewards { get; set; }
    private Dictionary<string, Dictionary<FeederCard, int>> FeederCardRewards { get; set; }
    private Dictionary<string, Dictionary<Wildcard, int>> WildcardRewards { get; set; }
    private Dictionary<string, Dictionary<CraftingMaterial, int>> CraftingMaterialRewards { get; set; }
    private Dictionary<string, Dictionary<PremiumTimeItem, int>> PremiumTimeRewards { get; set; }

    protected override void Awake()
    {
        base.Awake();

        Rewards = new Dictionary<string, Dictionary<Reward.RewardType, int>>();
        CardRewards = new Dictionary<string, Dictionary<Card, int>>();
        FeederCardRewards = new Dictionary<string, Dictionary<FeederCard, int>>();
        WildcardRewards = new Dictionary<string, Dictionary<Wildcard, int>>();
        CraftingMaterialRewards = new Dictionary<string, Dictionary<CraftingMaterial, int>>();
        PremiumTimeRewards = new Dictionary<string, Dictionary<PremiumTimeItem, int>>();
    }

    /// <summary>
    /// Creates the giver's inner map and a zero entry on first use, then adds the quantity, so
    /// giving Gold 10 and then Gold 5 from the same giver leaves 15. Quantities are added as given,
    /// so a negative one lowers the total, and an entry stays in place even after it reaches zero.
    /// </summary>
    private void AddReward<T>(
        string giver,
        Dictionary<string, Dictionary<T, int>> rewards,
        T key,
        int quantity)
    {
        if (!rewards.ContainsKey(giver))
        {
            rewards.Add(giver, new Dictionary<T, int>());
        }

        if (!rewards[giver].ContainsKey(key))
        {
            rewards[giver].Add(key, 0);
        }

        rewards[giver][key] += quantity;
    }

    public void AddReward(string giver, Reward.RewardType reward_type, int quantity)
    {
        AddReward(giver, Rewards, reward_type, quantity);
    }

    public void AddCardReward(string giver, Card card)
    {
        // Cards are counted one at a time, so the same card given twice by one giver counts 2.
        AddReward(giver, CardRewards, card, 1);
    }

    public void AddFeederCardReward(string giver, FeederCard card, int quantity = 1)
    {
        AddReward(giver, FeederCardRewards, card, quantity);
    }

    public void AddWildcardReward(string giver, Wildcard card, int quantity = 1)
    {
        AddReward(giver, WildcardRewards, card, quantity);
    }

    public void AddCraftingMaterialReward(string giver, CraftingMaterial material, int quantity)
    {
        AddReward(giver, CraftingMaterialRewards, material, quantity);
    }

    public void AddPremiumTimeReward(string giver, PremiumTimeItem item, int quantity = 1)
    {
        AddReward(giver, PremiumTimeRewards, item, quantity);
    }

    /// <summary>
    /// Builds a fresh dictionary on every call, so the caller can change it without touching the
    /// stored counts. Givers with nothing recorded are skipped and an empty list gives an empty
    /// result. A giver listed twice is summed twice: two entries for a giver holding Gems 3 give
    /// Gems 6.
    /// </summary>
    private Dictionary<T, int> GetRewards<T>(
        List<string> givers,
        Dictionary<string, Dictionary<T, int>> rewards)
    {
        Dictionary<T, int> all_rewards = new Dictionary<T, int>();
        foreach (string giver in givers)
        {
            if (rewards.ContainsKey(giver))
            {
                foreach (T key in rewards[giver].Keys)
                {
                    if (!all_rewards.ContainsKey(key))
                    {
                        all_rewards[key] = 0;
                    }

                    all_rewards[key] += rewards[giver][key];
                }
            }
        }

        return all_rewards;
    }

    public Dictionary<Reward.RewardType, int> GetRewards(List<string> givers)
    {
        return GetRewards(givers, Rewards);
    }

    public Dictionary<Card, int> GetCardRewards(List<string> givers)
    {
        return GetRewards(givers, CardRewards);
    }

    public Dictionary<FeederCard, int> GetFeederCardRewards(List<string> givers)
    {
        return GetRewards(givers, FeederCardRewards);
    }

    public Dictionary<Wildcard, int> GetWildcardRewards(List<string> givers)
    {
        return GetRewards(givers, WildcardRewards);
    }

    public Dictionary<CraftingMaterial, int> GetCraftingMaterialRewards(List<string> givers)
    {
        return GetRewards(givers, CraftingMaterialRewards);
    }

    public Dictionary<PremiumTimeItem, int> GetPremiumTimeRewards(List<string> givers)
    {
        return GetRewards(givers, PremiumTimeRewards);
    }

    public void Clear()
    {
        APPDebug.Log("Clearing all rewards");
        Rewards.Clear();
        CardRewards.Clear();
        FeederCardRewards.Clear();
        WildcardRewards.Clear();
        CraftingMaterialRewards.Clear();
        PremiumTimeRewards.Clear();
    }

    /// <summary>
    /// Removing a giver that was never recorded leaves each map unchanged rather than raising an
    /// error.
    /// </summary>
    public void Clear(string giver)
    {
        APPDebug.Log("Clearing rewards from " + giver);
        Rewards.Remove(giver);
        CardRewards.Remove(giver);
        FeederCardRewards.Remove(giver);
        WildcardRewards.Remove(giver);
        CraftingMaterialRewards.Remove(giver);
        PremiumTimeRewards.Remove(giver);
    }

    /// <summary>
    /// True as soon as any of the six maps has a key for the client, checked in the order written
    /// with short-circuiting. A key whose total has dropped to zero still counts, since entries are
    /// only removed by Clear.
    /// </summary>
    public bool HasRewards(string client)
    {
        return GetCardRewards(new List<string>() { client }).Keys.Count > 0
            || GetFeederCardRewards(new List<string>() { client }).Keys.Count > 0
            || GetRewards(new List<string>() { client }).Keys.Count > 0
            || GetWildcardRewards(new List<string>() { client }).Keys.Count > 0
            || GetCraftingMaterialRewards(new List<string>() { client }).Keys.Count > 0
            || GetPremiumTimeRewards(new List<string>() { client }).Keys.Count > 0;
    }
}
