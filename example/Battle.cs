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
		// The hero's second card heals one ally (itself or a teammate); the hand holds both cards.
		Card heal = CardOf<Heal>(prefabs, "battle_heal", Card.ECardType.Defense, Targeting.ETargetFaction.Ally).transform.parent.GetComponent<Card>();
		heal.transform.GetChild(0).GetComponent<Heal>().Amount = 15;
		resources.Add(heal);
		ArchetypeManager.Instance.numberOfCardsInHand = 1;
		Archetype hero = ArchetypeManager.Instance.initialArchetype;
		hero.initialCards = new List<Card> { attack, heal };
		hero.combatantPrefab = Fighter(prefabs, "HeroCombatant", attack, heal);
		resources.Add(hero.combatantPrefab);
		Combatant monster = Fighter(prefabs, "Monster", Attack(prefabs, "monster_attack", 5));
		monster.gameObject.AddComponent<HealthData>().baseValueOffset = 30;
		Reward loot = monster.gameObject.AddComponent<Reward>(); // the kill's loot
		SetConfigId(loot, "monster_gems");
		loot.rewardType = Reward.RewardType.Gems;
		loot.baseAmountOffset = 5;

		// The room's second monster weakens its foe (a defence-down debuff: the hero takes half again of the damage it is dealt, and is weak to fire).
		DefenseDown weaken = CardOf<DefenseDown>(prefabs, "monster_weaken", Card.ECardType.DeBuff, Targeting.ETargetFaction.Enemy);
		weaken.PercentageValue = 50f;
		weaken.BuffTypes = new List<BuffType> { new BuffType { TargetType = BuffType.EBuffType.Element, Element = Card.ECardElement.Fire } };
		Combatant imp = Fighter(prefabs, "Imp", weaken.transform.parent.GetComponent<Card>());
		imp.gameObject.AddComponent<HealthData>().baseValueOffset = 20;

		Dungeon dungeon = Child(prefabs, "Dungeon").AddComponent<Dungeon>();
		SetConfigId(dungeon, "first_dungeon");
		resources.Add(dungeon); // a config resource, as the sequence's config names it: a patched sequence finds its dungeons again
		var room = new DungeonBase.Room { combatants = new List<DungeonBase.CombatantData> { new DungeonBase.CombatantData { combatant = monster }, new DungeonBase.CombatantData { combatant = imp } } };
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

		InfoBox(prefabs);
		Build("CardSpeeds", null, go => go.GetComponent<CardSpeeds>().SecondsPerNotch = 1f, typeof(CardSpeeds));
		Build("BattleCrescendoManager", null, null, typeof(BattleCrescendoManager));
		CrescendoContent(prefabs);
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
		DealDamage effect = CardOf<DealDamage>(prefabs, id, Card.ECardType.Attack, Targeting.ETargetFaction.Enemy);
		effect.Damage = damage;
		return effect.transform.parent.GetComponent<Card>();
	}

	/// <summary>Two squires, heroes the player may take on: with the starting hero they make the party of three of the Gauntlet's
	/// second floor.</summary>
	public static List<Archetype> Squires;

	/// <summary>A dungeon sequence of the ogre's lair alone, for the starting hero.</summary>
	public static DungeonSequence OgreDen;

	// The Gauntlet's second floor: an ogre's lair for a party of three, fought two at a time, so a fallen hero's place goes to
	// the third (Game.DestroyCombatant takes the team's queue). Added after the Gauntlet's first floor; the first squire shoots
	// arrows, the second lightning bolts.
	static void GauntletParty(GameObject prefabs)
	{
		GameObject lightning = Child(prefabs, "Lightning");
		lightning.AddComponent<LineRenderer>().positionCount = 5;
		lightning.AddComponent<DrawLightning>();
		// The first squire's arrow flies an arc trailing particles; the second's lightning bolt draws its line.
		Card[] shots = { Shot(prefabs, "squire_arrow", Projectile("Arrow", Effect("Trail"))), Shot(prefabs, "squire_bolt", Projectile("Bolt", lightning)) };
		Squires = new List<Archetype>();
		for (int i = 1; i <= 2; i++)
		{
			Archetype squire = Child(prefabs, "Squire" + i).AddComponent<Archetype>();
			SetConfigId(squire, "squire_" + i);
			squire.elements.Add(Card.ECardElement.Neutral);
			squire.experienceLevels.baseValue = 100;
			squire.gameObject.AddComponent<HealthData>().baseValueOffset = 100;
			Card attack = shots[i - 1];
			squire.initialCards = new List<Card> { attack };
			squire.combatantPrefab = Fighter(prefabs, "Squire" + i + "Combatant", attack);
			ConfigResourceManager.Instance.resources.AddRange(new MonoBehaviour[] { squire, squire.combatantPrefab, attack });
			ArchetypeManager.Instance.archetypes.Add(squire);
			Squires.Add(squire);
		}
		// Its dungeon: an ogre's lair, one room with a strong ogre (three blows fell a hero).
		Combatant ogre = Fighter(prefabs, "Ogre", Attack(prefabs, "ogre_attack", 40));
		ogre.gameObject.AddComponent<HealthData>().baseValueOffset = 200;
		Dungeon lair = Child(prefabs, "OgreLair").AddComponent<Dungeon>();
		SetConfigId(lair, "ogre_lair");
		var room = new DungeonBase.Room { combatants = new List<DungeonBase.CombatantData> { new DungeonBase.CombatantData { combatant = ogre } } };
		typeof(Dungeon).GetField("rooms", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(lair, new List<DungeonBase.Room> { room });
		var first_dungeon = (Dungeon)sequence.dungeons[0];
		lair.difficultyOffsets = first_dungeon.difficultyOffsets;
		lair.rewardOffsets = first_dungeon.rewardOffsets;
		lair.challengeValues = first_dungeon.challengeValues;
		// The ogre's den: a sequence of the lair alone, open from the start, a fight that a lone hero loses.
		OgreDen = Sequence(prefabs, "OgreDen", "ogre_den", "SEQUENCE_OGRE_DEN", true, lair);
		DungeonManager.Instance.dungeonSequences.Add(OgreDen);
		Catacombs.CatacombsLevel first = Catacombs.Instance.levels[0];
		Catacombs.Instance.levels.Add(new Catacombs.CatacombsLevel { name = "GAUNTLET_FLOOR_2", dungeons = new List<DungeonBase> { lair }, milestones = new List<MilestoneReward>(),
			partySize = 3, sceneName = first.sceneName, failureReward = first.failureReward, gemCost = first.gemCost });
	}

	// A shot: an attack whose action launches the projectile at the foe as it begins (the attack clip's event), and deals its
	// damage when the projectile hits.
	static Card Shot(GameObject prefabs, string id, ParticleProjectile projectile)
	{
		Card card = Attack(prefabs, id, 20);
		CardSequenceElement element = card.GetComponent<CardSequencer>().Sequencer[0];
		element.WhenToTrigger = CardSequencer.TriggerType.ActionEvent;
		element.SourceActionEvent = "Impact";
		HeroAction action = card.gameObject.AddComponent<HeroAction>();
		action.AddProjectile();
		action.Props["Projectile"].PropPrefab = projectile.gameObject;
		action.EventRouting.Add(new EventRouteItem { InEvent = "Begin", OutEvent = "PerformAction" });
		action.CustomEvents.Add("HitReact", "Impact");
		return card;
	}

	// A projectile prefab: the travel effect given, an impact effect at the target's projectile point; no charge effect or sounds.
	static ParticleProjectile Projectile(string name, GameObject travel)
	{
		ParticleProjectile p = Child(ContentRoot, name).AddComponent<ParticleProjectile>();
		p.Effects = new[] { new ParticleProjectile.ParticlesData { TravelEffectPrefab = travel, ImpactEffectPrefab = Effect(name + "Impact") },
			new ParticleProjectile.ParticlesData(), new ParticleProjectile.ParticlesData() };
		p.RiseAmount = 1f;
		p.AttachImpactEffectTo = AttachmentPoint.ProjectileTarget;
		return p;
	}

	// A particle effect prefab that destroys itself once played out.
	static GameObject Effect(string name)
	{
		GameObject go = Child(ContentRoot, name);
		go.AddComponent<ParticleSystem>();
		go.AddComponent<ParticleSystemAutoDestroy>();
		return go;
	}

	// The starting hero's limit break (its trait, unlocked in the tavern for no gold): a card that strikes every foe, charged by
	// two cards played. Added after the hero's other abilities.
	static void LimitBreak(GameObject prefabs, Archetype hero)
	{
		DealDamage strike = CardOf<DealDamage>(prefabs, "battle_limit_break", Card.ECardType.Attack, Targeting.ETargetFaction.Enemy);
		strike.Damage = 40;
		strike.GetComponent<CombatantTargeting>().TargetMode = Targeting.ETargetMode.Multi;
		Card card = strike.transform.parent.GetComponent<Card>();
		card.LimitBreak = true;
		card.gameObject.AddComponent<CardUsageCharge>().EndValue = 2;
		var performer = Child(prefabs, "LimitBreakPerformer").AddComponent<ArchetypeAbilityLimitBreak>();
		SetConfigId(performer, "limit_break_performer");
		performer.Card = card;
		ArchetypeAbility ability = Child(prefabs, "LimitBreak").AddComponent<ArchetypeAbility>();
		SetConfigId(ability, "limit_break");
		ability.abilityName = "limit_break";
		ability.abilityType = ArchetypeAbility.AbilityType.Trait;
		ability.performerPrefab = performer;
		ability.craftingMaterial = hero.abilities[0].craftingMaterial;
		hero.abilities.Add(ability);
		ConfigResourceManager.Instance.resources.AddRange(new MonoBehaviour[] { card, performer, ability });
	}

	// The battle's info box (a card's or a fighter's, as a tap on it asks): a title over rows, one a line of the card's details.
	static void InfoBox(GameObject prefabs)
	{
		InfoBoxUI box = Prefab(prefabs, "CharacterInfo", typeof(RectTransform), typeof(InfoBoxUI)).GetComponent<InfoBoxUI>();
		box.boxContainer.AddComponent<RectTransform>();
		box.boxContainer.AddComponent<CanvasGroup>();
		box.InfoBoxStatusItemPrefab = Child(prefabs, "InfoRow");
		Child(box.InfoBoxStatusItemPrefab, "Icon").AddComponent<Image>();
		Child(box.InfoBoxStatusItemPrefab, "Text").AddComponent<TMPro.TextMeshProUGUI>();
		Globals.Instance.characterInfoUIPrefab = box.gameObject;
	}

	// A card whose child applies the effect T to one combatant of that side when the card is charged; gives the effect.
	static T CardOf<T>(GameObject prefabs, string id, Card.ECardType type, Targeting.ETargetFaction side) where T : Component
	{
		GameObject root = Child(prefabs, id);
		GameObject effect = Child(root, "Effect");
		effect.SetActive(false);
		CombatantTargeting targeting = effect.AddComponent<CombatantTargeting>();
		targeting.TargetMode = Targeting.ETargetMode.Single;
		targeting.TargetFaction = side;
		T applied = effect.AddComponent<T>();
		CardSequencer sequencer = root.AddComponent<CardSequencer>();
		var element = new CardSequenceElement { Engine = sequencer, WhenToTrigger = CardSequencer.TriggerType.OnCharged };
		element.targetEffects.Add(targeting);
		sequencer.Sequencer = new List<CardSequenceElement> { element };
		Card card = root.AddComponent<Card>();
		SetConfigId(card, id);
		card.CardSpeed = "Custom";
		card.ChargeTurns = 1;
		card.CardType = type;
		return applied;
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
		// Its death clip's event, as the fall ends: the winners celebrate if its side has lost.
		animator.runtimeAnimatorController.stateClips["HitReact.Death"] = Clip(new AnimationEvent { functionName = "Event", stringParameter = "DeathCelebration", time = 0.5f });
		// Its chest bone, where projectiles aim.
		Child(performer, performer.AddComponent<Performer>().ProjectileTargetBoneName).transform.localPosition = new Vector3(0f, 1f, 0f);
		// The placement is loaded on demand with the battle, from the start's Resources (its bundle's folder).
		c.performerParent = OnDemand<OnDemandGameObject>(id + "Placement", id + "-performer", "performers");
		Engine.AddResource("performers/" + id + "Placement", performer.transform.parent.gameObject);
		return c;
	}

	// The results screen's star rows (three stars, each with its objective's text).
	static void CompletionParts(GameObject go)
	{
		var ui = go.GetComponent<DungeonCompletionUI>();
		ui.moreLootUntil.transform.SetParent(Child(go, "MoreLootTimer").transform, false); // shown and hidden as a whole
		ui.ok.transform.SetParent(ui.OKButtonHolder.transform, false); // hidden while Play Again and Back to map show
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
		ui.wellOfWarButton.gameObject.AddComponent<UIDesaturate>(); // a war battle's results grey it below the fame it needs
	}

	// An animator's graph as data: its layers, states (the first of a layer is its default) and trigger -> state pairs.
	static RuntimeAnimatorController Controller(string[] layers, string[] states, params string[] triggers)
	{
		var c = new RuntimeAnimatorController { layers = new List<string>(layers), states = new List<string>(states) };
		for (int i = 0; i < triggers.Length; i += 2) c.triggerStates[triggers[i]] = triggers[i + 1];
		return c;
	}

	// A clip (one second long) with its events, each calling its function on the animator's object at its time.
	static AnimationClip Clip(params AnimationEvent[] events)
	{
		return new AnimationClip { length = 1f, events = events };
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
			ui.ui.AddComponent<UIShowHide>().FadeWhenHidden = true; // faded in as it shows, out as it hides
			ScrollRect list = ui.dungeonScrollRect.AddComponent<ScrollRect>(); // the dungeon nodes' list, flung on by a quick swipe
			list.content = ui.dungeonList.AddComponent<RectTransform>();
			ui.dungeonScrollRect.AddComponent<ScrollRectSwipe>();
			foreach (GameObject b in new[] { ui.normalButton, ui.eliteButton, ui.epicButton }) b.AddComponent<UIDesaturate>();
			ui.battleButton.gameObject.AddComponent<Image>();
			ui.moreLootUntil.transform.SetParent(Child(go, "MoreLootTimer").transform, false); // shown and hidden as a whole
			ui.dungeonInfoPrefab = Prefab(Inactive("FrontEndPrefabs"), "CampaignNode", typeof(Button), typeof(CampaignNodeUI)); // a tap opens its team window
			foreach (CampaignNodeUI node in new[] { ui.dungeonInfoPrefab.GetComponent<CampaignNodeUI>(), ui.selectedDungeonInfo })
			{
				node.LootIcons = new[] { Child(Child(node.gameObject, "Loot"), "Icon").AddComponent<Image>() };
				node.EliteFlourish.AddComponent<Image>(); // tinted with the sequence's colour on the harder tabs
				node.EpicFlourish.AddComponent<Image>();
			}
		}, typeof(DungeonsUI));
		frontEnd.dungeons = screen.GetComponent<StateMachine>();
		frontEnd.dungeonsUI = screen.GetComponent<DungeonsUI>();
		var pin = Build("SequencePin", null, go => go.GetComponent<DungeonSequenceLocation>().dungeonSequence = sequence, typeof(Animator), typeof(DungeonSequenceLocation));
		WorldMap.Instance.dungeonSequenceLocations.Add(pin.GetComponent<DungeonSequenceLocation>());
	}

	// The battle scene: Game and SynchronizedGame on one object, its markers, speed button, camera and HUD prefabs; the pause
	// controller.
	static void BattleScene()
	{
		GameObject prefabs = Inactive("BattlePrefabs");
		Build("Game", null, go =>
		{
			Game game = go.GetComponent<Game>();
			game.TimeLineUI = null; // optional: this scene shows no turn order
			game.IntroUI.gameObject.SetActive(false); // Game shows it (and its music) once the fighters stand in place
			// Its clip's events: the coin toss (of a PvP battle) or the round begins, then the intro goes.
			RuntimeAnimatorController intro = Controller(new[] { "Base Layer" }, new[] { "Base Layer.Intro" });
			intro.stateClips["Base Layer.Intro"] = Clip(new AnimationEvent { functionName = "StartGame", time = 0.5f }, new AnimationEvent { functionName = "Disable", time = 1f });
			game.IntroUI.gameObject.AddComponent<Animator>().runtimeAnimatorController = intro;
			foreach (string type in Enum.GetNames(typeof(Game.FloatyTextType))) game.FloatyTextPrefabs.Add(Child(prefabs, type));
			game.MainCamera = null; // made from CameraPrefab in place of the scene's "Main Camera"
			new GameObject("Main Camera").AddComponent<Camera>();
			Transform arrows = Child(game.SpeedButton, "Arrows").transform;
			for (int i = 0; i < 4; i++) Child(arrows.gameObject, "Arrow").AddComponent<Image>();
			game.SpeedButton.AddComponent<Button>().onClick.AddListener(game.ToggleGameSpeed);
			// The main canvas covers the screen (an overlay: its points are screen pixels); the HUD layer's origin is its lower-left
			// corner, where Game.WorldPosToUI measures from. A HUD's image is what a dragged card is dropped on.
			var canvas = (RectTransform)game.MainCanvas.transform;
			canvas.sizeDelta = new Vector2(1920f, 1080f);
			canvas.position = new Vector3(960f, 540f, 0f);
			var layer = (RectTransform)game.GameUILayer;
			layer.SetParent(canvas, false);
			layer.anchorMin = layer.anchorMax = layer.pivot = Vector2.zero;
			layer.anchoredPosition = Vector2.zero;
			// A dragged card marks its possible targets with its type's group effect, and its owner draws a targeting line
			// (sections, a head and a reticule at each target) to the target it is over.
			foreach (string type in Enum.GetNames(typeof(Card.ECardType)))
			{
				GameObject marker = Child(prefabs, "TargetGroup" + type);
				marker.AddComponent<ParticleSystem>();
				marker.AddComponent<ParticleSystemAutoDestroy>();
				game.TargetGroupPrefabs.Add(marker);
			}
			game.TargetingLinePrefab = Prefab(prefabs, "TargetingLine", typeof(TargetingLine));
			TargetingLine line = game.TargetingLinePrefab.GetComponent<TargetingLine>();
			foreach (GameObject part in new[] { line.SectionPrefab, line.HeadPrefab, line.ReticulePrefab, line.SplashReticulePrefab })
				part.AddComponent<MeshRenderer>();
			game.AlliesMarker.position = new Vector3(-3f, 0f, 10f); // the sides face each other across the camera's view
			game.EnemiesMarker.position = new Vector3(3f, 0f, 10f);
			game.CharacterHUD = Prefab(prefabs, "CharacterHUD", typeof(Image), typeof(Animator), typeof(CombatantUI));
			// Its graph rests in Hidden (a shown HUD's pop returns there as its clip ends), so an action's participants are ready.
			game.CharacterHUD.GetComponent<Animator>().runtimeAnimatorController = Controller(new[] { "Base Layer" }, new[] { "Base Layer.Hidden" });
			UIFader weaknesses = game.CharacterHUD.GetComponent<CombatantUI>().StrengthsAndWeaknessesFader; // shows a new weakness
			weaknesses.gameObject.AddComponent<CanvasGroup>().alpha = 0f;
			weaknesses.enabled = true;
			game.PlayerCardUI = Prefab(prefabs, "PlayerCardUI", typeof(Animator), typeof(CombatantCardUI));
			var hand = game.PlayerCardUI.GetComponent<CombatantCardUI>();
			hand.LimitBreakChargingPrefab.AddComponent<ParticleSystemAutoDestroy>();
			hand.LimitBreakChargedPrefab = Effect("LimitBreakCharged"); // the charged glow until the limit break is fired
			hand.BoardBG.AddComponent<Image>();
			hand.LimitBreakButton.gameObject.AddComponent<Image>(); // the limit break's border
			hand.LimitBreakButton.onClick.AddPersistentListener(hand.DoLimitBreak); // wired in the prefab: a tap fires the charged limit break
			game.LimitBreakAnnounce.Item.AddComponent<RectTransform>(); // a fired limit break's banner slides in its title and card
			game.LimitBreakAnnounce.enabled = true;
			game.PlayerCardUI.GetComponent<Animator>().runtimeAnimatorController = Controller(new[] { "Base Layer" },
				new[] { "Base Layer.Hidden", "Base Layer.Idle" }, "Show", "Base Layer.Idle", "Hide", "Base Layer.Hidden");
			hand.CardSlotPrefab = Child(prefabs, "CardSlot");
			hand.CardSlotPrefab.AddComponent<RectTransform>();
			hand.CardList.AddComponent<RectTransform>();
			hand.CardList.AddComponent<HorizontalLayoutGroup>().spacing = 10f; // the hand's slots in a row
			Child(hand.CardSlotPrefab, "Empty").AddComponent<Image>();
			hand.CardPrefab = CardButtonPrefab();
			// A hand card dragged shows a copy on the main canvas; dropped on another hand card, the two swap their cards.
			hand.CardPrefab.AddComponent<DragMe>();
			hand.CardPrefab.AddComponent<DropMe>();
			GameObject tap = Child(prefabs, "TapEffect"); // a hand card picked up carries it
			tap.AddComponent<ParticleSystem>();
			hand.CardPrefab.GetComponent<CardButton>().Particles["Tap"] = new CardParticleItem { ParticlePrefab = tap };
			CardUI.HeroEntry entry = game.CardUI.SingleHeroUI;
			entry.Icon = Child(game.CardUI.gameObject, "Icon").AddComponent<Image>();
			entry.Banner = Child(game.CardUI.gameObject, "Banner").AddComponent<Image>();
			entry.Title = Child(game.CardUI.gameObject, "Title").AddComponent<TMPro.TextMeshProUGUI>();
			entry.Container = Child(game.CardUI.gameObject, "Hero").transform;
			game.CardUI.TwoHeroUI = new CardUI.HeroEntry[2]; // the panel for a team of two in play
			for (int i = 0; i < 2; i++)
			{
				GameObject part = Child(game.CardUI.TwoHeroElemets, "Hero" + i);
				game.CardUI.TwoHeroUI[i] = new CardUI.HeroEntry { Icon = Child(part, "Icon").AddComponent<Image>(), Banner = Child(part, "Banner").AddComponent<Image>(),
					Title = Child(part, "Title").AddComponent<TMPro.TextMeshProUGUI>(), Container = Child(part, "Hero").transform };
			}
			game.completionUI = Build("CompletionUI", null, CompletionParts, typeof(DungeonCompletionUI)).GetComponent<DungeonCompletionUI>();
			game.CameraPrefab = Prefab(prefabs, "Camera", typeof(Camera), typeof(Animator), typeof(GameCamera));
			GameCamera view = game.CameraPrefab.GetComponent<GameCamera>();
			view.PlayCardStaticTime = view.PreActionStaticTime = -1f;
			view.MinHeight = 2f; // the foes' text heights the camera rises over (theirs stand at 3): a taller foe lifts it toward MaxHeight
			view.MaxHeight = 5f;
			CoinTossParts(game.CoinTossSequence);
			view.LookAtCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f)); // the look eases from the old point to the new
		}, typeof(Game), typeof(SynchronizedGame));
		Build("PauseController", Panel("PauseController"), null, typeof(PauseController)); // takes the game's speed to the time scale
	}

	// A PvP battle's coin toss: its backdrop is the button that dismisses the shown result and starts the round.
	static void CoinTossParts(CoinTossSequence toss)
	{
		toss.BG.gameObject.AddComponent<Button>().onClick.AddListener(toss.Dismiss);
	}

	// The crescendo of arena and war battles: an attack-up buff on every fighter, its level rising with the battle's turns (10% a level;
	// level 1 from turn 2, level 2 from turn 4).
	static void CrescendoContent(GameObject prefabs)
	{
		BattleCrescendoManager crescendo = BattleCrescendoManager.Instance;
		crescendo.CrescendoBuff = AttackUpAbility(prefabs, "crescendo", "Crescendo", 10);
		crescendo.AbilityLevelsAtTurns = new List<BattleCrescendoManager.AbilityLevelAtTurn>
		{
			new BattleCrescendoManager.AbilityLevelAtTurn { GameTurn = 2, AbilityLevel = 1 },
			new BattleCrescendoManager.AbilityLevelAtTurn { GameTurn = 4, AbilityLevel = 2 },
		};
	}

	// A passive ability whose performer gives its holder an attack-up effect, step percent more a level (the level-up data of that category).
	static ArchetypeAbility AttackUpAbility(GameObject prefabs, string id, string category, float step)
	{
		ArchetypeAbility ability = SetConfigId(Child(prefabs, id).AddComponent<ArchetypeAbility>(), id);
		ability.abilityName = id;
		ability.abilityType = ArchetypeAbility.AbilityType.Passive;
		ArchetypeAbilityPassiveBuff buff = SetConfigId(Child(prefabs, id + "_performer").AddComponent<ArchetypeAbilityPassiveBuff>(), id + "_performer");
		GameObject effect = Child(buff.gameObject, "AttackUp");
		effect.AddComponent<CombatantTargeting>().TargetMode = Targeting.ETargetMode.Self;
		CombatantAttackUp up = effect.AddComponent<CombatantAttackUp>();
		up.permanent = true;
		up.levelUpData = new LevelUpData { category = category, b = step };
		up.BuffTypes = new List<BuffType>();
		up.ModifierTypes = new List<string>();
		ability.performerPrefab = buff;
		return ability;
	}
}
