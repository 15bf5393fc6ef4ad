using System;
using System.Collections;
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;

public class ActionBase : MonoBehaviour
{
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

	public bool AllowImpactIfMiss;

	public bool AllowImpactIfBlocked = true;

	public bool ForceMelee;

	[HideInInspector]
	public Card Card;

	[Tooltip("If this hits multiple targets do we want to fire one projectile or clone for each target?")]
	public bool CloneProjectileWeapon;

	private string ImpactWeaponProp = "WeaponImpact";

	protected string ImpactTargetProp = "TargetImpact";

	private string ProjectileName = "Projectile";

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

	private int CameraCelebrateStateID = Animator.StringToHash("Base Layer.Celebrate");

	public List<CustomCameraBundle> CustomCameras;

	private bool IsSplash;

	private List<ParticleProjectile> ActiveProjectiles;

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

	public bool CanBeBlocked
	{
		get;
		set;
	}

	private void Awake()
	{
		if (Props != null)
		{
			foreach (string current in Props.Keys)
			{
				Prop prop = Props[current];
				// Each on-demand reference fills a field only if that field is still null and the
				// loader knows the GUID; otherwise the field is left as it was.
				if (Singleton<AsyncLevelLoader>.Instance && prop.PropPrefab == null && prop.onDemandPropPrefab != null && !prop.onDemandPropPrefab.IsNull && Singleton<AsyncLevelLoader>.Instance.OnDemandReferences.ContainsKey(prop.onDemandPropPrefab.GUID))
				{
					OnDemandGameObject onDemandGameObject = Singleton<AsyncLevelLoader>.Instance.OnDemandReferences[prop.onDemandPropPrefab.GUID] as OnDemandGameObject;
					if (onDemandGameObject != null)
					{
						prop.PropPrefab = onDemandGameObject.GetReference();
					}
				}
				if (Singleton<AsyncLevelLoader>.Instance && prop.PerkPropPrefab == null && prop.onDemandPerkPropPrefab != null && !prop.onDemandPerkPropPrefab.IsNull && Singleton<AsyncLevelLoader>.Instance.OnDemandReferences.ContainsKey(prop.onDemandPerkPropPrefab.GUID))
				{
					OnDemandGameObject onDemandGameObject2 = Singleton<AsyncLevelLoader>.Instance.OnDemandReferences[prop.onDemandPerkPropPrefab.GUID] as OnDemandGameObject;
					if (onDemandGameObject2 != null)
					{
						prop.PerkPropPrefab = onDemandGameObject2.GetReference();
					}
				}
				if (Singleton<AsyncLevelLoader>.Instance && prop.SoundEffect == null && prop.onDemandSoundEffect != null && !prop.onDemandSoundEffect.IsNull && Singleton<AsyncLevelLoader>.Instance.OnDemandReferences.ContainsKey(prop.onDemandSoundEffect.GUID))
				{
					OnDemandAudioClip onDemandAudioClip = Singleton<AsyncLevelLoader>.Instance.OnDemandReferences[prop.onDemandSoundEffect.GUID] as OnDemandAudioClip;
					if (onDemandAudioClip != null)
					{
						prop.SoundEffect = onDemandAudioClip.GetReference();
					}
				}
				if (Singleton<AsyncLevelLoader>.Instance && prop.PerkSoundEffect == null && prop.onDemandPerkSoundEffect != null && !prop.onDemandPerkSoundEffect.IsNull && Singleton<AsyncLevelLoader>.Instance.OnDemandReferences.ContainsKey(prop.onDemandPerkSoundEffect.GUID))
				{
					OnDemandAudioClip onDemandAudioClip2 = Singleton<AsyncLevelLoader>.Instance.OnDemandReferences[prop.onDemandPerkSoundEffect.GUID] as OnDemandAudioClip;
					if (onDemandAudioClip2 != null)
					{
						prop.PerkSoundEffect = onDemandAudioClip2.GetReference();
					}
				}
			}
		}
	}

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

	[Group(new string[]
	{
		"Prop"
	}), Inspect]
	public void AddWeaponImpactParticles()
	{
		// Impact props survive the end of the action so they can finish playing.
		Prop prop = new Prop();
		prop.AttachTo = AttachmentPoint.Weapon;
		prop.BeginEnabled = false;
		prop.AttachToTarget = false;
		prop.ParentedToAttachment = false;
		prop.DestroyOnActionEnd = false;
		this.Props.Add(this.ImpactWeaponProp, prop);
	}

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

