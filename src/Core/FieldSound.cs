using System;

namespace FarFutureWeaponry.Core
{
	/// <summary>
	/// The bombs' sounds, procedural and dependency-free like the charge sound.
	/// Everything here is generated.
	/// </summary>
	public static class FieldSound
	{
		/// <summary>Sub-bass rumble: brown noise under a tone that sinks from 42 Hz,
		/// with a slow beat. With <paramref name="riseAtEnd"/> the pitch and level
		/// climb toward the end.</summary>
		public static float[] Rumble(int sampleRate, float seconds, bool riseAtEnd,
			int seed = 1)
		{
			int n = Math.Max(1, (int)(sampleRate * Math.Max(0.1f, seconds)));
			var s = new float[n];
			var rng = new Random(seed);
			double brown = 0, p = 0, p2 = 0;
			for (int i = 0; i < n; i++)
			{
				double u = i / (double)n;
				// A leaky integrator; the 0.996 keeps the brown noise from drifting.
				brown = (brown + (rng.NextDouble() * 2 - 1) * 0.04) * 0.996;
				// Falls from 42 to 28 Hz. The rise adds 70u⁶: about 1 Hz halfway, nearly 70 at the
				// end.
				double f = 42 - 14 * u + (riseAtEnd ? 70 * Math.Pow(u, 6) : 0);
				p += 2 * Math.PI * f / sampleRate;
				p2 += 2 * Math.PI * f * 1.5 / sampleRate;
				// A 1.7 Hz beat, with the gain swinging between 0.2 and 1.
				double am = 0.6 + 0.4 * Math.Sin(2 * Math.PI * 1.7 * i / sampleRate);
				double v = brown * 4 + (Math.Sin(p) * 0.5 + Math.Sin(p2) * 0.15) * am;
				double env = Math.Min(1, i / (0.15 * sampleRate))
					* Math.Min(1, (n - 1 - i) / (0.08 * sampleRate));
				// The level climbs from 0.7 to 1.2 times the envelope.
				if (riseAtEnd) env *= 0.7 + 0.5 * Math.Pow(u, 4);
				s[i] = (float)Math.Max(-1, Math.Min(1, v * env * 0.7));
			}
			return s;
		}

		/// <summary>A heavy low boom after a 120 ms delay: a fundamental sliding down
		/// to 70 Hz with five decaying partials, over a short noise thump.</summary>
		public static float[] Seismic(int sampleRate, float seconds, int seed = 1)
		{
			int n = Math.Max(1, (int)(sampleRate * Math.Max(0.5f, seconds)));
			var s = new float[n];
			var rng = new Random(seed);
			double[] oct = { 1, 2.01, 2.76, 3.98, 5.4 };
			double[] amp = { 0.55, 0.30, 0.22, 0.12, 0.08 };
			double[] dec = { 2.2, 1.6, 1.1, 0.8, 0.5 };  // decay, s, per partial
			var ph = new double[oct.Length];
			// Samples before onset stay 0; the 0.5 s minimum keeps onset inside the buffer.
			int onset = (int)(0.12 * sampleRate);
			for (int i = onset; i < n; i++)
			{
				double t = (i - onset) / (double)sampleRate;
				// Starts at 105 Hz and settles to 70 with a 0.15 s time constant.
				double f = 70 * (1 + 0.5 * Math.Exp(-t / 0.15));
				double v = 0;
				for (int o = 0; o < oct.Length; o++)
				{
					ph[o] += 2 * Math.PI * f * oct[o] / sampleRate;
					v += Math.Sin(ph[o]) * amp[o] * Math.Exp(-t / dec[o]);
				}
				v += (rng.NextDouble() * 2 - 1) * 0.35 * Math.Exp(-t / 0.05);
				// 4 ms attack after onset, and a 50 ms fade-out.
				double env = Math.Min(1, (i - onset) / (0.004 * sampleRate))
					* Math.Min(1, (n - 1 - i) / (0.05 * sampleRate));
				s[i] = (float)Math.Max(-1, Math.Min(1, v * env * 0.85));
			}
			return s;
		}

		/// <summary>A frequency sweep from <paramref name="fromHz"/> to
		/// <paramref name="toHz"/>, fading out as it goes.</summary>
		public static float[] Sweep(int sampleRate, float seconds,
			double fromHz, double toHz, int seed = 1)
		{
			int n = Math.Max(1, (int)(sampleRate * Math.Max(0.05f, seconds)));
			var s = new float[n];
			var rng = new Random(seed);
			double p = 0, p2 = 0;
			double logRatio = Math.Log(Math.Max(1.0, toHz) / Math.Max(1.0, fromHz));
			for (int i = 0; i < n; i++)
			{
				double u = i / (double)n;
				double f = fromHz * Math.Exp(logRatio * u);
				p += 2 * Math.PI * f / sampleRate;
				// About a fifth above the tone.
				p2 += 2 * Math.PI * f * 1.503 / sampleRate;
				// Crackle that fades out over the sweep.
				double crackle = (rng.NextDouble() * 2 - 1) * 0.12 * (1 - u);
				double v = Math.Sin(p) * 0.6 + Math.Sin(p2) * 0.25 + crackle;
				double env = Math.Min(1, i / (0.01 * sampleRate))
					* Math.Pow(1 - u, 0.7);
				s[i] = (float)Math.Max(-1, Math.Min(1, v * env * 0.8));
			}
			return s;
		}
	}
}
