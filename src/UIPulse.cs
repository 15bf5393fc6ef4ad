/*
 * Pulses the scale between its own size and MaxScale times that size; Remove eases it back to the
 * default over FadeOutTime and then destroys this component.
 */
using UnityEngine;

public class UIPulse : MonoBehaviour {

	public float MaxScale = 1.05f;
	public float PulseSpeed = 7f;
	public float FadeOutTime = 0.1f;

	bool ToBeRemoved;
	float FadeOut;
	Vector3 DefaultScale;
	private float timeCounter = 0;

	void Awake () {
		DefaultScale = transform.localScale;
		ToBeRemoved = false;
		timeCounter = 0;
	}
	void LateUpdate () {
		timeCounter += Time.deltaTime;
		// The -π/2 phase makes T start at 0, so the pulse begins at the default scale; one cycle
		// lasts 2π/PulseSpeed seconds.
		float T = 0.5f + 0.5f * Mathf.Sin(-Mathf.PI/2 + timeCounter * PulseSpeed);
		transform.localScale = Vector3.Lerp(DefaultScale, DefaultScale * MaxScale, T);
		if(ToBeRemoved)
		{
			FadeOut += Time.deltaTime / FadeOutTime;
			if(FadeOut > 1f)
			{
				transform.localScale = DefaultScale;
				Destroy(this);
			}
			else
			{
				transform.localScale = Vector3.Lerp(transform.localScale, DefaultScale, FadeOut);
			}
		}
	}

	public void Remove()
	{
		ToBeRemoved = true;
	}
}
