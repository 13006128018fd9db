using System;

namespace FarFutureWeaponry.Core
{
    // Where a tamed flesh-ball is released: on an ocean body the water, on an
    // icy body a pole, elsewhere the ground.
    public enum FleshGoal { Ocean, Pole, Ground }

    /// <summary>
    /// Picks release goals and searches the sphere for water; all angles in and out are degrees
    /// except where noted as radians.
    /// </summary>
    public static class Flesh
    {
        // Bodies without ocean that take a pole goal (matched ignoring case).
        static readonly string[] Icy = { "Duna", "Vall", "Eeloo", "Minmus" };

        public static FleshGoal GoalFor(string body, bool hasOcean)
        {
            // Ocean is checked first, so an ocean body listed in Icy still gets the ocean goal. A
            // null or unlisted body falls through to ground.
            if (hasOcean) return FleshGoal.Ocean;
            foreach (var b in Icy)
                if (string.Equals(b, body, StringComparison.OrdinalIgnoreCase)) return FleshGoal.Pole;
            return FleshGoal.Ground;
        }

        // Spherical destination: (lat1,lon1) bearing `bearingDeg` over angular
        // `angle` (radians). Pure -- no Unity.
        public static void Destination(double latDeg, double lonDeg,
            double bearingDeg, double angle, out double lat2Deg, out double lon2Deg)
        {
            const double D = Math.PI / 180.0;
            double lat1 = latDeg * D, lon1 = lonDeg * D, brg = bearingDeg * D;
            double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(angle)
                + Math.Cos(lat1) * Math.Sin(angle) * Math.Cos(brg));
            double lon2 = lon1 + Math.Atan2(
                Math.Sin(brg) * Math.Sin(angle) * Math.Cos(lat1),
                Math.Cos(angle) - Math.Sin(lat1) * Math.Sin(lat2));
            lat2Deg = lat2 / D;
            // Wraps longitude into [-180, 180) for inputs in range, e.g. 190 becomes (730 % 360) -
            // 180 = -170.
            lon2Deg = (lon2 / D + 540.0) % 360.0 - 180.0;
        }

        // Angular distance in radians (haversine).
        public static double Angle(double lat1Deg, double lon1Deg, double lat2Deg, double lon2Deg)
        {
            const double D = Math.PI / 180.0;
            double dlat = (lat2Deg - lat1Deg) * D, dlon = (lon2Deg - lon1Deg) * D;
            double h = Math.Sin(dlat / 2) * Math.Sin(dlat / 2)
                + Math.Cos(lat1Deg * D) * Math.Cos(lat2Deg * D)
                * Math.Sin(dlon / 2) * Math.Sin(dlon / 2);
            // The Max guard keeps rounding that pushes h just above 1 from giving Sqrt a negative
            // and returning NaN.
            return 2 * Math.Atan2(Math.Sqrt(h), Math.Sqrt(Math.Max(0, 1 - h)));
        }

        // Nearest water from a dry point, expanding rings of `bearings` headings
        // out to `maxMetres`. `isWater(lat, lon)`.
        public static bool NearestWater(double lat, double lon, double radius,
            Func<double, double, bool> isWater, out double wLat, out double wLon,
            double firstMetres = 2000.0, double maxMetres = 2.5e6, int bearings = 32)
        {
            // On failure the outputs are left at the start point.
            wLat = lat; wLon = lon;
            if (isWater(lat, lon)) return true;
            // Rings grow by 1.5x: 2000, 3000, 4500 m and so on, which is 18 rings up to 2.5e6 m
            // with the defaults.
            for (double r = firstMetres; r <= maxMetres; r *= 1.5)
            {
                double best = double.MaxValue;
                bool found = false;
                for (int b = 0; b < bearings; b++)
                {
                    double la, lo;
                    // r / radius turns metres into the angle Destination expects, so radius must
                    // be the body radius in metres and not zero.
                    Destination(lat, lon, b * 360.0 / bearings, r / radius, out la, out lo);
                    if (isWater(la, lo))
                    {
                        double d = Angle(lat, lon, la, lo);
                        if (d < best) { best = d; wLat = la; wLon = lo; found = true; }
                    }
                }
                // The first ring with any water wins, so a farther ring is never checked once a
                // nearer one hits.
                if (found) return true;
            }
            return false;
        }
    }
}
