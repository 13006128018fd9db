/*
 * Keeps spherical slow-time zones, one per owner, placed in the Visuals frame, and answers the
 * slowest speed at a point. The first zone added installs Harmony prefixes into BDArmory by
 * reflection, and only once. Bullet collision steps and rocket FixedUpdate are skipped where the
 * speed is below StopBelow, and HitpointTracker damage calls are gated by TimeStop and
 * KrakenGlitch. Rockets frozen this way keep their velocity in frozenRockets until they leave,
 * which is why Clear empties that store along with the zones. A reflection lookup that fails
 * leaves its member null, and the step that needs it is skipped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// Tachyon fields: zones in which time runs slower. BDArmory's bullets and rockets are patched
    /// with prefixes that skip their movement while they sit in a field that has nearly stopped,
    /// and damage to stopped vessels is blocked.
    /// </summary>
    internal static class Chrono
    {
        /// <summary>
        /// R2 is the squared radius, compared directly with sqrMagnitude.
        /// </summary>
        private class Zone
        {
            public object Owner;
            public Vector3d Where;
            public double R2;
            public float Speed;
        }

        private static readonly List<Zone> zones = new List<Zone>();
        private static bool patched;
        /// <summary>
        /// Null wherever BDArmory lacks the member.
        /// </summary>
        private static FieldInfo bulletStart, bulletTtl, rocketStart, rocketRb;
        private static PropertyInfo bulletPos, kbActive, kbOffset;
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Finds this class's private static prefix methods.
        /// </summary>
        private const BindingFlags S = BindingFlags.Static | BindingFlags.NonPublic;
        private static bool damagePatched;
        /// <summary>
        /// Velocity each frozen rocket had, to give back when it leaves the field.
        /// </summary>
        private static readonly Dictionary<Component, Vector3> frozenRockets = new Dictionary<Component, Vector3>();
        /// <summary>
        /// A speed under 0.05 counts as stopped.
        /// </summary>
        private const float StopBelow = 0.05f;

        /// <summary>True while any field is up.</summary>
        public static bool Active
        {
            get { return zones.Count > 0; }
        }

        /// <summary>Creates or updates one owner's field.</summary>
        public static void Set(object owner, Vector3d where, double radius, float speed)
        {
            // An owner's existing zone is updated in place. A radius of 100 stores R2 = 10000.
            foreach (Zone z in zones)
                if (z.Owner == owner)
                {
                    z.Where = where;
                    z.R2 = radius * radius;
                    z.Speed = speed;
                    return;
                }
            zones.Add(new Zone { Owner = owner, Where = where, R2 = radius * radius, Speed = speed });
            InstallPatches();
        }

        public static void Remove(object owner)
        {
            // frozenRockets is left alone: each rocket resumes on its next FixedUpdate outside
            // every field.
            zones.RemoveAll(z => z.Owner == owner);
        }

        public static void Clear()
        {
            zones.Clear();
            frozenRockets.Clear();
        }

        /// <summary>The slowest rate, in [0..1], a world point's fields hand down.</summary>
        public static float SpeedAt(Vector3 world, object except = null)
        {
            // Keeps the lowest speed among the zones containing the point, and except skips one
            // owner's zone. Inside zones of 0.3 and 0.1 the result is 0.1, and outside all of them
            // it is 1.
            if (zones.Count == 0)
                return 1f;
            Vector3d f = Visuals.ToFrame(world);
            float speed = 1f;
            foreach (Zone z in zones)
                if (z.Owner != except && z.Speed < speed && (f - z.Where).sqrMagnitude <= z.R2)
                    speed = z.Speed;
            return speed;
        }

        /// <summary>True if a world point is inside a field whose speed is below 5%.</summary>
        public static bool StoppedAt(Vector3 world)
        {
            return zones.Count > 0 && SpeedAt(world) < StopBelow;
        }

        private static void InstallPatches()
        {
            // The flag is set before the search, so a failed install isn't tried again.
            if (patched)
                return;
            patched = true;
            Assembly bda = null;
            foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                if (a.name == "BDArmory")
                {
                    bda = a.assembly;
                    break;
                }
            if (bda == null)
                return;
            // Damage patches go in even if the bullet and rocket types are missing.
            InstallDamagePatches(bda.GetType("BDArmory.Damage.HitpointTracker"));
            Type pb = bda.GetType("BDArmory.Bullets.PooledBullet");
            Type pr = bda.GetType("BDArmory.Bullets.PooledRocket");
            Type bk = bda.GetType("BDArmory.Utils.BDKrakensbane");
            kbActive = bk?.GetProperty("IsActive", BindingFlags.Static | BindingFlags.Public);
            kbOffset = bk?.GetProperty("FloatingOriginOffsetNonKrakensbane", BindingFlags.Static | BindingFlags.Public);
            int installed = 0;
            if (pb != null)
            {
                bulletPos = pb.GetProperty("currentPosition", Any);
                bulletStart = pb.GetField("startPosition", Any);
                bulletTtl = pb.GetField("timeToLiveUntil", Any);
                // PreCollisions gets the prefix that also extends lifetime, and the other two only
                // skip. Three bullet prefixes plus one rocket prefix make the 4 checked below.
                foreach (string m in new[] { "PreCollisions", "DoCollisions", "PostCollisions" })
                    if (HarmonyBridge.Prefix(pb.GetMethod(m, Any, null, Type.EmptyTypes, null),
                        typeof(Chrono).GetMethod(m == "PreCollisions" ? "BulletPrePrefix" : "BulletPrefix", S)))
                        installed++;
            }
            if (pr != null)
            {
                rocketStart = pr.GetField("startTime", Any);
                rocketRb = pr.GetField("rb", Any);
                if (HarmonyBridge.Prefix(pr.GetMethod("FixedUpdate", Any, null, Type.EmptyTypes, null),
                    typeof(Chrono).GetMethod("RocketPrefix", S)))
                    installed++;
            }
            if (installed < 4)
                Log.Warn($"Tachyon fields: only {installed} of BDArmory's 4 bullet and rocket updates could be " +
                         "patched: some projectiles fly on through stopped time.");
        }

        /// <summary>A travelling bullet's position in world coordinates.</summary>
        private static Vector3 BulletAt(Component b)
        {
            // Prefers the reflected currentPosition and falls back to the transform.
            if (bulletPos != null && bulletPos.GetValue(b) is Vector3)
                return (Vector3)bulletPos.GetValue(b);
            return b.transform.position;
        }

        /// <summary>
        /// Before BDArmory's first collision step: a bullet in stopped time has its lifetime extended
        /// and, while the Krakensbane is active, is shifted back by the floating-origin offset; its
        /// update is skipped.
        /// </summary>
        private static bool BulletPrePrefix(Component __instance)
        {
            // Returning true lets BDArmory's method run, and returning false skips it.
            if (zones.Count == 0 || __instance == null)
                return true;
            Vector3 pos = BulletAt(__instance);
            if (SpeedAt(pos) >= StopBelow)
                return true;
            try
            {
                // Each skipped tick pushes the expiry back one fixed step, so the bullet doesn't
                // time out while frozen.
                if (bulletTtl != null)
                    bulletTtl.SetValue(__instance, (float)bulletTtl.GetValue(__instance) + Time.fixedDeltaTime);
                if (kbActive != null && kbOffset != null && (bool)kbActive.GetValue(null) &&
                    kbOffset.GetValue(null) is Vector3d)
                {
                    var o = (Vector3)(Vector3d)kbOffset.GetValue(null);
                    if (bulletPos != null)
                        bulletPos.SetValue(__instance, pos - o);
                    else
                        __instance.transform.position = pos - o;
                    // The start position moves by the same offset, so its distance to the current
                    // position stays the same.
                    if (bulletStart?.GetValue(__instance) is Vector3)
                        bulletStart.SetValue(__instance, (Vector3)bulletStart.GetValue(__instance) - o);
                }
            }
            catch
            {
            }
            // The update is skipped even if a reflection call above threw.
            return false;
        }

        /// <summary>The later collision steps are skipped too while the bullet is stopped.</summary>
        private static bool BulletPrefix(Component __instance)
        {
            return zones.Count == 0 || __instance == null || SpeedAt(BulletAt(__instance)) >= StopBelow;
        }

        /// <summary>
        /// A stopped rocket is made kinematic with its velocity stored, and its start time moves on;
        /// once out of the field it gets its velocity back.
        /// </summary>
        private static bool RocketPrefix(Component __instance)
        {
            // Still runs with no zones while rockets are frozen, so they get their velocity back
            // after the last field goes.
            if (__instance == null || (zones.Count == 0 && frozenRockets.Count == 0))
                return true;
            var rb = rocketRb?.GetValue(__instance) as Rigidbody;
            if (zones.Count > 0 && SpeedAt(__instance.transform.position) < StopBelow)
            {
                // Velocity is stored only on the first stopped tick, and a rigidbody already
                // kinematic is left as it is.
                if (!frozenRockets.ContainsKey(__instance) && rb != null && !rb.isKinematic)
                {
                    frozenRockets[__instance] = rb.velocity;
                    rb.velocity = Vector3.zero;
                    rb.isKinematic = true;
                }
                try
                {
                    // startTime moves on by one fixed step per frozen tick.
                    if (rocketStart != null)
                        rocketStart.SetValue(__instance, (float)rocketStart.GetValue(__instance) + Time.fixedDeltaTime);
                }
                catch
                {
                }
                return false;
            }
            Vector3 velocity;
            // Outside every stopped field a frozen rocket becomes dynamic again with its stored
            // velocity.
            if (frozenRockets.TryGetValue(__instance, out velocity))
            {
                frozenRockets.Remove(__instance);
                if (rb != null)
                {
                    rb.isKinematic = false;
                    rb.velocity = velocity;
                }
            }
            return true;
        }

        /// <summary>
        /// Guarded by damagePatched, so repeated calls install nothing more.
        /// </summary>
        internal static void InstallDamagePatches(Type hitpoints)
        {
            if (damagePatched || hitpoints == null)
                return;
            damagePatched = true;
            HarmonyBridge.Prefix(hitpoints.GetMethod("AddDamage", new[] { typeof(float), typeof(bool) }),
                typeof(Chrono).GetMethod("DamagePrefix", S));
            HarmonyBridge.Prefix(hitpoints.GetMethod("ReduceArmor", new[] { typeof(float) }),
                typeof(Chrono).GetMethod("DamagePrefix", S));
            HarmonyBridge.Prefix(hitpoints.GetMethod("AddDamageToKerbal", new[] { typeof(KerbalEVA), typeof(float) }),
                typeof(Chrono).GetMethod("KerbalDamagePrefix", S));
        }

        /// <summary>Blocks damage and armour loss on a stopped vessel or an invincible part.</summary>
        private static bool DamagePrefix(Component __instance)
        {
            var part = (__instance as PartModule)?.part;
            // Returns false, skipping the damage, when the vessel is stopped or the part is
            // invincible.
            return !TimeStop.Stopped(part?.vessel) && !KrakenGlitch.Invincible(part);
        }

        private static bool KerbalDamagePrefix(KerbalEVA kerbal)
        {
            // A null kerbal lets the damage through.
            return kerbal == null || !TimeStop.Stopped(kerbal.vessel);
        }
    }
}
