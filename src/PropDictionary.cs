/*
 * Serializable map from string keys to Prop entries, using the inspector library's UDictionary
 * base.
 */
using UnityEngine;
using AdvancedInspector;


[System.Serializable]
public class PropDictionary : UDictionary<string, Prop> {}
