// Stand-in for BDArmory's ModuleRadar: switched on, it sweeps once a second, pinging every vessel in range and locking the weapon
// manager's guard target when it can see it (not while cloaked).
using System.Collections.Generic;
using BDArmory.Control;
using BDArmory.CounterMeasure;
using BDArmory.Targeting;
using UnityEngine;

namespace BDArmory.Radar
{
    public partial class ModuleRadar : PartModule
    {
        [KSPField(isPersistant = true, guiActive = true, guiName = "Radar")]
        public bool radarEnabled;
        /// <summary>m</summary>
        [KSPField] public float radarRange = 20000f;

        private List<TargetSignatureData> lockedTargets = new List<TargetSignatureData>();
        private float nextSweep;

        [KSPEvent(guiActive = true, guiName = "Toggle Radar")]
        public void Toggle()
        {
            if (radarEnabled) DisableRadar();
            else EnableRadar();
        }

        public void EnableRadar()
        {
            radarEnabled = true;
        }

        public void DisableRadar()
        {
            radarEnabled = false;
            UnlockAllTargets();
        }

        public void UnlockAllTargets()
        {
            lockedTargets.Clear();
        }

        private void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || !radarEnabled || vessel == null || Time.time < nextSweep) return;
            nextSweep = Time.time + 1f;
            Vector3 at = transform.position;
            lockedTargets.RemoveAll(t => t.vessel == null || !Sees(t.vessel, at));
            MissileFire manager = vessel.FindPartModuleImplementing<MissileFire>();
            Vessel guard = manager != null && manager.currentTarget != null ? manager.currentTarget.Vessel : null;
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                // Every loaded vessel within radarRange counts as seen, whatever its bearing or
                // size, in this stub; BDArmory's own radar limits detection to its field of view
                // and weighs each target's radar cross-section.
                if (v == vessel || Vector3.Distance(v.CoM, at) > radarRange) continue;
                bool locked = lockedTargets.Exists(t => t.vessel == v);
                if (!locked && v == guard && Sees(v, at))
                {
                    lockedTargets.Add(new TargetSignatureData(v));
                    locked = true;
                    Debug.Log($"[BDArmory.ModuleRadar]: {vessel.vesselName}'s radar locked {v.vesselName}.");
                }
                RadarWarningReceiver.PingRWR(v, at, locked ? RadarWarningReceiver.RWRThreatTypes.MissileLock : RadarWarningReceiver.RWRThreatTypes.Detection,
                    1f, vessel);
            }
        }

        private bool Sees(Vessel v, Vector3 at)
        {
            VesselCloakInfo cloak = v.gameObject.GetComponent<VesselCloakInfo>();
            return (cloak == null || !cloak.cloakEnabled) && Vector3.Distance(v.CoM, at) <= radarRange;
        }
    }
}
