// Stand-in for UnityEngine.Mathf (Unity engine): float maths with Unity's semantics.
using System;

namespace UnityEngine
{
	public static class Mathf
	{
		public const float PI = (float)Math.PI;
		public const float Infinity = float.PositiveInfinity;
		public const float NegativeInfinity = float.NegativeInfinity;
		public const float Deg2Rad = PI * 2f / 360f;
		public const float Rad2Deg = 1f / Deg2Rad;
		public static readonly float Epsilon = float.Epsilon;

		public static float Sin(float f) { return (float)Math.Sin(f); }
		public static float Cos(float f) { return (float)Math.Cos(f); }
		public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
		public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }

		public static float Abs(float f) { return Math.Abs(f); }
		public static int Abs(int value) { return Math.Abs(value); }

		public static float Min(float a, float b) { return a < b ? a : b; }
		public static int Min(int a, int b) { return a < b ? a : b; }
		public static float Max(float a, float b) { return a > b ? a : b; }
		public static int Max(int a, int b) { return a > b ? a : b; }
		public static float Min(params float[] values) { return values.Length == 0 ? 0f : System.Linq.Enumerable.Min(values); }
		public static float Max(params float[] values) { return values.Length == 0 ? 0f : System.Linq.Enumerable.Max(values); }

		// Round and RoundToInt round halves to the even number, as .NET's Math.Round does.
		public static float Round(float f) { return (float)Math.Round(f); }
		public static float Floor(float f) { return (float)Math.Floor(f); }
		public static float Ceil(float f) { return (float)Math.Ceiling(f); }
		public static int RoundToInt(float f) { return (int)Math.Round(f); }
		public static int FloorToInt(float f) { return (int)Math.Floor(f); }
		public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }

		public static float Clamp(float value, float min, float max) { return value < min ? min : (value > max ? max : value); }
		public static int Clamp(int value, int min, int max) { return value < min ? min : (value > max ? max : value); }
		public static float Clamp01(float value) { return value < 0f ? 0f : (value > 1f ? 1f : value); }

		public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
		public static float Repeat(float t, float length) { return Clamp(t - Floor(t / length) * length, 0f, length); }
		public static float DeltaAngle(float current, float target)
		{
			float delta = Repeat(target - current, 360f);
			return delta > 180f ? delta - 360f : delta;
		}
		public static float LerpAngle(float a, float b, float t) { return a + DeltaAngle(a, b) * Clamp01(t); }
		public static float InverseLerp(float a, float b, float value) { return a != b ? Clamp01((value - a) / (b - a)) : 0f; }

		/// <summary>Hermite interpolation from from to to; t is clamped to 0..1.</summary>
		public static float SmoothStep(float from, float to, float t)
		{
			t = Clamp01(t);
			t = -2f * t * t * t + 3f * t * t;
			return to * t + from * (1f - t);
		}

		public static bool Approximately(float a, float b)
		{
			return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
		}

		// PerlinNoise: deterministic 2D gradient noise, smooth, about 0..1 (0.5 at integer lattice points).
		static readonly int[] perm = BuildPermutation();

		static int[] BuildPermutation()
		{
			var p = new int[512];
			for (int i = 0; i < 256; i++) p[i] = i;
			uint seed = 12345u;
			for (int i = 255; i > 0; i--)
			{
				seed = seed * 1664525u + 1013904223u;
				int j = (int)((seed >> 8) % (uint)(i + 1));
				int tmp = p[i]; p[i] = p[j]; p[j] = tmp;
			}
			for (int i = 0; i < 256; i++) p[256 + i] = p[i];
			return p;
		}

		static float Fade(float t) { return t * t * t * (t * (t * 6f - 15f) + 10f); }

		static float Grad(int hash, float x, float y)
		{
			switch (hash & 3)
			{
				case 0: return x + y;
				case 1: return -x + y;
				case 2: return x - y;
				default: return -x - y;
			}
		}

		public static float PerlinNoise(float x, float y)
		{
			double fx = Math.Floor(x), fy = Math.Floor(y);
			int xi = (int)((long)fx & 255), yi = (int)((long)fy & 255);
			float xf = (float)(x - fx), yf = (float)(y - fy);
			float u = Fade(xf), v = Fade(yf);
			int aa = perm[perm[xi] + yi], ab = perm[perm[xi] + yi + 1];
			int ba = perm[perm[xi + 1] + yi], bb = perm[perm[xi + 1] + yi + 1];
			float x1 = LerpUnclamped(Grad(aa, xf, yf), Grad(ba, xf - 1f, yf), u);
			float x2 = LerpUnclamped(Grad(ab, xf, yf - 1f), Grad(bb, xf - 1f, yf - 1f), u);
			// The result is clamped to 0..1 here, unlike Unity's PerlinNoise, which may return
			// values slightly below 0 or above 1.
			return Clamp01(0.5f + 0.5f * LerpUnclamped(x1, x2, v));
		}

		static float LerpUnclamped(float a, float b, float t) { return a + (b - a) * t; }
	}
}
