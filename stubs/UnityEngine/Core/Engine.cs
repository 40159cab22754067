// Host-facing API of the UnityEngine stand-in: boots the engine, runs frames with simulated time,
// drives input and prints the screen. Not part of Unity.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public static partial class Engine
	{
		static float _deltaTime = 1f / 60f;
		static bool _inStep;

		// Raised first by Boot so that other stand-ins (DOTween...) clear their statics.
		public static event Action Resetting;

		// Raised every frame after Update (DOTween advances here).
		public static event Action Updating;

		// Every exception thrown by a message, coroutine or callback (also printed to stderr).
		public static List<Exception> Exceptions { get; } = new List<Exception>();

		// Every Debug.Log / LogWarning / LogError line.
		public static List<string> LogLines { get; } = new List<string>();

		// Creates the root objects of a scene, given its name (e.g. "lobby"); set by the host.
		public static Action<string> SceneBuilder { get; set; }

		// The unscaled length of one frame in seconds.
		public static float DeltaTime
		{
			get => _deltaTime;
			set => _deltaTime = value > 0f ? value : 1f / 60f;
		}

		internal static bool InStep => _inStep;

		static string _resourcesRoot;
		static string _dataPath;

		internal static string ResourcesRoot => _resourcesRoot ??= Path.Combine(AppContext.BaseDirectory, "Resources");

		internal static string DataPath
		{
			get
			{
				if (_dataPath == null)
				{
					_dataPath = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
					if (string.IsNullOrEmpty(_dataPath))
						_dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "match3");
					EnsureDirectory(_dataPath);
				}
				return _dataPath;
			}
		}

		static void EnsureDirectory(string dir)
		{
			try
			{
				Directory.CreateDirectory(dir);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}

		// Resets all engine state (objects, scenes, time, input, statics).
		public static void Boot(string resourcesRoot = null, string dataPath = null)
		{
			try
			{
				Resetting?.Invoke();
			}
			catch (Exception e)
			{
				ReportException(e);
			}
			foreach (GameObject root in Roots())
				foreach (Transform t in Transform.DepthFirst(root.transform))
				{
					t.gameObject._destroyed = true;
					foreach (Component c in t.gameObject._components)
						c._destroyed = true;
				}
			_roots.Clear();
			_pendingDestroy.Clear();
			_delayedDestroy.Clear();
			BuildingScene = false;
			_inStep = false;
			_deltaTime = 1f / 60f;
			Exceptions.Clear();
			LogLines.Clear();

			_resourcesRoot = resourcesRoot;
			_dataPath = dataPath;
			if (dataPath != null)
				EnsureDirectory(dataPath);

			Debug.Reset();
			Time.Reset();
			Coroutines.Reset();
			Invokes.Reset();
			AsyncOperation.ResetAll();
			Input.Reset();
			Screen.Reset();
			Application.Reset();
			PlayerPrefs.Reset();
			Resources.Reset();
			SceneManager.Reset();
			Camera.Reset();
			EventSystems.EventSystem.current = null;
			EventSystems.EventSystem.ResetPointer();
		}

		// Runs one frame.
		public static void Step()
		{
			if (_inStep)
				throw new InvalidOperationException("Engine.Step called from inside a frame");
			_inStep = true;
			try
			{
				Canvas.UpdateAll();
				RunStarts();
				foreach (MonoBehaviour mb in ActiveBehaviours())
					if (mb._started && mb.isActiveAndEnabled)
						Messages.Send(mb, "Update");
				Guard(Updating);
				Invokes.Tick();
				Animator.TickAll();
				AsyncOperation.Tick();
				Coroutines.Resume(false);
				foreach (MonoBehaviour mb in ActiveBehaviours())
					if (mb._started && mb.isActiveAndEnabled)
						Messages.Send(mb, "LateUpdate");
				Canvas.UpdateAll();
				Coroutines.Resume(true);
				RunDestroys();
				Input.EndFrame();
				Time.Advance();
			}
			finally
			{
				_inStep = false;
			}
		}

		// Start() for every enabled active behaviour that has not started yet (also those created by a Start()).
		static void RunStarts()
		{
			for (int pass = 0; pass < 20; pass++)
			{
				bool any = false;
				foreach (MonoBehaviour mb in ActiveBehaviours())
				{
					if (mb._started || !mb._awoken || !mb.isActiveAndEnabled)
						continue;
					mb._started = true;
					any = true;
					Messages.Send(mb, "Start");
				}
				if (!any)
					return;
			}
		}

		// Runs frames for that much unscaled simulated time.
		public static void Run(float seconds)
		{
			double end = Time._unscaledTime + seconds - 1e-7;
			while (Time._unscaledTime < end)
				Step();
		}

		// Runs frames until done() is true (checked before and after each frame) or maxSeconds pass.
		public static bool RunUntil(Func<bool> done, float maxSeconds)
		{
			double end = Time._unscaledTime + maxSeconds - 1e-7;
			if (done())
				return true;
			while (Time._unscaledTime < end)
			{
				Step();
				if (done())
					return true;
			}
			return false;
		}

		// Drives the legacy mouse Input (position and whether button 0 is held) and the UI under it, as a touch does.
		public static void SetMouse(Vector2 screenPos, bool buttonDown)
		{
			Input.SetMouse(screenPos, buttonDown);
			EventSystems.EventSystem.Pointer(screenPos, buttonDown);
		}

		// Presses a key for the next frame (Input.GetKeyDown answers it), as the host does for a key or Android's back key.
		public static void PressKey(KeyCode key)
		{
			Input.PressKey(key);
		}

		// Sends OnApplicationPause to the active behaviours, as the host does when the app goes to the background.
		public static void Pause(bool pause)
		{
			foreach (MonoBehaviour mb in ActiveBehaviours())
				Messages.Send(mb, "OnApplicationPause", pause);
		}

		internal static void ReportException(Exception e)
		{
			Console.Error.WriteLine(e.ToString());
			lock (Exceptions)
				Exceptions.Add(e);
		}

		internal static void Guard(Action a)
		{
			if (a == null)
				return;
			try
			{
				a();
			}
			catch (Exception e)
			{
				ReportException(e);
			}
		}
	}
}
