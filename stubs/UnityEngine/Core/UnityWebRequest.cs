// Stand-in for UnityEngine.Networking (UnityWebRequest, its async operation, upload and download handlers)
// over the real HTTP transport.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.Networking
{
	public class DownloadHandler : IDisposable
	{
		internal byte[] _data = Array.Empty<byte>();

		public byte[] data => _data;

		public string text
		{
			get
			{
				string s = Encoding.UTF8.GetString(_data);
				return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
			}
		}

		public bool isDone { get; internal set; }

		public void Dispose()
		{
		}
	}

	public sealed class DownloadHandlerBuffer : DownloadHandler
	{
	}

	public class UploadHandler : IDisposable
	{
		internal byte[] _data;

		public byte[] data => _data;
		public string contentType { get; set; }

		public void Dispose()
		{
		}
	}

	public sealed class UploadHandlerRaw : UploadHandler
	{
		public UploadHandlerRaw(byte[] data)
		{
			_data = data;
		}
	}

	public class UnityWebRequestAsyncOperation : AsyncOperation
	{
		public UnityWebRequest webRequest { get; internal set; }
	}

	public class UnityWebRequest : IDisposable
	{
		public enum Result
		{
			InProgress = 0,
			Success = 1,
			ConnectionError = 2,
			ProtocolError = 3,
			DataProcessingError = 4
		}

		public const string kHttpVerbGET = "GET";
		public const string kHttpVerbPOST = "POST";

		readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
		HttpResult _result;
		AsyncOperation _op;

		public UnityWebRequest()
		{
		}

		public UnityWebRequest(string url) : this(url, kHttpVerbGET)
		{
		}

		public UnityWebRequest(string url, string method)
		{
			this.url = url;
			this.method = method;
		}

		public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
		{
			this.downloadHandler = downloadHandler;
			this.uploadHandler = uploadHandler;
		}

		public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

		public static UnityWebRequest Post(string uri, string postData)
		{
			var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")));
			r.uploadHandler.contentType = "application/x-www-form-urlencoded";
			return r;
		}

		public static UnityWebRequest Post(string uri, WWWForm form)
		{
			var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(form.data));
			r.uploadHandler.contentType = "application/x-www-form-urlencoded";
			return r;
		}

		public string url { get; set; }
		public string method { get; set; } = kHttpVerbGET;
		public DownloadHandler downloadHandler { get; set; }
		public UploadHandler uploadHandler { get; set; }
		public int timeout { get; set; }
		public bool disposeDownloadHandlerOnDispose { get; set; } = true;
		public bool disposeUploadHandlerOnDispose { get; set; } = true;
		public bool chunkedTransfer { get; set; }

		public bool isDone => _op != null && _op.isDone;
		public long responseCode => _result?.Status ?? 0;
		public bool isNetworkError => _result?.NetworkError != null;
		public bool isHttpError => _result != null && _result.NetworkError == null && _result.Status >= 400;
		public float downloadProgress => isDone ? 1f : 0f;
		public float uploadProgress => isDone ? 1f : 0f;

		public Result result => _result == null ? Result.InProgress : isNetworkError ? Result.ConnectionError : isHttpError ? Result.ProtocolError : Result.Success;

		public string error => _result?.Error;

		public void SetRequestHeader(string name, string value) => _headers[name] = value;

		public string GetRequestHeader(string name) => _headers.TryGetValue(name, out string v) ? v : null;

		public string GetResponseHeader(string name) => _result != null && _result.Headers.TryGetValue(name, out string v) ? v : null;

		public Dictionary<string, string> GetResponseHeaders() => _result?.Headers;

		public UnityWebRequestAsyncOperation SendWebRequest()
		{
			var headers = new Dictionary<string, string>(_headers);
			if (uploadHandler?.contentType != null && !headers.ContainsKey("Content-Type"))
				headers["Content-Type"] = uploadHandler.contentType;
			var op = new UnityWebRequestAsyncOperation { webRequest = this };
			_op = Http.Send(method, url, uploadHandler?.data, headers, r =>
			{
				_result = r;
				if (downloadHandler != null)
				{
					downloadHandler._data = r.Body;
					downloadHandler.isDone = true;
				}
			});
			// the returned operation completes when the transport's does
			AsyncOperation inner = _op;
			op.Follow(inner);
			return op;
		}

		public AsyncOperation Send() => SendWebRequest();

		public void Abort()
		{
		}

		public void Dispose()
		{
		}

		public static string EscapeURL(string s) => WWW.EscapeURL(s);
		public static string UnEscapeURL(string s) => WWW.UnEscapeURL(s);
	}
}
