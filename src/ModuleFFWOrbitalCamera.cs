using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FarFutureWeaponry
{
    // Orbital optics for targeting pods. BDArmory's targeting camera finds its ground point
    // with a raycast against colliders, which don't exist far below an orbiting craft. Put this
    // on a targeting pod part and, when the collider raycast hits nothing, the point is computed
    // from the body's terrain height instead, so the pod sees and locks ground from orbit.
    // The pod's camera image is also rendered at a higher resolution, antialiased.
    public class ModuleFFWOrbitalCamera : PartModule
    {
        [KSPField] public float resolutionScale = 2f;   // multiplier on BDArmory's camera resolution
        [KSPField] public int maxResolution = 2048;     // upper limit for the scaled resolution
        [KSPField] public int antiAliasing = 4;         // MSAA on the camera image (Unity takes 1, 2, 4 or 8)

        private PartModule tgp;
        /// <summary>
        /// The Harmony patches act on every BDArmory targeting camera. Only pods registered here
        /// are altered, and the rest keep BDArmory's behaviour.
        /// </summary>
        private static readonly Dictionary<PartModule, ModuleFFWOrbitalCamera> cameras = new Dictionary<PartModule, ModuleFFWOrbitalCamera>();
        /// <summary>
        /// Set before the type lookup, so failed patching is not retried by later pods.
        /// </summary>
        private static bool patched;
        private static FieldInfo fGroundStabilized, fGroundTarget, fTargetPoint, fSurface, fGimbalLimit;
        private static FieldInfo fSlewing, fCamParent, fMaxRay, fLockedVessel, fCamsArray;
        private static PropertyInfo pGtp;
        private const int RayMask = 76185601;
        private static int normalRes = -1;              // first seen image width, used when BDArmory's setting can't be read

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) { return; }
            Bda.Init();
            tgp = Bda.FindTargetingCamera(part);
            if (tgp == null)
            {
                Log.Warn(part.partInfo?.title + ": ModuleFFWOrbitalCamera needs a ModuleTargetingCamera on the part.");
                return;
            }
            // Register before patching so the first patched pass already recognises this pod.
            cameras[tgp] = this;
            Patch();
        }

        private void OnDestroy()
        {
            // Unregister so the patches stop touching a destroyed pod's module.
            if (tgp != null) { cameras.Remove(tgp); }
        }

        public override string GetInfo()
        {
            return "<b>Orbital optics:</b> sees and locks the ground from orbit (no colliders needed), " +
                   string.Format("and renders its camera view at {0:0.#}x BDArmory's camera resolution (up to {1}), antialiased.", resolutionScale, maxResolution);
        }

        // Patches ModuleTargetingCamera's hit-point and stabilize passes, and
        // TargetingCamera.EnableCamera so the image render texture can be rebuilt at the pod's
        // resolution (EnablePostfix). The pod is matched by its parent transform.
        private static void Patch()
        {
            if (patched) { return; }
            patched = true;
            Type tcls = Bda.FindType("BDArmory.Targeting.ModuleTargetingCamera");
            Type tgc = Bda.FindType("BDArmory.Targeting.TargetingCamera");
            if (tcls == null || tgc == null)
            {
                Log.Warn("Orbital Camera: BDArmory's targeting camera types not found.");
                return;
            }
            const BindingFlags bf = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            fGroundStabilized = tcls.GetField("groundStabilized", bf);
            fGroundTarget = tcls.GetField("groundTargetPosition", bf);
            fTargetPoint = tcls.GetField("targetPointPosition", bf);
            fSurface = tcls.GetField("surfaceDetected", bf);
            fGimbalLimit = tcls.GetField("gimbalLimitReached", bf);
            fSlewing = tcls.GetField("slewingToPosition", bf);
            fCamParent = tcls.GetField("cameraParentTransform", bf);
            fMaxRay = tcls.GetField("maxRayDistance", bf);
            fLockedVessel = tcls.GetField("lockedVessel", bf);
            pGtp = tcls.GetProperty("bodyRelativeGTP", bf);
            fCamsArray = tgc.GetField("cameras", bf);

            // A single & rather than &&, so the stabilize patch is attempted even when the
            // hit-point patch fails.
            bool optics = HarmonyBridge.Patch(tcls.GetMethod("GetHitPoint", bf),
                    typeof(ModuleFFWOrbitalCamera).GetMethod("HitPointPrefix", BindingFlags.Static | BindingFlags.NonPublic),
                    typeof(ModuleFFWOrbitalCamera).GetMethod("HitPointPostfix", BindingFlags.Static | BindingFlags.NonPublic))
                & HarmonyBridge.Patch(tcls.GetMethod("GroundStabilize", bf),
                    null, typeof(ModuleFFWOrbitalCamera).GetMethod("StabilizePostfix", BindingFlags.Static | BindingFlags.NonPublic));
            if (!optics) { Log.Warn("Orbital Camera: couldn't patch BDArmory's targeting camera: it can't see the ground beyond the terrain colliders."); }
            if (!HarmonyBridge.Patch(tgc.GetMethod("EnableCamera", bf, null, new[] { typeof(Transform) }, null),
                    null, typeof(ModuleFFWOrbitalCamera).GetMethod("EnablePostfix", BindingFlags.Static | BindingFlags.NonPublic)))
            {
                Log.Warn("Orbital Camera: couldn't patch BDArmory's TargetingCamera.EnableCamera: its view stays at the normal resolution.");
            }
        }

        private static bool Mine(PartModule tgp) { return tgp != null && cameras.ContainsKey(tgp); }

        private static void HitPointPrefix(PartModule __instance, out bool __state)
        {
            // Captures whether a ground lock was held before GetHitPoint ran. The postfix restores
            // it from this.
            __state = Mine(__instance) && fGroundStabilized != null && (bool)fGroundStabilized.GetValue(__instance);
        }

        private static void HitPointPostfix(PartModule __instance, bool __state)
        {
            try
            {
                // BDArmory already found a surface, so its own result stands.
                if (!Mine(__instance) || (bool)fSurface.GetValue(__instance)) { return; }
                Vessel v = __instance.vessel;
                if (v == null || v.packed) { return; }
                Transform cam = fCamParent.GetValue(__instance) as Transform;
                // The same ray is cast again. Only when no collider lies within range does terrain
                // take over.
                if (cam == null || RayHitsCollider(__instance, cam)) { return; }
                Vector3 p;
                if (!TerrainHit(v.mainBody, cam.position, cam.forward, (float)fMaxRay.GetValue(__instance), out p)) { return; }
                fTargetPoint.SetValue(__instance, p);
                fSurface.SetValue(__instance, true);
                // keep a ground lock that was held before the pass, unless the gimbal is at its limit
                bool limit = (bool)fGimbalLimit.GetValue(__instance);
                if (__state && !limit)
                {
                    fGroundStabilized.SetValue(__instance, true);
                    // An existing vessel lock keeps its own target. Only a pure ground lock moves
                    // to the terrain point.
                    if (fLockedVessel.GetValue(__instance) == null)
                    {
                        fGroundTarget.SetValue(__instance, p);
                        SetGtp(__instance, p);
                    }
                }
            }
            catch (Exception e) { Bda.WarnOnce("orbitalcam-hit", "Orbital Camera: " + e.Message); }
        }

        // When stabilizing finds no collider, lock the terrain point under the aim instead.
        private static void StabilizePostfix(PartModule __instance)
        {
            try
            {
                if (!Mine(__instance)) { return; }
                Vessel v = __instance.vessel;
                if (v == null || v.packed) { return; }
                Transform cam = fCamParent.GetValue(__instance) as Transform;
                if (cam == null || RayHitsCollider(__instance, cam)) { return; }
                Vector3 p;
                if (!TerrainHit(v.mainBody, cam.position, cam.forward, (float)fMaxRay.GetValue(__instance), out p)) { return; }
                fGroundStabilized.SetValue(__instance, true);
                fGroundTarget.SetValue(__instance, p);
                // A terrain lock and a vessel lock are exclusive.
                fLockedVessel.SetValue(__instance, null);     // the surface point is locked, not a vessel
                SetGtp(__instance, p);
            }
            catch (Exception e) { Bda.WarnOnce("orbitalcam-lock", "Orbital Camera: " + e.Message); }
        }

        private static void SetGtp(PartModule tgp, Vector3 at)
        {
            CelestialBody b = tgp.vessel.mainBody;
            // Optional member: when missing, the lock still works but bodyRelativeGTP keeps its
            // old value.
            if (pGtp != null)
            {
                // Stored as latitude, longitude, altitude in one Vector3.
                pGtp.SetValue(tgp, new Vector3(
                    (float)b.GetLatitude(at), (float)b.GetLongitude(at), (float)b.GetAltitude(at)));
            }
        }

        // Whether the camera ray hits a collider within maxRayDistance; if so BDArmory's own
        // result stands. Like BDArmory's, the ray starts 50 m out, past the craft's own hull.
        private static bool RayHitsCollider(PartModule tgp, Transform cam)
        {
            return Physics.Raycast(new Ray(cam.position + cam.forward * 50f, cam.forward),
                (float)fMaxRay.GetValue(tgp) - 50f, RayMask, QueryTriggerInteraction.Ignore);
        }

        // Marches the ray over the body's terrain height (sea level where the terrain is below
        // an ocean) and bisects the step that went below ground.
        public static bool TerrainHit(CelestialBody body, Vector3 from, Vector3 dir, float range, out Vector3 at)
        {
            // height of p above the terrain or the sea surface
            double Above(Vector3 p)
            {
                double lat, lon, alt;
                body.GetLatLonAlt(p, out lat, out lon, out alt);
                double ground = body.TerrainAltitude(lat, lon, true);
                // Over oceans the sea surface counts as ground, so rays stop at the water rather
                // than the seabed.
                if (body.ocean && ground < 0.0) { ground = 0.0; }
                return alt - ground;
            }

            at = from;
            if (body == null || body.pqsController == null) { return false; }
            // skip rays that pass wide of the body's highest terrain
            Vector3 toBody = (Vector3)(body.position - from);
            float along = Vector3.Dot(toBody, dir);
            double wall = body.Radius + body.pqsController.mapMaxHeight + 100.0;
            if ((toBody - dir * along).sqrMagnitude > wall * wall) { return false; }
            float near = 0f, t = 0f;
            double above = Above(from);
            // Starting at or below the surface returns false rather than a point behind the
            // camera.
            if (above <= 0.0) { return false; }
            for (int step = 0; step < 600 && t < range; step++)
            {
                near = t;
                // Step half the current height, at least 5 m, never past range. Example: 10 km up
                // gives a 5 km step. There are at most 600 steps.
                t = Mathf.Min(range, t + Mathf.Max(5f, (float)above * 0.5f));
                above = Above(from + dir * t);
                if (above <= 0.0)
                {
                    float lo = near, hi = t;
                    // Bisects the last step to 0.5 m or 24 halvings, returning the below-ground
                    // end.
                    for (int i = 0; i < 24 && hi - lo > 0.5f; i++)
                    {
                        float mid = 0.5f * (lo + hi);
                        if (Above(from + dir * mid) > 0.0) { lo = mid; } else { hi = mid; }
                    }
                    at = from + dir * hi;
                    return true;
                }
            }
            return false;
        }

        // BDArmorySettings.TARGET_CAM_RESOLUTION when it can be read, else the first image width seen.
        private static int NormalRes(RenderTexture rt)
        {
            FieldInfo sf = Bda.FindType("BDArmory.Settings.BDArmorySettings")
                ?.GetField("TARGET_CAM_RESOLUTION", BindingFlags.Public | BindingFlags.Static);
            // The pattern only matches a float field. Values under 64 are ignored and the image
            // width is used instead.
            if (sf?.GetValue(null) is float setting && setting >= 64f) { return Mathf.RoundToInt(setting); }
            // Cached once. Every later call without the setting returns this first width.
            if (normalRes < 0) { normalRes = rt.width; }
            return normalRes;
        }

        private static void EnablePostfix(object __instance, Transform parentTransform)
        {
            try
            {
                ModuleFFWOrbitalCamera mod = null;
                foreach (KeyValuePair<PartModule, ModuleFFWOrbitalCamera> kv in cameras)
                {
                    // Cameras are matched by their parent transform lying under a registered part.
                    // Unmatched cameras get normal resolution and no antialiasing.
                    if (kv.Key != null && parentTransform != null && parentTransform.IsChildOf(kv.Key.part.transform))
                    {
                        mod = kv.Value;
                        break;
                    }
                }
                FieldInfo f = __instance.GetType().GetField("targetCamRenderTexture");
                RenderTexture old = f?.GetValue(__instance) as RenderTexture;
                if (old == null) { return; }

                int normal = NormalRes(old);
                // Example: normal 1024 and scale 2 give 2048, capped at maxResolution. Max(normal,
                // …) keeps it from falling below normal.
                int res = mod != null ? Mathf.Max(normal, Mathf.Min(mod.maxResolution, Mathf.RoundToInt(normal * mod.resolutionScale))) : normal;
                // Example: 3 rounds to 4 and 16 clamps to 8. Zero or negative values end up at 1.
                int aa = mod != null ? Mathf.Clamp(Mathf.ClosestPowerOfTwo(mod.antiAliasing), 1, 8) : 1;
                // An unchanged texture is kept, so re-enabling doesn't reallocate it.
                if (old.width == res && old.antiAliasing == aa) { return; }

                RenderTexture rt = new RenderTexture(res, res, old.depth, old.format) { antiAliasing = aa };
                rt.Create();
                // Cameras rendering into the old texture are repointed before it is released.
                Camera[] cams = fCamsArray?.GetValue(__instance) as Camera[];
                if (cams != null)
                {
                    foreach (Camera c in cams)
                    {
                        if (c != null) { c.targetTexture = rt; }
                    }
                }
                f.SetValue(__instance, rt);
                // Release frees the GPU surface and Destroy frees the object. Both run only after
                // nothing points at it.
                old.Release();
                UnityEngine.Object.Destroy(old);
                Log.Info(string.Format("Targeting camera image now {0}x{0}{1}{2}.", res,
                    aa > 1 ? string.Format(", {0}x antialiasing", aa) : "", mod != null ? " (Orbital Camera)" : ""));
            }
            catch (Exception e) { Bda.WarnOnce("orbitalcam-res", "Orbital Camera: couldn't resize the camera image: " + e.Message); }
        }
    }
}
