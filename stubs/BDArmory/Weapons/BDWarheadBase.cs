// Stand-in for BDArmory's BDWarheadBase: an armed warhead that goes off when told or when its part is destroyed.

namespace BDArmory.Weapons
{
    public abstract partial class BDWarheadBase : PartModule
    {
        [KSPField(isPersistant = true)] public bool Armed = true;
        public bool hasDetonated;
        public bool fuseFailed;

        public override void OnStart(StartState state)
        {
            if (HighLogic.LoadedSceneIsFlight) part.OnJustAboutToBeDestroyed += DetonateIfPossible;
        }

        public abstract void DetonateIfPossible();
    }
}
