/*
 * Recolours a possessed Kerbal's model and adds pulsing flesh lumps and a third eye to it. Mark
 * attaches this component at most once per model and runs Build. Build walks every renderer under
 * the model, tints its materials by name, collects skinning bones and head and body bounds, and
 * then places the new pieces through Piece, AddLump and AddEye. Update animates the lumps' scale
 * and the pupils' glow each frame. OnDestroy removes every added object and every material
 * instance that Build took. All random placement comes from one generator seeded from the name's
 * hash code.
 */
using System;
using System.Collections.Generic;
using FarFutureWeaponry.Core;
using UnityEngine;

namespace FarFutureWeaponry
{
    // Living Flesh's look for possessed Kerbals: red skin knotted with pulsing
    // lumps, bloodshot eyes with glowing red pupils, and a third eye on top of
    // the head. Built once per Kerbal from whatever meshes the model has;
    // everything we add is parented to the nearest bone of its
    // SkinnedMeshRenderers so it animates with the Kerbal.
    internal sealed class FleshKerbal : MonoBehaviour
    {
        /// <summary>
        /// Skin multiplies a material's existing colour; Bloodshot and Pupil replace it outright.
        /// </summary>
        static readonly Color Skin = new Color(0.95f, 0.42f, 0.40f, 1f);
        static readonly Color Bloodshot = new Color(1f, 0.62f, 0.60f, 1f);
        static readonly Color Pupil = new Color(0.9f, 0.05f, 0.04f, 1f);
        static readonly int EmissiveId = Shader.PropertyToID("_EmissiveColor");

        /// <summary>
        /// Size is the lump's resting local scale after world scaling; Phase and Rate drive the
        /// sine pulse in Update.
        /// </summary>
        class Lump { public Transform T; public Vector3 Size; public float Phase, Rate; }
        readonly List<Lump> lumps = new List<Lump>();
        /// <summary>
        /// Copies returned by Renderer.materials, which Unity instantiates per renderer, so they
        /// are destroyed with this component.
        /// </summary>
        readonly List<Material> owned = new List<Material>();
        /// <summary>
        /// Only pupil materials that have an emissive property; Update pulses their glow.
        /// </summary>
        readonly List<Material> pupils = new List<Material>();
        /// <summary>
        /// Every object created by Piece, so that OnDestroy can remove it.
        /// </summary>
        readonly List<GameObject> added = new List<GameObject>();

        public static void Mark(GameObject model, string name, Kerbal kerbal)
        {
            // An existing component means the look is already built, so repeated calls on the same
            // model do nothing.
            if (model == null || model.GetComponent<FleshKerbal>() != null) return;
            try { model.AddComponent<FleshKerbal>().Build(name, kerbal); }
            catch (Exception e) { Bda.WarnOnce("fleshkerbal", "Living Flesh: couldn't change a possessed Kerbal's look: " + e.Message); }
        }

        // Kit (helmet, visor, flag, jetpack, chute, lights, packs, tanks) keeps
        // its usual colours; everything else gets tinted.
        static bool Skip(string n)
        {
            // Callers pass lower-cased names, and any substring match counts, so any name that
            // merely contains "light" or "tank" is also left alone.
            return n.Contains("helmet") || n.Contains("visor") || n.Contains("flag") || n.Contains("jetpack")
                || n.Contains("chute") || n.Contains("light") || n.Contains("flare")
                || n.Contains("backpack") || n.Contains("cargo") || n.Contains("tank");
        }
        static bool IsSkin(string n) { return n.Contains("head") || n.Contains("hand") || n.Contains("polysurface"); }

