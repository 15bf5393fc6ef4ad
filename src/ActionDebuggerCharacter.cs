/*
 * Drives a debug panel for one combatant in combat: it lists the combatant's playable cards and
 * the combatants it can be swapped for, tracks the selected card and holds the debug toggle
 * values. Init must run first. It fills CardPrefabs from archetype abilities (faction 0 or Pit
 * mode) or from the combatant's own card prefabs, appends the limit-break card and rebuilds both
 * UI lists. Card selection, whether from a list item or the arrow keys, is passed on to the owning
 * ActionDebugger. SelectCharacter starts a coroutine that loads assets, swaps the combatant,
 * rebuilds the combat scene and restarts the round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ActionDebuggerCharacter : MonoBehaviour
{
	public TextMeshProUGUI CharacterName;
	public UIDesaturate CharacterBanner;
	public TextMeshProUGUI CardName;
	public UIDesaturate CardBanner;
	public TextMeshProUGUI SlowDownText;
	public Toggle KeepAliveToggle;
	public Toggle PreventChargingToggle;
	public Toggle AlwaysPerkToggle;
	public Slider AccuracyModifierSlider;
	public Slider AgilityModifierSlider;
	public Toggle MaxCardToggle;
	public Transform CardList;
	public GameObject CardListItemPrefab;
	public Transform CombatantList;
	public GameObject CombatantListItemPrefab;
	/// <summary>
	/// Assigned in Init; UpdateCardName, the swap coroutines and the card actions all call through
	/// it.
	/// </summary>
	private ActionDebugger ActionDebugger;
	public Combatant MyCombatant;
	/// <summary>
	/// Rebuilt on every Init; its order is the order the arrow keys cycle through.
	/// </summary>
	private List<Card> CardPrefabs;
	public Card SelectedCard;
	public Text CardFilterText;
	public Text CombatantFilterText;
	public bool MaxCard { get; set; }

	public bool KeepAlive { get; set; }

	public bool PreventCharging { get; set; }

	public bool AlwaysPerk { get; set; }

	public float AccuracyModifier { get; set; }

	public float AgilityModifier { get; set; }
	/// <summary>
	/// Set by CreateCardInstance, played by DoCardAction and destroyed by CancelCardAction.
	/// </summary>
	private GameObject CardInstance;
	
	/// <summary>
	/// The card is not checked against CardPrefabs; if it is absent, arrow-key cycling finds no
	/// current index and does nothing.
	/// </summary>
	public void SetSelectedCard(Card c)
	{
		SelectedCard = c;
		UpdateCardName();
	}

	/// <summary>
	/// With an archetype, returns the Card object of the first non-null ArchetypeAbilityLimitBreak
	/// under the combatant, inactive children included; otherwise falls back to the combatant's own
	/// LimitBreakCardPrefab.
	/// </summary>
	private GameObject LimitBreakCardPrefab
	{
		get
		{
			if (MyCombatant.Archetype)
			{
				ArchetypeAbilityLimitBreak[] limitBreakAbilities = MyCombatant.GetComponentsInChildren<ArchetypeAbilityLimitBreak>(true);
				foreach (ArchetypeAbilityLimitBreak archetypeAbilityLimitBreak in limitBreakAbilities)
				{
					if (archetypeAbilityLimitBreak)
					{
						return archetypeAbilityLimitBreak.Card.gameObject;
					}
				}
			}
			return MyCombatant.LimitBreakCardPrefab;
		}
	}

	/// <summary>
	/// Keeps, in ability order, the Card of each ability whose performerPrefab is an
	/// ArchetypeAbilityPlayCard; other ability kinds are skipped.
	/// </summary>
	private List<Card> GetCards(Archetype a)
	{
		var cards = new List<Card>();
		cards = cards.Distinct().ToList();

		foreach (var item in a.abilities)
		{
			var p = item.performerPrefab as ArchetypeAbilityPlayCard;
			if (p)
			{
				cards.Add(p.Card);
			}
		}
		return cards;
	}

	public void Init(ActionDebugger debugger, Combatant combatant, bool reset)
	{
		ActionDebugger = debugger;
		MyCombatant = combatant;
		CardPrefabs = new List<Card>();
		CharacterName.text = combatant.name.Replace("(clone)", string.Empty).Trim();


		// Player side or Pit mode: the combatant's card prefabs are replaced by its archetype's
		// play-card abilities, cards are reset after the list is rebuilt, and
		// HealthModificationScaler children are destroyed.
		if (combatant.Faction == 0 || Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Pit)
		{
			if (combatant.Archetype)
			{
				CardPrefabs = GetCards(combatant.Archetype);
				combatant.CardPrefabs.Clear();
				foreach (var item in CardPrefabs)
				{
					combatant.CardPrefabs.Add(item.gameObject);
				}
				combatant.ResetCards();

				var scalers = combatant.GetComponentsInChildren<HealthModificationScaler>();

				foreach (var item in scalers)
				{
					Destroy(item.gameObject);
				}
			}
		}
		else
		{
			// Null entries are logged and skipped; prefabs without a Card component are skipped
			// silently.
			foreach (var item in combatant.CardPrefabs)
			{
				if (item)
				{
					var card = item.GetComponent<Card>();
					if (card)
					{
						CardPrefabs.Add(card);
					}
				}
				else
				{
					Debug.LogError(combatant.name + " has a null card - please fix");
				}
			}

		}

		// Appended last, so the limit-break card is the final entry when cycling.
		if (LimitBreakCardPrefab)
		{
			CardPrefabs.Add(LimitBreakCardPrefab.GetComponent<Card>());
		}

		// Old rows are destroyed before rebuilding so repeated Init calls do not stack entries.
		foreach (Transform t in CardList)
		{
			Destroy(t.gameObject);
		}

		foreach (Transform t in CombatantList)
		{
			Destroy(t.gameObject);
		}

		foreach (var item in CardPrefabs)
		{
			var i = Instantiate(CardListItemPrefab);
			i.transform.SetParent(CardList.transform, false);
			var cl = i.GetComponent<ActionDebuggerCard>();
			if (cl)
			{
				cl.SetCard(item, this);
			}
		}

		// Row i is tagged with index i, which SelectCharacter later uses to index the same source
		// list: archetypes here, AllEnemies otherwise.
		if (MyCombatant.Faction == 0 || Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Pit)
		{
			for (int i = 0; i < Singleton<ArchetypeManager>.Instance.archetypes.Count; i++)
			{
				var k = Instantiate(CombatantListItemPrefab);
				k.transform.SetParent(CombatantList.transform, false);
				var cl = k.GetComponent<ActionDebuggerCharacterListItem>();
				if (cl)
				{
					cl.SetCombatant(i, Singleton<ArchetypeManager>.Instance.archetypes[i].combatantPrefab, this);
				}
			}
		}
		else
		{
			for (int i = 0; i < ActionDebugger.AllEnemies.Count; i++)
			{
				var k = Instantiate(CombatantListItemPrefab);
				k.transform.SetParent(CombatantList.transform, false);
				var cl = k.GetComponent<ActionDebuggerCharacterListItem>();
				if (cl)
				{
					cl.SetCombatant(i, ActionDebugger.AllEnemies[i], this);
				}
			}
		}


		// Init needs at least one card; an empty CardPrefabs makes this index throw.
		SelectedCard = CardPrefabs[0];

		UpdateCardName();
		// With reset, KeepAlive returns to true and every other setting to false or zero, and each
		// UI control is set to match.
		if (reset)
		{
			KeepAlive = true;
			KeepAliveToggle.isOn = KeepAlive;

			PreventCharging = false;
			PreventChargingToggle.isOn = PreventCharging;

			AlwaysPerk = false;
			AlwaysPerkToggle.isOn = AlwaysPerk;

			MaxCard = false;
			MaxCardToggle.isOn = MaxCard;

			AccuracyModifier = 0;
			AccuracyModifierSlider.value = 0;

			AgilityModifier = 0;
			AgilityModifierSlider.value = 0;

		}
	}

	private void Update()
	{
		// KeepAlive refills health every frame, so the combatant cannot die while it is on.
		if (MyCombatant && KeepAlive)
		{
			var hc = MyCombatant.GetComponent<HealthComponent>();
			if (hc)
			{
				hc.DebugFullyHeal();
			}
		}

		//cycle cards
		if (Input.GetKeyUp(KeyCode.LeftArrow) || Input.GetKeyUp(KeyCode.UpArrow))
		{
			// Finds the current index and steps back with wrap-around: with three cards, index 0
			// becomes 2.
			var curr_i = -1;
			for (int i = 0; i < CardPrefabs.Count; i++)
			{
				if (SelectedCard == CardPrefabs[i])
				{
					curr_i = i;
					break;
				}
			}
			if (curr_i != -1)
			{
				curr_i--;
				if (curr_i < 0)
				{
					curr_i = CardPrefabs.Count - 1;
				}
				SelectedCard = CardPrefabs[curr_i];
				UpdateCardName();
			}
		}

		// Steps forward with wrap-around: with three cards, index 2 becomes 0.
		if (Input.GetKeyUp(KeyCode.RightArrow) || Input.GetKeyUp(KeyCode.DownArrow))
		{
			var curr_i = -1;
			for (int i = 0; i < CardPrefabs.Count; i++)
			{
				if (SelectedCard == CardPrefabs[i])
				{
					curr_i = i;
					break;
				}
			}
			if (curr_i != -1)
			{
				curr_i++;
				if (curr_i > CardPrefabs.Count - 1)
				{
					curr_i = 0;
				}
				SelectedCard = CardPrefabs[curr_i];
				UpdateCardName();
			}
		}
	}

	private void UpdateCardName()
	{
		// Does nothing without a selection, so ActionDebugger.SetCard is never given null here.
		if (SelectedCard)
		{
			CardName.text = SelectedCard.Title.Localise();
			ActionDebugger.SetCard(SelectedCard);
		}
	}

	public void SelectCharacter(int i)
	{
		// Uses the same faction-or-Pit test as Init, so i refers to the list Init built.
		if (MyCombatant.Faction == 0 || Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Pit)
		{
			StartCoroutine(CreatePlayerArchetype(i));
		}
		else
		{
			StartCoroutine(CreateMonster(i));
		}
	}

	private IEnumerator<object> CreatePlayerArchetype(int curr_archetype_i)
	{
		// Every particle system in the scene is destroyed before the rebuild.
		var particles = FindObjectsOfType<ParticleSystem>();

		foreach (var item in particles)
		{
			Destroy(item.gameObject);
		}

		//find in team combat
		int faction = -1;
		int index = -1;
		// The debugger's current faction and slot are read before the scene is rebuilt, so the
		// same slot can be selected again afterwards.
		ActionDebugger.GetCurrCombatantFactionAndIndex(out faction, out index);

		var new_archetype = Singleton<ArchetypeManager>.Instance.archetypes[curr_archetype_i];
		if (new_archetype)
		{
			//load new archetype refs
			var loader = new OnDemandReferenceLoader();
			// Performer references are added only when both the name and the bundle name are set;
			// otherwise Load runs with nothing added.
			if (new_archetype.combatantPrefab.performerParent.Name != null && new_archetype.combatantPrefab.performerParent.AssetBundleName != null)
			{
				loader.AddReference(new_archetype.combatantPrefab.performerParent);

				var spawned_combatants = new List<Combatant>();
				DungeonBase.AddPrefabsFromCards(ref spawned_combatants, new_archetype.combatantPrefab);
				foreach (var item in spawned_combatants)
				{
					loader.AddReference(item.performerParent);
				}
			}

			loader.Load();
			// Polls the loader one frame at a time; a false Update logs an error and ends the
			// coroutine before any swap or rebuild.
			while (!loader.HasLoaded)
			{
				if (!loader.Update())
				{
					APPDebug.LogError("Error loading character");
					yield break;
				}
				else
				{
					if (loader.HasLoaded)
					{
						break;
					}
					yield return 0;
				}
			}

			if (MyCombatant)
			{
				// Any faction other than 0, including -1, swaps on the opponent team.
				if (faction == 0)
				{
					Singleton<DungeonFlow>.Instance.PlayerTeam.SwapArchetypeForCombatant(MyCombatant, new_archetype);
				}
				else
				{
					Singleton<DungeonFlow>.Instance.OpponentTeam.SwapArchetypeForCombatant(MyCombatant, new_archetype);
				}
			}

			if (faction == 0)
			{
				Singleton<DungeonFlow>.Instance.PlayerTeam.ResetQueue();
			}
			else
			{
				Singleton<DungeonFlow>.Instance.OpponentTeam.ResetQueue();
			}

			// Tears down and recreates the combat scene, then resets the debugger before
			// reselecting the saved slot.
			Game.Instance.DestroyStuff();
			Game.Instance.CreateStuff();
			Game.Instance.CreateEnemies();

			ActionDebugger.Reset();

			if (faction != -1 && index != -1)
			{
				ActionDebugger.SelectedCombatant = Game.Instance.GetAllies(faction)[index];
				ActionDebugger.UpdateSelectedCard();
			}

			// The new round starts, and each combatant with a performer runs into place.
			Game.Instance.InitialiseRound();
			Game.Instance.GameManager.BeginRound();

			foreach (var c in Game.Instance.Combatants)
			{
				if (c.Performer)
				{
					c.Performer.RunIntoPlace();
				}
			}
		}
	}

	private IEnumerator<object> CreateMonster(int monster_i)
	{
		// MyCombatant's position among the faction-0 enemies is used as its slot index in
		// ActionDebugger.Enemies.
		var enemies = Game.Instance.GetEnemies(0);
		int enemy_i = 0;

		foreach (var item in enemies)
		{
			if (item == MyCombatant)
			{
				break;
			}
			enemy_i++;
		}



		ActionDebugger.Enemies[enemy_i].combatant = ActionDebugger.AllEnemies[monster_i];
		//load new archetype refs
		if (ActionDebugger.Enemies[enemy_i].combatant.performerParent.Name != null && ActionDebugger.Enemies[enemy_i].combatant.performerParent.AssetBundleName != null)
		{
			// Each load is awaited in turn: the performer, then spawned combatants with their card
			// weapons, then this combatant's card and limit-break weapons.
			yield return StartCoroutine(ActionDebugger.Enemies[enemy_i].combatant.performerParent.Load(this));

			var spawned_combatants = new List<Combatant>();
			DungeonBase.AddPrefabsFromCards(ref spawned_combatants, ActionDebugger.Enemies[enemy_i].combatant);
			foreach (var item in spawned_combatants)
			{
				yield return StartCoroutine(item.performerParent.Load(this));

				foreach (var c2 in item.CardPrefabs)
				{
					if (c2)
					{
						var card2 = c2.GetComponent<Card>();
						if (card2)
						{
							yield return StartCoroutine(card2.onDemandWeaponPrefab.Load(this));
						}
					}
				}
			}

			foreach (var c in ActionDebugger.Enemies[enemy_i].combatant.CardPrefabs)
			{
				if (c)
				{
					var card = c.GetComponent<Card>();
					if (card)
					{
						yield return StartCoroutine(card.onDemandWeaponPrefab.Load(this));
					}
				}
			}

			if (ActionDebugger.Enemies[enemy_i].combatant.LimitBreakCardPrefab)
			{
				var card = ActionDebugger.Enemies[enemy_i].combatant.LimitBreakCardPrefab.GetComponent<Card>();
				if (card)
				{
					yield return StartCoroutine(card.onDemandWeaponPrefab.Load(this));
				}
			}


		}

		var particles = FindObjectsOfType<ParticleSystem>();

		foreach (var item in particles)
		{
			Destroy(item.gameObject);
		}

		//find in team combat
		int faction = -1;
		int index = -1;
		ActionDebugger.GetCurrCombatantFactionAndIndex(out faction, out index);

		// Only the player team's queue is reset on this path.
		Singleton<DungeonFlow>.Instance.PlayerTeam.ResetQueue();

		Game.Instance.DestroyStuff();
		Game.Instance.CreateStuff();
		Game.Instance.CreateEnemies();

		ActionDebugger.Reset();

		if (faction != -1 && index != -1)
		{
			ActionDebugger.SelectedCombatant = Game.Instance.GetAllies(faction)[index];
			ActionDebugger.UpdateSelectedCard();
		}

		Game.Instance.InitialiseRound();
		Game.Instance.GameManager.BeginRound();

		foreach (var c in Game.Instance.Combatants)
		{
			if (c.Performer)
			{
				c.Performer.RunIntoPlace();
			}
		}
	}

	public Card CreateCardInstance()
	{
		// Builds a set-up card object from the selected prefab on MyCombatant; returns null when
		// nothing is selected.
		if (SelectedCard)
		{
			CardInstance = MyCombatant.CreateAndSetUpCard(SelectedCard.gameObject);
			return CardInstance.GetComponent<Card>();
		}
		return null;
	}

	public void DoCardAction()
	{
		// Plays the stored CardInstance, so CreateCardInstance must have run first, and only once
		// the performer has finished its current action; SetCard runs either way.
		if (SelectedCard && MyCombatant.Performer.HasFinishedCurrentAction())
		{
			Game.Instance.GameManager.DebugPlayCard(MyCombatant, CardInstance.GetComponent<Card>());
		}
		ActionDebugger.SetCard(SelectedCard);
	}

	public void CancelCardAction()
	{
		// Destroying and clearing the instance leaves DoCardAction nothing to play until a new
		// instance is created.
		if (CardInstance)
		{
			Destroy(CardInstance);
			CardInstance = null;
		}
		ActionDebugger.SetCard(SelectedCard);
	}

	public void AdvanceTurn()
	{
		// Every combatant receives OnActionComplete with MyCombatant as the argument, and its
		// active effects receive AdvanceNotches; objects without a handler are ignored.
		foreach (var item in Game.Instance.Combatants)
		{
			item.BroadcastMessage("OnActionComplete", MyCombatant, SendMessageOptions.DontRequireReceiver);
			item.SendMessageToActiveEffects("AdvanceNotches");
		}
	}

	public void DoIntro()
	{
		if (MyCombatant && MyCombatant.Performer)
		{
			MyCombatant.Performer.DoIntro();
		}
	}

	/// <summary>
	/// Takes no action.
	/// </summary>
	public void JumpToCard()
	{

	}

	public void SetAlmostDead()
	{
		if (MyCombatant)
		{
			var h = MyCombatant.GetComponent<HealthComponent>();
			if (h)
			{
				h.DebugSetAlmostDead();
			}
		}
	}

	public void ToggleSpeed()
	{
		// Moves to the next speed and wraps: with three speeds, index 2 returns to 0. The label
		// shows the chosen value followed by "x".
		ActionDebugger.Instance.SlowDown++;
		if (ActionDebugger.Instance.SlowDown >= ActionDebugger.Instance.SlowDownSpeeds.Length)
		{
			ActionDebugger.Instance.SlowDown = 0;
		}
		SlowDownText.text = string.Format("{0}x",ActionDebugger.Instance.SlowDownSpeeds[ActionDebugger.Instance.SlowDown]);
	}
}