	private List<string> RestrictProps()
	{
		List<string> list = new List<string>();
		foreach (string current in this.Props.Keys)
		{
			list.Add(current);
		}
		return list;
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

	protected int FrameCount;

	private ActionBase.State _CurrentState;

	private int RunningCoroutines;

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

	protected virtual void OnStateChanged(ActionBase.State old_state, ActionBase.State new_state)
	{
		// Setting the same state again fires nothing. Entering PerformingAction fires "Begin",
		// entering CleaningUp fires "End", and CleanUp's switch to Inactive fires no event.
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

	public virtual void Init(Performer performer, List<Performer> targets)
	{
		// Resetting this lets PerformAction run once again for this Init.
		this.HasAppliedEffect = false;
		this.Performer = performer;
		this.SetTargets(targets);
		this.targetList = targets;
		this.Perked = false;
		if (this.Card)
		{
			this.CanBeBlocked = true;
			// Any Pierce damage effect on the card makes the whole action unblockable.
			List<DealDamage> effectsToCast = this.Card.GetEffectsToCast<DealDamage>();
			foreach (DealDamage current in effectsToCast)
			{
				if (current.damageType == Card.ECardDamageType.Pierce)
				{
					this.CanBeBlocked = false;
				}
			}
			PerkActivator component = this.Card.GetComponent<PerkActivator>();
			if (component && component.PerkedUp)
			{
				this.Perked = true;
			}
			this.IsSplash = false;
			List<Targeting> effectsToCast2 = this.Card.GetEffectsToCast<Targeting>();
			foreach (Targeting current2 in effectsToCast2)
			{
				if (current2.TargetMode == Targeting.ETargetMode.Splash)
				{
					this.IsSplash = true;
				}
			}
		}
		this.ActiveProjectiles = new List<ParticleProjectile>();
		this.CreateProps();
		if (this.Performer && this.Performer.ActiveWeapon)
		{
			ParticleProjectile component2 = this.Performer.ActiveWeapon.GetComponent<ParticleProjectile>();
			if (component2)
			{
				component2.Perked = this.Perked;
			}
			// A projectile weapon or a "Projectile" prop makes this a projectile action unless
			// ForceMelee is set.
			if (component2 || this.Props.ContainsKey("Projectile"))
			{
				if (!this.ForceMelee)
				{
					this.ProjectileAction = true;
				}
			}
		}
		if (this.Props.ContainsKey(this.ProjectileName))
		{
			Prop prop = this.Props[this.ProjectileName];
			foreach (GameObject current3 in prop.PropInstances)
			{
				if (current3)
				{
					ParticleProjectile component3 = current3.GetComponent<ParticleProjectile>();
					if (component3)
					{
						component3.Perked = this.Perked;
					}
				}
			}
			// When a projectile prop has several instances, only the first keeps its sounds. The
			// others also lose their charging effect if the first has both charging and travel
			// prefabs.
			if (prop.PropInstances.Count > 1)
			{
				ParticleProjectile component4 = prop.PropInstances[0].GetComponent<ParticleProjectile>();
				for (int i = 1; i < prop.PropInstances.Count; i++)
				{
					ParticleProjectile component5 = prop.PropInstances[i].GetComponent<ParticleProjectile>();
					for (int j = 0; j < 2; j++)
					{
						if (component4.ChargingEffectPrefab && component4.TravelEffectPrefab)
						{
							component5.Effects[j].ChargingEffectPrefab = null;
						}
						component5.Effects[j].ChargingSoundEffects.Clear();
						component5.Effects[j].TravelSoundEffects.Clear();
						component5.Effects[j].ImpactSoundEffects.Clear();
					}
				}
			}
		}
		this.CameraAnim = Game.Instance.MainCamera.GetComponent<Animator>();
		if (this.IsControllingLights())
		{
			this.LightsFade = 1f;
		}
		if (this.IsControllingEnvTheme())
		{
			this.EnvThemeFade = 0f;
		}
	}

	private void CreateProps()
	{
		foreach (KeyValuePair<string, Prop> current in this.Props)
		{
			Prop value = current.Value;
			value.PropInstances = new List<GameObject>();
			value.InstanceFlags = new List<Prop.InstanceFlagSet>();
			GameObject gameObject = value.PropPrefab;
			if (this.Perked && value.PerkPropPrefab)
			{
				gameObject = value.PerkPropPrefab;
			}
			if (gameObject)
			{
				if (value.Party)
				{
					// Party props need at least one target, since they are placed from the first
					// target.
					this.ActionCreateProp(current.Key, value, this.TargetList[0]);
				}
				else if (value.AttachToTarget)
				{
					foreach (Performer current2 in this.TargetList)
					{
						if (this.Card && this.Card.CardType == Card.ECardType.Attack)
						{
							if (current2.Combatant.Faction != this.Performer.Combatant.Faction)
							{
								this.ActionCreateProp(current.Key, value, current2);
							}
						}
						else
						{
							this.ActionCreateProp(current.Key, value, current2);
						}
					}
				}
				else if (current.Key == this.ProjectileName)
				{
					// A splash fires a single projectile; otherwise there is one per target, and
					// attacks skip same-faction targets.
					if (this.IsSplash)
					{
						this.ActionCreateProp(current.Key, value, this.Performer);
					}
					else
					{
						for (int i = 0; i < this.TargetList.Count; i++)
						{
							if (this.Card && this.Card.CardType == Card.ECardType.Attack)
							{
								if (this.TargetList[i].Combatant.Faction != this.Performer.Combatant.Faction)
								{
									this.ActionCreateProp(current.Key, value, this.Performer);
								}
							}
							else
							{
								this.ActionCreateProp(current.Key, value, this.Performer);
							}
						}
					}
				}
				else
				{
					this.ActionCreateProp(current.Key, value, this.Performer);
				}
				foreach (GameObject current3 in value.PropInstances)
				{
					if (current3)
					{
						// When there are several instances, DrivenComponents ends up holding the
						// components of the last non-null one.
						value.DrivenComponents = current3.GetComponents<Prop_DrivenTransform>();
					}
				}
			}
		}
	}

	private void RecreateTargetProps()
	{
		foreach (KeyValuePair<string, Prop> current in this.Props)
		{
			Prop value = current.Value;
			GameObject gameObject = value.PropPrefab;
			if (this.Perked && value.PerkPropPrefab)
			{
				gameObject = value.PerkPropPrefab;
			}
			if (gameObject)
			{
				if (value.AttachToTarget)
				{
					value.DestroyInstances();
					foreach (Performer current2 in this.TargetList)
					{
						if (this.Card && this.Card.CardType == Card.ECardType.Attack)
						{
							if (current2.Combatant.Faction != this.Performer.Combatant.Faction)
							{
								this.ActionCreateProp(current.Key, value, current2);
							}
						}
						else
						{
							this.ActionCreateProp(current.Key, value, current2);
						}
					}
				}
				else if (current.Key == this.ProjectileName)
				{
					value.DestroyInstances();
					// The projectile prop is recreated once for every target; attacks skip
					// same-faction targets, as in CreateProps.
					for (int i = 0; i < this.TargetList.Count; i++)
					{
						if (this.Card && this.Card.CardType == Card.ECardType.Attack)
						{
							if (this.TargetList[i].Combatant.Faction != this.Performer.Combatant.Faction)
							{
								this.ActionCreateProp(current.Key, value, this.Performer);
							}
						}
						else
						{
							this.ActionCreateProp(current.Key, value, this.Performer);
						}
					}
				}
			}
		}
	}

	private void RecreateImpactProps()
	{
		foreach (KeyValuePair<string, Prop> current in this.Props)
		{
			if (current.Key == this.ImpactTargetProp)
			{
				Prop value = current.Value;
				GameObject gameObject = value.PropPrefab;
				if (this.Perked && value.PerkPropPrefab)
				{
					gameObject = value.PerkPropPrefab;
				}
				if (gameObject && value.AttachToTarget)
				{
					value.DestroyInstances();
					foreach (Performer current2 in this.TargetList)
					{
						if (this.Card && this.Card.CardType == Card.ECardType.Attack)
						{
							if (current2.Combatant.Faction != this.Performer.Combatant.Faction)
							{
								this.ActionCreateProp(current.Key, value, current2);
							}
						}
						else
						{
							this.ActionCreateProp(current.Key, value, current2);
						}
					}
				}
			}
		}
	}

	private void ActionCreateProp(string prop_name, Prop prop, Performer performer)
	{
		bool flag = false;
		if (performer.Combatant && performer.Combatant.Dodging)
		{
			flag = true;
		}
		GameObject gameObject = prop.PropPrefab;
		// The perk prefab is not used against a dodging performer.
		if (this.Perked && prop.PerkPropPrefab && !flag)
		{
			gameObject = prop.PerkPropPrefab;
		}
		if (gameObject == null)
		{
			string text = (this.Card == null) ? string.Empty : this.Card.name;
			APPDebug.LogError("Null prop prefab " + prop_name + " in " + text);
			return;
		}
		// On a dodge the target impact prop is skipped unless AllowImpactIfMiss is set. If it is
		// allowed, it is replaced by the generic miss effect. A dodge does not change any other
		// prop, so the miss flag is cleared for them.
		if (flag && !this.AllowImpactIfMiss && prop_name == this.ImpactTargetProp)
		{
			return;
		}
		if (flag)
		{
			if (prop_name == this.ImpactTargetProp)
			{
				gameObject = Singleton<Globals>.Instance.genericMissEffectPrefab;
			}
			else
			{
				flag = false;
			}
		}
		bool flag2 = false;
		// The blocked effect applies only to an attack card's target impact prop on a shielded
		// performer of the other faction, and only when this action can be blocked.
		if (this.CanBeBlocked && this.Card && this.Card.CardType == Card.ECardType.Attack && performer.HasShieldEffect && prop_name == this.ImpactTargetProp && performer.Combatant && this.Performer.Combatant && performer.Combatant.Faction != this.Performer.Combatant.Faction)
		{
			flag2 = true;
			if (Singleton<Globals>.Instance.genericBlockedEffectPrefab)
			{
				gameObject = Singleton<Globals>.Instance.genericBlockedEffectPrefab;
			}
		}
		// Only the first instance of a prop keeps its Light components; later instances have
		// theirs destroyed, so a prop spawned once per target adds one set of lights, not one per
		// target.
		bool flag3 = prop.PropInstances.Count == 0;
		GameObject gameObject2 = UnityEngine.Object.Instantiate<GameObject>(gameObject);
		gameObject2.SetActive(prop.BeginEnabled);
		prop.PropInstances.Add(gameObject2);
		if (!flag3)
		{
			Light[] componentsInChildren = gameObject2.GetComponentsInChildren<Light>(true);
			Light[] array = componentsInChildren;
			for (int i = 0; i < array.Length; i++)
			{
				Light obj = array[i];
				UnityEngine.Object.Destroy(obj);
			}
		}
		Prop.InstanceFlagSet item = new Prop.InstanceFlagSet
		{
			Miss = flag,
			Blocked = flag2
		};
		// InstanceFlags runs in parallel with PropInstances. Both must be added to and cleared
		// together, because DoPropSounds matches them by index.
		prop.InstanceFlags.Add(item);
		Game.Instance.RegisterLights(gameObject2);
		if (prop.Party)
		{
			gameObject2.transform.localRotation = Quaternion.identity;
			gameObject2.transform.localScale = Vector3.one;
			// A party prop sits at the average attachment position of all allies. For example,
			// allies at x = 0 and x = 4 put it at x = 2. With no allies it falls back to the
			// performer's own attachment.
			List<Combatant> allies = Game.Instance.GetAllies(performer.Combatant.Faction);
			if (allies.Count > 0)
			{
				Vector3 a = Vector3.zero;
				foreach (Combatant current in allies)
				{
					a += current.Performer.GetAttachment(prop.AttachTo).position;
				}
				a /= (float)allies.Count;
				gameObject2.transform.position = a;
			}
			else
			{
				Transform attachment = performer.GetAttachment(prop.AttachTo);
				gameObject2.transform.position = attachment.position;
			}
		}
		else
		{
			Transform transform = performer.GetAttachment(prop.AttachTo);
			if (flag || flag2)
			{
				// Miss and block effects are attached at the root, not at the prop's configured
				// point.
				transform = performer.GetAttachment(AttachmentPoint.Root);
			}
			if (transform)
			{
				WeaponAttacher component = transform.GetComponent<WeaponAttacher>();
				// A WeaponAttacher can redirect particles to its own attach point.
				if (component && component.ParticleAttachPoint)
				{
					transform = component.ParticleAttachPoint;
				}
				gameObject2.transform.parent = transform;
				gameObject2.transform.localPosition = Vector3.zero;
				gameObject2.transform.localRotation = Quaternion.identity;
				gameObject2.transform.localScale = Vector3.one;
				if (flag)
				{
					// A miss effect lands about 3 units in front of the root: forward 2.75 to 3.25
					// (±0.5 scaled by 0.5) and sideways within ±0.5.
					float d = 3f;
					float num = 0.5f;
					gameObject2.transform.localPosition = Vector3.forward * (d + Mathf.Lerp(-num, num, UnityEngine.Random.value) * 0.5f);
					gameObject2.transform.localPosition += Vector3.right * Mathf.Lerp(-num, num, UnityEngine.Random.value);
				}
				if (flag2)
				{
					// A block effect sits 1.5 units forward and 0.5 to 1.5 units up, with a
					// sideways offset within ±0.5.
					float num2 = 1.5f;
					float num3 = 1f;
					float num4 = 0.5f;
					gameObject2.transform.localPosition = Vector3.forward * num2;
					gameObject2.transform.localPosition += Vector3.right * Mathf.Lerp(-num4, num4, UnityEngine.Random.value);
					gameObject2.transform.localPosition += Vector3.up * num3 + Vector3.up * Mathf.Lerp(-num4, num4, UnityEngine.Random.value);
				}
			}
			else
			{
				APPDebug.LogWarning(string.Concat(new object[]
				{
					"Failed to attachment ",
					prop.AttachTo,
					" in ",
					performer.name
				}));
			}
		}
		if (prop.BeginEnabled)
		{
			this.DoPropSounds(prop);
		}
	}

	public void SetTargets(List<Performer> targets)
	{
		this.targetList = targets;
		if (this.Performer)
		{
			List<Performer> list = new List<Performer>();
			foreach (Performer current in targets)
			{
				if (current.Combatant && this.Performer.Combatant && current.Combatant.Faction != this.Performer.Combatant.Faction)
				{
					list.Add(current);
				}
			}
			// The performer turns to face its target only when there is exactly one enemy among
			// the targets.
			if (list.Count == 1)
			{
				this.Performer.transform.parent.LookAt(list[0].transform.parent);
			}
		}
	}

	public void ApplyEffect()
	{
		if (!this.HasAppliedEffect)
		{
			this.HasAppliedEffect = true;
		}
	}

	public virtual void CleanUp()
	{
		this.CleanupProps();
		this.CurrentState = ActionBase.State.Inactive;
	}

	public void CleanupProps()
	{
		foreach (KeyValuePair<string, Prop> current in this.Props)
		{
			Prop value = current.Value;
			// Active props that destroy themselves are detached and shut down so their particles
			// can finish; all other instances are destroyed at once.
			if (value.DestroyOnActionEnd)
			{
				using (List<GameObject>.Enumerator enumerator2 = value.PropInstances.GetEnumerator())
				{
					while (enumerator2.MoveNext())
					{
						GameObject current2 = enumerator2.Current;
						if (current2)
						{
							ParticleSystemAutoDestroy component = current2.GetComponent<ParticleSystemAutoDestroy>();
							if (component && current2.activeSelf)
							{
								current2.transform.SetParent(null, true);
								component.ShutDown();
							}
							else
							{
								UnityEngine.Object.Destroy(current2);
							}
						}
					}
				}
				value.PropInstances.Clear();
				value.InstanceFlags.Clear();
			}
			else
			{
				using (List<GameObject>.Enumerator enumerator3 = value.PropInstances.GetEnumerator())
				{
					while (enumerator3.MoveNext())
					{
						GameObject current3 = enumerator3.Current;
						if (current3)
						{
							ParticleProjectile component2 = current3.GetComponent<ParticleProjectile>();
							// Props that outlive the action are cleaned up only once their
							// projectile is no longer active. Instances still in flight stay in
							// the list, and instances without a ParticleProjectile are left alone.
							if (component2 && !component2.IsActive())
							{
								ParticleSystemAutoDestroy[] componentsInChildren = current3.GetComponentsInChildren<ParticleSystemAutoDestroy>();
								for (int i = 0; i < componentsInChildren.Length; i++)
								{
									ParticleSystemAutoDestroy particleSystemAutoDestroy = componentsInChildren[i];
									particleSystemAutoDestroy.transform.SetParent(null, true);
									particleSystemAutoDestroy.ShutDown();
								}
								UnityEngine.Object.Destroy(current3);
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

	public virtual void LateUpdate()
	{
		ActionBase.State currentState = this.CurrentState;
		if (currentState != ActionBase.State.WaitForParticipants)
		{
			if (currentState != ActionBase.State.PerformingAction)
			{
				if (currentState == ActionBase.State.ShutingDown)
				{
					if (this.Performer.IsIdle())
					{
						this.CurrentState = ActionBase.State.CleaningUp;
						// The camera returns to Idle unless it is already heading into the
						// Celebrate state.
						if (this.CameraAnim && this.CameraAnim.GetNextAnimatorStateInfo(0).fullPathHash != this.CameraCelebrateStateID)
						{
							this.CameraAnim.Play("Idle");
						}
					}
				}
			}
			else
			{
				bool flag = true;
				// Breach is checked every frame while performing, but CheckForBreach reacts only
				// once per action.
				this.CheckForBreach();
				// Null projectiles and sheathed ones stop counting as active, so they no longer
				// hold the action open.
				this.ActiveProjectiles.RemoveAll((ParticleProjectile x) => x == null || (x.GetComponent<WeaponAttacher>() && x.GetComponent<WeaponAttacher>().IsSheathed()));
				// The action shuts down only when no coroutines are running, the performer is
				// idle, the subclass agrees it can finish, and no projectiles are still active.
				if (this.RunningCoroutines == 0 && flag && this.Performer.IsIdle() && this.IsReadyToFinishPerformingAction() && this.ActiveProjectiles.Count == 0)
				{
					this.CurrentState = ActionBase.State.ShutingDown;
				}
			}
		}
		else
		{
			// Performing starts only once no participant is hit-reacting, no one is
			// mid-resurrection unless already fully dead, and every combatant UI is hidden.
			bool flag2 = true;
			List<Performer> list = new List<Performer>(this.TargetList);
			list.Add(this.Performer);
			foreach (Performer current in list)
			{
				if (current.IsHitReacting())
				{
					flag2 = false;
				}
				if (current.Combatant && current.Combatant.GetComponent<HealthComponent>().Resurrecting && !current.IsFullyDead())
				{
					flag2 = false;
				}
				if (current.Combatant && current.Combatant.UI && !current.Combatant.UI.IsHidden())
				{
					flag2 = false;
				}
			}
			if (this.Performer.Combatant && this.Performer.Combatant.UI && !this.Performer.Combatant.UI.IsHidden())
			{
				flag2 = false;
			}
			if (flag2)
			{
				// Impact props are rebuilt here so their miss and block flags reflect dodge and
				// shield state at the moment the action starts.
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

	public bool CanFinish()
	{
		// Requires more than 10 Updates since Start, so the action lasts at least 11 frames. Init
		// does not reset this counter.
		return this.FrameCount > 10;
	}

	public void OnTauntStateChanged()
	{
		if (this.Card && this.Card.CardType == Card.ECardType.Attack)
		{
			bool flag = true;
			// For attack cards, if taunt rules no longer allow the current target, a random
			// targetable enemy is chosen and the target list is rebuilt. Props are not recreated
			// here.
			if (this.Performer && this.Performer.Combatant && this.Performer.Combatant.TargetCombatant && !Game.Instance.CanEnemyBeTargeted(this.Performer.Combatant, this.Performer.Combatant.TargetCombatant))
			{
				flag = false;
			}
			if (!flag && this.Card && this.Card.Sequencer && this.Performer && this.Performer.Combatant)
			{
				this.Performer.Combatant.TargetCombatant = Game.Instance.GetRandomEnemyWhoCanBeTargeted(this.Performer.Combatant);
				List<GameObject> list = this.Card.Sequencer.ForceCardToReAcquireTargets();
				List<Performer> list2 = new List<Performer>();
				foreach (GameObject current in list)
				{
					Combatant component = current.GetComponent<Combatant>();
					if (component && component.Performer)
					{
						list2.Add(component.Performer);
					}
				}
				this.targetList = list2;
			}
		}
	}

	public void FireEvent(string name)
	{
		if (name == "BeginCharging")
		{
			this.CurrentState = ActionBase.State.Charging;
		}
		else if (name == "PerformAction")
		{
			ActionBase.State state = ActionBase.State.WaitForParticipants;
			bool flag = true;
			// A null target, or a dead one when the card has no Resurrect effect, forces the card
			// to re-acquire targets after a living enemy has been picked at random.
			foreach (Performer current in this.TargetList)
			{
				if (current != null && current.Combatant)
				{
					HealthComponent component = current.Combatant.GetComponent<HealthComponent>();
					if (component && !component.IsAlive() && this.Card.GetEffectsToCast<Resurrect>().Count == 0)
					{
						flag = false;
					}
				}
				else
				{
					flag = false;
				}
			}
			if (!flag && this.Card && this.Card.Sequencer && this.Performer && this.Performer.Combatant)
			{
				List<Combatant> enemies = Game.Instance.GetEnemies(this.Performer.Combatant.Faction);
				enemies.RemoveAll((Combatant x) => x == null || !x.GetComponent<HealthComponent>().IsAlive());
				if (enemies.Count > 0)
				{
					this.Performer.Combatant.TargetCombatant = enemies[UnityEngine.Random.Range(0, enemies.Count)];
				}
				List<GameObject> list = this.Card.Sequencer.ForceCardToReAcquireTargets();
				List<Performer> list2 = new List<Performer>();
				foreach (GameObject current2 in list)
				{
					Combatant component2 = current2.GetComponent<Combatant>();
					if (component2 && component2.Performer)
					{
						list2.Add(component2.Performer);
					}
				}
				this.targetList = list2;
				// If re-acquiring finds no targets, the action goes straight to CleaningUp.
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

	public virtual void GetAcceptedInputEvents(ref List<string> events)
	{
		events.Add("BeginCharging");
		events.Add("PerformAction");
	}

	public virtual void GetAcceptedOutputEvents(ref List<string> events)
	{
		foreach (KeyValuePair<string, string> current in this.CustomEvents)
		{
			events.Add(current.Value);
		}
	}

	private IEnumerator DelayedEvent(float time, string event_name)
	{
		// RunningCoroutines must go back to zero before LateUpdate lets the action leave
		// PerformingAction, so every coroutine that increments it must also decrement it.
		this.RunningCoroutines++;
		// The delay is divided by the performer's animation speed, so at speed 2 a 1-second delay
		// fires after 0.5 seconds and stays in step with the animation.
		yield return new WaitForSeconds(time / this.Performer.AnimationSpeed);
		this.Performer.DoEvent(event_name);
		this.RunningCoroutines--;
		yield break;
	}

	private IEnumerator DoCameraShake(float length)
	{
		this.RunningCoroutines++;
		float time = 0f;
		// The curve needs at least one key; its last key's time sets where playback ends.
		float curve_length = this.CameraShake.keys[this.CameraShake.keys.Length - 1].time;
		while (time < curve_length)
		{
			float shake = this.CameraShake.Evaluate(time);
			GameCamera.SetCameraShake(shake);
			// Curve time advances by deltaTime / length, so the curve is played in normalised
			// time: a curve ending at key time 1 lasts `length` seconds, and one ending at 2 with
			// length 0.5 lasts 1 second.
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

	private IEnumerator DoFadeOutLights(float length)
	{
		this.RunningCoroutines++;
		float time = 0f;
		while (time < length)
		{
			time += Time.deltaTime;
			// LightsFade runs from 1 to 0. For example, with length 0.5 it is 0.5 after 0.25
			// seconds.
			this.LightsFade = Mathf.Clamp01(1f - time / length);
			yield return 0;
		}
		this.RunningCoroutines--;
		yield break;
	}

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

	public virtual bool ActionEvent(string name)
	{
		// Events that arrive while the performer is not performing an action are ignored but still
		// reported as handled.
		if (this.Performer == null || !this.Performer.IsPerformingAction())
		{
			return true;
		}
		if (name == "Begin")
		{
			if (this.IsControllingLights())
			{
				// Lights fade out at once when their start time is zero or less. Fade-in always
				// goes through DelayedEvent, which yields at least once before firing.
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
		if (this.EventRouting.Count > 0)
		{
			List<EventRouteItem> list = new List<EventRouteItem>();
			bool flag = false;
			foreach (EventRouteItem current in this.EventRouting)
			{
				if (current.InEvent == name)
				{
					// A route with a delay always goes through DelayedEvent, even one that routes
					// an event to itself. A zero-delay self-route is only logged and dropped, so
					// it cannot loop.
					if (current.Delay > 0f)
					{
						base.StartCoroutine(this.DelayedEvent(current.Delay, current.OutEvent));
					}
					else if (current.OutEvent == name)
					{
						APPDebug.LogError("Event routed to itself with no delay - really?!?!");
					}
					else
					{
						this.Performer.DoEvent(current.OutEvent);
					}
					if (current.IgnoreInEvent)
					{
						flag = true;
					}
					if (current.OneOff)
					{
						list.Add(current);
					}
				}
			}
			// One-off routes are removed after the loop, because EventRouting cannot be changed
			// while the foreach is walking it.
			foreach (EventRouteItem current2 in list)
			{
				this.EventRouting.Remove(current2);
			}
			// IgnoreInEvent stops all further handling of the incoming event, including the
			// built-in handlers below, and reports it as not handled.
			if (flag)
			{
				return false;
			}
		}
		if (name.StartsWith("CameraShake"))
		{
			// The event text is "CameraShake <length>"; the +1 skips the single separator
			// character before the number. The fade events below use the same "<name> <seconds>"
			// layout.
			float length = float.Parse(name.Substring("CameraShake".Length + 1));
			base.StartCoroutine(this.DoCameraShake(length));
		}
		if (name.StartsWith("FadeOutLights"))
		{
			float num = float.Parse(name.Substring("FadeOutLights".Length + 1));
			// A length of zero or less snaps the fade to its end value and starts no coroutine.
			if (num <= 0f)
			{
				this.LightsFade = 0f;
			}
			else
			{
				base.StartCoroutine(this.DoFadeOutLights(num));
			}
		}
		if (name.StartsWith("FadeInLights"))
		{
			float num2 = float.Parse(name.Substring("FadeInLights".Length + 1));
			if (num2 <= 0f)
			{
				this.LightsFade = 1f;
			}
			else
			{
				base.StartCoroutine(this.DoFadeInLights(num2));
			}
		}
		if (name.StartsWith("FadeOutEnvTheme"))
		{
			float num3 = float.Parse(name.Substring("FadeOutEnvTheme".Length + 1));
			if (num3 <= 0f)
			{
				this.EnvThemeFade = 0f;
			}
			else
			{
				base.StartCoroutine(this.DoFadeOutEnvTheme(num3));
			}
		}
		if (name.StartsWith("FadeInEnvTheme"))
		{
			float num4 = float.Parse(name.Substring("FadeInEnvTheme".Length + 1));
			if (num4 <= 0f)
			{
				this.EnvThemeFade = 1f;
			}
			else
			{
				base.StartCoroutine(this.DoFadeInEnvTheme(num4));
			}
		}
		// Limit-break camera events are honoured only for the player's faction.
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
		if (this.Performer && this.Performer.Combatant && name.ToLower().StartsWith("customcamera "))
		{
			string text = name.Substring("customcamera ".Length).ToLower();
			if (text == "blendout")
			{
				this.Performer.CustomCameraBlendOut();
			}
			else if (text.StartsWith("blendin "))
			{
				string value = text.Substring("blendin ".Length).ToLower();
				// The text is "customcamera blendin <index>", matched without regard to case. An
				// index past the end of CustomCameras is ignored.
				int num5 = Convert.ToInt32(value);
				if (num5 < this.CustomCameras.Count)
				{
					this.Performer.CustomCameraBlendIn(this.CustomCameras[num5]);
				}
			}
		}
		if (name == "PerformAction")
		{
			// PerformAction is handled only once per Init. A repeat returns here, before the
			// custom trigger and the projectile launch below, so neither runs twice.
			if (this.HasAppliedEffect)
			{
				return true;
			}
			this.HasAppliedEffect = true;
		}
		if (this.CustomEvents.ContainsKey(name) && this.Card && this.Card.Sequencer)
		{
			this.Card.Sequencer.FireActionTrigger(this.CustomEvents[name]);
		}
		if (name == "PerformAction")
		{
			bool flag2 = false;
			// If any target has a shield and this action can be blocked, the impact props are
			// shown only when AllowImpactIfBlocked is set.
			if (this.CanBeBlocked)
			{
				foreach (Performer current3 in this.TargetList)
				{
					if (current3.HasShieldEffect)
					{
						flag2 = true;
					}
				}
			}
			if (!flag2 || this.AllowImpactIfBlocked)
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
			bool flag4 = false;
			if (this.Performer && this.Performer.ActiveWeapon && !this.ForceMelee)
			{
				ParticleProjectile component = this.Performer.ActiveWeapon.GetComponent<ParticleProjectile>();
				if (component)
				{
					Transform attachment = this.TargetList[0].GetAttachment(AttachmentPoint.ProjectileTarget);
					Transform transform = flag4 ? attachment : component.transform;
					GameCamera component2 = Game.Instance.MainCamera.GetComponent<GameCamera>();
					if (component2 && transform != null)
					{
						Game.Instance.GameManager.LookAtTarget = transform;
					}
					// With cloning, the original weapon projectile goes only to the first target,
					// and only if that target is an enemy. Every other target gets a clone with
					// its sounds stripped, so each sound plays once. Same-faction targets are
					// skipped only for attack cards.
					if (this.CloneProjectileWeapon)
					{
						if (this.TargetList[0].Combatant.Faction != this.Performer.Combatant.Faction)
						{
							this.LaunchProjectile(component, this.TargetList[0], false, null);
						}
						for (int i = 1; i < this.TargetList.Count; i++)
						{
							if (this.Card.CardType != Card.ECardType.Attack || this.TargetList[i].Combatant.Faction != this.Performer.Combatant.Faction)
							{
								ParticleProjectile particleProjectile = this.CloneProjectile(component, false);
								if (particleProjectile)
								{
									this.LaunchProjectile(particleProjectile, this.TargetList[i], false, null);
								}
							}
						}
					}
					else
					{
						// Without cloning, one projectile flies to the first target. Unless this
						// is a splash, it carries all targets.
						bool include_all_targets = !this.IsSplash;
						this.LaunchProjectile(component, this.TargetList[0], include_all_targets, null);
					}
				}
			}
			if (this.Props.ContainsKey(this.ProjectileName))
			{
				Prop prop = this.Props[this.ProjectileName];
				Targeting component3 = this.Card.GetComponent<Targeting>();
				int num6 = 0;
				using (List<GameObject>.Enumerator enumerator4 = prop.PropInstances.GetEnumerator())
				{
					while (enumerator4.MoveNext())
					{
						GameObject current4 = enumerator4.Current;
						if (!this.IsSplash && this.Card && this.Card.CardType == Card.ECardType.Attack)
						{
							while (num6 < this.TargetList.Count && this.TargetList[num6].Combatant.Faction == this.Performer.Combatant.Faction)
							{
								num6++;
							}
						}
						if (current4 && num6 < this.TargetList.Count)
						{
							Transform attachment2 = this.TargetList[0].GetAttachment(AttachmentPoint.ProjectileTarget);
							Transform transform2 = flag4 ? attachment2 : current4.transform;
							GameCamera component4 = Game.Instance.MainCamera.GetComponent<GameCamera>();
							if (component4 && transform2 != null)
							{
								Game.Instance.GameManager.LookAtTarget = transform2;
							}
							ParticleProjectile component5 = current4.GetComponent<ParticleProjectile>();
							if (component5)
							{
								current4.SetActive(true);
								bool include_all_targets2 = !this.IsSplash;
								// The projectile prop instances were created one per target in
								// TargetList order, skipping same-faction targets for attacks, so
								// the instance is aimed at the target at index num6. num6 also
								// advances past destroyed instances to keep the pairing.
								Performer target_combatant = this.TargetList[num6];
								this.LaunchProjectile(component5, target_combatant, include_all_targets2, null);
							}
						}
						num6++;
					}
				}
			}
		}
		if (name == "ReleaseProjectile" && this.Props.ContainsKey(this.ProjectileName))
		{
			Prop prop2 = this.Props[this.ProjectileName];
			using (List<GameObject>.Enumerator enumerator5 = prop2.PropInstances.GetEnumerator())
			{
				while (enumerator5.MoveNext())
				{
					GameObject current5 = enumerator5.Current;
					if (current5)
					{
						// Unparenting lets released projectile props stay in world space instead
						// of following the attachment.
						current5.transform.parent = null;
					}
				}
			}
		}
		return true;
	}

	protected ParticleProjectile CloneProjectile(ParticleProjectile source, bool keep_sounds_in_clone)
	{
		if (source)
		{
			GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(source.gameObject);
			ParticleProjectile component = gameObject.GetComponent<ParticleProjectile>();
			if (component)
			{
				// Clones are made from the live weapon; AutoCharge clones are equipped right away
				// and are set to be destroyed when sheathed.
				if (component.AutoCharge)
				{
					component.Equip();
				}
				WeaponAttacher component2 = component.GetComponent<WeaponAttacher>();
				if (component2)
				{
					component2.DestroyOnSheathe();
				}
				if (!keep_sounds_in_clone)
				{
					for (int i = 0; i < 2; i++)
					{
						component.Effects[i].ChargingSoundEffects.Clear();
						component.Effects[i].TravelSoundEffects.Clear();
						component.Effects[i].ImpactSoundEffects.Clear();
					}
				}
				component.transform.position = source.transform.position;
				component.transform.rotation = source.transform.rotation;
				return component;
			}
		}
		return null;
	}

	protected void LaunchProjectile(ParticleProjectile projectile, Performer target_combatant, bool include_all_targets, Action on_impact = null)
	{
		bool flag = false;
		// A dodging primary target turns the launch into a miss.
		if (target_combatant && target_combatant.Combatant && target_combatant.Combatant.Dodging)
		{
			flag = true;
		}
		this.LaunchProjectile(projectile, target_combatant, include_all_targets, flag, on_impact);
	}

	protected void LaunchProjectile(ParticleProjectile projectile, Performer target_combatant, bool include_all_targets, bool miss, Action on_impact = null)
	{
		Transform attachment = target_combatant.GetAttachment(AttachmentPoint.ProjectileTarget);
		// With no ProjectileTarget attachment, nothing is launched or tracked.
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

	private void DoPropSounds(Prop p)
	{
		for (int i = 0; i < p.PropInstances.Count; i++)
		{
			GameObject gameObject = p.PropInstances[i];
			bool flag = false;
			bool flag2 = false;
			// An instance with no matching flag entry is treated as a plain hit.
			if (i < p.InstanceFlags.Count)
			{
				Prop.InstanceFlagSet instanceFlagSet = p.InstanceFlags[i];
				flag = instanceFlagSet.Miss;
				flag2 = instanceFlagSet.Blocked;
			}
			if (gameObject && !flag)
			{
				// Misses stay silent. Blocks play the generic blocked sound, or the normal sounds
				// if none is set.
				if (flag2 && Singleton<Globals>.Instance.genericBlockedSound)
				{
					Performer.PlaySound(Singleton<Globals>.Instance.genericBlockedSound, gameObject.transform.position, 0f);
				}
				else if (p.PlayBothSoundsWhenPerked && this.Perked)
				{
					if (p.PerkSoundEffect)
					{
						Performer.PlaySound(p.PerkSoundEffect, gameObject.transform.position, 0f);
					}
					if (p.SoundEffect)
					{
						Performer.PlaySound(p.SoundEffect, gameObject.transform.position, 0f);
					}
				}
				else
				{
					AudioClip audioClip = (this.Perked && p.PerkSoundEffect) ? p.PerkSoundEffect : p.SoundEffect;
					if (audioClip)
					{
						Performer.PlaySound(audioClip, gameObject.transform.position, 0f);
					}
				}
			}
		}
	}

	public virtual void SetPropEnabled(string name, bool enable)
	{
		if (this.Props.ContainsKey(name))
		{
			// Props that begin enabled already played their sounds when they were created.
			if (!this.Props[name].BeginEnabled)
			{
				this.DoPropSounds(this.Props[name]);
			}
			foreach (GameObject current in this.Props[name].PropInstances)
			{
				if (current != null)
				{
					current.SetActive(enable);
					// Unless ParentedToAttachment is set, the prop is detached so it stays where
					// it is in the world.
					if (!this.Props[name].ParentedToAttachment)
					{
						current.transform.parent = null;
					}
				}
			}
		}
	}

	public virtual void PlayPropAnimation(string str)
	{
		string[] array = str.Split(new char[]
		{
			' '
		});
		// Expects exactly "<propName> <stateName>"; any other shape is ignored.
		if (array.Length == 2)
		{
			string text = array[0];
			string stateName = array[1];
			if (this.Props.ContainsKey(text))
			{
				foreach (GameObject current in this.Props[text].PropInstances)
				{
					if (current != null)
					{
						Animator componentInChildren = current.GetComponentInChildren<Animator>();
						if (componentInChildren)
						{
							componentInChildren.CrossFade(stateName, 0f, 0);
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

	public virtual void ShutdownParticles(string name)
	{
		if (this.Props.ContainsKey(name))
		{
			foreach (GameObject current in this.Props[name].PropInstances)
			{
				if (current != null)
				{
					ParticleSystemAutoDestroy component = current.GetComponent<ParticleSystemAutoDestroy>();
					if (component)
					{
						component.ShutDown();
					}
					else
					{
						// Without an auto-destroy component, the particle systems are stopped but
						// the object is kept.
						ParticleSystem[] componentsInChildren = current.GetComponentsInChildren<ParticleSystem>();
						for (int i = 0; i < componentsInChildren.Length; i++)
						{
							ParticleSystem particleSystem = componentsInChildren[i];
							particleSystem.Stop();
						}
					}
				}
			}
		}
	}

	public virtual bool IsReadyToHitReact()
	{
		bool result = true;
		if (this.Props.ContainsKey(this.ProjectileName))
		{
			foreach (GameObject current in this.Props[this.ProjectileName].PropInstances)
			{
				if (current != null)
				{
					ParticleProjectile component = current.GetComponent<ParticleProjectile>();
					// Hit reactions wait until every projectile prop instance has hit.
					if (component && !component.HasHit)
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

	private bool HasBreached;

	public void CheckForBreach()
	{
		if (!this.HasBreached)
		{
			if (this.TargetList.Count > 0)
			{
				Transform attachment = this.Performer.GetAttachment(AttachmentPoint.ArenaCentre);
				if (attachment)
				{
					Performer performer = this.TargetList[0];
					if (performer && performer.Slot && this.Performer && this.Performer.Combatant && performer.Combatant && performer.Combatant.Faction != this.Performer.Combatant.Faction)
					{
						float magnitude = (performer.Slot.transform.position - this.Performer.GetAttachment(AttachmentPoint.Hip).position).magnitude;
						float magnitude2 = (performer.Slot.transform.position - this.Performer.GetAttachment(AttachmentPoint.Head).position).magnitude;
						float magnitude3 = (performer.Slot.transform.position - attachment.position).magnitude;
						// The breach radius is 1.2 times the distance from the target's slot to
						// the arena centre: a slot 5 units from the centre gives a radius of 6. A
						// breach counts if either the performer's hip or head comes inside it.
						magnitude3 *= 1.2f;
						if (magnitude < magnitude3 || magnitude2 < magnitude3)
						{
							List<CombatantAttackResponse> activeEffectsOfType = performer.Combatant.GetActiveEffectsOfType<CombatantAttackResponse>(true);
							foreach (CombatantAttackResponse current in activeEffectsOfType)
							{
								current.OnBreached(this.Performer.Combatant, performer.Combatant);
							}
							// Set only after notifying the target's attack-response effects, so
							// each action notifies them at most once.
							this.HasBreached = true;
						}
					}
				}
			}
		}
	}
}