        void Build(string name, Kerbal kerbal)
        {
            FleshGrowth.Prepare();
            // A null name falls back to seed 1.
            System.Random rng = new System.Random(name != null ? name.GetHashCode() : 1);

            // The Kerbal's head renderers count as head even when their names lack "head".
            HashSet<Renderer> face = new HashSet<Renderer>();
            if (kerbal != null && kerbal.HeadRenderers != null)
                foreach (Renderer r in kerbal.HeadRenderers) if (r != null) face.Add(r);

            Bounds headBounds = default(Bounds); bool gotHead = false;
            Bounds bodyBounds = default(Bounds); bool gotBody = false;
            // Overwritten by each renderer that is processed, so the added pieces end up on the
            // last one's layer.
            int layer = gameObject.layer;
            List<Transform> bones = new List<Transform>();

            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                // Pieces added under a FleshGrowth are passed over, so they keep their own
                // material.
                if (r == null || r is ParticleSystemRenderer || r.GetComponentInParent<FleshGrowth>() != null) continue;
                string n = r.name.ToLowerInvariant();
                if (Skip(n)) continue;

                SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                if (skinned != null && skinned.bones != null)
                    foreach (Transform b in skinned.bones) if (b != null) bones.Add(b);
                layer = r.gameObject.layer;

                // Eyes, pupils, teeth and tongue are kept out of the body bounds, so those bounds
                // cover only the torso and limbs.
                bool onHead = face.Contains(r) || n.Contains("head");
                if (onHead)
                {
                    if (!gotHead) { headBounds = r.bounds; gotHead = true; } else headBounds.Encapsulate(r.bounds);
                }
                else if (!n.Contains("eye") && !n.Contains("pupil") && !n.Contains("teeth") && !n.Contains("tongue"))
                {
                    if (!gotBody) { bodyBounds = r.bounds; gotBody = true; } else bodyBounds.Encapsulate(r.bounds);
                }

                Material[] mats = r.materials;
                owned.AddRange(mats);
                foreach (Material m in mats)
                {
                    if (m == null || !m.HasProperty("_Color")) continue;
                    // Pupil is tested before eye, so a name containing both gets the red pupil
                    // colour.
                    if (n.Contains("pupil")) { m.color = Pupil; if (m.HasProperty(EmissiveId)) pupils.Add(m); }
                    else if (n.Contains("eye")) m.color = Bloodshot;
                    else if (n.Contains("teeth") || n.Contains("tongue")) m.color *= new Color(0.8f, 0.55f, 0.5f, 1f);
                    else if (onHead || IsSkin(n)) m.color *= Skin;
                    else m.color *= new Color(0.85f, 0.7f, 0.7f, 1f);
                }
            }

            if (gotHead)
            {
                // For example, head extents of (0.1, 0.1, 0.1) have a magnitude of about 0.173,
                // which gives a bigness of about 0.104.
                float bigness = headBounds.extents.magnitude * 0.6f;
                Vector3 outward = kerbal != null && kerbal.headTransform != null ? kerbal.headTransform.forward : transform.forward;
                Vector3 up = transform.up;
                for (int i = 0; i < 5; i++)
                {
                    // A direction that points more than 0.3 along the face is mirrored across the
                    // face plane, so lumps sit on the back and sides, and then it is tipped
                    // upward.
                    Vector3 n = Rand(rng); if (Vector3.Dot(n, outward) > 0.3f) n = Vector3.Reflect(n, outward);
                    n = (n + up * 0.4f).normalized;
                    // Each lump sits 0.85 bigness out from the head's centre and measures between
                    // 0.28 and 0.48 bigness.
                    AddLump(rng, headBounds.center + n * bigness * 0.85f, n, bigness * (float)Lerp(rng, 0.28f, 0.48f), bones, layer);
                }
                // Third eye: up and forward on the head.
                Vector3 nrm = (outward * 0.8f + up * 0.6f).normalized;
                // The eye sits 0.9 bigness out along the up-and-forward normal and measures 0.32
                // bigness.
                AddEye(headBounds.center + nrm * bigness * 0.9f, nrm, bigness * 0.32f, bones, layer);
            }

            if (gotBody)
            {
                // Uses the narrower horizontal extent, and the added 0.01 keeps it above zero. For
                // example, extents of x 0.2 and z 0.15 give 0.145.
                float width = Mathf.Min(bodyBounds.extents.x, bodyBounds.extents.z) * 0.9f + 0.01f;
                for (int i = 0; i < 6; i++)
                {
                    // Squashing y before normalizing spreads the lumps round the sides rather than
                    // over the top and bottom.
                    Vector3 s = Rand(rng); s.y *= 0.4f; s.Normalize();
                    Vector3 normal = s;
                    // Height runs from 0.1 below to 0.6 above the body's centre, in units of
                    // half-height, pushed outward by 0.8 width.
                    Vector3 at = bodyBounds.center + new Vector3(0f, bodyBounds.extents.y * (float)Lerp(rng, -0.1f, 0.6f), 0f) + s * width * 0.8f;
                    AddLump(rng, at, normal, Mathf.Max(0.02f, width * (float)Lerp(rng, 0.3f, 0.55f)), bones, layer);
                }
            }

            Log.Info(string.Format("{0}: possessed look applied ({1} lumps{2}).", name, lumps.Count, gotHead ? ", third eye" : ""));
        }

        // A random direction on the unit sphere.
        static Vector3 Rand(System.Random rng)
        {
            // Picking z uniformly in [-1, 1] and the angle uniformly gives directions spread
            // evenly over the sphere.
            double z = rng.NextDouble() * 2 - 1, theta = rng.NextDouble() * Math.PI * 2;
            double h = Math.Sqrt(1 - z * z);
            return new Vector3((float)(h * Math.Cos(theta)), (float)z, (float)(h * Math.Sin(theta)));
        }
        static double Lerp(System.Random rng, float lo, float hi) { return lo + rng.NextDouble() * (hi - lo); }

