using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using MiniJSONLib;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// The game's client for its server. Each call POSTs a JSON object to ServerUrl + action through
/// WWW on a coroutine of Common, and hands the JSON answer to the callback; "errorCode" is 0 when
/// the server accepted it and ErrorNetwork when the server could not be reached. The player's own
/// changes (coins, lives, items) are applied to UserInfo here before the callback runs.
/// </summary>
public class ReqManager
{
	public const int ErrorNetwork = -1;
	public const int ErrorVersionConflict = 3;
	public const int ErrorMaintenance = 6;

	private static ReqManager _instance = new ReqManager();
	public static ReqManager Instance { get { return _instance; } }

	/// <summary>
	/// End of the running event in unix seconds and its name (part of the event's save keys); the
	/// login answer's "event" sets them, 0 and "" when there is none.
	/// </summary>
	public static long EventEndTime;
	public static string EventNameStr = "";

	public const string DefaultServerUrl = "http://127.0.0.1:8901/";
	private static string _serverUrl;

	/// <summary>
	/// Base address of the game server: set here, else env GAME_SERVER_URL, else loopback.
	/// </summary>
	public static string ServerUrl
	{
		get
		{
			string url = _serverUrl;
			if (string.IsNullOrEmpty(url))
				url = Environment.GetEnvironmentVariable("GAME_SERVER_URL");
			if (string.IsNullOrEmpty(url))
				url = DefaultServerUrl;
			if (!url.EndsWith("/"))
				url += "/";
			return url;
		}
		set { _serverUrl = value; }
	}

	/// <summary>
	/// The user id the server gave this device; 0 until the first login.
	/// </summary>
	public long UID
	{
		get { return SaveHelper.Instance.GetLong(SaveKeys.UID, 0); }
	}

	//------------------------------------------------------------------ account

