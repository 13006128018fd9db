// Stand-in for BDArmory's ModuleWeapon: a gun, rocket pod or laser that fires when told, aiming its fire transforms at the
// target, spending ammunition, heating up, charging before a shot when it has a charge time.
using System.Collections;
using System.Runtime.CompilerServices;
using BDArmory.Bullets;
using BDArmory.Extensions;
using BDArmory.FX;
using BDArmory.Utils;
using UnityEngine;

namespace BDArmory.Weapons
{
    public partial class ModuleWeapon : EngageableWeapon
    {
        public enum WeaponTypes { Ballistic, Rocket, Laser }

        public const string defaultExplModelPath = "BDArmory/Models/explosion/explosion";
        public const string defaultExplSoundPath = "BDArmory/Sounds/explode1";

        /// <summary>ballistic, rocket or laser</summary>
        [KSPField] public string weaponType = "ballistic";
        [KSPField] public string fireTransformName = "fireTransform";
        [KSPField] public float roundsPerMinute = 650f;
        [KSPField] public float maxEffectiveDistance = 2500f;
        /// <summary>The BULLET node the gun fires.</summary>
        [KSPField] public string bulletType = "def";
        [KSPField] public string ammoName = "50CalAmmo";
        /// <summary>Ammunition used per shot, or per second by a steady beam.</summary>
        [KSPField] public float requestResourceAmount = 1f;
        /// <summary>Heat per shot, or per second of a steady beam; it sheds a tenth of maxHeat a second.</summary>
        [KSPField] public float heatPerShot = 75f;
        [KSPField] public float maxHeat = 3600f;
        /// <summary>Seconds of charging before each shot (before each burst of a steady beam); 0 or less: none.</summary>
        [KSPField] public float ChargeTime = -1f;
        /// <summary>Damage per pulse, or per second of a steady beam.</summary>
        [KSPField] public float laserDamage = 500f;
        [KSPField] public bool pulseLaser;
        /// <summary>Push (positive) or pull (negative) on the part a laser strikes: t·m/s per pulse, or per second of a steady beam.</summary>
        [KSPField] public float Impulse = 0f;
        [KSPField] public string explModelPath = defaultExplModelPath;
        [KSPField] public string explSoundPath = defaultExplSoundPath;
        /// <summary>Rockets: mass (t), thrust (kN) for thrustTime seconds, and the TNT they burst with (kg).</summary>
        [KSPField] public float rocketMass = 0.01f;
        [KSPField] public float thrust = 4f;
        [KSPField] public float thrustTime = 1f;
        [KSPField] public float tntMass = 1f;

        public static ObjectPool bulletPool;
        public WeaponTypes eWeaponType;
        public Transform[] fireTransforms;
        public float heat;
        public bool isOverheated;
        public float timeFired;

        private bool isCharging, hasCharged;
        private LineRenderer[] laserRenderers;
        private BulletInfo bulletInfo;
        private Vessel aimTarget;
        private Part lastStruck;
        private float fireUntil, nextShot;

        public override void OnStart(StartState state)
        {
            eWeaponType = weaponType == "laser" ? WeaponTypes.Laser : weaponType == "rocket" ? WeaponTypes.Rocket : WeaponTypes.Ballistic;
            fireTransforms = part.FindModelTransforms(fireTransformName);
            if (fireTransforms == null || fireTransforms.Length == 0) fireTransforms = new[] { part.transform };
            bulletInfo = BulletInfo.Get(bulletType);
            if (eWeaponType == WeaponTypes.Laser) SetupLaserSpecifics();
        }

        private void SetupLaserSpecifics()
        {
            laserRenderers = new LineRenderer[fireTransforms.Length];
            for (int i = 0; i < fireTransforms.Length; i++)
            {
                LineRenderer lr = fireTransforms[i].gameObject.AddComponent<LineRenderer>();
                lr.positionCount = 2;
                lr.useWorldSpace = false;
                lr.enabled = false;
                laserRenderers[i] = lr;
            }
        }

        /// <summary>Fires at the vessel (or, with none, the way it points) for that many seconds (the stand-in's own entry,
        /// for the host's FIRE).</summary>
        internal void FireAt(Vessel target, float seconds)
        {
            aimTarget = target;
            fireUntil = Time.time + seconds;
            Debug.Log($"[BDArmory.ModuleWeapon]: {part.partInfo.title} on {vessel.vesselName} fires at {(target != null ? target.vesselName : "nothing")} for {seconds:0.##} s.");
        }

