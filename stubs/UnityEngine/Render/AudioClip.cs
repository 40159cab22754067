// Stand-in for UnityEngine.AudioClip: a named clip of no length (no sound is played here).
namespace UnityEngine
{
	public sealed class AudioClip : Object
	{
		AudioClip()
		{
		}

		internal static AudioClip Placeholder(string name) => new AudioClip { name = name };

		/// <summary>Length in seconds: 0 for placeholders, so a one-shot clip ends at once.</summary>
		public float length { get; internal set; }

	}
}
