// Part of the UnityEngine stand-in: runs MonoBehaviour coroutines on the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	internal static class Coroutines
	{
		static readonly List<Coroutine> _running = new List<Coroutine>();
		// True while the WaitForEndOfFrame coroutines of this frame run.
		static bool _inEndPhase;

		internal static void Reset()
		{
			_running.Clear();
			_inEndPhase = false;
		}

		internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
		{
			var co = new Coroutine { _owner = owner, _routine = routine };
			co._stack.Push(routine);
			_running.Add(co);
			Advance(co);
			return co;
		}

		internal static void StopAll(MonoBehaviour owner)
		{
			foreach (Coroutine co in _running.ToArray())
				if (co._owner == owner)
					Finish(co);
		}

		static void Finish(Coroutine co)
		{
			co._done = true;
			co._stack.Clear();
			_running.Remove(co);
		}

		// Resumes the coroutines waiting on null / seconds / conditions / operations (endOfFrame = false),
		// or those waiting on WaitForEndOfFrame (endOfFrame = true).
		internal static void Resume(bool endOfFrame)
		{
			_inEndPhase = endOfFrame;
			try
			{
				ResumeAll(endOfFrame);
			}
			finally
			{
				_inEndPhase = false;
			}
		}

		static void ResumeAll(bool endOfFrame)
		{
			foreach (Coroutine co in _running.ToArray())
			{
				if (co._done || co._endOfFrame != endOfFrame || Time._frameCount < co._resumeFrame)
					continue;
				if (Object.IsNull(co._owner))
				{
					Finish(co);
					continue;
				}
				bool ready;
				try
				{
					ready = co._ready == null || co._ready();
				}
				catch (Exception e)
				{
					Engine.ReportException(e);
					Finish(co);
					continue;
				}
				if (ready)
					Advance(co);
			}
		}

		// Runs the coroutine until its next wait.
		static void Advance(Coroutine co)
		{
			while (!co._done)
			{
				if (co._stack.Count == 0)
				{
					Finish(co);
					return;
				}
				IEnumerator top = co._stack.Peek();
				bool moved;
				try
				{
					moved = top.MoveNext();
				}
				catch (Exception e)
				{
					Engine.ReportException(e);
					Finish(co);
					return;
				}
				if (co._done)
					return;
				if (!moved)
				{
					co._stack.Pop();
					continue;
				}
				if (Wait(co, top.Current))
					return;
			}
		}

		// Sets up the wait for a yielded value; false when the value is a nested routine to run at once.
		static bool Wait(Coroutine co, object value)
		{
			// a yield made inside a frame resumes in the next one (end of frame: this one, if its end is still ahead);
			// one made between frames resumes in the next Step
			co._endOfFrame = false;
			co._ready = null;
			co._resumeFrame = Engine.InStep ? Time._frameCount + 1 : Time._frameCount;
			switch (value)
			{
				case null:
				case WaitForFixedUpdate _:
					return true;
				case WaitForSeconds w:
					double until = Time._time + w._seconds;
					co._ready = () => Time._time >= until - 1e-6;
					return true;
				case WaitForEndOfFrame _:
					co._endOfFrame = true;
					co._resumeFrame = Engine.InStep && _inEndPhase ? Time._frameCount + 1 : Time._frameCount;
					return true;
				case Coroutine other:
					co._ready = () => other._done;
					return true;
				case AsyncOperation op:
					co._ready = () => op.isDone;
					return true;
				case IEnumerator nested:
					co._stack.Push(nested);
					return false;
				default:
					return true;
			}
		}
	}
}
