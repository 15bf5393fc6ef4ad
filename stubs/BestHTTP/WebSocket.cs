// Stand-in for BestHTTP's WebSocket (BestHTTP.WebSocket plug-in): a text WebSocket through System.Net.WebSockets.ClientWebSocket,
// its messages handed to OnMessage on the main thread in the frame loop.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BestHTTP.WebSocket
{
	public delegate void OnWebSocketMessageDelegate(WebSocket webSocket, string message);

	public class WebSocket
	{
		readonly ClientWebSocket socket = new ClientWebSocket();
		readonly CancellationTokenSource closing = new CancellationTokenSource();
		readonly object gate = new object();
		Task chain = Task.CompletedTask;

		public WebSocket(Uri uri)
		{
			Uri = uri;
		}

		public Uri Uri { get; private set; }
		/// <summary>Keeps the connection alive with pings (one a second) while it is open.</summary>
		public bool StartPingThread { get; set; }
		/// <summary>
		/// Only text messages reach callers here. This stub has no OnOpen, OnClosed, OnError or
		/// OnBinary, which the plug-in's WebSocket raises.
		/// </summary>
		public OnWebSocketMessageDelegate OnMessage;

		/// <summary>Connects on the thread pool, then reads messages until closed.</summary>
		public void Open()
		{
			socket.Options.KeepAliveInterval = StartPingThread ? TimeSpan.FromSeconds(1) : TimeSpan.Zero;
			Task connect = socket.ConnectAsync(Uri, closing.Token);
			lock (gate)
				chain = connect;
			connect.ContinueWith(t =>
			{
				if (t.Status == TaskStatus.RanToCompletion)
					return Receive();
				// A failed connect is only logged here, whereas the plug-in reports it through its
				// OnError event. Messages passed to Send before that point are then dropped,
				// because the socket never becomes Open.
				UnityEngine.Debug.LogWarning("[WebSocket] could not connect to " + Uri + ": " + (t.Exception != null ? t.Exception.GetBaseException().Message : "cancelled"));
				return Task.CompletedTask;
			}).Unwrap();
		}

		/// <summary>Sends a text message once the connection is open; messages go out in order.</summary>
		public void Send(string message)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(message);
			lock (gate)
			{
				chain = chain.ContinueWith(async _ =>
				{
					if (socket.State != WebSocketState.Open)
						return;
					try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, closing.Token); }
					catch (Exception e) { UnityEngine.Debug.LogWarning("[WebSocket] send failed: " + e.Message); }
				}).Unwrap();
			}
		}

		public void Close()
		{
			lock (gate)
			{
				chain = chain.ContinueWith(async _ =>
				{
					try
					{
						if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
							await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
					}
					catch (Exception) { }
					closing.Cancel();
				}).Unwrap();
			}
		}

		async Task Receive()
		{
			var buffer = new byte[8192];
			var text = new MemoryStream();
			try
			{
				while (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseSent)
				{
					WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), closing.Token);
					if (result.MessageType == WebSocketMessageType.Close)
						break;
					text.Write(buffer, 0, result.Count);
					if (!result.EndOfMessage)
						continue;
					string message = Encoding.UTF8.GetString(text.ToArray());
					text.SetLength(0);
					if (result.MessageType == WebSocketMessageType.Text)
						UnityEngine.Engine.RunOnMainThread(() => { if (OnMessage != null) OnMessage(this, message); });
				}
			}
			catch (OperationCanceledException) { }
			catch (Exception e) { UnityEngine.Debug.LogWarning("[WebSocket] " + e.Message); }
		}
	}
}
