using System;
using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    // Living Flesh's effect on a possessed Kerbal's eyes: they don't work.
    // Patching CameraManager.SetCameraIVA covers every path into IVA and
    // blocks or redirects the ones that would land on a possessed Kerbal.
    // `Check` moves the view off a Kerbal who went bad while you were
    // looking through their eyes.
    internal static class FleshEyes
    {
        static bool patched;
        static float nextSay;
        public static void Patch()
        {
            // The flag is set before trying, so a failed patch is not retried.
            if (patched) return;
            patched = true;
            System.Reflection.MethodInfo m = typeof(CameraManager).GetMethod("SetCameraIVA",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                null, new Type[] { typeof(Kerbal), typeof(bool) }, null);
            // A missing method or a failed patch only logs a warning. IVA then works as normal.
            if (m == null || !HarmonyBridge.Prefix(m, typeof(FleshEyes).GetMethod("Prefix",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)))
                Log.Warn("Living Flesh: couldn't patch CameraManager.SetCameraIVA: possessed Kerbals' IVA views stay open.");
        }

        static bool Possessed(Kerbal k)
        {
            return k != null && k.protoCrewMember != null && FleshScenario.Possessed(k.protoCrewMember.name);
        }

        // The next live, healthy crew member after `from` in the vessel's crew
        // list, wrapping round.
        public static Kerbal Healthy(Vessel v, Kerbal from)
        {
            if (v == null) return null;
            List<ProtoCrewMember> crew = v.GetVesselCrew();
            int i = from != null ? crew.IndexOf(from.protoCrewMember) : -1;
            for (int step = 1; step <= crew.Count; step++)
            {
                // i is -1 when from is null or not aboard, so the search starts at index 0. The
                // double modulo keeps the index non-negative, and from itself is checked last. For
                // example, with 3 crew and from at index 2, the order is 0, 1, 2. With empty crew
                // the loop doesn't run and the result is null.
                ProtoCrewMember c = crew[((i + step) % crew.Count + crew.Count) % crew.Count];
                if (c?.KerbalRef != null && c.KerbalRef.state == Kerbal.States.ALIVE && !FleshScenario.Possessed(c.name))
                    return c.KerbalRef;
            }
            return null;
        }

        // A red screen message, at most one every three seconds.
        static void Say(string text)
        {
            // Unscaled time, so the three-second limit holds under time warp and pause.
            if (Time.unscaledTime < nextSay) return;
            nextSay = Time.unscaledTime + 3f;
            ScreenMessages.PostScreenMessage("<color=#ff5040>" + text + "</color>", 3f, ScreenMessageStyle.UPPER_CENTER);
        }

        /// <summary>
        /// Returning false skips the original call and makes __result its return value. Rewriting
        /// kerbal sends the original call to another Kerbal.
        /// </summary>
        static bool Prefix(CameraManager __instance, ref Kerbal kerbal, ref bool __result)
        {
            // Any exception lets the original switch run, so IVA isn't broken by this patch.
            try
            {
                if (!Possessed(kerbal)) return true;

                Kerbal healthy = Healthy(FlightGlobals.ActiveVessel, kerbal);
                string who = kerbal.protoCrewMember.name;

                // Nobody healthy aboard: the switch is refused.
                if (healthy == null)
                {
                    Say(who + " is possessed by the Living Flesh: you can't see through their eyes.");
                    __result = false;
                    return false;
                }

                // Already looking through the healthy one: stay there.
                bool fromSelf = healthy == __instance.IVACameraActiveKerbal && __instance.currentCameraMode == CameraManager.CameraMode.IVA;
                if (fromSelf)
                {
                    Say(who + " is possessed by the Living Flesh: you can't see through their eyes.");
                    __result = true;
                    return false;
                }
                Say(who + " is possessed: looking through " + healthy.protoCrewMember.name + "'s eyes instead.");
                kerbal = healthy;
                return true;
            }
            catch (Exception e) { Bda.WarnOnce("flesheyes", "Living Flesh: " + e.Message); return true; }
        }

        // If the IVA view is on a possessed Kerbal, move it to a healthy crew
        // member, or out to the flight view when there's none.
        public static void Check()
        {
            CameraManager cm = CameraManager.Instance;
            if (cm == null || cm.currentCameraMode != CameraManager.CameraMode.IVA || !Possessed(cm.IVACameraActiveKerbal)) return;

            Kerbal healthy = Healthy(FlightGlobals.ActiveVessel, cm.IVACameraActiveKerbal);
            if (healthy != null)
            {
                // This call passes through Prefix too. Healthy never returns a possessed Kerbal,
                // so Prefix lets it through.
                cm.SetCameraIVA(healthy, true);
            }
            else
            {
                Say("The Living Flesh has your Kerbal's eyes.");
                cm.SetCameraFlight();
            }
        }
    }
}