	/// <summary>
	/// Gets the user id for this device (or the Facebook account), takes the event info and keeps
	/// the server's copy of the game in UserInfo.ServerData when it is newer than this one.
	/// </summary>
	public void Login(UnityAction<IDictionary> cb = null)
	{
		Dictionary<string, object> data = new Dictionary<string, object>();
		data.Add("deviceId", ClientInfo.DeviceId);
		if (FBHelper.Instance != null && FBHelper.Instance.IsLoggedIn())
		{
			data.Add("fbid", FBHelper.Instance.FBID);
			data.Add("uname", FBHelper.Instance.UserName);
		}
		data.Add("level", UserInfo.Instance.Level);
		data.Add("coin", UserInfo.Instance.Coin);

		Send("login", data, (IDictionary ret) =>
		{
			if (IsOk(ret))
			{
				long uid = JsonUtil.GetInt64(ret, "uid", 0);
				if (uid > 0 && uid != UID)
					SaveHelper.Instance.Put(SaveKeys.UID, uid, true);
				// The user's type: from 3 on the coin shop opens in its second layout (coinshopv2).
				SaveHelper.Instance.Put(SaveKeys.UserType, JsonUtil.GetInt(ret, "ut", 0), true);

				// The user's limited-time offer and its end (Session.limitedTimeOffer, the lobby's btnOffer).
				IDictionary offer = JsonUtil.Get<IDictionary>(ret, "offer");
				if (offer != null)
				{
					SaveHelper.Instance.Put("ltoffer", JsonUtil.GetString(offer, "id", ""), false);
					SaveHelper.Instance.Put("ltoffert", JsonUtil.GetInt64(offer, "endTime", 0), true);
				}

				// Gifts from the server wait for the lobby (StandbyPopup.Gift); GiftPopup collects each by its code.
				IList gifts = JsonUtil.Get<IList>(ret, "gifts");
				for (int i = 0; gifts != null && i < gifts.Count; i++)
				{
					IDictionary g = JsonUtil.Get<IDictionary>(gifts, i);
					string code = JsonUtil.GetString(g, "code", "");
					List<GiftInfo> standby = Session.Instance.standbyPopup.Gift;
					IDictionary items = JsonUtil.Get<IDictionary>(g, "gifts");
					if (items == null || standby.Exists(x => x.code == code))
						continue;
					GiftInfo info = new GiftInfo();
					info.code = code;
					info.title = JsonUtil.GetString(g, "title", "");
					info.desc = JsonUtil.GetString(g, "desc", "");
					foreach (object key in items.Keys)
						info.Add(key.ToString(), JsonUtil.GetInt(items, key.ToString(), 0));
					standby.Add(info);
				}

				IDictionary ev = JsonUtil.Get<IDictionary>(ret, "event");
				if (ev != null)
				{
					EventNameStr = JsonUtil.GetString(ev, "name", "");
					EventEndTime = JsonUtil.GetInt64(ev, "endTime", 0);
					// The grand prize for collecting every gift of the event (ChristmasQuest).
					ChristmasQuest.RewardType = JsonUtil.GetInt(ev, "rewardType", 2);
					ChristmasQuest.RewardInfo = null;
					IDictionary reward = JsonUtil.Get<IDictionary>(ev, "reward");
					if (reward != null)
					{
						ChristmasQuest.RewardInfo = new GiftInfo();
						foreach (object key in reward.Keys)
							ChristmasQuest.RewardInfo.Add(key.ToString(), JsonUtil.GetInt(reward, key.ToString(), 0));
					}
				}

				// The newest app version in the store, its notes and the levels it has
				// (StartGamePopup offers the update to a player past this build's levels).
				if (ret.Contains("appVer"))
				{
					SaveHelper.Instance.Put(SaveKeys.ServerAppVer, JsonUtil.GetString(ret, "appVer"), false);
					SaveHelper.Instance.Put(SaveKeys.ServerMaxLevel, JsonUtil.GetInt(ret, "maxLevel", 0), false);
					SaveHelper.Instance.Put("appVerContent", JsonUtil.GetString(ret, "appVerContent", ""), true);
				}

				// Below the server's lowest accepted version the app must update (the lobby opens AppVerUpPopup).
				Session.Instance.forceUpdate = ClientInfo.CompareVersion(JsonUtil.GetString(ret, "minAppVer", ""), Application.version) > 0;

				SetServerData(JsonUtil.Get<IDictionary>(ret, "game"));
				GetMessages();
				WeeklyTourManager.CheckRewards(false);
			}
			if (cb != null)
				cb(ret);
		}, false);
	}

	/// <summary>
	/// Sends the saved profile. The server refuses data older than its copy unless force is set;
	/// then its copy becomes UserInfo.ServerData (the lobby asks which one to keep).
	/// </summary>
	public void UploadGame(bool force = false)
	{
		UserInfo.Instance.Save();

		Dictionary<string, object> data = new Dictionary<string, object>();
		data.Add("version", UserInfo.Instance.Version);
		data.Add("force", force);
		data.Add("data", SaveHelper.Instance.GetString(SaveKeys.UserInfo));
		data.Add("level", UserInfo.Instance.Level);
		data.Add("coin", UserInfo.Instance.Coin);
		if (WeeklyTourManager.MyRank != null && WeeklyTourManager.MyRank.score > 0)
			data.Add("wtScore", WeeklyTourManager.MyRank.score);

		Send("uploadGame", data, (IDictionary ret) =>
		{
			if (IsOk(ret))
			{
				UserInfo.Instance.Version = JsonUtil.GetInt(ret, "version", UserInfo.Instance.Version);
				// The week's ranks now hold the score sent; the leaderboard shows them.
				if (data.ContainsKey("wtScore"))
					WeeklyTourManager.CheckRewards(true);
			}
			else if (ErrorCode(ret) == ErrorVersionConflict)
			{
				SetServerData(JsonUtil.Get<IDictionary>(ret, "game"));
			}
		});
	}

	/// <summary>
	/// A newer copy on the server is kept in UserInfo.ServerData (StandbyPopup.VConflict).
	/// </summary>
	void SetServerData(IDictionary game)
	{
		if (game == null)
			return;
		int version = JsonUtil.GetInt(game, "version", 0);
		string json = JsonUtil.GetString(game, "data");
		if (version <= UserInfo.Instance.Version || string.IsNullOrEmpty(json))
			return;

		UserInfo.ServerData = ToUserInfo(json);
		UserInfo.ServerData.Version = version;
	}

