/*
 * Displays one guild war log entry as message text, an optional guild crest, an action button and
 * a relative timestamp. The Message setter fills the fields, Update refreshes dynamic text and the
 * age every frame, and ActivateUI and DeactivateUI toggle the panel. Each of these steps ends with
 * activation.Update, so the conditions registered in Start are checked again.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class GuildWarBattleInfoUI : MonoBehaviour
{
	public GameObject ui;

	public Text message;

	public GuildCrest crest;

	public Button button;

	public GameObject dummy;

	public TMPro.TextMeshProUGUI timestamp;

	private GuildWarController.LogItemMessage infoMessage;

	private bool active;

	private ActivationController activation = new ActivationController();

	private void Start()
	{
		if (button != null)
		{
			// The button is registered only when it is assigned. Its condition needs an open
			// request with no archetype or donor yet, made by someone other than the local player.
			activation.Add(button.gameObject, () => (infoMessage.request != null) && (infoMessage.request.archetypeId == null) && (infoMessage.request.donorId == null) && infoMessage.request.requesterId != Singleton<Session>.Instance.PlayerId, false);
		}
		// The timestamp needs the panel active, a positive timestamp and a Battle, Brag or
		// ArchetypeRequest entry.
		activation.Add(timestamp.gameObject, () => active && (infoMessage != null) && infoMessage.timestamp > 0 && (infoMessage.messageType == GuildWarController.LogItemMessage.MessageType.Battle || infoMessage.messageType == GuildWarController.LogItemMessage.MessageType.Brag || infoMessage.messageType == GuildWarController.LogItemMessage.MessageType.ArchetypeRequest), false);
	}

	public void ActivateUI()
	{
		ui.SetActive(true);
		// The flag is set before activation.Update so that the timestamp condition sees the new
		// state; DeactivateUI keeps the same order.
		active = true;
		activation.Update();
	}

	public void DeactivateUI()
	{
		ui.SetActive(false);
		active = false;
		activation.Update();
	}

	public GuildWarController.LogItemMessage Message
	{
		get
		{
			return infoMessage;
		}
		set
		{
			infoMessage = value;
			message.text = infoMessage.message;
			// A -1 in any crest part means no crest, so both the crest and its placeholder object
			// are hidden.
			if (infoMessage.crest_bg != -1 && infoMessage.crest_bgBorder != -1 && infoMessage.crest_icon != -1)
			{
				crest.Set(infoMessage.crest_bg, infoMessage.crest_bgBorder, infoMessage.crest_icon);
			}
			else
			{
				crest.gameObject.SetActive(false);
				dummy.SetActive(false);
			}
			if (infoMessage.timestamp > 0)
			{
				timestamp.text = GetTimestampString(infoMessage.timestamp);
			}
			activation.Update();
		}
	}

	private void Update()
	{
		if (infoMessage != null && infoMessage.dynamicMessage != null)
		{
			GuildWarController.LogItemMessage logItemMessage = infoMessage;
			// Entries with a dynamicMessage are re-rendered each frame and the text is written
			// back, so the Message getter returns what is on screen.
			string message = infoMessage.dynamicMessage();
			this.message.text = message;
			logItemMessage.message = message;
		}
		if (infoMessage.timestamp > 0)
		{
			timestamp.text = GetTimestampString(infoMessage.timestamp);
		}
		activation.Update();
	}

	private string GetTimestampString(long milliseconds)
	{
		// The input is Unix time in milliseconds. Ages under one minute, and future times, show 0
		// minutes; after that come whole minutes under an hour, whole hours under a day, and whole
		// days beyond. For example, 90 minutes gives TotalHours 1.5, floored to 1 and still under
		// a day, so the hours text shows 1.
		TimeSpan timeSpan = DateTime.UtcNow - FromUnixTime(milliseconds);
		string result = string.Format("GUILD_TIMESTAMP_MINUTES".Localise(), 0);
		if (Mathf.Floor((float)timeSpan.TotalSeconds) <= 0f)
		{
			result = string.Format("GUILD_TIMESTAMP_MINUTES".Localise(), 0);
		}
		else if (Mathf.Floor((float)timeSpan.TotalMinutes) <= 0f)
		{
			result = string.Format("GUILD_TIMESTAMP_MINUTES".Localise(), 0);
		}
		else if (Mathf.Floor((float)timeSpan.TotalHours) <= 0f)
		{
			result = string.Format("GUILD_TIMESTAMP_MINUTES".Localise(), (int)Mathf.Floor((float)timeSpan.TotalMinutes));
		}
		else if (Mathf.Floor((float)timeSpan.TotalDays) <= 0f)
		{
			result = string.Format("GUILD_TIMESTAMP_HOURS".Localise(), (int)Mathf.Floor((float)timeSpan.TotalHours));
		}
		else
		{
			result = string.Format("GUILD_TIMESTAMP_DAYS".Localise(), (int)Mathf.Floor((float)timeSpan.TotalDays));
		}
		return result;
	}

	private DateTime FromUnixTime(long milliseconds)
	{
		return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milliseconds);
	}
}
