// Stand-in for BDArmory's EngageableWeapon: the common base of its guns and missiles.
namespace BDArmory.Weapons
{
    public abstract partial class EngageableWeapon : PartModule
    {
    }
}
