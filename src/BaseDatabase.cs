/*
 * ScriptableObject asset that stores a sheet name and a worksheet name. Each is kept in a hidden
 * serialized field and read or written through a matching property marked with
 * ExposePropertyAttribute.
 */
using UnityEngine;
using System;

[Serializable]
public class BaseDatabase : ScriptableObject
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
	}
}
