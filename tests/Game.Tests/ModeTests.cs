/*
 * Tests arena reward tiers and infinite-dungeon room building, with each test calling Engine.Reset
 * before creating GameObjects so earlier objects do not carry over.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class ModeTests
{
	// Arena ranked rewards are listed bottom tier first: tier 0 is open-ended ("9+"), the sized tiers sit above it.
	static PitRankedRewards ThreeTiers()
	{
		Engine.Reset();
		var go = new GameObject("Rewards");
		var rewards = go.AddComponent<PitRankedRewards>();
		rewards.RankedRewards = new List<RankedReward>();
		foreach (int size in new[] { -1, 5, 3 })
		{
			var tier = new GameObject("Tier").AddComponent<RankedReward>();
			tier.tierSize = size;
			rewards.RankedRewards.Add(tier);
		}
		return rewards;
	}

	[Fact]
	public void RanksPastTheSizedTiersFallInTheOpenEndedTierZero()
	{
		var rewards = ThreeTiers();
		// Ranks here are zero-based: 0-2 fall in tier 2, 3-7 in tier 1, and 8 and beyond in tier
		// 0, which matches the labels 1 - 3, 4 - 8 and 9+.
		Assert.Equal(2, rewards.GetTierForRank(2));
		Assert.Equal(1, rewards.GetTierForRank(3));
		Assert.Equal(1, rewards.GetTierForRank(7));
		Assert.Equal(0, rewards.GetTierForRank(8));
		Assert.Equal(0, rewards.GetTierForRank(500));
		// A negative rank matches no tier and gives -1.
		Assert.Equal(-1, rewards.GetTierForRank(-1));
	}

	[Fact]
	public void TierRangesReadFromLowToHigh()
	{
		var rewards = ThreeTiers();
		Assert.Equal("1 - 3", rewards.GetTierSizeString(rewards.RankedRewards[2]));
		Assert.Equal("4 - 8", rewards.GetTierSizeString(rewards.RankedRewards[1]));
		Assert.Equal("9+", rewards.GetTierSizeString(rewards.RankedRewards[0]));
	}

	// An infinite dungeon's room keeps the pool entry's level offset and adds one level every N rooms.
	[Fact]
	public void InfiniteDungeonRoomsKeepThePoolLevelOffset()
	{
		Engine.Reset();
		var dungeon = new GameObject("Infinite").AddComponent<DungeonInfinite>();
		dungeon.IncreaseLevelEveryNRooms = 2;
		var entry = new DungeonInfinite.CreaturePoolEntry { Probability = 1f };
		entry.combatant.levelOffset = 3;
		dungeon.CreaturePool = new List<DungeonInfinite.CreaturePoolEntry> { entry };

		// Room 4 with one level every 2 rooms adds 2 to the entry's offset of 3, giving 5.
		DungeonBase.Room room = dungeon.BuildRoom(4);

		Assert.Equal(2, room.combatants.Count);
		Assert.All(room.combatants, c => Assert.Equal(5, c.levelOffset));
		// The shared pool entry must keep 3, so the raised level belongs only to the room's
		// combatants.
		Assert.Equal(3, entry.combatant.levelOffset);
	}
}
