// Stand-in for KSP's GameEvents: typed events that mods subscribe to and the game fires.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>An event with one argument; a handler that throws is logged and the others still run.</summary>
public partial class EventData<T>
{
    public delegate void OnEvent(T data);

    private readonly string name;
    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public EventData(string name)
    {
        this.name = name;
    }

    public void Add(OnEvent evt)
    {
        if (!handlers.Contains(evt)) handlers.Add(evt);
    }

    public void Remove(OnEvent evt)
    {
        handlers.Remove(evt);
    }

    public void Fire(T data)
    {
        foreach (OnEvent h in handlers.ToArray())
        {
            try
            {
                h(data);
            }
            catch (Exception e)
            {
                Debug.LogError("[GameEvents] " + name + ": " + e);
            }
        }
    }
}

public static partial class GameEvents
{
    /// <summary>A change from one thing to another, e.g. of scene.</summary>
    public partial class FromToAction<A, B>
    {
        public A from;
        public B to;

        public FromToAction(A from, B to)
        {
            this.from = from;
            this.to = to;
        }
    }

    /// <summary>A part is dying: fired by Part.Die before it is destroyed.</summary>
    public static readonly EventData<Part> onPartDie = new EventData<Part>("onPartDie");

    /// <summary>A vessel's parts changed (split, part lost).</summary>
    public static readonly EventData<Vessel> onVesselWasModified = new EventData<Vessel>("onVesselWasModified");

    /// <summary>A vessel's crew changed (boarded, removed, killed).</summary>
    public static readonly EventData<Vessel> onVesselCrewWasModified = new EventData<Vessel>("onVesselCrewWasModified");

    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>("onGameSceneLoadRequested");

    public static readonly EventData<FromToAction<GameScenes, GameScenes>> onGameSceneSwitchRequested =
        new EventData<FromToAction<GameScenes, GameScenes>>("onGameSceneSwitchRequested");
}
