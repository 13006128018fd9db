/*
 * Heats every part of whatever craft a BDArmory continuous laser hits, and draws layered beam
 * visuals over that beam. OnStart finds the part's BDA weapon and builds hidden strand, halo and
 * core line renderers. FixedUpdate reads the beam each physics step, re-raycasts its far end and
 * adds heat flux to every part of the victim craft. LateUpdate runs each frame: it draws only
 * while the `firing` flag from FixedUpdate is set, then re-reads the beam and rebuilds the
 * geometry. OnDestroy frees the objects and materials that OnStart made.
 */
using System.Collections.Generic;
using UnityEngine;
using FarFutureWeaponry.Core;

namespace FarFutureWeaponry
{
    // ---------------------------------------------------------------
    // A heavy laser: a continuous beam with ferocious damage and
    // almost no splash. BDA's ``LaserBeam`` provides the ray; on top of
    // it, every part of the craft the beam meets takes a heat flux of
    // ``heatPerSecond`` K/s, so a ship the beam holds on goes hot all
    // over.
    //
    // Visually: a few twisting, noised strands around the BDA beam, an
    // optional halo and core ribbon, glows at the muzzle and the hit,
    // and sparks at the hit.
    // ---------------------------------------------------------------
    public class ModuleFFWHeavyLaser : PartModule
    {
        /// <summary>
        /// FixedUpdate multiplies this by each part's thermalMass, so the rise per second does not
        /// depend on the part's mass.
        /// </summary>
        [KSPField] public float heatPerSecond = 8f; // K/s every part of the craft hit gains
        [KSPField] public string color = "255, 130, 35, 255"; // RGBA, 0-255
        /// <summary>
        /// One LineRenderer is made per strand, each with Points vertices; 0 draws no strands but
        /// leaves the other visuals.
        /// </summary>
        [KSPField] public int strands = 3;
        /// <summary>
        /// This is the base radius. Noise scales it by 0.6 to 1.4, and it ramps up from zero over
        /// the first 2 m of the beam.
        /// </summary>
        [KSPField] public float strandRadius = 0.7f;
        /// <summary>
        /// This is the start width, jittered by 0.7 to 1.2 each frame; the end width is 0.7 of
        /// that.
        /// </summary>
        [KSPField] public float strandWidth = 0.3f;
        [KSPField] public float hitGlow = 5f;
        // The width of a steady ribbon around the strands; 0 for none.
        [KSPField] public float haloWidth = 0f;
        // The width of the white-hot centre line; 0 for none.
        [KSPField] public float coreWidth = 0f;
        // The size of the glow at the muzzle while firing; 0 for none.
        [KSPField] public float muzzleGlow = 0f;

        /// <summary>
        /// Vertices per strand; more vertices give smoother spirals.
        /// </summary>
        private const int Points = 48;

        /// <summary>
        /// This is the BDA weapon module. It stays null outside flight or when none is found, and
        /// then both update methods do nothing.
        /// </summary>
        private PartModule weapon;
        private Material mat;
        private Material haloMat, coreMat;
        private LineRenderer halo, core;
        private readonly List<LineRenderer> lines = new List<LineRenderer>();
        private Color colour;
        /// <summary>
        /// FixedUpdate sets this; LateUpdate draws only while it is true.
        /// </summary>
        private bool firing;
        /// <summary>
        /// Both update methods overwrite these through Bda.LaserBeam's out parameters.
        /// </summary>
        private Vector3 from, to;

