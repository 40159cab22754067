// Stand-in for Firebase Analytics (Firebase.Analytics.FirebaseAnalytics, Parameter): records nothing;
// each call is one Debug.Log line.
using System.Text;

namespace Firebase.Analytics
{
	/// <summary>
	/// Parameter keeps only a "name=value" text, with doubles written in invariant culture, and
	/// LogEvent puts these after the event name in its one log line.
	/// </summary>
	public class Parameter
	{
		readonly string _text;

		public Parameter(string parameterName, string parameterValue)
		{
			_text = parameterName + "=" + parameterValue;
		}

		public Parameter(string parameterName, long parameterValue)
		{
			_text = parameterName + "=" + parameterValue;
		}

		public Parameter(string parameterName, double parameterValue)
		{
			_text = parameterName + "=" + parameterValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		public override string ToString() => _text;
	}

	public static class FirebaseAnalytics
	{
		public static void SetAnalyticsCollectionEnabled(bool enabled)
			=> UnityEngine.Debug.Log("[Firebase] analytics collection enabled: " + enabled);

		public static void SetUserId(string userId)
			=> UnityEngine.Debug.Log("[Firebase] user id: " + userId);

		public static void LogEvent(string name, params Parameter[] parameters)
		{
			var line = new StringBuilder("[Firebase] event ").Append(name);
			if (parameters != null)
				foreach (Parameter p in parameters)
					line.Append(' ').Append(p);
			UnityEngine.Debug.Log(line.ToString());
		}
	}
}
