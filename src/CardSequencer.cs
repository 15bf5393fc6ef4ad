using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;
using AdvancedInspector;

[DisallowMultipleComponent]
public class CardSequencer : MonoBehaviour, IDataChanged
{
    public enum TriggerType
    {
        OnCast,
        OnCharged,
        ActionEvent,
        EffectFinished,
        OnOwnerDeath,
        OnPerk
    }

    [Inspect]
    public List<CardSequenceElement> Sequencer;

    public List<CardSequenceElement> NewSequencerElements;


	// a card sequencer can spawn multiple effects, this list keeps track of which ones have been spawned
	// further card sequencers dont get spawned until all existing effects are destroyed
	private List<GameObject> SpawnedEffects = new List<GameObject>();

	private Card _Card;
    public Card Card { get { return _Card; } }

    private ActionBase _Action;
    public ActionBase Action { get { return _Action; } }


    public event GenericEventHandler OnDataChanged;

    public void DataChanged()
    {
    }

    public List<GameObject> GetSpawnedEffects()
	{
		return SpawnedEffects;
	}

	protected void Awake()
	{
        _Card = GetComponent<Card>();
        _Action = GetComponent<ActionBase>();

        NewSequencerElements = new List<CardSequenceElement>();

        foreach(CardSequenceElement element in Sequencer)
        {
            element.Init();
        }

        ValidateFollowOnEffects();
    }

	void OnValidate()
	{
		for(int i = 0; i < Sequencer.Count; ++i)
		{
			if(Sequencer[i] != null && Sequencer[i].Engine == null)
			{
				Sequencer[i].Engine = this;
			}

			if (Sequencer[i].WhenToTrigger == TriggerType.ActionEvent)
			{
				List<string> events = new List<string>();
				ActionBase action = GetComponent<ActionBase>();
				if (action)
				{
					action.GetAcceptedOutputEvents(ref events);
				}
				if (!events.Contains(Sequencer[i].SourceActionEvent))
				{
					APPDebug.LogError("Card Sequencer is expecting and event called \"" + Sequencer[i].SourceActionEvent + "\" but the card doesnt have one : " + this);
				}
			}

			foreach (var effect in Sequencer[i].TargetEffects)
			{
				if (effect == null)
				{
					APPDebug.LogError("Card Sequencer has a null entry in TargetEffects " + this);
				}
			}
		}

		CardSequencer[] sequencers = GetComponents<CardSequencer>();
		if (sequencers.Length > 1)
		{
			APPDebug.LogError("Card " + gameObject.name + " has more than one card sequencer");
		}

        ValidateFollowOnEffects();
    }

	void OnDestroy()
	{
		List<CardTargeting> targets = Card.GetEffectsToCast<CardTargeting>();

		foreach (CardTargeting effect in targets)
		{
			if (effect)
			{
				List<GameObject> to_targets = effect.GetCachedTargets();
				if (to_targets != null)
				{
					foreach (GameObject target in to_targets)
					{
						if (target != null)
						{
							Card card = target.GetComponent<Card>();
							if (card && card.CardButton)
							{
								if (effect.TargetFaction == Targeting.ETargetFaction.Ally)
                                    card.CardButton.ShutdownParticleEffect("TargetedFriendly", true);
                                else
                                    card.CardButton.ShutdownParticleEffect("Targeted", true);
                            }
						}
					}
				}
			}
		}
	}

    private void ValidateFollowOnEffects()
    {
    }

