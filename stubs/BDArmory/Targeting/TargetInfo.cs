// Stand-in for BDArmory's TargetInfo: what BDArmory knows of a vessel as a target, kept on the vessel's own GameObject.
using UnityEngine;

namespace BDArmory.Targeting
{
    public partial class TargetInfo : MonoBehaviour
    {
        public Vessel Vessel { get; set; }

        /// <summary>The vessel's TargetInfo, added the first time it is asked for; null for no vessel (the stand-in's own).</summary>
        internal static TargetInfo For(Vessel v)
        {
            if (v == null) return null;
            var info = v.gameObject.GetComponent<TargetInfo>();
            if (info == null)
            {
                info = v.gameObject.AddComponent<TargetInfo>();
                info.Vessel = v;
            }
            return info;
        }
    }
}
