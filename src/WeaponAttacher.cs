/*
 * Attaches a weapon to its owner's bones and manages its state. Hold, Sheathe and Load reparent it
 * onto the named hold, sheathe or loaded bone through AttachWithOffset. Most actions are repeated
 * on an optional SecondaryWeapon. A melee trail is created and detached automatically: each
 * LateUpdate works out a target activation from the projectile, the owner or a default, and
 * compares it with a threshold. The Inspect-marked methods can also be triggered from the
 * inspector.
 */
using UnityEngine;
using AdvancedInspector;

[AdvancedInspector( InspectDefaultItems = true )]
public class WeaponAttacher : MonoBehaviour {
	public bool Sheathed;
	public WeaponClass WeaponType;
	// used in Advanced Inspector:
	[Inspect("IsShield")]
	public bool OffensiveShield;
	public string SheatheBoneName;
	public GameObject SheatheAttachmentOffset;
	public bool HideWhenSheathed;
	public string HoldBoneName;
	public GameObject HoldAttachmentOffset;
	public string LoadedBoneName;
	public GameObject LoadedAttachmentOffset;
	public Vector3 ScaleModifier = Vector3.one;
	public Transform Tip;
	public Transform ParticleAttachPoint;
	public Performer Owner;

	[HideInInspector]
	public MeleeWeaponTrail MeleeWeaponTrail;
	public MeleeWeaponTrail WeaponTrailPrefab;
	public Transform TrailBase;
	public Transform TrailTip;

	public GameObject ImpactParticlePrefab;
	public Transform ImpactPoint;

	public GameObject ExplodeEffect;

	public AudioClip UnsheatheSound;
	public AudioClip UnsheatheSoundPerked;
	public bool PlayBothWhenPerked;

	private ParticleProjectile Projectile;
	public WeaponAttacher SecondaryWeapon;
	private float projectileTrailActivationSpeed;
	/// <summary>
	/// Set only by the primary weapon's SetOwner; it picks which activation the owner reports in
	/// LateUpdate.
	/// </summary>
	private bool Secondary;
	private Animator Animator;
	private bool CanHitReact = false;

	public bool destroyOnSheathe { get; set; }

	private bool IsShield() {
		return WeaponType == WeaponClass.Shield;
	}

	/// <summary>
	/// If the owner has no sheathe bone, HideWhenSheathed is forced on, so Sheathe hides the weapon
	/// instead of trying to attach it.
	/// </summary>
	public void SetOwner(Performer owner) {
		Owner = owner;
		if (SecondaryWeapon) {
			SecondaryWeapon.Owner = owner;
			SecondaryWeapon.Secondary = true;
		}
		if (!HideWhenSheathed) {
			if (Owner) {
				Transform bone = Owner.FindAttachment(SheatheBoneName);
				if (bone == null) {
					HideWhenSheathed = true;
				}
			}
		}
	}

	void Awake() {
		Projectile = GetComponent<ParticleProjectile>();
		projectileTrailActivationSpeed = 8.0f;

		Animator = GetComponent<Animator>();
		if (Animator != null) {
			// HitReact is enabled only when the animator has a trigger parameter with exactly that
			// name; DoHitReact checks this flag.
			AnimatorControllerParameter[] p = Animator.parameters;
			foreach(AnimatorControllerParameter ap in p) {
				if (ap.name == "HitReact" && ap.type		== AnimatorControllerParameterType.Trigger) {
					CanHitReact = true;
				}
			}
		}
	}

	/// <summary>
	/// The trail prefab is parented under the weapon. With an active projectile it starts at zero
	/// activation with one seed point. The secondary gets its own trail when it has none, even if
	/// this weapon lacks a prefab.
	/// </summary>
	public void CreateWeaponTrail() {
		if (WeaponTrailPrefab && TrailBase && TrailTip) {
			GameObject go = Instantiate(WeaponTrailPrefab.gameObject);
			MeleeWeaponTrail = go.GetComponent<MeleeWeaponTrail>();
			if (MeleeWeaponTrail) {
				MeleeWeaponTrail.transform.SetParent(this.transform);
				MeleeWeaponTrail._base = TrailBase;
				MeleeWeaponTrail._tip = TrailTip;
				if (Projectile && Projectile.IsActive()) {
					MeleeWeaponTrail.Activation = 0.0f;
					MeleeWeaponTrail.AddNewPoint();
				}
			}
		}
		if (SecondaryWeapon && SecondaryWeapon.MeleeWeaponTrail == null) {
			SecondaryWeapon.CreateWeaponTrail();
		}
	}

	public void UpdateWeaponProjectileTrail() {
		if (MeleeWeaponTrail && Projectile && Projectile.IsActive()) {
			MeleeWeaponTrail.Activation = Mathf.Lerp(MeleeWeaponTrail.Activation, 
				1.0f, Time.deltaTime * projectileTrailActivationSpeed);
			MeleeWeaponTrail.AddNewPoint();
		}
	}

	public void  DestroyOnSheathe() {
		destroyOnSheathe = true;
	}

