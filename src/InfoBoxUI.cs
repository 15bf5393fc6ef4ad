/// <summary>
/// Shows one pop-up info box on the main canvas for either a combatant or a card, and keeps it
/// placed on screen while it is open. Each static Show call closes any box already held in
/// Instance, instantiates the prefab, resets it to the first page and runs the matching Init. Init
/// fills the title, the element banner and the rows built by AddItem. Rows are split into an info
/// page and a status-effect page that NextScreen toggles, and the page control is hidden when there
/// are no status effects. Update, LateUpdate, NextScreen and Init all call KeepOnScreen, and Close
/// undoes the combatant highlight, destroys the box and clears Instance.
/// </summary>
public class InfoBoxUI : UnityEngine.MonoBehaviour
{
	public UnityEngine.GameObject boxContainer;
	public UnityEngine.UI.Image titleBanner;
	public TMPro.TextMeshProUGUI title;
	public UnityEngine.UI.Image elementIcon;
	public UnityEngine.UI.LayoutGroup infoItems;
	public UnityEngine.UI.LayoutGroup statusEffectItems;
	public UnityEngine.UI.LayoutGroup healthItems;
	public UnityEngine.GameObject moreInfo;
	public TMPro.TextMeshProUGUI moreInfoText;
	public UnityEngine.GameObject InfoBoxItemPrefab;
	public UnityEngine.GameObject InfoBoxStatusItemPrefab;
	public Card InfoCard;
	public Combatant InfoCombatant;
	public float CardInfoPosY;
	public float CombatantInfoOffsetPosY;
	public bool PositionInfoWithCombatant;

	public static InfoBoxUI Instance { get; set; }

	/// <summary>
	/// Show sets this to false, so the touch that opened the box cannot close it; it becomes true
	/// only once a frame has no touches at all.
	/// </summary>
	private bool HasMouseBeenUp { get; set; }

	/// <summary>
	/// The game is paused while a combatant box is open, but not while a card box is open.
	/// </summary>
	public bool ShouldPauseGame()
	{
		if(InfoCard)
		{
			return false;
		}

		return true;
	}

	public void Close()
	{
		if(InfoCombatant)
		{
			// This undoes the highlight that Init(Combatant) turned on, so it has to run before
			// the box is destroyed.
			Game.Instance.ClearTargetingForCombatant(InfoCombatant);
		}

		UnityEngine.Object.Destroy(gameObject);
		Instance = null;
	}

	public void Update()
	{
		// The canvas group is forced fully opaque on every frame.
		boxContainer.GetComponent<UnityEngine.CanvasGroup>().alpha = 1.0f;
		KeepOnScreen();

		if(UnityEngine.Input.touchCount == 0)
		{
			HasMouseBeenUp = true;
		}

		// A single new touch that leaves the selection on anything other than the box or its page
		// control closes the box, and so does a touch that selects nothing.
		if (UnityEngine.EventSystems.EventSystem.current != null
			&& UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != boxContainer.gameObject && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != moreInfo.gameObject
			&& UnityEngine.Input.touchCount == 1 && HasMouseBeenUp)
		{
			Close();
		}

		// Once the completion screen is shown, the box closes itself.
		if(Game.Instance.completionUI.gameObject.activeInHierarchy)
		{
			Close();
		}
	}

	public void NextScreen()
	{
		// The pages flip only while the page control is visible, which Init allows only when there
		// are status effects; the label shows the page now on display.
		if(moreInfo.activeSelf)
		{
			if(infoItems.gameObject.activeSelf)
			{
				infoItems.gameObject.SetActive(false);
				statusEffectItems.gameObject.SetActive(true);
				moreInfoText.text = "2/2";
			}
			else
			{
				infoItems.gameObject.SetActive(true);
				statusEffectItems.gameObject.SetActive(false);
				moreInfoText.text = "1/2";
			}
		}

		// Automatically rebuild the sizes of all UI. (fixes errors where the size is not set immediately and has to wait until the next frame.)
		UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(boxContainer.transform as UnityEngine.RectTransform);

		// The new page can have a different height, so the layout is rebuilt first and the box is
		// then clamped again using that height.
		KeepOnScreen();
	}

