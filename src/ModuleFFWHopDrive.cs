using System;
using UnityEngine;

namespace FarFutureWeaponry
{
  /// <summary>
  /// A micro-jump drive: hops the vessel a short distance along its heading (or the way it's
  /// pointing when standing) and breaks every lock on it.
  /// </summary>
  public class ModuleFFWHopDrive : PartModule, IFFWActivity
  {
    [KSPField] public float distance = 500f;
    [KSPField] public float ec = 5000f;
    [KSPField] public float cooldown = 45f;

    [KSPField(guiActive = true, guiName = "Hop drive")]
    public string status = "ready";

    private float readyAt;
    private float hoppedAt = -10f;

    /// <summary>
    /// This is the fraction of the cooldown already passed. With 45 s and 9 s left it gives 0.8,
    /// and with no cooldown it is always 1.
    /// </summary>
    public float Activity => cooldown > 0f ? Mathf.Clamp01(1f - (readyAt - Time.time) / cooldown) : 1f;
    public float LastEvent => hoppedAt;

    [KSPEvent(guiActive = true, guiName = "Micro-hop")]
    public void Hop()
    {
      if (Time.time < readyAt || vessel == null || vessel.packed) return;
      // Above 5 m/s of surface speed the hop follows the direction of travel. Slower than that, it
      // follows where the craft points.
      Vector3 dir = vessel.srfSpeed > 5 ? ((Vector3)vessel.srf_velocity).normalized : vessel.ReferenceTransform.up;
      Vector3 from = vessel.CoM, to = from + dir * distance;
      // Refuse a hop that ends in the ground: above the terrain, and above sea level
      // wherever there is a sea.
      var body = vessel.mainBody;
      double lat = body.GetLatitude(to, false), lon = body.GetLongitude(to, false), alt = body.GetAltitude(to);
      double floor = body.TerrainAltitude(lat, lon, true);
      if (body.ocean) floor = Math.Max(floor, 0);
      // The clearance must be at least 5 m or the vessel's size, whichever is larger. A craft 12 m
      // across needs 12 m above the floor.
      if (alt - floor < Mathf.Max(5f, vessel.vesselSize.magnitude))
      {
        ScreenMessages.PostScreenMessage("Micro-hop: the way ahead runs into the ground.", 3f,
          ScreenMessageStyle.UPPER_CENTER);
        return;
      }
      // Charge is paid only after the ground check, so a refused hop costs nothing.
      if (!ModuleFFWHologram.PayEc(part, ec))
      { ScreenMessages.PostScreenMessage(string.Format("Micro-hop: need {0:0} ElectricCharge.", ec), 3f, ScreenMessageStyle.UPPER_CENTER); return; }
      readyAt = Time.time + cooldown;
      hoppedAt = Time.time;
      // Flash where the drive goes off and where it comes back.
      FieldManager.Instance?.HopFlash(from);
      // The transform moves by the same offset as the checked end point.
      vessel.SetPosition(vessel.transform.position + dir * distance, false);
      FieldManager.Instance?.HopFlash(to);
      Targets.BreakLocks(vessel);
      Log.Info(string.Format("{0}: micro-hop {1:0} m.", vessel.vesselName, distance));
    }

    [KSPAction("Micro-hop")]
    public void HopAction(KSPActionParam p) { Hop(); }

    public override string GetInfo()
    {
      return string.Format("<b>Micro-hop:</b> jumps {0:0} m along the way the craft is going and " +
                           "breaks every lock on it. {1:0} EC, {2:0} s cooldown.", distance, ec, cooldown);
    }

    public void FixedUpdate()
    {
      if (!HighLogic.LoadedSceneIsFlight) return;
      status = Time.time < readyAt ? string.Format("recharging ({0:0} s)", readyAt - Time.time) : "ready";
    }
  }
}
