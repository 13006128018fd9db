// Stand-in for Unity's Mesh: vertex arrays and submesh triangles, with computed normals, tangents and bounds.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>One mesh (one submesh of it) and the matrix it is placed with, for CombineMeshes.</summary>
    public partial struct CombineInstance
    {
        public Mesh mesh { get; set; }

        public int subMeshIndex { get; set; }

        public Matrix4x4 transform { get; set; }
    }

    public sealed partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Vector2[] uvs = new Vector2[0];
        Color[] cols = new Color[0];
        List<int[]> subMeshes = new List<int[]>();
        Bounds box;

        internal override Object CloneObject()
        {
            Mesh copy = (Mesh)base.CloneObject();
            copy.CopyArrays(this);
            return copy;
        }

        /// <summary>A copy of the mesh's data under a new name (MeshFilter.mesh, Instantiate).</summary>
        internal Mesh Copy(string newName)
        {
            Mesh copy = new Mesh { name = newName, indexFormat = indexFormat, box = box };
            copy.CopyArrays(this);
            return copy;
        }

        void CopyArrays(Mesh from)
        {
            verts = (Vector3[])from.verts.Clone();
            norms = (Vector3[])from.norms.Clone();
            tans = (Vector4[])from.tans.Clone();
            uvs = (Vector2[])from.uvs.Clone();
            cols = (Color[])from.cols.Clone();
            subMeshes = new List<int[]>();
            foreach (int[] t in from.subMeshes) subMeshes.Add((int[])t.Clone());
        }

        public IndexFormat indexFormat { get; set; }

        /// <summary>Meshes built here always keep their data on the CPU side.</summary>
        public bool isReadable { get { return true; } }

        public int vertexCount { get { return verts.Length; } }

        public int subMeshCount { get { return subMeshes.Count; } }

        public Bounds bounds
        {
            get { return box; }
            set { box = value; }
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set { verts = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])norms.Clone(); }
            set { norms = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])uvs.Clone(); }
            set { uvs = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        }

        public Color[] colors
        {
            get { return (Color[])cols.Clone(); }
            set { cols = (Color[])(value ?? new Color[0]).Clone(); }
        }

        /// <summary>Every submesh's triangles in one list; setting makes a single submesh and recomputes the bounds.</summary>
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] t in subMeshes) all.AddRange(t);
                return all.ToArray();
            }
            set
            {
                subMeshes.Clear();
                subMeshes.Add((int[])(value ?? new int[0]).Clone());
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh) { return (int[])subMeshes[submesh].Clone(); }

        public void SetVertices(List<Vector3> inVertices) { verts = inVertices.ToArray(); }

        public void SetNormals(List<Vector3> inNormals) { norms = inNormals.ToArray(); }

        public void SetColors(List<Color> inColors) { cols = inColors.ToArray(); }

        /// <summary>Only channel 0 (uv) is kept: the mod uses no other.</summary>
        public void SetUVs(int channel, List<Vector2> inUVs)
        {
            if (channel == 0) uvs = inUVs.ToArray();
        }

        /// <summary>Sets one submesh's triangles (adding submeshes up to it) and recomputes the bounds.</summary>
        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            while (subMeshes.Count <= submesh) subMeshes.Add(new int[0]);
            subMeshes[submesh] = inTriangles.ToArray();
            RecalculateBounds();
        }

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return verts.Length > 0;
                case VertexAttribute.Normal: return norms.Length > 0;
                case VertexAttribute.Tangent: return tans.Length > 0;
                case VertexAttribute.Color: return cols.Length > 0;
                case VertexAttribute.TexCoord0: return uvs.Length > 0;
                default: return false;
            }
        }

        public void Clear()
        {
            verts = new Vector3[0];
            norms = new Vector3[0];
            tans = new Vector4[0];
            uvs = new Vector2[0];
            cols = new Color[0];
            subMeshes.Clear();
            box = new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>A hint for GPU buffers: nothing to do here.</summary>
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                box = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            box = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Per-vertex normals: the area-weighted sum of the faces using each vertex (shared vertices only).</summary>
        public void RecalculateNormals()
        {
            Vector3[] sum = new Vector3[verts.Length];
            foreach (int[] t in subMeshes)
            {
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                    sum[t[i]] += face;
                    sum[t[i + 1]] += face;
                    sum[t[i + 2]] += face;
                }
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            norms = sum;
        }

        /// <summary>Tangents along +u from the uv layout, orthogonalised to the normals; w is the handedness.</summary>
        public void RecalculateTangents()
        {
            int n = verts.Length;
            if (uvs.Length != n || norms.Length != n) return;
            Vector3[] tan = new Vector3[n], bitan = new Vector3[n];
            foreach (int[] t in subMeshes)
            {
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                    Vector2 d1 = uvs[b] - uvs[a], d2 = uvs[c] - uvs[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Mathf.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    Vector3 sdir = (e1 * d2.y - e2 * d1.y) * r;
                    Vector3 tdir = (e2 * d1.x - e1 * d2.x) * r;
                    tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                    bitan[a] += tdir; bitan[b] += tdir; bitan[c] += tdir;
                }
            }
            tans = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 nm = norms[i];
                Vector3 tg = (tan[i] - nm * Vector3.Dot(nm, tan[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(nm, tg), bitan[i]) < 0f ? -1f : 1f;
                tans[i] = new Vector4(tg.x, tg.y, tg.z, w);
            }
        }

        /// <summary>
        /// Replaces this mesh with the given meshes' submeshes, placed by their matrices when useMatrices:
        /// one submesh in all when mergeSubMeshes, else one per instance. Vertex channels that only some
        /// meshes have are filled with defaults; channels none has are left out.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            List<Vector3> v = new List<Vector3>(), nm = new List<Vector3>();
            List<Vector2> uv0 = new List<Vector2>();
            List<Color> c = new List<Color>();
            List<int[]> subs = new List<int[]>();
            bool anyNormals = false, anyUv = false, anyColors = false;
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                int start = v.Count;
                int count = m.verts.Length;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                for (int i = 0; i < count; i++)
                {
                    v.Add(mat.MultiplyPoint3x4(m.verts[i]));
                    nm.Add(m.norms.Length == count ? mat.MultiplyVector(m.norms[i]).normalized : Vector3.zero);
                    uv0.Add(m.uvs.Length == count ? m.uvs[i] : Vector2.zero);
                    c.Add(m.cols.Length == count ? m.cols[i] : Color.white);
                }
                anyNormals |= m.norms.Length == count && count > 0;
                anyUv |= m.uvs.Length == count && count > 0;
                anyColors |= m.cols.Length == count && count > 0;
                int[] t = ci.subMeshIndex < m.subMeshes.Count ? m.subMeshes[ci.subMeshIndex] : new int[0];
                int[] shifted = new int[t.Length];
                for (int i = 0; i < t.Length; i++) shifted[i] = t[i] + start;
                subs.Add(shifted);
            }
            Clear();
            verts = v.ToArray();
            norms = anyNormals ? nm.ToArray() : new Vector3[0];
            uvs = anyUv ? uv0.ToArray() : new Vector2[0];
            cols = anyColors ? c.ToArray() : new Color[0];
            if (mergeSubMeshes)
            {
                List<int> all = new List<int>();
                foreach (int[] t in subs) all.AddRange(t);
                subMeshes.Add(all.ToArray());
            }
            else
            {
                subMeshes.AddRange(subs);
            }
            RecalculateBounds();
        }
    }
}
