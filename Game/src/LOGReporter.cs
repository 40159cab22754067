/*
 * Buffers analytics events as small dictionaries with short keys, passes the batch to
 * ReqManager.Instance.ReportLog, then clears it. Each level and ad event increments the shared
 * _putCount and forces an immediate send. Item use is instead merged into one entry per level and
 * sent only once the counter reaches 10 or another forced send happens. InitStatic must run before
 * any event, since _logs starts null. Level tries are counted across sessions through SaveHelper
 * and reported when the level ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MiniJSONLib;
using UnityEngine;

public class LOGReporter {

	public const int ADType_Life3 = 0;
	public const int ADType_Moves2 = 1;
	public const int ADType_Coin = 2;
	public const int ADType_DropGift = 3;


	/// <summary>
	/// Pending entries, emptied after each send, so item-use merging only covers entries added
	/// since the last send.
	/// </summary>
	private static IList _logs;
	private static int _putCount;

	public static void InitStatic() {
		_logs = new List<Dictionary<string, object>>();
	}

	static Dictionary<string, object> NewData() {
		return new Dictionary<string, object>();
	}

	static void AddData(Dictionary<string, object> data, bool forceSend = false) {
		_logs.Add(data);
		Save(forceSend);
	}

	public static void Save(bool forceSend = false) {
		// Sends when ten events have piled up since the last send or when the caller forces it;
		// otherwise the entry waits in _logs.
		if (_putCount >= 10 || forceSend) {
			Send();
			return;
		}
	}

	static void Send(bool save = false) {
		_putCount = 0;
		ReqManager.Instance.ReportLog(_logs);
		_logs.Clear();
	}

	public static void WatchedAds(int type) {
		Dictionary<string, object> d = new Dictionary<string, object>();
		d.Add("t", "wv");
		d.Add("adt", type);
		_putCount++;
		AddData(d, true);
	}

	public static void StartLevel(int lv) {
		Dictionary<string, object> d = new Dictionary<string, object>();
		d.Add("t", "sl");
		d.Add("lv", lv);
		d.Add("c", 1);
		// Persists the try count per level, so starting level 7 twice before finishing it stores
		// lvTryCount7 = 2.
		SaveHelper.Instance.Put("lvTryCount" + lv, SaveHelper.Instance.GetInt("lvTryCount" + lv, 0) + 1, false);
		_putCount++;
		AddData(d, true);
	}

	public static void EndLevel(int lv, int remainingMoves) {
		Dictionary<string, object> d = new Dictionary<string, object>();
		d.Add("t", "el");
		d.Add("lv", lv);
		d.Add("m", remainingMoves);
		// Reports the stored tries (1 if none were stored), then deletes the key so the next run
		// of the level counts from zero; two starts followed by EndLevel(7, 3) send m=3 and c=2.
		d.Add("c", SaveHelper.Instance.GetInt("lvTryCount" + lv, 1));
		SaveHelper.Instance.Remove("lvTryCount" + lv, false);
		if (SaveHelper.Instance.ContainsKey("2lvTryCount" + (lv - 2))) {
			SaveHelper.Instance.Remove("2lvTryCount" + (lv - 2), false);
		}
		_putCount++;
		AddData(d, true);
	}

	public static void FailLevel(int lv) {
		Dictionary<string, object> d = new Dictionary<string, object>();
		d.Add("t", "fl");
		d.Add("lv", lv);
		d.Add("c", 1);
		_putCount++;
		AddData(d, true);
	}

	public static void QuitLevel(int lv) {
		Dictionary<string, object> d = new Dictionary<string, object>();
		d.Add("t", "ql");
		d.Add("lv", lv);
		d.Add("c", 1);
		_putCount++;
		AddData(d, true);
	}

	public static void UseItem(int lv, string itemid) {
		bool found = false;
		if (itemid == "startitem_rocket") {
			itemid = "s_rocket";
		} else if (itemid == "startitem_bomb") {
			itemid = "s_bomb";
		} else if (itemid == "startitem_raygun") {
			itemid = "s_raygun";
		} else if (itemid == "gameitem_rocket_h") {
			itemid = "g_rocket_h";
		} else if (itemid == "gameitem_rocket_v") {
			itemid = "g_rocket_v";
		} else if (itemid == "gameitem_hammer") {
			itemid = "g_hammer";
		} else if (itemid == "playon") {
			itemid = "moves5";
		} else if (itemid == "moves2") {
			itemid = "moves2";
		} else if (itemid == "life5") {
			itemid = "life5";
		} else if (itemid == "life3") {
			itemid = "life3";
		} else {
			// Unrecognized item ids are dropped without logging or counting.
			return;
		}

		// Looks for a buffered "ui" entry for the same level and raises the item's counter there,
		// so two hammer uses on level 5 become one entry with g_hammer = 2.
		for (int i = 0; i < _logs.Count; i++) {
			IDictionary d = JsonUtil.Get<IDictionary>(_logs, i);
			if (d != null && JsonUtil.GetString(d, "t") == "ui" && JsonUtil.GetInt(d, "lv", 0) == lv) {
				found = true;
				if (d.Contains(itemid)) {
					d[itemid] = JsonUtil.GetInt(d, itemid, 0) + 1;
				} else {
					d.Add(itemid, 1);
				}
				break;
			}
		}
		_putCount++;
		if (!found) {
			AddData(new Dictionary<string, object>() { {"t", "ui"}, {"lv", lv}, {itemid, 1} });
		} else {
			Save();
		}
	}

	
}
