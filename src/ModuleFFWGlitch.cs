using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// Random micro jitter on a group of transforms, like a reality bug,
    /// plus a glitch shader overlay drawn over the part.
    /// </summary>
    public class ModuleFFWGlitch : PartModule
    {
        /// <summary>A transform name; every mesh or group with this name is a glitch target.</summary>
        [KSPField] public string transformName = "glitch";

        /// <summary>Maximum offset in metres.</summary>
        [KSPField] public float distance = 0.03f;

        /// <summary>Maximum rotation in degrees.</summary>
        [KSPField] public float angle = 6f;

        /// <summary>Shortest gap between two glitch events, in seconds.</summary>
        [KSPField] public float minGap = 0.04f;

        /// <summary>Longest gap between two glitch events, in seconds.</summary>
        [KSPField] public float maxGap = 0.35f;

        /// <summary>How long a single glitch lasts, in seconds.</summary>
        [KSPField] public float minHold = 0.03f;
        [KSPField] public float maxHold = 0.12f;

        /// <summary>Chance that a glitch event hits more than one piece.</summary>
        [KSPField] public float burst = 0.3f;

        /// <summary>Multiplier applied before the missile has been fired (0..1).</summary>
        [KSPField] public float idleScale = 0.4f;

        /// <summary>
        /// Shortest and longest gap between glitch events before the missile
        /// has been fired, in seconds.
        /// </summary>
        [KSPField] public float idleMinGap = 0.5f;
        [KSPField] public float idleMaxGap = 2.5f;

        /// <summary>Ghost offset passed to the overlay shader.</summary>
        [KSPField] public float ghostDistance = 0.04f;

        /// <summary>Ghost strength of the overlay before the missile has been fired; it rises to 1 once fired.</summary>
        [KSPField] public float idleGhost = 0.35f;

        /// <summary>Quantisation steps passed to the overlay shader.</summary>
        [KSPField] public float ghostSteps = 7f;

        static readonly int GlitchId = Shader.PropertyToID("_Glitch");

        readonly List<Piece> pieces = new List<Piece>();
        PartModule missile;
        PartOverlay overlay;
        float next;
        float seed;
        float ghost;

        class Piece
        {
            public Transform T;
            public Vector3 Pos;
            public Quaternion Rot;
            public float Until;     // when the current displacement ends
        }

        public override void OnStart(StartState state)
        {
            foreach (Transform t in part.FindModelTransforms(transformName))
            {
                pieces.Add(new Piece { T = t, Pos = t.localPosition, Rot = t.localRotation, Until = -1f });
            }
            if (pieces.Count == 0) Log.Warn(part.partInfo?.title + ": ModuleFFWGlitch: no transform " + transformName + ".");

            // The overlay: the glitch shader drawn over the part, in flight
            // and in the editor.
            if (!HighLogic.LoadedSceneIsFlight && !HighLogic.LoadedSceneIsEditor) return;
            // Nothing has fired yet, so the first event uses the idle gap.
            next = Time.time + Random.Range(idleMinGap, idleMaxGap);
            // A per-part seed keeps overlays on different parts from moving in step.
            seed = Random.value * 100f;
            ghost = idleGhost;
            FfwShaders.Load();
            if (FfwShaders.Glitch != null)
            {
                overlay = new PartOverlay(part, FfwShaders.Glitch, "FFW kraken glitch", true);
                // An overlay with nothing to draw on is dropped, so Update skips the shader work.
                if (overlay.Empty)
                {
                    overlay.Destroy();
                    overlay = null;
                }
            }

            if (!HighLogic.LoadedSceneIsFlight) return;
            Bda.Init();
            missile = Bda.FindMissile(part);
        }

        void Update()
        {
            // This is polled every frame. In the editor missile is null, so the glitch always
            // stays idle there.
            bool armed = missile != null && Bda.MissileFired(missile);

            if (overlay != null)
            {
                // The ghost moves 2 units per second toward its target, so rising from 0.35 to 1
                // takes about 0.33 s.
                ghost = Mathf.MoveTowards(ghost, armed ? 1f : idleGhost, Time.deltaTime * 2f);
                // Strength, seed, offset and steps are packed into the single _Glitch vector.
                overlay.Block.SetVector(GlitchId, new Vector4(ghost, seed, ghostDistance, ghostSteps));
                overlay.Apply();
            }

            if (pieces.Count == 0) return;
            float now = Time.time;

            foreach (Piece p in pieces)
            {
                // Expired holds are restored from the pose captured at start before new ones are
                // chosen. New offsets are also built from Pos/Rot, so displacements never pile up.
                if (p.Until >= 0 && now >= p.Until && p.T != null)
                {
                    p.T.localPosition = p.Pos;
                    p.T.localRotation = p.Rot;
                    p.Until = -1f;
                }
            }

            if (now < next) return;
            float amount = armed ? 1f : idleScale;
            next = now + (armed ? Random.Range(minGap, maxGap) : Random.Range(idleMinGap, idleMaxGap));

            int count = 1;
            // One piece is always hit. Each extra piece is added with half the previous chance, up
            // to pieces.Count. With burst 0.3, P(2 or more) = 0.3 and P(3 or more) = 0.045.
            for (float chance = burst; count < pieces.Count && Random.value < chance; count++, chance *= 0.5f) { }

            for (int i = 0; i < count; i++)
            {
                // Pieces are drawn with replacement, so one piece can be hit twice and count is
                // only an upper bound.
                Piece p = pieces[Random.Range(0, pieces.Count)];
                if (p.T == null) continue;
                float a = angle * amount;
                p.T.localPosition = p.Pos + Random.insideUnitSphere * distance * amount;
                p.T.localRotation = p.Rot * Quaternion.Euler(
                    Random.Range(-a, a), Random.Range(-a, a), Random.Range(-a, a) * 2f);
                p.Until = now + Random.Range(minHold, maxHold);
            }
        }

        void OnDestroy()
        {
            // The overlay has to be released here, or it outlives the part.
            if (overlay != null)
            {
                overlay.Destroy();
                overlay = null;
            }
        }
    }
}
