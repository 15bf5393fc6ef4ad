/*
 * Scales the object from zero up to its own scale as its CanvasGroup alpha rises, overshooting
 * slightly through a back ease-out.
 */
using UnityEngine;

public class UIPop : MonoBehaviour {

	Vector3 DefaultScale;
	CanvasGroup CG;

	void Awake()
	{
		DefaultScale = transform.localScale;
		CG = GetComponent<CanvasGroup>();
	}

    public void Reset()
    {
        transform.localScale = DefaultScale;
    }

	public static float BackEaseOut(float t, float b, float c, float d) {
		float s = 1.70158f;
		return c*((t=t/d-1)*t*((s+1)*t + s) + 1) + b;
	}
	public static float BackEaseOut(float t) {
		return BackEaseOut(t, 0, 1, 1);
	}

	public static float BackEaseIn(float t, float b, float c, float d) {
		float s = 1.70158f;
		return c*(t/=d)*t*((s+1)*t - s) + b;
	}
	public static float BackEaseIn(float t) {
		return BackEaseIn(t, 0, 1, 1);
	}

	public static float BackEaseInOut(float t, float b, float c, float d) {
		float s = 1.70158f; 
		if ((t/=d/2) < 1) return c/2*(t*t*(((s*=(1.525f))+1)*t - s)) + b;
		return c/2*((t-=2)*t*(((s*=(1.525f))+1)*t + s) + 2) + b;
	}
	public static float BackEaseInOut(float t) {
		return BackEaseInOut(t, 0, 1, 1);
	}

	void Update () {
		if(CG)
		{
			// E.g. alpha 0 gives 0, alpha 0.8 gives about 1.046 and alpha 1 gives 1, so the scale
			// briefly exceeds its default during a fade-in.
			float T = BackEaseOut(CG.alpha, 0f, 1f, 1f);
			transform.localScale = LerpWithoutClamp(Vector3.zero, DefaultScale, T);
		}
	}
	
	/// <summary>
	/// Unlike Vector3.Lerp this does not clamp t, which preserves the overshoot.
	/// </summary>
	public static Vector3 LerpWithoutClamp(Vector3 A, Vector3 B, float t){
		return ( A + ( B - A ) * (t));
	}
}
