/*
 * Base behaviour for a card effect that sits under a combatant or card. It holds serialized
 * settings, finds its status-effect particle prefab in Awake, decides whether a target may receive
 * the effect, and on application spawns visuals, primes turn and notch charge counters and ends
 * matching effects already on the target. The usual order is Awake (config patches, prefab
 * lookup), OnCreated (owner and sequencer), IsValidTarget, OnApply, per-frame Update, then
 * OnFinished, which reports to the sequencer or the enclosing EffectTarget. GetConfig and
 * LoadConfig carry three settings through CardEffectBaseConfig. Terminate and OnEvent end the
 * effect under rules looked up in CardManager.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Serialization;
using AdvancedInspector;
using Object = UnityEngine.Object;

public abstract class CardEffectBase : EvolutionTarget, IConfigResource
{
	public string title;

	[FormerlySerializedAs("InfoOverride")]
	[Inspect]
	[SerializeField]
	private string infoOverride;
	/// <summary>
	/// Falls back to the ability's name only when the serialized override is exactly the empty
	/// string and the ability sets overrideEffectInfo; a null override is returned as null.
	/// </summary>
	public string InfoOverride
	{
		get
		{
			if (infoOverride == string.Empty && Ability && Ability.overrideEffectInfo)
				return Ability.abilityName;
			return infoOverride;
		}
	}

	public bool DisplayTargetTypeInInfo = false;
	[HideInInspector]
	public CardSequencer Sequencer;

	protected Combatant _Owner;
	public Combatant Owner
	{
		get { return _Owner; }
	}

	[HideInInspector]
	public ArchetypeAbility Ability;

	[FormerlySerializedAs("EffectIcon")]
	public Card.ECardEffect StatusEffectType;
	public OnDemandGameObject onDemandStatusEffectPrefab;
	private GameObject statusEffectPrefab;
	[Inspect("HasStatusEffectPrefab")]
	public AttachmentPoint StatusEffectAttachment;
	[Inspect("HasStatusEffectPrefab")]
	public bool StatusEffectAttached = true;
	private ParticleSystemAutoDestroy StatusEffect;
	public bool permanent;
	protected bool applied;
	private Combatant AffectedCombatant { get; set; }

	/// <summary>
	/// Null when there is no sequencer or the sequencer holds no card, so callers must check before
	/// dereferencing.
	/// </summary>
	public Card Card
	{
		get
		{
			if (Sequencer && Sequencer.Card)
				return Sequencer.Card;
			return null;
		}
	}

	public bool Hidden { get; set; }
	public bool UseCustomIdle = false;
	[Inspect("ShouldUseCustomIdle")]
	public int CustomIdle;
	public Material CustomMaterial;

	private bool ShouldUseCustomIdle()
	{
		return UseCustomIdle;
	}

	/// <summary>
	/// Precedence: an explicit title is localised; otherwise a key is built from the status type,
	/// so a type X gives "EFFECT_X_INFO"; otherwise a visible placeholder containing the object
	/// name is returned.
	/// </summary>
	public string Title
	{
		get
		{
			if (title != string.Empty)
				return title.Localise();
			else if (StatusEffectType != Card.ECardEffect.None)
				return ("EFFECT_" + StatusEffectType.ToString().ToUpper() + "_INFO").Localise();
			else
				return string.Format("*** TEMP {0} ***", name);
		}
	}

	/// <summary>
	/// Uses the same key pattern as Title with an _ACTIVATE suffix, e.g. type X gives
	/// "EFFECT_X_ACTIVATE"; None yields an empty string.
	/// </summary>
	public string StatusEffectActivate
	{
		get
		{
			if (StatusEffectType != Card.ECardEffect.None)
				return ("EFFECT_" + StatusEffectType.ToString().ToUpper() + "_ACTIVATE").Localise();
			else
				return string.Empty;
		}
	}

	/// <summary>
	/// Only these three values round-trip through config; title, prefab, attachment and idle
	/// settings are not included.
	/// </summary>
	protected class CardEffectBaseConfig : ConfigBase
	{
		public Card.ECardEffect statusEffectType;
		public bool statusEffectAttached;
		public bool permanent;
	}

	/// <summary>
	/// Creates a base config when the caller passes null; otherwise it casts the caller's object,
	/// so a subclass can pass its own derived config and have these base fields filled. A
	/// non-derived object throws InvalidCastException.
	/// </summary>
	public virtual void GetConfig(ref ConfigBase o)
	{
		if (o == null)
			o = new CardEffectBaseConfig();

		CardEffectBaseConfig config = (CardEffectBaseConfig)o;
		config.statusEffectType = StatusEffectType;
		config.statusEffectAttached = StatusEffectAttached;
		config.permanent = permanent;
	}

	/// <summary>
	/// The cast accepts null but the first field read then throws, so o must be a
	/// CardEffectBaseConfig or derived instance.
	/// </summary>
	public virtual void LoadConfig(object o)
	{
		CardEffectBaseConfig config = (CardEffectBaseConfig)o;
		StatusEffectType = config.statusEffectType;
		StatusEffectAttached = config.statusEffectAttached;
		permanent = config.permanent;
	}

	[SerializeField]
	private ConfigId configId;
	/// <summary>
	/// Null until a ConfigId has been serialized or ResetId has run; OnApply compares these ids to
	/// find the same effect already on a target.
	/// </summary>
	public string Id
	{
		get { return configId == null ? null : configId.Value; }
	}
	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}
	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, so each new effect
	/// gets a fresh id.
	/// </summary>
	protected virtual void Reset()
	{
		ResetId();
	}

	public virtual void OnValidate()
	{
	}
	/// <summary>
	/// Config patches run before the prefab lookup. The prefab is resolved only when the loader
	/// exists and has the GUID registered; otherwise statusEffectPrefab stays null and OnApply
	/// spawns no visual.
	/// </summary>
	protected virtual void Awake()
	{
		ApplyConfigPatches();

		if (AsyncLevelLoader.Instance && onDemandStatusEffectPrefab != null && !onDemandStatusEffectPrefab.IsNull)
		{
			if (AsyncLevelLoader.Instance.OnDemandReferences.ContainsKey(onDemandStatusEffectPrefab.GUID))
			{
				OnDemandGameObject obj = AsyncLevelLoader.Instance.OnDemandReferences[onDemandStatusEffectPrefab.GUID] as OnDemandGameObject;
				if (obj != null)
					statusEffectPrefab = obj.GetReference();
			}
		}
	}

	/// <summary>
	/// The base stores the owner and sequencer; Owner feeds the faction checks in IsValidTarget and
	/// Update, and Sequencer feeds Card and OnFinished.
	/// </summary>
	public virtual void OnCreated(Combatant owner, CardSequencer sequencer, CardEffectBase cloned_from)
	{
		_Owner = owner;
		Sequencer = sequencer;
	}

	public virtual void OnCardUsed()
	{
	}

	public abstract void ApplyConfigPatches();

	private bool HasStatusEffectPrefab()
	{
		return onDemandStatusEffectPrefab != null && !onDemandStatusEffectPrefab.IsNull;
	}

	/// <summary>
	/// Runs a chain of rejections and returns true if none fires; targets without a Combatant
	/// always pass. Immunity rejections also set text_tag to an
	/// "EFFECT_IMMUNE_TO_&lt;TYPE&gt;_ACTIVATE" key for display.
	/// </summary>
	public virtual bool IsValidTarget(GameObject target, ref string text_tag, Card card)
	{
		Charge charge = GetComponent<Charge>();
		Combatant combatant = target.GetComponent<Combatant>();
		if (combatant)
		{
			if (card)
			{
				// Shield blocking applies only to attack or debuff cards aimed at another faction.
				// With a shield up and no PIERCE tag, non-damage effects are rejected. Damage
				// effects carrying a status type are rejected unless that type is in
				// NotBlockedByShields, while plain damage with type None passes.
				if (card.CardType == Card.ECardType.Attack || card.CardType == Card.ECardType.DeBuff)
				{
					if (Owner && combatant.Faction != Owner.Faction)
					{
						bool dealing_damage = this is DealDamageBase;
						
						if (combatant.CurrentShield != null)
						{
							Tags card_tags = card.GetComponent<Tags>();
							bool pierce = false;
							// Tag names are matched against the upper-cased enum name, so the tag
							// must be stored in upper case.
							if (card_tags && card_tags.Names.Contains(Card.ECardDamageType.Pierce.ToString().ToUpper()))
							{
								pierce = true;
							}

								if (!pierce)
								{
									if (dealing_damage)
									{
										if (StatusEffectType != Card.ECardEffect.None)
										{
											if (!CardManager.Instance.NotBlockedByShields.Contains(StatusEffectType))
												return false;
										}
									}
									else
									{
										return false;
									}
								}
							
						}
					}
				}
			}

			// A Shield effect that has an ability is refused when its buffed value is below the
			// current shield's remaining health, e.g. 30 against 50 fails, while 50 against 50
			// passes.
			if (combatant.CurrentShield)
			{
				Shield i_am_shield = this as Shield;
				if (i_am_shield != null)
				{
					if
						(Ability != null)
						if (i_am_shield.BuffedValue < combatant.CurrentShield.CurrentHealth)
							return false;
				}
			}

			HealthComponent health = target.GetComponent<HealthComponent>();
			// While a target is resurrecting, only Resurrect effects may land on it.
			if (health && health.Resurrecting && (this as Resurrect) == null)
			{
				return false;
			}

			// Elemental immunity is ignored for any element the combatant currently has an applied
			// weakness to.
			foreach (Card.ECardElement element in combatant.Elements)
			{
				if (!combatant.AppliedElementalWeaknesses.Contains(element) && CardManager.Instance.HasElementalImmunity(element, StatusEffectType))
				{
					text_tag = string.Format("EFFECT_IMMUNE_TO_{0}_ACTIVATE", StatusEffectType.ToString().ToUpper());
					return false;
				}
			}

			// Each active effect can block this one either through CardManager's status immunity
			// table or, for Immune effects, when ImmuneTo equals this effect's type.
			List<CardEffectBase> existing = combatant.GetActiveEffectsOfType<CardEffectBase>(true);
			foreach (CardEffectBase active_effect in existing)
			{
				Immune immune = active_effect as Immune;
				bool immune_to_effect = false;
				if (immune)
				{
					immune_to_effect = immune.ImmuneTo == StatusEffectType;
				}
				if (CardManager.Instance.HasStatusEffectImmunity(active_effect.StatusEffectType, StatusEffectType) || immune_to_effect)
				{
					text_tag = string.Format("EFFECT_IMMUNE_TO_{0}_ACTIVATE", StatusEffectType.ToString().ToUpper());
					return false;
				}

			}
		}
		else
		{
			Card card_target = target.GetComponent<Card>();
		}

		return true;
	}

	/// <summary>
	/// Only acts while a status visual exists.
	/// </summary>
	public virtual void Update()
	{
		if (StatusEffect)
		{
			Combatant limitBreaker = Game.Instance.GetCombatantPerformingLimitBreak();
			if (limitBreaker)
			{
				// During a limit break, the performer's own limit-break card keeps its visual
				// shown.
				if (limitBreaker == Owner && Card && Card.LimitBreak)
				{
					StatusEffect.gameObject.SetActive(true);
				}
				else
				{
					Shield shield = this as Shield;
					bool should_show = false;
					if (Owner && Owner.Faction == limitBreaker.Faction)
					{
						should_show = true;
					}
					// Other visuals are hidden, except shields whose owner is not on the limit
					// breaker's faction: for those both conditions are false, so their state is
					// left unchanged.
					if (shield == null || should_show)
					{
						// AudioSources are destroyed before hiding, so the visual is silent when
						// it is re-enabled after the break.
						if (StatusEffect.gameObject.activeSelf)
						{
							AudioSource[] sources = StatusEffect.GetComponentsInChildren<AudioSource>();
							foreach (AudioSource source in sources)
							{
								Destroy(source);
							}
						}
						StatusEffect.gameObject.SetActive(false);
					}
				}
			}
			else
			{
				// With no limit break in progress the visual is forced back on every frame.
				StatusEffect.gameObject.SetActive(true);
			}
		}
	}

	/// <summary>
	/// The combatant defaults to the effect's parent. When the target is a card with a button, it
	/// switches to the card's owner and plays deck particles instead.
	/// </summary>
	public virtual void OnApply(GameObject target)
	{
		applied = true;
		Combatant combatant = transform.parent.GetComponent<Combatant>();
		Card card = target.GetComponent<Card>();
		if (card && card.CardButton)
		{
			combatant = card.Owner;
			CardTargeting targeting = GetComponent<CardTargeting>();
			// "None" is treated like an empty name; speed-warp effects then fall back to Haste or
			// Slow particles.
			if (targeting && targeting.DeckEffectorParticles != string.Empty && targeting.DeckEffectorParticles != "None")
			{
				card.CardButton.CreateParticleEffect(targeting.DeckEffectorParticles, true);
			}
			else
			{
				CardSpeedWarp speedWarp = this as CardSpeedWarp;
				if (speedWarp)
				{
					if (speedWarp.SpeedUp)
					{
						card.CardButton.CreateParticleEffect("Haste", true);
					}
					else
					{
						card.CardButton.CreateParticleEffect("Slow", true);
					}
				}
			}
		}

		if (combatant && combatant.Performer)
		{
			if (combatant.UI && StatusEffectType != Card.ECardEffect.None)
				combatant.UI.StatusEffectsChanged = true;

			// A visual is spawned only if Awake resolved the prefab. A missing attachment point
			// falls back to the performer's slot.
			if (statusEffectPrefab != null)
			{
				GameObject new_status_effect = Instantiate(statusEffectPrefab);
				if (new_status_effect)
				{
					StatusEffect = new_status_effect.GetComponent<ParticleSystemAutoDestroy>();
					if (StatusEffect == null)
						StatusEffect = new_status_effect.AddComponent<ParticleSystemAutoDestroy>();
					if (StatusEffect)
					{
						Transform attachment = combatant.Performer.GetAttachment(StatusEffectAttachment);
						if (attachment == null)
							attachment = combatant.Performer.Slot.transform;
						if (StatusEffectAttached)
						{
							// Attached visuals sit at zero local offset. ArenaCentre ones are then
							// reparented to the slot while keeping their world pose, so they stay
							// at that point without following it.
							StatusEffect.transform.SetParent(attachment, false);
							StatusEffect.transform.localPosition = Vector3.zero;
							StatusEffect.transform.localRotation = Quaternion.identity;

							if (StatusEffectAttachment == AttachmentPoint.ArenaCentre)
							{
								StatusEffect.transform.SetParent(combatant.Performer.Slot.transform, true);
							}

							// Add scaler if there's not an ignore scale component
							if (StatusEffect.gameObject.GetComponent<IgnoreScale>() == null)
							{
								ParticleSystemScale scaleComponent = StatusEffect.gameObject.AddComponent<ParticleSystemScale>();
								scaleComponent.AddInfluencer(combatant.Performer.transform);
							}
						}
						else
						{
							// Unattached visuals copy the attachment pose once and are parented to
							// the slot, keeping their world transform.
							StatusEffect.transform.position = attachment.position;
							StatusEffect.transform.rotation = attachment.rotation;

							// Prevent scaling
							StatusEffect.transform.SetParent(combatant.Performer.Slot.transform, true);
						}
					}
				}
			}
		}

		TurnCharge turn_charge = GetComponent<TurnCharge>();
		if (turn_charge && Sequencer)
		{
			// Setting the counter to -1 restarts the duration. GetEffectInfo clamps negatives to
			// 0, so with EndValue 3 the display shows 3 remaining.
			switch (turn_charge.WhichCombatant)
			{
				case TurnCharge.EWhichCombatant.Caster:
					// Caster mode reads Sequencer.Card.Owner, so it needs a card on the sequencer.
					turn_charge.ChargeCombatant = Sequencer.Card.Owner;
					turn_charge.ChargeCounter.CurrentValue = -1;
					break;

				case TurnCharge.EWhichCombatant.Target:
					turn_charge.ChargeCombatant = combatant;

					DestroyCard destroyCard = this as DestroyCard;

					// For Target mode the counter is not restarted for DestroyCard effects or when
					// the target's card in play is waiting to finish.
					if (destroyCard == null)
					{
						if (combatant != null && combatant.CardInPlay != null)
						{
							if (combatant.CardInPlay.CurrentState != Card.ECardState.WaitingToFinish)
							{
								turn_charge.ChargeCounter.CurrentValue = -1;
							}
						}
					}

					break;
			}
		}

		NotchCharge notch_charge = GetComponent<NotchCharge>();
		// The notch counter is not restarted for limit-break cards.
		if (notch_charge && Card && !Card.LimitBreak)
		{
			notch_charge.ChargeCounter.CurrentValue = -1;
		}

		FlurryCharge flurry_charge = GetComponent<FlurryCharge>();
		if (flurry_charge)
		{
			flurry_charge.CalculateHits(this, target);
		}

		// Check status effects that it should terminate
		List<CardManager.StatusEffectTerminateData.Item> effect_to_terminates = GetEffectsToTerminate();

		// Scans the target's active effects that have an ability and share this Id. The terminate
		// rule is chosen by the existing effect's status type among the rules for this effect's
		// type.
		AffectedCombatant = target.GetComponent<Combatant>();
		if (AffectedCombatant)
		{
			List<CardEffectBase> effects_to_destroy = new List<CardEffectBase>();
			List<CardEffectBase> existing = AffectedCombatant.GetActiveEffectsOfType<CardEffectBase>(false);
			foreach (CardEffectBase active_effect in existing)
			{
				if (active_effect.Ability)
				{
					if (Id == active_effect.Id)
					{
						CardManager.StatusEffectTerminateData.Item terminator = effect_to_terminates.Find(x => x.EffectType == active_effect.StatusEffectType);
						if (terminator != null)
						{
							Charge charge = active_effect.GetComponent<Charge>();
							if (terminator.DestroyMode == EStatusEffectDestroyMode.FillCharge && charge)
							{
								// FillCharge adds exactly the remaining amount, e.g. EndValue 5
								// and current 2 adds 3, completing the charge.
								charge.AddCharge(charge.ChargeCounter.EndValue - charge.ChargeCounter.CurrentValue);
							}
							else if (terminator.DestroyMode == EStatusEffectDestroyMode.DestroyCard)
							{
								effects_to_destroy.Add(active_effect);
							}

							if (terminator.TextTag != string.Empty)
							{
								CombatantLog.CreateFloater(Game.FloatyTextType.Generic, AffectedCombatant, terminator.TextTag.Localise());
							}

							if (terminator.SoundEffect)
							{
								Performer.PlaySound(terminator.SoundEffect, Game.Instance.CentreMarker.transform.position, 0);
							}
						}
					}
					else
					{
						continue;
					}
				}
				
			}

			// Effects to destroy are collected first and finished after the scan, so OnFinished
			// callbacks do not run while the list is being walked.
			foreach (CardEffectBase effect in effects_to_destroy)
			{
				effect.OnFinished();
				Destroy(effect.gameObject);
			}
		}	
	}

	/// <summary>
	/// Virtual so subclasses can supply their own termination rules; the base looks them up by this
	/// effect's status type.
	/// </summary>
	public virtual List<CardManager.StatusEffectTerminateData.Item> GetEffectsToTerminate()
	{
		return CardManager.Instance.GetStatusEffectsToTerminate(StatusEffectType);
	}

	public virtual void OnDamaged()
	{
	}

	/// <summary>
	/// The base effect counts as finished immediately; lasting effects override this.
	/// </summary>
	public virtual bool IsFinished()
	{
		return true;
	}

	/// <summary>
	/// Reads transform.parent directly, so the effect must have a parent. The sequencer is notified
	/// if present; otherwise the nearest EffectTarget above is.
	/// </summary>
	public virtual void OnFinished()
	{
		// Refresh UI if it has a status effect
		Combatant combatant = transform.parent.GetComponent<Combatant>();
		if (combatant && combatant.UI && StatusEffectType != Card.ECardEffect.None)
			combatant.UI.StatusEffectsChanged = true;

		if (Sequencer)
		{
			Sequencer.OnEffectFinished(this);
		}
		else
		{
			EffectTarget target = GetComponentInParent<EffectTarget>();
			if (target)
			{
				target.OnEffectRemoved(this);
			}
		}

		if (StatusEffect)
		{
			StatusEffect.ShutDown();
		}

		CardTargeting targeting = GetComponent<CardTargeting>();
		Card card = GetComponentInParent<Card>();
		// Shutdown mirrors OnApply's choice: the named deck particle, else Haste or Slow for speed
		// warps. The card here is found by searching the parents.
		if (targeting && targeting.DeckEffectorParticles != null && card && card.CardButton)
		{
			if (targeting && targeting.DeckEffectorParticles != string.Empty && targeting.DeckEffectorParticles != "None")
			{
				card.CardButton.ShutdownParticleEffect(targeting.DeckEffectorParticles);
			}
			else
			{
				CardSpeedWarp speedWarp = this as CardSpeedWarp;
				if (speedWarp)
				{
					if (speedWarp.SpeedUp)
					{
						card.CardButton.ShutdownParticleEffect("Haste");
					}
					else
					{
						card.CardButton.ShutdownParticleEffect("Slow");
					}
				}
			}
		}
	}

	/// <summary>
	/// Stops the visual without notifying the sequencer or target, unlike OnFinished.
	/// </summary>
	public void ShutdownParticles()
	{
		if (StatusEffect)
		{
			StatusEffect.ShutDown();
		}
	}

	/// <summary>
	/// The enum's integer value indexes PerkCardDetailsString, so that array must follow the enum's
	/// order.
	/// </summary>
	public virtual string GetNameAndValue(int level)
	{
		if (StatusEffectType == Card.ECardEffect.None)
		{
			return string.Empty;
		}
		else
		{
			return LocalisationManager.Instance.GetLocalisedText(CardManager.Instance.PerkCardDetailsString[(int)StatusEffectType]);
		}
	}

	public virtual string GetEffectInfoValue(int level)
	{
		return string.Empty;
	}
	public virtual string GetEffectName()
	{
		if (StatusEffectType == Card.ECardEffect.None)
		{
			return string.Empty;
		}
		else
		{
			return StatusEffectType.ToString().ToUpper();
		}
	}

	/// <summary>
	/// Builds localised info text. Counts come from TurnCharge or NotchCharge; if both exist, the
	/// notch values overwrite the turn ones. Remaining is EndValue minus the clamped current value,
	/// e.g. 3 minus 1 gives 2. Format argument {0} is the count and {1} the value string.
	/// </summary>
	public virtual string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
{
		if (targeting is CombatantTargeting || targeting is CardTargeting)
		{
			TurnCharge turnCharge = GetComponent<TurnCharge>();
			NotchCharge notchCharge = GetComponent<NotchCharge>();

			if (turnCharge || notchCharge)
			{
				int numTotalCounter = 0;
				int currentCounter = 0;
				// Notch charges are labelled TURNS and turn charges ACTIONS; these words pick the
				// localisation key suffix.
				string timeType = notchCharge != null ? "TURNS" : "ACTIONS";
				if (turnCharge)
				{
					numTotalCounter = (int)turnCharge.EndValue;
					float value = turnCharge.ChargeCounter.CurrentValue;
					if (value < 0){
						value = 0;
					}
					currentCounter = (int)(turnCharge.EndValue - value);
				}
				if (notchCharge)
				{
					numTotalCounter = (int)notchCharge.EndValue;
					float value = notchCharge.ChargeCounter.CurrentValue;
					if (value < 0) {
						value = 0;
					}
					currentCounter = (int)(notchCharge.EndValue - value);
				}

				string valueString = GetEffectInfoValue(level);
				Card.ECardEffect type = StatusEffectType;
				if (type != Card.ECardEffect.None)
				{
					string name = type.ToString().ToUpper();

					// A DefenceUp scaler with exactly one element buff appends that element,
					// giving a key such as "EFFECT_DEFENCEUP_<ELEMENT>_...".
					HealthModificationScaler hms_effect = this as HealthModificationScaler;
					if (hms_effect != null)
					{
						if (type == Card.ECardEffect.DefenceUp)
						{
							List<Card.ECardElement> element_types = new List<Card.ECardElement>();
							foreach (BuffType buff in hms_effect.BuffTypes)
							{
								if (buff.IsElement())
								{
									element_types.Add(buff.Element);
								}
							}

							if (element_types.Count == 1)
							{
								name += "_" + element_types[0].ToString().ToUpper();
							}
						}
					}

					if (targeting is CombatantTargeting)
					{
						if (active)
						{
							return string.Format(("EFFECT_" + name + "_ACTIVE_" + timeType).Localise(), currentCounter, valueString);
						}
						else
						{
							if (DisplayTargetTypeInInfo)
								return string.Format(("EFFECT_" + name + "_" + timeType + "_" + targeting.TargetMode.ToString().ToUpper()).Localise(), currentCounter, valueString);
							else
								return string.Format(("EFFECT_" + name + "_" + timeType).Localise(), currentCounter, valueString);
						}
					}
					else if (targeting is CardTargeting)
					{
						if (active)
						{
							return string.Format(("EFFECT_" + name + "_ACTIVE_" + timeType).Localise(), currentCounter, valueString);
						}
						else
						{
							// Inactive card effects show the total duration rather than the
							// remaining count.
							return string.Format(("EFFECT_" + name + "_CARD_" + timeType).Localise(), numTotalCounter, valueString);
						}
					}
				}
				else if (targeting is CardTargeting)
				{
					// Typeless card effects with deck text show that text followed by a
					// "<TIME>_REMAINING" line.
					if ((targeting as CardTargeting).DeckEffectorText != string.Empty)
					{
						return (targeting as CardTargeting).DeckEffectorText.Localise() + ": " + (string.Format((timeType + "_REMAINING").Localise(), currentCounter, valueString));
					}
				}
			}
			else
			{
				Card.ECardEffect type = StatusEffectType;
				if (type != Card.ECardEffect.None)
				{
					return Title;
				}
				else if (targeting is CardTargeting)
				{
					if ((targeting as CardTargeting).DeckEffectorText != string.Empty)
					{
						return (targeting as CardTargeting).DeckEffectorText.Localise();
					}
				}
			}
		}

		// Fallback for other targeting types or unmatched cases; null and empty titles both give
		// an empty string.
		if (title != null && title != string.Empty)
			return title.Localise();
		else
			return string.Empty;
	}

	/// <summary>
	/// Neutral AI weight; subclasses override it to rank their effects.
	/// </summary>
	public virtual float GetAIScore()
	{
		return 1.0f;
	}

	/// <summary>
	/// FillCharge completes the charge, and DestroyCard finishes and destroys the effect; any other
	/// mode only shows the text and plays the sound. Unity's Destroy is deferred, so the parent
	/// lookup for the floater still works afterwards.
	/// </summary>
	public void Terminate(EStatusEffectDestroyMode destroy_mode, string text_tag, AudioClip sound_effect)
	{
		Charge charge = GetComponent<Charge>();
		if (destroy_mode == EStatusEffectDestroyMode.FillCharge && charge)
		{
			charge.AddCharge(charge.ChargeCounter.EndValue - charge.ChargeCounter.CurrentValue);
		}
		else if (destroy_mode == EStatusEffectDestroyMode.DestroyCard)
		{
			OnFinished();
			Destroy(gameObject);
		}

		if (text_tag != string.Empty)
		{
			Combatant combatant = GetComponentInParent<Combatant>();
			if (combatant)
			{
				CombatantLog.CreateFloater(Game.FloatyTextType.Generic, combatant, text_tag.Localise());
			}
		}

		if (sound_effect)
		{
			Performer.PlaySound(sound_effect, Game.Instance.CentreMarker.transform.position, 0);
		}
	}

	public enum EEffectEvent
	{
		HealthDamageTaken,
	}

	/// <summary>
	/// Fetches the terminate rules for the event and applies each one whose effect type equals this
	/// effect's; several matching rules each trigger Terminate.
	/// </summary>
	public virtual void OnEvent(EEffectEvent event_type)
	{
		List<CardManager.StatusEffectTerminateData.Item> valid_events = CardManager.Instance.GetStatusEffectsToTerminate(event_type);

		foreach (CardManager.StatusEffectTerminateData.Item i in valid_events)
		{
			if (i.EffectType == StatusEffectType)
				Terminate(i.DestroyMode, i.TextTag, i.SoundEffect);
		}
	}
}