        public override void OnStart(PartModule.StartState state)
        {
            // Nothing is built outside flight, so weapon stays null and the update methods exit
            // early.
            if (!HighLogic.LoadedSceneIsFlight)
            {
                return;
            }
            Bda.Init();
            Vfxr.Init();
            weapon = Bda.FindWeapon(part);
            colour = Visuals.ToColor(Rgba.Parse(color, new Rgba(1f, 0.5f, 0.14f, 1f)));
            // Additive, like every FFW emission: the strands glow in the
            // beam's colour at 0.6.
            mat = Visuals.Additive(Visuals.Glow, new Color(colour.r * 0.6f, colour.g * 0.6f, colour.b * 0.6f, 0.6f));
            for (int i = 0; i < strands; i++)
            {
                var go = new GameObject("FFW plasma strand");
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = Points;
                lr.sharedMaterial = mat;
                lr.numCapVertices = 0;
                lr.textureMode = LineTextureMode.Stretch;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.enabled = false;
                lines.Add(lr);
            }
            // The optional halo and white-hot core ribbons, also additive.
            if (haloWidth > 0f)
            {
                haloMat = Visuals.Additive(Visuals.Ribbon, new Color(colour.r * 0.5f, colour.g * 0.5f, colour.b * 0.5f, 0.5f));
                halo = Line("FFW heavy laser halo", haloMat);
            }
            if (coreWidth > 0f)
            {
                coreMat = Visuals.Additive(Visuals.Ribbon, new Color(1f, 0.92f, 0.75f, 0.9f));
                core = Line("FFW heavy laser core", coreMat);
            }
        }
        /// <summary>
        /// Builds a two-point, camera-facing ribbon with rounded caps. It starts hidden until
        /// LateUpdate enables it.
        /// </summary>
        private static LineRenderer Line(string name, Material m)
        {
            var lr = new GameObject(name).AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.sharedMaterial = m;
            lr.numCapVertices = 4;
            lr.textureMode = LineTextureMode.Stretch;
            lr.alignment = LineAlignment.View;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.enabled = false;
            return lr;
        }

        public override string GetInfo()
        {
            return string.Format(
                "<b>Heavy laser:</b> a continuous beam with huge damage and next to no splash. The craft it burns heats up all over (about {0:0} K/s on every part).",
                heatPerSecond);
        }

        public void FixedUpdate()
        {
            if (weapon == null || vessel == null)
            {
                return;
            }
            firing = Bda.LaserBeam(weapon, out from, out to);
            if (!firing)
            {
                return;
            }
            Vector3 seg = to - from;
            float len = seg.magnitude;
            // Beams shorter than 0.1 m deal no heat, which also keeps the division below away from
            // a near-zero length.
            if (len < 0.1f)
            {
                return;
            }
            Vector3 dir = seg / len;
            // Re-pick what the beam's final stretch really meets.
            RaycastHit rh;
            // The ray starts up to 3 m back from the reported end and runs 1.5 m past it. For a 10
            // m beam it starts 3 m before `to` and is 4.5 m long. Layer mask 1 limits it to
            // Unity's Default layer.
            float last = Mathf.Min(3f, len);
            if (!Physics.Raycast(to - dir * last, dir, out rh, last + 1.5f, 1))
                return;
            Part p = rh.collider != null ? rh.collider.GetComponentInParent<Part>() : null;
            Vessel victim = p != null ? p.vessel : null;
            // The emitting vessel, a time-stopped craft and a shielded craft all take no heat.
            if (victim == null || victim == vessel || TimeStop.Stopped(victim) || ModuleFFWForceField.Shields(victim))
                return;
            // Every part of the victim is heated, not only the part the ray struck.
            foreach (Part q in victim.parts)
                if (q != null)
                    // J/s of flux: the part climbs at flux / (m_p c_p).
                    q.AddThermalFlux(heatPerSecond * q.thermalMass);
        }

