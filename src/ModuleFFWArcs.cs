/*
 * Draws flickering, jagged line arcs at a model transform once the part's missile has fired and an
 * arming delay has passed. OnStart finds the transform and the missile and parses the colour.
 * Update polls the fired state, records the firing time once, builds the line renderers on the
 * first armed frame, then redraws each arc with new random points every frame. All the arcs share
 * one material, which OnDestroy releases.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>Random jagged white-blue arcs over the dish of a missile,
    /// flickering once it has fired.</summary>
    public class ModuleFFWArcs : PartModule
    {
        [KSPField]
        public string nodeTransform = "arcNode";

        [KSPField]
        public string color = "120, 190, 255, 255";

        [KSPField]
        public float armDelay = 1f;

        /// <summary>Length of the whole arc, in metres.</summary>
        [KSPField]
        public float length = 0.45f;

        [KSPField]
        public float width = 0.02f;

        [KSPField]
        public int arcs = 4;

        private Transform node;
        private PartModule missile;
        private Material mat;
        private Color colour;
        /// <summary>
        /// Negative means not yet fired; Update sets it once to Time.time and never resets it.
        /// </summary>
        private float firedAt = -1f;

        private readonly List<LineRenderer> lines = new List<LineRenderer>();

        /// <summary>
        /// Vertices per arc, which gives Points - 1 = 6 steps between them.
        /// </summary>
        private const int Points = 7;

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            node = part.FindModelTransform(nodeTransform);
            Bda.Init();
            missile = Bda.FindMissile(part);
            colour = Visuals.ToColor(Core.Rgba.Parse(color, new Core.Rgba(0.5f, 0.75f, 1f, 1f)));
        }

        private void Build()
        {
            // One additive material, tinted at half the colour and half alpha, shared by every
            // arc.
            mat = Visuals.Additive(Visuals.White, new Color(colour.r * 0.5f, colour.g * 0.5f, colour.b * 0.5f, 0.5f));
            for (int i = 0; i < arcs; i++)
            {
                var go = new GameObject("FFW arc");
                // Parenting with worldPositionStays false puts each arc at the node's origin, and
                // useWorldSpace false makes the positions below local to the node.
                go.transform.SetParent(node, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;
                lr.positionCount = Points;
                lr.sharedMaterial = mat;
                lr.widthMultiplier = width;
                lr.numCapVertices = 0;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lines.Add(lr);
            }
        }

        private void Update()
        {
            // Outside flight OnStart returns early and leaves these null, so the module stays
            // inert; the same happens when the transform or the missile isn't found.
            if (node == null || missile == null) return;
            if (firedAt < 0f)
            {
                if (!Bda.MissileFired(missile)) return;
                firedAt = Time.time;
            }
            if (Time.time - firedAt < armDelay) return;
            // Lines are only built on the first armed frame, so nothing is created for a missile
            // that never fires.
            if (lines.Count == 0) Build();

            foreach (var lr in lines)
            {
                if (lr == null) continue;

                // Flicker: an arc is sometimes on, sometimes not, so the dish crackles
                // rather than glowing steadily.
                bool on = Random.value < 0.6f;
                lr.enabled = on;
                if (!on) continue;

                // Each arc is its own jagged chain, radiating from the dish.
                Vector3 dir = (Vector3.up + Random.insideUnitSphere * 0.9f).normalized;
                Vector3 pos = Vector3.zero;
                // With the default length of 0.45 each step is 0.45 × (0.5 to 1.2) / 6, about
                // 0.0375 to 0.09 m, so the path runs 0.225 to 0.54 m. The wobble bends it, so the
                // tip lands closer to the node than that.
                float step = length * Random.Range(0.5f, 1.2f) / (Points - 1);
                for (int i = 0; i < Points; i++)
                {
                    // The position is written before it is advanced, so the first vertex sits at
                    // the node and the last advance is never drawn.
                    lr.SetPosition(i, pos);
                    Vector3 wobble = Random.insideUnitSphere * 0.7f;
                    pos += (dir + wobble).normalized * step;
                }

                // Hot at the root, blue at the tip, and fading out towards the tip.
                float a = Random.Range(0.5f, 1f);
                lr.startColor = new Color(1f, 1f, 1f, a);
                // End alpha 0 fades the tip out. The root is white with a new random alpha every
                // frame, which adds to the flicker.
                lr.endColor = new Color(colour.r, colour.g, colour.b, 0f);
            }
        }

        private void OnDestroy()
        {
            // Releases the shared arc material when the module goes away.
            if (mat != null) Object.Destroy(mat);
        }
    }
}
