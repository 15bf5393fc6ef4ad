using System;
using System.Collections.Generic;
using System.Linq;
using GameServer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static StartHelpers;

// The core loop from the program's start: from the front end's map into the first dungeon, its fight won or lost, the results
// screen, back to the front end.
[Collection("Engine")]
public class BattleFromStartTests : IDisposable
{
	readonly string prefs = NewPrefs("BattleFromStartTests");

	public void Dispose()
	{
		Stop(prefs);
	}

	static string Flow { get { return DungeonFlow.Instance.GetComponent<StateMachine>().CurrentState; } }

	// Boots (the hero's health set first) and enters the first dungeon from its map pin, as the taps do; returns the two sides.
	void Enter(int heroHealth, out Combatant hero, out Combatant monster)
	{
		Boot(prefs, () =>
		{
			Server.World.Costs["enter_dungeon_sequence"] = new JObject { ["first_sequence"] = 1 };
			ArchetypeManager.Instance.initialArchetype.GetComponent<HealthData>().baseValueOffset = heroHealth;
		});
		WorldMap.Instance.dungeonSequenceLocations[0].OnClick(false);
		Example.Run(2);
		DungeonsUI screen = FrontEnd.Instance.dungeonsUI;
		Assert.Equal("first_dungeon", screen.Dungeon.Id);
		screen.Battle();
		screen.Battle();
		Assert.Equal("first_sequence", (string)Sent("enter_dungeon_sequence")["dungeon_sequence"]);
		Until(() => Flow == "Room" && Game.Instance != null);
		hero = Game.Instance.Combatants.Single(c => c.Faction == 0);
		monster = Game.Instance.Combatants.Single(c => c.Faction == 1);
	}

	// Runs the fight until the dungeon's flow leaves the room: the intro's animation event starts the round; the hero plays the
	// first card of its hand on the foe whenever its turn comes (as a drop on the foe's HUD sends it); a death clip's event
	// starts the winners' celebration.
	internal static void Fight(Combatant hero, Combatant foe)
	{
		bool introPlayed = false;
		var dying = new HashSet<Performer>();
		Until(() =>
		{
			if (!introPlayed && Game.Instance.IntroUI.gameObject.activeSelf)
			{
				introPlayed = true;
				Game.Instance.IntroUI.StartGame();
			}
			var slot = hero && hero.CardUI ? hero.CardUI.CardSlots.Find(s => s.CardUI) : null;
			if (slot != null && Game.Instance.GameManager.GetCombatantReadyToPlayCard() == hero)
			{
				hero.TargetCombatant = foe;
				hero.SendMessage("UseCard", slot.CardUI.Card);
			}
			foreach (Performer p in UnityEngine.Object.FindObjectsOfType<Performer>())
				if (p.GetComponent<Animator>().GetCurrentAnimatorStateInfo(2).IsName("HitReact.Death") && dying.Add(p))
					p.Event(new AnimationEvent { stringParameter = "DeathCelebration", animatorClipInfo = new AnimatorClipInfo { weight = 1 } });
			return Flow != "Room";
		}, 30);
	}

	// The results screen's OK, tapped until it closes and the front end is back.
	internal static void CloseResults()
	{
		DungeonCompletionUI results = Game.Instance.completionUI;
		Until(() => results && results.gameObject.activeSelf);
		Until(() =>
		{
			if (results && results.gameObject.activeSelf) results.OnClickedOk();
			return Flow == "Idle" && FrontEnd.Instance;
		});
	}

	[Fact]
	public void AWonDungeonGivesItsKillLootAndStarsAndReturnsToTheFrontEnd()
	{
		Combatant hero, monster;
		Enter(100, out hero, out monster);
		int gems = Session.Instance.Player.Gems;
		Fight(hero, monster);

		Assert.True(DungeonFlow.Instance.Success);
		Assert.Equal("monster_gems", (string)Sent("kill_enemy")["rewards"].Single());
		Assert.Equal(gems + 5, Session.Instance.Player.Gems);
		Assert.Equal("first_sequence", (string)Sent("leave_dungeon_sequence")["dungeon_sequence"]);
		Assert.Equal("first_dungeon", (string)Sent("set_dungeon_stars")["dungeon"]);
		CloseResults();
		Assert.True(DungeonManager.Instance.GetDungeonStars(sequence().dungeons[0]) > 0);
	}

	[Fact]
	public void ALostDungeonGivesNoStarsAndReturnsToTheFrontEnd()
	{
		Combatant hero, monster;
		Enter(5, out hero, out monster);
		Fight(hero, monster);

		Assert.False(DungeonFlow.Instance.Success);
		Assert.True(monster.GetComponent<HealthComponent>().CurrentHealth > 0);
		Assert.Equal("first_sequence", (string)Sent("leave_dungeon_sequence")["dungeon_sequence"]);
		CloseResults();
		lock (Server.World) Assert.DoesNotContain(Server.World.Commands, c => (string)c["cmd"] == "set_dungeon_stars");
		Assert.Equal(0, DungeonManager.Instance.GetDungeonStars(sequence().dungeons[0]));
	}

	static DungeonSequence sequence() { return DungeonManager.Instance.dungeonSequences.Single(s => s.Id == "first_sequence"); }
}
