/*
 * On Start, this sets the Button on the same object to send a "Quit" event, when clicked, to the
 * StateMachine on DungeonFlow's instance.
 */
using UnityEngine;
using UnityEngine.Events;

public class QuitButton : MonoBehaviour {

	void Start()
	{
		GetComponent<UnityEngine.UI.Button>().onClick.AddListener(delegate{
           
			DungeonFlow.Instance.GetComponent<StateMachine>().SendEvent("Quit");
        });
		
	}
}