    public void FireCardTrigger(TriggerType trigger_type)
    {
        if (Action)
        {
            switch (trigger_type)
            {
                case TriggerType.OnCast:
                    {
                        // this means the card has been published to the sequencer, but not actually cast yet. i.e we now have to go and perform the charge action
                        Action.FireEvent("BeginCharging");
                        break;
                    }
                case TriggerType.OnCharged:
                    {
                        // just before the targets are applied, check for dodging and target limiting
                        CheckForTargetsDodging();

                        // It is necessary to update the buffs here because various effect might have been added to/removed from the card
                        // because the adventuring party state changed, without updating the effect sequencer those changes wouldnt be reflected
                        // in any effects that were subsequently created.
                        Card.UpdateBuffs();      
                        
                        // we have to lock in any structural changes to damage and heal based on the state of the grid
                        DealBaseDamagePercentage[] damages = Card.GetComponentsInChildren<DealBaseDamagePercentage>(true);
                        // Locks damage and heal values now, after buffs are updated, so later grid
                        // changes do not alter this cast.
                        foreach(DealBaseDamagePercentage damage in damages)
                        {
                            damage.LockInCachedValue();
                        }

                        HealBasePercentage[] heals = Card.GetComponentsInChildren<HealBasePercentage>(true);
                        foreach (HealBasePercentage heal in heals)
                        {
                            heal.LockInCachedValue();
                        }

						// remove all existing effects. This means any follow on effects (on the card becoming charged) will override duplicates
                        if(Card)
                        {
							List<CardEffectBase> effects = Card.GetActiveEffectsOfType<CardEffectBase>(false);
							foreach(CardEffectBase effect in effects)
							{
								Card.OnEffectRemoved(effect);
								Destroy(effect.gameObject);
							}
						}

                        // perform the action that is attached to the card
                        Action.FireEvent("PerformAction");
                        break;
                    }
            }
        }

        // then trigger the card sequencer
        foreach (CardSequenceElement element in Sequencer)
        {
            if (element.WhenToTrigger == trigger_type)
            {
                element.Fire();

                // Dodges are rechecked after each OnCast or OnCharged element because those
                // elements can apply instant effects that change dodging.
                if (trigger_type == TriggerType.OnCharged || trigger_type == TriggerType.OnCast)
                {
                    // need to check for dodges caused by instant effects too
                    CheckForTargetsDodging();
                }
            }
        }

        AddNewElements();
    }

    public void FireActionTrigger(string trigger_name)
    {
        foreach (CardSequenceElement element in Sequencer)
        {
            if (element.WhenToTrigger == TriggerType.ActionEvent && element.SourceActionEvent == trigger_name)
            {
                element.Fire();
            }
        }

        AddNewElements();
    }

    public void OnEffectFinished(CardEffectBase effect)
    {
        EffectTarget target = effect.GetComponentInParent<EffectTarget>();
        if (target)
        {
            target.OnEffectRemoved(effect);
        }

        foreach (CardSequenceElement element in Sequencer)
        {
            // Matches by GameObject, so clones get their own element with SourceEffect pointing at
            // the clone.
            if (element.WhenToTrigger == TriggerType.EffectFinished && 
                element.SourceEffect != null && element.SourceEffect.gameObject == effect.gameObject)
            {
                element.Fire();
            }
        }

        AddNewElements();

        // Removal comes last so the effect still counts as spawned while its follow-on elements
        // fire and spawn replacements, keeping the card from being destroyed in between.
        SpawnedEffects.Remove(effect.gameObject);
    }

    private void AddNewElements()
    {
        // Runs after every trigger loop, so elements created while firing never fire in the same
        // pass that created them.
        foreach (CardSequenceElement element in NewSequencerElements)
        {
            Sequencer.Add(element);
        }

        NewSequencerElements.Clear();
    }

    public bool IsActionFinished()
    {
        bool action_finished = true;

        // this will be null if this is a debug card
        if (Action && Action.CurrentState != ActionBase.State.Inactive)
        {
            action_finished = false;
        }

        return action_finished;
    }

    void Update()
    {
		// iterate backwards, because as effects are destroyed they are removed from the list (it is possible for effects to destroy other effects)
		for (int i = SpawnedEffects.Count-1; i >= 0; i--)
		{
			GameObject effect = SpawnedEffects[i];
			if (effect == null)
			{
				SpawnedEffects.RemoveAt(i);
			}
		}

        if (Card)
        {
            if (Card.CurrentState == Card.ECardState.PerformingAction && IsActionFinished())
            {
                Card.OnActionFinished();
            }

            // A card waits here until every effect it spawned is gone, so an effect that never
            // ends keeps the card alive.
            if (Card.CurrentState == Card.ECardState.WaitingToFinish && SpawnedEffects.Count == 0)
            {
                Destroy(gameObject);
            }
        }
    }

