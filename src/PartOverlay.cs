using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// A second copy of a part's hull meshes drawn with its own material, sharing the
    /// hull's meshes and following the hull's visibility.
    internal sealed class PartOverlay
    {
        /// <summary>
        /// Cached by name and shader name, so every overlay built with the same pair shares one
        /// material; a tint per overlay goes through Block, not the material.
        /// </summary>
        static readonly Dictionary<string, Material> shared = new Dictionary<string, Material>();

        readonly List<MeshRenderer> renderers = new List<MeshRenderer>(), sources = new List<MeshRenderer>();
        readonly List<GameObject> objects = new List<GameObject>();
        readonly Part part;
        public readonly Material Material;
        public readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        public Part Part => part;

        private readonly bool follow;

        static Material Shared(Shader shader, string name)
        {
            string key = name + "|" + shader.name;
            Material m;
            // A cached material destroyed elsewhere compares equal to null in Unity and is rebuilt
            // here under the same key.
            if (!shared.TryGetValue(key, out m) || m == null) shared[key] = m = new Material(shader) { name = name };
            return m;
        }

        public PartOverlay(Part part, Shader shader, string name, bool followSource = true)
        {
            follow = followSource;
            this.part = part;
            this.Material = Shared(shader, name);
            foreach (MeshFilter f in part.FindModelComponents<MeshFilter>())
            {
                var r = f != null ? f.GetComponent<MeshRenderer>() : null;
                if (r == null || f.sharedMesh == null) continue;
                if (f.name.StartsWith("FFW ")) continue;                       // one of ours
                if (!IsHull(r)) continue;                                       // effect materials: thruster and light housings, plumes and the like
                if (!f.sharedMesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Normal)) continue;
                var go = new GameObject(name);
                go.layer = f.gameObject.layer;
                go.transform.SetParent(f.transform, false);                     // identity local transform: the mesh is already in the part's model space
                go.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;        // shared, so an engine swap deforming the mesh in place shows through
                var mr = go.AddComponent<MeshRenderer>();
                // filling every slot is what recolours what the mesh's own skin shows; naming
                // only slot 0 left the full-height strip drawn in chrome.
                var mats = new Material[Mathf.Max(1, f.sharedMesh.subMeshCount)];
                for (int i = 0; i < mats.Length; i++) mats[i] = Material;
                mr.sharedMaterials = mats;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // Starts matching the hull's current visibility unless following is off.
                mr.enabled = !follow || r.enabled;
                // sources, renderers and objects stay index-aligned; Apply and SetVisible read
                // sources[i] as the hull for renderers[i].
                sources.Add(r);
                renderers.Add(mr);
                objects.Add(go);
            }
        }

        public bool Empty => renderers.Count == 0;

        /// <summary>
        /// Only the first object is checked; an overlay that wrapped nothing never reports
        /// destroyed.
        /// </summary>
        public bool Destroyed => objects.Count > 0 && objects[0] == null;

        static readonly string[] EffectShaders = { "Waterfall", "Firefly", "Particles", "Particle", "Additive", "Unlit", "Plume", "Smoke", "FX/" };

        /// A renderer counts as hull unless one of its materials uses an effect shader
        /// (plumes, particles, additive or unlit and the like). Only hulls are wrapped;
        /// the rest stay as KSP drew them.
        public static bool IsHull(Renderer r)
        {
            foreach (Material m in r.sharedMaterials)
            {
                if (m == null || m.shader == null) continue;
                string sh = m.shader.name;
                foreach (string s in EffectShaders)
                    if (sh.IndexOf(s, System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }
            return true;
        }

        /// Follow the hull's visibility and publish the tint. Call after writing Block.
        public void Apply()
        {
            for (int i = 0; i < renderers.Count; i++)
            {
                var r = renderers[i];
                if (r == null) continue;
                // A hull renderer that has gone null leaves its overlay shown.
                r.enabled = !follow || sources[i] == null || sources[i].enabled;
                r.SetPropertyBlock(Block);
            }
        }

        public void SetVisible(bool on)
        {
            for (int i = 0; i < renderers.Count; i++)
                if (renderers[i] != null) renderers[i].enabled = on && (!follow || sources[i] == null || sources[i].enabled);
        }

        public void Destroy()
        {
            foreach (GameObject g in objects)
                if (g != null) { g.transform.SetParent(null, false); UnityEngine.Object.Destroy(g); }
            // A hull transform just had children removed. Let KSP re-read the model renderers.
            if (objects.Count > 0 && part != null) part.ResetModelRenderersCache();
            // Clearing makes a second Destroy do nothing and makes Empty true.
            objects.Clear();
            renderers.Clear();
            sources.Clear();
        }
    }
}
