/*
 * Serializable string-to-string dictionary built on the inspector library's UDictionary base.
 */
using UnityEngine;
using AdvancedInspector;

[System.Serializable]
public class CustomEventDictionary : UDictionary<string, string> {}
