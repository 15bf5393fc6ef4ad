/*
 * Runs one card action on a performer: Init records the performer and targets, works out the perk,
 * splash and blockable flags from the card, and spawns the prop prefabs. FireEvent and LateUpdate
 * then move the action through Charging, WaitForParticipants, PerformingAction, ShutingDown and
 * CleaningUp, and CleanUp returns it to Inactive. Named events reach ActionEvent, which routes
 * them, drives light and environment fades, camera shake and custom cameras, and enables impact
 * props and launches projectiles on "PerformAction". Every fade, shake and delayed-event coroutine
 * is counted in RunningCoroutines, and launched projectiles are tracked in ActiveProjectiles.
 * Either one holds the action in PerformingAction until it drains. Init must run before any event,
 * because it creates the prop instance lists and ActiveProjectiles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;

/// <summary>
/// Base behaviour for card actions. OnStateChanged, Init, CleanUp, LateUpdate, ActionEvent and the
/// prop helpers are virtual so subclasses can extend the sequence, and overrides should call back
/// into these versions to keep the state flow.
/// </summary>
public class ActionBase : MonoBehaviour
{
	/// <summary>
	/// Forward order of the phases. FireEvent sets Charging and WaitForParticipants, LateUpdate
	/// advances to PerformingAction, ShutingDown and CleaningUp, and CleanUp resets to Inactive.
	/// FireEvent can also jump straight to CleaningUp when retargeting finds nothing.
	/// </summary>
	public enum State
	{
		Inactive,
		Charging,
		WaitForParticipants,
		PerformingAction,
		ShutingDown,
		CleaningUp
	}

	public int AttackType;

	/// <summary>
	/// When false, a dodging target gets no target-impact instance at all. When true, that instance
	/// is replaced by the generic miss effect.
	/// </summary>
	public bool AllowImpactIfMiss;

	/// <summary>
	/// Read on "PerformAction". If this is false and the action can be blocked and any target has a
	/// shield effect, neither impact prop is enabled.
	/// </summary>
	public bool AllowImpactIfBlocked = true;

	/// <summary>
	/// Keeps ProjectileAction false and skips launching the weapon's own projectile, even when the
	/// active weapon carries a ParticleProjectile.
	/// </summary>
	public bool ForceMelee;

	/// <summary>
	/// Supplies the damage and targeting effects read in Init, the card type that decides whether
	/// same-faction targets are skipped, and the Sequencer used for retargeting and custom
	/// triggers.
	/// </summary>
	[HideInInspector]
	public Card Card;

	[Tooltip("If this hits multiple targets do we want to fire one projectile or clone for each target?")]
	public bool CloneProjectileWeapon;

	/// <summary>
	/// Prop keys with special handling. The weapon-impact and target-impact props are enabled on
	/// "PerformAction", and the projectile prop gets one instance per target and is launched there.
	/// </summary>
	private string ImpactWeaponProp = "WeaponImpact";

	protected string ImpactTargetProp = "TargetImpact";

	private string ProjectileName = "Projectile";

	/// <summary>
	/// Lets the "PerformAction" branch of ActionEvent run only once per Init, and ApplyEffect also
	/// sets it.
	/// </summary>
	private bool HasAppliedEffect;

	[Expandable]
	[Inspect]
	public EnvironmentTheme EnvironmentTheme;

	protected Performer Performer;

	protected List<Performer> targetList;

	[Inspect]
	public AnimationCurve CameraShake;

	public int CameraAttackAnim;

	private Animator CameraAnim;

	/// <summary>
	/// Full-path hash compared with the camera animator's next state, so "Idle" is not forced over
	/// a celebration that is about to play.
	/// </summary>
	private int CameraCelebrateStateID = Animator.StringToHash("Base Layer.Celebrate");

	public List<CustomCameraBundle> CustomCameras;

	/// <summary>
	/// Set in Init when any Targeting effect uses Splash mode. A splash fires one projectile that
	/// carries no extra targets.
	/// </summary>
	private bool IsSplash;

	/// <summary>
	/// Projectiles launched by this action. While any entry is still alive and not sheathed,
	/// LateUpdate keeps the action in PerformingAction.
	/// </summary>
	private List<ParticleProjectile> ActiveProjectiles;

	/// <summary>
	/// True after Init when the performer's active weapon has a ParticleProjectile or a
	/// "Projectile" prop exists, unless ForceMelee is set. It is never reset to false, so a later
	/// Init cannot clear it.
	/// </summary>
	public bool ProjectileAction
	{
		get;
		private set;
	}

	public List<Performer> TargetList
	{
		get
		{
			return targetList;
		}
	}

	public float MissTranslationScale = 1f;

	/// <summary>
	/// Recomputed by Init for each card. It is true unless any DealDamage effect is Pierce, and is
	/// copied onto every launched projectile. Example: one Slash and one Pierce damage effect give
	/// false.
	/// </summary>
	public bool CanBeBlocked
	{
		get;
		set;
	}

	/// <summary>
	/// Fills each prop's four asset slots (prefab, perk prefab, sound, perk sound) from the level
	/// loader's on-demand references by GUID. Only a slot that is still empty, has a non-null
	/// reference and whose GUID is registered is filled, and a reference of the wrong type leaves
	/// the slot empty. Nothing happens when no AsyncLevelLoader instance exists.
	/// </summary>
	private void Awake()
	{
		if (Props != null)
		{
			foreach (string propName in Props.Keys)
			{
				Prop prop = Props[propName];
				if (Singleton<AsyncLevelLoader>.Instance && prop.PropPrefab == null && prop.onDemandPropPrefab != null && !prop.onDemandPropPrefab.IsNull && Singleton<AsyncLevelLoader>.Instance.OnDemandReferences.ContainsKey(prop.onDemandPropPrefab.GUID))
				{
					OnDemandGameObject onDemandPrefab = Singleton<AsyncLevelLoader>.Instance.OnDemandReferences[prop.onDemandPropPrefab.GUID] as OnDemandGameObject;
					if (onDemandPrefab != null)
					{
						prop.PropPrefab = onDemandPrefab.GetReference();
					}
				}
				if (Singleton<AsyncLevelLoader>.Instance && prop.PerkPropPrefab == null && prop.onDemandPerkPropPrefab != null && !prop.onDemandPerkPropPrefab.IsNull && Singleton<AsyncLevelLoader>.Instance.OnDemandReferences.ContainsKey(prop.onDemandPerkPropPrefab.GUID))
				{
					OnDemandGameObject onDemandPerkPrefab = Singleton<AsyncLevelLoader>.Instance.OnDemandReferences[prop.onDemandPerkPropPrefab.GUID] as OnDemandGameObject;
					if (onDemandPerkPrefab != null)
					{
						prop.PerkPropPrefab = onDemandPerkPrefab.GetReference();
					}
				}
				if (Singleton<AsyncLevelLoader>.Instance && prop.SoundEffect == null && prop.onDemandSoundEffect != null && !prop.onDemandSoundEffect.IsNull && Singleton<AsyncLevelLoader>.Instance.OnDemandReferences.ContainsKey(prop.onDemandSoundEffect.GUID))
				{
					OnDemandAudioClip onDemandSound = Singleton<AsyncLevelLoader>.Instance.OnDemandReferences[prop.onDemandSoundEffect.GUID] as OnDemandAudioClip;
					if (onDemandSound != null)
					{
						prop.SoundEffect = onDemandSound.GetReference();
					}
				}
				if (Singleton<AsyncLevelLoader>.Instance && prop.PerkSoundEffect == null && prop.onDemandPerkSoundEffect != null && !prop.onDemandPerkSoundEffect.IsNull && Singleton<AsyncLevelLoader>.Instance.OnDemandReferences.ContainsKey(prop.onDemandPerkSoundEffect.GUID))
				{
					OnDemandAudioClip onDemandPerkSound = Singleton<AsyncLevelLoader>.Instance.OnDemandReferences[prop.onDemandPerkSoundEffect.GUID] as OnDemandAudioClip;
					if (onDemandPerkSound != null)
					{
						prop.PerkSoundEffect = onDemandPerkSound.GetReference();
					}
				}
			}
		}
	}

	/// <summary>
	/// Inspector button. This and the other Add buttons below each add one Prop under a fixed key
	/// with defaults for its role. This one starts enabled, so its instances are live and make
	/// sound as soon as Init creates them.
	/// </summary>
	[Group(new string[]
	{
		"Prop"
	}), Inspect]
	public void AddChargeParticles()
	{
		Prop prop = new Prop();
		prop.BeginEnabled = true;
		this.Props.Add("ChargeParticles", prop);
	}

	[Group(new string[]
	{
		"Prop"
	}), Inspect]
	public void AddCastParticles()
	{
		Prop prop = new Prop();
		prop.BeginEnabled = false;
		this.Props.Add("CastParticles", prop);
	}

	[Group(new string[]
	{
		"Prop"
	}), Inspect]
	public void AddActionBeginParticles()
	{
		Prop prop = new Prop();
		prop.BeginEnabled = false;
		this.Props.Add("ActionBeginParticles", prop);
	}

	[Group(new string[]
	{
		"Prop"
	}), Inspect]
	public void AddWeaponParticles()
	{
		Prop prop = new Prop();
		prop.BeginEnabled = false;
		this.Props.Add("WeaponParticles", prop);
	}

	/// <summary>
	/// Weapon-attached impact that is not parented and survives CleanupProps, so its effect can
	/// play out after the action ends.
	/// </summary>
	[Group(new string[]
	{
		"Prop"
	}), Inspect]
	public void AddWeaponImpactParticles()
	{
		Prop prop = new Prop();
		prop.AttachTo = AttachmentPoint.Weapon;
		prop.BeginEnabled = false;
		prop.AttachToTarget = false;
		prop.ParentedToAttachment = false;
		prop.DestroyOnActionEnd = false;
		this.Props.Add(this.ImpactWeaponProp, prop);
	}

	/// <summary>
	/// One instance per target at the hip, left unparented and kept past action end.
	/// ActionCreateProp swaps in miss or blocked effects per target.
	/// </summary>
	[Group(new string[]
	{
		"Prop"
	}), Inspect]
	public void AddTargetImpactParticles()
	{
		Prop prop = new Prop();
		prop.AttachTo = AttachmentPoint.Hip;
		prop.BeginEnabled = false;
		prop.AttachToTarget = true;
		prop.ParentedToAttachment = false;
		prop.DestroyOnActionEnd = false;
		this.Props.Add(this.ImpactTargetProp, prop);
	}

	/// <summary>
	/// DestroyOnActionEnd is set after Add on the same Prop object, so the stored prop also keeps
	/// its instances alive through CleanupProps while they are still in flight.
	/// </summary>
	[Group(new string[]
	{
		"Prop"
	}), Inspect]
	public void AddProjectile()
	{
		Prop prop = new Prop();
		prop.BeginEnabled = false;
		this.Props.Add(this.ProjectileName, prop);
		prop.DestroyOnActionEnd = false;
	}

	/// <summary>
	/// Supplies the choices for SelectedProp's Restrict attribute, a snapshot of the current Props
	/// keys in enumeration order.
	/// </summary>
	private List<string> RestrictProps()
	{
		List<string> propNames = new List<string>();
		foreach (string propName in this.Props.Keys)
		{
			propNames.Add(propName);
		}
		return propNames;
	}

	[Inspect, Group(new string[]
	{
		"Prop"
	}, Priority = 99), Expandable]
	public PropDictionary Props = new PropDictionary();

	[Expandable, Inspect]
	public List<EventRouteItem> EventRouting = new List<EventRouteItem>();

	[Expandable, Inspect]
	public CustomEventDictionary CustomEvents = new CustomEventDictionary();

	[Inspect, Restrict("RestrictProps"), Group(new string[]
	{
		"Prop"
	}, Priority = 1)]
	private string SelectedProp;

	[Inspect, Group(new string[]
	{
		"Prop"
	}, Priority = 1)]
	private string NewName;

	/// <summary>
	/// Moves the same Prop object from SelectedProp to NewName. Its settings and instances are
	/// kept, and only the key changes.
	/// </summary>
	[Inspect, Group(new string[]
	{
		"Prop"
	}, Priority = 1000)]
	public void RenameProp()
	{
		if (this.NewName == string.Empty)
		{
			APPDebug.LogError("Need a new name for the prop");
			return;
		}
		if (this.SelectedProp == string.Empty)
		{
			APPDebug.LogError("No prop selected");
			return;
		}
		Prop prop = this.Props[this.SelectedProp];
		if (prop != null)
		{
			this.Props.Remove(this.SelectedProp);
			this.Props.Add(this.NewName, prop);
			return;
		}
		APPDebug.LogError("Prop not found");
	}

	/// <summary>
	/// Counted up by Update and reset only in Start, so it keeps growing across later Init calls on
	/// the same component.
	/// </summary>
	protected int FrameCount;

	private ActionBase.State _CurrentState;

	/// <summary>
	/// Number of counted coroutines still running. Each increments on entry and decrements on
	/// normal completion, and PerformingAction cannot end while it is above zero.
	/// </summary>
	private int RunningCoroutines;

	/// <summary>
	/// The setter always calls OnStateChanged with the old and new values, even when they are
	/// equal, and leaves it to the handler to ignore repeats.
	/// </summary>
	public ActionBase.State CurrentState
	{
		get
		{
			return this._CurrentState;
		}
		set
		{
			ActionBase.State state = this._CurrentState;
			this._CurrentState = value;
			this.OnStateChanged(state, this.CurrentState);
		}
	}

	/// <summary>
	/// Entering PerformingAction raises ActionEvent("Begin"), which schedules the light and theme
	/// fades, and entering CleaningUp raises "End". Both run only on a real change.
	/// </summary>
	protected virtual void OnStateChanged(ActionBase.State old_state, ActionBase.State new_state)
	{
		if (old_state != new_state)
		{
			if (new_state == ActionBase.State.PerformingAction)
			{
				this.ActionEvent("Begin");
			}
			else if (new_state == ActionBase.State.CleaningUp)
			{
				this.ActionEvent("End");
			}
		}
	}

	public virtual void OnAnimationStateChanged(int prev_state, int new_state)
	{
	}

	private void Start()
	{
		this.FrameCount = 0;
		this.HasBreached = false;
	}

	public bool Perked
	{
		get;
		private set;
	}

	/// <summary>
	/// Order matters. Targets, Perked, CanBeBlocked and IsSplash are settled before CreateProps,
	/// because prop creation picks perk prefabs, decides splash projectile counts and tags blocked
	/// impacts from them.
	/// </summary>
	public virtual void Init(Performer performer, List<Performer> targets)
	{
		this.HasAppliedEffect = false;
		this.Performer = performer;
		// SetTargets also turns the performer toward a lone enemy. The next line stores the same
		// list again.
		this.SetTargets(targets);
		this.targetList = targets;
		this.Perked = false;
		if (this.Card)
		{
			this.CanBeBlocked = true;
			List<DealDamage> damageEffects = this.Card.GetEffectsToCast<DealDamage>();
			foreach (DealDamage damageEffect in damageEffects)
			{
				if (damageEffect.damageType == Card.ECardDamageType.Pierce)
				{
					this.CanBeBlocked = false;
				}
			}
			PerkActivator perkActivator = this.Card.GetComponent<PerkActivator>();
			if (perkActivator && perkActivator.PerkedUp)
			{
				this.Perked = true;
			}
			this.IsSplash = false;
			List<Targeting> targetingEffects = this.Card.GetEffectsToCast<Targeting>();
			foreach (Targeting targeting in targetingEffects)
			{
				if (targeting.TargetMode == Targeting.ETargetMode.Splash)
				{
					this.IsSplash = true;
				}
			}
		}
		// A fresh list on each Init, so projectiles from an earlier use of this component do not
		// hold up the new action.
		this.ActiveProjectiles = new List<ParticleProjectile>();
		this.CreateProps();
		if (this.Performer && this.Performer.ActiveWeapon)
		{
			ParticleProjectile weaponProjectile = this.Performer.ActiveWeapon.GetComponent<ParticleProjectile>();
			if (weaponProjectile)
			{
				weaponProjectile.Perked = this.Perked;
			}
			// Requires an active weapon, so a "Projectile" prop alone does not set
			// ProjectileAction on a performer without one.
			if (weaponProjectile || this.Props.ContainsKey("Projectile"))
			{
				if (!this.ForceMelee)
				{
					this.ProjectileAction = true;
				}
			}
		}
		// Perk state is pushed into each spawned projectile so it can choose its perked visuals.
		if (this.Props.ContainsKey(this.ProjectileName))
		{
			Prop prop = this.Props[this.ProjectileName];
			foreach (GameObject propInstance in prop.PropInstances)
			{
				if (propInstance)
				{
					ParticleProjectile projectile = propInstance.GetComponent<ParticleProjectile>();
					if (projectile)
					{
						projectile.Perked = this.Perked;
					}
				}
			}
			// With several projectile instances, only the first keeps its charging, travel and
			// impact sounds, so one volley sounds once. The two Effects entries of each later
			// instance also lose their charging prefab whenever the first one has both charging
			// and travel prefabs.
			if (prop.PropInstances.Count > 1)
			{
				ParticleProjectile firstProjectile = prop.PropInstances[0].GetComponent<ParticleProjectile>();
				for (int i = 1; i < prop.PropInstances.Count; i++)
				{
					ParticleProjectile laterProjectile = prop.PropInstances[i].GetComponent<ParticleProjectile>();
					for (int j = 0; j < 2; j++)
					{
						if (firstProjectile.ChargingEffectPrefab && firstProjectile.TravelEffectPrefab)
						{
							laterProjectile.Effects[j].ChargingEffectPrefab = null;
						}
						laterProjectile.Effects[j].ChargingSoundEffects.Clear();
						laterProjectile.Effects[j].TravelSoundEffects.Clear();
						laterProjectile.Effects[j].ImpactSoundEffects.Clear();
					}
				}
			}
		}
		// Cached for the limit-break camera events and the Idle reset in LateUpdate.
		this.CameraAnim = Game.Instance.MainCamera.GetComponent<Animator>();
		// Light fade starts at 1 and theme fade at 0. These are the values the "FadeOutLights" and
		// "FadeInEnvTheme" handlers move away from.
		if (this.IsControllingLights())
		{
			this.LightsFade = 1f;
		}
		if (this.IsControllingEnvTheme())
		{
			this.EnvThemeFade = 0f;
		}
	}

	/// <summary>
	/// Builds instance lists for every prop whose prefab (the perk prefab when perked and present)
	/// is set. Party props get one instance using TargetList[0], target-attached props get one per
	/// target, the projectile gets one per target on the performer, and the rest get one on the
	/// performer. Example: an attack card with targets [enemy, ally, enemy] gives target-attached
	/// and non-splash projectile props two instances each.
	/// </summary>
	private void CreateProps()
	{
		foreach (KeyValuePair<string, Prop> propEntry in this.Props)
		{
			Prop prop = propEntry.Value;
			prop.PropInstances = new List<GameObject>();
			prop.InstanceFlags = new List<Prop.InstanceFlagSet>();
			GameObject prefab = prop.PropPrefab;
			if (this.Perked && prop.PerkPropPrefab)
			{
				prefab = prop.PerkPropPrefab;
			}
			if (prefab)
			{
				if (prop.Party)
				{
					// Reads TargetList[0], so a party prop needs at least one target.
					this.ActionCreateProp(propEntry.Key, prop, this.TargetList[0]);
				}
				else if (prop.AttachToTarget)
				{
					foreach (Performer target in this.TargetList)
					{
						if (this.Card && this.Card.CardType == Card.ECardType.Attack)
						{
							if (target.Combatant.Faction != this.Performer.Combatant.Faction)
							{
								this.ActionCreateProp(propEntry.Key, prop, target);
							}
						}
						else
						{
							this.ActionCreateProp(propEntry.Key, prop, target);
						}
					}
				}
				else if (propEntry.Key == this.ProjectileName)
				{
					// A splash fires a single projectile; otherwise there is one per target, and
					// attacks skip same-faction targets.
					if (this.IsSplash)
					{
						this.ActionCreateProp(propEntry.Key, prop, this.Performer);
					}
					else
					{
						for (int i = 0; i < this.TargetList.Count; i++)
						{
							if (this.Card && this.Card.CardType == Card.ECardType.Attack)
							{
								if (this.TargetList[i].Combatant.Faction != this.Performer.Combatant.Faction)
								{
									this.ActionCreateProp(propEntry.Key, prop, this.Performer);
								}
							}
							else
							{
								this.ActionCreateProp(propEntry.Key, prop, this.Performer);
							}
						}
					}
				}
				else
				{
					this.ActionCreateProp(propEntry.Key, prop, this.Performer);
				}
				// Each non-null instance overwrites DrivenComponents, so the components of the
				// last one remain.
				foreach (GameObject propInstance in prop.PropInstances)
				{
					if (propInstance)
					{
						prop.DrivenComponents = propInstance.GetComponents<Prop_DrivenTransform>();
					}
				}
			}
		}
	}

	/// <summary>
	/// Used after FireEvent reacquires targets. Only target-attached and projectile props are
	/// destroyed and rebuilt for the new list, and performer-attached props are kept.
	/// </summary>
	private void RecreateTargetProps()
	{
		foreach (KeyValuePair<string, Prop> propEntry in this.Props)
		{
			Prop prop = propEntry.Value;
			GameObject prefab = prop.PropPrefab;
			if (this.Perked && prop.PerkPropPrefab)
			{
				prefab = prop.PerkPropPrefab;
			}
			if (prefab)
			{
				if (prop.AttachToTarget)
				{
					prop.DestroyInstances();
					foreach (Performer target in this.TargetList)
					{
						if (this.Card && this.Card.CardType == Card.ECardType.Attack)
						{
							if (target.Combatant.Faction != this.Performer.Combatant.Faction)
							{
								this.ActionCreateProp(propEntry.Key, prop, target);
							}
						}
						else
						{
							this.ActionCreateProp(propEntry.Key, prop, target);
						}
					}
				}
				else if (propEntry.Key == this.ProjectileName)
				{
					prop.DestroyInstances();
					// The projectile prop is recreated once for every target; attacks skip
					// same-faction targets, as in CreateProps.
					for (int i = 0; i < this.TargetList.Count; i++)
					{
						if (this.Card && this.Card.CardType == Card.ECardType.Attack)
						{
							if (this.TargetList[i].Combatant.Faction != this.Performer.Combatant.Faction)
							{
								this.ActionCreateProp(propEntry.Key, prop, this.Performer);
							}
						}
						else
						{
							this.ActionCreateProp(propEntry.Key, prop, this.Performer);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Runs just before PerformingAction so impact instances reflect each target's dodge and shield
	/// state at that moment. ActionCreateProp reads both when it builds an instance.
	/// </summary>
	private void RecreateImpactProps()
	{
		foreach (KeyValuePair<string, Prop> propEntry in this.Props)
		{
			if (propEntry.Key == this.ImpactTargetProp)
			{
				Prop prop = propEntry.Value;
				GameObject prefab = prop.PropPrefab;
				if (this.Perked && prop.PerkPropPrefab)
				{
					prefab = prop.PerkPropPrefab;
				}
				if (prefab && prop.AttachToTarget)
				{
					prop.DestroyInstances();
					foreach (Performer target in this.TargetList)
					{
						if (this.Card && this.Card.CardType == Card.ECardType.Attack)
						{
							if (target.Combatant.Faction != this.Performer.Combatant.Faction)
							{
								this.ActionCreateProp(propEntry.Key, prop, target);
							}
						}
						else
						{
							this.ActionCreateProp(propEntry.Key, prop, target);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// The performer argument is the target for target-attached and party props and the acting
	/// performer otherwise. Dodging is read from it, and the miss result is kept only for the
	/// target-impact prop.
	/// </summary>
	private void ActionCreateProp(string prop_name, Prop prop, Performer performer)
	{
		bool miss = false;
		if (performer.Combatant && performer.Combatant.Dodging)
		{
			miss = true;
		}
		GameObject prefab = prop.PropPrefab;
		// A dodging performer always gets the base prefab, never the perk prefab.
		if (this.Perked && prop.PerkPropPrefab && !miss)
		{
			prefab = prop.PerkPropPrefab;
		}
		if (prefab == null)
		{
			string cardName = (this.Card == null) ? string.Empty : this.Card.name;
			APPDebug.LogError("Null prop prefab " + prop_name + " in " + cardName);
			return;
		}
		// With AllowImpactIfMiss off, a dodging target simply gets no impact instance, so the
		// instance count can fall below the target count.
		if (miss && !this.AllowImpactIfMiss && prop_name == this.ImpactTargetProp)
		{
			return;
		}
		// For any other prop the miss flag is cleared here, so only target-impact instances are
		// ever recorded as misses.
		if (miss)
		{
			if (prop_name == this.ImpactTargetProp)
			{
				prefab = Singleton<Globals>.Instance.genericMissEffectPrefab;
			}
			else
			{
				miss = false;
			}
		}
		bool blocked = false;
		// The blocked effect applies only to an attack card's target impact prop on a shielded
		// performer of the other faction, and only when this action can be blocked.
		if (this.CanBeBlocked && this.Card && this.Card.CardType == Card.ECardType.Attack && performer.HasShieldEffect && prop_name == this.ImpactTargetProp && performer.Combatant && this.Performer.Combatant && performer.Combatant.Faction != this.Performer.Combatant.Faction)
		{
			blocked = true;
			if (Singleton<Globals>.Instance.genericBlockedEffectPrefab)
			{
				prefab = Singleton<Globals>.Instance.genericBlockedEffectPrefab;
			}
		}
		// Only the first instance of a prop keeps its Light components. Later instances have them
		// destroyed, so a multi-target prop adds a single set of lights.
		bool isFirstInstance = prop.PropInstances.Count == 0;
		GameObject instance = UnityEngine.Object.Instantiate<GameObject>(prefab);
		// Instances that do not begin enabled stay hidden until SetPropEnabled or the performer
		// enables them.
		instance.SetActive(prop.BeginEnabled);
		prop.PropInstances.Add(instance);
		if (!isFirstInstance)
		{
			Light[] lights = instance.GetComponentsInChildren<Light>(true);
			for (int i = 0; i < lights.Length; i++)
			{
				Light light = lights[i];
				UnityEngine.Object.Destroy(light);
			}
		}
		// Flags are stored at the same index as the instance, and DoPropSounds pairs them up by
		// that index.
		Prop.InstanceFlagSet instanceFlagSet = new Prop.InstanceFlagSet
		{
			Miss = miss,
			Blocked = blocked
		};
		prop.InstanceFlags.Add(instanceFlagSet);
		Game.Instance.RegisterLights(instance);
		// Party effects sit at the average attachment position of the performer's allies,
		// unparented. Example: two allies at x = 0 and x = 4 put the effect at x = 2. With no
		// allies it uses the given performer's attachment.
		if (prop.Party)
		{
			instance.transform.localRotation = Quaternion.identity;
			instance.transform.localScale = Vector3.one;
			List<Combatant> allies = Game.Instance.GetAllies(performer.Combatant.Faction);
			if (allies.Count > 0)
			{
				Vector3 averagePosition = Vector3.zero;
				foreach (Combatant ally in allies)
				{
					averagePosition += ally.Performer.GetAttachment(prop.AttachTo).position;
				}
				averagePosition /= (float)allies.Count;
				instance.transform.position = averagePosition;
			}
			else
			{
				Transform attachment = performer.GetAttachment(prop.AttachTo);
				instance.transform.position = attachment.position;
			}
		}
		else
		{
			Transform attachPoint = performer.GetAttachment(prop.AttachTo);
			// Miss and block effects are placed relative to the root rather than the configured
			// attachment point.
			if (miss || blocked)
			{
				attachPoint = performer.GetAttachment(AttachmentPoint.Root);
			}
			if (attachPoint)
			{
				// A weapon attacher's particle point, when it has one, takes the place of the
				// attachment itself.
				WeaponAttacher weaponAttacher = attachPoint.GetComponent<WeaponAttacher>();
				if (weaponAttacher && weaponAttacher.ParticleAttachPoint)
				{
					attachPoint = weaponAttacher.ParticleAttachPoint;
				}
				instance.transform.parent = attachPoint;
				instance.transform.localPosition = Vector3.zero;
				instance.transform.localRotation = Quaternion.identity;
				instance.transform.localScale = Vector3.one;
				// Places the miss effect about 3 units ahead of the root, in the root's local
				// space. The forward jitter is Lerp(-0.5, 0.5, r) * 0.5, so 2.75 to 3.25, and the
				// sideways jitter is ±0.5.
				if (miss)
				{
					float missDistance = 3f;
					float missSpread = 0.5f;
					instance.transform.localPosition = Vector3.forward * (missDistance + Mathf.Lerp(-missSpread, missSpread, UnityEngine.Random.value) * 0.5f);
					instance.transform.localPosition += Vector3.right * Mathf.Lerp(-missSpread, missSpread, UnityEngine.Random.value);
				}
				// The block effect is 1.5 units forward, ±0.5 sideways and 1 ±0.5 up, giving a
				// height between 0.5 and 1.5.
				if (blocked)
				{
					float blockForward = 1.5f;
					float blockHeight = 1f;
					float blockSpread = 0.5f;
					instance.transform.localPosition = Vector3.forward * blockForward;
					instance.transform.localPosition += Vector3.right * Mathf.Lerp(-blockSpread, blockSpread, UnityEngine.Random.value);
					instance.transform.localPosition += Vector3.up * blockHeight + Vector3.up * Mathf.Lerp(-blockSpread, blockSpread, UnityEngine.Random.value);
				}
			}
			else
			{
				// With no attachment found, the instance stays unparented at its prefab's spawn
				// pose.
				APPDebug.LogWarning(string.Concat(new object[]
				{
					"Failed to attachment ",
					prop.AttachTo,
					" in ",
					performer.name
				}));
			}
		}
		// Props that start enabled play their sounds at creation, and the rest play them when
		// SetPropEnabled turns them on.
		if (prop.BeginEnabled)
		{
			this.DoPropSounds(prop);
		}
	}

	/// <summary>
	/// Counts targets whose Combatant is in another faction than the performer's. Only when exactly
	/// one such enemy exists is the performer's parent transform turned toward that enemy's parent,
	/// and zero or several enemies leave the facing unchanged.
	/// </summary>
	public void SetTargets(List<Performer> targets)
	{
		this.targetList = targets;
		if (this.Performer)
		{
			List<Performer> enemies = new List<Performer>();
			foreach (Performer target in targets)
			{
				if (target.Combatant && this.Performer.Combatant && target.Combatant.Faction != this.Performer.Combatant.Faction)
				{
					enemies.Add(target);
				}
			}
			if (enemies.Count == 1)
			{
				this.Performer.transform.parent.LookAt(enemies[0].transform.parent);
			}
		}
	}

	/// <summary>
	/// Sets HasAppliedEffect only. Afterwards ActionEvent("PerformAction") returns early without
	/// enabling impacts or launching projectiles.
	/// </summary>
	public void ApplyEffect()
	{
		if (!this.HasAppliedEffect)
		{
			this.HasAppliedEffect = true;
		}
	}

	/// <summary>
	/// Props are cleaned up before the state returns to Inactive. Inactive is not PerformingAction
	/// or CleaningUp, so OnStateChanged raises no further event.
	/// </summary>
	public virtual void CleanUp()
	{
		this.CleanupProps();
		this.CurrentState = ActionBase.State.Inactive;
	}

	/// <summary>
	/// Props marked DestroyOnActionEnd are torn down and their lists cleared. In the other props,
	/// only projectile instances that are no longer active are removed, and their entries stay in
	/// the list as destroyed objects, which the null checks elsewhere skip.
	/// </summary>
	public void CleanupProps()
	{
		foreach (KeyValuePair<string, Prop> propEntry in this.Props)
		{
			Prop prop = propEntry.Value;
			if (prop.DestroyOnActionEnd)
			{
				using (List<GameObject>.Enumerator instanceEnumerator = prop.PropInstances.GetEnumerator())
				{
					while (instanceEnumerator.MoveNext())
					{
						GameObject propInstance = instanceEnumerator.Current;
						if (propInstance)
						{
							ParticleSystemAutoDestroy autoDestroy = propInstance.GetComponent<ParticleSystemAutoDestroy>();
							if (autoDestroy && propInstance.activeSelf)
							{
								// Detached while keeping world position, so the particles finish
								// where they are instead of following or dying with their parent.
								propInstance.transform.SetParent(null, true);
								autoDestroy.ShutDown();
							}
							else
							{
								UnityEngine.Object.Destroy(propInstance);
							}
						}
					}
				}
				prop.PropInstances.Clear();
				prop.InstanceFlags.Clear();
			}
			else
			{
				using (List<GameObject>.Enumerator instanceEnumerator = prop.PropInstances.GetEnumerator())
				{
					while (instanceEnumerator.MoveNext())
					{
						GameObject propInstance = instanceEnumerator.Current;
						if (propInstance)
						{
							ParticleProjectile projectile = propInstance.GetComponent<ParticleProjectile>();
							if (projectile && !projectile.IsActive())
							{
								ParticleSystemAutoDestroy[] autoDestroys = propInstance.GetComponentsInChildren<ParticleSystemAutoDestroy>();
								for (int i = 0; i < autoDestroys.Length; i++)
								{
									ParticleSystemAutoDestroy particleSystemAutoDestroy = autoDestroys[i];
									particleSystemAutoDestroy.transform.SetParent(null, true);
									particleSystemAutoDestroy.ShutDown();
								}
								UnityEngine.Object.Destroy(propInstance);
							}
						}
					}
				}
			}
		}
	}

	public virtual void Update()
	{
		this.FrameCount++;
	}

	/// <summary>
	/// Advances the states that depend on time or on other objects. Charging and Inactive wait here
	/// for FireEvent, and CleaningUp waits for CleanUp.
	/// </summary>
	public virtual void LateUpdate()
	{
		ActionBase.State currentState = this.CurrentState;
		if (currentState != ActionBase.State.WaitForParticipants)
		{
			if (currentState != ActionBase.State.PerformingAction)
			{
				if (currentState == ActionBase.State.ShutingDown)
				{
					// ShutingDown waits for the performer's animation to go idle before moving to
					// CleaningUp, which raises "End".
					if (this.Performer.IsIdle())
					{
						this.CurrentState = ActionBase.State.CleaningUp;
						if (this.CameraAnim && this.CameraAnim.GetNextAnimatorStateInfo(0).fullPathHash != this.CameraCelebrateStateID)
						{
							this.CameraAnim.Play("Idle");
						}
					}
				}
			}
			else
			{
				this.CheckForBreach();
				// Destroyed projectiles and those whose weapon attacher is sheathed no longer hold
				// the action open.
				this.ActiveProjectiles.RemoveAll((ParticleProjectile x) => x == null || (x.GetComponent<WeaponAttacher>() && x.GetComponent<WeaponAttacher>().IsSheathed()));
				// Finishing needs all four at once: no counted coroutines, an idle performer, the
				// subclass readiness check (at least 11 frames here) and no live projectiles.
				if (this.RunningCoroutines == 0 && this.Performer.IsIdle() && this.IsReadyToFinishPerformingAction() && this.ActiveProjectiles.Count == 0)
				{
					this.CurrentState = ActionBase.State.ShutingDown;
				}
			}
		}
		else
		{
			// The performer and every target must have finished hit reactions, must not be
			// mid-resurrection unless fully dead, and must have their combatant UI hidden before
			// the action proceeds.
			bool participantsReady = true;
			List<Performer> participants = new List<Performer>(this.TargetList);
			participants.Add(this.Performer);
			foreach (Performer participant in participants)
			{
				if (participant.IsHitReacting())
				{
					participantsReady = false;
				}
				if (participant.Combatant && participant.Combatant.GetComponent<HealthComponent>().Resurrecting && !participant.IsFullyDead())
				{
					participantsReady = false;
				}
				if (participant.Combatant && participant.Combatant.UI && !participant.Combatant.UI.IsHidden())
				{
					participantsReady = false;
				}
			}
			if (this.Performer.Combatant && this.Performer.Combatant.UI && !this.Performer.Combatant.UI.IsHidden())
			{
				participantsReady = false;
			}
			if (participantsReady)
			{
				// Impact props are rebuilt before the state change, so the "Begin" handling that
				// follows already sees current miss and block results.
				this.RecreateImpactProps();
				this.CurrentState = ActionBase.State.PerformingAction;
				if (this.Props.ContainsKey("ActionBeginProp"))
				{
					this.SetPropEnabled("ActionBeginProp", true);
				}
			}
		}
	}

	public virtual bool IsReadyToFinishPerformingAction()
	{
		return this.CanFinish();
	}

	/// <summary>
	/// True once Update has run more than 10 times. Example: FrameCount 11 passes and 10 does not.
	/// </summary>
	public bool CanFinish()
	{
		return this.FrameCount > 10;
	}

	public void OnTauntStateChanged()
	{
		if (this.Card && this.Card.CardType == Card.ECardType.Attack)
		{
			bool targetStillValid = true;
			// For attack cards, if taunt rules no longer allow the current target, a random
			// targetable enemy is chosen and the target list is rebuilt. Props are not recreated
			// here.
			if (this.Performer && this.Performer.Combatant && this.Performer.Combatant.TargetCombatant && !Game.Instance.CanEnemyBeTargeted(this.Performer.Combatant, this.Performer.Combatant.TargetCombatant))
			{
				targetStillValid = false;
			}
			// The new random target is assigned first, then the card's targets are reacquired.
			// Returned objects without a Combatant or Performer are dropped.
			if (!targetStillValid && this.Card && this.Card.Sequencer && this.Performer && this.Performer.Combatant)
			{
				this.Performer.Combatant.TargetCombatant = Game.Instance.GetRandomEnemyWhoCanBeTargeted(this.Performer.Combatant);
				List<GameObject> targetObjects = this.Card.Sequencer.ForceCardToReAcquireTargets();
				List<Performer> newTargets = new List<Performer>();
				foreach (GameObject targetObject in targetObjects)
				{
					Combatant combatant = targetObject.GetComponent<Combatant>();
					if (combatant && combatant.Performer)
					{
						newTargets.Add(combatant.Performer);
					}
				}
				this.targetList = newTargets;
			}
		}
	}

	/// <summary>
	/// "BeginCharging" only sets the state. "PerformAction" first checks the targets: a null
	/// target, one without a Combatant, or a dead one when the card has no Resurrect effect counts
	/// as invalid. All valid goes to WaitForParticipants. Otherwise a random living enemy is
	/// chosen, targets are reacquired, and an empty result goes to CleaningUp while a non-empty one
	/// rebuilds the target props.
	/// </summary>
	public void FireEvent(string name)
	{
		if (name == "BeginCharging")
		{
			this.CurrentState = ActionBase.State.Charging;
		}
		else if (name == "PerformAction")
		{
			ActionBase.State state = ActionBase.State.WaitForParticipants;
			bool targetsValid = true;
			foreach (Performer target in this.TargetList)
			{
				if (target != null && target.Combatant)
				{
					HealthComponent health = target.Combatant.GetComponent<HealthComponent>();
					if (health && !health.IsAlive() && this.Card.GetEffectsToCast<Resurrect>().Count == 0)
					{
						targetsValid = false;
					}
				}
				else
				{
					targetsValid = false;
				}
			}
			if (!targetsValid && this.Card && this.Card.Sequencer && this.Performer && this.Performer.Combatant)
			{
				List<Combatant> enemies = Game.Instance.GetEnemies(this.Performer.Combatant.Faction);
				enemies.RemoveAll((Combatant x) => x == null || !x.GetComponent<HealthComponent>().IsAlive());
				if (enemies.Count > 0)
				{
					// Range with int bounds excludes the upper bound, so the index is always 0 to
					// Count-1.
					this.Performer.Combatant.TargetCombatant = enemies[UnityEngine.Random.Range(0, enemies.Count)];
				}
				List<GameObject> targetObjects = this.Card.Sequencer.ForceCardToReAcquireTargets();
				List<Performer> newTargets = new List<Performer>();
				foreach (GameObject targetObject in targetObjects)
				{
					Combatant combatant = targetObject.GetComponent<Combatant>();
					if (combatant && combatant.Performer)
					{
						newTargets.Add(combatant.Performer);
					}
				}
				this.targetList = newTargets;
				if (this.targetList.Count == 0)
				{
					state = ActionBase.State.CleaningUp;
				}
				else
				{
					this.RecreateTargetProps();
				}
			}
			this.CurrentState = state;
		}
	}

	/// <summary>
	/// The event names FireEvent handles. Subclasses append their own to the same list.
	/// </summary>
	public virtual void GetAcceptedInputEvents(ref List<string> events)
	{
		events.Add("BeginCharging");
		events.Add("PerformAction");
	}

	/// <summary>
	/// Lists the trigger names the Custom Events map produces, duplicates included.
	/// </summary>
	public virtual void GetAcceptedOutputEvents(ref List<string> events)
	{
		foreach (KeyValuePair<string, string> customEvent in this.CustomEvents)
		{
			events.Add(customEvent.Value);
		}
	}

	/// <summary>
	/// The delay is in animation time: 1 second at AnimationSpeed 2 waits 0.5 real seconds. The
	/// coroutine counts as running for the whole wait.
	/// </summary>
	private IEnumerator DelayedEvent(float time, string event_name)
	{
		this.RunningCoroutines++;
		yield return new WaitForSeconds(time / this.Performer.AnimationSpeed);
		this.Performer.DoEvent(event_name);
		this.RunningCoroutines--;
		yield break;
	}

	/// <summary>
	/// Runs until time passes the last key of the shake curve. Time advances by deltaTime / length,
	/// so a curve ending at 1 with length 2 plays over 2 seconds. The curve needs at least one key.
	/// </summary>
	private IEnumerator DoCameraShake(float length)
	{
		this.RunningCoroutines++;
		float time = 0f;
		float curve_length = this.CameraShake.keys[this.CameraShake.keys.Length - 1].time;
		while (time < curve_length)
		{
			float shake = this.CameraShake.Evaluate(time);
			GameCamera.SetCameraShake(shake);
			time += Time.deltaTime / length;
			yield return 0;
		}
		this.RunningCoroutines--;
		yield break;
	}

	private bool IsControllingLights()
	{
		return this.ControlLights;
	}

	public bool ControlLights;

	[Inspect("IsControllingLights")]
	public float LightsFadeOutStartTime;

	[Inspect("IsControllingLights")]
	public float LightsFadeOutLength;

	[Inspect("IsControllingLights")]
	public float LightsFadeInStartTime;

	[Inspect("IsControllingLights")]
	public float LightsFadeInLength;

	public float LightsFade
	{
		get;
		set;
	}

	/// <summary>
	/// Linear fade from 1 to 0. Example: with length 0.5, LightsFade is 0.5 after 0.25 s, and the
	/// final frame clamps it to 0.
	/// </summary>
	private IEnumerator DoFadeOutLights(float length)
	{
		this.RunningCoroutines++;
		float time = 0f;
		while (time < length)
		{
			time += Time.deltaTime;
			this.LightsFade = Mathf.Clamp01(1f - time / length);
			yield return 0;
		}
		this.RunningCoroutines--;
		yield break;
	}

	/// <summary>
	/// Mirror of the fade-out, rising from 0 and clamped at 1.
	/// </summary>
	private IEnumerator DoFadeInLights(float length)
	{
		this.RunningCoroutines++;
		float time = 0f;
		while (time < length)
		{
			time += Time.deltaTime;
			this.LightsFade = Mathf.Clamp01(time / length);
			yield return 0;
		}
		this.RunningCoroutines--;
		yield break;
	}

	private bool IsControllingEnvTheme()
	{
		return this.ControlEnvTheme;
	}

	public bool ControlEnvTheme;

	[Inspect("IsControllingEnvTheme")]
	public float EnvThemeFadeInStartTime;

	[Inspect("IsControllingEnvTheme")]
	public float EnvThemeFadeInLength;

	[Inspect("IsControllingEnvTheme")]
	public float EnvThemeFadeOutStartTime;

	[Inspect("IsControllingEnvTheme")]
	public float EnvThemeFadeOutLength;

	public float EnvThemeFade
	{
		get;
		set;
	}

	/// <summary>
	/// Same linear fade as for lights, applied to EnvThemeFade.
	/// </summary>
	private IEnumerator DoFadeOutEnvTheme(float length)
	{
		this.RunningCoroutines++;
		float time = 0f;
		while (time < length)
		{
			time += Time.deltaTime;
			this.EnvThemeFade = Mathf.Clamp01(1f - time / length);
			yield return 0;
		}
		this.RunningCoroutines--;
		yield break;
	}

	private IEnumerator DoFadeInEnvTheme(float length)
	{
		this.RunningCoroutines++;
		float time = 0f;
		while (time < length)
		{
			time += Time.deltaTime;
			this.EnvThemeFade = Mathf.Clamp01(time / length);
			yield return 0;
		}
		this.RunningCoroutines--;
		yield break;
	}

	/// <summary>
	/// Returns false only when a matching route has IgnoreInEvent, which skips all built-in
	/// handling of the event. It returns true otherwise, including when there is no performer or it
	/// is not performing an action, in which case nothing is done.
	/// </summary>
	public virtual bool ActionEvent(string name)
	{
		if (this.Performer == null || !this.Performer.IsPerformingAction())
		{
			return true;
		}
		// Fade commands carry their length after a space, for example "FadeOutLights 0.5", and are
		// handed to Performer.DoEvent now or via DelayedEvent. Lights fade out immediately when
		// the start time is zero or less and always fade in after a delay, while the theme does
		// the reverse.
		if (name == "Begin")
		{
			if (this.IsControllingLights())
			{
				if (this.LightsFadeOutStartTime <= 0f)
				{
					this.Performer.DoEvent("FadeOutLights " + this.LightsFadeOutLength);
				}
				else
				{
					base.StartCoroutine(this.DelayedEvent(this.LightsFadeOutStartTime, "FadeOutLights " + this.LightsFadeOutLength));
				}
				base.StartCoroutine(this.DelayedEvent(this.LightsFadeInStartTime, "FadeInLights " + this.LightsFadeInLength));
			}
			if (this.IsControllingEnvTheme())
			{
				base.StartCoroutine(this.DelayedEvent(this.EnvThemeFadeOutStartTime, "FadeOutEnvTheme " + this.EnvThemeFadeOutLength));
				if (this.EnvThemeFadeInStartTime <= 0f)
				{
					this.Performer.DoEvent("FadeInEnvTheme " + this.EnvThemeFadeInLength);
				}
				else
				{
					base.StartCoroutine(this.DelayedEvent(this.EnvThemeFadeInStartTime, "FadeInEnvTheme " + this.EnvThemeFadeInLength));
				}
			}
		}
		// Every route whose InEvent matches fires. One-off routes are collected and removed after
		// the loop because a List cannot be changed while foreach enumerates it.
		if (this.EventRouting.Count > 0)
		{
			List<EventRouteItem> oneOffRoutes = new List<EventRouteItem>();
			bool ignoreInEvent = false;
			foreach (EventRouteItem route in this.EventRouting)
			{
				if (route.InEvent == name)
				{
					// A positive delay goes through the counted DelayedEvent. A zero-delay route
					// back to the same name is logged and not fired.
					if (route.Delay > 0f)
					{
						base.StartCoroutine(this.DelayedEvent(route.Delay, route.OutEvent));
					}
					else if (route.OutEvent == name)
					{
						APPDebug.LogError("Event routed to itself with no delay - really?!?!");
					}
					else
					{
						this.Performer.DoEvent(route.OutEvent);
					}
					if (route.IgnoreInEvent)
					{
						ignoreInEvent = true;
					}
					if (route.OneOff)
					{
						oneOffRoutes.Add(route);
					}
				}
			}
			foreach (EventRouteItem route in oneOffRoutes)
			{
				this.EventRouting.Remove(route);
			}
			if (ignoreInEvent)
			{
				return false;
			}
		}
		// The length follows the prefix and one separator character, as in "CameraShake 1.5".
		// float.Parse uses the current culture and throws on a missing or non-numeric value.
		if (name.StartsWith("CameraShake"))
		{
			float length = float.Parse(name.Substring("CameraShake".Length + 1));
			base.StartCoroutine(this.DoCameraShake(length));
		}
		if (name.StartsWith("FadeOutLights"))
		{
			float length = float.Parse(name.Substring("FadeOutLights".Length + 1));
			// A length of zero or less sets the end value at once instead of starting a coroutine.
			if (length <= 0f)
			{
				this.LightsFade = 0f;
			}
			else
			{
				base.StartCoroutine(this.DoFadeOutLights(length));
			}
		}
		if (name.StartsWith("FadeInLights"))
		{
			float length = float.Parse(name.Substring("FadeInLights".Length + 1));
			if (length <= 0f)
			{
				this.LightsFade = 1f;
			}
			else
			{
				base.StartCoroutine(this.DoFadeInLights(length));
			}
		}
		if (name.StartsWith("FadeOutEnvTheme"))
		{
			float length = float.Parse(name.Substring("FadeOutEnvTheme".Length + 1));
			if (length <= 0f)
			{
				this.EnvThemeFade = 0f;
			}
			else
			{
				base.StartCoroutine(this.DoFadeOutEnvTheme(length));
			}
		}
		if (name.StartsWith("FadeInEnvTheme"))
		{
			float length = float.Parse(name.Substring("FadeInEnvTheme".Length + 1));
			if (length <= 0f)
			{
				this.EnvThemeFade = 1f;
			}
			else
			{
				base.StartCoroutine(this.DoFadeInEnvTheme(length));
			}
		}
		// Limit-break camera control applies only to performers in faction 0. The camera animator
		// plays at the performer's animation speed, and CameraAttackAnim picks the blend.
		if (this.Performer && this.Performer.Combatant && this.Performer.Combatant.Faction == 0)
		{
			if (name == "LBCamOn")
			{
				this.CameraAnim.speed = this.Performer.AnimationSpeed;
				this.CameraAnim.Play("LimitBreak");
				this.CameraAnim.SetFloat("AttackBlend", (float)this.CameraAttackAnim);
			}
			else if (name == "LBCamOff")
			{
				this.CameraAnim.speed = 1f;
				if (this.CameraAnim && this.CameraAnim.GetNextAnimatorStateInfo(0).fullPathHash != this.CameraCelebrateStateID)
				{
					this.CameraAnim.Play("Idle");
				}
			}
		}
		// Matching is case-insensitive. For example "CustomCamera BlendIn 1" blends to
		// CustomCameras[1] only when the index is below Count, and Convert.ToInt32 throws on text
		// that is not a number.
		if (this.Performer && this.Performer.Combatant && name.ToLower().StartsWith("customcamera "))
		{
			string cameraCommand = name.Substring("customcamera ".Length).ToLower();
			if (cameraCommand == "blendout")
			{
				this.Performer.CustomCameraBlendOut();
			}
			else if (cameraCommand.StartsWith("blendin "))
			{
				string indexText = cameraCommand.Substring("blendin ".Length).ToLower();
				int cameraIndex = Convert.ToInt32(indexText);
				if (cameraIndex < this.CustomCameras.Count)
				{
					this.Performer.CustomCameraBlendIn(this.CustomCameras[cameraIndex]);
				}
			}
		}
		// Only the first "PerformAction" after Init goes past this point. Repeats still get
		// routing and camera handling above but no custom trigger, impacts or launches.
		if (name == "PerformAction")
		{
			if (this.HasAppliedEffect)
			{
				return true;
			}
			this.HasAppliedEffect = true;
		}
		// A name found in CustomEvents is forwarded to the card's sequencer as the mapped trigger.
		if (this.CustomEvents.ContainsKey(name) && this.Card && this.Card.Sequencer)
		{
			this.Card.Sequencer.FireActionTrigger(this.CustomEvents[name]);
		}
		if (name == "PerformAction")
		{
			// The shield check is skipped for unblockable actions. One shielded target is enough
			// to suppress both impact props unless AllowImpactIfBlocked is set.
			bool anyTargetShielded = false;
			if (this.CanBeBlocked)
			{
				foreach (Performer target in this.TargetList)
				{
					if (target.HasShieldEffect)
					{
						anyTargetShielded = true;
					}
				}
			}
			if (!anyTargetShielded || this.AllowImpactIfBlocked)
			{
				if (this.Props.ContainsKey(this.ImpactWeaponProp))
				{
					this.Performer.DoEnableProp(this.ImpactWeaponProp);
				}
				if (this.Props.ContainsKey(this.ImpactTargetProp))
				{
					this.Performer.DoEnableProp(this.ImpactTargetProp);
				}
			}
			bool lookAtTarget = false;
			if (this.Performer && this.Performer.ActiveWeapon && !this.ForceMelee)
			{
				ParticleProjectile weaponProjectile = this.Performer.ActiveWeapon.GetComponent<ParticleProjectile>();
				if (weaponProjectile)
				{
					Transform targetAttachment = this.TargetList[0].GetAttachment(AttachmentPoint.ProjectileTarget);
					Transform lookAtTransform = lookAtTarget ? targetAttachment : weaponProjectile.transform;
					GameCamera gameCamera = Game.Instance.MainCamera.GetComponent<GameCamera>();
					if (gameCamera && lookAtTransform != null)
					{
						Game.Instance.GameManager.LookAtTarget = lookAtTransform;
					}
					// With cloning, the original weapon projectile goes only to the first target,
					// and only if that target is an enemy. Every other target gets a clone with
					// its sounds stripped, so each sound plays once. Same-faction targets are
					// skipped only for attack cards.
					if (this.CloneProjectileWeapon)
					{
						if (this.TargetList[0].Combatant.Faction != this.Performer.Combatant.Faction)
						{
							this.LaunchProjectile(weaponProjectile, this.TargetList[0], false, null);
						}
						for (int i = 1; i < this.TargetList.Count; i++)
						{
							if (this.Card.CardType != Card.ECardType.Attack || this.TargetList[i].Combatant.Faction != this.Performer.Combatant.Faction)
							{
								ParticleProjectile clone = this.CloneProjectile(weaponProjectile, false);
								if (clone)
								{
									this.LaunchProjectile(clone, this.TargetList[i], false, null);
								}
							}
						}
					}
					else
					{
						// Without cloning, one weapon projectile is aimed at the first target and
						// carries every other eligible target, unless the action is a splash.
						bool include_all_targets = !this.IsSplash;
						this.LaunchProjectile(weaponProjectile, this.TargetList[0], include_all_targets, null);
					}
				}
			}
			if (this.Props.ContainsKey(this.ProjectileName))
			{
				Prop prop = this.Props[this.ProjectileName];
				Targeting targeting = this.Card.GetComponent<Targeting>();
				int targetIndex = 0;
				using (List<GameObject>.Enumerator instanceEnumerator = prop.PropInstances.GetEnumerator())
				{
					while (instanceEnumerator.MoveNext())
					{
						GameObject propInstance = instanceEnumerator.Current;
						// For non-splash attacks, targetIndex skips same-faction targets so it
						// matches the order in which CreateProps made one instance per enemy.
						if (!this.IsSplash && this.Card && this.Card.CardType == Card.ECardType.Attack)
						{
							while (targetIndex < this.TargetList.Count && this.TargetList[targetIndex].Combatant.Faction == this.Performer.Combatant.Faction)
							{
								targetIndex++;
							}
						}
						if (propInstance && targetIndex < this.TargetList.Count)
						{
							Transform targetAttachment = this.TargetList[0].GetAttachment(AttachmentPoint.ProjectileTarget);
							Transform lookAtTransform = lookAtTarget ? targetAttachment : propInstance.transform;
							GameCamera gameCamera = Game.Instance.MainCamera.GetComponent<GameCamera>();
							if (gameCamera && lookAtTransform != null)
							{
								Game.Instance.GameManager.LookAtTarget = lookAtTransform;
							}
							ParticleProjectile projectile = propInstance.GetComponent<ParticleProjectile>();
							if (projectile)
							{
								propInstance.SetActive(true);
								bool include_all_targets = !this.IsSplash;
								// The projectile prop instances were created one per target in
								// TargetList order, skipping same-faction targets for attacks, so
								// the instance is aimed at the target at index targetIndex.
								// targetIndex also advances past destroyed instances to keep the
								// pairing.
								Performer target_combatant = this.TargetList[targetIndex];
								this.LaunchProjectile(projectile, target_combatant, include_all_targets, null);
							}
						}
						targetIndex++;
					}
				}
			}
		}
		// Unparents every projectile instance so it stops following the performer's attachment
		// before it flies.
		if (name == "ReleaseProjectile" && this.Props.ContainsKey(this.ProjectileName))
		{
			Prop prop = this.Props[this.ProjectileName];
			using (List<GameObject>.Enumerator instanceEnumerator = prop.PropInstances.GetEnumerator())
			{
				while (instanceEnumerator.MoveNext())
				{
					GameObject propInstance = instanceEnumerator.Current;
					if (propInstance)
					{
						propInstance.transform.parent = null;
					}
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Instantiates a copy of the whole projectile object, equips it when AutoCharge is set, marks
	/// it to be destroyed on sheathe, optionally strips the sounds of both Effects entries, and
	/// copies the source's world position and rotation. Returns null when the source is missing or
	/// the copy has no ParticleProjectile.
	/// </summary>
	protected ParticleProjectile CloneProjectile(ParticleProjectile source, bool keep_sounds_in_clone)
	{
		if (source)
		{
			GameObject cloneObject = UnityEngine.Object.Instantiate<GameObject>(source.gameObject);
			ParticleProjectile clone = cloneObject.GetComponent<ParticleProjectile>();
			if (clone)
			{
				if (clone.AutoCharge)
				{
					clone.Equip();
				}
				WeaponAttacher weaponAttacher = clone.GetComponent<WeaponAttacher>();
				if (weaponAttacher)
				{
					weaponAttacher.DestroyOnSheathe();
				}
				if (!keep_sounds_in_clone)
				{
					for (int i = 0; i < 2; i++)
					{
						clone.Effects[i].ChargingSoundEffects.Clear();
						clone.Effects[i].TravelSoundEffects.Clear();
						clone.Effects[i].ImpactSoundEffects.Clear();
					}
				}
				clone.transform.position = source.transform.position;
				clone.transform.rotation = source.transform.rotation;
				return clone;
			}
		}
		return null;
	}

	/// <summary>
	/// A miss is decided by whether the target is dodging at launch time.
	/// </summary>
	protected void LaunchProjectile(ParticleProjectile projectile, Performer target_combatant, bool include_all_targets, Action on_impact = null)
	{
		bool miss = false;
		if (target_combatant && target_combatant.Combatant && target_combatant.Combatant.Dodging)
		{
			miss = true;
		}
		this.LaunchProjectile(projectile, target_combatant, include_all_targets, miss, on_impact);
	}

	/// <summary>
	/// Needs the target's ProjectileTarget attachment. Without it the projectile is neither
	/// activated nor tracked, so it cannot hold the action open.
	/// </summary>
	protected void LaunchProjectile(ParticleProjectile projectile, Performer target_combatant, bool include_all_targets, bool miss, Action on_impact = null)
	{
		Transform attachment = target_combatant.GetAttachment(AttachmentPoint.ProjectileTarget);
		if (attachment)
		{
			projectile.gameObject.SetActive(true);
			this.ActiveProjectiles.Add(projectile);
			projectile.Target = attachment.gameObject;
			projectile.Owner = this.Performer;
			projectile.CanBeBlocked = this.CanBeBlocked;
			projectile.TargetPerformers = new List<Performer>
			{
				target_combatant
			};
			// The primary target is listed first and is not added a second time. Attack cards
			// skip same-faction targets.
			if (include_all_targets)
			{
				for (int i = 0; i < this.TargetList.Count; i++)
				{
					if (this.Card.CardType != Card.ECardType.Attack || this.TargetList[i].Combatant.Faction != this.Performer.Combatant.Faction)
					{
						if (this.TargetList[i] != target_combatant)
						{
							projectile.TargetPerformers.Add(this.TargetList[i]);
						}
					}
				}
			}
			projectile.Launch(miss, on_impact);
		}
	}

	/// <summary>
	/// Sounds are chosen per instance from the flag stored at the same index. Misses stay silent,
	/// and a block plays the generic blocked sound when one is set. When perked, both sounds play
	/// if PlayBothSoundsWhenPerked is set, and otherwise the perk sound is used if present, else
	/// the normal one. Instances without a flag count as neither missed nor blocked.
	/// </summary>
	private void DoPropSounds(Prop prop)
	{
		for (int i = 0; i < prop.PropInstances.Count; i++)
		{
			GameObject instance = prop.PropInstances[i];
			bool miss = false;
			bool blocked = false;
			if (i < prop.InstanceFlags.Count)
			{
				Prop.InstanceFlagSet instanceFlagSet = prop.InstanceFlags[i];
				miss = instanceFlagSet.Miss;
				blocked = instanceFlagSet.Blocked;
			}
			if (instance && !miss)
			{
				if (blocked && Singleton<Globals>.Instance.genericBlockedSound)
				{
					Performer.PlaySound(Singleton<Globals>.Instance.genericBlockedSound, instance.transform.position, 0f);
				}
				else if (prop.PlayBothSoundsWhenPerked && this.Perked)
				{
					if (prop.PerkSoundEffect)
					{
						Performer.PlaySound(prop.PerkSoundEffect, instance.transform.position, 0f);
					}
					if (prop.SoundEffect)
					{
						Performer.PlaySound(prop.SoundEffect, instance.transform.position, 0f);
					}
				}
				else
				{
					AudioClip audioClip = (this.Perked && prop.PerkSoundEffect) ? prop.PerkSoundEffect : prop.SoundEffect;
					if (audioClip)
					{
						Performer.PlaySound(audioClip, instance.transform.position, 0f);
					}
				}
			}
		}
	}

	/// <summary>
	/// Sounds play here only for props that did not begin enabled, since those already played at
	/// creation. Unparenting through the parent property keeps each instance's world position.
	/// </summary>
	public virtual void SetPropEnabled(string name, bool enable)
	{
		if (this.Props.ContainsKey(name))
		{
			if (!this.Props[name].BeginEnabled)
			{
				this.DoPropSounds(this.Props[name]);
			}
			foreach (GameObject propInstance in this.Props[name].PropInstances)
			{
				if (propInstance != null)
				{
					propInstance.SetActive(enable);
					if (!this.Props[name].ParentedToAttachment)
					{
						propInstance.transform.parent = null;
					}
				}
			}
		}
	}

	/// <summary>
	/// Expects "PropName StateName" with exactly one space. Every instance cross-fades its first
	/// child Animator to that state on layer 0 with no blend, and any other form is ignored.
	/// </summary>
	public virtual void PlayPropAnimation(string str)
	{
		string[] parts = str.Split(new char[]
		{
			' '
		});
		if (parts.Length == 2)
		{
			string propName = parts[0];
			string stateName = parts[1];
			if (this.Props.ContainsKey(propName))
			{
				foreach (GameObject propInstance in this.Props[propName].PropInstances)
				{
					if (propInstance != null)
					{
						Animator animator = propInstance.GetComponentInChildren<Animator>();
						if (animator)
						{
							animator.CrossFade(stateName, 0f, 0);
						}
					}
				}
			}
		}
	}

	public virtual void PlayWeaponAnimation(string str)
	{
		if (this.Performer.ActiveWeapon)
		{
			this.Performer.ActiveWeapon.SetAnimationState(str);
		}
	}

	/// <summary>
	/// Prefers the auto-destroy shutdown, otherwise stops every child particle system. Instances
	/// remain in the prop's list.
	/// </summary>
	public virtual void ShutdownParticles(string name)
	{
		if (this.Props.ContainsKey(name))
		{
			foreach (GameObject propInstance in this.Props[name].PropInstances)
			{
				if (propInstance != null)
				{
					ParticleSystemAutoDestroy autoDestroy = propInstance.GetComponent<ParticleSystemAutoDestroy>();
					if (autoDestroy)
					{
						autoDestroy.ShutDown();
					}
					else
					{
						ParticleSystem[] particleSystems = propInstance.GetComponentsInChildren<ParticleSystem>();
						for (int i = 0; i < particleSystems.Length; i++)
						{
							ParticleSystem particleSystem = particleSystems[i];
							particleSystem.Stop();
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// False while any projectile-prop instance has not hit yet. Weapon projectiles are not
	/// checked, and without a projectile prop it is always true.
	/// </summary>
	public virtual bool IsReadyToHitReact()
	{
		bool result = true;
		if (this.Props.ContainsKey(this.ProjectileName))
		{
			foreach (GameObject propInstance in this.Props[this.ProjectileName].PropInstances)
			{
				if (propInstance != null)
				{
					ParticleProjectile projectile = propInstance.GetComponent<ParticleProjectile>();
					if (projectile && !projectile.HasHit)
					{
						result = false;
					}
				}
			}
		}
		return result;
	}

	public void Terminate()
	{
		this.CleanUp();
	}

	/// <summary>
	/// Makes CheckForBreach fire at most once. It is reset only in Start.
	/// </summary>
	private bool HasBreached;

	/// <summary>
	/// Called every LateUpdate while performing. Only the first target counts, and only if it is an
	/// enemy. The breach radius is 1.2 times the distance from the target's slot to the arena
	/// centre, and the attack responses are notified once the performer's hip or head comes closer
	/// to the slot than that. Example: slot 5 from centre gives radius 6, and a hip 5.5 away
	/// triggers it.
	/// </summary>
	public void CheckForBreach()
	{
		if (!this.HasBreached)
		{
			if (this.TargetList.Count > 0)
			{
				Transform arenaCentre = this.Performer.GetAttachment(AttachmentPoint.ArenaCentre);
				if (arenaCentre)
				{
					Performer target = this.TargetList[0];
					if (target && target.Slot && this.Performer && this.Performer.Combatant && target.Combatant && target.Combatant.Faction != this.Performer.Combatant.Faction)
					{
						float hipDistance = (target.Slot.transform.position - this.Performer.GetAttachment(AttachmentPoint.Hip).position).magnitude;
						float headDistance = (target.Slot.transform.position - this.Performer.GetAttachment(AttachmentPoint.Head).position).magnitude;
						float breachRadius = (target.Slot.transform.position - arenaCentre.position).magnitude;
						breachRadius *= 1.2f;
						if (hipDistance < breachRadius || headDistance < breachRadius)
						{
							List<CombatantAttackResponse> attackResponses = target.Combatant.GetActiveEffectsOfType<CombatantAttackResponse>(true);
							foreach (CombatantAttackResponse attackResponse in attackResponses)
							{
								attackResponse.OnBreached(this.Performer.Combatant, target.Combatant);
							}
							this.HasBreached = true;
						}
					}
				}
			}
		}
	}
}
