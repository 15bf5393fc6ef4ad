// The start's meta content and screens: the heroes' levels and health, a hero for hire with one card, a spare card, a legendary
// card and its super rare, wildcards, the card manager (graphics table and element art) and sound slots, a dungeon sequence for
// two heroes with its map pin, and the deck (CardManagement), tavern (TavernUI), team (TeamOrderWindow), crafting (CraftingUI,
// opened from DuplicateEvolutionUI) and legendary merge (MergeLegendaryUI) screens with their parts and graphs. The starting
// hero's combatant and card come from Battle.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HutongGames.PlayMaker;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static partial class Example
{
	static GameObject metaPrefabs;

	/// <summary>The cards the meta jobs use: the spare one and the hired hero's one (both Melee, neutral).</summary>
	public static readonly List<Card> MetaCards = new List<Card>();

	/// <summary>The shop's wares: an hour of premium time for gems, the gem subscription.</summary>
	public static PremiumTimeItem PremiumHour;
	public static GemSubscriptionOffer Subscription;
	public static SpecialOffer Bundle;
	public static GachaBox Well;

	/// <summary>The daily login's reward for every day: 100 gold.</summary>
	public static RewardContainer LoginGold;

	/// <summary>The common wildcard (two cards and 100 gold); the crafting screen lists it but makes only higher rarities.</summary>
	public static Wildcard CommonWildcard;

	/// <summary>The wildcard the crafting screen makes from two common cards and 100 gold.</summary>
	public static Wildcard UncommonWildcard;

	/// <summary>The hero the tavern offers for hire.</summary>
	public static Archetype HireHero;

	// Game content: cards, a second hero, the hire and train prices, the card manager (one blank entry per element and rarity).
	static void MetaContent(GameObject prefabs, Archetype initial)
	{
		metaPrefabs = prefabs;
		MetaCards.Clear();
		Engine.AddResource("CardIcon", new Sprite());
		foreach (string id in new[] { "lunge", "bash" })
		{
			// The second hero's card (bash) is an attack: played in battle on a foe, as the hero that holds it drags it there.
			Card card = id == "bash" ? Attack(prefabs, id, 10) : SetConfigId(Child(prefabs, id).AddComponent<Card>(), id);
			card.OnDemandIconImage = OnDemand<OnDemandSprite>("CardIcon", "card_icon"); // its art, which a card button shows once loaded
			card.Title = id;
			card.CardSpeed = "Custom";
			card.ChargeTurns = 1;
			card.experienceLevels.baseValue = 100;
			card.experienceFeedLevels.baseValue = 40;
			card.goldFeedingCostLevels.baseValue = 50;
			MetaCards.Add(card);
		}
		// A legendary card and the super rare it merges from (an evolved one raises the legendary's evolution).
		Card legend = MergeCard(prefabs, "legend", Card.ECardRarity.SSRare);
		legend.RelevantSRConfigId = "legend_sr";
		legend.evolutionLevels = new List<EvolutionLevel> { new EvolutionLevel() };
		MergeCard(prefabs, "legend_sr", Card.ECardRarity.SuperRare).RelevantSSRConfigId = "legend";
		Player player = prefabs.GetComponentInChildren<Player>(true);
		player.maxSameCardsInDeck = 2;
		player.archetypeLevelCaps.baseValue = 10;
		player.fameLevelCap = 10; // fame to the next level: 100 at level 0, 200 at level 1, ...
		player.fameLevels.baseValue = 100;
		player.fameLevels.levelUpData.b = 100;
		HireHero = Child(prefabs, "Hero2").AddComponent<Archetype>();
		SetConfigId(HireHero, "second_archetype");
		foreach (Archetype a in new[] { initial, HireHero })
		{
			a.elements.Add(Card.ECardElement.Neutral);
			a.experienceLevels.baseValue = 100;
			(a.GetComponent<HealthData>() ?? a.gameObject.AddComponent<HealthData>()).baseValueOffset = 100;
		}
		// Its combatant fights with the starting hero's attack (a guildmate's team holds the second hero too).
		HireHero.combatantPrefab = Fighter(prefabs, "Hero2Fighter", initial.combatantPrefab.CardPrefabs[0].GetComponent<Card>());
		HireHero.initialCards.Add(MetaCards[1]);
		// The starting hero's one ability, locked: unlocked for 150 gold and no material.
		ArchetypeAbility ability = Child(prefabs, "ShieldWall").AddComponent<ArchetypeAbility>();
		SetConfigId(ability, "shield_wall");
		ability.abilityName = "shield_wall";
		ability.unlockGoldCost = 150;
		ability.craftingMaterial = Child(prefabs, "Iron").AddComponent<CraftingMaterial>();
		SetConfigId(ability.craftingMaterial, "iron");
		initial.abilities = new List<ArchetypeAbility> { ability };
		ConfigResourceManager.Instance.resources.AddRange(MetaCards.Cast<MonoBehaviour>().Concat(new MonoBehaviour[] { HireHero, ability, ability.craftingMaterial }));
		// Its second ability, locked: 100 gold and 2 iron (which the first sequence's dungeons drop, ModeScreens.cs).
		ArchetypeAbility warCry = SetConfigId(Child(prefabs, "WarCry").AddComponent<ArchetypeAbility>(), "war_cry");
		warCry.abilityName = "war_cry";
		warCry.unlockGoldCost = 100;
		warCry.unlockMaterialCost = 2;
		warCry.craftingMaterial = ability.craftingMaterial;
		ability.craftingMaterial.materialName = "iron";
		initial.abilities.Add(warCry);
		ConfigResourceManager.Instance.resources.Add(warCry);
		ArchetypeManager.Instance.archetypes.Add(HireHero);
		ArchetypeManager.Instance.archetypeHireCost.baseValue = 500;
		ArchetypeManager.Instance.archetypeTrainCost.baseValue = 100;
		ability.upgradeGoldCosts.baseValue = 200; // an upgrade: 200 gold and no material
		TeamContent(prefabs);

		// The shop's wares: offers held by the shop, premium time by its manager, the wishing well with the content.
		PremiumHour = Child(PremiumTime.Instance.gameObject, "PremiumHour").AddComponent<PremiumTimeItem>();
		SetConfigId(PremiumHour, "premium_hour");
		PremiumHour.unit = PremiumTimeItem.EDurationUnit.Hours;
		PremiumHour.duration = 1;
		PremiumHour.price = 20;
		PremiumHour.currency = Globals.ECurrency.Gems;
		PremiumTime.Instance.premiumTimeItems = new List<PremiumTimeItem> { PremiumHour };
		Subscription = Child(Shop.Instance.gameObject, "GemSubscription").AddComponent<GemSubscriptionOffer>();
		SetConfigId(Subscription, "gem_subscription");
		Subscription.iap = "gem_subscription_30d";
		Subscription.quantity = 50;
		Subscription.durationInSeconds = 30 * 86400;
		Subscription.collectionIntervalInSeconds = 86400;
		Shop.Instance.iapOffers.Add(Subscription);
		ConfigResourceManager.Instance.resources.Add(Subscription); // the login names it by id
		Bundle = Child(Shop.Instance.gameObject, "StarterBundle").AddComponent<SpecialOffer>();
		SetConfigId(Bundle, "starter_bundle");
		Bundle.iap = "starter_bundle";
		Reward bundleGold = Bundle.gameObject.AddComponent<Reward>();
		SetConfigId(bundleGold, "starter_bundle_gold");
		bundleGold.rewardType = Reward.RewardType.Gold;
		bundleGold.baseAmountOffset = 300;
		Shop.Instance.iapOffers.Add(Bundle);
		Well = Child(prefabs, "WishingWell").AddComponent<GachaBox>();
		SetConfigId(Well, "wishing_well");
		Well.dipPrice = 30;
		Well.cardItems = new List<GachaBox.BoxCardItem> { new GachaBox.BoxCardItem { Id = "well_lunge", card = MetaCards[0], quantityInBox = 5, packSize = 1 },
			new GachaBox.BoxCardItem { Id = "well_bash", card = MetaCards[1], quantityInBox = 5, packSize = 1 } };

		// Crafting: a common wildcard from two cards and gold.
		CommonWildcard = Child(prefabs, "CommonWildcard").AddComponent<Wildcard>();
		SetConfigId(CommonWildcard, "common_wildcard");
		ConfigResourceManager.Instance.resources.Add(CommonWildcard);
		Build("Crafting", null, go => go.GetComponent<Crafting>().craftingRequirements = new List<Crafting.RarityRequirement>
		{
			new Crafting.RarityRequirement { rarity = Card.ECardRarity.Common, numCardsRequired = 2, baseCurrency = Globals.ECurrency.Gold, baseCost = 100 },
		}, typeof(Crafting));
		// The crafting screen crafts from one rarity lower: an uncommon wildcard from two common cards and gold.
		UncommonWildcard = Child(prefabs, "UncommonWildcard").AddComponent<Wildcard>();
		SetConfigId(UncommonWildcard, "uncommon_wildcard");
		UncommonWildcard.rarity = Card.ECardRarity.Uncommon;
		ConfigResourceManager.Instance.resources.Add(UncommonWildcard);
		Crafting.Instance.craftingRequirements.Add(new Crafting.RarityRequirement { rarity = Card.ECardRarity.Uncommon, numCardsRequired = 2, baseCurrency = Globals.ECurrency.Gold, baseCost = 100 });

		// The daily login calendar: 30 days, each a reward of 100 gold.
		Reward gold = Child(prefabs, "LoginGold").AddComponent<Reward>();
		gold.rewardType = Reward.RewardType.Gold;
		gold.baseAmountOffset = 100;
		LoginGold = gold.gameObject.AddComponent<RewardContainer>();
		SetConfigId(LoginGold, "login_gold");
		LoginGold.basicReward = gold;
		DailyLogin login = DailyLogin.Instance;
		login.dailyLoginActive = true;
		login.numDaysPerMonth = 30;
		login.loginRewards = new List<RewardContainer> { LoginGold };

		// Rewards show as generic tiles, one blank icon per reward type.
		GameObject tile = MetaPrefab("RewardTile", typeof(RewardUI));
		Globals.Instance.largeGenericRewardUIPrefab = Globals.Instance.smallGenericRewardUIPrefab = Globals.Instance.smallMaterialRewardUIPrefab = tile;
		Globals.Instance.rewardUISprites = Enum.GetValues(typeof(Reward.RewardType)).Cast<object>().Select(t => new Sprite()).ToList();
		Globals.Instance.rewardSmallIcons = Globals.Instance.rewardUISprites;
		GameObject cardTile = MetaPrefab("CardRewardTile", typeof(Button), typeof(RewardUI));
		CardButtonPrefab().transform.SetParent(cardTile.transform, false);
		Globals.Instance.cardRewardUIPrefab = Globals.Instance.smallCardRewardUIPrefab = cardTile;

		// Desaturated UI gets a blank material.
		typeof(Globals).GetField("uiDesaturationMaterial", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new Material((Shader)null));
		Build("SoundManager", null, go => go.GetComponent<SoundManager>().Sounds = Enum.GetNames(typeof(SoundManager.ESound)).Select(n => new AudioClip { name = n }).ToArray(), typeof(SoundManager));
		CardManager cards = Build("CardManager", null, null, typeof(CardManager)).GetComponent<CardManager>();
		foreach (object rarity in Enum.GetValues(typeof(Card.ECardRarity)))
		{
			cards.totalLevels.Add(5);
			cards.CardRarityGraphics.Add(new CardManager.CardBorderComponents());
			cards.rarityIcons.Add(new CardManager.RarityIcons { filledIcons = Enum.GetValues(typeof(Card.ECardRarity)).Cast<object>().Select(r => new Sprite()).ToList() });
		}
		cards.RarityTextColors = new Color[cards.totalLevels.Count];
		cards.resaleGemAmount = cards.totalLevels.Select(l => 5).ToList();
		cards.resaleFragmentAmount = cards.totalLevels.Select(l => 10).ToList();
		cards.CardTypeGraphics = new Sprite[Enum.GetValues(typeof(Card.ECardTypeIcon)).Length];
		cards.PerkIcons = new Sprite[Enum.GetValues(typeof(Card.ECardEffect)).Length];
		cards.ElementSprites = Enum.GetValues(typeof(Card.ECardElement)).Cast<object>().Select(e => new CardManager.ElementalSprites
		{
			ElementIcon = new Sprite(), // the booster buttons tint by element
			CardGraphics = new CardManager.CardGraphics
			{
				SpeedBorder = new Sprite[3],
				RarityGraphics = Enum.GetValues(typeof(Card.ECardRarity)).Cast<object>().Select(r => new CardManager.CardRarityStuff()).ToList(),
			},
		}).ToArray();
		MetaServerTables(cards);
	}

	// The server's side of this content (the game's config, which the server stand-in lacks), where the server runs in this process:
	// each card's resale (the card manager's gems and fragments by rarity) and each wildcard's crafting price.
	static void MetaServerTables(CardManager cards)
	{
		GameServer.World world = GameServer.Server.World;
		if (world == null) return;
		lock (world)
		{
			world.Costs["sell_card"] = new JObject(ConfigResourceManager.Instance.resources.OfType<Card>().Select(c => new JProperty(c.Id,
				new JObject { ["gems"] = cards.resaleGemAmount[(int)c.CardRarity], ["fragments"] = cards.resaleFragmentAmount[(int)c.CardRarity] })));
			var craft = (JObject)(world.Costs["craft_wildcard"] = new JObject());
			foreach (Wildcard w in ConfigResourceManager.Instance.resources.OfType<Wildcard>())
			{
				Crafting.RarityRequirement r = Crafting.Instance.GetRequirement(w.rarity);
				if (r != null) craft[w.Id] = new JObject { [r.baseCurrency.ToString().ToLowerInvariant()] = r.baseCost };
			}
		}
	}

	// The server's prices of the heroes and of feeding cards, once all the content is made: a hire by the number of heroes owned,
	// training by the hero's level, each ability's unlock and its upgrades by level (with its material), and each card or
	// feeder card fed (a card is fed as an untouched copy).
	static void HeroServerTables()
	{
		GameServer.World world = GameServer.Server.World;
		if (world == null) return;
		ArchetypeManager heroes = ArchetypeManager.Instance;
		Player player = Session.Instance.sessionObjectPrefabs[0].GetComponent<Player>();
		int levels = player.archetypeLevelCaps.ComputeLevelValue(player.fameLevelCap); // a hero's highest level
		lock (world)
		{
			world.Costs["hire_archetype"] = new JObject(Enumerable.Range(0, heroes.archetypes.Count).Select(n => new JProperty(n.ToString(), heroes.archetypeHireCost.ComputeLevelValue(n))));
			var train = (JObject)(world.Costs["train_archetype"] = new JObject());
			var unlock = (JObject)(world.Costs["unlock_ability"] = new JObject());
			var upgrade = (JObject)(world.Costs["upgrade_ability"] = new JObject());
			foreach (Archetype hero in heroes.archetypes)
			{
				for (int level = 0; level < levels; level++) train[hero.Id + ":" + level] = heroes.archetypeTrainCost.ComputeLevelValue(level);
				foreach (ArchetypeAbility ability in hero.abilities)
				{
					string material = ability.craftingMaterial ? ability.craftingMaterial.Id : null;
					unlock[ability.Id] = new JObject { ["gold_cost"] = ability.unlockGoldCost, ["material_cost"] = ability.unlockMaterialCost, ["material"] = material };
					upgrade[ability.Id] = new JObject { ["material"] = material };
					for (int level = 0; level < levels; level++)
						upgrade[ability.Id + ":" + level] = new JObject { ["gold_cost"] = ability.upgradeGoldCosts.ComputeLevelValue(level), ["material_cost"] = ability.upgradeMaterialCosts.ComputeLevelValue(level) };
				}
			}
			var feed = (JObject)(world.Costs["upgrade_card"] = new JObject());
			foreach (Card card in ConfigResourceManager.Instance.GetResources<Card>()) feed[card.Id] = card.goldFeedingCostLevels.ComputeLevelValue(0);
			foreach (FeederCard feeder in ConfigResourceManager.Instance.GetResources<FeederCard>()) feed[feeder.Id] = feeder.GetFeedingCost();
		}
	}

	// The frontend scene's meta screens get their graphs and the prefabs their lists are built from.
	static void MetaScreens()
	{
		CardManagement deck = CardManagement.Instance;
		Machine(deck.gameObject, Graph("CardManagement", new[] { new FsmState("Inactive", T("Activate", "ChooseHero")),
			new FsmState("ChooseHero", T("Back", "Inactive")), new FsmState("Deck", T("Back", "ChooseHero")), new FsmState("Collection", T("Back", "ChooseHero")),
			new FsmState("CardDetails"), new FsmState("Upgrade") }, T("Deck", "Deck"), T("ChooseHero", "ChooseHero"), T("Collection", "Collection"),
			T("Details", "CardDetails"), T("CloseDetails", "Deck"), T("Upgrade", "Upgrade"), T("Quit", "Inactive"), T("Deactivate", "Inactive")));
		deck.storeButton.gameObject.AddComponent<UIDesaturate>();
		// The deck's row above the collection's: each lays its cards out in a row.
		foreach (Transform list in new[] { deck.deckList, deck.deckScreenCollectionList, deck.collectionScreenCollectionList })
		{
			list.localPosition = new Vector3(0f, list == deck.deckList ? 300f : -300f, 0f);
			list.gameObject.AddComponent<HorizontalLayoutGroup>().spacing = 10f;
		}
		((RectTransform)deck.collectionScreenCollectionScrollRect.transform).sizeDelta = new Vector2(1200f, 150f); // the screen's width: its cards show
		deck.cardProxyPrefab = Proxy(CardButtonPrefab());
		// The deck screen's collection list is the content of its scroll rect (the view it shows through): a card dragged sideways scrolls it.
		deck.deckScreenCollectionList.SetParent(deck.deckScreenCollectionScrollRect.transform, false);
		deck.deckScreenCollectionScrollRect.content = (RectTransform)deck.deckScreenCollectionList;
		((RectTransform)deck.deckScreenCollectionScrollRect.transform).sizeDelta = new Vector2(800f, 300f);
		// The deck screen's header, its hero and title, is a part of it, hidden with it; the prefab's blank place goes.
		foreach (Component part in new Component[] { deck.hero, deck.heroBanner, deck.heroPanel, deck.heroName, deck.title })
			part.transform.SetParent(deck.deckManagementUI.transform, false);
		Object.Destroy(deck.heroPrefab.gameObject);
		deck.heroPrefab = HeroItem("HeroItem");
		UpgradeScreen(deck.upgradeUI);
		DetailsScreen(deck.cardDetails);
		CraftingScreens(deck.cardDetails.GetComponentInChildren<CardDetails>(true));
		MergeScreen();

		TavernUI tavern = TavernUI.Instance;
		Machine(tavern.gameObject, Graph("Tavern", new[] { new FsmState("Inactive"), new FsmState("HireScreen"), new FsmState("UpgradeScreen") },
			T("HireScreen", "HireScreen"), T("UpgradeScreen", "UpgradeScreen"), T("Back", "Inactive"), T("HireHero", "Inactive")));
		ShowHide(tavern.ui);
		tavern.archetypeItemPrefab = HeroItem("TavernHero").gameObject;
		tavern.hireHeroPrefab = tavern.trainHeroPrefab = TrainDialog();
		AbilityUIElement tile = MetaPrefab("AbilityTile", typeof(AbilityUIElement)).GetComponent<AbilityUIElement>();
		Child(tile.action.gameObject, "Label").AddComponent<TMPro.TextMeshProUGUI>();
		tile.BG.gameObject.AddComponent<UIDesaturate>();
		tavern.abilityElementPrefab = tile.gameObject;

		Build("DailyLoginUI", Graph("DailyLoginUI", new[] { new FsmState("Inactive"), new FsmState("Active"), new FsmState("Onboarding"), new FsmState("RewardPopUp") },
			T("Activate", "Active"), T("ShowRewardPopUp", "RewardPopUp"), T("Deactivate", "Inactive")),
			go => RewardParts(go.GetComponent<DailyLoginUI>().rewardPopUp.ownRewardCollection), typeof(DailyLoginUI));
		Build("SubscriptionUI", Graph("SubscriptionUI", new[] { new FsmState("Inactive"), new FsmState("Purchase"), new FsmState("Collection") },
			T("Purchase", "Purchase"), T("Collect", "Collection"), T("Deactivate", "Inactive")), null, typeof(SubscriptionUI));

		// The team window, as a dungeon and the team choice show it.
		FrontEnd.Instance.teamOrderWindow = Build("TeamOrderWindow", null, go =>
		{
			var team = go.GetComponent<TeamOrderWindow>();
			team.CollectionItemPrefab = HeroItem("TeamHero").gameObject;
			team.TeamItemPrefab = MetaPrefab("TeamSlot", typeof(NewHeroTeamItem));
			foreach (GameObject panel in new[] { team.CollectionPanel, team.elementWheel })
				ShowHide(panel);
		}, typeof(TeamOrderWindow)).GetComponent<TeamOrderWindow>();
	}

	// The card upgrade screen (a part of the deck screen): the card's details and its feed list.
	static void UpgradeScreen(CardUpgradeUI upgrade)
	{
		upgrade.enabled = true;
		upgrade.feederCardProxyPrefab = MetaPrefab("FeederProxy");
		upgrade.confirmButton.gameObject.AddComponent<UIDesaturate>();
		upgrade.cancelButton.gameObject.AddComponent<UIDesaturate>();
		Child(upgrade.elementalToggle.gameObject, "Label").AddComponent<TMPro.TextMeshProUGUI>();
		Child(upgrade.sortButton.gameObject, "Label").AddComponent<TMPro.TextMeshProUGUI>();
		CardManagement.Instance.lockedCardPrefab.AddComponent<Button>();
		upgrade.detailsElements = DetailsParts(upgrade.detailsElements, upgrade.gameObject);
	}

	// The card details window of the deck screen: its buttons with their labels and the shared details parts; and the same window
	// as Globals' prefab (a tap on its back closes it), which the pack opening and the offers show, with the info rows' prefab.
	static void DetailsScreen(GameObject holder)
	{
		CardDetails details = DetailsParts(Prefab(holder, "CardDetails", typeof(CanvasGroup), typeof(CardDetails)));
		details.dupesSlider.onValueChanged.AddListener(v => details.OnSliderValueChanged());
		details.rewardsPrefab = MetaPrefab("SaleRewards", typeof(RewardsReceivedUI));
		RewardParts(details.rewardsPrefab.GetComponent<RewardsReceivedUI>().ownRewardCollection);
		Globals.Instance.specialOfferRewardsUIPrefab = details.rewardsPrefab;
		Globals.Instance.cardDetailsWindow = DetailsParts(MetaPrefab("CardDetailsWindow", typeof(Button), typeof(CanvasGroup), typeof(CardDetails))).gameObject;
		GameObject info = MetaPrefab("CardInfoElement", typeof(Image));
		Child(info, "Text").AddComponent<TMPro.TextMeshProUGUI>();
		Globals.Instance.cardInfoElementPrefab = info;
	}

	static CardDetails DetailsParts(GameObject go)
	{
		CardDetails details = go.GetComponent<CardDetails>();
		foreach (Button b in new[] { details.upgradeButton, details.sellButton, details.sellDupesButton, details.mergeButton, details.confirmSellButton })
		{
			Child(b.gameObject, "Label").AddComponent<TMPro.TextMeshProUGUI>();
			b.gameObject.AddComponent<UIDesaturate>();
		}
		details.sellButton.onClick.AddPersistentListener(details.Sell); // the prefab's listeners
		details.sellDupesButton.onClick.AddPersistentListener(details.SellDupes);
		details.detailsElements = DetailsParts(details.detailsElements, details.gameObject);
		RewardParts(details.rewardCollection);
		return details;
	}

	// A reward list: working, with one container laid out for up to ten rewards.
	static void RewardParts(RewardCollection rewards)
	{
		rewards.enabled = true;
		if (!rewards.GetComponent<RectTransform>()) rewards.gameObject.AddComponent<RectTransform>();
		GameObject container = Child(rewards.gameObject, "Container");
		container.AddComponent<RectTransform>();
		rewards.RewardContainers = new RewardCollection.RewardContainerDictionary();
		rewards.RewardContainers[10] = new RewardCollection.RewardContainer { Container = container, Layout = container.AddComponent<HorizontalLayoutGroup>() };
	}

	// The parts of a card's details (a plain inspector object): a card button and blank widgets.
	static CardDetailsSharedElements DetailsParts(CardDetailsSharedElements details, GameObject holder)
	{
		details = details ?? new CardDetailsSharedElements();
		details.cardButton = Object.Instantiate(CardButtonPrefab()).GetComponent<CardButton>();
		details.cardButton.transform.SetParent(holder.transform, false);
		foreach (FieldInfo f in typeof(CardDetailsSharedElements).GetFields())
			if (f.GetValue(details) == null && f.FieldType == typeof(GameObject)) f.SetValue(details, Child(holder, f.Name));
			else if (f.GetValue(details) == null && typeof(Component).IsAssignableFrom(f.FieldType)) f.SetValue(details, Child(holder, f.Name).AddComponent(f.FieldType));
		return details;
	}

	// A screen's graph: starts in its first state; the global transitions lead from any state.
	static Fsm Graph(string name, FsmState[] states, params FsmTransition[] global)
	{
		return new Fsm { Name = name, StartState = states[0].Name, States = states, GlobalTransitions = global };
	}

	// A screen's part that its activation shows and hides by its UIShowHide (a UI part: a RectTransform).
	static void ShowHide(GameObject ui)
	{
		ui.AddComponent<RectTransform>();
		ui.AddComponent<UIShowHide>();
	}

	// A UI prefab's root under the prefab holder, its game scripts blanked and working.
	static GameObject MetaPrefab(string name, params Type[] types)
	{
		return Prefab(metaPrefabs, name, new[] { typeof(RectTransform) }.Concat(types).ToArray());
	}

	static GameObject CardButtonPrefab()
	{
		GameObject go = MetaPrefab("CardButton", typeof(Button), typeof(VerticalLayoutGroup), typeof(CardButton));
		go.GetComponent<VerticalLayoutGroup>().enabled = false; // it sized the card's front; the blank parts have no size to lay out
		go.GetComponent<CardButton>().Front.AddComponent<LayoutElement>();
		Child(go.GetComponent<CardButton>().quantity, "Count").AddComponent<TMPro.TextMeshProUGUI>();
		Child(Child(go.GetComponent<CardButton>().Front, "Art"), "Frame").AddComponent<Image>(); // its frame, three levels down (a drop finds the card from it)
		return go;
	}

	static GameObject Proxy(GameObject button)
	{
		GameObject go = MetaPrefab("CardProxy");
		go.AddComponent<CardButtonProxy>().prefab = button;
		return go;
	}

	static HeroCollectionItem HeroItem(string name)
	{
		return MetaPrefab(name, typeof(Button), typeof(UIDesaturate), typeof(HeroCollectionItem)).GetComponent<HeroCollectionItem>();
	}

	static GameObject TrainDialog()
	{
		GameObject go = MetaPrefab("TrainHero", typeof(TrainArchetypeDialog));
		HeroItem("Hero").transform.SetParent(go.transform, false);
		go.GetComponent<TrainArchetypeDialog>().trainButton.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
		return go;
	}

	/// <summary>A dungeon sequence after the first (whose team is fixed) for two heroes: its team window offers two places.</summary>
	public static DungeonSequence TeamSequence;

	// Its own dungeon of one room with its own monster (as the first dungeon's, of no family); open from the start.
	static void TeamContent(GameObject prefabs)
	{
		Dungeon dungeon = Child(prefabs, "TeamDungeon").AddComponent<Dungeon>();
		SetConfigId(dungeon, "team_dungeon");
		Combatant monster = Fighter(prefabs, "TeamMonster", Attack(prefabs, "team_monster_attack", 5));
		monster.gameObject.AddComponent<HealthData>().baseValueOffset = 30;
		var room = new DungeonBase.Room { combatants = new List<DungeonBase.CombatantData> { new DungeonBase.CombatantData { combatant = monster } } };
		typeof(Dungeon).GetField("rooms", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dungeon, new List<DungeonBase.Room> { room });
		dungeon.difficultyOffsets = new List<int> { 0, 0, 0 };
		dungeon.rewardOffsets = new List<int> { 0, 0, 0 };
		dungeon.challengeValues = new[] { new DungeonBase.ChallengeValues(20, 50), new DungeonBase.ChallengeValues(20, 50), new DungeonBase.ChallengeValues(20, 50) };
		TeamSequence = Sequence(prefabs, "TeamSequence", "team_sequence", "SEQUENCE_TEAM", false, dungeon); // two places
		DungeonManager.Instance.dungeonSequences.Add(TeamSequence);
	}

	// Added to the frontend scene after the map's own pins: the team sequence's and the ogre's den's pins, each under its animated
	// holder.
	static void TeamScreens()
	{
		foreach (DungeonSequence shown in new[] { TeamSequence, OgreDen })
		{
			GameObject pin = Child(Build(shown.name + "PinHolder", null, null, typeof(Animator)), shown.name + "Pin");
			pin.SetActive(false);
			DungeonSequenceLocation location = pin.AddComponent<DungeonSequenceLocation>();
			Blank(location, 0);
			location.dungeonSequence = shown;
			location.PathTo.material = new Material((Shader)null);
			pin.SetActive(true);
			WorldMap.Instance.dungeonSequenceLocations.Add(location);
		}
	}

	// The crafting screen with its steps' graph, and the duplicates panel that opens it (from the card details' "evolve more" button).
	static void CraftingScreens(CardDetails details)
	{
		GameObject wildcard = MetaPrefab("WildcardTile", typeof(Button), typeof(UIDesaturate), typeof(RewardUI), typeof(WildcardButton));
		Child(wildcard.GetComponent<WildcardButton>().amountLeft, "Count").AddComponent<TMPro.TextMeshProUGUI>();
		Globals.Instance.wildcardRewardUIPrefab = wildcard;
		CraftingUI crafting = Build("CraftingUI", Graph("CraftingUI", new[] { new FsmState("Inactive", T("Activate", "WCSelection")),
			new FsmState("WCSelection", T("WCSelected", "CraftingOverview")), new FsmState("CraftingOverview", T("SelectCards", "CardsSelection"), T("Back", "WCSelection")),
			new FsmState("CardsSelection", T("Back", "CraftingOverview")) }, T("Deactivate", "Inactive")), go =>
		{
			var ui = go.GetComponent<CraftingUI>();
			ui.OwnedWCPrefab = MetaPrefab("OwnedWildcard", typeof(Button), typeof(OwnedWC));
			foreach (GameObject layout in new[] { ui.UncommonOverviewLayout, ui.RareOverviewLayout, ui.SuperRareOverviewLayout })
				for (int i = 0; i < 2; i++) Child(layout, "Slot");
			ui.CraftingButton.gameObject.AddComponent<UIDesaturate>();
			ui.ReadyButton.gameObject.AddComponent<UIDesaturate>();
			ui.cardProxyPrefab = CardManagement.Instance.cardProxyPrefab;
			ui.rewardsPopUpPrefab = details.rewardsPrefab;
		}, typeof(CraftingUI)).GetComponent<CraftingUI>();

		DuplicateEvolutionUI dupes = Build("DuplicateEvolutionUI", Panel("DuplicateEvolutionUI"), go =>
		{
			var ui = go.GetComponent<DuplicateEvolutionUI>();
			ShowHide(ui.UI);
			ui.WildcardButtonPrefab = MetaPrefab("WaysButton", typeof(Button));
			Tagged(ui.WildcardButtonPrefab, "Label");
			DuplicateAvailabilityTabUI tab = MetaPrefab("AvailabilityTab", typeof(DuplicateAvailabilityTabUI)).GetComponent<DuplicateAvailabilityTabUI>();
			tab.AvailabilityText = Tagged(tab.gameObject, "Text");
			tab.ButtonText = Tagged(tab.AvailabilityButton.gameObject, "Label");
			ui.AvailabilityTabPrefab = tab.gameObject;
		}, typeof(DuplicateEvolutionUI)).GetComponent<DuplicateEvolutionUI>();
		details.evolveMoreButton.onClick.AddListener(() => dupes.Open(details.detailsElements.cardButton));
	}

	// A text with its localisation tag.
	static GameObject Tagged(GameObject parent, string name)
	{
		GameObject go = Child(parent, name);
		go.AddComponent<TMPro.TextMeshProUGUI>();
		go.AddComponent<TextTag>();
		return go;
	}

	// A card of that rarity (the game's config resource) for the legendary merge.
	static Card MergeCard(GameObject prefabs, string id, Card.ECardRarity rarity)
	{
		Card card = Child(prefabs, id).AddComponent<Card>();
		SetConfigId(card, id);
		card.Title = id;
		card.CardRarity = rarity;
		card.CardSpeed = "Custom";
		card.ChargeTurns = 1;
		card.experienceLevels.baseValue = 100;
		ConfigResourceManager.Instance.resources.Add(card);
		return card;
	}

	// The legendary merge screen (opened by the card details' merge button) with its graph (its cards are Globals' card prefab: ShopScreens.cs).
	static void MergeScreen()
	{
		Build("MergeLegendaryUI", Graph("MergeLegendaryUI", new[] { new FsmState("Inactive", T("Activate", "MergeOverview")),
			new FsmState("MergeOverview", T("OpenCardsSelection", "CardsSelection"), T("ShowResult", "Result")), new FsmState("CardsSelection", T("Back", "MergeOverview")),
			new FsmState("Result") }, T("Deactivate", "Inactive")), go =>
		{
			var ui = go.GetComponent<MergeLegendaryUI>();
			ui.mergeButton.gameObject.AddComponent<UIDesaturate>();
			ui.rewardPopUp.enabled = true;
			RewardParts(ui.rewardPopUp.ownRewardCollection);
		}, typeof(MergeLegendaryUI));
	}
}
