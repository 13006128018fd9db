using System;

namespace FarFutureWeaponry.Core
{
    // Pure formula for the fracture-gun reel (no Unity): nearest-burst pieces
    // and the two-phase spread curve.
    public static class Shatter
    {
        public const double BurstTime = 0.35;   // seconds to reach full spread
        public const double ReturnTime = 0.6;   // seconds to fly back in

        // Piece->burst assignment: burst points are piece centroids picked at
        // random (seeded), and every piece goes to its nearest burst point.
        public static int[] Assign(float[] centroids, int count, int seed)
        {
            // Centroids are packed x,y,z per piece. Trailing floats that do not make a full triple
            // are ignored.
            int n = centroids.Length / 3;
            var result = new int[n];
            if (n == 0 || count <= 1) return result; // all on the first burst
            var rng = new Random(seed);
            var burstX = new float[count];
            var burstY = new float[count];
            var burstZ = new float[count];
            for (int c = 0; c < count; c++)
            {
                // The same piece can be drawn twice, so some burst points may end up with no
                // pieces. Ties go to the lowest burst index.
                int p = rng.Next(n);
                burstX[c] = centroids[p * 3];
                burstY[c] = centroids[p * 3 + 1];
                burstZ[c] = centroids[p * 3 + 2];
            }
            for (int p = 0; p < n; p++)
            {
                float x = centroids[p * 3], y = centroids[p * 3 + 1], z = centroids[p * 3 + 2];
                int best = 0;
                // Squared distance is enough to rank, so no square root is taken.
                float bestD = float.MaxValue;
                for (int c = 0; c < count; c++)
                {
                    float dx = x - burstX[c], dy = y - burstY[c], dz = z - burstZ[c];
                    float d = dx * dx + dy * dy + dz * dz;
                    if (d < bestD) { bestD = d; best = c; }
                }
                result[p] = best;
            }
            return result;
        }

        // Spread factor 0..1 at `t` seconds after the gun fires: a fast ease-out
        // burst until `collapseAt`, then an ease-in return.
        public static double Spread(double t, double collapseAt)
        {
            if (t <= 0.0) return 0.0;
            if (t < collapseAt)
            {
                // The burst reaches full spread at BurstTime, e.g. t = 0.175 gives u = 0.5 and a
                // spread of 0.875.
                double u = Math.Min(1.0, t / BurstTime);
                return 1.0 - (1.0 - u) * (1.0 - u) * (1.0 - u);
            }
            double r = Math.Min(1.0, (t - collapseAt) / ReturnTime);
            // This reaches 0 exactly at collapseAt + ReturnTime, which matches Reassembled.
            return 1.0 - r * r * r;  // ease-in -> 0 (restored)
        }

        // True once the pieces are back in place and the whole mesh should shown again.
        public static bool Reassembled(double t, double collapseAt)
            => t >= collapseAt + ReturnTime;
    }
}
