// Stand-in for BDArmory's TargetingCamera: the one camera rig that renders the active targeting camera's view into a texture.
using System.Runtime.CompilerServices;
using BDArmory.Settings;
using UnityEngine;

namespace BDArmory.Targeting
{
    public partial class TargetingCamera : MonoBehaviour
    {
        public static TargetingCamera Instance;
        public RenderTexture targetCamRenderTexture;

        private Camera[] cameras;

        /// <summary>The rig, made the first time it is needed (the stand-in's own).</summary>
        internal static TargetingCamera Get()
        {
            if (Instance == null) Instance = new GameObject("TargetingCamera").AddComponent<TargetingCamera>();
            return Instance;
        }

        /// <summary>Puts the rig's cameras on the targeting camera's transform, rendering into a square texture of
        /// BDArmorySettings.TARGET_CAM_RESOLUTION.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnableCamera(Transform parentTransform)
        {
            if (targetCamRenderTexture == null)
            {
                int res = Mathf.RoundToInt(BDArmorySettings.TARGET_CAM_RESOLUTION);
                targetCamRenderTexture = new RenderTexture(res, res, 24, RenderTextureFormat.ARGB32);
                targetCamRenderTexture.Create();
            }
            if (cameras == null) cameras = new[] { new GameObject("TGP Near Camera").AddComponent<Camera>() };
            foreach (Camera c in cameras)
            {
                c.transform.SetParent(parentTransform, false);
                c.targetTexture = targetCamRenderTexture;
                c.enabled = true;
            }
        }

        public void DisableCamera()
        {
            if (cameras == null) return;
            foreach (Camera c in cameras)
                if (c != null) c.enabled = false;
        }
    }
}
