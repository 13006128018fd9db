// Stand-in for KSP's KSPAddon attribute and its AddonLoader: MonoBehaviours created when their scene loads.
using System;
using System.Collections.Generic;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public partial class KSPAddon : Attribute
{
    public enum Startup
    {
        MainMenu,
        Flight,
    }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

/// <summary>Stand-in for KSP's AddonLoader: creates each loaded assembly's [KSPAddon] classes for a scene.</summary>
public partial class AddonLoader
{
    // the once-only addons already created in this game session
    private static readonly HashSet<Type> created = new HashSet<Type>();

    /// <summary>Creates, each on a GameObject of its own, every addon of the loaded assemblies whose startup matches the scene; a once addon only the first time.</summary>
    public static void StartAddons(GameScenes scene)
    {
        KSPAddon.Startup startup;
        if (scene == GameScenes.MAINMENU) startup = KSPAddon.Startup.MainMenu;
        else if (scene == GameScenes.FLIGHT) startup = KSPAddon.Startup.Flight;
        else return;
        foreach (Type t in AssemblyLoader.LoadedTypes())
        {
            var attr = (KSPAddon)Attribute.GetCustomAttribute(t, typeof(KSPAddon));
            if (attr == null || attr.startup != startup || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
            if (attr.once && !created.Add(t)) continue;
            new GameObject(t.Name).AddComponent(t);
        }
    }

    public static void Reset()
    {
        created.Clear();
    }
}
