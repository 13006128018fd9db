/*
 * Gives a vessel a persistent, switchable tachyon shield. The static Protects method reports true
 * when any part of a vessel carries this module with the shield on. The IFFWActivity members
 * expose the same on/off state.
 */
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>While switched on, protects the craft from the Tachyon field's freeze and
    /// crawl.</summary>
    public class ModuleFFWTachyonShield : PartModule, IFFWActivity
    {
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Tachyon shield")]
        [UI_Toggle(disabledText = "Off", enabledText = "On", scene = UI_Scene.All, affectSymCounterparts = UI_Scene.All)]
        public bool shieldOn = true;

        [KSPAction("Toggle tachyon shield")]
        public void ToggleAction(KSPActionParam param) { shieldOn = !shieldOn; }

        public override string GetInfo()
        {
            return "While on, the craft is not frozen or slowed by tachyon weapons. No power needed.";
        }

        /// <summary>
        /// A null vessel counts as unprotected. The loop returns at the first part with a shield
        /// switched on and checks only the first matching module on each part.
        /// </summary>
        public static bool Protects(Vessel v)
        {
            if (v == null) return false;
            for (int i = 0; i < v.parts.Count; i++)
            {
                var s = v.parts[i].FindModuleImplementing<ModuleFFWTachyonShield>();
                if (s != null && s.shieldOn) return true;
            }
            return false;
        }

        /// <summary>
        /// Reports 1 while the shield is on and 0 while it is off.
        /// </summary>
        public float Activity { get { return shieldOn ? 1f : 0f; } }
        public float LastEvent { get { return -10f; } }
    }
}
