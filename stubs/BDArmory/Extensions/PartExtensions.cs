// Stand-in for BDArmory's PartExtensions: damage dealt to a part the way a hit deals it, through its HitpointTracker.
using BDArmory.Damage;

namespace BDArmory.Extensions
{
    public static partial class PartExtensions
    {
        /// <summary>A kerbal on EVA takes it as kerbal damage, any other part as part damage.</summary>
        public static void AddDamage(this Part p, float damage)
        {
            HitpointTracker tracker = p != null ? p.FindModuleImplementing<HitpointTracker>() : null;
            if (tracker == null) return;
            KerbalEVA kerbal = p.FindModuleImplementing<KerbalEVA>();
            if (kerbal != null) tracker.AddDamageToKerbal(kerbal, damage);
            else tracker.AddDamage(damage);
        }
    }

    /// <summary>What made an explosion.</summary>
    public enum ExplosionSourceType { Other, Missile, Bullet, Rocket, BattleDamage }
}
