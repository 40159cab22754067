/*
 * Keeps one persistent helper that initialises the Facebook SDK, logs the user in with profile and
 * friends read permissions, and caches friend lists. Awake keeps the first instance across scene
 * loads and destroys later copies. Started and CheckInit share the _initing flag so FB.Init is not
 * started again while one is pending. Callbacks queued by CheckInit run from InitCallback. Login
 * fetches and saves the display name, then starts GetFriends, which merges stored JSON with a
 * Graph API query and saves both lists again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Facebook.Unity;
using MiniJSONLib;
using UnityEngine;
using UnityEngine.Events;

public class FBHelper : MonoBehaviourEx{

	private static string[] perms = new string[] { "public_profile", "user_friends" };
	private static FBHelper _instance;

	public static FBHelper Instance{
		get{ 
			return _instance;
		}
	}

	private bool _initing = false;
	/// <summary>
	/// InitCallback copies and clears this list before invoking it, so a callback that calls
	/// CheckInit again adds to a fresh list, not the one being iterated.
	/// </summary>
	private List<UnityAction> _initCallbacks = new List<UnityAction> ();

	public string FBID{ 
		get {
            // Null when there is no token or its user id is empty; GetFriends then skips all
            // friend work.
            if (AccessToken.CurrentAccessToken == null || string.IsNullOrEmpty(AccessToken.CurrentAccessToken.UserId)) {
                return null;
            }
            return AccessToken.CurrentAccessToken.UserId;
		}
	}

	private string _username;

	public string UserName{
		get {
			// With no login FBID is null, and C# concatenation turns the key into "fb_name"; an
			// empty result is read again on each access.
			if (string.IsNullOrEmpty(_username)) {
				_username = SaveHelper.Instance.GetString ("fb" + FBID + "_name");
			}

			return _username;	
		}
		set{ 
			_username = value;
		}
	}

	public string AccessTokenString{ 
		get {
            if (AccessToken.CurrentAccessToken == null || string.IsNullOrEmpty(AccessToken.CurrentAccessToken.TokenString)) {
                return null;
            }
            return AccessToken.CurrentAccessToken.TokenString;
		}
	}

	private Dictionary<string, string> _cachedAllFriends = new Dictionary<string, string> ();
	public Dictionary<string, string> AllFriends {
		get {
			return _cachedAllFriends;
		}
	}

	private Dictionary<string, string> _cachedFriends = new Dictionary<string, string> ();
	public Dictionary<string, string> Friends {
		get {
			return _cachedFriends;
		}
	}

	void Awake() {
		
		if (_instance == null) {
			_instance = this;
			DontDestroyOnLoad(gameObject); 
		} else if (_instance != this) {
			Destroy (gameObject);
			return;
		}
	}

	protected override void Started ()
	{
		base.Started ();
		// Only the kept singleton initialises or activates the SDK.
		if (_instance != this) {

			return;
		}
        if (!FB.IsInitialized) {
            if (!_initing) {
                _initing = true;
                FB.Init(InitCallback, OnHideUnity);
            }
        } else {
            FB.ActivateApp();
        }
	}

	public void CheckInit(UnityAction cb = null){
        if (!FB.IsInitialized) {
			if (cb != null)
				_initCallbacks.Add (cb);			
            if (!_initing) {
                _initing = true;
                FB.Init(InitCallback, OnHideUnity);
			}
		} else {
			if (cb != null)
				cb ();
		}
	}

	private void InitCallback ()
	{
		_initing = false;

        // InitCallback also runs when initialisation fails, so queued callbacks still fire and
        // must check FB.IsInitialized themselves.
        if (FB.IsInitialized) {
            FB.ActivateApp();
		} else {
			Debug.Log("Failed to Initialize the Facebook SDK");
		}

		if (_initCallbacks.Count > 0) {	
			var callbacks = _initCallbacks.ToArray ();
			_initCallbacks.Clear ();
			foreach (var callback in callbacks) {
				callback ();
			}
		}
	}

	private void OnHideUnity(bool isGameShown)
	{
		// Setting timeScale to 0 pauses time-scaled updates while the SDK reports the game hidden.
		if (!isGameShown) {
			Time.timeScale = 0;
		} else {
			Time.timeScale = 1;
		}

	}

	public void Login(UnityAction cb){
        AnalyticsHelper.Send("FB", "Action", "Login");
        
		CheckInit ();

        FB.LogInWithReadPermissions(perms, delegate (ILoginResult result) {
            if (FB.IsLoggedIn) {
                // If the reply lacks "name", the UserName already held is saved again under the
                // same key.
                FB.API("me?fields=name", HttpMethod.GET, delegate (IGraphResult nameResult) {
                    if (nameResult.ResultDictionary != null && nameResult.ResultDictionary.ContainsKey("name")) {
                        UserName = nameResult.ResultDictionary["name"].ToString();
                    }

                    SaveHelper.Instance.Put("fb" + FBID + "_name", UserName);
                    AnalyticsHelper.Send("FB", "Action", "LoggedIn");

                    Session.Instance.lastLoginTime = Time.realtimeSinceStartup;
                    // Friends load in the background: cb and the auth event fire as soon as
                    // GetFriends is started, before it or ReqManager.Login finishes.
                    Instance.GetFriends(delegate () {
                        ReqManager.Instance.Login(delegate (IDictionary ret) {
                            if (UserInfo.Instance.Level > 10)
                                ReqManager.Instance.UploadGame();
                        });
                        
                    });
                    cb();
                    EventManager.TriggerEvent(EventName.FB_AuthChanged, null);
                }, null);

            } else {
                // A cancelled or failed login still calls cb but raises no auth event.
                cb();
            }
        });
    }

    public bool IsLoggedIn() {
		CheckInit ();
        return FB.IsLoggedIn && AccessToken.CurrentAccessToken != null && !string.IsNullOrEmpty(AccessToken.CurrentAccessToken.UserId);
    }

	public void Logout(){
		CheckInit ();
		FB.LogOut ();
		EventManager.TriggerEvent (EventName.FB_AuthChanged, null);
    }

	public bool IsAllowed(string permission){
		if (!IsLoggedIn () || AccessToken.CurrentAccessToken == null || AccessToken.CurrentAccessToken.Permissions == null)
 			return false;
		foreach (string perm in AccessToken.CurrentAccessToken.Permissions) {
			if (perm == permission)
				return true;
		}

		return false;
	}

	public void CheckPermission(string permission, UnityAction<bool> cb){
		if (IsAllowed (permission)) {
			cb (true);
			return;
		} 

		// Shows a new login dialog for both perms; the login result is ignored and cb gets a fresh
		// IsAllowed check.
		FB.LogInWithReadPermissions(perms, delegate (ILoginResult result) {
			cb (IsAllowed (permission));
		});
	}

	/// <summary>
	/// Fills both caches from stored JSON, then refetches from Facebook when the cache is over 12
	/// hours old or holds fewer than MAX_FRIENDS. cb is also called when the permission is
	/// refused.
	/// </summary>
	public void GetFriends(UnityAction cb){
		// Clearing first means a missing FBID or empty save entry leaves both dictionaries empty
		// rather than holding earlier data.
		_cachedFriends.Clear ();
		_cachedAllFriends.Clear ();
		if (string.IsNullOrEmpty (Instance.FBID)) {
			cb ();
			return;
		}
			
		// Keys are the user id plus a suffix, so each account keeps its own friend cache and
		// timestamp.
		var cachedTime = SaveHelper.Instance.GetLong (Instance.FBID + "cachedTime");

		var cached = SaveHelper.Instance.GetString (Instance.FBID + "friends");
		if (!string.IsNullOrEmpty (cached)) {
			IDictionary cachedData = Json.Deserialize (cached) as IDictionary;
			if (cachedData.Count > 0) {
				foreach (var id in cachedData.Keys) {
					_cachedFriends.AddToDictionary (id.ToString (), JsonUtil.GetString (cachedData, id.ToString ()));
				}
			}
		}

		cached = SaveHelper.Instance.GetString (Instance.FBID + "allfriends");
		if (!string.IsNullOrEmpty (cached)) {
			IDictionary cachedData = Json.Deserialize (cached) as IDictionary;
			if (cachedData.Count > 0) {
				foreach (var id in cachedData.Keys) {
					_cachedAllFriends.AddToDictionary (id.ToString (), JsonUtil.GetString (cachedData, id.ToString ()));
				}
			}
		}

		CheckPermission ("user_friends", delegate (bool allowed) {
			if (!allowed) {
				_cachedFriends.Clear ();
				_cachedAllFriends.Clear ();
				cb ();
				return;
			}

			// Example: a cache 50000 seconds old exceeds 43200 (12 hours), so the subset is
			// rebuilt; a fresh cache holding 30 friends only tops up toward 50.
			var refreshTime = (Util.NowUnixTimeStamp () - cachedTime > 3600 * 12);
			if (refreshTime || _cachedFriends.Count < MAX_FRIENDS) {
				FB.API ("/me/friends?fields=id,name&limit=200", HttpMethod.GET, delegate (IGraphResult result) {
					if (!string.IsNullOrEmpty (result.Error)) {
						Debug.Log (result.Error);
						cb ();
						return;	
					}

					// Without a refresh, new ids are appended until MAX_FRIENDS; existing entries
					// stay.
					if (refreshTime)
						_cachedFriends.Clear ();

					if (result.ResultDictionary != null) {
						var data = JsonUtil.Get<IList> (result.ResultDictionary as IDictionary, "data");
						if (data != null) {
							foreach (var commonFriend in data) {
								var friend = commonFriend as IDictionary;
								var id = JsonUtil.GetString (friend, "id");

								if (refreshTime || (_cachedFriends.Count < MAX_FRIENDS && !_cachedFriends.ContainsKey (id)))
									_cachedFriends.AddToDictionary (id, JsonUtil.GetString(friend, "name"));

								_cachedAllFriends.AddToDictionary (id, JsonUtil.GetString(friend, "name"));
							}
						}
					}

					// A refresh can fill the subset with up to 200 entries. For 80 keys the loop
					// runs 30 times, each time removing one random key from both the list and the
					// dictionary.
					if (_cachedFriends.Count > MAX_FRIENDS) {
						var keys = new List<string> (_cachedFriends.Keys);
						for (int i = keys.Count; i > MAX_FRIENDS; i--) {
							var remove = Util.Random (0, keys.Count - 1);

							_cachedFriends.Remove (keys [remove]);
							keys.RemoveAt (remove);
						}
					}

					// The timestamp is saved even when the reply added nothing, so for 12 hours a
					// refetch happens only while the subset is below MAX_FRIENDS.
					SaveHelper.Instance.Put (Instance.FBID + "cachedTime", Util.NowUnixTimeStamp (), true);
					SaveHelper.Instance.Put (Instance.FBID + "friends", Json.Serialize (_cachedFriends), true);
					SaveHelper.Instance.Put (Instance.FBID + "allfriends", Json.Serialize (_cachedAllFriends), true);
					cb ();
				});
			} else {
				cb ();
			}
		});
	}

	private const int MAX_FRIENDS = 50;
}
