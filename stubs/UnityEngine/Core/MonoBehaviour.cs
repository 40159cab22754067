// Stand-in for UnityEngine.MonoBehaviour: script components with coroutines and Invoke.
using System.Collections;

namespace UnityEngine
{
	/// <summary>
	/// Script base; coroutines need an active, undestroyed object.
	/// </summary>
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

	}
}
