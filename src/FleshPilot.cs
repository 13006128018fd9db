using FarFutureWeaponry.Core;
using UnityEngine;

namespace FarFutureWeaponry
{
    // The controls of a craft the flesh flies itself: full throttle, the wheels left
    // alone, and the craft steered towards where the flesh wants to be.
    internal sealed class FleshPilot
    {
        private readonly Vessel v;
        private readonly FlightInputCallback fly;
        private bool attached;

        public FleshPilot(Vessel v)
        {
            this.v = v;
            // This one delegate instance is what Hold adds and Release removes.
            fly = Fly;

            // SAS and the autopilot would fight the flesh for the attitude, so both are
            // switched off.
            if (v.ActionGroups != null) v.ActionGroups.SetGroup(KSPActionGroup.SAS, false);
            if (v.Autopilot != null) v.Autopilot.Disable();
        }

        // Attached afresh every physics frame, and never twice.
        public void Hold()
        {
            if (v == null) return;
            // Removing before adding keeps it to one subscription.
            if (attached) v.OnFlyByWire -= fly;
            v.OnFlyByWire += fly;
            attached = true;
        }

        // Hand the controls back.
        public void Release()
        {
            if (v != null && attached) v.OnFlyByWire -= fly;
            attached = false;
        }

        // ---- where it wants to be --------------------------------------------

        // Where it wants to go, as the core decides for the body: the nearest water, the
        // nearer pole, or nowhere but down. Looked at again every thirty seconds.
        private double goalLat, goalLon;
        private bool haveGoal;
        private Core.FleshGoal kind;
        private float nextGoal;

        private const double Cruise = 1500;       // metres above the terrain it climbs or sinks towards

        private void Goal()
        {
            // nextGoal starts at 0, so the first call decides at once; after that, at most every
            // 30 s.
            if (Time.time < nextGoal) return;
            nextGoal = Time.time + 30;

            CelestialBody b = v.mainBody;
            kind = Core.Flesh.GoalFor(b.bodyName, b.ocean && b.pqsController != null);

            // A kind other than Ocean or Pole leaves haveGoal false, and Fly heads straight down.
            haveGoal = false;
            if (kind == Core.FleshGoal.Ocean)
                haveGoal = Core.Flesh.NearestWater(v.latitude, v.longitude, b.Radius,
                    (la, lo) => b.TerrainAltitude(la, lo, true) < 0, out goalLat, out goalLon,
                    2000, 2.5e6, 32);
            else if (kind == Core.FleshGoal.Pole)
            {
                // The nearer pole by hemisphere, north on the equator. Longitude is kept, so the
                // course runs due north or south.
                goalLat = v.latitude >= 0 ? 90 : -90;
                goalLon = v.longitude;
                haveGoal = true;
            }
            else
                return;

            // If no water was found, it falls back to heading down.
            if (!haveGoal) kind = Core.FleshGoal.Ground;
        }

        // ---- the attitude ----------------------------------------------------
        //
        // The course is turned into pitch, yaw and roll errors in the frame of the
        // reference transform and each is steered with a damped proportional term.
        // Roll keeps the craft upright against the vertical of the body under it,
        // leaning into the turn it is making.
        private const float Gain = 2f;

        private Vector3 lastErr;
        private float lastTime = -1;

        private void Fly(FlightCtrlState st)
        {
            if (v == null || v.packed || v.mainBody == null) return;

            Goal();

            Transform rt = v.ReferenceTransform;
            if (rt == null) return;

            Vector3 com = v.CoM;
            Vector3 up = (Vector3)(com - v.mainBody.position).normalized;

            // The course. With nowhere to go it heads down; otherwise towards the goal,
            // climbing or sinking towards the cruise height while it is still far off.
            Vector3 to;
            if (!haveGoal || kind == Core.FleshGoal.Ground)
                to = -up;
            else
            {
                double alt = 0;
                // A pole goal sits at its terrain height where the body has terrain; a water goal
                // sits at sea level.
                if (kind == Core.FleshGoal.Pole && v.mainBody.pqsController != null)
                    alt = v.mainBody.TerrainAltitude(goalLat, goalLon, false);

                Vector3 at = (Vector3)v.mainBody.GetWorldSurfacePosition(goalLat, goalLon, alt);
                Vector3 towards = at - com;

                Vector3 level = Vector3.ProjectOnPlane(towards, up);
                // Where the terrain height is not positive, altitude stands in for height above
                // ground.
                double agl = v.heightFromTerrain > 0 ? v.heightFromTerrain : v.altitude;

                // With no air, or close to the goal, straight at it.
                if (!v.mainBody.atmosphere || level.magnitude < 10 * Mathf.Max(200, (float)agl))
                    to = towards.normalized;
                else
                {
                    // At 500 m above ground the climb is 0.5, at 2500 m it is -0.5, and at 1500 m
                    // it holds level.
                    float climb = Mathf.Clamp((float)((Cruise - agl) / 2000.0), -0.5f, 0.5f);
                    to = (level.normalized + up * climb).normalized;
                }
            }

            // The flight frame, straight from the live orientation of the reference
            // transform.
            Quaternion orb = Quaternion.LookRotation(rt.up, -rt.forward);

            // In this frame z is rt.up and y is -rt.forward, so a course straight along rt.up
            // gives zero pitch and yaw error.
            Vector3 err = Quaternion.Inverse(orb) * to;
            float yawErr = Mathf.Atan2(err.x, err.z);
            float pitchErr = Mathf.Atan2(err.y, err.z);

            // Where the craft's top should point: up, leaning towards the turn.
            Vector3 side = orb * Vector3.right;
            // The lean reaches its full amount once the yaw error is 2/3 rad, about 38°.
            Vector3 want = (up + side * Mathf.Clamp(yawErr * 1.5f, -1, 1)).normalized;

            Vector3 wantLocal = Quaternion.Inverse(orb) * want;
            float rollErr = Mathf.Atan2(wantLocal.x, wantLocal.y);

            // Damped by how fast each error changes.
            Vector3 e = new Vector3(pitchErr, yawErr, rollErr);
            float t = Time.time;
            // On the first call, and when no time has passed, the damping term is zero.
            Vector3 de = lastTime > 0 && t > lastTime ? (e - lastErr) / (t - lastTime) : Vector3.zero;
            lastErr = e;
            lastTime = t;

            // Each output is clamped to the -1..1 range of the controls.
            st.pitch = Mathf.Clamp(Gain * e.x + 0.6f * de.x, -1, 1);
            st.yaw = Mathf.Clamp(1.5f * e.y + 0.5f * de.y, -1, 1);
            st.roll = Mathf.Clamp(1.2f * e.z + 0.3f * de.z, -1, 1);

            // Full throttle, and the wheels left alone.
            st.mainThrottle = 1;
            st.wheelThrottle = 0;
            st.wheelSteer = 0;
        }
    }
}
