/*
 * Project checks the cooldown and pays ElectricCharge. Begin then turns every visible hull
 * renderer into holographic materials cached in mats, merges readable meshes per material in the
 * root part's local space, and builds six GameObjects that share those meshes and materials.
 * LateUpdate places each copy at Where(i), animates the shared materials and calls Stop once
 * seconds have passed. Stop clears the targeting hook, destroys the copies, materials and merged
 * meshes, and starts the cooldown. FixedUpdate only refreshes the status text while idle.
 */
using System.Collections.Generic;
using FarFutureWeaponry.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace FarFutureWeaponry
{
    // A hologram projector draws this ship's own model six times round it for `seconds`, one copy on each
    // side. Targeting is told where the copies are, so tracking may follow one instead. Each copy jitters
    // now and then and the copies flicker gently. Costs ElectricCharge and has a cooldown.
    public class ModuleFFWHologram : PartModule, IFFWActivity
    {
        [KSPField] public float seconds = 30;
        [KSPField] public float cooldown = 60;
        [KSPField] public float ec = 1500;
        [KSPField] public string color = "150, 200, 255, 255";
        [KSPField] public float opacity = 0.55f;
        [KSPField(guiActive = true, guiName = "Holograms")] public string status = "ready";

        bool running;
        /// <summary>
        /// With readyAt at 0, the first projection is available at once, and LastEvent reports -10
        /// until one runs.
        /// </summary>
        float readyAt, startedAt = -10;
        readonly List<GameObject> copies = new List<GameObject>();
        /// <summary>
        /// Every copy shares these materials, so one pass in LateUpdate animates all six, and Stop
        /// destroys them.
        /// </summary>
        readonly Dictionary<Material, Material> mats = new Dictionary<Material, Material>();  // source -> holographic copy
        Vector3[] offsets = new Vector3[6];
        readonly List<Mesh> combined = new List<Mesh>();
        /// <summary>
        /// Hologram shader state: x takes the flickering alpha, y stays 3.1, and z runs from 1.2
        /// down to 0.2 as the copies grow solid.
        /// </summary>
        static readonly int StateId = Shader.PropertyToID("_HoloState");
        /// <summary>
        /// Shared by all modules for renderers with no material. Stop leaves it alive and destroys
        /// only its holographic copy.
        /// </summary>
        static Material blank;

        [KSPEvent(guiActive = true, guiName = "Project holograms")]
        public void Project()
        {
            // The request is ignored while cooling down, while already running, or outside flight,
            // and nothing is charged in those cases.
            if (Time.time < readyAt || running || !HighLogic.LoadedSceneIsFlight) return;
            if (!PayEc(part, ec))
            {
                ScreenMessages.PostScreenMessage(string.Format("Holograms: need {0:0} ElectricCharge.", ec), 3);
                return;
            }
            Begin();
        }

        [KSPAction("Project holograms")]
        public void ProjectAction(KSPActionParam p) { Project(); }

        public override string GetInfo()
        {
            return string.Format("<b>Holograms:</b> six copies of the craft round it for {0:0} s ({1:0} EC, {2:0} s cooldown). Optical tracking is likely to follow one instead. They show even while the craft is cloaked.", seconds, ec, cooldown);
        }

        /// <summary>
        /// Activity is 1 while projecting, and LastEvent is the start time of the latest
        /// projection.
        /// </summary>
        public float Activity { get { return running ? 1 : 0; } }
        public float LastEvent { get { return startedAt; } }

        static Material Blank
        {
            get
            {
                if (blank == null)
                {
                    blank = new Material(Visuals.AdditiveShader);
                    blank.name = "FFW hologram blank";
                }
                return blank;
            }
        }

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            FfwShaders.Load();
        }

        // A holographic copy of a material, tinted, keeping its texture. Cached per distinct material.
        Material HoloMaterial(Material src, Color tint)
        {
            // Null slots all map to the one Blank key, so they share a single holographic copy;
            // Blank gives no texture and a white base.
            if (src == null) src = Blank;
            if (mats.TryGetValue(src, out var existing)) return existing;
            Texture tex = src != Blank && src.HasProperty("_MainTex") ? src.mainTexture : null;
            var baseCol = src != Blank && src.HasProperty("_Color") ? src.color : Color.white;
            // The alpha is forced to 1 so that transparency comes only from opacity and the
            // animation.
            baseCol.a = 1;
            Material holo;
            if (FfwShaders.Hologram != null)
            {
                holo = new Material(FfwShaders.Hologram);
                if (tex != null)
                {
                    holo.SetTexture("_MainTex", tex);
                    holo.SetTextureScale("_MainTex", src.mainTextureScale);
                    holo.SetTextureOffset("_MainTex", src.mainTextureOffset);
                }
                holo.SetColor("_BaseColor", baseCol);
                holo.SetColor("_Color", tint);
                holo.SetFloat("_Opacity", opacity);
            }
            else
            {
                // Without the hologram shader, a stock translucent shader carries the look, with
                // opacity held in the colour's alpha.
                holo = new Material(Shader.Find("KSP/Alpha/Translucent") ?? Shader.Find("Legacy Shaders/Transparent/Diffuse"));
                if (tex != null) holo.mainTexture = tex;
                // The colour goes halfway to the tinted colour, so a white base with tint (0.6,
                // 0.8, 1) becomes (0.8, 0.9, 1).
                Color tinted = Color.Lerp(baseCol, baseCol * tint, 0.5f);
                tinted.a = opacity;
                holo.color = tinted;
            }
            mats[src] = holo;
            return holo;
        }

        void Begin()
        {
            running = true;
            startedAt = Time.time;
            Color tint = Visuals.ToColor(Rgba.Parse(color, new Rgba(0.6f, 0.8f, 1f, 1f)));

            // Distance from the root to each copy: a craft of size 4 gets max(10, 4) × 1.3 + 15 =
            // 28 m, and one of size 20 gets 41 m.
            float span = Mathf.Max(10f, vessel.vesselSize.magnitude) * 1.3f + 15f;
            offsets = new[] { Vector3.right * span, Vector3.left * span, Vector3.up * span,
                Vector3.down * span, Vector3.forward * span, Vector3.back * span };

            Transform refT = vessel.rootPart.transform;
            var bySub = new Dictionary<Material, List<CombineInstance>>();
            var foreign = new List<(Mesh mesh, Matrix4x4 m, Material[] mats)>();
            // Every mesh is expressed in the root part's local space, so a copy placed at the
            // root's pose reproduces the craft's layout.
            Matrix4x4 world2Ref = refT.worldToLocalMatrix;
            foreach (var p in vessel.parts)
            {
                if (p == null) continue;
                foreach (var mf in p.FindModelComponents<MeshFilter>())
                {
                    var mr = mf.GetComponent<MeshRenderer>();
                    // Objects whose names start with "FFW ", as this mod's own effect objects do,
                    // are left out.
                    if (mr == null || mf.sharedMesh == null || mf.name.StartsWith("FFW ")) continue;
                    if (!PartOverlay.IsHull(mr)) continue;
                    // Renderers that the cloak has hidden still count, so the holograms show while
                    // the craft is cloaked.
                    if (!((mr.enabled && mr.gameObject.activeInHierarchy) || ModuleFFWCloak.HiddenByCloak(mr))) continue;
                    Mesh mesh = mf.sharedMesh;
                    Material[] mats = mr.sharedMaterials;
                    // There is at least one submesh, and extra submeshes reuse the last material:
                    // three submeshes with two materials gives submesh 2 material 1.
                    int subs = Mathf.Max(1, mesh.subMeshCount);
                    Matrix4x4 m = world2Ref * mf.transform.localToWorldMatrix;
                    var wanted = new Material[subs];
                    for (int s = 0; s < subs; s++)
                        wanted[s] = HoloMaterial(mats.Length != 0 ? mats[Mathf.Min(s, mats.Length - 1)] : null, tint);

                    // CombineMeshes needs readable meshes, so unreadable ones become separate
                    // pieces that carry their own matrix and materials.
                    if (!mesh.isReadable) { foreign.Add((mesh, m, wanted)); continue; }
                    for (int s = 0; s < subs; s++)
                    {
                        List<CombineInstance> list;
                        if (!bySub.TryGetValue(wanted[s], out list)) bySub[wanted[s]] = list = new List<CombineInstance>();
                        // Submeshes are grouped by holographic material, so each distinct material
                        // becomes one merged mesh.
                        list.Add(new CombineInstance { mesh = mesh, subMeshIndex = Mathf.Min(s, mesh.subMeshCount - 1), transform = m });
                    }
                }
            }
            var pieces = new List<(Mesh, Material)>();
            foreach (var kv in bySub)
            {
                var mesh = new Mesh();
                mesh.name = "FFW hologram";
                // 32-bit indices let a merged mesh exceed 65,535 vertices.
                mesh.indexFormat = IndexFormat.UInt32;
                // All instances merge into one submesh with each instance's matrix applied, so the
                // vertices are already in root space.
                mesh.CombineMeshes(kv.Value.ToArray(), true, true);
                combined.Add(mesh);
                pieces.Add((mesh, kv.Key));
            }

            for (int i = 0; i < 6; i++)
            {
                var go = new GameObject("FFW hologram " + i);
                go.transform.SetPositionAndRotation(refT.position, refT.rotation);
                foreach (var pc in pieces)
                {
                    var (mesh, material) = pc;
                    // The identity matrix is used because the merged vertices already carry their
                    // root-space placement.
                    Piece(go.transform, mesh, Matrix4x4.identity, new[] { material });
                }
                foreach (var f in foreign)
                {
                    var (mesh, m, mats) = f;
                    Piece(go.transform, mesh, m, mats);
                }
                copies.Add(go);
            }
            // Targeting gets the Where callback, which returns null once projection stops; Stop
            // also clears the hook.
            Targets.SetHolograms(vessel, Where);
            ScreenGlitch.Play(0.35f, 0.4f, false);
            Log.Info(string.Format("{0}: holograms projected ({1:0} s).", vessel.vesselName, seconds));
        }

        static void Piece(Transform parent, Mesh mesh, Matrix4x4 local, Material[] mats)
        {
            var go = new GameObject("FFW hologram piece");
            go.transform.SetParent(parent, false);
            // The matrix is split into translation (column 3), rotation and scale to place the
            // piece under its copy.
            go.transform.localPosition = local.GetColumn(3);
            go.transform.localRotation = local.rotation;
            go.transform.localScale = local.lossyScale;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = mats;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        // Pays from the whole vessel; free with the infinite-electricity cheat.
        internal static bool PayEc(Part part, double amount)
        {
            if (CheatOptions.InfiniteElectricity) return true;
            double have, max;
            part.vessel.GetConnectedResourceTotals(PartResourceLibrary.ElectricityHashcode, out have, out max, true);
            // Nothing is drawn unless the vessel holds the full amount.
            if (have < amount) return false;
            part.RequestResource("ElectricCharge", amount, ResourceFlowMode.ALL_VESSEL);
            return true;
        }

        Vector3? Where(int i)
        {
            if (!running || vessel == null || i < 0 || i >= offsets.Length) return null;
            // Offsets are turned by the vessel's reference rotation, so the six copies sit along
            // the ship's own axes around the root part.
            return vessel.rootPart.transform.position + vessel.ReferenceTransform.rotation * offsets[i];
        }

        void LateUpdate()
        {
            if (!running || vessel == null) return;
            float age = Time.time - startedAt;
            if (age > seconds) { Stop(); return; }

            Transform refT = vessel.rootPart.transform;
            for (int i = 0; i < copies.Count; i++)
            {
                if (copies[i] == null) continue;
                // For each copy, about 3% of frames jump by up to 0.6 m for that one frame.
                Vector3 shake = Random.value < 0.03f ? Random.insideUnitSphere * 0.6f : Vector3.zero;
                // Value is always present here because running is true and both copies and offsets
                // hold six entries.
                copies[i].transform.SetPositionAndRotation(Where(i).Value + shake, refT.rotation);
            }

            // Appear fast, flicker gently, fade out over the last second.
            float grow = Mathf.Clamp01(age / 0.5f);
            // Fade-in over 0.5 s is multiplied by fade-out over the last second. With seconds 30,
            // age 0.25 gives 0.5 and age 29.6 gives 0.4.
            float solid = grow * Mathf.Clamp01((seconds - age) / 1f);
            // Perlin noise keeps the alpha between roughly 85% and 100% of solid.
            float alpha = solid * (0.85f + 0.15f * Mathf.PerlinNoise(age * 5f, 0));
            foreach (var mat in mats.Values)
            {
                if (mat == null) continue;
                if (FfwShaders.Hologram != null)
                    mat.SetVector(StateId, new Vector4(alpha, 3.1f, 1.2f - solid, 0));
                else
                {
                    Color c = mat.color;
                    c.a = opacity * alpha;
                    mat.color = c;
                }
            }
            status = string.Format("projecting ({0:0} s)", seconds - age);
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || running) return;
            // This status is shown only while idle; LateUpdate writes the status while projecting.
            status = Time.time < readyAt ? string.Format("recharging ({0:0} s)", readyAt - Time.time) : "ready";
        }

        void Stop()
        {
            running = false;
            // The cooldown counts from the end of projection, so with 30 s and 60 s the next
            // projection is possible 90 s after the start.
            readyAt = Time.time + cooldown;
            Targets.SetHolograms(vessel, null);
            foreach (var c in copies) if (c != null) Destroy(c);
            copies.Clear();
            foreach (var m in mats.Values) if (m != null) Destroy(m);
            mats.Clear();
            foreach (var m in combined) if (m != null) Destroy(m);
            combined.Clear();
        }

        void OnDestroy()
        {
            // Destroying the module mid-projection still frees the copies, meshes and materials
            // and clears targeting.
            if (running) Stop();
        }
    }
}
