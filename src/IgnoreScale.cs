/*
 * A MonoBehaviour whose Start and Update bodies are empty.
 */
using UnityEngine;

public class IgnoreScale : MonoBehaviour {
	void  Start() {
	}
	
	void  Update() {
	
	}
}
