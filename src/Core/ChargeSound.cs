using System;

namespace FarFutureWeaponry.Core
{
	/// <summary>
	/// The antimatter capacitor's charge-up sound: an upward glide with a crackle
	/// that grows more frequent toward the release.
	/// </summary>
	/// <remarks>
	/// Pitch: the glide starts at <see cref="StartHz"/> and reaches
	/// <see cref="EndHz"/> at its end, rising exponentially.
	/// </remarks>
	public static class ChargeSound
	{
		public const float StartHz = 260f;
		public const float EndHz = 820f;

		/// <summary>A sound shaped like an electric discharge rather than a motor: a
		/// rising tone with a near-octave harmonic and a soft buzz, over bursts of dry
		/// crackle that come faster toward the release.</summary>
		public static float[] Generate(int sampleRate, float seconds, int seed = 1)
		{
			int n = Math.Max(1, (int)(sampleRate * Math.Max(0.05f, seconds)));
			float[] s = new float[n];
			var rng = new Random(seed);
			double phase = 0, phase2 = 0, hiPhase = 0, burst = 0, sign = 1, hp = 0, hpIn = 0;
			// Frequency is 260 × (820/260)^u, about 462 Hz halfway. u stays below 1, so the last
			// sample is just short of 820.
			double logRatio = Math.Log(EndHz / StartHz);
			for (int i = 0; i < n; i++)
			{
				double u = i / (double)n;
				double freq = StartHz * Math.Exp(logRatio * u);
				// Phase is accumulated rather than computed from freq × time, so the glide has no
				// clicks.
				phase += 2 * Math.PI * freq / sampleRate;
				phase2 += 2 * Math.PI * freq * 2.01 / sampleRate;   // near-octave
				double tone = (Math.Sin(phase) * 0.55 + Math.Sin(phase2) * 0.18)
					* (0.55 + 0.35 * u);
				// A 100 Hz buzz, soft-clipped by tanh.
				hiPhase += 2 * Math.PI * 100 / sampleRate;
				double mod = Math.Tanh(Math.Sin(hiPhase) * 4) * 0.1;
				// Arcs: random bursts that grow in rate.
				double rate = 25 + 35 * u;
				// The chance per sample is rate / sampleRate: about 25 bursts a second at the
				// start, 60 at the end.
				if (rng.NextDouble() < rate / sampleRate)
				{
					burst = 0.6 + 0.4 * rng.NextDouble();
					sign = rng.NextDouble() < 0.5 ? -1 : 1;
				}
				double noise = rng.NextDouble() * 2 - 1;
				// A one-pole high-pass on white noise. sign adds a per-burst offset.
				hp = 0.85 * (hp + noise - hpIn);
				hpIn = noise;
				double crackle = (hp * 0.8 + sign * 0.4) * burst;
				// 4 ms decay time constant.
				burst *= Math.Exp(-1.0 / (0.004 * sampleRate));
				double v = tone + mod + crackle * 0.7;
				// 10 ms fade-in and 20 ms fade-out; the last sample is 0.
				double env = Math.Min(1.0, Math.Min(i / (0.01 * sampleRate), (n - 1 - i) / (0.02 * sampleRate)));
				s[i] = (float)Math.Max(-1.0, Math.Min(1.0, v * env * 0.75));
			}
			return s;
		}
	}
}
