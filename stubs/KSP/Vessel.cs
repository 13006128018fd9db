// Stand-in for KSP's Vessel: a craft of parts held rigidly together, flying under the main body's gravity.
//
// In-flight machinery (for the host and tests):
//   FlightGlobals.Create()                       starts flight's world: the main body (Kerbin-sized sphere below the
//                                                origin, surface collider on layer 15) and FlightGlobals, whose
//                                                FixedUpdate steps every vessel (gravity, FlyByWire) and advances
//                                                Planetarium's universal time; after each physics step the vessels
//                                                are made rigid again and rest on the ground; then the flight camera
//                                                and the flight UI (UIMasterController, its canvases' panels).
//   Vessel.Create(name, parts, position, rotation, velocity)
//                                                builds a vessel from parts (root first; set part.parent on the
//                                                others before): lays the parts out (first child below its parent,
//                                                further ones around its sides), gives each a rigidbody, ids and its
//                                                attach joint, puts the Vessel on the root part's GameObject; the
//                                                first vessel made becomes the active one. Make the vessel before the
//                                                next Engine.Step: its parts' modules get OnStart when the parts start.
//   part.Resources.Add(part, name, amount, max)  resources; part.AddCrewmember(crew) seats a crew member.
//   KerbalRoster / ProtoCrewMember               HighLogic.CurrentGame.CrewRoster.GetOrAdd(name), or new ProtoCrewMember(name).
//   Vessel.CreateEVA(crew, kerbalPart, position, velocity)
//                                                a kerbal on EVA: a one-part vessel (isEVA) of a part with KerbalEVA.
//   FlightGlobals.ForceSetActiveVessel(v)        the active vessel; v.targetObject = other (its target).
//   v.SetPosition(pos)                           moves a vessel (its root part to pos, the others with it).
//   v.pilotInput                                 the controls that a pilot holds (neutral by default); each physics
//                                                frame ctrlState starts from it, then OnFlyByWire handlers change it.
//   part.Die() / part.explode() / v.Die()        destruction (children split off as vessels of their own).
using System;
using System.Collections.Generic;
using System.Linq;
using CommNet;
using UnityEngine;

/// <summary>
/// A vessel lives on its root part's GameObject. Its parts are separate objects with rigidbodies; after each
/// physics step the vessel pools their momentum into one rigid motion and puts every part back at the pose its
/// attach joint holds (relative to its parent), and keeps the craft from sinking below the terrain.
/// </summary>
public partial class Vessel : MonoBehaviour, ITargetable
{
    public string vesselName = "Unnamed Vessel";
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public bool loaded = true;
    public bool packed;
    public bool isEVA;
    public CelestialBody mainBody;
    public Orbit orbit = new Orbit();
    public ITargetable targetObject;
    public VesselRanges vesselRanges = new VesselRanges();

    /// <summary>This physics frame's controls, after the OnFlyByWire handlers.</summary>
    public FlightCtrlState ctrlState = new FlightCtrlState();

    /// <summary>The controls a pilot holds; ctrlState starts from them each physics frame.</summary>
    public FlightCtrlState pilotInput = new FlightCtrlState();

    public FlightInputCallback OnFlyByWire;

    public ActionGroupList ActionGroups = new ActionGroupList();
    public VesselAutopilot Autopilot = new VesselAutopilot();

    [NonSerialized] public CommNetVessel connection;
    [NonSerialized] public ProtoVessel protoVessel;

    /// <summary>Coordinate acceleration over the last physics frame (m/s²).</summary>
    public Vector3d acceleration;

    /// <summary>Whether the craft rests on the ground.</summary>
    public bool Landed;

    private Part referencePart;
    private Vector3d lastVelocity;
    private bool dying;

    /// <summary>The next flight id to try; each flight starts again from 1.</summary>
    internal static uint nextFlightID = 1;

    public bool isActiveVessel => FlightGlobals.ActiveVessel == this;

