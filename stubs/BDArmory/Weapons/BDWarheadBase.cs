// Stand-in for BDArmory's BDWarheadBase and BDExplosivePart: an armed warhead that goes off when told or when its part is destroyed.
using BDArmory.Extensions;
using BDArmory.FX;
using BDArmory.Weapons.Missiles;
using UnityEngine;

namespace BDArmory.Weapons
{
    public abstract partial class BDWarheadBase : PartModule
    {
        [KSPField(isPersistant = true)] public bool Armed = true;
        /// <summary>The chance, 0 to 1, that the fuse fails and the warhead is a dud.</summary>
        [KSPField] public float fuseFailureRate = 0f;
        public bool hasDetonated;
        public bool fuseFailed;

        public override void OnStart(StartState state)
        {
            if (HighLogic.LoadedSceneIsFlight) part.OnJustAboutToBeDestroyed += DetonateIfPossible;
        }

        public abstract void DetonateIfPossible();
    }

    public partial class BDExplosivePart : BDWarheadBase
    {
        /// <summary>kg of TNT</summary>
        [KSPField] public float tntMass = 1f;
        [KSPField] public string explModelPath = ModuleWeapon.defaultExplModelPath;
        [KSPField] public string explSoundPath = ModuleWeapon.defaultExplSoundPath;

        /// <summary>Goes off once, if armed; a failed fuse counts as gone off, with no blast.</summary>
        public override void DetonateIfPossible()
        {
            if (hasDetonated || !Armed) return;
            hasDetonated = true;
            if (fuseFailureRate > 0f && Random.value < fuseFailureRate)
            {
                fuseFailed = true;
                Debug.Log($"[BDArmory.BDExplosivePart]: {part.partInfo.title}'s fuse failed.");
                return;
            }
            MissileBase missile = part.FindModuleImplementing<MissileBase>();
            Vessel source = missile != null && missile.SourceVessel != null ? missile.SourceVessel : vessel;
            ExplosionFx.CreateExplosion(part.transform.position, tntMass, explModelPath, explSoundPath,
                missile != null ? ExplosionSourceType.Missile : ExplosionSourceType.Other, part,
                source != null ? source.vesselName : null, part.partInfo.title);
        }
    }
}
