/*
 * Runs the tavern screen through a StateMachine with the states Inactive, HireScreen and
 * UpgradeScreen. The Open methods pick a hero, possibly forced by an onboarding step that
 * implements IOverrideTavernHeroes. SelectArchetype then chooses UpgradeScreen for owned heroes
 * and HireScreen otherwise. On a state change from Inactive, the hero list is rebuilt; on every
 * entry, the detail panel (train or hire dialog plus ability tiles) is rebuilt for the selected
 * Archetype. Refresh pushes data changes into the existing items, including once when the gold
 * conversion window closes.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

public class TavernUI : Singleton<TavernUI>
{
	public GameObject abilityElementPrefab;
	public GameObject ui;
	public GameObject archetypesPanel;
	public Transform archetypesList;
	public LayoutGroup content;
	public GameObject archetypeItemPrefab;
	public GameObject trainHeroPrefab;
	public GameObject hireHeroPrefab;
	public GameObject heroBoard;
	public TextMeshProUGUI title;
	public TextMeshProUGUI statusText;
	public Button backButton;
	public Button dimmerButton;
	
	/// <summary>
	/// Assigned in Awake so the activation predicates registered in Start can use it.
	/// </summary>
	public StateMachine SM;
	
	/// <summary>
	/// True lists owned heroes (with unowned ones greyed out after them); false lists heroes
	/// available to hire.
	/// </summary>
	public bool ShowParty { get; set; }
	
	private Archetype Archetype { get; set; }
	
	private ActivationController activation = new ActivationController();
	
	/// <summary>
	/// Holds last frame's value so Update can detect the frame the window closes.
	/// </summary>
	private bool goldConversionWasOpen = false;
	
	protected override void Awake()
	{
		base.Awake();
		
		SM = GetComponent<StateMachine>();
	}
	
	protected override bool Persistent {
		get {
			return false;
		}
	}
	
	private void Start()
	{
		// The detail content is active only on the hire and upgrade screens.
		activation.Add(content.gameObject, () => SM.CurrentState == "HireScreen" || SM.CurrentState == "UpgradeScreen");
		
		activation.Add(ui, () => {
			// The whole UI also hides while the card opening UI is active.
			return SM.CurrentState != "Inactive" && !CardOpeningUI.IsActive();
		}, true);
	}
	
	private void Update()
	{
		activation.Update();
		
		bool goldConversionIsOpen = Singleton<GoldConversion>.Instance.IsOpen();
		
		// Refresh runs once on the closing frame, not every frame.
		if (goldConversionWasOpen && !goldConversionIsOpen)
		{
			Refresh();
		}
		
		goldConversionWasOpen = goldConversionIsOpen;
	}

	/// <summary>
	/// Refreshes only the hero list, whereas Refresh also updates the detail content.
	/// </summary>
	public void RefreshHeroes()
	{
		foreach (Transform row in archetypesList.transform)
		{
			HeroCollectionItem archetypeItem = row.GetComponentInChildren<HeroCollectionItem>();
			if (archetypeItem)
			{
				archetypeItem.Refresh();
			}
		}
	}
	
	public void Refresh()
	{
		foreach (Transform row in archetypesList.transform)
		{
			HeroCollectionItem archetypeItem = row.GetComponentInChildren<HeroCollectionItem>();
			if (archetypeItem)
			{
				archetypeItem.Refresh();
			}
		}
		
		foreach (Transform child in content.transform)
		{
			TrainArchetypeDialog archetypeHire = child.GetComponentInChildren<TrainArchetypeDialog>();
			if (archetypeHire)
			{
				archetypeHire.Refresh();
			}
			
			AbilityUIElement tile = child.GetComponentInChildren<AbilityUIElement>();
			if (tile)
			{
				tile.Refresh();
			}
		}
	}
	
	public void SelectArchetype(Archetype a)
	{
		// An owned hero is matched by Id so that the upgrade screen uses the player's instance and
		// levels; otherwise the catalogue archetype goes to the hire screen.
		Archetype selectedArchetype = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == a.Id);
		if (selectedArchetype)
		{
			Archetype = selectedArchetype;
			SM.SendEvent("UpgradeScreen");
		}
		else
		{
			Archetype = a;
			SM.SendEvent("HireScreen");
		}
	}
	
	public void OpenUpgradeScreen()
	{
		// A null argument falls back to the player's first hero, so the player must own at least
		// one.
		OpenUpgradeScreen(null);
	}

	public void OpenUpgradeScreen(Archetype a)
	{
		ShowParty = true;
		
		// An active onboarding step may force a hero, which is used only if its Id exists in the
		// ArchetypeManager catalogue; otherwise normal selection follows.
		var tOverride = Singleton<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IOverrideTavernHeroes)) as Onboarding.IOverrideTavernHeroes;
		if (tOverride != null && tOverride.RestrictTavernHeroes(false))
		{
			Archetype forcedArchetype = tOverride.GetAllowedArchetype(false);
			if (forcedArchetype)
			{
				Archetype m = Singleton<ArchetypeManager>.Instance.archetypes.Find(x => x.Id == forcedArchetype.Id);
				if (m)
				{
					SelectArchetype(forcedArchetype);
					return;
				}
			}
		}

		SelectArchetype(a == null ? Singleton<Session>.Instance.Player.Archetypes[0] : a);
	}
	
	public void OpenHireScreen(Archetype a = null)
	{
		ShowParty = false;
		
		var tOverride = Singleton<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IOverrideTavernHeroes)) as Onboarding.IOverrideTavernHeroes;
		// Unlike the upgrade path, a restricted hire screen without a valid forced hero shows the
		// tavern as empty.
		if (tOverride != null && tOverride.RestrictTavernHeroes(true))
		{
			Archetype forcedArchetype = tOverride.GetAllowedArchetype(true);
			if (forcedArchetype)
			{
				Archetype m = Singleton<ArchetypeManager>.Instance.archetypes.Find(x => x.Id == forcedArchetype.Id);
				if (m)
				{
					SelectArchetype(forcedArchetype);
					return;
				}
			}

			Archetype = null;
			SM.SendEvent("HireScreen");
		}
		else
		{	
			// With no argument, the first available archetype the player does not own is picked;
			// if none exists, the state does not change.
			Archetype s = a == null ? (Singleton<ArchetypeManager>.Instance.GetAvailableArchetypes().Find(x => (Singleton<Session>.Instance.Player.Archetypes.Find(y => x.Id == y.Id) == null))) : a;
			if (s != null){
				SelectArchetype(s);
			}
		}

	}
	
	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		activation.Update();
		
		if (change.To == "UpgradeScreen" || change.To == "HireScreen") {
		
			// The hero list is rebuilt only when coming from Inactive; switching between hire and
			// upgrade keeps it.
			if (change.From == "Inactive")
			{
				if (change.To == "UpgradeScreen")
				{
					Analytics.OnNavAction("heroes", "main_area", "enter");
				}
				else if (change.To == "HireScreen")
				{
					Analytics.OnNavAction("hero_tavern", "main_area", "enter");
				}
				
				// Destroy takes effect at the end of the frame, so the old children are removed
				// after this handler finishes.
				foreach (Transform child in content.transform) {
					Destroy(child.gameObject);
				}
				
				foreach (Transform child in archetypesList.transform) {
					Destroy(child.gameObject);
				}
				
				var tOverride = Singleton<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IOverrideTavernHeroes)) as Onboarding.IOverrideTavernHeroes;
				// A restricted hire screen with nothing forced shows the empty-tavern message and
				// skips both the list and the detail panel.
				if (change.To == "HireScreen" && tOverride != null && tOverride.RestrictTavernHeroes(true) && Archetype == null)
				{
					statusText.gameObject.SetActive(true);
					statusText.text = "TAVERN_EMPTY".Localise();
					heroBoard.SetActive(false);
					content.gameObject.SetActive(false);
					return;
				}
				
				List<Archetype> availableArchetypes = new List<Archetype>();
				// In party mode, owned heroes get items and unowned ones are kept for a second
				// pass; in hire mode, unowned available heroes get items built from the catalogue
				// entry.
				foreach (Archetype a in Singleton<ArchetypeManager>.Instance.archetypes) {
					Archetype archetype = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == a.Id);
					
					bool show = false;
					if (ShowParty)
					{
						archetype = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == a.Id);
						show = archetype != null;
						
						title.text = "FE_HEROES".Localise();
						
						if (!show)
						{
							availableArchetypes.Add(a);
						}
					}
					else
					{
						archetype = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == a.Id);
						show = archetype == null && Singleton<ArchetypeManager>.Instance.IsArchetypeAvailable(a.Id);
						
						archetype = a;
						
						title.text = "TAVERN_TITLE".Localise();
					}
					
					if (show)
					{
						GameObject archetypeItem = Instantiate(archetypeItemPrefab);
						
						HeroCollectionItem item = archetypeItem.GetComponent<HeroCollectionItem>();
						// The closure captures this iteration's archetype. The badge shows when
						// any ability is still locked (Level -1) with its unlock level reached and
						// enough material, or is below its cap with enough material for the next
						// upgrade.
						item.alertActivator = () => {
							bool result = false;
							foreach (var ability in archetype.Abilities)
							{
								if (ability.Level == -1
									&& ability.unlockLevel <= ability.Archetype.Level
									&& Singleton<Session>.Instance.Player.GetCraftingMaterial(ability.craftingMaterial) >= ability.unlockMaterialCost)
									result = true;
								else if (ability.Level < ability.LevelCap
									&& Singleton<Session>.Instance.Player.GetCraftingMaterial(ability.craftingMaterial) >= ability.GetUpgradeMaterialCost())
									result = true;
							}
							return result;
						};
						item.Archetype = archetype;
						archetypeItem.transform.SetParent(archetypesList.transform, false);
						Button button = archetypeItem.GetComponentInChildren<Button>();
						if (button)
						{
							Archetype copy_a = a;
							// Tapping re-enters SelectArchetype with the catalogue entry, which
							// resolves the owned instance again.
							button.onClick.AddListener(() => {
								SelectArchetype(copy_a);
							});
						}
						
						if (!ShowParty)
						{
							item.levelGroup.SetActive(false);
						}
					}
				}
				
				// Unowned heroes that can still be hired are appended greyed out with their level
				// hidden, and tapping one shows a message instead of selecting it.
				if (ShowParty)
				{
					foreach (Archetype a in availableArchetypes)
					{
						if (!Singleton<ArchetypeManager>.Instance.IsArchetypeAvailable(a.Id))
						{
							continue;
						}
						
						GameObject archetypeItem = Instantiate(archetypeItemPrefab);
						
						HeroCollectionItem item = archetypeItem.GetComponent<HeroCollectionItem>();
						item.Archetype = a;
						archetypeItem.transform.SetParent(archetypesList.transform, false);
						archetypeItem.GetComponent<UIDesaturate>().SetDesaturation(1);
						item.levelGroup.SetActive(false);
						
						Button button = archetypeItem.GetComponentInChildren<Button>();
						if (button)
						{
							Archetype copy = a;
							button.onClick.AddListener(() => {
								Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("TAVERN_HERO_NOT_IN_PARTY".Localise(), copy.archetypeName.Localise()), true, new List<MessageBox.ButtonData> {
									new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
								});
							});
						}
					}
				}

				// When onboarding restricts the screen being entered, the hero board is hidden.
				bool showScreens = true;
				if (tOverride != null)
				{
					if (change.To == "HireScreen" && tOverride.RestrictTavernHeroes(true))
					{
						showScreens = false;
					}
					else if (change.To == "UpgradeScreen" && tOverride.RestrictTavernHeroes(false))
					{
						showScreens = false;
					}
				}
				
				if (!showScreens)
				{
					statusText.gameObject.SetActive(false);
					heroBoard.SetActive(false);
				}
				else
				{
					heroBoard.SetActive(true);
					content.gameObject.SetActive(true);
					statusText.gameObject.SetActive(false);
				}
			}
		
			// The detail panel is rebuilt on every entry, including a direct switch between hire
			// and upgrade.
			foreach (Transform child in content.transform)
			{
				Destroy(child.gameObject);
			}
			
			// Reached when nothing could be selected for hire, such as when every available hero
			// is already owned.
			if (change.To == "HireScreen" && Archetype == null)
			{
				statusText.gameObject.SetActive(true);
				statusText.text = "TAVERN_EMPTY".Localise();
				heroBoard.SetActive(false);
				content.gameObject.SetActive(false);
				return;
			}
			
			GameObject heroScreen = null;
			
			if (change.To == "HireScreen")
			{
				heroScreen = Instantiate(hireHeroPrefab);
				
				// The requirement is indexed by the number of owned heroes. For example, owning 2
				// heroes with requirements [0, 3, 5] needs fame level 5, so at fame 4 the dialog
				// is greyed. A list no longer than the owned count imposes nothing.
				if (Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count > Singleton<Session>.Instance.Player.Archetypes.Count && Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count] > Singleton<Session>.Instance.Player.FameLevel)
				{
					foreach (UIDesaturate element in heroScreen.GetComponentsInChildren<UIDesaturate>()) element.SetDesaturation(1f);

				}
			}
			else
			{
				heroScreen = Instantiate(trainHeroPrefab);
			}
			
			heroScreen.transform.SetParent(content.transform, false);
			
			bool hire = change.To == "HireScreen";
			
			heroScreen.GetComponent<TrainArchetypeDialog>().SetArchetype(Archetype, hire);
			
			// The hire screen reads the lowercase abilities member and the upgrade screen reads
			// the Abilities property.
			List<ArchetypeAbility> abilities = hire ? Archetype.abilities : Archetype.Abilities;
			
			foreach (ArchetypeAbility a in abilities) {
				
				GameObject ability = Instantiate(abilityElementPrefab);
				
				AbilityUIElement tile = ability.GetComponent<AbilityUIElement>();
				tile.NoUpgrade = hire;
				tile.Ability = a;
				// Tiles are tinted with the colour of the hero's first element, which requires at
				// least one element.
				tile.BG.color = Singleton<CardManager>.Instance.ElementSprites[(int)Archetype.elements[0]].dungeonInfoColor;
				
				var desat = tile.BG.GetComponent<UIDesaturate>();
				// The tinted colour is passed as the default for this tile's desaturation
				// component.
				desat.SetDefaultColor(tile.BG, tile.BG.color);
				
				// The same fame check greys each ability tile, but only on the hire list.
				if (!ShowParty && Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count > Singleton<Session>.Instance.Player.Archetypes.Count && Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count] > Singleton<Session>.Instance.Player.FameLevel)
				{
					foreach (UIDesaturate element in ability.GetComponentsInChildren<UIDesaturate>()) element.SetDesaturation(1);
				}
				
				ability.transform.SetParent(content.transform, false);
				
			}
			
			
			// Tells onboarding which screen opened, so its steps can react.
			if (change.To == "UpgradeScreen")
			{
				Onboarding.OnboardingManager.Instance.SendEvent("OpenPartyScreen");
			}
			else if (change.To == "HireScreen")
			{
				Onboarding.OnboardingManager.Instance.SendEvent("OpenHeroHireScreen");
			}
		}

		// Leaving the hire screen for Inactive hands control back to the world map.
		if (change.From == "HireScreen" && change.To == "Inactive")
		{
			WorldMap.Instance.OnTavernTapped();
		}
	}
}