	public void LateUpdate()
	{
		// This runs again after every Update in the frame, so any movement of the target during
		// the frame is still followed.
		KeepOnScreen();
	}

	private void AddItem(UnityEngine.Transform group, UnityEngine.Sprite icon, string str)
	{
		// Every row, whether info, status or health, uses the status-item prefab; a row with no
		// icon or no text hides that child, so the row's layout collapses around what is left.
		UnityEngine.GameObject holder = UnityEngine.Object.Instantiate(InfoBoxStatusItemPrefab);
		if(icon == null)
		{
			// GetComponentInChildren also searches the holder itself, so the first Image found is
			// the one that gets hidden or given the sprite.
			UnityEngine.UI.Image IconImage = holder.GetComponentInChildren<UnityEngine.UI.Image>();
			if(IconImage)
			{
				IconImage.gameObject.SetActive(false);
			}
		}
		else
		{
			UnityEngine.UI.Image IconImage = holder.GetComponentInChildren<UnityEngine.UI.Image>();
			if(IconImage)
			{
				IconImage.sprite = icon;
			}
		}
		if(str == string.Empty)
		{
			TMPro.TextMeshProUGUI textComponent = holder.GetComponentInChildren<TMPro.TextMeshProUGUI>();
			if(textComponent)
			{
				textComponent.gameObject.SetActive(false);
			}
		}
		else
		{
			TMPro.TextMeshProUGUI textComponent = holder.GetComponentInChildren<TMPro.TextMeshProUGUI>();
			if(textComponent)
			{
				textComponent.text = str;
			}
		}

		// The false argument keeps the prefab's local layout values instead of keeping its world
		// position under the new parent.
		holder.transform.SetParent(group, false);
	}


