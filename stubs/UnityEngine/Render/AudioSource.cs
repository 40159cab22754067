// Stand-in for UnityEngine.AudioSource: play state on a simple clock, no sound.
namespace UnityEngine
{
	public sealed class AudioSource : Behaviour
	{
		float _volume = 1f;
		bool _playing;
		bool _paused;
		float _startTime;

		public AudioClip clip { get; set; }
		public bool loop { get; set; }
		public float pitch { get; set; } = 1f;

		public float volume
		{
			get => _volume;
			set => _volume = Mathf.Clamp01(value);
		}

		/// <summary>A looping clip plays until stopped; a one-shot one for its length (placeholders: 0, so it ends at once).</summary>
		public bool isPlaying
		{
			get
			{
				if (!_playing || _paused || clip == null) return false;
				if (loop) return true;
				return Time.realtimeSinceStartup - _startTime < clip.length / Mathf.Max(Mathf.Abs(pitch), 0.0001f);
			}
		}

		public float time => _playing && clip != null ? Time.realtimeSinceStartup - _startTime : 0f;

		public void Play()
		{
			_playing = true;
			_paused = false;
			_startTime = Time.realtimeSinceStartup;
		}

		public void Stop()
		{
			_playing = false;
			_paused = false;
		}

		public void Pause()
		{
			if (_playing) _paused = true;
		}

	}
}
