/*
 * Runs one fighter in a card battle. It builds a draw pile from card prefabs, taken from the
 * inspector, a loaded config or an onboarding override. It deals and refills a hand of child card
 * objects, puts one card in play per turn and returns played prefabs to the pile. Start calls
 * ResetCards, which builds and shuffles the pile, creates weapons, sizes and deals the hand, then
 * adds the limit break card. UseCard then sets CardInPlay and the NotchCharge target,
 * WaitForCardToFinish moves the card to a waiting list, and Update polls until the Game object can
 * be told this combatant is ready. Effects parented under the object are routed through
 * OnEffectAdded and OnEffectRemoved, which keep the shield, freeze, max health, weakness and
 * charge state current for the other methods.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;
using Onboarding;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public class Combatant : EffectTarget, IConfigResource
{
	#region Inspector Fields
	public string Title;

	public Sprite TimeLineSprite;

	/// <summary>
	/// Source list that ResetCards copies into the draw pile unless an onboarding step supplies a
	/// deck. LoadConfig rebuilds it from ids, and entries can be null, which CreateWeapons skips
	/// and CreateAndSetUpCard logs.
	/// </summary>
	public List<GameObject> CardPrefabs;
	/// <summary>
	/// Used as the limit break card only when no ArchetypeAbilityLimitBreak child exists and
	/// Faction is 1. Its mere presence still takes one slot off the hand in ComputeHandSize.
	/// </summary>
	public GameObject LimitBreakCardPrefab;

	public Performer Performer;
	
	public OnDemandGameObject performerParent;
	
	/// <summary>
	/// Working draw pile of prefabs. Drawing removes an entry and discarding adds the prefab back.
	/// It is null until ResetCards first builds it, so the hand and weapon methods must run after
	/// Start.
	/// </summary>
	private List<GameObject> _Deck;

	[HideInInspector]
    public Card LimitBreakCard;

    [HideInInspector]
    public ArchetypeAbility CrescendoAbility;

	[HideInInspector]
	public CombatantAttackUp CrescendoBuff;

	public List<Card.ECardElement> Elements;

	/// <summary>
	/// Card currently being cast, set by UseCard. WaitForCardToFinish and ReturnInPlayCardToHand
	/// clear it. While it is null, Update shows the thinking text and GetChargeNotches reports zero
	/// unless frozen.
	/// </summary>
	public Card CardInPlay;
	/// <summary>
	/// Cards that have left CardInPlay but still exist. Update drops entries once Unity reports
	/// them destroyed, and GetActiveLimitBreak scans the rest.
	/// </summary>
	private List<Card> CardsWaitingToFinish;

	private CombatantUI ui;
	public CombatantCardUI CardUI;

	public Shield CurrentShield;

	/// <summary>
	/// Upper bound on hand size before ComputeHandSize caps it by pile size and reserves a limit
	/// break slot.
	/// </summary>
	public int CardsInHand = 5;

    /// <summary>
    /// Archetype level captured at the start of ResetCards. It sets the limit break card level when
    /// no limit break ability child exists, and it feeds that card's Charge components.
    /// </summary>
    private int InitialArchetypeLevel;

	[HideInInspector]
	public NotchCharge NotchCharge;

	[HideInInspector]
	public NotchCharge FrozenCharge;

	public int turn;

	/// <summary>
	/// Staging set rebuilt by OnEffectAdded and OnEffectRemoved. The next Update swaps it into
	/// AppliedElementalWeaknesses and then nulls it.
	/// </summary>
	private HashSet<Card.ECardElement> NewAppliedElementalWeaknesses;

    #endregion

    #region Properties

	/// <summary>
	/// OnEffectAdded adds a new weakness's elements here at once. The next Update then replaces the
	/// whole set with the full rebuild from every active DefenseDown.
	/// </summary>
	public HashSet<Card.ECardElement> AppliedElementalWeaknesses = new HashSet<Card.ECardElement>();

	/// <summary>
	/// Maps each own element to the element that beats it and skips results that come back Neutral.
	/// Elements {Fire, Air} give {Water, Earth}, and a duplicated element gives a duplicated entry.
	/// </summary>
	public List<Card.ECardElement> WeakAgainstElements
    {
		get
        {
			List<Card.ECardElement> weakAgainstElements = new List<Card.ECardElement>();
			foreach (Card.ECardElement element in Elements)
            {
				Card.ECardElement other_element = GetElementWhichBeats(element);

				if (other_element != Card.ECardElement.Neutral)
                {
					weakAgainstElements.Add(other_element);
                }
            }
			return weakAgainstElements;
        }
    }

	public bool RefreshCardValues
	{
		get; set;
	}
	/// <summary>
	/// Walks the cycle Water, Fire, Earth, Air, Spirit and back to Water, returning the next
	/// element in it. Any other value, Neutral included, gives Neutral.
	/// </summary>
	public static Card.ECardElement GetElementBeatenBy(Card.ECardElement el)
    {
		switch (el)
		{
			case Card.ECardElement.Water:	return Card.ECardElement.Fire;
			case Card.ECardElement.Fire:	return Card.ECardElement.Earth;
			case Card.ECardElement.Earth:	return Card.ECardElement.Air;
			case Card.ECardElement.Air:		return Card.ECardElement.Spirit;
			case Card.ECardElement.Spirit:	return Card.ECardElement.Water;
		}
		return Card.ECardElement.Neutral;
    }
	/// <summary>
	/// Inverse of GetElementBeatenBy: GetElementWhichBeats(Fire) is Water, just as
	/// GetElementBeatenBy(Water) is Fire. Unmapped input gives Neutral.
	/// </summary>
	public static Card.ECardElement GetElementWhichBeats(Card.ECardElement el)
    {
		switch (el)
		{
			case Card.ECardElement.Fire:		return Card.ECardElement.Water;
			case Card.ECardElement.Earth:		return Card.ECardElement.Fire;
			case Card.ECardElement.Air:			return Card.ECardElement.Earth;
			case Card.ECardElement.Spirit:		return Card.ECardElement.Air;
			case Card.ECardElement.Water:		return Card.ECardElement.Spirit;
		}
		return Card.ECardElement.Neutral;
	}

	/// <summary>
	/// Replaces o with a new CombatantConfig that stores card ids rather than prefab references.
	/// Null prefab slots are dropped, so the id list can be shorter than CardPrefabs. A missing
	/// limit break prefab is written as an empty string, which LoadConfig reads as none.
	/// </summary>
	public void GetConfig(ref ConfigBase o)
	{
		o = new CombatantConfig();
		CombatantConfig combatant_config = o as CombatantConfig;

		var non_null_cards = CardPrefabs.FindAll(x => x != null);
		// Each non-null prefab is expected to carry a Card component, because its Id is read
		// directly.
		non_null_cards.ForEach(x => combatant_config.cardPrefabs.Add(x.GetComponent<Card>().Id));

		combatant_config.cardsInHand = CardsInHand;

		if (LimitBreakCardPrefab == null)
		{
			combatant_config.limitBreakCardPrefab = string.Empty;
		}
		else
		{
			combatant_config.limitBreakCardPrefab = LimitBreakCardPrefab.GetComponent<Card>().Id;
		}

		// The list reference is stored, not a copy, so later edits to Elements show in this config
		// object.
		combatant_config.elements = Elements;
	}

	/// <summary>
	/// Reverse of GetConfig. Ids resolve through ConfigResourceManager in their stored order, and
	/// ids that fail are logged and left out. An empty or unresolved limit break id leaves
	/// LimitBreakCardPrefab at its previous value.
	/// </summary>
	public void LoadConfig(object o)
	{
		CombatantConfig combatant_config = o as CombatantConfig;

		CardPrefabs.Clear();

		foreach (string cardPrefabId in combatant_config.cardPrefabs)
		{
			Card cardResource = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(cardPrefabId);
			GameObject cardGameObject = cardResource != null ? cardResource.gameObject : null;

			if (cardGameObject != null)
			{
				CardPrefabs.Add(cardGameObject);
			}
			else
			{
				APPDebug.LogError(APPDebug.Category.Default, "Cannot find card with ID " + cardPrefabId);
			}
		}

		CardsInHand = combatant_config.cardsInHand;

		// Copied into a new list, so changing Elements later does not touch the config's list.
		Elements = new List<Card.ECardElement>(combatant_config.elements);

		if (combatant_config.limitBreakCardPrefab != string.Empty)
		{
			Card limitBreakCard = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(combatant_config.limitBreakCardPrefab);
			GameObject limitBreakCardPrefab = limitBreakCard != null ? limitBreakCard.gameObject : null;

			if (limitBreakCardPrefab != null)
			{
				LimitBreakCardPrefab = limitBreakCardPrefab;
			}
			else
			{
				APPDebug.LogError(APPDebug.Category.Default, "Cannot find card with ID " + combatant_config.limitBreakCardPrefab);
			}
		}
	}

	[SerializeField]
	private ConfigId configId;

	public string Id
	{
		// Null until a ConfigId has been created by ResetId.
		get { return configId == null ? null : configId.Value; }
	}

	public void ResetId()
	{
		// Each call makes a new ConfigId and resets its value, so the previous id is discarded.
		configId = new ConfigId();
		configId.ResetValue();
	}

	/// <summary>
	/// Unity calls Reset in the editor when the component is added or reset, which gives every new
	/// Combatant its own id.
	/// </summary>
	void Reset()
	{
		ResetId();
	}

	public bool PerformingCardAction
	{
		get
		{
			// True only while a card is in play and that card's state is PerformingAction.
			if (CardInPlay && CardInPlay.CurrentState == Card.ECardState.PerformingAction)
				return true;
			return false;
		}
	}

	public Combatant TargetCombatant { get; set; }

	// Friend/Foe
	public int Faction { get; set; }

	public CombatantUI UI
	{
		get
		{
			return ui;
		}

		// The setter links the UI back to this combatant, so the assigned value must not be null.
		set
		{
			ui = value;
			ui.Combatant = this;
		}
	}

	private InfoItemSimple PlayerTurnInfo;

	private Archetype _Archetype;
	public Archetype Archetype
	{
		get { return _Archetype; }
		// Setting a non-null archetype spawns performer objects for its abilities as children, and
		// each assignment spawns another set. Under the ActionDebugger only limit break abilities
		// get a performer. Otherwise guild war and crescendo buffs are cloned, parented here and
		// added to the ability list before every ability with a performer prefab is instantiated.
		set
		{
			_Archetype = value;

			if (_Archetype)
			{
                if (ActionDebugger.IsActive())
                {
					foreach (var ability in _Archetype.abilities)
                    {
						if (ability.performerPrefab)
						{
							var limitBreakPrefab = ability.performerPrefab as ArchetypeAbilityLimitBreak;
							if (limitBreakPrefab)
							{
								GameObject performer = Instantiate(ability.performerPrefab.gameObject);
								var abilityPerformer = performer.GetComponent<ArchetypeAbilityPerformer>();
								if (abilityPerformer)
								{
									abilityPerformer.Ability = ability;
								}
								performer.transform.parent = transform;
							}
						}
					}
				}
				else
				{
					// Guild and crescendo buffs are appended to this list so the performer loop
					// below gives them performers too.
					List<ArchetypeAbility> archetype_abilities = _Archetype.Abilities;

					// Apply guild war status buffs
					if (Singleton<GuildWarController>.Instance.IsValidGameMode(Singleton<DungeonFlow>.Instance.GameMode))
					{
						List<ArchetypeAbility> guildBuffs = Singleton<GuildWarController>.Instance.GetActiveEventStaticBuffs();
						foreach (ArchetypeAbility buff in guildBuffs)
						{
							GameObject buffObject = Instantiate(buff.gameObject);
							buffObject.transform.SetParent(transform, false);
							ArchetypeAbility archetypeAbility = buffObject.GetComponent<ArchetypeAbility>();
							archetype_abilities.Add(archetypeAbility);

							// Element buff of the current guild war event, or 0 when no event
							// applies.
							int passive_buff = Singleton<GuildWarController>.Instance.GetRelevantEvent() != null ? Singleton<GuildWarController>.Instance.GetRelevantEvent().elementBuff : 0;
							LevelUpData levelUpData = Singleton<Globals>.Instance.GetLevelUpData("PassiveBuff");

							// calculate the number of increments needed to get passive buff
							if (levelUpData != null)
							{
								// Level is the buff divided by the per-level step b minus a,
								// truncated to an int. A buff of 30 with a of 10 and b of 20 gives
								// level 3.
								archetypeAbility.Level = (int)(passive_buff / (levelUpData.b - levelUpData.a));
							}
							else
							{
								archetypeAbility.Level = 2;
							}
						}
					}

					// Apply battle crescendo status buffs
					if (Singleton<BattleCrescendoManager>.Instance.IsValidGameMode(Singleton<DungeonFlow>.Instance.GameMode))
					{
						GameObject crescendoBuff = Instantiate(Singleton<BattleCrescendoManager>.Instance.CrescendoBuff.gameObject);
						crescendoBuff.transform.SetParent(transform, false);
						ArchetypeAbility archetypeAbility = crescendoBuff.GetComponent<ArchetypeAbility>();
						archetype_abilities.Add(archetypeAbility);
						CrescendoAbility = archetypeAbility;
						// The crescendo buff starts at level 0.
						archetypeAbility.Level = 0;
					}

					foreach (ArchetypeAbility ability in archetype_abilities)
					{
						if (ability.performerPrefab)
						{
							GameObject performer = Instantiate(ability.performerPrefab.gameObject);
							var abilityPerformer = performer.GetComponent<ArchetypeAbilityPerformer>();
							if (abilityPerformer)
							{
								abilityPerformer.Ability = ability;
							}

							performer.transform.parent = transform;

							var passiveAbility = performer.GetComponent<ArchetypeAbilityPassiveBuff>();

							// Passive buff performers get this combatant set as their Combatant.
							// Their effects then receive a cleanup component chosen by
							// applyEachRound.
							if (passiveAbility)
							{
								passiveAbility.Combatant = this;

								if (passiveAbility.applyEachRound)
								{
									// For per-round buffs, each child Charge object gets a
									// DestroyOnCharge component.
									var charges = passiveAbility.GetComponentsInChildren<Charge>();

									foreach(var charge in charges)
                                    {
										charge.gameObject.AddComponent<DestroyOnCharge>();
									}
								}
								else
								{
									var effects = passiveAbility.GetComponentsInChildren<CardEffectBase>();

									foreach(var effect in effects)
									{
										// For buffs that are not per-round, each effect gets a
										// DestroyOnGODestroyed whose Target is this combatant's
										// GameObject.
										var destroyEffect = effect.gameObject.AddComponent<DestroyOnGODestroyed>();
										destroyEffect.Target = this.gameObject;
									}
								}
							}

							var playAbility = performer.GetComponent<ArchetypeAbilityPlayCard>();

							if (playAbility && playAbility.Card)
							{
								// Cards carried by play-card abilities are owned by this
								// combatant, as cards dealt from the pile are.
								playAbility.Card.Owner = this;
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Does nothing when no ConfigPatchManager instance exists.
	/// </summary>
	public void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CombatantConfig>(this, false);
		}
	}

	/// <summary>
	/// Config patches are applied before Start runs ResetCards. The waiting list and NotchCharge
	/// are created here, and UseCard, Update and the TurnSpeedModifier branch of OnEffectAdded all
	/// depend on them. Any TimeCharge on the same object is removed.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();

		ApplyConfigPatches();

		CardsWaitingToFinish = new List<Card>();
		NotchCharge = gameObject.AddComponent<NotchCharge>();

        NotchCharge.ChargeCounter.EndValue = 1; //Only ever 1 notch on start

		TimeCharge tcharge = GetComponent<TimeCharge>();
		if(tcharge)
		{
			Destroy(tcharge);
		}
	}

	void Start()
	{
		ResetCards();
	}

	/// <summary>
	/// Tells the card in play that its owner is gone, destroys the UI object, fades any persistent
	/// targeting line, unloads the performer and asks the card UI to destroy its cards.
	/// performerParent must be assigned.
	/// </summary>
	void OnDestroy()
	{
		if (CardInPlay)
			CardInPlay.OnOwnerDestroyed();

		if (ui)
			Destroy(ui.gameObject);

		ClearTargeting();

        performerParent.Unload(true);

        if (CardUI)
        {
            CardUI.DestroyCards();
        }
    }

    /// <summary>
    /// Builds one child GameObject holding a CombatantTargeting and a permanent DefenseDown that
    /// scales received damage for the listed elements. An empty list adds nothing. Each ResetCards
    /// call adds another such object.
    /// </summary>
    void AddWeaknesses(List<Card.ECardElement> elements)
    {
		if (elements.Count == 0)
        {
			return;
        }
		
		GameObject reaper = new GameObject();
		reaper.AddComponent<CombatantTargeting>();
		HealthModificationScaler weakness = null;

		string name = string.Empty;

		weakness = reaper.AddComponent<DefenseDown>();

		weakness.levelUpData = new LevelUpData();
		weakness.levelUpData.overrides = new LevelUpData.OverrideDictionary();
		weakness.permanent = true;
		weakness.PercentageValue = Singleton<CardManager>.Instance.StandardWeaknessPercentage;
		// Percentage becomes a multiplier: a standard weakness of 25 gives a factor of 1.25.
		weakness.Factor = 1 + (weakness.PercentageValue / 100.0f);
		weakness.Direction = HealthModificationScaler.ModifierDirection.Receiving;

		name = "Weak: ";

		weakness.ModifierTypes = new List<string>();
		weakness.BuffTypes = new List<BuffType>();

		foreach (Card.ECardElement element in elements)
        {
			// The object is named after the elements, for example "Weak: Water Earth ".
			name += element + " ";
			BuffType type = new BuffType();
			type.TargetType = BuffType.EBuffType.Element;
			type.Element = element;
			weakness.BuffTypes.Add(type);
		}
		weakness.UpdateModifiers(null);
		reaper.name = name;
		reaper.transform.parent = transform;
		// Registering through OnEffectAdded refreshes weakness sets, UI icons and card values in
		// the same way as for card-applied weaknesses.
		OnEffectAdded(reaper);
	}

	/// <summary>
	/// A negative level adds nothing. Otherwise every CardEffectBase under the buff, inactive ones
	/// included, is cloned as a child of this combatant. Each clone is initialised, brought to the
	/// given level, applied and registered through OnEffectAdded.
	/// </summary>
	public void AddPassiveBuff(ArchetypeAbilityPassiveBuff buff, int level)
    {
		if(level >= 0)
        {
	
	        APPDebug.Log(APPDebug.Category.Default, string.Format("AddPassiveBuff '{0}' @ LVL {1}", buff, level));
            CardEffectBase[] buffs = buff.GetComponentsInChildren<CardEffectBase>(true);
			foreach (var b in buffs)
			{
				GameObject effectObject = Instantiate(b.gameObject);
				effectObject.transform.parent = transform;
				CardEffectBase cardEffect = effectObject.GetComponent<CardEffectBase>();
				if (cardEffect)
				{
					// The crescendo buff is recognised by matching ability id and by the clone
					// being a CombatantAttackUp, so UI can read its current bonus from
					// CrescendoBuff.
					if (CrescendoAbility != null && buff.Ability.Id == CrescendoAbility.Id && (cardEffect as CombatantAttackUp) != null)
                    {
						CrescendoBuff = cardEffect as CombatantAttackUp;
                    }

					// Level values are computed after OnCreated and before OnApply, so the effect
					// is applied with numbers for this level.
					cardEffect.OnCreated(this, buff.GetComponent<CardSequencer>(), null);
					cardEffect.Ability = buff.Ability;
					
					ICardLevelUp card_lvl_up = cardEffect as ICardLevelUp;

					if (card_lvl_up != null)
					{
						card_lvl_up.ComputeLevelValues(level);
					}

					cardEffect.OnApply(this.gameObject);
				}
				OnEffectAdded(effectObject);
			}
		}
    }

	/// <summary>
	/// Same clone, level and apply steps as AddPassiveBuff for a single prefab, without OnCreated.
	/// A single-target TurnCharge on the clone is also bound to this combatant as its
	/// ChargeCombatant.
	/// </summary>
	public void InstantiateEffect(GameObject prefab, int level)
	{
		GameObject effectObject = Instantiate(prefab);
		effectObject.transform.parent = transform;
		CardEffectBase cardEffect = effectObject.GetComponent<CardEffectBase>();

		if (cardEffect)
		{
			ICardLevelUp card_lvl_up = cardEffect as ICardLevelUp;

			if (card_lvl_up != null)
			{
				card_lvl_up.ComputeLevelValues(level);
			}

			cardEffect.OnApply(this.gameObject);
		}

		OnEffectAdded(effectObject);

		TurnCharge turnCharge = effectObject.GetComponent<TurnCharge>();
		CombatantTargeting combatantTargeting = effectObject.GetComponent<CombatantTargeting>();
		if (turnCharge != null && combatantTargeting != null && combatantTargeting.TargetMode == Targeting.ETargetMode.Single)
		{
			turnCharge.ChargeCombatant = this;
		}
	}

	/// <summary>
	/// Builds a permanent scaler from a PassiveBuffInfo. A debuff becomes a DefenseDown on received
	/// damage using the standard weakness percentage, ignoring level. A buff becomes a
	/// CombatantAttackUp on dealt damage using the percentage for the given level. This overload
	/// does not call OnEffectAdded.
	/// </summary>
	private void AddPassiveBuff (PassiveBuffInfo buff_info, int level)
	{
		GameObject reaper = new GameObject();
		reaper.AddComponent<CombatantTargeting>();
		HealthModificationScaler buffOrDebuff = null;
		if (!buff_info.IsBuff)
		{
			buffOrDebuff = reaper.AddComponent<DefenseDown>();

			buffOrDebuff.levelUpData = new LevelUpData();
			buffOrDebuff.permanent = true;
			buffOrDebuff.PercentageValue = Singleton<CardManager>.Instance.StandardWeaknessPercentage;
			buffOrDebuff.Factor = 1 + (buffOrDebuff.PercentageValue / 100.0f);
			buffOrDebuff.Direction = HealthModificationScaler.ModifierDirection.Receiving;
		}
		else
		{
			buffOrDebuff = reaper.AddComponent<CombatantAttackUp>();
			buffOrDebuff.levelUpData = new LevelUpData();
			buffOrDebuff.permanent = true;
			buffOrDebuff.PercentageValue = buff_info.GetPercent(level);
			// Same conversion as in AddWeaknesses: a 10 percent buff gives a factor of 1.1.
			buffOrDebuff.Factor = 1 + (buffOrDebuff.PercentageValue / 100.0f);
			buffOrDebuff.Direction = HealthModificationScaler.ModifierDirection.Dealing;
		}

		buffOrDebuff.ModifierTypes = new List<string>();
		
		buffOrDebuff.ModifierTypes.AddRange(buff_info.GetModifiers());
		reaper.name = buff_info.ToString();
		reaper.transform.parent = transform;
	}

	public void NextTurn()
	{
		// The onboarding event fires only on the call that makes turn exactly 1, and only for a
		// combatant that is not player controlled.
		turn++;

		if (turn == 1 && !IsPlayerControlled())
			Singleton<OnboardingManager>.Instance.SendEvent("SpeedIntro");
	}

	/// <summary>
	/// A limit break ability child takes priority. With one present, its card is returned only
	/// while the ability level is 0 or more, and there is no fallback to the field. Without one,
	/// only faction 1 gets LimitBreakCardPrefab. Everything else returns null.
	/// </summary>
	public GameObject GetLimitBreakCardPrefab()
	{
		var ability = GetComponentInChildren<ArchetypeAbilityLimitBreak>();
		if (ability)
		{
			if (ability.Ability.Level >= 0)
			{
				return ability.Card.gameObject;
			}
		}
		else if (Faction == 1)
		{
			return LimitBreakCardPrefab;
		}

		return null;
	}

	/// <summary>
	/// Order matters here. The pile is built and optionally shuffled first. Weaknesses and weapons
	/// are added next, and CreateWeapons needs the full pile. Old card children are queued for
	/// destruction, the hand size is computed from the full pile, the UI is set up, HandSize cards
	/// are drawn, and only then are the limit break card and totems created.
	/// </summary>
	public void ResetCards()
	{
		if (Archetype)
        {
			InitialArchetypeLevel = Archetype.Level;
        }
		if ( IsPlayerControlled() )
		{
			var deck_step = Singleton<OnboardingManager>.Instance.GetStep(typeof(IOverrideDeck)) as IOverrideDeck;
			// A non-empty onboarding deck for this archetype replaces CardPrefabs. Either way the
			// pile is a new list, so drawing never edits the source.
			if (deck_step != null && deck_step.GetPlayerDeck(Archetype).Count > 0)
			{
				_Deck = new List<GameObject>(deck_step.GetPlayerDeck(Archetype));
			}
			else
			{
				_Deck = new List<GameObject>(CardPrefabs);
			}
		}
		else
		{
			// Position of this combatant among the enemies of faction 0, or -1 when it is not
			// found, used to pick the matching onboarding enemy deck.
			int enemy_team_member = -1;

			var enemies = Game.Instance.GetEnemies(0);

			for (int i = 0; i < enemies.Count; i++)
			{
				if (enemies[i] == this)
				{
					enemy_team_member = i;
					break;
				}
			}

			var deck_step = Singleton<OnboardingManager>.Instance.GetStep(typeof(IOverrideDeck)) as IOverrideDeck;
			if (deck_step != null && deck_step.GetEnemyDeck(enemy_team_member).Count > 0)
			{
				_Deck = new List<GameObject>(deck_step.GetEnemyDeck(enemy_team_member));
			}
			else
			{
				_Deck = new List<GameObject>(CardPrefabs);
			}
		}

		// Player combatants keep prefab order until the "ShuffleCards" onboarding step is done,
		// and other combatants keep it until "FixEnemyCardOrder" is done. The empty branch leaves
		// the order unchanged, which TakeCardFromDeck relies on when it deals from index 0.
		if ( IsPlayerControlled() && !Singleton<OnboardingManager>.Instance.HasCompleted("ShuffleCards") ||
			!IsPlayerControlled() && !Singleton<OnboardingManager>.Instance.HasCompleted("FixEnemyCardOrder")
			)
		{

		}
		else
		{
			System.Random r = new System.Random();
			// Each prefab gets a random integer key from one Random and the pile is sorted by
			// those keys.
			_Deck = _Deck.OrderBy<GameObject, int>((x) => { return r.Next(); }).ToList<GameObject>();
		}


		// Weaknesses
		AddWeaknesses(WeakAgainstElements);
		if (UI)
        {
			UI.CreateStrengthAndWeaknessIcons();
        }

		CreateWeapons();

		// remove cards
		foreach (Transform child in transform)
		{
			// Destroy is deferred to the end of the frame, so these old cards still show up in
			// child queries during the rest of this call.
			if (child.GetComponent<Card>() != null)
				Destroy(child.gameObject);
		}

		ComputeHandSize();

        if (this.CardUI)
        {
            //Player setup
            var team_member = Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember(this);
            if (team_member != null)
            {
                this.CardUI.SetUpUI(team_member);
            }
        }

        //Enemies don't currently have a card UI :/ 

        for (int i = 0; i < HandSize; i++)
			TakeCardFromDeck();

        // add limit break card
        CreateLimitBreakCard();

        // Runs after the hand is dealt. Each totem ability child creates its totem with this
        // combatant.
        var totem_creators = GetComponentsInChildren<ArchetypeAbilityCreateTotem>();

        foreach (var totem_creator in totem_creators)
        {
			totem_creator.CreateTotem(this);
        }
    }
    
	/// <summary>
	/// Draws until the count of inactive, non-limit-break child cards reaches HandSize or the pile
	/// runs out. The count is redone each pass because every draw adds a child. With HandSize 4, 2
	/// cards in hand and 5 in the pile, it draws 2.
	/// </summary>
	public void RefillHand()
	{
		while (_Deck.Count > 0)
		{
			int current_hand_size = 0;
			Card[] cards = GetComponentsInChildren<Card>();
			for (int i = 0; i < cards.Length; i++)
			{
				if (cards[i].CurrentState == Card.ECardState.Inactive && !cards[i].LimitBreak)
				{
					current_hand_size++;
				}
			}

			if (current_hand_size >= HandSize)
				break;
			TakeCardFromDeck();
		}
	}

	public int HandSize { get; set; }

	/// <summary>
	/// Reads the LimitBreakCardPrefab field, not the archetype ability path. With 8 cards in the
	/// pile, CardsInHand of 5 and a limit break prefab, the hand size is 4. With 3 cards in the
	/// pile it is 3, because the reduction applies only when the pile can fill a full hand.
	/// </summary>
	public void ComputeHandSize()
	{
		// adjust hand size to be legal
		int deck_size = _Deck.Count;
		// start by trying to use max hand
		int result_size = Mathf.Min(deck_size, CardsInHand);

		// if we have a limit break and can use max hand, reduce by one
		if (LimitBreakCardPrefab != null && deck_size >= CardsInHand)
		{
			result_size--;
		}

		HandSize = result_size;
	}

	/// <summary>
	/// Does nothing when GetLimitBreakCardPrefab gives null. CreateAndSetUpCard skips level values
	/// for limit break cards, so they are computed here once the level is known. The level comes
	/// from the ability, else from InitialArchetypeLevel when an archetype is set. Charge
	/// components use the initial archetype level whenever an archetype exists.
	/// </summary>
	public void CreateLimitBreakCard()
	{
		if (GetLimitBreakCardPrefab() != null)
		{
			GameObject limitBreakCardObject = CreateAndSetUpCard(GetLimitBreakCardPrefab());
			if (limitBreakCardObject)
			{
				LimitBreakCard = limitBreakCardObject.GetComponent<Card>();

				var ability = GetComponentInChildren<ArchetypeAbilityLimitBreak>();
				if (ability)
				{
					LimitBreakCard.Level = ability.Ability.Level;
				}
				else
				{
					if(Archetype)
						LimitBreakCard.Level = InitialArchetypeLevel;
				}

				// Recompute LimitBreakCard since we are modifying the level and this is when effect target is created
				foreach (ICardLevelUp level_up in LimitBreakCard.GetComponents(typeof(ICardLevelUp)))
				{
					if (level_up as Charge != null && Archetype)
					{
						level_up.ComputeLevelValues(InitialArchetypeLevel);
					}
					else
					{
						level_up.ComputeLevelValues(LimitBreakCard.Level);
					}
				}

				if (CardUI)
					CardUI.CreateCard(LimitBreakCard, true);
			}
		}
	}

	/// <summary>
	/// Looks up the instance CreateWeapons made for a card's weapon prefab. A null or unknown
	/// prefab returns null, and an unknown one is also logged. The lookup requires CreateWeapons to
	/// have run.
	/// </summary>
	public GameObject GetWeapon(GameObject prefab)
	{
		if (prefab)
		{
			if (WeaponDictionary.ContainsKey(prefab))
			{
				return WeaponDictionary[prefab];
			}
			else
			{
				APPDebug.LogError(string.Format("Weapon prefab {0} not found for {1} :/", prefab, this));
			}
		}

		return null;
	}

	Dictionary<GameObject, GameObject> WeaponDictionary;
	/// <summary>
	/// Collects the distinct weapon prefabs used by pile cards, the limit break card and play-card
	/// abilities. The HashSet removes duplicates, so shared weapons get one instance. Each is
	/// instantiated, swapped for the archetype's replacement and scaled when an archetype is set.
	/// The results are grouped by WeaponType and handed to the Performer, which must exist.
	/// </summary>
	public void CreateWeapons()
	{
		HashSet<GameObject> weapons = new HashSet<GameObject>();

		foreach (GameObject card_prefab in _Deck)
		{
            // cards might be null if in onboarding and we removed some of the available cards from the list
            if (card_prefab == null)
            {
                continue;
            }

			Card card = card_prefab.GetComponent<Card>();
			if (card && card.onDemandWeaponPrefab.GetReference())
			{
				weapons.Add(card.onDemandWeaponPrefab.GetReference());
			}
		}

		if (GetLimitBreakCardPrefab())
		{
			Card limit_break_card = GetLimitBreakCardPrefab().GetComponent<Card>();
			if (limit_break_card && limit_break_card.onDemandWeaponPrefab.GetReference())
			{
				weapons.Add(limit_break_card.onDemandWeaponPrefab.GetReference());
			}
		}

		var playAbilities = GetComponentsInChildren<ArchetypeAbilityPlayCard>();

		foreach(var playAbility in playAbilities)
		{
			if(playAbility.Card && playAbility.Card.onDemandWeaponPrefab.GetReference())
			{
				weapons.Add(playAbility.Card.onDemandWeaponPrefab.GetReference());
			}
		}

		WeaponDictionary = new Dictionary<GameObject, GameObject>();
		foreach (GameObject weapon in weapons)
		{
			GameObject replacement = weapon;

			if (Archetype)
			{
				replacement = Archetype.GetReplacementWeapon(weapon);
				WeaponAttacher attacher = replacement.GetComponent<WeaponAttacher>();
				if (attacher)
				{
					attacher.ScaleModifier = Archetype.GetWeaponScale(weapon);
				}
			}

			// Keyed by the original prefab, so GetWeapon finds the instance from a card's own
			// weapon reference even when the archetype substituted another model.
			WeaponDictionary.Add(weapon, Instantiate(replacement));
		}

		Dictionary<WeaponClass, List<WeaponAttacher>> weapon_dictionary = new Dictionary<WeaponClass, List<WeaponAttacher>>();
		foreach (var weapon in WeaponDictionary.Keys)
		{
			WeaponAttacher new_weapon = WeaponDictionary[weapon].GetComponent<WeaponAttacher>();
			if (new_weapon)
			{
				if (weapon_dictionary.ContainsKey(new_weapon.WeaponType))
				{
					weapon_dictionary[new_weapon.WeaponType].Add(new_weapon);
				}
				else
				{
					List<WeaponAttacher> new_weapons = new List<WeaponAttacher>();
					new_weapons.Add(new_weapon);
					weapon_dictionary[new_weapon.WeaponType] = new_weapons;
				}
			}
		}

		Performer.AttachWeapons(weapon_dictionary);
	}

	/// <summary>
	/// Logs only for faction 0. It lists the pile, then inactive child cards as the hand, including
	/// the limit break card, then all other child cards as played.
	/// </summary>
	public void PrintCardState(string title)
	{
		if (Faction == 0)
		{
			string message = title + "\n" + Title + "Deck:\n";
			for (int i = 0; i < _Deck.Count; i++)
			{
				message += string.Format("({0}) {1}  ", i, _Deck[i].GetComponent<Card>().Title);
			}

			message += "\nHand:\n";
			List<Card> cards = GetComponentsInChildren<Card>().ToList();
			cards.RemoveAll(x => x.CurrentState != Card.ECardState.Inactive);

			for (int i = 0; i < cards.Count; i++)
			{
				message += string.Format("({0}) {1}  ", i, cards[i].GetComponent<Card>().Title);
			}
			message += "\nPlayed:\n";

			List<Card> played_cards = GetComponentsInChildren<Card>().ToList();
			played_cards.RemoveAll(x => x.CurrentState == Card.ECardState.Inactive);
			for (int i = 0; i < played_cards.Count; i++)
			{
				message += string.Format("({0}) {1}  ", i, played_cards[i].GetComponent<Card>().Title);
			}

			APPDebug.Log(message);
		}
	}

	/// <summary>
	/// Picks a random pile index, except that index 0 is used while the shuffle onboarding steps
	/// are unfinished, so an unshuffled pile deals in order. The prefab leaves the pile before it
	/// is instantiated. An empty pile only logs an error.
	/// </summary>
	public void TakeCardFromDeck()
	{
		if (_Deck.Count > 0)
		{
			int random = UnityEngine.Random.Range(0, _Deck.Count);
			if (IsPlayerControlled() && !Singleton<OnboardingManager>.Instance.HasCompleted("ShuffleCards"))
				random = 0;
			if (!IsPlayerControlled() && !Singleton<OnboardingManager>.Instance.HasCompleted("FixEnemyCardOrder"))
				random = 0;

			GameObject card_prefab = _Deck[random];

			_Deck.RemoveAt(random);
			GameObject cardObject = CreateAndSetUpCard(card_prefab);
			if (CardUI && cardObject != null)
			{
				Card card = cardObject.GetComponent<Card>();

				if (card != null)
				{
					if (IsPlayerControlled())
					{
						var deck_step = Singleton<OnboardingManager>.Instance.GetStep(typeof(IOverrideDeck)) as IOverrideDeck;
						// With an onboarding player deck, the drawn card's level is taken from the
						// CardPrefabs entry with the same id. The loop does not stop at the first
						// match, so the last one wins.
						if (deck_step != null && deck_step.GetPlayerDeck(Archetype).Count > 0 && cardObject)
						{
							foreach (GameObject card_prefab_ in CardPrefabs)
							{
								var card_ = card_prefab_.GetComponent<Card>();
								if (card_ && card_.Id == card.Id)
								{
									card.Level = card_.Level;
								}
							}
						}
					}

					CardUI.CreateCard(card, true);
				}
			}
		}
		else
		{
			APPDebug.LogError(APPDebug.Category.Default, "Deck is empty - how'd that happen?!");
		}
	}

	/// <summary>
	/// Acts only on a non-limit-break card in play. Ability cards are simply destroyed. Other cards
	/// are replaced in the hand by a fresh copy that carries the card's charge progress as a
	/// ChargeCredit speed-up and keeps a perked state.
	/// </summary>
	public void ReturnInPlayCardToHand()
	{
		if( CardInPlay && !CardInPlay.LimitBreak )
		{
			if (Performer)
			{
				Performer.SheatheAllWeapons(WeaponClass.Shield);
				Performer.TerminateAction(0.5f);
            }

			// Special cases removes any special states
			bool shouldBeNegativeState = false;

			if (!CardInPlay.AbilityCard)
			{
				var activator = CardInPlay.GetComponent<PerkActivator>();
				if (activator)
				{
					shouldBeNegativeState |= activator.PerkedUp;
				}

				// remove from the in-game instance of the deck
				for (int i = _Deck.Count - 1; i>= 0; --i)
				{
					// The last deck entry for this prefab is removed, because a fresh copy of the
					// card goes straight back into the hand.
					if (_Deck[i] == CardInPlay.Prefab)
					{
						_Deck.RemoveAt(i);
						break;
					}
				}

				var returnedCardGo = CreateAndSetUpCard(CardInPlay.Prefab);

				// Credit starts from the current counter value, and any earlier ChargeCredit on
				// the card is added back, so credits stack across repeated returns. A counter of 2
				// plus an old credit with -1 directed notches gives 3, stored as -3 directed
				// notches.
				int notchesRemaining = (int)NotchCharge.ChargeCounter.CurrentValue;
				var speedups = CardInPlay.GetComponentsInChildren<CardSpeedUp>();
				foreach (var speedUp in speedups)
				{
					if (speedUp.gameObject.name == "ChargeCredit")
						notchesRemaining += -speedUp.DirectedNotches;
				}

				// For a perked card, CombatantSpeedUp effects on perk objects spawned by its
				// sequencer are finished and destroyed, walking backwards through the list.
				if (shouldBeNegativeState && CardInPlay && CardInPlay.Sequencer)
				{
					var effects = CardInPlay.Sequencer.GetSpawnedEffects();

					for (int i = effects.Count - 1; i >= 0; --i)
					{
						var effect = effects[i];

						if (effect != null)
						{
							var perk = effect.GetComponent<Perk>();
							if (perk)
							{
								var effectCharacterEffect = effect.GetComponent<CombatantSpeedUp>();
								if (effectCharacterEffect)
								{
									effectCharacterEffect.OnFinished();
									Destroy(effectCharacterEffect.gameObject);
								}
							}
						}
					}
				}

				//force perkup on card go
				Card cardComp = returnedCardGo.GetComponent<Card>();
				if (cardComp)
				{
					if (notchesRemaining != 0)
					{
						// if we have any notches left over, put them on the card :)
						GameObject chargegameobject = new GameObject("ChargeCredit");
						var localTargeting = chargegameobject.AddComponent<CardTargeting>();
						var speedUp = chargegameobject.AddComponent<CardSpeedUp>();
						speedUp.UseNotches = true;
						speedUp.DirectedNotches = -notchesRemaining;
						speedUp.permanent = true;

						chargegameobject.transform.SetParent(returnedCardGo.transform);
						cardComp.OnEffectAdded(chargegameobject);
					}

					if (CardUI && returnedCardGo != null)
					{
						CardUI.CreateCard(cardComp, false);
					}
				}

				if (shouldBeNegativeState)
				{
					// The activator variable is reused for the new copy so that ForcePerk restores
					// the perked state it had.
					activator = returnedCardGo.GetComponent<PerkActivator>();
					if (activator)
					{
						activator.ForcePerk();
					}
				}
			}
			// Both ability and regular cards end here. Only regular ones were given a replacement
			// above.
			Destroy(CardInPlay.gameObject);
			this.CardInPlay = null;
		}
	}
	
	/// <summary>
	/// Builds a ready-to-play card owned by this combatant. Steps: clone the prefab and copy its
	/// weapon reference, strip PreventCharging and Interrupt objects before "FirstDungeon"
	/// onboarding is done, set owner and level, compute level values for non-limit-break cards,
	/// perk up when onboarding allows, parent it here, reset targeting children, call OnCreated on
	/// every effect and make this combatant the caster of its targetings.
	/// </summary>
	public GameObject CreateAndSetUpCard(GameObject prefab)
	{
		if (prefab == null)
			APPDebug.LogError(name + " has a null card in their card list.");

		GameObject cardObject = Instantiate(prefab);
		// Points the clone at the same weapon prefab CreateWeapons used as its dictionary key.
		cardObject.GetComponent<Card>().onDemandWeaponPrefab.SetReference(prefab.GetComponent<Card>().onDemandWeaponPrefab.GetReference());

		if (!Singleton<OnboardingManager>.Instance.HasCompleted("FirstDungeon"))
		{
			foreach (var preventCharging in cardObject.GetComponentsInChildren<PreventCharging>(true))
			{
				Destroy(preventCharging.gameObject);
			}
			foreach (var interrupt in cardObject.GetComponentsInChildren<Interrupt>(true))
			{
				Destroy(interrupt.gameObject);
			}
		}

		// Fix up specific stuff on the new card
		Card card = cardObject.GetComponent<Card>();
		if (card)
		{
			card.Prefab = prefab;
			card.Owner = this;
			card.ParentEffectTarget = this;

			if (this.GetComponent<NPCLevel>() != null)
			{
				// An NPCLevel on this combatant overrides whatever level the prefab carried.
				card.Level = this.GetComponent<NPCLevel>().Level;
			}

			if (!card.LimitBreak)
			{
				foreach (ICardLevelUp level_up in card.GetComponents(typeof(ICardLevelUp)))
				{
					level_up.ComputeLevelValues(card.Level);
				}
			}
		}

		// Is card perked up at the correct level?
		// this is to reflect onboarding stages etc.
		PerkActivator activator = cardObject.GetComponent<PerkActivator>();
		if (activator)
		{
			var caps_step = Singleton<OnboardingManager>.Instance.GetStep(typeof(IModifyPlayerCapabilities)) as IModifyPlayerCapabilities;

			// With no capability step, perking is allowed.
			if (caps_step == null || caps_step.CanPerk())
			{
				activator.PerkUp();
				if (activator.PerkedUp && card.Sequencer)
					card.Sequencer.FireCardTrigger(CardSequencer.TriggerType.OnPerk);
			}
		}

		cardObject.transform.parent = transform;

		// Ensure any targeting UI outlines are turned off
		foreach (Transform child in cardObject.transform)
		{
			if (child.GetComponent<Targeting>() != null)
			{
				// Toggling on and then off leaves every Targeting child inactive whatever its
				// state in the prefab.
				child.gameObject.SetActive(true);
				child.gameObject.SetActive(false);
			}
		}

		var effects = cardObject.GetComponentsInChildren<CardEffectBase>(true);

		foreach (var effect in effects)
		{
			effect.OnCreated(this, cardObject.GetComponent<CardSequencer>(), null);
		}

		var targetings = card.GetEffectsToCast<CombatantTargeting>();

		foreach(var targeting in targetings)
		{
			targeting.Caster = this;
		}
        return cardObject;
	}

	/// <summary>
	/// Only a positive base is changed. The combined TurnSpeedModifier notches from the card's
	/// active effects are added and the result is floored at 0. A base of 3 with -2 gives 1, a base
	/// of 2 with -5 gives 0, and a base of 0 stays 0.
	/// </summary>
	public int GetModifiedNotches(int charge_notches, Card card)
	{
		if (charge_notches > 0)
		{
			List<TurnSpeedModifier> speed_modifiers = card.GetActiveEffectsOfType<TurnSpeedModifier>(true);
			charge_notches += TurnSpeedModifier.GetCombinedNotches(speed_modifiers);
			charge_notches = Mathf.Max(0, charge_notches);
		}

		return charge_notches;
	}

	public void UseCard(Card c)
	{
		UseCard(c, true);
	}

	/// <summary>
	/// Records the card as in play and prepares its action. It recomputes targeting level values,
	/// casts it, resets NotchCharge to the card's notch count and notifies the Game and UI. It then
	/// charges usage counters, discards the card when allowed and lets its effects react to being
	/// used.
	/// </summary>
	public void UseCard(Card c, bool allow_discard)
	{
		// Onboarding events and analytics fire only for player-controlled combatants. Limit break
		// plays send a separate event and skip analytics.
		if (IsPlayerControlled())
		{
			if (c.LimitBreak)
			{
				Singleton<OnboardingManager>.Instance.SendEvent("TraitCardPlayed");
			}
			else
			{
				Singleton<OnboardingManager>.Instance.SendEvent("CardPlayed");
				Analytics.OnHeroCastCard(Archetype, c);
			}
		}
		CardInPlay = c;

		if( Performer )
		{
			ActionBase action = c.GetComponent<ActionBase>();
			if (action)
			{
				c.ActionInstance = action;
				c.ActionInstance.Card = c;
			}
		}

		// re compute values for card first, as we dont know the targets by this point
		List<Targeting> targetings = c.GetEffectsToCast<Targeting>();
		foreach (Targeting targeting in targetings)
		{
            IEnumerable<Component> card_effects = targeting.GetComponents(typeof(ICardLevelUp));

            foreach (Component component in card_effects)
            {
                ICardLevelUp card_lvl_up = component as ICardLevelUp;

                if (card_lvl_up != null)
                {
                    card_lvl_up.ComputeLevelValues(c.Level);
                }
            }
        }

		c.OnCast();
		
		if (NotchCharge)
		{
			// unfrozen by default
			NotchCharge.Value = 0;
            // A 4-notch card under a -1 TurnSpeedModifier sets the end value to 3. With the
            // ActionDebugger active, anything above 1 is cut to 1.
            var notchCharge = GetModifiedNotches(c.GetChargeNotches(), c);
            if (ActionDebugger.IsActive() && notchCharge > 1)
            {
				notchCharge = 1;
			}
				NotchCharge.ChargeCounter.EndValue = notchCharge;
		}

		Game.Instance.gameObject.SendMessage("OnCombatantPlayed", this);

		if (ui != null)
		{
			ui.SetCardInPlay(c);
		}

		// Hand off card to local Combatant System
		var cardUsageChargers = GetComponentsInChildren<Card>();

        // Check not allowed to charge
        var limitBreak = GetActiveLimitBreak();
        // CardInPlay is already c, so playing a limit break card makes GetActiveLimitBreak
        // non-null and skips usage charging for that play.
        bool preventUsageCharge = limitBreak != null;
        if (!preventUsageCharge)
        {
			foreach (var card in cardUsageChargers)
			{
				var charger = card.GetComponent<CardUsageCharge>();
				if (charger != null)
				{
                    // Every child card with a CardUsageCharge, the one just played included, gains
                    // one charge.
                    charger.AddCharge(1);
                }
			}
        }
		var tags = c.GetComponent<Tags>();

		if (tags)
		{
            var activeEffects = GetActiveEffects();

            for (int i = 0; i < activeEffects.Count; i++)
			{
				CardUsageCharge charger = activeEffects[i].GetComponent<CardUsageCharge>();
				if (charger)
				{
					// The combatant's own active effects with a CardUsageCharge receive the played
					// card's tag names.
					charger.OnCardUsed(tags.Names);
				}
			}
		}

		// Card / Ability did its thing - so just discard it
        if (allow_discard)
        {
            // The played object stays as CardInPlay. Discarding only removes it from the card UI
            // and returns its prefab to the pile, or creates a fresh limit break card.
            DiscardCard(c);
        }

		foreach (var targeting in targetings)
		{
			var effect = targeting.GetComponent<CardEffectBase>();
			if (effect)
				effect.OnCardUsed();
		}

		var onCardUsedEffects = c.GetActiveEffectsOfType<ActivateOnCardUsed>(true);

		foreach(var ocue in onCardUsedEffects)
        {
			ocue.OnCardUsed();
        }
	}

	/// <summary>
	/// Perks up every child activator that is not already perked. The card button is notified only
	/// when PerkUp succeeded. Each activator is expected to sit on a Card object.
	/// </summary>
	public void DoPerkStuff()
	{
		List<PerkActivator> activators = new List<PerkActivator>(GetComponentsInChildren<PerkActivator>());

		foreach(PerkActivator activator in activators)
		{
			if (!activator.PerkedUp)
			{
				activator.PerkUp();

                if (activator.GetComponent<Card>().CardButton != null && activator.PerkedUp)
                {
					activator.GetComponent<Card>().CardButton.OnCardPerkedUp();
                }
			}
		}
	}

	/// <summary>
	/// Does not destroy c. A limit break card is replaced by a newly created one rather than
	/// returned to the pile.
	/// </summary>
	public void DiscardCard(Card c)
	{
        if (CardUI)
        {
			CardUI.RemoveCard(c);
        }

		if (c.LimitBreak)
		{
			CreateLimitBreakCard();
		}
		else
		{
			_Deck.Add(c.Prefab);
		}
    }

	public void PerformCardAction()
	{
		if (CardInPlay)
		{
			CardInPlay.PerformCardAction();
			// Player non-limit-break cards go to the BragManager. For a combatant that is not
			// player controlled, any card is reported if it is still on the player team, which
			// covers autoplay members.
			if (IsPlayerControlled())
			{
				if (!CardInPlay.LimitBreak)
				{
					Singleton<BragManager>.Instance.OnCardUsed(CardInPlay);
				}
			}
			else
			{
				var team_member = Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember(this);
				if (team_member != null)
				{
					Singleton<BragManager>.Instance.OnCardUsed(CardInPlay);
				}
			}
		}
	}

	public bool LastCardPlayedWasLimitBreak { get; set; }

    /// <summary>
    /// Only the card in play is accepted. It moves to the waiting list, every combatant's UI gets a
    /// "Show" trigger, and a finished limit break resets the limit break card's Charge to 0 so it
    /// must charge again.
    /// </summary>
    public void WaitForCardToFinish(Card card)
	{
		if (card != CardInPlay)
		{
			APPDebug.LogError(APPDebug.Category.Default, "Card asked to wait for finished but isnt in play!");
		}
		else
		{
			this.CardInPlay = null;
			CardsWaitingToFinish.Add(card);

			foreach (Combatant combatant in Game.Instance.Combatants)
			{
				combatant.UI.SetTrigger("Show");
			}

            LastCardPlayedWasLimitBreak = card.LimitBreak;
            
			if (card.LimitBreak)       
			{
				if (LimitBreakCard)
				{
					var charge = LimitBreakCard.GetComponent<Charge>();
					if (charge)
						charge.Value = 0;
				}
			}
		}
	}

    protected override void Update()
	{
		// Per frame: apply staged weaknesses, prune finished cards, and report readiness to the
		// Game. It also animates the thinking text, player turn info and charge bar, redraws card
		// buttons when flagged, and discards a fully disabled hand.
		base.Update();

		if (NewAppliedElementalWeaknesses != null)
		{
			AppliedElementalWeaknesses = NewAppliedElementalWeaknesses;
			NewAppliedElementalWeaknesses = null;
		}

		// Is the card still around, or has it finished?

		for (int i = CardsWaitingToFinish.Count - 1; i >= 0; --i)
		{
			// Destroyed cards compare equal to null in Unity, which is how a finished card leaves
			// the waiting list.
			if (CardsWaitingToFinish[i] == null)
				CardsWaitingToFinish.RemoveAt(i);
		}

		// While the Game counts this combatant as acting, it is reported ready once there is no
		// active card in play and the performer is not transforming.
		if (Game.Instance.IsCombatantPerformingAction(this))
		{
			bool performing = false;
			if (CardInPlay)
			{
				// If card is active, we are performing
				if (CardInPlay.IsActive())
				{
					performing = true;
				}
				else
				{
					APPDebug.Log(CardInPlay.name + " : " + CardInPlay.CurrentState);
				}
			}
			else
			{
				// Check if we are waiting for any anims to finish..
				if (Performer.IsTransforming())
				{
					performing = true;
				}
			}

			if (!performing)
			{
				Game.Instance.gameObject.SendMessage("OnCombatantReady", this);

				if (UI)
					UI.SetCardInPlay(null);
			}
		}

		// Show what the AI is thinking
		if (CardInPlay == null)
		{
			string dots = string.Empty;
			// The dot count steps every half second through 0 to 3. At 1.6 seconds, 1.6 times 2 is
			// 3.2, which gives 3 dots.
			int num_dots = (int)(Time.timeSinceLevelLoad * 2.0f) % 4;

			for (int i = 0; i < num_dots; i++)
			{
				dots += ".";
			}

			if (UI)
			{
				UI.SetCardInPlay(null);

                List<PreventCharging> prevent_charge = GetActiveEffectsOfType<PreventCharging>(false);
				// Text from the first active PreventCharging effect replaces the thinking label
				// when it is not empty.
				if (prevent_charge.Count > 0 && prevent_charge[0].Text != string.Empty)
				{
					UI.ActionText.text = prevent_charge[0].Text.Localise() + dots;
				}
				else
				{
					UI.ActionText.text = "HUD_THINKING".Localise() + dots;
				}
			}
		}

		if (IsPlayerControlled())
		{
			// show playercombatant turn UI -- this should be in a play make state or somesuch
			if (Game.Instance.IsCombatantReadyToPlayCard(this))
			{
				// The turn info item is created once while the combatant is ready and removed when
				// it is not.
				if (PlayerTurnInfo == null)
				{
					PlayerTurnInfo = Game.Instance.InfoPanel.AddPlayerTurnInfo(this);
				}
			}
			else
			{
				if (PlayerTurnInfo != null)
				{
					Game.Instance.InfoPanel.RemoveItem(PlayerTurnInfo);
				}
			}
		}

		if (UI && UI.ChargeBar)
		{
			// percent is this combatant's charge from the GameManager, where 1.0 means full.
			float percent = Game.Instance.GameManager.GetCombatantCharge(this);
			UI.ChargeBar.fillAmount = percent;

			if (percent >= 1.0f)
			{
				// ramp alpha from 0 - 1 at 10Hz
				float alpha = 0.5f + 0.5f * Mathf.Sin(Time.timeSinceLevelLoad * 10.0f);

				// if someone is waiting, dont ramp if our charge is 100%, as its our turn!
				if (CardInPlay == null)
					alpha = 0.0f;

				UI.ChargeBar.color = new Color(1, 1, 1, alpha);
			}
			else
			{
				UI.ChargeBar.color = Color.white;
			}
		}

		if (RefreshCardValues )
		{
            // Consumes the dirty flag set by effect changes, so the buttons redraw once per frame
            // at most.
            Card[] cards = GetComponentsInChildren<Card>();
            // Refresh UI elements on our cards:
            foreach (Card card in cards)
            {
                if (card.CardButton)
                {
                    card.CardButton.UpdateAppearance(true, false);
                }
            }
            RefreshCardValues = false;
        }

        var readyToPlayCard = Game.Instance.IsCombatantReadyToPlayCard(this);

        // if a card is disabled the whole deck is disabled we force a redraw of the hand and a discard of the cards
        if (readyToPlayCard)
        {
            var cards = GetComponentsInChildren<Card>();
            var disabled_cards = 0;
            var total_cards = 0;
            for (int i = 0; i < cards.Length; ++i)
            {
                var active_effects = cards[i].GetActiveEffectsOfType<DisableCard>(false);

                if (active_effects.Count > 0 && !cards[i].LimitBreak)
                {
                    disabled_cards++;
                }

                if(!cards[i].LimitBreak)
                {
					total_cards++;
				}
            }

            // This runs when every non-limit-break card is disabled. Limit break cards are counted
            // neither as disabled nor in the total. The whole hand except the limit break is then
            // discarded to the deck and destroyed.
            if (disabled_cards >= total_cards)
            {
                // If the hand holds only a limit break card, both counts are 0 and the condition
                // holds, but nothing is discarded. Each prefab goes back to the pile before its
                // object is destroyed.
                for (int i = 0; i < cards.Length; ++i)
                {
                    if (!cards[i].LimitBreak)
                    {
                        DiscardCard(cards[i]);
                        Destroy(cards[i].gameObject);
                    }
                }
            }
        }

    }

	public void SetPlayerTurnInfoVisible(bool visible)
	{
		// Has no effect until Update has created the player turn info.
		if (PlayerTurnInfo != null) { 
			Game.Instance.InfoPanel.SetItemVisible(PlayerTurnInfo, visible);
		}
	}

	public bool IsPlayerControlled()
	{
        // True only for a player team member that is not set to autoplay. Enemies and autoplay
        // allies give false.
        var team_member = Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember(this);
        if (team_member != null && !team_member.AutoPlay)
            return true;
		return false;
	}

	TargetingLine targetingLine;

	public void ClearTargeting()
    {
        // Only a persistent line is faded, and short-lived lines are left alone.
        if (targetingLine && targetingLine.ShowForever)
        {
            targetingLine.FadeOut(0, 0);
        }
    }

	/// <summary>
	/// Replaces any persistent line with a new one drawn from this performer. Nothing is drawn
	/// unless TargetCombatant and both performers exist. With a preview card, or the card in play,
	/// targets come from its primary effect, plus splash targets from the later targetings.
	/// TargetCombatant is the fallback when none are found. The colour depends on whether the
	/// target shares this faction.
	/// </summary>
	public void IndicateWhoYouAreTargeting(bool forever, Card preview_card)
	{
        if (targetingLine && targetingLine.ShowForever)
        {
			targetingLine.FadeOut(0, 0);
        }

		// True only when the caller supplied a preview card, before the fallback to the card in
		// play below.
		bool wantGreenButton = preview_card != null;

		if (TargetCombatant && TargetCombatant.Performer && Performer)
		{
			if( preview_card == null && CardInPlay )
			{
				preview_card = CardInPlay;
			}

			var tlgo = Instantiate<GameObject>(Game.Instance.TargetingLinePrefab);
			tlgo.transform.localRotation = Quaternion.identity;
			tlgo.transform.localScale = Vector3.one;
			tlgo.transform.position = Performer.transform.position;
			targetingLine = tlgo.GetComponent<TargetingLine>();

			if (targetingLine)
			{
                // Targeting oneself draws only a reticule.
                targetingLine.JustReticule = TargetCombatant.Performer == Performer;
				// Add all targets from the weapons!
				if (preview_card)
				{
					var combatantTargetings = preview_card.GetEffectsToCast< CombatantTargeting >();
					var primaryEffect = preview_card.GetPrimaryEffect();
					if (combatantTargetings.Count > 0 && primaryEffect)
					{
						// This is some pretty deep coupling with the performer system - where cards are specialised To
						// Use the primary target to find the weapon which has the target bound to the target on the timeline
						// use this to find the tag on the weapon where transforms are bound to timeline calls..
						// So each platform has to be the same

						foreach (CombatantTargeting targeting in combatantTargetings)
							targeting.Caster = this;

						// Hard to say if this should be required or not
						// the way primary effect is identified for individual cards that have targets for healing allies vs damaging targets
						// complicates this..
						List<GameObject> reticules = primaryEffect.GetCachedTargets() != null
							? primaryEffect.GetCachedTargets()
							: primaryEffect.GetCombatantTargets();

						List<GameObject> targets = new List<GameObject>();
						targets.AddRange(reticules);

						// If this is party attack, so we can see all the people charging at the target
						// Each individual card within a party attack has its target anticipated in the timeline editor
						// (this does not have access to any brags active so we don't see the full power of the attack)
						targetingLine.RandomTarget = false;
						// A random single-target preview also draws every other ally of that
						// target, since any of them could be hit.
						if (wantGreenButton && primaryEffect.IsRandom() && targets.Count == 1)
						{
							targetingLine.RandomTarget = true;

							Combatant targetCombatant = targets[0].GetComponent<Combatant>();
							if (targetCombatant)
							{
								// Add any others if they exist to the party
								var allies = Game.Instance.GetAllies(targetCombatant.Faction);
								foreach (var ally in allies)
								{
									if (ally != targetCombatant)
									{
										targets.Add(ally.gameObject);
									}
								}
							}
						}

						// Draw all targets
						foreach (GameObject target in targets)
                        {
							if (target)
							{
								Combatant combatantTarget = target.GetComponent<Combatant>();
								HealthComponent healthComponent = target.GetComponent<HealthComponent>();

								// Only living combatants are drawn as main targets. Splash targets
								// below are drawn without a health check.
								if (combatantTarget && healthComponent && healthComponent.IsAlive())
								{
									targetingLine.AddTarget(combatantTarget, false);
								}
							}
						}

						// Splash, so find additional splash targets (if any)
						for (int i = 1; i < combatantTargetings.Count; ++i)
						{
							// The loop starts at index 1, so the first targeting is never treated
							// as splash.
							var targeting = combatantTargetings[i];
							if (targeting.TargetMode == Targeting.ETargetMode.Splash)
							{
								List<GameObject> splashReticules = targeting.GetCachedTargets() != null
									? targeting.GetCachedTargets()
									: targeting.GetCombatantTargets();

								foreach (GameObject target in splashReticules)
								{
									if (target)
									{
										Combatant combatantTarget = target.GetComponent<Combatant>();

										if (combatantTarget)
										{
											targetingLine.AddTarget(combatantTarget, true);
										}
									}
								}
							}
						}
					}

					if (!targetingLine.HasTarget())
					{
						targetingLine.AddTarget(TargetCombatant, false);
					}
				}

				targetingLine.ShowForever = forever;
				// Same faction uses the friendly colour, otherwise the enemy colour.
				targetingLine.BaseTargetColor = Faction == TargetCombatant.Faction ?
					targetingLine.FriendlyTargetColor : targetingLine.EnemyTargetColor;
			}
		}
	}

	public void ShutdownShieldEffect()
	{
		if( CurrentShield )
			CurrentShield.DestroyShield();
		// Cleared even when there was no shield.
		CurrentShield = null;
	}

    /// <summary>
    /// Updates combatant state for each kind of component on the new effect object. A shield
    /// replaces and destroys the previous one. Taunt refreshes enemy performers. Speed modifiers
    /// shift the notch target. A freeze replaces the earlier freeze. Max health is recomputed,
    /// performer visuals refresh, and weakness sets are rebuilt. Card values are always flagged for
    /// redraw.
    /// </summary>
    public override void OnEffectAdded(GameObject effect)
    {
        base.OnEffectAdded(effect);

		Shield shield = effect.GetComponent<Shield>();
		if( shield )
		{
			if( CurrentShield )
				CurrentShield.DestroyShield();
			CurrentShield = shield;
		}
		Taunt taunt = effect.GetComponent<Taunt>();
		if (taunt)
		{
			List<Combatant> enemies = Game.Instance.GetEnemies(Faction);
			foreach (Combatant combatant in enemies)
			{
				if (combatant.Performer)
				{
					combatant.Performer.OnTauntStateChange();
				}
			}
		}

		TurnSpeedModifier speed_modifier = effect.GetComponent<TurnSpeedModifier>();
		if (speed_modifier)
		{
			float before = NotchCharge.Value;
			NotchCharge.EndValue += speed_modifier.DirectedNotches;
			// The notch target never drops below 0. An end value of 2 with a -3 modifier gives 0.
			NotchCharge.EndValue = (int)Mathf.Max(0, NotchCharge.EndValue);
			float after = NotchCharge.Value;

			APPDebug.Log(APPDebug.Category.Default, "Charge Modified: " + before + " > " + after);
		}

		PreventCharging freeze = effect.GetComponent<PreventCharging>();
		if (freeze)
		{
			if (FrozenCharge)
			{
				var prevent = FrozenCharge.GetComponent<PreventCharging>();
				if (prevent)
					prevent.RemoveFreeze();
			}

			FrozenCharge = freeze.GetComponent<NotchCharge>();

			if (UI && UI.ActionText)
			{
				UI.ActionText.text = Singleton<LocalisationManager>.Instance.GetLocalisedText(freeze.Text);
			}
		}

		ModifyMaxHealth modify = effect.GetComponent<ModifyMaxHealth>();
		if( modify )
        {
			// The offset is rebuilt from all active modifiers. Amounts of 50 plus 10 percent of a
			// max health of 400 give 50 + 40 = 90. An increase also heals by the new modifier's
			// amount.
			List<ModifyMaxHealth> modifiers = GetActiveEffectsOfType<ModifyMaxHealth>(false);
			int amount = 0;
			int percentage = 0;

			foreach( var mod in modifiers )
            {
				amount += mod.GetDirectedAmount();
				percentage += mod.GetDirectedPercent();
            }

			HealthComponent health = GetComponent<HealthComponent>();
			if (health)
			{
                if (percentage != 0)
                {
                    amount += (int)Mathf.Round(health.MaxHealth * percentage * 0.01f);
                }

				health.MaxHealthOffset = amount;

				if (modify.Mode == ModifyMaxHealth.EMode.Increase)
					health.RawModifyHealth(modify.Amount);
            }
		}

		var effects = effect.GetComponents<CardEffectBase>();

		foreach (var effect_base in effects)
		{
			if (Performer)
			{
				if (effect_base.UseCustomIdle)
					Performer.RefreshCustomIdle();
				if(effect_base.CustomMaterial)
					Performer.RefreshCustomMaterial();
				PreventCharging prevent_charging = effect_base as PreventCharging;
				if (prevent_charging)
					Performer.RefreshCustomIdle();
			}
		}

		// See how artificial weakness/elemental effects have been added
		DefenseDown weak = effect.GetComponent<DefenseDown>();
		if ( weak && UI && Game.Instance.GameManager.IsPlayingRound())
        {
            UI.CreateStrengthAndWeaknessIcons();
            UI.StrengthsAndWeaknessesFader.Show(0.25f, 1.0f, 0.25f);
        }

		// The new effect's elements are added to the public set at once. The full rebuild from
		// every active DefenseDown waits for the next Update.
		if (weak)
		{
			foreach (BuffType target in weak.BuffTypes)
			{
				if (target.IsElement())
				{
					AppliedElementalWeaknesses.Add(target.Element);
				}
			}

			NewAppliedElementalWeaknesses = new HashSet<Card.ECardElement>();
			var weakness = GetActiveEffectsOfType<DefenseDown>(true);

			foreach(var w in weakness)
			{
				foreach(BuffType target in w.BuffTypes)
				{
					if(target.IsElement())
					{
						NewAppliedElementalWeaknesses.Add(target.Element);
					}
				}
			}
		}

        var hms = effect.GetComponent<HealthModificationScaler>();
        // Scalers that use the current shield value make their card recompute buffs.
        if (hms && hms.UseCurrentShieldValue && hms.Card)
        {
            hms.Card.UpdateBuffs();
        }

        RefreshCardValues = true;
	}

    /// <summary>
    /// Reverses the shield, freeze, max health, visual and weakness handling of OnEffectAdded for a
    /// removed effect and flags card values for redraw. Max health is recomputed without any
    /// healing.
    /// </summary>
    public override void OnEffectRemoved(CardEffectBase effect)
    {
        base.OnEffectRemoved(effect);

		Shield shield = effect.GetComponent<Shield>();
		if(shield && CurrentShield == shield )
		{
			CurrentShield = null;
		}

		PreventCharging freeze = effect.GetComponent<PreventCharging>();
		if (freeze)
		{
			// Clearing the freeze puts the card-in-play text back in the UI.
			FrozenCharge = null;
            if (UI && UI.ActionText)
			{
				UI.SetCardInPlay(CardInPlay);
			}
		}
		ModifyMaxHealth modify = effect.GetComponent<ModifyMaxHealth>();
		if (modify)
		{
			List<ModifyMaxHealth> modifiers = GetActiveEffectsOfType<ModifyMaxHealth>(false);
			// After a removal, the offset is rebuilt from the directed amounts and percentages
			// of the modifiers still active.
			int amount = 0;
			int percentage = 0;

			foreach (var mod in modifiers)
			{
				amount += mod.GetDirectedAmount();
				percentage += mod.GetDirectedPercent();
			}

			HealthComponent health = GetComponent<HealthComponent>();
			if (health)
			{
				if (percentage != 0)
				{
					amount += (int)Mathf.Round(health.MaxHealth * percentage * 0.01f);
				}

				health.MaxHealthOffset = amount;
			}
		}

		var effects = effect.GetComponents<CardEffectBase>();

		foreach (var effect_base in effects)
		{
			if (Performer)
			{
				if (effect_base.UseCustomIdle)
					Performer.RefreshCustomIdle();
                if (effect_base.CustomMaterial)
                    Performer.RefreshCustomMaterial();
                PreventCharging prevent_charging = effect_base as PreventCharging;
				if (prevent_charging)
					Performer.RefreshCustomIdle();
			}
		}

		DefenseDown weak = effect.GetComponent<DefenseDown>();

		// Rebuilt from the effects still active and applied at the next Update.
		if (weak)
		{
			NewAppliedElementalWeaknesses = new HashSet<Card.ECardElement>();
			var weakness = GetActiveEffectsOfType<DefenseDown>(true);

			foreach (var w in weakness)
			{
				foreach (BuffType target in w.BuffTypes)
				{
					if (target.IsElement())
					{
						NewAppliedElementalWeaknesses.Add(target.Element);
					}
				}
			}
		}

		RefreshCardValues = true;
    }

	/// <summary>
	/// Appends one entry per visible active effect. For attack responses, the triggered effect is
	/// reported if one exists. The level comes from the ability, else the card, else 0. Empty
	/// descriptions are skipped.
	/// </summary>
	public void GetStatusEffects(ref List<Card.InfoItem> status_effects)
	{
		var active_effects = GetActiveEffectsOfType<CardEffectBase>(false);
		for(int i = 0; i < active_effects.Count; ++i)
		{
			CardEffectBase effect = active_effects[i];

			CombatantAttackResponse response = effect as CombatantAttackResponse;

			// If this is a triggered effect, report that one. If it doesn't exist, it might be an 'always on' 
			// - so report that instead.
			if(response && response.TriggeredEffect)
			{
				effect = response.TriggeredEffect;
			}

			if(effect && !effect.Hidden)
			{
				int level = 0;

				if (effect.Ability)
				{
					level = effect.Ability.Level;
				}
				else if (effect.Card)
				{
					level = effect.Card.Level;
				}

				var targeting = effect.GetComponent<Targeting>();
				string effectInfo = effect.GetEffectInfo(targeting, level, true, false);

				if (effectInfo != string.Empty)
				{
					if (effect.Card)
					{
						// Gives text such as "effect info (Card Title)": the info first, then the
						// source in brackets.
						effectInfo = string.Format("{1} ({0})", effect.Card.Title.Localise(), effectInfo);
					}
					else if (effect.Ability)
					{
						effectInfo = string.Format("{1} ({0})", effect.Ability.abilityName.Localise(), effectInfo);
					}

					Sprite icon = null;
					if (effect.StatusEffectType != Card.ECardEffect.None && Singleton<CardManager>.Instance)
					{
						// The icon is indexed by the numeric StatusEffectType, so PerkIcons must
						// cover every value used.
						icon = Singleton<CardManager>.Instance.PerkIcons[(int)effect.StatusEffectType];
					}

					status_effects.Add(new Card.InfoItem(icon, effectInfo));
				}
			}
		}
	}

	/// <summary>
	/// Only negative deltas, meaning damage, are changed, and other values are returned unchanged.
	/// Scalers on this object always count. Receiving scalers on children count when they share a
	/// modifier type, have no types, or match this combatant. If the combined factor comes to 1.25,
	/// a delta of -100 becomes -125 before the absolute bonus is added.
	/// </summary>
	public int GetDamageWithBuffs(int incoming_delta, List<string> damage_modifiers, HealthModifier source_effect = null, bool preview = false)
	{
		if (incoming_delta < 0)
		{
			List<HealthModificationScaler> currentDefenseUps = new List<HealthModificationScaler>();
			currentDefenseUps.AddRange(GetComponents<HealthModificationScaler>());

			bool damageWasWeak = false;
			Card.ECardElement elementOfWeakness = Card.ECardElement.Neutral;
			bool damageWasResistant = false;

			foreach (Transform child in transform)
			{
				HealthModificationScaler defense_up = child.GetComponent<HealthModificationScaler>();
				if (defense_up != null && defense_up.Direction == HealthModificationScaler.ModifierDirection.Receiving)
				{
					bool match = false;

					// Cast match
					if (Enumerable.Count(damage_modifiers.Intersect(defense_up.ModifierTypes)) > 0 || defense_up.ModifierTypes.Count == 0)
					{
						match = true;
					}
					else if (defense_up.Match(this))
					{
						match = true;
					}

					if (match)
					{
						currentDefenseUps.Add(defense_up);

						if (defense_up.ModifierTypes.Count > 0)
						{

							// this is a weakness - could differentiate between real weaknesses vs artificial i.e. check if the base card defines a weakness rather than it being applied artifically
							if (defense_up.Factor > 1.0f)
							{
								// we will ignore the effect of other weaknesses and just report the last as a representative
								if (defense_up.BuffTypes != null)
								{
									foreach (BuffType target in defense_up.BuffTypes)
									{
										// The element's upper-case name must appear in
										// damage_modifiers, so Fire matches "FIRE". The last such
										// element found is the one reported.
										if (target.IsElement() && target.Element != Card.ECardElement.Neutral && damage_modifiers.Contains(target.Element.ToString().ToUpper()))
										{
											elementOfWeakness = target.Element;
										}
									}
								}
							damageWasWeak = true;
							}
							else if (defense_up.Factor < 1.0f)
							{
								damageWasResistant = true;
							}
						}
					}
				}
			}

			if (!preview)
            {
                if (damageWasWeak)
                {
					if (elementOfWeakness != Card.ECardElement.Neutral)
                    {
                        // Floaters appear only outside preview. A weakness outranks a resistance,
                        // and an element-specific message is used when one was found.
                        CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, this, ("WEAKNESS_" + elementOfWeakness.ToString().ToUpper()).Localise());
					}
					else
					{
						CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, this, "HUD_WEAKNESS".Localise());
					}
                }
				else if(damageWasResistant)
                {
					CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, this, "HUD_RESISTANT".Localise());
				}
            }

			// round corners!
			int incoming_damage = (int)Mathf.Round(incoming_delta * HealthModificationScaler.GetCombinedFactor(currentDefenseUps));

			float healthModification = 1.0f;

			if (source_effect && !preview)
            {
				var flurry_charge = source_effect.GetComponent<FlurryCharge>();
				if (flurry_charge)
				{
					// The absolute bonus is spread across a flurry: with an end value of 4, each
					// hit gets a quarter of it. Previews use the full bonus.
					healthModification = 1.0f / flurry_charge.EndValue;
				}
			}

			DealBaseDamagePercentage base_damage = source_effect as DealBaseDamagePercentage;
			if (base_damage)
			{
				incoming_damage += (int)Mathf.Round(HealthModificationScaler.GetCombinedAbsoluteValue(currentDefenseUps) * base_damage.Percentage * 0.01f * healthModification);
			}
			else
			{
				incoming_damage += (int)Mathf.Round(HealthModificationScaler.GetCombinedAbsoluteValue(currentDefenseUps) * healthModification);
			}

			// Scaled damage that turns into healing is clamped to 0.
			if (incoming_delta < 0 && incoming_damage > 0)
			{
				return 0;// no healing from biggy gun!
			}
			else if (incoming_delta > 0 && incoming_damage < 0)
			{
				return 0;	// no damage from hammer of duty!
			}

			return incoming_damage;
		}
		return incoming_delta;
	}
    #region Accuracy / Agility Methods
    private bool _Dodging;
	public bool Dodging
	{
		get { return _Dodging; }
		set { _Dodging = value; }
	}

	public void OnActionComplete()
	{
		// Clears any dodge decided by AttemptToDodge.
		Dodging = false;
	}

	public float GetAccuracy()
	{
		// Accuracy starts at 1 and each modifier adds its directed value, so 1 means no intended
		// miss chance.
		float accuracy = 1;
		List<AccuracyModifier> accuracyMods = GetActiveEffectsOfType<AccuracyModifier>(false);
		foreach (AccuracyModifier accuracyMod in accuracyMods)
        {
			accuracy += accuracyMod.DirectedValue;
        }
		return accuracy;
	}

	public float GetAgility()
	{
		// Agility starts at 0, so without modifiers there is no dodge chance.
		float agility = 0;
		List<AgilityModifier> agilityMods = GetActiveEffectsOfType<AgilityModifier>(false);
		foreach (AgilityModifier agilityMod in agilityMods)
		{
			agility += agilityMod.DirectedValue;
		}
		return agility;
	}

	public void AttemptToDodge(Combatant attacker)
	{
		// Two independent rolls, either of which sets Dodging. An attacker accuracy of 0.8 gives
		// about a 20 percent miss. An agility of 0.1 gives about a 10 percent dodge. Together that
		// is roughly 28 percent.
		float accuracy = attacker.GetAccuracy();
		float agility = GetAgility();
		Dodging = false;

		// miss or dodge
		if (accuracy < UnityEngine.Random.value)
			Dodging = true;

		// an agility of 1 does nothing
		// an agility of 2 will never miss
		// an agility of less than 1 increases % chance of miss
		if (agility > UnityEngine.Random.value)
			Dodging = true;
	}
    #endregion

    /// <summary>
    /// The card in play is checked first, then the waiting list, and the first limit break found is
    /// returned.
    /// </summary>
    public Card GetActiveLimitBreak()
    {
        if (CardInPlay && CardInPlay.LimitBreak)
            return CardInPlay;

		foreach (Card wating_card in CardsWaitingToFinish)
        {
			if (wating_card.LimitBreak)
            {
				return wating_card;
            }
        }

        return null;
    }

	/// <summary>
	/// While a limit break is active, charging is false and the result is the largest remaining
	/// fraction among its spawned time and notch charges. A TimeCharge at 0.25 with end value 8
	/// gives 0.75 and 6 seconds remaining. notches_remaining is not reset, so the caller's value
	/// acts as a floor. Otherwise charging is true and the result is the limit break card's Charge
	/// value, or 0.
	/// </summary>
	public float GetLimitBreakCharge(ref bool charging, ref float time_remaining, ref int notches_remaining)
	{
		var limitBreak = GetActiveLimitBreak();

		if (limitBreak)
        {
			charging = false;
			float max_percent = 0;
			time_remaining = 0;

			var spawnedEffects = limitBreak.Sequencer.GetSpawnedEffects();
			foreach (GameObject effect in spawnedEffects)
            {
				if (effect)
				{
					TimeCharge effectTimeCharge = effect.GetComponent<TimeCharge>();
					if (effectTimeCharge)
					{
						float effect_percent = 1.0f - effectTimeCharge.Value;
						max_percent = Mathf.Max(max_percent, effect_percent);
						float effect_time_remaining = effect_percent * effectTimeCharge.EndValue;
						time_remaining = Mathf.Max(effect_time_remaining, time_remaining);
					}
					NotchCharge effectNotchCharge = effect.GetComponent<NotchCharge>();
					if (effectNotchCharge)
					{
						float effect_percent = 1.0f - Mathf.Clamp01(effectNotchCharge.Value);
						max_percent = Mathf.Max(max_percent, effect_percent);
						// Notches remaining is the counter's end value minus its current value,
						// truncated to an int.
						int effect_notches_remaining = (int) (effectNotchCharge.ChargeCounter.EndValue - effectNotchCharge.ChargeCounter.CurrentValue);
						notches_remaining = Mathf.Max(notches_remaining, effect_notches_remaining);
					}

				}
			}
			return max_percent;
        }

		// Not charging or playing, full charge
		charging = true;
		if (CardInPlay && CardInPlay.LimitBreak)
			return 1;
		if (LimitBreakCard)
		{
			var limitBreakCharge = LimitBreakCard.GetComponent<Charge>();
			if (limitBreakCharge)
			{
				return limitBreakCharge.Value;
			}
		}
		return 0;
	}

    /// <summary>
    /// A freeze takes priority and has negative current values raised to 0. Otherwise values are
    /// reported only while a card is in play. Both stay 0 when neither applies.
    /// </summary>
    public void GetChargeNotches(ref int num_notches, ref int curr_notches)
    {
        num_notches = 0;
        curr_notches = 0;

		if (FrozenCharge)
		{
			num_notches = (int)FrozenCharge.ChargeCounter.EndValue;
			curr_notches = (int)FrozenCharge.ChargeCounter.CurrentValue;

			if (curr_notches < 0)
				curr_notches = 0;
		}
		else if(NotchCharge && CardInPlay)
		{
			num_notches = (int)NotchCharge.ChargeCounter.EndValue;
			curr_notches = (int)NotchCharge.ChargeCounter.CurrentValue;
		}
	}

	/// <summary>
	/// Sends the message to the active effects of every child card, then to this combatant's own.
	/// Objects without a handler are ignored. Only "AdvanceNotches" also flags card values for
	/// redraw.
	/// </summary>
	public void SendMessageToActiveEffects(string message)
	{
		if (message == "AdvanceNotches")
        {
			RefreshCardValues = true;
        }	
		List<Card> cards = GetComponentsInChildren<Card>().ToList();

		for (int i = 0; i < cards.Count; i++)
		{
			List<GameObject> activeEffects = cards[i].GetActiveEffects();

			for (int j = 0; j < activeEffects.Count; j++)
			{
				activeEffects[j].SendMessage(message, SendMessageOptions.DontRequireReceiver);
			}
		}

		// The combatant's effect list is copied before sending, so receivers that change it do not
		// disturb this loop.
		List<GameObject> combatantEffects = new List<GameObject>(GetActiveEffects());

		for (int i = 0; i < combatantEffects.Count; i++)
		{
			combatantEffects[i].SendMessage(message, SendMessageOptions.DontRequireReceiver);
		}
	}

	/// <summary>
	/// Clones the whole GameObject and gives the clone's Combatant the same performerParent
	/// reference.
	/// </summary>
	public GameObject Instantiate()
	{
		var go = UnityEngine.Object.Instantiate(gameObject);
		var combatant = go.GetComponent<Combatant>();
        combatant.performerParent.SetReference(this.performerParent.GetReference());
        return go;
	}

	public bool ShouldPreloadPerformer ()
	{
		return Performer == null; //Performer not setup in the prefab, instead will be dynamically loaded
	}
	#endregion

	#region internal class defs
	/// <summary>
	/// Serialised form used by GetConfig and LoadConfig. It holds card ids in deck order, the hand
	/// size, the limit break card id (empty for none) and the elements.
	/// </summary>
	class CombatantConfig : ConfigBase
	{
		public int cardsInHand;
		public string limitBreakCardPrefab;
		public List<Card.ECardElement> elements;

		// ordered list of card prefabs
		public List<string> cardPrefabs = new List<string>();
	}
	#endregion internal class defs
}
