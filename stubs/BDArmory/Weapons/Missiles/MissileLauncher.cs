// Stand-in for BDArmory's MissileLauncher: a missile part that, fired, leaves its vessel as one of its own, falls free, boosts and
// cruises under thrust and, homing, turns toward TargetPosition; it detonates near the target, on a miss or on impact, and
// then its part dies.
using System.Runtime.CompilerServices;
using BDArmory.Extensions;
using BDArmory.FX;
using BDArmory.Utils;
using UnityEngine;

namespace BDArmory.Weapons.Missiles
{
    public partial class MissileLauncher : MissileBase
    {
        /// <summary>aam or cruise: it turns toward its target; none: it flies on as launched.</summary>
        [KSPField] public string homingType = "aam";
        /// <summary>kN while boosting</summary>
        [KSPField] public float thrust = 30f;
        [KSPField] public float boostTime = 2.2f;
        /// <summary>kN while cruising</summary>
        [KSPField] public float cruiseThrust = 3f;
        [KSPField] public float cruiseTime = 45f;
        [KSPField] public float maxTurnRateDps = 20f;
        /// <summary>Metres from TargetPosition at which a homing missile goes off.</summary>
        [KSPField] public float blastRadius = 10f;
        /// <summary>kg of TNT, for a missile whose part has no warhead module; 0: no blast of its own.</summary>
        [KSPField] public float blastPower = 25f;
        [KSPField] public string explModelPath = ModuleWeapon.defaultExplModelPath;
        [KSPField] public string explSoundPath = ModuleWeapon.defaultExplSoundPath;

        /// <summary>Launches at targetVessel (if set): the part leaves its vessel. With no target it aims 5 km ahead.</summary>
        public void FireMissile()
        {
            if (HasFired) return;
            SourceVessel = vessel;
            string launcher = vessel.vesselName;
            part.decouple(0f);
            if (vessel != SourceVessel) vessel.vesselName = part.partInfo.title;
            HasFired = true;
            TimeFired = Time.time;
            Vessel target = targetVessel != null ? targetVessel.Vessel : null;
            TargetPosition = target != null ? target.CoM : transform.position + transform.forward * 5000f;
            if (TargetingMode == TargetingModes.Gps && target != null)
            {
                CelestialBody body = vessel.mainBody;
                Vector3d at = target.CoM;
                targetGPSCoords = new Vector3d(body.GetLatitude(at), body.GetLongitude(at), body.GetAltitude(at));
                TargetAcquired = true;
            }
            Debug.Log($"[BDArmory.MissileLauncher]: {part.partInfo.title} fired from {launcher} at {(target != null ? target.vesselName : "nothing")}.");
        }

        // Homing, the nose turns onto where the target will be when the missile gets there (its position plus the relative
        // velocity over the time to go), and the missile goes off when this step brings it within blastRadius of
        // TargetPosition, or on a miss. With a blast or a warhead it also goes off when it would strike something.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnFixedUpdate()
        {
            Rigidbody rb = part.Rigidbody;
            if (!HasFired || HasExploded || rb == null) return;
            UpdateGuidance();
            float age = Time.time - TimeFired;
            if (age < dropTime) return;
            if (age >= dropTime + boostTime) DropBoosters();
            float dt = Time.fixedDeltaTime;
            Vector3 to = TargetPosition - transform.position;
            Vector3 closing = rb.velocity - TargetVelocity;
            bool homing = homingType != "none";
            if (homing)
            {
                float speed = Vector3.Dot(closing, to.normalized);
                Vector3 aim = to + TargetVelocity * (speed > 1f ? Mathf.Min(30f, to.magnitude / speed) : 0f);
                if (aim != Vector3.zero)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(aim, transform.up), maxTurnRateDps * dt);
            }
            float push = age < dropTime + boostTime ? thrust : age < dropTime + boostTime + cruiseTime ? cruiseThrust : 0f;
            if (push > 0f) rb.AddForce(transform.forward * push, ForceMode.Force);
            // In air its fins turn the flight path after the nose.
            if (homing && vessel.atmDensity > 0.0)
                rb.velocity = Vector3.RotateTowards(rb.velocity, transform.forward * rb.velocity.magnitude, maxTurnRateDps * Mathf.Deg2Rad * dt, 0f);
            float nearest = Mathf.Clamp(Vector3.Dot(to, closing) / Mathf.Max(1e-6f, closing.sqrMagnitude), 0f, dt);
            bool armed = blastPower > 0f || part.FindModuleImplementing<BDWarheadBase>() != null;
            // Its launcher is never struck.
            if (homing && (to - closing * nearest).magnitude <= blastRadius
                || armed && Hits.Path(transform.position, rb.velocity, vessel, out RaycastHit _, SourceVessel))
            {
                Detonate();
                return;
            }
            if (homing) CheckMiss();
        }

        /// <summary>After the boost, a missile moving away from its target has missed, and detonates.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckMiss()
        {
            if (Time.time - TimeFired < dropTime + boostTime) return;
            Vector3 closing = part.Rigidbody.velocity - TargetVelocity;
            if (Vector3.Dot(closing, TargetPosition - transform.position) >= 0f) return;
            Debug.Log($"[BDArmory.MissileLauncher]: {part.partInfo.title} missed.");
            Detonate();
        }

        /// <summary>Sets off the part's warhead, or its own blast without one, then destroys the missile; a fired missile only, once.
        /// A failed fuse leaves it whole.</summary>
        public override void Detonate()
        {
            if (HasExploded || FuseFailed || !HasFired) return;
            HasExploded = true;
            BDWarheadBase warhead = part.FindModuleImplementing<BDWarheadBase>();
            if (warhead != null) warhead.DetonateIfPossible();
            else if (blastPower > 0f)
                ExplosionFx.CreateExplosion(transform.position, blastPower, explModelPath, explSoundPath, ExplosionSourceType.Missile, part,
                    SourceVessel != null ? SourceVessel.vesselName : null, part.partInfo.title);
            if (warhead != null && warhead.fuseFailed)
            {
                FuseFailed = true;
                return;
            }
            DestroyMissile();
        }

        public void DestroyMissile()
        {
            part.explode();
        }
    }
}
