using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BestHTTP;

public class Session : Singleton<Session>
{	
	public enum ServerType
	{
		Local,
		Staging,
		Release,
		Submission,
		Production
	}
	
	private ServerType serverType;
	
	[AdvancedInspector.Collection(typeof(ServerType))]
	[SerializeField]
	public List<HockeyAppIOS> hockeyAppIOSPrefabs;
	
	[AdvancedInspector.Collection(typeof(ServerType))]
	[SerializeField]
	public List<HockeyAppAndroid> hockeyAppAndroidPrefabs;
	
	public static string version = "1.2.15";

	private string playerId = null;
	private string sessionKey = null;

	private float pauseTime;

	private long sessionNumber = 0;
	
	public List<GameObject> sessionObjectPrefabs;
	private List<GameObject> sessionObjects = new List<GameObject>();
	
	bool firstInitialisation = true;
	
	byte[] protectionBytes;

	public bool ShouldAuthenticateSocialUser { get; set; }
		
	public Player Player { get; set; }

	/// <summary>
	/// The savegame that Player.SaveSavegame last kept on the device, or null when there is none.
	/// </summary>
	public Hashtable.SavedHashtable Savegame
	{
		get
		{
			string json = PlayerPrefs.GetString("Savegame", string.Empty);
			return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<Hashtable.SavedHashtable>(json);
		}
	}
		
	private string pauseState = "CheckConnectivity";

	public static bool ShouldCheckSocialAccountProgress { get; set; }
	public static bool ShouldCompleteKongregateLoginObjective { get; set; }

	#region RAM

	public ServerType GetServerType()
	{
		return this.serverType;
	}

	private bool ShouldPopConnectingUI { get; set; }

	public bool HasSentSessionStartEvent { get; set; }
	public string LocalServerIP { get; set; }

	protected override void Awake()
	{		
		this.LocalServerIP = null;
		this.serverType = (Resources.Load<TextAsset>("LocalServerIP") != null) ? ServerType.Local : ServerType.Production;
		
		if( this.serverType == ServerType.Local )
		{
			TextAsset localServerIPAsset = Resources.Load("LocalServerIP") as TextAsset;
			
			this.LocalServerIP = (localServerIPAsset != null) ? localServerIPAsset.text.Trim() : null;
			
			if( this.LocalServerIP == null || this.LocalServerIP.Length == 0 )
			{
				APPDebug.LogError("Local Server IP could not be found - reverting to staging");
				this.serverType = ServerType.Staging;
			}
			else
			{
				APPDebug.Log("Local Server IP: " + this.LocalServerIP );
			}
		}
		
		APPDebug.Log(APPDebug.Category.Network, "ServerType: " + this.serverType );
		
		if( this.serverType == Session.ServerType.Production )
		{
			APPDebug.Enabled = false;
		}
		else
		{
			APPDebug.Enabled = true;
		}

		this.ShouldAuthenticateSocialUser = true;
		
		this.protectionBytes = System.Guid.NewGuid().ToByteArray();
		
		int maxAllowedQuality = Settings.GetMaxAllowedQuality();
		
		if( PlayerPrefs.HasKey("GraphicsQuality") )
		{			
			int graphicsQuality = PlayerPrefs.GetInt("GraphicsQuality");
			
			if( graphicsQuality > maxAllowedQuality )
			{
				graphicsQuality = maxAllowedQuality;
				PlayerPrefs.SetInt("GraphicsQuality", graphicsQuality );
			}
			
			QualitySettings.SetQualityLevel(graphicsQuality, true );
		}
		else
		{
			int defaultQuality = 3;
			defaultQuality = 2;

			if( defaultQuality > maxAllowedQuality )
			{
				defaultQuality = maxAllowedQuality;
			}
			
			QualitySettings.SetQualityLevel(defaultQuality, true );
			PlayerPrefs.SetInt("GraphicsQuality", defaultQuality );
		}
		
		int powerSave = PlayerPrefs.GetInt("PowerSave", 0);
		
		if( powerSave == 1 )
		{
			Application.targetFrameRate = 15;
		}
		else
		{
			Application.targetFrameRate = 30;
		}

		ShouldCheckSocialAccountProgress = true;
		base.Awake();

		this.Player = null;
		firstInitialisation = true;
		
		this.ShouldPopConnectingUI = false;
	}

	public byte GetProtectionByte( int i )
	{
		return this.protectionBytes[i%this.protectionBytes.Length];
	}


