using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>BDArmory, reached by reflection (no hard dependency): its assembly is found among the loaded
    /// assemblies, and the types and members the mod reads or drives are resolved once and cached.
    /// Absent (BDArmory, or any one member of it): the answers are null, false or 0, and nothing is done.</summary>
    internal static class Bda
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static bool initialised;
        private static Assembly asm;
        private static readonly List<string> unresolved = new List<string>();
        private static readonly HashSet<string> warned = new HashSet<string>();

        // missiles, warheads, the weapon manager, cloaks
        private static Type missileType, warheadType, managerType, cloakInfoType;
        private static PropertyInfo hasFired, sourceVessel, targetPosition, targetVelocity, targetAcquired, hasExploded, fuseFailed;
        private static PropertyInfo infoVessel, cloakEnabled;
        private static FieldInfo warheadArmed, warheadDetonated, warheadFuseFailed, guardTarget;
        private static MethodInfo detonate;
        // guns and lasers
        private static Type weaponType;
        private static FieldInfo timeFired, isCharging, chargeTime, heat, maxHeat, ammoName, ammoPerShot, impulse, laserRenderers;
        // the targeting camera
        private static Type cameraType;
        private static FieldInfo cameraEnabled, lockedVessel, slewing;
        private static MethodInfo pointTo, stopPointTo;
        // explosions and damage
        private static Type explosionType;
        private static FieldInfo explosionPools, poolObjects;
        private static PropertyInfo explosionStart, explosionPosition, explosionHitPart;
        private static MethodInfo createExplosion;
        private static object[] blastArgs;
        private static int[] blastSlots;
        private static Action<Part, float> addDamage;
        // bullets
        private static FieldInfo bulletManager, activeBullets, bulletInfo, bulletAlive, bulletStart, bulletVelocity;
        private static PropertyInfo infoName;

        public static void Init()
        {
            // Set before the lookup, so a missing BDArmory is looked for only once.
            if (initialised) return;
            initialised = true;
            foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                if (a.name == "BDArmory") { asm = a.assembly; break; }
            // Startup reports a missing BDArmory; every answer here then stays null, false or 0.
            if (asm == null) return;
            try
            {
                missileType = T("BDArmory.Weapons.Missiles.MissileBase");
                hasFired = P(missileType, "HasFired");
                sourceVessel = P(missileType, "SourceVessel");
                targetPosition = P(missileType, "TargetPosition");
                targetVelocity = P(missileType, "TargetVelocity");
                targetAcquired = P(missileType, "TargetAcquired");
                hasExploded = P(missileType, "HasExploded");
                fuseFailed = P(missileType, "FuseFailed");
                detonate = M(missileType, "Detonate");
                warheadType = T("BDArmory.Weapons.BDWarheadBase");
                warheadArmed = F(warheadType, "Armed");
                warheadDetonated = F(warheadType, "hasDetonated");
                warheadFuseFailed = F(warheadType, "fuseFailed");
                managerType = T("BDArmory.Control.MissileFire");
                guardTarget = F(managerType, "guardTarget");
                infoVessel = P(T("BDArmory.Targeting.TargetInfo"), "Vessel");
                cloakInfoType = T("BDArmory.CounterMeasure.VesselCloakInfo");
                cloakEnabled = P(cloakInfoType, "cloakEnabled");

                weaponType = T("BDArmory.Weapons.ModuleWeapon");
                timeFired = F(weaponType, "timeFired");
                isCharging = F(weaponType, "isCharging");
                chargeTime = F(weaponType, "ChargeTime");
                heat = F(weaponType, "heat");
                maxHeat = F(weaponType, "maxHeat");
                ammoName = F(weaponType, "ammoName");
                ammoPerShot = F(weaponType, "requestResourceAmount");
                impulse = F(weaponType, "Impulse");
                laserRenderers = F(weaponType, "laserRenderers");

                cameraType = T("BDArmory.Targeting.ModuleTargetingCamera");
                cameraEnabled = F(cameraType, "cameraEnabled");
                lockedVessel = F(cameraType, "lockedVessel");
                slewing = F(cameraType, "slewingToPosition");
                pointTo = M(cameraType, "PointToPositionRoutine", typeof(Vector3), typeof(Vessel), typeof(bool));
                stopPointTo = M(cameraType, "StopPointToPosRoutine");

                explosionType = T("BDArmory.FX.ExplosionFx");
                explosionPools = F(explosionType, "explosionFXPools");
                explosionStart = P(explosionType, "StartTime");
                explosionPosition = P(explosionType, "Position");
                explosionHitPart = P(explosionType, "projectileHitPart");
                poolObjects = F(T("BDArmory.Utils.ObjectPool"), "pool");
                BindCreateExplosion();
                MethodInfo add = M(T("BDArmory.Extensions.PartExtensions"), "AddDamage", typeof(Part), typeof(float));
                if (add != null) addDamage = (Action<Part, float>)Delegate.CreateDelegate(typeof(Action<Part, float>), add);

                Type bullet = T("BDArmory.Bullets.PooledBullet");
                bulletInfo = F(bullet, "bullet");
                bulletAlive = F(bullet, "timeAlive");
                bulletStart = F(bullet, "startPosition");
                bulletVelocity = F(bullet, "currentVelocity");
                infoName = P(T("BDArmory.Bullets.BulletInfo"), "name");
                Type manager = T("BDArmory.Bullets.PooledBulletManager");
                bulletManager = F(manager, "Instance");
                activeBullets = F(manager, "activeBullets");
            }
            catch (Exception e) { Log.Warn("BDArmory couldn't be bound: " + e.Message); }
            if (unresolved.Count > 0)
                Log.Warn($"BDArmory {asm.GetName().Version} has no {string.Join(", ", unresolved)}: what the mod reads through them stays off.");
            Log.Info($"BDArmory {asm.GetName().Version} bound.");
        }

        // ExplosionFx.CreateExplosion has a long list of optional parameters, and reflection must supply them all: each gets
        // its declared default, or its type's zero (the source type thus stays Other: no missile or bullet damage modifier).
        // The six the mod passes are found by name.
        private static void BindCreateExplosion()
        {
            createExplosion = explosionType?.GetMethod("CreateExplosion", BindingFlags.Public | BindingFlags.Static);
            if (createExplosion == null) { if (explosionType != null) unresolved.Add("ExplosionFx.CreateExplosion"); return; }
            ParameterInfo[] ps = createExplosion.GetParameters();
            blastArgs = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                blastArgs[i] = ps[i].HasDefaultValue && ps[i].DefaultValue != null && !pt.IsEnum ? ps[i].DefaultValue
                    : pt.IsValueType ? Activator.CreateInstance(pt) : null;
            }
            string[] named = { "position", "tntMassEquivalent", "explModelPath", "soundPath", "sourceVesselName", "sourceWeaponName" };
            blastSlots = new int[named.Length];
            for (int k = 0; k < named.Length; k++)
            {
                string name = named[k];
                blastSlots[k] = Array.FindIndex(ps, p => p.Name == name);
                if (blastSlots[k] < 0) { unresolved.Add("ExplosionFx.CreateExplosion(" + name + ")"); createExplosion = null; }
            }
        }

        // Resolution helpers: each name that isn't there is noted once, for the warning at the end of Init.
        private static Type T(string name)
        {
            Type t = asm.GetType(name);
            if (t == null) unresolved.Add(name);
            return t;
        }
        private static FieldInfo F(Type t, string name)
        {
            FieldInfo f = t?.GetField(name, Any);
            if (t != null && f == null) unresolved.Add(t.Name + "." + name);
            return f;
        }
        private static PropertyInfo P(Type t, string name)
        {
            PropertyInfo p = t?.GetProperty(name, Any);
            if (t != null && p == null) unresolved.Add(t.Name + "." + name);
            return p;
        }
        private static MethodInfo M(Type t, string name, params Type[] args)
        {
            MethodInfo m = t?.GetMethod(name, Any, null, args, null);
            if (t != null && m == null) unresolved.Add(t.Name + "." + name + "()");
            return m;
        }

        private static T Get<T>(FieldInfo f, object o) { return f != null && o != null ? (T)f.GetValue(o) : default(T); }
        private static T Get<T>(PropertyInfo p, object o) { return p != null && o != null ? (T)p.GetValue(o, null) : default(T); }

        private static PartModule Module(Part part, Type type)
        {
            if (part == null || type == null) return null;
            foreach (PartModule m in part.Modules)
                if (type.IsInstanceOfType(m)) return m;
            return null;
        }

        /// <summary>A BDArmory type by its full name, or null.</summary>
        public static Type FindType(string fullName)
        {
            Init();
            return asm?.GetType(fullName);
        }

        /// <summary>Forgets which warnings were given, at the end of a flight, so a fault that comes back in the
        /// next one is reported again, once.</summary>
        public static void ClearCaches()
        {
            warned.Clear();
        }

        /// <summary>Logs a warning the first time its key is seen.</summary>
        public static void WarnOnce(string key, string message)
        {
            if (warned.Add(key)) Log.Warn(message);
        }

        // ---------------------------------------------------------------- missiles

        /// <summary>The part's BDArmory missile module (a MissileBase), or null.</summary>
        public static PartModule FindMissile(Part part) { return Module(part, missileType); }
        public static bool MissileFired(PartModule missile) { return Get<bool>(hasFired, missile); }
        public static Vessel MissileSource(PartModule missile) { return Get<Vessel>(sourceVessel, missile); }
        public static Vector3 MissileTargetPosition(PartModule missile) { return Get<Vector3>(targetPosition, missile); }
        public static Vector3 MissileTargetVelocity(PartModule missile) { return Get<Vector3>(targetVelocity, missile); }

        /// <summary>Gives the missile a target to fly at; acquired false tells it the lock is gone.
        /// BDArmory's guidance reads them on its next step.</summary>
        public static void SteerMissile(PartModule missile, Vector3 position, Vector3 velocity, bool acquired)
        {
            if (missile == null) return;
            targetPosition?.SetValue(missile, position, null);
            targetVelocity?.SetValue(missile, velocity, null);
            targetAcquired?.SetValue(missile, acquired, null);
        }

        /// <summary>BDArmory's own detonation, with its checks (fired, not yet exploded, fuse, armed warhead).</summary>
        public static void DetonateMissile(PartModule missile)
        {
            if (missile != null) detonate?.Invoke(missile, null);
        }

        /// <summary>Detonates the missile whatever its state: the checks that would stop it are cleared first and its
        /// warheads armed. A fuse that still fails leaves the part whole.</summary>
        public static void ForceDetonateMissile(PartModule missile)
        {
            if (missile == null || detonate == null) return;
            hasExploded?.SetValue(missile, false, null);
            fuseFailed?.SetValue(missile, false, null);
            if (warheadType != null && warheadArmed != null)
                foreach (PartModule m in missile.part.Modules)
                    if (warheadType.IsInstanceOfType(m)) warheadArmed.SetValue(m, true);
            detonate.Invoke(missile, null);
        }

        /// <summary>True once a warhead on the part has gone off (not a failed fuse), or its missile has exploded.</summary>
        public static bool Detonated(Part part)
        {
            if (part == null) return false;
            foreach (PartModule m in part.Modules)
            {
                if (warheadType != null && warheadType.IsInstanceOfType(m)
                    && Get<bool>(warheadDetonated, m) && !Get<bool>(warheadFuseFailed, m)) return true;
                if (missileType != null && missileType.IsInstanceOfType(m) && Get<bool>(hasExploded, m)) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------- targets

        /// <summary>The guard target of the vessel's weapon manager (the first that has one), or null.</summary>
        public static Vessel GuardTarget(Vessel vessel)
        {
            if (vessel == null || guardTarget == null) return null;
            foreach (Part p in vessel.parts)
                foreach (PartModule m in p.Modules)
                    if (managerType.IsInstanceOfType(m) && guardTarget.GetValue(m) is Vessel t && t != null) return t;
            return null;
        }

        /// <summary>The vessel of a BDArmory TargetInfo, or null.</summary>
        public static Vessel InfoVessel(object targetInfo) { return Get<Vessel>(infoVessel, targetInfo); }

        /// <summary>True while a BDArmory cloaking device hides the vessel.</summary>
        public static bool Cloaked(Vessel vessel)
        {
            if (vessel == null || cloakEnabled == null) return false;
            Component info = vessel.gameObject.GetComponent(cloakInfoType);
            return info != null && (bool)cloakEnabled.GetValue(info, null);
        }

        // ---------------------------------------------------------------- guns and lasers

        /// <summary>The part's BDArmory weapon module (a ModuleWeapon), or null.</summary>
        public static PartModule FindWeapon(Part part) { return Module(part, weaponType); }
        /// <summary>Time.time of the weapon's last shot; 0 before the first.</summary>
        public static float TimeFired(PartModule weapon) { return Get<float>(timeFired, weapon); }
        public static bool IsCharging(PartModule weapon) { return Get<bool>(isCharging, weapon); }
        public static float ChargeTime(PartModule weapon) { return Get<float>(chargeTime, weapon); }

        /// <summary>The weapon's heat as a share of its maximum, 0..1.</summary>
        public static float HeatShare(PartModule weapon)
        {
            float max = Get<float>(maxHeat, weapon);
            return max > 0f ? Mathf.Clamp01(Get<float>(heat, weapon) / max) : 0f;
        }

        /// <summary>The resource a shot uses and how much of it; false without a weapon.</summary>
        public static bool AmmoUse(PartModule weapon, out string kind, out float perShot)
        {
            kind = Get<string>(ammoName, weapon);
            perShot = Get<float>(ammoPerShot, weapon);
            return kind != null && ammoPerShot != null;
        }

        /// <summary>The push (positive) or pull (negative) a laser gives the part it strikes.</summary>
        public static float GetImpulse(PartModule weapon) { return Get<float>(impulse, weapon); }
        public static void SetImpulse(PartModule weapon, float value)
        {
            if (weapon != null) impulse?.SetValue(weapon, value);
        }

        /// <summary>True while the weapon's laser is drawn, with the beam's ends in world space.</summary>
        public static bool LaserBeam(PartModule weapon, out Vector3 from, out Vector3 to)
        {
            from = to = Vector3.zero;
            if (weapon == null || laserRenderers == null) return false;
            var lines = laserRenderers.GetValue(weapon) as LineRenderer[];
            if (lines == null) return false;
            foreach (LineRenderer lr in lines)
            {
                if (lr == null || !lr.enabled || lr.positionCount < 2) continue;
                from = lr.GetPosition(0);
                to = lr.GetPosition(1);
                // BDArmory draws a beam that hits in world space, and one that misses local to its fire transform.
                if (!lr.useWorldSpace)
                {
                    from = lr.transform.TransformPoint(from);
                    to = lr.transform.TransformPoint(to);
                }
                return true;
            }
            return false;
        }

        // ---------------------------------------------------------------- the targeting camera

        /// <summary>The part's BDArmory targeting camera module, or null.</summary>
        public static PartModule FindTargetingCamera(Part part) { return Module(part, cameraType); }
        public static bool CameraEnabled(PartModule camera) { return camera != null && Get<bool>(cameraEnabled, camera); }
        public static Vessel CameraLockedVessel(PartModule camera) { return camera != null ? Get<Vessel>(lockedVessel, camera) : null; }
        public static bool CameraSlewing(PartModule camera) { return camera != null && Get<bool>(slewing, camera); }

        /// <summary>True when the camera can be told to follow a vessel and to stop.</summary>
        public static bool CameraCanFollow
        {
            get { return pointTo != null && stopPointTo != null && lockedVessel != null && slewing != null; }
        }

        /// <summary>Slews the camera onto the vessel and keeps it there, as BDArmory's weapon manager does.</summary>
        public static void CameraFollow(PartModule camera, Vessel target)
        {
            if (camera == null || target == null || pointTo == null) return;
            camera.StartCoroutine((IEnumerator)pointTo.Invoke(camera, new object[] { target.CoM, target, true }));
        }

        public static void CameraStopFollowing(PartModule camera)
        {
            if (camera == null || stopPointTo == null) return;
            stopPointTo.Invoke(camera, null);
            lockedVessel?.SetValue(camera, null);
        }

        // ---------------------------------------------------------------- explosions and damage

        /// <summary>A BDArmory blast of tntKg kilogrammes of TNT, drawn with the model at that path (its pool's key).</summary>
        public static void CreateExplosion(Vector3 position, float tntKg, string model, string sound, string sourceVessel, string weapon)
        {
            if (createExplosion == null) return;
            var args = (object[])blastArgs.Clone();
            args[blastSlots[0]] = position;
            args[blastSlots[1]] = tntKg;
            args[blastSlots[2]] = model;
            args[blastSlots[3]] = sound;
            args[blastSlots[4]] = sourceVessel;
            args[blastSlots[5]] = weapon;
            createExplosion.Invoke(null, args);
        }

        /// <summary>Damage as a BDArmory hit deals it, through the part's hitpoint tracker (and any patch on it).</summary>
        public static void AddDamage(Part part, float damage)
        {
            if (part != null) addDamage?.Invoke(part, damage);
        }

        /// <summary>Refills the list with the explosions live now, each with its writable start time.</summary>
        public static void LiveExplosions(List<(Behaviour, PropertyInfo)> into)
        {
            into.Clear();
            if (!ExplosionsReadable || !(explosionPools.GetValue(null) is IDictionary pools)) return;
            foreach (object pool in pools.Values)
            {
                if (!(pool is Component c) || c == null || !(poolObjects.GetValue(c) is IList objects)) continue;
                foreach (object o in objects)
                    if (o is GameObject go && go != null && go.activeInHierarchy && go.GetComponent(explosionType) is Behaviour b)
                        into.Add((b, explosionStart));
            }
        }

        public static bool ExplosionsReadable
        {
            get { return explosionPools != null && poolObjects != null && explosionStart != null && explosionPosition != null; }
        }

        /// <summary>The pooled objects of the explosions drawn with that model, or null before the first of them.</summary>
        public static IList ExplosionPool(string model)
        {
            if (!ExplosionsReadable || model == null || !(explosionPools.GetValue(null) is IDictionary pools) || !pools.Contains(model))
                return null;
            var pool = pools[model] as Component;
            return pool != null ? poolObjects.GetValue(pool) as IList : null;
        }

        /// <summary>The start time and position of a live pooled explosion; false for anything else.</summary>
        public static bool ReadExplosion(GameObject go, out float startTime, out Vector3 position)
        {
            startTime = 0f;
            position = Vector3.zero;
            if (go == null || !go.activeInHierarchy || !ExplosionsReadable) return false;
            Component fx = go.GetComponent(explosionType);
            if (fx == null) return false;
            startTime = (float)explosionStart.GetValue(fx, null);
            position = (Vector3)explosionPosition.GetValue(fx, null);
            return true;
        }

        /// <summary>The part a projectile's explosion struck, or null (warheads and airbursts strike none).</summary>
        public static Part ExplosionHitPart(GameObject go)
        {
            if (go == null || explosionHitPart == null) return null;
            Component fx = go.GetComponent(explosionType);
            return fx != null ? explosionHitPart.GetValue(fx, null) as Part : null;
        }

        // ---------------------------------------------------------------- bullets

        public static bool BulletsReadable
        {
            get { return bulletManager != null && activeBullets != null && bulletInfo != null && bulletAlive != null && infoName != null; }
        }

        /// <summary>The bullets in flight (PooledBullet components), or null.</summary>
        public static IEnumerable ActiveBullets()
        {
            if (bulletManager == null || activeBullets == null) return null;
            var manager = bulletManager.GetValue(null) as Component;
            return manager != null ? activeBullets.GetValue(manager) as IEnumerable : null;
        }

        /// <summary>The bullet's kind (a BulletInfo, shared by every shot of that kind), or null.</summary>
        public static object BulletInfoOf(object bullet) { return Get<object>(bulletInfo, bullet); }
        public static string BulletInfoName(object info) { return Get<string>(infoName, info); }
        public static float BulletTimeAlive(object bullet) { return Get<float>(bulletAlive, bullet); }

        /// <summary>Where a shot began. BDArmory's start point is taken only while it is no farther back than the
        /// shot could have flown in its time alive: its smoke trails and Krakensbane move that point later.</summary>
        public static bool BulletMuzzle(object bullet, Vector3 position, float alive, out Vector3 from)
        {
            from = position;
            if (bullet == null || bulletStart == null || bulletVelocity == null) return false;
            Vector3 start = (Vector3)bulletStart.GetValue(bullet);
            float reach = ((Vector3)bulletVelocity.GetValue(bullet)).magnitude * (alive + Time.fixedDeltaTime) + 1f;
            if ((position - start).sqrMagnitude > reach * reach) return false;
            from = start;
            return true;
        }
    }
}
