using System;

namespace FarFutureWeaponry.Core
{
	/// <summary>How a bomb's field affects what it touches.</summary>
	public enum FieldKind { None, Gravity, Warp, Tachyon, Rinse, Seismic }

	/// <summary>
	/// What a detonation does around it. Direct damage belongs to the charge; this
	/// is the field: its own shape, size, and shock. Read from a bomb's part config.
	/// </summary>
	public sealed class FieldSpec
	{
		public FieldKind Kind = FieldKind.None;
		public double Radius = 300;
		public double AccelG = 6;       // Gravity: pull, in g
		public double Duration = 3;     // hold time, seconds
		public double InnerRadius;
		public double RingSpeed = 400;  // Seismic: front speed, m/s
		public double BlastTntKg;       // Seismic: blast yield, kg TNT

		public static FieldKind Parse(string s)
		{
			// Case and surrounding spaces are ignored; null or unknown names give None.
			switch ((s ?? "").Trim().ToLowerInvariant())
			{
				case "gravity": return FieldKind.Gravity;
				case "warp": return FieldKind.Warp;
				case "tachyon": return FieldKind.Tachyon;
				case "rinse": return FieldKind.Rinse;
				case "seismic": return FieldKind.Seismic;
				default: return FieldKind.None;
			}
		}
	}

	/// <summary>Everything one moment of a detonation's field has to show for itself.</summary>
	public struct FieldLook
	{
		/// <summary>The gravity lens and its rim highlight.</summary>
		public double LensRadius, LensStrength;

		/// <summary>The battered core that survives the pulling.</summary>
		public double CoreShare;

		/// <summary>Reflective rings expanding from the blast.</summary>
		public double RingRadius, RingAmp;

		/// <summary>A ring running the other way: debris drawn inward.</summary>
		public double InRingRadius, InRingAmp;

		/// <summary>A sphere front, in metres (0 = none).</summary>
		public double SphereRadius, SphereAlpha;

		/// <summary>A thin ring front (0 = none).</summary>
		public double RingRadius2, RingAlpha2;

		/// <summary>Blast brightness and its size.</summary>
		public double Flash, FlashRadius;

		/// <summary>Time-dilation factor for the field's own state (1 at rest).</summary>
		public double Speed;

		/// <summary>The tachyon bomb's own clock.</summary>
		public double Tau;

		public bool Pulling, Slowed, Freezing, Destroying, Killing, Over;
	}

	/// <summary>
	/// The bombs' fields over time, all in Core so the timing and the feel replay
	/// deterministically.
	/// </summary>
	public static class Fields
	{
		public const double G0 = 9.81;

		/// <summary>Flash burns out this long after detonation, so the next blast
		/// reads as its own flash rather than a transition of this one.</summary>
		public const double FlashTail = 0.6;
		public const double PulseTime = 0.9;
		public const double GravityLens = 0.6;
		public const double GravityCore = 0.01;
		public const double SlowDown = 1.2;
		public const double SpeedUp = 2.0;

		/// <summary>The rinse bomb's sphere grows for this long, then fades on the spot.</summary>
		public const double RinseSpread = 2.5;
		public const double RinseFade = 1.0;

		static double Clamp01(double x) { return x < 0 ? 0 : (x > 1 ? 1 : x); }

		public static double Smooth(double a, double b, double x)
		{
			// Needs a < b. Gives 0 at a, 1 at b, 0.5 midway.
			double t = Clamp01((x - a) / (b - a));
			return t * t * (3 - 2 * t);
		}

		/// <summary>When the bomb's field is over.</summary>
		public static double End(FieldSpec s)
		{
			// With the defaults: Tachyon 5.2 s, Rinse 3.5, Seismic 300/400 + 0.1 = 0.85, Gravity
			// 4.1, others 3.6.
			if (s.Kind == FieldKind.Tachyon)
				return s.Duration + SpeedUp + 0.2;
			if (s.Kind == FieldKind.Rinse)
				return RinseSpread + RinseFade;
			if (s.Kind == FieldKind.Seismic)
				return s.Radius / Math.Max(1.0, s.RingSpeed) + 0.1;
			return s.Duration + (s.Kind == FieldKind.Gravity
				? PulseTime + 0.2 : FlashTail);
		}