    public Vessel GetVessel() => this;

    private void Awake()
    {
        connection = new CommNetVessel(this);
        protoVessel = new ProtoVessel(this);
        FlightGlobals.Register(this);
    }

    private void OnDestroy()
    {
        FlightGlobals.Unregister(this);
    }

    // ---- building ----

    /// <summary>
    /// Builds a vessel from parts: parts[0] is the root, the others have part.parent set. The parts are laid out
    /// from the root's pose (each first child below its parent, further children around the parent's sides),
    /// given rigidbodies, flight ids and attach joints, and all move at the velocity.
    /// </summary>
    public static Vessel Create(string name, IList<Part> parts, Vector3 position, Quaternion rotation, Vector3 velocity)
    {
        Part root = parts[0];
        root.parent = null;
        foreach (Part p in parts) p.children.Clear();
        foreach (Part p in parts)
            if (p.parent != null) p.parent.children.Add(p);

        var size = new Dictionary<Part, Bounds>();
        foreach (Part p in parts) size[p] = LocalBounds(p);
        root.transform.SetPositionAndRotation(position, rotation);
        var queue = new Queue<Part>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            Part p = queue.Dequeue();
            for (int k = 0; k < p.children.Count; k++)
            {
                Part c = p.children[k];
                Vector3 offset = AttachOffset(size[p], size[c], k);
                c.transform.SetPositionAndRotation(p.transform.position + p.transform.rotation * offset, p.transform.rotation);
                queue.Enqueue(c);
            }
        }

