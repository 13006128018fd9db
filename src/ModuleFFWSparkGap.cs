using System.Collections.Generic;
using UnityEngine;
using FarFutureWeaponry.Core;

namespace FarFutureWeaponry {

    // A spark gap: short jagged lines drawn between nearby child marks of one transform, each gone when the next lot are drawn.
    // Any transform (by name) with marks on it, any colour, any rate.
    public class ModuleFFWSparkGap : PartModule {

        [KSPField] public string  pointsTransform = "sparkPoints";        // where the marks go (child transforms, two or more)
        [KSPField] public string color = "110, 190, 255, 255";  // Rgba.Parse form ("r,g,b[,a]", 0-255); default is a pale blue
        [KSPField] public float reach = 0.05f;        // only ever spark between marks this close (local metres)
        [KSPField] public float width = 0.0035f;      // thickness of a spark (local metres)
        [KSPField] public int idleSparks = 2;        // simultaneous sparks, charging
        [KSPField] public int firedSparks = 7;        // ...once the missile has been fired
        [KSPField] public float hold = 0.06f;      // seconds each spark is drawn for before a new one is picked

        private const int Kinks = 6;

        private Transform root;
        private Material mat;
        private PartModule missile;
        private Color colour;
        private readonly List<Vector3> points = new List<Vector3>();
        private readonly List<List<int>> near = new List<List<int>>();
        private readonly List<Spark> sparks = new List<Spark>();

        public override void OnStart(StartState state) {
            if (!HighLogic.LoadedSceneIsFlight && !HighLogic.LoadedSceneIsEditor) return;
            root = part.FindModelTransform(pointsTransform);
            if (root == null) { Log.Warn(part.partInfo?.title + ": ModuleFFWSparkGap: no transform " + pointsTransform + "."); return; }
            // Only direct children count, and their positions are read once, in the root's own
            // space.
            foreach (Transform t in root) points.Add(t.localPosition);
            for (int i = 0; i < points.Count; i++) {
                var ns = new List<int>();
                for (int j = 0; j < points.Count; j++)
                    if (j != i && (points[i] - points[j]).sqrMagnitude <= reach * reach) ns.Add(j);
                near.Add(ns);
            }
            // With fewer than two marks, root is cleared, and that keeps Update from doing
            // anything.
            if (points.Count < 2) { root = null; return; }
            colour = Visuals.ToColor(Rgba.Parse(color, new Rgba(0.45f, 0.75f, 1f, 1)));
            // The material carries 60% of the colour at alpha 0.6. Each spark's own brightness
            // comes from its vertex colour alpha.
            mat = Visuals.Additive(Visuals.White, new Color(colour.r * 0.6f, colour.g * 0.6f, colour.b * 0.6f, 0.6f));
            // The pool is sized for the larger count, so moving between charging and fired never
            // creates lines.
            for (int i = 0; i < Mathf.Max(idleSparks, firedSparks); i++) {
                var line = new GameObject("FFW spark") { layer = root.gameObject.layer };
                line.transform.SetParent(root, false);
                var lr = line.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;                 // points in the transform's own space
                lr.positionCount = Kinks;
                lr.sharedMaterial = mat;
                lr.widthMultiplier = width;
                lr.numCapVertices = 0;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.enabled = false;
                sparks.Add(new Spark { Line = lr, A = -1 });
            }
            if (HighLogic.LoadedSceneIsFlight) { Bda.Init(); missile = Bda.FindMissile(part); }
        }

        private void Update() {
            if (root == null) return;
            // Outside flight missile stays null, so there it always shows idleSparks.
            int want = (missile != null && Bda.MissileFired(missile)) ? firedSparks : idleSparks;
            for (int i = 0; i < sparks.Count; i++) {
                var s = sparks[i];
                if (s.Line == null) continue;
                // Pool slots past the wanted count stay off, and each live spark also blanks on
                // about a quarter of frames.
                if (i >= want || Random.value < 0.25f) { s.Line.enabled = false; continue; }      // mis-fire: the odd frame goes dark
                if (s.A < 0 || Time.time > s.Until) Pick(s);
                if (s.A < 0) { s.Line.enabled = false; continue; }
                Draw(s);
            }
        }

        // A pair of marks close to each other, in up to six tries.
        private void Pick(Spark s) {
            s.A = -1;
            // If all six tries land on marks with no neighbour, A stays -1. The spark is then
            // hidden and tried again next frame.
            for (int t = 0; t < 6; t++) {
                int a = Random.Range(0, points.Count);
                if (near[a].Count == 0) continue;
                s.A = a;
                s.B = near[a][Random.Range(0, near[a].Count)];
                // A hold of 0.06 gives each spark 0.03 to 0.09 s.
                s.Until = Time.time + hold * Random.Range(0.5f, 1.5f);       // they feel like jitter, not metronome strobing
                return;
            }
        }

        // The line between the two marks, bent sideways (and a little along the cylinder) at six points along it.
        private void Draw(Spark s) {
            Vector3 a = points[s.A], d = points[s.B] - a;
            float len = d.magnitude;
            Vector3 sideways = Vector3.Cross(d, Vector3.forward);          // off the line, in one plane through it
            // When the line runs along local forward the first cross product is zero, so up is
            // used instead.
            if (sideways.sqrMagnitude < 1e-10f) sideways = Vector3.Cross(d, Vector3.up);
            sideways.Normalize();
            for (int i = 0; i < Kinks; i++) {
                // This spreads the six points from t = 0 to t = 1. The 5 is Kinks - 1.
                float t = i / 5f;
                // The bow along forward is 0 at the ends and 35% of the length at the middle.
                Vector3 q = a + d * t + Vector3.forward * (Mathf.Sin(t * Mathf.PI) * len * 0.35f);
                // The end points stay on the marks. The inner four are pushed up to 18% of the
                // length sideways and up to 9% in any direction.
                if (i > 0 && i < 5) q += (sideways * Random.Range(-1f, 1f) + Random.insideUnitSphere * 0.5f) * len * 0.18f;
                s.Line.SetPosition(i, q);
            }
            var level = Random.Range(0.6f, 1f);     // not every spark is equally bright
            s.Line.startColor = s.Line.endColor = new Color(1f, 1f, 1f, level);
            s.Line.enabled = true;
        }

        private void OnDestroy() {
            foreach (var s in sparks) if (s.Line != null) Destroy(s.Line.gameObject);
            if (mat != null) Destroy(mat);
        }

        private sealed class Spark {
            public LineRenderer Line;
            public int A, B;
            public float Until;
        }
    }
}
