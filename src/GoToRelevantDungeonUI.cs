/*
 * Finds the places where the player can obtain a wanted item and sends them there. Each `Open`
 * overload turns its target (monster, material, feeder-card rarity, wildcard or nothing) into a
 * dungeon predicate and calls the general `Open`. That method gathers `LocationEntry` objects from
 * open dungeons, unfinished Pit event milestones, reachable Catacombs milestones and the card
 * shop. It then shows a not-found message, opens a lone result directly, or builds a panel of
 * buttons. The panel's instance is kept in the static `Instance`; `Go` opens the chosen entry,
 * runs the stored action, then destroys the panel.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using Object = UnityEngine.Object;

public class GoToRelevantDungeonUI : MonoBehaviour 
{
	/// <summary>
	/// One destination the player can be sent to: a dungeon at a difficulty, the Pit, a Catacombs
	/// level, or a shop filter.
	/// </summary>
	public class LocationEntry
	{
		public DungeonBase dungeon;
		public DungeonBase.EDungeonDifficulty difficulty;
		public bool pit;
		public bool catacombs;
		public bool buyMaterial;
		public bool buyFeeders;
		public int catacombs_level;
		public LocationEntry(DungeonBase d, DungeonBase.EDungeonDifficulty di, bool p = false, bool c = false, int cl = 0, bool buy_mat = false, bool buy_feeder = false)
		{
			dungeon = d;
			difficulty = di;
			pit = p;
			catacombs = c;
			catacombs_level = cl;
			buyMaterial = buy_mat;
			buyFeeders = buy_feeder;
		}
		/// <summary>
		/// The flags are tested in a fixed order: pit, catacombs, buyMaterial, buyFeeders. The
		/// first true one wins, and `dungeon` is read only when none are set.
		/// </summary>
		public void OpenLocation()
		{
			string shop_panel = "quests";
			// Shops open on the "apothecary" panel while the evolution screen is in any state
			// other than "Inactive"; otherwise they open on "quests".
			if (Singleton<EvolutionUI>.Instance != null && Singleton<EvolutionUI>.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
			{
				shop_panel = "apothecary";
			}

			if (pit)
			{
				Singleton<Pit>.Instance.ShowUI();
			}
			else if (catacombs)
			{
				Singleton<Catacombs>.Instance.ActivateUI(catacombs_level);
			}
			else if (buyMaterial)
			{
				Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Materials, shop_panel);
			}
			else if (buyFeeders)
			{
				Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, shop_panel);
			}
			else
			{
				// Picks the first open sequence that holds a dungeon with the same Id, so the
				// world map opens in the right sequence.
				DungeonSequence sequence = DungeonManager.Instance.OpenDungeonSequences.Find((DungeonSequence x) => x.dungeons.Find((DungeonBase y) => y.Id == dungeon.Id) != null);

				FrontEnd.Instance.DungeonSequence = sequence;
				DungeonFlow.Instance.Difficulty = difficulty;
				// Makes the dungeons screen open at this entry's difficulty rather than its
				// last-used one.
				if (FrontEnd.Instance && FrontEnd.Instance.dungeonsUI) FrontEnd.Instance.dungeonsUI.ForceDifficultyNextOpen = difficulty;
				WorldMap.Instance.OpenDungeon(FrontEnd.Instance.DungeonSequence, dungeon);

				// Queues and shows the location introduction once per sequence, and never for
				// sequences that sit under a `Challenge`.
				if (!Session.Instance.Player.IntroducedLocations.Contains(sequence.Id) && sequence.GetComponentInParent<Challenge>() == null)
				{
					ProgressEvents.Instance.Add(new ProgressEvents.ProgressEventLocation(sequence));
					ProgressEvents.Instance.Show(ProgressEvents.EventType.Location);
				}
			}
		}
	}

	/// <summary>
	/// Buckets for the player's star progress on a dungeon at one difficulty. The material search
	/// loops over these by integer value from Open to Raid, so the declaration order sets bucket
	/// priority.
	/// </summary>
	private enum EDungeonStatus
	{
		Open,
		AutoBattle,
		Raid,
	}

	public class FeederCardRequirements
	{
		public bool SpecificRarity;
		public Card.ECardRarity Rarity;
	}

	public LayoutGroup dungeonList;
	public GameObject dungeonButtonPrefab;

	public static GoToRelevantDungeonUI Instance;

	/// <summary>
	/// Set only on a panel created by the general `Open`; `Go` invokes it.
	/// </summary>
	private System.Action goAction;

	public void Close()
	{
		Object.Destroy(gameObject);
	}

	public static void Open(System.Action go_action)
	{
		// An always-true predicate lists every open dungeon at every allowed difficulty. With no
		// material, card or wildcard given, Pit, Catacombs and shop entries are not added.
		Open(go_action, (DungeonBase d, DungeonBase.EDungeonDifficulty diff) => { return true; });
	}

	public static void Open(System.Action go_action, bool specific_rarity, Card.ECardRarity rarity)
	{
		FeederCardRequirements fcr = new FeederCardRequirements();
		fcr.SpecificRarity = specific_rarity;
		fcr.Rarity = rarity;

		// Passing `fcr` also turns on the Pit and Catacombs milestone checks and the extra
		// card-shop entry.
		GoToRelevantDungeonUI.Open(go_action, (DungeonBase d, DungeonBase.EDungeonDifficulty difficulty) =>
		{
			return d.ContainsFeederCard(fcr, difficulty);
		}, null, fcr);
	}

	public static void Open(System.Action go_action, MonsterInfo.MonsterInfoData monster)
	{
		// No material, card or wildcard is passed, so only dungeon entries can result.
		GoToRelevantDungeonUI.Open(go_action, (DungeonBase d, DungeonBase.EDungeonDifficulty difficulty) =>
		{
			return d.ContainsMonster(monster);
		});
	}

	public static void Open(System.Action go_action, CraftingMaterial material)
	{
		GoToRelevantDungeonUI.Open(go_action, (DungeonBase d, DungeonBase.EDungeonDifficulty difficulty) =>
		{
			return d.ContainsMaterial(material, difficulty);
		}, material);
	}

	public static void Open(System.Action go_action, Wildcard wildcard)
	{
		Wildcard w = wildcard;
		GoToRelevantDungeonUI.Open(go_action, (DungeonBase d, DungeonBase.EDungeonDifficulty difficulty) =>
		{
			return d.ContainsWildcard(wildcard, difficulty);
		}, null, null, w);
	}

	/// <summary>
	/// The order of these checks decides the bucket. The three-star test runs first, since every
	/// three-starred dungeon is also one-starred.
	/// </summary>
	private static EDungeonStatus GetDungeonKey(DungeonBase dungeon, DungeonBase.EDungeonDifficulty difficulty)
	{
		if (Session.Instance.Player.HasThreeStarredDungeon(dungeon, difficulty))
		{
			return EDungeonStatus.Raid;
		}
		else if (Session.Instance.Player.HasOneStarredDungeon(dungeon, difficulty))
		{
			return EDungeonStatus.AutoBattle;
		}
		else
		{
			return EDungeonStatus.Open;
		}
	}

	/// <summary>
	/// True if any requirement that was given matches the milestone's rewards. Null requirements
	/// are skipped, so with all three null it returns false.
	/// </summary>
	private static bool DoesMilestoneContainReward(MilestoneReward milestoneReward, CraftingMaterial material = null, FeederCardRequirements feederCardRequirement = null, Wildcard wildcard = null)
	{
		return ((material && milestoneReward.ContainsMaterial(material))
				|| (feederCardRequirement != null && milestoneReward.ContainsFeederCard(feederCardRequirement))
				|| (wildcard && milestoneReward.ContainsWildcard(wildcard))
		       );		
	}

	public static void Open(System.Action go_action, System.Func<DungeonBase, DungeonBase.EDungeonDifficulty, bool> test_func, CraftingMaterial material = null, FeederCardRequirements fcr = null, Wildcard wildcard = null)
	{
		// All difficulty values in declaration order; the last declared one is treated as the
		// highest.
		IEnumerable<DungeonBase.EDungeonDifficulty> enumerable = System.Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>();
		DungeonBase.EDungeonDifficulty highest_difficulty = enumerable.Last();

		List<LocationEntry> entries = new List<LocationEntry>();

		int max_entries = 5;

		if (material)
		{
			// With a material, dungeons are ranked by how the material drops, and `test_func` is
			// not used.
			max_entries = 4;
			Dictionary<EDungeonStatus, List<LocationEntry>> targeted = new Dictionary<EDungeonStatus, List<LocationEntry>>();
			Dictionary<EDungeonStatus, List<LocationEntry>> random = new Dictionary<EDungeonStatus, List<LocationEntry>>();
			for (int i = (int)EDungeonStatus.Open; i <= (int)EDungeonStatus.Raid; i++)
			{
				targeted.Add((EDungeonStatus)i, new List<LocationEntry>());
				random.Add((EDungeonStatus)i, new List<LocationEntry>());
			}

			var open_dungeons_elite = DungeonManager.Instance.OpenDungeons(DungeonBase.EDungeonDifficulty.ELITE);
			var open_dungeons_epic = DungeonManager.Instance.OpenDungeons(DungeonBase.EDungeonDifficulty.EPIC);
			foreach (var d in DungeonManager.Instance.OpenDungeons(DungeonBase.EDungeonDifficulty.NORMAL))
			{
				// The else-if files a dungeon under targeted when it has both a targeted and a
				// random drop, so it appears once per difficulty. Elite and epic are checked only
				// for dungeons also open at those difficulties.
				if (d.ContainsTargetedMaterial(material, DungeonBase.EDungeonDifficulty.NORMAL))
				{
					targeted[GetDungeonKey(d, DungeonBase.EDungeonDifficulty.NORMAL)].Add(new LocationEntry(d, DungeonBase.EDungeonDifficulty.NORMAL));
				}
				else if (d.ContainsRandomDropMaterial(material, DungeonBase.EDungeonDifficulty.NORMAL))
				{
					random[GetDungeonKey(d, DungeonBase.EDungeonDifficulty.NORMAL)].Add(new LocationEntry(d, DungeonBase.EDungeonDifficulty.NORMAL));
				}

				if (open_dungeons_elite.Contains(d))
				{
					if (d.ContainsTargetedMaterial(material, DungeonBase.EDungeonDifficulty.ELITE))
					{
						targeted[GetDungeonKey(d, DungeonBase.EDungeonDifficulty.ELITE)].Add(new LocationEntry(d, DungeonBase.EDungeonDifficulty.ELITE));
					}
					else if (d.ContainsRandomDropMaterial(material, DungeonBase.EDungeonDifficulty.ELITE))
					{
						random[GetDungeonKey(d, DungeonBase.EDungeonDifficulty.ELITE)].Add(new LocationEntry(d, DungeonBase.EDungeonDifficulty.ELITE));
					}
				}

				if (open_dungeons_epic.Contains(d))
				{
					if (d.ContainsTargetedMaterial(material, DungeonBase.EDungeonDifficulty.EPIC))
					{
						targeted[GetDungeonKey(d, DungeonBase.EDungeonDifficulty.EPIC)].Add(new LocationEntry(d, DungeonBase.EDungeonDifficulty.EPIC));
					}
					else if (d.ContainsRandomDropMaterial(material, DungeonBase.EDungeonDifficulty.EPIC))
					{
						random[GetDungeonKey(d, DungeonBase.EDungeonDifficulty.EPIC)].Add(new LocationEntry(d, DungeonBase.EDungeonDifficulty.EPIC));
					}
				}
			}
			// Buckets are merged from Open to Raid. Each bucket's targeted entries come before its
			// random ones, and inserting at 0 in reverse keeps each group in its own order.
			// Example: Open targeted [A,B] and random [C] give [C,A,B]; AutoBattle targeted [D]
			// then gives [D,C,A,B].
			for (int a = (int)EDungeonStatus.Open; a <= (int)EDungeonStatus.Raid; a++)
			{
				EDungeonStatus key = (EDungeonStatus)a;
				for (int i = targeted[key].Count - 1; i >= 0; i--)
				{
					entries.Insert(0, targeted[key][i]);
					// The cap is checked after each insert, so a bucket stops adding as soon as
					// the list reaches the cap.
					if (entries.Count >= max_entries) break;
				}
				if (entries.Count < max_entries)
				{
					for (int i = random[key].Count - 1; i >= 0; i--)
					{
						entries.Insert(0, random[key][i]);
						if (entries.Count >= max_entries) break;
					}
				}

                if (entries.Count >= max_entries)
                {
                    // Example: the cap is 4 and the Open bucket fills it, so the cap becomes 7.
                    // AutoBattle can then add at most three entries.
                    max_entries += 3;//we've got enough successful entries to remove this set of dungeons so add three more entries as the next set of dungeons will be added
                }
			}
		}
		else
		{
			foreach (var d in DungeonManager.Instance.OpenDungeons(DungeonBase.EDungeonDifficulty.NORMAL))
			{

				bool disable_highest_difficulty = false;
				DungeonSequence seq = DungeonManager.Instance.GetSequence(d);
				// A sequence with `lockHighestDifficulty` never lists its dungeons at the
				// last-declared difficulty.
				if (seq && seq.lockHighestDifficulty)
				{
					disable_highest_difficulty = true;
				}

				foreach (var dd in enumerable)
				{
					if (disable_highest_difficulty && dd == highest_difficulty && disable_highest_difficulty)
					{
						continue;
					}

					if (DungeonManager.Instance.IsDungeonOpen(d, dd) && test_func(d, dd))
					{
						entries.Add(new LocationEntry(d, dd));
					}
				}
			}

			// Trims from the front, keeping the last five entries added. Example: seven matches
			// lose the first two, which are the earliest dungeons in `OpenDungeons` order.
			while (entries.Count > max_entries)
			{
				entries.RemoveAt(0);
			}
		}

        // Pit, Catacombs and shop sources apply only to material, card or wildcard searches.
        if (material != null || fcr != null || wildcard != null)
        {
            if (Pit.Instance.CurrentEvent)
            {
                foreach (var milestone in Pit.Instance.CurrentEvent.Milestones)
                {
                    // Only milestones whose score the player has not reached yet count. The break
                    // adds at most one Pit entry.
                    if (Pit.Instance.Score < milestone.score && DoesMilestoneContainReward(milestone, material, fcr, wildcard))
                    {
                        entries.Add(new LocationEntry(null, DungeonBase.EDungeonDifficulty.NORMAL, true));
                        break;
                    }
                }
            }

            if (Catacombs.Instance.CurrentAttempt != null)
            {
                // During an attempt, only the current level's milestones are checked.
                foreach (var milestone in Catacombs.Instance.levels[Catacombs.Instance.Level].milestones)
                {
                    if (DoesMilestoneContainReward(milestone, material, fcr, wildcard))
                    {
                        entries.Add(new LocationEntry(null, DungeonBase.EDungeonDifficulty.NORMAL, false, true, Catacombs.Instance.Level));
                        break;
                    }
                }
            }
            else
            {
                for (int i = 0; i < Catacombs.Instance.levels.Count; ++i)
                {
                    // Outside an attempt, a level counts only if the player's fame level is high
                    // enough and, after level 0, the previous level is completed. Each such level
                    // adds at most one entry.
                    if (Catacombs.Instance.levels[i].fameLevelRequired > Session.Instance.Player.FameLevel) continue;
                    if (i != 0 && !Catacombs.Instance.CompletedLevels.Contains(i - 1)) continue;
                    foreach (var milestone in Catacombs.Instance.levels[i].milestones)
                    {
                        if (DoesMilestoneContainReward(milestone, material, fcr, wildcard))
                        {
                            entries.Add(new LocationEntry(null, DungeonBase.EDungeonDifficulty.NORMAL, false, true, i));
                            break;
                        }
                    }
                }
            }

            // The feeder-card shop is offered only alongside at least one other place, so it can
            // never be the lone result.
            if (entries.Count > 0)
            {
                if (fcr != null)
                {
                    entries.Add(new LocationEntry(null, DungeonBase.EDungeonDifficulty.NORMAL, buy_feeder: true));
                }
            }
        }

		if (entries.Count == 0)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue("DUNGEON_NOT_FOUND".Localise(), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
		}
		else if (entries.Count == 1)
		{
			var entry = entries[0];
			entry.OpenLocation();
			go_action();
		}
		else
		{
			var ui_object = GameObject.Instantiate<GameObject>(Singleton<Globals>.Instance.goToRelevantDungeonUIPrefab);
			// Passing false keeps the prefab's layout values relative to the front-end canvas.
			ui_object.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);

			Instance = ui_object.GetComponent<GoToRelevantDungeonUI>();
			if (Instance)
			{
				Instance.goAction = go_action;

				// Buttons are parented in reverse list order, so the last entry gathered becomes
				// the first child of the list.
				for (int i = entries.Count - 1; i >= 0; i--)
				{
					var entry = entries[i];
					var dung = GameObject.Instantiate<GameObject>(Instance.dungeonButtonPrefab);
					var db = dung.GetComponent<GoToDungeonButton>();
					if (db)
					{
						db.Init(entry, Instance);
					}
					dung.transform.SetParent(Instance.dungeonList.transform, false);
				}

			}
		}
	}

	/// <summary>
	/// Opens the destination first, then runs the caller's action, then destroys the panel.
	/// </summary>
	public void Go(LocationEntry entry)
	{
		entry.OpenLocation();
		goAction();
		Close();
	}
}
