// Stand-in for UnityEngine.Animator, RuntimeAnimatorController, AnimationEvent and AnimatorStateInfo.
// A controller is an animation data file `<controller>.anim` (JSON): states with a length, a loop flag and
// events that are delivered by method name to the components on the animator's GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
	/// <summary>
	/// Unity also names Normal (0) and AnimatePhysics (1); here 0 has no name and ticks with scaled
	/// Time.deltaTime.
	/// </summary>
	public enum AnimatorUpdateMode
	{
		UnscaledTime = 2
	}

	public sealed class AnimationEvent
	{
		public string stringParameter { get; set; } = "";
		public float floatParameter { get; set; }
		public int intParameter { get; set; }
		public Object objectReferenceParameter { get; set; }
		public string functionName { get; set; } = "";
		public float time { get; set; }
		public AnimatorStateInfo animatorStateInfo { get; internal set; }
	}

	public struct AnimatorStateInfo
	{
		internal string _name;
		internal float _length;
		internal float _time;
		internal bool _loop;

		public float length => _length;
		/// <summary>
		/// A looping state wraps _time, so this stays below 1, while Unity's keeps growing with the
		/// loop count in its integer part.
		/// </summary>
		public float normalizedTime => _length > 0f ? _time / _length : 1f;
		public bool loop => _loop;
	}

	public class RuntimeAnimatorController : Object
	{
		internal sealed class State
		{
			public float Length;
			public bool Loop;
			public readonly List<AnimationEvent> Events = new List<AnimationEvent>();
		}

		internal readonly Dictionary<string, State> _states = new Dictionary<string, State>();
		// The state the animator enters whenever it becomes active (Unity's default state).
		internal string _default;

		// The controller for that path, with the states of `<path>.anim` when the file exists.
		internal static RuntimeAnimatorController Load(string path, string name)
		{
			var c = new RuntimeAnimatorController { name = name };
			string file = Resources.FindFile(path + ".anim");
			if (file == null)
				return c;
			using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
			if (doc.RootElement.TryGetProperty("default", out JsonElement def))
				c._default = def.GetString();
			if (!doc.RootElement.TryGetProperty("states", out JsonElement states))
				return c;
			foreach (JsonProperty s in states.EnumerateObject())
			{
				var st = new State();
				if (s.Value.TryGetProperty("length", out JsonElement len))
					st.Length = len.GetSingle();
				if (s.Value.TryGetProperty("loop", out JsonElement loop))
					st.Loop = loop.GetBoolean();
				if (s.Value.TryGetProperty("events", out JsonElement events))
					foreach (JsonElement e in events.EnumerateArray())
					{
						var ev = new AnimationEvent();
						if (e.TryGetProperty("time", out JsonElement v)) ev.time = v.GetSingle();
						if (e.TryGetProperty("function", out v)) ev.functionName = v.GetString();
						if (e.TryGetProperty("string", out v)) ev.stringParameter = v.GetString();
						if (e.TryGetProperty("int", out v)) ev.intParameter = v.GetInt32();
						if (e.TryGetProperty("float", out v)) ev.floatParameter = v.GetSingle();
						st.Events.Add(ev);
					}
				st.Events.Sort((a, b) => a.time.CompareTo(b.time));
				c._states[s.Name] = st;
			}
			return c;
		}
	}

	/// <summary>
	/// Empty here: it holds no base controller or clip overrides, unlike Unity's
	/// AnimatorOverrideController.
	/// </summary>
	public class AnimatorOverrideController : RuntimeAnimatorController
	{
	}

	public sealed class Animator : Behaviour
	{
		string _state;
		RuntimeAnimatorController.State _data;
		float _time;

		public RuntimeAnimatorController runtimeAnimatorController { get; set; }

		// The prefab stand-in's name for runtimeAnimatorController.
		internal RuntimeAnimatorController controller
		{
			get => runtimeAnimatorController;
			set => runtimeAnimatorController = value;
		}

		public float speed { get; set; } = 1f;
		public AnimatorUpdateMode updateMode { get; set; }

		public void Play(string stateName) => Play(stateName, -1, 0f);

		// Restarts that state; a state with no data ends at once and fires nothing.
		public void Play(string stateName, int layer, float normalizedTime)
		{
			// The new state applies at once, so GetCurrentAnimatorStateInfo reports it
			// immediately, and layer is ignored; Unity applies Play at the next animator update.
			_state = stateName;
			_data = null;
			_time = 0f;
			// Unity only warns about a missing state.
			if (stateName == null)
			{
				Debug.LogWarning("Animator.Play: no state name");
				return;
			}
			if (runtimeAnimatorController != null && runtimeAnimatorController._states.TryGetValue(stateName, out RuntimeAnimatorController.State st))
			{
				_data = st;
				_time = normalizedTime * st.Length;
				_fireFrom = _time;
			}
		}

		float _fireFrom;
		bool _wasActive;

		/// <summary>
		/// layerIndex is ignored and the one current state is returned, where Unity reads the given
		/// layer.
		/// </summary>
		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo
		{
			_name = _state,
			_length = _data?.Length ?? 0f,
			_time = _data != null ? _time : 0f,
			_loop = _data?.Loop ?? false
		};

		// Advances every playing animator (once per frame, after Update).
		internal static void TickAll()
		{
			foreach (Object o in Engine.AllSceneObjects(typeof(Animator)))
			{
				var a = (Animator)o;
				bool active = a.enabled && a.gameObject.activeInHierarchy;
				if (active && !a._wasActive && a.runtimeAnimatorController?._default != null)
					a.Play(a.runtimeAnimatorController._default);
				a._wasActive = active;
				if (a.enabled && a._data != null)
					a.Tick((a.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime) * a.speed);
			}
		}

		void Tick(float dt)
		{
			RuntimeAnimatorController.State st = _data;
			float from = _fireFrom;
			float to = _time + dt;
			if (st.Loop && st.Length > 0f)
			{
				// fire across wraps
				while (to >= st.Length && _data == st)
				{
					Fire(st, from, st.Length, true);
					from = 0f;
					to -= st.Length;
				}
				if (_data != st)
					return;
				Fire(st, from, to, false);
				_time = to;
				_fireFrom = to;
				return;
			}
			if (to >= st.Length)
			{
				Fire(st, from, st.Length, true);
				if (_data == st)
				{
					_time = st.Length;
					_data = null;
				}
				return;
			}
			Fire(st, from, to, false);
			if (_data == st)
			{
				_time = to;
				_fireFrom = to;
			}
		}

		// Fires the events with from <= time < to (time <= to at the end of the state).
		void Fire(RuntimeAnimatorController.State st, float from, float to, bool toEnd)
		{
			foreach (AnimationEvent ev in st.Events)
			{
				if (ev.time < from || (toEnd ? ev.time > to : ev.time >= to))
					continue;
				Deliver(ev);
				if (_data != st || IsNull(this))
					return;
			}
		}

		void Deliver(AnimationEvent ev)
		{
			ev.animatorStateInfo = GetCurrentAnimatorStateInfo(0);
			bool received = false;
			foreach (Component c in gameObject._components.ToArray())
			{
				if (!(c is MonoBehaviour mb) || mb._destroyed)
					continue;
				MethodInfo m = Messages.Find(mb.GetType(), ev.functionName);
				if (m == null)
					continue;
				received = true;
				ParameterInfo[] ps = m.GetParameters();
				object arg = null;
				if (ps.Length == 1)
				{
					Type pt = ps[0].ParameterType;
					if (pt == typeof(AnimationEvent)) arg = ev;
					else if (pt == typeof(string)) arg = ev.stringParameter;
					else if (pt == typeof(int)) arg = ev.intParameter;
					else if (pt == typeof(float)) arg = ev.floatParameter;
					else if (typeof(Object).IsAssignableFrom(pt)) arg = ev.objectReferenceParameter;
					else if (pt.IsEnum) arg = Enum.ToObject(pt, ev.intParameter);
				}
				Messages.Send(mb, ev.functionName, ps.Length == 1 ? new[] { arg } : Array.Empty<object>());
			}
			if (!received)
				Debug.LogError($"'{name}' AnimationEvent '{ev.functionName}' has no receiver!");
		}
	}
}
