using System.Collections.Generic;
using Firebase.Analytics;

/// <summary>
/// Game events for Firebase Analytics: an event name with one parameter or a set of them.
/// </summary>
public static class AnalyticsHelper
{
	/// <summary>
	/// withLevel adds the player's level as "level".
	/// </summary>
	public static void Send(string ev, string param, string value, bool withLevel = true)
	{
		var parameters = new List<Parameter>();
		parameters.Add(new Parameter(param, value ?? string.Empty));
		if (withLevel)
			parameters.Add(new Parameter("level", UserInfo.Instance.Level));
		FirebaseAnalytics.LogEvent(ev, parameters.ToArray());
	}

	public static void Send(string ev, string param, int value)
	{
		FirebaseAnalytics.LogEvent(ev, new Parameter(param, value));
	}

	/// <summary>
	/// Strings, whole numbers and decimals go as they are; anything else as its text.
	/// </summary>
	public static void Send(string ev, Dictionary<string, object> values)
	{
		var parameters = new List<Parameter>();
		foreach (KeyValuePair<string, object> kv in values)
		{
			if (kv.Value is int || kv.Value is long)
				parameters.Add(new Parameter(kv.Key, System.Convert.ToInt64(kv.Value)));
			else if (kv.Value is float || kv.Value is double)
				parameters.Add(new Parameter(kv.Key, System.Convert.ToDouble(kv.Value)));
			else
				parameters.Add(new Parameter(kv.Key, kv.Value == null ? string.Empty : kv.Value.ToString()));
		}
		FirebaseAnalytics.LogEvent(ev, parameters.ToArray());
	}

	/// <summary>
	/// A purchase with coins: where it was bought and the item.
	/// </summary>
	public static void SendBuyItem(string where, string itemId)
	{
		FirebaseAnalytics.LogEvent("buy_item", new Parameter("where", where ?? string.Empty), new Parameter("item_id", itemId ?? string.Empty));
	}
}
