// Stand-in for BDArmory's ExplosionFx: a pooled blast whose front spreads at the speed of sound, damaging parts less the farther they are.
using System.Collections.Generic;
using BDArmory.Extensions;
using BDArmory.Utils;
using UnityEngine;

namespace BDArmory.FX
{
    public partial class ExplosionFx : MonoBehaviour
    {
        /// <summary>The pools of live and spent explosions, one per model path.</summary>
        public static Dictionary<string, ObjectPool> explosionFXPools = new Dictionary<string, ObjectPool>();

        public float StartTime { get; set; }
        public float TimeIndex => Time.time - StartTime;
        public Vector3 Position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }
        /// <summary>The part a projectile struck to make this explosion; null for warheads.</summary>
        public Part projectileHitPart { get; set; }

        private const float SoundSpeed = 343f;
        private float range, lifeTime;
        // parts still to be reached by the blast front: (part, distance, damage)
        private readonly List<(Part part, float distance, float damage)> events = new List<(Part, float, float)>();

        /// <summary>A blast of tntMassEquivalent kilogrammes of TNT. Its reach is 15 m times the cube root of the mass;
        /// a part at distance d takes 400 m^(2/3) (1 - d/reach)^2, when the front reaches it.</summary>
        public static void CreateExplosion(Vector3 position, float tntMassEquivalent, string explModelPath, string soundPath,
            ExplosionSourceType explosionSourceType, Part explosivePart = null, string sourceVesselName = null,
            string sourceWeaponName = null, Part Hitpart = null)
        {
            if (!explosionFXPools.TryGetValue(explModelPath, out ObjectPool pool) || pool == null)
            {
                var template = new GameObject("Explosion " + explModelPath);
                template.AddComponent<ExplosionFx>();
                explosionFXPools[explModelPath] = pool = ObjectPool.CreateObjectPool(template, explModelPath);
            }
            GameObject go = pool.GetPooledObject();
            var fx = go.GetComponent<ExplosionFx>();
            fx.Position = position;
            fx.StartTime = Time.time;
            fx.projectileHitPart = Hitpart;
            fx.enabled = true;
            fx.Plan(position, Mathf.Max(0f, tntMassEquivalent), explosivePart);
            go.SetActive(true);
            Debug.Log($"[BDArmory.ExplosionFx]: {tntMassEquivalent:0.##} kg TNT ({explosionSourceType}) from {sourceWeaponName ?? "?"} of {sourceVesselName ?? "?"}, " +
                      $"{fx.events.Count} part(s) within {fx.range:0} m.");
        }

        private void Plan(Vector3 at, float tnt, Part explosivePart)
        {
            events.Clear();
            range = 15f * Mathf.Pow(tnt, 1f / 3f);
            lifeTime = Mathf.Max(2f, range / SoundSpeed + 0.5f);
            float peak = 400f * Mathf.Pow(tnt, 2f / 3f);
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
                foreach (Part p in v.parts)
                {
                    if (p == null || p == explosivePart) continue;
                    float d = Vector3.Distance(p.transform.position, at);
                    if (d >= range) continue;
                    float f = 1f - d / range;
                    events.Add((p, d, peak * f * f));
                }
        }

        private void FixedUpdate()
        {
            float front = TimeIndex * SoundSpeed;
            for (int i = events.Count - 1; i >= 0; i--)
            {
                if (events[i].distance > front) continue;
                if (events[i].part != null) events[i].part.AddDamage(events[i].damage);
                events.RemoveAt(i);
            }
            if (TimeIndex > lifeTime) gameObject.SetActive(false);
        }
    }
}
