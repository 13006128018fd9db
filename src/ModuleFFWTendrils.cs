using System;
using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    // Red flesh tendrils around a missile, cheap by design.
    //
    // A tendril grows at every model transform named transformName: a lump at the root and a
    // chain of tapering segments. Before launch they hang along apparent gravity and airflow;
    // once the BDArmory missile on the part has fired they trail against the direction of
    // travel, sway harder and glow with a pulsing heat.
    public class ModuleFFWTendrils : PartModule
    {
        [KSPField] public string transformName = "tendril";   // every model transform with this name
        [KSPField] public float minLength = 1.5f;             // total length in meters
        [KSPField] public float maxLength = 2.5f;
        [KSPField] public float radius = 0.05f;               // base segment half-width
        [KSPField] public int segments = 10;                  // joints per tendril
        [KSPField] public string color = "200, 25, 30, 255";  // also drives the missile heat glow
        [KSPField] public float idleGlow = 0.25f;             // ready glow before launch

        private readonly List<Tendril> tendrils = new List<Tendril>();
        private readonly List<GameObject> made = new List<GameObject>();
        private MaterialPropertyBlock mpb;
        private PartModule missile;                 // BDArmory missile; null when there is none
        /// <summary>
        /// Latched by Fired() and never reset, so the launched pose persists once set.
        /// </summary>
        private float firedAt = -1f;                // < 0 until launch
        private Color glow;
        private static readonly int EmissiveId = Shader.PropertyToID("_EmissiveColor");

        private sealed class Tendril
        {
            public Transform Root;
            public Transform[] Joints;
            public Vector3[] Dirs;          // smoothed unit directions, root at index 0
            public Renderer[] Rs;           // segment renderers for the glow block
            public float Phase, Speed, Swing;
        }

        public override void OnStart(StartState state)
        {
            FleshGrowth.Prepare();
            // Without the shared material or segment mesh nothing is built and mpb stays null. The
            // empty tendrils list makes LateUpdate return before Pose ever reads mpb.
            if (FleshGrowth.material == null || FleshGrowth.segment == null) { return; }
            mpb = new MaterialPropertyBlock();
            glow = Visuals.ToColor(Core.Rgba.Parse(color, new Core.Rgba(0.8f, 0.1f, 0.12f, 1f)));

            // Seeded from the part name's hash, so every copy of a part type draws the same
            // lengths and phases within a session. The seed is 7 without partInfo.
            System.Random rng = new System.Random(part.partInfo != null ? part.partInfo.name.GetHashCode() : 7);
            foreach (Transform t in part.FindModelTransforms(transformName)) { Grow(t, rng); }

            if (tendrils.Count == 0)
            {
                Log.Warn(part.partInfo?.title + ": ModuleFFWTendrils: no transform " + transformName + ".");
                return;
            }
            if (HighLogic.LoadedSceneIsFlight)
            {
                Bda.Init();
                missile = Bda.FindMissile(part);
            }
            // Seed every joint with the idle direction so the first Slerp never starts from a zero
            // vector. Pose(0) gives k = 1, which snaps the joints straight to their goal.
            Vector3 idle = Target(false);
            foreach (Tendril t in tendrils) { for (int i = 0; i < t.Dirs.Length; i++) { t.Dirs[i] = idle; } }
            Pose(0f);
        }

        private GameObject Piece(string name, Mesh mesh, Transform parent)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            MeshFilter f = go.AddComponent<MeshFilter>();
            f.sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = FleshGrowth.material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.layer = part.gameObject.layer;
            return go;
        }

        // Build one tendril under at: a lump at the root and a chain of joints, each carrying
        // a tapering segment. Only the joints are rotated later.
        private void Grow(Transform at, System.Random rng)
        {
            // Example: 1.5 to 2.5 m with a draw of 0.4 gives 1.9 m. With 10 segments each one is
            // 0.19 m. Max(2, …) keeps the divisor nonzero for 0 or 1 segments.
            float total = Mathf.Lerp(minLength, maxLength, (float)rng.NextDouble());
            float segLen = total / Mathf.Max(2, segments);
            Tendril t = new Tendril
            {
                Root = at,
                Joints = new Transform[segments],
                Dirs = new Vector3[segments],
                Rs = new Renderer[segments + 1],       // +1 for the lump
                Phase = (float)rng.NextDouble() * 6.3f,
                Speed = 0.8f + (float)rng.NextDouble() * 0.6f,
                Swing = 0.7f + (float)rng.NextDouble() * 0.6f
            };

            if (FleshGrowth.blobs != null && FleshGrowth.blobs.Length > 0)
            {
                GameObject lump = Piece("tendril lump", FleshGrowth.blobs[rng.Next(FleshGrowth.blobs.Length)], at);
                lump.transform.localScale = new Vector3(radius * 3.2f, radius * 2f, radius * 3.2f);
                // Stays null when there are no blobs. Pose skips null renderers.
                t.Rs[segments] = lump.GetComponent<Renderer>();
                made.Add(lump);
            }

            Transform parent = at;
            for (int i = 0; i < segments; i++)
            {
                GameObject j = new GameObject("tendril joint" + i);
                Transform jt = j.transform;
                jt.SetParent(parent, false);
                // The first joint sits on the root. Each later joint is one segment length up its
                // parent joint's local Y, so rotating a joint carries the rest of the chain.
                jt.localPosition = (i == 0) ? Vector3.zero : new Vector3(0f, segLen, 0f);
                // Destroying this root joint in OnDestroy takes the whole chain and its segments
                // with it.
                if (i == 0) { made.Add(j); }  // only the root joint; the rest are its children

                // Width tapers from 1 at the root to 0.28 at the tip. Example: radius 0.05 gives
                // 0.1 m at the root and 0.028 m at the tip.
                float taper = Mathf.Lerp(1f, 0.28f, (float)i / Mathf.Max(1, segments - 1));
                GameObject s = Piece("tendril segment", FleshGrowth.segment, jt);
                s.transform.localScale = new Vector3(radius * 2f * taper, segLen, radius * 2f * taper);
                t.Joints[i] = jt;
                t.Rs[i] = s.GetComponent<Renderer>();
                parent = jt;
            }
            tendrils.Add(t);
        }

        // remembers when the BDArmory missile was fired
        private bool Fired()
        {
            // Records Time.time the first time BDArmory reports the missile fired. Without a
            // missile this never latches.
            if (firedAt < 0f && missile != null && Bda.MissileFired(missile)) { firedAt = Time.time; }
            return firedAt >= 0f;
        }

        // where to hang: before launch along apparent gravity and airflow, after launch against travel
        private Vector3 Target(bool fired)
        {
            Vector3 fallback = -part.transform.forward;
            // The editor has no vessel or gravity, so the tendrils hang straight down in world
            // space.
            if (HighLogic.LoadedSceneIsEditor) { return Vector3.down; }
            Vessel v = part.vessel;
            if (fired)
            {
                // Trail only above 5 m/s (25 = 5²) and in measurable air. The result leans 70%
                // toward -velocity and 30% toward the part's rear.
                if (v != null && v.srf_velocity.sqrMagnitude > 25.0 && v.atmDensity > 1e-4)
                {
                    return Vector3.Slerp(fallback, -(Vector3)v.srf_velocity.normalized, 0.7f);
                }
                return fallback;
            }
            if (v == null) { return fallback; }
            // Apparent gravity is gravity minus the vessel's acceleration. It cancels to near zero
            // in free fall, and packed vessels skip the acceleration term.
            Vector3 target = (Vector3)FlightGlobals.getGeeForceAtPosition(part.transform.position);
            if (!v.packed) { target -= (Vector3)v.acceleration; }
            Vector3 want = target.sqrMagnitude > 0.01f ? target.normalized : Vector3.zero;
            if (v.dynamicPressurekPa > 0.05 && v.srf_velocity.sqrMagnitude > 1.0)
            {
                // Airflow weight is dynamic pressure / 2, clamped to 0–4. Example: 4 kPa gives
                // weight 2, twice the unit gravity pull.
                want += -(Vector3)v.srf_velocity.normalized * Mathf.Clamp((float)v.dynamicPressurekPa / 2f, 0f, 4f);
            }
            // When gravity and airflow cancel, fall back to hanging off the part's rear.
            return want.sqrMagnitude > 1e-4f ? want.normalized : fallback;
        }

        private void LateUpdate()
        {
            if (tendrils.Count == 0) { return; }
            Pose(Time.deltaTime);
        }

        private void Pose(float dt)
        {
            bool fired = HighLogic.LoadedSceneIsFlight && Fired();
            float age = fired ? Time.time - firedAt : 0f;
            float now = Time.time;
            Vector3 target = Target(fired);
            float amp = fired ? 0.55f : 0.18f;
            float freq = fired ? 5.5f : 1.3f;
            float control = fired ? 9f : 3f;

            // after launch the glow ramps up over a second into a double-beat pulse
            float heat = 0f;
            if (fired)
            {
                // 1.2 Hz beat. The second beat lags 0.7 rad at 0.4 strength, and cubing the
                // clipped sines sharpens both peaks.
                float acc = now * 2f * Mathf.PI * 1.2f;
                heat = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(acc)), 3f) + 0.4f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(acc - 0.7f)), 3f);
            }
            // Clamp01(age) blends from idleGlow to the pulse over the first second after launch.
            float level = fired
                ? Mathf.Lerp(idleGlow, 0.45f + 0.7f * heat, Mathf.Clamp01(age))
                : idleGlow;
            Color c = glow * level;
            // Multiplying by level also scaled alpha, so it is reset to opaque.
            c.a = 1f;
            mpb.SetColor(EmissiveId, c);

            foreach (Tendril t in tendrils)
            {
                if (t.Root == null) { continue; }  // part model destroyed
                // perpendicular frame around the target direction
                Vector3 u = Vector3.Cross(target, t.Root.up);
                // The cross product vanishes when target is parallel to the root's up, so world
                // right is used instead.
                if (u.sqrMagnitude < 1e-4f) { u = Vector3.Cross(target, Vector3.right); }
                u.Normalize();
                Vector3 v = Vector3.Cross(target, u);
                Vector3 carry = target;
                int n = t.Joints.Length;
                for (int i = 0; i < n; i++)
                {
                    // s runs from 0 at the root to 1 at the tip, so sway grows from 0.3× to 1.3×
                    // along the tendril.
                    float s = (float)i / Mathf.Max(1, n - 1);
                    // The -0.75 rad lag per joint sends the sway down the tendril as a travelling
                    // wave.
                    float w = now * freq * t.Speed - i * 0.75f + t.Phase;
                    Vector3 pose = (u * Mathf.Sin(w) + v * (0.6f * Mathf.Cos(w * 0.83f + 1.1f))) * amp * t.Swing * (0.3f + s);
                    Vector3 goal = (target + pose).normalized;
                    // Each joint moves 55% toward its own goal from its parent's direction, so
                    // bends propagate along the chain.
                    if (i > 0) { goal = Vector3.Slerp(carry, goal, 0.55f); }  // kinematic chain, not rigid
                    // framerate independent approach: control is per second
                    float k = dt > 0f ? 1f - Mathf.Exp(-control * (1f - 0.6f * s) * dt) : 1f;
                    t.Dirs[i] = Vector3.Slerp(t.Dirs[i], goal, k).normalized;
                    // Sets world rotation, mapping each joint's local up onto its smoothed
                    // direction regardless of parent rotation.
                    t.Joints[i].rotation = Quaternion.FromToRotation(Vector3.up, t.Dirs[i]);
                    carry = t.Dirs[i];
                }
                for (int i = 0; i < t.Rs.Length; i++)
                {
                    // One shared property block, so every tendril on the part glows with the same
                    // colour.
                    if (t.Rs[i] != null) { t.Rs[i].SetPropertyBlock(mpb); }
                }
            }
        }

        private void OnDestroy()
        {
            // Only lumps and root joints are listed. Their children go with them.
            foreach (GameObject go in made)
            {
                if (go != null) { Destroy(go); }
            }
        }
    }
}
