using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>Shades the warhead's core as a black hole: a dark event horizon with a
    /// glowing swirling disc, plus a lensed ring. Uses the black hole shader.</summary>
    public class ModuleFFWBlackHole : PartModule
    {
        [KSPField]
        public string coreTransform = "core";

        /// <summary>Radius of the core model, in metres, to size the effect to it.</summary>
        [KSPField]
        public float meshRadius = 0.18f;

        [KSPField]
        public float horizon = 0.36f;

        [KSPField]
        public float ring = 0.42f;

        [KSPField]
        public float lens = 0.35f;

        [KSPField]
        public float spin = 1.2f;

        [KSPField]
        public float twist = 2.5f;

        private static readonly int EmissiveId = Shader.PropertyToID("_EmissiveColor");
        private static readonly int ShapeId = Shader.PropertyToID("_Shape");
        private static readonly int SwirlId = Shader.PropertyToID("_Swirl");

        private Material mat;

        public override void OnStart(StartState state)
        {
            FfwShaders.Load();
            // Without the shader, the core keeps its original look.
            if (FfwShaders.BlackHole == null) return;

            var t = part.FindModelTransform(coreTransform);
            var r = t != null ? t.GetComponent<Renderer>() : null;
            if (r == null)
            {
                Log.Warn(part.partInfo?.name + ": no core renderer \"" + coreTransform + "\" for the black hole.");
                return;
            }

            // A new material per part, destroyed in OnDestroy.
            mat = new Material(FfwShaders.BlackHole);

            // Carry the pod's glow colour over as the warped light's hue.
            var src = r.sharedMaterial;
            // Read from the shared material before it is replaced below.
            if (src != null && src.HasProperty(EmissiveId))
                mat.SetColor(EmissiveId, src.GetColor(EmissiveId));

            // _Shape packs meshRadius, horizon, ring and lens into x, y, z and w. _Swirl carries
            // spin and twist in x and y, with z and w left at zero.
            mat.SetVector(ShapeId, new Vector4(meshRadius, horizon, ring, lens));
            mat.SetVector(SwirlId, new Vector4(spin, twist, 0f, 0f));
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void OnDestroy()
        {
            if (mat != null) Destroy(mat);
        }
    }
}
