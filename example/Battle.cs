// The start's core loop content: one dungeon sequence with one dungeon (one room, one monster), the starting hero's combatant
// and attack card, the DungeonFlow and DungeonCompletion graphs, the dungeon screen of the front end, a map pin for the sequence,
// and the battle scene "gff_hybrid_double_trouble" (Game + SynchronizedGame with its HUD prefabs).
using System;
using System.Collections.Generic;
using System.Reflection;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static partial class Example
{
	static DungeonSequence sequence;

	static void BattleSetup(GameObject prefabs)
	{
		var resources = ConfigResourceManager.Instance.resources;
		Card attack = Attack(prefabs, "battle_attack", 20);
		resources.Add(attack);
		Archetype hero = ArchetypeManager.Instance.initialArchetype;
		hero.initialCards = new List<Card> { attack };
		hero.combatantPrefab = Fighter(prefabs, "HeroCombatant", attack);
		resources.Add(hero.combatantPrefab);
		Combatant monster = Fighter(prefabs, "Monster", Attack(prefabs, "monster_attack", 5));
		monster.gameObject.AddComponent<HealthData>().baseValueOffset = 30;
		Reward loot = monster.gameObject.AddComponent<Reward>(); // the kill's loot
		SetConfigId(loot, "monster_gems");
		loot.rewardType = Reward.RewardType.Gems;
		loot.baseAmountOffset = 5;

		Dungeon dungeon = Child(prefabs, "Dungeon").AddComponent<Dungeon>();
		SetConfigId(dungeon, "first_dungeon");
		var room = new DungeonBase.Room { combatants = new List<DungeonBase.CombatantData> { new DungeonBase.CombatantData { combatant = monster } } };
		typeof(Dungeon).GetField("rooms", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dungeon, new List<DungeonBase.Room> { room });
		dungeon.difficultyOffsets = new List<int> { 0, 0, 0 };
		dungeon.rewardOffsets = new List<int> { 0, 0, 0 };
		dungeon.challengeValues = new[] { new DungeonBase.ChallengeValues(20, 50), new DungeonBase.ChallengeValues(20, 50), new DungeonBase.ChallengeValues(20, 50) };
		sequence = Child(prefabs, "Sequence").AddComponent<DungeonSequence>();
		SetConfigId(sequence, "first_sequence");
		sequence.dungeons = new List<DungeonBase> { dungeon };
		sequence.sceneName = "dungeon_01";
		sequence.staminaCost = 1;
		sequence.singlePlayer = true;
		DungeonManager.Instance.dungeonSequences.Add(sequence);

		Build("CardSpeeds", null, go => go.GetComponent<CardSpeeds>().SecondsPerNotch = 1f, typeof(CardSpeeds));
		Build("BattleCrescendoManager", null, null, typeof(BattleCrescendoManager));
		Machine(DungeonFlow.Instance.gameObject, new Fsm
		{
			Name = "DungeonFlow",
			StartState = "Idle",
			States = new[] { new FsmState("Idle", T("Start", "Initialise")), new FsmState("Initialise", T("Initialised", "Room")),
				new FsmState("Room", T("Win", "FightFinished"), T("Lose", "FightFinished")), new FsmState("FightFinished", T("NextRoom", "Room"), T("Start", "Initialise")) },
			GlobalTransitions = new[] { T("Quit", "Idle") },
		});
		Build("DungeonCompletion", new Fsm
		{
			Name = "DungeonCompletion",
			StartState = "Inactive",
			States = new[] { new FsmState("Inactive", T("StartDungeonCrawl", "DungeonCrawling")), new FsmState("DungeonCrawling", T("FinishDungeonCrawl", "ShowUI")),
				new FsmState("ShowUI", T("Deactivate", "Inactive"), T("Restart", "DungeonCrawling")) },
		}, null, typeof(DungeonCompletion));
		Engine.RegisterScene("gff_hybrid_double_trouble", BattleScene);
	}

	// An attack card: the sequencer applies its child's damage to one enemy when the card is charged.
	static Card Attack(GameObject prefabs, string id, int damage)
	{
		GameObject root = Child(prefabs, id);
		GameObject effect = Child(root, "Effect");
		effect.SetActive(false);
		CombatantTargeting targeting = effect.AddComponent<CombatantTargeting>();
		targeting.TargetMode = Targeting.ETargetMode.Single;
		targeting.TargetFaction = Targeting.ETargetFaction.Enemy;
		effect.AddComponent<DealDamage>().Damage = damage;
		CardSequencer sequencer = root.AddComponent<CardSequencer>();
		var element = new CardSequenceElement { Engine = sequencer, WhenToTrigger = CardSequencer.TriggerType.OnCharged };
		element.targetEffects.Add(targeting);
		sequencer.Sequencer = new List<CardSequenceElement> { element };
		Card card = root.AddComponent<Card>();
		SetConfigId(card, id);
		card.CardSpeed = "Custom";
		card.ChargeTurns = 1;
		card.CardType = Card.ECardType.Attack;
		return card;
	}

	// A combatant prefab and its performer under a placement parent (the on-demand reference Game.SetUpCombatant copies into the slot).
	static Combatant Fighter(GameObject prefabs, string id, params Card[] deck)
	{
		GameObject go = Child(prefabs, id);
		Combatant c = go.AddComponent<Combatant>();
		SetConfigId(c, id);
		c.CardPrefabs = new List<GameObject>();
		foreach (Card card in deck) c.CardPrefabs.Add(card.gameObject);
		c.CardsInHand = deck.Length;
		GameObject performer = Child(Child(prefabs, id + "Placement"), "Performer");
		Animator animator = performer.AddComponent<Animator>();
		animator.avatar = new Avatar();
		animator.runtimeAnimatorController = Controller(new[] { "Base Layer", "Combat", "HitReact" },
			new[] { "Combat.Idle", "HitReact.Idle", "HitReact.Death", "HitReact.Celebrate" }, "Death", "HitReact.Death", "Celebrate", "HitReact.Celebrate");
		performer.AddComponent<Performer>();
		c.performerParent.SetReference(performer.transform.parent.gameObject);
		return c;
	}

	// The results screen's star rows (three stars, each with its objective's text).
	static void CompletionParts(GameObject go)
	{
		var ui = go.GetComponent<DungeonCompletionUI>();
		ui.moreLootUntil.transform.SetParent(Child(go, "MoreLootTimer").transform, false); // shown and hidden as a whole
		GameObject rewards = Child(ui.rewardCollection.gameObject, "Rewards");
		rewards.AddComponent<RectTransform>();
		ui.rewardCollection.RewardContainers = new RewardCollection.RewardContainerDictionary();
		ui.rewardCollection.RewardContainers.Add(6, new RewardCollection.RewardContainer { Container = rewards, Layout = rewards.AddComponent<HorizontalLayoutGroup>() });
		ui.HeroPrefab = HeroItem("ResultsHero").gameObject;
		ui.TopStars = new Image[3];
		ui.ObjectiveStars = new Image[3];
		ui.ObjectiveText = new TMPro.TextMeshProUGUI[3];
		for (int i = 0; i < 3; i++)
		{
			ui.TopStars[i] = Child(ui.starsObject, "Star").AddComponent<Image>();
			ui.ObjectiveStars[i] = Child(ui.starsObject, "ObjectiveStar").AddComponent<Image>();
			ui.ObjectiveText[i] = Child(ui.starsObject, "Objective").AddComponent<TMPro.TextMeshProUGUI>();
		}
		ResultsButtons(ui);
	}

	// An animator's graph as data: its layers, states (the first of a layer is its default) and trigger -> state pairs.
	static RuntimeAnimatorController Controller(string[] layers, string[] states, params string[] triggers)
	{
		var c = new RuntimeAnimatorController { layers = new List<string>(layers), states = new List<string>(states) };
		for (int i = 0; i < triggers.Length; i += 2) c.triggerStates[triggers[i]] = triggers[i + 1];
		return c;
	}

	// The front end's dungeon screen (its machine on the list's own object, as its screen code reads it from there) and the map
	// pin of the sequence.
	static void DungeonScreens()
	{
		FrontEnd frontEnd = FrontEnd.Instance;
		GameObject screen = Build("Dungeons", Panel("Dungeons"), go =>
		{
			var ui = go.GetComponent<DungeonsUI>();
			ui.chooseTeamItems.AddComponent<CanvasGroup>();
			ui.ui.AddComponent<RectTransform>(); // hidden while a popup shows
			ui.ui.AddComponent<CanvasGroup>();
			ui.ui.AddComponent<UIShowHide>();
			ui.dungeonScrollRect.AddComponent<ScrollRect>();
			foreach (GameObject b in new[] { ui.normalButton, ui.eliteButton, ui.epicButton }) b.AddComponent<UIDesaturate>();
			ui.battleButton.gameObject.AddComponent<Image>();
			ui.moreLootUntil.transform.SetParent(Child(go, "MoreLootTimer").transform, false); // shown and hidden as a whole
			ui.dungeonInfoPrefab = Prefab(Inactive("FrontEndPrefabs"), "CampaignNode", typeof(CampaignNodeUI));
			foreach (CampaignNodeUI node in new[] { ui.dungeonInfoPrefab.GetComponent<CampaignNodeUI>(), ui.selectedDungeonInfo })
				node.LootIcons = new[] { Child(Child(node.gameObject, "Loot"), "Icon").AddComponent<Image>() };
		}, typeof(DungeonsUI));
		frontEnd.dungeons = screen.GetComponent<StateMachine>();
		frontEnd.dungeonsUI = screen.GetComponent<DungeonsUI>();
		var pin = Build("SequencePin", null, go => go.GetComponent<DungeonSequenceLocation>().dungeonSequence = sequence, typeof(Animator), typeof(DungeonSequenceLocation));
		WorldMap.Instance.dungeonSequenceLocations.Add(pin.GetComponent<DungeonSequenceLocation>());
	}

	// The battle scene: Game and SynchronizedGame on one object, its markers, speed button, camera and HUD prefabs.
	static void BattleScene()
	{
		GameObject prefabs = Inactive("BattlePrefabs");
		Build("Game", null, go =>
		{
			Game game = go.GetComponent<Game>();
			game.TimeLineUI = null; // optional: this scene shows no turn order
			foreach (string type in Enum.GetNames(typeof(Game.FloatyTextType))) game.FloatyTextPrefabs.Add(Child(prefabs, type));
			game.MainCamera = null; // made from CameraPrefab in place of the scene's "Main Camera"
			new GameObject("Main Camera").AddComponent<Camera>();
			Transform arrows = Child(game.SpeedButton, "Arrows").transform;
			for (int i = 0; i < 4; i++) Child(arrows.gameObject, "Arrow").AddComponent<Image>();
			game.CharacterHUD = Prefab(prefabs, "CharacterHUD", typeof(Animator), typeof(CombatantUI));
			game.PlayerCardUI = Prefab(prefabs, "PlayerCardUI", typeof(Animator), typeof(CombatantCardUI));
			var hand = game.PlayerCardUI.GetComponent<CombatantCardUI>();
			hand.LimitBreakChargingPrefab.AddComponent<ParticleSystemAutoDestroy>();
			hand.BoardBG.AddComponent<Image>();
			game.PlayerCardUI.GetComponent<Animator>().runtimeAnimatorController = Controller(new[] { "Base Layer" },
				new[] { "Base Layer.Hidden", "Base Layer.Idle" }, "Show", "Base Layer.Idle", "Hide", "Base Layer.Hidden");
			hand.CardSlotPrefab = Child(prefabs, "CardSlot");
			Child(hand.CardSlotPrefab, "Empty").AddComponent<Image>();
			hand.CardPrefab = CardButtonPrefab();
			CardUI.HeroEntry entry = game.CardUI.SingleHeroUI;
			entry.Icon = Child(game.CardUI.gameObject, "Icon").AddComponent<Image>();
			entry.Banner = Child(game.CardUI.gameObject, "Banner").AddComponent<Image>();
			entry.Title = Child(game.CardUI.gameObject, "Title").AddComponent<TMPro.TextMeshProUGUI>();
			entry.Container = Child(game.CardUI.gameObject, "Hero").transform;
			game.completionUI = Build("CompletionUI", null, CompletionParts, typeof(DungeonCompletionUI)).GetComponent<DungeonCompletionUI>();
			game.CameraPrefab = Prefab(prefabs, "Camera", typeof(Camera), typeof(Animator), typeof(GameCamera));
			GameCamera view = game.CameraPrefab.GetComponent<GameCamera>();
			view.PlayCardStaticTime = view.PreActionStaticTime = -1f;
		}, typeof(Game), typeof(SynchronizedGame));
	}
}
