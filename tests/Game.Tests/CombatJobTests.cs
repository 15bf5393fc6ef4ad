using System;
using System.Collections.Generic;
using System.Reflection;
using Onboarding;
using UnityEngine;
using Xunit;

// The combat jobs, run on the smallest battle: a Game + SynchronizedGame object,
// the singletons the battle path reads, and bare combatants (Combatant + HealthComponent, a Performer without animation).
[Collection("Engine")]
public class CombatJobTests
{
	static T Make<T>() where T : MonoBehaviour
	{
		return new GameObject(typeof(T).Name).AddComponent<T>();
	}

	// The battle scene's roots; the Game component is switched off so its Start (CreateStuff: prefabs, HUDs) stays out.
	static Game Battle()
	{
		Engine.Reset();
		Make<Session>();
		Make<CardManager>();
		Make<SoundManager>();
		Make<BragManager>();
		Make<BattleCrescendoManager>();
		Make<CardSpeeds>().SecondsPerNotch = 1f;
		typeof(OnboardingManager).GetField("activeSteps", BindingFlags.Instance | BindingFlags.NonPublic)
			.SetValue(Make<OnboardingManager>(), new List<OnboardingStep>());
		Make<GameFlow>();
		Make<MissionManager>();
		Make<QuestManager>();
		Make<DungeonFlow>().Dungeon = Make<Dungeon>();
		Engine.Step(0.1f);
		var go = new GameObject("Game");
		go.SetActive(false);
		Game game = go.AddComponent<Game>();
		game.AlliesMarker = new GameObject("Allies").transform;
		game.EnemiesMarker = new GameObject("Enemies").transform;
		game.SpeedButton = new GameObject("Speed");
		var arrows = new GameObject("Arrows");
		arrows.transform.SetParent(game.SpeedButton.transform, false);
		for (int i = 0; i < 4; i++)
			new GameObject("Arrow").AddComponent<UnityEngine.UI.Image>().transform.SetParent(arrows.transform, false);
		var camera = new GameObject("Main Camera");
		camera.SetActive(false);
		game.MainCamera = camera.AddComponent<Camera>();
		GameCamera view = camera.AddComponent<GameCamera>();
		view.PlayCardStaticTime = view.PreActionStaticTime = -1f;
		go.AddComponent<SynchronizedGame>();
		go.SetActive(true);
		game.enabled = false;
		return game;
	}

	// A combatant as Game.SetUpCombatant leaves it (without HUD): the deck's cards are drawn at its Start.
	static Combatant Fighter(Game game, int faction, int health, params GameObject[] deck)
	{
		var go = new GameObject("Fighter" + faction);
		go.SetActive(false);
		Combatant c = go.AddComponent<Combatant>();
		c.Faction = faction;
		c.CardPrefabs = new List<GameObject>(deck);
		c.CardsInHand = deck.Length;
		go.AddComponent<HealthComponent>().MaxHealth = health;
		var performer = new GameObject("Performer");
		performer.transform.SetParent(go.transform, false);
		c.Performer = performer.AddComponent<Performer>();
		c.Performer.Combatant = c;
		c.Performer.enabled = false;
		go.SetActive(true);
		game.Combatants.Add(c);
		return c;
	}

	// A card prefab: Card + CardSequencer whose one element applies the child effect when the card is charged.
	static GameObject CardPrefab<T>(Targeting.ETargetFaction faction, Action<T> set) where T : CardEffectBase
	{
		var root = new GameObject("Card");
		root.SetActive(false);
		var effect = new GameObject("Effect");
		effect.SetActive(false);
		effect.transform.SetParent(root.transform, false);
		T component = effect.AddComponent<T>();
		// A deck effector brings its own CardTargeting; the others target combatants.
		Targeting targeting = effect.GetComponent<Targeting>();
		if (!targeting)
			targeting = effect.AddComponent<CombatantTargeting>();
		targeting.TargetMode = Targeting.ETargetMode.Single;
		targeting.TargetFaction = faction;
		set(component);
		CardSequencer sequencer = root.AddComponent<CardSequencer>();
		var element = new CardSequenceElement { Engine = sequencer, WhenToTrigger = CardSequencer.TriggerType.OnCharged };
		element.targetEffects.Add(targeting);
		sequencer.Sequencer = new List<CardSequenceElement> { element };
		Card card = root.AddComponent<Card>();
		card.CardSpeed = "Custom";
		card.ChargeTurns = 2;
		card.CardType = faction == Targeting.ETargetFaction.Enemy ? Card.ECardType.Attack : Card.ECardType.Defense;
		root.SetActive(true);
		return root;
	}

