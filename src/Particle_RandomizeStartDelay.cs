using UnityEngine;

public class Particle_RandomizeStartDelay : MonoBehaviour {
	
	public float MinDelay = 0.0f;
	public float MaxDelay = 0.0f;
	private ParticleSystem PS;

	// Use this for initialization
	void Start () {
		PS = this.gameObject.GetComponent<ParticleSystem>();
	}
	
	// Update is called once per frame
	void Update () {
		// Each time the system finishes, it restarts with a new random delay between MinDelay and
		// MaxDelay.
		if (PS && !PS.IsAlive()) {
			PS.startDelay = Mathf.Lerp( MinDelay, MaxDelay, UnityEngine.Random.value );
			PS.Play();
		}
	}
}
