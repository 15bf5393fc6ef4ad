/*
 * Runs a looping flurry combat action that fires one shot per flurry charge on each
 * "PerformAction" animation event. On entering PerformingAction it collects the FlurryCharge
 * components from the card sequencer's spawned effects, keeping a progress counter for each.
 * LoopState moves from Into to Looping when the animator enters the Combat.LoopedAction state, and
 * to OutOf once a charge has used all its shots, which fires the out-of-loop trigger. Init must
 * run first, since it creates the parallel charge and progress lists that the later calls index
 * together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Hashtable = System.Collections.Hashtable;
using AdvancedInspector;
[AdvancedInspector(InspectDefaultItems = true)]
public class HeroLoopedAction : HeroAction {
	public HeroLoopedAction()
		: base() {
	}
	
	
	/// <summary>
	/// Curr counts the shots fired so far for one charge; Num is the total, taken from the charge
	/// counter's end value.
	/// </summary>
	private class ChargeProgress {
		public ChargeProgress(int num) { Num = num; }
		public int Curr;
		public int Num;
	}
	
	[NonSerialized]
	private int LoopedActionStateID = Animator.StringToHash("Combat.LoopedAction");
	[NonSerialized]
	private LoopedActionState LoopState;
	[NonSerialized]
	private List<FlurryCharge> flurryCharges;
	[NonSerialized]
	private List<ChargeProgress> flurryChargeProgresses;
	
	/// <summary>
	/// Clears the charge lists and restarts the loop at Into for each new use of the action.
	/// </summary>
	public override void Init(Performer performer, List<Performer> targets) {
		base.Init(performer, targets);
		flurryCharges = new List<FlurryCharge>();
		flurryChargeProgresses = new List<ChargeProgress>();
		LoopState = LoopedActionState.Into;
	}
	
	protected override void OnStateChanged(State old_state, State new_state) {
		base.OnStateChanged(old_state, new_state);
		
		switch (new_state) {
			case State.Charging: {
				break;
			}
			case State.PerformingAction: {
				//Find FlurryCharge effect instances and count everything up
				List<GameObject> spawned_effects = Card.Sequencer.GetSpawnedEffects();
				for (int e = 0; e < spawned_effects.Count; ++e) {
					if (spawned_effects[e] != null) {
						FlurryCharge flurry_charge = spawned_effects[e].GetComponent<FlurryCharge>();
						if (flurry_charge) {
							flurryCharges.Add(flurry_charge);
							// Stored at the same index as its charge. For example, an EndValue of
							// 3.0 gives Num 3, so this charge gets three shots.
							flurryChargeProgresses.Add(new ChargeProgress((int)flurry_charge.ChargeCounter.EndValue));
						}
					}
				}
				
				List<Performer> flurry_targets = GetFlurryTargets();
				// Only logged; ActionEvent fires projectiles only while the two counts match,
				// pairing charge c with target c.
				if (flurryCharges.Count != flurry_targets.Count) {
					APPDebug.LogError(string.Format("{0} flurry charges but {1} targets", flurryCharges.Count, flurry_targets.Count));
				}
				Performer.DoEvent("LoopInto");
				break;
			}
			case State.CleaningUp: {
				break;
			}
		}
	}
	
	/// <summary>
	/// Keeps TargetList order, skipping null and dead targets, and same-faction targets for attack
	/// cards, so that index i lines up with charge i.
	/// </summary>
	private List<Performer> GetFlurryTargets() {
		List<Performer> flurry_targets = new List<Performer>();
		for (int i = 0; i < TargetList.Count; ++i) {
			if (Performer != null) {
				if (TargetList[i] == null || TargetList[i].Combatant == null) {
					continue;
				}
				else if (Card.CardType == Card.ECardType.Attack && TargetList[i].Combatant.Faction == Performer.Combatant.Faction) {
					continue;
				}
				
				HealthComponent health_component = TargetList[i].Combatant.GetComponent<HealthComponent>();
				if (health_component != null && !health_component.IsAlive()) {
					continue;
				}
				
				flurry_targets.Add(TargetList[i]);
			}
		}
		return flurry_targets;
	}
	
	public override void Update() {
		base.Update();
		switch (LoopState) {
			case LoopedActionState.Into: {
				break;
			}
			case LoopedActionState.Looping: {
				break;
			}
			case LoopedActionState.WaitForParticleShutdown: {
				// shutdown is always true, so this state passes straight to OutOf.
				bool shutdown = true;
				
				if (shutdown) {
					LoopState = LoopedActionState.OutOf;
					Performer.SetTrigger("LoopedActionOutOf");
				}
				break;
			}
			case LoopedActionState.OutOf: {
				break;
			}
		}
	}
	
	public override bool IsReadyToHitReact() {
		// Hit reactions wait until the animator has entered the loop state.
		if (LoopState != LoopedActionState.Into) {
			return true;
		}
		return false;
	}
	
	public override bool IsReadyToFinishPerformingAction() {
		if (LoopState == LoopedActionState.OutOf) {
			return base.IsReadyToFinishPerformingAction();
		}
		return false;
	}
	
	public override void OnAnimationStateChanged(int prev_state, int new_state) {
		base.OnAnimationStateChanged(prev_state, new_state);
		
		// Reacts only to the transition into the loop state, not to staying in it.
		if (new_state == LoopedActionStateID && prev_state != LoopedActionStateID) {
			LoopState = LoopedActionState.Looping;
		}
	}
	
	public override bool ActionEvent(string name) {
		bool handled = false;
		if (name == "PerformAction") {
			//Send the message to start damaging things
			if (Props.ContainsKey(ImpactTargetProp)) {
				Performer.DoEnableProp(ImpactTargetProp);
			}
			
			// In OutOf the event does nothing and returns false.
			if (LoopState == LoopedActionState.Looping || LoopState == LoopedActionState.Into) {
				bool finished = false;
				for (int c = 0; c < flurryCharges.Count; ++c) {
					FlurryCharge flurry_charge = flurryCharges[c];
					ChargeProgress progress = flurryChargeProgresses[c];
					if (progress.Curr < progress.Num && Performer) {
						bool first = !flurry_charge.IsHit(progress.Curr);
						progress.Curr++;
						// Clones while this charge has shots left or later charges exist. With two
						// charges of Num 2, the first three shots are clones and only charge 1's
						// second shot launches the original.
						bool clone = progress.Curr < progress.Num || c < (flurryCharges.Count - 1);
						WeaponAttacher wa = Performer.ActiveWeapon;
						// Falls back to the WeaponAttacher on a lone Projectile prop when the
						// active weapon has no ParticleProjectile.
						if (wa == null || wa.GetComponent<ParticleProjectile>() == null) {
							if (Props.ContainsKey("Projectile")) {
								List<GameObject> props = Props["Projectile"].PropInstances;
								if (props.Count == 1 && props[0].GetComponent<WeaponAttacher>() != null) {
									wa = props[0].GetComponent<WeaponAttacher>();
								}
							}
						}
						if (wa && !ForceMelee) {
							ParticleProjectile particle_projectile = wa.GetComponent<ParticleProjectile>();
							if (particle_projectile) {
								List<Performer> flurry_targets = GetFlurryTargets();
								if (flurry_targets.Count == flurryCharges.Count) {
									// Passed to LaunchProjectile so that the charge's OnFlurry
									// runs through this callback.
									Action finish_action = () => {
										if (flurry_charge != null) {
											flurry_charge.OnFlurry();
										}
									};
									if (clone) {
										ParticleProjectile cloned_projectile = CloneProjectile(particle_projectile, true);
										if (cloned_projectile) {
											LaunchProjectile(cloned_projectile, flurry_targets[c], false, first, finish_action);
											cloned_projectile.Flurry = true;
										}
									}
									else {
										LaunchProjectile(particle_projectile, flurry_targets[c], false, first, finish_action);
										particle_projectile.Flurry = true;
									}
								}
							}
							else {
								// Without a particle projectile the hit is applied at once: a
								// HitReact event for attack cards, then OnFlurry.
								if (Card.CardType == Card.ECardType.Attack) {
									Performer.DoEvent("HitReact");
								}
								if (flurry_charge != null) {
									flurry_charge.OnFlurry();
								}
							}
						}
					}
					// A single exhausted charge is enough to end the loop for every charge.
					if (progress.Curr >= progress.Num) {
						finished = true;
					}
				}
				if (finished) {
					Performer.DoEvent("LoopFinished");
					LoopState = LoopedActionState.OutOf;
					Performer.SetTrigger("LoopedActionOutOf");
				}
				handled = true;
			}
		}
		else {
			handled = base.ActionEvent(name);
		}
			
		if (handled) {
			// After the base handles CleanUpShield, the shield effect is shut down if the
			// performer has no physical shield.
			if (name == "CleanUpShield" && !Performer.HasPhysicalShield()) {
				Performer.Combatant.ShutdownShieldEffect();
			}
		}
		return handled;
	}
	
	/// <summary>
	/// Into until the loop animation starts, then Looping, then OutOf when the shots are used up.
	/// </summary>
	enum LoopedActionState {
		Into,
		Looping,
		WaitForParticleShutdown,
		OutOf,
	}
}
