// Part of the UnityEngine stand-in: the real HTTP transport behind WWW, to this machine
// only (loopback); a request to any other host fails as on a phone without signal (unless an SDK stand-in
// answers it). A request runs on a task; its answer is taken on the main thread on a later frame (waiting
// for it there, so runs stay deterministic).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
	internal sealed class HttpResult
	{
		public long Status;
		public byte[] Body = Array.Empty<byte>();
		public string NetworkError;
		public string StatusLine;

		// What Unity reports as the request's error: no connection, or an HTTP error status.
		public string Error => NetworkError ?? (Status >= 400 ? StatusLine : null);
		public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	}

	internal static class Http
	{
		static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

		// Outside hosts that an SDK stand-in answers itself, as its service would (the Facebook graph's pictures).
		internal static readonly Dictionary<string, Func<Uri, HttpResult>> Services = new Dictionary<string, Func<Uri, HttpResult>>(StringComparer.OrdinalIgnoreCase);

		// Starts the request; 'done' runs on the main thread with the result, in the frame it is taken.
		public static AsyncOperation Send(string method, string url, byte[] body, IDictionary<string, string> headers, Action<HttpResult> done)
		{
			Task<HttpResult> task = Task.Run(() => Run(method, url, body, headers));
			return new AsyncOperation(
				() =>
				{
					task.Wait(TimeSpan.FromSeconds(20));
					return true;
				},
				() => done(task.IsCompletedSuccessfully ? task.Result : new HttpResult { NetworkError = "Request timeout" }));
		}

		static async Task<HttpResult> Run(string method, string url, byte[] body, IDictionary<string, string> headers)
		{
			var result = new HttpResult();
			if (Uri.TryCreate(url, UriKind.Absolute, out Uri outside) && Services.TryGetValue(outside.Host, out Func<Uri, HttpResult> service))
				return service(outside);
			// This machine reaches nothing beyond itself: other hosts fail at once, sending nothing.
			if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || !(uri.IsLoopback || uri.Host == "localhost"))
			{
				result.NetworkError = "Cannot connect to destination host";
				return result;
			}
			try
			{
				using var req = new HttpRequestMessage(new HttpMethod(method), url);
				string contentType = null;
				if (headers != null)
					foreach (KeyValuePair<string, string> h in headers)
					{
						if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
							contentType = h.Value;
						else
							req.Headers.TryAddWithoutValidation(h.Key, h.Value);
					}
				if (body != null)
				{
					req.Content = new ByteArrayContent(body);
					req.Content.Headers.TryAddWithoutValidation("Content-Type", contentType ?? "application/x-www-form-urlencoded");
				}
				using HttpResponseMessage resp = await _client.SendAsync(req).ConfigureAwait(false);
				result.Status = (long)resp.StatusCode;
				result.StatusLine = $"HTTP/1.1 {(int)resp.StatusCode} {resp.ReasonPhrase}";
				result.Body = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
				foreach (var h in resp.Headers)
					result.Headers[h.Key] = string.Join(", ", h.Value);
				foreach (var h in resp.Content.Headers)
					result.Headers[h.Key] = string.Join(", ", h.Value);
			}
			catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is InvalidOperationException || e is UriFormatException || e is NotSupportedException)
			{
				result.NetworkError = e is TaskCanceledException ? "Request timeout" : "Cannot connect to destination host";
			}
			return result;
		}
	}
}
