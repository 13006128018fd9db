// Stand-in for Unity's Bounds: an axis-aligned box.
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public partial struct Bounds
    {
        Vector3 boxCenter;
        Vector3 boxExtents;

        public Bounds(Vector3 center, Vector3 size)
        {
            boxCenter = center;
            boxExtents = size * 0.5f;
        }

        public Vector3 center
        {
            get { return boxCenter; }
            set { boxCenter = value; }
        }

        public Vector3 extents
        {
            get { return boxExtents; }
            set { boxExtents = value; }
        }

        public Vector3 size
        {
            get { return boxExtents * 2f; }
            set { boxExtents = value * 0.5f; }
        }

        public Vector3 min
        {
            get { return boxCenter - boxExtents; }
            set { SetMinMax(value, max); }
        }

        public Vector3 max
        {
            get { return boxCenter + boxExtents; }
            set { SetMinMax(min, value); }
        }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            boxExtents = (max - min) * 0.5f;
            boxCenter = min + boxExtents;
        }

        public void Encapsulate(Vector3 point) { SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point)); }

        public void Encapsulate(Bounds b)
        {
            Encapsulate(b.center - b.extents);
            Encapsulate(b.center + b.extents);
        }

        public void Expand(float amount) { boxExtents += Vector3.one * (amount * 0.5f); }

        public void Expand(Vector3 amount) { boxExtents += amount * 0.5f; }

        public Vector3 ClosestPoint(Vector3 p) { return Vector3.Max(min, Vector3.Min(max, p)); }

        /// <summary>Slab test; distance is negative when the origin is inside.</summary>
        public bool IntersectRay(Ray ray, out float distance)
        {
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            Vector3 lo = min, hi = max, o = ray.origin, d = ray.direction;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i])
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                }
                tMin = Math.Max(tMin, t1);
                tMax = Math.Min(tMax, t2);
            }
            if (tMax < tMin || tMax < 0f)
            {
                distance = 0f;
                return false;
            }
            distance = tMin >= 0f ? tMin : -tMax;
            return true;
        }

        public override bool Equals(object other) { return other is Bounds b && boxCenter.Equals(b.boxCenter) && boxExtents.Equals(b.boxExtents); }
        public override int GetHashCode() { return boxCenter.GetHashCode() ^ (boxExtents.GetHashCode() << 2); }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Center: {0}, Extents: {1}", boxCenter, boxExtents);
        }
    }
}
