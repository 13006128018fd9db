// Stand-in for KSP's FlightGlobals, Planetarium, TimeWarp and Krakensbane: the flight scene's vessels, main body, gravity and clock.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The flight scene's registry. FlightGlobals.Create() (at flight start) makes the main body and this object;
/// vessels add themselves when they wake and drop out when destroyed. Its FixedUpdate advances universal time.
/// </summary>
public partial class FlightGlobals : MonoBehaviour
{
    public static FlightGlobals fetch { get; private set; }

    /// <summary>Every vessel in flight.</summary>
    public static List<Vessel> Vessels { get; } = new List<Vessel>();

    /// <summary>The vessels in physics range: every vessel here, as all are loaded.</summary>
    public static List<Vessel> VesselsLoaded
    {
        get
        {
            var list = new List<Vessel>();
            foreach (Vessel v in Vessels)
                if (v != null && v.loaded) list.Add(v);
            return list;
        }
    }

    public static Vessel ActiveVessel { get; private set; }

    public static CelestialBody currentMainBody => fetch != null ? fetch.mainBody : null;

    private CelestialBody mainBody;

    /// <summary>The active vessel's target.</summary>
    public ITargetable VesselTarget => ActiveVessel != null ? ActiveVessel.targetObject : null;

    /// <summary>Starts flight's world: the main body, the FlightGlobals object, the flight camera and the flight UI (replacing any earlier ones); flight ids start again.</summary>
    public static FlightGlobals Create()
    {
        if (fetch != null) DestroyImmediate(fetch.gameObject);
        if (currentMainBody != null) DestroyImmediate(currentMainBody.gameObject);
        if (FlightCamera.fetch != null) DestroyImmediate(FlightCamera.fetch.gameObject);
        if (KSP.UI.UIMasterController.Instance != null) DestroyImmediate(KSP.UI.UIMasterController.Instance.gameObject);
        var go = new GameObject("FlightGlobals");
        fetch = go.AddComponent<FlightGlobals>();
        fetch.mainBody = CelestialBody.Create();
        Vessel.nextFlightID = 1;
        FlightCamera.Create();
        KSP.UI.UIMasterController.Create();
        return fetch;
    }

    public static void ForceSetActiveVessel(Vessel v)
    {
        ActiveVessel = v;
    }

    /// <summary>The main body's gravity at a point (m/s²).</summary>
    public static Vector3d getGeeForceAtPosition(Vector3d pos)
    {
        CelestialBody b = currentMainBody;
        return b != null ? b.GravityAt(pos) : Vector3d.zero;
    }

    private void Awake()
    {
        StartCoroutine(AfterPhysics());
    }

    /// <summary>Each physics frame: the clock, then every vessel's gravity and controls before the physics step.</summary>
    private void FixedUpdate()
    {
        Planetarium.UT += TimeWarp.fixedDeltaTime;
        foreach (Vessel v in Vessels.ToArray())
            if (v != null) v.PreStep();
    }

    /// <summary>After each physics step every vessel is made rigid again and kept above the ground.</summary>
    private IEnumerator AfterPhysics()
    {
        while (true)
        {
            yield return new WaitForFixedUpdate();
            foreach (Vessel v in Vessels.ToArray())
                if (v != null) v.PostStep(TimeWarp.fixedDeltaTime);
        }
    }

    private void OnDestroy()
    {
        if (fetch == this) fetch = null;
    }

    internal static void Register(Vessel v)
    {
        if (!Vessels.Contains(v)) Vessels.Add(v);
    }

    internal static void Unregister(Vessel v)
    {
        Vessels.Remove(v);
        if (ReferenceEquals(ActiveVessel, v)) ActiveVessel = null;
    }
}

/// <summary>Stand-in for KSP's Planetarium: the universal time, advancing with physics in flight.</summary>
public partial class Planetarium
{
    /// <summary>Universal time (s); a save can set it.</summary>
    public static double UT;

    public static double GetUniversalTime() => UT;
}

/// <summary>Stand-in for KSP's TimeWarp: no warp here, physics steps at Unity's fixed step.</summary>
public partial class TimeWarp
{
    public static float fixedDeltaTime => Time.fixedDeltaTime;
}

/// <summary>Stand-in for KSP's Krakensbane: the world frame never moves here, so its velocity is zero.</summary>
public partial class Krakensbane
{
    public static Vector3d GetFrameVelocity() => Vector3d.zero;
}

/// <summary>Something that can be targeted (a vessel).</summary>
public partial interface ITargetable
{
    Vessel GetVessel();
}
