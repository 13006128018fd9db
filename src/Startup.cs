using System;
using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// runs once, the first time the main menu is reached
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class Startup : MonoBehaviour
    {
        // (assembly name to look for among the loaded mods, what to call it in the dialog, what uses it)
        private static readonly (string name, string display, string why)[] Required = new[]
        {
            ("BDArmory", "BDArmory or BDArmory Lite", "every weapon is a BDArmory weapon"),
            ("VolumetricFXReconfigured", "VFX Reconfigured", "explosions and antimatter effects"),
            ("PhysicsRangeExtender", "Physics Range Extender", "long-range weapons"),
            ("0Harmony", "Harmony (HarmonyKSP)", "the force field, the cloak's radar hiding, CommNet blackouts and quiet tractor beams"),
        };

        void Start()
        {
            Bda.Init();
            // the rust shader, loaded once: everything that rusts later reuses it
            FfwShaders.Load();

            HarmonyBridge.Init();
            ModuleFFWForceField.InstallPatches();
            ModuleFFWCloak.InstallPatch();
            TimeStop.InstallSavePatch();
            Targets.InstallCommPatch();
            ModuleFFWTractor.InstallPatch();
            IconGlass.Fix();

            List<string> missing = new List<string>();
            // matched by exact assembly name, so "0Harmony" has to be that assembly's name as
            // loaded
            foreach (var (name, display, why) in Required)
            {
                bool present = false;
                foreach (var loaded in AssemblyLoader.loadedAssemblies)
                {
                    if (loaded.name == name) { present = true; break; }
                }
                if (present) Log.Info($"{display} found.");
                else { Log.Warn($"{display} is not installed ({why})."); missing.Add($"{display} ({why})"); }
            }

            // Vfxr.Present can only be read once Init has run (it establishes whether the mod has
            // the API at all); an installed VFX Reconfigured without it is reported as too old.
            Vfxr.Init();
            // the too-old line is added only when VFX Reconfigured is not already listed as
            // missing; the prefix matches the "display (why)" entries built above
            if (!Vfxr.Present
                && !missing.Exists(m => m.StartsWith("VFX Reconfigured")))
                missing.Add("VFX Reconfigured 0.8.0 or newer (the installed one has no effects API: " +
                            "no lenses, flashes or weapon looks)");

            // ModuleManager (patches) and the build stamp
            bool hasModuleManager = false;
            // a prefix match, so any assembly whose name starts with ModuleManager counts
            foreach (var loaded in AssemblyLoader.loadedAssemblies)
                if (loaded.name.StartsWith("ModuleManager")) { hasModuleManager = true; break; }
            if (!hasModuleManager)
            {
                Log.Warn("ModuleManager is not installed.");
                missing.Add("ModuleManager (patches)");
            }

            Log.Info($"Far Future Weaponry {typeof(Startup).Assembly.GetName().Version} started.");

            // a single popup lists everything missing; with nothing missing there is none
            if (missing.Count > 0)
                PopupDialog.SpawnPopupDialog(
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    "FFWMissing", "Far Future Weaponry",
                    "Far Future Weaponry needs these mods, which aren't installed or are too old:\n\n- " + string.Join("\n- ", missing),
                    "OK", false, HighLogic.UISkin, true, "");
        }
    }
}
