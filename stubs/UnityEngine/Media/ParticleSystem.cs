// Stand-in for UnityEngine.ParticleSystem (Unity engine): no particles are simulated; it holds its settings and
// whether it is playing, and Play/Stop/Clear reach the child systems as in Unity.
using System.Collections.Generic;

namespace UnityEngine
{
	public class ParticleSystem : Component
	{
		bool playing, paused;

		public struct Particle
		{
			public Vector3 position { get; set; }
			public Vector3 velocity { get; set; }
			public float startSize { get; set; }
			public float startLifetime { get; set; }
			public float remainingLifetime { get; set; }
			public Color32 startColor { get; set; }
		}

		// Settings (the obsolete direct properties that Unity 5 still had).
		public float duration { get; set; } = 5f;
		public bool loop { get; set; } = true;
		public float startDelay { get; set; }
		public float startLifetime { get; set; } = 5f;
		public float startSpeed { get; set; } = 5f;
		public float startSize { get; set; } = 1f;
		public float startRotation { get; set; }
		public Color startColor { get; set; } = Color.white;
		public float gravityModifier { get; set; }
		public int maxParticles { get; set; } = 1000;
		public float playbackSpeed { get; set; } = 1f;
		public bool playOnAwake { get; set; } = true;
		public float time { get; set; }

		public bool isPlaying { get { return playing; } }
		public bool isPaused { get { return paused; } }
		public bool isStopped { get { return !playing && !paused; } }
		public int particleCount { get { return 0; } }

		IEnumerable<ParticleSystem> Systems(bool withChildren)
		{
			return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
		}

		public void Play() { Play(true); }
		public void Play(bool withChildren) { foreach (var s in Systems(withChildren)) { s.playing = true; s.paused = false; } }
		public void Stop() { Stop(true); }
		public void Stop(bool withChildren) { foreach (var s in Systems(withChildren)) { s.playing = false; s.paused = false; s.time = 0f; } }
		public void Pause() { Pause(true); }
		public void Pause(bool withChildren) { foreach (var s in Systems(withChildren)) if (s.playing) { s.playing = false; s.paused = true; } }
		public void Clear() { Clear(true); }
		public void Clear(bool withChildren) { }

		/// <summary>Alive while playing (it has no particles left over once stopped).</summary>
		public bool IsAlive() { return IsAlive(true); }
		public bool IsAlive(bool withChildren)
		{
			foreach (var s in Systems(withChildren))
				if (s.playing) return true;
			return false;
		}

		/// <summary>Copies the live particles into particles: there are none.</summary>
		public int GetParticles(Particle[] particles) { return 0; }
		public void SetParticles(Particle[] particles, int size) { }
		public void Emit(int count) { }
	}
}
