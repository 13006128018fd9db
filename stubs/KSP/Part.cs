// Stand-in for KSP's Part: a vessel's building block, with its modules, resources, crew, heat, rigidbody and death.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum PartStates
{
    IDLE,
    ACTIVE,
    DEACTIVATED,
    DEAD,
}

public enum AttachModes
{
    STACK,
    SRF_ATTACH,
}

public delegate void Callback();

/// <summary>
/// A part in flight: its own GameObject (not parented to other parts), its rigidbody, its modules (PartModule
/// components on the same object) and resources. The vessel holds the parts rigidly together at the poses their
/// attach joints recorded. Heat from AddThermalFlux raises temperature; past maxTemp the part explodes.
/// Die()/explode() fire OnJustAboutToBeDestroyed and GameEvents.onPartDie, kill its crew, split each child off as
/// a vessel of its own, remove the part from its vessel and destroy it.
/// </summary>
public partial class Part : MonoBehaviour
{
    public Vessel vessel;
    public Part parent;
    public List<Part> children = new List<Part>();
    public AvailablePart partInfo;
    public uint flightID;
    public uint persistentId;

    /// <summary>Dry mass (t).</summary>
    public float mass = 1f;

    public double temperature = 288;
    public double skinTemperature = 288;
    public double skinUnexposedTemperature = 288;
    public double maxTemp = 2000;
    public double skinMaxTemp = 2000;

    /// <summary>How strongly the part exchanges heat with its surroundings (0: not at all).</summary>
    public double heatConvectiveConstant = 1;

    public float crashTolerance = 9f;
    public float breakingForce = 22f;
    public float breakingTorque = 22f;
    public int CrewCapacity;
    public PartStates State = PartStates.IDLE;
    public AttachModes attachMode = AttachModes.STACK;
    public bool rigidAttachment;

    /// <summary>The joint holding this part to its parent (null on the root).</summary>
    [NonSerialized] public PartJoint attachJoint;

    /// <summary>The IVA interior, where the crew sit (made with the first crew member).</summary>
    [NonSerialized] public InternalModel internalModel;

    /// <summary>Set by the part loader when the part's model is placeholder art: FindModelTransform(s) then
    /// answers any name with an empty child of the model of that name.</summary>
    public bool placeholderModel;

    [NonSerialized] public Callback OnJustAboutToBeDestroyed;

    [NonSerialized] public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();

    public PartResourceList Resources = new PartResourceList();

    [NonSerialized] public Rigidbody rb;

    // the pose in the parent's frame that the attach joint holds
    [NonSerialized] internal Vector3 jointPosition;
    [NonSerialized] internal Quaternion jointRotation = Quaternion.identity;

    // heat (kW) added since the last physics frame
    [NonSerialized] private double flux;

    private const double SpecificHeat = 800; // kJ/(t K)

    public Rigidbody Rigidbody => rb;

    public Transform partTransform => transform;

    /// <summary>The part's modules, in the order they were added.</summary>
    public PartModuleList Modules => new PartModuleList(GetComponents<PartModule>());

    /// <summary>Heat capacity (kJ/K) of the part and what it holds.</summary>
    public double thermalMass => (mass + GetResourceMass()) * SpecificHeat;

    private void Awake()
    {
        if (Resources == null) Resources = new PartResourceList();
    }

