using System;

namespace FarFutureWeaponry.Core
{
    // Pure dart-gun math: the cone of fire directions, and the damage a dart
    // deals. No Unity or KSP APIs.
    public static class Darts
    {
        /// <summary>
        /// This is about 2.39996 rad (137.5 degrees), so successive darts never line up along one
        /// heading.
        /// </summary>
        static readonly double GoldenAngle = Math.PI * (3.0 - Math.Sqrt(5.0)); // pi * (3 - sqrt 5)

        // n unit xyz triples (3n doubles): a Fibonacci spiral of points spread
        // over a cone of half-angle `spreadDeg` around +Z (the aim axis).
        // No RNG - a volley is reproducible.
        public static double[] Cone(int n, double spreadDeg)
        {
            // n = 0 gives an empty array.
            var dirs = new double[n * 3];
            double capRad = spreadDeg * Math.PI / 180.0;
            for (int i = 0; i < n; i++)
            {
                // The square root spreads points evenly by area over the cap. The half-step keeps
                // the first dart off the exact axis.
                double theta = Math.Sqrt((i + 0.5) / n) * capRad;
                double phi = i * GoldenAngle;
                dirs[i * 3] = Math.Sin(theta) * Math.Cos(phi);
                dirs[i * 3 + 1] = Math.Sin(theta) * Math.Sin(phi);
                dirs[i * 3 + 2] = Math.Cos(theta);
            }
            return dirs;
        }

        // Damage one dart deals: the base, multiplied by `fragileMult` when
        // the target is fragile.
        public static double Damage(double baseDamage, bool fragile, double fragileMult)
            => baseDamage * (fragile ? fragileMult : 1.0);
    }
}
