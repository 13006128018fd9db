// Stand-in for KSP's PartModule: a part's behaviour component, with its KSPFields, KSPEvents and KSPActions.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A module on a part's GameObject. Its part calls OnStart when the part starts in flight, then OnFixedUpdate
/// and OnUpdate each frame while the module is enabled. Load sets every [KSPField] found in a MODULE node;
/// Save writes the name, isEnabled and the persistent fields.
/// </summary>
public partial class PartModule : MonoBehaviour
{
    [Flags]
    public enum StartState
    {
        None = 0,
        Editor = 1,
        PreLaunch = 2,
        Landed = 4,
        Docked = 8,
        Flying = 16,
        Splashed = 32,
        SubOrbital = 64,
        Orbital = 128,
    }

    [KSPField(isPersistant = true)] public bool isEnabled = true;

    [NonSerialized] private Part owner;
    [NonSerialized] private BaseFieldList fields;
    [NonSerialized] private BaseEventList events;

    public Part part
    {
        get
        {
            if (owner == null) owner = GetComponent<Part>();
            return owner;
        }
    }

    public Vessel vessel => part != null ? part.vessel : null;

    public string moduleName => GetType().Name;

    public BaseFieldList Fields => fields ?? (fields = new BaseFieldList(this));

    public BaseEventList Events => events ?? (events = new BaseEventList(this));

    public virtual void OnStart(StartState state)
    {
    }

    public virtual void OnFixedUpdate()
    {
    }

    public virtual void OnUpdate()
    {
    }

    public virtual void OnLoad(ConfigNode node)
    {
    }

    public virtual void OnSave(ConfigNode node)
    {
    }

    public virtual string GetInfo()
    {
        return "";
    }

    /// <summary>Sets each [KSPField] that the node has a value for, then OnLoad.</summary>
    public void Load(ConfigNode node)
    {
        foreach (BaseField f in Fields)
        {
            string text = node.GetValue(f.name);
            if (text != null && !f.Read(text))
                Debug.LogWarning("[PartModule] " + moduleName + ": can't read " + f.name + " = " + text);
        }
        OnLoad(node);
    }

    /// <summary>Writes the module's name, isEnabled and persistent fields, then OnSave.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ConfigNode node)
    {
        node.AddValue("name", moduleName);
        foreach (BaseField f in Fields)
            if (f.isPersistant) node.AddValue(f.name, ConfigNode.WriteObject(f.GetValue()));
        OnSave(node);
    }
}