	/// <summary>
	/// Builds a UserInfo from saved JSON through UserInfo.Load, leaving the local save as it was.
	/// </summary>
	static UserInfo ToUserInfo(string json)
	{
		SaveHelper save = SaveHelper.Instance;
		string local = save.GetString(SaveKeys.UserInfo);
		bool hasULives = save.ContainsKey("ulivesTime");
		long ulives = save.GetLong("ulivesTime");
		bool hasVIP = save.ContainsKey("vipTime");
		long vip = save.GetLong("vipTime");

		save.Put(SaveKeys.UserInfo, json, false);
		UserInfo info = new UserInfo(false);
		info.Load();

		// Load may consume the pending grants and save; those belong to the local profile, which
		// is written back once.
		if (local == null)
			save.Remove(SaveKeys.UserInfo, false);
		else
			save.Put(SaveKeys.UserInfo, local, false);
		if (hasULives)
			save.Put("ulivesTime", ulives, false);
		if (hasVIP)
			save.Put("vipTime", vip, false);
		save.Save();
		return info;
	}

	//------------------------------------------------------------------ messages

	/// <summary>
	/// Adds the messages friends sent to the inbox (MessageManager); they stay on the server until
	/// ReceiveMessages.
	/// </summary>
	public void GetMessages()
	{
		Send("getMessages", new Dictionary<string, object>(), (IDictionary ret) =>
		{
			IList list = JsonUtil.Get<IList>(ret, "messages");
			if (!IsOk(ret) || list == null)
				return;

			MessageManager.InitStatic();
			int added = 0;
			for (int i = 0; i < list.Count; i++)
			{
				IDictionary m = JsonUtil.Get<IDictionary>(list, i);
				if (m == null)
					continue;
				string from = JsonUtil.GetString(m, "from");
				Message.Type type = (Message.Type)JsonUtil.GetInt(m, "type");
				long writedate = JsonUtil.GetInt64(m, "writedate");
				if (string.IsNullOrEmpty(from) || FindMessage(from, type, writedate) != null || MessageManager.Messages.Count > 99)
					continue;

				Message msg = new Message();
				msg.senderFBID = from;
				msg.type = type;
				msg.ver = 2;
				msg.writedate = writedate;
				MessageManager.Messages.Add(msg);
				added++;
			}
			if (added > 0)
			{
				MessageManager.SaveMsgs();
				EventManager.TriggerEvent(EventName.ChangedMessages, null);
			}
		});
	}

	static Message FindMessage(string from, Message.Type type, long writedate)
	{
		List<Message> msgs = MessageManager.Messages;
		for (int i = 0; i < msgs.Count; i++)
		{
			if (msgs[i].senderFBID == from && msgs[i].type == type && msgs[i].writedate == writedate)
				return msgs[i];
		}
		return null;
	}

