// Stand-in for UnityEngine.MonoBehaviour: script components with coroutines and Invoke.
using System.Collections;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		internal bool _started;

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine == null)
				return null;
			if (IsNull(this) || !gameObject.activeInHierarchy)
			{
				Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
				return null;
			}
			return Coroutines.Start(this, routine);
		}

		public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

		public Coroutine StartCoroutine(string methodName, object value)
		{
			object result = Messages.InvokeByName(this, methodName, value);
			return StartCoroutine(result as IEnumerator);
		}

		public void StopCoroutine(Coroutine routine) => Coroutines.Stop(this, routine);
		public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(this, routine);
		public void StopAllCoroutines() => Coroutines.StopAll(this);

		public void Invoke(string methodName, float time) => Invokes.Add(this, methodName, time, -1f);
		public void InvokeRepeating(string methodName, float time, float repeatRate) => Invokes.Add(this, methodName, time, repeatRate);
		public void CancelInvoke() => Invokes.Cancel(this, null);
		public void CancelInvoke(string methodName) => Invokes.Cancel(this, methodName);
		public bool IsInvoking() => Invokes.IsInvoking(this, null);
		public bool IsInvoking(string methodName) => Invokes.IsInvoking(this, methodName);

		public static void print(object message) => Debug.Log(message);
	}
}
