/*
 * Guides a missile part from launch to impact against a satellite. Each physics tick, FixedUpdate
 * first waits for the host missile to report it has fired. It then picks and plans a target once,
 * and burns the booster along a Lambert arc that it re-solves every tick toward a fixed meet time.
 * After burnout it drops the fairing and hands over to Terminal, which runs the fuzing checks and
 * the divert burns. State carried between ticks (fire time, plan, meet time, velocity budgets,
 * last known orbit) drives which phase runs. Hit and Frag both end through Finish, which restores
 * the target's load ranges before the part dies. FallingPiece and ThrusterPuffs are visual helpers
 * for the jettisoned fairing and the divert jets.
 */
using System;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// Direct-ascent satellite interceptor. A booster flies a Lambert arc to where the target's orbit will be
    /// at the planned meeting time. The kill vehicle's thrusters then divert against the predicted miss.
    ///
    /// The target is followed through CommNet, so tracking continues beyond physics range from its orbit alone.
    /// Hit-to-kill: an impact at the closing speed if it connects, a fragmentation charge if it passes within
    /// proximity range.
    /// </summary>
    public class ModuleFFWInterceptor : PartModule
    {
        /// <summary>
        /// The booster spends boostDv evenly over boostSeconds: with the defaults that is 150 m/s
        /// each second, capped by the total.
        /// </summary>
        [KSPField] public float boostSeconds = 40f;
        [KSPField] public float boostDv = 6000f;
        /// <summary>
        /// For this many seconds after firing, the booster thrusts along the part's own axis at
        /// full rate, whatever the guidance wants.
        /// </summary>
        [KSPField] public float clearSeconds = 2f;
        /// <summary>
        /// Cap on divert acceleration in m/s²; ThrusterPuffs also uses it to scale the puff rate.
        /// </summary>
        [KSPField] public float divertAccel = 30f;
        /// <summary>
        /// Total divert velocity the terminal phase may spend, counted in dvDivert.
        /// </summary>
        [KSPField] public float divertDv = 600f;
        /// <summary>
        /// Kill-vehicle mass in tonnes, used for the impact yield and shown in kg in GetInfo.
        /// </summary>
        [KSPField] public float kvTons = 0.15f;
        /// <summary>
        /// Fuze distance in metres for the fragmentation charge.
        /// </summary>
        [KSPField] public float proximity = 5f;
        [KSPField] public float fragTnt = 15f;
        /// <summary>
        /// Hit radius in metres, used only when the target is not loaded, since loaded targets are
        /// hit by raycast.
        /// </summary>
        [KSPField] public float targetRadius = 2f;
        /// <summary>physics range (km) kept for itself and its target after launch</summary>
        [KSPField] public float rangeKm = 450f;
        /// <summary>
        /// Plan searches times of flight from minMeetSeconds to maxMeetSeconds in 10 s steps: 70,
        /// 80, …, 900, so 84 candidates with the defaults.
        /// </summary>
        [KSPField] public float minMeetSeconds = 70f;
        [KSPField] public float maxMeetSeconds = 900f;
        [KSPField] public string fairingName = "fairingHalf";
        [KSPField] public string portName = "kvPort";
        [KSPField] public string killVehicleName = "killVehicle";
        [KSPField] public string blastModelPath = "FarFutureWeaponry/FX/Hits/rodBlast";
        [KSPField] public string blastSoundPath = "FarFutureWeaponry/Sounds/explode1";

        /// <summary>
        /// Shown in the part's in-flight menu and overwritten by each phase.
        /// </summary>
        [KSPField(guiActive = true, guiName = "Interceptor")] public string status = "";

        /// <summary>
        /// Host missile module; Bda reads its fired state and launching vessel from it.
        /// </summary>
        private PartModule missile;
        private ModuleFFWSeeker seeker;
        private Vessel target;
        /// <summary>
        /// Launching vessel, used for screen messages (only when it is active) and as the owner of
        /// explosions.
        /// </summary>
        private Vessel source;
        private Orbit known; // last estimate of the target's orbit, used while the seeker has lost track
        private Vector3d vReq = Vector3d.zero; // Lambert velocity at the meet point, held up to the end of the burn
        /// <summary>
        /// Stays -1 until Plan succeeds; guidance treats meetUT &gt; 0 as "have a plan".
        /// </summary>
        private double meetUT = -1;
        private Vector3 launchDir;
        /// <summary>
        /// firedAt and missedAt stay -1 until set; dvBoost and dvDivert are the velocities spent so
        /// far, checked against their budgets.
        /// </summary>
        private float firedAt = -1, dvBoost, dvDivert, missedAt = -1;
        /// <summary>
        /// planned is set once, even when planning fails, so a failed plan is never retried;
        /// approaching is set while the target is still ahead.
        /// </summary>
        private bool done, fairingGone, approaching, unreachable, planned;
        private Transform kv;
        private readonly ThrusterPuffs puffs = new ThrusterPuffs();

        // Physics range widened for the target (restored afterwards)
        private VesselRanges savedTargetRanges;
        /// <summary>
        /// Vessel whose ranges are currently widened, so RestoreRanges puts the saved copy back on
        /// that vessel even after the target changes.
        /// </summary>
        private Vessel rangedTarget;
        /// <summary>
        /// Game time of the next KeepRanges pass, which limits it to one pass every 2 s.
        /// </summary>
        private float nextRanges;

        /// <summary>
        /// Runs only in flight. The missile is registered with ModuleFFWRamjet.NeverMiss here, and
        /// OnDestroy undoes that with ForgetMiss.
        /// </summary>
        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            Bda.Init();
            Vfxr.Init();
            missile = Bda.FindMissile(part);
            ModuleFFWRamjet.NeverMiss(missile);
            seeker = part.FindModuleImplementing<ModuleFFWSeeker>();
            kv = part.FindModelTransform(killVehicleName);
            puffs.Make(part.FindModelTransforms(portName));
            // Heat limits are raised and convection zeroed so that the fast climb cannot destroy
            // the part; after firing, KeepCool also clamps its temperatures each tick.
            part.maxTemp = part.skinMaxTemp = 1e7;
            part.heatConvectiveConstant = 0d;
            status = "ready";
        }

        public override string GetInfo() =>
            $"<b>Satellite interceptor:</b> direct ascent. Its booster ({boostDv:0} m/s over {boostSeconds:0} s) puts it on a path that " +
            "crosses the target's orbit as the target gets there: satellites up to about 300 km. The kill vehicle's thrusters " +
            $"({divertDv:0} m/s) correct the last of it. Hit-to-kill: a {kvTons * 1e3:0} kg impact at the closing speed; " +
            $"misses within {proximity:0} m set off a {fragTnt:0} kg fragmentation charge. CommNet-tracked: it follows the " +
            $"target's orbit beyond physics range, and keeps itself and its target loaded out to {rangeKm:0} km.";

        // ------------------------------------------------------------------
        // Geometry: body-relative, orbit frame (xzy), metres, seconds
        // ------------------------------------------------------------------
        private static double Now => Planetarium.GetUniversalTime();

        /// <summary>
        /// The .xzy swap moves Unity world vectors into the frame that Orbit uses; guidance swaps
        /// results back with .xzy before applying forces.
        /// </summary>
        private Vector3d MyPos() => (vessel.CoMD - vessel.mainBody.position).xzy;
        private Vector3d MyVel() => vessel.obt_velocity.xzy;

        /// <summary>Target's orbit around this body: its loaded rigidbody while in physics range (freshest), else CommNet's orbit.</summary>
        private Orbit TargetOrbit()
        {
            // Returns the cached estimate, which may be null before any fresh read, so every
            // caller checks for null.
            if (target == null || target.mainBody != vessel.mainBody) return known;
            // seeker lost track: fly the last estimate
            if (seeker != null && !seeker.Tracking && known != null) return known;
            // A loaded, unpacked target gives live rigidbody state vectors; otherwise its orbit is
            // copied.
            Orbit o = new Orbit();
            if (target.loaded && !target.packed)
                o.UpdateFromStateVectors((target.CoMD - target.mainBody.position).xzy, target.obt_velocity.xzy, target.mainBody, Now);
            else
                o = new Orbit(target.orbit);
            // Cached so that a later loss of track falls back to this estimate.
            known = o;
            return o;
        }

        /// <summary>Lambert targeting by shooting: velocity now at r0 from which a two-body arc reaches rT in t.</summary>
        private Vector3d Lambert(Vector3d r0, Vector3d rT, double t, Vector3d guess, out double miss)
        {
            CelestialBody b = vessel.mainBody;
            double ut = Now;
            Vector3d v = guess;
            // Starter guess: the mean velocity plus half the gravity loss over t. For a body with
            // mu 3.5316e12 m³/s² at r0 = 600 km, gravity is about 9.81 m/s², so t = 100 s adds
            // about 490 m/s outward.
            if (v == Vector3d.zero)
                v = (rT - r0) / t + 0.5 * b.gravParameter * r0 / Math.Pow(r0.magnitude, 3) * t; // starter
            miss = double.MaxValue;
            Orbit o = new Orbit();
            // Shooting: up to 12 passes, each propagating the arc and adding err/t, a
            // straight-line correction that ignores how gravity bends it. The loop stops below 1 m
            // or on NaN; the last v is returned even if it never converged, and miss tells the
            // caller how far off it is.
            for (int i = 0; i < 12; i++)
            {
                o.UpdateFromStateVectors(r0, v, b, ut);
                Vector3d err = rT - o.getRelativePositionAtUT(ut + t);
                miss = err.magnitude;
                if (miss < 1.0 || double.IsNaN(miss)) break;
                v += err / t;
            }
            return v;
        }

        /// <summary>
        /// Picks a Lambert arc: among times of flight whose arc clears the planet, the one needing the least
        /// booster delta-v. Marks the intercept unreachable if that exceeds what the booster has.
        /// </summary>
        private bool Plan()
        {
            Orbit to = TargetOrbit();
            if (to == null) return false;
            double now = Now, best = double.MaxValue, bestT = -1;
            Vector3d r0 = MyPos(), v0 = MyVel(), bestV = Vector3d.zero, seed = Vector3d.zero;
            // Seeds each solve with the previous time's solution, since neighbouring times of
            // flight have nearby arcs.
            for (double t = minMeetSeconds; t <= maxMeetSeconds; t += 10)
            {
                Vector3d rT = to.getRelativePositionAtUT(now + t);
                double miss;
                Vector3d v = Lambert(r0, rT, t, seed, out miss);
                // a solve that didn't converge (a NaN miss included) resets the next seed to the starter
                if (!(miss <= 50) || double.IsNaN(v.x)) { seed = Vector3d.zero; continue; }
                seed = v;
                if (!Clear(r0, v, t)) continue;
                // Cost is the velocity change from the current state, so the cheapest arc for the
                // booster wins.
                double dv = (v - v0).magnitude;
                if (dv < best) { best = dv; bestT = t; bestV = v; }
            }
            if (bestT < 0) return false;
            meetUT = now + bestT;
            vReq = bestV;
            // Planning still succeeds when out of reach, and the arc is flown anyway. With a
            // boostDv of 6000, any cost above 5700 m/s is flagged.
            unreachable = best > boostDv * 0.95;
            Log.Info($"{part.partInfo.title}: meeting {target.vesselName} in {bestT:0} s, " +
                $"{best:0} m/s from the booster ({boostDv:0} available){(unreachable ? ": out of reach" : "")}.");
            return true;
        }

        /// <summary>
        /// Samples the arc at 20%, 30% … 100% of the flight time, nine points. The first tenth is
        /// skipped so the launch from near the surface doesn't fail the test. The floor is the
        /// radius plus the larger of 5 km and 30% of the atmosphere depth, so 21 km for a 70 km
        /// atmosphere.
        /// </summary>
        private bool Clear(Vector3d r0, Vector3d v, double t)
        {
            CelestialBody b = vessel.mainBody;
            Orbit arc = new Orbit();
            arc.UpdateFromStateVectors(r0, v, b, Now);
            double floor = b.Radius + Math.Max(5000, b.atmosphere ? b.atmosphereDepth * 0.3 : 5000);
            for (int i = 2; i <= 10; i++)
                if (arc.getRelativePositionAtUT(Now + t * i / 10d).magnitude < floor) return false;
            return true;
        }

        // ------------------------------------------------------------------
        // Per-tick
        // ------------------------------------------------------------------
        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || part == null) return;
            // Cooling runs before the done check, so it continues for as long as the part exists
            // after firing.
            if (vessel != null && firedAt >= 0) KeepCool();
            if (done || missile == null || vessel == null || part.Rigidbody == null) return;

            // Latched once: the first tick the missile reports it has fired fixes the start time,
            // the launcher and the fallback direction.
            if (firedAt < 0)
            {
                if (!Bda.MissileFired(missile)) return;
                firedAt = Time.time;
                source = Bda.MissileSource(missile);
                launchDir = part.transform.forward;
            }
            if (!planned)
            {
                // give the seeker a run at it; with no seeker, or one that never found anything, commit at once
                if (seeker == null || seeker.Target != null || Time.time - firedAt > 0.25f)
                {
                    planned = true;
                    // With a seeker, its target is taken even if it is still null after 0.25 s;
                    // that is reported as "no target".
                    target = seeker != null ? seeker.Target : Targets.Choose(source);
                    string why = null;
                    if (target == null) why = "no target";
                    else if (target.mainBody != vessel.mainBody) why = target.vesselName + " isn't orbiting " + vessel.mainBody.bodyName;
                    else if (seeker != null && !seeker.Tracking) why = $"no CommNet link to {target.vesselName}";
                    else
                    {
                        bool ok = false;
                        // A throw during planning is logged and treated as no intercept, so the
                        // tick carries on into unguided flight.
                        try { ok = Plan(); }
                        catch (Exception e) { Log.Warn($"{part.partInfo.title}: intercept planning failed: {e.Message}"); }
                        if (!ok) why = $"no intercept found for {target.vesselName}";
                    }
                    if (why != null)
                    {
                        status = why;
                        Log.Info($"{part.partInfo.title}: {why}; flying straight up the launch line.");
                        if (source != null && source.isActiveVessel)
                            ScreenMessages.PostScreenMessage($"{part.partInfo.title}: {why}. Flying unguided.", 4, ScreenMessageStyle.UPPER_CENTER);
                    }
                    else if (unreachable)
                    {
                        if (source != null && source.isActiveVessel)
                            ScreenMessages.PostScreenMessage($"{part.partInfo.title}: {target.vesselName} is out of reach; it will fall short.",
                                4, ScreenMessageStyle.UPPER_CENTER);
                    }
                }
            }
            // Runs every tick once fired, whether guided or not; KeepRanges limits itself to one
            // pass every 2 s.
            KeepRanges();

            // ----- Guidance -----
            Rigidbody rb = part.Rigidbody;
            float dt = TimeWarp.fixedDeltaTime;
            float el = Time.time - firedAt;
            Vector3 face = part.transform.forward;
            // Guided boost. The meet time stays fixed while the arc is re-solved each tick from
            // the current state, seeded with the previous answer.
            if (meetUT > 0 && el < boostSeconds)
            {
                // Re-solve the arc to the meet point from the current state, seeded with the last solution
                Vector3d v = Lambert(MyPos(), TargetOrbit().getRelativePositionAtUT(meetUT),
                    Math.Max(1, meetUT - Now), vReq, out double notused);
                vReq = v;
                Vector3d need = v - MyVel();
                // A bad solve zeroes vReq, so the next tick's Lambert starts from its starter
                // guess.
                if (double.IsNaN(need.x) || double.IsInfinity(need.x)) { need = Vector3d.zero; vReq = Vector3d.zero; }
                // Until it has cleared the launcher, thrust along its own axis at full rate
                Vector3 dir = el < clearSeconds ? face : need.sqrMagnitude < 1e-6 ? face : ((Vector3)need.xzy).normalized;
                // Takes the smallest of the per-tick rate, the budget left and, after clearance,
                // the velocity still needed. With the defaults and dt = 0.02 the rate is 3 m/s a
                // tick; once less than 3 m/s is needed it fires exactly that, so it doesn't
                // overshoot.
                float fire = Mathf.Min(boostDv / boostSeconds * dt, boostDv - dvBoost, el < clearSeconds ? float.MaxValue : (float)need.magnitude);
                if (fire > 0) { rb.AddForce(dir * fire, ForceMode.VelocityChange); dvBoost += fire; }
                face = dir;
                status = $"boost: {need.magnitude:0} m/s to go, meeting in {meetUT - Now:0} s";
            }
            else if (el < boostSeconds)
            {
                // Planning failed (no CommNet, target lost at launch): unguided, straight along the launch line
                float fire = Mathf.Min(boostDv / boostSeconds * dt, boostDv - dvBoost);
                if (fire > 0) { rb.AddForce(launchDir * fire, ForceMode.VelocityChange); dvBoost += fire; }
                face = launchDir;
                // planned is false only while waiting for the seeker; the status is left alone
                // then.
                if (planned) status = $"boost (unguided): {boostDv - dvBoost:0} m/s left";
            }
            else if (meetUT > 0)
            {
                if (!fairingGone && el > boostSeconds + 0.5f) DropFairing();
                // A true result means the part has died, so it returns before touching the
                // rigidbody.
                if (Terminal(rb, dt, ref face)) return;
            }

            // Turn toward the demanded direction
            Quaternion r = Quaternion.FromToRotation(part.transform.forward, face) * rb.rotation;
            rb.MoveRotation(Quaternion.RotateTowards(rb.rotation, r, (el < boostSeconds ? 60f : 180f) * dt));
            rb.angularVelocity = Vector3.zero;

            // missedAt is set only after a pass that had been approaching, so a miss gets 5 s
            // before it self-destructs.
            if (missedAt > 0 && Time.time - missedAt > 5)
            {
                Log.Info($"{part.partInfo.title}: missed; self-destructing.");
                Frag(KvPos());
            }
        }

        private Vector3 KvPos() => kv != null ? kv.position : part.transform.position;

        /// <summary>Terminal phase: fuzing check, then divert against the predicted miss at closest approach. True once it has hit or fragmented.</summary>
        private bool Terminal(Rigidbody rb, float dt, ref Vector3 face)
        {
            Orbit to = TargetOrbit();
            if (to == null || target == null) { status = "coasting (no target)"; return false; }
            double ut = Now;
            Vector3d rel = to.getRelativePositionAtUT(ut);
            Vector3d relV = to.getOrbitalVelocityAtUT(ut);
            Vector3d pos = MyPos();
            Vector3d r = rel - pos;
            Vector3d v = relV - MyVel();
            // Time to closest approach under straight-line relative motion. For example, a target
            // 10 km ahead closing at 2000 m/s gives 5 s. Zero or less means it has passed.
            double tgo = -Vector3d.Dot(r, v) / Math.Max(1e-6, v.sqrMagnitude);
            Vector3 vWorld = ((Vector3)v.xzy), rWorld = ((Vector3)r.xzy);
            face = rWorld.normalized;
            // Fuzing is checked before the passed test, so a hit on the tick of closest approach
            // still counts.
            if (Check(dt, vWorld)) return true;
            if (tgo <= 0)
            {
                if (approaching && missedAt < 0) { missedAt = Time.time; Log.Info($"{part.partInfo.title}: passed {target.vesselName} at {r.magnitude:0} m."); }
                approaching = false;
                status = $"missed by {r.magnitude:0} m";
                return false;
            }
            approaching = true;
            // Miss predicted by propagating both orbits to the time of closest approach, across the line of sight
            double t = Math.Max(0.5, tgo);
            Orbit kvOrbit = new Orbit();
            kvOrbit.UpdateFromStateVectors(pos, MyVel(), vessel.mainBody, ut);
            Vector3d miss = to.getRelativePositionAtUT(ut + t) - kvOrbit.getRelativePositionAtUT(ut + t);
            Vector3d vn = v.normalized;
            // Only the part across the line of sight is kept; closing speed is not the divert's
            // job.
            miss -= vn * Vector3d.Dot(miss, vn);
            // Asks for 3·miss/t², clamped to divertAccel. For example, a 300 m miss with 10 s to
            // go asks for 9 m/s², under the 30 m/s² default cap.
            Vector3 div = Vector3.ClampMagnitude((Vector3)(3 * miss / (t * t)).xzy, divertAccel);
            if (dvDivert >= divertDv) div = Vector3.zero; // thrusters dry: it falls on its own from here
            // A dead band of 0.05 m/s² stops the jets from chattering on tiny corrections.
            if (div.sqrMagnitude > 0.0025f)
            {
                rb.AddForce(div * dt, ForceMode.VelocityChange);
                // The budget is checked before the tick and charged after it, so it can go over
                // divertDv by one tick's worth.
                dvDivert += div.magnitude * dt;
                puffs.Push(div, divertAccel, dt);
            }
            status = $"{r.magnitude / 1000:0.0} km, {v.magnitude:0} m/s closing, {t:0} s; miss {miss.magnitude:0} m; {divertDv - dvDivert:0} m/s left";
            return false;
        }

        /// <summary>
        /// Fuzing: for a loaded target, a raycast along the closing path over the next ticks; then the closest
        /// approach within that span, which hits an unloaded target inside its radius and sets off the
        /// fragmentation charge inside proximity range.
        /// </summary>
        private bool Check(float dt, Vector3 relV)
        {
            Vector3 p = KvPos();
            Vector3 rel = Targets.Position(target) - p;
            // step is how far the relative motion carries in 1.5 ticks, plus 2 m. Beyond 200 m
            // past that, nothing can connect this tick.
            float step = relV.magnitude * dt * 1.5f + 2f;
            if (rel.magnitude > step + 200f) return false;
            Vector3 closingV = -relV;
            float closing = closingV.magnitude;
            if (closing < 1f) return false;
            Vector3 dir = closingV / closing;
            if (target.loaded && !target.packed)
            {
                bool directHit = false;
                // The ray starts 2 m behind the kill vehicle and reaches 1.5 ticks of closing
                // travel plus 4 m ahead, over the listed layers; only colliders belonging to the
                // target vessel count, and the first of them is taken.
                foreach (var hit in Physics.RaycastAll(p - dir * 2f, dir, closing * dt * 1.5f + 4f,
                    1 | 524288 | 8388608 | 67108864, QueryTriggerInteraction.Ignore))
                {
                    Part hitPart = hit.collider != null ? hit.collider.GetComponentInParent<Part>() : null;
                    if (hitPart == null || hitPart.vessel != target) continue;
                    Hit(hit.point, closing, hitPart);
                    directHit = true;
                    break;
                }
                if (directHit) return true;
            }
            // The time to closest approach along the closing line is clamped to [0, 1.5·dt], so
            // only this tick's sweep is judged.
            float h = Mathf.Clamp(Vector3.Dot(rel, dir) / closing, 0f, dt * 1.5f);
            float missDist = (rel - closingV * h).magnitude;
            Vector3 closest = p + closingV * h;
            if (!(target.loaded && !target.packed) && missDist < targetRadius) { Hit(closest, closing, null); return true; }
            // The proximity fuze also needs the unclamped closest approach to fall inside the
            // window. At 3000 m/s closing and dt = 0.02, that window is 90 m of travel.
            if (missDist < proximity && Vector3.Dot(rel, dir) / closing < dt * 1.5f)
            {
                Frag(closest);
                return true;
            }
            return false;
        }

        private void Hit(Vector3 at, float speed, Part directHit)
        {
            done = true;
            // The yield comes from Core.Kinetics.RodTntKg with the kill-vehicle mass and the
            // closing speed. The explosion uses the larger of this and fragTnt.
            float yield = (float)Core.Kinetics.RodTntKg(kvTons, speed, 0d);
            Log.Info($"{part.partInfo.title}: hit {target.vesselName}" +
                $"{(directHit != null ? " (" + directHit.partInfo.title + ")" : "")} at {speed:0} m/s: {yield:0} kg of TNT.");
            // A part is only destroyed outright when it was struck directly at more than 500 m/s.
            if (directHit != null && speed > 500)
                directHit.explode();
            Bda.CreateExplosion(at, Mathf.Max(fragTnt, yield), blastModelPath, blastSoundPath,
                source != null ? source.vesselName : vessel.vesselName, part.partInfo.title);
            Finish();
        }

        private void Frag(Vector3 at)
        {
            done = true;
            Log.Info($"{part.partInfo.title}: fragmentation charge" + (target != null ? $" near {target.vesselName}" : "") + ".");
            Bda.CreateExplosion(at, fragTnt, FragModel, blastSoundPath,
                source != null ? source.vesselName : vessel.vesselName, part.partInfo.title);
            Finish();
        }

        /// <summary>
        /// Uses the BDArmoryLite explosion model when the game database has it, else the BDArmory
        /// path.
        /// </summary>
        private static string FragModel => GameDatabase.Instance.ExistsModel("BDArmoryLite/Models/explosion/explosion")
            ? "BDArmoryLite/Models/explosion/explosion" : "BDArmory/Models/explosion/explosion";

        private void Finish()
        {
            // Restores the ranges before Die, since the part ends here.
            RestoreRanges();
            part.Die();
        }

        // ------------------------------------------------------------------
        // Fairing: visual-only, jettisoned at burnout
        // ------------------------------------------------------------------
        private void DropFairing()
        {
            fairingGone = true;
            Vector3 axis = part.transform.forward;
            Vector3 inherit = part.Rigidbody.velocity;
            var visuals = part.FindModelTransforms(fairingName);
            foreach (Transform t in visuals)
            {
                if (t == null) continue;
                Vector3 outward = Vector3.ProjectOnPlane(t.position - part.transform.position, axis);
                outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : part.transform.right;
                foreach (Collider c in t.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                physicalObject po = physicalObject.ConvertToPhysicalObject(part, t.gameObject);
                po.maxDistance = 20000;
                Rigidbody rb = po.rb;
                rb.useGravity = false; // FallingPiece applies the body's gravity instead
                rb.mass = 0.05f; rb.drag = 0; rb.angularDrag = 0;
                rb.velocity = inherit + outward * 6f;
                rb.angularVelocity = Vector3.Cross(axis, outward) * 1.2f;
                t.gameObject.AddComponent<FallingPiece>().Seconds = 20f;
            }
            // The part's cached renderers are rebuilt after the fairing pieces become separate
            // physical objects.
            part.ResetModelRenderersCache();
            Log.Info($"{part.partInfo.title}: fairing off.");
        }

        private void KeepCool()
        {
            // Clamps every temperature to 250 K each tick after firing.
            if (part.temperature > 250) part.temperature = 250;
            if (part.skinTemperature > 250) part.skinTemperature = 250;
            if (part.skinUnexposedTemperature > 250) part.skinUnexposedTemperature = 250;
        }

        // ------------------------------------------------------------------
        // Physics range: interceptor and target kept loaded out to rangeKm
        // ------------------------------------------------------------------
        private void KeepRanges()
        {
            if (Time.time < nextRanges) return;
            // The own vessel is widened on every pass; the target is widened as well once there is
            // one.
            nextRanges = Time.time + 2f;
            float r = rangeKm * 1000f;
            Widen(vessel, r);
            if (target != null)
            {
                if (rangedTarget != target)
                {
                    // On a change of target, the previous target gets its saved ranges back first,
                    // then a copy of the new target's ranges is saved before they are widened.
                    RestoreRanges();
                    rangedTarget = target;
                    savedTargetRanges = new VesselRanges(target.vesselRanges);
                }
                Widen(target, r);
            }
        }

        private static void Widen(Vessel v, float r)
        {
            if (v == null || v.vesselRanges == null) return;
            // The four distances are r, r + 20 km, r + 10 km and r − 10 km (450, 470, 460 and 440
            // km by default), applied to every situation.
            var s = new VesselRanges.Situation(r, r + 20000, r + 10000, r - 10000);
            v.vesselRanges.prelaunch = v.vesselRanges.landed = v.vesselRanges.splashed =
                v.vesselRanges.flying = v.vesselRanges.subOrbital = v.vesselRanges.orbit = v.vesselRanges.escaping = s;
        }

        private void RestoreRanges()
        {
            // Applies a fresh copy, so the saved instance is never shared with the vessel.
            if (rangedTarget != null && savedTargetRanges != null)
                rangedTarget.vesselRanges = new VesselRanges(savedTargetRanges);
            rangedTarget = null;
            savedTargetRanges = null;
        }

        /// <summary>
        /// Also runs when the part dies without a hit, so a widened target still gets its ranges
        /// back.
        /// </summary>
        private void OnDestroy()
        {
            RestoreRanges();
            ModuleFFWRamjet.ForgetMiss(missile);
        }
    }

    /// <summary>Gravity-driven fairing piece; despawns after a while.</summary>
    internal sealed class FallingPiece : MonoBehaviour
    {
        /// <summary>
        /// DropFairing sets this right after AddComponent; Start reads it when the piece begins.
        /// </summary>
        public float Seconds = 20f;
        private Rigidbody rb;
        private float until;

        private void Start()
        {
            until = Time.time + Seconds;
            rb = GetComponent<Rigidbody>();
        }

        private void FixedUpdate()
        {
            if (Time.time > until) { Destroy(gameObject); return; }
            // Gravity is added here because the fairing rigidbody has Unity gravity switched off.
            if (rb != null) rb.AddForce(FlightGlobals.getGeeForceAtPosition(transform.position), ForceMode.Acceleration);
        }
    }

    /// <summary>Small particle puffs at the kill vehicle's thruster ports.</summary>
    internal sealed class ThrusterPuffs
    {
        private readonly System.Collections.Generic.List<(Transform t, ParticleSystem ps)> ports = new System.Collections.Generic.List<(Transform, ParticleSystem)>();
        /// <summary>
        /// Fractional particle count owed to each port, carried between ticks so that slow rates
        /// still emit.
        /// </summary>
        private float[] due;
        /// <summary>
        /// One material, shared by every port and every instance.
        /// </summary>
        private static Material mat;

        public void Make(System.Collections.Generic.IEnumerable<Transform> transforms)
        {
            if (mat == null) mat = Visuals.AlphaBlended(Visuals.Glow, new Color(0.5f, 0.5f, 0.5f, 0.5f));
            foreach (Transform port in transforms)
            {
                if (port == null) continue;
                var go = new GameObject("FFW thruster puff");
                go.transform.SetParent(port, false);
                // Points the emitter's forward along the port's local up, so the cone blows out
                // along the port's up axis.
                go.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
                var ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var m = ps.main;
                m.playOnAwake = false; m.loop = true; m.duration = 1;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(4f, 8f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.12f);
                m.startColor = new Color(0.95f, 0.96f, 1f, 0.6f);
                m.simulationSpace = ParticleSystemSimulationSpace.Local;
                m.maxParticles = 60;
                var em = ps.emission;
                // The rate over time is zero, so particles appear only through the Emit calls in
                // Push.
                em.rateOverTime = new ParticleSystem.MinMaxCurve(0);
                var sh = ps.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Cone;
                sh.angle = 10f; sh.radius = 0.01f;
                var sol = ps.sizeOverLifetime;
                sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 4f));
                var col = ps.colorOverLifetime;
                col.enabled = true;
                col.color = new Gradient
                {
                    colorKeys = new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                    alphaKeys = new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0.5f, 0.3f), new GradientAlphaKey(0, 1) }
                };
                var ren = go.GetComponent<ParticleSystemRenderer>();
                ren.sharedMaterial = mat;
                ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ren.receiveShadows = false;
                ps.Play();
                ports.Add((port, ps));
            }
            // Sized after all ports are added, one slot for each.
            due = new float[ports.Count];
        }

        /// <summary>Pushes along the commanded divert vector: only nozzles whose outward normal agrees with it fire.</summary>
        public void Push(Vector3 wanted, float max, float dt)
        {
            float mag = wanted.magnitude;
            if (ports.Count == 0 || mag < 0.05f) return;
            Vector3 d = wanted / mag;
            // For example, with max 30 a command of 15 m/s² gives level 1, and one of 6 m/s² gives
            // 0.4.
            float level = Mathf.Clamp01(mag / Mathf.Max(0.1f, max) * 2f); // saturates at half commanded
            for (int i = 0; i < ports.Count; i++)
            {
                var (t, ps) = ports[i];
                if (t == null || ps == null) continue;
                // A port fires only when its up axis points at least 0.35 against the push, so its
                // plume leaves opposite the motion.
                float agree = -Vector3.Dot(t.up, d);
                if (agree < 0.35f) continue;
                // At 40 per second with agree and level both 1 and dt = 0.02, that is 0.8
                // particles a tick, so a puff comes out roughly every 1.25 ticks.
                due[i] += 40f * agree * level * dt;
                int n = (int)due[i];
                if (n > 0) { ps.Emit(n); due[i] -= n; }
            }
        }
    }
}
