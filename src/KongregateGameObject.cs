/*
 * Sets up the Kongregate API once and turns its events into game session state. Initialise assigns
 * every KongregateAPI.Settings value before calling KongregateAPI.Initialize. It then registers
 * HandleKongregateEvent by name as the event listener, supplies a common-properties callback and
 * calls OnResume. After that, OnApplicationPause maps Unity pause and unpause to the API's OnPause
 * and OnResume. HandleKongregateEvent updates Session, ConfigPatchManager and a window flag, then
 * passes each event back to the API.
 */
using UnityEngine;
using System.Collections.Generic;

public class KongregateGameObject : Singleton<KongregateGameObject> {

	/// <summary>
	/// Set true by the opening-window event and false by the closed-window event.
	/// </summary>
	bool kongregateWindowOpen = false;
	bool initialised = false;

	public void Initialise (bool production) {

		// Later calls return at once, so settings and the API are set up only once per instance.
		if (initialised) {
			return;
		}
		initialised = true;

		KongregateAPI.Settings.WebEnabled = true;
		KongregateAPI.Settings.ButtonCalcScreenCoordinates = true;

		if (production) {
			KongregateAPI.Settings.Debug = false;

			// swrve production credentials/environment
			KongregateAPI.Settings.SwrveAppId = 0;
			KongregateAPI.Settings.SwrveApiKey = "YOUR_SWRVE_API_KEY";
			KongregateAPI.Settings.AdjustEnvironment = "production";
		} else {
			// In non-production mode, debug is on for every server type except Production and
			// Submission.
			KongregateAPI.Settings.Debug = Session.Instance.GetServerType () != Session.ServerType.Production && Session.Instance.GetServerType () != Session.ServerType.Submission;

			// swrve production sandbox credentials/environment
			KongregateAPI.Settings.SwrveAppId = 0;
			KongregateAPI.Settings.SwrveApiKey = "YOUR_SWRVE_SANDBOX_API_KEY";
			KongregateAPI.Settings.AdjustEnvironment = "sandbox";
		}

		KongregateAPI.Settings.AdjustAppToken = "YOUR_ADJUST_APP_TOKEN";

		// no need for analytics settings since we're using common properties APIs
		KongregateAPI.Settings.AdjustEventTokenMap = new Dictionary<string, object> () {
			{ "install", "YOUR_ADJUST_INSTALL_TOKEN" },
			{ "sale", "YOUR_ADJUST_SALE_TOKEN" },
			{ "session", "YOUR_ADJUST_SESSION_TOKEN" }
		};

		KongregateAPI.Settings.SwrveConfig = new Dictionary<string, object> () {
			{ "swrve.senderId" , "YOUR_SENDER_ID" }
		};

		KongregateAPI kapi = KongregateAPI.Initialize (0, "YOUR_KONGREGATE_API_KEY");

		// set receiver name and function to call on kongregate api event   
		kapi.SetEventListener ("Kongregate", "HandleKongregateEvent");

		// Analytics
		kapi.Analytics.SetCommonPropsCallback (() => {
			// Invoked by the API whenever it needs the shared analytics properties.
			return Analytics.GetCommonProps();
		});

		kapi.Mobile.ButtonSetNativeRendering (false);

		// Called once after setup; later pause and resume calls come from OnApplicationPause.
		kapi.OnResume ();
	}

	// listen for hide/unhide of unity player
	void OnApplicationPause (bool pausing) {
	  
		APPDebug.Log ("OnApplicationPause: " + pausing);
	  
		KongregateAPI kapi = KongregateAPI.GetAPI ();
		// When GetAPI returns null, the pause state is not forwarded.
		if (kapi != null) {
			// unity pause/unpause need to be mapped to kong pause/resume
			if (pausing) {
				kapi.OnPause ();
			} else {
				kapi.OnResume ();
			}
		}
	}

	// define function to recieve kongregate events
	void HandleKongregateEvent (string eventName) {
	  
		APPDebug.Log ("HandleKongregateEvent: " + eventName);
	  
		KongregateAPI kapi = KongregateAPI.GetAPI ();

		switch (eventName) {
		
		case Kongregate.API_READY:
			APPDebug.Log ("Kongregate API is ready");
			APPDebug.Log ("Kongregate Auto props as JSON: " + kapi.Analytics.GetAutoPropertiesJSON ());
			break;
		
		case Kongregate.USER_CHANGED:
			APPDebug.Log ("user " + kapi.Services.GetUserId () + " " + (kapi.Services.IsGuest () ? "is" : "is not") + " a guest");
			break;
		
		case Kongregate.GAME_AUTH_TOKEN_CHANGED:
			APPDebug.Log ("user " + kapi.Services.GetUserId () + " " + (kapi.Services.IsGuest () ? "is" : "is not") + " a guest");
			APPDebug.Log ("game auth has changed to:" + kapi.Services.GetGameAuthToken ());

			// Only a non-guest user triggers the account binding and progress check. A guest
			// clears the login-objective flag instead.
			if (!kapi.Services.IsGuest ())
			{
				Session.Instance.BindSocialAccountIfNeeded ();
				Session.ShouldCheckSocialAccountProgress = true;
				Session.ShouldCompleteKongregateLoginObjective = true;
			} 
			else
			{
				Session.ShouldCompleteKongregateLoginObjective = false;
			}

			break;
		
		case Kongregate.OPENING_KONGREGATE:
			APPDebug.Log ("Kongregate Window is opening - pausing logic and sound");
			kongregateWindowOpen = true;
			break;
		
		case Kongregate.CLOSED_KONGREGATE:
			APPDebug.Log ("Kongregate Window is closed - resuming logic and sound");
			kongregateWindowOpen = false;

			// Closing the window re-checks social account progress.
			Session.Instance.CheckForSocialAccountProgress ();

			break;
		
		case Kongregate.USER_INVENTORY:
			break;
		
		case Kongregate.SERVICE_UNAVAILABLE:
			APPDebug.Log ("Kongregate Service Unavailable");
			break;
		
		case Kongregate.RECEIPT_VERIFICATION_COMPLETED:   
			APPDebug.Log ("A receipt has finished verification");
			break;
		
		case Kongregate.SWRVE_RESOURCES_UPDATED:
			
			// The flag is set only when a ConfigPatchManager instance exists.
			if (ConfigPatchManager.Instance != null) {
				ConfigPatchManager.Instance.SwrvePatchesReady = true;
			}

			break;

		default:
			break;
		
		}
		
		// Every event, including unhandled ones, is forwarded to the API after the local handling
		// above.
		kapi.MessageReceived (eventName);
	}

}
