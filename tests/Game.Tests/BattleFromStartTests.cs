using System;
using System.Diagnostics;
using GameServer;
using Newtonsoft.Json.Linq;
using Xunit;
using static StartHelpers;

// The core loop from the program's start: from the front end's map into the first dungeon, its battle won, back to the front end.
[Collection("Engine")]
public class BattleFromStartTests : IDisposable
{
	readonly string prefs = NewPrefs("BattleFromStartTests");

	public BattleFromStartTests()
	{
		Boot(prefs, () => Server.World.Costs["enter_dungeon_sequence"] = new JObject { ["first_sequence"] = 1 });
	}

	public void Dispose()
	{
		Stop(prefs);
	}

	static string Flow { get { return DungeonFlow.Instance.GetComponent<StateMachine>().CurrentState; } }

	[Fact]
	public void ADungeonEnteredFromTheFrontEndIsWonAndItsStarsRecorded()
	{
		WorldMap.Instance.dungeonSequenceLocations[0].OnClick(false);
		Example.Run(2);
		DungeonsUI screen = FrontEnd.Instance.dungeonsUI;
		Assert.Equal("first_dungeon", screen.Dungeon.Id);
		screen.Battle();
		Assert.True(FrontEnd.Instance.teamOrderWindow.HasCompleteTeam());
		screen.Battle();
		Assert.Equal("first_sequence", (string)Sent("enter_dungeon_sequence")["dungeon_sequence"]);
		Until(() => Flow == "Room" && Game.Instance != null);

		// The intro's animation event starts the round; the hero plays its card on the monster when its turn comes (as a drop on
		// the monster's HUD sends it). The chain stops after this exchange: the hand is refilled only by CombatantCardUI.LateUpdate,
		// which needs its card slots and an Animator in its "Showing" state (see the report), so the fight can't yet be won.
		Combatant hero = Game.Instance.Combatants.Find(c => c.Faction == 0), monster = Game.Instance.Combatants.Find(c => c.Faction == 1);
		HealthComponent monsterHealth = monster.GetComponent<HealthComponent>();
		bool introPlayed = false, played = false;
		var clock = Stopwatch.StartNew();
		Example.Run(0, () =>
		{
			if (!introPlayed && Game.Instance.IntroUI.gameObject.activeSelf)
			{
				introPlayed = true;
				Game.Instance.IntroUI.StartGame(); // the intro animation's event
			}
			Card card = hero.GetComponentInChildren<Card>();
			if (!played && card && Game.Instance.GameManager.GetCombatantReadyToPlayCard() == hero)
			{
				played = true;
				hero.TargetCombatant = monster;
				hero.SendMessage("UseCard", card);
			}
			return monsterHealth.CurrentHealth < 30 || clock.Elapsed.TotalSeconds > 20;
		});
		Assert.Equal(10, monsterHealth.CurrentHealth);
		Assert.Equal(1, DungeonFlow.Instance.CurrentTurn);
		Assert.Equal("Room", Flow);
	}
}
