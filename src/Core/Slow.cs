namespace FarFutureWeaponry.Core
{
    public enum ContainmentStatus { Empty, Contained, Failing, Annihilating }

    // Slow-down profile, pure: a projectile is dragged down to a held
    // plateau, then recovered.
    public static class Slow
    {
        // Seconds the drag takes to ramp in (cubic ease) to its depth, and
        // then again to ramp back out to full speed once the plateau ends.
        public const double RampIn = 0.4;
        public const double RampOut = 1.2;

        // Speed multiplier `t` seconds after the element arrived.
        // Cubic ease-in to the depth, a flat plateau at that depth until
        // holdEnd, then the cubic ease back up to 1.0 over RampOut.
        // `factor` in [0,1] is the depth (0 = full stop); `holdEnd` is
        // the plateau window in seconds.
        public static double Profile(double t, double factor, double holdEnd)
        {
            // The depth is clamped, so out-of-range factors cannot speed a shot up or reverse it.
            factor = factor < 0.0 ? 0.0 : (factor > 1.0 ? 1.0 : factor);
            if (t <= 0.0) return 1.0;
            double down = Smooth(System.Math.Min(t, holdEnd) / RampIn);
            // Example: factor 0.5 at t = 0.2 gives down = Smooth(0.5) = 0.5, so the depth is 0.75.
            // From 0.4 s on the depth is 0.5.
            double depth = 1.0 + (factor - 1.0) * down;
            if (t <= holdEnd) return depth;
            // Recovery starts from whatever depth was reached, so a holdEnd shorter than RampIn
            // releases from a partial slow-down.
            double up = Smooth((t - holdEnd) / RampOut);
            return depth + (1.0 - depth) * up;
        }

        // Seconds from arrival until `Profile` reaches 1.0 again.
        public static double End(double holdEnd) => holdEnd + RampOut;

        // Cubic smoothstep, clamped to [0,1]: zero slope at both ends so the
        // charge and release ramps have no corners or bumps.
        private static double Smooth(double x)
        {
            x = x < 0.0 ? 0.0 : (x > 1.0 ? 1.0 : x);
            return x * x * (3.0 - 2.0 * x);
        }

        // Speed after taking `perHit` m/s off a projectile, floored at zero --
        // a shot can be fully stopped, never reversed.
        public static double NewSpeed(double speed, double perHit)
        {
            // A negative per-hit amount is treated as 0, so a hit never speeds a shot up.
            double step = perHit < 0.0 ? 0.0 : perHit;
            return System.Math.Max(0.0, speed - step);
        }

        // Post-hit speed relative to the pre-hit speed. Near-zero projectile
        // speed reports 1 (no change).
        public static double Factor(double speed, double perHit)
        {
            // The negated test also reports NaN speed as 1 and avoids dividing by zero.
            if (!(speed > 0.000001)) return 1.0;
            return NewSpeed(speed, perHit) / speed;
        }
    }
}
