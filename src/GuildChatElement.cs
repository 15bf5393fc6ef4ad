/*
 * Shows how long ago a guild chat message was sent, as a localised minutes, hours or days label.
 * GuildChatElement supplies the message text and, through GetTimeStamp, its timestamp, and
 * assigning Message draws the label at once. After that, Update checks about once a minute of
 * level time and redraws only when the age's whole minute, hour or day count has grown.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

public abstract class GuildChatBase : MonoBehaviour {
    protected TimeSpan lifeTime;
    public TextMeshProUGUI timeStampText;
    protected abstract long GetTimeStamp();
    protected void UpdateTimeStamp() {
        // Server seconds are scaled to milliseconds before the timestamp is subtracted; server
        // time 1000 and timestamp 880000 give 120000 ms, two minutes, so the minutes format gets
        // 2.
        lifeTime = TimeSpan.FromMilliseconds(Singleton<Shop>.Instance.ServerTimeSeconds * 1000 - GetTimeStamp());
        // Recording the refresh minute here makes Update wait for the next one.
        lastRefreshMinutes = Mathf.RoundToInt(Time.timeSinceLevelLoad / 60f);
        if (timeStampText) {
            var stampString = " ";
            if (GetTimeStamp() == 0) stampString = ' '.ToString();    
            else if (Mathf.FloorToInt((float) lifeTime.TotalSeconds) <= 0) stampString = ' '.ToString();
            else if (Mathf.FloorToInt((float) lifeTime.TotalMinutes) <= 0) stampString = ' '.ToString();
            else if (Mathf.FloorToInt((float) lifeTime.TotalHours) <= 0) stampString = 
                string.Format("GUILD_TIMESTAMP_MINUTES".Localise(), Mathf.FloorToInt((float) lifeTime.TotalMinutes));
            else if (Mathf.FloorToInt((float) lifeTime.TotalDays) <= 0) stampString = 
                string.Format("GUILD_TIMESTAMP_HOURS".Localise(), Mathf.FloorToInt((float) lifeTime.TotalHours));
            else {
                stampString = string.Format("GUILD_TIMESTAMP_DAYS".Localise(),Mathf.FloorToInt((float) lifeTime.TotalDays));
            }
            if (stampString == string.Empty) {
                if (timeStampText.gameObject.activeSelf) timeStampText.gameObject.SetActive(false);
            } else {
                if (!timeStampText.gameObject.activeSelf) timeStampText.gameObject.SetActive(true);
                if (timeStampText.text != stampString) {
                    timeStampText.text = stampString;
                }
            }
        }
    }

    private int lastRefreshMinutes;
    public virtual void Update() {
        // Level time is rounded to whole minutes, so the rest runs at most once per change of that
        // value.
        var currentRefreshMinutes = Mathf.RoundToInt(Time.timeSinceLevelLoad / 60f);
        if (currentRefreshMinutes == lastRefreshMinutes) return;
        lastRefreshMinutes = Mathf.RoundToInt(Time.timeSinceLevelLoad / 60f);
        var refreshedLifeTime = TimeSpan.FromMilliseconds(Singleton<Shop>.Instance.ServerTimeSeconds * 1000 - GetTimeStamp());
        // Redraws only when the age has reached a new whole minute, hour or day compared with the
        // age last drawn.
        if (Mathf.Floor((float) refreshedLifeTime.TotalMinutes) > Mathf.Floor((float) lifeTime.TotalMinutes)) {
            UpdateTimeStamp();
        } else if (Mathf.Floor((float) refreshedLifeTime.TotalHours) > Mathf.Floor((float) lifeTime.TotalHours)) {
            UpdateTimeStamp();
        } else if (Mathf.Floor((float) refreshedLifeTime.TotalDays) > Mathf.Floor((float) lifeTime.TotalDays)) {
            UpdateTimeStamp();
        }
    }

}

public class GuildChatElement : GuildChatBase {

    public Text playerName;
    public Text message;

    public string PlayerName {
        set {
            playerName.text = value + ":";
        }
    }
    
    private GuildController.ChatItemMessage chatMessage;
    public GuildController.ChatItemMessage Message {
        set {
            chatMessage = value;
            message.text = value.Message.message;

            lifeTime = TimeSpan.FromMilliseconds(Singleton<Shop>.Instance.ServerTimeSeconds * 1000 - chatMessage.TimeStamp);
            UpdateTimeStamp();
        }
    }

    protected override long GetTimeStamp() {
        // Before a message is assigned this is 0, which UpdateTimeStamp treats as having no
        // timestamp.
        return chatMessage != null ? chatMessage.TimeStamp : 0;
    }
}
