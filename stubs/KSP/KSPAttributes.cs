// Stand-in for KSP's module attributes: KSPField, KSPEvent, KSPAction and the UI_* controls of the part action window.
using System;

/// <summary>A PartModule field that configs load, saves keep (isPersistant) and the part action window shows.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public partial class KSPField : Attribute
{
    public bool isPersistant;
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName = "";
    public string guiUnits = "";
}

/// <summary>A PartModule method without parameters shown as a button.</summary>
[AttributeUsage(AttributeTargets.Method)]
public partial class KSPEvent : Attribute
{
    public bool guiActive;
    public bool active = true;
    public string guiName = "";

    /// <summary>Also shown when the part's vessel isn't the active one (within unfocusedRange).</summary>
    public bool guiActiveUnfocused;
    public bool externalToEVAOnly;
    public float unfocusedRange;
}

/// <summary>A PartModule method taking a KSPActionParam, bindable to action groups.</summary>
[AttributeUsage(AttributeTargets.Method)]
public partial class KSPAction : Attribute
{
    public string guiName;

    public KSPAction(string guiName)
    {
        this.guiName = guiName;
    }
}

/// <summary>Where a UI control shows.</summary>
[Flags]
public enum UI_Scene
{
    None = 0,
    Flight = 1,
    Editor = 2,
    All = Flight | Editor,
}

/// <summary>Base of the part action window controls attached to a KSPField.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public abstract partial class UI_Control : Attribute
{
    public UI_Scene scene = UI_Scene.All;
    public UI_Scene affectSymCounterparts = UI_Scene.All;
}

/// <summary>An on/off switch for a bool field.</summary>
public partial class UI_Toggle : UI_Control
{
    public string enabledText = "";
    public string disabledText = "";
}

/// <summary>A slider for a float field.</summary>
public partial class UI_FloatRange : UI_Control
{
    public float minValue;
    public float maxValue = 1f;
    public float stepIncrement = 0.05f;
}

/// <summary>Action group flags.</summary>
[Flags]
public enum KSPActionGroup
{
    None = 0,
    Stage = 1,
    Gear = 2,
    Light = 4,
    RCS = 8,
    SAS = 16,
    Brakes = 32,
    Abort = 64,
}

public enum KSPActionType
{
    Toggle,
    Activate,
    Deactivate,
}

/// <summary>What an action is invoked with: the group that triggered it and whether it turns on or off.</summary>
public partial class KSPActionParam
{
    public KSPActionGroup group;
    public KSPActionType type;

    public KSPActionParam(KSPActionGroup group, KSPActionType type)
    {
        this.group = group;
        this.type = type;
    }
}
