/*
 * Moves a projectile object from its holder to a target along a straight line raised by a sine
 * arc, swapping particle effect prefabs and playing sounds at each stage. Equip attaches the
 * charging effect, and Launch fixes the start point, end point and flight time. The first
 * LateUpdate after Launch swaps to the travel effect, and each later LateUpdate advances the
 * position until the flight time elapses. HitTarget then spawns impact effects, plays impact
 * sounds, calls the launch callback, and sheathes, plants, hides or destroys the object. Effects
 * holds one entry per EPerked value, and the Miss and Perked flags choose which entry each effect
 * and sound property reads.
 */
#pragma warning disable 0108
using UnityEngine;
using UnityEngine.Serialization;
using System;
using AdvancedInspector;
using System.Collections.Generic;

[AdvancedInspector.AdvancedInspector]
public class ParticleProjectile : MonoBehaviour
{
    /// <summary>
    /// When perked, Equip plays the perked charging sounds and adds the normal ones only if this is
    /// set.
    /// </summary>
    public bool PlayBothChargeSounds = false;
    /// <summary>
    /// When perked, PlayImpactSound plays the normal impact clips, plus the perked ones on a hit,
    /// instead of only the list the property selects.
    /// </summary>
    public bool PlayBothImpactSounds = false;
	public bool HideMeshesOnImpact = true;

	
	[System.Serializable]
	public class ParticlesData
	{		
		
		public GameObject ChargingEffectPrefab;
		public List<AudioClip> ChargingSoundEffects;
		public GameObject TravelEffectPrefab;
		public List<AudioClip> TravelSoundEffects;
		public GameObject ImpactEffectPrefab;
		public List<AudioClip> ImpactSoundEffects;

	}

	/// <summary>
	/// Multiplied on the right of the look-at rotation in Launch, so it is applied in the
	/// projectile's own local frame.
	/// </summary>
	public Quaternion RotationOffset = Quaternion.identity;
	/// <summary>
	/// Indexes Effects: Normal is slot 0, Perked slot 1 and Miss slot 2.
	/// </summary>
	public enum EPerked
	{
		Normal,
		Perked,
		Miss,
	}

	/// <summary>
	/// The perked branches read slot 1 without a length check, so at least two entries are needed;
	/// slot 2 is optional and is read only when present.
	/// </summary>
	[Collection(typeof(EPerked))]
	public ParticlesData[] Effects;

	[HideInInspector]
	public GameObject AttachedParticleEffect = null;

	public GameObject Target = null;
	
	[HideInInspector]
	public bool Perked { get; set; }

	/// <summary>
	/// Taken from this object and disabled in Awake; HitTarget looks up the component on the
	/// attached effect with a local of the same name instead.
	/// </summary>
	ParticleSystemAutoDestroy Destroyer = null;

	[HideInInspector]
	public Performer Owner = null;
	
	[HideInInspector]
	public List<Performer> TargetPerformers;
	
	[Inspect]
	[FormerlySerializedAs("AttachTo")]
	public AttachmentPoint AttachImpactEffectTo;

	/// <summary>
	/// Rotation after the look-at and RotationOffset in Launch; UpdatePos pitches relative to it,
	/// and a planted miss tilts from it.
	/// </summary>
	Quaternion BaseRotation;
	
	bool Active = false;
	/// <summary>
	/// Set by Launch so that the next LateUpdate does the one-time travel setup before moving.
	/// </summary>
	bool ReadyToLaunch = false;

	bool IsImpactingProjectile = false;
	
	[HideInInspector]
	public bool HasHit = false;
	
	float DistanceToTarget = 0.0f;
	int FramesMovingAway = 0;
	
	public float Speed = 4.0f;
	public float SpeedVariationPercent = 0.0f;
	/// <summary>
	/// Randomised once in Awake; it is added to Speed for the flight time and is also used as the
	/// animator playback speed.
	/// </summary>
	float VariedSpeed = 0.0f;

	public bool TargetAveragePos = false;
	public bool LockToGround;

	public float RiseAmount;

	/// <summary>
	/// Number of sine humps over the flight; values of 1 or below give a single arc.
	/// </summary>
	public float ArcRepeat = 1.0f;

