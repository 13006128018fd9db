/*
 * Each physics step asks the trap how much electric charge the held resource needs, draws it from
 * the vessel and hands the amount received to the trap's Step, which returns how much to
 * annihilate; that amount is drained from this part and turned into heat. Status transitions are
 * compared with the last seen status to post one-off warnings. Update renders the trap's status,
 * and the rounds left when the part feeds a weapon, into the right-click fields. OnStart copies
 * the settings into the trap before any step uses it.
 */
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// Magnetic containment for antimatter stored as a part resource. While
    /// the <see cref="Core.Containment"/> gets electric charge the resource is
    /// safe; if power stops for longer than the grace period, the resource is
    /// annihilated and comes out as heat until the part blows up.
    /// </summary>
    public class ModuleFFWContainment : PartModule, IFFWActivity
    {
        [KSPField] public string resourceName = "Antimatter";
        [KSPField] public float ecPerSecond = 1f;
        [KSPField] public float gracePeriod = 2f;

        /// <summary>Annihilation rate once containment has failed.</summary>
        [KSPField] public float annihilationRate = 0.001f;

        [KSPField(guiActive = true, guiName = "Containment")]
        public string status = "";

        [KSPField(guiActive = false, guiName = "Antimatter rounds")]
        public string rounds = "";

        /// <summary>
        /// Keeps containment state between physics steps; the module only feeds it amounts and
        /// reads back its status.
        /// </summary>
        readonly Core.Containment trap = new Core.Containment();
        PartResource resource;
        PartModule weapon;
        float perShot;
        /// <summary>
        /// Compared with the trap's status each step, so warnings fire once per transition rather
        /// than every frame.
        /// </summary>
        Core.ContainmentStatus lastStatus;

        public float Activity
        {
            get
            {
                if (resource == null) return 0f;
                // Outside flight the trap is never stepped, so the light only shows whether the
                // part holds any resource.
                if (!HighLogic.LoadedSceneIsFlight) return resource.amount > 0 ? 1f : 0f;
                switch (trap.Status)
                {
                    case Core.ContainmentStatus.Empty: return 0f;
                    // Mathf.Repeat gives a 0.2 s cycle: at 0.05 s the value is 0.25, so full
                    // light; at 0.15 s it is 0.75, so dimmed to 0.15.
                    case Core.ContainmentStatus.Failing:
                        // Blink while the field is collapsing.
                        return Mathf.Repeat(Time.time * 5f, 1f) < 0.5f ? 1f : 0.15f;
                    default: return 1f;
                }
            }
        }

        public float LastEvent { get { return -1f; } }

        public override void OnStart(StartState state)
        {
            trap.EcPerSecond = ecPerSecond;
            trap.GracePeriod = gracePeriod;
            trap.AnnihilationRate = annihilationRate;

            resource = part.Resources.Get(resourceName);
            if (!HighLogic.LoadedSceneIsFlight) return;

            // Rounds left, for parts used as antimatter ammunition.
            Bda.Init();
            weapon = Bda.FindWeapon(part);
            string kind; float amount;
            // The rounds field is shown only when the weapon's ammo is this resource with a
            // positive per-shot use; otherwise perShot stays 0 and Update skips it.
            if (Bda.AmmoUse(weapon, out kind, out amount) && kind == resourceName && amount > 0)
            {
                perShot = amount;
                Fields["rounds"].guiActive = true;
            }
        }

        public override string GetInfo()
        {
            // The annihilation rate times kJ per unit, divided by 1e3, is shown as MW; TNT kg per
            // unit divided by 1e3 gives tonnes.
            return string.Format("Magnetic antimatter containment.\n" +
                "<b>Containment:</b> {0:0.##} EC/s while holding {1}.\n" +
                "Without power for {2:0.#} s the {1} starts to annihilate " +
                "({3:N0} MW of heat) until the part explodes.\n" +
                "1 unit = {4:0.#} t TNT.",
                ecPerSecond, resourceName, gracePeriod,
                annihilationRate * Core.Antimatter.KJPerUnit / 1e3,
                Core.Antimatter.TntKgPerUnit / 1e3);
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || resource == null || vessel == null) return;

            double dt = TimeWarp.fixedDeltaTime;
            double held = resource.amount;

            // Ask for the EC the field needs this step.
            double want = trap.EcRequest(held, dt);
            // No charge is requested when the trap wants none; the granted amount, possibly less
            // than asked, is what Step sees.
            double ec = want > 0 ? part.RequestResource("ElectricCharge", want, ResourceFlowMode.ALL_VESSEL) : 0;

            double annihilated = trap.Step(held, ec, dt);
            if (annihilated > 0)
            {
                // Replaced by what the part actually gave up from its own tank, so the heat never
                // exceeds the antimatter removed.
                annihilated = part.RequestResource(resourceName, annihilated, ResourceFlowMode.NO_FLOW);
                part.AddThermalFlux(Core.Antimatter.HeatKW(annihilated, dt));
            }

            if (trap.Status != lastStatus)
            {
                if (trap.Status == Core.ContainmentStatus.Failing && vessel.isActiveVessel)
                {
                    ScreenMessages.PostScreenMessage(
                        part.partInfo.title + ": antimatter containment is losing power!",
                        4f, ScreenMessageStyle.UPPER_LEFT);
                }
                if (trap.Status == Core.ContainmentStatus.Annihilating)
                {
                    Log.Warn(string.Format("{0} on {1}: containment failed, {2:0.####} {3} annihilating.",
                        part.partInfo.title, vessel.vesselName, held, resourceName));
                    if (vessel.isActiveVessel)
                    {
                        ScreenMessages.PostScreenMessage(
                            part.partInfo.title + ": CONTAINMENT FAILED. Antimatter is annihilating!",
                            5f, ScreenMessageStyle.UPPER_LEFT);
                    }
                }
                lastStatus = trap.Status;
            }
        }

        public void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight || resource == null) return;

            switch (trap.Status)
            {
                case Core.ContainmentStatus.Empty: status = "Empty"; break;
                case Core.ContainmentStatus.Contained: status = string.Format("Contained ({0:0.##} EC/s)", ecPerSecond); break;
                // Counts down the grace left, e.g. grace 2 s after 0.5 s unpowered shows "NO POWER
                // (1.5 s)".
                case Core.ContainmentStatus.Failing: status = string.Format("NO POWER ({0:0.0} s)", gracePeriod - trap.UnpoweredFor); break;
                default: status = "FAILED: annihilating"; break;
            }

            if (perShot > 0) rounds = Core.Antimatter.ShotsLeft(resource.amount, perShot).ToString();
        }
    }
}
