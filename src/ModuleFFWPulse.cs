using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// Gibber-plasma gland: the flesh swells and glows in a double beat, faster and brighter
    /// once its missile has been fired.
    /// </summary>
    public class ModuleFFWPulse : PartModule
    {
        [KSPField] public string transformName = "flesh";
        /// <summary>Seconds per gentle pulse cycle before firing.</summary>
        [KSPField] public float period = 1.5f;
        /// <summary>Fraction the flesh grows/shrinks over a gentle pulse.</summary>
        [KSPField] public float scale = 0.05f;
        [KSPField] public string color = "255, 40, 30, 255";
        /// <summary>Emission multiplier before firing.</summary>
        [KSPField] public float idleGlow = 0.8f;
        /// <summary>Emission multiplier once fired.</summary>
        [KSPField] public float firedGlow = 1.6f;

        static readonly int EmissiveId = Shader.PropertyToID("_EmissiveColor");

        Transform beating;
        Vector3 baseScale;
        PartModule missile;
        Color colour;
        readonly List<Material> mats = new List<Material>();
        readonly List<Material> instances = new List<Material>();
        float offset;

        public override void OnStart(StartState state)
        {
            // No scene check. The gland beats in the editor too, at the idle rate, since no
            // missile is looked up there.
            colour = Visuals.ToColor(Core.Rgba.Parse(color, new Core.Rgba(1f, 0.15f, 0.1f, 1f)));
            beating = part.FindModelTransform(transformName);
            if (beating == null)
            {
                Log.Warn(part.partInfo?.title + ": ModuleFFWPulse: no transform " + transformName + ".");
                return;
            }
            baseScale = beating.localScale;
            foreach (var r in beating.GetComponentsInChildren<Renderer>())
                foreach (var m in Instanced(r))
                    if (m != null && m.HasProperty(EmissiveId)) mats.Add(m);
            // In the range 0 to period.
            offset = Random.value * period; // glands don't beat in phase
            if (HighLogic.LoadedSceneIsFlight)
            {
                Bda.Init();
                missile = Bda.FindMissile(part);
            }
        }

        // A double beat: a quick swell-and-fall, then a weaker second one.
        static float Beat(float phase)
        {
            // Two Gaussian bumps: full height at 0.08 of the cycle, 0.6 high at 0.28, and near
            // zero for the rest.
            var a = (phase - 0.08f) / 0.06f;
            var b = (phase - 0.28f) / 0.07f;
            return Mathf.Exp(-a * a) + 0.6f * Mathf.Exp(-b * b);
        }

        void Update()
        {
            if (beating == null) return;
            var fired = missile != null && Bda.MissileFired(missile);
            // Firing halves the period, so the default 1.5 s beats every 0.75 s.
            var t = period * (fired ? 0.5f : 1f);
            var b = Beat(Mathf.Repeat(Time.time + offset, t) / t);
            // At the peak the default scale grows the flesh by 5%.
            beating.localScale = baseScale * (1f + scale * b);
            // Brighter once it has been fired.
            var glow = (fired ? firedGlow : idleGlow) * (0.6f + 0.4f * b);
            // The glow swings between 0.6 and 1.0 of the multiplier with the beat.
            var c = colour * glow;
            // Multiplying the colour scales alpha too, so it is reset.
            c.a = 1f;
            foreach (var m in mats) if (m != null) m.SetColor(EmissiveId, c);
        }

        // Own this part's materials (renderer.materials clones the shared one) and track
        // them, so OnDestroy can clean up the clones.
        IEnumerable<Material> Instanced(Renderer r)
        {
            var m = r.materials;
            instances.AddRange(m);
            return m;
        }

        void OnDestroy()
        {
            foreach (var m in instances) if (m != null) Object.Destroy(m);
        }
    }
}