	/// <summary>
	/// Takes what the messages bring and removes them (here and on the server). Returns the lives
	/// added (as many as fit under MaxLife), the coins added, or for asks the number answered (a
	/// life or coins sent back to each asker). Asks are removed once their answer went through;
	/// done runs when the messages are settled.
	/// </summary>
	public int ReceiveMessages(Message[] msgs, Message.Type mtype, UnityAction done = null)
	{
		MessageManager.InitStatic();
		List<Message> taken = new List<Message>();
		int count = 0;

		if (mtype == Message.Type.ReceiveSendLife)
		{
			int room = Mathf.Max(UserInfo.MaxLife - UserInfo.Instance.Life, 0);
			for (int i = 0; i < msgs.Length && i < room; i++)
				taken.Add(msgs[i]);
			count = taken.Count;
			if (count > 0)
				UserInfo.Instance.SetLife(UserInfo.Instance.Life + count);
		}
		else if (mtype == Message.Type.ReceiveSendCoin)
		{
			taken.AddRange(msgs);
			count = msgs.Length * Message.Coin;
			UserInfo.Instance.Coin += count;
		}
		else
		{
			Message.Type answer = mtype == Message.Type.ReceiveAskCoin ? Message.Type.SendCoin : Message.Type.SendLife;
			List<string> to = new List<string>();
			for (int i = 0; i < msgs.Length; i++)
			{
				if (to.IndexOf(msgs[i].senderFBID) < 0 && MessageManager.CanDoAction(msgs[i].senderFBID, answer))
					to.Add(msgs[i].senderFBID);
			}
			count = msgs.Length;
			if (to.Count > 0)
			{
				SendMessage(to, answer, (IDictionary ret) =>
				{
					if (IsOk(ret))
						RemoveMessages(new List<Message>(msgs));
					if (done != null)
						done();
				});
				return count;
			}
			taken.AddRange(msgs);
		}
		RemoveMessages(taken);
		if (done != null)
			done();
		return count;
	}

	void RemoveMessages(List<Message> taken)
	{
		List<object> removed = new List<object>();
		for (int i = 0; i < taken.Count; i++)
		{
			MessageManager.RemoveMessage(taken[i], false);
			removed.Add(new Dictionary<string, object>() {
				{ "from", taken[i].senderFBID }, { "type", (int)taken[i].type }, { "writedate", taken[i].writedate }
			});
		}
		MessageManager.SaveMsgs();

		if (removed.Count > 0)
			Send("receiveMessages", new Dictionary<string, object>() { { "messages", removed } }, null);
	}

	/// <summary>
	/// Sends a message of the given type (ask or send, life or coin) to friends by Facebook id and
	/// starts their six-hour wait, lifted again when the server refuses it.
	/// </summary>
	public void SendMessage(List<string> to, Message.Type type, UnityAction<IDictionary> cb = null)
	{
		if (to == null || to.Count == 0)
			return;
		MessageManager.Dirty(to, type);

		Dictionary<string, object> data = new Dictionary<string, object>();
		data.Add("fbid", FBHelper.Instance != null ? FBHelper.Instance.FBID : null);
		data.Add("to", new List<object>(to.ToArray()));
		data.Add("type", (int)type);
		Send("sendMessage", data, (IDictionary ret) =>
		{
			if (!IsOk(ret))
			{
				for (int i = 0; i < to.Count; i++)
					MessageManager.Data.Remove(MessageManager.TypeToCode(type) + to[i], false);
				MessageManager.Data.Save();
			}
			if (cb != null)
				cb(ret);
		});
	}

	//------------------------------------------------------------------ shop and gifts

	/// <summary>
	/// Buys an item with coins. The callback runs only once the server accepted it, with the coins
	/// taken and the item added (count: seconds for "infinitylife", default BuyItemQuantity; "life5"
	/// gives five lives, "playon" only costs, the moves are the game's); otherwise an error popup
	/// shows and nothing changes. price -1 = the configured price.
	/// </summary>
	public void BuyItem(string itemId, UnityAction<IDictionary> cb, int price = -1, int count = -1)
	{
		if (price < 0)
			price = IAPConfig.Instance.GetPrice(itemId);
		if (count < 0)
			count = itemId == "life5" ? 5 : (itemId == "playon" ? 1 : IAPConfig.Instance.BuyItemQuantity);

		Dictionary<string, object> data = new Dictionary<string, object>();
		data.Add("itemId", itemId);
		data.Add("price", price);
		data.Add("count", count);
		data.Add("coin", UserInfo.Instance.Coin);

		Send("buyItem", data, (IDictionary ret) =>
		{
			if (!IsOk(ret))
			{
				ShowError(ret);
				return;
			}

			UserInfo.Instance.Coin -= price;
			if (itemId == "life5")
				AddItem("life", count);
			else if (itemId != "playon")
				AddItem(itemId, count);

			if (cb != null)
				cb(ret);
		});
	}