	public float RotateAmount;
	
	public bool CanBeBlocked { get; set; }
	public bool Flurry { get; set; }
	
	public bool AutoCharge = false;
	public float PlantDepth = 0.0f;
	
	/// <summary>
	/// Flight duration in seconds, computed in Launch; CurrentTime counts up to it.
	/// </summary>
	float TotalTime = 0.0f;
	float CurrentTime = 0.0f;
	Vector3 PreviousPos;

	Vector3 StartPos;
	Vector3 EndPos;

	Animator Animator;
	
	bool Miss = false;
	bool Blocked = false;
	/// <summary>
	/// Random tilt in radians, between 10 and 40 degrees, chosen in Launch for a missed weapon
	/// stuck in the ground.
	/// </summary>
	float PlantedAngle = 0.0f;

	/// <summary>
	/// Set when the travel effect contains a LineDrawerBase; it stops UpdatePos from moving the
	/// object and makes HitTarget destroy the effect rather than let it wind down.
	/// </summary>
	bool LightningHack = false;

	public bool IsActive()
	{
		return Active;
	}

	/// <summary>
	/// Chooses slot 2 for a miss when that slot exists and has a prefab. Otherwise it chooses slot
	/// 1 when perked, not a miss and slot 1 has a prefab, and slot 0 in all other cases. For
	/// example, a perked miss with only two slots falls through to slot 0, because the miss
	/// excludes slot 1. The travel and impact properties below follow the same order.
	/// </summary>
	public GameObject ChargingEffectPrefab
	{
		get
		{
			if(Miss && Effects.Length > 2
			   && Effects[2].ChargingEffectPrefab)
			{
				return Effects[2].ChargingEffectPrefab;
			}
			
			if(Perked 
                && Effects[1].ChargingEffectPrefab != null
                && !Miss)
            {
				return Effects[1].ChargingEffectPrefab;
			}
			
			return Effects[0].ChargingEffectPrefab;
		}
	}
	
	public GameObject TravelEffectPrefab
	{
		get
		{
			if(Miss && Effects.Length > 2
			   && Effects[2].TravelEffectPrefab)
			{
				return Effects[2].TravelEffectPrefab;
			}
			
			if(Perked 
                && Effects[1].TravelEffectPrefab != null
                && !Miss)
            {
				return Effects[1].TravelEffectPrefab;
			}
			
			return Effects[0].TravelEffectPrefab;
		}
	}
	
	public GameObject ImpactEffectPrefab
	{
		get
		{
			if(Miss && Effects.Length > 2
			   && Effects[2].ImpactEffectPrefab)
			{
				return Effects[2].ImpactEffectPrefab;
			}
			
			if(Perked 
                && Effects[1].ImpactEffectPrefab != null
                && !Miss)
            {
				return Effects[1].ImpactEffectPrefab;
			}
			
			return Effects[0].ImpactEffectPrefab;
		}
	}
	
	/// <summary>
	/// The sound lists use the same order, but the perked slot 1 list is returned without checking
	/// whether it is null or empty, whereas slot 2 is checked for both.
	/// </summary>
	public List<AudioClip> ChargingSoundEffects
	{
		get
		{
			if(Miss && Effects.Length > 2
			   && Effects[2].ChargingSoundEffects != null
                && Effects[2].ChargingSoundEffects.Count > 0)
            {
				return Effects[2].ChargingSoundEffects;
			}

            if(Perked && !Miss)
            {
				return Effects[1].ChargingSoundEffects;
			}
			
			return Effects[0].ChargingSoundEffects;
		}
	}
	
	public List<AudioClip> TravelSoundEffects
	{
		get
		{
			if(Miss && Effects.Length > 2
			   && Effects[2].TravelSoundEffects != null
                && Effects[2].TravelSoundEffects.Count > 0)
            {
				return Effects[2].TravelSoundEffects;
			}

            if(Perked && !Miss)
            {
				return Effects[1].TravelSoundEffects;
			}
			
			return Effects[0].TravelSoundEffects;
		}
	}
	
