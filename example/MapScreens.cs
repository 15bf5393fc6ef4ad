// The start's map content and screens for the progress jobs reached from the map: one bounty (its reward, the board's cards and
// reward popups), a second dungeon sequence locked behind the first dungeon (its pin; the pins under animated holders), the
// Gauntlet's floor and screen graph, the dungeon objectives popup with the device back button, the ads manager, and the first
// monster's family (a goblin).
using System;
using System.Collections.Generic;
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static partial class Example
{
	/// <summary>The bounty the board offers: one hero for an hour, 10 gold guaranteed.</summary>
	public static Bounty FirstBounty;

	/// <summary>The map's second dungeon sequence, locked behind the first dungeon.</summary>
	public static DungeonSequence LockedSequence;

	// Added to the first scene: the map's content; the frontend scene gets the map's screens too.
	static void MapContent()
	{
		var resources = ConfigResourceManager.Instance.resources;
		FirstBounty = Child(ContentRoot, "Bounty").AddComponent<Bounty>();
		SetConfigId(FirstBounty, "first_bounty");
		FirstBounty.Title = "BOUNTY_FIRST";
		FirstBounty.NumberOfHeroesRequired = FirstBounty.Rarity = 1;
		FirstBounty.Elements = new List<Card.ECardElement>();
		FirstBounty.Duration = new Duration { Timeframe = TimeSpan.FromHours(1) };
		FirstBounty.Cooldown = new Duration();
		FirstBounty.GuaranteedReward = Gold(FirstBounty.gameObject, "bounty_gold", 10);
		resources.Add(FirstBounty);
		resources.Add(FirstBounty.GuaranteedReward);
		Globals.Instance.rewardSmallIcons = new List<Sprite>(new Sprite[Enum.GetValues(typeof(Reward.RewardType)).Length]);
		Globals.Instance.rewardRarityIcons = new List<Sprite>(new Sprite[5]);
		Globals.Instance.rewardUISprites = new List<Sprite>(Globals.Instance.rewardSmallIcons);
		Globals.Instance.smallMaterialRewardUIPrefab = Globals.Instance.smallGenericRewardUIPrefab = Globals.Instance.largeGenericRewardUIPrefab =
			Prefab(ContentRoot, "RewardTile", typeof(RectTransform), typeof(RewardUI));
		// A second sequence, locked until the first dungeon is won.
		LockedSequence = Child(ContentRoot, "Sequence2").AddComponent<DungeonSequence>();
		SetConfigId(LockedSequence, "second_sequence");
		LockedSequence.dungeonSequenceName = "SEQUENCE_SECOND";
		LockedSequence.dungeons = new List<DungeonBase>();
		LockedSequence.dungeonLock = sequence.dungeons[0];
		DungeonManager.Instance.dungeonSequences.Add(LockedSequence);
		SetConfigId(Catacombs.Instance, "gauntlet"); // the id the map's introduction of the Gauntlet keeps
		SetConfigId(Challenges.Instance, "challenges"); // and that of the challenges' building
		// The Gauntlet's one floor: the first dungeon for one hero, no milestones, a blank consolation reward; a key bought costs 10 gems.
		Catacombs.Instance.levels = new List<Catacombs.CatacombsLevel> { new Catacombs.CatacombsLevel { name = "GAUNTLET_FLOOR_1", gemCost = 10,
			dungeons = new List<DungeonBase> { sequence.dungeons[0] }, milestones = new List<MilestoneReward>(), partySize = 1, sceneName = sequence.sceneName,
			failureReward = Child(ContentRoot, "GauntletFailure").AddComponent<CatacombsFailureReward>() } };
		// The first dungeon's monster is a goblin (what "where do I get this?" looks for).
		Combatant monster = ContentRoot.GetComponentsInChildren<Combatant>(true).First(c => c.name == "Monster");
		Content<MonsterInfo>(monster.gameObject).Data = new MonsterInfo.MonsterInfoData { Family = "Goblin", Type = "Any" };
		// The ads manager the loot buttons' rewarded videos report to.
		Build("FuseIntegration", null, null, typeof(FuseIntegration));
	}

	// A reward container of that much gold, with its id.
	static RewardContainer Gold(GameObject parent, string id, int amount)
	{
		GameObject go = Child(parent, id);
		Reward gold = go.AddComponent<Reward>();
		gold.rewardType = Reward.RewardType.Gold;
		gold.baseAmountOffset = amount;
		SetConfigId(gold, id + "_reward");
		RewardContainer container = go.AddComponent<RewardContainer>();
		container.type = RewardContainerType.Reward;
		container.basicReward = gold;
		SetConfigId(container, id);
		return container;
	}

	// Added to the frontend scene: the bounty board's cards and reward popups.
	static void MapScreens()
	{
		GameObject prefabs = Inactive("MapPrefabs");
		// The sequences' pins, each under its own animated holder (the zoom selects it; a locked pin's own animated parts are hidden);
		// their paths' dashes get a blank material.
		DungeonSequenceLocation first = WorldMap.Instance.dungeonSequenceLocations[0];
		first.transform.SetParent(Build("SequencePinHolder", null, null, typeof(Animator)).transform, false);
		MeshRenderer path = first.PathTo.GetComponent<MeshRenderer>();
		path.sharedMaterial = first.PathTo.material = new Material((Shader)null);
		GameObject pin = Child(Build("LockedPinHolder", null, null, typeof(Animator)), "LockedPin");
		pin.SetActive(false);
		DungeonSequenceLocation locked = pin.AddComponent<DungeonSequenceLocation>();
		Blank(locked, 0);
		locked.dungeonSequence = LockedSequence;
		locked.PathTo.material = path.sharedMaterial;
		pin.SetActive(true);
		WorldMap.Instance.dungeonSequenceLocations.Add(locked);
		// The dungeon screen's objectives popup: three stars at the top and three objectives, with a reward row; its back
		// button is the device's.
		if (ButtonInputManager.Instance == null) Build("ButtonInputManager", null, null, typeof(ButtonInputManager));
		GameObject objectives = RewardPopup(prefabs, "Objectives");
		CampaignObjectivesPopUp popup = objectives.AddComponent<CampaignObjectivesPopUp>();
		popup.rewardCollection = objectives.GetComponent<RewardsReceivedUI>().ownRewardCollection;
		popup.contentCanvas = objectives.AddComponent<CanvasGroup>();
		popup.TopStars = Enumerable.Range(0, 3).Select(i => Child(objectives, "TopStar").AddComponent<Image>()).ToArray();
		popup.ObjectiveStars = Enumerable.Range(0, 3).Select(i => Child(objectives, "Star").AddComponent<Image>()).ToArray();
		popup.ObjectiveText = Enumerable.Range(0, 3).Select(i => Child(objectives, "Objective").AddComponent<TMPro.TextMeshProUGUI>()).ToArray();
		Object.DestroyImmediate(objectives.GetComponent<RewardsReceivedUI>());
		FrontEnd.Instance.dungeonsUI.objectivesScreenPrefab = objectives;
		// The Gauntlet's screen: its graph (floors, party, the results) and its floor card.
		CatacombsUI gauntlet = CatacombsUI.Instance;
		Machine(gauntlet.gameObject, Graph("Gauntlet", new[] { new FsmState("Inactive", T("Activate", "ChooseLevel")),
			new FsmState("ChooseLevel", T("ChooseLevel", "SetupParty"), T("Back", "Inactive")), new FsmState("SetupParty", T("Back", "ChooseLevel")),
			new FsmState("NotEnoughKeys", T("Back", "SetupParty")), new FsmState("Victory", T("Back", "Inactive")), new FsmState("Defeat", T("Back", "Inactive")) },
			T("NotEnoughKeys", "NotEnoughKeys"), T("Victory", "Victory"), T("Defeat", "Defeat"), T("Deactivate", "Inactive")));
		gauntlet.battleButton.gameObject.AddComponent<Image>(); // greyed until the team is complete
		gauntlet.battleButton.transform.SetParent(gauntlet.ui.transform, false); // a part of the screen
		gauntlet.autoBattleToggle.transform.SetParent(gauntlet.autoBattleGO.transform, false); // the auto-battle toggle, greyed and off until a full team may auto battle
		gauntlet.autoBattleGO.AddComponent<UIDesaturate>();
		gauntlet.floorPrefab = Part<CatacombsFloorUI>(prefabs, "Floor");
		gauntlet.floorPrefab.gameObject.AddComponent<Button>();
		Child(gauntlet.floorPrefab.gameObject, "Look").AddComponent<UIDesaturate>();
		gauntlet.floorPrefab.elementPrefab = gauntlet.currentFloor.elementPrefab;
		gauntlet.currentFloor.enabled = true; // the chosen floor's card: its rewards button shows the floor's milestones
		BountiesUI board = BountiesUI.Instance;
		Machine(board.gameObject, BackPanel("BountiesUI"));
		board.BackButton.onClick.AddListener(board.Back);
		ShowHide(board.UI);
		board.BountyButtonPrefab = BountyCard(Child(prefabs, "BountyCard"));
		BountyCard(board.ChosenBounty);
		board.DispatchButton.gameObject.AddComponent<Image>();
		foreach (Component part in new Component[] { board.ChosenBounty.transform, board.DispatchButton })
			part.transform.SetParent(board.UI.transform, false); // parts of the board
		board.ClearedBountiesButtonPrefab = Prefab(prefabs, "ClearedBounties", typeof(ClearedBountiesButton));
		board.GuaranteedRewardsReceivedUIPrefab = RewardPopup(prefabs, "BountyRewards");
		board.BonusRewardsReceivedUIPrefab = RewardPopup(prefabs, "BountyBonus");
		board.EmptyBonusRewardsReceivedUIPrefab = RewardPopup(prefabs, "BountyNoBonus");
	}

	// A bounty's card: a button with its parts, one hero slot.
	static GameObject BountyCard(GameObject go)
	{
		go.AddComponent<Button>();
		BountyButton card = go.AddComponent<BountyButton>();
		card.Elements = new List<GameObject>();
		card.HeroesRequired = new List<GameObject> { Child(go, "Hero") };
		card.HeroesRequired[0].AddComponent<RectTransform>();
		Blank(card, 0);
		return go;
	}

	// A popup of received rewards: its tiles go in one row (a layout container of up to 8).
	static GameObject RewardPopup(GameObject prefabs, string name)
	{
		GameObject go = Prefab(prefabs, name, typeof(RectTransform), typeof(RewardsReceivedUI));
		RewardCollection rewards = go.GetComponent<RewardsReceivedUI>().ownRewardCollection;
		rewards.enabled = true;
		var row = new RewardCollection.RewardContainer { Type = RewardCollection.RewardContainer.EType.Layout, Container = Child(rewards.gameObject, "Row") };
		row.Layout = row.Container.AddComponent<HorizontalLayoutGroup>();
		rewards.RewardContainers = new RewardCollection.RewardContainerDictionary();
		rewards.RewardContainers.Add(8, row);
		return go;
	}
}