    // apply the given effect
    public void ApplyEffectToTargets(GameObject effect)
    {
        bool reset_combo_timing_and_play_sound = false;
        bool is_perk = false;
        string floaty_text = string.Empty;

        PerkActivator perk_activtor = GetComponent<PerkActivator>();

        // A perk effect is dropped entirely unless the card's PerkActivator is perked up.
        if (effect.GetComponent<Perk>())
        {
            is_perk = true;
            if (perk_activtor == null || !perk_activtor.PerkedUp)
            {
                // If it doesnt have a perk activator then its not a valid perk effect
                return;
            }
        }

        HealthModifier health_modifier = effect.GetComponent<HealthModifier>();
        // Critical-capable health or shield effects count as perks for feedback only; they are
        // never dropped by the check above.
        if (health_modifier && health_modifier.CanCritical)
        {
            is_perk = true;
        }

        Shield shield_modifier = effect.GetComponent<Shield>();
        if(shield_modifier && shield_modifier.CanCritical)
        {
            is_perk = true;
        }

        // Needs to be a combo/critical or a perk as well as being perked up.
        if (is_perk && perk_activtor && perk_activtor.PerkedUp)
        {
            reset_combo_timing_and_play_sound = true;
            floaty_text = perk_activtor.ActivationText;
        }

        // must call get targets before turning off the particle effects (becasue they are cached)
        Targeting targeting = effect.GetComponent<Targeting>();
        List<GameObject> targets = new List<GameObject>();
        if (targeting)
        {
            targets = targeting.GetTargets();

            CardTargeting card_targeting = targeting as CardTargeting;
            if(card_targeting)
            {
                foreach (GameObject target in targets)
                {
                    if (target != null)
                    {
                        Card card = target.GetComponent<Card>();
                        if (card && card.CardButton)
                        {
                            if (card_targeting.TargetFaction == Targeting.ETargetFaction.Ally)
                                card.CardButton.ShutdownParticleEffect("TargetedFriendly", false);
                            else
                                card.CardButton.ShutdownParticleEffect("Targeted", false);
                        }
                    }
                }
            }
        }

        // Only activate if all targets have the valid status condition
        ActivationCondition activation_condition = effect.GetComponent<ActivationCondition>();
        // With AllTargets set, one invalid target blocks the effect for every target; otherwise
        // invalid targets are filtered one by one below.
        if (activation_condition && activation_condition.AllTargets)
		{
			bool all_targets_valid = true;

			foreach (GameObject target in targets)
			{
				string ignored_failure_reason = string.Empty;
				if (!activation_condition.IsValidTarget(target, ref ignored_failure_reason, Card))
				{
					all_targets_valid = false;
				}
			}

			// if the status condition failed then don't let this effect apply to any targets
			if (!all_targets_valid)
			{
				targets.Clear();
			}
		}

        // find all the effects that we intend to cast (NOTE this must come after the cached particle effects have been shut down)
        // annoyingly this has to be done outside of the lamda because of a weirdness in how it seems to do a snapshot of the given method and subsequently
        // the array gets "updated" incrrectly when we do the next block of stuff - causing unity to crash.
        CardEffectBase[] card_effects = effect.GetComponents<CardEffectBase>();


        bool play_missed_sound = false;

        // filter out targets that we cant cast on, or have dodged our effects
        targets.RemoveAll(x =>
		{
			if (x == null)
			{
				return true;
			}

			Combatant target_combatant = x.GetComponent<Combatant>();
            Card target_card = x.GetComponent<Card>();
			// Filter for targets that do not meet our status conditionals
            if (activation_condition)
            {
                string floatyText = string.Empty;
                if (!activation_condition.IsValidTarget(x, ref floatyText, Card))
                {
                    return true;
                }
            }

            // filter for targets that we cant cast on -  and display floater text saying why
            foreach (CardEffectBase ce in card_effects)
			{
                string failure_reason = string.Empty;
				if(!ce.IsValidTarget(x, ref failure_reason, Card))
				{
					if (target_combatant)
					{
						if (failure_reason != string.Empty)
						{
							CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, target_combatant, StringExtension.Localise(failure_reason));
						}
					}
					return true;
				}
			}

			// filter out dodging targets that dont have the FlurryCharge component
			if ((target_combatant && target_combatant.Dodging) || (target_card && target_card.Owner.Dodging))
			{
				FlurryCharge flurry_charge = effect.GetComponent<FlurryCharge>();
				if (flurry_charge == null)
				{
					if (target_combatant)
					{
						target_combatant.SendMessageToActiveEffects("HitTaken");
						CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, target_combatant, "HUD_MISS".Localise());
                    }
					
					

                    // make a sound when this card missed, unless the weapon's impact effect already plays one
                    bool missed_sound = true;

                    if (_Card && _Card.Owner)
                    {
                        GameObject weapon = _Card.Owner.GetWeapon(_Card.onDemandWeaponPrefab.GetReference());
                        if (weapon)
                        {
                            ParticleProjectile pp = weapon.GetComponent<ParticleProjectile>();

                            // Index 2 of the projectile's effects is treated as the impact; when
                            // it already has impact sounds the separate miss sound is skipped.
                            if(pp && pp.Effects.Length > 2 && pp.Effects[2].ImpactSoundEffects != null && pp.Effects[2].ImpactSoundEffects.Count > 0)
                            {
                                missed_sound = false;
                            }
                        }
                    }

                    if(missed_sound)
                        play_missed_sound = true;

                    return true;
				}
			}
			return false;
		});
		// The miss sound plays at most once per call regardless of how many targets dodged.
		if(play_missed_sound)
		{
            SoundManager.Instance.PlaySound(SoundManager.ESound.ATTACK_MISSED);
		}

		// if we didnt cast on any targets, then destroy thee effect (otherwise we could end up casting on 100 targets)
		if(targets.Count == 0)
		{
			Destroy(effect);
			return;
		}

		// apply the original effect to the first target
		ApplyEffectToTarget(effect, targets[0], effect);

		// apply clones of the effects to the rest of the targets
		for (int i = 1; i < targets.Count; ++i)
		{
			// Each clone copies the effect as it stands after the original was activated and
			// attached, so it is instantiated from the already-applied template rather than a
			// fresh prefab.
			GameObject go = GameObject.Instantiate(effect);

			// we might not have the original framework (e.g this could be a debug card) so we manually need to call the setup methods
			CardEffectBase original_effect = effect.GetComponent<CardEffectBase>();
			CardEffectBase new_effect = go.GetComponent<CardEffectBase>();
			if (original_effect && new_effect)
			{
				// Clones share the original's owner and sequencer; without this call a clone would
				// have no owner when the normal setup path is not present.
				new_effect.OnCreated(original_effect.Owner, original_effect.Sequencer, original_effect);
			}

			ApplyEffectToTarget(go, targets[i], effect);

			// Index i pairs clone i with the i-th spawned effect whose Id matches
			// LinkLifetimeToEffect, so target order here must match the order those effects were
			// spawned.
			LinkLifetimes(go, i);
		}

		// The original is linked last with index 0, after the clones, so it pairs with the first
		// matching spawned effect.
		LinkLifetimes(effect, 0);

        // Make some feedback
        if (reset_combo_timing_and_play_sound)
        {
            foreach (GameObject hit in targets)
            {
                Combatant hit_combatant = hit.GetComponent<Combatant>();
                if (hit_combatant && floaty_text != string.Empty)
                {
                    CombatantLog.CreateFloater(Game.FloatyTextType.Generic, hit_combatant, floaty_text);
                }
            }
        }
    }

	private void LinkLifetimes(GameObject effect, int index)
	{
		CombatantAttackResponse attack_response = effect.GetComponent<CombatantAttackResponse>();
		if (attack_response && attack_response.LinkLifetimeToEffect != null)
		{
			// Counts down through matching spawned effects; for index 2 the third effect with the
			// matching Id is chosen. If fewer matches exist, no link is added.
			int count = index;
			foreach (GameObject go in SpawnedEffects)
			{
				CardEffectBase card_effect = go.GetComponent<CardEffectBase>();
				if (card_effect != null && card_effect.Id == attack_response.LinkLifetimeToEffect.Id)
				{
					if(count == 0)
					{
						DestroyOnGODestroyed destroy_on_gameobject_destruction = attack_response.gameObject.AddComponent<DestroyOnGODestroyed>();
						destroy_on_gameobject_destruction.Target = card_effect.gameObject;
						break;
					}
					count--;
				}
			}

			// in addition to linking the lifetimes, we also create a copy of the "on being dodged" effect
			// and add it as a card sequence element
			if(index > 0)
			{
				CardEffectBase copy_of_on_dodge_effect = GameObject.Instantiate(attack_response.TriggeredEffect);
				copy_of_on_dodge_effect.transform.SetParent(attack_response.transform, false);

				attack_response.TriggeredEffect = copy_of_on_dodge_effect;

				CardSequenceElement new_element = new CardSequenceElement();
				new_element.Engine = this;
				new_element.WhenToTrigger = TriggerType.ActionEvent;
				// This event name is only fired if some action raises it, so the element mostly
				// exists to carry the cloned targeting for later firing.
				new_element.SourceActionEvent = "HACK";
				new_element.WhatToTrigger = CardSequenceElement.OutputTriggerType.ApplyEffects;
				new_element.targetEffects = new List<Targeting> { attack_response.GetComponent<Targeting>() };
				// Queued rather than added to Sequencer directly because callers may be iterating
				// Sequencer; AddNewElements merges it afterwards.
				NewSequencerElements.Add(new_element);
			}
		}
	}

    // Apply a given effect to a specific target
    private void ApplyEffectToTarget(GameObject effect, GameObject target, GameObject template_effect)
    {
        effect.SetActive(true);

        AttachEffectToTarget(effect, target);

        // Activate it (we do this here instead of in AttachEffectToTarget() because of targeting effects - this means that when potential multiple effects get generated
        // from one effect, we only activate the ones (in ApplyEffectToTargets) that are actually valid on the target)
        ActivateEffect(effect);

        // If there are any follow on card sequence elements that happen "on effect finished" then add them to the newly attached effect
        foreach (CardSequenceElement element in Sequencer)
        {
           if (element.WhenToTrigger == TriggerType.EffectFinished && element.WhatToTrigger == CardSequenceElement.OutputTriggerType.ApplyEffects &&
                element.SourceEffect != null && element.SourceEffect.gameObject == template_effect)
            {
                foreach (Targeting targeting_effect in element.TargetEffects)
                {
                    // Only clones get cloned follow-on effects; otherwise follow-ons would only
                    // apply to the first target.
                    if (effect != template_effect)
                    {
                        CardSequenceElement new_element = new CardSequenceElement();
                        new_element.Engine = this;
                        new_element.WhenToTrigger = TriggerType.EffectFinished;
                        new_element.SourceEffect = effect.gameObject.GetComponent<Targeting>();

                        new_element.WhatToTrigger = element.WhatToTrigger;

                        // need to clone them as well because of targeting effects
                        // this is basically making sure that every time the first card sequencer element fires and applies a copy
                        // of an effect onto the target, we copy the follow on effects as well.
                        // without the clone, then the follow on effects would only apply to the first/closest enemy.
                        GameObject go = GameObject.Instantiate(targeting_effect.gameObject);
                        new_element.targetEffects = new List<Targeting> { go.GetComponent<Targeting>() };

                        AttachEffectToTarget(go, target);
                        NewSequencerElements.Add(new_element);
                    }
                    else
                    {
                        // for the original effect just attach it, no clone
                        AttachEffectToTarget(targeting_effect.gameObject, target);
                    }
                }
            }
        }
	}

	// once an effect has been selected for casting on a given target, just attach it to the target
	private void AttachEffectToTarget(GameObject effect, GameObject target)
	{
		// Parenting to the target is what later lets ActivateEffect and OnEffectFinished find the
		// target.
		effect.transform.parent = target.transform;
		
		Charge charge = effect.GetComponent<Charge>();
		// Charge effects always carry a DestroyOnCharge, added if missing.
		if (charge != null)
		{
			DestroyOnCharge destruct_on_charge = effect.GetComponent<DestroyOnCharge>();
			if (destruct_on_charge == null)
			{
				destruct_on_charge = effect.AddComponent<DestroyOnCharge>();
			}
		}

        // keep track of all the effects this sequencer is spawning, we can chain further card sequencers onto this one, but they wont get spawned
        // until all the existing effects are destroyed
        SpawnedEffects.Add(effect);
    }

    public void ActivateEffect(GameObject effect)
    {
        // Requires the effect to be parented already; an unparented effect throws here.
        GameObject target = effect.transform.parent.gameObject;
        Combatant combatant = target.GetComponent<Combatant>();

        CardEffectBase[] cards = effect.GetComponents<CardEffectBase>();
        foreach (CardEffectBase ce in cards)
        {
            ce.Sequencer = this;
            if (ce.enabled)
            {
                ce.OnApply(target);

                // decide whether to show the activation floaty text on the target
                if (combatant)
                {
                    DealDamage damage = ce as DealDamage;

                    // Offensive damage on an enemy with a shield shows no activation text unless
                    // its status type ignores shields.
                    bool no_floaty_text_because_of_shields1 = Card.CardType == Card.ECardType.Attack && Card.Owner && combatant.Faction != Card.Owner.Faction &&
                                                damage != null && combatant.CurrentShield != null;

                    // check to see if this effect even cares about shields
                    if (no_floaty_text_because_of_shields1 && Singleton<CardManager>.Instance.NotBlockedByShields.Contains(ce.StatusEffectType))
                    {
                        no_floaty_text_because_of_shields1 = false;
                    }

                    // We do not want to show floaty text for a debuff on an enemy with a shield, unless it's also a damage effect
                    bool no_floaty_text_because_of_shields2 = Card.CardType == Card.ECardType.DeBuff && Card.Owner && combatant.Faction != Card.Owner.Faction &&
                                                                damage == null && combatant.CurrentShield != null;

                    // We do not want to show floaty text for a pierce/shield smash on a target without a shield
                    bool no_floaty_text_because_of_shields3 = false;
                    // Pierce and ShieldSmash damage show no activation text on a target without a
                    // shield.
                    if(damage != null && combatant.CurrentShield == null)
                    {
                        if(damage.damageType == Card.ECardDamageType.Pierce || damage.damageType == Card.ECardDamageType.ShieldSmash)
                        {
                            no_floaty_text_because_of_shields3 = true;
                        }
                    }

                    if (!no_floaty_text_because_of_shields1 && !no_floaty_text_because_of_shields2 &&
                        !no_floaty_text_because_of_shields3 && !Singleton<CardManager>.Instance.HideActivationText.Contains(ce.StatusEffectType))
                    {
                        CreateFloatyText text = effect.GetComponent<CreateFloatyText>();
                        Perk perk = effect.GetComponent<Perk>();
                        // Effects with their own floaty text, perks, or status type None show no
                        // activation text.
                        if (text == null && perk == null && ce.StatusEffectType != Card.ECardEffect.None)
                        {
                            CombatantLog.CreateFloater(Game.FloatyTextType.Generic, combatant, ce.StatusEffectActivate);
                        }
                    }
                }
            }
        }

        EffectTarget et = target.GetComponent<EffectTarget>();
        if (et)
        {
            et.OnEffectAdded(effect);
        }
    }

    // Applies the current card to all valid targets
    // Returns a list of all their gameobjects
    public List<GameObject> OnCardPlayed(Combatant caster)
    {
        List<GameObject> targets = new List<GameObject>();

        Card.UpdateBuffs();

        // get a list of all the targetable enemies
        Targeting ce = Card.GetPrimaryEffect();
        PerkActivator perk_activator = Card.GetComponent<PerkActivator>();

        // if perks haven't been activated, destroy the perk graphics

        foreach (Targeting targeting in Card.GetEffectsToCast<Targeting>())
        {
            targeting.Caster = caster;

            Perk[] perks = targeting.GetComponentsInChildren<Perk>(true);
            foreach (Perk perk in perks)
            {
                // Unperked perk objects are destroyed and unparented so later child searches in
                // this frame no longer find them.
                if (perk_activator != null && !perk_activator.PerkedUp)
                {
                    Destroy(perk.gameObject);
                    perk.gameObject.transform.SetParent(null);
                }
            }


            if (targeting)
            {
                List<GameObject> new_targets = targeting.GetTargets();
                // The primary effect's targets go first so targets[0] comes from it.
                if (targeting == ce)
                {
                    targets.InsertRange(0, new_targets);
                }
                else
                {
                    targets.AddRange(new_targets);
                }

                CardTargeting card_targeting = targeting as CardTargeting;
                if (card_targeting)
                {
                    foreach (GameObject target in new_targets)
                    {
                        if (target != null)
                        {
                            Card card = target.GetComponent<Card>();
                            if (card && card.CardButton)
                            {
                                if (perk_activator == null || perk_activator.PerkedUp)
                                {
                                    if (card_targeting.TargetFaction == Targeting.ETargetFaction.Ally)
                                    {
                                        card.CardButton.CreateParticleEffect("TargetedFriendly", true, true);
                                    }
                                    else
                                    {
                                        card.CardButton.CreateParticleEffect("Targeted", true, true);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // Distinct keeps first occurrences, so the primary targets stay in front.
        targets = targets.Distinct().ToList();

        
        return targets;
    }

    public void CheckForTargetsDodging()
    {
        List<GameObject> targets = new List<GameObject>();

        bool valid = true;

        List<DealDamageBase> damage_components = Card.GetEffectsToCast<DealDamageBase>();
        foreach (DealDamageBase ddb in damage_components)
        {
            // PerfectShot damage on any effect skips all dodge attempts for the card.
            if (ddb.damageType == Card.ECardDamageType.PerfectShot)
            {
                valid = false;
                break;
            }
        }

        if (!valid)
        {
            return;
        }
        
        // get a list of all the targetable enemies
        foreach (Targeting targeting in Card.GetEffectsToCast<Targeting>())
        {
			// Only offensive cards roll dodges, and only for enemy-faction targeting.
			if (Card.CardType == Card.ECardType.Attack &&
				targeting && targeting.TargetFaction == Targeting.ETargetFaction.Enemy)
            {
                List<GameObject> new_targets = targeting.GetTargets();
                targets.AddRange(new_targets);
            }
        }

        targets = targets.Distinct().ToList();

        foreach (GameObject go in targets)
        {
            if (go)
            {
                Combatant combatant = go.GetComponent<Combatant>();

                // LimitBreak cards are never dodged.
                if (combatant && Card && !Card.LimitBreak && Card.Owner)
                {
                    combatant.AttemptToDodge(Card.Owner);
                }
            }
        }
    }

    public List<GameObject> ForceCardToReAcquireTargets()
    {
        List<GameObject> targets = new List<GameObject>();

        // get a list of all the targetable enemies
        foreach (Targeting targeting in Card.GetEffectsToCast<Targeting>())
        {
            if (targeting)
            {
                // Clears the cache first so GetTargets recomputes instead of returning stale
                // targets.
                targeting.ClearCachedTargets();

                List<GameObject> new_targets = targeting.GetTargets();
                targets.AddRange(new_targets);
            }
        }

        targets = targets.Distinct().ToList();

        return targets;
    }
}
