// Stand-in for BDArmory's RadarWarningReceiver: the ping a radar's sweep sends to each vessel it reaches.
using UnityEngine;

namespace BDArmory.Radar
{
    public partial class RadarWarningReceiver : PartModule
    {
        public enum RWRThreatTypes { Detection, MissileLock }

        /// <summary>v: the vessel reached; source: where the radar is; vSource: the radar's vessel.</summary>
        public delegate void RadarPing(Vessel v, Vector3 source, RWRThreatTypes type, float persistTime, Vessel vSource);

        public static event RadarPing OnRadarPing;

        public static void PingRWR(Vessel v, Vector3 source, RWRThreatTypes type, float persistTime, Vessel vSource)
        {
            OnRadarPing?.Invoke(v, source, type, persistTime, vSource);
        }
    }
}
