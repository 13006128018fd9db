using UnityEngine;

namespace FarFutureWeaponry
{
    /// Ionised gas left behind a missile, as a ribbon that fades from where the rocket
    /// burns. Built in C# as a mesh ribbon rather than a particle prefab.
    public class ModuleFFWTrail : PartModule
    {
        /// How bright and crackly the gas is. flicker is how hard the intensity bounces;
        /// crackle is how far the line inside the ribbon scatters, in metres.
        [KSPField] public float flicker = 0f, crackle = 0f;
        /// How long the trail keeps forming after the missile fired; zero forms it
        /// the whole flight.
        [KSPField] public float seconds = 0f;

        [KSPField] public string color = "255, 255, 255, 255";
        [KSPField] public float width = 1f, fade = 1.5f, spacing = 5f;
        [KSPField] public string trailTransform = "exhaustTransform";

        /// <summary>
        /// -1 until the missile first fires.
        /// </summary>
        float firedAt = -1f;
        PartModule missile;
        RibbonTrail trail;
        bool ended, hidden;

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            Bda.Init();
            missile = Bda.FindMissile(part);
        }

        /// Drops the trail at once and forms no new one.
        public void Hide()
        {
            hidden = true;
            if (trail != null) Destroy(trail.gameObject);
            trail = null;
        }

        void Update()
        {
            // With seconds set, the trail is left to fade after that long, and ended stops any new
            // one.
            if (trail != null && seconds > 0f && Time.time - firedAt > seconds)
            {
                trail.Detach(); trail = null; ended = true;  // the ribbon fades behind it
            }
            // Hide and an elapsed window both block new trails for good; Restart only clears the
            // current one.
            if (hidden || ended || trail != null || missile == null || !Bda.MissileFired(missile)) return;
            firedAt = Time.time;
            Visuals.KeepParticlesInFrame(part);
            // Falls back to the part's own transform when the name is empty or not found.
            Transform at = string.IsNullOrEmpty(trailTransform) ? null : part.FindModelTransform(trailTransform);
            trail = RibbonTrail.Create(at != null ? at : part.transform,
                Visuals.ToColor(FarFutureWeaponry.Core.Rgba.Parse(color, new FarFutureWeaponry.Core.Rgba(1f, 1f, 1f, 1f))),
                width, fade, spacing, flicker, crackle);
        }

        /// Leaves the current trail to fade; the next firing forms a new one.
        public void Restart()
        {
            if (trail != null) trail.Detach();
            trail = null;
        }

        /// <summary>
        /// The ribbon is its own unparented object, so detaching lets it fade after the part is
        /// gone.
        /// </summary>
        void OnDestroy() { if (trail != null) trail.Detach(); }
    }
}
