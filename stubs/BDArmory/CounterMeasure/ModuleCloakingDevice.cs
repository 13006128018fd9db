// Stand-in for BDArmory's ModuleCloakingDevice: a cloak that fades in and out over fadeTime and, while fully on, draws
// ElectricCharge and hides its vessel (VesselCloakInfo).
using UnityEngine;

namespace BDArmory.CounterMeasure
{
    public partial class ModuleCloakingDevice : PartModule
    {
        [KSPField(isPersistant = true)] public bool cloakEnabled;
        /// <summary>ElectricCharge a second while on; short of it, the cloak switches off.</summary>
        [KSPField] public float resourceDrain = 5f;
        [KSPField] public float fadeTime = 1f;

        private bool enabling, disabling;
        private float level;

        public override void OnStart(StartState state)
        {
            if (!cloakEnabled || !HighLogic.LoadedSceneIsFlight) return;
            level = 1f;
            VesselCloakInfo.Register(this);
        }

        [KSPEvent(guiActive = true, guiName = "Toggle Cloak")]
        public void Toggle()
        {
            if (cloakEnabled || enabling) DisableCloak();
            else EnableCloak();
        }

        public void EnableCloak()
        {
            enabling = true;
            disabling = false;
        }

        public void DisableCloak()
        {
            disabling = true;
            enabling = false;
        }

        private void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
            float dt = Time.fixedDeltaTime, fade = dt / Mathf.Max(0.01f, fadeTime);
            if (enabling && (level += fade) >= 1f)
            {
                level = 1f;
                enabling = false;
                cloakEnabled = true;
                VesselCloakInfo.Register(this);
                Debug.Log($"[BDArmory.ModuleCloakingDevice]: {vessel.vesselName} is cloaked.");
            }
            else if (disabling && (level -= fade) <= 0f)
            {
                level = 0f;
                disabling = false;
                cloakEnabled = false;
                Debug.Log($"[BDArmory.ModuleCloakingDevice]: {vessel.vesselName} is no longer cloaked.");
            }
            if (cloakEnabled && !disabling && resourceDrain > 0f
                && part.RequestResource("ElectricCharge", (double)(resourceDrain * dt)) < resourceDrain * dt * 0.99f)
                DisableCloak();
        }
    }
}
