/*
 * Declares a serializable dictionary mapping GameObject keys to string values.
 */
using UnityEngine;
using System;

[Serializable]
public class GOSDictionary : AdvancedInspector.UDictionary<GameObject, string>
{    
}
