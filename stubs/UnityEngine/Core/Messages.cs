// Part of the UnityEngine stand-in: finds and calls engine messages (Awake, Update...) by name, as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static class Messages
	{
		static readonly Dictionary<(Type, string), MethodInfo> _cache = new Dictionary<(Type, string), MethodInfo>();

		const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		// The method of that name on the most derived type that declares one (private too), or null.
		public static MethodInfo Find(Type type, string name)
		{
			var key = (type, name);
			if (_cache.TryGetValue(key, out MethodInfo found))
				return found;
			for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(Flags))
					if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1)
					{
						found = m;
						if (m.GetParameters().Length == 0)
							break;
					}
				if (found != null)
					break;
			}
			_cache[key] = found;
			return found;
		}

		// Calls the message if the object has it; exceptions are reported and swallowed. A coroutine result is started.
		public static void Send(Component target, string name, params object[] args)
		{
			MethodInfo m = Find(target.GetType(), name);
			if (m == null)
				return;
			object result = Call(target, m, args.Length > 0 ? args[0] : null, args.Length > 0);
			if (result is IEnumerator routine && target is MonoBehaviour mb && !Object.IsNull(mb) && mb.gameObject.activeInHierarchy)
				mb.StartCoroutine(routine);
		}

		public static object InvokeByName(Component target, string name, object value)
		{
			MethodInfo m = Find(target.GetType(), name);
			if (m == null)
				return null;
			return Call(target, m, value, value != null);
		}

		static object Call(object target, MethodInfo m, object value, bool hasValue)
		{
			ParameterInfo[] ps = m.GetParameters();
			object[] args = ps.Length == 0 ? null : new[] { hasValue ? value : Default(ps[0].ParameterType) };
			try
			{
				return m.Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				Engine.ReportException(e.InnerException ?? e);
			}
			catch (Exception e)
			{
				Engine.ReportException(e);
			}
			return null;
		}

		static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : null;
	}
}
