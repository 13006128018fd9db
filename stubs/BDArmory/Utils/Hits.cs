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

        /// <summary>The part a hit struck, or null for the ground.</summary>
        internal static Part PartOf(RaycastHit hit)
        {
            return hit.collider != null ? hit.collider.GetComponentInParent<Part>() : null;
        }
    }
}
