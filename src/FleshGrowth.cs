/*
 * Grows a procedural flesh coat on a game part and animates it every frame. Make gathers the
 * part's solid colliders and seats clumps on them by raycast. It adds blobs, clusters, cords and
 * tentacles, sometimes an eye, and, on the vessel's most central part, several giant arms. Each
 * builder records its transforms in lists that Update walks every frame. Update scales everything
 * by the smoothed Grown fraction, pulses emissive colour through one shared property block, leans
 * tentacles and arms along the vector from Flow, and turns eyes towards the camera. Prepare builds
 * the static material and meshes once, and Make calls it before any piece is created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    // A living flesh coating grown over a part. The flesh hangs off its own child transform, so it
    // can move, swell and glow while the part under it stays untouched. Each piece is seated by
    // raycast against the part's real collision geometry. Every surface shares one flesh material
    // and is driven only through a MaterialPropertyBlock.
    internal sealed class FleshGrowth : MonoBehaviour
    {
        /// <summary>
        /// A cached shader property ID. Update and Writhe change each renderer's emissive colour
        /// through the property block, so the shared material is never instanced.
        /// </summary>
        private static readonly int EmissiveId = Shader.PropertyToID("_EmissiveColor");

        // The vein colour. Specular shaders light through their emissive input, which is a sum
        // rather than a multiply, so it is kept low enough to still read dark in shadow.
        private static readonly Color Glow = new Color(0.4f, 0.03f, 0.05f, 1f);

        /// <summary>
        /// A piece that breathes. Size is its full-grown scale, Phase offsets its beat, Rate is the
        /// beat speed in radians per second, and Depth is the fraction by which a pulse swells it.
        /// </summary>
        private sealed class Lump
        {
            public Transform T;
            public Renderer R;
            public Vector3 Size;
            public float Phase;
            public float Rate;
            public float Depth;
        }

        /// <summary>
        /// Joints form a parent-to-child chain. Curl holds each joint's rest rotation, which Update
        /// uses for index 1 onward; joint 0 keeps the rotation it was built with. Bend is the
        /// smoothed 0 to 1 amount the tentacle yields to the flow.
        /// </summary>
        private sealed class Tentacle
        {
            public Transform[] Joints;
            public Renderer[] Rs;
            public Quaternion[] Curl;
            public float Phase;
            public float Speed;
            public float Swing;
            public float Rate;
            public float Flop;
            public float Bend;
        }

        /// <summary>
        /// BlinkStart starts far in the past, so Look sees no blink in progress until NextBlink is
        /// reached. Open is how many degrees the lids swing back from closed.
        /// </summary>
        private sealed class Eye
        {
            public Transform Socket;
            public Transform Ball;
            public Transform Upper;
            public Transform Lower;
            public float BlinkStart = -10f;
            public float NextBlink;
            public float Open = 55f;
        }

        // A long arm built from a chain of transforms. Knuckles are spheres the same diameter as
        // the segments at the joints, so they hide the seams.
        private sealed class Giant
        {
            /// <summary>
            /// Knuckles[0] is never filled; Knuckles[i] rides on joint i at the end of segment i-1,
            /// and Knuckles[Verts] is the tip. Len holds per-segment lengths summing to the arm
            /// length. LashStart begins far in the past, so Writhe's lash term is zero until the
            /// first scheduled lash.
            /// </summary>
            public Transform[] Joints;
            public Transform[] Segs;
            public Transform[] Knuckles;
            public Renderer[] Rs;
            public Renderer[] KRs;
            public float[] Len;
            public float Radius;
            public Quaternion Root;
            public float Phase;
            public float Speed;
            public float Swing;
            public float Coil;
            public float NextLash;
            public float LashStart = -100f;
            public float LashSign = 1f;
            public float Swallow;
        }

        /// <summary>
        /// The number of joints, and so of segments, in every giant arm.
        /// </summary>
        private const int Verts = 24;

        /// <summary>
        /// Static assets shared by every instance. Prepare fills each one only when it is null.
        /// </summary>
        internal static Material material;
        internal static Material eyeMaterial;
        internal static Mesh[] blobs;
        internal static Mesh segment;
        internal static Mesh eyeball;
        internal static Mesh lid;
        internal static Mesh knuckle;

        /// <summary>
        /// Update passes this through Mathf.SmoothStep, which clamps it to 0 to 1. At 0 the coat is
        /// shrunk to nothing, and at 1 it is full size.
        /// </summary>
        public float Grown;

        private readonly List<Giant> giants = new List<Giant>();
        private readonly List<Lump> lumps = new List<Lump>();
        private readonly List<Tentacle> tentacles = new List<Tentacle>();
        private readonly List<Eye> eyes = new List<Eye>();
        /// <summary>
        /// One block serves every renderer, because each SetColor is followed at once by
        /// SetPropertyBlock on the renderer it is meant for.
        /// </summary>
        private MaterialPropertyBlock mpb;
        private Transform root;
        private Part part;

        /// <summary>
        /// A rough measure of covered surface, summed from an estimate made by each builder.
        /// </summary>
        public float Area;

        /// <summary>
        /// A one-frame cache for Central, keyed by vessel and frame number, so the centroid search
        /// runs once per vessel per frame.
        /// </summary>
        private static Vessel centralOf;
        private static int centralFrame = -1;
        private static Part central;
        private static float centralRadius;

        // Grows clumps over a part's hull. `seed` picks the clumps, so different parts draw
        // different coats from the same recipe.
        public static FleshGrowth Make(Part p, int seed, float strength)
        {
            // A null part gets no growth and a null result.
            if (p == null) return null;
            // The shared meshes and material must exist before Piece and the builders use them.
            Prepare();

            // The whole layout comes from this generator, so the same seed on the same colliders
            // rebuilds the same coat.
            var rng = new System.Random(seed);

            // Every solid, enabled collider outside the camera's own volumes is a surface the
            // flesh may grow from.
            var cols = new List<Collider>();
            foreach (var c in p.GetComponentsInChildren<Collider>())
                if (c != null && c.enabled && !c.isTrigger && !Visuals.OnCamera(c))
                    cols.Add(c);

            // With no usable collider the bounds fall back to a half-unit box at the part, giving
            // a partSize of about 0.43.
            var seat = new Bounds(p.transform.position, Vector3.one * 0.5f);
            bool any = false;
            // The first collider replaces the fallback box rather than being merged into it, so
            // the half-unit box only counts when no collider qualifies.
            foreach (var c in cols) { if (!any) { seat = c.bounds; any = true; } else seat.Encapsulate(c.bounds); }
            // The floor keeps tiny parts from giving near-zero clumps. Any part whose bounds'
            // extents are shorter than 0.25 is treated as 0.25.
            float partSize = Mathf.Max(0.25f, seat.extents.magnitude);
            // Colliders filling a 2-unit cube give a partSize of 1.73 and a blob size of 0.52
            // times strength.
            float blob = Mathf.Clamp(partSize * 0.3f, 0.12f, 1.2f) * strength;

            // The holder is parented with worldPositionStays false, so it takes the part's own
            // position and rotation, and every piece below it lives in part-local space.
            var go = new GameObject("FFW Living Flesh");
            go.transform.SetParent(p.transform, false);
            var fg = go.AddComponent<FleshGrowth>();
            fg.root = go.transform;
            fg.part = p;
            fg.mpb = new MaterialPropertyBlock();

            var origin = p.transform.InverseTransformPoint(seat.center);
            // This is clamped to at least 1, so the chance below never divides by zero.
            int partCount = p.vessel != null ? Mathf.Max(1, p.vessel.parts.Count) : 1;
            // The chance falls as the ship grows. With 5 parts, 1.1 clamps to 0.6; with 20 parts
            // it is 0.275; with 100 parts, 0.055 rises to the floor of 0.09. A success adds one
            // extra pass that places an eye.
            bool giant = rng.NextDouble() < Mathf.Clamp(5.5f / partCount, 0.09f, 0.6f);

            // Between 2 and 6 ordinary clumps.
            int clumps = 2 + rng.Next(5);
            for (int i = 0; i < clumps + (giant ? 1 : 0); i++)
            {
                // The heading is drawn in part space and turned to world space for the raycast.
                var dir = p.transform.TransformDirection(RandomDir(rng));
                var start = p.transform.TransformPoint(origin);

                // Each piece is seated on the real geometry from just outside it, firing back
                // along its heading. A ray that starts inside a surface finds nothing.
                var at = start + dir * partSize * 0.5f;
                var n = dir;
                float best = float.MaxValue;
                // The ray starts partSize * 2 + 1 out and may travel exactly that far, so it can
                // reach back to the centre. The nearest hit over all colliders wins. With no hit
                // the piece keeps the fallback point half a part size out, facing along the
                // heading.
                var ray = new Ray(start + dir * (partSize * 2f + 1f), -dir);
                foreach (var c in cols)
                {
                    // Collider.Raycast tests only this collider, so the loop keeps whichever
                    // collider is hit closest to the ray's start.
                    if (c.Raycast(ray, out var h, partSize * 2f + 1f) && h.distance < best)
                    { best = h.distance; at = h.point; n = h.normal; }
                }
                var localAt = go.transform.InverseTransformPoint(at);
                // The rotation is read right to left: first a random spin about the local up axis,
                // then up turned onto the surface normal, then the result taken into the holder's
                // space.
                var rot = Quaternion.Inverse(go.transform.rotation)
                    * Quaternion.FromToRotation(Vector3.up, n)
                    * Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);

                // The extra pass, with index equal to clumps, is always the eye.
                if (i == clumps) fg.AddEye(rng, localAt, rot, blob);
                else
                {
                    // Roughly 30% blobs, 15% clusters, 15% cords and 40% tentacles.
                    double r = rng.NextDouble();
                    if      (r < 0.30) fg.AddBlob (rng, localAt, rot, blob);
                    else if (r < 0.45) fg.AddCluster(rng, localAt, rot, blob);
                    else if (r < 0.60) fg.AddCord  (rng, localAt, rot, blob);
                    else                fg.AddTentacle(rng, localAt, rot, blob);
                }
            }

            if (Central(p, out float shipRadius))
            {
                // A separate generator, so arm placement neither uses up nor shifts the draws that
                // chose the clumps.
                var crng = new System.Random(seed ^ 0x5bd1e995);
                // Either 3 or 4 arms.
                int arms = 3 + crng.Next(2);

                // The arms are spread around the hull so they stream off in different directions
                // rather than gathering in one place.
                var taken = new List<Vector3>();
                // The counter tries goes up on every pass, accepted or not. For the first 30
                // tries, a heading within about 66 degrees of an arm already placed (dot above
                // 0.4) is rejected. After that, every heading is accepted, and the 10 remaining
                // tries always cover the at most 4 arms still needed.
                for (int i = 0, tries = 0; i < arms && tries < 40; tries++)
                {
                    var dir = RandomDir(crng);
                    bool bad = false;
                    foreach (var t in taken) if (Vector3.Dot(t, dir) > 0.4f) bad = true;
                    if (bad && tries < 30) continue;
                    taken.Add(dir); i++;

                    // The spacing test uses part-space headings; this world-space copy drives the
                    // same raycast seating used for clumps.
                    var d = p.transform.TransformDirection(dir);
                    var startArm = p.transform.TransformPoint(origin);
                    var atArm = startArm + d * partSize * 0.5f;
                    var nArm = d;
                    float bestArm = float.MaxValue;
                    var rayArm = new Ray(startArm + d * (partSize * 2f + 1f), -d);
                    foreach (var col in cols)
                    {
                        if (col.Raycast(rayArm, out var hArm, partSize * 2f + 1f) && hArm.distance < bestArm)
                        { bestArm = hArm.distance; atArm = hArm.point; nArm = hArm.normal; }
                    }
                    var localArm = go.transform.InverseTransformPoint(atArm);
                    // The arm rises halfway between the surface normal and the outward heading, so
                    // on a sloped face it still points away from the hull's centre.
                    var rotArm = Quaternion.Inverse(go.transform.rotation)
                        * Quaternion.FromToRotation(Vector3.up, Vector3.Slerp(nArm, d, 0.5f))
                        * Quaternion.Euler(0f, Range(crng, 0f, 360f), 0f);
                    // The length follows the ship's size. A ship radius of 10 gives 15 units;
                    // small ships get at least 3 and huge ones at most 60.
                    fg.AddGiant(crng, localArm, rotArm, Mathf.Clamp(shipRadius * 1.5f, 3f, 60f));
                }
            }

            // Running Update once at zero growth sets every scale before the first frame renders,
            // so pieces never flash at full size.
            fg.Grown = 0f;
            fg.Update();
            return fg;
        }

        // Exactly one part of a ship gets the giant arms, and it is the one nearest the
        // ship's centroid.
        private static bool Central(Part p, out float shipRadius)
        {
            // This stays 0 on every path that returns false before the cache is filled.
            shipRadius = 0f;
            var v = p.vessel;
            if (v == null || v.parts.Count == 0) return false;

            // One pass per vessel per frame, since this is asked about every part.
            if (v != centralOf || Time.frameCount != centralFrame)
            {
                centralOf = v; centralFrame = Time.frameCount;
                central = null; centralRadius = 0f;
                var sum = Vector3.zero; int n = 0;
                // The centroid is the plain average of part positions, unweighted by mass.
                foreach (var q in v.parts) if (q != null) { sum += q.transform.position; n++; }
                if (n == 0) return false;
                sum /= n;
                float best = float.MaxValue;
                foreach (var q in v.parts)
                {
                    if (q == null) continue;
                    // Squared distances are enough to rank parts. The square root is taken only
                    // for the radius.
                    float d = (q.transform.position - sum).sqrMagnitude;
                    // Strict less-than keeps the first of any tied parts, so only one part can
                    // match.
                    if (d < best) { best = d; central = q; }
                    // The radius is the farthest part's distance from the centroid plus one unit.
                    centralRadius = Mathf.Max(centralRadius, Mathf.Sqrt(d) + 1f);
                }
            }
            shipRadius = centralRadius;
            // On a cached frame this returns the stored answer without walking the parts again.
            return central == p;
        }

        /// <summary>
        /// Draws a point spread evenly over the unit sphere. It picks the height z uniformly in -1
        /// to 1 and an angle around the axis, then places the point on the circle of radius sqrt(1
        /// - z²) at that height.
        /// </summary>
        private static Vector3 RandomDir(System.Random rng)
        {
            double z = rng.NextDouble() * 2.0 - 1.0;
            double t = rng.NextDouble() * Math.PI * 2.0;
            double k = Math.Sqrt(1.0 - z * z);
            return new Vector3((float)(k * Math.Cos(t)), (float)(k * Math.Sin(t)), (float)z);
        }

        /// <summary>
        /// A uniform float between lo and hi, drawn from the given generator.
        /// </summary>
        private static float Range(System.Random rng, float lo, float hi) => lo + (float)rng.NextDouble() * (hi - lo);

        /// <summary>
        /// Creates a child object under parent with the mesh and a renderer. When no material is
        /// given, it uses the shared flesh material.
        /// </summary>
        private GameObject Piece(string name, Mesh mesh, Transform parent, Material mat = null)
        {
            var o = new GameObject(name);
            o.transform.SetParent(parent, false);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = o.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat ?? material;
            // The flesh lies on the hull, so it casts no shadow.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            o.layer = 0;
            return o;
        }

        /// <summary>
        /// Registers a piece for pulsing. It does not set the scale; Update applies Size multiplied
        /// by growth and beat each frame.
        /// </summary>
        private void Lumped(GameObject g, Vector3 scale, System.Random rng)
        {
            lumps.Add(new Lump { T = g.transform, R = g.GetComponent<Renderer>(),
                                 Size = scale, Phase = Range(rng, 0f, 6.3f),
                                 Rate = Range(rng, 1.4f, 4.2f), Depth = Range(rng, 0.04f, 0.13f) });
        }

        private void AddBlob(System.Random rng, Vector3 at, Quaternion rot, float size)
        {
            var o = Piece("blob", blobs[rng.Next(blobs.Length)], root);
            o.transform.localPosition = at; o.transform.localRotation = rot;
            // The overall size varies from 0.6 to 1.4 times the size passed in.
            float s = size * Range(rng, 0.6f, 1.4f);
            // Standing on the hull rather than smothering it: wider than it is tall.
            var scale = new Vector3(s * Range(rng, 0.7f, 1.6f), s * Range(rng, 0.35f, 1.0f), s * Range(rng, 0.7f, 1.6f));
            Lumped(o, scale, rng);
            // The area counts the footprint as an ellipse whose x and z scales are diameters, so
            // π·x·z/4.
            Area += Mathf.PI * scale.x * scale.z * 0.25f;
        }

        private void AddCluster(System.Random rng, Vector3 at, Quaternion rot, float size)
        {
            // A slightly enlarged centre blob is followed by 3 to 7 smaller satellites.
            AddBlob(rng, at, rot, size * 1.1f);
            int n = 3 + rng.Next(5);
            for (int i = 0; i < n; i++)
            {
                float th = Range(rng, 0f, Mathf.PI * 2f);
                float rad = size * Range(rng, 0.45f, 0.9f);
                // Each satellite sits on a ring of radius 0.45 to 0.9 times size, lifted between
                // -0.05 and 0.15 times size. The offset is built in the clump's own frame and then
                // turned by rot, so the ring lies flat on the surface.
                var off = rot * new Vector3(Mathf.Cos(th) * rad, Range(rng, -0.05f, 0.15f) * size, Mathf.Sin(th) * rad);
                AddBlob(rng, at + off, rot * Quaternion.Euler(Range(rng, -25f, 25f), Range(rng, 0f, 360f), Range(rng, -25f, 25f)),
                        size * Range(rng, 0.25f, 0.5f));
            }
        }

        private void AddCord(System.Random rng, Vector3 at, Quaternion rot, float size)
        {
            // A chain of 2 to 4 blob pieces stretched along their local x axis.
            int n = 2 + rng.Next(3);
            var p = at; var q = rot;
            for (int i = 0; i < n; i++)
            {
                var o = Piece("cord", blobs[rng.Next(blobs.Length)], root);
                float len = size * Range(rng, 1.2f, 2.4f);
                float th = size * Range(rng, 0.16f, 0.3f);
                o.transform.localPosition = p;
                o.transform.localRotation = q;
                Lumped(o, new Vector3(len, th * 0.8f, th), rng);
                // The next piece starts 0.42 of this one's length further along its x axis. The
                // blob mesh reaches at least half a unit from its centre, so consecutive pieces
                // overlap.
                p += q * Vector3.right * len * 0.42f;
                // Each step yaws up to 35 degrees either way about the surface normal, so the cord
                // wanders across the hull.
                q = q * Quaternion.Euler(0f, Range(rng, -35f, 35f), 0f);
                Area += len * th * 0.2f;
            }
        }

        // A tentacle: a chain of segments starting from a clump sat in the skin, each further
        // out slightly smaller so it reads as one growth rather than a bolted-on column.
        private void AddTentacle(System.Random rng, Vector3 at, Quaternion rot, float size)
        {
            // Between 5 and 12 joints. Because n is always at least 5, the n - 1 in the taper
            // below is never zero.
            int n = 5 + rng.Next(8);
            float len = size * Range(rng, 0.18f, 0.45f);
            float baseR = size * Range(rng, 0.18f, 0.42f);
            var tn = new Tentacle
            {
                Joints = new Transform[n], Rs = new Renderer[n], Curl = new Quaternion[n],
                Phase = Range(rng, 0f, 6.3f), Speed = Range(rng, 0.5f, 1.8f),
                Swing = Range(rng, 8f, 28f), Rate = Range(rng, 1.2f, 3.5f),
                // How far each prefers to let the air have it.
                Flop = Range(rng, 0.6f, 1.2f)
            };
            var b = Piece("base", blobs[rng.Next(blobs.Length)], root);
            b.transform.localPosition = at;
            b.transform.localRotation = rot;
            Lumped(b, new Vector3(baseR * Range(rng, 2f, 3f), baseR * Range(rng, 1f, 1.6f), baseR * Range(rng, 2f, 3f)), rng);
            // Joint 0 hangs off the holder. Each later joint hangs off the joint before, so
            // rotating one joint carries the rest of the tentacle.
            var p = root;
            // One lean direction is shared by all joints, each scaled by its own factor, so the
            // tentacle curves one way instead of kinking at random.
            var lean = new Vector3(Range(rng, -14f, 14f), 0f, Range(rng, -14f, 14f));
            for (int i = 0; i < n; i++)
            {
                var j = new GameObject("joint" + i).transform;
                j.SetParent(p, false);
                if (i == 0)
                {
                    j.localPosition = at;
                    j.localRotation = rot * Quaternion.Euler(Range(rng, -30f, 30f), 0f, Range(rng, -30f, 30f));
                }
                else
                {
                    // The joint sits at its parent's local up, one segment length along. The
                    // segment mesh is 1.15 units tall, so each segment reaches 15% past the next
                    // joint and hides the seam.
                    j.localPosition = new Vector3(0f, len, 0f);
                }
                tn.Curl[i] = i == 0 ? j.localRotation : Quaternion.Euler(lean * Range(rng, 0.4f, 1.3f));
                var o = Piece("seg", segment, j);
                // The radius tapers linearly from baseR at the root to a fifth of that at the tip.
                // The segment mesh has radius 0.5, so the x and z scale is twice the wanted
                // radius.
                var seg = Mathf.Lerp(1f, 0.2f, (float)i / (n - 1));
                o.transform.localScale = new Vector3(baseR * seg * 2f, len, baseR * seg * 2f);
                tn.Joints[i] = j;
                tn.Rs[i] = o.GetComponent<Renderer>();
                p = j;
                // Each following segment is 2 to 12% shorter than the one before.
                len *= Range(rng, 0.88f, 0.98f);
            }
            tentacles.Add(tn);
            Area += baseR * 2f * size * 1.5f * 0.5f;
        }

        // ---- The giants ---------------------------------------------------------------------
        //
        // A single long chain that writhes, drifts with the air and now and then lashes, with a
        // swelling that travels along it. Its joint positions are re-derived from the growth
        // fraction every frame rather than accumulated.
        private void AddGiant(System.Random rng, Vector3 at, Quaternion rot, float length)
        {
            // The thickness follows the length. A 15-unit arm gets a radius of 0.525, held between
            // 0.12 and 1.6.
            float r = Mathf.Clamp(length * 0.035f, 0.12f, 1.6f);
            var gt = new Giant
            {
                Joints = new Transform[Verts], Segs = new Transform[Verts], Rs = new Renderer[Verts],
                Knuckles = new Transform[Verts + 1], KRs = new Renderer[Verts + 1], Len = new float[Verts],
                Radius = r, Root = rot,
                Phase = Range(rng, 0f, 6.3f), Speed = Range(rng, 0.7f, 1.1f),
                Swing = Range(rng, 5f, 8f), Coil = Range(rng, 0.25f, 0.45f),
                NextLash = Time.time + Range(rng, 3f, 9f), Swallow = Range(rng, 0f, 1f)
            };

            var b = Piece("giant base", blobs[rng.Next(blobs.Length)], root);
            b.transform.localPosition = at; b.transform.localRotation = rot;
            Lumped(b, new Vector3(r * 3.2f, r * 1.8f, r * 3.2f), rng);

            // Segment lengths taper towards the tip, so the far end is not a uniformly thin pipe.
            float sum = 0f, seg = 1f;
            // A geometric taper with ratio 0.965. Across 24 segments the terms sum to about 16.43,
            // and the last is about 0.44 of the first.
            for (int i = 0; i < Verts; i++) { gt.Len[i] = seg; sum += seg; seg *= 0.965f; }

            var p = root;
            for (int i = 0; i < Verts; i++)
            {
                // This normalises the lengths so they add up to the full length. For 15 units, the
                // first segment is about 0.91 and the last about 0.40.
                gt.Len[i] *= length / sum;
                var j = new GameObject("giant joint" + i).transform;
                j.SetParent(p, false);
                // Only joint 0 is positioned here. Writhe sets every other joint's position and
                // rotation each frame.
                if (i == 0) { j.localPosition = at; j.localRotation = rot; }
                gt.Joints[i] = j;
                gt.Segs[i] = Piece("giant seg", segment, j).transform;
                gt.Rs[i] = gt.Segs[i].GetComponent<Renderer>();

                if (i > 0)
                {
                    // Each knuckle sits at its joint's origin, which is the end of the previous
                    // segment. The knuckle mesh has diameter 1, so scaling it by the segment's
                    // diameter matches the two.
                    gt.Knuckles[i] = Piece("giant knuckle", knuckle, j).transform;
                    gt.KRs[i] = gt.Knuckles[i].GetComponent<Renderer>();
                }
                p = j;
            }
            // The tip knuckle sits under the last joint. Writhe moves it to the end of the last
            // segment.
            gt.Knuckles[Verts] = Piece("giant tip", knuckle, gt.Joints[Verts - 1]).transform;
            gt.KRs[Verts] = gt.Knuckles[Verts].GetComponent<Renderer>();

            giants.Add(gt);
            Area += r * length * 0.3f;
        }

        // One frame of a giant's motion. Lengths and radii scale with the growth fraction.
        private void Writhe(Giant gt, float t, float grown, Vector3 flow)
        {
            int n = gt.Joints.Length;
            // The arm's objects may have been destroyed while the list still holds the arm.
            if (gt.Joints[0] == null) return;

            // Lash timing uses the unseeded global generator, so lashes differ between runs even
            // when the layout matches.
            if (t >= gt.NextLash) { gt.LashStart = t; gt.LashSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                gt.NextLash = t + UnityEngine.Random.Range(4f, 12f); }

            // The growth fraction is turned into a count of visible segments. At grown 0.5, vis is
            // 12.5: segments 0 to 11 show fully, segment 12 shows half, and the rest are hidden.
            float vis = grown * (n + 1);
            // The lash front runs down the chain at 18 joints per second.
            float since = (t - gt.LashStart) * 18f;
            // The bulge position cycles from 0 to 1.3 × 24 = 31.2 joints every 1.3 / 0.12 ≈ 10.8
            // seconds. Past joint 23 it is off the end, which leaves a pause between swallows.
            float swallow = Mathf.Repeat(t * 0.12f + gt.Swallow, 1.3f) * n;
            // A slow 0 to 1 swing with a period of about 21 seconds. It scales both the tip curl
            // and the bulge.
            float coil = 0.5f + 0.5f * Mathf.Sin(t * 0.3f + gt.Phase * 2f);

            var dir = flow.sqrMagnitude > 1e-6f ? flow.normalized : Vector3.zero;
            // Flow is capped at 1.2, so steady never goes past 0.96.
            float steady = Mathf.Clamp01(flow.magnitude * 0.8f);

            // The base wobbles up to 35 degrees each way about its built rotation, driven by slow
            // Perlin noise.
            gt.Joints[0].localRotation = gt.Root * Quaternion.Euler(
                (Mathf.PerlinNoise(t * 0.08f, gt.Phase) - 0.5f) * 70f, 0f,
                (Mathf.PerlinNoise(gt.Phase, t * 0.08f) - 0.5f) * 70f);

            for (int i = 0; i < n; i++)
            {
                float along = (float)i / (n - 1);
                float shown = Mathf.Clamp01(vis - i);
                // extend grows the joint's offset from its parent, while shown fills the segment
                // below the joint. Both open up one segment at a time as vis rises.
                float extend = i == 0 ? 1f : Mathf.Clamp01(vis - (i - 1));

                if (i > 0)
                {
                    // Two waves at different speeds, a curl that grows towards the tip, and a
                    // lash that runs down the chain and dies away.
                    float wave = t * gt.Speed * 1.7f - i * 0.38f + gt.Phase;
                    float wave2 = t * gt.Speed * 1.13f - i * 0.29f + gt.Phase * 1.7f;
                    float amp = gt.Swing * (0.35f + 0.9f * along);
                    // The curl is zero until 55% of the way along the chain and reaches full
                    // strength at the tip.
                    float curl = coil * gt.Coil * 60f * Mathf.SmoothStep(0f, 1f, (along - 0.55f) / 0.45f);
                    float off = i - since;
                    // A Gaussian bump centred on the lash front adds up to 28 degrees. It fades
                    // linearly to nothing 2.5 seconds after the lash starts.
                    float lash = 28f * gt.LashSign * Mathf.Exp(-off * off / 3f) * Mathf.Clamp01(1f - (t - gt.LashStart) / 2.5f);
                    var arc = Quaternion.Euler(Mathf.Sin(wave) * amp + curl + lash, 0f, Mathf.Cos(wave2) * amp * 0.8f + lash * 0.3f);

                    // A real current leans the chain towards where the air is going.
                    if (steady > 0.01f && dir != Vector3.zero)
                    {
                        var joint = gt.Joints[i];
                        // Flow is a world direction, so it is expressed in the parent's frame
                        // before it can blend with this joint's local rotation.
                        var local = Quaternion.Inverse(joint.parent.rotation) * dir;
                        // With steady at its 0.96 ceiling, the arm's own motion is still about 76%
                        // of the blend.
                        arc = Quaternion.Slerp(arc, Quaternion.FromToRotation(Vector3.up, local), steady * 0.25f);
                    }
                    gt.Joints[i].localRotation = arc;
                    // The previous segment's length, scaled by extend, so a joint slides out from
                    // its parent as the arm grows.
                    gt.Joints[i].localPosition = new Vector3(0f, gt.Len[i - 1] * extend, 0f);
                }

                float passing = swallow - i;
                float bulge = Mathf.Exp(-passing * passing / 2f) * coil;
                // The width tapers to 12% at the tip and widens by up to 45% under the bulge. The
                // square root of shown makes a newly appearing segment fatten quickly.
                float width = Mathf.Lerp(1f, 0.12f, along) * (1f + 0.45f * bulge) * Mathf.Sqrt(shown);
                float sz = gt.Radius * width * 2f;
                // The 0.001 floor keeps the scale from reaching zero.
                gt.Segs[i].localScale = new Vector3(sz, Mathf.Max(0.001f, gt.Len[i] * shown), sz);

                // The knuckle at the far end of segment i takes segment i's diameter. For the last
                // segment this is the tip, drawn at 90%.
                var knuckleTip = gt.Knuckles[i + 1];
                if (i == n - 1 && knuckleTip != null)
                    knuckleTip.localPosition = new Vector3(0f, gt.Len[i] * shown, 0f);
                if (knuckleTip != null)
                    knuckleTip.localScale = Vector3.one * Mathf.Max(0.001f, sz * (i == n - 1 ? 0.9f : 1f));

                // A glow wave travelling along the chain, brightened strongly where the bulge
                // passes.
                float glow = 0.3f + 0.35f * Mathf.Max(0f, Mathf.Sin(t * 2.2f - i * 0.5f + gt.Phase)) + 1.2f * bulge;
                mpb.SetColor(EmissiveId, Glow * glow);
                // Segments not yet grown are switched off rather than drawn at near-zero size.
                if (gt.Rs[i] != null) { gt.Rs[i].enabled = shown > 0.001f; gt.Rs[i].SetPropertyBlock(mpb); }

                var knuckleR = gt.KRs[i + 1];
                if (knuckleR != null) { knuckleR.enabled = shown > 0.001f; knuckleR.SetPropertyBlock(mpb); }
            }
        }

        // An eye in a socket of flesh, with two lids, kept small against the blobs around it.
        private void AddEye(System.Random rng, Vector3 at, Quaternion rot, float size)
        {
            // The eye's diameter is held between 0.1 and 0.8, whatever the clump size.
            float w = Mathf.Clamp(size * Range(rng, 0.6f, 1.0f), 0.1f, 0.8f);

            var sock = Piece("socket", blobs[rng.Next(blobs.Length)], root);
            sock.transform.localPosition = at;
            sock.transform.localRotation = rot;
            Lumped(sock, new Vector3(w * 1.8f, w * 0.9f, w * 1.8f), rng);

            var e = new Eye { Open = Range(rng, 45f, 65f), NextBlink = Time.time + Range(rng, 1f, 5f) };
            // The eye is a separate child of the holder, not of the socket blob, so the blob's
            // pulse never scales or shakes it.
            e.Socket = new GameObject("eye").transform;
            e.Socket.SetParent(root, false);
            // It is lifted 0.32 of its width along the surface normal.
            e.Socket.localPosition = at + rot * Vector3.up * w * 0.32f;
            // A -90 degree turn about x points the socket's forward (+Z) along the surface normal.
            // The ball's pupil and the lids' poles are built on +Z.
            e.Socket.localRotation = rot * Quaternion.Euler(-90f, 0f, 0f);

            e.Ball = Piece("ball", eyeball, e.Socket, eyeMaterial).transform;
            e.Ball.localScale = Vector3.one * w;
            e.Upper = Piece("lid", lid, e.Socket).transform;
            e.Lower = Piece("lid", lid, e.Socket).transform;
            // The lids are slightly larger than the ball, so they close over it without clipping.
            e.Upper.localScale = e.Lower.localScale = Vector3.one * w * 1.12f;

            eyes.Add(e);
        }

        private void Update()
        {
            // The holder may have been destroyed while this component still runs.
            if (root == null) return;
            float t = Time.time;
            float grown = Mathf.SmoothStep(0f, 1f, Grown);

            foreach (var l in lumps)
            {
                if (l.T == null) continue;
                float beat = t * l.Rate + l.Phase;
                // The surge is narrow, which is what makes it read as a pulse running through the
                // flesh rather than everything fading up and down together.
                float s = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(beat)), 3f) + 0.4f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(beat - 0.7f)), 3f);
                // Lumps have no minimum scale, so at zero growth they shrink to nothing.
                l.T.localScale = l.Size * (grown * (1f + l.Depth * s));
                if (l.R != null) { mpb.SetColor(EmissiveId, Glow * (0.25f + 0.9f * s)); l.R.SetPropertyBlock(mpb); }
            }

            var flow = Flow();

            foreach (var tn in tentacles)
            {
                if (tn.Joints[0] == null) continue;
                // How far this one has let go to the air, easing in rather than snapping.
                tn.Bend = Mathf.Lerp(tn.Bend, Mathf.Clamp01(flow.magnitude * tn.Flop), Mathf.Clamp01(Time.deltaTime * 3f));
                // Scaling joint 0 scales the whole chain below it, so the tentacle grows as one
                // piece.
                tn.Joints[0].localScale = Vector3.one * Mathf.Max(0.001f, grown);

                var dir = flow.sqrMagnitude > 1e-6f ? flow.normalized : Vector3.zero;
                // The more a tentacle yields to the flow, the less it sways, down to 30% of its
                // swing when fully bent.
                float amp = tn.Swing * (1f - 0.7f * tn.Bend);
                for (int i = 1; i < tn.Joints.Length; i++)
                {
                    float ph = t * tn.Speed + tn.Phase + i * 0.6f;
                    var q = tn.Curl[i] * Quaternion.Euler(Mathf.Sin(ph) * amp, 0f, Mathf.Cos(ph * 0.8f) * amp);
                    if (tn.Bend > 0.01f && dir != Vector3.zero)
                    {
                        var local = Quaternion.Inverse(tn.Joints[i].parent.rotation) * dir;
                        // The pull towards the flow is at most 45%, reached when Bend is 1.
                        q = Quaternion.Slerp(q, Quaternion.FromToRotation(Vector3.up, local), tn.Bend * 0.45f);
                    }
                    tn.Joints[i].localRotation = q;
                }

                float glow = 0.3f + 0.5f * Mathf.Max(0f, Mathf.Sin(t * tn.Rate + tn.Phase));
                mpb.SetColor(EmissiveId, Glow * glow);
                foreach (var r in tn.Rs) if (r != null) r.SetPropertyBlock(mpb);
            }

            foreach (var g in giants) Writhe(g, t, grown, flow);

            var cam = Visuals.Camera;
            foreach (var e in eyes) Look(e, cam, grown, t);
        }

        // The air streaming past the ship and the acceleration it feels, as one vector the
        // flesh is pushed along.
        private Vector3 Flow()
        {
            var v = part != null ? part.vessel : null;
            if (v == null) return Vector3.zero;

            var flow = Vector3.zero;
            // Airflow only counts above 0.05 kPa of dynamic pressure and 1 m/s of surface speed.
            // It points against the surface velocity and reaches full strength at 4 kPa.
            if (v.dynamicPressurekPa > 0.05 && v.srf_velocity.sqrMagnitude > 1.0)
                flow += -(Vector3)v.srf_velocity.normalized * Mathf.Clamp01((float)v.dynamicPressurekPa / 4f);

            // Taking local gravity away from the vessel's acceleration leaves the acceleration the
            // crew would feel.
            var felt = (Vector3)(v.acceleration - FlightGlobals.getGeeForceAtPosition(v.CoM));
            // Only applied while the vessel is not packed. The flesh trails against the felt
            // acceleration; a 1 g push gives about 9.81 / 25 ≈ 0.39.
            if (!v.packed) flow += -felt / 25f;

            return Vector3.ClampMagnitude(flow, 1.2f);
        }

        private void Look(Eye e, Camera cam, float grown, float t)
        {
            if (e.Socket == null) return;
            // Scaling the socket grows the ball and both lids together.
            e.Socket.localScale = Vector3.one * Mathf.Max(0.001f, grown);

            if (t >= e.NextBlink) { e.BlinkStart = t; e.NextBlink = t + UnityEngine.Random.Range(1.5f, 7f);
                // One time in five, another blink follows 0.35 seconds later, which makes a double
                // blink.
                if (UnityEngine.Random.value < 0.2f) e.NextBlink = t + 0.35f; }

            // One quick close and reopen, not a slow drift down.
            const float BlinkTime = 0.22f;
            float since = (t - e.BlinkStart) / BlinkTime;
            // A triangle wave that goes 1, 0, 1 over the blink, so the lids shut fully at the
            // midpoint.
            float lid = since >= 0f && since < 1f ? Mathf.Abs(since * 2f - 1f) : 1f;

            // The lids only come apart once there is an eye to show behind them.
            const float ClearBrow = 90f;
            // The lids stay shut until grown reaches 0.2 and are fully able to open from about
            // 0.87 on.
            float open = e.Open * lid * Mathf.Clamp01(grown * 1.5f - 0.3f);
            // At ClearBrow the two hemispheres meet to cover the ball. Opening turns each one back
            // by open degrees, which uncovers the front.
            e.Upper.localRotation = Quaternion.Euler(-(ClearBrow + open), 0f, 0f);
            e.Lower.localRotation = Quaternion.Euler(ClearBrow + open, 0f, 0f);

            // It looks at what is looking at it.
            if (cam == null) return;
            var to = e.Socket.InverseTransformDirection(cam.transform.position - e.Socket.position);
            if (to.sqrMagnitude < 1e-6f) return;
            // The gaze turns at most 50 degrees from straight out of the socket, so the pupil
            // never rolls behind the lids.
            var want = Vector3.RotateTowards(Vector3.forward, to.normalized, 50f * Mathf.Deg2Rad, 0f);
            // The ball eases towards its target at a rate of about 8 per second instead of
            // snapping.
            e.Ball.localRotation = Quaternion.Slerp(e.Ball.localRotation, Quaternion.LookRotation(want, Vector3.up), Mathf.Clamp01(Time.deltaTime * 8f));
        }

        // ---- Shared meshes and the flesh material ---------------------------------------------

        internal static void Prepare()
        {
            if (material == null)
            {
                // Shader.Find gives null when a shader is missing, so the chain takes the first
                // that exists.
                var sh = Shader.Find("KSP/Emissive/Bumped Specular")
                      ?? Shader.Find("KSP/Bumped Specular") ?? Shader.Find("KSP/Diffuse");
                material = new Material(sh) { name = "FFW Living Flesh" };

                var tex = GameDatabase.Instance.GetTexture("FarFutureWeaponry/Parts/LivingFleshMissile/LivingFlesh", false);
                var normal = GameDatabase.Instance.GetTexture("FarFutureWeaponry/Parts/LivingFleshMissile/LivingFlesh_NRM", true);
                var glow = GameDatabase.Instance.GetTexture("FarFutureWeaponry/Parts/LivingFleshMissile/LivingFlesh_Emissive", false);

                // With no texture, a flat dark red colour is used instead.
                if (tex != null) material.mainTexture = tex; else material.color = new Color(0.55f, 0.08f, 0.1f);
                // Each property is set only when the chosen shader has it, so a fallback shader is
                // left unchanged.
                if (normal != null && material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", normal);
                if (glow != null && material.HasProperty("_Emissive")) material.SetTexture("_Emissive", glow);
                if (material.HasProperty("_Shininess")) material.SetFloat("_Shininess", 0.6f);
                if (material.HasProperty("_SpecColor")) material.SetColor("_SpecColor", new Color(0.6f, 0.4f, 0.4f));
            }

            if (eyeMaterial == null)
            {
                var sh = Shader.Find("KSP/Emissive/Specular") ?? Shader.Find("KSP/Specular") ?? Shader.Find("KSP/Diffuse");
                // The eye texture is generated in code, so the eye looks the same whatever files
                // are installed.
                eyeMaterial = new Material(sh) { name = "FFW Living Flesh eye", mainTexture = EyeTexture() };
                // Lit faintly through its own texture as emissive, so the eye does not sit black.
                if (eyeMaterial.HasProperty("_Shininess")) eyeMaterial.SetFloat("_Shininess", 0.9f);
                if (eyeMaterial.HasProperty("_SpecColor")) eyeMaterial.SetColor("_SpecColor", new Color(0.9f, 0.9f, 0.9f));
                if (eyeMaterial.HasProperty("_Emissive")) eyeMaterial.SetTexture("_Emissive", eyeMaterial.mainTexture);
                if (eyeMaterial.HasProperty("_EmissiveColor")) eyeMaterial.SetColor("_EmissiveColor", new Color(0.12f, 0.1f, 0.05f));
            }

            if (blobs == null)
            {
                // A fixed seed, so the eight blob shapes are the same in every session and every
                // coat picks from the same set.
                var rng = new System.Random(1234);
                blobs = new Mesh[8];
                for (int i = 0; i < blobs.Length; i++) blobs[i] = BlobMesh(rng);
            }
            if (segment == null) segment = SegmentMesh();
            // The eyeball and knuckle are full spheres of diameter 1. The lid stops at the
            // equator, which makes it a hemisphere.
            if (eyeball == null) eyeball = Ball(16, 12, 1f, out _);
            if (lid == null) lid = Ball(16, 6, 0.5f, out _);
            if (knuckle == null) knuckle = Ball(12, 8, 1f, out _);
        }

        // A lumpy ellipsoid: a sphere with a few broad rolling lumps and faint ripples over it,
        // flattened underneath where it sits on the hull. The lumps are fixed per mesh.
        private static Mesh BlobMesh(System.Random rng)
        {
            // Between 3 and 9 lumps, each a direction with a height weight between 0.06 and 0.34.
            var lumps = new Vector4[3 + rng.Next(7)];
            for (int i = 0; i < lumps.Length; i++)
            {
                var d = RandomDir(rng);
                lumps[i] = new Vector4(d.x, d.y, d.z, Range(rng, 0.06f, 0.34f));
            }
            // Between 0 and 3 ripple directions, each with a frequency between 6 and 14.
            int ripples = rng.Next(4);
            var strands = new Vector4[ripples];
            for (int i = 0; i < ripples; i++)
            {
                var d = RandomDir(rng);
                strands[i] = new Vector4(d.x, d.y, d.z, Range(rng, 6f, 14f));
            }
            // Between 0.2 and 0.45, the factor applied to the underside's height.
            float seat = Range(rng, 0.2f, 0.45f);

            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            const int rings = 12, sides = 16;
            for (int ring = 0; ring <= rings; ring++)
            {
                float phi = Mathf.PI * ring / rings;
                for (int i = 0; i <= sides; i++)
                {
                    // The i % sides wrap closes the seam at the same position. The seam column
                    // still gets its own u, so the texture does not wrap backwards.
                    float th = Mathf.PI * 2f * (i % sides) / sides;
                    var u = new Vector3(Mathf.Sin(phi) * Mathf.Cos(th), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(th));
                    float f = 0.5f;
                    // Each lump adds its weight times the cube of how closely this direction faces
                    // it. A lump facing the vertex directly adds its whole weight; one at 90
                    // degrees or more adds nothing.
                    foreach (var lump in lumps) f += lump.w * Mathf.Pow(Mathf.Max(0f, Vector3.Dot(u, lump)), 3f);
                    foreach (var s in strands) f += 0.025f * Mathf.Sin(Vector3.Dot(u, s) * s.w);

                    var v = u * f;
                    // Only the lower half is squashed, which gives a flatter base to sit on the
                    // hull.
                    if (v.y < 0f) v.y *= seat;
                    verts.Add(v);
                    // u runs from 0 to 2 around the blob, so the texture repeats twice around it.
                    uvs.Add(new Vector2(i / (float)sides * 2f, ring / (float)rings));
                }
            }
            for (int ring = 0; ring < rings; ring++)
                for (int i = 0; i < sides; i++)
                {
                    int a = ring * (sides + 1) + i, b = a + sides + 1;
                    tris.Add(a); tris.Add(a + 1); tris.Add(b);
                    tris.Add(b); tris.Add(a + 1); tris.Add(b + 1);
                }
            var m = new Mesh { name = "FFW flesh blob" };
            m.SetVertices(verts); m.SetUVs(0, uvs); m.SetTriangles(tris, 0);
            m.RecalculateNormals(); m.RecalculateTangents(); m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// A sphere of radius 0.5 with its pole on +Z. share limits the polar angle, so 1 gives a
        /// full ball and 0.5 a hemisphere. count gives the vertex total, which Prepare's calls
        /// throw away.
        /// </summary>
        private static Mesh Ball(int sides, int rings, float share, out int count)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int ring = 0; ring <= rings; ring++)
            {
                float phi = Mathf.PI * share * ring / rings;
                for (int i = 0; i <= sides; i++)
                {
                    float th = Mathf.PI * 2f * i / sides;
                    verts.Add(new Vector3(Mathf.Sin(phi) * Mathf.Cos(th), Mathf.Sin(phi) * Mathf.Sin(th), Mathf.Cos(phi)) * 0.5f);
                    // v is the polar angle divided by π, so a hemisphere uses only the top half of
                    // the texture.
                    uvs.Add(new Vector2(i / (float)sides, phi / Mathf.PI));
                }
            }
            for (int ring = 0; ring < rings; ring++)
                for (int i = 0; i < sides; i++)
                {
                    int a = ring * (sides + 1) + i, b = a + sides + 1;
                    tris.Add(a); tris.Add(b); tris.Add(a + 1);
                    tris.Add(b); tris.Add(b + 1); tris.Add(a + 1);
                }
            count = verts.Count;
            var m = new Mesh { name = "FFW flesh ball" };
            m.SetVertices(verts); m.SetUVs(0, uvs); m.SetTriangles(tris, 0);
            m.RecalculateNormals(); m.RecalculateTangents(); m.RecalculateBounds();
            return m;
        }

        // A dark pupil, a gold-to-orange iris and a veined, reddening white, laid out by
        // angle from the front of the ball.
        private static Texture2D EyeTexture()
        {
            // Rows map to the angle from the ball's front pole, from 0 to 180 degrees, matching
            // Ball's v. Columns map to the angle around the pole.
            const int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "FFW eye", wrapMode = TextureWrapMode.Clamp };
            // A fixed seed, so the veins fall in the same places every session.
            var rng = new System.Random(99);
            var streak = new float[12];
            for (int i = 0; i < streak.Length; i++) streak[i] = (float)rng.NextDouble();

            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = y / (float)(size - 1), v = x / (float)(size - 1);
                    float r = u * 180f;

                    Color c;
                    // The pupil covers the first 9 degrees from the pole.
                    if (r < 9f) c = new Color(0.02f, 0.01f, 0.01f);
                    else if (r < 30f)
                    {
                        float s = (r - 9f) / 21f;
                        // The brightness varies around the eye, not outward from the pupil, which
                        // gives the iris its streaks. Past 27 degrees it darkens to a rim.
                        float wave = 0.8f + 0.2f * Mathf.Sin(v * Mathf.PI * 2f * 23f) * Mathf.Sin(v * Mathf.PI * 2f * 7f + 1f);
                        c = Color.Lerp(new Color(1f, 0.75f, 0.1f), new Color(0.75f, 0.25f, 0.02f), s) * wave;
                        if (r > 27f) c *= 0.4f;
                    }
                    else
                    {
                        c = new Color(0.93f, 0.88f, 0.8f);
                        foreach (var raw in streak)
                        {
                            float sv = raw + 0.015f * Mathf.Sin(u * 40f + raw * 20f);
                            float d = Mathf.Abs(v - sv);
                            // The distance wraps around, so a vein near one edge of the texture
                            // carries on across the seam.
                            d = Mathf.Min(d, 1f - d);
                            // Each vein is about 1/260 of the way around in width. It fades in
                            // from 40 degrees and reaches full strength by 90.
                            float rim = Mathf.Clamp01(1f - d * 260f) * Mathf.Clamp01((r - 40f) / 50f);
                            c = Color.Lerp(c, new Color(0.7f, 0.08f, 0.08f), rim * 0.8f);
                        }
                        // From 70 degrees the white turns pink, fully by 130 degrees, towards the
                        // back of the ball.
                        c = Color.Lerp(c, new Color(0.75f, 0.35f, 0.35f), Mathf.Clamp01((r - 70f) / 60f));
                    }
                    c.a = 1f;
                    px[y * size + x] = c;
                }
            tex.SetPixels(px);
            // Uploads the pixels and rebuilds the mip chain created with the texture.
            tex.Apply(true);
            return tex;
        }

        // An open cylinder with its pivot at the base, narrowing at the top ring.
        private static Mesh SegmentMesh()
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            const int rings = 4, spokes = 10;
            for (int ring = 0; ring <= rings; ring++)
            {
                // The mesh is 1.15 units tall, so with the joint spacing used by AddTentacle and
                // Writhe each segment overlaps the next.
                float h = ring / (float)rings * 1.15f;
                // Radius 0.5 up to the last ring, which is pulled in to 0.3. The x and z scale
                // therefore equals the segment's diameter at its base.
                float rt = ring == rings ? 0.3f : 0.5f;
                for (int j = 0; j <= spokes; j++)
                {
                    float th = Mathf.PI * 2f * j / spokes;
                    verts.Add(new Vector3(Mathf.Cos(th) * rt, h, Mathf.Sin(th) * rt));
                    uvs.Add(new Vector2(j / (float)spokes, h));
                }
            }
            for (int ring = 0; ring < rings; ring++)
                for (int j = 0; j < spokes; j++)
                {
                    int a = ring * (spokes + 1) + j, b = a + spokes + 1;
                    tris.Add(a); tris.Add(b); tris.Add(a + 1);
                    tris.Add(b); tris.Add(b + 1); tris.Add(a + 1);
                }
            var m = new Mesh { name = "FFW flesh segment" };
            m.SetVertices(verts); m.SetUVs(0, uvs); m.SetTriangles(tris, 0);
            m.RecalculateNormals(); m.RecalculateTangents(); m.RecalculateBounds();
            return m;
        }
    }
}