	static GameObject Attack(int damage)
	{
		return CardPrefab<DealDamage>(Targeting.ETargetFaction.Enemy, d => d.Damage = damage);
	}

	static void Member(Combatant hero, bool autoPlay)
	{
		CombatTeam team = DungeonFlow.Instance.PlayerTeam;
		team.AddTeamMember((Archetype)null, autoPlay);
		team.Members[0].CurrentState = CombatTeamMember.State.Active;
		team.Members[0].Combatant = hero;
	}

	static void BeginRound(Game game)
	{
		Engine.Step(0.1f);
		game.InitialiseRound();
		game.GameManager.BeginRound();
	}

	// On the hero's turn (enemies pick first) the card it plays (UseCard, as the drag sends it) charges for its notches.
	[Fact]
	public void PlayedCardChargesForItsNotches()
	{
		Game game = Battle();
		Combatant hero = Fighter(game, 0, 50, Attack(15)), monster = Fighter(game, 1, 40, Attack(10));
		Member(hero, false);
		BeginRound(game);
		Assert.Equal(monster, game.GameManager.GetCombatantReadyToPlayCard());
		monster.UseCard(monster.GetComponentInChildren<Card>());
		Card card = hero.GetComponentInChildren<Card>();
		hero.TargetCombatant = monster;

		hero.SendMessage("UseCard", card);
		Engine.Step(0.1f);
		Assert.Equal(Card.ECardState.Charging, card.CurrentState);
		Assert.Equal(2f, hero.NotchCharge.EndValue);
		Assert.True(game.GameManager.CanCombatantCharge(hero));
	}

	// Effects land on their targets: a shield on the caster soaks an enemy hit, the rest hurts; a heal restores.
	[Fact]
	public void ShieldAbsorbsAndHealRestores()
	{
		Game game = Battle();
		Combatant hero = Fighter(game, 0, 50,
			CardPrefab<Shield>(Targeting.ETargetFaction.Ally, s => s.Health = 10),
			CardPrefab<Heal>(Targeting.ETargetFaction.Ally, h => h.Amount = 3));
		Combatant monster = Fighter(game, 1, 40, Attack(15));
		Engine.Step(0.1f);
		Card[] heroCards = hero.GetComponentsInChildren<Card>();
		Card shield = Array.Find(heroCards, c => c.GetComponentInChildren<Shield>(true));
		Card heal = Array.Find(heroCards, c => c.GetComponentInChildren<Heal>(true));
		HealthComponent health = hero.GetComponent<HealthComponent>();

		hero.UseCard(shield);
		shield.PerformCardAction();
		monster.TargetCombatant = hero;
		Card attack = monster.GetComponentInChildren<Card>();
		monster.UseCard(attack);
		attack.PerformCardAction();
		Assert.Equal(45, health.CurrentHealth);

		hero.UseCard(heal);
		heal.PerformCardAction();
		Assert.Equal(48, health.CurrentHealth);
	}

	// A card whose sequence element has an empty targeting slot still deals its damage.
	[Fact]
	public void CardWithAnEmptyTargetingSlotDealsItsDamage()
	{
		Game game = Battle();
		GameObject prefab = Attack(15);
		prefab.GetComponent<CardSequencer>().Sequencer[0].targetEffects.Insert(0, null);
		Combatant hero = Fighter(game, 0, 50, prefab), monster = Fighter(game, 1, 40);
		Engine.Step(0.1f);
		hero.TargetCombatant = monster;
		hero.UseCard(hero.GetComponentInChildren<Card>());
		hero.PerformCardAction();
		Assert.Equal(25, monster.GetComponent<HealthComponent>().CurrentHealth);
	}

