/*
 * Adds one progress when the player sets a name; Go activates the player profile screen's state
 * machine.
 */
using UnityEngine;

public class ObjectiveSetPlayerName : ObjectiveBase
{
	public int OnSetPlayerName()
	{
        return (AddProgress(1));
    }
    
    public override string Description
	{
		get
		{
		    return ("Set your nickname".Localise("QS_PLAYER_NAME"));
	    }
    }

	public override void	Go()
	{
        PlayerProfileUI.Instance.GetComponent<StateMachine>().SendEvent("Activate");
    }
}
