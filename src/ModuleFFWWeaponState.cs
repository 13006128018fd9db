using UnityEngine;

namespace FarFutureWeaponry
{
    // Activity of a BDArmory weapon on the part, for effects that react to it: full for a
    // moment after each shot, then fading out; at least chargeLevel while the weapon charges;
    // and at least the weapon's heat share, weighted by heatShare.
    public class ModuleFFWWeaponState : PartModule, IFFWActivity
    {
        [KSPField] public float hold = 0.25f;          // seconds at full level after a shot
        [KSPField] public float fade = 0.8f;           // seconds back to zero
        [KSPField] public float chargeLevel = 1f;      // level while the weapon charges
        [KSPField] public bool flashOnShot;            // report the last shot as LastEvent; off by default
        [KSPField] public float heatShare = 0.5f;      // weight of the weapon's heat share (0 to disable)

        private PartModule weapon;

        // IFFWActivity. Time of the weapon's last shot, or -1 with flashOnShot off or before
        // the first shot.
        public float LastEvent
        {
            // A TimeFired of zero or less is read as never fired.
            get { return flashOnShot && weapon != null && Bda.TimeFired(weapon) > 0f ? Bda.TimeFired(weapon) : -1f; }
        }

        public float Activity
        {
            get
            {
                if (weapon == null) { return 0f; }
                // 1 through the hold after a shot, then fading out
                float level = 0f;
                float fired = Bda.TimeFired(weapon);
                // Example: hold 0.25 s and fade 0.8 s, 0.65 s after a shot: 1 - 0.4/0.8 = 0.5.
                // Max(0.01, fade) avoids dividing by zero when fade is 0.
                if (fired > 0f)
                {
                    float since = Time.time - fired;
                    level = since <= hold ? 1f : Mathf.Clamp01(1f - (since - hold) / Mathf.Max(0.01f, fade));
                }
                // charging weapons show the build-up too
                if (Bda.IsCharging(weapon)) { level = Mathf.Max(level, chargeLevel); }
                // and the weapon's heat
                return Mathf.Max(level, Bda.HeatShare(weapon) * heatShare);
            }
        }

        public override void OnStart(StartState state)
        {
            // flight only
            if (!HighLogic.LoadedSceneIsFlight) { return; }
            // Outside flight weapon stays null, so Activity reports 0 and LastEvent -1.
            Bda.Init();
            weapon = Bda.FindWeapon(part);
            if (weapon == null) { Log.Warn(part.partInfo?.title + ": ModuleFFWWeaponState found no BDArmory weapon on the part."); }
        }
    }
}
