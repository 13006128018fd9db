// Stand-in for Unity's Camera: a perspective viewpoint that renders nothing; onPreCull fires for each camera every frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        /// <summary>Called for every enabled camera on an active object, once per frame, after LateUpdate.</summary>
        public static CameraCallback onPreCull;

        /// <summary>Vertical field of view in degrees.</summary>
        public float fieldOfView { get; } = 60f;

        public RenderTexture targetTexture { get; set; }

        /// <summary>The first enabled camera tagged "MainCamera" on an active object, or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras)
                {
                    if (c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        /// <summary>Enabled cameras on active objects, in the order they were made.</summary>
        public static Camera[] allCameras
        {
            get
            {
                List<Camera> list = new List<Camera>();
                foreach (Camera c in Engine.Live<Camera>())
                {
                    if (c.isActiveAndEnabled) list.Add(c);
                }
                return list.ToArray();
            }
        }

        /// <summary>Pixels from the bottom left of the screen (or target texture); z is the distance along the view.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            float w = targetTexture != null ? targetTexture.width : Screen.width;
            float h = targetTexture != null ? targetTexture.height : Screen.height;
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = local.x / (local.z * tan * (w / h));
            float y = local.y / (local.z * tan);
            return new Vector3((x + 1f) * 0.5f * w, (y + 1f) * 0.5f * h, local.z);
        }

        /// <summary>Fires onPreCull for each camera (an exception in a handler is logged and the rest still run).</summary>
        internal static void PreCullAll()
        {
            CameraCallback handlers = onPreCull;
            if (handlers == null) return;
            foreach (Camera c in allCameras)
            {
                foreach (CameraCallback h in handlers.GetInvocationList())
                {
                    try
                    {
                        h(c);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }

    public static partial class Engine
    {
        /// <summary>The rendering part of a frame, after LateUpdate: particles advance, then each camera's onPreCull.</summary>
        static partial void OnPreCull()
        {
            ParticleSystem.SimulateAll(Time.deltaTime);
            Camera.PreCullAll();
        }

        static partial void OnReset()
        {
            ParticleSystem.ResetRandom();
        }
    }
}
