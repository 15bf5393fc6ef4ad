using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using BestHTTP;
using UnityEngine;
using UnityEngine.UI;
using Onboarding;

public class MailBoxUI : Singleton<MailBoxUI>
{
	public GameObject ui;
	public GameObject alertPip;
	public GameObject mailList;
	public GameObject mailButtonPrefab;
	public RectTransform mailListScroll;
	public Scrollbar mailScrollBar;

	public Sprite normalMessageImage;
    public Sprite readMessageImage;
    public Sprite giftMessageImage;
    public Sprite evilMessageImage;
	
	// Whether this should be 'unlocked' in time for a particular onboarding step
	public OnboardingStep stepToUnlock;

	public class Message {
		public string id;
		public string title;
		public string text;
		[JsonConverter (typeof (StringEnumConverter))]
		public MessageScroll.EMessageType messageType;
		public Dictionary<string, int> rewards;
		public List<string> platforms;
		public int secondsLeft;
		
		// Set at runtime
		public bool read;
		public bool isLocal;
		public bool isGuildMessage;
		public long timeStamp;
	};

	private Dictionary<string, Message> messages = new Dictionary<string, Message>();

	protected override bool Persistent { get { return false; } }

	private ActivationController activation = new ActivationController();

	void Start()
	{
		activation.Add(ui, () => GetComponent<StateMachine>().CurrentState != "Inactive");
		activation.Add(alertPip, () => HasUnreadMail());

		RealtimeManager realtimeManager = gameObject.AddComponent<RealtimeManager>();
		realtimeManager.Add(DecrementSecondsLeft);
	}

	public bool HasUnreadMail() {
		foreach (Message message in messages.Values) {
			if (!message.read) {
				return true;
			}
		}
		return false;
	}

	void Update()
	{
		activation.Update();

		float sizeOfScroll = LayoutUtility.GetPreferredHeight(mailList.transform as RectTransform);
		mailScrollBar.gameObject.SetActive(sizeOfScroll>mailListScroll.rect.height);
		
		// Once we have data, show ourselves
		if (opening && pulledGuild && pulledInbox) {
			opening = false;
			pulledGuild = false;
			pulledInbox = false;
			ConnectingUI.Instance.Pop ();
			GetComponent<StateMachine>().SendEvent("Activate");
		}
	}

	private void DecrementSecondsLeft(int seconds) {
		bool bPulled = false;
		foreach(var kvp in messages) {
			Message message = kvp.Value;
			
			if (message.secondsLeft>0) {
				message.secondsLeft -= seconds;
				if (message.secondsLeft <= 0) {
					bPulled = true;
				}
			}
		}
		
		if (bPulled) {
			Pull();
		}
	}

    public bool IsValidToShow()
    {
		if (stepToUnlock && !Session.Instance.Player.HasCompletedOnboardingStep(stepToUnlock)) {
			return false;
		}
    
        return true;
    }

	bool pulledInbox = false;
	bool pulledGuild = false;
	bool opening = false;
	public void Open() {
		pulledInbox = false;
		pulledGuild = false;
		opening = true;

		ConnectingUI.Instance.Push ();

		// Request data
		Pull ();
	}

