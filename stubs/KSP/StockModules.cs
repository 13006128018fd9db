// Stand-in for KSP's stock part modules that the mod looks for on its targets.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A command part: a crewed pod (minimumCrew > 0) or a probe core.</summary>
public partial class ModuleCommand : PartModule
{
    public enum ModuleControlState
    {
        NotEnoughCrew,
        NotEnoughResources,
        PartialManned,
        PartialProbe,
        Nominal,
    }

    [KSPField] public int minimumCrew;

    /// <summary>
    /// A pod needs its minimum crew. A probe core needs electric charge on the vessel and, with CommNet on, a
    /// connection; without one it has only partial control.
    /// </summary>
    public ModuleControlState ModuleState
    {
        get
        {
            if (minimumCrew > 0)
                return part.protoModuleCrew.Count >= minimumCrew ? ModuleControlState.Nominal : ModuleControlState.NotEnoughCrew;
            if (vessel == null) return ModuleControlState.Nominal;
            vessel.GetConnectedResourceTotals(PartResourceLibrary.ElectricityHashcode, out double ec, out double _);
            if (ec <= 0) return ModuleControlState.NotEnoughResources;
            if (CommNet.CommNetScenario.CommNetEnabled && !vessel.connection.IsConnected) return ModuleControlState.PartialProbe;
            return ModuleControlState.Nominal;
        }
    }
}

/// <summary>An engine: its thrust limiter.</summary>
public partial class ModuleEngines : PartModule
{
    [KSPField(isPersistant = true, guiActive = true, guiName = "Thrust Limiter")]
    [UI_FloatRange(minValue = 0f, maxValue = 100f, stepIncrement = 0.5f)]
    public float thrustPercentage = 100f;
}

/// <summary>A wing or other lifting surface.</summary>
public partial class ModuleLiftingSurface : PartModule
{
}

/// <summary>A control surface: which axes it ignores.</summary>
public partial class ModuleControlSurface : ModuleLiftingSurface
{
    [KSPField(isPersistant = true)] public bool ignorePitch;
    [KSPField(isPersistant = true)] public bool ignoreYaw;
    [KSPField(isPersistant = true)] public bool ignoreRoll;
}

/// <summary>An antenna: it links its vessel to CommNet while it can communicate.</summary>
public partial class ModuleDataTransmitter : PartModule
{
    /// <summary>Range rating (m), as KSP's antennaPower.</summary>
    [KSPField] public double antennaPower = 500000;

    /// <summary>Whether the antenna can communicate now: switched on, working, on a live part.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanComm()
    {
        if (!isEnabled || !enabled) return false;
        return part != null && part.State != PartStates.DEAD && vessel != null;
    }
}

public partial class ModuleDockingNode : PartModule
{
}

public partial class ModuleDeployableSolarPanel : PartModule
{
}

public partial class ModuleDeployableRadiator : PartModule
{
}

public partial class ModuleActiveRadiator : PartModule
{
}
