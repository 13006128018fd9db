using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>Makes a part's glow-enabled panels gently glow once its missile fires,
    /// pulse while lit, then optionally fade back out.</summary>
    public class ModuleFFWArmGlow : PartModule
    {
        [KSPField]
        public string color = "90, 165, 255, 255";

        /// <summary>Seconds after firing before the glow starts to come on.</summary>
        [KSPField]
        public float armDelay = 1f;

        /// <summary>How long the brightening takes, in seconds.</summary>
        [KSPField]
        public float rampSeconds = 0.6f;

        /// <summary>Glow before firing, 0 to leave the panel fully dark.</summary>
        [KSPField]
        public float idleGlow;

        /// <summary>If above zero, the panel fades out this many seconds after the glow
        /// starts (plus a ramp); 0 keeps it lit for good.</summary>
        [KSPField]
        public float offAfter;

        [KSPField]
        public float pulseRate = 0.8f;

        [KSPField]
        public float pulseDepth = 0.25f;

        private static readonly int EmissiveId = Shader.PropertyToID("_EmissiveColor");

        private readonly List<Material> mats = new List<Material>();
        /// <summary>
        /// Holds every instanced copy, including those without an emissive channel, so OnDestroy
        /// can destroy them all.
        /// </summary>
        private readonly List<Material> instances = new List<Material>();
        private PartModule missile;
        private Color colour;
        private float firedAt = -1f;

        public override void OnStart(StartState state)
        {
            colour = Visuals.ToColor(Core.Rgba.Parse(color, new Core.Rgba(0.35f, 0.65f, 1f, 1f)));

            // Collect every material with the emissive channel so the main body glows
            // as well as the panels.
            foreach (var r in part.FindModelComponents<Renderer>())
            {
                foreach (var m in Instanced(r))
                {
                    if (m != null && m.HasProperty(EmissiveId)) mats.Add(m);
                }
            }

            // Applied in every scene, including the editor, before the flight-only setup.
            SetGlow(idleGlow);

            if (!HighLogic.LoadedSceneIsFlight) return;
            Bda.Init();
            missile = Bda.FindMissile(part);
        }

        private void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight || missile == null || mats.Count == 0) return;
            if (firedAt < 0f)
            {
                if (!Bda.MissileFired(missile)) return;
                firedAt = Time.time;
            }

            // t counts from the end of the arm delay, not from the shot.
            float t = Time.time - firedAt - armDelay;
            if (t < 0f) return;

            // The pulse swings between 1 - 2 * pulseDepth and full glow.
            float pulse = 1f - pulseDepth + pulseDepth * Mathf.Sin(2f * Mathf.PI * pulseRate * t);
            // Ramps from idleGlow up to the pulse over rampSeconds. The 0.01 floor keeps a zero
            // ramp from dividing by zero.
            float g = Mathf.Lerp(idleGlow, pulse, Mathf.Clamp01(t / Mathf.Max(0.01f, rampSeconds)));

            if (offAfter > 0f && t > offAfter)
            {
                // Fades linearly to zero over another rampSeconds after offAfter.
                g *= 1f - Mathf.Clamp01((t - offAfter) / Mathf.Max(0.01f, rampSeconds));
                if (t > offAfter + rampSeconds)
                {
                    SetGlow(0f);
                    // Emptying the list makes Update return early from then on. The copies stay in
                    // instances, so they are still destroyed.
                    mats.Clear();
                    return;
                }
            }

            SetGlow(g);
        }

        private void SetGlow(float k)
        {
            // Only the brightness scales; alpha is held at 1.
            Color c = colour * k;
            c.a = 1f;
            foreach (var m in mats)
            {
                if (m != null) m.SetColor(EmissiveId, c);
            }
        }

        private IEnumerable<Material> Instanced(Renderer r)
        {
            // Instance so we never touch the shared material, then drive the copies.
            var mtls = r.materials;
            // Reading Renderer.materials hands back per-renderer copies. They are kept here so
            // they can be destroyed with the part.
            instances.AddRange(mtls);
            return mtls;
        }

        private void OnDestroy()
        {
            foreach (var m in instances)
            {
                if (m != null) Destroy(m);
            }
        }
    }
}
