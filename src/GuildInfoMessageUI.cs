/*
 * Shows a guild chat info line and its age. Setting Message picks the text: the plain message when
 * data is empty, otherwise the message is read as a JSON string list whose first entry is a
 * localisation key and the rest format arguments. Any parse failure falls back to the raw message.
 * It then sets the inherited lifeTime from server time and refreshes the shown timestamp.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class GuildInfoMessageUI : GuildChatBase
{
    public Text message;
    private GuildController.ChatItemMessage chatMessage;

    public GuildInfoMessageUI()
    {
    }

    public GuildController.ChatItemMessage Message
    {
        set
        {
            chatMessage = value;
            string message_to_use = string.Empty;

            if(value.Message.data == string.Empty)
            {
                message_to_use = value.Message.message;
            }
            else
            {
                try
                {
                    // This means we are using a localised string from the server
                    List<string> data = JsonConvert.DeserializeObject<List<string>>(value.Message.message);
                    // One to four entries are handled, so ["KEY","x"] gives KEY localised and
                    // formatted with x. An empty list or more than four entries leaves the text
                    // empty.
                    if (data.Count == 1)
                    {
                        message_to_use = data[0].Localise();
                    }
                    else if (data.Count == 2)
                    {
                        message_to_use = string.Format(data[0].Localise(), data[1]);
                    }
                    else if (data.Count == 3)
                    {
                        message_to_use = string.Format(data[0].Localise(), data[1], data[2]);
                    }
                    else if(data.Count == 4)
                    {
                        message_to_use = string.Format(data[0].Localise(), data[1], data[2], data[3]);
                    }
                    
                }
                catch (Exception)
                {
                    message_to_use = value.Message.message;
                }
            }

            message.text = message_to_use;
            // Server time is in seconds and TimeStamp is in milliseconds. For example, a server
            // time of 1000 s and a stamp of 995000 ms give an age of 5 seconds.
            lifeTime = TimeSpan.FromMilliseconds((Singleton<Shop>.Instance.ServerTimeSeconds * 1000L) - chatMessage.TimeStamp);

            UpdateTimeStamp();
        }
    }

    protected override long GetTimeStamp()
    {
        // Returns 0 until a message has been assigned.
        return chatMessage != null ? chatMessage.TimeStamp : 0L;
    }
}
