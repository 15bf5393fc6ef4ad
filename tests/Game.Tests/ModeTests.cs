using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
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
		Assert.Equal(2, rewards.GetTierForRank(2));
		Assert.Equal(1, rewards.GetTierForRank(3));
		Assert.Equal(1, rewards.GetTierForRank(7));
		Assert.Equal(0, rewards.GetTierForRank(8));
		Assert.Equal(0, rewards.GetTierForRank(500));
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

		DungeonBase.Room room = dungeon.BuildRoom(4);

		Assert.Equal(2, room.combatants.Count);
		Assert.All(room.combatants, c => Assert.Equal(5, c.levelOffset));
		Assert.Equal(3, entry.combatant.levelOffset);
	}

	// The pool's offsets widen the dungeon's level range each from the dungeon's own level, both ways.
	[Fact]
	public void InfiniteDungeonPoolOffsetsWidenTheLevelRangeFromItsLevel()
	{
		Engine.Reset();
		var dungeon = new GameObject("Infinite").AddComponent<DungeonInfinite>();
		typeof(DungeonBase).GetField("level", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(dungeon, 5);
		dungeon.CreaturePool = new List<DungeonInfinite.CreaturePoolEntry>();
		foreach (int offset in new[] { -2, 4 })
		{
			var entry = new DungeonInfinite.CreaturePoolEntry { Probability = 1f };
			entry.combatant.levelOffset = offset;
			dungeon.CreaturePool.Add(entry);
		}

		Assert.Equal(new KeyValuePair<int, int>(3, 9), dungeon.EnemiesLevelRange);
	}

	// A pool whose only creature is capped at one per room fills one slot of the room and stops.
	[Fact]
	public void InfiniteDungeonRoomStopsFillingWhenThePoolIsCapped()
	{
		Engine.Reset();
		var dungeon = new GameObject("Infinite").AddComponent<DungeonInfinite>();
		dungeon.IncreaseLevelEveryNRooms = 1;
		var entry = new DungeonInfinite.CreaturePoolEntry { Probability = 1f };
		entry.combatant.combatant = new GameObject("Critter").AddComponent<Combatant>();
		entry.combatant.maxInRoom = 1;
		dungeon.CreaturePool = new List<DungeonInfinite.CreaturePoolEntry> { entry };

		var build = Task.Run(() => dungeon.BuildRoom(0));

		Assert.True(build.Wait(TimeSpan.FromSeconds(5)));
		Assert.Single(build.Result.combatants);
	}
}
