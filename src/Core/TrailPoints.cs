using System.Collections.Generic;

namespace FarFutureWeaponry.Core
{
    // A trail's data half: a polyline of where the source has been, with
    // timestamps for fading. Pure -- no mesh or material work.
    public sealed class TrailPoints
    {
        public struct Point { public double X, Y, Z; public float Time; }

        private readonly List<Point> points = new List<Point>();
        public IReadOnlyList<Point> Points => points;
        public int Count => points.Count;
        public double MinSpacing = 2.0;
        public int MaxPoints = 512;

        // Record a sample. While the sample is within MinSpacing of the point
        // before the last, it replaces the last point in place; beyond that a
        // new point is appended, dropping the oldest past MaxPoints.
        public void Add(double x, double y, double z, float time)
        {
            var p = new Point { X = x, Y = y, Z = z, Time = time };
            int n = points.Count;
            // The last point is a moving head that follows the source until it is MinSpacing past
            // the point before it. The first two samples are always appended.
            if (n >= 2)
            {
                var prev = points[n - 2];
                double dx = x - prev.X, dy = y - prev.Y, dz = z - prev.Z;
                if (dx * dx + dy * dy + dz * dz < MinSpacing * MinSpacing)
                {
                    // Replacing in place also updates the time, so the head never ages while it is
                    // still moving.
                    points[n - 1] = p;
                    return;
                }
            }
            points.Add(p);
            // At most one point is over the cap after a single append, so one removal keeps the
            // count at MaxPoints.
            if (points.Count > MaxPoints) points.RemoveAt(0);
        }

        // `lost(point)` returns the seconds that point sat frozen since the
        // last tick; positive values are added to its time, so held time does
        // not count toward its age.
        public void Hold(System.Func<Point, float> lost)
        {
            for (int i = 0; i < points.Count; i++)
            {
                // Point is a struct, so the list holds copies and the changed copy must be written
                // back.
                var p = points[i];
                float dt = lost(p);
                if (dt <= 0f) continue;
                p.Time += dt;
                points[i] = p;
            }
        }

        // Trim stale points: the oldest points are dropped while the next one
        // has also aged past `fade`; a lone stale point is cleared.
        public void Prune(float now, float fade)
        {
            int drop = 0;
            // The last stale point before a fresh one is kept, so the ribbon still reaches the
            // fade edge.
            while (drop + 1 < points.Count && now - points[drop + 1].Time >= fade)
                drop++;
            if (drop > 0) points.RemoveRange(0, drop);
            // A single point has no fresh neighbour to test, so it is checked on its own.
            if (points.Count == 1 && now - points[0].Time >= fade) points.Clear();
        }

        // True when the whole trail has faded.
        public bool Faded(float now, float fade)
            => points.Count == 0 || now - points[points.Count - 1].Time >= fade;

        public void Clear() => points.Clear();
    }
}
