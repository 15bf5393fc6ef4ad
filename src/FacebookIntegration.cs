/*
 * Starts Facebook SDK initialisation on Awake and logs once it completes.
 */
using UnityEngine;

public class FacebookIntegration : Singleton<FacebookIntegration>
{
	protected override void Awake ()
	{
		base.Awake ();
		FB.Init (OnInititialised);
	}

	private void OnInititialised ()
	{
		APPDebug.Log("Facebook initialised");
	}
}