	public List<AudioClip> ImpactSoundEffects
	{
		get
		{
			if(Miss && Effects.Length > 2
			   && Effects[2].ImpactSoundEffects != null
                && Effects[2].ImpactSoundEffects.Count > 0)
            {
				return Effects[2].ImpactSoundEffects;
			}

            if(Perked && !Miss)
            {
				return Effects[1].ImpactSoundEffects;
			}
			
			return Effects[0].ImpactSoundEffects;
		}
	}

	/// <summary>
	/// Keeps the auto-destroy component disabled at start and rolls the speed variation; for
	/// example, SpeedVariationPercent 0.2 with a random value of 0.75 gives VariedSpeed 1.1.
	/// </summary>
	void Awake()
	{
		Active = false;
		HasHit = false;
		
		Destroyer = GetComponent<ParticleSystemAutoDestroy>();
		
		if(Destroyer)
			Destroyer.enabled = false;

		Animator = GetComponentInChildren<Animator>();

		VariedSpeed = 1.0f * (1.0f + Mathf.Lerp(-SpeedVariationPercent, SpeedVariationPercent, UnityEngine.Random.value));
	}

	/// <summary>
	/// With AutoCharge set, the object equips itself only when it has no WeaponAttacher.
	/// </summary>
	void Start()
	{
		if(AutoCharge)
		{
			WeaponAttacher Attacher = GetComponent<WeaponAttacher>();
			
			if(Attacher == null)
			{
				Equip();
			}
		}
	}
	
	/// <summary>
	/// Does nothing if an effect is already attached, so callers clear AttachedParticleEffect first
	/// to replace it. The new instance is parented at this object's origin with identity rotation
	/// and unit scale, and its lights are registered with the game when a Game instance exists.
	/// </summary>
	void CreateAndAttachParticles(GameObject prefab)
	{
		if(AttachedParticleEffect)
			return;
		
		if(prefab)
		{
			GameObject Attached = Instantiate(prefab);

			if(Game.Instance)
				Game.Instance.RegisterLights(Attached);

			Attached.transform.parent = transform;
			Attached.transform.localPosition = Vector3.zero;
			Attached.transform.localRotation = Quaternion.identity;
			Attached.transform.localScale = Vector3.one; 

			if(Animator)
            {
				Animator.speed = VariedSpeed;
			}
			
			AttachedParticleEffect = Attached;
		}
	}
	
	/// <summary>
	/// Public entry that stops the current effect with no replacement prefab.
	/// </summary>
	public void ShutdownParticles()
	{
		if(AttachedParticleEffect)
		{
			ShutdownParticles(AttachedParticleEffect, null);
		}
	}
	
	/// <summary>
	/// Stops every particle system under root and removes its skinned mesh renderers. Root is
	/// destroyed at once only when it has no particle systems; otherwise it is left in place with
	/// the particles it has already emitted.
	/// </summary>
	void ShutdownParticles(GameObject root, GameObject replacement_prefab)
	{
		ParticleSystem[] Systems = root.GetComponentsInChildren<ParticleSystem>();
		
		foreach(ParticleSystem S in Systems)
		{
			S.Stop();
		}

		SkinnedMeshRenderer[] skins = root.GetComponentsInChildren<SkinnedMeshRenderer>();
		foreach(SkinnedMeshRenderer skin in skins)
		{
			Destroy(skin);
		}

		if(Systems.Length == 0)
		{
			Destroy(root);
		}
		
		// Old lights are destroyed only when both the old effect and the replacement prefab,
		// counting its inactive children, contain lights.
		if(replacement_prefab)
		{
			Light[] old_lights = root.GetComponentsInChildren<Light>();
			Light[] new_lights = replacement_prefab.GetComponentsInChildren<Light>(true);

			if(old_lights.Length > 0 && new_lights.Length > 0)
			{
				//no point in playing w/ alphas of both lights, destroy old_light
				foreach(Light l in old_lights)
					Destroy(l);
			}

		}
	}
	
