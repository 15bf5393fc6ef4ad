/// <summary>
/// What a RewardContainer holds.
/// </summary>
public enum RewardContainerType
{
	Reward,
	Card,
	OnDemandCard,
	FeederCard,
	Wildcard,
	RandomRewardSet,
}
