using UnityEngine;
using System.Collections.Generic;
using BestHTTP;
using Newtonsoft.Json;

/// <summary>
/// Static guild chat over a single WebSocket. Each message is sent both live and as a server
/// command.
/// </summary>
public class Chat
{
  public class Message
  {
    public string id;
    public long timestamp;
    public string guildId;
    public string message; // The message "visible" to the player
    public string data; // Opaque blob, to be used by the game
    public string playerName;
    public string playerId;
  }

  /// <summary>
  /// Kept across pauses so resume can rejoin the same channel; LeaveGuildChat clears it.
  /// </summary>
  static private string channel; // Crew ID
  static bool connectedOnPause;

  private static BestHTTP.WebSocket.WebSocket webSocket = null;

  // Close websocket
  public static void LeaveGuildChat()
  {
    if (webSocket != null)
    {
      webSocket.Close();
      webSocket = null;
    }
    channel = null;
  }

  public static void OnApplicationPause(bool pause)
  {
    if (pause)
    {
      if (webSocket != null)
      {
        webSocket.Close();
        webSocket = null;
        // Resume reconnects only if a socket was open at pause; after LeaveGuildChat nothing
        // reconnects.
        connectedOnPause = true;
      }
    }
    else
    {
      if (connectedOnPause)
      {
        connectedOnPause = false;
        JoinGuildChat(channel);
      }
    }
  }

  public static void OnApplicationQuit()
  {
    if (webSocket != null)
    {
      webSocket.Close();
      webSocket = null;
    }
  }

  /// <summary>
  /// The session key travels in the query string. Server types not listed fall back to the local
  /// address on port 8081.
  /// </summary>
  private static System.Uri GetUri()
  {
    switch (Session.Instance.GetServerType())
    {
      case Session.ServerType.Local:
        return new System.Uri(string.Format("ws://{0}:8081/chat?channel={1}&player_id={2}&session_key={3}",
          Session.Instance.LocalServerIP, channel, Session.Instance.PlayerId, Session.Instance.SessionKey));
      case Session.ServerType.Staging:
        return new System.Uri(string.Format("wss://chat-staging.game.example/chat?channel={0}&player_id={1}&session_key={2}",
          channel, Session.Instance.PlayerId, Session.Instance.SessionKey));
      case Session.ServerType.Release:
        return new System.Uri(string.Format("wss://chat-release.game.example/chat?channel={0}&player_id={1}&session_key={2}",
          channel, Session.Instance.PlayerId, Session.Instance.SessionKey));
      case Session.ServerType.Submission:
        return new System.Uri(string.Format("wss://chat-submission.game.example/chat?channel={0}&player_id={1}&session_key={2}",
          channel, Session.Instance.PlayerId, Session.Instance.SessionKey));
      case Session.ServerType.Production:
        return new System.Uri(string.Format("wss://chat.game.example/chat?channel={0}&player_id={1}&session_key={2}",
          channel, Session.Instance.PlayerId, Session.Instance.SessionKey));
      default:
        return new System.Uri(string.Format("ws://{0}:8081/chat?channel={1}&player_id={2}&session_key={3}",
          Session.Instance.LocalServerIP, channel, Session.Instance.PlayerId, Session.Instance.SessionKey));
    }
  }

