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

		public static void Log(object message, Object context) => Log(message);

		public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));

		public static void LogWarning(object message)
		{
			string line = Text(message);
			Add(line);
			if (Echo)
				Console.WriteLine(line);
		}

		public static void LogWarning(object message, Object context) => LogWarning(message);

		public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));

		public static void LogError(object message)
		{
			string line = Text(message);
			Add(line);
			Console.Error.WriteLine(line);
		}

		public static void LogError(object message, Object context) => LogError(message);

		public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));

		public static void LogException(Exception exception) => Engine.ReportException(exception);

		public static void LogException(Exception exception, Object context) => Engine.ReportException(exception);

		public static void Assert(bool condition)
		{
			if (!condition)
				LogError("Assertion failed");
		}

		public static void Assert(bool condition, object message)
		{
			if (!condition)
				LogError("Assertion failed: " + message);
		}

		public static void DrawLine(Vector3 start, Vector3 end)
		{
		}

		public static void DrawLine(Vector3 start, Vector3 end, Color color)
		{
		}

		public static void Break()
		{
		}

		public static bool isDebugBuild => true;
	}
}
