// Stand-in for UnityEngine.AndroidJavaObject / AndroidJavaClass: there is no Java VM here, so every call throws
// AndroidJavaException (the game catches it and takes its fallback).
using System;

namespace UnityEngine
{
	public sealed class AndroidJavaException : Exception
	{
		public AndroidJavaException(string message) : base(message)
		{
		}
	}

	public class AndroidJavaObject : IDisposable
	{
		readonly string _className;

		public AndroidJavaObject(string className, params object[] args)
		{
			_className = className;
		}

		Exception NoVm(string member) => new AndroidJavaException($"java.lang.NoClassDefFoundError: {_className}.{member} (no Java VM)");

		public T GetStatic<T>(string fieldName) => throw NoVm(fieldName);

		public void Dispose()
		{
		}
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className) : base(className)
		{
		}
	}
}