	public static void Show(Combatant c)
	{
		if (Instance)
		{
			Instance.Close();
		}

		// Any box that is already open is closed first, so at most one box is held in Instance.
		UnityEngine.GameObject holder = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.characterInfoUIPrefab);
		if (holder)
		{
			holder.transform.SetParent(Game.Instance.MainCanvas.transform, false);
			InfoBoxUI info_box = holder.GetComponent<InfoBoxUI>();
			if (info_box)
			{
				info_box.HasMouseBeenUp = false;
				// The first page is made visible before Init runs, so the rows and the layout
				// rebuild start from page one.
				info_box.infoItems.gameObject.SetActive(true);
				info_box.statusEffectItems.gameObject.SetActive(false);
				info_box.Init(c);
				// Instance is set only after Init succeeds in finding the component; if the prefab
				// lacks it, Instance stays null.
				Instance = info_box;
			}
		}
	}

	public static void Show(Card c)
	{
		if (Instance)
		{
			Instance.Close();
		}

		UnityEngine.GameObject holder = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.characterInfoUIPrefab);
		if (holder)
		{
			holder.transform.SetParent(Game.Instance.MainCanvas.transform, false);
			InfoBoxUI info_box = holder.GetComponent<InfoBoxUI>();
			if (info_box)
			{
				info_box.HasMouseBeenUp = false;
				info_box.infoItems.gameObject.SetActive(true);
				info_box.statusEffectItems.gameObject.SetActive(false);
				info_box.Init(c);
				Instance = info_box;
			}
		}
	}

	private void Init(Card c)
	{
		InfoCard = c;
		healthItems.gameObject.SetActive(false);

		// Levels are stored from zero, so a card at Level 2 with 5 total levels shows "3/5"; a
		// limit-break card shows only "3" because it has no cap.
		int totalCardLevels = Singleton<CardManager>.Instance.GetTotalLevels(c.CardRarity);
		string text = string.Empty;
		if(c.LimitBreak)
		{
			text = string.Format(StringExtension.Localise("INFO_BOX_LEVEL"),(c.Level + 1));
		}
		else
		{
			text = string.Format(StringExtension.Localise("INFO_BOX_LEVEL"),(c.Level + 1) + "/" + totalCardLevels);
		}

		title.text = string.Format("{0} ({1})", StringExtension.Localise(c.Title), text);

		Card.ECardElement element = c.CardElement;
		if(Card.ECardElement.Neutral == element)
		{
			// A copy of the material is made, so that setting _Desaturation greys only this banner
			// and leaves the shared material as it is.
			titleBanner.material = UnityEngine.Object.Instantiate(Globals.UIDesaturationMaterial);
			titleBanner.material.SetFloat("_Desaturation", 1.0f);
			elementIcon.gameObject.SetActive(false);
		}
		else
		{
			// The sprite table is indexed by the element's enum value, so its order has to match
			// Card.ECardElement.
			titleBanner.sprite = Singleton<CardManager>.Instance.ElementSprites[(int)element].Banner;
			UnityEngine.Sprite icon = Singleton<CardManager>.Instance.ElementSprites[(int)element].ElementIcon;
			elementIcon.sprite = icon;
		}

		System.Collections.Generic.List<Card.InfoItem> output_info_items = new System.Collections.Generic.List<Card.InfoItem>();
		System.Collections.Generic.List<Card.InfoItem> output_status_effects = new System.Collections.Generic.List<Card.InfoItem>();
		if(c.LimitBreak)
		{
			// Limit-break cards take their rows from the owner's limit-break ability, formatted as
			// "Key : Value" with no icon, and they have no status effects, so the page control
			// gets hidden.
			ArchetypeAbilityLimitBreak ability = c.Owner.GetComponentInChildren<ArchetypeAbilityLimitBreak>();
			if(ability)
			{
				System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> detail = ability.GetDescription(ability.Ability.Level, ability.Ability.Level);
				foreach(System.Collections.Generic.KeyValuePair<string, string> item in detail)
				{
					string str = string.Format("{0} : {1}", item.Key, item.Value);
					output_info_items.Add(new Card.InfoItem(null, str));
				}
			}
		}
		else
		{
			c.GetInfoItems(ref output_info_items, ref output_status_effects, false, false);
		}

		foreach(Card.InfoItem item in output_info_items)
		{
			AddItem(infoItems.transform, item.Icon, item.Description);
		}

		if(output_status_effects.Count > 0)
		{
			moreInfoText.text = "1/2";
			// The status page starts with a header row that has no icon, placed before the effects
			// themselves.
			AddItem(statusEffectItems.transform, null, StringExtension.Localise("STATUS_EFFECTS"));
			foreach(Card.InfoItem item in output_status_effects)
			{
				AddItem(statusEffectItems.transform, item.Icon, item.Description);
			}
		}
		else
		{
			moreInfo.SetActive(false);
		}

		// Automatically rebuild the sizes of all UI. (fixes errors where the size is not set immediately and has to wait until the next frame.)
		UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(boxContainer.transform as UnityEngine.RectTransform);

		KeepOnScreen();
	}
	private void KeepOnScreen()
	{
		if(boxContainer)
		{
			if(InfoCombatant)
			{
				if(InfoCombatant.Performer != null)
				{
					UnityEngine.Vector3 uiPos = boxContainer.transform.localPosition;
					// With follow mode on and a position that converts, the top-centre pivot hangs
					// the box CombatantInfoOffsetPosY units below the performer. Otherwise it sits
					// bottom-pivoted at y = -750, and with no performer it is centred.
					if(PositionInfoWithCombatant == true && Game.Instance.WorldPosToUI(InfoCombatant.Performer.transform.position, ref uiPos))
					{
						UnityEngine.RectTransform rect = boxContainer.transform as UnityEngine.RectTransform;
						rect.pivot = new UnityEngine.Vector3(0.5f,1.0f);
						rect.anchoredPosition = uiPos - new UnityEngine.Vector3(0, CombatantInfoOffsetPosY, 0);
					}
					else
					{
						UnityEngine.RectTransform rect = boxContainer.transform as UnityEngine.RectTransform;
						rect.pivot = new UnityEngine.Vector3(0.5f,0.0f);
						rect.anchoredPosition = new UnityEngine.Vector3(0,-750,0);
					}
				}
				else
				{
					UnityEngine.RectTransform rect = boxContainer.transform as UnityEngine.RectTransform;
					rect.pivot = new UnityEngine.Vector3(0.5f,0.5f);
					rect.anchoredPosition = new UnityEngine.Vector3(0,0,0);
				}
			}
			else if(InfoCard)
			{
				if(InfoCard.Owner && InfoCard.Owner.CardUI)
				{
					UnityEngine.RectTransform rect = boxContainer.transform as UnityEngine.RectTransform;
					rect.pivot = new UnityEngine.Vector3(0.5f,0.0f);
					// Only the x of the slot, or of the limit-break banner, is kept; y is then
					// replaced with CardInfoPosY, so the bottom edge of every card box sits at the
					// same height.
					CombatantCardUI.CardSlot slot = InfoCard.Owner.CardUI.FindSlot(InfoCard);
					if(slot != null)
					{
						rect.transform.position = slot.SlotContainer.transform.position;
					}
					else if(InfoCard.LimitBreak)
					{
						rect.transform.position = InfoCard.Owner.CardUI.LimitBreakBanner.transform.position;
					}

					UnityEngine.Vector2 pos = rect.anchoredPosition;
					pos.y = CardInfoPosY;
					rect.anchoredPosition = pos;
				}
				else
				{
					UnityEngine.RectTransform rect = boxContainer.transform as UnityEngine.RectTransform;
					rect.pivot = new UnityEngine.Vector3(0.5f,0.5f);
					rect.anchoredPosition = new UnityEngine.Vector3(0,0,0);
				}
			}

			// The clamp treats localPosition as measured from the canvas centre, with the pivot at
			// top-centre. For example, a 1080-wide canvas and a 400-wide box at x = -400 gives
			// leftX = -600 < -540, so x moves to -340.
			UnityEngine.Canvas parentCanvase = GetComponentInParent<UnityEngine.Canvas>();
			if(parentCanvase)
			{
				UnityEngine.RectTransform parentTransform = parentCanvase.transform as UnityEngine.RectTransform;
				UnityEngine.RectTransform meTransform = boxContainer.transform as UnityEngine.RectTransform;

				float sizeX = meTransform.rect.width;
				float sizeY = meTransform.rect.height;
				UnityEngine.Vector3 worldPos = meTransform.transform.position;
				UnityEngine.Vector3 localPos = meTransform.transform.localPosition;
				float leftX = localPos.x - sizeX / 2;
				float rightX = localPos.x + sizeX / 2;
				float bottomY = localPos.y - sizeY;
				float topY = localPos.y;
				
				if(leftX < -parentTransform.rect.width / 2)
				{
					localPos.x = localPos.x + -parentTransform.rect.width / 2 - leftX;
				}
				else if(rightX > (parentTransform.rect.width / 2))
				{
					localPos.x = localPos.x - (rightX - (parentTransform.rect.width / 2));
				}
				if(topY > (parentTransform.rect.height / 2))
				{
					// With a 1920-tall canvas, a top above 960 is pinned to 960. A 300-tall box at
					// y = -800 has its bottom at -1100, so it is raised to -660.
					localPos.y = parentTransform.rect.height / 2;
				}
				else if(bottomY < -parentTransform.rect.height / 2)
				{
					localPos.y = -parentTransform.rect.height / 2 + sizeY;
				}
				meTransform.transform.localPosition = localPos;
			}
		}
	}

	private void Init(Combatant c)
	{
		InfoCombatant = c;
		if(InfoCombatant)
		{
			// The highlight switched on here is cleared by Close.
			Game.Instance.ShowTargetingForCombatant(InfoCombatant, true, null);
		}
		string text = string.Empty;
		NPCLevel level_info = c.GetComponent<NPCLevel>();
		// The NPC level component takes precedence over the archetype level; if neither exists,
		// the title has no level in parentheses.
		if(level_info)
		{
			text = string.Format(StringExtension.Localise("INFO_BOX_LEVEL"), (level_info.Level + 1));
		}
		else if(c.Archetype)
		{
			text = string.Format(StringExtension.Localise("INFO_BOX_LEVEL"), (c.Archetype.Level + 1));
		}

		if(text == string.Empty)
		{
			title.text = StringExtension.Localise(c.Title);

		}
		else
		{
			title.text = string.Format("{0} ({1})", StringExtension.Localise(c.Title), text);
		}

		Card.ECardElement element = Card.ECardElement.Neutral;
		// Only the first listed element colours the banner; a combatant with no elements is shown
		// as Neutral.
		if(c.Elements.Count > 0)
		{
			element = c.Elements[0];
		}

		if(Card.ECardElement.Neutral == element)
		{
			titleBanner.material = UnityEngine.Object.Instantiate(Globals.UIDesaturationMaterial);
			titleBanner.material.SetFloat("_Desaturation", 1.0f);
			elementIcon.gameObject.SetActive(false);
		}
		else
		{
			titleBanner.sprite = Singleton<CardManager>.Instance.ElementSprites[(int)element].Banner;
			UnityEngine.Sprite icon = Singleton<CardManager>.Instance.ElementSprites[(int)element].ElementIcon;
			elementIcon.sprite = icon;
		}

		if(c.CardInPlay)
		{
			AddItem(infoItems.transform, null, StringExtension.Localise(c.CardInPlay.Title) + ":");
			// list details
			System.Collections.Generic.List<Card.InfoItem> output_info_items = new System.Collections.Generic.List<Card.InfoItem>();
			System.Collections.Generic.List<Card.InfoItem> temp = new System.Collections.Generic.List<Card.InfoItem>();
			// Only the info rows of the card in play are shown; the status-effect list it fills is
			// thrown away, and the status page uses the combatant's own effects.
			c.CardInPlay.GetInfoItems(ref output_info_items , ref temp, true, false);
			foreach(Card.InfoItem item in output_info_items)
			{
				AddItem(infoItems.transform, item.Icon, item.Description);
			}
		}
		else
		{
			// list details
			AddItem(infoItems.transform, null, StringExtension.Localise("HUD_THINKING") + "...");
		}

		// list status info
		System.Collections.Generic.List<Card.InfoItem> status_effects = new System.Collections.Generic.List<Card.InfoItem>();
		// The combatant's status effects fill the second page; with none, the page control is
		// hidden and the box stays on the info page.
		c.GetStatusEffects(ref status_effects);
		if(status_effects.Count > 0)
		{
			AddItem(statusEffectItems.transform, null, StringExtension.Localise("STATUS_EFFECTS"));
			foreach(Card.InfoItem item in status_effects)
			{
				AddItem(statusEffectItems.transform, item.Icon, item.Description);
			}
		}
		else
		{
			moreInfo.SetActive(false);
		}

		HealthComponent health = c.GetComponent<HealthComponent>();
		if(health)
		{
			// The health row uses the heal icon and the localised HP format, filled with the
			// current and max values.
			string healthText = string.Format(StringExtension.Localise("INFO_BOX_HP"), health.CurrentHealth, health.MaxHealth);
			AddItem(healthItems.transform, Singleton<CardManager>.Instance.GetCardTypeIcon(Card.ECardTypeIcon.Heal), healthText);
		}

		System.Collections.Generic.List<Shield> shields = c.GetActiveEffectsOfType<Shield>(false);
		foreach(Shield shield in shields)
		{
			int level = 0;
			if(shield.Ability)
			{
				level = shield.Ability.Level;
			}
			else if(shield.Card)
			{
				level = shield.Card.Level;
			}

			// Each active shield adds its own defend-icon row showing its remaining and total
			// health, under the health row.
			string healthText = string.Format("{0}/{1}", shield.CurrentHealth, shield.TotalHealth);
			AddItem(healthItems.transform, Singleton<CardManager>.Instance.GetCardTypeIcon(Card.ECardTypeIcon.Defend), healthText);
		}

	}
}