	/// <summary>
	/// The trail is unparented and set to auto-destruct, so it stays in the world and fades on its
	/// own. Clearing the reference lets LateUpdate create a fresh trail later.
	/// </summary>
	public void  DetatchWeaponTrail() {
		if (MeleeWeaponTrail != null) {
			MeleeWeaponTrail.Emit = false;
			MeleeWeaponTrail.AutoDestruct = true;
			MeleeWeaponTrail.transform.parent = null;
			MeleeWeaponTrail = null;
		}
		if (SecondaryWeapon) {
			SecondaryWeapon.DetatchWeaponTrail();
		}
	}

	public void SetAnimationState(string str) {
		if (Animator) {
			Animator.Play(str);
		}
	}

	public void DoHitReact() {
		if (Animator) {
			if (CanHitReact) {
				Animator.SetTrigger("HitReact");
			}
		}
	}

	[Inspect]
	private void SetHoldOffset() {
		Transform handAttachment = Owner.FindAttachment(HoldBoneName);
		if (handAttachment && HoldAttachmentOffset) {
			HoldAttachmentOffset.transform.position = handAttachment.position;
			HoldAttachmentOffset.transform.rotation = handAttachment.rotation;
			HoldAttachmentOffset.transform.localScale = Vector3.one;
		}
	}

	[Inspect]
	public void Hold() {
		if (Animator && !Projectile) {
			Animator.Play("Idle");
		}
		Sheathed = false;
		if (Owner) {
			if (HideWhenSheathed) {
				// Passing false re-shows only this weapon's renderers, not the secondary's.
				ShowWeapon(false);
			}
			Transform handAttachment = Owner.FindAttachment(HoldBoneName);
			if (handAttachment) {
				AttachWithOffset (handAttachment, HoldAttachmentOffset);
			}
		
			// When the action is perked, both clips play if PlayBothWhenPerked is set. Otherwise
			// the perked clip replaces the normal one when it exists.
			if (PlayBothWhenPerked && Owner.IsCurrentActionPerked()) {
				Performer.PlaySound(UnsheatheSoundPerked, transform.position);
				Performer.PlaySound(UnsheatheSound, transform.position);
			}
			else {
				AudioClip playClip = UnsheatheSound;
				if (Owner.IsCurrentActionPerked() && UnsheatheSoundPerked) {
					playClip = UnsheatheSoundPerked;
				}
				if (playClip) {
					Performer.PlaySound(playClip, transform.position);
				}
			}
		}

		// Auto-charging projectiles are equipped even when there is no owner.
		if (Projectile && Projectile.AutoCharge) {
			Projectile.Equip();
		}
	}

	[Inspect]
	public void HoldSecondary() {
		if (SecondaryWeapon) {
			SecondaryWeapon.Hold();
		}
	}

	[Inspect]
	private void SetLoadedOffset() {
		Transform loadedAttachment = Owner.FindAttachment(LoadedBoneName);
		if (loadedAttachment && LoadedAttachmentOffset) {
			LoadedAttachmentOffset.transform.position = loadedAttachment.position;
			LoadedAttachmentOffset.transform.rotation = loadedAttachment.rotation;
			LoadedAttachmentOffset.transform.localScale = Vector3.one;
		}
	}

	[Inspect]
	public void Load() {
		// Loading does nothing at all, including for the secondary, when LoadedBoneName is empty.
		if (LoadedBoneName != string.Empty) {
			if (Owner) {
				Transform loadedAttachment = Owner.FindAttachment(LoadedBoneName);
				if (loadedAttachment) {
					// Passing true makes the offset shift include this weapon's ScaleModifier.
					AttachWithOffset (loadedAttachment, LoadedAttachmentOffset, true);
				}
			}
			if (SecondaryWeapon) {
				SecondaryWeapon.Load();
			}
		}
	}

	public void Explode() {
		if (ExplodeEffect) {
			Transform trans = (Tip != null) ? Tip : transform;
			if (trans) {
				GameObject fx = Instantiate(ExplodeEffect);	
				fx.transform.position = trans.position;
				fx.transform.rotation = trans.rotation;
			}
		}
	}

	[Inspect]
	public void Sheathe() {
		if (MeleeWeaponTrail) {
			DetatchWeaponTrail();
		}
		// The trail and projectile particles shut down before the destroy check, so both paths
		// stop effects.
		ParticleProjectile pp = GetComponent<ParticleProjectile>();
		if (pp) {
			pp.ShutdownParticles();
		}
		//could be called when destroyed
		if (destroyOnSheathe) {
			Destroy(this.gameObject);
			// Returning early leaves Sheathed unchanged on a weapon that is being destroyed.
			return;
		}
		
		
		Sheathed = true;
		if (Owner) {
			if (HideWhenSheathed) {
				Transform sheatheAttachment = Owner.FindAttachment(SheatheBoneName);
				if (sheatheAttachment) {
					transform.SetParent(sheatheAttachment, false);
					transform.localPosition = Vector3.zero;
					transform.localRotation = Quaternion.identity;
					// Hidden weapons are reset to the bone's origin and ignore
					// SheatheAttachmentOffset.
					transform.localScale = ScaleModifier;
				}
				else {
					// Without a sheathe bone the weapon sits under the owner's root, keeping its
					// current local pose.
					transform.SetParent(Owner.transform, false);
				}
				HideWeapon(false);
			}
			else {
				Transform sheatheAttachment =  Owner.FindAttachment(SheatheBoneName);
				if (sheatheAttachment) {
					AttachWithOffset (sheatheAttachment, SheatheAttachmentOffset);
				}
			}
		}
	}

