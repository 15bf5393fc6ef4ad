/*
 * Keeps a particle effect alive while its particles, its lights or its lifetime countdown still
 * need it, and destroys the GameObject on the first LateUpdate where none do. Awake records each
 * light's intensity as a fade-in target and estimates a time to live from the particle timings.
 * ShutDown or Stop switches the effect into wind-down: particles stop, a shorter countdown starts,
 * and lights fade while live particles speed up.
 */
using UnityEngine;
using AdvancedInspector;

public class ParticleSystemAutoDestroy : MonoBehaviour {
	public bool DontActuallyDestroy {
		get; set;
	}
	
	private ParticleSystem[] Particles;
	private Light[] Lights;
	private float[] LightTargetIntensity;
	public float LightFadeInSpeed;
	public float LightFadeOutSpeed;
	public float ShutdownSpeedUp;
	private bool FadingOutLights;
	private bool FadingInLights;
	private float FadeSpeed;
	public bool ShutdownInstantly;
	private int AliveFrames;

	float PlayTime;
	float FadeOutTime;

	bool IsLooping;
	float TimeToLive;

	
	void Awake() {
		Particles = GetComponentsInChildren<ParticleSystem>();
		Lights = GetComponentsInChildren<Light>();
		FadingOutLights = false;
		
		// Each light's editor intensity becomes its fade-in target, and the light starts from
		// zero.
		if (LightFadeInSpeed > 0.0f) {
			LightTargetIntensity = new float[Lights.Length];
			for (int i = 0; i < Lights.Length; i++) {
				LightTargetIntensity[i] = Lights[i].intensity;
				Lights[i].intensity = 0.0f;
			}
			FadingInLights = true;
		}
		
		PlayTime = 0.0f;
		FadeOutTime = 0.0f;
		TimeToLive = 0.0f;
		IsLooping = false;
		for (int i = 0; i < Particles.Length; i++) {
			PlayTime = Mathf.Max(Particles[i].duration + Particles[i].startDelay, PlayTime );
			FadeOutTime = Mathf.Max(Particles[i].startLifetime, FadeOutTime );
			if (Particles[i].loop) {
				IsLooping = true;
			}
		}
		// Example: a duration of 2, a start delay of 0.5 and a start lifetime of 1.5 give 2.5 +
		// 1.5 + 0.2 = 4.2 seconds.
		TimeToLive = PlayTime + FadeOutTime + 0.2f; // 0.2 is a hack to make sure any residual particles are dead... because time estimates here are bad!
	}
	
	
	void LateUpdate() {
		// True means something still needs the object this frame; destruction happens only when it
		// ends up false.
		bool UseFrameDestroy = false;
		for (int i = 0; i < Particles.Length; i++) {
			if (Particles[i] != null && Particles[i].IsAlive(false/*For some stupid reason, if we let this check use attached colliders, things will sometimes fail to die!*/)) {
				if (FadingOutLights) {
					Particles[i].playbackSpeed += Time.deltaTime * ShutdownSpeedUp;
				}
				
				UseFrameDestroy = true;
			}
		}
		
		// For non-looping effects the countdown overrides the particle check above, so the object
		// can die while particles are still alive unless a light keeps it.
		if ( !IsLooping ) {
			TimeToLive -= Time.deltaTime;
			if ( TimeToLive > 0.0f ) {
				UseFrameDestroy = true;
			}
			else {
				UseFrameDestroy = false;
			}
		}
		
		for (int i = 0; i < Lights.Length; i++) {
			if (Lights[i] != null) {
				if (FadingOutLights) {
					Lights[i].intensity -= FadeSpeed * Time.deltaTime;
				}
				else if (FadingInLights) {
					Lights[i].intensity += LightFadeInSpeed * Time.deltaTime;
				}
				
				if (Lights[i].range > 0.01 && Lights[i].intensity > 0.01) {
					UseFrameDestroy = true;
				}
				else if (AliveFrames > 10){
					Destroy(Lights[i]);
				}
			}
		}
		
		if (FadingInLights) {
			bool Temp = true;
			for (int i = 0; i < Lights.Length; i++) {
				if (Lights[i] != null) {
					if (Lights[i].intensity >= LightTargetIntensity[i]) {
						Lights[i].intensity = LightTargetIntensity[i];
					}
					else {
						Temp = false;
					}
				}
			}
			if (Temp) {
				FadingInLights = false;
			}
		}
		
		// Setting DontActuallyDestroy keeps the object even after everything has finished.
		if (!UseFrameDestroy && !DontActuallyDestroy) {
			Destroy(gameObject);
		}
		
		AliveFrames++;
	}

	public bool isStopped {
		get {
			for (int i = 0; i < Particles.Length; i++) {
				ParticleSystem p = Particles[i];
				if (p != null) {
					if ( !p.isStopped ) {
						return false;
					}
				}
			}
			return true;
		}
	}
	
	public void Play()
	{
		for (int i = 0; i < Particles.Length; i++) {
			ParticleSystem p = Particles[i];
			p.Play();
			// Resets the playback speed that the shutdown speed-up raised.
			p.playbackSpeed = 1.0f;
		}
		FadingOutLights = false;
	}
	
	public void Stop()
	{
		ShutDownParticles();
	}
	
	public void FadeOutLights(float speed) {
		FadeSpeed = speed;
		FadingOutLights = true;
	}
	
	public void ShutDownParticles() {
		for (int i = 0; i < Particles.Length; i++) {
			ParticleSystem p = Particles[i];
			p.Stop();
		}
		
		// Stopped particles live at most the longest start lifetime, so the countdown drops the
		// play time.
		TimeToLive = FadeOutTime + 0.2f; // maybe 0.2 is a hack
		// Clearing IsLooping makes LateUpdate apply the countdown even to looping effects.
		IsLooping = false;
	}
	
	[Inspect]
	public void ShutDown() {
		// An inactive object gets no LateUpdate, so it could never finish fading and is destroyed
		// at once.
		if (ShutdownInstantly || !gameObject.activeSelf) { //just died / being deactivated
			Destroy(gameObject);
		}
		else {
			ShutDownParticles();
			if (LightFadeOutSpeed > 0.0f) {
				FadeOutLights(LightFadeOutSpeed);
			}
			else {
				// With no LightFadeOutSpeed set, lights lose 15 units of intensity per second.
				FadeOutLights(15.0f);
			}
		}
	}
}
