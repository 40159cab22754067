// Stand-in for UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode): a scene change destroys the
// roots not kept by DontDestroyOnLoad and asks the host (Engine.SceneBuilder) for the new scene's roots.
using System;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode
	{
		Single = 0,
	}

	public struct Scene : IEquatable<Scene>
	{
		readonly string _path;
		readonly int _handle;

		internal Scene(string path, int handle)
		{
			_path = path;
			_handle = handle;
		}

		// The last segment of the path given to LoadScene ("Scenes/lobby" -> "lobby").
		public string name
		{
			get
			{
				if (string.IsNullOrEmpty(_path))
					return "";
				string n = _path.Replace('\\', '/');
				n = n.Substring(n.LastIndexOf('/') + 1);
				return n.EndsWith(".unity") ? n.Substring(0, n.Length - 6) : n;
			}
		}

		public int handle => _handle;

		public bool Equals(Scene other) => _handle == other._handle;
		public override bool Equals(object obj) => obj is Scene s && Equals(s);
		public override int GetHashCode() => _handle;
		public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
		public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
	}

	public static class SceneManager
	{
		static Scene _active;
		static int _nextHandle;

		public static event UnityAction<Scene, Scene> activeSceneChanged;
		public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

		internal static void Reset()
		{
			activeSceneChanged = null;
			sceneLoaded = null;
			_nextHandle = 1;
			_active = new Scene("", 0);
		}

		public static Scene GetActiveScene() => _active;

		/// <summary>
		/// Loads at once in this stub, so the old roots are gone when this returns; Unity completes
		/// LoadScene in the next frame.
		/// </summary>
		public static void LoadScene(string sceneName) => Load(sceneName);

		public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

		/// <summary>
		/// The mode argument is ignored, so every load replaces the scene as Single does.
		/// </summary>
		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
		{
			AsyncOperation op = null;
			op = new AsyncOperation(() => op.allowSceneActivation, () => Load(sceneName));
			return op;
		}

		static void Load(string path)
		{
			Engine.DestroySceneRoots();
			Scene old = _active;
			_active = new Scene(path, ++_nextHandle);
			Time._levelLoadTime = Time._time;
			Engine.BuildScene(_active.name);
			UnityAction<Scene, LoadSceneMode> loaded = sceneLoaded;
			if (loaded != null)
				Engine.Guard(() => loaded(_active, LoadSceneMode.Single));
			UnityAction<Scene, Scene> changed = activeSceneChanged;
			if (changed != null)
				Engine.Guard(() => changed(old, _active));
		}
	}
}
