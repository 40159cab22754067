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
		internal float _simulationSpeed = 1f;

		public MainModule main => new MainModule(this);
		public EmissionModule emission => new EmissionModule(this);

		/// <summary>A looping system plays until stopped; a one-shot one for its duration (game time).</summary>
		public bool isPlaying => _playing && !_paused && (_loop || Time.time - _startTime < _duration / Mathf.Max(_simulationSpeed, 0.0001f));
		/// <summary>
		/// This is the time since Play and never wraps here, whereas Unity's time is the playback
		/// position, which a looping system restarts from zero each cycle.
		/// </summary>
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
