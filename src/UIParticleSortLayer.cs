/*
 * Once at start, and in the editor too, copies the parent Canvas sorting layer onto the renderer
 * of each active child particle system.
 */
using UnityEngine;

[ExecuteInEditMode]
public class UIParticleSortLayer : MonoBehaviour {
	void Start () {
		foreach (var component in GetComponentsInChildren<ParticleSystem>()) {
			var canvasComponent = GetComponentInParent<Canvas>();
			if (canvasComponent != null) {
				component.GetComponent<Renderer>().sortingLayerName = GetComponentInParent<Canvas>().sortingLayerName;
			}
		}
	}

	void Update () {
		//NOP
	}
}
