/*
 * Loads the mod's shaders from an asset bundle in a Shaders folder beside the assembly's own
 * folder, into public static fields that other code reads after calling Load. Each shader is
 * matched by its exact name, and a field stays null when the bundle is absent, cannot load, or
 * lacks that shader or cannot run it, so readers must check for null. Loading is attempted once
 * per session, even when it fails, and ends with one log line marking each field ok or MISSING.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace FarFutureWeaponry
{
    // FFW's shaders, loaded once from the optional bundle next to the plugin folder.
    // Shaders that are missing or unsupported stay null.
    internal static class FfwShaders
    {
        private static bool loaded;
        /// <summary>
        /// Each field stays null until Load assigns the matching bundle shader.
        /// </summary>
        public static Shader Rust, Wave, PhaseLens, Shield, Cloak, Hologram, BlackHole, PhaseBlur;
        public static Shader Slime, Glitch, Highlight;

        public static void Load()
        {
            if (loaded) { return; }
            // Set before any file work, so a missing or failed bundle is not retried on later
            // calls and all fields stay null.
            loaded = true;
            // assembly is <GameData>/FarFutureWeaponry/Plugins/FarFutureWeaponry.dll
            string path = Path.Combine(
                Path.GetDirectoryName(Path.GetDirectoryName(typeof(FfwShaders).Assembly.Location)),
                "Shaders", "farfutureweaponry-windows.bundle");
            if (!File.Exists(path)) { Log.Warn("No shader bundle (" + path + "): rust, the Kraken wave and the phase lens use plainer effects."); return; }
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null) { Log.Warn("The shader bundle could not be loaded."); return; }
            foreach (Shader sh in bundle.LoadAllAssets<Shader>())
            {
                // Unsupported shaders are skipped before the name match, so their fields stay null
                // just as if absent.
                if (!sh.isSupported) { Log.Warn("Shader " + sh.name + " isn't supported on this graphics API."); continue; }
                // Names must match in full, including the FarFutureWeaponry/ prefix; other shaders
                // are ignored, and of two with one name the later-loaded one wins.
                switch (sh.name)
                {
                case "FarFutureWeaponry/RustOverlay":  Rust = sh; break;
                case "FarFutureWeaponry/ContourWave":  Wave = sh; break;
                case "FarFutureWeaponry/PhaseLens":    PhaseLens = sh; break;
                case "FarFutureWeaponry/ShieldOverlay": Shield = sh; break;
                case "FarFutureWeaponry/CloakOverlay": Cloak = sh; break;
                case "FarFutureWeaponry/Hologram": Hologram = sh; break;
                case "FarFutureWeaponry/BlackHole": BlackHole = sh; break;
                case "FarFutureWeaponry/PhaseBlur": PhaseBlur = sh; break;
                case "FarFutureWeaponry/FleshSlime": Slime = sh; break;
                case "FarFutureWeaponry/KrakenGlitch": Glitch = sh; break;
                case "FarFutureWeaponry/TargetHighlight": Highlight = sh; break;
                }
            }
            Log.Info("Shaders: rust " + (Rust != null ? "ok" : "MISSING") +
                     ", contour wave " + (Wave != null ? "ok" : "MISSING") +
                     ", phase lens " + (PhaseLens != null ? "ok" : "MISSING") +
                     ", shield " + (Shield != null ? "ok" : "MISSING") +
                     ", cloak " + (Cloak != null ? "ok" : "MISSING") +
                     ", hologram " + (Hologram != null ? "ok" : "MISSING") +
                     ", black hole " + (BlackHole != null ? "ok" : "MISSING") +
                     ", phase blur " + (PhaseBlur != null ? "ok" : "MISSING") +
                     ", flesh slime " + (Slime != null ? "ok" : "MISSING") +
                     ", kraken glitch " + (Glitch != null ? "ok" : "MISSING") +
                     ", target highlight " + (Highlight != null ? "ok" : "MISSING") + ".");
        }
    }
}
