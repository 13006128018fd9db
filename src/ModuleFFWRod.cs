using System.Reflection;
using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    // A kinetic rod with no explosive in it. Once its missile is fired it steers towards the missile's GPS target with
    // a few small thrusters and hits like its virtual weight and the square of its speed. Below its minimum speed it
    // buries itself as a dud.
    public class ModuleFFWRod : PartModule
    {
        // How long the antimatter boosters burn after release, in seconds, and the delta-v they give, in metres a
        // second; with burnDv left at zero it is worked out from the burn time. With burnSeconds zero it coasts,
        // steered only towards its GPS target.
        [KSPField] public float burnSeconds;
        [KSPField] public float burnDv;
        // Whether the part is kept from overheating.
        [KSPField] public bool heatImmune;

        // What the rod hits like, in tonnes; the slowest it explodes at, in metres a second; and the most its small
        // thrusters can accelerate it, in metres a second squared.
        [KSPField] public float virtualTons = 1000f;
        [KSPField] public float minSpeed = 200f;
        [KSPField] public float correctionAccel = 5f;
        // The delta-v its small thrusters can give it in the whole flight, in metres a second.
        [KSPField] public float correctionDv = 250f;
        // The length of the plume the burning boosters leave behind the rod, in metres, and the damage a second it does
        // at the rod's end of it.
        [KSPField] public float plumeLength = 50f;
        [KSPField] public float plumeDamage = 4000f;
        // What a rod whose boosters still hold propellant makes when it is destroyed, in kilogrammes of TNT when full.
        [KSPField] public float boosterTnt = 400f;
        [KSPField] public string blastModelPath = "FarFutureWeaponry/FX/Hits/rodBlast";
        [KSPField] public string blastSoundPath = "FarFutureWeaponry/Sounds/explode1";

        [KSPField(guiActive = true, guiName = "Rod")]
        public string status = "";

        [KSPField] public string rcsPortName = "rcsPort";

        // The transforms of the booster models, which are pushed away and slowed once they come loose from the rod.
        [KSPField] public string boosterTransformName = "boosterTransform";
        // How hard a dropped booster is slowed, in metres a second squared.
        [KSPField] public float boosterDrag = 20f;
        // What the dropped booster is given, in metres a second, sideways from the rod: just enough that it does
        // not graze it, and the drag takes it away.
        [KSPField] public float boosterEject = 8f;

        const int HitMask = 9076737;

        PartModule missile;
        float firedAt = -1f;
        FieldInfo gpsField;
        float dvLeft;
        float dvBurned;
        Vector3 launchDir;
        bool done;
        bool quiet;
        Vessel source;

        // The booster transforms still waiting to come loose from the rod.
        readonly List<Transform> boosters = new List<Transform>();
        // How far beyond one step of its flight the look-ahead ray reaches, from the size of the part's model.
        float reachPad = 3f;

        // The small thruster puffs that fire while the rod steers towards its GPS target: (port transform, particle system).
        readonly List<(Transform t, ParticleSystem ps)> puffs = new List<(Transform, ParticleSystem)>();

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            Bda.Init();
            Vfxr.Init();
            missile = Bda.FindMissile(part);
            // Null when there is no missile or it has no such public field; Target then always
            // returns null.
            gpsField = missile?.GetType().GetField("targetGPSCoords", BindingFlags.Instance | BindingFlags.Public);
            dvLeft = correctionDv;

            // Only when burnDv is not set: e.g. a 4 s burn gives 12000 m/s.
            if (burnSeconds > 0f && burnDv <= 0f) burnDv = 3000f * burnSeconds;

            var bounds = new Bounds(part.transform.position, Vector3.zero);
            foreach (var r in part.GetComponentsInChildren<Renderer>()) bounds.Encapsulate(r.bounds);
            // Never under 3 m; e.g. model extents of 4 m give 6 m.
            reachPad = Mathf.Max(3f, bounds.extents.magnitude + 2f);

            part.OnJustAboutToBeDestroyed += Destroyed;
            status = burnSeconds > 0f ? "boosters full" : "ready";
            MakePuffs();

            // The booster models stay on the rod until they come loose; Update then pushes them away.
            if (burnSeconds > 0f && boosterDrag > 0f && !string.IsNullOrEmpty(boosterTransformName))
                boosters.AddRange(part.FindModelTransforms(boosterTransformName));

            if (heatImmune)
            {
                // A maximum temperature the part cannot reach.
                part.maxTemp = part.skinMaxTemp = 1e7;
                part.heatConvectiveConstant = 0;
            }
        }

        public override string GetInfo()
            => $"<b>Kinetic rod:</b> hits like {virtualTons:0} t: about {Yield(10000) / 1e6:0.#} kt at 10 km/s (it grows with the square of the speed it hits at). " +
               $"Below {minSpeed:0} m/s it buries itself as a dud. No drag; steers towards its GPS target with small thrusters ({correctionDv:0} m/s)." +
               (burnSeconds > 0f ? $" Antimatter boosters burn for {burnSeconds:0} s at release ({burnDv:0} m/s of delta-v); their plumes wreck anything within {plumeLength:0} m behind it. With no GPS target it flies perfectly straight." : "");

        /// <summary>The energy, in kilogrammes of TNT, of a long rod hitting at a target's speed.</summary>
        public double Yield(double speed) => Core.Kinetics.RodTntKg(virtualTons, speed, minSpeed);

        // The boosters are running: the fire is on, and some of the burn is left.
        bool Burning => burnSeconds > 0f && firedAt >= 0f && dvBurned < burnDv - 0.01f;
        // The boosters still hold propellant, lit or not.
        bool BoostersLeft => burnSeconds > 0f && dvBurned < burnDv - 0.01f;

        // Where the missile was aiming, as a point on the ground.
        Vector3? Target()
        {
            if (missile == null) return null;
            // A zero coordinate counts as no target; the three components are passed as latitude,
            // longitude and altitude.
            if (gpsField != null && gpsField.GetValue(missile) is Vector3d g && g != Vector3d.zero && vessel != null)
                return vessel.mainBody.GetWorldSurfacePosition(g.x, g.y, g.z);
            return null;
        }

        // Each frame: a booster that has come loose from the rod and has a rigidbody of its own is pushed sideways
        // away from the rod and given drag, so the rod pulls away from it.
        void Update()
        {
            // Runs backwards because entries are removed inside the loop.
            for (int i = boosters.Count - 1; i >= 0; i--)
            {
                var b = boosters[i];
                if (b == null) { boosters.RemoveAt(i); continue; }
                // Still parented means still on the rod; it is handled once it has come loose.
                if (b.parent != null) continue;
                var rb = b.GetComponent<Rigidbody>();
                if (rb == null) continue;
                var nose = part.transform.forward;
                // Push it away from the rod and sideways from the nose, but not at all forwards.
                var side = Vector3.ProjectOnPlane(b.position - part.transform.position, nose);
                // A booster on the rod's axis gets no push but is still given drag below.
                if (side.sqrMagnitude > 1e-4f)
                {
                    side.Normalize();
                    rb.velocity += side * boosterEject;
                    rb.angularVelocity += Vector3.Cross(nose, side) * 0.8f;
                }
                // Drag is added once, since the booster then leaves the list.
                b.gameObject.AddComponent<DroppedBoosterDrag>().Decel = boosterDrag;
                boosters.RemoveAt(i);
            }
        }

        // Keeps a heat-immune part from overheating: its maximum temperature is raised back if something lowered it,
        // and its temperatures are pinned at 250 K.
        void KeepCool()
        {
            if (part.maxTemp < 1e7) { part.maxTemp = part.skinMaxTemp = 1e7; part.heatConvectiveConstant = 0; }
            if (part.temperature > 250) part.temperature = 250;
            if (part.skinTemperature > 250) part.skinTemperature = 250;
            if (part.skinUnexposedTemperature > 250) part.skinUnexposedTemperature = 250;
        }

        public void FixedUpdate()
        {
            // The temperature is kept down whether or not the rod is flying.
            if (heatImmune && HighLogic.LoadedSceneIsFlight && part != null) KeepCool();
            if (!HighLogic.LoadedSceneIsFlight || done || missile == null || vessel == null || part.Rigidbody == null) return;
            if (firedAt < 0)
            {
                if (!Bda.MissileFired(missile)) return;
                firedAt = Time.time;
                source = Bda.MissileSource(missile);
                launchDir = part.transform.forward;
                // The rod is not to break up on contact; it explodes through its own look-ahead.
                part.crashTolerance = 1e9f;
            }
            var rb = part.Rigidbody;
            float dt = TimeWarp.fixedDeltaTime;

            var v = rb.velocity;
            // Runs before any force is added: once the rod has hit, nothing else is done this
            // step.
            if (LookAhead(v, dt)) return;

            // This flies the rod: it burns the boosters while they last, otherwise steers it towards its target with
            // small thrusters, and keeps its nose along the way it is going.
            var pos = part.transform.position;
            var gee = (Vector3)FlightGlobals.getGeeForceAtPosition(pos);
            var target = Target();
            // Below 1 m/s the velocity gives no usable direction, so the nose is used.
            var thrust = v.sqrMagnitude > 1f ? v.normalized : part.transform.forward;
            // A rod with boosters and no GPS target has nothing to steer towards, so it flies straight along
            // the line it was launched on instead of drifting off it.
            if (burnSeconds > 0f && target == null)
            {
                thrust = launchDir;
                rb.AddForce(-gee, ForceMode.Acceleration);                 // gravity off
                // The sideways part of the surface velocity, measured against launchDir, is taken
                // out of the rigidbody's velocity each step, so only motion along the launch line
                // is left, and gravity is cancelled just above so the line does not sag.
                var surfaceVel = (Vector3)vessel.srf_velocity;
                rb.velocity -= surfaceVel - launchDir * Vector3.Dot(surfaceVel, launchDir);
            }

            // The fire is on. With a GPS target it points the burn so that it arrives there; otherwise it burns
            // along the way it is going.
            if (Burning)
            {
                // Burning implies burnSeconds above zero, so this never divides by zero; e.g.
                // 12000 m/s over 4 s is 3000 m/s each second, and 6000 m/s left means 2 s to go.
                float rate = burnDv / burnSeconds;
                float left = (burnDv - dvBurned) / rate;
                var push = thrust;
                if (target != null)
                {
                    var to = target.Value - pos;
                    // Cruise is the speed it will have once the rest of the burn is spent, and
                    // reach the seconds to the target at that speed, never counted at under 500
                    // m/s. The aim is raised by half g t squared: at 9.81 m/s² and 10 s that is
                    // about 490 m.
                    float cruise = v.magnitude + (burnDv - dvBurned);
                    float reach = to.magnitude / Mathf.Max(500f, cruise);
                    var steer = ((to - 0.5f * gee * reach * reach).normalized * cruise - v);
                    // A velocity error under 1 m/s keeps the push along the current thrust
                    // direction instead of normalising a near-zero vector.
                    if (steer.sqrMagnitude > 1f) push = steer.normalized;
                    thrust = push;
                }

                // Capped at what is left, so the total never exceeds burnDv.
                float step = Mathf.Min(rate * dt, burnDv - dvBurned);
                rb.AddForce(push * step, ForceMode.VelocityChange);
                dvBurned += step;
                Plume(pos, -push, dt);
                status = string.Format("burning ({0:0.0} s)", left);
                // The same 0.01 m/s margin as Burning, so this logs on the step the burn ends.
                if (dvBurned >= burnDv - 0.01f)
                    Log.Info($"{part.partInfo.title}: burn done: {burnDv:0} m/s applied, now {(rb.velocity + (Vector3)Krakensbane.GetFrameVelocity()).magnitude:0} m/s (relative to the planet's centre), {vessel.srf_velocity.magnitude:0} m/s over the surface.");
            }
            else
            {
                if (target != null && dvLeft > 0f)
                {
                    var to = target.Value - pos;
                    // Closing speed is held at 50 m/s or more, so a rod moving away or sideways
                    // still gets a finite time to go, which is then kept between 0.5 and 600 s.
                    float closing = Mathf.Max(50f, Vector3.Dot(v, to.normalized));
                    float reach = Mathf.Clamp(to.magnitude / closing, 0.5f, 600f);
                    // The point it would pass after reach seconds of coasting under gravity, taken
                    // from the target: 3 times this over reach squared is the steering
                    // acceleration, e.g. 100 m off at 10 s gives 3 m/s², under the default cap of
                    // 5.
                    var miss = to - v * reach - 0.5f * gee * reach * reach;
                    var a = Vector3.ClampMagnitude(3f * miss / (reach * reach), correctionAccel);
                    if (a.sqrMagnitude > 1e-4f)
                    {
                        rb.AddForce(a, ForceMode.Acceleration);
                        // The budget is charged with the acceleration actually used; the last step
                        // can take it a little below zero, and steering stops once it is no longer
                        // above zero.
                        dvLeft -= a.magnitude * dt;
                        Puff(a, dt);
                    }
                    status = string.Format("{0:0} m/s, {1:0.0} km to go", v.magnitude, to.magnitude / 1000f);
                }
                else
                    status = string.Format("{0:0} m/s", v.magnitude);
            }

            // Nose first along where it is going.
            var facing = Quaternion.FromToRotation(part.transform.forward, thrust) * rb.rotation;
            // The nose may turn 720 degrees a second while burning and 360 otherwise; angular
            // velocity is zeroed so physics adds no spin of its own.
            rb.MoveRotation(Quaternion.RotateTowards(rb.rotation, facing, (Burning ? 720 : 360) * dt));
            rb.angularVelocity = Vector3.zero;
        }

        // Will this step carry the rod into something? It cannot be left to the physics contacts: a fast rod passes
        // through or bounces off what it meets. Looking ahead of it with a ray catches what is there before it
        // arrives, and the rod detonates where it is met.
        bool LookAhead(Vector3 v, float dt)
        {
            var pos = part.transform.position;
            // Two steps of its flight, plus the size of its model.
            float reach = v.magnitude * dt * 2f + reachPad;
            if (v.sqrMagnitude < 1f) return false;
            var dir = v.normalized;

            // The ray starts a metre behind the part's centre.
            var hits = Physics.RaycastAll(pos - dir, dir, reach + 1f, HitMask, QueryTriggerInteraction.Ignore);
            float least = float.MaxValue;
            RaycastHit? first = null;
            Part firstPart = null;
            foreach (var h in hits)
            {
                var hitPart = h.collider != null ? h.collider.GetComponentInParent<Part>() : null;
                // It can hit anything but itself, and never its own launcher for the first couple of seconds.
                if (hitPart != null && (hitPart.vessel == vessel || (hitPart.vessel == source && Time.time - firedAt < 2f))) continue;
                if (h.distance < least) { least = h.distance; first = h; firstPart = hitPart; }
            }

            // If the ground is closer than anything the ray hit, the rod hits the ground.
            if (GroundAhead(pos, dir, first != null ? least - 1f : reach, out var at))
            {
                Impact(at, dir, (float)vessel.srf_velocity.magnitude, null);
                return true;
            }
            if (first.HasValue)
            {
                var hit = first.Value;
                // Against a vessel, what counts is how fast it is moving against that vessel; against anything else,
                // its speed over the ground.
                float speed = firstPart != null
                    ? (v - (firstPart.Rigidbody != null ? firstPart.Rigidbody.velocity : Vector3.zero)).magnitude
                    : (float)vessel.srf_velocity.magnitude;
                // A vessel met too slowly is not hit at all.
                if (firstPart != null && speed < minSpeed) return false;
                Impact(hit.point, dir, speed, firstPart);
                return true;
            }
            var body = vessel.mainBody;
            // Over an ocean the sea surface is checked two steps ahead; the impact is placed at
            // the current position.
            if (body != null && body.ocean && body.GetAltitude(pos + v * dt * 2f) < 0)
            {
                Impact(pos, dir, (float)vessel.srf_velocity.magnitude, null);
                return true;
            }
            return false;
        }

        // How far above the ground under it the point is, in metres; over the sea, above the sea surface.
        double AboveGround(CelestialBody body, Vector3 p)
        {
            body.GetLatLonAlt(p, out double lat, out double lon, out double alt);
            double ground = body.TerrainAltitude(lat, lon, true);
            // Over the sea the surface counts as altitude zero, not the sea bed.
            if (body.ocean && ground < 0) ground = 0;
            return alt - ground;
        }

        // Will the next `reach` metres of its flight carry the rod into the ground? Returns whether they do, and where
        // the rod first goes below the surface. The search walks the flight in steps of about ten metres and narrows
        // the crossing by halving.
        bool GroundAhead(Vector3 pos, Vector3 dir, float reach, out Vector3 at)
        {
            at = pos;
            var body = vessel.mainBody;
            if (body == null || body.pqsController == null) return false;
            // A rod well above the highest terrain cannot reach the ground this step.
            if (vessel.altitude - reach > body.pqsController.mapMaxHeight + 200) return false;

            // Already below the ground.
            if (AboveGround(body, pos) <= 0) { at = pos; return true; }

            // At most ten halvings, down to half a metre.
            int n = Mathf.Clamp(Mathf.CeilToInt(reach / 10f), 2, 64);
            float wasAt = 0;
            for (int i = 1; i <= n; i++)
            {
                // Samples fall at reach*i/n: a 35 m reach gives 4 samples 8.75 m apart, and a 2000
                // m reach is capped at 64 samples 31.25 m apart.
                float d = reach * i / n;
                if (AboveGround(body, pos + dir * d) > 0) { wasAt = d; continue; }
                float lo = d;
                for (int k = 0; k < 10 && lo - wasAt > 0.5f; k++)
                {
                    float m = (wasAt + lo) * 0.5f;
                    if (AboveGround(body, pos + dir * m) > 0) wasAt = m; else lo = m;
                }
                // The side below the surface is returned, so the impact point is never left above
                // ground.
                at = pos + dir * lo;
                return true;
            }
            return false;
        }

        void Impact(Vector3 at, Vector3 dir, float speed, Part hit)
        {
            // Both the look-ahead and the sea check call this; only the first call counts.
            if (done) return;
            done = true;
            // The blast is credited to the launcher when known.
            string sourceName = source != null ? source.vesselName : vessel.vesselName;
            if (speed < minSpeed)
            {
                Log.Info($"{part.partInfo.title}: hit at {speed:0} m/s, under {minSpeed:0}: a dud.");
                // A dud that lands in the sea sinks; one that lands on the ground is left buried there.
                var dropIn = vessel.mainBody;
                // A dud is treated as sunk when it stops within 1 m of sea level on an ocean body;
                // no model is left then.
                bool forWater = hit == null && dropIn != null && dropIn.ocean && dropIn.GetAltitude(at) < 1.0;
                if (hit == null && !forWater) RodDud.Bury(part, at, dir);
                RemoveQuietly();
                return;
            }
            // Holds kilogrammes of TNT, as Yield returns; the log divides by 1000 to show tonnes.
            float kg = (float)Yield(speed);
            Log.Info($"{part.partInfo.title}: hit {(hit != null ? hit.vessel?.vesselName : "the ground")} at {speed:0} m/s: {kg / 1000f:0.#} t of TNT.");
            Bda.CreateExplosion(at, kg, blastModelPath, blastSoundPath, sourceName, part.partInfo.title);
            // Die raises OnJustAboutToBeDestroyed, so a rod that still holds booster propellant
            // also makes the antimatter blast in Destroyed after this one.
            part.Die();
        }

        // A spent rod is taken out of the flight without an antimatter blast; a rod that is the whole vessel hands
        // control back to the vessel it was launched from first.
        void RemoveQuietly()
        {
            // Set before any Die call, so Destroyed makes no antimatter blast for a dud.
            quiet = true;
            var v = vessel;
            if (v != null && v.parts.Count == 1)
            {
                // A one-part active vessel cannot be removed while it is active: control goes back
                // to a loaded launcher first, and if it is still active only the part is killed
                // below.
                if (v == FlightGlobals.ActiveVessel && source != null && source != v && source.loaded)
                    FlightGlobals.ForceSetActiveVessel(source);
                if (v != FlightGlobals.ActiveVessel) { v.Die(); return; }
            }
            part.Die();
        }

        // The boosters' plume damages and heats the parts of other vessels in a cone behind the rod.
        void Plume(Vector3 from, Vector3 back, float dt)
        {
            foreach (var v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || v == vessel || v == source || v.packed) continue;
                // Vessels whose centre of mass is further than plumeLength plus 50 m are skipped
                // before their parts are checked.
                if ((v.CoM - from).sqrMagnitude > (plumeLength + 50f) * (plumeLength + 50f)) continue;
                foreach (var p in v.parts)
                {
                    if (p == null) continue;
                    var rel = p.transform.position - from;
                    float along = Vector3.Dot(rel, back);
                    if (along < 0f || along > plumeLength) continue;
                    // E.g. 1 m wide at the rod and 8.5 m at 50 m.
                    float halfWidth = 1f + along * 0.15f;           // cone
                    if ((rel - back * along).sqrMagnitude > halfWidth * halfWidth) continue;
                    // Falls off linearly: 25 m down a 50 m plume is 0.5, or 2000 damage a second
                    // with the default 4000.
                    float w = 1f - along / plumeLength;
                    Bda.AddDamage(p, plumeDamage * w * dt);
                    // The heat is scaled by each part's thermal mass, so every part in the plume
                    // warms at the same rate for a given w.
                    p.AddThermalFlux(800f * w * p.thermalMass);
                }
            }
        }

        void Destroyed()
        {
            // Nothing on a scene change, outside flight, for a dud taken out quietly, or once the
            // boosters are spent.
            if (quiet || FieldManager.SceneChanging || !HighLogic.LoadedSceneIsFlight || !BoostersLeft) return;
            // An unfired rod still has all of its propellant; a burning one only what is left, and the blast never
            // drops below a fifth of the full one.
            float left = firedAt < 0f ? 1f : Mathf.Clamp01(1f - dvBurned / burnDv);
            var at = part.transform.position;
            Log.Info($"{part.partInfo.title}: destroyed with its boosters {left * 100:0}% full: antimatter blast.");
            Vfxr.SetLookAt(at, 40f, "antimatter", 2f);
            Bda.CreateExplosion(at, boosterTnt * Mathf.Max(0.2f, left),
                "FarFutureWeaponry/FX/Hits/antimatterHit", blastSoundPath,
                source != null ? source.vesselName : vessel?.vesselName, part.partInfo.title);
        }

        void OnDestroy()
        {
            // The part can outlive the module, so the handler is taken off here.
            if (part != null) part.OnJustAboutToBeDestroyed -= Destroyed;
        }

        // Creates one ParticleSystem per rcsPort transform pointing outwards from the rod's axis, so each puff
        // emerges radially from where its port is on the rod.
        static Material puffMat;

        void MakePuffs()
        {
            // Shared by every rod and made only once.
            if (puffMat == null) puffMat = Visuals.AlphaBlended(Visuals.Glow, new Color(0.5f, 0.5f, 0.5f, 0.5f));
            foreach (var rt in part.FindModelTransforms(rcsPortName))
            {
                var go = new GameObject("FFW rcs puff");
                go.transform.SetParent(rt, false);
                var away = Vector3.ProjectOnPlane(rt.position - part.transform.position, part.transform.forward);
                if (away.sqrMagnitude < 1e-6f) continue;
                go.transform.rotation = Quaternion.LookRotation(away.normalized, part.transform.forward);
                var ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.playOnAwake = false; main.loop = true; main.duration = 1f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 6f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
                main.startColor = new Color(0.95f, 0.96f, 1f, 0.55f);
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.maxParticles = 60;
                // No steady emission: particles come only from Emit in Puff.
                var em = ps.emission; em.rateOverTime = 0f;
                var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 12f; shape.radius = 0.01f;
                var size = ps.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 3.5f));
                var color = ps.colorOverLifetime; color.enabled = true;
                var grad = new Gradient(); grad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.5f, 0.3f), new GradientAlphaKey(0f, 1f) });
                color.color = grad;
                var renderer = go.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = puffMat;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                ps.Play();
                puffs.Add((rt, ps));
            }
            // One counter per puff, by the same index.
            puffDue = new float[puffs.Count];
        }

        float[] puffDue;
        void Puff(Vector3 a, float dt)
        {
            float mag = a.magnitude;
            if (puffs.Count == 0 || mag < 0.15f) return;
            Vector3 dir = a / mag;
            // Full strength at half the thrusters' maximum: 1.25 m/s² against 5 gives 0.5.
            float frac = Mathf.Clamp01(2f * mag / Mathf.Max(0.1f, correctionAccel));
            for (int i = 0; i < puffs.Count; i++)
            {
                var (t, ps) = puffs[i];
                if (t == null || ps == null) continue;
                var away = Vector3.ProjectOnPlane(t.position - part.transform.position, part.transform.forward).normalized;
                // Only ports facing away from the acceleration fire, and only when at least 0.35
                // aligned with it.
                float alignment = -Vector3.Dot(away, dir);
                if (alignment < 0.35f) continue;
                // Fractional particles are carried over between steps: at full alignment and
                // strength 30 a second are emitted.
                puffDue[i] += 30f * alignment * frac * dt;
                int n = (int)puffDue[i];
                if (n > 0) { ps.Emit(n); puffDue[i] -= n; }
            }
        }
    }

    // The dropped booster is slowed, so the rod pulls away from it instead of it catching the rod up and
    // hitting it from behind. FixedUpdate rather than Update: the push has to happen once per physics pass, at any
    // time warp.
    internal sealed class DroppedBoosterDrag : MonoBehaviour
    {
        public float Decel = 20f;
        Rigidbody rb;

        void FixedUpdate()
        {
            if (rb == null) rb = GetComponent<Rigidbody>();
            if (rb == null) return;
            // Rigidbody.velocity is relative to the moving reference frame, so the frame's own velocity is added back
            // to get the booster's real velocity.
            var v = rb.velocity + (Vector3)Krakensbane.GetFrameVelocity();
            float speed = v.magnitude;
            if (speed < 0.01f) return;
            // Never more than the speed, so drag cannot reverse it: 20 m/s² at a 0.02 s step takes
            // 0.4 m/s a step.
            rb.AddForce(-v / speed * Mathf.Min(Decel * Time.fixedDeltaTime, speed), ForceMode.VelocityChange);
        }
    }

    // What is left of a rod that met the ground too slowly to explode: a copy of its model, buried nose first where
    // it hit and parented to the planet, removed after five minutes or when the flight scene is left.
    internal sealed class RodDud : MonoBehaviour
    {
        const float Lifetime = 300f;
        readonly List<Material> mats = new List<Material>();
        float until;

        public static void Bury(Part part, Vector3 at, Vector3 dir)
        {
            var model = part.transform.Find("model");
            var body = FlightGlobals.currentMainBody;
            if (model == null || body == null) return;

            // A copy of the part's model with everything but its meshes stripped.
            var go = Object.Instantiate(model.gameObject);
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) Object.DestroyImmediate(ps);
            foreach (var c in go.GetComponentsInChildren<Component>(true))
                if (c != null && !(c is Transform) && !(c is MeshFilter) && !(c is MeshRenderer)) Object.DestroyImmediate(c);
            var dud = go.AddComponent<RodDud>();
            // The model shares its materials with every live rod in the scene, so the dud gets its own copies, which
            // it destroys with itself.
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                var m = r.sharedMaterials;
                for (int i = 0; i < m.Length; i++)
                    if (m[i] != null) { m[i] = new Material(m[i]); dud.mats.Add(m[i]); }
                r.sharedMaterials = m;
            }

            // How deep it sits is set by the size of the part's model.
            var b = new Bounds(part.transform.position, Vector3.zero);
            foreach (var r in part.GetComponentsInChildren<Renderer>()) b.Encapsulate(r.bounds);
            // At least 1 m; the model is pushed 0.3 of this along the flight, so a 10 m model sits
            // 3 m deep.
            float reach = Mathf.Max(1f, b.size.magnitude);
            // The model keeps its place inside the part, turned so that the nose points along the flight.
            var rot = Quaternion.FromToRotation(part.transform.forward, dir);
            go.transform.position = at + dir * reach * 0.3f + rot * (model.position - part.transform.position);
            go.transform.rotation = rot * model.rotation;
            // Parented to the planet, so it stays where it landed.
            go.transform.SetParent(body.transform, true);

            dud.until = Time.time + Lifetime;
            // Removed again in OnDestroy, so the event keeps no destroyed dud.
            GameEvents.onGameSceneLoadRequested.Add(dud.Leaving);
        }

        /// <summary>
        /// A Unity object compares equal to null once destroyed, so a late event does nothing.
        /// </summary>
        void Leaving(GameScenes s) { if (this != null) Destroy(gameObject); }
        void Update() { if (Time.time > until || !HighLogic.LoadedSceneIsFlight) Destroy(gameObject); }
        void OnDestroy()
        {
            GameEvents.onGameSceneLoadRequested.Remove(Leaving);
            // The copied materials are not destroyed with the object, so they are destroyed here.
            foreach (var m in mats) if (m != null) Destroy(m);
        }
    }
}