        private void LateUpdate()
        {
            // The beam is queried again so the drawn endpoints match this frame rather than the
            // last physics step.
            bool on = firing && weapon != null && Bda.LaserBeam(weapon, out from, out to);
            foreach (var lr in lines)
                if (lr != null)
                    lr.enabled = on;
            if (halo != null)
                halo.enabled = on;
            if (core != null)
                core.enabled = on;
            if (!on)
            {
                return;
            }
            // ``from``/``to``: the beam segment as BDA reports it.
            const int pts = Points;
            Vector3 seg = to - from;
            float len = seg.magnitude;
            if (len < 0.1f)
            {
                return;
            }
            Vector3 axis = seg / len;
            // The reference vector is chosen so it is never near-parallel to the axis, which keeps
            // the cross product from collapsing. side, upward and axis then form an orthonormal
            // frame.
            Vector3 side = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 upward = Vector3.Cross(axis, side);
            float phase = Time.time;
            for (int s = 0; s < lines.Count; s++)
            {
                var lr = lines[s];
                // Strands are spread evenly around the axis; with 3 strands the offsets are 0,
                // 2.09 and 4.19 rad.
                float offset = s * Mathf.PI * 2f / lines.Count;
                for (int j = 0; j < pts; j++)
                {
                    float f = j / (float)(pts - 1);
                    float along = len * f;
                    // Each strand twists 0.35 rad per metre along the beam, and the whole helix
                    // spins at 9 rad/s.
                    float a = offset + along * 0.35f - phase * 9f;
                    float r = strandRadius * (0.6f + 0.8f * Mathf.PerlinNoise(along * 0.08f + s * 3.1f, phase * 2.3f)) * Mathf.Clamp01(along / 2f);
                    Vector3 p = from + axis * along + (side * Mathf.Cos(a) + upward * Mathf.Sin(a)) * r;
                    // Each point gets random jitter of up to 12% of strandRadius, so the strands
                    // crackle.
                    p += UnityEngine.Random.insideUnitSphere * strandRadius * 0.12f;
                    lr.SetPosition(j, p);
                }
                float w = strandWidth * UnityEngine.Random.Range(0.7f, 1.2f);
                lr.startWidth = w;
                lr.endWidth = w * 0.7f;
                // The colour is pushed up to halfway toward pale yellow, and alpha is re-rolled
                // between 0.5 and 1 each frame, which makes the strands flicker.
                Color c = Color.Lerp(colour, new Color(1f, 0.9f, 0.6f), UnityEngine.Random.Range(0f, 0.5f));
                c.a = UnityEngine.Random.Range(0.5f, 1f);
                lr.startColor = c;
                lr.endColor = c;
            }
            if (halo != null)
            {
                halo.SetPosition(0, from);
                halo.SetPosition(1, to);
                // breath ranges from 0.85 to 1.15, and the halo's far end is 15% wider than its
                // near end.
                float breath = 0.85f + 0.3f * Mathf.PerlinNoise(phase * 13f, 0.5f);
                halo.startWidth = haloWidth * breath;
                halo.endWidth = haloWidth * breath * 1.15f;
            }
            if (core != null)
            {
                core.SetPosition(0, from);
                core.SetPosition(1, to);
                core.startWidth = core.endWidth = coreWidth * UnityEngine.Random.Range(0.85f, 1.1f);
            }
            if (muzzleGlow > 0f)
            {
                // The glow is centred 0.3 of its own size ahead of the muzzle, and its size
                // jitters by ±10%.
                Vfxr.Glow(from + axis * muzzleGlow * 0.3f, muzzleGlow * UnityEngine.Random.Range(0.9f, 1.1f),
                    1.5f, 0.5f, colour, new Color(1f, 0.95f, 0.85f));
            }
            Vfxr.Glow(to, hitGlow, 1.2f, 0.4f, colour, new Color(1f, 0.92f, 0.75f));
            // Sparks appear on about 60% of drawn frames.
            if (UnityEngine.Random.value < 0.6f)
            {
                Visuals.Sparkle(to, 3, colour, 0.25f, 12f);
            }
        }

        /// <summary>
        /// The strand, halo and core objects were created unparented, and the materials were made
        /// per instance. They are destroyed here so they do not outlive the part.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var lr in lines)
            {
                if (lr != null)
                {
                    Destroy(lr.gameObject);
                }
            }
            if (halo != null)
                Destroy(halo.gameObject);
            if (core != null)
                Destroy(core.gameObject);
            if (mat != null)
            {
                Destroy(mat);
            }
            if (haloMat != null)
                Destroy(haloMat);
            if (coreMat != null)
                Destroy(coreMat);
        }
    }
}
