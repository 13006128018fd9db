// Stand-in for BDArmory's PooledRocket: an unguided rocket on its own rigidbody, thrusting for a while, bursting where it strikes.
using System.Runtime.CompilerServices;
using BDArmory.Extensions;
using BDArmory.FX;
using BDArmory.Utils;
using UnityEngine;

namespace BDArmory.Bullets
{
    public partial class PooledRocket : MonoBehaviour
    {
        private float startTime;
        private Rigidbody rb;
        private Vessel sourceVessel;
        private string sourceVesselName, sourceWeaponName, explModelPath, explSoundPath;
        private float thrust, thrustTime, tntMass, lifeTime;

        /// <summary>A rocket of that mass (t) leaving a position at a velocity, pushed by thrust (kN) for thrustTime seconds;
        /// it bursts with tntMass kilogrammes of TNT where it strikes, or when lifeTime runs out.</summary>
        internal static void Launch(Vector3 position, Vector3 velocity, float mass, float thrust, float thrustTime, float tntMass,
            float lifeTime, Vessel source, string weaponName, string modelPath, string soundPath)
        {
            var go = new GameObject("Rocket");
            go.transform.position = position;
            go.transform.rotation = Quaternion.LookRotation(velocity);
            var r = go.AddComponent<PooledRocket>();
            r.rb = go.AddComponent<Rigidbody>();
            r.rb.mass = mass;
            r.rb.velocity = velocity;
            r.startTime = Time.time;
            r.thrust = thrust;
            r.thrustTime = thrustTime;
            r.tntMass = tntMass;
            r.lifeTime = lifeTime;
            r.sourceVessel = source;
            r.sourceVesselName = source != null ? source.vesselName : null;
            r.sourceWeaponName = weaponName;
            r.explModelPath = modelPath;
            r.explSoundPath = soundPath;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            float age = Time.time - startTime;
            if (age < thrustTime) rb.AddForce(transform.forward * thrust, ForceMode.Force);
            rb.AddForce((Vector3)FlightGlobals.getGeeForceAtPosition(transform.position), ForceMode.Acceleration);
            if (rb.velocity != Vector3.zero) transform.rotation = Quaternion.LookRotation(rb.velocity);
            if (Hits.Path(transform.position, rb.velocity, sourceVessel, out RaycastHit hit)) Burst(hit.point, Hits.PartOf(hit));
            else if (age > lifeTime) Burst(transform.position, null);
        }

        private void Burst(Vector3 at, Part hitPart)
        {
            ExplosionFx.CreateExplosion(at, tntMass, explModelPath, explSoundPath, ExplosionSourceType.Rocket, null, sourceVesselName,
                sourceWeaponName, hitPart);
            Destroy(gameObject);
        }
    }
}
