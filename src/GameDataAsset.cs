/*
 * A ScriptableObject base that gets a new GUID as its ID on first enable when the ID is null, and
 * that can log itself as JSON.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;
using System;

[Serializable]
public abstract class GameDataAsset : ScriptableObject
{
    [ReadOnly]
    public string ID;

    void OnEnable()
    {
        if (ID == null)
            ID = Guid.NewGuid().ToString();
    }

    [Inspect]
    protected string Name { get { return name; } set { name = value; } }

    [Inspect(Level = InspectorLevel.Debug)]
	public void Serialise()
	{
        APPDebug.Log(JsonConvert.SerializeObject(this));
    }
}
