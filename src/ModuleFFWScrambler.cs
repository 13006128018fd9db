/*
 * Scramble pays its charge up front and starts the cooldown. Then, for every other loaded vessel
 * whose centre of mass lies within radius of this one, it applies a blackout, a radar shutdown and
 * loss of control for seconds, and hides this vessel for the same span.
 */
using UnityEngine;

namespace FarFutureWeaponry
{
  /// <summary>
  /// Blots out the networks around it: craft within a few km lose radar and CommNet cover for
  /// a few seconds. Also hides this craft from CommNet tracking.
  /// </summary>
  public class ModuleFFWScrambler : PartModule, IFFWActivity
  {
    [KSPField] public float radius = 5000f;
    [KSPField] public float seconds = 20f;
    [KSPField] public float ec = 2000f;
    [KSPField] public float cooldown = 60f;

    [KSPField(guiActive = true, guiName = "Scrambler")]
    public string status = "ready";

    private float readyAt;
    private float scrambledAt = -1000f;

    /// <summary>
    /// 1 for seconds after a scramble; scrambledAt starts at -1000, so it reads 0 at scene start.
    /// </summary>
    public float Activity => (Time.time < scrambledAt + seconds) ? 1f : 0f;
    public float LastEvent => scrambledAt;

    [KSPEvent(guiActive = true, guiName = "Scramble signals")]
    public void Scramble()
    {
      // Cooldown is checked before paying, so a press during recharge costs nothing.
      if (Time.time < readyAt) return;
      if (!ModuleFFWHologram.PayEc(part, ec))
      { ScreenMessages.PostScreenMessage(string.Format("Scrambler: need {0:0} ElectricCharge.", ec), 3f, ScreenMessageStyle.UPPER_CENTER); return; }
      readyAt = Time.time + cooldown;
      scrambledAt = Time.time;
      Bda.Init();
      int hit = 0;
      foreach (Vessel v in FlightGlobals.VesselsLoaded)
      {
        if (v == null || v == vessel) continue;
        // Measured between centres of mass; with the default 5000 a craft 5.1 km off is untouched.
        if (Vector3.Distance(v.CoM, vessel.CoM) > radius) continue;
        Targets.Blackout(v, seconds);
        Targets.RadarsOff(v, seconds);
        Targets.NoControl(v, seconds);    // EW'd vessels can't be commanded
        hit++;
      }
      // This vessel is skipped in the loop above and only hidden itself.
      Targets.Hide(vessel, seconds);
      if (vessel.isActiveVessel) ScreenGlitch.Play(1.2f, 1f, true);
      // Radius is logged in km, e.g. 5000 gives 5 km.
      Log.Info(string.Format("{0}: signals scrambled within {1:0.#} km ({2} craft) for {3:0} s.",
                             vessel.vesselName, radius / 1000f, hit, seconds));
    }

    [KSPAction("Scramble signals")]
    public void ScrambleAction(KSPActionParam p) { Scramble(); }

    public override string GetInfo()
    {
      return string.Format("<b>Scrambler:</b> craft within {0:0.#} km lose radar and CommNet for " +
                           "{1:0} s; remotely flown ones can't be controlled. Hides this craft " +
                           "from CommNet tracking. {2:0} EC, {3:0} s cooldown.",
                           radius / 1000f, seconds, ec, cooldown);
    }

    public void FixedUpdate()
    {
      if (!HighLogic.LoadedSceneIsFlight) return;
      status = Time.time < readyAt ? string.Format("recharging ({0:0} s)", readyAt - Time.time) : "ready";
    }
  }
}