        private void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || fireTransforms == null) return;
            float dt = Time.fixedDeltaTime;
            heat = Mathf.Max(0f, heat - 0.1f * maxHeat * dt);
            if (isOverheated && heat < maxHeat / 3f) isOverheated = false;
            if (Time.time >= fireUntil || isOverheated)
            {
                hasCharged = false;
                HideBeam();
                return;
            }
            // With no target it fires the way it points.
            if (aimTarget != null) Aim();
            if (ChargeTime > 0f && !hasCharged)
            {
                if (!isCharging) StartCoroutine(ChargeRoutine());
                HideBeam();
                return;
            }
            if (eWeaponType == WeaponTypes.Laser && !pulseLaser)
            {
                // A steady beam is paid, heats and strikes every step.
                if (!Pay(requestResourceAmount * dt)) { HideBeam(); return; }
                LaserBeam(vessel.vesselName);
                Fired(heatPerShot * dt);
                return;
            }
            HideBeam();
            if (Time.time >= nextShot && Shoot())
            {
                nextShot = Time.time + 60f / roundsPerMinute;
                if (ChargeTime > 0f) hasCharged = false;
            }
        }

        private IEnumerator ChargeRoutine()
        {
            isCharging = true;
            yield return new WaitForSeconds(ChargeTime);
            isCharging = false;
            hasCharged = Time.time < fireUntil;
        }

        // The fire transforms turn onto the target (as a turret with no limits would), leading it by the shot's flight
        // time: where the target will be then, relative to the shot, which starts with this vessel's velocity and falls.
        private void Aim()
        {
            Vector3 at = aimTarget.CoM;
            if (eWeaponType != WeaponTypes.Laser)
            {
                float speed = eWeaponType == WeaponTypes.Ballistic ? bulletInfo.bulletVelocity : 0.5f * thrust / rocketMass * thrustTime;
                float tof = Vector3.Distance(fireTransforms[0].position, at) / Mathf.Max(1f, speed);
                Vector3 fall = (Vector3)aimTarget.acceleration - (Vector3)FlightGlobals.getGeeForceAtPosition(at);
                at += (aimTarget.rb_velocity - vessel.rb_velocity) * tof + 0.5f * tof * tof * fall;
            }
            foreach (Transform tf in fireTransforms)
                if (at != tf.position) tf.rotation = Quaternion.LookRotation(at - tf.position, part.transform.up);
        }

        // One shot from every fire transform, if the ammunition is there.
        private bool Shoot()
        {
            if (!Pay(requestResourceAmount)) return false;
            Vector3 own = part.Rigidbody != null ? part.Rigidbody.velocity : Vector3.zero;
            string title = part.partInfo.title;
            foreach (Transform tf in fireTransforms)
            {
                if (eWeaponType == WeaponTypes.Ballistic)
                {
                    if (bulletPool == null)
                    {
                        var template = new GameObject("Bullet");
                        template.AddComponent<PooledBullet>();
                        bulletPool = ObjectPool.CreateObjectPool(template, "Bullet");
                    }
                    float life = 1.2f * maxEffectiveDistance / Mathf.Max(1f, bulletInfo.bulletVelocity);
                    bulletPool.GetPooledObject().GetComponent<PooledBullet>().Launch(bulletInfo, tf.position,
                        tf.forward * bulletInfo.bulletVelocity + own, life, vessel, title, explModelPath, explSoundPath);
                }
                else if (eWeaponType == WeaponTypes.Rocket)
                    PooledRocket.Launch(tf.position, tf.forward * 50f + own, rocketMass, thrust, thrustTime, tntMass, 20f, vessel, title,
                        explModelPath, explSoundPath);
            }
            if (eWeaponType == WeaponTypes.Laser) LaserBeam(vessel.vesselName);
            Fired(heatPerShot);
            return true;
        }

        // A shot (or a step of a beam) is paid in full or takes nothing: what a short request took goes back.
        private bool Pay(float need)
        {
            if (need <= 0f) return true;
            double taken = part.RequestResource(ammoName, (double)need);
            if (taken >= need * 0.999f) return true;
            part.RequestResource(ammoName, -taken);
            return false;
        }

        private void Fired(float addedHeat)
        {
            timeFired = Time.time;
            heat += addedHeat;
            if (heat >= maxHeat) isOverheated = true;
        }

        /// <summary>The beam from each fire transform to the first thing it strikes: damage, the impulse and a hit effect there.
        /// A beam that strikes is drawn in world space, one that doesn't local to its fire transform, out to maxEffectiveDistance.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LaserBeam(string vesselname)
        {
            float share = pulseLaser ? 1f : Time.fixedDeltaTime;
            for (int i = 0; i < fireTransforms.Length; i++)
            {
                Transform tf = fireTransforms[i];
                LineRenderer lr = laserRenderers[i];
                lr.enabled = true;
                Vector3 from = tf.position, dir = tf.forward;
                if (!Hits.First(from, dir, maxEffectiveDistance, vessel, out RaycastHit hit))
                {
                    lr.useWorldSpace = false;
                    lr.SetPosition(0, Vector3.zero);
                    lr.SetPosition(1, tf.InverseTransformPoint(from + dir * maxEffectiveDistance));
                    continue;
                }
                lr.useWorldSpace = true;
                lr.SetPosition(0, from);
                lr.SetPosition(1, hit.point);
                Part p = Hits.PartOf(hit);
                BulletHitFX.CreateBulletHit(p, hit.point, hit.normal);
                if (p == null) continue;
                if (p != lastStruck)
                    Debug.Log($"[BDArmory.ModuleWeapon]: {vesselname}'s {part.partInfo.title} strikes {p.partInfo.title} of {p.vessel.vesselName}.");
                lastStruck = p;
                if (Impulse != 0f && p.Rigidbody != null)
                    p.Rigidbody.AddForceAtPosition((p.transform.position - from).normalized * Impulse * share, hit.point, ForceMode.Impulse);
                if (laserDamage > 0f) p.AddDamage(laserDamage * share);
            }
        }

        private void HideBeam()
        {
            if (laserRenderers == null) return;
            foreach (LineRenderer lr in laserRenderers) lr.enabled = false;
            lastStruck = null;
        }
    }
}
