using UnityEngine;

/// <summary>
/// Holds the Combatant this button stands for; clicking does nothing.
/// </summary>
public class CombatantButton : MonoBehaviour 
{
	public Combatant Combatant;

	void Start () 
	{
	
	}
	
	// Update is called once per frame
	void Update () 
	{
	
	}

	public void Click()
	{
	}
}
