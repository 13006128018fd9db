/*
 * Turns a part into a field warhead. The effect string is parsed into a FieldKind, and Spec packs
 * the configured radius, acceleration, duration, blast and ring speed into a FieldSpec. That spec
 * is used for the editor text, for FieldManager.Prepare in OnStart and for the detonation itself.
 * In flight, OnStart also applies an optional look and subscribes to part deaths. Detonation can
 * start from that event or from OnDestroy, and it is guarded so it goes off at most once, and only
 * when Bda.Detonated confirms the part went off. FieldManager.Instance then receives the
 * detonation with the part's world position and vessel name.
 */
using System.Collections.Generic;
using FarFutureWeaponry.Core;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>A warhead that detonates as a gravity bomb, a black hole, the Blue Rinse,
    /// a seismic charge or a tachyon field, depending on its effect field.</summary>
    public class ModuleFFWBomb : PartModule
    {
        /// <summary>
        /// An empty value keeps the part's own look; any other value is passed to Vfxr.SetPartLook
        /// in flight.
        /// </summary>
        [KSPField] public string look = "";
        /// <summary>
        /// Parsed by FieldSpec.Parse on each use to pick the info text, the field visibility and
        /// the detonation kind.
        /// </summary>
        [KSPField] public string effect = "none";

        [KSPField] public float radius = 300f;
        [KSPField] public float accelG = 6f;
        [KSPField] public float duration = 3f;

        [KSPField] public string blastModelPath = "FarFutureWeaponry/FX/Hits/gravityBlast";
        [KSPField] public string blastSoundPath = "FarFutureWeaponry/Sounds/explode1";

        [KSPField] public string flashColor = "";

        /// <summary>How long the flash lasts, in seconds.</summary>
        [KSPField] public float flashSeconds = 1.5f;
        [KSPField] public float innerRadius;
        [KSPField] public float blastTnt;

        [KSPField] public float flashRadius;
        [KSPField] public bool shatter;

        [KSPField] public float empRadius;
        [KSPField] public float ecDrain;
        [KSPField] public float killCrewRadius;
        [KSPField] public float krakenRadius;
        [KSPField] public float fleshRadius;

        [KSPField] public float breakRadius;
        [KSPField] public float breakMass = 0.05f;
        [KSPField] public float slowFactor = 1f;

        [KSPField] public float hitRadius;

        /// <summary>
        /// Persistent and adjustable from 5 to 60 s, but only shown for Tachyon. Spec clamps it to
        /// 5–60 again, so a saved value of 90 detonates as 60.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true,
            guiName = "Freeze time", guiUnits = " s")]
        [UI_FloatRange(minValue = 5f, maxValue = 60f, stepIncrement = 1f, scene = UI_Scene.All, affectSymCounterparts = UI_Scene.All)]
        public float freezeSeconds = 10f;
        [KSPField] public float slowSeconds;
        [KSPField] public float rustAmount;
        [KSPField] public float hitDamage;
        [KSPField] public float ringSpeed = 400f;
        [KSPField] public float ringDamage = 4000f;
        [KSPField] public float ringThickness = 6f;
        [KSPField] public float antennaSeconds = 30f;
        [KSPField] public string arcColor = "100, 230, 255, 255";
        [KSPField] public string waveColor = "255, 30, 30, 255";
        [KSPField] public float krakenSeconds = 3f;
        [KSPField] public float krakenDetach = 0.2f;
        [KSPField] public float krakenAngle = 180f;
        [KSPField] public float krakenShift = 0.5f;

        /// <summary>
        /// Set only once the detonation has passed every check, so later calls to Fire return at
        /// once.
        /// </summary>
        private bool fired;
        /// <summary>
        /// Tracks the onPartDie subscription, which is only made in flight, so OnDestroy removes
        /// only what was added.
        /// </summary>
        private bool subscribed;

        public override void OnStart(StartState state)
        {
            // Only Tachyon shows its adjustable freeze time.
            bool isTachyon = FieldSpec.Parse(effect) == FieldKind.Tachyon;
            // Set before the flight check so the editor window is hidden or shown too.
            Fields["freezeSeconds"].guiActive = isTachyon;
            Fields["freezeSeconds"].guiActiveEditor = isTachyon;

            if (!HighLogic.LoadedSceneIsFlight) return;
            Bda.Init();
            Vfxr.Init();
            if (!string.IsNullOrEmpty(look))
                Vfxr.SetPartLook(part, look);
            // Prepare gets a spec built the same way as the one used at detonation.
            FieldManager.Prepare(Spec());
            GameEvents.onPartDie.Add(OnPartDie);
            subscribed = true;
        }

        public override string GetInfo()
        {
            // The text reports only the fields each kind uses; any other kind gives an empty
            // string.
            switch (Spec().Kind)
            {
                case FieldKind.Gravity:
                    return string.Format("<b>Gravity well:</b> pulls everything within {0:0} m at {1:0.#} g for {2:0.#} s, then a {3:0} kg TNT blast.",
                        radius, accelG, duration, blastTnt);
                case FieldKind.Warp:
                    return string.Format("<b>Black hole:</b> pulls everything within {0:0} m at {1:0.#} g for {2:0.#} s and destroys anything within {3:0} m.",
                        radius, accelG, duration, innerRadius);
                case FieldKind.Rinse:
                    return string.Format("<b>Blue Rinse:</b> every Kerbal within {0:0} m dies. No other damage.", radius);
                case FieldKind.Seismic:
                    return string.Format("<b>Seismic charge:</b> a flat ring of energy spreads out to {0:0} m, doing {1:0} damage to everything it passes through, and nothing above or below it.",
                        radius, ringDamage);
                case FieldKind.Tachyon:
                    return string.Format("<b>Tachyon field:</b> time stops for every craft within {0:0} m for {1:0} s (5 to 60, set in the part's window), then gives each its speed back. Craft with an active Tachyon-B-Gone are immune.",
                        radius, freezeSeconds);
                default:
                    return "";
            }
        }

        /// <summary>
        /// Built fresh on each call, so a freeze time changed in the part window is picked up at
        /// detonation. For Tachyon the Duration is the clamped freeze time; for every other kind it
        /// is the configured duration.
        /// </summary>
        private FieldSpec Spec()
        {
            var k = FieldSpec.Parse(effect);
            return new FieldSpec
            {
                Kind = k,
                Radius = radius,
                InnerRadius = innerRadius,
                AccelG = accelG,
                Duration = k == FieldKind.Tachyon ? Mathf.Clamp(freezeSeconds, 5f, 60f) : duration,
                BlastTntKg = blastTnt,
                RingSpeed = ringSpeed,
            };
        }

        /// <summary>
        /// The event fires for every part that dies, so the reference check keeps only this one.
        /// </summary>
        private void OnPartDie(Part p)
        {
            if (p == part) Fire();
        }

        private void Fire()
        {
            // Returns when the part is gone, outside flight, or while FieldManager reports a scene
            // change.
            if (fired || part == null || !HighLogic.LoadedSceneIsFlight || FieldManager.SceneChanging) return;
            // If the part did not detonate, fired stays false, so a later call such as the one
            // from OnDestroy can still try.
            if (!Bda.Detonated(part)) return;
            fired = true;

            var origin = part.transform.position;
            // Uses the part title when the part has no vessel.
            string vesselName = vessel != null ? vessel.vesselName : part.partInfo.title;
            Log.Info(part.partInfo.title + " detonated: effect " + effect + ", look '" + look + "'.");
            // With no FieldManager instance nothing is sent, even though fired is already set.
            FieldManager.Instance?.Detonation(this, Spec(), origin, vesselName);
        }

        private void OnDestroy()
        {
            // Unsubscribes first so the handler isn't left on the global event, then calls Fire to
            // cover destruction that did not come through onPartDie. If it did, the fired flag
            // stops a second detonation.
            if (subscribed) { GameEvents.onPartDie.Remove(OnPartDie); subscribed = false; }
            Fire();
        }
    }
}
