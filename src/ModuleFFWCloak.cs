/*
 * Hides a vessel from view while it holds enough ElectricCharge. FixedUpdate decides whether the
 * cloak is live, records that in static sets shared by every instance, and keeps an optional
 * BDArmory cloaking module in step by reflection. LateUpdate then switches renderers off or on per
 * part, growing a radius from the centre of mass for rippleSeconds after each switch, and writes
 * shader values to outline overlays. Each hidden renderer is kept in a per-part list and in a
 * static set, so Show can restore it and HiddenByCloak can answer for it. Only one module per
 * vessel, the owner, draws; the others restore what they hid and stand down.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
  /// <summary>
  /// Renders the vessel invisible. Each part's hull meshes, effect renderers and, seen from
  /// outside, its interior are switched off. A shader outline ripples out from the centre of
  /// mass as the cloak comes on or goes off. Where BDArmory's ModuleCloakingDevice is fitted,
  /// it is switched along with the cloak. Missiles ignore radar pings from a cloaked vessel.
  ///
  /// Power is charge per second while it's on. A drained battery switches it off until the
  /// charge's there again.
  /// </summary>
  public class ModuleFFWCloak : PartModule, IFFWActivity
  {
    /// <summary>
    /// Wanted state, set from the PAW or action groups; FixedUpdate checks it against available
    /// charge to set active, so it can stay true while the cloak is off for lack of power.
    /// </summary>
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = false,
              guiName = "Cloak"),
     UI_Toggle(disabledText = "Off", enabledText = "On", scene = UI_Scene.Flight)]
    public bool cloakOn;
    /// <summary>
    /// Gates only the outline overlays in LateUpdate; renderers are hidden whether it is on or off.
    /// </summary>
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true,
              guiName = "Cloak outline"),
     UI_Toggle(disabledText = "Off", enabledText = "On")]
    public bool outline = true;
    /// <summary>
    /// Drawn each physics step as this times the fixed step, e.g. 10 × 0.02 s = 0.2 EC.
    /// </summary>
    [KSPField] public float ecPerSecond = 10f;
    [KSPField] public float rippleSeconds = 0.8f;
    [KSPField] public string color = "120, 180, 255, 255";
    [KSPField(guiActive = true, guiName = "Cloak status")]
    public string status = "";

    [KSPAction("Toggle cloak")]
    public void ToggleAction(KSPActionParam p) => cloakOn = !cloakOn;
    [KSPAction("Cloak on")]
    public void OnAction(KSPActionParam p) => cloakOn = true;
    [KSPAction("Cloak off")]
    public void OffAction(KSPActionParam p) => cloakOn = false;

    public override string GetInfo()
    {
      return string.Format("<b>Cloak:</b> the craft and its engine plumes all but vanish. Fools optical, " +
                           "infrared and anti-radiation tracking. {0:0.#} EC/s.", ecPerSecond);
    }

    /// <summary>True while the vessel has a live cloak.</summary>
    public static bool IsCloaked(Vessel v)
    {
      return v != null && cloaked.Contains(v);
    }

    /// <summary>
    /// Starts in the past so that at scene start the elapsed time already exceeds rippleSeconds and
    /// the 3 s BDArmory window, and no ripple plays.
    /// </summary>
    private float switchedAt = -10f;
    private bool active;

    public float Activity => active ? 1f : 0f;
    public float LastEvent => switchedAt;

    private readonly OverlaySet overlays = new OverlaySet();
    /// <summary>The renderers the cloak has switched off, per part: hull meshes (with the
    /// interior) in one list, effects in the other.</summary>
    private readonly Dictionary<Part, List<Renderer>> hullHidden =
      new Dictionary<Part, List<Renderer>>();
    private readonly Dictionary<Part, List<Renderer>> fxHidden =
      new Dictionary<Part, List<Renderer>>();
    /// <summary>
    /// Renderers already logged by Report; cleared on each switch so the next switch logs them
    /// again.
    /// </summary>
    private readonly HashSet<Renderer> reported = new HashSet<Renderer>();
    /// <summary>
    /// True while interiors should be hidden, that is while the camera is outside.
    /// </summary>
    private bool interiors = true;
    /// <summary>
    /// The same part's BDArmory cloaking module, found in OnStart; null when BDArmory or that
    /// module is absent.
    /// </summary>
    private PartModule bdaCloak;
    /// <summary>The vessel this module last ran on.</summary>
    private Vessel drawnFor;
    private UnityEngine.Color colour;

    // BDArmory's cloak module, driven by field so we never depend on its type.
    private static System.Reflection.FieldInfo bdaEnabled, bdaEnabling, bdaDisabling;

    /// <summary>
    /// Starting at zero makes the first hide pass scan every part.
    /// </summary>
    private float nextRescan;

    /// <summary>
    /// Vessels with at least one live cloak, read by IsCloaked and so by the radar-ping prefix.
    /// </summary>
    private static readonly HashSet<Vessel> cloaked = new HashSet<Vessel>();

    /// <summary>The module that drives a vessel's cloak; any other on the same vessel stands
    /// down.</summary>
    private static readonly Dictionary<Vessel, ModuleFFWCloak> owners =
      new Dictionary<Vessel, ModuleFFWCloak>();
    private static readonly int WaveId = UnityEngine.Shader.PropertyToID("_Wave");
    private static readonly int StateId = UnityEngine.Shader.PropertyToID("_CloakState");
    private static readonly int ColourId = UnityEngine.Shader.PropertyToID("_Color");

    /// <summary>Every renderer the cloak hides, for HiddenByCloak.</summary>
    private static readonly HashSet<Renderer> allHidden = new HashSet<Renderer>();

    /// <summary>
    /// Set before the lookup, so a failed lookup is not tried again.
    /// </summary>
    private static bool patched;

    /// <summary>Prefix on MissileBase.ReceiveRadarPing: a ping from a cloaked vessel is
    /// dropped.</summary>
    private static bool PingPrefix(Vessel vSource) { return !IsCloaked(vSource); }

    /// <summary>
    /// Searches MissileBase's public and non-public instance methods for a five-parameter
    /// ReceiveRadarPing and attaches PingPrefix to it; if the type or method isn't found it logs a
    /// warning and radar pings are left alone.
    /// </summary>
    internal static void InstallPatch()
    {
      if (patched) return;
      patched = true;
      var missile = Bda.FindType("BDArmory.Weapons.Missiles.MissileBase");
      System.Reflection.MethodInfo radar = null;
      if (missile != null)
        foreach (var m in missile.GetMethods(System.Reflection.BindingFlags.Public |
                                             System.Reflection.BindingFlags.NonPublic |
                                             System.Reflection.BindingFlags.Instance))
          if (m.Name == "ReceiveRadarPing" && m.GetParameters().Length == 5) { radar = m; break; }
      if (radar == null)
      {
        Log.Warn("BDArmory's MissileBase.ReceiveRadarPing not found: cloaks don't hide radar emissions.");
        return;
      }
      HarmonyBridge.Prefix(radar, typeof(ModuleFFWCloak).GetMethod("PingPrefix",
                             System.Reflection.BindingFlags.Static |
                             System.Reflection.BindingFlags.NonPublic));
    }

    /// <summary>
    /// Answers from the static set that SetHidden and Show keep up to date.
    /// </summary>
    internal static bool HiddenByCloak(Renderer r)
    {
      return r != null && allHidden.Contains(r);
    }

    internal static void ClearAll()
    {
      cloaked.Clear();
      owners.Clear();
      allHidden.Clear();
    }

    public override void OnStart(StartState state)
    {
      colour = Visuals.ToColor(FarFutureWeaponry.Core.Rgba.Parse(color,
                 new FarFutureWeaponry.Core.Rgba(0.45f, 0.7f, 1f, 1f)));
      // The colour is set in every scene; the BDArmory lookup, shaders and patch only in flight.
      if (!HighLogic.LoadedSceneIsFlight) return;
      Bda.Init();
      FfwShaders.Load();
      InstallPatch();
      var bdaType = Bda.FindType("BDArmory.CounterMeasure.ModuleCloakingDevice");
      if (bdaType != null)
        foreach (PartModule c in part.Modules)
          if (bdaType.IsInstanceOfType(c)) { bdaCloak = c; break; }
      // Hides BDArmory's own Toggle button, so its cloak is switched only through this module.
      if (bdaCloak != null && bdaCloak.Events["Toggle"] != null) bdaCloak.Events["Toggle"].guiActive = false;
    }

    public void FixedUpdate()
    {
      if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;

      bool want = cloakOn;
      if (want)
      {
        // Charge is requested every step while cloakOn; receiving under 99% of it, e.g. less than
        // 0.198 of 0.2 EC, makes want false for that step, and the cloak comes back on the first
        // later step that is fully paid.
        double need = ecPerSecond * TimeWarp.fixedDeltaTime;
        if (part.RequestResource("ElectricCharge", need, ResourceFlowMode.ALL_VESSEL) < need * 0.99)
          want = false;
      }
      // Only a change of state stamps switchedAt, which starts the ripple and the BDArmory opacity
      // window in LateUpdate.
      if (want != active)
      {
        active = want;
        switchedAt = UnityEngine.Time.time;
        if (bdaCloak != null)
          bdaCloak.GetType().GetMethod(active ? "EnableCloak" : "DisableCloak")
                  ?.Invoke(bdaCloak, null);
        Log.Info(vessel.vesselName + ": cloak " + (active ? "on" : "off") + ".");
        reported.Clear();
      }

      // Runs every step, not only on a switch, so BDArmory's module is brought back if it drifts
      // into the other state.
      ReconcileBda();

      // A part decoupled or undocked onto another vessel lets go of the one it left: its entries
      // there, and the renderers it hid on that vessel's parts.
      if (drawnFor != null && drawnFor != vessel)
      {
        if (owners.TryGetValue(drawnFor, out var left) && left == this) { owners.Remove(drawnFor); cloaked.Remove(drawnFor); }
        Show();
        ClearOverlays();
      }
      drawnFor = vessel;

      // A live cloak marks the vessel and claims ownership only when no owner is recorded, so the
      // first live module to get here draws for the vessel.
      if (active) { cloaked.Add(vessel); if (!owners.TryGetValue(vessel, out var o) || o == null) owners[vessel] = this; }
      else if (owners.TryGetValue(vessel, out var rec) && rec == this)
      {
        owners.Remove(vessel);
        // The vessel stays marked while another module on it is still live.
        if (!AnyActive()) cloaked.Remove(vessel);
      }
      status = !cloakOn ? "off" : active ? "cloaked" : "NO POWER";
    }

    /// <summary>
    /// Looks up the three BDArmory fields once, from the first module type seen, and caches them
    /// statically; while BDArmory reports enabling or disabling it is left alone, otherwise
    /// EnableCloak or DisableCloak is called when cloakEnabled differs from active.
    /// </summary>
    private void ReconcileBda()
    {
      if (bdaCloak == null) return;
      var t = bdaCloak.GetType();
      if (bdaEnabled == null)
      {
        bdaEnabled   = t.GetField("cloakEnabled", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        bdaEnabling  = t.GetField("enabling",     System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        bdaDisabling = t.GetField("disabling",    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
      }
      if (bdaEnabled == null) return;
      bool mid = (bdaEnabling  != null && (bool)bdaEnabling.GetValue(bdaCloak))
              || (bdaDisabling != null && (bool)bdaDisabling.GetValue(bdaCloak));
      if (mid || (bool)bdaEnabled.GetValue(bdaCloak) == active) return;
      t.GetMethod(active ? "EnableCloak" : "DisableCloak")?.Invoke(bdaCloak, null);
    }

    private void LateUpdate()
    {
      if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
      // A module that isn't its vessel's owner restores what it hid and draws nothing.
      if (owners.TryGetValue(vessel, out var owner) && owner != null && owner != this)
      {
        Show();
        ClearOverlays();
        return;
      }
      float elapsed = UnityEngine.Time.time - switchedAt;
      bool ripple = elapsed < rippleSeconds;
      bool over = active || ripple;
      Vector3 centre = vessel.CoM;
      if (bdaCloak != null && elapsed < 3f)
        // For a few seconds after a switch, undo BDArmory's fade on every part.
        for (int i = 0; i < vessel.parts.Count; i++)
        {
          Part q = vessel.parts[i];
          if (q == null) continue;
          // On a NullReferenceException the renderer cache is reset, and the loop tries again next
          // frame while inside the 3 s window.
          try { q.SetOpacity(1f); }
          catch (NullReferenceException) { q.ResetModelRenderersCache(); }
        }

      // Interiors are hidden only while the camera is outside the craft.
      bool inside = CameraManager.Instance != null &&
                    (CameraManager.Instance.currentCameraMode == CameraManager.CameraMode.IVA ||
                     CameraManager.Instance.currentCameraMode == CameraManager.CameraMode.Internal);
      // Runs when the camera crosses in or out: e.g. entering IVA with interiors true restores
      // every renderer and sets interiors false, so the next pass hides hulls but leaves the
      // interior shown.
      if (inside == interiors) { Show(); interiors = !inside; }

      // Size is the farthest part's distance from the centre of mass plus 2 m, never under 2 m;
      // e.g. a part 10 m out gives 12, so halfway through the ripple r is 6, and outside a ripple
      // r is -1.
      float size = 2f;
      for (int i = 0; i < vessel.parts.Count; i++)
      {
        Part q = vessel.parts[i];
        if (q != null) size = Mathf.Max(size, Vector3.Distance(q.transform.position, centre) + 2f);
      }
      // The ripple grows from the centre of mass out past the farthest part.
      float r = ripple ? size * Mathf.Clamp01(elapsed / rippleSeconds) : -1f;

      if (FfwShaders.Cloak == null)
      {
        // Without the cloak shader there's no ripple or outline: the craft simply hides.
        if (active && !ripple) Hide(default(Vector3?), 0f);
        else Show();
        ClearOverlays();
      }
      else if (active)
        Hide(ripple ? (Vector3?)centre : null, ripple ? r : 0f);
      else if (ripple)
        HideOutside(centre, r);
      else
        Show();

      // Pushed on only after the hide pass has read it, so Hide and HideOutside rescan on the
      // frame the half-second interval runs out.
      if (Time.time >= nextRescan) { nextRescan = Time.time + 0.5f; }

      if (FfwShaders.Cloak == null) return;
      if (!over || !outline) { ClearOverlays(); return; }
      overlays.Sync(vessel, FfwShaders.Cloak, "FFW cloak", false);
      // 1 while the ripple grows after switching on, -1 after switching off, 0 when steady.
      float mode = ripple ? (active ? 1f : -1f) : 0f;
      foreach (PartOverlay o in overlays.Overlays)
      {
        o.Block.SetVector(WaveId, new Vector4(centre.x, centre.y, centre.z, r));
        // The second component is 0.25 while steadily cloaked and 0.6 during a ripple.
        o.Block.SetVector(StateId, new Vector4(1f, active && !ripple ? 0.25f : 0.6f, mode, 0f));
        o.Block.SetColor(ColourId, colour);
        o.Apply();
      }
    }

    /// <summary>
    /// With no centre every hull is hidden; with one, parts whose origin lies within radius are
    /// hidden and the rest restored, so a growing radius makes the craft vanish from the centre
    /// out. Effects stay hidden throughout.
    /// </summary>
    private void Hide(Vector3? centre, float radius)
    {
      bool rescan = Time.time >= nextRescan;
      for (int i = 0; i < vessel.parts.Count; i++)
      {
        Part pp = vessel.parts[i];
        if (pp == null) continue;
        SetHidden(hullHidden, pp, !centre.HasValue ||
                  Vector3.Distance(pp.transform.position, centre.Value) <= radius,
                  true, rescan);
        SetHidden(fxHidden, pp, true, false, rescan);
      }
    }

    /// <summary>While the cloak goes off, the hull stays hidden outside the ripple and shows
    /// inside it; effects stay hidden until the ripple has passed.</summary>
    private void HideOutside(Vector3 centre, float radius)
    {
      bool rescan = Time.time >= nextRescan;
      for (int i = 0; i < vessel.parts.Count; i++)
      {
        Part pp = vessel.parts[i];
        if (pp == null) continue;
        // The inverse of Hide's test: parts beyond the radius stay hidden, so the craft reappears
        // from the centre out.
        SetHidden(hullHidden, pp, Vector3.Distance(pp.transform.position, centre) > radius,
                  true, rescan);
        SetHidden(fxHidden, pp, true, false, rescan);
      }
    }

    /// <summary>
    /// Logs each newly hidden renderer once per switch with its path below the part, type, layer
    /// and shader names; hull renderers under the part's "model" transform are not logged.
    /// </summary>
    private void Report(Part p, Renderer r, string kind)
    {
      Transform model = p.transform.Find("model");
      if (kind == "hull" && model != null && r.transform.IsChildOf(model)) return;
      if (!reported.Add(r)) return;
      string path = r.name;
      for (Transform t = r.transform.parent; t != null && t != p.transform; t = t.parent)
        path = t.name + "/" + path;
      var shaders = new List<string>();
      foreach (Material m in r.sharedMaterials)
        shaders.Add(m != null && m.shader != null ? m.shader.name : "-");
      Log.Info(string.Format("cloak hides [{0}] {1}: {2} ({3}, layer {4}, {5})",
                             kind, p.partInfo?.name, path, r.GetType().Name,
                             r.gameObject.layer, string.Join(", ", shaders)));
    }

    /// <summary>
    /// A part is scanned when first hidden and again on each rescan; disabled renderers are
    /// skipped, so a rescan takes only renderers that are enabled at that moment.
    /// </summary>
    private void SetHidden(Dictionary<Part, List<Renderer>> hidden, Part p, bool hide, bool hull, bool rescan)
    {
      bool had = hidden.TryGetValue(p, out var list);
      if (hide && (!had || rescan))
      {
        if (!had)
        {
          list = new List<Renderer>();
          hidden[p] = list;
        }
        foreach (Renderer r in p.GetComponentsInChildren<Renderer>())
        {
          // Skips renderers named with the "FFW " prefix, those Visuals.OnCamera flags, and those
          // that belong to a child part, so each part hides only its own.
          if (r == null || !r.enabled || r.name.StartsWith("FFW ") || Visuals.OnCamera(r) ||
              r.GetComponentInParent<Part>() != p) continue;
          // A renderer that is not a mesh or skinned mesh, or a mesh PartOverlay.IsHull rejects,
          // counts as an effect; hull selects which kind this call takes.
          bool effect = (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) || !PartOverlay.IsHull(r);
          if (effect == hull) continue;
          r.enabled = false;
          list.Add(r);
          allHidden.Add(r);
          Report(p, r, effect ? "effect" : "hull");
        }
        // Interior renderers go in the hull list, so they return with the hull.
        if (hull && interiors && p.internalModel != null)
          foreach (Renderer r in p.internalModel.GetComponentsInChildren<Renderer>())
          {
            if (r == null || !r.enabled || Visuals.OnCamera(r)) continue;
            r.enabled = false;
            list.Add(r);
            allHidden.Add(r);
            Report(p, r, "interior");
          }
      }
      else if (!hide && had)
      {
        // Dropping the part's entry means hiding it again starts with a fresh scan.
        foreach (Renderer r in list)
          if (r != null) { r.enabled = true; allHidden.Remove(r); }
        hidden.Remove(p);
      }
    }

    /// <summary>Switches every renderer the cloak has hidden back on.</summary>
    private void Show()
    {
      foreach (var d in new[] { hullHidden, fxHidden })
      {
        foreach (var kv in d)
          foreach (Renderer r in kv.Value)
            if (r != null) { r.enabled = true; allHidden.Remove(r); }
        d.Clear();
      }
    }

    private void ClearOverlays() { overlays.Clear(); }

    /// <summary>
    /// This module is excluded, so a module going off or being destroyed can ask whether the vessel
    /// stays cloaked.
    /// </summary>
    private bool AnyActive()
    {
      foreach (Part part in vessel.parts)
        foreach (PartModule m in part.Modules)
          if (m is ModuleFFWCloak o && o != this && o.active) return true;
      return false;
    }

    /// <summary>
    /// The vessel leaves the cloaked set only if no other live module remains on it.
    /// </summary>
    private void OnDestroy()
    {
      Show();
      ClearOverlays();
      if (vessel != null && owners.TryGetValue(vessel, out var owner) && owner == this)
        owners.Remove(vessel);
      if (vessel != null && !AnyActive()) cloaked.Remove(vessel);
    }
  }
}
