/*
 * Looks up VFX Reconfigured's EffectsApi type by reflection, binds its static methods to cached
 * delegates, and exposes static wrappers that call through when a delegate is bound. Init must run
 * first: until then every delegate is null, so each wrapper does nothing or returns false. Lens,
 * Glow and SetPartLook are bound together as a required set inside one try block, while LensCore,
 * SetLookAt, TintSphere and TimeScale are each bound only when found. Present is set only after
 * the whole block finishes.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>VFX Reconfigured's published binding seam, resolved by reflection (no hard dependency):
    /// its EffectsApi class is found among the loaded assemblies and its entry points cached.
    /// Absent: every call does nothing (or returns false) and the effects fall back to their own passes.</summary>
    internal static class Vfxr
    {
        private static bool initialised;
        private static Func<Vector3, float, float, float, float, bool> lens;
        private static Func<Vector3, float, float, float, Color, Color, bool> glow;
        private static Func<Vector3, float, float, float, float, float, bool> lensCore;
        private static Action<Vector3, float, string, float> setLookAt;
        private static Func<Vector3, float, Color, float, Color, float, bool> tintSphere;
        private static Action<Vector3, float, float> timeScale;
        private static Action<Part, string> setLook;
        public static bool Present { get; private set; }

        public static void Init()
        {
            // Set before any lookup, so a later call returns at once even when the first bind
            // failed or was partial; nothing is ever retried.
            if (initialised) return;
            initialised = true;
            // the later entry points are looked up one by one, so an older EffectsApi still binds what it has
            Assembly asm = null;
            // The loaded assembly is matched by exact name, and the loop stops at the first match;
            // asm stays null when no assembly has that name.
            foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                if (a.name == "VolumetricFXReconfigured") { asm = a.assembly; break; }
            Type t = asm?.GetType("VFXReconfigured.EffectsApi");
            // t is null both when the assembly is missing and when it lacks the EffectsApi type;
            // the warning tells the two cases apart by checking asm.
            if (t == null)
            {
                Log.Warn(asm == null
                    ? "VFX Reconfigured is not installed: no lenses, flashes or weapon looks."
                    : "VFX Reconfigured is older than 0.8.0 (no EffectsApi): no lenses, flashes or weapon looks. Update it.");
                return;
            }
            try
            {
                // If GetMethod finds no match it returns null, and CreateDelegate then throws. The
                // catch handles this: it logs a warning and leaves Present false.
                lens = (Func<Vector3, float, float, float, float, bool>)Delegate.CreateDelegate(
                    typeof(Func<Vector3, float, float, float, float, bool>),
                    t.GetMethod("Lens", new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) }));
                glow = (Func<Vector3, float, float, float, Color, Color, bool>)Delegate.CreateDelegate(
                    typeof(Func<Vector3, float, float, float, Color, Color, bool>),
                    t.GetMethod("Glow", new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(Color), typeof(Color) }));
                setLook = (Action<Part, string>)Delegate.CreateDelegate(
                    typeof(Action<Part, string>),
                    t.GetMethod("SetPartLook", new[] { typeof(Part), typeof(string) }));
                // Each of these is bound only when a method with exactly this parameter list
                // exists. Otherwise its delegate stays null, and its wrapper either falls back to
                // another call or does nothing.
                MethodInfo mi = t.GetMethod("LensCore", new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float), typeof(float) });
                if (mi != null) lensCore = (Func<Vector3, float, float, float, float, float, bool>)Delegate.CreateDelegate(typeof(Func<Vector3, float, float, float, float, float, bool>), mi);
                mi = t.GetMethod("SetLookAt", new[] { typeof(Vector3), typeof(float), typeof(string), typeof(float) });
                if (mi != null) setLookAt = (Action<Vector3, float, string, float>)Delegate.CreateDelegate(typeof(Action<Vector3, float, string, float>), mi);
                mi = t.GetMethod("TintSphere", new[] { typeof(Vector3), typeof(float), typeof(Color), typeof(float), typeof(Color), typeof(float) });
                if (mi != null) tintSphere = (Func<Vector3, float, Color, float, Color, float, bool>)Delegate.CreateDelegate(typeof(Func<Vector3, float, Color, float, Color, float, bool>), mi);
                mi = t.GetMethod("TimeScale", new[] { typeof(Vector3), typeof(float), typeof(float) });
                if (mi != null) timeScale = (Action<Vector3, float, float>)Delegate.CreateDelegate(typeof(Action<Vector3, float, float>), mi);
                // These checks only log a warning; Present is still set below, because the
                // required three are bound by this point.
                if (tintSphere == null || timeScale == null)
                    Log.Warn("VFX Reconfigured's EffectsApi is older than version 3: the tachyon field draws its own plain sphere and doesn't slow explosions' visuals. Update VFX Reconfigured to 0.10.0.");
                if (lensCore == null || setLookAt == null)
                    Log.Warn("VFX Reconfigured's EffectsApi is version 1: the gravity bomb keeps a full black core and its closing blast is drawn as a fireball. Update VFX Reconfigured to 0.9.0.");
                Present = true;
                // Version is read as an optional static field; when it is missing, v is null and
                // the message shows an empty version.
                object v = t.GetField("Version")?.GetValue(null);
                Log.Info($"VFX Reconfigured EffectsApi {v} found.");
            }
            catch (Exception e)
            {
                Log.Warn("VFX Reconfigured's EffectsApi couldn't be bound: " + e.Message);
                // Present is never set on this path, so callers see the API as absent.
                lens = null; glow = null; setLook = null;
            }
        }

        public static bool Lens(Vector3 position, float radius, float strength, float ringRadius, float ringAmp)
        {
            // Short-circuits to false when unbound; otherwise it passes on whatever the API
            // returns.
            return lens != null && lens(position, radius, strength, ringRadius, ringAmp);
        }
        /// <summary>A lens with a dark core of the given share; an older EffectsApi draws a plain lens instead.</summary>
        public static bool LensCore(Vector3 position, float radius, float strength, float coreShare, float ringRadius, float ringAmp)
        {
            // Without LensCore, coreShare is dropped and the plain lens is drawn. That call in
            // turn returns false if Lens is unbound too.
            if (lensCore == null) return Lens(position, radius, strength, ringRadius, ringAmp);
            return lensCore(position, radius, strength, coreShare, ringRadius, ringAmp);
        }
        /// <summary>A weapon look at a position, within a radius, for a given time (the gravity bomb's second phase).</summary>
        public static void SetLookAt(Vector3 position, float within, string look, float seconds)
        {
            // The null-conditional call makes this a no-op when SetLookAt wasn't found, with no
            // result to report.
            setLookAt?.Invoke(position, within, look, seconds);
        }
        /// <summary>Tint within a sphere, with its own edge colour (the tachyon field).</summary>
        public static bool TintSphere(Vector3 centre, float radius, Color tint, float strength, Color edge, float edgeStrength)
        {
            // Returns false when TintSphere wasn't bound, which lets the caller draw its own
            // sphere.
            return tintSphere != null && tintSphere(centre, radius, tint, strength, edge, edgeStrength);
        }
        /// <summary>Slow-motion zone of a warp effect.</summary>
        public static void TimeScale(Vector3 centre, float radius, float scale)
        {
            // Has no return value, so a caller can't tell whether the slow-motion zone was
            // applied.
            timeScale?.Invoke(centre, radius, scale);
        }
        public static bool Glow(Vector3 position, float radius, float power, float coreShare, Color edge, Color core)
        {
            return glow != null && glow(position, radius, power, coreShare, edge, core);
        }
        public static void SetPartLook(Part part, string look)
        {
            // A null part is dropped here, so it never reaches the API.
            if (setLook != null && part != null) setLook(part, look);
        }
    }
}
