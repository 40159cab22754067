// Stand-in for UnityEngine.ParticleSystem (+ main/emission modules) and ParticleSystemRenderer: play state only, no particles.
namespace UnityEngine
{
	public sealed class ParticleSystem : Component
	{
		bool _playing;
		bool _paused;
		float _startTime;
		internal bool _emissionEnabled = true;
		internal bool _loop = true;
		internal float _duration = 5f;
		internal bool _playOnAwake = true;
		internal float _simulationSpeed = 1f;

		public MainModule main => new MainModule(this);
		public EmissionModule emission => new EmissionModule(this);

		/// <summary>A looping system plays until stopped; a one-shot one for its duration (game time).</summary>
		public bool isPlaying => _playing && !_paused && (_loop || Time.time - _startTime < _duration / Mathf.Max(_simulationSpeed, 0.0001f));
		public bool isPaused => _paused;
		public bool isStopped => !isPlaying && !_paused;
		public bool isEmitting => isPlaying && _emissionEnabled;
		public int particleCount => 0;
		public float time => _playing ? Time.time - _startTime : 0f;

		public void Play() => Play(true);

		public void Play(bool withChildren)
		{
			if (!_playing || _paused || !isPlaying) _startTime = Time.time;
			_playing = true;
			_paused = false;
			if (withChildren) ForChildren(ps => ps.Play(false));
		}

		public void Stop() => Stop(true);

		public void Stop(bool withChildren)
		{
			_playing = false;
			_paused = false;
			if (withChildren) ForChildren(ps => ps.Stop(false));
		}

		public void Pause() => Pause(true);

		public void Pause(bool withChildren)
		{
			if (_playing) _paused = true;
			if (withChildren) ForChildren(ps => ps.Pause(false));
		}

		public void Clear() => Clear(true);

		public void Clear(bool withChildren)
		{
			if (withChildren) ForChildren(ps => ps.Clear(false));
		}

		public bool IsAlive() => isPlaying;
		public bool IsAlive(bool withChildren) => isPlaying;

		public void Simulate(float t) => Simulate(t, true, true);
		public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true);

		public void Simulate(float t, bool withChildren, bool restart)
		{
			_playing = true;
			_paused = true;
			_startTime = Time.time - t;
			if (withChildren) ForChildren(ps => ps.Simulate(t, false, restart));
		}

		public void Emit(int count)
		{
		}

		void ForChildren(System.Action<ParticleSystem> action)
		{
			if (gameObject == null) return;
			foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
				if (!ReferenceEquals(ps, this)) action(ps);
		}

		public struct MainModule
		{
			readonly ParticleSystem _ps;

			internal MainModule(ParticleSystem ps)
			{
				_ps = ps;
			}

			public bool loop { get => _ps._loop; set => _ps._loop = value; }
			public float duration { get => _ps._duration; set => _ps._duration = value; }
			public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
			public float simulationSpeed { get => _ps._simulationSpeed; set => _ps._simulationSpeed = value; }
		}

		public struct EmissionModule
		{
			readonly ParticleSystem _ps;

			internal EmissionModule(ParticleSystem ps)
			{
				_ps = ps;
			}

			public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
		}
	}

	public sealed class ParticleSystemRenderer : Renderer
	{
		public SpriteMaskInteraction maskInteraction { get; set; }
	}
}
