// Stand-in for BDArmory's MissileFire, the weapon manager: it holds the vessel's guard target.
using BDArmory.Targeting;
using UnityEngine;

namespace BDArmory.Control
{
    public partial class MissileFire : PartModule
    {
        public TargetInfo currentTarget;
        private Vessel guardTarget;

        public void SetTarget(TargetInfo target)
        {
            currentTarget = target;
            guardTarget = target != null ? target.Vessel : null;
            Debug.Log($"[BDArmory.MissileFire]: {vessel.vesselName}'s guard target is {(guardTarget != null ? guardTarget.vesselName : "none")}.");
        }
    }
}