    public void Pull()
    {
		messages.Clear ();

		string actionUri = string.Format("v1/inbox/get?player={0}",
			Session.Instance.PlayerId);

		HTTPRequest request = new HTTPRequest(new System.Uri(Session.Instance.GetUri(actionUri)),
			BestHTTP.HTTPMethods.Get,
			(req, response) =>
            {
				List<Message> serverMessages = JsonConvert.DeserializeObject<List<Message>>(response.DataAsText);

				//Load in the local messages
				foreach (MailMessage localMessage in Singleton<MailMan>.Instance.messages)
				{
					if (localMessage.ArePrerequisitesMet())
					{
						Message message = new Message();
						message.title = localMessage.titleTag;
						message.text = localMessage.textTag;
						message.messageType = localMessage.messageType;
						message.isLocal = true;
						message.id = localMessage.Id;
						message.read = Session.Instance.Player.HasStoredID(localMessage.Id);
						messages[localMessage.Id] = message;
					}
				}

				// Add in the received messages
				foreach( Message serverMessage in serverMessages ) {
					if( serverMessage == null  ) {
						continue;
					}

					if (serverMessage.platforms != null && serverMessage.platforms.Count > 0) {
						string uiPlatform = string.Empty;
#if UNITY_IOS || UNITY_TVOS
						uiPlatform = "ios";
#elif UNITY_ANDROID
						uiPlatform = "android";
#elif UNITY_WINDOWS
						uiPlatform = "windows";
#elif UNITY_WEBGL
						uiPlatform = "webgl";
#endif
						if (uiPlatform != null && uiPlatform != string.Empty && !serverMessage.platforms.Contains(uiPlatform)) {
							continue;
						}
					}

					if (serverMessage.rewards != null && serverMessage.rewards.Count > 0) {
						serverMessage.messageType = MessageScroll.EMessageType.Gift;
					}

					messages[serverMessage.id] = serverMessage;
				}

				if (pulledGuild && MailBoxUI.Instance != null && MailBoxUI.Instance.gameObject != null) {
					Refresh();
				}
				pulledInbox = true;
			}
		);
		
		Singleton<HTTPRequestManager>.Instance.AddRequest(request);

		GuildController.Instance.Pull( () => {
			pulledGuild = true;
			// Read guild messages
			if (GuildController.Instance.PlayerGuild != null)
			{
				foreach (GuildMessage guildMessage in GuildController.Instance.PlayerGuild.messages)
				{
					Message message = new Message();
					message.title = "GUILD_MESSAGE_ALL_TITLE";
					message.text = guildMessage.content;
					message.messageType = MessageScroll.EMessageType.Generic;
					message.isLocal = false;
					message.id = guildMessage.id;
					message.read = Session.Instance.Player.HasStoredID(guildMessage.id);
					message.isGuildMessage = true;
					message.timeStamp = guildMessage.timeStamp;
					messages[guildMessage.id] = message;
				}
			}

			if (pulledInbox && MailBoxUI.Instance != null && MailBoxUI.Instance.gameObject != null) {
				Refresh();
			}

		}, false );
	}

	public void AddGuildMessages( List<GuildMessage> guild_messages ) {
		HashSet<string> currentGuildMessages = new HashSet<string>();
		foreach(var kvp in messages) {
			if (kvp.Value.isGuildMessage) {
				currentGuildMessages.Add(kvp.Key);
			}
		}

		bool bUpdated = false;
		foreach( GuildMessage guildMessage in guild_messages ) {
			if (!currentGuildMessages.Contains(guildMessage.id)) {
				bUpdated = true;
				Message message = new Message();
				message.title = "GUILD_MESSAGE_ALL_TITLE";
				message.text = guildMessage.content;
				message.messageType = MessageScroll.EMessageType.Generic;
				message.isLocal = false;
				message.id = guildMessage.id;
				message.read = Session.Instance.Player.HasStoredID(guildMessage.id);
				message.isGuildMessage = true;
				message.timeStamp = guildMessage.timeStamp;
				messages[guildMessage.id] = message;
			}
		}

		if (bUpdated) {
			Refresh();
		}
	}
	
