// Stand-in for UnityEngine.AudioSource, AudioClip, AudioListener and AudioRolloffMode (Unity engine): nothing is heard;
// a source holds its settings and whether it was told to play.
namespace UnityEngine
{
	public enum AudioRolloffMode
	{
		Logarithmic,
		Linear,
		Custom
	}

	public class AudioClip : Object
	{
		/// <summary>The clip's length in seconds (0 unless the start gives one).</summary>
		public float length { get; set; }
		public int samples { get; set; }
		public int channels { get; set; } = 1;
		public int frequency { get; set; } = 44100;
	}

	public class AudioSource : Behaviour
	{
		bool playing;

		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public bool mute { get; set; }
		public bool playOnAwake { get; set; } = true;
		public float time { get; set; }
		public float spatialBlend { get; set; }
		public float minDistance { get; set; } = 1f;
		public float maxDistance { get; set; } = 500f;
		public AudioRolloffMode rolloffMode { get; set; }

		/// <summary>True from Play until Stop (no time passes in the clip).</summary>
		public bool isPlaying { get { return playing && clip != null; } }

		public void Play() { playing = true; time = 0f; }
		public void Play(ulong delay) { Play(); }
		public void Stop() { playing = false; time = 0f; }
		public void Pause() { playing = false; }
		public void PlayOneShot(AudioClip clip) { }
		public void PlayOneShot(AudioClip clip, float volumeScale) { }

		public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
		public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
	}

	public class AudioListener : Behaviour
	{
		public static float volume { get; set; } = 1f;
		public static bool pause { get; set; }
	}
}
