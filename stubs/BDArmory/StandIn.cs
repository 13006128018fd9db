// The BDArmory stand-in's own entries, no BDArmory counterpart: how the host (example/FfwHost) drives it, and the parts it fits out.
//
//   FIRE   -> StandIn.Fire(part, target, seconds): the part's gun, rocket pod or laser (ModuleWeapon) fires at the target for
//             that long; a missile part (MissileLauncher) is launched at the target instead. False if the part has neither.
//   TARGET -> StandIn.SetGuardTarget(vessel, target): each weapon manager (MissileFire) on the vessel takes the target as its
//             guard target. Returns how many there were.
//   DAMAGE -> StandIn.Damage(part, amount): damage as a hit deals it (PartExtensions.AddDamage, into the part's HitpointTracker).
//
// At the main menu StandInParts fits every loaded part with a HitpointTracker, and every command part with a MissileFire, as
// BDArmory's own config patches do.
using BDArmory.Control;
using BDArmory.Damage;
using BDArmory.Extensions;
using BDArmory.Targeting;
using BDArmory.Weapons;
using BDArmory.Weapons.Missiles;
using UnityEngine;

namespace BDArmory
{
    public static partial class StandIn
    {
        public static bool Fire(Part part, Vessel target, float seconds)
        {
            ModuleWeapon weapon = part.FindModuleImplementing<ModuleWeapon>();
            if (weapon != null)
            {
                weapon.FireAt(target, seconds);
                return true;
            }
            MissileLauncher missile = part.FindModuleImplementing<MissileLauncher>();
            if (missile == null) return false;
            missile.targetVessel = TargetInfo.For(target);
            missile.FireMissile();
            return true;
        }

        public static int SetGuardTarget(Vessel vessel, Vessel target)
        {
            int managers = 0;
            foreach (Part p in vessel.parts)
                foreach (MissileFire m in p.FindModulesImplementing<MissileFire>())
                {
                    m.SetTarget(TargetInfo.For(target));
                    managers++;
                }
            return managers;
        }

        public static void Damage(Part part, float amount)
        {
            part.AddDamage(amount);
        }
    }

    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public partial class StandInParts : MonoBehaviour
    {
        private void Awake()
        {
            int fitted = 0;
            foreach (AvailablePart ap in PartLoader.LoadedPartsList)
            {
                Part prefab = ap.partPrefab;
                if (prefab == null) continue;
                if (prefab.FindModuleImplementing<HitpointTracker>() == null)
                {
                    prefab.gameObject.AddComponent<HitpointTracker>();
                    fitted++;
                }
                if (prefab.FindModuleImplementing<ModuleCommand>() != null && prefab.FindModuleImplementing<MissileFire>() == null)
                    prefab.gameObject.AddComponent<MissileFire>();
            }
            Debug.Log($"[BDArmory]: hitpoints fitted to {fitted} part(s).");
        }
    }
}
