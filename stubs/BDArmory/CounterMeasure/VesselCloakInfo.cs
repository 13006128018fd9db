// Stand-in for BDArmory's VesselCloakInfo: on a vessel's GameObject, whether a cloak hides the vessel.
using System.Collections.Generic;
using UnityEngine;

namespace BDArmory.CounterMeasure
{
    public partial class VesselCloakInfo : MonoBehaviour
    {
        private readonly HashSet<ModuleCloakingDevice> cloaks = new HashSet<ModuleCloakingDevice>();

        /// <summary>True while a cloak that registered here is fully on and still on this vessel.</summary>
        public bool cloakEnabled
        {
            get
            {
                cloaks.RemoveWhere(c => c == null || !c.cloakEnabled || c.vessel == null || c.vessel.gameObject != gameObject);
                return cloaks.Count > 0;
            }
        }

        /// <summary>A cloak now fully on registers on its vessel.</summary>
        internal static void Register(ModuleCloakingDevice cloak)
        {
            GameObject go = cloak.vessel.gameObject;
            VesselCloakInfo info = go.GetComponent<VesselCloakInfo>();
            if (info == null) info = go.AddComponent<VesselCloakInfo>();
            info.cloaks.Add(cloak);
        }
    }
}