	/// <summary>
	/// Reports a store purchase; once the server accepts it, the product's coins, lives, unlimited
	/// lives, VIP time and items are added. The callback always runs (OrderPopup retries on an
	/// error code).
	/// </summary>
	public void BuyIAPItem(IAPHelperResult result, UnityAction<IDictionary> cb)
	{
		Dictionary<string, object> data = new Dictionary<string, object>();
		data.Add("productId", result.productId);
		data.Add("transactionId", result.transactionId);

		Send("buyIAPItem", data, (IDictionary ret) =>
		{
			if (IsOk(ret))
			{
				// IAPHelper.ValidatePurchase refuses a receipt seen before this time.
				SaveHelper.Instance.Put("iap_" + result.transactionId, Util.NowUnixTimeStamp());
				IAPItem item = IAPConfig.Instance.GetItem(result.productId);
				if (item != null)
				{
					AddItem("coin", (int)item.coin.Get());
					AddItem("life", (int)item.life.Get());
					AddItem("infinitylife", (int)item.infinityLife.Get());
					if (item.vipTime.Get() > 0)
						UserInfo.Instance.VIPTime = UserInfo.Instance.VIPTime + item.vipTime.Get();
					foreach (KeyValuePair<string, CryptLong> kv in item.items)
						AddItem(kv.Key, (int)kv.Value.Get());
				}
			}
			else
			{
				ShowError(ret);
			}

			if (cb != null)
				cb(ret);
		});
	}

	/// <summary>
	/// Adds a gift at once (lives beyond MaxLife go to the inbox) and reports it; the callback
	/// gets the server's answer.
	/// </summary>
	public void CollectGift(GiftInfo info, UnityAction<IDictionary> cb)
	{
		if (info == null)
			return;

		Dictionary<string, object> gifts = new Dictionary<string, object>();
		foreach (KeyValuePair<string, CryptInt> kv in info.gifts)
		{
			AddItem(kv.Key, kv.Value.Get());
			gifts.Add(kv.Key, kv.Value.Get());
		}

		Dictionary<string, object> data = new Dictionary<string, object>();
		data.Add("code", info.code);
		data.Add("gifts", gifts);
		Send("collectGift", data, cb);
	}

	/// <summary>
	/// Adds the daily wheel's prize at once and reports it.
	/// </summary>
	public void CollectDailyBonus(string itemId, CryptLong count)
	{
		int n = (int)count.Get();
		AddItem(itemId, n);

		Dictionary<string, object> data = new Dictionary<string, object>();
		data.Add("itemId", itemId);
		data.Add("count", n);
		Send("collectDailyBonus", data, null);
	}

	/// <summary>
	/// Adds an item to the profile: coins, lives up to MaxLife with the rest as inbox lives,
	/// unlimited lives in seconds, or a booster count.
	/// </summary>
	void AddItem(string itemId, int count)
	{
		if (count <= 0)
			return;

		if (itemId == "coin")
		{
			UserInfo.Instance.Coin += count;
		}
		else if (itemId == "life")
		{
			int fit = Mathf.Min(count, Mathf.Max(UserInfo.MaxLife - UserInfo.Instance.Life, 0));
			if (fit > 0)
				UserInfo.Instance.SetLife(UserInfo.Instance.Life + fit);
			if (count > fit)
			{
				for (int i = fit; i < count; i++)
					MessageManager.AddMessage(Common.SoltelioFBID, Message.Type.ReceiveSendLife, false);
				MessageManager.SaveMsgs();
			}
		}
		else if (itemId == "infinitylife")
		{
			UserInfo.Instance.InfinityLife = UserInfo.Instance.InfinityLife + count;
		}
		else
		{
			UserInfo.Instance.AddItemCount(itemId, count);
		}
	}

	//------------------------------------------------------------------ play and logs

	/// <summary>
	/// Tells the server a level (Session.level, levelMode) starts. The callback always runs, also
	/// without the server, so play goes on offline.
	/// </summary>
	public void StartLevel(UnityAction<IDictionary> cb)
	{
		Dictionary<string, object> data = new Dictionary<string, object>();
		data.Add("level", Session.Instance.level);
		data.Add("mode", (int)Session.Instance.levelMode);
		Send("startLevel", data, cb);
	}

