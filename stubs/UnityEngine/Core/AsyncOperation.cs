// Stand-in for UnityEngine.AsyncOperation and ResourceRequest: operations that complete on a later frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class AsyncOperation : YieldInstruction
	{
		static readonly List<AsyncOperation> _pending = new List<AsyncOperation>();

		bool _done;
		Action<AsyncOperation> _completed;
		// Returns true when the work is ready to complete (checked once per frame from the next frame on).
		internal Func<bool> _ready;
		// Runs on the main thread when the operation completes.
		internal Action _complete;

		public AsyncOperation()
		{
		}

		// The first frame in which the operation may complete (the next frame).
		readonly int _firstFrame;

		internal AsyncOperation(Func<bool> ready, Action complete)
		{
			_firstFrame = Time._frameCount + (Engine.InStep ? 1 : 0);
			_ready = ready;
			_complete = complete;
			_pending.Add(this);
		}

		public bool isDone => _done;
		public float progress => _done ? 1f : (allowSceneActivation ? 0f : 0.9f);
		public bool allowSceneActivation { get; set; } = true;

		internal static void ResetAll() => _pending.Clear();

		// Completes the operations that are ready (once per frame, before coroutines resume).
		internal static void Tick()
		{
			foreach (AsyncOperation op in _pending.ToArray())
			{
				if (Time._frameCount < op._firstFrame)
					continue;
				bool ready;
				try
				{
					ready = op._ready == null || op._ready();
				}
				catch (Exception e)
				{
					Engine.ReportException(e);
					ready = true;
				}
				if (!ready)
					continue;
				_pending.Remove(op);
				Engine.Guard(op._complete);
				op._done = true;
				Action<AsyncOperation> cb = op._completed;
				op._completed = null;
				if (cb != null)
					Engine.Guard(() => cb(op));
			}
		}
	}

	public class ResourceRequest : AsyncOperation
	{
		internal Object _asset;

		internal ResourceRequest(Func<Object> load) : base(null, null)
		{
			_complete = () => _asset = load();
		}

		public Object asset => _asset;
	}
}
