/*
 * Drives the top-level game flow from state machine changes. Entering LoadPlayer shows the
 * connecting overlay and pulls the player. Entering FrontEnd hides the overlay, starts onboarding,
 * makes sure an archetype exists and then loads levels. Every frame the object also follows the
 * game camera and applies the player's master volume.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GameFlow : Singleton<GameFlow>
{
	public bool DebugAIScoring;

	public bool DebugActions
	{
		// [CUSTOM] - bool DebugActions
		get { return false; }
	}

	public void OnStateMachineStateChange( StateMachine.StateChange change )
	{
		if ( change.To == "LoadPlayer" )
		{
			// [CUSTOM] - string LoadPlayer
			Singleton<ConnectingUI>.Instance.Push();
			Singleton<Session>.Instance.Player.Pull();
		}
		else if ( change.To == "FrontEnd" )
		{
			// [CUSTOM] - string FrontEnd
			Singleton<ConnectingUI>.Instance.Pop();
			Singleton<Onboarding.OnboardingManager>.Instance.Initialise();
			// [] in case a player has xp but no archetypes bug
			if ( Singleton<Session>.Instance.Player.Archetypes.Count <= 0 )
			{
				Singleton<Session>.Instance.Player.AddArchetype( Singleton<ArchetypeManager>.Instance.initialArchetype );
			}
			StartCoroutine( LoadLevel() );
		}
	}
	
	// Move the attached transform to the game camera transform
	void LateUpdate()
	{
		if ( GameCamera.IsActive() )
		{
			transform.position = GameCamera.GetPosition();
			transform.rotation = GameCamera.GetRotation();
		}

		if ( Singleton<Session>.Instance && Singleton<Session>.Instance.Player )
		{
			AudioListener.volume = Singleton<Session>.Instance.Player.MasterVolume;
		}
	}

	void OnLevelWasLoaded( int level )
	{
		if ( Singleton<Session>.Instance && Singleton<Session>.Instance.Player )
		{
			AudioListener.volume = Singleton<Session>.Instance.Player.MasterVolume;
		}
	}
	
	IEnumerator LoadLevel()
	{
		// Waits for the end of the frame before asking onboarding. The world map and frontend
		// scenes load only if onboarding does not take the FirstDungeon event.
		yield return new WaitForEndOfFrame();

		if ( !Singleton<Onboarding.OnboardingManager>.Instance.SendEvent( "FirstDungeon" ) )
		{
			// [CUSTOM] - string WorldMap_01
			Singleton<AsyncLevelLoader>.Instance.LoadLevels( new List<string>{ "WorldMap_01", "frontend" } );
		}
	}
}
