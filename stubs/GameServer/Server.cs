// Stands in for the game's server: HTTP on 127.0.0.1 (the client's Local server), answering from World's in-memory state, and the
// guild chat's websocket (ws://127.0.0.1:8081/chat), relaying each channel's messages to everyone on it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	/// <summary>One request as the handlers see it: path without leading slashes, query and form/JSON fields merged.</summary>
	public class Request
	{
		public string Method;
		public string Path;
		public Dictionary<string, string> Fields = new Dictionary<string, string>();
		public JObject Json;
		public string Get(string key) { string v; return Fields.TryGetValue(key, out v) ? v : null; }
	}

	/// <summary>An answer: status code and body text (JSON unless the endpoint says otherwise).</summary>
	public class Reply
	{
		public int Status = 200;
		public string Body = "{}";
		public Reply(JToken body, int status = 200) { Body = body == null ? "" : body.ToString(Newtonsoft.Json.Formatting.None); Status = status; }
		public Reply(string body, int status) { Body = body; Status = status; }
	}

	/// <summary>Hosts the stand-in: the game server on one port (9000), the content host (bundle_sizes.json) on another (7888), the chat on 8081.</summary>
	public static class Server
	{
		// The key src/HTTPRequestManager.cs signs with (a plain placeholder there); responses are signed the same way.
		static readonly byte[] signingKey = Encoding.UTF8.GetBytes("SERVER_SIGNING_KEY_PLACEHOLDER");
		const string signHeader = "X-APP-Sign";

		static readonly List<HttpListener> listeners = new List<HttpListener>();
		public static World World { get; private set; }
		public static bool Verbose = true;
		/// <summary>Every request served since Start, in order (tests read what the client sent).</summary>
		public static readonly ConcurrentQueue<Request> Requests = new ConcurrentQueue<Request>();

		public static void Start(int port = 9000, int contentPort = 7888, int chatPort = 8081)
		{
			Stop();
			World = new World();
			Requests.Clear();
			Listen(port, World.Handle);
			if (contentPort > 0)
				Listen(contentPort, r => r.Path.EndsWith("bundle_sizes.json") ? new Reply(World.Bundles) : new Reply("", 404));
			if (chatPort > 0)
				Listen(chatPort, null);
		}

		public static void Stop()
		{
			foreach (var l in listeners)
			{
				try { l.Stop(); l.Close(); } catch (ObjectDisposedException) { }
			}
			listeners.Clear();
			lock (chatters)
			{
				foreach (var c in chatters) c.Item2.Abort();
				chatters.Clear();
			}
		}

		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 9000;
			int contentPort = args.Length > 1 ? int.Parse(args[1]) : 7888;
			int chatPort = args.Length > 2 ? int.Parse(args[2]) : 8081;
			Start(port, contentPort, chatPort);
			Console.WriteLine("GameServer listening on http://127.0.0.1:" + port + "/, http://127.0.0.1:" + contentPort + "/ and ws://127.0.0.1:" + chatPort + "/chat");
			var done = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
			AppDomain.CurrentDomain.ProcessExit += (s, e) => done.Set();
			done.WaitOne();
			Stop();
		}

		static void Listen(int port, Func<Request, Reply> handler)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			listeners.Add(listener);
			var thread = new Thread(() => Loop(listener, handler)) { IsBackground = true, Name = "GameServer:" + port };
			thread.Start();
		}

		static void Loop(HttpListener listener, Func<Request, Reply> handler)
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = listener.GetContext(); }
				catch (HttpListenerException) { return; }
				catch (ObjectDisposedException) { return; }
				catch (InvalidOperationException) { return; }
				ThreadPool.QueueUserWorkItem(_ => { if (handler != null) Serve(ctx, handler); else Chat(ctx); });
			}
		}

		static void Serve(HttpListenerContext ctx, Func<Request, Reply> handler)
		{
			Reply reply;
			string raw = "";
			try
			{
				using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
					raw = reader.ReadToEnd();
				Request req = Parse(ctx.Request, raw);
				Requests.Enqueue(req);
				string signed = ctx.Request.HttpMethod == "GET" ? ctx.Request.Url.PathAndQuery : raw;
				string sign = ctx.Request.Headers[signHeader];
				if (sign != null && sign != Sign(signed))
					Log("signature mismatch on " + ctx.Request.Url.PathAndQuery);
				lock (World) reply = handler(req);
			}
			catch (Exception e)
			{
				Log("error on " + ctx.Request.Url.PathAndQuery + ": " + e);
				reply = new Reply(new JObject { ["error"] = e.Message }, 500);
			}
			Log(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " -> " + reply.Status);
			byte[] body = Encoding.UTF8.GetBytes(reply.Body);
			try
			{
				ctx.Response.StatusCode = reply.Status;
				ctx.Response.ContentType = "application/json";
				ctx.Response.Headers[signHeader] = Sign(reply.Body);
				ctx.Response.ContentLength64 = body.Length;
				ctx.Response.OutputStream.Write(body, 0, body.Length);
				ctx.Response.Close();
			}
			catch (HttpListenerException) { }
			catch (ObjectDisposedException) { } // the server was stopped while this request was answered
			catch (InvalidOperationException) { } // (or its response was already sent off)
		}

		static readonly List<Tuple<string, WebSocket>> chatters = new List<Tuple<string, WebSocket>>(); // channel (guild id), socket

		/// <summary>/chat?channel&player_id&session_key: a logged-in player's socket on that channel; each text message it sends goes to
		/// every socket on the channel, the sender's too, with its id, guildId and timestamp set.</summary>
		static void Chat(HttpListenerContext ctx)
		{
			string channel = ctx.Request.QueryString["channel"], player = ctx.Request.QueryString["player_id"] ?? "";
			PlayerRecord p;
			bool known;
			lock (World) known = World.Players.TryGetValue(player, out p) && p.SessionKey == ctx.Request.QueryString["session_key"];
			if (ctx.Request.Url.AbsolutePath != "/chat" || !ctx.Request.IsWebSocketRequest || !known || string.IsNullOrEmpty(channel))
			{
				ctx.Response.StatusCode = 403;
				ctx.Response.Close();
				return;
			}
			WebSocket socket = ctx.AcceptWebSocketAsync(null).Result.WebSocket;
			var me = Tuple.Create(channel, socket);
			lock (chatters) chatters.Add(me);
			var buffer = new byte[8192];
			var text = new MemoryStream();
			try
			{
				while (socket.State == WebSocketState.Open)
				{
					WebSocketReceiveResult got = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
					if (got.MessageType == WebSocketMessageType.Close) break;
					text.Write(buffer, 0, got.Count);
					if (!got.EndOfMessage) continue;
					JObject message = JObject.Parse(Encoding.UTF8.GetString(text.ToArray()));
					text.SetLength(0);
					message["id"] = Guid.NewGuid().ToString("N");
					message["guildId"] = channel;
					message["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); // as the client's chat stamps are
					var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None)));
					List<WebSocket> on;
					lock (chatters) on = chatters.Where(c => c.Item1 == channel).Select(c => c.Item2).ToList();
					foreach (WebSocket to in on)
						lock (to)
							try { to.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).Wait(); }
							catch (Exception) { } // that one is gone
				}
			}
			catch (Exception e) { Log("chat: " + e.GetBaseException().Message); }
			finally { lock (chatters) chatters.Remove(me); }
		}

		static Request Parse(HttpListenerRequest http, string raw)
		{
			var req = new Request { Method = http.HttpMethod, Path = http.Url.AbsolutePath.TrimStart('/') };
			while (req.Path.Contains("//")) req.Path = req.Path.Replace("//", "/");
			AddPairs(req.Fields, http.Url.Query.TrimStart('?'));
			string type = http.ContentType ?? "";
			if (raw.Length == 0) return req;
			if (type.StartsWith("application/json") || raw.TrimStart().StartsWith("{"))
			{
				req.Json = JObject.Parse(raw);
				foreach (var p in req.Json.Properties())
					if (p.Value.Type == JTokenType.String) req.Fields[p.Name] = (string)p.Value;
			}
			else if (type.StartsWith("multipart/form-data"))
			{
				string boundary = "--" + type.Substring(type.IndexOf("boundary=") + 9).Trim('"');
				foreach (string part in raw.Split(new[] { boundary }, StringSplitOptions.None))
				{
					int nameAt = part.IndexOf("name=\"");
					int bodyAt = part.IndexOf("\r\n\r\n");
					if (nameAt < 0 || bodyAt < 0) continue;
					string name = part.Substring(nameAt + 6, part.IndexOf('"', nameAt + 6) - nameAt - 6);
					string value = part.Substring(bodyAt + 4);
					req.Fields[name] = value.EndsWith("\r\n") ? value.Substring(0, value.Length - 2) : value;
				}
			}
			else
				AddPairs(req.Fields, raw);
			return req;
		}

		static void AddPairs(Dictionary<string, string> into, string text)
		{
			var pairs = HttpUtility.ParseQueryString(text);
			foreach (string key in pairs.AllKeys)
				if (key != null) into[key] = pairs[key];
		}

		/// <summary>HMAC-SHA256 of the text in lowercase hex, as HTTPRequestManager.GetValidationHash computes it.</summary>
		public static string Sign(string text)
		{
			using (var hmac = new HMACSHA256(signingKey))
			{
				var sb = new StringBuilder();
				foreach (byte b in hmac.ComputeHash(Encoding.UTF8.GetBytes(text))) sb.Append(b.ToString("x2"));
				return sb.ToString();
			}
		}

		internal static void Log(string line)
		{
			if (Verbose) Console.WriteLine("[GameServer] " + line);
		}
	}
}
