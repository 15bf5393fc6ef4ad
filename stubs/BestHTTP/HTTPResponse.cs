// Stand-in for BestHTTP's HTTPResponse (BestHTTP plug-in): the status, headers and body of a finished request.
using System;
using System.Collections.Generic;
using System.Text;

namespace BestHTTP
{
	public class HTTPResponse
	{
		string dataAsText;

		public HTTPResponse(int statusCode, string message, byte[] data, Dictionary<string, List<string>> headers)
		{
			StatusCode = statusCode;
			Message = message;
			Data = data ?? new byte[0];
			Headers = headers ?? new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		}

		public int StatusCode { get; private set; }
		public string Message { get; private set; }
		public byte[] Data { get; private set; }
		public Dictionary<string, List<string>> Headers { get; private set; }
		/// <summary>
		/// Unlike BestHTTP, whose IsSuccess also counts 304 Not Modified as a success, this stub
		/// accepts only 2xx codes.
		/// </summary>
		public bool IsSuccess { get { return StatusCode >= 200 && StatusCode < 300; } }
		public string DataAsText { get { return dataAsText ?? (dataAsText = Encoding.UTF8.GetString(Data)); } }

		public string GetFirstHeaderValue(string name)
		{
			List<string> values;
			return Headers.TryGetValue(name, out values) && values.Count > 0 ? values[0] : null;
		}
	}
}
