/*
 * Queues signed HTTP requests, sends them from Update, and resends or drops them depending on how
 * each attempt ends. AddRequest signs a request with an HMAC-SHA256 header and wraps its callback,
 * so the caller's callback runs only when HandleResponse accepts the response. HandleResponse
 * updates the retry counters of the entries in the requests list and raises events on the
 * Session's state machine. SendRequests then removes exhausted and successful entries, and sends
 * the rest once the retry gap has passed and the current mode allows them. Any change to a queued
 * body or query must be followed by re-signing, as UpdateSessionKey does.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BestHTTP;
using System.Text.RegularExpressions;

public class HTTPRequestManager : Singleton<HTTPRequestManager>, IConfigResource
{
	/// <summary>
	/// Queue entry holding one request and its retry bookkeeping. HandleResponse raises the
	/// counters, and HandleResponse and SendRequests compare them against the manager's current
	/// limits.
	/// </summary>
	private class RetryRequest
	{
		public int retries = 0;
		public int networkFailures = 0;
		public BestHTTP.HTTPRequest request;
		public bool inFlight = false;
		public bool checkServerSignature = true;
		/// <summary>
		/// The value is read from the singleton when the entry is built, so the singleton must
		/// already exist. With a 20-second gap the value starts at -20, and any time t &gt;= 0
		/// gives t - (-20) &gt;= 20.
		/// </summary>
		public float lastRetryTime = -Singleton<HTTPRequestManager>.Instance.minSecondsBetweenRetries; // We want to start sending the request immediately, so start out as if we've waited enough time.
	};
	
	public int maxRequestRetries = 3;
	public int minSecondsBetweenRetries = 20;
	public int maxNetworkFailures = 1;
	
	/// <summary>
	/// Key for the HMAC that GetValidationHash uses both to sign outgoing requests and to check
	/// response signatures.
	/// </summary>
	private byte[] serverKey = System.Text.Encoding.UTF8.GetBytes("SERVER_SIGNING_KEY_PLACEHOLDER");
	private string headerName = "X-APP-Sign";
	[SerializeField] private ConfigId configId = null;
	private string mode = "connect";
	
	/// <summary>
	/// Pending and in-flight requests. Entries leave only through the removals in SendRequests or
	/// through ClearPendingRequests.
	/// </summary>
	private List<RetryRequest> requests = new List<RetryRequest>();
	
	/// <summary>
	/// In connection-check mode SendRequests sends only the always-allowed requests. It tolerates
	/// up to 10 network failures and 10 retries, with a 1-second gap between attempts.
	/// </summary>
	public void SetCheckConnectionMode()
	{
		mode = "connect";
		maxRequestRetries = 10;
		minSecondsBetweenRetries = 1;
		maxNetworkFailures = 10;
	}
	
	/// <summary>
	/// Login mode sends everything except the packet-execute path, and a single network failure
	/// already raises NetworkFailure.
	/// </summary>
	public void SetLoginMode()
	{
		mode = "login";
		maxRequestRetries = 3;
		minSecondsBetweenRetries = 20;
		maxNetworkFailures = 1;
	}
	
	/// <summary>
	/// Logged-in mode sends every queued request.
	/// </summary>
	public void SetLoggedInMode()
	{
		mode = "loggedin";
		maxRequestRetries = 3;
		minSecondsBetweenRetries = 20;
		maxNetworkFailures = 1;
	}

#region Config

	/// <summary>
	/// Patchable copy of the three retry limits. GetConfig and LoadConfig move values between it
	/// and the manager's fields.
	/// </summary>
	private class HTTPRequestManagerConfig : ConfigBase
	{
		public int maxRequestRetries;
		public int minSecondsBetweenRetries;
		public int maxNetworkFailures = 1;
	}

	/// <summary>
	/// Replaces whatever the caller passed with a fresh config object filled from the current field
	/// values.
	/// </summary>
	public void GetConfig( ref ConfigBase o )
	{
		o = new HTTPRequestManagerConfig();

		HTTPRequestManagerConfig c = o as HTTPRequestManagerConfig;
		c.maxRequestRetries = maxRequestRetries;
		c.minSecondsBetweenRetries = minSecondsBetweenRetries;
		c.maxNetworkFailures = maxNetworkFailures;
	}

	/// <summary>
	/// A mode setter called later overwrites the loaded limits.
	/// </summary>
	public void LoadConfig( object o )
	{
		HTTPRequestManagerConfig c = o as HTTPRequestManagerConfig;
		maxRequestRetries = c.maxRequestRetries;
		minSecondsBetweenRetries = c.minSecondsBetweenRetries;
		maxNetworkFailures = c.maxNetworkFailures;
	}

	/// <summary>
	/// Returns null when no ConfigId has been assigned.
	/// </summary>
	public string Id { get { return configId == null ? null : configId.Value; } }
	
	public void ResetId() 
	{ 
		configId = new ConfigId();
		configId.ResetValue();
	}
	
	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, so the component gets
	/// a fresh id.
	/// </summary>
	void Reset()
	{
		ResetId();
	}

#endregion
	
	/// <summary>
	/// Patches are applied after base.Awake has registered the singleton, and they can override the
	/// default retry limits.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();

		ApplyConfigPatches();
	}

	public void ApplyConfigPatches() 
	{
		if( ConfigPatchManager.Instance != null )
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<HTTPRequestManagerConfig>( this, false );
		}
	}

	/// <summary>
	/// Does not send anything: the request is signed and queued, then sent by the next SendRequests
	/// call from Update. The signature covers the body or query as it stands now, so the request
	/// must be fully built before it is added.
	/// </summary>
	public void AddRequest(BestHTTP.HTTPRequest req, bool check_server_signature = true)
	{
		OnRequestFinishedDelegate callback = req.Callback;
		
		req.AddHeader(headerName, GetValidationHash(GetHashableStringFromRequest(req)));
		
		RetryRequest retry_request = new RetryRequest();
		
		retry_request.checkServerSignature = check_server_signature;
		
		// Every attempt, including retries and aborts, goes through HandleResponse. The caller
		// sees only the responses it accepts.
		req.Callback = (BestHTTP.HTTPRequest request, BestHTTP.HTTPResponse response) =>
		{
			if(HandleResponse(retry_request, response))
			{
				callback(request, response);
			}
		};
		
		retry_request.request = req;
		
		requests.Add(retry_request);
	}
	
	/// <summary>
	/// Drops and aborts every queued request except packet executions, which stay queued. Because
	/// the aborted entries are no longer in the list, HandleResponse takes its first branch for
	/// them and their callers' callbacks are not called.
	/// </summary>
	public void ClearPendingRequests()
	{
		// Matching entries are collected before removal so they can still be aborted afterwards.
		List<RetryRequest> retries = requests.FindAll(x => x.request.CurrentUri.PathAndQuery != "/v1/packet/execute");
		
		requests.RemoveAll(x => x.request.CurrentUri.PathAndQuery != "/v1/packet/execute");
		
		foreach(RetryRequest r in retries)
		{
			r.request.Abort();
		}
	}
	
	/// <summary>
	/// Rewrites the session key in every queued request and re-signs it. It uses the same three
	/// body kinds as GetHashableStringFromRequest.
	/// </summary>
	public void UpdateSessionKey(string sessionKey)
	{
		requests.ForEach(req =>
		{
			BestHTTP.HTTPRequest r = req.request;
			
			// A GET gets a new HTTPRequest built from the rewritten path and query, with the same
			// method and wrapped callback. For example, ?sessionKey=abc&x=1 becomes
			// ?sessionKey=NEW&x=1, and a bare sessionKey= also matches because the group is
			// optional.
			if(r.MethodType.ToString().ToUpper() == "GET")
			{
				string regex = "sessionKey=(\\w+)?";
				string replacement = "sessionKey=" + sessionKey;

				Regex rgx = new Regex(regex);
				
				r = new BestHTTP.HTTPRequest(new System.Uri(Singleton<Session>.Instance.GetUri(rgx.Replace(r.CurrentUri.PathAndQuery, replacement))), r.MethodType, r.Callback);
			}
			else if(req.request.RawData != null)
			{
				// Raw JSON bodies are parsed, given the new key, and serialised again, so
				// the signature below must be computed after this step.
				JObject p = JObject.Parse(Encoding.UTF8.GetString(r.RawData));
				
				p["sessionKey"] = sessionKey;
				
				r.RawData = Encoding.UTF8.GetBytes(p.ToString(Formatting.None));
			}
			else
			{
				// The field is added to the form, so the entity body, and with it the signature
				// below, includes it.
				r.AddField("sessionKey", sessionKey);
			}
			
			// SetHeader replaces the earlier signature instead of adding a second header.
			r.SetHeader(headerName, GetValidationHash(GetHashableStringFromRequest(r)));
			
			// Stored back so that the wrapped callback, which reads retry_request.request, sees
			// the new request.
			req.request = r;
		
		});
	}

	/// <summary>
	/// Returns true only for a successful response whose signature passed, or whose signature check
	/// was turned off. Every other path returns false and leaves the request queued, so
	/// SendRequests either resends it or drops it; a request aborted after leaving the queue is
	/// only marked as no longer in flight.
	/// </summary>
	private bool HandleResponse(RetryRequest retry_request, BestHTTP.HTTPResponse response)
	{
		// Starts as accepted, and each failure path below clears it.
		bool response_handled_by_us = true;
		
		// A request aborted after being dropped from the queue is not a network failure.
		if(retry_request.request.State == HTTPRequestStates.Aborted && !requests.Contains(retry_request))
		{
			retry_request.inFlight = false;
			return false;
		}
		
		// Retry based on error
		
		switch( retry_request.request.State )
		{
			// Transport-level failures count both as a retry and as a network failure. They also
			// delay the next send by minSecondsBetweenRetries.
			case HTTPRequestStates.Error:
				// A non-critical error occurred in the request.
			case HTTPRequestStates.Aborted:
				// The request was successfully started, but it aborted by the client
				// an error.
			case HTTPRequestStates.ConnectionTimedOut:
				// Something occurred while we tried to establish the connection to the server.
			case HTTPRequestStates.TimedOut:
			// Retry request.
			retry_request.retries++;
			retry_request.networkFailures++;
			retry_request.inFlight = false;
			retry_request.lastRetryTime = Time.realtimeSinceStartup;
	
				response_handled_by_us = false;
				
				// With maxNetworkFailures at 1 (login and logged-in modes), the first failure and
				// every later one raise NetworkFailure. In connect mode this starts at the tenth
				// failure.
				if(retry_request.networkFailures >=  maxNetworkFailures)
				{
					Singleton<Session>.Instance.GetComponent<StateMachine>().SendEvent("NetworkFailure");
				}
				
				break;
			case HTTPRequestStates.Finished:
				// Check server signature
				if(retry_request.checkServerSignature && !CheckServerSignature(response))
				{
					APPDebug.Log("Wrong signature: " + retry_request.request.Uri);
					APPDebug.Log(response.DataAsText);
					
					Singleton<Session>.Instance.GetComponent<StateMachine>().SendEvent("Failure");
					
					retry_request.retries = maxRequestRetries;
					retry_request.inFlight = false;

					response_handled_by_us = false;
				}
				else if(!response.IsSuccess)
				{
					APPDebug.Log("Server error: " + retry_request.request.Uri);
					APPDebug.Log(response.DataAsText);
								
					// The status code decides whether to give up now (retries set to the limit) or
					// to retry after the usual gap.
					switch(response.StatusCode)
					{
						// These codes give up at once. SendRequests then removes the entry and
						// sends Failure a second time.
						case 401: // Meh - SM & Homeland
						case 404: // Object not found
						case 405:
						case 500:
						case 439: // Invalid Answer - trivia
							Singleton<Session>.Instance.GetComponent<StateMachine>().SendEvent("Failure");
							
							retry_request.retries = maxRequestRetries;
							retry_request.inFlight = false;

							response_handled_by_us = false;
							
							break;
						case 503: // Maintenance
							Singleton<Session>.Instance.GetComponent<StateMachine>().SendEvent("Maintenance");
							
							retry_request.retries = maxRequestRetries;
							retry_request.inFlight = false;

							response_handled_by_us = false;
							break;
						case 406: // Bad version
							Singleton<Session>.Instance.GetComponent<StateMachine>().SendEvent("BadVersion");
							
							retry_request.retries = maxRequestRetries;
							retry_request.inFlight = false;

							response_handled_by_us = false;
							break;
						case 423: // User is banned
							Singleton<Session>.Instance.GetComponent<StateMachine>().SendEvent("Banned");
							
							retry_request.retries = maxRequestRetries;
							retry_request.inFlight = false;

							response_handled_by_us = false;
							break;
						// A 403 is retried rather than dropped, and the session is rebooted first
						// if the state machine is in LoggedIn. The counter still grows, so
						// repeated 403s reach the limit.
						case 403: // Bad signature
							
							if(Singleton<Session>.Instance.GetComponent<StateMachine>().CurrentState == "LoggedIn")
							{
								Singleton<Session>.Instance.Reboot(); // Probably invalid session key
							}
							
							// Retry request.
							retry_request.retries++;
							retry_request.inFlight = false;
							retry_request.lastRetryTime = Time.realtimeSinceStartup;

							response_handled_by_us = false;
							break;
						case 400:
						default:
							// Retry request.
							retry_request.retries++;
							retry_request.inFlight = false;
							retry_request.lastRetryTime = Time.realtimeSinceStartup;

							response_handled_by_us = false;
							break;
					}
				}
				
				break;
		}
		
		// Cleared on every path, so the entry can be sent again once its gap has passed, unless
		// SendRequests removes it first.
		retry_request.inFlight = false;
		
		return response_handled_by_us;
	}
	
	/// <summary>
	/// Builds the text that gets signed: the path and query for GET, the raw body when one is set,
	/// otherwise the form entity body.
	/// </summary>
	private string GetHashableStringFromRequest(HTTPRequest req)
	{
		string hash_string = string.Empty;
		
		if(req.MethodType.ToString().ToUpper() == "GET")
		{
			hash_string = req.CurrentUri.PathAndQuery;
		}
		else if(req.RawData != null)
		{
			hash_string = Encoding.UTF8.GetString(req.RawData);
		}
		else
		{
			hash_string = Encoding.UTF8.GetString(req.GetEntityBody());
		}
		
		return hash_string;
	}

	/// <summary>
	/// Servers of type Local are not checked. Otherwise the response text is hashed with the same
	/// key and compared with the hex string in the header, so the two must match exactly.
	/// </summary>
	private bool CheckServerSignature( BestHTTP.HTTPResponse response )
	{
		if(Singleton<Session>.Instance.GetServerType() == Session.ServerType.Local)
		{
			return true;
		}
		
		string validationHash = response.GetFirstHeaderValue(headerName);
		return GetValidationHash(response.DataAsText) == validationHash;
	}
	
	/// <summary>
	/// Produces lowercase hexadecimal HMAC-SHA256 text, 64 characters for the 32-byte hash.
	/// </summary>
	private string GetValidationHash(string text)
	{
		HMACSHA256 hmac = new HMACSHA256(serverKey);
		byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(text));
		StringBuilder stringBuilder = new StringBuilder();
		
		for(int i = 0; i < hash.Length; i++)
		{
			stringBuilder.Append(hash[i].ToString("x2"));
		}

		return stringBuilder.ToString();
	}
	
	void Update()
	{
		SendRequests();
	}
	
	/// <summary>
	/// The order of steps matters. Exhausted entries are reported and removed first, then
	/// successful finished ones, so a completed request is never sent again by the loop below.
	/// </summary>
	private void SendRequests()
	{
		// Too many retries, abort everything.

		if(requests.Find(x => x.retries >= maxRequestRetries) != null)
		{
			APPDebug.Log("Too many retries, aborting");
			Singleton<Session>.Instance.GetComponent<StateMachine>().SendEvent("Failure");
		}
		
		requests.RemoveAll(x => x.retries >= maxRequestRetries);
		
		// Finished requests that failed stay queued, and their counters decide whether they are
		// resent or removed.
		requests.RemoveAll(x => (x.request.State == HTTPRequestStates.Finished && x.request.Response != null && x.request.Response.IsSuccess));
		
		requests.ForEach(x => {
			
			// Always send 'ping', submission version, sso update and config patch requests, otherwise it depends on the mode

			if(x.request.CurrentUri.Host == "sso.api.example" || x.request.CurrentUri.Host == "submission-version.example" || x.request.CurrentUri.PathAndQuery == "/ping" || x.request.CurrentUri.PathAndQuery.Contains("/v1/config/patch") || mode == "loggedin" || (mode == "login" && x.request.CurrentUri.PathAndQuery != "/v1/packet/execute"))
			{
				// Example: with a 20-second gap and a failure recorded at 100.0, the request waits
				// until realtimeSinceStartup reaches 120.0. The inFlight flag prevents a second
				// send while one attempt is pending.
				if(Time.realtimeSinceStartup - x.lastRetryTime >= minSecondsBetweenRetries && !x.inFlight)
				{
					x.inFlight = true;
					
					x.request.Send();
				}
			}
		});
	}
	
	/// <summary>
	/// Handles an interrupted dungeon by game mode, lets Chat shut down, then calls SendRequests
	/// once, so any queued request that is due gets sent.
	/// </summary>
	void OnApplicationQuit()
	{
		if (DungeonFlow.Instance)
		{
			StateMachine dungeonStateMachine = DungeonFlow.Instance.GetComponent<StateMachine>();

			// If we're in a dungeon and we close the app, refund the key
			if (dungeonStateMachine && dungeonStateMachine.CurrentState == "Room")
			{
				if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Campaign ||
					DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Challenge)
				{
					DungeonFlow.Instance.PayKeysForDungeon(true);
				}
				else if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Pit)
				{
					Pit.Instance.OnQuit();
				}
				else if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle)
				{
					GuildWarController.Instance.OnQuit();
				}
			}
		}

		Chat.OnApplicationQuit();
		SendRequests();
	}
}
