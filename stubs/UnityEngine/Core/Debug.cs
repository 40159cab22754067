// Stand-in for UnityEngine.Debug: every line goes to Engine.LogLines; Log and LogWarning also to stdout when
// env GAME_LOG=1; LogError to stderr.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		static bool? _echo;

		static bool Echo => _echo ??= Environment.GetEnvironmentVariable("GAME_LOG") == "1";

		// Re-reads GAME_LOG (Engine.Boot).
		internal static void Reset() => _echo = null;

		// Log calls may come from worker threads.
		static void Add(string line)
		{
			lock (Engine.LogLines)
				Engine.LogLines.Add(line);
		}

		static string Text(object message) => message?.ToString() ?? "Null";

		public static void Log(object message)
		{
			string line = Text(message);
			Add(line);
			if (Echo)
				Console.WriteLine(line);
		}

		public static void LogWarning(object message)
		{
			string line = Text(message);
			Add(line);
			if (Echo)
				Console.WriteLine(line);
		}

		public static void LogError(object message)
		{
			string line = Text(message);
			Add(line);
			Console.Error.WriteLine(line);
		}

		public static void LogException(Exception exception) => Engine.ReportException(exception);

	}
}
