// Stand-in for the EDO server that UtdTransfer posts packages to (it can't be had here): an HttpListener
// on http://127.0.0.1:<free port>/ that takes the POSTs to /esb/send/<object type> as curl sends them
// (multipart/form-data with one file field, or a plain body) and answers {"result", "description"}
// worked out from what arrived: true with the file name and byte count, false for an empty body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Britevex.Core.Curl
{
	public sealed class EdoServer : IDisposable
	{
		private readonly HttpListener _listener = new HttpListener();

		public sealed class Request
		{
			public string Path;
			public string ContentType;
			public string FileName;
			public byte[] Body;
		}

		private EdoServer(int port)
		{
			Url = "http://127.0.0.1:" + port + "/";
			_listener.Prefixes.Add(Url);
			_listener.Start();
			Task.Run(Serve);
		}

		public string Url { get; }

		public List<Request> Received { get; } = new List<Request>();

		public static EdoServer Start()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return new EdoServer(port);
		}

		public void Dispose()
		{
			_listener.Close();
		}

		private async Task Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await _listener.GetContextAsync();
				}
				catch (Exception) when (!_listener.IsListening)
				{
					return;
				}
				var request = Receive(context.Request);
				lock (Received)
					Received.Add(request);
				var answer = request.Body.Length > 0
					? new JObject(new JProperty("result", true), new JProperty("description", request.FileName != null
						? $"Принят файл {request.FileName} ({request.Body.Length} байт)"
						: $"Принято {request.Body.Length} байт ({request.ContentType})"))
					: new JObject(new JProperty("result", false), new JProperty("description", "Пустой запрос: файл не получен"));
				byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
				context.Response.ContentType = "application/json; charset=utf-8";
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}

		private static Request Receive(HttpListenerRequest http)
		{
			var body = new MemoryStream();
			http.InputStream.CopyTo(body);
			var request = new Request { Path = http.Url.AbsolutePath, ContentType = http.ContentType, Body = body.ToArray() };
			var boundary = Regex.Match(http.ContentType ?? "", @"multipart/form-data.*boundary=""?([^"";]+)");
			if (boundary.Success)
			{
				// The first part: its headers up to an empty line, its content up to the next boundary.
				string text = Encoding.Latin1.GetString(request.Body);
				int start = text.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4;
				int end = text.IndexOf("\r\n--" + boundary.Groups[1].Value, start, StringComparison.Ordinal);
				var name = Regex.Match(text.Substring(0, start), @"filename=""([^""]*)""");
				request.FileName = name.Success ? Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(name.Groups[1].Value)) : null;
				request.Body = start < 4 || end < 0 ? new byte[0] : Encoding.Latin1.GetBytes(text.Substring(start, end - start));
			}
			return request;
		}
	}
}
