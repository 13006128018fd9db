using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// Animated hourglass: two glowing sand columns inside a glass mesh; once
    /// the missile is fired the upper one drains into the lower one. The
    /// glass itself is never touched - the sand is shaped to follow its
    /// profile at any fill level.
    /// </summary>
    public class ModuleFFWHourglass : PartModule
    {
        [KSPField] public string topTransform = "sandTop";
        [KSPField] public string bottomTransform = "sandBottom";
        [KSPField] public string streamTransform = "sandStream";
        [KSPField] public string glassTransform = "ChronosGlass";

        /// <summary>How long the sand takes to drain from full, in seconds.</summary>
        [KSPField] public float runSeconds = 40f;

        /// <summary>Share of the sand in the upper half before the missile is fired.</summary>
        [KSPField] public float startFull = 0.85f;

        /// <summary>Scroll speed of the stream's texture, in cycles per second.</summary>
        [KSPField] public float streamSpeed = 2.4f;

        [KSPField] public string color = "80, 255, 110, 255";
        [KSPField] public float idleGlow = 0.6f;
        [KSPField] public float firedGlow = 1.4f;

        const int Steps = 48;
        static readonly int EmissiveId = Shader.PropertyToID("_EmissiveColor");

        // One sand column and its cumulative volume profile.
        class Sand
        {
            public Transform T;
            public Mesh Mesh;
            public Renderer Renderer;
            public Vector3[] Full;
            public float[] Volume;      // [0..Steps] cumulative share at each cut
            public float Base;          // position of the column's origin along the glass axis
            public float Length;        // height of the full column on its axis
            public float Fill = -1f;
        }

        readonly List<Material> mats = new List<Material>();
        readonly List<Material> instances = new List<Material>();
        readonly List<Mesh> meshes = new List<Mesh>();
        Material streamMat;
        Transform stream;
        Sand top, bottom;
        float[] glassZ, glassR;
        Vector3 streamScale;
        float streamBase, streamReach, bottomPeak;
        PartModule missile;
        float firedAt = -1f;
        Color colour;

        public override void OnStart(StartState state)
        {
            colour = Visuals.ToColor(Core.Rgba.Parse(color, new Core.Rgba(0.3f, 1f, 0.45f, 1f)));

            Transform glassT = part.FindModelTransform(glassTransform);
            Mesh glassMesh = glassT != null ? glassT.GetComponent<MeshFilter>()?.sharedMesh : null;
            // With no glass profile, top stays null and Update does nothing.
            if (glassMesh == null || !ReadGlass(glassMesh))
            {
                Log.Warn(part.partInfo?.title + ": ModuleFFWHourglass: no glass mesh " + glassTransform + ".");
                return;
            }

            top = MakeSand(part.FindModelTransform(topTransform), glassT);
            bottom = MakeSand(part.FindModelTransform(bottomTransform), glassT);
            if (top == null || bottom == null)
            {
                Log.Warn(part.partInfo?.title + ": ModuleFFWHourglass: no " + topTransform + " or " + bottomTransform + ".");
                // Both are cleared so that Update's single check on top also covers the case where
                // only one column was found.
                top = bottom = null;
                return;
            }
            // bottomPeak is the full height of the lower column, used later to place the stream's
            // end on its surface.
            bottomPeak = bottom.Length;

            stream = part.FindModelTransform(streamTransform);
            if (stream != null)
            {
                streamScale = stream.localScale;
                streamBase = AxisAt(glassT, stream);
                // How far the stream mesh reaches along its axis, so it can be
                // stretched down to the lower sand's surface.
                Mesh m = stream.GetComponent<MeshFilter>()?.sharedMesh;
                // streamReach is the lowest vertex z, or 0 when no vertex lies below the origin.
                // In that case Show leaves the stream unstretched.
                streamReach = 0f;
                if (m != null)
                {
                    foreach (Vector3 v in m.vertices) streamReach = Mathf.Min(streamReach, v.z);
                }
            }

            foreach (Transform t in new[] { top.T, bottom.T, stream })
            {
                if (t == null) continue;
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>())
                {
                    // Reading materials gives this renderer its own copies. They are kept in
                    // instances so OnDestroy can free them.
                    Material[] ms = r.materials;
                    instances.AddRange(ms);
                    foreach (Material m in ms)
                    {
                        if (m != null && m.HasProperty(EmissiveId)) mats.Add(m);
                    }
                    // Only the first material is scrolled. With several stream renderers, the last
                    // one that has materials wins.
                    if (t == stream && ms.Length > 0) streamMat = ms[0];
                }
            }

            if (HighLogic.LoadedSceneIsFlight)
            {
                Bda.Init();
                missile = Bda.FindMissile(part);
            }
            // The idle fill and glow also apply in the editor, where missile stays null.
            Show(startFull, idleGlow);
        }

        /// <summary>The silhouette of the glass: the outermost radius at each z.</summary>
        bool ReadGlass(Mesh m)
        {
            var radius = new SortedDictionary<int, float>();
            foreach (Vector3 v in m.vertices)
            {
                // Heights are rounded to 1e-4 so vertices on the same ring merge, keeping the
                // widest one. The sorted keys give the ascending z that GlassR's search needs.
                int key = Mathf.RoundToInt(v.z * 10000);
                float r = new Vector2(v.x, v.y).magnitude;
                float old;
                if (!radius.TryGetValue(key, out old) || r > old) radius[key] = r;
            }
            // Interpolation needs at least two distinct heights.
            if (radius.Count < 2) return false;

            glassZ = new float[radius.Count];
            glassR = new float[radius.Count];
            int i = 0;
            foreach (var kv in radius)
            {
                glassZ[i] = kv.Key / 10000f;
                glassR[i] = kv.Value;
                i++;
            }
            return true;
        }

        /// <summary>Outer radius of the glass at a given z, by interpolation along its profile.</summary>
        float GlassR(float z)
        {
            // Heights beyond either end of the profile take the end radius.
            if (z <= glassZ[0]) return glassR[0];
            for (int i = 1; i < glassZ.Length; i++)
            {
                if (z <= glassZ[i])
                {
                    return Mathf.Lerp(glassR[i - 1], glassR[i],
                        (z - glassZ[i - 1]) / Mathf.Max(1e-6f, glassZ[i] - glassZ[i - 1]));
                }
            }
            return glassR[glassR.Length - 1];
        }

        /// <summary>Position of a transform along the glass's own axis.</summary>
        static float AxisAt(Transform glass, Transform t)
        {
            return glass.InverseTransformPoint(t.position).z;
        }

        Sand MakeSand(Transform t, Transform glass)
        {
            MeshFilter mf = t != null ? t.GetComponent<MeshFilter>() : null;
            if (mf == null || mf.sharedMesh == null) return null;

            var s = new Sand();
            s.T = t;
            // mf.mesh gives this part its own copy to deform. Full keeps the undeformed vertices
            // as the reference for every fill.
            s.Mesh = mf.mesh;               // our own copy, deformed as the fill changes
            s.Renderer = t.GetComponent<Renderer>();
            meshes.Add(s.Mesh);
            s.Full = s.Mesh.vertices;
            s.Base = AxisAt(glass, t);          // glass-axis z of this transform's own origin
            // Length starts at 0, so the column is measured from its origin up along +z.
            foreach (Vector3 v in s.Full) s.Length = Mathf.Max(s.Length, v.z);

            // Cumulative volume at [Steps+1] cuts along the column's own axis,
            // as a share of the whole column.
            s.Volume = new float[Steps + 1];
            float step = s.Length / Steps;
            float sum = 0f;
            for (int i = 1; i <= Steps; i++)
            {
                // This is the midpoint rule with slice volume r²·step, leaving out pi since only
                // shares are kept. A straight glass gives Volume[i] = i/48.
                float r = GlassR(s.Base + (i - 0.5f) * step);
                sum += r * r * step;
                s.Volume[i] = sum;
            }
            // The floor avoids dividing by zero when the column has no height.
            for (int i = 0; i <= Steps; i++) s.Volume[i] /= Mathf.Max(1e-9f, sum);
            return s;
        }

        /// <summary>From a known volume share of the sand, the axis position it ends at.</summary>
        static float FillFor(Sand s, float share)
        {
            share = Mathf.Clamp01(share);
            for (int i = 1; i <= Steps; i++)
            {
                if (s.Volume[i] >= share)
                {
                    // The result is a fraction of Length. A share halfway between Volume[9] and
                    // Volume[10] gives (9 + 0.5)/48 ≈ 0.198.
                    return ((i - 1) + Mathf.InverseLerp(s.Volume[i - 1], s.Volume[i], share)) / Steps;
                }
            }
            // This is reached only if rounding leaves the last cut just below share.
            return 1f;
        }

        /// <summary>
        /// Squashes the column to its fill level along its axis. A vertex is
        /// scaled in x and y by the glass radius at its new height over the
        /// glass radius at its old height, so the sides keep following the
        /// glass.
        /// </summary>
        void SetFill(Sand s, float share)
        {
            // Below a 1% share the column is hidden rather than squashed to nothing.
            bool any = share > 0.01f;
            if (s.Renderer != null) s.Renderer.enabled = any;
            if (!any) return;

            // A 2% floor keeps a sliver visible. Fill starts at -1, so the first call always
            // builds the mesh, and later changes under 0.002 are skipped.
            float fill = Mathf.Max(0.02f, FillFor(s, share));
            if (Mathf.Abs(fill - s.Fill) < 0.002f) return;
            s.Fill = fill;

            var v = new Vector3[s.Full.Length];
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 p = s.Full[i];
                float z = p.z * fill;                // the column is squashed along its axis
                // Vertices on the axis have no radius to scale.
                float ratio = new Vector2(p.x, p.y).magnitude > 1e-6f
                    ? GlassR(s.Base + z) / Mathf.Max(1e-5f, GlassR(s.Base + p.z))
                    : 1f;
                v[i] = new Vector3(p.x * ratio, p.y * ratio, z);
            }
            s.Mesh.vertices = v;
            s.Mesh.RecalculateNormals();
            s.Mesh.RecalculateBounds();
        }

        void Update()
        {
            if (top == null) return;

            float glow = idleGlow;
            float left = startFull;
            if (missile != null)
            {
                if (firedAt < 0f && Bda.MissileFired(missile)) firedAt = Time.time;
                if (firedAt >= 0f)
                {
                    // Sand drains linearly at 1/runSeconds per second. From 0.85 with 40 s it
                    // empties after 34 s. The 0.1 floor guards against a zero runSeconds.
                    left = Mathf.Clamp01(startFull - (Time.time - firedAt) / Mathf.Max(0.1f, runSeconds));
                    // Glow flickers between about 0.85 and 1.0 of firedGlow.
                    glow = firedGlow * (0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 6f, 0.37f));
                }
            }

            Show(left, glow);

            // Scroll the stream's texture; it keeps moving while the launcher
            // is idle, just like the rest of the part.
            if (streamMat != null)
            {
                var off = new Vector2(0f, Mathf.Repeat(Time.time * streamSpeed, 1f));
                streamMat.SetTextureOffset("_MainTex", off);
                // The emissive texture scrolls with the main one so the glow moves with the sand.
                if (streamMat.HasProperty("_Emissive")) streamMat.SetTextureOffset("_Emissive", off);
            }
        }

        void Show(float left, float glow)
        {
            SetFill(top, left);
            // The two shares always sum to 1.
            SetFill(bottom, 1f - left);

            // Needs a negative reach, which also keeps the division below from being by zero.
            if (stream != null && streamReach < 0f)
            {
                bool flowing = left > 0.005f;
                foreach (Renderer r in stream.GetComponentsInChildren<Renderer>()) r.enabled = flowing;

                // Stretch the stream down to the lower sand's surface.
                float peak = bottom.Base + (1f - left > 0.01f ? Mathf.Max(0.02f, bottom.Fill) * bottomPeak : 0f) - 0.004f;
                // Both terms are negative when the surface lies below the stream. With streamBase
                // 0.3, peak 0.1 and reach -0.4, z is scaled by 0.5, never below 0.05.
                float lower = Mathf.Max(0.05f, (peak - streamBase) / streamReach);

                // Flicker the stream's width; its length follows the sand.
                float jitter = 0.9f + 0.2f * Mathf.PerlinNoise(Time.time * 20f, 0.71f);
                // Width scales between 0.9 and 1.1.
                stream.localScale = new Vector3(streamScale.x * jitter, streamScale.y * jitter, streamScale.z * lower);
            }

            Color c = colour * glow;
            // Multiplying by glow also scales alpha, so alpha is reset.
            c.a = 1f;
            foreach (Material m in mats)
            {
                if (m != null) m.SetColor(EmissiveId, c);
            }
        }

        void OnDestroy()
        {
            // Frees the material and mesh copies made in OnStart.
            foreach (Material m in instances)
            {
                if (m != null) Destroy(m);
            }
            foreach (Mesh m in meshes)
            {
                if (m != null) Destroy(m);
            }
        }
    }
}
