/*
 * Turns on Unity's built-in linear fog and sets the camera background whenever no enabled
 * GlobalFog is on the same object. When GlobalFog is enabled, or this component is disabled, it
 * switches built-in fog off and restores the original background.
 */
using UnityEngine;

[ExecuteInEditMode]
public class FastFog : MonoBehaviour {
	public float startDist = 20;
	public float endDist = 50;
	public Color fogColor;
	public Color backgroundColor;

	GlobalFog ss_fog = null;
	Camera cam;
	Color cachedBGColor;

	// Use this for initialization
	void Awake() { 
		ss_fog = GetComponent<GlobalFog>();
		cam = GetComponent<Camera>();
		if(cam) {
			// Cached before Start overwrites it, so OnDisable and the GlobalFog branch can restore
			// it.
			cachedBGColor = cam.backgroundColor;
		}
	}
	void Start () {
		if(ss_fog == null || !ss_fog.enabled) {
			RenderSettings.fog = true;
			RenderSettings.fogColor = fogColor;
			RenderSettings.fogMode = FogMode.Linear;
			RenderSettings.fogStartDistance = startDist;
			RenderSettings.fogEndDistance = endDist;

			if(cam) {
				cam.backgroundColor = backgroundColor;
			}
		}
	}
	// Update is called once per frame
	void Update () {
		if(ss_fog == null || !ss_fog.enabled) {
			// Only in edit mode are fog mode and background reapplied every frame; fog colour and
			// distances are applied only in Start.
			if(!Application.isPlaying) {
				RenderSettings.fogMode = FogMode.Linear;
				if(cam) {
					cam.backgroundColor = backgroundColor;
				}
			}
			RenderSettings.fog = true;
		} else {
			RenderSettings.fog = false;
			if(cam) {
				cam.backgroundColor = cachedBGColor;
			}
		}
	}
	void OnDisable() {
		RenderSettings.fog = false;
		if(cam) {
			cam.backgroundColor = cachedBGColor;
		}
	}
}