	// A damage-over-time effect skips the notch of the turn it lands in (OnApply sets its NotchCharge to -1; that
	// turn's AdvanceNotches comes when the action queue drains), then charges a notch per turn and deals its damage.
	[Fact]
	public void DamageOverTimeChargesPerNotch()
	{
		Game game = Battle();
		Combatant hero = Fighter(game, 0, 50, CardPrefab<DealDamage>(Targeting.ETargetFaction.Enemy,
			d => { d.Damage = 6; d.gameObject.AddComponent<NotchCharge>().EndValue = 3; }));
		Combatant monster = Fighter(game, 1, 40);
		Engine.Step(0.1f);
		hero.TargetCombatant = monster;
		hero.UseCard(hero.GetComponentInChildren<Card>());
		hero.PerformCardAction();
		NotchCharge charge = monster.GetActiveEffects()[0].GetComponent<NotchCharge>();
		HealthComponent health = monster.GetComponent<HealthComponent>();

		monster.SendMessageToActiveEffects("AdvanceNotches");
		Assert.Equal(0f, charge.ChargeCounter.CurrentValue);
		monster.SendMessageToActiveEffects("AdvanceNotches");
		Assert.Equal(1f, charge.ChargeCounter.CurrentValue);
		Assert.Equal(38, health.CurrentHealth);
		monster.SendMessageToActiveEffects("AdvanceNotches");
		monster.SendMessageToActiveEffects("AdvanceNotches");
		Engine.Step(0.1f);
		Assert.Empty(monster.GetActiveEffects());
		Assert.Equal(34, health.CurrentHealth);
	}

	// A ramped damage over time (Burn, ramping from +20%) that lasts one notch deals its one tick at the ramp's start: 6 x 1.2 = 7.
	[Fact]
	public void AOneNotchRampedDamageOverTimeDealsItsTick()
	{
		Game game = Battle();
		CardManager.Instance.damageOverTimeRampStartPercent = new List<int>(new int[(int)Card.ECardEffect.Burn + 1]);
		CardManager.Instance.damageOverTimeRampStartPercent[(int)Card.ECardEffect.Burn] = 20;
		Combatant hero = Fighter(game, 0, 50, CardPrefab<DealDamage>(Targeting.ETargetFaction.Enemy,
			d => { d.Damage = 6; d.StatusEffectType = Card.ECardEffect.Burn; d.gameObject.AddComponent<NotchCharge>().EndValue = 1; }));
		Combatant monster = Fighter(game, 1, 40);
		Engine.Step(0.1f);
		hero.TargetCombatant = monster;
		hero.UseCard(hero.GetComponentInChildren<Card>());
		hero.PerformCardAction();
		HealthComponent health = monster.GetComponent<HealthComponent>();

		monster.SendMessageToActiveEffects("AdvanceNotches");
		monster.SendMessageToActiveEffects("AdvanceNotches");
		Assert.Equal(33, health.CurrentHealth);
	}

	// The AI scores its hand; at full health a heal is wasted, so it plays its attack on the enemy.
	[Fact]
	public void AIPlaysItsBestCard()
	{
		Game game = Battle();
		Combatant hero = Fighter(game, 0, 50);
		Combatant monster = Fighter(game, 1, 40,
			CardPrefab<Heal>(Targeting.ETargetFaction.Ally, h => h.Amount = 20), Attack(10));
		monster.gameObject.AddComponent<CombatantAI>();
		Member(hero, false);
		BeginRound(game);

		for (int i = 0; i < 10 && monster.CardInPlay == null; i++)
			Engine.Step(0.1f);
		Assert.NotNull(monster.CardInPlay);
		Assert.NotNull(monster.CardInPlay.GetComponentInChildren<DealDamage>(true));
		Assert.Equal(hero, monster.TargetCombatant);
	}

