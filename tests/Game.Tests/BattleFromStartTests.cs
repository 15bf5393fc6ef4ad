using System;
using System.Collections.Generic;
using System.Linq;
using GameServer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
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

	// Boots and enters the first dungeon from its map pin, as the taps do; returns the two sides.
	void Enter(out Combatant hero, out Combatant monster, Action atFrontEnd = null)
	{
		Boot(prefs);
		if (atFrontEnd != null) atFrontEnd();
		EnterFromThePin(out hero, out monster);
	}

	// The first sequence's next dungeon (the first one, until it is won) entered from its map pin, as the taps do; returns the
	// hero and the first monster.
	static void EnterFromThePin(out Combatant hero, out Combatant monster, string dungeon = "first_dungeon")
	{
		Tap(OpenDungeon(dungeon).battleButton);
		Assert.Equal("first_sequence", (string)Sent("enter_dungeon_sequence")["dungeon_sequence"]);
		Until(() => Flow == "Room" && Game.Instance != null);
		hero = Game.Instance.Combatants.Single(c => c.Faction == 0);
		monster = Game.Instance.Combatants.Single(c => c.name == "Monster(Clone)");
	}

	// The dungeon screen's nodes: the second dungeon, closed until the first is won, is greyed and its tap does nothing; a tap on the
	// first opens its team window with the battle button shown, whose tap enters the battle.
	[Fact]
	public void ADungeonNodeOpensItsTeamWindowAndAClosedOneDoesNothing()
	{
		Boot(prefs);
		WorldMap.Instance.dungeonSequenceLocations[0].SendMessage("OnMouseUp");
		Example.Run(2);
		CampaignNodeUI closed = FrontEnd.Instance.dungeonsUI.dungeonList.GetComponentsInChildren<CampaignNodeUI>().Single(n => n.Dungeon.Id == "second_dungeon");
		Assert.Equal(1f, closed.GetComponent<UIDesaturate>().CurrentDesaturation);
		Tap(closed);
		Example.Run(3);
		Assert.False(FrontEnd.Instance.teamOrderWindow.IsOpen());
		Assert.False(FrontEnd.Instance.dungeonsUI.battleButton.gameObject.activeInHierarchy);
		Tap(OpenDungeon().battleButton);
		Assert.Equal("first_dungeon", (string)Sent("enter_dungeon_sequence")["dungeon"]);
		Until(() => Flow == "Room" && Game.Instance != null);
	}

	// A hand card dragged from its place and dropped at the target's HUD: true when the card was played.
	internal static bool Drag(CardButton card, Combatant target)
	{
		var movement = card.GetComponent<CardButtonMovement>();
		Card played = card.Card;
		var data = new PointerEventData(EventSystem.current) { position = card.transform.position };
		movement.OnBeginDrag(data);
		data.position = target.UI.transform.position;
		movement.OnDrag(data);
		movement.OnEndDrag(data);
		return played.Owner.CardInPlay == played;
	}

	// Runs frames until done(): the intro's clip starts the round by itself (a PvP battle's shown coin toss is tapped away);
	// whenever the hero's turn comes (no hero given: any of the player's heroes'), turn() gets the playable cards of its hand; the
	// death clips start the winners' celebration by themselves.
	internal static void Battle(Combatant hero, Action<List<CardButton>> turn, Func<bool> done)
	{
		Until(() =>
		{
			CoinTossSequence toss = Game.Instance.CoinTossSequence;
			if (toss.IsFinished() && toss.BG.gameObject.activeSelf) toss.BG.GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
			Combatant ready = Game.Instance.GameManager.GetCombatantReadyToPlayCard();
			Combatant player = hero ?? (ready && ready.Faction == 0 ? ready : null);
			var hand = player && player.CardUI ? player.CardUI.CardSlots.Where(s => s.CardUI && s.CardUI.Button.interactable).Select(s => s.CardUI).ToList() : null;
			if (hand != null && hand.Count > 0 && ready == player)
				turn(hand);
			return done();
		}, 30);
	}

	static int Health(Combatant c) { return c ? c.GetComponent<HealthComponent>().CurrentHealth : 0; } // a dead foe is gone

	// A turn of the hero's: its attack dragged onto the first living foe.
	static void AttackTheFirstFoe(List<CardButton> hand)
	{
		Assert.True(Drag(hand.First(c => c.Card.CardType == Card.ECardType.Attack), Game.Instance.Combatants.First(c => c.Faction == 1 && Health(c) > 0)));
	}

	// A turn of whichever hero's it is: the first card of its hand dragged onto the first living foe (a heal onto the hero itself);
	// the drag plays it.
	internal static void DragTheFirstCard(List<CardButton> hand)
	{
		Card card = hand[0].Card;
		Assert.True(Drag(hand[0], card.CardType == Card.ECardType.Defense ? card.Owner : Game.Instance.Combatants.First(c => c.Faction == 1 && Health(c) > 0)));
	}

	// Runs the fight until the dungeon's flow leaves the room, the hero attacking the first living foe each turn.
	internal static void Fight(Combatant hero)
	{
		Battle(hero, AttackTheFirstFoe, () => Flow != "Room");
	}

	// The results screen's OK, tapped until it closes and the front end is back.
	internal static void CloseResults()
	{
		DungeonCompletionUI results = Game.Instance.completionUI;
		Until(() => results && results.gameObject.activeSelf);
		Until(() =>
		{
			if (results && results.gameObject.activeSelf) Tap(results.BackToMapButton.gameObject.activeInHierarchy ? results.BackToMapButton : results.ok);
			return Flow == "Idle" && FrontEnd.Instance;
		});
	}

	// A plain start: the first dungeon costs its 1 stamina and its monster's loot gives 5 gems, here, on the server and on a second start.
	[Fact]
	public void AWonDungeonGivesItsKillLootAndStarsAndReturnsToTheFrontEnd()
	{
		Combatant hero, monster;
		int stamina = 0;
		Enter(out hero, out monster, () => stamina = Session.Instance.Player.Stamina);
		int gems = Session.Instance.Player.Gems;
		Fight(hero);

		Assert.False(Game.Instance.IntroUI.gameObject.activeSelf); // its clip took it away as the round began
		Assert.True(DungeonFlow.Instance.Success);
		lock (Server.World) Assert.Contains(Server.World.Commands, c => (string)c["cmd"] == "kill_enemy" && (string)c["args"]["rewards"].Single() == "monster_gems");
		Assert.Equal(gems + 5, Session.Instance.Player.Gems);
		Assert.Equal("first_sequence", (string)Sent("leave_dungeon_sequence")["dungeon_sequence"]);
		Assert.Equal("first_dungeon", (string)Sent("set_dungeon_stars")["dungeon"]);
		DungeonCompletionUI results = Game.Instance.completionUI; // tapped through to its end, which offers Back to map
		Until(() => { if (results.ok.gameObject.activeInHierarchy) Tap(results.ok); return results.BackToMapButton.gameObject.activeInHierarchy; });
		CloseResults();
		Assert.True(DungeonManager.Instance.GetDungeonStars(sequence().dungeons[0]) > 0);
		Assert.Equal(stamina - 1, Session.Instance.Player.Stamina);
		lock (Server.World) Assert.Equal(gems + 5, (int)Record().Data["gems"]);
		Assert.DoesNotContain("Session: KickedOut", Example.Log);

		Setup(prefs); // the device's second start
		Until(() => Example.Log.Contains("GameFlow: FrontEnd"));
		Assert.Equal(gems + 5, Session.Instance.Player.Gems);
		Assert.Equal(stamina - 1, Session.Instance.Player.Stamina);
	}

	// A server patch of the first sequence's stamina cost (3) is the cost charged, here and on the server, entering and leaving.
	[Fact]
	public void APatchedStaminaCostIsCharged()
	{
		Boot(prefs, () => Server.World.ConfigPatches["first_sequence"] = JArray.Parse("[{\"op\":\"replace\",\"path\":\"/staminaCost\",\"value\":3}]"));
		int stamina = Session.Instance.Player.Stamina;
		Combatant hero, monster;
		EnterFromThePin(out hero, out monster);
		Assert.Equal(stamina - 3, Session.Instance.Player.Stamina);
		Fight(hero);
		Sent("leave_dungeon_sequence");
		CloseResults();
		Assert.Equal(stamina - 3, Session.Instance.Player.Stamina);
		lock (Server.World) Assert.Equal(stamina - 3, (int)Record().Data["stamina"]);
		Assert.DoesNotContain("Session: KickedOut", Example.Log);
	}

	// The ogre's den, its pin tapped on the map, its node, Battle: the lone starting hero attacks the ogre each turn and falls; the
	// results show no stars and no loot, and the front end is back.
	[Fact]
	public void ALostDungeonGivesNoStarsAndReturnsToTheFrontEnd()
	{
		Boot(prefs);
		int gems = Session.Instance.Player.Gems;
		WorldMap.Instance.dungeonSequenceLocations.Single(l => l.dungeonSequence == Example.OgreDen).SendMessage("OnMouseUp");
		Example.Run(2);
		Tap(TapNode("ogre_lair").battleButton);
		Assert.Equal("ogre_den", (string)Sent("enter_dungeon_sequence")["dungeon_sequence"]);
		Until(() => Flow == "Room" && Game.Instance != null);
		Combatant hero = Game.Instance.Combatants.Single(c => c.Faction == 0), ogre = Game.Instance.Combatants.Single(c => c.Faction == 1);
		Fight(hero);

		Assert.False(DungeonFlow.Instance.Success);
		Assert.Equal(0, Health(hero));
		Assert.True(Health(ogre) > 0);
		Assert.Equal("ogre_den", (string)Sent("leave_dungeon_sequence")["dungeon_sequence"]);
		DungeonCompletionUI results = Game.Instance.completionUI;
		Until(() => results && results.gameObject.activeSelf);
		Assert.Empty(results.rewardCollection.GetComponentsInChildren<RewardUI>());
		CloseResults();
		lock (Server.World) Assert.DoesNotContain(Server.World.Commands, c => (string)c["cmd"] == "set_dungeon_stars" || (string)c["cmd"] == "kill_enemy");
		Assert.Equal(0, DungeonManager.Instance.GetDungeonStars(Example.OgreDen.dungeons[0]));
		Assert.Equal(gems, Session.Instance.Player.Gems);
		lock (Server.World) Assert.Equal(gems, (int)Record().Data["gems"]);
	}

	// The hero's two cards on two targets: its attack dragged onto the second monster kills it (its heal, dragged at once after,
	// is not played, the hero's turn being over); hurt by the first monster (its AI plays its card), it drags its heal onto itself.
	[Fact]
	public void TwoCardsOnTwoTargets()
	{
		Combatant hero, monster;
		Enter(out hero, out monster);
		Combatant imp = Game.Instance.Combatants.Single(c => c.name == "Imp(Clone)");
		int hurt = 0;
		Battle(hero, hand =>
		{
			CardButton attack = hand.Find(c => c.Card.CardType == Card.ECardType.Attack), heal = hand.Find(c => c.Card.CardType == Card.ECardType.Defense);
			if (Health(imp) > 0 && attack)
			{
				Assert.True(Drag(attack, imp));
				if (heal) Assert.False(Drag(heal, hero));
			}
			else if (!imp && Health(hero) < 100 && heal)
			{
				hurt = Health(hero);
				Assert.True(Drag(heal, hero));
			}
		}, () => hurt > 0 && Health(hero) > hurt);

		Assert.True(imp == null);
		Assert.Equal(30, Health(monster));
		Assert.Equal(Math.Min(100, hurt + 15), Health(hero));
	}

	// The limit break, unlocked in the tavern (the heroes' side button opens the first hero's): its button refuses it while it is
	// uncharged and shows its info box instead; two cards played charge it (its charged glow logs no error), and the button then
	// fires it on every foe.
	[Fact]
	public void TheLimitBreakFiresFromItsButtonOnlyWhenCharged()
	{
		Combatant hero, monster;
		Enter(out hero, out monster, () =>
		{
			Archetype trained = Session.Instance.Player.Archetypes[0];
			DismissPopups(); // the map's introductions, which hide the side buttons
			Until(() => FrontEnd.Instance.heroesSideButton.activeInHierarchy);
			ExecuteEvents.Execute(FrontEnd.Instance.heroesSideButton, new PointerEventData(null), ExecuteEvents.pointerClickHandler); // the first hero's
			Example.Run(3);
			GameObject unlock = TavernUI.Instance.content.GetComponentsInChildren<AbilityUIElement>().Single(t => t.Ability.Id == "limit_break").action.gameObject;
			ExecuteEvents.Execute(unlock, new PointerEventData(null), ExecuteEvents.pointerClickHandler);
			Until(() => trained.Abilities.Single(a => a.Id == "limit_break").Level == 0);
		});
		Card limitBreak = hero.LimitBreakCard;
		Charge charge = limitBreak.GetComponent<Charge>();
		bool refused = false, fired = false;
		var errors = new System.IO.StringWriter();
		System.IO.TextWriter stderr = Console.Error;
		try
		{
			Battle(hero, hand =>
			{
				if (charge.Value < 1f && !refused)
				{
					hero.CardUI.LimitBreakButton.OnPointerClick(null);
					refused = hero.CardInPlay != limitBreak;
					Assert.Same(limitBreak, InfoBoxUI.Instance.InfoCard);
					Assert.Same(Game.Instance.MainCanvas.transform, InfoBoxUI.Instance.transform.parent);
				}
				else if (charge.Value < 1f)
					AttackTheFirstFoe(hand);
				else
				{
					hero.CardUI.LimitBreakButton.OnPointerClick(null);
					fired = hero.CardInPlay == limitBreak;
				}
			}, () =>
			{
				Console.SetError(charge.Value >= 1f && !fired ? errors : stderr); // the frames while charged, until fired
				return Flow != "Room";
			});
		}
		finally
		{
			Console.SetError(stderr);
		}

		Assert.True(refused);
		Assert.True(fired);
		Assert.Equal("", errors.ToString());
		Assert.True(DungeonFlow.Instance.Success);
	}

	// The battle's speed button: a tap doubles the time scale while the round plays and lights its third arrow; the next battle
	// keeps the speed.
	[Fact]
	public void TheSpeedToggleSpeedsTheBattleAndIsRemembered()
	{
		Combatant hero, monster;
		Enter(out hero, out monster);
		Battle(hero, hand => { }, () => Game.Instance.GameManager.IsPlayingRound() && Game.Instance.SpeedButton.activeInHierarchy);
		Assert.Equal(1f, Time.timeScale, 2);
		Game.Instance.SpeedButton.GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
		Until(() => Time.timeScale > 1.99f);
		Transform arrows = Game.Instance.SpeedButton.transform.GetChild(0);
		Assert.Equal(new[] { true, true, true, false }, Enumerable.Range(0, 4).Select(i => arrows.GetChild(i).gameObject.activeSelf));
		Fight(hero);
		CloseResults();

		EnterFromThePin(out hero, out monster, "second_dungeon");
		Assert.Equal(2f, Game.Instance.GameSpeed);
	}

	// The second monster's defence-down card played on the hero fades in the hero's weakness panel with a fire icon (a card
	// dragged fades it out again).
	[Fact]
	public void AWeakeningShowsTheWeaknessPanel()
	{
		Combatant hero, monster;
		Enter(out hero, out monster);
		UIFader panel = hero.UI.StrengthsAndWeaknessesFader;
		Assert.Equal(0f, panel.GetComponent<CanvasGroup>().alpha);
		Battle(hero, AttackTheFirstFoe, () => panel.GetComponent<CanvasGroup>().alpha > 0f);
		Assert.Equal(1, hero.UI.WeaknessIcons.transform.childCount);
	}

	// A card dragged over a foe's HUD draws the hero's targeting trail to it: sections and a head from the hero, a reticule at the
	// foe's feet; the drop plays the card there.
	[Fact]
	public void ADraggedCardDrawsItsTargetingTrailToTheFoe()
	{
		Combatant hero, monster;
		Enter(out hero, out monster);
		CardButtonMovement dragged = null;
		var data = new PointerEventData(EventSystem.current);
		Battle(hero, hand =>
		{
			CardButton card = hand.First(c => c.Card.CardType == Card.ECardType.Attack);
			dragged = card.GetComponent<CardButtonMovement>();
			data.position = card.transform.position;
			dragged.OnBeginDrag(data);
			data.position = monster.UI.transform.position;
			dragged.OnDrag(data);
		}, () => dragged);
		Example.Run(2);

		TargetingLine trail = UnityEngine.Object.FindObjectsOfType<TargetingLine>().Single();
		Assert.Equal(hero.Performer.transform.position, trail.transform.position);
		Assert.True(trail.transform.childCount >= 6); // four sections at least, the head, the reticule
		Assert.Equal(monster.Performer.transform.position, trail.transform.GetChild(trail.transform.childCount - 1).position);
		dragged.OnEndDrag(data);
		Assert.Same(monster, hero.TargetCombatant);
		Assert.Equal(Card.ECardType.Attack, hero.CardInPlay.CardType);
	}

	// A hand card dragged through the EventSystem (a copy follows the pointer on the main canvas, under the hand) and dropped on
	// the other hand card swaps their cards.
	[Fact]
	public void AHandCardDroppedOnAnotherSwapsThem()
	{
		Boot(prefs);
		Tap(OpenDungeon().battleButton);
		Combatant hero = null; // its hand dealt as the round begins, before its first turn makes it playable
		Until(() => (hero = Game.Instance && Game.Instance.Combatants != null ? Game.Instance.Combatants.FirstOrDefault(c => c.Faction == 0) : null)
			&& hero.CardUI && hero.CardUI.CardSlots.Count(s => s.CardUI && s.CardUI.Card && !s.CardUI.Button.interactable) == 2);
		CardButton[] buttons = hero.CardUI.CardSlots.Where(s => s.CardUI).Select(s => s.CardUI).ToArray();
		Card[] cards = buttons.Select(b => b.Card).ToArray();

		StartHelpers.Drag(buttons[0].Front.transform.position, buttons[1].Front.transform.position);

		Assert.Equal(0, Game.Instance.MainCanvas.GetComponentsInChildren<DragMe>().Count(d => d.transform.parent == Game.Instance.MainCanvas.transform)); // the copy gone
		Assert.Same(cards[1], buttons[0].Card);
		Assert.Same(cards[0], buttons[1].Card);
	}

	// The hero's hand, dealt below its places, rises into them once the hand shows (its clip resting in Idle).
	[Fact]
	public void TheDealtHandRisesIntoItsPlaces()
	{
		Combatant hero, monster;
		Enter(out hero, out monster);
		Until(() => hero.CardUI.IsInState(CombatantCardUI.State.Showing) && hero.CardUI.CardSlots.Count(s => s.CardUI) == 2
			&& hero.CardUI.CardSlots.Where(s => s.CardUI).All(s => s.CardUI.transform.localPosition.y > -50f), 5);
	}

	// Boots, the two squires given on the server's record and loaded by a second start, and enters the Gauntlet's second floor
	// with all three, tapped in the order given, as the taps do (the first two fight, the third waits), the auto-battle toggle
	// tapped that many times: an odd number turns auto battle on (and the choice is kept), an even one leaves it off.
	void ToTheOgresLair(Func<List<Archetype>, IEnumerable<Archetype>> order, int autoBattleTaps = 1)
	{
		Boot(prefs);
		lock (Server.World)
		{
			GiveHero(Record().Data, "squire_1", "squire_arrow");
			GiveHero(Record().Data, "squire_2", "squire_bolt");
			Record().Catacombs["completedLevels"] = new JArray(0);
		}
		Setup(prefs); // a second start loads them
		ToFrontEnd();
		Player player = Session.Instance.Player;
		WorldMap.Instance.mapLocations.Single(x => x.location == FrontEnd.MapLocation.DoomTower).SendMessage("OnMouseUp");
		CatacombsUI gauntlet = CatacombsUI.Instance;
		Until(() => gauntlet.floorContainer.childCount == Catacombs.Instance.levels.Count);
		gauntlet.floorContainer.GetChild(1).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
		TeamOrderWindow team = FrontEnd.Instance.teamOrderWindow;
		Func<HeroTeamMemberDragDrop[]> items = () => team.CollectionList.GetComponentsInChildren<HeroTeamMemberDragDrop>();
		Until(() => team.IsOpen() && items().Length == 3);
		foreach (Archetype hero in player.Archetypes.Where(team.IsInTeam).ToList()) TapHero(hero); // tapped out
		foreach (Archetype hero in order(player.Archetypes)) TapHero(hero); // tapped in, in order
		Assert.True(team.HasCompleteTeam());
		Example.Run(1); // a full team may auto battle: the toggle is live
		for (int i = 0; i < autoBattleTaps; i++) gauntlet.autoBattleToggle.OnPointerClick(null);
		Assert.Equal(autoBattleTaps % 2 == 1, gauntlet.autoBattleToggle.isOn);
		Assert.Equal(autoBattleTaps % 2, PlayerPrefs.GetInt("GAUNTLET_AUTO_BATTLE"));
		gauntlet.battleButton.onClick.Invoke();
		Assert.Equal(1, (int)Sent("catacombs_enter")["attempt_data"]["level"]);
		Until(() => Flow == "Room" && Game.Instance != null);
		Assert.Equal(2, Game.Instance.Combatants.Count(c => c.Faction == 0));
	}

	// The Gauntlet's second floor with the starting hero and two squires taken on: two fight (auto battle), the third waits; the
	// ogre fells one of the two, the waiting squire takes its place, and the ogre falls.
	[Fact]
	public void AFallenHeroIsReplacedFromTheQueue()
	{
		ToTheOgresLair(team => team);
		Archetype waiting = DungeonFlow.Instance.PlayerTeam.GetNextInQueue().Archetype;
		List<Combatant> first = Game.Instance.Combatants.Where(c => c.Faction == 0).ToList();

		Battle(null, hand => { }, () => Game.Instance.Combatants.Exists(c => c.Faction == 0 && c.Archetype == waiting));
		Assert.Contains(first, c => Health(c) == 0);
		Assert.Equal(2, Game.Instance.Combatants.Count(c => c.Faction == 0 && Health(c) > 0));
		Battle(null, hand => { }, () => Flow != "Room");
		Assert.True(DungeonFlow.Instance.Success);
	}

	// The Gauntlet's second floor with auto battle tapped on and off again: every turn of the heroes' is the player's, each card
	// dragged onto its target (the ogre, or the dragging hero for a heal; an attack first) is played, and the ogre falls.
	[Fact]
	public void TheOgresLairIsWonByDraggingEveryCard()
	{
		ToTheOgresLair(team => team, 2);
		List<Archetype> first = Game.Instance.Combatants.Where(c => c.Faction == 0).Select(c => c.Archetype).ToList();
		var played = new HashSet<Archetype>();
		Battle(null, hand =>
		{
			played.Add(hand[0].Card.Owner.Archetype);
			DragTheFirstCard(hand.OrderBy(c => c.Card.CardType != Card.ECardType.Attack).ToList()); // its attack first
		}, () => Flow != "Room");

		Assert.True(DungeonFlow.Instance.Success);
		Assert.Superset(new HashSet<Archetype>(first), played); // the two first in play (and the third, once one falls)
	}

	// The two squires in play (auto battle) against the ogre; runs the fight until a squire's shot has launched the named
	// projectile, then gives it, the squire and the ogre with its health then.
	ParticleProjectile Shot(string projectile, out Combatant squire, out Combatant ogre, out int health)
	{
		ToTheOgresLair(team => team.Skip(1).Concat(team.Take(1)));
		Combatant foe = ogre = Game.Instance.Combatants.Single(c => c.Faction == 1);
		ParticleProjectile shot = null;
		int before = 0;
		Battle(null, hand => { }, () =>
		{
			before = Health(foe);
			shot = UnityEngine.Object.FindObjectsOfType<ParticleProjectile>().FirstOrDefault(p => p.name == projectile + "(Clone)" && p.IsActive());
			return shot != null;
		});
		squire = shot.Owner.Combatant;
		health = before;
		return shot;
	}

	// The first squire's shot launches an arrow from the squire: it flies an arc to the ogre's chest trailing its particles,
	// its impact there deals the shot's damage, and the squire's action ends.
	[Fact]
	public void ASquiresShotFliesAnArrowThatHitsTheOgre()
	{
		Combatant squire, ogre;
		int health;
		ParticleProjectile arrow = Shot("Arrow", out squire, out ogre, out health);
		Vector3 from = squire.Performer.transform.position, to = ogre.Performer.GetAttachment(AttachmentPoint.ProjectileTarget).position;
		Assert.Equal("squire_1", squire.Archetype.Id);
		Assert.Same(ogre.Performer.GetAttachment(AttachmentPoint.ProjectileTarget).gameObject, arrow.Target);
		Example.Run(1);
		Assert.Equal("Trail(Clone)", arrow.AttachedParticleEffect.name);
		Assert.True(arrow.transform.position.y > Mathf.Lerp(from.y, to.y, 0.5f) - 1f && Vector3.Distance(arrow.transform.position, to) < Vector3.Distance(from, to));
		Assert.Equal(health, Health(ogre));

		Until(() => !arrow);
		Assert.Equal(health - 20, Health(ogre));
		Assert.Contains(UnityEngine.Object.FindObjectsOfType<ParticleSystem>(), ps => ps.name == "ArrowImpact(Clone)" && ps.transform.position == to);
		Until(() => !squire.Performer.IsPerformingAction()); // the action ends, the battle goes on
	}

	// The second squire's shot launches a lightning bolt that draws its line from the squire to the ogre's chest.
	[Fact]
	public void ASquiresShotDrawsALightningBoltToTheOgre()
	{
		Combatant squire, ogre;
		int health;
		ParticleProjectile bolt = Shot("Bolt", out squire, out ogre, out health);
		Assert.Equal("squire_2", squire.Archetype.Id);
		Example.Run(2);
		LineRenderer line = bolt.AttachedParticleEffect.GetComponent<LineRenderer>();
		Assert.Equal(5, line.positionCount);
		Assert.Equal(squire.Performer.transform.position, line.GetPosition(0));
		Assert.Equal(ogre.Performer.GetAttachment(AttachmentPoint.ProjectileTarget).position, line.GetPosition(4));
		Until(() => !bolt);
		Assert.Equal(health - 20, Health(ogre));
	}

	static DungeonSequence sequence() { return DungeonManager.Instance.dungeonSequences.Single(s => s.Id == "first_sequence"); }
}