		/// <summary>The time-dilation factor at time <paramref name="t"/>: slides to
		/// 0 over the slow-down, holds at 0, slides back to 1 over two seconds.</summary>
		public static double TimeSpeed(double t, double duration)
		{
			// At t = 0.6 the speed is 0.5. The curve assumes duration ≥ SlowDown.
			if (t <= 0) return 1;
			if (t < SlowDown) return 1 - Smooth(0, SlowDown, t);
			if (t < duration) return 0;
			return Smooth(duration, duration + SpeedUp, t);
		}

		// Time elapsed on the slowed clock: the integral of the slow-down's speed
		// curve.
		static double Inside(double u)
		{
			if (u <= 0) return 0;
			if (u >= SlowDown) return SlowDown * 0.5;
			double c = u / SlowDown;
			// The integral of 1 − (3c² − 2c³): 0.4875 at u = 0.6, and 0.6 at a full stop.
			return u - SlowDown * (c * c * c - c * c * c * c / 2);
		}

		/// <summary>The bomb's own clock at time t: it runs down to a stop over the
		/// slow-down, then winds back to zero over two seconds after release.</summary>
		public static double BombClock(double t, double duration)
		{
			if (t <= 0) return 0;
			if (t < duration) return Inside(t);
			// Runs the slow-down integral back from 0.6 to 0 over two seconds.
			if (t < duration + SpeedUp) return Inside(SlowDown * (1 - (t - duration) / SpeedUp));
			return 0;
		}

		/// <summary>The whole of a detonation's field at time <paramref name="t"/>,
		/// under the rates it read at (<paramref name="s"/>).</summary>
		public static FieldLook At(FieldSpec s, double t)
		{
			FieldLook l = new FieldLook { Speed = 1 };
			// The 0.1 s floor keeps t / enc finite.
			double enc = Math.Max(0.1, s.Duration);
			double R = s.Radius;
			if (t < 0) return l;
			// Past End every field is zero with Over set.
			if (t > End(s)) { l.Over = true; return l; }
			bool held = t < enc;
			switch (s.Kind)
			{
				case FieldKind.Gravity:
				{
					double u = Clamp01(t / enc);
					// The lens shrinks from R to 0.1R over the hold. Strength ramps in over 0.25 s
					// and rises from 35% to the full 0.6.
					l.LensRadius = R * (1 - 0.9 * u * u);
					l.LensStrength = held ? GravityLens * Smooth(0, 0.25, t) * (0.35 + 0.65 * u) : 0;
					l.CoreShare = GravityCore;
					if (held)
					{
						Ring(ref l, R, t - 0.05, GravityLens);
						InwardRings(ref l, R, t, 0.7, 0.5);
					}
					l.Pulling = held;
					if (!held)
					{
						// After release the flash of 3 decays with a 0.12 s time constant. The
						// ring eases from 0.05R to 1.65R over PulseTime, with the sphere at 0.9 of
						// it.
						double r = t - enc, q = Clamp01(r / PulseTime);
						l.Flash = 3 * Math.Exp(-r / 0.12);
						l.FlashRadius = 0.5 * R;
						l.RingRadius = R * (0.05 + 1.6 * (1 - (1 - q) * (1 - q)));
						l.RingAmp = 1.2 * Math.Pow(1 - q, 1.2);
						l.SphereRadius = l.RingRadius * 0.9;
						l.SphereAlpha = 0.6 * Math.Pow(1 - q, 1.5);
					}
					break;
				}
				case FieldKind.Warp:
				{
					// Fades in over 0.35 s and out over the last 0.6 s of the hold.
					double env = Smooth(0, 0.35, t) * Math.Pow(1 - Smooth(enc - 0.6, enc, t), 1.5);
					l.LensRadius = R;
					l.LensStrength = env;
					l.CoreShare = 0.13;
					// The compression ring at detonation; when the pull ends it
					// breaks out wide and bright before the lens vanishes.
					if (t < enc) Ring(ref l, R, t - 0.1, 1.0);
					else Ring(ref l, R, t - enc, 1.2);
					if (t > 1.0 && held) InwardRings(ref l, 1.3 * R, t - 1.0, 1.2, 0.6);
					l.Flash = 3 * Math.Exp(-t / 0.25)
						+ (t >= enc ? 2 * Math.Exp(-(t - enc) / 0.2) : 0);
					l.FlashRadius = t >= enc ? 0.6 * R : 0.4 * R;
					l.Pulling = held; l.Destroying = held;
					break;
				}
				case FieldKind.Rinse:
				{
					double w = Math.Max(0, t / RinseSpread);
					// Reaches R when the spread ends, then grows 0.6R per RinseSpread while
					// fading: 1.24R at 3.5 s.
					l.SphereRadius = w <= 1 ? R * Math.Pow(w, 0.6) : R * (1 + 0.6 * (w - 1));
					l.SphereAlpha = t < RinseSpread
						? 0.9 : 0.9 * (1 - Smooth(0, RinseFade, t - RinseSpread));
					l.Killing = t <= RinseSpread;
					l.Flash = 2.5 * Math.Exp(-t / 0.2);
					l.FlashRadius = 0.1 * R;
					break;
				}
				case FieldKind.Seismic:
				{
					// The front runs at s.RingSpeed and the ring ends where the
					// enclosure ends (End() ties the two together).
					double arrive = R / Math.Max(1.0, s.RingSpeed);
					l.RingRadius2 = Math.Min(R, s.RingSpeed * t);
					// Fades over the last 20% of the front's travel.
					l.RingAlpha2 = t <= arrive ? 1 - Smooth(0.8 * arrive, arrive, t) : 0;
					l.Flash = 2.8 * Math.Exp(-t / 0.15);
					l.FlashRadius = 40;
					break;
				}
				case FieldKind.Tachyon:
				{
					double span = enc + SpeedUp;
					l.Speed = TimeSpeed(t, enc);
					l.Slowed = t < span;
					l.Freezing = held;
					l.Tau = BombClock(t, enc);
					double rel2 = t >= enc ? Smooth(enc, span, t) : 0;
					l.SphereRadius = R * Smooth(0, 0.5, t) * (1 - rel2);
					l.SphereAlpha = (0.55 + 0.45 * Math.Exp(-t / 0.3)) * (1 - rel2);
					if (t < span)
					{
						// Runs on the bomb clock, so the flash stalls while time is stopped. The
						// +0.03 keeps it full at detonation, and the smoothing fades it as Tau
						// returns to 0.
						l.Flash = 2.2 * Math.Exp(-l.Tau / 0.45)
							* Smooth(0, 0.03, l.Tau + (t < enc ? 0.03 : 0));
						l.FlashRadius = 0.25 * R * (0.3 + 0.7 * Math.Min(1, l.Tau / 0.25));
					}
					break;
				}
			}
			return l;
		}

