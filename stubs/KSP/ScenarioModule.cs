// Stand-in for KSP's ScenarioModule and KSPScenario: modules kept in the save, created in their scenes with their saved node.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum ScenarioCreationOptions
{
    AddToAllGames,
}

[AttributeUsage(AttributeTargets.Class)]
public partial class KSPScenario : Attribute
{
    public ScenarioCreationOptions createOptions;
    public GameScenes[] tgtScenes;

    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes)
    {
        this.createOptions = createOptions;
        this.tgtScenes = tgtScenes;
    }
}

public partial class ScenarioModule : MonoBehaviour
{
    protected void Awake()
    {
        OnAwake();
    }

    public virtual void OnAwake()
    {
    }

    public virtual void OnLoad(ConfigNode node)
    {
    }

    public virtual void OnSave(ConfigNode node)
    {
    }

    public void Load(ConfigNode node)
    {
        OnLoad(node);
    }

    public void Save(ConfigNode node)
    {
        OnSave(node);
    }
}

/// <summary>Stand-in for KSP's ProtoScenarioModule: a scenario's saved SCENARIO node in the game, and its live module.</summary>
public partial class ProtoScenarioModule
{
    public string moduleName;
    public ConfigNode node;
    public ScenarioModule moduleRef;

    public ProtoScenarioModule(ConfigNode node)
    {
        this.node = node;
        moduleName = node.GetValue("name");
    }
}

/// <summary>Stand-in for KSP's ScenarioRunner: creates the scene's scenario modules and saves them.</summary>
public partial class ScenarioRunner
{
    /// <summary>
    /// Creates, on one "ScenarioRunner" object, each loaded assembly's [KSPScenario] for this scene, and loads it
    /// with its saved node (an empty one when none).
    /// </summary>
    public static void Start(GameScenes scene)
    {
        Game game = HighLogic.CurrentGame;
        GameObject runner = null;
        foreach (Type t in AssemblyLoader.LoadedTypes())
        {
            var attr = (KSPScenario)Attribute.GetCustomAttribute(t, typeof(KSPScenario));
            if (attr == null || !typeof(ScenarioModule).IsAssignableFrom(t) || Array.IndexOf(attr.tgtScenes, scene) < 0) continue;
            ProtoScenarioModule proto = game.scenarios.Find(p => p.moduleName == t.Name);
            if (proto == null)
            {
                // AddToAllGames, the only creation option here: a game without a saved node gets a fresh one
                var node = new ConfigNode("SCENARIO");
                node.AddValue("name", t.Name);
                proto = new ProtoScenarioModule(node);
                game.scenarios.Add(proto);
            }
            if (runner == null) runner = new GameObject("ScenarioRunner");
            proto.moduleRef = (ScenarioModule)runner.AddComponent(t);
            try
            {
                proto.moduleRef.Load(proto.node);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    /// <summary>What a save writes for the scenarios: each live module's OnSave into a fresh SCENARIO node (saved nodes kept for the others).</summary>
    public static List<ConfigNode> Save()
    {
        var list = new List<ConfigNode>();
        foreach (ProtoScenarioModule proto in HighLogic.CurrentGame.scenarios)
        {
            if (proto.moduleRef != null)
            {
                var node = new ConfigNode("SCENARIO");
                node.AddValue("name", proto.moduleName);
                try
                {
                    proto.moduleRef.Save(node);
                    proto.node = node;
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            list.Add(proto.node);
        }
        return list;
    }
}
