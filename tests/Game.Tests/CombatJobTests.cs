using System;
using System.Collections.Generic;
using System.Reflection;
using Onboarding;
using UnityEngine;
using Xunit;

// Jobs of shared/survey/combat.md section 1, run on the smallest battle: a Game + SynchronizedGame object,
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
		DungeonFlow flow = Make<DungeonFlow>();
		flow.PlayerTeam = new CombatTeam();
		flow.Dungeon = Make<Dungeon>();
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
		CombatantTargeting targeting = effect.AddComponent<CombatantTargeting>();
		targeting.TargetMode = Targeting.ETargetMode.Single;
		targeting.TargetFaction = faction;
		set(effect.AddComponent<T>());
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

	// J3 + J7: a card played charges for its notches, then on its turn deals its damage to the chosen enemy.
	[Fact]
	public void PlayedAttackCardDamagesItsTarget()
	{
		Game game = Battle();
		Combatant hero = Fighter(game, 0, 50), monster = Fighter(game, 1, 40);
		Engine.Step(0.1f);
		Card card = hero.CreateAndSetUpCard(CardPrefab<DealDamage>(Targeting.ETargetFaction.Enemy, d => d.Damage = 15)).GetComponent<Card>();
		hero.TargetCombatant = monster;

		hero.UseCard(card);
		Assert.Equal(Card.ECardState.Charging, card.CurrentState);
		Assert.Equal(2f, hero.NotchCharge.EndValue);

		card.PerformCardAction();
		Assert.Equal(25, monster.GetComponent<HealthComponent>().CurrentHealth);
		Assert.Equal(50, hero.GetComponent<HealthComponent>().CurrentHealth);
	}

	// J6 (+J5): the turn clock: both sides pick their card, charge notch by notch and act in turn order (allies first).
	[Fact]
	public void TurnClockChargesAndActsInOrder()
	{
		Game game = Battle();
		Combatant hero = Fighter(game, 0, 50, CardPrefab<DealDamage>(Targeting.ETargetFaction.Enemy, d => d.Damage = 15));
		Combatant monster = Fighter(game, 1, 40, CardPrefab<DealDamage>(Targeting.ETargetFaction.Enemy, d => d.Damage = 10));
		CombatTeam team = DungeonFlow.Instance.PlayerTeam;
		team.AddTeamMember((Archetype)null, true);
		team.Members[0].CurrentState = CombatTeamMember.State.Active;
		team.Members[0].Combatant = hero;
		hero.gameObject.AddComponent<CombatantAI>();
		monster.gameObject.AddComponent<CombatantAI>();
		Engine.Step(0.1f);
		game.InitialiseRound();
		game.GameManager.BeginRound();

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
}
