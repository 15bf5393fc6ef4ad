using UnityEngine;

public class CameraFacingUI : MonoBehaviour {

	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
        // Copies the camera's rotation, not a look-at, so every label stays parallel to the
        // screen.
        if(Camera.main)
            transform.rotation = Camera.main.transform.rotation;
	}
}
