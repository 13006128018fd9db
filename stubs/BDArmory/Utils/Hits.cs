// The stand-in's own helper, no BDArmory counterpart: what a shot, a beam or a missile strikes along a ray.
using UnityEngine;

namespace BDArmory.Utils
{
    internal static class Hits
    {
        /// <summary>Parts (layer 0), the ground and buildings (15) and kerbals on EVA (17).</summary>
        internal const int Mask = (1 << 0) | (1 << 15) | (1 << 17);

        /// <summary>The nearest hit along the ray that isn't on the vessels to ignore.</summary>
        internal static bool First(Vector3 from, Vector3 direction, float distance, Vessel ignore, out RaycastHit hit, Vessel ignoreToo = null)
        {
            hit = default(RaycastHit);
            if (distance <= 0f || direction == Vector3.zero) return false;
            bool found = false;
            foreach (RaycastHit h in Physics.RaycastAll(from, direction, distance, Mask))
            {
                if (h.collider == null || (found && h.distance >= hit.distance)) continue;
                Part p = h.collider.GetComponentInParent<Part>();
                if (p != null && p.vessel != null && (p.vessel == ignore || p.vessel == ignoreToo)) continue;
                hit = h;
                found = true;
            }
            return found;
        }

        /// <summary>The first hit over one physics step of something moving at that velocity. Each craft moves through the
        /// same step, so each is cast against along the path relative to it, and the ground along the path as it lies;
        /// the hit's point is where the mover is when it strikes.</summary>
        internal static bool Path(Vector3 from, Vector3 velocity, Vessel ignore, out RaycastHit hit, Vessel ignoreToo = null)
        {
            hit = default(RaycastHit);
            float dt = Time.fixedDeltaTime, first = float.MaxValue;
            foreach (Vessel v in new System.Collections.Generic.List<Vessel>(FlightGlobals.Vessels) { null })
            {
                if (v != null && (v == ignore || v == ignoreToo)) continue;
                Vector3 step = (velocity - (v != null ? v.rb_velocity : Vector3.zero)) * dt;
                foreach (RaycastHit h in Physics.RaycastAll(from, step, step.magnitude, Mask))
                {
                    Part p = PartOf(h);
                    float share = h.distance / step.magnitude;
                    if ((p != null ? p.vessel : null) != v || share >= first) continue;
                    first = share;
                    hit = h;
                    hit.point = from + velocity * (share * dt);
                }
            }
            return first <= 1f;
        }

        /// <summary>The part a hit struck, or null for the ground.</summary>
        internal static Part PartOf(RaycastHit hit)
        {
            return hit.collider != null ? hit.collider.GetComponentInParent<Part>() : null;
        }
    }
}
