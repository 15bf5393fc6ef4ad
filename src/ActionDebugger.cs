using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Battle test tool: while one is in the scene (and enabled) every combatant gets a panel
/// (ActionDebuggerCharacter) from which any card can be cast on demand, charging stopped, or death
/// prevented. Without one, IsActive() is false and battles run normally.
/// </summary>
public class ActionDebugger : MonoBehaviour
{
	public static ActionDebugger Instance { get; private set; }

	public GameObject CharacterPanelPrefab;
	public Transform CharacterPanelParent;

	/// <summary>
	/// Time scales cycled through by the panels' slow-down button; SlowDown indexes it.
	/// </summary>
	public float[] SlowDownSpeeds = new float[] { 1f, 0.5f, 0.25f, 0.1f };
	public int SlowDown { get; set; }

	public List<DungeonBase.CombatantData> Enemies { get; set; }
	public List<Combatant> AllEnemies = new List<Combatant>();

	public Combatant SelectedCombatant { get; set; }
	public Card SelectedCard { get; private set; }

	private Dictionary<Combatant, ActionDebuggerCharacter> characters = new Dictionary<Combatant, ActionDebuggerCharacter>();

	public static bool IsActive()
	{
		return Instance != null && Instance.isActiveAndEnabled;
	}

	void Awake()
	{
		Instance = this;
	}

	void OnDestroy()
	{
		if (Instance == this)
		{
			Instance = null;
			Time.timeScale = 1f;
		}
	}

	void Update()
	{
		if (SlowDownSpeeds.Length > 0)
		{
			Time.timeScale = SlowDownSpeeds[Mathf.Clamp(SlowDown, 0, SlowDownSpeeds.Length - 1)];
		}
	}

	/// <summary>
	/// Creates one panel per combatant of the battle and selects the first one.
	/// </summary>
	public void CollectCards()
	{
		foreach (Combatant c in Game.Instance.Combatants)
		{
			if (c == null || characters.ContainsKey(c))
			{
				continue;
			}

			GameObject go = CharacterPanelPrefab ? Instantiate(CharacterPanelPrefab) : new GameObject("ActionDebuggerCharacter");
			go.transform.SetParent(CharacterPanelParent ? CharacterPanelParent : transform, false);
			ActionDebuggerCharacter character = go.GetComponent<ActionDebuggerCharacter>();
			if (character == null)
			{
				Destroy(go);
				continue;
			}
			characters[c] = character;
			character.Init(this, c, false);
		}

		if (SelectedCombatant == null && Game.Instance.Combatants.Count > 0)
		{
			SelectedCombatant = Game.Instance.Combatants[0];
		}
		UpdateSelectedCard();
	}

	/// <summary>
	/// Drops the panels of the old combatants and builds them again for the current ones.
	/// </summary>
	public void Reset()
	{
		foreach (ActionDebuggerCharacter character in characters.Values)
		{
			if (character)
			{
				Destroy(character.gameObject);
			}
		}
		characters.Clear();
		SelectedCombatant = null;
		SelectedCard = null;
		CollectCards();
	}

	public void SetCard(Card card)
	{
		SelectedCard = card;
	}

	public void UpdateSelectedCard()
	{
		ActionDebuggerCharacter character = GetCharacter(SelectedCombatant);
		SetCard(character ? character.SelectedCard : null);
	}

	/// <summary>
	/// Faction of the selected combatant and its place among its allies; -1 for both when none is selected.
	/// </summary>
	public void GetCurrCombatantFactionAndIndex(out int faction, out int index)
	{
		faction = -1;
		index = -1;
		if (SelectedCombatant)
		{
			faction = SelectedCombatant.Faction;
			index = Game.Instance.GetAllies(faction).IndexOf(SelectedCombatant);
			if (index == -1)
			{
				faction = -1;
			}
		}
	}

	public void CreateCardInstance()
	{
		ActionDebuggerCharacter character = GetCharacter(SelectedCombatant);
		if (character)
		{
			character.CreateCardInstance();
		}
	}

	public void CastCard()
	{
		ActionDebuggerCharacter character = GetCharacter(SelectedCombatant);
		if (character)
		{
			character.DoCardAction();
		}
	}

	public void CancelCast()
	{
		ActionDebuggerCharacter character = GetCharacter(SelectedCombatant);
		if (character)
		{
			character.CancelCardAction();
		}
	}

	public bool PreventCharging(Combatant combatant)
	{
		ActionDebuggerCharacter character = GetCharacter(combatant);
		return character && character.PreventCharging;
	}

	public bool ShouldKeepAlive(Combatant combatant)
	{
		ActionDebuggerCharacter character = GetCharacter(combatant);
		return character && character.KeepAlive;
	}

	private ActionDebuggerCharacter GetCharacter(Combatant combatant)
	{
		ActionDebuggerCharacter character = null;
		if (combatant != null)
		{
			characters.TryGetValue(combatant, out character);
		}
		return character;
	}
}
