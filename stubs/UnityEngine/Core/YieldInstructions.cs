// Stand-in for Unity's yield instructions: YieldInstruction, WaitForSeconds, WaitForSecondsRealtime,
// WaitForEndOfFrame, WaitForFixedUpdate, CustomYieldInstruction, WaitUntil, WaitWhile and Coroutine.
using System;
using System.Collections;

namespace UnityEngine
{
	public class YieldInstruction
	{
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float _seconds;

		public WaitForSeconds(float seconds)
		{
			_seconds = seconds;
		}
	}

	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	public sealed class WaitForFixedUpdate : YieldInstruction
	{
	}

	// Unity treats these as nested IEnumerators: MoveNext() is keepWaiting.
	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }

		public object Current => null;

		public bool MoveNext() => keepWaiting;

		public virtual void Reset()
		{
		}
	}

	public class WaitForSecondsRealtime : CustomYieldInstruction
	{
		double _until = -1;

		public WaitForSecondsRealtime(float time)
		{
			waitTime = time;
		}

		public float waitTime { get; set; }

		public override bool keepWaiting
		{
			get
			{
				if (_until < 0)
					_until = Time._unscaledTime + waitTime;
				if (Time._unscaledTime < _until)
					return true;
				_until = -1;
				return false;
			}
		}
	}

	public sealed class WaitUntil : CustomYieldInstruction
	{
		readonly Func<bool> _predicate;

		public WaitUntil(Func<bool> predicate)
		{
			_predicate = predicate;
		}

		public override bool keepWaiting => !_predicate();
	}

	public sealed class WaitWhile : CustomYieldInstruction
	{
		readonly Func<bool> _predicate;

		public WaitWhile(Func<bool> predicate)
		{
			_predicate = predicate;
		}

		public override bool keepWaiting => _predicate();
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour _owner;
		internal IEnumerator _routine;
		internal readonly System.Collections.Generic.Stack<IEnumerator> _stack = new System.Collections.Generic.Stack<IEnumerator>();
		internal bool _done;
		internal Func<bool> _ready;
		internal bool _endOfFrame;
		internal int _resumeFrame;

		internal Coroutine()
		{
		}
	}
}
