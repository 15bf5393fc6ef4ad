// Stand-in for BestHTTP's HTTPRequest, HTTPMethods, HTTPRequestStates and OnRequestFinishedDelegate (BestHTTP plug-in):
// real HTTP through System.Net.Http on the thread pool; the outcome and the callback land on the main thread in the frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BestHTTP
{
	public enum HTTPMethods { Get, Head, Post, Put, Delete, Patch }

	public enum HTTPRequestStates { Initial, Queued, Processing, Finished, Error, Aborted, ConnectionTimedOut, TimedOut }

	public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);

	public class HTTPRequest
	{
		readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
		readonly Dictionary<string, List<string>> headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		CancellationTokenSource cancel;
		int attempt;
		bool abortRequested;

		public HTTPRequest(Uri uri, HTTPMethods methodType, OnRequestFinishedDelegate callback)
		{
			Uri = uri;
			MethodType = methodType;
			Callback = callback;
		}

		public Uri Uri { get; private set; }
		/// <summary>The address the request goes to (redirects are followed inside one send).</summary>
		public Uri CurrentUri { get { return Uri; } }
		public HTTPMethods MethodType { get; set; }
		public OnRequestFinishedDelegate Callback { get; set; }
		/// <summary>A body sent as is; when set, the form fields are not sent.</summary>
		public byte[] RawData { get; set; }
		public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(20);
		public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);
		/// <summary>Chose the plug-in's other TLS stack; the platform's own is used here.</summary>
		public bool UseAlternateSSL { get; set; }

		public HTTPRequestStates State { get; private set; }
		public HTTPResponse Response { get; private set; }
		public Exception Exception { get; private set; }

		public void AddField(string fieldName, string value) { fields.Add(new KeyValuePair<string, string>(fieldName, value)); }

		public void AddHeader(string name, string value)
		{
			List<string> values;
			if (!headers.TryGetValue(name, out values))
				headers[name] = values = new List<string>();
			values.Add(value);
		}

		public void SetHeader(string name, string value) { headers[name] = new List<string> { value }; }

		/// <summary>The bytes sent as the body: RawData, else the form fields url-encoded.</summary>
		public byte[] GetEntityBody()
		{
			if (RawData != null)
				return RawData;
			string form = string.Join("&", fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value ?? "")));
			return Encoding.UTF8.GetBytes(form);
		}

		/// <summary>Starts the request (again, if it ran before). The outcome and the callback come in a later frame.</summary>
		public HTTPRequest Send()
		{
			if (cancel != null)
				cancel.Cancel();
			cancel = new CancellationTokenSource();
			abortRequested = false;
			int thisAttempt = ++attempt;
			// The state goes straight to Processing and is never Queued in this stub. In the
			// plug-in, Send hands the request to its HTTPManager, which marks it Queued until one
			// of its connections takes it.
			State = HTTPRequestStates.Processing;
			Response = null;
			Exception = null;

			HttpRequestMessage message = BuildMessage();
			CancellationToken token = cancel.Token;
			TimeSpan connectTimeout = ConnectTimeout, timeout = Timeout;
			// The request is sent at once on the thread pool. Unlike the plug-in's HTTPManager,
			// nothing here limits how many connections go to one server (MaxConnectionPerServer),
			// and no queue holds the rest back.
			Task.Run(() => Perform(message, connectTimeout, timeout, token))
				.ContinueWith(t =>
				{
					Outcome outcome = t.IsFaulted ? new Outcome { State = HTTPRequestStates.Error, Exception = t.Exception.GetBaseException() } : t.Result;
					UnityEngine.Engine.RunOnMainThread(() => Finish(thisAttempt, outcome));
				});
			return this;
		}

		/// <summary>Stops a request in flight; its callback then runs with state Aborted and no response.</summary>
		public void Abort()
		{
			if (State != HTTPRequestStates.Processing && State != HTTPRequestStates.Queued)
				return;
			abortRequested = true;
			cancel.Cancel();
		}

		HttpRequestMessage BuildMessage()
		{
			var message = new HttpRequestMessage(new HttpMethod(MethodType.ToString().ToUpperInvariant()), Uri);
			if (RawData != null || fields.Count > 0)
			{
				message.Content = new ByteArrayContent(GetEntityBody());
				if (RawData == null)
					message.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
			}
			foreach (var header in headers)
			{
				if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null)
				{
					message.Content.Headers.Remove(header.Key);
					message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
				}
			}
			return message;
		}

		class Outcome
		{
			public HTTPRequestStates State;
			public HTTPResponse Response;
			public Exception Exception;
		}

		static async Task<Outcome> Perform(HttpRequestMessage message, TimeSpan connectTimeout, TimeSpan timeout, CancellationToken abort)
		{
			bool connectTimedOut = false;
			var handler = new SocketsHttpHandler
			{
				UseProxy = false, // as the plug-in: straight to the host unless a proxy is set on it
				ConnectCallback = async (context, ct) =>
				{
					var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
					using (var connectCancel = CancellationTokenSource.CreateLinkedTokenSource(ct))
					{
						connectCancel.CancelAfter(connectTimeout);
						try
						{
							await socket.ConnectAsync(context.DnsEndPoint, connectCancel.Token);
							return new NetworkStream(socket, true);
						}
						catch (OperationCanceledException) when (!ct.IsCancellationRequested)
						{
							connectTimedOut = true;
							socket.Dispose();
							throw;
						}
						catch
						{
							socket.Dispose();
							throw;
						}
					}
				}
			};

			using (var timeoutCancel = new CancellationTokenSource(timeout))
			using (var linked = CancellationTokenSource.CreateLinkedTokenSource(abort, timeoutCancel.Token))
			using (var client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan })
			{
				try
				{
					using (HttpResponseMessage reply = await client.SendAsync(message, linked.Token))
					{
						byte[] data = await reply.Content.ReadAsByteArrayAsync(linked.Token);
						var replyHeaders = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
						foreach (var h in reply.Headers.Concat(reply.Content.Headers))
							replyHeaders[h.Key] = h.Value.ToList();
						return new Outcome
						{
							State = HTTPRequestStates.Finished,
							Response = new HTTPResponse((int)reply.StatusCode, reply.ReasonPhrase, data, replyHeaders)
						};
					}
				}
				catch (Exception e)
				{
					HTTPRequestStates state = abort.IsCancellationRequested ? HTTPRequestStates.Aborted
						: connectTimedOut ? HTTPRequestStates.ConnectionTimedOut
						: timeoutCancel.IsCancellationRequested ? HTTPRequestStates.TimedOut
						: HTTPRequestStates.Error;
					return new Outcome { State = state, Exception = e };
				}
			}
		}

		void Finish(int thisAttempt, Outcome outcome)
		{
			if (thisAttempt != attempt)
				return; // a later Send replaced this one
			if (outcome.State == HTTPRequestStates.Aborted && !abortRequested)
				return;
			State = outcome.State;
			Response = outcome.Response;
			Exception = outcome.Exception;
			if (Callback != null)
				Callback(this, Response);
		}
	}
}