	/// <summary>
	/// Coin log: the balance before a change and the change.
	/// </summary>
	public void CLog(string tag, int before, int delta)
	{
		Dictionary<string, object> data = new Dictionary<string, object>();
		data.Add("tag", tag);
		data.Add("before", before);
		data.Add("delta", delta);
		Send("clog", data, null);
	}

	/// <summary>
	/// Sends LOGReporter's events; they are copied here, since the caller clears the list next.
	/// </summary>
	public void ReportLog(IList logs)
	{
		if (logs == null || logs.Count == 0)
			return;
		List<object> copy = new List<object>();
		for (int i = 0; i < logs.Count; i++)
			copy.Add(logs[i]);
		Send("reportLog", new Dictionary<string, object>() { { "logs", copy } }, null);
	}

	//------------------------------------------------------------------ weekly tour

	/// <summary>
	/// This week's ranks, the player's own rank and the rewards of past weeks not yet collected.
	/// </summary>
	public void GetWeeklyTourRanks(UnityAction<IDictionary> cb)
	{
		Send("wtRank", new Dictionary<string, object>(), cb);
	}

	public void CollectWeeklyTourReward(long rewardId)
	{
		Send("wtCollectReward", new Dictionary<string, object>() { { "id", rewardId } }, null);
	}

	//------------------------------------------------------------------ sending

	public static int ErrorCode(IDictionary ret)
	{
		return JsonUtil.GetInt(ret, "errorCode", ErrorNetwork);
	}

	public static bool IsOk(IDictionary ret)
	{
		return ret != null && ErrorCode(ret) == 0;
	}

	static void ShowError(IDictionary ret)
	{
		if (PopupManager.Instance == null)
			return;
		if (ErrorCode(ret) == ErrorNetwork)
			ErrorPopup.InternetError();
		else
			ErrorPopup.SomethingWentWrong();
	}

	/// <summary>
	/// Serialises now (callers may change their data afterwards) and posts on Common's coroutines.
	/// Without a user id, a login goes first.
	/// </summary>
	void Send(string action, Dictionary<string, object> data, UnityAction<IDictionary> cb, bool needsUid = true)
	{
		if (needsUid && UID <= 0)
		{
			Dictionary<string, object> pending = data;
			Login((IDictionary ret) =>
			{
				if (IsOk(ret) && UID > 0)
					Send(action, pending, cb);
				else if (cb != null)
					cb(ret);
			});
			return;
		}

		data["uid"] = UID;
		string json = Json.Serialize(data);
		if (Common.Instance == null)
		{
			if (cb != null)
				cb(NetworkError());
			return;
		}
		Common.Instance.StartCoroutine(_Send(ServerUrl + action, json, cb));
	}

	static IDictionary NetworkError()
	{
		return new Dictionary<string, object>() { { "errorCode", (long)ErrorNetwork } };
	}

	IEnumerator _Send(string url, string json, UnityAction<IDictionary> cb)
	{
		Dictionary<string, string> headers = new Dictionary<string, string>();
		headers.Add("Content-Type", "application/json");
		WWW www = new WWW(url, Encoding.UTF8.GetBytes(json), headers);
		yield return www;

		IDictionary ret = null;
		if (string.IsNullOrEmpty(www.error))
			ret = Json.Deserialize(www.text) as IDictionary;
		else
			Debug.LogWarning("ReqManager " + url + ": " + www.error);
		www.Dispose();

		if (ret == null)
			ret = NetworkError();
		// The server is under maintenance until "maintenanceEnd": one popup says until when.
		if (ErrorCode(ret) == ErrorMaintenance && PopupManager.Instance != null)
		{
			PopupManager.Instance.ClosePopup(typeof(ErrorPopup));
			ErrorPopup.Maintenance(JsonUtil.GetInt64(ret, "maintenanceEnd", 0));
		}
		if (cb != null)
			cb(ret);
	}
}
