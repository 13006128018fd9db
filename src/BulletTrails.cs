/*
 * Draws a fading ribbon mesh behind each live bullet whose BDArmory bullet info name matches a
 * configured trail definition. Start reads the definitions once. LateUpdate then walks the active
 * bullets each frame, matches each one to a Trail through byBullet, appends its position in the
 * Visuals frame and records the frame it was seen in. A bullet not seen in a frame loses its link,
 * and its trail keeps fading until TrailPoints reports it faded, when its objects are destroyed.
 * Build rebuilds every trail's mesh each frame as a camera-facing strip, reusing the shared vertex
 * lists and scratch array, which hold data only during one Build call.
 */
using System.Collections;
using System.Collections.Generic;
using FarFutureWeaponry.Core;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// Ribbon trails behind BDArmory bullets whose type a FFW_BULLET_TRAIL node names. Each bullet
    /// gets its own trail, which fades out once the bullet is gone.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class BulletTrails : MonoBehaviour
    {
        /// <summary>
        /// Settings for one bullet type. The field defaults stand for any width, fade or spacing
        /// key a node leaves out.
        /// </summary>
        private class TrailDef
        {
            public float Width = 0.6f, Fade = 2.5f, Spacing = 4f;
            public Color Color;
            public string Bullet;
        }

        /// <summary>
        /// One ribbon and the Unity objects it owns. Bullet is null once the bullet has gone or its
        /// object was reused, SeenFrame is the last frame the bullet was found, and LastAlive is
        /// the bullet's time alive at that sample.
        /// </summary>
        private class Trail
        {
            public readonly TrailPoints Points = new TrailPoints();
            public TrailDef Def;
            public object Bullet;
            public float LastAlive;
            public GameObject Go;
            public Mesh Mesh;
            public Material Mat;
            public int SeenFrame;
        }

        /// <summary>
        /// Keyed by bullet name, so a later node with the same name replaces an earlier one.
        /// </summary>
        private readonly Dictionary<string, TrailDef> defs = new Dictionary<string, TrailDef>();
        private readonly List<Trail> trails = new List<Trail>();
        /// <summary>
        /// Holds only trails still attached to a bullet, while trails also holds detached trails
        /// that are still fading.
        /// </summary>
        private readonly Dictionary<object, Trail> byBullet = new Dictionary<object, Trail>();
        /// <summary>
        /// Collects keys first because byBullet can't be changed while it is being enumerated.
        /// </summary>
        private readonly List<object> ended = new List<object>();
        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<Color> cols = new List<Color>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<int> tris = new List<int>();
        /// <summary>
        /// Caches the definition lookup per bullet info object, null results included, so an
        /// unmatched type costs one name lookup in all.
        /// </summary>
        private readonly Dictionary<object, TrailDef> defByInfo = new Dictionary<object, TrailDef>();
        /// <summary>
        /// Shared and only grows, to the next power of two: 70 points makes it 128 long.
        /// </summary>
        private static Vector3[] scratch = new Vector3[64];

        private void Start()
        {
            Bda.Init();
            // Definitions are patch nodes, so a pack can add its own bullet types.
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("FFW_BULLET_TRAIL"))
            {
                var d = new TrailDef { Bullet = node.GetValue("bullet") };
                // Nodes without a bullet name are skipped.
                if (string.IsNullOrEmpty(d.Bullet))
                    continue;
                d.Color = Visuals.ToColor(Rgba.Parse(node.GetValue("color"), new Rgba(0.4f, 0.6f, 1f, 1f)));
                node.TryGetValue("width", ref d.Width);
                node.TryGetValue("fade", ref d.Fade);
                node.TryGetValue("spacing", ref d.Spacing);
                defs[d.Bullet] = d;
            }

            // Emptying defs makes LateUpdate return at once, so nothing is sampled.
            if (defs.Count > 0 && !Bda.BulletsReadable)
            {
                Log.Warn("Projectile trails are off: BDArmory's bullets couldn't be read.");
                defs.Clear();
            }

            Log.Info($"Projectile trails: {defs.Count} bullet type(s).");
        }

        private void LateUpdate()
        {
            if (defs.Count == 0)
                return;
            float now = Time.time;
            int frame = Time.frameCount;

            IEnumerable active = Bda.ActiveBullets();
            if (active != null)
                foreach (object o in active)
                {
                    var c = o as Component;
                    // Entries that aren't Components and pooled objects that are inactive are
                    // skipped.
                    if (c == null || !c.gameObject.activeInHierarchy)
                        continue;
                    object info = Bda.BulletInfoOf(o);
                    if (info == null)
                        continue;
                    TrailDef def;
                    if (!defByInfo.TryGetValue(info, out def))
                    {
                        string name = Bda.BulletInfoName(info);
                        defByInfo[info] = def = (name != null && defs.TryGetValue(name, out TrailDef d)) ? d : null;
                    }
                    if (def == null)
                        continue;

                    float alive = Bda.BulletTimeAlive(o);
                    Trail t;
                    if (byBullet.TryGetValue(o, out t))
                    {
                        // A pooled object that now carries a different type, or whose time alive
                        // fell (1.2 and then 0.02, say), is a new shot. The old trail is detached
                        // to fade on its own, and a fresh one starts below.
                        if (t.Def != def || alive < t.LastAlive)
                        {
                            t.Bullet = null;
                            byBullet.Remove(o);
                            t = null;
                        }
                    }
                    if (t == null)
                    {
                        t = NewTrail(def);
                        t.Bullet = o;
                        byBullet[o] = t;
                        // First sample is where the shell was BEFORE this frame's integration: begin the trail
                        // at the muzzle rather than one frame of travel downrange.
                        Vector3 from;
                        // The muzzle sample is added only when BulletMuzzle yields a position.
                        if (Bda.BulletMuzzle(o, c.transform.position, alive, out from))
                        {
                            Vector3d at = Visuals.ToFrame(from);
                            t.Points.Add(at.x, at.y, at.z, now);
                        }
                    }
                    t.LastAlive = alive;
                    t.SeenFrame = frame;

                    Vector3d f = Visuals.ToFrame(c.transform.position);
                    t.Points.Add(f.x, f.y, f.z, now);
                }

            // A trail whose bullet stops appearing ends where the bullet did.
            ended.Clear();
            // A bullet still linked but not stamped with this frame has left the active list.
            foreach (KeyValuePair<object, Trail> kv in byBullet)
                if (kv.Value.SeenFrame != frame)
                    ended.Add(kv.Key);
            foreach (object o in ended)
            {
                byBullet[o].Bullet = null;
                byBullet.Remove(o);
            }

            Camera cam = Visuals.Camera;
            // Runs backwards so that RemoveAt doesn't skip the next trail.
            for (int i = trails.Count - 1; i >= 0; i--)
            {
                Trail t = trails[i];
                // Points inside a field age at the field's rate, so a trail held in stopped time doesn't fade.
                if (Chrono.Active)
                {
                    float dt = Time.deltaTime;
                    // Each point is held back by dt times one minus the local speed: with dt 0.02
                    // and speed 0.25 that is 0.015 per frame, and at speed 1 it is nothing.
                    t.Points.Hold(p => dt * (1f - Chrono.SpeedAt(Visuals.FromFrame(new Vector3d(p.X, p.Y, p.Z)))));
                }
                t.Points.Prune(now, t.Def.Fade);
                // A trail is destroyed only after it is detached and fully faded. A live bullet's
                // trail stays even when it is empty.
                if (t.Bullet == null && t.Points.Faded(now, t.Def.Fade))
                {
                    Destroy(t.Go);
                    Destroy(t.Mesh);
                    Destroy(t.Mat);
                    trails.RemoveAt(i);
                    continue;
                }
                // Without a camera the mesh keeps last frame's shape.
                if (cam != null)
                    Build(t, cam.transform.position, now);
            }
        }

        /// <summary>
        /// Each trail gets its own material at half the configured alpha and joins trails. The
        /// caller sets Bullet.
        /// </summary>
        private Trail NewTrail(TrailDef d)
        {
            var go = new GameObject("FFW projectile trail");
            var mesh = new Mesh();
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            Material m = Visuals.Additive(Visuals.Ribbon, new Color(d.Color.r, d.Color.g, d.Color.b, d.Color.a * 0.5f));
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            var t = new Trail { Def = d, Go = go, Mesh = mesh, Mat = m };
            t.Points.MinSpacing = d.Spacing;
            trails.Add(t);
            return t;
        }

        /// <summary>
        /// With fewer than two points the lists stay empty, so the mesh is cleared to nothing.
        /// </summary>
        private void Build(Trail t, Vector3 camPos, float now)
        {
            verts.Clear();
            cols.Clear();
            uvs.Clear();
            tris.Clear();
            IReadOnlyList<TrailPoints.Point> pts = t.Points.Points;
            int n = pts.Count;
            if (n >= 2)
            {
                if (scratch.Length < n)
                    scratch = new Vector3[Mathf.NextPowerOfTwo(n)];
                Vector3[] world = scratch;
                for (int i = 0; i < n; i++)
                    world[i] = Visuals.FromFrame(new Vector3d(pts[i].X, pts[i].Y, pts[i].Z));

                float half = t.Def.Width * 0.5f;
                for (int i = 0; i < n; i++)
                {
                    // Points toward the next point, while the last point reuses the previous
                    // segment's direction.
                    Vector3 along = i < n - 1 ? world[i + 1] - world[i] : world[i] - world[i - 1];
                    // The cross product of the travel direction and the view direction is a side
                    // vector facing the camera. Width 0.6 puts each edge 0.3 from the centre.
                    Vector3 fwd = Vector3.Cross(along, camPos - world[i]).normalized * half;
                    // Alpha falls with the point's age. The vertex colour is white, so the
                    // material supplies the tint.
                    float a = FxCurves.TrailAlpha(now - pts[i].Time, t.Def.Fade, 0.15f);
                    var c = new Color(1f, 1f, 1f, a);
                    verts.Add(world[i] - fwd);
                    verts.Add(world[i] + fwd);
                    cols.Add(c);
                    cols.Add(c);
                    // u runs from 0 at the oldest stored point to 1 at the newest, and v is 0 and
                    // 1 across the strip.
                    float u = (float)i / (n - 1);
                    uvs.Add(new Vector2(u, 0f));
                    uvs.Add(new Vector2(u, 1f));
                    if (i < n - 1)
                    {
                        // Two triangles per segment: for i = 0 they are (0,2,1) and (1,2,3).
                        int k = i * 2;
                        tris.Add(k);
                        tris.Add(k + 2);
                        tris.Add(k + 1);
                        tris.Add(k + 1);
                        tris.Add(k + 2);
                        tris.Add(k + 3);
                    }
                }
            }

            // Clearing first keeps old triangle indices from pointing past a shorter new vertex
            // list.
            t.Mesh.Clear();
            t.Mesh.SetVertices(verts);
            t.Mesh.SetColors(cols);
            t.Mesh.SetUVs(0, uvs);
            t.Mesh.SetTriangles(tris, 0);
            t.Mesh.RecalculateBounds();
        }

        /// <summary>
        /// Releases every trail's GameObject, mesh and material, fading or not.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Trail t in trails)
            {
                if (t.Go != null)
                    Destroy(t.Go);
                if (t.Mesh != null)
                    Destroy(t.Mesh);
                if (t.Mat != null)
                    Destroy(t.Mat);
            }
            trails.Clear();
            byBullet.Clear();
        }
    }
}
