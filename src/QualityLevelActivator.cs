/*
 * Turns its GameObject on or off according to whether the current Unity quality level lies between
 * ActiveFrom and ActiveTo. Every instance joins a static list in Awake and leaves it in OnDestroy,
 * so OnUpdateQualityLevel can re-check all of them after a settings change.
 */
using UnityEngine;

using System.Collections.Generic;

public class QualityLevelActivator : MonoBehaviour
{	
    public enum EQualityLevel
    {
        Low = 1,
        Medium = 2,
        High = 3,
    }

    public EQualityLevel ActiveFrom = EQualityLevel.High;
    public EQualityLevel ActiveTo = EQualityLevel.High;

    static List<QualityLevelActivator> Activators;
    
	// Use this for initialization
	void Awake () 
    {
        if (Activators == null)
            Activators = new List<QualityLevelActivator>();

        Activators.Add(this);

        UpdateQualityLevel();
	}

    void OnDestroy()
    {
        if (Activators != null)
            Activators.Remove(this);
    }
	
    public static void OnUpdateQualityLevel()
    {
        if (Activators != null)
        {
            // Iterates over a copy, so activators that join the list during the loop cannot break
            // it.
            foreach (var act in Activators.ToArray())
                act.UpdateQualityLevel();
        }
    }

    private void UpdateQualityLevel()
    {
        int qualityLevel = QualitySettings.GetQualityLevel();

        // Deactivating does not remove the activator from the list, so later changes can
        // reactivate it. Range Low to Medium (1 to 2) at level 3 turns the object off; level 0 is
        // below every range.
        gameObject.SetActive(qualityLevel >= (int)ActiveFrom && qualityLevel <= (int)ActiveTo);
    }
}
