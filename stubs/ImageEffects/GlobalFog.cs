// Stand-in for the standard assets' GlobalFog image effect (pre-Unity-5 version): a plain component holding its settings.
using UnityEngine;

public class GlobalFog : MonoBehaviour
{
	public enum FogMode
	{
		AbsoluteYAndDistance,
		AbsoluteY,
		Distance,
		RelativeYAndDistance
	}

	public FogMode fogMode = FogMode.AbsoluteYAndDistance;
	public float startDistance;
	public float globalDensity;
	public float heightScale;
	public float height;
	public Color globalFogColor;
}