  // Pass in the GUILD ID
  public static void JoinGuildChat(string guild_id)
  {
    channel = guild_id;

    if (webSocket != null)
    {
      webSocket.Close();
    }
    webSocket = new BestHTTP.WebSocket.WebSocket(GetUri());
    webSocket.StartPingThread = true;

    webSocket.OnMessage += (BestHTTP.WebSocket.WebSocket ws, string message) =>
    {
      APPDebug.Log(APPDebug.Category.Server, "[WebSocket] " + message);
      // Live messages are forwarded only while the guild UI exists; otherwise they are dropped.
      Message msg = JsonConvert.DeserializeObject<Message>(message);

      // This means we (guild UI) are open
      if (GuildUI.Instance)
      {
        Singleton<GuildController>.Instance.OnMessageReceived(msg);
      }
    };
    webSocket.Open();

    string link = string.Format("v1/guild/getmessagesguild?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey);

    HTTPRequest request = new HTTPRequest(new System.Uri(Session.Instance.GetUri(link)), HTTPMethods.Get, (HTTPRequest req, HTTPResponse response) =>
    {
      if (response != null)
      {
        APPDebug.Log(APPDebug.Category.UI, response.DataAsText);

        // Rebuild the chat items
        if (GuildController.Instance != null)
        {
          // The list is cleared before the history below is replayed into it.
          Singleton<GuildController>.Instance.RebuildChatItems();
        }

        List<Message> messages = JsonConvert.DeserializeObject<List<Message>>(response.DataAsText);
        if (messages != null && messages.Count > 0)
        {
          APPDebug.Log(APPDebug.Category.Server, "[Chat] New messages");

          // Process messages
          for (int i = 0; i < messages.Count; ++i)
          {
            Message msg = messages[i];

            // Take care of different layout for tavern info panel
            if (GuildController.Instance)
            {
              // New pull message are sent with a data key pull
              // Old pull messages that are still in the db will have info as a data key still
              if (msg.data == "pull")
              {
                msg.data = "info";
              }

              // Empty text and an empty JSON array carry nothing to show, so they are skipped.
              if (msg.message != string.Empty && msg.message != "[]")
              {
                Singleton<GuildController>.Instance.OnMessageReceived(msg);
              }
            }
          }
        }

        if (GuildUI.Instance && GuildUI.Instance.guildInfo && GuildUI.Instance.guildInfo.SM.CurrentState == "Chat")
        {
          GuildUI.Instance.guildInfo.RebuildChatHistory();
        }

        if (GuildUI.Instance && GuildUI.Instance.guildInfo)
        {
          GuildUI.Instance.guildInfo.ActivateChatHistoryItems(true);
          GuildUI.Instance.guildInfo.JumpToBottomOfChat();
        }
      }
    });

    HTTPRequestManager.Instance.AddRequest(request);
  }

  // Publish a message to the webSocket
  public static void PublishMessage(string s)
  {
    // We have to make the connection and then publish the message over it
    Chat.Message message = new Chat.Message();
    message.message = s;
    message.data = string.Empty;
    message.playerId = Session.Instance.PlayerId;
    message.playerName = Session.Instance.Player.PlayerName;
    // JoinGuildChat must have run first, or webSocket is null here. The id, guildId and timestamp
    // fields are left unset.
    webSocket.Send(JsonConvert.SerializeObject(message));

    // Publish the same message to the server
    CommandManager.Packet p = new CommandManager.Packet();
    CommandManager.Command cmd = new CommandManager.Command()
    {
      cmd = "guild_send_chat_message",
      args = { { "message", message.message }, { "data", message.data } }
    };
    p.commands.Add(cmd);
    Singleton<CommandManager>.Instance.AddPacket(p);
  }

  // Publish a message with player name and data
  private static void PublishMessageWithData (string message, string data)
  {
    // We have to make the connection and then publish the message over it
    Chat.Message message_ = new Chat.Message ();
    message_.message = message;
    message_.data = data;
    message_.playerId = Session.Instance.PlayerId;
    message_.playerName = Session.Instance.Player.PlayerName;
    webSocket.Send (JsonConvert.SerializeObject (message_));

    // Publish the same message to the server
    CommandManager.Packet p = new CommandManager.Packet ();
    CommandManager.Command cmd = new CommandManager.Command () {
      cmd = "guild_send_chat_message",
      args = {  { "message", message_.message }, {"data", message_.data } }
    };
    p.commands.Add (cmd);
    Singleton<CommandManager>.Instance.AddPacket (p);
  }

  // Publish message data with a list of strings to make it more human readable
  // The list is sent as an encoded json array
  public static void PublishMessageWithData (List<string> message_data, string data)
  {
    // An empty list sends empty text rather than "[]"; history replay skips both. ["a","b"] is
    // sent as the text ["a","b"].
    if (message_data.Count == 0)
    {
      PublishMessageWithData(string.Empty, data);
    }
    else
    {
      var message = JsonConvert.SerializeObject(message_data);
      PublishMessageWithData(message, data);
    }
  }
}
