/*
 * Collects command packets and posts them as JSON to the session's v1/packet/execute endpoint,
 * either batched once a second or right away. AddPacket queues packets in the packets list.
 * SendPackets, scheduled from Start, wraps all queued packets with the session's player id and key
 * into one payload and empties the queue. SendImmediate builds a one-packet payload at once. Both
 * paths go through CreateRequest, whose callback matches each response key to a packet id and runs
 * that packet's validate function, sending "Failure" to the session's StateMachine when it returns
 * false.
 */
using System;
using System.Collections.Generic;
using AdvancedInspector;
using BestHTTP;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// This class allows you to put commands in 'packets' and send them to the server.
/// </summary>
[AdvancedInspector(InspectDefaultItems = true)]
public class CommandManager : Singleton<CommandManager>
{
	//--------------------------------------------------------------------------
	public class Command
	{
	    public string cmd;
	    public Dictionary<string, object> args = new Dictionary<string, object>();
	}

	//--------------------------------------------------------------------------
	public class Packet
	{
		/// <summary>
		/// Each packet gets a fresh GUID string, and the server response is keyed by this id, which
		/// is how the response callback finds the packet again.
		/// </summary>
		public string id = Guid.NewGuid().ToString();
	    public List<Command> commands = new List<Command>();
		/// <summary>
		/// validate is left out of the JSON sent to the server and runs locally on the response
		/// value for this packet's id.
		/// </summary>
		[JsonIgnore]
	    public Func<object, bool> validate;
	}

	//--------------------------------------------------------------------------
	public class PacketPayload
	{
		public string player;
		public string sessionKey;
		public List<Packet> packets = new List<Packet>();
	}

	/// <summary>
	/// Queue filled by AddPacket and emptied by SendPackets after each batch is handed off.
	/// </summary>
	List<Packet> packets = new List<Packet>();

	//--------------------------------------------------------------------------
	public CommandManager()
	{
	}

	//--------------------------------------------------------------------------
	public void AddPacket(Packet packet)
	{
		packets.Add(packet);
	}

	//--------------------------------------------------------------------------
	void Start()
	{
		// Runs SendPackets straight away and then every second for as long as the component is
		// active.
		InvokeRepeating("SendPackets", 0, 1f);
	}

	//--------------------------------------------------------------------------
	public void SendImmediate(Packet packet)
	{
		var payload = new PacketPayload();
		payload.player = Session.Instance.PlayerId;
		payload.sessionKey = Session.Instance.SessionKey;
		payload.packets.Add(packet);

		HTTPRequest request = CreateRequest(payload);

		HTTPRequestManager.Instance.AddRequest(request, true);
	}

    private HTTPRequest CreateRequest(PacketPayload payload)
    {
        // The callback closes over this payload, so packet lookups search only the packets sent in
        // this request.
        var request = new HTTPRequest(new Uri(Session.Instance.GetUri("v1/packet/execute")), HTTPMethods.Post, (req, resp) => {
            APPDebug.Log(APPDebug.Category.Automation, "SuperPacket response:");
            APPDebug.Log(APPDebug.Category.Automation, resp.DataAsText);

            // The response must be a JSON object keyed by packet id. For example, {"abc": true}
            // passes true to the validate function of packet "abc".
            var responses = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(resp.DataAsText);
            foreach (var packetId in responses.Keys)
            {
                APPDebug.Log(APPDebug.Category.Automation, "Packet: " + packetId);

                var packet = payload.packets.Find(x => x.id == packetId);

                // This shouldn't happen unless something is VERY wrong
                if (packet == null)
                {
                    APPDebug.LogError(APPDebug.Category.Automation, "Couldn't find packet with id " + packetId + " - this is BAD");
                // Check if it exists and that it defines a validate-function
                }
                else if (packet.validate != null)
                {
                    if (!packet.validate(responses[packetId]))
                    {
                        APPDebug.Log(APPDebug.Category.Automation, "Packet failed to validate - consistency failure!!");
                        foreach (var cmd in packet.commands)
                        {
                            APPDebug.Log(APPDebug.Category.Automation, cmd.cmd);
                        }

                        Session.Instance.GetComponent<StateMachine>().SendEvent("Failure");
                    }
                }
            }
        });

        // The body is the UTF-8 JSON of the whole payload, with validate omitted.
        request.RawData = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(payload));
        APPDebug.Log(APPDebug.Category.Automation, "Sending command to server:");
        APPDebug.Log(APPDebug.Category.Automation, Newtonsoft.Json.JsonConvert.SerializeObject(payload));
        request.AddHeader("Content-Type", "application/json");
        return request;
    }

    //--------------------------------------------------------------------------
    private void SendPackets()
	{
		// Only send if we have packets
		if (packets.Count == 0)
		{
			return;
		}
		
		var payload = new PacketPayload();
		payload.player = Session.Instance.PlayerId;
		payload.sessionKey = Session.Instance.SessionKey;
		foreach (var pkt in packets)
		{
		    payload.packets.Add(pkt);
		}

	    var request = CreateRequest(payload);
		HTTPRequestManager.Instance.AddRequest(request, true);

		// The queue is cleared as soon as the request is queued, not when the response arrives, so
		// each packet is sent once whatever the outcome.
		packets.Clear();
	}
}
