// Stand-in for KSP's part resources: PartResource, the part's list of them, and the resource definitions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

public enum ResourceFlowMode
{
    NO_FLOW,
    ALL_VESSEL,
    STAGE_PRIORITY_FLOW,
    STACK_PRIORITY_SEARCH,
    NULL,
}

/// <summary>An amount of one resource held by a part.</summary>
[Serializable]
public partial class PartResource
{
    public string resourceName;
    public double amount;
    public double maxAmount;

    public PartResourceDefinition info => PartResourceLibrary.Instance.GetDefinition(resourceName);
}

/// <summary>A part's resources.</summary>
[Serializable]
public partial class PartResourceList : IEnumerable<PartResource>
{
    public List<PartResource> list = new List<PartResource>();

    public PartResource Get(string name) => list.Find(r => r.resourceName == name);

    public PartResource Get(int id) => list.Find(r => r.resourceName != null && r.resourceName.GetHashCode() == id);

    /// <summary>Adds (or refills) a resource on the part.</summary>
    public PartResource Add(Part part, string name, double amount, double maxAmount)
    {
        PartResource r = Get(name);
        if (r == null)
        {
            r = new PartResource { resourceName = name };
            list.Add(r);
        }
        r.amount = amount;
        r.maxAmount = maxAmount;
        return r;
    }

    public IEnumerator<PartResource> GetEnumerator() => list.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
}

/// <summary>What a resource is: its density (t per unit) and how it flows.</summary>
public partial class PartResourceDefinition
{
    public string name;
    public int id;
    public float density;
    public ResourceFlowMode resourceFlowMode;
}

/// <summary>
/// The resource definitions: the RESOURCE_DEFINITION nodes of the game database (read again whenever the database
/// is reloaded). A resource without a definition is massless, and flows along the stack (ElectricCharge across
/// the vessel).
/// </summary>
public partial class PartResourceLibrary
{
    public static readonly int ElectricityHashcode = "ElectricCharge".GetHashCode();

    private static PartResourceLibrary instance;
    private GameDatabase source;
    private readonly Dictionary<string, PartResourceDefinition> definitions = new Dictionary<string, PartResourceDefinition>();

    public static PartResourceLibrary Instance
    {
        get
        {
            if (instance == null || instance.source != GameDatabase.Instance)
                instance = new PartResourceLibrary(GameDatabase.Instance);
            return instance;
        }
    }

    private PartResourceLibrary(GameDatabase db)
    {
        source = db;
        if (db == null) return;
        foreach (ConfigNode node in db.GetConfigNodes("RESOURCE_DEFINITION"))
        {
            string name = node.GetValue("name");
            if (name == null) continue;
            var def = Define(name);
            string density = node.GetValue("density");
            if (density != null) def.density = float.Parse(density, CultureInfo.InvariantCulture);
            string flow = node.GetValue("flowMode");
            if (flow != null && Enum.TryParse(flow, true, out ResourceFlowMode mode)) def.resourceFlowMode = mode;
        }
    }

    private PartResourceDefinition Define(string name)
    {
        if (!definitions.TryGetValue(name, out PartResourceDefinition def))
        {
            def = new PartResourceDefinition { name = name, id = name.GetHashCode() };
            def.resourceFlowMode = name == "ElectricCharge" ? ResourceFlowMode.ALL_VESSEL : ResourceFlowMode.STACK_PRIORITY_SEARCH;
            definitions[name] = def;
        }
        return def;
    }

    public PartResourceDefinition GetDefinition(string name) => name == null ? null : Define(name);

    public PartResourceDefinition GetDefinition(int id)
    {
        foreach (PartResourceDefinition d in definitions.Values)
            if (d.id == id) return d;
        return id == ElectricityHashcode ? Define("ElectricCharge") : null;
    }
}