	/// <summary>
	/// Plays the idle state and attaches the charging effect chosen by Miss and Perked. The
	/// charging sounds are read directly from slots 1 and 0 rather than through the properties, so
	/// the miss slot never supplies charging sounds here.
	/// </summary>
	public void Equip()
	{
		if(Animator)
		{
			Animator.Play("Idle");
		}

		CreateAndAttachParticles(ChargingEffectPrefab);

        if(Perked)
        {
            foreach(AudioClip clip in Effects[1].ChargingSoundEffects)
            {
                Performer.PlaySound(clip, transform.position);
            }
        }

        if(!Perked || PlayBothChargeSounds)
        {
            foreach(AudioClip clip in Effects[0].ChargingSoundEffects)
            {
               Performer.PlaySound(clip, transform.position);
		    }
        }
    }

    /// <summary>
    /// Callback stored by Launch and invoked once from HitTarget, after the impact effects and
    /// sounds.
    /// </summary>
    private Action onImpact;

    /// <summary>
    /// Target must be set. With no Game instance, TargetPerformers is rebuilt from Target's
    /// Performer; otherwise it must already be filled, because a miss and the averaging and
    /// blocking options read it. The object is unparented so it flies in world space.
    /// </summary>
    [Inspect]
	public void Launch(bool miss, Action on_impact)
	{
		Miss = miss;
        onImpact = on_impact;

        Active = true;
		ReadyToLaunch = true;

		if(!Game.Instance)
		{
			Performer p = Target.GetComponent<Performer>();
			TargetPerformers = new List<Performer>(){p};
		}

		transform.parent = null;
		transform.SetAsLastSibling();
		
		CurrentTime = 0.0f;
		
		StartPos = transform.position;
		// EndPos starts at Target; with TargetAveragePos it becomes the mean of all target
		// performer positions, so targets at x 0 and x 4 give x 2.
		EndPos = Target.transform.position;
		
		if(TargetAveragePos && TargetPerformers.Count > 0)
		{
			EndPos = Vector3.zero;
			
			foreach(Performer p in TargetPerformers)
			{
				EndPos += p.transform.position;
			}
			
			EndPos /= (float)TargetPerformers.Count;
		}
		
		// LockToGround flattens both ends to y 0, so the straight part of the path stays on the
		// ground plane.
		if(LockToGround)
		{
			StartPos.y = 0;
			EndPos.y = 0;
		}

		PlantedAngle = Mathf.Lerp(10.0f*Mathf.Deg2Rad, 40.0f*Mathf.Deg2Rad, UnityEngine.Random.value) * 1.0f;
		
		// A miss lands 2.5 units ahead of the first target, varied by up to 0.5 forward or back
		// and up to 1 sideways, at PlantDepth below ground.
		if(Miss)
		{
			float forward_offset = 2.5f;
			float str = 1.00f;
			
			EndPos += TargetPerformers[0].transform.forward * (forward_offset + Mathf.Lerp(-str, str, UnityEngine.Random.value)*0.5f);
			EndPos += TargetPerformers[0].transform.right * Mathf.Lerp(-str, str, UnityEngine.Random.value);
			
			EndPos.y = -PlantDepth;
		}

		// A shielded first target moves the end 1.5 units along its forward axis, scaled by its z
		// scale, so the projectile stops at the shield.
		if(CanBeBlocked)
		{
			if(TargetPerformers.Count > 0)
			{
				float forward_offset = 1.5f;
				
				if(TargetPerformers[0].HasShieldEffect)
				{
					EndPos += TargetPerformers[0].transform.forward * forward_offset * TargetPerformers[0].transform.localScale.z;
					Blocked = true;
				}
			}
		}
		
		// Flight time uses the distance to Target itself, not to the adjusted EndPos, divided by
		// Speed plus VariedSpeed; 10 units at Speed 4 and VariedSpeed 1 takes 2 seconds.
		DistanceToTarget = Vector3.Distance(transform.position, Target.transform.position);
		
		TotalTime = DistanceToTarget / (VariedSpeed + Speed);
		
		if(Animator)
		{
			Animator.SetTrigger("Launch");
			Animator.speed = VariedSpeed;
		}
		
		// The script steers rotation only when no animator sits on this same transform; otherwise
		// BaseRotation is left as it was.
		if(Animator == null || Animator.transform != transform){
			transform.LookAt(EndPos);
			Quaternion lookatDir = transform.rotation;
			transform.rotation = lookatDir;
			
			// User pieces together Rotation offsets per projectile
			transform.rotation *= RotationOffset;
			BaseRotation = transform.rotation;
		}
		
		WeaponAttacher weap = GetComponent<WeaponAttacher>();
		if(weap){
			weap.CreateWeaponTrail();
		}
		// Places the object on its path at once, so the weapon trail update that follows sees the
		// first position.
		UpdatePos();
		if(weap){
			weap.UpdateWeaponProjectileTrail();
		}
	}

