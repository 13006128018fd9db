using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace FarFutureWeaponry
{
    // Harmony is optional: the force field needs it to block damage, the cloak to hide radar emissions.
    // It is looked up among the loaded assemblies and used through reflection.

    static class HarmonyBridge
    {
        static bool initialised;
        static object harmony;
        static Type methodType;
        static MethodInfo patch;

        public static bool Present { get; private set; }

        public static void Init()
        {
            // Runs once per session. If the lookup fails, it is never retried and Present stays
            // false.
            if (initialised) return;
            initialised = true;
            Assembly asm = null;
            foreach (var loaded in AssemblyLoader.loadedAssemblies)
                if (loaded.name == "0Harmony") { asm = loaded.assembly; break; }
            var harmonyType = asm?.GetType("HarmonyLib.Harmony");
            methodType = asm?.GetType("HarmonyLib.HarmonyMethod");
            if (harmonyType == null || methodType == null)
            {
                Log.Warn("Harmony (HarmonyKSP) is not installed: the force field can't block damage and cloaks don't hide radar emissions.");
                return;
            }
            try
            {
                harmony = Activator.CreateInstance(harmonyType, new object[] { "FarFutureWeaponry" });
                // Takes the first overload named Patch whose first parameter is a MethodBase and
                // that has at least two parameters. Patch() fills its arguments by position.
                patch = harmonyType.GetMethods().FirstOrDefault(m => m.Name == "Patch" && m.GetParameters().Length >= 2
                    && m.GetParameters()[0].ParameterType == typeof(MethodBase));
                Present = patch != null;
                Log.Info("Harmony " + asm.GetName().Version + " found.");
            }
            catch (Exception e) { Log.Warn("Harmony couldn't be set up: " + e.Message); }
        }

        // Adds a prefix to any method. Returns false if it can't be done.
        public static bool Prefix(MethodBase original, MethodInfo prefix)
        {
            return Patch(original, prefix, null);
        }

        // Adds a prefix (runs first and can return false to stop the original) and/or a postfix (runs
        // afterwards, can rewrite the return) to any method.
        public static bool Patch(MethodBase original, MethodInfo prefix, MethodInfo postfix)
        {
            Init();
            // Without Harmony, with no target, or with neither hook given, nothing is attempted
            // and the caller gets false.
            if (!Present || original == null || (prefix == null && postfix == null)) return false;
            try
            {
                // Sized to the chosen overload. Slots not filled below stay null, so any extra
                // parameters are passed as null.
                var args = new object[patch.GetParameters().Length];
                args[0] = original;
                if (prefix != null) args[1] = Activator.CreateInstance(methodType, new object[] { prefix });
                // If the overload has only two parameters, the postfix is dropped and the call
                // still returns true.
                if (postfix != null && args.Length > 2)
                    args[2] = Activator.CreateInstance(methodType, new object[] { postfix });
                patch.Invoke(harmony, args);
                Log.Info("Patched " + original.DeclaringType?.Name + "." + original.Name + ".");
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("Couldn't patch " + original.DeclaringType?.Name + "." + original.Name + ": " +
                    (e.InnerException ?? e).Message);
                return false;
            }
        }
    }
}