	// The turn clock: both sides pick their card, charge notch by notch and act in turn order (allies first).
	[Fact]
	public void TurnClockChargesAndActsInOrder()
	{
		Game game = Battle();
		Combatant hero = Fighter(game, 0, 50, Attack(15)), monster = Fighter(game, 1, 40, Attack(10));
		Member(hero, true);
		hero.gameObject.AddComponent<CombatantAI>();
		monster.gameObject.AddComponent<CombatantAI>();
		BeginRound(game);

		HealthComponent heroHealth = hero.GetComponent<HealthComponent>(), monsterHealth = monster.GetComponent<HealthComponent>();
		for (int i = 0; i < 200 && monsterHealth.CurrentHealth == 40; i++)
			Engine.Step(0.1f);
		Assert.Equal(25, monsterHealth.CurrentHealth);
		Assert.Equal(50, heroHealth.CurrentHealth);
		Assert.Equal(2, DungeonFlow.Instance.CurrentTurn);
		for (int i = 0; i < 50 && heroHealth.CurrentHealth == 50; i++)
			Engine.Step(0.1f);
		Assert.Equal(40, heroHealth.CurrentHealth);
	}

	// A hero holding a play-card ability whose ability is not set still picks its card (its AI) and acts.
	[Fact]
	public void TurnClockRunsWithAnUnsetPlayCardAbility()
	{
		Game game = Battle();
		Combatant hero = Fighter(game, 0, 50, Attack(15)), monster = Fighter(game, 1, 40, Attack(10));
		new GameObject("PlayCard").AddComponent<ArchetypeAbilityPlayCard>().transform.SetParent(hero.transform, false);
		Member(hero, true);
		hero.gameObject.AddComponent<CombatantAI>();
		monster.gameObject.AddComponent<CombatantAI>();
		BeginRound(game);

		HealthComponent monsterHealth = monster.GetComponent<HealthComponent>();
		for (int i = 0; i < 200 && monsterHealth.CurrentHealth == 40; i++)
			Engine.Step(0.1f);
		Assert.Equal(25, monsterHealth.CurrentHealth);
	}

	// A brag objective hears the cards the player's heroes use: a heal fails "use no heal/shield cards".
	[Fact]
	public void HealingFailsTheNoDefenseBrag()
	{
		Game game = Battle();
		GameObject prefab = CardPrefab<Heal>(Targeting.ETargetFaction.Ally, h => h.Amount = 5);
		prefab.GetComponent<Card>().DefenseType = Card.ECardDefenseType.Heal;
		Combatant hero = Fighter(game, 0, 50, prefab);
		Member(hero, false);
		var brag = Make<UseNoDefenseCardsBrag>();
		BragManager.Instance.RegisterBrag(brag);
		Engine.Step(0.1f);
		hero.UseCard(hero.GetComponentInChildren<Card>());
		Assert.True(brag.Completed);

		hero.PerformCardAction();
		Assert.False(brag.Completed);
	}

	// A stat buff on the caster naming a percentage heal's type raises that heal when no health scaler is active.
	// The card carries an action, so its values are fixed when it is charged: 10 (base heal) + 100% of 10 raised by 50% = 25.
	[Fact]
	public void StatBuffRaisesAPercentageHeal()
	{
		Game game = Battle();
		GameObject heal = CardPrefab<Heal>(Targeting.ETargetFaction.Ally, h =>
		{
			h.Amount = 10;
			HealBasePercentage extra = h.gameObject.AddComponent<HealBasePercentage>();
			extra.BaseHeal = h;
			extra.Percentage = 100;
			extra.ModifierTypes = new List<string> { "HOLY" };
		});
		heal.AddComponent<ActionBase>();
		Combatant hero = Fighter(game, 0, 50, CardPrefab<CardStatsModifier>(Targeting.ETargetFaction.Ally, m =>
		{
			m.PercentageValue = 50;
			m.ModifierTypes = new List<string> { "HOLY" };
		}), heal);
		Engine.Step(0.1f);
		Card[] cards = hero.GetComponentsInChildren<Card>();
		HealthComponent health = hero.GetComponent<HealthComponent>();
		health.ModifyHealth(-40, new List<string>(), null, true);

		hero.UseCard(Array.Find(cards, c => c.GetComponentInChildren<CardStatsModifier>(true)));
		hero.PerformCardAction();
		hero.UseCard(Array.Find(cards, c => c.GetComponentInChildren<Heal>(true)));
		hero.PerformCardAction();
		Assert.Equal(35, health.CurrentHealth);
	}