    private void Refresh()
    {
		// Remove old inbox messages
		foreach (Transform buttonTransform in mailList.transform)
		{
			GameObject.Destroy(buttonTransform.gameObject);
		}
		
		// Re-add messages

		List<Message> messageValues = new List<Message>(messages.Values);

		// Unread messages are kept at the top
		messageValues.Sort((x,y)=>{
			if (x==y) {
				return 0;
			}

			if (x.read != y.read) {
				return x.read?1:-1;
			}

			if (x.isLocal != y.isLocal) {
				return y.isLocal?-1:1;
			}

			if (x.isGuildMessage != y.isGuildMessage) {
				return y.isGuildMessage?-1:1;
			}

			if (x.isGuildMessage && y.isGuildMessage) {
				return x.timeStamp<y.timeStamp?1:-1;
			}

			return 0;
		});

		foreach (Message message in messageValues)
		{
			GameObject buttonObject = GameObject.Instantiate(mailButtonPrefab);
			buttonObject.transform.SetParent(mailList.transform, false);
			MailButton mailButton = buttonObject.GetComponent<MailButton>();
			if(mailButton)
			{
				mailButton.Message = message;

				switch (message.messageType)
				{
				case MessageScroll.EMessageType.Generic:
					if (message.read)
					{
						mailButton.BG.sprite = readMessageImage;
					}
					else
					{
						mailButton.BG.sprite = normalMessageImage;
					}
					break;
				case MessageScroll.EMessageType.Gift:
					mailButton.BG.sprite = giftMessageImage;
					break;
				case MessageScroll.EMessageType.Evil:
					mailButton.BG.sprite = evilMessageImage;
					if (message.read) 
					{
						mailButton.BG.material = Globals.UIDesaturationMaterial;
					}
					else 
					{
						mailButton.BG.material = null;
					}
					break;
				}

				mailButton.GetComponent<Button>().onClick.AddListener(() => {
					mailButton.OpenMail();
				});
			}
		}
	}

	private void GiveReward(string reward_type, int amount)
	{
		if (reward_type == "gold")
		{
			Session.Instance.Player.Gold += amount;
			Session.Instance.Player.TotalGoldEarned += amount;
		}
		else if (reward_type == "gems")
		{
			Session.Instance.Player.Gems += amount;
			Session.Instance.Player.TotalGemsEarned += amount;
		}
	}

	public void Collect(string message_id)
	{
		// Find message
		if (messages.ContainsKey(message_id))
		{
			Message message = messages[message_id];
			if (message != null)
			{
				if (!message.isLocal && !message.isGuildMessage)
				{
					ConnectingUI.Instance.Push();

					string actionUri = string.Format("v1/inbox/collect?player={0}&message={1}",
						Session.Instance.PlayerId, 
						message_id);

					HTTPRequest request = new HTTPRequest(new System.Uri(Session.Instance.GetUri(actionUri)),
						HTTPMethods.Post,
						(req, response) =>
						{
							if (response != null && response.IsSuccess)
							{
								foreach (var kvp in message.rewards)
								{
									GiveReward(kvp.Key, kvp.Value);
								}
							}
							ConnectingUI.Instance.Pop();
							Pull();
						}
					);

					request.AddField("player", Session.Instance.PlayerId);
					request.AddField("message", message_id);

					Singleton<HTTPRequestManager>.Instance.AddRequest(request);
				}
			}
		}
	}

    public void Read(string message_id)
    {
        // Find message
        if (messages.ContainsKey(message_id))
        {
            Message message = messages[message_id];
            if (message != null)
            {
				if (message.isLocal || message.isGuildMessage)
				{
					message.read = true;
					Refresh();
					Session.Instance.Player.StoreID(message.id);
				}
                else if (!message.read)
                {
					message.read = true;
					Refresh();

					string actionUri = string.Format("v1/inbox/markasread?player={0}&message={1}", 
						Session.Instance.PlayerId,
						message_id);

					HTTPRequest request = new HTTPRequest(new System.Uri(Session.Instance.GetUri(actionUri)),
						HTTPMethods.Post,
						(req, response) =>
					    {
							message.read = true;
					    }
					);
				    request.AddField("player", Session.Instance.PlayerId);
				    request.AddField("message", message_id);

                    Singleton<HTTPRequestManager>.Instance.AddRequest(request);
                }
            }
        }
    }
}
