// Stand-in for UnityEngine.Time (Unity engine): the clock that Engine.Step moves.
namespace UnityEngine
{
	public static class Time
	{
		static float scale = 1f;

		public static float time { get; private set; }
		public static float deltaTime { get; private set; }
		public static float unscaledTime { get; private set; }
		public static float unscaledDeltaTime { get; private set; }
		public static float realtimeSinceStartup { get; private set; }
		public static float timeSinceLevelLoad { get; internal set; }
		public static int frameCount { get; private set; }
		public static int captureFramerate { get; set; }
		public static float timeScale { get { return scale; } set { scale = value < 0f ? 0f : value; } }

		/// <summary>
		/// Unlike Unity, realtimeSinceStartup moves by dt, not the wall clock, and captureFramerate
		/// is ignored.
		/// </summary>
		internal static void Advance(float dt)
		{
			frameCount++;
			unscaledDeltaTime = dt;
			deltaTime = dt * scale;
			unscaledTime += dt;
			realtimeSinceStartup += dt;
			time += deltaTime;
			timeSinceLevelLoad += deltaTime;
		}

		internal static void Reset()
		{
			time = deltaTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = timeSinceLevelLoad = 0f;
			frameCount = captureFramerate = 0;
			scale = 1f;
		}
	}
}