	/// <summary>
	/// The first frame after Launch plays the travel sounds. When the travel prefab differs from
	/// the charging one, that frame also retires the charging effect and attaches the travel
	/// effect. Every active frame then advances the flight.
	/// </summary>
	void LateUpdate()
	{
		if(Active)
		{
			if(ReadyToLaunch)
			{
				foreach(AudioClip clip in TravelSoundEffects)
				{
					Performer.PlaySound(clip, transform.position);
				}

				if(TravelEffectPrefab != ChargingEffectPrefab)
				{
					//replace the geotmetry, but leave the old geometry around to finish emitting existing particles
					if(AttachedParticleEffect)
					{
						ShutdownParticles(AttachedParticleEffect, TravelEffectPrefab);

						// Must be cleared before CreateAndAttachParticles, which ignores calls
						// while an effect is attached.
						AttachedParticleEffect = null;
					}
					if(TravelEffectPrefab)
						CreateAndAttachParticles(TravelEffectPrefab);

                    if(AttachedParticleEffect)
                    {
                        //special case for lightning prefab, which need extra stuff set
                        LineDrawerBase lineDrawer = AttachedParticleEffect.GetComponentInChildren<LineDrawerBase>();

                        if(lineDrawer)
                        {
                            lineDrawer.startPos = StartPos;

                            bool shielded = false;

                            if(CanBeBlocked && TargetPerformers.Count > 0
                               && TargetPerformers[0].HasShieldEffect)
                            {
                                shielded = true;
                            }

                            // The line end follows the target's transform only on an unshielded
                            // hit; misses and blocks use targetPos alone.
                            if(!Miss && !shielded)
                            {
                                lineDrawer.destination = Target.transform;
                            }

                            lineDrawer.targetPos = EndPos;

                            LightningHack = true;
                        }
                    }
				}
				
				ReadyToLaunch = false;
			}

			UpdatePos();
		}
		PreviousPos = transform.position;
	}

	/// <summary>
	/// Adds the frame time, then places the object at Perc of the way from StartPos to EndPos plus
	/// a sine height. Vector3.Lerp clamps Perc, so the last frame stops at EndPos.
	/// </summary>
	void UpdatePos()
	{
		CurrentTime += Time.deltaTime;

		float Perc = CurrentTime / TotalTime;

		//Make sure we don't reverse direction and get to the end
		// by making sure we loop at the right time
		float TempPerc = Perc;
		// With ArcRepeat 2 and Perc 0.6, TempPerc becomes 1.2 and then its fraction, 0.2, so the
		// height restarts for a second hump.
		if(ArcRepeat > 1)
		{
			TempPerc *= ArcRepeat;
			TempPerc = TempPerc - ((int)(Mathf.Floor(TempPerc)));
		}
		float height = RiseAmount * Mathf.Sin(TempPerc*Mathf.PI);

		if(Animator == null || Animator.transform != transform){
			// The pitch follows the slope of the arc: the cosine is 1 at the start, 0 at the peak
			// and -1 at the end; EulerAngles takes radians.
			float RotAmount = Mathf.Cos(TempPerc * Mathf.PI) * RiseAmount * RotateAmount;
			transform.rotation = BaseRotation * Quaternion.EulerAngles(-RotAmount, 0.0f, 0.0f);
		}

		if(!LightningHack)
			transform.position = Vector3.Lerp(StartPos, EndPos, Perc) + Vector3.up*height;
		
		if(CurrentTime >= TotalTime)
		{	
			HitTarget();
		}
	}

