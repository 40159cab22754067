// The start: boots the game on the engine stand-in, then plays the player's part from typed
// commands on standard input (see README).
using System;
using System.Globalization;
using UnityEngine;

public static class Program
{
	public static int Main(string[] args)
	{
		Host.Start();
		Engine.Run(1f);

		string line;
		while ((line = Console.ReadLine()) != null)
		{
			string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (w.Length == 0 || w[0].StartsWith("#")) continue;
			if (w[0] == "quit") break;
			if (!Run(w)) Console.WriteLine("? " + line);
		}
		// Closing the app sends it to the background first, as on a phone.
		Engine.Pause(true);
		return 0;
	}

	static float ParseFloat(string s) => float.Parse(s, CultureInfo.InvariantCulture);

	static bool Run(string[] w)
	{
		switch (w[0])
		{
			case "wait":
				Engine.Run(w.Length > 1 ? ParseFloat(w[1]) : 1f);
				return true;
			case "tap":
				if (w.Length < 3) return false;
				Drag(new Vector2(ParseFloat(w[1]), ParseFloat(w[2])), new Vector2(ParseFloat(w[1]), ParseFloat(w[2])));
				return true;
			case "drag":
				if (w.Length < 5) return false;
				Drag(new Vector2(ParseFloat(w[1]), ParseFloat(w[2])), new Vector2(ParseFloat(w[3]), ParseFloat(w[4])));
				return true;
			case "click":
				if (w.Length < 2) return false;
				if (!Engine.Click(w[1])) Console.WriteLine("no such object: " + w[1]);
				Engine.Run(0.1f);
				return true;
			case "key":
				if (w.Length < 2 || !Enum.TryParse(w[1], true, out KeyCode key)) return false;
				Engine.PressKey(key);
				Engine.Run(0.1f);
				return true;
			case "screen":
				Console.Write(Engine.Dump(w.Length > 1 ? w[1] : null));
				return true;
		}
		return false;
	}

	// Presses at from, moves to to over a few frames and releases there.
	public static void Drag(Vector2 from, Vector2 to)
	{
		Engine.SetMouse(from, true);
		Engine.Step();
		for (int i = 1; i <= 6; i++)
		{
			Engine.SetMouse(Vector2.Lerp(from, to, i / 6f), true);
			Engine.Step();
		}
		Engine.SetMouse(to, false);
		Engine.Run(0.1f);
	}
}
