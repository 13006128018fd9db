/*
 * Fires volleys of ballistic darts through Launch and moves them each physics step in FixedUpdate.
 * Position and velocity are held in the main body's frame so the darts turn with the planet. Each
 * step adds gravity, scaled by the local time speed, then raycasts the step's segment over and
 * over. Parts of the firing vessel and parts this dart already hit are skipped. Every other part
 * takes damage and uses up one penetration, and any collider that is not a part stops the dart.
 * Darts expire after a fixed lifetime and are removed in place.
 */
using System.Collections.Generic;
using FarFutureWeaponry.Core;
using UnityEngine;

namespace FarFutureWeaponry;

// Unguided tungsten darts: ballistic bolts, each raycast along its path every physics step and able
// to punch through a few parts. Tracer trails only on every Nth dart.
[KSPAddon(KSPAddon.Startup.Flight, false)]
public class DartManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points here; callers use a
    /// null-conditional call, so a launch with no manager does nothing.
    /// </summary>
    public static DartManager Instance { get; private set; }

    sealed class Dart
    {
        public Vector3d Pos, Vel;    // Stored in the body-fixed frame so they ride a rotating planet.
        /// <summary>
        /// Pushed later while the dart is in slowed time, so its lifetime counts the dart's own
        /// time rather than the world's.
        /// </summary>
        public float Born;
        public float Damage;
        public float Fragile;
        /// <summary>
        /// Number of parts it may still pass through; Launch clamps it to at least 1.
        /// </summary>
        public int Pens;
        public RibbonTrail Trail;
        public Vessel Source;
        /// <summary>
        /// Parts already damaged by this dart, so one part is never damaged twice by the same dart,
        /// within a step or across steps.
        /// </summary>
        public readonly HashSet<Part> Hit = new HashSet<Part>();
    }

    readonly List<Dart> darts = new List<Dart>();
    const float Life = 3f;
    const int MaxTrails = 100;
    int mask;

    void Awake() => Instance = this;

    void Start()
    {
        // Raycasts only see these layers; colliders on other layers are passed through.
        mask = LayerMask.GetMask("Default", "Local Scenery", "TerrainColliders", "EVA", "WheelCollidersIgnore", "WheelColliders");
    }

    // n darts spread over `spreadDeg` of a cone around `aim`, inheriting the missile's velocity.
    internal void Launch(Vector3 from, Vector3 surfaceVelocity, Vector3 aim, int n, float speed, float spreadDeg,
                         float damage, float fragile, int pens, Color colour, Vessel source)
    {
        double[] dirs = Darts.Cone(n, spreadDeg);
        Quaternion lookRot = Quaternion.LookRotation(aim);
        Transform body = FlightGlobals.currentMainBody != null ? FlightGlobals.currentMainBody.transform : null;
        // Every Nth dart gets a trail, which keeps trails near MaxTrails: n = 250 gives every = 3,
        // so darts 0, 3, … 249 get trails, 84 in all.
        int every = Mathf.Max(1, Mathf.CeilToInt(n / (float)MaxTrails));
        for (int i = 0; i < n; i++)
        {
            // Cone directions come as flat x,y,z triples, and lookRot turns them so the cone's
            // forward axis lies along aim.
            Vector3 d = lookRot * new Vector3((float)dirs[i * 3], (float)dirs[i * 3 + 1], (float)dirs[i * 3 + 2]);
            Vector3 v = surfaceVelocity + d * speed;
            var dart = new Dart
            {
                Pos = Visuals.ToFrame(from + d * 2f),
                Vel = body != null ? (Vector3d)body.InverseTransformDirection(v) : (Vector3d)v,
                Born = Time.time,
                Damage = damage,
                Fragile = fragile,
                Source = source,
                Pens = Mathf.Max(1, pens),
                Trail = i % every == 0 ? RibbonTrail.Create(null, colour, 0.2f, 0.3f, 8f, 0, 0) : null,
            };
            // The trail starts at the muzzle even though the dart starts 2 m ahead along its
            // direction.
            dart.Trail?.Add(from);
            darts.Add(dart);
        }
        FieldManager.Instance?.SmallFlash(from, colour, 6f, 0.25f);
    }

    void FixedUpdate()
    {
        if (darts.Count == 0) return;
        float dt = Time.fixedDeltaTime;
        float now = Time.time;
        Transform body = FlightGlobals.currentMainBody != null ? FlightGlobals.currentMainBody.transform : null;

        // Backward loop so RemoveAt(i) doesn't skip the next dart.
        for (int i = darts.Count - 1; i >= 0; i--)
        {
            var dart = darts[i];
            Vector3 at = Visuals.FromFrame(dart.Pos);
            float ts = Chrono.SpeedAt(at, null);
            // Example: ts = 0.5 and dt = 0.02 moves Born forward 0.01, so the dart ages only 0.01
            // s.
            if (ts < 1f) dart.Born += dt * (1f - ts);
            // A frozen dart is neither moved nor raycast this step.
            if (ts < 0.05f) continue; // Frozen by a time field.
            float sdt = dt * ts;
            Vector3 geeG = FlightGlobals.getGeeForceAtPosition(at);
            Vector3d g = body != null ? (Vector3d)body.InverseTransformDirection(geeG) : (Vector3d)geeG;
            // Velocity is updated before position, so this step's gravity already acts on this
            // step's move.
            dart.Vel += g * sdt;
            Vector3 next = Visuals.FromFrame(dart.Pos + dart.Vel * sdt);
            // A dart judged expired still moves to next and is removed, but its raycast loop is
            // skipped, so it does no damage on that last step.
            bool expired = now - dart.Born > Life;
            Vector3 seg = next - at;
            float left = seg.magnitude;
            Vector3 origin = at;
            // A zero-length step leaves left at 0, so the direction is never used.
            Vector3 dir = left > 0.0001f ? seg / left : Vector3.forward;
            while (!expired && left > 0f && Physics.Raycast(origin, dir,
                out var h, left, mask, QueryTriggerInteraction.Ignore))
            {
                var hp = h.collider.GetComponentInParent<Part>();
                // Stepping 0.05 m past the hit keeps the next raycast from striking the same
                // surface again; skipped parts still use up this advance.
                float adv = h.distance + 0.05f;
                origin += dir * adv;
                left -= adv;
                if (hp != null)
                {
                    if (hp.vessel == dart.Source) continue;
                    if (dart.Hit.Contains(hp)) continue;
                }
                // Terrain or scenery stops the dart at the impact point.
                if (hp == null) { next = h.point; expired = true; FieldManager.Instance?.SmallFlash(h.point, new Color(1f, 0.7f, 0.35f), 2f, 0.12f); break; }
                dart.Hit.Add(hp);
                Bda.AddDamage(hp, (float)Darts.Damage(dart.Damage, Fragile(hp), dart.Fragile));
                // Only the first part hit gets a flash.
                if (dart.Hit.Count == 1) FieldManager.Instance?.SmallFlash(h.point, new Color(1f, 0.7f, 0.35f), 2f, 0.12f);
                // With 80 damage the next hits deal from 53.6 and then 35.9.
                dart.Damage *= 0.67f; // Hot metal shed through each panel.
                if (--dart.Pens <= 0) { next = h.point; expired = true; }
            }
            dart.Pos = Visuals.ToFrame(next);
            dart.Trail?.Add(next);
            if (expired) { dart.Trail?.Detach(); darts.RemoveAt(i); }
        }
    }

    /// <summary>
    /// True when any module is a solar panel, radiator, lifting surface or engine; Darts.Damage
    /// combines this with the dart's fragile multiplier.
    /// </summary>
    static bool Fragile(Part p)
    {
        foreach (var m in p.Modules)
            if (m is ModuleDeployableSolarPanel || m is ModuleDeployableRadiator || m is ModuleActiveRadiator ||
                m is ModuleLiftingSurface || m is ModuleEngines) return true;
        return false;
    }

    void OnDestroy()
    {
        foreach (var d in darts) d.Trail?.Detach();
        darts.Clear();
        if (Instance == this) Instance = null;
    }
}
