/*
 * Pushes its colour and intensity into the scene's ambient lighting every frame, in edit mode too;
 * Reset seeds both from the current scene values.
 */
using UnityEngine;
[ExecuteInEditMode]
public class AmbientLight : MonoBehaviour {
	public Color ambientLight = new Color(0.2f,0.2f,0.2f,1);
	public float ambientIntensity = 1.0f;

	void Awake() {
	}
	void Reset() {
		ambientLight = RenderSettings.ambientLight;
		ambientIntensity = RenderSettings.ambientIntensity;
	}
	void Update() {
		RenderSettings.ambientLight = ambientLight;
		RenderSettings.ambientIntensity = ambientIntensity;
	}
	void OnDisable() {
	}
}
