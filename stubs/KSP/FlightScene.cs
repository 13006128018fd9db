// Stand-in for KSP's flight-scene odds and ends: cameras, settings, cheats, part bounds, particle emitters, loose pieces, buildings.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Which view the player has; switching into IVA goes through SetCameraIVA.</summary>
public partial class CameraManager : MonoBehaviour
{
    public enum CameraMode
    {
        Flight,
        Map,
        External,
        IVA,
        Internal,
    }

    public static CameraManager Instance { get; private set; }

    public CameraMode currentCameraMode = CameraMode.Flight;

    /// <summary>The kerbal whose eyes the IVA view looks through.</summary>
    public Kerbal IVACameraActiveKerbal;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>An IVA view whose kerbal is gone or dead goes back to the flight view.</summary>
    private void LateUpdate()
    {
        if (currentCameraMode == CameraMode.IVA && (IVACameraActiveKerbal == null || IVACameraActiveKerbal.state != Kerbal.States.ALIVE))
            SetCameraFlight();
    }

    /// <summary>Looks through a kerbal's eyes; false when there is no kerbal to look through.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetCameraIVA(Kerbal kerbal, bool resetCamera)
    {
        if (kerbal == null || kerbal.state != Kerbal.States.ALIVE) return false;
        IVACameraActiveKerbal = kerbal;
        currentCameraMode = CameraMode.IVA;
        Debug.Log("[Camera] IVA: " + kerbal.protoCrewMember.name);
        return true;
    }

    /// <summary>Back to the flight view.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCameraFlight()
    {
        IVACameraActiveKerbal = null;
        currentCameraMode = CameraMode.Flight;
        Debug.Log("[Camera] flight view");
    }
}

/// <summary>The flight camera: it follows the active vessel from behind and above.</summary>
public partial class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch { get; private set; }

    public Camera mainCamera;

    /// <summary>Makes the flight camera (its "Camera 00" child is the main camera) and the camera manager.</summary>
    public static FlightCamera Create()
    {
        var go = new GameObject("FlightCamera");
        var fc = go.AddComponent<FlightCamera>();
        var cam = new GameObject("Camera 00");
        cam.transform.SetParent(go.transform, false);
        fc.mainCamera = cam.AddComponent<Camera>();
        go.AddComponent<CameraManager>();
        return fc;
    }

    private void Awake()
    {
        fetch = this;
    }

    private void OnDestroy()
    {
        if (fetch == this) fetch = null;
    }

    private void LateUpdate()
    {
        Vessel v = FlightGlobals.ActiveVessel;
        if (v == null) return;
        Vector3 at = v.CoM;
        Vector3 up = v.mainBody != null ? (Vector3)(v.CoMD - v.mainBody.position).normalized : Vector3.up;
        transform.position = at + up * 5f - Vector3.ProjectOnPlane(Vector3.forward, up).normalized * 20f;
        transform.LookAt(at, up);
    }
}

/// <summary>The player's settings.</summary>
public partial class GameSettings
{
    public static float SHIP_VOLUME = 1f;
    public static float UI_SCALE = 1f;
}

/// <summary>The cheats menu: all off.</summary>
public partial class CheatOptions
{
    public static bool InfiniteElectricity;
    public static bool UnbreakableJoints;
}

public partial class PartGeometryUtil
{
    /// <summary>The box around the part's renderers (its position when it has none).</summary>
    public static Bounds GetPartRendererBound(Part p)
    {
        return Enclose(p.FindModelComponents<Renderer>().Where(r => r != null).Select(r => r.bounds), out Bounds b)
            ? b : new Bounds(p.transform.position, Vector3.zero);
    }

    /// <summary>The box around all the boxes; false (and an empty box) when there are none.</summary>
    internal static bool Enclose(IEnumerable<Bounds> boxes, out Bounds b)
    {
        b = new Bounds();
        bool any = false;
        foreach (Bounds x in boxes)
        {
            if (!any) b = x;
            else b.Encapsulate(x);
            any = true;
        }
        return any;
    }
}

/// <summary>Stand-in for KSP's legacy particle emitter: emits while emit is on (nothing is drawn).</summary>
public partial class KSPParticleEmitter : MonoBehaviour
{
    public bool emit = true;
}

/// <summary>Stand-in for KSP's EffectBehaviour: the emitters kept in the moving frame.</summary>
public partial class EffectBehaviour
{
    private static readonly List<KSPParticleEmitter> emitters = new List<KSPParticleEmitter>();

    public static void AddParticleEmitter(KSPParticleEmitter e)
    {
        if (!emitters.Contains(e)) emitters.Add(e);
    }

    public static void RemoveParticleEmitter(KSPParticleEmitter e)
    {
        emitters.Remove(e);
    }
}

/// <summary>A loose piece off a part with its own rigidbody; removed once farther than maxDistance from the active vessel.</summary>
public partial class physicalObject : MonoBehaviour
{
    public Rigidbody rb;
    public float maxDistance = 2500f;

    /// <summary>Takes the object off the part into the world, moving as the part moved.</summary>
    public static physicalObject ConvertToPhysicalObject(Part part, GameObject obj)
    {
        obj.transform.SetParent(null, true);
        var po = obj.AddComponent<physicalObject>();
        po.rb = obj.GetComponent<Rigidbody>() ?? obj.AddComponent<Rigidbody>();
        if (part != null && part.rb != null) po.rb.velocity = part.rb.velocity;
        return po;
    }

    private void FixedUpdate()
    {
        Vessel v = FlightGlobals.ActiveVessel;
        if (v != null && (transform.position - v.CoM).magnitude > maxDistance) Destroy(gameObject);
    }
}

/// <summary>A KSC building that can be destroyed.</summary>
public partial class DestructibleBuilding : MonoBehaviour
{
    public bool IsDestroyed { get; private set; }

    public void Demolish()
    {
        if (IsDestroyed) return;
        IsDestroyed = true;
        foreach (Collider c in GetComponentsInChildren<Collider>()) c.enabled = false;
        Debug.Log("[Building] " + name + " destroyed.");
    }
}