	/// <summary>
	/// Runs once per launch, because Active is cleared at the end. It hands the attached effect off
	/// to wind down, spawns impact effects, plays sounds, calls the callback, makes the owner react
	/// and then decides what happens to this object.
	/// </summary>
	void HitTarget()
	{
		if(Active)
		{
			if(Game.Instance)
				Game.Instance.GameManager.LookAtTarget = null;
			
			HasHit = true;
			
			WeaponAttacher weapon = GetComponent<WeaponAttacher>();
			
			if(AttachedParticleEffect)
			{	
				//LightningHack is for keeping the ps particles attached,
				// but the lightning must be destroyed or it will sit on the weapon tip
				if(LightningHack)
				{
					if(weapon)
					{
						Destroy(AttachedParticleEffect.gameObject);
					}
					else
					{
						Destroy(gameObject);
					}
				}
				else
				{
					ParticleSystemAutoDestroy Destroyer = AttachedParticleEffect.GetComponent<ParticleSystemAutoDestroy>();
					
					if(Destroyer)
					{
						Destroyer.FadeOutLights(15.0f);
					}
					
					//Withdraw the weapon attacher
					AttachedParticleEffect.transform.parent = null;
					
					AttachedParticleEffect.transform.SetAsLastSibling();
					
					ShutdownParticles(AttachedParticleEffect, ImpactEffectPrefab); //charge prefab could be the normal prefab, which would be inccorrect to pass if miss/perk
				}
				
				AttachedParticleEffect = null;
			}
			
			// One impact effect is spawned per target performer. A miss places it at EndPos. A hit
			// places it at the performer's attachment point when there is one and
			// AttachImpactEffectTo is valid, and at the projectile's position otherwise.
			if(ImpactEffectPrefab)
			{
				foreach(Performer performer in TargetPerformers)
				{
					Combatant combatant = TargetPerformers[0].Combatant;//could be attacker in multi-target environment	
	
					if(Miss)
					{
						GameObject attached = Instantiate(ImpactEffectPrefab);
						attached.transform.position = EndPos;
						attached.transform.rotation = Quaternion.identity;
					}
					else
					{
						GameObject prefab = ImpactEffectPrefab;

						// A block swaps in the generic blocked prefab when Globals has one and
						// uses the ProjectileTarget attachment, pushed 1.5 units forward as the
						// end point was in Launch.
						bool blocked = performer.HasShieldEffect && CanBeBlocked;
						float forward_offset = 1.5f;
						
						if(blocked)
						{
							if(Singleton<Globals>.Instance.genericBlockedEffectPrefab)
							{
								prefab = Singleton<Globals>.Instance.genericBlockedEffectPrefab;
							}
						}

						Transform t = performer.GetAttachment(AttachImpactEffectTo);

						if(blocked)
						{
							t = performer.GetAttachment(AttachmentPoint.ProjectileTarget);
						}

						if(t && AttachImpactEffectTo != AttachmentPoint.Invalid)
						{
							GameObject attached = Instantiate(prefab);
							attached.transform.position = t.position;

							if(blocked)
							{
								attached.transform.position += performer.transform.forward * forward_offset * performer.transform.localScale.z;
							}
						}
						else
						{
							GameObject attached = Instantiate(prefab);
							attached.transform.position = transform.position;
							attached.transform.rotation = Quaternion.identity;

							if(blocked)
							{
								attached.transform.position = EndPos;
							}
						}
					}
				}
			}
			
			PlayImpactSound();

            if(onImpact != null) 
            {
                onImpact();
            }

			if(Owner)
			{
				// The owner skips its hit reaction only for a missed flurry projectile.
				if(!Flurry || !Miss)
				{
					Owner.DoEvent("HitReact");
				}

                Owner.DoShutdownParticles("WeaponParticles");
			}
			
			if(weapon)
			{
				//we definitely need this function and the Launch extra weapon init 
				// because they must be specific for weapon usage
				
				//If we have a weapon, and its a melee weapon, 
				// force the trail to be at this location to make sure they match
				if(weapon.MeleeWeaponTrail)
				{
					if(!Miss)
						weapon.MeleeWeaponTrail.HackAddPoint(transform.position);
				}

				// Planted misses turn by up to 30 degrees either way about the vertical axis and
				// tilt by PlantedAngle.
				float range = 30.0f;

				if(weapon.Owner)
				{
					// An owned weapon that misses with a PlantDepth stays planted and sheathes one
					// second later through DelayedSheathe; other owned weapons sheathe at once.
					if(Miss && PlantDepth > 0)
					{
						weapon.DetatchWeaponTrail();
						
						if(Animator)
						{
							Animator.Play("Idle");
						}
						transform.rotation = BaseRotation * Quaternion.EulerAngles(PlantedAngle, Mathf.Lerp(-range*Mathf.Deg2Rad, range*Mathf.Deg2Rad, UnityEngine.Random.value), 0.0f);
						
						Invoke("DelayedSheathe", 1.0f);
					}
					else
					{
						weapon.Sheathe();

						//clay shot, just hide it
						if(weapon.WeaponType == WeaponClass.ThrowLight)
						{
							weapon.HideWeapon(true);
							
							if(Animator)
							{
								Animator.Play("Idle");
							}
						}
					}
				}
				else //the projectile has no owner, so probably an enemy projectile against player
				{
					// Without an owner the weapon is destroyed, one second later if it planted.
					weapon.DetatchWeaponTrail();
					
					if(Animator)
					{
						Animator.Play("Idle");
					}
					
					if(Miss && PlantDepth > 0){
						transform.rotation = BaseRotation * Quaternion.EulerAngles(PlantedAngle, Mathf.Lerp(-range*Mathf.Deg2Rad, range*Mathf.Deg2Rad, UnityEngine.Random.value), 0.0f);
						Destroy(gameObject, 1.0f);
					}
					else
					{
						Destroy(gameObject);
					}
				}
			}
			else if(Game.Instance)
			{
				//It's a projectile from the enemy
				Destroy(gameObject);
			}
			else
			{
				// With neither a weapon nor a Game instance, the object returns to StartPos
				// instead of being destroyed.
				transform.position = StartPos;
			}
			
			Active = false;
		}
	}

