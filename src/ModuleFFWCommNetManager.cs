/*
 * Keeps a persistent CommNet switch for the vessel: Set flips commsOn, and Apply passes it to
 * Targets.SwitchOff, relabels the PAW button and optionally announces the change. Each physics
 * step FixedUpdate holds the controls of an uncrewed, non-EVA vessel neutral while the switch is
 * off, and refreshes the link and signal lines twice a second. OnDestroy unhooks the control
 * handler and releases the switch.
 */
using UnityEngine;

namespace FarFutureWeaponry
{
  /// <summary>
  /// A CommNet switch: the PAW shows the vessel's link, and switching it off drops the
  /// vessel off CommNet. An uncrewed craft cut off this way takes no control input.
  ///
  /// With CommNet turned off in the difficulty settings, the link line only says whether
  /// the craft could connect at all.
  /// </summary>
  public class ModuleFFWCommNetManager : PartModule, IFFWActivity
  {
    /// <summary>
    /// Persisted, so the silent Apply in OnStart restores the switch when the vessel loads.
    /// </summary>
    [KSPField(isPersistant = true)] public bool commsOn = true;

    [KSPField(guiActive = true, guiName = "CommNet")] public string state = "on";
    [KSPField(guiActive = true, guiName = "Link")] public string link = "";
    [KSPField(guiActive = true, guiName = "Signal")] public string signal = "";

    private Vessel held;
    private FlightInputCallback hold;
    private float nextStatus;

    public float Activity => commsOn ? 1 : 0;
    /// <summary>
    /// Constant: the switch records no event time.
    /// </summary>
    public float LastEvent => -10f;

    public override void OnStart(StartState state)
    {
      if (!HighLogic.LoadedSceneIsFlight) return;
      Targets.InstallCommPatch();
      // Neutralize zeroes the control state handed to OnFlyByWire.
      hold = delegate (FlightCtrlState st) { st.Neutralize(); };
      Apply(false);
    }

    [KSPEvent(guiActive = true, guiName = "Switch CommNet off")]
    public void Toggle()
    {
      Set(!commsOn);
    }

    [KSPAction("Toggle CommNet")]
    public void ToggleAction(KSPActionParam p) { Set(!commsOn); }
    [KSPAction("Switch CommNet on")]
    public void OnAction(KSPActionParam p) { Set(true); }
    [KSPAction("Switch CommNet off")]
    public void OffAction(KSPActionParam p) { Set(false); }

    public void Set(bool on)
    {
      // Setting the current value does nothing, so repeated presses neither log nor post a
      // message.
      if (on == commsOn) return;
      commsOn = on;
      Apply(true);
    }

    private void Apply(bool say)
    {
      Targets.SwitchOff(this, !commsOn);
      Events["Toggle"].guiName = commsOn ? "Switch CommNet off" : "Switch CommNet on";
      state = commsOn ? "on" : "off";
      // Zero makes the status lines refresh on the next physics step.
      nextStatus = 0f;
      if (say && vessel != null && vessel.isActiveVessel)
        ScreenMessages.PostScreenMessage(commsOn
          ? "CommNet on."
          : "CommNet off: hidden from CommNet, no remote control.", 3f,
          ScreenMessageStyle.UPPER_CENTER);
      if (say) Log.Info((vessel?.vesselName) + ": CommNet switched " + (commsOn ? "on" : "off") + ".");
    }

    public override string GetInfo()
    {
      return "<b>CommNet Manager:</b> shows the craft's CommNet link and switches it on and off " +
             "(PAW or action groups). Off, the craft drops off CommNet: it can't be CommNet-tracked, " +
             "transmit science or be flown without Kerbals aboard.";
    }

    public void FixedUpdate()
    {
      if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;

      // Uncrewed and with communications off, the craft's controls are held neutral.
      Vessel pin = !commsOn && vessel.GetCrewCount() == 0 && !vessel.isEVA ? vessel : null;
      // The handler is taken off the last held vessel each step and put back only if still needed,
      // so it is attached at most once and follows the part onto a new vessel.
      if (held != null) held.OnFlyByWire -= hold;
      if ((held = pin) != null) held.OnFlyByWire += hold;

      if (Time.time >= nextStatus) { nextStatus = Time.time + 0.5f; Status(); }
    }

    private void Status()
    {
      signal = "";
      if (!commsOn) { link = "switched off"; return; }
      if (Targets.BlackedOut(vessel)) { link = "blacked out"; return; }
      if (!CommNet.CommNetScenario.CommNetEnabled)
      {
        // Without CommNet only Targets.Connected is asked, a yes or no.
        link = Targets.Connected(vessel) ? "on (CommNet is off in the difficulty settings)" : "no antenna";
        return;
      }
      var c = vessel.connection;
      if (c == null) { link = "none"; return; }
      if (!c.IsConnected) { link = c.InPlasma ? "no signal (plasma blackout)" : "no signal"; return; }
      var path = c.ControlPath;
      // The last link of the control path names the endpoint; e.g. two links give "name (2 hops)",
      // one gives "(1 hop)", and an empty path just "connected".
      string via = path != null && path.Count > 0 ? path[path.Count - 1].end?.displayName : null;
      int hops = path?.Count ?? 0;
      link = via != null
        ? string.Format("{0} ({1} hop{2})", via, hops, hops == 1 ? "" : "s")
        : "connected";
      // Shown as a whole percentage, e.g. 0.734 gives "73%".
      signal = string.Format("{0:0}%", c.SignalStrength * 100);
    }

    private void OnDestroy()
    {
      if (held != null && hold != null) held.OnFlyByWire -= hold;
      held = null;
      Targets.SwitchOff(this, false);
    }
  }
}
