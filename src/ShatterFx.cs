using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    // A part's geometry, cut up and thrown apart, then brought back together into the whole model,
    // which falls to the ground as a dud. It is built from the MESH rather than from
    // FindModelApproximation's boxes, so the pieces keep the part's silhouette.
    //
    // It is cosmetic only: the copy keeps nothing but its meshes and renderers.
    internal sealed class ShatterFx
    {
        /// <summary>Ten pieces: enough to break any hull apart, few enough to cost little to draw.</summary>
        private const int FragmentCount = 10;

        /// <summary>How long a reassembled dud is kept, in seconds.</summary>
        private const float DudLifetime = 120f;

        /// <summary>
        /// Cuts the part's model into pieces and throws them. Null when the model could not be
        /// copied, in which case the caller keeps the whole model.
        /// </summary>
        public static ShatterFx Capture(Part part)
        {
            // a part with no "model" child is cut from its whole transform
            Transform model = part.partTransform != null ? part.partTransform.Find("model") : null;
            if (model == null) model = part.transform;
            // the top bit is cleared so the cast is never negative; the same part always breaks
            // the same way
            try { return new ShatterFx(model, (int)(part.flightID & 0x7fffffff)); }
            catch (System.Exception e) { Log.Warn($"Couldn't copy the bomb's model for the shatter effect: {e.Message}"); return null; }
        }

        private ShatterFx(Transform model, int seed)
        {
            rotation = model.rotation;
            // held through Visuals.ToFrame and turned back into a world position on every tick,
            // never kept as a world position
            anchor = Visuals.ToFrame(model.position);

            // The whole model, copied with its own renderers.
            whole = UnityEngine.Object.Instantiate(model.gameObject, model.position, model.rotation);
            whole.name = "FFW tachyon bomb (copy)";
            // the copy has no parent, so it takes the model's world scale to match its size
            whole.transform.localScale = model.lossyScale;
            // stripped before the materials are copied, so no copies are made for renderers about
            // to go
            Strip(whole);
            // the copy's materials are shared with the original part, so the copy gets its own
            // instance of every one, and changing this copy changes one thing.
            OwnMaterials(whole);

            // the bounds start as the model's position, with no size, so that point is always
            // inside
            Bounds worldBounds = new Bounds(model.position, Vector3.zero);
            foreach (Renderer r in whole.GetComponentsInChildren<Renderer>())
                worldBounds.Encapsulate(r.bounds);
            // an extents magnitude of 3 gives 1.5; a very small model still gets 0.2
            halfHeight = Mathf.Max(0.2f, worldBounds.extents.magnitude * 0.5f);

            pieces = new GameObject("FFW tachyon bomb fragments");
            pieces.transform.SetPositionAndRotation(model.position, model.rotation);

            BuildFragments(seed, worldBounds);
            // with no pieces to throw, the whole model is shown at once
            SetWhole(fragments.Count == 0);
            pieces.SetActive(fragments.Count > 0);
        }

        /// <summary>
        /// Leaves only the mesh: every renderer that is not a MeshRenderer or is switched off, and
        /// every component other than transforms, mesh filters and mesh renderers, is removed, so
        /// the copy does nothing but draw what the model showed.
        /// </summary>
        private static void Strip(GameObject go)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                if (!(r is MeshRenderer) || !r.enabled) Object.DestroyImmediate(r);
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                // a component destroyed earlier in this loop compares equal to null
                if (c == null || c is Transform || c is MeshFilter || c is MeshRenderer) continue;
                Object.DestroyImmediate(c);
            }
        }

        /// <summary>
        /// This copy's own instance of every material it carries, destroyed with it.
        /// </summary>
        private void OwnMaterials(GameObject go)
        {
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // each copy is recorded so Clear destroys it with the copy
                    mats[i] = new Material(mats[i]);
                    materials.Add(mats[i]);
                }
                // sharedMaterials returns a copy of the array, so the changed array has to be
                // assigned back
                r.sharedMaterials = mats;
            }
        }

        private void SetWhole(bool on)
        {
            foreach (Renderer r in whole.GetComponentsInChildren<Renderer>(true)) r.enabled = on;
        }

        // Sorts each triangle into one of FragmentCount clusters by its centroid, and builds each
        // cluster's mesh beside the model. Geometry is read from the model's own meshes
        // (sharedMesh), and a mesh which is disabled, not readable or missing is skipped: there is
        // nothing to cut it with.
        private void BuildFragments(int seed, Bounds worldBounds)
        {
            // without the includeInactive flag only active children are cut
            MeshFilter[] modelMeshes = whole.GetComponentsInChildren<MeshFilter>();
            // vertices are taken into the pieces' own frame, which was set to the model's pose
            Matrix4x4 toFrame = pieces.transform.worldToLocalMatrix;
            List<(int, int, int, int, int)> tris = new List<(int, int, int, int, int)>();   // source mesh, submesh, 3 vertex indices
            List<float> centroids = new List<float>();
            var worldVerts = new List<Vector3[]>();
            var worldNormals = new List<Vector3[]>();
            var worldUvs = new List<Vector2[]>();
            for (int i = 0; i < modelMeshes.Length; i++)
            {
                MeshFilter mf = modelMeshes[i];
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                Mesh m = mf.sharedMesh;
                // a skipped mesh still adds null entries, so the lists stay indexed by i, the
                // index stored with each triangle
                if (mr == null || !mr.enabled || m == null || !m.isReadable)
                { worldVerts.Add(null); worldNormals.Add(null); worldUvs.Add(null); continue; }
                Matrix4x4 local = toFrame * mf.transform.localToWorldMatrix;
                Vector3[] srcVerts = m.vertices, srcNormals = m.normals;
                Vector3[] wv = new Vector3[srcVerts.Length], wn = new Vector3[srcVerts.Length];
                for (int v = 0; v < srcVerts.Length; v++)
                {
                    wv[v] = local.MultiplyPoint3x4(srcVerts[v]);
                    // a mesh whose normal count does not match its vertices gets straight-up
                    // normals
                    wn[v] = srcNormals.Length == srcVerts.Length
                        ? local.MultiplyVector(srcNormals[v]).normalized : Vector3.up;
                }
                worldVerts.Add(wv);
                worldNormals.Add(wn);
                // missing or mismatched UVs become zeros, one per vertex
                worldUvs.Add(m.uv.Length == srcVerts.Length ? m.uv : new Vector2[srcVerts.Length]);
                for (int s = 0; s < m.subMeshCount; s++)
                {
                    int[] t = m.GetTriangles(s);
                    // a trailing index which does not make a whole triangle is dropped
                    for (int k = 0; k + 2 < t.Length; k += 3)
                    {
                        tris.Add((i, s, t[k], t[k + 1], t[k + 2]));
                        Vector3 c = (wv[t[k]] + wv[t[k + 1]] + wv[t[k + 2]]) / 3f;
                        // flat x, y, z triples: triangle i's centroid sits at 3i, 3i + 1 and 3i +
                        // 2
                        centroids.Add(c.x); centroids.Add(c.y); centroids.Add(c.z);
                    }
                }
            }
            // nothing readable to cut: no fragments, and the constructor shows the whole model
            if (tris.Count == 0) return;

            // read as one cluster per triangle; only clusters 0 to FragmentCount - 1 become pieces
            int[] cluster = Core.Shatter.Assign(centroids.ToArray(), FragmentCount, seed);
            // seeded as Assign is, so one part always scatters the same way
            System.Random rng = new System.Random(seed);
            float scatter = Mathf.Max(0.5f, worldBounds.extents.magnitude);
            Vector3 center = Vector3.zero;
            for (int i = 0; i < tris.Count; i++)
                center += new Vector3(centroids[i * 3], centroids[i * 3 + 1], centroids[i * 3 + 2]);
            // a plain mean of the triangle centroids, not weighted by area
            center /= tris.Count;

            for (int f = 0; f < FragmentCount; f++)
            {
                // grouped by source mesh and submesh, so each group keeps that submesh's own
                // material
                var byMat = new Dictionary<(int, int), List<int>>();   // source mesh + submesh -> its selected triangles
                Vector3 sum = Vector3.zero; int count = 0;
                for (int i = 0; i < tris.Count; i++)
                {
                    if (cluster[i] != f) continue;
                    var key = (tris[i].Item1, tris[i].Item2);
                    if (!byMat.TryGetValue(key, out List<int> list)) byMat[key] = list = new List<int>();
                    list.Add(i);
                    sum += new Vector3(centroids[i * 3], centroids[i * 3 + 1], centroids[i * 3 + 2]);
                    count++;
                }
                // a cluster no triangle fell into makes no piece and no fragment
                if (count == 0) continue;
                Vector3 home = sum / count;
                var piece = new GameObject("fragment " + f);
                piece.transform.SetParent(pieces.transform, false);
                // vertices are stored relative to home, so each piece spins about its own centre
                piece.transform.localPosition = home;

                foreach (var kv in byMat)
                {
                    int srcIdx = kv.Key.Item1, submesh = kv.Key.Item2;
                    // vertices are not shared: every triangle gets three new ones
                    var verts = new List<Vector3>(); var normals = new List<Vector3>();
                    var uvs = new List<Vector2>(); var idx = new List<int>();
                    foreach (int t in kv.Value)
                        foreach (int vi in new[] { tris[t].Item3, tris[t].Item4, tris[t].Item5 })
                        { idx.Add(verts.Count); verts.Add(worldVerts[srcIdx][vi] - home); normals.Add(worldNormals[srcIdx][vi]); uvs.Add(worldUvs[srcIdx][vi]); }
                    var pm = new Mesh();
                    // 16-bit indices stop at 65535, so a piece of 22,000 triangles (66,000
                    // vertices) needs 32-bit ones, set before SetTriangles
                    if (verts.Count > 65000) pm.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    pm.SetVertices(verts); pm.SetNormals(normals); pm.SetUVs(0, uvs); pm.SetTriangles(idx, 0);
                    pm.RecalculateBounds();
                    // recorded so Clear destroys it; these meshes are made here, not shared
                    meshes.Add(pm);
                    var go = new GameObject("piece"); go.transform.SetParent(piece.transform, false);
                    go.AddComponent<MeshFilter>().sharedMesh = pm;
                    // the source renderer IS this submesh's material: reference, no copy. clamped
                    // for a submesh-count mismatch between an LOD's mesh and this renderer.
                    MeshRenderer srcR = modelMeshes[srcIdx].GetComponent<MeshRenderer>();
                    MeshRenderer pr = go.AddComponent<MeshRenderer>();
                    Material[] srcMats = srcR.sharedMaterials;
                    // the material is borrowed, not added to the materials list, so Clear never
                    // destroys it
                    pr.sharedMaterial = srcMats.Length > submesh ? srcMats[submesh]
                        : (srcMats.Length > 0 ? srcMats[0] : null);
                }

                Vector3 dir = home - center;
                // a piece closer than 0.01 to the centre has no outward direction and is given a
                // random one
                if (dir.sqrMagnitude < 1e-4f) dir = Random(rng);
                // half a random vector of jitter, so the pieces do not fly out exactly radially
                Vector3 away = (dir.normalized + Random(rng) * 0.5f).normalized;
                fragments.Add(new Fragment
                {
                    T = piece.transform,
                    Home = home,
                    Fly = away * (scatter * (1.5f + 1.5f * (float)rng.NextDouble())),
                    SpinAxis = Random(rng).normalized,
                    SpinDegrees = 90f + 240f * (float)rng.NextDouble(),
                });
            }
        }

        private static Vector3 Random(System.Random rng)
        {
            // each component in [-1, 1)
            return new Vector3((float)rng.NextDouble() * 2f - 1f,
                               (float)rng.NextDouble() * 2f - 1f,
                               (float)rng.NextDouble() * 2f - 1f);
        }

        /// <summary>
        /// One frame of the burst, spread out by <paramref name="spread"/> and brought together when
        /// <paramref name="together"/> is set. After that the whole model takes over and falls until
        /// it lands, its anchor tracked in KSP's own frame rather than in world coordinates, and it
        /// is cleared DudLifetime seconds after it was reassembled.
        /// </summary>
        public void Tick(float spread, bool together, float dt)
        {
            // a copy destroyed from outside also ends the effect
            if (Done || whole == null) { Done = true; return; }
            float t = age += dt;

            if (!reassembled)
            {
                // everything is repositioned from the anchor, which is all the burst ever flew on
                Vector3 at = Visuals.FromFrame(anchor);
                pieces.transform.SetPositionAndRotation(at, rotation);
                whole.transform.SetPositionAndRotation(at, rotation);
                foreach (Fragment f in fragments)
                {
                    // spread 0 puts every piece at home, the assembled shape; spread 1 puts it at
                    // Home + Fly. with scatter 2, Fly is 3 to 6 units long
                    f.T.localPosition = f.Home + f.Fly * spread;
                    f.T.localRotation = Quaternion.AngleAxis(f.SpinDegrees * spread, f.SpinAxis);
                }
                if (together)
                {
                    // this happens once; after it, spread and together are no longer read
                    reassembled = true;
                    reassembledAt = t;
                    // the pieces go and the whole model is shown again
                    pieces.SetActive(false);
                    SetWhole(true);
                }
                // the dud does not start to fall until the next tick
                return;
            }

            // no time passes while paused, so the dud does not fall then
            if (!landed && dt > 0f)
            {
                Vector3 at = Visuals.FromFrame(anchor);
                Vector3 gravity = (Vector3)FlightGlobals.getGeeForceAtPosition(at);
                velocity += gravity * dt;
                Vector3 move = velocity * dt;
                // the model's own centre holds a halfHeight lift off the ground. the ray starts
                // that lift above the anchor and reaches past it by the same, so a terrain face
                // tilted towards the fall cannot be missed.
                Vector3 down = -gravity.normalized;
                // only terrain and scenery stop the fall; vessels and triggers do not
                int mask = LayerMask.GetMask("Local Scenery", "TerrainColliders");
                if (Physics.Raycast(at + down * halfHeight, move.normalized, out RaycastHit hit,
                                    move.magnitude + halfHeight, mask, QueryTriggerInteraction.Ignore))
                {
                    // the model's centre rests halfHeight off the hit point, along the direction
                    // named down
                    at = hit.point + down * halfHeight;
                    // once landed, the anchor is never moved again
                    landed = true;
                }
                else at += move;

                // the water surface is not a collider, so a dud on an ocean world would otherwise
                // keep falling
                CelestialBody body = FlightGlobals.currentMainBody;
                // below sea level on an ocean world the dud stops where it is
                if (body != null && body.ocean && body.GetAltitude(at) < 0d) landed = true;
                anchor = Visuals.ToFrame(at);
            }

            // set on every tick, landed or not, so the model follows the anchor back into world
            // coordinates
            whole.transform.position = Visuals.FromFrame(anchor);

            // a dud is kept for DudLifetime seconds after it was reassembled
            if (t - reassembledAt > DudLifetime) Clear();
        }

        /// <summary>
        /// Destroys the copy, the pieces, and the meshes and materials made for them. The model's
        /// own meshes (Instantiate shares them) are never destroyed: the original part still draws
        /// with them.
        /// </summary>
        public void Clear()
        {
            // set first, so a Tick after Clear returns at once
            Done = true;
            if (whole != null) Object.Destroy(whole);
            if (pieces != null) Object.Destroy(pieces);
            // only the meshes made in BuildFragments are in this list; the model's shared meshes
            // are not
            foreach (Mesh m in meshes) if (m != null) Object.Destroy(m);
            meshes.Clear();
            foreach (Material m in materials) if (m != null) Object.Destroy(m);
            materials.Clear();
        }

        private readonly GameObject whole;
        private readonly GameObject pieces;
        private Vector3d anchor;                // where the model is, in KSP's own frame
        private readonly Quaternion rotation;
        private float halfHeight;
        private bool reassembled;
        private bool landed;
        private float age;
        private readonly List<Fragment> fragments = new List<Fragment>();
        private readonly List<Mesh> meshes = new List<Mesh>();
        private readonly List<Material> materials = new List<Material>();
        private Vector3 velocity;               // the dud's fall (world frame)
        private float reassembledAt;            // set on reassembly; only reassembled duds age

        /// <summary>Gone quiet: cleared and no longer drawn. The caller should drop it.</summary>
        public bool Done { get; private set; }

        /// <summary>
        /// Where the burst is now, for a dot on the map: the centre, not the frozen spot it began at.
        /// </summary>
        public Vector3 Position => Visuals.FromFrame(anchor);

        private sealed class Fragment
        {
            public Transform T;
            public Vector3 Home;
            public Vector3 Fly;
            public Vector3 SpinAxis;
            public float SpinDegrees;
        }
    }
}
