using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// Stops cruise missiles missing against a manoeuvring target, and thins their thrust as they leave the air.
    /// </summary>
    /// <remarks>
    /// BDArmory's <c>CheckMiss</c> is skipped for the missile, so it isn't written off as a "miss". During the
    /// boost the nose is pulled up to <see cref="climbAngle"/> while the missile is low, and after it the roll
    /// can be held.
    /// </remarks>
    public class ModuleFFWRamjet : PartModule
    {
        /// <summary>
        /// In the units of vessel.atmDensity. Thrust ramps linearly from none at minDensity to full
        /// at fullDensity.
        /// </summary>
        [KSPField] public float fullDensity = 0.6f;
        [KSPField] public float minDensity = 0.02f;
        [KSPField] public float climbAngle = 35f;   // degrees above the horizon to hold until the missile is high
        [KSPField] public float climbBelow = 1500f;  // ...that being this many metres above the terrain
        /// <summary>
        /// Maximum pull-up command in degrees per second.
        /// </summary>
        [KSPField] public float climbRate = 60f;
        [KSPField] public bool neverMiss = true;    // skip BDA's CheckMiss for this missile
        [KSPField(guiActive = true, guiName = "Ramjet")]
        public string status = "";
        float baseCruise;
        float dropTime;
        float boostTime;
        PartModule missile;
        System.Reflection.FieldInfo cruiseField;
        static readonly HashSet<PartModule> noMiss = new HashSet<PartModule>();
        /// <summary>
        /// Static, so the patch is tried once for all missiles.
        /// </summary>
        static bool missPatched;

        /// <summary>
        /// Harmony prefix: false skips CheckMiss for listed missiles, and every other missile runs
        /// it as usual.
        /// </summary>
        static bool CheckMissPrefix(PartModule __instance)
        {
            // Keep every ramjet missile flying.
            return !noMiss.Contains(__instance);
        }

        static void InstallMissPatch()
        {
            if (missPatched) return;
            // Set before the attempt, so a failed patch isn't retried.
            missPatched = true;
            var type = Bda.FindType("BDArmory.Weapons.Missiles.MissileLauncher");
            var miss = type?.GetMethod("CheckMiss", System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            if (miss == null || !HarmonyBridge.Prefix(miss,
                typeof(ModuleFFWRamjet).GetMethod(nameof(CheckMissPrefix), System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.NonPublic)))
                Log.Warn("Couldn't patch BDArmory's MissileLauncher.CheckMiss: cruise missiles may still self-destruct as a \"miss\".");
        }
        /// <summary>
        /// Stop BDArmory's <c>MissileLauncher.CheckMiss</c> from writing <paramref name="missile"/> off as a "miss".
        /// </summary>
        internal static void NeverMiss(PartModule missile)
        {
            if (missile == null) return;
            InstallMissPatch();
            noMiss.Add(missile);
        }

        internal static void ForgetMiss(PartModule missile)
        {
            // Lets a missile listed by NeverMiss go through CheckMiss again.
            if (missile != null) noMiss.Remove(missile);
        }

        void OnDestroy()
        {
            // noMiss is static and would otherwise keep destroyed missiles.
            if (missile != null) noMiss.Remove(missile);
        }

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;

            Bda.Init();
            missile = Bda.FindMissile(part);
            if (missile == null) return;
            cruiseField = missile.GetType().GetField("cruiseThrust");
            // Read once. Every step sets cruiseThrust to this times the throttle, so changes made
            // to cruiseThrust elsewhere are overwritten.
            if (cruiseField != null) baseCruise = (float)cruiseField.GetValue(missile);

            if (neverMiss) NeverMiss(missile);

            // A missing or non-float field counts as 0 s.
            dropTime = missile.GetType().GetField("dropTime")?.GetValue(missile) is float drop ? drop : 0f;
            boostTime = missile.GetType().GetField("boostTime")?.GetValue(missile) is float boost ? boost : 0f;
        }

        public override string GetInfo()
        {
            return "<b>Nuclear ramjet:</b> needs air. Full thrust low down, weaker as the air thins, none above the atmosphere.";
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || missile == null || vessel == null) return;
            // Thrust falls off with the air's density, to nothing at or below minDensity.
            var density = vessel.atmDensity;
            // With the defaults, density 0.31 gives (0.31 − 0.02) / (0.6 − 0.02) = 0.5, so half
            // thrust. Anything above 0.6 is clamped to full.
            var throttle = density <= minDensity
                ? 0f
                : Mathf.Clamp01((float)((density - minDensity) / (fullDensity - minDensity)));
            cruiseField?.SetValue(missile, baseCruise * throttle);

            status = throttle <= 0f ? "no air: flamed out" : $"{throttle * 100f:0}% thrust";

            // ClimbOut must run first, because it sets firedAt, which RollHold waits for.
            ClimbOut();
            RollHold();
        }

        /// <summary>
        /// While this is on, the missile's roll is held once the boost is over so that its up points away from the planet.
        /// </summary>
        [KSPField] public bool rollHold;
        /// <summary>
        /// Roll rate held while <see cref="rollHold"/> is on, in degrees per second.
        /// </summary>
        [KSPField] public float rollRate = 60f;
        /// <summary>
        /// Below zero until ClimbOut first sees the missile fired. It is set only there, after
        /// ClimbOut's climbAngle and rigidbody checks.
        /// </summary>
        float firedAt = -1f;
        /// <summary>
        /// Set once the missile has been below <see cref="climbBelow"/> during the boost; from then on the
        /// pull-up carries on above that height too.
        /// </summary>
        bool climbing;

        /// <summary>
        /// Holds the missile's roll after the boost, turning its up toward the local vertical at up to
        /// <see cref="rollRate"/> without touching its pitch or yaw.
        /// </summary>
        void RollHold()
        {
            if (!rollHold || part.rb == null || firedAt < 0f) return;
            // Only once the drop and the boost are both over.
            if (Time.time - firedAt < dropTime + boostTime) return;

            var axis = part.transform.forward;                  // the roll axis
            var up   = (Vector3)(vessel.CoM - vessel.mainBody.position).normalized;
            // Flying nearly straight up or down there is no level to hold.
            if (Mathf.Abs(Vector3.Dot(axis, up)) > 0.95f) return;
            var upMinusRoll = Vector3.ProjectOnPlane(up, axis).normalized;

            // The roll is how far the part's up is from the local vertical, seen along the roll axis.
            // Twice the displacement is what gets removed, capped at rollRate.
            var correction = Mathf.Clamp(Vector3.SignedAngle(Vector3.ProjectOnPlane(part.transform.up, axis)
                .normalized, upMinusRoll, axis) * 2f,
                    -rollRate, rollRate) * Mathf.Deg2Rad;

            // Only the roll part of the angular velocity is replaced, and pitch and yaw rates are
            // kept. An up 10° off asks for 20°/s; 40° off is capped at the default 60°/s.
            var ang = part.rb.angularVelocity;
            var rollv = axis * Vector3.Dot(ang, axis);
            part.rb.angularVelocity = ang - rollv + axis * correction;
        }

        /// <summary>
        /// Holds the missile's nose <see cref="climbAngle"/> above the horizon during the boost while it is
        /// below <see cref="climbBelow"/> over the terrain, turning at up to <see cref="climbRate"/>.
        /// </summary>
        private void ClimbOut()
        {
            // A climbAngle of 0 or less turns off the pull-up, and with it firedAt and RollHold.
            if (climbAngle <= 0 || part.rb == null) return;

            // Timeline anchor: the first step the missile is seen fired.
            if (firedAt < 0) {
                if (Bda.MissileFired(missile)) firedAt = Time.time;
                else return;
            }

            var age = Time.time - firedAt;
            // Outside the boost the nose is left alone. A negative, unmeasured height neither
            // skips the pull-up nor latches climbing.
            if (age < dropTime || age > dropTime + boostTime) return;     // the boost is what this is for
            // A negative heightFromTerrain hasn't been measured yet.
            if (vessel.heightFromTerrain > climbBelow && vessel.heightFromTerrain >= 0 && !climbing) return;

            // Once the missile has been low, keep pulling up until the boost ends.
            climbing |= vessel.heightFromTerrain >= 0 && vessel.heightFromTerrain <= climbBelow;

            // Local vertical.
            var up = (Vector3)(vessel.CoM - vessel.mainBody.position).normalized;
            var forward = part.transform.forward;

            // Horizontal projection of the missile's own heading, falling back to its up arrow when the two are
            // nearly aligned.
            var horizontal = Vector3.ProjectOnPlane(forward, up);
            // 1e-4 is a heading within about 0.6° of straight up or down.
            if (horizontal.sqrMagnitude < 1e-4f)
                horizontal = Vector3.ProjectOnPlane(part.transform.up, up);
            horizontal.Normalize();

            var pitch = climbAngle * Mathf.Deg2Rad;
            // With the default 35°, climbDir is 0.82 of the horizontal heading plus 0.57 of the
            // local up.
            var climbDir = horizontal * Mathf.Cos(pitch) + up * Mathf.Sin(pitch);

            // Already climbing more steeply than that.
            if (Vector3.Dot(forward, up) > Mathf.Sin(climbAngle * Mathf.Deg2Rad)) return;
            var axis = Vector3.Cross(forward, climbDir);
            // Vector3.Angle gives degrees, from 0 to 180.
            var angle = Vector3.Angle(forward, climbDir);
            // A zero axis means forward and climbDir are parallel or opposite; under 0.5° counts
            // as already there.
            if (axis.sqrMagnitude < 1e-8f || angle < 0.5f) return; // already pointing there

            // 3°/s for each degree off, capped at climbRate. 10° off gives 30°/s and 30° off hits
            // the default cap of 60°/s, so the turn eases near climbDir.
            var omega = Mathf.Min(climbRate, angle * 3f) * Mathf.Deg2Rad;

            // Replaces the whole angular velocity, roll included.
            part.rb.angularVelocity = axis.normalized * omega;
        }
    }
}
