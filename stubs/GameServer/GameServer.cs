// Stands in for the game's server (the one behind the game's own ReqManager): a small HttpListener
// on 127.0.0.1 that answers each request from the data the request carries. Every request is a POST
// of a JSON object to http://127.0.0.1:<port>/<action>; every answer is a JSON object with
// "errorCode" (0 = accepted). State lives in memory and, when a data folder is given, in
// <dataFolder>/gameserver.json (loaded on Start, written after each change).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

public class GameServer
{
	public const int ErrOk = 0;
	public const int ErrBadRequest = 1;
	public const int ErrUnknownUser = 2;
	public const int ErrVersionConflict = 3;
	public const int ErrNotEnoughCoins = 4;
	public const int ErrUnknownReward = 5;
	public const int ErrMaintenance = 6;

	const long WeekSeconds = 7 * 24 * 3600;

	public class Message
	{
		public string from;
		public int type;
		public long writedate;
	}

	public class Reward
	{
		public long id;
		public int rank;
		public Dictionary<string, int> gifts = new Dictionary<string, int>();
	}

	/// <summary>A gift the server gives a user (shown at the next lobby): its code, texts and items.</summary>
	public class Gift
	{
		public string code;
		public string title;
		public string desc;
		public Dictionary<string, int> gifts = new Dictionary<string, int>();
	}

	public class User
	{
		public long uid;
		public string deviceId;
		public string fbid;
		public string uname;
		public int level;
		public int coin;
		public int version;
		/// <summary>The user's type ("ut": 3 and up get the second coin shop), told at login.</summary>
		public int ut;
		/// <summary>The user's limited-time offer (an IAP product id, null: none) and its end (unix seconds).</summary>
		public string offer;
		public long offerEnd;
		public string data;
		public Dictionary<long, int> wtScores = new Dictionary<long, int>();
		public List<long> rewardedWeeks = new List<long>();
		public List<Reward> rewards = new List<Reward>();
		public List<Message> messages = new List<Message>();
		public Dictionary<int, int> levelStarts = new Dictionary<int, int>();
		public List<string> transactions = new List<string>();
		public List<string> gifts = new List<string>();
		/// <summary>Gifts waiting for the user; one goes once collected with its code.</summary>
		public List<Gift> giftBox = new List<Gift>();
		public List<string> logs = new List<string>();
	}

	public class State
	{
		public long nextUid = 1;
		public long nextRewardId = 1;
		public List<User> users = new List<User>();
		/// <summary>Weekly-tour reward per final rank ("1", "2"...): item id -> count.</summary>
		public Dictionary<string, Dictionary<string, int>> wtRewards = new Dictionary<string, Dictionary<string, int>>();
		/// <summary>The app's newest version in the store (null: not told), its notes and its number of levels.</summary>
		public string appVer;
		public string appVerContent;
		public int maxLevel;
		/// <summary>The lowest app version still accepted (null: any); older apps must update.</summary>
		public string minAppVer;
		/// <summary>Until this time (unix seconds) every request is answered with errorCode 6 and maintenanceEnd.</summary>
		public long maintenanceEnd;
		/// <summary>The running event (null: none): its name, end (unix seconds), prize type (1 boosters, 2 coins) and prize.</summary>
		public string eventName;
		public long eventEndTime;
		public int eventRewardType = 2;
		public Dictionary<string, int> eventReward = new Dictionary<string, int>();
	}

	static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

	readonly string _dataFolder;
	readonly object _lock = new object();
	State _state = new State();
	HttpListener _listener;
	Thread _thread;

	/// <summary>Server time in unix seconds; weeks of the weekly tour are counted from it.</summary>
	public Func<long> Clock = () => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

	public int Port { get; private set; }

	public GameServer(string dataFolder = null)
	{
		_dataFolder = dataFolder;
	}

	/// <summary>The stored state (read under no lock; for tests and the console).</summary>
	public State Data { get { return _state; } }

