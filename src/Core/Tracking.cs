using System;

namespace FarFutureWeaponry.Core
{
    // The tracking-computer model, pure: whether each tracker can see a
    // target, and the classic quadratic lead solve.
    public enum TrackerKind { None, Optical, CommNet, Consciousness }

    public struct TargetSense
    {
        public double Distance;
        public bool Cloaked;
        public bool Hologram;
        public bool Connected;
        public bool Scrambled;
        public int Crew;
    }

    public static class Tracking
    {
        public const double OpticalRange = 20000.0; // metres, hard cap
        public const double ConsciousnessRange = 5000.0; // metres

        public static TrackerKind Parse(string s)
        {
            // A null, blank or unknown name gives None, and the match ignores case and surrounding
            // spaces.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "optical": return TrackerKind.Optical;
                case "commnet": return TrackerKind.CommNet;
                case "consciousness": return TrackerKind.Consciousness;
                default: return TrackerKind.None;
            }
        }

        public static string Name(TrackerKind k)
        {
            switch (k)
            {
                case TrackerKind.Optical: return "optical";
                case TrackerKind.CommNet: return "CommNet";
                case TrackerKind.Consciousness: return "consciousness field";
                default: return "none";
            }
        }

        // A target is seen only while in the tracker's range and not defeated
        // by a countermeasure: cloak and hologram drop optical lock; CommNet
        // needs a live, unscrambled connection; consciousness needs crew.
        public static bool CanSee(TrackerKind kind, TargetSense t)
        {
            switch (kind)
            {
                case TrackerKind.Optical:
                    return t.Distance <= OpticalRange && !t.Cloaked && !t.Hologram;
                case TrackerKind.CommNet:
                    // CommNet ignores distance entirely. Only the link state matters.
                    return t.Connected && !t.Scrambled;
                case TrackerKind.Consciousness:
                    // A cloak or hologram does not stop this tracker, only an empty crew or range
                    // does.
                    return t.Crew > 0 && t.Distance <= ConsciousnessRange;
                default:
                    return false;
            }
        }

        // Point to fire at so a projectile of `speed` strikes a target at
        // relative position (px,py,pz) m and relative velocity (vx,vy,vz) m/s.
        // Solve |r + v*t| = s*t for the smallest positive t; if the geometry
        // has no positive solution (target unreachably fast / moving away),
        // fall back to the current position. The lead is capped at
        // maxSeconds ahead.
        public static void Lead(
            double px, double py, double pz,
            double vx, double vy, double vz,
            double speed, double maxSeconds,
            out double ax, out double ay, out double az)
        {
            // This is |v|^2 - s^2. It is near zero when the target moves exactly as fast as the
            // projectile, and then the equation is linear.
            double a = vx * vx + vy * vy + vz * vz - speed * speed;
            double b = 2.0 * (px * vx + py * vy + pz * vz);
            double c = px * px + py * py + pz * pz;

            double t = -1.0;
            if (Math.Abs(a) < 1e-9)
            {
                // The linear case b*t + c = 0 has a positive root only while closing (b < 0).
                t = b < 0.0 ? -c / b : -1.0;
            }
            else
            {
                // Example: a still target 1000 m away with speed 500 gives roots -2 and 2, so t =
                // 2 s.
                double disc = b * b - 4.0 * a * c;
                if (disc >= 0.0)
                {
                    double s = Math.Sqrt(disc);
                    double r1 = (-b - s) / (2.0 * a);
                    double r2 = (-b + s) / (2.0 * a);
                    double lo = Math.Min(r1, r2), hi = Math.Max(r1, r2);
                    // This takes the smallest positive root. If both roots are negative, hi is
                    // negative and is rejected below.
                    t = lo > 0.0 ? lo : hi;
                }
            }

            // The negated test also turns NaN into 0, so the aim falls back to the current
            // position.
            if (!(t > 0.0)) t = 0.0;
            t = Math.Min(t, maxSeconds);

            ax = px + vx * t;
            ay = py + vy * t;
            az = pz + vz * t;
        }
    }
}
