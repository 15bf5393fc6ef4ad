using UnityEngine;

public class DayNightActivation : MonoBehaviour 
{
	// The object stays active only when this matches the WorldMap's DayTime when the game starts.
	public bool DayTime = false;

	/// <summary>
	/// Without a WorldMap instance the object keeps its scene active state.
	/// </summary>
	void Awake () 
	{
		if( Singleton<WorldMap>.Instance )
		{
			gameObject.SetActive( Singleton<WorldMap>.Instance.DayTime == DayTime );
		}
	}
}
