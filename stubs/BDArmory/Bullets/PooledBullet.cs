// Stand-in for BDArmory's PooledBullet and PooledBulletManager: pooled rounds in flight under gravity, striking by raycast.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BDArmory.Damage;
using BDArmory.Extensions;
using BDArmory.FX;
using BDArmory.Utils;
using UnityEngine;

namespace BDArmory.Bullets
{
    public partial class PooledBullet : MonoBehaviour
    {
        public BulletInfo bullet;
        public float timeAlive;
        public float timeToLiveUntil;
        public Vector3 currentVelocity;
        public Vector3 currentPosition
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        private Vector3 startPosition;
        private Vessel sourceVessel;
        private string sourceVesselName, sourceWeaponName, explModelPath, explSoundPath;

        /// <summary>Sends the round off from a position at a velocity, to live that many seconds.</summary>
        internal void Launch(BulletInfo info, Vector3 position, Vector3 velocity, float lifeTime, Vessel source, string weaponName,
            string modelPath, string soundPath)
        {
            bullet = info;
            currentPosition = startPosition = position;
            currentVelocity = velocity;
            transform.rotation = Quaternion.LookRotation(velocity);
            timeAlive = 0f;
            timeToLiveUntil = Time.time + lifeTime;
            sourceVessel = source;
            sourceVesselName = source != null ? source.vesselName : null;
            sourceWeaponName = weaponName;
            explModelPath = modelPath;
            explSoundPath = soundPath;
            gameObject.SetActive(true);
            PooledBulletManager.Track(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PreCollisions()
        {
            timeAlive += Time.fixedDeltaTime;
            if (Time.time > timeToLiveUntil) gameObject.SetActive(false);
        }

        /// <summary>Strikes the first thing along this step's path.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoCollisions()
        {
            if (Hits.Path(currentPosition, currentVelocity, sourceVessel, out RaycastHit hit)) Impact(hit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PostCollisions()
        {
            currentVelocity += (Vector3)FlightGlobals.getGeeForceAtPosition(currentPosition) * Time.fixedDeltaTime;
            currentPosition += currentVelocity * Time.fixedDeltaTime;
            if (currentVelocity != Vector3.zero) transform.rotation = Quaternion.LookRotation(currentVelocity);
        }

        // An explosive round bursts; any other deals its kinetic energy in kJ as damage, less the share its part's
        // armour stops (caliber / (caliber + armour)), and wears the armour by its mass.
        private void Impact(RaycastHit hit)
        {
            Part p = Hits.PartOf(hit);
            BulletHitFX.CreateBulletHit(p, hit.point, hit.normal);
            if (bullet.tntMass > 0f)
                ExplosionFx.CreateExplosion(hit.point, bullet.tntMass, explModelPath, explSoundPath, ExplosionSourceType.Bullet, null,
                    sourceVesselName, sourceWeaponName, p);
            else if (p != null)
            {
                Vector3 relative = currentVelocity - (p.Rigidbody != null ? p.Rigidbody.velocity : Vector3.zero);
                float damage = 0.5f * bullet.bulletMass * relative.sqrMagnitude / 1000f;
                HitpointTracker tracker = p.FindModuleImplementing<HitpointTracker>();
                if (tracker != null && tracker.Armor > 0f)
                {
                    damage *= bullet.caliber / (bullet.caliber + tracker.Armor);
                    tracker.ReduceArmor(bullet.bulletMass);
                }
                p.AddDamage(damage);
            }
            gameObject.SetActive(false);
        }

        // A spent or struck round goes inactive, back to the pool, and leaves the manager.
        private void OnDisable()
        {
            PooledBulletManager.Untrack(this);
        }
    }

    public partial class PooledBulletManager : MonoBehaviour
    {
        public static PooledBulletManager Instance;
        private readonly HashSet<PooledBullet> activeBullets = new HashSet<PooledBullet>();
        private readonly List<PooledBullet> stepping = new List<PooledBullet>();

        internal static void Track(PooledBullet b)
        {
            if (Instance == null) Instance = new GameObject("PooledBulletManager").AddComponent<PooledBulletManager>();
            Instance.activeBullets.Add(b);
        }

        internal static void Untrack(PooledBullet b)
        {
            if (Instance != null) Instance.activeBullets.Remove(b);
        }

        // Every round takes its first step, then every round strikes, then every round moves; a round gone inactive
        // (spent or struck) takes no further part.
        private void FixedUpdate()
        {
            activeBullets.RemoveWhere(b => b == null);
            stepping.Clear();
            stepping.AddRange(activeBullets);
            foreach (PooledBullet b in stepping) if (b.gameObject.activeInHierarchy) b.PreCollisions();
            foreach (PooledBullet b in stepping) if (b.gameObject.activeInHierarchy) b.DoCollisions();
            foreach (PooledBullet b in stepping) if (b.gameObject.activeInHierarchy) b.PostCollisions();
        }
    }
}
