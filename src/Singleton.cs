/*
 * Keeps one static instance per T: the first Awake claims it, and later copies log an error and
 * destroy their GameObject. The flag stops a destroyed duplicate from clearing the instance held
 * by the first copy.
 */
using UnityEngine;

public abstract class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
	private static T instance;
	
	protected virtual bool Persistent { get { return true; } }
	private bool SetInstanceToNullOnDestroy { get; set; }	
	
	public static T Instance
	{
		get { return instance; }
	}
	
	protected virtual void Awake ()
	{
		SetInstanceToNullOnDestroy = true;
		
		if (Persistent)
			DontDestroyOnLoad(gameObject);
		
		if(instance == null)
		{
			instance = this as T;
		}
		else
		{
			APPDebug.LogError("Trying to create an instance of " + this.name + " but there is already one around!");
			SetInstanceToNullOnDestroy = false;
			Destroy(gameObject);
		}
	}

	protected virtual void OnDestroy()
	{
		if(SetInstanceToNullOnDestroy)
		{
			instance = null;
		}
	}
}