        var v = root.gameObject.AddComponent<Vessel>();
        v.vesselName = name;
        v.rootPart = root;
        v.mainBody = FlightGlobals.currentMainBody;
        foreach (Part p in parts)
        {
            v.parts.Add(p);
            p.vessel = v;
            if (p.flightID == 0) p.flightID = FreeFlightID(parts);
            if (p.persistentId == 0) p.persistentId = p.flightID;
            p.rb = p.GetComponent<Rigidbody>() ?? p.gameObject.AddComponent<Rigidbody>();
            p.rb.useGravity = false;
            p.rb.mass = p.mass + p.GetResourceMass();
            p.rb.velocity = velocity;
            p.rb.angularVelocity = Vector3.zero;
        }
        foreach (Part p in parts)
            if (p.parent != null) p.CreateAttachJoint(p.attachMode);
        v.lastVelocity = velocity;
        v.UpdateOrbit();
        if (FlightGlobals.ActiveVessel == null) FlightGlobals.ForceSetActiveVessel(v);
        return v;
    }

    /// <summary>A kerbal on EVA: the part (a copy of a part with KerbalEVA) becomes a one-part vessel named after the kerbal, the kerbal its crew.</summary>
    public static Vessel CreateEVA(ProtoCrewMember crew, Part kerbalPart, Vector3 position, Vector3 velocity)
    {
        kerbalPart.parent = null;
        Vessel v = Create(crew.name, new List<Part> { kerbalPart }, position, Quaternion.identity, velocity);
        v.isEVA = true;
        kerbalPart.AddCrewmember(crew);
        GameEvents.onVesselCrewWasModified.Fire(v);
        return v;
    }

    /// <summary>The part's box (colliders, else renderers, else a unit cube) relative to its pivot, unrotated.</summary>
    private static Bounds LocalBounds(Part p)
    {
        p.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        if (PartGeometryUtil.Enclose(p.GetComponentsInChildren<Collider>(true).Select(c => c.bounds), out Bounds b)
            || PartGeometryUtil.Enclose(p.GetComponentsInChildren<Renderer>(true).Select(r => r.bounds), out b))
            return b;
        return new Bounds(Vector3.zero, Vector3.one);
    }

    /// <summary>Where the k-th child sits in its parent's frame: the first below it, the rest around its sides.</summary>
    private static Vector3 AttachOffset(Bounds parent, Bounds child, int k)
    {
        if (k == 0)
            return new Vector3(parent.center.x - child.center.x, parent.min.y - child.max.y, parent.center.z - child.center.z);
        float a = (k - 1) * Mathf.PI / 2;
        var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
        float reach = parent.extents.x * Mathf.Abs(dir.x) + parent.extents.z * Mathf.Abs(dir.z)
                      + child.extents.x * Mathf.Abs(dir.x) + child.extents.z * Mathf.Abs(dir.z);
        return parent.center - child.center + dir * reach;
    }

    /// <summary>Splits a part (already detached from its parent) and the parts below it off into a vessel of their own.</summary>
    internal static Vessel SplitOff(Part newRoot, Vessel from)
    {
        var subtree = new List<Part>();
        CollectTree(newRoot, subtree);
        foreach (Part p in subtree) from.parts.Remove(p);
        var v = newRoot.gameObject.AddComponent<Vessel>();
        v.vesselName = from.vesselName.EndsWith(" Debris") ? from.vesselName : from.vesselName + " Debris";
        v.rootPart = newRoot;
        v.mainBody = from.mainBody;
        v.lastVelocity = from.lastVelocity;
        foreach (Part p in subtree)
        {
            v.parts.Add(p);
            p.vessel = v;
        }
        v.UpdateOrbit();
        Debug.Log("[Vessel] " + v.vesselName + " (" + subtree.Count + " part(s)) split off " + from.vesselName + ".");
        return v;
    }

    private static void CollectTree(Part p, List<Part> into)
    {
        into.Add(p);
        foreach (Part c in p.children)
            if (c != null) CollectTree(c, into);
    }

    // ---- state ----

    private double TotalMass(out Vector3d com, out Vector3d velocity)
    {
        double m = 0;
        com = Vector3d.zero;
        velocity = Vector3d.zero;
        foreach (Part p in parts)
        {
            if (p == null) continue;
            double pm = p.rb != null ? p.rb.mass : p.mass;
            m += pm;
            com += (Vector3d)(p.rb != null ? p.rb.worldCenterOfMass : p.transform.position) * pm;
            if (p.rb != null) velocity += (Vector3d)p.rb.velocity * pm;
        }
        if (m > 0)
        {
            com /= m;
            velocity /= m;
        }
        else if (rootPart != null)
            com = rootPart.transform.position;
        return m;
    }

    /// <summary>Centre of mass.</summary>
    public Vector3d CoMD
    {
        get
        {
            TotalMass(out Vector3d com, out Vector3d _);
            return com;
        }
    }

    public Vector3 CoM => CoMD;

    /// <summary>Velocity over the surface (the body doesn't rotate, so also the orbital velocity).</summary>
    public Vector3d srf_velocity
    {
        get
        {
            TotalMass(out Vector3d _, out Vector3d vel);
            return vel;
        }
    }

    public Vector3d obt_velocity => srf_velocity + (mainBody != null ? mainBody.getRFrmVel(CoMD) : Vector3d.zero);

    public Vector3 rb_velocity => srf_velocity;

    public double srfSpeed => srf_velocity.magnitude;

    public double altitude => mainBody != null ? mainBody.GetAltitude(CoMD) : 0;

    public double latitude => mainBody != null ? mainBody.GetLatitude(CoMD) : 0;

    public double longitude => mainBody != null ? mainBody.GetLongitude(CoMD) : 0;

    /// <summary>Height of the centre of mass above the terrain under it.</summary>
    public double heightFromTerrain => mainBody != null ? altitude - mainBody.TerrainAltitude(latitude, longitude) : 0;

    /// <summary>Air density here (kg/m³).</summary>
    public double atmDensity => mainBody != null ? mainBody.GetDensityAt(altitude) : 0;

    /// <summary>Dynamic pressure ½ρv² (kPa).</summary>
    public double dynamicPressurekPa => 0.5 * atmDensity * srf_velocity.sqrMagnitude / 1000;

    /// <summary>The temperature of the surroundings (K): the air's, or a sunlit body's equilibrium in vacuum.</summary>
    public double externalTemperature => mainBody != null && atmDensity > 0 ? mainBody.GetTemperatureAt(altitude) : 250;

    /// <summary>The size of the box around the vessel's parts.</summary>
    public Vector3 vesselSize
    {
        get
        {
            PartGeometryUtil.Enclose(parts.Where(p => p != null).SelectMany(p => p.GetComponentsInChildren<Collider>()).Select(c => c.bounds), out Bounds b);
            return b.size;
        }
    }

    /// <summary>How a part of this vessel starts: landed, in orbit (above the air) or flying.</summary>
    public PartModule.StartState StartState
    {
        get
        {
            if (Landed) return PartModule.StartState.Landed;
            if (mainBody != null && altitude > mainBody.atmosphereDepth) return PartModule.StartState.Orbital;
            return PartModule.StartState.Flying;
        }
    }

    public Vector3d GetWorldPos3D() => transform.position;

    public Part GetReferenceTransformPart()
    {
        return referencePart != null && referencePart.vessel == this ? referencePart : rootPart;
    }

    public void SetReferenceTransform(Part p, bool fireEvent = true)
    {
        referencePart = p;
    }

    public Transform ReferenceTransform
    {
        get
        {
            Part p = GetReferenceTransformPart();
            return p != null ? p.transform : transform;
        }
    }

    /// <summary>The next flight id that no part in flight, nor of these, holds (a loaded part keeps its own).</summary>
    private static uint FreeFlightID(IList<Part> parts)
    {
        while (parts.Any(q => q.flightID == nextFlightID)
               || FlightGlobals.Vessels.Any(v => v != null && v.parts.Any(q => q != null && q.flightID == nextFlightID)))
            nextFlightID++;
        return nextFlightID++;
    }

    // ---- crew ----

    public List<ProtoCrewMember> GetVesselCrew()
    {
        var crew = new List<ProtoCrewMember>();
        foreach (Part p in parts)
            if (p != null) crew.AddRange(p.protoModuleCrew);
        return crew;
    }

    public int GetCrewCount() => GetVesselCrew().Count;

    /// <summary>The crew list is gathered from the parts whenever it is asked for, so it is never stale.</summary>
    public void CrewListSetDirty()
    {
    }

    // ---- modules and resources ----

    public List<T> FindPartModulesImplementing<T>() where T : class
    {
        var list = new List<T>();
        foreach (Part p in parts)
            if (p != null) list.AddRange(p.FindModulesImplementing<T>());
        return list;
    }

    public T FindPartModuleImplementing<T>() where T : class
    {
        foreach (Part p in parts)
        {
            T m = p != null ? p.FindModuleImplementing<T>() : null;
            if (m != null) return m;
        }
        return null;
    }

    public void GetConnectedResourceTotals(int id, out double amount, out double maxAmount, bool pulling = true)
    {
        amount = maxAmount = 0;
        foreach (Part p in parts)
        {
            if (p == null) continue;
            PartResource r = p.Resources.Get(id);
            if (r == null) continue;
            amount += r.amount;
            maxAmount += r.maxAmount;
        }
    }

    /// <summary>Auto-struts are not simulated: the vessel is held rigid anyway.</summary>
    public void CycleAllAutoStrut()
    {
    }

    // ---- moving and ending ----

    /// <summary>Moves the vessel so that its root part is at the position.</summary>
    public void SetPosition(Vector3d position, bool usePristineCoords = false)
    {
        Vector3 shift = (Vector3)position - transform.position;
        foreach (Part p in parts)
            if (p != null) p.transform.position += shift;
    }

    /// <summary>The whole vessel dies: every part, with its crew.</summary>
    public void Die()
    {
        if (dying) return;
        dying = true;
        Debug.Log("[Vessel] " + vesselName + " destroyed.");
        foreach (Part p in parts.ToArray())
        {
            if (p == null) continue;
            p.parent = null;
            p.children.Clear();
        }
        foreach (Part p in parts.ToArray())
            if (p != null) p.Die();
        Lost();
    }

    /// <summary>The vessel's root is gone: it leaves flight at once.</summary>
    internal void Lost()
    {
        FlightGlobals.Unregister(this);
        if (this != null) DestroyImmediate(this);
    }

    // ---- the physics frame (driven by FlightGlobals) ----

    /// <summary>Before the physics step: masses, gravity on every part, then the controls (pilot, then FlyByWire).</summary>
    internal void PreStep()
    {
        foreach (Part p in parts)
        {
            if (p == null || p.rb == null) continue;
            p.rb.mass = Math.Max(1e-4f, p.mass + p.GetResourceMass());
            if (!p.rb.isKinematic && mainBody != null)
                p.rb.AddForce(mainBody.GravityAt(p.rb.worldCenterOfMass), ForceMode.Acceleration);
        }
        ctrlState.CopyFrom(pilotInput);
        if (OnFlyByWire != null)
        {
            try
            {
                OnFlyByWire(ctrlState);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    /// <summary>After the physics step: one rigid motion for the vessel, ground contact, acceleration, orbit.</summary>
    internal void PostStep(float dt)
    {
        if (parts.Count == 0 || rootPart == null) return;
        bool held = false;
        foreach (Part p in parts)
            if (p == null || p.rb == null || p.rb.isKinematic) held = true;
        if (!held)
        {
            Rigidify(out Vector3d com, out Vector3d vel, out Vector3d spin);
            Landed = Ground(com, ref vel, ref spin, dt);
            foreach (Part p in parts)
            {
                p.rb.velocity = vel + Vector3d.Cross(spin, (Vector3d)p.rb.worldCenterOfMass - com);
                p.rb.angularVelocity = spin;
            }
        }
        Vector3d now = srf_velocity;
        acceleration = dt > 0 ? (now - lastVelocity) / dt : Vector3d.zero;
        lastVelocity = now;
        UpdateOrbit();
    }

    private void UpdateOrbit()
    {
        if (mainBody == null) return;
        TotalMass(out Vector3d com, out Vector3d vel);
        orbit.UpdateFromStateVectors((com - mainBody.position).xzy, (vel + mainBody.getRFrmVel(com)).xzy, mainBody, Planetarium.GetUniversalTime());
    }

    /// <summary>
    /// Pools the parts' momentum and angular momentum into one rigid body and lays the parts out again at their
    /// joint poses, turned as the root part now is, about the pooled centre of mass.
    /// </summary>
    private void Rigidify(out Vector3d com, out Vector3d vel, out Vector3d spin)
    {
        double mass = TotalMass(out com, out vel);
        var inertia = new double[3, 3];
        Vector3d momentum = Vector3d.zero;
        foreach (Part p in parts)
        {
            Rigidbody rb = p.rb;
            Vector3d r = (Vector3d)rb.worldCenterOfMass - com;
            Vector3d v = (Vector3d)rb.velocity - vel;
            momentum += Vector3d.Cross(r, v) * rb.mass;
            double[,] own = OwnInertia(rb);
            Vector3d w = rb.angularVelocity;
            momentum += new Vector3d(
                own[0, 0] * w.x + own[0, 1] * w.y + own[0, 2] * w.z,
                own[1, 0] * w.x + own[1, 1] * w.y + own[1, 2] * w.z,
                own[2, 0] * w.x + own[2, 1] * w.y + own[2, 2] * w.z);
            double rr = r.sqrMagnitude;
            double[] rv = { r.x, r.y, r.z };
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    inertia[i, j] += own[i, j] + rb.mass * ((i == j ? rr : 0) - rv[i] * rv[j]);
        }
        spin = Solve(inertia, momentum);

        // the parts' poses in the root's frame, down the joints
        var pos = new Dictionary<Part, Vector3>();
        var rot = new Dictionary<Part, Quaternion>();
        pos[rootPart] = Vector3.zero;
        rot[rootPart] = Quaternion.identity;
        var queue = new Queue<Part>();
        queue.Enqueue(rootPart);
        while (queue.Count > 0)
        {
            Part p = queue.Dequeue();
            foreach (Part c in p.children)
            {
                if (c == null || c.vessel != this || pos.ContainsKey(c)) continue;
                pos[c] = pos[p] + rot[p] * c.jointPosition;
                rot[c] = rot[p] * c.jointRotation;
                queue.Enqueue(c);
            }
        }
        Vector3d local = Vector3d.zero;
        double laid = 0;
        foreach (Part p in parts)
        {
            if (!pos.ContainsKey(p)) continue;
            local += (Vector3d)(pos[p] + rot[p] * p.rb.centerOfMass) * p.rb.mass;
            laid += p.rb.mass;
        }
        Quaternion turn = rootPart.transform.rotation;
        Vector3d origin = com - (Vector3d)(turn * (Vector3)(local / Math.Max(laid, 1e-9)));
        foreach (Part p in parts)
        {
            if (!pos.ContainsKey(p)) continue;
            p.transform.SetPositionAndRotation(origin + (Vector3d)(turn * pos[p]), turn * rot[p]);
        }
        if (mass <= 0) spin = Vector3d.zero;
    }

    /// <summary>A rigidbody's own inertia tensor in world axes.</summary>
    private static double[,] OwnInertia(Rigidbody rb)
    {
        Vector3 d = rb.inertiaTensor;
        Quaternion q = rb.rotation;
        Vector3[] axes = { q * Vector3.right, q * Vector3.up, q * Vector3.forward };
        double[] m = { d.x, d.y, d.z };
        var t = new double[3, 3];
        for (int k = 0; k < 3; k++)
        {
            double[] a = { axes[k].x, axes[k].y, axes[k].z };
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    t[i, j] += m[k] * a[i] * a[j];
        }
        return t;
    }

    /// <summary>Solves a 3×3 system (Cramer's rule); zero when it is singular.</summary>
    private static Vector3d Solve(double[,] a, Vector3d b)
    {
        double det = Det(a[0, 0], a[0, 1], a[0, 2], a[1, 0], a[1, 1], a[1, 2], a[2, 0], a[2, 1], a[2, 2]);
        if (Math.Abs(det) < 1e-12) return Vector3d.zero;
        double x = Det(b.x, a[0, 1], a[0, 2], b.y, a[1, 1], a[1, 2], b.z, a[2, 1], a[2, 2]);
        double y = Det(a[0, 0], b.x, a[0, 2], a[1, 0], b.y, a[1, 2], a[2, 0], b.z, a[2, 2]);
        double z = Det(a[0, 0], a[0, 1], b.x, a[1, 0], a[1, 1], b.y, a[2, 0], a[2, 1], b.z);
        return new Vector3d(x / det, y / det, z / det);
    }

    private static double Det(double a, double b, double c, double d, double e, double f, double g, double h, double i)
    {
        return a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
    }

    /// <summary>
    /// Keeps the craft on or above the terrain: a part below it lifts the whole vessel out, its fall stops, and
    /// the ground's friction slows its sliding and spin. True when it touches the ground.
    /// </summary>
    private bool Ground(Vector3d com, ref Vector3d vel, ref Vector3d spin, float dt)
    {
        if (mainBody == null) return false;
        Vector3d up = (com - mainBody.position).normalized;
        double lowest = double.MaxValue;
        foreach (Part p in parts)
        {
            bool any = false;
            foreach (Collider c in p.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger) continue;
                Bounds b = c.bounds;
                Vector3 e = b.extents;
                var foot = new Vector3d(b.center.x - Math.Sign(up.x) * e.x, b.center.y - Math.Sign(up.y) * e.y, b.center.z - Math.Sign(up.z) * e.z);
                lowest = Math.Min(lowest, mainBody.GetAltitude(foot));
                any = true;
            }
            if (!any) lowest = Math.Min(lowest, mainBody.GetAltitude(p.transform.position) - 0.5);
        }
        double ground = mainBody.TerrainAltitude(mainBody.GetLatitude(com), mainBody.GetLongitude(com));
        double sink = ground - lowest;
        if (sink < -0.01) return false;
        if (sink > 0)
        {
            Vector3 lift = up * sink;
            foreach (Part p in parts) p.transform.position += lift;
        }
        double down = Vector3d.Dot(vel, up);
        if (down < 0) vel -= up * down;
        Vector3d slide = vel - up * Vector3d.Dot(vel, up);
        double speed = slide.magnitude;
        double grip = 0.8 * FlightGlobals.getGeeForceAtPosition(com).magnitude * dt;
        if (speed > 0) vel -= slide * (Math.Min(speed, grip) / speed);
        spin *= Math.Max(0, 1 - 5 * dt);
        return true;
    }
}

/// <summary>Stand-in for KSP's ActionGroupList: which action groups are on (SAS among them).</summary>
public partial class ActionGroupList
{
    private KSPActionGroup on;

    public bool this[KSPActionGroup group] => (on & group) != 0;

    public void SetGroup(KSPActionGroup group, bool active)
    {
        if (active) on |= group;
        else on &= ~group;
    }
}

/// <summary>Stand-in for KSP's VesselAutopilot: SAS's attitude holding (nothing holds attitude here).</summary>
public partial class VesselAutopilot
{
    public void Disable()
    {
    }
}

/// <summary>Stand-in for KSP's ProtoVessel: a vessel's saved state; here its part snapshots, taken when asked.</summary>
public partial class ProtoVessel
{
    private readonly Vessel vessel;

    public ProtoVessel(Vessel vessel)
    {
        this.vessel = vessel;
    }

    public List<ProtoPartSnapshot> protoPartSnapshots
    {
        get
        {
            var list = new List<ProtoPartSnapshot>();
            foreach (Part p in vessel.parts)
                if (p != null) list.Add(new ProtoPartSnapshot { flightID = p.flightID });
            return list;
        }
    }
}

/// <summary>Stand-in for KSP's ProtoPartSnapshot: a part's saved state.</summary>
public partial class ProtoPartSnapshot
{
    public uint flightID;
}

/// <summary>Stand-in for KSP's VesselRanges: the distances at which vessels load and unpack (kept as data: every vessel here is loaded and unpacked).</summary>
public partial class VesselRanges
{
    public partial class Situation
    {
        public float load;
        public float unload;
        public float pack;
        public float unpack;

        public Situation(float load, float unload, float pack, float unpack)
        {
            this.load = load;
            this.unload = unload;
            this.pack = pack;
            this.unpack = unpack;
        }

        public Situation(Situation s) : this(s.load, s.unload, s.pack, s.unpack)
        {
        }
    }

    public Situation prelaunch = new Situation(2250, 2500, 350, 200);
    public Situation landed = new Situation(2250, 2500, 350, 200);
    public Situation splashed = new Situation(2250, 2500, 350, 200);
    public Situation flying = new Situation(2250, 22500, 25000, 2000);
    public Situation subOrbital = new Situation(2250, 15000, 10000, 200);
    public Situation orbit = new Situation(2250, 2500, 350, 200);
    public Situation escaping = new Situation(2250, 2500, 350, 200);

    public VesselRanges()
    {
    }

    public VesselRanges(VesselRanges r)
    {
        prelaunch = new Situation(r.prelaunch);
        landed = new Situation(r.landed);
        splashed = new Situation(r.splashed);
        flying = new Situation(r.flying);
        subOrbital = new Situation(r.subOrbital);
        orbit = new Situation(r.orbit);
        escaping = new Situation(r.escaping);
    }
}
