// Stand-in for BDArmory's ModuleTargetingCamera: a gimballed camera that finds where its view ray strikes, slews onto a point
// or a vessel, and holds a ground point or a vessel once stabilised.
using System.Collections;
using System.Runtime.CompilerServices;
using BDArmory.Utils;
using UnityEngine;

namespace BDArmory.Targeting
{
    public partial class ModuleTargetingCamera : PartModule
    {
        [KSPField(isPersistant = true)] public bool cameraEnabled;
        [KSPField] public string cameraTransformName = "camTransform";
        [KSPField] public float maxRayDistance = 15500f;
        /// <summary>Degrees the view may turn from the part's forward.</summary>
        [KSPField] public float gimbalLimit = 120f;
        /// <summary>Degrees a second while slewing.</summary>
        [KSPField] public float slewRate = 60f;
        /// <summary>When set, a stabilised camera whose ray strikes a vessel holds that vessel.</summary>
        [KSPField(isPersistant = true)] public bool CoMLock;
        [KSPField(isPersistant = true)] public double savedLat, savedLong, savedAlt;

        public Transform cameraParentTransform;
        public bool groundStabilized;
        public Vector3 groundTargetPosition;
        public Vector3 targetPointPosition;
        public bool surfaceDetected;
        public bool gimbalLimitReached;

        private Vessel lockedVessel;
        private bool slewingToPosition;
        private bool stopPTPR;

        /// <summary>The held ground point as latitude, longitude and altitude.</summary>
        public Vector3 bodyRelativeGTP
        {
            get { return new Vector3((float)savedLat, (float)savedLong, (float)savedAlt); }
            set
            {
                savedLat = value.x;
                savedLong = value.y;
                savedAlt = value.z;
            }
        }

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            cameraParentTransform = part.FindModelTransform(cameraTransformName);
            if (cameraParentTransform == null)
            {
                cameraParentTransform = new GameObject(cameraTransformName).transform;
                cameraParentTransform.SetParent(part.transform, false);
            }
            if (cameraEnabled) EnableCamera();
        }

        [KSPEvent(guiActive = true, guiName = "Toggle Camera")]
        public void ToggleCamera()
        {
            if (cameraEnabled) DisableCamera();
            else EnableCamera();
        }

        public void EnableCamera()
        {
            cameraEnabled = true;
            TargetingCamera.Get().EnableCamera(cameraParentTransform);
        }

        public void DisableCamera()
        {
            cameraEnabled = false;
            ClearTarget();
            if (TargetingCamera.Instance != null) TargetingCamera.Instance.DisableCamera();
        }

        // A stabilised camera keeps looking at its vessel or ground point, within its gimbal; then it finds its hit point.
        private void FixedUpdate()
        {
            if (!cameraEnabled || vessel == null || cameraParentTransform == null) return;
            if (!slewingToPosition && (lockedVessel != null || groundStabilized))
                cameraParentTransform.rotation = Quaternion.LookRotation(
                    (lockedVessel != null ? (Vector3)lockedVessel.CoM : groundTargetPosition) - cameraParentTransform.position, part.transform.up);
            gimbalLimitReached = Vector3.Angle(cameraParentTransform.forward, part.transform.forward) > gimbalLimit;
            if (gimbalLimitReached)
            {
                ClearTarget();
                cameraParentTransform.rotation = part.transform.rotation;
            }
            GetHitPoint();
        }

        /// <summary>Where the view ray strikes, within maxRayDistance: targetPointPosition, and surfaceDetected if it strikes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetHitPoint()
        {
            Vector3 from = cameraParentTransform.position, dir = cameraParentTransform.forward;
            surfaceDetected = Hits.First(from, dir, maxRayDistance, vessel, out RaycastHit hit);
            targetPointPosition = surfaceDetected ? hit.point : from + dir * maxRayDistance;
            if (surfaceDetected && CoMLock && groundStabilized)
            {
                Part p = Hits.PartOf(hit);
                if (p != null) lockedVessel = p.vessel;
            }
        }

        /// <summary>Holds the point the view ray strikes, if it strikes one (and the vessel struck, with CoMLock).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GroundStabilize()
        {
            GetHitPoint();
            if (!surfaceDetected) return;
            groundStabilized = true;
            groundTargetPosition = targetPointPosition;
            CelestialBody body = vessel.mainBody;
            Vector3d at = targetPointPosition;
            bodyRelativeGTP = new Vector3((float)body.GetLatitude(at), (float)body.GetLongitude(at), (float)body.GetAltitude(at));
        }

        /// <summary>Slews onto the position, or onto the vessel (which it then holds), then stabilises where the view strikes.</summary>
        public IEnumerator PointToPositionRoutine(Vector3 position, Vessel tgtVessel = null, bool clearTgt = true)
        {
            if (clearTgt) ClearTarget();
            stopPTPR = false;
            slewingToPosition = true;
            while (!stopPTPR && cameraEnabled && cameraParentTransform != null)
            {
                if (tgtVessel != null)
                {
                    position = tgtVessel.CoM;
                    lockedVessel = tgtVessel;
                }
                Quaternion want = Quaternion.LookRotation(position - cameraParentTransform.position, part.transform.up);
                cameraParentTransform.rotation = Quaternion.RotateTowards(cameraParentTransform.rotation, want, slewRate * Time.fixedDeltaTime);
                if (Quaternion.Angle(cameraParentTransform.rotation, want) < 0.1f) break;
                yield return new WaitForFixedUpdate();
            }
            bool stopped = stopPTPR;
            slewingToPosition = false;
            stopPTPR = false;
            if (stopped) yield break;
            GetHitPoint();
            if (surfaceDetected) GroundStabilize();
        }

        private void StopPointToPosRoutine()
        {
            if (slewingToPosition) stopPTPR = true;
        }

        private void ClearTarget()
        {
            groundStabilized = false;
            lockedVessel = null;
        }
    }
}
