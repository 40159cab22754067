// Stand-in for UnityEngine.WWW (and WWWForm): a web request that a coroutine can yield on.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
	public class WWW : CustomYieldInstruction, IDisposable
	{
		readonly string _url;
		HttpResult _result;
		readonly AsyncOperation _op;

		public WWW(string url) : this(url, null, null)
		{
		}

		public WWW(string url, byte[] postData) : this(url, postData, null)
		{
		}

		public WWW(string url, WWWForm form) : this(url, form.data, form.headers)
		{
		}

		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			_url = url;
			_op = Http.Send(postData != null ? "POST" : "GET", url, postData, headers, r => _result = r);
		}

		public bool isDone => _op.isDone;
		/// <summary>
		/// Only 0 or 1 here, while Unity's WWW reports download progress in between.
		/// </summary>
		public float progress => isDone ? 1f : 0f;
		public override bool keepWaiting => !isDone;

		public string error => _result?.Error;

		public byte[] bytes => _result?.Body ?? Array.Empty<byte>();

		public string text
		{
			get
			{
				string s = Encoding.UTF8.GetString(bytes);
				return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
			}
		}

		public Texture2D texture
		{
			get
			{
				var t = new Texture2D(2, 2);
				t.LoadImage(bytes);
				return t;
			}
		}

		/// <summary>
		/// Empty in this stub, so the request is not aborted, unlike Unity's Dispose.
		/// </summary>
		public void Dispose()
		{
		}

		public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "").Replace("%20", "+");

	}

	public class WWWForm
	{
		readonly StringBuilder _body = new StringBuilder();

		public byte[] data => Encoding.UTF8.GetBytes(_body.ToString());

		public Dictionary<string, string> headers => new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } };
	}
}