        /// <summary>
        /// With no bones collected, the model's own transform is returned.
        /// </summary>
        Transform Nearest(List<Transform> bones, Vector3 at)
        {
            Transform best = transform; float bestD = float.MaxValue;
            foreach (Transform b in bones) { float d = (b.position - at).sqrMagnitude; if (d < bestD) { bestD = d; best = b; } }
            return best;
        }

        /// <summary>
        /// Shared mesh and material mean no copies are made; shadows are off, and each piece is
        /// recorded for OnDestroy.
        /// </summary>
        GameObject Piece(string n, Mesh mesh, Material mat, int layer)
        {
            GameObject go = new GameObject(n);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.layer = layer; added.Add(go);
            return go;
        }

        void AddLump(System.Random rng, Vector3 at, Vector3 normal, float size, List<Transform> bones, int layer)
        {
            GameObject go = Piece("FFW flesh lump", FleshGrowth.blobs[rng.Next(FleshGrowth.blobs.Length)], FleshGrowth.material, layer);
            go.transform.position = at;
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
            // World position is kept when parenting. Scale is set afterward because SetWorldScale
            // divides by the new parent's scale.
            go.transform.SetParent(Nearest(bones, at), true);
            Vector3 world = new Vector3(size * (float)Lerp(rng, 0.8f, 1.4f), size * (float)Lerp(rng, 0.5f, 0.9f), size * (float)Lerp(rng, 0.8f, 1.4f));
            SetWorldScale(go.transform, world);
            // Recording the local scale after world scaling makes the pulse relative to the lump's
            // placed size.
            lumps.Add(new Lump { T = go.transform, Size = go.transform.localScale, Phase = (float)Lerp(rng, 0f, 6.3f), Rate = (float)Lerp(rng, 1.5f, 3.5f) });
        }

        void AddEye(Vector3 at, Vector3 normal, float size, List<Transform> bones, int layer)
        {
            // With no eyeball assets, the third eye is skipped and the head lumps stay.
            if (FleshGrowth.eyeball == null || FleshGrowth.eyeMaterial == null) return;
            // The socket uses the first blob mesh, sunk 0.2 size back along the normal and
            // flattened to half height.
            GameObject socket = Piece("FFW flesh socket", FleshGrowth.blobs[0], FleshGrowth.material, layer);
            socket.transform.position = at - normal * size * 0.2f;
            socket.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal);
            Transform bone = Nearest(bones, at);
            socket.transform.SetParent(bone, true);
            SetWorldScale(socket.transform, new Vector3(size * 1.6f, size * 0.8f, size * 1.6f));

            GameObject eye = Piece("FFW flesh eye", FleshGrowth.eyeball, FleshGrowth.eyeMaterial, layer);
            eye.transform.position = at;
            // Points the eye's forward axis along the normal.
            eye.transform.rotation = Quaternion.LookRotation(normal);
            eye.transform.SetParent(bone, true);
            SetWorldScale(eye.transform, Vector3.one * size);
        }

        static void SetWorldScale(Transform t, Vector3 world)
        {
            // Divides by the parent's lossy scale, ignoring rotation and shear; the 1e-5 floor
            // avoids dividing by zero. For example, a world size of 0.1 under a parent at 0.5
            // gives a local scale of 0.2.
            Vector3 p = t.parent != null ? t.parent.lossyScale : Vector3.one;
            t.localScale = new Vector3(world.x / Mathf.Max(1e-5f, Mathf.Abs(p.x)),
                world.y / Mathf.Max(1e-5f, Mathf.Abs(p.y)), world.z / Mathf.Max(1e-5f, Mathf.Abs(p.z)));
        }

        void Update()
        {
            float t = Time.time;
            // A pulse of plus or minus 8 percent around each lump's resting scale.
            foreach (Lump l in lumps) if (l.T != null) l.T.localScale = l.Size * (1f + 0.08f * Mathf.Sin(t * l.Rate + l.Phase));
            // Glow swings between 0.5 and 1.3 times Pupil. Alpha is reset to 1 because the
            // multiply scales it too.
            Color p = Pupil * (0.9f + 0.4f * Mathf.Sin(t * 2.3f)); p.a = 1f;
            foreach (Material m in pupils) if (m != null) m.SetColor(EmissiveId, p);
        }

        void OnDestroy()
        {
            foreach (GameObject go in added) if (go != null) UnityEngine.Object.Destroy(go);
            foreach (Material m in owned) if (m != null) UnityEngine.Object.Destroy(m);
        }
    }
}
