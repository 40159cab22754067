// Stand-in for the Facebook SDK for Unity 7.x (Facebook.Unity): FB, AccessToken, the result interfaces,
// delegates and HttpMethod. Signs in one local user ("local", no friends). Callbacks arrive on the next
// frame on the main thread, as the SDK delivers them. The graph's picture address answers a blank picture.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Facebook.Unity
{
	public delegate void InitDelegate();

	public delegate void HideUnityDelegate(bool isUnityShown);

	public delegate void FacebookDelegate<T>(T result) where T : IResult;

	public enum HttpMethod
	{
		GET
	}

	public interface IResult
	{
		string Error { get; }
		IDictionary<string, object> ResultDictionary { get; }
	}

	public interface ILoginResult : IResult
	{
	}

	public interface IGraphResult : IResult
	{
	}

	public class AccessToken
	{
		internal AccessToken(string tokenString, string userId, IEnumerable<string> permissions)
		{
			TokenString = tokenString;
			UserId = userId;
			Permissions = permissions;
		}

		public static AccessToken CurrentAccessToken { get; internal set; }

		public string TokenString { get; }
		public string UserId { get; }
		public IEnumerable<string> Permissions { get; }
	}

	public sealed class FB
	{
		// The one user this stand-in signs in.
		const string LocalUserId = "local";
		const string LocalUserName = "local";

		static bool _initCalled;

		// A user's picture from the graph (graph.facebook.com/<id>/picture): a blank 50x50 placeholder PNG.
		static readonly byte[] _picture = new Texture2D(50, 50).EncodeToPNG();

		static FB()
		{
			Http.Services["graph.facebook.com"] = uri => uri.AbsolutePath.EndsWith("/picture")
				? new HttpResult { Status = 200, StatusLine = "HTTP/1.1 200 OK", Body = _picture }
				: new HttpResult { Status = 404, StatusLine = "HTTP/1.1 404 Not Found" };
			Engine.Resetting += () =>
			{
				_initCalled = false;
				IsInitialized = false;
				AccessToken.CurrentAccessToken = null;
			};
		}

		FB()
		{
		}

		public static bool IsInitialized { get; private set; }

		public static bool IsLoggedIn => AccessToken.CurrentAccessToken != null;

		public static void Init(InitDelegate onInitComplete = null, HideUnityDelegate onHideUnity = null, string authResponse = null)
		{
			_initCalled = true;
			SdkMainThread.Post(() =>
			{
				IsInitialized = true;
				onInitComplete?.Invoke();
			});
		}

		public static void ActivateApp()
		{
			CheckInitCalled();
			Debug.Log("[FB] ActivateApp");
		}

		public static void LogInWithReadPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
		{
			CheckInitCalled();
			var granted = new List<string>(permissions ?? Array.Empty<string>());
			SdkMainThread.Post(() =>
			{
				AccessToken.CurrentAccessToken = new AccessToken("local-token", LocalUserId, granted);
				var dict = new Dictionary<string, object>
				{
					{ "user_id", LocalUserId },
					{ "access_token", "local-token" },
					{ "granted_permissions", string.Join(",", granted) }
				};
				callback?.Invoke(new Result(null, dict));
			});
		}

		public static void LogOut()
		{
			CheckInitCalled();
			AccessToken.CurrentAccessToken = null;
		}

		// Answers the Graph API for the local user: "me" gives its id and name, "me/friends" an empty list.
		public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback = null, IDictionary<string, string> formData = null)
		{
			CheckInitCalled();
			string path = (query ?? "").TrimStart('/');
			int q = path.IndexOf('?');
			if (q >= 0)
				path = path.Substring(0, q);
			SdkMainThread.Post(() =>
			{
				Result result;
				if (!IsLoggedIn)
					result = new Result("An active access token must be used to query information about the current user.", null);
				else if (path == "me" || path == LocalUserId)
					result = new Result(null, new Dictionary<string, object> { { "id", LocalUserId }, { "name", LocalUserName } });
				else if (path == "me/friends" || path == LocalUserId + "/friends")
					result = new Result(null, new Dictionary<string, object> { { "data", new List<object>() } });
				else
					result = new Result("Unsupported get request: " + query, null);
				callback?.Invoke(result);
			});
		}

		// The SDK throws when it is used before FB.Init.
		static void CheckInitCalled()
		{
			if (!_initCalled)
				throw new NullReferenceException("Facebook object is not yet loaded.  Did you call FB.Init()?");
		}

		sealed class Result : ILoginResult, IGraphResult
		{
			public Result(string error, IDictionary<string, object> resultDictionary)
			{
				Error = error;
				ResultDictionary = resultDictionary;
			}

			public string Error { get; }
			public IDictionary<string, object> ResultDictionary { get; }
		}
	}
}
