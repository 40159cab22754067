// Stand-in for the Android local notification plugin (global LocalNotification): nothing is scheduled,
// each call is logged.
using System;
using UnityEngine;

public class LocalNotification
{
	public class Action
	{
	}

	public static void SendNotification(int id, TimeSpan delay, string title, string message, bool sound = true, bool vibrate = true, bool lights = true, string bigIcon = "", string soundName = null, string channel = "default", params Action[] actions)
	{
		Debug.Log("[LocalNotification] #" + id + " in " + delay + ": " + title + " - " + message);
	}

	public static void CancelNotification(int id)
	{
		Debug.Log("[LocalNotification] cancel #" + id);
	}
}
