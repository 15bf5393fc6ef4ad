/*
 * Turns the object about its local up axis at spinSpeed degrees per second.
 */
using UnityEngine;

public class SimpleRotate : MonoBehaviour {

    public float spinSpeed = 10f;
	
	void Update () 
    {
    transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime);
	}
}
