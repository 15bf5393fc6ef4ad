/*
 * OnFinish removes this whole GameObject when it is called. Start and Update are empty.
 */
using UnityEngine;

public class Kaboom : MonoBehaviour 
{
	void Start ()
	{
	
	}
	
	void Update () 
	{
	
	}

	void OnFinish()
	{
		Destroy( gameObject );
	}
}