	void Start()
	{
		GooglePlayGames.PlayGamesPlatform.Activate();
		InvokeRepeating("RegenerateSession", 0, 300);
	}
	
	void RegenerateSession()
	{
		if (this.GetComponent<StateMachine>().CurrentState == "LoggedIn")
		{
			HTTPRequest request = new HTTPRequest(new System.Uri(Singleton<Session>.Instance.GetUri("v1/player/regeneratesession")), 
										HTTPMethods.Post,				
										(request_here, response) => 
				   						{
											//Do nothing
										});

			request.AddField("player", this.PlayerId);
			request.AddField("sessionKey", this.SessionKey);
			Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);
		
		}
	}
	
	public void ReceivedMemoryWarning(string param)
	{
		APPDebug.Log("Session:ReceivedMemoryWarning - force a collect...");
		System.GC.Collect();
	}
	
	public void BindSocialAccountIfNeeded()
	{
		if (KongregateAPI.GetAPI() == null) return;
		if (KongregateAPI.GetAPI().Services.IsGuest()) return;

		string userId = KongregateAPI.GetAPI().Services.GetUserId().ToString();

		HTTPRequest request = new HTTPRequest(new System.Uri(GetUri(string.Format("v1/auth/socialaccountexists?userId={0}", userId))), 
			HTTPMethods.Get,				
			(request_here, response) =>
		    {
				//Handle response
				JObject jsonObject = JObject.Parse(response.DataAsText);
				
				//If no social account exists, associate the device id
				if (!((bool)jsonObject["exists"]))
				{	
					BindSocialAccount();
				}
			});
		
		Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);
	}

	void BindSocialAccount()
	{	
		HTTPRequest request = new HTTPRequest(new System.Uri(GetUri("v1/auth/socialaccountassoc")), 
		    HTTPMethods.Post,				
		    (inner_request, inner_response) => 
		    {
				//No need to handle response
			});
		
		request.AddField("deviceId", Singleton<Session>.Instance.DeviceId );
			
		request.AddField("userId", string.Format("{0}", KongregateAPI.GetAPI().Services.GetUserId()));
		
		Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);

		APPDebug.Log("Trying to associate current progress with Kongregate account");
	}
	
	public void CheckForSocialAccountProgress()
	{
		if (Session.ShouldCheckSocialAccountProgress)
		{
			Session.ShouldCheckSocialAccountProgress = false;

			if (!KongregateAPI.GetAPI().Services.IsGuest())
			{
				HTTPRequest request = new HTTPRequest(new System.Uri(GetUri(string.Format("v1/auth/socialaccountexists?userId={0}", KongregateAPI.GetAPI().Services.GetUserId()))), 
					HTTPMethods.Get,				
					(request_here, response) =>
				    {
						//Handle response
						JObject jsonObject = JObject.Parse(response.DataAsText);
						
						APPDebug.Log("[KONGWEBGL] CHECKFORSOCIALACCOUNTPROGRESS RESPONSE:" + response.DataAsText);

						//If a social account exists with a different set of progress, prompt the user
						if ((bool)jsonObject["exists"])
						{
							string soc_device_id = (string)jsonObject["data"]["deviceId"];

							if (soc_device_id != Singleton<Session>.Instance.DeviceId)
							{
								//Non-existent player object indicates something has gone wrong
								if (jsonObject["data"]["players"][0] != null)
								{
									Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("This Kongregate account is linked to {0}' progress (Fame level {1}). To save the current progress, sign into a different Kongregate account. Do you want to load {0}'s progress?".Localise("FE_LOAD_EXISTING_SAVE"), jsonObject["data"]["players"][0]["name"], (int)jsonObject["data"]["players"][0]["fameLevel"]+1), false,
									                                              new List<MessageBox.ButtonData>()
									{
										new MessageBox.ButtonDataAction("FE_YES".Localise(), delegate(MessageBox.ButtonData o)
										{
											APPDebug.Log("Device id linked with current Kongregate account: " + soc_device_id);
											PlayerPrefs.SetString("DeviceId", soc_device_id);
											PlayerPrefs.Save();
											APPDebug.Log(Singleton<Session>.Instance.DeviceId);
											Singleton<Session>.Instance.Reboot();
										}, MessageBox.ButtonData.ButtonType.Generic),
										new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel)								                                                      
									}
									                                             );
								}
							}
						}
					});				
			
				Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);
			}
		}
	}

	//Paths relative to the host URL
	public string GetUri( string suffix )
	{
		string server = string.Empty;
		
		switch(this.serverType)
		{
		case ServerType.Local:
			server = string.Format("http://{0}:9000/", this.LocalServerIP);
			break;
		case ServerType.Staging:
			server = "https://game-staging.example/";
			break;
		case ServerType.Release:
			server = "https://game-release.example/";
			break;	
		case ServerType.Submission:
			server = "https://game-submission1.example/";
			break;	
		case ServerType.Production:
			server = "https://game-android.example/";			
			break;
		}

		return server + suffix;
	}
	
	public string PlayerId
	{
		get
		{
			return this.playerId;
		}
	}

	public string SessionKey
	{
		get
		{
			return this.sessionKey;
		}
	}
	
	public long SessionNumber
	{
		get
		{
			return this.sessionNumber;
		}
	}

	public string DeviceId
	{
		get
		{
			if( PlayerPrefs.HasKey("DeviceId") )			
			{
				return PlayerPrefs.GetString("DeviceId");
			}

			string new_device_id = System.Guid.NewGuid().ToString();
			APPDebug.Log(APPDebug.Category.Network, "No DeviceId found - generating a new one");
			PlayerPrefs.SetString("DeviceId", new_device_id );
			PlayerPrefs.Save();
			return new_device_id;
		}
	}
	
	public void Reboot()
	{
		Singleton<ConnectingUI>.Instance.CancelAll();
		Singleton<AsyncLevelLoader>.Instance.LoadLevel("eventsystem");
		Singleton<HTTPRequestManager>.Instance.ClearPendingRequests();
		this.GetComponent<StateMachine>().SendEvent("Reset");
	}
	
	private IEnumerator RebootNextFrame()
	{
		yield return new WaitForEndOfFrame();
		Reboot();
	}

	public void ResetProgress()
	{
		HTTPRequest request = new HTTPRequest(new System.Uri(GetUri( string.Format("v1/auth/devicedelete?deviceId={0}",this.DeviceId) )),
			HTTPMethods.Get,
			(request_here, response) =>
			{
			//Nothing to do here
			});
			
		Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);

		Singleton<MessageBoxManager>.Instance.Enqueue("Your progress has been reset - the game will now reboot.", true,
		                                              new List<MessageBox.ButtonData>()
		{
			new MessageBox.ButtonDataAction("FE_OK".Localise(), delegate(MessageBox.ButtonData o)
			{
				StartCoroutine( RebootNextFrame() );
			}, MessageBox.ButtonData.ButtonType.Generic)							                                                      
		}
		                                             );
	}

	public void DestroySessionObjects()
	{
		StopAllCoroutines();

		foreach (var go in sessionObjects)
		{
			go.SendMessage("StopAllCoroutines");		
			Destroy (go);
		}
	
		sessionObjects.Clear();
		
		this.Player = null;
	}
	
	private void Ping()
	{
		HTTPRequest request = new HTTPRequest(new System.Uri(GetUri("ping")), 
									HTTPMethods.Get,				
									(request_here, response) => 
				   					{
										if (request_here.State == HTTPRequestStates.Aborted) return;
										
										if (Singleton<ContentDownloader>.Instance.Initialised == false)
										{
											//Grab server patches so that they can be applied to local assets after content download
											Singleton<ConfigPatchManager>.Instance.PullServerPatches(
												() =>
												{
													Singleton<Session>.Instance.StartCoroutine(Singleton<ContentDownloader>.Instance.Initialise(serverType));
												}
											);
										}
										else
										{
											Singleton<Session>.Instance.GetComponent<StateMachine>().SendEvent("Success");
										}
									});
		
		request.ConnectTimeout = new System.TimeSpan(0, 0, 5);
		
		Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);
	}
	
	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		if (change.To == "CheckConnectivity" || change.To == "Reconnect")
		{
			Singleton<HTTPRequestManager>.Instance.SetCheckConnectionMode();
			
			if (Singleton<ConnectingUI>.Instance.IsShowing() == false )
			{
				Singleton<ConnectingUI>.Instance.Push();	
				this.ShouldPopConnectingUI = true;
			}
			
			//CheckConnectivity is guaranteed to be the first state - initialise session objects here
			if (this.sessionObjects.Count <= 0 && change.To == "CheckConnectivity")
			{
				APPDebug.Log(APPDebug.Category.Network, "Creating session objects");

				foreach (var go in this.sessionObjectPrefabs )
				{
					var instantiatedGO = Instantiate(go);
					this.sessionObjects.Add(instantiatedGO);
					
					if (instantiatedGO.GetComponent<Player>() != null)
					{
						this.Player = instantiatedGO.GetComponent<Player>();
						
						//Player object is placed in DontDestroyList (to avoid recreating it during a reconnect)
						DontDestroyOnLoad(instantiatedGO);
					}
				}			
			}
			
			bool hasConnection = false;
			APPDebug.Log(APPDebug.Category.Network, "Application.internetReachability " + Application.internetReachability);
			switch (Application.internetReachability)
			{
				case NetworkReachability.ReachableViaCarrierDataNetwork:
				case NetworkReachability.ReachableViaLocalAreaNetwork:
					hasConnection = true;
					break;
			}			
			
			if (this.serverType != ServerType.Local && !hasConnection)
			{
				this.GetComponent<StateMachine>().SendEvent("NetworkFailure");
			}
			else
			{	
				if (serverType == ServerType.Production)
				{
					string platform = "ios";
					#if UNITY_ANDROID
					platform = "google";
					#endif
					
					HTTPRequest request = new HTTPRequest(new System.Uri(string.Format("https://submission-version.example/prod/submissionversion?platform={0}", platform)), 
														  HTTPMethods.Get,				
					                                      (request_here, response) => 
					{
						APPDebug.Log(APPDebug.Category.Network, "Submission version: " + response.DataAsText ); 
						
						if (response.DataAsText == Session.version && this.serverType == ServerType.Production)
						{
							APPDebug.Enabled = true;
							APPDebug.Log(APPDebug.Category.Network, "This client version is currently in submission - switching back to submission environment");
							this.serverType = ServerType.Submission;	
						}
						else if (response.DataAsText == "maintenance")
						{
							this.GetComponent<StateMachine>().SendEvent("Maintenance");
							return;
						}
						
						Ping();
					});
	
					request.UseAlternateSSL = true;
					Singleton<HTTPRequestManager>.Instance.AddRequest(request, false);
				}
				else
				{
					Ping();
				}
			}
		}
		else if( change.To ==  "CheckVersion" )
		{
			Singleton<HTTPRequestManager>.Instance.SetLoginMode();
			
			HTTPRequest version_request = new HTTPRequest(new System.Uri(GetUri(string.Format("v1/check/version?version={0}", Session.version))), 
				                                      HTTPMethods.Get,
				                                      (request, version_response) =>
				                                      {
					if( request.State == HTTPRequestStates.Aborted )
					{
						//Shouldn't be possible, but crash reports..
						return;
					}
					this.GetComponent<StateMachine>().SendEvent("Success");
				});
			
			Singleton<HTTPRequestManager>.Instance.AddRequest(version_request, true);
		}
		else if( change.To ==  "CheckDeviceOnServer" )
		{
			if (serverType == ServerType.Production)
			{	
				Singleton<KongregateGameObject>.Instance.Initialise(true);
			}
			else
			{
				Singleton<KongregateGameObject>.Instance.Initialise(false);
			}
			
			HTTPRequest request = new HTTPRequest(new System.Uri(GetUri(string.Format("v1/auth/deviceexists?deviceId={0}",DeviceId))), 
				                                      HTTPMethods.Get,
				                                      (request_here, response) =>
				                                      {
					if( request_here.State == HTTPRequestStates.Aborted )
					{
						//Shouldn't be possible, but crash reports..
						return;
					}

					JObject jsonObject = JObject.Parse(response.DataAsText);
					if ((bool)jsonObject["exists"])
					{					
						this.playerId = (string)jsonObject["data"]["players"][0];
						this.GetComponent<StateMachine>().SendEvent("Success");
					}
					else
					{
						this.GetComponent<StateMachine>().SendEvent("NewDevice");
					}
				});
			
			Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);
		}
		else if ( change.To == "New" )
		{			
			HTTPRequest new_request = new HTTPRequest(new System.Uri(GetUri("v1/auth/new")), 
			                                      HTTPMethods.Post,
			                                      (request, response) =>
			                                      {
				if( request.State == HTTPRequestStates.Aborted )
				{
					//Shouldn't be possible, but crash reports..
					return;
				}

				var playerDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(response.DataAsText);
				
				this.playerId = playerDictionary["playerId"];	
				this.GetComponent<StateMachine>().SendEvent("Success");
			});
			
			new_request.AddField("deviceId", Singleton<Session>.Instance.DeviceId );
			
			new_request.AddField("name", string.Empty);
			Singleton<HTTPRequestManager>.Instance.AddRequest(new_request, true);
		}
		else if ( change.To == "Login" )
		{			
			if( firstInitialisation )
			{				
				if (this.serverType == Session.ServerType.Local || this.serverType == Session.ServerType.Staging)
				{
					FuseSDK.SetRewardedVideoUserID( this.playerId );
					UnityEngine.CrashLog.CrashReporting.Init( "YOUR_STAGING_CRASH_REPORTING_APP_ID", Session.version, this.playerId ); //Staging
				}
				else if (this.serverType == Session.ServerType.Release)
				{
					FuseSDK.SetRewardedVideoUserID( this.playerId );
					UnityEngine.CrashLog.CrashReporting.Init( "YOUR_RELEASE_CRASH_REPORTING_APP_ID", Session.version, this.playerId ); //Release
				}
				else if (this.serverType == Session.ServerType.Submission)
				{
					FuseSDK.SetRewardedVideoUserID( this.playerId );
					UnityEngine.CrashLog.CrashReporting.Init( "YOUR_SUBMISSION_CRASH_REPORTING_APP_ID", Session.version, this.playerId ); //Submission
				}	
				else if (this.serverType == Session.ServerType.Production)
				{
					FuseSDK.SetRewardedVideoUserID( this.playerId );
					UnityEngine.CrashLog.CrashReporting.Init( "YOUR_PRODUCTION_CRASH_REPORTING_APP_ID", Session.version, this.playerId ); //Production
				}
				
				if( this.serverType != ServerType.Local )
				{
#if UNITY_IPHONE					
					Instantiate(this.hockeyAppIOSPrefabs[(int)this.serverType]);
#endif
#if UNITY_ANDROID
					Instantiate(this.hockeyAppAndroidPrefabs[(int)this.serverType]);
#endif
				}
			}
			
			firstInitialisation = false;
		
			
			HTTPRequest login_request = new HTTPRequest(new System.Uri(GetUri("v1/auth/devicelogin")), 
				                                        HTTPMethods.Post,
				                                        (request, response) =>
				                                        {
					if( request.State == HTTPRequestStates.Aborted )
					{
						//Shouldn't be possible, but crash reports..
						return;
					}									
					
					var loginDictionary = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
					
					this.sessionKey = loginDictionary["sessionKey"] as string;
					Singleton<HTTPRequestManager>.Instance.UpdateSessionKey(this.sessionKey);

					APPDebug.Log("Player logged in successfully");
					APPDebug.Log("Device id: " + this.DeviceId);
					APPDebug.Log("Player id: " + this.playerId);
					APPDebug.Log("Session key received: " + !string.IsNullOrEmpty(this.sessionKey));
					
					if (loginDictionary.ContainsKey("numSessions"))
					{
						this.sessionNumber = (long)loginDictionary["numSessions"];
					}
					
					APPDebug.Log("subscription: " + (string)loginDictionary["subscription"]);
					Singleton<SubscriptionsManager>.Instance.Initialise(loginDictionary);	
					
					this.GetComponent<StateMachine>().SendEvent("Success");
				});
			
			login_request.AddField("deviceId", this.DeviceId);
			login_request.AddField("playerId", this.playerId);
			login_request.AddField("version", Session.version);
			
			Singleton<HTTPRequestManager>.Instance.AddRequest(login_request, true);
		}
		else if (change.To == "KickedOut")
		{
			string serverError = "SESSION_SERVER_ERROR";
			if(change.EventTrigger == "DownloadFailed" )
			{
				serverError = "SESSION_DOWNLOAD_FAILED";
			}
			else if(change.EventTrigger == "Banned" )
			{
				serverError = "SERVER_CHEATER_BANNED";
			}
			
			Singleton<ConnectingUI>.Instance.CancelAll();
			Singleton<ConnectingUI>.Instance.Enabled = false;
			Singleton<MessageBoxManager>.Instance.Enqueue(Singleton<LocalisationManager>.Instance.GetLocalisedText(serverError), true,
			                                              new List<MessageBox.ButtonData>()
			{
				new MessageBox.ButtonDataAction("FE_OK".Localise(), delegate(MessageBox.ButtonData o)
				{
					Singleton<ConnectingUI>.Instance.Enabled = true;
					Reboot();
				}, MessageBox.ButtonData.ButtonType.Generic)							                                                      
			}
			                                              );
			APPDebug.Log(APPDebug.Category.Network, "You have been kicked out!!!! (Event trigger: "+change.EventTrigger + ")");
		}
		else if (change.To == "RecoverableDisconnect")
		{
			Singleton<ConnectingUI>.Instance.CancelAll();
			Singleton<ConnectingUI>.Instance.Enabled = false;
			
			string msg = "SESSION_CANNOT_CONNECT";
			
			if (change.EventTrigger == "Maintenance")
			{
				msg = "UI_SERVERS_DOWN_FOR_MAINTENANCE";
			}
			
			Singleton<MessageBoxManager>.Instance.Enqueue(msg.Localise(), false,
			                                              new List<MessageBox.ButtonData>()
			                                              {
																new MessageBox.ButtonDataAction("FE_RETRY".Localise(), delegate(MessageBox.ButtonData x)
																	{
																	Singleton<ConnectingUI>.Instance.Enabled = true;																							
																	GetComponent<StateMachine>().SendEvent("Resume");
																    }, MessageBox.ButtonData.ButtonType.Generic)							                                                      
			                                              }
			                                              );
			APPDebug.Log(APPDebug.Category.Network, "You are disconnected, but you can retry!!!!");
		}
		else if (change.To == "ForceUpgrade")
		{
			Singleton<ConnectingUI>.Instance.CancelAll();
			Singleton<MessageBoxManager>.Instance.Enqueue(Singleton<LocalisationManager>.Instance.GetLocalisedText("SESSION_FORCE_UPGRADE"), false,
			                                              new List<MessageBox.ButtonData>()
			{
				new MessageBox.ButtonDataAction("FE_OK".Localise(), delegate(MessageBox.ButtonData x)
				{
					Application.OpenURL("market://details?id=com.kongregate.mobile.battlehand.google");
				}, MessageBox.ButtonData.ButtonType.Generic)							                                                      
			}
			                                              );
			APPDebug.Log(APPDebug.Category.Network, "You are using an unsupported version!!!!");
		}
		
		if (change.To == "LoggedIn")
		{	
			if (this.ShouldPopConnectingUI)
			{
				Singleton<ConnectingUI>.Instance.Pop();
				this.ShouldPopConnectingUI = false;
			}
			
			Singleton<ConfigPatchManager>.Instance.ServerPatchesReady = true;
			
			GameFlow.Instance.GetComponent<StateMachine>().SendEvent("SessionStarted");
			Singleton<HTTPRequestManager>.Instance.SetLoggedInMode();
			
			//If reconnecting, send a heart beat immediately
			if (change.From == "Reconnect")
			{
				HTTPRequest request = new HTTPRequest(new System.Uri(Singleton<Session>.Instance.GetUri("v1/player/heartbeat") ), 
					HTTPMethods.Post,				
					(request_here, response) => 
					{
							//Nothing to do here
					});
				request.AddField("player", this.PlayerId);
				request.AddField("sessionKey", this.SessionKey);
				
				Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);			
			}
		}
	}
	
	void OnApplicationPause( bool pause )
	{
		Chat.OnApplicationPause(pause);
		
		if( pause == true )
		{
			this.pauseState = this.GetComponent<StateMachine>().CurrentState;
			this.pauseTime = Time.realtimeSinceStartup;
			
			this.GetComponent<StateMachine>().SendEvent( "Pause" );
		}
		else
		{
			Session.ShouldCheckSocialAccountProgress = true;
			
			if( this.pauseState == "KickedOut" || this.pauseState == "RecoverableDisconnect" )
			{
				return;
			}
			
			if( this.pauseState == "ForceUpgrade" )
			{
				Singleton<Session>.Instance.Reboot();
				return;
			}
			this.GetComponent<StateMachine>().SendEvent( "Resume" );	
		}
	}
	
	public void SetKongregatePlayerId() {
		string playerId = KongregateAPI.GetAPI().Analytics.GetAutoStringProperty("player_id");

        if (!string.IsNullOrEmpty(playerId)) {
				APPDebug.Log(APPDebug.Category.Network, "KONGREGATE PLAYER ID: " + playerId);

				HTTPRequest request = new HTTPRequest(new System.Uri(Singleton<Session>.Instance.GetUri("v1/player/kongplayerid")), 
					HTTPMethods.Post,				
					(request_here, response) => { APPDebug.Log(APPDebug.Category.Network, response.DataAsText); });
				request.AddField("player", this.PlayerId);
				request.AddField("sessionKey", this.SessionKey);
				request.AddField("kong_player_id", playerId);
				
				Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);
		}
	}
	
	#endregion
}
