/*
 * Card effect component that reacts when its combatant is struck by an attack or has its centre
 * breached, by cloning a configured effect onto the attacker and optionally spawning a particle
 * effect. OnAttacked and OnBreached each act only in their matching Mode. OnAttacked also filters
 * by modifier tags and answers each attacker once, until the next Update clears the set of
 * answered attackers. UpdateModifiers rebuilds those tags from buffs. GetConfig and LoadConfig
 * round-trip the mode, the triggered effect (by Id) and the tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using UnityEngine;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/CombatantAttackResponse")]
public class CombatantAttackResponse : CardEffectBase {

	/// <summary>
	/// Serialized form of this component; the triggered effect is kept as its Id string, not a
	/// reference.
	/// </summary>
	protected class CombatantAttackResponseConfig : CardEffectBaseConfig {
		public EMode mode;
		public string triggeredEffectID;
		public List<string> modifierTypes = new List<string>();
		}

	public enum EMode {
		OnStruck,
		OnCentreBreached,
		}

	public EMode Mode = EMode.OnCentreBreached;
	public List<BuffType> BuffTypes = new List<BuffType>();

	[ReadOnly] public List<string> ModifierTypes = new List<string>();
	public CardEffectBase TriggeredEffect;
	public GameObject ParticleEffectPrefab;
	public CardEffectBase LinkLifetimeToEffect;

	/// <summary>
	/// Attackers already answered since the last Update; created in Start.
	/// </summary>
	private HashSet<Combatant> AlreadyAttacked;

	#region Serialization
	public event GenericEventHandler OnDataChanged;

	override public void GetConfig(ref ConfigBase o) {
		// With no object passed in, the subclass is created here so the base call fills its shared
		// fields into the same object.
		if (o == null) {
			o = new CombatantAttackResponseConfig();
			}

		base.GetConfig(ref o);

		CombatantAttackResponseConfig cfg = o as CombatantAttackResponseConfig;

		cfg.mode = Mode;
		cfg.triggeredEffectID = (TriggeredEffect != null) ? TriggeredEffect.Id : string.Empty;
		// Copied so later edits to ModifierTypes do not alter the saved config.
		cfg.modifierTypes = (ModifierTypes == null) ? new List<string>() : new List<string>(ModifierTypes);
		}

	override public void LoadConfig(object o) {
		base.LoadConfig (o);

		CombatantAttackResponseConfig config = o as CombatantAttackResponseConfig;

		Mode = config.mode;

		Card owningCard = GetComponentInParent<Card>();

		if (owningCard != null) {
			// Picks the first effect under the owning card whose Id matches; without an owning
			// card, TriggeredEffect keeps its current value.
			TriggeredEffect = owningCard.GetComponentsInChildren<CardEffectBase>().ToList().Find((x) => { return x.Id == config.triggeredEffectID; });
			if (TriggeredEffect == null) {
				APPDebug.LogError(APPDebug.Category.Content, "Cannot find card effect with ID " + config.triggeredEffectID);
				}
			}

		ModifierTypes = new List<string>(config.modifierTypes);
		}

	public override void ApplyConfigPatches() {
		if (ConfigPatchManager.Instance != null) {
			ConfigPatchManager.Instance.ApplyConfigPatches<CombatantAttackResponseConfig>(this, false);
			}
		}
	#endregion

	private void Start() {
		AlreadyAttacked = new HashSet<Combatant>();
		}

	public void DataChanged() {
		}

	public bool Match(List<string> modifiers) {
		// An empty tag list matches anything; otherwise one shared tag suffices, e.g.
		// ModifierTypes {"Fire"} against modifiers {"Ice","Fire"} gives true.
		return (ModifierTypes.Count == 0) || (modifiers.Intersect(ModifierTypes).Count() > 0);
		}

	/// <summary>
	/// Rebuilds the tags from the passed buffs first, then from BuffTypes, skipping empty tags and
	/// keeping duplicates; returns true when the result differs from before.
	/// </summary>
	public bool UpdateModifiers(List<BuffType> buff_types) {

		List<string> oldModifiers = new List<string>();
		oldModifiers.AddRange(ModifierTypes);

		ModifierTypes.Clear();
		if (buff_types != null) {
		    foreach (BuffType bt in buff_types) {
			    string tag = bt.GetTag();
			    if (tag != string.Empty) {
				    ModifierTypes.Add(tag);
				    }
			    }
		    }
		foreach (BuffType bt in BuffTypes) {
            string tag = bt.GetTag();
            if (tag != string.Empty) {
                ModifierTypes.Add(tag);
                }
            }

        bool modified = false;

        // SequenceEqual compares order as well, so the same tags in a new order still count as
        // modified.
        if (!ModifierTypes.SequenceEqual(oldModifiers)) {
	        modified = true;
	        }

        return modified;
		}

	override public void Update() {
		base.Update();

		// Resets the per-update record so each attacker can trigger a response again.
		AlreadyAttacked.Clear();
		}

	/// <summary>
	/// Called when the attacker reaches the centre bar
	/// </summary>
	public void OnBreached(Combatant attacker, Combatant defender) {
		if (Mode != EMode.OnCentreBreached) {
			return;
			}

		if (attacker && TriggeredEffect) {
			APPDebug.Log("Respond to breach from " + attacker + " with " + TriggeredEffect);

			// The template is cloned and parented to the attacker, so the template itself is never
			// applied.
			GameObject copy = GameObject.Instantiate(TriggeredEffect.gameObject);
			copy.transform.parent = attacker.transform;

			copy.SetActive(true);
			attacker.OnEffectAdded(copy);

			// Apply the effect, which will start it immediately
			CardEffectBase ceb = copy.GetComponent<CardEffectBase>();

			if (ceb) {
				ceb.OnApply(attacker.gameObject);
				}

			// Spawn the particle system at the border (so it doesn't cover performer) and at the performer's feet if they're on an attachment point
			if (ParticleEffectPrefab && defender && defender.Performer && defender.Performer.Slot) {

				GameObject fx = GameObject.Instantiate(ParticleEffectPrefab);

				if (fx) {
					Transform arena_centre = attacker.Performer.GetAttachment(AttachmentPoint.ArenaCentre);
					if (arena_centre) {
						Vector3 pos = arena_centre.position;
						// Takes height and depth from the arena centre but the horizontal position
						// from the attacker's hip.
						pos.x = attacker.Performer.GetAttachment(AttachmentPoint.Hip).position.x;
						fx.transform.position = pos;
						fx.transform.rotation = arena_centre.rotation;
						}
					else {
						fx.transform.position = defender.Performer.Slot.transform.position;
						fx.transform.rotation = defender.Performer.Slot.transform.rotation;
						}

					ParticleSystemAutoDestroy autodestroy = fx.GetComponent<ParticleSystemAutoDestroy>();
					// Adds ParticleSystemAutoDestroy only when the prefab does not already carry
					// one.
					if (autodestroy == null) {
						fx.AddComponent<ParticleSystemAutoDestroy>();
						}
					}

				}
			}
			
		}

	/// <summary>
	/// Builds the tag from the mode: breach mode gives the melee tag; struck mode with exactly one
	/// tag such as "FIRE" gives "_WHEN_FIRE_ATTACKED"; struck mode with zero or several tags gives
	/// "_WHEN_ATTACKED".
	/// </summary>
	public string GetAttackTypeTag() {
		if (Mode == EMode.OnCentreBreached) {
			return "_WHEN_MELEE_ATTACKED";
			}
		else if (Mode == EMode.OnStruck && ModifierTypes.Count == 1) {
			return string.Format("_WHEN_{0}_ATTACKED", ModifierTypes[0]);
			}
		else {
			return "_WHEN_ATTACKED";
			}
		}

	/// <summary>
	/// Called when the performer is struck by an attack
	/// </summary>
	public void OnAttacked(Combatant attacker, Combatant defender, List<string> modifiers) {

		if (Mode != EMode.OnStruck) {
			return;
			}

		if (!Match (modifiers)) {
			return;
			}

		if (attacker && TriggeredEffect) {
			// A second strike from the same attacker before the next Update is ignored.
			if (AlreadyAttacked.Contains(attacker)) {
				APPDebug.Log("Already responded to strike from " + attacker + " - ignoring...");
				return;
				}

			AlreadyAttacked.Add (attacker);

			APPDebug.Log("Respond to strike from " + attacker + " with " + TriggeredEffect);

			GameObject copy = GameObject.Instantiate(TriggeredEffect.gameObject);
			copy.transform.parent = attacker.transform;

			attacker.OnEffectAdded(copy);

			// Apply the effect, which will start it immediately
			CardEffectBase ceb = copy.GetComponent<CardEffectBase>();

			if (ceb) {
				ceb.OnApply(attacker.gameObject);
				}

			if (ParticleEffectPrefab && defender && defender.Performer && defender.Performer.Slot) {

				GameObject fx = GameObject.Instantiate(ParticleEffectPrefab);

				if (fx) {
					// Unlike the breach response, the effect is always placed at the defender's
					// slot.
					fx.transform.position = defender.Performer.Slot.transform.position;
					fx.transform.rotation = defender.Performer.Slot.transform.rotation;

					ParticleSystemAutoDestroy autodestroy = fx.GetComponent<ParticleSystemAutoDestroy>();
					if (autodestroy == null) {
						fx.AddComponent<ParticleSystemAutoDestroy>();
						}
					}
					
				}
			}
		}
	}