    private void Start()
    {
        if (vessel == null) return;
        PartModule.StartState state = vessel.StartState;
        foreach (PartModule m in Modules)
        {
            try
            {
                m.OnStart(state);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    private void FixedUpdate()
    {
        if (vessel == null || State == PartStates.DEAD) return;
        Heat(TimeWarp.fixedDeltaTime);
        if (State == PartStates.DEAD) return;
        foreach (PartModule m in Modules)
            if (m != null && m.isEnabled && m.enabled) m.OnFixedUpdate();
    }

    private void Update()
    {
        if (vessel == null || State == PartStates.DEAD) return;
        foreach (PartModule m in Modules)
            if (m != null && m.isEnabled && m.enabled) m.OnUpdate();
    }

    private void OnDestroy()
    {
        if (vessel != null && vessel.parts.Contains(this)) vessel.parts.Remove(this);
        if (internalModel != null) Destroy(internalModel.gameObject);
    }

    // ---- modules and model ----

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in GetComponents<PartModule>())
            if (m is T t) return t;
        return null;
    }

    public List<T> FindModulesImplementing<T>() where T : class
    {
        var list = new List<T>();
        foreach (PartModule m in GetComponents<PartModule>())
            if (m is T t) list.Add(t);
        return list;
    }

    /// <summary>The part's model: its child named "model" (the part itself when there is none).</summary>
    private Transform Model
    {
        get
        {
            Transform model = transform.Find("model");
            return model != null ? model : transform;
        }
    }

    public Transform FindModelTransform(string childName)
    {
        Transform[] found = FindModelTransforms(childName);
        return found.Length > 0 ? found[0] : null;
    }

    public Transform[] FindModelTransforms(string childName)
    {
        var found = new List<Transform>();
        Collect(Model, childName, found);
        if (found.Count == 0 && placeholderModel && !string.IsNullOrEmpty(childName))
        {
            var t = new GameObject(childName).transform;
            t.SetParent(Model, false);
            found.Add(t);
        }
        return found.ToArray();
    }

    private static void Collect(Transform t, string childName, List<Transform> into)
    {
        if (t.name == childName) into.Add(t);
        foreach (Transform c in t) Collect(c, childName, into);
    }

    /// <summary>Components of a type in the part's model.</summary>
    public List<T> FindModelComponents<T>()
    {
        return new List<T>(Model.GetComponentsInChildren<T>(true));
    }

    /// <summary>KSP caches the model's renderers; nothing is cached here, so there is nothing to reset.</summary>
    public void ResetModelRenderersCache()
    {
    }

    /// <summary>Sets the model's materials' _Opacity (KSP's fade).</summary>
    public void SetOpacity(float opacity)
    {
        foreach (Renderer r in FindModelComponents<Renderer>())
            foreach (Material m in r.materials)
                if (m != null) m.SetFloat("_Opacity", opacity);
    }

    // ---- resources ----

    /// <summary>Tonnes of resources held.</summary>
    public float GetResourceMass()
    {
        double t = 0;
        foreach (PartResource r in Resources)
            if (r.info != null) t += r.amount * r.info.density;
        return (float)t;
    }

    public double RequestResource(string resourceName, double demand)
    {
        return RequestResource(resourceName, demand, ResourceFlowMode.NULL);
    }

    public double RequestResource(int resourceID, double demand, ResourceFlowMode flowMode)
    {
        PartResourceDefinition def = PartResourceLibrary.Instance.GetDefinition(resourceID);
        return def != null ? RequestResource(def.name, demand, flowMode) : 0;
    }

    /// <summary>
    /// Takes (demand > 0) or stores (demand < 0) a resource and returns how much moved, signed like the demand.
    /// With ALL_VESSEL (given, or the resource's own, as for ElectricCharge) every part of the vessel supplies it;
    /// otherwise only this part.
    /// </summary>
    public double RequestResource(string resourceName, double demand, ResourceFlowMode flowMode)
    {
        PartResourceDefinition def = PartResourceLibrary.Instance.GetDefinition(resourceName);
        if (flowMode == ResourceFlowMode.NULL) flowMode = def.resourceFlowMode;
        if (demand > 0 && def.id == PartResourceLibrary.ElectricityHashcode && CheatOptions.InfiniteElectricity) return demand;
        var sources = new List<Part> { this };
        if (flowMode == ResourceFlowMode.ALL_VESSEL && vessel != null)
            foreach (Part p in vessel.parts)
                if (p != this && p != null) sources.Add(p);
        double left = Math.Abs(demand);
        foreach (Part p in sources)
        {
            PartResource r = p.Resources.Get(resourceName);
            if (r == null || left <= 0) continue;
            double moved = demand > 0 ? Math.Min(left, r.amount) : Math.Min(left, r.maxAmount - r.amount);
            if (moved <= 0) continue;
            r.amount += demand > 0 ? -moved : moved;
            left -= moved;
        }
        double done = Math.Abs(demand) - left;
        return demand >= 0 ? done : -done;
    }

    // ---- crew ----

    /// <summary>Seats a crew member in this part (its Kerbal appears in the part).</summary>
    public void AddCrewmember(ProtoCrewMember crew)
    {
        if (crew == null || protoModuleCrew.Contains(crew)) return;
        protoModuleCrew.Add(crew);
        crew.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
        if (vessel == null || !vessel.isEVA) crew.KerbalRef = Kerbal.Create(crew, this);
    }

    /// <summary>Takes a crew member out of this part (the Kerbal object goes; the crew member lives on).</summary>
    public void RemoveCrewmember(ProtoCrewMember crew)
    {
        if (crew == null || !protoModuleCrew.Remove(crew)) return;
        if (crew.KerbalRef != null) Destroy(crew.KerbalRef.gameObject);
        crew.KerbalRef = null;
    }

    // ---- heat ----

    /// <summary>Adds heat (kW) to the part's interior; applied over the next physics frame.</summary>
    public void AddThermalFlux(double kilowatts)
    {
        flux += kilowatts;
    }

    private void Heat(double dt)
    {
        double tm = thermalMass;
        if (tm > 0) temperature += flux * dt / tm;
        flux = 0;
        // Exchange with the surroundings: faster in thicker air, slow (radiation) in vacuum.
        double ambient = vessel.externalTemperature;
        double density = vessel.atmDensity;
        double rate = heatConvectiveConstant * (0.002 + 0.015 * density / 1.225);
        double k = Math.Min(1, rate * dt);
        temperature += (ambient - temperature) * k;
        // The skin follows the interior and the air.
        double s = Math.Min(1, 0.1 * dt);
        skinTemperature += (temperature - skinTemperature) * s + (ambient - skinTemperature) * k;
        skinUnexposedTemperature += (temperature - skinUnexposedTemperature) * s + (ambient - skinUnexposedTemperature) * k;
        if (temperature > maxTemp || skinTemperature > skinMaxTemp)
        {
            Debug.Log("[Part] " + Title + " overheated (" + temperature.ToString("0") + " K, max " + maxTemp.ToString("0") + " K).");
            explode();
        }
    }

    // ---- joints and layout ----

    /// <summary>Joins this part to its parent at their current poses.</summary>
    public void CreateAttachJoint(AttachModes mode)
    {
        attachMode = mode;
        if (parent == null) return;
        RecordJointPose();
        attachJoint = PartJoint.Create(this, parent);
    }

    /// <summary>Records this part's present pose relative to the vessel: its joint keeps it from now on.</summary>
    public void UpdateOrgPosAndRot(Part root)
    {
        RecordJointPose();
    }

    /// <summary>Auto-struts are not simulated: there are none to release.</summary>
    public void ReleaseAutoStruts()
    {
    }

    internal void RecordJointPose()
    {
        if (parent == null) return;
        Quaternion inv = Quaternion.Inverse(parent.transform.rotation);
        jointPosition = inv * (transform.position - parent.transform.position);
        jointRotation = inv * transform.rotation;
    }

    /// <summary>Splits this part and everything below it off its parent as a vessel of its own.</summary>
    public void decouple(float breakForce = 0f)
    {
        if (parent == null || vessel == null) return;
        Vessel from = vessel;
        Detach();
        Vessel.SplitOff(this, from);
        GameEvents.onVesselWasModified.Fire(from);
    }

    private void Detach()
    {
        if (parent != null) parent.children.Remove(this);
        parent = null;
        if (attachJoint != null) DestroyImmediate(attachJoint);
        attachJoint = null;
    }

    // ---- death ----

    /// <summary>Blows the part up (the explosion is a log line here), then Die().</summary>
    public void explode()
    {
        if (State == PartStates.DEAD) return;
        Debug.Log("[Part] " + Title + " exploded.");
        Die();
    }

    public void Die()
    {
        if (State == PartStates.DEAD) return;
        State = PartStates.DEAD;
        try
        {
            OnJustAboutToBeDestroyed?.Invoke();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
        GameEvents.onPartDie.Fire(this);

        Vessel v = vessel;
        bool crewDied = protoModuleCrew.Count > 0;
        foreach (ProtoCrewMember c in protoModuleCrew.ToArray())
        {
            RemoveCrewmember(c);
            c.Die();
        }
        foreach (Part child in children.ToArray())
        {
            if (child == null) continue;
            child.Detach();
            if (v != null) Vessel.SplitOff(child, v);
        }
        Detach();
        if (v != null)
        {
            v.parts.Remove(this);
            if (crewDied) GameEvents.onVesselCrewWasModified.Fire(v);
            if (v.rootPart == this) v.Lost();
            else GameEvents.onVesselWasModified.Fire(v);
        }
        Destroy(gameObject);
    }

    internal string Title => partInfo != null ? partInfo.title : name;
}

/// <summary>Stand-in for KSP's PartJoint: the joint holding a part to its parent (a ConfigurableJoint to the parent's rigidbody).</summary>
public partial class PartJoint : MonoBehaviour
{
    public Part Host;
    public List<ConfigurableJoint> joints = new List<ConfigurableJoint>();

    public ConfigurableJoint Joint => joints.Count > 0 ? joints[0] : null;

    internal static PartJoint Create(Part host, Part target)
    {
        var pj = host.gameObject.AddComponent<PartJoint>();
        pj.Host = host;
        var j = host.gameObject.AddComponent<ConfigurableJoint>();
        j.connectedBody = target.rb;
        j.anchor = Vector3.zero;
        j.autoConfigureConnectedAnchor = false;
        j.connectedAnchor = target.transform.InverseTransformPoint(host.transform.position);
        pj.joints.Add(j);
        pj.SetUnbreakable(CheatOptions.UnbreakableJoints, host.rigidAttachment);
        return pj;
    }

    /// <summary>Unbreakable joints never break; otherwise they take the part's breaking force and torque.</summary>
    public void SetUnbreakable(bool unbreakable, bool rigid)
    {
        foreach (ConfigurableJoint j in joints)
        {
            if (j == null) continue;
            j.breakForce = unbreakable ? float.PositiveInfinity : Host.breakingForce;
            j.breakTorque = unbreakable ? float.PositiveInfinity : Host.breakingTorque;
        }
    }

    private void OnDestroy()
    {
        foreach (ConfigurableJoint j in joints)
            if (j != null) Destroy(j);
    }
}

/// <summary>Stand-in for KSP's PartModuleList: a part's modules in order.</summary>
public partial class PartModuleList : IEnumerable<PartModule>
{
    private readonly List<PartModule> modules;

    public PartModuleList(IEnumerable<PartModule> modules)
    {
        this.modules = new List<PartModule>(modules);
    }

    /// <summary>The first module of that class name, or null.</summary>
    public PartModule this[string className] => modules.Find(m => m.GetType().Name == className);

    public IEnumerator<PartModule> GetEnumerator() => modules.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => modules.GetEnumerator();
}
