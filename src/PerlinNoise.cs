using UnityEngine;

/// <summary>
/// Seeded gradient (Perlin) noise. FractalNoise1D sums octaves, each at twice the frequency and
/// half the amplitude of the one before, so the result stays within about -amplitude..amplitude
/// times 2.
/// </summary>
public class PerlinNoise
{
	private const int Size = 256;

	private int[] Permutation = new int[Size * 2];
	private float[] Gradients = new float[Size];

	public PerlinNoise(int seed)
	{
		System.Random random = new System.Random(seed);

		for (int i = 0; i < Size; ++i)
		{
			Permutation[i] = i;
			Gradients[i] = (float)(random.NextDouble() * 2.0 - 1.0);
		}

		for (int i = Size - 1; i > 0; --i)
		{
			int j = random.Next(i + 1);
			int swap = Permutation[i];
			Permutation[i] = Permutation[j];
			Permutation[j] = swap;
		}

		for (int i = 0; i < Size; ++i)
		{
			Permutation[Size + i] = Permutation[i];
		}
	}

	// One octave, in -1..1: zero at every whole x, smooth in between.
	private float Noise1D(float x)
	{
		int cell = Mathf.FloorToInt(x);
		float t = x - cell;
		cell &= Size - 1;

		float from = Gradients[Permutation[cell]] * t;
		float to = Gradients[Permutation[cell + 1]] * (t - 1.0f);
		float fade = t * t * t * (t * (t * 6.0f - 15.0f) + 10.0f);

		return 2.0f * (from + (to - from) * fade);
	}

	public float FractalNoise1D(float x, int octaves, float frequency, float amplitude)
	{
		float sum = 0.0f;

		for (int i = 0; i < octaves; ++i)
		{
			sum += Noise1D(x * frequency) * amplitude;
			frequency *= 2.0f;
			amplitude *= 0.5f;
		}

		return sum;
	}
}
