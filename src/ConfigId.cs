/*
 * Serializable identifier shown read-only in the inspector; ResetValue replaces it with a new GUID
 * string.
 */
using UnityEngine;
using System;
using AdvancedInspector;

[Serializable]
public class ConfigId {
    [SerializeField, ReadOnly, Inspect]
    private string value;
    
    public string Value {
        get { return value; }
    }
    
    public void ResetValue() {
        value = Guid.NewGuid().ToString();
    }
}