	// With no taunter, a random target is never an enemy being resurrected.
	[Fact]
	public void RandomTargetSkipsAResurrectingEnemy()
	{
		Game game = Battle();
		Combatant hero = Fighter(game, 0, 50), rising = Fighter(game, 1, 40);
		Fighter(game, 1, 40);
		Engine.Step(0.1f);
		rising.GetComponent<HealthComponent>().Resurrecting = true;

		for (int i = 0; i < 40; i++)
			Assert.False(game.GetRandomEnemyWhoCanBeTargeted(hero).GetComponent<HealthComponent>().Resurrecting);
	}

	// A card prefab whose one effect lands on a card in the enemy's hand and lasts the given turns (a TurnCharge counted on the caster's actions).
	static GameObject CardEffectPrefab<T>(float turns) where T : DisableCard
	{
		GameObject root = CardPrefab<T>(Targeting.ETargetFaction.Enemy, e =>
		{
			TurnCharge charge = e.gameObject.AddComponent<TurnCharge>();
			charge.WhichCombatant = TurnCharge.EWhichCombatant.Caster;
			charge.EndValue = turns;
			e.gameObject.AddComponent<DestroyOnCharge>();
		});
		root.GetComponent<Card>().CardType = Card.ECardType.DeBuff;
		return root;
	}

	// The hero (the battle's first combatant) plays its one card on the monster's hand; returns the monster's card.
	static Card PlayOnMonsterCard(Game game, GameObject prefab)
	{
		Combatant hero = Fighter(game, 0, 50, prefab), monster = Fighter(game, 1, 40, Attack(10));
		Engine.Step(0.1f);
		hero.TargetCombatant = monster;
		hero.UseCard(hero.GetComponentInChildren<Card>());
		hero.PerformCardAction();
		return monster.GetComponentInChildren<Card>();
	}

	// A destroy effect whose charge is already full when it lands goes away at once and leaves the card playable.
	[Fact]
	public void DestroyWithAFullChargeLeavesTheCardPlayable()
	{
		Card card = PlayOnMonsterCard(Battle(), CardEffectPrefab<DestroyCard>(0));
		Engine.Step(0.1f);
		Assert.Empty(card.GetActiveEffects());
		Assert.False(card.IsDisabled());
	}

	// A one-turn hide counts the caster's actions after the one that cast it, then the card comes back.
	[Fact]
	public void HiddenCardComesBackAfterItsTurns()
	{
		Game game = Battle();
		Card card = PlayOnMonsterCard(game, CardEffectPrefab<HideCard>(1));
		for (int action = 0; action < 2; action++)
		{
			Assert.True(card.IsDisabled());
			// Every combatant hears that the hero's action is over, as the turn clock tells them.
			foreach (Combatant c in game.Combatants)
				c.BroadcastMessage("OnActionComplete", game.Combatants[0], SendMessageOptions.DontRequireReceiver);
			Engine.Step(0.1f);
		}
		Assert.False(card.IsDisabled());
	}

	// A hero's totem ability summons when the hero starts; with the totem slots of the hero's slot all taken it summons
	// nothing and leaves no stray combatant in the scene.
	[Fact]
	public void TotemWithNoFreeSlotLeavesNoCombatantBehind()
	{
		Game game = Battle();
		CombatantSlot slot = Make<CombatantSlot>();
		slot.InitialiseTotemSlots(1);
		slot.TotemSlots[0].Occupant = Fighter(game, 0, 10);
		Combatant hero = Fighter(game, 0, 50);
		hero.transform.SetParent(slot.transform, false);
		ArchetypeAbilityCreateTotem totem = Make<ArchetypeAbilityCreateTotem>();
		totem.transform.SetParent(hero.transform, false);
		totem.Ability = Make<ArchetypeAbility>();
		totem.CombatantPrefab = Make<Combatant>();
		int before = UnityEngine.Object.FindObjectsOfType<Combatant>().Length;

		Engine.Step(0.1f);
		Assert.Equal(before, UnityEngine.Object.FindObjectsOfType<Combatant>().Length);
	}
}
