// Stand-in for UnityEngine.Random (Unity engine): Unity's ranges over System.Random.
namespace UnityEngine
{
	public static class Random
	{
		static System.Random generator = new System.Random();

		/// <summary>Restarts the sequence from seed (same seed, same numbers).</summary>
		public static void InitState(int seed) { generator = new System.Random(seed); }

		/// <summary>A float in [0, 1], both ends included.</summary>
		public static float value { get { return generator.Next(0x1000001) / (float)0x1000000; } }

		/// <summary>A float in [min, max], both ends included.</summary>
		public static float Range(float min, float max) { return min + (max - min) * value; }

		/// <summary>An int in [min, max): max is excluded; min when max == min. With max &lt; min, in (max, min].</summary>
		public static int Range(int min, int max)
		{
			if (min == max) return min;
			if (min < max) return generator.Next(min, max);
			return generator.Next(max, min) + 1;
		}
	}
}
