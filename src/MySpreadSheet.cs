/*
 * ScriptableObject asset holding sheet and worksheet names plus an array of key and text records,
 * with a lookup of a record by its key. OnEnable creates an empty array when none was serialized,
 * so FindByKey can run on a fresh asset.
 */
using System;
using UnityEngine;

[Serializable]
public class MySpreadSheet : ScriptableObject
{
    [SerializeField]
    [HideInInspector]
    public string sheetName = string.Empty;

    [SerializeField]
    [HideInInspector]
    public string worksheetName = string.Empty;

    [ExposeProperty]
    public string SheetName
    {
        get { return sheetName; }
        set { sheetName = value; }
    }

    [ExposeProperty]
    public string WorksheetName
    {
        get { return worksheetName; }
        set { worksheetName = value; }
    }

	void OnEnable()
	{
		if(dataArray == null)
			dataArray = new MyData[0];
	}

	public MyData FindByKey(string key)
	{
		// Array.Find scans in order and compares with ordinal string equality. It returns the
		// first match, so with duplicate keys the earlier record wins, and it returns null when no
		// record has the key.
		return Array.Find(dataArray, d => d.Key == key);
	}

    public MyData[] dataArray;

}

/// <summary>
/// One serialized record whose private key and text fields are reached through properties marked
/// with ExposeProperty.
/// </summary>
[Serializable]
public class MyData
{
	[ExposeProperty]
    public string Key
    {
        get { return key; }
        set { key = value; }
    }

    [ExposeProperty]
    public string Text
    {
        get { return text; }
        set { text = value; }
    }


    [SerializeField]
    string key;

    [SerializeField]
    string text;

	public override string ToString()
	{
		// Key "hello" with text "Hi" formats as "hello: Hi".
		return string.Format("{0}: {1}", Key, text);
	}
}
