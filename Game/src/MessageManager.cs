/*
 * Keeps a static, shared list of received social messages. The list is saved as a JSON array under
 * "msgs" in a SaveHelper store. The same store also holds a per-friend cooldown timestamp for each
 * message type. InitStatic loads the store once and rebuilds the list, the Data property triggers
 * that lazily, and SaveMsgs writes the whole list back. AddMessage and the Dirty overloads record
 * when an action happened, keyed by a type code plus a friend id, and CanDoAction refuses the same
 * action for that friend within six hours.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MiniJSONLib;

public class MessageManager
{
	/// <summary>
	/// Public and static, so every caller edits the same list; both InitStatic and AddMessage stop
	/// adding once it holds 100 entries.
	/// </summary>
	public static List<Message> _messages = new List<Message>();
	public static List<Message> Messages
	{
		get { return _messages; }
	}

	/// <summary>
	/// Counted by a linear scan each time it is read.
	/// </summary>
	public static int LifeMessageCount
	{
		get {
			int cnt = 0;
			for (int i = 0; i < Messages.Count;i++)
			{
				if (Messages[i].type == Message.Type.ReceiveSendLife)
					cnt++;
			}
			return cnt;
		}
	}

	private static SaveHelper _data;
	/// <summary>
	/// Runs only once: a non-null _data means loading already happened.
	/// </summary>
	public static void InitStatic()
	{
		if (_data != null)
			return;

		_data = new SaveHelper("sm");
		_data.Load();

		// 메세지 로딩
		string msgs = _data.GetString("msgs");
		if (!string.IsNullOrEmpty(msgs))
		{
			IList list = Json.Deserialize(msgs) as IList;
			if (list != null)
			{
				int cleanCount = 0;
				// Walks the stored array from its end, so messages are appended in reverse of
				// their stored order.
				for (int i=list.Count-1;i>=0;i--)
				{
					IDictionary dic = JsonUtil.Get<IDictionary>(list, i);
					if (dic == null)
					{
						cleanCount++;
						continue;
					}
					string sfbid = JsonUtil.GetString(dic, "sfbid");
					int mtype = JsonUtil.GetInt(dic, "mtype");
					long writedate = JsonUtil.GetInt64(dic, "writedate");

					// Only mtype values 2, 3, 6 and 7 are kept; other types, empty sender ids and
					// any entry met after the list reaches 100 are dropped and counted.
					if (mtype < 2 || mtype == 4 || mtype == 5 || mtype > 7
						|| Messages.Count > 99 || string.IsNullOrEmpty(sfbid)
					)
					{
						cleanCount++;
						continue;
					}
					Message msg = new Message();
					msg.senderFBID = sfbid;
					msg.type = (Message.Type)mtype;
					msg.ver = 2;
					msg.writedate = writedate;
					Messages.Add(msg);
				}
				// Rewrites the store without the dropped entries so they are not read again.
				if (cleanCount > 0)
					SaveMsgs();
			}
		}
	}

	public static SaveHelper Data
	{
		get {
			InitStatic();
			return _data;
		}
	}

	// 파일에 저장
	public static void SaveMsgs()
	{
		// Reads _data directly rather than through Data, so InitStatic must already have run; only
		// sender id, type and write date are serialized.
		List<Dictionary<string, object>> msgs = new List<Dictionary<string, object>>();
		for (int i = 0; i < Messages.Count; i++)
		{
			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic.Add("sfbid", Messages[i].senderFBID);
			dic.Add("mtype", (int)Messages[i].type);
			dic.Add("writedate", Messages[i].writedate);
			msgs.Add(dic);
		}
		_data.Put("msgs", Json.Serialize(msgs), true);
	}

	// 받은 생명 메세지를 코인 메세지로 바꾸기
	public static bool ReplaceLifeToCoin(bool save = true)
	{
		// Converts every ReceiveSendLife message in place; with save set it writes the list even
		// when nothing changed, and the return value reports whether anything did.
		int cnt = 0;
		for (int i = 0; i < Messages.Count; i++)
		{
			if (Messages[i].type == Message.Type.ReceiveSendLife)
			{
				Messages[i].type = Message.Type.ReceiveSendCoin;
				cnt++;
			}
		}
		if (save)
			SaveMsgs();

		return cnt > 0;
	}

	// 메세지 추가
	public static void AddMessage(string sfbid, Message.Type mtype, bool save)
	{
		// Cooldown check comes first, then the cap: a Count above 99 rejects the new message.
		if (!CanDoAction(sfbid, mtype))
			return;

		if (Messages.Count > 99)
			return;
		
		// The cooldown timestamp is stored before the message is added; with save set both Dirty
		// and SaveMsgs persist.
		Dirty(sfbid, mtype, save);
		Message msg = new Message();
		msg.senderFBID = sfbid;
		msg.type = mtype;
		msg.ver = 2;
		msg.writedate = Util.NowUnixTimeStamp();

		Messages.Add(msg);
		if (save)
			SaveMsgs();
	}

	// 메세지 삭제
	public static void RemoveMessage(Message msg, bool save)
	{
		// List.Remove matches this exact instance; a message not in the list is ignored, but the
		// list is still saved when save is set.
		Messages.Remove(msg);
		if (save)
			SaveMsgs();
	}

	// 메세지 Type -> 코드 (로컬저장용)
	public static string TypeToCode(Message.Type type)
	{
		// Each code is the prefix of the cooldown keys used by CanDoAction and Dirty; any type not
		// matched falls through to "ra".
		if (type == Message.Type.SendCoin) return "sc";
		if (type == Message.Type.AskCoin) return "ac";
		if (type == Message.Type.ReceiveSendCoin) return "rsc";
		if (type == Message.Type.ReceiveAskCoin) return "rac";
		if (type == Message.Type.SendLife) return "s";
		if (type == Message.Type.AskLife) return "a";
		if (type == Message.Type.ReceiveSendLife) return "rs";
		return "ra";
	}

	// 메시지 가능 여부
	public static bool CanDoAction(string fbid, Message.Type type)
	{
		return CanDoAction(fbid, TypeToCode(type));
	}

	public static bool CanDoAction(string fbid, string code)
	{
		// This literal id always passes, without reading any stored timestamp.
		if (fbid == "soltelio")
			return true;
		// The key is the code followed by the id, e.g. "s" and "123" give "s123". With a stored
		// time of 1000, at 20000 the gap 19000 is under 21600 and the action is refused; at 22600
		// it is allowed.
		if (Data.ContainsKey(code + fbid))
		{
			long lastDate = Data.GetLong(code + fbid);
			if (Util.NowUnixTimeStamp() - lastDate < 21600)
				return false;
		}
		return true;
	}

	// 보낼수 있는 친구 목록
	public static List<string> GetAvailableFriends(Message.Type type)
	{
		List<string> list = new List<string>();
		// The code is computed once and reused for every friend.
		string dateKey = TypeToCode(type);
		foreach (KeyValuePair<string, string> kvp in FBHelper.Instance.Friends)
		{
			if (CanDoAction(kvp.Key, dateKey))
			{
				list.Add(kvp.Key);
			}
		}
		return list;
	}

	// 메세지 타입일 경우, 저장소에 사용일 시간을 체크함 (6시간 후에 사용가능)
	private static void Dirty(string fbid, string code, bool save)
	{
		// Stores the current Unix time that CanDoAction later compares against 21600 seconds.
		Data.Put(code + fbid, Util.NowUnixTimeStamp(), save);
	}
	private static void Dirty(string fbid, Message.Type type, bool save)
	{
		Dirty(fbid, TypeToCode(type), save);
	}

	// 친구 여러명의 카운트 수동 갱신
	public static void Dirty(List<string> fbid, Message.Type type)
	{
		// Each friend is written with save off, then a single Data.Save persists them all.
		string code = TypeToCode(type);
		for(int i=0;i<fbid.Count;i++)
			Dirty(fbid[i], code, false);
		Data.Save();
	}
}
