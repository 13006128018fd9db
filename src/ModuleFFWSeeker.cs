using FarFutureWeaponry.Core;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// Steers a BDArmory missile toward a target it can <i>really</i> sense: CommNet signal,
    /// optical camera or consciousness field, chosen per part by the tracker string.
    /// </summary>
    public class ModuleFFWSeeker : PartModule
    {
        [KSPField] public string tracker = "optical";
        [KSPField] public float leadSeconds = 30f;
        /// <summary>Point the missile's guidance at the lead point while the target's tracked. Off for a missile that flies itself.</summary>
        [KSPField] public bool steer = true;
        /// <summary>Shown in the right-click menu; says what this seeker decided.</summary>
        [KSPField(guiActive = true, guiName = "Seeker")]
        public string status = "";

        PartModule missile;
        TrackerKind kind;

        /// <summary>The target this missile locked onto, or null.</summary>
        public Vessel Target { get; private set; }
        /// <summary>True while the target's still being tracked, false once the signal's lost.</summary>
        public bool Tracking { get; private set; }

        Vector3d lastSeen;
        bool picked, seen;
        /// <summary>
        /// -1 means aiming at the real target, and 0 to 5 picks a hologram index.
        /// </summary>
        int decoy = -1;
        float pickedAt;
        /// <summary>
        /// decoyRolled keeps the hologram roll to once per missile.
        /// </summary>
        bool decoyRolled, noSensor;

        [KSPField] public float decoyChance = 0.85f;

        public override void OnStart(StartState state)
        {
            kind = Core.Tracking.Parse(tracker);
            status = Core.Tracking.Name(kind) + ", ready";
            if (!HighLogic.LoadedSceneIsFlight) return;
            Bda.Init();
            missile = Bda.FindMissile(part);
            if (missile == null)
                Log.Warn(part.partInfo.title + ": ModuleFFWSeeker needs a BDArmory missile on the part.");
        }

        public override string GetInfo()
        {
            switch (Core.Tracking.Parse(tracker))
            {
                case Core.TrackerKind.Optical:
                    return "<b>Optical tracking:</b> follows the target it was fired at (your KSP " +
                    "target, or the weapon manager's) out to 20 km. Needs an optical tracking " +
                    "camera on the launching craft. Ignores flares, chaff and jamming; fooled " +
                    "by cloaks.";
                case Core.TrackerKind.CommNet:
                    return "<b>CommNet tracking:</b> rides the target's own radio link. Lost if " +
                    "the target drops off the CommNet. Needs a CommNet signal tracker on the " +
                    "launching craft.";
                case Core.TrackerKind.Consciousness:
                    return "<b>Consciousness field detection:</b> senses Kerbal minds within " +
                    "5 km. Uncrewed craft can't be found. Needs a consciousness field sensor on " +
                    "the launching craft.";
                default:
                    return "";
            }
        }

        // --- per-step steering ----------------------------------------------

        public void FixedUpdate()
        {
            // An unrecognised tracker kind leaves the seeker inert.
            if (!HighLogic.LoadedSceneIsFlight || missile == null || kind == TrackerKind.None) return;
            if (!Bda.MissileFired(missile)) return;

            if (!picked)
            {
                // Picked once, so a target lost later is never replaced.
                picked = true;
                var firer = Bda.MissileSource(missile);
                Target = Targets.Choose(firer);
                // The target is chosen the first step after firing.
                pickedAt = Time.time;
                // Without the matching sensor on the launcher the lock is dropped, and noSensor
                // records why for the status.
                if (Target != null && !ModuleFFWSensor.Has(firer, kind))
                {
                    Log.Info($"{part.partInfo.title}: no {Core.Tracking.Name(kind)} sensor aboard {(firer != null ? firer.vesselName : "the launcher")}: no lock.");
                    if (firer != null && firer.isActiveVessel)
                        ScreenMessages.PostScreenMessage($"{part.partInfo.title}: no lock. The craft needs a {SensorName(kind)}.", 4f, ScreenMessageStyle.UPPER_CENTER);
                    Target = null;
                    noSensor = true;
                }
                Log.Info($"{part.partInfo.title}: {Core.Tracking.Name(kind)} seeker on {(Target != null ? Target.vesselName : "nothing (no target set)")}.");
            }

            // Only locks broken after the target was picked count. Once cleared, Target stays
            // null.
            var from = part.transform.position;
            // A lock broken after the target was picked loses it.
            if (Target != null && Targets.LockBrokenAt(Target) > pickedAt)
            {
                Log.Info($"{part.partInfo.title}: lost {Target.vesselName} (its locks were broken).");
                Target = null;
            }
            Tracking = Target != null && Targets.CanSee(kind, from, Target);

            // An optical seeker that can't see its cloaked target goes for one of its holograms
            // instead, picked once.
            if (!Tracking && kind == Core.TrackerKind.Optical
            && Target != null && Target.loaded && Targets.Hologram(Target, 0) != null
            && Vector3.Distance(from, Target.CoM) < 20000d)
            {
                // Cloaked and out of sight within 20 km, a hologram is picked straight away with
                // no decoyChance roll, and tracking carries on.
                if (decoy < 0)
                {
                    // Random.Range with ints excludes the top value, giving 0 to 5.
                    decoy = Random.Range(0, 6);
                    decoyRolled = true;
                    Log.Info($"{part.partInfo.title}: {Target.vesselName} is cloaked; going for one of its holograms.");
                }
                Tracking = true;
            }

            Vector3 aim = Tracking ? Targets.Position(Target) : Vector3.zero;
            // An optical lock on a target with holograms may be fooled into one of them.
            if (Tracking && kind == Core.TrackerKind.Optical)
            {
                // Rolled once: with decoyChance it goes for a random hologram instead of the target.
                if (Targets.Hologram(Target, 0) != null && !decoyRolled)
                {
                    decoyRolled = true;
                    // With the default 0.85, 85% of optical locks on a target with holograms go
                    // for one. Otherwise decoy stays -1 for good.
                    if (Random.value < decoyChance) decoy = Random.Range(0, 6);
                    if (decoy >= 0) Log.Info($"{part.partInfo.title}: fooled by a hologram of {Target.vesselName}.");
                }
                var holo = decoy >= 0 ? Targets.Hologram(Target, decoy) : null;
                // If that hologram isn't there, the aim stays on the target's position.
                if (holo.HasValue) aim = holo.Value;
            }
            if (Tracking)
            {
                var rel = aim - from;
                var targetVel = (Vector3)Target.srf_velocity;
                var ownVel = (Vector3)vessel.srf_velocity;
                // At least 200 m/s for the lead, so a missile at 50 m/s just after launch is
                // treated as 200.
                double speed = Mathf.Max(200f, ownVel.magnitude);
                Core.Tracking.Lead(rel.x, rel.y, rel.z, targetVel.x, targetVel.y, targetVel.z, speed, leadSeconds,
                    out var lx, out var ly, out var lz);
                var lead = from + new Vector3((float)lx, (float)ly, (float)lz);
                // Stored through ToFrame and read back with FromFrame when the signal is lost.
                lastSeen = Visuals.ToFrame(lead);
                seen = true;
                // With steer off, guidance is left to the missile, but tracking and status still
                // update.
                if (steer) Bda.SteerMissile(missile, lead, Vector3.zero, true);
                status = $"{Core.Tracking.Name(kind)}: tracking {Target.vesselName}";
            }
            else if (seen)
            {
                // Signal lost: fly on toward where it was last seen.
                if (steer) Bda.SteerMissile(missile, Visuals.FromFrame(lastSeen), Vector3.zero, true);
                status = $"{Core.Tracking.Name(kind)}: lost, last known position";
            }
            else
            {
                status = Core.Tracking.Name(kind) + (noSensor ? ": no lock (no sensor aboard)" : ": no target");
            }
        }

        static string SensorName(TrackerKind k)
        {
            switch (k)
            {
                case TrackerKind.CommNet:  return "BW-77 CommNet Signal Tracker";
                case TrackerKind.Optical:  return "BW-41 Optical Tracking Camera";
                // Also the fallback for any other kind.
                default:                   return "PSY-2 Psionic Target Sensor";
            }
        }
    }
}
