using System.Collections.Generic;
using UnityEngine;
using FarFutureWeaponry.Core;

namespace FarFutureWeaponry {

    // Glows, spins and swings with another module's activity (IFFWActivity), for anything FFW that lights up when it does something.
    public class ModuleFFWStateGlow : PartModule {

        [KSPField] public string  source = "";                                       // class name of the IFFWActivity module to follow; empty takes the first one found
        [KSPField] public string  glowTransforms = "";                               // transform names, comma-separated; empty means every mesh on the part
        [KSPField] public string color = "90, 165, 255, 255";  // Rgba.Parse form, e.g. "90,165,255,255"
        [KSPField] public string idleColor = "";                                     // Rgba.Parse form; empty means the active colour
        [KSPField] public float idleGlow = 0.15f;                                    // emission scale at Activity 0
        [KSPField] public float activeGlow = 1.4f;                                   // emission scale at Activity 1
        [KSPField] public float pulseRate = 0.6f;                                    // emission oscillation, Hz...
        [KSPField] public float pulseDepth = 0.2f;                                   // ...taken out at the bottom of the swing
        [KSPField] public float blinkRate = 0;                                       // above 0: blinks on and off at this rate, Hz, instead of pulsing
        [KSPField] public float flashGlow = 3f;                                      // added for flashSeconds after source fires
        [KSPField] public float flashSeconds = 0.6f;
        [KSPField] public float ease = 0.4f;                                         // smoothing time, seconds
        [KSPField] public string  spinTransform = "";                                // a propeller spinning up to speed
        [KSPField] public Vector3 spinAxis = Vector3.up;                             // local axis spun about
        [KSPField] public float idleSpin = 0;                                        // degrees per second at Activity 0
        [KSPField] public float activeSpin = 0;                                      // degrees per second at Activity 1
        [KSPField] public string  swingTransform = "";                               // a wing swinging in to a stop
        [KSPField] public Vector3 swingAxis = Vector3.right;                         // rest orientation pitches about this, up to swingAngle
        [KSPField] public float swingAngle = 0;
        [KSPField] public bool   stopAnimations = false;                             // stop the model's own animations

        private IFFWActivity followed;
        private readonly List<Material> mats = new List<Material>();                 // the emissive ones among this instance's materials
        private readonly List<Material> instances = new List<Material>();            // this instance's own copies, which we destroy
        private Color on, off;
        private float level = -1;                                                    // eased 0..1; -1 until the first Update
        private float phase;
        private Transform spin;
        private Transform swing;
        private Quaternion swingRest;

        private static readonly int EmissiveId = Shader.PropertyToID("_EmissiveColor");

        public override void OnStart(StartState state) {
            on = Visuals.ToColor(Rgba.Parse(color, new Rgba(0.35f, 0.65f, 1f, 1)));
            // An unparseable idleColor falls back to the same default as the active colour.
            off = string.IsNullOrEmpty(idleColor) ? on : Visuals.ToColor(Rgba.Parse(idleColor, new Rgba(0.35f, 0.65f, 1f, 1)));

            // the module to follow: the named one, or the first with an activity
            foreach (var m in part.Modules) {
                var a = m as IFFWActivity;
                if (a == null) continue;
                // This matches the short class name, with no namespace. The first match in module
                // order wins.
                if (string.IsNullOrEmpty(source) || m.GetType().Name == source) { followed = a; break; }
            }

            var meshes = new List<Renderer>();
            if (string.IsNullOrEmpty(glowTransforms)) {
                meshes.AddRange(part.FindModelComponents<Renderer>());
            } else {
                foreach (var t in glowTransforms.Split(',')) {
                    // A name can match several transforms, and each brings the renderers beneath
                    // it.
                    foreach (var x in part.FindModelTransforms(t.Trim()))
                        meshes.AddRange(x.GetComponentsInChildren<Renderer>());
                }
            }
            foreach (var r in meshes) {
                var copies = r.materials;                                   // renderer material getters hand back fresh instances
                // Every instance is kept for destruction, including those without emission.
                instances.AddRange(copies);
                foreach (var m in copies)
                    if (m != null && m.HasProperty(EmissiveId) && !mats.Contains(m)) mats.Add(m);
            }

            // the model's own animations are stopped and switched off
            if (stopAnimations) {
                // The model's animations are stopped and disabled, not just paused, so they cannot
                // fight the spin and swing below.
                foreach (var c in part.FindModelComponents<Animation>()) { c.playAutomatically = false; c.Stop(); c.enabled = false; }
            }

            if (!string.IsNullOrEmpty(spinTransform)) spin = part.FindModelTransform(spinTransform);
            if (!string.IsNullOrEmpty(swingTransform)) {
                swing = part.FindModelTransform(swingTransform);
                if (swing != null) swingRest = swing.localRotation;
            }
            if (followed == null)
                Log.Warn(part.partInfo?.title + ": ModuleFFWStateGlow found no module with a state to show" + (string.IsNullOrEmpty(source) ? "" : " (" + source + ")") + ".");
        }

        private void Update() {
            float target = followed != null ? Mathf.Clamp01(followed.Activity) : 0f;     // null reads as asleep
            // The first frame jumps straight to the activity. After that a full 0 to 1 change
            // takes ease seconds: 0.4 s means 2.5 per second. The 0.01 floor keeps an ease of 0 or
            // below from dividing by zero.
            level = level < 0 ? target : Mathf.MoveTowards(level, target, Time.deltaTime / Mathf.Max(0.01f, ease));

            if (spin != null)
                spin.localRotation *= Quaternion.AngleAxis(Mathf.Lerp(idleSpin, activeSpin, level) * Time.deltaTime, spinAxis);

            if (swing != null) {
                // one pitch relative to the pose it was authored in, run backwards and forwards by the level: re-applying cannot accumulate
                swing.localRotation = swingRest * Quaternion.AngleAxis(swingAngle * level, swingAxis);
            }

            if (mats.Count == 0) return;
            phase += Time.deltaTime;
            float g = Mathf.Lerp(idleGlow, activeGlow, level);
            if (blinkRate > 0) {
                // on or off, and nothing between
                g = Mathf.Lerp(idleGlow, g, Mathf.Repeat(phase * blinkRate, 1f) < 0.5f ? 1f : 0f);
            } else {
                // The depth scales with level, so an idle light does not pulse. At level 1 with
                // depth 0.2, g swings between 0.8 and 1.0 of itself; 6.2831855 is 2π.
                g *= 1 - pulseDepth * level * (0.5f + 0.5f * Mathf.Sin(6.2831855f * pulseRate * phase));
            }
            float since = followed != null && followed.LastEvent >= 0 ? Time.time - followed.LastEvent : float.MaxValue;   // a negative stamp means it never fired
            if (since >= 0 && since < flashSeconds)                                       // a stamp ahead of the scene's clock is ignored
                g = Mathf.Max(g, flashGlow * (1 - since / flashSeconds));

            // The colour is blended from idle to active and then scaled, and alpha is reset to 1
            // because the scaling affects it too.
            var c = Color.Lerp(off, on, level) * g;
            c.a = 1;
            foreach (var m in mats) if (m != null) m.SetColor(EmissiveId, c);
        }

        private void OnDestroy() {
            // Every copy made in OnStart is destroyed here, not just the emissive ones.
            foreach (var m in instances) if (m != null) Destroy(m);
        }
    }
}
