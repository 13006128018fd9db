/*
 * Runs a per-missile state machine in FixedUpdate. Once the seeker tracks a loaded target within
 * teleport range, the missile is hidden and held at a fixed offset from that target. After the
 * delay it is moved to the target's centre of mass and force-detonated. A static set of phased
 * missiles is shared with a Harmony prefix on BDArmory's MissileLauncher.OnFixedUpdate, which
 * skips that method for missiles in the set. OnStart attempts the patch once per session, and
 * Finish takes the missile out of the set before detonating.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// Makes the missile stop being part of the world.
    ///
    /// When it comes within <see cref="teleportRange"/> of its target the flash goes off and it is
    /// switched off, riding along at the same offset from the target while the target keeps moving.
    /// <see cref="phaseDelay"/> seconds later it reappears at the target's centre of mass, with a
    /// second flash, and explodes there.
    /// </summary>
    public class ModuleFFWPhase : PartModule
    {
        [KSPField] public float teleportRange = 100f;
        [KSPField] public float phaseDelay = 0.5f;
        [KSPField] public string flashColor = "90, 230, 255, 255";

        /// <summary>Missiles currently phased away. Read by <see cref="OnFixedUpdatePrefix"/>.</summary>
        static readonly HashSet<PartModule> gone = new HashSet<PartModule>();

        PartModule missile;
        ModuleFFWSeeker seeker;

        /// <summary>
        /// Closing until in range, Gone while hidden and held, Back once detonation has been
        /// requested, Done when nothing more happens.
        /// </summary>
        enum Phase { Closing, Gone, Back, Done }
        Phase phase;
        float goneAt;
        Vessel target;
        Vector3 offset;
        /// <summary>
        /// The frame of the detonation request; Back waits for a later frame before treating the
        /// missile as having survived.
        /// </summary>
        int finishFrame;
        Color colour;

        /// <summary>
        /// Shared by every instance: patched stops a second install attempt, and patchOk records
        /// whether the prefix took.
        /// </summary>
        static bool patched, patchOk;

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            Bda.Init();
            Vfxr.Init();
            missile = Bda.FindMissile(part);
            seeker = part.FindModuleImplementing<ModuleFFWSeeker>();
            colour = Visuals.ToColor(Core.Rgba.Parse(flashColor, new Core.Rgba(0.35f, 0.9f, 1f, 1f)));
            if (missile != null) InstallPatch();
        }

        void OnDestroy()
        {
            if (missile != null) gone.Remove(missile);
        }

        public override string GetInfo()
        {
            return $"<b>Phase shift:</b> {teleportRange:0} m from its target it vanishes, and {phaseDelay:0.#} s later reappears inside the hull and goes off there.";
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || missile == null || seeker == null || phase == Phase.Done) return;
            if (!Bda.MissileFired(missile)) return;

            switch (phase)
            {
                case Phase.Closing:
                {
                    var t = seeker.Target;
                    if (t == null || !t.loaded || !seeker.Tracking) return;
                    // Squared distances avoid a square root: with the default 100 m range, the
                    // squared distance is compared against 100 × 100 = 10000.
                    if ((part.transform.position - t.CoM).sqrMagnitude > teleportRange * teleportRange) return;

                    target = t;
                    // Hold keeps this offset from the target's centre of mass, so the hidden
                    // missile moves with the target.
                    offset = part.transform.position - t.CoM;
                    goneAt = Time.time;
                    phase = Phase.Gone;
                    // From here the prefix skips BDArmory's own step for this missile, so it
                    // neither steers nor detonates itself while hidden.
                    gone.Add(missile);
                    Log.Info($"{part.partInfo.title}: phased out {offset.magnitude:0} m from {t.vesselName}.");
                    try { FieldManager.Instance?.PhaseFlash(part.transform.position, colour); }
                    catch (System.Exception e) { Log.Warn("Phase flash failed: " + e.Message); }
                    Vanish();
                    Hold();
                    break;
                }

                case Phase.Gone:
                {
                    // A destroyed or unloaded target makes the missile detonate at its held
                    // position instead.
                    if (target == null || !target.loaded)
                    {
                        Log.Info(part.partInfo.title + ": its target is gone; detonating where it is.");
                        Finish();
                        return;
                    }
                    if (Time.time - goneAt < phaseDelay)
                    {
                        Hold();
                        return;
                    }
                    // Back in phase, just inside the hull.
                    var where = target.CoM;
                    MoveTo(where, target.rb_velocity);
                    ModuleFFWForceField.Pierce(target, 3f);
                    try { FieldManager.Instance?.PhaseFlash(where, colour); }
                    catch (System.Exception e) { Log.Warn("Phase flash failed: " + e.Message); }
                    Log.Info(part.partInfo.title + ": back in phase inside " + target.vesselName + ", detonating.");
                    Finish();
                    break;
                }

                case Phase.Back:
                    // Waits at least one frame after the detonation request; if the part still
                    // exists after that, it is blown up directly.
                    if (Time.frameCount <= finishFrame) return;
                    phase = Phase.Done;
                    Log.Warn(part.partInfo.title + ": survived its detonation; exploding the part.");
                    gone.Remove(missile);
                    part.explode();
                    break;
            }
        }

        void Finish()
        {
            // Removed first so BDArmory's own step runs again and can carry out the detonation.
            gone.Remove(missile);
            // Hold and MoveTo can leave the body kinematic, so it is released before detonating.
            if (part.rb != null) part.rb.isKinematic = false;
            phase = Phase.Back;
            finishFrame = Time.frameCount;
            Bda.ForceDetonateMissile(missile);
        }

        /// <summary>
        /// Without a target there is nothing to follow, so the missile stays where it is.
        /// </summary>
        void Hold() { if (target != null) MoveTo(target.CoM + offset, target.rb_velocity); }

        void MoveTo(Vector3 where, Vector3 velocity)
        {
            if (part.rb != null)
            {
                // Velocities are only written on a dynamic body; clearing them before it turns
                // kinematic leaves no motion when it is released.
                if (!part.rb.isKinematic)
                {
                    part.rb.velocity = Vector3.zero;
                    part.rb.angularVelocity = Vector3.zero;
                }
                part.rb.isKinematic = true;
                part.rb.position = where;
            }
            part.transform.position = where;
            // When the prefix isn't installed, BDArmory's step still runs, so the body is made
            // dynamic again and given the target's velocity to move with it between steps.
            if (part.rb != null && !patchOk)
            {
                part.rb.isKinematic = false;
                part.rb.velocity = velocity;
            }
        }

        void Vanish()
        {
            // Only components whose nearest Part is this one and that pass the OnCamera check are
            // switched off, so attached parts keep theirs.
            bool Mine(Component i) => !Visuals.OnCamera(i) && i.GetComponentInParent<Part>() == part;

            // The trail would sit where the missile was while it's nowhere: leave it hidden.
            try { part.FindModuleImplementing<ModuleFFWTrail>()?.Hide(); } catch (System.Exception e) { Log.Warn("Phase trail hide failed: " + e.Message); }

            // Off, not destroyed.
            foreach (var r in part.GetComponentsInChildren<Renderer>(true))
                if (Mine(r)) r.enabled = false;
            foreach (var c in part.GetComponentsInChildren<Collider>(true))
                if (Mine(c)) c.enabled = false;
            foreach (var a in part.GetComponentsInChildren<AudioSource>(true))
                if (Mine(a)) a.mute = true;
        }

        // --- FixedUpdate patch: a phased-away missile doesn't steer, burn down or detonate itself.

        static void InstallPatch()
        {
            // Set before the attempt, so a failed patch is not retried.
            if (patched) return;
            patched = true;
            var type = Bda.FindType("BDArmory.Weapons.Missiles.MissileLauncher");
            var orig = type?.GetMethod("OnFixedUpdate",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly);
            patchOk = orig != null && HarmonyBridge.Prefix(orig,
                typeof(ModuleFFWPhase).GetMethod("OnFixedUpdatePrefix",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));
            if (!patchOk)
                Log.Warn("Couldn't patch BDArmory's MissileLauncher.OnFixedUpdate: a phase-shift missile out of phase is only held by its own step.");
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method; this one does so for
        /// every missile in the gone set.
        /// </summary>
        static bool OnFixedUpdatePrefix(PartModule __instance)
        {
            return !gone.Contains(__instance);
        }
    }
}
