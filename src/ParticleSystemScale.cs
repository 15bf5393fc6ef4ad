/*
 * Scales and rotates every child particle system to match a list of influencer transforms. Awake
 * snapshots each system's original size, speed, gravity, renderer scales and rotation. LateUpdate,
 * and each AddInfluencer call, multiplies together the local scales of the active influencers and
 * sums their z rotations. Each snapshot is re-applied from its original values only when that
 * total changes, so changes never compound.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteInEditMode]
public class ParticleSystemScale : MonoBehaviour
{
	public bool TwoDee {
		get; set;
	}

	// This class just holds a little data from the particle systems so that we can always apply the original scale
	private class ParticleScaleData {
		private float startSize;
		private float startSpeed;
		private float gravityModifier;
		private float lengthScale;
		private float velocityScale;
		private float maxParticleSize;
		private float startRotation;
		
		private ParticleSystem PS;
		private ParticleSystemRenderer PSR;

		private ParticleSystem.Particle[] Particles;
		
		public ParticleScaleData(ParticleSystem ps) {
			PS = ps;
			PSR = ps.GetComponent<ParticleSystemRenderer>();

			// A live-particle buffer is allocated only when a ParticleSystemScaleContinuous
			// component is present, which makes Apply also resize particles that already exist.
			if (ps.GetComponent<ParticleSystemScaleContinuous>() != null) {
				if (Particles == null || Particles.Length < PS.maxParticles) {
					Particles = new ParticleSystem.Particle[PS.maxParticles];
				}
			}
			
			if (PSR) {
				lengthScale = PSR.lengthScale;
				velocityScale = PSR.velocityScale;
				maxParticleSize = PSR.maxParticleSize;
			}
			startSize = ps.startSize;
			startSpeed = ps.startSpeed;
			gravityModifier = ps.gravityModifier;
			startRotation = ps.startRotation;
		}
		
		/// <summary>
		/// Always works from the stored originals, so a scale factor of 1 restores them exactly.
		/// </summary>
		public void Apply(float scale_factor) {
			PS.startSize = startSize * scale_factor;
			PS.startSpeed = startSpeed * scale_factor;
			PS.gravityModifier = gravityModifier * scale_factor;
			if (PSR) {
				PSR.lengthScale = lengthScale * scale_factor;
				PSR.velocityScale = velocityScale * scale_factor;
				PSR.maxParticleSize = maxParticleSize * scale_factor;
			}
			if (Particles != null && Particles.Length > 0) {
				int alive_particles = PS.GetParticles(Particles);
				for (int i = 0; i < alive_particles; ++i) {
					Particles[i].startSize = startSize * scale_factor;
				}
				PS.SetParticles(Particles, alive_particles);
			}
		}
		
		/// <summary>
		/// Takes the angle in degrees and adds it to the original start rotation after converting
		/// it to radians.
		/// </summary>
		public void ApplyRotation(float angle) {
			PS.startRotation = startRotation + angle * Mathf.Deg2Rad;
		}
	}
	
	private List<ParticleScaleData> Data;
	private Vector3 PreviousScale;
	private float PreviousAngle;
	private List<Transform> ScaleInfluencers;
	
	void  Awake() {
		Data = new List<ParticleScaleData>();
		ParticleSystem[] ps = GetComponentsInChildren<ParticleSystem>();
		foreach (ParticleSystem p in ps) {
			ParticleScaleData g = new ParticleScaleData(p);
			Data.Add( g );
		}
		
		ScaleInfluencers = new List<Transform>();
		// Starting from Vector3.one means nothing is applied until an influencer changes the total
		// scale.
		PreviousScale = Vector3.one;
		PreviousAngle = 0.0f;
	}
	
	public void  AddInfluencer(Transform t) {
		ScaleInfluencers.Add(t);
		// Applies the new influence at once instead of waiting for the next LateUpdate.
		UpdateParticleScales();
	}

		void  LateUpdate() {
		UpdateParticleScales();
	}
	
	void  UpdateParticleScales() {
		float total_angle = 0.0f;
		Vector3 total_scale = Vector3.one;
		foreach (Transform t in ScaleInfluencers) {
			// Destroyed or inactive influencers are ignored.
			if (t && t.gameObject.activeSelf) {
				total_scale = Vector3.Scale(total_scale, t.localScale);
				total_angle -= t.localRotation.eulerAngles.z;
			}
		}
		
		// Unity's Vector3 inequality is approximate, so very small scale changes are not
		// reapplied.
		if (total_scale != PreviousScale) {
			PreviousScale = total_scale;
			if ( Data != null ) {
				foreach (ParticleScaleData g in Data) {
					float scale_factor = 1.0f;

					// Example: a total scale of (2, 4, 1) gives 3 in 2D mode and 7/3 ≈ 2.33 in 3D
					// mode.
					if (TwoDee) {
						scale_factor = (total_scale.x + total_scale.y)/2.0f;
					}
					else {
						scale_factor = (total_scale.x + total_scale.y + total_scale.z)/3.0f;
					}
					g.Apply(scale_factor);
				}
			}
		}
		
		
		if (total_angle != PreviousAngle) {
			PreviousAngle = total_angle;
			if ( Data != null ) {
				foreach (ParticleScaleData g in Data) {
					g.ApplyRotation(total_angle);
				}
			}
		}
	}
}
