using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// A phase-blur overlay on the part, strengthening once its missile has fired and as it closes on its target.
    /// </summary>
    public class ModuleFFWPhaseBlur : PartModule
    {
        [KSPField] public string color = "80, 225, 255, 255";
        /// <summary>Blur while the missile hasn't been fired.</summary>
        [KSPField] public float idleStrength = 0.3f;
        /// <summary>Blur once it has fired and its target is still beyond <see cref="closeFrom"/>.</summary>
        [KSPField] public float firedStrength = 0.8f;
        /// <summary>Blur right up close to/past the phase threshold.</summary>
        [KSPField] public float closeStrength = 1.6f;
        /// <summary>Distance to the target (m) at which the closing-in ramp starts; it peaks at the phase threshold.</summary>
        [KSPField] public float closeFrom = 1000f;
        /// <summary>Ghost offset, passed to the blur shader.</summary>
        [KSPField] public float ghostDistance = 0.45f;

        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int BlurId = Shader.PropertyToID("_Blur");

        PartOverlay overlay;
        PartModule missile;
        ModuleFFWSeeker seeker;
        ModuleFFWPhase phase;
        float seed;
        float strength;

        public override void OnStart(StartState state)
        {
            // Also drawn in the editor, where no missile is looked up and the blur stays at
            // idleStrength.
            if (!HighLogic.LoadedSceneIsFlight && !HighLogic.LoadedSceneIsEditor) return;
            FfwShaders.Load();
            if (FfwShaders.PhaseBlur == null) return;
            overlay = new PartOverlay(part, FfwShaders.PhaseBlur, "FFW phase blur", true);
            // A part with nothing to draw the overlay on drops it, and Update then does nothing.
            if (overlay.Empty)
            {
                overlay.Destroy();
                overlay = null;
                return;
            }
            overlay.Block.SetColor(ColorId,
                Visuals.ToColor(Core.Rgba.Parse(color, new Core.Rgba(0.3f, 0.88f, 1f, 1f))));
            // A per-part value passed to the shader in the blur vector.
            seed = Random.value * 100f;
            strength = idleStrength;
            if (HighLogic.LoadedSceneIsFlight)
            {
                Bda.Init();
                missile = Bda.FindMissile(part);
                seeker = part.FindModuleImplementing<ModuleFFWSeeker>();
                phase = part.FindModuleImplementing<ModuleFFWPhase>();
            }
        }

        void Update()
        {
            if (overlay == null) return;
            // How far this is from phasing out: idle, then fired, then closing in as the
            // target gets near (the seeker knows which target it is).
            var target = idleStrength;
            if (missile != null && Bda.MissileFired(missile))
            {
                target = firedStrength;
                var t = seeker != null ? seeker.Target : null;
                if (t != null && t.loaded)
                {
                    // Falls back to 100 m, the phase module's default range, when the part has no
                    // phase module.
                    var threshold = phase != null ? phase.teleportRange : 100f;
                    var d = Vector3.Distance(part.transform.position, t.CoM);
                    // With closeFrom 1000 m and threshold 100 m, 550 m away gives (1000 − 550) /
                    // 900 = 0.5, so blur 1.2 between 0.8 and 1.6. Max(1, …) keeps the divisor
                    // positive if closeFrom isn't beyond the threshold.
                    target = Mathf.Lerp(firedStrength, closeStrength,
                        Mathf.Clamp01((closeFrom - d) / Mathf.Max(1f, closeFrom - threshold)));
                }
            }
            // Moves at most 1.5 per second, so idle 0.3 to fired 0.8 takes about a third of a
            // second.
            strength = Mathf.MoveTowards(strength, target, Time.deltaTime * 1.5f);
            overlay.Block.SetVector(BlurId, new Vector4(strength, seed, ghostDistance, 0f));
            overlay.Apply();
        }

        void OnDestroy()
        {
            overlay?.Destroy();
            overlay = null;
        }
    }
}
