// Stand-in for Unity's Physics queries (Raycast, RaycastAll, OverlapSphere) over the live colliders, on layer masks.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public static partial class Physics
    {
        /// <summary>Transforms and colliders are always in step here, so there is nothing to sync.</summary>
        public static void SyncTransforms()
        {
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(origin, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static bool Raycast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Nearest(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction, out RaycastHit _);
        }

        /// <summary>Every collider the ray strikes (one hit each), nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            // Unity leaves the order of RaycastAll results undefined, while this stub sorts them
            // by distance.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        /// <summary>Colliders touching or inside the sphere.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, QueryTriggerInteraction.UseGlobal))
            {
                if ((c.ClosestPointWorld(position) - position).sqrMagnitude <= radius * radius) found.Add(c);
            }
            return found.ToArray();
        }

        static bool Nearest(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            bool any = false;
            foreach (RaycastHit h in Cast(origin, direction, maxDistance, layerMask, q))
            {
                if (!any || h.distance < hitInfo.distance)
                {
                    hitInfo = h;
                    any = true;
                }
            }
            return any;
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            Ray ray = new Ray(origin, dir);
            foreach (Collider c in Candidates(layerMask, q))
            {
                Bounds b = c.WorldBounds();
                b.Expand(1e-3f);
                if (!b.IntersectRay(ray, out float near) || near > maxDistance) continue;
                if (c.RaycastWorld(origin, dir, maxDistance, out RaycastHit hit)) hits.Add(hit);
            }
            return hits;
        }

        /// <summary>Enabled colliders on active objects in the mask; triggers unless told to ignore them (Unity's default).</summary>
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Engine.Live<Collider>())
            {
                // UseGlobal is treated the same as Collide here, whereas Unity follows the global
                // Physics.queriesHitTriggers setting for it.
                if (!c.enabled || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (!c.gameObject.activeInHierarchy) continue;
                yield return c;
            }
        }
    }
}
