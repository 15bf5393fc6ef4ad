/*
 * Holds a serializable string-to-string dictionary that can be edited in the inspector.
 */
using UnityEngine;
using AdvancedInspector;

public class LocalisationIgnoreList : MonoBehaviour {
    public StringSet ignoreList;

    [System.Serializable]
    public class StringSet : UDictionary<string, string> {

    }
}
