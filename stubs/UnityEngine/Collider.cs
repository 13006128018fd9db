// Stand-in for Unity's Collider and its kinds (BoxCollider, SphereCollider): shapes that physics queries hit.
using System;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        /// <summary>The world axis-aligned box around the shape.</summary>
        public Bounds bounds { get { return WorldBounds(); } }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            return RaycastWorld(ray.origin, ray.direction, maxDistance, out hitInfo);
        }

        /// <summary>
        /// The bounds property here ignores enabled and whether the object is active; Unity returns
        /// an empty box for a disabled collider.
        /// </summary>
        internal virtual Bounds WorldBounds() { return new Bounds(transform.position, Vector3.zero); }

        internal virtual Vector3 ClosestPointWorld(Vector3 p) { return WorldBounds().ClosestPoint(p); }

        /// <summary>A ray (unit direction) against the shape; no hit when the origin is inside.</summary>
        internal virtual bool RaycastWorld(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            return false;
        }

        /// <summary>A ray against a local box, done in the collider's local space (handles rotation and scale).</summary>
        internal bool RaycastLocalBox(Bounds box, Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Transform t = transform;
            Vector3 lo = t.InverseTransformPoint(origin);
            Vector3 ld = t.InverseTransformPoint(origin + dir) - lo;
            // The parameter along the ray is the same in both spaces, and dir is a unit vector in world space.
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = 0;
            float axisSign = 0f;
            Vector3 bmin = box.min, bmax = box.max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-12f)
                {
                    if (lo[i] < bmin[i] || lo[i] > bmax[i]) return false;
                    continue;
                }
                float t1 = (bmin[i] - lo[i]) / ld[i], t2 = (bmax[i] - lo[i]) / ld[i];
                float sign = -1f;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                    sign = 1f;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    axis = i;
                    axisSign = sign;
                }
                tMax = Math.Min(tMax, t2);
            }
            if (tMax < tMin || tMin < 0f || tMin > maxDistance) return false;
            Vector3 localNormal = Vector3.zero;
            localNormal[axis] = axisSign;
            hit.distance = tMin;
            hit.point = origin + dir * tMin;
            hit.normal = NormalToWorld(localNormal);
            hit.collider = this;
            return true;
        }

        /// <summary>A local surface normal in world space (inverse-transpose of the scale).</summary>
        internal Vector3 NormalToWorld(Vector3 localNormal)
        {
            Vector3 s = transform.lossyScale;
            Vector3 n = new Vector3(localNormal.x / NonZero(s.x), localNormal.y / NonZero(s.y), localNormal.z / NonZero(s.z));
            return transform.TransformDirection(n).normalized;
        }

        static float NonZero(float f) { return Math.Abs(f) < 1e-6f ? 1e-6f : f; }

        internal Vector3 ClosestPointOnLocalBox(Bounds box, Vector3 p)
        {
            return transform.TransformPoint(box.ClosestPoint(transform.InverseTransformPoint(p)));
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// The box is always centered on the transform's origin here; Unity's BoxCollider has a
        /// center offset that moves it.
        /// </summary>
        Bounds Local { get { return new Bounds(Vector3.zero, size); } }

        internal override Bounds WorldBounds() { return transform.TransformBounds(Local); }

        internal override Vector3 ClosestPointWorld(Vector3 p) { return ClosestPointOnLocalBox(Local, p); }

        internal override bool RaycastWorld(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            return RaycastLocalBox(Local, origin, dir, maxDistance, out hit);
        }
    }

    public partial class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        /// <summary>
        /// The sphere always sits at the transform's position here, while Unity's SphereCollider
        /// adds its center offset in local space.
        /// </summary>
        Vector3 WorldCenter { get { return transform.position; } }

        float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        internal override Bounds WorldBounds() { return new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius)); }

        internal override Vector3 ClosestPointWorld(Vector3 p)
        {
            Vector3 c = WorldCenter;
            Vector3 d = p - c;
            float r = WorldRadius;
            if (d.sqrMagnitude <= r * r) return p;
            return c + d.normalized * r;
        }

        /// <summary>Ray against sphere, in double precision (planet-sized spheres).</summary>
        internal override bool RaycastWorld(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Vector3 c = WorldCenter;
            double r = WorldRadius;
            double ox = origin.x - c.x, oy = origin.y - c.y, oz = origin.z - c.z;
            double b = ox * dir.x + oy * dir.y + oz * dir.z;
            double cc = ox * ox + oy * oy + oz * oz - r * r;
            if (cc <= 0.0) return false;
            double disc = b * b - cc;
            if (disc < 0.0) return false;
            double t = -b - Math.Sqrt(disc);
            if (t < 0.0 || t > maxDistance) return false;
            hit.distance = (float)t;
            hit.point = origin + dir * (float)t;
            hit.normal = new Vector3((float)(ox + dir.x * t), (float)(oy + dir.y * t), (float)(oz + dir.z * t)).normalized;
            hit.collider = this;
            return true;
        }
    }
}
