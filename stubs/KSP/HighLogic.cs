// Stand-in for KSP's HighLogic: the loaded scene, the current game and the scene changes (main menu, then flight).
using UnityEngine;

/// <summary>Stand-in for KSP's GameScenes: the game's scenes.</summary>
public enum GameScenes
{
    LOADING = 0,
    MAINMENU = 2,
    EDITOR = 6,
    FLIGHT = 7,
}

public partial class HighLogic
{
    public static GameScenes LoadedScene { get; private set; } = GameScenes.LOADING;

    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;

    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;

    public static Game CurrentGame { get; set; }

    public static UISkinDef UISkin { get; } = new UISkinDef();

    /// <summary>
    /// Changes scene as KSP does: the load and switch requests are fired, the old scene's objects are
    /// destroyed, then in the new scene its world (flight: FlightGlobals.Create), the scenario modules and the
    /// scene's [KSPAddon]s are created.
    /// </summary>
    public static void LoadScene(GameScenes scene)
    {
        GameScenes from = LoadedScene;
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        GameEvents.onGameSceneSwitchRequested.Fire(new GameEvents.FromToAction<GameScenes, GameScenes>(from, scene));
        Engine.LoadScene();
        LoadedScene = scene;
        if (scene == GameScenes.FLIGHT) FlightGlobals.Create();
        if (CurrentGame != null) ScenarioRunner.Start(scene);
        AddonLoader.StartAddons(scene);
    }

    /// <summary>Back to before the game started (no game, no scene): a fresh process, for a new host run.</summary>
    public static void Reset()
    {
        LoadedScene = GameScenes.LOADING;
        CurrentGame = null;
        AddonLoader.Reset();
    }
}

/// <summary>Stand-in for KSP's UISkinDef: the look handed to dialogs (nothing is drawn here).</summary>
public partial class UISkinDef
{
}