		// Rings running inward from `from`, repeating every `period` seconds. The
		// amplitude rides a soft sine envelope over each ring's life, so nothing
		// pops in or out.
		static void InwardRings(ref FieldLook l, double from, double t,
			double period, double amp)
		{
			if (t < 0) return;
			// Radius falls from `from` to 0. The sine hits 0 at phase ≈ 0.87, so each ring is gone
			// before the next restarts.
			double phase = t / period - Math.Floor(t / period);
			l.InRingRadius = from * (1 - phase * phase);
			l.InRingAmp = amp * Math.Sin(Math.PI * Math.Min(1, phase * 1.15))
				* Smooth(0, 0.4, t);
		}

		// A single ring running outward for 1.4 s, fading as it goes.
		static void Ring(ref FieldLook l, double R, double since, double amp)
		{
			if (since < 0 || since > 1.4) return;
			// 0.3R to 2.5R over 1.4 s.
			l.RingRadius = R * (0.3 + 2.2 * since / 1.4);
			l.RingAmp = amp * Math.Pow(1 - since / 1.4, 1.5);
		}

		/// <summary>
		/// Acceleration, in m/s², pulling a mass at offset (dx,dy,dz) metres toward
		/// the center: a constant AccelG g inside the radius, zero outside it and
		/// within a metre of the center.
		/// </summary>
		public static void Pull(FieldSpec s, double dx, double dy, double dz,
			out double ax, out double ay, out double az)
		{
			ax = ay = az = 0;
			double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
			// Zero within 1 m, so d near zero is never divided by. The default 6 g is 58.86 m/s²
			// everywhere in range.
			if (d <= 1.0 || d > s.Radius || s.AccelG <= 0) return;
			double a = s.AccelG * G0 / d;
			ax = -dx * a; ay = -dy * a; az = -dz * a;
		}

		public static bool Inside(double radius, double dx, double dy, double dz)
		{
			// Compares squares instead of taking a root; the boundary counts as inside.
			return dx * dx + dy * dy + dz * dz <= radius * radius;
		}
	}
}