	[Inspect]
	public void SheatheSecondary() {
		if (SecondaryWeapon) {
			SecondaryWeapon.Sheathe();
		}
	}

	public void HideWeapon(bool include_secondary = true) {
		// Passing true includes inactive children. ShowWeapon below only finds active ones, so
		// renderers under inactive children stay disabled after a show.
		Renderer[] rs = GetComponentsInChildren<Renderer>(true);
		foreach (Renderer r in rs) {
			r.enabled = false;
		}
		if (SecondaryWeapon && include_secondary) {
			SecondaryWeapon.HideWeapon(true);
		}
	}

	public void ShowWeapon(bool include_secondary = true) {
		Renderer[] rs = GetComponentsInChildren<Renderer>();
		foreach (Renderer r in rs) {
			r.enabled = true;
		}
		if (SecondaryWeapon && include_secondary) {
			SecondaryWeapon.ShowWeapon(true);
		}
	}

	/// <summary>
	/// The offset's local pose is undone against the bone: its rotation is inverted, and its
	/// position, divided by its scale and rotated, is subtracted. Example: an offset at (0, 0.5, 0)
	/// with scale 1 and no rotation leaves the weapon at (0, -0.5, 0) under the bone. With an
	/// offset scale of 2 the shift becomes (0, -0.25, 0).
	/// </summary>
	private void AttachWithOffset(Transform attachment, GameObject offset, bool account_for_scale = false) {
		transform.SetParent(attachment, false);
		transform.localPosition = Vector3.zero;
		transform.localRotation = Quaternion.identity;
		transform.localScale = ScaleModifier;
		if (offset) {
			Quaternion invOffsetRotation = Quaternion.Inverse(offset.transform.localRotation);
			transform.localRotation = transform.localRotation * invOffsetRotation;

			Vector3 invOffsetScale = new Vector3(1.0f / offset.transform.localScale.x
				, 1.0f / offset.transform.localScale.y
				, 1.0f / offset.transform.localScale.z);
			if (account_for_scale) {
				invOffsetScale = new Vector3(invOffsetScale.x * transform.localScale.x, invOffsetScale.y * transform.localScale.y,
				                             invOffsetScale.z * transform.localScale.z);
			}
			Vector3 moveDist = invOffsetRotation * Vector3.Scale(offset.transform.localPosition, invOffsetScale); 
			transform.localPosition -= moveDist;
		}
	}

	[Inspect]
	public void Impact() {
		if (ImpactParticlePrefab) {
			// Only the position is copied, so impacts spawn with the prefab's own rotation.
			Transform trans = (ImpactPoint == null) ? transform : ImpactPoint;
			GameObject go = Instantiate(ImpactParticlePrefab);
			go.transform.position = trans.position;
		}
	}
	
	public bool IsSheathed() {
		return Sheathed;
	}

	void Start() {
		// A weapon whose projectile is already active starts out held; any other starts sheathed.
		ParticleProjectile pp = GetComponent<ParticleProjectile>();
		if (pp && pp.IsActive()) {
			Sheathed = false;
		}
		else {
			Sheathed = true;
		}
	}

	/// <summary>
	/// Drives the trail from a target activation. With no Game instance it is 1. With an active
	/// projectile it lerps toward 1. For a held weapon it comes from the owner. Otherwise it is 0.
	/// </summary>
	void  LateUpdate() {
		float actTarget = 0.0f;
		if (Game.Instance) {
			if (Projectile && Projectile.IsActive()) {
				if (MeleeWeaponTrail) {
					actTarget = Mathf.Lerp(MeleeWeaponTrail.Activation, 
					                       1.0f, Time.deltaTime * projectileTrailActivationSpeed);
				}
				else {
					// With no trail yet, one step at 0.02 s gives Lerp(0, 1, 0.16) = 0.16, which
					// is above 0.05, so a trail is created below.
					actTarget = Mathf.Lerp(0.0f, 
					                       1.0f, Time.deltaTime * projectileTrailActivationSpeed);
				}
			}
			else if (Owner && IsSheathed() == false) {
				actTarget = Owner.GetWeaponTrailActivation(Secondary);
			}
		}
		else {
			actTarget = 1.0f;
		}

		// At or below 0.05 the trail is detached; above it, a missing trail is created. The same
		// frame can detach and then skip creation, so the two never fight.
		float activationDeathThreshold = 0.05f;
		if (MeleeWeaponTrail != null &&
		    actTarget <= activationDeathThreshold) {
			DetatchWeaponTrail();
		}
		if (MeleeWeaponTrail == null &&
		    actTarget > activationDeathThreshold) {
			CreateWeaponTrail();
		}

		if (MeleeWeaponTrail) {
			MeleeWeaponTrail.Activation = actTarget;
		}
	}
}
