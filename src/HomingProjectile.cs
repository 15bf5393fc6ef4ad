/// <summary>
/// Homing projectile.
/// </summary>
using UnityEngine;

/// <summary>
/// Empty component: Start and Update run each frame but change nothing.
/// </summary>
public class HomingProjectile : MonoBehaviour {
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
