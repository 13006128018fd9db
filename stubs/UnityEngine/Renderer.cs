// Stand-in for Unity's Renderer and MeshFilter: what would be drawn (materials, enabled) and where (bounds); nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        bool isEnabled = true;
        Material[] slots = new Material[0];
        /// <summary>The instances this renderer made from shared materials (material/materials getters).</summary>
        [NonSerialized] readonly HashSet<Material> owned = new HashSet<Material>();
        [NonSerialized] readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return slots.Length > 0 ? slots[0] : null; }
            set
            {
                if (slots.Length == 0) slots = new Material[1];
                slots[0] = value;
            }
        }

        /// <summary>A copy of the material array; setting it copies the given array.</summary>
        public Material[] sharedMaterials
        {
            get { return (Material[])slots.Clone(); }
            set { slots = (Material[])(value ?? new Material[0]).Clone(); }
        }

        /// <summary>This renderer's own copies of all its materials (made once per slot).</summary>
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i] != null) Own(i);
                }
                return (Material[])slots.Clone();
            }
        }

        Material Own(int i)
        {
            if (!owned.Contains(slots[i]))
            {
                Material copy = new Material(slots[i]) { name = slots[i].name + " (Instance)" };
                owned.Add(copy);
                slots[i] = copy;
            }
            return slots[i];
        }

        /// <summary>Lays the block's values (copied now) over this renderer's materials.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) block.Clear();
            else block.CopyFrom(properties);
        }

        /// <summary>Copies the values last set with SetPropertyBlock into dest.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.CopyFrom(block);
        }

        /// <summary>World-space box around what the renderer draws.</summary>
        public Bounds bounds { get { return WorldBounds(); } }

        internal virtual Bounds WorldBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }
    }

    public partial class MeshFilter : Component
    {
        Mesh shared;
        [NonSerialized] Mesh own;

        public Mesh sharedMesh
        {
            get { return shared; }
            set { shared = value; }
        }

        /// <summary>This filter's own copy of its mesh, made on first use like Unity does.</summary>
        public Mesh mesh
        {
            get
            {
                if (shared == null) return null;
                if (!ReferenceEquals(shared, own))
                {
                    own = shared.Copy(shared.name + " Instance");
                    shared = own;
                }
                return own;
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
            return m != null ? transform.TransformBounds(m.bounds) : base.WorldBounds();
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; }

        public Transform[] bones { get; } = new Transform[0];

        internal override Bounds WorldBounds()
        {
            return sharedMesh != null ? transform.TransformBounds(sharedMesh.bounds) : base.WorldBounds();
        }
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1
    }

    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1
    }

    /// <summary>A line through its points: widths and colours along it, points in world or local space.</summary>
    public partial class LineRenderer : Renderer
    {
        List<Vector3> points = new List<Vector3> { Vector3.zero, new Vector3(0f, 0f, 1f) };
        float curveStart = 1f, curveEnd = 1f;   // the width curve's ends, before widthMultiplier

        public bool useWorldSpace { get; set; } = true;

        public int numCapVertices { get; set; }

        public LineTextureMode textureMode { get; set; }

        public LineAlignment alignment { get; set; }

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public float widthMultiplier { get; set; } = 1f;

        public float startWidth
        {
            get { return curveStart * widthMultiplier; }
            set { curveStart = widthMultiplier != 0f ? value / widthMultiplier : value; }
        }

        public float endWidth
        {
            get { return curveEnd * widthMultiplier; }
            set { curveEnd = widthMultiplier != 0f ? value / widthMultiplier : value; }
        }

        /// <summary>Number of points; growing adds points at the origin, shrinking drops the last ones.</summary>
        public int positionCount
        {
            get { return points.Count; }
            set
            {
                int n = Math.Max(0, value);
                if (n < points.Count) points.RemoveRange(n, points.Count - n);
                while (points.Count < n) points.Add(Vector3.zero);
            }
        }

        public void SetPosition(int index, Vector3 position) { points[index] = position; }

        public Vector3 GetPosition(int index) { return points[index]; }

        internal override Bounds WorldBounds()
        {
            if (points.Count == 0) return base.WorldBounds();
            Vector3 lo = Vector3.zero, hi = Vector3.zero;
            for (int i = 0; i < points.Count; i++)
            {
                Vector3 p = useWorldSpace ? points[i] : transform.TransformPoint(points[i]);
                lo = i == 0 ? p : Vector3.Min(lo, p);
                hi = i == 0 ? p : Vector3.Max(hi, p);
            }
            float half = Mathf.Max(Mathf.Abs(startWidth), Mathf.Abs(endWidth)) * 0.5f;
            Vector3 pad = new Vector3(half, half, half);
            lo -= pad;
            hi += pad;
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public partial class TrailRenderer : Renderer
    {
    }
}
