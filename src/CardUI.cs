/*
 * Slides the card board on and off screen and shows one or two hero panels, each of which grows
 * and saturates while its hero is active. The panel also hosts the auto-play controls, an auto-use
 * toggle and an aggression slider, whose settings persist in PlayerPrefs under a key made from the
 * game mode and the hero slot. Initialise must run with the team first, because it picks the
 * layout and loads the saved settings. SelectedAI is the shared state: the controls read and write
 * it, and SwitchHero cycles it. Without auto-play heroes, SwitchHero instead cycles the team's
 * active member order.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

public class CardUI : MonoBehaviour
{
	/// <summary>
	/// Holds one hero panel. ActivationAmount, kept between 0 and 1, drives the panel's scale and
	/// saturation animation.
	/// </summary>
	[System.Serializable]
	public class HeroEntry
	{
		[HideInInspector]
		public Combatant Combatant;

		[HideInInspector]
		public CombatantAI AI;

		public Transform Container;

		[HideInInspector]
		public UIDesaturate Saturation;

		public Image Icon;
		public Image Banner;
		public TextMeshProUGUI Title;

		[HideInInspector]
		public float ActivationAmount;

		public void Init(Combatant c)
		{
			Combatant = c;
			AI = c.GetComponent<CombatantAI>();

			if (c.Archetype)
			{
				Icon.sprite = c.Archetype.archetypeIcon;
				Banner.sprite = c.Archetype.achetypeBanner;
				Title.text = c.Archetype.archetypeName.Localise();
				Title.color = c.Archetype.textColor;
			}

			// An existing UIDesaturate is reused, or one is added, so that UpdateHero can always
			// call Saturation.
			Saturation = Container.gameObject.GetComponent<UIDesaturate>();
			if (Saturation == null)
			{
				Saturation = Container.gameObject.AddComponent<UIDesaturate>();
			}

			ActivationAmount = 0;
		}

		public void Update(bool is_active)
		{
			if (is_active)
			{
				// Dividing by 0.2 makes a full fade in or out take 0.2 seconds of scaled time.
				ActivationAmount += Time.deltaTime / 0.2f;
			}
			else
			{
				ActivationAmount -= Time.deltaTime / 0.2f;
			}
			ActivationAmount = Mathf.Clamp01(ActivationAmount);
		}
	}

	public Image BoardContainer;

	public GameObject SingleHeroElemets;
	public GameObject TwoHeroElemets;

	public HeroEntry SingleHeroUI;

	[AdvancedInspector.Collection(Size = 2)]
	public HeroEntry[] TwoHeroUI;

	public Button SwitchHeroButton;
	UIDesaturate SwitchHeroButtonDesaturate;

	public GameObject AIControls;
	public Slider AgressionSlider;
	public Toggle AutoUseTrait;

	public Vector3 AIControlsShowPos;
	public Vector3 AIControlsHidePos;

	private bool SinglePlayer;

	private CombatantAI SelectedAI;

	public Vector3 OffscreenPos = new Vector3(0, -700, 0);

    /// <summary>
    /// Clearing runtime listeners before adding one keeps a single SwitchHero call bound to each
    /// click. The board starts offscreen and the AI controls stay hidden until Update shows them.
    /// </summary>
    void Start()
	{
		SwitchHeroButton.onClick.RemoveAllListeners();
		SwitchHeroButton.onClick.AddListener(() => { SwitchHero(); });

		SwitchHeroButtonDesaturate = SwitchHeroButton.GetComponent<UIDesaturate>();

		transform.localPosition = OffscreenPos;

		AIControls.SetActive(false);
	}

	void Update()
	{
		if (Game.Instance.GameManager.ShouldShowCards())
		{
			// Unscaled time keeps the slide moving while the game is paused, and the factor of 10
			// gives an easing approach toward the target position.
			transform.localPosition = Vector3.Lerp(transform.localPosition, Vector3.zero, Time.unscaledDeltaTime * 10f);
		}
		else
		{
			transform.localPosition = Vector3.Lerp(transform.localPosition, OffscreenPos, Time.unscaledDeltaTime * 10f);
		}

		if (SinglePlayer)
		{
			UpdateHero(SingleHeroUI);

			// In single-hero mode the controls are shown only once an AI is selected, and this
			// method never hides them again.
			if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0 && SelectedAI != null)
			{
				AIControls.SetActive(true);
			}
		}
		else
		{
			// The loop has no break, so when both slots have an AI, the later slot becomes the
			// selection. The same path also reselects a hero after SwitchHero has cleared
			// SelectedAI.
			if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0 && SelectedAI == null && !SinglePlayer)
			{
				for (int j = 0; j < TwoHeroUI.Length; ++j)
				{
					if (TwoHeroUI[j].AI != null)
					{
						SelectedAI = TwoHeroUI[j].AI;
						AutoUseTrait.isOn = SelectedAI.AutoUseTrait;
						AgressionSlider.value = SelectedAI.AggressionModifier;
					}
				}
			}

			foreach (HeroEntry hero in TwoHeroUI)
			{
				UpdateHero(hero);
			}

			if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0)
			{
				AIControls.SetActive(true);

				int ai_count = 0;
				if (!SinglePlayer)
				{
					for (int j = 0; j < TwoHeroUI.Length; ++j)
					{
						if (TwoHeroUI[j].AI != null)
						{
							ai_count++;
						}
					}
				}

				// Switching is only enabled when both slots have an AI to switch between.
				if (ai_count > 1)
				{
					SwitchHeroButton.interactable = true;
					SwitchHeroButtonDesaturate.SetDesaturation(0);
				}
				else
				{
					SwitchHeroButton.interactable = false;
					SwitchHeroButtonDesaturate.SetDesaturation(1);
				}
			}
			else
			{
				// In manual play the board is desaturated while faction 0 cannot play. A material
				// instance is only created when the shader differs, so the material is not
				// re-instantiated every frame.
				if (Game.Instance.GameManager.IsFactionReadyToPlayCard(0))
				{
					BoardContainer.material = null;
				}
				else
				{
					if (BoardContainer.material.shader != Globals.UIDesaturationMaterial.shader)
					{
						BoardContainer.material = Instantiate(Globals.UIDesaturationMaterial);
					}
				}

				if (Game.Instance.GameManager.GetNumberOfCombatantsReadyToPlayCards(0) > 1)
				{
					SwitchHeroButton.interactable = true;
					SwitchHeroButtonDesaturate.SetDesaturation(0);
				}
				else
				{
					SwitchHeroButton.interactable = false;
					SwitchHeroButtonDesaturate.SetDesaturation(1);
				}
			}
		}
	}

	/// <summary>
	/// A hero is active when it is the selected AI during auto-play, or otherwise when it is ready
	/// to play a card. An active hero's board sprite replaces the board's, so if both heroes are
	/// active, the later one processed wins. The back-ease overshoots, which is why an unclamped
	/// lerp scales the panel from 0.8 to 1.
	/// </summary>
	void UpdateHero(HeroEntry hero)
	{
		bool active = false;

		if (hero.Combatant)
		{
			if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0)
			{
				active = SelectedAI != null && SelectedAI == hero.AI;
			}
			else
			{
				active = Game.Instance.GameManager.IsCombatantReadyToPlayCard(hero.Combatant, false);
			}

			if (active)
			{
				BoardContainer.sprite = hero.Combatant.Archetype.archetypeBoard;
			}
		}

		hero.Update(active);
		hero.Saturation.SetDesaturation(Mathf.Lerp(1, 0, hero.ActivationAmount));

		float backout_amount = UIPop.BackEaseInOut(hero.ActivationAmount);
		hero.Container.localScale = UIPop.LerpWithoutClamp(Vector3.one * 0.8f, Vector3.one, backout_amount);

		if (hero.ActivationAmount > 0.5f)
		{
			// The sibling order is only changed when the panel is not already last, which keeps
			// the hierarchy from being reordered every frame.
			if (hero.Container.transform.parent.GetChild(hero.Container.transform.parent.childCount - 1) != hero.Container)
			{
				hero.Container.SetAsLastSibling();
			}
		}
	}

	/// <summary>
	/// Only one or two combatants are supported; any other count just logs an error and leaves the
	/// UI uninitialised.
	/// </summary>
	public void Initialise(List<Combatant> combatants)
	{
		if (combatants.Count == 1)
		{
			SinglePlayer = true;

			SingleHeroElemets.SetActive(true);
			TwoHeroElemets.SetActive(false);

			SingleHeroUI.Init(combatants[0]);

			if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0)
			{
				SelectedAI = SingleHeroUI.AI;
				if (SelectedAI != null)
				{
					LoadPrefs(SelectedAI, GetPrefsKey(SelectedAI));
					AutoUseTrait.isOn = SelectedAI.AutoUseTrait;
					AgressionSlider.value = SelectedAI.AggressionModifier;
				}
			}
		}
		else if (combatants.Count == 2)
		{
			SinglePlayer = false;

			SingleHeroElemets.SetActive(false);
			TwoHeroElemets.SetActive(true);

			TwoHeroUI[0].Init(combatants[0]);
			TwoHeroUI[1].Init(combatants[1]);

			if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0)
			{
				SelectedAI = null;
				for (int j = 0; j < TwoHeroUI.Length; ++j)
				{
					if (SelectedAI == null && TwoHeroUI[j].AI != null)
					{
						SelectedAI = TwoHeroUI[j].AI;
					}

					if (TwoHeroUI[j].AI)
					{
						// This builds the same key that GetPrefsKey returns for slot j, so
						// settings are saved and loaded under matching keys.
						string pref = Singleton<DungeonFlow>.Instance.GameMode.ToString() + j.ToString(); 

						LoadPrefs(TwoHeroUI[j].AI, pref);
					}
				}

				if (SelectedAI != null)
				{
					AutoUseTrait.isOn = SelectedAI.AutoUseTrait;
					AgressionSlider.value = SelectedAI.AggressionModifier;
				}
			}
		}
		else
		{
			APPDebug.LogError("Initialising card UI with unsupported number of combatants: " + combatants.Count);
		}
	}

	/// <summary>
	/// Reads the AI's saved auto-use and aggression settings under the given key, where saved.
	/// </summary>
	private void LoadPrefs(CombatantAI ai, string pref)
	{
		if (PlayerPrefs.HasKey("AutoUseTrait" + pref))
		{
			// Any nonzero stored value counts as enabled.
			ai.AutoUseTrait = PlayerPrefs.GetInt("AutoUseTrait" + pref) == 0 ? false : true;
		}
		if (PlayerPrefs.HasKey("AggressionModifier" + pref))
		{
			ai.AggressionModifier = PlayerPrefs.GetFloat("AggressionModifier" + pref);
		}
	}

	/// <summary>
	/// The key is the game mode's text followed by the slot index, so slot 1 appends "1". In
	/// single-hero mode, or when the AI is not found in a slot, the index is 0.
	/// </summary>
	private string GetPrefsKey(CombatantAI ai)
	{
		int index = 0;

		if (!SinglePlayer)
		{
			for (int j = 0; j < TwoHeroUI.Length; ++j)
			{
				if (TwoHeroUI[j].AI == ai)
				{
					index = j;
					break;
				}
			}
		}

		string key = Singleton<DungeonFlow>.Instance.GameMode.ToString() + index.ToString(); 
		return key;
	}

	/// <summary>
	/// Each change is written straight to PlayerPrefs and saved, so the setting persists into the
	/// next Initialise.
	/// </summary>
	public void OnTogggleAutoUseTrait() {
		if (SelectedAI != null)
		{
			SelectedAI.AutoUseTrait = AutoUseTrait.isOn;
			int val = AutoUseTrait.isOn ? 1 : 0;
			PlayerPrefs.SetInt("AutoUseTrait" + GetPrefsKey(SelectedAI), val);
			PlayerPrefs.Save();
		}
	}

	public void OnChangeAgression() {
		if (SelectedAI != null)
		{
			SelectedAI.AggressionModifier = AgressionSlider.value;
			PlayerPrefs.SetFloat("AggressionModifier" + GetPrefsKey(SelectedAI), AgressionSlider.value);
			PlayerPrefs.Save();
		}
	}

	/// <summary>
	/// Toggles SelectedAI between the two slots. If the other slot has no AI, the selection becomes
	/// null and Update then reselects the slot that has one. In manual play, the team order is
	/// cycled only when more than one combatant is ready.
	/// </summary>
	public void SwitchHero()
	{
		if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0)
		{
			if (!SinglePlayer && SelectedAI != null)
			{
				if (SelectedAI == TwoHeroUI[0].AI) {
					SelectedAI = TwoHeroUI[1].AI;
				}
				else if (SelectedAI == TwoHeroUI[1].AI) {
					SelectedAI = TwoHeroUI[0].AI;
				}
				else
				{
					SelectedAI = null;
				}
				if (SelectedAI != null)
				{
				  	AutoUseTrait.isOn = SelectedAI.AutoUseTrait;
				  	AgressionSlider.value = SelectedAI.AggressionModifier;
				}
			}
		}
		else if (Game.Instance.GameManager.GetNumberOfCombatantsReadyToPlayCards(0) > 1 && Singleton<DungeonFlow>.Instance)
		{
			Singleton<DungeonFlow>.Instance.PlayerTeam.CycleActiveMemberOrder();
		}
	}
}
