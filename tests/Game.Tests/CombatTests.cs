using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

[Collection("Engine")]
public class CombatTests
{
	static T Make<T>() where T : MonoBehaviour
	{
		return new GameObject(typeof(T).Name).AddComponent<T>();
	}

	// Combatants left inactive so their Start (ResetCards, which needs a whole battle) never runs.
	static Combatant Idle(string name)
	{
		var go = new GameObject(name);
		go.SetActive(false);
		return go.AddComponent<Combatant>();
	}

	// src/Resurrect.cs: the revived combatant's card in play goes with its whole GameObject, not just the Card component.
	[Fact]
	public void ResurrectDestroysTheWholeCardInPlay()
	{
		Engine.Reset();
		Make<CardManager>();
		Combatant fallen = Idle("Fallen");
		var cardGo = new GameObject("Card");
		cardGo.SetActive(false);
		fallen.CardInPlay = cardGo.AddComponent<Card>();
		var effectGo = new GameObject("Resurrect");
		effectGo.transform.SetParent(fallen.transform, false);
		Resurrect resurrect = effectGo.AddComponent<Resurrect>();

		resurrect.OnApply(fallen.gameObject);
		Engine.Step(0.1f);

		Assert.Null(fallen.CardInPlay);
		Assert.True(cardGo == null);
	}

	// src/HealthComponent.cs: the killer is the one whose hit took health to 0; later hits on the dead take no credit.
	[Fact]
	public void OnlyTheKillingHitGetsKillCredit()
	{
		Engine.Reset();
		Make<Session>();
		Make<DungeonFlow>().PlayerTeam = new CombatTeam();
		var go = new GameObject("Monster");
		go.AddComponent<Combatant>();
		HealthComponent health = go.AddComponent<HealthComponent>();
		health.MaxHealth = 10;
		Combatant first = Idle("First"), second = Idle("Second");

		health.ModifyHealth(-4, new List<string>(), second, true);
		Assert.Null(health.WhoKilled);
		health.ModifyHealth(-10, new List<string>(), first, true);
		Assert.Equal(first, health.WhoKilled);
		health.ModifyHealth(-5, new List<string>(), second, true);
		Assert.Equal(first, health.WhoKilled);
		Assert.Equal(0, health.CurrentHealth);
	}

	// src/Game.cs SetUpPlayerTeamControl runs again whenever a hero falls: an auto-play hero keeps one CombatantAI.
	[Fact]
	public void AutoPlayHeroGetsOneCombatantAI()
	{
		Engine.Reset();
		var team = new CombatTeam();
		Make<DungeonFlow>().PlayerTeam = team;
		team.AddTeamMember((Archetype)null, true);
		team.Members[0].CurrentState = CombatTeamMember.State.Active;
		team.Members[0].Combatant = Idle("Hero");
		var gameGo = new GameObject("Game");
		gameGo.SetActive(false);
		Game game = gameGo.AddComponent<Game>();
		MethodInfo setUp = typeof(Game).GetMethod("SetUpPlayerTeamControl", BindingFlags.Instance | BindingFlags.NonPublic);

		setUp.Invoke(game, null);
		setUp.Invoke(game, null);

		Assert.Single(team.Members[0].Combatant.GetComponents<CombatantAI>());
	}

	// src/Charge.cs + Charge.Counter.cs + DestroyOnCharge.cs: a status effect lasting 2 notches ends on the second
	// notch, not before; the counter never runs past its end.
	[Fact]
	public void NotchChargedEffectEndsWhenItsNotchesAreFull()
	{
		Engine.Reset();
		var effect = new GameObject("Effect");
		effect.SetActive(false);
		NotchCharge charge = effect.AddComponent<NotchCharge>();
		charge.EndValue = 2f;
		effect.AddComponent<DestroyOnCharge>();
		effect.SetActive(true);

		charge.AdvanceNotches();
		Engine.Step(0.1f);
		Assert.True(effect != null);
		Assert.Equal(0.5f, charge.Value);

		charge.AdvanceNotches();
		charge.AdvanceNotches();
		Assert.Equal(2f, charge.ChargeCounter.CurrentValue);
		Engine.Step(0.1f);
		Assert.True(effect == null);
	}
}
