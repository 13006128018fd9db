// Stand-in for KSP's Game and GameParameters: the running game's settings (the mods' parameter pages) and its saved scenarios.
using System;
using System.Collections.Generic;

public partial class Game
{
    public GameParameters Parameters = new GameParameters();
    public readonly List<ProtoScenarioModule> scenarios = new List<ProtoScenarioModule>();
}

public partial class GameParameters
{
    public enum GameMode
    {
        ANY,
    }

    /// <summary>One instance of each CustomParameterNode class in the loaded assemblies, made with the game.</summary>
    public readonly List<CustomParameterNode> customParams = new List<CustomParameterNode>();

    public GameParameters()
    {
        foreach (Type t in AssemblyLoader.LoadedTypes())
            if (typeof(CustomParameterNode).IsAssignableFrom(t) && !t.IsAbstract)
                customParams.Add((CustomParameterNode)Activator.CreateInstance(t));
    }

    public T CustomParams<T>() where T : CustomParameterNode
    {
        foreach (CustomParameterNode p in customParams)
            if (p is T t) return t;
        return null;
    }

    /// <summary>A mod's page of settings in the difficulty options; its public fields are the settings.</summary>
    public abstract partial class CustomParameterNode
    {
        public abstract string Title { get; }
        public abstract string DisplaySection { get; }
        public abstract string Section { get; }
        public abstract int SectionOrder { get; }
        public abstract GameMode GameMode { get; }
        public abstract bool HasPresets { get; }
    }

    /// <summary>A float setting's slider.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public partial class CustomFloatParameterUI : Attribute
    {
        public string title;
        public string toolTip;
        public float minValue;
        public float maxValue;
        public int stepCount;
        public string displayFormat;

        public CustomFloatParameterUI(string title)
        {
            this.title = title;
        }
    }
}