	/// <summary>Listens on 127.0.0.1:port; port 0 picks a free port (see Port).</summary>
	public void Start(int port)
	{
		if (_listener != null)
			throw new InvalidOperationException("already started");
		Load();

		for (int attempt = 0; ; attempt++)
		{
			int p = port != 0 ? port : FreePort();
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + p + "/");
			try
			{
				listener.Start();
			}
			catch (HttpListenerException)
			{
				listener.Close();
				if (port != 0 || attempt >= 20)
					throw;
				continue;
			}
			_listener = listener;
			Port = p;
			break;
		}

		_thread = new Thread(Serve) { IsBackground = true, Name = "GameServer" };
		_thread.Start();
	}

	public void Stop()
	{
		var listener = _listener;
		if (listener == null)
			return;
		_listener = null;
		try { listener.Stop(); } catch (ObjectDisposedException) { }
		listener.Close();
		_thread?.Join(2000);
		_thread = null;
	}

	static int FreePort()
	{
		var tcp = new TcpListener(IPAddress.Loopback, 0);
		tcp.Start();
		int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
		tcp.Stop();
		return port;
	}

	void Serve()
	{
		var listener = _listener;
		while (listener != null && listener.IsListening)
		{
			HttpListenerContext ctx;
			try
			{
				ctx = listener.GetContext();
			}
			catch (Exception)
			{
				return;
			}
			ThreadPool.QueueUserWorkItem(_ => Answer(ctx));
		}
	}

	void Answer(HttpListenerContext ctx)
	{
		// The game's requests are POSTs; an episode background is fetched by GET.
		if (ctx.Request.HttpMethod == "GET")
		{
			EpisodeBackground.Answer(ctx);
			return;
		}
		JsonObject response;
		try
		{
			string body;
			using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
				body = reader.ReadToEnd();
			string action = ctx.Request.Url.AbsolutePath.Trim('/');
			JsonObject request = string.IsNullOrWhiteSpace(body) ? new JsonObject() : JsonNode.Parse(body) as JsonObject;
			if (request == null)
				response = Error(ErrBadRequest, "body is not a JSON object");
			else
				lock (_lock)
					response = Handle(action, request);
		}
		catch (Exception e)
		{
			response = Error(ErrBadRequest, e.Message);
		}

		try
		{
			byte[] bytes = Encoding.UTF8.GetBytes(response.ToJsonString());
			ctx.Response.StatusCode = 200;
			ctx.Response.ContentType = "application/json";
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.Close();
		}
		catch (Exception)
		{
			// the client went away
		}
	}

	/// <summary>Answers one request (action = the URL path without slashes).</summary>
	public JsonObject Handle(string action, JsonObject req)
	{
		JsonObject res;
		bool changed = true;
		if (Clock() < _state.maintenanceEnd)
		{
			res = Error(ErrMaintenance, "maintenance");
			res["maintenanceEnd"] = _state.maintenanceEnd;
			return res;
		}
		switch (action)
		{
			case "login": res = Login(req); break;
			case "uploadGame": res = UploadGame(req); break;
			case "getMessages": res = GetMessages(req); changed = false; break;
			case "receiveMessages": res = ReceiveMessages(req); break;
			case "sendMessage": res = SendMessage(req); break;
			case "buyItem": res = BuyItem(req); break;
			case "buyIAPItem": res = BuyIAPItem(req); break;
			case "collectGift": res = CollectGift(req); break;
			case "collectDailyBonus": res = CollectGift(req); break;
			case "startLevel": res = StartLevel(req); break;
			case "clog": res = AddLog(req, "clog"); break;
			case "reportLog": res = AddLog(req, "log"); break;
			case "wtRank": res = WtRank(req); break;
			case "wtCollectReward": res = WtCollectReward(req); break;
			default: return Error(ErrBadRequest, "unknown action " + action);
		}
		if (changed && JsonInt(res, "errorCode") == ErrOk)
			Save();
		return res;
	}

	// ------------------------------------------------------------------ actions

	/// <summary>
	/// {deviceId, fbid?, uname?, level?, coin?} -> {uid, game?: {version, data}, appVer?, appVerContent?, maxLevel?,
	/// event?: {name, endTime, rewardType, reward}}. One user per
	/// device id; a Facebook id already known leads to that user's account.
	/// Lobby settings in the answer: ut, offer?: {id, endTime}, gifts: [{code, title, desc, gifts}], minAppVer?.
	/// </summary>
	JsonObject Login(JsonObject req)
	{
		string deviceId = Str(req, "deviceId");
		string fbid = Str(req, "fbid");
		if (string.IsNullOrEmpty(deviceId) && string.IsNullOrEmpty(fbid))
			return Error(ErrBadRequest, "deviceId missing");

		User user = null;
		if (!string.IsNullOrEmpty(fbid))
			user = _state.users.FirstOrDefault(u => u.fbid == fbid);
		if (user == null && !string.IsNullOrEmpty(deviceId))
			user = _state.users.FirstOrDefault(u => u.deviceId == deviceId);
		if (user == null)
		{
			user = new User { uid = _state.nextUid++, deviceId = deviceId };
			_state.users.Add(user);
		}
		if (!string.IsNullOrEmpty(fbid))
			user.fbid = fbid;
		if (!string.IsNullOrEmpty(Str(req, "uname")))
			user.uname = Str(req, "uname");
		if (req.ContainsKey("level"))
			user.level = JsonInt(req, "level");
		if (req.ContainsKey("coin"))
			user.coin = JsonInt(req, "coin");

		var res = Ok();
		res["uid"] = user.uid;
		res["ut"] = user.ut;
		if (user.offer != null)
			res["offer"] = new JsonObject { ["id"] = user.offer, ["endTime"] = user.offerEnd };
		var giftBox = new JsonArray();
		foreach (var g in user.giftBox)
			giftBox.Add(new JsonObject { ["code"] = g.code, ["title"] = g.title, ["desc"] = g.desc, ["gifts"] = JsonSerializer.SerializeToNode(g.gifts) });
		res["gifts"] = giftBox;
		if (user.data != null)
			res["game"] = Game(user);
		if (_state.appVer != null)
		{
			res["appVer"] = _state.appVer;
			res["appVerContent"] = _state.appVerContent ?? "";
			res["maxLevel"] = _state.maxLevel;
		}
		if (_state.minAppVer != null)
			res["minAppVer"] = _state.minAppVer;
		if (_state.eventName != null)
		{
			var reward = new JsonObject();
			foreach (var kv in _state.eventReward)
				reward[kv.Key] = kv.Value;
			res["event"] = new JsonObject { ["name"] = _state.eventName, ["endTime"] = _state.eventEndTime, ["rewardType"] = _state.eventRewardType, ["reward"] = reward };
		}
		return res;
	}

	/// <summary>
	/// {uid, version, force, data, level, coin, wtScore?} -> {version}. Data older than the stored
	/// version is refused (errorCode 3, with the stored game) unless force is set.
	/// </summary>
	JsonObject UploadGame(JsonObject req)
	{
		User user = FindUser(req);
		if (user == null)
			return Error(ErrUnknownUser, "unknown uid");
		int version = JsonInt(req, "version");
		if (user.data != null && version < user.version && !JsonBool(req, "force"))
		{
			var conflict = Error(ErrVersionConflict, "stored data is newer");
			conflict["game"] = Game(user);
			return conflict;
		}
		user.version = Math.Max(version, user.version) + 1;
		user.data = Str(req, "data");
		if (req.ContainsKey("level"))
			user.level = JsonInt(req, "level");
		if (req.ContainsKey("coin"))
			user.coin = JsonInt(req, "coin");
		if (req.ContainsKey("wtScore"))
		{
			long week = Week();
			int score = JsonInt(req, "wtScore");
			int old;
			if (!user.wtScores.TryGetValue(week, out old) || old < score)
				user.wtScores[week] = score;
		}
		var res = Ok();
		res["version"] = user.version;
		return res;
	}

	/// <summary>{uid} -> {messages: [{from, type, writedate}]}: what others sent to this user.</summary>
	JsonObject GetMessages(JsonObject req)
	{
		User user = FindUser(req);
		if (user == null)
			return Error(ErrUnknownUser, "unknown uid");
		var list = new JsonArray();
		foreach (var m in user.messages)
			list.Add(MessageJson(m));
		var res = Ok();
		res["messages"] = list;
		return res;
	}

	/// <summary>{uid, messages: [{from, type, writedate}]} -> {}: the received ones are removed.</summary>
	JsonObject ReceiveMessages(JsonObject req)
	{
		User user = FindUser(req);
		if (user == null)
			return Error(ErrUnknownUser, "unknown uid");
		foreach (var node in Arr(req, "messages"))
		{
			var o = node as JsonObject;
			if (o == null)
				continue;
			string from = Str(o, "from");
			int type = JsonInt(o, "type");
			long writedate = JsonLong(o, "writedate");
			user.messages.RemoveAll(m => m.from == from && m.type == type && m.writedate == writedate);
		}
		return Ok();
	}

	/// <summary>
	/// {uid, fbid, to: [fbid...], type} -> {}. Each recipient known by its Facebook id gets the
	/// receiving side of the type (AskLife 0 -> 3, SendLife 1 -> 2, AskCoin 4 -> 7, SendCoin 5 -> 6).
	/// </summary>
	JsonObject SendMessage(JsonObject req)
	{
		User user = FindUser(req);
		if (user == null)
			return Error(ErrUnknownUser, "unknown uid");
		string from = Str(req, "fbid");
		if (string.IsNullOrEmpty(from))
			from = user.fbid;
		if (string.IsNullOrEmpty(from))
			return Error(ErrBadRequest, "sender has no fbid");
		int type = JsonInt(req, "type");
		int receivedType;
		switch (type)
		{
			case 0: receivedType = 3; break;
			case 1: receivedType = 2; break;
			case 4: receivedType = 7; break;
			case 5: receivedType = 6; break;
			default: return Error(ErrBadRequest, "type " + type + " cannot be sent");
		}
		long now = Clock();
		foreach (var node in Arr(req, "to"))
		{
			string to = node?.ToString();
			User target = _state.users.FirstOrDefault(u => !string.IsNullOrEmpty(u.fbid) && u.fbid == to);
			if (target == null)
				continue;
			target.messages.Add(new Message { from = from, type = receivedType, writedate = now });
		}
		return Ok();
	}

	/// <summary>
	/// {uid, itemId, price, count, coin} -> {itemId, count, coin}: refused (errorCode 4) when the
	/// coins sent are fewer than the price; otherwise the coins left are recorded.
	/// </summary>
	JsonObject BuyItem(JsonObject req)
	{
		User user = FindUser(req);
		if (user == null)
			return Error(ErrUnknownUser, "unknown uid");
		string itemId = Str(req, "itemId");
		int price = JsonInt(req, "price");
		int coin = JsonInt(req, "coin");
		if (string.IsNullOrEmpty(itemId) || price < 0)
			return Error(ErrBadRequest, "itemId or price missing");
		if (coin < price)
			return Error(ErrNotEnoughCoins, "not enough coins");
		user.coin = coin - price;
		return Ok();
	}

	/// <summary>{uid, productId, transactionId} -> {}; the transaction is recorded (a bought offer ends).</summary>
	JsonObject BuyIAPItem(JsonObject req)
	{
		User user = FindUser(req);
		if (user == null)
			return Error(ErrUnknownUser, "unknown uid");
		string productId = Str(req, "productId");
		if (string.IsNullOrEmpty(productId))
			return Error(ErrBadRequest, "productId missing");
		string transactionId = Str(req, "transactionId") ?? "";
		user.transactions.Add(productId + ":" + transactionId);
		if (productId == user.offer)
			user.offer = null;
		return Ok();
	}

	/// <summary>{uid, code?, gifts: {itemId: count}} (or {uid, itemId, count}) -> {}; recorded for the user, a waiting gift of that code is removed.</summary>
	JsonObject CollectGift(JsonObject req)
	{
		User user = FindUser(req);
		if (user == null)
			return Error(ErrUnknownUser, "unknown uid");
		var gifts = new JsonObject();
		if (req["gifts"] is JsonObject g)
		{
			foreach (var kv in g)
				gifts[kv.Key] = JsonInt(g, kv.Key);
		}
		else if (!string.IsNullOrEmpty(Str(req, "itemId")))
		{
			gifts[Str(req, "itemId")] = JsonInt(req, "count");
		}
		if (gifts.Count == 0)
			return Error(ErrBadRequest, "no gifts");
		var entry = new JsonObject { ["time"] = Clock(), ["code"] = Str(req, "code"), ["gifts"] = gifts.DeepClone() };
		user.gifts.Add(entry.ToJsonString());
		int waiting = user.giftBox.FindIndex(w => w.code != null && w.code == Str(req, "code"));
		if (waiting >= 0)
			user.giftBox.RemoveAt(waiting);
		return Ok();
	}

	/// <summary>{uid, level, mode} -> {}: the user's starts of that level are counted.</summary>
	JsonObject StartLevel(JsonObject req)
	{
		User user = FindUser(req);
		if (user == null)
			return Error(ErrUnknownUser, "unknown uid");
		int level = JsonInt(req, "level");
		int count;
		user.levelStarts.TryGetValue(level, out count);
		user.levelStarts[level] = ++count;
		return Ok();
	}

	/// <summary>clog {uid, tag, before, delta} and reportLog {uid, logs: [...]} -> {}: appended to the user's log.</summary>
	JsonObject AddLog(JsonObject req, string kind)
	{
		User user = FindUser(req);
		if (user == null)
			return Error(ErrUnknownUser, "unknown uid");
		if (kind == "log")
		{
			foreach (var node in Arr(req, "logs"))
			{
				user.logs.Add(node?.ToJsonString() ?? "null");
			}
		}
		else
		{
			var entry = (JsonObject)req.DeepClone();
			entry["t"] = "clog";
			entry["time"] = Clock();
			user.logs.Add(entry.ToJsonString());
		}
		return Ok();
	}

	/// <summary>
	/// {uid} -> {ranks: [{uid, fbid, uname, rank, score, level}], me, rewards:
	/// [{id, rank, gifts}]}. Ranks of this week come from the scores uploaded; for each past
	/// week the user scored in, the final rank is worked out once and, when the reward table has
	/// that rank, a reward is stored for the user until collected.
	/// </summary>
	JsonObject WtRank(JsonObject req)
	{
		User user = FindUser(req);
		if (user == null)
			return Error(ErrUnknownUser, "unknown uid");
		long week = Week();

		foreach (long past in user.wtScores.Keys.Where(w => w < week && !user.rewardedWeeks.Contains(w)).ToList())
		{
			user.rewardedWeeks.Add(past);
			int rank = Ranking(past).FindIndex(u => u.uid == user.uid) + 1;
			Dictionary<string, int> gifts;
			if (rank > 0 && _state.wtRewards.TryGetValue(rank.ToString(), out gifts) && gifts.Count > 0)
				user.rewards.Add(new Reward { id = _state.nextRewardId++, rank = rank, gifts = new Dictionary<string, int>(gifts) });
		}

		var ranks = new JsonArray();
		JsonObject me = null;
		var ranking = Ranking(week);
		for (int i = 0; i < ranking.Count; i++)
		{
			var r = RankJson(ranking[i], i + 1, ranking[i].wtScores[week]);
			if (ranking[i].uid == user.uid)
				me = (JsonObject)r.DeepClone();
			ranks.Add(r);
		}
		if (me == null)
			me = RankJson(user, 0, 0);

		var rewards = new JsonArray();
		foreach (var r in user.rewards)
		{
			var gifts = new JsonObject();
			foreach (var kv in r.gifts)
				gifts[kv.Key] = kv.Value;
			rewards.Add(new JsonObject { ["id"] = r.id, ["rank"] = r.rank, ["gifts"] = gifts });
		}

		var res = Ok();
		res["ranks"] = ranks;
		res["me"] = me;
		res["rewards"] = rewards;
		return res;
	}

	/// <summary>{uid, id} -> {}: the stored reward is removed once collected.</summary>
	JsonObject WtCollectReward(JsonObject req)
	{
		User user = FindUser(req);
		if (user == null)
			return Error(ErrUnknownUser, "unknown uid");
		long id = JsonLong(req, "id");
		if (user.rewards.RemoveAll(r => r.id == id) == 0)
			return Error(ErrUnknownReward, "no such reward");
		return Ok();
	}

	// ------------------------------------------------------------------ helpers

	long Week()
	{
		return Clock() / WeekSeconds;
	}

	List<User> Ranking(long week)
	{
		return _state.users.Where(u => u.wtScores.ContainsKey(week))
			.OrderByDescending(u => u.wtScores[week]).ThenBy(u => u.uid).ToList();
	}

	static JsonObject RankJson(User u, int rank, int score)
	{
		return new JsonObject
		{
			["uid"] = u.uid, ["fbid"] = u.fbid, ["uname"] = u.uname,
			["rank"] = rank, ["score"] = score, ["level"] = u.level,
		};
	}

	static JsonObject MessageJson(Message m)
	{
		return new JsonObject { ["from"] = m.from, ["type"] = m.type, ["writedate"] = m.writedate };
	}

	static JsonObject Game(User user)
	{
		return new JsonObject { ["version"] = user.version, ["data"] = user.data };
	}

	User FindUser(JsonObject req)
	{
		long uid = JsonLong(req, "uid");
		return _state.users.FirstOrDefault(u => u.uid == uid);
	}

	static JsonObject Ok()
	{
		return new JsonObject { ["errorCode"] = ErrOk };
	}

	static JsonObject Error(int code, string message)
	{
		return new JsonObject { ["errorCode"] = code, ["error"] = message };
	}

	static string Str(JsonObject o, string key)
	{
		var n = o[key];
		if (n == null)
			return null;
		return n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString();
	}

	static IEnumerable<JsonNode> Arr(JsonObject o, string key)
	{
		return o[key] as JsonArray ?? new JsonArray();
	}

	static long JsonLong(JsonObject o, string key)
	{
		var n = o[key];
		if (n == null)
			return 0;
		switch (n.GetValueKind())
		{
			case JsonValueKind.Number:
				long l;
				if (n.AsValue().TryGetValue(out l))
					return l;
				int i;
				if (n.AsValue().TryGetValue(out i))
					return i;
				return (long)double.Parse(n.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture);
			case JsonValueKind.String: long v; return long.TryParse(n.GetValue<string>(), out v) ? v : 0;
			case JsonValueKind.True: return 1;
			default: return 0;
		}
	}

	static int JsonInt(JsonObject o, string key)
	{
		return (int)JsonLong(o, key);
	}

	static bool JsonBool(JsonObject o, string key)
	{
		var n = o[key];
		return n != null && (n.GetValueKind() == JsonValueKind.True || (n.GetValueKind() == JsonValueKind.Number && JsonLong(o, key) != 0));
	}

	// ------------------------------------------------------------------ persistence

	string DataFile { get { return _dataFolder == null ? null : Path.Combine(_dataFolder, "gameserver.json"); } }

	void Load()
	{
		if (DataFile == null || !File.Exists(DataFile))
			return;
		_state = JsonSerializer.Deserialize<State>(File.ReadAllText(DataFile), _jsonOptions) ?? new State();
	}

	void Save()
	{
		if (DataFile == null)
			return;
		Directory.CreateDirectory(_dataFolder);
		string tmp = DataFile + ".tmp";
		File.WriteAllText(tmp, JsonSerializer.Serialize(_state, _jsonOptions));
		File.Move(tmp, DataFile, true);
	}
}
