// Replacement for MiniJSON (MiniJSONLib.Json) over System.Text.Json, with MiniJSON's shapes:
// objects are Dictionary<string, object>, arrays List<object>, integers long, other numbers double,
// then string, bool and null. Invalid text deserializes to null, as in MiniJSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MiniJSONLib
{
	public static class Json
	{
		static readonly JsonDocumentOptions Options = new JsonDocumentOptions
		{
			AllowTrailingCommas = true,
			CommentHandling = JsonCommentHandling.Skip,
			MaxDepth = 512
		};

		public static object Deserialize(string json)
		{
			if (json == null)
				return null;
			try
			{
				using (JsonDocument doc = JsonDocument.Parse(json, Options))
					return ToObject(doc.RootElement);
			}
			catch (Exception e) when (e is JsonException || e is InvalidOperationException)
			{
				return null;
			}
		}

		static object ToObject(JsonElement e)
		{
			switch (e.ValueKind)
			{
				case JsonValueKind.Object:
					var dict = new Dictionary<string, object>();
					foreach (JsonProperty p in e.EnumerateObject())
						dict[p.Name] = ToObject(p.Value);
					return dict;
				case JsonValueKind.Array:
					var list = new List<object>();
					foreach (JsonElement item in e.EnumerateArray())
						list.Add(ToObject(item));
					return list;
				case JsonValueKind.String:
					return e.GetString();
				case JsonValueKind.Number:
					string raw = e.GetRawText();
					if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && e.TryGetInt64(out long l))
						return l;
					return e.GetDouble();
				case JsonValueKind.True:
					return true;
				case JsonValueKind.False:
					return false;
				default:
					return null;
			}
		}

		public static string Serialize(object obj)
		{
			var sb = new StringBuilder();
			SerializeValue(obj, sb);
			return sb.ToString();
		}

		static void SerializeValue(object value, StringBuilder sb)
		{
			switch (value)
			{
				case null:
					sb.Append("null");
					break;
				case string s:
					SerializeString(s, sb);
					break;
				case bool b:
					sb.Append(b ? "true" : "false");
					break;
				case IDictionary d:
					SerializeObject(d, sb);
					break;
				case IList list:
					SerializeArray(list, sb);
					break;
				case char c:
					SerializeString(c.ToString(), sb);
					break;
				case float f:
					sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
					break;
				case double or decimal:
					sb.Append(Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture));
					break;
				case int or uint or long or sbyte or byte or short or ushort or ulong:
					sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
					break;
				default:
					// Enums and any other object: its text, as MiniJSON does.
					SerializeString(value.ToString(), sb);
					break;
			}
		}

		static void SerializeObject(IDictionary d, StringBuilder sb)
		{
			bool first = true;
			sb.Append('{');
			foreach (DictionaryEntry entry in d)
			{
				if (!first)
					sb.Append(',');
				SerializeString(entry.Key.ToString(), sb);
				sb.Append(':');
				SerializeValue(entry.Value, sb);
				first = false;
			}
			sb.Append('}');
		}

		static void SerializeArray(IList list, StringBuilder sb)
		{
			bool first = true;
			sb.Append('[');
			foreach (object item in list)
			{
				if (!first)
					sb.Append(',');
				SerializeValue(item, sb);
				first = false;
			}
			sb.Append(']');
		}

		static void SerializeString(string s, StringBuilder sb)
		{
			sb.Append('"');
			foreach (char c in s)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\b': sb.Append("\\b"); break;
					case '\f': sb.Append("\\f"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if (c >= 32 && c <= 126)
							sb.Append(c);
						else
							sb.Append("\\u").Append(((int)c).ToString("x4"));
						break;
				}
			}
			sb.Append('"');
		}
	}
}
