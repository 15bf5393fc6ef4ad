/*
 * Loads an on-demand UI prefab, instantiates it under this object, and at the end of the frame
 * sends its state machine "Activate". Closing destroys the instance, unloads the prefab and frees
 * unused assets. UI and IsActive return null and false until the instance exists.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class InventoryUILoader : Singleton<InventoryUILoader>
{
	public OnDemandGameObject ui;
	GameObject instance;
	
	
	public InventoryUILoader()
	{
		
	}
	public void Open()
	{
		StartCoroutine(LoadAndOpen());
	}
	IEnumerator LoadAndOpen()
	{
		yield return StartCoroutine(ui.Load(this));
		APPDebug.Log(ui.GetReference());
		instance = Object.Instantiate(ui.GetReference());
		instance.transform.SetParent(transform,false);
		APPDebug.Log(instance);
		yield return new WaitForEndOfFrame();
		instance.GetComponent<StateMachine>().SendEvent("Activate");
	}
	public void Close()
	{
		StartCoroutine(DoUnload());
	}
	IEnumerator DoUnload()
	{
		Object.Destroy(instance);
		instance = null;
		ui.Unload(true);
		yield return new WaitForEndOfFrame();
		// Polled once per frame until unused assets are freed.
		var async = Resources.UnloadUnusedAssets();
		while (!async.isDone) yield return null;
	}
	public InventoryUI UI
	{
		get
		{
			return instance != null ? instance.GetComponent<InventoryUI>() : null;
		}
	}
	public bool IsActive
	{
		get
		{
			return instance != null && instance.GetComponent<StateMachine>().CurrentState != "Inactive";
		}
	}
}
