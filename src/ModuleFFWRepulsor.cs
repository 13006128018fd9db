using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// A repulsor beam that pushes or pulls, switched from the part's window or with an action:
    /// the sign of the BDArmory weapon's impulse is kept matching <see cref="pull"/> every physics step.
    /// </summary>
    public class ModuleFFWRepulsor : PartModule
    {
        PartModule weapon;
        /// <summary>
        /// Never negative; the sign comes from pull.
        /// </summary>
        float magnitude;

        /// <summary>
        /// True to pull whatever the beam holds toward the emitting part, false to push it away.
        ///
        /// Persisted with the rest of the vessel, so a design toggled to pull stays that
        /// way wherever it flies.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true,
            guiName = "Beam"), UI_Toggle(disabledText = "Push", enabledText = "Pull",
            scene = UI_Scene.All, affectSymCounterparts = UI_Scene.All)]
        public bool pull;

        [KSPAction("Toggle push/pull")]
        public void ToggleAction(KSPActionParam param)
        {
            pull = !pull;
        }

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            Bda.Init();
            Vfxr.Init();
            weapon = Bda.FindWeapon(part);
            magnitude = Mathf.Abs(Bda.GetImpulse(weapon));
        }

        public override string GetInfo()
        {
            return "<b>Repulsor:</b> pushes or pulls (switch it in the part's window) whatever the beam holds, hard enough to spin a craft out of control or tear wings off.";
        }

        // Applied in the (physics-rate) FixedUpdate so the struck vessel sees exactly one
        // well-defined push or pull per step, not whatever the overall frame rate happens to be.
        public void FixedUpdate()
        {
            if (weapon == null) return;
            var want = pull ? -magnitude : magnitude;
            // Written only when the impulse differs, which also restores it after anything else
            // changes its sign or size.
            if (Bda.GetImpulse(weapon) != want) Bda.SetImpulse(weapon, want);
        }

        /// <summary>
        /// Most bright "lens" points drawn along the beam; there is one per four lens radii of
        /// beam length, and at least one.
        /// </summary>
        [KSPField] public int lenses = 5;
        /// <summary>
        /// Radius of each lens, in metres.
        /// </summary>
        [KSPField] public float lensRadius = 7f;
        /// <summary>
        /// Glow strength of each lens.
        /// </summary>
        [KSPField] public float lensStrength = 0.35f;

        // Lens points spaced evenly along the weapon's beam.
        void LateUpdate()
        {
            if (weapon == null || !Bda.LaserBeam(weapon, out var origin, out var limit)) return;
            // One lens per four radii of beam, from 1 up to lenses. A 100 m beam with 7 m lenses
            // gives ceil(100 / 28) = 4.
            var n = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(origin, limit) / (lensRadius * 4f)), 1, lenses);
            for (var i = 0; i < n; i++)
            {
                // Centred in equal slices: 4 lenses sit at 0.125, 0.375, 0.625 and 0.875 of the
                // way.
                var k = (i + 0.5f) / n;
                // A slight shimmer so it doesn't read as a fixed wireframe marker
                var jitter = 0.85f + 0.15f * Mathf.Sin(Time.time * 9f + i * 1.7f);
                // Strength varies between 0.7 and 1.0 of lensStrength, with each lens offset in
                // phase by its index.
                Vfxr.LensCore(Vector3.Lerp(origin, limit, k), lensRadius, lensStrength * jitter, 0f, 0f, 0f);
            }
        }
    }
}
