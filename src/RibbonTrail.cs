/*
 * Each frame, LateUpdate adds the followed transform's position to a TrailPoints list kept in
 * frame coordinates, prunes points older than Fade, and Build rebuilds a camera-facing strip mesh
 * with two vertices per point. Detach stops new points; once the remaining points have faded, the
 * object destroys itself, and OnDestroy frees its mesh and material. While Chrono is active,
 * points are held back by an amount taken from the local speed.
 */
using System.Collections.Generic;
using FarFutureWeaponry.Core;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// Ionised gas left behind a missile: a camera-facing ribbon of fading points,
    /// drawn additively. The point list and its timing are core's; only the ribbon
    /// mesh builds stay here.
    internal sealed class RibbonTrail : MonoBehaviour
    {
        public Color Colour = Color.white;
        public float Width = 1f, Fade = 2f, Flicker, Crackle;
        Transform follow;
        Mesh mesh;
        Material mat;

        readonly TrailPoints points = new TrailPoints();
        readonly List<Vector3> verts = new List<Vector3>();
        readonly List<Color> cols = new List<Color>();
        readonly List<Vector2> uvs = new List<Vector2>();
        readonly List<int> tris = new List<int>();

        /// Reused buffer for the ribbon points taken back out of the frame.
        static Vector3[] scratch = new Vector3[64];

        public static RibbonTrail Create(Transform follow, Color colour, float width, float fade, float spacing, float flicker = 0, float crackle = 0)
        {
            var go = new GameObject("FFW trail");
            var t = go.AddComponent<RibbonTrail>();
            t.follow = follow; t.Colour = colour; t.Width = width; t.Fade = fade;
            t.Flicker = flicker; t.Crackle = crackle; t.points.MinSpacing = spacing;
            t.mesh = new Mesh(); t.mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = t.mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // The tint alpha is halved here, and the flicker in LateUpdate reapplies the same
            // halved alpha, scaled down.
            t.mat = Visuals.Additive(Visuals.Ribbon, new Color(colour.r, colour.g, colour.b, colour.a * 0.5f));
            mr.sharedMaterial = t.mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
            return t;
        }

        /// <summary>
        /// With no follow target, no more points are added, and LateUpdate destroys the object once
        /// every point has faded.
        /// </summary>
        public void Detach() { follow = null; }

        public void Add(Vector3 world)
        {
            // Points are stored in frame coordinates and converted back with FromFrame on every
            // Build.
            Vector3d fp = Visuals.ToFrame(world);
            points.Add(fp.x, fp.y, fp.z, Time.time);
        }

        void LateUpdate()
        {
            float now = Time.time;
            // In the chronosphere a region slides backwards along its own path; its points
            // share that path, so they slide too.
            if (Chrono.Active)
            {
                float dt = Time.deltaTime;
                // The held amount is dt times one minus the local speed: at speed 1 it is 0, and
                // at speed 0.25 with dt 0.02 it is 0.015.
                points.Hold(p => dt * (1f - Chrono.SpeedAt(Visuals.FromFrame(new Vector3d(p.X, p.Y, p.Z)), null)));
            }
            if (follow != null) Add(follow.position);
            points.Prune(now, Fade);
            if (follow == null && points.Faded(now, Fade)) { Destroy(gameObject); return; }
            var cam = Visuals.Camera;
            if (cam != null) Build(cam.transform.position, now);
            if (Flicker > 0f)
            {
                // f lies between 1 - Flicker and 1, so Flicker 0.3 dims the alpha to between 70%
                // and 100% of its base.
                float f = 1f - Flicker * UnityEngine.Random.value;
                mat.SetColor("_TintColor", new Color(Colour.r, Colour.g, Colour.b, Colour.a * 0.5f * f));
            }
        }

        void Build(Vector3 camPos, float now)
        {
            verts.Clear(); cols.Clear(); uvs.Clear(); tris.Clear();
            var pts = points.Points;
            int n = pts.Count;
            if (n >= 2)
            {
                // The buffer only grows, to the next power of two: 70 points gives 128.
                if (scratch.Length < n) scratch = new Vector3[Mathf.NextPowerOfTwo(n)];
                var lp = scratch;
                for (int i = 0; i < n; i++) lp[i] = Visuals.FromFrame(new Vector3d(pts[i].X, pts[i].Y, pts[i].Z));
                float half = Width * 0.5f;
                for (int i = 0; i < n; i++)
                {
                    // The last point uses the backward difference; n >= 2 ensures lp[i - 1]
                    // exists.
                    Vector3 tangent = (i < n - 1 ? lp[i + 1] - lp[i] : lp[i] - lp[i - 1]);
                    Vector3 toCam = (camPos - lp[i]).normalized;
                    // A segment pointing straight at the camera gives a zero side vector, so both
                    // of that point's vertices land on p.
                    Vector3 side = Vector3.Cross(tangent, toCam).normalized;
                    Vector3 p = lp[i];
                    // The end points are never jittered, so the ribbon stays pinned to its source
                    // and its tail.
                    if (Crackle > 0f && i > 0 && i < n - 1)
                    {
                        p += (side * (UnityEngine.Random.value * 2f - 1f) + Vector3.Cross(side, tangent.normalized) * (UnityEngine.Random.value * 2f - 1f)) * Crackle;
                    }
                    float fade = FxCurves.TrailAlpha(now - pts[i].Time, Fade, 0.15f);
                    var col = new Color(1f, 1f, 1f, fade);
                    verts.Add(p - side * half); verts.Add(p + side * half);
                    cols.Add(col); cols.Add(col);
                    // u runs from 0 to 1 along the ribbon; with n = 2 it is 0 and 1, and n >= 2
                    // keeps the divisor nonzero.
                    float u = (float)i / (n - 1);
                    uvs.Add(new Vector2(u, 0f)); uvs.Add(new Vector2(u, 1f));
                    if (i < n - 1)
                    {
                        // Points i and i+1 own vertices b, b+1 and b+2, b+3; the two triangles
                        // join them into one quad.
                        int b = i * 2;
                        tris.Add(b); tris.Add(b + 2); tris.Add(b + 1);
                        tris.Add(b + 1); tris.Add(b + 2); tris.Add(b + 3);
                    }
                }
            }
            // The mesh is cleared even with fewer than two points, so a short trail draws nothing.
            mesh.Clear();
            mesh.SetVertices(verts); mesh.SetColors(cols); mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
        }

        void OnDestroy() { if (mesh != null) Destroy(mesh); if (mat != null) Destroy(mat); }
    }
}
