/*
 * Watches the missile that Bda.FindMissile finds on this part and splits it once, after it is
 * fired. The split happens when the target comes within splitDistance, or when range starts to
 * grow while under closestApproachRange. At the split it aims a lead point using the target's
 * velocity relative to the missile and the dart speed. It hands the volley to DartManager and then
 * detonates the missile. The split flag stops any later step from acting.
 */
using FarFutureWeaponry.Core;
using UnityEngine;

namespace FarFutureWeaponry;

// Swarm warhead: on a BDArmory missile it splits a set distance short of the target into a cone
// of unguided tungsten darts.
public class ModuleFFWDarts : PartModule
{
    /// <summary>
    /// Stays null outside flight or when no missile is found, which keeps FixedUpdate idle.
    /// </summary>
    PartModule missile;
    bool split;

    [KSPField] public float splitDistance = 1500f;
    [KSPField] public int darts = 100;
    [KSPField] public float dartSpeed = 1800f;
    [KSPField] public float spread = 2.5f;
    [KSPField] public float damage = 80f;
    [KSPField] public float fragileMultiplier = 5f;
    [KSPField] public int penetrations = 3;
    [KSPField] public string trailColor = "255, 150, 50, 255";
    /// <summary>
    /// Starting at MaxValue means the first step can never count as passing the target.
    /// </summary>
    float lastRange = float.MaxValue;
    [KSPField] public float closestApproachRange = 300f;

    public override void OnStart(StartState state)
    {
        if (!HighLogic.LoadedSceneIsFlight) return;
        Bda.Init();
        missile = Bda.FindMissile(part);
    }

    public override string GetInfo()
    {
        return $"<b>Swarm:</b> splits {splitDistance:0} m from its target into {darts} unguided tungsten darts ({damage:0} damage each, x{fragileMultiplier:0} against solar panels, radiators, wings and exposed engines).";
    }

    public void FixedUpdate()
    {
        if (split || !HighLogic.LoadedSceneIsFlight || missile == null || !Bda.MissileFired(missile)) return;
        Vector3 target = Bda.MissileTargetPosition(missile);
        // A zero position is taken as no target yet, and the check waits for a later step.
        if (target == Vector3.zero) return;
        Vector3 self = part.transform.position;
        float r = (target - self).magnitude;
        // Range growing (250 m, then 260 m) under 300 m forces a split; this only widens the
        // trigger when splitDistance is below closestApproachRange.
        bool isClosestApproach = r > lastRange && r < closestApproachRange; // Just passed the target.
        lastRange = r;
        if (r > splitDistance && !isClosestApproach) return;
        split = true;
        Vector3 tv = Bda.MissileTargetVelocity(missile);
        Vector3 sv = vessel.srf_velocity;
        Vector3 r0 = target - self;
        double lx, ly, lz;
        Tracking.Lead(r0.x, r0.y, r0.z, tv.x - sv.x, tv.y - sv.y, tv.z - sv.z, dartSpeed, 5.0, out lx, out ly, out lz);
        var aim = new Vector3((float)lx, (float)ly, (float)lz).normalized;
        // If the colour string can't be parsed, the orange fallback is used.
        var colour = Visuals.ToColor(Rgba.Parse(trailColor, new Rgba(1f, 0.6f, 0.2f, 1f)));
        // Passing the vessel's surface velocity lets the darts inherit the missile's motion;
        // passing the vessel keeps its own parts from being hit.
        DartManager.Instance?.Launch(self, vessel.srf_velocity, aim, darts, dartSpeed, spread, damage, fragileMultiplier, penetrations, colour, vessel);
        Log.Info($"{part.partInfo.title}: split into {darts} darts {Vector3.Distance(target, self):0} m from its target.");
        Bda.DetonateMissile(missile);
    }
}