	/// <summary>
	/// The hit counts as blocked only when CanBeBlocked is set and every target performer is
	/// shielded, so a single unshielded target gives the normal sounds. A block plays only the
	/// generic blocked sound, provided Globals has one. Flurry misses pass a volume of 0.2, and all
	/// others pass 0.
	/// </summary>
	void PlayImpactSound()
	{
        float volume = 0.0f;
        if(Flurry && Miss)
        {
	        volume = 0.20f;
        }
		
		//We're hitting a shielded enemy
		bool Blocked = CanBeBlocked;

        foreach(Performer p in TargetPerformers)
        {
            if(!p.HasShieldEffect)
            {
                Blocked = false;
            }
        }
		
		if(!Blocked || Singleton<Globals>.Instance.genericBlockedSound == null)
		{	
			// In this branch a miss plays only the normal slot 0 clips.
			if(PlayBothImpactSounds && Perked)
			{
				List<AudioClip> clips = ImpactSoundEffects;

				foreach(AudioClip clip in Effects[0].ImpactSoundEffects)
				{
					Performer.PlaySound(clip, transform.position, volume);
				}
				
				if(!Miss)
				{	
					foreach(AudioClip clip in Effects[1].ImpactSoundEffects)
					{
                        Performer.PlaySound(clip, transform.position, volume);
                    }
				}
			}
			else
			{
				List<AudioClip> clips = ImpactSoundEffects;

				foreach(AudioClip clip in clips)
				{
                    Performer.PlaySound(clip, transform.position, volume);
				}
			}
		}
		else
		{
			Performer.PlaySound(Singleton<Globals>.Instance.genericBlockedSound, transform.position, volume);
		}
	}
	
	/// <summary>
	/// Invoked one second after a planted miss, and reads the WeaponAttacher again at that point.
	/// </summary>
	void DelayedSheathe()
	{
		WeaponAttacher weapon = GetComponent<WeaponAttacher>();
		weapon.Sheathe();

		if(weapon.WeaponType == WeaponClass.ThrowLight)
		{
			weapon.HideWeapon(true);
		}
	}
}
